/*
 * Builds a saddlebag from generated geometry and shows it as child mesh objects. The geometry is
 * kept in three vertex and triangle buffers, one per material. Build fills the leather body, the
 * dark lid and straps, and the brass studs and buckles, using a frame where x is depth, y is
 * height and z is length. Hangers adds two tilted dark loops to the same BagParts. Show then makes
 * one child object per non-empty buffer, and each mesh it creates is destroyed along with that
 * child.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// V, N and UV are parallel lists indexed by vertex, and T holds three vertex indices per
    /// triangle.
    /// </summary>
    internal sealed class BagShape
    {
        internal readonly List<Vector3> V = new List<Vector3>();
        internal readonly List<Vector3> N = new List<Vector3>();
        internal readonly List<Vector2> UV = new List<Vector2>();
        internal readonly List<int> T = new List<int>();

        /// <summary>
        /// Appends to all three vertex lists together so they stay the same length, and returns the
        /// new vertex's index.
        /// </summary>
        internal int Add(Vector3 p, Vector3 n, Vector2 uv) { V.Add(p); N.Add(n); UV.Add(uv); return V.Count - 1; }

        internal void Tri(int a, int b, int c)
        {
            // Picks the winding whose geometric normal points the same way as the summed vertex
            // normals, so callers may pass corners in either order. If the cross product opposes
            // the normals, b and c are swapped.
            if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), N[a] + N[b] + N[c]) >= 0f) { T.Add(a); T.Add(b); T.Add(c); }
            else { T.Add(a); T.Add(c); T.Add(b); }
        }

        /// <summary>
        /// Splits along the a–c diagonal, so the four corners must go around the quad in order.
        /// </summary>
        internal void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        internal void Flat(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, Vector2 uv)
        {
            // Four new vertices share one normal and UV instead of reusing neighbours' vertices,
            // which gives a hard edge with flat shading.
            int a = Add(p0, normal, uv), b = Add(p1, normal, uv), c = Add(p2, normal, uv), d = Add(p3, normal, uv);
            Quad(a, b, c, d);
        }
    }

    internal sealed class BagParts
    {
        internal readonly BagShape Leather = new BagShape();
        internal readonly BagShape Dark = new BagShape();
        internal readonly BagShape Brass = new BagShape();
        /// <summary>
        /// Set by Build as an (x, y) point in bag space; the z position is not part of it.
        /// </summary>
        internal Vector2 HangPoint;
    }

    internal static class BagDesign
    {
        internal static BagParts Build(float length, float height, float depth)
        {
            BagParts parts = new BagParts();
            float half = depth * 0.5f;
            float halfH = height * 0.5f;
            float round = BagMesh.BoxRadius(new Vector3(depth, height, length), depth * 0.32f);

            BagMesh.Box(parts.Leather, new Vector3(depth, height, length), round, Vector3.zero, Vector3.right, Vector3.up, Vector3.forward, 6);

            // Flap and seam sizes are fractions of depth and height. seam is a y coordinate: with
            // seamY at 0.62 of height, it sits 0.12 of height below the centre.
            float flapDepth = depth * 0.11f;
            float flapZ = flapDepth * 0.5f + depth * 0.015f;
            float seamY = height * 0.62f;
            float flapH = height * 0.14f;
            float overhang = flapDepth * 1.3f;
            float flapLen = length + 2f * overhang;
            float seam = halfH - seamY;
            // The flap top is limited to 20% of the flap length and to 80% of the room between the
            // seam and the rounded top.
            float flapTop = Mathf.Min(flapLen * 0.2f, (seamY - round) * 0.8f);
            BagMesh.Lid(parts.Dark, half, halfH, round, flapZ, flapDepth, flapH, seamY, flapLen, flapTop, flapDepth * 0.5f);

            // Lies just outside the flap on the -x side, half a flap height below the start of the
            // top rounding. For depth 0.4 and height 0.5, x is -(0.2 + 0.028 + 0.044) = -0.272.
            parts.HangPoint = new Vector2(-(half + flapZ + flapDepth), halfH - round - flapH * 0.5f);

            float strapW = length * 0.10f;
            float strapT = flapDepth * 0.7f;
            float strapZ = half + flapZ + flapDepth * 0.5f;
            float strapBottom = seam - height * 0.10f;
            float buckleH = strapW * 1.25f;
            float buckleDeep = strapW * 1.5f;
            float wire = strapW * 0.20f;
            float tongueEnd = half + strapT * 0.9f;
            // Two straps, placed at ±24% of the length along z.
            foreach (float x in new[] { -length * 0.24f, length * 0.24f })
            {
                Vector3 atSeam = new Vector3(strapZ + strapT * 0.5f, seam + (seamY - round) * 0.55f, x);
                Vector3 onLid = new Vector3(strapZ + strapT * 0.5f, seam, x);
                Vector3 toTongue = new Vector3(tongueEnd - strapT * 0.2f, strapBottom + buckleH * 0.3f, x);
                // The upper strap drops from above the seam to the lid edge and then angles out to
                // the buckle. The lower strap is a separate piece on the body face, running from
                // below the buckle to just above the rounded bottom.
                Segment(parts.Dark, atSeam, onLid, strapW, strapT, Vector3.right);
                Segment(parts.Dark, onLid, toTongue, strapW, strapT, Vector3.right);
                Segment(parts.Dark, new Vector3(half + strapT * 0.5f, strapBottom, x), new Vector3(half + strapT * 0.5f, -halfH + round + height * 0.03f, x), strapW, strapT, Vector3.right);

                Vector3 stud = new Vector3(strapT * 0.8f, strapW * 0.42f, strapW * 0.42f);
                // A brass stud sits on the outer face of the strap where it starts above the seam.
                BagMesh.Box(parts.Brass, stud, strapW * 0.15f, atSeam + new Vector3(strapT * 0.5f, -strapW * 0.15f, 0f), Vector3.right, Vector3.up, Vector3.forward, 3);

                Vector3 at = new Vector3(tongueEnd, strapBottom, x);
                float w = strapT * 1.1f;
                // Four wire bars form a rectangular frame in the y–z plane. Each bar is offset by
                // half of (extent − wire), so its outer edge meets the buckleH × buckleDeep
                // outline.
                BagMesh.Box(parts.Brass, new Vector3(w, wire, buckleDeep), wire * 0.45f, at + Vector3.up * (buckleH - wire) * 0.5f, Vector3.right, Vector3.up, Vector3.forward, 3);
                BagMesh.Box(parts.Brass, new Vector3(w, wire, buckleDeep), wire * 0.45f, at - Vector3.up * (buckleH - wire) * 0.5f, Vector3.right, Vector3.up, Vector3.forward, 3);
                BagMesh.Box(parts.Brass, new Vector3(w, buckleH, wire), wire * 0.45f, at + Vector3.forward * (buckleDeep - wire) * 0.5f, Vector3.right, Vector3.up, Vector3.forward, 3);
                BagMesh.Box(parts.Brass, new Vector3(w, buckleH, wire), wire * 0.45f, at - Vector3.forward * (buckleDeep - wire) * 0.5f, Vector3.right, Vector3.up, Vector3.forward, 3);
                // The tongue is a thinner bar pushed 0.15 of the frame thickness outward in +x.
                BagMesh.Box(parts.Brass, new Vector3(w * 0.7f, buckleH - wire, wire * 0.45f), wire * 0.2f, at + Vector3.right * w * 0.15f, Vector3.right, Vector3.up, Vector3.forward, 2);
            }

            return parts;
        }

        /// <summary>
        /// Adds into parts.Dark, so it expects the same parts and dimensions that were given to
        /// Build.
        /// </summary>
        internal static void Hangers(BagParts parts, float length, float height, float depth)
        {
            float width = depth * 0.16f;
            float angle = 25f * Mathf.Deg2Rad;
            // The outward and up axes are rotated 25° about z, which tilts each loop within the
            // x–y plane.
            Vector3 outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            Vector3 up = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f);
            // The loop value is used as the z coordinate; it sets each loop's place along the
            // bag's length.
            foreach (float x in new[] { -length * 0.30f, length * 0.30f })
            {
                Vector3 size = new Vector3(width * 0.6f, height * 0.40f, length * 0.08f);
                BagMesh.Box(parts.Dark, size, width * 0.25f, new Vector3(-depth * 0.32f, height * 0.6f, x), outward, up, Vector3.forward, 4);
            }
        }

        /// <summary>
        /// Makes a box running from `from` to `to`. Its thickness points along `outward` with the
        /// part parallel to the segment removed, and its width lies across both.
        /// </summary>
        internal static void Segment(BagShape shape, Vector3 from, Vector3 to, float width, float thickness, Vector3 outward)
        {
            Vector3 axis = to - from;
            float length = axis.magnitude;
            // Segments shorter than 0.001 are dropped, so the division on the next line never
            // divides by zero.
            if (length < 0.001f) return;
            Vector3 dir = axis / length;
            Vector3 side = outward - Vector3.Dot(outward, dir) * dir;
            // If outward lies along the segment, up is used instead, or right when the segment is
            // itself close to vertical.
            if (side.sqrMagnitude < 1e-8f) side = Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right;
            side = (side - Vector3.Dot(side, dir) * dir).normalized;
            Vector3 third = Vector3.Cross(side, dir);
            // The length is extended by one thickness, half at each end, so that chained segments
            // overlap at shared joints instead of leaving a gap.
            BagMesh.Box(shape, new Vector3(width, thickness, length + thickness), thickness * 0.4f, (from + to) * 0.5f, third, side, dir, 4);
        }

        internal static void Show(GameObject bag, BagParts parts, float s, Materials mats)
        {
            Add(bag, "leather", parts.Leather, s, mats.Leather);
            Add(bag, "dark", parts.Dark, s, mats.Dark);
            Add(bag, "brass", parts.Brass, s, mats.Brass);
        }

        private static void Add(GameObject bag, string name, BagShape shape, float s, Material material)
        {
            // An empty buffer creates no child object.
            if (shape.V.Count == 0) return;
            Mesh mesh = BagMesh.ToMesh(shape, "sylero_saddlebag_" + name);
            GameObject part = new GameObject(name);
            part.transform.SetParent(bag.transform, false);
            // Only the sign of s is read here. A negative s turns the part half a turn about y.
            if (s < 0f) part.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            // MeshFilter does not free a mesh created at runtime, so the OwnedMesh on the same
            // object frees it.
            part.AddComponent<OwnedMesh>().Mesh = mesh;
        }
    }

    public class OwnedMesh : MonoBehaviour
    {
        internal Mesh Mesh;
        /// <summary>
        /// Destroys the held mesh when the owning object is destroyed.
        /// </summary>
        void OnDestroy() { if (Mesh != null) Destroy(Mesh); }
    }
}
