/*
 * Adds saddlebags to tamed creatures as a BepInEx plugin: it binds all settings, patches the game
 * with Harmony, adds a craftable Saddlebags item, and handles the keys that open bags or take them
 * off. Awake runs first. It binds every setting, including one look group per animal, saves the
 * file once, and starts watching it. It then builds delegates to private game methods, applies the
 * patches, and queues one-shot item builders for when vanilla prefabs exist. Start runs later,
 * hooks riding a second time and adds this mod's keys to Portable Pals' settings. Update runs
 * every frame: it reloads the file after outside edits, ticks leashes and ropes, and reacts to the
 * open and take-off keys. The static config entries, BagItemName and HaveSaddle are shared with
 * the other classes and with CanUseBags, TryPutOn and IsBagItem.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// With Jotunn's EveryoneMustHaveMod and Minor strictness, a client and server must both run
    /// the mod with the same major and minor version to connect.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // PortablePals is optional: with it, pal stones keep saddlebags and their contents.
    [BepInDependency("meldurson.valheim.PortablePals", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class PackBeastsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only this
        /// plugin's patches.
        /// </summary>
        public const string Guid = "sylero.PackBeasts";
        public const string Name = "PackBeasts";
        public const string Version = "1.7.6";

        /// <summary>
        /// Prefab name given to the cloned item in AddBagItem.
        /// </summary>
        internal const string BagItemPrefab = "sylero_Saddlebags";

        /// <summary>
        /// Stays null until AddBagItem has run and the clone succeeded.
        /// </summary>
        internal static GameObject BagItem;       // the Saddlebags item
        /// <summary>
        /// IsBagItem compares this shared m_name, so any item whose shared name matches counts as
        /// the Saddlebags item.
        /// </summary>
        internal static string BagItemName;       // its item name, to recognise the item

        internal static PackBeastsPlugin Instance;
        internal static ManualLogSource Log;

        // Default value of "Creatures".
        // "Rideable" means creatures that can wear a saddle.
        internal const string DefaultCreatures = "Rideable, Lox, Asksvin, Moose, Moose_spiritcaller, rae_OdinHorse";
        /// <summary>
        /// BindAnimalLooks skips this word, so "Rideable" never gets its own look group.
        /// </summary>
        internal const string RideableWord = "Rideable";

        // Bag appearance per animal/mount prefab.
        internal sealed class AnimalLook
        {
            /// <summary>
            /// Each field is bound in BindAnimalLooks. Size, Out, Up and Back take their defaults
            /// from AnimalDefaults; Tilt, Turn and Tip always default to 0.
            /// </summary>
            internal ConfigEntry<float> Size, Out, Up, Back, Tilt, Turn, Tip;
        }

        /// <summary>
        /// Case-insensitive keys, so a setting named "lox" still matches the prefab "Lox". Filled
        /// by BindAnimalLooks and read by LookFor.
        /// </summary>
        internal static readonly Dictionary<string, AnimalLook> Looks = new Dictionary<string, AnimalLook>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Four numbers per prefab, used in order as the default size, out, up and back. Prefabs
        /// not listed get 1, 0, 0, 0.
        /// </summary>
        private static readonly Dictionary<string, float[]> AnimalDefaults = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Lox", new[] { 2.0f, -0.2f, 0f, 0f } },
            { "Moose", new[] { 2.6f, -0.08f, 0f, 0f } },
            { "Moose_spiritcaller", new[] { 2.6f, -0.08f, 0f, 0f } },
            { "Asksvin", new[] { 1.8f, -0.05f, 0f, 0f } },
            { "rae_OdinHorse", new[] { 2.0f, -0.05f, 0f, 0f } },
        };

        /// <summary>
        /// Bound in Awake; these statics are read from other classes, so none of them may be used
        /// before Awake has run.
        /// </summary>
        internal static ConfigEntry<string> Creatures;
        internal static ConfigEntry<bool> NeedBagItem;
        internal static ConfigEntry<string> BagRecipe;
        internal static ConfigEntry<KeyboardShortcut> RemoveKey;
        internal static ConfigEntry<bool> ShowBags;
        internal static ConfigEntry<float> BagSideOffset;
        internal static ConfigEntry<float> BagUpOffset;
        internal static ConfigEntry<float> BagBackOffset;
        internal static ConfigEntry<float> BagScale;
        internal static ConfigEntry<float> BagTilt;
        internal static ConfigEntry<float> BagTurn;
        internal static ConfigEntry<float> BagTip;
        internal static ConfigEntry<int> Width;
        internal static ConfigEntry<int> Height;
        internal static ConfigEntry<bool> RequireSaddle;
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        internal static ConfigEntry<string> BagName;
        internal static ConfigEntry<float> Reach;

        /// <summary>
        /// Delegate to Tameable's HaveSaddle, built once in Awake. CanUseBags and TryPutOn call it
        /// directly.
        /// </summary>
        internal static Func<Tameable, bool> HaveSaddle;
        /// <summary>
        /// Type.EmptyTypes in Awake binds the parameterless DropAllItems overload.
        /// </summary>
        internal static Action<Container> DropAllItems;

        /// <summary>
        /// Created in Awake, used again by Start for the late riding hook, and unpatched in
        /// OnDestroy.
        /// </summary>
        private Harmony _harmony;

        // Portable Pals' "Mod ZDOs" setting lists the ZDO keys its pal stones keep; adding ours
        // lets the bags and their contents survive a creature being stored in a pal stone.
        private const string PortablePalsGuid = "meldurson.valheim.PortablePals";
        /// <summary>
        /// These names are compared against Portable Pals' list exactly as written, with case
        /// mattering, before being appended.
        /// </summary>
        private static readonly string[] PalstoneKeys = { "sylero_pb_bags", "items" };
        /// <summary>
        /// Start checks it for null as well as for its value.
        /// </summary>
        internal static ConfigEntry<bool> KeepPalBags;

        /// <summary>
        /// Unity calls Start after Awake, so _harmony is already set. PalStoneKeep.Start runs
        /// before the setting check, so it runs even when "Keep bags in pal stones" is off.
        /// </summary>
        private void Start()
        {
            // Called again, late, in Start, after all patching in Awake.
            Riding.HookGoodestBoy(_harmony, late: true);
            PalStoneKeep.Start();
            try
            {
                // PortablePals' "Mod ZDOs" is a comma-separated list of the ZDO keys its
                // PalStones keep when a creature is stored in one. We add the keys our bags
                // and their contents use, so saddlebags and their contents survive palstones.
                if (KeepPalBags != null && !KeepPalBags.Value)
                    return;   // "Keep bags in pal stones" is off: leave PortablePals' settings alone
                // Instance is null when the plugin is known to the chainloader but was not loaded.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PortablePalsGuid, out var pp) || pp.Instance == null)
                    return;   // not installed
                // Section and key must match Portable Pals' own names exactly. If they differ, the
                // user is told which keys to add by hand.
                if (!pp.Instance.Config.TryGetEntry<string>(new ConfigDefinition("6: Mod Compatibility", "Mod ZDOs"), out var modZdos))
                {
                    Logger.LogWarning("PortablePals found, but not its \"Mod ZDOs\" setting: palstones may not keep saddlebags. " +
                        "Add " + string.Join(",", PalstoneKeys) + " to it.");
                    return;
                }
                // Blank entries and spaces are dropped, so the list is rewritten clean. Example:
                // "a, ,b" plus both our keys gives "a,b,sylero_pb_bags,items".
                var names = (modZdos.Value ?? "").Split(',')
                    .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
                // List.Contains is case-sensitive, so an existing "Items" would not count as
                // "items", and "items" would be appended.
                var missing = PalstoneKeys.Where(k => !names.Contains(k)).ToList();
                if (missing.Count == 0)
                    return;   // already set
                names.AddRange(missing);
                // Writing through Portable Pals' own ConfigEntry makes the change like any other
                // change to that setting.
                modZdos.Value = string.Join(",", names);
                FileLog.Info(Logger, "Added " + string.Join(",", missing) + " to PortablePals' Mod ZDOs, so palstones keep saddlebags and their contents.");
            }
            catch (Exception e)
            {
                // Any failure is only logged. Bags and their contents are then not added to
                // Portable Pals' kept keys.
                Logger.LogWarning("Couldn't set up PortablePals to keep saddlebags: " + e.Message);
            }
        }

        /// <summary>
        /// Order matters: Instance and Log come first for everything after them. All settings are
        /// bound before the Migrate, SaveMoved, Mark and Save calls, so the file is written once
        /// with every entry. The watcher starts after that save, so the save is not seen as an
        /// outside edit.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Speeds.ReadFile(Config);
            // Read once by BindAnimalLooks, and again wherever CreatureNames is called.
            Creatures = Config.Bind("1 - General", "Creatures", DefaultCreatures,
                "Comma-separated prefab names of tameable creatures that can carry saddlebags. " +
                "\"Rideable\" means every creature that can wear a saddle, including mounts from mods you add later. " +
                "The named ones are the game's rideable creatures (Lox, Asksvin, Moose, the spirit caller's moose) and OdinHorse's horse if you have that mod, so they keep their bags even without \"Rideable\". " +
                "Needs a game restart. Every player should use the same value (set the same on every PC).");

            // IsAdminOnly lets Jotunn sync this setting from the server, so only admins can change
            // it.
            NeedBagItem = Config.Bind("1 - General", "Bags must be crafted", true, new ConfigDescription(
                "Animals only carry saddlebags after you put a crafted Saddlebags item on them: put it on your hotbar and use it while looking at the animal, like a saddle. " +
                "Bags that already held items when this was added stay on. " +
                "Turn off to give every listed animal bags without crafting (the 1.0 behaviour).",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Read only when AddBagItem builds the item, which happens once, so changing it later
            // does not alter the cost of the item already made.
            BagRecipe = Config.Bind("1 - General", "Saddlebags recipe", "LeatherScraps:8,DeerHide:4,BronzeNails:10",
                new ConfigDescription("Cost of one Saddlebags item, made at a workbench, as Item:Amount pairs separated by commas (item names are prefab names).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            RequireSaddle = Config.Bind("1 - General", "Require saddle", true,
                "Animals that can wear a saddle only carry bags while saddled. Animals that can't wear one (if any) only need to be tamed. " +
                "Every player should use the same value (set the same on every PC).");
            OpenKey = Config.Bind("1 - General", "Open key", new KeyboardShortcut(KeyCode.G),
                "Opens the saddlebags of the animal you're looking at or riding.");
            // It shares G with the open key. Update checks this key first and returns, so with the
            // default keys Shift+G does not also open the bags.
            RemoveKey = Config.Bind("1 - General", "Take off key", new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift),
                "Takes the (empty) saddlebags off the animal you're looking at, so you get the Saddlebags item back.");
            // AcceptableValueRange keeps the value between 2 and 8. Rows are kept between 1 and 6,
            // so a bag has from 2 to 48 slots.
            Width = Config.Bind("2 - Bags", "Columns", 4,
                new ConfigDescription("Bag size: columns. Needs a game restart. If you make the bags smaller, a bag with items in the removed slots keeps those slots until they're emptied. Every player should use the same value (set the same on every PC).",
                    new AcceptableValueRange<int>(2, 8)));
            Height = Config.Bind("2 - Bags", "Rows", 2,
                new ConfigDescription("Bag size: rows. Needs a game restart. If you make the bags smaller, a bag with items in the removed slots keeps those slots until they're emptied. Every player should use the same value (set the same on every PC).",
                    new AcceptableValueRange<int>(1, 6)));
            BagName = Config.Bind("2 - Bags", "Name", "Saddlebags",
                "Title shown on the bag window and in the animal's hover text. The window title changes after a game restart.");
            KeepPalBags = Config.Bind("1 - General", "Keep bags in pal stones", true,
                "With Portable Pals: adds " + string.Join(",", PalstoneKeys) + " to Portable Pals' \"Mod ZDOs\" setting when the game starts, so a creature caught in a pal stone keeps its saddlebags and what's in them. " +
                "Off: Portable Pals' settings are left alone, and a creature put in a pal stone loses its bags and their items.");
            // Held between 4 and 30 metres.
            Reach = Config.Bind("2 - Bags", "Window close distance", 10f,
                new ConfigDescription("The bag window closes when the animal is further away than this, in metres. Chests use 4, which is too short for a big animal.",
                    new AcceptableValueRange<float>(4f, 30f)));

            ShowBags = Config.Bind("3 - Look", "Show bags on the animal", true, "Show a leather bag hanging on each side of the saddle while an animal carries saddlebags.");
            BagSideOffset = Config.Bind("3 - Look", "Bag offset sideways", 0f,
                new ConfigDescription("Moves the bags out (+) or in (-), in metres, for every animal. Each animal also has its own setting under 4 - Bag look per animal.", new AcceptableValueRange<float>(-3f, 3f)));
            BagUpOffset = Config.Bind("3 - Look", "Bag offset up", 0f,
                new ConfigDescription("Moves the bags up (+) or down (-), in metres, for every animal.", new AcceptableValueRange<float>(-3f, 3f)));
            BagBackOffset = Config.Bind("3 - Look", "Bag offset back", 0f,
                new ConfigDescription("Moves the bags towards the tail (+) or the head (-), in metres, for every animal.", new AcceptableValueRange<float>(-3f, 3f)));
            BagScale = Config.Bind("3 - Look", "Bag size", 1f,
                new ConfigDescription("Size of the bags, for every animal (1 = sized from the saddle, 2 = twice as big).", new AcceptableValueRange<float>(0.2f, 5f)));
            BagTilt = Config.Bind("3 - Look", "Bag tilt", 0f,
                new ConfigDescription("Tilts the bags, in degrees, for every animal: + swings their bottoms out, away from the animal, - tucks them in against it. " +
                    "They turn about their top edge, where they hang, and both sides tilt the same way (mirrored). Each animal also has its own tilt under 4 - Bag look per animal.",
                    new AcceptableValueRange<float>(-90f, 90f)));
            BagTurn = Config.Bind("3 - Look", "Bag turn", 0f,
                new ConfigDescription("Turns the bags, in degrees, for every animal, as seen from above: + swings their front ends (towards the animal's head) out, " +
                    "- swings them in, so the bags follow a body that is wider at the front or the back. Both sides mirrored.",
                    new AcceptableValueRange<float>(-90f, 90f)));
            BagTip = Config.Bind("3 - Look", "Bag tip", 0f,
                new ConfigDescription("Tips the bags, in degrees, for every animal, as seen from the side: + lowers their front ends (towards the head), " +
                    "- raises them, for a back that slopes. Both sides the same.",
                    new AcceptableValueRange<float>(-90f, 90f)));
            // Every look setting rebuilds all bag models, so a change made in the game shows at
            // once.
            ShowBags.SettingChanged += (s, e) => BagsState.RebuildAll();
            BagTilt.SettingChanged += (s, e) => BagsState.RebuildAll();
            BagTurn.SettingChanged += (s, e) => BagsState.RebuildAll();
            BagTip.SettingChanged += (s, e) => BagsState.RebuildAll();
            BagSideOffset.SettingChanged += (s, e) => BagsState.RebuildAll();
            BagUpOffset.SettingChanged += (s, e) => BagsState.RebuildAll();
            BagBackOffset.SettingChanged += (s, e) => BagsState.RebuildAll();
            BagScale.SettingChanged += (s, e) => BagsState.RebuildAll();
            // Must follow the Creatures binding, because it reads Creatures.Value through
            // CreatureNames.
            BindAnimalLooks();

            // These modules bind into the same file before the single save below.
            RidingHandles.Bind(Config);
            HeadSeat.Bind(Config);
            BackSeat.Bind(Config);
            PalStoneKeep.Bind(Config);
            Riding.Bind(Config);
            RideCamera.Bind(Config);
            SmoothRide.Bind(Config);
            CameraLevel.Bind(Config);
            SpeedHud.Bind(Config);
            WingFold.Bind(Config);
            Leashes.Bind(Config);
            RopeFlyers.Bind(Config);
            RopeReach.Bind(Config);
            DollBump.Bind(Config);
            DollHover.Bind(Config);
            Healers.Bind(Config);
            Taming.Bind(Config);
            TameControls.Bind(Config);
            FoodReach.Bind(Config);
            TameGuard.Bind(Config);
            KinematicWatch.Bind(Config);
            ElementStones.Bind(Config);
            GetOffSpeed.Bind(Config);
            SameKind.Bind(Config);
            // The migration and marking steps run after every Bind and before Config.Save, so they
            // see all entries and their results are written in the same save.
            Speeds.Migrate();
            Settings.SaveMoved(Config);
            Settings.Mark(Config);
            Config.Save();
            // Started only after the save above, so that write does not trigger a reload.
            WatchConfigFile();

            HaveSaddle = AccessTools.MethodDelegate<Func<Tameable, bool>>(AccessTools.Method(typeof(Tameable), "HaveSaddle"));
            // Type.EmptyTypes picks the overload of DropAllItems that takes no arguments.
            DropAllItems = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "DropAllItems", Type.EmptyTypes));
            _harmony = new Harmony(Guid);
            // A throw from an unwrapped PatchAll stops the rest of Awake. A throw from a wrapped
            // one is logged and only that feature stays off.
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(RidingHandles));
            _harmony.PatchAll(typeof(Riding));
            _harmony.PatchAll(typeof(SmoothRide));
            _harmony.PatchAll(typeof(CameraLevel));
            try { _harmony.PatchAll(typeof(SpeedHud)); }
            catch (Exception e) { Logger.LogWarning("The speedometer couldn't be set up, so it stays off: " + e.Message); }
            try { _harmony.PatchAll(typeof(WingFold)); }
            catch (Exception e) { Logger.LogWarning("Fold wings in a dive couldn't be set up, so wings flap through a dive as in the game: " + e.Message); }
            _harmony.PatchAll(typeof(Leashes));
            try { _harmony.PatchAll(typeof(DollBump)); }
            catch (Exception e) { Logger.LogWarning("Hanging ragdolls bumping into things, lying still and taking hits couldn't be set up (or only partly): " + e.Message); }
            try { _harmony.PatchAll(typeof(DollHover)); }
            catch (Exception e) { Logger.LogWarning("Looking at hanging ragdolls couldn't be set up, so only a hanging creature's hidden body can be looked at, as before: " + e.Message); }
            try { _harmony.PatchAll(typeof(RopeFlyers)); }
            catch (Exception e) { Logger.LogWarning("Flyers move on the rope couldn't be set up, so flyers on a rope hover still as before: " + e.Message); }
            try { _harmony.PatchAll(typeof(RopeReach)); }
            catch (Exception e) { Logger.LogWarning("Tied creatures stay within the rope couldn't be set up, so a tied creature can walk against its rope as before: " + e.Message); }
            _harmony.PatchAll(typeof(RopeThings.InteractPatch));
            _harmony.PatchAll(typeof(RopeThings.SupportPatch));
            // TipsReady is set inside the try after PatchAll, so it becomes true only when the
            // patch succeeded.
            try { _harmony.PatchAll(typeof(Ropes.CarryTipsPatch)); Ropes.TipsReady = true; }
            catch (Exception e) { Logger.LogWarning("The rope tips by the crosshair couldn't be set up, so taking a rope shows the old message: " + e.Message); }
            _harmony.PatchAll(typeof(RideHints));
            _harmony.PatchAll(typeof(Healers));
            _harmony.PatchAll(typeof(Taming));
            _harmony.PatchAll(typeof(TameControls));
            _harmony.PatchAll(typeof(TameGuard));
            Riding.PatchOthers(_harmony);
            TameControls.PatchOthers(_harmony);
            ElementStones.Patch(_harmony);
            try { _harmony.PatchAll(typeof(FoodReach)); }
            catch (Exception e) { Logger.LogWarning("Eat food in sight couldn't be set up, so creatures eat as in the game: " + e.Message); }
            PalStoneKeep.PatchOthers(_harmony);
            // The flag tells GetOffSpeed, through TellStart, whether its patch took.
            bool speedPatched = true;
            try { _harmony.PatchAll(typeof(GetOffSpeed)); }
            catch (Exception e) { speedPatched = false; Logger.LogWarning("No speed boost when you get off couldn't be set up, so getting off is as in the game: " + e.Message); }
            GetOffSpeed.TellStart(speedPatched);
            // On failure Ready is forced false and then handed to HeadSeat, so the seat knows the
            // steady camera is missing.
            try { _harmony.PatchAll(typeof(HeadCamera)); }
            catch (Exception e) { HeadCamera.Ready = false; Logger.LogWarning("Steady camera on a head couldn't be set up, so on a head the camera follows you exactly, as in the game: " + e.Message); }
            HeadSeat.TellStart(HeadCamera.Ready);
            try { _harmony.PatchAll(typeof(RideCamera)); }
            catch (Exception e) { Logger.LogWarning("Camera distance while riding couldn't be set up, so the camera zooms out as far as in the game: " + e.Message); }
            bool sameKindPatched = true;
            try { _harmony.PatchAll(typeof(SameKind)); }
            catch (Exception e) { sameKindPatched = false; Logger.LogWarning("Fight wild ones of their own kind couldn't be set up, so tames and wild ones of their own kind leave each other alone, as in the game: " + e.Message); }
            SameKind.TellStart(sameKindPatched);

            // Each handler unsubscribes itself, so each item is built at most once.
            PrefabManager.OnVanillaPrefabsAvailable += AddBagItem;
            PrefabManager.OnVanillaPrefabsAvailable += AddHandleItem;
            PrefabManager.OnVanillaPrefabsAvailable += AddLeashItem;
            Recipes.Hook();
            FileLog.Info(Logger, $"{Name} {Version} loaded. Open key: {OpenKey.Value}");
            Logger.LogInfo($"{Name} {Version} loaded (details in LogOutput.log).");
        }

        /// <summary>
        /// Unsubscribes before building. If AddItem throws, it is not tried again, and the
        /// exception is not caught here, unlike AddBagItem.
        /// </summary>
        private void AddHandleItem()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddHandleItem;
            RidingHandles.AddItem();
        }

        private void AddLeashItem()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddLeashItem;
            Leashes.AddItem();
            TieRings.AddPiece();
        }

        // One group of settings per animal: the default creatures plus those named in Creatures.
        private void BindAnimalLooks()
        {
            var names = new List<string>();
            foreach (var name in DefaultCreatures.Split(',').Select(s => s.Trim()).Concat(CreatureNames()))
                if (name.Length > 0 && !name.Equals(RideableWord, StringComparison.OrdinalIgnoreCase) && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    names.Add(name);
            foreach (var name in names)
            {
                // d stays null for prefabs not in AnimalDefaults, and the next line replaces it.
                AnimalDefaults.TryGetValue(name, out var d);
                d = d ?? new[] { 1f, 0f, 0f, 0f };
                var look = new AnimalLook
                {
                    Size = Config.Bind("4 - Bag look per animal", name + " size", d[0],
                        new ConfigDescription("Size of the bags on a " + name + ", times Bag size (1 = sized from its saddle).", new AcceptableValueRange<float>(0.2f, 5f))),
                    Out = Config.Bind("4 - Bag look per animal", name + " out", d[1],
                        new ConfigDescription("Moves the bags on a " + name + " out (+) or in (-), in metres.", new AcceptableValueRange<float>(-3f, 3f))),
                    Up = Config.Bind("4 - Bag look per animal", name + " up", d[2],
                        new ConfigDescription("Moves the bags on a " + name + " up (+) or down (-), in metres.", new AcceptableValueRange<float>(-3f, 3f))),
                    Back = Config.Bind("4 - Bag look per animal", name + " back", d[3],
                        new ConfigDescription("Moves the bags on a " + name + " towards the tail (+) or the head (-), in metres.", new AcceptableValueRange<float>(-3f, 3f))),
                    Tilt = Config.Bind("4 - Bag look per animal", name + " tilt", 0f,
                        new ConfigDescription("Tilts the bags on a " + name + ", in degrees, on top of Bag tilt: + swings their bottoms out, - tucks them in against its sides.", new AcceptableValueRange<float>(-90f, 90f))),
                    Turn = Config.Bind("4 - Bag look per animal", name + " turn", 0f,
                        new ConfigDescription("Turns the bags on a " + name + ", in degrees, on top of Bag turn: + swings their front ends (towards its head) out, - in.", new AcceptableValueRange<float>(-90f, 90f))),
                    Tip = Config.Bind("4 - Bag look per animal", name + " tip", 0f,
                        new ConfigDescription("Tips the bags on a " + name + ", in degrees, on top of Bag tip: + lowers their front ends, - raises them.", new AcceptableValueRange<float>(-90f, 90f))),
                };
                // Each entry has its own handler that rebuilds every bag, not just this animal's.
                foreach (var e in new[] { look.Size, look.Out, look.Up, look.Back, look.Tilt, look.Turn, look.Tip })
                    e.SettingChanged += (s, a) => BagsState.RebuildAll();
                // The names were deduplicated above, so no group overwrites another.
                Looks[name] = look;
            }
        }

        // Bag look for a prefab: its own setting, then a <Creatures> entry it is a modded form
        // of (Prefix_Name), so altered forms share one look; otherwise the global settings.
        internal static AnimalLook LookFor(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            if (Looks.TryGetValue(prefab, out var look)) return look;
            string best = null;
            foreach (var key in Looks.Keys)
                if (prefab.StartsWith(key, StringComparison.OrdinalIgnoreCase) && prefab.Length > key.Length && prefab[key.Length] == '_'
                    && (best == null || key.Length > best.Length))
                    best = key;
            return best != null ? Looks[best] : null;
        }

        private FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because FileSystemWatcher raises Changed on a thread-pool thread, while Update
        /// reads the flag on Unity's main thread.
        /// </summary>
        private volatile bool _fileChanged;
        /// <summary>
        /// 0 means no reload is pending. Otherwise it holds the realtimeSinceStartup value when the
        /// reload is due.
        /// </summary>
        private float _reloadAt;

        // Watches the config file, so edits made outside the game are reloaded and the bags rebuilt.
        private void WatchConfigFile()
        {
            try
            {
                var path = Config.ConfigFilePath;
                // Watches only the one config file in its folder, for write-time and size changes.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
                };
                // The handler only sets a flag. The reload itself happens in Update on the main
                // thread, where Unity objects may be touched.
                _watcher.Changed += (s, e) => _fileChanged = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Logger.LogDebug("Could not watch the config file: " + e.Message);
            }
        }

        /// <summary>
        /// Waits for a quiet moment before reloading. Example: a change seen at 100.0 s sets the
        /// reload for 100.5 s. Another change at 100.3 s moves it to 100.8 s, and the reload runs
        /// on the first frame at or after 100.8 s.
        /// </summary>
        private void ReloadIfChanged()
        {
            if (_fileChanged)
            {
                _fileChanged = false;
                _reloadAt = Time.realtimeSinceStartup + 0.5f; // let the writer finish
            }
            if (_reloadAt <= 0f || Time.realtimeSinceStartup < _reloadAt)
                return;
            _reloadAt = 0f;

            // Saving is turned off during Reload so that setting the loaded values does not write
            // the file back, which the watcher would report as another change.
            var saving = Config.SaveOnConfigSet;
            try
            {
                Config.SaveOnConfigSet = false;
                Config.Reload();
                BagsState.RebuildAll();
                RidingHandle.RebuildAll();
                Logger.LogInfo("Settings reloaded from the file.");
            }
            catch (Exception e)
            {
                Logger.LogDebug("Reloading the settings failed: " + e.Message);
            }
            finally
            {
                Config.SaveOnConfigSet = saving;
                // Drops any change flagged by this reload's own activity, so it does not cause
                // another reload.
                _fileChanged = false; // clear changes seen while reloading
            }
        }

        /// <summary>
        /// Builds the item from a copy of SaddleLox. The finally block unsubscribes on success and
        /// failure alike, so a failed build is not retried.
        /// </summary>
        private void AddBagItem()
        {
            try
            {
                var config = new ItemConfig();
                config.Name = "Saddlebags";
                // The key names are read now, so changing the keys later does not update this
                // text.
                config.Description = "Leather bags that hang from a saddle. Put them on your hotbar and use them while looking at a tamed, saddled animal (lox, asksvin, moose, horse) to put them on. " +
                    TameControls.KeyText(OpenKey.Value) + " opens them, " + TameControls.KeyText(RemoveKey.Value) + " takes them off again when they're empty.";
                config.CraftingStation = CraftingStations.Workbench;
                config.MinStationLevel = 1;
                config.Requirements = ParseRecipe(BagRecipe.Value);
                config.Weight = 4f;
                config.StackSize = 1;
                var icon = LoadIcon();
                if (icon != null) config.Icons = new[] { icon };

                var item = new CustomItem(BagItemPrefab, "SaddleLox", config);
                // Without SaddleLox, Jotunn leaves the prefab or ItemDrop null. BagItem and
                // BagItemName then stay null, and IsBagItem stays false.
                if (item.ItemPrefab == null || item.ItemDrop == null)
                {
                    Logger.LogError("Could not make the Saddlebags item (no SaddleLox to copy).");
                    return;
                }
                ItemManager.Instance.AddItem(item);
                BagItem = item.ItemPrefab;
                BagItemName = item.ItemDrop.m_itemData.m_shared.m_name;
                // Only the item's shared data is changed, after it has been added to the
                // ItemManager.
                item.ItemDrop.m_itemData.m_shared.m_teleportable = true;
                FileLog.Info(Logger, "Saddlebags item added (" + BagRecipe.Value + ").");
            }
            catch (Exception e)
            {
                Logger.LogError("Adding the Saddlebags item failed: " + e);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= AddBagItem;
            }
        }

        /// <summary>
        /// Returns false until AddBagItem has set BagItemName.
        /// </summary>
        internal static bool IsBagItem(ItemDrop.ItemData item) =>
            item != null && item.m_shared != null && BagItemName != null && item.m_shared.m_name == BagItemName;

        /// <summary>
        /// Example: "LeatherScraps:8, DeerHide:x, :3, a:1:2, BronzeNails:10" gives LeatherScraps 8
        /// and BronzeNails 10. A pair with a bad amount, an empty name or not exactly one colon is
        /// skipped without a message. If nothing is left, a single LeatherScraps 8 is used. Recover
        /// is set on every requirement.
        /// </summary>
        private static RequirementConfig[] ParseRecipe(string recipe)
        {
            var list = new List<RequirementConfig>();
            foreach (var part in (recipe ?? "").Split(','))
            {
                var bits = part.Split(':');
                if (bits.Length == 2 && int.TryParse(bits[1].Trim(), out var amount) && amount > 0 && bits[0].Trim().Length > 0)
                    list.Add(new RequirementConfig { Item = bits[0].Trim(), Amount = amount, Recover = true });
            }
            if (list.Count == 0)
                list.Add(new RequirementConfig { Item = "LeatherScraps", Amount = 8, Recover = true });
            return list.ToArray();
        }

        /// <summary>
        /// Reads the embedded PNG and turns it into a sprite with a centred pivot. It returns null
        /// if the resource is missing or anything throws, and AddBagItem then keeps the copied
        /// item's own icons.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PackBeasts.saddlebags.png"))
                {
                    if (stream == null) return null;
                    var data = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so it loops. A return of 0 or
                    // less ends the loop early instead of spinning.
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // The 2x2 size is a starting size. LoadImage resizes the texture to the PNG.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
                    tex.LoadImage(data);
                    tex.name = "sylero_saddlebags_icon";
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not load the Saddlebags icon: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The null checks cover an Awake that stopped before creating the Harmony instance or the
        /// watcher.
        /// </summary>
        private void OnDestroy()
        {
            KinematicWatch.Stop();
            _harmony?.UnpatchSelf();
            _watcher?.Dispose();
        }

        /// <summary>
        /// Builds a new set on every call: trimmed, without empty entries, and case-insensitive.
        /// Example: "Lox, ,lox,Wolf" gives {Lox, Wolf}. Creatures must already be bound.
        /// </summary>
        internal static HashSet<string> CreatureNames() =>
            new HashSet<string>(Creatures.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Checks run in order: component presence, tamed, bags present, saddle. A missing
        /// Container or Tameable returns false with a null reason, so the caller shows nothing. A
        /// creature without BagsState passes the bags check. The saddle rule applies only when
        /// RealSaddle finds a saddle the creature can wear.
        /// </summary>
        internal static bool CanUseBags(Character c, out Container bags, out string reason)
        {
            bags = null;
            reason = null;
            if (c == null) return false;
            // bags is set even on the false paths below, but callers should use it only when true
            // is returned.
            bags = c.GetComponent<Container>();
            var tameable = c.GetComponent<Tameable>();
            if (bags == null || tameable == null) return false;

            if (!c.IsTamed())
            {
                reason = "Only tamed animals carry saddlebags";
                return false;
            }
            var state = c.GetComponent<BagsState>();
            if (state != null && !state.HasBags)
            {
                reason = "It has no saddlebags. Craft Saddlebags at a workbench and use them on it";
                return false;
            }
            if (RequireSaddle.Value && RidingHandles.RealSaddle(tameable) != null && !HaveSaddle(tameable))
            {
                reason = "Put a saddle on it first";
                return false;
            }
            return true;
        }

        // Holding the Saddlebags item and using it on a tamed (and, if required, saddled) animal puts the bags on, like a saddle.
        internal static bool TryPutOn(Character c, Humanoid user, ItemDrop.ItemData item)
        {
            var player = user as Player;
            var state = c != null ? c.GetComponent<BagsState>() : null;
            var tameable = c != null ? c.GetComponent<Tameable>() : null;
            string reason = null;
            if (state == null || tameable == null)
                reason = "Saddlebags don't fit this animal";
            else if (!c.IsTamed())
                reason = "Only tamed animals carry saddlebags";
            else if (state.Attached)
                reason = "It already carries saddlebags";
            else if (!NeedBagItem.Value)
                reason = "Saddlebags don't need to be put on here: every animal already has them";
            else if (RequireSaddle.Value && RidingHandles.RealSaddle(tameable) != null && !HaveSaddle(tameable))
                reason = "Put a saddle on it first";

            if (reason != null)
            {
                if (player != null) player.Message(MessageHud.MessageType.Center, reason);
                return true; // handled, the item stays
            }
            state.RequestSet(true);
            user.GetInventory().RemoveOneItem(item);
            if (player != null) player.Message(MessageHud.MessageType.Center, "Saddlebags on. " + TameControls.KeyText(OpenKey.Value) + " opens them.");
            return true;
        }

        /// <summary>
        /// Each tick has its own try, so a failure in one does not stop the others or the key
        /// handling below.
        /// </summary>
        private void Update()
        {
            ReloadIfChanged();
            KinematicWatch.Tick();
            try { Leashes.Tick(); } catch (Exception e) { Logger.LogDebug("Leash key failed: " + e.Message); }
            try { Ropes.Tick(); } catch (Exception e) { Logger.LogDebug("Carrying a rope failed: " + e.Message); }

            try
            {
                var p = Player.m_localPlayer;
                // Keys are ignored while typing or while the inventory is open, so a G typed in
                // chat does nothing.
                if (p == null || p.IsDead() || IsTyping() || InventoryGui.IsVisible())
                    return;

                // Take the empty bags off the animal/mount you're looking at.
                if (RemoveKey.Value.IsDown())
                {
                    TakeOff(p);
                    return;
                }
                if (!Riding.Pressed(OpenKey.Value))
                    return;

                // Prefer the mount (each saddled animal has its own bags), even if you've
                // looked away from it.
                Character target = null;
                // Riding takes priority. The saddle's character is the mount, even if the
                // crosshair points elsewhere.
                if (p.IsRiding() && p.GetDoodadController() is Sadle sadle)
                    target = sadle.GetCharacter();
                if (target == null)
                    target = p.GetHoverCreature();

                // A creature without a Container is ignored silently, with no message.
                if (target == null || target.GetComponent<Container>() == null)
                    return;
                if (!CanUseBags(target, out var bags, out var reason))
                {
                    if (reason != null)
                        p.Message(MessageHud.MessageType.Center, reason);
                    return;
                }
                // Opens the container as a plain interaction, with hold and alt both off.
                bags.Interact(p, hold: false, alt: false);
            }
            catch (Exception e)
            {
                Logger.LogDebug("Open failed: " + e.Message);
            }
        }

        private static Character s_lastTakeOff;
        /// <summary>
        /// Starts at -10, so the first take-off is never blocked, because Time.time minus -10 is
        /// already well over 1.5.
        /// </summary>
        private static float s_lastTakeOffTime = -10f;

        /// <summary>
        /// Works only on the hovered creature, and only when bags must be crafted. Otherwise there
        /// is no item to give back.
        /// </summary>
        private static void TakeOff(Player p)
        {
            var c = p.GetHoverCreature();
            var state = c != null ? c.GetComponent<BagsState>() : null;
            if (state == null || !NeedBagItem.Value)
                return;
            if (!c.IsTamed())
                return;
            if (c == s_lastTakeOff && Time.time - s_lastTakeOffTime < 1.5f)
                return;          // bags already came off: don't make another item
            // Bags not marked as attached but still holding items count as present and fall
            // through to "Empty the saddlebags first".
            if (!state.Attached && state.ItemCount == 0)
            {
                p.Message(MessageHud.MessageType.Center, "It carries no saddlebags");
                return;
            }
            if (state.ItemCount > 0)
            {
                p.Message(MessageHud.MessageType.Center, "Empty the saddlebags first");
                return;
            }
            if (p.IsRiding())
            {
                p.Message(MessageHud.MessageType.Center, "Get off first");
                return;
            }
            // Records the creature and time right after the request, so a second press within 1.5
            // s is ignored by the check above.
            state.RequestSet(false);
            s_lastTakeOff = c;
            s_lastTakeOffTime = Time.time;
            state.RefreshSoon();
            p.Message(MessageHud.MessageType.Center, "Saddlebags taken off");
        }

        /// <summary>
        /// If any of these checks throws, this returns false, so the keys keep working.
        /// </summary>
        private static bool IsTyping()
        {
            try
            {
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput())
                    return true;
                var chat = Chat.instance;
                return chat != null && chat.HasFocus();
            }
            catch { return false; }
        }
    }
}
