// Stand-in for the game: characters, humanoids, players, attacks, hits and status effects.
// This file holds the small parts characters carry: looks per level, animation sync, hands, skills,
// ragdolls, effects, material values and talking creatures. The big ones have their own files.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A creature that talks to players turns to the nearest one within reach.
public partial class NpcTalk : MonoBehaviour
{
    public float m_maxRange = 15f;
    public Character m_character;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        Player nearest = null;
        float best = m_maxRange;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            float distance = Vector3.Distance(player.transform.position, m_character.transform.position);
            if (distance > best) continue;
            best = distance;
            nearest = player;
        }
        if (nearest == null) return;
        Vector3 to = Character.Flat(nearest.transform.position - m_character.transform.position);
        if (to.sqrMagnitude > 0.0001f) m_character.SetLookDir(to.normalized, 0f);
    }
}

// How a creature looks with stars: setup 0 is for level 2 (one star), setup 1 for level 3 and so on.
public partial class LevelEffects : MonoBehaviour
{
    [Serializable]
    public partial class LevelSetup
    {
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;
    // The setup shown now (null: the plain look).
    public LevelSetup m_current;

    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character == null) return;
        SetupLevelVisualization(m_character.GetLevel());
        m_character.m_onLevelSet += SetupLevelVisualization;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        foreach (LevelSetup setup in m_levelSetups)
            if (setup != null && setup.m_enableObject != null) setup.m_enableObject.SetActive(false);
        int index = level - 2;
        m_current = index >= 0 && index < m_levelSetups.Count ? m_levelSetups[index] : null;
        if (m_current != null && m_current.m_enableObject != null) m_current.m_enableObject.SetActive(true);
    }

    // The colour changes of the creature's level (none for the plain look).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        int level = m_character != null ? m_character.GetLevel() : 1;
        int index = level - 2;
        LevelSetup setup = index >= 0 && index < m_levelSetups.Count ? m_levelSetups[index] : null;
        hue = setup != null ? setup.m_hue : 0f;
        saturation = setup != null ? setup.m_saturation : 0f;
        value = setup != null ? setup.m_value : 0f;
    }
}

// Keeps a character's animation in step over the network; here it just holds what was asked of it.
public partial class ZSyncAnimation : MonoBehaviour
{
    public float m_speed = 1f;
    public List<string> m_triggers = new List<string>();

    public void SetSpeed(float speed) => m_speed = speed;

    public void SetTrigger(string name) => m_triggers.Add(name);
}

// Where a character holds its things.
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
}

// A player's skills, 0 to 100 each.
public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Ride }

    public Dictionary<SkillType, float> m_skillLevels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
}

// The body a creature leaves when it dies.
public partial class Ragdoll : MonoBehaviour
{
    public Renderer m_mainModel;
}

// Objects (effects, ragdolls) made where something happens.
[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Makes a copy of each enabled prefab there; attached ones go under the parent.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Material values set per object (a tint, say), kept until they are reset.
public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    public Dictionary<GameObject, Dictionary<int, Color>> m_colors = new Dictionary<GameObject, Dictionary<int, Color>>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetValue(GameObject go, int nameID, Color value, bool instant = false)
    {
        if (go == null) return;
        if (!m_colors.TryGetValue(go, out Dictionary<int, Color> values)) m_colors[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (go == null || !m_colors.TryGetValue(go, out Dictionary<int, Color> values)) return;
        values.Remove(nameID);
        if (values.Count == 0) m_colors.Remove(go);
    }
}
