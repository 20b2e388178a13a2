/*
 * Estimates where a load or rider sits on a creature, using its bone hierarchy and, when present,
 * a body capsule, bounds and skin vertices. Positions are in model units: y is up, x is sideways
 * around a centre plane at x = 0, and z runs along the body. Fit finds a head bone, walks its
 * parent chain to find hips and a neck base, and then places the seat on the head, above upright
 * shoulders, or on the back. On the back, the seat is read off a spine line built from centreline
 * bones that are not part of limbs. Skin vertices can then replace the height, and the result gets
 * its nearest candidate bone, a pose name and a grip point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Parent indexes Bones, with -1 for a root. Entries with IsBone false are still walked as
    /// parents, but are never chosen as head, limb or seat bones.
    /// </summary>
    internal sealed class FitBone
    {
        public string Name = "";
        public int Parent = -1;
        public Vector3 Pos;
        public bool Skin;
        public bool IsBone = true;
    }

    /// <summary>
    /// CapDir is compared with 1 (capsule along y) and 2 (along z). Metres converts model units to
    /// metres.
    /// </summary>
    internal sealed class FitInput
    {
        public List<FitBone> Bones = new List<FitBone>();
        public bool HasCapsule;
        public Vector3 CapCenter;
        public float CapHeight;
        public int CapDir = 1;
        public float CapRadius = 0.5f;
        public bool HasBounds;
        public Vector3 BoundsMin;
        public Vector3 BoundsMax;
        public List<Vector3> Skin = new List<Vector3>();
        public float Metres = 1f;
    }

    /// <summary>
    /// Kind is 's' for back, 'u' for upright and 'h' for head. Measured and HeightFrom are readable
    /// descriptions. The fields from Head onward record the choices made and stay at -1 or NaN on
    /// paths that do not set them.
    /// </summary>
    internal sealed class FitResult
    {
        public char Kind = 's';
        public string Pose = "attach_asksvin";
        public float HalfWidth;
        public Vector3 Seat;
        public Vector3 Grip;
        public float GripHeight = 0.15f;
        public int SeatBone = -1;
        public int GripBone = -1;
        public string Measured = "its bones";
        public string HeightFrom = "";

        public int Head = -1;
        public int Hips = -1;
        public bool HipsMoved;
        public int NeckBase = -1;
        public int OldHips = -1;
        public bool Upright;
        public int RearGirdle = -1;
        public int Girdles;
        public float Spine = float.NaN;
    }

    internal static class BodyFit
    {
        /// <summary>
        /// BackOverSpine and BackOverMiddle are fractions of the body radius. Gap is a height in
        /// metres used by PoseFor.
        /// </summary>
        internal const float BackOverSpine = 0.45f;
        internal const float BackOverMiddle = 0.60f;
        internal const float Gap = 0.17f;
        /// <summary>
        /// These are the values Fit accepts for `want`.
        /// </summary>
        internal const int Back = 0, Shoulders = 1, Head = 2;

        /// <summary>
        /// Matches names such as "Head", "Bip01_Head" and "skull01", but not "HeadTop".
        /// </summary>
        internal static readonly Regex HeadName = new Regex(
            @"^(.*[:_.\- ])?(head|skull)(_?0?1)?$", RegexOptions.IgnoreCase);

        internal static readonly Regex Container = new Regex(
            @"^(visual|offset|armature.*|.*rig.*|model|_.*_base|root\d*|cg|cog|metarig|char_root)$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Plain substrings, so they also match inside longer names. For example, "arm" is found in
        /// "Armature", which is why the Container test runs first wherever this pattern is used.
        /// Single l or r letters between separators count as side markers.
        /// </summary>
        internal static readonly Regex Moving = new Regex(
            @"hair|tail|ear|jaw|wing|cloth|cape|beard|mane|fur|tongue|eye|lid|brow|finger|toe|tentacle|"
            + @"chain|rope|bag|sack|lantern|weapon|shield|hand|arm|leg|foot|thigh|calf|shin|knee|"
            + @"clavicle|shoulder|scapula|elbow|wrist|ankle|claw|antenna|(^|[ ._:\-])[lr]([ ._:\-]|$)|\.[lr]$|_[lr]$|left|right",
            RegexOptions.IgnoreCase);

        internal static Vector3 PoseBody(string pose)
        {
            switch (pose)
            {
                case "attach_lox": return new Vector3(0f, 0.308f, -0.394f);
                case "attach_moose": return new Vector3(0f, 0.294f, -0.014f);
                default: return new Vector3(0f, 0.241f, 0.103f);
            }
        }

        internal static float PoseFeet(string pose)
        {
            switch (pose)
            {
                case "attach_lox": return -0.272f;
                case "attach_moose": return -0.537f;
                default: return -0.600f;
            }
        }

        /// <summary>
        /// Wider bodies get larger poses. Upright bodies always get "attach_lox".
        /// </summary>
        internal static string PoseFor(char kind, float halfWidthMetres, float seatMetres)
        {
            string p;
            if (kind == 'u')
                p = "attach_lox";
            else if (halfWidthMetres >= 0.95f)
                p = "attach_lox";
            else if (halfWidthMetres >= 0.50f)
                p = "attach_moose";
            else
                p = "attach_asksvin";
            // Using the constants above, "attach_asksvin" is kept only when the seat is at least
            // 0.721 m, and "attach_moose" only at 0.711 m or more. For example, an asksvin seat at
            // 0.6 m gives 0.6 + 0.17 − 0.241 − 0.6 = −0.071, so it switches to lox.
            if (seatMetres + Gap - PoseBody(p).y + PoseFeet(p) < 0.05f) p = "attach_lox";
            return p;
        }

        /// <summary>
        /// Indexes out of range, including a parent of -1, give the origin, so Limbs measures
        /// root-level siblings from (0, 0, 0).
        /// </summary>
        internal static Vector3 PosOf(FitInput f, int i) { return i >= 0 && i < f.Bones.Count ? f.Bones[i].Pos : Vector3.zero; }

        /// <summary>
        /// Counts the bone itself and each ancestor, so a root has depth 1. The guard stops after
        /// 1000 steps if parents form a cycle.
        /// </summary>
        private static int Depth(FitInput f, int i)
        {
            int d = 0, guard = 0;
            while (i >= 0 && guard < 1000) { d++; guard++; i = f.Bones[i].Parent; }
            return d;
        }

        /// <summary>
        /// True when ancestor is i itself or any bone on its parent chain.
        /// </summary>
        internal static bool Under(FitInput f, int i, int ancestor)
        {
            int guard = 0;
            while (i >= 0 && guard < 1000)
            {
                if (i == ancestor) return true;
                guard++;
                i = f.Bones[i].Parent;
            }
            return false;
        }

        /// <summary>
        /// Marks as limb roots each pair of sibling bones that mirror each other across x = 0, and
        /// marks their shared parent as a girdle. When skinOnly is set, unskinned bones are left
        /// out as siblings, but their parents are not checked.
        /// </summary>
        internal static void Limbs(FitInput f, bool skinOnly, float tol,
            HashSet<int> roots, HashSet<int> girdles)
        {
            Dictionary<int, List<int>> sideways = new Dictionary<int, List<int>>();
            for (int i = 0; i < f.Bones.Count; i++)
            {
                FitBone b = f.Bones[i];
                if (!b.IsBone || (skinOnly && !b.Skin)) continue;
                List<int> kids;
                // Roots share key -1, so mirrored root bones are also found, but no girdle is
                // recorded for them.
                if (!sideways.TryGetValue(b.Parent, out kids)) sideways[b.Parent] = kids = new List<int>();
                kids.Add(i);
            }

            foreach (KeyValuePair<int, List<int>> kv in sideways)
            {
                List<int> kids = kv.Value;
                Vector3 point = PosOf(f, kv.Key);
                for (int a = 0; a < kids.Count; a++)
                {
                    for (int b = a + 1; b < kids.Count; b++)
                    {
                        Vector3 left = f.Bones[kids[a]].Pos, right = f.Bones[kids[b]].Pos;
                        if (!Mirrored(point, left, right, tol)) continue;
                        roots.Add(kids[a]); roots.Add(kids[b]);
                        if (kv.Key >= 0) girdles.Add(kv.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Both bones must be at least tol from the parent, with lengths within 15% of each other.
        /// They must be at least 2·tol apart, mostly along x, and centred near x = 0. For example,
        /// with the parent at (0, 1, 0), (0.2, 0.9, 0) and (-0.2, 0.9, 0) pass: the lengths are
        /// equal, the gap is 0.4 and all along x, and the midpoint x is 0.
        /// </summary>
        internal static bool Mirrored(Vector3 parent, Vector3 a, Vector3 b, float tol)
        {
            float la = (a - parent).magnitude, lb = (b - parent).magnitude;
            if (la < tol || lb < tol || Mathf.Abs(la - lb) > 0.15f * Mathf.Max(la, lb)) return false;
            Vector3 across = a - b;
            float gap = across.magnitude;
            if (gap < 2f * tol || Mathf.Abs(across.x) < 0.7f * gap) return false;
            return Mathf.Abs((a.x + b.x) * 0.5f) <= Mathf.Max(tol, 0.25f * gap);
        }

        /// <summary>
        /// True if the bone or any non-container ancestor has an appendage-like name, so everything
        /// hanging below an arm or tail bone is excluded too.
        /// </summary>
        private static bool MovingAlong(FitInput f, int i)
        {
            int guard = 0;
            while (i >= 0 && guard < 1000)
            {
                if (!Container.IsMatch(f.Bones[i].Name) && Moving.IsMatch(f.Bones[i].Name)) return true;
                guard++;
                i = f.Bones[i].Parent;
            }
            return false;
        }

        /// <summary>
        /// Body length along z: the bounds' z extent first, then a z-axis capsule's height (at
        /// least its diameter), then the capsule diameter, and finally 1.
        /// </summary>
        internal static float Length(FitInput f)
        {
            if (f.HasBounds && f.BoundsMax.z > f.BoundsMin.z) return f.BoundsMax.z - f.BoundsMin.z;
            if (f.HasCapsule) return f.CapDir == 2 ? Mathf.Max(f.CapHeight, 2f * f.CapRadius) : 2f * f.CapRadius;
            return 1f;
        }

        /// <summary>
        /// Sorts the caller's list in place by z. It then clamps outside the covered range and
        /// interpolates linearly between neighbours. For example, with points (0, 1) and (1, 2), z
        /// = 0.25 gives 1.25. An empty list gives NaN.
        /// </summary>
        internal static float SpineAt(List<Vector2> zy, float z)
        {
            if (zy.Count == 0) return float.NaN;
            zy.Sort((p, q) => { return p.x.CompareTo(q.x); });
            if (z <= zy[0].x) return zy[0].y;
            if (z >= zy[zy.Count - 1].x) return zy[zy.Count - 1].y;
            for (int i = 1; i < zy.Count; i++)
            {
                if (z > zy[i].x) continue;
                float run = zy[i].x - zy[i - 1].x;
                // Points sharing a z value take the higher y.
                return run < 1e-5f ? Mathf.Max(zy[i].y, zy[i - 1].y) : Mathf.Lerp(zy[i - 1].y, zy[i].y, (z - zy[i - 1].x) / run);
            }
            return zy[zy.Count - 1].y;
        }

        /// <summary>
        /// The highest skin vertex inside a ±halfWide by ±halfLong footprint around (0, z), or NaN
        /// if no vertex falls inside it.
        /// </summary>
        internal static float Surface(List<Vector3> skin, float z, float halfWide, float halfLong)
        {
            float top = float.NaN;
            foreach (Vector3 v in skin)
            {
                if (Mathf.Abs(v.x) > halfWide || Mathf.Abs(v.z - z) > halfLong) continue;
                if (float.IsNaN(top) || v.y > top) top = v.y;
            }
            return top;
        }

        /// <summary>
        /// The largest |x| among vertices within 0.15 in z and within 0.35 below top. NaN when none
        /// qualify.
        /// </summary>
        internal static float HalfWidthAt(List<Vector3> skin, float z, float top)
        {
            float widest = float.NaN;
            foreach (Vector3 v in skin)
            {
                if (Mathf.Abs(v.z - z) > 0.15f || v.y > top || v.y < top - 0.35f) continue;
                if (float.IsNaN(widest) || Mathf.Abs(v.x) > widest) widest = Mathf.Abs(v.x);
            }
            return widest;
        }

        internal static FitResult Fit(FitInput f, int want)
        {
            FitResult r = new FitResult();
            // A non-positive or near-zero scale is treated as 1.
            float metres = f.Metres > 1e-4f ? f.Metres : 1f;
            int n = f.Bones.Count;

            int head = -1, headDepth = int.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (!f.Bones[i].IsBone || !HeadName.IsMatch(f.Bones[i].Name)) continue;
                int d = Depth(f, i);
                // Takes the shallowest bone whose name looks like a head; a tie goes to the higher
                // bone.
                if (head < 0 || d < headDepth || (d == headDepth && f.Bones[i].Pos.y > f.Bones[head].Pos.y)) { head = i; headDepth = d; }
            }
            r.Head = head;

            float radius = f.HasCapsule ? f.CapRadius : 0.5f;
            Vector3 g = f.HasCapsule ? f.CapCenter : new Vector3(0f, 0.5f, 0.0f);
            // Without a capsule, the defaults are radius 0.5, centre (0, 0.5, 0) and top 1. A
            // y-axis capsule's top is its centre plus the larger of half its height and its
            // radius.
            float capTop = !f.HasCapsule ? 1f
                : (f.CapDir == 1 ? g.y + Mathf.Max(f.CapHeight * 0.5f, radius) : g.y + radius);
            r.HalfWidth = radius * 0.8f;

            bool hasSkin = f.Skin.Count > 0;
            r.Measured = hasSkin ? "its mesh" : "its bones";
            Vector3 seatAt = new Vector3(0f, capTop, g.z);
            List<int> spinal = new List<int>();
            float keepTop = float.MaxValue, keepBottom = float.MinValue;

            bool anySkin = false;
            // If any bone is marked Skin, only marked bones are used for limbs and spine scoring.
            for (int i = 0; i < n; i++) if (f.Bones[i].Skin) { anySkin = true; break; }

            // With no head, every non-container bone that does not look like an appendage is a
            // seat candidate, and the seat goes on the capsule top.
            if (head < 0)
            {
                seatAt = new Vector3(0f, capTop, g.z);
                for (int i = 0; i < n; i++)
                {
                    if (f.Bones[i].IsBone && !Moving.IsMatch(f.Bones[i].Name) && !Container.IsMatch(f.Bones[i].Name))
                        spinal.Add(i);
                }
                r.HeightFrom = "the top of its body capsule (no head found)";
            }
            else
            {
                List<int> chain = new List<int>();
                // Inserting at the front lists ancestors root-first, ending at the head's parent.
                for (int c = f.Bones[head].Parent, guard = 0; c >= 0 && guard < 1000; c = f.Bones[c].Parent, guard++)
                    chain.Insert(0, c);
                List<int> spine = chain.FindAll(delegate(int i) { return !Container.IsMatch(f.Bones[i].Name); });

                Vector3 headPos = f.Bones[head].Pos;
                int hips = -1;
                for (int k = 0; k < spine.Count; k++)
                {
                    // Hips is the first non-container ancestor, counting from the root, that
                    // stands above 20% of the head's height (at least 0.06). For example, a head
                    // at y = 1.5 gives a threshold of 0.3.
                    if (f.Bones[spine[k]].Pos.y <= 0.2f * Mathf.Max(headPos.y, 0.3f)) continue;
                    hips = spine[k];
                    break;
                }
                // Fallback order: the first spine bone, then the head itself.
                if (hips < 0) hips = spine.Count > 0 ? spine[0] : head;

                int hipsAt = spine.IndexOf(hips);
                List<int> fromHips = hipsAt >= 0 ? spine.GetRange(hipsAt + 1, spine.Count - hipsAt - 1) : new List<int>();
                int neckAt = fromHips.FindIndex(delegate(int i) { return f.Bones[i].Name.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0; });
                // The neck base is the bone just before the first bone named "neck". It is the
                // hips if that "neck" bone comes right after them, and the last bone below the
                // head if no name contains "neck".
                int neck = neckAt > 0 ? fromHips[neckAt - 1] : neckAt == 0 ? hips : (fromHips.Count > 0 ? fromHips[fromHips.Count - 1] : hips);

                Vector3 hipPos = PosOf(f, hips), shoulderPos = PosOf(f, neck);
                // Upright when the rise from hips to shoulders is larger than their distance along
                // z.
                bool upright = (shoulderPos.y - hipPos.y) > Mathf.Abs(shoulderPos.z - hipPos.z);
                // Estimated from head height, with a floor of 0.3.
                float bodyRadius = Mathf.Max(0.3f, headPos.y / 1.6f);

                r.Hips = r.OldHips = hips;
                r.NeckBase = neck;
                r.Upright = upright;

                // Default seat candidates are the spine from hips to head, together with the hips
                // and head themselves.
                spinal.AddRange(fromHips); spinal.Add(hips); spinal.Add(head);

                if (want == Head)
                {
                    seatAt = new Vector3(0f, headPos.y + 0.12f * bodyRadius, headPos.z);
                    spinal = new List<int> { head };
                    r.Kind = 'h';
                    // Keep-window for the skin height measured later: from 0.10 below the head to
                    // well above it.
                    keepBottom = headPos.y - 0.10f;
                    keepTop = headPos.y + BackOverMiddle * bodyRadius + 0.20f;
                    r.HeightFrom = "the top of its head";
                }
                else if (upright)
                {
                    // Slightly above the shoulders and 0.12 body radius toward -z.
                    seatAt = new Vector3(0f, shoulderPos.y + 0.08f * bodyRadius, shoulderPos.z - 0.12f * bodyRadius);
                    r.Kind = 'u';
                    r.HeightFrom = "its shoulders (it stands upright)";
                }
                else
                {
                    // Used both as the mirror tolerance and as a minimum half-width for counting a
                    // bone as centreline.
                    float armWidth = Mathf.Max(0.02f, 0.06f * radius);
                    HashSet<int> limbs = new HashSet<int>(), limbGirdles = new HashSet<int>();
                    Limbs(f, anySkin, armWidth, limbs, limbGirdles);

                    List<int> score = new List<int>();
                    for (int i = 0; i < n; i++)
                    {
                        FitBone bone = f.Bones[i];
                        if (!bone.IsBone || (anySkin && !bone.Skin)) continue;
                        // Scored bones are centreline trunk bones: not under the head, not
                        // containers, not appendage-named, and not under any limb root.
                        if (Under(f, i, head) || Container.IsMatch(bone.Name) || MovingAlong(f, i)) continue;
                        if (Mathf.Abs(bone.Pos.x) > Mathf.Max(armWidth, 0.25f * radius)) continue;
                        bool onALimb = false;
                        foreach (int root in limbs) if (Under(f, i, root)) { onALimb = true; break; }
                        if (!onALimb) score.Add(i);
                    }

                    int rear = -1;
                    foreach (int i in limbGirdles)
                    {
                        // Only girdles on the trunk or on the head's chain count. The rear girdle
                        // is the one with the smallest z.
                        if (!score.Contains(i) && !chain.Contains(i)) continue;
                        r.Girdles++;
                        if (rear < 0 || f.Bones[i].Pos.z < f.Bones[rear].Pos.z) rear = i;
                    }
                    r.RearGirdle = rear;

                    float middle = hipPos.z;
                    float height = hipPos.y;
                    int middleAt = hips;
                    // The middle moves to the rear girdle when it lies behind the hips by more
                    // than the larger of 25% of its z distance to the shoulders and 15% of body
                    // length. For example, hips at z 0, shoulders at 1, girdle at -0.5 and length
                    // 2 give a threshold of 0.375, so it moves.
                    if (rear >= 0 && f.Bones[rear].Pos.z < (hipPos.z - Mathf.Max(0.25f * Mathf.Abs(shoulderPos.z - f.Bones[rear].Pos.z), 0.15f * Length(f))))
                    {
                        middle = f.Bones[rear].Pos.z;
                        height = f.Bones[rear].Pos.y;
                        middleAt = rear;
                        r.HipsMoved = true;
                        r.Hips = rear;
                    }

                    // Back seats sample halfway from the middle to the shoulders; Shoulders seats
                    // sample 85% of the way.
                    float sample = Mathf.Lerp(middle, shoulderPos.z, want == Shoulders ? 0.85f : 0.50f);
                    List<Vector2> line = new List<Vector2> { new Vector2(middle, height), new Vector2(shoulderPos.z, shoulderPos.y) };
                    foreach (int i in score)
                    {
                        Vector3 p = f.Bones[i].Pos;
                        // Only scored bones between the two ends add points to the spine line.
                        if (p.z < Mathf.Min(middle, shoulderPos.z) - 1e-4f || p.z > Mathf.Max(middle, shoulderPos.z) + 1e-4f) continue;
                        line.Add(new Vector2(p.z, p.y));
                    }
                    float spineHeight = SpineAt(line, sample);
                    if (float.IsNaN(spineHeight)) spineHeight = Mathf.Lerp(hipPos.y, shoulderPos.y, 0.5f);
                    r.Spine = spineHeight;

                    seatAt = new Vector3(0f, spineHeight + BackOverSpine * radius, sample);
                    r.HeightFrom = "its spine plus " + BackOverSpine.ToString("0.00", CultureInfo.InvariantCulture) + " of its body radius";
                    // For a capsule lying along z, the seat is raised to the capsule centre plus
                    // 0.60 radius when that is higher.
                    if (f.HasCapsule && f.CapDir == 2 && (g.y + BackOverMiddle * radius) > seatAt.y)
                    {
                        seatAt.y = g.y + BackOverMiddle * radius;
                        r.HeightFrom = "the middle of its body capsule plus " + BackOverMiddle.ToString("0.00", CultureInfo.InvariantCulture) + " of its radius (above its spine)";
                    }
                    // The seat is never above the top of the bounds.
                    if (f.HasBounds && seatAt.y > f.BoundsMax.y)
                    {
                        seatAt.y = f.BoundsMax.y;
                        r.HeightFrom += ", lowered to the top of its drawn box";
                    }

                    keepBottom = spineHeight - 0.05f;
                    keepTop = spineHeight + BackOverMiddle * bodyRadius + 0.20f;

                    if (r.HipsMoved)
                    {
                        // Once the middle has moved, candidates become the scored trunk bones with
                        // no "neck" in their names, plus the rear girdle and the neck base.
                        spinal = score.FindAll(delegate(int i) { return f.Bones[i].Name.IndexOf("neck", StringComparison.OrdinalIgnoreCase) < 0; });
                        spinal.Add(middleAt);
                        if (!spinal.Contains(neck)) spinal.Add(neck);
                    }
                }
            }

            // Upright seats keep the height from the bones. For the others, the highest skin
            // vertex over a 0.20 × 0.24 footprint is used only if it lies in the keep-window and
            // above 0.05. With no head found, the window is unbounded.
            if (r.Kind != 'u' && hasSkin)
            {
                float measured = Surface(f.Skin, seatAt.z, 0.10f, 0.12f);
                if (!float.IsNaN(measured) && measured >= keepBottom && measured <= keepTop && measured > 0.05f)
                {
                    seatAt.y = measured;
                    float width = HalfWidthAt(f.Skin, seatAt.z, measured);
                    // A skin-measured half width is never below 0.12.
                    if (!float.IsNaN(width)) r.HalfWidth = Mathf.Max(0.12f, width);
                    r.HeightFrom = "its skin";
                }
                else
                {
                    r.Measured = "its bones";
                }
            }

            int seat = -1;
            float best = float.MaxValue;
            // The seat bone is the candidate nearest the seat point, skipping indexes out of
            // range. It is -1 if there is none.
            foreach (int i in spinal)
            {
                if (i < 0 || i >= n) continue;
                float d = (f.Bones[i].Pos - seatAt).sqrMagnitude;
                if (d < best) { best = d; seat = i; }
            }

            r.SeatBone = r.GripBone = seat;
            r.Seat = seatAt;
            // Half width and seat height are converted to metres before the pose is chosen.
            r.Pose = PoseFor(r.Kind, r.HalfWidth * metres, seatAt.y * metres);

            // The grip sits ahead of the seat in +z by 0.25 m (0.05 m when upright), converted to
            // model units. For example, Metres 0.01 gives 25 units.
            Vector3 grip = seatAt + new Vector3(0f, 0f, (r.Kind == 'u' ? 0.05f : 0.25f) / metres);
            if (r.Kind != 'u' && hasSkin)
            {
                float surface = Surface(f.Skin, grip.z, 0.08f, 0.08f);
                // The grip height follows the skin only within 0.30 below to 0.40 above the seat
                // height.
                if (!float.IsNaN(surface) && surface > seatAt.y - 0.30f && surface < seatAt.y + 0.40f) grip.y = surface;
            }
            r.Grip = grip;
            r.GripHeight = 0.15f;
            return r;
        }
    }
}
