using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    ///   The pace of a ridden creature: how fast it goes (Mount speed, per creature, per star, Least running speed),
    ///   how gently it speeds up ahead and sideways (Riding and Sideways acceleration), how it rolls to a stop when
    ///   Hold forward to move lets go (Riding deceleration), how deep it swims under its rider and that a creature at
    ///   home in the water swims without tiring, and the true slope under a resized creature. Only while someone
    ///   rides it: unridden, every creature moves as the game has it. The rules themselves are in RideRules.
    /// </summary>
    internal static class MountPace
    {
        // The game's movement steps, each easing patch below sits on one of them.
        private static readonly string[] Steps = { "UpdateWalking", "UpdateSwimming", "UpdateFlying" };

        internal static ConfigEntry<float> Ahead;
        internal static ConfigEntry<float> Side;
        internal static ConfigEntry<float> Stop;
        internal static ConfigEntry<float> MountSpeed;
        internal static ConfigEntry<string> PerCreature;
        internal static ConfigEntry<float> PerStar;
        internal static ConfigEntry<float> LeastRun;
        internal static ConfigEntry<bool> TrueSlope;

        internal static float AheadTime { get { return Ahead != null ? Ahead.Value : 0f; } }
        internal static float SideTime { get { return Side != null ? Side.Value : 0f; } }
        internal static float StopTime { get { return Stop != null ? Stop.Value : 0.6f; } }
        internal static float Least { get { return LeastRun != null ? LeastRun.Value : 0f; } }

        // How many of the game's movement steps carry the easing patch.
        internal static int EasePlaces
        {
            get
            {
                return Steps.Count(name =>
                {
                    var step = AccessTools.DeclaredMethod(typeof(Character), name);
                    var info = step != null ? Harmony.GetPatchInfo(step) : null;
                    return info != null && info.Postfixes.Any(p => p.PatchMethod.DeclaringType == typeof(MountPace));
                });
            }
        }

        internal static void Bind(ConfigFile cfg)
        {
            Ahead = cfg.Bind(Riding.Section, "Riding acceleration", 1f, new ConfigDescription(
                "Seconds a creature you ride takes at least to speed up from standing to full speed ahead, so it sets off smoothly instead of leaping forward. " +
                "Slowing down isn't touched (see Riding deceleration). 0 = as quick as the creature itself.",
                new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Side = cfg.Bind(Riding.Section, "Sideways acceleration", 0.5f, new ConfigDescription(
                "The same for moving sideways (Full WASD movement): seconds at least from standing, or from going ahead, to full speed sideways. 0 = as quick as the creature itself.",
                new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Stop = cfg.Bind(Riding.Section, "Riding deceleration", 0.6f, new ConfigDescription(
                "With Hold forward to move on, seconds a creature you ride takes to roll to a stop from full speed when you let go of forward; it never stops slower than that, nor drifts sideways faster than its own walk while it rolls. " +
                "The back key still stops it at once. 0 = as quick as the creature itself.",
                new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MountSpeed = cfg.Bind(Riding.Section, "Mount speed", 1f, new ConfigDescription(
                "Every creature you ride walks, runs, swims and flies this many times its own speed, and turns faster with it. 1 = its own speed.",
                new AcceptableValueRange<float>(0.1f, 5f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PerCreature = cfg.Bind(Riding.Section, "Mount speeds per creature", "", new ConfigDescription(
                "Speeds for single kinds of creature, in place of Mount speed: prefab or name = multiple, comma-separated, for example \"Lox=1.3, Wolf=1.1\". " +
                "A name also counts for its variants (Wolf for Wolf_cub). Empty = Mount speed for all.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PerStar = cfg.Bind(Riding.Section, "Speed per star", 0f, new ConfigDescription(
                "A creature you ride goes this many percent faster for each star it has. 0 = stars don't change its speed.",
                new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LeastRun = cfg.Bind(Riding.Section, "Least running speed", 0f, new ConfigDescription(
                "A creature you ride runs at least this fast, in metres per second (a player runs about 7), and one at home in the water swims as fast as it runs when you run it. 0 = its own.",
                new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TrueSlope = cfg.Bind(Riding.Section, "True slope for resized creatures", true, new ConfigDescription(
                "A creature drawn bigger than its model (a resized tame) reads the ground under it as steeper than it is, and so slides off gentle slopes while ridden. On: it reads the true slope. Off: as in the game.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static string Secs(float seconds)
        {
            return (float.IsNaN(seconds) ? "?" : seconds.ToString(seconds < 10f ? "0.0#" : "0")) + " s";
        }

        private static string s_listText;
        private static Dictionary<string, float> s_list = new Dictionary<string, float>();

        // Mount speed, or the creature's own from Mount speeds per creature, raised by Speed per star.
        internal static float SpeedFactorOf(Character c)
        {
            if (c == null) return 1f;
            string text = PerCreature != null ? PerCreature.Value : "";
            if (text != s_listText)
            {
                s_list = RideRules.ParseSpeeds(text);
                s_listText = text;
            }
            // Listed by prefab first, else by the creature's own name.
            string prefab = Utils.GetPrefabName(c.gameObject);
            string name = RideRules.ListedAs(prefab, s_list) != null ? prefab : c.m_name;
            float multiple = RideRules.MultipleFor(name, s_list, MountSpeed != null ? MountSpeed.Value : 1f);
            return RideRules.SpeedFactor(multiple, PerStar != null ? PerStar.Value : 0f, c.GetLevel());
        }

        internal static bool AtHomeInWater(Character c)
        {
            if (c == null) return false;
            BaseAI ai = c.GetBaseAI();
            return RideRules.AtHomeInWater(c.m_canSwim, ai != null && ai.m_avoidWater, c.m_flying);
        }

        private static readonly HashSet<string> s_told = new HashSet<string>();

        // Once a session for each kind of creature: how long it takes from standing to full speed ahead.
        internal static void TellStarts(Character c)
        {
            if (c == null || !s_told.Add(Utils.GetPrefabName(c.gameObject))) return;
            float top = RideRules.RiddenRunSpeed(c.m_runSpeed, SpeedFactorOf(c), Least);
            int mode = c.IsFlying() ? 2 : c.IsSwimming() ? 1 : 0;
            float accel = mode == 1 ? c.m_swimAcceleration : c.m_acceleration;
            FileLog.Info(PackBeastsPlugin.Log, "Riding acceleration: the " + Utils.GetPrefabName(c.gameObject) + " gets to " + top.ToString("0.0")
                + " m/s in " + Secs(RideRules.StartSeconds(mode, accel, top, AheadTime)) + " (" + Secs(RideRules.StartSeconds(mode, accel, top, 0f)) + " on its own).");
        }

        // ---------------------------------------------------------------- speeds

        // A creature's own speeds, put back after each physics step it is ridden in.
        internal struct Own
        {
            internal bool Set;
            internal float Speed, Walk, Run, Swim, FlySlow, FlyFast, Turn, RunTurn, SwimTurn, FlyTurn, Depth;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
        private static void Faster(Character __instance, out Own __state)
        {
            __state = default(Own);
            try
            {
                if (!Riding.Ridden(__instance)) return;
                Character c = __instance;
                __state = new Own
                {
                    Set = true, Speed = c.m_speed, Walk = c.m_walkSpeed, Run = c.m_runSpeed, Swim = c.m_swimSpeed,
                    FlySlow = c.m_flySlowSpeed, FlyFast = c.m_flyFastSpeed, Turn = c.m_turnSpeed, RunTurn = c.m_runTurnSpeed,
                    SwimTurn = c.m_swimTurnSpeed, FlyTurn = c.m_flyTurnSpeed, Depth = c.m_swimDepth,
                };
                float factor = SpeedFactorOf(c);
                float turn = RideRules.TurnFactor(factor);
                c.m_speed *= factor;
                c.m_walkSpeed *= factor;
                c.m_runSpeed = RideRules.RiddenRunSpeed(__state.Run, factor, Least);
                c.m_swimSpeed = RideRules.RiddenSwimSpeed(__state.Swim, __state.Run, factor, Least, c.m_running, AtHomeInWater(c));
                c.m_flySlowSpeed *= factor;
                c.m_flyFastSpeed *= factor;
                c.m_turnSpeed *= turn;
                c.m_runTurnSpeed *= turn;
                c.m_swimTurnSpeed *= turn;
                c.m_flyTurnSpeed *= turn;
                // The rider's seat stays above the water: the creature swims no deeper than the seat allows.
                Sadle sadle = c.GetComponent<Tameable>().m_saddle;
                if (sadle.m_attachPoint != null)
                    c.m_swimDepth = RideRules.SwimDepthUnderRider(__state.Depth, sadle.m_attachPoint.position.y - c.transform.position.y);
            }
            catch (Exception) { }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
        private static void OwnAgain(Character __instance, Own __state)
        {
            if (!__state.Set) return;
            Character c = __instance;
            c.m_speed = __state.Speed;
            c.m_walkSpeed = __state.Walk;
            c.m_runSpeed = __state.Run;
            c.m_swimSpeed = __state.Swim;
            c.m_flySlowSpeed = __state.FlySlow;
            c.m_flyFastSpeed = __state.FlyFast;
            c.m_turnSpeed = __state.Turn;
            c.m_runTurnSpeed = __state.RunTurn;
            c.m_swimTurnSpeed = __state.SwimTurn;
            c.m_flyTurnSpeed = __state.FlyTurn;
            c.m_swimDepth = __state.Depth;
        }

        // A creature at home in the water swims under its rider without tiring. Runs after Riding's
        // refill prefix, which sets the drain anew each step.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Sadle), "UpdateStamina")]
        private static void NoSwimTiring(Sadle __instance, out float __state)
        {
            __state = -1f;
            Character c = __instance.GetCharacter();
            if (c == null || !c.IsSwimming() || !AtHomeInWater(c)) return;
            __state = __instance.m_swimStaminaDrain;
            __instance.m_swimStaminaDrain = 0f;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Sadle), "UpdateStamina")]
        private static void SwimTiringAgain(Sadle __instance, float __state)
        {
            if (__state >= 0f) __instance.m_swimStaminaDrain = __state;
        }

        // ---------------------------------------------------------------- easing and rolling to a stop

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static void WalkFrom(Character __instance, out Vector3 __state)
        {
            __state = __instance.m_currentVel;
            // A resized creature's overstated tilt reads as steeper than the ground is: it slides on the true slope.
            if (TrueSlope != null && TrueSlope.Value && Riding.Ridden(__instance)
                && RideRules.TrueSlopeFor(__instance.m_groundTiltNormal, __instance.transform.lossyScale.y))
                __instance.m_groundTiltNormal = __instance.m_groundTiltNormal.normalized;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static void Walked(Character __instance, float dt, Vector3 __state)
        {
            Ease(__instance, __state, __instance.m_running ? __instance.m_runSpeed : __instance.m_walkSpeed, dt, false);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void SwimFrom(Character __instance, out Vector3 __state)
        {
            __state = __instance.m_currentVel;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void Swam(Character __instance, float dt, Vector3 __state)
        {
            Ease(__instance, __state, __instance.m_swimSpeed, dt, false);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateFlying")]
        private static void FlyFrom(Character __instance, out Vector3 __state)
        {
            __state = __instance.m_currentVel;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateFlying")]
        private static void Flew(Character __instance, float dt, Vector3 __state)
        {
            Ease(__instance, __state, __instance.m_running ? __instance.m_flyFastSpeed : __instance.m_flySlowSpeed, dt, true);
        }

        // The step the game just worked out, eased from the last one: it gains speed no faster than
        // Riding and Sideways acceleration allow, and while it rolls to a stop it loses speed no faster
        // than Riding deceleration allows.
        private static void Ease(Character c, Vector3 from, float top, float dt, bool upDown)
        {
            try
            {
                if (!Riding.Ridden(c)) return;
                Vector3 next = c.m_currentVel;
                Vector3 facing = c.transform.forward;
                if (AheadTime > 0f || SideTime > 0f)
                    next = RideRules.EaseStep(from, next, c.m_moveDir * top, facing, AheadTime, SideTime, dt, upDown);
                if (Gliding(c))
                {
                    Vector3 rolled = RideRules.GlideStep(from, next, facing, s_rate, dt, out float ahead);
                    if (rolled != next) GlideSteps++;
                    rolled = RideRules.GlideSide(from, rolled, facing, c.m_walkSpeed, out float cut);
                    if (cut > 0f)
                    {
                        GlideSideSteps++;
                        GlideSideCut = Math.Max(GlideSideCut, cut);
                    }
                    next = rolled;
                    // Slow enough: the roll is over, and the creature's own stop takes the rest.
                    if (ahead < RideRules.Rest) s_glider = null;
                }
                c.m_currentVel = next;
            }
            catch (Exception) { }
        }

        private static Character s_glider;
        private static float s_rate;
        internal static int GlideSteps;
        internal static int GlideSideSteps;
        internal static float GlideSideCut;
        internal static float GlideFrom;
        internal static string GlideEnded;

        // Rolls the creature to a stop over Riding deceleration from the speed it has ahead now;
        // false when it is set to 0 or the creature is hardly moving.
        internal static bool StartGlide(Character c)
        {
            if (c == null || !(StopTime > 0f)) return false;
            Vector3 facing = c.transform.forward;
            facing.y = 0f;
            float ahead = facing.sqrMagnitude > 0.000001f ? Vector3.Dot(c.m_currentVel, facing.normalized) : 0f;
            if (ahead < RideRules.Rest) return false;
            s_glider = c;
            s_rate = ahead / StopTime;
            GlideFrom = ahead;
            GlideSteps = GlideSideSteps = 0;
            GlideSideCut = 0f;
            GlideEnded = null;
            return true;
        }

        internal static bool Gliding(Character c)
        {
            return s_glider != null && c != null && s_glider == c;
        }

        // Ends a roll before it came to a stop, saying why; null ends it without a reason, for a fresh stop.
        internal static void EndGlide(string why)
        {
            if (why == null) GlideEnded = null;
            else if (s_glider != null) GlideEnded = why;
            s_glider = null;
        }
    }
}
