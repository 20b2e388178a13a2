using System;
using System.Collections.Generic;
using System.Linq;
using PackBeasts.Example;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class RidingExtrasTests
    {
        private readonly GameFixture m_game;

        public RidingExtrasTests(GameFixture game) { m_game = game; }

        // The player's controls for one frame, then the frame.
        private static void Drive(Scene scene, Vector3 move, int frames = 1, bool run = false, bool autoRun = false, bool crouch = false)
        {
            for (int i = 0; i < frames; i++)
            {
                scene.Player.SetControls(move, false, false, false, false, false, false, false, crouch, run, autoRun, false);
                scene.Frames(1);
            }
        }

        // A saddled, tamed lox made into a flyer with a wing on each side (three bones each, skinned), in the air.
        // It goes by a name no prefab has, so its wings are read from itself.
        private static Character Flyer(Scene scene)
        {
            Character c = scene.Lox(saddled: true);
            c.gameObject.name = "Wyvern(Clone)";
            Transform hips = c.transform.Find("Visual/Armature/Root/Hips");
            Transform spine1 = hips.Find("Spine/Spine1");
            var bones = new List<Transform> { hips, hips.Find("Spine"), spine1, spine1.Find("Neck"), spine1.Find("Neck/Neck1"), spine1.Find("Neck/Neck1/Head"), hips.Find("Tail") };
            foreach (int side in new[] { -1, 1 })
            {
                string s = side < 0 ? "L" : "R";
                Transform at = spine1;
                Vector3[] steps = { new Vector3(side * 0.5f, 0.2f, 0f), new Vector3(side * 1.5f, 0f, 0f), new Vector3(side * 1.5f, 0f, 0f) };
                for (int i = 0; i < steps.Length; i++)
                {
                    var bone = new GameObject("Wing" + (i == 0 ? "" : i.ToString()) + "." + s).transform;
                    bone.SetParent(at, false);
                    bone.localPosition = steps[i];
                    bones.Add(bone);
                    at = bone;
                }
            }
            c.transform.Find("Visual").gameObject.AddComponent<SkinnedMeshRenderer>().bones = bones.ToArray();
            c.TakeOff();
            return c;
        }

        // The physics engine's part, which the stand-in doesn't simulate: a body moves by its velocity, frame by frame.
        private static void Carry(Scene scene, Character c, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                scene.Player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                scene.Frames(1);
                c.transform.position += c.GetComponent<Rigidbody>().linearVelocity * Host.FrameTime;
            }
        }

        // The physics engine's collision message to every part of the object that takes it.
        private static void Collide(GameObject go, Collision collision)
        {
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                b.GetType().GetMethod("OnCollisionEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null, new[] { typeof(Collision) }, null)?.Invoke(b, new object[] { collision });
        }

        private int LogMark() { lock (m_game.Lines) return m_game.Lines.Count; }

        private List<string> LogSince(int mark) { lock (m_game.Lines) return m_game.Lines.Skip(mark).ToList(); }

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void RD14_HoldForwardToMove()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            Sadle sadle = lox.GetComponent<Tameable>().m_saddle;
            int mark = LogMark();
            scene.Ride(lox);

            // Held forward, it walks; let go, the stop is sent and it rolls to a stop.
            Drive(scene, Vector3.forward, 60);
            Assert.Equal(Sadle.Speed.Walk, sadle.m_speed);
            Assert.True(lox.m_currentVel.magnitude > 1f);
            Drive(scene, Vector3.zero);
            Assert.Equal(Sadle.Speed.Stop, sadle.m_speed);
            Assert.True(MountPace.Gliding(lox));

            // The auto-run button keeps it going hands-free, with the run key running; back ends it.
            Drive(scene, Vector3.zero, 1, autoRun: true);
            Drive(scene, Vector3.zero, 30);
            Assert.Equal(Sadle.Speed.Walk, sadle.m_speed);
            Drive(scene, Vector3.zero, 1, run: true);
            Assert.Equal(Sadle.Speed.Run, sadle.m_speed);
            Drive(scene, Vector3.back);
            Assert.Equal(Sadle.Speed.Stop, sadle.m_speed);
            Drive(scene, Vector3.zero, 180);
            Assert.Equal(Sadle.Speed.Stop, sadle.m_speed);

            scene.Player.StopDoodadControl();
            List<string> log = LogSince(mark);
            Assert.Contains(log, l => l.Contains("Hold forward to move: auto-run on, on the Lox"));
            Assert.Contains(log, l => l.Contains("Hold forward to move: auto-run off") && l.Contains("back pressed"));
            Assert.Contains(log, l => l.Contains("of riding (you got off), on the Lox") && l.Contains("auto-run was on") && l.Contains("switched on 1 time"));
        }

        [Fact]
        public void RD15_RidingKeyHints()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            KeyHints hints = KeyHints.instance;
            ZInput.m_keyNames["AutoRun"] = "Q";
            try
            {
                scene.Ride(lox);
                scene.Frames(2);
                Transform root = hints.transform.Find("sylero_RideHints");
                Assert.NotNull(root);
                Assert.True(root.gameObject.activeSelf);
                Transform row = root.Find("Row0");
                var shown = new Dictionary<string, string>();
                foreach (Transform item in row)
                    if (item.gameObject.activeSelf)
                        shown[item.Find("Text").GetComponent<TMP_Text>().text] = item.Find("Key").GetComponent<TMP_Text>().text;
                Assert.Equal("Q", shown["Auto-run"]);
                Assert.Equal("Jump", shown["Jump"]);
                Assert.Equal("Crouch", shown["Get off"]);
                Assert.Equal("H", shown["Wait"]);
                Assert.Equal("Attack", shown.First().Value);

                scene.Player.StopDoodadControl();
                scene.Frames(1);
                Assert.False(root.gameObject.activeSelf);
            }
            finally
            {
                ZInput.m_keyNames.Remove("AutoRun");
            }
        }

        [Fact]
        public void RD16_SmoothRiding()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            Rigidbody body = lox.GetComponent<Rigidbody>();
            Transform seat = lox.GetComponent<Tameable>().m_saddle.m_attachPoint;
            RigidbodyInterpolation own = body.interpolation;
            Assert.NotEqual(RigidbodyInterpolation.Interpolate, own);
            scene.Ride(lox);
            scene.Frames(1);
            Assert.Equal(RigidbodyInterpolation.Interpolate, body.interpolation);

            // A frame shorter than a physics step: the game doesn't seat the player, the camera's frame does.
            lox.transform.position += new Vector3(0.3f, 0f, 0.4f);
            EngineLoop.Frame(0.005f);
            Assert.Equal(0f, Vector3.Distance(scene.Player.transform.position, seat.position), 4);

            scene.Player.StopDoodadControl();
            scene.Frames(1);
            Assert.Equal(own, body.interpolation);
        }

        [Fact]
        public void RD17_FoldWingsInADive()
        {
            using var scene = new Scene();
            Character flyer = Flyer(scene);
            Transform wing = flyer.transform.Find("Visual/Armature/Root/Hips/Spine/Spine1/Wing.L");
            Transform hand = wing.Find("Wing1.L");
            Quaternion spread = wing.localRotation;
            Vector3 Reach() => flyer.transform.InverseTransformDirection(hand.position - wing.position);
            Assert.True(Reach().x < -1f);
            scene.Ride(flyer);

            // Crouch held dives it nose down by Dive tilt; the wings sweep back along its body.
            scene.Button("Crouch", true);
            Drive(scene, Vector3.forward, 60);
            Assert.InRange(Riding.Pitch(flyer.transform.rotation), 39f, 40f);
            WingFolder folder = flyer.GetComponent<WingFolder>();
            Assert.True(folder.enabled);
            Assert.True(Reach().z < -1f);
            Assert.True(Quaternion.Angle(spread, wing.localRotation) > 30f);

            // Levelled out, they spread again and the bones are put back as they were.
            scene.Button("Crouch", false);
            Drive(scene, Vector3.forward, 60);
            Assert.False(folder.enabled);
            Assert.Equal(spread, wing.localRotation);
            Assert.Contains(m_game.Lines, l => l.Contains("Fold wings in a dive: the Wyvern folds its wings in a dive"));
        }

        [Fact]
        public void RD18_Speedometer()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            SpeedHud.Units.Value = SpeedometerUnits.MetresPerSecond;
            SpeedHud.Position.Value = SpeedometerPlace.TopCentre;
            int mark = LogMark();
            try
            {
                scene.Ride(lox);
                Drive(scene, Vector3.forward, 200, run: true);
                Transform meter = Hud.instance.m_rootObject.transform.Find("sylero_Speedometer");
                Assert.True(meter.gameObject.activeSelf);
                float speed = lox.GetComponent<Rigidbody>().linearVelocity.magnitude;
                Assert.Equal(10f, speed, 1);
                Assert.Equal("10.0<size=70%> m/s</size>", meter.Find("Box/Text").GetComponent<TMP_Text>().text);
                var box = (RectTransform)meter.Find("Box");
                Assert.Equal(new Vector2(0.5f, 1f), box.anchorMin);
                Assert.Equal(new Vector2(0f, -120f), box.anchoredPosition);

                scene.Player.StopDoodadControl();
                scene.Frames(1);
                Assert.False(meter.gameObject.activeSelf);
                Assert.Contains(LogSince(mark), l => l.Contains("Speedometer: you got off the Lox after 4 s: top speed 36 km/h"));
            }
            finally
            {
                SpeedHud.Units.Value = SpeedometerUnits.KmPerHour;
                SpeedHud.Position.Value = SpeedometerPlace.BottomCentre;
            }
        }

        [Fact]
        public void RD19_RidingWatchLog()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            lox.transform.localScale = Vector3.one * 1.2f;
            int mark = LogMark();
            scene.Ride(lox);
            Drive(scene, Vector3.forward, 220, run: true);
            Drive(scene, Vector3.zero, 1, crouch: true);
            Assert.Null(scene.Player.GetDoodadController());
            List<string> log = LogSince(mark);
            Assert.Contains(log, l => l.Contains("Riding watch: you got on the Lox (its own saddle; at home in water: no, drawn at 1.2 times its model size"));
            Assert.Contains(log, l => l.Contains("Riding watch: Lox for 4 s: speed ") && l.Contains("your keys: forward 100%"));
            Assert.Contains(log, l => l.Contains("Riding watch: the Lox, on land, went from standing to full speed forward (90% of 10.0 m/s)"));
            Assert.Contains(log, l => l.Contains("Riding watch: Lox for ") && l.EndsWith("you got off: the crouch key."));
        }

        [Fact]
        public void RD20_CameraDistanceWhileRiding()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            GameCamera camera = GameCamera.instance;
            float own = camera.m_distance;
            try
            {
                // Auto: out to 2.5 times the lox's 3.5 m body, past the game's 6 m.
                scene.Ride(lox);
                camera.m_distance = 8f;
                scene.Frames(1);
                Assert.Equal(8f, camera.m_distance);
                camera.m_distance = 20f;
                scene.Frames(200);
                Assert.Equal(8.75f, camera.m_distance, 2);
                Assert.Equal(6f, camera.m_maxDistance);

                // Off, it eases back in to the game's 6 m.
                scene.Player.StopDoodadControl();
                scene.Frames(10);
                Assert.InRange(camera.m_distance, 6.5f, 8.5f);
                scene.Frames(100);
                Assert.Equal(6f, camera.m_distance, 1);
            }
            finally
            {
                RideCamera.Distance.Value = "Auto";
                camera.m_distance = own;
            }
        }

        [Fact]
        public void RD21_LevelCameraOnFlyingMounts()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            lox.TakeOff();
            Player p = scene.Player;
            GameCamera camera = GameCamera.instance;
            scene.Ride(lox);
            scene.Button("Crouch", true);
            Drive(scene, Vector3.forward, 40);
            int levelled = CameraLevel.TiltFrames;
            Drive(scene, Vector3.forward, 5);
            scene.Button("Crouch", false);

            // Tipped 40 degrees nose down with the mount, the player's eye swings forward; the camera turns
            // around a level point above the seat instead, and stays upright.
            Assert.InRange(Riding.Pitch(p.transform.rotation), 39f, 40f);
            Vector3 tipped = p.m_eye.position - p.transform.position;
            Vector3 pivot = camera.GetCameraBaseOffset(p);
            Assert.True(tipped.z > 1f);
            Assert.True(pivot.z < 0f);
            Assert.Equal(0f, pivot.x, 3);
            Assert.Equal(5, CameraLevel.TiltFrames - levelled);
            Assert.Equal(0f, Vector3.Angle(Vector3.up, camera.transform.up), 1);
            Assert.Contains(m_game.Lines, l => l.Contains("Level camera on flying mounts: the camera stays upright while you ride the Lox through the air"));
        }

        [Fact]
        public void RD22_NoSpeedBoostOnGettingOff()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            Player p = scene.Player;
            Rigidbody mine = p.GetComponent<Rigidbody>();
            MountPace.MountSpeed.Value = 2f;
            int mark = LogMark();
            try
            {
                // Off a lox running 20 m/s you keep your own 7 m/s and a quarter of its speed: 12 m/s, along the ground.
                scene.Ride(lox);
                Carry(scene, lox, 200);
                Assert.Equal(20f, lox.GetComponent<Rigidbody>().linearVelocity.magnitude, 1);
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false);
                Assert.Null(p.GetDoodadController());
                Assert.Equal(12f, mine.linearVelocity.magnitude, 1);
                Assert.Equal(0f, mine.linearVelocity.y);
                scene.Frames(15);
                Assert.Contains(LogSince(mark), l => l.Contains("Getting off the Lox: it really moved 20.0 m/s") && l.Contains("kept 12.0 m/s") && l.Contains("cut 8.0 m/s"));

                // A flyer going 30 m/s, over its own 12, bumps into you: along the bump you keep its own speed.
                Character flyer = scene.Spawn("Lox", p.transform.position + new Vector3(0f, 0f, -3f)).GetComponent<Character>();
                flyer.TakeOff();
                flyer.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 30f);
                mine.linearVelocity = new Vector3(0f, 0f, 20f);
                Collide(p.gameObject, new Collision { collider = flyer.GetComponent<CapsuleCollider>(), impulse = new Vector3(0f, 0f, 20f) });
                scene.Frames(1);
                Assert.Contains(LogSince(mark), l => l.Contains("Flyer bump: the Lox (going 30.0 m/s, its own top flying speed 12.0) bumped you 20.0 m/s harder") && l.Contains("cut 8.0 m/s"));
            }
            finally
            {
                MountPace.MountSpeed.Value = 1f;
            }
        }

        [Fact]
        public void RD23_NameFrozenBodies()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            scene.Ride(lox);
            lox.GetComponent<Rigidbody>().isKinematic = true;
            int mark = LogMark();

            // The engine's warning, as it writes it when code sets the speed of a frozen body.
            Debug.LogWarning("Setting linear velocity of a kinematic body is not supported.");
            scene.Frames(1);
            List<string> log = LogSince(mark);
            Assert.Contains(log, l => l.Contains("Physics warnings (burst ") && l.Contains("within 100 m of you: 2;"));
            Assert.Contains(log, l => l.Contains("Physics warnings: Lox, 3 m away") && l.Contains("your game runs it; tamed creature, level 1") && l.Contains("PackBeasts: ridden (saddle), you ride it"));
            Assert.Contains(log, l => l.Contains("Physics warnings: Player, ") && l.Contains("you, attached (riding or sitting)"));

            // For two seconds the game's code is watched, and what ran on a frozen body named; then it is let go.
            // The burst ends after ten quiet seconds.
            scene.Frames(110);
            Assert.Contains(LogSince(mark), l => l.Contains("Physics warnings: caught in 2 s (0 warnings meanwhile): Player, ") && l.Contains("Player.UpdateAttach (a player riding or sitting) ran on it"));
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners), o => o == "sylero.PackBeasts.kinematicwatch");
            scene.Frames(450);
            Assert.Contains(LogSince(mark), l => l.Contains("Physics warnings: burst ") && l.Contains("ended: 1 warnings"));
        }
    }
}
