// Stand-in for the game: items, inventories, containers and the item database.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// An item lying in the world; its data goes into an inventory when picked up.
public partial class ItemDrop : UnityEngine.MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The item drops as its prefab, which the item database knows by name; a copy's data would
        // otherwise point at the copy itself, as copying points every reference into its tree at the copy.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null && (m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject))
            m_itemData.m_dropPrefab = prefab;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
            zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        }
    }

    // Takes one off the stack; the last one takes the item out of the world.
    public bool RemoveOne()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (m_itemData.m_stack > 1)
        {
            m_itemData.m_stack--;
            if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
            return true;
        }
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
        return true;
    }

    /// <summary>
    /// The game's hover text is localized and adds the pick-up key hint after the name. This stub
    /// gives only the raw name and, for stacks above one, the count.
    /// </summary>
    public string GetHoverText() => m_itemData.m_stack > 1 ? GetHoverName() + " x" + m_itemData.m_stack : GetHoverName();

    public string GetHoverName() => m_itemData.m_shared.m_name;

    // Picks the item up into the user's inventory, if it fits.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.CanAddItem(m_itemData)) return false;
        inventory.AddItem(m_itemData.Clone());
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

public partial class ItemDrop
{
    [Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public int m_worldLevel;
        public float m_lastAttackTime;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy with its own custom data; the shared data stays shared, as it is the kind's.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow;

        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);

        // What every item of one kind shares.
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public string m_ammoType = "";
            public HitData.DamageTypes m_damages;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
        }

        public enum ItemType { None, Material, OneHandedWeapon, TwoHandedWeapon, Bow }

        public enum AiTarget { Enemy, FriendHurt }
    }
}

// A grid position in an inventory.
[Serializable]
public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}

// A grid of slots holding items; stacks of one kind fill up before a new slot is taken.
public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name;

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = new Vector2i(-1, -1);
        return false;
    }

    private int EmptySlots()
    {
        int used = m_inventory.Count(i => i.m_gridPos.x >= 0 && i.m_gridPos.x < m_width && i.m_gridPos.y >= 0 && i.m_gridPos.y < m_height);
        return Math.Max(0, m_width * m_height - used);
    }

    // Whether this many of the item (its own stack when not given) fit.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int max = MaxStack(item);
        int room = EmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (SameKind(other, item)) room += Math.Max(0, max - other.m_stack);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack > 0 ? stack : drop.m_itemData.m_stack);
    }

    // Adds the whole stack or nothing: first onto stacks of the same kind, then into empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        int max = MaxStack(item);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left <= 0) break;
            if (!SameKind(other, item) || other.m_stack >= max) continue;
            int moved = Math.Min(left, max - other.m_stack);
            other.m_stack += moved;
            left -= moved;
        }
        bool first = true;
        while (left > 0 && FindEmptySlot(out Vector2i slot))
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(left, max);
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    // Puts an item at a given slot; false when the slot is outside the grid or taken.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// In the game, Changed also recomputes the inventory's total weight before it calls
    /// m_onChanged. This stub only calls m_onChanged.
    /// </summary>
    public void Changed() => m_onChanged?.Invoke();
}

