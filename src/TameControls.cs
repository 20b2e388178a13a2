using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PackBeasts;

/// <summary>
/// Controls for tamed creatures. The passive switch makes a creature ignore enemies. "Hold E to ride" lets you hold the use key
/// at a creature with a saddle to get on, with no need to aim at the saddle or the handle. Creatures let out of a Portable Pals
/// stone stay calm for a while and follow whoever let them out.
/// </summary>
internal static class TameControls {
    internal const string Section = "8 - Tamed creatures";

    internal const string KeyPassive = "sylero_pb_passive"; // bool on the creature's ZDO: true = it doesn't start fights
    internal const string KeyCalm = "sylero_pb_calm"; // long on the ZDO: don't start fights until that tick (0 = not calm)
    private const string Rpc = "sylero_pb_temper";

    internal static ConfigEntry<KeyboardShortcut> PassiveKey;
    internal static ConfigEntry<bool> PassiveOn;
    internal static ConfigEntry<bool> HoldRide;
    internal static ConfigEntry<float> CalmSeconds;
    internal static ConfigEntry<bool> FollowReleaser;

    internal const float HoldToRide = 0.4f;

    private static bool s_crouchBefore;

    internal static void Bind(ConfigFile cfg) {
        PassiveOn = cfg.Bind(Section, "Passive switch", true,
            new ConfigDescription("Tamed creatures can be made passive with the Passive key: a passive creature never starts a fight; it ignores enemies, also ones attacking you, and only fights back against what attacks it. " +
                                  "Off: nobody can switch, and every tamed creature fights as in the game (creatures made passive keep the mark for when it's back on).",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        PassiveKey = cfg.Bind(Section, "Passive key", new KeyboardShortcut(KeyCode.E, KeyCode.LeftControl),
            "Look at a tamed creature (or its saddle) and press this to switch it between fighting and passive (see Passive switch). It shows on the creature when you look at it. " +
            "Ctrl is also the game's crouch key: when Ctrl+E switches a creature, the crouch that Ctrl started is undone, and E does nothing else.");
        HoldRide = cfg.Bind("6 - Riding", "Hold E to ride", true,
            "Look anywhere at a creature with a saddle or a riding handle and hold the use key (E) a moment to get on; no need to aim at the saddle or handle. " +
            "A short press still does what it always did (follow / stay, petting). Off: only the saddle or handle gets you on, as in the game. Each player for themselves.");
        CalmSeconds = cfg.Bind(Section, "Calm when released", 15f, new ConfigDescription(
            "Seconds a creature let out of a pal stone (Portable Pals) stays calm after it has grown to full size: it ignores enemies, unless something hits it (then it fights back at once). 0 = it goes for enemies at once, as before.",
            new AcceptableValueRange<float>(0, 600), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        FollowReleaser = cfg.Bind(Section, "Follow when released", true,
            "A creature you let out of a pal stone follows you, as if you told it to follow (press E on it to make it stay). Off: it stays where it lands, as before.");
        // These three entries are also carried over from the older section name, so earlier
        // settings are kept.
        foreach (var c in new ConfigEntryBase[] { PassiveKey, CalmSeconds, FollowReleaser }) {
            Settings.Carry(cfg, c, "10 - Tamed creatures");
        }
    }

    // ----- passive + calm -----

    internal static bool IsPassive(Character c) {
        var nview = c != null ? c.GetComponent<ZNetView>() : null;
        // With the switch off, every creature reads as not passive, but the ZDO flag is kept for
        // when it is turned back on.
        return PassiveOn != null && PassiveOn.Value == false ? false : nview != null && nview.IsValid() && nview.GetZDO().GetBool(KeyPassive, false);
    }

    internal static bool IsCalm(Character c) {
        var nview = c != null ? c.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || ZNet.instance == null) {
            return false;
        }
        // Ticks of ZNet's world time: with CalmSeconds 15 and extra 30, until = now + 45 ×
        // 10,000,000 ticks.
        long until = nview.GetZDO().GetLong(KeyCalm, 0);
        return until != 0 && ZNet.instance.GetTime().Ticks < until;
    }

    [HarmonyPatch(typeof(Tameable), "Awake"), HarmonyPostfix]
    private static void Listen(Tameable __instance) {
        try {
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) {
                return;
            }
            nview.Register<bool>(Rpc, (_, passive) => {
                if (!nview.IsValid() || !nview.IsOwner()) {
                    return;
                }
                nview.GetZDO().Set(KeyPassive, passive);
                if (passive) {
                    var ai = nview.GetComponent<MonsterAI>();
                    if (ai != null) {
                        ForgetTarget(ai);
                    }
                }
            });
        } catch (Exception e) {
            PackBeastsPlugin.Log.LogDebug($"Listening for passive switches failed: {e.Message}");
        }
    }

    /// <summary>The tamed creature (or its saddle) the player is looking at, if any.</summary>
    private static Tameable Looked(Player p) {
        var hover = Hovering(p);
        if (hover == null) {
            return null;
        }
        var tame = hover.GetComponentInParent<Tameable>();
        if (tame == null) {
            var saddle = hover.GetComponentInParent<Sadle>();
            if (saddle == null) {
                var touch = hover.GetComponent<HandleTouch>();
                if (touch != null) {
                    saddle = touch.Saddle;
                }
            }
            tame = saddle != null ? saddle.GetTameable() : null;
        }
        var c = tame != null ? tame.GetComponent<Character>() : null;
        return c != null && c.IsTamed() && !c.IsDead() ? tame : null;
    }

    private static readonly AccessTools.FieldRef<Player, GameObject> Hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");

    [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
    private static void Keys(Player __instance) {
        try {
        if (__instance != Player.m_localPlayer || __instance.IsDead()) {
            return;
        }
        PendingRide(__instance);
        // The pending ride is served before the passive checks, so a held use press still resolves
        // when the switch is off or the player is typing.
        if (PassiveKey == null || (PassiveOn != null && PassiveOn.Value == false) || __instance.GetDoodadController() != null || Typing()) {
            return;
        }
        if (!Riding.Pressed(PassiveKey.Value)) {
            return;
        }
        var tame = Looked(__instance);
        if (tame == null) {
            return;
        }
        var c = tame.GetComponent<Character>();
        var nview = tame.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) {
            return;
        }
        // The new state is the opposite of what this client sees on the ZDO now; two quick presses
        // before the owner's write syncs back can send the same value twice.
        bool passive = !(nview.GetZDO().GetBool(KeyPassive, false));
        nview.InvokeRPC(Rpc, passive);
        // Ctrl+E also fed Ctrl to the game as crouch; undo that toggle so switching a creature
        // leaves the player standing as before.
        UndoCrouch(__instance);
        __instance.Message(MessageHud.MessageType.Center, $"{c.GetHoverName()}{(passive ? " is passive: it won't start fights" : " fights again")}");
        } catch (Exception e) {
            PackBeastsPlugin.Log.LogDebug($"The passive key failed: {e.Message}");
        }
    }

    /// <summary>The passive key is E with modifiers (Ctrl+E by default) and all of its modifiers are held.</summary>
    private static bool PassiveChord() {
        if (PassiveKey == null) {
            return false;
        }
        var k = PassiveKey.Value;
        // Only E chords collide with the use key; a chord on any other key never needs the
        // Interact patches to stand aside.
        if (k.MainKey != KeyCode.E || !k.Modifiers.Any()) {
            return false;
        }
        try {
            return k.Modifiers.All(m => BepInEx.UnityInput.Current.GetKey(m));
        } catch {
            return false;
        }
    }

    // Ctrl is also the crouch key: remember the toggle state on the rising edge ...
    [HarmonyPatch(typeof(Player), "SetControls"), HarmonyPrefix]
    private static void NoteCrouch(Player __instance, bool crouch) {
        if (!crouch || __instance != Player.m_localPlayer) {
            return;
        }
        s_crouchAt = Time.time;
        try {
            s_crouchBefore = CrouchToggled(__instance);
        } catch {
            // best effort
        }
    }

    private static readonly AccessTools.FieldRef<Player, bool> CrouchToggled = AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
    private static float s_crouchAt = -10f;

    /// <summary>... and put it back when the passive key switches a creature.</summary>
    private static void UndoCrouch(Player p) {
        // A crouch edge older than 3 seconds belongs to some other press, so the toggle is left
        // alone.
        if (Time.time - s_crouchAt > 3f) {
            return; // no recent crouch edge from this press
        }
        // Only a chord with a Ctrl modifier can have started a crouch.
        if (PassiveKey == null || !PassiveKey.Value.Modifiers.Any(m => m == KeyCode.LeftControl || m == KeyCode.RightControl)) {
            return;
        }
        try {
            CrouchToggled(p) = s_crouchBefore;
        } catch {
            // best effort
        }
        s_crouchAt = -10f; // consumed: the same crouch edge must not count again
    }

    // a tamed creature (or a wild one on a leash) that gets hit: note the hit and end its calm
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged"), HarmonyPostfix]
    private static void Attacked(MonsterAI __instance, Character attacker) {
        try {
            var mine = AiCharacter(__instance);
            if (mine == null || attacker == null) {
                return;
            }
            if (!mine.IsTamed() && !Leashes.WildOnLeash(mine)) {
                return;
            }
            // A coarse cap: past 512 entries the whole table is cleared rather than trimmed, so
            // older hits can be lost.
            if (s_hits.Count > 512) {
                s_hits.Clear();
            }
            s_hits[mine.GetInstanceID()] = new Hit { By = attacker, At = Time.time };
            // a calm creature that is hit stops being calm
            var nview = mine.GetComponent<ZNetView>();
            // Only the owner writes the ZDO; setting 0 ends the calm for everyone once it syncs.
            if (nview != null && nview.IsValid() && nview.IsOwner() && nview.GetZDO().GetLong(KeyCalm, 0) != 0) {
                nview.GetZDO().Set(KeyCalm, 0L);
            }
        } catch {
        }
    }

    private sealed class Hit {
        public Character By;
        public float At;
    }

    /// <summary>Tamed but passive-switched or calm after a release, or a wild creature on a leash: it won't start fights.</summary>
    internal static bool Quiet(Character c) {
        if (c == null) {
            return false;
        }
        // Tamed creatures go by the passive flag or the calm time; untamed ones only count when on
        // a leash.
        return c.IsTamed() ? IsPassive(c) || IsCalm(c) : Leashes.WildOnLeash(c);
    }

    private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    // a passive creature looks for no enemy; calm creatures too while their quiet time runs
    [HarmonyPatch(typeof(BaseAI), "FindEnemy"), HarmonyPrefix]
    private static bool NoEnemy(BaseAI __instance, ref Character __result) {
        try {
            if (!Quiet(AiCharacter(__instance))) {
                return true;
            }
            __result = null;
            return false;
        } catch {
            return true;
        }
    }

    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
    private static readonly Action<BaseAI, bool> SetAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) }));

    /// <summary>
    /// Clearing the targets and the alert makes a creature that was already fighting drop it at
    /// once instead of finishing the chase.
    /// </summary>
    private static void ForgetTarget(MonsterAI ai) {
        TargetCreature(ai) = null;
        TargetStatic(ai) = null;
        if (ai.IsAlerted() && SetAlerted != null) {
            SetAlerted(ai, false);
        }
    }

    /// <summary>Handling keys while typing in chat or the console must not flip a creature.</summary>
    private static bool Typing() {
        try {
            // Any open text field or menu counts as typing; if a check throws, keys are handled as
            // usual.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput() || InventoryGui.IsVisible()) {
                return true;
            }
            return Chat.instance != null && Chat.instance.HasFocus();
        } catch {
            return false;
        }
    }

    // ----- hold to ride -----
    // a press of the use key at a creature with a saddle is held back: held for HoldToRide seconds it gets you on the saddle,
    // released sooner it does what the press always did (follow / stay, petting).

    /// <summary>The tame creature's saddle that you can get on: its saddle when it has one, active, and the creature is tamed and alive.</summary>
    internal static Sadle RideSaddle(Tameable tame) {
        if (tame == null) {
            return null;
        }
        var s = tame.m_saddle;
        var c = tame.GetComponent<Character>();
        // An inactive saddle object, such as one not put on, gives no ride.
        return s == null || c == null || !c.IsTamed() || c.IsDead() || !s.gameObject.activeInHierarchy ? null : s;
    }

    [HarmonyPatch(typeof(Tameable), "Interact"), HarmonyPriority(Priority.High), HarmonyPrefix]
    private static bool TameInteract(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result) {
        try {
            // The local player only. While s_bypass is set, the call comes from PendingRide and
            // goes straight to the game.
            if (s_bypass || user is not Player p || p != Player.m_localPlayer) {
                return true;
            }
            // While the chord is held, the use press on the creature is swallowed and reported as
            // handled, so Keys alone acts on it.
            if (PassiveChord()) {
                __result = true; // the passive key switches the creature (see Keys), it isn't a use
                return false;
            }
            if (alt || HoldRide == null || HoldRide.Value == false || p.GetDoodadController() != null) {
                return true;
            }
            // The game repeats Interact with hold = true while the key stays down; blocking it for
            // the pending creature keeps the repeat from acting before PendingRide decides.
            if (hold) {
                // the game's repeated hold: not while this creature's press is pending
                return __instance != s_pending;
            }
            var saddle = RideSaddle(__instance);
            if (saddle == null) {
                return true; // not ours to take: the game's interaction/petting
            }
            // the look at the creature is the spot, no need to aim at the saddle or the handle: PendingRide decides
            s_pending = __instance;
            s_pendingAt = Time.time;
            __result = true;
            return false;
        } catch {
            return true;
        }
    }

    /// <summary>The saddle itself: the passive key switches the creature, it doesn't get you on.</summary>
    [HarmonyPatch(typeof(Sadle), "Interact"), HarmonyPriority(Priority.High), HarmonyPrefix]
    private static bool SaddleInteract(Humanoid character, ref bool __result) {
        if (character is Player p && p == Player.m_localPlayer && PassiveChord()) {
            __result = true;
            return false;
        }
        return true;
    }

    /// <summary>The pending press: held for HoldToRide seconds it gets on the saddle, released sooner it goes to the game's Tameable.Interact.</summary>
    private static void PendingRide(Player p) {
        if (s_pending == null) {
            return;
        }
        Tameable mine = s_pending;
        bool down;
        try {
            down = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        } catch {
            down = false;
        }
        // Still held and under HoldToRide (0.4 s): keep waiting. Released early or held past 0.4
        // s: decide now.
        if (down && Time.time - s_pendingAt < HoldToRide) {
            return;
        }
        // Cleared before acting so a failing Interact can't make the same press fire again on the
        // next frame.
        s_pending = null;
        if (mine == null || p.IsDead()) {
            return;
        }
        if (down) {
            // held long enough: get on
            var saddle = RideSaddle(mine);
            if (saddle != null && p.GetDoodadController() == null) {
                saddle.Interact(p, false, false);
            }
        } else {
            // a short press: follow / stay, petting; the bypass lets it past TameInteract
            s_bypass = true;
            try {
                mine.Interact(p, false, false);
            } finally {
                s_bypass = false;
            }
        }
    }

    private static Tameable s_pending;
    private static float s_pendingAt;
    private static bool s_bypass; // true while the short press is handed back to Tameable.Interact

    // ----- hover -----

    [HarmonyPatch(typeof(Tameable), "GetHoverText"), HarmonyPostfix]
    private static void Hover(Tameable __instance, ref string __result) {
        try {
            if (string.IsNullOrEmpty(__result)) {
                return;
            }
            var c = __instance.GetComponent<Character>();
            if (c == null || !c.IsTamed()) {
                return;
            }
            if (HoldRide != null && HoldRide.Value && RideSaddle(__instance) != null && Player.m_localPlayer != null && Player.m_localPlayer.GetDoodadController() == null) {
                __result += $"\n[<color=yellow><b>Hold {UseKey()}</b></color>] Ride";
            }
            if (PassiveKey != null && PassiveKey.Value.MainKey != KeyCode.None && (PassiveOn == null || PassiveOn.Value) && __instance.GetComponent<MonsterAI>() != null) {
                bool passive = IsPassive(c);
                __result += $"\n[<color=yellow><b>{KeyText(PassiveKey.Value)}</b></color>] {(passive ? "Let it fight" : "Make it passive")}";
                if (passive) {
                    __result += "\n<color=#9fc5ff>Passive: won't start fights</color>";
                } else if (IsCalm(c)) {
                    __result += "\n<color=#9fc5ff>Calm for now</color>";
                }
            }
        } catch {
            // hover text is best effort
        }
    }

    /// <summary>The localized name of the player's use key, else "E".</summary>
    private static string UseKey() {
        try {
            var name = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : null;
            // A result still starting with "$" means the token wasn't localized, so the plain
            // fallback is shown.
            if (!string.IsNullOrEmpty(name) && !name.StartsWith("$", StringComparison.Ordinal)) {
                return name;
            }
        } catch {
            // best effort
        }
        return "E";
    }

    internal static string KeyText(KeyboardShortcut k) {
        var parts = new List<string>();
        foreach (var m in k.Modifiers) {
            parts.Add(ModName(m));
        }
        parts.Add(KeyName(k.MainKey));
        return string.Join("+", parts);
    }

    private static string ModName(KeyCode m) {
        return m switch {
            KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
            KeyCode.LeftShift or KeyCode.RightShift => "Shift",
            KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
            _ => KeyName(m)
        };
    }

    private static string KeyName(KeyCode k) {
        var s = k.ToString();
        // Number keys are named Alpha0 to Alpha9; only that six-character form is cut down to the
        // digit, e.g. Alpha5 becomes "5".
        return s.StartsWith("Alpha", StringComparison.Ordinal) && s.Length == 6 ? s.Substring(5) : s;
    }

    // ----- Portable Pals -----

    /// <summary>Portable Pals 0.3.2: a creature let out of its stone is calm until it has fully grown, then it goes for enemies. Keep it calm longer and follow its releaser.</summary>
    internal static void PatchOthers(Harmony harmony) {
        try {
            // Only patched when that plugin is loaded and has an instance; its types are found by
            // name through reflection, so a missing method just leaves that part unpatched.
            if (!Chainloader.PluginInfos.TryGetValue("meldurson.valheim.PortablePals", out var info) || info?.Instance == null) {
                return;
            }
            var t = info.Instance.GetType().Assembly.GetType("PortablePals.CatchPal", false);
            if (t == null) {
                PackBeastsPlugin.Log.LogWarning($"Portable Pals {info.Metadata.Version} found, but not its CatchPal (tested with 0.3.2): released creatures aren't calmed.");
                return;
            }
            var release = AccessTools.Method(t, "ReleaseCreature", new[] { typeof(Player), typeof(ItemDrop.ItemData) });
            var grown = AccessTools.GetDeclaredMethods(t).FirstOrDefault(m => m.Name == "ReleaseCreature_PostRelease" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(Character));
            // Released reads the returned Character, so only a method that returns one is patched.
            if (release != null && release.ReturnType == typeof(Character)) {
                harmony.Patch(release, postfix: new HarmonyMethod(AccessTools.Method(typeof(TameControls), nameof(Released))));
            }
            if (grown != null) {
                harmony.Patch(grown, postfix: new HarmonyMethod(AccessTools.Method(typeof(TameControls), nameof(Grown))));
            }
            // SaveCreatureToItem(Character, ItemData) -> bool: the creature is gone once it returns, so
            // its leash comes off before.
            var save = AccessTools.Method(t, "SaveCreatureToItem", new[] { typeof(Character), typeof(ItemDrop.ItemData) });
            if (save != null && save.ReturnType == typeof(bool)) {
                harmony.Patch(save, prefix: new HarmonyMethod(AccessTools.Method(typeof(TameControls), nameof(Caught))));
            }
            FileLog.Info(PackBeastsPlugin.Log, $"Portable Pals found: released creatures {(release != null ? "are calm and follow you" : "(release not found)")}{(grown != null ? "" : " (grown not found)")}.");
        } catch (Exception e) {
            PackBeastsPlugin.Log.LogWarning($"Portable Pals support failed: {e.Message}");
        }
    }

    /// <summary>Portable Pals is catching a creature into a stone: pass it on to the leashes.</summary>
    private static void Caught(Character __0) {
        Leashes.Caught(__0);
    }

    private static void Released(Player __0, Character __result) {
        try {
            var c = __result;
            if (c == null || __0 == null) {
                return;
            }
            // The same clear-all cap as s_hits, at 64 entries.
            if (s_releasedBy.Count > 64) {
                s_releasedBy.Clear();
            }
            // Keyed by instance ID and kept as the player's name, so Grown can find the releaser
            // again later.
            s_releasedBy[c.GetInstanceID()] = __0.GetPlayerName();
            // stay calm while it grows, and a bit longer.
            Calm(c, 30f);
            if (FollowReleaser != null && FollowReleaser.Value) {
                Follow(c, __0);
            }
        } catch (Exception e) {
            PackBeastsPlugin.Log.LogDebug($"Calming a released creature failed: {e.Message}");
        }
    }

    private static void Grown(Character __0) {
        try {
            var c = __0;
            if (c == null) {
                return;
            }
            // It's full size: calm from now on for the configured time.
            Calm(c, 0f);
            if (FollowReleaser != null && FollowReleaser.Value && s_releasedBy.TryGetValue(c.GetInstanceID(), out var name)) {
                // The releaser is looked up by name; if no player by that name is loaded now, the
                // creature keeps whatever follow it already has.
                var p = Player.GetAllPlayers().FirstOrDefault(x => x != null && x.GetPlayerName() == name);
                if (p != null) {
                    Follow(c, p);
                }
            }
        } catch (Exception e) {
            PackBeastsPlugin.Log.LogDebug($"A released creature's calm failed: {e.Message}");
        }
    }

    /// <summary>Keep a creature calm from now for the configured seconds plus <paramref name="extra"/>.</summary>
    private static void Calm(Character c, float extra) {
        float need = CalmSeconds != null ? CalmSeconds.Value : 0f;
        var nview = c.GetComponent<ZNetView>();
        // A zero or missing setting writes nothing, so the creature goes for enemies at once. Only
        // the owner can write the ZDO.
        if (need <= 0 || nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) {
            return;
        }
        // Example: 15 s configured plus 30 s extra gives now + 450,000,000 ticks.
        nview.GetZDO().Set(KeyCalm, ZNet.instance.GetTime().Ticks + (long)((need + extra) * TimeSpan.TicksPerSecond));
        var ai = c.GetComponent<MonsterAI>();
        if (ai != null) {
            ForgetTarget(ai);
        }
    }

    private static void Follow(Character c, Player p) {
        var ai = c.GetComponent<MonsterAI>();
        var nview = c.GetComponent<ZNetView>();
        // Only tamed creatures the local client owns take the follow order.
        if (ai == null || nview == null || !nview.IsValid() || !nview.IsOwner() || !c.IsTamed()) {
            return;
        }
        ai.ResetPatrolPoint();
        ai.SetFollowTarget(p.gameObject);
        // The follow target is also stored on the ZDO under the game's follow key, with the
        // player's name.
        nview.GetZDO().Set(ZDOVars.s_follow, p.GetPlayerName());
    }

    private static readonly Dictionary<int, Hit> s_hits = new();
    private static readonly Dictionary<int, string> s_releasedBy = new();
}
