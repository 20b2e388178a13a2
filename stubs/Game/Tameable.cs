// Stand-in for the game: taming a creature, commanding it, naming it, and its saddle coming and going.
using System;
using UnityEngine;

public partial class Tameable
{
    // The saddle being on is kept in the creature's ZDO under this name.
    public const string SaddleKey = "HaveSaddle";
    public const float TamingInterval = 3f;

    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public bool m_commandable = true;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;
    // How long one meal keeps it fed, and how many fed seconds taming takes.
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        // The saddle object shows only while the saddle is on.
        if (m_saddle != null) m_saddle.gameObject.SetActive(HaveSaddle());
        if (m_nview != null && m_nview.GetZDO() != null) InvokeRepeating(nameof(TamingUpdate), TamingInterval, TamingInterval);
    }

    // A fed, calm wild creature gets TamingInterval seconds closer to tame each time.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsTamed() || IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted())) return;
        ZDO zdo = m_nview.GetZDO();
        float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - TamingInterval;
        zdo.Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) Tame();
    }

    public void Tame()
    {
        // This stub only sets the character tamed and calms its AI; the game's Tame also plays the
        // creature's tamed effect.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        m_character.SetTamed(true);
        if (m_monsterAI != null)
        {
            m_monsterAI.m_targetCreature = null;
            m_monsterAI.SetAlerted(false);
        }
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    // Hungry when never fed, or when the last meal is more than m_fedDuration seconds ago.
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        if (fed == 0L) return true;
        if (ZNet.instance == null) return false;
        return (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    public bool HaveSaddle()
    {
        return m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(SaddleKey);
    }

    public void SetSaddle(bool enabled)
    {
        // This stub writes the saddle flag straight into the ZDO from any caller, while the game
        // sends it through an RPC that the ZDO's owner applies.
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(SaddleKey, enabled);
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();

    // The saddle item used on a tamed creature that can wear one puts it on.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddle == null || m_saddleItem == null || item == null || !IsTamed()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle()) return true;
        SetSaddle(true);
        if (user != null) user.GetInventory().RemoveOneItem(item);
        return true;
    }

    // A tamed, commandable creature follows the user, or stays when it already follows them.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // With alt this stub refuses the interaction, unlike the game, where alt opens the prompt
        // to rename the tamed creature.
        if (m_nview == null || !m_nview.IsValid() || hold || alt || user == null) return false;
        if (!IsTamed() || !m_commandable || m_monsterAI == null) return false;
        ZDO zdo = m_nview.GetZDO();
        string said;
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint(transform.position);
            zdo.Set(ZDOVars.s_follow, "");
            said = " $hud_tamestay";
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(user.gameObject);
            zdo.Set(ZDOVars.s_follow, user is Player follower ? follower.GetPlayerName() : user.m_name);
            said = " $hud_tamefollow";
        }
        if (user is Player player) player.Message(MessageHud.MessageType.Center, GetHoverName() + said);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = GetHoverName();
        string fed = IsHungry() ? "Hungry" : "Fed";
        if (IsTamed())
        {
            text += " ( Tame, " + fed + " )";
            if (m_commandable && m_monsterAI != null)
            {
                bool follows = Player.m_localPlayer != null && m_monsterAI.GetFollowTarget() == Player.m_localPlayer.gameObject;
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (follows ? "Stay" : "Follow");
            }
        }
        else
        {
            float left = m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
            int done = m_tamingTime > 0f ? Mathf.Clamp((int)((1f - left / m_tamingTime) * 100f), 0, 100) : 0;
            if (done > 0) text += " ( Taming " + done + "%, " + fed + " )";
        }
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // Its given name, else the creature's own.
    public string GetHoverName()
    {
        string name = GetText();
        if (string.IsNullOrEmpty(name)) name = m_character != null ? m_character.m_name : Utils.GetPrefabName(gameObject);
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
    }

    public void SetText(string text)
    {
        // This stub writes the name straight into the ZDO, while the game routes renaming through
        // an RPC to the owner.
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text ?? "");
    }

    // Takes the saddle off and drops its item toward the user; false when none was on.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        SetSaddle(false);
        SpawnSaddle(userPoint - transform.position);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        GameObject item = UnityEngine.Object.Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        Rigidbody body = item.GetComponent<Rigidbody>();
        if (body == null) return;
        flyDirection.y = 0f;
        body.linearVelocity = (flyDirection.normalized + Vector3.up) * m_dropItemVel;
    }

    // Called when its character dies: the saddle falls off.
    public void OnDeath()
    {
        if (m_dropSaddleOnDeath) DropSaddle(transform.position);
    }
}
