// Stand-in for the game: the creature mind every AI shares (moving, following, idling, enemies).
using UnityEngine;

public partial class BaseAI
{
    public Character m_character;
    public Tameable m_tamable;
    public ZNetView m_nview;
    public Pathfinding.AgentType m_pathAgentType;
    public float m_viewRange = 30f;
    // Idle wandering: how far from home, and how often a new spot is picked.
    public float m_randomMoveRange = 10f;
    public float m_randomMoveInterval = 5f;
    // Flyers that take off and land on their own, after this long in the air or on the ground.
    public bool m_randomFly;
    public float m_flyAltitudeMin = 3f;
    public float m_airDuration = 10f;
    public float m_groundDuration = 10f;
    public bool m_avoidWater = true;
    public bool m_afraidOfFire;

    public bool m_alerted;
    public bool m_aggravated;
    public bool m_sleeping;
    public bool m_patrol;
    public Vector3 m_patrolPoint;
    public Vector3 m_spawnPoint;
    public Vector3 m_randomMoveTarget;
    public float m_randomMoveTimer;
    public float m_flyTimer;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
    }

    // Only the owner of a creature runs its mind.
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return false;
        UpdateTakeoffLanding(dt);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateTakeoffLanding(float dt)
    {
        if (!m_randomFly || m_character == null) return;
        m_flyTimer += dt;
        if (m_character.IsFlying())
        {
            if (m_flyTimer < m_airDuration) return;
            m_flyTimer = 0f;
            m_character.Land();
        }
        else
        {
            if (m_flyTimer < m_groundDuration) return;
            m_flyTimer = 0f;
            m_character.TakeOff();
        }
    }

    // Wanders about its patrol point (or where it was spawned), a new spot every few seconds.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt)
    {
        Vector3 home = m_patrol ? m_patrolPoint : m_spawnPoint;
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float range = Random.Range(0f, Mathf.Max(0f, m_randomMoveRange));
            m_randomMoveTarget = new Vector3(home.x + Mathf.Cos(angle) * range, transform.position.y, home.z + Mathf.Sin(angle) * range);
        }
        MoveTo(dt, m_randomMoveTarget, 0f, false);
    }

    // Walks up to 3 m from what it follows, running when more than 10 m behind.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        if (go == null) return;
        float distance = Vector3.Distance(go.transform.position, transform.position);
        MoveTo(dt, go.transform.position, 3f, distance > 10f);
    }

    // Steps toward the point; true once it is within dist (at least 1 m running, 0.5 m walking).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null) return false;
        Vector3 delta = point - transform.position;
        if (!m_character.IsFlying()) delta.y = 0f;
        float distance = delta.magnitude;
        if (distance <= Mathf.Max(dist, run ? 1f : 0.5f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(delta / distance, run);
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null) return;
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-6f) m_character.SetLookDir(m_character.IsFlying() ? dir : flat, 0f);
    }

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    public void LookAt(Vector3 point)
    {
        if (m_character == null) return;
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-6f) m_character.SetLookDir(dir.normalized, 0f);
    }

    // Whether it faces the point (or away from it) within the angle, on the level.
    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted)
    {
        Vector3 dir = point - transform.position;
        Vector3 ahead = transform.forward;
        dir.y = 0f;
        ahead.y = 0f;
        if (inverted) dir = -dir;
        return Vector3.Angle(ahead, dir) < minAngle;
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        m_randomMoveTimer = 0f;
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        m_randomMoveTimer = 0f;
    }

    // A path exists when nothing solid stands on the straight line at knee height.
    public bool HavePath(Vector3 target)
    {
        Vector3 from = transform.position + Vector3.up * 0.5f;
        Vector3 d = target + Vector3.up * 0.5f - from;
        float length = d.magnitude;
        if (length < 0.05f) return true;
        int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        return !Physics.Raycast(from, d / length, out RaycastHit hit, length, solid, QueryTriggerInteraction.Ignore);
    }

    // Enemies are on different sides: tamed creatures are on the players' side. Creatures of one
    // group (one kind) never are, tamed or wild.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b || a.IsDead() || b.IsDead()) return false;
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return fa != fb;
    }

    // The closest living enemy within view range.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        if (m_character == null) return null;
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance > bestDistance) continue;
            best = other;
            bestDistance = distance;
        }
        return best;
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
    }

    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAggravated() => m_aggravated;

    public bool IsSleeping() => m_sleeping;
}
