/*
 * Harmony patches on the ride update, on control input and on getting off feed static counters
 * that describe how a ridden mount actually behaves, and write them to the plugin log. The
 * Sadle.UpdateRiding postfix drives the watch. When the local player's saddle changes, it calls
 * Start to reset and decide whether the ride is watched. On each call it then has Track sample
 * speed (which also feeds push timing), Measure add to the window counters, and Report write and
 * reset a window once its deadline passes. The SetControls prefix stores the stick input that the
 * sampling reads, and the StopDoodadControl prefix writes a final report or a short line on why
 * the rider got off, then clears ride state. All state is static, so one ride is tracked at a
 * time; an exception while sampling turns the watch off from then on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Watches a ride on a mount whose handle was fitted from its bones, that is at home in water, or that
    /// is drawn resized. While you are up on such a mount the watch reports every 4 seconds for the first six
    /// reports of a ride and every 15 seconds after that, up to 40 reports a session. Each report covers
    /// speed, water and ground time, sliding, slope, your keys, what the game told the mount to do and how
    /// fast it turns. For the first three such rides of a session it also traces the first 2 seconds after
    /// you steer, every fifth frame. Pushes from the stick are timed to full speed, and getting off is
    /// explained.
    /// </summary>
    internal static class MountWatch
    {
        /// <summary>
        /// Report window lengths in seconds: Report uses FirstWindow while the ride has written
        /// fewer than FirstReports reports, and LaterWindow after that.
        /// </summary>
        private const float FirstWindow = 4f;
        private const float LaterWindow = 15f;
        private const int FirstReports = 6;
        /// <summary>
        /// Session caps, since Clear never resets s_reports, s_starts or s_offs: at most 40 window
        /// reports, 20 "got on" lines and 30 plain "got off" lines across all rides.
        /// </summary>
        private const int MostReports = 40;
        private const int MostStarts = 20;
        private const int MostOffs = 30;
        /// <summary>
        /// Up to TraceRides rides get a trace, which logs every TraceEvery-th sample for TraceFor
        /// seconds after the first movement key.
        /// </summary>
        private const int TraceRides = 3;
        /// <summary>
        /// Measure also reuses LaterWindow's value, 15, as the tolerance in degrees for facing and
        /// moving where the rider steered.
        /// </summary>
        private const int TraceEvery = 5;
        private const float TraceFor = 2f;

        /// <summary>
        /// Private game members read by reflection. Each read checks for null and sits in a try, so
        /// a member that cannot be found only leaves its figure at zero or NaN.
        /// </summary>
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof (Sadle), "m_speed");
        private static readonly FieldInfo ControlField = AccessTools.Field(typeof (Sadle), "m_controlDir");
        private static readonly FieldInfo SlipField = AccessTools.Field(typeof (Character), "m_slipping");
        private static readonly FieldInfo SlideField = AccessTools.Field(typeof (Character), "m_sliding");
        private static readonly FieldInfo SlippageField = AccessTools.Field(typeof (Character), "m_slippage");
        private static readonly FieldInfo AimField = AccessTools.Field(typeof (Character), "m_currentVel");
        private static readonly FieldInfo TiltField = AccessTools.Field(typeof (Character), "m_groundTiltNormal");
        private static readonly FieldInfo GroundField = AccessTools.Field(typeof (Character), "m_lastGroundNormal");
        /// <summary>
        /// A word for each value 0 to 4 of the Sadle's m_speed, in the order s_modes counts them
        /// and Report prints them.
        /// </summary>
        private static readonly string[] Modes = { "stop", "walk", "run", "turn on the spot", "keep going" };

        /// <summary>
        /// Per-ride state is set by Start and wiped by Clear. s_reports, s_starts, s_offs, s_traced
        /// and s_failed survive Clear and count for the whole session.
        /// </summary>
        private static string s_name = "";
        private static Sadle s_sadle;
        private static Character s_mount;
        private static Rigidbody s_body;
        private static bool s_watched;
        private static float s_from;
        private static float s_next;
        /// <summary>
        /// Starts far in the past, so SteeredSince and the 0.3 s freshness test in WatchStart see
        /// no recent steering before any input arrives.
        /// </summary>
        private static float s_keysAt = -100f;
        private static int s_rideReports;
        private static int s_reports;
        private static int s_starts;
        private static int s_offs;
        private static int s_traced;
        /// <summary>
        /// A negative value means this ride's trace has not begun; Measure sets it on the first
        /// frame with a movement key.
        /// </summary>
        private static float s_traceFrom = -1f;
        private static bool s_failed;
        private static Vector3 s_keys;
        private static bool s_runKey;
        private static int s_traceStep;
        private static bool s_tracing;
        private static float s_flat;
        private static float s_up;
        private static Vector3 s_lastPos;
        private static bool s_havePos;
        /// <summary>
        /// When Track last sampled. RiddenSpeed reuses s_flat and s_up only if this is under 0.25 s
        /// old, and -100 guarantees it is not.
        /// </summary>
        private static float s_sampledAt = -100f;

        /// <summary>
        /// Frame counts and sums for one report window, zeroed by ClearWindow after every Report.
        /// Percentages are taken against n, or against steer, moveN, keyed, depthN or slopeN for
        /// the frames of those subsets.
        /// </summary>
        private static int n;
        private static int land;
        private static int water;
        private static int swim;
        private static int slip;
        private static int roam;
        private static int stuck;
        private static int steer;
        private static int faceOk;
        private static int moveN;
        private static int moveOk;
        private static int depthN;
        private static int keyFwd;
        private static int keyRun;
        private static int keySide;
        private static int keyBack;
        private static int keyNone;
        private static int ground;
        private static int sliding;
        private static int keyed;
        private static int keyedMove;
        private static int slopeN;
        private static int gameOver;
        private static int trueOver;
        private static float dtSum;
        private static float speedSum;
        private static float speedMax;
        private static float depthSum;
        private static float depthMin;
        private static float depthMax;
        private static float seatSum;
        private static float faceMax;
        private static float turnSum;
        private static float turnMax;
        private static float staminaFrom;
        private static float lastYaw;
        private static float slippageSum;
        private static float keyedMoveSum;
        private static float keyedAimSum;
        private static float keyedSpeedSum;
        private static float gameSlopeSum;
        private static float trueSlopeSum;
        private static bool haveYaw;
        /// <summary>
        /// Frames per value of the Sadle's pace, indexed like Modes; values outside 0 to 4 are not
        /// counted.
        /// </summary>
        private static readonly int[] s_modes = new int[5];

        /// <summary>
        /// The horizontal and vertical speed the mount you ride is really going at, for the HUD's speed
        /// readout: the watch's own sample while it is fresh, otherwise measured from how far the mount moved.
        /// </summary>
        internal static bool RiddenSpeed(out float flat, out float up)
        {
            // Not riding: forget the HUD's own mount so the next ride starts its measurement
            // afresh, and report nothing.
            flat = up = 0f;
            Player player = Player.m_localPlayer;
            Sadle sadle = player != null ? player.GetDoodadController() as Sadle : null;
            Character mount = sadle != null ? sadle.GetCharacter() : null;
            if (mount == null)
            {
                s_hudMount = null;
                return false;
            }
            // If Track sampled this same mount within the last 0.25 s, its velocity is used
            // directly.
            if (ReferenceEquals(mount, s_mount) && Time.time - s_sampledAt < 0.25f)
            {
                flat = s_flat;
                up = s_up;
                return true;
            }
            Vector3 pos = mount.transform.position;
            float now = Time.time;
            // A mount new to the HUD is remembered with its position, and reads 0 until a later
            // call can measure a distance.
            if (!ReferenceEquals(mount, s_hudMount))
            {
                s_hudMount = mount;
                s_hudPos = pos;
                s_hudAt = now;
                s_hudFlat = s_hudUp = 0f;
            }
            else if (now - s_hudAt >= 0.1f)
            {
                // The speed is measured over at least 0.1 s rather than a single frame, and the
                // last value is returned in between. For example, a move of (0.3, 0.1, 0.4) m over
                // 0.1 s gives flat 5 m/s and up 1 m/s.
                Vector3 v = (pos - s_hudPos) / (now - s_hudAt);
                s_hudFlat = new Vector2(v.x, v.z).magnitude;
                s_hudUp = v.y;
                s_hudPos = pos;
                s_hudAt = now;
            }
            flat = s_hudFlat;
            up = s_hudUp;
            return true;
        }

        /// <summary>The mount you are riding right now, so a HUD panel can tell you who to watch.</summary>
        internal static Character RiddenMount
        {
            get
            {
                // The same lookup as RiddenSpeed, with no use of the watch's state.
                Player player = Player.m_localPlayer;
                Sadle sadle = player != null ? player.GetDoodadController() as Sadle : null;
                return sadle != null ? sadle.GetCharacter() : null;
            }
        }

        /// <summary>True if the stick was pushed at or after the given time.</summary>
        internal static bool SteeredSince(float time)
        {
            // s_keysAt is only moved by Keys, while riding, when the stick's length is over 0.1.
            return s_keysAt >= time;
        }

        /// <summary>
        /// Runs after every UpdateRiding of any saddle; only the one the local player controls is
        /// sampled.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof (Sadle), "UpdateRiding")]
        private static void Sample(Sadle __instance, float dt)
        {
            // Once a sampling exception has set this, the watch stays off; nothing clears it.
            if (s_failed)
            {
                return;
            }
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.GetDoodadController() != __instance)
                {
                    return;
                }
                // A saddle instance other than the remembered one means a new ride, so Start
                // resets all ride state first.
                if (!ReferenceEquals(__instance, s_sadle))
                {
                    Start(__instance);
                }
                // Start found no character on the saddle, so there is nothing to sample.
                if (s_mount == null)
                {
                    return;
                }
                // Track runs on every ride, watched or not, so RiddenSpeed and push timing work on
                // any mount.
                Track(dt);
                // Window counting stops for unwatched rides, and also once the session's report
                // cap is reached, unless a trace is still running.
                if (!s_watched || s_reports >= MostReports && !s_tracing)
                {
                    return;
                }
                Measure(__instance, dt);
                if (Time.time >= s_next)
                {
                    Report(false, null);
                }
            }
            catch (Exception ex)
            {
                // Any failure switches the whole watch off and is logged once, instead of throwing
                // every frame.
                s_failed = true;
                PackBeastsPlugin.Log.LogWarning("Riding watch failed (reported once, the watch is off now): " + ex.Message);
            }
        }

        /// <summary>The directions you gave the mount, read before the game uses them.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof (Player), "SetControls")]
        private static void Keys(Player __instance, Vector3 movedir, bool run, bool autoRun)
        {
            // Only the local player's input while on a Sadle is kept; this runs before
            // SetControls, so the values are as the rider gave them.
            if (__instance != Player.m_localPlayer || !(__instance.GetDoodadController() is Sadle))
            {
                return;
            }
            s_keys = movedir;
            // Auto-run counts as holding run.
            s_runKey = run || autoRun;
            // A push shorter than 0.1 still replaces s_keys but does not count as steering for
            // SteeredSince or WatchStart.
            if (movedir.sqrMagnitude > 0.01f)
            {
                s_keysAt = Time.time;
            }
        }

        /// <summary>
        /// Called when a new saddle is seen. It clears the previous ride, caches the mount and its
        /// body, and decides whether this ride is watched.
        /// </summary>
        private static void Start(Sadle sadle)
        {
            Clear();
            s_sadle = sadle;
            s_mount = sadle.GetCharacter();
            s_body = s_mount != null ? s_mount.GetComponent<Rigidbody>() : null;
            s_name = s_mount != null ? Utils.GetPrefabName(s_mount.gameObject) : "?";
            RidingHandle handle = sadle.GetComponent<RidingHandle>();
            HandleSpots.Spot spot = handle != null ? handle.Spot : null;
            // A ride is watched if its handle was fitted from bones, the mount is at home in
            // water, or its y scale differs from 1 by more than 1%. For example, 1.005 is not
            // watched and 1.2 is.
            bool bones = spot != null && spot.FromBones;
            bool aquatic = MountPace.AtHomeInWater(s_mount);
            float scale = s_mount != null ? Mathf.Abs(s_mount.transform.lossyScale.y) : 1f;
            bool resized = Mathf.Abs(scale - 1f) > 0.01f;
            s_watched = s_mount != null && (bones || aquatic || resized);
            // TellStarts is called for every ride, watched or not.
            MountPace.TellStarts(s_mount);
            s_rideReports = 0;
            s_from = Time.time;
            s_next = Time.time + FirstWindow;
            staminaFrom = sadle.GetStamina();
            // Tracing is armed on watched rides while fewer than TraceRides traces have run.
            // s_traced only rises when a trace actually begins, so a ride without key presses does
            // not use one up.
            s_tracing = s_watched && s_traced < TraceRides;
            // The detailed "got on" line is written only for watched rides, up to MostStarts in a
            // session.
            if (!s_watched || s_starts >= MostStarts)
            {
                return;
            }
            s_starts++;
            Character mount = s_mount;
            float least = MountPace.Least;
            float factor = MountPace.SpeedFactorOf(mount);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Riding watch: you got on the " + s_name
                + " (" + (spot == null ? "its own saddle" : bones ? "riding handle fitted from its bones" : "riding handle from the table")
                + "; at home in water: " + (aquatic ? "yes" : "no") + ", drawn at " + scale.ToString("0.##") + " times its model size"
                + ", " + Math.Max(0, mount.GetLevel() - 1) + " stars)."
                + " Its own speeds: trot " + mount.m_speed.ToString("0.#") + ", walk " + mount.m_walkSpeed.ToString("0.#")
                + ", run " + mount.m_runSpeed.ToString("0.#") + ", swim " + mount.m_swimSpeed.ToString("0.#"));
            if (mount.m_flying || mount.GetBaseAI() != null && mount.GetBaseAI().m_randomFly)
            {
                sb.Append(", fly " + mount.m_flySlowSpeed.ToString("0.#") + " (" + mount.m_flyFastSpeed.ToString("0.#") + " running)");
            }
            sb.Append(" m/s; while ridden it goes " + factor.ToString("0.##") + " times those"
                + " (Mount speed, Mount speeds per creature, Speed per star) and turns " + RideRules.TurnFactor(factor).ToString("0.##") + " times as fast");
            // A note is added when RiddenRunSpeed returns more than the plain scaled run speed,
            // which the line puts down to the Least running speed setting.
            float runTold = RideRules.RiddenRunSpeed(mount.m_runSpeed, factor, least);
            sb.Append(", so it runs " + runTold.ToString("0.#") + (runTold > mount.m_runSpeed * factor + 0.001f ? " (Least running speed)" : ""));
            float swimTold = RideRules.RiddenSwimSpeed(mount.m_swimSpeed, mount.m_runSpeed, factor, least, least > 0f, aquatic);
            sb.Append(" and swims " + swimTold.ToString("0.#") + " when you run it");
            sb.Append("; it turns " + mount.m_turnSpeed.ToString("0") + " degrees a second walking, " + mount.m_runTurnSpeed.ToString("0")
                + " running, " + mount.m_swimTurnSpeed.ToString("0") + " swimming (its own);"
                + " it swims with its feet " + mount.m_swimDepth.ToString("0.0#") + " m under the surface; stamina " + sadle.GetStamina().ToString("0") + " of " + sadle.GetMaxStamina().ToString("0"));
            // For a resized mount that tilts with the ground, this gives the slope the game reads
            // on flat ground: the steepness of a normal whose height comes from SettledTiltHeight
            // at this scale.
            sb.Append("; it leans with the ground: " + mount.m_groundTilt.ToString()
                + (resized && mount.m_groundTilt != Character.GroundTiltType.None
                    ? " (the game takes flat ground under it as " + RideRules.SlopeOf(new Vector3(0f, RideRules.SettledTiltHeight(0f, scale), 0f)).ToString("0") + " degrees steep; True slope for resized creatures " + (MountPace.TrueSlope != null && MountPace.TrueSlope.Value ? "on" : "off") + ")"
                    : ""));
            if (spot != null && spot.SeatBone != null)
            {
                // Seat offsets are scaled by the drawn size, and the sign of the seat's z decides
                // between "ahead of" and "behind".
                sb.Append("; your seat is on its " + spot.SeatBone.name + ", " + (spot.SeatRoot.y * scale).ToString("0.00") + " m above its feet, "
                    + Mathf.Abs(spot.SeatRoot.z * scale).ToString("0.00") + (spot.SeatRoot.z >= 0f ? " m ahead of" : " m behind") + " its centre point, " + RidingHandle.PoseName(spot));
            }
            BaseAI ai = mount.GetBaseAI();
            if (ai != null)
            {
                sb.Append("; its mind: " + ai.GetType().Name + (ai.m_avoidWater ? ", keeps out of water" : ", goes into water") + (ai.m_afraidOfFire ? ", afraid of fire" : ""));
            }
            PackBeastsPlugin.Log.LogInfo(sb.Append('.').ToString());
        }

        /// <summary>
        /// RiddenSpeed's own measurement, kept apart from ride state so that Clear leaves it alone.
        /// </summary>
        private static Character s_hudMount;
        private static Vector3 s_hudPos;
        private static float s_hudAt;
        private static float s_hudFlat;
        private static float s_hudUp;

        /// <summary>How many samples of a push's speed are kept.</summary>
        private const int PushSteps = 200;
        /// <summary>How many push results the log reports this session.</summary>
        private const int MostStartLines = 16;

        /// <summary>The kinds of push: forward from standing, sideways from standing, or from going forward into sideways.</summary>
        private const int PushAhead = 1;
        private const int PushSide = 2;
        private const int PushSwitch = 3;
        /// <summary>
        /// 0 means no push is being timed, otherwise PushAhead, PushSide or PushSwitch.
        /// </summary>
        private static int s_pushKind;
        /// <summary>
        /// s_pushMode is 0 on land, 1 swimming, 2 flying, indexing Where. s_lastKeys is the
        /// previous KeyWay result, and s_pushSign is the sideways direction being pushed, +1 or -1.
        /// </summary>
        private static int s_pushN;
        private static int s_pushMode;
        private static int s_lastKeys;
        private static int s_startLines;
        private static float s_pushSign;
        private static float s_pushDt;
        private static float s_pushFrom;
        /// <summary>
        /// Speed samples of the current push. A push that fills all PushSteps entries ends on the
        /// next sample.
        /// </summary>
        private static readonly float[] s_push = new float[PushSteps];
        private static float s_startLineAt = -100f;
        /// <summary>
        /// Each mount name, push kind and mode combination is reported once per session.
        /// </summary>
        private static readonly HashSet<string> s_startsSaid = new HashSet<string>();
        private static readonly string[] Where = { "on land", "swimming", "flying" };

        /// <summary>
        /// The ride speed's flat and vertical parts: the body's velocity, or for a kinematic mount how far it
        /// moved over the elapsed time.
        /// </summary>
        private static void Track(float dt)
        {
            // Velocity comes from the rigidbody when it is simulated. For a kinematic mount or one
            // without a body, it is the position change over dt: 0.05 m in a 0.02 s step gives 2.5
            // m/s.
            Vector3 pos = s_mount.transform.position;
            Vector3 v;
            if (s_body != null && !s_body.isKinematic)
            {
                v = s_body.linearVelocity;
            }
            else
            {
                // The first sample after Clear has no previous position and reads zero.
                v = s_havePos && dt > 0f ? (pos - s_lastPos) / dt : Vector3.zero;
            }
            s_lastPos = pos;
            s_havePos = true;
            s_flat = new Vector2(v.x, v.z).magnitude;
            s_up = v.y;
            // Stamps the sample so RiddenSpeed knows it is fresh.
            s_sampledAt = Time.time;
            WatchStart(v, dt);
        }

        /// <summary>Which way the stick points: 1 straight forward, 2 straight sideways, 0 otherwise.</summary>
        internal static int KeyWay(Vector3 keys)
        {
            // With a 0.1 tolerance: (0.05, 0, 0.9) gives 1, (-1, 0, 0.05) gives 2, and a diagonal
            // (0.7, 0, 0.7) or straight back (0, 0, -1) gives 0.
            if (Mathf.Abs(keys.x) < 0.1f)
            {
                return keys.z > 0.1f ? 1 : 0;
            }
            return Mathf.Abs(keys.z) < 0.1f ? 2 : 0;
        }

        /// <summary>Watches for a push from the stick and records how the ride speed grows along it.</summary>
        private static void WatchStart(Vector3 v, float dt)
        {
            if (s_startLines >= MostStartLines || s_mount == null)
            {
                return;
            }
            // The stick only counts as pushed if Keys saw it within the last 0.3 s.
            int k = Time.time - s_keysAt < 0.3f ? KeyWay(s_keys) : 0;
            Vector3 fwd = s_mount.transform.forward;
            // Facing is flattened. A mount pointing straight up or down has no usable flat
            // forward, so the sample is skipped.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f)
            {
                return;
            }
            fwd.Normalize();
            // a is the speed along the facing; b is the speed along the flat right-hand direction
            // (fwd.z, 0, -fwd.x).
            float a = Vector3.Dot(v, fwd);
            float b = Vector3.Dot(v, new Vector3(fwd.z, 0f, -fwd.x));
            int now = s_mount.IsFlying() ? 2 : s_mount.IsSwimming() ? 1 : 0;
            if (s_pushKind != 0)
            {
                // A push goes on while the movement mode, the key direction and, for sideways, the
                // side all stay the same. Sideways samples are multiplied by the sign so speed
                // toward the pushed side is positive.
                bool carries = now == s_pushMode
                    && k == (s_pushKind == PushAhead ? 1 : 2)
                    && (k != 2 || Mathf.Sign(s_keys.x) == s_pushSign);
                if (carries && s_pushN < PushSteps)
                {
                    s_push[s_pushN++] = s_pushKind == PushAhead ? a : b * s_pushSign;
                    s_pushDt = dt;
                }
                else
                {
                    // Changing keys or mode, or a full buffer, ends the push. s_pushKind is then
                    // 0, so a new push can begin in this same sample.
                    EndPush();
                }
            }
            // A new push only starts when the key direction changes, not while it is held.
            if (s_pushKind == 0 && k != s_lastKeys)
            {
                float still = new Vector2(v.x, v.z).magnitude;
                // A forward push must start from under 0.5 m/s of flat speed.
                if (k == 1 && still < 0.5f)
                {
                    BeginPush(PushAhead, now, 1f, 0f);
                }
                else if (k == 2 && Mathf.Abs(b) < 0.5f)
                {
                    // A sideways push needs under 0.5 m/s of existing sideways speed. From
                    // standstill it is timed as PushSide.
                    if (still < 0.5f)
                    {
                        BeginPush(PushSide, now, Mathf.Sign(s_keys.x), 0f);
                    }
                    else if (s_lastKeys == 1 && a > 2f)
                    {
                        // Turning sideways straight from forward keys at over 2 m/s forward is
                        // timed as PushSwitch, keeping the forward speed it started from.
                        BeginPush(PushSwitch, now, Mathf.Sign(s_keys.x), a);
                    }
                }
            }
            s_lastKeys = k;
        }

        /// <summary>
        /// Resets the sample count; the first sample is stored on the next call to WatchStart.
        /// </summary>
        private static void BeginPush(int kind, int mode, float sign, float from)
        {
            s_pushKind = kind;
            s_pushMode = mode;
            s_pushSign = sign;
            s_pushFrom = from;
            s_pushN = 0;
        }

        /// <summary>
        /// Reports how long a push took to reach 90% of its full speed, next to what <see cref="RideRules"/>
        /// works out for it with the Riding and Sideways acceleration and under PackBeasts 1.6.9's own
        /// speeding up.
        /// </summary>
        private static void EndPush()
        {
            // The kind and mode are kept, and the push is marked ended before anything else, so a
            // failed or skipped report never leaves it running.
            int kind = s_pushKind;
            int mode = s_pushMode;
            s_pushKind = 0;
            try
            {
                Character mount = s_mount;
                // A NaN result from SecondsToFull is dropped, as is a result from a push that ends
                // within 2 s of the last printed line. Such a push is lost, not delayed.
                float secs = RideRules.SecondsToFull(s_push, s_pushN, s_pushDt, out float target);
                if (mount == null || float.IsNaN(secs) || Time.time - s_startLineAt < 2f)
                {
                    return;
                }
                // HashSet.Add returns false for a combination already reported, so repeats are
                // dropped. s_startLines only counts lines actually written.
                if (!s_startsSaid.Add(s_name + "/" + kind + "/" + mode))
                {
                    return;
                }
                s_startLines++;
                s_startLineAt = Time.time;
                // Swimming pushes use the swim acceleration; land and flying use the ordinary one.
                float accel = mode == 1 ? mount.m_swimAcceleration : mount.m_acceleration;
                float ahead = MountPace.AheadTime;
                float side = MountPace.SideTime;
                string start = kind == PushAhead ? "from standing to full speed forward"
                    : kind == PushSide ? "from standing to full speed sideways"
                    : "from going forward at " + s_pushFrom.ToString("0.0") + " m/s to full speed sideways";
                // before is worked out with both acceleration times at zero, handed with the
                // configured Riding and Sideways acceleration times; the log prints the measured
                // time beside both.
                float before = kind == PushSwitch
                    ? RideRules.SwitchSeconds(mode, accel, s_pushFrom, target, 0f, 0f)
                    : RideRules.StartSeconds(mode, accel, target, 0f);
                float handed = kind == PushSwitch
                    ? RideRules.SwitchSeconds(mode, accel, s_pushFrom, target, ahead, side)
                    : RideRules.StartSeconds(mode, accel, target, kind == PushAhead ? ahead : side);
                PackBeastsPlugin.Log.LogInfo("Riding watch: the " + s_name + ", " + Where[mode]
                    + ", went " + start + " (90% of " + target.ToString("0.0")
                    + " m/s) in " + MountPace.Secs(secs)
                    + " (" + (kind == PushAhead
                        ? "Riding acceleration " + ahead.ToString("0.##") + " s; worked out " + MountPace.Secs(handed)
                        : "Sideways acceleration " + side.ToString("0.##") + " s; worked out " + MountPace.Secs(handed))
                    + ", and " + MountPace.Secs(before)
                    + " in PackBeasts 1.6.9 from its own speeding up)"
                    + (s_startLines == MostStartLines ? ". That was the last of these this session" : "") + ".");
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("Riding watch: measuring a start failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one sample to the current window. Flat speed comes from Track, while v, the body's
        /// velocity, is only used for the direction of travel.
        /// </summary>
        private static void Measure(Sadle sadle, float dt)
        {
            Character mount = s_mount;
            n++;
            dtSum += dt;
            Vector3 v = s_body != null ? s_body.linearVelocity : Vector3.zero;
            float flat = s_flat;
            speedSum += flat;
            if (flat > speedMax)
            {
                speedMax = flat;
            }
            bool water = mount.InWater();
            bool swimming = mount.IsSwimming();
            bool ground = mount.IsOnGround();
            // Land and water split the frames between them; swimming and on-the-ground are counted
            // independently of that split.
            if (water)
            {
                MountWatch.water++;
            }
            else
            {
                land++;
            }
            if (swimming)
            {
                swim++;
            }
            if (ground)
            {
                MountWatch.ground++;
            }
            // Depth is the liquid level minus the mount's origin height: level 30 and origin 28.8
            // give 1.2 m under. The depthN == 0 test seeds the minimum and maximum from the first
            // water frame, since ClearWindow left them at 0.
            if (water || swimming)
            {
                float level = mount.GetLiquidLevel();
                float under = level - mount.transform.position.y;
                depthSum += under;
                if (depthN == 0 || under < depthMin)
                {
                    depthMin = under;
                }
                if (depthN == 0 || under > depthMax)
                {
                    depthMax = under;
                }
                if (sadle.m_attachPoint != null)
                {
                    // How high the rider's attach point sits above the water surface, averaged
                    // over the same frames.
                    seatSum += sadle.m_attachPoint.position.y - level;
                }
                depthN++;
            }
            try
            {
                if (SlipField != null && (bool)SlipField.GetValue(mount))
                {
                    slip++;
                }
            }
            catch
            {
                // Character's slipping on ice field, read for the report.
            }
            bool sliding = false;
            float slippage = 0f;
            try
            {
                if (SlideField != null && (bool)SlideField.GetValue(mount))
                {
                    MountWatch.sliding++;
                    sliding = true;
                }
                if (SlippageField != null)
                {
                    slippage = (float)SlippageField.GetValue(mount);
                }
            }
            catch
            {
                // Character's sliding and slippage, read for the report.
            }
            slippageSum += slippage;
            // NaN marks "no slope this frame", which the trace line uses to leave the slope out.
            float gameSteep = float.NaN;
            float trueSteep = float.NaN;
            // Slope is read only on the ground and not swimming.
            if (ground && !swimming)
            {
                try
                {
                    // Mounts that tilt with the ground are read from their tilt normal, the others
                    // from the last ground normal.
                    FieldInfo field = mount.m_groundTilt != Character.GroundTiltType.None ? TiltField : GroundField;
                    if (field != null)
                    {
                        Vector3 normal = (Vector3)field.GetValue(mount);
                        gameSteep = RideRules.SlopeOf(normal);
                        trueSteep = RideRules.TrueSlopeOf(normal);
                        // gameOver skips frames where the True slope setting is on and Overstated
                        // holds for the normal, so it counts what the mount's sliding goes by.
                        // trueOver counts the slope taken from TrueSlopeOf.
                        bool helped = MountPace.TrueSlope != null && MountPace.TrueSlope.Value && RideRules.Overstated(normal);
                        slopeN++;
                        gameSlopeSum += gameSteep;
                        trueSlopeSum += trueSteep;
                        if (gameSteep > RideRules.RiddenSlideAngle && !helped)
                        {
                            gameOver++;
                        }
                        if (trueSteep > RideRules.RiddenSlideAngle)
                        {
                            trueOver++;
                        }
                    }
                }
                catch
                {
                    // where the slope is, for a read-out only
                }
            }
            if (Riding.Roaming(sadle))
            {
                roam++;
            }
            bool fwd = s_keys.z > 0.1f;
            bool back = s_keys.z < -0.1f;
            bool side = Mathf.Abs(s_keys.x) > 0.1f;
            if (fwd)
            {
                keyFwd++;
            }
            if (back)
            {
                keyBack++;
            }
            if (side)
            {
                keySide++;
            }
            if (!fwd && !back && !side)
            {
                keyNone++;
            }
            if (s_runKey)
            {
                keyRun++;
            }
            int m = 0;
            try
            {
                // Convert.ToInt32 accepts the pace whether it is stored as an enum or an int; a
                // failed read leaves 0.
                m = SpeedField != null ? Convert.ToInt32(SpeedField.GetValue(sadle)) : 0;
            }
            catch
            {
                // The Sadle's pace, a read-out only.
            }
            if (m >= 0 && m < s_modes.Length)
            {
                s_modes[m]++;
            }
            Vector3 dir = Vector3.zero;
            try
            {
                if (ControlField != null)
                {
                    dir = (Vector3)ControlField.GetValue(sadle);
                }
            }
            catch
            {
                // The Sadle's last command, compared with what the mount did.
            }
            float move = mount.GetMoveDir().magnitude;
            Vector3 aim = Vector3.zero;
            try
            {
                if (AimField != null)
                {
                    aim = (Vector3)AimField.GetValue(mount);
                }
            }
            catch
            {
                // Where the mount's own step aims, a read-out only.
            }
            float aimed = new Vector2(aim.x, aim.z).magnitude;
            // Averages for frames with any movement key held, used in the report's "while you
            // pressed a movement key" part.
            if (fwd || back || side)
            {
                keyed++;
                keyedMoveSum += move;
                if (move > 0.1f)
                {
                    keyedMove++;
                }
                keyedAimSum += aimed;
                keyedSpeedSum += flat;
            }
            // Steering figures are taken only while the saddle's pace is walk or run and its
            // control direction is non-zero.
            if ((m == RideRules.SpeedWalk || m == RideRules.SpeedRun) && dir.sqrMagnitude > 1e-4f)
            {
                steer++;
                float off = RideRules.FlatAngle(mount.transform.forward, dir);
                if (!float.IsNaN(off))
                {
                    if (off <= LaterWindow)
                    {
                        faceOk++;
                    }
                    if (off > faceMax)
                    {
                        faceMax = off;
                    }
                }
                // Heading is judged only above 0.5 m/s, and standing still below 0.3 m/s, so slow
                // drift counts as neither.
                if (flat > 0.5f)
                {
                    moveN++;
                    float goes = RideRules.FlatAngle(v, dir);
                    if (!float.IsNaN(goes) && goes <= LaterWindow)
                    {
                        moveOk++;
                    }
                }
                if (flat < 0.3f)
                {
                    stuck++;
                }
            }
            // The turn rate is the absolute change that Turned gives divided by dt. If Turned
            // gives 3 degrees over a 0.02 s step, the rate is 150 degrees a second.
            float yaw = mount.transform.eulerAngles.y;
            if (haveYaw && dt > 0f)
            {
                float turn = Mathf.Abs(RideRules.Turned(lastYaw, yaw)) / dt;
                turnSum += turn;
                if (turn > turnMax)
                {
                    turnMax = turn;
                }
            }
            lastYaw = yaw;
            // ClearWindow clears haveYaw, so the first sample of each window gives no turn rate.
            haveYaw = true;
            if (s_tracing)
            {
                // The trace starts on the first sample with a movement key and counts toward
                // TraceRides.
                if (s_traceFrom < 0f && (fwd || back || side))
                {
                    s_traceFrom = Time.time;
                    s_traceStep = 0;
                    s_traced++;
                }
                if (s_traceFrom >= 0f)
                {
                    // After TraceFor seconds tracing ends for this ride. At one call a frame and
                    // 60 fps, logging every fifth sample gives about 24 lines.
                    if (Time.time - s_traceFrom > TraceFor)
                    {
                        s_tracing = false;
                    }
                    else if (s_traceStep++ % TraceEvery == 0)
                    {
                        PackBeastsPlugin.Log.LogInfo("Riding watch trace: " + s_name + " +" + (Time.time - s_traceFrom).ToString("0.00")
                            + " s: keys " + KeyWords(fwd, back, side)
                            + "; told " + (m >= 0 && m < Modes.Length ? Modes[m] : m.ToString())
                            + "; its move " + move.ToString("0.00") + "; the game aims for " + aimed.ToString("0.0")
                            + " m/s before sliding, it goes " + flat.ToString("0.0") + " (up " + s_up.ToString("0.0") + ")"
                            + "; " + (ground ? "on the ground" : "off the ground")
                            + (sliding || slippage > 0.01f ? ", sliding " + slippage.ToString("0.00") : "")
                            + (float.IsNaN(gameSteep) ? "" : ", slope " + gameSteep.ToString("0") + " by the game, " + trueSteep.ToString("0") + " truly")
                            + (swimming ? "; swimming" : water ? "; in water" : "") + ".");
                    }
                }
            }
        }

        private static string KeyWords(bool fwd, bool back, bool side)
        {
            // Trim removes the trailing space; with no key and no run, the result is "none".
            string s = (fwd ? "forward " : "") + (back ? "back " : "") + (side ? "sideways " : "") + (s_runKey ? "run" : "");
            s = s.Trim();
            return s.Length > 0 ? s : "none";
        }

        private static void Report(bool end, string why)
        {
            // A window is written only for watched rides, with more than 10 samples and below the
            // session cap. Otherwise it is silently dropped below, but the counters still reset.
            if (s_watched && n > 10 && s_reports < MostReports)
            {
                s_reports++;
                s_rideReports++;
                Sadle sadle = s_sadle;
                float max = sadle != null ? sadle.GetMaxStamina() : 0f;
                float now = sadle != null ? sadle.GetStamina() : 0f;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("Riding watch: " + s_name + " for " + (Time.time - s_from).ToString("0") + " s:"
                    + " speed " + (speedSum / n).ToString("0.0") + " m/s on average, at most " + speedMax.ToString("0.0")
                    + "; on land " + RideRules.Pct(land, n) + ", in water " + RideRules.Pct(water, n)
                    + ", swimming " + RideRules.Pct(swim, n) + ", on the ground " + RideRules.Pct(ground, n));
                if (depthN > 0)
                {
                    sb.Append(" (its feet " + (depthSum / depthN).ToString("0.00") + " m under the surface on average, "
                        + depthMin.ToString("0.00") + " to " + depthMax.ToString("0.00")
                        + "; your seat " + (seatSum / depthN).ToString("0.00") + " m above it)");
                }
                sb.Append("; sliding " + RideRules.Pct(sliding, n) + " (slippage " + (slippageSum / n).ToString("0.00") + " on average)");
                if (slopeN > 0)
                {
                    sb.Append("; the ground under it was " + (gameSlopeSum / slopeN).ToString("0") + " degrees steep on average by the game's count, "
                        + (trueSlopeSum / slopeN).ToString("0") + " truly, and steeper than the " + RideRules.RiddenSlideAngle.ToString("0")
                        + " a ridden creature slides on " + RideRules.Pct(gameOver, slopeN)
                        + " of its time on the ground as its sliding counted it (with True slope for resized creatures), "
                        + RideRules.Pct(trueOver, slopeN) + " truly");
                }
                sb.Append("; slipping on ice " + RideRules.Pct(slip, n) + "; walking around on its own " + RideRules.Pct(roam, n));
                sb.Append("; your keys: forward " + RideRules.Pct(keyFwd, n) + ", back " + RideRules.Pct(keyBack, n)
                    + ", sideways " + RideRules.Pct(keySide, n) + ", none " + RideRules.Pct(keyNone, n) + ", run " + RideRules.Pct(keyRun, n));
                if (keyed > 0)
                {
                    sb.Append("; while you pressed a movement key its own move was " + (keyedMoveSum / keyed).ToString("0.00")
                        + " on average (over 0.1 " + RideRules.Pct(keyedMove, keyed)
                        + "), the game's walking or swimming aimed for (before any sliding) " + (keyedAimSum / keyed).ToString("0.0")
                        + " m/s and it went " + (keyedSpeedSum / keyed).ToString("0.0"));
                }
                sb.Append("; the game told it to");
                for (int i = 0; i < s_modes.Length; i++)
                {
                    sb.Append((i == 0 ? " " : ", ") + Modes[i] + " " + RideRules.Pct(s_modes[i], n));
                }
                if (steer > 0)
                {
                    sb.Append("; while told to go it faced within " + LaterWindow.ToString("0") + " degrees of where you steered "
                        + RideRules.Pct(faceOk, steer) + " of the time (worst " + faceMax.ToString("0") + " degrees), moved that way "
                        + RideRules.Pct(moveOk, moveN) + " of its moving time, and stood still (under 0.3 m/s) " + RideRules.Pct(stuck, steer));
                }
                sb.Append("; it turned " + (dtSum > 0f ? (turnSum / n).ToString("0") : "0") + " degrees a second on average, at most " + turnMax.ToString("0"));
                if (max > 0f)
                {
                    sb.Append("; stamina " + (100f * staminaFrom / max).ToString("0") + "% -> " + (100f * now / max).ToString("0") + "%");
                }
                if (end)
                {
                    sb.Append("; you got off: " + (why ?? "?"));
                }
                // The report that reaches the cap says so. After it, only Off's short lines about
                // getting off can still appear.
                if (s_reports == MostReports)
                {
                    sb.Append(". That was the last of " + MostReports + " riding watch reports this session; from now on only why you get off is written");
                }
                PackBeastsPlugin.Log.LogInfo(sb.Append('.').ToString());
            }
            // Always starts a new window. The next deadline is 4 s while fewer than six reports of
            // this ride were written, then 15 s. Dropped windows do not count toward those six.
            ClearWindow();
            s_from = Time.time;
            s_next = Time.time + (s_rideReports < FirstReports ? FirstWindow : LaterWindow);
            if (s_sadle != null)
            {
                // Stamina at the window's start, for the next report's "% -> %".
                staminaFrom = s_sadle.GetStamina();
            }
        }

        /// <summary>
        /// Runs before the game stops control, so the saddle can still be read from the player.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof (Player), "StopDoodadControl")]
        private static void Off(Player __instance)
        {
            if (s_failed || __instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                Sadle sadle = __instance.GetDoodadController() as Sadle;
                if (sadle == null)
                {
                    return;
                }
                // The methods that led to this call, used to tell why the rider got off.
                List<string> callers = Callers();
                bool gone = sadle == null;
                float distance = !gone && sadle.m_attachPoint != null ? Vector3.Distance(__instance.transform.position, sadle.m_attachPoint.position) : 0f;
                // WhyOff gets the callers, the distance from player to seat and the player's
                // interact reach.
                string why = RideRules.WhyOff(callers, distance, __instance.m_maxInteractDistance, gone);
                Character mount = !gone ? sadle.GetCharacter() : null;
                // On a watched ride with enough samples and below the cap, the reason goes into a
                // final full report. Any other ride, watched or not, gets a short line, up to
                // MostOffs in a session.
                if (ReferenceEquals(sadle, s_sadle) && s_watched && n > 10 && s_reports < MostReports)
                {
                    Report(true, why);
                }
                else if (s_offs < MostOffs)
                {
                    s_offs++;
                    string state = "";
                    if (mount != null)
                    {
                        Vector3 v = mount.GetComponent<Rigidbody>() != null ? mount.GetComponent<Rigidbody>().linearVelocity : Vector3.zero;
                        state = " (it was " + (mount.IsSwimming() ? "swimming" : mount.InWater() ? "in water" : "on land")
                            + ", going " + new Vector2(v.x, v.z).magnitude.ToString("0.0")
                            + " m/s, stamina " + sadle.GetStamina().ToString("0") + " of " + sadle.GetMaxStamina().ToString("0") + ")";
                    }
                    PackBeastsPlugin.Log.LogInfo("Riding watch: you got off the " + (mount != null ? Utils.GetPrefabName(mount.gameObject) : "mount") + ": " + why + state + ".");
                }
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("Riding watch: naming why you got off failed: " + ex.Message);
            }
            finally
            {
                // In finally so that the ride's state is wiped even if naming the reason failed;
                // the next ride then starts clean through Start.
                Clear();
            }
        }

        private static List<string> Callers()
        {
            List<string> found = new List<string>();
            // StackTrace(1) skips this method's own frame.
            System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace(1, false).GetFrames();
            if (frames == null)
            {
                return found;
            }
            foreach (System.Diagnostics.StackFrame frame in frames)
            {
                System.Reflection.MethodBase method = frame.GetMethod();
                if (method == null)
                {
                    continue;
                }
                string name = (method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name;
                // Strips "DMD<", ">" and "::" and cuts from "_Patch" on, so
                // "DMD<Type::Method_Patch1>" reads "Type.Method".
                name = name.Replace("DMD<", "").Replace(">", "").Replace("::", ".");
                int at = name.IndexOf("_Patch", StringComparison.Ordinal);
                if (at > 0)
                {
                    name = name.Substring(0, at);
                }
                // Frames of StopDoodadControl and of this class are skipped; at most four callers
                // are kept.
                if (name.IndexOf("StopDoodadControl", StringComparison.Ordinal) < 0 && !name.StartsWith("MountWatch.", StringComparison.Ordinal))
                {
                    found.Add(name);
                    if (found.Count >= 4)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Ends the current ride: drops the cached saddle, mount and body and any running push or
        /// trace, and zeroes the window. Session counters are left as they are.
        /// </summary>
        private static void Clear()
        {
            s_sadle = null;
            s_mount = null;
            s_body = null;
            s_watched = false;
            s_tracing = false;
            s_traceFrom = -1f;
            s_havePos = false;
            s_sampledAt = -100f;
            s_pushKind = s_lastKeys = 0;
            ClearWindow();
        }

        /// <summary>
        /// Zeroes every window counter and sum; called after each Report and by Clear.
        /// </summary>
        private static void ClearWindow()
        {
            n = land = water = swim = slip = roam = stuck = steer = faceOk = moveN = moveOk = depthN = 0;
            keyFwd = keyRun = keySide = keyBack = keyNone = ground = sliding = keyed = keyedMove = slopeN = gameOver = trueOver = 0;
            Array.Clear(s_modes, 0, s_modes.Length);
            dtSum = speedSum = speedMax = depthSum = depthMin = depthMax = seatSum = faceMax = turnSum = turnMax = 0f;
            trueSlopeSum = gameSlopeSum = keyedSpeedSum = keyedAimSum = keyedMoveSum = slippageSum = 0f;
            haveYaw = false;
        }
    }
}
