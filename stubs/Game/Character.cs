// Stand-in for the game: a living character (creature or player): health, level, movement, looking and dying.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, Dvergr, ForestMonsters }
    public enum GroundTiltType { None }

    // Every living character in the scene, in the order they woke up.
    public static List<Character> s_characters = new List<Character>();

    // The layers a character stands on.
    public static int s_groundMask;

    // What a character is.
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public int m_level = 1;
    public bool m_tamed;
    public Action<int> m_onLevelSet;
    public EffectList m_deathEffects = new EffectList();
    public bool m_disableWhileSleeping;

    // Its parts.
    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    // Its animator (the engine's animation isn't here, so nothing fills it).
    public Component m_animator;
    public ZSyncAnimation m_zanim;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public GameObject m_visual;
    public Transform m_eye;
    public Transform m_head;

    // How it moves.
    public bool m_flying;
    public bool m_canSwim = true;
    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public float m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_swimAcceleration = 0.05f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_swimTurnSpeed = 100f;
    public float m_flyTurnSpeed = 12f;
    public float m_jumpForce = 10f;
    public float m_swimDepth = 2f;
    public GroundTiltType m_groundTilt;

    // What it does now.
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Quaternion m_lookYaw = Quaternion.identity;
    public bool m_run;
    public bool m_running;
    public Vector3 m_currentVel;
    public Vector3 m_pushForce;
    public bool m_groundContact;
    public Rigidbody m_lastGroundBody;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public Vector3 m_groundTiltNormal = Vector3.up;
    public float m_groundForceTimer;
    public bool m_slipping;
    public bool m_sliding;
    public float m_slippage;
    public bool m_dead;
    public float m_currentHealth = -1f;

    // The ZDO key its health is kept under.
    public const string HealthKey = "health";

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        if (m_visual == null)
        {
            Transform visual = transform.Find("Visual");
            if (visual != null) m_visual = visual.gameObject;
        }
        if (m_nview != null && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        m_lookDir = transform.forward;
        m_lookYaw = Quaternion.LookRotation(Flat(m_lookDir));
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // The owner moves it, once per physics step.
    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (!IsDead()) m_seman?.Update(Time.fixedDeltaTime);
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // One physics step: ground, then walking, swimming or flying, then turning and the body's velocity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (IsDead() || IsAttached()) return;
        UpdateGroundContact(dt);
        m_running = m_run && m_moveDir.sqrMagnitude > 0.0001f;
        if (IsFlying()) UpdateFlying(dt);
        else if (IsSwimming()) UpdateSwimming(dt);
        else UpdateWalking(dt);
        // A creature turns to where it looks even standing (a talker to a player, a turn on the spot); a
        // player's body only while it moves or always faces the camera.
        if (m_moveDir.sqrMagnitude > 0.0001f || AlwaysRotateCamera() || !IsPlayer()) UpdateRotation(GetTurnSpeed(), dt);
        UpdateBodyVelocity(dt);
    }

    // Standing is what a short ray down from the feet meets, other than itself.
    public void UpdateGroundContact(float dt)
    {
        if (m_groundForceTimer > 0f) m_groundForceTimer = Mathf.Max(0f, m_groundForceTimer - dt);
        if (IsFlying())
        {
            m_groundContact = false;
            m_lastGroundBody = null;
            return;
        }
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character");
        bool found = false;
        float nearest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f, s_groundMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
            nearest = hit.distance;
            found = true;
            m_lastGroundNormal = hit.normal;
            m_groundTiltNormal = hit.normal;
            m_lastGroundBody = hit.collider.GetComponentInParent<Rigidbody>();
        }
        m_groundContact = found;
        if (!found) m_lastGroundBody = null;
    }

    // Walking: toward the move direction at walking or running speed, as quick as its acceleration allows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = m_running ? m_runSpeed * GetRunSpeedFactor() : m_walkSpeed;
        Vector3 target = Flat(m_moveDir) * speed;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01(m_acceleration * dt * 10f));
    }

    // Swimming: along the surface at swimming speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        float speed = m_swimSpeed;
        Vector3 target = Flat(m_moveDir) * speed;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01(m_swimAcceleration * dt * 10f));
    }

    // Flying: in the move direction, up and down too, at the slow or fast flying speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFlying(float dt)
    {
        float speed = m_running ? m_flyFastSpeed : m_flySlowSpeed;
        Vector3 target = m_moveDir * speed;
        m_currentVel = Vector3.MoveTowards(m_currentVel, target, Mathf.Max(1f, speed) * m_acceleration * dt);
    }

    // Turns the body toward the look yaw, at most turnSpeed degrees a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRotation(float turnSpeed, float dt)
    {
        transform.rotation = Quaternion.RotateTowards(transform.rotation, m_lookYaw, turnSpeed * dt);
    }

    public float GetTurnSpeed()
    {
        if (IsFlying()) return m_flyTurnSpeed;
        if (IsSwimming()) return m_swimTurnSpeed;
        return m_running ? m_runTurnSpeed : m_turnSpeed;
    }

    // The worked-out velocity goes to the body, with any knockback; on the ground a moving ground carries it along.
    public void UpdateBodyVelocity(float dt)
    {
        if (m_body == null || m_body.isKinematic) return;
        Vector3 vel = m_currentVel + m_pushForce;
        if (!IsFlying() && !IsSwimming()) vel.y = m_body.linearVelocity.y;
        if (IsOnGround()) ApplyGroundForce(ref vel, m_currentVel);
        m_body.linearVelocity = vel;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 10f * dt);
    }

    // Adds the along-the-ground velocity of the body it stands on, unless the ground force is paused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        if (m_lastGroundBody == null || m_groundForceTimer > 0f) return;
        Vector3 carried = m_lastGroundBody.GetPointVelocity(transform.position);
        carried.y = 0f;
        vel += carried;
    }

    // A hit's knockback, lighter on heavier bodies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(HitData hit)
    {
        if (hit == null || hit.m_pushForce == 0f || hit.m_dir.sqrMagnitude < 0.0001f) return;
        float mass = m_body != null ? Mathf.Max(1f, m_body.mass) : 1f;
        Vector3 dir = hit.m_dir.normalized;
        m_pushForce = dir * (hit.m_pushForce / mass);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool AlwaysRotateCamera()
    {
        return InAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack())) return;
        if (m_body == null) return;
        Vector3 vel = m_body.linearVelocity;
        vel.y = m_jumpForce;
        m_body.linearVelocity = vel;
        m_groundContact = false;
        m_groundForceTimer = 0.2f;
    }

    public void TakeOff()
    {
        m_flying = true;
        m_groundContact = false;
        m_lastGroundBody = null;
    }

    public void Land()
    {
        m_flying = false;
        if (m_body != null)
        {
            Vector3 vel = m_body.linearVelocity;
            vel.y = Mathf.Min(0f, vel.y);
            m_body.linearVelocity = vel;
        }
    }

    // Controls.
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-8f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = Flat(m_lookDir);
        if (flat.sqrMagnitude > 1e-8f) m_lookYaw = Quaternion.LookRotation(flat);
    }

    public Vector3 GetLookDir() => m_lookDir;
    public Quaternion GetLookYaw() => m_lookYaw;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;

    // State.
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => m_groundContact;
    // The sea lies over terrain that dips under its level; elsewhere there is no water.
    public float GetLiquidLevel()
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return -10000f;
        return zones.GetGroundHeight(transform.position, out float ground) && ground < zones.m_waterLevel ? zones.m_waterLevel : -10000f;
    }

    public bool InWater() => GetLiquidLevel() > transform.position.y;
    public bool IsSwimming() => m_canSwim && !IsFlying() && GetLiquidLevel() - transform.position.y > m_swimDepth;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public virtual bool IsAttached() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public GameObject GetVisual() => m_visual;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;

    // A tamed creature with someone in its saddle.
    public bool HaveRider()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame != null && tame.HaveRider();
    }

    // Level (1 = no stars), kept on the ZDO too.
    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) level = 1;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        m_onLevelSet?.Invoke(level);
    }

    // Health: the current health is kept on the ZDO when there is one. m_health is the prefab's
    // health at level 1; each level up adds it once more, so the maximum follows SetLevel.
    public float GetMaxHealth() => m_health * m_level;

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(HealthKey, GetMaxHealth());
        return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(HealthKey, health);
        m_currentHealth = health;
    }

    public bool IsDead() => m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    public HitData.DamageModifiers m_damageModifiers;

    // A hit: resistances, knockback, the damage, and death at no health.
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        hit.ApplyResistance(GetDamageModifiers());
        float damage = hit.GetTotalDamage();
        ApplyPushback(hit);
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null) m_baseAI.OnDamaged(damage, attacker);
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    // Dying: the death effects where it stood, then it is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation, transform, 1f);
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // Hovering.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame != null ? tame.GetHoverText() : "";
    }

    // A tamed creature goes by the name it was given.
    public virtual string GetHoverName()
    {
        Tameable tame = GetComponent<Tameable>();
        if (tame != null) return tame.GetHoverName();
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    // A big body can be looked at from further away.
    public float GetHoverOffset() => GetRadius();

    // Its shape, from its capsule (or a 1.8 m tall, 0.5 m wide one without).
    public float GetRadius() => m_collider != null ? m_collider.radius * Mathf.Abs(transform.lossyScale.x) : 0.5f;
    public float GetHeight() => m_collider != null ? Mathf.Max(m_collider.height, 2f * m_collider.radius) * Mathf.Abs(transform.lossyScale.y) : 1.8f;

    public Vector3 GetCenterPoint()
    {
        if (m_collider != null) return m_collider.bounds.center;
        return transform.position + Vector3.up * (GetHeight() * 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTopPoint()
    {
        Vector3 center = GetCenterPoint();
        return center + Vector3.up * (GetHeight() * 0.5f);
    }

    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : GetTopPoint();
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : GetHeadPoint();

    public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
}
