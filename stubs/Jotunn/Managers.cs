// Stand-in for the modding library (Jotunn): managers and their events.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager {}
    public partial class PrefabManager {}
    public partial class PieceManager {}
    public partial class SynchronizationManager {}
}
namespace Jotunn.Managers
{
    // The game's prefabs and the library's own; custom prefabs go into the game's ZNetScene when the
    // game's prefabs are there (RaiseVanillaPrefabsAvailable).
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        // Raised once the game's prefabs can be looked up and copied.
        public static event Action OnVanillaPrefabsAvailable;

        // True once RaiseVanillaPrefabsAvailable ran: what is added later is registered at once.
        public static bool VanillaPrefabsAvailable { get; private set; }

        private GameObject m_container;

        // Custom prefabs by name.
        public Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        // An inactive holder: copies made under it are not woken (no Awake) and stay out of the world.
        public GameObject PrefabContainer
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("JotunnPrefabs");
                    m_container.SetActive(false);
                }
                return m_container;
            }
        }

        // The host's part: the game's prefabs are there. Raises OnVanillaPrefabsAvailable, registers the
        // items then raises ItemManager.OnItemsRegistered, registers the pieces then raises
        // PieceManager.OnPiecesRegistered.
        public static void RaiseVanillaPrefabsAvailable()
        {
            VanillaPrefabsAvailable = true;
            Raise(OnVanillaPrefabsAvailable, "OnVanillaPrefabsAvailable");
            Instance.RegisterPrefabs();
            ItemManager.Instance.RegisterItems();
            ItemManager.RaiseItemsRegistered();
            PieceManager.Instance.RegisterPieces();
            PieceManager.RaisePiecesRegistered();
        }

        // Calls each handler in turn; one that throws is logged and the others still run.
        public static void Raise(Action handlers, string name)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Main.Log.LogWarning("Exception in " + name + " handler: " + e);
                }
            }
        }

        // A custom prefab, then the game's scene prefabs, then its items.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (Prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }

        // A copy of a prefab, named name, kept under the inactive holder; null without the base prefab.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Main.Log.LogWarning("Could not find prefab " + baseName + " to copy as " + name + ".");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(original, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        // Keeps a custom prefab; it goes into the game's ZNetScene when registered.
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            Prefabs[prefab.name] = prefab;
            if (VanillaPrefabsAvailable)
            {
                RegisterPrefabs();
            }
        }

        // Puts the custom prefabs into ZNetScene.m_prefabs (those not in it yet) and its by-name table.
        public void RegisterPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            foreach (GameObject prefab in Prefabs.Values)
            {
                if (prefab == null)
                {
                    continue;
                }
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                }
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    // Custom items: into ObjectDB (m_items, and m_recipes for those with ingredients) when registered.
    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        // Raised after the items were put into ObjectDB.
        public static event Action OnItemsRegistered;

        public List<CustomItem> Items { get; } = new List<CustomItem>();

        private readonly HashSet<CustomItem> m_registered = new HashSet<CustomItem>();

        // False for an item without a prefab or ItemDrop, or with the name of one already added.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (Items.Any(i => i.ItemPrefab != null && i.ItemPrefab.name == name))
            {
                Main.Log.LogWarning("Item " + name + " was already added.");
                return false;
            }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (PrefabManager.VanillaPrefabsAvailable)
            {
                RegisterItems();
            }
            return true;
        }

        // Puts the items not registered yet into ObjectDB, then their recipes (ingredients are
        // looked up once every item is in).
        public void RegisterItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }
            List<CustomItem> fresh = Items.Where(i => !m_registered.Contains(i)).ToList();
            foreach (CustomItem item in fresh)
            {
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.Add(item.ItemPrefab);
                }
            }
            foreach (CustomItem item in fresh)
            {
                Recipe recipe = item.ItemConfig.GetRecipe(item.ItemDrop);
                if (recipe != null)
                {
                    db.m_recipes.Add(recipe);
                    item.Recipe = recipe;
                }
                m_registered.Add(item);
            }
        }

        public static void RaiseItemsRegistered()
        {
            PrefabManager.Raise(OnItemsRegistered, "OnItemsRegistered");
        }
    }

    // Custom building pieces: into ZNetScene, with their cost, when registered.
    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // Raised after the pieces were registered.
        public static event Action OnPiecesRegistered;

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        private readonly HashSet<CustomPiece> m_registered = new HashSet<CustomPiece>();

        // False for a piece without a prefab or Piece, or with the name of one already added.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                return false;
            }
            if (GetPiece(customPiece.PiecePrefab.name) != null)
            {
                Main.Log.LogWarning("Piece " + customPiece.PiecePrefab.name + " was already added.");
                return false;
            }
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (PrefabManager.VanillaPrefabsAvailable)
            {
                RegisterPieces();
            }
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            return Pieces.FirstOrDefault(p => p.PiecePrefab != null && p.PiecePrefab.name == pieceName);
        }

        // Gives the pieces not registered yet their cost (ingredients looked up in ObjectDB).
        public void RegisterPieces()
        {
            if (ObjectDB.instance == null)
            {
                return;
            }
            foreach (CustomPiece piece in Pieces.Where(p => !m_registered.Contains(p)).ToList())
            {
                piece.Piece.m_resources = RequirementConfig.GetRequirements(piece.PieceConfig.Requirements);
                m_registered.Add(piece);
            }
        }

        public static void RaisePiecesRegistered()
        {
            PrefabManager.Raise(OnPiecesRegistered, "OnPiecesRegistered");
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization)
        {
            InitialSynchronization = initialSynchronization;
        }

        public bool InitialSynchronization { get; }
    }

    // Settings the host sends to the players; here the host (or a test) says when that happened.
    public partial class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // The host's part: the host's settings arrived. Raises OnConfigurationSynchronized; a handler that throws
        // is logged and the others still run.
        public static void RaiseConfigurationSynchronized(bool initialSynchronization)
        {
            if (OnConfigurationSynchronized == null)
            {
                return;
            }
            var args = new ConfigurationSynchronizationEventArgs(initialSynchronization);
            foreach (var handler in OnConfigurationSynchronized.GetInvocationList().Cast<EventHandler<ConfigurationSynchronizationEventArgs>>())
            {
                PrefabManager.Raise(() => handler(null, args), "OnConfigurationSynchronized");
            }
        }
    }
}
