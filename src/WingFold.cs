/*
 * Adds a client-side Harmony postfix that folds a ridden flying creature's wings while it dives.
 * The two settings, an on/off switch and a fold strength in percent, are bound from the config
 * file. After each Character.UpdateFlying call, the postfix checks the setting, the strength and
 * the creature's tilt from Riding.TiltOf. It then finds or adds a WingFolder on that creature and
 * wakes it. Any failure is logged only once, and TellKind logs a message once per creature kind.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts {
    // The wings fold in as a ridden creature dives nose down (on your screen), instead of flapping all through.
    internal static class WingFold {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> Strength;
        internal const float StartPitch = 0.5f; // tilt below which nothing folds
        /// <summary>
        /// The last creature seen and its folder, so repeated flying ticks for the same creature
        /// skip the GetComponent lookup.
        /// </summary>
        static Character s_last;
        static WingFolder s_lastFolder;
        internal static int FoldLogs, SpreadLogs;
        /// <summary>
        /// Set by the first Failed call, so every later exception goes unlogged.
        /// </summary>
        static bool s_failed;

        internal static void Bind(ConfigFile cfg) {
            On = cfg.Bind("6 - Riding", "Fold wings in a dive", true,
                "While you ride a flying creature and it dives nose down (see Dive tilt), it folds its wings in, more the " +
                "steeper it dives: flying level or climbing, its wings are spread and flap as in the game; at the full Dive " +
                "tilt (40 degrees unless you changed it) they are swept back along its body and tucked in against it, the " +
                "forearm folded forward and the hand folded back, like a diving bird. Half way down to the full tilt they are " +
                "half folded and still flap a little. When it levels out, or you get off, it spreads them again just as " +
                "smoothly. Works on drakes, bats, deathsquitos and any other flying creature whose wings it can find by their " +
                "bones (the log says which bones it found, or why it found none); one whose wings can't be found just keeps " +
                "flapping. Needs Dive tilt above 0. Only on your screen: other players see the creature tip its nose down, " +
                "but its wings keep flapping for them. Off: the wings flap all through a dive, as in PackBeasts 1.6.5 and " +
                "before. Each player's own setting.");
            Strength = cfg.Bind("6 - Riding", "Wing fold", 100f,
                new ConfigDescription("With Fold wings in a dive: how far a diving creature folds its wings in at the full " +
                    "Dive tilt, in percent. 100 = swept right back and tucked in against its body, 50 = half way between " +
                    "spread and tucked (they still flap a little), 0 = not at all. In a shallower dive it folds them less, " +
                    "in step with how far its nose is tipped down. Each player's own setting.",
                    new AcceptableValueRange<float>(0f, 100f)));
        }

        /// <summary>
        /// Stays false until Bind has run, because On is null before then.
        /// </summary>
        internal static bool Enabled => On != null && On.Value;

        // The fold setting as a fraction, 0 to 1.
        internal static float Strength01 => Strength == null ? 1f : Mathf.Clamp01(Strength.Value / 100f);

        /// <summary>
        /// Reads as 0 when Riding.DiveTilt has not been bound.
        /// </summary>
        internal static float DiveTiltNow => Riding.DiveTilt == null ? 0f : Riding.DiveTilt.Value;

        // A creature tipped down past the start pitch gets a folder (kept on it), which is woken each flying tick.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateFlying")]
        static void FoldAfterFlying(Character __instance) {
            // A strength of 0 means no fold at all, so nothing more is done; for example, 50 gives
            // 0.5 and 100 gives 1.
            if (!Enabled || Strength01 <= 0f) return;
            // A tilt equal to StartPitch is also skipped, not only a smaller one.
            if (!Riding.TiltOf(__instance, out float tilt) || tilt <= StartPitch) return;
            try {
                // ReferenceEquals compares the creatures directly, while the Unity null check on
                // the folder catches one that has been destroyed. Either case makes the lookup run
                // again.
                if (!ReferenceEquals(s_last, __instance) || s_lastFolder == null) {
                    var folder = __instance.GetComponent<WingFolder>();
                    // The folder is added only once and stays on the creature for later ticks.
                    if (folder == null) folder = __instance.gameObject.AddComponent<WingFolder>();
                    s_last = __instance;
                    s_lastFolder = folder;
                }
                s_lastFolder.Wake();
            } catch (Exception e) { Failed(e); }
        }

        internal static void Failed(Exception e) {
            if (s_failed) return;
            s_failed = true;
            PackBeastsPlugin.Log.LogWarning("Fold wings in a dive failed (reported once; the wings flap as in the game): " + e.Message);
        }

        // Logged once per kind of creature.
        internal static void TellKind(string kind, string text) {
            // HashSet.Add returns false for a kind it has already seen; a null kind is stored as
            // "?", so all null kinds share a single message.
            if (!s_kindsTold.Add(kind ?? "?")) return;
            PackBeastsPlugin.Log.LogInfo("Fold wings in a dive: " + text);
        }
        static readonly HashSet<string> s_kindsTold = new HashSet<string>();
    }
}
