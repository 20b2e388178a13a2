// Stand-in for the game: what hurts in the world (fires, effect areas, traps, turrets, catapults, shots).
using System.Collections.Generic;
using UnityEngine;

// A fire burns what stands in it once a tick.
public partial class Fire : UnityEngine.MonoBehaviour
{
    public float m_radius = 1f;
    public float m_dotInterval = 1f;
    public HitData.DamageTypes m_damage;

    public void Start()
    {
        InvokeRepeating("Dot", m_dotInterval, m_dotInterval);
    }

    // One tick: every collider in the fire whose hit counts for something destructible is hit.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Dot()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius, ~0))
        {
            GameObject go = collider != null ? Projectile.FindHitObject(collider) : null;
            IDestructible toHit = go != null ? go.GetComponent<IDestructible>() : null;
            if (toHit != null)
            {
                DoDamage(toHit, collider);
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoDamage(IDestructible toHit, Collider collider)
    {
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        toHit.Damage(hit);
    }
}

// An area (a burning spot, a poison cloud) that gives a status effect to those in it.
public partial class EffectArea : UnityEngine.MonoBehaviour
{
    public float m_radius = 1f;
    public string m_statusEffect = "";

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (string.IsNullOrEmpty(m_statusEffect))
        {
            return;
        }
        int hash = m_statusEffect.GetStableHashCode();
        HashSet<Character> done = new HashSet<Character>();
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius, ~0))
        {
            Character character = collider != null ? collider.GetComponentInParent<Character>() : null;
            if (character != null && !character.IsDead() && done.Add(character))
            {
                character.GetSEMan().AddStatusEffect(hash, true, 0, 0f, 0);
            }
        }
    }
}

// A built weapon that shoots its projectile.
public partial class Turret : UnityEngine.MonoBehaviour
{
    public GameObject m_projectile;
    public float m_shootVelocity = 20f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        Shoot(m_projectile, transform, m_shootVelocity);
    }

    // A copy of the shot at the weapon, flying along its forward.
    public static void Shoot(GameObject shot, Transform from, float velocity)
    {
        if (shot == null)
        {
            return;
        }
        Projectile projectile = Object.Instantiate(shot, from.position, from.rotation).GetComponent<Projectile>();
        if (projectile != null)
        {
            projectile.Setup(null, from.forward * velocity);
        }
    }
}

public partial class Catapult : UnityEngine.MonoBehaviour
{
    public GameObject m_projectile;
    public float m_shootVelocity = 20f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        Turret.Shoot(m_projectile, transform, m_shootVelocity);
    }
}

// Something that hurts what it runs into (a cart, a rolling log).
public partial class ImpactEffect : UnityEngine.MonoBehaviour
{
    public HitData.DamageTypes m_damages;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision info)
    {
        if (info == null || info.collider == null)
        {
            return;
        }
        GameObject go = Projectile.FindHitObject(info.collider);
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target != null)
        {
            HitData hit = new HitData();
            hit.m_damage = m_damages;
            target.Damage(hit);
        }
    }
}

// An area hit: everything in its radius.
public partial class Aoe : UnityEngine.MonoBehaviour
{
    public float m_radius = 4f;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitSame;
    public string m_statusEffect = "";
    public string m_statusEffectIfPlayer = "";
    public HitData.DamageTypes m_damage;

    // Hits what the collider belongs to; true when something was hit.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject go = collider != null ? Projectile.FindHitObject(collider) : null;
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target == null)
        {
            return false;
        }
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        target.Damage(hit);
        Character character = target as Character;
        string effect = character != null && character.IsPlayer() && !string.IsNullOrEmpty(m_statusEffectIfPlayer) ? m_statusEffectIfPlayer : m_statusEffect;
        if (character != null && !string.IsNullOrEmpty(effect))
        {
            character.GetSEMan().AddStatusEffect(effect.GetStableHashCode(), true, 0, 0f, 0);
        }
        return true;
    }
}

public partial class Projectile : UnityEngine.MonoBehaviour
{
    public Character m_owner;
    public Vector3 m_vel;
    public HitData.DamageTypes m_damage;
    // What it leaves where it lands, and the status effect it gives.
    public GameObject m_spawnOnHit;
    public string m_statusEffect = "";

    // The object a collider's hit counts for: the networked object it is part of, else its own.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    // It hits what the collider belongs to, leaves what it spawns and is gone.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject go = collider != null ? FindHitObject(collider) : null;
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target != null)
        {
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            target.Damage(hit);
            Character character = target as Character;
            if (character != null && !string.IsNullOrEmpty(m_statusEffect))
            {
                character.GetSEMan().AddStatusEffect(m_statusEffect.GetStableHashCode(), true, 0, 0f, 0);
            }
        }
        if (m_spawnOnHit != null)
        {
            Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        }
        Object.Destroy(gameObject);
    }
}

// A built thing a creature may choose to attack.
public partial class StaticTarget : UnityEngine.MonoBehaviour
{
}
