/*
 * Finds the wing bones of a Unity creature skeleton and computes a folded pose that the animated
 * pose is blended toward during a dive. FindWings picks wing chains by bone names and skinning, or
 * falls back to a flyer's arms. SideOf, Facing and Orient decide which side each wing is on and
 * which way the skeleton faces. FoldPose then aims every wing bone and stores its folded rotation
 * relative to its folded parent. Each frame, Weight and Smooth produce a fold weight, and Frame
 * blends each bone with Blend while keeping a BoneState that Restore later uses to put back the
 * rotation the bone had before.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PackBeasts
{
    internal static partial class WingMath
    {
        /// <summary>
        /// Minimum speed of Smooth, in weight units per second. It is applied on top of the
        /// exponential step, so the weight never crawls as it nears its target.
        /// </summary>
        internal const float LeastRate = 0.5f;
        /// <summary>
        /// Largest angle in degrees that ClampBend lets a child's aim make with its parent's aim in
        /// FoldPose.
        /// </summary>
        internal const float MaxBend = 160f;
        /// <summary>
        /// Degrees that Flank tilts the sideways direction upward.
        /// </summary>
        internal const float SkinUp = 15f;

        /// <summary>
        /// Fold weight as a fraction of the dive angle. For example, pitch 30 with diveTilt 60
        /// gives 0.5, and any pitch at or past diveTilt gives 1. A non-positive pitch, a NaN pitch
        /// or a non-positive diveTilt gives 0.
        /// </summary>
        internal static float Weight(float pitch, float diveTilt)
        {
            if (diveTilt <= 0f || pitch <= 0f || float.IsNaN(pitch)) return 0f;
            return Mathf.Clamp01(pitch / diveTilt);
        }

        /// <summary>
        /// Moves the weight toward the target in two steps. The first is an exponential step with
        /// time constant `time`. The second adds up to LeastRate*dt more through MoveTowards.
        /// Example: now 0, target 1, dt 0.1, time 1 gives k≈0.095, and the extra 0.05 brings the
        /// result to ≈0.145. NaN inputs count as 0, and the result is always clamped to 0..1.
        /// </summary>
        internal static float Smooth(float now, float target, float dt, float time)
        {
            if (float.IsNaN(now)) now = 0f;
            if (float.IsNaN(target)) target = 0f;
            target = Mathf.Clamp01(target);
            // With no elapsed time the weight holds still and is only clamped.
            if (dt <= 0f) return Mathf.Clamp01(now);
            // A non-positive time constant makes k=1, so the weight jumps straight to the target.
            float k = time <= 0f ? 1f : 1f - Mathf.Exp(-dt / time);
            float next = Mathf.MoveTowards(now + (target - now) * k, target, LeastRate * dt);
            // Snaps onto the target once within 0.001, so the weight settles exactly instead of
            // approaching forever.
            if (Mathf.Abs(next - target) < 0.001f) next = target;
            return Mathf.Clamp01(next);
        }

        /// <summary>
        /// Builds a unit direction from two angles. outDeg swings it from the z axis toward x on
        /// the given side, and downDeg tilts it below horizontal, or above when negative. `ahead`
        /// picks +z or -z, and a negative facing mirrors both x and z for a skeleton that faces -z.
        /// Example: side 1, outDeg 90, downDeg 0 gives (1,0,0).
        /// </summary>
        internal static UnityEngine.Vector3 Dir(int side, float outDeg, float downDeg,
                                               bool ahead, int facing = 1)
        {
            float a = outDeg * Mathf.Deg2Rad, b = downDeg * Mathf.Deg2Rad;
            float f = facing < 0 ? -1f : 1f;
            return new Vector3(
                f * side * Mathf.Sin(a) * Mathf.Cos(b),
                -Mathf.Sin(b),
                f * (ahead ? 1f : -1f) * Mathf.Cos(a) * Mathf.Cos(b));
        }

        /// <summary>
        /// Folded aim of the upper arm, chosen by w.Chain, the bone count that Describe reports.
        /// Chains of 1 and 2 use their own angles, and every other count shares the third set.
        /// </summary>
        internal static UnityEngine.Vector3 RootAim(WingPlan w)
        {
            switch (w.Chain)
            {
                case 1: return Dir(w.Side, 10f, 12f, false, w.Facing);
                case 2: return Dir(w.Side, 40f, 10f, false, w.Facing);
                default: return Dir(w.Side, 22f, 18f, false, w.Facing);
            }
        }

        /// <summary>
        /// Two-bone chains send the mid bone backward and down. Longer chains send it forward and
        /// slightly up (downDeg -6), alongside the body.
        /// </summary>
        internal static UnityEngine.Vector3 MidAim(WingPlan w)
        {
            return w.Chain == 2 ? Dir(w.Side, 6f, 12f, false, w.Facing)
                                : Dir(w.Side, 14f, -6f, true, w.Facing);
        }

        /// <summary>
        /// Tips fan downward by rank. Rank 0 is out 4° and down 8°, rank 1 is out 2° and down 13°,
        /// and from rank 2 on they are out 0° and down 18°, 23° and so on.
        /// </summary>
        internal static UnityEngine.Vector3 TipAim(WingPlan w, int rank) =>
            Dir(w.Side, Mathf.Max(0f, 4f - 2f * rank), 8f + 5f * rank, false, w.Facing);

        /// <summary>
        /// Spars hang backward 4° out, each rank 4° lower than the one before, starting at 14°.
        /// </summary>
        internal static UnityEngine.Vector3 SparAim(WingPlan w, int rank) =>
            Dir(w.Side, 4f, 14f + 4f * rank, false, w.Facing);

        /// <summary>
        /// Horizontal outward direction, mirrored by facing, tilted up by SkinUp. The result is
        /// about (±0.966, 0.259, 0) and stays unit length. SwingFlat turns the wing's membrane
        /// normal toward it.
        /// </summary>
        internal static UnityEngine.Vector3 Flank(WingPlan w) =>
            Dir(w.Side, 90f, 0f, false, w.Facing) *
            Mathf.Cos(SkinUp * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(SkinUp * Mathf.Deg2Rad);

        /// <summary>
        /// Keeps `want` within maxDeg of `parent`. When the gap is larger, `want` is rotated toward
        /// `parent` about their cross product by the excess. Example: a 170° gap with maxDeg 160
        /// turns `want` by 10°. Directions that are exactly opposite use an arbitrary perpendicular
        /// axis instead.
        /// </summary>
        internal static UnityEngine.Vector3 ClampBend(UnityEngine.Vector3 parent,
                                                      UnityEngine.Vector3 want, float maxDeg)
        {
            float ang = Vector3.Angle(parent, want);
            if (ang <= maxDeg) return want.normalized;
            Vector3 axis = Vector3.Cross(want, parent);
            if (axis.sqrMagnitude < 1e-10f) axis = Perpendicular(want);
            return (AxisAngle(axis, ang - maxDeg) * want).normalized;
        }

        /// <summary>
        /// Builds the folded target for every wing bone. A shoulder keeps its local rest rotation
        /// and a zero aim. The root stores its swung rotation in the frame of s.Body. The mid bone
        /// and the spars store their rotation relative to the root's folded rotation, and the tips
        /// store theirs relative to the mid bone's. Each wing's bones are added parent before
        /// child.
        /// </summary>
        internal static List<FoldBone> FoldPose(Skel s, List<WingPlan> wings)
        {
            var pose = new List<FoldBone>();
            var axis = AxisConvention(s);
            foreach (var w in wings)
            {
                if (w.Shoulder >= 0)
                    pose.Add(new FoldBone { Index = w.Shoulder, Pose = s.Local[w.Shoulder], Aim = Vector3.zero });

                var plane = PlaneOf(s, w, axis);
                var flank = Flank(w);
                // Captures this wing's plane and flank, so every bone of the wing twists toward
                // the same sideways direction.
                Quaternion Swing(int i, Vector3 aim) => SwingFlat(s, i, aim, axis, plane, flank);

                var rootAim = RootAim(w);
                var rootPose = Swing(w.Root, rootAim);
                pose.Add(new FoldBone { Index = w.Root, Root = true, Pose = rootPose,
                                        Aim = rootAim, Axis = AxisOf(s, w.Root, axis) });

                if (w.Mid >= 0)
                {
                    // Clamped against the root's aim, so the forearm bends back at most MaxBend
                    // degrees.
                    var midAim = ClampBend(rootAim, MidAim(w), MaxBend);
                    var midPoseW = Swing(w.Mid, midAim);
                    // Expressed relative to rootPose, matching Frame, which multiplies a non-root
                    // pose by its parent's folded rotation.
                    pose.Add(new FoldBone { Index = w.Mid, Pose = Norm(Inv(rootPose) * midPoseW),
                                            Aim = midAim, Axis = AxisOf(s, w.Mid, axis) });
                    // Tips are ranked by how closely they follow the mid bone's direction, so the
                    // straightest tip gets the shallowest TipAim.
                    var tips = Ranked(s, w.Mid, w.Tips, axis);
                    for (int rank = 0; rank < tips.Count; rank++)
                    {
                        var tipAim = ClampBend(midAim, TipAim(w, rank), MaxBend);
                        // Tips are skeleton children of Mid, as FindWings collects them, so the
                        // mid bone's folded rotation is their parent frame.
                        pose.Add(new FoldBone { Index = tips[rank], Pose = Norm(Inv(midPoseW) * Swing(tips[rank], tipAim)),
                                                Aim = tipAim, Axis = AxisOf(s, tips[rank], axis) });
                    }
                }

                // Spars are the root's other children and are ranked against the root's direction.
                var spars = Ranked(s, w.Root, w.Spars, axis);
                for (int rank = 0; rank < spars.Count; rank++)
                {
                    var sparAim = ClampBend(rootAim, SparAim(w, rank), MaxBend);
                    pose.Add(new FoldBone { Index = spars[rank], Pose = Norm(Inv(rootPose) * Swing(spars[rank], sparAim)),
                                            Aim = sparAim, Axis = AxisOf(s, spars[rank], axis) });
                }
            }

            // Runs after all wings are added, so each entry can point to its skeleton parent's
            // entry in the list. The entry is -1 when that parent is not in the list, as for a
            // root with no shoulder. Each element is copied out, changed and stored back.
            for (int i = 0; i < pose.Count; i++)
            {
                var fb = pose[i];
                fb.Parent = pose.FindIndex(x => x.Index == s.Parent[fb.Index]);
                pose[i] = fb;
            }
            return pose;
        }

        /// <summary>
        /// Recomputes facing and sides from the current positions that `now` returns, rather than
        /// rest positions. A wing's side is the sign of the summed x offsets of its root and mid
        /// bone from the attach bone's parent, times the facing.
        /// </summary>
        internal static void Orient(Skel s, List<WingPlan> wings, int facing,
                                    System.Func<int, Vector3> now)
        {
            // Sides from before this call, kept as the last fallback.
            var given = wings.Select(w => w.Side).ToList();
            foreach (var w in wings)
            {
                w.Facing = facing < 0 ? -1 : 1;
                int attach = w.Shoulder >= 0 ? w.Shoulder : w.Root;
                int anchor = s.Parent[attach];
                float ax = anchor >= 0 ? now(anchor).x : 0f;
                float side = now(w.Root).x - ax
                           + now(w.Mid >= 0 ? w.Mid : w.Root).x - ax;
                // An offset within 1e-3 is treated as undecided (0).
                w.Side = Mathf.Abs(side) > 1e-3f ? (side * w.Facing > 0f ? 1 : -1) : 0;
            }
            // Two wings that land on the same side are both re-decided, first by name and then by
            // their earlier sides.
            bool sameSide = wings.Count == 2 && wings[0].Side == wings[1].Side;
            for (int k = 0; k < wings.Count; k++)
                if (wings[k].Side == 0 || sameSide)
                {
                    int cue = NameSide(s.Names[wings[k].Root]);
                    wings[k].Side = cue != 0 ? cue : given[k];
                }
        }

        /// <summary>
        /// The bone the wing hangs from: the parent of the shoulder, or of the root when there is
        /// no shoulder. It is -1 when that bone has no parent.
        /// </summary>
        internal static int Attach(Skel s, WingPlan w) =>
            s.Parent[w.Shoulder >= 0 ? w.Shoulder : w.Root];

        /// <summary>
        /// Reads left (-1) or right (1) from a bone name, for example "wing.L" gives -1. Left is
        /// tested first, so a name holding both words counts as left. A name with no cue gives 0.
        /// </summary>
        internal static int NameSide(string name)
        {
            var low = Low(name);
            if (low.Contains("left") || low.EndsWith(".l") || low.EndsWith("_l") ||
                low.StartsWith("l.") || low.StartsWith("l_")) return -1;
            if (low.Contains("right") || low.EndsWith(".r") || low.EndsWith("_r") ||
                low.StartsWith("r.") || low.StartsWith("r_")) return 1;
            return 0;
        }

        /// <summary>
        /// First rotates the bone's rest rotation so its pointing axis lies on `aim`. Then it
        /// twists the bone about `aim` so the rotated wing-plane normal lines up with `flank`, both
        /// projected off `aim`. Flipping `f` when the dot is negative keeps that twist at 90° or
        /// less.
        /// </summary>
        internal static UnityEngine.Quaternion SwingFlat(Skel s, int i, UnityEngine.Vector3 aim,
                                                 UnityEngine.Vector3 convention,
                                                 UnityEngine.Vector3 plane, UnityEngine.Vector3 flank)
        {
            var axis = s.Body[i] * AxisOf(s, i, convention);
            var general = Norm(FromTo(axis, aim) * s.Body[i]);
            // A zero plane from PlaneOf means the wing has no clear plane, so the bone is only
            // swung and not twisted.
            if (plane.sqrMagnitude < 1e-8f) return general;

            var w = aim.normalized;
            var d = Vector3.ProjectOnPlane(FromTo(axis, aim) * plane, w);
            var f = Vector3.ProjectOnPlane(flank, w);
            // When the plane normal or the flank lies almost along `aim`, the twist is undefined,
            // so the swing alone is used.
            if (d.sqrMagnitude < 1e-6f || f.sqrMagnitude < 1e-6f) return general;
            if (Vector3.Dot(d, f) < 0f) f = -f;
            return Norm(FromTo(d, f) * general);
        }

        /// <summary>
        /// Estimates the wing's plane normal. It gathers every wing bone's position and the point
        /// each bone leads to, then keeps the largest cross product of two such points taken about
        /// the root. The sign of the result is arbitrary, and SwingFlat allows for it.
        /// </summary>
        internal static UnityEngine.Vector3 PlaneOf(Skel s, WingPlan w, UnityEngine.Vector3 convention)
        {
            var pts = new List<UnityEngine.Vector3>();
            var bones = new List<int> { w.Root };
            if (w.Mid >= 0) bones.Add(w.Mid);
            bones.AddRange(w.Tips); bones.AddRange(w.Spars);
            float shown = w.Mid >= 0 ? Mathf.Max(0.01f, Vector3.Distance(s.Pos[w.Root], s.Pos[w.Mid])) : 1f;
            foreach (int i in bones)
            {
                pts.Add(s.Pos[i]);
                int main = MainChild(s, i);
                if (main < 0) main = EndMarker(s, i);
                pts.Add(main >= 0 ? s.Pos[main] : s.Pos[i] + s.Body[i] * convention * shown);
            }

            var c = s.Pos[w.Root];
            var best = UnityEngine.Vector3.zero;
            float area = 0f, reach = 0f;
            foreach (var p in pts) reach = Mathf.Max(reach, (p - c).magnitude);
            for (int a = 0; a < pts.Count; a++)
                for (int q = a + 1; q < pts.Count; q++)
                {
                    var cr = Vector3.Cross(pts[a] - c, pts[q] - c);
                    if (cr.sqrMagnitude > area) { area = cr.sqrMagnitude; best = cr; }
                }
            // The spread must be clearly flat. The parallelogram area must exceed 9% of the
            // squared reach, so a 1 m reach needs more than 0.09. Otherwise the result is zero,
            // meaning the wing has no clear plane.
            return reach > 0f && Mathf.Sqrt(area) > 0.09f * reach * reach ? best.normalized : Vector3.zero;
        }

        /// <summary>
        /// Orders bones by the angle between their pointing direction and that of `from`, closest
        /// first, and breaks ties by bone index.
        /// </summary>
        private static List<int> Ranked(Skel s, int from, List<int> bones, UnityEngine.Vector3 convention)
        {
            var d = s.Body[from] * AxisOf(s, from, convention);
            return bones.OrderBy(b => Vector3.Angle(d, s.Body[b] * AxisOf(s, b, convention)))
                        .ThenBy(b => b).ToList();
        }

        /// <summary>
        /// The bone's pointing direction in its own local frame. It points toward the main child,
        /// or else toward an end marker. A bone with neither, or with a zero-length offset, falls
        /// back to the skeleton-wide convention.
        /// </summary>
        internal static UnityEngine.Vector3 AxisOf(Skel s, int i, UnityEngine.Vector3 convention)
        {
            int main = MainChild(s, i);
            if (main < 0) main = EndMarker(s, i);
            if (main >= 0)
            {
                var d = s.Pos[main] - s.Pos[i];
                if (d.sqrMagnitude > 1e-10f) return (Inv(s.Body[i]) * d).normalized;
            }
            return convention;
        }

        /// <summary>
        /// The bone-local axis the skeleton's bones point along: the signed local axis that most
        /// bones' directions to their main child lie closest to. Up when no bone has a child apart
        /// from it; a tie keeps the axis listed first.
        /// </summary>
        internal static UnityEngine.Vector3 AxisConvention(Skel s)
        {
            var axes = new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            var votes = new int[axes.Length];
            for (int i = 0; i < s.Count; i++)
            {
                int main = MainChild(s, i);
                if (main < 0) continue;
                var d = s.Pos[main] - s.Pos[i];
                if (d.sqrMagnitude <= 1e-10f) continue;
                var local = Inv(s.Body[i]) * d;
                int best = 0;
                for (int a = 1; a < axes.Length; a++)
                    if (Vector3.Dot(local, axes[a]) > Vector3.Dot(local, axes[best])) best = a;
                votes[best]++;
            }
            int top = 0;
            for (int a = 1; a < axes.Length; a++)
                if (votes[a] > votes[top]) top = a;
            return axes[top];
        }

        /// <summary>
        /// A null name becomes empty, so every name test below simply returns false for it.
        /// </summary>
        internal static string Low(string n) => (n ?? "").ToLowerInvariant();

        internal static bool IsWing(string n) => Low(n).Contains("wing");

        internal static bool IsShoulder(string n)
        {
            var low = Low(n);
            return low.Contains("shoulder") || low.Contains("clavicle") ||
                   low.Contains("collar") || low.Contains("scapula");
        }

        internal static bool IsUpperArm(string n)
        {
            var low = Low(n);
            // Matches "arm" but rejects "armature", forearm and lower-arm names, "_pt" names and
            // any hand name.
            return low.Contains("arm") && !low.Contains("armature") &&
                   !low.Contains("fore") && !low.Contains("lower") && !low.Contains("_pt") && !IsHand(n);
        }

        /// <summary>
        /// Matched as substrings anywhere in the lowercased name.
        /// </summary>
        private static readonly string[] HandWords =
            { "hand", "finger", "thumb", "index", "middle", "ring", "pinky",
              "claw", "digit", "nail", "palm" };

        internal static bool IsHand(string n)
        {
            var low = Low(n);
            foreach (var w in HandWords) if (low.Contains(w)) return true;
            return false;
        }

        private static readonly string[] LegWords =
            { "leg", "thigh", "foot", "feet", "knee", "calf", "shin", "toe",
              "ankle", "paw", "hoof" };

        internal static bool IsLeg(string n)
        {
            var low = Low(n);
            foreach (var w in LegWords) if (low.Contains(w)) return true;
            return false;
        }

        internal static bool IsSkin(string n)
        {
            var low = Low(n);
            return low.Contains("feather") || low.Contains("membrane") ||
                   low.Contains("patag") || low.Contains("web");
        }

        /// <summary>
        /// Names like this mark unskinned end bones, which EndMarker and Reach treat as where a
        /// chain ends.
        /// </summary>
        internal static bool IsEnd(string n) => Low(n).EndsWith("end") || Low(n).EndsWith("tip");

        /// <summary>
        /// Picks the skinned child that leads farthest: the distance to the child plus that child's
        /// Reach. The 1e-5 margin lets the earlier child keep near-ties. It returns -1 when no
        /// child is skinned.
        /// </summary>
        internal static int MainChild(Skel s, int i)
        {
            int best = -1; float reach = -1f;
            foreach (int c in s.Children[i])
            {
                if (!s.Skinned[c]) continue;
                float r = Vector3.Distance(s.Pos[i], s.Pos[c]) + Reach(s, c, 0);
                if (r > reach + 1e-5f) { reach = r; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Longest path length down skinned descendants, summed bone by bone rather than in a
        /// straight line. Unskinned end markers count as last points. Example: a child 0.3 away
        /// whose own child is 0.2 further gives 0.5. Recursion stops past depth 64.
        /// </summary>
        internal static float Reach(Skel s, int i, int depth)
        {
            float r = 0f;
            if (depth > 64) return r;
            foreach (int c in s.Children[i])
            {
                if (!s.Skinned[c] && !IsEnd(s.Names[c])) continue;
                float d = Vector3.Distance(s.Pos[i], s.Pos[c])
                        + (s.Skinned[c] ? Reach(s, c, depth + 1) : 0f);
                if (d > r) r = d;
            }
            return r;
        }

        /// <summary>
        /// First unskinned child named as an end, or -1.
        /// </summary>
        internal static int EndMarker(Skel s, int i)
        {
            foreach (int c in s.Children[i])
                if (!s.Skinned[c] && IsEnd(s.Names[c])) return c;
            return -1;
        }

        /// <summary>
        /// Chooses wing chains and fills `why` only when it finds none. Wing-named skinned bones
        /// whose parent is not also one start chains. Failing that, a flyer's upper arms under
        /// shoulder-named bones are used. If the creature has skinned leg bones, only arms that
        /// carry skin bones are kept.
        /// </summary>
        internal static List<WingPlan> FindWings(Skel s, bool flyer, out string why)
        {
            var wings = new List<WingPlan>();
            why = "";

            var roots = new List<int>();
            for (int i = 0; i < s.Count; i++)
            {
                if (!s.Skinned[i] || !IsWing(s.Names[i])) continue;
                int p = s.Parent[i];
                if (p < 0 || !s.Skinned[p] || !IsWing(s.Names[p])) roots.Add(i);
            }
            string what = "bones named as wings";

            if (roots.Count == 0)
            {
                var seen = new List<string>();
                for (int i = 0; i < s.Count; i++)
                    if (!s.Skinned[i] && IsWing(s.Names[i]) && !IsEnd(s.Names[i]) && seen.Count < 4)
                        seen.Add(s.Names[i]);
                string why0 = seen.Count > 0
                    ? $"its bones named like wings ({string.Join(", ", seen.ToArray())}) carry no mesh"
                    : "no bone is named like a wing";
                if (!flyer) { why = $"{why0}, and it doesn't fly"; return wings; }

                bool legs = false;
                for (int i = 0; i < s.Count && !legs; i++)
                    if (s.Skinned[i] && IsLeg(s.Names[i])) legs = true;
                var armBones = new List<int>();
                for (int i = 0; i < s.Count; i++)
                    if (s.Skinned[i] && IsUpperArm(s.Names[i]) &&
                        s.Parent[i] >= 0 && IsShoulder(s.Names[s.Parent[i]])) armBones.Add(i);
                if (armBones.Count == 0)
                {
                    why = $"{why0}, and it has no arms";
                    return wings;
                }

                // A legless flyer keeps every arm. A creature with legs keeps only arms with side
                // bones, so ordinary forelegs are not treated as wings.
                var membrane = armBones.Where(a => !legs || HasSkinBones(s, a)).ToList();
                if (membrane.Count == 0)
                {
                    why = $"{why0}, and its arms ({string.Join(", ", armBones.Select(a => s.Names[a]))}) " +
                          "are arms: it has legs, and nothing for a wing's skin hangs on them";
                    return wings;
                }
                roots = membrane;
                what = legs ? "arms that carry a wing's skin" : "arms of a flyer without legs";
            }

            // Facing is read once from rest positions. Orient can update it later.
            int facing = Facing(s);
            foreach (int root0 in roots)
            {
                int root = root0;
                int shoulder = -1;
                int parent = s.Parent[root];
                // A chain that starts at a shoulder-named bone moves down to its main child as the
                // arm, and the shoulder is then held still. A shoulder with no skinned child is
                // skipped.
                if (IsShoulder(s.Names[root]))
                {
                    int arm = MainChild(s, root);
                    if (arm < 0) continue;
                    shoulder = root; root = arm;
                }
                else if (parent >= 0 && s.Skinned[parent] && IsShoulder(s.Names[parent]))
                    shoulder = parent;

                var w = new WingPlan { Root = root, Shoulder = shoulder, How = what, Facing = facing };
                w.Mid = MainChild(s, root);
                // Tips and spars are only collected when a mid bone exists.
                if (w.Mid >= 0)
                {
                    foreach (int c in s.Children[w.Mid])
                        if (s.Skinned[c]) w.Tips.Add(c);
                    foreach (int c in s.Children[root])
                        if (s.Skinned[c] && c != w.Mid) w.Spars.Add(c);
                }
                w.Side = SideOf(s, w);
                // Wings whose side cannot be decided are dropped.
                if (w.Side != 0) { w.Length = LengthOf(s, w); wings.Add(w); }
            }
            // Keeps at most the two longest wings per side. GroupBy keeps first-appearance order,
            // and sides with two or fewer wings stay as found.
            wings = wings.GroupBy(w => w.Side)
                         .SelectMany(g => g.Count() > 2
                                ? g.OrderByDescending(w => w.Length).Take(2) : (IEnumerable<WingPlan>)g)
                         .ToList();

            if (wings.Count == 0)
                why = "bones named like wings were found, but none of them reaches out to one side";
            return wings;
        }

        /// <summary>
        /// True when the arm, or its main child, has a skinned non-hand child that either branches
        /// off the main line or is itself named like skin.
        /// </summary>
        private static bool HasSkinBones(Skel s, int arm)
        {
            int main = MainChild(s, arm);
            foreach (int from in new[] { arm, main })
            {
                if (from < 0) continue;
                int mainChild = MainChild(s, from);
                foreach (int c in s.Children[from])
                    if (s.Skinned[c] && !IsHand(s.Names[c]) && (c != mainChild || IsSkin(s.Names[c])))
                        return true;
            }
            return false;
        }

        internal static int Facing(Skel s) => Facing(s, i => s.Pos[i]);

        /// <summary>
        /// Reads which way the skeleton faces along z. Head is the first head- or skull-named
        /// skinned bone. Tail is the tail- or abdomen-named skinned bone farthest from the head, or
        /// from the centroid when there is no head.
        /// </summary>
        internal static int Facing(Skel s, System.Func<int, Vector3> pos)
        {
            int head = -1, tail = -1;
            var centroid = Vector3.zero; int skinned = 0;
            var vmin = new Vector3(1e9f, 1e9f, 1e9f);
            var vmax = -vmin;
            for (int i = 0; i < s.Count; i++)
            {
                if (!s.Skinned[i]) continue;
                centroid += pos(i); skinned++;
                vmin = Vector3.Min(vmin, pos(i)); vmax = Vector3.Max(vmax, pos(i));
                var low = Low(s.Names[i]);
                if (head < 0 && (low == "head" || low.StartsWith("head") ||
                                 low.EndsWith("head") || low.Contains("skull"))) head = i;
            }
            // With no skinned bones, +z is assumed.
            if (skinned == 0) return 1;
            centroid /= skinned;
            for (int i = 0; i < s.Count; i++)
            {
                if (!s.Skinned[i]) continue;
                var low = Low(s.Names[i]);
                if (!low.Contains("tail") && !low.Contains("abdomen")) continue;
                var a = head >= 0 ? pos(head) : centroid;
                if (tail < 0 || Vector3.Distance(pos(i), a) > Vector3.Distance(pos(tail), a)) tail = i;
            }
            // Compares head with tail where both exist, otherwise head with centroid, or centroid
            // with tail. With neither, the difference is 0.
            float z = head >= 0 && tail >= 0 ? pos(head).z - pos(tail).z
                    : head >= 0 ? pos(head).z - centroid.z
                    : tail >= 0 ? centroid.z - pos(tail).z : 0f;
            float big = (vmax - vmin).magnitude;
            // Reports -z only past 5% of the bounding-box diagonal. With a 2 m diagonal, the head
            // must sit more than 0.1 m behind.
            return z < -0.05f * big ? -1 : 1;
        }

        /// <summary>
        /// Sums the x offsets of the root and its tip from the attach bone's x, and signs the
        /// result by facing. Example: attach 0, root 0.1, mid 0.3 gives 0.4, which is right (1)
        /// when facing is 1 and left when it is -1. A sum within 1e-3 falls back to the name.
        /// </summary>
        internal static int SideOf(Skel s, WingPlan w)
        {
            int shoulder = Attach(s, w);
            float cx = shoulder >= 0 ? s.Pos[shoulder].x : 0f;
            float wide = s.Pos[w.Root].x - cx;
            int tip = w.Mid >= 0 ? w.Mid : MainChild(s, w.Root) >= 0 ? MainChild(s, w.Root) : EndMarker(s, w.Root);
            if (tip >= 0) wide += s.Pos[tip].x - cx;
            if (Mathf.Abs(wide) > 1e-3f)
                return wide * w.Facing > 0f ? 1 : -1;
            return NameSide(s.Names[w.Root]);
        }

        /// <summary>
        /// The upper-arm length plus the mid bone's reach, or the root's reach alone. FindWings
        /// ranks wings by this when a side has too many.
        /// </summary>
        internal static float LengthOf(Skel s, WingPlan w)
        {
            if (w.Mid < 0) return Reach(s, w.Root, 0);
            float upper = Vector3.Distance(s.Pos[w.Root], s.Pos[w.Mid]);
            float tip = Reach(s, w.Mid, 0);
            return upper + tip;
        }

        /// <summary>
        /// Wings are ordered by side, so left comes first. The label comes from the first wing,
        /// since one FindWings call gives all its plans the same How.
        /// </summary>
        internal static string Describe(Skel s, List<WingPlan> wings, string kind)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"the {kind} folds its wings in a dive " +
                      $"(found {(wings.Count > 0 ? wings[0].How : "")}): ");
            bool first = true;
            foreach (var w in wings.OrderBy(x => x.Side))
            {
                if (!first) sb.Append("; ");
                first = false;
                sb.Append(w.Side < 0 ? "left " : "right ");
                sb.Append(s.Names[w.Root]);
                if (w.Mid >= 0) sb.Append(" > " + s.Names[w.Mid]);
                if (w.Tips.Count > 0)
                    sb.Append(" > " + string.Join(", ", w.Tips.Select(t => s.Names[t])));
                sb.Append(" (chain of " + w.Chain + (w.Chain == 1 ? " bone" : " bones"));
                // Only a positive length is shown, rounded to two decimals.
                if (w.Length > 0f) sb.Append($", {w.Length:0.00} m");
                if (w.Spars.Count > 0)
                    sb.Append("; also " + string.Join(", ", w.Spars.Select(t => s.Names[t])) + " off the upper arm");
                if (w.Shoulder >= 0) sb.Append("; " + s.Names[w.Shoulder] + " held still");
                sb.Append(")");
            }
            if (wings.Count > 0 && wings[0].Facing < 0)
                sb.Append(" (its skeleton faces backwards, so they fold towards its tail)");
            return sb.ToString();
        }

        /// <summary>
        /// Blends one bone for one frame and returns its new local rotation. `still` is true when
        /// the bone still holds exactly what was written last frame, meaning nothing animated it.
        /// In that case the stored pre-blend rotation is used, so the fold does not compound on its
        /// own output. anim and fold have the shape a child of this bone takes as pAnim and pFold.
        /// At weight 0 the current rotation is returned unchanged, but it is still recorded.
        /// </summary>
        internal static Quaternion Frame(Quaternion now, ref BoneState st, out bool still,
                                         bool root, Quaternion pose, Vector3 axis,
                                         Quaternion pAnim, Quaternion pFold, Quaternion pNow,
                                         Quaternion creature, float w,
                                         out Quaternion anim, out Quaternion fold, out Quaternion blended)
        {
            still = st.Wrote && Untouched(now, st.Written);
            var cur = still ? st.Before : now;
            anim = Norm(pAnim * cur);
            fold = Norm(root ? creature * pose : pFold * pose);
            blended = Blend(anim, fold, axis, w);
            var result = w <= 0f ? cur : Norm(Inv(pNow) * blended);
            st.Before = cur; st.Written = result; st.Wrote = true;
            return result;
        }

        /// <summary>
        /// Swing-twist blend. It first turns a's pointing axis toward b's along the shortest arc by
        /// the fraction w of the gap. It then spins about that partly swung axis by w of the twist
        /// still left between them. Example: a 60° gap at w 0.5 swings 30°. Without an axis it
        /// falls back to Slerp.
        /// </summary>
        internal static Quaternion Blend(Quaternion a, Quaternion b, Vector3 axis, float w)
        {
            if (w <= 0f) return a;
            if (w >= 1f) return Norm(b);
            if (axis.sqrMagnitude < 1e-10f) return Slerp(a, b, w);

            var from = (a * axis).normalized;
            var to   = (b * axis).normalized;
            float gap = Vector3.Angle(from, to);
            var perp = Vector3.Cross(from, to);
            if (perp.sqrMagnitude < 1e-12f) perp = Perpendicular(from);
            var toward = AxisAngle(perp, gap) * a;
            // `toward` already points the axis like b does, so delta is a pure twist about `to`,
            // and its angle is read from its projection onto `to`.
            var delta  = Norm(b * Inv(toward));
            float spin = 2f * Mathf.Atan2(delta.x * to.x + delta.y * to.y + delta.z * to.z, delta.w)
                       * Mathf.Rad2Deg;
            // Wrapped to -180..180 so the twist takes the shorter way.
            if (spin > 180f) spin -= 360f;
            else if (spin < -180f) spin += 360f;
            var swing = AxisAngle(perp, gap * w);
            var mid = Norm(AxisAngle(swing * from, spin * w) * swing * a);
            return mid;
        }

        /// <summary>
        /// Undoes Frame. If the bone still holds exactly what was written, the earlier rotation
        /// comes back. If anything else changed it since, that change is kept. Wrote is cleared
        /// either way, so a second call returns `now` unchanged.
        /// </summary>
        internal static Quaternion Restore(Quaternion now, ref BoneState st)
        {
            if (!st.Wrote) return now;
            st.Wrote = false;
            if (!Untouched(now, st.Written)) return now;
            return st.Before;
        }

        /// <summary>
        /// Component-wise match within 2e-6, so q and -q count as different here, unlike Same.
        /// </summary>
        internal static bool Untouched(Quaternion now, Quaternion set) =>
            Mathf.Abs(now.x - set.x) < 2e-6f && Mathf.Abs(now.y - set.y) < 2e-6f &&
            Mathf.Abs(now.z - set.z) < 2e-6f && Mathf.Abs(now.w - set.w) < 2e-6f;

        /// <summary>
        /// Sign-blind: q and -q count as the same rotation.
        /// </summary>
        internal static bool Same(Quaternion a, Quaternion b) =>
            Mathf.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.9999995f;

        internal static Quaternion Norm(Quaternion q)
        {
            float s = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return s < 1e-12f ? new Quaternion(0f, 0f, 0f, 1f)
                              : new Quaternion(q.x / s, q.y / s, q.z / s, q.w / s);
        }

        /// <summary>
        /// Conjugate divided by the squared norm, which inverts even non-unit quaternions. A
        /// near-zero input gives identity.
        /// </summary>
        internal static Quaternion Inv(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1e-12f ? new Quaternion(0f, 0f, 0f, 1f)
                              : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        /// <summary>
        /// Angle in degrees. A zero axis gives identity.
        /// </summary>
        internal static Quaternion AxisAngle(Vector3 axis, float deg)
        {
            float m = axis.magnitude;
            if (m < 1e-12f) return new Quaternion(0f, 0f, 0f, 1f);
            axis /= m;
            float h = deg * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(h));
        }

        internal static Vector3 Perpendicular(Vector3 v)
        {
            // Crosses with up unless v is near vertical (|y| ≥ 0.9), and uses right in that case.
            // A zero v gives forward.
            var p = Vector3.Cross(v, Mathf.Abs(v.y) < 0.9f ? Vector3.up : Vector3.right);
            return p.sqrMagnitude < 1e-12f ? Vector3.forward : p.normalized;
        }

        /// <summary>
        /// Shortest-arc rotation built as (cross, 1+dot) normalized, which halves the angle
        /// correctly. Nearly equal directions give identity, and opposite ones turn 180° about a
        /// perpendicular.
        /// </summary>
        internal static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            if (from.sqrMagnitude < 1e-12f || to.sqrMagnitude < 1e-12f)
                return new Quaternion(0f, 0f, 0f, 1f);
            var f = from.normalized; var t = to.normalized;
            float d = Vector3.Dot(f, t);
            if (d > 0.9999999f) return new Quaternion(0f, 0f, 0f, 1f);
            if (d < -0.999999f) return AxisAngle(Perpendicular(f), 180f);
            var c = Vector3.Cross(f, t);
            return Norm(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        internal static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            if (t <= 0f) return a;
            float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            // b is negated when needed so the path goes the short way round.
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (t >= 1f) return Norm(b);
            float wa, wb;
            // Near-parallel inputs use linear weights to avoid dividing by a tiny sine.
            if (d > 0.9995f) { wa = 1f - t; wb = t; }
            else
            {
                float th = Mathf.Acos(Mathf.Clamp(d, -1f, 1f));
                float sn = Mathf.Sin(th);
                wa = Mathf.Sin((1f - t) * th) / sn;
                wb = Mathf.Sin(t * th) / sn;
            }
            return Norm(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb,
                                       a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        /// <summary>
        /// Angle in degrees, from 0 to 180, of the rotation from a to b. The absolute value of w
        /// ignores quaternion sign. Example: a 90° turn has w = cos 45° and vector length sin 45°,
        /// which gives 90.
        /// </summary>
        internal static float AngleBetween(Quaternion a, Quaternion b)
        {
            var d = Norm(Inv(Norm(a)) * Norm(b));
            float s = Mathf.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
            return 2f * Mathf.Atan2(s, Mathf.Abs(d.w)) * Mathf.Rad2Deg;
        }
    }
}
