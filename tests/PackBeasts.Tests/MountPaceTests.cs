/*
 * Checks that a ridden, saddled lox with raised speed settings builds up to its scaled top speed
 * gradually and, once forward is let go, rolls to a stop instead of halting at once. The speed
 * settings are static and shared with the other Game-collection tests, so the test puts two of
 * them back in the finally block.
 */
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class MountPaceTests
    {
        public MountPaceTests(GameFixture game) { }

        private static void Hold(Player p, bool forward, int frames, Scene scene)
        {
            for (int i = 0; i < frames; i++)
            {
                // The true is the run key, held every frame together with forward or with no
                // direction at all.
                p.SetControls(forward ? Vector3.forward : Vector3.zero, false, false, false, false, false, false, false, false, true, false, false);
                scene.Frames(1);
            }
        }

        [Fact]
        public void RD13_MountPace()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            lox.SetLevel(3);
            MountPace.MountSpeed.Value = 1.5f;
            MountPace.PerStar.Value = 10f;
            MountPace.Ahead.Value = 1f;
            try
            {
                scene.Ride(lox);
                // Top speed is run speed times the 1.5 setting times the 1.2 that 10 per star
                // gives this level-3 lox; the next assert checks the combined factor of 1.8.
                float top = lox.m_runSpeed * 1.5f * 1.2f;
                Assert.Equal(1.5f * 1.2f, MountPace.SpeedFactorOf(lox), 3);

                // A tenth of a second in, it has gained no more than a tenth of its top speed.
                Hold(scene.Player, true, 5, scene);
                Assert.InRange(lox.m_currentVel.magnitude, 0.01f, top * 0.1f + 0.05f);
                Hold(scene.Player, true, 150, scene);
                Assert.Equal(top, lox.m_currentVel.magnitude, 1);

                // Letting go rolls it to a stop over Riding deceleration.
                Hold(scene.Player, false, 1, scene);
                Assert.True(MountPace.Gliding(lox));
                Hold(scene.Player, false, 10, scene);
                Assert.True(MountPace.GlideSteps > 0);
                Assert.InRange(lox.m_currentVel.magnitude, 0.3f, top);
                Hold(scene.Player, false, 100, scene);
                Assert.False(MountPace.Gliding(lox));
                Assert.Null(MountPace.GlideEnded);
            }
            finally
            {
                MountPace.MountSpeed.Value = 1f;
                MountPace.PerStar.Value = 0f;
            }
        }
    }
}
