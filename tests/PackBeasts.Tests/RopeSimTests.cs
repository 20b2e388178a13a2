using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    // The simulated rope (RopeSim): its chain of points, how it starts, and what each step keeps.
    [Collection("Game")]
    public class RopeSimTests
    {
        public RopeSimTests(GameFixture game) { }

        // A point every 0.3 m or so, 6 to 64 of them spread evenly; a rope between two ends is never shorter than the gap.
        [Theory]
        [InlineData(1f, 0.5f, true, 6, 1f)]
        [InlineData(4.6f, 2f, false, 17, 4.6f)]
        [InlineData(30f, 2f, false, 64, 30f)]
        [InlineData(2f, 5f, false, 18, 5f)]
        [InlineData(0.1f, 0.05f, true, 6, 0.3f)]
        public void Chain_PointsAndLength(float length, float span, bool free, int n, float kept)
        {
            RopeSim sim = new RopeSim(Vector3.zero, new Vector3(span, 0f, 0f), length, free);
            Assert.Equal(n, sim.N);
            Assert.Equal(kept, sim.Length(), 4);
            Assert.Equal(kept / (n - 1), sim.Seg, 5);
        }

        [Theory]
        [InlineData(4f, 5f, 1.2247449f)]
        [InlineData(5f, 5f, 0f)]
        [InlineData(0.0005f, 2f, 1f)]
        public void Sag_ShallowCatenary(float span, float length, float sag)
        {
            Assert.Equal(sag, RopeSim.Sag(span, length), 4);
        }

        // Between two ends it starts on the sagging curve; a free end starts hanging straight down.
        [Fact]
        public void Start_CurvedBetweenEndsOrHangingFree()
        {
            Vector3 a = new Vector3(0f, 5f, 0f), b = new Vector3(4f, 5f, 0f);
            RopeSim strung = new RopeSim(a, b, 5f, false);
            Assert.Equal(a, strung.P[0]);
            Assert.Equal(b, strung.P[strung.N - 1]);
            Vector3 middle = strung.P[(strung.N - 1) / 2];
            float t = (float)((strung.N - 1) / 2) / (strung.N - 1);
            Assert.Equal(5f - 4f * RopeSim.Sag(4f, 5f) * t * (1f - t), middle.y, 4);

            RopeSim free = new RopeSim(a, b, 3f, true);
            for (int i = 0; i < free.N; i++) Assert.Equal(a + Vector3.down * (free.Seg * i), free.P[i]);
        }

        // Steps keep the ends where they are held, don't stretch the rope and keep it off the floor; a pusher's step
        // puts the points it meets at its edge.
        [Fact]
        public void Step_EndsHeldNoStretchFloorAndPushers()
        {
            Vector3 a = new Vector3(0f, 2f, 0f), b = new Vector3(3f, 2f, 0f);
            RopeSim sim = new RopeSim(a, b, 5f, false);
            for (int i = 0; i < sim.N; i++) sim.Floor[i] = 0.8f;
            for (int s = 0; s < 200; s++) sim.Step(0.02f, Vector3.zero, s * 0.02f, null);

            Assert.Equal(a, sim.P[0]);
            Assert.Equal(b, sim.P[sim.N - 1]);
            Assert.InRange(sim.Stretch(), 0f, 1.01f);   // no segment more than a hair over its length
            Assert.Contains(sim.P, p => p.y < 0.8f + RopeSim.Thick + 0.01f);   // it lies on the floor
            for (int i = 1; i < sim.N - 1; i++)
            {
                Assert.True(sim.P[i].y >= 0.8f + RopeSim.Thick - 1e-4f, "point " + i + " under the floor");
                Assert.True(Vector3.Distance(sim.P[i], a) <= sim.Seg * i + 1e-4f, "point " + i + " further from the end than the rope reaches");
            }

            var pusher = new Ropes.Pusher { Bottom = new Vector3(1.5f, -1f, 0f), Top = new Vector3(1.5f, 3f, 0f), Radius = 0.4f };
            sim.Step(0.02f, Vector3.zero, 0f, new List<Ropes.Pusher> { pusher });
            for (int i = 1; i < sim.N - 1; i++)
                Assert.True(Vector3.Distance(RopeSim.Closest(pusher.Bottom, pusher.Top, sim.P[i]), sim.P[i]) >= 0.4f + RopeSim.Thick - 1e-3f, "point " + i + " inside the pusher");

            // Moving an end takes the rope's first point along; a free rope's end is held only when pinned.
            sim.A = new Vector3(0f, 2.5f, 0f);
            sim.Step(0.02f, Vector3.zero, 0f, null);
            Assert.Equal(sim.A, sim.P[0]);
            RopeSim free = new RopeSim(a, b, 3f, true) { EndPin = new Vector3(1f, 0f, 0f) };
            Assert.True(free.Pinned(free.N - 1));
            free.Step(0.02f, Vector3.zero, 0f, null);
            Assert.Equal(new Vector3(1f, 0f, 0f), free.P[free.N - 1]);
            Assert.False(new RopeSim(a, b, 3f, true).Pinned(free.N - 1));
        }

        [Theory]
        [InlineData(-1f, 0f)]
        [InlineData(0.5f, 0.5f)]
        [InlineData(3f, 2f)]
        public void Closest_OnTheSegment(float x, float along)
        {
            Assert.Equal(new Vector3(along, 0f, 0f), RopeSim.Closest(Vector3.zero, new Vector3(2f, 0f, 0f), new Vector3(x, 1f, 0f)));
            Assert.Equal(Vector3.one, RopeSim.Closest(Vector3.one, Vector3.one, new Vector3(x, 1f, 0f)));
        }
    }
}
