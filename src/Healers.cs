using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>A tamed creature that can heal: heals whoever near it is hurt and not too far away.</summary>
    internal static class Healers
    {
        internal const string Section = "8 - Tamed creatures";
        internal static ConfigEntry<bool> HealOn, WalkToHeal;
        internal static ConfigEntry<float> HealBelow;
        private static int s_logged;

        /// <summary>A tamed creature with a healer's spell heals other people nearby that are hurt. Same when it has a
        /// dwarven healing spell, which a dvergr support mage carries. We change when it uses that spell.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            HealOn = cfg.Bind(Section, "Tamed healers heal", true, new ConfigDescription(
                "A tamed creature with a healing spell (a dvergr support mage, or any creature that has one) heals whoever near"
                + " it is hurt: you, other players, tame animals and itself, in a fight or not, as soon as its spell is ready again"
                + " (the most hurt first). One that follows someone walks over to whoever needs it; one told to stay only heals those"
                + " it can reach from where it stands. Not while someone rides it (then its heal is on a number key). In the game a"
                + " healer only heals while it's fighting something, and only when it happens to pick its healing spell from all its"
                + " attacks, so it hardly ever did. Off: as in the game.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HealBelow = cfg.Bind(Section, "Heal below", 90f, new ConfigDescription(
                "Health, in percent of full, under which a tamed healer heals someone (or itself). 100 = any scratch.",
                new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WalkToHeal = cfg.Bind(Section, "Walk over to heal", true, new ConfigDescription(
                "A tamed healer that follows someone walks over to whoever needs healing when they're out of its reach"
                + " (a dvergr mage's healing cloud only reaches about 4 m). Off: it only heals those already within"
                + " reach of where it is.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            foreach (var c in new ConfigEntryBase[] { HealOn, HealBelow, WalkToHeal })
                Settings.Carry(cfg, c, "8 - Healers");
        }

        /// <summary>Before MonsterAI (BaseAI) decides what to do, see if this creature can heal someone hurt nearby.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static bool HealFirst(MonsterAI __instance, float dt, ref bool __result)
        {
            if (HealOn == null || !HealOn.Value) return true;
            try
            {
                Character c = AiCharacter(__instance);
                if (c == null) return true;
                int id = c.GetInstanceID();
                float now = Time.time;

                // Per-creature data is cached by instance id and rebuilt every 10 to 17 s; adding
                // (id & 7) spreads the rebuilds so creatures don't all rescan their inventories on
                // the same frame.
                if (!s_info.TryGetValue(id, out var info) || now >= info.Refresh)
                {
                    if (info == null) { info = new Info(); s_info[id] = info; }
                    // With id 13 the offset is 13 & 7 = 5, so the entry is refreshed 15 s after
                    // now.
                    info.Refresh = now + 10f + (id & 7);
                    info.Spell = c is Humanoid ? SpellOf((Humanoid)c) : null;
                    info.Reach = info.Spell != null ? Reach(info.Spell) : 0f;
                    // The cache only grows past 2000 when creatures come and go; Prune then drops
                    // stale entries and clears the whole cache if that isn't enough.
                    if (s_info.Count > 2000) Prune();
                }
                // Returning true hands the frame back to the game's own AI; every early return
                // below keeps the vanilla behaviour for that frame.
                if (info.Spell == null || Leashes.IsHanging(__instance)) return true;

                Humanoid h = (Humanoid)c;
                if (!c.IsTamed() || c.IsDead() || h.InAttack() || __instance.IsSleeping()) return true;
                Tameable tame = c.GetComponent<Tameable>();
                // A ridden creature is skipped, since its rider triggers the heal.
                if (tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser()) return true;
                // RestUntil is set when nobody could be reached, the spell wouldn't equip or an
                // attack failed, so the creature doesn't retry every frame.
                if (now < info.RestUntil) return true;                              // everything in range is full
                // The game's own attack interval still governs how often the spell can be cast.
                if (now - info.Spell.m_lastAttackTime < info.Spell.m_shared.m_aiAttackInterval) return true;

                // The threshold is clamped again here because a synced value may come from outside
                // the configured range; 90 gives 0.9.
                float frac = Mathf.Clamp(HealBelow.Value, 1f, 100f) / 100f;
                // Scanning all characters is costly, so a new target is chosen at most every 0.5 s
                // and reused between scans.
                if (now >= info.NextLook)
                {
                    info.NextLook = now + 0.5f;
                    Character best = Pick(c, __instance.m_viewRange, frac);
                    // The chase timer restarts only when the target changes, so each target gets
                    // its own 10 s.
                    if (best != info.Target) info.ChaseSince = now;
                    info.Target = best;
                }
                Character t = info.Target;
                // The target is dropped once it has died or healed past the threshold, possibly by
                // someone else, between scans.
                if (t == null || t.IsDead() || Fraction(t) >= frac) { info.Target = null; return true; }

                // The wielder counts as in reach of itself.
                float d = t == c ? 0f : Vector3.Distance(c.transform.position, t.transform.position);
                if (d > info.Reach)
                {
                    // A creature told to stay, or one with walking turned off, gives up and waits
                    // 2 s before it looks again.
                    if (__instance.GetFollowTarget() == null || (WalkToHeal != null && !WalkToHeal.Value))
                    {
                        info.Target = null; info.NextLook = now + 2f; return true;
                    }
                    // After 10 s of chasing without reaching the target, it gives up and rests for
                    // 10 s so it doesn't follow someone forever.
                    if (now - info.ChaseSince > 10f) { info.Target = null; info.RestUntil = now + 10f; return true; }
                    // It walks to 70% of its reach so it ends up inside range; with reach 4 m it
                    // stops at 2.8 m. It runs only when farther than 8 m.
                    MoveTo(__instance, dt, t.transform.position, info.Reach * 0.7f, d > 8f);
                    // Returning false with __result true skips the game's AI for this frame and
                    // reports the frame as handled.
                    __result = true;
                    return false;
                }

                __instance.StopMoving();
                if (t != c)
                {
                    LookAt(__instance, t.GetCenterPoint());
                    // The cast waits until it faces the target, with at least 20 degrees of slack
                    // even when the spell allows less.
                    if (!__instance.IsLookingAt(t.transform.position, Mathf.Max(20f, info.Spell.m_shared.m_aiAttackMaxAngle), false))
                    { __result = true; return false; }
                }
                if (h.GetCurrentWeapon() != info.Spell) h.EquipItem(info.Spell);
                // If the spell still can't be equipped, it rests for 10 s and lets the game's AI
                // run.
                if (h.GetCurrentWeapon() != info.Spell) { info.RestUntil = now + 10f; return true; }

                Riding.AimAt(c, t.GetCenterPoint());
                // On a failed start it retries after 2 s rather than on the next frame.
                if (h.StartAttack(t, false))
                {
                    // Only the first 20 heals are logged so the log stays small.
                    if (s_logged < 20)
                    { s_logged++; PackBeastsPlugin.Log.LogInfo(
                        Utils.GetPrefabName(c.gameObject) + " heals " + (t == c ? "itself" : t.GetHoverName()) + " ("
                        + (Fraction(t) * 100f).ToString("0") + "% health)."); }
                    // the spell runs its wind-up and then spawns its healing cloud; whether we're still in range then doesn't matter
                    info.Target = null;
                }
                else info.RestUntil = now + 2f;
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                PackBeastsPlugin.Log.LogDebug("A healer's turn failed: " + ex.Message);
                return true;
            }
        }

        /// <summary>The first spell this creature carries that heals (dvergr support mages and other creatures carry one).</summary>
        private static ItemDrop.ItemData SpellOf(Humanoid h)
        {
            if (h.GetInventory() == null) return null;
            foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
                if (item != null && item.IsWeapon() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.FriendHurt
                    && item.HavePrimaryAttack()) return item;
            return null;
        }

        /// <summary>How far the spell's heal reaches besides the wielder's own space. Dvergr support healers carry a
        /// healing cloud (an Aoe around them) of about 4 m; the thrown version (SpawnOnTrigger) flies a few metres.</summary>
        private static float Reach(ItemDrop.ItemData spell)
        {
            Attack a = spell.m_shared.m_attack;
            // A spell range of 0.5 m or less counts as unset, and 5 m is used instead.
            float keep = spell.m_shared.m_aiAttackRange > 0.5f ? spell.m_shared.m_aiAttackRange : 5f;
            if (a == null) return keep;
            GameObject proj = a.m_attackType == Attack.AttackType.Projectile ? a.m_attackProjectile : a.m_spawnOnTrigger;
            if (proj == null)                                           // an area attack with nothing spawned: use its attack range
                return a.m_attackType == Attack.AttackType.Area ? Mathf.Min(keep, Mathf.Max(2f, a.m_attackRange)) : keep;
            if (a.m_attackType == Attack.AttackType.Projectile && a.m_projectileVel > 1f && proj.GetComponent<Projectile>() != null)
                return keep;                                            // a bolt to throw at one person
            // The search includes inactive children, because the cloud on an unspawned prefab may
            // be inactive.
            Aoe aoe = proj.GetComponentInChildren<Aoe>(true);           // a cloud handed to the caster: about its radius
            if (aoe != null) return CloudReach(keep, aoe.m_radius, a.m_attackRange);
            return keep;
        }

        /// <summary>How far an area healing spell's cloud reaches around the wielder: a little more than its radius, but
        /// never to where the caster can't cast it from (a dvergr mage's cloud is 4 m across, his attack range 1 m).</summary>
        internal static float CloudReach(float range, float radius, float attackRange) =>
            Mathf.Min(range, Mathf.Max(1.5f, radius * 0.8f + Mathf.Max(0f, attackRange)));

        /// <summary>
        /// This list is shared to avoid a new list on every scan; it relies on all AI updates
        /// running on one thread.
        /// </summary>
        private static readonly List<Character> s_candidates = new List<Character>();

        /// <summary>The most hurt character below the threshold within range: any tame or player counts (here, not by
        /// faction), and so does the wielder if it's the most hurt of them. Never two of them.</summary>
        private static Character Pick(Character c, float range, float below)
        {
            s_candidates.Clear();
            Vector3 where = c.transform.position;
            foreach (Character o in Character.GetAllCharacters())
            {
                if (o == null || o.IsDead()) continue;
                // Only players, tame creatures and the wielder itself are candidates; wild
                // creatures are never healed.
                if (o != c && !o.IsPlayer() && !o.IsTamed()) continue;
                if (o != c && BaseAI.IsEnemy(c, o)) continue;
                s_candidates.Add(o);
            }
            // Fractions and distances go into plain arrays so PickIndex needs no game objects.
            float[] frac = new float[s_candidates.Count], dist = new float[s_candidates.Count];
            for (int i = 0; i < s_candidates.Count; i++)
            {
                frac[i] = Fraction(s_candidates[i]);
                dist[i] = s_candidates[i] == c ? 0f : Vector3.Distance(where, s_candidates[i].transform.position);
            }
            int pick = PickIndex(frac, dist, below, range);
            Character best = pick >= 0 ? s_candidates[pick] : null;
            s_candidates.Clear();
            return best;
        }

        /// <summary>Index of the most hurt one below the fraction within range (ties: the nearer), or -1.</summary>
        internal static int PickIndex(float[] fractions, float[] distances, float below, float range)
        {
            int pick = -1;
            for (int i = 0; i < fractions.Length; i++)
            {
                // Candidates at or above the threshold, or out of view range, are skipped.
                if (fractions[i] >= below || distances[i] > range) continue;
                // Health within 0.001 counts as a tie, and the nearer one wins; among 0.40 at 6 m
                // and 0.4005 at 3 m, the one at 3 m is picked.
                if (pick < 0 || fractions[i] < fractions[pick] - 1e-3f
                    || (Mathf.Abs(fractions[i] - fractions[pick]) <= 1e-3f && distances[i] < distances[pick])) pick = i;
            }
            return pick;
        }

        private static float Fraction(Character c)
        {
            float max = c.GetMaxHealth();
            // A character with no max health counts as full, so it is never picked and there's no
            // division by zero.
            return max <= 0f ? 1f : Mathf.Clamp01(c.GetHealth() / max);
        }

        private static void Prune()
        {
            var dead = new List<int>();
            float now = Time.time;
            // An entry whose refresh is more than 120 s overdue belongs to a creature whose AI no
            // longer runs.
            foreach (var kv in s_info) if (now - kv.Value.Refresh > 120f) dead.Add(kv.Key);
            foreach (int k in dead) s_info.Remove(k);
            if (s_info.Count > 2000) s_info.Clear();
        }

        private sealed class Info
        {
            public float Refresh;
            public ItemDrop.ItemData Spell;
            public float Reach;
            public Character Target;
            public float NextLook, ChaseSince, RestUntil;
        }
        private static readonly Dictionary<int, Info> s_info = new Dictionary<int, Info>();
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        private static readonly Action<BaseAI, Vector3> LookAt =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) }));
    }
}
