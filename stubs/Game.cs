// Stand-in for the game's radio classes that the plug-in patches: plain bodies, members it uses.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RadioChannel
{
    public List<AudioClip> externalTracks = new List<AudioClip>();
    public AudioClip[] queue;
    public float signal;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioClip[] GetRandomizedClone() => externalTracks.ToArray();
}

public class sRadioSystem
{
    public List<RadioChannel> channels = new List<RadioChannel>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStartTimeAndClip(RadioChannel channel, out AudioClip clip)
    {
        clip = null;
        return -1f;
    }
}

public class RadioSignalManager
{
    sRadioSystem radio;

    public RadioSignalManager(sRadioSystem radio) { this.radio = radio; }

    /// <summary>No radio tower is activated, so every station in the list gets no signal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckStation(int index)
    {
        if (index < radio.channels.Count) radio.channels[index].signal = 0f;
    }
}

public class AudioLoader
{
    public List<AudioClip> tracks = new List<AudioClip>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadAudio(string path) { yield break; }
}
