using System;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Gives the drawn leash the game's own rope look, read from a LineRenderer found
    /// on loaded items or prefabs. The mooring peg is a leaning post with a rope wrap
    /// laid around it at tie height.
    /// </summary>
    internal static class RopeLook
    {
        private static bool s_searched;
        private static Material s_material;
        private static LineTextureMode s_mode = LineTextureMode.Tile;
        private static Vector2 s_scale = Vector2.one;

        private static Mesh s_peg;
        private static Mesh s_wrap;

        // The post's seat, the tie's height, and a stance that comes off the vertical.
        private const float PegTall = 0.30f;
        private const float PegTie = 0.22f;
        private const float PegLean = 0.12f;

        private static void Find()
        {
            // The search runs only once both the item database and the prefab scene exist. The
            // flag is set before scanning, so a failed or empty search is never retried and the
            // brown fallback below stays for the session.
            if (s_searched || ObjectDB.instance == null || ZNetScene.instance == null) return;
            s_searched = true;

            LineRenderer source = null;
            try
            {
                // The rope of any item whose attack throws a grappling point.
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
                    if (shared == null) continue;
                    source = FromAttack(shared.m_attack) ?? FromAttack(shared.m_secondaryAttack);
                    if (source != null) break;
                }

                // Else a prefab's own grappling point when the item scans come up empty.
                if (source == null)
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        var point = prefab != null ? prefab.GetComponentInChildren<GrapplingPoint>(true) : null;
                        var line = point != null ? point.GetComponent<LineRenderer>() : null;
                        if (line != null && line.sharedMaterial != null)
                        {
                            source = line;
                            break;
                        }
                    }

                if (source == null)
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab == null || prefab.GetComponent<Vagon>() == null) continue;
                        var line = prefab.GetComponentInChildren<LineRenderer>(true);
                        if (line != null && line.sharedMaterial != null)
                        {
                            source = line;
                            break;
                        }
                    }

                if (source != null)
                {
                    // The found material is copied, so naming or changing the leash's material
                    // never touches the game's own shared one.
                    s_material = new Material(source.sharedMaterial) { name = "sylero_leash_rope" };
                    s_mode = source.textureMode;
                    s_scale = source.textureScale;
                }
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("Finding a rope look failed: " + ex.Message); }

            if (s_material == null)
            {
                s_material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard"))
                {
                    color = new Color(0.62f, 0.50f, 0.32f),
                };
                // A plain colour has no texture to tile, so the mode is Stretch; the texture scale
                // keeps its default of one.
                s_mode = LineTextureMode.Stretch;
            }
        }

        private static LineRenderer FromAttack(Attack attack)
        {
            if (attack == null || attack.m_attackProjectile == null) return null;
            var point = attack.m_attackProjectile.GetComponentInChildren<GrapplingPoint>(true);
            var line = point != null ? point.GetComponent<LineRenderer>() : null;
            return line != null && line.sharedMaterial != null ? line : null;
        }

        /// <summary>
        /// A new drawn rope wearing that look, as thick as the configured rope thickness.
        /// </summary>
        internal static LineRenderer MakeLine(Transform parent)
        {
            Find();

            var holder = new GameObject("sylero_leash_rope");
            holder.transform.SetParent(parent, false);
            var line = holder.AddComponent<LineRenderer>();

            line.useWorldSpace = true;
            line.sharedMaterial = s_material;
            line.textureMode = s_mode;
            line.textureScale = s_scale;
            // When the config entry is not bound, the rope falls back to 0.06 thickness.
            line.widthMultiplier = Leashes.RopeThickness != null ? Leashes.RopeThickness.Value : 0.06f;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            // View alignment keeps the flat strip turned toward the camera from every angle.
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = Color.white;
            line.endColor = Color.white;
            return line;
        }

        /// <summary>
        /// The post's turn about the world up axis, taken from where it stands, so the
        /// lean and the tie point differ from one post to the next.
        /// </summary>
        private static Quaternion PegTurn(Vector3 at) =>
            Quaternion.Euler(0f, Mathf.Repeat(at.x * 37.1f + at.z * 11.3f, 360f), 0f);

        /// <summary>
        /// This is a unit vector, so scaling it by h / y lands at height h. With a lean of 0.12, y
        /// is about 0.9929, and a tie height of 0.22 needs about 0.2216 along the axis.
        /// </summary>
        private static Vector3 PegAxis => new Vector3(PegLean, 1f, 0f).normalized;

        /// <summary>
        /// This point sits at tie height on the turned axis, the same spot where the middle turn of
        /// the wrap is laid, so the rope meets the wrap.
        /// </summary>
        internal static Vector3 PegKnot(Vector3 at) =>
            at + (PegTurn(at) * (PegAxis * (PegTie / PegAxis.y)));

        /// <summary>
        /// A mooring post: a tapered leaning pole with a rope wrap laid around it at
        /// tie height.
        /// </summary>
        internal static GameObject MakePeg(Vector3 at)
        {
            var materials = Materials.For(null);
            // Both meshes are built once and shared by every post. Only the materials are looked
            // up on each call.
            if (s_peg == null)
            {
                // The post, from its foot, along the leaning axis.
                var post = PegAxis;
                var shape = new BagShape();
                // The foot is sunk 0.1 along the axis below the seat. The middle section reaches
                // PegTall, and the last section closes to a point at 0.312 height.
                Tube(shape, -post * 0.100f, post * (0.020f / post.y), 0.004f, 0.015f, 7);
                Tube(shape, post * (0.020f / post.y), post * (PegTall / post.y), 0.015f, 0.011f, 7);
                Tube(shape, post * (PegTall / post.y), post * (0.312f / post.y), 0.011f, 0.003f, 7);
                s_peg = BagMesh.ToMesh(shape, "sylero_leash_peg");

                // The loop tied around it: three turns close-packed round the leaning post.
                var wrap = new BagShape();
                // The axis lies in the x-y plane, so it is never parallel to forward and this
                // cross product can't be zero.
                Vector3 s = Vector3.Cross(post, Vector3.forward).normalized;
                Vector3 t = Vector3.Cross(s, post).normalized;
                // The turns sit 0.012 apart, which equals the rope's diameter (twice the 0.006
                // tube radius), so neighbouring turns just touch.
                foreach (float up in new[] { -0.012f, 0f, 0.012f })
                {
                    TieRings.Torus(wrap, post * ((PegTie + up) / post.y), s, t, 0.019f, 0.006f, 10, 5);
                }
                s_wrap = BagMesh.ToMesh(wrap, "sylero_leash_peg_wrap");
            }

            var holder = new GameObject("sylero_leash_peg");
            holder.transform.SetPositionAndRotation(at, PegTurn(at));
            Add(holder, s_peg, materials != null ? materials.Dark : null);
            Add(holder, s_wrap, materials != null ? materials.Leather : null);
            return holder;
        }

        // A tapered tube along a segment: one ring at each end, joined by quads. The
        // rings are placed on a plane built around the segment's axis.
        private static void Tube(BagShape shape, Vector3 a, Vector3 b, float ra, float rb, int sides)
        {
            Vector3 along = (b - a).normalized;
            // World up is used as the reference unless the segment is nearly vertical, because a
            // cross product with a parallel vector would come out zero.
            Vector3 na = Vector3.Cross(along,
                Mathf.Abs(along.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 nb = Vector3.Cross(na, along);
            int mark = shape.V.Count;
            for (int ring = 0; ring <= 1; ring++)
            {
                Vector3 centre = ring == 0 ? a : b;
                float r = ring == 0 ? ra : rb;
                // Each ring has sides + 1 vertices. The seam vertex is repeated, so the texture's
                // v coordinate runs cleanly from 0 to 1 around the ring.
                for (int k = 0; k <= sides; k++)
                {
                    float th = k / (float)sides * Mathf.PI * 2f;
                    Vector3 offset = na * Mathf.Cos(th) + nb * Mathf.Sin(th);
                    shape.Add(centre + offset * r, offset, new Vector2(ring, k / (float)sides));
                }
            }
            for (int side = 0; side < sides; side++)
            {
                int o = mark + side;
                // Vertices of the next ring start sides + 1 places later, matching the duplicated
                // seam vertex.
                shape.Quad(o, o + sides + 1, o + sides + 1 + 1, o + 1);
            }
        }

        private static void Add(GameObject parent, Mesh mesh, Material material)
        {
            var holder = new GameObject(mesh.name);
            holder.transform.SetParent(parent.transform, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
