/*
 * Builds a plain-text report of the attacks a rider can use for every monster prefab that has
 * weapons, and writes it to the config folder each time Write runs. Write goes through ZNetScene's
 * prefabs, gets each creature's weapon sets from Sets, and for every set picks the live attacks
 * with Usable. It then has Riding.Split divide them into left and right click, lists the
 * number-key order with Abilities.Order and Names, and adds "!" lines from Problem. Two counters
 * (creatures, and sets or attacks that may fail) feed the closing line and the log message.
 * ZNetScene.instance must already exist when Write is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace PackBeasts
{
  /// <summary>
  /// Writes down, for every creature with weapons, the attacks a rider can
  /// choose between, and which of its weapon sets they came from. Written
  /// again every time a game starts.
  /// </summary>
  internal static class AttackReport
  {
    internal static void Write()
    {
      var sb = new StringBuilder();
      sb.AppendLine("Attacks a rider can use, per creature " + "(PackBeasts 1.7.6)" + ". Written each time a game starts.");
      sb.AppendLine("Left click = the quick attacks, right click (or the middle mouse button) = the heavy ones, a different one each press. The number keys use each ability on its own.");
      sb.AppendLine("With Three attacks on the mouse on: a creature with three abilities or fewer has them on left, right and middle click (\"mouse\" below); one with exactly three attacks has those on the three buttons.");
      sb.AppendLine("A creature that gets one of several weapon sets (dvergr mages, for one) is listed once per set. Lines starting with ! are attacks the keys skip, or that may not work, and why.");
      sb.AppendLine();

      int creatures = 0;
      int unusable = 0;
      // Sorted by name without regard to case so that the report comes out in the same order on
      // every run.
      foreach (var prefab in ZNetScene.instance.m_prefabs.Where(p => p != null).OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase))
      {
        var h = prefab.GetComponent<Humanoid>();
        // Players and humanoids without MonsterAI are left out.
        if (h == null || prefab.GetComponent<Player>() != null || prefab.GetComponent<MonsterAI>() == null)
        {
          continue;
        }
        var sets = Sets(h);
        // Sets always returns at least one list, so this skips only creatures that carry no items
        // at all. A set whose items hold no weapon is still listed, as "no attacks a rider can
        // use".
        if (sets.All(s => s.Count == 0))
        {
          continue;
        }
        creatures++;
        bool tameable = prefab.GetComponent<Tameable>() != null;
        bool flies = prefab.GetComponent<BaseAI>() is BaseAI bai && bai.m_randomFly;
        sb.AppendLine(prefab.name + (tameable ? "" : " (not tameable by default)") + (flies ? " (flies)" : ""));

        for (int s = 0; s < sets.Count; s++)
        {
          var set = sets[s];
          // "set N:" is shown only when there are several sets. The lines that follow are padded
          // to the same width so they line up under it.
          string lead = sets.Count > 1 ? "  set " + (s + 1) + ": " : "  ";
          var weapons = set.Where(w => w.Data.IsWeapon() && w.Data.HavePrimaryAttack()).ToList();
          var live = weapons.Where(w => Usable(w.Data)).ToList();
          // If nothing passes Usable (which also needs walking or flying use), the hostile,
          // harmful weapons are taken anyway so the click lines still show something. Problem then
          // flags most of these, e.g. "only used in the air".
          if (live.Count == 0) live = weapons.Where(w => w.Data.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && Riding.DoesHarm(w.Data)).ToList();
          if (live.Count == 0)
          {
            sb.AppendLine(lead + "no attacks a rider can use");
            // Counts a whole set with no usable attacks as one entry toward the closing total.
            unusable++;
          }
          else
          {
            Riding.Split(
              live,
              w => w.Data.m_shared.m_aiAttackInterval,
              w => Riding.Strength(w.Data),
              w => w.Name,
              out List<Weapon> quick,
              out List<Weapon> heavy);
            sb.AppendLine(lead + "left click: " + string.Join(", ", quick.Select(Describe)));
            sb.AppendLine(new string(' ', lead.Length) + "right click: " + string.Join(", ", heavy.Select(Describe)));
            // Only with exactly three live attacks, sorted by interval, then strength, then name:
            // the shortest interval goes on left click.
            if (live.Count == 3)
            {
              var ordered = live.OrderBy(w => w.Data.m_shared.m_aiAttackInterval).ThenBy(w => Riding.Strength(w.Data)).ThenBy(w => w.Name, StringComparer.Ordinal).ToList();
              sb.AppendLine(new string(' ', lead.Length) + "three attacks: left " + ordered[0].Name
                + ", right " + ordered[1].Name + ", middle " + ordered[2].Name);
            }
          }

          // Every attack a rider could pick, with the name of the number key that
          // takes it, so that how the keys and the three mouse buttons line up
          // for a creature is in the report.
          var shown = weapons.Where(w => w.Data.m_shared.m_attack != null && !string.IsNullOrEmpty(w.Data.m_shared.m_attack.m_attackAnimation)).ToList();
          // Unlike live, shown keeps attacks meant for friends and harmless ones, since the number
          // keys reach those as well.
          if (shown.Count > 0)
          {
            // Uses the same grouping and cap (Abilities.Max) as Abilities.Of, so the key names
            // match the keys in play.
            var order = Abilities.Order(
              shown,
              w => Abilities.GroupOf(w.Data),
              w => w.Data.m_shared.m_aiAttackInterval,
              w => Riding.Strength(w.Data),
              w => w.Name).Take(Abilities.Max).Select(p => p.Key).ToList();
            // Names is aligned index by index with order, and a repeated short name gets " 2", "
            // 3" and so on.
            var names = Abilities.Names(order.Select(w => w.Name).ToList(), prefab.name);
            sb.AppendLine(new string(' ', lead.Length) + "number keys: " + string.Join(", ", order.Select((w, k) => Abilities.KeyName(k) + " " + names[k])));
            // With three or fewer entries, k never goes past 2, so the three button names are
            // enough.
            if (order.Count <= 3)
            {
              string[] buttons = { "left", "right", "middle" };
              sb.AppendLine(new string(' ', lead.Length) + "mouse: " + string.Join(", ", order.Select((w, k) => buttons[k] + " " + names[k])));
            }
          }
          foreach (var w in weapons)
          {
            // Attacks outside live get a "skipped" reason, while live ones get a reason only if
            // they may fail under a rider.
            string why = Problem(w.Data, live.Contains(w));
            if (why != null)
            {
              // For a skipped attack the line gives its full description; FriendSpell adds details
              // only for attacks not aimed at enemies.
              string what = live.Contains(w) ? w.Name : Describe(w) + FriendSpell(w.Data);
              sb.AppendLine(new string(' ', lead.Length) + "! " + what + ": " + why);
              // Skipped attacks are not counted; only live attacks with a problem add to the
              // total.
              if (live.Contains(w)) unusable++;
            }
          }
        }
      }
      sb.AppendLine();
      sb.AppendLine(creatures + " creatures, " + unusable + " attacks (or sets) that may not work under a rider.");
      // Overwrites the file in the BepInEx config folder on every run.
      string path = Path.Combine(Paths.ConfigPath, "sylero.PackBeasts.attacks.txt");
      File.WriteAllText(path, sb.ToString());
      FileLog.Info(PackBeastsPlugin.Log, "Wrote the attacks of " + creatures + " creatures to " + path + (unusable > 0 ? " (" + unusable + " may not work under a rider; see the lines starting with !)" : "") + ".");
    }

    private sealed class Weapon
    {
      public string Name;
      public ItemDrop.ItemData Data;
    }

    /// <summary>A one-line description of what an attack does.</summary>
    private static string Describe(Weapon w)
    {
      Attack a = w.Data.m_shared.m_attack;
      // "?" when there is no attack, "shot (projectile name)" for projectiles, "area" for area
      // attacks, or else the attack type in lower case.
      string kind = a == null ? "?" : a.m_attackType == Attack.AttackType.Projectile
        ? "shot" + (a.m_attackProjectile != null ? " (" + a.m_attackProjectile.name + ")" : "")
        : a.m_attackType == Attack.AttackType.Area ? "area" : a.m_attackType.ToString().ToLowerInvariant();
      // The interval is written with at most one decimal: 1.5 stays "1.5" and 2 becomes "2".
      return w.Name + " [" + kind + ", every " + w.Data.m_shared.m_aiAttackInterval.ToString("0.#") + " s]";
    }

    /// <summary>
    /// What an attack meant for friends does, as far as its data shows:
    /// whether it spends the caster's health, what a projectile gives or
    /// becomes, and how big an area around a hit is and who it reaches.
    /// </summary>
    internal static string FriendSpell(ItemDrop.ItemData i)
    {
      // Any exception while reading the data turns into its type name in braces, so one odd item
      // cannot stop the whole report.
      try
      {
        ItemDrop.ItemData.SharedData s = i.m_shared;
        if (s.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy || s.m_attack == null) return "";
        var parts = new List<string>();
        Attack a = s.m_attack;
        parts.Add("range " + s.m_aiAttackRange.ToString("0.#") + " m");
        if (a.m_attackHealth != 0f) parts.Add("costs the caster " + a.m_attackHealth.ToString("0.#") + " health");
        GameObject shot = a.m_attackProjectile;
        Projectile p = shot != null ? shot.GetComponent<Projectile>() : null;
        if (p != null)
        {
          if (!string.IsNullOrEmpty(p.m_statusEffect)) parts.Add("the shot gives " + p.m_statusEffect);
          // The spawned object takes the place of the projectile, so the area read below belongs
          // to what the shot lands as.
          if (p.m_spawnOnHit != null) { shot = p.m_spawnOnHit; parts.Add("lands as " + shot.name); }
        }
        // An object spawned on trigger is looked at only when there is no projectile or landing
        // object.
        if (shot == null && a.m_spawnOnTrigger != null) { shot = a.m_spawnOnTrigger; parts.Add("makes " + shot.name); }
        // Passing true also searches inactive children.
        Aoe area = shot != null ? shot.GetComponentInChildren<Aoe>(true) : null;
        if (area != null)
        {
          var who = new List<string>();
          if (area.m_hitOwner) who.Add("caster");
          if (area.m_hitFriendly) who.Add("friends");
          if (area.m_hitEnemy) who.Add("enemies");
          if (area.m_hitSame) who.Add("its own kind");
          parts.Add("area " + area.m_radius.ToString("0.#") + " m on " + (who.Count > 0 ? string.Join("/", who) : "nobody")
            + (string.IsNullOrEmpty(area.m_statusEffect) ? "" : ", gives " + area.m_statusEffect)
            + (string.IsNullOrEmpty(area.m_statusEffectIfPlayer) ? "" : ", players get " + area.m_statusEffectIfPlayer));
        }
        // For example " {range 20 m; costs the caster 10 health}"; an enemy weapon gets "" from
        // the check above instead.
        return " {" + string.Join("; ", parts) + "}";
      }
      catch (Exception e)
      {
        return " {" + e.GetType().Name + "}";
      }
    }

    /// <summary>Whether the rider key would use it.</summary>
    private static bool Usable(ItemDrop.ItemData i)
    {
      // Same checks as the fallback in Write, plus the AI must use the weapon either walking or
      // flying.
      return i.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy
        && Riding.DoesHarm(i)
        && (i.m_shared.m_aiWhenWalking || i.m_shared.m_aiWhenFlying);
    }

    /// <summary>
    /// Why an attack is skipped or would not happen under a rider, or null if
    /// it would.
    /// </summary>
    private static string Problem(ItemDrop.ItemData i, bool used)
    {
      ItemDrop.ItemData.SharedData s = i.m_shared;
      Attack a = s.m_attack;
      if (!used)
      {
        // FriendHurt targets are called "healing friends"; all other non-enemy targets are called
        // just "friends".
        return s.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy
          ? "skipped: meant for " + (s.m_aiTargetType == ItemDrop.ItemData.AiTarget.FriendHurt ? "healing friends" : "friends") + ", not for fighting"
          : !Riding.DoesHarm(i) ? "skipped: does no harm" : "skipped";
      }
      // The first check that matches is the only reason given, so the order here decides which
      // problem is shown.
      if (a == null || string.IsNullOrEmpty(a.m_attackAnimation)) return "has no animation";
      if (a.m_attackEitr > 0f) return "needs eitr, which creatures don't have";
      if (!string.IsNullOrEmpty(s.m_ammoType)) return "needs ammo (" + s.m_ammoType + ")";
      if (a.m_requiresReload) return "needs reloading";
      if (a.m_cantUseInDungeon) return "can't be used indoors";
      if (a.m_attackType == Attack.AttackType.Projectile && a.m_attackProjectile == null) return "shoots nothing (no projectile)";
      if (!s.m_aiWhenWalking) return "only used in the air";
      return null;
    }

    /// <summary>
    /// The weapons a creature arrives with, grouped per weapon set: the default
    /// and plain random weapons always, plus each random item set's own items.
    /// </summary>
    private static List<List<Weapon>> Sets(Humanoid h)
    {
      // The default items, the random weapon and the random items go into every set.
      var shared = new List<Weapon>();
      Add(shared, h.m_defaultItems);
      Add(shared, h.m_randomWeapon);
      if (h.m_randomItems != null) Add(shared, h.m_randomItems.Where(r => r != null).Select(r => r.m_prefab));
      var sets = new List<List<Weapon>>();
      if (h.m_randomSets != null)
      {
        foreach (var set in h.m_randomSets)
        {
          if (set == null) continue;
          // Each set starts from a fresh list of the shared entries, so a set's own items never
          // leak into the other sets.
          var copy = new List<Weapon>(shared);
          Add(copy, set.m_items);
          sets.Add(copy);
        }
      }
      // With no random sets, the shared weapons make up the one and only set.
      if (sets.Count == 0) sets.Add(shared);
      return sets;
    }

    private static void Add(List<Weapon> list, IEnumerable<GameObject> items)
    {
      if (items == null) return;
      foreach (var go in items)
      {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
        // Items are kept once per prefab name, so an item both in the defaults and in a set is
        // listed once, and the first one found is kept.
        if (list.Any(w => w.Name == go.name)) continue;
        list.Add(new Weapon { Name = go.name, Data = drop.m_itemData });
      }
    }
  }
}
