/*
 * Tests the plug-in from outside, as the host would run it. The static constructor writes a user
 * config, wakes the plug-in once through reflection and records its console log and its settings.
 * The tests then call the stub game classes, whose methods the plug-in has patched, and check the
 * results. The patches, the static Shuffle and UnlockCustom entries and Time.unscaledTime are
 * shared by every test, so each test that depends on a setting sets it first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RadioPlus;
using UnityEngine;
using Xunit;

// One class, so that the tests, which share the process-wide patches and settings, run one at a time.
public class PluginTests
{
    /// <summary>
    /// Snapshots taken during Awake, before any test overwrites the shared setting entries.
    /// </summary>
    static readonly string loadLog;
    static readonly bool shuffleAtLoad, unlockAtLoad;

    // As the host does once: a config file the user edited, then the plug-in created and woken.
    static PluginTests()
    {
        // The path matches the one the BaseUnityPlugin stub builds from the plug-in's GUID,
        // relative to the working directory, and the file must exist before Awake so that Bind
        // reads Shuffle = false from it.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.obronix.radioplus.cfg", "[Radio]\nShuffle = false\n");
        // Awake is non-public, so it is found and invoked by reflection on a new Plugin, once per
        // process.
        loadLog = Capture(() => typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null));
        (shuffleAtLoad, unlockAtLoad) = (Plugin.Shuffle.Value, Plugin.UnlockCustom.Value);
    }

    /// <summary>
    /// Swaps Console.Out so the logger stub's WriteLine output lands in a buffer, and restores the
    /// old writer in finally even if the action throws.
    /// </summary>
    static string Capture(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// Each clip has 1000 samples per second at 1000 Hz, so its length in seconds equals the
    /// argument, and it is named clip0, clip1 and so on by position.
    /// </summary>
    static AudioClip[] Clips(params int[] seconds) =>
        seconds.Select((s, i) => new AudioClip("clip" + i, s * 1000, 1, 1000)).ToArray();

    /// <summary>
    /// A minimal PCM WAV: mono, 8000 Hz, 16-bit, block align 2, and a data chunk of samples * 2
    /// bytes, so 16000 samples last 2 seconds.
    /// </summary>
    static void WriteWav(string path, int samples)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2); w.Write(new byte[samples * 2]);
    }

    /// <summary>
    /// Runs each LoadAudio coroutine to its end with MoveNext, without a Unity frame loop.
    /// </summary>
    static AudioLoader Load(string folder, params string[] files)
    {
        var loader = new AudioLoader();
        foreach (string file in files)
            for (var coroutine = loader.LoadAudio(Path.Combine(folder, file)); coroutine.MoveNext(); ) { }
        return loader;
    }

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    [Fact]
    public void AwakeBindsSettingsFromConfigAppliesPatchesAndLogs()
    {
        Assert.False(shuffleAtLoad);
        Assert.True(unlockAtLoad);
        // Four methods are patched, and this count holds only because Awake runs once, in the
        // static constructor.
        Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("[Info   :Radio Plus] Radio Plus loaded", loadLog);
    }

    [Fact]
    public void LoaderAddsEachAudioFileAsAClipNamedAfterIt()
    {
        string folder = NewFolder();
        WriteWav(Path.Combine(folder, "song.wav"), 16000);
        var clip = Assert.Single(Load(folder, "song.wav").tracks);
        Assert.Equal("song.wav", clip.name);
        Assert.Equal(2f, clip.length);
    }

    [Fact]
    public void LoaderIgnoresSkippedFilesTriesUnknownOnesAndSkipsFailures()
    {
        string folder = NewFolder();
        WriteWav(Path.Combine(folder, "a.wav"), 800);
        WriteWav(Path.Combine(folder, "b.xyz"), 800);
        WriteWav(Path.Combine(folder, "c.txt"), 800);
        WriteWav(Path.Combine(folder, "d.wav"), 800);
        // This file has a .wav name but no RIFF header, so the stub request ends in a
        // data-processing error and the clip is skipped with a warning.
        File.WriteAllText(Path.Combine(folder, "broken.wav"), "not audio");
        AudioLoader loader = null;
        string log = Capture(() => loader = Load(folder, "a.wav", "b.xyz", "c.txt", "broken.wav", "d.wav"));
        // Tracks keep load order, and the ignored and broken files leave no entry.
        Assert.Equal(new[] { "a.wav", "b.xyz", "d.wav" }, loader.tracks.Select(c => c.name));
        Assert.Contains("Ignoring c.txt", log);
        Assert.Contains("Trying b.xyz (unrecognized extension)", log);
        Assert.Contains("[Warning:Radio Plus] Skipping broken.wav", log);
    }

    [Fact]
    public void ShuffleReordersTheCloneAndKeepsThatOrderForTheSameClips()
    {
        Plugin.Shuffle.Value = true;
        // With ten clips, a shuffle can keep the original order only once in 3,628,800 orders.
        var clips = Clips(1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
        var channel = new RadioChannel { externalTracks = clips.ToList() };
        var first = channel.GetRandomizedClone();
        Assert.NotEqual(clips, first);
        Assert.Equal(clips.OrderBy(c => c.name), first.OrderBy(c => c.name));

        // Other clip objects with the same names still count as the same playlist.
        channel.externalTracks = Clips(1, 1, 1, 1, 1, 1, 1, 1, 1, 1).ToList();
        Assert.Equal(first.Select(c => c.name), channel.GetRandomizedClone().Select(c => c.name));
    }

    [Fact]
    public void ShuffleOffLeavesTheGamesOrder()
    {
        // The unpatched stub GetRandomizedClone returns externalTracks in stored order.
        Plugin.Shuffle.Value = false;
        var clips = Clips(1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
        Assert.Equal(clips, new RadioChannel { externalTracks = clips.ToList() }.GetRandomizedClone());
    }

    [Fact]
    public void UnlockGivesTheCustomStationFullSignal()
    {
        Plugin.UnlockCustom.Value = true;
        var radio = new sRadioSystem { channels = { new RadioChannel { externalTracks = Clips(1).ToList() } } };
        // The stub CheckStation sets 0, so a signal of 1 can come only from the patch.
        new RadioSignalManager(radio).CheckStation(0);
        Assert.Equal(1f, radio.channels[0].signal);
    }

    [Fact]
    public void UnlockLeavesOtherStationsIndexesPastTheListAndUnlockOffAlone()
    {
        var custom = new RadioChannel { externalTracks = Clips(1).ToList() };
        var radio = new sRadioSystem { channels = { new RadioChannel(), custom } };
        var signals = new RadioSignalManager(radio);
        Plugin.UnlockCustom.Value = true;
        signals.CheckStation(0);
        // Index 2 is past the two-channel list, and the call must not throw.
        signals.CheckStation(2);
        Assert.Equal(0f, radio.channels[0].signal);

        Plugin.UnlockCustom.Value = false;
        signals.CheckStation(1);
        Assert.Equal(0f, custom.signal);
    }

    [Fact]
    public void StartTimePicksTheClipAndOffsetFromUnscaledTime()
    {
        var channel = new RadioChannel { queue = Clips(100, 200) };
        // The queue lasts 100 + 200 = 300 s, so 725 s is 125 s into a cycle, which is past the
        // first clip and 25 s into the second.
        Time.unscaledTime = 725f;
        Assert.Equal(25f, new sRadioSystem().GetStartTimeAndClip(channel, out var clip));
        Assert.Same(channel.queue[1], clip);
    }

    [Fact]
    public void StartTimeOfAnEmptyQueueIsNothing()
    {
        // An empty queue gives no clip, and the offset is -1.
        Assert.Equal(-1f, new sRadioSystem().GetStartTimeAndClip(new RadioChannel { queue = new AudioClip[0] }, out var clip));
        Assert.Null(clip);
    }
}
