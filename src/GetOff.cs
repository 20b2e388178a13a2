using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace PackBeasts
{
    /// <summary>
    ///     Rules for the speed you keep when you get off a creature: only what your own legs and a share of the
    ///     creature's real movement account for.
    /// </summary>
    internal static class GetOffRules
    {
        /// <summary>Speeds above this (m/s) count as a spike, not as real movement.</summary>
        internal const float SpikeSpeed = 20f;

        /// <summary>A measured speed above this (m/s) is a jump between places, not movement.</summary>
        internal const float MaxReal = 60f;

        /// <summary>The most your own speed on foot may be (m/s).</summary>
        internal const float SpikeEnds = 15f;
        /// <summary>
        /// A horizontal or downward speed may run this far (m/s) over its limit before it is cut,
        /// so small overshoots pass unchanged.
        /// </summary>
        internal const float Slack = 0.5f;

        /// <summary>
        ///     Cuts the game's velocity to what the creature's real movement allows: along the ground to
        ///     <see cref="Cap"/> of its ground speed, downwards to <see cref="Cap"/> of its fall. Upwards is dropped.
        /// </summary>
        internal static Vector3 Keep(Vector3 v, Vector3 real, float onFoot, float share)
        {
            share = Mathf.Clamp01(share);
            onFoot = Mathf.Max(0f, onFoot);
            Vector3 around = new Vector3(v.x, 0f, v.z);
            // The ground limit comes from the creature's ground speed alone; its vertical part
            // only limits the fall below.
            float limit = Cap(new Vector2(real.x, real.z).magnitude, onFoot, share);
            float run = around.magnitude;
            if (run > limit + Slack)
            {
                // Scales the ground part down to the limit exactly, keeping its direction; run is
                // above limit plus Slack here, so it is never zero.
                around *= limit / run;
            }
            // Up is dropped; down is cut to what the creature's own fall allows.
            float fall = Cap(Mathf.Max(0f, -real.y), onFoot, share);
            // Anything upwards becomes zero; a fall faster than the limit plus Slack is set to the
            // limit, a slower one stays as it is.
            float down = v.y > 0f ? 0f : (v.y < -(fall + Slack) ? -fall : v.y);
            return new Vector3(around.x, down, around.z);
        }

        /// <summary>How much of a real speed you may keep: your own speed on foot plus a share of it, never more than the speed itself.</summary>
        internal static float Cap(float real, float onFoot, float share)
        {
            // With onFoot 5, share 0.5 and a real speed of 8, the cap is min(8, 5 + 4) = 8; with a
            // real speed of 20 it is min(20, 15) = 15.
            return Mathf.Max(0f, Mathf.Min(real, onFoot + (share * real)));
        }

        /// <summary>
        ///     Your own speed on foot: the run speed scaled by the factor (ignored when about zero), between one and
        ///     SpikeEnds metres a second.
        /// </summary>
        internal static float OnFoot(float runSpeed, float factor)
        {
            // A factor of 0.01 or less counts as 1; a run speed of 7 with a factor of 3 gives 21,
            // clamped to 15.
            return Mathf.Clamp(runSpeed * (factor > 0.01f ? factor : 1f), 1f, SpikeEnds);
        }

        /// <summary>
        ///     The velocity between two samples; false when no time passed between them or the speed is above
        ///     <see cref="MaxReal"/>.
        /// </summary>
        internal static bool Measured(Vector3 fromPos, float fromTime, Vector3 toPos, float toTime, out Vector3 v)
        {
            v = Vector3.zero;
            float s = toTime - fromTime;
            // A time step this small or negative would blow the division below up, so such a pair
            // yields no measurement.
            if (s <= 0.0001f)
            {
                return false;
            }
            Vector3 move = (toPos - fromPos) / s;
            if (move.magnitude > MaxReal)
            {
                return false;      // a jump, not movement
            }
            v = move;
            return true;
        }

        /// <summary>
        ///     Combines two measurements of one step: whichever is there, or with both the slower ground part and
        ///     the smaller vertical part.
        /// </summary>
        internal static Vector3 Real(bool haveMoved, Vector3 moved, bool haveBody, Vector3 body)
        {
            if (!haveMoved)
            {
                return haveBody ? body : Vector3.zero;
            }
            if (!haveBody)
            {
                return moved;
            }
            Vector2 m = new Vector2(moved.x, moved.z);
            Vector2 b = new Vector2(body.x, body.z);
            // Each part is taken from whichever measurement is smaller on its own, so the result
            // can mix the two.
            Vector2 around = b.magnitude < m.magnitude ? b : m;
            float up = Mathf.Abs(body.y) < Mathf.Abs(moved.y) ? body.y : moved.y;
            return new Vector3(around.x, up, around.y);
        }

        /// <summary>Speed more than 15% and a metre a second above its own.</summary>
        internal static bool SpedUp(float speed, float own)
        {
            // With an own speed of 10, anything above 12.5 counts as sped up.
            return speed > (own * 1.15f) + 1f;
        }

        /// <summary>How much of a speed along a normal may stay: all but what was gained, but at least what fits within its own speed.</summary>
        internal static float BumpAllowed(float along, float gained, float own)
        {
            // Even with a large gain, as much of the speed along the normal as fits within the own
            // speed is kept; a negative gain counts as zero.
            return Mathf.Max(along - Mathf.Max(0f, gained), Mathf.Min(along, Mathf.Max(0f, own)));
        }

        /// <summary>Cuts the part of a velocity along a normal beyond <see cref="BumpAllowed"/>; <paramref name="cut"/> is how much.</summary>
        internal static Vector3 CapBump(Vector3 v, Vector3 n, float gained, float own, out float cut)
        {
            float along = Vector3.Dot(v, n);
            cut = Mathf.Max(0f, along - BumpAllowed(along, gained, own));
            // cut is never negative, and v comes back unchanged when nothing is cut.
            return cut > 0f ? v - (n * cut) : v;
        }

        /// <summary>The part of a flat velocity beyond its own speed; zero while it is no faster.</summary>
        internal static Vector3 GroundExcess(Vector3 flat, float own)
        {
            float total = flat.magnitude;
            own = Mathf.Max(0f, own);
            // A flat velocity of 12 against an own speed of 8 gives back a third of it, so the 4
            // m/s above its own.
            return total <= own || total <= 0.0001f ? Vector3.zero : flat * ((total - own) / total);
        }

        /// <summary>
        ///     Whether a velocity is a spike: faster than <see cref="SpikeSpeed"/>, except a fall that isn't fast
        ///     along the ground while you didn't just get off.
        /// </summary>
        internal static bool Spike(Vector3 v, bool recentOff)
        {
            if (v.magnitude <= SpikeSpeed)
            {
                return false;
            }
            // After getting off, a fast fall counts as a spike too; otherwise a fall only counts
            // when it is fast along the ground.
            if (!recentOff && v.y < 0f && new Vector2(v.x, v.z).magnitude <= SpikeSpeed)
            {
                return false;      // falling
            }
            return true;       // flung along or up
        }

        internal static string Describe(Vector3 v)
        {
            return v.magnitude.ToString("0.0") + " m/s (" + new Vector2(v.x, v.z).magnitude.ToString("0.0")
                + " along the ground, " + (v.y >= 0f ? v.y.ToString("0.0") + " up" : (-v.y).ToString("0.0") + " down") + ")";
        }
    }

    /// <summary>Passes the collisions of one body part on to its owner.</summary>
    internal sealed class DollTouch : MonoBehaviour
    {
        internal HangDoll Owner;
        /// <summary>
        /// Stays -1 until the owner sets the index of its body part.
        /// </summary>
        internal int Index = -1;

        private void OnCollisionEnter(Collision c)
        {
            if (Owner != null)
            {
                Owner.Bumped(Index, c, true);
            }
        }

        private void OnCollisionStay(Collision c)
        {
            if (Owner == null)
            {
                return;
            }
            // Staying in contact reports the touch and the bump every physics step; entering
            // reports only the bump, flagged as new.
            Owner.Touched(c);
            Owner.Bumped(Index, c, false);
        }
    }
}
