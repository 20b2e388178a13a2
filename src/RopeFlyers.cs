/*
 * Fills in the move direction of a leashed flying creature from two Harmony hooks on BaseAI. A
 * prefix on IdleMovement steers tied creatures and skips the game's own idle movement whenever
 * Step took over. A postfix on Follow steers led creatures, but only when the game left them
 * without a direction. Each AI keeps a Drift record in a static dictionary: Step checks the rope
 * through LeashLink, Pick chooses a spot by random tries, and RopeFlyRules.DriftDir turns the
 * offset plus a bob into a direction. Static counters cap the log, and the first exception is
 * reported once while the game's behaviour resumes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// A tied up or led flyer drifts on its rope: it tilts, bobs about where it stops, and mostly drifts slowly about within its
    /// rope's reach instead of standing still (part 7: Leash). Nothing the game decides is touched: BaseAI.IdleMovement draws the
    /// direction only when the creature has no enemy and nothing to follow, BaseAI.Follow only while it has a leader of its own, and
    /// a creature met in flight, fighting, eating or ridden is never set here.
    /// </summary>
    internal static class RopeFlyers
    {
        /// <summary>
        /// Read on every hook call; while it is still null before Bind, both hooks leave the game
        /// alone.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Reads BaseAI's private m_character field through a field reference made once here.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        /// <summary>
        /// One record per AI instance; entries stay until Prune drops them.
        /// </summary>
        private static readonly Dictionary<BaseAI, Drift> s_drift = new Dictionary<BaseAI, Drift>();
        /// <summary>
        /// Scratch list for Prune, so the dictionary isn't changed while it is being enumerated.
        /// </summary>
        private static readonly List<BaseAI> s_gone = new List<BaseAI>();
        /// <summary>
        /// Prefab names already described in the log; Pick stops adding at 8.
        /// </summary>
        private static readonly HashSet<string> s_kindsSaid = new HashSet<string>();
        private static float s_nextPrune;
        private static int s_noSpotLogs;
        private static int s_summaryLogs;
        private static bool s_failed;
        /// <summary>
        /// Layer mask for every ray and overlap test; zero until the first Pick builds it.
        /// </summary>
        private static int s_mask;
        /// <summary>
        /// Random spots tried per round before Pick waits 2 seconds.
        /// </summary>
        private const int Tries = 8;

        /// <summary>Bound once at plugin load, before the first Harmony patch runs.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("7 - Leash", "Flyers move on the rope", true, new ConfigDescription(
                "A flying creature on a leash, tied up or led (while it waits near the one leading it), doesn't hang in the air " +
                "like a statue: it drifts slowly about within its rope's reach, never further than about 60 percent of the rope " +
                "from where it's tied (so the rope never pulls tight), bobs up and down a little where it stops, and turns as " +
                "it drifts. Only while it has nothing else to do: fighting, eating, following the one leading it on the move " +
                "and being ridden go as before. Off: it hovers still on its rope, as in PackBeasts 1.6.7.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Prefix: returning false skips the game's IdleMovement, so the direction Step set holds
        /// for this frame.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement)), HarmonyPrefix]
        private static bool Idle(BaseAI __instance)
        {
            if (Enabled == null || !Enabled.Value) return true;
            try
            {
                Character c = CharacterOf(__instance);
                if (c == null || !c.IsFlying()) return true;
                // Step returns true only when it set a direction, so the original runs whenever
                // Step declined.
                return !Step(__instance, c, false, null);
            }
            catch (System.Exception e) { Fail(e); return true; }
        }

        /// <summary>
        /// Postfix: runs after the game's own Follow, so it can fill in only a direction the game
        /// left at zero.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow)), HarmonyPostfix]
        private static void Following(BaseAI __instance, GameObject go)
        {
            if (Enabled == null || !Enabled.Value || go == null) return;
            try
            {
                Character c = CharacterOf(__instance);
                if (c == null || !c.IsFlying()) return;
                if (c.GetMoveDir().sqrMagnitude > 1e-8f) return;   // already on its way: nothing to fill in
                Step(__instance, c, true, go);
            }
            catch (System.Exception e) { Fail(e); }
        }

        /// <summary>
        /// Returns true only after it has called SetMoveDir. Order: record, rope checks, reset
        /// after a gap, the led wait, choosing a spot, arrival, bob, direction.
        /// </summary>
        private static bool Step(BaseAI ai, Character c, bool led, GameObject followed)
        {
            if (!s_drift.TryGetValue(ai, out Drift d))
            {
                // Period and phase are random per creature, so several flyers don't bob in step.
                d = new Drift
                {
                    C = c,
                    Link = c.GetComponent<LeashLink>(),
                    Tame = c.GetComponent<Tameable>(),
                    Body = c.GetComponent<Rigidbody>(),
                    Period = Random.Range(2.6f, 3.4f),
                    Phase = Random.Range(0f, 6.28f)
                };
                // Prunes only once there are more than 16 records, and at most every 10 s.
                if (s_drift.Count > 16 && Time.time >= s_nextPrune) Prune();
                s_drift[ai] = d;
            }
            LeashLink l = d.Link;
            if (l == null || !l.enabled || c.IsDead()) return false;               // no collar any more: the game draws where it's going
            // IdleMovement calls (led false) act only on tied creatures, Follow calls only on led
            // ones.
            if (l.Mode != (led ? Leashes.ModeLead : Leashes.ModeTied)) return false; // not on the rope the way this call expects
            if (d.Tame != null && d.Tame.m_saddle != null && d.Tame.m_saddle.HaveValidUser()) return false;
            // False here means there is no usable rope this frame, and the game moves the
            // creature.
            if (!l.RopeNow(out Vector3 anchor, out float length, out Player holder, out bool flatUp)) return false;
            if (led)
            {
                if (holder == null || followed != holder.gameObject) return false; // someone else leads it now: his lead moves it
            }
            // Example: a 5 m rope gives min(3, 4.4) = 3 m; a 0.8 m rope gives min(0.48, 0.2) =
            // 0.2, under 0.3, so it doesn't drift.
            float reach = RopeFlyRules.Reach(length);
            if (reach < 0.3f) return false;                                        // the rope can't drift anywhere worth going
            float now = Time.time;
            // Seen starts at -100, so the first call always resets; Takeovers only counts gaps
            // after an earlier step.
            if (now - d.Seen > RopeFlyRules.Stale)                                 // a new rope, or back after a moment away
            {
                if (d.Seen > 0f) d.Takeovers++;
                d.Since = now;
                d.Have = false;
                d.Room = 0f;
            }
            d.Seen = now;
            d.Rope = length;
            Vector3 p = c.transform.position;
            // Spots are body positions, and adding this collar offset gives the neck for every
            // rope check.
            Vector3 neckOff = l.Collar() - p;
            float radius = Mathf.Max(0.2f, c.GetRadius());
            if (led)
            {
                // Room grows to the farthest the holder has been since the reset; NearHolder then
                // allows spots within Room minus 0.3 of him.
                d.Room = Mathf.Max(d.Room, Vector3.Distance(holder.transform.position, p));
                if (now - d.Since < RopeFlyRules.FollowWait) return false;         // a moment to settle into it before going to him
            }
            // A new spot is sought when there is none, it no longer fits, the hold after arriving
            // is over, or the GiveUpAt deadline passed. Pick is gated by NextTry, so after a
            // failed round Have stays false for 2 s.
            if (!d.Have || !Fits(d.Target, neckOff, anchor, reach, flatUp, led, holder, d.Room, radius)
                || (d.Arrived && now >= d.HoldUntil) || now >= d.GiveUpAt)
            {
                d.Have = false;
                if (now >= d.NextTry) Pick(d, ai, c, p, neckOff, anchor, reach, flatUp, led, holder, radius, length);
            }
            float span = RopeFlyRules.RopeSpan(p + neckOff, anchor, flatUp);
            if (!d.Have && span > reach + 0.1f) return false;                      // at its rope's end and no spot to drift to: the game brings it back, as before
            // With no spot this is zero, so DriftDir gives no sideways share and only the bob
            // moves the creature.
            Vector3 to = d.Have ? d.Target - p : Vector3.zero;
            if (d.Have && !d.Arrived && to.magnitude < RopeFlyRules.ArriveWithin)
            {
                d.Arrived = true;
                d.ArrivedAt = now;
                d.HoldUntil = now + Random.Range(RopeFlyRules.HoldLeast, RopeFlyRules.HoldMost);
            }
            // DriftDir divides by this speed and returns zero when it is 0.01 or less.
            float own = c.m_flySlowSpeed;
            // Is 1 at the spot and 0 from 0.5 m of level distance out; at 0.2 m it is 0.6.
            float settle = d.Have ? 1f - Mathf.Clamp01(new Vector2(to.x, to.z).magnitude / 0.5f) : 1f;
            // Ramps from 0 to 1 over EaseIn seconds from arrival. While it travels to a spot it is
            // 0, so there is no bob; with no spot it ramps from Since.
            float ease = d.Arrived ? Mathf.Clamp01((now - d.ArrivedAt) / RopeFlyRules.EaseIn)
                       : (d.Have ? 0f : Mathf.Clamp01((now - d.Since) / RopeFlyRules.EaseIn));
            // With a 3 s period the bob's top speed is 0.15 × 2π/3 ≈ 0.31 m/s before scaling.
            float bob = RopeFlyRules.BobSpeed(now, d.Period, d.Phase) * settle * ease;
            if (span > reach + 0.1f) bob = 0f;                                     // a bob on top of the game pulling back in would stretch the rope
            Vector3 dir = RopeFlyRules.DriftDir(to, own, bob);
            c.SetMoveDir(dir);
            c.SetRun(false);
            Note(d, c, led, length, reach, span);
            return true;
        }

        /// <summary>
        /// A spot is kept until it lies 0.15 m past the reach, a looser test than Pick's, so small
        /// motion doesn't drop a spot chosen near the limit.
        /// </summary>
        private static bool Fits(Vector3 q, Vector3 neckOff, Vector3 anchor, float reach, bool flatUp, bool led,
            Player holder, float room, float radius)
        {
            if (RopeFlyRules.RopeSpan(q + neckOff, anchor, flatUp) > reach + 0.15f) return false;   // the ground rose, or the tie came down a branch
            if (!led || holder == null) return true;
            return RopeFlyRules.NearHolder(q, holder.transform.position, room, radius);
        }

        private static void Pick(Drift d, BaseAI ai, Character c, Vector3 p, Vector3 neckOff, Vector3 anchor, float reach,
            bool flatUp, bool led, Player holder, float radius, float length)
        {
            if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // Example: a least flying altitude of 5 gives 3 m, and 0.5 gives 0.8 m.
            float lift = RopeFlyRules.Lift(ai.m_flyAltitudeMin);
            // Negative infinity when there is no ZoneSystem, so the water rule below never
            // applies.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
            // Offset from the transform to the body centre, used for the obstacle tests.
            Vector3 centre = c.GetCenterPoint() - p;
            int outOfReach = 0;
            int inGround = 0;
            int ropeStuck = 0;
            int awayOrClose = 0;
            for (int i = 0; i < Tries; i++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                float r = Random.Range(RopeFlyRules.StepLeast, RopeFlyRules.StepMost);
                // Level distance is 0.6 to 1.8 m in a random direction, up to 0.6 m up or down
                // from where it is.
                Vector3 q = p + new Vector3(Mathf.Cos(a) * r, Random.Range(-0.6f, 0.6f), Mathf.Sin(a) * r);
                // Pulled to between 55 and 95 percent of the reach, leaving room under the limit.
                q = RopeFlyRules.IntoReach(q, neckOff, anchor, reach * Random.Range(0.55f, 0.95f), flatUp);
                // Casts from 0.3 m above, 60 m down; with no hit the height stays as drawn.
                if (Physics.Raycast(q + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 60f, s_mask, QueryTriggerInteraction.Ignore))
                {
                    float floor = hit.point.y;
                    if (floor < sea && p.y > sea) floor = sea;                     // a drifter doesn't swim
                    // Lifting can move the neck out of reach, so the reach is checked again after
                    // this.
                    q.y = RopeFlyRules.OverFloor(q, floor, lift, neckOff, anchor, reach, flatUp);
                }
                if (RopeFlyRules.RopeSpan(q + neckOff, anchor, flatUp) > reach) { outOfReach++; continue; }
                if (led && holder != null && !RopeFlyRules.NearHolder(q, holder.transform.position, d.Room, radius)) { awayOrClose++; continue; }
                Vector3 bodyNow = p + centre;
                Vector3 bodyThere = q + centre;
                // Rejects a spot whose path from the current centre is blocked or whose body
                // sphere overlaps a collider.
                if (Physics.Linecast(bodyNow, bodyThere, s_mask, QueryTriggerInteraction.Ignore)
                    || Physics.CheckSphere(bodyThere, radius * 0.9f, s_mask, QueryTriggerInteraction.Ignore)) { inGround++; continue; }
                if (RopeBlocked(anchor, q + neckOff)) { ropeStuck++; continue; }
                d.Target = q;
                d.Have = true;
                d.Arrived = false;
                // At least 4 s, or three times the time at DriftSpeed; a 1.8 m step gives 5.4 s.
                d.GiveUpAt = Time.time + Mathf.Max(4f, Vector3.Distance(p, q) / RopeFlyRules.DriftSpeed * 3f);
                d.Spots++;
                // Add runs only below 8 names, so each prefab kind is described once.
                if (s_kindsSaid.Count < 8 && s_kindsSaid.Add(Utils.GetPrefabName(c.gameObject)))
                    PackBeastsPlugin.Log.LogInfo("Leash: the " + Utils.GetPrefabName(c.gameObject) + " (" + (led ? "led" : "tied")
                        + ", rope " + length.ToString("0.0") + " m) moves on its rope: it drifts at about "
                        + RopeFlyRules.DriftSpeed.ToString("0.0") + " m/s to spots up to " + reach.ToString("0.0")
                        + " m from where the rope is tied, at least " + lift.ToString("0.0") + " m over the ground ("
                        + RopeFlyRules.LiftLeast.ToString("0.0") + " where its rope doesn't reach that high), and bobs "
                        + RopeFlyRules.BobHeight.ToString("0.00") + " m up and down where it stops (Flyers move on the rope; its flying speed "
                        + c.m_flySlowSpeed.ToString("0.0") + " m/s, run by this game).");
                return;
            }
            // All tries failed: Have stays false and Pick waits 2 s.
            d.NextTry = Time.time + 2f;
            // At most 5 such messages in all, and once a minute per creature.
            if (s_noSpotLogs < 5 && Time.time - d.NoSpotSaid > 60f)
            {
                s_noSpotLogs++;
                d.NoSpotSaid = Time.time;
                PackBeastsPlugin.Log.LogInfo("Leash: the " + Utils.GetPrefabName(c.gameObject) + " found no spot to drift to on its "
                    + length.ToString("0.0") + " m rope (" + Tries + " tries: " + outOfReach + " out of its reach, " + inGround
                    + " in the ground, a wall or a roof, " + ropeStuck + " with the rope through something"
                    + (led ? ", " + awayOrClose + " too far from the one leading it or too close" : "")
                    + "); it tries again in 2 s, bobbing where it is meanwhile (or, out at its rope's end, moved by the game as before).");
            }
        }

        /// <summary>A scenery or hull hit on the straight line from the neck to where the rope is tied (a tie ring or a rope
        /// piece doesn't count).</summary>
        private static bool RopeBlocked(Vector3 anchor, Vector3 neck)
        {
            Vector3 v = anchor - neck;
            // If the rest is 0.05 m or less, the neck is at the post and nothing can block.
            float len = v.magnitude - 0.15f;                                       // the collar's own radius: right up at the post, nothing in between
            if (len <= 0.05f) return false;
            if (!Physics.Raycast(neck, v.normalized, out RaycastHit h, len, s_mask, QueryTriggerInteraction.Ignore)) return false;
            // Only the nearest hit counts; a tie ring or rope piece there doesn't block.
            return h.collider.GetComponentInParent<TieRing>() == null && h.collider.GetComponentInParent<RopePart>() == null;
        }

        /// <summary>
        /// Tracks the largest neck span and speed per creature and logs a summary every 60 s, then
        /// resets. After 6 summaries in all it stops tracking.
        /// </summary>
        private static void Note(Drift d, Character c, bool led, float length, float reach, float span)
        {
            if (s_summaryLogs >= 6) return;
            if (d.LogFrom < 0f) d.LogFrom = Time.time;
            d.MaxSpan = Mathf.Max(d.MaxSpan, span);
            if (d.Body != null) d.MaxSpeed = Mathf.Max(d.MaxSpeed, d.Body.linearVelocity.magnitude);
            if (Time.time - d.LogFrom < 60f) return;
            s_summaryLogs++;
            PackBeastsPlugin.Log.LogInfo("Leash: the " + (led ? "led " : "tied ") + Utils.GetPrefabName(c.gameObject) + " drifted to "
                + d.Spots + " spots in " + (Time.time - d.LogFrom).ToString("0") + " s; its neck was at most "
                + d.MaxSpan.ToString("0.0") + " m from where its " + length.ToString("0.0") + " m rope is tied (drifting keeps it within "
                + reach.ToString("0.0") + "), it moved at most " + d.MaxSpeed.ToString("0.0")
                + " m/s, and the game moved it itself " + d.Takeovers + " times in between (fighting, eating, following, a rider).");
            d.LogFrom = Time.time;
            d.MaxSpeed = d.MaxSpan = 0f;
            d.Spots = d.Takeovers = 0;
        }

        private static void Prune()
        {
            // Drops destroyed AIs, which compare equal to null in Unity, and any not stepped for
            // 60 s.
            s_nextPrune = Time.time + 10f;
            s_gone.Clear();
            foreach (var kv in s_drift)
                if (kv.Key == null || Time.time - kv.Value.Seen > 60f) s_gone.Add(kv.Key);
            foreach (BaseAI ai in s_gone) s_drift.Remove(ai);
            s_gone.Clear();
        }

        private static void Fail(System.Exception e)
        {
            // Only the first failure is logged; the hooks still fall back to the game each time.
            if (s_failed) return;
            s_failed = true;
            PackBeastsPlugin.Log.LogWarning("Flyers move on the rope failed (reported once; they hover as before where it fails): " + e.Message);
        }

        /// <summary>
        /// Per-creature state. Seen at -100 forces a reset on the first step, LogFrom at -1 marks a
        /// summary window not yet started, and NoSpotSaid at -100 allows the first no-spot log.
        /// </summary>
        private sealed class Drift
        {
            public Character C;
            public LeashLink Link;
            public Tameable Tame;
            public Rigidbody Body;
            /// <summary>
            /// Time of the last reset; FollowWait and the ease with no spot count from here.
            /// </summary>
            public float Since;
            public bool Have;
            public bool Arrived;
            public Vector3 Target;
            public float HoldUntil;
            public float GiveUpAt;
            public float NextTry;
            public float ArrivedAt;
            public float Period;
            public float Phase;
            public float Room;
            public float MaxSpan;
            public float MaxSpeed;
            public float Rope;
            public int Spots;
            public int Takeovers;
            public float Seen = -100f;
            public float LogFrom = -1f;
            public float NoSpotSaid = -100f;
        }
    }
}
