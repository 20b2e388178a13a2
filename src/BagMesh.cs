/*
 * Builds the saddlebag geometry in a caller-supplied BagShape and copies it into Unity meshes. Box
 * projects a grid on each of six cube faces onto a rounded box placed on any centre and axes, and
 * Rounded caches such a box as a standalone mesh. Lid sweeps a band of thickness t along a 2D
 * profile, then closes it with side walls and end caps. Shapes accumulate across calls until
 * ToMesh copies them out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// The saddlebags as rounded boxes rather than flat ones: every panel is beveled,
    /// and the lid's side skins come from sweeping one cross-section along a path that
    /// arcs over the top — which is where the bulge of the over-filled top comes from.
    /// Everything is built in the bag's own space (x across, y up, +z facing the camera)
    /// and the owner moves it into place.
    /// </summary>
    internal static class BagMesh
    {
        /// <summary>
        /// Keyed by size and radius printed to three decimals, so sizes differing by less than that
        /// share one mesh.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();

        internal static Mesh Rounded(Vector3 size, float radius, int seg = 6)
        {
            string key = size.ToString("F3") + radius.ToString("F3");
            // A mesh Unity has destroyed compares equal to null, so it is rebuilt and its entry
            // overwritten.
            if (Cache.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }
            BagShape g = new BagShape();
            Box(g, size, BoxRadius(size, radius), Vector3.zero, Vector3.right, Vector3.up, Vector3.forward, seg);
            Mesh mesh = ToMesh(g, "sylero_rounded_box");
            Cache[key] = mesh;
            return mesh;
        }

        internal static Mesh ToMesh(BagShape shape, string name)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(shape.V);
            mesh.SetNormals(shape.N);
            mesh.SetUVs(0, shape.UV);
            mesh.SetTriangles(shape.T, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static float BoxRadius(Vector3 size, float radius)
        {
            Vector3 half = size * 0.5f;
            // Caps the radius at 95% of the smallest half-extent so Box's inner core never reaches
            // zero on any axis; e.g. size (1, 0.4, 0.6) caps a radius of 0.3 at 0.2 × 0.95 = 0.19,
            // and a negative radius becomes 0.
            return Mathf.Clamp(radius, 0f, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.95f);
        }

        internal static void Box(BagShape shape, Vector3 size, float radius, Vector3 center, Vector3 ax, Vector3 ay, Vector3 az, int seg)
        {
            Vector3 half = size * 0.5f;
            radius = BoxRadius(size, radius);
            Vector3 inner = half - Vector3.one * radius;

            foreach (Vector3 normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                // uRef × vRef equals the face normal on all six faces (+x uses up and forward, +y
                // right and back), so one index order winds every face alike relative to its
                // normal.
                Vector3 uRef = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 vRef = Vector3.Cross(normal, uRef);
                int start = shape.V.Count;
                for (int i = 0; i <= seg; i++)
                {
                    for (int j = 0; j <= seg; j++)
                    {
                        float u = j / (float)seg * 2f - 1f;
                        float v = i / (float)seg * 2f - 1f;
                        Vector3 point = Vector3.Scale(normal + uRef * u + vRef * v, half);
                        // Clamping to the core and pushing out by radius rounds the cube: mid-face
                        // points keep their place, points over an edge land on a quarter-cylinder,
                        // corners on a sphere octant; a face's border row lands at 45° on the
                        // bevel, where the neighbouring face's row lands.
                        Vector3 core = new Vector3(Mathf.Clamp(point.x, -inner.x, inner.x), Mathf.Clamp(point.y, -inner.y, inner.y), Mathf.Clamp(point.z, -inner.z, inner.z));
                        Vector3 offset = point - core;
                        // With radius 0 every offset is zero, so the face normal is used and the
                        // box comes out sharp.
                        Vector3 n = offset.sqrMagnitude > 1e-10f ? offset.normalized : normal;
                        Vector3 rounded = core + n * radius;
                        shape.Add(center + ax * rounded.x + ay * rounded.y + az * rounded.z, (ax * n.x + ay * n.y + az * n.z).normalized, new Vector2((u + 1f) * 0.5f, (v + 1f) * 0.5f));
                    }
                }
                for (int i = 0; i < seg; i++)
                {
                    for (int j = 0; j < seg; j++)
                    {
                        // a is row i, column j; a + 1 is the next column, a + seg + 1 the next row
                        // and a + seg + 2 the diagonal.
                        int a = start + i * (seg + 1) + j;
                        shape.Quad(a, a + 1, a + seg + 2, a + seg + 1);
                    }
                }
            }
        }

        /// <summary>
        /// The profile climbs the back edge from b - r - back, arcs over both top corners with
        /// radius r + off, bulges the top by puff, then runs down the front to b - drop, where the
        /// last corner of path length narrows the band so the flap's bottom corners come out round.
        /// </summary>
        internal static void Lid(BagShape shape, float a, float b, float r, float off, float t, float back, float drop, float width, float corner, float puff)
        {
            float R = r + off;                   // the dome follows the lid's outward offset
            List<Vector2> path2 = new List<Vector2>();
            To(path2, new Vector2(-a - off, b - r - back));
            Arc(path2, new Vector2(-a + r, b - r), R, 180f, 90f, 6);
            for (int i = 1; i < 6; i++)
            {
                float n = i / 6f;
                // puff × sin(nπ) is zero at both arc ends and peaks mid-top, e.g. n = 0.5 adds the
                // full puff.
                To(path2, new Vector2(Mathf.Lerp(-a + r, a - r, n), b + off + puff * Mathf.Sin(n * Mathf.PI)));
            }
            Arc(path2, new Vector2(a - r, b - r), R, 90f, 0f, 6);
            // down the front face, then rounded over onto the strap flap
            float vTop = b - r, vMid = b - drop, frontDrop = vTop - vMid;
            corner = Mathf.Clamp(corner, 0f, Mathf.Min(frontDrop, width * 0.5f));
            if (frontDrop - corner > 0.0001f)
            {
                To(path2, new Vector2(a + off, vMid + corner));
            }
            // Equal 11.25° steps round the flap corner; with corner = 0 all points coincide and To
            // keeps one.
            for (int i = 1; i <= 8; i++)
            {
                float an = i / 8f * Mathf.PI * 0.5f;
                To(path2, new Vector2(a + off, vMid + corner - corner * Mathf.Sin(an)));
            }

            int n2 = path2.Count;
            float[] dist = new float[n2];
            for (int i = 1; i < n2; i++)
            {
                dist[i] = dist[i - 1] + (path2[i] - path2[i - 1]).magnitude;
            }
            float total = dist[n2 - 1];
            Vector3[] normal = new Vector3[n2];
            Vector3[] tangent = new Vector3[n2];
            float[] half = new float[n2];
            for (int i = 0; i < n2; i++)
            {
                // Central-difference tangent, one-sided at the ends; the normal turns it 90°
                // counter-clockwise, which points out of the arch, e.g. up on the top and +x down
                // the front.
                Vector2 tan = (path2[Mathf.Min(n2 - 1, i + 1)] - path2[Mathf.Max(0, i - 1)]).normalized;
                tangent[i] = new Vector3(tan.x, tan.y, 0f);
                normal[i] = new Vector3(-tan.y, tan.x, 0f);
                float remaining = total - dist[i];
                // Within corner of the end, remaining = corner(1 − sin θ) gives half = width/2 −
                // corner + corner·cos θ, narrowing from width/2 to width/2 − corner.
                half[i] = remaining >= corner ? width * 0.5f : width * 0.5f - corner + Mathf.Sqrt(Mathf.Max(0f, corner * corner - (corner - remaining) * (corner - remaining)));
            }

            foreach (float side in new[] { 1f, -1f })
            {
                // side 1 is the outer skin, offset t/2 along the normal; side -1 the inner, offset
                // against it with its normal flipped.
                int start = shape.V.Count;
                for (int i = 0; i < n2; i++)
                {
                    shape.Add(LP(path2, normal, t, i, side, -half[i]), normal[i] * side, LUv(dist, total, width, i, -half[i]));
                    shape.Add(LP(path2, normal, t, i, side, half[i]), normal[i] * side, LUv(dist, total, width, i, half[i]));
                }
                for (int i = 0; i < n2 - 1; i++)
                {
                    int p = start + i * 2;
                    shape.Quad(p, p + 1, p + 3, p + 2);
                }
            }

            Vector2 onLeather = new Vector2(0f, 0.5f);          // a flat panel of the texture: a clean oilcloth skin
            foreach (float z in new[] { -1f, 1f })
            {
                for (int i = 0; i < n2 - 1; i++)
                {
                    Vector3 p00 = LP(path2, normal, t, i, 1f, z * half[i]), p10 = LP(path2, normal, t, i + 1, 1f, z * half[i + 1]);
                    Vector3 p01 = LP(path2, normal, t, i, -1f, z * half[i]), p11 = LP(path2, normal, t, i + 1, -1f, z * half[i + 1]);
                    // The cross product's sign follows the segment direction, so the normal is
                    // flipped to point towards the wall's own z side.
                    Vector3 nn = Vector3.Cross(p10 - p00, p01 - p00).normalized;
                    if (nn.z * z < 0f)
                    {
                        nn = -nn;
                    }
                    shape.Flat(p00, p10, p11, p01, nn, onLeather);
                }
            }

            // End caps face along the final tangent at the flap and against the first tangent at
            // the back start.
            int last = n2 - 1;
            shape.Flat(LP(path2, normal, t, last, 1f, -half[last]), LP(path2, normal, t, last, 1f, half[last]), LP(path2, normal, t, last, -1f, half[last]), LP(path2, normal, t, last, -1f, -half[last]), tangent[last], onLeather);
            shape.Flat(LP(path2, normal, t, 0, 1f, -half[0]), LP(path2, normal, t, 0, 1f, half[0]), LP(path2, normal, t, 0, -1f, half[0]), LP(path2, normal, t, 0, -1f, -half[0]), -tangent[0], onLeather);
        }

        /// <summary>
        /// Skips points within 1e-6 of the last, so pieces that meet leave no zero-length segment.
        /// </summary>
        private static void To(List<Vector2> path, Vector2 p)
        {
            if (path.Count == 0 || (p - path[path.Count - 1]).sqrMagnitude > 1e-12f)
            {
                path.Add(p);
            }
        }

        private static void Arc(List<Vector2> path, Vector2 c, float radius, float from, float to, int n)
        {
            for (int i = 0; i <= n; i++)
            {
                float t = Mathf.Lerp(from, to, i / (float)n) * Mathf.Deg2Rad;
                To(path, c + new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * radius);
            }
        }

        private static Vector3 LP(List<Vector2> path, Vector3[] normal, float t, int i, float side, float z)
        {
            return new Vector3(path[i].x, path[i].y, 0f) + normal[i] * (side * t * 0.5f) + Vector3.forward * z;
        }

        /// <summary>
        /// u maps z from -width/2..width/2 to 0..1, so narrowed corner rows keep their place on the
        /// texture; v is the fraction of path length covered.
        /// </summary>
        private static Vector2 LUv(float[] dist, float total, float width, int i, float z)
        {
            return new Vector2((z + width * 0.5f) / width, dist[i] / total);
        }
    }
}
