/*
 * Sets up the plugin's two config switches and applies every Harmony patch in the assembly.
 * ShufflePatch reorders the clip array a radio channel hands out and remembers that order by clip
 * name, so later clones with the same names come back in the same order. UnlockPatch raises the
 * signal to full on channels that carry external tracks. StartTimePatch replaces clip selection,
 * mapping unscaled time onto a position within the channel's queue. The patches read the static
 * config entries on every call, so those entries must be bound before patching, which Awake does.
 */
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RadioPlus
{
    [BepInPlugin("com.obronix.radioplus", "Radio Plus", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Shuffle, UnlockCustom;

        void Awake() {
            Log = Logger;
            Shuffle        = Config.Bind("Radio", "Shuffle",            true,  "Shuffle the custom radio playlist.");
            UnlockCustom   = Config.Bind("Radio", "UnlockCustomStation", true,  "Give the custom radio station (88.1) full signal from the start, without activating the radio tower. Note, driving next to towers that haven't yet been activated will interrupt your listening :)");
            // Patching happens after both Bind calls, so no patch can run while Shuffle or
            // UnlockCustom is still null.
            new Harmony("com.obronix.radioplus").PatchAll();
            Logger.LogInfo("Radio Plus loaded");
        }
    }

    // --- Shuffle
    [HarmonyPatch(typeof(RadioChannel), "GetRandomizedClone")]
    public static class ShufflePatch {
        static readonly System.Random rng = new System.Random();
        static readonly System.Collections.Generic.Dictionary<RadioChannel, string[]> storedOrder = new();
        /// <summary>
        /// Postfix shuffles the returned array in place. With shuffle off, a null array or fewer
        /// than two clips, it is left as is. If this channel's remembered names match, the earlier
        /// order is restored. Otherwise the array gets a fresh order, and that order is stored.
        /// </summary>
        static void Postfix(RadioChannel __instance, AudioClip[] __result) {
            if (!Plugin.Shuffle.Value || __result == null || __result.Length < 2) return;
            if (__instance == null) return;
            if (storedOrder.TryGetValue(__instance, out var stored) && MatchesStored(__result, stored)) {
                ApplyStoredOrder(__result, stored);
            } else {
                // Fisher-Yates: i runs from the last index down to 1, and j is drawn from 0..i
                // inclusive, so each position swaps with itself or an earlier one.
                for (int i = __result.Length - 1; i > 0; i--) { // Fisher-Yates shuffle
                    int j = rng.Next(i + 1);
                    (__result[i], __result[j]) = (__result[j], __result[i]);
                }
                storedOrder[__instance] = __result.Select(c => c.name).ToArray();
            }
        }

        /// <summary>
        /// Only length and membership are checked, not how often each name occurs, so stored
        /// [a,a,b] matches result [a,b,b].
        /// </summary>
        static bool MatchesStored(AudioClip[] result, string[] stored) {
            if (stored == null || stored.Length != result.Length) return false;
            var names = new System.Collections.Generic.HashSet<string>(stored);
            for (int i = 0; i < result.Length; i++)
                if (!names.Contains(result[i].name)) return false;
            return true;
        }

        static void ApplyStoredOrder(AudioClip[] result, string[] stored) {
            // map clip name to its first index in stored order; unknown names sort last
            var position = new System.Collections.Generic.Dictionary<string, int>();
            for (int i = 0; i < stored.Length; i++)
                if (!position.ContainsKey(stored[i])) position[stored[i]] = i;
            // Example: stored [b,a,c] gives keys b=0, a=1, c=2, so result [a,b,c] sorts to
            // [b,a,c]. Duplicate names share a key, and Array.Sort is unstable, so their relative
            // order is not fixed.
            System.Array.Sort(result, (a, b) => {
                int ka = position.TryGetValue(a.name, out var pa) ? pa : int.MaxValue;
                int kb = position.TryGetValue(b.name, out var pb) ? pb : int.MaxValue;
                return ka.CompareTo(kb);
            });
        }
    }

    // --- Unlock (bypass tower activation)
    [HarmonyPatch(typeof(RadioSignalManager), "CheckStation")]
    public static class UnlockPatch {
        static void Postfix(RadioSignalManager __instance, int index) {
            if (!Plugin.UnlockCustom.Value) return;
            // The private field "radio" is read through reflection on every call.
            var radio = AccessTools.Field(typeof(RadioSignalManager), "radio").GetValue(__instance) as sRadioSystem;
            // An index past the end of the channel list leaves the signal unchanged.
            if (radio == null || index >= radio.channels.Count) return;
            var ch = radio.channels[index];
            if (ch.externalTracks == null || ch.externalTracks.Count == 0) return; // leave non-custom signals alone
            // Runs after CheckStation has set the signal, so this overrides whatever tower state
            // produced.
            ch.signal = 1f;
        }
    }

    // --- Start time (position within the queue, derived from unscaled time)
    [HarmonyPatch(typeof(sRadioSystem), "GetStartTimeAndClip")]
    public static class StartTimePatch {
        /// <summary>
        /// Totals are cached by array identity, so replacing elements in the same array keeps the
        /// old sum. Once the array is collected, its entry goes with it.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AudioClip[], object> lengthCache = new();

        /// <summary>
        /// The prefix always returns false, so the original never runs. A result of -1 with a null
        /// clip means there is nothing to play.
        /// </summary>
        static bool Prefix(RadioChannel channel, ref AudioClip clip, ref float __result) {
            if (channel == null || channel.queue == null || channel.queue.Length == 0) { clip = null; __result = -1f; return false; }
            var queue = channel.queue;
            // cache per queue instance so the array isn't re-summed each frame
            float totalLength;
            if (lengthCache.TryGetValue(queue, out var cached)) totalLength = (float)cached;
            else { totalLength = 0f; for (int i = 0; i < queue.Length; i++) totalLength += queue[i].length; lengthCache.Add(queue, totalLength); }
            if (totalLength <= 0f) { clip = null; __result = -1f; return false; }

            // Example: clips of 30s and 45s give a total of 75. At time 140 the offset is 65; 65
            // exceeds 30, so it drops to 35, which falls inside the second clip.
            float offset = Time.unscaledTime % totalLength;
            // advance through clips to find which one the offset falls into
            for (int i = 0; i < queue.Length; i++) {
                // Using <= keeps an offset that lands exactly on a clip's end inside that clip.
                if (offset <= queue[i].length) { clip = queue[i]; __result = offset; return false; }
                offset -= queue[i].length;
            }
            // Reached only if subtracting the lengths leaves the offset beyond the last clip.
            clip = null; __result = -1f;
            return false;
        }
    }
}
