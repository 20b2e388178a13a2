using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// Elemental stones: five items (fire, frost, lightning, poison, spirit) that drop from dying
    /// creatures. Used on a tamed creature (or its saddle), a stone adds a star and gives the
    /// creature the stone's element: extra damage of that element on its attacks, resistance to
    /// it, a glow in its colour and a hover line.
    /// </summary>
    internal static class ElementStones
    {
        // ---------------- Settings ----------------
        internal const string Section = "10 - Elemental stones";

        internal static ConfigEntry<float> DropChance;
        internal static ConfigEntry<StoneKind> KindSetting;
        internal static ConfigEntry<string> BiomeMap;
        internal static ConfigEntry<bool> NoTameDrops;
        internal static ConfigEntry<bool> CanUse;
        internal static ConfigEntry<int> MaxStars;
        internal static ConfigEntry<bool> Replace;
        internal static ConfigEntry<float> DamagePerStar;
        internal static ConfigEntry<bool> Resist;
        internal static ConfigEntry<int> VeryFrom;
        internal static ConfigEntry<bool> Glow;
        internal static ConfigEntry<float> GlowBrightness;
        internal static ConfigEntry<bool> HoverLine;
        internal static ConfigEntry<bool> KeepInPalStones;
        internal static ConfigEntry<bool> TopLook;

        private static ConfigurationManagerAttributes Host()
        {
            // Each call builds a new attribute object; these settings are marked for admins only.
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        /// <summary>
        /// Binds the settings. Changing the biome map drops the parsed map (it is parsed again
        /// when next needed); the glow settings refresh the creatures' glow at once.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The stone is spawned on its own, next to the normal loot, so drop-list mods never
            // see it.
            DropChance = cfg.Bind(Section, "Element stone drop chance", 0.5f, new ConfigDescription("Chance in percent that a creature drops one elemental stone (Fire, Frost, Lightning, Poison or Spirit) when it dies, wherever it dies and whoever kills it. Bosses count like any other creature; players and summoned creatures never drop one, and tamed creatures only when No stones from tames is off. The stone pops out where the creature died, besides its normal loot, so drop-list mods such as Drop That neither remove nor change it (set this to 0 if you'd rather hand the stones out through such a mod; their prefab names are " + PrefabPrefix + "Fire, _Frost, _Lightning, _Poison and _Spirit). 0 = no stones drop.", new AcceptableValueRange<float>(0f, 100f), Host()));
            KindSetting = cfg.Bind(Section, "Stone kind", StoneKind.Random, new ConfigDescription("Which of the five stones drops. Random: any of the five, each as likely. Biome: the element of the biome the creature died in (see Stone by biome); a biome that isn't in that list gives a random one.", null, Host()));
            BiomeMap = cfg.Bind(Section, "Stone by biome", "Meadows:Lightning, BlackForest:Spirit, Swamp:Poison, Mountain:Frost, Plains:Fire, Mistlands:Spirit, AshLands:Fire, DeepNorth:Frost, Ocean:Lightning", new ConfigDescription("With Stone kind = Biome: the stone each biome gives, as Biome:Element pairs separated by commas. Biomes: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. Elements: Fire, Frost, Lightning, Poison, Spirit.", null, Host()));
            NoTameDrops = cfg.Bind(Section, "No stones from tames", true, new ConfigDescription("Tamed creatures (anyone's) drop no stones when they die, so a breeding pen can't be farmed for them. Off: tamed creatures can drop stones like wild ones.", null, Host()));
            CanUse = cfg.Bind(Section, "Stones can be used", true, new ConfigDescription("Look at a tamed creature (or its saddle) and use an elemental stone from your hotbar, as you would a saddle: the creature gains a star and the stone's element (see the settings below), and the game's small message top left says what it is now. Works on every tamed creature in the world (the game and the taming mods don't record who tamed what), but not on summoned ones, which vanish again. Off: stones can't be used (the game's usual \"can't use\" message); they still drop and stack.", null, Host()));
            // The range is 0 to 20 stars; 0 means stones only set the element.
            MaxStars = cfg.Bind(Section, "Most stars from stones", 10, new ConfigDescription("Stones add a star only while the creature has fewer stars than this (10 stars = level 11, the most Procreation Plus breeds). At the limit a stone of another element only changes the element, and one of the same element is refused (you keep it). Stars a creature has from elsewhere are never taken away. 0 = stones never add stars, they only give the element.", new AcceptableValueRange<int>(0, 20), Host()));
            Replace = cfg.Bind(Section, "New element replaces the old", true, new ConfigDescription("A creature holds one element. On: a stone of another element replaces it (and still adds a star below the limit). Off: once a creature has an element, only stones of that element work on it.", null, Host()));
            DamagePerStar = cfg.Bind(Section, "Element damage per star", 5f, new ConfigDescription("Fixed damage of the creature's element added to every attack it makes (bites, swings, shots and area attacks, also while you ride it), per star it has: 5 = +5 at 1 star, +50 at 10 stars (a 10-star creature already hits 6 times as hard as a 0-star one from its stars alone). Fire, poison and spirit hurt over a few seconds and frost hits at once and slows, as the game's own; most living creatures are immune to spirit, so it mostly hurts the undead. Never a percentage. 0 = no extra damage.", new AcceptableValueRange<float>(0f, 100f), Host()));
            Resist = cfg.Bind(Section, "Element resistance", true, new ConfigDescription("A creature with an element takes less damage of that element: half (the game's Resistant), or a quarter (Very resistant) from Very resistant from stars. It never makes a creature more vulnerable than it already is: one that is immune stays immune. Off: it takes that element's damage as before.", null, Host()));
            // 0 turns off Very resistant entirely.
            VeryFrom = cfg.Bind(Section, "Very resistant from stars", 6, new ConfigDescription("From this many stars a creature is Very resistant (a quarter of the damage) to its own element instead of Resistant (half). 0 = never very resistant.", new AcceptableValueRange<int>(0, 20), Host()));
            Glow = cfg.Bind(Section, "Glow", true, "Creatures with an element glow in its colour (fire orange, frost ice blue, lightning yellow, poison green, spirit violet): one soft light at the creature, and a faint tint on it where its look allows one. Every player sees it on their own screen. Off: no glow on your screen; the creatures keep their element.");
            GlowBrightness = cfg.Bind(Section, "Glow brightness", 1f, new ConfigDescription("How bright the glow is: 1 = normal, 0.1 = barely, 3 = very bright. Applies at once.", new AcceptableValueRange<float>(0.1f, 3f)));
            HoverLine = cfg.Bind(Section, "Show element on hover", true, "Looking at a creature with an element adds a line with its element, in its colour, to the hover text. Off: no extra line.");
            KeepInPalStones = cfg.Bind(Section, "Keep element in pal stones", true, "With Portable Pals: when the game starts, adds " + KeyElement + " to the creature data Portable Pals keeps in its stones (through its API, or else its \"Mod ZDOs\" setting), so a creature caught in a pal stone keeps its element (Portable Pals keeps its stars itself). Off: Portable Pals is left alone, and a creature put in a pal stone comes out without its element.");
            TopLook = cfg.Bind(Section, "High stars keep the top look", true, "The game has a star look (a little bigger, other colours) for 1 and 2 stars only: a creature with 3 or more stars looks like a 0-star one, and one that got its third star (from a stone, say) shrinks back when its area loads again. On: creatures with more stars than the game has looks for show its highest star look, also as a ragdoll. Off: as in the game.");
            // Setting s_map to null makes Map parse the setting again on its next call.
            BiomeMap.SettingChanged += (s, e) => s_map = null;
            // The glow is refreshed at once on every loaded creature when either glow setting
            // changes.
            Glow.SettingChanged += (s, e) => ElementGlow.RefreshAll();
            GlowBrightness.SettingChanged += (s, e) => ElementGlow.RefreshAll();
        }

        // ---------------- Setup ----------------

        /// <summary>The element's key in a creature's ZDO (also kept by Portable Pals).</summary>
        internal const string KeyElement = "sylero_pb_element";
        private const string RpcUse = "sylero_pb_stone"; // user -> owner: using a stone
        private const string RpcResult = "sylero_pb_stone_r"; // owner -> user: what happened
        private const string RpcApplied = "sylero_pb_stoned"; // owner -> everybody: the level/element now
        internal const string PrefabPrefix = "sylero_pb_ElementStone_";
        private const string PortablePalsGuid = "meldurson.valheim.PortablePals";

        /// <summary>
        /// Patches the stone drops, stone use (and the glow and the hover line with it), element
        /// damage, resistance, the top star look and growing up; the stone items are made once
        /// the game's own prefabs are available.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            // One patch at a time: a patch that won't apply must not cost the other ones too.
            List<string> done = new List<string>();
            Part(harmony, typeof(DropPatch), "stones dropping", done);
            Part(harmony, typeof(UsePatch), "using stones (and the glow and hover line)", done);
            Part(harmony, typeof(DamagePatch), "element damage", done);
            Part(harmony, typeof(ResistPatch), "element resistance", done);
            Part(harmony, typeof(LookPatch), "the top star look", done);
            Part(harmony, typeof(GrowPatch), "elements kept when young ones grow up", done);
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            FileLog.Info(PackBeastsPlugin.Log, "Elemental stones: set up " + string.Join(", ", done) + ".");
        }

        private static void Part(Harmony harmony, Type type, string what, List<string> done)
        {
            try
            {
                // PatchAll on one type applies only that type's Harmony attributes.
                harmony.PatchAll(type);
                done.Add(what);
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Elemental stones: " + what + " couldn't be set up, so that part stays off: " + e.Message);
            }
        }

        /// <summary>The game's gems a stone is copied from, the first one found.</summary>
        private static readonly string[] LookFrom = new string[] { "Crystal", "Ruby", "AmberPearl", "Amber" };

        /// <summary>The first sentence of each stone's description, by element.</summary>
        private static readonly string[] Flavour = new string[]
        {
            "",
            "Warm to the touch, and it never cools.",
            "Cold as glacier ice, and it never thaws.",
            "It crackles when you close your hand around it.",
            "A bitter green dew beads on it.",
            "It whispers when the night is quiet."
        };

        internal static readonly GameObject[] Items = new GameObject[6]; // the stone prefabs, by element (1..5)
        internal static readonly string[] ItemNames = new string[6]; // their item names (to recognise stones)
        internal static readonly Sprite[] Icons = new Sprite[6]; // their icons, by element

        private static void AddItems()
        {
            // Unsubscribed first, so the stones are made only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            try
            {
                LoadIcons(); // the stones' own icons (the copied gem's stay when these fail)
                // the renamed, recoloured copy of one of the game's gems (crystal, ruby,
                // amber pearl, amber)
                string template = null;
                // The first gem in LookFrom that exists and has an ItemDrop is used as the
                // template for all five stones.
                foreach (string candidate in LookFrom)
                {
                    var prefab = PrefabManager.Instance.GetPrefab(candidate);
                    if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
                    {
                        template = candidate;
                        break;
                    }
                }
                if (template == null)
                {
                    PackBeastsPlugin.Log.LogError("Elemental stones: none of the game's gems (" + string.Join(", ", LookFrom) + ") was found to copy, so the stones weren't made.");
                    return;
                }

                List<string> made = new List<string>();
                string colours = null;
                // Elements are 1 to 5; index 0 of Items, ItemNames, Icons and Flavour stays empty.
                for (int element = ElementMath.Fire; element <= ElementMath.Spirit; element++)
                {
                    // a failing stone must not cost the others their chance: each on its own try
                    try
                    {
                        var name = ElementMath.Name(element) + " stone";
                        var config = new ItemConfig();
                        config.Name = name;
                        config.Description = Description(element);
                        config.Weight = 0.2f;
                        config.StackSize = 20;
                        if (Icons[element] != null) config.Icons = new Sprite[] { Icons[element] };
                        var item = new CustomItem(PrefabPrefix + ElementMath.Name(element), template, config);
                        // When the copy failed, only this stone is skipped; its Items and
                        // ItemNames slots stay null.
                        if (item.ItemPrefab == null || item.ItemDrop == null)
                        {
                            PackBeastsPlugin.Log.LogError("Elemental stones: the " + ElementMath.Name(element) + " stone couldn't be made (no " + template + " to copy).");
                            continue;
                        }
                        var shared = item.ItemDrop.m_itemData.m_shared;
                        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        // Stack size and weight are set on the shared data as well as in the
                        // ItemConfig, so the copied gem's values don't remain.
                        shared.m_maxStackSize = 20;
                        shared.m_weight = 0.2f;
                        shared.m_teleportable = true;
                        shared.m_questItem = false;
                        shared.m_value = 0; // it only drops; it has no place in a trader
                        string colour = Tint(item.ItemPrefab, element);
                        // Only the first stone's tint summary is kept for the log line.
                        if (colours == null) colours = colour;
                        ItemManager.Instance.AddItem(item);
                        Items[element] = item.ItemPrefab;
                        // This name is what StoneOf matches against.
                        ItemNames[element] = shared.m_name;
                        made.Add(ElementMath.Name(element));
                    }
                    catch (Exception e)
                    {
                        PackBeastsPlugin.Log.LogError("Elemental stones: making the " + ElementMath.Name(element) + " stone failed: " + e);
                    }
                }
                FileLog.Info(PackBeastsPlugin.Log, "Elemental stones: " + made.Count + " stones made (" + string.Join(", ", made) + "), each a copy of the game's " + template + " (" + colours + "), weight 0.2, stacks of 20, teleportable, " + (Icons[1] != null ? "own icons" : "the game's icon (own icons failed)") + "; no recipes: they only drop. Drop chance " + DropChance.Value.ToString("0.##") + " % (" + KindSetting.Value + (NoTameDrops.Value ? ", none from tames" : ", tames too") + "), use " + (CanUse.Value ? "on" : "off") + ", most stars from stones " + MaxStars.Value + ", new element replaces the old " + (Replace.Value ? "on" : "off") + ", element damage " + DamagePerStar.Value.ToString("0.##") + " per star, resistance " + (Resist.Value ? "on (very resistant from " + VeryFrom.Value + " stars)" : "off") + ", glow " + (Glow.Value ? "on" : "off") + ", top star look " + (TopLook.Value ? "on" : "off") + ". (These are this game's values; the host's apply once you join.)");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogError("Elemental stones: making the stones failed: " + e);
            }
            // This runs even when making the stones failed, since it doesn't depend on them.
            KeepElementInPalStones(); // idempotent (by the setting's comma list)
        }

        /// <summary>A stone's description: what it is, how to use it, what it does.</summary>
        private static string Description(int element)
        {
            string lower = ElementMath.Name(element).ToLowerInvariant();
            return Flavour[element] + " Look at any tamed creature and use the stone from your hotbar: the creature gains a star and becomes a " + ElementMath.Name(element) + " creature. Its attacks add " + lower + " damage" + (element == ElementMath.Spirit ? " (spirit mostly hurts the undead)" : "") + ", " + lower + " hurts it less, and it glows " + ElementMath.ColourWord(element) + ". A creature holds one element at a time.";
        }

        /// <summary>
        /// Tells the stone apart from the gem it was copied from: every renderer's materials
        /// get a new instance of their own (so the gems and anything else that shares them
        /// stay plain), renamed with the element, coloured (the main colour and the emission
        /// the gems use), and a little point light is added in the stone's own colour.
        /// </summary>
        private static string Tint(GameObject prefab, int element)
        {
            float[] colour = ElementMath.Colour(element);
            Color tint = new Color(colour[0], colour[1], colour[2], 1f);
            int materials = 0, coloured = 0, emitting = 0;
            string shader = null;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh renderers are tinted; particle and other renderers stay as copied.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Material[] shared = renderer.sharedMaterials;
                for (int m = 0; m < shared.Length; m++)
                {
                    if (shared[m] == null) continue;
                    // Each material is copied, so the original gem and anything else that shares
                    // its materials keep their colour.
                    var instance = new Material(shared[m]) { name = shared[m].name + "_" + ElementMath.Name(element) };
                    if (shader == null) shader = instance.shader != null ? instance.shader.name : "?";
                    materials++;
                    if (instance.HasProperty("_Color")) { instance.SetColor("_Color", tint); coloured++; }
                    if (instance.HasProperty("_EmissionColor"))
                    {
                        // Emission is 60 % of the tint, and the keyword is turned on so shaders
                        // that use it show the emission.
                        instance.SetColor("_EmissionColor", tint * 0.6f);
                        instance.EnableKeyword("_EMISSION");
                        emitting++;
                    }
                    shared[m] = instance;
                }
                // The array is assigned back, because Unity's sharedMaterials getter returns a
                // copy of the array.
                renderer.sharedMaterials = shared;
            }
            // its own small light
            var lightObject = new GameObject("sylero_pb_stone_light");
            // Parented without keeping world position, so the 0.15 m local offset is relative to
            // the stone.
            lightObject.transform.SetParent(prefab.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = tint;
            light.range = 1.6f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;
            return "shader " + (shader ?? "none") + ": " + coloured + " of " + materials + " materials coloured, " + emitting + " glowing, a 1.6 m light";
        }

        /// <summary>
        /// The element icons: five squares side by side in one bundled image, sliced into
        /// sprites once. Missing or unreadable icons leave the list empty and the stones keep
        /// the copied gem's icon.
        /// </summary>
        private static void LoadIcons()
        {
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PackBeasts.elementstones.png"))
                {
                    if (stream == null)
                    {
                        PackBeastsPlugin.Log.LogWarning("Elemental stones: the icons aren't in the mod; the stones show the copied gem's icon.");
                        return;
                    }
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full or the stream ends.
                    byte[] bytes = new byte[stream.Length];
                    int pos = 0;
                    while (pos < bytes.Length)
                    {
                        int read = stream.Read(bytes, pos, bytes.Length - pos);
                        if (read <= 0) break;
                        pos += read;
                    }
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage replaces the 2x2 placeholder with the image's real size and
                    // format.
                    texture.LoadImage(bytes); // resets its size
                    texture.name = "sylero_elementstones_icons";
                    int side = texture.height;
                    for (int element = ElementMath.Fire; element <= ElementMath.Spirit; element++)
                    {
                        // slice by the height (the square per element)
                        if (side > 0 && texture.width >= side * element)
                            Icons[element] = Sprite.Create(texture, new Rect(side * (element - 1), 0f, side, side), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Elemental stones: loading the icons failed: " + e.Message);
            }
        }

        /// <summary>Which element stone an item is (0: not one, or unknown to this session).</summary>
        internal static int StoneOf(ItemDrop.ItemData item)
        {
            // Stones are recognised by the shared item name of the prefabs made in this session;
            // any item with that name matches.
            if (item == null || item.m_shared == null || item.m_shared.m_name == null) return ElementMath.None;
            for (int element = ElementMath.Fire; element <= ElementMath.Spirit; element++)
            {
                // A null name means that stone wasn't made, and it is skipped, so a null item name
                // can never match it.
                if (ItemNames[element] != null && item.m_shared.m_name == ItemNames[element])
                    return element;
            }
            return ElementMath.None;
        }

        /// <summary>The game's stone for this element: ours, or looked up by prefab name.</summary>
        private static GameObject ItemPrefab(int element)
        {
            if (!ElementMath.Valid(element)) return null;
            if (Items[element] != null) return Items[element];
            // When this session made no prefab, the stone is looked up in the scene by its prefab
            // name instead. This is null before the scene exists.
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabPrefix + ElementMath.Name(element)) : null;
        }

        // ---------------- Portable Pals ----------------

        /// <summary>
        /// Tells Portable Pals to keep the element in a creature's pal stone: through its API
        /// when it has one, else through its own "Mod ZDOs" setting. One of the two.
        /// </summary>
        private static void KeepElementInPalStones()
        {
            try
            {
                if (KeepInPalStones != null && !KeepInPalStones.Value) return;
                PluginInfo info;
                // Without Portable Pals loaded this does nothing. Its absence is not an error.
                if (!Chainloader.PluginInfos.TryGetValue(PortablePalsGuid, out info) || info == null || info.Instance == null) return;
                // Portable Pals' own API (PortablePals.API.AddZDOToSavedValues), by reflection,
                // so it runs without it there too
                Type api = info.Instance.GetType().Assembly.GetType("PortablePals.API", false);
                // The API is looked up by name and signature: a public static method taking one
                // string. If it isn't found, the config fallback is used.
                var add = api != null ? api.GetMethod("AddZDOToSavedValues",
                            BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null) : null;
                if (add != null)
                {
                    add.Invoke(null, new object[] { KeyElement });
                    FileLog.Info(PackBeastsPlugin.Log, "Elemental stones: " + KeyElement + " added to the creature data Portable Pals keeps (its API), so a creature in a pal stone keeps its element (Portable Pals keeps its stars itself).");
                    return;
                }
                // without the API: its "Mod ZDOs" setting
                ConfigEntry<string> entry;
                if (!info.Instance.Config.TryGetEntry("6: Mod Compatibility", "Mod ZDOs", out entry))
                {
                    PackBeastsPlugin.Log.LogWarning("Elemental stones: Portable Pals found, but neither its API nor its \"Mod ZDOs\" setting: a creature in a pal stone may lose its element. Add " + KeyElement + " to that setting.");
                    return;
                }
                // The list is split on commas, names are trimmed and empties dropped, so stray
                // spaces or trailing commas don't create entries.
                List<string> names = (entry.Value ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
                // The setting is written only when the key is missing, so running this more than
                // once adds it once.
                if (!names.Contains(KeyElement)) { names.Add(KeyElement); entry.Value = string.Join(",", names); }
                FileLog.Info(PackBeastsPlugin.Log, "Elemental stones: " + KeyElement + " is in Portable Pals' Mod ZDOs (its API wasn't found; now " + entry.Value + "), so a creature in a pal stone keeps its element.");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Elemental stones: couldn't set up Portable Pals to keep elements: " + e.Message);
            }
        }

        // ---------------- A creature's element ----------------

        /// <summary>A creature's ZNetView (Character.m_nview).</summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        /// <summary>A creature's level field (Character.m_level).</summary>
        private static readonly AccessTools.FieldRef<Character, int> CharLevel =
            AccessTools.FieldRefAccess<Character, int>("m_level");
        /// <summary>The creature a LevelEffects belongs to.</summary>
        private static readonly AccessTools.FieldRef<LevelEffects, Character> LookOwner =
            AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");

        /// <summary>A creature's ZNetView.</summary>
        internal static ZNetView NView(Character c) { return c != null ? CharView(c) : null; }

        /// <summary>A creature's element (0: none), from its ZNetView (the stored one).</summary>
        internal static int ElementOf(ZNetView nview)
        {
            var zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null) return ElementMath.None;
            int element = zdo.GetInt(KeyElementHash, ElementMath.None);
            // Stored values outside the five elements read as 0, so a corrupt or foreign value
            // never picks an element.
            return ElementMath.Valid(element) ? element : ElementMath.None;
        }

        /// <summary>A creature's element (0: none).</summary>
        internal static int ElementOf(Character c) { return c != null ? ElementOf(CharView(c)) : ElementMath.None; }

        /// <summary>
        /// A summoned creature (a "summoned" prefab, Skeleton_Friendly, a Tameable that
        /// unsummons, or one with a capped number of instances): no stone stays on one - it
        /// vanishes again with its element.
        /// </summary>
        internal static bool IsSummoned(Character c, ZNetView nview)
        {
            if (c == null) return false;
            string prefab = Utils.GetPrefabName(c.gameObject);
            // Matched by prefab name: any name containing "summoned" in any case, or exactly
            // Skeleton_Friendly.
            if (prefab != null && (prefab.IndexOf("summoned", StringComparison.OrdinalIgnoreCase) >= 0 || prefab == "Skeleton_Friendly")) return true;
            var tame = c.GetComponent<Tameable>();
            // A Tameable that unsummons by distance or when its owner logs out counts as summoned.
            if (tame != null && (tame.m_unsummonDistance > 0f || tame.m_unsummonOnOwnerLogoutSeconds > 0f)) return true;
            var zdo = nview != null ? nview.GetZDO() : null;
            // A ZDO with a positive instance cap counts as summoned.
            return zdo != null && zdo.GetInt(ZDOVars.s_maxInstances, 0) > 0;
        }

        /// <summary>
        /// The level stored on the creature's ZDO (ZDOVars.s_level), else its own; at least 1.
        /// </summary>
        private static int LevelOf(Character c, ZNetView nview)
        {
            var zdo = nview != null ? nview.GetZDO() : null;
            // At least 1: a stored level of 0 or less is read as level 1, that is 0 stars.
            return Math.Max(1, zdo != null ? zdo.GetInt(ZDOVars.s_level, c.GetLevel()) : c.GetLevel());
        }

        /// <summary>
        /// Sets a creature's level on this game to the one it has where it runs (unless it
        /// already has it): its level field, then the game's onLevelSet, which updates the size
        /// and the star look.
        /// </summary>
        internal static void SyncLevel(Character c, int level, string why)
        {
            int was = c.GetLevel();
            // When the level is unchanged this returns early, so onLevelSet and the star look
            // aren't rerun on every call.
            if (was == level) return;
            // The field is written directly instead of through SetLevel, so only this game's copy
            // changes and the ZDO is left to its owner.
            CharLevel(c) = level;
            try { c.m_onLevelSet?.Invoke(level); }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Elemental stones: updating the star look failed: " + e.Message); }
            if (s_syncLogs < 5)
            {
                s_syncLogs++;
                PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + Utils.GetPrefabName(c.gameObject) + " is level " + level + " on this game now (was " + was + "; " + why + "), as on the game that runs it." + (s_syncLogs == 5 ? " (No more of these this session.)" : ""));
            }
        }

        // ---------------- Biome map ----------------

        /// <summary>
        /// The Stone by biome setting, parsed once (until it changes); parts that aren't
        /// Biome:Element pairs are logged and left out.
        /// </summary>
        private static Dictionary<string, int> Map()
        {
            if (s_map != null) return s_map;
            var bad = new List<string>();
            s_map = ElementMath.ParseBiomeMap(BiomeMap != null ? BiomeMap.Value : "Meadows:Lightning, BlackForest:Spirit, Swamp:Poison, Mountain:Frost, Plains:Fire, Mistlands:Spirit, AshLands:Fire, DeepNorth:Frost, Ocean:Lightning", bad);
            if (bad.Count > 0) PackBeastsPlugin.Log.LogWarning("Elemental stones: Stone by biome has parts that aren't Biome:Element pairs, left out: " + string.Join(" | ", bad));
            return s_map;
        }

        // ---------------- Drops ----------------

        /// <summary>
        /// A creature dies: on the game that owns it, a stone may drop (Drop chance; never from
        /// players or summoned creatures, nor from tamed ones with No stones from tames), of a
        /// random element or, with Stone kind = Biome, its biome's.
        /// </summary>
        private static void RollDrop(Character c)
        {
            try
            {
                if (c == null || DropChance == null || DropChance.Value <= 0f || c.IsPlayer()) return;
                // only the game that owns the creature rolls
                ZNetView nview = CharView(c);
                // Only the game that owns the creature rolls, so several connected games can't
                // each drop a stone for one death.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                ZDOID uid = nview.GetZDO().m_uid;
                // Death can run more than once for the same creature; the ZDOID key lets only the
                // first pass roll.
                if (s_rolled.Contains(uid)) return; // one roll per creature, even if death runs twice
                s_rolled.Add(uid);
                s_rolledOrder.Enqueue(uid);
                while (s_rolledOrder.Count > 64) s_rolled.Remove(s_rolledOrder.Dequeue());

                string prefab = Utils.GetPrefabName(c.gameObject);
                // Tamed creatures are skipped only while NoTameDrops is on. Summoned ones are
                // always skipped.
                if ((c.IsTamed() && NoTameDrops.Value) || IsSummoned(c, nview))
                {
                    if (s_skipLogs < 3)
                    {
                        s_skipLogs++;
                        PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + prefab + " died but can't drop a stone (" + (c.IsTamed() && NoTameDrops.Value ? "tamed; No stones from tames" : "summoned") + ")." + (s_skipLogs == 3 ? " (No more of these this session.)" : ""));
                    }
                    return;
                }
                // A float in [0, 100), compared against a chance given in percent. With a chance
                // of 0.5, about one death in 200 drops a stone.
                float roll = UnityEngine.Random.Range(0f, 100f);
                if (!ElementMath.Drops(roll, DropChance.Value)) return;
                Vector3 at = c.GetCenterPoint();
                // If FindBiome throws, the biome stays "", which is never a map key, so Stone kind
                // = Biome falls back to a random element.
                string biome = ""; // "" when the game can't say for this spot
                try { biome = Heightmap.FindBiome(at).ToString(); } catch { }
                bool byBiome = KindSetting.Value == StoneKind.Biome;
                // The int Range excludes the upper bound, so the random pick is 0 to 4, one value
                // per element; ElementMath.Kind maps it to an element.
                int element = ElementMath.Kind(byBiome, Map(), biome, UnityEngine.Random.Range(0, ElementMath.Count));
                // This can be null when the stone prefab wasn't made in this session; the warning
                // is capped at three.
                var item = ItemPrefab(element);
                if (item == null)
                {
                    if (s_dropFails++ < 3) PackBeastsPlugin.Log.LogWarning("Elemental stones: the " + prefab + " should have dropped a " + ElementMath.Name(element) + " stone, but the stone wasn't made (see the start of the log).");
                    return;
                }
                Spawn(item, at);
                PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + prefab + " (level " + c.GetLevel() + ", " + (biome.Length > 0 ? biome : "no biome") + ") dropped a " + ElementMath.Name(element) + " stone (rolled " + roll.ToString("0.###") + ", under " + DropChance.Value.ToString("0.##") + " %; " + (byBiome ? (Map().ContainsKey(biome) ? "its biome's element" : "random: biome not in Stone by biome") : "random") + ").");
            }
            catch (Exception e)
            {
                if (s_dropFails++ < 3) PackBeastsPlugin.Log.LogWarning("Elemental stones: a stone drop failed: " + e.Message);
            }
        }

        /// <summary>A stone dropped at a spot, turned and tossed a little at random.</summary>
        private static void Spawn(GameObject prefab, Vector3 at)
        {
            var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            var spawned = UnityEngine.Object.Instantiate(prefab, at + UnityEngine.Random.insideUnitSphere * 0.3f, rotation);
            var drop = spawned.GetComponent<ItemDrop>();
            // The dropped item is stamped with the current world level, as other items spawned
            // into the world are.
            if (drop != null) drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
            var rigidbody = spawned.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                var direction = UnityEngine.Random.insideUnitSphere;
                // The y component is flipped, so the toss always goes upward or sideways and never
                // pushes the stone into the ground.
                if (direction.y < 0f) direction.y = -direction.y;
                rigidbody.AddForce(direction * 5f, ForceMode.VelocityChange);
            }
        }

        // ---------------- Using a stone ----------------

        /// <summary>
        /// An item used on a tamed creature (or its saddle): an elemental stone is handled here
        /// and the game's own UseItem is skipped; other items, and stones while using them is
        /// off, go to the game (its usual "can't use" message for a stone).
        /// </summary>
        private static bool TryUse(Character c, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            int stone = StoneOf(item);
            // Returning true lets the game's own UseItem run. That covers items that aren't stones
            // and stones while use is turned off.
            if (stone == ElementMath.None || CanUse == null || !CanUse.Value) return true;
            try { result = Use(c, user, item, stone); }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Elemental stones: using a stone failed: " + e.Message);
                // A failure still counts as handled, so the game doesn't add its own "can't use"
                // message.
                result = true;
            }
            // False skips the original UseItem and any lower-priority prefixes; __result holds
            // what Use decided.
            return false;
        }

        /// <summary>
        /// Checks the creature and the stone on the user's game: a refused stone stays in your
        /// inventory (the message says why); otherwise one stone is taken and the game that runs
        /// the creature is asked to apply it (its answer comes back through RpcResult).
        /// </summary>
        private static bool Use(Character c, Humanoid user, ItemDrop.ItemData item, int stone)
        {
            Player player = user as Player;
            ZNetView nview = NView(c);
            string name = c != null ? c.GetHoverName() : "It";

            // what is wrong, if anything (eligibility, then the outcome)
            string refusal = null;
            int level = 1, element = ElementMath.None;
            // Checks run in order: a valid living creature, then tamed, then not summoned, then
            // the stone rules.
            if (c == null || nview == null || !nview.IsValid() || c.IsDead()) refusal = "Use it on one of your tamed creatures";
            else if (!c.IsTamed()) refusal = "Stones only work on tamed creatures: tame it first";
            else if (IsSummoned(c, nview)) refusal = "A summoned creature can't keep a stone";
            else
            {
                level = LevelOf(c, nview);
                element = ElementOf(nview);
                var rule = ElementMath.Decide(level, element, stone, MaxStars.Value, Replace.Value);
                if (!rule.Ok) refusal = ElementMath.Text(name, rule, level, element);
            }
            if (refusal != null)
            {
                Tell(player, refusal, stone);
                if (s_refusals < 5)
                {
                    s_refusals++;
                    PackBeastsPlugin.Log.LogInfo("Elemental stones: a " + ElementMath.Name(stone) + " stone wasn't used on " + (c != null ? "the " + Utils.GetPrefabName(c.gameObject) : "nothing") + ": " + refusal + " (you keep it)." + (s_refusals == 5 ? " (No more of these this session.)" : ""));
                }
                // A refusal still returns true, so the game shows no second message; the stone is
                // not removed.
                return true; // shown now, not twice: the stone stays in your hand
            }

            Inventory inventory = user.GetInventory();
            // The stone must still be in this inventory, and it is removed before the RPC. If the
            // RPC is refused, the stone comes back through OnAnswer.
            if (inventory == null || !inventory.ContainsItem(item)) return true;
            if (!inventory.RemoveOneItem(item)) return true;

            // Sent to the creature's owner, which may be this same game.
            nview.InvokeRPC(RpcUse, stone); // decided and applied on the game that runs the creature; the answer comes back
            if (s_useLogs < 20)
            {
                s_useLogs++;
                PackBeastsPlugin.Log.LogInfo("Elemental stones: you used a " + ElementMath.Name(stone) + " stone on the " + Utils.GetPrefabName(c.gameObject) + " (" + name + ", level " + level + ", element " + ElementMath.Name(element) + "); " + (nview.IsOwner() ? "this game runs it and applies it" : "the game that runs it applies it") + ".");
            }
            return true;
        }

        /// <summary>Writes the game's small message (top left), on your own screen.</summary>
        private static void Tell(Player player, string text, int stone)
        {
            // Messages appear only on the local player's screen; any other user gets nothing from
            // here.
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(text)) return;
            player.Message(MessageHud.MessageType.TopLeft, text, 0, ElementMath.Valid(stone) ? Icons[stone] : null);
        }

        /// <summary>
        /// A creature was made (Character.Awake): a tameable one gets the stone RPCs, one that
        /// just grew up takes the young one's element, and one with an element starts to glow.
        /// </summary>
        private static void OnLoad(Character c)
        {
            try
            {
                if (c == null || c.IsPlayer()) return;
                ZNetView nview = CharView(c);
                if (nview == null || nview.GetZDO() == null) return;
                if (c.GetComponent<Tameable>() != null)
                {
                    // RPCs are registered only on creatures with a Tameable, because only those
                    // can be the target of a stone.
                    nview.Register<int>(RpcUse, (sender, stone) => OnUseAsked(c, nview, sender, stone));
                    nview.Register<bool, int, string>(RpcResult, (sender, back, stone, text) => OnAnswer(back, stone, text));
                    // The level and element come from the owner; every game registers this handler
                    // so the glow updates everywhere.
                    nview.Register<int, int>(RpcApplied, (sender, level, element) => OnApplied(c, nview, level, element));
                }
                // Only the owning game writes the ZDO, and only a creature with no element yet
                // inherits one; a creature that already has its own element keeps it.
                if (s_growing != ElementMath.None && nview.IsOwner() && ElementOf(nview) == ElementMath.None) Inherit(c, nview);
                // The element is read again after Inherit, which may just have set it.
                int current = ElementOf(nview);
                if (current == ElementMath.None) return;
                var glow = ElementGlow.Ensure(c);
                glow.Refresh(current);
                if (s_loadLogs < 5)
                {
                    s_loadLogs++;
                    int level = c.GetLevel();
                    string lower = ElementMath.Name(current).ToLowerInvariant();
                    PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + Utils.GetPrefabName(c.gameObject) + " (level " + level + ") loaded as " + ElementMath.Name(current) + ": " + (DamagePerStar.Value > 0f ? "+" + ElementMath.Damage(level, DamagePerStar.Value).ToString("0.#") + " " + lower + " on its attacks" : "no extra damage") + ", " + (Resist.Value ? (ElementMath.ResistanceFor(level - 1, VeryFrom.Value) == (int)HitData.DamageModifier.VeryResistant ? "very resistant" : "resistant") + " to " + lower : "no resistance") + ", " + glow.Describe() + "." + (s_loadLogs == 5 ? " (No more of these this session.)" : ""));
                }
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Elemental stones: setting up a creature failed: " + e.Message);
            }
        }

        /// <summary>
        /// The game that runs the creature: decides again and applies the stone (level, health,
        /// element), tells every game, and answers the user (the stone goes back when refused).
        /// </summary>
        private static void OnUseAsked(Character c, ZNetView nview, long sender, int stone)
        {
            try
            {
                if (c == null || nview == null || !nview.IsValid()) return;
                string name = c.GetHoverName();
                string prefab = Utils.GetPrefabName(c.gameObject);

                // the claim was checked on the user's game; this one decides again, with
                // what it knows now
                string refusal = null;
                ElementMath.Outcome rule = default(ElementMath.Outcome);
                int level = c.GetLevel();
                int stored = LevelOf(c, nview);
                // The level seen on this game and the level stored on the ZDO can differ; the
                // decision starts from the level ElementMath.StartLevel picks from the two.
                int start = ElementMath.StartLevel(level, stored);
                int element = ElementOf(nview);
                // The owner can change between the user's check and this RPC. Only the owner may
                // write the ZDO, so anyone else refuses and sends the stone back.
                if (!nview.IsOwner()) refusal = name + " moved to another player's game just then: try again";
                else if (CanUse == null || !CanUse.Value) refusal = "Elemental stones are turned off in this world";
                else if (c.IsDead() || !c.IsTamed()) refusal = "Stones only work on tamed creatures";
                else if (IsSummoned(c, nview)) refusal = "A summoned creature can't keep a stone";
                else
                {
                    // The decision runs again here with the owner's own settings and state,
                    // because the user's game may have seen an older level or element.
                    rule = ElementMath.Decide(start, element, stone, MaxStars.Value, Replace.Value);
                    if (!rule.Ok) refusal = ElementMath.Text(name, rule, start, element);
                }
                if (refusal != null)
                {
                    // back = true makes the user's game return the stone, which was already taken
                    // out of the inventory.
                    nview.InvokeRPC(sender, RpcResult, true, stone, refusal); // the stone goes back
                    PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + prefab + " (" + name + ") didn't take a " + ElementMath.Name(stone) + " stone: " + refusal + "; the stone goes back.");
                    return;
                }

                // the health left keeps its share of the new maximum
                float oldHealth = c.GetHealth();
                float oldMax = c.GetMaxHealth();
                // The share of health left is kept. For example, 300 of 600 gives 0.5; if the new
                // maximum is 900, the creature is set to 450. A maximum of 0 counts as full.
                float fraction = oldMax > 0f ? Mathf.Clamp01(oldHealth / oldMax) : 1f;

                // The level is set only when it differs from this game's copy or from the stored
                // one, so an element-only change leaves health alone.
                if (rule.Level != level || rule.Level != stored)
                {
                    c.SetLevel(rule.Level);
                    // Health is set to at least 1, so the rescale can never kill the creature. A
                    // dead creature is left as it is.
                    if (!c.IsDead()) c.SetHealth(Mathf.Max(1f, fraction * c.GetMaxHealth()));
                }
                // The element goes into the ZDO before the broadcast, so games that load the
                // creature later read it from there.
                nview.GetZDO().Set(KeyElementHash, rule.Element);
                // every game: the level and the glow
                nview.InvokeRPC(ZNetView.Everybody, RpcApplied, rule.Level, rule.Element);
                string text = ElementMath.Text(name, rule, start, element);
                nview.InvokeRPC(sender, RpcResult, false, stone, text);
                PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + prefab + " (" + name + ") took a " + ElementMath.Name(stone) + " stone: level " + start + " -> " + rule.Level + " (" + ElementMath.Stars(rule.Level - 1) + "), element " + ElementMath.Name(element) + " -> " + ElementMath.Name(rule.Element) + ", health " + oldHealth.ToString("0") + "/" + oldMax.ToString("0") + " -> " + c.GetHealth().ToString("0") + "/" + c.GetMaxHealth().ToString("0") + (rule.Result == ElementMath.Result.ElementOnly ? " (at the most stars stones give: element only)" : "") + (level != stored ? " (this game's copy said level " + level + ", the creature level " + stored + "; started from " + start + ")" : "") + ".");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Elemental stones: applying a stone failed: " + e.Message);
                // On failure the user is still told and the stone still comes back; a failure in
                // this reply is swallowed so it can't hide the first error.
                try { nview.InvokeRPC(sender, RpcResult, true, stone, "The stone didn't take: try again"); } catch { }
            }
        }

        /// <summary>
        /// The user's side: the message, and the stone back when it was refused (into the
        /// inventory, or dropped at your feet when that is full).
        /// </summary>
        private static void OnAnswer(bool back, int stone, string text)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                Tell(player, text, stone);
                if (!back) return;
                var item = ItemPrefab(stone);
                if (item == null) return;
                Inventory inventory = player.GetInventory();
                // CanAddItem is checked first, so a full inventory leads to the drop below and the
                // stone is not lost.
                if (inventory != null && inventory.CanAddItem(item, 1) && inventory.AddItem(item, 1))
                    PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + ElementMath.Name(stone) + " stone came back to your inventory (" + text + ").");
                else
                {
                    // full: it drops at the spot, where it can be picked up
                    Spawn(item, player.transform.position + Vector3.up);
                    PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + ElementMath.Name(stone) + " stone came back; your inventory is full, so it dropped at your feet (" + text + ").");
                }
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Elemental stones: handling the answer failed: " + e.Message);
            }
        }

        /// <summary>
        /// Every game: a stone changed a creature; games that don't run it take over the level,
        /// and the glow shows the element.
        /// </summary>
        private static void OnApplied(Character c, ZNetView nview, int level, int element)
        {
            try
            {
                if (c == null || nview == null || !nview.IsValid()) return;
                // The owner has already set the level itself. Other games copy it, and levels
                // below 1 are ignored.
                if (!nview.IsOwner() && level >= 1) SyncLevel(c, level, "a stone was used on it");
                // A glow is created only when there is an element. An existing glow is still
                // refreshed when the element is 0, so a cleared element turns its light off.
                if (element != ElementMath.None || c.GetComponent<ElementGlow>() != null)
                {
                    var glow = ElementGlow.Ensure(c);
                    glow.Refresh(element);
                    glow.Quiet();
                }
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Elemental stones: showing a stone's change failed: " + e.Message);
            }
        }

        // ---------------- Elements and damage ----------------

        /// <summary>The hash of KeyElement (the ZDO key).</summary>
        internal static readonly int KeyElementHash = "sylero_pb_element".GetStableHashCode();

        /// <summary>
        /// The element of the young one whose Growup.GrowUpdate is running (0 otherwise): the
        /// grown creature it makes takes it over.
        /// </summary>
        private static int s_growing;

        /// <summary>
        /// A grown creature (owned here, no element yet) takes the young one's element.
        /// </summary>
        private static void Inherit(Character c, ZNetView nview)
        {
            // The value is read and cleared at once, so only the first creature made during this
            // grow update takes the element.
            int element = s_growing;
            s_growing = ElementMath.None;
            nview.GetZDO().Set(KeyElementHash, element);
            if (s_growLogs < 5)
            {
                s_growLogs++;
                PackBeastsPlugin.Log.LogInfo("Elemental stones: a young one grew up into a " + Utils.GetPrefabName(c.gameObject) + " and keeps its element, " + ElementMath.Name(element) + " (the game copies its level)." + (s_growLogs == 5 ? " (No more of these this session.)" : ""));
            }
        }

        /// <summary>The creature that makes an attack (Attack.m_character).</summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>How often each message went to the log (each is capped).</summary>
        private static int s_dropFails, s_useLogs, s_refusals, s_hitLogs, s_hitFails, s_resistLogs, s_resistFails, s_lookLogs;
        private static int s_syncLogs, s_loadLogs, s_skipLogs, s_growLogs;

        /// <summary>The parsed biome map (see its setting).</summary>
        private static Dictionary<string, int> s_map;

        /// <summary>Creatures already rolled for (the last 64).</summary>
        private static readonly HashSet<ZDOID> s_rolled = new HashSet<ZDOID>();
        private static readonly Queue<ZDOID> s_rolledOrder = new Queue<ZDOID>();

        // ---------------- Patches ----------------

        private static class DropPatch
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "OnDeath")]
            private static void DeathDrop(Character __instance)
            {
                RollDrop(__instance);
            }
        }

        private static class UsePatch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            [HarmonyPatch(typeof(Tameable), "UseItem")]
            private static bool OnCreature(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // High priority lets the stone check run before other mods' UseItem prefixes on
                // the same method.
                return TryUse(__instance != null ? __instance.GetComponent<Character>() : null, user, item, ref __result);
            }

            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            [HarmonyPatch(typeof(Sadle), "UseItem")]
            private static bool OnSaddle(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // The saddle forwards to the creature it sits on, so using a stone on the saddle
                // acts like using it on the creature.
                return TryUse(__instance != null ? __instance.GetCharacter() : null, user, item, ref __result);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "Awake")]
            private static void Loaded(Character __instance)
            {
                OnLoad(__instance);
            }

            /// <summary>The element's line in the hover text, in its colour.</summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), "GetHoverText")]
            private static void Hover(Tameable __instance, ref string __result)
            {
                try
                {
                    // The line is added only to hover text that is already there; an empty result
                    // stays empty.
                    if (HoverLine == null || !HoverLine.Value || string.IsNullOrEmpty(__result) || __instance == null) return;
                    int element = ElementOf(__instance.GetComponent<Character>());
                    if (element != ElementMath.None)
                        __result = __result + "\n<color=" + ElementMath.Hex(element) + ">" + ElementMath.Name(element) + "</color> element";
                }
                catch { }
            }
        }

        private static class GrowPatch
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Growup), "GrowUpdate")]
            private static void Growing(Growup __instance)
            {
                // Cleared before each grow update, so an element left from an earlier young one
                // can never pass to another creature.
                s_growing = ElementMath.None;
                try
                {
                    // The young one's element is held only while GrowUpdate runs; OnLoad picks it
                    // up when the grown creature's Awake runs inside that call.
                    if (__instance != null) s_growing = ElementOf(__instance.GetComponent<Character>());
                }
                catch
                {
                    s_growing = ElementMath.None;
                }
            }

            /// <summary>
            /// The finalizer runs even when GrowUpdate throws, so s_growing is always cleared
            /// afterwards; the original exception is returned and rethrown unchanged.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Growup), "GrowUpdate")]
            private static Exception Grown(Exception __exception)
            {
                s_growing = ElementMath.None;
                return __exception;
            }
        }

        private static class DamagePatch
        {
            // Attack.ModifyDamage: damage is added to hitData.m_damage (never a percentage)
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Attack), "ModifyDamage")]
            private static void AddDamage(Attack __instance, HitData hitData)
            {
                try
                {
                    // DamagePerStar 0 or below adds nothing and skips the element lookup.
                    if (hitData == null || DamagePerStar == null || DamagePerStar.Value <= 0f || __instance == null) return;
                    Humanoid user = AttackOwner(__instance);
                    // Player attacks are never changed; only creature attacks get element damage.
                    if (user == null || user.IsPlayer()) return;
                    int element = ElementOf(user);
                    if (element == ElementMath.None) return;
                    // The damage is worked out from the attacker's current level on this game.
                    float damage = ElementMath.Damage(user.GetLevel(), DamagePerStar.Value);
                    switch (element)
                    {
                        case ElementMath.Fire: hitData.m_damage.m_fire += damage; break;
                        case ElementMath.Frost: hitData.m_damage.m_frost += damage; break;
                        case ElementMath.Lightning: hitData.m_damage.m_lightning += damage; break;
                        case ElementMath.Poison: hitData.m_damage.m_poison += damage; break;
                        case ElementMath.Spirit: hitData.m_damage.m_spirit += damage; break;
                    }
                    if (s_hitLogs < 5)
                    {
                        s_hitLogs++;
                        ItemDrop.ItemData weapon = __instance.GetWeapon();
                        PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + Utils.GetPrefabName(user.gameObject) + "'s attack " + (weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : (weapon != null ? weapon.m_shared?.m_name : null) ?? "?") + " hits with +" + damage.ToString("0.#") + " " + ElementMath.Name(element).ToLowerInvariant() + " (level " + user.GetLevel() + ", " + DamagePerStar.Value.ToString("0.##") + " per star" + ((user.GetComponent<Tameable>()?.HaveRider() ?? false) ? ", ridden" : "") + ")." + (s_hitLogs == 5 ? " (No more of these this session.)" : ""));
                    }
                }
                catch (Exception e)
                {
                    if (s_hitFails++ < 3) PackBeastsPlugin.Log.LogWarning("Elemental stones: adding element damage failed: " + e.Message);
                }
            }
        }

        private static class ResistPatch
        {
            /// <summary>
            /// Character.GetDamageModifiers: a creature with an element resists it (Resistant, or
            /// Very resistant from Very resistant from stars); ElementMath.Better weighs that
            /// against the creature's own modifier, so an immune one stays immune.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
            private static void AddResistance(Character __instance, ref HitData.DamageModifiers __result)
            {
                try
                {
                    if (Resist == null || !Resist.Value || __instance == null || __instance.IsPlayer()) return;
                    int element = ElementOf(__instance);
                    if (element == ElementMath.None) return;
                    // Stars are level minus 1, clamped at 0, so a level 0 creature counts as 0
                    // stars.
                    int wanted = ElementMath.ResistanceFor(Math.Max(0, __instance.GetLevel() - 1), VeryFrom.Value);
                    HitData.DamageModifier before;
                    switch (element)
                    {
                        case ElementMath.Fire: before = __result.m_fire; __result.m_fire = (HitData.DamageModifier)ElementMath.Better((int)before, wanted); break;
                        case ElementMath.Frost: before = __result.m_frost; __result.m_frost = (HitData.DamageModifier)ElementMath.Better((int)before, wanted); break;
                        case ElementMath.Lightning: before = __result.m_lightning; __result.m_lightning = (HitData.DamageModifier)ElementMath.Better((int)before, wanted); break;
                        case ElementMath.Poison: before = __result.m_poison; __result.m_poison = (HitData.DamageModifier)ElementMath.Better((int)before, wanted); break;
                        // Every element other than the first four lands here, which leaves only
                        // spirit.
                        default: before = __result.m_spirit; __result.m_spirit = (HitData.DamageModifier)ElementMath.Better((int)before, wanted); break; // spirit
                    }
                    if (s_resistLogs < 5)
                    {
                        s_resistLogs++;
                        // Better is worked out again for the log, so the logged value equals the
                        // one just stored.
                        PackBeastsPlugin.Log.LogInfo("Elemental stones: the " + Utils.GetPrefabName(__instance.gameObject) + " (" + ElementMath.Name(element) + ", " + ElementMath.Stars(__instance.GetLevel() - 1) + ") takes " + ElementMath.Name(element).ToLowerInvariant() + " damage as " + (HitData.DamageModifier)ElementMath.Better((int)before, wanted) + " (its own: " + before + ")." + (s_resistLogs == 5 ? " (No more of these this session.)" : ""));
                    }
                }
                catch (Exception e)
                {
                    if (s_resistFails++ < 3) PackBeastsPlugin.Log.LogWarning("Elemental stones: element resistance failed: " + e.Message);
                }
            }
        }

        private static class LookPatch
        {
            /// <summary>A creature with more stars than the game has looks for shows the highest look.</summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
            private static void TopStarLook(LevelEffects __instance, ref int level)
            {
                try
                {
                    if (TopLook == null || !TopLook.Value || __instance == null) return;
                    List<LevelEffects.LevelSetup> setups = __instance.m_levelSetups;
                    // Star looks cover levels 2 to Count+1, so only a level above that is raised.
                    // With two setups, level 3 (2 stars) stays as it is, and level 5 is shown as
                    // level 3, the highest look.
                    if (setups == null || setups.Count == 0 || level - 1 <= setups.Count) return;
                    int was = level;
                    // Only the level passed to the visualisation changes; the creature's own level
                    // and its stats stay the same.
                    level = setups.Count + 1;
                    if (s_lookLogs < 3)
                    {
                        s_lookLogs++;
                        Character owner = LookOwner(__instance);
                        PackBeastsPlugin.Log.LogInfo("Elemental stones: a level " + was + " " + (owner != null ? Utils.GetPrefabName(owner.gameObject) : __instance.name) + " shows the game's look for level " + level + " (the game has star looks up to level " + level + " only; without this it would look like a level 1)." + (s_lookLogs == 3 ? " (No more of these this session.)" : ""));
                    }
                }
                catch { }
            }

            /// <summary>The colours of the highest star look for such a creature.</summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
            private static void TopStarColours(LevelEffects __instance, ref float hue, ref float saturation, ref float value)
            {
                try
                {
                    if (TopLook == null || !TopLook.Value || __instance == null) return;
                    Character owner = LookOwner(__instance);
                    List<LevelEffects.LevelSetup> setups = __instance.m_levelSetups;
                    // The same threshold as TopStarLook, but read from the owner's current level,
                    // since this method gets no level argument.
                    if (owner == null || setups == null || setups.Count == 0 || owner.GetLevel() - 1 <= setups.Count) return;
                    // The last setup is the highest star look the prefab has; its colours replace
                    // the ones the game worked out.
                    LevelEffects.LevelSetup top = setups[setups.Count - 1];
                    if (top == null) return;
                    hue = top.m_hue;
                    saturation = top.m_saturation;
                    value = top.m_value;
                }
                catch { }
            }
        }

        /// <summary>How the drop is rolled: any of the five stones (Random), or by the biome it died in (Biome).</summary>
        internal enum StoneKind { Random, Biome }
    }
}