// A box of slots on an object; its inventory is kept in the object's ZDO.
public partial class Container : UnityEngine.MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public Inventory m_inventory;
    public ZNetView m_nview;
    public uint m_lastRevision = uint.MaxValue;
    public string m_lastData = "";
    public bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems)) AddDefaultItems();
        Load();
    }

    private void Update()
    {
        // Another game's save shows up as a new data revision with other items in it.
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        if (zdo.GetString(ZDOVars.s_items, "") != m_lastData) Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    private void AddDefaultItems()
    {
        if (m_defaultItems != null)
            foreach (GameObject item in m_defaultItems.GetDropList())
                m_inventory.AddItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    // Writes the items (prefab name, stack, slot, world level, custom data) to the ZDO.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // This stub writes only the prefab name, stack, slot, world level and custom data. The
        // game's inventory record also holds durability, quality, variant and crafter, so the two
        // records do not line up field for field.
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_inventory.m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory.m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
        m_lastData = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    // Reads the items back from the ZDO. An item whose slot lies outside the grid, or whose
    // prefab the item database doesn't know, is not loaded.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items, "");
        m_lastData = data;
        m_loading = true;
        try
        {
            m_inventory.m_inventory.Clear();
            if (data.Length == 0) return;
            ZPackage pkg = new ZPackage(Convert.FromBase64String(data));
            pkg.ReadInt();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string prefabName = pkg.ReadString();
                int stack = pkg.ReadInt();
                Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
                int worldLevel = pkg.ReadInt();
                var customData = new Dictionary<string, string>();
                int pairs = pkg.ReadInt();
                for (int k = 0; k < pairs; k++) customData[pkg.ReadString()] = pkg.ReadString();

                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Debug.LogWarning("Container " + m_name + ": no item prefab " + prefabName + "; not loaded");
                    continue;
                }
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = stack;
                item.m_worldLevel = worldLevel;
                item.m_customData = customData;
                if (!m_inventory.AddItem(item, pos))
                    Debug.LogWarning("Container " + m_name + ": " + prefabName + " at " + pos + " doesn't fit; not loaded");
            }
        }
        finally
        {
            m_loading = false;
        }
    }

    // Every item falls out next to the container, and the container is left empty.
    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (item.m_dropPrefab == null) continue;
            Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            GameObject dropped = UnityEngine.Object.Instantiate(item.m_dropPrefab, at, Quaternion.identity);
            ItemDrop drop = dropped.GetComponent<ItemDrop>();
            if (drop == null) continue;
            drop.m_itemData = item.Clone();
            if (drop.m_nview != null && drop.m_nview.IsValid()) drop.m_nview.GetZDO().Set(ZDOVars.s_stack, item.m_stack);
        }
        m_inventory.RemoveAll();
    }

    public string GetHoverText()
    {
        int count = m_inventory != null ? m_inventory.NrOfItems() : 0;
        return m_name + (count == 0 ? " (empty)" : " (" + count + ")");
    }

    public string GetHoverName() => m_name;

    // Opens it in the inventory window.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // This opens at once. The game's container first checks its privacy setting and, when
        // m_checkGuardStone is set, the guard stone's access. This stub ignores both.
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public enum PrivacySetting { Private, Public }
}

// The inventory window: which container is open, and closing it when the player walks away.
public partial class InventoryGui : UnityEngine.MonoBehaviour
{
    public static InventoryGui instance;

    public float m_autoCloseDistance = 4f;
    public Container m_currentContainer;
    public bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer);
    }

    // Closes the open container once it is gone or further than m_autoCloseDistance.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (player == null || Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance)
            Hide();
    }
}

// The item database: item prefabs, recipes and status effects.
public partial class ObjectDB : UnityEngine.MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect != null && effect.name.GetStableHashCode() == nameHash) return effect;
        return null;
    }
}

// What crafting an item costs.
public partial class Recipe : UnityEngine.ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

// A felled log lying in the world.
public partial class TreeLog : UnityEngine.MonoBehaviour, IDestructible
{
    public float m_health = 60f;

    // Hits wear it down; at no health it is gone.
    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        // Here the whole total damage counts. The game's log applies its own damage modifiers and
        // minimum tool tier, and when it breaks it spawns its drops and sub-logs. This stub does
        // none of that.
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

// What a thing may drop: a number of picks, each weighted.
[Serializable]
public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    // Each dropped item once per piece of its stack.
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        float total = m_drops.Sum(d => d.m_weight);
        int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks; i++)
        {
            float at = UnityEngine.Random.value * total;
            foreach (DropData d in m_drops)
            {
                at -= d.m_weight;
                if (at > 0f) continue;
                int stack = UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1);
                for (int s = 0; s < stack; s++) list.Add(d.m_item);
                break;
            }
        }
        return list;
    }
}

// A stand that shows an item.
public partial class ItemStand : UnityEngine.MonoBehaviour
{
}
