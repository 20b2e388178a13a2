using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts;

// ---------------------------------------------------------------------------
//  TAMING GOES ON WHILE AWAY
//
//  A creature you're taming only makes progress while it's loaded, and a
//  creature far from every player isn't. Come back hours later and nothing
//  has moved. Before Tameable.TamingUpdate runs on the owner's machine, the
//  time since the last update is caught up here: the time the creature
//  would have stayed fed counts towards its taming, and each time it would
//  have got hungry it eats a piece of food within its reach
//  (MonsterAI.FindClosestConsumableItem) and goes on. A creature whose
//  taming runs out during the catch-up is tamed.
// ---------------------------------------------------------------------------

internal static class Taming
{
    internal const string Section = "8 - Tamed creatures";

    internal static ConfigEntry<bool> WhileAway;
    internal static ConfigEntry<bool> EatWhileAway;

    internal enum Meal { None, Eaten, Wait }

    private const string KeyLast = "sylero_pb_tamelast";
    private const string KeyFed = "sylero_pb_tamefed";
    /// <summary>
    /// Under 10 s since the last stamp counts as a normal update, and only the stamp moves on.
    /// </summary>
    private const double Gap = 10;     // seconds between steps someone was close
    /// <summary>
    /// Caps the food taken in one catch-up so a long absence can't empty a whole pile at once.
    /// </summary>
    private const int MaxMeals = 40;   // per catch-up step

    private static int s_logged;

