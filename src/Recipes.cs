using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PackBeasts
{
    /// Applies the configured recipes: the requirements of this mod's items' recipes (and whether they're enabled),
    /// and the build cost of the tie ring piece. A recipe is "prefab:amount,..."; when it lists no valid entry,
    /// the fallback item and amount are used. Applied when the configuration is synchronized, when this mod's items
    /// and pieces are registered, and whenever one of the recipe settings is changed.
    internal static class Recipes
    {
        /// <summary>
        /// Guards against adding the handlers twice, which would apply every change more than once.
        /// </summary>
        private static bool s_hooked;

        // run once: apply the recipes when the configuration is synchronized, when items and pieces are registered,
        // and when one of the recipe settings is changed
        internal static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            try
            {
                // A client takes the server's recipe settings here, so they're applied again after
                // syncing.
                SynchronizationManager.OnConfigurationSynchronized += (_, __) => Apply();
                ItemManager.OnItemsRegistered += Apply;
                PieceManager.OnPiecesRegistered += Apply;

                // Which of the settings change a recipe: when one is changed, apply the configured recipes again
                var affecting = new HashSet<ConfigDefinition>();
                // A setting not bound yet is null and skipped; changing it later won't reapply the
                // recipes.
                foreach (ConfigEntryBase setting in new ConfigEntryBase[] { PackBeastsPlugin.BagRecipe, Leashes.Recipe, Leashes.Enabled, RidingHandles.Recipe, RidingHandles.Enabled, TieRings.Recipe, TieRings.Enabled })
                    if (setting != null) affecting.Add(setting.Definition);
                var file = PackBeastsPlugin.BagRecipe?.ConfigFile;                      // all the settings are in this plugin's ConfigFile
                if (file != null) file.SettingChanged += (_, change) =>
                {
                    // Any other setting in the file changing is ignored, so recipes aren't rebuilt
                    // for unrelated edits.
                    if (change?.ChangedSetting != null && affecting.Contains(change.ChangedSetting.Definition)) Apply();
                };
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Couldn't set up the host's recipes: " + e.Message);
            }
        }

        /// (Re)applies the recipes to the items and pieces that exist; does nothing while the ObjectDB has no items yet.
        internal static void Apply()
        {
            try
            {
                // Before the ObjectDB is filled, item lookups would fail and every recipe would
                // fall back, so nothing is done until it has items.
                if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return;
                Item("sylero_Saddlebags", PackBeastsPlugin.BagRecipe?.Value, "LeatherScraps", 8);
                Item("sylero_Leash", Leashes.Recipe?.Value, "LeatherScraps", 4, Leashes.Enabled?.Value);
                Item("sylero_RidingHandle", RidingHandles.Recipe?.Value, "LeatherScraps", 4, RidingHandles.Enabled?.Value);
                PieceCost("sylero_TieRing", TieRings.Recipe?.Value, "Copper", 1, TieRings.Enabled?.Value);
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Applying recipes failed: " + e.Message);
            }
        }
        private static void Item(string prefab, string recipe, string fallbackItem, int fallbackAmount, bool? enabled = null)
        {
            // The same array is set on every matching recipe, and an unmatched prefab never builds
            // it, so missing item warnings aren't logged for it.
            Piece.Requirement[] made = null;      // built once, for every recipe of the item
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.gameObject.name != prefab) continue;
                if (made == null) made = Build(recipe, fallbackItem, fallbackAmount);
                r.m_resources = made;
                // enabled is null for the bags, so their recipe's enabled flag is never touched
                // here.
                if (enabled.HasValue) r.m_enabled = enabled.Value;
            }
        }
        // a piece's cost (tie ring): the prefab Jotunn registered, or else the one the game has (ZNetScene.GetPrefab)
        private static void PieceCost(string prefab, string recipe, string fallbackItem, int fallbackAmount, bool? enabled = null)
        {
            GameObject g = null;
            // GetPiece may throw before Jotunn's PieceManager is ready; that case falls through to
            // the game's scene.
            try { g = PieceManager.Instance.GetPiece(prefab)?.PiecePrefab; } catch { }
            if (g == null && ZNetScene.instance != null) g = ZNetScene.instance.GetPrefab(prefab);
            var piece = g != null ? g.GetComponent<Piece>() : null;
            if (piece == null) return;
            piece.m_resources = Build(recipe, fallbackItem, fallbackAmount);
            if (enabled.HasValue) piece.m_enabled = enabled.Value;
        }

        internal static Piece.Requirement[] Build(string recipe, string fallbackItem, int fallbackAmount)
        {
            var reqs = new List<Piece.Requirement>();
            foreach (var part in Parse(recipe))
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(part.Key) : null;
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Each unknown name is warned about only once per game, however often the recipes
                // are applied again.
                if (item == null) { if (s_warned.Add(part.Key)) PackBeastsPlugin.Log.LogWarning("Recipe: no item called " + part.Key + " (left out)."); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = part.Value, m_recover = true });
            }
            // a recipe with no usable entry gets the fallback
            if (reqs.Count == 0 && ObjectDB.instance != null)
            {
                var fb = ObjectDB.instance.GetItemPrefab(fallbackItem)?.GetComponent<ItemDrop>();
                if (fb != null) reqs.Add(new Piece.Requirement { m_resItem = fb, m_amount = fallbackAmount, m_recover = true });
            }
            return reqs.ToArray();
        }
        // "prefab:amount,..."; an entry it can't read is left out
        internal static List<KeyValuePair<string, int>> Parse(string recipe)
        {
            var list = new List<KeyValuePair<string, int>>();
            foreach (var one in (recipe ?? "").Split(','))
            {
                var parts = one.Split(':');
                // Exactly one colon, and a whole positive number: "Wood:0", "Wood:2.5" and "Wood"
                // are all left out.
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int n) || n <= 0) continue;
                var name = parts[0].Trim(); if (name.Length == 0) continue;
                list.Add(new KeyValuePair<string, int>(name, n));
            }
            return list;
        }

        private static readonly HashSet<string> s_warned = new HashSet<string>();
    }
}
