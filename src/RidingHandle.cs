/*
 * Fits a ridable saddle onto a tamed creature and keeps the rider's seat, the visible stirrup and
 * its hand bar in place every frame. Setup builds a hidden handle holding a `Sadle`, a seat attach
 * point and a trigger box, and hooks them into the creature's `Tameable`. `Apply` then finds the
 * seat spot, which a back seat may replace, and sets up the bone parenting, the touch box, the
 * offsets and the reach. Each `LateUpdate` places the attach point in one of three ways (head,
 * back, or eased), smooths the stirrup's turning and poses the bar between the rider's hands. That
 * posing is repeated once per frame before cameras cull. The static `All` and `Riders` sets let
 * `RebuildAll` and that pre-draw pass reach every handle; a rebuild asked for while someone rides
 * waits until the saddle is free.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PackBeasts
{
    // The handle that lets you ride a tamed creature: a saddle made in code and sat on the creature's seat bone, ridden through the creature's own `Tameable`
    // and the player's doodad controller, the same way a lox saddle is ridden.
    public class RidingHandle : MonoBehaviour
    {
        /// <summary>
        /// The GameObject name `Setup` gives the handle.
        /// </summary>
        internal const string Name = "sylero_riding_handle";

        // The seat's height above the point on the body it is measured from.
        private const float Gap = 0.17f;

        /// <summary>
        /// Reset to null by `Apply`; `BakeHeight` does nothing unless it is set.
        /// </summary>
        private string m_backMoved;          // how the seat was moved behind the neck, or null when it wasn't
        private bool m_wasMine;              // the local player was riding this last frame
        private bool m_baked;                // the back's height has been read off the baked mesh
        /// <summary>
        /// Static, so a failing back-seat watch is logged only once across all handles.
        /// </summary>
        private static bool s_backWatchFailed;
        private Vector3 m_cam;               // the steadied seat the camera follows
        /// <summary>
        /// The velocity `HeadSeat.CameraStep` carries between frames; zeroed whenever the eased
        /// camera seat starts over.
        /// </summary>
        private Vector3 m_camVel;
        /// <summary>
        /// True only while m_cam holds an eased value. It goes false when the local player isn't
        /// riding, when the steady setting is 0 or less, or after a failure.
        /// </summary>
        private bool m_camHave;
        /// <summary>
        /// These two statics make the camera and watch failures log once for all handles.
        /// </summary>
        private static bool s_camFailed;
        private static bool s_watchFailed;

        private Tameable m_tame;           // the creature this belongs to
        private Sadle m_sadle;             // the handle's own saddle, the rider's seat
        private Transform m_root;          // the creature's root
        private Transform m_attach;        // the rider's attach point
        private GameObject m_grip;         // the visible stirrup
        private GameObject m_touch;        // the trigger box you aim at to get on
        private BoxCollider m_box;         // that trigger box's collider
        private Quaternion m_gripLocal;    // the stirrup's local rotation under its parent
        private Quaternion m_gripSmooth;   // the stirrup's smoothed rotation relative to the creature's root; see `Steady`
        private bool m_gripSteady;         // the stirrup's rotation is smoothed; see `Steady`
        private Vector3 m_offset;          // the seat's offset from the handle for the rider's pose
        private Transform m_parts;          // the stirrup's visual parts
        private Transform m_bar;            // the bar between the hands
        private Transform m_barGrip;        // the grip over the bar
        private Transform m_capL;           // the bar's end caps
        private Transform m_capR;
        private Transform m_strapL;         // the straps from the base to the bar's ends
        private Transform m_strapR;
        private Vector3 m_barPos;            // the parts' rest pose
        private Vector3 m_barGripScale;
        private Vector3 m_capLPos, m_capRPos;
        private Vector3 m_strapLPos, m_strapRPos;
        private Vector3 m_strapScale;
        private Quaternion m_barRot, m_strapRot;
        private float m_strapRest;           // a strap's length at rest
        private bool m_held;                 // the bar and its straps are posed between two hands
        private Player m_rider;              // the rider found near the seat
        private float m_riderAt;             //   (looked for again after this time; see `Rider`)
        private string m_prefab;             // the creature's prefab name
        private bool m_dirty;                // a rebuild was asked for while someone was riding; done once nobody is (`LateUpdate`)

        private HandleSpots.Spot m_spot;     // where the seat and the grip are on the creature
        private static int s_added;              // `All` is swept of destroyed handles every so many additions
        private static Sadle s_template;         // the lox's saddle (see `Template`)
        internal const float ReachAbove = 3f;    // the reach for getting on is at least the seat's height above the feet plus this. See `SetReach`.

        private static bool s_baseReachTold;     // the base reach has been logged
        /// <summary>
        /// These are time constants in 1 - exp(-dt / lag). At dt 0.02, sideways eases 1 -
        /// exp(-0.033) ≈ 3.3% of the gap per frame, and fore and aft 1 - exp(-0.25) ≈ 22%.
        /// </summary>
        private const float SwaySide   = 0.6f;   // how slowly the seat follows sideways
        private const float SwayUp     = 0.12f;  // ...up and down
        private const float SwayAlong  = 0.08f;  // ...and fore and aft
        private const float WobbleTurn = 0.12f;  // how slowly the seat follows a small turn
        private const float RealTurn = 0.03f;    // ...and a large one
        /// <summary>
        /// The lag blends linearly up to this angle. A 7.5° turn gives Lerp(0.12, 0.03, 0.5) =
        /// 0.075 s, and 15° or more gives 0.03 s.
        /// </summary>
        private const float RealTurnAngle = 15f; // the angle at which a turn counts as large
        private Vector3 m_seatSmooth;            // the seat as last placed
        private Quaternion m_turnSmooth;         // the rotation the seat was last placed under
        private bool m_seatHave;                 // there is a seat to ease from
        private static bool s_hooked;            // `BeforeDrawing` is hooked

        /// <summary>
        /// `HoldBy` gives up and the bar stays at rest when either limit is exceeded.
        /// </summary>
        const float MostSpan = 0.9f;             // farthest a rider's hands may be apart to hold the bar
        const float MostReach = 1f;              // farthest the hands' middle may be from the stirrup

        /// <summary>
        /// Overwritten in `Setup` with the lox saddle's reach, or 6 without it, before `SetReach`
        /// raises `m_maxUseRange` above it.
        /// </summary>
        private float m_baseReach = 6f;
        /// <summary>
        /// The frame `Place` last ran, so `PlaceThisFrame` places at most once per frame.
        /// </summary>
        private int m_placedFrame = -1;

        /// <summary>
        /// Prefabs whose baked-height result was logged, capped at 64.
        /// </summary>
        private static readonly HashSet<string> s_bakeTold = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every handle made by `Setup`. Destroyed ones are pruned by `OnDestroy`, `RebuildAll` and
        /// the periodic sweep.
        /// </summary>
        private static readonly List<RidingHandle> All = new List<RidingHandle>();
        /// <summary>
        /// Prefabs whose raised reach was logged, capped at 100.
        /// </summary>
        private static readonly HashSet<string> s_reachTold = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys "prefab/where[/whole]" already logged by `Apply`, so each combination logs once.
        /// </summary>
        private static readonly HashSet<string> s_told = new HashSet<string>();
        /// <summary>
        /// Handles whose bar is currently posed; `BeforeDrawing` walks these.
        /// </summary>
        private static readonly HashSet<RidingHandle> Riders = new HashSet<RidingHandle>();
        /// <summary>
        /// The frame `BeforeDrawing` last ran, so several cameras culling in one frame cause one
        /// pass.
        /// </summary>
        private static int s_heldFrame = -1;

        /// <summary>
        /// Picks `PlaceBack` in `Place` (after the head check fails) and gates `BakeHeight`.
        /// </summary>
        private bool SteadyBack() { return BackSeat.On && m_spot != null && BackSeat.Kind(m_spot.Kind); }

        // Rests the seat on the spine.
        private void PlaceBack(Vector3 local, Quaternion body, Quaternion rot, Vector3 off, float dt)
        {
            // Recording the unsmoothed seat lets the eased path in `Place` start from here if the
            // back mode is later turned off, instead of easing from a stale spot.
            m_seatSmooth = local;
            m_seatHave = true;

            // The attach point's world position, from the handle's position, the smoothed turn and
            // the rider offset.
            Vector3 hold = BackSeat.OnSpot(transform.position, rot, off);
            SteadyCamera(local, body, dt);
            if (RiddenByMe())
            {
                // Passes the held seat with the offset taken back out, relative to the root and
                // unrotated by the body, so it can be compared with `local` in the same frame.
                try { BackSeat.Watch(this, m_root, m_prefab, m_spot, local, Quaternion.Inverse(body) * (hold - rot * off - m_root.position), m_camHave, m_cam); }
                catch (Exception ex) { if (!s_backWatchFailed) { s_backWatchFailed = true; PackBeastsPlugin.Log.LogDebug("Seat watch (back) failed: " + ex.Message); } }
            }
            // Set last, after the camera and watch have read this frame's seat; the rotation is
            // the smoothed turn, not the body's.
            m_attach.SetPositionAndRotation(hold, rot);
        }

        // Once, for a seat moved behind the neck: reads the top of the back off the creature's baked mesh and moves the seat (and the grip) there.
        private string BakeHeight()
        {
            // Returns null when already measured since the last `Apply`, or when the seat wasn't
            // moved behind the neck or the back mode is off.
            if (m_baked || m_spot == null || m_spot.SeatBone == null || string.IsNullOrEmpty(m_backMoved) || !SteadyBack())
                return null;
            // Set before measuring, so a failure or a missing mesh isn't retried on every mount;
            // `Apply` clears it.
            m_baked = true;
            try
            {
                Transform bone = m_spot.SeatBone;
                Vector3 neckBase = bone.TransformPoint(m_spot.NeckBase);
                Vector3 neckUp = bone.TransformDirection(m_spot.NeckUp);
                List<Vector3> points = BackSeat.Baked(m_root, out string why);
                // `near` is how many points lie close to the line out from the neck. A NaN top
                // means no usable point was found.
                float top = BackSeat.TopAlong(points, neckBase, neckUp, out int near);
                string info;
                if (points.Count > 0 && !float.IsNaN(top))
                {
                    // The measured top may be cut back when it sits too far above the guess
                    // `NeckOut`; `capped` reports that.
                    float height = BackSeat.Capped(top, m_spot.NeckOut, out bool capped);
                    Vector3 before = transform.position;
                    // The seat lies on the neck's up line, `height` out from the neck base.
                    Vector3 seat = neckBase + neckUp.normalized * height;
                    // Both copies are updated because `TouchBox`, `MovedSeat` and the offsets read
                    // `SeatRoot` while the handle is placed with `SeatLocal`.
                    m_spot.SeatLocal = bone.InverseTransformPoint(seat);
                    m_spot.SeatRoot = m_root.InverseTransformPoint(seat);
                    // The world-space move is measured around this step and handed to `MovedSeat`,
                    // so the grip and other points shift by the same amount.
                    transform.localPosition = m_spot.SeatLocal;
                    MovedSeat(transform.position - before);
                    info = string.Format(CultureInfo.InvariantCulture,
                        "height from its baked mesh: the top of its back is {0:0.00} m out from the spine ({1:0}th percentile of {2} of its {3} points within {4:0.0} m of the line out from it){5}, not the guess {6:0.00} m ({7}); the grip moved with it",
                        height, 80f, near, points.Count, BackSeat.BakeWide,
                        capped ? string.Format(CultureInfo.InvariantCulture, " (CAPPED: measured {0:0.00} m, more than {1:0.0} m above the guess)", top, BackSeat.BakeAboveGuess) : "",
                        m_spot.NeckOut, m_spot.NeckHow);
                }
                else
                {
                    info = string.Format(CultureInfo.InvariantCulture, "baked mesh unavailable ({0}), using the guess {1:0.00} m out from the spine ({2})",
                        points.Count == 0 ? why : "no point of its " + points.Count + " within " + BackSeat.BakeWide.ToString("0.0", CultureInfo.InvariantCulture) + " m of the line out from the spine",
                        m_spot.NeckOut, m_spot.NeckHow);
                }
                // Logged once per prefab, for at most 64 prefabs.
                if (s_bakeTold.Count < 64 && s_bakeTold.Add(m_prefab))
                    PackBeastsPlugin.Log.LogInfo("Seat: on the " + m_prefab + ", " + info + ".");
                return info;
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("Seat: measuring the back from the baked mesh failed: " + ex.Message);
                // m_baked stays true here, so the guess remains in use until the next `Apply`.
                return "baked mesh unavailable (" + ex.GetType().Name + "), using the guess";
            }
        }

        // Carries the grip, the dismount and drop points, the touch box and the reach along with a moved seat.
        private void MovedSeat(Vector3 delta)
        {
            // A spot without its own grip bone keeps the grip on the seat bone.
            Transform gripBone = m_spot.GripBone != null ? m_spot.GripBone : m_spot.SeatBone;
            if (gripBone != null)
                m_spot.GripLocal = gripBone.InverseTransformPoint(gripBone.TransformPoint(m_spot.GripLocal) + delta);
            if (m_grip != null)
                m_grip.transform.position += delta;
            // The seat height above the root, with the pose offset included.
            float seatUp = m_spot.SeatRoot.y + m_offset.y;
            // Dismount goes to the side by half the back's width plus 0.5 m. The height is 0.2 for
            // seats under 1.5 m; otherwise it is 1 - seatUp, so a seat at 2.4 m gets -1.4.
            m_sadle.m_detachOffset = new Vector3(-(m_spot.HalfWidth + 0.5f), seatUp < 1.5f ? 0.2f : 1f - seatUp, 0f);
            // The dropped saddle appears 0.3 m above the seat's height.
            m_tame.m_dropSaddleOffset = new Vector3(0f, m_spot.SeatRoot.y + 0.3f, 0f);
            TouchBox(HeadSeat.TouchSpot(m_prefab, m_root, RidingHandles.SpotFor(m_prefab), m_spot));
            // The seat's height changed, so the reach is worked out again.
            SetReach();
        }

        // When the local player gets on: measures the back and logs where the seat is.
        private void NoteRider()
        {
            // Compared with the last frame so the get-on work runs once each time the local player
            // mounts.
            bool mine = RiddenByMe();
            if (mine && !m_wasMine)
            {
                try
                {
                    // Only the first mount after `Apply` measures; later mounts get null back.
                    string info = BakeHeight();
                    // The attach point's height above the creature's root, or 0 if there is no
                    // attach point.
                    float up = m_attach != null ? m_attach.position.y - m_root.position.y : 0f;
                    BackSeat.TellOn(m_prefab, RidingHandles.SpotFor(m_prefab), m_spot, up, m_backMoved, SteadyBack(), info);
                }
                catch (Exception ex)
                {
                    PackBeastsPlugin.Log.LogDebug("Seat: the get-on line failed: " + ex.Message);
                }
            }
            m_wasMine = mine;
        }

        /// <summary>
        /// Head mode is checked before the back mode in `Place`, so it wins when both apply.
        /// </summary>
        private bool SteadySeat()
        {
            return HeadSeat.Steady != null && HeadSeat.Steady.Value && m_spot != null && HeadSeat.SteadyKind(m_spot.Kind);
        }

        private bool RiddenByMe()
        {
            Player player = Player.m_localPlayer;
            // Compared as object references against this handle's own saddle.
            return player != null && m_sadle != null && (object)player.GetDoodadController() == m_sadle;
        }

        private void SteadyCamera(Vector3 local, Quaternion body, float dt)
        {
            try
            {
                // Remote riders, missing settings or an unready camera turn the eased camera off.
                if (!RiddenByMe() || HeadSeat.SteadyCamera == null || !HeadCamera.Ready)
                {
                    m_camHave = false;
                    return;
                }
                float steady = HeadSeat.SteadyCamera.Value;
                // On a fresh start, or with the setting at 0 or less, the camera snaps to the
                // seat. It stays off when the setting is 0, so no offset is applied.
                if (!m_camHave || steady <= 0f)
                {
                    m_cam = local;
                    m_camVel = Vector3.zero;
                    m_camHave = steady > 0f;
                }
                else
                {
                    // Eases the camera seat toward the real one, carrying m_camVel between frames.
                    m_cam = HeadSeat.CameraStep(m_cam, ref m_camVel, local, dt, steady);
                }
                // The camera gets the lag between the eased and the real seat, turned into world
                // space by the body's rotation.
                if (m_camHave)
                    HeadCamera.Set(body * (m_cam - local));
            }
            catch (Exception ex)
            {
                // A failure drops the eased state, so the next successful call starts over with a
                // snap.
                m_camHave = false;
                if (!s_camFailed)
                {
                    s_camFailed = true;
                    PackBeastsPlugin.Log.LogWarning("Steady camera on a head failed (reported once): " + ex.Message);
                }
            }
        }

        private void WatchSeat(bool steady, Vector3 bone, Vector3 seat)
        {
            try
            {
                if (!RiddenByMe())
                    return;
                HeadSeat.Drawing(this);
                // The eased camera is reported only in steady mode and only while it holds a
                // value.
                HeadSeat.Watch(this, m_root, m_prefab, m_spot, steady, bone, seat, steady && m_camHave, m_cam);
            }
            catch (Exception ex)
            {
                if (!s_watchFailed)
                {
                    s_watchFailed = true;
                    PackBeastsPlugin.Log.LogDebug("Seat watch failed: " + ex.Message);
                }
            }
        }

        // The distance between the local rider and the seat as drawn.
        internal bool DrawnGap(out float gap)
        {
            // `gap` stays 0 whenever this returns false.
            gap = 0f;
            Player player = Player.m_localPlayer;
            if (!RiddenByMe() || m_attach == null || m_spot == null)
                return false;
            // The same offset `Place` builds, including the configured seat up and forward nudges.
            Vector3 off = m_offset + new Vector3(0f, RidingHandles.SeatUp.Value, RidingHandles.SeatForward.Value);
            // Measured from the handle's own position and the attach rotation, not from the eased
            // seat, so easing lag shows up in the gap.
            gap = Vector3.Distance(player.transform.position, transform.position + m_attach.rotation * off);
            return true;
        }

        internal HandleSpots.Spot Spot { get { return m_spot; } }

        /// <summary>
        /// Builds the handle, seat and touch objects once per creature; they stay unplaced until
        /// `Apply` runs, which `LateUpdate` does while m_spot is null.
        /// </summary>
        internal static void Setup(Tameable tame)
        {
            Sadle template = Template();
            GameObject handle = new GameObject(Name);
            // Kept inactive while its fields are filled in, so `OnEnable` and `LateUpdate` can't
            // run on a half-made handle.
            handle.SetActive(false);
            // The layer is only set when it exists.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer >= 0)
                handle.layer = layer;
            handle.transform.SetParent(tame.transform, false);
            RidingHandle rh = handle.AddComponent<RidingHandle>();
            rh.m_tame = tame;
            rh.m_root = tame.transform;
            rh.m_prefab = Utils.GetPrefabName(tame.gameObject);

            // The attach point sits under the root, not the bone, because `Place` sets its world
            // pose itself each frame.
            GameObject seat = new GameObject("sylero_riding_handle_seat");
            seat.transform.SetParent(tame.transform, false);
            rh.m_attach = seat.transform;

            Sadle sadle = handle.AddComponent<Sadle>();
            rh.m_sadle = sadle;
            sadle.m_hoverText = RidingHandles.ItemDrop != null ? RidingHandles.ItemDrop.m_itemData.m_shared.m_name : "Riding handle";
            sadle.m_attachPoint = seat.transform;
            // A placeholder; `Apply` and `MovedSeat` replace it once the seat's width and height
            // are known.
            sadle.m_detachOffset = new Vector3(0f, 0.3f, 0f);
            // The reach, stamina and effects are copied from the lox saddle, with fixed defaults
            // when it isn't found.
            sadle.m_maxUseRange = template != null ? template.m_maxUseRange : 6f;
            // Recorded before `SetReach` raises the saddle's reach, so the raise is always
            // measured from this base.
            rh.m_baseReach = sadle.m_maxUseRange;
            sadle.m_maxStamina = template != null ? template.m_maxStamina : 240f;
            sadle.m_runStaminaDrain = template != null ? template.m_runStaminaDrain : 1f;
            sadle.m_swimStaminaDrain = template != null ? template.m_swimStaminaDrain : 5f;
            sadle.m_staminaRegen = template != null ? template.m_staminaRegen : 0.2f;
            sadle.m_staminaRegenHungry = template != null ? template.m_staminaRegenHungry : 0.1f;
            sadle.m_drownEffects = template != null && template.m_drownEffects != null ? template.m_drownEffects : new EffectList();
            sadle.m_mountIcon = template != null ? template.m_mountIcon : null;
            sadle.m_hoverOffset = 0f;

            // A separate inactive object under the root; `TouchBox` activates it once it is sized,
            // and `HandleTouch` points it at the saddle.
            GameObject touch = new GameObject("sylero_riding_handle_touch");
            touch.SetActive(false);
            if (layer >= 0)
                touch.layer = layer;
            touch.transform.SetParent(tame.transform, false);
            rh.m_box = touch.AddComponent<BoxCollider>();
            rh.m_box.isTrigger = true;
            touch.AddComponent<HandleTouch>().Saddle = sadle;
            rh.m_touch = touch;

            // The creature now treats this saddle and the riding-handle item as its saddle, which
            // is dropped on death.
            tame.m_saddle = sadle;
            tame.m_saddleItem = RidingHandles.ItemDrop;
            tame.m_dropSaddleOnDeath = true;
            // An unset or negative drop velocity becomes 5.
            if (tame.m_dropItemVel <= 0f)
                tame.m_dropItemVel = 5f;

            All.Add(rh);
            // Every 64th creation (64, 128, ...) sweeps destroyed handles out of `All`.
            if (++s_added % 64 == 0)
                All.RemoveAll(h => h == null);
        }

        // The lox's saddle, read once from its prefab.
        private static Sadle Template()
        {
            // Only a found saddle is cached; while the lox or its saddle is missing, every call
            // looks again.
            if (s_template != null)
                return s_template;
            GameObject lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            s_template = lox != null ? lox.GetComponentInChildren<Sadle>(true) : null;
            return s_template;
        }

        internal static void RebuildAll()
        {
            // Destroyed handles are pruned first, then a copy is walked so the list may change
            // during the loop.
            All.RemoveAll(h => h == null);
            foreach (RidingHandle rh in All.ToList())
            {
                try
                {
                    // Handles never applied are skipped; their own `LateUpdate` applies them.
                    if (rh == null || rh.m_spot == null)
                        continue;
                    // A ridden handle isn't moved under its rider; `LateUpdate` rebuilds it once
                    // the saddle is free.
                    if (rh.m_sadle != null && rh.m_sadle.HaveValidUser())
                    {
                        rh.m_dirty = true;
                        continue;
                    }
                    rh.Apply();
                }
                catch (Exception ex)
                {
                    PackBeastsPlugin.Log.LogDebug("Riding handle rebuild failed: " + ex.Message);
                }
            }
        }

        internal void Apply()
        {
            // Clears the deferred flag and destroys the grip at once, because `ShowGrip` only
            // builds when m_grip is null.
            m_dirty = false;
            if (m_grip != null)
                DestroyImmediate(m_grip);
            m_grip = null;

            HandleSpot where = RidingHandles.SpotFor(m_prefab);
            // With no spot it returns before anything changes, so a never-applied handle keeps
            // trying each frame from `LateUpdate`.
            HandleSpots.Spot spot = HandleSpots.Find(m_prefab, m_root, where, out string how);
            if (spot == null)
                return;

            // Reset so `BakeHeight` can measure again for the new spot.
            m_backMoved = null;
            m_baked = false;
            // A back seat moved behind the neck replaces the found spot.
            HandleSpots.Spot back = BackSeat.BehindNeck(m_root, spot, out string moved);
            if (back != null)
            {
                BackSeat.TellMoved(m_prefab, moved);
                spot = back;
                m_backMoved = moved;
            }

            // The key includes the placement choice and whether the spot is metric, so each
            // distinct setup is logged once.
            string key = m_prefab + "/" + where.ToString() + (spot.Metric ? "/whole" : "");
            if (s_told.Add(key))
            {
                PackBeastsPlugin.Log.LogInfo(string.Format("Riding handle on {0}: {1}, {2}", m_prefab, where, how)
                    + (string.IsNullOrEmpty(spot.Measured) ? "" : " (from " + spot.Measured + ")")
                    + string.Format(", seat on {0} {1:0.00} m up, back {2:0.00} m wide, {3}.", spot.SeatBone.name, spot.SeatRoot.y, spot.HalfWidth * 2f, PoseName(spot)));
                if (!string.IsNullOrEmpty(spot.Report))
                    PackBeastsPlugin.Log.LogInfo(spot.Report);
            }

            Transform seatBone = spot.SeatBone;
            // The handle rides the seat bone, so it follows the body's animation.
            transform.SetParent(seatBone, false);
            transform.localPosition = spot.SeatLocal;
            transform.localRotation = Quaternion.identity;
            // Cancels the bone's scale and keeps the root's: with root scale 2 and bone scale 4
            // the local scale is 0.5, giving 2 in world space.
            transform.localScale = Vector3.one * (Scale(m_root) / Scale(seatBone));
            TouchBox(HeadSeat.TouchSpot(m_prefab, m_root, where, spot));

            string pose = PoseName(spot);
            m_sadle.m_attachAnimation = pose;
            // The pose's body offset; `m_offset` lifts the seat by `Gap` minus its height and
            // moves it back by its depth.
            Vector3 body = PoseBody(pose);
            m_offset = new Vector3(0f, Gap - body.y, -body.z);
            m_tame.m_dropSaddleOffset = new Vector3(0f, spot.SeatRoot.y + 0.3f, 0f);
            float seatUp = spot.SeatRoot.y + m_offset.y;
            m_sadle.m_detachOffset = new Vector3(-(spot.HalfWidth + 0.5f), seatUp < 1.5f ? 0.2f : 1f - seatUp, 0f);
            // Assigned after the offsets are ready; `ShowGrip`, `Place` and `SetReach` below read
            // it.
            m_spot = spot;

            // An inactive handle gets its grip later from `OnEnable`.
            if (gameObject.activeSelf)
                ShowGrip();
            Place();
            SetReach();
        }

        internal static float ReachFor(float baseReach, float seatUp)
        {
            // The larger of the base reach and the seat height plus 3: with base 6, a 4 m seat
            // gives 7 and a 2 m seat stays at 6.
            return Math.Max(baseReach, seatUp + ReachAbove);
        }

        // Raises the reach for getting on so a high seat stays within it.
        private void SetReach()
        {
            try
            {
                if (m_sadle == null || m_root == null || m_attach == null)
                    return;
                // Uses the higher of the attach point and the handle above the root.
                float up = Math.Max(m_attach.position.y, transform.position.y) - m_root.position.y;
                float reach = ReachFor(m_baseReach, up);
                m_sadle.m_maxUseRange = reach;
                // The base reach is logged once for all handles.
                if (!s_baseReachTold)
                {
                    s_baseReachTold = true;
                    PackBeastsPlugin.Log.LogInfo("Riding handle: you can get on from up to " + m_baseReach.ToString("0.0", CultureInfo.InvariantCulture)
                        + " m from the seat (" + (Template() != null ? "the lox saddle's reach" : "no lox saddle found") + "); a seat higher than "
                        + (m_baseReach - ReachAbove).ToString("0.0", CultureInfo.InvariantCulture) + " m above a creature's feet gets its height + "
                        + ReachAbove.ToString("0", CultureInfo.InvariantCulture) + " m, so it's always within reach.");
                }
                // A raised reach is logged once per prefab, for at most 100 prefabs.
                if (reach > m_baseReach && s_reachTold.Count < 100 && s_reachTold.Add(m_prefab))
                {
                    PackBeastsPlugin.Log.LogInfo("Riding handle on " + m_prefab + ": its seat is " + up.ToString("0.00", CultureInfo.InvariantCulture)
                        + " m above its feet, so you can get on from up to " + reach.ToString("0.00", CultureInfo.InvariantCulture)
                        + " m from the seat (raised from " + m_baseReach.ToString("0.0", CultureInfo.InvariantCulture) + " m).");
                }
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("Setting the riding handle's reach failed: " + ex.Message);
            }
        }

        // Sizes the trigger box around the seat.
        private void TouchBox(HandleSpots.Spot spot)
        {
            if (m_box == null)
                return;
            Vector3 seat = spot.SeatRoot;
            // Half-width with a 0.2 floor and a 0.2 margin: a back half-width of 0.5 gives 0.7, so
            // the box is 1.4 wide.
            float half = Mathf.Max(0.2f, spot.HalfWidth) + 0.2f;
            float length = 0.8f;
            float along = seat.z;
            CapsuleCollider capsule = m_root.GetComponent<CapsuleCollider>();
            // For spots of kind 's' with a capsule on the root, the box follows the body's length
            // instead of the fixed 0.8.
            if (capsule != null && spot.Kind == 's')
            {
                // A capsule along z (direction 2) is as long as the larger of its height and
                // diameter; along other axes only its diameter counts. The box takes 75% of this,
                // at least 0.8 m, centred on the capsule.
                float bodyLength = capsule.direction == 2 ? Mathf.Max(capsule.height, 2f * capsule.radius) : 2f * capsule.radius;
                length = Mathf.Max(0.8f, bodyLength * 0.75f);
                along = capsule.center.z;
            }
            float above = 0.45f;
            // Below the seat the box reaches 30% of the seat's height, clamped to 0.15..0.35. A
            // seat 1 m up gives below 0.3, a centre 0.075 above the seat and a height of 0.75, so
            // the box spans 0.3 below to 0.45 above.
            float below = Mathf.Clamp(seat.y * 0.3f, 0.15f, 0.35f);
            m_box.center = new Vector3(0f, seat.y + (above - below) * 0.5f, along);
            m_box.size = new Vector3(2f * half, above + below, length);
            // The touch box is only turned on while the handle itself is active.
            if (m_touch != null && gameObject.activeSelf)
                m_touch.SetActive(true);
        }

        private void ShowGrip()
        {
            // With the setting off or no grip bone, an existing grip is hidden, not destroyed.
            if (!RidingHandles.Show.Value || m_spot == null || m_spot.GripBone == null)
            {
                if (m_grip != null)
                    m_grip.SetActive(false);
                return;
            }
            if (m_grip == null)
            {
                // The creature's first skinned material is used for the leather, or null if it has
                // none.
                Materials materials = Materials.For(LeatherBase(m_root));
                m_grip = HandleLook.Build(materials, RidingHandles.Size.Value, m_spot.GripHeight);
                m_grip.name = "sylero_riding_handle_grip";
                m_grip.transform.SetParent(m_spot.GripBone, false);
                m_grip.transform.localPosition = m_spot.GripLocal;
                m_grip.transform.localRotation = m_spot.GripRot;
                // Metric spots are built at world scale 1; others take the root's scale. Either
                // way it is divided by the bone's scale.
                float scale = m_spot.Metric ? 1f : Scale(m_root);
                m_grip.transform.localScale = Vector3.one * (scale / Scale(m_spot.GripBone));
                Transform seatBone = m_spot.SeatBone;
                // A grip placed on a head bone is moved onto the seat bone, keeping its world
                // pose, so it stops following the head's motion.
                if (seatBone != null && seatBone != m_spot.GripBone && HandleSpots.IsHead(m_spot.GripBone))
                {
                    m_grip.transform.SetParent(seatBone, true);
                    m_grip.transform.localScale = Vector3.one * (scale / Scale(seatBone));
                }
                // The starting point for `Steady`: the rotation under the parent, and the same
                // rotation relative to the root.
                m_gripLocal = m_grip.transform.localRotation;
                m_gripSmooth = Quaternion.Inverse(m_root.rotation) * m_grip.transform.rotation;
                m_gripSteady = true;
                FindParts();
            }
            m_grip.SetActive(true);
        }

        private static float Scale(Transform t)
        {
            // The x scale stands for the whole; a near-zero value falls back to 1 so callers can
            // divide by it.
            float scale = Mathf.Abs(t.lossyScale.x);
            return scale > 1e-06f ? scale : 1f;
        }

        // The creature's own skin material, to dye the handle's leather with.
        private static Material LeatherBase(Transform root)
        {
            Renderer skin = root.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(x => x.sharedMaterial != null);
            return skin != null ? skin.sharedMaterial : null;
        }

        internal static string PoseName(HandleSpots.Spot spot)
        {
            // A configured pose overrides the pose chosen for the spot.
            switch (RidingHandles.Pose.Value)
            {
                case RiderPose.Lox: return "attach_lox";
                case RiderPose.Moose: return "attach_moose";
                case RiderPose.Asksvin: return "attach_asksvin";
                default: return spot.Pose;
            }
        }

        internal static Vector3 PoseBody(string pose)
        {
            return BodyFit.PoseBody(pose);
        }

        internal static float PoseFeet(string pose)
        {
            return BodyFit.PoseFeet(pose);
        }

        internal void PlaceThisFrame()
        {
            // Lets other code ask for placement without placing twice in a frame.
            if (m_placedFrame == Time.frameCount)
                return;
            Place();
        }

        // Places the rider's attach point, easing it after the seat's moves and the creature's turns.
        private void Place()
        {
            if (m_attach == null || m_root == null)
                return;
            // Stamped first, so a later `PlaceThisFrame` this frame does nothing.
            m_placedFrame = Time.frameCount;
            NoteRider();

            Quaternion body = m_root.rotation;
            float dt = Time.deltaTime;
            // On the first placement the turn snaps to the body; a zero dt leaves it unchanged.
            if (!m_seatHave)
            {
                m_turnSmooth = body;
            }
            else if (dt > 0f)
            {
                // Large turns get the shorter lag, so the seat follows a real turn quickly but
                // damps small wobbles.
                float angle = Quaternion.Angle(m_turnSmooth, body);
                float lag = Mathf.Lerp(WobbleTurn, RealTurn, Mathf.Clamp01(angle / RealTurnAngle));
                m_turnSmooth = Quaternion.Slerp(m_turnSmooth, body, 1f - Mathf.Exp(-dt / lag));
            }
            Quaternion rot = m_turnSmooth;
            Vector3 off = m_offset + new Vector3(0f, RidingHandles.SeatUp.Value, RidingHandles.SeatForward.Value);
            // The handle's position relative to the root, in the root's unrotated frame, so the
            // easing below ignores the creature's turning.
            Vector3 local = Quaternion.Inverse(body) * (transform.position - m_root.position);

            // Head mode places the seat directly through `HeadSeat` without easing the position.
            if (SteadySeat())
            {
                m_seatSmooth = local;
                m_seatHave = true;
                HeadSeat.OnHead(transform.position, rot, off, out Vector3 pos, out Quaternion seatRot);
                SteadyCamera(local, body, dt);
                WatchSeat(true, local, local);
                m_attach.SetPositionAndRotation(pos, seatRot);
                return;
            }
            if (SteadyBack())
            {
                PlaceBack(local, body, rot, off, dt);
                return;
            }

            // Only the two modes above use the eased camera.
            m_camHave = false;
            // A jump of more than 1 m (squared distance over 1) snaps instead of easing, as does
            // the first placement.
            if (!m_seatHave || (local - m_seatSmooth).sqrMagnitude > 1f)
            {
                m_seatSmooth = local;
                m_seatHave = true;
            }
            else if (dt > 0f)
            {
                // Each axis eases at its own rate, so sideways sway lags most and fore-and-aft
                // motion least.
                m_seatSmooth.x = Mathf.Lerp(m_seatSmooth.x, local.x, 1f - Mathf.Exp(-dt / SwaySide));
                m_seatSmooth.y = Mathf.Lerp(m_seatSmooth.y, local.y, 1f - Mathf.Exp(-dt / SwayUp));
                m_seatSmooth.z = Mathf.Lerp(m_seatSmooth.z, local.z, 1f - Mathf.Exp(-dt / SwayAlong));
            }
            WatchSeat(false, local, m_seatSmooth);
            // The eased seat is carried by the current body rotation, while the offset and the
            // attach rotation use the eased turn.
            m_attach.SetPositionAndRotation(m_root.position + body * m_seatSmooth + rot * off, rot);
        }

        private void LateUpdate()
        {
            // Applies when the handle was never placed, or when a deferred rebuild is waiting and
            // nobody rides.
            if (m_spot == null || (m_dirty && m_sadle != null && !m_sadle.HaveValidUser()))
            {
                try
                {
                    Apply();
                }
                catch (Exception ex)
                {
                    PackBeastsPlugin.Log.LogWarning("Placing the riding handle on " + m_prefab + " failed: " + ex.Message);
                    // A failing handle turns itself off, which also runs `OnDisable` and hides its
                    // parts.
                    enabled = false;
                    return;
                }
            }
            // The order matters: the seat first, then the stirrup's rotation, then the bar posed
            // from that stirrup.
            PlaceThisFrame();
            Steady();
            HoldNow();
        }

        // Eases the stirrup's rotation toward where its parent bone carries it.
        private void Steady()
        {
            if (!m_gripSteady || m_grip == null || !m_grip.activeSelf || m_root == null)
                return;
            Transform parent = m_grip.transform.parent;
            if (parent == null)
                return;
            // Where the parent bone would carry the stirrup, relative to the root, so only bone
            // motion is smoothed and not the creature's own turn.
            Quaternion target = Quaternion.Inverse(m_root.rotation) * (parent.rotation * m_gripLocal);
            // A 0.45 s time constant; at dt 0.02 about 4.3% of the gap is closed each frame.
            m_gripSmooth = Quaternion.Slerp(m_gripSmooth, target, 1f - Mathf.Exp(-Time.deltaTime / 0.45f));
            m_grip.transform.rotation = m_root.rotation * m_gripSmooth;
        }

        private void OnEnable()
        {
            // A handle never applied has nothing to show yet.
            if (m_spot == null)
                return;
            if (m_touch != null)
                m_touch.SetActive(true);
            Place();
            ShowGrip();
        }

        private void OnDisable()
        {
            // Leaves the pre-draw set and puts the bar back at rest before the grip is hidden.
            Riders.Remove(this);
            Rest();
            if (m_grip != null)
                m_grip.SetActive(false);
            if (m_touch != null)
                m_touch.SetActive(false);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            Riders.Remove(this);
            if (m_grip != null)
                Destroy(m_grip);
            // The attach point and the touch box sit under the root rather than the handle, so
            // they are destroyed explicitly.
            if (m_attach != null)
                Destroy(m_attach.gameObject);
            if (m_touch != null)
                Destroy(m_touch);
        }

        private void FindParts()
        {
            // Looks up the stirrup's parts by their names under the built grip.
            m_parts = m_grip.transform.Find("parts");
            m_bar = m_parts != null ? m_parts.Find("bar") : null;
            m_barGrip = m_bar != null ? m_bar.Find("grip") : null;
            m_capL = m_bar != null ? m_bar.Find("capL") : null;
            m_capR = m_bar != null ? m_bar.Find("capR") : null;
            m_strapL = m_parts != null ? m_parts.Find("strapL") : null;
            m_strapR = m_parts != null ? m_parts.Find("strapR") : null;
            m_held = false;
            // If any part is missing, m_bar is cleared, which turns off the hand posing in
            // `HoldNow`.
            if (m_bar == null || m_barGrip == null || m_capL == null || m_capR == null || m_strapL == null || m_strapR == null)
            {
                m_bar = null;
                return;
            }
            // The rest pose recorded here is what `Rest` restores.
            m_barPos = m_bar.localPosition;
            m_barRot = m_bar.localRotation;
            m_barGripScale = m_barGrip.localScale;
            m_capLPos = m_capL.localPosition;
            m_capRPos = m_capR.localPosition;
            m_strapLPos = m_strapL.localPosition;
            m_strapRPos = m_strapR.localPosition;
            m_strapRot = m_strapL.localRotation;
            m_strapScale = m_strapL.localScale;
            // The strap's rest length comes from the grip height, with 0.16 when there is no spot.
            m_strapRest = HandleLook.StrapLength(m_spot != null ? m_spot.GripHeight : 0.16f);
        }

        // Poses the bar between the rider's hands while someone rides, or puts it back at rest.
        private void HoldNow()
        {
            // The bar is posed only when the setting is on, the parts were found, the grip is
            // visible and the saddle has a valid user.
            bool ridden = RidingHandles.Hold != null && RidingHandles.Hold.Value && m_bar != null && m_grip != null
                && m_grip.activeInHierarchy && m_sadle != null && m_sadle.HaveValidUser();
            if (!ridden)
            {
                // `Remove` is true if this handle was being posed, so the bar is put back either
                // way.
                if (Riders.Remove(this) || m_held)
                    Rest();
                return;
            }
            // The pre-cull hook is added once for all handles.
            Hook();
            Riders.Add(this);
            // No rider nearby, or hands that can't hold the bar, leave it at rest.
            if (!HoldBy(Rider()))
                Rest();
        }

        private static void Hook()
        {
            if (s_hooked)
                return;
            s_hooked = true;
            Camera.onPreCull += BeforeDrawing;
        }

        // Poses the bars again once a frame before drawing, after the riders' hands have been animated.
        private static void BeforeDrawing(Camera cam)
        {
            // One pass per frame however many cameras cull, and none when nobody rides.
            if (Time.frameCount == s_heldFrame || Riders.Count == 0)
                return;
            s_heldFrame = Time.frameCount;
            // A copy is walked because `HoldNow` can remove entries.
            foreach (RidingHandle rh in Riders.ToList())
            {
                try
                {
                    // Destroyed handles compare equal to null and are dropped here.
                    if (rh == null)
                    {
                        Riders.Remove(rh);
                        continue;
                    }
                    rh.HoldNow();
                }
                catch (Exception ex)
                {
                    PackBeastsPlugin.Log.LogDebug("Holding the riding handle failed: " + ex.Message);
                }
            }
        }

        // The local player if they ride this, otherwise the nearest other player by the seat.
        private Player Rider()
        {
            Player local = Player.m_localPlayer;
            // The local player riding this saddle is always chosen, without the cache.
            if (local != null && (object)local.GetDoodadController() == m_sadle)
                return local;
            // Other riders are looked up again only every 0.5 s.
            if (m_rider != null && Time.time < m_riderAt)
                return m_rider;
            m_riderAt = Time.time + 0.5f;
            m_rider = null;
            if (m_attach == null)
                return null;
            // Only other players within 1.2 m of the attach point count; the nearest wins.
            float nearest = 1.2f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player == local)
                    continue;
                float distance = Vector3.Distance(player.transform.position, m_attach.position);
                if (distance < nearest)
                {
                    nearest = distance;
                    m_rider = player;
                }
            }
            return m_rider;
        }

        private bool HoldBy(Player rider)
        {
            VisEquipment vis = rider != null ? rider.GetComponent<VisEquipment>() : null;
            Transform left = vis != null ? vis.m_leftHand : null;
            Transform right = vis != null ? vis.m_rightHand : null;
            if (left == null || right == null || m_parts == null)
                return false;
            // The parts' world scale, used to turn world lengths into the parts' local units; a
            // near-zero scale gives up.
            float s = Mathf.Abs(m_parts.lossyScale.x);
            if (s < 0.0001f)
                return false;

            Vector3 l = left.position;
            Vector3 r = right.position;
            Vector3 mid = (l + r) * 0.5f;
            float span = Vector3.Distance(l, r);
            // The socket is a point just above the stirrup's base, where the bar hangs from.
            Vector3 socket = m_parts.TransformPoint(new Vector3(0f, 0.012f, 0f));
            // Gives up when the hands are over 0.9 m apart or their midpoint is over 1 m from the
            // socket.
            if (span > MostSpan || Vector3.Distance(mid, socket) > MostReach)
                return false;

            // The bar runs from the left hand to the right, falling back to the parts' right when
            // the hands are under 2 cm apart.
            Vector3 across = span > 0.02f ? (r - l) / span : m_parts.right;
            Vector3 up = mid - socket;
            up = up.sqrMagnitude > 0.0001f ? up.normalized : m_parts.up;
            // Builds an orthonormal frame: forward is across × up, and up is then rebuilt from
            // forward and across so the bar's up is exactly square to it.
            Vector3 forward = Vector3.Cross(across, up);
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.Cross(across, m_parts.up);
            if (forward.sqrMagnitude < 0.0001f)
                return false;
            forward.Normalize();
            up = Vector3.Cross(forward, across);
            m_bar.SetPositionAndRotation(mid, Quaternion.LookRotation(forward, up));

            // Bar length is the hand span plus 9 cm, clamped, in local units. With s 1 and a 0.4 m
            // span it is 0.49; the grip's x stretches by 0.49/0.23 ≈ 2.13 and the caps sit at
            // ±0.242.
            float length = Mathf.Clamp(span + 0.09f, 0.23f * s, 0.99f) / s;
            m_barGrip.localScale = new Vector3(m_barGripScale.x * length / 0.23f, m_barGripScale.y, m_barGripScale.z);
            m_capL.localPosition = new Vector3(-(length * 0.5f - 0.003f), 0f, 0f);
            m_capR.localPosition = new Vector3(length * 0.5f - 0.003f, 0f, 0f);

            // The straps meet the bar 6 cm inside the half-span, clamped to 0.04..0.085; a 0.4 m
            // span gives 0.14, clamped to 0.085.
            float end = Mathf.Clamp(span / s * 0.5f - 0.06f, 0.04f, 0.085f);
            Strap(m_strapL, m_parts.TransformPoint(new Vector3(-0.085f, 0.012f, 0f)), m_bar.TransformPoint(new Vector3(-end, 0f, 0f)), s);
            Strap(m_strapR, m_parts.TransformPoint(new Vector3(0.085f, 0.012f, 0f)), m_bar.TransformPoint(new Vector3(end, 0f, 0f)), s);
            m_held = true;
            return true;
        }

        private void Strap(Transform strap, Vector3 from, Vector3 to, float s)
        {
            Vector3 line = to - from;
            float length = line.magnitude;
            // Straps shorter than 5 mm are left as they were.
            if (length < 0.005f)
                return;
            Vector3 dir = line / length;
            // The strap faces the parts' forward, made square to the strap; the parts' right is
            // used when forward runs along it.
            Vector3 face = Vector3.ProjectOnPlane(m_parts.forward, dir);
            if (face.sqrMagnitude < 0.0001f)
                face = Vector3.ProjectOnPlane(m_parts.right, dir);
            // The strap is centred between its ends with its up axis along the line.
            strap.SetPositionAndRotation((from + to) * 0.5f, Quaternion.LookRotation(face.normalized, dir));
            // y is stretched by the world length in local units over the rest length: a 0.2 m
            // strap at s 1 with a 0.1 rest length doubles.
            strap.localScale = new Vector3(m_strapScale.x, m_strapScale.y * (length / s) / m_strapRest, m_strapScale.z);
        }

        private void Rest()
        {
            // With nothing posed there is nothing to undo.
            if (!m_held || m_bar == null)
            {
                m_held = false;
                return;
            }
            m_held = false;
            m_bar.localPosition = m_barPos;
            m_bar.localRotation = m_barRot;
            m_barGrip.localScale = m_barGripScale;
            m_capL.localPosition = m_capLPos;
            m_capR.localPosition = m_capRPos;
            m_strapL.localPosition = m_strapLPos;
            m_strapR.localPosition = m_strapRPos;
            // Both straps get the rest rotation recorded from the left strap.
            m_strapL.localRotation = m_strapRot;
            m_strapR.localRotation = m_strapRot;
            m_strapL.localScale = m_strapScale;
            m_strapR.localScale = m_strapScale;
        }
    }
}
