// Stand-in for the game: the minds of monsters (fight, eat, follow, wander) and of animals (flee, wander).
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI
{
    // What it eats, how close it must get to eat, and how far it looks for food.
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public ItemDrop m_consumeTarget;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public GameObject m_follow;
    public bool m_despawnInDay;
    public bool m_eventCreature;

    // Fights first, then eats, then follows or wanders. A saddle steered by its rider moves it instead.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt);
        if (m_targetCreature != null)
        {
            UpdateAttack(humanoid, dt);
            return true;
        }
        if (UpdateConsumeItem(humanoid, dt)) return true;
        if (m_follow != null) Follow(m_follow, dt);
        else IdleMovement(dt);
        return true;
    }

    // Keeps a living target in view, or finds the closest enemy.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange))
            m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        SetAlerted(m_targetCreature != null);
    }

    // Closes in to its weapon's reach and attacks once the weapon's interval has passed.
    public void UpdateAttack(Humanoid humanoid, float dt)
    {
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        float reach = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        if (!MoveTo(dt, m_targetCreature.transform.position, reach, true)) return;
        LookAt(m_targetCreature.transform.position);
        if (weapon == null || Time.time - weapon.m_lastAttackTime < weapon.m_shared.m_aiAttackInterval) return;
        if (humanoid.StartAttack(m_targetCreature, false)) weapon.m_lastAttackTime = Time.time;
    }

    // While hungry: picks the closest food it can walk to, walks there and eats one.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0 || m_tamable == null || !m_tamable.IsHungry())
        {
            m_consumeTarget = null;
            return false;
        }
        if (m_consumeTarget == null) m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        if (m_consumeTarget == null) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            LookAt(m_consumeTarget.transform.position);
            ItemDrop food = m_consumeTarget;
            m_consumeTarget = null;
            if (food.RemoveOne()) m_tamable.OnConsumedItem(food);
        }
        return true;
    }

    // The closest food lying in range, if a path leads to it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        float closestDistance = float.MaxValue;
        foreach (Collider col in Physics.OverlapSphere(transform.position, maxRange, LayerMask.GetMask("item")))
        {
            Rigidbody body = col != null ? col.attachedRigidbody : null;
            ItemDrop item = body != null ? body.GetComponent<ItemDrop>() : null;
            if (item == null) continue;
            ZNetView view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !CanConsume(item.m_itemData)) continue;
            float distance = Vector3.Distance(item.transform.position, transform.position);
            if (distance >= closestDistance) continue;
            closest = item;
            closestDistance = distance;
        }
        return closest != null && HavePath(closest.transform.position) ? closest : null;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        foreach (ItemDrop food in m_consumeItems)
        {
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        }
        return false;
    }

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public Character GetTargetCreature() => m_targetCreature;

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
    }

    public void SetEventCreature(bool eventCreature)
    {
        m_eventCreature = eventCreature;
    }

    // Hit by an enemy: that one becomes its target.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }
}

public partial class AnimalAI
{
    // Runs from the closest enemy in view, else wanders.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Character enemy = FindEnemy();
        SetAlerted(enemy != null);
        if (enemy == null)
        {
            IdleMovement(dt);
            return true;
        }
        Vector3 away = transform.position - enemy.transform.position;
        away.y = 0f;
        MoveTowards(away.sqrMagnitude > 1e-6f ? away.normalized : transform.forward, true);
        return true;
    }
}
