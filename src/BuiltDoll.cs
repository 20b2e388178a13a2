using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Builds a ragdoll copy of a creature. It copies the part of the creature's transform hierarchy
    /// that its renderers need and adds a capsule or sphere collider for each planned body. Each
    /// planned body also gets one character joint, whose limits and springs come from DollPlan.
    /// </summary>
    internal static class BuiltDoll
    {
        /// <summary>Models with more bones than this are refused.</summary>
        private const int MostBones = 3000;

        /// <summary>Name of every collider piece of the doll.</summary>
        private const string PartName = "sylero_hangdoll_part";

        private static System.Type s_animatorType;
        private static System.Type s_boneType;
        private static System.Reflection.PropertyInfo s_isHuman;
        private static System.Reflection.MethodInfo s_getBone;
        private static bool s_reflected;

        /// <summary>
        /// Builds the ragdolled doll under a holder and maps each source bone to its copy. If nothing
        /// could be built, the method returns null and leaves map and plan null. This happens when
        /// there is no model, when the model has too many bones, or when no plan could be made. In
        /// that case why gives the reason.
        /// </summary>
        internal static GameObject Make(Character c, Transform from, Transform neckBone, Transform holder, List<Renderer> look, out Dictionary<Transform, Transform> map, out List<DollBody> plan, out string why)
        {
            map = null;
            plan = null;
            why = null;
            Transform[] bones = from.GetComponentsInChildren<Transform>(true);
            int n = bones.Length;
            // GetComponentsInChildren lists the root first, so a first entry other than the root
            // means the result can't be read as this model's tree.
            if (n == 0 || bones[0] != from)
            {
                map = null;
                plan = null;
                why = "no model";
                return null;
            }

            // This limit matches MostBones.
            if (n > MostBones)
            {
                map = null;
                plan = null;
                why = "too big a model (" + n + " parts)";
                return null;
            }
            Dictionary<Transform, int> index = new Dictionary<Transform, int>(n);
            for (int i = 0; i < n;i = i + 1)
            {
                index[bones[i]] = i;
            }

            // The frame: bone names, each bone's parent, world positions, and which bones the skin leans on.
            DollRig rig = new DollRig{Names = new string[n], Parent = new int[n], Pos = new Vector3[n], Skinned = new bool[n]};
            bool[] need = new bool[n];
            for (int i = 0; i < n;i = i + 1)
            {
                Transform t = bones[i];
                rig.Names[i] = t.name;
                int p;
                // -1 marks the root, and any bone whose parent lies outside the copied tree.
                rig.Parent[i] = i > 0 && t.parent != null && index.TryGetValue(t.parent, out p) ? p : -1;
                rig.Pos[i] = t.position;
            }

            // The root is always needed because the holder object stands in for its copy.
            need[0] = true;
            foreach (Renderer r in look)
            {
                if (r == null)
                {
                    continue;
                }

                SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                if (skin != null)
                {
                    Transform[] rigged = skin.bones;
                    if (rigged == null || rigged.Length == 0)
                    {
                        // A skinned mesh with no bone list follows a single transform, so that
                        // transform counts as skinned.
                        Mark(index, rig.Skinned, need, skin.rootBone != null ? skin.rootBone : skin.transform, true);
                    }
                    else
                    {
                        // Only bones that carry a noticeable share of the skin's weight count as skinned.
                        bool[] dominant = Weighted(skin, rigged.Length);
                        for (int i = 0; i < rigged.Length;i = i + 1)
                        {
                            if (rigged[i] != null)
                            {
                                // A null weight table keeps every rigged bone as skinned.
                                Mark(index, rig.Skinned, need, rigged[i], dominant == null || dominant[i]);
                            }
                        }

                        if (skin.rootBone != null)
                        {
                            // The root bone must exist in the copy but carries no skin weight of
                            // its own.
                            Mark(index, rig.Skinned, need, skin.rootBone, false);
                        }
                    }
                }
                else
                {
                    Mark(index, rig.Skinned, need, r.transform, true);
                }
            }

            // The neck bone is always kept.
            if (neckBone != null)
            {
                Mark(index, rig.Skinned, need, neckBone, false);
            }

            // Copies keep the source tree's shape, so every needed bone carries its ancestors along.
            for (int i = n - 1;i > 0;i = i - 1)
            {
                if (need[i] && rig.Parent[i] >= 0)
                {
                    need[rig.Parent[i]] = true;
                }
            }

            rig.Human = HumanRoles(c, from, index, n);
            int tie;
            rig.Tie = neckBone != null && index.TryGetValue(neckBone, out tie) ? tie : -1;
            rig.Right = from.right;
            rig.Up = from.up;
            rig.Forward = from.forward;
            rig.Height = c.GetHeight();
            rig.Radius = c.GetRadius();
            string noPlan;
            plan = DollPlan.Pick(rig, 16, out noPlan);
            if (plan == null || plan.Count == 0)
            {
                map = null;
                why = noPlan != null ? noPlan : "no bones to build it on";
                return null;
            }

            map = new Dictionary<Transform, Transform>(n);
            Transform[] at = new Transform[n];
            GameObject holderObj = new GameObject("sylero_hangdoll");
            holderObj.layer = from.gameObject.layer;
            holderObj.transform.SetParent(holder, false);
            holderObj.transform.SetPositionAndRotation(from.position, from.rotation);
            holderObj.transform.localScale = from.lossyScale;
            at[0] = holderObj.transform;
            map[from] = holderObj.transform;
            // Parents come before children, so a needed parent's copy already exists. The holder
            // is the fallback parent.
            for (int i = 1; i < n;i = i + 1)
            {
                if (!(need[i]))
                {
                    continue;
                }

                Transform t = bones[i];
                Transform parent = rig.Parent[i] >= 0 && at[rig.Parent[i]] != null ? at[rig.Parent[i]] : holderObj.transform;
                GameObject boneObj = new GameObject(t.name);
                boneObj.layer = t.gameObject.layer;
                Transform bone = boneObj.transform;
                bone.SetParent(parent, false);
                // Copied as-is from the source bone.
                bone.localPosition = t.localPosition;
                bone.localRotation = t.localRotation;
                bone.localScale = t.localScale;
                at[i] = bone;
                map[t] = bone;
            }

            int layer = RagdollLayer();
            Rigidbody[] bodies = new Rigidbody[plan.Count];
            // All rigid bodies are created before any joint, so a joint can connect to its parent
            // body whatever order the plan lists them in.
            for (int i = 0; i < plan.Count;i = i + 1)
            {
                DollBody b = plan[i];
                Transform bone = at[b.Bone];
                if (bone == null)
                {
                    // A half-built doll is torn down so the caller never gets a partial one.
                    UnityEngine.Object.Destroy(holderObj);
                    map = null;
                    why = "a bone wasn't copied";
                    return null;
                }

                Rigidbody body = bone.gameObject.AddComponent<Rigidbody>();
                body.mass = b.Mass;
                bodies[i] = body;
                AddCollider(bone, b, layer);
            }

            for (int i = 0; i < plan.Count;i = i + 1)
            {
                DollBody b = plan[i];
                if (b.Parent < 0)
                {
                    continue;
                }

                Transform bone = at[b.Bone];
                CharacterJoint joint = bone.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = bodies[b.Parent];
                joint.anchor = Vector3.zero;
                joint.autoConfigureConnectedAnchor = true;
                // The joint axes are the creature's right and forward directions, given in each
                // bone's local space. A zero-length result falls back to the bone's own axes.
                Vector3 twist = bone.InverseTransformDirection(rig.Right);
                Vector3 swing = bone.InverseTransformDirection(rig.Forward);
                if (twist.sqrMagnitude < 1E-08f || swing.sqrMagnitude < 1E-08f)
                {
                    twist = Vector3.right;
                    swing = Vector3.forward;
                }

                joint.axis = twist.normalized;
                joint.swingAxis = swing.normalized;
                // The twist limit is symmetric: a Twist of 30 allows -30 to +30.
                joint.lowTwistLimit = new SoftJointLimit{limit = -b.Twist};
                joint.highTwistLimit = new SoftJointLimit{limit = b.Twist};
                joint.swing1Limit = new SoftJointLimit{limit = b.Swing1};
                joint.swing2Limit = new SoftJointLimit{limit = b.Swing2};
                float spring;
                float damper;
                // The spring and damper depend on the body's mass and its length from From to To.
                DollPlan.LimitSpring(b.Mass, (b.To - b.From).magnitude, out spring, out damper);
                joint.twistLimitSpring = new SoftJointLimitSpring{spring = spring, damper = damper};
                joint.swingLimitSpring = new SoftJointLimitSpring{spring = spring, damper = damper};
                joint.enablePreprocessing = false;
                joint.enableProjection = false;
            }

            return holderObj;
        }

        /// <summary>
        /// Adds a capsule that runs from the body's From point to its To point, with the body's radius.
        /// A body shorter than half its radius gets a sphere instead. The piece cancels the bone's
        /// scale, so the measured sizes hold in world units.
        /// </summary>
        private static void AddCollider(Transform bone, DollBody b, int layer)
        {
            GameObject piece = new GameObject(PartName);
            piece.layer = layer;
            Transform transform = piece.transform;
            transform.SetParent(bone, false);
            Vector3 axis = b.To - b.From;
            float length = axis.magnitude;
            // The pose is set in world space after parenting, so the piece sits midway between
            // From and To whatever the bone's transform.
            transform.position = (b.From + b.To) * 0.5f;
            // Below 0.0001 the axis has no usable direction, so the bone's rotation is kept.
            transform.rotation = length > 0.0001f ? Quaternion.FromToRotation(Vector3.up, axis / length) : bone.rotation;
            Vector3 s = bone.lossyScale;
            float avg = (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
            // This cancels the bone's average world scale. For example, a bone scaled 2 gives the
            // piece a local scale of 0.5, so a radius of 0.2 stays 0.2 m.
            transform.localScale = Vector3.one * (avg > 1E-06f ? 1f / avg : 1f);
            // The radius never drops below 1 cm.
            float r = Mathf.Max(0.01f, b.Radius);
            if (length < r * 0.5f)
            {
                piece.AddComponent<SphereCollider>().radius = r;
                return;
            }

            CapsuleCollider capsule = piece.AddComponent<CapsuleCollider>();
            capsule.direction = 1;
            capsule.radius = r;
            // The capsule's height includes both end caps. For example, length 1 and radius 0.2
            // give height 1.4, so the cap centres sit on From and To.
            capsule.height = length + 2f * r;
        }

        /// <summary>The doll's pieces overlap at the joints, so they ignore collisions with each other.</summary>
        internal static void IgnoreEachOther(Collider[] parts)
        {
            if (parts == null)
            {
                return;
            }

            // Every pair is visited once: n parts give n*(n-1)/2 calls.
            for (int i = 0; i < parts.Length;i = i + 1)
            {
                for (int j = i + 1; j < parts.Length;j = j + 1)
                {
                    if (parts[i] != null && parts[j] != null)
                    {
                        Physics.IgnoreCollision(parts[i], parts[j], true);
                    }
                }
            }
        }

        private static void Mark(Dictionary<Transform, int> index, bool[] skinned, bool[] need, Transform t, bool skin)
        {
            int i;
            if (t == null || !(index.TryGetValue(t, out i)) )
            {
                return;
            }

            need[i] = true;
            if (skin)
            {
                skinned[i] = true;
            }
        }

        /// <summary>
        /// For each rigged bone of a skinned mesh, whether the bone carries a summed vertex weight of
        /// more than half. The result is cached once per mesh, and a null result is cached too. A
        /// cached entry is only used when its bone count matches.
        /// </summary>
        private static readonly Dictionary<Mesh, bool[]> s_weighted = new Dictionary<Mesh, bool[]>();

        private static bool[] Weighted(SkinnedMeshRenderer s, int bones)
        {
            Mesh mesh = s.sharedMesh;
            if (mesh == null || bones <= 0)
            {
                return null;
            }

            bool[] cached;
            if ((s_weighted.TryGetValue(mesh, out cached)) )
            {
                // A cached table for a different bone count is not used. The null result keeps all
                // rigged bones.
                return cached != null && cached.Length == bones ? cached : null;
            }

            // Bone weights can only be read from a readable mesh. An unreadable mesh keeps all of its
            // rigged bones.
            bool[] computed = null;
            try
            {
                if (mesh.isReadable)
                {
                    BoneWeight[] weights = mesh.boneWeights;
                    if (weights != null && weights.Length > 0)
                    {
                        float[] sum = new float[bones];
                        for (int i = 0; i < weights.Length;i = i + 1)
                        {
                            Add(sum, weights[i].boneIndex0, weights[i].weight0);
                            Add(sum, weights[i].boneIndex1, weights[i].weight1);
                            Add(sum, weights[i].boneIndex2, weights[i].weight2);
                            Add(sum, weights[i].boneIndex3, weights[i].weight3);
                        }

                        computed = new bool[bones];
                        for (int i = 0; i < bones;i = i + 1)
                        {
                            // Weights are summed over all vertices. A bone at 0.3 on two vertices
                            // sums to 0.6 and counts as dominant.
                            computed[i] = sum[i] > 0.5f;
                        }
                    }
                }
            }
            catch
            {
                // A failed read is cached as null, so it is not tried again for this mesh.
                computed = null;
            }
            if (s_weighted.Count > 512)
            {
                // The whole cache is dropped once it passes 512 meshes, which keeps it bounded.
                s_weighted.Clear();
            }

            s_weighted[mesh] = computed;
            return computed;
        }

        private static void Add(float[] sum, int bone, float weight)
        {
            // Bone indices outside the rigged range are ignored.
            if (bone >= 0 && bone < sum.Length)
            {
                sum[bone] = sum[bone] + weight;
            }
        }

        /// <summary>
        /// The layer the game's own ragdolls put their colliders on. Known ragdolls are asked first,
        /// then the registered ragdoll prefabs, and the first answer is cached. If nothing answers,
        /// the "effect" layer is used, or 0 when that layer doesn't exist.
        /// </summary>
        private static int s_layer = -1;

        private static readonly string[] s_ragdolls = new string[]{"Draugr_ragdoll", "Greydwarf_ragdoll", "Player_ragdoll", "boar_ragdoll", "Wolf_Ragdoll", "deer_ragdoll", "Troll_ragdoll"};

        internal static int RagdollLayer()
        {
            if (s_layer >= 0)
            {
                return s_layer;
            }

            try
            {
                foreach (GameObject rag in HangDoll.KnownRagdolls())
                {
                    int l = LayerOf(rag);
                    if (l >= 0)
                    {
                        // Only a found layer is cached. The fallback below leaves s_layer at -1,
                        // so later calls look again.
                        return s_layer = l;
                    }
                }

                ZNetScene zs = ZNetScene.instance;
                if (zs != null)
                {
                    foreach (string rag in s_ragdolls)
                    {
                        int l = LayerOf(zs.GetPrefab(rag));
                        if (l >= 0)
                        {
                            return s_layer = l;
                        }
                    }
                }
            }
            catch{}

            int effect = LayerMask.NameToLayer("effect");
            return effect >= 0 ? effect : 0;
        }

        private static int LayerOf(GameObject prefab)
        {
            if (prefab == null)
            {
                return -1;
            }

            Collider c = prefab.GetComponentInChildren<Collider>(true);
            return c != null ? c.gameObject.layer : -1;
        }

        /// <summary>Character.m_animator, read by reflection.</summary>
        private static readonly FieldInfo s_animatorField = AccessTools.Field(typeof(Character), "m_animator");

        /// <summary>
        /// The humanoid role of each bone, taken from the creature's humanoid animator, or -1 for bones
        /// without a role. Returns null unless the creature has a humanoid rig.
        /// </summary>
        private static int[] HumanRoles(Character c, Transform from, Dictionary<Transform, int> index, int n)
        {
                try
                {
                    if (!(s_reflected))
                    {
                        // This is set before the lookup, so a failed lookup is not retried.
                        s_reflected = true;
                        s_animatorType = FindType("UnityEngine.Animator");
                        s_boneType = FindType("UnityEngine.HumanBodyBones");
                        if (s_animatorType != null && s_boneType != null)
                        {
                            s_isHuman = s_animatorType.GetProperty("isHuman");
                            s_getBone = s_animatorType.GetMethod("GetBoneTransform", new System.Type[]{s_boneType});
                        }
                    }

                    if (s_isHuman == null || s_getBone == null)
                    {
                        return null;
                    }

                    UnityEngine.Object ob = s_animatorField != null ? s_animatorField.GetValue(c) as UnityEngine.Object : null;
                    if (ob == null)
                    {
                        // If the field holds nothing, the first animator under the model is used
                        // instead.
                        ob = from.GetComponentInChildren(s_animatorType, true);
                    }

                    if (!(ob != null) || !(bool)s_isHuman.GetValue(ob, null))
                    {
                        return null;
                    }

                    int[] r = null;
                    foreach (int role in DollPlan.HumanParts)
                    {
                        Transform bone = s_getBone.Invoke(ob, new object[]{System.Enum.ToObject(s_boneType, role)}) as Transform;
                        int i;
                        if (bone == null || !(index.TryGetValue(bone, out i)) )
                        {
                            continue;
                        }

                        // The array is made only when some role bone is found in this tree.
                        // Otherwise the result stays null.
                        if (r == null)
                        {
                            r = new int[n];
                            for (int k = 0; k < n;k = k + 1)
                            {
                                r[k] = -1;
                            }
                        }

                        r[i] = role;
                    }

                    return r;
                }
                catch
                {
                    return null;
                }
        }

        /// <summary>Finds a type by its full name, first in UnityEngine.AnimationModule and then in every loaded assembly.</summary>
        private static System.Type FindType(string name)
        {
            System.Type t = System.Type.GetType(name + ", UnityEngine.AnimationModule", false);
            if (t != null)
            {
                return t;
            }

            foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    t = asm.GetType(name, false);
                }
                catch
                {
                    t = null;
                }

                if (t != null)
                {
                    return t;
                }
            }

            return null;
        }
    }
}
