/*
 * Replaces the game's audio-loading coroutine with one that screens each file by extension,
 * streams it from disk through UnityWebRequest as an AudioClip, and appends each clip that loads
 * to the loader's tracks list. Files with no extension or a listed non-audio extension are logged
 * and ignored. Unrecognized extensions are still attempted. Request failures or an empty result
 * log a warning and end the coroutine without adding anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace RadioPlus
{
    [HarmonyPatch(typeof(AudioLoader), "LoadAudio")]
    public static class LoadAudioPatch
    {
        static readonly HashSet<string> Known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".ogg", ".flac", ".aiff", ".aif", ".m4a", ".opus", ".mod", ".it", ".s3m", ".xm" };

        static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".meta", ".txt", ".ini", ".json", ".jpg", ".jpeg", ".png", ".gif", ".pdf",
          ".zip", ".rar", ".7z", ".exe", ".dll", ".lnk", ".db", ".url", ".cue", ".log", ".m3u", ".m3u8" };

        /// <summary>
        /// Harmony prefix: returning false stops the original LoadAudio from running, and __result
        /// hands the caller the replacement enumerator to run in its place.
        /// </summary>
        static bool Prefix(AudioLoader __instance, string path, ref IEnumerator __result)
        {
            __result = Replacement(__instance, path);
            return false;
        }

        static IEnumerator Replacement(AudioLoader loader, string path)
        {
            string fileName = Path.GetFileName(path);
            // Lowercasing matters for GuessType, which compares with ==, so ".MP3" becomes ".mp3"
            // and maps to MPEG; the sets already ignore case.
            string ext = Path.GetExtension(path).ToLowerInvariant();

            if (ext.Length == 0 || Skip.Contains(ext))
            {
                Plugin.Log.LogInfo("Ignoring " + fileName);
                yield break;
            }

            // An extension in neither set is not rejected, only logged, and then loaded with
            // AudioType.UNKNOWN.
            if (!Known.Contains(ext))
                Plugin.Log.LogInfo("Trying " + fileName + " (unrecognized extension)");

            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, GuessType(ext)))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                // The coroutine suspends here until the request finishes, then resumes to inspect
                // the result.
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Skipping " + fileName + ": " + req.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null)
                {
                    Plugin.Log.LogWarning("Skipping " + fileName + ": no clip");
                    yield break;
                }

                // Naming the clip after its file gives every loaded track a name, which other code
                // can use to identify it.
                clip.name = fileName;
                loader.tracks.Add(clip);

                Plugin.Log.LogInfo($"Loaded {fileName} — {clip.length:F2}s, {clip.samples} samples, {clip.frequency}Hz, {clip.channels}ch, state={clip.loadState}");
            }
        }

        /// <summary>
        /// Only three extensions map to a specific type; all others, including .flac and .m4a, get
        /// UNKNOWN.
        /// </summary>
        static AudioType GuessType(string ext)
        {
            if (ext == ".mp3") return AudioType.MPEG;
            if (ext == ".ogg") return AudioType.OGGVORBIS;
            if (ext == ".wav") return AudioType.WAV;
            return AudioType.UNKNOWN;
        }
    }
}
