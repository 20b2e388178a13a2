/*
 * Builds and supports a ring piece, made with the hammer, that creatures and ropes are tied to. At
 * load, Bind registers the config entries (and the rope ones through Ropes.Bind). AddPiece then
 * clones the item stand prefab, strips its model, colliders and placement limits in Reshape,
 * builds a plate, bolt, eye and ring from generated meshes, and adds the TieRing component. At run
 * time rings are found through the All list and a uid dictionary kept by Register, searched by
 * Near, WithRopeAt and ByUid. A ring's rope length and rope point are read from its ZDO by
 * LengthOf and AnchorOf, with fallbacks when nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// A fixed ring on a post that tieable creatures and rope ends connect to: set its rope length by
    /// pressing E on it; tie a creature to it with the leash key. Built high up with a short rope, a creature hangs from it.
    /// </summary>
    internal static class TieRings
    {
        /// <summary>
        /// Name given to the cloned piece made in AddPiece.
        /// </summary>
        internal const string PiecePrefab = "sylero_TieRing";
        /// <summary>
        /// Every length parsed by ParseLength or read by LengthOf is clamped into this range, 0.5
        /// to 30 m.
        /// </summary>
        internal const float MinLength = 0.5f;
        internal const float MaxLength = 30f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Recipe;

        /// <summary>
        /// ZDO key of the ring's set rope length; 0 or less counts as unset, and LengthOf then uses
        /// the tie length.
        /// </summary>
        internal static readonly int KeyLength = "sylero_pb_ring_len".GetStableHashCode();
        /// <summary>
        /// The ring object sits 0.101 up and has radius 0.06 in a vertical plane, so 0.101 + 0.06 =
        /// 0.161 is the top of the ring in the piece's local space.
        /// </summary>
        internal static readonly Vector3 RopeLocal = new Vector3(0f, 0.161f, 0f);
        /// <summary>
        /// ZDO key of the ring's rope point in world space; AnchorOf treats Vector3.zero as unset.
        /// </summary>
        internal static readonly int KeyRopePoint = "sylero_pb_ring_pt".GetStableHashCode();
        internal static readonly int KeyUid = "sylero_pb_ring_uid".GetStableHashCode();
        /// <summary>
        /// Rings scanned by Near and WithRopeAt; null and invalid entries are skipped there rather
        /// than assumed absent.
        /// </summary>
        internal static readonly List<TieRing> All = new List<TieRing>();
        /// <summary>
        /// Uid to ring; written only through Register, and every read in ByUid checks the ring
        /// again.
        /// </summary>
        private static readonly Dictionary<long, TieRing> s_byUid = new Dictionary<long, TieRing>();
        /// <summary>
        /// One shared generator; NewUid locks on it because System.Random is not safe to use from
        /// several threads at once.
        /// </summary>
        private static readonly System.Random s_random = new System.Random();

        internal const string MountName = "sylero_tiering_mount";
        internal const string RingName = "sylero_tiering_ring";
        internal const float EyeOut = 0.045f;
        internal const float RingRadius = 0.06f;

        /// <summary>The rope point stored on a post, or the given position when there is none.</summary>
        internal static Vector3 AnchorOf(ZDOID post, Vector3 at)
        {
            // With no post, or before the ZDO manager exists, the caller's position is the answer.
            if (post == ZDOID.None || ZDOMan.instance == null)
            {
                return at;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(post);
            if (zdo == null)
            {
                return at;
            }

            // The key holds a world position; it is returned as is, not
            // added to the post position.
            Vector3 point = zdo.GetVec3(KeyRopePoint, Vector3.zero);
            // Zero means nothing stored, so a point stored exactly at the world origin also yields
            // at.
            return point == Vector3.zero ? at : point;
        }

        /// <summary>A new ring identity, unlikely to collide with another.</summary>
        internal static long NewUid()
        {
            // Zero is the "no uid" value to Register and ByUid, so the loop draws again until the
            // result is non-zero.
            long uid = 0L;
            lock (s_random)
            {
                while (uid == 0L)
                {
                    byte[] bytes = new byte[8];
                    s_random.NextBytes(bytes);
                    // 64 random bits XORed with the current tick count.
                    uid = BitConverter.ToInt64(bytes, 0) ^ DateTime.UtcNow.Ticks;
                }
            }
            return uid;
        }

        /// <summary>
        /// Moves a ring from its old uid to a new one. The old entry is removed only if it still
        /// maps to this ring, so another ring now holding that uid keeps it. A zero on either side
        /// is skipped, so Register(ring, 0, was) only drops the old entry.
        /// </summary>
        internal static void Register(TieRing ring, long uid, long was)
        {
            if (was != 0L && s_byUid.TryGetValue(was, out TieRing owner) && owner == ring)
            {
                s_byUid.Remove(was);
            }

            if (uid != 0L)
            {
                s_byUid[uid] = ring;
            }
        }

        internal static TieRing ByUid(long uid)
        {
            // A ring is returned only if it is still valid and its current Uid still equals the
            // key, so an entry left behind after a uid change without Register yields null.
            return uid != 0L && s_byUid.TryGetValue(uid, out TieRing ring) && ring != null && ring.IsValidRing && ring.Uid == uid ? ring : null;
        }

        /// <summary>The nearest ring to a point, within a range, but not the one to ignore.</summary>
        internal static TieRing Near(Vector3 at, float within, TieRing except = null)
        {
            TieRing nearest = null;
            // Squared distances avoid a square root; since the test is <=, a later ring at the
            // same distance replaces an earlier one.
            float best = within * within;
            foreach (TieRing candidate in All)
            {
                if (candidate == null || candidate == except || !candidate.IsValidRing)
                {
                    continue;
                }

                float distance = (candidate.RopePoint - at).sqrMagnitude;
                if (distance <= best)
                {
                    best = distance;
                    nearest = candidate;
                }
            }

            return nearest;
        }

        /// <summary>The ring holding a given rope nearest to the point aimed at: measured to the ring for a hanging rope, to the sagging span for a strung one.</summary>
        internal static TieRing WithRopeAt(Vector3 at, int ropeId, float within)
        {
            TieRing nearest = null;
            // Plain distances here, since the strung case subtracts sag and margin in metres.
            float best = within;
            foreach (TieRing candidate in All)
            {
                if (candidate == null || !candidate.IsValidRing)
                {
                    continue;
                }

                // Each entry with the given id counts, so a ring holding several is scored by its
                // closest one.
                foreach (Ropes.Entry entry in candidate.RopeList)
                {
                    if (entry.Id != ropeId)
                    {
                        continue;
                    }

                    Vector3 here = candidate.RopePoint;
                    float distance;
                    // A hanging rope is measured to the ring itself.
                    if (!entry.Strung)
                    {
                        distance = Vector3.Distance(here, at);
                    }
                    else
                    {
                        Ropes.EndOf(entry, candidate, out Vector3 there, out _);
                        float span = Vector3.Distance(here, there);
                        // Distance to the straight line between the two ends, less the sag and a
                        // 0.3 m margin, floored at 0. The length passed is never shorter than the
                        // span. Example: aim 1.0 m off the line with a sag of 0.5 gives 1.0 - 0.5
                        // - 0.3 = 0.2.
                        distance = Mathf.Max(0f, DistanceToSegment(at, here, there) - RopeSim.Sag(span, Mathf.Max(entry.Length, span)) - 0.3f);
                    }

                    if (distance <= best)
                    {
                        best = distance;
                        nearest = candidate;
                    }
                }
            }

            return nearest;
        }

        /// <summary>
        /// Distance from p to the closest point on the segment from a to b.
        /// </summary>
        internal static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length2 = ab.sqrMagnitude;
            // Ends closer than 1e-4 m are treated as one point, which avoids dividing by a
            // near-zero length.
            if (length2 < 1e-8f)
            {
                return Vector3.Distance(p, a);
            }

            // Projection of p onto the line, clamped to the segment. Example: a = (0,0,0), b =
            // (2,0,0), p = (3,1,0) gives 6 / 4 = 1.5, clamped to 1, so the closest point is b and
            // the distance is about 1.414.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / length2);
            return Vector3.Distance(p, a + ab * t);
        }

        internal static void Bind(ConfigFile cfg)
        {
            const string section = "9 - Tie-up rings and ropes";
            // Admin-only settings; Enabled is read in AddPiece, where it sets whether the piece
            // can be built.
            Enabled = cfg.Bind(section, "Tie-up rings", true, new ConfigDescription("Adds the Tie-up ring, built with the hammer (Misc tab, near a workbench) on a post, a beam, a wall or the ground. Press E on it to set how long a rope tied to it is (0.5 to 30 m). While you lead creatures, look at it and press the Leash key to tie them to it with that rope. Built high up with a short rope, they hang from it. Changing the length later holds the creatures already tied to it at the new length. Shift+E on a ring puts up a rope to another ring (see Ropes between rings). Only those allowed by a ward can change a ring or its ropes. Off: it can't be built; rings already built stay and keep working.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Recipe = cfg.Bind(section, "Tie-up ring recipe", "Copper:1", new ConfigDescription("Cost of one Tie-up ring, as Item:Amount pairs separated by commas (item names are prefab names, like Copper, Bronze, Iron, LeatherScraps). Built near a workbench. Ropes between rings cost nothing more.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Ropes binds its own settings on the same config file.
            Ropes.Bind(cfg);
        }

        internal static void AddPiece()
        {
            try
            {
                // The description shows the leash key, or "T" while Leashes.Key is unbound. The
                // recipe falls back to one Copper when the text is missing.
                PieceConfig config = new PieceConfig
                {
                    Name = "Tie-up ring",
                    Description = "A ring to tie creatures and ropes to. E: set how long its rope is. While you lead creatures, look at it and press " + (Leashes.Key != null ? TameControls.KeyText(Leashes.Key.Value) : "T") + " to tie them here (built high with a short rope, they hang from it). Shift+E: put up a rope to another ring (a fence or a line), or let one hang.",
                    Enabled = Enabled == null || Enabled.Value,
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = Leashes.ParseRecipe(Recipe != null ? Recipe.Value : "", "Copper", 1)
                };
                // The icon is an embedded resource; if it can't be loaded, the config keeps no
                // icon of its own.
                Sprite icon = LoadSprite("PackBeasts.tiering.png", "sylero_tiering_icon");
                if (icon != null)
                {
                    config.Icon = icon;
                }

                // Cloned from the game's "itemstand" prefab; a null prefab means there was none to
                // copy, and nothing is registered.
                CustomPiece piece = new CustomPiece(PiecePrefab, "itemstand", config);
                if (piece.PiecePrefab == null)
                {
                    PackBeastsPlugin.Log.LogError("Could not make the Tie-up ring (no item stand to copy).");
                    return;
                }

                // Reshaped before registering, so the piece is added with the new model and
                // component.
                Reshape(piece.PiecePrefab);
                PieceManager.Instance.AddPiece(piece);
                FileLog.Info(PackBeastsPlugin.Log, "Tie-up ring added (" + (Recipe != null ? Recipe.Value : "") + (Enabled != null && !Enabled.Value ? ", not buildable" : "") + ").");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogError("Adding the Tie-up ring failed: " + e);
            }
        }

        private static void Reshape(GameObject prefab)
        {
            Material wood = Materials.PieceMaterial(prefab);

            // DestroyImmediate removes each part at once, before the new parts are built on the
            // same prefab.
            foreach (ItemStand stand in prefab.GetComponentsInChildren<ItemStand>(true)) UnityEngine.Object.DestroyImmediate(stand);
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            // Only components on the root here; those on children go with the children below.
            foreach (Collider collider in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
            foreach (Renderer renderer in prefab.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter filter in prefab.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(filter);
            // Children are removed from the last index down, so removing one doesn't shift the
            // ones still to visit.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // These point at the stand's removed visuals; they are cleared so WearNTear has
                // nothing of the stand to switch between.
                wear.m_new = null;
                wear.m_worn = null;
                wear.m_broken = null;
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_fragmentRoots = new GameObject[0];
                wear.m_nonSolidRenderers?.Clear();
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // Every placement limit is turned off, so the ring can go on a post, a beam, a
                // wall or the ground, and comfort is set to 0.
                piece.m_groundPiece = false;
                piece.m_groundOnly = false;
                piece.m_cultivatedGroundOnly = false;
                piece.m_waterPiece = false;
                piece.m_notOnWood = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_inCeilingOnly = false;
                piece.m_notOnFloor = false;
                piece.m_noClipping = false;
                piece.m_onlyInTeleportArea = false;
                piece.m_spaceRequirement = 0f;
                piece.m_onlyInBiome = Heightmap.Biome.None;
                piece.m_canRotate = true;
                piece.m_comfort = 0;
            }

            Materials materials = Materials.For(wood);
            // A plate standing on edge, a bolt through it and an eye at its end.
            BagShape mount = new BagShape();
            // The mount plate: 0.07 by 0.07 and 0.012 deep, centred half its depth out from the
            // mount's origin.
            BagMesh.Box(mount, new Vector3(0.07f, 0.07f, 0.012f), 0.004f, new Vector3(0f, 0f, 0.006f), Vector3.right, Vector3.up, Vector3.forward, 3);
            // The bolt runs out from the plate, from z 0.010 to 0.034.
            BagDesign.Segment(mount, new Vector3(0f, 0f, 0.010f), new Vector3(0f, 0f, 0.034f), 0.013f, 0.013f, Vector3.up);
            // The eye sits at EyeOut, 0.045, past the bolt's end.
            Torus(mount, new Vector3(0f, 0f, EyeOut), Vector3.right, Vector3.forward, 0.014f, 0.0045f, 14, 6);
            // The ring the rope goes through.
            BagShape ring = new BagShape();
            // The ring lies in the right/up plane, so it stands vertical, with radius 0.06.
            Torus(ring, Vector3.zero, Vector3.right, Vector3.up, RingRadius, 0.0075f, 28, 8);

            GameObject mountObject = new GameObject(MountName);
            mountObject.transform.SetParent(prefab.transform, false);
            // Points the mount's local z along the prefab's up, so the plate lies flat and the
            // bolt and eye rise from it.
            mountObject.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            AddMesh(mountObject, "mount", mount, materials != null ? materials.Iron : null);
            BoxCollider mountSpot = mountObject.AddComponent<BoxCollider>();
            // Spans z 0 to 0.06 over the plate, bolt and eye.
            mountSpot.size = new Vector3(0.08f, 0.08f, RingRadius);
            mountSpot.center = new Vector3(0f, 0f, 0.03f);

            GameObject ringObject = new GameObject(RingName);
            ringObject.transform.SetParent(prefab.transform, false);
            // With its centre at 0.101 and radius 0.06, the ring's lowest point is at 0.041,
            // through the eye at 0.045.
            ringObject.transform.localPosition = Vector3.up * 0.101f;
            AddMesh(ringObject, "ring", ring, materials != null ? materials.Copper : null);
            BoxCollider ringSpot = ringObject.AddComponent<BoxCollider>();
            ringSpot.size = new Vector3(0.16f, 0.16f, 0.05f);

            // The new parts get the prefab's layer, like the rest of the piece.
            foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = prefab.layer;
            }

            // The component is added only once, even if the source prefab already had one.
            if (prefab.GetComponent<TieRing>() == null)
            {
                prefab.AddComponent<TieRing>();
            }
        }

        /// <summary>A torus (a ring) into the shape.</summary>
        internal static void Torus(BagShape shape, Vector3 center, Vector3 a, Vector3 b, float radius, float tube, int around, int sides)
        {
            // The axis out of the ring's plane; each tube circle lies in the plane of this axis
            // and the outward direction.
            Vector3 c = Vector3.Cross(a, b).normalized;
            int start = shape.V.Count;
            // around + 1 rows of sides + 1 vertices each; the last row and column repeat the first
            // at UV 1, so the texture wraps without a seam.
            for (int i = 0; i <= around; i++)
            {
                float angle = (float)i / around * Mathf.PI * 2f;
                Vector3 outward = a * Mathf.Cos(angle) + b * Mathf.Sin(angle);
                for (int j = 0; j <= sides; j++)
                {
                    float tubeAngle = (float)j / sides * Mathf.PI * 2f;
                    Vector3 n = outward * Mathf.Cos(tubeAngle) + c * Mathf.Sin(tubeAngle);
                    shape.Add(center + outward * radius + n * tube, n, new Vector2((float)i / around, (float)j / sides));
                }
            }

            for (int i = 0; i < around; i++)
            {
                for (int j = 0; j < sides; j++)
                {
                    // Vertex (i, j) is at start + i * (sides + 1) + j. Example: around 28 and
                    // sides 8 give 29 * 9 = 261 vertices and 28 * 8 = 224 quads.
                    int v = start + i * (sides + 1) + j;
                    shape.Quad(v, v + sides + 1, v + sides + 2, v + 1);
                }
            }
        }

        private static void AddMesh(GameObject parent, string name, BagShape shape, Material material)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            // Each mesh is named with the part's name, as "sylero_tiering_mount" or
            // "sylero_tiering_ring".
            part.AddComponent<MeshFilter>().sharedMesh = BagMesh.ToMesh(shape, "sylero_tiering_" + name);
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        internal static Sprite LoadSprite(string resource, string name)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    // Read repeats until the buffer is full or the stream ends, since one Read
                    // call may return fewer bytes.
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }

                    // A 2x2 start texture; LoadImage replaces its size with the image's.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.LoadImage(bytes);
                    texture.name = name;
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Could not load " + resource + ": " + e.Message);
                return null;
            }
        }

        /// <summary>One length in metres from text ("7.5", "8 m"), clamped.</summary>
        internal static bool ParseLength(string text, out float length)
        {
            length = 0f;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // A comma counts as a decimal point and a trailing "m" is removed: "8 M" becomes "8",
            // "7,5" becomes "7.5".
            string trimmed = text.Trim().ToLowerInvariant().Replace(',', '.');
            if (trimmed.EndsWith("m"))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1).Trim();
            }

            // NaN and infinity are refused; other values are clamped, so "45" gives 30 and "0"
            // gives 0.5.
            if (!float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || float.IsNaN(value) || float.IsInfinity(value))
            {
                return false;
            }

            length = Mathf.Clamp(value, MinLength, MaxLength);
            return true;
        }

        internal static string Format(float metres)
        {
            // Under 10 m one optional decimal is kept: 7.5 gives "7.5 m", 3 gives "3 m", 12.4
            // gives "12 m".
            return metres.ToString(metres < 10f ? "0.#" : "0", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>The rope of a ring on a post: what it was set to, or the Tie length while none is.</summary>
        internal static float LengthOf(ZDOID post)
        {
            // 5 m when the tie length setting isn't bound.
            float fallback = Leashes.TieLength != null ? Leashes.TieLength.Value : 5f;
            if (post == ZDOID.None || ZDOMan.instance == null)
            {
                return fallback;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(post);
            float rope = zdo != null ? zdo.GetFloat(KeyLength, 0f) : 0f;
            // A stored length is clamped to the range; with no ZDO, or 0 stored, the fallback is
            // used.
            return rope <= 0f ? fallback : Mathf.Clamp(rope, MinLength, MaxLength);
        }
    }

}
