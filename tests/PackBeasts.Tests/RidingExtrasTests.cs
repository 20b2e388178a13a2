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
    }
}
