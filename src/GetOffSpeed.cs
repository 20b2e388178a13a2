/*
 * Stops the local player from keeping a mount's full speed when getting off, caps pushes and
 * carrying by sped-up flyers, and logs unusual speeds. While riding, Step calls Track on every
 * fixed step to record the mount's positions. Harmony's AttachStop prefix and postfix then call
 * GotOff, which trims the player's velocity and leaves a pending Off record; Step writes that
 * record to the log 0.2 s later. BumpTouch passes the player's collisions to Touched, and the next
 * Step's Bumped caps the strongest one. GroundMoves trims what a flyer underfoot adds, and Spikes
 * and Minute count fast moments, all through shared static state.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts;

// Getting off a creature you ride: you keep at most your own running speed
// plus a share (Speed kept from the mount) of how fast the mount really moved,
// never more than it moved and never upwards.
//
// A flying creature going faster than it can fly on its own (ridden, the one
// you just got off, or otherwise sped up) pushes you, when it bumps into you,
// at most at its own top flying speed; and if you stand on one, it carries you
// along at most at that speed too. Every other creature's bumps and the
// knockback of hits stay as they are.
//
// The log: each get-off, once, with what the mount really moved and what you
// kept (and, 0.2 s later, where you are); each capped flyer bump or step on a
// fast flyer (a few per session, then counted each minute); and speeds of
// yours over 20 m/s, with what was seen with them.
static class GetOffSpeed
{
    /// <summary>
    /// These stay null until Bind runs. While On is null it counts as on, but while Bumps is null
    /// Bumped and GroundMoves do nothing.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool>? On;
    internal static BepInEx.Configuration.ConfigEntry<float>? Share;
    internal static BepInEx.Configuration.ConfigEntry<bool>? Bumps;

    /// <summary>
    /// Each game field is looked up once by reflection. Ref gives null when the field isn't found,
    /// so every use checks for null and either falls back or skips that part.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, Rigidbody?> BodyRef = Ref<Character, Rigidbody?>("m_body");
    static readonly AccessTools.FieldRef<Player, bool> AttachedRef = Ref<Player, bool>("m_attached");
    static readonly AccessTools.FieldRef<Player, Transform?> SeatRef = Ref<Player, Transform?>("m_attachPoint");
    static readonly AccessTools.FieldRef<Character, Rigidbody?> GroundBodyRef = Ref<Character, Rigidbody?>("m_lastGroundBody");
    static readonly AccessTools.FieldRef<Character, float> GroundTimerRef = Ref<Character, float>("m_groundForceTimer");
    static readonly AccessTools.FieldRef<Character, Vector3> PushRef = Ref<Character, Vector3>("m_pushForce");
    /// <summary>
    /// Null when the game method can't be bound; GotOff then uses a factor of 1.
    /// </summary>
    static readonly Func<Character, float>? RunFactor = MakeRunFactor();

    // The mount the player is riding, tracked every fixed step: the last six
    // positions of its body and when they were taken, its body's own velocity,
    // whether it flies, and the seat.
    const int Samples = 6;
    /// <summary>
    /// A ring buffer: s_next is the slot written next and s_count is how many slots hold samples,
    /// up to Samples.
    /// </summary>
    static readonly Vector3[] s_pos = new Vector3[Samples];
    static readonly float[] s_time = new float[Samples];
    static int s_count, s_next;
    static Character? s_mount;
    static Rigidbody? s_mountBody;
    static string s_mountName = "mount";
    static Transform? s_seat;
    static bool s_mountFlying, s_haveBodyVel;
    static Vector3 s_bodyVel;
    /// <summary>
    /// Starting at -100 means LeavingSeat's "seen within 0.5 s" test fails until Track has run.
    /// </summary>
    static float s_rideSeen = -100f;

    /// <summary>
    /// One get-off waiting for its log line. Kept holds what was applied, or, when nothing was cut
    /// for a reason, what would have been kept.
    /// </summary>
    sealed class Off
    {
        public string Name = "";
        public bool Flying, Known, Measured, Cut, Frozen, On;
        public Vector3 Real, Before, Kept, From;
        public float OnFoot, Share, At;
    }

    /// <summary>
    /// Set by GotOff and cleared by WriteOff, so at most one get-off waits at a time.
    /// </summary>
    static Off? s_off;
    static Character? s_lastMount;
    /// <summary>
    /// The -100 start keeps the 1 s, 1.5 s and 2 s "just got off" windows shut before the first
    /// dismount.
    /// </summary>
    static float s_lastOffAt = -100f;
    static Vector3 s_lastKept;
    static int s_offLines;
    static int s_offsUnsaid;
    /// <summary>
    /// The log line caps are per session because no code resets these counters.
    /// </summary>
    const int MostOffLines = 100;
    const float LaterBy = 0.2f;

    // A counter of fixed steps, to match a touch to the step it came in.
    static int s_step;

    // The strongest flyer touch of the current step.
    static Character? s_touchWho;
    static string s_touchName = "";
    static Vector3 s_touchImpulse, s_touchFrom;
    static float s_touchSpeed, s_touchOwn, s_touchSeen = -100f;
    static bool s_touchRidden, s_touchJustLeft, s_touchSped;
    /// <summary>
    /// -1 matches no step, since s_step starts at 0 and only counts up.
    /// </summary>
    static int s_touchStep = -1;
    static int s_bumpLines, s_bumpCutsSinceOff;
    static int s_groundLines;
    const int MostBumpLines = 10, MostGroundLines = 5;

    // The flyer last named in the log, and the last hit that pushed the player.
    static Character? s_lastNamed;
    static float s_hitAt = -100f;
    static float s_hitPush;
    static string s_hitBy = "";

    // The player the touch watch was added to, and the speed spikes.
    static Player? s_touchOn;
    static bool s_inSpike;
    static int s_spikeLines;
    const int MostSpikeLines = 6;

    // Counted each minute.
    static float s_minuteFrom = -1f, s_minuteTop;
    static int s_minuteSpikes, s_minuteOff, s_minuteFlyer, s_minuteGround, s_minuteHit, s_minuteShip, s_minuteOther;
    static int s_minuteBumpCuts, s_minuteGroundCuts;
    static int s_minuteLines;
    const int MostMinuteLines = 60;

    /// <summary>
    /// Only the first failure from any catch site is logged. Later ones are still caught, but
    /// silently.
    /// </summary>
    static bool s_failed;

    static AccessTools.FieldRef<T, F>? Ref<T, F>(string name)
    {
        // A missing field makes FieldRefAccess throw; the exception becomes null here.
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch { return null; }
    }

    // The game's running speed factor, read through a delegate.
    static Func<Character, float>? MakeRunFactor()
    {
        try
        {
            // The delegate is bound to the method once, so each dismount avoids a reflection call.
            var m = AccessTools.Method(typeof(Character), "GetRunSpeedFactor");
            return m != null ? AccessTools.MethodDelegate<Func<Character, float>>(m) : null;
        }
        catch { return null; }
    }

    internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
    {
        // Each entry gets the same section name, so all three show together in the config file.
        On = cfg.Bind("6 - Riding", "No speed boost when you get off", true,
            "When you get off a creature you ride (the use key, crouch, jump with Jump and attack off, its death, any other way), you keep at most your own running speed plus a share of how fast it was really moving (Speed kept from the " +
            "mount), never more than it was moving, and you are never thrown upwards; going down you keep at most the same share of its dive. In the game you keep the " +
            "creature's whole speed, up and down too, until you land: off a lox that is a short hop, but off a flying mount going 16 to 25 m/s ahead you flew on at " +
            "that speed for tens of metres, and up into the air when it climbed. Off: as in the game and PackBeasts 1.7.0.");
        Share = cfg.Bind(new BepInEx.Configuration.ConfigDefinition("6 - Riding", "Speed kept from the mount"),
            25f, new BepInEx.Configuration.ConfigDescription(
            "With No speed boost when you get off: how much of a moving mount's speed you keep on top of your own running speed when you get off, in percent (0-100). " +
            "It never adds speed: a mount going no faster than about your running speed (a lox, walking or running) leaves you with its whole speed, as in the game. " +
            "At 25, with a running speed of 7 m/s: off a flying mount going 16.5 m/s you keep about 11 m/s, at 25 m/s about 13. 0: at most your running speed. " +
            "100: the mount's whole speed along the ground (never upwards).",
            new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
        Bumps = cfg.Bind("6 - Riding", "No speed boost from flyer bumps", true,
            "A flying creature going faster than it can fly on its own (one someone rides, with Fly speed, Climb speed, Dive speed or Mount speed, or the one you just " +
            "got off) pushes you, when it bumps into you, at most as fast as it flies in the game; and if you stand on one, it carries you along at most at that speed " +
            "too. Flyers at their own speed, every other creature's bumps and the knockback of hits stay as in the game. Off: as in PackBeasts 1.7.0.");

        // These handlers only log the change. The code reads the new values the next time it uses
        // them.
        On.SettingChanged += (_, _) => PackBeastsPlugin.Log.LogInfo("No speed boost when you get off switched " +
            (On.Value ? "on." : "off: you keep a mount's whole speed, as in the game."));
        Bumps.SettingChanged += (_, _) => PackBeastsPlugin.Log.LogInfo("No speed boost from flyer bumps switched " +
            (Bumps.Value ? "on." : "off: flyers push you as hard as they hit, as in the game."));
        Share.SettingChanged += (_, _) => PackBeastsPlugin.Log.LogInfo("Speed kept from the mount is now " + Share.Value.ToString("0") + "%.");
    }

    internal static void TellStart(bool patched)
    {
        // In this message, an entry that isn't bound yet counts as on.
        bool caps = On == null || On.Value, bump = Bumps == null || Bumps.Value;
        // Builds a list of the names whose lookup gave null, each with a leading space, so it can
        // go straight into the sentence below.
        string missing = (BodyRef == null ? " m_body" : "") + (AttachedRef == null ? " m_attached" : "") +
                         (SeatRef == null ? " m_attachPoint" : "") + (GroundBodyRef == null ? " m_lastGroundBody" : "") +
                         (GroundTimerRef == null ? " m_groundForceTimer" : "") + (PushRef == null ? " m_pushForce" : "") +
                         (RunFactor == null ? " GetRunSpeedFactor" : "");
        FileLog.Info(PackBeastsPlugin.Log, "Getting off: No speed boost when you get off " + (caps
            ? "on (you keep at most your running speed plus " + SharePercent().ToString("0") + "% of a mount's real speed, never upwards)"
            : "off (you keep a mount's whole speed, as in the game)") + "; No speed boost from flyer bumps " + (bump ? "on" : "off") +
            "; speeds of yours over " + GetOffRules.SpikeSpeed.ToString("0") + " m/s are named in the log" +
            (patched
                ? (missing.Length > 0 ? ". The game's" + missing + " wasn't found, so what needs it does nothing" : "")
                : ". It couldn't be set up, so getting off is as in the game") + ".");
    }

    /// <summary>
    /// Gives 25 until Bind runs, and the clamp keeps the share within 0 to 100 whatever value is
    /// stored.
    /// </summary>
    static float SharePercent() => Share == null ? 25f : Mathf.Clamp(Share.Value, 0f, 100f);

    // --- the mount ---

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    static void Step(Character __instance)
    {
        // Only the local player is handled, which also makes the cast to Player below valid.
        if (__instance != Player.m_localPlayer) return;
        try
        {
            var p = (Player)__instance;
            // The player's collisions are watched by a component on his own
            // object, added once.
            if (s_touchOn != p)
            {
                s_touchOn = p;
                if (p.GetComponent<BumpTouch>() == null) p.gameObject.AddComponent<BumpTouch>();
            }

            // When the field can't be read, the game's IsAttached is used instead.
            bool attached = AttachedRef != null ? AttachedRef(p) : p.IsAttached();
            if (attached && p.IsRiding()) Track(p);

            var body = BodyRef != null ? BodyRef(p) : null;
            // Bump capping and spike checks run only while the player is alive, has a body and
            // isn't seated.
            if (body != null && !attached && !p.IsDead())
            {
                var v = body.linearVelocity;
                float cut = 0f;
                Bumped(p, body, out cut);
                Spikes(p, v, cut);
            }
            // s_step is raised after Bumped. A touch that arrives after this Step therefore
            // carries the new number and is handled by the next Step.
            s_step++;
            // Once 0.2 s have passed, the pending get-off is written together with the player's
            // speed and place at that moment.
            if (s_off != null && Time.time - s_off.At >= LaterBy) WriteOff(p, s_off, later: true);
            Minute();
        }
        catch (Exception e) { Failed("watching your speed", e); }
    }

    static void Track(Player p)
    {
        // Only a saddle leads to a tracked mount; other seats leave the samples untouched.
        var sadle = p.GetDoodadController() as Sadle;
        var mount = sadle != null ? sadle.GetCharacter() : null;
        if (mount == null) return;
        // A new mount empties the buffer, so the samples never mix two creatures.
        if (mount != s_mount)
        {
            s_mount = mount;
            s_mountBody = BodyRef != null ? BodyRef(mount) : null;
            s_mountName = Utils.GetPrefabName(mount.gameObject);
            s_count = s_next = 0;
        }
        // The body's position, or the creature's own when it has no body.
        Rigidbody? body = s_mountBody;
        s_pos[s_next] = body != null ? body.position : mount.transform.position;
        s_time[s_next] = Time.fixedTime;
        // Example: after 7 steps on one mount, s_next is 1 and s_count stays at 6.
        if (++s_next == Samples) s_next = 0;
        if (s_count < Samples) s_count++;
        // The body's own velocity, for when no movement can be measured.
        s_haveBodyVel = body != null && !body.isKinematic;
        s_bodyVel = s_haveBodyVel ? body!.linearVelocity : Vector3.zero;
        s_mountFlying = mount.IsFlying();
        s_seat = SeatRef != null ? SeatRef(p) : null;
        // LeavingSeat reads this time to accept a seat it saw within the last half second.
        s_rideSeen = Time.time;
    }

    // How the mount really moved, from the oldest to the newest of the samples.
    static bool Measured(out Vector3 v)
    {
        v = Vector3.zero;
        if (s_count < 2) return false;
        // The newest sample is in the slot before s_next. The oldest is in slot 0 until the buffer
        // fills, then in slot s_next. Example: s_count 6, s_next 2 gives newest 1 and oldest 2;
        // s_count 3, s_next 3 gives newest 2 and oldest 0.
        int newest = (s_next + Samples - 1) % Samples, oldest = s_count < Samples ? 0 : s_next;
        return GetOffRules.Measured(s_pos[oldest], s_time[oldest], s_pos[newest], s_time[newest], out v);
    }

    // --- getting off ---

    // AttachStop is how the game leaves a seat; only a seat on a creature the
    // local player rides counts.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
    static void LeavingSeat(Player __instance, out bool __state)
    {
        __state = false;
        try
        {
            // As a prefix this runs before AttachStop, while the attached flag still shows the
            // seat. The result reaches the postfix through __state.
            if (__instance != Player.m_localPlayer || AttachedRef == null || !AttachedRef(__instance) ||
                __instance.IsDead()) return;
            // A saddle, or the seat last seen while riding.
            bool ours = Time.time - s_rideSeen < 0.5f && SeatRef != null && SeatRef(__instance) == s_seat;
            // The recent-seat test still lets a dismount count when the controller is no longer a
            // saddle.
            __state = __instance.GetDoodadController() is Sadle || ours;
        }
        catch (Exception e) { Failed("getting off", e); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
    static void LeftSeat(Player __instance, bool __state)
    {
        if (!__state) return;
        try
        {
            if (AttachedRef != null && AttachedRef(__instance)) return; // a quick reseat; no stop
            // This runs in the postfix, once the game has set the velocity you leave with, so that
            // velocity can be read and trimmed.
            GotOff(__instance);
        }
        catch (Exception e) { Failed("getting off", e); }
    }

    static void GotOff(Player p)
    {
        // Writing the older record first keeps it from being lost when s_off is replaced.
        if (s_off != null) WriteOff(p, s_off, later: false); // a second dismount inside a few ms
        var body = BodyRef != null ? BodyRef(p) : null;
        var before = body != null ? body.linearVelocity : Vector3.zero;

        bool measured;
        Vector3 real;
        measured = Measured(out real);
        bool known = measured || s_haveBodyVel;
        // GetOffRules.Real chooses between the measured movement and the body's own velocity,
        // depending on which of them is available.
        real = GetOffRules.Real(measured, real, s_haveBodyVel, s_bodyVel);

        // Uses the player's run speed scaled by the game's run factor, or by 1 when that factor
        // isn't available.
        float onFoot = GetOffRules.OnFoot(p.m_runSpeed, RunFactor != null ? RunFactor(p) : 1f);
        float share = SharePercent() / 100f;
        // When the mount's movement isn't known, the velocity stays exactly as the game left it.
        Vector3 kept = known ? GetOffRules.Keep(before, real, onFoot, share) : before;

        bool on = On == null || On.Value;
        bool frozen = body == null || body.isKinematic;
        // A cut needs the setting on, known movement, a body that physics moves, and a change of
        // more than 0.001 m/s (1e-6 is that change squared).
        bool cut = on && known && !frozen && (kept - before).sqrMagnitude > 1e-6f;
        if (cut) body!.linearVelocity = kept;

        s_off = new Off
        {
            Name = s_mountName, Flying = s_mountFlying, Known = known, Measured = measured, Cut = cut,
            Frozen = frozen, On = on, Real = real, Before = before, Kept = cut ? kept : before,
            From = p.transform.position, OnFoot = onFoot, Share = share, At = Time.time
        };
        if (!on || !known || frozen) s_off.Kept = kept; // what it would have been

        // These feed the "just left" checks in Touched, GroundMoves and Spikes.
        s_lastMount = s_mount;
        s_lastOffAt = Time.time;
        s_lastKept = cut ? kept : before;
        // Clearing the mount and the samples means the next ride starts fresh. Resetting
        // s_rideSeen stops LeavingSeat from matching this seat again.
        s_mount = null;
        s_mountBody = null;
        s_count = s_next = 0;
        s_rideSeen = -100f;
    }

    /// <summary>
    /// Called by Step once 0.2 s have passed, or by GotOff straight away when a second dismount
    /// comes first.
    /// </summary>
    static void WriteOff(Player p, Off o, bool later)
    {
        s_off = null; // one line a dismount, the later one instead of it
        // Past the cap the line is only counted, and Minute reports the count.
        if (s_offLines >= MostOffLines) { s_offsUnsaid++; return; }
        s_offLines++;
        var sb = new StringBuilder();
        sb.Append("Getting off the ").Append(o.Name).Append(o.Flying ? " (flying)" : "").Append(": ");
        sb.Append(o.Known
            ? "it really moved " + GetOffRules.Describe(o.Real) + (o.Measured ? "" : " (its body's speed; not measured)")
            : "how fast it moved isn't known (no step of it was seen)");
        sb.Append("; the game left you going ").Append(GetOffRules.Describe(o.Before));
        if (o.Cut)
            sb.Append("; kept ").Append(GetOffRules.Describe(o.Kept)).Append(" (your running speed ")
              .Append(o.OnFoot.ToString("0.0")).Append(" m/s + ").Append((o.Share * 100f).ToString("0"))
              .Append("% of its speed, never more than it moved, never upwards), cut ")
              .Append((o.Before - o.Kept).magnitude.ToString("0.0")).Append(" m/s");
        else if (!o.On)
            sb.Append(" and kept all of it (No speed boost when you get off is off; it would have kept ")
              .Append(GetOffRules.Describe(o.Kept)).Append(")");
        else if (o.Frozen)
            sb.Append(" and nothing was cut (your body is frozen or missing)");
        else if (!o.Known)
            sb.Append(" and nothing was cut");
        else
            sb.Append(", within what you keep (your running speed ").Append(o.OnFoot.ToString("0.0"))
              .Append(" m/s + ").Append((o.Share * 100f).ToString("0")).Append("% of its speed): nothing cut");
        var body = p != null && BodyRef != null ? BodyRef(p) : null;
        // Only the delayed call describes where the player is now.
        if (later && body != null)
            sb.Append("; ").Append((Time.time - o.At).ToString("0.00")).Append(" s later: ")
              .Append(GetOffRules.Describe(body.linearVelocity)).Append(", ").Append(Where(p!))
              .Append(", ").Append(Vector3.Distance(o.From, p!.transform.position).ToString("0.0")).Append(" m from where you got off")
              .Append(s_bumpCutsSinceOff > 0 ? ", " + s_bumpCutsSinceOff + " flyer bump(s) cut meanwhile" : "");
        else if (!later)
            sb.Append("; got off again before 0.2 s");
        // True only on the line that reaches the cap, so the notice appears once.
        if (s_offLines == MostOffLines)
            sb.Append(". That was the last of ").Append(MostOffLines).Append(" get-off lines this session; the rest are counted each minute");
        PackBeastsPlugin.Log.LogInfo(sb.Append('.').ToString());
        // Bump cuts are counted afresh from each written get-off.
        s_bumpCutsSinceOff = 0;
    }

    static string Where(Player p)
    {
        // Swimming is checked before being in water, so the more specific state wins.
        if (p.IsSwimming()) return "swimming";
        if (p.InWater()) return "in water";
        if (!p.IsOnGround()) return "in the air";
        return "on the ground";
    }

    // --- a flyer bumped into the player, and being carried by one ---

    // Keeps the strongest touch of a flyer in each fixed step.
    internal static void Touched(Collision c)
    {
        // Called from both collision events and possibly many times per physics step. Exceptions
        // here are dropped without a log line.
        try
        {
            var other = c.rigidbody;
            if (other == null) return;
            var who = other.GetComponent<Character>();
            // Only non-player creatures that fly count; every other touch leaves the stored one
            // alone.
            if (who == null || who is Player || !Flyer(who)) return;
            var impulse = c.impulse;
            // Within one step, a touch replaces the stored one only when its impulse is stronger.
            if (s_touchStep == s_step && impulse.sqrMagnitude <= s_touchImpulse.sqrMagnitude) return;
            s_touchStep = s_step;
            s_touchWho = who;
            s_touchImpulse = impulse;
            // Where its mass centre is, to tell which way the push points.
            s_touchFrom = other.worldCenterOfMass;
            // A kinematic flyer is counted as not moving.
            s_touchSpeed = other.isKinematic ? 0f : other.linearVelocity.magnitude;
            s_touchOwn = OwnSpeed(who);
            s_touchRidden = who.HaveRider();
            s_touchJustLeft = who == s_lastMount && Time.time - s_lastOffAt < 1.5f;
            // A flyer is treated as sped up when it is ridden, was just left, or
            // GetOffRules.SpedUp judges its speed above its own.
            s_touchSped = s_touchRidden || s_touchJustLeft || GetOffRules.SpedUp(s_touchSpeed, s_touchOwn);
            s_touchSeen = Time.time;
        }
        catch { }
    }

    static bool Flyer(Character c)
    {
        // Besides a creature flying right now, one whose AI is set to fly at random also counts.
        if (c.IsFlying()) return true;
        var ai = c.GetBaseAI();
        return ai != null && ai.m_randomFly;
    }

    // The creature's own top flying speed, or its running speed if it has none.
    static float OwnSpeed(Character c)
    {
        // Example: fly speeds of 12 and 5 give 12. With both at 0 the run speed is used, never
        // below 0.
        float fly = Mathf.Max(c.m_flyFastSpeed, c.m_flySlowSpeed);
        return fly > 0.01f ? fly : Mathf.Max(0f, c.m_runSpeed);
    }

    // A bump from a sped-up flyer is cut so that, along the push, you go at
    // most at the flyer's own top speed.
    static void Bumped(Player p, Rigidbody body, out float cut)
    {
        cut = 0f;
        // Only a touch recorded since the last Step is handled.
        if (s_touchStep != s_step) return;
        // The prefab name is looked up only when the toucher changes, and that happens even when
        // nothing gets cut, so Spikes can still name it.
        if (s_touchName.Length == 0 || s_touchWho != s_lastNamed)
        {
            s_lastNamed = s_touchWho;
            s_touchName = s_touchWho != null ? Utils.GetPrefabName(s_touchWho.gameObject) : "?";
        }
        if (!s_touchSped || Bumps == null || !Bumps.Value || body.isKinematic) return;
        // The floor on the mass guards against dividing by a zero mass.
        float mass = Mathf.Max(0.1f, body.mass);
        // The push, pointing away from the flyer.
        var away = body.worldCenterOfMass - s_touchFrom;
        var along = s_touchImpulse;
        // The impulse's sign depends on which body the collision reports, so it is flipped to
        // point away from the flyer.
        if (Vector3.Dot(along, away) < 0f) along = -along;
        // This is the change in speed the bump gave. Example: an impulse of 40 on a mass of 10
        // gives 4 m/s.
        float push = along.magnitude / mass;
        // Below this, there is no bump to speak of.
        if (push < 0.5f) return;
        // This is safe because a push of at least 0.5 means the length isn't zero.
        along /= along.magnitude;
        var before = body.linearVelocity;
        var after = GetOffRules.CapBump(before, along, push, s_touchOwn, out cut);
        // A cut under 0.05 m/s is dropped and reported to Spikes as 0.
        if (cut < 0.05f) { cut = 0f; return; }
        body.linearVelocity = after;
        s_bumpCutsSinceOff++;
        s_minuteBumpCuts++;
        if (s_bumpLines < MostBumpLines)
        {
            s_bumpLines++;
            PackBeastsPlugin.Log.LogInfo("Flyer bump: the " + s_touchName + " (going " + s_touchSpeed.ToString("0.0") +
                " m/s, its own top flying speed " + s_touchOwn.ToString("0.0") +
                (s_touchRidden ? ", ridden" : "") + (s_touchJustLeft ? ", the one you just got off" : "") + ") bumped you " +
                push.ToString("0.0") + " m/s harder: you went " + GetOffRules.Describe(before) + ", kept " +
                GetOffRules.Describe(after) + " (along the bump at most its own speed or what you had), cut " +
                cut.ToString("0.0") + " m/s, " + Where(p) + (s_bumpLines == MostBumpLines ? ". That was the last of these lines this session; the rest are counted each minute" : "") + ".");
        }
    }

    // A sped-up flyer under the player's feet carries him along at most at
    // its own top flying speed.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyGroundForce))]
    static void GroundMoves(Character __instance, ref Vector3 vel)
    {
        // vel is the game's own velocity passed by ref, so lowering it here changes what the
        // caller goes on with.
        if (__instance != Player.m_localPlayer || Bumps == null || !Bumps.Value ||
            GroundBodyRef == null || GroundTimerRef == null) return;
        try
        {
            var ground = GroundBodyRef(__instance);
            if (ground == null || !__instance.IsOnGround() || GroundTimerRef(__instance) > 0f) return;
            var who = ground.GetComponent<Character>();
            if (who == null || who is Player || !Flyer(who)) return;
            float own = OwnSpeed(who);
            float along = ground.isKinematic ? 0f : ground.linearVelocity.magnitude;
            bool ridden = who.HaveRider();
            bool justLeft = who == s_lastMount && Time.time - s_lastOffAt < 1.5f;
            // A flyer at or below its own speed, not ridden and not just left, carries the player
            // as in the game.
            if (!ridden && !justLeft && !GetOffRules.SpedUp(along, own)) return;
            // This is the body's velocity at the player's spot, which includes its turning.
            // Zeroing y leaves the vertical carry alone.
            var coupled = ground.GetPointVelocity(__instance.transform.position);
            coupled.y = 0f;
            // GetOffRules.GroundExcess gives the part of the carry above the flyer's own speed,
            // and only that part is taken off.
            var excess = GetOffRules.GroundExcess(coupled, own);
            // Changes under 0.01 m/s (1e-4 squared) are left alone.
            if (excess.sqrMagnitude < 1e-4f) return;
            vel -= excess;
            s_minuteGroundCuts++;
            if (s_groundLines < MostGroundLines)
            {
                s_groundLines++;
                PackBeastsPlugin.Log.LogInfo("Flyer under you: you stand on a " + Utils.GetPrefabName(who.gameObject) +
                    (ridden ? " someone rides" : justLeft ? " you just got off" : "") + ", going " +
                    coupled.magnitude.ToString("0.0") + " m/s along the ground (its own top flying speed " +
                    own.ToString("0.0") + "): the game moves you with it; at most at " + own.ToString("0.0") + " m/s now" +
                    (s_groundLines == MostGroundLines ? ". That was the last of these lines this session; the rest are counted each minute" : "") + ".");
            }
        }
        catch (Exception e) { Failed("standing on a flyer", e); }
    }

    // Remembers the last hit that pushed the player, for the log.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(HitData) })]
    static void Hit(Character __instance, HitData hit)
    {
        if (__instance != Player.m_localPlayer || hit == null) return;
        try
        {
            // Only the time, force and attacker's name are kept. Spikes uses them within 0.5 s.
            var attacker = hit.GetAttacker();
            s_hitAt = Time.time;
            s_hitPush = hit.m_pushForce;
            s_hitBy = attacker != null ? Utils.GetPrefabName(attacker.gameObject) + (Flyer(attacker) ? " (flying)" : "") : "something";
        }
        catch { }
    }

    // --- speeds over the line ---

    static void Spikes(Player p, Vector3 v, float cutNow)
    {
        // One spike is counted once. GetOffRules.Spike opens it, and it closes only below 15 m/s.
        // Example: 22, 18, 14 m/s count as one spike.
        float m = v.magnitude;
        if (s_inSpike)
        {
            if (m < 15f) s_inSpike = false;
            return;
        }
        bool justLeft = Time.time - s_lastOffAt < 1f;
        // Teleporting and debug flying never count as spikes.
        if (p.IsTeleporting() || p.IsDebugFlying() || !GetOffRules.Spike(v, justLeft)) return;
        s_inSpike = true;

        float dismount = Time.time - s_lastOffAt;
        // The windows that tie a spike to a cause: 2 s after getting off, 0.25 s after a flyer's
        // touch, and 0.5 s after a hit or while the game's push force is still left.
        bool offReady = dismount < 2f;
        bool flyerTouch = Time.time - s_touchSeen < 0.25f;
        var ground = GroundBodyRef != null ? GroundBodyRef(p) : null;
        var standing = ground != null && p.IsOnGround() ? ground.GetComponent<Character>() : null;
        var pushed = PushRef != null ? PushRef(p) : default;
        bool hitSeen = Time.time - s_hitAt < 0.5f || pushed.sqrMagnitude > 0f;
        bool ship = p.GetStandingOnShip() != null;

        // The first spike opens a minute when none is open.
        if (s_minuteFrom < 0f) s_minuteFrom = Time.time;
        s_minuteSpikes++;
        if (m > s_minuteTop) s_minuteTop = m;
        if (offReady) s_minuteOff++;
        if (flyerTouch) s_minuteFlyer++;
        if (standing != null) s_minuteGround++;
        if (hitSeen) s_minuteHit++;
        if (ship) s_minuteShip++;
        // Counted as "other" only when none of the five causes was seen; one spike can count
        // toward several causes.
        if (!offReady && !flyerTouch && standing == null && !hitSeen && !ship) s_minuteOther++;

        // Spikes are still counted above after this cap stops the lines.
        if (s_spikeLines >= MostSpikeLines) return;
        s_spikeLines++;
        var sb = new StringBuilder("Speed spike: you went ").Append(GetOffRules.Describe(v)).Append(", ").Append(Where(p))
            .Append(", at ").Append(p.transform.position.ToString("F0")).Append("; seen with it: ");
        // n counts the causes already written, so only later ones get a separator.
        int n = 0;
        if (offReady)
        {
            n++;
            sb.Append("you got off the ").Append(s_lastMount != null ? Utils.GetPrefabName(s_lastMount.gameObject) : "mount")
              .Append(" ").Append(dismount.ToString("0.00")).Append(" s before, keeping ").Append(GetOffRules.Describe(s_lastKept));
        }
        if (flyerTouch)
        {
            sb.Append(n++ > 0 ? "; " : "").Append("a flying ").Append(s_touchName).Append(" touched you (going ")
              .Append(s_touchSpeed.ToString("0.0")).Append(" m/s, its own top flying speed ").Append(s_touchOwn.ToString("0.0"))
              .Append(s_touchRidden ? ", ridden" : "").Append(s_touchJustLeft ? ", the one you just got off" : "")
              .Append(cutNow > 0 ? "; " + cutNow.ToString("0.0") + " m/s of its push cut" : s_touchSped ? "" : "; at its own speed, left as in the game").Append(")");
        }
        if (standing != null)
        {
            sb.Append(n++ > 0 ? "; " : "").Append("you stood on a ").Append(Utils.GetPrefabName(standing.gameObject))
              .Append(" going ").Append((ground!.isKinematic ? 0f : ground.linearVelocity.magnitude).ToString("0.0")).Append(" m/s");
        }
        if (hitSeen)
        {
            sb.Append(n++ > 0 ? "; " : "").Append("a hit from ")
              .Append(Time.time - s_hitAt < 0.5f ? s_hitBy + " (push force " + s_hitPush.ToString("0") + ")" : "something")
              .Append(" pushed you (the game's knockback: 20 m/s along the push while it lasts, " + pushed.magnitude.ToString("0.0") + " left)");
        }
        if (ship) sb.Append(n++ > 0 ? "; " : "").Append("you stood on a ship");
        if (n == 0) sb.Append("nothing PackBeasts knows of (another mod, or the game's own)");
        if (s_spikeLines == MostSpikeLines) sb.Append(". That was the last of these lines this session; from now on they are counted each minute");
        PackBeastsPlugin.Log.LogInfo(sb.Append('.').ToString());
    }

    // One line a minute, only when something happened, even a capped flyer
    // bump no spike saw.
    static void Minute()
    {
        // Minute runs on every Step. It waits for something to count before timing a minute.
        if (s_minuteFrom < 0f)
        {
            // Cuts or unwritten get-offs with no spike open a minute too.
            if (s_minuteBumpCuts > 0 || s_minuteGroundCuts > 0 || s_offsUnsaid > 0) s_minuteFrom = Time.time;
            return;
        }
        // Example: a minute opened at 100 s is written at the first Step at or after 160 s.
        if (Time.time - s_minuteFrom < 60f) return;
        if ((s_minuteSpikes > 0 || s_minuteBumpCuts > 0 || s_minuteGroundCuts > 0 || s_offsUnsaid > 0) && s_minuteLines < MostMinuteLines)
        {
            s_minuteLines++;
            PackBeastsPlugin.Log.LogInfo("Speeds, the last minute: " + s_minuteSpikes + " time(s) over " +
                GetOffRules.SpikeSpeed.ToString("0") + " m/s" + (s_minuteSpikes > 0
                    ? " (fastest " + s_minuteTop.ToString("0.0") + " m/s; with getting off " + s_minuteOff + ", a flyer's touch " + s_minuteFlyer +
                      ", standing on a creature " + s_minuteGround + ", a hit " + s_minuteHit + ", a ship " + s_minuteShip +
                      ", nothing known " + s_minuteOther + ")"
                    : "") + "; flyer bumps cut " + s_minuteBumpCuts + "; steps carried by a fast flyer under you cut " + s_minuteGroundCuts +
                (s_offsUnsaid > 0 ? "; get-offs not written " + s_offsUnsaid : "") +
                (s_minuteLines == MostMinuteLines ? ". That was the last of these lines this session" : "") + ".");
        }
        // The counters reset even when the line cap stops the line, so each minute starts from
        // zero.
        s_minuteFrom = -1f;
        s_minuteTop = 0f;
        s_minuteOff = s_minuteFlyer = s_minuteGround = s_minuteHit = s_minuteShip = s_minuteOther = 0;
        s_minuteBumpCuts = s_minuteGroundCuts = s_minuteSpikes = 0;
        s_offsUnsaid = 0;
    }

    static void Failed(string what, Exception e)
    {
        // Every catch site shares this flag, so only one warning is written per session.
        if (s_failed) return;
        s_failed = true;
        PackBeastsPlugin.Log.LogWarning("Getting off: " + what + " failed (reported once): " + e.Message);
    }
}

// Hands the player's collisions to GetOffSpeed.
sealed class BumpTouch : MonoBehaviour
{
    /// <summary>
    /// Both entering and staying are passed on, so a flyer pressing on the player keeps being seen
    /// on every physics step.
    /// </summary>
    void OnCollisionEnter(Collision c) => GetOffSpeed.Touched(c);
    void OnCollisionStay(Collision c) => GetOffSpeed.Touched(c);
}
