using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PackBeasts
{
    /// Keep a creature's saddle log and passive mode in its pal stone. Portable Pals is told to keep these fields
    /// of the creature's ZDO in the stone, through its API (AddZDOToSavedValues) or, if that isn't there, its Mod
    /// ZDOs setting, so the creature has them again when it's let out. The game of whoever catches the creature
    /// does this, so every player should have it on. Needs a game restart. What goes into a stone and comes out
    /// is logged.
    internal static class PalStoneKeep
    {
        internal const string PalGuid = "meldurson.valheim.PortablePals";
        internal const string LogKey = "sylero_pb_log";
        /// <summary>
        /// The same two names Portable Pals is asked to keep, and the order Held reports them in;
        /// LogKey must stay equal to the first.
        /// </summary>
        internal static readonly List<string> Keys = new List<string> { "sylero_pb_log", "sylero_pb_passive" };
        internal static ConfigEntry<bool> On;

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("1 - General", "Keep log and passive in pal stones", true,
                "With Portable Pals: a creature put in a pal stone keeps the log it carries (a " +
                "troll that picked one up while you rode it) and its passive mode (never starting " +
                "fights), and has them again when it's let out, also when another player lets it " +
                "out, or the stone was dropped, traded or kept in a chest in between. They're kept in " +
                "the stone itself (as Portable Pals keeps a creature's other data), so the log is " +
                "never doubled or lost. Works through Portable Pals' own list of creature data " +
                "to keep, set when the game starts (your Portable Pals settings aren't changed). The game of whoever " +
                "catches the creature does this, so every player should have it on. Needs a game " +
                "restart. Off: Portable Pals isn't told, so a creature caught from then on comes " +
                "out of its pal stone without its log and passive mode, as in PackBeasts 1.6.12 " +
                "(a stone that already holds them still gives them back).");
        }

        // If Portable Pals is loaded, tell it to keep our fields in a pal stone and report how that was done
        internal static void Start()
        {
            try
            {
                // A missing or off setting registers nothing; the note is logged only when
                // Portable Pals is there, so games without it get no line about it.
                if (PalStoneKeep.On == null || !PalStoneKeep.On.Value)
                {
                    if (PalStoneKeep.Chainloader(out PluginInfo off))
                        FileLog.Info(PackBeastsPlugin.Log, "Pal stones: Keep log and passive in pal stones is off: a "
                            + "creature comes out of a pal stone without its log and passive mode (as in 1.6.12).");
                    return;
                }
                if (!PalStoneKeep.Chainloader(out PluginInfo pal)) return;                  // no Portable Pals
                // Register is handed the plugin's own assembly and ConfigFile, so its types and
                // settings are found without a compile-time reference.
                var method = PalStoneKeep.Register(pal.Instance.GetType().Assembly, pal.Instance.Config, out bool usedApi);
                string version = pal.Metadata != null ? pal.Metadata.Version.ToString() : "?";
                // Both ways of registering set usedApi; it's false only when neither the API nor
                // the setting was found.
                if (usedApi)
                    FileLog.Info(PackBeastsPlugin.Log, "Pal stones (Portable Pals " + version + "): a creature put in "
                        + "a pal stone keeps the log it carries and its passive mode (" + string.Join(", ", PalStoneKeep.Keys)
                        + " " + method + "; saved in the stone, set on the creature when it's let out).");
                else
                    PackBeastsPlugin.Log.LogWarning("Pal stones (Portable Pals " + version + "): " + method
                        + ", so a creature put in a pal stone comes out without its log and passive mode.");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Pal stones: setting up Keep log and passive in pal stones failed: " + e.Message);
            }
        }

        // The BepInEx plugin of the installed Portable Pals, by its GUID, if it's there
        private static bool Chainloader(out PluginInfo info)
        {
            // The out value can still be set when this returns false, so callers use it only after
            // a true result.
            return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PalGuid, out info)
                && info != null && info.Instance != null;                        // an entry that isn't a loaded plugin has no instance
        }

        // Tell Portable Pals to keep our fields in a pal stone: through its API, AddZDOToSavedValues(string), looked up by reflection
        // so there's no dependency on it, and if that isn't there, by adding them to its Mod ZDOs setting. Returns what it did
        internal static string Register(Assembly pal, ConfigFile palConfig, out bool ok)
        {
            ok = false;
            var api = pal != null ? pal.GetType("PortablePals.API", false) : null;       // "false" = no error if it's not there
            var add = api != null ? api.GetMethod("AddZDOToSavedValues", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(string) }, null) : null;
            if (add != null)
            {
                // Each key is passed in its own call; a throw from the API leaves the rest
                // unregistered and reaches the catch in Start.
                foreach (string key in PalStoneKeep.Keys) add.Invoke(null, new object[] { key });
                ok = true;
                return "added to its list of creature data to keep through its API (PortablePals.API.AddZDOToSavedValues)";
            }
            // TryGetEntry finds only an entry already bound under this section and key with a
            // string type; a renamed section or key falls through to the last return.
            if (palConfig != null && palConfig.TryGetEntry("6: Mod Compatibility", "Mod ZDOs", out ConfigEntry<string> modZDOs))
            {
                // the setting's entries, trimmed and without empty ones; only the missing fields are added
                var names = (modZDOs.Value ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
                // Compared as exact, case-sensitive strings after trimming, so a field already
                // listed isn't added twice.
                var missing = PalStoneKeep.Keys.Where(k => !names.Contains(k)).ToList();
                // The setting is written only when something is missing, so an unchanged list
                // leaves the user's file as it was.
                if (missing.Count > 0) { names.AddRange(missing); modZDOs.Value = string.Join(",", names); }
                ok = true;
                return "added to its Mod ZDOs setting (its API wasn't found"
                    + (missing.Count == 0 ? "; they were there already)" : ")");
            }
            return "neither its API (PortablePals.API.AddZDOToSavedValues) nor its Mod ZDOs setting was found";
        }

        // Watch the fields going into and coming out of a stone: both happen in Portable Pals' own code
        // (CatchPal.SaveCreatureToItem and CatchPal.ReleaseCreature), so it's patched there by name, and skipped (it's logging
        // only) if either isn't there or has changed signature
        internal static void PatchOthers(Harmony harmony)
        {
            try
            {
                if (!PalStoneKeep.Chainloader(out PluginInfo pal)) return;
                string missing = PalStoneKeep.PatchIn(harmony, pal.Instance.GetType().Assembly);
                if (missing != null)
                    PackBeastsPlugin.Log.LogWarning("Pal stones: Portable Pals' " + missing
                        + " wasn't found, so what goes into a pal stone and comes out isn't logged.");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Pal stones: watching what goes into pal stones failed: " + e.Message);
            }
        }
        internal static string PatchIn(Harmony harmony, Assembly palAssembly)
        {
            var catchPal = palAssembly != null ? palAssembly.GetType("PortablePals.CatchPal", false) : null;
            if (catchPal == null) return "CatchPal";
            var missed = new List<string>();
            // the bool return is whether the creature went in a stone: only one that did is a catch
            var saved = AccessTools.Method(catchPal, "SaveCreatureToItem", new[] { typeof(Character), typeof(ItemDrop.ItemData) });
            // A method with these parameter types but another return type is treated as changed:
            // Caught reads __result as bool, and patching it would bind the wrong thing.
            if (saved != null && saved.ReturnType == typeof(bool))
                harmony.Patch(saved, finalizer: new HarmonyMethod(AccessTools.Method(typeof(PalStoneKeep), nameof(Caught))));
            else missed.Add("CatchPal.SaveCreatureToItem");
            // the release returns the creature it made
            var release = AccessTools.Method(catchPal, "ReleaseCreature", new[] { typeof(Player), typeof(ItemDrop.ItemData) });
            // Released reads __result as a Character, so it's patched only when the method really
            // returns one.
            if (release != null && release.ReturnType == typeof(Character))
                harmony.Patch(release,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(PalStoneKeep), nameof(Releasing))),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(PalStoneKeep), nameof(Released))));
            else missed.Add("CatchPal.ReleaseCreature");
            // null means both were patched; otherwise the names that weren't, e.g.
            // "CatchPal.SaveCreatureToItem and CatchPal.ReleaseCreature".
            return missed.Count == 0 ? null : string.Join(" and ", missed.ToArray());
        }

        // What a creature's ZDO holds of ours, with a set value, in the order of Keys
        internal static List<KeyValuePair<string, int>> Held(ZDO zdo)
        {
            var held = new List<KeyValuePair<string, int>>();
            if (zdo == null) return held;
            foreach (string key in PalStoneKeep.Keys)
                if (zdo.GetInt(key, out int value)) held.Add(new KeyValuePair<string, int>(key, value));
            return held;
        }
        // The stone's copy of a field as "key:...=value", or null if it isn't there
        internal static string InStone(Dictionary<string, string> data, string key)
        {
            if (data == null) return null;
            foreach (var item in data)
                if (item.Key.StartsWith(key + ":", StringComparison.Ordinal)) return item.Key + "=" + item.Value;
            return null;
        }
        // What a field's value means, for a log line
        internal static string What(string key, int value)
        {
            if (key == PalStoneKeep.LogKey) return value == 0 ? "no log" : "its log";
            if (key == "sylero_pb_passive") return value == 0 ? "passive mode off" : "passive mode";
            return key + "=" + value;
        }

        // Finalizer of CatchPal.SaveCreatureToItem after it put a creature in a stone: a log message, or a warning when its log or passive mode
        // wasn't kept in the stone and so won't come back out with it
        private static void Caught(Character __0, ItemDrop.ItemData __1, bool __result)
        {
            try
            {
                // A finalizer runs even when the method threw, and then __result is false, so this
                // also skips failed catches.
                if (!__result || __0 == null || __1 == null) return;                     // no creature went in the stone
                var held = PalStoneKeep.Held(__0.GetComponent<ZNetView>() is ZNetView nv && nv.IsValid() ? nv.GetZDO() : null);
                // A field set to 0 means no log or passive off, so only non-zero ones are worth
                // keeping and reporting.
                var ours = held.Where(kv => kv.Value != 0).ToList();
                if (ours.Count == 0) return;                                            // none of ours set on it
                string name = Utils.GetPrefabName(__0.gameObject);
                var inStone = ours.Where(kv => PalStoneKeep.InStone(__1.m_customData, kv.Key) != null)
                    .Select(kv => PalStoneKeep.What(kv.Key, kv.Value)).ToList();
                var missed = ours.Where(kv => PalStoneKeep.InStone(__1.m_customData, kv.Key) == null)
                    .Select(kv => PalStoneKeep.What(kv.Key, kv.Value)).ToList();
                // Lines are keyed by creature prefab and the count of fields missed, so repeats of
                // the same outcome are held back by the gate.
                if (!PalStoneKeep.CaughtLog.Open(name + "|" + missed.Count, Time.time)) return;
                if (missed.Count == 0)
                    PackBeastsPlugin.Log.LogInfo("Pal stones: the " + name + " went into a pal stone with " + string.Join(" and ", inStone.ToArray())
                        + ", kept in the stone (" + string.Join(", ", ours.Where(kv => PalStoneKeep.InStone(__1.m_customData, kv.Key) != null)
                            .Select(kv => PalStoneKeep.InStone(__1.m_customData, kv.Key)).ToArray()) + ").");
                else
                    PackBeastsPlugin.Log.LogWarning("Pal stones: the " + name + " went into a pal stone, but Portable Pals didn't keep "
                        + string.Join(" and ", missed.ToArray()) + " in it ("
                        + (PalStoneKeep.On != null && PalStoneKeep.On.Value
                            ? "it doesn't have " + string.Join(", ", ours.Where(kv => PalStoneKeep.InStone(__1.m_customData, kv.Key) == null).Select(kv => kv.Key).ToArray()) + " on its list: a Portable Pals change?"
                            : "Keep log and passive in pal stones is off") + "): it comes out without " + (missed.Count == 1 ? "it" : "them") + ".");
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Pal stones: logging a catch failed: " + e.Message); }
        }
        // Prefix + finalizer of CatchPal.ReleaseCreature: before, note what of ours the stone holds,
        // and after, tell whether the creature came out with it
        private static void Releasing(ItemDrop.ItemData __1, out string __state)
        {
            // A Harmony out __state must be assigned on every path, including the one where the
            // try throws.
            __state = null;
            try
            {
                // A stone without custom data leaves __state null, and Released then logs nothing.
                if (__1 == null || __1.m_customData == null) return;
                var found = PalStoneKeep.Keys.Select(k => PalStoneKeep.InStone(__1.m_customData, k)).Where(s => s != null).ToList();
                if (found.Count > 0) __state = string.Join(", ", found.ToArray());     // the stone's copies of our fields
            }
            catch { /* noting for the log only */ }
        }
        private static void Released(Character __result, string __state)
        {
            try
            {
                if (__state == null || __result == null) return;                         // there was none of ours in the stone
                string name = Utils.GetPrefabName(__result.gameObject);
                var kept = PalStoneKeep.Held(__result.GetComponent<ZNetView>() is ZNetView nv && nv.IsValid() ? nv.GetZDO() : null);
                var set = kept.Where(kv => kv.Value != 0).Select(kv => PalStoneKeep.What(kv.Key, kv.Value)).ToList();
                // Read from the stone's text: a log entry whose value is 0 ("...:int=0") means the
                // stone held no log.
                bool inStone = __state.Contains(PalStoneKeep.LogKey + ":") && !__state.Contains(PalStoneKeep.LogKey + ":int=0");
                bool came = kept.Any(kv => kv.Key == PalStoneKeep.LogKey && kv.Value != 0);
                // Keyed by prefab and whether the result matched the stone, so a mismatch isn't
                // hidden behind earlier matching lines.
                if (!PalStoneKeep.ReleasedLog.Open(name + "|" + (inStone == came), Time.time)) return;
                if (inStone && !came)
                    PackBeastsPlugin.Log.LogWarning("Pal stones: the " + name + " came out of a pal stone that held its log (" + __state + "), but it has no log.");
                else
                    PackBeastsPlugin.Log.LogInfo("Pal stones: the " + name + " came out of a pal stone with " + (set.Count > 0 ? string.Join(" and ", set.ToArray()) : "none of ours set")
                        + " (the stone held " + __state + "; Portable Pals took it out of the stone)." + (came ? " It holds its log again once it's awake." : ""));
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Pal stones: logging a release failed: " + e.Message); }
        }

        /// <summary>
        /// Separate gates, so catch lines and release lines don't hold each other back.
        /// </summary>
        private static readonly DollBump.Gate CaughtLog = new DollBump.Gate(0f, 30);
        private static readonly DollBump.Gate ReleasedLog = new DollBump.Gate(0f, 30);
    }
}
