// Stand-in for the modding library (Jotunn): custom items and pieces.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomItem {}
    public partial class CustomPiece {}
}
namespace Jotunn.Entities
{
    // An item copied from one of the game's prefabs, with the config applied to the copy.
    public partial class CustomItem
    {
        // With no prefab of that base name, ItemPrefab and ItemDrop stay null.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null)
            {
                if (ItemDrop.m_itemData != null)
                {
                    ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
                }
                ItemConfig.Apply(ItemDrop);
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        // Made when the item is registered, if the config names ingredients.
        public Recipe Recipe { get; set; }
    }

    // A building piece copied from one of the game's prefabs, with the config applied to the copy.
    public partial class CustomPiece
    {
        // With no prefab of that base name, PiecePrefab and Piece stay null.
        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig ?? new PieceConfig();
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece != null)
            {
                PieceConfig.Apply(Piece);
            }
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }
}
