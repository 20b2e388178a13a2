using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    // Tamed creatures and wild ones of their own kind (the game's creature
    // group, Character.m_group) are enemies, both ways, where the game says
    // no. Never two tames or two wild ones, young ones, a wild one being
    // tamed (it has eaten, or has taming done), or one on a leash or tied;
    // wild dvergr only once they are angry, creatures of the players' faction
    // never. The log names the first fights and counts them each minute.
    internal static class SameKind
    {
        internal static ConfigEntry<bool> On;

        internal static bool Patched;

        /// <summary>
        /// Counts every failed check, but only the first three are logged; later failures leave the
        /// game's answer without a log line.
        /// </summary>
        private static int s_fails;      // checks given up on, for the first few lines

        internal static int s_yes;       // enemy checks answered yes this last minute

        /// <summary>
        /// Judge's results. Only Enemies turns the game's answer to yes, and only Spared is counted
        /// and named; NotOurs and GameSaysNo keep the game's answer without a trace.
        /// </summary>
        internal const int NotOurs = 0;
        internal const int Enemies = 1;
        internal const int Spared = 2;
        internal const int GameSaysNo = 3;

        // Why a wild creature of its kind isn't enemies with a tame one: the
        // log names the first few of each, and the minute counts them.
        internal const string WhyYoung = "young";
        /// <summary>
        /// SpareText and MinuteLine compare these by reference, so a reason string must be one of
        /// these constants, not one built elsewhere.
        /// </summary>
        internal const string WhyYoungTame = "young tame";
        internal const string WhyLeash = "leash";
        internal const string WhyFed = "fed";
        internal const string WhyTaming = "taming";

        // Young creatures (Growup) never fight; which ones they are never
        // changes after they exist.
        private static readonly Dictionary<Character, bool> s_young
            = new Dictionary<Character, bool>(new ByRef());

        /// <summary>
        /// Each pair as (me, target), counted once a minute. It is capped at 4096 so one busy
        /// minute can't grow it without limit; pairs past the cap are not counted.
        /// </summary>
        internal static readonly HashSet<long> s_pairs = new HashSet<long>();

        // Which kind went for one of its own, for the minute line.
        internal static readonly Dictionary<string, int> s_kinds = new Dictionary<string, int>();

        // Wild ones left alone this last minute, by reason.
        internal static readonly Dictionary<string, HashSet<int>> s_spared
            = new Dictionary<string, HashSet<int>>();

        internal static int s_tameWent;  // fights a tamed one went for this last minute
        internal static int s_wildWent;  // fights a wild one went for this last minute
        internal static int s_fightLogs;
        internal static int s_minuteLogs;
        /// <summary>
        /// These three outlive the minute reset, so a pair, a wild one or a reason is named at most
        /// once a session. Past 256 entries nothing more is named.
        /// </summary>
        private static readonly HashSet<long> s_toldPairs = new HashSet<long>();
        private static readonly HashSet<int> s_toldSpared = new HashSet<int>();
        private static readonly Dictionary<string, int> s_spareLogs = new Dictionary<string, int>();
        internal const int FightLogs = 6;
        internal const int SpareLogs = 2;
        internal const int MinuteLogs = 30;
        /// <summary>
        /// Below zero means the minute has not started; the first Tick only sets the start.
        /// </summary>
        private static float s_minuteFrom = -1f;
        private static bool s_groupsTold;

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("8 - Tamed creatures",
                "Fight wild ones of their own kind",
                true,
                new ConfigDescription(
                    "Tamed creatures treat wild creatures of their own kind as enemies, just as they treat any other wild monster: your tamed wolves go for wild wolves, your tamed trolls for wild trolls, your tamed boars for wild boars. The wild ones fight back, and go for your tames as other wild monsters do. "
                    + "In the game, creatures of one kind never fight each other, tamed or wild, so tames stood by while wild ones of their kind attacked you or them. One kind is the game's creature group: wolves and their cubs, boars and piglets, lox and calves, hens and chicks, and so on. LetMeTameYou gives every creature on its list a group of its own (its specialGroup if it has "
                    + "one, or else just that creature), so with it most creatures are only their own kind (the log lists the groups once you are in a world). "
                    + "Never: two tamed creatures (whoever tamed them); young ones, tamed or wild; a wild creature that is being tamed (it has eaten food, or has some of "
                    + "its taming done), so your tames of its kind leave one you are taming alone; a wild creature on a leash or tied up. Wild dvergr only once they are "
                    + "angry with you, and creatures of the players' side never, as with any tame in the game. A passive tame still starts no fights. "
                    + "Tamed creatures that see wild ones of their kind become alert, and alert creatures don't breed, as with any other wild monster nearby. "
                    + "The log names the first few of these fights (who, where) and counts them each minute. "
                    + "Changes right away. Off: as in the game: tames and wild ones of their own kind leave each other alone.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static bool Active
        {
            // Patched guards against counting or changing answers when the patches didn't apply;
            // On is read on every call, so turning it off takes effect at once.
            get { return Patched && On != null && On.Value; }
        }

        // The wild-on-tame rule, where the game says no: both in one creature
        // group, not the same creature, and exactly one of them tamed.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "IsEnemy",
            new Type[] { typeof(Character), typeof(Character) })]
        private static void AfterIsEnemy(Character __0, Character __1, ref bool __result)
        {
            // Only a no can become a yes: a yes from the game is never taken back, and nothing is
            // done when the setting is off.
            if (__result || !Active)
            {
                return;
            }
            try
            {
                // Judge is given (__0, __1) in the game's order, but it treats the pair the same
                // either way round, so both directions of the check give one answer.
                int r = Judge(__0, __1, out Character tame, out Character wild, out string why);
                if (r == Enemies)
                {
                    __result = true;
                    s_yes++;
                }
                else if (r == Spared)
                {
                    NoteSpared(tame, wild, why);
                }
            }
            catch (Exception e)
            {
                // Any exception leaves __result as the game set it. The post-increment means
                // warnings go out when s_fails is 0, 1 and 2.
                if (s_fails++ < 3)
                {
                    PackBeastsPlugin.Log.LogWarning(
                        "Same kind: checking two creatures failed, so the game's answer stands: " + e.Message);
                }
            }
        }

        // One reading of (me, target): NotOurs unless exactly one of two
        // creatures of one group is tamed; Spared where the pair is left alone
        // (a wild one being tamed, on a leash or tied, or a young one);
        // GameSaysNo where the game's own rule says no; else Enemies.
        internal static int Judge(Character a, Character b, out Character tame, out Character wild, out string why)
        {
            tame = null;
            wild = null;
            why = null;
            // ReferenceEquals is used here so that a destroyed Unity object, which == reports as
            // null, still gets through to the group and tame checks; the Unity null check follows.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null) || ReferenceEquals(a, b))
            {
                return NotOurs;
            }
            string ga = a.m_group;
            // Ordinal and case-sensitive, and an empty group never matches, so creatures with no
            // group are never one kind.
            if (string.IsNullOrEmpty(ga) || !string.Equals(ga, b.m_group, StringComparison.Ordinal))
            {
                return NotOurs;
            }
            bool ta = a.IsTamed();
            bool tb = b.IsTamed();
            // Two tames or two wild ones return before any spared or enemy logic, so the spare
            // counts only cover mixed pairs.
            if (ta == tb)
            {
                return NotOurs; // two tames: the game's answer; two wild: never
            }
            // Unity's == is true for a destroyed object; such a pair is handed back to the game
            // before anything reads its components or ZDO.
            if (a == null || b == null)
            {
                return NotOurs; // the game will answer something safe (can be gone)
            }
            tame = ta ? a : b;
            wild = ta ? b : a;
            // A wild one still being tamed, on a leash or tied, or a young one
            // on either side: leave the pair alone, as in the game.
            why = SpareWhy(tame, wild);
            if (why != null)
            {
                return Spared;
            }
            // The wild one must be someone the game's own rule allows as an
            // enemy: never the players' faction, dvergr only once angry.
            if (!GameRule(wild))
            {
                return GameSaysNo;
            }
            return Enemies; // a tamed one and a wild one of one kind
        }

        // The game's own rule for whether a wild one can be an enemy: the
        // players' faction no; dvergr only once they are aggravated with you;
        // the rest yes.
        internal static bool GameRule(Character wild)
        {
            // Only wild creatures are checked: the tame side is allowed whatever its faction.
            Character.Faction f = wild.GetFaction();
            if (f == Character.Faction.Players)
            {
                return false;
            }
            if (f == Character.Faction.Dvergr)
            {
                BaseAI ai = wild.GetBaseAI();
                return ai != null && ai.IsAggravated();
            }
            return true;
        }

        // Why a wild one of its kind isn't enemies with a tame one, or null:
        // either one young (Growup), on a leash or tied, or being tamed (it
        // has been fed, or taming is done).
        internal static string SpareWhy(Character tame, Character wild)
        {
            if (Young(wild))
            {
                return WhyYoung;
            }
            if (Young(tame))
            {
                return WhyYoungTame;
            }
            ZNetView nv = CharView(wild);
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // A wild one with no valid ZDO (not networked here yet) is not spared for leash or
            // taming, only for being young.
            if (zdo == null)
            {
                return null;
            }
            if (zdo.GetInt(Leashes.KeyMode, 0) != 0)
            {
                return WhyLeash;
            }
            // Any nonzero last-feeding time counts as being tamed, even if the creature has since
            // gone hungry.
            if (zdo.GetLong(ZDOVars.s_tameLastFeeding, 0) != 0)
            {
                return WhyFed;
            }
            Tameable ta = TameableOf(wild);
            if (ta != null && TamingDone(zdo, ta) > 0f)
            {
                return WhyTaming;
            }
            return null;
        }

        // Taming that has been done on a wild creature, 0 (none) to 1 (done):
        // the time left in its ZDO against the whole taming time; the first
        // half second counts as none.
        internal static float TamingDone(ZDO zdo, Tameable t)
        {
            if (zdo == null || t == null || t.m_tamingTime <= 0f)
            {
                return 0f;
            }
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, -1f);
            // Left time missing (-1) or within half a second of the full time counts as none. For
            // example, with m_tamingTime 1800 any left at or above 1799.5 gives 0, and left 900
            // gives 0.5.
            if (left < 0f || left >= t.m_tamingTime - 0.5f)
            {
                return 0f;
            }
            return Mathf.Clamp01(1f - left / t.m_tamingTime);
        }

        internal static Tameable TameableOf(Character c)
        {
            BaseAI ai = c.GetBaseAI();
            // Unity's bool conversion on the AI, so a destroyed AI gives null rather than a read
            // of a dead object.
            return ai ? AiTameable(ai) : null;
        }

        // Whether a creature is still growing up (Growup), which never changes
        // once it exists.
        internal static bool Young(Character c)
        {
            // The ByRef comparer keys by instance: a destroyed creature and a new one don't share
            // an entry even where Unity's == would say both are null.
            if (s_young.TryGetValue(c, out bool young))
            {
                return young;
            }
            // Clearing everything past 2048 keeps destroyed creatures from building up. Answers
            // are only recomputed, which is safe because being young never changes.
            if (s_young.Count > 2048)
            {
                s_young.Clear();
            }
            young = c.GetComponent<Growup>() != null;
            s_young[c] = young;
            return young;
        }

        private static int Id(object o)
        {
            // Identity hash per object, not a unique id: two creatures can share one, so counts
            // and told-once sets are close, not exact.
            return RuntimeHelpers.GetHashCode(o);
        }

        internal static void TellStart(bool patched)
        {
            Patched = patched;
            FileLog.Info(PackBeastsPlugin.Log, "Same kind: "
                + (On != null && On.Value
                    ? "Fight wild ones of their own kind on: a tamed creature and a wild one of its own kind (the game's creature group) are enemies, as a tame and any other wild monster are, both ways; never two tames, young ones, a wild one being tamed (it has eaten, or has taming done) or one on a leash or tied; wild dvergr only when angry"
                    : "Fight wild ones of their own kind off: tames and wild ones of their own kind leave each other alone, as in the game")
                + (patched ? "." : ". It couldn't be set up (see the warning above), so they leave each other alone, as in the game."));
        }

        private static void NoteSpared(Character tame, Character wild, string why)
        {
            if (!s_spared.TryGetValue(why, out HashSet<int> seen))
            {
                s_spared[why] = seen = new HashSet<int>();
            }
            int wildId = Id(wild);
            // Ids past 4096 for one reason are dropped, so that minute's spared count stops
            // growing there.
            if (seen.Count < 4096)
            {
                seen.Add(wildId);
            }
            // First few of this reason, each wild one once: name them.
            if (!s_spareLogs.TryGetValue(why, out int got)) got = 0;
            // The send-once set is added to last, so a wild one is only marked told when its line
            // will really be written.
            if (got >= SpareLogs || s_toldSpared.Count > 256 || !s_toldSpared.Add(wildId))
            {
                return;
            }
            s_spareLogs[why] = got + 1;
            try
            {
                PackBeastsPlugin.Log.LogInfo("Same kind: the tamed " + Who(tame)
                    + " and a wild " + Who(wild) + " leave each other alone: "
                    + SpareText(why, wild) + " (" + Where(tame, wild) + ")."
                    + (got + 1 == SpareLogs ? " (No more of these for this reason this session; the minute counts go on.)" : ""));
            }
            catch { }
        }

        internal static string SpareText(string why, Character wild)
        {
            if (why == WhyYoung)
            {
                return "the wild one is young";
            }
            if (why == WhyYoungTame)
            {
                return "the tamed one is young";
            }
            if (why == WhyLeash)
            {
                return "the wild one is on a leash or tied";
            }
            if (why == WhyFed)
            {
                // DoneText starts with ", " to follow "it has eaten"; the taming case below trims
                // that lead, since its text stands alone in the brackets.
                return "the wild one is being tamed (it has eaten" + DoneText(wild) + ")";
            }
            if (why == WhyTaming)
            {
                return "the wild one is being tamed (" + DoneText(wild).TrimStart(',', ' ') + ")";
            }
            return why;
        }

        private static string DoneText(Character wild)
        {
            try
            {
                ZNetView nv = wild != null ? CharView(wild) : null;
                Tameable ta = wild != null ? TameableOf(wild) : null;
                float done = nv != null && nv.IsValid() ? TamingDone(nv.GetZDO(), ta) : 0f;
                return ", " + (done * 100f).ToString("0") + "% tamed";
            }
            catch
            {
                return "";
            }
        }

        // After each re-target of a monster: if its target is a creature of
        // its kind and the pair are enemies by the rule above, the fight is
        // counted and the first few are named.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static void AfterUpdateTarget(MonsterAI __instance)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                // The minute clock runs off re-targeting, so with no monsters re-targeting no
                // minute line is written until one does.
                Tick(Time.time);
                Character target = TargetCreature(__instance);
                if (target == null)
                {
                    return;
                }
                // The questioner: m_character is private on BaseAI.
                Character me = AiCharacter(__instance);
                // Only the questioner's own view is judged: the same pair is counted each way as
                // two pairs, one per attacker.
                if (Judge(me, target, out Character tame, out Character wild, out _) != Enemies)
                {
                    return;
                }
                NoteFight(me, target, me == tame);
            }
            catch { }
        }

        // Counts a fight for the minute line, and names the first few.
        internal static void NoteFight(Character me, Character target, bool meTamed)
        {
            // Packs the pair into one key: me's id in the high 32 bits, target's id in the low 32.
            // The uint cast stops a negative target id from sign-extending over the high half.
            long key = ((long) Id(me) << 32) | (uint) Id(target);
            if (s_pairs.Count < 4096 && s_pairs.Add(key))
            {
                if (meTamed)
                {
                    s_tameWent++;
                }
                else
                {
                    s_wildWent++;
                }
                string kind = Prefab(me);
                if (!s_kinds.TryGetValue(kind, out int c)) c = 0;
                // At most 64 kinds a minute; kinds already present keep counting past that.
                if (s_kinds.Count < 64 || c > 0)
                {
                    s_kinds[kind] = c + 1;
                }
            }
            // First few of each pair: name them, and the counts cover the rest.
            if (s_fightLogs >= FightLogs || s_toldPairs.Count > 256 || !s_toldPairs.Add(key))
            {
                return;
            }
            s_fightLogs++;
            try
            {
                PackBeastsPlugin.Log.LogInfo("Same kind: " + (meTamed ? "the tamed " : "a wild ")
                    + Who(me) + " goes for " + (meTamed ? "a wild " : "the tamed ") + Who(target)
                    + " (" + Where(me, target) + "; creature group " + me.m_group + ")."
                    + (s_fightLogs == FightLogs ? " (No more of these this session; the minute counts go on.)" : ""));
            }
            catch { }
        }

        // The groups, once, when the scene first exists; then the counts
        // each minute, up to MinuteLogs lines a session.
        internal static void Tick(float now)
        {
            if (!s_groupsTold && ZNetScene.instance != null)
            {
                s_groupsTold = true;
                TellGroups();
            }
            // now less than the start means the clock went back, for example on a new session, so
            // the minute starts again instead of firing early.
            if (s_minuteFrom < 0f || now < s_minuteFrom)
            {
                s_minuteFrom = now;
                return;
            }
            if (now - s_minuteFrom < 60f)
            {
                return;
            }
            s_minuteFrom = now;
            // The line is built before the reset, and the reset runs even when the line is not
            // logged, so each minute counts only itself.
            string line = MinuteLine();
            ResetMinute();
            if (line == null || s_minuteLogs >= MinuteLogs)
            {
                return;
            }
            s_minuteLogs++;
            PackBeastsPlugin.Log.LogInfo(line
                + (s_minuteLogs == MinuteLogs ? " (No more minute counts this session.)" : ""));
        }

        internal static string MinuteLine()
        {
            int went = s_tameWent + s_wildWent;
            // The sum over reasons can count one wild one twice if it was spared for two reasons
            // in one minute.
            int spared = s_spared.Values.Sum(s => s.Count);
            if (went == 0 && spared == 0)
            {
                return null;
            }
            string kinds = string.Join(", ", s_kinds
                .OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal)
                .Take(8).Select(k => k.Key + " " + k.Value));
            // Counted by reason: the distinct wild ids the tames left.
            Func<string, int> why = w =>
                s_spared.TryGetValue(w, out HashSet<int> s) ? s.Count : 0;
            return "Same kind, the last minute on this game: " + went + (went == 1 ? " creature" : " creatures")
                + " went for one of their own kind (" + s_tameWent + " tamed, " + s_wildWent + " wild"
                + (kinds.Length > 0 ? "; " + kinds : "") + "); "
                + spared + " wild " + (spared == 1 ? "one" : "ones") + " left alone ("
                + (why(WhyFed) + why(WhyTaming)) + " being tamed, " + why(WhyLeash) + " on a leash or tied, "
                + why(WhyYoung) + " young, " + why(WhyYoungTame) + " facing a young tame); "
                + s_yes + " enemy checks turned to yes.";
        }

        internal static void ResetMinute()
        {
            s_yes = 0;
            s_tameWent = 0;
            s_wildWent = 0;
            s_pairs.Clear();
            s_kinds.Clear();
            s_spared.Clear();
        }

        private static void TellGroups()
        {
            try
            {
                // Every prefab in the scene, the named ones too; the creatures
                // with a group are listed.
                ZNetScene scene = ZNetScene.instance;
                IEnumerable<GameObject> prefabs = scene.m_prefabs ?? new List<GameObject>();
                try
                {
                    // m_namedPrefabs is private; if reading it fails, m_prefabs alone is listed.
                    Dictionary<int, GameObject> named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(scene);
                    if (named != null)
                    {
                        prefabs = prefabs.Concat(named.Values);
                    }
                }
                catch { }
                var seen = new HashSet<GameObject>();
                var entries = new List<KeyValuePair<string, string>>();
                foreach (GameObject go in prefabs)
                {
                    // The set drops prefabs that are both in the list and named, so each is listed
                    // once.
                    if (go == null || !seen.Add(go))
                    {
                        continue;
                    }
                    Character ch = go.GetComponent<Character>();
                    if (ch == null || ch is Player)
                    {
                        continue;
                    }
                    if (ch.m_group == null || ch.m_group.Length == 0)
                    {
                        continue;
                    }
                    entries.Add(new KeyValuePair<string, string>(go.name, ch.m_group));
                }
                bool lmty = Chainloader.PluginInfos.ContainsKey("modder.LetMeTameYou");
                FileLog.Info(PackBeastsPlugin.Log, GroupsLine(entries, lmty));
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Same kind: listing the creature groups failed: " + e.Message);
            }
        }

        // Pure: the groups that several prefabs share, or that none of their
        // prefabs is named after, with their members; then the prefabs alone
        // in a group of their own name (each only its own kind), so
        // LetMeTameYou's groups show.
        internal static string GroupsLine(List<KeyValuePair<string, string>> prefabGroups, bool lmty)
        {
            var byGroup = prefabGroups.GroupBy(p => p.Value, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
            var shared = byGroup
                .Where(g => g.Count() > 1 || !g.Any(p => p.Key == g.Key))
                .ToList();
            var solo = byGroup.Where(g => g.Count() == 1 && g.First().Key == g.Key)
                .Select(g => g.Key).ToList();
            // MinuteLogs is reused here as the cap on how many shared groups are shown.
            string shown = string.Join("; ", shared.Take(MinuteLogs)
                .Select(g => g.Key + " = " + string.Join(", ",
                    g.Select(p => p.Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))));
            if (shared.Count > MinuteLogs)
            {
                shown += "; and " + (shared.Count - MinuteLogs) + " more";
            }
            return "Same kind here (creature groups; a creature without one is never the same kind as another"
                + (lmty ? "; LetMeTameYou gives each creature on its list a group of its own: its specialGroup, or its own name" : "")
                + "): " + (shared.Count > 0 ? shown : "no groups shared by several creatures")
                + ". " + solo.Count + (solo.Count == 1 ? " creature is" : " creatures are") + " only their own kind"
                + (solo.Count > 0 ? " (" + string.Join(", ", solo.Take(20))
                    + (solo.Count > 20 ? " and " + (solo.Count - 20) + " more" : "") + ")" : "") + ".";
        }

        private static string Prefab(Character c)
        {
            try
            {
                return Utils.GetPrefabName(c.gameObject);
            }
            catch
            {
                // Falls back to the display name when the prefab name can't be read; c is null
                // only if the first call failed on it.
                return c != null ? c.m_name : "?";
            }
        }

        // A creature in words for the log: the prefab, the tame's own name if
        // it has one, and the game's level.
        private static string Who(Character c)
        {
            string w = Prefab(c);
            try
            {
                ZNetView nv = CharView(c);
                string name = nv != null && nv.IsValid()
                    ? nv.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
                if (!string.IsNullOrEmpty(name))
                {
                    w += " '" + name + "'";
                }
            }
            catch { }
            try
            {
                w += " (level " + c.GetLevel() + ")";
            }
            catch { }
            return w;
        }

        private static string Where(Character a, Character b)
        {
            try
            {
                Vector3 p = a.transform.position;
                string dist = Vector3.Distance(p, b.transform.position).ToString("0");
                string biome = "";
                try { biome = Heightmap.FindBiome(p).ToString(); } catch { }
                return dist + " m apart, at (" + p.x.ToString("0") + ", " + p.z.ToString("0") + ")"
                    + (biome.Length > 0 ? " in the " + biome : "");
            }
            catch
            {
                return "where: unknown";
            }
        }

        // Private fields of the game's types.
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharView
            = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> AiTameable
            = AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter
            = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature
            = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        // Character keyed by reference, not by Unity's == operator.
        private sealed class ByRef : IEqualityComparer<Character>
        {
            public bool Equals(Character x, Character y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Character c)
            {
                return RuntimeHelpers.GetHashCode(c);
            }
        }
    }
}
