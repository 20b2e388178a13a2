using UnityEngine;

namespace PackBeasts
{
    /// <summary>Pure, so the tests can pin them.</summary>
    internal static class RopeFlyRules
    {
        /// <summary>How far from where the rope is tied the neck drifts, as a share of the rope.</summary>
        internal const float ReachShare = 0.6f;
        /// <summary>Metres kept between the drift's reach and the rope's end.</summary>
        internal const float ReachMargin = 0.6f;
        /// <summary>The least left between a drift spot and the reach towards the one holding the rope.</summary>
        internal const float ReachLeast = 0.3f;
        internal const float DriftSpeed = 1f;
        /// <summary>Seconds to settle into the stopping bob.</summary>
        internal const float EaseIn = 1f;
        /// <summary>Beyond this distance from the spot aimed at, the sideways drift is kept at least at TurnLeast.</summary>
        internal const float TurnFrom = 0.5f;
        /// <summary>The least sideways share given while the spot aimed at is still further than TurnFrom.</summary>
        internal const float TurnLeast = 0.12f;
        /// <summary>The most sideways share a creature drifts with.</summary>
        internal const float AcrossMost = 0.6f;
        /// <summary>Climb or sink speed per metre of height left to the spot.</summary>
        internal const float RiseRate = 0.8f;
        /// <summary>The most climb or sink speed from the height left to the spot.</summary>
        internal const float RiseMost = 0.6f;
        internal const float PitchMost = 0.35f;
        /// <summary>The most climb or sink share while the creature barely drifts sideways.</summary>
        internal const float StillMost = 0.095f;
        /// <summary>The stopping bob: metres up and down.</summary>
        internal const float BobHeight = 0.15f;
        /// <summary>A drift's reach measured in metres of rope: 60 percent of it, kept at least 0.6 short.</summary>
        internal static float Reach(float length) => length > 0f ? System.Math.Min(length * ReachShare, length - ReachMargin) : 0f;
        internal const float StepLeast = 0.6f;
        internal const float StepMost = 1.8f;
        /// <summary>Close enough to the spot picked to call it reached.</summary>
        internal const float ArriveWithin = 0.35f;
        internal const float HoldLeast = 1.5f;
        internal const float HoldMost = 4f;
        /// <summary>After this long without a step, the next time is taken as new again.</summary>
        internal const float Stale = 0.5f;
        /// <summary>Seconds a led creature waits before it starts to drift.</summary>
        internal const float FollowWait = 1.5f;
        /// <summary>The least height kept over the floor.</summary>
        internal const float LiftLeast = 0.8f;

        /// <summary>The height kept over the floor: the creature's own least flying altitude, held between LiftLeast and 3 metres.</summary>
        internal static float Lift(float flyAltitudeMin) => Mathf.Clamp(flyAltitudeMin, LiftLeast, 3f);

        /// <summary>
        /// Raises a spot to the lift over the floor where the rope allows it; where it doesn't, the spot stays as it was but
        /// at least LiftLeast over the floor.
        /// </summary>
        internal static float OverFloor(Vector3 q, float floor, float lift, Vector3 neckOff, Vector3 anchor, float reach, bool flatUp)
        {
            // A spot already at least lift over the floor is kept as it is.
            if (q.y >= floor + lift) return q.y;
            float ownHeight = q.y;
            q.y = floor + lift;
            // If the full lift would pull the rope past reach, the spot keeps its own height,
            // raised only to LiftLeast. For example, with floor 10, lift 2, q.y 10.3 and a rope
            // too short, this gives 10.8.
            return RopeSpan(q + neckOff, anchor, flatUp) <= reach ? q.y : System.Math.Max(ownHeight, floor + LiftLeast);
        }

