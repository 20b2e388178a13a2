/*
 * Ties a thing to a player's hand with a rope and moves it. On the machine that owns its network
 * object, a loose thing is pulled by a joint on its own rigidbody. A building piece there is
 * either made loose under physics, with an added box collider and a rigidbody, and pulled the same
 * way, or slid along the ground with box casts and rays. Other machines ease a piece towards the
 * position and rotation in its network data, which the owner writes. Bind starts a drag,
 * FixedUpdate picks the path each physics step from Kind, ownership and Active, and Release ends
 * it; a loose piece stays loose until it settles and is then made still again. LateUpdate draws
 * the sagging rope, and settings changed on the thing (item flags, collider enables, body
 * settings, ignored collision pairs) are saved so they can be put back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// A boat, building piece or item dragged on a rope by a player. The game that owns
    /// the thing moves it; every other game follows its network data.
    /// </summary>
    internal sealed class DraggedThing : MonoBehaviour
    {
        /// <summary>
        /// Every live instance: Awake adds it and OnDestroy removes it, so a piece that has been
        /// let go stays listed until its component is destroyed.
        /// </summary>
        internal static readonly List<DraggedThing> All = new List<DraggedThing>();

        internal ZDOID Id;
        /// <summary>
        /// Compared with Drags.KindLoose and Drags.KindPiece. While active, any kind other than
        /// KindLoose takes the piece path in FixedUpdate; after Release, only KindPiece keeps the
        /// component.
        /// </summary>
        internal int Kind;
        /// <summary>
        /// 0 and an empty name when Bind gets a null dragger.
        /// </summary>
        internal long DraggerId;
        internal string DraggerName = "";
        internal bool Active;
        /// <summary>
        /// Metres by which the hand is beyond rope length from the rope's end; 0 when the rope is
        /// slack, the dragger is gone, or after Release.
        /// </summary>
        internal float Stretched;

        private Player m_dragger;
        private ZNetView m_nview;
        private Rigidbody m_body;
        private ItemDrop m_item;
        private WearNTear m_wear;
        /// <summary>
        /// The item's own auto-pickup and auto-destroy flags, saved by Bind and put back by
        /// RestoreItem.
        /// </summary>
        private bool m_pickupWas;
        private bool m_destroyWas;
        /// <summary>
        /// Guards the saved flags: while true, a second Bind doesn't save the already cleared false
        /// values over them.
        /// </summary>
        private bool m_itemHeld;
        private ConfigurableJoint m_joint;
        private LineRenderer m_line;
        /// <summary>
        /// Time.time when last marked seen; Unseen subtracts it from the current time.
        /// </summary>
        private float m_seenAt;
        /// <summary>
        /// Throttles ResetWear while the piece moves to once a second.
        /// </summary>
        private float m_nextWearReset;
        private bool m_settling;
        /// <summary>
        /// One counter shared by several log sites, each of which checks it against its own cap (2,
        /// 3, 6 or 8), so earlier messages use up room for later ones.
        /// </summary>
        private int m_logs;

        /// <summary>Seconds since it was last seen to matter (set every frame it does).</summary>
        internal float Unseen => Time.time - m_seenAt;

        /// <summary>
        /// Called by code that still cares about this thing; Bind also stamps it so Unseen starts
        /// from 0.
        /// </summary>
        internal void Seen()
        {
            m_seenAt = Time.time;
        }

        /// <summary>
        /// Registers as soon as the component is added, before Bind.
        /// </summary>
        private void Awake()
        {
            All.Add(this);
        }

        /// <summary>
        /// Starts or restarts a drag. It can run again on the same component, so every field it
        /// sets is set again, and the item flags are saved only on the first call.
        /// </summary>
        internal void Bind(Player dragger, ZDOID id, int kind,
            Vector3? spot = null /* where on the thing the player aimed, or none */)
        {
            m_dragger = dragger;
            DraggerId = dragger != null ? dragger.GetPlayerID() : 0L;
            DraggerName = dragger != null ? dragger.GetPlayerName() : "";
            Id = id;
            Kind = kind;
            m_nview = GetComponent<ZNetView>();
            // Only a loose thing is pulled by its existing body; a piece gets its body later, in
            // MakeLoose.
            m_body = kind == Drags.KindLoose ? GetComponent<Rigidbody>() : null;
            m_wear = GetComponent<WearNTear>();
            // With no loose body left from a previous drag, the cached box is dropped and
            // LocalBounds measures it again on next use.
            if (m_looseBody == null)
            {
                m_boxKnown = false; // nothing of ours was left on it; work the shape out again
            }
            // Runs before the log below, which reads the m_attach it sets.
            Tie(spot);
            m_pullLogs = 0;
            // Logged only for another player's drag on this machine, when Drags.AimOn is set. The
            // clamped note appears when Tie moved the spot more than 1 mm to keep it inside the
            // box.
            if (dragger != null && dragger != Player.m_localPlayer && Drags.AimOn)
            {
                Drags.Log(DraggerName + " drags " + Utils.GetPrefabName(gameObject)
                    + (spot.HasValue
                        ? " by the spot they aimed at: " + m_attach.ToString("0.00")
                          + " on it (from their game"
                          + ((m_attach - spot.Value).sqrMagnitude > 1e-6f
                              ? ", kept inside its box from " + spot.Value.ToString("0.00")
                              : "") + ")."
                        : ", no spot from their game (an older PackBeasts, or Rope where you aim "
                          + "is off there): the rope goes on its top."));
            }

            m_item = GetComponent<ItemDrop>();
            // Stops the game picking up or removing the item while it is on the rope.
            if (m_item != null && !m_itemHeld)
            {
                m_pickupWas = m_item.m_autoPickup;
                m_destroyWas = m_item.m_autoDestroy;
                m_item.m_autoPickup = false;
                m_item.m_autoDestroy = false;
                m_itemHeld = true;
            }

            // Clears m_settling and restamps the seen time so a fresh drag doesn't start out as
            // unseen.
            Active = true;
            m_settling = false;
            m_seenAt = Time.time;
            enabled = true;
        }

        /// <summary>Where the rope is held, in the thing's own space.</summary>
        private Vector3 m_attach;
        /// <summary>
        /// True when the rope is on a spot the dragger aimed at, false when it is on the top of the
        /// thing; it picks the anchor in DragPiece and whether Pull steadies the body.
        /// </summary>
        private bool m_aimed;
        private Vector3 m_spot; // the spot the dragger said they aimed at, to tell when it moves

        /// <summary>The rope's end, right now, in the world.</summary>
        internal Vector3 AttachPoint => transform.TransformPoint(m_attach);

        /// <summary>
        /// Sets m_attach in the thing's own space, from the aimed spot or from the top of its
        /// measured bounds.
        /// </summary>
        private void Tie(Vector3? spot)
        {
            if (spot.HasValue)
            {
                // Keep it inside the thing's box.
                Vector3 on = spot.Value;
                // For example, a spot at (0, 3, 0) on a box from (-1, 0, -1) to (1, 2, 1) is moved
                // to its top face at (0, 2, 0), assuming DragPoints.Clamp limits each axis. The
                // unclamped spot is still kept in m_spot so Spot can compare against what the
                // network data says.
                if (Drags.LocalBox(gameObject, out Vector3 lo, out Vector3 hi))
                {
                    on = DragPoints.Clamp(on, lo, hi);
                }
                m_attach = on;
                m_spot = spot.Value;
                m_aimed = true;
            }
            else
            {
                Bounds b = RopeThings.BoundsOf(gameObject, out bool measured);
                // The top centre of the world bounds, or the pivot when nothing could be measured;
                // either way it is stored in local space so it turns with the thing.
                Vector3 top = measured
                    ? new Vector3(b.center.x, b.max.y, b.center.z)
                    : transform.position;
                m_attach = transform.InverseTransformPoint(top);
                m_aimed = false;
            }
            // A joint already on the body follows the new spot at once, without being rebuilt.
            if (m_joint != null)
            {
                m_joint.anchor = m_attach;
            }
        }

        /// <summary>
        /// Ties the rope again when the spot the dragger aimed at changed, or came or went.
        /// </summary>
        internal void Spot(Vector3? spot)
        {
            // Nothing changes when the aimed state is the same and either there is no spot or it
            // moved less than 1 mm (1e-6 squared).
            if (spot.HasValue == m_aimed && (!spot.HasValue || (spot.Value - m_spot).sqrMagnitude < 1e-6f))
            {
                return;
            }
            Tie(spot);
            Drags.Log(Utils.GetPrefabName(gameObject) + ": its rope moved "
                + (m_aimed ? "to " + m_attach.ToString("0.00") + " on it" : "to its top")
                + " (from the network data of " + DraggerName + ").");
        }

        /// <summary>
        /// Only the owner of the network object moves it and writes its position; every other
        /// machine follows.
        /// </summary>
        private bool Runs => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

        /// <summary>
        /// Runs once per physics step. The order of branches matters: a let-go piece is settled or
        /// followed first, a dead or missing dragger only drops the joint, and then the kind and
        /// ownership pick pulling, loose physics, sliding or following. Any exception is caught so
        /// one bad thing doesn't break the step, and only three warnings are logged.
        /// </summary>
        private void FixedUpdate()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            try
            {
                float dt = Time.fixedDeltaTime;
                // Let go. Only pieces stay around, so the owner can settle them and the others can
                // catch up with the owner's last position.
                if (!Active)
                {
                    if (Kind != Drags.KindPiece)
                    {
                        Destroy(this);
                        return;
                    }
                    if (Runs)
                    {
                        // A loose piece still moving keeps sending its position, up to ten times a
                        // second, until Settled says it is quiet.
                        if (m_looseBody != null && !Settled())
                        {
                            SyncOut(false);
                            return;
                        }
                        // Read before MakeStill, which clears m_looseBody, so the rest log is
                        // written only when the piece really was loose.
                        bool raised = m_looseBody != null;
                        MakeStill();
                        SyncOut(true);
                        if (raised)
                        {
                            LogRest("it settled after you let go");
                        }
                        Destroy(this);
                        return;
                    }
                    // On a non-owner the piece follows the network data with letGo, which snaps
                    // the last few centimetres and degrees.
                    MakeStill();
                    if (!FollowPiece(dt, letGo: true))
                    {
                        m_matchedSince = -1f;
                        return;
                    }
                    if (m_matchedSince < 0f)
                    {
                        m_matchedSince = Time.time;
                    }
                    // The component is removed only after the piece has matched the data for over
                    // a second and at least 8 s have passed since release. This gives the owner's
                    // last updates time to arrive.
                    if (Time.time - m_matchedSince > 1f && Time.time - m_releasedAt > 8f)
                    {
                        Destroy(this);
                    }
                    return;
                }
                // Stays active but holds nothing; the rope comes back if a live dragger is bound
                // again.
                if (m_dragger == null || m_dragger.IsDead())
                {
                    Stretched = 0f;
                    DropJoint();
                    return;
                }
                Vector3 hand = Drags.HandOf(m_dragger);
                float length = Drags.RopeLength;

                // Loose things are pulled on the owner's machine only; on other machines the thing
                // moves by its own network sync.
                if (Kind == Drags.KindLoose)
                {
                    if (Runs && m_body != null)
                    {
                        Pull(m_body, hand, length);
                    }
                    else
                    {
                        DropJoint(); // off the owner's machine there is no body on this one to hold
                    }
                    // For example, a 5 m rope with the rope's end 6.5 m from the hand gives
                    // Stretched 1.5.
                    Stretched = Math.Max(0f, Vector3.Distance(hand, AttachPoint) - length);
                }
                else if (Runs)
                {
                    // A missing setting counts as on.
                    if (Drags.PiecePhysics == null || Drags.PiecePhysics.Value)
                    {
                        MakeLoose();
                        if (m_looseBody != null)
                        {
                            Pull(m_looseBody, hand, length);
                            Stretched = Math.Max(0f, Vector3.Distance(hand, AttachPoint) - length);
                            SyncOut(false);
                            return;
                        }
                    }
                    else
                    {
                        MakeStill();
                    }
                    // Reached when the physics setting is off, or if MakeLoose left no body; the
                    // piece is then slid instead.
                    DragPiece(hand, length, dt);
                }
                else
                {
                    // A non-owner never keeps a loose body while the drag is active: it only
                    // follows the owner's data.
                    MakeStill();
                    FollowPiece(dt, letGo: false);
                }
            }
            catch (Exception e)
            {
                if (m_logs++ < 3)
                {
                    PackBeastsPlugin.Log.LogWarning("Dragging " + Utils.GetPrefabName(gameObject) + " failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// -1 makes the first Pull after a new joint set the limit, whatever the length.
        /// </summary>
        private float m_jointLength = -1f;

        /// <summary>
        /// The joint is built on first use and then kept: every call moves its world anchor to the
        /// hand, and it resets the length limit only when the rope length changed by more than 1
        /// mm.
        /// </summary>
        private void Pull(Rigidbody body, Vector3 hand, float length)
        {
            // The rope is a joint on the thing's own body, held at the dragger's hand
            // within the rope's length.
            if (m_joint == null)
            {
                m_joint = body.gameObject.AddComponent<ConfigurableJoint>();
                m_joint.autoConfigureConnectedAnchor = false;
                m_joint.connectedBody = null;
                // Translation is limited to a sphere around the hand and rotation is free, so the
                // thing hangs and swings from its rope's end.
                m_joint.xMotion = m_joint.yMotion = m_joint.zMotion = ConfigurableJointMotion.Limited;
                m_joint.angularXMotion = m_joint.angularYMotion = m_joint.angularZMotion
                    = ConfigurableJointMotion.Free;
                m_joint.projectionMode = JointProjectionMode.None;
                m_joint.enablePreprocessing = false;
                HangDoll.RopeSpring(body.mass, out float spr, out float dmp);
                m_joint.linearLimitSpring = new SoftJointLimitSpring { spring = spr, damper = dmp };
                m_joint.anchor = m_attach;
                m_jointLength = -1f;

                // The dragger and the dragged thing don't push each other apart.
                IgnoreDragger(true);

                // An off-centre rope makes the body turn; Steady damps that as soon as the joint
                // exists.
                if (m_aimed)
                {
                    Steady(body);
                }
                if (m_logs++ < 2)
                {
                    Drags.Log(Utils.GetPrefabName(gameObject) + " is pulled on the rope ("
                        + body.mass.ToString("0.#", CultureInfo.InvariantCulture) + " kg, run by this game)"
                        + (m_aimed
                            ? " by the spot you aimed at, " + m_attach.ToString("0.00") + " on it, "
                              + Vector3.Distance(AttachPoint, body.worldCenterOfMass).ToString("0.00", CultureInfo.InvariantCulture)
                              + " m from its centre of mass; its turning damped "
                              + m_spinDampWas.ToString("0.##", CultureInfo.InvariantCulture) + " -> "
                              + body.angularDamping.ToString("0.##", CultureInfo.InvariantCulture) + ", at most "
                              + body.maxAngularVelocity.ToString("0.#", CultureInfo.InvariantCulture) + " rad/s (was "
                              + m_spinMostWas.ToString("0.#", CultureInfo.InvariantCulture) + ")"
                            : "") + ".");
                }
            }
            // Called every step so that a new body, or a rope moved back to the top by Spot, is
            // handled.
            if (m_aimed)
            {
                Steady(body);
            }
            else if (m_spinBody != null)
            {
                Unsteady(); // the rope is no longer off its centre of mass
            }

            // With no connected body, the connected anchor is a point in the world, here the hand.
            m_joint.connectedAnchor = hand;
            if (Mathf.Abs(m_jointLength - length) > 0.001f)
            {
                // A limit of at least 0.3 m, so a very short rope doesn't pin the thing to the
                // hand.
                m_joint.linearLimit = new SoftJointLimit { limit = Mathf.Max(0.3f, length), contactDistance = 0.02f };
                m_jointLength = length;
            }

            // A sleeping body wouldn't feel the limit, so it is woken only when the rope is taut.
            if (body.IsSleeping() && Vector3.Distance(hand, AttachPoint) > length)
            {
                body.WakeUp();
            }

            if (m_aimed)
            {
                LogPull(body, hand, length);
            }
        }

        /// <summary>
        /// Counts pull logs since the last Bind, which resets it to 0.
        /// </summary>
        private int m_pullLogs;
        private float m_nextPullLog;

        /// <summary>
        /// One line a second at most, for the first few pulls by an aimed spot: how far
        /// the spot is from the hand, how hard the rope pulls, and how the thing moves and turns.
        /// </summary>
        private void LogPull(Rigidbody body, Vector3 hand, float length)
        {
            // Logs at most four pulls per Bind, one a second, and only while a joint exists.
            if (m_pullLogs >= 4 || Time.time < m_nextPullLog || m_joint == null)
            {
                return;
            }
            float gap = Vector3.Distance(hand, AttachPoint);
            // Under 5 cm past the rope's length counts as slack.
            if (gap < length + 0.05f)
            {
                return; // the rope is slack: nothing to tell
            }
            m_pullLogs++;
            m_nextPullLog = Time.time + 1f;
            Drags.Log(Utils.GetPrefabName(gameObject) + " pulled by its spot " + m_attach.ToString("0.00")
                + ": that spot is " + gap.ToString("0.00", CultureInfo.InvariantCulture) + " m from your hand (rope "
                + length.ToString("0.0", CultureInfo.InvariantCulture) + " m), the rope pulls "
                + m_joint.currentForce.magnitude.ToString("0", CultureInfo.InvariantCulture) + " N, it moves "
                + body.linearVelocity.magnitude.ToString("0.0", CultureInfo.InvariantCulture) + " m/s and turns "
                + body.angularVelocity.magnitude.ToString("0.0", CultureInfo.InvariantCulture) + " rad/s ("
                + body.maxAngularVelocity.ToString("0.0", CultureInfo.InvariantCulture) + " at most), pull "
                + m_pullLogs + ".");
        }

        /// <summary>
        /// The body Steady changed and its damping and turning cap from before, so Unsteady can
        /// undo them.
        /// </summary>
        private Rigidbody m_spinBody;
        private float m_spinDampWas, m_spinMostWas, m_spinMost;

        /// <summary>
        /// Damps the thing's turning while its rope is on it off centre, and caps its
        /// turning rate by its size; <see cref="Unsteady"/> puts both back.
        /// </summary>
        private void Steady(Rigidbody body)
        {
            if (body == null)
            {
                return;
            }
            // Settings are saved and the cap is worked out only when the body changes; the same
            // body on later steps just gets the floor and cap reapplied.
            if (m_spinBody != body)
            {
                Unsteady();
                m_spinBody = body;
                m_spinDampWas = body.angularDamping;
                m_spinMostWas = body.maxAngularVelocity;
                // The widest side of the box.
                float across = 1f;
                // The box size is scaled by lossyScale to world metres; with no box, 1 m is used.
                if (Drags.LocalBox(gameObject, out Vector3 lo, out Vector3 hi))
                {
                    Vector3 size = Vector3.Scale(hi - lo, transform.lossyScale);
                    across = Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z)));
                }
                m_spinMost = DragPoints.SpinMost(across);
            }
            // Damping is raised to 0.5 when lower and left alone when higher.
            if (body.angularDamping < 0.5f)
            {
                body.angularDamping = 0.5f;
            }
            if (body.maxAngularVelocity > m_spinMost)
            {
                body.maxAngularVelocity = m_spinMost;
            }
        }

        /// <summary>
        /// Undoes Steady, and forgets the body first so it is never undone twice.
        /// </summary>
        private void Unsteady()
        {
            Rigidbody was = m_spinBody;
            m_spinBody = null;
            if (was == null)
            {
                return;
            }
            // Each setting is restored only while it still holds the value Steady gave it; if
            // something else has changed it since, it is left alone. For example, damping saved as
            // 0.1 was set to 0.5, so only a current 0.5 is put back to 0.1.
            if (Mathf.Approximately(was.angularDamping, Mathf.Max(m_spinDampWas, 0.5f)))
            {
                was.angularDamping = m_spinDampWas;
            }
            if (Mathf.Approximately(was.maxAngularVelocity, Mathf.Min(m_spinMostWas, m_spinMost)))
            {
                was.maxAngularVelocity = m_spinMostWas;
            }
        }

        /// <summary>
        /// Ends the pull: removes the joint, restores turning and collisions with the dragger, and
        /// wakes the bodies so they fall or roll free.
        /// </summary>
        private void DropJoint()
        {
            if (m_joint == null)
            {
                return;
            }
            // Destroy takes effect at the end of the frame, so the field is cleared at once to let
            // a new joint be built.
            Destroy(m_joint);
            m_joint = null;
            Unsteady();
            IgnoreDragger(false);
            if (m_body != null)
            {
                m_body.WakeUp();
            }
            if (m_looseBody != null)
            {
                m_looseBody.WakeUp();
            }
        }

        /// <summary>
        /// The collider pairs <see cref="IgnoreDragger"/> ignores, kept so they can
        /// collide again when the rope lets go.
        /// </summary>
        private readonly List<Collider> m_ignored = new List<Collider>();

        /// <summary>
        /// Lets this thing's own colliders pass straight through the dragger's.
        /// </summary>
        private void IgnoreDragger(bool on)
        {
            try
            {
                // Pairs are set up only once per joint; a second call while any are held does
                // nothing.
                if (on && m_dragger != null && m_ignored.Count == 0)
                {
                    Collider[] built = GetComponentsInChildren<Collider>();
                    foreach (Collider hers in m_dragger.GetComponentsInChildren<Collider>())
                    {
                        if (hers == null || hers.isTrigger)
                        {
                            continue;
                        }
                        foreach (Collider its in built)
                        {
                            if (its != null && !its.isTrigger && its.enabled)
                            {
                                Physics.IgnoreCollision(its, hers, true);
                                // Stored as consecutive pairs (this thing's collider, then the
                                // dragger's) so the loop below can re-enable each pair.
                                m_ignored.Add(its);
                                m_ignored.Add(hers);
                            }
                        }
                    }
                }
                else if (!on)
                {
                    // The `i + 1 < Count` test skips a trailing half pair, and a destroyed
                    // collider on either side skips its pair.
                    for (int i = 0; i + 1 < m_ignored.Count; i += 2)
                    {
                        if (m_ignored[i] != null && m_ignored[i + 1] != null)
                        {
                            Physics.IgnoreCollision(m_ignored[i], m_ignored[i + 1], false);
                        }
                    }
                    m_ignored.Clear();
                }
            }
            catch
            {
                // A failure forgets the pairs rather than leaving a half-built list.
                m_ignored.Clear();
            }
        }

        // --- Physics-driven moving --------------------------------------------------

        private const float PieceDensity = 120f;

        /// <summary>
        /// Non-null exactly while the piece is loose; MakeStill clears it, and several branches
        /// test it to mean "the piece is loose".
        /// </summary>
        private Rigidbody m_looseBody;
        /// <summary>
        /// True when MakeLoose added the body, so MakeStill destroys it; otherwise only isKinematic
        /// is put back.
        /// </summary>
        private bool m_ownBody;
        private bool m_wasKinematic;
        private BoxCollider m_looseBox;
        /// <summary>
        /// Time.time after which SyncOut may send again.
        /// </summary>
        private float m_nextSync;
        private Vector3 m_syncedPos;

        /// <summary>
        /// Puts the piece under its own physics while it's dragged: a rigidbody (its own,
        /// or one added for the drag) behind a box that copies its shape, with the
        /// piece's own colliders off meanwhile.
        /// </summary>
        private void MakeLoose()
        {
            // Already loose: the first call's setup stays as it is.
            if (m_looseBody != null)
            {
                return;
            }
            // Measured before the colliders are turned off, since LocalBounds skips disabled
            // colliders.
            Bounds local = LocalBounds(out float volume);

            // Its own colliders are shut off and remembered, so they can be put back as they were.
            m_offColliders.Clear();
            // Only enabled, solid colliders are turned off and listed, so MakeStill re-enables
            // those and no others.
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c != null && c.enabled && !c.isTrigger)
                {
                    c.enabled = false;
                    m_offColliders.Add(c);
                }
            }

            // The box is a child on the piece's layer, so it collides like the piece did and is
            // removed with the object if that goes first.
            GameObject box = new GameObject("sylero_pb_dragbox") { layer = gameObject.layer };
            box.transform.SetParent(transform, false);
            m_looseBox = box.AddComponent<BoxCollider>();
            m_looseBox.center = local.center;
            // Each side is at least 0.1 m, so a flat piece still gets a box with some thickness.
            m_looseBox.size = Vector3.Max(local.size, Vector3.one * 0.1f);

            // A body the piece already has is used as it is, and put back as it was
            // when it's still again.
            Rigidbody body = GetComponent<Rigidbody>();
            // Read before the else branch: a null body means this code adds and owns one.
            m_ownBody = body == null;
            if (body == null)
            {
                body = gameObject.AddComponent<Rigidbody>();
            }
            else
            {
                m_wasKinematic = body.isKinematic;
            }
            body.isKinematic = false;
            body.useGravity = true;
            // Mass comes from the box volume at 120 kg per cubic metre, kept within 5 to 500 kg.
            // For example, 1 × 1 × 2 m gives 240 kg, and 0.5 × 0.5 × 0.1 m gives 3 kg, raised to
            // 5.
            body.mass = Mathf.Clamp(volume * PieceDensity, 5f, 500f);
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection so a fast pull doesn't carry the box through thin walls.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.angularDamping = 0.3f;
            body.WakeUp();
            m_looseBody = body;
            // The sync baseline starts here, so the first SyncOut sends only once the piece has
            // moved or turned.
            m_syncedPos = transform.position;
            m_syncedRot = transform.rotation;
            if (m_logs++ < 6)
            {
                Drags.Log(Utils.GetPrefabName(gameObject) + " is loose while it's dragged: a box of "
                    + m_looseBox.size.ToString("0.00") + " m, "
                    + body.mass.ToString("0", CultureInfo.InvariantCulture) + " kg, " + m_offColliders.Count
                    + " colliders of its own off meanwhile.");
            }
        }

        /// <summary>
        /// The cached box from LocalBounds, kept for the life of the component unless Bind clears
        /// m_boxKnown.
        /// </summary>
        private Bounds m_box;
        private float m_boxVolume;
        private bool m_boxKnown;

        /// <summary>
        /// Scratch lists shared by every instance; LocalBounds clears them before and after each
        /// measure.
        /// </summary>
        private static readonly List<Vector3[]> s_solid = new List<Vector3[]>();
        private static readonly List<Vector3[]> s_seen = new List<Vector3[]>();
        /// <summary>
        /// Parallel to s_solid: true for a collider on the pathfinding-blocker layer.
        /// </summary>
        private static readonly List<bool> s_other = new List<bool>();
        private static readonly List<Collider> s_solidCols = new List<Collider>();
        private static readonly List<Renderer> s_seenRends = new List<Renderer>();
        private static readonly HashSet<Renderer> s_lodOnly = new HashSet<Renderer>();

        /// <summary>
        /// The box around the piece in its own space, from its solid colliders and its
        /// visible meshes (measured once, then reused).
        /// </summary>
        private Bounds LocalBounds(out float volume)
        {
            // Only the first call measures; later calls return the same box and volume even if the
            // piece's colliders have changed since.
            if (m_boxKnown)
            {
                volume = m_boxVolume;
                return m_box;
            }
            Bounds box = new Bounds(Vector3.zero, Vector3.zero);
            s_solid.Clear(); s_other.Clear(); s_seen.Clear();
            s_solidCols.Clear(); s_seenRends.Clear(); s_lodOnly.Clear();
            int pathBlocker = Drags.PathBlockerLayer;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled)
                {
                    continue;
                }
                s_solid.Add(Drags.OwnCorners(c, transform));
                // PathBlockerLayer below 0 means no such layer, so no collider is flagged.
                s_other.Add(pathBlocker >= 0 && c.gameObject.layer == pathBlocker);
                s_solidCols.Add(c);
            }
            // Renderers only in the lower LODs are left out of the measure.
            foreach (LODGroup group in GetComponentsInChildren<LODGroup>())
            {
                LOD[] lods = group.GetLODs();
                // Renderers found in LOD 1 or lower are collected, then any that are also in LOD 0
                // are removed, so only those used solely in lower LODs are skipped.
                for (int l = 1; l < lods.Length; l++)
                {
                    foreach (Renderer r in lods[l].renderers)
                    {
                        if (r != null)
                        {
                            s_lodOnly.Add(r);
                        }
                    }
                }
                if (lods.Length > 0)
                {
                    foreach (Renderer r in lods[0].renderers)
                    {
                        if (r != null)
                        {
                            s_lodOnly.Remove(r);
                        }
                    }
                }
            }
            // Only mesh and skinned mesh renderers with a mesh are measured; other renderers add
            // nothing.
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || s_lodOnly.Contains(r))
                {
                    continue;
                }
                Mesh mesh = null;
                if (r is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf != null)
                    {
                        mesh = mf.sharedMesh;
                    }
                }
                if (mesh == null)
                {
                    continue;
                }
                Bounds b = mesh.bounds;
                // Corners of each mesh's bounds, carried from the renderer's space into the
                // piece's own space.
                s_seen.Add(Drags.BoxCorners(b.center, b.size, r.transform, transform));
                s_seenRends.Add(r);
            }
            // The lowest collider corner before any raising, shown in the log as the "before"
            // bottom.
            float rawLow = float.MaxValue;
            foreach (Vector3[] c in s_solid)
            {
                foreach (Vector3 p in c)
                {
                    rawLow = Mathf.Min(rawLow, p.y);
                }
            }
            // Returns false when no solid corners give a box, and the renderer-only branch below
            // is used instead.
            if (DragPoints.PieceBox(s_solid, s_other, s_seen, transform.lossyScale.y,
                    out Vector3 lo, out Vector3 hi, out float low, out float seenLow,
                    out int seenIndex, out int leftOut, out bool lifted))
            {
                box.SetMinMax(lo, hi);
                // Logged only when it matters: a solid was left out, or the bottom was raised.
                if ((lifted || leftOut > 0) && s_boxLogs++ < 20)
                {
                    System.Text.StringBuilder left = new System.Text.StringBuilder();
                    // Names the flagged colliders; the `leftOut > 0` test skips the loop when
                    // nothing was left out.
                    for (int c = 0; c < s_solidCols.Count && leftOut > 0; c++)
                    {
                        if (s_other[c])
                        {
                            left.Append(left.Length > 0 ? ", '" : "'").Append(s_solidCols[c].name)
                                .Append("' (").Append(s_solidCols[c].GetType().Name).Append(", ")
                                .Append(LayerMask.LayerToName(s_solidCols[c].gameObject.layer)).Append(')');
                        }
                    }
                    string lowestSeen = seenIndex >= 0 && seenIndex < s_seenRends.Count && s_seenRends[seenIndex] != null
                        ? "'" + s_seenRends[seenIndex].name + "' (" + s_seenRends[seenIndex].GetType().Name + ")"
                        : "nothing";
                    string pathed = leftOut <= 0 ? ""
                        : "; left out " + leftOut + " pathfinding blocker" + (leftOut == 1 ? "" : "s")
                        + " (collides with nothing): " + left;
                    PackBeastsPlugin.Log.LogInfo("Dragging: " + Utils.GetPrefabName(gameObject)
                        + "'s box while it's dragged: bottom " + F2(rawLow) + " -> " + F2(lo.y)
                        + " m in its own space (1.6.7 -> now), "
                        + (lifted
                            ? "raised from its colliders' lowest point (" + F2(low) + ") to its lowest visible part, "
                              + lowestSeen
                            : "its colliders' lowest point, as it stands when built (its lowest visible part is at "
                              + (float.IsNaN(seenLow) ? "-" : F2(seenLow)) + ", " + lowestSeen + ")")
                        + pathed + "; box " + box.size.ToString("0.00") + " m, centre "
                        + box.center.ToString("0.00") + ".");
                }
            }
            else
            {
                // Nothing solid among its colliders: the renderers alone are measured.
                Bounds b = RopeThings.BoundsOf(gameObject, out bool measured);
                // Centre carried into local space; the size is the world-aligned size of the
                // bounds.
                box = new Bounds(transform.InverseTransformPoint(b.center), b.size);
            }
            s_solid.Clear(); s_other.Clear(); s_seen.Clear();
            s_solidCols.Clear(); s_seenRends.Clear(); s_lodOnly.Clear();
            // The volume is at least 0.01 cubic metres, so the mass in MakeLoose never comes from
            // zero.
            volume = Mathf.Max(0.01f, box.size.x * box.size.y * box.size.z);
            m_box = box;
            m_boxVolume = volume;
            m_boxKnown = true;
            return box;
        }

        /// <summary>
        /// Shared by all instances, so the box log stops after 20 lines in all.
        /// </summary>
        private static int s_boxLogs;

        private static string F2(float f)
        {
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One array of eight corners shared by every WorldBox call.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[8];

        /// <summary>
        /// The piece's box turned by its rotation, in the world, with the height of its
        /// lowest corner and the middle of its lowest corners.
        /// </summary>
        private Bounds WorldBox(out float low, out Vector3 under)
        {
            Bounds local = LocalBounds(out _);
            Vector3 s = local.min, e = local.max;
            Bounds box = new Bounds(transform.TransformPoint(s), Vector3.zero);
            low = float.MaxValue;
            under = transform.position;
            Vector3 sum = Vector3.zero;
            int count = 0;
            Vector3[] c = s_corners;
            // Bits 0, 1 and 2 of i pick min or max on x, y and z, giving all eight corners; for
            // example, i = 5 is (max x, min y, max z).
            for (int i = 0; i < 8; i++)
            {
                c[i] = transform.TransformPoint(new Vector3(
                    (i & 1) == 0 ? s.x : e.x, (i & 2) == 0 ? s.y : e.y, (i & 4) == 0 ? s.z : e.z));
                box.Encapsulate(c[i]);
                low = Mathf.Min(low, c[i].y);
            }
            // Corners within 2 cm of the lowest are averaged. A level box gives the middle of its
            // four bottom corners; a tipped one, the lowest corner or edge.
            foreach (Vector3 p in c)
            {
                if (p.y < low + 0.02f)
                {
                    sum += p;
                    count++;
                }
            }
            if (count > 0)
            {
                under = sum / (float)count;
            }
            return box;
        }

        /// <summary>
        /// Turns a loose piece back into a still one; does nothing when it isn't loose.
        /// </summary>
        private void MakeStill()
        {
            if (m_looseBody == null)
            {
                return;
            }
            // The joint goes first, so it is removed from the body before the body itself may be
            // destroyed.
            DropJoint();
            if (m_ownBody)
            {
                Destroy(m_looseBody);
            }
            else
            {
                // A body the piece already had is kept, with its earlier kinematic state.
                m_looseBody.isKinematic = m_wasKinematic;
            }
            m_looseBody = null;
            if (m_looseBox != null)
            {
                Destroy(m_looseBox.gameObject);
            }
            m_looseBox = null;
            // Puts back only the colliders MakeLoose turned off; any that were destroyed are
            // skipped.
            foreach (Collider c in m_offColliders)
            {
                if (c != null)
                {
                    c.enabled = true;
                }
            }
            m_offColliders.Clear();
            // The piece now stands somewhere new, so its wear-and-tear support is worked out
            // again.
            ResetWear();
            if (m_logs++ < 8)
            {
                Drags.Log(Utils.GetPrefabName(gameObject) + " is a building piece again ("
                    + transform.position.ToString("0.0") + ", leaning "
                    + Vector3.Angle(transform.up, Vector3.up).ToString("0") + " degrees).");
            }
        }

        /// <summary>
        /// The rotation SyncOut last sent, paired with m_syncedPos.
        /// </summary>
        private Quaternion m_syncedRot = Quaternion.identity;

        /// <summary>True once the dropped body has gone quiet for a moment, or ran past the timeout.</summary>
        private bool Settled()
        {
            // Each test returns as soon as it holds, so a sleeping or fallen body counts as
            // settled without waiting.
            if (m_looseBody == null)
            {
                return true;
            }
            // Six seconds after release it counts as settled, however it still moves.
            if (Time.time - m_releasedAt > 6f)
            {
                return true;
            }
            // Or fallen out of the world.
            if (transform.position.y < -1000f)
            {
                return true;
            }
            if (m_looseBody.IsSleeping())
            {
                return true;
            }
            // Below 0.05 m/s and 0.05 rad/s, compared squared, for longer than 0.4 s. Any faster
            // step resets the clock.
            if (m_looseBody.linearVelocity.sqrMagnitude < 0.05f * 0.05f
                && m_looseBody.angularVelocity.sqrMagnitude < 0.05f * 0.05f)
            {
                if (m_slowSince < 0f)
                {
                    m_slowSince = Time.time;
                }
                return Time.time - m_slowSince > 0.4f;
            }
            m_slowSince = -1f;
            return false;
        }

        /// <summary>
        /// Sends where it is and which way up it is (at most ten times a second, unless
        /// <paramref name="now"/>), so everyone sees it move.
        /// </summary>
        private void SyncOut(bool now)
        {
            // Only the owner writes the network data.
            if (!Runs)
            {
                return;
            }
            if (!now && Time.time < m_nextSync)
            {
                return;
            }
            // The throttle is restarted even when the checks below then skip sending.
            m_nextSync = Time.time + 0.1f;
            Vector3 p = transform.position;
            Quaternion q = transform.rotation;
            // Movements under 1 cm (0.0001 squared) and turns under 0.5 degrees aren't sent unless
            // now is set.
            if (!now && (p - m_syncedPos).sqrMagnitude < 0.0001f
                && Quaternion.Angle(q, m_syncedRot) < 0.5f)
            {
                return;
            }
            ZDO zdo = m_nview.GetZDO();
            zdo.SetPosition(p);
            zdo.SetRotation(q);
            m_syncedPos = p;
            m_syncedRot = q;
            // Marks that the piece moved, so Settle will reset its wear-and-tear.
            m_moved = true;
        }

        // --- "Slide" -----------------------------------------------------------------

        private const float PieceSpeed = 8f;
        /// <summary>
        /// Highest ledge a sliding piece climbs, in metres. The box cast in Blocked starts above
        /// it, and GroundUnder uses it to start its rays and as the fraction of the half-width at
        /// which they are placed.
        /// </summary>
        private const float StepUp = 0.8f;

        /// <summary>
        /// What the ground under a sliding piece is cast against, and what holds it back.
        /// </summary>
        private static int s_groundMask;
        /// <summary>
        /// The block mask is the ground mask without Default_small and terrain, so the ground
        /// itself doesn't stop the piece.
        /// </summary>
        private static int s_blockMask;
        private static readonly RaycastHit[] s_hits = new RaycastHit[24];

        /// <summary>
        /// Masks are looked up once; a nonzero ground mask means it has been done.
        /// </summary>
        private static void Masks()
        {
            if (s_groundMask != 0)
            {
                return;
            }
            // Names the game's layers; any that don't exist add nothing to the mask.
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
            s_blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
        }

        /// <summary>
        /// The piece pulled until the rope is slack again, one fixed step a frame at most.
        /// A step up onto the ground under it is taken when it's low enough; anything else
        /// in the way holds it where it is.
        /// </summary>
        private void DragPiece(Vector3 hand, float length, float dt)
        {
            // One slide step: how far the rope is past its length, capped by speed, then Blocked
            // and GroundUnder decide whether and how high it moves. The new position is written to
            // the network data at once.
            Masks();
            Bounds b = SolidBounds();
            // Unaimed, the rope's end is the top centre of the turned box, not the local m_attach.
            Vector3 anchor = m_aimed ? AttachPoint : new Vector3(b.center.x, b.max.y, b.center.z);
            Vector3 toHand = hand - anchor;
            // Only the horizontal distance counts, so a hand above or below doesn't lift or sink
            // the piece.
            toHand.y = 0f;
            float gap = toHand.magnitude;
            float over = gap - length;
            // Slack within 2 cm: the piece stays put, and if it had moved, its wear is reset.
            if (over <= 0.02f)
            {
                // The rope is slack: it stays where it is.
                Stretched = 0f;
                m_stuckSince = -1f;
                Settle();
                return;
            }

            // At most 8 m/s. For example, 1 m past the rope with a 0.02 s step moves 0.16 m; 0.1 m
            // past it moves just 0.1 m, which closes the gap.
            float step = Mathf.Min(over, PieceSpeed * dt);
            Vector3 dir = toHand / gap;
            Vector3 move = dir * step;
            string blame = Blocked(b, dir, step);
            // The ground is checked only when nothing blocks the way; negative infinity means no
            // ground was found, and the piece then moves level.
            float under = blame == null ? GroundUnder(b, move) : float.NegativeInfinity;
            if (blame == null && !float.IsNegativeInfinity(under))
            {
                // Ground lower than the bottom gives a negative ledge, so the piece steps down
                // onto it as well as up.
                float ledge = under - b.min.y;
                if (ledge > StepUp)
                {
                    blame = "a step " + ledge.ToString("0.0", CultureInfo.InvariantCulture) + " m high";
                }
                else
                {
                    // For example, a bottom at y 10 and ground at 10.5 give a 0.5 m step up,
                    // within the 0.8 m allowed.
                    move.y = ledge;
                }
            }
            // When held back, Stretched keeps the whole overrun so other code can see the rope is
            // taut.
            if (blame != null)
            {
                Stretched = over;
                if (m_stuckSince < 0f)
                {
                    m_stuckSince = Time.time;
                }
                // A hold shorter than 0.5 s isn't logged.
                if (Time.time - m_stuckSince > 0.5f)
                {
                    if (m_logs++ < 6)
                    {
                        Drags.Log(Utils.GetPrefabName(gameObject) + " is held back by " + blame + " ("
                            + over.ToString("0.0", CultureInfo.InvariantCulture) + " m past the rope).");
                    }
                }
                if (Time.time - m_stuckSince > 0.5f)
                {
                    // Setting the start 2.5 s ahead means the next log comes 3 s later while it is
                    // still held back.
                    m_stuckSince = Time.time + 2.5f; // measured again, not flooded, while it holds
                }
                return;
            }
            m_stuckSince = -1f;
            // For example, 1 m past the rope with a 0.16 m step leaves Stretched at 0.84.
            Stretched = Mathf.Max(0f, over - step);
            transform.position += move;
            // Written directly, unthrottled, each step it moves.
            m_nview.GetZDO().SetPosition(transform.position);
            if (!m_moved)
            {
                if (m_logs++ < 6)
                {
                    Drags.Log(Utils.GetPrefabName(gameObject) + " slides after you ("
                        + b.size.ToString("0.0") + " m, run by this game).");
                }
            }
            m_moved = true;
            if (Time.time >= m_nextWearReset)
            {
                m_nextWearReset = Time.time + 1f;
                ResetWear();
            }
        }

        /// <summary>The thing's box turned by its rotation, the way it stands.</summary>
        private Bounds SolidBounds()
        {
            // The cached local box turned into the world; the low point and the middle of the base
            // are discarded.
            return WorldBox(out _, out _);
        }

        /// <summary>
        /// True for colliders on this object or its children, including the drag box MakeLoose
        /// adds.
        /// </summary>
        private bool Own(Collider c)
        {
            return c != null && c.transform.IsChildOf(transform);
        }

        /// <summary>
        /// What, if anything, is in the way of moving <paramref name="b"/> a
        /// <paramref name="step"/> along <paramref name="dir"/>, named so the log says
        /// what. Its own colliders, ignorable ones, bodies with physics and other
        /// dragged things are left out.
        /// </summary>
        private string Blocked(Bounds b, Vector3 dir, float step)
        {
            // The upper part of the box, so the ground it sits on isn't read as a wall.
            Vector3 half = new Vector3(Mathf.Max(0.05f, b.extents.x * 0.9f),
                Mathf.Max(0.05f, (b.size.y - StepUp) * 0.5f - 0.02f),
                Mathf.Max(0.05f, b.extents.z * 0.9f));
            // The cast box covers the part of the piece above StepUp, so ledges it can climb
            // aren't read as walls. For a 3 m tall box, half.y is (3 − 0.8) × 0.5 − 0.02 = 1.08,
            // and it sits 0.02 m under the top, so its bottom is 0.82 m above the piece's bottom.
            if (b.size.y <= StepUp + 0.1f)
            {
                half.y = 0.05f;
            }
            // A piece no taller than 0.9 m gets a 0.1 m slab just under its top instead.
            Vector3 center = new Vector3(b.center.x, b.max.y - half.y - 0.02f, b.center.z);
            if (b.size.y <= StepUp + 0.1f)
            {
                center.y = b.max.y - 0.06f;
            }
            // Cast with world axes (identity rotation) against the world-aligned box, 2 cm further
            // than the step. Hits beyond the 24 slots of s_hits aren't seen.
            int n = Physics.BoxCastNonAlloc(center, half, dir, s_hits, Quaternion.identity,
                step + 0.02f, s_blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_hits[i];
                Collider c = h.collider;
                if (c == null || Own(c) || Ropes.Ignorable(c))
                {
                    continue;
                }
                // Unity reports a cast that starts inside a collider with distance 0 and point
                // zero.
                if (h.distance <= 0f && h.point == Vector3.zero)
                {
                    continue; // a box that started inside something: not a wall ahead to name
                }
                // A non-kinematic body would be pushed aside rather than stop the piece.
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)
                {
                    continue; // something with physics in it, not a wall
                }
                if (c.GetComponentInParent<DraggedThing>() != null)
                {
                    continue; // another thing of ours being moved, not a wall
                }
                // Names the first blocking hit found, which for a non-alloc cast isn't necessarily
                // the nearest.
                return "something in the way (" + Utils.GetPrefabName(c.transform.root.gameObject) + ")";
            }
            return null;
        }

        /// <summary>
        /// The height the box is set onto: the highest ground under its centre and four
        /// points towards its corners, after the move.
        /// </summary>
        private float GroundUnder(Bounds b, Vector3 move)
        {
            // Stays negative infinity when no ray hits anything that counts.
            float highest = float.NegativeInfinity;
            // The four corner rays sit at 0.8 of the half-width and half-depth.
            float sx = b.extents.x * StepUp;
            float sz = b.extents.z * StepUp;
            for (int i = 0; i < 5; i++)
            {
                // i = 0 is the centre; i = 1 to 4 give (+x,+z), (−x,+z), (+x,−z) and (−x,−z).
                float a = i == 0 ? 0f : (i & 1) == 1 ? sx : -sx;
                float z = i == 0 ? 0f : i < 3 ? sz : -sz;
                // Each ray starts 0.85 m above the current bottom at the moved position and
                // reaches 40.8 m down, so ground more than 0.85 m higher isn't seen from inside
                // it.
                int n = Physics.RaycastNonAlloc(
                    new Vector3(b.center.x + move.x + a,
                        b.min.y + StepUp + 0.05f, b.center.z + move.z + z),
                    Vector3.down, s_hits, 40.8f,
                    s_groundMask, QueryTriggerInteraction.Ignore);
                // The highest hit that counts under this ray; the highest of all five rays is what
                // the box is set onto.
                float mine = float.NegativeInfinity;
                for (int k = 0; k < n; k++)
                {
                    Collider c = s_hits[k].collider;
                    if (c == null || Own(c) || Ropes.Ignorable(c))
                    {
                        continue;
                    }
                    if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)
                    {
                        continue;
                    }
                    if (c.GetComponentInParent<DraggedThing>() != null)
                    {
                        continue;
                    }
                    mine = Math.Max(mine, s_hits[k].point.y);
                }
                highest = Math.Max(highest, mine);
            }
            return highest;
        }

        /// <summary>
        /// Set whenever the piece is moved or a position is sent; Settle clears it and resets wear
        /// once.
        /// </summary>
        private bool m_moved;

        /// <summary>
        /// Moves and turns the piece towards this machine's copy of its ZDO, which the
        /// owner's game writes; far off, or nearly there after a let-go, it jumps there.
        /// </summary>
        /// <returns>True once it has arrived.</returns>
        private bool FollowPiece(float dt, bool letGo)
        {
            // Works on this machine's copy of the network data, so it only catches up as fast as
            // the owner's updates arrive.
            ZDO zdo = m_nview.GetZDO();
            Vector3 target = zdo.GetPosition();
            Vector3 at = transform.position;
            Quaternion goal = zdo.GetRotation();
            Quaternion now = transform.rotation;
            float move = Vector3.Distance(target, at);
            float twist = Quaternion.Angle(goal, now);
            // Arrived within 2 mm and 0.2 degrees.
            if (move < 0.002f && twist < 0.2f)
            {
                Settle();
                return true;
            }
            // Jumps when over 6 m off, or after a let-go when within 5 cm; otherwise it moves at
            // max(2, 6 × distance) m/s. For example, 1 m away at a 0.02 s step moves 0.12 m.
            transform.position = move > 6f || (letGo && move < 0.05f)
                ? target
                : Vector3.MoveTowards(at, target, Mathf.Max(2f, move * 6f) * dt);
            transform.rotation = twist > PieceDensity || (letGo && twist < 1f)
                ? goal
                : Quaternion.RotateTowards(now, goal, Mathf.Max(90f, twist * 6f) * dt);
            m_moved = true;
            // Wear is reset at most once a second while it follows.
            if (Time.time >= m_nextWearReset)
            {
                m_nextWearReset = Time.time + 1f;
                ResetWear();
            }
            return false;
        }

        /// <summary>A moved piece settles again.</summary>
        private void Settle()
        {
            // Resets wear only after a move, so a slack rope doesn't reset it every step.
            if (!m_moved)
            {
                return;
            }
            m_moved = false;
            ResetWear();
        }

        /// <summary>
        /// Private members of WearNTear, found by name once and cached for all instances; a member
        /// not found leaves null and is skipped by `?.`.
        /// </summary>
        private static FieldInfo s_wearColliders;
        private static MethodInfo s_clearSupport;

        /// <summary>
        /// Clears the piece's cached colliders and support in its wear-and-tear, so they
        /// are worked out again where it now stands.
        /// </summary>
        private void ResetWear()
        {
            if (m_wear == null)
            {
                return;
            }
            if (s_wearColliders == null)
            {
                s_wearColliders = AccessTools.Field(typeof(WearNTear), "m_colliders");
            }
            if (s_clearSupport == null)
            {
                s_clearSupport = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
            }
            try
            {
                // Nulling the collider cache and clearing cached support lets the piece's support
                // be worked out again where it now stands; any failure is ignored.
                s_wearColliders?.SetValue(m_wear, null);
                s_clearSupport?.Invoke(m_wear, null);
            }
            catch
            {
                // Not worth a log on every move.
            }
        }

        private void LateUpdate()
        {
            // The rope is hidden, not destroyed, while inactive, without a dragger or with
            // ShowRope off; a missing setting counts as shown.
            if (!Active || m_dragger == null || (Leashes.ShowRope != null && !Leashes.ShowRope.Value))
            {
                if (m_line != null)
                {
                    m_line.enabled = false;
                }
                return;
            }
            if (m_line == null)
            {
                // Made on first draw, then reused.
                m_line = RopeLook.MakeLine(transform);
            }
            m_line.enabled = true;
            Vector3 from = Drags.HandOf(m_dragger);
            Vector3 to = AttachPoint;
            float length = Drags.RopeLength;
            float direct = Vector3.Distance(from, to);
            // The sag is half the missing side of a right triangle with the rope length as its
            // long side. For example, a 5 m rope 3 m apart sags sqrt(25 − 9) × 0.5 = 2 m; a taut
            // rope doesn't sag.
            float sag = direct < length ? Mathf.Sqrt(Mathf.Max(0f, length * length - direct * direct)) * 0.5f : 0f;
            int n = m_points.Length;
            for (int i = 0; i < n; i++)
            {
                // 4f(1 − f) is 0 at both ends and 1 at the middle, so the 12 points form a
                // parabola that dips by the full sag halfway along.
                float f = i / (float)(n - 1);
                m_points[i] = Vector3.Lerp(from, to, f) + Vector3.down * (sag * 4f * f * (1f - f));
            }
            m_line.positionCount = n;
            m_line.SetPositions(m_points);
        }

        private readonly Vector3[] m_points = new Vector3[12];
        /// <summary>
        /// Negative means not held back; DragPiece sets it to the time a hold began, or later to
        /// put off the next log.
        /// </summary>
        private float m_stuckSince = -1f;
        private readonly List<Collider> m_offColliders = new List<Collider>();
        /// <summary>
        /// -1 until Release stamps it; Settled and the follow timeout measure from it.
        /// </summary>
        private float m_releasedAt = -1f;
        private float m_slowSince = -1f;
        private float m_matchedSince = -1f;

        /// <summary>Lets go of the thing.</summary>
        internal void Release(string why)
        {
            // A second Release does nothing, so the first reason is the one logged.
            if (!Active)
            {
                return;
            }
            Active = false;
            Stretched = 0f;
            m_releasedAt = Time.time;
            m_slowSince = -1f;
            // The joint is removed before a loose piece settles, so it falls free under its own
            // body.
            DropJoint();
            if (m_line != null)
            {
                Destroy(m_line.gameObject);
                m_line = null;
            }
            // The item can be picked up or removed again as soon as it is let go.
            RestoreItem();
            Drags.Log(Utils.GetPrefabName(gameObject) + " let go: " + why
                + (m_looseBody != null ? " (it settles, then it's a building piece again)" : "") + ".");
            // A non-piece is done at once; a loose piece on the owner stays until FixedUpdate sees
            // it settled; on a non-owner it stays to follow the data.
            if (Kind != Drags.KindPiece)
            {
                Destroy(this);
            }
            else if (Runs && m_looseBody == null)
            {
                SyncOut(true); // nothing will hold it still now: where it is is its place
                // A slid piece was never loose, so it is still now: its wear is reset and the
                // component goes at once.
                ResetWear();
                LogRest("let go where it slid to");
                Destroy(this);
            }
        }

        /// <summary>
        /// Shared by all instances: at most 20 rest lines per session.
        /// </summary>
        private static int s_restLogs;

        /// <summary>
        /// Logs where the piece came to rest: what it rests on, how far over (positive)
        /// or down into (negative) it it is, and how far it leans. Capped at a few lines.
        /// </summary>
        private void LogRest(string how)
        {
            // Counted only after a successful measure, so a failed one doesn't use up the cap.
            if (s_restLogs >= 20)
            {
                return;
            }
            try
            {
                Masks();
                // Measured from the lowest point of the turned box and the middle of its base.
                WorldBox(out float low, out Vector3 under);
                // The ray starts 0.5 m above the lowest point and reaches 3.5 m down, so ground up
                // to 3 m below is found.
                int n = Physics.RaycastNonAlloc(new Vector3(under.x, low + 0.5f, under.z),
                    Vector3.down, s_hits, 3.5f, s_groundMask, QueryTriggerInteraction.Ignore);
                float highest = float.NegativeInfinity;
                string named = null;
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_hits[i].collider;
                    if (c == null || Own(c) || Ropes.Ignorable(c))
                    {
                        continue;
                    }
                    if (s_hits[i].point.y > highest)
                    {
                        highest = s_hits[i].point.y;
                        named = Utils.GetPrefabName(c.transform.root.gameObject);
                    }
                }
                s_restLogs++;
                // Positive means a gap under it, negative means sunk in; within 5 cm either way it
                // is logged as touching. With nothing hit, highest stays negative infinity and the
                // "nothing under it" text is used.
                float over = low - highest;
                PackBeastsPlugin.Log.LogInfo("Dragging: " + Utils.GetPrefabName(gameObject) + " came to rest (" + how + "): "
                    + (named == null
                        ? "nothing under it within 3 m (its lowest point at y " + F2(low) + ")"
                        : "its lowest point (y " + F2(low) + ") is "
                          + (over >= 0f ? F2(over) + " m over" : F2(-over) + " m into")
                          + " what's under it (" + named + ", top at y " + F2(highest) + "): "
                          + (Mathf.Abs(over) <= 0.05f ? "it touches"
                             : over > 0f ? "it hangs over it" : "it's sunk in"))
                    + ", leaning " + Vector3.Angle(transform.up, Vector3.up).ToString("0", CultureInfo.InvariantCulture)
                    + " degrees.");
            }
            catch (Exception e)
            {
                if (m_logs++ < 3)
                {
                    PackBeastsPlugin.Log.LogWarning("Dragging: where " + Utils.GetPrefabName(gameObject)
                        + " came to rest couldn't be worked out: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Puts back the saved flags once; the m_itemHeld test makes a second call do nothing.
        /// </summary>
        private void RestoreItem()
        {
            if (m_item == null || !m_itemHeld)
            {
                return;
            }
            m_item.m_autoPickup = m_pickupWas;
            m_item.m_autoDestroy = m_destroyWas;
            m_itemHeld = false;
        }

        /// <summary>
        /// Cleans up however the component goes: a loose piece is made still, and the joint, the
        /// rope line and the item flags are put back or removed.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            // Each step is wrapped on its own, so one failing doesn't stop the rest.
            try { MakeStill(); } catch { }
            try { Unsteady(); } catch { }
            if (m_joint != null)
            {
                Destroy(m_joint);
            }
            if (m_line != null)
            {
                Destroy(m_line.gameObject);
            }
            RestoreItem();
        }
    }
}
