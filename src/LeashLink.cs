using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts;

/// <summary>
/// Holds one tame's leash: held by a player, or tied to a ring or a peg in the ground. The owner
/// keeps the creature within its rope's length, and every client draws the rope.
/// </summary>
public class LeashLink : MonoBehaviour
{
    private static float s_nextWatch;
    private static int s_watchIndex;
    internal static readonly List<LeashLink> All = new();

    internal Character Character;
    internal int Mode;              // Leashes.ModeNone / ModeLead / ModeTied
    internal long Holder;
    internal string HolderName = "";
    internal Vector3 At;
    internal bool Peg;
    internal ZDOID Post = ZDOID.None;
    internal long RingUid;          // the ring it is really tied to
    internal int RopeId;
    internal int RopeDrawn;         // the frame a rope was already drawn for this creature
    /// <summary>
    /// Starts at a value DataRevision is not expected to hold, so the first Refresh always reads
    /// the shared state.
    /// </summary>
    private uint m_revision = uint.MaxValue;

    private ZNetView m_nview;
    private BaseAI m_ai;
    private MonsterAI m_monster;
    private Rigidbody m_body;
    private Player m_holder;        // the holder, as last looked up by id
    private int m_applied;          // Mode it last took effect for
    private float m_holderSeen;     // the last time the owner could see that holder
    private Vector3 m_lastGood;     // the last clear spot it stood on, for getting it back inside
    private bool m_hasGood;
    /// <summary>
    /// Holds the AI's own m_randomMoveRange while tied, so it can be given back exactly when the
    /// tie ends.
    /// </summary>
    private float m_ownRange = -1f; // range a tied creature may wander at its own; -1 = unset
    private float m_nextHolderLook; // when to look for a remote holder the game has not loaded
    private readonly Vector3[] m_points = new Vector3[12];
    private LineRenderer m_line;
    private GameObject m_peg;
    private Vector3 m_pegAt;
    private RopeSim m_sim;
    private RopeBumper m_bumper;
    private float m_simLength;
    private float m_simAcc;
    private int m_floorIndex;
    private float m_lostSince = -1f;        // when the anchor was found missing
    private float m_overSince;              // when it was last over its rope's length
    private float m_hangingUntil;
    private const float Catch = 40f;       // how far the holder may be before the beast runs for them
    private const float GiveUp = 300f;        // beyond this it is tied where it stands
    private float m_nextRelink;             // when the lost anchor was last looked for
    private Vector3 m_lostAt;
    /// <summary>
    /// Starts at uint.MaxValue so the first ReadRope always reads the post's rope list.
    /// </summary>
    private uint m_ropeRev = uint.MaxValue; // the post's revision the rope below was read at
    private int m_ropeFor;
    private bool m_ropeFound;
    private bool m_ropeHanging;
    private float m_ropeLength;

    private float m_nextSearch;             // when it was last looked to be put on its rope
    private Collider m_collider;
    private const float HolderGone = 8f;    // seconds without a sight of the holder before it is tied where it stands
    private const float Snapped = 8f;  // this far past its rope's length a tied one is put back where it stood
    private const float FlatPullSpeed = 6f; // how fast a pulled tame may be taken back along its rope
    private const float StuckOver = 0.15f;  // this far past its length counts as being over it
    private const float StuckFor = 0.3f;    // seconds over its length before it is unstuck
    private const float LostFor = 12f;      // seconds a moved or loaded post is looked for before the rope is let go
    private static int s_logged;
    private static int s_relinkLogged;
    private static int s_unstuckLogged;
    private static int s_frozenLogs;
    private float m_frozenSaid = -100f;
    private static System.Action<BaseAI, Vector3> s_setPatrol;
    private static bool s_patrolTried;

    private static int s_solidMask;
    private static int s_pullMask;
    private static readonly AccessTools.FieldRef<Character, Transform> HeadBone =
        AccessTools.FieldRefAccess<Character, Transform>("m_head");
    private static readonly Collider[] s_near = new Collider[32];
    private Transform m_neck;
    private bool m_neckLooked;
    private static int s_neckLogged;
    private static readonly List<Vector3> s_spots = new();
    private static readonly int KeyLimp = "sylero_pb_limp".GetStableHashCode();
    private Transform m_visual;
    private bool m_visualSet;
    private Quaternion m_baseRot;
    private Quaternion m_setRot;
    private Vector3 m_basePos;
    private Vector3 m_setPos;
    private Quaternion m_tilt = Quaternion.identity;
    private float m_hangBlend;
    private float m_nextGroundLook;
    private bool m_offGround;
    private static int s_groundMask;
    private HangDoll m_doll;
    private float m_nextDollTry;
    private float m_standingSince;
    private float m_droppedAt;
    private int m_dollFlips;
    private static readonly HashSet<string> s_flipLogged = new();
    internal const float DollKeep = 1.5f;
    internal const float DollWait = 2f;
    private Vector3 m_tag;
    private bool m_tagHave;
    private int m_tagFrame = -1;
    private bool m_limp;
    private float m_hangStart;
    private string m_whyNotHung = "";
    private ZSyncAnimation m_zanim;

    /// <summary>Steps the simulated rope between its two ends while it is near the camera;
    /// false when the simulation is off or too far away to be worth it.</summary>
    private bool SimRope(Vector3 end, Vector3 collar, float length)
    {
        bool on = Ropes.Bump == null || Ropes.Bump.Value;
        Camera cam = Utils.GetMainCamera();
        if (!on || cam == null || (collar - cam.transform.position).sqrMagnitude > 60f * 60f)
        {
            m_sim = null;
            return false;
        }

        float target = Mathf.Max(0.5f, length);
        bool moved = m_sim != null
                     && ((m_sim.A - end).sqrMagnitude > 3f * 3f
                         || (m_sim.B - collar).sqrMagnitude > 3f * 3f);
        // The rope is rebuilt when its length changes by more than 0.25 or either end jumps more
        // than 3 m; a smaller change is left to the simulation to follow.
        if ((m_sim == null || Mathf.Abs(target - m_simLength) > 0.25f) || moved)
        {
            m_sim = new RopeSim(end, collar, target, false);
            m_simLength = target;
            // Every segment gets its floor before the first fall, because the loop below only
            // refreshes two segments a frame.
            for (int i = 0; i < m_sim.N; i++) m_sim.Floor[i] = Ropes.GroundUnder(m_sim.P[i]);
            // The bumper is made once per creature and keyed by its instance id; later rebuilds
            // reuse it.
            if (m_bumper == null) m_bumper = new RopeBumper(GetInstanceID());
            m_sim.Straighten();
            // Straightened and then dropped for 40 steps, so a new rope starts already lying on
            // the ground instead of falling in view.
            m_bumper.Fall(m_sim, 40);
            m_simAcc = 0f;
        }
        m_sim.A = end;
        m_sim.B = collar;
        // A few segments each frame, round-robin, is enough: the floor under the rope changes slowly.
        for (int i = 0; i < 2; i++)
        {
            // Two segments a frame, so a full pass over the rope takes N/2 frames.
            m_floorIndex = (m_floorIndex + 1) % m_sim.N;
            m_sim.Floor[m_floorIndex] = Ropes.GroundUnder(m_sim.P[m_floorIndex]);
        }
        // The backlog is capped at 0.08 s, which is at most four 0.02 s steps in a frame; after a
        // long hitch the rope slows rather than running many steps at once.
        m_simAcc = Mathf.Min(m_simAcc + Time.deltaTime, 0.08f);
        while (m_simAcc >= 0.02f)
        {
            m_simAcc -= 0.02f;
            m_sim.Step(0.02f, Vector3.zero, Time.time, null, 0.985f);
        }
        m_bumper.Collide(m_sim);
        return true;
    }