        /// <summary>Neck to where the rope is tied; with flatUp, a neck below the tie counts only its level distance.</summary>
        internal static float RopeSpan(Vector3 neck, Vector3 anchor, bool flatUp)
        {
            Vector3 v = neck - anchor;
            // A neck below a flat-topped tie counts only its level distance, so hanging lower
            // never shortens the allowed spread.
            if (flatUp && v.y < 0f) v.y = 0f;
            return v.magnitude;
        }

        /// <summary>
        /// Pulls a spot in under the rope's reach. Where flatUp counts only the level distance, only that is pulled in and the
        /// height is left alone.
        /// </summary>
        internal static Vector3 IntoReach(Vector3 body, Vector3 neckOff, Vector3 anchor, float within, bool flatUp)
        {
            Vector3 v = body + neckOff - anchor;
            bool drop = flatUp && v.y < 0f;
            Vector3 g = drop ? new Vector3(v.x, 0f, v.z) : v;
            float d = g.magnitude;
            // A spot already within reach, or right at the anchor where there is no direction to
            // scale along, is returned unchanged.
            if (d <= within || d < 0.0001f) return body;
            Vector3 s = g * (within / d);
            // The height below the tie is put back, so only the level part was shortened.
            if (drop) s.y = v.y;
            return anchor + s - neckOff;
        }

        /// <summary>Close enough to the one holding the rope to drift near them, but not on top of them.</summary>
        internal static bool NearHolder(Vector3 q, Vector3 holder, float room, float radius)
        {
            // The spot must lie at least ReachLeast inside the widest distance seen from the
            // holder.
            if (Vector3.Distance(q, holder) > room - ReachLeast) return false;
            Vector2 o = new Vector2(q.x - holder.x, q.z - holder.z);
            return o.magnitude >= radius + 0.8f;                                   // not on top of them, even when both are steady
        }

        /// <summary>The derivative of a sin of period seconds at the time given: the stopping bob's speed up (+) or down (-).</summary>
        internal static float BobSpeed(float t, float period, float phase)
        {
            if (period <= 0.01f) return 0f;
            float w = 2f * Mathf.PI / period;
            // This is the derivative of BobHeight·sin(wt+phase). For example, a period of 3 s
            // gives w ≈ 2.09 and a top speed of about 0.31 m/s.
            return BobHeight * w * Mathf.Cos(w * t + phase);
        }

        /// <summary>
        /// The direction the drift is drawn in, as a share of the creature's own flying speed: sideways towards the spot, and
        /// a climb or sink towards its height plus the bob, held within what the sideways share allows.
        /// </summary>
        internal static Vector3 DriftDir(Vector3 to, float own, float bob)
        {
            if (own <= 0.01f || float.IsNaN(own)) return Vector3.zero;
            Vector3 g = new Vector3(to.x, 0f, to.z);
            float d = g.magnitude;
            // The level pull is DriftSpeed, easing off within the last metre, as a share of the
            // creature's own speed. For example, with own = 4 and 1 m or more to go, firm is 0.25.
            float firm = DriftSpeed * Mathf.Clamp01(d) / own;
            if (d > TurnFrom && firm < TurnLeast) firm = TurnLeast;                // still some way off: never slower than the least drift
            firm = Mathf.Min(firm, AcrossMost);
            Vector3 across = d > 0.0001f ? g / d * firm : Vector3.zero;
            // The height left is turned into up to ±0.6 m/s of climb, plus the bob, and taken as a
            // share of the creature's speed.
            float up = (Mathf.Clamp(to.y * RiseRate, -RiseMost, RiseMost) + bob) / own;
            // When almost still, up to StillMost (0.095) of climb is allowed. This shrinks along a
            // circle as firm grows, and while moving the limit becomes PitchMost·firm. For
            // example, firm 0 gives 0.095, firm 0.06 gives about 0.074, and firm 0.2 gives 0.07.
            float most = Mathf.Max(PitchMost * firm, Mathf.Sqrt(Mathf.Max(0f, StillMost * StillMost - firm * firm)));
            across.y = Mathf.Clamp(up, -most, most);
            return across;
        }
    }
}
