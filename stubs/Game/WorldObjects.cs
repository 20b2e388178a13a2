// Stand-in for the game: ships, floating things, carts, grappling points and mist.
using System.Collections.Generic;
using UnityEngine;

public partial class Ship : UnityEngine.MonoBehaviour
{
    public Rigidbody m_body;
    public ZNetView m_nview;
    // The players standing on board.
    public List<Player> m_players = new List<Player>();

    public void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool HasPlayerOnboard()
    {
        m_players.RemoveAll(p => p == null);
        return m_players.Count > 0;
    }

    // Sailing is not simulated: the ship stays where it is put.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }
}

public partial class Floating : UnityEngine.MonoBehaviour
{
    public Rigidbody m_body;
    public ZNetView m_nview;

    public void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
    }

    // True while the sea is above its position.
    public bool HaveLiquidLevel()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
    }

    // Buoyancy is not simulated.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }
}

// A cart; in use while someone is hitched to it.
public partial class Vagon : UnityEngine.MonoBehaviour
{
    public Character m_attachedTo;

    public bool InUse()
    {
        return m_attachedTo != null;
    }
}

// Marks the point a grappling hook's line starts from.
public partial class GrapplingPoint : UnityEngine.MonoBehaviour
{
}

// A ball of mist that hides what is behind it.
public partial class ParticleMist : UnityEngine.MonoBehaviour
{
    public static readonly List<ParticleMist> m_all = new List<ParticleMist>();
    public float m_radius = 5f;

    public void Awake()
    {
        m_all.Add(this);
    }

    public void OnDestroy()
    {
        m_all.Remove(this);
    }

    // True when the line from start to end passes through any mist.
    public static bool IsMistBlocked(Vector3 start, Vector3 end)
    {
        foreach (ParticleMist mist in m_all)
        {
            if (mist == null || !mist.enabled || !mist.gameObject.activeInHierarchy)
            {
                continue;
            }
            Vector3 centre = mist.transform.position;
            Vector3 line = end - start;
            float t = line.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(centre - start, line) / line.sqrMagnitude) : 0f;
            if (Vector3.Distance(start + line * t, centre) <= mist.m_radius)
            {
                return true;
            }
        }
        return false;
    }
}
