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
    }
}
