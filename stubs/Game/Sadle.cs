// Stand-in for the game: a saddle (or riding handle) on a creature, its rider's controls and its stamina.
using UnityEngine;

public partial class Sadle
{
    // The pace the rider asked for.
    public enum Speed { Stop, Walk, Run, Turn }

    // The mount's stamina is kept in the creature's ZDO under this name (full when there is none).
    public const string StaminaKey = "SaddleStamina";
    // Stamina starts refilling this long after it was last used.
    public const float StaminaRegenDelay = 1f;

    public string m_hoverText = "";
    public float m_hoverOffset;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
    public Vector3 m_detachOffset;
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 1f;
    public float m_staminaRegenHungry = 0.5f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;

    public Speed m_speed;
    public Vector3 m_controlDir;
    public Player m_user;
    public float m_staminaRegenTimer;
    public Character m_character;
    public Tameable m_tambable;

    public void Awake()
    {
        GetCharacter();
        GetTameable();
    }

    // Only the owner of the creature keeps its stamina.
    public void FixedUpdate()
    {
        ZNetView nview = GetCharacter() != null ? m_character.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        UpdateStamina(Time.fixedDeltaTime);
    }

    // The creature it sits on: the first Character up its parents (found even while it is hidden).
    public Character GetCharacter()
    {
        for (Transform t = transform; m_character == null && t != null; t = t.parent) m_character = t.GetComponent<Character>();
        return m_character;
    }

    public Tameable GetTameable()
    {
        for (Transform t = transform; m_tambable == null && t != null; t = t.parent) m_tambable = t.GetComponent<Tameable>();
        return m_tambable;
    }

    // Plain use gets a player on (a tamed, living creature nobody rides, within reach); alt takes the saddle off.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        Character mount = GetCharacter();
        Tameable tame = GetTameable();
        if (mount == null || tame == null) return false;
        Vector3 seat = m_attachPoint != null ? m_attachPoint.position : transform.position;
        if (Vector3.Distance(character.transform.position, seat) > m_maxUseRange) return false;
        if (alt) return tame.DropSaddle(character.transform.position);
        Player player = character as Player;
        if (player == null || !mount.IsTamed() || mount.IsDead() || HaveValidUser() || player.GetDoodadController() != null) return false;
        m_user = player;
        m_speed = Speed.Stop;
        m_controlDir = mount.transform.forward;
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint, m_attachAnimation, m_detachOffset);
        return true;
    }

    // Items used on the saddle are used on its creature.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Tameable tame = GetTameable();
        return tame != null && tame.UseItem(user, item);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Tameable tame = GetTameable();
        string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Ride";
        if (tame != null && tame.HaveSaddle()) text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_hoverText) : m_hoverText;
    }

    public float GetHoverOffset() => m_hoverOffset;

    // Forward walks, the run key runs, back or block stops, sideways from a stop turns on the
    // spot; with no key the pace stays as it was. The creature heads where the rider looks.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (block || moveDir.z < -0.5f) m_speed = Speed.Stop;
        else if (run) m_speed = Speed.Run;
        else if (moveDir.z > 0.5f) m_speed = Speed.Walk;
        else if (m_speed == Speed.Stop && Mathf.Abs(moveDir.x) > 0.5f) m_speed = Speed.Turn;
        else if (m_speed == Speed.Turn && Mathf.Abs(moveDir.x) <= 0.5f) m_speed = Speed.Stop;
        if (lookDir.sqrMagnitude > 1e-6f) m_controlDir = lookDir.normalized;
    }

    // Moves the ridden creature by the controls; false when the rider isn't steering it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool UpdateRiding(float dt)
    {
        if (!HaveValidUser())
        {
            m_speed = Speed.Stop;
            return false;
        }
        Character mount = GetCharacter();
        BaseAI ai = mount != null ? mount.GetComponent<BaseAI>() : null;
        if (ai == null || m_speed == Speed.Stop) return false;
        Vector3 dir = m_controlDir;
        if (!mount.IsFlying()) dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return false;
        dir.Normalize();
        if (m_speed == Speed.Turn)
        {
            ai.StopMoving();
            mount.SetRun(false);
            mount.SetLookDir(new Vector3(dir.x, 0f, dir.z), 0f);
            return true;
        }
        ai.MoveTowards(dir, m_speed == Speed.Run && GetStamina() > 0f);
        return true;
    }

    // Running and swimming under a rider use stamina; otherwise it refills, quicker the fuller it
    // is (from empty to full in m_maxStamina * ln 2 / regen seconds), slower while hungry.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer += dt;
        Character mount = GetCharacter();
        bool ridden = HaveValidUser();
        float drainFactor = ridden ? 1f - 0.5f * m_user.GetSkillFactor(Skills.SkillType.Ride) : 1f;
        if (ridden && mount != null && mount.IsSwimming())
        {
            if (m_swimStaminaDrain > 0f) UseStamina(m_swimStaminaDrain * drainFactor * dt);
            return;
        }
        if (ridden && mount != null && m_speed == Speed.Run && mount.GetMoveDir().sqrMagnitude > 0.01f)
        {
            if (m_runStaminaDrain > 0f) UseStamina(m_runStaminaDrain * drainFactor * dt);
            return;
        }
        float stamina = GetStamina();
        if (m_staminaRegenTimer < StaminaRegenDelay || m_maxStamina <= 0f || stamina >= m_maxStamina) return;
        Tameable tame = GetTameable();
        float regen = tame != null && tame.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        SetStamina(stamina + (1f + stamina / m_maxStamina) * regen * dt);
    }

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        SetStamina(GetStamina() - v);
        m_staminaRegenTimer = 0f;
    }

    public float GetStamina()
    {
        ZDO zdo = StaminaZDO();
        return zdo != null ? zdo.GetFloat(StaminaKey, m_maxStamina) : m_maxStamina;
    }

    public void SetStamina(float stamina)
    {
        StaminaZDO()?.Set(StaminaKey, Mathf.Clamp(stamina, 0f, m_maxStamina));
    }

    public ZDO StaminaZDO()
    {
        ZNetView nview = GetCharacter() != null ? m_character.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    public float GetMaxStamina() => m_maxStamina;

    // A living player who got on and is still controlling this saddle.
    public bool HaveValidUser()
    {
        return m_user != null && !m_user.IsDead() && ReferenceEquals(m_user.GetDoodadController(), this);
    }

    public void OnUseStop(Player player)
    {
        if (m_user != player) return;
        m_user = null;
        m_speed = Speed.Stop;
        BaseAI ai = GetCharacter() != null ? m_character.GetComponent<BaseAI>() : null;
        if (ai != null) ai.StopMoving();
    }

    public Component GetControlledComponent() => GetCharacter();

    public Vector3 GetPosition() => transform.position;

    public bool IsValid() => this != null && GetCharacter() != null;
}
