// Stand-in for the game: pieces, building wear, world objects, weapons of the world and the game itself.
using System.Collections.Generic;
using UnityEngine;

public partial class Game : UnityEngine.MonoBehaviour
{
    public static Game instance;
    // The world's difficulty level, written onto items made in it.
    public static int m_worldLevel;
    // Set by whoever drives the game (the menu's pause).
    public static bool m_paused;

    public static bool IsPaused()
    {
        return m_paused;
    }

    public void Awake()
    {
        instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
        // The world is already there: nothing to load.
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public partial class Heightmap : UnityEngine.MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256
    }

    // How wide each ring of land is.
    private const float RingWidth = 1000f;

    private static readonly Biome[] s_rings =
    {
        Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain,
        Biome.Plains, Biome.Mistlands, Biome.AshLands, Biome.DeepNorth
    };

    // The stand-in world's land lies in rings round its centre, RingWidth wide, in the order the
    // plug-in's setting names them (the last one reaching on without end); where the terrain under
    // the spot dips under the water level it is Ocean.
    public static Biome FindBiome(Vector3 point)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones != null && zones.GetGroundHeight(point, out float ground) && ground < zones.m_waterLevel)
        {
            return Biome.Ocean;
        }
        float fromCentre = new Vector2(point.x, point.z).magnitude;
        return s_rings[Mathf.Min((int)(fromCentre / RingWidth), s_rings.Length - 1)];
    }
}

public partial class ZoneSystem : UnityEngine.MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    // The stand-in world is loaded everywhere; a test clears this to have every zone unloaded.
    public bool m_zonesLoaded = true;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        return m_zonesLoaded;
    }

    // The height of the terrain under (or over) the point: the first terrain collider straight down
    // from high above it.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Vector3 from = new Vector3(p.x, p.y + 5000f, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 10000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = p.y;
        return false;
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }
}

public partial class EnvMan : UnityEngine.MonoBehaviour
{
    public static EnvMan instance;
    // The wind's direction times its strength; no wind unless something sets it.
    public Vector3 m_windForce;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public Vector3 GetWindForce()
    {
        return m_windForce;
    }
}

// A ward: building and using things inside its radius needs its owner's leave.
public partial class PrivateArea : UnityEngine.MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled;
    // Player IDs allowed in besides the one who built it.
    public List<long> m_permitted = new List<long>();
    public Piece m_piece;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    // False when the point (within radius) lies inside an enabled ward the local player has no
    // access to. Nothing is shown, so flash does nothing.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.m_enabled)
            {
                continue;
            }
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius)
            {
                continue;
            }
            Player player = Player.m_localPlayer;
            long id = player != null ? player.GetPlayerID() : 0L;
            bool allowed = player != null && ((area.m_piece != null && area.m_piece.m_creator == id) || area.m_permitted.Contains(id));
            if (!allowed)
            {
                return false;
            }
        }
        return true;
    }
}
