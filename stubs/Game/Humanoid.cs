// Stand-in for the game: a character with hands and an inventory (players and creatures that use items).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    // A group of items a creature may get together.
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    // An item a creature gets with some chance.
    public partial class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    // What it is given when it arrives.
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    public Inventory m_inventory;
    public VisEquipment m_visEquipment;

    // What it holds, and what it put away for a while.
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;

    // What it does now.
    public Attack m_currentAttack;
    public float m_lastCombatTime;
    public bool m_inDodge;
    public bool m_staggering;
    public bool m_inMinorAction;
    public bool m_inInterior;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    // The owner hands out the default items once it is in the world.
    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) GiveDefaultItems();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        foreach (RandomItem random in m_randomItems)
            if (random != null && Random.value <= random.m_chance) GiveDefaultItem(random.m_prefab);
        if (m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[Random.Range(0, m_randomSets.Length)];
            if (set != null) foreach (GameObject prefab in set.m_items) GiveDefaultItem(prefab);
        }
    }

    // Puts a copy of the prefab's item into the inventory and takes it in hand when the hand is free.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || m_inventory == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.AddItem(item)) return null;
        if (m_rightItem == null && item.IsWeapon()) EquipItem(item, false);
        return item;
    }

    // Weapons go into the right hand (the one held before is put back).
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsWeapon()) return false;
        if (m_inventory != null && !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem == item) return true;
        m_rightItem = item;
        m_hiddenRightItem = null;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item);

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // Puts what the hands hold away; false when they held nothing.
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            m_rightItem = null;
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
        }
        return true;
    }

    // Takes what was put away back in hand.
    public void ShowHandItems(bool onlyRightHand, bool animation)
    {
        if (m_hiddenRightItem != null)
        {
            ItemDrop.ItemData right = m_hiddenRightItem;
            m_hiddenRightItem = null;
            if (m_inventory == null || m_inventory.ContainsItem(right)) m_rightItem = right;
        }
        if (!onlyRightHand && m_hiddenLeftItem != null)
        {
            ItemDrop.ItemData left = m_hiddenLeftItem;
            m_hiddenLeftItem = null;
            if (m_inventory == null || m_inventory.ContainsItem(left)) m_leftItem = left;
        }
    }

    // Turns to what it reaches for.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractAnimation(GameObject target)
    {
        if (target != null)
        {
            Vector3 to = Flat(target.transform.position - transform.position);
            if (to.sqrMagnitude > 0.0001f) SetLookDir(to.normalized, 0f);
        }
        if (m_zanim != null) m_zanim.SetTrigger("interact");
    }

    // Attacks with the weapon in hand (its secondary attack if asked), at the target if there is one.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || InDodge() || !CanMove() || IsStaggering() || InMinorAction()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack kind = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (kind == null || string.IsNullOrEmpty(kind.m_attackAnimation)) return false;
        if (kind.m_cantUseInDungeon && InInterior()) return false;
        if (kind.m_attackHealth > 0f && GetHealth() <= kind.m_attackHealth) return false;
        Attack attack = kind.Clone();
        m_currentAttack = attack;
        m_lastCombatTime = Time.time;
        weapon.m_lastAttackTime = Time.time;
        try
        {
            if (kind.m_attackHealth > 0f) SetHealth(GetHealth() - kind.m_attackHealth);
            attack.Start(this, weapon, target);
        }
        finally
        {
            // Nothing is animated, so the attack is over once it has struck.
            m_currentAttack = null;
        }
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;
    public bool InDodge() => m_inDodge;
    public bool IsStaggering() => m_staggering;
    public bool InMinorAction() => m_inMinorAction;
    public bool InInterior() => m_inInterior;
    public bool CanMove() => !IsDead() && !IsStaggering();
}
