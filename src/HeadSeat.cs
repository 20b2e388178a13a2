/*
 * Decides which creatures seat their rider on the head by default, places a head seat and the
 * camera, and logs how they followed. Default spots are read from a Creature:Spot setting into a
 * cached map. Lookup and TryDefault answer from that map, and TouchSpot uses it to let you get on
 * at a lower back spot. OnHead, Upright, CameraStep and OldStep are the per-frame arithmetic for
 * the seat and the camera. Watch collects position ranges into static state over windows of at
 * least six seconds and logs now and then. Drawing hooks Camera.onPreCull so BeforeDrawn can
 * measure the drawn gap once a frame, and HeadCamera adds the camera shift set that same frame to
 * the game's eye position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    ///     Head seats: which creatures seat their rider on the head by default, where the seat and the camera go,
    ///     and log lines on how they followed.
    /// </summary>
    internal static class HeadSeat
    {
        /// <summary>Creature:Spot pairs that give a creature its spot unless Spot per creature names it.</summary>
        internal static ConfigEntry<string> DefaultSpots;
        /// <summary>
        /// When null, TellStart counts the seat as steady.
        /// </summary>
        internal static ConfigEntry<bool> Steady;
        /// <summary>
        /// Seconds the camera spring takes to follow, limited to 0 to 3 by its range; 0 or less
        /// makes CameraStep return the seat exactly.
        /// </summary>
        internal static ConfigEntry<float> SteadyCamera;

        /// <summary>
        /// Parsed copy of DefaultSpots. TryDefault rebuilds it when it is null or when s_mapText no
        /// longer matches the setting's text. TouchSpot returns spots unchanged while it is still
        /// null.
        /// </summary>
        private static Dictionary<string, HandleSpot> s_map;
        private static string s_mapText;
        /// <summary>
        /// Prefabs already announced in the log, so each is told once; no more are added after 64.
        /// </summary>
        private static readonly HashSet<string> s_told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The most the steadied camera may be from your seat, in metres.</summary>
        internal const float CamGap = 1.5f;

        /// <summary>Easing times (seconds) per axis of a head seat while Steady seat is off.</summary>
        internal const float OldSide = 0.6f;
        /// <summary>
        /// The up/down and along easing times are far shorter than the side one, so on a head with
        /// Steady seat off the seat trails mostly side to side.
        /// </summary>
        internal const float OldUp = 0.12f;
        internal const float OldAlong = 0.08f;

        /// <summary>
        ///     Seat watch lines: one per WatchSeconds of riding at WatchSpeed m/s or more, at least WatchGap seconds
        ///     apart, at most WatchMost for head seats and WatchMostOther for the rest.
        /// </summary>
        internal const float WatchSeconds = 6f;
        internal const float WatchGap = 20f;
        internal const float WatchSpeed = 1f;
        internal const int WatchMost = 10;
        internal const int WatchMostOther = 5;
        /// <summary>
        /// Lines already written for head seats and for other seats. Once a count reaches its cap,
        /// Watch returns at once, and nothing shown lowers the counts again.
        /// </summary>
        private static int s_watchSaid;
        private static int s_watchSaidOther;
        private static float s_watchNext;
        /// <summary>
        /// Handle being watched. A different handle, or a change of steady, starts a new window
        /// without sampling that frame.
        /// </summary>
        private static RidingHandle s_watchOn;
        private static float s_watchFrom;
        private static float s_watchDist;
        private static Vector3 s_watchLast;
        private static bool s_watchSteady;
        /// <summary>
        /// Bounding boxes of bone, seat and camera positions over the current window; Restart
        /// empties them.
        /// </summary>
        private static readonly Range s_bone = new Range();
        private static readonly Range s_seat = new Range();
        private static readonly Range s_cam = new Range();
        private static float s_gapMax;
        private static float s_camGapMax;
        private static int s_camFrames;

        /// <summary>
        /// Axis-aligned bounding box of added points. It starts inverted (Min at +MaxValue, Max at
        /// -MaxValue), so the first Add sets both corners to that point.
        /// </summary>
        internal sealed class Range
        {
            public Vector3 Min = Vector3.one * float.MaxValue;
            public Vector3 Max = -Vector3.one * float.MaxValue;

            public void Add(Vector3 v)
            {
                Min = Vector3.Min(Min, v);
                Max = Vector3.Max(Max, v);
            }

            public Vector3 Span
            {
                // Max.x below Min.x only while nothing was added, so an empty range spans zero
                // rather than a huge negative size.
                get { return Max.x < Min.x ? Vector3.zero : Max - Min; }
            }
        }

        /// <summary>
        /// Prefabs already told that you get on at the back, capped at 64 like s_told.
        /// </summary>
        private static readonly HashSet<string> s_toldTouch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// s_drawFrame is the frame Drawing last ran. s_drawSeen is the last frame already
        /// measured, because onPreCull fires once per camera and the gap should count once per
        /// frame.
        /// </summary>
        private static int s_drawFrame = -1;
        private static int s_drawSeen = -1;
        private static RidingHandle s_drawOn;
        private static int s_drawN;
        private static float s_drawMax;
        private static float s_drawSum;
        /// <summary>
        /// Guards the onPreCull subscription so it is added once, however often Drawing runs.
        /// </summary>
        private static bool s_drawHooked;
        private static bool s_drawFailed;

        /// <summary>
        /// Until this runs, DefaultSpots is null and TryDefault finds no spot for any creature.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            DefaultSpots = cfg.Bind("5 - Riding handle",
                "Default spot per creature",
                "Troll:Head, TrollFrost:Head",
                new ConfigDescription(
                    "Spots some creatures give their rider unless Spot per creature names them, as"
                    + " Creature:Spot pairs separated by commas (Spot is Back, Shoulders or Head). By default"
                    + " trolls (Troll, and the frost troll TrollFrost) seat you on top of their head, upright (see"
                    + " Steady seat), instead of on their swaying back. You get on as before, by looking at the"
                    + " top of its back (a troll's head is out of your reach from the ground). A name also"
                    + " counts for the variants that add an underscore and more to it, so Troll counts for"
                    + " Troll_Summoned too unless that has its own entry. Creature names are the game's prefab"
                    + " names. Which spot a creature gets: its entry in Spot per creature first, then its entry here,"
                    + " then Handle spot. Changes right away, except on a creature someone is riding (that one changes"
                    + " when they get off). Empty: every creature goes by"
                    + " Spot per creature and Handle spot, as in PackBeasts 1.6.12.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Steady = cfg.Bind("5 - Riding handle",
                "Steady seat", true,
                "On a creature's head with a riding handle (a troll's, by default: see Default spot per creature) you move with its head:"
                + " your seat is on top of the head every frame, wherever the head goes as it walks, runs and attacks, so you"
                + " never hang beside it. You stay upright and face where its body faces: you never nod, roll or turn with the"
                + " head. The camera follows a calmer copy of your seat (see Steady camera on a head), so it doesn't sway"
                + " with every step. Head seats only: on a back or on shoulders (also those of creatures that stand upright,"
                + " such as dvergr, skeletons, greydwarfs and fenrings) your seat goes by Steady seat on the back, whether this"
                + " is on or off. The log says how much the spot under you moved and how much your"
                + " seat and the camera did"
                + " (Seat watch lines). Changes right away. Off: on a head too, your seat follows the spot smoothed, as in"
                + " PackBeasts 1.6.12 (side to side over about half a second), so on a troll's"
                + " swaying head you trail beside it. (PackBeasts 1.6.13 to 1.7.1 followed a head more slowly still.)");
            SteadyCamera = cfg.Bind("5 - Riding handle",
                "Steady camera on a head", CamGap,
                new ConfigDescription(
                    "With Steady seat (on a creature's head) or Steady seat on the back (on its back or shoulders): how slowly the"
                    + " camera follows your seat, in seconds (0-3). Your seat moves with the head or back exactly: a troll's head"
                    + " sways up to a metre and a half from side to side and bobs with every step, and a dragon's back bobs with"
                    + " every wing beat; the camera follows a softly sprung copy of your seat instead, so it stays calm while you"
                    + " see yourself ride. It always keeps up with the creature itself (walking, running, turning): only the head's"
                    + " or back's own swaying and bobbing is smoothed, and the camera is never more than "
                    + CamGap.ToString("0.0", CultureInfo.InvariantCulture) + " m from where it would be without this. Not in first person (the camera"
                    + " in your head goes where your head goes). Larger: calmer, and slower to follow the head's big"
                    + " moves (an attack). 0: the camera follows you exactly, as in the game. Changes right away.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Dropping the cached map and the told set makes the next TryDefault reparse the new
            // text and log each creature again. Then every handle is rebuilt.
            DefaultSpots.SettingChanged += delegate
            {
                s_map = null;
                s_told.Clear();
                RidingHandle.RebuildAll();
            };
        }

        /// <summary>Reads Creature:Spot (or Creature=Spot) pairs separated by commas; entries that don't read go to <paramref name="bad"/>.</summary>
        internal static Dictionary<string, HandleSpot> Parse(string text, List<string> bad = null)
        {
            // Creature names match regardless of case, so "troll:head" counts for Troll.
            Dictionary<string, HandleSpot> map = new Dictionary<string, HandleSpot>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? "").Split(','))
            {
                string entry = part.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                // Both ':' and '=' separate. An entry with two separators, such as
                // "Troll:Head:Back", splits into three parts and is reported as bad.
                string[] pair = entry.Split(new char[] { ':', '=' });
                HandleSpot spot;
                // Enum.TryParse also accepts numbers, so IsDefined is what rejects an entry like
                // "Troll:7" whose number names no spot. A spot name that parses, in any case, is
                // kept.
                if (pair.Length == 2 && pair[0].Trim().Length > 0
                    && Enum.TryParse(pair[1].Trim(), true, out spot) && Enum.IsDefined(typeof(HandleSpot), spot))
                {
                    // A name given twice keeps its last entry.
                    map[pair[0].Trim()] = spot;
                }
                else if (bad != null)
                {
                    bad.Add(entry);
                }
            }
            return map;
        }

        /// <summary>The entry for a prefab, or for the name it extends by an underscore and more (Troll for Troll_Summoned).</summary>
        internal static bool Lookup(Dictionary<string, HandleSpot> map, string prefab, out HandleSpot spot, out string name)
        {
            // Back and a null name are what callers see when nothing matches.
            spot = HandleSpot.Back;
            name = null;
            if (map == null || map.Count == 0 || string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            // Drops one underscore part at a time. "Troll_Summoned_2" tries "Troll_Summoned_2",
            // then "Troll_Summoned", then "Troll", and the first found wins, so a longer entry
            // beats a shorter one.
            string key = prefab;
            while (key.Length > 0)
            {
                if (map.TryGetValue(key, out spot))
                {
                    name = key;
                    return true;
                }
                int cut = key.LastIndexOf('_');
                // No underscore, or only a leading one, ends the search, so a name is never cut
                // down to nothing.
                if (cut <= 0)
                {
                    break;
                }
                key = key.Substring(0, cut);
            }
            return false;
        }

        /// <summary>The spot to use when your Default spot per creature names the creature (trolls get their head).</summary>
        internal static bool TryDefault(string prefab, out HandleSpot spot)
        {
            spot = HandleSpot.Back;
            if (DefaultSpots == null)
            {
                return false;
            }
            string raw = DefaultSpots.Value ?? "";
            // Parsing happens only when the text changed, so the lookup on every other call costs
            // just the string comparison.
            if (s_map == null || s_mapText != raw)
            {
                List<string> bad = new List<string>();
                s_map = Parse(raw, bad);
                s_mapText = raw;
                if (bad.Count > 0)
                {
                    PackBeastsPlugin.Log.LogWarning("Default spot per creature: skipped " + string.Join(", ", bad.ToArray())
                        + " (each entry is Creature:Spot, Spot being Back, Shoulders or Head).");
                }
            }
            string entry;
            if (!Lookup(s_map, prefab, out spot, out entry))
            {
                return false;
            }
            // The first time each prefab gets its default spot, one info line says where the spot
            // came from.
            if (s_told.Count < 64 && s_told.Add(prefab))
            {
                PackBeastsPlugin.Log.LogInfo("Seat: the " + prefab + " seats its rider on its " + SpotWord(spot)
                    + " (Default spot per creature: " + entry + ":" + spot + (string.Equals(entry, prefab, StringComparison.OrdinalIgnoreCase) ? "" : ", which counts for " + prefab)
                    + "; Spot per creature doesn't name it; Handle spot is "
                    + (RidingHandles.Spot == null ? "?" : RidingHandles.Spot.Value.ToString()) + ").");
            }
            return true;
        }

        /// <summary>
        /// Any spot other than Head or Shoulders reads as "back".
        /// </summary>
        internal static string SpotWord(HandleSpot spot)
        {
            switch (spot)
            {
                case HandleSpot.Head:
                    return "head";
                case HandleSpot.Shoulders:
                    return "shoulders";
                default:
                    return "back";
            }
        }

        /// <summary>
        ///     For a head seat given by Default spot per creature: you get on at the creature's back spot when that
        ///     is lower than the head (a head is out of reach from the ground); otherwise the spot as it is.
        /// </summary>
        internal static HandleSpots.Spot TouchSpot(string prefab, Transform root, HandleSpot want, HandleSpots.Spot spot)
        {
            // Every early return hands back the spot unchanged. The back spot is used only for a
            // head spot (kind 'h') that came from the default map, not from Spot per creature, on
            // a creature with a Back row.
            HandleSpot defaultWant;
            Dictionary<HandleSpot, HandleSpots.Row> rows;
            HandleSpots.Spot back;
            try
            {
                if (spot == null || want != HandleSpot.Head || spot.Kind != 'h'
                    || s_map == null || RidingHandles.NamesOwn(prefab))
                {
                    return spot;
                }
                string entry;
                if (!Lookup(s_map, prefab, out defaultWant, out entry) || defaultWant != HandleSpot.Head)
                {
                    return spot;
                }
                rows = HandleSpots.RowsFor(prefab);
                if (rows == null || !rows.ContainsKey(HandleSpot.Back))
                {
                    return spot;
                }
                back = HandleSpots.Find(prefab, root, HandleSpot.Back, out entry);
                // The back is used only when its seat is lower. For example, a back at 2.1 m and a
                // head at 3.4 m give the back; a back at or above the head keeps the head.
                if (back == null || back.SeatRoot.y >= spot.SeatRoot.y)
                {
                    return spot;
                }
                if (s_toldTouch.Count < 64 && s_toldTouch.Add(prefab))
                {
                    Player me = Player.m_localPlayer;
                    PackBeastsPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                        "Seat: you get on the {0} by looking at its back ({1:0.00} m up)"
                        + ", where you got on before; you ride on its head ({2:0.00} m up), which is out of reach from the"
                        + " ground (your reach {3} m from your eyes).",
                        prefab, back.SeatRoot.y, spot.SeatRoot.y,
                        me != null ? me.m_maxInteractDistance.ToString("0.0", CultureInfo.InvariantCulture) : "?"));
                }
                return back;
            }
            catch (Exception e)
            {
                // Any failure falls back to the head spot itself, so getting on still works.
                PackBeastsPlugin.Log.LogDebug("Seat: finding where to get on failed: " + e.Message);
                return spot;
            }
        }

        /// <summary>
        /// Only kind 'h' spots count as head seats for Steady seat and for the watch caps.
        /// </summary>
        internal static bool SteadyKind(char kind)
        {
            return kind == 'h';
        }

        /// <summary>Your seat on a head: upright, facing the spot's horizontal heading, at the offset from the spot turned that way.</summary>
        internal static void OnHead(Vector3 spot, Quaternion turn, Vector3 off, out Vector3 at, out Quaternion facing)
        {
            // The offset turns with the heading alone, so the head nodding or rolling never swings
            // the seat around the spot.
            facing = Upright(turn);
            at = spot + (facing * off);
        }

        /// <summary>
        ///     A turn's horizontal heading as an upright rotation. A turn looking straight up or down goes by its up
        ///     direction instead.
        /// </summary>
        internal static Quaternion Upright(Quaternion turn)
        {
            // Only the forward direction's heading is kept. When forward is within 1e-4 of
            // vertical it has no heading, so the up direction gives it instead.
            Vector3 forward = turn * Vector3.forward;
            if (forward.x * forward.x + forward.z * forward.z < 1e-8f)
            {
                Vector3 up = turn * Vector3.up;
                // Pitched straight down from facing +z, up points +z, so up is used. Pitched
                // straight up, up points -z, so its negation restores the heading.
                forward = forward.y < 0f ? up : -up;
            }
            // Yaw from +z toward +x, built as a rotation about Y with half-angle sine and cosine.
            // Forward (1,0,0) gives atan2(1,0) = 90 degrees.
            float half = 0.5f * Mathf.Atan2(forward.x, forward.z);
            return new Quaternion(0f, Mathf.Sin(half), 0f, Mathf.Cos(half));
        }

        /// <summary>
        ///     The camera's place this frame: exactly the seat when <paramref name="time"/> is zero or less,
        ///     otherwise a damped spring (velocity <paramref name="vel"/>) pulled toward <paramref name="seat"/> over
        ///     <paramref name="dt"/> seconds, never past the seat and never more than <see cref="CamGap"/> from it.
        /// </summary>
        internal static Vector3 CameraStep(Vector3 cam, ref Vector3 vel, Vector3 seat, float dt, float time)
        {
            // Zero time snaps to the seat and clears the velocity, so turning it back on later
            // starts at rest.
            if (time <= 0f)
            {
                vel = Vector3.zero;
                return seat;
            }
            // With no time passed, the camera and its velocity stay as they are.
            if (dt <= 0f)
            {
                return cam;
            }
            // Critically damped spring with stiffness 2/time. The factor is the cubic
            // approximation of exp(-q) that Unity's SmoothDamp uses. With time 1.5 and dt 0.02: a
            // = 1.333, q = 0.0267, factor = 0.9737, against exp(-q) = 0.9737.
            float a = 2f / time;
            float q = a * dt;
            float factor = 1f / (1f + q + 0.48f * q * q + 0.235f * q * q * q);
            Vector3 gap = cam - seat;
            Vector3 delta = (vel + (a * gap)) * dt;
            vel = (vel - (a * delta)) * factor;
            Vector3 next = seat + ((gap + delta) * factor);
            // A positive dot product means the next place lies beyond the seat, seen from where
            // the camera was.
            if (Vector3.Dot(seat - cam, next - seat) > 0f)
            {
                next = seat;           // overshot the seat, so settle on it, not past it
                vel = Vector3.zero;
            }
            Vector3 keep = next - seat;
            float far = keep.magnitude;
            // A camera left 3 m behind is pulled to 1.5 m along the same direction. Its velocity
            // is kept.
            if (far > CamGap)
            {
                next = seat + (keep * (CamGap / far));
            }
            return next;
        }

        /// <summary>A head seat's place while Steady seat is off: the seat eased toward the bone, per axis.</summary>
        internal static Vector3 OldStep(Vector3 seat, Vector3 bone, float dt)
        {
            // No time passed leaves the seat where it is.
            if (dt <= 0f)
            {
                return seat;
            }
            // Each axis closes 1 - exp(-dt/T) of its gap per frame. At dt 0.02 that is about 3.3%
            // side to side, 15% up and down and 22% along.
            seat.x = Mathf.Lerp(seat.x, bone.x, 1f - Mathf.Exp(-dt / OldSide));
            seat.y = Mathf.Lerp(seat.y, bone.y, 1f - Mathf.Exp(-dt / OldUp));
            seat.z = Mathf.Lerp(seat.z, bone.z, 1f - Mathf.Exp(-dt / OldAlong));
            return seat;
        }

        /// <summary>
        /// cameraReady comes from the caller. Whatever fails while building the line is logged at
        /// debug and never stops start-up.
        /// </summary>
        internal static void TellStart(bool cameraReady)
        {
            try
            {
                var steady = Steady == null || Steady.Value;
                var cam = SteadyCamera == null ? 0f : SteadyCamera.Value;
                FileLog.Info(PackBeastsPlugin.Log, "Head seats: "
                    + (steady
                        ? "Steady seat on: on a creature's head your seat is on the head every frame, upright, facing"
                          + " where its body faces; " + (!cameraReady ? "the camera couldn't be steadied (see the warning above), so it follows you exactly, as in the game."
                          : cam > 0f ? "the camera follows a steadied copy of your seat (Steady camera on a head "
                            + cam.ToString("0.0#", CultureInfo.InvariantCulture) + " s, at most " + CamGap.ToString("0.0", CultureInfo.InvariantCulture)
                            + " m from it, not in first person)." : "the camera follows you exactly (Steady camera on a head 0).")
                        : "Steady seat off: on a head your seat follows the spot smoothed (side to side most)"
                          + " and the camera follows you, as in PackBeasts 1.6.12."));
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Head seats: the start line failed: " + e.Message);
            }
        }

        /// <summary>Every frame while riding: how the spot under you moved and how your seat and the camera followed, logged now and then.</summary>
        internal static void Watch(RidingHandle h, Transform root, string prefab, HandleSpots.Spot spot, bool steady, Vector3 bone, Vector3 seat, bool camOn, Vector3 cam)
        {
            // Each frame adds one sample to the current window. The window is logged when it is
            // long enough and fast enough, then restarted.
            if (root == null || spot == null)
            {
                return;
            }
            var headSeat = SteadyKind(spot.Kind);
            if (headSeat ? s_watchSaid >= WatchMost : s_watchSaidOther >= WatchMostOther)
            {
                return;
            }
            var now = Time.time;
            if (h != s_watchOn || steady != s_watchSteady)
            {
                s_watchOn = h;
                s_watchSteady = steady;
                Restart(root, now);
                return;
            }
            var step = Vector3.Distance(root.position, s_watchLast);
            s_watchLast = root.position;
            // The creature's root moving over 5 m in one frame starts a new window, so a teleport
            // adds no distance or spans.
            if (step > 5f)
            {
                Restart(root, now);                     // a jump between two places, not the creature's own move
                return;
            }
            s_watchDist += step;
            s_bone.Add(bone);
            s_seat.Add(seat);
            s_gapMax = Mathf.Max(s_gapMax, (seat - bone).magnitude);
            if (camOn)
            {
                s_cam.Add(cam);
                s_camGapMax = Mathf.Max(s_camGapMax, (cam - seat).magnitude);
                s_camFrames++;
            }
            var elapsed = now - s_watchFrom;
            // Samples keep adding until the window reaches WatchSeconds (6 s).
            if (elapsed < WatchSeconds)
            {
                return;
            }
            var speed = s_watchDist / Mathf.Max(0.01f, elapsed);
            // A line needs an average of at least 1 m/s and 20 s since the last line. Either way
            // the window is dropped below, so a slow or too-early window is never logged later.
            if (speed >= WatchSpeed && now >= s_watchNext)
            {
                if (headSeat)
                {
                    s_watchSaid++;
                }
                else
                {
                    s_watchSaidOther++;
                }
                s_watchNext = now + WatchGap;
                // Spans go from metres to centimetres. The format takes y first, as up and down.
                var b = s_bone.Span * 100f;
                var sp = s_seat.Span * 100f;
                var c = s_cam.Span * 100f;
                var sel = RidingHandles.SpotFor(prefab);
                var camTime = SteadyCamera == null ? 0f : SteadyCamera.Value;
                var placeW = !headSeat || !steady ? ""
                    : s_camFrames > 0
                        ? string.Format(CultureInfo.InvariantCulture,
                            "; the camera followed a steadied copy of your seat (Steady camera on a head {0:0.0#} s):"
                            + " it moved {1:0}, {2:0} and {3:0} cm and was at most {4:0} cm from your seat{5}",
                            camTime, c.y, c.x, c.z, s_camGapMax * 100f, HeadCamera.FirstPersonNote())
                        : camTime <= 0f ? "; the camera followed you exactly (Steady camera on a head 0)"
                        : !HeadCamera.Ready ? "; the camera followed you exactly (it couldn't be steadied: see the start of the log)"
                        : "; the camera followed you exactly";
                var drawW = s_drawN > 0
                    ? string.Format(CultureInfo.InvariantCulture,
                        "; as drawn, you were at most {0:0} cm off your place on the spot"
                        + " ({1:0.0} cm on average, just before each frame was drawn)",
                        s_drawMax * 100f, s_drawSum / s_drawN * 100f)
                    : "";
                // Index {14} (drawW) comes before {13} (placeW), so the drawn-gap note is printed
                // ahead of the camera note.
                PackBeastsPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "Seat watch: riding the {0} on its {1} (your seat hangs on its {2} bone), {3:0} s at {4:0.0} m/s:"
                    + " the spot under you moved {5:0} cm up and down, {6:0} cm side to side and {7:0} cm forward and"
                    + " back; your seat moved {8:0}, {9:0} and {10:0} cm and was at most {11:0} cm from the spot ({12}){14}{13}.",
                    prefab, HeadSeat.SpotWord(sel), spot.SeatBone == null ? "?" : spot.SeatBone.name,
                    elapsed, speed, b.y, b.x, b.z, sp.y, sp.x, sp.z, s_gapMax * 100f,
                    !headSeat ? "not a head seat: it follows the spot as in 1.6.12; Steady seat counts for head seats only"
                    : steady ? "Steady seat on: on the head every frame, upright, facing where its body faces"
                    : "Steady seat off: it follows the spot smoothed, as in 1.6.12", placeW, drawW));
            }
            Restart(root, now);
        }

        /// <summary>
        /// HeadCamera's counts are reset too, so FirstPersonNote covers the same window as the
        /// ranges.
        /// </summary>
        private static void Restart(Transform root, float now)
        {
            s_watchFrom = now;
            s_watchDist = 0f;
            s_watchLast = root.position;
            s_bone.Min = s_seat.Min = s_cam.Min = Vector3.one * float.MaxValue;
            s_bone.Max = s_seat.Max = s_cam.Max = -Vector3.one * float.MaxValue;
            s_gapMax = s_camGapMax = 0f;
            s_camFrames = 0;
            s_drawN = 0;
            s_drawMax = s_drawSum = 0f;
            HeadCamera.ResetCounts();
        }

        /// <summary>
        ///     Remembers who's riding this frame, so where they are drawn can be measured just before the frame is
        ///     drawn.
        /// </summary>
        internal static void Drawing(RidingHandle h)
        {
            // Must run each frame while riding: BeforeDrawn measures only on the frame Drawing
            // last recorded.
            s_drawOn = h;
            s_drawFrame = Time.frameCount;
            if (s_drawHooked)
            {
                return;
            }
            s_drawHooked = true;
            Camera.onPreCull += BeforeDrawn;
        }

        private static void BeforeDrawn(Camera cam)
        {
            int frame = Time.frameCount;
            // Skips further cameras in an already measured frame, frames without Drawing, and
            // having no rider.
            if (frame == s_drawSeen || frame != s_drawFrame || s_drawOn == null)
            {
                return;
            }
            s_drawSeen = frame;
            try
            {
                float gap;
                if (!s_drawOn.DrawnGap(out gap))
                {
                    // A false DrawnGap counts nothing, so the average covers measured frames only.
                    return;
                }
                s_drawN++;
                s_drawSum += gap;
                if (gap > s_drawMax)
                {
                    s_drawMax = gap;
                }
            }
            catch (Exception e)
            {
                // The first failure alone is logged, and later ones are silent.
                if (!s_drawFailed)
                {
                    s_drawFailed = true;
                    PackBeastsPlugin.Log.LogDebug("Seat watch: measuring where you are drawn failed: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    ///     Shifts the game camera's eye position by the shift set this frame (the steadied camera on a seat); not in
    ///     first person, where the camera stays in your head.
    /// </summary>
    internal static class HeadCamera
    {
        /// <summary>
        /// Set by Prepare; false when the game's camera method or its distance field don't match.
        /// </summary>
        internal static bool Ready;
        private static Vector3 s_shift;
        private static int s_used;
        private static int s_firstPerson;
        private static bool s_failed;
        /// <summary>
        /// Frame of the last Set. Steady adds the shift only in that same frame, so a shift not
        /// renewed stops applying.
        /// </summary>
        private static int s_frame = -1;

        internal static void Set(Vector3 shift)
        {
            s_shift = shift;
            s_frame = Time.frameCount;
        }

        internal static void ResetCounts()
        {
            s_used = s_firstPerson = 0;
        }

        /// <summary>
        /// Share of first-person frames among the frames that saw a shift. 30 first-person and 90
        /// shifted frames give 25%.
        /// </summary>
        internal static string FirstPersonNote()
        {
            if (s_firstPerson <= 0)
            {
                return "";
            }
            return string.Format(CultureInfo.InvariantCulture,
                " (in first person {0:0}% of the frames: there the camera stays in your head)",
                100f * s_firstPerson / Math.Max(1, s_firstPerson + s_used));
        }

        /// <summary>
        /// Returning false makes Harmony skip this class's patch. It requires a parameterless
        /// GetOffsetedEyePos returning Vector3 and a float m_distance.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            try
            {
                MethodInfo eye = AccessTools.DeclaredMethod(typeof(GameCamera), "GetOffsetedEyePos", Type.EmptyTypes);
                FieldInfo distance = AccessTools.DeclaredField(typeof(GameCamera), "m_distance");
                Ready = eye != null && eye.ReturnType == typeof(Vector3) && distance != null && distance.FieldType == typeof(float);
                if (!Ready)
                {
                    PackBeastsPlugin.Log.LogWarning("Steady camera on a head: the game's camera code isn't as expected ("
                        + (eye == null || eye.ReturnType != typeof(Vector3) ? "GameCamera.GetOffsetedEyePos() " : "")
                        + (distance == null || distance.FieldType != typeof(float) ? "GameCamera.m_distance " : "")
                        + "not found), so on a head the camera follows you exactly, as in the game.");
                }
                return Ready;
            }
            catch (Exception e)
            {
                Ready = false;
                PackBeastsPlugin.Log.LogWarning("Steady camera on a head: checking the game's camera code failed (" + e.Message
                    + "), so on a head the camera follows you exactly, as in the game.");
                return false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "GetOffsetedEyePos")]
        private static void Steady(ref Vector3 __result, float ___m_distance)
        {
            try
            {
                if (s_frame != Time.frameCount)
                {
                    return;
                }
                if (___m_distance <= 0f)
                {
                    s_firstPerson++;
                    return;
                }
                __result += s_shift;
                s_used++;
            }
            catch (Exception e)
            {
                // Any failure is reported once, and the game's eye position stays as the game made
                // it.
                if (!s_failed)
                {
                    s_failed = true;
                    PackBeastsPlugin.Log.LogWarning("Steady camera on a head failed (reported once): " + e.Message);
                }
            }
        }
    }
}
