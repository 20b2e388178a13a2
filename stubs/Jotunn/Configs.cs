// Stand-in for the modding library (Jotunn): item and piece configs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class RequirementConfig {}
    public partial class ItemConfig {}
    public partial class PieceConfig {}
}
namespace Jotunn.Configs
{
    // Names of the game's crafting stations, piece tables and build categories.
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    // One ingredient: an item by prefab name and how many.
    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }

        // The game's requirement, with the item looked up in ObjectDB; null when there is no such item.
        public Piece.Requirement GetRequirement()
        {
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(Item) ? ObjectDB.instance.GetItemPrefab(Item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Main.Log.LogWarning("Requirement item " + Item + " not found, left out.");
                return null;
            }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_recover = Recover };
        }

        // The game's requirements for these configs, leaving out items that don't exist.
        public static Piece.Requirement[] GetRequirements(RequirementConfig[] configs)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                Piece.Requirement requirement = config != null ? config.GetRequirement() : null;
                if (requirement != null)
                {
                    list.Add(requirement);
                }
            }
            return list.ToArray();
        }
    }

    // What a custom item is: values left unset keep those of the prefab it was copied from.
    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public float? Weight { get; set; }
        public int? StackSize { get; set; }
        public Sprite[] Icons { get; set; }

        // Sets the item's shared data from the config.
        public void Apply(ItemDrop item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_itemData != null ? item.m_itemData.m_shared : null;
            if (shared == null)
            {
                return;
            }
            if (Name != null)
            {
                shared.m_name = Name;
            }
            if (Description != null)
            {
                shared.m_description = Description;
            }
            if (Icons != null && Icons.Length > 0)
            {
                shared.m_icons = Icons;
            }
            if (Weight.HasValue)
            {
                shared.m_weight = Weight.Value;
            }
            if (StackSize.HasValue)
            {
                shared.m_maxStackSize = StackSize.Value;
            }
        }

        // The recipe that makes the item, or null when the config names no ingredients.
        public Recipe GetRecipe(ItemDrop item)
        {
            if (Requirements == null || Requirements.Length == 0)
            {
                return null;
            }
            return new Recipe
            {
                name = "Recipe_" + item.gameObject.name,
                m_item = item,
                m_resources = RequirementConfig.GetRequirements(Requirements),
                m_enabled = Enabled,
            };
        }
    }

    // What a custom building piece is.
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public Sprite Icon { get; set; }

        // Sets the piece's name, text, icon, build category and whether it can be built; its cost is set
        // when it is registered.
        public void Apply(Piece piece)
        {
            if (Name != null)
            {
                piece.m_name = Name;
            }
            if (Description != null)
            {
                piece.m_description = Description;
            }
            if (Icon != null)
            {
                piece.m_icon = Icon;
            }
            if (Category != null && Enum.TryParse(Category, true, out Piece.PieceCategory category))
            {
                piece.m_category = category;
            }
            piece.m_enabled = Enabled;
        }
    }
}
