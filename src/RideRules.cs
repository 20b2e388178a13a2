using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PackBeasts
{
    // Pure rules for the riding helpers, with no game objects.
    internal static class RideRules
    {
        internal const float SeatAboveWater = 0.1f;
        internal const float GameSwimMargin = 0.4f;
        internal const float SwimKeepUnder = 0.1f;
        internal const float PlayerSlideAngle = 38f;
        internal const float RiddenSlideAngle = 45f;
        internal const float CreatureSlideAngle = 90f;
        internal const float ResizedAbove = 1.01f;
        internal const float FlyOwnBelow = 1.7f;
        internal const float FlyFullFrom = 6f;
        internal const float MaxFlyAhead = 36f;
        internal const float TopFlyDefault = 30f;
        internal const float OldTopFlyDefault = 25f;
        internal const float OldMaxFlyAhead = 30f;
        internal const float Step = 0.02f;
        internal const float Reached = 0.9f;
        const int MostSteps = 1500;
        internal const int SpeedStop = 0;
        internal const int SpeedWalk = 1;
        internal const int SpeedRun = 2;
        internal const int SpeedTurn = 3;
        internal const int SpeedNoChange = 4;
        internal const float Rest = 0.3f;

        // A creature is at home in the water only when it may swim, does not avoid water
        // and is not flying.
        internal static bool AtHomeInWater(bool canSwim, bool avoidWater, bool flying)
        {
            return canSwim && !avoidWater && !flying;
        }

        // The creature's own run speed, raised to `least` when that is set and higher.
        internal static float RunSpeed(float own, float least)
        {
            // A NaN `least` fails both comparisons, so the creature's own speed stands.
            return least > 0f && least > own ? least : own;
        }

        internal static float SwimSpeed(float ownSwim, float ownRun, float least)
        {
            // Written as a negation so that a NaN `least` also returns the creature's own swim
            // speed.
            if (!(least > 0f))
            {
                return ownSwim;
            }

            // With swim 3, run 7 and least 5, the result is 7, so a running swimmer is never
            // slower than on land.
            return Math.Max(ownSwim, Math.Max(least, ownRun));
        }

        // The seat is this far above the feet of a creature standing on firm ground.
        internal static float SwimDepthUnderRider(float ownDepth, float seatAboveFeet)
        {
            bool floored;
            return SwimDepthUnderRider(ownDepth, seatAboveFeet, out floored);
        }

        internal static float SwimDepthUnderRider(float ownDepth, float seatAboveFeet, out bool floored)
        {
            floored = false;
            // A creature with no swim depth, or a seat height that is not a number, keeps its own
            // depth.
            if (ownDepth <= 0f || float.IsNaN(seatAboveFeet) || float.IsInfinity(seatAboveFeet))
            {
                return ownDepth;
            }

            // The depth sits SwimKeepUnder below the seat, so the seat stays clear of the surface.
            // A seat 1.5 above the feet gives a depth of 1.4, which is then held between
            // SwimDepthFloor and the creature's own depth.
            float under = seatAboveFeet - SwimKeepUnder;
            float minimum = SwimDepthFloor(ownDepth);
            if (under < minimum)
            {
                floored = true;
                return minimum;
            }

            return Math.Min(under, ownDepth);
        }

        // A seat near the creature's own head would leave it no fighting depth.
        internal static float SwimDepthFloor(float ownDepth)
        {
            // This keeps the creature at least a quarter of its own depth under, or Rest less than
            // that depth, whichever is deeper. For depth 2 the floor is max(0.5, 1.7) = 1.7. For
            // depth 0.2 it is max(0.05, -0.1) = 0.05.
            return Math.Max(ownDepth * 0.25f, ownDepth - Rest);
        }

        // Whether a depth counts as swimming, with GameSwimMargin below the creature's own depth.
        internal static bool CountsAsSwimming(float depth, float ownDepth)
        {
            // With own depth 1, swimming starts past 0.6. The threshold never goes below 0.
            return depth > Math.Max(0f, ownDepth - GameSwimMargin);
        }

        // The horizontal angle between two directions; NaN when either is roughly still,
        // where the direction the creature faces stops meaning anything.
        internal static float FlatAngle(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            // The squared limit of 1e-6 means a horizontal length under 0.001.
            if (a.sqrMagnitude < 1e-6f || b.sqrMagnitude < 1e-6f)
            {
                return float.NaN;
            }

            return Vector3.Angle(a, b);
        }

        // The turn between the direction the creature faced and the one now, taken the short
        // way round, so a turn across 180 degrees is not read as a near whole circle.
        internal static float Turned(float yawBefore, float yawNow)
        {
            // From 350 to 10 this reads as 20, not -340.
            return Mathf.DeltaAngle(yawBefore, yawNow);
        }

        // Why the rider came off, read from the chain of callers. Checked in a fixed order,
        // because one removal may pass through the others.
        internal static string WhyOff(IList<string> callers, float distance, float allowed, bool saddleGone)
        {
            // Callers are joined into one string, so each check below is a plain substring test.
            string all = callers != null ? string.Join(" < ", callers) : "";
            Func<string, bool> was = s => all.IndexOf(s, StringComparison.Ordinal) >= 0;

            // Crouch and seat checks come first, because a death or a teleport may reach the
            // removal through them.
            if (was("Riding.Controls"))
            {
                return "the crouch key";
            }

            if (was("UpdateDoodadControls"))
            {
                return saddleGone
                    ? "the handle or saddle went away (taken off, or the creature died or unloaded)"
                    : "you were " + distance.ToString("0.0") + " m from your seat, more than the game allows (" + allowed.ToString("0.0") + " m)";
            }

            if (was("OnDeath") || was("OnRagdoll"))
            {
                return "you died";
            }

            if (was("Teleport"))
            {
                return "you teleported";
            }

            if (was("Player.SetControls"))
            {
                return "the game's rule: jumping, attacking or dodging gets you off";
            }

            if (was("Player.Update"))
            {
                return "the use key while looking at nothing (your own mount counts as nothing)";
            }

            // The text is matched exactly as written.
            if (was("Sadle.") || was("Tameable."))
            {
                return "the creature let you go (" + all + ")";
            }

            return all.Length > 0 ? "called by " + all : "unknown";
        }

        internal static string Pct(int part, int whole)
        {
            // 1 of 3 gives "33%". A whole of 0 gives "-".
            return whole > 0 ? (100f * part / whole).ToString("0") + "%" : "-";
        }

        /// <summary>
        /// The slope in degrees a tilt normal reads as, clamped to 0..90.
        /// </summary>
        internal static float SlopeOf(Vector3 tiltNormal)
        {
            // The y part is clamped to 0..1 before acos, so a normal pointing down reads as 90
            // degrees.
            return Mathf.Clamp(
                Mathf.Acos(Mathf.Clamp01(tiltNormal.y)) * Mathf.Rad2Deg,
                0f,
                CreatureSlideAngle);
        }

        /// <summary>
        /// The slope of the tilt normal after normalizing it, never more than 90.
        /// 0 when there is no tilt to read.
        /// </summary>
        internal static float TrueSlopeOf(Vector3 tiltNormal)
        {
            // A zero or NaN tilt reads as flat.
            float length = tiltNormal.magnitude;
            if (!(length > 0.00001f))
            {
                return 0f;
            }

            return SlopeOf(tiltNormal / length);
        }

        /// <summary>
        /// A tilt normal noticeably shorter than unit length, but not zero.
        /// </summary>
        internal static bool Overstated(Vector3 tiltNormal)
        {
            float sq = tiltNormal.sqrMagnitude;
            // The squared length is compared, so 0.98 means a length under about 0.99.
            return sq > 0.000001f && sq < 0.98f;
        }

        /// <summary>
        /// A creature not drawn at its own size (a trophy, a resized tame), whose Y scale
        /// is above 1 by more than ResizedAbove allows.
        /// </summary>
        internal static bool DrawnBigger(float scaleY)
        {
            // Abs lets a mirrored, negative scale count as drawn bigger as well.
            return !float.IsNaN(scaleY) && Math.Abs(scaleY) > ResizedAbove;
        }

        /// <summary>
        /// Whether the true slope is wanted: the tilt normal is overstated (Overstated) and
        /// the creature is drawn away from its own size (DrawnBigger).
        /// </summary>
        internal static bool TrueSlopeFor(Vector3 tiltNormal, float scaleY)
        {
            return Overstated(tiltNormal) && DrawnBigger(scaleY);
        }

        internal static float SettledTiltHeight(float slopeDegrees, float size)
        {
            // MoveTowards with a step of 1 lets 1/size differ from 1 by at most 1, so the factor
            // stays within 0..2. Size 0.5 gives 2, size 0.25 is also held at 2, and size 2 gives
            // 0.5. A slope past 50 degrees is read as 50, so the result never falls below about
            // cos 50 = 0.64 of the factor.
            return Mathf.MoveTowards(1f, 1f / Math.Max(0.001f, size), 1f) *
                   Mathf.Cos(Mathf.Min(Math.Abs(slopeDegrees), 50f) * Mathf.Deg2Rad);
        }

        /// <summary>
        /// "name=factor,name=factor" into a dictionary, keys as typed: a game prefab or a
        /// game creature's display name.
        /// Entries that do not parse, or are not above 0, are left out.
        /// </summary>
        internal static Dictionary<string, float> ParseSpeeds(string text)
        {
            var list = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Null text gives an empty list.
            foreach (string part in (text ?? "").Split(','))
            {
                // The split is limited to two parts, so a value may itself hold '=' or ':'. It
                // then fails to parse and is left out.
                var split = part.Split(new[] { '=', ':' }, 2);
                if (split.Length != 2)
                {
                    continue;
                }

                string key = split[0].Trim();
                float value;
                if (key.Length > 0 &&
                    float.TryParse(split[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                    !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f)
                {
                    // The comparer ignores case, and a name listed twice keeps its last value.
                    // Values are held within 0.05..20.
                    list[key] = Mathf.Clamp(value, 0.05f, 20f);
                }
            }

            return list;
        }

        /// <summary>
        /// The entry the name is listed under: the name itself, or the longest part of it
        /// before a '_' that is listed.
        /// </summary>
        internal static string ListedAs(string prefab, Dictionary<string, float> list)
        {
            if (list == null || list.Count == 0 || string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            string name = prefab;
            while (name.Length > 0)
            {
                if (list.ContainsKey(name))
                {
                    return name;
                }

                int cut = name.LastIndexOf('_');
                // Cutting stops at a leading '_', so a name is never cut to empty. "Wolf_Big_1"
                // tries "Wolf_Big_1", then "Wolf_Big", then "Wolf".
                if (cut <= 0)
                {
                    break;
                }

                name = name.Substring(0, cut);
            }

            return null;
        }

        /// <summary>
        /// The factor a creature rides at: its own from the list, else the one for all, else 1.
        /// </summary>
        internal static float MultipleFor(string prefab, Dictionary<string, float> list, float all)
        {
            string listed = ListedAs(prefab, list);
            if (listed != null)
            {
                // ListedAs returns only keys found in the list, so this lookup always succeeds.
                return list[listed];
            }

            return all > 0f ? all : 1f;
        }

        /// <summary>
        /// A tamed creature's ride-speed factor: his own multiple, raised by a percent per star above the first.
        /// </summary>
        internal static float SpeedFactor(float multiple, float percentPerStar, int level)
        {
            // With multiple 1.2, 10 percent per star and level 3, the factor is 1.2 × 1.2 = 1.44.
            // Level 1 or below adds nothing.
            return Math.Max(0.05f, multiple) * (1f + Math.Max(0f, percentPerStar) / 100f * Math.Max(0, level - 1));
        }

        // The turn factor: the square root of the speed factor, kept within 0.5 to 3.
        internal static float TurnFactor(float speedFactor)
        {
            // A speed factor of 4 gives a turn factor of 2. A factor of 0.1 gives 0.32, raised to
            // 0.5.
            return Mathf.Clamp(Mathf.Sqrt(Math.Max(0f, speedFactor)), 0.5f, 3f);
        }

        internal static float RiddenRunSpeed(float ownRun, float factor, float least)
        {
            return RunSpeed(ownRun * factor, least);
        }

        // Running while at home in the water uses the swim rule with the factor applied to
        // both speeds; otherwise it is the creature's own swim speed times the factor.
        internal static float RiddenSwimSpeed(float ownSwim, float ownRun, float factor, float least, bool running, bool atHome)
        {
            return running && atHome ? SwimSpeed(ownSwim * factor, ownRun * factor, least) : ownSwim * factor;
        }

        /// <summary>
        /// The height of the mount above the water: y minus the water level, never more
        /// than the altitude and never below 0. Without a valid water level or y the
        /// altitude stands.
        /// </summary>
        internal static float HeightOver(float altitude, float y, float waterLevel)
        {
            if (float.IsNaN(waterLevel) || float.IsInfinity(waterLevel) || float.IsNaN(y))
            {
                return altitude;
            }

            // With altitude 10, y 5 and water 3, the height is 2. Flying below the water level
            // reads as 0.
            return Math.Max(0f, Math.Min(altitude, y - waterLevel));
        }

        /// <summary>
        /// What the ahead speed is multiplied by as the mount rises: the game's own below
        /// FlyOwnBelow, the full setting (at most 10) from FlyFullFrom up, blended between.
        /// </summary>
        internal static float FlyAheadFactor(float setting, float altitude)
        {
            // A setting of 1 or less never slows the mount below the game's own speed.
            if (setting <= 1f)
            {
                return 1f;
            }

            // The blend runs from FlyOwnBelow to FlyFullFrom. At altitude 3.85, t is 0.5, so a
            // setting of 5 gives 3.
            float t = Mathf.Clamp01((altitude - FlyOwnBelow) / (FlyFullFrom - FlyOwnBelow));
            return Mathf.Lerp(1f, Math.Min(setting, 10f), t);
        }

        /// <summary>
        /// The ahead speed with the top raised toward the clamp, never under its own speed.
        /// </summary>
        internal static Vector3 FasterAhead(Vector3 speed, float k, float cap)
        {
            float flat = new Vector2(speed.x, speed.z).magnitude;
            if (k <= 1f || flat < 0.0001f)
            {
                return speed;
            }

            // Ahead speed grows by k up to `cap`, but never drops below its own value. With flat
            // 5, k 3 and cap 12, the scale is min(15, 12)/5 = 2.4. With flat 14 and cap 12 the
            // scale is 1.
            float scale = Math.Min(flat * k, Math.Max(cap, flat)) / flat;
            speed.x *= scale;
            speed.z *= scale;
            return speed;
        }

        /// <summary>
        /// The fastest a mount flies forward: the setting (at most 10) times its own
        /// ahead speed, never more than `top` unless its own speed is already above it.
        /// </summary>
        internal static float AheadTop(float own, float setting, float top)
        {
            if (own <= 0f)
            {
                return 0f;
            }

            float factor = setting > 1f ? Math.Min(setting, 10f) : 1f;
            // With own 8, setting 5 and top 30, the result is min(40, 30) = 30. With own 35 it is
            // min(175, 35) = 35, since the top never slows a faster mount.
            return Math.Min(own * factor, Math.Max(top, own));
        }

        /// <summary>
        /// The climb speed raised in share with the ahead speed's top, never under the
        /// vertical speed it has and never over `fast`.
        /// </summary>
        internal static float SharedClimb(float vy, float fast, float own, float aheadTop, float share)
        {
            if (share <= 0f || vy <= 0f || own <= 0.0001f || aheadTop <= 0f)
            {
                return fast;
            }

            // The climb grows by the share of the ahead speed's gain. With vy 4, share 50,
            // aheadTop 30 and own 10, this gives 4 × 0.5 × 3 = 6, then held within vy..fast.
            float want = vy * (Math.Min(share, 100f) / 100f) * aheadTop / own;
            return Math.Max(vy, Math.Min(fast, want));
        }

        /// <summary>
        /// One movement axis from its last step toward the speed it aims at, gaining
        /// no more than the full speed over `time` seconds allows in `dt`. Slowing down
        /// happens at once.
        /// </summary>
        internal static float EaseAxis(float was, float want, float full, float time, float dt)
        {
            // A time or dt that is zero, negative or NaN applies the wanted speed at once.
            if (!(time > 0f) || !(dt > 0f))
            {
                return want;
            }

            // The most an axis may gain per step is the full speed, or the wanted speed when that
            // is larger, spread over `time`. With full 10, time 2 and dt 0.02 it may gain 0.1 per
            // step.
            float limit = Math.Max(Math.Abs(full), Math.Abs(want)) / time * dt;
            if (want >= 0f)
            {
                // Gaining starts from zero, never from a speed in the other direction. A reversal
                // therefore drops the old motion at once and then builds the new one under the
                // limit.
                float lo = Math.Max(was, 0f);
                return want <= lo ? want : Math.Min(want, lo + limit);
            }

            float hi = Math.Min(was, 0f);
            return want >= hi ? want : Math.Max(want, hi - limit);
        }

        /// <summary>
        /// A motion vector starting from where the last step left off, each axis eased
        /// by EaseAxis: forward along the creature's facing, sideways across it, and up
        /// and down when `upDown` is set.
        /// </summary>
        internal static Vector3 EaseStep(Vector3 from, Vector3 next, Vector3 full, Vector3 facing, float aheadTime, float sideTime, float dt, bool upDown)
        {
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.000001f)
            {
                return next;
            }

            facing.Normalize();
            // This is the horizontal perpendicular to the facing. For facing (0,0,1) it gives
            // (1,0,0).
            var side = new Vector3(facing.z, 0f, -facing.x);
            float wantAhead = Vector3.Dot(next, facing);
            float wantSide = Vector3.Dot(next, side);
            float ahead = EaseAxis(Vector3.Dot(from, facing), wantAhead, Vector3.Dot(full, facing), aheadTime, dt);
            float sidewards = EaseAxis(Vector3.Dot(from, side), wantSide, Vector3.Dot(full, side), sideTime, dt);
            // Only the eased difference is added back onto `next`, so the vertical part and any
            // rounding in `next` are kept.
            Vector3 eased = next + facing * (ahead - wantAhead) + side * (sidewards - wantSide);

            if (upDown)
            {
                eased.y = EaseAxis(from.y, next.y, full.y, aheadTime, dt);
            }

            return eased;
        }

        /// <summary>
        /// The speed after one frame in `mode`, going from `c` toward `top`: in mode 2 a
        /// lerp by the accel, otherwise the half-way of the current speed and a MoveTowards
        /// step (twice the accel when slowing in mode 0, the top outright when slowing otherwise).
        /// </summary>
        internal static float GameStep(int mode, float c, float top, float accel)
        {
            if (mode == 2)
            {
                // In mode 2 the accel is the lerp fraction, clamped to 0..1. With accel 0.1, speed
                // goes from 0 to 1 toward a top of 10.
                return c + (top - c) * Mathf.Clamp01(accel);
            }

            float stepped = top > c ? Mathf.MoveTowards(c, top, accel)
                          : mode == 0 ? Mathf.MoveTowards(c, top, accel * 2f)
                          : top;
            // Modes other than 2 move only half way toward the MoveTowards result each step. From
            // 0 toward 10 with accel 1 in mode 1, the step goes to 1 and the speed to 0.5.
            return (c + stepped) * 0.5f;
        }

        /// <summary>
        /// The seconds from just-pressed till the speed is 90 % of its top; 30 seconds
        /// when it is not reached.
        /// </summary>
        internal static float StartSeconds(int mode, float accel, float top, float time)
        {
            // A top this close to 0 is reached at once.
            if (top <= 0.01f)
            {
                return 0f;
            }

            float c = 0f;
            for (int n = 1; n <= MostSteps; n++)
            {
                c = EaseAxis(c, GameStep(mode, c, top, accel), top, time, Step);
                if (c >= top * Reached)
                {
                    // The run is simulated in fixed steps of Step seconds. MostSteps × Step is
                    // 1500 × 0.02 = 30 s, which is why 30 is returned when the target is never
                    // reached.
                    return n * Step;
                }
            }

            return 30f;
        }

        /// <summary>
        /// The seconds from moving ahead to moving sideways at 90 % of the side speed;
        /// 30 seconds when it is not reached.
        /// </summary>
        internal static float SwitchSeconds(int mode, float accel, float aheadSpeed, float sideSpeed, float aheadTime, float sideTime)
        {
            // A side speed this close to 0 is reached at once.
            if (sideSpeed <= 0.01f)
            {
                return 0f;
            }

            var from = new Vector2(Math.Max(0f, aheadSpeed), 0f);
            for (int n = 1; n <= MostSteps; n++)
            {
                Vector2 want;
                if (mode == 2)
                {
                    want = new Vector2(0f, sideSpeed);
                }
                else
                {
                    float speed = from.magnitude;
                    float stepped = sideSpeed > speed ? Mathf.MoveTowards(speed, sideSpeed, accel)
                                  : mode == 0 ? Mathf.MoveTowards(speed, sideSpeed, accel * 2f)
                                  : sideSpeed;
                    want = new Vector2(0f, stepped);
                }

                // Outside mode 2 the blend is 0.5, matching the halving in GameStep. In mode 2 the
                // accel is the fraction, as it is there.
                var would = Vector2.Lerp(from, want, mode == 2 ? Mathf.Clamp01(accel) : 0.5f);
                from = new Vector2(
                    EaseAxis(from.x, would.x, 0f, aheadTime, Step),
                    EaseAxis(from.y, would.y, sideSpeed, sideTime, Step));
                if (from.y >= sideSpeed * Reached)
                {
                    return n * Step;
                }
            }

            return 30f;
        }

        /// <summary>
        /// The seconds from just-pressed to 90 % of the top the run reaches, read off a
        /// recorded run of the mount's actual steps: NaN when the run has not settled.
        /// </summary>
        internal static float SecondsToFull(float[] speeds, int count, float dt, out float top)
        {
            top = 0f;
            if (speeds == null || count < 5 || dt <= 0f)
            {
                return float.NaN;
            }

            // The count never reads past the array.
            count = Math.Min(count, speeds.Length);
            for (int i = 0; i < count; i++)
            {
                if (speeds[i] > top)
                {
                    top = speeds[i];
                }
            }

            // A top under 1 is treated as no real run.
            if (top < 1f)
            {
                return float.NaN;
            }

            for (int i = 0; i < count; i++)
            {
                if (speeds[i] >= top * Reached)
                {
                    // The run must go on for at least a quarter of a second after, or it
                    // may still be climbing.
                    if ((count - 1 - i) * dt < 0.25f)
                    {
                        return float.NaN;
                    }

                    // The first sample already counts as one step, so index 0 reads as dt seconds.
                    return (i + 1) * dt;
                }
            }

            return float.NaN;
        }

        /// <summary>
        /// The game speed to hold on the ground: run or walk when pressing ahead or
        /// cruising, turning on the spot when blocked after neither walking nor running,
        /// else stop.
        /// </summary>
        internal static int HeldSpeed(float ahead, bool run, bool block, bool cruise, int last)
        {
            if (ahead > 0.5f || cruise)
            {
                return run ? SpeedRun : SpeedWalk;
            }

            // A turn on the spot is held only from a standstill. Blocking while walking or running
            // stops the creature first.
            return block && last != SpeedWalk && last != SpeedRun
                ? SpeedTurn
                : SpeedStop;
        }

        /// <summary>
        /// Whether cruise control is on after a reading, and why it changed: the auto-run
        /// key toggles it, and forward or back pressed end it.
        /// </summary>
        internal static bool CruiseAfter(bool cruise, bool autoRunDown, bool forwardDown, bool backDown, out string why)
        {
            why = null;
            if (autoRunDown)
            {
                // Pressing the key again while cruising turns cruise off. It is reported
                // differently from the key that turned it on.
                why = cruise ? "the auto-run key again" : "the auto-run key";
                return !cruise;
            }

            if (!cruise)
            {
                return false;
            }

            if (forwardDown)
            {
                why = "forward pressed";
                return false;
            }

            if (backDown)
            {
                why = "back pressed";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The seconds from let-go till the speed is below Rest, one game step per frame;
        /// 30 seconds when it is not reached.
        /// </summary>
        internal static float StopSeconds(int mode, float accel, float from)
        {
            float was = Math.Abs(from);
            // The count starts at 0, so a speed already below Rest takes 0 seconds.
            for (int n = 0; n <= MostSteps; n++)
            {
                if (was < Rest)
                {
                    return n * Step;
                }

                was = Math.Abs(GameStep(mode, was, 0f, accel));
            }

            return 30f;
        }

        /// <summary>
        /// One motion axis slowing down by no more than `step` from the last one.
        /// </summary>
        internal static float GlideAxis(float was, float want, float step)
        {
            // This limits only a fall toward zero from a positive speed. Speeding up, a negative
            // speed and a reversal pass through unchanged.
            return step > 0f && was > 0f && want < was && want >= 0f
                ? Math.Max(want, was - step)
                : want;
        }

        /// <summary>
        /// A motion rolled from the last step's along its facing.
        /// </summary>
        internal static Vector3 GlideStep(Vector3 from, Vector3 next, Vector3 facing, float rate, float dt, out float ahead)
        {
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.000001f)
            {
                ahead = 0f;
                return next;
            }

            facing.Normalize();
            float was = Vector3.Dot(from, facing);
            float wanted = Vector3.Dot(next, facing);
            ahead = GlideAxis(was, wanted, rate * dt);
            // The exact comparison leaves `next` untouched when no glide limit applied.
            return ahead != wanted ? next + facing * (ahead - wanted) : next;
        }

        /// <summary>
        /// The sideways motion of a rolled step trimmed to the larger of the last step's
        /// sideways motion and the pace.
        /// </summary>
        internal static Vector3 GlideSide(Vector3 from, Vector3 rolled, Vector3 facing, float pace, out float cut)
        {
            cut = 0f;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.000001f)
            {
                return rolled;
            }

            facing.Normalize();
            var side = new Vector3(facing.z, 0f, -facing.x);
            float was = Vector3.Dot(rolled, side);
            float limit = Math.Max(Math.Abs(Vector3.Dot(from, side)), Math.Max(pace, 0f));
            // The 0.01 margin ignores tiny overshoots, and a NaN sideways value is passed through.
            if (!(Math.Abs(was) > limit + 0.01f))
            {
                return rolled;
            }

            cut = Math.Abs(was) - limit;
            // The cut is taken off toward zero on whichever side the motion lies.
            return rolled - side * (was > 0f ? cut : -cut);
        }

        /// <summary>
        /// The seconds from let-go till the speed is below Rest when it glides down at
        /// most at the rate set by `time`; 30 seconds when it is not reached.
        /// </summary>
        internal static float GlideSeconds(int mode, float accel, float from, float time)
        {
            float a = Math.Abs(from);
            // The glide rate is fixed from the starting speed. From 6 with time 2 it is 0.06 per
            // step, so the glide takes about 2 s unless GameStep falls faster.
            float rate = time > 0f ? a / time * Step : 0f;
            for (int n = 0; n <= MostSteps; n++)
            {
                if (a < Rest)
                {
                    return n * Step;
                }

                a = GlideAxis(a, Math.Abs(GameStep(mode, a, 0f, accel)), rate);
            }

            return 30f;
        }
    }
}
