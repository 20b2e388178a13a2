/*
 * Turns the local rider's key presses into numbered actions sent by RPC to the mount's network
 * view, and the game that owns the mount carries each one out: a jump, an attack, a numbered
 * ability, waiting, following or picking up a log, paid for with the saddle's stamina. Around
 * that, Harmony patches on Sadle.UpdateRiding, on Character rotation, jumping and flying, and on
 * BaseAI movement keep a ridden creature still and facing one way until its rider steers it or it
 * starts to wander. They also let it strafe and fly up and down, speed up its flight, tilt it in
 * dives and aim its shots at the crosshair. Shared state lives in static dictionaries keyed by
 * saddle, character or instance id, each entry stamped with Time.time. Values written on the
 * rider's side (RememberSteer, Flying) only count while they are renewed every frame, and go stale
 * a fraction of a second after that stops. Bind has to run first, because every patch reads config
 * entries and checks them for null before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    ///   A creature you sit on behaves like a player riding it: the jump key makes it jump, and the attack keys
    ///   make it use its own attacks, which exist on it already: a wolf's bites, a lox's bite and stomp, a troll's
    ///   punch, ground slam and stone throw, a fenring's claws and its leap, a dvergr mage's spells.
    ///
    ///   The rider's controls only ask: the animal's owner carries each key out, which crosses the network like
    ///   everything else in the game, so riding works in multiplayer.
    ///
    ///   Which attack is quick (left click) and which heavy (right click) isn't the game's word: the game only
    ///   has one attack button and one block button. So the mount's attacks are split in two by how often it uses
    ///   them on its own: the most often used are quick, the rest heavy. A mount with one attack it can use
    ///   has it on both; a mount with several has several on each button, and left click takes turns between its
    ///   quick ones while right click takes turns between its heavy ones, so every attack it has can be got any time.
    ///
    ///   A mount with three abilities or fewer has them all on the mouse instead: left click its first, right
    ///   click its second, and the middle mouse button its third. A mount with more abilities but exactly three
    ///   attacks has those on the three buttons instead. Every ability can still be used with its number key.
    ///
    ///   A ridden animal also stays where you left it: while nothing is held it keeps the way it was facing
    ///   and only turns when its rider steers it or makes it attack - except that after a little while without any
    ///   steering at all it starts walking around on its own again, and steering it again (or the wait key) stands
    ///   it still.
    ///
    ///   For trolls there are the logs the game has for them: look at a felled tree's log and press use and the
    ///   troll picks it up, it's used up, and from then on the troll swings the log from the side (left click) and
    ///   from above (right click) instead of punching. The log stays with the troll after logging out and back in.
    /// </summary>
    internal static class Riding
    {
        /// <summary>
        /// Config section for every entry bound by Bind's own calls except "Big followers keep
        /// their distance", which goes under the tamed-creatures section.
        /// </summary>
        internal const string Section = "6 - Riding";

        /// <summary>
        /// The single RPC between rider and mount. Listen registers it on each saddled Tameable
        /// with an (int act, Vector3 look, float cost) handler, and Send invokes it with those
        /// three values in that order.
        /// </summary>
        private const string Rpc = "sylero_pb_mount2";

        /// <summary>
        /// Action codes carried by the RPC. Act dispatches on them, and Cost and Act accept only
        /// ActAbility to ActAbility + 9 as abilities. Any other code that isn't jump, wait, follow
        /// or log reaches Attack as the left-click button (index 0).
        /// </summary>
        internal const int ActJump = 1;
        internal const int ActAttack = 2;      // quick attack (left click)
        internal const int ActHeavyAttack = 3; // heavy attack (right click)
        internal const int ActLog = 4;         // pick up a fallen log (look at it and press use)
        internal const int ActWait = 5;        // stand still for the rider (the wait key)
        internal const int ActFollow = 6;      // follow the rider after getting off
        internal const int ActThirdAttack = 7; // a mount's own third attack (middle mouse button)
        // a mount's own ability by its index: ActAbility + index
        internal const int ActAbility = 100;
        /// <summary>
        /// ZDO bool on the mount, stored under its stable hash. The owner sets it in Act and every
        /// game reads it through Waiting, so the wait state travels with the mount. StandStill
        /// clears it once nobody rides.
        /// </summary>
        private const string WaitKey = "sylero_pb_wait";
        /// <summary>
        /// ZDO bool (by name) marking that this creature holds a log. Because it is stored on the
        /// ZDO, LogAfterLoad and EnsureLog can hand the log items back after the creature's
        /// inventory is rebuilt.
        /// </summary>
        private const string LogKey = "sylero_pb_log";

        internal static ConfigEntry<bool> Actions;
        internal static ConfigEntry<bool> ThreeOnMouse;
        internal static ConfigEntry<bool> RightClickTurns;
        internal static ConfigEntry<bool> HoldFacing;
        internal static ConfigEntry<bool> SmoothTurns;
        internal static ConfigEntry<bool> NoSpinWandering;
        internal static ConfigEntry<bool> FollowRoom;
        internal static ConfigEntry<bool> UseThings;
        internal static ConfigEntry<float> AttackStamina;
        internal static ConfigEntry<float> HeavyStamina;
        internal static ConfigEntry<float> JumpStamina;
        internal static ConfigEntry<float> RefillTime;
        internal static ConfigEntry<float> RunStamina;
        internal static ConfigEntry<bool> Logs;
        internal static ConfigEntry<float> WanderAfter;
        internal static ConfigEntry<KeyboardShortcut> WaitKeyOption;
        internal static ConfigEntry<bool> FlyUpDown;
        internal static ConfigEntry<float> ClimbSpeed;
        internal static ConfigEntry<float> DiveSpeed;
        internal static ConfigEntry<float> FlySpeed;
        internal static ConfigEntry<float> TopFlySpeed;
        internal static ConfigEntry<float> ClimbShare;
        internal static ConfigEntry<float> DiveTilt;
        internal static ConfigEntry<bool> FollowOnDismount;
        internal static ConfigEntry<bool> StrafeKeys;
        internal static ConfigEntry<bool> AimCrosshair;
        internal static ConfigEntry<bool> AbilityKeys;
        internal static ConfigEntry<bool> KeyHintsOn;
        internal static ConfigEntry<bool> AttackList;
        /// <summary>
        /// Set once the walking-mount hint has been shown (s_hintedFly does the same for flyers),
        /// so Mounted shows each hint at most once per run.
        /// </summary>
        private static bool s_hinted;
        private static bool s_hintedFly;

        // below this height a flyer flown down lands
        private const float LandBelow = 1.2f;
        /// <summary>
        /// Built on the first Altitude call; 0 means not built yet.
        /// </summary>
        private static int s_groundMask;
        /// <summary>
        /// Ceiling in m/s on climbing and diving. FasterClimbSpeed clamps to it unless the game's
        /// own speed is already higher, and TopFly clamps Top fly speed to it.
        /// </summary>
        internal const float MaxClimb = 36f;
        /// <summary>
        /// How long after a near-ground slow-down a dive still counts as near the ground. UpDown
        /// uses this to keep SlowNearGround's wider threshold, and TipAfterFlying uses it to keep
        /// the nose level.
        /// </summary>
        private const float NearGroundHold = 0.3f;
        internal static int SlowedNearGround; // test only
        private static int s_climbLogs;
        private static int s_landLogs;
        /// <summary>
        /// Makes Climb's failure warning appear only once.
        /// </summary>
        private static bool s_climbFailed;
        /// <summary>
        /// With s_planLastOwn, the last creature and speed SayPlan looked at, so repeated calls at
        /// the same speed return before any string is built.
        /// </summary>
        private static Character s_planLast;
        /// <summary>
        /// Age in seconds after which a strafe record (Strafe) or a fly-steer record (Ahead) is
        /// ignored. Once the keys are released, the game's own steering takes the mount back within
        /// about 0.3 s.
        /// </summary>
        private const float SteeredHold = 0.3f;
        private static int s_aheadLogs;
        /// <summary>
        /// Earliest time PruneSteered may run again.
        /// </summary>
        private static float s_nextSteerPrune;
        private static int s_waterLogs;
        private const float TiltRate = 90f;  // degrees a second turned towards the wanted tilt
        private static int s_tiltLogs;
        // a tilt older than this is stale
        internal const float TiltFresh = 0.25f;
        /// <summary>
        /// Count of stale-tilt log lines written by TiltOf, at most three.
        /// </summary>
        private static int s_staleTilts;
        /// <summary>
        /// Layer mask for the crosshair ray, built on first use; it adds the character and hitbox
        /// layers to the ground layers.
        /// </summary>
        private static int s_aimMask;
        /// <summary>
        /// Makes ReportOnce write the attack list once per run.
        /// </summary>
        private static bool s_reported;
        /// <summary>
        /// True only during the rider's own Jump call, so NoHopsUnderRider lets that one jump
        /// through.
        /// </summary>
        private static bool s_riderJump;
        /// <summary>
        /// True while this code calls SetLookDir itself, so WhoTurns does not log a held facing
        /// being set as a turn from elsewhere.
        /// </summary>
        private static bool s_ownTurn;
        /// <summary>
        /// With s_nextTurnLog, limits turn diagnostics to eight lines, at most one a second.
        /// </summary>
        private static int s_turnLogged;
        private static float s_nextTurnLog;
        /// <summary>
        /// True while Sadle.UpdateRiding runs: set by SteeringNow and cleared by SteeringDone even
        /// when the method throws. TurnOnTheMove only changes MoveTowards calls made inside it.
        /// </summary>
        private static bool s_steering;
        /// <summary>
        /// Plugin GUID that HookGoodestBoy looks up among the loaded BepInEx plugins.
        /// </summary>
        internal const string GoodestBoyGuid = "odinplus.plugins.goodestboy";
        /// <summary>
        /// Reflected type of that plugin's wait component and its two methods; StopWaiting needs
        /// all three.
        /// </summary>
        private static Type s_waitType;
        private static MethodInfo s_isWaiting, s_toggleWait;
        private static int s_dogLogs, s_waitLogs;
        private static MonoBehaviour s_dogLast;
        /// <summary>
        /// Set once the lookup has a final answer (patched, not installed at the late call, or
        /// failed), so the hook is tried at most until then and patched at most once.
        /// </summary>
        private static bool s_dogLooked;
        /// <summary>
        /// Greatest distance in metres from the mount (or the rider, with no mount transform) to a
        /// log that LogInReach accepts.
        /// </summary>
        private const float LogReach = 9f;

        /// <summary>
        /// Reflection handles to private game members. A null handle turns off only the feature
        /// that needs it: Hover checks FindHover, ApplyLog checks GiveItemMethod, and Act calls
        /// UseStaminaMethod through ?..
        /// </summary>
        private static readonly MethodInfo FindHover = AccessTools.Method(typeof(Player), "FindHoverObject");
        private static readonly MethodInfo UseStaminaMethod = AccessTools.Method(typeof(Sadle), "UseStamina", new[] { typeof(float) });
        private static readonly MethodInfo GiveItemMethod = AccessTools.Method(typeof(Humanoid), "GiveDefaultItem", new[] { typeof(GameObject) });
        /// <summary>
        /// Field references that Hover writes to replace what the player is hovering. InteractMask
        /// supplies the layers for LogInReach's ray.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
        private static readonly AccessTools.FieldRef<Player, Character> HoveringCreature = AccessTools.FieldRefAccess<Player, Character>("m_hoveringCreature");
        private static readonly AccessTools.FieldRef<Player, int> InteractMask = AccessTools.FieldRefAccess<Player, int>("m_interactMask");
        /// <summary>
        /// Starts in the past so the first "too tired" message shows at once; later ones wait 2
        /// seconds.
        /// </summary>
        private static float s_tiredShown = -10f;
        /// <summary>
        /// Followers that FollowRider just set up, mapped to the time until which KeepDistance
        /// holds them still. An entry is removed on the first Follow call after that time.
        /// </summary>
        private static readonly Dictionary<BaseAI, float> s_settle = new Dictionary<BaseAI, float>();
        /// <summary>
        /// Latest movement input per saddle, written by RememberSteer and read by Strafe while
        /// fresh.
        /// </summary>
        private static readonly Dictionary<Sadle, Steer> s_steer = new Dictionary<Sadle, Steer>();
        /// <summary>
        /// Characters whose AlwaysRotateCamera is forced to true until the stored time. Strafe
        /// renews the time every frame it steers.
        /// </summary>
        private static readonly Dictionary<Character, float> s_facingAhead = new Dictionary<Character, float>();
        /// <summary>
        /// Rider's up/down wish per saddle (1 up, -1 down, 0 neither). Flying writes it each frame
        /// and LiftOf reads it, dropping entries older than 0.3 s.
        /// </summary>
        private static readonly Dictionary<Sadle, Lift> s_lift = new Dictionary<Sadle, Lift>();
        /// <summary>
        /// The saddle's control direction. ClimbWhileMoving rewrites its y, and FlyStraight and
        /// FlySteering read its flat part.
        /// </summary>
        private static readonly AccessTools.FieldRef<Sadle, Vector3> ControlDir = AccessTools.FieldRefAccess<Sadle, Vector3>("m_controlDir");
        /// <summary>
        /// Read by reflection and converted to int. Code here treats 1 and 2 as moving speeds and 2
        /// as running.
        /// </summary>
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(Sadle), "m_speed");
        /// <summary>
        /// The character's rigidbody, used for its current vertical speed in UpDown and in the log
        /// lines.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        // a climbing or diving creature's own rider
        private static readonly Dictionary<Character, Sadle> s_flyRider = new Dictionary<Character, Sadle>();
        /// <summary>
        /// Last time a dive was slowed near the ground, per creature. UpDown reads it for
        /// hysteresis and TipAfterFlying to level the nose.
        /// </summary>
        private static readonly Dictionary<Character, float> s_nearGround = new Dictionary<Character, float>();
        private static float s_climbLogAt = -100f;
        /// <summary>
        /// Name/speed keys already reported by SayPlan, at most six. Cleared whenever a fly speed
        /// setting changes (see Bind).
        /// </summary>
        private static readonly HashSet<string> s_planSaid = new HashSet<string>();
        private static float s_planLastOwn = -1f;
        /// <summary>
        /// Last time each flyer was steered horizontally by its rider (FlySteering). Ahead only
        /// speeds up flyers steered within SteeredHold, and Climb skips horizontal work while this
        /// is empty.
        /// </summary>
        private static readonly Dictionary<Character, float> s_flySteered = new Dictionary<Character, float>();
        private static float s_aheadLogAt = -100f;
        /// <summary>
        /// Scratch list for PruneSteered, because a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Character> s_steerGone = new List<Character>();
        /// <summary>
        /// Dive-tilt state per ridden flyer. Tipping creates it and TipAfterFlying removes it once
        /// the flyer is unridden and level.
        /// </summary>
        private static readonly Dictionary<Character, Tilt> s_tilt = new Dictionary<Character, Tilt>();
        /// <summary>
        /// Aim per attacking creature, keyed by Unity instance id and valid until Aim.Until.
        /// AimShot reads it.
        /// </summary>
        private static readonly Dictionary<int, Aim> s_aim = new Dictionary<int, Aim>();
        /// <summary>
        /// The Humanoid performing an Attack, used to find its stored aim.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        /// <summary>
        /// Last time each saddle's mount was steered, jumped, attacked or told to wait, or first
        /// ridden. Roaming measures the wander delay from it.
        /// </summary>
        private static readonly Dictionary<Sadle, float> s_lastSteered = new Dictionary<Sadle, float>();
        /// <summary>
        /// Yaw held by a standing or wandering mount. KeepFacing writes it into m_lookYaw before
        /// the game rotates the creature.
        /// </summary>
        private static readonly Dictionary<Character, Quaternion> s_hold = new Dictionary<Character, Quaternion>();
        private static readonly AccessTools.FieldRef<Character, Quaternion> LookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        /// <summary>
        /// Prefab/text keys already logged by TurnSeen.
        /// </summary>
        private static readonly HashSet<string> s_turnSeen = new HashSet<string>();
        /// <summary>
        /// Mounts wandering under a rider. While FreeToTurn allows it, their hold follows their own
        /// turns instead of pinning them.
        /// </summary>
        private static readonly HashSet<Character> s_soft = new HashSet<Character>();
        /// <summary>
        /// Wandering mounts that turned on the spot. They are held still and cannot roam until
        /// Release drops them, which happens when they are steered or unridden.
        /// </summary>
        private static readonly HashSet<Character> s_stalled = new HashSet<Character>();
        /// <summary>
        /// Spin watcher per wandering mount, created in WatchSpin.
        /// </summary>
        private static readonly Dictionary<Character, SpinWatch> s_spin = new Dictionary<Character, SpinWatch>();
        /// <summary>
        /// Last time each wandering mount's AI asked to walk (WantsToWalk); FreeToTurn uses it.
        /// </summary>
        private static readonly Dictionary<Character, float> s_walkWish = new Dictionary<Character, float>();
        /// <summary>
        /// Prefab names whose first wander has been logged.
        /// </summary>
        private static readonly HashSet<string> s_wanderSeen = new HashSet<string>();
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<NpcTalk, Character> TalkCharacter = AccessTools.FieldRefAccess<NpcTalk, Character>("m_character");
        private static float s_dogLastAt = -100f;
        /// <summary>
        /// Next rotation index per mount instance id: [0] for left click's quick set, [1] for the
        /// heavy set.
        /// </summary>
        private static readonly Dictionary<int, int[]> s_turns = new Dictionary<int, int[]>();
        // attack lists already written to the log, once per mount
        private static readonly HashSet<string> s_listed = new HashSet<string>();
        /// <summary>
        /// Saddle's own regen rates (fed, hungry), captured on the first UpdateStamina per instance
        /// so a setting of 0 can put them back. s_ownDrain does the same for run and swim drain.
        /// </summary>
        private static readonly Dictionary<int, Vector2> s_ownRegen = new Dictionary<int, Vector2>();
        private static readonly Dictionary<int, Vector2> s_ownDrain = new Dictionary<int, Vector2>();
        /// <summary>
        /// Log kit per creature prefab name. A null result is stored too, so the search runs once
        /// per name.
        /// </summary>
        private static readonly Dictionary<string, LogKit> s_kits = new Dictionary<string, LogKit>();

        /// <summary>
        /// Steer: Side from A/D and Ahead from W/S, each -1..1; Look is the flat camera direction
        /// and At the time it was taken. Lift: the up/down wish and its time.
        /// </summary>
        private sealed class Steer { public float Side, Ahead; public Vector3 Look; public float At; }
        private sealed class Lift { public float Up; public float At; }
        /// <summary>
        /// Tilt: Sadle is the rider's saddle, Seen the last time Tipping saw it ridden, Pitch the
        /// current nose-down angle in degrees (negative means nose up), Updated the last write by
        /// TipAfterFlying. Updated starts at -100 so a new entry counts as stale.
        /// </summary>
        private sealed class Tilt { public Sadle Sadle; public float Seen; public float Pitch; public float Updated = -100f; }
        /// <summary>
        /// Aim: Point is the crosshair hit when HavePoint is set, otherwise Dir is used; Until is
        /// when it stops counting. LogKit: Items are the log weapon prefabs to give, and ReplaceAll
        /// removes every weapon instead of only punches.
        /// </summary>
        private sealed class Aim { public Vector3 Point; public bool HavePoint; public Vector3 Dir; public float Until; }
        private sealed class LogKit { public bool ReplaceAll; public List<GameObject> Items = new List<GameObject>(); }

        /// <summary>
        /// Binds every riding setting on the given config, then calls MountPace.Bind and
        /// HoldForward.Bind. Until this runs, every entry is null and the patches leave the game
        /// alone or use their null defaults.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Actions = cfg.Bind(Section, "Jump and attack", true,
                "While you ride (a saddle or a riding handle), the jump key makes the animal jump and the attack keys " +
                "make it use its own attacks. " +
                "Left click (attack) uses its quick attacks and right click (block) or the middle mouse button " +
                "(secondary attack) its heavy ones, a different one each press when it has several, so every attack it has " +
                "can be used: a wolf's bites, a lox's bite and stomp, a troll's punch, ground slam and stone throw, a " +
                "fenring's claws and leap, a dvergr mage's spells. Which attack is quick or heavy comes from how often the " +
                "animal uses it on its own. A mount with three abilities or fewer has them on left, right and middle click " +
                "instead (see Three attacks on the mouse). Holding right click turns the animal to face where you look only " +
                "with Right click turns the mount on. The number keys use each ability on its own (see Ability keys). With " +
                "Write the attack list on, every creature's attacks are written to " +
                "BepInEx/config/sylero.PackBeasts.attacks.txt when you start a game. " +
                "A ridden animal only jumps when you press jump: animals that hop on their own while they move (hares, deer and the " +
                "like) don't while ridden. " +
                "The crouch key gets you off, and so does the use key while you look at nothing. " +
                "Off: the game's own rule, where jumping, attacking or dodging gets you off. " +
                "Only on your own controls; the animal's owner carries it out, so it works in multiplayer.");
            UseThings = cfg.Bind(Section, "Use things while riding", true,
                "While you ride, you can look at things and use them as on foot: open doors and chests, pick berries and mushrooms, pick up items, " +
                "use a workbench. Your own mount (and its handle or saddle) is skipped, so looking at it is the same as looking at nothing, and the " +
                "use key gets you off as usual when you look at nothing. " +
                "Off: the game's own rule, where you can't use anything while riding.");
            // Stamina costs are percentages of the mount's full stamina; Cost and CostOf turn them
            // into stamina points at the time of use.
            AttackStamina = cfg.Bind(Section, "Attack stamina", 6f, new ConfigDescription(
                "How much of the mount's stamina a quick attack (left click) costs, in percent of its full stamina (a player's swing costs about 7 percent of a fed player's stamina). Your riding skill lowers it like it lowers the cost of running, down to half at skill 100. " +
                "Without enough stamina the mount doesn't attack and you're told it's too tired. 0 = free.",
                new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HeavyStamina = cfg.Bind(Section, "Heavy attack stamina", 12f, new ConfigDescription(
                "How much of the mount's stamina a heavy attack (right click) costs, in percent of its full stamina. Riding skill lowers it the same way. 0 = free.",
                new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            JumpStamina = cfg.Bind(Section, "Jump stamina", 4f, new ConfigDescription(
                "How much of the mount's stamina a jump costs, in percent of its full stamina (a player's jump costs about 5 percent of a fed player's stamina). Riding skill lowers it the same way. 0 = free.",
                new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ThreeOnMouse = cfg.Bind(Section, "Three attacks on the mouse", true, new ConfigDescription(
                "With Jump and attack: a mount with three abilities or fewer (what the number keys use: attacks, spells for friends, roars) has them all on the mouse: left click the first, right click the second and the middle mouse button (pressing the scroll wheel) the third, " +
                "as the key hints show. A mount with more abilities but exactly three attacks has those on the three buttons. " +
                "Off: left click takes turns among its quick attacks and right click among its heavy ones, as with any other mount.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RightClickTurns = cfg.Bind(Section, "Right click turns the mount", false,
                "With Jump and attack: holding right click also turns the mount to face where you look, as in the game. " +
                "Off: right click only attacks, and a mount you sit on only turns when you steer it (it no longer turns with the camera while right click is held). Each player's own setting.");
            HoldFacing = cfg.Bind(Section, "Standing mounts keep their facing", true, new ConfigDescription(
                "A mount you sit on without steering it keeps facing the way it faces: only your steering and your attacks turn it. " +
                "In the game a dvergr (and any creature that talks to players) turns to face the nearest player when it stands still, which under a rider is the rider on its back, so it kept turning round and round. " +
                "Off: as in the game.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SmoothTurns = cfg.Bind(Section, "Smooth turns", true, new ConfigDescription(
                "A mount you steer keeps moving while it turns, slowing down in sharp turns and turning on the spot only when it has to turn right round. " +
                "In the game it stops dead whenever it doesn't face where you steer until it has turned, so turning while riding made it stutter and stand. Off: as in the game.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            NoSpinWandering = cfg.Bind(Section, "No turning on the spot when wandering", true, new ConfigDescription(
                "A mount that walks around on its own with you on it (see Wander after) only turns to walk somewhere or to fight, not on the spot, and one that still turns round without getting anywhere stands still until you steer it. " +
                "Off: it turns as its own AI likes.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FollowRoom = cfg.Bind("8 - Tamed creatures", "Big followers keep their distance", true, new ConfigDescription(
                "A big tamed creature following someone (after you get off it, or when told to follow) stops further away the bigger it is, instead of trying to walk into them: in the game it stops 3 m away, closer than a lox or a troll can come, so it kept turning and pushing. " +
                "Right after you get off, it stays put a moment before it follows. Off: as in the game.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WanderAfter = cfg.Bind(Section, "Wander after", 30f, new ConfigDescription(
                "While you sit on an animal without steering it, it stands still for this many seconds after you last steered it, jumped or attacked (getting on counts too). " +
                "Then it starts walking around on its own like a tame animal does, hopping too if it's an animal that hops, with you still on it; steer it and it stands still again. " +
                "Press the Wait key to make it stand still for as long as you like instead. " +
                "0 = it wanders as soon as you stop steering, as in the game.",
                new AcceptableValueRange<float>(0f, 3600f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WaitKeyOption = cfg.Bind(Section, "Wait key", new KeyboardShortcut(KeyCode.H),
                "While you ride: the animal waits for you (stands still, never wanders off on its own) until you press the key again or get off. " +
                "Steering, jumping and attacking still work while it waits. Each player for themselves.");
            FlyUpDown = cfg.Bind(Section, "Fly up and down", true,
                "While you ride a flying creature (a drake, a bat, anything that flies), hold the jump key to fly up and the crouch key to fly down, standing still or on the move, as high as you like (over mountains) and as low as you like (down into caves dug with Hearth Below). " +
                "The crouch key doesn't get you off a flying creature: use the use key while you look at nothing. " +
                "A creature that can land (one that walks too) lands when you fly it down onto the ground, and takes off again with jump; while you ride it, it never lands or takes off on its own. " +
                "Off: a ridden flying creature stays at the height it's at, as in the game. Each player for themselves.");
            ClimbSpeed = cfg.Bind(Section, "Climb speed", 3f, new ConfigDescription(
                "The fastest a flying creature you ride climbs when you hold jump (Fly up and down), as a multiple of its own flying speed: 3 = at most three times as fast up as its own flying speed (faster again while it runs), and never over 36 m/s. " +
                "With Climb share of fly speed on (as it is unless you turn it off) it climbs at that share of the speed it flies ahead at whenever that is slower, so climbing is a little slower than flying ahead on every flyer. " +
                "Flying ahead has its own setting (Fly speed). " +
                "1 = as in PackBeasts 1.6.1 and before (its own speed). Each player for themselves.", new AcceptableValueRange<float>(1f, 10f)));
            FlySpeed = cfg.Bind(Section, "Fly speed", 2.5f, new ConfigDescription(
                "How fast a flying creature you ride flies ahead (forwards, at a slant and sideways) while you steer it, as a multiple of its own flying speed: 2.5 = two and a half times as fast (faster again while it runs), up to Top fly speed (30 m/s), or its own speed if that is faster. " +
                "Close to the ground or the sea it flies ahead at its own speed: fully below 1.7 m, the whole multiple from 6 m up and in between more the higher it is (over the sea, its height above the water counts), and also while a dive slows down near the ground (Dive speed), so landing, taking off and flying low through caves go as before. Climbing follows it (Climb share of fly speed), diving has its own multiple (Dive speed), and Mount speed and Speed per star come first. Wandering around on its own with you on it, it flies at its own pace. PackBeasts 1.6.6 and 1.6.7 had 3. 1 = as in PackBeasts 1.6.5 and before. Each player for themselves.", new AcceptableValueRange<float>(1f, 10f)));
            TopFlySpeed = cfg.Bind(Section, "Top fly speed", 30f, new ConfigDescription(
                "The fastest a flying creature you ride flies ahead with Fly speed, in metres a second (30 m/s is 108 km/h), unless its own speed is faster still. Most flyers reach it when they run, a deathsquito even when it doesn't (it flies as fast either way). " +
                "Climbing stays under it as well (Climb share of fly speed). Diving has its own limit of 36 m/s. 25 = as in PackBeasts 1.6.8 to 1.7.4 (whose most was 30, as in 1.6.6 and 1.6.7). Each player for themselves.", new AcceptableValueRange<float>(5f, MaxClimb)));
            ClimbShare = cfg.Bind(Section, "Climb share of fly speed", 80f, new ConfigDescription(
                "With Fly up and down: a flying creature you ride climbs (holding jump) at most this share, in percent, of the speed it flies ahead at high up (Fly speed, up to Top fly speed), so climbing is always a little slower than flying ahead, on every flyer: at 80, one that flies ahead at 25 m/s climbs at 20 m/s, and one that flies ahead at 10 m/s climbs at 8. " +
                "Never slower than it climbs in the game, and never faster than Climb speed allows. " +
                "Diving isn't affected. 0 = off: climbing goes by Climb speed alone (up to 36 m/s), as in PackBeasts 1.6.7. Each player for themselves.", new AcceptableValueRange<float>(0f, 100f)));
            DiveSpeed = cfg.Bind(Section, "Dive speed", 6f, new ConfigDescription(
                "How fast a flying creature you ride dives when you hold crouch (Fly up and down), as a multiple of its own flying speed, up to 36 m/s (30 m/s up to PackBeasts 1.7.4). Close to the ground it slows to its own speed and levels out, so it can land and never slams into the ground. " +
                "1 = as in PackBeasts 1.6.1 and before. Each player for themselves.", new AcceptableValueRange<float>(1f, 10f)));
            // Any change to a fly speed setting forgets what SayPlan already logged, so the next
            // flight logs the new speeds.
            System.EventHandler changed = (o, e) => { s_planSaid.Clear(); s_planLast = null; };
            FlySpeed.SettingChanged += changed; TopFlySpeed.SettingChanged += changed;
            ClimbSpeed.SettingChanged += changed; DiveSpeed.SettingChanged += changed; ClimbShare.SettingChanged += changed;
            DiveTilt = cfg.Bind(Section, "Dive tilt", 40f, new ConfigDescription(
                "A flying creature you ride tips its nose down by this many degrees while it dives, and up by half as much while it climbs, and levels out when you let go or come close to the ground; you lean with it. " +
                "0 = as in the game (it only tips while it turns, when its moving changes). Each player for themselves.", new AcceptableValueRange<float>(0f, 70f)));
            FollowOnDismount = cfg.Bind(Section, "Follow when you get off", true,
                "When you get off an animal you rode, it follows you (as if you told it to follow). Look at it and press the use key to make it stay, as usual; this works on animals the game doesn't let you command too (a lox, for one), as long as they're following someone. " +
                "Not when it's on a leash, or when you get off because you died. Off: it stays where you left it, as in the game. Each player for themselves.");
            StrafeKeys = cfg.Bind(Section, "Full WASD movement", true, "While you ride any creature, all four movement keys work like on foot: A and D move it sideways while it keeps facing where you look, S backs it up, and together with W it moves at a slant; it never runs backwards or sideways. Off: as in the game, where A and D do nothing while riding and S only stops the creature. Each player for themselves.");
            Settings.Migrate(cfg, StrafeKeys, Section, "Strafe with A and D", "Back up with S");
            AimCrosshair = cfg.Bind(Section, "Aim with the crosshair", true, "Spells, throws, bolts and anything else a ridden creature shoots fly towards the middle of your screen (whatever the crosshair is on), up or down as well as sideways. Off: they fly straight ahead of the creature, level with the ground. Each player for themselves.");
            AbilityKeys = cfg.Bind(Section, "Ability keys", true, "While you ride, the number keys use each of the mount's abilities on its own, 1 to 9 and then 0: its attacks (the quick ones first, then the heavy ones), then its spells for friends (a dvergr support mage's heal and shield: they go to the player or tame animal under the crosshair, or to you), then anything else it can do (roars, calls). The key hints at the bottom right of the screen show which number is which. Only the numbers the mount has abilities for are taken: the others still use your hotbar (a support mage has 3, so 4 to 8 are still your hotbar). A mount whose abilities are all on the mouse (Three attacks on the mouse) still has them on the number keys too. Abilities cost stamina like the attacks: quick ones like a left click, the rest like a right click. Needs Jump and attack on. Off: the number keys always use your hotbar.");
            AttackList = cfg.Bind(Section, "Write the attack list", false, "When a game starts, write every creature's attacks and abilities, as the riding keys and number keys use them (and anything that keeps one from working under a rider), to BepInEx/config/sylero.PackBeasts.attacks.txt. For checking; it takes a moment at start-up. Off: no file. Only on your game.");
            KeyHintsOn = cfg.Bind(Section, "Key hints", true, "While you ride, the bottom right of the screen lists the riding keys and every ability with its key, the same way the game shows the keys for your weapons (only while the game's own key hints are on, in its settings, and not with a gamepad). Needs Jump and attack on. Off: no hints while riding, as in the game.");
            RefillTime = cfg.Bind(Section, "Stamina refill time", 15f, new ConfigDescription(
                "Seconds a fed mount needs to refill its stamina from empty to full while it rests (not running, swimming or attacking); a hungry mount takes twice as long. A fed player takes about 10 to 25 seconds, depending on food, so 15 makes a mount a little better than you. Like the game, refilling starts a second after the mount last used stamina. " +
                "Counts for every saddle and riding handle. 0 = the game's own (slow) refill.",
                new AcceptableValueRange<float>(0f, 600f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RunStamina = cfg.Bind(Section, "Running stamina", 3f, new ConfigDescription(
                "How much of the mount's stamina running (and swimming) uses each second, in percent of its full stamina. Riding skill lowers it, down to half at skill 100, as in the game. " +
                "3 = about 33 seconds of running from full, a little more than a fed player gets (about 25). Counts for every saddle and riding handle. " +
                "0 = the game's own (most mounts use 10 stamina a second, a third or more of a fed player's share).",
                new AcceptableValueRange<float>(0f, 50f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Logs = cfg.Bind(Section, "Trolls pick up logs", true, new ConfigDescription(
                "While you ride a troll, look at a fallen log (a felled tree's trunk) and press the use key: the troll picks the log up (the log is used up) and fights with it like a log-carrying troll, swinging it from the side (left click) and from above (right click) instead of punching. " +
                "The troll keeps the log, also after logging out. Works for any creature whose kind can carry a log in the game. Off: logs are left alone.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MountPace.Bind(cfg);
            HoldForward.Bind(cfg);
        }

        // ---------------------------------------------------------------- controls

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void Controls(Player __instance, Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch)
        {
            // Prefix on Player.SetControls for the local rider. Flying and RememberSteer read
            // jump, crouch and movement first. Then, with Jump and attack on, presses become Try
            // calls, and the jump and attack flags are cleared so the game's riding code does not
            // act on them.
            try
            {
                if (__instance != Player.m_localPlayer) return;
                // Only a Sadle (saddle or riding handle) is handled; other doodad controllers pass
                // through untouched.
                Sadle sadle = __instance.GetDoodadController() as Sadle;
                if (sadle == null) return;

                // Runs before the Actions check, so flying up and down works even with Jump and
                // attack off. On a flyer it clears jump and crouch, so the jump is not also sent
                // as ActJump and crouch does not dismount.
                Flying(__instance, sadle, ref jump, ref crouch);
                RememberSteer(__instance, sadle, movedir);

                if (Actions == null || !Actions.Value) return;

                Vector3 look = __instance.GetLookDir();

                // Jump is checked apart from the mouse buttons, so a jump and a click in the same
                // frame send two actions.
                if (jump) Try(__instance, sadle, ActJump, look);
                Character mount = sadle.GetCharacter();
                // three abilities or fewer: on the mouse, left, right and middle in that order
                int onMouse = MouseAbilities(mount);
                if (onMouse > 0)
                {
                    // Only one button counts per frame: left wins over right, and right over
                    // middle.
                    int tap = attack ? 0 : block ? 1 : secondaryAttack ? 2 : -1;
                    // A button beyond the mount's count folds onto its last ability. With two
                    // abilities the middle button (tap 2) uses index 1; with one ability every
                    // button uses index 0.
                    if (tap >= 0) Try(__instance, sadle, ActAbility + Math.Min(tap, onMouse - 1), look);
                }
                else if (attack)
                {
                    Try(__instance, sadle, ActAttack, look);
                }
                else if (block)
                {
                    Try(__instance, sadle, ActHeavyAttack, look);
                }
                else if (secondaryAttack)
                {
                    // The middle button is the third attack only when ThreeButtons holds (no
                    // abilities on the mouse and exactly three attacks). Otherwise it is a second
                    // heavy-attack button.
                    Try(__instance, sadle, ThreeButtons(mount) ? ActThirdAttack : ActHeavyAttack, look);
                }
                // holding right click turns the creature to face where the player looks, as in the game; off, right
                // click only attacks, and a mount is only turned by steering it
                if (RightClickTurns == null || !RightClickTurns.Value) blockHold = false;

                // Every action flag is used up here; only blockHold may survive, as Right click
                // turns the mount decides above.
                jump = attack = attackHold = secondaryAttack = secondaryAttackHold = block = false;

                // crouch gets you off
                if (crouch)
                {
                    // Crouch is cleared before dismounting; GettingOff and GotOff run around
                    // StopDoodadControl.
                    crouch = false;
                    __instance.StopDoodadControl();
                }
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("Riding controls failed: " + ex.Message); }
        }

        private static void Try(Player player, Sadle sadle, int act, Vector3 look)
        {
            // The stamina check happens on the rider's side first, so a mount that is too tired
            // gives a message without any network traffic. The owner checks again in Act. Example:
            // 12 points needed and 11.995 left: 11.995 + 0.01 is not below 12, so the action is
            // sent.
            float cost = Cost(sadle, act, player.GetSkillFactor(Skills.SkillType.Ride));
            if (cost > 0f && sadle.GetStamina() + 0.01f < cost)
            {
                // The message repeats at most every 2 seconds.
                if (Time.time - s_tiredShown > 2f)
                {
                    s_tiredShown = Time.time;
                    Character mount = sadle.GetCharacter();
                    player.Message(MessageHud.MessageType.Center, (mount != null ? mount.GetHoverName() : "Your mount") + " is too tired");
                }
                return;
            }
            Send(sadle, act, look, cost);
        }

        internal static float Cost(Sadle sadle, int act, float rideSkill)
        {
            // Heavy and third attacks share Heavy attack stamina, the jump uses Jump stamina and
            // the quick attack Attack stamina. Wait, follow and log get no entry and cost 0.
            ConfigEntry<float> entry = act == ActHeavyAttack || act == ActThirdAttack ? HeavyStamina
                : act == ActJump ? JumpStamina
                : act == ActAttack ? AttackStamina : null;
            // A numbered ability costs like a quick attack only when Abilities.For lists it as
            // Quick; any other kind, or an index past the list, is charged as heavy.
            if (act >= ActAbility && act < ActAbility + 10 && sadle != null)
            {
                List<KeyValuePair<ItemDrop.ItemData, Abilities.Kind>> abilities = Abilities.For(sadle.GetCharacter());
                int index = act - ActAbility;
                entry = index >= abilities.Count || abilities[index].Value != Abilities.Kind.Quick ? HeavyStamina : AttackStamina;
            }
            if (entry == null || sadle == null) return 0f;
            return CostOf(entry.Value, sadle.GetMaxStamina(), rideSkill);
        }

        internal static float CostOf(float percent, float maxStamina, float rideSkill)
        {
            // Percent of full stamina, scaled from 1 at rideSkill 0 down to 0.5 at 1 (clamped);
            // negative percent or stamina gives 0. Example: 12 percent of 150 at skill 0.5 is 0.12
            // × 150 × 0.75 = 13.5.
            return Math.Max(0f, percent) / 100f * Math.Max(0f, maxStamina) * Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(rideSkill));
        }

        private static void Send(Sadle sadle, int act, Vector3 look, float cost)
        {
            // The RPC goes to the Tameable's view. With no valid view nothing is sent and the
            // press does nothing.
            Tameable tame = sadle.GetTameable();
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            view.InvokeRPC(Rpc, act, look, cost);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void WaitKeyPressed(Player __instance)
        {
            try
            {
                // Postfix on Player.Update that toggles waiting for the local rider's mount on a
                // press of the Wait key, skipped while a menu, the chat or the console is open.
                if (WaitKeyOption == null || __instance != Player.m_localPlayer) return;
                Sadle sadle = __instance.GetDoodadController() as Sadle;
                if (sadle == null) return;
                if (Typing() || !Pressed(WaitKeyOption.Value)) return;
                Tameable tame = sadle.GetTameable();
                ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) return;
                // A roaming mount is told to wait; otherwise the ZDO flag as this game sees it is
                // flipped.
                bool wait = Roaming(sadle) || !view.GetZDO().GetBool(WaitKey.GetStableHashCode());
                // The wish travels in look.x (1 wait, 0 let go), which Act reads as greater than
                // 0.5. Waiting costs nothing.
                Send(sadle, ActWait, new Vector3(wait ? 1f : 0f, 0f, 0f), 0f);
                Character mount = sadle.GetCharacter();
                string who = mount != null ? mount.GetHoverName() : "Your mount";
                float after = WanderAfter != null ? WanderAfter.Value : 0f;
                __instance.Message(MessageHud.MessageType.TopLeft, wait ? who + " waits for you"
                    : after > 0f ? who + " walks around again after " + Seconds(after) + " without steering"
                    : who + " walks around when you stop steering");
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("The wait key failed: " + ex.Message); }
        }

        // the key as pressed: every listed modifier has to be down
        internal static bool Pressed(KeyboardShortcut key)
        {
            // KeyCode.None means never pressed. The main key must go down this frame and each
            // listed modifier must be held; if UnityInput throws, KeyboardShortcut.IsDown decides.
            if (key.MainKey == KeyCode.None) return false;
            try
            {
                if (!UnityInput.Current.GetKeyDown(key.MainKey)) return false;
                foreach (KeyCode modifier in key.Modifiers)
                    if (!UnityInput.Current.GetKey(modifier)) return false;
                return true;
            }
            catch { return key.IsDown(); }
        }

        private static string Seconds(float s)
        {
            // Whole minutes only from 120 s up: 120 gives "2 minutes", 90 gives "90 seconds", 150
            // gives "150 seconds".
            if (s >= 120f && s % 60f == 0f) return (s / 60f).ToString("0") + " minutes";
            return s.ToString("0") + " seconds";
        }

        // a menu, the console or the chat is open
        internal static bool Typing()
        {
            // Any exception counts as not typing, so the riding keys keep working if one of these
            // UI checks fails.
            try
            {
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput() ||
                    InventoryGui.IsVisible()) return true;
                return Chat.instance != null && Chat.instance.HasFocus();
            }
            catch { return false; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
        private static void Mounted(Player __instance, IDoodadController shipControl)
        {
            try
            {
                // Postfix on StartDoodadControl that shows the local rider a one-line key summary,
                // once per run for flyers and once for other mounts. A flyer here is any mount
                // that flies now or can fly on its own, with Fly up and down on.
                if (Actions == null || !Actions.Value || __instance != Player.m_localPlayer) return;
                Sadle sadle = shipControl as Sadle;
                if ((object)sadle == null) return;
                Character mount = sadle.GetCharacter();
                BaseAI ai = mount != null ? mount.GetBaseAI() : null;
                bool flyer = FlyUpDown != null && FlyUpDown.Value && mount != null && ai != null && (mount.IsFlying() || ai.m_randomFly);
                if (flyer ? s_hintedFly : s_hinted) return;
                if (flyer) s_hintedFly = true;
                else s_hinted = true;

                string waitKey = WaitKeyOption != null ? WaitKeyOption.Value.ToString() : "H";
                // The number-key note only appears when the abilities are not on the mouse.
                string numbers = AbilityKeys != null && AbilityKeys.Value && MouseAbilities(mount) == 0 ? "; number keys for each ability (see the bottom right)" : "";
                int onMouse = MouseAbilities(mount);
                string mouse;
                if (onMouse <= 0)
                    mouse = ThreeButtons(mount) ? "left click, right click and the middle mouse button use its three attacks" : "left click attacks, right click heavy attack";
                else if (onMouse == 2)
                    mouse = "left and right click use its two abilities";
                else if (onMouse == 1)
                    mouse = "left click uses its ability";
                else
                    mouse = "left click, right click and the middle mouse button use its three abilities";
                __instance.Message(MessageHud.MessageType.TopLeft, flyer
                    ? "Flying: hold jump to fly up and crouch to fly down; " + mouse + numbers + "; use key on nothing to get off"
                    : "Riding: " + mouse + numbers + ", jump to jump, " + waitKey + " to make it wait, crouch to get off");
            }
            catch { }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
        private static void GettingOff(Player __instance, out Sadle __state)
        {
            // Captures the local player's saddle before StopDoodadControl clears it, and hands it
            // to GotOff through Harmony's __state; other players get null.
            __state = null;
            try
            {
                if (__instance == Player.m_localPlayer) __state = __instance.GetDoodadController() as Sadle;
            }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
        private static void GotOff(Player __instance, Sadle __state)
        {
            try
            {
                // Held facing and wander state are released on every dismount, even when following
                // is off.
                if (__state != null) Release(__state.GetCharacter());
                // A dead or teleporting rider is not followed.
                if (__state == null || FollowOnDismount == null || !FollowOnDismount.Value || __instance.IsDead() || __instance.IsTeleporting()) return;
                Character mount = __state.GetCharacter();
                if (mount == null || mount.IsDead() || !mount.IsTamed() || mount.GetComponent<MonsterAI>() == null) return;
                LeashLink leash = mount.GetComponent<LeashLink>();
                // A mount with a LeashLink whose Mode is not 0 after Refresh is not told to
                // follow.
                if (leash != null)
                {
                    leash.Refresh();
                    if (leash.Mode != 0) return;
                }
                // ActFollow carries no data; the owner finds the rider from the RPC's sender id.
                Send(__state, ActFollow, Vector3.zero, 0f);
                __instance.Message(MessageHud.MessageType.TopLeft, mount.GetHoverName() + " $hud_tamefollow");
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("Following after getting off failed: " + ex.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "Follow")]
        private static bool KeepDistance(BaseAI __instance, GameObject go)
        {
            // Prefix on BaseAI.Follow; returning false skips the game's Follow for this frame. It
            // first enforces FollowRider's settle pause, then, for tamed creatures whose Room is
            // above 3 m, stops them inside that distance.
            try
            {
                if (FollowRoom == null || !FollowRoom.Value || go == null || __instance == null) return true;
                float until;
                // Checking the count first skips a dictionary lookup for every follower each frame
                // while nobody is settling.
                if (s_settle.Count > 0 && s_settle.TryGetValue(__instance, out until))
                {
                    if (Time.time < until)
                    {
                        __instance.StopMoving();
                        return false;
                    }
                    s_settle.Remove(__instance);
                }
                Character c = __instance.GetComponent<Character>();
                if (c == null || !c.IsTamed()) return true;
                float room = Room(c.GetRadius());
                // Room never goes below 3, so creatures with a radius up to about 1.08 (1.3 × 1.08
                // + 1.6 ≈ 3.0) keep the game's own following.
                if (room <= 3.01f) return true;
                if (Vector3.Distance(go.transform.position, __instance.transform.position) < room)
                {
                    __instance.StopMoving();
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Stop distance from the body radius, never under 3: radius 1 gives 2.9, raised to 3;
        /// radius 2 gives 4.2; radius 4 gives 6.8.
        /// </summary>
        internal static float Room(float radius)
        {
            return Mathf.Max(3f, radius * 1.3f + 1.6f);
        }

        private static void FollowRider(Tameable tame, long sender)
        {
            // Runs on the mount's owner for ActFollow. The rider is the living player whose object
            // owner equals the RPC sender; failing that, the nearest living player within 12 m. If
            // the mount already follows that player, nothing changes.
            MonsterAI ai = tame.GetComponent<MonsterAI>();
            Character c = tame.GetComponent<Character>();
            if (ai == null || c == null || c.IsDead()) return;

            Player rider = null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && !p.IsDead() && p.GetOwner() == sender) { rider = p; break; }
            }
            if (rider == null)
            {
                float nearest = 12f;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    float distance = Vector3.Distance(p.transform.position, c.transform.position);
                    if (distance < nearest) { nearest = distance; rider = p; }
                }
            }
            if (rider == null || ai.GetFollowTarget() == rider.gameObject) return;

            ai.ResetPatrolPoint();
            ai.SetFollowTarget(rider.gameObject);
            // Starts the 2-second settle that KeepDistance enforces, so a big mount doesn't push
            // into the rider who just got off.
            if (FollowRoom != null && FollowRoom.Value)
            {
                s_settle[ai] = Time.time + 2f;
                ai.StopMoving();
            }
            ZNetView view = tame.GetComponent<ZNetView>();
            // The follow target's name also goes into the ZDO under the game's s_follow key.
            if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_follow, rider.GetPlayerName());
        }

        // a creature the game doesn't let anyone command can still be told to stay while it follows a player
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static void LetStay(Tameable __instance, bool hold, bool alt, out bool __state)
        {
            // For a plain use press on a creature that is not commandable but follows a player,
            // m_commandable is switched on for this one Interact call so the game's own
            // follow/stay toggle runs. LetStayDone switches it back.
            __state = false;
            try
            {
                if (hold || alt || __instance.m_commandable) return;
                MonsterAI ai = __instance.GetComponent<MonsterAI>();
                GameObject target = ai != null ? ai.GetFollowTarget() : null;
                if (target == null || target.GetComponent<Player>() == null) return;
                __instance.m_commandable = true;
                __state = true;
            }
            catch { }
        }

        /// <summary>
        /// A Harmony finalizer runs even when Interact throws, so the temporary commandable flag is
        /// undone in every case where LetStay set it.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static void LetStayDone(Tameable __instance, bool __state)
        {
            if (__state) __instance.m_commandable = false;
        }

        private static void RememberSteer(Player player, Sadle sadle, Vector3 movedir)
        {
            // With strafing off the record is dropped, so a mount mid-strafe returns to the game's
            // steering at once.
            if (StrafeKeys == null || !StrafeKeys.Value)
            {
                s_steer.Remove(sadle);
                return;
            }
            Steer steer;
            if (!s_steer.TryGetValue(sadle, out steer)) s_steer[sadle] = steer = new Steer();
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            steer.Side = Mathf.Clamp(movedir.x, -1f, 1f);
            steer.Ahead = Mathf.Clamp(movedir.z, -1f, 1f);
            // With no flat look (camera straight up or down), the player's forward is used.
            steer.Look = look.sqrMagnitude > 0.0001f ? look.normalized : player.transform.forward;
            steer.At = Time.time;
            // Only sideways or backward input counts as steering here; forward input is caught in
            // StandStill from the game's own UpdateRiding result.
            if (Mathf.Abs(steer.Side) > 0.1f || steer.Ahead < -0.1f) Steered(sadle);
        }

        private static bool Strafe(Sadle sadle)
        {
            // Called by StandStill after the game's UpdateRiding. When A/D or S is held, it takes
            // over: the mount moves along look × ahead + right × side while facing the camera
            // direction. It returns false, keeping the game's handling, when only forward or
            // nothing is held, or when the record is older than SteeredHold.
            Steer steer;
            if (StrafeKeys == null || !StrafeKeys.Value || !s_steer.TryGetValue(sadle, out steer)) return false;
            if (Time.time - steer.At > SteeredHold)
            {
                s_steer.Remove(sadle);
                return false;
            }
            if (!Steers(steer.Side, steer.Ahead)) return false;
            Character c = sadle.GetCharacter();
            if (c == null || c.IsDead()) return false;
            Vector3 dir = SteerDir(steer.Look, steer.Side, steer.Ahead);
            // A flyer also gets the rider's current up/down wish as the vertical part.
            if (c.IsFlying()) dir.y = LiftOf(sadle);
            // Length is capped at 1: W with D gives look + right of length √2, normalised, so a
            // 45° slant at full input rather than faster.
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            c.SetMoveDir(dir);
            c.SetLookDir(steer.Look, 0f);
            // Runs only when going forward and the saddle is at run speed, so it never runs
            // sideways or backwards.
            c.SetRun(steer.Ahead > 0.1f && SpeedOf(sadle) == 2);
            // Keeps AlwaysRotateCamera true for TiltFresh seconds through FaceAhead; renewed every
            // frame the strafe lasts.
            s_facingAhead[c] = Time.time + TiltFresh;
            return true;
        }

        internal static bool Steers(float side, float ahead)
        {
            // True for sideways input of 0.1 or more either way, or backward input of 0.1 or more;
            // forward alone returns false.
            return Mathf.Abs(side) >= 0.1f || ahead <= -0.1f;
        }

        internal static Vector3 SteerDir(Vector3 look, float side, float ahead)
        {
            // right is up × look, which for look (0,0,1) is (1,0,0). Inputs under 0.1 count as 0.
            // Example: look (0,0,1), side 1, ahead -1 gives (1,0,-1), back and to the right.
            Vector3 right = Vector3.Cross(Vector3.up, look);
            if (Mathf.Abs(ahead) < 0.1f) ahead = 0f;
            if (Mathf.Abs(side) < 0.1f) side = 0f;
            return look * ahead + right * side;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "AlwaysRotateCamera")]
        private static void FaceAhead(Character __instance, ref bool __result)
        {
            // Postfix on AlwaysRotateCamera: forces true until the stored time, then drops the
            // entry. A true from the game is left alone.
            if (__result || s_facingAhead.Count == 0) return;
            float until;
            if (!s_facingAhead.TryGetValue(__instance, out until)) return;
            if (Time.time < until)
            {
                __result = true;
                return;
            }
            s_facingAhead.Remove(__instance);
        }

        private static int SpeedOf(Sadle sadle)
        {
            // 0 when the field is missing or can't be converted, which every caller treats as not
            // moving.
            try { return SpeedField != null ? Convert.ToInt32(SpeedField.GetValue(sadle)) : 0; }
            catch { return 0; }
        }

        // ---------------------------------------------------------------- flying

        private static bool Flying(Player player, Sadle sadle, ref bool jump, ref bool crouch)
        {
            // For a flyer (flying now, or one that can fly on its own), held jump and crouch are
            // read straight from ZInput, ignored while typing. Returns true for any such mount,
            // false otherwise.
            if (FlyUpDown == null || !FlyUpDown.Value) return false;
            Character mount = sadle.GetCharacter();
            BaseAI ai = mount != null ? mount.GetBaseAI() : null;
            if (mount == null || ai == null || (!mount.IsFlying() && !ai.m_randomFly)) return false;

            bool chat = Typing();
            bool up = !chat && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
            bool down = !chat && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));

            ZNetView view = mount.GetComponent<ZNetView>();
            // TakeOff, Land and Tipping only happen on the game that owns the mount; elsewhere
            // only the rider's wish is recorded.
            bool owner = view != null && view.IsValid() && view.IsOwner();

            if (!mount.IsFlying())
            {
                // A landed flyer takes off only on jump, and any lift state is dropped while it's
                // on the ground.
                if (jump && owner)
                {
                    mount.TakeOff();
                    jump = false;
                    Steered(sadle);
                }
                s_lift.Remove(sadle);
                s_flyRider.Remove(mount);
                return true;
            }

            // Both keys held, or neither, give 0.
            float lift = up == down ? 0f : up ? 1f : -1f;
            if (owner) Tipping(mount, sadle);
            Lift state;
            if (!s_lift.TryGetValue(sadle, out state)) s_lift[sadle] = state = new Lift();
            state.Up = lift;
            state.At = Time.time;
            // Any up or down input counts as steering, and s_flyRider tells Climb to change this
            // creature's vertical speed.
            if (lift != 0f)
            {
                Steered(sadle);
                s_flyRider[mount] = sadle;
            }
            else s_flyRider.Remove(mount);

            // Only a creature that can fly on its own lands, once flown down below LandBelow (1.2
            // m) above the ground. Example: descending at 0.8 m calls Land and clears the wish.
            if (lift < 0f && owner && ai.m_randomFly && Altitude(mount) < LandBelow)
            {
                Rigidbody body = BodyOf(mount);
                if (s_landLogs++ < 6)
                    PackBeastsPlugin.Log.LogInfo("Riding: the " + Utils.GetPrefabName(mount.gameObject) +
                        " lands (coming down at " + (body != null ? (-body.linearVelocity.y).ToString("0.0") : "?") + " m/s).");
                mount.Land();
                state.Up = 0f;
                s_flyRider.Remove(mount);
            }

            jump = false;               // it never goes up by itself while you ride it
            crouch = false;
            return true;
        }

        // how far off the ground sits; 30 when there's no ground below within reach
        private static float Altitude(Character c)
        {
            // The ray starts 0.2 m above the creature so ground right at its position is still
            // hit; that 0.2 is subtracted again.
            if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            RaycastHit hit;
            if (!Physics.Raycast(c.transform.position + Vector3.up * 0.2f, Vector3.down, out hit, 30f, s_groundMask, QueryTriggerInteraction.Ignore))
                return 30f;
            return hit.distance - 0.2f;
        }

        private static float LiftOf(Sadle sadle)
        {
            Lift state;
            if (sadle == null || !s_lift.TryGetValue(sadle, out state)) return 0f;
            // A wish older than 0.3 s is forgotten and reads as 0, so a rider who got off or
            // stopped sending input leaves no lasting lift.
            if (Time.time - state.At > 0.3f) { s_lift.Remove(sadle); return 0f; }
            return state.Up;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static void ClimbWhileMoving(Sadle __instance)
        {
            // Prefix on UpdateRiding for flying mounts. It records fly-steering, then puts the
            // lift wish into the control direction's y, but only while there is flat input; with
            // none, y is set to 0 and FlyStraight moves the mount straight up or down.
            try
            {
                Character c = __instance.GetCharacter();
                if (c == null || !c.IsFlying()) return;
                if (FlySpeed != null && FlySpeed.Value > 1f) FlySteering(__instance, c);
                if (FlyUpDown == null || !FlyUpDown.Value) return;
                Vector3 asked = ControlDir(__instance);
                float moving = LiftOf(__instance);
                if (asked.y == moving) return;

                asked.y = new Vector2(asked.x, asked.z).sqrMagnitude > 0.0001f ? moving : 0f;
                ControlDir(__instance) = asked;
            }
            catch (Exception) { }
        }

        // a flyer standing still while the rider climbs or dives: straight up or down
        private static bool FlyStraight(Sadle sadle)
        {
            // Called from StandStill after UpdateRiding. With a lift wish and no flat movement at
            // speed 1 or 2, it sets a purely vertical move, running when the saddle speed is 2.
            if (FlyUpDown == null || !FlyUpDown.Value) return false;
            Character c = sadle.GetCharacter();
            if (c == null || !c.IsFlying()) return false;
            float lift = LiftOf(sadle);
            if (lift == 0f) return false;

            int speed = SpeedOf(sadle);
            Vector3 asked = ControlDir(sadle);
            if ((speed == 1 || speed == 2) && new Vector2(asked.x, asked.z).sqrMagnitude > 0.0001f)
                return false;
            c.SetMoveDir(new Vector3(0f, lift, 0f));
            c.SetRun(speed == 2);
            return true;
        }

        internal static float ClimbFactor(float setting)
        {
            // 1 for settings up to 1, otherwise the setting up to 10: 0.5 gives 1, 3 gives 3, 12
            // gives 10.
            if (setting <= 1f) return 1f;
            return Mathf.Min(setting, 10f);
        }

        internal static float FactorFor(float vy, float climb, float dive)
        {
            // The Dive speed factor applies whenever the game's vertical speed is downward, Climb
            // speed otherwise.
            return ClimbFactor(vy < 0f ? dive : climb);
        }

        internal static float FasterClimbSpeed(float vy, float k)
        {
            // Multiplies, capped at MaxClimb unless the game's own speed is already faster.
            // Examples: 5 with 3 gives 15; 20 with 3 gives 60, clamped to 36; -40 with 2 gives
            // -80, clamped to -40, since the cap becomes 40.
            if (k <= 1f || vy == 0f) return vy;
            float growing = vy * k;
            float cap = Mathf.Max(MaxClimb, Mathf.Abs(vy));
            return Mathf.Clamp(growing, -cap, cap);
        }

        internal static float SlowDownAbove(float falling)
        {
            // Height at which a dive starts slowing, growing with fall speed: 0 m/s gives 2.2 m,
            // 20 m/s gives 10.2 m.
            return 2.2f + Mathf.Max(0f, falling) * 0.4f;
        }

        internal static bool SlowNearGround(float altitude, float falling, float fastFalling, bool wasSlowed)
        {
            // Uses the faster of the actual and planned fall speeds. Once slowed, the threshold is
            // 2 m higher so slowing holds steady: falling 10 m/s starts at 6.2 m and holds up to
            // 8.2 m, so at 7 m only an already slowed dive stays slowed.
            float above = SlowDownAbove(Mathf.Max(falling, fastFalling));
            return altitude < (wasSlowed ? above + 2f : above);
        }

        // the game's flying code multiplies the move direction by the flying speed; Climb gets to change the result
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Character), "UpdateFlying")]
        private static IEnumerable<CodeInstruction> FasterClimb(IEnumerable<CodeInstruction> instructions)
        {
            // Finds the first m_moveDir field load followed by a local load and a Vector3 × float
            // multiply. The product is left on the stack there, so pushing this (ldarg.0) and
            // calling Climb(Vector3, Character) replaces it with Climb's result. With no match a
            // warning is logged and flying keeps the game's speeds.
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo moveDir = AccessTools.Field(typeof(Character), "m_moveDir");
            MethodInfo times = AccessTools.Method(typeof(Vector3), "op_Multiply", new[] { typeof(Vector3), typeof(float) });
            int patched = 0;
            for (int i = 0; i + 2 < code.Count && patched == 0; i++)
            {
                if (code[i].LoadsField(moveDir) && LoadsLocal(code[i + 1]) && code[i + 2].Calls(times))
                {
                    code.InsertRange(i + 3, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Riding), "Climb"))
                    });
                    patched++;
                }
            }
            if (patched == 0)
                PackBeastsPlugin.Log.LogWarning("Climb and dive speed: the game's flying code isn't as expected; flying mounts climb and dive at the game's speed.");
            return code;
        }

        private static bool LoadsLocal(CodeInstruction ci)
        {
            // Any form of ldloc, short or long.
            OpCode op = ci.opcode;
            return op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3 ||
                   op == OpCodes.Ldloc_S || op == OpCodes.Ldloc;
        }

        internal static Vector3 Climb(Vector3 speed, Character c)
        {
            // Called from UpdateFlying for every flying character, so the Count checks come first;
            // a creature no rider is steering gets its vector back unchanged. A dive slowed near
            // the ground skips the flat speed-up, so landing goes at the game's pace. Any
            // exception returns the game's vector.
            if (c == null) return speed;
            bool upDown = s_flyRider.Count > 0 && speed.y != 0f;
            bool ahead = s_flySteered.Count > 0 && (speed.x != 0f || speed.z != 0f);
            if (!upDown && !ahead) return speed;
            try
            {
                float own = OwnFlySpeed(speed, c);
                bool slowed = upDown && UpDown(ref speed, c, own);
                if (ahead && !slowed) speed = Ahead(speed, c, own);
                return speed;
            }
            catch (Exception ex)
            {
                if (!s_climbFailed)
                {
                    s_climbFailed = true;
                    PackBeastsPlugin.Log.LogWarning("Faster flying failed (reported once): " + ex.Message);
                }
                return speed;
            }
        }

        private static float OwnFlySpeed(Vector3 speed, Character c)
        {
            // Dividing the product by the asked direction's length recovers the speed the game
            // multiplied by: length 0.5 and a product of length 4 give 8 m/s.
            float asked = c.GetMoveDir().magnitude;
            return asked > 0.001f ? speed.magnitude / asked : speed.magnitude;
        }

        internal static float TopFly()
        {
            // 30 without config; otherwise clamped to 1..MaxClimb.
            if (TopFlySpeed == null) return 30f;
            return Mathf.Clamp(TopFlySpeed.Value, 1f, MaxClimb);
        }

        private static void SayPlan(Character c, float own)
        {
            // Logs at most six distinct name/speed lines. It skips speeds under half the
            // creature's m_flySlowSpeed, and the same creature at nearly the same speed.
            if (s_planSaid.Count >= 6 || own <= 0.01f) return;
            if (c.m_flySlowSpeed > 0f && own < 0.5f * c.m_flySlowSpeed) return;
            if (ReferenceEquals(c, s_planLast) && Mathf.Abs(own - s_planLastOwn) < 0.05f) return;
            s_planLast = c; s_planLastOwn = own;

            string name = Utils.GetPrefabName(c.gameObject);
            if (!s_planSaid.Add(name + "/" + own.ToString("0.0"))) return;
            float go = FlySpeed != null ? FlySpeed.Value : 1f;
            float fast = RideRules.AheadTop(own, go, TopFly());
            string s = "Riding: the " + name + " (its own flying speed now " + own.ToString("0.0") +
                " m/s) flies ahead at up to " + fast.ToString("0.0") + " m/s high up (Fly speed " + go.ToString("0.#") +
                ", Top fly speed " + TopFly().ToString("0.#") + ")";
            if (FlyUpDown != null && FlyUpDown.Value && ClimbSpeed != null && DiveSpeed != null)
            {
                float share = ClimbShare != null ? ClimbShare.Value : 0f;
                // The climb and dive figures are worked out the same way UpDown applies them, so
                // the log matches what the rider gets.
                float up = RideRules.SharedClimb(own, FasterClimbSpeed(own, ClimbFactor(ClimbSpeed.Value)), own, fast, share);
                float down = -FasterClimbSpeed(-own, ClimbFactor(DiveSpeed.Value));
                s += ", climbs at up to " + up.ToString("0.0") + " m/s (Climb speed " + ClimbSpeed.Value.ToString("0.#") +
                    ", Climb share of fly speed " + (share > 0f ? share.ToString("0") + "%" : "off") + ") and dives at up to " +
                    down.ToString("0.0") + " m/s (Dive speed " + DiveSpeed.Value.ToString("0.#") + ")";
            }
            PackBeastsPlugin.Log.LogInfo(s + ".");
        }

        // a climb or dive the rider asks for: faster by Climb speed or Dive speed, slowed near the ground while diving
        private static bool UpDown(ref Vector3 speed, Character c, float own)
        {
            // Returns whether a dive was slowed near the ground; Climb then skips the flat
            // speed-up. A rider whose lift went stale is removed from s_flyRider.
            Sadle s;
            if (!s_flyRider.TryGetValue(c, out s)) return false;
            if (FlyUpDown == null || !FlyUpDown.Value || ClimbSpeed == null || DiveSpeed == null) return false;
            if (s == null || LiftOf(s) == 0f) { s_flyRider.Remove(c); return false; }

            float factor = FactorFor(speed.y, ClimbSpeed.Value, DiveSpeed.Value);
            Rigidbody body = BodyOf(c);
            float vy = body != null ? body.linearVelocity.y : 0f;
            float faster = FasterClimbSpeed(speed.y, factor);
            // The climb share applies only while climbing; it is passed with the flat top speed to
            // RideRules.SharedClimb, whose result replaces the faster speed.
            float share = speed.y > 0f && ClimbShare != null ? ClimbShare.Value : 0f;
            float above = 0f;
            if (share > 0f)
            {
                above = RideRules.AheadTop(own, FlySpeed != null ? FlySpeed.Value : 1f, TopFly());
                faster = RideRules.SharedClimb(speed.y, faster, own, above, share);
            }
            SayPlan(c, own);
            bool slowed = false;
            if (speed.y < 0f)
            {
                float at;
                // recent keeps the wider threshold for NearGroundHold after the last slow-down, so
                // a dive doesn't switch between fast and slow each frame.
                bool recent = s_nearGround.TryGetValue(c, out at) && Time.time - at < NearGroundHold;
                slowed = SlowNearGround(Altitude(c), -vy, -faster, recent);
                if (slowed && !recent) SlowedNearGround++;
            }
            if (slowed) s_nearGround[c] = Time.time;
            // With a factor of 1 the game's speed stays, but the near-ground state is still kept
            // for the tilt.
            if (factor <= 1f) return slowed;

            // A slowed dive keeps the game's own vertical speed.
            float applied = slowed ? speed.y : faster;
            // Logs up to six lines, plus two more only for slowed dives, at most one a second.
            if (s_climbLogs < 8 && (s_climbLogs < 6 || slowed) && Time.time - s_climbLogAt >= 1f)
            {
                s_climbLogs++;
                s_climbLogAt = Time.time;
                PackBeastsPlugin.Log.LogInfo("Riding: the " + Utils.GetPrefabName(c.gameObject) +
                    (speed.y > 0f ? " flies up" : " flies down") +
                    (slowed ? " near the ground at the game's speed (" + speed.y.ToString("0.0") + " m/s)"
                            : " at " + applied.ToString("0.0") + " m/s instead of " + speed.y.ToString("0.0")) +
                    " (" + (speed.y > 0f ? "Climb" : "Dive") + " speed " + factor.ToString("0.#") + "x" +
                    (share > 0f ? ", at most " + share.ToString("0") + "% of the " + above.ToString("0.0") + " m/s it flies ahead at (Climb share of fly speed)" : "") +
                    ", now going " + vy.ToString("0.0") + " m/s up/down).");
            }
            speed.y = applied;
            return slowed;
        }

        // a flyer its rider steers with the movement keys flies ahead faster (Fly speed)
        private static void FlySteering(Sadle sadle, Character c)
        {
            // Only stamps the time; Ahead does the speed-up. It counts at speeds 1 and 2 with flat
            // input. Pruning runs once more than 8 entries exist and at least 5 s after the last
            // prune.
            int speed = SpeedOf(sadle);
            Vector3 asked = ControlDir(sadle);
            if (speed != 1 && speed != 2) return;
            if (new Vector2(asked.x, asked.z).sqrMagnitude <= 0.0001f) return;

            if (s_flySteered.Count > 8 && Time.time >= s_nextSteerPrune) PruneSteered();
            s_flySteered[c] = Time.time;
        }

        private static void PruneSteered()
        {
            // Drops destroyed characters and those not steered for 5 s.
            s_nextSteerPrune = Time.time + 5f;
            s_steerGone.Clear();
            foreach (var kv in s_flySteered)
                if (kv.Key == null || Time.time - kv.Value > 5f) s_steerGone.Add(kv.Key);
            foreach (Character gone in s_steerGone) s_flySteered.Remove(gone);
            s_steerGone.Clear();
        }

        private static float WaterLevel()
        {
            // NaN when there is no zone system; RideRules.HeightOver gets it as is.
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NaN;
        }

        private static Vector3 Ahead(Vector3 speed, Character c, float own)
        {
            // Only for flyers steered within SteeredHold with Fly speed above 1. Height is taken
            // over the ground, or over the water when RideRules.HeightOver returns less than the
            // ground distance. RideRules.FlyAheadFactor turns that height into a multiplier, and
            // RideRules.FasterAhead applies it under TopFly.
            if (FlySpeed == null || FlySpeed.Value <= 1f) return speed;
            float at;
            if (!s_flySteered.TryGetValue(c, out at) || Time.time - at > SteeredHold) return speed;
            SayPlan(c, own);

            float ground = Altitude(c);
            float height = RideRules.HeightOver(ground, c.transform.position.y, WaterLevel());
            // above water the height over the water counts
            bool over = height < ground - 0.01f;
            float factor = RideRules.FlyAheadFactor(FlySpeed.Value, height);
            // Logged up to three times, only when the water made the multiplier smaller than the
            // ground alone would.
            if (over && s_waterLogs < 3 && RideRules.FlyAheadFactor(FlySpeed.Value, ground) > factor + 0.01f)
            {
                s_waterLogs++;
                PackBeastsPlugin.Log.LogInfo("Riding: the " + Utils.GetPrefabName(c.gameObject) + " flies " +
                    height.ToString("0.0") + " m above the water (the ground under it is " + (ground >= 30f ? "over 30" : ground.ToString("0.0")) +
                    " m down): it flies ahead " + factor.ToString("0.##") + "x, not " +
                    RideRules.FlyAheadFactor(FlySpeed.Value, ground).ToString("0.##") + "x, eased by its height over the water (Fly speed).");
            }
            // A multiplier of 1 or less keeps the game's speed.
            if (factor <= 1f) return speed;

            Vector3 fast = RideRules.FasterAhead(speed, factor, TopFly());
            // At most six lines, 20 s apart.
            if (s_aheadLogs < 6 && Time.time - s_aheadLogAt > 20f)
            {
                s_aheadLogs++;
                s_aheadLogAt = Time.time;
                Rigidbody body = BodyOf(c);
                Vector3 now = body != null ? body.linearVelocity : Vector3.zero;
                PackBeastsPlugin.Log.LogInfo("Riding: the " + Utils.GetPrefabName(c.gameObject) +
                    " flies ahead at " + new Vector2(fast.x, fast.z).magnitude.ToString("0.0") + " m/s instead of " +
                    new Vector2(speed.x, speed.z).magnitude.ToString("0.0") + " (Fly speed " + FlySpeed.Value.ToString("0.#") +
                    ", " + factor.ToString("0.##") + "x at " + height.ToString("0.0") + " m above the " + (over ? "water" : "ground") +
                    ", Top fly speed " + TopFly().ToString("0.#") + "; now going " + new Vector2(now.x, now.z).magnitude.ToString("0.0") + " m/s).");
            }
            return fast;
        }

        // ---------------------------------------------------------------- dive tilt

        internal static float TiltTarget(float lift, bool nearGround, float dive)
        {
            // Nose-down target in degrees. With dive 40: diving away from the ground gives 40,
            // climbing gives -20, level or diving near the ground gives 0. A dive setting of 0
            // turns tilting off.
            if (dive <= 0f) return 0f;
            if (lift < 0f && !nearGround) return dive;
            if (lift > 0f) return -dive * 0.5f;           // climbing tips half as much
            return 0f;
        }

        private static void Tipping(Character c, Sadle sadle)
        {
            // Runs on the owner each frame while a ridden flyer flies. A new entry starts at the
            // creature's current pitch, so the tilt eases from there. Null keys are pruned once
            // more than 8 entries exist.
            if (DiveTilt == null || DiveTilt.Value <= 0f) return;
            Tilt state;
            if (!s_tilt.TryGetValue(c, out state)) s_tilt[c] = state = new Tilt { Pitch = Pitch(c.transform.rotation) };
            state.Sadle = sadle;
            state.Seen = Time.time;
            if (s_tilt.Count <= 8) return;
            foreach (Character gone in s_tilt.Keys.Where(k => k == null).ToList()) s_tilt.Remove(gone);
        }

        internal static bool TiltOf(Character c, out float pitch)
        {
            // For other code: the pitch of a ridden flyer if TipAfterFlying wrote it within
            // TiltFresh. A stale pitch over half a degree logs once; Updated is then set to 0 so
            // the log isn't repeated, and false is returned.
            pitch = 0f;
            Tilt state;
            if (s_tilt.Count == 0 || c == null || !s_tilt.TryGetValue(c, out state)) return false;

            if (Time.time - state.Updated > TiltFresh)
            {
                if (state.Pitch > 0.5f && s_staleTilts < 3 && state.Updated > 0f)
                {
                    s_staleTilts++;
                    PackBeastsPlugin.Log.LogInfo("Riding: the " + Utils.GetPrefabName(c.gameObject) +
                        "'s dive tilt (" + state.Pitch.ToString("0") + " degrees nose down) wasn't updated for " +
                        (Time.time - state.Updated).ToString("0.00") + " s (" +
                        (c.IsFlying() ? "another game moves it now" : "it landed") + "): its wings spread again.");
                    state.Updated = 0f;
                }
                return false;
            }
            pitch = state.Pitch;
            return true;
        }

        internal static float Pitch(Quaternion q)
        {
            // Degrees the forward vector points below the horizon: forward (0, -0.5, 0.866) gives
            // asin(-0.5) = -30°, negated to 30 nose down.
            return -Mathf.Asin(Mathf.Clamp((q * Vector3.forward).y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateFlying")]
        private static void TipAfterFlying(Character __instance, float dt)
        {
            // Postfix on UpdateFlying, after the game has turned the flyer. The pitch moves
            // towards its target at TiltRate × dt (90°/s, so 40° takes about 0.44 s), and the
            // rotation is replaced by that pitch, the current yaw and no roll. Riding means the
            // saddle was seen within 0.5 s and the creature still flies; otherwise the target is
            // 0.
            Tilt state;
            if (s_tilt.Count == 0 || !s_tilt.TryGetValue(__instance, out state)) return;
            try
            {
                float dive = DiveTilt != null ? DiveTilt.Value : 0f;
                bool riding = state.Sadle != null && Time.time - state.Seen < 0.5f && __instance.IsFlying();
                float target = 0f;
                if (riding && dive > 0f)
                {
                    float at;
                    bool near = s_nearGround.TryGetValue(__instance, out at) && Time.time - at < NearGroundHold;
                    target = TiltTarget(LiftOf(state.Sadle), near, dive);
                }

                float previous = state.Pitch;
                state.Pitch = Mathf.MoveTowards(state.Pitch, target, TiltRate * dt);
                state.Updated = Time.time;
                float turned = __instance.transform.eulerAngles.y;
                __instance.transform.rotation = Quaternion.Euler(state.Pitch, turned, 0f);
                if (s_tiltLogs < 6 && Mathf.Abs(target) > 0.1f && Mathf.Abs(previous - target) > 0.1f && Mathf.Abs(state.Pitch - target) < 0.1f)
                {
                    s_tiltLogs++;
                    PackBeastsPlugin.Log.LogInfo("Riding: the " + Utils.GetPrefabName(__instance.gameObject) +
                        (target > 0f ? " dives nose down " : " climbs nose up ") + Mathf.Abs(target).ToString("0") + " degrees.");
                }

                // An unridden flyer that has levelled out drops its entry, giving rotation back to
                // the game.
                if (!riding && Mathf.Abs(state.Pitch) < 0.01f) s_tilt.Remove(__instance);
            }
            catch (Exception ex)
            {
                s_tilt.Remove(__instance);
                // Setting the counter to 99 makes the warning appear once and also silences the
                // ordinary tilt log.
                if (s_tiltLogs < 99) { s_tiltLogs = 99; PackBeastsPlugin.Log.LogWarning("Dive tilt failed (reported once): " + ex.Message); }
            }
        }

        // a ridden flyer never lands or takes off on its own
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "UpdateTakeoffLanding")]
        private static bool NoLandingUnderRider(BaseAI __instance)
        {
            try
            {
                // Only for creatures that fly on their own: the game's takeoff and landing update
                // is skipped while the saddle has a valid user, so only Flying's jump and crouch
                // decide.
                if (!__instance.m_randomFly) return true;
                Tameable tame = __instance.GetComponent<Tameable>();
                return tame == null || tame.m_saddle == null || !tame.m_saddle.HaveValidUser();
            }
            catch { return true; }
        }

        // ---------------------------------------------------------------- aiming

        private static void RememberAim(Character c, Vector3 look)
        {
            // Runs on the owner at each attack. It stores the look direction and, when this game's
            // own player rides the mount, the crosshair point. On an owner that isn't the rider's
            // game, CrosshairPoint returns false and the look sent with the RPC is used. Valid 4
            // s; stale entries are pruned once more than 64 exist.
            if (AimCrosshair == null || !AimCrosshair.Value) { s_aim.Remove(c.GetInstanceID()); return; }
            Aim state = new Aim
            {
                Dir = look.sqrMagnitude > 0.0001f ? look.normalized : c.transform.forward,
                Until = Time.time + 4f
            };
            state.HavePoint = CrosshairPoint(c, out state.Point);
            int id = c.GetInstanceID();
            s_aim[id] = state;
            if (s_aim.Count <= 64) return;
            foreach (int stale in s_aim.Where(p => Time.time > p.Value.Until).Select(p => p.Key).ToList()) s_aim.Remove(stale);
        }

        private static bool CrosshairPoint(Character mount, out Vector3 point)
        {
            // The character hit is discarded; only the point is kept.
            Character hit;
            return CrosshairHit(mount, out point, out hit);
        }

        internal static Character CrosshairCharacter(Character mount)
        {
            // The character under the crosshair, only when this game's player rides this mount.
            // Null also when the crosshair is on scenery or nothing.
            Character character;
            Vector3 point;
            return CrosshairHit(mount, out point, out character) ? character : null;
        }

        // what's under the middle of the screen, leaving out the rider and the mount
        private static bool CrosshairHit(Character mount, out Vector3 point, out Character hitCharacter)
        {
            point = Vector3.zero;
            hitCharacter = null;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            Sadle s = p.GetDoodadController() as Sadle;
            if (s == null || s.GetCharacter() != mount) return false;
            if (GameCamera.instance == null) return false;

            // Ground, building and character layers, built once. Hitbox layers let the crosshair
            // find creatures.
            if (s_aimMask == 0)
                s_aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            Transform t = GameCamera.instance.transform;
            // RaycastAll returns hits unordered, so the loop keeps the nearest one that isn't the
            // rider or the mount. With no hit, the point is 300 m along the camera's forward, and
            // the method still returns true.
            RaycastHit[] hits = Physics.RaycastAll(t.position, t.forward, 300f, s_aimMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                if (hit.distance >= nearest) continue;
                Character c = hit.collider.GetComponentInParent<Character>();
                if (c == p || c == mount) continue;
                nearest = hit.distance;
                point = hit.point;
                hitCharacter = c;
            }
            if (nearest == float.MaxValue) point = t.position + t.forward * 300f;
            return true;
        }

        internal static void AimAt(Character c, Vector3 point)
        {
            // Aims the next shots at a fixed point, such as a friend's centre, for 4 s.
            if (c == null) return;
            Vector3 to = point - c.transform.position;
            s_aim[c.GetInstanceID()] = new Aim
            {
                Point = point, HavePoint = true,
                Dir = to.sqrMagnitude > 0.0001f ? to.normalized : c.transform.forward,
                Until = Time.time + 4f
            };
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
        private static void AimShot(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // Postfix on GetProjectileSpawnPoint that rewrites aimDir. With a point, the direction
            // runs from the actual spawn point to it, so the shot meets the crosshair hit wherever
            // it leaves the creature; otherwise the stored direction is used.
            try
            {
                if (s_aim.Count == 0) return;
                Humanoid h = AttackCharacter(__instance);
                Aim state;
                if (h == null || !s_aim.TryGetValue(h.GetInstanceID(), out state) || Time.time > state.Until) return;
                Vector3 dir = state.HavePoint ? state.Point - spawnPoint : state.Dir;
                if (dir.sqrMagnitude > 0.0001f) aimDir = dir.normalized;
            }
            catch (Exception) { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void ReportOnce(Player __instance)
        {
            // Once per run, on the local player's first spawn with a scene loaded, and only with
            // Write the attack list on.
            if (s_reported || __instance != Player.m_localPlayer || ZNetScene.instance == null) return;
            if (AttackList == null || !AttackList.Value) return;
            s_reported = true;
            try { AttackReport.Write(); }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("Writing the attack list failed: " + ex.Message); }
        }

        // ---------------------------------------------------------------- the animal's owner

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static void Listen(Tameable __instance)
        {
            // Postfix on Tameable.Awake. Only tameables with a saddle get the handler, which
            // captures this Tameable. Every game registers it, and Act checks ownership.
            try
            {
                if (__instance.m_saddle == null) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || view.GetZDO() == null) return;
                Tameable tame = __instance;
                view.Register<int, Vector3, float>(Rpc, (sender, act, look, cost) => Act(tame, act, look, cost, sender));
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("Listening for riders failed: " + ex.Message); }
        }

        private static void Act(Tameable tame, int act, Vector3 look, float cost, long sender)
        {
            // Runs on every game the RPC reaches but acts only where it owns the mount.
            try
            {
                if (tame == null) return;
                ZNetView view = tame.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // Follow is handled before the rider check, because the rider has already got off
                // when it arrives.
                if (act == ActFollow)
                {
                    FollowRider(tame, sender);
                    return;
                }
                Sadle sadle = tame.m_saddle;
                if (sadle == null || !sadle.HaveValidUser()) return;
                Character c = tame.GetComponent<Character>();
                if (c == null || c.IsDead()) return;
                if (act == ActLog)
                {
                    GiveLog(c as Humanoid);
                    return;
                }
                if (act == ActWait)
                {
                    bool wait = look.x > 0.5f;
                    view.GetZDO().Set(WaitKey.GetStableHashCode(), wait);
                    Steered(sadle);
                    if (wait)
                    {
                        c.GetBaseAI()?.StopMoving();
                        c.SetRun(false);
                    }
                    PackBeastsPlugin.Log.LogDebug(Utils.GetPrefabName(c.gameObject) + (wait ? " waits for its rider" : " may walk around again"));
                    return;
                }
                // The sent cost is clamped to 0..full stamina and checked again against the
                // owner's stamina, which may have changed since the rider's check.
                cost = Mathf.Clamp(cost, 0f, sadle.GetMaxStamina());
                if (cost > 0f && sadle.GetStamina() + 0.01f < cost) return;
                bool done;
                if (act == ActJump) done = Jump(c);
                else if (act >= ActAbility && act < ActAbility + 10) done = UseAbility(c, look, act - ActAbility);
                else done = Attack(c, look, act == ActThirdAttack ? 2 : act == ActHeavyAttack ? 1 : 0);
                // Stamina is charged only when the action started; a jump in the air or a refused
                // attack costs nothing.
                if (done && cost > 0f) UseStaminaMethod?.Invoke(sadle, new object[] { cost });
                // Every action, even one that didn't start, resets the wander delay.
                Steered(sadle);
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("Mount action failed: " + ex.Message); }
        }

        private static bool Jump(Character c)
        {
            // Only on the ground and not mid-attack. m_jumpForce is raised to at least 8 for this
            // jump and restored in finally even if Jump throws. s_riderJump lets NoHopsUnderRider
            // allow it.
            if (!c.IsOnGround() || c.InAttack()) return false;
            float force = c.m_jumpForce;
            if (force < 8f) c.m_jumpForce = 8f;
            s_riderJump = true;
            try { c.Jump(false); }
            finally
            {
                c.m_jumpForce = force;
                s_riderJump = false;
            }
            return true;
        }

        // a ridden animal doesn't hop on its own, unless it wanders
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Jump")]
        private static bool NoHopsUnderRider(Character __instance)
        {
            try
            {
                // Skips Character.Jump for a ridden creature unless the jump comes from Jump above
                // or the mount is roaming. Players and creatures without a saddle or rider are
                // unaffected.
                if (s_riderJump || __instance is Player || Actions == null || !Actions.Value) return true;
                Tameable tame = __instance.GetComponent<Tameable>();
                return tame == null || tame.m_saddle == null || !tame.m_saddle.HaveValidUser() || Roaming(tame.m_saddle);
            }
            catch { return true; }
        }

        // ---------------------------------------------------------------- standing still

        private static void Steered(Sadle sadle)
        {
            // The time since this stamp decides when Roaming starts.
            if (sadle != null) s_lastSteered[sadle] = Time.time;
        }

        internal static bool Roaming(Sadle sadle)
        {
            // A waiting mount never roams. With Wander after at 0 it roams whenever StandStill
            // reaches this check. Otherwise it waits that long: steered last at t = 100 with 30 s,
            // it roams from t = 130. No stamp means not roaming.
            if (Waiting(sadle)) return false;
            float after = WanderAfter != null ? WanderAfter.Value : 0f;
            if (after <= 0f) return true;
            float at;
            return s_lastSteered.TryGetValue(sadle, out at) && Time.time - at >= after;
        }

        private static bool Waiting(Sadle sadle)
        {
            Tameable tame = sadle != null ? sadle.GetTameable() : null;
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            // Read on any game from the mount's ZDO.
            return view != null && view.GetZDO() != null && view.GetZDO().GetBool(WaitKey.GetStableHashCode());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static void StandStill(Sadle __instance, ref bool __result)
        {
            // Postfix on UpdateRiding that decides each frame what moves a ridden mount, in this
            // order. With no rider, all state is cleared. A strafe or straight flight from the
            // rider comes next. If the game's result is true, the rider steered. Otherwise the
            // mount wanders or is held still.
            try
            {
                if (!__instance.HaveValidUser())
                {
                    Release(__instance.GetCharacter());
                    s_lastSteered.Remove(__instance);
                    // Clearing the wait flag when nobody rides lets the next rider's mount wander
                    // again after the delay.
                    if (Waiting(__instance))
                        __instance.GetTameable()?.GetComponent<ZNetView>()?.GetZDO()?.Set(WaitKey.GetStableHashCode(), false);
                    return;
                }
                if (Strafe(__instance) || FlyStraight(__instance))
                {
                    Release(__instance.GetCharacter());
                    Steered(__instance);
                    // Strafe and FlyStraight count like the game moving the mount, so __result
                    // becomes true.
                    __result = true;
                    return;
                }
                if (__result)
                {
                    Release(__instance.GetCharacter());
                    Steered(__instance);
                    return;
                }
                // The first frame ridden counts as steering, so getting on starts the wander
                // delay.
                if (!s_lastSteered.ContainsKey(__instance)) Steered(__instance);

                Character c = __instance.GetCharacter();
                // A stalled mount never wanders until Release clears it.
                if (Roaming(__instance) && !Stalled(c))
                {
                    // With No turning on the spot when wandering, the wandering mount stays held
                    // but may turn under FreeToTurn; off, it is released fully to its AI.
                    if (NoSpinWandering != null && NoSpinWandering.Value && c != null) Wander(c);
                    else Release(c);
                    return;
                }
                BaseAI ai = c != null ? c.GetBaseAI() : null;
                if (ai == null) return;
                ai.StopMoving();
                c.SetRun(false);
                if (s_soft.Count > 0) s_soft.Remove(c);
                // A null HoldFacing counts as on, and a stalled mount is held either way.
                if (HoldFacing == null || HoldFacing.Value || Stalled(c))
                {
                    Quaternion held = Hold(c);
                    // Not during an attack, so Face's turn at the start of an attack isn't undone.
                    if (!c.InAttack())
                    {
                        s_ownTurn = true;
                        try { c.SetLookDir(held * Vector3.forward, 0f); }
                        finally { s_ownTurn = false; }
                    }
                }
                else Release(c);
                __result = true;
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("Keeping a ridden animal still failed: " + ex.Message); }
        }

        internal static Quaternion Flat(Quaternion q)
        {
            // Yaw-only version of a rotation; a forward pointing straight up or down gives
            // identity.
            Vector3 ahead = q * Vector3.forward;
            ahead.y = 0f;
            if (ahead.sqrMagnitude <= 0.0001f) return Quaternion.identity;
            return Quaternion.LookRotation(ahead.normalized);
        }

        private static Quaternion Hold(Character c)
        {
            Quaternion held;
            // The first call remembers the current yaw. Null keys are pruned once more than 32
            // entries exist.
            if (!s_hold.TryGetValue(c, out held)) s_hold[c] = held = Flat(c.transform.rotation);
            if (s_hold.Count > 32)
                foreach (Character gone in s_hold.Keys.Where(k => k == null).ToList()) s_hold.Remove(gone);
            return held;
        }

        private static void Release(Character c)
        {
            // Forgets all hold, wander and spin state for the mount, letting the game turn it
            // freely and allowing it to wander again later.
            if (c == null) return;
            if (s_hold.Count > 0) s_hold.Remove(c);
            if (s_soft.Count > 0) s_soft.Remove(c);
            if (s_stalled.Count > 0) s_stalled.Remove(c);
            if (s_spin.Count > 0) s_spin.Remove(c);
        }

        private static bool Stalled(Character c)
        {
            return c != null && s_stalled.Count > 0 && s_stalled.Contains(c);
        }

        private static void Wander(Character c)
        {
            // Hold makes sure an entry exists so KeepFacing watches the mount. A false Add means
            // it already wanders, so the logging and pruning run only on entry.
            Hold(c);
            if (!s_soft.Add(c)) return;
            if (s_wanderSeen.Add(Utils.GetPrefabName(c.gameObject)))
                PackBeastsPlugin.Log.LogInfo("Riding: the " + Utils.GetPrefabName(c.gameObject) + " walks around on its own now (no steering for " +
                    (WanderAfter != null ? WanderAfter.Value : 0f).ToString("0") + " s); it turns only to walk somewhere or to fight.");
            if (s_walkWish.Count > 32)
                foreach (Character gone in s_walkWish.Keys.Where(k => k == null).ToList()) s_walkWish.Remove(gone);
            if (s_soft.Count > 32) s_soft.RemoveWhere(k => k == null);
            if (s_stalled.Count > 32) s_stalled.RemoveWhere(k => k == null);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        private static void WantsToWalk(BaseAI __instance)
        {
            // Records the AI's walk requests for wandering mounts only.
            if (s_soft.Count == 0) return;
            try
            {
                Character c = AiCharacter(__instance);
                if (c != null && s_soft.Contains(c)) s_walkWish[c] = Time.time;
            }
            catch { }
        }

        private static bool FreeToTurn(Character c)
        {
            // Turning is allowed while attacking, within 0.3 s of a walk request, with a target
            // creature, or while alerted.
            if (c.InAttack()) return true;
            float at;
            if (s_walkWish.Count > 0 && s_walkWish.TryGetValue(c, out at) && Time.time - at < 0.3f) return true;
            BaseAI ai = c.GetBaseAI();
            MonsterAI monster = ai as MonsterAI;
            if ((object)monster != null && monster.GetTargetCreature() != null) return true;
            return ai != null && ai.IsAlerted();
        }

        private static void WatchSpin(Character c)
        {
            SpinWatch watch;
            if (!s_spin.TryGetValue(c, out watch)) s_spin[c] = watch = new SpinWatch();
            // When SpinWatch.Turned reports true for the current yaw and position, wandering ends:
            // the mount is stalled, holds its current yaw and stops.
            if (!watch.Turned(c.transform.eulerAngles.y, c.transform.position, Time.time)) return;
            s_soft.Remove(c);
            s_spin.Remove(c);
            s_stalled.Add(c);
            s_hold[c] = Flat(c.transform.rotation);
            c.GetBaseAI()?.StopMoving();
            TurnSeen(c, "it turned round on the spot while walking around on its own, so it stands still until you steer it");
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static void SteeringNow()
        {
            // Priority.First sets the flag before any other UpdateRiding prefix runs, including
            // ClimbWhileMoving.
            s_steering = true;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static void SteeringDone()
        {
            s_steering = false;
        }

        // a steered mount keeps moving while it turns, slower the sharper the turn
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        private static void TurnOnTheMove(BaseAI __instance, Vector3 dir, bool run)
        {
            // Only inside UpdateRiding. The move direction becomes the mount's current flat
            // forward scaled by OnTheMove, keeping the asked vertical part, so the mount keeps
            // going where it faces while its rotation catches up.
            if (!s_steering || SmoothTurns == null || !SmoothTurns.Value) return;
            try
            {
                Character c = AiCharacter(__instance);
                if (c == null) return;
                Vector3 wanted = new Vector3(dir.x, 0f, dir.z);
                Vector3 ahead = c.transform.forward;
                ahead.y = 0f;
                if (wanted.sqrMagnitude < 0.0001f || ahead.sqrMagnitude < 0.0001f) return;
                ahead.Normalize();
                Vector3 move = ahead * OnTheMove(Vector3.Angle(wanted, ahead));
                move.y = dir.normalized.y;
                c.SetMoveDir(move);
                c.SetRun(run);
            }
            catch { }
        }

        internal static float OnTheMove(float angle)
        {
            // Full speed up to 30° off, nothing from 150°: 90° gives 0.5, 120° gives 0.25.
            return 1f - Mathf.Clamp01((angle - 30f) / 120f);
        }

        internal static bool Holding(Character c)
        {
            // For other code: whether this mount's facing is pinned right now.
            return c != null && s_hold.Count > 0 && s_hold.ContainsKey(c);
        }

        private static void Face(Character c, Vector3 flat)
        {
            // Turns at once: the rotation is set directly, and a held facing is updated so
            // KeepFacing doesn't turn it back.
            Quaternion wanted = Quaternion.LookRotation(flat);
            if (s_hold.ContainsKey(c)) s_hold[c] = wanted;
            s_ownTurn = true;
            try { c.SetLookDir(flat, 0f); }
            finally { s_ownTurn = false; }
            c.transform.rotation = wanted;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        private static void KeepFacing(Character __instance)
        {
            // Prefix on UpdateRotation that writes the held yaw into m_lookYaw, which the game
            // then turns towards. A wandering mount free to turn instead moves its hold to its
            // current yaw and is watched for spinning.
            Quaternion held;
            if (s_hold.Count == 0 || !s_hold.TryGetValue(__instance, out held)) return;
            try
            {
                if (s_soft.Count > 0 && s_soft.Contains(__instance) && FreeToTurn(__instance))
                {
                    s_hold[__instance] = Flat(__instance.transform.rotation);
                    WatchSpin(__instance);
                    return;
                }
                LookYaw(__instance) = held;
                // Diagnostic only: logs when the body ended up more than 25° from the hold anyway.
                if (s_turnLogged < 8 && Time.time >= s_nextTurnLog && Quaternion.Angle(Flat(__instance.transform.rotation), held) > 25f)
                    TurnSeen(__instance, "its body was turned " + Quaternion.Angle(Flat(__instance.transform.rotation), held).ToString("0") + " degrees (not by its look)");
            }
            catch { }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "SetLookDir")]
        private static void WhoTurns(Character __instance, Vector3 dir)
        {
            // Diagnostic only: when something else sets a look more than 10° from the held facing,
            // up to four callers are logged, at most eight lines a second apart.
            if (s_hold.Count == 0 || s_ownTurn || s_turnLogged >= 8 || Time.time < s_nextTurnLog) return;
            Quaternion held;
            if (!s_hold.TryGetValue(__instance, out held)) return;
            try
            {
                Vector3 flat = dir;
                flat.y = 0f;
                if (flat.sqrMagnitude < 0.0001f || Vector3.Angle(held * Vector3.forward, flat) < 10f) return;
                // Two frames are skipped, so the list starts at the code that called SetLookDir.
                StackFrame[] frames = new StackTrace(2, false).GetFrames();
                List<string> callers = new List<string>();
                if (frames != null)
                {
                    foreach (StackFrame frame in frames)
                    {
                        MethodBase method = frame.GetMethod();
                        if (method == null) continue;
                        callers.Add((method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name);
                        if (callers.Count >= 4) break;
                    }
                }
                TurnSeen(__instance, "turned by " + string.Join(" < ", callers));
            }
            catch { }
        }

        private static void TurnSeen(Character c, string what)
        {
            // Pushes the next log a second ahead even for text already seen, which is what
            // rate-limits the callers.
            s_nextTurnLog = Time.time + 1f;
            string key = Utils.GetPrefabName(c.gameObject) + "|" + what;
            if (!s_turnSeen.Add(key)) return;
            s_turnLogged++;
            PackBeastsPlugin.Log.LogInfo("Riding: the standing " + Utils.GetPrefabName(c.gameObject) + " keeps its facing; " + what + ".");
        }

        // a creature that talks to players turns to the nearest one, which under a rider is the rider: kept from it
        [HarmonyPrefix]
        [HarmonyPatch(typeof(NpcTalk), "Update")]
        private static void TalkKeepsFacing(NpcTalk __instance, out Vector3 __state)
        {
            // Vector3.zero in __state means nothing to restore. A null HoldFacing counts as on.
            // For a ridden talker, its look before NpcTalk.Update is saved.
            __state = Vector3.zero;
            try
            {
                if (HoldFacing != null && !HoldFacing.Value) return;
                Character talker = TalkCharacter(__instance);
                if (talker != null && Ridden(talker)) __state = talker.GetLookDir();
            }
            catch (Exception) { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(NpcTalk), "Update")]
        private static void TalkKeptFacing(NpcTalk __instance, Vector3 __state)
        {
            // If NpcTalk.Update turned the ridden talker, its earlier look is put back in the same
            // frame.
            if (__state == Vector3.zero) return;
            try
            {
                Character talker = TalkCharacter(__instance);
                if (talker != null && talker.GetLookDir() != __state) talker.SetLookDir(__state, 0f);
            }
            catch (Exception) { }
        }

        internal static bool Ridden(Character c)
        {
            // Tamed, with a saddle that has a valid user.
            if (c == null || !c.IsTamed()) return false;
            Tameable tame = c.GetComponent<Tameable>();
            return tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser();
        }

        internal static void PatchOthers(Harmony harmony)
        {
            // Each PatchAll has its own try, so one class failing leaves the others patched. The
            // other plugin is hooked with late false so a later call can try again.
            try { harmony.PatchAll(typeof(MountPace)); }
            catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Riding speeds and swimming without tiring couldn't be set up: " + e.Message); }
            FileLog.Info(PackBeastsPlugin.Log, "Riding acceleration " + MountPace.AheadTime.ToString("0.##") + " s, Sideways acceleration " + MountPace.SideTime.ToString("0.##") + " s (0 = as quick as the creature itself): set up in " + MountPace.EasePlaces + " of the game's 3 movement steps (walking, swimming, flying).");

            try { harmony.PatchAll(typeof(MountWatch)); }
            catch (Exception e) { PackBeastsPlugin.Log.LogWarning("The riding watch (log) couldn't be set up: " + e.Message); }

            try { harmony.PatchAll(typeof(HoldForward)); HoldForward.TellStart(); }
            catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Hold forward to move couldn't be set up, so a ridden creature keeps going after one press of forward, as in the game: " + e.Message); }

            HookGoodestBoy(harmony, false);
        }

        // GoodestBoy's dog runs its own fetching AI instead of the game's; while someone rides it, the game's AI steers it
        internal static void HookGoodestBoy(Harmony harmony, bool late)
        {
            // late false: if the plugin isn't loaded yet, nothing is settled and a later call may
            // retry. late true, success or any error: settled for good.
            if (s_dogLooked || harmony == null) return;
            try
            {
                BepInEx.PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(GoodestBoyGuid, out info) || info == null || info.Instance == null)
                {
                    if (late) s_dogLooked = true;
                    return;
                }
                s_dogLooked = true;
                Assembly asm = info.Instance.GetType().Assembly;
                Type fetch = asm.GetType("GoodestBoy.Patches.FetchAI", false);
                MethodInfo update = fetch != null ? AccessTools.Method(fetch, "UpdateAI", new[] { typeof(float) }) : null;
                if (update == null)
                {
                    PackBeastsPlugin.Log.LogWarning("GoodestBoy " + info.Metadata.Version + " found, but not its dog's FetchAI.UpdateAI(float) (tested with 0.3.7), so its dog can't be ridden.");
                    return;
                }

                // The prefix replaces the dog's fetching update while it is ridden (see
                // RideOtherAI).
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(Riding), "RideOtherAI"));

                s_waitType = asm.GetType("GoodestBoy.Patches.GoodestBoyWait", false);
                s_isWaiting = s_waitType != null ? AccessTools.Method(s_waitType, "IsWaiting", Type.EmptyTypes) : null;
                s_toggleWait = s_waitType != null ? AccessTools.Method(s_waitType, "ToggleWait", Type.EmptyTypes) : null;
                // IsWaiting is only kept if it returns bool, because StopWaiting casts its result.
                if (s_isWaiting != null && s_isWaiting.ReturnType != typeof(bool)) s_isWaiting = null;

                FileLog.Info(PackBeastsPlugin.Log, "GoodestBoy " + info.Metadata.Version + " found" + (late ? " after every mod loaded" : "") + ": its dog can be ridden (its fetching pauses while someone rides it)" +
                    (s_isWaiting != null && s_toggleWait != null ? "; getting on a dog told to wait lets it go." : "; its \"wait\" wasn't found, so a dog told to wait stays put under a rider."));
            }
            catch (Exception e)
            {
                s_dogLooked = true;
                PackBeastsPlugin.Log.LogWarning("GoodestBoy found but its dog can't be made rideable: " + e.Message);
            }
        }

        private static bool RideOtherAI(MonoBehaviour __instance, float dt)
        {
            // Prefix on the other plugin's UpdateAI. While the dog is ridden, owned by this game
            // and has a MonsterAI, it runs MonsterAI.UpdateAI itself and skips the original;
            // otherwise the original runs. Logs at most three lines.
            try
            {
                Tameable tame = __instance.GetComponent<Tameable>();
                if (tame == null || tame.m_saddle == null || !tame.m_saddle.HaveValidUser()) return true;
                ZNetView view = __instance.GetComponent<ZNetView>();
                MonsterAI ai = __instance.GetComponent<MonsterAI>();
                if (view == null || !view.IsOwner() || ai == null) return true;

                if (s_dogLogs < 3 && (!ReferenceEquals(__instance, s_dogLast) || Time.time - s_dogLastAt > 30f))
                {
                    s_dogLogs++;
                    PackBeastsPlugin.Log.LogInfo("Riding GoodestBoy's " + Utils.GetPrefabName(__instance.gameObject) + ": its fetching waits and the game's own AI steers it for its rider (the game's AI was " + (ai.enabled ? "on" : "off, as GoodestBoy keeps it") + ").");
                }
                s_dogLast = __instance; s_dogLastAt = Time.time;
                ai.UpdateAI(dt);
                return false;
            }
            catch { return true; }
        }

        // getting on a dog told to wait lets it go
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
        private static void StopWaiting(Player __instance, IDoodadController shipControl)
        {
            try
            {
                // Getting on a dog whose wait component reports waiting toggles that wait off,
                // through the reflected methods.
                if (s_waitType == null || s_isWaiting == null || s_toggleWait == null ||
                    __instance != Player.m_localPlayer) return;
                Sadle sadle = shipControl as Sadle;
                if ((object)sadle == null) return;
                Character mount = sadle.GetCharacter();
                Component fetch = mount != null ? mount.GetComponent(s_waitType) : null;
                if (fetch != null && (bool)s_isWaiting.Invoke(fetch, null))
                {
                    s_toggleWait.Invoke(fetch, null);
                    if (s_waitLogs++ < 3)
                        PackBeastsPlugin.Log.LogInfo("Riding GoodestBoy's " + Utils.GetPrefabName(mount.gameObject) + ": it was told to wait, so getting on let it go.");
                }
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Letting a waiting dog go failed: " + e.Message); }
        }

        // ---------------------------------------------------------------- the animal's own attacks

        // a mount's own attacks it can use, quickest first; if none of those are left, any weapon with harm in it
        internal static List<ItemDrop.ItemData> MouseAttacks(Character c)
        {
            Humanoid h = c as Humanoid;
            if (h == null || h.GetInventory() == null) return new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> weapons = h.GetInventory().GetAllItems().Where(i => i != null && i.IsWeapon()
                && i.HavePrimaryAttack()).ToList();
            // Ordered by attack interval, then Strength, then name (ordinal), so the same
            // inventory gives the same order every call; the rotation indices and the three-button
            // mapping rely on it.
            List<ItemDrop.ItemData> usable = weapons.Where(i => Usable(i, c)).ToList();
            if (usable.Count == 0)
                usable = weapons.Where(i => i.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && DoesHarm(i)).ToList();
            return usable.OrderBy(i => i.m_shared.m_aiAttackInterval).ThenBy(Strength).ThenBy(NameOf, StringComparer.Ordinal).ToList();
        }

        internal static int MouseAbilities(Character c)
        {
            // 1 to 3 abilities go on the mouse. Returns 0 for none, for more than three, or when
            // either setting is off.
            if (c == null || (ThreeOnMouse != null && !ThreeOnMouse.Value) || (Actions != null && !Actions.Value)) return 0;
            int n = Abilities.For(c).Count;
            return n >= 1 && n <= 3 ? n : 0;
        }

        internal static bool ThreeButtons(Character c)
        {
            // True only when the abilities aren't on the mouse and there are exactly three
            // attacks. A null ThreeOnMouse or Actions counts as on.
            return c != null && (ThreeOnMouse == null || ThreeOnMouse.Value) && (Actions == null || Actions.Value) &&
                   MouseAbilities(c) == 0 && MouseAttacks(c).Count == 3;
        }

        private static bool Attack(Character c, Vector3 look, int button)
        {
            // button 0 is left, 1 right, 2 middle. Runs on the owner from Act and returns whether
            // an attack started.
            Humanoid h = c as Humanoid;
            if (h == null || h.InAttack() || h.GetInventory() == null) return false;
            // A log flagged on the ZDO but missing from the inventory is given back before the
            // attacks are listed.
            EnsureLog(h);

            List<ItemDrop.ItemData> usable = MouseAttacks(c);
            if (usable.Count == 0) return false;
            ItemDrop.ItemData item;
            // three attacks: one button each, left the first, right the second and the middle click the third
            if (usable.Count == 3 && (ThreeOnMouse == null || ThreeOnMouse.Value))
            {
                ListThree(c, usable);
                // The button picks its own attack; a button past 2 is clamped to 2.
                item = usable[Mathf.Clamp(button, 0, 2)];
            }
            else
            {
                bool heavy = button != 0;
                List<ItemDrop.ItemData> quick, slow;
                // Split sorts the same way as MouseAttacks.
                Split(usable, i => i.m_shared.m_aiAttackInterval, Strength, NameOf, out quick, out slow);
                ListOnce(c, quick, slow);
                List<ItemDrop.ItemData> set = heavy ? slow : quick;

                // each button takes turns between its own attacks
                int id = c.GetInstanceID();
                int[] at;
                // Each set takes turns. With quick [A, B], presses give A, B, A. Mod wraps an
                // index left over from a larger set. Split gives two non-empty sets whenever there
                // is at least one attack.
                if (!s_turns.TryGetValue(id, out at)) s_turns[id] = at = new int[2];
                int side = heavy ? 1 : 0;
                item = set[Mod(at[side], set.Count)];
                at[side] = Mod(at[side] + 1, set.Count);
            }
            // The item is equipped only if not already held. The second check catches an equip
            // that didn't take.
            if (item != h.GetCurrentWeapon()) h.EquipItem(item, false);
            if (item != h.GetCurrentWeapon())
            {
                Failed(c, item, "it couldn't take it up (it holds " + (h.GetCurrentWeapon() != null ? NameOf(h.GetCurrentWeapon()) : "nothing") + ")");
                return false;
            }

            Vector3 flat = new Vector3(look.x, 0f, look.z);
            // The mount turns to the look direction at once before attacking.
            if (flat.sqrMagnitude > 0.01f) { flat.Normalize(); Face(c, flat); }
            RememberAim(c, look);
            if (h.StartAttack(null, false)) return true;

            Failed(c, item, WhyNot(h, item));
            return false;
        }

        private static bool UseAbility(Character c, Vector3 look, int index)
        {
            Humanoid h = c as Humanoid;
            // Like Attack, but in Abilities.Of order and by index. A friend spell faces and aims
            // at its friend when that friend is more than 1 m away across the ground; otherwise it
            // goes along the look.
            if (h == null || h.InAttack() || h.GetInventory() == null) return false;
            List<KeyValuePair<ItemDrop.ItemData, Abilities.Kind>> abilities = Abilities.Of(h);
            if (index < 0 || index >= abilities.Count) return false;
            ItemDrop.ItemData item = abilities[index].Key;
            if (item != h.GetCurrentWeapon()) h.EquipItem(item, false);
            if (item != h.GetCurrentWeapon())
            {
                Failed(c, item, "it couldn't take it up (it holds " + (h.GetCurrentWeapon() != null ? NameOf(h.GetCurrentWeapon()) : "nothing") + ")");
                return false;
            }

            // a spell for friends goes to the one under the crosshair, or to the rider
            Character friend = abilities[index].Value == Abilities.Kind.Friend ? Abilities.FriendTarget(c) : null;
            Vector3 towards = look;
            if (friend != null && friend != c)
            {
                Vector3 to = friend.transform.position - c.transform.position;
                // sqrMagnitude above 1 means more than 1 m apart on the flat.
                if (new Vector3(to.x, 0f, to.z).sqrMagnitude > 1f) towards = to;
            }
            Vector3 flat = new Vector3(towards.x, 0f, towards.z);
            if (flat.sqrMagnitude > 0.01f) { flat.Normalize(); Face(c, flat); }
            if (friend != null) AimAt(c, friend.GetCenterPoint());
            else RememberAim(c, look);
            // The friend, if any, is passed to StartAttack as the target.
            if (h.StartAttack(friend, false)) return true;

            Failed(c, item, WhyNot(h, item));
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void AbilityKeyPressed(Player __instance)
        {
            // The first of the mount's ability keys pressed this frame goes through Try like a
            // click, with the same stamina check.
            try
            {
                Sadle sadle;
                if (!NumberKeysRide(__instance, out sadle)) return;
                if (Typing()) return;
                int count = Abilities.For(sadle.GetCharacter()).Count;
                for (int i = 0; i < count; i++)
                {
                    if (UnityInput.Current.GetKeyDown(Abilities.KeyFor(i)))
                    {
                        Try(__instance, sadle, ActAbility + i, __instance.GetLookDir());
                        break;
                    }
                }
            }
            catch (Exception ex) { PackBeastsPlugin.Log.LogDebug("The ability keys failed: " + ex.Message); }
        }

        // the number keys the mount has abilities for don't use the hotbar while riding
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UseHotbarItem")]
        private static bool HotbarWhileRiding(Player __instance, int index)
        {
            // Hotbar slots 1 to the ability count are blocked while riding; the rest pass. With
            // three abilities, 1 to 3 are blocked and 4 onwards still use the hotbar.
            try
            {
                Sadle sadle;
                if (!NumberKeysRide(__instance, out sadle)) return true;
                return index < 1 || index > Abilities.For(sadle.GetCharacter()).Count;
            }
            catch { return true; }
        }

        private static bool NumberKeysRide(Player player, out Sadle sadle)
        {
            // Only a Humanoid mount has abilities here.
            sadle = null;
            if (AbilityKeys == null || !AbilityKeys.Value || Actions == null || !Actions.Value) return false;
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            sadle = player.GetDoodadController() as Sadle;
            return sadle != null && sadle.GetCharacter() is Humanoid;
        }

        private static void Failed(Character c, ItemDrop.ItemData item, string why)
        {
            // Logs once per prefab, item and reason, sharing s_listed with ListOnce and ListThree,
            // whose keys have a different shape.
            string key = Utils.GetPrefabName(c.gameObject) + "|" + NameOf(item) + "|" + why;
            if (!s_listed.Add(key)) return;
            PackBeastsPlugin.Log.LogInfo("Riding a " + Utils.GetPrefabName(c.gameObject) + ": " + NameOf(item) + " didn't start: " + why + ".");
        }

        private static string WhyNot(Humanoid h, ItemDrop.ItemData item)
        {
            // The first matching reason is returned, in this order; "the game said no" when none
            // applies.
            if (h.InAttack()) return "it was still in an attack";
            if (h.InDodge()) return "it was dodging";
            if (!h.CanMove()) return "it couldn't move";
            if (h.IsStaggering()) return "it was staggered";
            if (h.InMinorAction()) return "it was busy";
            Attack attack = item.m_shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return "the attack has no animation";
            if (attack.m_attackEitr > 0f) return "the attack needs eitr (" + attack.m_attackEitr + ")";
            if (!string.IsNullOrEmpty(item.m_shared.m_ammoType)) return "the attack needs ammo (" + item.m_shared.m_ammoType + ")";
            if (attack.m_requiresReload) return "the attack needs reloading";
            if (attack.m_cantUseInDungeon && h.InInterior()) return "the attack can't be used indoors";
            if (attack.m_attackHealth > 0f) return "the attack costs health";
            return "the game said no";
        }

        private static int Mod(int a, int n)
        {
            // Non-negative remainder, 0 for n of 0 or less: Mod(-1, 3) = 2, Mod(5, 3) = 2.
            return n > 0 ? (a % n + n) % n : 0;
        }

        // an attack on enemies with harm in it that the creature uses where it is (flying or walking)
        private static bool Usable(ItemDrop.ItemData i, Character c)
        {
            // Enemy-targeted, harmful, and meant for the creature's current state: flying attacks
            // while flying, walking ones otherwise.
            ItemDrop.ItemData.SharedData shared = i.m_shared;
            if (shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy || !DoesHarm(i)) return false;
            if (c.IsFlying() ? !shared.m_aiWhenFlying : !shared.m_aiWhenWalking) return false;
            return true;
        }

        /// <summary>
        /// Any damage type counts, chop and pickaxe included, and so does any attack with a
        /// projectile.
        /// </summary>
        internal static bool DoesHarm(ItemDrop.ItemData i)
        {
            HitData.DamageTypes d = i.m_shared.m_damages;
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe + d.m_fire + d.m_frost +
                   d.m_lightning + d.m_poison + d.m_spirit > 0f ||
                   (i.m_shared.m_attack != null && i.m_shared.m_attack.m_attackProjectile != null);
        }

        /// <summary>
        /// The same sum without chop and pickaxe; it only orders attacks.
        /// </summary>
        internal static float Strength(ItemDrop.ItemData i)
        {
            HitData.DamageTypes d = i.m_shared.m_damages;
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        internal static string NameOf(ItemDrop.ItemData i)
        {
            // The drop prefab's name first, then the shared name, then "".
            if (i.m_dropPrefab != null) return i.m_dropPrefab.name;
            return i.m_shared.m_name ?? "";
        }

        // quick and heavy: sorted by how often the creature uses each, cut at the widest gap of half a second
        // or more between them, else in half
        internal static void Split<T>(List<T> attacks, Func<T, float> interval, Func<T, float> strength, Func<T, string> name,
            out List<T> quick, out List<T> heavy)
        {
            // Intervals 1, 1.2, 3, 4 have gaps 0.2, 1.8 and 1.0. The widest, 1.8, comes before
            // index 2, so quick is the first two. Intervals 1, 1.1, 1.2 have no gap of 0.5 or
            // more, so the cut stays at (3 + 1) / 2 = 2. A single attack is both quick and heavy.
            List<T> sorted = attacks.OrderBy(interval).ThenBy(strength).ThenBy(name, StringComparer.Ordinal).ToList();
            if (sorted.Count <= 1) { quick = sorted; heavy = sorted; return; }

            int cut = (sorted.Count + 1) / 2;
            float widest = 0f;
            for (int i = 1; i < sorted.Count; i++)
            {
                float g = interval(sorted[i]) - interval(sorted[i - 1]);
                if (g > widest + 0.0001f) { widest = g; if (g >= 0.5f) cut = i; }
            }
            quick = sorted.Take(cut).ToList();
            heavy = sorted.Skip(cut).ToList();
        }

        private static void ListThree(Character c, List<ItemDrop.ItemData> three)
        {
            // Logged once per prefab and set of three.
            string key = Utils.GetPrefabName(c.gameObject) + "|3|" + string.Join(",", three.Select(NameOf));
            if (!s_listed.Add(key)) return;
            PackBeastsPlugin.Log.LogInfo("Riding a " + Utils.GetPrefabName(c.gameObject) + ": left click = " + NameOf(three[0]) +
                ", right click = " + NameOf(three[1]) + ", middle button = " + NameOf(three[2]) + ".");
        }

        private static void ListOnce(Character c, List<ItemDrop.ItemData> quick, List<ItemDrop.ItemData> heavy)
        {
            // Logged once per prefab and split.
            string key = Utils.GetPrefabName(c.gameObject) + "|" + string.Join(",", quick.Concat(heavy).Select(NameOf));
            if (!s_listed.Add(key)) return;
            Func<List<ItemDrop.ItemData>, string> seq = l =>
                string.Join(", ", l.Select(i => NameOf(i) + " (every " + i.m_shared.m_aiAttackInterval.ToString("0.#") + " s)"));
            PackBeastsPlugin.Log.LogInfo("Riding a " + Utils.GetPrefabName(c.gameObject) + ": left click = " + seq(quick) + "; right click = " + seq(heavy) + ".");
        }

        // ---------------------------------------------------------------- stamina

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Sadle), "UpdateStamina")]
        private static void Refill(Sadle __instance)
        {
            // Prefix on UpdateStamina that rewrites the saddle's rates from the settings each
            // call; the originals are captured the first time.
            try
            {
                if (RefillTime == null) return;
                int id = __instance.GetInstanceID();
                if (RunStamina != null)
                {
                    if (!s_ownDrain.TryGetValue(id, out Vector2 drain))
                        s_ownDrain[id] = drain = new Vector2(__instance.m_runStaminaDrain, __instance.m_swimStaminaDrain);
                    float run = RunStamina.Value;
                    // A setting of 0 restores the saddle's own run and swim drain.
                    if (run <= 0f) { __instance.m_runStaminaDrain = drain.x; __instance.m_swimStaminaDrain = drain.y; }
                    else __instance.m_runStaminaDrain = __instance.m_swimStaminaDrain = DrainFor(__instance.m_maxStamina, run);
                }
                if (!s_ownRegen.TryGetValue(id, out Vector2 regen))
                    s_ownRegen[id] = regen = new Vector2(__instance.m_staminaRegen, __instance.m_staminaRegenHungry);
                float seconds = RefillTime.Value;
                if (seconds <= 0f) { __instance.m_staminaRegen = regen.x; __instance.m_staminaRegenHungry = regen.y; return; }
                float fed = RegenFor(__instance.m_maxStamina, seconds);
                __instance.m_staminaRegen = fed;
                // A hungry mount refills at half the fed rate, taking twice as long.
                __instance.m_staminaRegenHungry = fed * 0.5f;
            }
            catch (Exception) { }
        }

        internal static float RegenFor(float maxStamina, float seconds)
        {
            // full × ln 2 / seconds: 100 stamina and 15 s give about 4.62 a second. Seconds under
            // 1 count as 1.
            return Math.Max(0f, maxStamina) * Mathf.Log(2f) / Math.Max(1f, seconds);
        }

        internal static float DrainFor(float maxStamina, float percentPerSecond)
        {
            // 150 stamina at 3 percent gives 4.5 a second.
            return Math.Max(0f, maxStamina) * Math.Max(0f, percentPerSecond) / 100f;
        }

        // ---------------------------------------------------------------- logs

        internal static bool IsLogName(string name)
        {
            // Any name containing "log_swing", ignoring case.
            return !string.IsNullOrEmpty(name) && name.IndexOf("log_swing", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsLogItem(ItemDrop.ItemData i)
        {
            return i != null && i.m_dropPrefab != null && IsLogName(i.m_dropPrefab.name);
        }

        // the log weapons a creature's kind carries in the game: a random set with a log in it, or the log swings
        // named after its punch
        private static LogKit KitFor(Humanoid h)
        {
            // Never for players. Cached per prefab name, a null answer included.
            if (h == null || h is Player) return null;
            string name = Utils.GetPrefabName(h.gameObject);
            LogKit kit;
            if (s_kits.TryGetValue(name, out kit)) return kit;
            kit = null;
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                Humanoid kind = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                if (kind != null && kind.m_randomSets != null)
                {
                    foreach (Humanoid.ItemSet set in kind.m_randomSets)
                    {
                        if (set?.m_items == null) continue;
                        // The first random set of the kind's prefab that holds a log becomes the
                        // kit, with ReplaceAll.
                        if (set.m_items.Any(g => g != null && IsLogName(g.name)))
                        {
                            kit = new LogKit
                            {
                                Items = set.m_items.Where(g => g != null && g.GetComponent<ItemDrop>() != null).ToList(),
                                ReplaceAll = true
                            };
                            break;
                        }
                    }
                }
                if (kit == null && ObjectDB.instance != null && h.GetInventory() != null)
                {
                    foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
                    {
                        string pw = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                        // Otherwise each "…punch" weapon gives a stem: "Xpunch" looks up
                        // "Xlog_swing_h" and "Xlog_swing_v", and the ones found in ObjectDB become
                        // the kit.
                        if (pw == null || !pw.EndsWith("punch", StringComparison.OrdinalIgnoreCase)) continue;
                        string stem = pw.Substring(0, pw.Length - "punch".Length);
                        List<GameObject> logs = new[] { stem + "log_swing_h", stem + "log_swing_v" }
                            .Select(n => ObjectDB.instance.GetItemPrefab(n))
                            .Where(g => g != null && g.GetComponent<ItemDrop>() != null).ToList();
                        if (logs.Count > 0)
                        {
                            kit = new LogKit { Items = logs, ReplaceAll = false };
                            break;
                        }
                    }
                }
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Looking for a log set failed: " + e.Message); }
            // Stored even when null, so kinds without logs aren't searched again.
            s_kits[name] = kit;
            if (kit != null)
                PackBeastsPlugin.Log.LogInfo("A ridden " + name + " can pick up logs (" + string.Join(", ", kit.Items.Select(g => g.name)) + ").");
            return kit;
        }

        internal static bool CanHoldLog(Humanoid h)
        {
            // Also false when Trolls pick up logs is off.
            return Logs != null && Logs.Value && KitFor(h) != null;
        }

        internal static bool HasLog(Humanoid h)
        {
            // The ZDO flag or a log item in the inventory.
            if (h == null) return false;
            ZNetView view = h.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null && view.GetZDO().GetBool(LogKey)) return true;
            return h.GetInventory() != null && h.GetInventory().GetAllItems().Any(IsLogItem);
        }

        private static void GiveLog(Humanoid h)
        {
            // Owner only: the ZDO flag is set first so the log survives a reload, then the items
            // are given and equipped.
            if (h == null || !CanHoldLog(h)) return;
            ZNetView view = h.GetComponent<ZNetView>();
            if (view == null || !view.IsOwner() || view.GetZDO() == null) return;
            view.GetZDO().Set(LogKey, true);
            ApplyLog(h, true);
        }

        private static void EnsureLog(Humanoid h)
        {
            // Gives the log back when the flag is set but no log item is held.
            ZNetView view = h.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null || !view.GetZDO().GetBool(LogKey)) return;
            if (h.GetInventory().GetAllItems().Any(IsLogItem)) return;
            ApplyLog(h, false);
        }

        private static void ApplyLog(Humanoid h, bool equip)
        {
            // Does nothing if a log item is already held. Punches, or every weapon with
            // ReplaceAll, are unequipped and removed; the list is copied first so the inventory
            // isn't changed while it is enumerated. Each kit prefab is then given through
            // GiveDefaultItem.
            LogKit kit = KitFor(h);
            Inventory inv = h.GetInventory();
            if (kit == null || inv == null || GiveItemMethod == null) return;
            if (inv.GetAllItems().Any(IsLogItem)) return;
            // the log takes the punch's place (or every weapon's, for a kind whose set has the log)
            foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => i != null && i.IsWeapon()).ToList())
            {
                string pw = i.m_dropPrefab != null ? i.m_dropPrefab.name : "";
                if (kit.ReplaceAll || pw.EndsWith("punch", StringComparison.OrdinalIgnoreCase))
                {
                    if (h.IsItemEquiped(i)) h.UnequipItem(i, false);
                    inv.RemoveItem(i);
                }
            }
            foreach (GameObject log in kit.Items) GiveItemMethod.Invoke(h, new object[] { log });

            // The first log item in the inventory is equipped when asked.
            ItemDrop.ItemData swung = inv.GetAllItems().FirstOrDefault(IsLogItem);
            if (equip && swung != null) h.EquipItem(swung, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
        private static void LogAfterLoad(Humanoid __instance)
        {
            // GiveDefaultItems rebuilds a creature's items, for example when it loads, so a
            // flagged log is given back right after it.
            try
            {
                if (__instance is Player) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || view.GetZDO() == null || !view.GetZDO().GetBool(LogKey)) return;
                ApplyLog(__instance, true);
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Giving a log back failed: " + e.Message); }
        }

        internal static Humanoid LogMount(out Sadle sadle)
        {
            // The local player's mount, if it can hold a log.
            sadle = null;
            Sadle s = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetDoodadController() as Sadle;
            if (s == null) return null;
            Humanoid h = s.GetCharacter() as Humanoid;
            if (!CanHoldLog(h)) return null;
            sadle = s;
            return h;
        }

        internal static bool TakeLog(GameObject log)
        {
            // On the rider's game: the mount's owner is sent ActLog, and this game takes ownership
            // of the log and destroys it through ZNetScene. Returns false, leaving the log, when
            // the mount already has one.
            Sadle sadle;
            Humanoid h = LogMount(out sadle);
            if (h == null || HasLog(h) || log == null) return false;
            ZNetView view = log.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid() || ZNetScene.instance == null) return false;
            Send(sadle, ActLog, Vector3.zero, 0f);
            if (!view.IsOwner()) view.ClaimOwnership();
            ZNetScene.instance.Destroy(view.gameObject);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, h.GetHoverName() + " picks up the log");
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdateHover")]
        private static void Hover(Player __instance)
        {
            // Postfix on UpdateHover that replaces what the game decided the player is looking at
            // while riding.
            try
            {
                if (__instance != Player.m_localPlayer) return;
                Sadle sadle = __instance.GetDoodadController() as Sadle;
                if (sadle == null) return;

                bool things = UseThings != null && UseThings.Value && FindHover != null;
                Humanoid logCarrier = CanHoldLog(sadle.GetCharacter() as Humanoid) ? (Humanoid)sadle.GetCharacter() : null;
                if (!things && logCarrier == null) return;

                Tameable tame = sadle.GetTameable();
                Transform mount = tame != null ? tame.transform : null;
                GameObject hover = null;
                Character hoverChar = null;
                if (things)
                {
                    // FindHoverObject fills its two out arguments, which are read back from the
                    // array.
                    object[] args = { null, null };
                    FindHover.Invoke(__instance, args);
                    hover = args[0] as GameObject;
                    hoverChar = args[1] as Character;

                    // the mount (and its handle or saddle) is skipped
                    if (mount != null && hover != null && hover.transform.IsChildOf(mount)) hover = null;
                    if (mount != null && hoverChar != null && hoverChar.transform == mount) hoverChar = null;
                }

                if (logCarrier != null)
                {
                    // A log under the crosshair is found from its TreeLog parent.
                    TreeLog wood = hover != null ? hover.GetComponentInParent<TreeLog>() : null;

                    // with nothing under the crosshair, a log in reach behind the mount's own collider
                    if (wood == null && hover == null) wood = LogInReach(__instance, mount);

                    if (wood != null)
                    {
                        // A LogGrip is added to the log once.
                        if (wood.GetComponent<LogGrip>() == null) wood.gameObject.AddComponent<LogGrip>();
                        hover = wood.gameObject;
                        hoverChar = null;
                    }
                }

                // Written in every case reached here, even with both null, so the result replaces
                // the game's hover.
                Hovering(__instance) = hover;
                HoveringCreature(__instance) = hoverChar;
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Looking around while riding failed: " + e.Message); }
        }

        private static TreeLog LogInReach(Player player, Transform mount)
        {
            // Hits are sorted nearest first, and the first hit that isn't the mount or the rider
            // decides: a TreeLog within LogReach of the mount, or nothing.
            GameCamera cam = GameCamera.instance;
            if (cam == null) return null;
            Vector3 origin = cam.transform.position;
            Vector3 direction = cam.transform.forward;
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, 40f, InteractMask(player), QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                Transform t = hit.collider.transform;
                if (mount != null && t.IsChildOf(mount)) continue;
                if (t.IsChildOf(player.transform)) continue;
                TreeLog wood = hit.collider.GetComponentInParent<TreeLog>();
                if (wood == null) return null;
                float from = Vector3.Distance(mount != null ? mount.position : player.transform.position, hit.point);
                return from <= LogReach ? wood : null;
            }
            return null;
        }

        // the rider doesn't bend down to pick things up while riding
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "DoInteractAnimation")]
        private static bool NoReachWhileRiding(Humanoid __instance)
        {
            // Skipped only for the local player on a Sadle.
            Player p = __instance as Player;
            return (object)p == null || p != Player.m_localPlayer || !(p.GetDoodadController() is Sadle);
        }
    }
}
