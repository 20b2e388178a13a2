using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>Where a creature's handle is, read off its body.</summary>
    internal static class HandleSpots
    {
        internal sealed class Spot
        {
            public Transform SeatBone;
            public Transform GripBone;
            public Vector3 SeatLocal;
            public Vector3 GripLocal;
            public Vector3 SeatRoot;
            public Quaternion GripRot;
            public float HalfWidth;
            public float GripHeight;
            public string Pose;
            public char Kind;
            public bool FromBones;
            /// <summary>Whether this is a whole-body fit the mod measured.</summary>
            public bool Metric;
            /// <summary>Where the measurement read the neck, if it did:
            /// the creature's local position, the direction up it, and how far
            /// along it the head is.</summary>
            public Vector3 NeckBase, NeckUp;
            public float NeckOut;
            public string NeckHow = "";
            public string Measured = "";
            public string Report = "";
        }

        internal sealed class Row
        {
            public char Kind;
            public string Pose;
            public float HalfWidth, GripHeight;
            public string SeatBone, GripBone;
            public Vector3 SeatLocal, SeatRoot, GripLocal;
            public Quaternion GripRot;
        }

        internal static readonly Regex Moving = BodyFit.Moving;

        static Dictionary<string, Dictionary<HandleSpot, Row>> s_table;
        static Dictionary<string, string> s_alias;

        // The saved bone and placement for each creature, listed by the prefab
        // it spawns; every variant of it shares that spot.
        //
        // These are the points to try first, ahead of the whole-body fit and
        // the bone search, and a creature may have any number of spots, one per
        // place it can be asked for.

        /// <summary>The saved riding spots, read from the mod's own file.</summary>
        internal static Dictionary<string, Dictionary<HandleSpot, Row>> Table
        {
            get
            {
                // Load always sets both dictionaries before anything can fail, so a missing or
                // broken file leaves an empty table and is never read again.
                if (s_table == null) Load();
                return s_table;
            }
        }

        /// <summary>Reads the riding spot file the tool wrote.</summary>
        internal static void Load()
        {
            s_table = new Dictionary<string, Dictionary<HandleSpot, Row>>(StringComparer.OrdinalIgnoreCase);
            s_alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("PackBeasts.handles.txt");
                if (stream == null)
                {
                    PackBeastsPlugin.Log.LogWarning("Riding handle table missing; creatures use the simple fit.");
                    return;
                }
                using StreamReader reader = new StreamReader(stream);
                Parse(reader.ReadToEnd(), s_table, s_alias);
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Reading the riding handle table failed: " + e.Message);
            }
        }

        /// <summary>One spot per line, fourteen fields split by '|': prefab | where | kind | pose | half width | seat bone | seat x,y,z on it | unused | seat x,y,z on the root | grip bone | grip x,y,z | rotation x,y,z,w | unused | height. A line "=name|prefab" lends a prefab's spots to another name.</summary>
        internal static void Parse(string text, Dictionary<string, Dictionary<HandleSpot, Row>> table, Dictionary<string, string> alias)
        {
            foreach (string line in text.Split('\n'))
            {
                // A line that fails to parse, for example a bad number or a short x,y,z, is
                // dropped alone, and the rest of the file still loads.
                try { ParseLine(line.Trim(), table, alias); }
                catch (Exception) { }
            }
        }

        static void ParseLine(string line, Dictionary<string, Dictionary<HandleSpot, Row>> table, Dictionary<string, string> alias)
        {
            if (line.Length == 0 || line[0] == '#') return;
            string[] p = line.Split('|');
            // An alias line needs exactly two fields; the name is taken from after the '='. Later
            // lines overwrite earlier ones with the same name.
            if (line[0] == '=') { if (p.Length == 2) alias[p[0].Substring(1)] = p[1]; return; }
            // Any other line must have exactly fourteen fields and a spot name HandleSpot knows,
            // ignoring case; otherwise it is dropped.
            if (p.Length != 14 || !Enum.TryParse(p[1], true, out HandleSpot at)) return;

            // An empty kind field becomes 's'. Pose letter L maps to attach_lox and M to
            // attach_moose; anything else maps to attach_asksvin.
            Row row = new Row
            {
                Kind = p[2].Length > 0 ? p[2][0] : 's',
                Pose = p[3] == "L" ? "attach_lox" : p[3] == "M" ? "attach_moose" : "attach_asksvin",
                HalfWidth = Num(p[4]),
                SeatBone = p[5],
                SeatLocal = Vec(p[6]),
                SeatRoot = Vec(p[8]),
                GripBone = p[9],
                GripLocal = Vec(p[10]),
                GripRot = Quat(p[11]),
                GripHeight = Num(p[13])
            };
            if (!table.TryGetValue(p[0], out var spots)) table[p[0]] = spots = new Dictionary<HandleSpot, Row>();
            spots[at] = row;
        }

        /// <summary>
        /// Invariant culture, so the file reads the same on machines that write decimals with a
        /// comma.
        /// </summary>
        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static Vector3 Vec(string s) { string[] p = s.Split(','); return new Vector3(Num(p[0]), Num(p[1]), Num(p[2])); }
        static Quaternion Quat(string s) { string[] p = s.Split(','); return new Quaternion(Num(p[0]), Num(p[1]), Num(p[2]), Num(p[3])); }

        /// <summary>The spots a prefab's name brings with it, by its stem, then whatever stems it was written as.</summary>
        internal static Dictionary<HandleSpot, Row> RowsFor(string prefab)
        {
            Dictionary<string, Dictionary<HandleSpot, Row>> table = Table;
            if (string.IsNullOrEmpty(prefab)) return null;
            // Tries the full name, then drops one "_suffix" at a time. For example, "Boar_Tame_2"
            // tries "Boar_Tame_2", then "Boar_Tame", then "Boar". At each stem an alias is checked
            // before cutting further.
            for (string stem = prefab; stem.Length > 0;)
            {
                if (table.TryGetValue(stem, out Dictionary<HandleSpot, Row> spots)) return spots;
                if (s_alias.TryGetValue(stem, out string other) && table.TryGetValue(other, out spots)) return spots;
                int cut = stem.LastIndexOf('_');
                // A name with no '_' past its first character stops here, so the stem never
                // becomes empty.
                if (cut <= 0) break;
                stem = stem.Substring(0, cut);
            }
            return null;
        }

        /// <summary>A creature's handle, asked for.</summary>
        internal static Spot Find(string prefab, Transform root, HandleSpot want, out string how)
        {
            Dictionary<HandleSpot, Row> spots = RowsFor(prefab);
            // A creature with saved spots but none for the place asked for falls back to its Back
            // spot.
            if (spots != null && (spots.TryGetValue(want, out Row row) || spots.TryGetValue(HandleSpot.Back, out row)))
            {
                Transform seat = root.Find(row.SeatBone);
                Transform grip = root.Find(row.GripBone);
                // Both saved bones must exist under this root; if either is missing, the saved row
                // is ignored and the creature is measured instead.
                if (seat != null && grip != null)
                {
                    how = "fitted to its body";
                    return new Spot
                    {
                        Kind = row.Kind,
                        Pose = row.Pose,
                        HalfWidth = row.HalfWidth,
                        SeatBone = seat,
                        SeatLocal = row.SeatLocal,
                        SeatRoot = row.SeatRoot,
                        GripBone = grip,
                        GripLocal = row.GripLocal,
                        GripRot = row.GripRot,
                        GripHeight = row.GripHeight
                    };
                }
            }

            // Nothing saved: the whole-body fit when it is switched on, the
            // simple read otherwise.
            how = "fitted from its bones";
            // WholeBody may not be set up yet; until it is, the simple read is used.
            Spot fresh = RidingHandles.WholeBody != null && RidingHandles.WholeBody.Value ? GuessBody(prefab, root, want) : Guess(root, want);
            if (fresh != null) fresh.FromBones = true;
            return fresh;
        }

        /// <summary>Whether a bone's name marks it as a head.</summary>
        internal static bool IsHead(Transform t) => t != null && HeadName.IsMatch(t.name);

        /// <summary>Reads where the seat and the held piece belong, from the bones set lengthwise along the body. <paramref name="skinRead"/> is the creature's shape when the caller has worked it out once.</summary>
        internal static Spot Guess(Transform root, HandleSpot want, List<Vector3> skinRead = null)
        {
            // The creature's own bones: no renderer, no collider, and nothing
            // the mod put on it.
            List<Transform> parts = new List<Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t != root && !IsOurs(t, root) && t.GetComponent<Renderer>() == null && t.GetComponent<Collider>() == null)
                    parts.Add(t);
            Func<Transform, Vector3> Local = t => root.InverseTransformPoint(t.position);

            // The shallowest head-named bone wins, and the highest among equals, so a head bone
            // nested under another head is passed over.
            Transform head = parts.Where(b => HeadName.IsMatch(b.name))
                .OrderBy(Depth).ThenByDescending(b => Local(b).y).FirstOrDefault();

            CapsuleCollider cap = root.GetComponent<CapsuleCollider>();
            float capR = cap != null ? cap.radius : 0.5f;
            Vector3 capC = cap != null ? cap.center : new Vector3(0, 0.5f, 0);
            // Counts as lengthwise only when the capsule stands along y and is longer than 2.2
            // radii. For example, radius 0.5 needs a height over 1.1.
            bool longways = cap != null && cap.direction == 1 && cap.height > 2.2f * capR;
            // The top of the collider. An upright capsule shorter than its diameter is a sphere,
            // so its half height is at least the radius. Without a collider, 1 is assumed.
            float back = cap == null ? 1f : cap.direction == 1
                ? capC.y + Mathf.Max(cap.height * 0.5f, capR)
                : capC.y + capR;

            Spot plan = new Spot
            {
                HalfWidth = capR * 0.8f,
                GripHeight = 0.15f,
                Kind = 's'
            };
            // A creature is judged from its mesh when that could be read, its
            // bones only when it could not.
            List<Vector3> skin = skinRead ?? BodyPoints(root);
            plan.Measured = skin.Count > 0 ? "its mesh" : "its bones";

            // A skeleton that runs lengthwise along the body finds the neck
            // and the spine from that chain, then measures the seat off the
            // creature's own shape. The allowed height range is in the same
            // terms that read it, and anything outside it is not worth using.
            float lo, hi;
            List<Transform> extra;
            Vector3 seat;
            if (head == null)
            {
                // With no head found, the seat sits on the collider's top at its lengthwise
                // centre, and every non-moving, non-container bone may carry it.
                seat = new Vector3(0, back, capC.z);
                extra = parts.Where(b => !Moving.IsMatch(b.name) && !Container.IsMatch(b.name)).ToList();
                lo = float.MinValue;
                hi = float.MaxValue;
            }
            else
            {
                List<Transform> chain = new List<Transform>();
                for (Transform p = head.parent; p != null && p != root; p = p.parent) chain.Insert(0, p);
                chain = chain.Where(t => !Container.IsMatch(t.name)).ToList();
                float roof = Local(head).y;
                // Hips are the first chain bone above a fifth of the head's height, with that
                // height taken as at least 0.3. For example, a head at y 1.0 needs y over 0.2, and
                // a head at 0.2 needs over 0.06.
                Transform hips = chain.FirstOrDefault(t => Local(t).y > 0.2f * Mathf.Max(roof, 0.3f))
                    ?? (chain.Count > 0 ? chain[0] : head);
                // Past the hips and down the chain: the spine runs from the
                // hips to the neck.
                List<Transform> spine = chain.SkipWhile(t => t != hips).Skip(1).ToList();
                int up = spine.FindIndex(b => b.name.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0);
                // The neck's base is the bone just before the first "neck" bone. With no neck
                // bone, it is the last spine bone, or the hips when the spine is empty.
                Transform neckBase = up > 0 ? spine[up - 1] : up == 0 ? hips
                    : spine.Count > 0 ? spine[spine.Count - 1] : hips;
                Vector3 hipsPos = Local(hips), neckPos = Local(neckBase), headPos = Local(head);
                // Upright when the back rises more than it runs lengthwise from hips to neck.
                bool upright = neckPos.y - hipsPos.y > Mathf.Abs(neckPos.z - hipsPos.z);
                // A head at y 1.6 gives 1; the scale never falls below 0.3, so small creatures
                // keep usable offsets.
                float scale = Mathf.Max(0.3f, headPos.y / 1.6f);
                extra = new List<Transform>(spine) { hips, head };

                if (want == HandleSpot.Head)
                {
                    // A seat on the head sits just above it.
                    seat = new Vector3(0, headPos.y + 0.12f * scale, headPos.z);
                    extra = new List<Transform> { head };
                    plan.Kind = 'h';
                    lo = headPos.y - 0.1f;
                    hi = headPos.y + 0.6f * scale + 0.2f;
                }
                else if (upright)
                {
                    // An upright body: the seat sits just above and behind
                    // the neck's base.
                    seat = new Vector3(0, neckPos.y + 0.08f * scale,
                        neckPos.z - 0.12f * scale);
                    plan.Kind = 'u';
                    lo = float.MinValue;
                    hi = float.MaxValue;
                }
                else
                {
                    // Shoulders sit 85% of the way from the hips to the neck; any other spot sits
                    // halfway.
                    float lie = Mathf.Lerp(hipsPos.z, neckPos.z, want == HandleSpot.Shoulders ? 0.85f : 0.5f);
                    float height = Mathf.Lerp(hipsPos.y, neckPos.y, 0.5f);
                    seat = new Vector3(0,
                        longways ? height + 0.12f * scale : Mathf.Max(back, height + 0.1f * scale),
                        lie);
                    lo = height - 0.05f;
                    hi = height + 0.6f * scale + 0.2f;
                }
            }

            // The body's own silhouette decides the ride: how high its surface
            // is where it has to take the joint, and how wide it is about that
            // point. Where that surface is out of reach of the plan above, the
            // plan stands.
            if (plan.Kind != 'u' && skin.Count > 0)
            {
                float over = Surface(skin, seat.z, 0.1f, 0.12f);
                // The skin height is taken only inside the plan's range and clearly above the
                // ground; otherwise the bone estimate stands and the source is recorded as bones.
                if (!float.IsNaN(over) && over >= lo && over <= hi && over > 0.05f)
                {
                    seat.y = over;
                    float wide = HalfWidthAt(skin, seat.z, over);
                    // Never narrower than 0.12 half width, so a thin slice of skin cannot squeeze
                    // the pose.
                    if (!float.IsNaN(wide)) plan.HalfWidth = Mathf.Max(0.12f, wide);
                }
                else plan.Measured = "its bones";
            }

            Transform hub = extra.Where(b => b != null)
                .OrderBy(b => (Local(b) - seat).sqrMagnitude).FirstOrDefault() ?? root;
            plan.SeatBone = hub; plan.SeatRoot = seat;
            plan.SeatLocal = hub.InverseTransformPoint(root.TransformPoint(seat));
            // Upright bodies always take attach_lox. Otherwise a half width of 0.95 or more takes
            // attach_lox, 0.5 or more takes attach_moose, and anything narrower takes
            // attach_asksvin.
            plan.Pose = plan.Kind == 'u' ? "attach_lox"
                : plan.HalfWidth >= 0.95f ? "attach_lox"
                : plan.HalfWidth >= 0.5f ? "attach_moose" : "attach_asksvin";

            // A seat the body cannot settle the rider on takes the largest
            // pose, whose feet sit lowest under its body.
            float under = seat.y + 0.17f - RidingHandle.PoseBody(plan.Pose).y + RidingHandle.PoseFeet(plan.Pose);
            if (under < 0.05f) plan.Pose = "attach_lox";
            plan.GripBone = hub;

            // The first hold is just past the seat along the line the body
            // runs; its height is read off the creature's own surface where
            // that exists, otherwise the run keeps the seat's height.
            Vector3 grip = seat + new Vector3(0, 0, plan.Kind == 'u' ? 0.05f : 0.25f);
            if (plan.Kind != 'u' && skin.Count > 0)
            {
                float on = Surface(skin, grip.z, 0.08f, 0.08f);
                // The surface height is kept only between 0.3 below and 0.4 above the seat, so a
                // stray vertex cannot swing the grip.
                if (!float.IsNaN(on) && on > seat.y - 0.3f && on < seat.y + 0.4f) grip.y = on;
            }
            plan.GripLocal = hub.InverseTransformPoint(root.TransformPoint(grip));
            // Stores the root's orientation relative to the hub, so the grip turns with the hub
            // bone.
            plan.GripRot = Quaternion.Inverse(hub.rotation) * root.rotation;
            return plan;
        }

        #region the fit, shared with unity_fit

        /// <summary>Measures the creature's whole body for a spot.</summary>
        internal static Spot GuessBody(string prefab, Transform root, HandleSpot want)
        {
            // Everything the prefab is made of but the mod's own pieces, each
            // with its place in the list.
            List<Transform> walk = new List<Transform>();
            Dictionary<Transform, int> index = new Dictionary<Transform, int>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root || IsOurs(t, root)) continue;
                index[t] = walk.Count;
                walk.Add(t);
            }

            // Only the x scale is read, as a magnitude; a near-zero scale is treated as 1.
            float scale = Mathf.Abs(root.lossyScale.x) > 1e-6f ? Mathf.Abs(root.lossyScale.x) : 1f;
            FitInput input = new FitInput { Metres = scale };

            // The shapes: the enabled meshes, each one's bounds as eight
            // corners carried into the root's space, and the bones the skins
            // use.
            HashSet<Transform> skins = new HashSet<Transform>();
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            // Inactive renderers are left out of the shape, though the bone walk above includes
            // inactive children.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled || IsOurs(r.transform, root)) continue;
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                if (r is SkinnedMeshRenderer sr && sr.bones != null)
                    foreach (Transform b in sr.bones) if (b != null) skins.Add(b);
                Bounds b2 = r.bounds;
                // The three low bits of i pick the sign on each axis, so 0 to 7 cover all eight
                // corners. For example, 5 gives (+,-,+).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 world = b2.center + Vector3.Scale(b2.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = root.InverseTransformPoint(world);
                    lo = Vector3.Min(lo, local); hi = Vector3.Max(hi, local);
                    input.HasBounds = true;
                }
            }
            if (input.HasBounds) { input.BoundsMin = lo; input.BoundsMax = hi; }

            foreach (Transform t in walk)
                input.Bones.Add(new FitBone
                {
                    Name = t.name,
                    Parent = t.parent != null && index.TryGetValue(t.parent, out int p) ? p : -1,
                    Pos = root.InverseTransformPoint(t.position),
                    IsBone = t.GetComponent<Renderer>() == null && t.GetComponent<Collider>() == null,
                    Skin = skins.Contains(t)
                });

            CapsuleCollider cap = root.GetComponent<CapsuleCollider>();
            if (cap != null)
            {
                input.HasCapsule = true;
                input.CapDir = cap.direction; input.CapCenter = cap.center;
                input.CapRadius = cap.radius; input.CapHeight = cap.height;
            }
            input.Skin = BodyPoints(root);

            FitResult f = BodyFit.Fit(input, (int)want);
            // A seat index outside the walk falls back to the root.
            Transform seatBone = f.SeatBone >= 0 && f.SeatBone < walk.Count ? walk[f.SeatBone] : root;

            Spot s = new Spot
            {
                Kind = f.Kind,
                Pose = f.Pose,
                HalfWidth = f.HalfWidth,
                GripHeight = f.GripHeight,
                Measured = f.Measured,
                Metric = true,
                FromBones = true,
                SeatBone = seatBone,
                GripBone = seatBone,
                SeatRoot = f.Seat
            };

            // The seat and the grip both ride the bone the fit chose for the
            // seat.
            s.SeatLocal = seatBone.InverseTransformPoint(root.TransformPoint(f.Seat));
            s.GripLocal = seatBone.InverseTransformPoint(root.TransformPoint(f.Grip));
            s.GripRot = Quaternion.Inverse(seatBone.rotation) * root.rotation;

            // The report is written once per creature and spot, for at most
            // 200 of them.
            if (s_compared.Count < 200 && s_compared.Add(prefab + "/" + want))
            {
                Spot old = null;
                // The older fit runs only for the report, so its failure is logged and never stops
                // this fit.
                try { old = Guess(root, want, input.Skin); } catch (Exception e) { PackBeastsPlugin.Log.LogDebug("The 1.6.5 fit failed for comparison: " + e.Message); }
                s.Report = Describe(prefab, want, f, input, walk, scale, s, old);
            }
            return s;
        }

        static string Name(List<Transform> parts, int i) => i >= 0 && i < parts.Count && parts[i] != null ? parts[i].name : "-";

        /// <summary>One line on a fit, from its result and what it kept from the creature's build.</summary>
        internal static string Describe(string prefab, HandleSpot want, FitResult fit, FitInput input, List<Transform> parts, float scale, Spot s, Spot old)
        {
            Vector3 seat = fit.Seat;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"Riding handle on {prefab}: {want}, whole body fit: seat on {s.SeatBone.name}, " +
                      $"{seat.y:0.00} up ({seat.y * scale:0.00} m above its feet), " +
                      $"{seat.z:0.00} along ({Mathf.Abs(seat.z * scale):0.00} m {(seat.z >= 0 ? "ahead of" : "behind")} its centre point), " +
                      $"back {fit.HalfWidth * 2:0.00} wide ({fit.HalfWidth * 2 * scale:0.00} m), {fit.Pose}");
            if (fit.Kind == 's' && fit.Head >= 0)
            {
                sb.Append($"; its back runs from {Name(parts, fit.Hips)} to {Name(parts, fit.NeckBase)}");
                if (fit.HipsMoved) sb.Append(
                    $" (its hind limbs grow from {Name(parts, fit.Hips)}, {(BodyFit.PosOf(input, fit.OldHips).z - BodyFit.PosOf(input, fit.Hips).z) * scale:0.00} m behind {Name(parts, fit.OldHips)}, where the fit before started the back)");
                sb.Append($"; {fit.Girdles} limb pairs found");
                if (!float.IsNaN(fit.Spine)) sb.Append($"; the spine is {fit.Spine:0.00} up there");
            }
            sb.Append($"; height from {fit.HeightFrom}{(input.Skin.Count == 0 ? " (its shape can't be read)" : "")}");
            if (fit.Head >= 0)
            {
                float ahead = (BodyFit.PosOf(input, fit.Head).z - seat.z) * scale;
                sb.Append(ahead >= 0
                    ? $"; the seat faces the creature's forward, its head {ahead:0.00} m ahead of the seat"
                    : $"; the seat faces the creature's forward but its head is {-ahead:0.00} m BEHIND the seat");
                if (fit.Hips >= 0 && fit.NeckBase >= 0 && fit.Hips != fit.NeckBase)
                {
                    Vector3 up = (BodyFit.PosOf(input, fit.NeckBase) - BodyFit.PosOf(input, fit.Hips));
                    Vector2 flat = new Vector2(up.x, up.z);
                    if (flat.sqrMagnitude > 1e-6f)
                        sb.Append($", its back running {Mathf.Atan2(up.x, up.z) * Mathf.Rad2Deg:0} degrees off straight ahead and rising {Mathf.Atan2(up.y, flat.magnitude) * Mathf.Rad2Deg:0} degrees to the front");
                }
            }
            if (Mathf.Abs(scale - 1f) > 0.01f) sb.Append($"; drawn at {scale:0.##} times its model size, the grip at its real size");
            if (old != null)
            {
                // The two fits count as the same within 0.005 in seat position and half width,
                // with an identical bone and pose.
                bool same = old.SeatBone == s.SeatBone && (old.SeatRoot - seat).magnitude < 0.005f && old.Pose == s.Pose
                            && Mathf.Abs(old.HalfWidth - s.HalfWidth) < 0.005f;
                sb.Append(same ? "; the same as the fit before"
                    : $"; the fit before: {(old.SeatBone != null ? old.SeatBone.name : "-")}, {old.SeatRoot.y:0.00} up, {old.SeatRoot.z:0.00} along, back {old.HalfWidth * 2:0.00} wide, {old.Pose}");
            }
            return sb.Append('.').ToString();
        }

        static readonly Regex HeadName = BodyFit.HeadName;
        static readonly Regex Container = BodyFit.Container;

        /// <summary>The local positions of a creature's own mesh, or empty when the mesh cannot be read.</summary>
        internal static List<Vector3> SkinPoints(Transform root) => BodyPoints(root);

        // Which creature and spot pairs have been reported already.
        static readonly HashSet<string> s_compared = new HashSet<string>();

        /// <summary>The local positions of a creature's own mesh, or empty when the mesh cannot be read.</summary>
        static List<Vector3> BodyPoints(Transform root)
        {
            List<Vector3> r = new List<Vector3>();
            Mesh baked = null;
            try
            {
                baked = new Mesh();
                foreach (SkinnedMeshRenderer sk in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    // An unreadable mesh's vertices cannot be fetched, so it is skipped rather
                    // than allowed to throw.
                    if (sk == null || !sk.enabled || sk.sharedMesh == null || !sk.sharedMesh.isReadable) continue;
                    if (IsOurs(sk.transform, root)) continue;
                    // The same scratch mesh is reused for every renderer, so its vertices must be
                    // copied out before the next bake overwrites them.
                    sk.BakeMesh(baked, true);
                    Vector3[] v = baked.vertices;
                    // BakeMesh was asked to apply the renderer's scale already, so this matrix
                    // carries only position and rotation; adding the scale here would apply it
                    // twice.
                    Matrix4x4 toWorld = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                    // Samples roughly every n-th vertex so each mesh gives about 6000 to 12000
                    // points, never fewer than all of a small one. For example, 18000 vertices
                    // gives a step of 3 and 6000 points, and 11999 vertices gives a step of 1 and
                    // all of them.
                    int step = Math.Max(1, v.Length / 6000);
                    for (int i = 0; i < v.Length; i += step) r.Add(root.InverseTransformPoint(toWorld.MultiplyPoint3x4(v[i])));
                }
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Reading a creature's shape failed: " + e.Message); r.Clear(); }
            finally { if (baked != null) UnityEngine.Object.Destroy(baked); }
            return r;
        }

        /// <summary>The highest skin above a plane through the seat, among the vertices under the seat's fore and aft, or NaN when it has none.</summary>
        internal static float Surface(List<Vector3> skin, float z, float halfWide, float halfLong)
        {
            float best = float.NaN;
            // Only vertices within halfWide of the centreline and halfLong of z count.
            foreach (Vector3 v in skin) if (Mathf.Abs(v.x) <= halfWide && Mathf.Abs(v.z - z) <= halfLong && (float.IsNaN(best) || v.y > best)) best = v.y;
            return best;
        }

        /// <summary>How far out the skin reaches at a lengthwise plane and a height, or NaN.</summary>
        internal static float HalfWidthAt(List<Vector3> skin, float z, float top)
        {
            float best = float.NaN;
            // Looks 0.15 either way along the body and in a band 0.35 below top.
            foreach (Vector3 v in skin) if (Mathf.Abs(v.z - z) <= 0.15f && v.y <= top && v.y >= top - 0.35f && (float.IsNaN(best) || Mathf.Abs(v.x) > best)) best = Mathf.Abs(v.x);
            return best;
        }

        // The mod's own pieces on a creature, named anwo_ or carrying the bags
        // it wears, belong to no bone a fit may use.
        static bool IsOurs(Transform t, Transform root)
        {
            while (t != null && t != root)
            {
                // Checks every ancestor up to the root, so anything under a mod piece is excluded
                // too.
                if (t.name.StartsWith("anwo_", StringComparison.Ordinal) || t.GetComponent<BagLook>() != null) return true;
                t = t.parent;
            }
            return false;
        }

        static int Depth(Transform t) { int d = 0; while (t != null) { d++; t = t.parent; } return d; }
        #endregion
    }
}