    private void Awake()
    {
        Character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_ai = GetComponent<BaseAI>();
        m_monster = m_ai as MonsterAI;
        m_body = GetComponent<Rigidbody>();
        All.Add(this);
        // Disabled from the start; Start, Watch, Send or Receive turn it on when it has a leash to
        // deal with.
        enabled = false;            // woken only while a leash is in it, or ours to hold
    }

    private void Start()
    {
        // Awake runs while the creature is still being built; attributes set by the prefab or
        // another mod arrive by Start at the latest.
        Refresh();
        // Refresh comes first so this test sees the saved mode and not the default.
        enabled = Mode != Leashes.ModeNone;
    }

    private void OnDestroy()
    {
        // Removed from All here; Watch also skips null entries, in case a destroyed link is still
        // in the list.
        All.Remove(this);
        if (Character != null) Leashes.Tags.Remove(Character);
        DropDoll();
        if (m_ai != null) Leashes.Hanging.Remove(m_ai);
        RopeReach.Forget(m_ai);
        if (m_peg != null) Destroy(m_peg);
    }

    private void OnDisable()
    {
        if (Character != null) Leashes.Tags.Remove(Character);
        if (m_ai != null) Leashes.Hanging.Remove(m_ai);
        RopeReach.Forget(m_ai);
        // Unhang restores the visual and clears limp; a failure while the object is being torn
        // down must not stop the cleanup above.
        try { Unhang(); } catch { }
        if (m_line != null) m_line.enabled = false;
        if (m_peg != null) m_peg.SetActive(false);
    }

    /// <summary>
    /// Looks over a few sleeping links each call and wakes the ones a leash is in, so the
    /// creatures nobody is leading cost no Update.
    /// </summary>
    internal static void Watch()
    {
        // Watch sets s_nextWatch only after a full pass, so between passes it does nothing.
        if (All.Count == 0 || Time.time < s_nextWatch) return;

        // At most 40 links are looked at per call, so a large herd is spread over several calls.
        int tried = Mathf.Min(All.Count, 40);
        for (int i = 0; i < tried; i++)
        {
            // At the end of the list the index wraps and the next pass waits 0.25 s.
            if (s_watchIndex >= All.Count) { s_watchIndex = 0; s_nextWatch = Time.time + 0.25f; return; }
            LeashLink link = All[s_watchIndex++];
            // An enabled link refreshes itself every frame, so only sleeping ones are checked.
            if (link == null || link.enabled) continue;
            link.Refresh();
            if (link.Mode != Leashes.ModeNone) link.enabled = true;
        }
    }

    /// <summary>Takes the shared state. Anything can be destroyed under us, though, so check.</summary>
    internal void Refresh()
    {
        // An invalid view counts as Free, which lets LateUpdate and Watch let it go.
        if (m_nview == null || !m_nview.IsValid()) { Mode = Leashes.ModeNone; return; }
        ZDO zdo = m_nview.GetZDO();
        // The ZDO's data revision changes on every write, so unchanged data is not read again.
        if (zdo.DataRevision == m_revision) return;
        m_revision = zdo.DataRevision;
        Mode = zdo.GetInt(Leashes.KeyMode, Leashes.ModeNone);
        Holder = zdo.GetLong(Leashes.KeyHolder, 0L);
        HolderName = zdo.GetString(Leashes.KeyHolderName, "");
        At = zdo.GetVec3(Leashes.KeyAt, Vector3.zero);
        Peg = zdo.GetBool(Leashes.KeyPeg, false);
        long postUser = zdo.GetLong(Leashes.KeyPostUser, 0L);
        long postId = zdo.GetLong(Leashes.KeyPostId, 0L);
        // Both halves zero means no post. A ZDOID's id is a uint stored as a long, so it is cast
        // back here.
        Post = (postUser != 0 || postId != 0) ? new ZDOID(postUser, (uint)postId) : ZDOID.None;
        RingUid = zdo.GetLong(Leashes.KeyRingUid, 0L);
        RopeId = zdo.GetInt(Leashes.KeyRope, 0);
    }

