using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Hold forward to move: a personal setting, On by default. With it on, a creature ridden with a
    /// saddle moves only while forward is held: when it goes off, the beast slows to a stop (on land,
    /// swimming and flying alike), and the back key stops it at once. How gently it slows down is set
    /// by the host (<see cref="MountPace.StopTime"/>). The game's auto-run key keeps it going
    /// hands-free until forward, back or the key is pressed again. Rides, stops and auto-run are
    /// logged as they happen.
    /// </summary>
    internal static class HoldForward
    {
        internal static ConfigEntry<bool> On;

        // The game's "auto-run" input (the game calls it AutoRun, default Q).
        internal const string AutoRunButton = "AutoRun";

        // The game's "Backward" button, read as the back key.
        internal const string BackButton = "Backward";

        private static Sadle s_sadle;
        private static string s_name = "?";
        private static int s_lastSent = 0;
        private static bool s_cruise;
        private static bool s_lastAuto;
        private static float s_lastAhead;
        private static float s_cruiseFrom;
        private static bool s_failed;
        private static bool s_infoSaid;

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("6 - Riding", "Hold forward to move", true,
                "A creature you ride (with a saddle or a riding handle) moves only while you hold forward (W, or the left stick pushed forward), runs while you hold the run key as well, and slows to a stop when you let go: on land, swimming and flying alike. How gently it slows down then is Riding deceleration (set by the host; 0.6 seconds unless changed), and the back key (S) stops it at once. A flying one then hovers where it is, and jump and crouch still fly it straight up and down (Fly up and down). The run key on its own does nothing. A, D and S still move it sideways and back while you hold them (Full WASD movement), and it stops when you let go of those too. The game's auto-run key (Q by default; the game has no gamepad button for it) keeps it going hands-free: it walks where you look, and runs while you hold the run key, until you press forward, back or the auto-run key again, get off or die. While the chat or the menu is open the game takes no keys, so it slows to a stop then too (auto-run keeps going). Off: as in the game, where one press of forward keeps it going until you press back.");
            On.SettingChanged += (s, e) =>
            {
                PackBeastsPlugin.Log.LogInfo("Hold forward to move switched " + (On.Value ? "on" : "off") + ".");
                if (!On.Value) Reset(s_cruise ? "Hold forward to move was switched off" : null);
            };
        }

        /// <summary>
        /// Says at start whether the setting is on and how a ridden creature stops.
        /// </summary>
        internal static void TellStart()
        {
            bool on = On == null || On.Value;
            float stopping = MountPace.StopTime;
            FileLog.Info(PackBeastsPlugin.Log, on
                ? "Hold forward to move on: a ridden creature moves only while forward is held (runs with the run key too); when you let go it " + (stopping > 0f
                    ? "rolls to a stop over about " + stopping.ToString("0.##") + " s (Riding deceleration " + stopping.ToString("0.##") + " s)"
                    : "stops as quick as the creature itself (Riding deceleration 0)")
                  + ", and the back key stops it at once; the game's auto-run key keeps it going hands-free (the key and any other mod on the game's riding controls are named when you first get on)."
                : "Hold forward to move off: a ridden creature keeps going after one press of forward, as in the game (Riding deceleration " + stopping.ToString("0.##") + " s is only used with it on).");
        }

        // Prefix on Sadle.ApplyControlls: the creature's steering input is reshaped here before the
        // game applies it. moveDir.z is forward or back, run is the run key.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
        private static void Held(Sadle __instance, ref Vector3 moveDir, ref bool run, bool autoRun, ref bool block)
        {
            if (s_failed || On == null || !On.Value || __instance == null || Player.m_localPlayer == null) return;
            try
            {
                if (__instance != s_sadle) NewRide(__instance);
                float ahead = moveDir.z;
                // Back counts whether it shows as moveDir.z below -0.5 or as the Backward button
                // held, so a back key that reaches moveDir.z weakly or not at all still stops the
                // mount.
                bool back = ahead < -0.5f || BackKey();
                // Forward counts as pressed only on the step it crosses 0.5 upward; holding it
                // does not re-trigger, so a held key cannot switch auto-run back on after it has
                // been switched off.
                bool onAhead = ahead > 0.5f && s_lastAhead <= 0.5f;
                // Likewise back counts as pressed only on the step moveDir.z first drops below
                // -0.5.
                bool offAhead = ahead < -0.5f && s_lastAhead >= -0.5f;
                // Auto-run switches on or off on the game key's edge
                bool autoOn = autoRun && !s_lastAuto;
                // These must be stored after the edges above are worked out and before anything
                // below can throw, or the next step would see the same edge again.
                s_lastAhead = ahead;
                s_lastAuto = autoRun;
                bool wasCruise = s_cruise;
                string ending;
                // With auto-run already on, a fresh forward or back press or another auto-run
                // press ends it; ending carries the reason for the log line.
                s_cruise = RideRules.CruiseAfter(s_cruise, autoOn, onAhead, offAhead, out ending);
                if (s_cruise && !wasCruise) CruiseOn(ending);
                else if (!s_cruise && wasCruise) CruiseOff(ending);
                // While auto-run is on, the run key makes it run
                bool running = run || (s_cruise && RunKey());
                // s_lastSent is passed back in so the level can depend on what was sent the step
                // before.
                int speed = RideRules.HeldSpeed(ahead, running, block, s_cruise, s_lastSent);
                // What the game is handed for the rest of ApplyControlls: 1 forward, 2 run,
                // 3 hold still and brake, otherwise back
                switch (speed)
                {
                    case RideRules.SpeedWalk: moveDir.z = 1f; run = false; break;
                    case RideRules.SpeedRun: run = true; break;
                    // Level 3 zeroes forward and sets block, so the game holds the mount still
                    // instead of carrying on.
                    case RideRules.SpeedTurn: moveDir.z = 0f; run = false; block = true; break;
                    default: moveDir.z = -1f; run = false; break;
                }
                // Why a stop would be sent this step
                string why = wasCruise && !s_cruise ? "auto-run went off (" + ending + ")"
                    : back ? "you pressed back" : "you let go of forward";
                // Back here means the back key or a fresh back press, which makes the stop abrupt
                // rather than gentle; held means forward is down this step.
                Track(speed, why, back || offAhead, ahead > 0.5f);
                // Kept for Track and HeldSpeed on the next step; it must come after Track, which
                // compares against the previous level.
                s_lastSent = speed;
            }
            catch (Exception ex)
            {
                // Log once and stop
                s_failed = true;
                PackBeastsPlugin.Log.LogWarning("Hold forward to move failed (reported once; ridden creatures keep going after one press of forward now, as in the game): " + ex.Message);
            }
        }

        // The run key, read from the game's Run and JoyRun buttons (none while chat or the menu is open)
        private static bool RunKey()
        {
            try { return !Riding.Typing() && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")); }
            catch { return false; }
        }

        // The game's Backward button, held (none while chat or the menu is open)
        private static bool BackKey()
        {
            try
            {
                // The button is read before Typing is checked; either way nothing counts as
                // pressed while chat or the menu is open.
                return ZInput.GetButton(BackButton) && !Riding.Typing();
            }
            catch
            {
                return false;
            }
        }

        private static void NewRide(Sadle sadle)
        {
            // The cast to object skips Unity's null override, so a Sadle destroyed since the last
            // step is still seen here as a ride that was under way.
            if ((object)s_sadle != null)
            {
                // The last ride ended without getting off (Unity reads a destroyed Sadle as null,
                // so the reference is checked apart from that)
                bool unmounted = s_sadle == null;
                SayEnd(unmounted ? "without getting off (its mount is gone: killed or unloaded, or you logged out)"
                    : "without getting off (you died, logged out or got on another mount)");
                // Reset also clears s_sadle; it must run before the new Sadle is stored below.
                Reset(s_cruise ? (unmounted ? "the last mount is gone" : "you got on another mount") : null);
            }
            s_sadle = sadle;
            var c = sadle.GetCharacter();
            s_name = c != null ? Utils.GetPrefabName(c.gameObject) : "mount";
            s_lastSent = 0;
            // Start as if forward and auto-run were already held, so neither counts as pressed on
            // the first step
            s_lastAhead = 1;
            s_lastAuto = true;
        }

        // At most this many ride-ended lines per session
        private static int s_endLines;
        private const int MostEndLines = 10;

        private static void SayEnd(string how)
        {
            // Capped at MostEndLines (10); the tenth line says it is the last.
            if (s_endLines >= MostEndLines) return;
            s_endLines++;
            PackBeastsPlugin.Log.LogInfo("Hold forward to move: the ride on the " + s_name + " ended " + how + "; auto-run was " + (s_cruise ? "on" : "off") + " and is off now" + (s_endLines == MostEndLines ? ". That was the last of these this session" : "") + ".");
        }

        private static void Reset(string why)
        {
            // The auto-run line is written only when a reason is given; Reset(null) switches
            // auto-run off silently.
            if (s_cruise && why != null) CruiseOff(why);
            s_cruise = false;
            MountPace.EndGlide(why ?? "the ride ended");
            // A stop still being watched is written up as unfinished, so its line is not lost when
            // the ride ends.
            if (s_stopAt >= 0f) EndStop(why ?? "the ride ended", true);
            s_stopAt = -1f;
            s_sadle = null;
            s_lastSent = 0;
        }

        // The ride's counts, logged in Summary
        private static float s_rideTime, s_cruiseTime, s_heldTime;
        private static int s_stops, s_cruiseOns, s_glides;

        // This client's running tally of what the rider asked of the mount: speed is what this
        // prefix sent this step, stopWhy the reason given for a stop, back whether back was
        // pressed, held whether forward was held this step.
        private static void Track(int speed, string stopWhy, bool back, bool held)
        {
            // Counted in fixed steps, on the assumption that the prefix runs once per physics
            // step.
            float step = Time.fixedDeltaTime;
            s_rideTime += step;
            if (s_cruise) s_cruiseTime += step;
            if (held) s_heldTime += step;
            // A stop is sent when the level drops from moving (1 or 2) to 0
            bool was = s_lastSent == RideRules.SpeedWalk || s_lastSent == RideRules.SpeedRun;
            bool forwardLevel = speed == RideRules.SpeedWalk || speed == RideRules.SpeedRun;
            Character rider = s_sadle != null ? s_sadle.GetCharacter() : null;
            // A stop is counted only on the step the level falls from 1 or 2 to 0; a level of 3 or
            // a repeated 0 is not a new stop.
            if (speed == RideRules.SpeedStop && was)
            {
                s_stops++;
                // Not back means forward was only let go, which is the gentle case that may roll
                // to a stop.
                LetGo(rider, !back);
                BeginStop(rider, stopWhy);
            }
            else if (forwardLevel)
            {
                // Moving again ends a rolling stop and any stop line still open
                string restart = held ? "you pressed forward again" : "auto-run went on";
                // Ending the glide first stops it from still holding the mount back once it is
                // meant to move again.
                if (MountPace.Gliding(rider)) MountPace.EndGlide(restart);
                if (s_stopAt >= 0f) EndStop(restart, false);
            }
            // A rolling stop also ends when back is pressed or the creature roams on its own
            if (MountPace.Gliding(rider))
            {
                if (back) MountPace.EndGlide("you pressed back");
                else if (Riding.Roaming(s_sadle)) MountPace.EndGlide("it walks around on its own now (Wander after)");
            }
            WatchStop();
            // After each summary the counts are zeroed, so one line covers about every 60 s of
            // riding.
            if (s_rideTime >= SummaryEvery) Summary(false);
        }

        // How often the summary is logged, how long a stop is watched, and at most this many lines
        // of each kind per session
        private const float SummaryEvery = 60;
        private const float StopWatchFor = 5;
        private static int s_stopLines;
        private static int s_cruiseLines;
        private static int s_summaryLines;
        // Lines saying another player's game runs the mount
        private static int s_notOwnLines;
        private const int MostStopLines = 10, MostCruiseLines = 24, MostSummaryLines = 90, MostNotOwnLines = 3;

        // Letting go of forward (gentle) or pressing back: starts a rolling stop when the host's
        // Riding deceleration is above 0 and this game runs the mount
        private static void LetGo(Character c, bool gentle)
        {
            s_stopGentle = gentle;
            s_stopGlided = false;
            s_stopNote = null;
            // The previous glide is cleared with no reason, so no stale glide state runs into this
            // stop's log line.
            MountPace.EndGlide(null);        // a fresh stop, whatever the last left open
            if (!gentle || c == null) return;
            s_stopTime = MountPace.StopTime;
            // Written as !(x > 0) so that a NaN deceleration also counts as 0 and skips the glide.
            if (!(s_stopTime > 0f)) return;  // the host set the slowing down to 0: the creature's own only
            // Only the game that runs the mount can slow it down
            ZNetView v = c.GetComponent<ZNetView>();
            // Only the owner's physics moves the mount; slowing it anywhere else would have no
            // effect.
            if (v == null || !v.IsValid() || !v.IsOwner())
            {
                s_stopNote = "another player's game runs it right now, so it stopped as quick as the creature itself";
                if (s_notOwnLines < MostNotOwnLines)
                {
                    s_notOwnLines++;
                    PackBeastsPlugin.Log.LogInfo("Hold forward to move: the " + s_name + " you ride is run by another player's game right now (the game hands a mount to whoever rides it; it can take a moment after getting on), so letting go of forward stopped it as quick as the creature itself: Riding deceleration works where your own game runs the mount" + (s_notOwnLines == MostNotOwnLines ? ". That was the last of these this session" : "") + ".");
                }
                return;
            }
            // A creature roaming on its own under Wander after is not slowed
            if (Riding.Roaming(s_sadle)) { s_stopNote = "it walks around on its own now (Wander after)"; return; }
            // StartGlide can decline; s_stopGlided then stays false, and the stop line reports it
            // as not rolled.
            s_stopGlided = MountPace.StartGlide(c);
            if (s_stopGlided) s_glides++;
        }

        // The stop being watched
        private static float s_stopAt = -1f;
        private static float s_stopFrom;
        private static float s_stopTime;          // the Riding deceleration in effect this stop (0 = the creature's own)
        private static int s_stopWas;             // the level sent before the stop
        private static int s_stopMode;          // 0 on land, 1 swimming, 2 flying
        private static string s_stopWhy;
        private static string s_stopNote;
        private static bool s_stopGentle;
        private static bool s_stopGlided;
        private static readonly string[] Where = { "on land", "swimming", "flying" };

        private static void BeginStop(Character c, string why)
        {
            if (s_stopLines >= MostStopLines || c == null) return;
            MountWatch.RiddenSpeed(out float speed, out _);
            // Below 1 m/s nothing is watched, so only real stops are logged and each one costs a
            // stop line.
            if (speed < 1f) return;     // nothing was moving: there is no stop to write up
            s_stopAt = Time.time;
            s_stopFrom = speed;
            s_stopWas = s_lastSent;
            s_stopWhy = why;
            // Flying is checked before swimming; this index selects from Where and picks the
            // acceleration used in EndStop.
            s_stopMode = c.IsFlying() ? 2 : c.IsSwimming() ? 1 : 0;
        }

        // Ends the stop line once the creature has stopped, or when it is still moving after
        // StopWatchFor seconds
        private static void WatchStop()
        {
            if (s_stopAt < 0f) return;
            MountWatch.RiddenSpeed(out float speed, out _);
            float waited = Time.time - s_stopAt;
            // Below 0.3 m/s it counts as stopped; otherwise after StopWatchFor (5 s) the line is
            // cut off as unfinished.
            if (speed < 0.3f) { EndStop(null, false); return; }
            if (waited > StopWatchFor) EndStop("it was still going " + speed.ToString("0.0") + " m/s after " + StopWatchFor.ToString("0") + " s", true);
        }

        // Writes the stop line: how long the stop took, or what cut it short
        private static void EndStop(string other, bool unfinished)
        {
            // s_stopAt is cleared before anything can throw, so a failed write never leaves the
            // same stop open to be written again.
            float began = s_stopAt;
            s_stopAt = -1f;
            if (began < 0f) return;
            try
            {
                // The count goes up even when writing fails, so a line that keeps failing still
                // uses up the cap.
                s_stopLines++;
                var c = s_sadle != null ? s_sadle.GetCharacter() : null;
                float took = Time.time - began;
                string line;
                if (other == null)
                {
                    // Swimming uses swim acceleration; land and flying use the normal one, and
                    // flying reads it as a fraction of the way each step (see StopDetail).
                    float accel = c == null ? 0f : s_stopMode == 1 ? c.m_swimAcceleration : c.m_acceleration;
                    float own = RideRules.StopSeconds(s_stopMode, accel, s_stopFrom);
                    line = "Hold forward to move: the " + s_name + " slowed from " + s_stopFrom.ToString("0.0") + " m/s to a stop in " + MountPace.Secs(took)
                        + " after " + s_stopWhy + ", " + Where[s_stopMode]
                        + " (" + StopDetail(accel, own) + ")";
                }
                else
                {
                    MountWatch.RiddenSpeed(out float left, out _);
                    line = "Hold forward to move: the " + s_name + " was slowing to a stop from " + s_stopFrom.ToString("0.0")
                        + " m/s " + Where[s_stopMode] + " (" + s_stopWhy
                        + (s_stopGlided ? ", rolling to a stop over Riding deceleration " + s_stopTime.ToString("0.##") + " s" : "") + "); "
                        + (unfinished ? other : other + " after " + MountPace.Secs(took) + ", at " + left.ToString("0.0") + " m/s");
                }
                // A rolling stop also says how often it held the sideways drift to the creature's own pace
                if (s_stopGlided && MountPace.GlideSideSteps > 0)
                    line += "; sideways kept to its own pace on " + MountPace.GlideSideSteps + " physics steps (up to " + MountPace.GlideSideCut.ToString("0.0") + " m/s taken off)";
                if (s_stopLines == MostStopLines) line += ". That was the last of these this session";
                PackBeastsPlugin.Log.LogInfo(line + ".");
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("Hold forward to move: logging a stop failed: " + ex.Message);
            }
        }

        // How the stop went next to the creature's own slowing, and whether Riding deceleration
        // rolled it to a stop
        private static string StopDetail(float accel, float own)
        {
            string mine = "on its own " + MountPace.Secs(own) + " (" + accel.ToString("0.##")
                + (s_stopMode == 2 ? " of the way each step" : " m/s a step") + ")";
            // Checked in this order: back key first, then an unowned or roaming mount, then a
            // glide that declined to start, then a glide that ended early.
            if (!s_stopGentle) return "the back key: as quick as the creature itself, " + mine;
            if (s_stopNote != null) return "not eased: " + s_stopNote + ", " + mine;
            if (!s_stopGlided) return "Riding deceleration " + MountPace.StopTime.ToString("0.##") + ": as quick as the creature itself, " + mine;
            float worked = RideRules.GlideSeconds(s_stopMode, accel, s_stopFrom, s_stopTime);
            string plan = "Riding deceleration " + s_stopTime.ToString("0.##") + " s, worked out " + MountPace.Secs(worked) + "; " + mine;
            if (MountPace.GlideEnded != null) return "rolling to a stop ended early: " + MountPace.GlideEnded + "; " + plan;
            if (MountPace.GlideSteps == 0) return "it slows down more gently on its own than " + plan;
            return "rolled to a stop: " + plan + "; held back " + MountPace.GlideSteps + " physics steps from " + MountPace.GlideFrom.ToString("0.0") + " m/s ahead";
        }

        // Auto-run lines, at most MostCruiseLines a session
        private static void CruiseOn(string why)
        {
            s_cruiseOns++;
            s_cruiseFrom = Time.time;
            // The count and start time are recorded even once the line cap is reached, so the
            // summary and the auto-run-off duration stay correct.
            if (s_cruiseLines >= MostCruiseLines) return;
            s_cruiseLines++;
            PackBeastsPlugin.Log.LogInfo("Hold forward to move: auto-run on, on the " + s_name + " (" + why + "): it walks where you look (runs while you hold run) until you press forward, back or the auto-run key again" + (s_cruiseLines == MostCruiseLines ? ". That was the last auto-run line this session" : "") + ".");
        }

        private static void CruiseOff(string why)
        {
            if (s_cruiseLines >= MostCruiseLines) return;
            s_cruiseLines++;
            PackBeastsPlugin.Log.LogInfo("Hold forward to move: auto-run off after " + MountPace.Secs(Time.time - s_cruiseFrom) + " (" + why + ")" + (s_cruiseLines == MostCruiseLines ? ". That was the last auto-run line this session" : "") + ".");
        }

        private static void Summary(bool off)
        {
            float span = s_rideTime;
            // A ride under 5 s gives no summary when the rider gets off, but its counts are still
            // cleared.
            if (!(s_summaryLines >= MostSummaryLines) && !(off && span < 5))
            {
                s_summaryLines++;
                PackBeastsPlugin.Log.LogInfo("Hold forward to move, the last " + span.ToString("0") + " s of riding"
                    + (off ? " (you got off)" : "") + ", on the " + s_name + ": you held forward " + s_heldTime.ToString("0")
                    + " s, auto-run was on " + s_cruiseTime.ToString("0") + " s (switched on " + s_cruiseOns + (s_cruiseOns == 1 ? " time" : " times")
                    + "), " + s_stops + (s_stops == 1 ? " stop" : " stops") + " sent when you let go of forward, pressed back or auto-run went off, " + s_glides + " of them rolled to a stop over Riding deceleration (" + MountPace.StopTime.ToString("0.##") + " s)"
                    + (s_summaryLines == MostSummaryLines ? ". That was the last of these this session" : "") + ".");
            }
            s_heldTime = s_cruiseTime = s_rideTime = 0;
            s_glides = s_cruiseOns = s_stops = 0;
        }

        // Getting on: starts a ride and, on the first ride, names the auto-run key and the other
        // mods patching the game's riding controls
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
        private static void GotOn(Player __instance, IDoodadController shipControl)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                var sadle = shipControl as Sadle;
                // A null cast result is caught by the first test, a destroyed Sadle by Unity's ==
                // null.
                if ((object)sadle == null || sadle == null) return;
                if (On == null || !On.Value) return;
                NewRide(sadle);
                if (s_infoSaid) return;
                s_infoSaid = true;
                string autoRun = "";
                // A missing localisation or an unknown button leaves an empty string, which is
                // logged as the key being unbound.
                try { autoRun = Localization.instance != null ? Localization.instance.GetBoundKeyString(AutoRunButton, true) : ""; } catch { }
                PackBeastsPlugin.Log.LogInfo("Hold forward to move on, first ride (" + s_name + "): "
                    + (string.IsNullOrEmpty(autoRun) ? "the game's auto-run button (" + AutoRunButton + ") has no key, so auto-run can't be switched on while riding; give it one in the game's key settings"
                        : "the auto-run key is " + autoRun + " (the game's " + AutoRunButton + " button; the game has no gamepad button for it)")
                    + "; other mods on the game's riding controls (Sadle.ApplyControlls, RPC_Controls, UpdateRiding, Player.SetDoodadControlls): "
                    + OtherPatches() + ".");
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("Hold forward to move: getting on failed: " + ex.Message);
            }
        }

        // Getting off: ends the ride and logs its summary
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
        private static void GotOff(Player __instance)
        {
            try
            {
                // Runs as a prefix, so the doodad controller is still set; only getting off a
                // Sadle the ride already tracks counts.
                if (__instance != Player.m_localPlayer || (object)s_sadle == null || !(__instance.GetDoodadController() is Sadle)) return;
                bool dead = __instance.IsDead() || __instance.GetHealth() <= 0;
                // Needs s_sadle non-null as an object, which was checked above.
                bool gone = s_sadle == null;    // a destroyed mount reads as null
                if (gone) SayEnd("as its mount is gone (killed or unloaded under you)");
                Reset(dead ? "you died" : gone ? "your mount is gone" : "you got off");
                Summary(true);
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("Hold forward to move: getting off failed: " + ex.Message);
            }
        }

        // Dying while riding ends the ride too
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void Died(Player __instance)
        {
            try
            {
                if ((object)s_sadle == null || __instance != Player.m_localPlayer) return;
                SayEnd("as you died");
                Reset("you died");
                Summary(true);
            }
            catch { }
        }

        // Other mods already patching the game's riding controls (Harmony's patch info; the mod's
        // own patches are left out), by Harmony id and patch kind.
        private static string OtherPatches()
        {
            var lines = new List<string>();
            foreach (string target in new[] { "Sadle.ApplyControlls", "Sadle.RPC_Controls", "Sadle.UpdateRiding", "Player.SetDoodadControlls" })
            {
                // The text after the dot is the method name; the prefix picks the type, Player or
                // Sadle.
                var method = AccessTools.Method(target.StartsWith("Player.") ? typeof(Player) : typeof(Sadle), target.Substring(target.IndexOf('.') + 1));
                HarmonyLib.Patches info = method != null ? Harmony.GetPatchInfo(method) : null;
                if (info == null) continue;
                var kinds = new List<string>();
                Add(kinds, info.Prefixes, "prefix");
                Add(kinds, info.Postfixes, "postfix");
                Add(kinds, info.Transpilers, "transpiler");
                Add(kinds, info.Finalizers, "finalizer");
                if (kinds.Count > 0) lines.Add(target + " by " + string.Join(", ", kinds));
            }
            return lines.Count == 0 ? "none" : string.Join("; ", lines);
        }

        private static void Add(List<string> kinds, IEnumerable<Patch> patches, string kind)
        {
            if (patches == null) return;
            foreach (Patch p in patches)
                if (p != null && p.owner != "sylero.PackBeasts") kinds.Add(p.owner + " (" + kind + ")");
        }
    }
}
