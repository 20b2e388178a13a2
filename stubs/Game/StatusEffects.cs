// Stand-in for the game: status effects (burning, poison...) and the list of them each character carries.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// An effect on a character for a while; the item database holds one of each, named by its asset name.
public partial class StatusEffect : ScriptableObject
{
    public float m_ttl = 10f;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public void ResetTime() => m_time = 0f;
}

// Burning: fire damage while it lasts.
public partial class SE_Burning : StatusEffect
{
    public float m_damagePerSecond = 1f;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        HitData hit = new HitData();
        hit.m_damage.m_fire = m_damagePerSecond * dt;
        m_character.Damage(hit);
    }
}

// Poison: poison damage while it lasts.
public partial class SE_Poison : StatusEffect
{
    public float m_damagePerSecond = 1f;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        HitData hit = new HitData();
        hit.m_damage.m_poison = m_damagePerSecond * dt;
        m_character.Damage(hit);
    }
}

// The status effects on one character.
public partial class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    // Adds the item database's effect of that name (or gives the running one fresh time); null when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        if (nameHash == 0) return null;
        StatusEffect running = GetStatusEffect(nameHash);
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        StatusEffect effect = Object.Instantiate(template, (Transform)null);
        effect.name = template.name;
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }

    // Runs the effects; finished ones are taken off.
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            if (effect == null) continue;
            effect.UpdateStatusEffect(dt);
        }
        m_statusEffects.RemoveAll(effect => effect == null || effect.IsDone());
    }
}
