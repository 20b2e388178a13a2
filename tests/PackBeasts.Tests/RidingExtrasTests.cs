/*
 * Tests the riding extras in a scene built by the test fixtures: held-forward and auto-run
 * movement, key hints, seating between physics steps, wing folding in a dive, the speedometer, the
 * riding log, camera distance and levelling, get-off speed limits and frozen-body warnings. After
 * those come the pure rule classes these features rest on: RideRules, SpeedReadout, RideCamera,
 * GetOffRules, WingMath and MountPace. Scene tests feed the player's controls one frame at a time
 * and then read mount state, HUD objects or the GameFixture's shared log. Settings are static and
 * shared across the Game collection, so tests that change them restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PackBeasts.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class RidingExtrasTests
    {
        /// <summary>
        /// The fixture whose Lines list collects every log line; LogMark and LogSince use it so a
        /// test only sees what its own steps wrote.
        /// </summary>
        private readonly GameFixture m_game;

        public RidingExtrasTests(GameFixture game) { m_game = game; }

        // The player's controls for one frame, then the frame.
        private static void Drive(Scene scene, Vector3 move, int frames = 1, bool run = false, bool autoRun = false, bool crouch = false)
        {
            // Each frame sets the controls again before it runs, so a key counts as held only for
            // the frames it is passed in.
            for (int i = 0; i < frames; i++)
            {
                // After the move come seven unused flags, then crouch, run and auto-run in that
                // order, then one more unused flag.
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
            // The body, neck, head and tail bones come first; the wing bones are added after them,
            // so the renderer's bone list holds both.
            var bones = new List<Transform> { hips, hips.Find("Spine"), spine1, spine1.Find("Neck"), spine1.Find("Neck/Neck1"), spine1.Find("Neck/Neck1/Head"), hips.Find("Tail") };
            foreach (int side in new[] { -1, 1 })
            {
                string s = side < 0 ? "L" : "R";
                Transform at = spine1;
                // Each wing hangs off Spine1: the root sits 0.5 m out and 0.2 m up, then each of
                // the next two bones is 1.5 m further out. Wing1 therefore sits 1.5 m out from the
                // wing root, and RD17 measures that as its reach.
                Vector3[] steps = { new Vector3(side * 0.5f, 0.2f, 0f), new Vector3(side * 1.5f, 0f, 0f), new Vector3(side * 1.5f, 0f, 0f) };
                for (int i = 0; i < steps.Length; i++)
                {
                    // The three bones on each side are named Wing, Wing1 and Wing2, with .L or .R
                    // after the name, the form the wing finder matches.
                    var bone = new GameObject("Wing" + (i == 0 ? "" : i.ToString()) + "." + s).transform;
                    // SetParent with false keeps the local offset as given, so every bone is
                    // placed relative to the one before it.
                    bone.SetParent(at, false);
                    bone.localPosition = steps[i];
                    bones.Add(bone);
                    at = bone;
                }
            }
            // The wings count as skinned only because they appear in a SkinnedMeshRenderer's bone
            // list on the visual.
            c.transform.Find("Visual").gameObject.AddComponent<SkinnedMeshRenderer>().bones = bones.ToArray();
            // TakeOff puts the mount in the air, so the flying-only features such as diving and
            // wing folding apply to it.
            c.TakeOff();
            return c;
        }

        // The player runs the mount ahead, frame by frame; the test does the physics engine's part, which the
        // stand-in doesn't simulate: the mount's body moves by its velocity.
        private static void RunCarried(Scene scene, Character c, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                scene.Player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                scene.Frames(1);
                // Without this step the mount's position would never change, so its measured
                // movement would stay at zero even while its body reports a speed.
                c.transform.position += c.GetComponent<Rigidbody>().linearVelocity * Host.FrameTime;
            }
        }

        // The physics engine's collision message to every part of the object that takes it.
        private static void Collide(GameObject go, Collision collision)
        {
            // Reflection finds OnCollisionEnter of any visibility that takes exactly one
            // Collision; components without one get null and are skipped by the ?. call.
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                b.GetType().GetMethod("OnCollisionEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null, new[] { typeof(Collision) }, null)?.Invoke(b, new object[] { collision });
        }

        /// <summary>
        /// The count is read under a lock on the list, so a later LogSince sees exactly the lines
        /// added after this mark.
        /// </summary>
        private int LogMark() { lock (m_game.Lines) return m_game.Lines.Count; }

        /// <summary>
        /// The copy is made inside the lock, so the test can search it while new lines keep
        /// arriving.
        /// </summary>
        private List<string> LogSince(int mark) { lock (m_game.Lines) return m_game.Lines.Skip(mark).ToList(); }

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void RD14_HoldForwardToMove()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            Sadle sadle = lox.GetComponent<Tameable>().m_saddle;
            // The mark is taken before getting on, so the lines written on mounting and auto-run
            // are included.
            int mark = LogMark();
            scene.Ride(lox);

            // Held forward, it walks; let go, the stop is sent and it rolls to a stop.
            Drive(scene, Vector3.forward, 60);
            // Run isn't held, so a held forward gives Walk.
            Assert.Equal(Sadle.Speed.Walk, sadle.m_speed);
            Assert.True(lox.m_currentVel.magnitude > 1f);
            // One frame with no direction is enough to send the stop and start the roll.
            Drive(scene, Vector3.zero);
            Assert.Equal(Sadle.Speed.Stop, sadle.m_speed);
            Assert.True(MountPace.Gliding(lox));

            // The auto-run button keeps it going hands-free, with the run key running; back ends it.
            Drive(scene, Vector3.zero, 1, autoRun: true);
            Drive(scene, Vector3.zero, 30);
            Assert.Equal(Sadle.Speed.Walk, sadle.m_speed);
            // One frame of the run key while cruising switches the cruise from walking to running.
            Drive(scene, Vector3.zero, 1, run: true);
            Assert.Equal(Sadle.Speed.Run, sadle.m_speed);
            Drive(scene, Vector3.back);
            Assert.Equal(Sadle.Speed.Stop, sadle.m_speed);
            // The 180 quiet frames show that the cruise, once ended by back, does not come back.
            Drive(scene, Vector3.zero, 180);
            Assert.Equal(Sadle.Speed.Stop, sadle.m_speed);

            // Getting off after more than 5 s of riding writes the ride's summary.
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
            // A key name is put in for AutoRun so the hint must show "Q"; the finally block
            // removes it again.
            ZInput.m_keyNames["AutoRun"] = "Q";
            try
            {
                scene.Ride(lox);
                // Two frames give the hint rows time to be built and shown after getting on.
                scene.Frames(2);
                Transform root = hints.transform.Find("sylero_RideHints");
                Assert.NotNull(root);
                Assert.True(root.gameObject.activeSelf);
                Transform row = root.Find("Row0");
                var shown = new Dictionary<string, string>();
                // Only active items are counted, mapping each hint's label to its key text, so a
                // hidden hint can't shadow a shown one with the same label.
                foreach (Transform item in row)
                    if (item.gameObject.activeSelf)
                        shown[item.Find("Text").GetComponent<TMP_Text>().text] = item.Find("Key").GetComponent<TMP_Text>().text;
                Assert.Equal("Q", shown["Auto-run"]);
                Assert.Equal("Jump", shown["Jump"]);
                Assert.Equal("Crouch", shown["Get off"]);
                Assert.Equal("H", shown["Wait"]);
                // The first entry read from the row is expected to be the attack hint.
                Assert.Equal("Attack", shown.First().Value);

                scene.Player.StopDoodadControl();
                scene.Frames(1);
                // Getting off hides the whole hint root again.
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
            // The body's own interpolation is kept, so the test can check it is put back on
            // getting off.
            RigidbodyInterpolation own = body.interpolation;
            Assert.NotEqual(RigidbodyInterpolation.Interpolate, own);
            scene.Ride(lox);
            scene.Frames(1);
            Assert.Equal(RigidbodyInterpolation.Interpolate, body.interpolation);

            // A frame shorter than a physics step: the game doesn't seat the player, the camera's frame does.
            lox.transform.position += new Vector3(0.3f, 0f, 0.4f);
            EngineLoop.Frame(0.005f);
            // The player still ends up exactly on the seat, to four decimals, so the seating has
            // to happen in the frame itself.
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
            // This path and the Wing.L and Wing1.L names follow the bones that Flyer builds.
            Transform wing = flyer.transform.Find("Visual/Armature/Root/Hips/Spine/Spine1/Wing.L");
            Transform hand = wing.Find("Wing1.L");
            Quaternion spread = wing.localRotation;
            // The reach is the root-to-hand direction in the mount's own frame; spread, it is
            // about -1.5 m along x on the left side.
            Vector3 Reach() => flyer.transform.InverseTransformDirection(hand.position - wing.position);
            Assert.True(Reach().x < -1f);
            scene.Ride(flyer);

            // Crouch held dives it nose down by Dive tilt; the wings sweep back along its body.
            scene.Button("Crouch", true);
            Drive(scene, Vector3.forward, 60);
            Assert.InRange(Riding.Pitch(flyer.transform.rotation), 39f, 40f);
            WingFolder folder = flyer.GetComponent<WingFolder>();
            Assert.True(folder.enabled);
            // A z below -1 means the hand now points back along the body instead of out to the
            // side.
            Assert.True(Reach().z < -1f);
            Assert.True(Quaternion.Angle(spread, wing.localRotation) > 30f);

            // Levelled out, they spread again and the bones are put back as they were.
            scene.Button("Crouch", false);
            Drive(scene, Vector3.forward, 60);
            Assert.False(folder.enabled);
            // The rotation must match exactly, not just be close, because the bones are restored
            // rather than eased back.
            Assert.Equal(spread, wing.localRotation);
            Assert.Contains(m_game.Lines, l => l.Contains("Fold wings in a dive: the Wyvern folds its wings in a dive"));
        }

        [Fact]
        public void RD18_Speedometer()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            // Metres per second at the top centre; the finally block puts back km/h at the bottom
            // centre.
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
                // With run held for 200 frames the lox settles at 10 m/s.
                Assert.Equal(10f, speed, 1);
                // The number keeps one decimal in m/s, and the unit is drawn at 70% size.
                Assert.Equal("10.0<size=70%> m/s</size>", meter.Find("Box/Text").GetComponent<TMP_Text>().text);
                var box = (RectTransform)meter.Find("Box");
                Assert.Equal(new Vector2(0.5f, 1f), box.anchorMin);
                // Top centre anchors the box at x 0.5, y 1 and sets it 120 units down from the top
                // edge.
                Assert.Equal(new Vector2(0f, -120f), box.anchoredPosition);

                scene.Player.StopDoodadControl();
                scene.Frames(1);
                Assert.False(meter.gameObject.activeSelf);
                // 200 frames of 20 ms make 4 s, and 10 m/s times 3.6 gives the 36 km/h top speed.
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
            // The 1.2 scale shows up in the mount line as its drawn size.
            lox.transform.localScale = Vector3.one * 1.2f;
            int mark = LogMark();
            scene.Ride(lox);
            Drive(scene, Vector3.forward, 220, run: true);
            // One crouch frame is enough to get off; the log line names the crouch key as the
            // reason.
            Drive(scene, Vector3.zero, 1, crouch: true);
            Assert.Null(scene.Player.GetDoodadController());
            List<string> log = LogSince(mark);
            Assert.Contains(log, l => l.Contains("Riding watch: you got on the Lox (its own saddle; at home in water: no, drawn at 1.2 times its model size"));
            Assert.Contains(log, l => l.Contains("Riding watch: Lox for 4 s: speed ") && l.Contains("your keys: forward 100%"));
            // The line reports that the lox reached 90% of its 10.0 m/s run speed from standing,
            // on land.
            Assert.Contains(log, l => l.Contains("Riding watch: the Lox, on land, went from standing to full speed forward (90% of 10.0 m/s)"));
            Assert.Contains(log, l => l.Contains("Riding watch: Lox for ") && l.EndsWith("you got off: the crouch key."));
        }

        [Fact]
        public void RD20_CameraDistanceWhileRiding()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            GameCamera camera = GameCamera.instance;
            // The player's own camera distance is put back in the finally block.
            float own = camera.m_distance;
            try
            {
                // Auto: out to 2.5 times the lox's 3.5 m body, past the game's 6 m.
                scene.Ride(lox);
                // A distance inside the riding range, 8 m under the 8.75 m cap, is left alone.
                camera.m_distance = 8f;
                scene.Frames(1);
                Assert.Equal(8f, camera.m_distance);
                camera.m_distance = 20f;
                // 200 frames are enough for the eased pull-in from 20 m to settle on 8.75 m, which
                // is 2.5 times 3.5.
                scene.Frames(200);
                Assert.Equal(8.75f, camera.m_distance, 2);
                // The game's own maximum is left at 6 m; the riding cap is kept separately from
                // it.
                Assert.Equal(6f, camera.m_maxDistance);

                // Off, it eases back in to the game's 6 m.
                scene.Player.StopDoodadControl();
                scene.Frames(10);
                // Ten frames after getting off the distance sits between the two limits, so it
                // eases back instead of snapping.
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
            // The tilt counter is read after 40 diving frames; the next five frames should each
            // add exactly one.
            int levelled = CameraLevel.TiltFrames;
            Drive(scene, Vector3.forward, 5);
            scene.Button("Crouch", false);

            // Tipped 40 degrees nose down with the mount, the player's eye swings forward; the camera turns
            // around a level point straight above the seat instead, and stays upright.
            Assert.InRange(Riding.Pitch(p.transform.rotation), 39f, 40f);
            Vector3 tipped = p.m_eye.position - p.transform.position;
            // The pivot's x and z are zero, so it sits straight above the seat, while the eye
            // offset has moved more than 1 m forward.
            Vector3 pivot = camera.GetCameraBaseOffset(p);
            Assert.True(tipped.z > 1f);
            Assert.Equal(0f, pivot.z, 3);
            Assert.Equal(0f, pivot.x, 3);
            Assert.Equal(5, CameraLevel.TiltFrames - levelled);
            Assert.Equal(0f, Vector3.Angle(Vector3.up, camera.transform.up), 1);
            Assert.Contains(m_game.Lines, l => l.Contains("Level camera on flying mounts: the camera stays upright while you ride the Lox through the air"));

            // Looking to the side in the dive: on, the camera stays upright; off, the game leans it with what
            // you ride, so it tips with the diving flyer.
            p.m_lookYaw = Quaternion.Euler(0f, 90f, 0f);
            scene.Button("Crouch", true);
            Drive(scene, Vector3.forward, 20);
            Assert.Equal(0f, Vector3.Angle(Vector3.up, camera.transform.up), 1);
            // With the setting off, the camera is expected to lean 35 to 40 degrees, about as far
            // as the 40-degree dive.
            CameraLevel.On.Value = false;
            try
            {
                Drive(scene, Vector3.forward, 50);
                Assert.InRange(Vector3.Angle(Vector3.up, camera.transform.up), 35f, 40f);
            }
            finally
            {
                CameraLevel.On.Value = true;
            }
        }

        [Fact]
        public void RD22_NoSpeedBoostOnGettingOff()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            Player p = scene.Player;
            Rigidbody mine = p.GetComponent<Rigidbody>();
            // Mount speed 2 doubles the 10 m/s run speed seen in RD18, so the lox reaches 20 m/s.
            MountPace.MountSpeed.Value = 2f;
            int mark = LogMark();
            try
            {
                // Off a lox running 20 m/s you keep your own 7 m/s and a quarter of its speed: 12 m/s, along the ground.
                scene.Ride(lox);
                // RunCarried moves the body by hand, so the speed measured from its movement
                // matches the 20 m/s its body reports.
                RunCarried(scene, lox, 200);
                Assert.Equal(20f, lox.GetComponent<Rigidbody>().linearVelocity.magnitude, 1);
                // The crouch flag sets off the get-off at once, before any frame runs, so the
                // speed set on getting off can be read before it changes.
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false);
                Assert.Null(p.GetDoodadController());
                // 7 m/s on foot plus a quarter of 20 gives 12.
                Assert.Equal(12f, mine.linearVelocity.magnitude, 1);
                Assert.Equal(0f, mine.linearVelocity.y);
                // The 15 frames let the get-off line be written; the cut is 20 minus 12, which is
                // 8.
                scene.Frames(15);
                Assert.Contains(LogSince(mark), l => l.Contains("Getting off the Lox: it really moved 20.0 m/s") && l.Contains("kept 12.0 m/s") && l.Contains("cut 8.0 m/s"));

                // A flyer going 30 m/s, over its own 12, bumps into you: along the bump you keep its own speed.
                Character flyer = scene.Spawn("Lox", p.transform.position + new Vector3(0f, 0f, -3f)).GetComponent<Character>();
                flyer.TakeOff();
                flyer.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 30f);
                mine.linearVelocity = new Vector3(0f, 0f, 20f);
                // An impulse of 20 along +z takes 8 off along the bump, the cut that leaves its
                // own 12, matching CapBump's worked case.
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
        public void GetOffSpeed_AFastFlyerUnderfootCarriesAtItsOwnSpeedAndHitsAreNamed()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Rigidbody mine = p.GetComponent<Rigidbody>();
            int mark = LogMark();

            // Standing on a flyer going 30 m/s, over its own 12: it carries you at 12.
            Character flyer = scene.Spawn("Lox", p.transform.position - new Vector3(0f, 3.5f, 0f)).GetComponent<Character>();
            flyer.TakeOff();
            flyer.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 30f);
            scene.Frames(1);
            Assert.True(p.IsOnGround());
            // Along z the player gets the flyer's own top of 12 m/s, not the 30 m/s it is really
            // going.
            Assert.Equal(12f, mine.linearVelocity.z, 2);
            Assert.Contains(LogSince(mark), l => l.Contains("Flyer under you: you stand on a Lox, going 30.0 m/s along the ground (its own top flying speed 12.0)"));

            // A hit that throws you past 20 m/s is named with the speed.
            p.Damage(new HitData { m_pushForce = 40f, m_dir = Vector3.right, m_attacker = flyer });
            // 25 m/s is past the 20 m/s that Spike treats as a spike along the ground.
            mine.linearVelocity = new Vector3(25f, 0f, 0f);
            scene.Frames(1);
            Assert.Contains(LogSince(mark), l => l.Contains("Speed spike: you went 25.0 m/s") && l.Contains("a hit from Lox (flying) (push force 40) pushed you"));
        }

        [Fact]
        public void RD23_NameFrozenBodies()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            scene.Ride(lox);
            // Making the ridden body kinematic is what sets off the engine's warning about setting
            // its speed.
            lox.GetComponent<Rigidbody>().isKinematic = true;
            int mark = LogMark();

            // The engine's warning, as it writes it when code sets the speed of a frozen body.
            Debug.LogWarning("Setting linear velocity of a kinematic body is not supported.");
            scene.Frames(1);
            List<string> log = LogSince(mark);
            // The burst counts two bodies within 100 m: the lox and the attached player.
            Assert.Contains(log, l => l.Contains("Physics warnings (burst ") && l.Contains("within 100 m of you: 2;"));
            Assert.Contains(log, l => l.Contains("Physics warnings: Lox, 3 m away") && l.Contains("your game runs it; tamed creature, level 1") && l.Contains("PackBeasts: ridden (saddle), you ride it"));
            Assert.Contains(log, l => l.Contains("Physics warnings: Player, ") && l.Contains("you, attached (riding or sitting)"));

            // For two seconds the game's code is watched, and what ran on a frozen body named, and whose code set
            // its speed or spin (here the test's own, as another mod's would); then it is let go.
            // The burst ends after ten quiet seconds.
            lox.GetComponent<Rigidbody>().angularVelocity = Vector3.up;
            lox.GetComponent<Rigidbody>().linearVelocity = Vector3.forward;
            // 110 frames make 2.2 s, just past the two seconds the game's code is watched.
            scene.Frames(110);
            Assert.Contains(LogSince(mark), l => l.Contains("Physics warnings: caught in 2 s (0 warnings meanwhile): Player, ") && l.Contains("Player.UpdateAttach (a player riding or sitting) ran on it"));
            Assert.Contains(LogSince(mark), l => l.Contains("Physics warnings: caught in 2 s (0 warnings meanwhile): Lox, ") && l.Contains("its speed was set 2 times by RidingExtrasTests.RD23_NameFrozenBodies"));
            // No Harmony patch owned by the kinematic watch may remain, which shows the watch is
            // taken off once it reports.
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners), o => o == "sylero.PackBeasts.kinematicwatch");
            // 450 more frames make 9 s; counting from the warning that is 11.2 s, past the ten
            // quiet seconds that close the burst.
            scene.Frames(450);
            Assert.Contains(LogSince(mark), l => l.Contains("Physics warnings: burst ") && l.Contains("ended: 1 warnings"));
        }

        // ---------------------------------------------------------------- the rules they rest on

        [Theory]
        [InlineData(0.6f, false, false, false, RideRules.SpeedStop, RideRules.SpeedWalk)]
        [InlineData(0.6f, true, false, false, RideRules.SpeedStop, RideRules.SpeedRun)]
        [InlineData(0.5f, true, false, false, RideRules.SpeedRun, RideRules.SpeedStop)]
        [InlineData(-1f, true, false, false, RideRules.SpeedRun, RideRules.SpeedStop)]
        [InlineData(0f, false, false, true, RideRules.SpeedStop, RideRules.SpeedWalk)]
        [InlineData(0f, true, true, true, RideRules.SpeedStop, RideRules.SpeedRun)]
        [InlineData(0f, false, true, false, RideRules.SpeedStop, RideRules.SpeedTurn)]
        [InlineData(0f, false, true, false, RideRules.SpeedTurn, RideRules.SpeedTurn)]
        [InlineData(0f, false, true, false, RideRules.SpeedWalk, RideRules.SpeedStop)]
        [InlineData(0f, false, true, false, RideRules.SpeedRun, RideRules.SpeedStop)]
        public void HeldSpeed_MovesOnlyWhileHeldOrCruising(float ahead, bool run, bool block, bool cruise, int last, int expected)
        {
            // From these rows: forward has to be over 0.5 to move, and run picks Run over Walk;
            // back or no input stops. Cruise moves even with no forward and with block held. Block
            // alone turns from Stop or Turn, but stops a Walk or a Run.
            Assert.Equal(expected, RideRules.HeldSpeed(ahead, run, block, cruise, last));
        }

        /// <summary>
        /// Cruise arguments in order: cruise now, the auto-run key, forward, back; then the result
        /// and the reason it gives.
        /// </summary>
        [Theory]
        [InlineData(false, true, false, false, true, "the auto-run key")]
        [InlineData(true, true, false, false, false, "the auto-run key again")]
        [InlineData(true, true, true, true, false, "the auto-run key again")]
        [InlineData(true, false, false, false, true, null)]
        [InlineData(true, false, true, false, false, "forward pressed")]
        [InlineData(true, false, false, true, false, "back pressed")]
        [InlineData(true, false, true, true, false, "forward pressed")]
        [InlineData(false, false, true, true, false, null)]
        public void CruiseAfter_TheKeyTogglesForwardOrBackEnds(bool cruise, bool autoRun, bool forward, bool back, bool expected, string why)
        {
            // The key toggles cruise and takes priority over forward and back; while cruising,
            // forward wins over back as the reason. When nothing changes the reason is null, even
            // if keys are held while cruise is off.
            Assert.Equal(expected, RideRules.CruiseAfter(cruise, autoRun, forward, back, out string said));
            Assert.Equal(why, said);
        }

        /// <summary>
        /// MsTenths and ClimbTenths are tenths, so -7 shows as -0.7. The dot flag picks " · " over
        /// three spaces between parts. Arrows picks "↑" over "Diving" for the climb. Water names
        /// what the height is measured to, and stamina is shown only when it is 0 or more.
        /// </summary>
        [Theory]
        [InlineData(SpeedometerUnits.KmPerHour, 36, 0, false, 0, 0, false, -1, true, true, "36<size=70%> km/h</size>")]
        [InlineData(SpeedometerUnits.MetresPerSecond, 0, 125, false, 0, 0, false, -1, true, true, "12.5<size=70%> m/s</size>")]
        [InlineData(SpeedometerUnits.MetresPerSecond, 0, -7, false, 0, 0, false, -1, true, true, "-0.7<size=70%> m/s</size>")]
        [InlineData(SpeedometerUnits.Both, 45, 125, false, 0, 0, false, -1, true, true, "45<size=70%> km/h · </size>12.5<size=70%> m/s</size>")]
        [InlineData(SpeedometerUnits.Both, 45, 125, false, 0, 0, false, -1, true, false, "45<size=70%> km/h   </size>12.5<size=70%> m/s</size>")]
        [InlineData(SpeedometerUnits.KmPerHour, 36, 0, true, 34, 12, false, -1, true, true, "36<size=70%> km/h</size>\n<size=80%>↑ 3.4 m/s · 12 m above ground</size>")]
        [InlineData(SpeedometerUnits.KmPerHour, 36, 0, true, -7, 5, true, -1, false, false, "36<size=70%> km/h</size>\n<size=80%>Diving 0.7 m/s   5 m above water</size>")]
        [InlineData(SpeedometerUnits.KmPerHour, 36, 0, true, 0, 5, false, -1, true, true, "36<size=70%> km/h</size>\n<size=80%>Level · 5 m above ground</size>")]
        [InlineData(SpeedometerUnits.KmPerHour, 36, 0, false, 0, 0, false, 40, true, true, "36<size=70%> km/h</size>\n<size=80%>Stamina 40%</size>")]
        [InlineData(SpeedometerUnits.KmPerHour, 36, 0, false, 0, 0, false, -1, true, true, "36<", 3)]      // a short buffer takes what fits
        [InlineData(SpeedometerUnits.KmPerHour, 1234, 0, false, 0, 0, false, -1, true, true, "<si", 3)]    // and never part of a number
        public void SpeedReadout_Compose(SpeedometerUnits units, int kmh, int msTenths, bool flying, int climb, int height, bool water, int stamina, bool arrows, bool dot, string expected, int room = 256)
        {
            var shown = new SpeedReadout.Shown { Units = units, Kmh = kmh, MsTenths = msTenths, Flying = flying, ClimbTenths = climb, Height = height, OverWater = water, Stamina = stamina };
            char[] buf = new char[room];
            // Compose writes into the buffer and returns how many characters it wrote. With only
            // three slots, "36<" fits, but a number too long to fit is left out whole, and the tag
            // that follows takes its place.
            Assert.Equal(expected, new string(buf, 0, SpeedReadout.Compose(buf, shown, arrows, dot)));
        }

        [Fact]
        public void SpeedReadout_NextSettlesWithHysteresis()
        {
            SpeedReadout.Shown Read(SpeedReadout.Shown last, bool have, SpeedometerUnits units, float speed, float stamina = -1f)
                => SpeedReadout.Next(last, have, units, speed, false, 0f, 0f, false, stamina);

            SpeedReadout.Shown now = Read(default, false, SpeedometerUnits.MetresPerSecond, 12.44f);
            Assert.Equal(124, now.MsTenths);
            // With 124 shown, 12.46 still shows 124 and 12.47 moves it to 125, so a reading has to
            // pass the midpoint by a margin before it changes.
            Assert.Equal(124, Read(now, true, SpeedometerUnits.MetresPerSecond, 12.46f).MsTenths);
            Assert.Equal(125, Read(now, true, SpeedometerUnits.MetresPerSecond, 12.47f).MsTenths);
            // Other units: nothing to settle against.
            Assert.Equal(125, Read(now, true, SpeedometerUnits.Both, 12.46f).MsTenths);
            Assert.Equal(45, Read(now, true, SpeedometerUnits.Both, 12.46f).Kmh);
            // No reading, or a backwards one, shows 0; stamina is capped at 100 and left out below 0.
            Assert.Equal(0, Read(now, true, SpeedometerUnits.MetresPerSecond, float.NaN).MsTenths);
            Assert.Equal(0, Read(now, true, SpeedometerUnits.MetresPerSecond, -3f).MsTenths);
            Assert.Equal(100, Read(now, true, SpeedometerUnits.KmPerHour, 1f, 150f).Stamina);
            Assert.Equal(-1, Read(now, true, SpeedometerUnits.KmPerHour, 1f, -1f).Stamina);
            // A huge value is capped at Most. -12.25 at one decimal is -122.5, which comes out as
            // -123, so the midpoint is rounded away from zero here.
            Assert.Equal(SpeedReadout.Most, SpeedReadout.Step(1e9f, 0));
            Assert.Equal(-123, SpeedReadout.Step(-12.25f, 1));
        }

        /// <summary>
        /// ClearAbove and ClearBelow take the boxes, how many of them to read, the readout's left
        /// and right edges (820 to 1100), the 1080 screen height, a 10 gap, a 24 floor and the
        /// usual place. They return the position and a bit mask of the boxes in the way.
        /// </summary>
        [Theory]
        [InlineData(850f, 40f, 1070f, 60f, true, 70f, 1)]        // the stamina bar under it: just above
        [InlineData(0f, 40f, 300f, 200f, true, 175f, 0)]         // off to the side: its usual place
        [InlineData(850f, 900f, 1070f, 950f, true, 175f, 0)]     // high up: not in the way at the bottom
        [InlineData(850f, 40f, 1070f, 400f, true, 175f, 0)]      // taller than a quarter of the screen: left out
        [InlineData(850f, 300f, 1070f, 520f, true, 486f, 1)]     // never above 45% of the screen
        [InlineData(760f, 1000f, 1160f, 1040f, false, 90f, 1)]   // the boss bar over it: just below
        [InlineData(850f, 40f, 1070f, 60f, false, 120f, 0)]      // low down: not in the way at the top
        [InlineData(850f, 1075f, 1070f, 1080f, false, 24f, 1)]   // never nearer the edge than the floor
        public void SpeedReadout_PlacedClearOfTheHud(float xMin, float yMin, float xMax, float yMax, bool bottom, float expected, int used)
        {
            var pieces = new[] { new SpeedReadout.Box(xMin, yMin, xMax, yMax) };
            // Worked: a bar from 40 to 60 under the readout puts it at 60 plus 10, which is 70. A
            // box taller than a quarter of 1080 (270) is ignored, and the result is capped at 45%
            // of 1080, which is 486. Below is measured from the top: a bar from 1000 to 1040 gives
            // 1080 minus 1000 plus 10, which is 90.
            float at = bottom
                ? SpeedReadout.ClearAbove(pieces, 1, 820f, 1100f, 1080f, 10f, 24f, 175f, out int mask)
                : SpeedReadout.ClearBelow(pieces, 1, 820f, 1100f, 1080f, 10f, 24f, 120f, out mask);
            Assert.Equal(expected, at);
            Assert.Equal(used, mask);

            // Of several, the one reaching highest counts; each one in the way is marked.
            var several = new[] { new SpeedReadout.Box(850f, 40f, 1070f, 60f), new SpeedReadout.Box(0f, 0f, 100f, 500f), new SpeedReadout.Box(900f, 50f, 1000f, 110f) };
            // The highest box in the way reaches 110, so the readout goes to 120. The middle box
            // lies outside 820 to 1100, so only bits 0 and 2 are set.
            Assert.Equal(120f, SpeedReadout.ClearAbove(several, 3, 820f, 1100f, 1080f, 10f, 24f, 175f, out mask));
            Assert.Equal(0b101, mask);
        }

        /// <summary>
        /// Blank, null and any case of "auto" give NaN, meaning automatic, without a complaint. A
        /// comma counts as a decimal point. Negative values give 0, the game's own distance, and
        /// other numbers are clamped to 1 through 100. Text, NaN and Infinity give NaN and are
        /// flagged as bad.
        /// </summary>
        [Theory]
        [InlineData("Auto", float.NaN, false)]
        [InlineData(" auto ", float.NaN, false)]
        [InlineData("", float.NaN, false)]
        [InlineData(null, float.NaN, false)]
        [InlineData("12,5", 12.5f, false)]
        [InlineData("0", 0f, false)]
        [InlineData("-3", 0f, false)]
        [InlineData("0.5", 1f, false)]
        [InlineData("500", 100f, false)]
        [InlineData("far", float.NaN, true)]
        [InlineData("NaN", float.NaN, true)]
        [InlineData("Infinity", float.NaN, true)]
        public void RideCamera_Parse(string text, float expected, bool bad)
        {
            Assert.Equal(expected, RideCamera.Parse(text, out bool wasBad));
            Assert.Equal(bad, wasBad);
        }

        [Theory]
        [InlineData(0f, 6f, 6f, 4f, 6f)]             // 0: the game's own
        [InlineData(12f, 6f, 6f, 4f, 12f)]           // metres: as set
        [InlineData(3f, 6f, 6f, 4f, 3f)]             // even below the game's own
        [InlineData(float.NaN, 6f, 6f, 4f, 10f)]     // Auto: 2.5 times its height
        [InlineData(float.NaN, 6f, 6f, 1f, 6f)]      // never less than the game's own
        [InlineData(float.NaN, 6f, 6f, -3f, 6f)]
        [InlineData(float.NaN, 6f, 6f, 20f, 30f)]    // at most 30 m while the ships' most isn't higher
        [InlineData(float.NaN, 6f, 20f, 20f, 20f)]   // at most the ships' most when that is higher
        [InlineData(float.NaN, 40f, 6f, 20f, 40f)]   // the game's own wins over the 30 m
        public void RideCamera_For(float setting, float gameMax, float boatMax, float height, float expected)
        {
            // Auto is 2.5 times the height, so 4 m gives 10 and RD20's 3.5 m lox gives 8.75. Each
            // case must also return a non-empty reason for the choice.
            Assert.Equal(expected, RideCamera.For(setting, gameMax, boatMax, height, out string why), 3);
            Assert.False(string.IsNullOrEmpty(why));
        }

        [Theory]
        [InlineData(0f, 0f, 20f, 0f, 0f, 20f, 7f, 0.25f, 0f, 0f, 12f)]      // off a fast mount: own speed and a quarter of its
        [InlineData(0f, 0f, 8f, 0f, 0f, 8f, 7f, 0.25f, 0f, 0f, 8f)]         // never cut below what it moved
        [InlineData(0f, 0f, 12.4f, 0f, 0f, 20f, 7f, 0.25f, 0f, 0f, 12.4f)]  // a small overshoot passes
        [InlineData(0f, 0f, 30f, 0f, 0f, 20f, 7f, 2f, 0f, 0f, 20f)]         // the share is at most all of it
        [InlineData(0f, 0f, 10f, 0f, 0f, 10f, -5f, 0f, 0f, 0f, 0f)]         // no own speed, no share: nothing along
        [InlineData(3f, 5f, 4f, 3f, 5f, 4f, 7f, 0.25f, 3f, 0f, 4f)]         // never upwards
        [InlineData(0f, -20f, 0f, 0f, -20f, 0f, 7f, 0.25f, 0f, -12f, 0f)]   // down: the same share of its dive
        [InlineData(0f, -3f, 0f, 0f, -20f, 0f, 7f, 0.25f, 0f, -3f, 0f)]     // a slower fall stays
        public void GetOffRules_Keep(float vx, float vy, float vz, float rx, float ry, float rz, float onFoot, float share, float ex, float ey, float ez)
        {
            // Worked: 20 m/s along the ground with 7 on foot and a quarter share keeps 7 plus 5,
            // which is 12. With a share of 2, no more than the mount's own 20 is kept. Speed under
            // the cap, or a small overshoot such as 12.4, passes. Upward speed is dropped, and a
            // dive is limited the same way as speed along the ground.
            Vector3 kept = GetOffRules.Keep(new Vector3(vx, vy, vz), new Vector3(rx, ry, rz), onFoot, share);
            Assert.Equal(0f, Vector3.Distance(new Vector3(ex, ey, ez), kept), 3);
        }

        [Fact]
        public void GetOffRules_OnFootMeasuredAndReal()
        {
            Assert.Equal(7f, GetOffRules.OnFoot(7f, 1f));
            Assert.Equal(7f, GetOffRules.OnFoot(7f, 0f));
            // A factor of 3 gives 15 rather than 21, and a speed of 0.2 is raised to 1.
            Assert.Equal(15f, GetOffRules.OnFoot(7f, 3f));
            Assert.Equal(1f, GetOffRules.OnFoot(0.2f, 1f));

            // 2 m covered in 0.1 s measures 20 m/s. No time passing, or 100 m covered in one
            // second, gives false and a zero speed.
            Assert.True(GetOffRules.Measured(Vector3.zero, 1f, new Vector3(0f, 0f, 2f), 1.1f, out Vector3 v));
            Assert.Equal(20f, v.z, 3);
            Assert.False(GetOffRules.Measured(Vector3.zero, 1f, new Vector3(0f, 0f, 2f), 1f, out v));
            Assert.False(GetOffRules.Measured(Vector3.zero, 1f, new Vector3(0f, 0f, 100f), 2f, out v));
            Assert.Equal(Vector3.zero, v);

            Vector3 moved = new Vector3(0f, -1f, 20f), body = new Vector3(0f, -5f, 8f);
            Assert.Equal(Vector3.zero, GetOffRules.Real(false, moved, false, body));
            Assert.Equal(body, GetOffRules.Real(false, moved, true, body));
            Assert.Equal(moved, GetOffRules.Real(true, moved, false, body));
            // Real uses whichever of the moved and body speeds it has. With both, it takes the
            // vertical part from the movement and the part along the ground from the body.
            Assert.Equal(new Vector3(0f, -1f, 8f), GetOffRules.Real(true, moved, true, body));
        }

        [Fact]
        public void GetOffRules_FlyerBumps()
        {
            // 12.5 against 10 does not count as sped up but 12.6 does, so the threshold is 25%
            // over.
            Assert.False(GetOffRules.SpedUp(12.5f, 10f));
            Assert.True(GetOffRules.SpedUp(12.6f, 10f));

            Vector3 back = new Vector3(0f, 0f, 1f);
            // An impulse of 20 against the flyer's own 12 cuts 8 along the bump direction and
            // leaves the sideways 1. A smaller impulse of 3 cuts all 3. Speed already moving away
            // from the bump is not cut.
            Assert.Equal(new Vector3(1f, 0f, 12f), GetOffRules.CapBump(new Vector3(1f, 0f, 20f), back, 20f, 12f, out float cut));
            Assert.Equal(8f, cut);
            Assert.Equal(new Vector3(0f, 0f, 17f), GetOffRules.CapBump(new Vector3(0f, 0f, 20f), back, 3f, 12f, out cut));
            Assert.Equal(3f, cut);
            Assert.Equal(new Vector3(0f, 0f, -5f), GetOffRules.CapBump(new Vector3(0f, 0f, -5f), back, 20f, 12f, out cut));
            Assert.Equal(0f, cut);

            // Speed along the ground over the limit is returned as the excess, so 12 over 8 gives
            // 4. A negative limit returns all of the speed.
            Assert.Equal(new Vector3(4f, 0f, 0f), GetOffRules.GroundExcess(new Vector3(12f, 0f, 0f), 8f));
            Assert.Equal(Vector3.zero, GetOffRules.GroundExcess(new Vector3(6f, 0f, 0f), 8f));
            Assert.Equal(new Vector3(6f, 0f, 0f), GetOffRules.GroundExcess(new Vector3(6f, 0f, 0f), -1f));
        }

        [Theory]
        [InlineData(25f, 0f, false, true)]
        [InlineData(20f, 0f, false, false)]
        [InlineData(0f, 25f, false, true)]
        [InlineData(0f, -25f, false, false)]
        [InlineData(15f, -25f, false, false)]
        [InlineData(21f, -25f, false, true)]
        [InlineData(0f, -25f, true, true)]
        public void GetOffRules_Spike(float along, float up, bool justOff, bool spike)
        {
            // Along the ground, over 20 is a spike and 20 is not. Upward, 25 is a spike. A 25 m/s
            // fall counts only just after getting off, and its downward part adds nothing to a 15
            // m/s ground speed.
            Assert.Equal(spike, GetOffRules.Spike(new Vector3(along, up, 0f), justOff));
        }

        // A bird-like skeleton: body, head, tail, and a wing of three bones on each side, all skinned.
        private static Skel Bird(bool backwards)
        {
            var s = new Skel();
            float f = backwards ? -1f : 1f;
            // Each Add gives the name, parent index (-1 for none), whether the bone is skinned,
            // its position and its rotation, and returns the new index, so each wing bone hangs
            // off the one before it.
            int body = s.Add("Body", -1, true, new Vector3(0f, 1f, 0f), Quaternion.identity);
            // The backwards flag flips the head and tail along z, so the tests cover a creature
            // whose skeleton faces -z.
            s.Add("Head", body, true, new Vector3(0f, 1.2f, f), Quaternion.identity);
            s.Add("Tail", body, true, new Vector3(0f, 1f, -1.5f * f), Quaternion.identity);
            foreach (string side in new[] { "L", "R" })
            {
                float x = side == "L" ? -1f : 1f;
                int at = body;
                float[] reach = { 0.3f, 1.5f, 3f };
                for (int i = 0; i < reach.Length; i++)
                    at = s.Add("Wing" + (i == 0 ? "" : i.ToString()) + "." + side, at, true, new Vector3(x * reach[i], 1.2f, 0f), Quaternion.identity);
            }
            // Done is called once all the bones are added, before any WingMath call reads the
            // skeleton.
            s.Done();
            return s;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WingMath_FoldPoseSweepsEachBoneBackAlongItsSide(bool backwards)
        {
            Skel s = Bird(backwards);
            // FindWings has to find exactly two wings of three bones each, so FoldPose returns six
            // bones.
            List<WingPlan> wings = WingMath.FindWings(s, true, out string why);
            Assert.Equal(2, wings.Count);
            // Orient takes the facing found from the skeleton and the bone positions, and must run
            // before FoldPose.
            WingMath.Orient(s, wings, WingMath.Facing(s), i => s.Pos[i]);
            List<FoldBone> pose = WingMath.FoldPose(s, wings);
            Assert.Equal(6, pose.Count);

            // Each folded bone, put on its folded parent (the creature for a wing's root), points where it aims:
            // out to its own side a little, the upper arm and the hand back towards the tail, the forearm forward.
            var world = new Quaternion[pose.Count];
            float tail = backwards ? 1f : -1f;
            for (int i = 0; i < pose.Count; i++)
            {
                FoldBone b = pose[i];
                // Every parent comes earlier in the list, so the world rotations can be built in
                // one pass. A wing root's parent is -1, and its pose is already relative to the
                // creature.
                Assert.True(b.Root ? b.Parent == -1 : b.Parent >= 0 && b.Parent < i);
                world[i] = b.Root ? b.Pose : world[b.Parent] * b.Pose;
                // Each bone's axis, once rotated into place, must lie within one degree of its
                // aim. The aim keeps the bone's side of the body, and its z must be over 0.8:
                // towards the tail, or away from it for Wing1.
                Assert.InRange(Vector3.Angle(world[i] * b.Axis, b.Aim), 0f, 1f);
                Assert.Equal(Math.Sign(s.Pos[b.Index].x), Math.Sign(b.Aim.x));
                bool forearm = s.Names[b.Index].StartsWith("Wing1");
                Assert.True(b.Aim.z * (forearm ? -tail : tail) > 0.8f);
            }
        }

        // ---------------------------------------------------------------- MountPace's branches on top of RideRules

        [Theory]
        [InlineData("Lox(Clone)", "Lox=2", 2f)]
        [InlineData("Lox(Clone)", "$enemy_lox=3", 3f)]
        [InlineData("Lox(Clone)", "$enemy_lox=3, Lox=2", 2f)]
        [InlineData("Lox_calf(Clone)", "Lox=2, $enemy_lox=3", 2f)]
        [InlineData("Lox(Clone)", "Wolf=4", 1.5f)]
        [InlineData("Lox(Clone)", "", 1.5f)]
        public void MountPace_SpeedListedByPrefabBeforeName(string objectName, string list, float expected)
        {
            // Each case sets a mount speed of 1.5 and a per-creature list; a creature with no
            // entry in the list keeps the 1.5.
            using var scene = new Scene();
            Character lox = scene.Lox();
            lox.gameObject.name = objectName;
            MountPace.MountSpeed.Value = 1.5f;
            MountPace.PerCreature.Value = list;
            try
            {
                // An entry for the prefab name, the object name without "(Clone)", is chosen over
                // one for the creature's name token, whatever their order in the list.
                Assert.Equal(expected, MountPace.SpeedFactorOf(lox), 3);
            }
            finally
            {
                MountPace.MountSpeed.Value = 1f;
                MountPace.PerCreature.Value = "";
            }
        }

        [Fact]
        public void MountPace_GlideEndsWithAReasonOnlyWhileRolling()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            scene.Ride(lox);
            Drive(scene, Vector3.forward, 100);
            Drive(scene, Vector3.zero);
            Assert.True(MountPace.Gliding(lox));
            // A reason given while the mount is gliding ends the glide and is kept in GlideEnded.
            MountPace.EndGlide("you pressed back");
            Assert.False(MountPace.Gliding(lox));
            Assert.Equal("you pressed back", MountPace.GlideEnded);

            // A fresh stop clears the reason; a roll that came to a stop by itself has none to end with.
            MountPace.EndGlide(null);
            Assert.Null(MountPace.GlideEnded);
            Drive(scene, Vector3.forward, 100);
            Drive(scene, Vector3.zero, 100);
            Assert.False(MountPace.Gliding(lox));
            // This roll ended by itself, so a reason given afterwards is not kept.
            Assert.True(MountPace.GlideSteps > 0);
            MountPace.EndGlide("you got off");
            Assert.Null(MountPace.GlideEnded);
        }

        [Fact]
        public void MountPace_StartGlideDeclines()
        {
            using var scene = new Scene();
            Character lox = scene.Lox();
            try
            {
                // 0.2 m/s is too slow to glide, and 6 m/s backwards is also declined.
                lox.m_currentVel = lox.transform.forward * 0.2f;
                Assert.False(MountPace.StartGlide(lox));
                lox.m_currentVel = -lox.transform.forward * 6f;
                Assert.False(MountPace.StartGlide(lox));
                lox.m_currentVel = lox.transform.forward * 6f;
                // A Stop setting of 0 turns gliding off even at 6 m/s forward. At 0.6 the glide
                // starts from the mount's 6 m/s.
                MountPace.Stop.Value = 0f;
                Assert.False(MountPace.StartGlide(lox));
                Assert.False(MountPace.Gliding(lox));
                MountPace.Stop.Value = 0.6f;
                Assert.True(MountPace.StartGlide(lox));
                Assert.Equal(6f, MountPace.GlideFrom, 3);
            }
            finally
            {
                // Stop is put back and any glide ended, so no glide state carries into another
                // test.
                MountPace.Stop.Value = 0.6f;
                MountPace.EndGlide(null);
            }
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void MountPace_SwimsWithoutTiringOnlyAtHomeInWater(bool avoidWater, bool tires)
        {
            using var scene = new Scene();
            // With the seabed at -9.5 the lox is in water deep enough to swim, which the assert
            // checks.
            scene.Ground(-9.5f, 200f);   // the seabed
            Character lox = scene.Lox(saddled: true);
            lox.GetBaseAI().m_avoidWater = avoidWater;
            Sadle sadle = lox.GetComponent<Tameable>().m_saddle;
            scene.Ride(lox);
            Drive(scene, Vector3.zero, 2);
            Assert.True(lox.IsSwimming());
            float was = sadle.GetStamina();
            Drive(scene, Vector3.zero, 50);
            // With avoidWater set, the lox is not at home in water and loses saddle stamina while
            // swimming; otherwise its stamina holds over the 50 frames.
            Assert.Equal(tires, sadle.GetStamina() < was);
        }

        [Theory]
        [InlineData(1.5f, 0.6f, true, true)]     // overstated on a creature drawn bigger: the true slope
        [InlineData(1f, 0.6f, true, false)]      // at its own size: as the game reads it
        [InlineData(1.5f, 1f, true, false)]      // not overstated
        [InlineData(1.5f, 0.6f, false, false)]   // the setting off
        public void MountPace_TrueSlopeForAnOverstatedTiltOnABiggerCreature(float scale, float tiltLength, bool on, bool trued)
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            lox.transform.localScale = Vector3.one * scale;
            // The tilt has the direction (0, 0.8, 0.6), a unit vector, times the given length.
            Vector3 tilt = new Vector3(0f, 0.8f, 0.6f) * tiltLength;
            MountPace.TrueSlope.Value = on;
            try
            {
                scene.Ride(lox);
                lox.m_groundTiltNormal = tilt;
                scene.Frames(1);
                // On a lox scaled 1.5 with the setting on, a 0.6 tilt is stretched back to length
                // 1. At scale 1, at length 1 or with the setting off, it is left as set. The
                // direction never changes.
                Assert.Equal(trued ? 1f : tiltLength, lox.m_groundTiltNormal.magnitude, 3);
                Assert.Equal(0f, Vector3.Angle(tilt, lox.m_groundTiltNormal), 2);
            }
            finally
            {
                MountPace.TrueSlope.Value = true;
            }
        }
    }
}
