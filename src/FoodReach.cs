using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Tamed-creature hunger: a hungry creature that can be tamed eats food it can SEE, where the game's walking map won't take it there (8. Tamed creatures).
    /// <para>
    /// The trigger is the one that already works: <c>MonsterAI.FindClosestConsumableItem</c> finds nothing, so it stands and endlessly says "hungry". The game walks by a map of the level's walkable spots, and a dug cave isn't on it, so a pot of berries ten paces away in the same cave reads as out of reach. With this on, when the game finds nothing we do:</para>
    /// <list type="bullet">
    /// <item><description>FOOD FURTHER AWAY that the game's search could walk to counts too: it only ever tries the closest piece, so a creature with one piece in its way and a pot two steps past it went hungry forever.</description></item>
    /// <item><description>a piece it's actually standing at is eaten; food it can SEE (nothing solid in between) is walked to straight when the map doesn't reach it or the food, or one of them is under the land.</description></item>
    /// <item><description>a creature walking straight to food gives it up after <see cref="GiveUpAfter"/> s without getting closer (a rope, or something it can't get past), and leaves that food alone for a minute; one stuck on the game's own path for <see cref="PathStuck"/> s walks straight on when it can see the food, else leaves it alone likewise.</description></item>
    /// </list>
    /// <para>Gates: only a creature that could be tamed already (wild ones being tamed, and tamed ones), only food it likes, never food further up or down than its own height (2 m at least), and only where the game's map doesn't already walk it there. Flying creatures are left to the game.</para>
    /// </summary>
    internal static class FoodReach
    {
        internal static ConfigEntry<bool> On;

        internal const float FeetExtra = 0.5f;

        /// <summary>Least height a creature counts as its own when judging food above or below it.</summary>
        internal const float MinVertical = 2f;

        internal const float SameFloor = 1f;

        /// <summary>Getting this much closer counts as getting somewhere.</summary>
        internal const float Progress = 0.25f;

        /// <summary>Walking straight without getting closer for this long ⇒ give the food up.</summary>
        internal const float GiveUpAfter = 6f;

        /// <summary>That long walking along the game's own path without getting closer or moving gets it told to walk the straight way instead (or to leave the food).</summary>
        internal const float PathStuck = 10f;

        /// <summary>How long food that couldn't be reached is left alone (so it can't start up again every second).</summary>
        internal const float LeaveAlone = 60f;

        /// <summary>Food pieces, closest first, the creature gets let to choose between.</summary>
        internal const int MostLook = 6;

        /// <summary>Of those, pieces whose path the game's own search is asked to confirm, when the closest can't be reached that way.</summary>
        internal const int MostPaths = 2;

        /// <summary>Movement between checks this small doesn't count as the creature having moved.</summary>
        internal const float MovedSq = 1f;

        /// <summary>The map's nearest point further than this from the creature counts as the map missing it.</summary>
        internal const float OffMap = 1.5f;

        /// <summary>More land than this over the creature or the food counts as the map missing it.</summary>
        internal const float UnderLand = 1.5f;

        private static int s_itemMask;
        private static int s_solidMask;
        private static bool s_toldMissing;

        /// <summary>Which creature's eating step this is (MonsterAI.UpdateConsumeItem).</summary>
        private static MonsterAI s_eating;

        /// <summary>Whether the straight walk arrived at the food during this eating step.</summary>
        private static bool s_arrivedNow;

        /// <summary>How many failures there were (the first three are reported).</summary>
        private static int s_fails;

        private static MethodInfo s_snap;
        private static MethodInfo s_settings;
        private static bool s_snapLooked;
        private static Func<Vector3, bool> s_underground;
        private static bool s_hbLooked;

        /// <summary>One creature's walk to one piece of food.</summary>
        private sealed class Walk
        {
            /// <summary>The food itself.</summary>
            public ItemDrop Food;

            /// <summary>The creature's prefab name, for the logs.</summary>
            public string Kind;

            /// <summary>The food's name for the logs.</summary>
            public string FoodName;

            /// <summary>Walking the straight way now.</summary>
            public bool Straight;

            /// <summary>Got within reach of it.</summary>
            public bool Arrived;

            /// <summary>When the walk started and how far off the food was then, for the logs.</summary>
            public float From, Start;

            /// <summary>Nearest the creature has got to the food so far, and when.</summary>
            public float Best, BestAt;

            /// <summary>Where the creature was at its last check.</summary>
            public Vector3 Mark;
        }

        /// <summary>
        /// One check of a walk towards food.
        /// <list type="bullet">
        /// <item><term>Walk</term><description>none of those.</description></item>
        /// <item><term>Arrived</term><description>within reach: the game's own call takes it from here.</description></item>
        /// <item><term>GiveUp</term><description>no closer for too long: it can't get there this way.</description></item>
        /// </list>
        /// </summary>
        internal enum Move { Walk, Arrived, GiveUp }

        /// <summary>
        /// How one piece of food compares with the creature.
        /// <list type="bullet">
        /// <item><term>Feet</term><description>right there: eat it.</description></item>
        /// <item><term>Straight</term><description>out of the game's own reach but it can be seen, so straight to it.</description></item>
        /// <item><term>TooHigh</term><description>more than its own height higher.</description></item>
        /// <item><term>TooLow</term><description>more than its own height lower.</description></item>
        /// <item><term>Hidden</term><description>something solid between them: the game's no.</description></item>
        /// <item><term>OnMap</term><description>can be seen but the walking map covers both, so the game's no stands.</description></item>
        /// </list>
        /// </summary>
        internal enum Verdict { Feet, Straight, TooHigh, TooLow, Hidden, OnMap }

        /// <summary>What was asked of the game's walking map about one piece of food.</summary>
        internal struct MapInfo
        {
            /// <summary>The snap was tried at all.</summary>
            public bool Asked;

            /// <summary>Whether it found a spot from each of the two.</summary>
            public bool FromOk, ToOk;

            /// <summary>How far each snap's spot was from there (0 when it found none).</summary>
            public float FromOff, ToOff;

            /// <summary>How much land is over the creature's and the food's own spots.</summary>
            public float UnderFeet, UnderFood;

            /// <summary>The map's size for this creature, like ": 0.7 m wide, 1.9 m tall".</summary>
            public string Size;

            /// <summary>What the snap failed with, for the logs.</summary>
            public string Error;

            /// <summary>The map might be why the creature wouldn't go for this food.</summary>
            public bool Misses { get { return FoodReach.Misses(Asked, FromOk, FromOff, ToOk, UnderFeet, UnderFood); } }
        }

        /// <summary>Bind to the existing switch: food eating is the whole of tamed feeding.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("8 - Tamed creatures", "Eat food in sight", true, new ConfigDescription(
                "Hungry creatures that can be tamed (wild ones you're taming, and tamed ones) eat food"
                + " they can see where the game's walking map doesn't reach, as in caves dug with"
                + " Hearth Below and in deep pits: the game lets a creature go only for the food"
                + " closest to it, and only if its walking map has a whole path there, so in a cave it"
                + " often stood beside food and never ate. With this on, when the game finds nothing:"
                + " food further away that it can walk to counts too; food right at its feet is eaten;"
                + " and food it can see (nothing solid in between) is walked to straight when the"
                + " walking map misses it or the food (or one of them is under the land)."
                + " Where the map covers both and has no path between them"
                + " (a fence, a gate), the game's no stands."
                + " Never food further up or down than the creature is tall (2 m at least)."
                + " If it gets no closer for " + FoodReach.GiveUpAfter + " seconds it gives up and leaves"
                + " that food alone for a minute; one stuck on the game's path for " + FoodReach.PathStuck
                + " seconds (no closer, not moving) walks straight on when that's allowed, else leaves"
                + " that food for a minute."
                + " Flying creatures were never affected."
                + " The log says what it saw, where, and why it couldn't reach it (Food in sight lines)."
                + " Off: as in the game.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Food more than the creature's own height up or down is another floor; food right where it stands is eaten
        /// unless something hides it (and the map isn't the reason); food further off must be seen, and is only walked
        /// to where the map misses it.
        /// </summary>
        internal static Verdict Judge(float across, float up, float reach, float height, bool sees, bool mapMisses)
        {
            // The vertical limit is the creature's own height, never under 2 m: a 1.2 m creature
            // gets 2 m, a 3 m one gets 3 m.
            float high = Mathf.Max(FoodReach.MinVertical, height);
            if (up > high) return Verdict.TooHigh;
            if (up < -high) return Verdict.TooLow;
            // Right there: covered means where it's standing.
            if (across <= Mathf.Max(reach, FoodReach.SameFloor * 0.5f) + FoodReach.SameFloor * 0.5f)
            {
                // Unseen food at its feet is still eaten where the map misses it, but only within
                // 1 m up or down; with the map covering both, the game's own no stands.
                if (!sees && (!mapMisses || Mathf.Abs(up) > FoodReach.SameFloor)) return Verdict.Hidden;
                return Verdict.Feet;
            }
            // Can't be seen: nothing to go to.
            if (!sees) return Verdict.Hidden;
            // Can be seen, but the map covers both: the game's no stands.
            if (!mapMisses) return Verdict.OnMap;
            return Verdict.Straight;
        }

        /// <summary>The map might be why the creature wouldn't go for the food: not asked, no spot at either end, far from the creature, or under the land.</summary>
        internal static bool Misses(bool asked, bool fromOk, float fromOff, bool toOk, float underFeet, float underFood)
        {
            // A map that couldn't be asked counts as missing, so food in sight is still walked to
            // when the map query is unavailable.
            return !asked || !fromOk || !toOk || fromOff > FoodReach.OffMap || underFeet > FoodReach.UnderLand || underFood > FoodReach.UnderLand;
        }

        /// <summary>One check of a walk: arrived within <paramref name="near"/>, closer by <see cref="Progress"/> (which restarts the clock), or no closer for <paramref name="patience"/> s.</summary>
        internal static Move WalkStep(float across, float near, float now, ref float best, ref float bestAt, float patience)
        {
            // Arrival is checked before progress, so a creature inside reach never gives up,
            // however long it has stood there.
            if (across < near) return Move.Arrived;
            // Only a gain of more than Progress resets the clock: best 5.0 m, now 4.8 m keeps the
            // old time; 4.7 m sets best to 4.7 m and restarts it.
            if (across < best - FoodReach.Progress)
            {
                best = across;
                bestAt = now;
            }
            else if (now - bestAt > patience)
            {
                return Move.GiveUp;
            }
            return Move.Walk;
        }

        private static AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch { return null; }
        }

        private static D Method<D>(Type type, string name, params Type[] args) where D : Delegate
        {
            try
            {
                MethodInfo method = AccessTools.Method(type, name, args);
                return method != null ? AccessTools.MethodDelegate<D>(method) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The patches only go in where the game's feeding code is as expected.</summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (AiCharacter != null && AiTame != null && Target != null && CanEat != null && PathTo != null) return true;
            if (!s_toldMissing)
            {
                s_toldMissing = true;
                PackBeastsPlugin.Log.LogWarning(
                    "Eat food in sight: the game's feeding code isn't as expected ("
                    + String.Join(", ", new[] { AiCharacter == null ? "BaseAI.m_character" : null,
                                                AiTame == null ? "BaseAI.m_tamable" : null,
                                                Target == null ? "MonsterAI.m_consumeTarget" : null,
                                                CanEat == null ? "MonsterAI.CanConsume" : null,
                                                PathTo == null ? "BaseAI.HavePath" : null }.Where(x => x != null).ToArray())
                    + " not found), so creatures eat as in the game.");
            }
            return false;
        }

        /// <summary>
        /// Creature id in the high 32 bits, food id in the low 32; the uint cast keeps a negative
        /// food id from sign-extending over the creature's half.
        /// </summary>
        internal static long PairKey(int creature, int food) { return ((long)creature << 32) | (uint)food; }

        /// <summary>Whether this creature leaves this food alone for now.</summary>
        private static bool LeftAlone(MonsterAI ai, ItemDrop food)
        {
            return ai != null && food != null && FoodReach.s_leftAlone.TryGetValue(
                FoodReach.PairKey(ai.GetInstanceID(), food.GetInstanceID()), out float until) && Time.time < until;
        }

        private static void Leave(MonsterAI ai, ItemDrop food)
        {
            if (ai == null || food == null) return;
            // Caps the table: past 256 entries expired ones go first, and if it is still over 256
            // everything is dropped, so at worst food is tried again early.
            if (FoodReach.s_leftAlone.Count > 256)
            {
                float now = Time.time;
                foreach (long k in FoodReach.s_leftAlone.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
                    FoodReach.s_leftAlone.Remove(k);
                if (FoodReach.s_leftAlone.Count > 256) FoodReach.s_leftAlone.Clear();
            }
            FoodReach.s_leftAlone[FoodReach.PairKey(ai.GetInstanceID(), food.GetInstanceID())] = Time.time + FoodReach.LeaveAlone;
        }

        /// <summary>Drops walks of creatures or food that are gone, once there are many.</summary>
        private static void Tidy()
        {
            // Sweeping only from 64 entries on keeps the usual eat step from scanning the table
            // every time.
            if (FoodReach.s_walks.Count < 64) return;
            // Unity's overloaded == makes destroyed creatures and food compare equal to null,
            // which is how gone ones are found here.
            foreach (MonsterAI k in FoodReach.s_walks.Keys.Where(k => k == null || FoodReach.s_walks[k].Food == null).ToList())
                FoodReach.s_walks.Remove(k);
        }

        /// <summary>Where the game's search found nothing: food further off it can walk to, food at its feet, or food in sight the map misses.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
        private static void Search(MonsterAI __instance, float maxRange, ref ItemDrop __result)
        {
            if (On == null || !On.Value || __instance == null) return;
            try
            {
                // Food the game picks itself is still refused while this creature leaves it alone,
                // or the 60 s pause would never hold.
                if (__result != null && s_leftAlone.Count > 0 && LeftAlone(__instance, __result))
                    __result = null;
                if (__result != null)
                {
                    // The game found food of its own: a straight walk to other food is over.
                    if (s_walks.TryGetValue(__instance, out Walk old) && old.Straight && !ReferenceEquals(old.Food, __result))
                        s_walks.Remove(__instance);
                    return;
                }

                Character character = AiCharacter(__instance);
                Tameable tame = AiTame(__instance);
                // Only creatures with a Tameable are handled, and the flying and the dead are left
                // to the game.
                if (character == null || tame == null || character.IsDead() || character.IsFlying()) return;

                if (s_itemMask == 0) s_itemMask = LayerMask.GetMask("item");
                Vector3 feet = character.transform.position;
                var seen = new HashSet<ItemDrop>();
                var foods = new List<KeyValuePair<float, ItemDrop>>();
                // The sphere can hit several colliders of one item; the HashSet keeps each item
                // once.
                foreach (Collider col in Physics.OverlapSphere(feet, maxRange, s_itemMask))
                {
                    Rigidbody body = col != null ? col.attachedRigidbody : null;
                    ItemDrop item = body != null ? body.GetComponent<ItemDrop>() : null;
                    if (item == null || !seen.Add(item)) continue;
                    ZNetView view = item.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || !CanEat(__instance, item.m_itemData)) continue;
                    foods.Add(new KeyValuePair<float, ItemDrop>(Vector3.Distance(item.transform.position, feet), item));
                }
                if (foods.Count == 0) return;
                // Closest first, so the loop below tries pieces in the order the game would.
                foods.Sort((x, y) => x.Key.CompareTo(y.Key));

                float height = HeightOf(character);
                float reach = __instance.m_consumeRange;
                int pathsAsked = 0;
                ItemDrop chosen = null;
                ItemDrop missed = null;
                Verdict chosenVerdict = Verdict.Hidden;
                Verdict missedVerdict = Verdict.Hidden;
                MapInfo chosenMap = default(MapInfo);
                MapInfo missedMap = default(MapInfo);
                bool byPath = false;
                bool skipped = false;
                for (int i = 0; i < foods.Count && i < FoodReach.MostLook; i++)
                {
                    ItemDrop food = foods[i].Value;
                    if (LeftAlone(__instance, food))
                    {
                        skipped = true;
                        continue;
                    }
                    // Index 0 is the piece the game's own search already failed on, so only later
                    // pieces have their path asked, at most MostPaths times per search because
                    // HavePath is costly.
                    if (i > 0 && pathsAsked < FoodReach.MostPaths)
                    {
                        pathsAsked++;
                        if (PathTo(__instance, food.transform.position))
                        {
                            chosen = food;
                            byPath = true;
                            break;
                        }
                    }
                    Verdict verdict = Look(__instance, character, feet, height, reach, food, out MapInfo map);
                    // The first piece judged at its feet or straight ahead wins; otherwise the
                    // first refused piece is kept only for the log.
                    if (verdict == Verdict.Feet || verdict == Verdict.Straight)
                    {
                        chosen = food;
                        chosenVerdict = verdict;
                        chosenMap = map;
                        break;
                    }
                    if (missed == null)
                    {
                        missed = food;
                        missedVerdict = verdict;
                        missedMap = map;
                    }
                }

                string kind = Utils.GetPrefabName(character.gameObject);
                if (chosen == null)
                {
                    // The log gate is keyed per creature kind and reason, so a herd in one cave
                    // doesn't flood the log.
                    if (missed != null && SawLog.Open(kind + "|" + missedVerdict, Time.time))
                    {
                        PackBeastsPlugin.Log.LogInfo("Food in sight: the " + kind + " (" + Who(character, tame) + ") saw " + Name(missed)
                            + " at " + Dist(missed, feet) + " but couldn't reach it: " + Why(missedVerdict, missed, feet, height)
                            + "; the game's path search found no way there (" + MapText(__instance, character, missed, missedMap) + ")"
                            + (foods.Count > 1 ? "; " + Math.Min(foods.Count, FoodReach.MostLook) + " pieces of its food looked at" : "")
                            + ".");
                    }
                    else if (missed == null && skipped && SawLog.Open(kind + "|left", Time.time))
                    {
                        PackBeastsPlugin.Log.LogInfo("Food in sight: the " + kind + " (" + Who(character, tame)
                            + ") leaves the food near it alone for now: it couldn't get to it a moment ago.");
                    }
                    return;
                }

                __result = chosen;
                // A piece the game's own path reaches needs no Walk record here: the game walks it
                // as usual.
                if (byPath)
                {
                    if (SawLog.Open(kind + "|path", Time.time))
                    {
                        PackBeastsPlugin.Log.LogInfo("Food in sight: the " + kind + " (" + Who(character, tame)
                            + ") can't walk to the food closest to it (" + Name(foods[0].Value) + " at " + Dist(foods[0].Value, feet)
                            + "), so it goes for " + Name(chosen) + " at " + Dist(chosen, feet)
                            + ", which it can (the game only tries the closest one).");
                    }
                    return;
                }

                // A new straight walk starts only when there is none for this food yet, so the
                // best distance and its clock aren't reset each search.
                if (!s_walks.TryGetValue(__instance, out Walk walk) || !ReferenceEquals(walk.Food, chosen) || !walk.Straight)
                {
                    float across = Across(chosen.transform.position - feet);
                    s_walks[__instance] = new Walk
                    {
                        Food = chosen, Kind = kind, FoodName = Name(chosen), Straight = true,
                        From = Time.time, Start = across, Best = across, BestAt = Time.time
                    };
                    Tidy();
                    if (SawLog.Open(kind + "|" + chosenVerdict, Time.time))
                    {
                        PackBeastsPlugin.Log.LogInfo("Food in sight: the " + kind + " (" + Who(character, tame) + ") saw " + Name(chosen)
                            + " at " + Dist(chosen, feet) + " that the game's path search can't reach ("
                            + MapText(__instance, character, chosen, chosenMap) + "): "
                            + (chosenVerdict == Verdict.Feet
                                ? "it's right at its feet, so it eats it."
                                : "it can see it, nothing solid in between, so it walks straight to it."));
                    }
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>Judges one piece of food: height first, then sight, then the walking map.</summary>
        private static Verdict Look(BaseAI ai, Character c, Vector3 feet, float height, float reach, ItemDrop food, out MapInfo map)
        {
            map = default(MapInfo);
            Vector3 at = food.transform.position;
            Vector3 d = at - feet;
            float across = Across(d);
            // First pass with sight and map both assumed true only sorts out height: with those
            // two set, Judge can only return TooHigh, TooLow, Feet or Straight, so no ray or map
            // query is spent on food on another floor.
            Verdict verdict = Judge(across, d.y, reach, height, true, true);
            if (verdict == Verdict.TooHigh || verdict == Verdict.TooLow) return verdict;
            bool sees = Sees(c, feet, height, at);
            // Same cut as Judge's "right there" test: food that can't be seen and isn't at the
            // creature's feet is Hidden without asking the walking map, so the costlier map query
            // only runs for food that is seen or close.
            if (!sees && across > Mathf.Max(reach, FoodReach.SameFloor * 0.5f) + FoodReach.SameFloor * 0.5f) return Verdict.Hidden;
            map = Map(ai, feet, at);
            return Judge(across, d.y, reach, height, sees, map.Misses);
        }

        /// <summary>Distance on the level.</summary>
        private static float Across(Vector3 d)
        {
            return new Vector2(d.x, d.z).magnitude;
        }

        /// <summary>The creature's height, scale included (0.3 m at least).</summary>
        private static float HeightOf(Character c)
        {
            return Mathf.Max(0.3f, c.GetHeight() * Mathf.Abs(c.transform.lossyScale.y));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static void Eating(MonsterAI __instance, out ItemDrop __state)
        {
            s_eating = __instance;
            s_arrivedNow = false;
            // The target before the eat step is kept so After can tell whether it was eaten during
            // this step.
            __state = s_walks.Count > 0 || (On != null && On.Value) ? SafeTarget(__instance) : null;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static void Ate(MonsterAI __instance, ItemDrop __state)
        {
            // Cleared before anything else so MoveTo calls outside an eat step are never taken
            // over.
            s_eating = null;
            if (On == null || !On.Value || __instance == null)
            {
                // With the switch off, any walk already recorded is dropped so it can't steer the
                // creature later.
                if (s_walks.Count > 0 && __instance != null) s_walks.Remove(__instance);
                return;
            }
            try
            {
                After(__instance, __state);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private static ItemDrop SafeTarget(MonsterAI ai)
        {
            try
            {
                return ai != null && Target != null ? Target(ai) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>After the game's eating step: a straight walk that ended in a meal, a walk on the game's path that got stuck, or a new one to watch.</summary>
        private static void After(MonsterAI ai, ItemDrop before)
        {
            ItemDrop food = Target(ai);
            if (s_walks.TryGetValue(ai, out Walk walk))
            {
                // Eaten means the straight walk arrived during this very step, it aimed at this
                // food, and the game then cleared its target.
                if (walk.Straight && s_arrivedNow && ReferenceEquals(before, walk.Food) && food == null)
                {
                    s_walks.Remove(ai);
                    if (WalkLog.Open(walk.Kind + "|ate", Time.time))
                    {
                        PackBeastsPlugin.Log.LogInfo("Food in sight: the " + walk.Kind + " ate " + walk.FoodName + " after walking straight to it for "
                            + (Time.time - walk.From).ToString("0.0", CultureInfo.InvariantCulture) + " s (from "
                            + walk.Start.ToString("0.0", CultureInfo.InvariantCulture) + " m across).");
                    }
                    return;
                }
                // Target gone or changed: the old walk no longer applies; a new target is recorded
                // fresh below.
                if (food == null || !ReferenceEquals(food, walk.Food))
                {
                    s_walks.Remove(ai);
                    if (food == null) return;
                    walk = null;
                }
            }
            if (food == null) return;

            Character character = AiCharacter(ai);
            if (character == null || character.IsFlying() || AiTame(ai) == null) return;
            Vector3 feet = character.transform.position;
            float across = Across(food.transform.position - feet);

            // Every target the game sets gets a Walk, on the path first, so being stuck on the
            // path can be noticed later.
            if (walk == null)
            {
                s_walks[ai] = new Walk
                {
                    Food = food, Kind = Utils.GetPrefabName(character.gameObject), FoodName = Name(food),
                    From = Time.time, Start = across, Best = across, BestAt = Time.time, Mark = feet
                };
                Tidy();
                return;
            }
            if (walk.Straight) return;

            // On the game's path: within reach or moving counts as getting somewhere.
            if (across <= Mathf.Max(ai.m_consumeRange, 0.5f) + 0.5f || (feet - walk.Mark).sqrMagnitude > FoodReach.MovedSq)
            {
                walk.Mark = feet;
                walk.Best = Mathf.Min(walk.Best, across);
                walk.BestAt = Time.time;
                return;
            }
            float best = walk.Best;
            float bestAt = walk.BestAt;
            // A near of 0 means this check never returns Arrived; only the PathStuck timeout
            // matters here.
            if (WalkStep(across, 0f, Time.time, ref best, ref bestAt, FoodReach.PathStuck) != Move.GiveUp)
            {
                walk.Best = best;
                walk.BestAt = bestAt;
                return;
            }

            float height = HeightOf(character);
            Verdict verdict = Look(ai, character, feet, height, ai.m_consumeRange, food, out MapInfo map);
            Tameable tame = AiTame(ai);
            if (verdict == Verdict.Feet || verdict == Verdict.Straight)
            {
                walk.Straight = true;
                // The straight walk gets a fresh clock from where it stands, so GiveUpAfter counts
                // from the switch.
                walk.Best = across;
                walk.BestAt = Time.time;
                if (WalkLog.Open(walk.Kind + "|switch", Time.time))
                {
                    PackBeastsPlugin.Log.LogInfo("Food in sight: the " + walk.Kind + " (" + Who(character, tame) + ") walked the game's path to "
                        + walk.FoodName + " for " + FoodReach.PathStuck.ToString("0") + " s without getting closer or moving a metre (still "
                        + across.ToString("0.0", CultureInfo.InvariantCulture) + " m across; " + MapText(ai, character, food, map)
                        + "): it can see it, so it walks straight on.");
                }
                return;
            }

            s_walks.Remove(ai);
            // Clearing the game's target together with the 60 s pause keeps the creature from
            // turning straight back to the same food.
            Target(ai) = null;
            ai.StopMoving();
            Leave(ai, food);
            if (WalkLog.Open(walk.Kind + "|stuck", Time.time))
            {
                PackBeastsPlugin.Log.LogInfo("Food in sight: the " + walk.Kind + " (" + Who(character, tame) + ") walked the game's path to "
                    + walk.FoodName + " for " + FoodReach.PathStuck.ToString("0") + " s without getting closer or moving a metre (still "
                    + across.ToString("0.0", CultureInfo.InvariantCulture) + " m across) and can't reach it otherwise: "
                    + Why(verdict, food, feet, height) + " (" + MapText(ai, character, food, map) + "); it leaves that food alone for a minute.");
            }
        }

        /// <summary>Walking straight to food it can't walk to, in place of the game's path.</summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) })]
        private static bool Straight(BaseAI __instance, Vector3 point, float dist, bool run, ref bool __result, bool __runOriginal)
        {
            // Only MoveTo calls made during this creature's own eat step are taken over; a MoveTo
            // from another creature or elsewhere runs as in the game, as does one another prefix
            // has already stopped.
            if (!__runOriginal || s_walks.Count == 0 || s_eating == null || !ReferenceEquals(__instance, s_eating)) return true;
            MonsterAI ai = s_eating;
            if (!s_walks.TryGetValue(ai, out Walk walk) || !walk.Straight) return true;
            try
            {
                ItemDrop food = Target(ai);
                Character character = AiCharacter(ai);
                if (On == null || !On.Value || food == null || !ReferenceEquals(food, walk.Food) || character == null || character.IsFlying())
                {
                    s_walks.Remove(ai);
                    return true;
                }
                Vector3 position = ai.transform.position;
                float across = Utils.DistanceXZ(food.transform.position, position);
                float best = walk.Best;
                float bestAt = walk.BestAt;
                // Arrival uses the game's own stop distance, at least 1 m running or 0.5 m
                // walking.
                Move move = WalkStep(across, Mathf.Max(dist, run ? 1f : 0.5f), Time.time, ref best, ref bestAt, FoodReach.GiveUpAfter);
                walk.Best = best;
                walk.BestAt = bestAt;
                if (move == Move.Arrived)
                {
                    ai.StopMoving();
                    walk.Arrived = true;
                    s_arrivedNow = true;
                    // Reporting arrival makes the game's eat step go on as if its own move had
                    // reached the food.
                    __result = true;
                    return false;
                }
                if (move == Move.GiveUp)
                {
                    ai.StopMoving();
                    s_walks.Remove(ai);
                    Target(ai) = null;
                    Leave(ai, food);
                    if (WalkLog.Open(walk.Kind + "|gaveup", Time.time))
                    {
                        PackBeastsPlugin.Log.LogInfo("Food in sight: the " + walk.Kind + " (" + Who(character, AiTame(ai)) + ") gave up walking straight to "
                            + walk.FoodName + ": no closer than " + walk.Best.ToString("0.0", CultureInfo.InvariantCulture) + " m across for "
                            + FoodReach.GiveUpAfter.ToString("0") + " s (something it can't get past"
                            + (point != food.transform.position ? ", or the end of its rope" : "")
                            + "); it leaves that food alone for a minute.");
                    }
                    __result = false;
                    return false;
                }
                Vector3 direction = point - position;
                // Flattened so the creature steers only on the level; a zero direction falls back
                // to its facing.
                direction.y = 0f;
                ai.MoveTowards(direction.sqrMagnitude > 1e-6f ? direction.normalized : ai.transform.forward, run);
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Fail(e);
                s_walks.Remove(ai);
                return true;
            }
        }

        /// <summary>Nothing solid between the creature's eye (or chest) and the food.</summary>
        private static bool Sees(Character c, Vector3 feet, float height, Vector3 food)
        {
            if (s_solidMask == 0)
                s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 target = food + Vector3.up * 0.2f;
            Vector3 eye = c.m_eye != null ? c.m_eye.position : feet + Vector3.up * height * 0.85f;
            // Either the eye or the chest being clear counts as seeing, so a low lip in front of
            // the eye still lets it see.
            return Clear(eye, target) || Clear(feet + Vector3.up * height * 0.5f, target);
        }

        private static bool Clear(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float length = d.magnitude;
            if (length < 0.05f) return true;
            if (!Physics.Raycast(from, d / length, out RaycastHit hit, length, s_solidMask, QueryTriggerInteraction.Ignore)) return true;
            // A hit within the last 0.3 m counts as clear, since that is the food's own ground or
            // surface.
            return hit.distance >= length - 0.3f;
        }

        private static void Fail(Exception e)
        {
            // Only the first three failures are written; the count still goes on after that.
            if (s_fails++ < 3)
                PackBeastsPlugin.Log.LogWarning("Eat food in sight failed (reported " + s_fails + " of 3 times): " + e.Message);
        }

        private static string Who(Character c, Tameable tame)
        {
            if (c == null || !c.IsTamed())
                return "wants to be tamed" + (tame != null && tame.IsHungry() ? ", hungry" : "");
            return "tamed, hungry";
        }

        private static string Name(ItemDrop food)
        {
            if (food == null) return "?";
            if (food.m_itemData == null || food.m_itemData.m_dropPrefab == null) return Utils.GetPrefabName(food.gameObject);
            return food.m_itemData.m_dropPrefab.name;
        }

        private static string Dist(ItemDrop food, Vector3 feet)
        {
            Vector3 d = food.transform.position - feet;
            float across = new Vector2(d.x, d.z).magnitude;
            return across.ToString("0.0", CultureInfo.InvariantCulture) + " m across"
                + (Mathf.Abs(d.y) >= 0.3f
                    ? ", " + Mathf.Abs(d.y).ToString("0.0", CultureInfo.InvariantCulture) + " m " + (d.y > 0f ? "higher" : "lower")
                    : "");
        }

        private static string Why(Verdict v, ItemDrop food, Vector3 feet, float height)
        {
            float high = Mathf.Max(FoodReach.MinVertical, height);
            switch (v)
            {
                case Verdict.TooHigh:
                    return "it's more than its own height (" + high.ToString("0.0", CultureInfo.InvariantCulture) + " m) higher up";
                case Verdict.TooLow:
                    return "it's more than its own height (" + high.ToString("0.0", CultureInfo.InvariantCulture) + " m) further down";
                case Verdict.Hidden:
                    return "something solid is in between (" + Blocker(food, feet, height) + ")";
                case Verdict.OnMap:
                    return "it can see it, but the game's walking map covers both it and the food and has no walk between them, so the game's no stands";
                default:
                    return v.ToString();
            }
        }

        private static string Blocker(ItemDrop food, Vector3 feet, float height)
        {
            try
            {
                Vector3 from = feet + Vector3.up * height * 0.5f;
                Vector3 d = food.transform.position + Vector3.up * 0.2f - from;
                if (Physics.Raycast(from, d.normalized, out RaycastHit hit, d.magnitude, s_solidMask, QueryTriggerInteraction.Ignore) && hit.collider != null)
                {
                    return LayerMask.LayerToName(hit.collider.gameObject.layer) + " (" + hit.collider.name + ") "
                        + hit.distance.ToString("0.0", CultureInfo.InvariantCulture) + " m from it";
                }
            }
            catch
            {
            }
            return "?";
        }

        /// <summary>Asks the game's walking map whether it covers the creature's spot and the food's, and how much land is over each.</summary>
        internal static MapInfo Map(BaseAI ai, Vector3 feet, Vector3 at)
        {
            MapInfo info = default(MapInfo);
            try
            {
                info.UnderFeet = Under(feet);
                info.UnderFood = Under(at);
                if (!s_snapLooked)
                {
                    s_snapLooked = true;
                    s_snap = AccessTools.Method(typeof(Pathfinding), "SnapToNavMesh");
                    s_settings = AccessTools.Method(typeof(Pathfinding), "GetSettings");
                    // A signature other than three parameters makes the snap unusable; it is tried
                    // once, and from then on every map query reports not asked.
                    if (s_snap == null || s_settings == null || s_snap.GetParameters().Length != 3)
                    {
                        s_snap = null;
                        PackBeastsPlugin.Log.LogWarning("Eat food in sight: the game's walking map can't be asked (Pathfinding.SnapToNavMesh/GetSettings not as expected): food it can see counts wherever it is.");
                    }
                }
                if (s_snap == null || Pathfinding.instance == null) return info;

                object settings = s_settings.Invoke(Pathfinding.instance, new object[] { ai.m_pathAgentType });
                info.Size = Size(settings);
                object[] fromArgs = new object[] { feet, true, settings };
                // SnapToNavMesh writes the snapped point back into args[0]; the distance to it is
                // how far the map lies from the spot.
                info.FromOk = (bool)s_snap.Invoke(Pathfinding.instance, fromArgs);
                info.FromOff = info.FromOk ? Vector3.Distance((Vector3)fromArgs[0], feet) : 0f;
                object[] toArgs = new object[] { at, false, settings };
                info.ToOk = (bool)s_snap.Invoke(Pathfinding.instance, toArgs);
                info.ToOff = info.ToOk ? Vector3.Distance((Vector3)toArgs[0], at) : 0f;
                info.Asked = true;
            }
            catch (Exception e)
            {
                info.Asked = false;
                info.Error = e.Message;
            }
            return info;
        }

        /// <summary>How much land is over this point (0 where none or unknown).</summary>
        private static float Under(Vector3 p)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out float ground)) return 0f;
            return Mathf.Max(0f, ground - p.y);
        }

        internal static string MapText(BaseAI ai, Character c, ItemDrop food, MapInfo m)
        {
            var parts = new List<string>();
            // Without a map answer, the land over each spot is measured here so the log can still
            // say so.
            if (!m.Asked && m.Error == null && c != null && food != null)
            {
                m.UnderFeet = Under(c.transform.position);
                m.UnderFood = Under(food.transform.position);
            }
            if (c != null && m.UnderFeet > FoodReach.UnderLand)
            {
                parts.Add("it's " + m.UnderFeet.ToString("0.0", CultureInfo.InvariantCulture) + " m under the land over it"
                    + (Underground(c.transform.position) ? ", in a cave dug with Hearth Below" : ""));
            }
            // Food under the land is only named when it differs by more than 1 m from the
            // creature's own, so one cave isn't logged twice.
            if (m.UnderFood > FoodReach.UnderLand && Mathf.Abs(m.UnderFood - m.UnderFeet) > 1f)
            {
                parts.Add("the food is " + m.UnderFood.ToString("0.0", CultureInfo.InvariantCulture) + " m under the land over it");
            }
            if (m.Asked)
            {
                string text = "the game's walking map for its size (" + ai.m_pathAgentType + m.Size + ") ";
                if (!m.FromOk && !m.ToOk)
                    text += "covers neither its spot (nothing within 12 m) nor the food's (nothing within 1 m)";
                else if (!m.FromOk)
                    text += "doesn't cover its spot (nothing within 12 m) but covers the food's";
                else if (!m.ToOk)
                    text += "covers its spot" + Off(m.FromOff) + " but not the food's (nothing within 1 m of it)";
                else
                    text += "covers its spot" + Off(m.FromOff) + " and the food's" + Off(m.ToOff)
                        + (m.Misses
                            ? (m.FromOff > FoodReach.OffMap ? "" : " (under the land, where its map may be in pieces)")
                            : ", with no walk between them (a fence, a gate, water?)");
                parts.Add(text);
            }
            else if (m.Error != null)
            {
                parts.Add("the walking map couldn't be asked: " + m.Error);
            }
            return parts.Count > 0 ? string.Join("; ", parts.ToArray()) : "out in the open";
        }

        private static string Off(float d)
        {
            if (d < 0.5f) return "";
            return " (its nearest point " + d.ToString("0.0", CultureInfo.InvariantCulture) + " m away)";
        }

        private static string Size(object settings)
        {
            try
            {
                FieldInfo buildField = settings != null ? settings.GetType().GetField("m_build") : null;
                object build = buildField != null ? buildField.GetValue(settings) : null;
                if (build == null) return "";
                float agentHeight = (float)build.GetType().GetProperty("agentHeight").GetValue(build, null);
                float agentRadius = (float)build.GetType().GetProperty("agentRadius").GetValue(build, null);
                return ": " + (2f * agentRadius).ToString("0.#", CultureInfo.InvariantCulture) + " m wide, "
                    + agentHeight.ToString("0.#", CultureInfo.InvariantCulture) + " m tall";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Whether Hearth Below says this point is in one of its dug caves (false where it isn't installed).</summary>
        private static bool Underground(Vector3 p)
        {
            try
            {
                if (!s_hbLooked)
                {
                    s_hbLooked = true;
                    // The lookup is done once only; if it fails, or the other plugin is missing,
                    // every cave check returns false.
                    if (Chainloader.PluginInfos.TryGetValue("Renberex.HearthBelow", out BepInEx.PluginInfo info)
                        && info != null && info.Instance != null)
                    {
                        MethodInfo method = info.Instance.GetType().Assembly.GetType("HearthBelow.VoxelMagic.VoxelWorld", false)
                            ?.GetMethod("IsUndergroundAt", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Vector3) }, null);
                        if (method != null && method.ReturnType == typeof(bool))
                            s_underground = AccessTools.MethodDelegate<Func<Vector3, bool>>(method);
                    }
                }
                return s_underground != null && s_underground(p);
            }
            catch
            {
                s_underground = null;
                return false;
            }
        }

        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = Field<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> AiTame = Field<BaseAI, Tameable>("m_tamable");
        private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> Target = Field<MonsterAI, ItemDrop>("m_consumeTarget");
        private static readonly Func<MonsterAI, ItemDrop.ItemData, bool> CanEat = Method<Func<MonsterAI, ItemDrop.ItemData, bool>>(
            typeof(MonsterAI), "CanConsume", typeof(ItemDrop.ItemData));
        private static readonly Func<BaseAI, Vector3, bool> PathTo = Method<Func<BaseAI, Vector3, bool>>(
            typeof(BaseAI), "HavePath", typeof(Vector3));

        private static readonly Dictionary<MonsterAI, FoodReach.Walk> s_walks = new Dictionary<MonsterAI, FoodReach.Walk>();

        /// <summary>Food left alone for a while, and until when.</summary>
        private static readonly Dictionary<long, float> s_leftAlone = new Dictionary<long, float>();

        /// <summary>What it saw, logged once in a while per creature kind and case.</summary>
        internal static readonly DollBump.Gate SawLog = new DollBump.Gate(300f, 40);

        /// <summary>The same again for walking.</summary>
        internal static readonly DollBump.Gate WalkLog = new DollBump.Gate(120f, 30);
    }
}
