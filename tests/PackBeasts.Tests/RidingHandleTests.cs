using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class RidingHandleTests
    {
        private readonly GameFixture m_game;

        public RidingHandleTests(GameFixture game) { m_game = game; }

        private const string Spine = "Visual/Armature/Hips/Spine";

        private static Transform Bone(Transform parent, string name, Vector3 at)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = at;
            return bone;
        }

        // A four-legged beast two metres ahead of the player, made the way the game builds one: its bones from the
        // hips along the spine to the head, a pair of legs at each end, a body capsule lying along it, a skinned body
        // (a box of points 1 m high and 0.6 m wide) when asked, then the network view, the character, its mind and
        // the Tameable. Its mind doesn't wander, so it stands still.
        private static Tameable Beast(Scene scene, string name, bool tamed = true, bool skin = true, bool head = true)
        {
            GameObject go = new GameObject(name);
            go.transform.position = new Vector3(0f, 0f, 2f);
            Transform visual = Bone(go.transform, "Visual", Vector3.zero);
            Transform hips = Bone(Bone(visual, "Armature", Vector3.zero), "Hips", new Vector3(0f, 0.7f, -0.4f));
            Transform spine1 = Bone(Bone(hips, "Spine", new Vector3(0f, 0.05f, 0.35f)), "Spine1", new Vector3(0f, 0f, 0.35f));
            Transform neck = Bone(spine1, "Neck", new Vector3(0f, 0.1f, 0.2f));
            if (head) Bone(neck, "Head", new Vector3(0f, 0.05f, 0.25f));
            Bone(spine1, "ArmL", new Vector3(-0.2f, -0.1f, 0.1f));
            Bone(spine1, "ArmR", new Vector3(0.2f, -0.1f, 0.1f));
            Bone(hips, "LegL", new Vector3(-0.2f, -0.1f, 0f));
            Bone(hips, "LegR", new Vector3(0.2f, -0.1f, 0f));
            Bone(hips, "Tail", new Vector3(0f, 0f, -0.3f));
            if (skin)
            {
                var points = new List<Vector3>();
                for (int x = -3; x <= 3; x++)
                    for (int z = -8; z <= 8; z++)
                    {
                        points.Add(new Vector3(x * 0.1f, 1f, z * 0.1f));
                        points.Add(new Vector3(x * 0.1f, 0.4f, z * 0.1f));
                    }
                Mesh mesh = new Mesh { vertices = points.ToArray() };
                mesh.RecalculateBounds();
                Bone(visual, "body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
            }
            go.AddComponent<ZNetView>();
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.direction = 2;
            body.radius = 0.4f;
            body.height = 1.6f;
            body.center = new Vector3(0f, 0.7f, 0f);
            go.AddComponent<Humanoid>().m_name = "$enemy_" + name.ToLowerInvariant();
            go.AddComponent<MonsterAI>().m_randomMoveRange = 0f;
            Tameable tame = go.AddComponent<Tameable>();
            scene.Keep(go);
            if (tamed) tame.Tame();
            return tame;
        }

        private static ItemDrop.ItemData HandleItem() => RidingHandles.ItemDrop.m_itemData.Clone();

        private static ItemDrop[] Dropped() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.name == RidingHandles.ItemPrefab + "(Clone)").ToArray();

        // The player puts a riding handle on the creature, as using the item on it does, and a frame runs.
        private static RidingHandle PutOn(Scene scene, Tameable tame)
        {
            Assert.True(tame.UseItem(scene.Player, HandleItem()));
            scene.Frames(1);
            return tame.GetComponentInChildren<RidingHandle>(true);
        }

        private static GameObject Touch(Tameable tame) => tame.transform.Find("sylero_riding_handle_touch").gameObject;

        private static string LastMessage => MessageHud.instance.m_lastText;

        // A press of the use key (alt-use with alt), held for one frame.
        private static void PressUse(Scene scene, bool alt)
        {
            scene.Button("AltPlace", alt);
            scene.Button("Use", true);
            scene.Frames(1);
            scene.Button("Use", false);
            scene.Button("AltPlace", false);
        }

        private static void Near(Vector3 expected, Vector3 actual, float within = 0.002f)
        {
            Assert.True((expected - actual).magnitude <= within, "expected " + expected.ToString("F3") + ", got " + actual.ToString("F3"));
        }

        // A spot table line: prefab | where | kind | pose | half width | seat bone | seat on it | - | seat on the root
        // | grip bone | grip | rotation | - | height.
        private static string Row(string prefab, string where, string pose, string seatBone, string seat, string seatRoot) =>
            $"{prefab}|{where}|s|{pose}|0.45|{seatBone}|{seat}|-|{seatRoot}|{seatBone}|0,0.3,0.25|0,0,0,1|-|0.12";

        private static Dictionary<string, string> Aliases() =>
            (Dictionary<string, string>)typeof(HandleSpots).GetField("s_alias", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // Rows given by the test go into the mod's spot table; Load reads the shipped table (the game's creatures) again after.
        private static void Table(params string[] lines)
        {
            HandleSpots.Load();
            HandleSpots.Parse(string.Join("\n", lines), HandleSpots.Table, Aliases());
        }

        [Fact]
        public void H1_RidingHandleItem()
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(RidingHandles.ItemPrefab);
            Assert.NotNull(prefab);
            Assert.Same(prefab, ZNetScene.instance.GetPrefab(RidingHandles.ItemPrefab));
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Riding handle", shared.m_name);
            Assert.Equal("sylero_ridinghandle_icon", shared.m_icons[0].texture.name);
            Assert.Equal(1, shared.m_maxStackSize);
            // A copy: the lox saddle keeps its own name and look.
            GameObject saddle = ObjectDB.instance.GetItemPrefab("SaddleLox");
            Assert.Equal("$item_saddle_lox", saddle.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.True(saddle.transform.Find("attach/model").GetComponent<MeshRenderer>().enabled);

            // On the ground: the saddle's look hidden and its collider gone, the grip and a box of its own instead.
            Transform attach = prefab.transform.Find("attach");
            Assert.False(attach.Find("model").GetComponent<MeshRenderer>().enabled);
            Assert.Null(attach.Find("model").GetComponent<BoxCollider>());
            Assert.NotNull(attach.Find("sylero_handle_look/parts/bar/grip"));
            Assert.Equal(new Vector3(0.28f, 0.22f, 0.16f), attach.Find("sylero_collider").GetComponent<BoxCollider>().size);

            // Made at a workbench for "Handle recipe", usable while "Riding handles" is on.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == prefab.GetComponent<ItemDrop>());
            Assert.True(recipe.m_enabled);
            Assert.Equal(new[] { "LeatherScraps:4", "DeerHide:2" },
                recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount).ToArray());
        }

        [Fact]
        public void H2_HandleAsASaddle()
        {
            using var scene = new Scene();
            Tameable boar = Beast(scene, "Boar");
            Sadle handle = boar.m_saddle;
            Assert.True(RidingHandles.IsHandle(handle));
            Assert.False(handle.gameObject.activeSelf);

            ItemDrop.ItemData item = HandleItem();
            scene.Player.GetInventory().AddItem(item);
            Assert.True(boar.UseItem(scene.Player, item));
            Assert.True(boar.HaveSaddle());
            Assert.True(handle.gameObject.activeSelf);
            Assert.False(scene.Player.GetInventory().ContainsItem(item));
            scene.Frames(1);

            // Looking at the handle's box (above the back) shows the saddle's text, with the handle's take-off line;
            // the use key rides.
            GameObject touch = Touch(boar);
            Assert.True(touch.activeInHierarchy);
            Bounds box = touch.GetComponent<BoxCollider>().bounds;
            Vector3 aim = new Vector3(box.center.x, box.max.y - 0.05f, box.min.z + 0.05f);
            scene.LookAt(aim);
            Assert.Same(touch, scene.Player.GetHoverObject());
            string hover = scene.Player.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText();
            Assert.Equal(handle.GetHoverText(), hover);
            Assert.Contains("Remove handle", hover);
            PressUse(scene, false);
            Assert.Same(handle, scene.Player.GetDoodadController());
            scene.Player.StopDoodadControl();

            // Alt-use takes it off: hidden again, and the handle item dropped by the creature.
            scene.Player.transform.position = Vector3.zero;
            scene.LookAt(aim);
            PressUse(scene, true);
            Assert.False(boar.HaveSaddle());
            Assert.False(handle.gameObject.activeSelf);
            ItemDrop[] dropped = Dropped();
            foreach (ItemDrop d in dropped) scene.Keep(d);
            Assert.Single(dropped);
        }

        [Fact]
        public void H2_WrongCasesAndAMissingItem()
        {
            using var scene = new Scene();
            Player p = scene.Player;

            Tameable lox = scene.Lox().GetComponent<Tameable>();
            Assert.True(lox.UseItem(p, HandleItem()));
            Assert.Equal("It wears its own saddle", LastMessage);
            Assert.False(lox.HaveSaddle());

            Tameable wild = Beast(scene, "Boar", tamed: false);
            Assert.True(wild.UseItem(p, HandleItem()));
            Assert.Equal("Tame it first", LastMessage);
            Assert.False(wild.HaveSaddle());

            // No mind of its own: no handle, so nothing to ride.
            GameObject calf = scene.Keep(new GameObject("Calf"));
            calf.AddComponent<ZNetView>();
            calf.AddComponent<Humanoid>();
            Tameable plain = calf.AddComponent<Tameable>();
            plain.Tame();
            Assert.Null(plain.m_saddle);
            Assert.True(plain.UseItem(p, HandleItem()));
            Assert.Equal("This creature can't be ridden", LastMessage);

            Tameable boar = Beast(scene, "Boar");
            RidingHandles.Enabled.Value = false;
            try
            {
                Assert.True(boar.UseItem(p, HandleItem()));
                Assert.Equal("Riding handles are turned off in this world", LastMessage);
                Assert.False(boar.HaveSaddle());
            }
            finally { RidingHandles.Enabled.Value = true; }

            // A handle whose item is missing comes off without dropping anything.
            Assert.True(boar.UseItem(p, HandleItem()));
            boar.m_saddleItem = null;
            Assert.True(boar.DropSaddle(p.transform.position));
            Assert.False(boar.HaveSaddle());
            Assert.Empty(Dropped());
        }

        [Fact]
        public void H3_SeatFitAndPlacement()
        {
            using var scene = new Scene();
            Table(Row("Stag", "Back", "M", Spine, "0,0.3,0", "0,1.05,-0.05"),
                  Row("Stag", "Shoulders", "L", Spine + "/Spine1", "0,0.25,0", "0,1,0.3"));
            try
            {
                Tameable stag = Beast(scene, "Stag");
                RidingHandle rh = PutOn(scene, stag);
                Transform seat = stag.m_saddle.m_attachPoint;
                Assert.Equal("Spine", rh.transform.parent.name);
                Near(new Vector3(0f, 0.3f, 0f), rh.transform.localPosition);
                Assert.Equal("attach_moose", stag.m_saddle.m_attachAnimation);
                // The moose pose's body sits 0.17 m above the spot.
                Near(rh.transform.position + new Vector3(0f, 0.17f - 0.294f, 0.014f), seat.position);
                Vector3 was = seat.position;

                RidingHandles.SeatUp.Value = 0.2f;
                RidingHandles.SeatForward.Value = 0.1f;
                scene.Frames(1);
                Near(was + new Vector3(0f, 0.2f, 0.1f), seat.position);

                RidingHandles.SpotPerCreature.Value = "Stag:Shoulders";
                Assert.Equal("Spine1", rh.transform.parent.name);
                Assert.Equal("attach_lox", stag.m_saddle.m_attachAnimation);
                RidingHandles.Pose.Value = RiderPose.Asksvin;
                Assert.Equal("attach_asksvin", stag.m_saddle.m_attachAnimation);
                RidingHandles.SpotPerCreature.Value = "";
                RidingHandles.Spot.Value = HandleSpot.Shoulders;
                Assert.Equal("Spine1", rh.transform.parent.name);
            }
            finally
            {
                RidingHandles.SeatUp.Value = 0f;
                RidingHandles.SeatForward.Value = 0f;
                RidingHandles.SpotPerCreature.Value = "";
                RidingHandles.Spot.Value = HandleSpot.Back;
                RidingHandles.Pose.Value = RiderPose.Auto;
                HandleSpots.Load();
            }
        }

        [Theory]
        [InlineData("Boar|Back|s|M|0.4|Hips|0,0.3,0|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|-|0.15", "Boar", HandleSpot.Back, 's', "attach_moose")]
        [InlineData("boar|SHOULDERS||L|0.4|Hips|0,0.3,0|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|-|0.15", "Boar", HandleSpot.Shoulders, 's', "attach_lox")]
        [InlineData("Wolf|Head|h|x|0.2|Head|0,0.3,0|-|0,1,0|Head|0,0.1,0.1|0,0,0,1|-|0.15", "Wolf", HandleSpot.Head, 'h', "attach_asksvin")]
        [InlineData("# Boar|Back|s|M|0.4|Hips|0,0.3,0|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|-|0.15", null, HandleSpot.Back, ' ', null)]
        [InlineData("Boar|Back|s|M|0.4|Hips|0,0.3,0|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|0.15", null, HandleSpot.Back, ' ', null)]
        [InlineData("Boar|Tail|s|M|0.4|Hips|0,0.3,0|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|-|0.15", null, HandleSpot.Back, ' ', null)]
        [InlineData("Boar|Back|s|M|0,4|Hips|0,0.3,0|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|-|0.15", null, HandleSpot.Back, ' ', null)]
        [InlineData("Boar|Back|s|M|0.4|Hips|0,0.3|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|-|0.15", null, HandleSpot.Back, ' ', null)]
        public void H3_SpotTableLines(string line, string prefab, HandleSpot where, char kind, string pose)
        {
            var table = new Dictionary<string, Dictionary<HandleSpot, HandleSpots.Row>>(System.StringComparer.OrdinalIgnoreCase);
            var alias = new Dictionary<string, string>();
            // A good line next to it still loads, whatever this one does.
            HandleSpots.Parse(line + "\nDeer|Back|s|M|0.3|Hips|0,0.2,0|-|0,0.9,0|Hips|0,0.2,0.2|0,0,0,1|-|0.14", table, alias);
            Assert.True(table.ContainsKey("Deer"));
            if (prefab == null)
            {
                Assert.Single(table);
                return;
            }
            HandleSpots.Row row = table[prefab][where];
            Assert.Equal(kind, row.Kind);
            Assert.Equal(pose, row.Pose);
            Assert.Equal(0.15f, row.GripHeight, 3);
            Assert.Equal(new Vector3(0f, 0.3f, 0f), row.SeatLocal);
        }

        [Theory]
        [InlineData("Boar", "Boar")]
        [InlineData("Boar_Tame_2", "Boar")]
        [InlineData("Boar_Cub", "Boar_Cub")]
        [InlineData("Piglet", "Boar")]
        [InlineData("Piglet_Young", "Boar")]
        [InlineData("Hog", null)]
        [InlineData("_Boar", null)]
        [InlineData("BoarX", null)]
        [InlineData("", null)]
        public void H3_RowsByStemAndAlias(string prefab, string rowsOf)
        {
            Table("Boar|Back|s|M|0.4|Hips|0,0.3,0|-|0,1,0|Hips|0,0.3,0.2|0,0,0,1|-|0.15",
                  "Boar_Cub|Back|s|A|0.2|Hips|0,0.2,0|-|0,0.5,0|Hips|0,0.2,0.2|0,0,0,1|-|0.1",
                  "=Piglet|Boar", "=Hog|Pig", "=Bad|Boar|x");
            try
            {
                var rows = HandleSpots.RowsFor(prefab);
                if (rowsOf == null) Assert.Null(rows);
                else Assert.Same(HandleSpots.Table[rowsOf], rows);
                Assert.False(Aliases().ContainsKey("Bad"));
            }
            finally { HandleSpots.Load(); }
        }

        // Where the table has nothing usable the creature is measured: its whole body, or the simple read of its bones.
        [Fact]
        public void H3_FitFallbacks()
        {
            using var scene = new Scene();
            Table(Row("Stag", "Back", "M", Spine, "0,0.3,0", "0,1.05,-0.05"),
                  Row("Elk", "Back", "M", "Visual/Armature/Nowhere", "0,0.3,0", "0,1.05,-0.05"));
            try
            {
                Transform stag = Beast(scene, "Stag").transform;
                // Asked for its shoulders, with only its back in the table: its back.
                HandleSpots.Spot spot = HandleSpots.Find("Stag", stag, HandleSpot.Shoulders, out string how);
                Assert.Equal("fitted to its body", how);
                Assert.Equal("Spine", spot.SeatBone.name);
                Assert.False(spot.FromBones);

                // A row naming a bone it doesn't have: the whole body fit, from its skin.
                Transform elk = Beast(scene, "Elk").transform;
                spot = HandleSpots.Find("Elk", elk, HandleSpot.Back, out how);
                Assert.Equal("fitted from its bones", how);
                Assert.True(spot.FromBones && spot.Metric);
                Assert.Equal("its mesh", spot.Measured);
                Assert.Equal(1f, spot.SeatRoot.y, 3);
                Assert.Equal("Spine", spot.SeatBone.name);

                // No skin to read: from its bones; no head either: on top of its body capsule.
                Transform bare = Beast(scene, "Bare", skin: false, head: false).transform;
                spot = HandleSpots.Find("Bare", bare, HandleSpot.Back, out how);
                Assert.Equal("its bones", spot.Measured);
                Assert.Equal(0.7f + 0.4f, spot.SeatRoot.y, 3);
                // No head but skin to read: on its skin.
                Transform headless = Beast(scene, "Headless", head: false).transform;
                spot = HandleSpots.Find("Headless", headless, HandleSpot.Back, out how);
                Assert.Equal("its mesh", spot.Measured);
                Assert.Equal(1f, spot.SeatRoot.y, 3);

                // "Whole body fit" off: the simple read.
                RidingHandles.WholeBody.Value = false;
                spot = HandleSpots.Find("Elk", elk, HandleSpot.Back, out how);
                Assert.True(spot.FromBones);
                Assert.False(spot.Metric);
            }
            finally
            {
                RidingHandles.WholeBody.Value = true;
                HandleSpots.Load();
            }
        }

        [Fact]
        public void H4_GripLookAndHolding()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Tameable boar = Beast(scene, "Boar");
            PutOn(scene, boar);
            Transform grip = boar.transform.Find(Spine + "/sylero_riding_handle_grip");
            foreach (string part in new[] { "pad", "strapL", "strapR", "rivetL", "rivetR", "bar/grip", "bar/capL", "bar/capR" })
                Assert.NotNull(grip.Find("parts/" + part));
            Transform bar = grip.Find("parts/bar");
            Vector3 rest = bar.localPosition;

            // The rider's hands, and an axe in the right one.
            VisEquipment hands = p.gameObject.AddComponent<VisEquipment>();
            hands.m_leftHand = Bone(p.transform, "hand_L", new Vector3(-0.15f, 0.5f, 0.4f));
            hands.m_rightHand = Bone(p.transform, "hand_R", new Vector3(0.15f, 0.5f, 0.4f));
            ItemDrop.ItemData axe = ObjectDB.instance.GetItemPrefab("lox_bite").GetComponent<ItemDrop>().m_itemData.Clone();
            p.GetInventory().AddItem(axe);
            p.EquipItem(axe);
            try
            {
                scene.Ride(boar.GetComponent<Character>());
                Assert.Null(p.m_rightItem);
                scene.Frames(2);
                Near((hands.m_leftHand.position + hands.m_rightHand.position) * 0.5f, bar.position);

                p.StopDoodadControl();
                Assert.Same(axe, p.m_rightItem);
                scene.Frames(1);
                Near(rest, bar.localPosition);
            }
            finally
            {
                p.UnequipItem(axe);
                p.GetInventory().RemoveItem(axe);
                Object.Destroy(hands.m_leftHand.gameObject);
                Object.Destroy(hands.m_rightHand.gameObject);
                Object.Destroy(hands);
            }
        }

        [Fact]
        public void H5_HeadSeatWithSteadyCamera()
        {
            using var scene = new Scene();
            // The player stands on the ground behind a game troll wearing a riding handle, with the default settings.
            scene.Ground(0f, 40f);
            Tameable troll = scene.Spawn("Troll", new Vector3(0f, 0f, 2f)).GetComponent<Tameable>();
            troll.Tame();
            troll.GetComponent<MonsterAI>().m_randomMoveRange = 0f;   // it stands still, facing ahead
            RidingHandle rh = PutOn(scene, troll);
            Transform head = troll.transform.Find("Visual/Armature/Root/Hips/Spine/Spine1/Neck/Head");
            Assert.Equal('h', rh.Spot.Kind);
            Assert.Same(head, rh.transform.parent);

            // Its head is out of reach: looking up at the top of its back, above its shoulders, finds the handle,
            // and the use key seats the player on its head.
            scene.LookAt(head.parent.parent.position + Vector3.up * 0.45f);
            Assert.Same(Touch(troll), scene.Player.GetHoverObject());
            scene.Frames(1);
            Assert.Contains("] Ride", Hud.instance.m_hoverName.text);
            PressUse(scene, false);
            Assert.Same(troll.m_saddle, scene.Player.GetDoodadController());
            Assert.Contains(m_game.Lines, l => l.Contains("Seat: you get on the Troll by looking at its back (3.51 m up)"));
            scene.Frames(5);
            Transform seat = troll.m_saddle.m_attachPoint;
            Vector3 seatWas = seat.position, handleWas = rh.transform.position;

            // The head nods, rolls and sways half a metre aside: the seat goes with it, upright, facing the body's way.
            head.localRotation = Quaternion.Euler(30f, 20f, 25f);
            head.localPosition += new Vector3(0.5f, 0f, 0f);
            scene.Frames(1);
            Assert.True(Quaternion.Angle(troll.transform.rotation, seat.rotation) < 0.01f);
            Near(seatWas + (rh.transform.position - handleWas), seat.position);

            // The camera's eye lags behind, towards where the seat was, no more than 1.5 m from it.
            GameCamera cam = GameCamera.instance;
            float distance = cam.m_distance;
            Vector3 eye = cam.GetOffsetedEyePos();
            cam.m_distance = 0f;
            Vector3 firstPerson = cam.GetOffsetedEyePos();
            cam.m_distance = distance;
            Vector3 shift = eye - firstPerson;
            Assert.InRange(shift.x, -0.5f, -0.1f);
            Assert.True(shift.magnitude <= HeadSeat.CamGap);
        }

        [Fact]
        public void H6_SteadyBackSeat()
        {
            using var scene = new Scene();
            Tameable boar = Beast(scene, "Boar");
            RidingHandle rh = PutOn(scene, boar);
            scene.Ride(boar.GetComponent<Character>());
            scene.Frames(2);
            Transform spine = boar.transform.Find(Spine), seat = boar.m_saddle.m_attachPoint;
            Assert.Same(spine, rh.transform.parent);
            Vector3 was = seat.position;

            // The back bobs and sways: the seat copies it that very frame.
            spine.localPosition += new Vector3(0.2f, 0.1f, 0f);
            scene.Frames(1);
            Near(was + new Vector3(0.2f, 0.1f, 0f), seat.position);

            // Off, it follows smoothed, slowest side to side.
            BackSeat.Steady.Value = false;
            try
            {
                spine.localPosition -= new Vector3(0.2f, 0.1f, 0f);
                scene.Frames(1);
                Assert.True(seat.position.x > was.x + 0.15f);
            }
            finally { BackSeat.Steady.Value = true; }
            scene.Player.StopDoodadControl();

            // A back seat on a neck goes behind where the neck starts, on top of the back there.
            Tameable drake = Beast(scene, "Drake");
            Transform spine1 = drake.transform.Find(Spine + "/Spine1");
            Bone(spine1.Find("Neck"), "Neck2", new Vector3(0f, 0.1f, 0.2f));
            Table(Row("Drake", "Back", "M", Spine + "/Spine1/Neck/Neck2", "0,0.3,0", "0,1.25,0.7"));
            try
            {
                rh = PutOn(scene, drake);
                Assert.Same(spine1, rh.Spot.SeatBone);
                Assert.Same(spine1, rh.transform.parent);
                // Behind the neck's first bone (0.5 m ahead of the middle), as high as the 1 m high back.
                Assert.InRange(rh.Spot.SeatRoot.z, 0.2f, 0.45f);
                Assert.InRange(rh.Spot.SeatRoot.y, 0.95f, 1.15f);
            }
            finally { HandleSpots.Load(); }
        }
    }
}
