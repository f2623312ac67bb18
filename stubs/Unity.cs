// Stand-in for the Unity engine: the audio clip, the frame clock and the file:// audio request,
// which decodes WAV (RIFF) data alone; the engine's other decoders are not rebuilt.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

    public enum AudioDataLoadState { Loaded }

    public class AudioClip
    {
        public AudioClip(string name, int samples, int channels, int frequency)
        {
            this.name = name;
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
        }

        public string name;
        public int samples, channels, frequency;
        public float length => (float)samples / frequency;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
    }

    /// <summary>The engine's frame clock: the host sets it.</summary>
    public static class Time
    {
        public static float unscaledTime;
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError, DataProcessingError }

        readonly string uri;
        public DownloadHandlerAudioClip downloadHandler;
        public Result result;
        public string error;

        public UnityWebRequest(string uri, DownloadHandlerAudioClip downloadHandler)
        {
            this.uri = uri;
            this.downloadHandler = downloadHandler;
        }

        /// <summary>Reads the file behind the file:// address and hands it to the download handler.</summary>
        public object SendWebRequest()
        {
            byte[] data;
            try { data = File.ReadAllBytes(uri.Substring("file://".Length)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                result = Result.ConnectionError;
                error = e.Message;
                return null;
            }
            error = downloadHandler.Receive(data);
            result = error == null ? Result.Success : Result.DataProcessingError;
            return null;
        }

        public void Dispose() { }
    }

    public class DownloadHandlerAudioClip
    {
        public bool streamAudio;
        AudioClip clip;

        public static AudioClip GetContent(UnityWebRequest www) => www.downloadHandler.clip;

        /// <summary>Returns the reason the data can't be used, or null.</summary>
        internal string Receive(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                return "Unsupported audio data: only WAV (RIFF) is decoded";
            int channels = 0, frequency = 0, blockAlign = 0;
            // Chunks follow the header: a four-letter id, a size, then the data, padded to an even size.
            for (long at = 12; at + 8 <= data.Length; )
            {
                int pos = (int)at;
                string id = Encoding.ASCII.GetString(data, pos, 4);
                uint size = BitConverter.ToUInt32(data, pos + 4);
                if (id == "fmt " && pos + 24 <= data.Length)
                {
                    channels = BitConverter.ToInt16(data, pos + 10);
                    frequency = BitConverter.ToInt32(data, pos + 12);
                    blockAlign = BitConverter.ToInt16(data, pos + 20);
                }
                else if (id == "data" && blockAlign > 0 && frequency > 0)
                {
                    long bytes = Math.Min(size, data.Length - pos - 8);
                    clip = new AudioClip("", (int)(bytes / blockAlign), channels, frequency);
                    return null;
                }
                at += 8 + size + (size & 1);
            }
            return "Invalid WAV data: no fmt or data chunk";
        }
    }
}
