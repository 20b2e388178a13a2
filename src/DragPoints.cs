/*
 * Converts points between world space and an object's local space, clamps them to boxes, and
 * builds a bounding box over lists of points whose bottom can be lifted to the lowest point of a
 * second set. It also writes a map of ids to positions as comma-separated entries of
 * colon-separated fields and reads that text back. Usable, meaning finite and within Farthest on
 * every axis, is the shared filter for the box, for Encode and for Decode, so any point Decode
 * keeps would also be written by Encode.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PackBeasts
{
    internal static class DragPoints
    {
        /// <summary>
        /// Any coordinate whose magnitude exceeds this makes a point fail Usable.
        /// </summary>
        internal const float Farthest = 64f;
        internal const float SpinDamping = 0.5f;
        /// <summary>
        /// SpinMost divides this by half the longest extent and clamps the result between SpinLeast
        /// and SpinMostCap.
        /// </summary>
        internal const float TipSpeed = 12f;
        internal const float SpinLeast = 2f;
        internal const float SpinMostCap = 30f;
        /// <summary>
        /// Compared after scaling by the absolute Y scale, so the threshold applies in scaled units
        /// rather than raw local units.
        /// </summary>
        internal const float BottomSlack = 0.03f;

        /// <summary>
        /// Inverts World by subtracting the position, applying the inverse rotation, and then
        /// dividing by the scale. The inverse is the conjugate divided by the squared norm, so a
        /// rotation that is not unit length still inverts correctly. A norm near zero is treated as
        /// 1 so nothing divides by zero.
        /// </summary>
        internal static Vector3 Local(Vector3 world, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            float lenSq = rotation.x * rotation.x + rotation.y * rotation.y
                        + rotation.z * rotation.z + rotation.w * rotation.w;
            if (lenSq < 1e-12f) lenSq = 1f;
            Quaternion inv = new Quaternion(-rotation.x / lenSq, -rotation.y / lenSq,
                                            -rotation.z / lenSq, rotation.w / lenSq);
            Vector3 p = inv * (world - position);
            return new Vector3(Div(p.x, scale.x), Div(p.y, scale.y), Div(p.z, scale.z));
        }

        internal static Vector3 World(Vector3 local, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            return position + rotation * Vector3.Scale(local, scale);
        }

        /// <summary>
        /// Leaves the value undivided when the divisor is within 1e-6 of zero, so a flattened axis
        /// yields the raw coordinate instead of infinity.
        /// </summary>
        private static float Div(float a, float b)
        {
            return Mathf.Abs(b) < 1e-6f ? a : a / b;
        }

        internal static Vector3 Clamp(Vector3 p, Vector3 min, Vector3 max)
        {
            // A box with min above max on any axis returns the point unclamped.
            if (!(min.x <= max.x && min.y <= max.y && min.z <= max.z)) return p;
            return new Vector3(Mathf.Clamp(p.x, min.x, max.x),
                               Mathf.Clamp(p.y, min.y, max.y),
                               Mathf.Clamp(p.z, min.z, max.z));
        }

        /// <summary>
        /// Example: longest 4 gives 12 / 2 = 6. Longest 0.2 hits the 0.2 floor, giving 60, which is
        /// capped to 30.
        /// </summary>
        internal static float SpinMost(float longest)
        {
            return Mathf.Clamp(TipSpeed / Mathf.Max(0.2f, longest * 0.5f),
                SpinLeast, SpinMostCap);
        }

        /// <summary>
        /// Lists in solid flagged true in other are skipped while at least one unflagged non-null
        /// list exists, and left counts the skipped ones. The box covers the usable points of the
        /// remaining lists, and solidLow is its bottom. seenLow and seenAt record the lowest usable
        /// point among the seen lists and that list's index.
        /// </summary>
        internal static bool PieceBox(IList<Vector3[]> solid, IList<bool> other, IList<Vector3[]> seen,
            float scaleY,
            out Vector3 min, out Vector3 max, out float solidLow,
            out float seenLow, out int seenAt, out int left, out bool raised)
        {
            min = max = Vector3.zero;
            solidLow = seenLow = float.NaN;
            seenAt = -1;
            left = 0;
            raised = false;
            if (solid == null) return false;
            int withParts = 0;
            for (int k = 0; k < solid.Count; k++)
            {
                if (solid[k] == null) continue;
                if (other != null && k < other.Count && other[k]) left++;
                else withParts++;
            }
            // When every non-null list is flagged, left is reset so the second pass uses all of
            // them rather than none.
            if (withParts == 0) left = 0;
            bool any = false;
            for (int k = 0; k < solid.Count; k++)
            {
                if (solid[k] == null) continue;
                if (left > 0 && other != null && k < other.Count && other[k]) continue;
                foreach (Vector3 p in solid[k])
                {
                    if (!Usable(p)) continue;
                    if (!any) { min = max = p; any = true; }
                    else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                }
            }
            if (!any)
            {
                // With no usable point at all, nothing was left out in any useful sense, and the
                // outputs keep their zero and NaN defaults.
                left = 0;
                return false;
            }
            solidLow = min.y;
            if (seen != null)
            {
                for (int k = 0; k < seen.Count; k++)
                {
                    if (seen[k] == null) continue;
                    foreach (Vector3 p in seen[k])
                    {
                        if (!Usable(p)) continue;
                        if (float.IsNaN(seenLow) || p.y < seenLow)
                        {
                            seenLow = p.y;
                            seenAt = k;
                        }
                    }
                }
            }
            // The bottom moves up to seenLow when it sits more than BottomSlack above the solid
            // bottom and at least 0.05 below the top. Example: solidLow 0, seenLow 0.1, scaleY 1,
            // max.y 1 gives 0.1 > 0.03, so min.y becomes 0.1 and raised is set.
            if (!float.IsNaN(seenLow) &&
                (seenLow - solidLow) * Mathf.Abs(scaleY) > BottomSlack &&
                seenLow < max.y - 0.05f)
            {
                min.y = seenLow;
                raised = true;
            }
            return true;
        }

        internal static bool Usable(Vector3 v)
        {
            return Finite(v.x) && Finite(v.y) && Finite(v.z)
                && Mathf.Abs(v.x) <= Farthest && Mathf.Abs(v.y) <= Farthest
                && Mathf.Abs(v.z) <= Farthest;
        }

        private static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }

        /// <summary>
        /// Entries follow the order of ids. Ids missing from spots, or whose point fails Usable,
        /// are skipped, and a repeated id is written twice. Either argument being null or empty
        /// yields "".
        /// </summary>
        internal static string Encode(IList<ZDOID> ids, IDictionary<ZDOID, Vector3> spots)
        {
            if (ids == null || spots == null || ids.Count == 0 || spots.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            foreach (ZDOID z in ids)
            {
                Vector3 p;
                if (!spots.TryGetValue(z, out p) || !Usable(p)) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(z.UserID.ToString(CultureInfo.InvariantCulture))
                  .Append(':')
                  .Append(z.ID.ToString(CultureInfo.InvariantCulture))
                  .Append(':')
                  .Append(Num(p.x)).Append(':')
                  .Append(Num(p.y)).Append(':')
                  .Append(Num(p.z));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rounds to three decimals and drops trailing zeros, so 1.250 becomes "1.25". The text is
        /// invariant-culture so commas and colons never appear inside a number, and a "-0" result
        /// is written as "0".
        /// </summary>
        internal static string Num(float f)
        {
            string s = ((float)System.Math.Round(f, 3))
                .ToString("0.###", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }

        /// <summary>
        /// Entries without exactly five fields, or with an unparsable id, number or unusable point,
        /// are skipped one by one. A later entry for the same id overwrites an earlier one.
        /// </summary>
        internal static Dictionary<ZDOID, Vector3> Decode(string text)
        {
            Dictionary<ZDOID, Vector3> result = new Dictionary<ZDOID, Vector3>();
            if (string.IsNullOrEmpty(text)) return result;
            string[] pieces = text.Split(',');
            for (int k = 0; k < pieces.Length; k++)
            {
                string[] f = pieces[k].Split(':');
                if (f.Length != 5) continue;
                long user;
                uint id;
                float x, y, z;
                if (!long.TryParse(f[0], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out user)) continue;
                if (!uint.TryParse(f[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out id)) continue;
                if (!ReadNum(f[2], out x)) continue;
                if (!ReadNum(f[3], out y)) continue;
                if (!ReadNum(f[4], out z)) continue;
                Vector3 v = new Vector3(x, y, z);
                if (!Usable(v)) continue;
                result[new ZDOID(user, id)] = v;
            }
            return result;
        }

        /// <summary>
        /// float.TryParse accepts words such as NaN and Infinity, so the Finite check is what
        /// rejects them.
        /// </summary>
        private static bool ReadNum(string s, out float f)
        {
            return float.TryParse(s, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out f) && Finite(f);
        }
    }
}
