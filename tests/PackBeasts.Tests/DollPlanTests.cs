using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    // The plan of a ragdoll's parts built from a creature's skeleton (DollPlan), and the doll built on it (BuiltDoll).
    [Collection("Game")]
    public class DollPlanTests
    {
        public DollPlanTests(GameFixture game) { }

        // A four-legged beast, 1.7 m tall: hips, spine, chest, neck, head with a jaw, legs, forelegs, a tail, and a saddle bone.
        private static DollRig Beast(bool skinned = true)
        {
            var bones = new (string name, int parent, Vector3 at)[]
            {
                ("Root", -1, new Vector3(0f, 0f, 0f)),
                ("Hips", 0, new Vector3(0f, 1f, -0.5f)),
                ("Spine", 1, new Vector3(0f, 1.1f, 0f)),
                ("Chest", 2, new Vector3(0f, 1.15f, 0.5f)),
                ("Neck", 3, new Vector3(0f, 1.4f, 0.8f)),
                ("Head", 4, new Vector3(0f, 1.6f, 1.1f)),
                ("Jaw", 5, new Vector3(0f, 1.5f, 1.3f)),
                ("L_Thigh", 1, new Vector3(0.3f, 0.9f, -0.5f)),
                ("L_Shin", 7, new Vector3(0.3f, 0.5f, -0.5f)),
                ("L_Foot", 8, new Vector3(0.3f, 0.05f, -0.5f)),
                ("R_Thigh", 1, new Vector3(-0.3f, 0.9f, -0.5f)),
                ("R_Shin", 10, new Vector3(-0.3f, 0.5f, -0.5f)),
                ("R_Foot", 11, new Vector3(-0.3f, 0.05f, -0.5f)),
                ("L_Shoulder", 3, new Vector3(0.3f, 1f, 0.5f)),
                ("L_Knee", 13, new Vector3(0.3f, 0.5f, 0.5f)),
                ("L_Hoof", 14, new Vector3(0.3f, 0.05f, 0.5f)),
                ("R_Shoulder", 3, new Vector3(-0.3f, 1f, 0.5f)),
                ("R_Knee", 16, new Vector3(-0.3f, 0.5f, 0.5f)),
                ("R_Hoof", 17, new Vector3(-0.3f, 0.05f, 0.5f)),
                ("Tail", 1, new Vector3(0f, 1f, -1f)),
                ("Tail1", 19, new Vector3(0f, 0.9f, -1.5f)),
                ("Saddle", 2, new Vector3(0f, 1.5f, 0f)),
            };
            return new DollRig
            {
                Names = bones.Select(b => b.name).ToArray(),
                Parent = bones.Select(b => b.parent).ToArray(),
                Pos = bones.Select(b => b.at).ToArray(),
                Skinned = bones.Select(b => skinned && b.name != "Root" && b.name != "Saddle").ToArray(),
                Height = 1.7f,
                Radius = 0.5f,
                Tie = 4,
            };
        }

        private static string BoneOf(DollRig rig, DollBody b) => rig.Names[b.Bone];

        [Fact]
        public void Pick_APlanOfPartsFromTheSkeleton()
        {
            DollRig rig = Beast();
            List<DollBody> plan = DollPlan.Pick(rig, DollPlan.Most, out string note);
            Assert.StartsWith("centre Hips, head Head", note);

            // One root, first; every other part hangs on one listed before it.
            Assert.Equal(DollPart.Root, plan[0].Part);
            Assert.Equal(-1, plan[0].Parent);
            Assert.Single(plan, b => b.Part == DollPart.Root);
            for (int i = 1; i < plan.Count; i++) Assert.InRange(plan[i].Parent, 0, i - 1);
            // Hips to head along the spine, the neck where the rope is tied, two parts to each leg and the tail;
            // never the jaw or the saddle.
            Assert.Equal("Hips", BoneOf(rig, plan[0]));
            Assert.Equal(new[] { "Spine", "Chest" }, plan.Where(b => b.Part == DollPart.Spine).Select(b => BoneOf(rig, b)));
            Assert.Equal("Neck", BoneOf(rig, plan.Single(b => b.Part == DollPart.Neck)));
            Assert.Equal("Head", BoneOf(rig, plan.Single(b => b.Part == DollPart.Head)));
            Assert.Equal(new[] { "L_Knee", "L_Shin", "L_Shoulder", "L_Thigh", "R_Knee", "R_Shin", "R_Shoulder", "R_Thigh", "Tail" },
                plan.Where(b => b.Part == DollPart.Limb).Select(b => BoneOf(rig, b)).OrderBy(n => n, System.StringComparer.Ordinal));

            // No part far lighter than the heaviest or than the one it hangs on; limits by kind of part.
            float heaviest = plan.Max(b => b.Mass);
            foreach (DollBody b in plan)
            {
                Assert.True(b.Mass >= heaviest / 10f - 1e-5f);
                if (b.Parent >= 0) Assert.True(b.Mass >= plan[b.Parent].Mass / 3f - 1e-5f);
                Assert.True(b.Radius > 0f);
            }
            DollBody neck = plan.Single(b => b.Part == DollPart.Neck);
            Assert.Equal((30f, 25f, 20f), (neck.Twist, neck.Swing1, neck.Swing2));
            Assert.Equal((0f, 0f, 0f), (plan[0].Twist, plan[0].Swing1, plan[0].Swing2));
        }

        // A neck close to the head end (0.12 m behind it) still gets its own part.
        [Fact]
        public void Pick_ANeckCloseToTheHead()
        {
            DollRig rig = Beast();
            rig.Pos[4] = rig.Pos[5] - new Vector3(0f, 0f, 0.12f);
            List<DollBody> plan = DollPlan.Pick(rig, DollPlan.Most, out _);
            Assert.Equal("Neck", BoneOf(rig, plan.Single(b => b.Part == DollPart.Neck)));
        }

        // Over the budget, the lowest ranked parts go, the left and right of a pair together; the root stays, and the
        // head outranks every limb.
        [Theory]
        [InlineData(1)]
        [InlineData(4)]
        public void Pick_KeepsToTheBudget(int most)
        {
            DollRig rig = Beast();
            List<DollBody> plan = DollPlan.Pick(rig, most, out _);
            Assert.InRange(plan.Count, 1, most);
            Assert.Equal(DollPart.Root, plan[0].Part);
            if (most >= 4) Assert.Contains(plan, b => b.Part == DollPart.Head);
            HashSet<string> names = new HashSet<string>(plan.Select(b => BoneOf(rig, b)));
            foreach (string name in names.Where(n => n.StartsWith("L_")))
                Assert.Contains("R_" + name.Substring(2), names);
        }

        [Fact]
        public void Pick_NoSkeletonOrNoSkin()
        {
            Assert.Empty(DollPlan.Pick(new DollRig(), 16, out string none));
            Assert.Equal("no skeleton", none);

            List<DollBody> stiff = DollPlan.Pick(Beast(skinned: false), 16, out string note);
            Assert.Equal("no skin bones; one stiff body", note);
            Assert.Equal(DollPart.Root, stiff.Single().Part);
            Assert.Equal(10f, stiff[0].Mass);
        }

        // A humanoid map makes the upper arms arms, free to hang at the shoulder.
        [Fact]
        public void Pick_HumanArmsHangFreeAtTheShoulder()
        {
            DollRig rig = Beast();
            rig.Human = Enumerable.Repeat(-1, rig.Count).ToArray();
            rig.Human[1] = DollPlan.HHips;
            rig.Human[5] = DollPlan.HHead;
            rig.Human[13] = DollPlan.HLArm;
            rig.Human[14] = DollPlan.HLForeArm;
            rig.Human[16] = DollPlan.HRArm;
            rig.Human[17] = DollPlan.HRForeArm;
            List<DollBody> plan = DollPlan.Pick(rig, DollPlan.Most, out string note);
            Assert.Contains("2 arms, free to hang at the shoulder", note);
            DollBody arm = plan.Single(b => BoneOf(rig, b) == "L_Shoulder");
            Assert.Equal((70f, 95f, 45f), (arm.Twist, arm.Swing1, arm.Swing2));
            Assert.Contains(plan, b => BoneOf(rig, b) == "L_Knee");
        }

        [Theory]
        [InlineData("Head", 2, false, false)]
        [InlineData("mixamorig:Head_L", 2, false, false)]
        [InlineData("Head_end", 0, false, true)]
        [InlineData("HeadTarget", 0, true, false)]
        [InlineData("LowerJaw", 0, true, false)]
        [InlineData("Saddle_attach", 0, true, false)]
        [InlineData("tail_tip", 0, false, true)]
        public void BoneNames_HeadsDanglyBitsAndEnds(string name, int headScore, bool excluded, bool endMark)
        {
            Assert.Equal(headScore, DollPlan.HeadScore(name));
            Assert.Equal(excluded, DollPlan.Excluded(name));
            Assert.Equal(endMark, DollPlan.IsEndMark(name));
        }

        [Theory]
        [InlineData("L_UpperArm", true)]
        [InlineData("Bip01 R Arm", true)]
        [InlineData("ForeArm.L", false)]
        [InlineData("LowerArm", false)]
        [InlineData("Armature", false)]
        [InlineData("ArmorPlate", false)]
        public void ArmName_UpperArmsOnly(string name, bool arm)
        {
            Assert.Equal(arm, DollPlan.ArmName(name));
        }

        // The doll built on the plan: a body of the planned mass on each planned bone, a capsule from its start to
        // its end (a sphere when shorter than half its radius), and a joint to the part it hangs on with the plan's limits.
        [Fact]
        public void BuiltDoll_BodiesCollidersAndJointsAsPlanned()
        {
            using var scene = new Scene();
            Character lox = scene.Lox();
            Transform look = lox.GetVisual().transform;
            Transform neck = look.GetComponentsInChildren<Transform>().Single(t => t.name == "Neck1");
            GameObject holder = scene.Keep(new GameObject("holder"));
            holder.SetActive(false);
            List<Renderer> parts = look.GetComponentsInChildren<Renderer>().ToList();

            GameObject root = BuiltDoll.Make(lox, look, neck, holder.transform, parts, out var map, out List<DollBody> plan, out string why);
            Assert.NotNull(root);
            Assert.Null(why);
            Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
            Assert.Equal(plan.Count, bodies.Length);
            foreach (DollBody b in plan)
            {
                Transform bone = map[look.GetComponentsInChildren<Transform>(true).First(t => t.name == b.Name)];
                Rigidbody body = bone.GetComponent<Rigidbody>();
                Assert.Equal(b.Mass, body.mass);
                Collider shape = bone.Find("sylero_hangdoll_part").GetComponent<Collider>();
                Assert.Equal(BuiltDoll.RagdollLayer(), shape.gameObject.layer);
                float length = (b.To - b.From).magnitude, r = Mathf.Max(0.01f, b.Radius);
                if (length < r * 0.5f) Assert.Equal(r, ((SphereCollider)shape).radius);
                else Assert.Equal(length + 2f * r, ((CapsuleCollider)shape).height, 4);
                CharacterJoint joint = bone.GetComponent<CharacterJoint>();
                if (b.Parent < 0) { Assert.Null(joint); continue; }
                Assert.Same(map[look.GetComponentsInChildren<Transform>(true).First(t => t.name == plan[b.Parent].Name)].GetComponent<Rigidbody>(), joint.connectedBody);
                Assert.Equal((-b.Twist, b.Twist, b.Swing1), (joint.lowTwistLimit.limit, joint.highTwistLimit.limit, joint.swing1Limit.limit));
            }
        }
    }
}
