/*
 * Adds the riding handle item and lets it act as a saddle on tamed creatures that have none. Bind
 * must run first, because AddItem and the Harmony patches read its entries. AddItem clones
 * SaddleLox through Jotunn and fills Item, ItemDrop and ItemName. Until that succeeds,
 * TameableAwake hands out no handles and IsHandleItem answers false. SpotFor keeps a parsed cache
 * of Spot per creature that a setting change clears, and PutAway and TakeOut share s_putAway so
 * only hands that were emptied are given back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace PackBeasts;

// Riding handle: a small leather grip that works like a saddle on a tamed creature that can't wear one. The
// item is a clone of SaddleLox's item with a look of its own.
internal static class RidingHandles
{
    internal const string Section = "5 - Riding handle";
    internal static ConfigEntry<bool> Enabled, Show, Hold;
    internal static ConfigEntry<string> Recipe;
    internal static ConfigEntry<HandleSpot> Spot;
    internal static ConfigEntry<string> SpotPerCreature;
    internal static ConfigEntry<RiderPose> Pose;
    internal static ConfigEntry<float> SeatUp, SeatForward, Size;

    internal const string ItemPrefab = "sylero_RidingHandle";
    /// <summary>
    /// Item, ItemDrop and ItemName stay null unless AddItem gets all the way through its
    /// registration.
    /// </summary>
    internal static GameObject Item;
    internal static ItemDrop ItemDrop;
    internal static string ItemName;

    internal static ConfigEntry<bool> WholeBody;
    /// <summary>
    /// Parsed Spot per creature, matched ignoring case. Null means SpotFor parses the setting again
    /// on its next call.
    /// </summary>
    static Dictionary<string, HandleSpot> s_perCreature;

    internal static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind(Section, "Riding handles", true, new ConfigDescription(
            "Adds the Riding handle: a small leather grip, made at a workbench, that works like a saddle on any " +
            "tamed creature that can't wear a saddle (boar, wolf, bear, troll, and anything a taming mod lets " +
            "you tame). Put it on your hotbar and use it while looking at the tamed creature. Then look at the " +
            "top of its back (where the handle is, or its shoulders or head, see Handle spot) and press the use " +
            "key to ride; Shift+E there takes it off again. Looking lower at the creature (its legs, its side, " +
            "its face) still lets you command, pet or name it. Creatures that have their own saddle (lox, " +
            "asksvin, moose, the Odin horse) keep using that one. Saddlebags don't hang on a riding handle. " +
            "Turned off, the Riding handle can't be made or put on any more; handles already on creatures keep " +
            "working, and handles you carry stay in your inventory.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Recipe = cfg.Bind(Section, "Handle recipe", "LeatherScraps:4,DeerHide:2", new ConfigDescription(
            "Cost of one Riding handle, made at a workbench, as Item:Amount pairs separated by commas (item " +
            "names are prefab names, like LeatherScraps, DeerHide, BronzeNails).",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Spot = cfg.Bind(Section, "Handle spot", HandleSpot.Back, new ConfigDescription(
            "Where the handle and the rider go on the creature. Back: sitting on the middle of the back. " +
            "Shoulders: further forward, just behind the neck. Head: sitting on top of the head. On creatures " +
            "that stand upright (trolls, skeletons, greydwarfs), Back and Shoulders both mean sitting on the " +
            "shoulders, behind the head. Changes right away, except on a creature someone is riding (that one " +
            "changes when they get off).",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        SpotPerCreature = cfg.Bind(Section, "Spot per creature", "", new ConfigDescription(
            "Gives some creatures their own spot instead of Handle spot, as Creature:Spot pairs separated by " +
            "commas, for example \"Troll:Head, Wolf:Shoulders\". Creature names are the game's prefab names " +
            "(Boar, Wolf, Bjorn, Troll, Skeleton...). Changes right away.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Pose = cfg.Bind(Section, "Rider pose", RiderPose.Auto, new ConfigDescription(
            "How the rider sits, using the game's own riding poses. Auto picks by how wide the creature is " +
            "where you sit: the asksvin pose (leaning forward, knees bent, hands forward) on narrow backs like " +
            "a boar's or a wolf's, the moose pose (sitting upright, legs wide, hands on the handle) on medium " +
            "ones like a bear's, and the lox pose (legs forward, sitting on top) on very wide backs, on the " +
            "shoulders of upright creatures and wherever the other poses would put your feet in the ground. Lox, Moose or Asksvin use " +
            "that pose on every creature. Applies the next time someone gets on.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        SeatUp = cfg.Bind(Section, "Seat height", 0f, new ConfigDescription(
            "Moves the rider up (+) or down (-), in metres, on every creature, from where the mod seats them. " +
            "Use it if riders look like they float above the back or sink into it. Changes while you ride.",
            new AcceptableValueRange<float>(-1f, 1f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        SeatForward = cfg.Bind(Section, "Seat forward", 0f, new ConfigDescription(
            "Moves the rider towards the head (+) or the tail (-), in metres, on every creature. Changes while " +
            "you ride.",
            new AcceptableValueRange<float>(-1f, 1f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Size = cfg.Bind(Section, "Handle size", 1f, new ConfigDescription(
            "Size of the leather grip on the creature (1 = about two hands wide). It stays on the same spot; " +
            "only its size changes. Changes right away and only on your screen.",
            new AcceptableValueRange<float>(0.3f, 3f)));
        Show = cfg.Bind(Section, "Show handle", true,
            "Shows the leather grip on creatures that wear a riding handle. Off: riding works the same, but " +
            "nothing shows on the creature. Changes right away and only on your screen.");
        Hold = cfg.Bind(Section, "Hold the handle", true,
            "While someone rides a creature with a riding handle, the rider holds it: the handle's bar goes " +
            "into the rider's hands and its two straps stretch from the pad on the creature up to it, " +
            "following the hands as they move with the riding pose. When nobody rides, it rests on the " +
            "creature as before. A weapon or tool in your hands is put away when you get on (so both hands are " +
            "on the handle) and taken out again when you get off. If a pose puts the hands too far from the " +
            "handle to reach (more than about a metre), it stays on the creature rather than stretch. Off: the " +
            "handle never moves and your hands keep what they hold. Changes right away and only on your " +
            "screen (each player decides for themselves).");
        WholeBody = cfg.Bind(Section, "Whole body fit", true, new ConfigDescription(
            "How the handle and the seat are fitted to creatures the mod has no ready fit for: new ones like " +
            "the seal, ones from other mods, and the young ones LetMeTameYou breeds (drawn at half size). " +
            "Those are fitted from the creature's bones the first time its handle goes on. On: the seat goes " +
            "on the middle of its back, halfway between where its hind limbs and its front limbs grow from, " +
            "also when its skeleton starts at its chest (a seal's does, and the fit before put a seal's seat " +
            "on its neck bone, just behind its head, where it moved with every move of the neck); on top of " +
            "its back, worked out from its spine and its body capsule when the game doesn't let its shape be " +
            "read (before: on top of its body capsule, which on a seal is a third of a metre above the middle " +
            "of its back); on a bone of its body, never its neck or head; and with the riding pose and the " +
            "leather grip sized in real metres also on a creature drawn bigger or smaller than its model (a " +
            "seal is drawn twice as big, so the fit before took its back for half as wide as it is and drew " +
            "the grip twice as big). The rider always faces where the creature faces. The game's other " +
            "creatures have a ready fit and don't change. Each new fit is described in the log, with what the " +
            "fit before would have done. " +
            "Changes right away, except on a creature someone is riding (that one changes when they get off). " +
            "Off: as in PackBeasts 1.6.5.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Each of these settings changes how handles are built, so RidingHandle.RebuildAll runs on
        // every change.
        WholeBody.SettingChanged += (_, __) => RidingHandle.RebuildAll();
        // Handlers run in the order they were added, so this cache reset runs before the
        // RebuildAll added below. Any SpotFor call made during that rebuild therefore parses the
        // new list.
        SpotPerCreature.SettingChanged += (_, __) => s_perCreature = null;
        Spot.SettingChanged += (_, __) => RidingHandle.RebuildAll();
        SpotPerCreature.SettingChanged += (_, __) => RidingHandle.RebuildAll();
        Pose.SettingChanged += (_, __) => RidingHandle.RebuildAll();
        Size.SettingChanged += (_, __) => RidingHandle.RebuildAll();
        Show.SettingChanged += (_, __) => RidingHandle.RebuildAll();
    }

    internal static void AddItem()
    {
        try
        {
            var cfg = new ItemConfig();
            cfg.Enabled = Enabled.Value;
            cfg.Name = "Riding handle";
            cfg.Description = "A small leather grip that works like a saddle on a tamed creature that can't " +
                              "wear one. Put it on your hotbar and use it while looking at the creature, " +
                              "then look at the handle and press use to ride. Saddlebags don't hang on it.";
            cfg.CraftingStation = CraftingStations.Workbench;
            cfg.MinStationLevel = 1;
            // ParseRecipe never returns an empty array, so the item always has a cost even when
            // the setting holds nothing usable.
            cfg.Requirements = ParseRecipe(Recipe.Value);
            cfg.Weight = 1f;
            cfg.StackSize = 1;
            var icon = LoadIcon();
            if (icon) cfg.Icons = new[] { icon };
            // The CustomItem copies the SaddleLox prefab under ItemPrefab's name. When SaddleLox
            // can't be copied, the prefab or its ItemDrop comes back missing and the item is not
            // registered.
            var item = new CustomItem(ItemPrefab, "SaddleLox", cfg);
            if (!item.ItemPrefab || !item.ItemDrop)
            {
                PackBeastsPlugin.Log.LogError("Could not make the Riding handle item (no SaddleLox to copy).");
                return;
            }
            ItemManager.Instance.AddItem(item);
            Item = item.ItemPrefab;
            ItemDrop = item.ItemDrop;
            // ItemName is read from the registered clone, and IsHandleItem matches inventory items
            // against it.
            ItemName = item.ItemDrop.m_itemData.m_shared.m_name;
            item.ItemDrop.m_itemData.m_shared.m_teleportable = true;
            // The ground look is changed only after registration succeeds, so a failed
            // registration leaves the prefab unchanged.
            LookOnTheGround(item.ItemPrefab);
            FileLog.Info(PackBeastsPlugin.Log, "Riding handle item added (" + Recipe.Value + ").");
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogError("Adding the Riding handle item failed: " + e); }
    }

    // SaddleLox's look under 'attach' is hidden and its colliders removed; a grip of our own and a simple
    // box collider go there instead.
    static void LookOnTheGround(GameObject prefab)
    {
        try
        {
            // When there is no 'attach' child, the prefab's own root is used instead.
            var attach = prefab.transform.Find("attach") ?? prefab.transform;
            Material look = null;
            // Inactive children are included. The first mesh material found becomes the base for
            // Materials.For, and every mesh renderer is switched off.
            foreach (var r in attach.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer) { if (!look) look = r.sharedMaterial; r.enabled = false; }
            // DestroyImmediate removes the colliders at once, so the box added below takes their
            // place under attach.
            foreach (var col in attach.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            // Size 1 and height 0.16 give a strap of 0.16, which lies inside StrapLength's 0.06 to
            // 0.4 range. The bar then sits at 0.16 + 0.012 = 0.172 above the grip's origin.
            var grip = HandleLook.Build(Materials.For(look), 1f, 0.16f);
            grip.transform.SetParent(attach, false);
            grip.transform.localPosition = new Vector3(0f, 0.02f, 0f);
            // Every part of the grip gets the prefab's layer, so it is drawn and hit like the rest
            // of the item.
            foreach (var t in grip.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
            var coll = new GameObject("sylero_collider") { layer = prefab.layer };
            coll.transform.SetParent(attach, false);
            var col2 = coll.AddComponent<BoxCollider>();
            // Centred 0.12 up, the box spans 0.01 to 0.23 in height and 0.28 across. That covers
            // the bar at 0.02 + 0.172 = 0.192 and its 0.23-long length.
            col2.size = new Vector3(0.28f, 0.22f, 0.16f);
            col2.center = new Vector3(0f, 0.12f, 0f);
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Riding handle ground look failed: " + e.Message); }
    }

    /// <summary>
    /// Parses Item:Amount pairs. "LeatherScraps:4,DeerHide:2" gives two requirements. Pairs that
    /// have no colon, an empty name, an amount that isn't a number, or an amount of zero or less
    /// are dropped.
    /// </summary>
    static RequirementConfig[] ParseRecipe(string recipe)
    {
        var list = new List<RequirementConfig>();
        // A null recipe becomes one empty part, which fails the check and leads to the fallback
        // below.
        foreach (var part in (recipe ?? "").Split(','))
        {
            var kv = part.Split(':');
            if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var amount) && amount > 0 && kv[0].Trim().Length > 0)
                list.Add(new RequirementConfig { Item = kv[0].Trim(), Amount = amount, Recover = true });
        }
        // When no pair survives, the recipe becomes four LeatherScraps, the first pair of the
        // default recipe.
        if (list.Count == 0) list.Add(new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true });
        return list.ToArray();
    }

    /// <summary>
    /// Returns null when the resource is missing or reading it fails. AddItem then keeps the cloned
    /// item's icons.
    /// </summary>
    static Sprite LoadIcon()
    {
        try
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PackBeasts.ridinghandle.png"))
            {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked for, so reading loops until the
                // buffer is full or nothing more comes.
                while (read < bytes.Length) { int n = stream.Read(bytes, read, bytes.Length - read); if (n <= 0) break; read += n; }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the texture to the decoded image, so the 2x2 size given above
                // does not limit it.
                tex.LoadImage(bytes);
                tex.name = "sylero_ridinghandle_icon";
                // The sprite covers the whole texture, with its pivot in the centre.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Could not load the Riding handle icon: " + e.Message); return null; }
    }

    /// <summary>
    /// Matches by the shared item name, so every handle item in any stack counts.
    /// </summary>
    internal static bool IsHandleItem(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && ItemName != null && item.m_shared.m_name == ItemName;
    }

    // A riding handle is a Sadle with a RidingHandle beside it.
    internal static bool IsHandle(Sadle saddle)
    {
        return saddle != null && saddle.GetComponent<RidingHandle>() != null;
    }

    // A tameable offers its real saddle when it has one; a riding handle doesn't count.
    internal static Sadle RealSaddle(Tameable tame)
    {
        // A creature whose m_saddle is a riding handle returns null here, so callers treat it as
        // having no real saddle.
        var saddle = tame != null ? tame.m_saddle : null;
        return saddle != null && !IsHandle(saddle) ? saddle : null;
    }

    // Each creature's spot: the per-creature list first, then the heads' built-in spots, then Handle spot.
    internal static HandleSpot SpotFor(string prefab)
    {
        // The list is parsed only when the cache is null. "Troll:Head, Wolf:Shoulders" gives two
        // entries, a later pair for the same creature overwrites an earlier one, and malformed
        // pairs are skipped.
        if (s_perCreature == null)
        {
            var dict = new Dictionary<string, HandleSpot>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (SpotPerCreature.Value ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && Enum.TryParse<HandleSpot>(kv[1].Trim(), true, out var spot) && kv[0].Trim().Length > 0)
                    dict[kv[0].Trim()] = spot;
            }
            s_perCreature = dict;
        }
        // Lookup order: the player's own list first, then HeadSeat's default for the prefab, then
        // the global Handle spot.
        if (prefab != null && s_perCreature.TryGetValue(prefab, out var mine)) return mine;
        if (HeadSeat.TryDefault(prefab, out var head)) return head;
        return Spot.Value;
    }

    /// <summary>True when the player named this creature's handle spot in Spot per creature.</summary>
    internal static bool NamesOwn(string prefab)
    {
        // Reads the cache as it stands. Before SpotFor has built it, or right after Spot per
        // creature changes, this answers false.
        return prefab != null && s_perCreature != null && s_perCreature.ContainsKey(prefab);
    }

    /// <summary>
    /// Runs before Tameable.Awake. It gives a riding handle to tameables that have no saddle of any
    /// kind but do have MonsterAI, a Character and a ZDO.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Tameable), "Awake")]
    static void TameableAwake(Tameable __instance)
    {
        try
        {
            // Without a registered handle item, no creature gets a handle.
            if (ItemDrop == null) return;
            // Any Sadle under the creature, even an inactive one, means it already has a saddle.
            if (__instance.m_saddle != null || __instance.GetComponentInChildren<Sadle>(true) != null) return;
            if (__instance.GetComponent<MonsterAI>() == null || __instance.GetComponent<Character>() == null) return;
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            RidingHandle.Setup(__instance);
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Giving " + __instance.name + " a riding handle failed: " + e.Message); }
    }

    // Without a saddle item there is nothing to spawn.
    [HarmonyPrefix, HarmonyPatch(typeof(Tameable), "SpawnSaddle")]
    static bool SpawnSaddle(Tameable __instance)
    {
        // Returning false skips the game's SpawnSaddle when the tameable has no saddle item set.
        return __instance.m_saddleItem != null;
    }

    // The handle item used on a creature that can't take it gets a reply instead of the game's own handling.
    [HarmonyPrefix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Tameable), "UseItem")]
    static bool HandleOnCreature(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        // The reply checks run in order: a real saddle first, then no saddle slot, then handles
        // turned off, then untamed. An untamed wolf that carries a handle Sadle gets "Tame it
        // first".
        try
        {
            if (!IsHandleItem(item)) return true;
            var character = __instance.GetComponent<Character>();
            string reply = null;
            if (RealSaddle(__instance) != null) reply = "It wears its own saddle";
            else if (__instance.m_saddle == null) reply = "This creature can't be ridden";
            else if (!Enabled.Value) reply = "Riding handles are turned off in this world";
            else if (character == null || !character.IsTamed()) reply = "Tame it first";
            // No reply means the handle may go on, so the game's own UseItem runs.
            if (reply == null) return true;
            if (user is Player p) p.Message(MessageHud.MessageType.Center, reply);
            // Setting __result to true and returning false marks the item as used, so the game's
            // own handling does not run.
            __result = true;
            return false;
        }
        catch { return true; }
    }

    // The handle's saddle hover text names the detach key like a saddle's ("Remove saddle"); a handle isn't
    // a saddle.
    [HarmonyPostfix, HarmonyPatch(typeof(Sadle), "GetHoverText")]
    static void HoverText(Sadle __instance, ref string __result)
    {
        try
        {
            // Only a handle's hover text is changed, and only when the game's localized remove
            // text appears in it.
            if (string.IsNullOrEmpty(__result) || !IsHandle(__instance) || Localization.instance == null) return;
            var remove = Localization.instance.Localize("$hud_saddle_remove");
            if (!string.IsNullOrEmpty(remove)) __result = __result.Replace(remove, "Remove handle");
        }
        catch { }
    }

    // ---- Hold the handle: the rider's hands are emptied when they get on and given back when they get off.
    static readonly MethodInfo ShowHands = AccessTools.Method(typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) });
    /// <summary>
    /// Set only when HideHandItems reports that it hid something, so TakeOut shows hand items again
    /// only after a ride that really emptied the hands.
    /// </summary>
    static bool s_putAway;

    /// <summary>
    /// Runs after the local player starts controlling a Sadle, and only when both Hold the handle
    /// and Show handle are on and that Sadle is a riding handle.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "StartDoodadControl")]
    static void PutAway(Player __instance, IDoodadController shipControl)
    {
        try
        {
            if (__instance != Player.m_localPlayer || Hold == null || !Hold.Value || Show == null || !Show.Value) return;
            var saddle = shipControl as Sadle;
            if (saddle == null || !IsHandle(saddle)) return;
            if (__instance.HideHandItems()) s_putAway = true;
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Putting away what you hold failed: " + e.Message); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "StopDoodadControl")]
    static void TakeOut(Player __instance)
    {
        // The flag is cleared before the call, so a failing invoke is not tried again on the next
        // stop.
        if (__instance != Player.m_localPlayer || !s_putAway) return;
        s_putAway = false;
        // ShowHandItems is found by reflection; when it wasn't found, the ?. skips the call.
        try { ShowHands?.Invoke(__instance, new object[] { false, false }); }
        catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Taking out what you held failed: " + e.Message); }
    }
}
