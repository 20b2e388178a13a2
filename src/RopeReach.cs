using System;
using Jotunn.Utils;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace PackBeasts
{
    // Tied creatures stay within the rope: a tied creature's own walking (wandering, running from a fire or from
    // you, food it has seen, a fight, its way home) is kept inside the rope's length of the place it's tied. At
    // the end of its rope it stops walking outward (it stands, or walks along the edge of its reach) and it still
    // eats the food (or from the trough) it can reach from there.
    // Peg, post, Tie-up ring or Tie-up rope alike; flying, hanging and led ones are as before.
    internal static class RopeReach
    {
        internal const string Key = "Tied creatures stay within the rope";
        internal const string Text = "With Rope holds up and down on: a tied creature, wild or tamed, keeps its own walking within its rope's reach. Where its mind wants it to go (wandering, running from a fire or from you, food it has seen, a fight, its way home) is kept inside the rope's length of where it's tied, and at the end of the rope it stops walking outward instead of pulling against the rope: no running on the spot, no twitching as the rope holds it back. It can still turn, fight what comes within reach, and walk along the edge of its reach or back in. Food (or a feeding trough) it can reach from the end of its rope it still eats; food further out it leaves. On a peg, a post, a Tie-up ring or a rope alike. Flying creatures (see Flyers move on the rope), hanging ones and creatures you lead are as before. Works on the game that runs the creature. Off: as in PackBeasts 1.6.8: a creature whose mind wants to go further walks against the rope, which holds it back each moment, so it runs on the spot and twitches at the rope's end.";
        internal static ConfigEntry<bool> Setting;
        internal const float Margin = 0.3f;       // stay clear of the far end of the rope, so the rope is never stretched
        internal const float Edge = 0.25f;        // "at the end of its rope"
        internal const float Mostly = 0.25f;      // a step walked at least this much sideways counts as keeping to the edge

        private static bool s_eating;
        private static int s_fails;

        /// <summary>
        /// With the config not yet bound, the setting counts as on.
        /// </summary>
        internal static bool On { get { return Setting == null || Setting.Value; } }      // on by default

        internal static void Bind(ConfigFile cfg)
        {
            Setting = cfg.Bind("7 - Leash", Key, true,
                new ConfigDescription(Text, null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // The horizontal length left of a rope of this length once its far end is Drop lower than its near end.
        internal static float Across(float length, float drop)
        {
            float ahead = length * length - drop * drop;
            return ahead > 0f ? Mathf.Sqrt(ahead) : 0f;
        }

        // How far from its anchor the creature may walk: the rope, less a margin and less the stretch of the rope already in the air.
        internal static float SpotRadius(float length, float drop, float neckAhead)
        {
            return Mathf.Max(0f, Across(length, drop) - Margin - Mathf.Max(0f, neckAhead));
        }

        // Where it wants to walk (point), kept in its rope: true when point was moved.
        internal static bool KeepIn(Vector3 anchor, float radius, ref Vector3 point)
        {
            float dx = point.x - anchor.x, dz = point.z - anchor.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            // A NaN distance leaves the point as it was. A point already inside the radius (or on
            // its edge) is not moved.
            if (d <= radius || float.IsNaN(d)) return false;
            // A point lying right on the anchor with a zero radius collapses onto the anchor. The
            // point's Y is always kept, so only the horizontal spot moves.
            float k = d > 0.0001f ? Mathf.Max(0f, radius) / d : 0f;
            point = new Vector3(anchor.x + dx * k, point.y, anchor.z + dz * k);
            return true;
        }

        // Food it wants to walk to (far, its sideways distance from its anchor) is still within its reach when its feet get to feet (its sideways distance from its anchor at its rope's end) and its MoveTo radius reaches it (dist), so it walks there and eats as before.
        internal static bool FoodInReach(float far, float feet, float dist)
        {
            return !float.IsNaN(far) && !float.IsNaN(feet) && far < feet + Mathf.Max(dist, 0.5f);
        }

        // Where its feet get to at the end of its rope, given how far the far end of the rope has sunk (drop).
        internal static float FoodFeet(float length, float drop, float neckAhead)
        {
            return Across(length - Edge, drop) - Mathf.Max(0f, neckAhead);
        }

        // At the end of its rope: the rope is all out.
        internal static bool AtEnd(float neck, float length)
        {
            return length > 0f && !float.IsNaN(neck) && neck >= length - Edge;
        }

        // Whether the step (dir) goes outward (from its anchor through the neck): kept is what is left of it once the outward share is taken away, horizontal (with dir's own Y), outward the unit direction from its anchor through the neck, share how much of dir's horizontal length is left sideways.
        internal static bool NoOutward(Vector3 neck, Vector3 anchor, Vector3 dir, out Vector3 kept, out Vector3 outward, out float share)
        {
            kept = dir;
            share = 1f;
            outward = new Vector3(neck.x - anchor.x, 0f, neck.z - anchor.z);
            Vector3 d = new Vector3(dir.x, 0f, dir.z);
            float len = d.magnitude;
            // With a neck right over the anchor, or a step with no horizontal part, there is no
            // outward to remove.
            if (outward.sqrMagnitude < 0.000001f || len < 0.00001f) return false;
            outward.Normalize();
            float along = Vector3.Dot(d, outward);
            if (along <= 0.0001f * len) return false;     // sideways or back in: nothing to take off
            Vector3 rest = d - outward * along;
            share = Mathf.Clamp01(rest.magnitude / len);
            kept = new Vector3(rest.x, dir.y, rest.z);
            return true;
        }

        // Takes the outward part off a move direction (move), keeping its vertical part; a standing creature keeps only the vertical part.
        internal static Vector3 TakeOff(Vector3 move, Vector3 outward, bool stand)
        {
            if (stand) return new Vector3(0f, move.y, 0f);
            float len = move.x * outward.x + move.z * outward.z;
            if (len <= 0f) return move;
            return new Vector3(move.x - outward.x * len, move.y, move.z - outward.z * len);
        }

        private static readonly Dictionary<BaseAI, Hold> s_tied = new Dictionary<BaseAI, Hold>();
        private sealed class Hold
        {
            public LeashLink Link;
            public Character C;
            public Tameable Tame;
            public string Kind;
            public int Steps, Stops, Spots, Pulls;
            public int PullsBefore = -1;
            public float From = -1f;
            public float Far;
            public float Neck;
            public float Rope;
            public string Why;   // who gave its mind a direction this window
        }

        internal struct Step
        {
            public Character C;
            public Vector3 Out;
            public bool Stand;
        }

        internal static int Count { get { return s_tied.Count; } }

        // Called for a creature with whether it's tied right now; a new or different tie starts a new hold.
        internal static void Track(BaseAI ai, LeashLink link, bool tied)
        {
            if (!ai) return;
            // The Count check skips the dictionary lookup while nothing is tied.
            if (!tied) { if (s_tied.Count > 0) s_tied.Remove(ai); return; }
            Hold h;
            if (!s_tied.TryGetValue(ai, out h) || h.Link != link)
            {
                // From starts at the current time, so the first summary comes one full Window
                // after the tie.
                h = new Hold { Link = link, C = link ? link.Character : null, Tame = link ? link.GetComponent<Tameable>() : null, From = Time.time };
                h.Kind = h.C ? Utils.GetPrefabName(h.C.gameObject) : "?";
                s_tied[ai] = h;
            }
            Summary(h);
        }
        internal static void Forget(BaseAI ai) { if (ai && s_tied.Count > 0) s_tied.Remove(ai); }

        // The rope pulled a tied walking creature back.
        internal static void Pulled(BaseAI ai, float length)
        {
            Hold h;
            if (s_tied.Count == 0 || !ai || !s_tied.TryGetValue(ai, out h)) return;
            // Pulls on flying or hanging creatures, or on creatures with no character, are not
            // counted, matching the cases Rope leaves out.
            if (!h.C || h.C.IsFlying() || Leashes.IsHanging(ai)) return;
            ++h.Pulls;
            h.Rope = length;
        }

        internal static readonly DollBump.Gate StepLog = new DollBump.Gate(1e9f, 24);
        internal static readonly DollBump.Gate SpotLog = new DollBump.Gate(1e9f, 24);
        internal static readonly DollBump.Gate SumLog = new DollBump.Gate(60f, 40);
        internal const float Window = 60f;

        // Only rope ties, and only while they still count: alive, a creature that walks (not flying, not hanging), on a rope tie, not ridden, and with Rope holds up and down on. Returns the rope's anchor and length right now.
        private static bool s_flatSaid;
        private static bool Rope(BaseAI ai, Hold h, out Vector3 anchor, out float length)
        {
            anchor = Vector3.zero;
            length = 0f;
            if (!h.Link || !h.C || h.Link.Mode != Leashes.ModeTied || h.C.IsDead() || h.C.IsFlying() || Leashes.IsHanging(ai)) return false;
            // With the rope measured across the ground, this is said once in the log and the creature walks against the rope as before.
            if (Leashes.RopeAllWays != null && !Leashes.RopeAllWays.Value) { if (!s_flatSaid) { s_flatSaid = true; PackBeastsPlugin.Log.LogInfo("Leash: Tied creatures stay within the rope works only with Rope holds up and down on (it's off: the rope is measured across the ground), so tied creatures walk against their rope as before."); } return false; }
            if (h.Tame && h.Tame.m_saddle && h.Tame.m_saddle.HaveValidUser()) return false;
            Player keeper;
            bool pinned;
            // A zero length counts as no rope, so a zero radius is never used for a rope that
            // isn't measured.
            return h.Link.RopeNow(out anchor, out length, out keeper, out pinned) && length > 0f;
        }

        // Who or what gave its mind this walk: up to three method frames outside this class on the stack, newest first, leaving out the movement calls themselves.
        private static void Why(Hold h)
        {
            if (h.Why != null) return;
            try
            {
                List<string> named = new List<string>();
                foreach (System.Diagnostics.StackFrame f in new System.Diagnostics.StackTrace(2, false).GetFrames() ?? new System.Diagnostics.StackFrame[0])
                {
                    System.Reflection.MethodBase m = f.GetMethod();
                    if (m == null) continue;
                    // Harmony's dynamic method names are stripped of their DMD wrapper, so patched
                    // game methods read as Type.Method.
                    string name = ((m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name).Replace("DMD<", "").Replace(">", "").Replace("::", ".");
                    if (name.StartsWith("RopeReach", StringComparison.Ordinal) || name.EndsWith("MoveTowards", StringComparison.Ordinal) || name.EndsWith("MoveAndAvoid", StringComparison.Ordinal) || name.EndsWith("BaseAI.MoveTo", StringComparison.Ordinal) || name == "MoveTo") continue;   // between the mind and the walking
                    named.Add(name);
                    if (named.Count >= 3) break;
                }
                h.Why = named.Count > 0 ? string.Join(" < ", named.ToArray()) : "?";
            }
            catch
            {
                h.Why = "?";
            }
        }

        private static void Summary(Hold h)
        {
            float now = Time.time;
            // A hold with no start time, or whose clock went backwards, only restarts its window.
            if (h.From < 0f || now < h.From) { h.From = now; return; }
            if (now - h.From < Window) return;
            if ((h.Steps > 0 || h.Spots > 0 || h.Pulls > 0) && h.C)
                if (SumLog.Open(h.Kind + "|" + h.C.GetInstanceID(), now))
                    PackBeastsPlugin.Log.LogInfo("Leash: the tied " + Who(h) + ", the last " + Window.ToString("0") + " s: " + h.Steps + " outward steps at the end of its rope " + (On ? "taken off" : "let through") + " (it stood " + h.Stops + " times), " + h.Spots + " spots kept inside the rope" + (h.Far > 0f ? " (the furthest it wanted was " + h.Far.ToString("0.0") + " m from where it's tied)" : "") + "; rope " + h.Rope.ToString("0.0") + " m" + (h.Neck > 0f ? ", its neck " + h.Neck.ToString("0.0") + " m from where it's tied at its last outward step" : "") + "; the rope pulled it back " + h.Pulls + " times" + (h.PullsBefore >= 0 ? " (" + h.PullsBefore + " in the minute before)" : "") + (h.Why != null ? "; its walking was asked by " + h.Why : "") + "; Tied creatures stay within the rope " + (On ? "on" : "off") + ".");
            // Counts are reset at each window's end even when nothing was logged. PullsBefore
            // keeps the previous window's pulls for the next line.
            h.PullsBefore = h.Pulls; h.Pulls = h.Spots = h.Stops = h.Steps = 0; h.Far = h.Neck = 0f; h.Why = null; h.From = now;
        }

        /// <summary>
        /// Only the first three failures are logged, for all creatures together. The counter is
        /// never reset.
        /// </summary>
        private static void Fail(Exception e) { if (s_fails++ < 3) PackBeastsPlugin.Log.LogWarning("Leash: keeping a tied creature inside its rope failed: " + e.Message); }
        private static float Flat(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }

        private static string Who(Hold h)
        {
            string tie = !h.Link ? "?" : (h.Link.Peg ? "on a peg" : (h.Link.RopeId > 0 ? (h.Link.OnHangingRope ? "on a rope hanging from a ring" : "on a rope between rings") : "to a post or ring"));
            return h.Kind + " (" + (h.C && h.C.IsTamed() ? "tamed" : "wild") + ", " + tie + ")";
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) })]
        // Where the creature wants to walk is kept inside the rope, unless it's food it can reach from the end of its rope.
        private static void KeepSpot(BaseAI __instance, ref Vector3 point, float dist, out bool __state)
        {
            __state = false;
            Hold h;
            if (s_tied.Count == 0 || !s_tied.TryGetValue(__instance, out h)) return;
            try
            {
                Vector3 anchor;
                float length;
                if (!Rope(__instance, h, out anchor, out length)) return;
                Vector3 collar = h.Link.Collar();
                Vector3 back = collar - h.C.transform.position;
                back.y = 0f;
                float ahead = SpotRadius(length, anchor.y - collar.y, back.magnitude);
                Vector3 inside = point;
                if (!KeepIn(anchor, ahead, ref inside)) return;
                // What an eating creature wants to walk to is checked against its feet at its own end of the rope
                float far = Flat(point - anchor), feet = FoodFeet(length, anchor.y - collar.y, back.magnitude);
                // This relies on s_eating being true only while UpdateConsumeItem runs. Spots
                // asked for by any other mind are always kept in.
                if (s_eating && FoodInReach(far, feet, dist))
                {
                    if (SpotLog.Open(h.Kind + "|food", Time.time))
                        PackBeastsPlugin.Log.LogInfo("Leash: the tied " + Who(h) + " goes for food " + far.ToString("0.0") + " m from where it's tied (rope " + length.ToString("0.0") + " m; its feet get " + feet.ToString("0.0") + " m out and it eats from " + Mathf.Max(dist, 0.5f).ToString("0.0") + " m): within its reach, so it walks to it and eats as before.");
                    return;
                }
                if (far > h.Far) h.Far = far;
                h.Rope = length;
                Why(h);
                if (SpotLog.Open(h.Kind, Time.time))
                    PackBeastsPlugin.Log.LogInfo("Leash: the tied " + Who(h) + " wanted to walk to a spot " + far.ToString("0.0") + " m from where it's tied (rope " + length.ToString("0.0") + " m, asked by " + h.Why + "): " + (On ? "the spot is kept " + ahead.ToString("0.0") + " m from it, inside the rope" + (s_eating ? ", and the food there counts as out of reach" : "") + " (Tied creatures stay within the rope on)." : "it walks against the rope (Tied creatures stay within the rope off)."));
                // With the setting off, everything is still counted and logged, but the point is
                // left unchanged and __state stays false.
                if (!On) return;
                point = inside;
                __state = true;
                ++h.Spots;
            }
            catch (Exception e) { Fail(e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) })]
        // Food whose spot was kept inside the rope counts as not reached, so it isn't eaten from out of reach
        private static void NotReached(bool __state, ref bool __result)
        {
            if (__state && s_eating) __result = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static void Eating()
        {
            s_eating = true;
        }

        /// <summary>
        /// A finalizer runs even when UpdateConsumeItem throws, so s_eating never stays true and
        /// never leaks into later MoveTo calls.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static void Ate()
        {
            s_eating = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        // A step at the end of its rope: whatever is outward of its rope's anchor is taken off it, so it stands or walks along the edge of its reach.
        private static void KeepStep(BaseAI __instance, ref Vector3 dir, ref bool run, out Step __state)
        {
            __state = default(Step);
            Hold h;
            if (s_tied.Count == 0 || !s_tied.TryGetValue(__instance, out h)) return;
            try
            {
                Vector3 anchor;
                float length;
                if (!Rope(__instance, h, out anchor, out length)) return;
                Vector3 moverNow = h.Link.Collar();
                float neck = Vector3.Distance(moverNow, anchor);
                if (!AtEnd(neck, length)) return;
                Vector3 keep, outward;
                float share;
                if (!NoOutward(moverNow, anchor, dir, out keep, out outward, out share)) return;
                ++h.Steps;
                h.Neck = neck;
                h.Rope = length;
                bool stand = share < Mostly;
                if (stand) ++h.Stops;
                Why(h);
                if (StepLog.Open(s_eating ? h.Kind + "|food" : h.Kind, Time.time))
                    PackBeastsPlugin.Log.LogInfo("Leash: the tied " + Who(h) + " walked outward at the end of its rope (its neck " + neck.ToString("0.0") + " of " + length.ToString("0.0") + " m from where it's tied" + (run ? ", running" : "") + (s_eating ? ", going for food" : "") + "; asked by " + h.Why + "): " + (On ? "it " + (stand ? "stands" : "walks along the edge") + " instead of pulling against the rope (Tied creatures stay within the rope on)." : "it pulls against the rope, which holds it back each moment (Tied creatures stay within the rope off)."));
                if (!On) return;
                // When it stands, dir is left untouched here. The postfix then clears the
                // horizontal part of the move direction the step set, keeping only its vertical
                // part.
                run = false;
                if (!stand) dir = keep;
                __state.C = h.C;
                __state.Out = outward;
                __state.Stand = stand;
            }
            catch (Exception e) { Fail(e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        // The move direction the step left behind loses its outward part too, and the creature doesn't run.
        private static void KeptStep(Step __state)
        {
            if (!__state.C) return;
            try
            {
                __state.C.SetMoveDir(TakeOff(__state.C.GetMoveDir(), __state.Out, __state.Stand));
                __state.C.SetRun(false);
            }
            catch (Exception e) { Fail(e); }
        }
    }
}
