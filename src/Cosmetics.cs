/*
 * Builds the materials the saddlebags are drawn with: each set copies a base material, by default
 * a piece prefab's frame material picked by PieceMaterial, and gives it textures generated in
 * code, two leather tones and three solid colours. For caches one set per base material; with no
 * base at all it uses the Standard shader and builds a fresh set. Make resets the copy's other
 * texture maps so the generated texture is what shows.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    public class BagLook : MonoBehaviour
    {
    }

    /// <summary>Procedural saddlebag materials: a copy of the frame piece's own material with our textures.</summary>
    internal sealed class Materials
    {
        private static readonly Dictionary<Material, Materials> Cache = new Dictionary<Material, Materials>();
        internal Material Leather, Dark, Brass, Iron, Copper;

        internal static Materials For(Material baseMaterial)
        {
            if (baseMaterial == null)
            {
                // Fallback can still return null, e.g. while ZNetScene.instance is missing; the
                // Standard-shader path then builds a new, uncached set on every call.
                baseMaterial = Fallback();
            }

            // An entry whose leather material has been destroyed is rebuilt and overwrites the
            // cached one. Materials on the Standard shader (no base at all) aren't cached.
            Materials materials;
            if (baseMaterial != null && Cache.TryGetValue(baseMaterial, out materials) && materials.Leather != null)
            {
                return materials;
            }

            materials = new Materials
            {
                Leather = Make(baseMaterial, LeatherTexture(new Color(0.46f, 0.27f, 0.14f), new Color(0.78f, 0.6f, 0.38f))),
                Dark = Make(baseMaterial, LeatherTexture(new Color(0.3f, 0.17f, 0.08f), new Color(0.55f, 0.4f, 0.22f))),
                Brass = Make(baseMaterial, Solid(new Color(0.82f, 0.64f, 0.26f))),
                Iron = Make(baseMaterial, Solid(new Color(0.20f, 0.20f, 0.22f))),
                Copper = Make(baseMaterial, Solid(new Color(0.60f, 0.38f, 0.22f))),
            };
            if (baseMaterial != null)
            {
                Cache[baseMaterial] = materials;
            }
            return materials;
        }

        private static Material s_fallback;

        private static Material Fallback()
        {
            // Only a found material is kept, so a null result is looked up again next call.
            if (s_fallback != null)
            {
                return s_fallback;
            }

            s_fallback = ZNetScene.instance != null ? PieceMaterial(ZNetScene.instance.GetPrefab("piece_chest_wood")) : null;
            return s_fallback;
        }

        /// <summary>The frame timber of a piece prefab: its first Custom/Piece material that is not snow,
        /// not whatever the prefab happens to list first.</summary>
        internal static Material PieceMaterial(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            Material fallback = null;
            // Inactive children are searched too, in hierarchy order. The snow test covers
            // material, object and shader names case-insensitively; the first non-snow material of
            // any shader is returned only if no Custom/Piece one turns up, and null if none
            // qualifies.
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material candidate = renderer != null ? renderer.sharedMaterial : null;
                if (candidate == null)
                {
                    continue;
                }
                string shader = candidate.shader != null ? candidate.shader.name : "";
                if ((candidate.name + "|" + renderer.gameObject.name + "|" + shader).ToLowerInvariant().Contains("snow"))
                {
                    continue;
                }
                if (shader == "Custom/Piece")
                {
                    return candidate;
                }
                fallback = fallback ?? candidate;
            }

            return fallback;
        }

        private static Material Make(Material baseMaterial, Texture2D texture)
        {
            // Copying keeps the base's shader and properties; only texture-related ones are reset
            // below.
            Material material = baseMaterial != null ? new Material(baseMaterial) : new Material(Shader.Find("Standard"));
            material.name = "sylero_saddlebag_" + texture.name;
            material.mainTexture = texture;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            if (material.HasProperty("_Color"))
            {
                // White so the generated colours show untinted.
                material.color = Color.white;
            }
            // Maps copied from the base would otherwise lay its normals, gloss, emission and
            // detail over the generated texture; the matching keywords go off with them.
            foreach (string property in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap" })
            {
                if (material.HasProperty(property))
                {
                    material.SetTexture(property, null);
                }
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }
            material.DisableKeyword("_NORMALMAP");
            material.DisableKeyword("_EMISSION");
            return material;
        }

        private static Texture2D LeatherTexture(Color baseColor, Color stitch)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "leather" };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;

            // A fixed seed gives every leather texture the same grain, differing only in colour.
            System.Random random = new System.Random(5);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Grain scales each pixel by 0.9 to 1.06.
                    float grain = 0.9f + (float)random.NextDouble() * 0.16f;
                    // edge is the distance to the nearest border: rows 0–1 darken as seams and
                    // ring 4 holds stitches, so each repeated tile is framed. On ring 4, (x + y) /
                    // 3 alternates in runs of three, e.g. along y = 4 pixels 8..10 are stitched,
                    // 11..13 are not.
                    int edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(63 - x, 63 - y));
                    Color pixel = baseColor * grain;
                    if (edge < 2)
                    {
                        pixel *= 0.7f;                                   // worn seams along the edges
                    }
                    else if (edge == 4 && ((x + y) / 3) % 2 == 0)
                    {
                        pixel = stitch;                                  // saddle-stitch running stitches
                    }
                    // Scaling a Color also scales alpha, so alpha is reset to 1.
                    pixel.a = 1f;
                    pixels[y * 64 + x] = pixel;
                }
            }
            texture.SetPixels(pixels);
            // Builds mipmaps from the pixels and keeps the texture readable.
            texture.Apply(true, false);
            return texture;
        }

        private static Texture2D Solid(Color c)
        {
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "brass" };
            Color[] pixels = new Color[16];
            for (int i = 0; i < 16; i++) pixels[i] = c;
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return texture;
        }
    }
}
