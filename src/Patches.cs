using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Mathf = UnityEngine.Mathf;
using UnityEngine;

namespace PackBeasts;

internal static class Patches
{
    // The least width a creature's inventory gets while it is being loaded.
    internal const int WidestBag = 8;

    // Prefabs that have already been given saddlebags.
    private static readonly HashSet<GameObject> Modified = new();

    // A function that reads ZNetScene's private list of named prefabs; null if
    // it cannot be read (then only `m_prefabs` is used).
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs = MakeNamedPrefabs();
    private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer
        = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    // The inventory's private width.
    private static readonly AccessTools.FieldRef<Inventory, int> InventoryWidth
        = AccessTools.FieldRefAccess<Inventory, int>("m_width");

    private static AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> MakeNamedPrefabs()
    {
        // Building the accessor throws if the field cannot be found; null then makes the catalogue
        // fall back to m_prefabs alone.
        try { return AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs"); }
        catch { return null; }
    }

    // True if the creature can be ridden: it has a Tameable and a Character, and
    // either the Tameable names a saddle or a Sadle sits somewhere in its children.
    internal static bool IsRideable(GameObject prefab) =>
        prefab != null && prefab.GetComponent<Tameable>() is { } tameable && tameable != null && prefab.GetComponent<Character>() != null &&
        (tameable.m_saddle != null || prefab.GetComponentInChildren<Sadle>(true) != null);

    // The catalogue: `m_prefabs`, then the named prefabs not already there.
    private static IEnumerable<GameObject> RideablePrefabs(ZNetScene scene)
    {
        var seen = new HashSet<GameObject>();
        IEnumerable<GameObject> candidates = scene.m_prefabs ?? new List<GameObject>();
        Dictionary<int, GameObject> named = null;
        // A failed read leaves named as null, so only m_prefabs is scanned.
        try { named = NamedPrefabs?.Invoke(scene); } catch { }
        if (named is not null)
            candidates = candidates.Concat(named.Values);
        foreach (var prefab in candidates)
        {
            // A prefab present in both m_prefabs and the named list is yielded only once.
            if (prefab == null || !seen.Add(prefab)) continue;
            bool ride = false;
            // An exception from one prefab is swallowed, so it does not end the whole scan.
            try { ride = IsRideable(prefab); } catch { }
            if (ride) yield return prefab;
        }
    }

    /// <summary>
    /// Priority.Last lets other mods register their prefabs and containers first, so prefabs
    /// already given storage are seen and skipped.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPriority(Priority.Last)]
    private static void AddBags(ZNetScene __instance) => Apply(__instance, late: false);

    [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
    private static void LateBags()
    {
        if (ZNetScene.instance != null) Apply(ZNetScene.instance, late: true);
    }

    private static void Apply(ZNetScene __instance, bool late)
    {
        try
        {
            // The vanilla wooden chest lends its background and its open and close effects.
            var chest = __instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
            var targets = new List<KeyValuePair<string, GameObject>>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An entry `Rideable` stands for every rideable creature.
            foreach (var listed in PackBeastsPlugin.CreatureNames())
            {
                if (string.Equals(listed, "Rideable", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var prefab in RideablePrefabs(__instance))
                        if (names.Add(prefab.name))
                            targets.Add(new KeyValuePair<string, GameObject>(prefab.name, prefab));
                    // Prefabs found through "Rideable" arrive already resolved; only explicitly
                    // listed names are looked up with GetPrefab, which can give null.
                    continue;
                }
                // The name set ignores case, so a creature given both as itself and through
                // "Rideable" gets only one entry.
                if (names.Add(listed))
                    targets.Add(new KeyValuePair<string, GameObject>(listed, __instance.GetPrefab(listed)));
            }

            foreach (var pair in targets)
            {
                var name = pair.Key;
                var prefab = pair.Value;
                // The late pass stays silent so each warning is logged once, by the Awake pass.
                if (prefab == null) { if (!late) PackBeastsPlugin.Log.LogWarning("No creature called '" + name + "'; skipped."); continue; }
                // Awake and Game.Start can both run Apply on the same prefabs; this check stops a
                // second Container being added.
                if (Modified.Contains(prefab)) continue;
                if (prefab.GetComponent<Container>() != null)
                {
                    if (!late) PackBeastsPlugin.Log.LogWarning("'" + name + "' already has storage from another mod; skipped.");
                    continue;
                }

                var container = prefab.AddComponent<Container>();
                container.m_name = PackBeastsPlugin.BagName.Value;
                container.m_width = PackBeastsPlugin.Width.Value;
                container.m_height = PackBeastsPlugin.Height.Value;
                container.m_privacy = Container.PrivacySetting.Public;
                // The bags open without a ward check, so they work wherever the creature walks.
                container.m_checkGuardStone = false;
                container.m_autoDestroyEmpty = false;
                // A drop table that always yields nothing keeps a new bag from being filled with
                // starting items.
                container.m_defaultItems = new DropTable { m_drops = new List<DropTable.DropData>(), m_dropMin = 0, m_dropMax = 0, m_dropChance = 0f };
                if (chest != null)
                {
                    container.m_bkg = chest.m_bkg;
                    container.m_openEffects = chest.m_openEffects;
                    container.m_closeEffects = chest.m_closeEffects;
                }
                prefab.AddComponent<BagsState>();
                Modified.Add(prefab);
                FileLog.Info(PackBeastsPlugin.Log, $"Saddlebags added to {name} ({container.m_width}x{container.m_height}).");
            }

            // Rideable creatures without bags: say so, so nobody has to wonder where their bags went.
            var skipped = RideablePrefabs(__instance).Select(r => r.name).Where(n => !names.Contains(n)).ToList();
            if (skipped.Count > 0 && !late)
                FileLog.Info(PackBeastsPlugin.Log, "Rideable creatures without saddlebags (add them to Creatures if you want): " + string.Join(", ", skipped));
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogError("Adding saddlebags failed: " + e); }
    }

    // ----- the hover line: what a tamed creature with bags tells us

    [HarmonyPostfix, HarmonyPatch(typeof(Tameable), "GetHoverText")]
    private static void Hover(Tameable __instance, ref string __result)
    {
        try
        {
            var character = __instance.GetComponent<Character>();
            if (!PackBeastsPlugin.CanUseBags(character, out var container, out _))
            {
                // A tamed creature without bags, and the player carries the bag item: say how to put them on.
                var state = character != null ? character.GetComponent<BagsState>() : null;
                var me = Player.m_localPlayer;
                // This hint appears only when the player carries the bag item and the tamed
                // creature has no bags yet.
                if (state != null && character.IsTamed() && !state.HasBags && me != null && PackBeastsPlugin.BagItemName != null &&
                    me.GetInventory().GetAllItems().Any(PackBeastsPlugin.IsBagItem))
                {
                    __result += "\n<color=#c0c0c0>Use your Saddlebags from the hotbar to put them on</color>";
                }
                return;
            }

            // A null inventory is counted as 0 and shown as "(empty)".
            var count = container.GetInventory()?.NrOfItems() ?? 0;
            __result += "\n[<color=yellow><b>" + TameControls.KeyText(PackBeastsPlugin.OpenKey.Value) + "</b></color>] " +
                        PackBeastsPlugin.BagName.Value + (count > 0 ? $" ({count} {(count == 1 ? "item" : "items")})" : " (empty)");
            // The take-off key is offered only when the bags are empty and attached, and the bag
            // item is required.
            if (count == 0 && PackBeastsPlugin.NeedBagItem.Value && (character.GetComponent<BagsState>()?.Attached ?? false))
            {
                __result += "  [<color=yellow><b>" + TameControls.KeyText(PackBeastsPlugin.RemoveKey.Value) + "</b></color>] Take off";
            }
        }
        catch { }
    }
    [HarmonyPrefix, HarmonyPatch(typeof(Tameable), "UseItem")]
    private static bool TameableUseItem(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        try
        {
            // Returning true hands any other item back to the game's own UseItem.
            if (!PackBeastsPlugin.IsBagItem(item)) return true;
            __result = PackBeastsPlugin.TryPutOn(__instance.GetComponent<Character>(), user, item);
            // Returning false skips the original, so the bag item is never treated as food or a
            // saddle.
            return false;
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Putting on saddlebags failed: " + e.Message); return true; }
    }

    // Creatures with a saddle take the item through Sadle.UseItem: put on from there too.
    [HarmonyPrefix, HarmonyPatch(typeof(Sadle), "UseItem")]
    private static bool SaddleUseItem(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        try
        {
            if (!PackBeastsPlugin.IsBagItem(item)) return true;
            __result = PackBeastsPlugin.TryPutOn(__instance.GetCharacter(), user, item);
            return false;
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Putting on saddlebags failed: " + e.Message); return true; }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Character), "OnDeath")]
    private static void OnDeath(Character __instance)
    {
        try
        {
            var container = __instance.GetComponent<Container>();
            // Only the owner drops the items, so several clients never drop copies of the same
            // contents.
            if (container == null || !container.IsOwner()) return;
            var state = __instance.GetComponent<BagsState>();
            // The bag item is dropped even when the bags are empty; the contents follow only when
            // there are any.
            if (state != null && state.Attached) state.DropBagItem();
            var inventory = container.GetInventory();
            if (inventory == null || inventory.NrOfItems() == 0) return;
            PackBeastsPlugin.DropAllItems(container);
            PackBeastsPlugin.Log.LogInfo(Utils.GetPrefabName(__instance.gameObject) + " died; dropped its saddlebags.");
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogError("Dropping saddlebags on death failed: " + e); }
    }

    // ----- getting to the bags that are further away than a chest

    // While a creature's bags are open, the auto-close distance is raised to the
    // configured reach for the duration of UpdateContainer, then put back.
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static void ReachPrefix(InventoryGui __instance, out float __state)
    {
        // Stays -1 unless a creature's bags are open, which tells the finalizer to leave the
        // distance alone.
        __state = -1f;
        try
        {
            var container = CurrentContainer(__instance);
            if (container == null || container.GetComponent<Character>() == null) return;
            __state = __instance.m_autoCloseDistance;
            // Max keeps a larger vanilla distance; a smaller configured reach never shortens how
            // far a chest stays open.
            __instance.m_autoCloseDistance = Mathf.Max(__state, PackBeastsPlugin.Reach.Value);
        }
        catch { }
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static Exception ReachFinalizer(InventoryGui __instance, Exception __exception, float __state)
    {
        // UpdateContainer runs every frame, so the distance must be restored even when it throws;
        // a finalizer runs on both paths. The -1 sentinel means the prefix changed nothing, so
        // nothing is put back.
        if (__state >= 0f) __instance.m_autoCloseDistance = __state; // put back what was only borrowed
        return __exception;
    }

    // ----- loading a creature's bags

    // While a creature's inventory is loaded it is at least WidestBag wide, so no
    // saved item falls outside it; afterwards it is narrowed again to fit.
    [HarmonyPrefix, HarmonyPatch(typeof(Container), "Load")]
    private static void LoadPrefix(Container __instance)
    {
        try
        {
            if (__instance.GetComponent<Character>() == null) return; // only for creatures
            var inventory = __instance.GetInventory();
            if (inventory != null)
                InventoryWidth(inventory) = Mathf.Max(WidestBag, __instance.m_width);
        }
        catch { }
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(Container), "Load")]
    private static Exception LoadFinalizer(Container __instance, Exception __exception)
    {
        try
        {
            if (__instance.GetComponent<Character>() != null)
            {
                var inventory = __instance.GetInventory();
                if (inventory != null)
                {
                    // As wide as the configured width, and as wide as anything in it.
                    var width = __instance.m_width;
                    foreach (var item in inventory.GetAllItems())
                        if (item != null) width = Mathf.Max(width, item.m_gridPos.x + 1);
                    InventoryWidth(inventory) = width;
                }
            }
        }
        catch { }
        // The exception from Load is passed on unchanged; this finalizer only adjusts the width.
        return __exception;
    }

    // ----- the saddle, while bags are packed under it

    // Taking the saddle off (alt-interact) is refused while the bags hold anything.
    // Riding handles keep their own behaviour.
    [HarmonyPrefix, HarmonyPatch(typeof(Sadle), "Interact")]
    private static bool SaddleInteract(Sadle __instance, Humanoid character, bool alt, ref bool __result)
    {
        try
        {
            // Only alt-interact removes the saddle; plain interact, which mounts, and riding
            // handles go through untouched.
            if (!alt || RidingHandles.IsHandle(__instance)) return true;
            var creature = __instance.GetCharacter();
            var container = creature != null ? creature.GetComponent<Container>() : null;
            if (container == null || (container.GetInventory()?.NrOfItems() ?? 0) == 0) return true;
            if (character is Player player && player == Player.m_localPlayer)
                player.Message(MessageHud.MessageType.Center, "Empty the saddlebags before taking the saddle off", 0, null, false);
            // Returning false with a false result skips the original, so the saddle stays on.
            __result = false;
            return false;
        }
        catch { return true; }
    }

    // ----- dropping the bag item off a saddle that has come off

    // When the saddle is required for bags and it came off, empty bags come off with it.
    [HarmonyPostfix, HarmonyPatch(typeof(Tameable), "DropSaddle")]
    private static void DropSaddlePostfix(Tameable __instance, bool __result)
    {
        try
        {
            // __result is true only when a saddle actually came off; otherwise there is nothing to
            // follow it.
            if (!__result || !PackBeastsPlugin.RequireSaddle.Value || !PackBeastsPlugin.NeedBagItem.Value || RidingHandles.IsHandle(__instance.m_saddle)) return;
            var state = __instance.GetComponent<BagsState>();
            // Only the owner acts, and only on bags that are attached and empty. Bags with items
            // are kept by the DropSaddle prefix.
            if (state == null || !state.IsOwner || !state.Attached || state.ItemCount > 0) return;
            state.DropBagItem();
            state.RefreshSoon();
            PackBeastsPlugin.Log.LogInfo(Utils.GetPrefabName(__instance.gameObject) + "'s saddle came off; its saddlebags came off with it.");
        }
        catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Dropping saddlebags with the saddle failed: " + e.Message); }
    }

    // ----- a living creature whose bags hold anything keeps its saddle. Riding handles keep their own behaviour.
    [HarmonyPrefix, HarmonyPatch(typeof(Tameable), "DropSaddle")]
    private static bool DropSaddle(Tameable __instance, ref bool __result)
    {
        try
        {
            var character = __instance.GetComponent<Character>();
            // A dead creature, or one at zero health, may lose its saddle; OnDeath drops the bag
            // contents.
            if (character == null || character.IsDead() || character.GetHealth() <= 0f || RidingHandles.IsHandle(__instance.m_saddle)) return true;
            var container = __instance.GetComponent<Container>();
            if (container == null || (container.GetInventory()?.NrOfItems() ?? 0) == 0) return true;
            // The saddle stays on while the bags hold anything, so their contents are not left on
            // a creature with no saddle.
            __result = false;
            return false;
        }
        catch { return true; }
    }
}
