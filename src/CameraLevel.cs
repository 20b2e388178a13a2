using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// While the local player rides a flying creature through the air, the camera stays level.
    /// 
    /// ApplyCameraTilt no longer leans the camera with the mount; the smoothed camera up follows the
    /// world up instead.
    /// 
    /// GetCameraBaseOffset no longer uses the player's tipped head as the camera pivot. The pivot
    /// becomes the head point with the player's tilt removed, raised by 0.3 m.
    /// 
    /// On the ground, and when not riding, the game's camera is unchanged. This is a client setting.
    /// </summary>
    internal static class CameraLevel
    {
        /// <summary>The client's "level camera on flying mounts" switch, bound in Bind.</summary>
        internal static ConfigEntry<bool> On;
        private static bool Enabled
        {
            get
            {
                // Before Bind runs, the feature counts as on.
                return On == null || On.Value;
            }
        }

        /// <summary>Frames where the compensation applied, and how far the camera pivot moved from the game's.</summary>
        internal static int Frames;
        internal static int TiltFrames;
        internal static float ShiftSum;
        internal static float ShiftMax;

        /// <summary>The mount last reported, and how many reports have been logged (at most ten).</summary>
        private static int s_toldCount;
        private static Character s_told;
        private static bool s_warned;
        private static bool s_failed;

        /// <summary>Binds the client switch.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind<bool>("6 - Riding", "Level camera on flying mounts", true, "While you ride a flying creature through the air, your camera stays level: it doesn't lean or tip with the creature. When the creature tips its nose down in a dive (see Dive tilt: 40 degrees unless you changed it, and you lean with it on its back), the camera no longer swings forward and down with your head, by about a metre: it turns around a point above your seat, at the height your head is at when you sit up straight. You still look wherever you point the mouse, and the camera still follows the creature. With the game's ship camera tilt option on, the game leans the camera with whatever you ride; on a flying creature in the air it now stays upright. On the ground (a flying creature that has landed) and on creatures that only walk, the camera is as in the game. Off: the camera leans and tips with the flying creature, as in the game. Each player's own setting.");
        }

        internal static void ResetStats()
        {
            Frames = TiltFrames = 0;
            ShiftSum = ShiftMax = 0f;
        }

        /// <summary>
        /// If the game's camera code doesn't have the shape this was written against (as after a
        /// game update), the mod installs nothing and the camera is as in the game.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            try
            {
                System.Collections.Generic.List<string> missing = new System.Collections.Generic.List<string>();
                // The third parameter is a ref Quaternion, so the by-ref type is needed to match
                // it.
                MethodInfo apply = AccessTools.DeclaredMethod(typeof(GameCamera), "ApplyCameraTilt", new System.Type[]{typeof(Player), typeof(float), typeof(Quaternion).MakeByRefType()});
                // Parameter names are checked because the patches below receive the arguments by
                // these names.
                if (apply == null || !(Named(apply, new string[]{"player", "dt", "rot"})) )
                {
                    missing.Add("GameCamera.ApplyCameraTilt(player, dt, ref rot)");
                }

                MethodInfo offset = AccessTools.DeclaredMethod(typeof(GameCamera), "GetCameraBaseOffset", new System.Type[]{typeof(Player)});
                if (offset == null || offset.ReturnType != typeof(Vector3) || !(Named(offset, new string[]{"player"})) )
                {
                    missing.Add("GameCamera.GetCameraBaseOffset(player)");
                }

                // These fields are injected into the patches by name through the ___ parameters. A
                // missing field or a wrong type would break the patch.
                Need(missing, "m_distance", typeof(float));
                Need(missing, "m_minDistance", typeof(float));
                Need(missing, "m_maxDistanceBoat", typeof(float));
                Need(missing, "m_tiltSmoothnessShipMin", typeof(float));
                Need(missing, "m_tiltSmoothnessShipMax", typeof(float));
                Need(missing, "m_smoothedCameraUp", typeof(Vector3));
                Need(missing, "m_smoothedCameraUpVel", typeof(Vector3));
                Need(missing, "m_shipCameraTilt", typeof(bool));
                if (missing.Count == 0)
                {
                    return true;
                }

                Warn("the game's camera code isn't as expected (" + string.Join(", ", missing.ToArray()) + " not found)");
                return false;
            }
            catch (Exception e)
            {
                Warn("checking the game's camera code failed (" + e.Message + ")");
                return false;
            }
        }

        /// <summary>True when the method's parameters are exactly these, by name.</summary>
        private static bool Named(MethodInfo m, params string[] names)
        {
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != names.Length)
            {
                return false;
            }

            for (int i = 0; i < ps.Length;i = i + 1)
            {
                if (ps[i].Name != names[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static void Need(System.Collections.Generic.List<string> missing, string name, System.Type type)
        {
            FieldInfo f = AccessTools.DeclaredField(typeof(GameCamera), name);
            if (f == null || f.FieldType != type)
            {
                missing.Add("GameCamera." + name);
            }
        }

        private static void Warn(string why)
        {
            if (s_warned)
            {
                return;
            }

            s_warned = true;
            PackBeastsPlugin.Log.LogWarning("Level camera on flying mounts: " + why + ", so the camera on flying mounts is as in the game.");
        }

        private static void Failed(Exception e)
        {
            if (s_failed)
            {
                return;
            }

            s_failed = true;
            PackBeastsPlugin.Log.LogWarning("Level camera on flying mounts failed (reported once): " + e.Message);
        }

        /// <summary>The creature the local player is riding, if it is flying right now; null otherwise.</summary>
        private static Character FlyingMount(Player player)
        {
            // Only the local player's camera is changed.
            if (player == null || !(Player.m_localPlayer == player) || !(player.IsRiding()) )
            {
                return null;
            }

            Sadle s = player.GetDoodadController() as Sadle;
            Character a = s != null ? s.GetCharacter() : null;
            return a != null && a.IsFlying() ? a : null;
        }

        /// <summary>Any creature the local player is riding right now; null otherwise.</summary>
        private static Character Ridden(Player player)
        {
            if (player == null || !(Player.m_localPlayer == player) || !(player.IsRiding()) )
            {
                return null;
            }

            Sadle s = player.GetDoodadController() as Sadle;
            Character a = s != null ? s.GetCharacter() : null;
            return a != null ? a : null;
        }

        /// <summary>
        /// On a flying mount in the air, the game's lean is skipped. The smoothed camera up is damped
        /// toward the world up instead, so the camera stays upright. When the player stands on an
        /// upright ship, or the mount isn't flying, the game's code runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), "ApplyCameraTilt", new System.Type[]{typeof(Player), typeof(float), typeof(Quaternion)}, new ArgumentType[]{ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref})]
        private static bool LevelTilt(Player player, float dt, ref Quaternion rot, float ___m_distance, float ___m_minDistance, float ___m_maxDistanceBoat, float ___m_tiltSmoothnessShipMin, float ___m_tiltSmoothnessShipMax, ref Vector3 ___m_smoothedCameraUp, ref Vector3 ___m_smoothedCameraUpVel)
        {
            try
            {
                if (!(Enabled) || player == null || player.InIntro())
                {
                    return true;
                }

                if (FlyingMount(player) == null)
                {
                    return true;
                }

                // Standing on an upright ship: the game's tilt applies.
                Ship ship = player.GetStandingOnShip();
                // A ship whose up vector points above the horizontal counts as upright.
                if (ship != null && ship.transform.up.y > 0f)
                {
                    return true;
                }

                // The game's smoothing, damped toward the world up.
                float t = Mathf.Pow(Mathf.Clamp01((___m_distance - ___m_minDistance) / (___m_maxDistanceBoat - ___m_minDistance)), 2f);
                float smoothness = Mathf.Lerp(___m_tiltSmoothnessShipMin, ___m_tiltSmoothnessShipMax, t);
                ___m_smoothedCameraUp = Vector3.SmoothDamp(___m_smoothedCameraUp, Vector3.up, ref ___m_smoothedCameraUpVel, smoothness, 99f, dt);
                // The look direction still comes from the eye, and only the up vector is levelled.
                rot = Quaternion.LookRotation(player.m_eye.forward, ___m_smoothedCameraUp);
                TiltFrames++;
                // Returning false skips the game's tilt for this frame.
                return false;
            }
            catch (Exception e)
            {
                Failed(e);
                // On an error the game's code runs.
                return true;
            }
        }

        /// <summary>
        /// On a flying mount in the air, the camera pivot is replaced with the player's head point,
        /// rotated by the player's yaw only (the tilt is removed) and raised by 0.3 m. This only
        /// happens while the player is attached, not in bed, and the camera is not in first person.
        /// The first time each mount is ridden this way, the change is logged, up to ten times.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset", new System.Type[]{typeof(Player)})]
        private static void LevelPivot(Player player, ref Vector3 __result, float ___m_distance, bool ___m_shipCameraTilt)
        {
            try
            {
                Character flyMount = FlyingMount(player);
                Character mount = flyMount != null ? flyMount : Ridden(player);
                if (mount == null)
                {
                    // This reset lets the next ride be logged again.
                    s_told = null;
                    return;
                }

                if (!(Enabled) || flyMount == null || !(player.IsAttached()) || player.InBed() || ___m_distance <= 0f)
                {
                    return;
                }

                Transform pt = player.transform;
                // The head offset is taken into the player's local frame, which removes all
                // rotation, and then turned by yaw alone. A head 1.6 m above the player's origin
                // gives a pivot 1.9 m straight up, however far the player is tipped.
                Vector3 pivot = Quaternion.Euler(0f, pt.eulerAngles.y, 0f) * (Quaternion.Inverse(pt.rotation) * (player.GetHeadPoint() - pt.position)) + Vector3.up * 0.3f;
                float swung = Vector3.Distance(pivot, __result);
                __result = pivot;
                Frames++;
                ShiftSum += swung;
                if (swung > ShiftMax)
                {
                    ShiftMax = swung;
                }

                if (s_told != mount)
                {
                    s_told = mount;
                    // The post-increment lets exactly the first ten reports through.
                    if (s_toldCount++ >= 10)
                    {
                        return;
                    }

                    string prefab = Utils.GetPrefabName(mount.gameObject);
                    PackBeastsPlugin.Log.LogInfo("Level camera on flying mounts: the camera stays upright while you ride the " + prefab + " through the air (the " + prefab + " is tipped " + Riding.Pitch(mount.transform.rotation).ToString("0") + " degrees nose down now; the camera turns around a point " + (swung * 100f).ToString("0") + " cm from your tipped head; the game's ship camera tilt option is " + (___m_shipCameraTilt ? "on" : "off") + ").");
                }
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }
    }
}
