// Stand-in for the game: building pieces, their costs and their wear.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : UnityEngine.MonoBehaviour
{
    public enum PieceCategory
    {
        Misc
    }

    // One resource a piece (or a recipe) costs.
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];

    // Where it may be placed.
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public float m_spaceRequirement;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_canRotate = true;
    public int m_comfort;

    // The player ID of who built it; 0 for pieces that came with the world.
    public long m_creator;

    public bool IsPlacedByPlayer()
    {
        return m_creator != 0L;
    }
}

public partial class WearNTear : UnityEngine.MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    // Called once when the piece breaks.
    public System.Action m_onDestroyed;

    // The looks of its states; each may be missing.
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();

    // Its own colliders, gathered on first need (null until then).
    public List<Collider> m_colliders;
    // The support last worked out; cleared when the piece moves.
    public bool m_haveCachedSupport;
    public bool m_cachedSupport;

    public void SetupColliders()
    {
        m_colliders = new List<Collider>(GetComponentsInChildren<Collider>());
    }

    public void ClearCachedSupport()
    {
        m_haveCachedSupport = false;
    }

    // Supported when something solid that isn't part of the piece is right under its lowest point.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool HaveSupport()
    {
        if (m_haveCachedSupport)
        {
            return m_cachedSupport;
        }
        if (m_colliders == null)
        {
            SetupColliders();
        }
        Vector3 bottom = transform.position;
        bool any = false;
        Bounds box = new Bounds();
        foreach (Collider c in m_colliders)
        {
            if (c == null)
            {
                continue;
            }
            if (!any)
            {
                box = c.bounds;
                any = true;
            }
            else
            {
                box.Encapsulate(c.bounds);
            }
        }
        if (any)
        {
            bottom = new Vector3(box.center.x, box.min.y, box.center.z);
        }
        bool supported = false;
        RaycastHit[] hits = Physics.RaycastAll(bottom + Vector3.up * 0.05f, Vector3.down, 0.2f, ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider != null && !m_colliders.Contains(hit.collider))
            {
                supported = true;
                break;
            }
        }
        m_cachedSupport = supported;
        m_haveCachedSupport = true;
        return supported;
    }

    // A hit goes to whoever owns the piece; here that is this game, at once.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        RPC_Damage(0L, hit);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_health <= 0f)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            m_health = 0f;
            m_onDestroyed?.Invoke();
            Object.Destroy(gameObject);
        }
    }
}
