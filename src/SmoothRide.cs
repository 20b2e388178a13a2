using System;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts;

/// <summary>
/// Riding is as smooth as walking. Once a frame, before the camera's LateUpdate, you are set exactly on your seat,
/// and the Rigidbody of the creature you ride interpolates between the game's physics steps. How steady the ride
/// and the camera were is logged now and then.
/// </summary>
internal static class SmoothRide
{
    internal static ConfigEntry<bool> On;

    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Player, Transform> Seat = AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");

    /// <summary>The game's own view keeping, borrowed once from the game's UpdateEyeRotation (null if not findable).</summary>
    private static Action<Player> s_eyeRotation = MakeEyeRotation();

    /// <summary>The player's pitch field, null if it isn't there.</summary>
    private static readonly FieldInfo LookPitch = PitchField();

    private static bool s_eyeTold;

    private static FieldInfo PitchField()
    {
        FieldInfo field = AccessTools.Field(typeof(Player), "m_lookPitch");
        return field != null && field.FieldType == typeof(float) ? field : null;
    }

    private static Action<Player> MakeEyeRotation()
    {
        try
        {
            MethodInfo method = AccessTools.Method(typeof(Player), "UpdateEyeRotation");
            return method != null ? AccessTools.MethodDelegate<Action<Player>>(method) : null;
        }
        catch
        {
            return null;
        }
    }

    internal static void Bind(ConfigFile cfg)
    {
        On = cfg.Bind("6 - Riding", "Smooth riding", true, "Keeps you exactly on your seat every frame, and the creature you ride moving smoothly between the game's physics steps, so riding doesn't jitter (fast flying above all). Off: as in the game, which puts you on the seat 50 times a second only. Each player for themselves.");
    }

    /// <summary>Sets you on the seat before the camera reads your position.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    private static void BeforeCamera()
    {
        Now();
    }

