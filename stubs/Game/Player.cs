// Stand-in for the game: the player: controls, looking and hovering, riding and other seats, stamina and messages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    // The player of this game, and every player in the scene.
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public Skills m_skills;

    // Looking and reaching.
    public float m_lookPitch;
    public float m_maxInteractDistance = 5f;
    public int m_interactMask;
    public GameObject m_hovering;
    public Character m_hoveringCreature;

    // Controls as last given.
    public bool m_autoRun;
    public bool m_crouchToggled;
    public bool m_blocking;

    // Seats and what is controlled from them.
    public IDoodadController m_doodadController;
    public bool m_attached;
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
    public Vector3 m_detachOffset;
    public bool m_attachedToShip;
    public bool m_sleeping;

    // Travelling through a portal: the player is moved to the target once the timer has run.
    public bool m_teleporting;
    public float m_teleportTimer;
    public float m_teleportTime = 2f;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;

    public bool m_debugFly;
    public bool m_intro;

    // Stamina refills m_staminaRegen a second, m_staminaRegenDelay seconds after it was last used.
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimer;

    // A player runs about 7 m/s.
    public Player()
    {
        m_runSpeed = 7f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_eye == null)
        {
            GameObject eye = new GameObject("EyePos");
            eye.transform.SetParent(transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            m_eye = eye.transform;
        }
        if (m_interactMask == 0)
            m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_dead = false;
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
    }

    // The local player's frame: travel, what is looked at, where the eyes point and the use key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        UpdateHover();
        UpdateEyeRotation();
        if (IsDead() || IsTeleporting()) return;
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
        {
            bool alt = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
            if (m_hovering != null) Interact(m_hovering, false, alt);
            else if (m_doodadController != null) StopDoodadControl();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        UpdateStamina(dt);
        base.FixedUpdate();
        UpdateAttach();
    }

    // Stamina.
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = 0f;
    }

    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer += dt;
        if (m_staminaRegenTimer >= m_staminaRegenDelay && m_stamina < m_maxStamina)
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    public float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    // The controls of one frame. On a seat: what it controls gets them, and jump, crouch or attack gets off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) return;
        if (IsAttached() || m_doodadController != null)
        {
            m_moveDir = Vector3.zero;
            if (m_doodadController != null) SetDoodadControlls(ref movedir, ref m_lookDir, ref run, ref autoRun, blockHold);
            if (jump || crouch || attack)
            {
                if (m_doodadController != null) StopDoodadControl();
                else AttachStop();
            }
            return;
        }
        if (autoRun) m_autoRun = !m_autoRun;
        if (movedir.z < -0.1f || crouch) m_autoRun = false;
        Vector3 local = m_autoRun ? new Vector3(movedir.x, 0f, 1f) : movedir;
        if (local.sqrMagnitude > 1f) local = local.normalized;
        m_moveDir = m_lookYaw * local;
        m_run = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        m_blocking = blockHold;
        if (jump) Jump(false);
        if (dodge) m_inDodge = false;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    // Hands the controls to what the player controls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDoodadControlls(ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool autoRun, bool block)
    {
        if (m_doodadController == null || !m_doodadController.IsValid()) return;
        m_doodadController.ApplyControlls(moveDir, lookDir, run, autoRun, block);
    }

    // Taking control of something (a saddle, a rudder); the seat itself comes with AttachStart.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDoodadControl(IDoodadController shipControl)
    {
        if (shipControl == null) return;
        if (m_doodadController != null && m_doodadController != shipControl) StopDoodadControl();
        m_doodadController = shipControl;
        m_autoRun = false;
    }

    // Letting go of it and off its seat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        if (controller == null) return;
        if (controller.IsValid()) controller.OnUseStop(this);
        AttachStop();
        m_doodadController = null;
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;

    // Seats.
    public void AttachStart(Transform attachPoint, string attachAnimation, Vector3 detachOffset)
    {
        if (attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation ?? "";
        m_detachOffset = detachOffset;
        m_attachedToShip = attachPoint.GetComponentInParent<Ship>() != null;
        m_moveDir = Vector3.zero;
        m_currentVel = Vector3.zero;
        if (m_body != null) m_body.isKinematic = true;
        UpdateAttach();
    }

    // Off the seat, put down by the detach offset (turned with the seat), going on as the seat moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        Rigidbody carrier = m_attachPoint != null ? m_attachPoint.GetComponentInParent<Rigidbody>() : null;
        Vector3 carried = carrier != null && !carrier.isKinematic ? carrier.GetPointVelocity(m_attachPoint.position) : Vector3.zero;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        m_attachedToShip = false;
        m_sleeping = false;
        if (m_body != null)
        {
            m_body.isKinematic = false;
            m_body.linearVelocity = carried;
        }
    }

    // Keeps the player on the seat; a seat that is gone lets the player off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttach()
    {
        if (!m_attached) return;
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null) m_body.position = m_attachPoint.position;
    }

    public override bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public bool InBed() => m_attached && m_sleeping;
    public bool InIntro() => m_intro;
    public bool IsDebugFlying() => m_debugFly;

    // The ship under the player's feet.
    public Ship GetStandingOnShip()
    {
        if (!IsOnGround() || m_lastGroundBody == null) return null;
        return m_lastGroundBody.GetComponentInParent<Ship>();
    }

    // Travel.
    public bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < m_teleportTime) return;
        if (transform.position != m_teleportTargetPos)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            if (m_body != null)
            {
                m_body.position = m_teleportTargetPos;
                m_body.linearVelocity = Vector3.zero;
            }
            SetLookDir(m_teleportTargetRot * Vector3.forward, 0f);
            return;
        }
        // Arrived: the travel ends once the place around the target is loaded.
        if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(m_teleportTargetPos)) return;
        m_teleporting = false;
        m_teleportTimer = 0f;
    }

    // Looking: the eye turns with the look yaw and pitch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEyeRotation()
    {
        m_lookPitch = Mathf.Clamp(m_lookPitch, -89f, 89f);
        if (m_eye != null) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    }

    // Nothing is looked at while dead or while controlling something (riding, steering).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover()
    {
        if (IsDead() || m_doodadController != null)
        {
            m_hovering = null;
            m_hoveringCreature = null;
            return;
        }
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    // What the camera (or the eye) looks at within reach: the nearest thing on the ray that isn't the player,
    // a trigger box too (one put there to be looked at).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Transform from = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (from == null) return;
        Vector3 eye = GetEyePoint();
        float nearest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(from.position, from.forward, 50f, m_interactMask, QueryTriggerInteraction.Collide))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
            nearest = hit.distance;
            Character character = hit.collider.GetComponentInParent<Character>();
            float reach = m_maxInteractDistance + (character != null ? character.GetHoverOffset() : 0f);
            if (Vector3.Distance(eye, hit.point) > reach)
            {
                hover = null;
                hoverCreature = null;
                continue;
            }
            hover = hit.collider.gameObject;
            hoverCreature = character;
        }
    }

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    // Uses what is looked at: the first interactable up its parents.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        DoInteractAnimation(go);
        interactable.Interact(this, hold, alt);
    }

    // The hotbar is the inventory's first row: a weapon there is taken in hand or put back; any other item is
    // used on what is looked at (the first interactable up its parents), and one it doesn't take can't be used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        if (m_inventory == null || index < 1) return;
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        if (item.IsWeapon())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return;
        }
        Interactable target = m_hovering != null ? m_hovering.GetComponentInParent<Interactable>() : null;
        if (target == null || !target.UseItem(this, item)) Message(MessageHud.MessageType.Center, "Can't use " + item.m_shared.m_name);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool onlyIfLocal = true)
    {
        if (onlyIfLocal && this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Dying lets go of whatever the player controls and sits on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        StopDoodadControl();
        AttachStop();
        m_moveDir = Vector3.zero;
    }
}
