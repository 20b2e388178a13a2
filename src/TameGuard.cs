using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts;

// ---------------------------------------------------------------------------
//  FRIENDLY FIRE ON TAMED CRITTERS
//
//  While a creature is tamed, the world still hits it the same way it does
//  wild ones: spiked walls, traps, fires, turrets and catapults all hurt a
//  creature you won over, and its own attacks still break what you built.
//  Two switches, both in section 8:
//
//    - Builds never hurt tamed creatures: no piece of yours (as judged by
//      IsPlacedByPlayer) hurts one - not its area hits, not running into
//      it, not the shots of a turret or catapult, not the burning or poison
//      of its fire area. Wild creatures and players are unchanged.
//    - Tamed creatures never damage builds: a hit whose attacker is a tamed
//      creature does nothing to a piece of yours, whether it lands here or
//      is sent by another game.
// ---------------------------------------------------------------------------

internal static class TameGuard
{
    internal static ConfigEntry<bool> SpareTames;
    internal static ConfigEntry<bool> SpareBuilds;

    internal static int TamesSpared;
    internal static int BuildsSpared;

    private static Component s_shooter;
    private static Component s_area;

    internal static void Bind(ConfigFile cfg)
    {
        SpareTames = cfg.Bind(Taming.Section, "Builds never hurt tamed creatures",
            true,
            new ConfigDescription(
                "Tamed creatures take no damage from anything players built: sharp stakes and other spiked walls, traps, fires (the flames and the burning they give), turrets and catapults, and carts or other built things that run into them. Wild creatures and players are hurt as before. Off: as in the game.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        SpareBuilds = cfg.Bind(Taming.Section, "Tamed creatures never damage builds",
            true,
            new ConfigDescription(
                "The attacks of tamed creatures (also the one you ride), their spells, stomps and shots, don't damage anything players built: walls, doors, carts, ships and the rest. What wild creatures and players do is as before. Off: as in the game.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Before Bind has run, both rules count as on.
    /// </summary>
    private static bool Tames => SpareTames == null || SpareTames.Value;
    private static bool Builds => SpareBuilds == null || SpareBuilds.Value;

    private static readonly Dictionary<UnityEngine.Component, Piece> s_pieceOf =
        new Dictionary<UnityEngine.Component, Piece>();
    private static readonly HashSet<string> s_told = new HashSet<string>();
    private static readonly Dictionary<Projectile, Component> s_builtShots =
        new Dictionary<Projectile, Component>();
    private static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter =
        AccessTools.FieldRefAccess<SEMan, Character>("m_character");

    // The piece a component is part of, if a player made it: its spikes and
    // fire collider, or the turret itself.
    internal static Piece BuiltPiece(UnityEngine.Component part)
    {
        if (part == null) return null;
        if (!s_pieceOf.TryGetValue(part, out Piece piece))
        {
            // The cache keys are Unity objects, so a destroyed one compares equal to null; only
            // those are swept, and only once the map passes 512 entries.
            if (s_pieceOf.Count > 512)
                foreach (UnityEngine.Component stale in s_pieceOf.Keys.Where(k => k == null).ToList())
                    s_pieceOf.Remove(stale);
            piece = part.GetComponentInParent<Piece>();
            // A null result is cached too, so a part with no Piece above it isn't searched again.
            s_pieceOf[part] = piece;
        }
        // The Piece itself is cached even when it wasn't placed by a player; IsPlacedByPlayer is
        // asked on every call.
        return piece != null && piece.IsPlacedByPlayer() ? piece : null;
    }

    // The creature a collider belongs to, if any, wherever in its body the
    // collider is.
    internal static Character CharacterOf(Collider collider)
    {
        if (collider == null) return null;
        GameObject root = Projectile.FindHitObject(collider);
        return root != null ? root.GetComponent<Character>() : null;
    }

    internal static bool Tamed(Character c)
        => c != null && !c.IsPlayer() && c.IsTamed();

    private static void Tell(string key, string text)
    {
        // Each distinct key is logged once, and at most 40 keys in all, so the log stays short
        // however often hits repeat.
        if (s_told.Count >= 40 || !s_told.Add(key)) return;
        PackBeastsPlugin.Log.LogInfo(text + " (" + TamesSpared + " tamed creatures spared, " + BuildsSpared + " hits on builds stopped so far.)");
    }

    private static string Name(UnityEngine.Component c)
        => c != null ? Utils.GetPrefabName(c.gameObject) : "?";

    // ---- the world hitting a tame one ---------------------------------------

    private static bool SpareTame(UnityEngine.Component source, Character target, string how)
    {
        // Players are never counted as tamed here, so a player standing in a trap is hurt as
        // before.
        if (!Tames || !Tamed(target)) return false;
        Piece piece = BuiltPiece(source);
        if (piece == null) return false;
        TamesSpared++;
        Tell("t|" + Name(piece) + "|" + Name(target) + "|" + how,
            "Tamed creatures: the " + Name(target) + " takes no damage from the " + Name(piece) + " (" + how + ")");
        return true;
    }

    // Sharp walls and spiked gates, traps, charges: one Aoe hits everything
    // in its radius.
    [HarmonyPrefix, HarmonyPatch(typeof(Aoe), "OnHit")]
    private static bool AreaHit(Aoe __instance, Collider collider, ref bool __result)
    {
        try
        {
            if (!Tames) return true;
            Character c = CharacterOf(collider);
            if (c == null || !SpareTame(__instance, c, "its hit")) return true;
            // Returning false skips the game's OnHit, and __result = false is what the caller then
            // sees.
            __result = false;
            return false;
        }
        catch { return true; }
    }

    // A cart's or other built thing's bump with the tame one.
    [HarmonyPrefix, HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    private static bool Bump(ImpactEffect __instance, Collision info)
    {
        try
        {
            if (!Tames || info == null) return true;
            Character c = CharacterOf(info.collider);
            // Skipping the original stops the collision handling for this creature only; a null
            // creature or a wild one lets it run.
            return c == null || !SpareTame(__instance, c, "running into it");
        }
        catch { return true; }
    }

    // Turret/catapult projectiles: the shooter is remembered while the
    // weapon fires, and the projectile set up inside that call is its shot.
    [HarmonyPrefix, HarmonyPatch(typeof(Turret), "ShootProjectile")]
    private static void TurretShoots(Turret __instance) => s_shooter = __instance;
    /// <summary>
    /// s_shooter holds only one weapon at a time; the Setup postfix reads it while ShootProjectile
    /// is still running.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Catapult), "ShootProjectile")]
    private static void CatapultShoots(Catapult __instance) => s_shooter = __instance;

    // The shot is made inside the weapon's own call. It must not leak.
    [HarmonyFinalizer, HarmonyPatch(typeof(Turret), "ShootProjectile")]
    private static void TurretShot() => s_shooter = null;
    /// <summary>
    /// A finalizer runs even if ShootProjectile throws, so a stale shooter never tags a later,
    /// unrelated projectile.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(Catapult), "ShootProjectile")]
    private static void CatapultShot() => s_shooter = null;

    [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "Setup")]
    private static void ShotSetUp(Projectile __instance)
    {
        if (s_shooter == null) return;
        try
        {
            // A weapon not placed by a player is never recorded, so its shots hurt tamed creatures
            // as before.
            if (BuiltPiece(s_shooter) == null) return;
            // Destroyed projectiles compare equal to null and are swept once the map holds more
            // than 64.
            if (s_builtShots.Count > 64)
                foreach (Projectile stale in s_builtShots.Keys.Where(k => k == null).ToList())
                    s_builtShots.Remove(stale);
            s_builtShots[__instance] = s_shooter;
        }
        catch { }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Projectile), "OnHit")]
    private static bool ShotHit(Projectile __instance, Collider collider)
    {
        // The count check comes first, so an ordinary projectile hit costs one lookup at most.
        if (s_builtShots.Count == 0 || !Tames) return true;
        try
        {
            if (!s_builtShots.TryGetValue(__instance, out Component source)) return true;
            Character c = CharacterOf(collider);
            return c == null || !SpareTame(source, c, "its shot");
        }
        catch { return true; }
    }

    // Fires and other effect areas hand out their burning or poison while
    // they update; the area is remembered for that call.
    [HarmonyPrefix, HarmonyPatch(typeof(EffectArea), "CustomFixedUpdate")]
    private static void AreaWorks(EffectArea __instance) => s_area = __instance;

    /// <summary>
    /// Burning or poison added outside an area's update never sees s_area, so other sources are
    /// untouched.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(EffectArea), "CustomFixedUpdate")]
    private static void AreaDone() => s_area = null;

    [HarmonyPrefix, HarmonyPatch(typeof(SEMan), "AddStatusEffect",
        new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    private static bool AreaEffect(SEMan __instance, int nameHash, ref StatusEffect __result)
    {
        // s_area is set only while an EffectArea is updating, so only its effects reach the lookup
        // below.
        if (s_area == null || !Tames) return true;
        try
        {
            StatusEffect effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
            // Only burning and poison are held back; other effects from the area still apply to
            // tamed creatures.
            if (!(effect is SE_Burning) && !(effect is SE_Poison)) return true;
            Character c = SemanCharacter(__instance);
            if (!SpareTame(s_area, c, "its " + (effect is SE_Poison ? "poison" : "burning"))) return true;
            // A null result with the original skipped means no status effect was added.
            __result = null;
            return false;
        }
        catch { return true; }
    }

    // ---- a tame one hitting builds -------------------------------------------

    private static bool SpareBuild(WearNTear piece, HitData hit, string where)
    {
        if (!Builds || hit == null || piece == null) return false;
        Character attacker = hit.GetAttacker();
        // GetAttacker can give null for a hit with no creature behind it; Tamed treats null as not
        // tamed.
        if (!Tamed(attacker)) return false;
        Piece built = BuiltPiece(piece);
        if (built == null) return false;
        BuildsSpared++;
        Tell("b|" + Name(attacker) + "|" + Name(built),
            "Tamed creatures: the " + Name(attacker) + "'s hit on the " + Name(built) + " (" + hit.GetTotalDamage().ToString("0") + " damage) does nothing" + where);
        return true;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "Damage")]
    private static bool HitOnPiece(WearNTear __instance, HitData hit)
    {
        // Any exception lets the hit through as the game would.
        try { return !SpareBuild(__instance, hit, ""); }
        catch { return true; }
    }

    /// <summary>
    /// The owner's machine receives remote hits here, so a hit made on another game is stopped as
    /// well as a local one.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    private static bool HitArrives(WearNTear __instance, HitData hit)
    {
        try { return !SpareBuild(__instance, hit, " (sent by another game)"); }
        catch { return true; }
    }
}
