/*
 * Watches Unity's log for the warning about setting the speed of a kinematic body, and when a
 * burst of them starts, writes a report on nearby frozen bodies and briefly patches a few
 * speed-setting methods to catch which bodies they touch. OnLog only sets flags and counters. Tick
 * does the rest: it counts and reports the burst, starts the probe, ends the probe when its time
 * is up, and closes the burst after a quiet spell. The patch prefixes fill the shared s_caught
 * table through HitFor, and EndProbe logs that table and clears it. Stop takes off both the log
 * hook and any live patch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Names the bodies in the "velocity of a kinematic body is not supported" warnings.
    ///
    /// Unity writes that warning when something sets the speed of a body that something else
    /// has frozen; it doesn't say which body, whose code did the setting, or where. When a burst
    /// of these warnings comes, this writes in the log the frozen bodies near you: what each body
    /// is, how far away it is, whose game runs it, what PackBeasts is doing with it (ridden,
    /// riding handle, on a lead...), and the other mods' parts on it. And for two seconds it
    /// patches the game's code that sets a body's speed, to say what set this one.
    ///
    /// It writes only when one of these warnings comes, at most three bursts a session.
    /// </summary>
    internal static class KinematicWatch
    {
        /// <summary>
        /// The player's setting. It is null until Bind runs, which is why Hook checks it for null.
        /// </summary>
        internal static ConfigEntry<bool> On = null!;

        /// <summary>
        /// Matched as an ordinal substring, so the longer text Unity writes around it still
        /// matches.
        /// </summary>
        private const string Phrase = "velocity of a kinematic body is not supported";

        /// <summary>It reports at most this many bursts of the warnings a session.</summary>
        private const int MostBursts = 3;

        /// <summary>A burst ends this long after the last warning in it.</summary>
        private const float QuietEnds = 10f;

        /// <summary>Bodies outside this many metres aren't named.</summary>
        private const float Near = 100f;

        /// <summary>Most bodies listed in one report.</summary>
        private const int MostListed = 12;

        /// <summary>How long the patch watches for the body's speed being set, to find out what sets it. It is off again by then.</summary>
        private const float ProbeFor = 2f;

        /// <summary>Most bodies caught in one whole run of the patch. Bounded, and several methods set some bodies every frame.</summary>
        private const int MostCaught = 16;

        /// <summary>Most of them logged, every burst.</summary>
        private const int MostCaughtLines = 6;

        /// <summary>
        /// True while OnLog is subscribed to Application.logMessageReceived. It keeps Hook from
        /// subscribing twice and Stop from unsubscribing when nothing is there.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// True from a burst's first warning until more than QuietEnds seconds pass with none.
        /// </summary>
        private static bool s_inBurst;
        /// <summary>
        /// Set by OnLog when a burst that should be reported begins. Tick clears it as it reports,
        /// so each burst gets one report.
        /// </summary>
        private static bool s_reportDue;
        /// <summary>
        /// Whether the current burst was under the limit when it began. It decides whether the
        /// burst's end is logged.
        /// </summary>
        private static bool s_reported;
        /// <summary>
        /// Keeps the failure warning in Tick to once a session.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// Reported bursts so far. It is counted in Tick, not in OnLog, and never reset, so once it
        /// reaches MostBursts, Hook won't subscribe again.
        /// </summary>
        private static int s_bursts;

        private static int s_count;
        private static int s_probeCount;
        /// <summary>
        /// Real time of the burst's first and latest warnings. realtimeSinceStartup ignores the
        /// game's time scale.
        /// </summary>
        private static float s_from;
        private static float s_last;
        /// <summary>
        /// -1 whenever no probe is running.
        /// </summary>
        private static float s_probeUntil = -1f;
        /// <summary>
        /// The patched methods, joined, for the message EndProbe writes when nothing was caught.
        /// </summary>
        private static string s_watched = "";

        /// <summary>
        /// Non-null exactly while the probe runs, and most checks use it as the "probe on" flag.
        /// Its Harmony id lets UnpatchSelf remove only these patches.
        /// </summary>
        private static Harmony? s_probe;
        /// <summary>
        /// Keyed by Rigidbody instance ID. HitFor keeps it to MostCaught entries.
        /// </summary>
        private static readonly Dictionary<int, Hit> s_caught = new();

        /// <summary>
        /// Accessors for private game fields, built once. Each is null if its field can't be found,
        /// because Ref swallows the error, and every use checks for null before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> CharBody = Ref<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Floating, Rigidbody> FloatBody = Ref<Floating, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Floating, ZNetView> FloatView = Ref<Floating, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Ship, Rigidbody> ShipBody = Ref<Ship, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView = Ref<Ship, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ZSyncTransform, Rigidbody> SyncBody = Ref<ZSyncTransform, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<ZSyncTransform, ZNetView> SyncView = Ref<ZSyncTransform, ZNetView>("m_nview");
        /// <summary>
        /// Read as whether the object was made kinematic from the start. Describe uses it to tell
        /// that apart from being frozen later, and SyncSet uses it to skip such objects.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> SyncKinematic = Ref<ZSyncTransform, bool>("m_isKinematicBody");

        // -- the on/off

        internal static void Bind(ConfigFile cfg)
        {
            // Defaults to on, in the "1 - General" section.
            On = cfg.Bind("1 - General", "Name frozen bodies in the log", true,
                "When Unity fills the log with \"Setting linear velocity of a kinematic body is not supported\" " +
                "(code setting the speed of a body that something has frozen; Unity never says which body or whose " +
                "code), PackBeasts writes in the log which frozen bodies are near you: what each one is, how far " +
                "away, whose game runs it, what PackBeasts is doing with it (ridden, riding handle, on a leash, " +
                "tied, hanging, dragged, tied to a rope) and other mods' parts on it; and for two seconds it " +
                "watches the game's code that sets such speeds, to name the code and the body. Once for each burst " +
                "of these warnings, three bursts a session at most, and only in the log. Until such a warning " +
                "comes it does nothing but look at the game's log messages as they come. Off: nothing is " +
                "watched or written. Each player's own setting.");

            // Turning the setting on subscribes again, unless the burst limit is used up. Turning
            // it off also removes any live patch without logging what it caught.
            On.SettingChanged += (_, _) =>
            {
                if (On.Value) Hook();
                else Stop();
            };
            // Subscribes at once if the setting is already on.
            Hook();
        }

        private static void Hook()
        {
            // Does nothing if already subscribed, if the setting is missing or off, or if three
            // bursts were reported. After the third report, switching the setting off and on
            // doesn't restart the watching.
            if (s_hooked || On == null || !On.Value || s_bursts >= MostBursts) return;
            Application.logMessageReceived += OnLog;
            s_hooked = true;
        }

        internal static void Stop()
        {
            // Clearing both burst flags drops a half-finished burst, so it is neither reported nor
            // closed later. s_bursts is kept.
            if (s_hooked) Application.logMessageReceived -= OnLog;
            s_hooked = false;
            s_inBurst = s_reportDue = false;
            EndProbe(false);
        }

        private static void OnLog(string text, string stack, LogType type)
        {
            // Runs for every log message while hooked. Anything but a warning containing Phrase
            // returns at once.
            if (type != LogType.Warning || text == null || text.IndexOf(Phrase, StringComparison.Ordinal) < 0) return;

            float now = Time.realtimeSinceStartup;
            if (!s_inBurst)
            {
                s_inBurst = true;
                s_from = now;
                s_count = 0;
                // A burst that starts with the limit already used is still tracked, so the quiet
                // spell ends it, but it isn't reported.
                s_reported = s_bursts < MostBursts;
                if (s_reported) s_reportDue = true;
            }

            s_count++;
            // Counts the warnings that arrive while the patch is on, for EndProbe's message.
            if (s_probe != null) s_probeCount++;
            s_last = now;
        }

        // -- when a burst is under way, and once more (ended and counted) when it goes quiet

        internal static void Tick()
        {
            // Nothing to do when there is no burst and no probe.
            if (!s_inBurst && s_probe == null) return;
            try
            {
                float now = Time.realtimeSinceStartup;
                // The report and the probe start on the first Tick after a burst begins. s_bursts
                // is raised before Report so the header shows this burst's number.
                if (s_reportDue)
                {
                    s_reportDue = false;
                    s_bursts++;
                    Report();
                    StartProbe(now);
                }
                // StartProbe has just set s_probeUntil to now plus ProbeFor, so a probe never ends
                // in the Tick that started it.
                if (s_probe != null && now >= s_probeUntil) EndProbe(true);

                // The burst closes once more than QuietEnds seconds pass since its last warning.
                if (s_inBurst && now - s_last > QuietEnds)
                {
                    s_inBurst = false;
                    // The floor of 0.01 s keeps a burst whose warnings all came at one instant
                    // from dividing by zero. For example, 50 warnings over 0.005 s give a span of
                    // 0.01, logged as "50 warnings in 0 s (5000 a second...)".
                    float span = Mathf.Max(0.01f, s_last - s_from);
                    if (s_reported)
                        PackBeastsPlugin.Log.LogInfo(
                            $"Physics warnings: burst {s_bursts} ended: {s_count} warnings in {span:0} s " +
                            $"({s_count / span:0} a second; the physics step runs {StepsPerSecond()} times a second){(s_bursts >= MostBursts ? "; that was the last report this session, so the log isn't watched any more." : ".")}");
                    // Once the limit is used and no probe is on, it stops listening to the log
                    // altogether.
                    if (s_bursts >= MostBursts && s_probe == null) Stop();
                }
            }
            catch (Exception ex)
            {
                // Any error here turns the whole feature off through Stop. The warning is written
                // only the first time.
                if (!s_failed)
                {
                    s_failed = true;
                    PackBeastsPlugin.Log.LogWarning($"Naming frozen bodies failed (reported once; it is off now): {ex.Message}");
                }
                Stop();
            }
        }

        /// <summary>
        /// For example, a fixedDeltaTime of 0.02 gives "50". It writes "?" when the value is zero
        /// or less.
        /// </summary>
        private static string StepsPerSecond() =>
            Time.fixedDeltaTime > 0f ? (1f / Time.fixedDeltaTime).ToString("0") : "?";

        // -- naming them

        private static void Report()
        {
            // Distances are measured from the local player, else from the camera, else from the
            // world origin.
            Player? me = Player.m_localPlayer;
            Vector3 at = me != null ? me.transform.position
                : (GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero);

            // Unsorted search of active objects' bodies; the count goes in the header as the
            // total.
            Rigidbody[] all = UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None) ?? Array.Empty<Rigidbody>();
            List<Found> frozen = new();
            int allFrozen = 0;
            int far = 0;
            int other = 0;
            // Each kinematic body falls in one of three groups: "other" (no Character and no
            // ZNetView above it), "far" (beyond Near), or listed.
            foreach (Rigidbody rb in all)
            {
                // allFrozen counts every frozen body; it isn't reported.
                if (rb == null || !rb.isKinematic) continue;
                allFrozen++;
                Character? c = rb.GetComponent<Character>();
                // A character's ZNetView is read from its own object. Other bodies search up their
                // parent chain for one.
                ZNetView? view = c != null ? c.GetComponent<ZNetView>() : rb.GetComponentInParent<ZNetView>();
                if (c == null && view == null) { other++; continue; }
                float d = Vector3.Distance(rb.transform.position, at);
                if (d > Near) { far++; continue; }
                frozen.Add(new Found { Body = rb, Character = c, View = view, Distance = d });
            }
            // Nearest first, so the cut at MostListed keeps the nearest bodies.
            frozen.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            PackBeastsPlugin.Log.LogInfo(
                $"Physics warnings (burst {s_bursts} of at most {MostBursts}): Unity says some code set the speed of a frozen (kinematic) body, " +
                $"which it can't do, and doesn't say whose. Frozen bodies on creatures or networked things within {Near:0} m of " +
                $"{(me != null ? "you" : "the camera")}: {frozen.Count}{(far > 0 ? $" ({far} further away)" : "")}; " +
                $"frozen bodies of other things (effects, ragdoll copies, previews; not listed): {other}; " +
                $"{all.Length} bodies in all; the physics step runs {StepsPerSecond()} times a second" +
                (frozen.Count == 0
                    ? ". None near you, so it's further away or something the game doesn't send to other players."
                    : frozen.Count > MostListed ? $"; the nearest {MostListed}:" : ":"));

            // Each line has its own try, so one body that can't be described doesn't stop the
            // rest.
            for (int i = 0; i < frozen.Count && i < MostListed; i++)
            {
                try
                {
                    PackBeastsPlugin.Log.LogInfo($"Physics warnings: {Describe(frozen[i].Body, frozen[i].Character, frozen[i].View, frozen[i].Distance)}.");
                }
                catch (Exception ex) { PackBeastsPlugin.Log.LogDebug($"Describing a frozen body failed: {ex.Message}"); }
            }
        }

        private static string Describe(Rigidbody rb, Character? c, ZNetView? view, float distance)
        {
            // The name comes from the networked object if there is one, else from the character,
            // else from the body's own object.
            GameObject owner = view != null ? view.gameObject : (c != null ? c.gameObject : rb.gameObject);
            StringBuilder s = new();
            s.Append(Utils.GetPrefabName(owner));
            // Notes when the body sits on a child part of that object.
            if (rb.gameObject != owner) s.Append($" (its part {rb.name})");
            Vector3 pos = rb.transform.position;
            s.Append($", {distance:0} m away at {pos.x:0}, {pos.y:0}, {pos.z:0}");
            // Flags bodies more than 0.5 m below the ground height at their spot. For example,
            // with the surface at 32.4 and the body at 30.0, it writes "2.4 m under".
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float surface) && surface - pos.y > 0.5f)
                s.Append($" ({surface - pos.y:0.0} m under the land's surface: in a cave or dug space)");

            s.Append($"; {Whose(view)}");
            s.Append($"; {What(rb, c)}");

            ZSyncTransform? sync = owner.GetComponent<ZSyncTransform>();
            // Only the owner object's ZSyncTransform is read. If the field couldn't be reached,
            // SyncMadeKinematic gives null and nothing is written.
            if (sync != null && SyncMadeKinematic(sync) is bool made)
                s.Append(made ? "; it was made frozen (its prefab is)" : "; it wasn't frozen when it was made, so something froze it since");

            s.Append($"; its body {(rb.IsSleeping() ? "asleep" : "awake")}"
                + (rb.constraints != RigidbodyConstraints.None ? $", held by {rb.constraints}" : "")
                + (rb.detectCollisions ? "" : ", no collisions"));

            s.Append($"; PackBeasts: {PackBeastsState(rb, c)}");

            string others = OtherParts(owner, rb.gameObject);
            if (others.Length > 0) s.Append($"; other mods' parts on it: {others}");

            return s.ToString();
        }

        private static string Whose(ZNetView? view)
        {
            // An owner id of 0 means no game runs the object. Otherwise it checks whether this
            // game is the owner, then looks for a player whose own owner id matches, and falls
            // back to the raw id.
            if (view == null) return "not networked";
            if (!view.IsValid()) return "no longer networked";
            long owner = view.GetZDO().GetOwner();
            if (owner == 0) return "no game runs it";
            if (view.IsOwner()) return "your game runs it";

            foreach (Player? p in Player.GetAllPlayers())
                if (p != null && p.GetOwner() == owner) return $"{p.GetPlayerName()}'s game runs it";

            return $"another player's game runs it ({owner})";
        }

        /// <summary>What the body is, in plain words, for looking up where it's defined.</summary>
        private static string What(Rigidbody rb, Character? c)
        {
            if (c != null)
            {
                // The first entry is always who or what the character is. Swimming is listed
                // instead of "in water", and flying instead of "on the ground".
                List<string> says = new() { c.IsPlayer() ? (c == Player.m_localPlayer ? "you" : "a player")
                    : $"{(c.IsTamed() ? "tamed" : "wild")} creature, level {c.GetLevel()}" };
                if (c.IsDead()) says.Add("dead");
                if (c.IsSwimming()) says.Add("swimming"); else if (c.InWater()) says.Add("in water");
                if (c.IsFlying()) says.Add("flying"); else if (c.IsOnGround()) says.Add("on the ground");
                if (c.IsAttached()) says.Add("attached (riding or sitting)");
                BaseAI? ai = c.GetBaseAI();
                if (ai != null && ai.IsSleeping()) says.Add("asleep" + (c.m_disableWhileSleeping ? " (the game freezes it while it sleeps)" : ""));
                if (ai != null && !ai.enabled) says.Add("its AI switched off");
                return string.Join(", ", says);
            }
            // Checked in this order up the parent chain, and the first kind found wins.
            string what = rb.GetComponentInParent<ItemDrop>() != null ? "an item"
                : rb.GetComponentInParent<Ship>() != null ? "a ship"
                : rb.GetComponentInParent<Vagon>() != null ? "a cart"
                : rb.GetComponentInParent<TreeLog>() != null ? "a log"
                : rb.GetComponentInParent<Piece>() != null ? "a building piece" : "a networked thing";

            Floating? floating = rb.GetComponentInParent<Floating>();
            if (floating != null && floating.HaveLiquidLevel()) what += ", in water";

            // If the networked object (or, lacking one, the body) has a Character above it in its
            // parents, that character is named as holding it, along with any other mods' parts on
            // it.
            ZNetView view = rb.GetComponentInParent<ZNetView>();
            Transform parent = view != null ? view.transform.parent : rb.transform.parent;
            Character? keeper = parent != null ? parent.GetComponentInParent<Character>() : null;
            if (keeper != null)
            {
                // Passing the same object twice lists its parts once.
                string keeperParts = OtherParts(keeper.gameObject, keeper.gameObject);
                what += $", held by {(keeper.IsPlayer() ? "a player" : $"a {Utils.GetPrefabName(keeper.gameObject)}")}" +
                    (keeperParts.Length > 0 ? $" ({keeperParts})" : "");
            }
            return what;
        }

        // -- what PackBeasts is doing with this body

        private static string PackBeastsState(Rigidbody rb, Character? c)
        {
            List<string> state = new();
            if (c != null)
            {
                // The saddle counts as ridden when it has a valid user. Without a rider, a riding
                // handle is only mentioned while it is active in the hierarchy.
                Tameable? tame = c.GetComponent<Tameable>();
                if (tame != null && tame.m_saddle != null)
                {
                    bool handle = RidingHandles.IsHandle(tame.m_saddle);
                    if (tame.m_saddle.HaveValidUser()) state.Add($"ridden ({(handle ? "riding handle" : "saddle")})");
                    else if (handle && tame.m_saddle.gameObject.activeInHierarchy) state.Add("wears a riding handle");
                }
                LeashLink? link = c.GetComponent<LeashLink>();
                if (link != null)
                {
                    // Refresh errors are ignored so the mode can still be read.
                    try { link.Refresh(); } catch { }
                    if (link.Mode == 1) state.Add("on a lead");
                    else if (link.Mode == 2) state.Add(link.Peg ? "tied to a peg" : "tied up");
                }
                BaseAI? ai = c.GetBaseAI();
                // Counts as hanging if its AI is in Leashes.Hanging or the character is in
                // Leashes.Tags.
                if (ai != null && Leashes.Hanging.Contains(ai) || Leashes.Tags.ContainsKey(c)) state.Add("hanging");
                if (TameControls.IsCalm(c)) state.Add("calm after a pal stone");
                if ((object)MountWatch.RiddenMount == c) state.Add("you ride it");
            }
            // Being dragged or tied is checked for every body, not just characters.
            DraggedThing? drag = rb.GetComponentInParent<DraggedThing>();
            if (drag != null) state.Add(drag.Active ? "dragged" : "was dragged");
            if (rb.GetComponentInParent<TiedThing>() != null) state.Add("tied to a rope");
            return state.Count > 0 ? string.Join(", ", state) : "nothing";
        }

        /// <summary>What else on these objects isn't from the game or from Unity: other mods' parts.</summary>
        private static string OtherParts(GameObject a, GameObject b)
        {
            List<string> found = new();
            // When both objects are the same, it is searched once.
            foreach (GameObject go in a == b ? new[] { a } : new[] { a, b })
                foreach (MonoBehaviour m in go.GetComponents<MonoBehaviour>())
                {
                    if (m == null) continue;
                    Type t = m.GetType();
                    string asm = t.Assembly.GetName().Name ?? "";
                    // Parts whose assembly name starts with "assembly_" (any case) or "Unity" are
                    // skipped. The rest are named as "Type (Assembly)" with duplicates dropped.
                    if (asm.StartsWith("assembly_", StringComparison.OrdinalIgnoreCase)
                        || asm.StartsWith("Unity", StringComparison.Ordinal)) continue;
                    string name = t.Name + " (" + asm + ")";
                    if (!found.Contains(name)) found.Add(name);
                    // Ends the loop over one object's parts once eight names are found.
                    if (found.Count >= 8) break;
                }
            return string.Join(", ", found);
        }

        // -- finding what sets the body's speed while a warning is happening

        private static void StartProbe(float now)
        {
            // Only one probe runs at a time. A new one starts with an empty table and a zeroed
            // warning count.
            if (s_probe != null) return;
            s_caught.Clear();
            s_probeCount = 0;
            s_probe = new Harmony("sylero.PackBeasts.kinematicwatch");
            List<string> watched = new();

            // The speed setters catch actual speed sets on frozen bodies. The five game methods
            // after them only record that they ran on a frozen body.
            Watch(typeof(Rigidbody), "set_angularVelocity", "AnySet", watched);
            // Uses set_linearVelocity where this Unity has it, else set_velocity.
            Watch(typeof(Rigidbody), AccessTools.DeclaredMethod(typeof(Rigidbody), "set_linearVelocity") != null ? "set_linearVelocity" : "set_velocity", "AnySet", watched);
            Watch(typeof(Character), "UpdateSwimming", "SwimSet", watched);
            Watch(typeof(Player), "UpdateAttach", "AttachSet", watched);
            Watch(typeof(Floating), "CustomFixedUpdate", "FloatSet", watched);
            Watch(typeof(Ship), "CustomFixedUpdate", "ShipSet", watched);
            Watch(typeof(ZSyncTransform), "ClientSync", "SyncSet", watched);

            s_watched = watched.Count > 0 ? string.Join(", ", watched) : "nothing (none could be watched)";
            s_probeUntil = now + ProbeFor;
        }

        private static void Watch(Type type, string method, string prefix, List<string> watched)
        {
            try
            {
                // The prefix is found by name among this class's methods. If the target or the
                // prefix is missing, that method just isn't watched.
                MethodInfo? target = AccessTools.DeclaredMethod(type, method);
                MethodInfo? hook = AccessTools.Method(typeof(KinematicWatch), prefix);
                if (target == null || hook == null) return;
                // First priority puts this prefix ahead of other prefixes on the same method.
                s_probe!.Patch(target, prefix: new HarmonyMethod(hook) { priority = Priority.First });
                watched.Add($"{type.Name}.{method}");
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug($"Physics warnings: couldn't watch {type.Name}.{method}: {ex.Message}");
            }
        }

        private static void EndProbe(bool log)
        {
            if (s_probe == null) return;
            // Even if removing the patches fails, the state below is reset, so the probe counts as
            // off.
            try { s_probe.UnpatchSelf(); }
            catch (Exception ex) { PackBeastsPlugin.Log.LogWarning($"Physics warnings: taking the watch off the game's code failed: {ex.Message}"); }
            s_probe = null;
            s_probeUntil = -1f;

            // Called with false from Stop, where the caught bodies are dropped unlogged.
            if (!log) { s_caught.Clear(); return; }
            if (s_caught.Count == 0)
            {
                PackBeastsPlugin.Log.LogInfo(
                    $"Physics warnings: watched {s_watched} for {ProbeFor:0} s ({s_probeCount} warnings meanwhile): none of it set the speed of a frozen body" +
                    (s_probeCount > 0 ? ", so the code is another mod's, or the game's built into its callers where it can't be watched." : " (and no warnings came meanwhile)."));
                return;
            }
            int logged = 0;
            // Busiest bodies first, by sets plus runs. With 16 caught, only the top 6 are logged.
            foreach (Hit h in s_caught.Values.OrderByDescending(x => x.Sets + x.Runs))
            {
                if (logged++ >= MostCaughtLines) break;
                try { PackBeastsPlugin.Log.LogInfo($"Physics warnings: caught in {ProbeFor:0} s ({s_probeCount} warnings meanwhile): {Caught(h)}."); }
                catch (Exception ex) { PackBeastsPlugin.Log.LogDebug($"Describing a caught body failed: {ex.Message}"); }
            }
            s_caught.Clear();
        }

        private static Hit? HitFor(Rigidbody rb)
        {
            // Keying by instance ID lets repeated calls on the same body add to one record.
            int id = rb.GetInstanceID();
            if (s_caught.TryGetValue(id, out Hit h)) return h;
            // New bodies stop being caught once this many are.
            if (s_caught.Count >= MostCaught) return null;
            s_caught[id] = h = new Hit { Body = rb };
            return h;
        }

        private static string Caught(Hit h)
        {
            Rigidbody? rb = h.Body;
            // A destroyed body compares equal to null in Unity, so only its counts and caller are
            // left to report.
            if (rb == null) return $"a frozen body that is gone now ({h.Sets} times{(h.Stack != null ? $", called from {h.Stack}" : "")})";
            Character? c = rb.GetComponent<Character>();
            ZNetView? view = c != null ? c.GetComponent<ZNetView>() : rb.GetComponentInParent<ZNetView>();
            Player? me = Player.m_localPlayer;
            // Distance is 0 when there is no local player.
            float d = me != null ? Vector3.Distance(rb.transform.position, me.transform.position) : 0f;

            string ran = h.Methods.Count > 0 ? $"{string.Join(" and ", h.Methods.ToArray())} ran on it {h.Runs} times" : "";
            string set = h.Sets > 0 ? $"its speed was set {h.Sets} times" + (h.Stack != null ? $" by {h.Stack}" : "") : "";
            return $"{Describe(rb, c, view, d)}; {ran}{(ran.Length > 0 && set.Length > 0 ? "; " : "")}{set}";
        }

        /// <summary>The few methods above the one being patched, that called it.</summary>
        private static string? Callers()
        {
            List<string> names = new();
            // Skipping one frame leaves out Callers itself. false means no file or line info is
            // gathered.
            StackTrace trace = new(1, false);
            StackFrame[]? frames = trace.GetFrames();
            if (frames == null) return null;
            foreach (StackFrame frame in frames)
            {
                MethodBase? m = frame.GetMethod();
                if (m == null) continue;
                string name = (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
                // Turns Harmony's patched-method frame names, which look like DMD<Type::Method>,
                // into Type.Method form.
                name = name.Replace("DMD<", "").Replace(">", "").Replace("::", ".");
                // Skips this class's own frames and the speed setters, so the first name is the
                // code that did the setting.
                if (m.DeclaringType == typeof(KinematicWatch)) continue;
                if (name.IndexOf("set_angularVelocity", StringComparison.Ordinal) >= 0
                    || name.IndexOf("set_linearVelocity", StringComparison.Ordinal) >= 0
                    || name.IndexOf("set_velocity", StringComparison.Ordinal) >= 0) continue;
                names.Add(name);
                // Keeps up to four names, nearest caller first. For example: "Foo.Bar < Baz.Run".
                if (names.Count >= 4) break;
            }
            return names.Count > 0 ? string.Join(" < ", names) : null;
        }

        private static void AnySet(Rigidbody __instance)
        {
            try
            {
                // Setting the speed of a body that isn't frozen is normal and ignored;
                // only frozen ones are counted.
                if (__instance == null || !__instance.isKinematic) return;
                Hit? h = HitFor(__instance);
                if (h == null) return;
                h.Sets++;
                // Only the first caller seen is kept for each body.
                if (h.Stack == null) h.Stack = Callers() ?? "?";
            }
            catch { }
        }

        private static void Ran(Rigidbody rb, string method)
        {
            Hit? h = HitFor(rb);
            if (h == null) return;
            // Runs counts every run. Methods keeps each method name once.
            h.Runs++;
            h.Methods.Add(method);
        }

        private static void SwimSet(Character __instance)
        {
            try
            {
                Rigidbody? rb = CharBody != null ? CharBody(__instance) : null;
                // Counts a swimming update only when the character's body is frozen.
                if (rb != null && rb.isKinematic) Ran(rb, "Character.UpdateSwimming (a swimming creature, on the game that runs it)");
            }
            catch { }
        }

        private static void AttachSet(Player __instance)
        {
            try
            {
                Rigidbody? rb = CharBody != null ? CharBody(__instance) : null;
                // Counts only while the player is attached.
                if (rb != null && rb.isKinematic && __instance.IsAttached())
                    Ran(rb, "Player.UpdateAttach (a player riding or sitting)");
            }
            catch { }
        }

        private static void FloatSet(Floating __instance)
        {
            try
            {
                Rigidbody? rb = FloatBody != null ? FloatBody(__instance) : null;
                ZNetView? view = FloatView != null ? FloatView(__instance) : null;
                // Floating and ship updates count only on the game that owns the object.
                if (rb != null && rb.isKinematic && Owned(view))
                    Ran(rb, "Floating.CustomFixedUpdate (something floating in water, on the game that runs it)");
            }
            catch { }
        }

        private static void ShipSet(Ship __instance)
        {
            try
            {
                Rigidbody? rb = ShipBody != null ? ShipBody(__instance) : null;
                ZNetView? view = ShipView != null ? ShipView(__instance) : null;
                if (rb != null && rb.isKinematic && Owned(view)) Ran(rb, "Ship.CustomFixedUpdate");
            }
            catch { }
        }

        private static void SyncSet(ZSyncTransform __instance)
        {
            try
            {
                Rigidbody? rb = SyncBody != null ? SyncBody(__instance) : null;
                // Skips bodies the sync marks as made kinematic. Only bodies frozen since, on
                // objects another game owns, are counted.
                if (rb == null || !rb.isKinematic || SyncKinematic == null || SyncKinematic(__instance)) return;
                ZNetView? view = SyncView != null ? SyncView(__instance) : null;
                if (view != null && view.IsValid() && !view.IsOwner())
                    Ran(rb, "ZSyncTransform.ClientSync (another player's thing, moved to where their game says)");
            }
            catch { }
        }

        // -- reading fields for it

        private static AccessTools.FieldRef<T, F>? Ref<T, F>(string name)
        {
            // Gives null instead of throwing when the field doesn't exist.
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch { return null; }
        }

        private static bool? SyncMadeKinematic(ZSyncTransform sync)
        {
            return SyncKinematic == null ? null : SyncKinematic(sync);
        }

        private static bool Owned(ZNetView? view) => view != null && view.IsValid() && view.IsOwner();

        /// <summary>
        /// One listed body in a report, with its distance kept for sorting.
        /// </summary>
        private sealed class Found
        {
            public Rigidbody Body = null!;
            public Character? Character;
            public ZNetView? View;
            public float Distance;
        }

        /// <summary>
        /// What the probe caught for one body: speed sets from the setter prefixes, runs and method
        /// names from the game-method prefixes, and the first caller.
        /// </summary>
        private sealed class Hit
        {
            public Rigidbody Body = null!;
            public int Sets;
            public int Runs;
            public string? Stack;
            public readonly HashSet<string> Methods = new();
        }
    }
}
