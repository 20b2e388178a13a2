/*
 * Simulates, collides and draws the ropes hung from tie rings. RopeSim keeps the rope as a chain
 * of points: P holds current positions and Q holds previous ones, so each point's velocity is P
 * minus Q. RopeView builds a RopeSim from a ring and its entry, drops it into place with
 * RopeBumper (or just settles it), and creates a LineRenderer and capsule colliders along the
 * chain. Each frame, Tick pins the free end to a tied creature or thing, runs fixed 20 ms Steps,
 * lets the bumper push points out of nearby colliders, and then redraws. RopePart sits on the
 * rope's root object and handles hover text, setting the length and taking the rope down.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PackBeasts;

// =========================================================================
//  Ropes
//
//  Simulation and rendering for the rings' ropes.
//
//  A rope is a chain of short sticks that settles by relaxation instead of
//  swinging like a pendulum, so it rests the way real rope does:
//      * under its own weight, so a same-height rope hangs in a shallow
//        catenary and a longer one droops further (sag = sqrt(3*span*(length-span)/8));
//      * resting its weight on the ground wherever that is higher than mid-air;
//      * colliding with solid pieces and pushers, so it wraps what it snags on
//        instead of passing through.
//
//  The sim steps at 50 Hz with a fixed timestep.
internal sealed class RopeSim
{
    /// <summary>
    /// Current point positions; index 0 is always held at A.
    /// </summary>
    internal readonly Vector3[] P;
    /// <summary>
    /// Previous positions for the Verlet step; setting Q equal to P gives a point zero velocity.
    /// </summary>
    internal readonly Vector3[] Q;
    /// <summary>
    /// Ground height under each point; negative infinity means no ground is known, so the floor
    /// check can never lift that point.
    /// </summary>
    internal readonly float[] Floor;
    /// <summary>
    /// Point count, clamped to between 6 and 64; Seg is the rest length of each stick, so the
    /// rope's length is Seg times (N - 1).
    /// </summary>
    internal readonly int N;
    internal readonly float Seg;
    /// <summary>
    /// A free rope has only its first point fixed, unless EndPin holds its last point.
    /// </summary>
    internal readonly bool Free;
    internal Vector3 A;
    internal Vector3 B;
    internal Vector3? EndPin;
    internal const float Thick = 0.035f;
    private const int Iterations = 12;
    /// <summary>
    /// Phase offset for the wind gusts, taken from A's x and z; C# % keeps the sign, so it lies
    /// between -10 and 10.
    /// </summary>
    private readonly float m_seed;
    /// <summary>
    /// Snapshot of P and Floor from the last Jumped call, compared against on the next frame.
    /// </summary>
    private Vector3[] m_seen;
    private float[] m_seenFloor;
    internal string What = "a leash rope";
    /// <summary>
    /// Starts at int.MinValue so the first Jumped call never counts as the same frame or the next
    /// one.
    /// </summary>
    private int m_seenFrame = int.MinValue;

    internal RopeSim(Vector3 a, Vector3 b, float length, bool free)
    {
        A = a;
        B = b;
        Free = free;
        float span = Vector3.Distance(a, b);
        if (!free)
        {
            // A rope fixed at both ends is never shorter than the gap between them, so it starts
            // out unstretched.
            length = Mathf.Max(length, span);
        }
        length = Mathf.Max(0.3f, length);
        // Sticks are about 0.3 m long. For length 2, ceil(6.67) + 1 gives 8 points and Seg is 2/7,
        // about 0.286. Length 30 would need 101 points, so it clamps to 64 with Seg about 0.476.
        N = Mathf.Clamp(Mathf.CeilToInt(length / 0.3f) + 1, 6, 64);
        Seg = length / (N - 1);
        P = new Vector3[N];
        Q = new Vector3[N];
        Floor = new float[N];
        m_seed = (a.x * 0.37f + a.z * 0.11f) % 10f;
        float sag = free ? 0f : Sag(span, length);
        for (int i = 0; i < N; i++)
        {
            float t = (float)i / (N - 1);
            // A free rope starts hanging straight down from a, with its full length below the
            // ring; a fixed rope starts on the sag curve.
            P[i] = free ? a + Vector3.down * (Seg * i) : Curve(a, b, sag, t);
            Q[i] = P[i];
            Floor[i] = float.NegativeInfinity;
        }
    }

    /// <summary>
    /// Shallow-sag estimate for a rope of the given length over a span. For span 4 and length 5,
    /// sqrt(3*4*1/8) gives about 1.22 m. When both ends nearly coincide, half the length is
    /// returned, as for a rope folded double. A rope that is no longer than its span does not sag.
    /// </summary>
    internal static float Sag(float span, float length)
    {
        if (length > span && span > 0.001f)
        {
            return Mathf.Sqrt(3f * span * (length - span) / 8f);
        }
        return length > span ? length * 0.5f : 0f;
    }

    internal static Vector3 Curve(Vector3 a, Vector3 b, float sag, float t)
    {
        // Parabola with depth 4*sag*t*(1-t): zero at both ends and exactly sag at t = 0.5.
        return Vector3.Lerp(a, b, t) + Vector3.down * (4f * sag * t * (1f - t));
    }

    internal bool Pinned(int i)
    {
        // The last point is fixed either for a rope between two points or for a free rope whose
        // end is pinned.
        return i == 0 || (i == N - 1 && (!Free || EndPin.HasValue));
    }

    private bool EndFixed
    {
        get
        {
            return !Free || EndPin.HasValue;
        }
    }

    private Vector3 End
    {
        get
        {
            // A free rope's pinned end uses EndPin; every other rope uses B.
            return (Free && EndPin.HasValue) ? EndPin.Value : B;
        }
    }

    // A rope between two rings is laid straight from one ring to the other.
    internal void Straighten()
    {
        if (Free)
        {
            return;
        }
        for (int i = 0; i < N; i++)
        {
            P[i] = Vector3.Lerp(A, B, (float)i / (N - 1));
            Q[i] = P[i];
        }
    }

    // Lifts the points of a hanging rope that start below the ground up to it,
    // but never above the ring. Returns how many points were moved.
    internal int StartAbove(float ground)
    {
        if (!Free || float.IsInfinity(ground) || float.IsNaN(ground))
        {
            return 0;
        }
        // The floor is capped at the ring's height, so lifting points never raises them above
        // where the rope hangs from.
        float floor = Mathf.Min(A.y, ground + Thick);
        int moved = 0;
        for (int i = 1; i < N; i++)
        {
            if (P[i].y < floor)
            {
                P[i].y = floor;
                // Q moves with P, so the lift adds no velocity.
                Q[i] = P[i];
                moved++;
            }
        }
        return moved;
    }

    // Finds the inner point near the ground whose bend changed most since the
    // previous frame while both ends stayed put; -1 if none changed by more
    // than most.
    internal int Jumped(int frame, float most, out float jump, out float floorWas)
    {
        jump = 0f;
        floorWas = float.NegativeInfinity;
        // A second call in the same frame returns -1 and leaves the snapshot alone.
        if (frame == m_seenFrame)
        {
            return -1;
        }

        int worst = -1;
        // Points are compared only against the frame just before, and only if neither end moved
        // 0.3 m or more (the squared threshold is 0.09).
        if (m_seen != null && m_seen.Length == N && frame == m_seenFrame + 1
            && (P[0] - m_seen[0]).sqrMagnitude < 0.09f
            && (P[N - 1] - m_seen[N - 1]).sqrMagnitude < 0.09f)
        {
            for (int i = 1; i < N - 1; i++)
            {
                float floor = Mathf.Max(Floor[i], m_seenFloor[i]);
                // Only points within 0.25 m of the higher of the two floor readings count; points
                // over unknown ground are skipped.
                if (float.IsNegativeInfinity(floor) || Mathf.Min(P[i].y, m_seen[i].y) - floor > 0.25f)
                {
                    continue;
                }
                // Bend is the point's offset from the midpoint of its neighbours, so moving the
                // whole chain together does not count as a change.
                Vector3 d = P[i] - (P[i - 1] + P[i + 1]) * 0.5f;
                Vector3 was = m_seen[i] - (m_seen[i - 1] + m_seen[i + 1]) * 0.5f;
                float change = (d - was).magnitude;
                if (change > most && change > jump)
                {
                    jump = change;
                    worst = i;
                    floorWas = m_seenFloor[i];
                }
            }
        }
        if (m_seen == null || m_seen.Length != N)
        {
            m_seen = new Vector3[N];
            m_seenFloor = new float[N];
        }
        // The snapshot is refreshed on every call that is not a repeat within the same frame,
        // whether or not a jump was found.
        Array.Copy(P, m_seen, N);
        Array.Copy(Floor, m_seenFloor, N);
        m_seenFrame = frame;
        return worst;
    }

    /// <summary>
    /// Sets every velocity to zero.
    /// </summary>
    internal void Rest()
    {
        for (int i = 0; i < N; i++)
        {
            Q[i] = P[i];
        }
    }

    internal void Settle(int steps)
    {
        for (int s = 0; s < steps; s++)
        {
            // No wind, no pushers and heavier damping (0.9) so the rope comes to rest quickly;
            // velocities are then zeroed.
            Step(0.02f, Vector3.zero, 0f, null, 0.9f);
        }
        for (int i = 0; i < N; i++)
        {
            Q[i] = P[i];
        }
    }

    // Verlet with stretch relaxation, a gusting wind, and pushers that the
    // chain is pushed out of, then the floor under each point.
    internal void Step(float dt, Vector3 wind, float time, List<Ropes.Pusher> pushers,
        float keep = 0.985f)
    {
        float dt2 = dt * dt;
        Vector3 g = new Vector3(0f, -9.81f, 0f);

        for (int i = 0; i < N; i++)
        {
            if (Pinned(i))
            {
                continue;
            }
            // Velocity is damped by keep on every step; 0.985 keeps most of the motion from one
            // step to the next.
            Vector3 v = (P[i] - Q[i]) * keep;
            Q[i] = P[i];
            Vector3 a = g;
            if (wind.sqrMagnitude > 0.000001f)
            {
                // The product of the two sines lies in -1..1, so gust ranges from 0.1 to 1.0 times
                // full strength, with each point out of phase with its neighbour.
                float gust = 0.55f + 0.45f * Mathf.Sin(time * 1.7f + i * 0.45f + m_seed) * Mathf.Sin(time * 0.63f + m_seed);
                // Only the horizontal part of the wind pushes the rope.
                Vector3 flat = new Vector3(wind.x, 0f, wind.z);
                a += flat * (3f * gust);
            }
            P[i] += v + a * dt2;
        }

        // Each of the 12 passes pins the ends again and alternates direction, so corrections are
        // not always passed along from the same end.
        for (int iter = 0; iter < Iterations; iter++)
        {
            P[0] = A;
            if (EndFixed)
            {
                P[N - 1] = End;
            }
            bool forward = (iter & 1) == 0;
            for (int k = 0; k < N - 1; k++)
            {
                int a = forward ? k : (N - 2 - k);
                int b = a + 1;
                Vector3 d = P[b] - P[a];
                float dist = d.magnitude;
                // Only stretch is corrected; slack between points is allowed.
                if (dist <= Seg || dist < 0.000001f)
                {
                    continue;
                }
                // Fraction of the gap to remove. For Seg 0.3 and dist 0.4, diff is 0.25; two free
                // points each move 0.05 m, closing the 0.1 m stretch.
                float diff = (dist - Seg) / dist;
                bool pa = Pinned(a);
                bool pb = Pinned(b);
                if (pa && pb)
                {
                    continue;
                }
                // A pinned point never moves, so its free neighbour takes the whole correction.
                if (pa)
                {
                    P[b] -= d * diff;
                }
                else if (pb)
                {
                    P[a] += d * diff;
                }
                else
                {
                    Vector3 half = d * (diff * 0.5f);
                    P[a] += half;
                    P[b] -= half;
                }
            }
        }
        P[0] = A;
        if (EndFixed)
        {
            P[N - 1] = End;
        }

        // No point may be further from a fixed end than the rope between them
        // is long.
        for (int i = 1; i < N; i++)
        {
            if (Pinned(i))
            {
                continue;
            }
            // Some stretch can remain after the passes. For i = 3 and Seg 0.3, the point is pulled
            // back to within 0.9 m of A.
            Tether(i, A, Seg * i);
            if (EndFixed)
            {
                // For a rope fixed at both ends, each point is also kept within the length of rope
                // between it and the far end.
                Tether(i, End, Seg * (N - 1 - i));
            }
        }

        for (int i = 0; i < N; i++)
        {
            if (Pinned(i))
            {
                continue;
            }
            if (pushers != null)
            {
                for (int k = 0; k < pushers.Count; k++)
                {
                    Ropes.Pusher pusher = pushers[k];
                    // Pushers are capsules; each point is pushed out radially from the nearest
                    // spot on the axis to radius plus rope thickness.
                    Vector3 near = Closest(pusher.Bottom, pusher.Top, P[i]);
                    Vector3 away = P[i] - near;
                    float reach = pusher.Radius + Thick;
                    float sq = away.sqrMagnitude;
                    if (sq >= reach * reach)
                    {
                        continue;
                    }
                    float d = Mathf.Sqrt(sq);
                    // A point lying exactly on the axis has no direction to push along, so it is
                    // lifted straight up.
                    P[i] = d > 0.0001f ? near + away * (reach / d) : near + Vector3.up * reach;
                }
            }
            // Only the height is corrected, and the previous position is pulled
            // halfway along so the point drags over the ground.
            float floor = Floor[i] + Thick;
            // While Floor is negative infinity, floor is too, and this test never passes.
            if (P[i].y < floor)
            {
                P[i].y = floor;
                Q[i].x = Mathf.Lerp(Q[i].x, P[i].x, 0.5f);
                Q[i].z = Mathf.Lerp(Q[i].z, P[i].z, 0.5f);
                // Q is raised as well, so the ground contact does not turn into upward velocity
                // that would bounce the point.
                if (Q[i].y < floor)
                {
                    Q[i].y = floor;
                }
            }
        }
    }

    /// <summary>
    /// Moves the point along the line from end onto the sphere of radius most, if it lies outside
    /// that sphere.
    /// </summary>
    private void Tether(int i, Vector3 end, float most)
    {
        Vector3 d = P[i] - end;
        float sq = d.sqrMagnitude;
        if (sq <= most * most)
        {
            return;
        }
        P[i] = end + d * (most / Mathf.Sqrt(sq));
    }

    /// <summary>
    /// Closest point on segment a–b to p; a segment of near-zero length returns a.
    /// </summary>
    internal static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float len = ab.sqrMagnitude;
        if (len < 0.00000001f)
        {
            return a;
        }
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        return a + ab * t;
    }

    /// <summary>
    /// Longest stick divided by Seg; 1 means no stick is stretched, and slack sticks do not lower
    /// the result.
    /// </summary>
    internal float Stretch()
    {
        float worst = 0f;
        for (int i = 0; i < N - 1; i++)
        {
            worst = Mathf.Max(worst, Vector3.Distance(P[i], P[i + 1]));
        }
        return worst / Seg;
    }

    /// <summary>
    /// The rest length, not the length of the current curve.
    /// </summary>
    internal float Length()
    {
        return Seg * (N - 1);
    }
}

// Keeps a rope's chain out of solid things around it.
//
// Only the points that have swept into the padded bounds of something nearby
// are checked. A hit is answered by putting the point back on the surface and
// removing the part of its last motion that pointed back into it.
internal sealed class RopeBumper
{
    private readonly List<Bounds> m_near = new List<Bounds>();
    /// <summary>
    /// One buffer shared by all bumpers; a lookup sees at most 64 colliders.
    /// </summary>
    private static readonly Collider[] s_overlap = new Collider[64];
    /// <summary>
    /// Positions after the last Collide; each point's sweep starts here.
    /// </summary>
    private Vector3[] m_was;
    private float m_nextNear;
    private readonly int m_seed;
    /// <summary>
    /// Set during Fall so that Ropes.Watch is not called.
    /// </summary>
    private bool m_falling;

    internal RopeBumper(int seed)
    {
        m_seed = seed;
    }

    internal void Reset(RopeSim sim)
    {
        m_was = (Vector3[])sim.P.Clone();
        // Zero forces a fresh lookup of nearby colliders on the next Collide.
        m_nextNear = 0f;
    }

    internal void Fall(RopeSim sim, int steps)
    {
        Reset(sim);
        m_falling = true;
        // For 120 steps, nearby colliders are looked up at steps 0, 20, ..., 100 (6 times), and
        // collisions run on the odd steps, 1 to 119 (60 times). Velocities are zeroed afterwards.
        for (int s = 0; s < steps; s++)
        {
            if (s % 20 == 0)
            {
                FindNear(sim);
            }
            sim.Step(0.02f, Vector3.zero, 0f, null, 0.9f);
            if ((s & 1) == 1 || s == steps - 1)
            {
                Collide(sim);
            }
        }
        m_falling = false;
        sim.Rest();
    }

    internal void Collide(RopeSim sim)
    {
        // Rebuilt whenever the point count differs, so indexing into it stays in range.
        if (m_was == null || m_was.Length != sim.N)
        {
            m_was = (Vector3[])sim.P.Clone();
        }
        // What is near the rope is looked up again every half second or so.
        if (Time.time >= m_nextNear || m_nextNear <= 0f)
        {
            FindNear(sim);
        }
        for (int i = 0; i < sim.N; i++)
        {
            Vector3 now = sim.P[i];
            // Pinned points, and all points when nothing solid is nearby, are only recorded.
            if (sim.Pinned(i) || m_near.Count == 0)
            {
                m_was[i] = now;
                continue;
            }
            Vector3 before = m_was[i];
            Vector3 swept = now - before;
            float dist = swept.magnitude;
            // The cheap bounds test runs before the ray. The ray covers the sweep plus the rope's
            // thickness, so the point stays that far off the surface.
            if (dist > 0.00001f && NearSomething(before, now) && Ropes.HitSolid(before, swept / dist, dist + RopeSim.Thick, out RaycastHit hit))
            {
                Vector3 n = hit.normal;
                // The point sits on the surface, lifted by thickness along the normal, and keeps
                // 70% of its sliding offset along the surface.
                Vector3 touched = hit.point + n * RopeSim.Thick + Vector3.ProjectOnPlane(now - hit.point, n) * 0.7f;
                sim.P[i] = touched;
                // Remove the part of this point's half-step that pointed back
                // into what it was pushed out of, so the rope does not treat
                // being stopped there as motion it has to push against.
                Vector3 back = Vector3.ProjectOnPlane(touched - sim.Q[i], n) * 0.8f;
                // The motion into the surface is dropped entirely; motion along the surface keeps
                // 80%.
                sim.Q[i] = touched - back;
            }
            m_was[i] = sim.P[i];
        }
        if (!m_falling)
        {
            Ropes.Watch(sim);
        }
    }

    // Collects the padded bounds of the solid colliders around the rope.
    internal void FindNear(RopeSim sim)
    {
        // The next lookup comes 0.4 to 0.55 s later, depending on the low two bits of the seed, so
        // ropes do not all look up together.
        m_nextNear = Time.time + 0.4f + (m_seed & 3) * 0.05f;
        m_near.Clear();
        Bounds area = new Bounds(sim.P[0], Vector3.zero);
        for (int i = 1; i < sim.N; i++)
        {
            area.Encapsulate(sim.P[i]);
        }
        // Expand adds to the size, so the box grows 0.5 m past the points on each side.
        area.Expand(1f);
        int count = Physics.OverlapBoxNonAlloc(area.center, area.extents, s_overlap, Quaternion.identity, Ropes.SolidMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider c = s_overlap[i];
            if (c == null || Ropes.Ignorable(c))
            {
                continue;
            }
            Bounds b = c.bounds;
            // The padding is 0.06 m on each side, so points just outside a collider still get the
            // precise ray check.
            b.Expand(0.12f);
            m_near.Add(b);
        }
    }

    private bool NearSomething(Vector3 a, Vector3 b)
    {
        // A box spanning the point's move; it has zero size if the point did not move.
        Bounds segment = new Bounds((a + b) * 0.5f, new Vector3(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z)));
        for (int i = 0; i < m_near.Count; i++)
        {
            if (m_near[i].Intersects(segment))
            {
                return true;
            }
        }
        return false;
    }
}

// One rope: simulated, drawn, held at a creature's end if one is tied to it or
// at a thing hung from it, and carrying the colliders its chain is seen by.
internal sealed class RopeView
{
    internal readonly TieRing From;
    /// <summary>
    /// Position of this rope on its ring; it is also used as the bumper's seed and to stagger
    /// searches.
    /// </summary>
    internal readonly int Index;
    internal readonly Ropes.Entry Entry;
    internal readonly RopeSim Sim;
    private readonly GameObject m_root;
    private readonly LineRenderer m_line;
    private readonly List<Transform> m_parts = new List<Transform>();
    private readonly List<Collider> m_colliders = new List<Collider>();
    private readonly bool m_follow;
    private readonly bool m_bump;
    private readonly RopeBumper m_bumper;
    /// <summary>
    /// Number of sticks covered by each collider part.
    /// </summary>
    private int m_step;
    /// <summary>
    /// Unused simulated time, capped at 0.08 s.
    /// </summary>
    private float m_acc;
    private float m_nextParts;
    /// <summary>
    /// Round-robin index for refreshing the ground under points.
    /// </summary>
    private int m_floorIndex;
    private LeashLink m_tied = null;
    private float m_nextTiedLook;
    private TiedThing m_thing = null;
    private float m_nextThingLook;

    internal RopeView(TieRing from, int index, Ropes.Entry entry)
    {
        From = from;
        Index = index;
        Entry = entry;
        Vector3 a = from.RopePoint;
        // knot true means both ends are on rings: the rope is fixed at both ends and never free.
        bool knot = Ropes.EndOf(entry, from, out Vector3 raw, out bool end);
        Sim = new RopeSim(a, raw, entry.Length, !knot);
        Sim.What = knot ? "a rope between rings" : entry.Thing != 0 ? "a rope holding a thing" : "a rope hanging from a ring";

        if (!knot && Ropes.SteadyOn)
        {
            LeashLink link = entry.Thing == 0 ? Tied() : null;
            TiedThing thing = link == null ? Thing() : null;
            // The start point is the tied creature's rope end if there is one, else the thing's
            // attach point, else none.
            Vector3? start = link != null ? link.RopeEnd() : (thing != null ? thing.AttachPoint : (Vector3?)null);
            Ropes.StartOnGround(Sim, Sim.What, start);
            Sim.EndPin = start;
        }

        // Ground is sampled before the fall, so the floor check works while the rope drops.
        for (int i = 0; i < Sim.N; i++)
        {
            Sim.Floor[i] = Ropes.GroundUnder(Sim.P[i]);
        }
        // Collision is on when the setting is absent.
        m_bump = Ropes.Bump == null || Ropes.Bump.Value;
        m_bumper = new RopeBumper(index);
        if (m_bump)
        {
            // Let it fall under its own weight with collision sweeping it, so it
            // rests against what is around it instead of through it.
            if (knot)
            {
                Sim.Straighten();
            }
            // Ropes between rings fall for 70 steps; hanging ropes fall for 120.
            m_bumper.Fall(Sim, knot ? 70 : 120);
        }
        else
        {
            Sim.Settle(knot ? 60 : 120);
        }

        // Settling can shift what each point is resting on, so look again.
        if (!knot)
        {
            for (int i = 0; i < Sim.N; i++)
            {
                Sim.Floor[i] = Ropes.GroundUnder(Sim.P[i]);
            }
        }

        m_root = new GameObject("sylero_rope");
        m_root.transform.position = a;
        // Only ropes between rings can go on the solid layer, and only if the setting allows it or
        // is absent.
        bool solid = knot && (Ropes.Solid == null || Ropes.Solid.Value);
        int layer = LayerMask.NameToLayer(solid ? "piece" : "piece_nonsolid");
        if (layer < 0)
        {
            // Falls back to the default layer if the named layer does not exist.
            layer = 0;
        }
        m_root.layer = layer;
        m_line = RopeLook.MakeLine(m_root.transform);

        RopePart linker = m_root.AddComponent<RopePart>();
        linker.View = this;

        m_follow = !knot;

        // Parts are about 0.6 m long. For Seg 0.286, round(2.1) gives 2; with 8 points, parts
        // start at points 0, 2, 4 and 6, and the last ends at point 7.
        m_step = Mathf.Max(1, Mathf.RoundToInt(0.6f / Sim.Seg));
        for (int i = 0; i < Sim.N - 1; i += m_step)
        {
            GameObject part = new GameObject("part");
            part.transform.SetParent(m_root.transform, false);
            part.layer = layer;
            CapsuleCollider col = part.AddComponent<CapsuleCollider>();
            // The capsule runs along local Z, which LookRotation points along the stick.
            col.direction = 2;
            col.radius = solid ? 0.06f : 0.07f;
            m_parts.Add(part.transform);
            m_colliders.Add(col);
        }
        PlaceParts();
        Draw();
    }

    private void PlaceParts()
    {
        for (int k = 0; k < m_parts.Count; k++)
        {
            int i0 = k * m_step;
            int i1 = Mathf.Min(i0 + m_step, Sim.N - 1);
            Vector3 a = Sim.P[i0];
            Vector3 b = Sim.P[i1];
            Vector3 d = b - a;
            float len = d.magnitude;
            Transform p = m_parts[k];
            p.position = (a + b) * 0.5f;
            if (len > 0.0001f)
            {
                // For a nearly vertical stick, forward replaces up as the up hint, since up would
                // be almost parallel to the look direction.
                p.rotation = Quaternion.LookRotation(d / len, Mathf.Abs(d.y / len) > 0.95f ? Vector3.forward : Vector3.up);
            }
            CapsuleCollider col = p.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                // The length includes both end caps, so the capsule reaches both points.
                col.height = len + col.radius * 2f;
            }
        }
    }

    private void Draw()
    {
        if (Leashes.RopeThickness != null)
        {
            m_line.widthMultiplier = Leashes.RopeThickness.Value;
        }
        m_line.positionCount = Sim.N;
        m_line.SetPositions(Sim.P);
    }

    private LeashLink Tied()
    {
        if (!Entry.Hanging || From == null)
        {
            return null;
        }
        // A cached result is reused for up to 0.5 s. A cached link that has left the hanging rope
        // triggers a new search at once.
        if (Time.time < m_nextTiedLook && (m_tied == null || m_tied.OnHangingRope))
        {
            return m_tied;
        }
        m_nextTiedLook = Time.time + 0.5f;
        m_tied = null;
        ZDOID ring = From.Id;
        foreach (LeashLink link in LeashLink.All)
        {
            if (link != null && link.isActiveAndEnabled && link.RopeId == Entry.Id && link.Post == ring && link.Character != null && !link.Character.IsDead() && link.OnHangingRope)
            {
                m_tied = link;
                break;
            }
        }
        return m_tied;
    }

    private TiedThing Thing()
    {
        if (Entry.Thing == 0 || From == null)
        {
            return null;
        }
        // Tag lookups run on every call while the cache does not match; the wider Find runs at
        // most every 2 to 2.75 s.
        if (m_thing != null && m_thing.Tag == Entry.Thing)
        {
            return m_thing;
        }
        m_thing = TiedThing.ByTag(Entry.Thing);
        if (m_thing == null && Time.time >= m_nextThingLook)
        {
            // Searches are staggered so several rings do not search at once.
            m_nextThingLook = Time.time + 2f + (Index & 3) * 0.25f;
            m_thing = RopeThings.Find(Entry, From);
        }
        return m_thing;
    }

    internal void Tick(float dt, Vector3 cam, Vector3 wind)
    {
        float far = (Sim.A - cam).sqrMagnitude;
        // Beyond 120 m the line is hidden and nothing is simulated, but the end pin and the
        // thing's binding are still updated.
        bool show = far < 120f * 120f;
        if (m_line.enabled != show)
        {
            m_line.enabled = show;
        }

        LeashLink link = Entry.Thing == 0 ? Tied() : null;
        TiedThing thing = Thing();
        if (thing != null)
        {
            thing.Bind(From, Entry);
        }
        Sim.EndPin = (link != null ? link.RopeEnd() : (thing != null ? thing.AttachPoint : (Vector3?)null));
        if (link != null)
        {
            link.RopeDrawn = Time.frameCount;
            if (link.Doll != null)
            {
                link.Doll.IgnoreRope(m_colliders);
            }
        }

        if (!show)
        {
            return;
        }
        // Calm ropes (physics off, or farther than 60 m) are not stepped unless something holds
        // their end; held ones step without wind or pushers.
        bool calm = (Ropes.Physics != null && !Ropes.Physics.Value) || far > 60f * 60f;
        if (calm && link == null && thing == null)
        {
            return;
        }

        // Refresh the ground under two points each frame.
        for (int i = 0; i < 2; i++)
        {
            // Two points per frame, so with 64 points the whole rope gets fresh ground every 32
            // frames.
            m_floorIndex = (m_floorIndex + 1) % Sim.N;
            Sim.Floor[m_floorIndex] = Ropes.GroundUnder(Sim.P[m_floorIndex]);
        }

        // 50 Hz fixed timestep so frame rate does not change how stiff it is.
        m_acc = Mathf.Min(m_acc + dt, 0.08f);
        // Pushers are fetched only once, before the substeps; they are not fetched at all for a
        // calm rope.
        List<Ropes.Pusher> pushers = calm ? null : Ropes.PushersNow();
        if (calm)
        {
            wind = Vector3.zero;
        }
        // The 0.08 s cap allows at most 4 steps per frame; any remainder carries over to the next
        // frame.
        while (m_acc >= 0.02f)
        {
            m_acc -= 0.02f;
            Sim.Step(0.02f, wind, Time.time, pushers);
        }
        if (m_bump)
        {
            m_bumper.Collide(Sim);
        }
        else
        {
            Ropes.Watch(Sim);
        }
        Draw();
        if (m_follow || link != null || thing != null)
        {
            // Colliders are moved at most four times a second. Ropes between rings with nothing
            // held are never moved after creation.
            if (Time.time >= m_nextParts)
            {
                m_nextParts = Time.time + 0.25f;
                PlaceParts();
            }
        }
    }

    internal void Destroy()
    {
        if (m_root != null)
        {
            UnityEngine.Object.Destroy(m_root);
        }
    }
}

// The hover text and the take-down / set-the-length interaction on a rope's
// segments.
public class RopePart : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    internal RopeView View;

    public string GetHoverName()
    {
        return "Rope";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        // Empty text when the part has lost its view or ring.
        if (View == null || View.From == null)
        {
            return "";
        }
        string text = "Rope (" + TieRings.Format(View.Sim.Length()) + ")";
        if (!PrivateArea.CheckAccess(View.From.transform.position))
        {
            return Ropes.Localize(text + "\n$piece_noaccess");
        }
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] Set its length";
        text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take the rope down";
        if (View.Entry.Thing != 0)
        {
            text += "\nHolds " + RopeThings.KindName(View.Entry.Kind);
        }
        else if (Leashes.Key != null && Leashes.LeadingAny())
        {
            text += "\n[<color=yellow><b>" + TameControls.KeyText(Leashes.Key.Value) + "</b></color>] " + (View.Entry.Hanging ? "Tie the creatures you lead to its end" : "Tie the creatures you lead here");
        }
        return Ropes.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does nothing here.
        if (hold || View == null || View.From == null)
        {
            return false;
        }
        if (!PrivateArea.CheckAccess(View.From.transform.position, 0f, true))
        {
            // Returns true without acting, so the use counts as handled even when access is
            // denied.
            return true;
        }
        if (!alt)
        {
            if (TextInput.instance == null)
            {
                return false;
            }
            // Typed rather than fixed in steps, so any length between the
            // shortest and the longest is possible.
            TextInput.instance.RequestText(this, "Rope length in metres (" + 0.5f.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " to " + (Ropes.Longest != null ? Ropes.Longest.Value : 30f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ")", 6);
            return true;
        }
        // The player gets a message only if the ring reports a removal.
        if (View.From.RemoveRope(View.Index))
        {
            Player p = user as Player;
            if (p != null)
            {
                p.Message(MessageHud.MessageType.Center, "Rope taken down");
            }
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // Shown to the nearest centimetre.
    public string GetText()
    {
        // Up to two decimals, with no trailing zeros: 2.5 shows as "2.5".
        return View == null ? "" : View.Entry.Length.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void SetText(string text)
    {
        try
        {
            if (View == null || View.From == null || !View.From.IsValidRing)
            {
                return;
            }
            if (!PrivateArea.CheckAccess(View.From.transform.position, 0f, true))
            {
                return;
            }
            Player p = Player.m_localPlayer;
            if (!TieRings.ParseLength(text, out float metres))
            {
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "Type a length in metres, like 2.5");
                }
                return;
            }
            // The applied length can be larger than the one asked for; the message then explains
            // it is the gap between the rings. A value of zero or less shows no message.
            float applied = View.From.SetRopeLength(View.Index, metres);
            if (p != null && applied > 0f)
            {
                p.Message(MessageHud.MessageType.Center, "Rope: " + TieRings.Format(applied) + (applied > metres + 0.01f ? " (the gap between its rings)" : ""));
            }
        }
        catch (Exception e)
        {
            // Any failure is only logged at debug level, and the rope is left as it was.
            PackBeastsPlugin.Log.LogDebug("Setting a rope's length failed: " + e.Message);
        }
    }
}
