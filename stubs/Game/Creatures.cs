// Stand-in for the game: creature AI, taming, saddles and growing up.
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : UnityEngine.MonoBehaviour {}
public partial class MonsterAI : BaseAI {}
public partial class AnimalAI : BaseAI {}
public partial class Tameable : UnityEngine.MonoBehaviour, Interactable, TextReceiver {}
public partial class Sadle : UnityEngine.MonoBehaviour, Interactable, Hoverable, IDoodadController {}
public partial class Growup : UnityEngine.MonoBehaviour {}
public partial class Pathfinding : UnityEngine.MonoBehaviour {}

// A young creature that turns into its grown-up prefab once its time has passed.
public partial class Growup
{
    public const float GrowInterval = 5f;

    public GameObject m_grownPrefab;
    public float m_growTime = 60f;
    public ZNetView m_nview;
    public float m_spawnTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        InvokeRepeating(nameof(GrowUpdate), GrowInterval, GrowInterval);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        if (Time.time - m_spawnTime < m_growTime) return;
        Character young = GetComponent<Character>();
        GameObject grown = Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (adult != null && young != null)
        {
            if (young.IsTamed()) adult.SetTamed(true);
            adult.SetLevel(young.GetLevel());
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}

// The walking map. There is no baked map here: the ground (ZoneSystem's height) is what can be
// walked on, so a point is on the map when the ground lies within the search distance of it.
public partial class Pathfinding
{
    public enum AgentType {}

    public class AgentSettings {}

    public static Pathfinding instance;

    public Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings settings))
            m_agentSettings[agentType] = settings = new AgentSettings();
        return settings;
    }

    // Moves the point onto the ground below or above it; the extended search looks 12 m away, the
    // plain one 1 m.
    public bool SnapToNavMesh(ref Vector3 point, bool extendedSearchArea, AgentSettings settings)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(point, out float ground)) return false;
        if (Mathf.Abs(point.y - ground) > (extendedSearchArea ? 12f : 1f)) return false;
        point = new Vector3(point.x, ground, point.z);
        return true;
    }
}