    /// <summary>Measures the camera right after its LateUpdate while you ride.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    private static void AfterCamera(GameCamera __instance)
    {
        if (s_mount == null || __instance == null) return;
        try
        {
            WatchCamera(__instance.transform);
        }
        catch (Exception ex)
        {
            if (!s_camFailed)
            {
                s_camFailed = true;
                PackBeastsPlugin.Log.LogWarning("Smooth riding: watching the camera failed (reported once): " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Keeps you exactly on your seat, and puts the creature you ride between the game's physics steps.
    /// Runs once a frame at most.
    /// </summary>
    internal static void Now()
    {
        // Now is called from the camera prefix and may be called from elsewhere too; the frame
        // check makes every later call in the same frame do nothing, so measuring and seating
        // happen once a frame.
        if (Time.frameCount == s_frame) return;
        s_frame = Time.frameCount;
        try
        {
            Player p = Player.m_localPlayer;
            Sadle sadle = p != null && p.IsRiding() ? p.GetDoodadController() as Sadle : null;
            Character mount = sadle != null ? sadle.GetCharacter() : null;

            if (mount == null)
            {
                Stop();
                return;
            }

            bool on = On == null || On.Value;

            // A new mount first ends the old ride through Stop, which reports it and gives the old
            // body back its interpolation, before any state is set for the new one.
            if (mount != s_mount) Start(mount);
            // Off restores the interpolation this class changed, so switching the setting while
            // riding takes effect on the next frame without getting off.
            if (on) Smooth(mount);
            else Restore();

            RidingHandle handle = sadle.GetComponent<RidingHandle>();
            if (handle != null) handle.PlaceThisFrame();

            Transform seat = Seat(p);
            if (seat == null) return;

            // Measuring before PutOnSeat records how far the game had left you from the seat, not
            // the zero distance after seating.
            Measure(p, mount, seat, on);
            if (on) PutOnSeat(p, seat);
        }
        catch (Exception ex)
        {
            if (!s_failed)
            {
                s_failed = true;
                PackBeastsPlugin.Log.LogWarning("Smooth riding failed (reported once): " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Sets you on the seat, measures how far that turned your eye, and points your view again.
    /// </summary>
    private static void PutOnSeat(Player p, Transform seat)
    {
        Transform eye = p.m_eye;

        if (eye == null)
        {
            p.transform.SetPositionAndRotation(seat.position, seat.rotation);
            return;
        }

        // Setting the player's transform also turns the eye, a child of it; the rotation from
        // before is kept so the turn can be measured and, without the pitch field, put back.
        Quaternion before = eye.rotation;
        p.transform.SetPositionAndRotation(seat.position, seat.rotation);

        float turned = Quaternion.Angle(before, eye.rotation);
        s_eyeSum += turned;
        if (turned > s_eyeMax) s_eyeMax = turned;
        s_eyeFrames++;

        KeepView(p, eye, before);
    }

    /// <summary>
    /// Points your view the game's way (its own UpdateEyeRotation) if that is there, from your mouse look
    /// otherwise, or back where it was before you were put on the seat when the pitch can't be read.
    /// </summary>
    private static void KeepView(Player p, Transform eye, Quaternion before)
    {
        if (s_eyeRotation != null)
        {
            try
            {
                s_eyeRotation(p);
                return;
            }
            catch (Exception ex)
            {
                // After one failure the game's method is never tried again; the rest of this call
                // and every later one falls through to the mouse look.
                s_eyeRotation = null;
                // Marked as told so the "not found" warning below isn't logged as well.
                s_eyeTold = true;
                PackBeastsPlugin.Log.LogWarning("Smooth riding: pointing your view again the game's way failed (" + ex.Message + "); it is pointed from your mouse look instead.");
            }
        }

        if (!s_eyeTold)
        {
            s_eyeTold = true;
            PackBeastsPlugin.Log.LogWarning("Smooth riding: the game's UpdateEyeRotation wasn't found; your view is pointed from your mouse look " + (LookPitch != null ? "(look yaw and pitch)" : "as it was before you were put on the seat") + " instead.");
        }

        eye.rotation = LookPitch != null
            ? p.GetLookYaw() * Quaternion.Euler((float)LookPitch.GetValue(p), 0f, 0f)
            : before;
    }

    private static void Start(Character mount)
    {
        Stop();
        s_mount = mount;
        s_haveLast = false;
        s_camHave = 0;
        s_statFrom = Time.time;
        s_nextReport = Time.time + Window;
    }

    private static void Smooth(Character mount)
    {
        // The body is changed at most once per ride; s_changed stays set until Restore, so s_was
        // always holds the creature's own setting and is never overwritten by Interpolate.
        if (s_changed) return;

        Rigidbody body = Body(mount);
        if (body == null) return;
        // A kinematic body isn't switched; it is logged only once per body and only while fewer
        // than 20 reports were written.
        if (body.isKinematic)
        {
            // a kinematic body is left to be drawn as it is
            if (s_reports < 20 && s_body != body)
            {
                s_body = body;
                PackBeastsPlugin.Log.LogInfo("Smooth riding: another game moves the " + Utils.GetPrefabName(mount.gameObject) + " you ride (it is drawn as the game draws it).");
            }
            return;
        }

        s_body = body;
        s_was = body.interpolation;
        s_changed = true;

        if (s_was != RigidbodyInterpolation.Interpolate) body.interpolation = RigidbodyInterpolation.Interpolate;

        PackBeastsPlugin.Log.LogInfo("Smooth riding: the " + Utils.GetPrefabName(mount.gameObject) + " you ride is drawn between physics steps (it was " + s_was + "; you: " + (Player.m_localPlayer != null && Body(Player.m_localPlayer) != null ? Body(Player.m_localPlayer).interpolation.ToString() : "?") + ").");
    }

    private static void Restore()
    {
        // Only a body this class changed is touched, and it gets back exactly what it had.
        if (s_changed && s_body != null) s_body.interpolation = s_was;
        s_changed = false;
    }

    private static void Stop()
    {
        // With no mount and nothing changed there is nothing to report or restore, so calling Stop
        // every frame while not riding is cheap.
        if (s_mount == null && !s_changed) return;
        Report(true);
        Restore();
        s_mount = null;
        s_body = null;
    }

    private static void Measure(Player p, Character mount, Transform seat, bool on)
    {
        float dt = Time.deltaTime;
        Rigidbody body = Body(mount);

        // movement on the game's physics steps: the creature moved less than its speed says it should
        // between this frame and the last
        float speed = body != null && !body.isKinematic ? body.linearVelocity.magnitude : 0f;
        Vector3 at = mount.transform.position;
        // The first frame of a ride has no previous position, and a zero frame time would make
        // every moving frame look still.
        if (s_haveLast && dt > 0f)
        {
            float moved = (at - s_lastPos).magnitude;
            // Counted as still when moving faster than 2 m/s but covering less than a quarter of
            // the expected distance: at 20 m/s and 0.01 s a frame, less than 0.05 m instead of 0.2
            // m.
            if (speed > 2f && moved < speed * dt * 0.25f)
                s_still++;
        }
        s_lastPos = at;
        s_haveLast = true;

        float off = Vector3.Distance(p.transform.position, seat.position);
        s_offSum += off;
        if (off > s_offMax) s_offMax = off;

        s_speedSum += speed;
        s_dtSum += dt;
        s_frames++;

        // Passing the report time also resets all sums, so averages cover at most one window.
        if (Time.time >= s_nextReport) Report(false);
    }

    /// <summary>
    /// The camera position relative to the player (second differences) and the turn of the camera over the
    /// frames (second differences of the angles), measured right after the camera's LateUpdate, 0 from a steady
    /// camera. Turning the mouse moves an angle at a steady rate, which the second difference ignores; a change
    /// of its speed is a shift.
    /// </summary>
    private static void WatchCamera(Transform cam)
    {
        Player p = Player.m_localPlayer;
        if (p == null || cam == null)
        {
            s_camHave = 0;
            return;
        }

        // A skipped frame would make the second difference span more than one frame, so the
        // history starts again and the next two frames only fill it.
        if (Time.frameCount != s_camFrame + 1) s_camHave = 0;
        s_camFrame = Time.frameCount;

        Vector3 rel = cam.position - p.transform.position;
        Vector3 e = cam.rotation.eulerAngles;
        Vector2 look = new Vector2(e.y, e.x);

        if (s_camHave >= 2)
        {
            // change of the camera's movement relative to the player, in cm
            float shift = ((rel - 2f * s_cam1 + s_cam2).magnitude) * 100f;
            // Mathf.DeltaAngle: an angle crossing 180° is not a turn
            float dy = Mathf.DeltaAngle(s_look1.x, look.x) - Mathf.DeltaAngle(s_look2.x, s_look1.x);
            float dp = Mathf.DeltaAngle(s_look1.y, look.y) - Mathf.DeltaAngle(s_look2.y, s_look1.y);
            float turn = Mathf.Sqrt(dy * dy + dp * dp);

            s_jumpSum += shift;
            if (shift > s_jumpMax) s_jumpMax = shift;
            if (shift > JumpCm) s_jumps++;
            s_turnSum += turn;
            if (turn > s_turnMax) s_turnMax = turn;
            if (turn > TurnDeg) s_turns++;
            s_camFrames++;
        }

        s_cam2 = s_cam1;
        s_cam1 = rel;
        s_look2 = s_look1;
        s_look1 = look;
        // Capped at 2, as only the last two frames are kept.
        if (s_camHave < 2) s_camHave++;

        // how much the creature is pitched nose up or down
        if (s_mount != null)
        {
            float tilt = Mathf.Abs(Riding.Pitch(s_mount.transform.rotation));
            s_tipSum += tilt;
            if (tilt > s_tipMax) s_tipMax = tilt;
            s_tipFrames++;
        }
    }

    private static void Report(bool end)
    {
        // Held means an average speed above 1 m/s over the window.
        bool held = s_frames > 0 && s_speedSum / s_frames > 1f;
        // A report needs more than 30 frames, is limited to 12 in all, and is written only when
        // the creature moved, flew or was steered; otherwise the sums are still cleared.
        if (s_frames > 30 && s_reports < 12 && s_mount != null && (held || s_mount.IsFlying() || MountWatch.SteeredSince(s_statFrom)))
        {
            s_reports++;
            bool on = On == null || On.Value;
            float fps = s_dtSum > 0f ? s_frames / s_dtSum : 0f;
            StringBuilder msg = new StringBuilder();
            msg.Append("Smooth riding " + (on ? "on" : "off") + ": " + Utils.GetPrefabName(s_mount.gameObject) + " for " + (Time.time - s_statFrom).ToString("0") + " s at " + (s_speedSum / s_frames).ToString("0.0") + " m/s" + (!held && MountWatch.SteeredSince(s_statFrom) ? " (slow, though you steered it)" : "") + ", " + fps.ToString("0") + " frames/s (physics " + (1f / Time.fixedDeltaTime).ToString("0") + "/s): you were off your seat by " + (s_offSum / s_frames * 100f).ToString("0") + " cm on average, at most " + (s_offMax * 100f).ToString("0") + " cm, before each frame was drawn; the creature stood still in " + (100f * s_still / s_frames).ToString("0") + "% of the frames while moving");
            msg.Append(s_body != null ? " (drawn " + s_body.interpolation + ")" : "");
            if (s_eyeFrames > 0)
                msg.Append("; your view was kept from turning with the seat by " + (s_eyeSum / s_eyeFrames).ToString("0.00") + " degrees on average, at most " + s_eyeMax.ToString("0.00"));
            if (s_camFrames > 0)
                msg.Append("; the camera jumped back and forth by " + (s_jumpSum / s_camFrames).ToString("0.0") + " cm on average, at most " + s_jumpMax.ToString("0.0") + " cm (" + s_jumps + " frames over " + JumpCm.ToString("0") + " cm), and turned back and forth by " + (s_turnSum / s_camFrames).ToString("0.00") + " degrees on average, at most " + s_turnMax.ToString("0.00") + " (" + s_turns + " frames over " + TurnDeg.ToString("0.0") + " degrees; 0 is smooth, moving the mouse unevenly adds a little)");
            if (s_tipFrames > 0)
                msg.Append("; the creature was tipped nose up or down by " + (s_tipSum / s_tipFrames).ToString("0") + " degrees on average, at most " + s_tipMax.ToString("0"));
            if (Riding.SlowedNearGround > 0 || s_mount.IsFlying())
                msg.Append("; the dive slowed near the ground " + Riding.SlowedNearGround + (Riding.SlowedNearGround == 1 ? " time" : " times"));
            // Capped at 100% because CameraLevel counts its frames on its own and may count more
            // than this class does.
            if (CameraLevel.Frames > 0)
                msg.Append("; level camera on in " + Mathf.Min(100f, 100f * CameraLevel.Frames / s_frames).ToString("0") + "% of the frames, turning around a point " + (CameraLevel.ShiftSum / CameraLevel.Frames * 100f).ToString("0") + " cm on average, at most " + (CameraLevel.ShiftMax * 100f).ToString("0") + " cm, from your tipped head" + (CameraLevel.TiltFrames > 0 ? ", kept upright in " + Mathf.Min(100f, 100f * CameraLevel.TiltFrames / s_frames).ToString("0") + "%" : ""));
            msg.Append(end ? "; you got off." : ".");
            PackBeastsPlugin.Log.LogInfo(msg.ToString());
        }
        s_frames = s_still = 0;
        s_dtSum = s_speedSum = s_offMax = s_offSum = s_eyeSum = s_eyeMax = s_tipMax = s_tipSum = s_turnMax = s_turnSum = s_jumpMax = s_jumpSum = 0f;
        s_eyeFrames = s_tipFrames = s_turns = s_jumps = s_camFrames = 0;
        Riding.SlowedNearGround = 0;
        CameraLevel.ResetStats();
        s_statFrom = Time.time;
        // The first three reports come every 5 s, later ones every 20 s.
        s_nextReport = Time.time + (s_reports < 3 ? Window : Window * 4f);
    }

    private static Character s_mount;
    private static Rigidbody s_body;
    private static RigidbodyInterpolation s_was;
    private static bool s_changed, s_failed;
    /// <summary>
    /// −1 never equals a frame count, so the first call always runs.
    /// </summary>
    private static int s_frame = -1;
    private const float Window = 5f;

    private static float s_statFrom, s_offSum, s_offMax, s_speedSum, s_dtSum, s_eyeSum, s_eyeMax;
    private static int s_frames, s_still, s_eyeFrames;

    /// <summary>How far the camera can shift from one frame to the next, in cm, before it counts as a jump.</summary>
    private const float JumpCm = 3f;

    /// <summary>How much the camera's turn can change from one frame to the next, in degrees, before it counts as a shift.</summary>
    private const float TurnDeg = 0.5f;
    private static Vector3 s_cam1, s_cam2;
    private static Vector2 s_look1, s_look2;
    private static int s_camHave, s_camFrame;
    private static float s_jumpSum, s_jumpMax, s_turnSum, s_turnMax, s_tipSum, s_tipMax;
    private static int s_camFrames, s_jumps, s_turns, s_tipFrames;
    private static bool s_camFailed;
    private static Vector3 s_lastPos;
    private static bool s_haveLast;
    private static int s_reports;
    private static float s_nextReport;
}