    /// <summary>Asks the owner to take hold, re-tie, or let go. Any client may ask.</summary>
    internal void Send(int act, long holder, string holderName, Vector3 at, bool peg, ZDOID post, int rope)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new();
        pkg.Write(act);
        pkg.Write(holder);
        pkg.Write(holderName ?? "");
        pkg.Write(at);
        pkg.Write(peg);
        pkg.Write(post);
        pkg.Write(rope);
        m_nview.InvokeRPC("sylero_pb_leash", pkg);
        // Without this, a sleeping link would not notice the owner's answer until Watch reached
        // it.
        enabled = true;             // the asking client watches the net for as long as it does
    }

    /// <summary>Runs on the object's owner, which is the only client allowed to move it.</summary>
    internal void Receive(ZPackage pkg)
    {
        try
        {
            // Only the owner writes the ZDO; any other client drops the request, and the sender
            // relies on the owner getting the same RPC.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;

            int act = pkg.ReadInt();
            long holder = pkg.ReadLong();
            string holderName = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            bool peg = pkg.ReadBool();
            ZDOID post = pkg.ReadZDOID();
            // The rope id is read only if the packet has bytes left; a packet without it is read
            // as rope 0.
            int rope = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;

            ZDO zdo = m_nview.GetZDO();
            switch (act)
            {
                case Leashes.ActLead:
                    zdo.Set(Leashes.KeyMode, Leashes.ModeLead);
                    zdo.Set(Leashes.KeyHolder, holder);
                    zdo.Set(Leashes.KeyHolderName, holderName ?? "");
                    // Taking hold clears the rope id, so the creature no longer belongs to a rope
                    // on a ring.
                    zdo.Set(Leashes.KeyRope, 0);
                    break;
                case Leashes.ActTie:
                    SetTied(zdo, at, peg, post, rope);
                    break;
                case Leashes.ActUntie:
                    zdo.Set(Leashes.KeyMode, Leashes.ModeNone);
                    zdo.Set(Leashes.KeyRope, 0);
                    break;
            }
            // Refresh straight away, so this frame already runs with the new mode.
            Refresh();
            enabled = true;
        }
        catch (Exception ex)
        {
            PackBeastsPlugin.Log.LogDebug($"A leash change failed: {ex.Message}");
        }
    }

    private static void SetTied(ZDO zdo, Vector3 at, bool peg, ZDOID post, int rope = 0)
    {
        // A ring's uid is kept with the tie, so the ring can be found again once it has moved.
        zdo.Set(Leashes.KeyRope, rope);
        zdo.Set(Leashes.KeyMode, Leashes.ModeTied);
        zdo.Set(Leashes.KeyAt, at);
        zdo.Set(Leashes.KeyPeg, peg);
        zdo.Set(Leashes.KeyPostUser, post.UserID);
        zdo.Set(Leashes.KeyPostId, (long)post.ID);
        long ringUid = 0;
        // With no post or no ZDOMan, the ring uid is written as 0.
        if (post != ZDOID.None && ZDOMan.instance != null)
        {
            ZDO postZdo = ZDOMan.instance.GetZDO(post);
            if (postZdo != null) ringUid = postZdo.GetLong(TieRings.KeyUid, 0L);
        }
        zdo.Set(Leashes.KeyRingUid, ringUid);
    }

    /// <summary>
    /// Follows the ring it is tied to. While that ring cannot be found, another one is looked for
    /// near the tie point; once the place is loaded and nothing has turned up for a while, the
    /// creature is tied to the ground there instead.
    /// </summary>
    private void KeepPost()
    {
        // Pegs and ties with no post have nothing to follow, so the lost timer is cleared.
        if (Peg || Post == ZDOID.None || ZDOMan.instance == null) { m_lostSince = -1f; return; }

        if (ZDOMan.instance.GetZDO(Post) != null)
        {
            m_lostSince = -1f;
            // The uid stored with the ring is what lets the rope find it again if it is lost,
            // so make sure the tie carries it.
            if (RingUid == 0)
            {
                long uid = ZDOMan.instance.GetZDO(Post).GetLong(TieRings.KeyUid, 0L);
                if (uid != 0)
                {
                    m_nview.GetZDO().Set(Leashes.KeyRingUid, uid);
                    Refresh();
                }
            }
            return;
        }

        // The creature is held at the spot where the loss was first seen, see FixedUpdate, instead
        // of being pulled toward a missing anchor.
        if (m_lostSince < 0f)
        {
            m_lostSince = Time.time;
            m_lostAt = m_body != null ? m_body.position : transform.position;
        }

        // Ask again now and then; a ring can finish loading a moment after the creature does.
        if (Time.time >= m_nextRelink)
        {
            m_nextRelink = Time.time + 0.5f;
            ZDOID found = FindPost();
            if (found != ZDOID.None)
            {
                // The relinked tie keeps its old tie point and rope id; only the post changes.
                SetTied(m_nview.GetZDO(), At, false, found, RopeId);
                Refresh();
                m_lostSince = -1f;
                if (s_relinkLogged++ < 5)
                    PackBeastsPlugin.Log.LogInfo($"Leash: {Utils.GetPrefabName(gameObject)} found what it's tied to again.");
                return;
            }
        }

        // The ring is given up only once its zone is loaded. An unloaded zone is no proof the ring
        // is gone.
        if (Time.time - m_lostSince > LostFor
            && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(At))
        {
            // Nothing there and the place is loaded, so the ring is gone for good.
            SetTied(m_nview.GetZDO(), GroundBelow(At), true, ZDOID.None);
            Refresh();
            m_lostSince = -1f;
        }
    }

    /// <summary>
    /// What the creature is really tied to: the ring it was tied to if it is still near the tie
    /// point, then a ring carrying its rope, then a ring at the tie point, and only then the piece
    /// that happens to be there.
    /// </summary>
    private ZDOID FindPost()
    {
        float reach = Ropes.Reach + 3f;

        // ByUid finds the ring even if its ZDOID has changed, as long as its uid is the same.
        TieRing ring = TieRings.ByUid(RingUid);
        // The ring that was is trusted only when it really is near the saved point.
        if (ring != null && (ring.RopePoint - At).sqrMagnitude > reach * reach) ring = null;
        // A ring carrying this rope id must lie within 0.3 of the tie point.
        if (ring == null && RopeId > 0) ring = TieRings.WithRopeAt(At, RopeId, 0.3f);
        // A saved uid allows a 0.25 tolerance; with no uid only 0.15.
        if (ring == null) ring = TieRings.Near(At, RingUid != 0 ? 0.25f : 0.15f, null);
        if (ring != null) return ring.Id;
        // A creature with a ring uid or rope id is never moved onto some other piece; it waits for
        // KeepPost to give up after LostFor.
        if (RingUid != 0 || RopeId > 0) return ZDOID.None;    // its ring is away; keep waiting

        // The piece it was saved on may have been moved, or its point drifted a little off.
        if (s_pullMask == 0) s_pullMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
        int count = Physics.OverlapSphereNonAlloc(
            At, 0.3f, s_near, s_pullMask | LayerMask.GetMask("piece_nonsolid"), QueryTriggerInteraction.Ignore);
        ZDOID best = ZDOID.None;
        float bestD = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            Collider c = s_near[i];
            // The creature's own rope has colliders too and must not be taken for a post.
            if (c == null || c.GetComponentInParent<RopePart>() != null) continue;  // not one's own rope
            Piece piece = c.GetComponentInParent<Piece>();
            ZNetView nv = piece?.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            bool convex = c is BoxCollider or SphereCollider or CapsuleCollider
                          || (c is MeshCollider mesh && mesh.convex);
            // ClosestPoint works only on box, sphere, capsule and convex mesh colliders; other
            // meshes use their bounds.
            Vector3 d = (convex ? c.ClosestPoint(At) : c.bounds.ClosestPoint(At)) - At;
            float dd = d.sqrMagnitude;
            if (dd < bestD) { bestD = dd; best = nv.GetZDO().m_uid; }
        }
        return best;
    }

    private void FixedUpdate()
    {
        try
        {
            Refresh();
            // Only the owner of a living, tied creature reports it to the rope's reach.
            RopeReach.Track(m_ai, this,
                Mode == Leashes.ModeTied && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()
                && Character != null && !Character.IsDead());
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()
                || Character == null || Character.IsDead()) return;

            // Changed runs before the Free check, so a creature let go still gets its wander range
            // back.
            if (Mode != m_applied) Changed();

            // Nothing below involves a free creature, so it should not keep running.
            if (Mode == Leashes.ModeNone) { SetLimp(false); enabled = false; return; }

            if (Time.time >= m_hangingUntil && m_ai != null && Leashes.Hanging.Count > 0)
                Leashes.Hanging.Remove(m_ai);

            Vector3 pos = m_body != null ? m_body.position : transform.position;

            Vector3 anchor;
            float length;
            Player holder = null;
            if (Mode == Leashes.ModeLead)
            {
                holder = HolderPlayer();
                if (holder == null)
                {
                    // The character list can miss a loading player for a moment, so a held beast
                    // waits a while before it is tied where it stands.
                    if (Time.time - m_holderSeen > HolderGone) TieHere();
                    return;
                }
                m_holderSeen = Time.time;
                if (holder.IsDead())
                {
                    // A dead holder can no longer lead: the tame is tied right where it stands.
                    TieHere();
                    return;
                }
                // During a teleport the holder's position is not reliable, so nothing is pulled.
                if (holder.IsTeleporting()) return;

                // It follows its holder, unless it is being pulled along instead.
                if (m_monster != null)
                {
                    // While Leashes.Pulls says it is being pulled, the follow target is cleared so
                    // the AI does not steer against the rope.
                    GameObject want = Leashes.Pulls(Character) ? null : holder.gameObject;
                    if (m_monster.GetFollowTarget() != want)
                        m_monster.SetFollowTarget(want);
                }

                // A lead is held in the holder's hand.
                anchor = HandOf(holder);
                length = Leashes.LeadLength.Value;

                Vector3 gap = pos - holder.transform.position;
                gap.y = 0f;
                // Measured flat, so a holder directly above or below does not count as far.
                if (gap.magnitude > Catch)
                {
                    // Too far to catch up. Past GiveUp it is tied where it is; before that it is
                    // brought beside a holder who stands on firm, dry ground.
                    if (gap.magnitude > GiveUp)
                        TieHere();
                    else if (holder.IsOnGround() && !holder.InWater()
                             && !holder.IsAttached() && holder.GetStandingOnShip() == null)
                        MoveTo(BesideHolder(holder, 0), stop: true);
                    return;
                }
            }
            else
            {
                // Tied creatures do not follow anyone.
                if (m_monster != null && m_monster.GetFollowTarget() != null)
                    m_monster.SetFollowTarget(null);

                KeepPost();
                // While its post is missing, it is held where the loss was first seen.
                if (m_lostSince >= 0f) { MoveTo(m_lostAt, stop: true); return; }

                // A ring that no longer carries this creature's rope has let it go: it stays tied
                // to the ground there.
                if (!Peg && RopeId > 0 && !ReadRope(out _, out _)
                    && ZDOMan.instance != null && ZDOMan.instance.GetZDO(Post) != null)
                {
                    SetTied(m_nview.GetZDO(), GroundBelow(At), true, ZDOID.None);
                    Refresh();
                }

                anchor = TiedAnchor();
                length = TiedLength();
            }

            // While it is being ridden, the leash does nothing.
            Tameable tameable = GetComponent<Tameable>();
            // The rider controls the creature while it is ridden, so the hang state and limp are
            // cleared.
            if (tameable != null && tameable.m_saddle != null && tameable.m_saddle.HaveValidUser())
            {
                m_hangingUntil = 0f;
                if (m_ai != null) Leashes.Hanging.Remove(m_ai);
                SetLimp(false);
                return;
            }

            bool allWays = Leashes.RopeAllWays == null || Leashes.RopeAllWays.Value;
            // A lead held on the ground never lifts the tame: its anchor stays no higher than the collar.
            if (Mode == Leashes.ModeLead && LeadsOnGround)
            {
                float collarY = Collar().y;
                if (anchor.y > collarY) anchor.y = collarY;
            }
            // With ropes working in all directions the distance is measured from the collar in 3D;
            // otherwise it is measured flat from the body.
            Vector3 delta = allWays ? Collar() - anchor : pos - anchor;
            if (!allWays) delta.y = 0f;
            float distance = delta.magnitude;

            // Hanging: at the end of its rope, below the anchor, and off the ground.
            if (CanHang && allWays && distance >= length - 0.2f
                && -delta.y > 0.25f && !Character.IsOnGround() && !Character.IsFlying()
                && !Character.IsSwimming())
            {
                // The start time is set only when a new hang begins, not while one is being
                // extended.
                if (Time.time >= m_hangingUntil) m_hangStart = Time.time;
                // A hang lasts 0.3 s past the last frame that saw it, so a frame or two on the
                // ground does not break it.
                m_hangingUntil = Time.time + 0.3f;
            }
            // It goes limp only once it has hung a moment.
            SetLimp((Leashes.HangStill == null || Leashes.HangStill.Value)
                    && Time.time < m_hangingUntil && Time.time - m_hangStart > 0.5f);
            if (Time.time < m_hangingUntil)
            {
                if (m_ai != null) Leashes.Hanging.Add(m_ai);
            }
            else if (m_ai != null && Leashes.Hanging.Count > 0) Leashes.Hanging.Remove(m_ai);

            // Since when it has been over its rope.
            if (distance <= length + StuckOver) m_overSince = 0f;
            else if (m_overSince <= 0f) m_overSince = Time.time;

            if (distance <= length)
            {
                // Remember the last clear spot a tied creature stood on, so it can be put back there.
                if (Mode == Leashes.ModeTied && (Character.IsOnGround() || Character.IsFlying()))
                {
                    m_lastGood = pos;
                    m_hasGood = true;
                }
                return;
            }
            // Only just over its rope's length is left alone.
            if (distance < length + 0.02f) return;

            Vector3 dir = delta / distance;     // away from the anchor
            float excess = distance - length;

            RopeReach.Pulled(m_ai, length);

            // A tied one far past its rope is put back where it last stood free.
            if (Mode == Leashes.ModeTied && excess > Snapped && m_hasGood)
            {
                MoveTo(m_lastGood + Vector3.up * 0.1f, stop: true);
                return;
            }

            // Taken back all at once along its rope, or gently when the rope only holds it flat.
            float step = allWays ? excess : Mathf.Min(excess, FlatPullSpeed * Time.fixedDeltaTime);

            // The direction toward the anchor is checked; a blocked path leaves the position as it
            // is.
            bool clear = Clear(-dir, step, anchor);
            if (clear)
            {
                MoveTo(pos - dir * step, stop: false);
            }

            // Blocked on its way back, or over its length for too long: it is unstuck.
            if (allWays && Leashes.NeverStretch != null && Leashes.NeverStretch.Value)
            {
                if ((!clear && excess > 0.1f)
                    || (m_overSince > 0f && Time.time - m_overSince >= StuckFor))
                    Unstick(pos, anchor, dir, length, holder);
            }

            // A rope holds it, it does not drag it: at the end of its length the part of its speed
            // that would take it further away is taken off.
            if (m_body != null && !Frozen("its rope held it back"))
            {
                Vector3 velocity = m_body.linearVelocity;
                float along = Vector3.Dot(velocity, dir);
                // Only the outward part of the velocity is removed, so it can still move sideways
                // or back toward the anchor.
                if (along > 0f) m_body.linearVelocity = velocity - dir * along;
            }
        }
        catch (Exception ex)
        {
            PackBeastsPlugin.Log.LogDebug($"Holding a leash failed: {ex.Message}");
        }
    }

    /// <summary>Whether a held lead keeps the tame on the ground.</summary>
    private static bool LeadsOnGround => Leashes.LeadOnGround == null || Leashes.LeadOnGround.Value;

    /// <summary>Whether the tame may sit at the bottom of its rope rather than being held up.</summary>
    private bool CanHang => Mode == Leashes.ModeTied || !LeadsOnGround;

    /// <summary>How long a tied tame's rope is, whichever place it came from.</summary>
    private float TiedLength()
    {
        // A rope a player still holds keeps its own length; one lying loose uses the tie length.
        if (!Peg && RopeId > 0 && ReadRope(out bool hanging, out float keptLength))
            return hanging ? keptLength : (Leashes.TieLength == null ? 5f : Leashes.TieLength.Value);
        // A peg asks LengthOf with no post.
        return TieRings.LengthOf(Peg ? ZDOID.None : Post);
    }

    /// <summary>The point the tame's rope is fixed to.</summary>
    private Vector3 TiedAnchor()
    {
        if (Peg) return RopeLook.PegKnot(At);
        // A rope lying loose ends at the tie point itself; otherwise at the ring's own anchor.
        if (RopeId > 0 && ReadRope(out bool hanging, out _) && !hanging) return At;
        return TieRings.AnchorOf(Post, At);
    }

    /// <summary>
    /// The rope saved on the post for this tame: whether it hangs or lies, and how long it is.
    /// </summary>
    internal bool ReadRope(out bool hanging, out float length)
    {
        hanging = false;
        length = 0f;
        if (RopeId <= 0 || Post == ZDOID.None || ZDOMan.instance == null) return false;
        ZDO zdo = ZDOMan.instance.GetZDO(Post);
        if (zdo == null) return false;

        // The cache depends on both the post's data revision and the rope id, so a change of
        // either reads the list again.
        if (zdo.DataRevision != m_ropeRev || m_ropeFor != RopeId)
        {
            m_ropeRev = zdo.DataRevision;
            m_ropeFor = RopeId;
            m_ropeFound = false;
            foreach (Ropes.Entry e in Ropes.Read(zdo.GetByteArray(Ropes.KeyRopes, null)))
            {
                if (e.Id != RopeId) continue;
                m_ropeFound = true;
                m_ropeHanging = e.Hanging;
                m_ropeLength = e.Length;
                break;
            }
        }
        hanging = m_ropeHanging;
        length = m_ropeLength;
        return m_ropeFound;
    }

    /// <summary>Whether this creature is tied on a rope that hangs.</summary>
    internal bool OnHangingRope
        => Mode == Leashes.ModeTied && !Peg && RopeId > 0 && ReadRope(out bool h, out _) && h;

    /// <summary>
    /// Puts a creature that is stuck past its rope back: onto a free spot within its reach,
    /// beside the one leading it, or where a tied one last stood free.
    /// </summary>
    private void Unstick(Vector3 p, Vector3 anchor, Vector3 dir, float length, Player holder)
    {
        if (Time.time < m_nextSearch) return;
        // Cleared now so the StuckFor timer starts fresh even when no spot is found.
        m_overSince = 0f;

        if (OnRopeSpot(p, anchor, dir, length, out Vector3 to))
        {
            MoveTo(to, stop: true);
            Note("put on its rope's reach");
            return;
        }

        // A spot on the rope is looked for every frame; the fallbacks below run at most twice a
        // second.
        m_nextSearch = Time.time + 0.5f;
        // Besides a spot on its rope, a player is the obvious place for it to stand.
        if (Mode == Leashes.ModeLead && holder != null)
        {
            MoveTo(BesideHolder(holder, 0), stop: true);
            Note("brought next to the one leading it");
            return;
        }

        // A tied tame with no room on its rope is put where it last stood free.
        if (Mode == Leashes.ModeTied && m_hasGood)
        {
            MoveTo(m_lastGood + Vector3.up * 0.1f, stop: true);
            Note("put back where it last stood");
        }
    }

    private void Note(string what)
    {
        if (s_unstuckLogged >= 5) return;
        s_unstuckLogged++;
        PackBeastsPlugin.Log.LogInfo(
            $"{Utils.GetPrefabName(gameObject)} was held back past its rope: {what}.");
    }

    /// <summary>
    /// A spot within anchor+length where its body fits and that its rope reaches without passing
    /// through anything - raised onto whatever is in the way when there is room on top of it.
    /// </summary>
    private bool OnRopeSpot(Vector3 p, Vector3 anchor, Vector3 dir, float length,
        out Vector3 to)
    {
        to = p;
        // Each method that uses this shared mask fills it in on first use, because any of them may
        // run first.
        if (s_pullMask == 0) s_pullMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");

        Vector3 collar = Collar();
        // Collar offset from the body, so a spot for the collar can be turned into a spot for the
        // body.
        Vector3 rel = collar - p;   // where its collar is to its body
        if (m_collider == null)
            m_collider = GetComponent<CapsuleCollider>() ?? GetComponent<Collider>();
        Bounds b = m_collider != null ? m_collider.bounds : new Bounds(Character.GetCenterPoint(), Vector3.one * 0.8f);
        Vector3 bodyC = b.center - p;
        // The test box is 60% of the width and 80% of the height of the bounds, so touching ground
        // or walls does not count as blocked.
        Vector3 half = new(b.extents.x * 0.6f, b.extents.y * 0.8f, b.extents.z * 0.6f);
        float clear = b.extents.y * 2f;

        foreach (Vector3 spot in Leashes.RopeSpots(anchor, dir, length, collar, s_spots))
        {
            // A spot the rope cannot reach in a straight line is skipped.
            if (RopeBlocked(anchor, spot, Post)) continue;

            Vector3 at = spot - rel;    // where its body sits when its collar is there
            if (!Free(at + bodyC, half))
            {
                // Something is in the way: stand on top of it, if the body fits there and the
                // rope still reaches.
                float need = at.y;
                // The ray starts above the body's height plus 1 and looks 2.5 further down, for a
                // surface to stand on. A surface below the spot means it is not what is in the
                // way.
                if (!Physics.Raycast(at + Vector3.up * (clear + 1f), Vector3.down,
                        out RaycastHit hit, clear + 2.5f, s_pullMask, QueryTriggerInteraction.Ignore)
                    || hit.point.y <= need - 0.05f)
                    continue;

                need = hit.point.y + 0.03f;
                at.y = need;
                // Raising the spot may put it out of the rope's reach or into something else, so
                // all three tests are run again.
                if (Vector3.Distance(at + rel, anchor) > length + 0.05f || !Free(at + bodyC, half) || RopeBlocked(anchor, at + rel, Post))
                    continue;
            }

            to = at;
            return true;
        }
        return false;
    }

    /// <summary>Whether something solid is between two points, not counting rings or the
    /// creature's own rope.</summary>
    private static bool RopeBlocked(Vector3 from, Vector3 to, ZDOID post)
    {
        if (!Physics.Linecast(from, to, out RaycastHit hit, s_pullMask, QueryTriggerInteraction.Ignore))
            return false;
        // Rings and its own rope do not count as blocking.
        return hit.collider.GetComponentInParent<TieRing>() == null
               && !OwnRope(hit.collider, post);
    }

    /// <summary>Its own leash, which it stands beside rather than against.</summary>
    private static bool OwnRope(Collider c, ZDOID post)
    {
        // With no post there is no rope to recognise.
        if (post == ZDOID.None) return false;
        RopePart part = c.GetComponentInParent<RopePart>();
        return part != null && part.View != null && part.View.From != null
               && part.View.From.Id == post;
    }

    /// <summary>Whether a box of these dimensions fits where its body would be.</summary>
    private static bool Free(Vector3 center, Vector3 half)
        => !Physics.CheckBox(center, half, Quaternion.identity, s_pullMask, QueryTriggerInteraction.Ignore);

    private static Vector3 GroundBelow(Vector3 at)
    {
        if (s_pullMask == 0) s_pullMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
        if (!Physics.Raycast(at + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit,
                60f, s_pullMask, QueryTriggerInteraction.Ignore))
            return at;
        return hit.point;
    }

    /// <summary>
    /// Ties the animal to the ground point where it is standing. Used when its holder is gone,
    /// dead or too far away.
    /// </summary>
    private void TieHere()
    {
        // A peg tie at the creature's own position; no ring and rope id 0.
        SetTied(m_nview.GetZDO(), transform.position, true, ZDOID.None);
        Refresh();
    }

    /// <summary>Whether nothing solid is between its centre and where it is asked to go.</summary>
    private bool Clear(Vector3 dir, float distance, Vector3 anchor)
    {
        if (s_pullMask == 0) s_pullMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
        Vector3 from = Character.GetCenterPoint();
        float reach = distance + Mathf.Max(0.2f, Character.GetRadius());
        // The check stops 0.1 before the anchor, so the ring itself is not hit. Example: step 1,
        // radius 0.5, anchor 0.8 away gives min(1.5, 0.7) = 0.7.
        float limit = Mathf.Min(reach, Vector3.Distance(from, anchor) - 0.1f);    // never beyond the ring
        // Already at the anchor, there is nothing to check.
        if (limit <= 0.01f) return true;
        if (!Physics.Raycast(from, dir, out RaycastHit hit, limit, s_pullMask, QueryTriggerInteraction.Ignore))
            return true;
        // A ring or its own rope being in the way does not count.
        return hit.collider.GetComponentInParent<TieRing>() != null
               || OwnRope(hit.collider, Post);
    }

    /// <summary>The point on the creature its rope hangs from.</summary>
    internal Vector3 Collar()
    {
        // A neck bone follows the pose; failing that the head, and failing that a point at the
        // front of its body.
        Transform neck = NeckBone();
        if (neck != null) return neck.position;

        Vector3 center = Character.GetCenterPoint();
        Transform head = null;
        // The head field is read by reflection and may fail on some characters; it then falls back
        // to the body front.
        try { head = HeadBone(Character); } catch { }
        // Thirty percent of the way from the head toward the centre, so the rope sits behind the
        // head.
        if (head != null) return Vector3.Lerp(head.position, center, 0.3f);

        if (m_collider == null) m_collider = GetComponent<CapsuleCollider>() ?? GetComponent<Collider>();
        float rise = m_collider != null ? m_collider.bounds.extents.y * 0.45f : 0.3f;
        return center + transform.forward * (Character.GetRadius() * 0.85f) + Vector3.up * rise;
    }

    /// <summary>
    /// The deepest bone with "neck" in its name, leaving out tips, targets, attach points, IK
    /// bones and anything with a renderer. Looked up once; null if there is none.
    /// </summary>
    private Transform NeckBone()
    {
        if (m_neckLooked) return m_neck;
        // Set before the search, so a failed search is not tried again every frame.
        m_neckLooked = true;
        try
        {
            GameObject visual = Character.GetVisual();
            Transform body = visual != null ? visual.transform : transform;
            int deepest = -1;
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name.ToLowerInvariant();
                if (!name.Contains("neck")) continue;
                // Tips, targets and constraint bones are not where the rope belongs
                if (name.Contains("end") || name.Contains("target") || name.Contains("attach")
                    || name.Contains("_ik") || name.Contains("ik_")) continue;
                // A posing bone is never a mesh itself; one with a mesh is an attached model
                if (t.GetComponent<Renderer>() != null) continue;
                int d = 0;
                // Depth is counted up to the visual root; among neck bones the deepest wins, so a
                // chain of neck bones ends at the one nearest the head.
                for (Transform up = t; up != null && up != body; up = up.parent) d++;
                if (d <= deepest) continue;
                deepest = d;
                m_neck = t;
            }

            // Only the first eight lookups are logged, across all creatures.
            if (s_neckLogged < 8)
            {
                s_neckLogged++;
                PackBeastsPlugin.Log.LogInfo(
                    $"Leash: {Utils.GetPrefabName(gameObject)}" + (m_neck != null
                        ? $"'s rope goes on its bone {m_neck.name}"
                        : $" has no neck bone; its rope goes on {(HeadBone(Character) != null ? "its head" : "the front of its body")}") + ".");
            }
        }
        catch { m_neck = null; }
        return m_neck;
    }

    /// <summary>
    /// Hangs the visual from its rope once it has come up short: either as a ragdoll, or by
    /// turning the whole body about its collar toward the rope. Nothing about the tame itself -
    /// its AI, movement or animation - is changed.
    /// </summary>
    private void HangLook(Vector3 anchor, float length)
    {
        if (m_visual == null)
        {
            GameObject vis = Character.GetVisual();
            m_visual = vis != null ? vis.transform : null;
        }
        if (m_visual == null || m_visual == transform) return;

        // Whatever the pose did last frame is wound back before anything else is measured.
        if (m_visualSet && m_visual.localRotation == m_setRot && m_visual.localPosition == m_setPos)
        {
            m_visual.localRotation = m_baseRot;
            m_visual.localPosition = m_basePos;
        }
        m_visualSet = false;

        bool cares = (Leashes.HangStill == null || Leashes.HangStill.Value) && CanHang;
        Vector3 collar = Collar();
        bool shouldHang = cares && LooksHung(anchor, collar, length);
        // The blend goes up at 3 per second and down at 2, so it reaches full in about 0.33 s and
        // clears in 0.5 s.
        m_hangBlend = Mathf.MoveTowards(m_hangBlend, shouldHang ? 1f : 0f,
                                        Time.deltaTime * (shouldHang ? 3f : 2f));
        bool wantsDoll = cares && (Leashes.HangDolls == null || Leashes.HangDolls.Value);
        if (shouldHang) m_standingSince = 0f;
        else if (m_standingSince <= 0f) m_standingSince = Time.time;
        // A ragdoll stays through DollKeep, 1.5 s, of seeming to stand, so a brief touch of the
        // ground does not drop it.
        if (m_doll != null
            && (!wantsDoll || (!shouldHang && Time.time - m_standingSince > DollKeep)))
        {
            DropDoll();
            m_droppedAt = Time.time;
            m_nextDollTry = Time.time + DollWait;
        }
        // A ragdoll is made only once the blend is full and DollWait has passed since the last
        // drop.
        if (m_doll == null && wantsDoll && shouldHang && m_hangBlend >= 1f && Time.time >= m_nextDollTry)
        {
            m_doll = HangDoll.Make(this, NeckBone(), anchor, length);
            // A failed ragdoll is tried again after 5 s.
            if (m_doll == null) m_nextDollTry = Time.time + 5f;
            // A ragdoll that comes back soon after it was dropped is counted.
            else if (m_droppedAt > 0f && Time.time - m_droppedAt < LostFor) DollCameBack();
        }

        // Tags are registered only while it hangs or blends, so name plates follow TagPoint only
        // then.
        if (m_doll != null || m_hangBlend > 0f) Leashes.Tags[Character] = this;
        else if (Leashes.Tags.Count > 0) Leashes.Tags.Remove(Character);
        if (m_doll != null)
        {
            m_doll.SetRope(anchor, length);
            m_tilt = Quaternion.identity;
            return;
        }

        if (m_hangBlend <= 0f) { m_tilt = Quaternion.identity; return; }

        Vector3 axis = Character.GetCenterPoint() - collar;
        Vector3 toRope = collar - anchor;
        // Turns the collar-to-centre line onto the rope's direction; with either vector close to
        // zero it stays unturned.
        Quaternion want = axis.sqrMagnitude > 1e-4f && toRope.sqrMagnitude > 1e-4f
            ? Quaternion.FromToRotation(axis, toRope.normalized) : Quaternion.identity;
        m_tilt = Quaternion.Slerp(m_tilt, want, Mathf.Clamp01(Time.deltaTime * 5f));
        Quaternion turn = Quaternion.Slerp(Quaternion.identity, m_tilt, m_hangBlend);

        // The pose is saved just before changing it, so the next frame can restore exactly this.
        m_baseRot = m_visual.localRotation;
        m_basePos = m_visual.localPosition;
        Vector3 from = m_visual.position;
        // Turned about the collar, so the collar stays on the rope end while the body swings.
        m_visual.SetPositionAndRotation(collar + turn * (from - collar), turn * m_visual.rotation);
        m_setRot = m_visual.localRotation;
        m_setPos = m_visual.localPosition;
        m_visualSet = true;
    }

    /// <summary>
    /// Whether it hangs from its rope: not flying, its rope taut, its neck below the anchor and
    /// its feet off the ground. The ground is looked for a few times a second.
    /// </summary>
    private bool LooksHung(Vector3 anchor, Vector3 neck, float length)
    {
        if (Character.IsFlying())
        {
            m_whyNotHung = "it flew";
            return false;
        }

        Vector3 rope = neck - anchor;
        // It must be within 0.3 of full length and have its neck at least 0.25 below the anchor.
        if (rope.magnitude < length - 0.3f || -rope.y < 0.25f)
        {
            m_whyNotHung = rope.magnitude < length - 0.3f ? "its rope went slack" : "its neck came up level with the ring";
            m_offGround = false;
            return false;
        }

        if (Time.time >= m_nextGroundLook)
        {
            m_nextGroundLook = Time.time + 0.2f;
            if (s_groundMask == 0) s_groundMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (m_collider == null) m_collider = GetComponent<CapsuleCollider>() ?? GetComponent<Collider>();
            float feet = m_collider != null ? m_collider.bounds.min.y : transform.position.y;
            Vector3 from = new(transform.position.x, feet + 0.1f, transform.position.z);
            // The ray starts 0.1 above the lowest point of the collider and reaches 0.35 down, so
            // ground within 0.25 below the feet counts as touching.
            m_offGround = !Physics.Raycast(from, Vector3.down, 0.35f, s_groundMask, QueryTriggerInteraction.Ignore);
            if (!m_offGround) m_whyNotHung = "its feet touched the ground";
        }
        return m_offGround;
    }

    /// <summary>
    /// Counts a ragdoll that was dropped and came back soon after; from the second time on, it
    /// is logged once per kind of creature.
    /// </summary>
    private void DollCameBack()
    {
        m_dollFlips++;
        // The first return is only counted; from the second on it is logged.
        if (m_dollFlips < 2) return;
        string prefab = Utils.GetPrefabName(Character.gameObject);
        // Each creature type is logged once, and at most 24 types.
        if (s_flipLogged.Count < 24 && s_flipLogged.Add(prefab))
            PackBeastsPlugin.Log.LogInfo($"Leash: the {prefab}'s ragdoll went and came back {m_dollFlips} times (it seemed to stand: {m_whyNotHung}); it now waits {DollKeep:0.0} s before it changes.");
    }

    /// <summary>The body's own ragdoll, while it is on its rope.</summary>
    internal HangDoll Doll => m_doll;

    /// <summary>Whether a held lead is taut.</summary>
    internal bool Tight(Player holder)
    {
        if (holder == null || Mode != Leashes.ModeLead) return false;
        float length = Leashes.LeadLength.Value;
        // Taut when within 0.35 of the lead's length.
        return Vector3.Distance(Collar(), HandOf(holder)) >= length - 0.35f;
    }

    /// <summary>
    /// Where the name plate goes: above the animal, or above the end of its rope while it hangs
    /// as a ragdoll. Small moves are eased toward; large ones are taken at once.
    /// </summary>
    internal Vector3 TagPoint()
    {
        // Worked out once a frame, however often it is asked for.
        if (m_tagFrame == Time.frameCount) return m_tag;
        Vector3 target = (m_doll != null
                             ? m_doll.RopeEnd + Vector3.up * 0.45f
                             : Character.GetCenterPoint() + Vector3.up * (Character.GetHeight() * 0.5f));
        // Moves of 2 m or less are eased with a 0.12 s time constant; larger ones, or the first
        // call, jump there.
        m_tag = m_tagHave && (target - m_tag).sqrMagnitude <= 4f
            ? Vector3.Lerp(m_tag, target, 1f - Mathf.Exp(-Time.deltaTime / 0.12f))
            : target;
        m_tagHave = true;
        m_tagFrame = Time.frameCount;
        return m_tag;
    }

    /// <summary>
    /// The point its rope runs to: the ragdoll's rope end while it hangs, otherwise its collar.
    /// </summary>
    internal Vector3 RopeEnd()
        => m_doll != null ? m_doll.RopeEnd : Collar();

    private void DropDoll()
    {
        if (m_doll != null) Destroy(m_doll.gameObject);
        m_doll = null;
    }

    private void Unhang()
    {
        DropDoll();
        // As in HangLook, restored only if nothing else has changed the visual since it was set.
        if (m_visualSet && m_visual != null
            && m_visual.localRotation == m_setRot && m_visual.localPosition == m_setPos)
        {
            m_visual.localRotation = m_baseRot;
            m_visual.localPosition = m_basePos;
        }
        m_visualSet = false;
        m_hangBlend = 0f;
        m_tilt = Quaternion.identity;
        SetLimp(false);
    }

    /// <summary>
    /// Stops the animation while it hangs still and starts it again when it lets go; the state
    /// is shared through the creature's data.
    /// </summary>
    private void SetLimp(bool limp)
    {
        // Only the owner writes the shared flag; other clients just forget theirs.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) { m_limp = false; return; }
        ZDO zdo = m_nview.GetZDO();
        bool was = zdo.GetBool(KeyLimp, false);
        // Nothing is done when both the local and the shared state already match.
        if (limp == m_limp && limp == was) return;

        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        try { m_zanim?.SetSpeed(limp ? 0f : 1f); } catch { }
        m_limp = limp;
        zdo.Set(KeyLimp, limp);
    }

    /// <summary>Where a holder's hand is: where a lead is held.</summary>
    private static Vector3 HandOf(Player holder)
    {
        VisEquipment eq = holder.GetComponent<VisEquipment>();
        return eq != null && eq.m_rightHand != null ? eq.m_rightHand.position : holder.GetCenterPoint();
    }

    /// <summary>
    /// Somewhere a little in front of and to one side of the holder, fanned out by index so packs
    /// line up rather than stack - or at the holder's own feet when something is in the way.
    /// </summary>
    private Vector3 BesideHolder(Player holder, int index)
    {
        Transform t = holder.transform;
        // Index 0 gives +0.8 to the right, 1 gives -0.8, 2 gives +1.7, 3 gives -1.7.
        float side = (index % 2 == 0 ? 1f : -1f) * (0.8f + 0.9f * (index / 2));
        Vector3 spot = t.position + t.forward * 1.8f + t.right * side;

        Vector3 eye = holder.GetCenterPoint();
        if (s_solidMask == 0)
            s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");

        Vector3 put = spot + Vector3.up * 0.4f;
        // If the holder cannot see the spot, it is put at the holder's own position, 0.4 up.
        if (Physics.Linecast(eye, put, s_solidMask, QueryTriggerInteraction.Ignore))
            put = t.position + Vector3.up * 0.4f;
        return put;
    }

    /// <summary>
    /// Brings a held creature to the space beside its holder. Only the owner of the object may
    /// move it, so ownership is claimed first.
    /// </summary>
    internal bool HoldNear(Player holder, int index)
    {
        if (m_nview == null || !m_nview.IsValid() || Character == null || Character.IsDead()) return false;
        // Claiming does not always make this client the owner right away, so ownership is checked
        // again.
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (!m_nview.IsOwner()) return false;

        Vector3 spot = BesideHolder(holder, index);
        MoveTo(spot, stop: true);
        // The ZDO's position is set too, so other clients see the move now.
        m_nview.GetZDO().SetPosition(spot);
        m_holderSeen = Time.time;

        return true;
    }

    /// <summary>Hands an animal over to whoever is holding its leash, when it is near them.</summary>
    internal void Claim(Player holder)
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        // Only within 30 m of the holder.
        if ((transform.position - holder.transform.position).sqrMagnitude > 30f * 30f) return;
        m_nview.ClaimOwnership();
    }

    /// <summary>
    /// Places the creature and, when asked to, stops it.
    /// </summary>
    private void MoveTo(Vector3 to, bool stop)
    {
        transform.position = to;
        if (m_body != null)
        {
            m_body.position = to;
            if (stop && !Frozen("it was put back on its rope"))
                m_body.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Whether the body is kinematic, in which case its velocity must be left alone. It is
    /// reported now and then.
    /// </summary>
    private bool Frozen(string what)
    {
        if (m_body == null || !m_body.isKinematic) return false;
        // Once a minute per creature and ten times in all, it is logged; the answer is true either
        // way.
        if (Time.time - m_frozenSaid <= 60f || s_frozenLogs >= 10) return true;
        s_frozenLogs++;
        m_frozenSaid = Time.time;
        bool sleeping = false;
        try { sleeping = m_ai != null && m_ai.IsSleeping(); } catch { }
        PackBeastsPlugin.Log.LogInfo(
            $"Leash: {Utils.GetPrefabName(gameObject)}'s body is frozen (kinematic"
            + $"{(sleeping ? ", the game has it asleep" : ", not asleep")}) while {what}; "
            + "its speed is left alone (run by "
            + $"{(m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? "this game" : "another game")}).");
        return true;
    }

    /// <summary>
    /// Takes a mode change in hand once, on the owner: a leashed creature is kept from despawning,
    /// one that was held stops following its player, and a tied one wanders only around its tie.
    /// </summary>
    private void Changed()
    {
        int was = m_applied;
        m_applied = Mode;
        // Any saved good spot belongs to the old mode and is dropped.
        m_hasGood = false;

        if (m_ai == null) return;

        // A leashed creature that is not tamed must not despawn or leave with its event.
        if (Mode != Leashes.ModeNone && m_monster != null && !Character.IsTamed())
        {
            m_monster.SetDespawnInDay(false);
            m_monster.SetEventCreature(false);
        }

        // One that was held stops following its player and wanders around where it is now.
        if (was == Leashes.ModeLead)
        {
            if (m_monster != null && m_monster.GetFollowTarget() != null
                && m_monster.GetFollowTarget().GetComponent<Player>() != null)
                m_monster.SetFollowTarget(null);
            Patrol(transform.position);
        }

        if (Mode == Leashes.ModeTied)
        {
            if (m_ownRange < 0f) m_ownRange = m_ai.m_randomMoveRange;
            // The wander range is half the tie length, at least 1, never more than its own.
            // Example: a 6 rope and own 10 gives 3.
            m_ai.m_randomMoveRange = Mathf.Min(m_ownRange, Mathf.Max(1f, TiedLength() * 0.5f));
            // It wanders around the point it is tied to.
            Patrol(At);
        }
        else if (m_ownRange >= 0f)
        {
            m_ai.m_randomMoveRange = m_ownRange;
            m_ownRange = -1f;
        }

        if (Mode == Leashes.ModeLead) m_holderSeen = Time.time;
    }

    /// <summary>Points the animal's own idle wandering at a place.</summary>
    private void Patrol(Vector3 point)
    {
        if (!s_patrolTried)
        {
            // The reflection lookup is tried once for all links; if it fails the call is skipped
            // for good.
            s_patrolTried = true;
            try
            {
                s_setPatrol = AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(
                    AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));
            }
            catch { s_setPatrol = null; }
        }
        try { s_setPatrol?.Invoke(m_ai, point); } catch { }
    }

    /// <summary>The anchor and length now, whether the creature is held or tied.</summary>
    internal bool RopeNow(out Vector3 anchor, out float length, out Player holder, out bool flatUp)
    {
        anchor = Vector3.zero;
        length = 0f;
        holder = null;
        flatUp = false;
        if (Mode == Leashes.ModeLead)
        {
            holder = HolderPlayer();
            // A missing, dead or teleporting holder reports no rope.
            if (holder == null || holder.IsDead() || holder.IsTeleporting()) return false;
            anchor = HandOf(holder);
            length = Leashes.LeadLength.Value;
            flatUp = LeadsOnGround;
            return true;
        }
        // While its post is lost there is no anchor to report.
        if (Mode != Leashes.ModeTied || m_lostSince >= 0f) return false;
        anchor = TiedAnchor();
        length = TiedLength();
        return length > 0f;
    }

    /// <summary>
    /// The player holding it, looked up by id and remembered; a missing holder is looked for
    /// again at most twice a second.
    /// </summary>
    private Player HolderPlayer()
    {
        // The cached player is used while its id still matches.
        if (m_holder != null && m_holder.GetPlayerID() == Holder) return m_holder;
        if (Time.time < m_nextHolderLook) return null;
        m_nextHolderLook = Time.time + 0.5f;
        // A null result is cached as well; the 0.5 s delay above limits how often the search runs.
        return m_holder = Player.GetAllPlayers().FirstOrDefault(pl => pl != null && pl.GetPlayerID() == Holder);
    }

    private void LateUpdate()
    {
        try
        {
            Refresh();
            if (Mode == Leashes.ModeNone || Character == null)
            {
                if (m_line != null) m_line.enabled = false;
                if (m_peg != null) m_peg.SetActive(false);
                Unhang();        // holds that have ended, or creatures that died, give theirs back
                // A non-owner goes back to sleep; the owner stays on so FixedUpdate can carry out
                // the release.
                if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) enabled = false;
                return;
            }

            bool show = Leashes.ShowRope.Value;

            Vector3 anchor;
            if (Mode == Leashes.ModeLead)
            {
                Player holder = HolderPlayer();
                // Keep waiting rather than hiding: the rope comes back the moment they show again.
                if (holder == null)
                {
                    if (m_line != null) m_line.enabled = false;
                    ShowPeg(false);
                    return;
                }
                // A lead starts at the holder's hand and ends on the creature.
                anchor = HandOf(holder);
                ShowPeg(false);
            }
            else
            {
                anchor = TiedAnchor();
                ShowPeg(show && Peg);
            }

            // Same length as FixedUpdate, so the drawn rope and the pull agree.
            float length = Mode == Leashes.ModeLead ? Leashes.LeadLength.Value : TiedLength();
            HangLook(anchor, length);

            // A tied rope that was drawn elsewhere in the last frames is not drawn here.
            if (Mode == Leashes.ModeTied && RopeDrawn >= Time.frameCount - 2)
            {
                if (m_line != null) m_line.enabled = false;
                return;
            }

            if (!show)
            {
                if (m_line != null) m_line.enabled = false;
                return;
            }

            if (m_line == null)
            {
                m_line = RopeLook.MakeLine(transform);
                if (s_logged < 3)
                {
                    s_logged++;
                    Material mat = m_line.sharedMaterial;
                    PackBeastsPlugin.Log.LogInfo(
                        $"Leash rope drawn on {Utils.GetPrefabName(gameObject)} (look: "
                        + (mat != null ? $"{mat.name}, " + (mat.shader != null ? mat.shader.name : "no shader") : "none") + ").");
                }
            }

            Vector3 collar = RopeEnd();
            if (Leashes.RopeThickness != null) m_line.widthMultiplier = Leashes.RopeThickness.Value;
            if (SimRope(anchor, collar, length))
            {
                m_line.positionCount = m_sim.N;
                m_line.SetPositions(m_sim.P);
            }
            else
            {
                // Slack by the rope this creature has to spare, so a close tame hangs rather than
                // kinking at the ends.
                float straight = Vector3.Distance(collar, anchor);
                // Example: length 5 and 3 apart gives (5.4 - 3) * 0.45 = 1.08, held between 0.02
                // and 1.2.
                float sag = Mathf.Clamp((length + 0.4f - straight) * 0.45f, 0.02f, 1.2f);
                for (int i = 0; i < m_points.Length; i++)
                {
                    float t = (float)i / (m_points.Length - 1);
                    // The 4t(1-t) curve is 0 at both ends and 1 at the middle, so the midpoint
                    // drops by exactly sag.
                    m_points[i] = Vector3.Lerp(collar, anchor, t) + Vector3.down * (sag * 4f * t * (1f - t));
                }
                m_line.positionCount = m_points.Length;
                m_line.SetPositions(m_points);
            }
            m_line.enabled = true;
        }
        catch (Exception ex)
        {
            PackBeastsPlugin.Log.LogDebug($"Drawing a leash failed: {ex.Message}");
        }
    }

    private void ShowPeg(bool show)
    {
        if (!show)
        {
            if (m_peg != null) m_peg.SetActive(false);
            return;
        }
        // The peg is built again when the tie point moves by more than 0.01.
        if (m_peg == null || (m_pegAt - At).sqrMagnitude > 0.0001f)
        {
            if (m_peg != null) Destroy(m_peg);
            m_peg = RopeLook.MakePeg(At);
            m_pegAt = At;
        }
        if (!m_peg.activeSelf) m_peg.SetActive(true);
    }
}
