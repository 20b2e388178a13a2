using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>The saddlebags of one animal: a ZDO flag that says whether bags are attached, an owner-side check
    /// once a second that keeps the flag in line with the bags' contents and the saddle, and the bags look, built
    /// to fit the saddle and hung on the bone that carries it.</summary>
    public class BagsState : MonoBehaviour
    {
        internal const string KeyBags = "sylero_pb_bags";
        internal const string RpcSetBags = "sylero_pb_setbags";

        static readonly List<BagsState> All = new();
        static readonly HashSet<string> s_logged = new();
        /// <summary>
        /// The text of the last skinned-mesh reading, kept for the log line in Build.
        /// </summary>
        static string s_measure = "";
        static Mesh s_bakeMesh;

        ZNetView m_nview;
        Container m_container;
        float m_next;
        GameObject m_visual;
        readonly List<GameObject> m_parts = new();
        bool m_visualFailed;
        FollowCheck m_follow;

        sealed class FollowCheck
        {
            public SkinnedMeshRenderer Saddle;
            public bool FullMatrix;
            public int[] Index;
            public Vector3[] Start;
            public Transform[] Bones;
            public Matrix4x4[] BoneStart;
            public GameObject Frame;
            public Transform Bone;
            public Matrix4x4 FrameStart;
            public int Tries;
            public int Informative;
        }

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_container = GetComponent<Container>();
            // Without a ZDO nothing can be stored, so the component turns itself off and stays out
            // of the All list.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }
            m_nview.Register<bool>(RpcSetBags, RPC_SetBags);
            // A random start between 0.5 and 1.5 s spreads the first checks of many animals over
            // different frames.
            m_next = Time.time + UnityEngine.Random.Range(0.5f, 1.5f);
            All.Add(this);
        }

        void OnDestroy() => All.Remove(this);

        internal bool Attached => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyBags);

        internal int ItemCount => m_container != null ? (m_container.GetInventory()?.NrOfItems() ?? 0) : 0;

        /// <summary>Whether the animal counts as carrying bags: bags are not needed at all, bags are attached, or
        /// items are still left in them.</summary>
        internal bool HasBags => !PackBeastsPlugin.NeedBagItem.Value || Attached || ItemCount > 0;

        internal bool IsOwner => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

        internal void RefreshSoon() => m_next = 0f;

        internal void RequestSet(bool on)
        {
            if (m_nview != null && m_nview.IsValid())
                m_nview.InvokeRPC(RpcSetBags, on);
        }

        void RPC_SetBags(long sender, bool on)
        {
            try
            {
                // Only the owner writes the flag; the RPC is sent to the owner, and other clients
                // see the change through the ZDO.
                if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
                ZDO zdo = m_nview.GetZDO();
                if (on)
                {
                    // Set only on a change, so the ZDO is not written needlessly.
                    if (!zdo.GetBool(KeyBags)) zdo.Set(KeyBags, true);
                }
                else if (zdo.GetBool(KeyBags) && ItemCount == 0)
                {
                    // Only empty bags come off; they are dropped as an item.
                    zdo.Set(KeyBags, false);
                    DropBagItem();
                }
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Saddlebags change failed: " + e.Message); }
        }

        /// <summary>Drop the bags item beside the animal with a small push, and clear the flag.</summary>
        internal void DropBagItem()
        {
            GameObject drop = PackBeastsPlugin.BagItem;
            if (drop == null) return;
            // 1.2 m up and 1.2 m to the animal's right, so the dropped item does not appear inside
            // its body.
            Vector3 at = transform.position + Vector3.up * 1.2f + transform.right * 1.2f;
            Rigidbody body = UnityEngine.Object.Instantiate(drop, at, Quaternion.identity).GetComponent<Rigidbody>();
            if (body != null) body.AddForce((transform.right + Vector3.up) * 2f, ForceMode.VelocityChange);
            // The flag is cleared here too, so every path that drops the item also clears it.
            if (m_nview != null && m_nview.IsValid())
                m_nview.GetZDO().Set(KeyBags, false);
        }

        void Update()
        {
            if (Time.time < m_next) return;
            m_next = Time.time + 1f;
            try
            {
                if (m_nview == null || !m_nview.IsValid()) return;
                // An animal with items but no flag gets the flag back, so bags holding items are
                // never lost when the setting is turned on.
                if (PackBeastsPlugin.NeedBagItem.Value && m_nview.IsOwner() && !Attached && ItemCount > 0)
                {
                    m_nview.GetZDO().Set(KeyBags, true);
                    PackBeastsPlugin.Log.LogInfo(
                        Utils.GetPrefabName(gameObject) + " already had items in its saddlebags, so it keeps them.");
                }
                if (PackBeastsPlugin.NeedBagItem.Value && PackBeastsPlugin.RequireSaddle.Value
                    && m_nview.IsOwner() && Attached && ItemCount == 0)
                {
                    // Empty bags on a living animal that can be saddled but has no saddle on come off.
                    Tameable t = GetComponent<Tameable>();
                    Character animal = GetComponent<Character>();
                    // Only animals that can take a saddle lose their bags this way. A dead animal
                    // keeps them, so its bags do not fall off.
                    if (RidingHandles.RealSaddle(t) != null && animal != null && !animal.IsDead()
                        && !PackBeastsPlugin.HaveSaddle(t))
                    {
                        DropBagItem();
                        PackBeastsPlugin.Log.LogInfo(
                            Utils.GetPrefabName(gameObject) + " has no saddle; its empty saddlebags fell off.");
                    }
                }
                UpdateVisual();
                CheckFollow();
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Saddlebags update failed: " + e.Message); }
        }

        /// <summary>Drop the bags look on every animal that has one, so it is rebuilt at the next check.</summary>
        internal static void RebuildAll()
        {
            s_logged.Clear();
            foreach (BagsState b in All)
            {
                if (b == null) continue;
                b.DestroyVisual();
                b.m_visualFailed = false;
                // A zero deadline makes each Update rebuild the look on its next frame.
                b.m_next = 0f;
            }
        }

        void DestroyVisual()
        {
            // Any follow check is stopped first, as it holds the frame that is about to be
            // destroyed.
            m_follow = null;
            foreach (GameObject part in m_parts)
                if (part != null) UnityEngine.Object.Destroy(part);
            m_parts.Clear();
            if (m_visual != null) UnityEngine.Object.Destroy(m_visual);
            m_visual = null;
        }

        // ----------------------------------------------------------------- the bags look

        void UpdateVisual()
        {
            Sadle saddle = RidingHandles.RealSaddle(GetComponent<Tameable>());
            if (saddle == null) return;
            Character character = GetComponent<Character>();
            bool wanted = PackBeastsPlugin.ShowBags.Value && character != null && character.IsTamed() && HasBags;

            // A failed build is not tried again until RebuildAll clears m_visualFailed, so a
            // saddle that cannot be measured is not read every second.
            if (wanted && m_visual == null && !m_visualFailed && saddle.gameObject.activeInHierarchy)
            {
                try { m_visual = Build(saddle, character); }
                catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Saddlebag look failed on " + name + ": " + e.Message); }
                if (m_visual == null) m_visualFailed = true;
            }

            // The bags are hidden with an inactive saddle, and shown again once it is active,
            // without a rebuild.
            bool show = wanted && saddle.gameObject.activeInHierarchy;
            if (m_visual != null && m_visual.activeSelf != show) m_visual.SetActive(show);
            foreach (GameObject part in m_parts)          // the frame hung on a bone is shown and hidden with the look
                if (part != null && part.activeSelf != show) part.SetActive(show);
        }

        /// <summary>Build the bags look for this animal: measure the saddle and the body beside it, shape two bags
        /// to fit, and hang them on the bone that carries the saddle. Null when the saddle has nothing to measure.</summary>
        GameObject Build(Sadle saddle, Character character)
        {
            // Measurements are taken in the animal's own space: its position and rotation, but not its scale.
            Matrix4x4 normalise = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;  // world -> animal space

            List<Vector3> body = new List<Vector3>();
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;   // whole measured saddle
            int measured = 0;
            Material skin = null;
            List<Transform> bones = new List<Transform>();

            // Only the renderers that can be seen, and none that belong to this mod: the bags look is parented to the
            // saddle, so reading any of its renderers would make a second look grow from the first.
            List<Renderer> visible = new List<Renderer>();
            foreach (Renderer renderer in saddle.GetComponentsInChildren<Renderer>())
                if (renderer != null && renderer.enabled
                    && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    && renderer.GetComponentInParent<BagLook>() == null)
                    visible.Add(renderer);

            // Reins, bridles and stirrups are left out of the measure, unless nothing else is there.
            int tackLeft = 0;
            // Tack is removed only if something else is left; a saddle made only of tack is
            // measured whole. RemoveAll returns how many renderers were left out, which goes into
            // the log.
            if (visible.Any(r => !IsTack(r.name))) tackLeft = visible.RemoveAll(r => IsTack(r.name));

            foreach (Renderer renderer in visible)
            {
                // The first visible renderer's material sets the look of the bags.
                if (skin == null) skin = renderer.sharedMaterial;

                bool[] keep = null;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned?.bones != null)
                {
                    foreach (Transform bone in skinned.bones)
                        if (bone != null) bones.Add(bone);
                    // Vertices bound mostly to tack bones are left out as well.
                    keep = SaddleVertices(skinned, out int dropped);
                    tackLeft += dropped;
                }
                else bones.Add(renderer.transform);

                body.AddRange(SurfacePoints(renderer, keep: keep));
            }
            // Nothing to measure: Build returns null and UpdateVisual marks the look failed, so no
            // rebuild is tried until RebuildAll.
            if (body.Count == 0) return null;

            Matrix4x4 formSpace = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            foreach (Vector3 point in body)
            {
                // These bounds, in the animal's own space, only place the seat point used to pick
                // the bone. The saddle is measured again below in the bone's rest pose.
                Vector3 inForm = normalise.MultiplyPoint3x4(point);
                lo = Vector3.Min(lo, inForm);
                hi = Vector3.Max(hi, inForm);
            }

            // The bags hang from the bone nearest a point of the saddle: the middle across, a little above half
            // height, towards the back.
            Vector3 seat = new Vector3(
                (lo.x + hi.x) * 0.5f, lo.y + (hi.y - lo.y) * 0.55f, lo.z + (hi.z - lo.z) * 0.2f);
            Transform hang = SaddleBone(saddle, visible, bones, formSpace.MultiplyPoint3x4(seat), out string carrier, out bool steady);

            Matrix4x4 restPose = hang != null ? hang.localToWorldMatrix : formSpace;
            string corrected = "no pose correction";
            if (hang != null && RestPose(transform, hang, out Matrix4x4 bindPose, out corrected))
                restPose = bindPose;               // the bone as it sits in the bind pose

            // toBone moves the current world pose into the bone's rest pose, so the bags are
            // shaped as if the animal stood in its bind pose, whatever animation is playing at
            // build time.
            Matrix4x4 toBone = hang != null ? restPose * hang.worldToLocalMatrix : Matrix4x4.identity;
            Matrix4x4 fromWorld = normalise * toBone;

            // The measuring points, mapped into the bone's rest pose and kept for tying the bags to the saddle.
            List<Vector3> saddleVertices = new List<Vector3>(body.Count);
            lo = Vector3.positiveInfinity;
            hi = Vector3.negativeInfinity;
            foreach (Vector3 point in body)
            {
                Vector3 here = fromWorld.MultiplyPoint3x4(point);
                saddleVertices.Add(here);
                lo = Vector3.Min(lo, here);
                hi = Vector3.Max(hi, here);
                measured++;
            }

            // A reading far too small or too large: measure the renderer boxes instead.
            string measure = s_measure;
            // Under 0.25 m or over 8 m across is taken as a bad bake, and the boxes of the visible
            // renderers are measured instead.
            if ((hi - lo).magnitude < 0.25f || (hi - lo).magnitude > 8f)
            {
                lo = Vector3.positiveInfinity;
                hi = Vector3.negativeInfinity;
                foreach (Renderer renderer in saddle.GetComponentsInChildren<Renderer>())
                {
                    if (renderer == null || !renderer.enabled) continue;
                    if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                    if (renderer.GetComponentInParent<BagLook>() != null) continue;
                    Bounds b = renderer.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 world = b.center + Vector3.Scale(b.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        // The box corners pass through the same mapping as the points, so the two
                        // readings are in the same space.
                        Vector3 here = fromWorld.MultiplyPoint3x4(world);
                        lo = Vector3.Min(lo, here);
                        hi = Vector3.Max(hi, here);
                    }
                }
                measure += ", used the renderer boxes";
            }

            Vector3 span = hi - lo;
            Vector3 middle = (hi + lo) * 0.5f;

            PackBeastsPlugin.AnimalLook look = PackBeastsPlugin.LookFor(Utils.GetPrefabName(gameObject));
            float overall = PackBeastsPlugin.BagScale.Value * (look != null ? look.Size.Value : 1f);
            float sideOffset = PackBeastsPlugin.BagSideOffset.Value + (look != null ? look.Out.Value : 0f);
            float upOffset = PackBeastsPlugin.BagUpOffset.Value + (look != null ? look.Up.Value : 0f);
            float backOffset = PackBeastsPlugin.BagBackOffset.Value + (look != null ? look.Back.Value : 0f);
            float tiltAngle = PackBeastsPlugin.BagTilt.Value + (look != null ? look.Tilt.Value : 0f);
            float turnAngle = PackBeastsPlugin.BagTurn.Value + (look != null ? look.Turn.Value : 0f);
            float tipAngle = PackBeastsPlugin.BagTip.Value + (look != null ? look.Tip.Value : 0f);

            // The bag's size follows the saddle's length, scaled by the settings and the animal's own look.
            float depth = Mathf.Clamp(span.z * 0.36f, 0.28f, 0.5f) * overall;      // along the animal's body (its z)
            float height = depth * 0.78f;                                          // standing (its y)
            float thickness = depth * 0.36f;                                       // out from the flank (its x)

            // how far out the bags sit when there is no body to measure
            float reach = span.x * 0.5f * 0.92f + thickness * 0.5f;
            float bagTop = lo.y + span.y * 0.55f + upOffset;
            float alongFront = lo.z + depth * 0.35f - backOffset;
            List<Vector3> bodyParts = new List<Vector3>();                          // every skinned mesh of the animal
            foreach (SkinnedMeshRenderer bodySkin in GetComponentsInChildren<SkinnedMeshRenderer>())   // outside the saddle
                if (bodySkin != null && bodySkin.enabled && !bodySkin.transform.IsChildOf(saddle.transform)
                    && bodySkin.GetComponentInParent<BagLook>() == null)
                    foreach (Vector3 point in SurfacePoints(bodySkin, maxPoints: 6000))
                        bodyParts.Add(fromWorld.MultiplyPoint3x4(point));

            Vector3 bodyLo = Vector3.zero, bodyHi = Vector3.zero;
            if (bodyParts.Count > 0)
            {
                bodyLo = Vector3.positiveInfinity;
                bodyHi = Vector3.negativeInfinity;
                foreach (Vector3 point in bodyParts) { bodyLo = Vector3.Min(bodyLo, point); bodyHi = Vector3.Max(bodyHi, point); }
            }

            // How far the body comes out on each side, measured only in the box the bag will fill.
            float[] bodyAt = new float[2];
            float[] bodyAfter = new float[2];
            for (int side = 0; side < 2; side++)
                bodyAfter[side] = Flank(bodyParts, side == 0 ? -1f : 1f, middle.x,
                    bagTop - height, bagTop, alongFront - depth * 0.5f, alongFront + depth * 0.5f);
            // The larger box is twice as tall, reaches half a height above the top and is twice as
            // long.
            if (bodyAfter[0] <= 0f && bodyAfter[1] <= 0f)
                for (int side = 0; side < 2; side++)   // nothing measurable there: try a larger box
                    bodyAfter[side] = Flank(bodyParts, side == 0 ? -1f : 1f, middle.x,
                        bagTop - height * 2f, bagTop + height * 0.5f, alongFront - depth, alongFront + depth);
            // One width for both sides, so the two bags sit at the same distance.
            float commonAfter = bodyAfter[0] > 0f && bodyAfter[1] > 0f ? Mathf.Min(bodyAfter[0], bodyAfter[1])
                : Mathf.Max(bodyAfter[0], bodyAfter[1]);
            for (int side = 0; side < 2; side++)
            {
                float after = commonAfter > 0f
                    ? Mathf.Max(commonAfter + thickness * 0.45f, Mathf.Min(reach, commonAfter + thickness))
                    : reach;                                   // no body beside the saddle: use the plain reach
                bodyAt[side] = after + sideOffset;
                bodyAt[side] = Mathf.Max(bodyAt[side], thickness * 0.6f);  // never buried in the saddle
            }

            string who = Utils.GetPrefabName(gameObject);
            // Logs once per prefab name until RebuildAll clears the set.
            if (s_logged.Add(who))
                PackBeastsPlugin.Log.LogInfo(
                    $"Saddlebag look for {who}: saddle {span.x:0.00} wide, {span.y:0.00} tall, {span.z:0.00} long " +
                    $"({measured} points; {measure}); " +
                    $"body {bodyAfter[0]:0.00} / {bodyAfter[1]:0.00} m out at the bags ({bodyParts.Count} points); " +
                    $"bags {depth:0.00} x {height:0.00} x {thickness:0.00} m, " +
                    $"{bodyAt[0]:0.00} / {bodyAt[1]:0.00} m out, top {bagTop - lo.y:0.00} m above the saddle's lowest point, turned {tiltAngle:0} / {turnAngle:0} / {tipAngle:0} degrees (tilt / turn / tip); " +
                    $"hung on {(hang != null ? hang.name : "the saddle")} ({carrier}; {corrected}); " +
                    $"left out {tackLeft} reins/stirrup parts; " +
                    $"body spans x {bodyLo.x:0.00}..{bodyHi.x:0.00}, y {bodyLo.y - lo.y:0.00}..{bodyHi.y - lo.y:0.00}, z {bodyLo.z - lo.z:0.00}..{bodyHi.z - lo.z:0.00} m from the saddle's back bottom.");

            Materials set = Materials.For(skin);
            GameObject anchor = new GameObject("sylero_saddlebags");
            anchor.AddComponent<BagLook>();
            anchor.transform.SetParent(saddle.transform, false);
            GameObject frame = new GameObject("sylero_saddlebags_frame");
            frame.AddComponent<BagLook>();
            for (int side = 0; side < 2; side++)
            {
                float direction = side == 0 ? -1f : 1f;
                GameObject bag = new GameObject(direction < 0f ? "sylero_saddlebag_left" : "sylero_saddlebag_right");
                bag.AddComponent<BagLook>();

                BagParts m = BagDesign.Build(depth, height, thickness);
                // The turn and the tilt flip with the side, so the two bags mirror each other; the
                // tip is the same on both sides.
                Quaternion tilt = Quaternion.AngleAxis(direction * turnAngle, Vector3.up)
                    * Quaternion.AngleAxis(tipAngle, Vector3.right)
                    * Quaternion.AngleAxis(direction * tiltAngle, Vector3.forward);
                // Each bag hangs beside the saddle's middle, at the measured distance on its side.
                Vector3 local = new Vector3(
                    middle.x + direction * bodyAt[side], bagTop, alongFront);
                bag.transform.SetPositionAndRotation(
                    local + tilt * new Vector3(0f, -height * 0.5f, 0f), tilt);

                // Tie the bag's two hang points to the nearest saddle points above them; where neither is found,
                // the bag gets plain hangers.
                int hitched = 0;
                // Hang points 30% of the depth ahead of and behind the bag's middle.
                foreach (float offset in new[] { -depth * 0.3f, depth * 0.3f })
                {
                    Vector3 mount = new Vector3(m.HangPoint.x, m.HangPoint.y, offset);
                    // The bag's local x and z are mirrored by direction, to match the mirrored
                    // shape drawn by BagDesign.Show.
                    Vector3 from = bag.transform.TransformPoint(new Vector3(direction * mount.x, mount.y, direction * mount.z));
                    if (FindAnchor(saddleVertices, from, direction, middle.x, depth, height, out Vector3 tied))
                    {
                        Vector3 onRein = bag.transform.InverseTransformPoint(tied);
                        BagDesign.Segment(m.Dark, mount,
                            new Vector3(direction * onRein.x, onRein.y, direction * onRein.z),
                            depth * 0.09f, thickness * 0.10f, Vector3.left);
                        hitched++;
                    }
                }
                if (hitched == 0) BagDesign.Hangers(m, depth, height, thickness);

                BagDesign.Show(bag, m, direction, set);
                // The world pose is kept, so the bags stay in the rest-pose space that the frame
                // then carries.
                bag.transform.SetParent(frame.transform, true);
            }

            // The frame sits on the bone at the animal's pose relative to the bone's rest pose, so
            // the bags built in that space land beside the saddle.
            Matrix4x4 pose = restPose.inverse * formSpace;       // the animal's space relative to the bone's rest pose
            if (hang != null && pose.ValidTRS())
            {
                frame.transform.SetParent(hang, false);
                frame.transform.localPosition = pose.GetColumn(3);
                frame.transform.localRotation = pose.rotation;
                frame.transform.localScale = pose.lossyScale;
                // The frame lives on the bone, outside the anchor that Build returns, so it is
                // kept in m_parts to be shown, hidden and destroyed with the look.
                m_parts.Add(frame);                              // sits on the bone, outside the anchor
                // When the bone was only a guess, watch the saddle mesh for a while to see which bone it follows.
                if (!steady)
                    StartFollowCheck(visible, frame, hang, new Vector3[]
                    {
                        frame.transform.TransformPoint(new Vector3(middle.x - bodyAt[0], bagTop, alongFront)),
                        frame.transform.TransformPoint(new Vector3(middle.x + bodyAt[1], bagTop, alongFront))
                    }, Mathf.Max(0.4f, depth * 1.5f));
            }
            else
            {
                // Without a bone, or with a pose that is not a valid transform, the frame stays
                // under the anchor on the saddle, placed at the animal's pose.
                frame.transform.SetPositionAndRotation(transform.position, transform.rotation);
                frame.transform.SetParent(anchor.transform, true);
            }
            return anchor;
        }

        void StartFollowCheck(List<Renderer> renderers, GameObject frame, Transform bone,
            Vector3[] anchors, float radius)
        {
            m_follow = null;
            try
            {
                SkinnedMeshRenderer saddle = null;
                foreach (Renderer renderer in renderers)
                    if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null && skinned.bones != null
                        && (saddle == null || skinned.sharedMesh.vertexCount > saddle.sharedMesh.vertexCount))
                        saddle = skinned;              // the skinned saddle mesh with the most vertices
                if (saddle == null) return;

                Vector3[] vertices = Bake(saddle, out bool full, null);
                if (vertices == null || vertices.Length == 0) return;
                Matrix4x4 map = full ? saddle.transform.localToWorldMatrix
                    : Matrix4x4.TRS(saddle.transform.position, saddle.transform.rotation, Vector3.one);

                // The mesh points nearest where the bags hang: at least 24 and at most 160, the rest within the radius.
                List<KeyValuePair<float, int>> near = new List<KeyValuePair<float, int>>();
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 world = map.MultiplyPoint3x4(vertices[i]);
                    float distance = Mathf.Min((world - anchors[0]).sqrMagnitude, (world - anchors[1]).sqrMagnitude);
                    near.Add(new KeyValuePair<float, int>(distance, i));
                }
                near.Sort((a, b) => a.Key.CompareTo(b.Key));
                List<int> index = new List<int>();
                foreach (KeyValuePair<float, int> item in near)
                {
                    // Always takes the 24 nearest points, then goes on while they lie within the
                    // radius, up to 160. The radius is compared squared, as the keys are squared
                    // distances.
                    if (index.Count >= 160 || (index.Count >= 24 && item.Key > radius * radius)) break;
                    index.Add(item.Value);
                }

                // Every bone of the saddle mesh that is not a moving part of the animal, plus the bone the bags hang on.
                List<Transform> candidates = saddle.bones.Where(b => b != null && !IsMovingPart(b.name)).Distinct().ToList();
                if (bone != null && !candidates.Contains(bone)) candidates.Add(bone);
                // With a single candidate there is nothing to choose between.
                if (candidates.Count < 2) return;

                m_follow = new FollowCheck
                {
                    Saddle = saddle,
                    FullMatrix = full,
                    Index = index.ToArray(),
                    Start = index.Select(i => map.MultiplyPoint3x4(vertices[i])).ToArray(),
                    Bones = candidates.ToArray(),
                    BoneStart = candidates.Select(b => b.localToWorldMatrix).ToArray(),
                    Frame = frame,
                    Bone = bone,
                    FrameStart = frame.transform.localToWorldMatrix
                };
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Saddlebag follow check failed to start: " + e.Message); }
        }

        void CheckFollow()
        {
            FollowCheck f = m_follow;
            if (f == null) return;
            try
            {
                if (f.Saddle == null || f.Frame == null || f.Bone == null || !f.Saddle.gameObject.activeInHierarchy)
                {
                    m_follow = null;
                    return;
                }
                // Gives up after 300 checks, about five minutes at one check a second, or after
                // six checks in which the mesh moved enough to compare.
                if (++f.Tries > 300 || f.Informative >= 6)
                {
                    m_follow = null;
                    return;
                }
                Vector3[] vertices = Bake(f.Saddle, out bool full, f.FullMatrix);
                if (vertices == null) { m_follow = null; return; }
                Matrix4x4 map = f.FullMatrix ? f.Saddle.transform.localToWorldMatrix
                    : Matrix4x4.TRS(f.Saddle.transform.position, f.Saddle.transform.rotation, Vector3.one);
                Vector3[] now = new Vector3[f.Index.Length];
                for (int k = 0; k < f.Index.Length; k++)
                {
                    // A vertex index past the new bake means the saddle mesh was swapped, so the
                    // stored points no longer fit.
                    if (f.Index[k] >= vertices.Length) { m_follow = null; return; }   // the mesh changed
                    now[k] = map.MultiplyPoint3x4(vertices[f.Index[k]]);
                }

                float bindError = float.MaxValue, holdError = float.MaxValue, worst = 0f;
                int carrier = -1;
                for (int c = 0; c < f.Bones.Length; c++)
                {
                    if (f.Bones[c] == null) continue;
                    // delta is how each bone has moved since the start. Applying it to the start
                    // points predicts where they would be if they rode on that bone, and the mean
                    // squared miss is that bone's error.
                    Matrix4x4 delta = f.Bones[c].localToWorldMatrix * f.BoneStart[c].inverse;
                    float error = 0f;
                    for (int k = 0; k < now.Length; k++)
                        error += (delta.MultiplyPoint3x4(f.Start[k]) - now[k]).sqrMagnitude;
                    error /= Mathf.Max(1, now.Length);
                    if (error < bindError) { bindError = error; carrier = c; }
                    if (f.Bones[c] == f.Bone) holdError = error;
                    worst = Mathf.Max(worst, error);
                }

                // 0.0009 is a squared distance, 3 cm. While no bone misses by more, the animal has
                // barely moved and the check tells nothing, so it does not count towards the six.
                if (worst < 0.0009f) return;     // nothing moved enough to tell the bones apart
                f.Informative++;
                if (carrier < 0 || f.Bones[carrier] == f.Bone) return;   // the bags already hang on the best bone
                if (holdError < 0.0009f) return; // the bone they hang on moved with the mesh
                // The frame moves only when another bone misses by at most half the distance,
                // since errors are squared; a bind error of 1 cm² beats a hold error of 4 cm² or
                // more.
                if (bindError * 4f > holdError) return;   // move over only for a clearly better bone

                Transform newBone = f.Bones[carrier];
                // The frame keeps its starting world pose relative to the new bone's starting
                // pose, so the bags do not jump when they change bones.
                Matrix4x4 pose = f.BoneStart[carrier].inverse * f.FrameStart;
                if (!pose.ValidTRS()) { m_follow = null; return; }
                f.Frame.transform.SetParent(newBone, false);
                f.Frame.transform.localPosition = pose.GetColumn(3);
                f.Frame.transform.localRotation = pose.rotation;
                f.Frame.transform.localScale = pose.lossyScale;
                PackBeastsPlugin.Log.LogInfo(
                    $"Saddlebags on {Utils.GetPrefabName(gameObject)} moved from {f.Bone.name} to {newBone.name}, which the saddle follows " +
                    $"(off by {Mathf.Sqrt(holdError) * 100f:0} cm on {f.Bone.name}, {Mathf.Sqrt(bindError) * 100f:0} cm on {newBone.name}).");
                // After one move the check ends; the bags stay on that bone.
                m_follow = null;
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Saddlebag follow check failed: " + e.Message);
                m_follow = null;
            }
        }

        /// <summary>The saddle mesh as posed this frame. With useFull given, full takes that value; otherwise full
        /// tells whether the renderer's whole matrix (with its scale) or its position and rotation alone gives the
        /// baked vertices the extent closest to the renderer's bounds.</summary>
        static Vector3[] Bake(SkinnedMeshRenderer saddle, out bool full, bool? useFull)
        {
            full = true;
            // One mesh shared by every animal and reused on every bake; the returned array is a
            // copy, so a later bake does not change it.
            if (s_bakeMesh == null) s_bakeMesh = new Mesh();
            saddle.BakeMesh(s_bakeMesh, useScale: true);
            Vector3[] vertices = s_bakeMesh.vertices;
            // Later checks must map the vertices the same way as the first bake, or the start and
            // current positions would not compare.
            if (useFull.HasValue)
            {
                full = useFull.Value;
                return vertices;
            }
            Matrix4x4 scaled = saddle.transform.localToWorldMatrix;
            Matrix4x4 rooted = Matrix4x4.TRS(saddle.transform.position, saddle.transform.rotation, Vector3.one);
            float width = Mathf.Max(0.01f, saddle.bounds.size.magnitude);
            float withScale = Extent(vertices, scaled);
            float withoutScale = Extent(vertices, rooted);
            // The same test as in SurfacePoints: whichever matrix puts the baked extent nearer the
            // renderer's bounds, with ties going to the full matrix. Max with 1e-4 keeps the
            // logarithm away from zero.
            full = Mathf.Abs(Mathf.Log(Mathf.Max(1e-4f, withScale) / width))
                <= Mathf.Abs(Mathf.Log(Mathf.Max(1e-4f, withoutScale) / width));
            return vertices;
        }

        /// <summary>The saddle point nearest start on this side of the middle, a little above it and close to it
        /// along the body. False when none is within three bag heights.</summary>
        static bool FindAnchor(List<Vector3> saddle, Vector3 start, float s, float centerX, float length, float height, out Vector3 anchor)
        {
            anchor = start;
            float best = float.MaxValue;
            foreach (Vector3 point in saddle)
            {
                // Only saddle points on the bag's own side of the middle qualify, and they must
                // sit more than 8% of a bag height above the hang point, so a strap always runs
                // upwards.
                if ((point.x - centerX) * s <= 0f) continue;
                if (point.y < start.y + height * 0.08f) continue;
                // A quarter of the bag's depth along the body keeps the strap from slanting far
                // forward or back.
                if (Mathf.Abs(point.z - start.z) > length * 0.25f) continue;
                float d = (point - start).sqrMagnitude;
                if (d < best) { best = d; anchor = point; }
            }
            // The square of three bag heights, compared against squared distances. With a height
            // of 0.3 m the limit is 0.81, which is 0.9 m.
            return best < height * height * 9f;            // within three bag heights of where it should be
        }

        /// <summary>Where the bone sits in the bind pose of the animal's skinned meshes, found through the bone or
        /// the nearest of its parents that a mesh uses, and how far the current pose is from it, with a cap beyond
        /// which the correction is not believed.</summary>
        static bool RestPose(Transform animal, Transform bone, out Matrix4x4 rest, out string note)
        {
            rest = bone.localToWorldMatrix;
            note = "no bind pose for " + bone.name;
            try
            {
                SkinnedMeshRenderer[] renderers = animal.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // The loop climbs from the bone towards the animal's root and stops above the
                // animal, so a bone that no mesh uses can borrow the bind pose of its nearest
                // skinned parent.
                for (Transform probe = bone; probe != null && probe != animal.parent; probe = probe.parent)
                    foreach (SkinnedMeshRenderer skin in renderers)
                    {
                        if (skin == null || skin.bones == null || skin.sharedMesh == null) continue;
                        if (skin.GetComponentInParent<BagLook>() != null) continue;   // the bags' own renderers
                        int slot = Array.IndexOf(skin.bones, probe);
                        if (slot < 0) continue;
                        Matrix4x4[] binds = skin.sharedMesh.bindposes;
                        if (binds == null || slot >= binds.Length) continue;
                        // The parent's bind-pose world matrix, followed by the bone's current
                        // offset from that parent, gives where the bone itself would sit in the
                        // bind pose.
                        Matrix4x4 restWorld = skin.transform.localToWorldMatrix * binds[slot].inverse
                            * (probe.worldToLocalMatrix * bone.localToWorldMatrix);
                        if (!restWorld.ValidTRS()) { note = "bind pose not usable"; continue; }
                        // The angle and shift only decide whether the correction is believed and
                        // go into the note; they do not change the result.
                        float angle = Quaternion.Angle(restWorld.rotation, bone.rotation);
                        float shift = (restWorld.GetColumn(3) - (Vector4)bone.position).magnitude;
                        string via = probe == bone ? "" : " via " + probe.name;
                        note = $"pose corrected {angle:0} deg, {shift:0.00} m{via}";
                        // A correction over 50 degrees or 1.5 m is not believed, and the current
                        // pose of the bone is used instead.
                        if (angle > 50f || shift > 1.5f)
                        {
                            note = $"pose correction skipped ({angle:0} deg, {shift:0.00} m{via})";
                            return false;
                        }
                        rest = restWorld;
                        return true;
                    }
            }
            catch (Exception e) { note = "bind pose unreadable: " + e.Message; return false; }
            return false;
        }

        /// <summary>The bone the bags' frame becomes a child of: of the bones that carry at least five percent of the
        /// saddle's weights and are not moving parts, the one nearest the point. With none of those, the nearest
        /// bone that is not a moving part, or else the nearest bone at all; known is false then.</summary>
        static Transform SaddleBone(Sadle saddle, List<Renderer> renderers, List<Transform> bones,
            Vector3 point, out string how, out bool known)
        {
            Dictionary<Transform, float> weight = new Dictionary<Transform, float>();
            float total = 0f;
            foreach (Renderer renderer in renderers)
            {
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    if (!skinned.enabled || skinned.bones == null) continue;
                    if (skinned.sharedMesh == null || !skinned.sharedMesh.isReadable) continue;
                    Transform[] refs = skinned.bones;
                    foreach (BoneWeight w in skinned.sharedMesh.boneWeights)
                    {
                        AddWeight(weight, refs, w.boneIndex0, w.weight0);
                        AddWeight(weight, refs, w.boneIndex1, w.weight1);
                        AddWeight(weight, refs, w.boneIndex2, w.weight2);
                        AddWeight(weight, refs, w.boneIndex3, w.weight3);
                        total += w.weight0 + w.weight1 + w.weight2 + w.weight3;
                    }
                }
                else if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    // A mesh renderer counts as rigid on its own transform, weighted by its vertex
                    // count, or by 8 when the mesh cannot be read, so it competes fairly with the
                    // skinned weights.
                    int vertices = filter != null && filter.sharedMesh != null ? filter.sharedMesh.vertexCount : 8;
                    weight.TryGetValue(renderer.transform, out float have);
                    weight[renderer.transform] = have + vertices;
                    total += vertices;
                }
            }

            List<Transform> carried = new List<Transform>();
            foreach (KeyValuePair<Transform, float> bone in weight)
                if (bone.Value >= total * 0.05f) carried.Add(bone.Key);

            // The head, a leg or the tail never carries the bags, whatever their share.
            List<Transform> usable = carried.Where(b => !IsMovingPart(b.name)).ToList();
            string found = string.Join(", ", weight.OrderByDescending(p => p.Value).Take(5)
                .Select(p => p.Key.name + " " + (total > 0f ? p.Value / total * 100f : 0f).ToString("0") + "%"));

            if (usable.Count > 0) { how = "carried by: " + found; known = true; return Nearest(usable, point); }

            // No bone carrying the saddle can be used: the nearest bone that is not a moving part of the animal,
            // or any bone when there is none.
            known = false;
            List<Transform> any = bones.Where(b => b != null && !IsMovingPart(b.name)).ToList();
            how = carried.Count > 0 ? "only head/leg bones carry the saddle (" + found + "), so the nearest back bone" : "nearest the saddle's middle";
            // When no bone qualifies, known stays false and Build starts a follow check, which
            // watches the mesh to see which bone it really moves with.
            return Nearest(any.Count > 0 ? any : bones, point);
        }

        /// <summary>Which vertices of a skinned saddle mesh to keep: those whose heaviest bone is not tack. Null when
        /// nothing is dropped, or when too few would be kept to use (then the whole mesh is measured).</summary>
        static bool[] SaddleVertices(SkinnedMeshRenderer sk, out int dropped)
        {
            dropped = 0;
            try
            {
                Mesh source = sk.sharedMesh;
                if (source == null || !source.isReadable) return null;
                BoneWeight[] weights = source.boneWeights;
                Transform[] refs = sk.bones;
                if (weights == null || weights.Length == 0 || weights.Length != source.vertexCount || refs == null)
                    return null;
                bool[] tack = new bool[refs.Length];
                for (int b = 0; b < refs.Length; b++) tack[b] = refs[b] != null && IsTack(refs[b].name);
                bool[] keep = new bool[weights.Length];
                int kept = 0;
                for (int v = 0; v < weights.Length; v++)
                {
                    // The vertex goes with its heaviest bone. On equal weights the earlier slot
                    // wins, since only a strictly larger weight replaces it.
                    int best = weights[v].boneIndex0; float w = weights[v].weight0;
                    if (weights[v].weight1 > w) { w = weights[v].weight1; best = weights[v].boneIndex1; }
                    if (weights[v].weight2 > w) { w = weights[v].weight2; best = weights[v].boneIndex2; }
                    if (weights[v].weight3 > w) { best = weights[v].boneIndex3; }
                    // A bone index outside the bones array counts as not tack, so the vertex is
                    // kept.
                    keep[v] = best < 0 || best >= tack.Length || !tack[best];
                    if (keep[v]) kept++;
                }
                // A mesh that is mostly tack is measured whole.
                if (kept < 30 || kept < weights.Length / 5) return null;
                dropped = weights.Length - kept;
                // Null also when nothing was dropped, so callers skip the mask and report no tack
                // parts.
                return dropped > 0 ? keep : null;
            }
            catch { return null; }
        }

        internal static bool IsTack(string name) => NameHasWord(name, TackWords);

        /// <summary>A part of the animal that moves on its own: tack, the head and its parts, the neck, the tail,
        /// the limbs, wings and horns. The bags must hang on something that stays put.</summary>
        internal static bool IsMovingPart(string name) => NameHasWord(name, MovingWords);

        /// <summary>Words bone names are matched against, word by word: short ones whole (or with an s), longer ones
        /// as the start of a word.</summary>
        static readonly string[] TackWords = { "rein", "bridle", "halter", "head", "jaw", "mouth", "tongue", "stirrup", "bit" };
        /// <summary>
        /// MovingWords repeats all of TackWords, so every tack bone is also a moving part.
        /// </summary>
        static readonly string[] MovingWords = { "rein", "bridle", "halter", "head", "jaw", "mouth", "tongue", "stirrup", "bit",
            "neck", "tail", "leg", "foot", "feet", "hoof", "hand", "finger", "toe", "thigh", "calf", "knee", "shin", "arm", "ear", "eye", "wing", "horn", "antler" };

        internal static bool NameHasWord(string name, string[] words)
        {
            if (string.IsNullOrEmpty(name)) return false;
            List<string> parts = new List<string>();
            StringBuilder word = new StringBuilder();
            for (int c = 0; c < name.Length; c++)
            {
                char ch = name[c];
                // A word ends at any non-letter and at a lower-to-upper case change, so
                // "LeftFoot_2" splits into "left" and "foot".
                if (!char.IsLetter(ch) || (char.IsUpper(ch) && c > 0 && char.IsLower(name[c - 1])))
                    if (word.Length > 0) { parts.Add(word.ToString()); word.Length = 0; }
                if (char.IsLetter(ch)) word.Append(char.ToLowerInvariant(ch));
            }
            if (word.Length > 0) parts.Add(word.ToString());
            foreach (string part in parts)
                foreach (string target in words)
                    if (target.Length <= 3 ? part == target || part == target + "s" : part.StartsWith(target)) return true;
            return false;
        }

        static void AddWeight(Dictionary<Transform, float> weights, Transform[] bones, int index, float weight)
        {
            if (weight <= 0f || index < 0 || index >= bones.Length || bones[index] == null) return;
            weights.TryGetValue(bones[index], out float have);
            weights[bones[index]] = have + weight;
        }

        static Transform Nearest(List<Transform> candidates, Vector3 point)
        {
            Transform best = null;
            float bestDistance = float.MaxValue;
            foreach (Transform bone in candidates)
            {
                if (bone == null) continue;
                float distance = (bone.position - point).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = bone; }
            }
            return best;
        }

        /// <summary>How far the animal's body comes out on one side of the saddle's middle, within the given box:
        /// the 95th percentile of the distances of the body points on that side. Zero when nothing is there.</summary>
        static float Flank(List<Vector3> body, float s, float centerX, float y0, float y1, float z0, float z1)
        {
            List<float> offsets = new List<float>();
            foreach (Vector3 point in body)
            {
                if (point.y < y0 || point.y > y1 || point.z < z0 || point.z > z1) continue;
                float across = (point.x - centerX) * s;
                // Only points on this side of the middle count; a point exactly on the middle is
                // skipped.
                if (across > 0f) offsets.Add(across);
            }
            if (offsets.Count == 0) return 0f;
            offsets.Sort();
            // The 95th percentile rather than the maximum, so a few stray points, such as a spike
            // of fur or a hoof, do not push the bags out. With 40 points it is the 38th smallest
            // (index 38 of 0..39).
            return offsets[Mathf.Min(offsets.Count - 1, (int)(offsets.Count * 0.95f))];
        }

        static float Extent(Vector3[] v, Matrix4x4 m)
        {
            if (v.Length == 0) return 0f;
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            // Samples about 300 vertices at most; a bounding extent needs only a spread of points,
            // not all of them.
            for (int i = 0; i < v.Length; i += Mathf.Max(1, v.Length / 300))
            {
                Vector3 p = m.MultiplyPoint3x4(v[i]);
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            return (hi - lo).magnitude;
        }

        static IEnumerable<Vector3> SurfacePoints(Renderer r, int maxPoints = 600, bool[] keep = null)
        {
            List<Vector3> points = new List<Vector3>();
            try
            {
                if (r is SkinnedMeshRenderer skinned)
                {
                    // A fresh mesh per call, destroyed once its vertices are copied, so nothing is
                    // left behind after each reading.
                    Mesh baked = new Mesh();
                    skinned.BakeMesh(baked, useScale: true);
                    Vector3[] verts = baked.vertices;
                    UnityEngine.Object.Destroy(baked);
                    Matrix4x4 full = skinned.transform.localToWorldMatrix;          // with the renderer's scale
                    Matrix4x4 rooted = Matrix4x4.TRS(skinned.transform.position,
                        skinned.transform.rotation, Vector3.one);                   // without it
                    float width = Mathf.Max(0.01f, skinned.bounds.size.magnitude);
                    // The baked vertices may or may not carry the scale already; use whichever matrix gives them the
                    // extent closest to the renderer's bounds.
                    Matrix4x4 use = Mathf.Abs(Mathf.Log(Mathf.Max(1e-4f, Extent(verts, full)) / width))
                        <= Mathf.Abs(Mathf.Log(Mathf.Max(1e-4f, Extent(verts, rooted)) / width)) ? full : rooted;
                    // Kept in a static so Build can put the last skinned reading into its log
                    // line; it holds whichever renderer was read last, on any animal.
                    s_measure = $"bounds {width:0.00} m, scaled {Extent(verts, full):0.00}, unscaled {Extent(verts, rooted):0.00}";
                    // A keep mask built for a mesh of another vertex count would index the wrong
                    // vertices, so it is ignored and the whole mesh is sampled.
                    if (keep != null && keep.Length != verts.Length) keep = null;
                    // Takes every n-th vertex with n = count / maxPoints, at least 1, so at most
                    // about twice maxPoints points come back: 9000 vertices at 600 give a step of
                    // 15 and 600 points, while 1100 vertices give a step of 1 and all 1100. Points
                    // dropped by keep leave fewer still.
                    for (int i = 0; i < verts.Length; i += Mathf.Max(1, verts.Length / maxPoints))
                    {
                        if (keep != null && !keep[i]) continue;     // the reins, the bit and the stirrups
                        points.Add(use.MultiplyPoint3x4(verts[i]));
                    }
                }
                else if (r.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null && mf.sharedMesh.isReadable)
                {
                    Vector3[] verts = mf.sharedMesh.vertices;
                    // At most about maxPoints vertices are sampled, however large the mesh.
                    for (int i = 0; i < verts.Length; i += Mathf.Max(1, verts.Length / maxPoints))
                        points.Add(r.transform.TransformPoint(verts[i]));
                }
                else if (r.GetComponent<MeshFilter>() is MeshFilter unreadable && unreadable.sharedMesh != null)
                {
                    Bounds b = unreadable.sharedMesh.bounds;     // unreadable mesh: its box is better than nothing
                    for (int corner = 0; corner < 8; corner++)
                        points.Add(r.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                }
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Reading the saddle's shape failed: " + e.Message); }
            return points;
        }
    }
}