    internal static void Bind(ConfigFile cfg)
    {
        WhileAway = cfg.Bind(Section, "Taming goes on while away",
            true,
            new ConfigDescription(
                "A creature you're taming keeps taming while you're far away. The game has no distance rule for taming, but a creature far from every player (more than about 150 m) isn't loaded, so its taming stops until someone comes back. With this on, when it loads again the time it would have stayed fed counts towards its taming, and each time it would have got hungry it eats a piece of food lying within its reach, as it would have, and goes on. So feed it well, or leave food on the ground next to it (in its pen), and come back later. Time the world isn't running (the game closed) doesn't count. Off: as in the game.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        EatWhileAway = cfg.Bind(Section, "Eat while away",
            true,
            new ConfigDescription(
                "With Taming goes on while away: each time a creature being tamed would have got hungry while nobody was near, it eats a piece of food lying within its reach and goes on taming. Off: only the time it stayed fed from its last meal counts; food left out isn't touched until someone comes back.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        foreach (ConfigEntryBase c in new ConfigEntryBase[] { WhileAway, EatWhileAway })
            Settings.Carry(cfg, c, "9 - Taming", null);
    }
    private static readonly AccessTools.FieldRef<Tameable, MonsterAI> TameAI =
        AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
    private static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView =
        AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
    private static readonly Action<Tameable> TameNow =
        AccessTools.MethodDelegate<Action<Tameable>>(AccessTools.Method(typeof(Tameable), "Tame"), (object)null, true);
    private static readonly Func<MonsterAI, float, ItemDrop> FindFood =
        AccessTools.MethodDelegate<Func<MonsterAI, float, ItemDrop>>(
            AccessTools.Method(typeof(MonsterAI), "FindClosestConsumableItem",
                new Type[] { typeof(float) }), (object)null, true);

    [HarmonyPrefix, HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    private static void CatchUpFirst(Tameable __instance)
    {
        // A paused creature gets no catch-up, and its stamps don't move either.
        if (WhileAway == null || !WhileAway.Value || Leashes.TamingPaused(__instance)) return;
        try
        {
            ZNetView nview = TameView(__instance);
            // Only the owner writes the ZDO, so the catch-up runs once per creature, not on every
            // machine.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()
                || ZNet.instance == null) return;
            if (__instance.IsTamed()) return;
            ZDO zdo = nview.GetZDO();
            long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            // A creature never fed has no taming to catch up.
            if (fed == 0L) return;
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(KeyLast, 0L);
            long away = zdo.GetLong(KeyFed, 0L);
            double since = (now - last) / (double) TimeSpan.TicksPerSecond;
            // A first visit, a clock that went backwards or a short gap only sets the stamps.
            // World time stops while the game is closed, so that time never counts.
            if (last == 0L || last > now || since < Gap)
            {
                Stamp(zdo, now, fed);
                return;
            }
            // Without a stored value the full taming time is left.
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, __instance.m_tamingTime);
            MonsterAI ai = TameAI(__instance);
            int meals = 0;
            double counted = Progress(Sec(last), Sec(Math.Max(away, 0L)), Sec(now), __instance.m_fedDuration, left, () =>
            {
                if (ai == null || FindFood == null || meals >= MaxMeals
                    || (EatWhileAway != null && !EatWhileAway.Value))
                    return Meal.None;
                ItemDrop food = FindFood(ai, ai.m_consumeSearchRange);
                if (food == null) return Meal.None;
                // A piece found but not removed asks to wait, so the walk stops there and resumes
                // next update.
                if (!food.RemoveOne()) return Meal.Wait;
                meals++;
                return Meal.Eaten;
            }, out double reached, out double newAway);
            // reached is the end of the period unless a Wait cut it short; stamping it makes the
            // next catch-up start there, so no time counts twice.
            long reach = Ticks(reached), newFed = Ticks(newAway);
            float remaining = Mathf.Max(0f, left - (float) counted);
            // The value is written only when something counted, so a creature that stayed hungry
            // all along keeps its ZDO value.
            if (counted > 0) zdo.Set(ZDOVars.s_tameTimeLeft, remaining);
            // Only ever moves forward.
            if (newFed > fed) zdo.Set(ZDOVars.s_tameLastFeeding, newFed);
            Stamp(zdo, reach, Math.Max(newFed, fed));
            if (s_logged < 20)
            {
                if (counted > 0 || meals > 0)
                {
                    s_logged++;
                    PackBeastsPlugin.Log.LogInfo(
                        Utils.GetPrefabName(__instance.gameObject)
                        + " was away " + since.ToString("0") + " s: "
                        + counted.ToString("0") + " s of taming counted"
                        + (meals > 0 ? ", " + meals + " food eaten" : "")
                        + ", " + remaining.ToString("0") + " s left.");
                }
            }
            // Tame is called here, before the game's own TamingUpdate runs.
            if (remaining <= 0f && TameNow != null) TameNow(__instance);
        }
        catch (Exception e)
        {
            PackBeastsPlugin.Log.LogDebug("Catching up taming failed: " + e.Message);
        }
    }

    private static void Stamp(ZDO zdo, long last, long fed)
    {
        zdo.Set(KeyLast, last);
        zdo.Set(KeyFed, fed);
    }

    private static double Sec(long ticks) => ticks / (double) TimeSpan.TicksPerSecond;
    private static long Ticks(double seconds)
        => (long) Math.Round(seconds * TimeSpan.TicksPerSecond);

    // The away catch-up, separated from the game objects it reads. `from` ..
    // `to` is the away period; `fedAt` is when it was last fed; `remaining`
    // is how much taming is left. It walks forward meal by meal: the time a
    // meal keeps the creature fed counts towards taming. `eat` is asked each
    // time the creature would have got hungry: it takes one piece of food if
    // one is there and reports it; or asks to wait, so the catch-up stops
    // where it got to and goes on from there next time; or reports nothing
    // to eat, ending the catch-up.
    internal static double Progress(double from, double fedAt, double to,
        double fedDuration, double remaining, Func<Meal> eat,
        out double reached, out double lastMeal)
    {
        double at = from, counted = 0;
        lastMeal = fedAt;
        reached = to;
        // An empty or reversed period, or a meal that keeps it fed for no time, counts nothing.
        if (to <= from || fedDuration <= 0) return 0;
        // The 10000 cap bounds the loop even if eat always reports a meal.
        for (int meal = 0; meal < 10000; meal++)
        {
            double hunger = lastMeal + fedDuration;
            // Time while hungry doesn't count. Example: fed at 0, fedDuration 300, from 100 to
            // 1000 with no food: 200 s counted, then it stops at 300.
            if (hunger > at)
            {
                double until = Math.Min(to, hunger);
                counted += until - at;
                at = until;
            }
            // Stops as soon as enough time has counted to finish taming, so no more food is taken
            // than needed.
            if (at >= to || counted >= remaining) break;
            switch (eat())
            {
                case Meal.Eaten:
                    // The meal is taken at the moment it got hungry, so the next hunger is a full
                    // fedDuration later.
                    lastMeal = at;
                    break;
                case Meal.Wait:
                    reached = at;
                    // Counted never exceeds the taming left, and a negative remaining gives 0.
                    return Math.Min(counted, Math.Max(0, remaining));
                default:
                    return Math.Min(counted, Math.Max(0, remaining));
            }
        }
        return Math.Min(counted, Math.Max(0, remaining));
    }
}
