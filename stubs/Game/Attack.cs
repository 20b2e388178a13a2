// Stand-in for the game: a weapon's attack: what it costs, how far it reaches, what it shoots and the damage it does.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Attack
{
    public enum AttackType { Horizontal, Projectile, Area }

    // What the attack is.
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackForce = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public bool m_requiresReload;
    public bool m_cantUseInDungeon;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public GameObject m_spawnOnTrigger;

    // Who makes it, with what.
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;

    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    // Nothing is animated: the attack strikes at once.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        if (character == null || weapon == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        if (target != null)
        {
            Vector3 to = Character.Flat(target.GetCenterPoint() - character.GetCenterPoint());
            if (to.sqrMagnitude > 0.0001f) character.SetLookDir(to.normalized, 0f);
        }
        OnAttackTrigger();
        return true;
    }

    public void OnAttackTrigger()
    {
        if (m_spawnOnTrigger != null) Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
        if (m_attackType == AttackType.Projectile) FireProjectile();
        else DoMeleeAttack();
    }

    // The shot leaves from the spawn point along the aim, carrying the weapon's damage.
    public void FireProjectile()
    {
        if (m_attackProjectile == null) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        HitData hit = NewHit();
        GameObject shot = Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(aimDir));
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile != null)
        {
            projectile.m_damage = hit.m_damage;
            projectile.Setup(m_character, aimDir * m_projectileVel);
        }
    }

    // Hits every enemy whose body is within reach: in front (Horizontal) or all around (Area).
    public void DoMeleeAttack()
    {
        Vector3 from = m_character.GetCenterPoint();
        Vector3 forward = m_character.transform.forward;
        foreach (Character other in Character.GetAllCharacters().ToArray())
        {
            if (other == null || other == m_character || other.IsDead() || !BaseAI.IsEnemy(m_character, other)) continue;
            Vector3 to = other.GetCenterPoint() - from;
            if (to.magnitude > m_attackRange + other.GetRadius() + m_character.GetRadius()) continue;
            if (m_attackType != AttackType.Area && Vector3.Angle(Character.Flat(forward), Character.Flat(to)) > m_attackAngle * 0.5f) continue;
            HitData hit = NewHit();
            hit.m_point = other.GetCenterPoint();
            hit.m_dir = to.sqrMagnitude > 0.0001f ? to.normalized : forward;
            other.Damage(hit);
        }
    }

    public HitData NewHit()
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_pushForce = m_attackForce;
        hit.m_dir = m_character.transform.forward;
        hit.SetAttacker(m_character);
        ModifyDamage(hit);
        return hit;
    }

    // The attacker's share of the damage: the weapon's damage times the factor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        if (hitData == null || damageFactor == 1f) return;
        hitData.m_damage.Modify(damageFactor);
    }

    // A shot leaves from the right hand (or the chest) ahead, along where the attacker looks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        VisEquipment vis = m_character.GetComponent<VisEquipment>();
        Transform hand = vis != null ? vis.m_rightHand : null;
        aimDir = m_character.GetLookDir();
        if (aimDir.sqrMagnitude < 0.0001f) aimDir = m_character.transform.forward;
        aimDir = aimDir.normalized;
        spawnPoint = hand != null ? hand.position : m_character.GetCenterPoint() + aimDir * m_character.GetRadius();
        if (m_target != null)
        {
            Vector3 to = m_target.GetCenterPoint() - spawnPoint;
            if (to.sqrMagnitude > 0.0001f) aimDir = to.normalized;
        }
    }
}
