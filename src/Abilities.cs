using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace PackBeasts
{
  /// <summary>
  /// Up to ten of a creature's weapons, in the order the keys use them: the
  /// quick attacks first, then the heavy ones, then the ones meant for
  /// friends, then the rest.
  /// </summary>
  internal static class Abilities
  {
    internal const int Max = 10;

    /// <summary>
    /// What an attack means: 0 for a weapon used on enemies that does harm,
    /// 1 for a weapon meant for friends, 2 for one that does nothing.
    /// </summary>
    internal static int GroupOf(ItemDrop.ItemData i)
    {
      if (i.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy)
      {
        return 1;
      }
      return Riding.DoesHarm(i) ? 0 : 2;
    }

    /// <summary>All attacks in the key order, each with what it is.</summary>
    internal static List<KeyValuePair<T, Kind>> Order<T>(IEnumerable<T> items, Func<T, int> group, Func<T, float> interval, Func<T, float> strength, Func<T, string> name)
    {
      var list = items.ToList();
      var result = new List<KeyValuePair<T, Kind>>();

      var fight = list.Where(i => group(i) == 0).ToList();
      if (fight.Count > 0)
      {
        // Split decides which strong attacks are quick and which are heavy; an item in both lists
        // stays quick and is left out of the heavy group below.
        Riding.Split(fight, interval, strength, name, out var quick, out var heavy);
        foreach (var i in quick) result.Add(new KeyValuePair<T, Kind>(i, Kind.Quick));
        foreach (var i in heavy)
        {
          if (!quick.Contains(i)) result.Add(new KeyValuePair<T, Kind>(i, Kind.Heavy));
        }
      }

      // Friend attacks are sorted by name alone, using ordinal comparison, so the key order does
      // not depend on culture or on the order of the inventory.
      foreach (var i in list.Where(i => group(i) == 1).OrderBy(name, StringComparer.Ordinal))
      {
        result.Add(new KeyValuePair<T, Kind>(i, Kind.Friend));
      }

      // Attacks that do nothing are sorted shortest interval first, and by name when intervals
      // tie, so the order stays stable between calls.
      foreach (var i in list.Where(i => group(i) == 2).OrderBy(interval).ThenBy(name, StringComparer.Ordinal))
      {
        result.Add(new KeyValuePair<T, Kind>(i, Kind.Other));
      }

      return result;
    }

    internal enum Kind
    {
      Quick,
      Heavy,
      Friend,
      Other
    }

    /// <summary>The last answer for each creature, kept for a second.</summary>
    private static readonly Dictionary<int, Cached> s_cache = new Dictionary<int, Cached>();

    private sealed class Cached
    {
      public float Until;
      public List<KeyValuePair<ItemDrop.ItemData, Kind>> List;
    }

    /// <summary>All the attacks of a creature or player, in the order the keys use them.</summary>
    internal static List<KeyValuePair<ItemDrop.ItemData, Kind>> Of(Humanoid h)
    {
      if (h == null || h.GetInventory() == null)
      {
        return new List<KeyValuePair<ItemDrop.ItemData, Kind>>();
      }
      // Every weapon once per name, since a creature can carry the same item
      // twice and the keys should show it once.
      var seen = new HashSet<string>();
      // seen.Add returns false for a name it already holds, so only the first item with each name
      // is kept. A weapon with no attack animation never gets a key.
      var all = h.GetInventory().GetAllItems().Where(i => i != null && i.IsWeapon() && i.HavePrimaryAttack() && i.m_shared.m_attack != null && !string.IsNullOrEmpty(i.m_shared.m_attack.m_attackAnimation)).Where(i => seen.Add(Riding.NameOf(i))).ToList();
      // The cut to Max comes after ordering, so when there are too many, the ones dropped are the
      // last kinds: other attacks first, then friend attacks.
      return Order(all, GroupOf, i => i.m_shared.m_aiAttackInterval, Riding.Strength, Riding.NameOf).Take(Max).ToList();
    }

    /// <summary>
    /// The attacks of a creature, for the keys and the panel. The same answer
    /// for up to a second, because this is asked many times a second and the
    /// inventory does not change that often.
    /// </summary>
    internal static List<KeyValuePair<ItemDrop.ItemData, Kind>> For(Character c)
    {
      // Anything that is not a Humanoid has no inventory and gets a new empty list, which is not
      // cached.
      if (!(c is Humanoid h)) return new List<KeyValuePair<ItemDrop.ItemData, Kind>>();
      int key = c.GetInstanceID();
      // The cached list itself is returned, not a copy, so callers must not change it.
      if (s_cache.TryGetValue(key, out Cached hit) && Time.time < hit.Until)
      {
        return hit.List;
      }
      // The table is thrown away once it holds more than a few creatures
      // rather than grown for ever.
      if (s_cache.Count > 32) s_cache.Clear();
      // The key is the Unity instance id, which is unique only while the object lives. The
      // one-second window also covers an id that comes back for a new object.
      s_cache[key] = hit = new Cached { Until = Time.time + 1f, List = Of(h) };
      return hit.List;
    }

    /// <summary>
    /// The key for an index in the key order; 0 is the tenth key, top row of
    /// the keyboard.
    /// </summary>
    internal static KeyCode KeyFor(int index)
    {
      // Indexes 0 to 8 map to Alpha1 to Alpha9 because the KeyCode values are consecutive. Index 9
      // wraps to Alpha0, matching the keyboard row.
      return index == 9 ? KeyCode.Alpha0 : KeyCode.Alpha1 + index;
    }

    internal static string KeyName(int index)
    {
      return index == 9 ? "0" : (index + 1).ToString();
    }

    /// <summary>
    /// The name of an item without the creature in front of it, written with
    /// spaces instead of underscores: asksvin_arrow is "Arrow".
    /// </summary>
    internal static string ShortName(string item, string creature)
    {
      if (string.IsNullOrEmpty(item)) return "?";
      string rest = item;
      // The creature prefix is dropped only when it is followed by an underscore and something
      // comes after it. For example, with creature "asksvin", "asksvin_arrow" becomes "arrow", but
      // "asksvin_" is left as it is.
      if (!string.IsNullOrEmpty(creature) && rest.Length > creature.Length + 1
        && rest.StartsWith(creature, StringComparison.OrdinalIgnoreCase)
        && rest[creature.Length] == '_')
      {
        rest = rest.Substring(creature.Length + 1);
      }
      else
      {
        // With no matching creature, everything up to the first underscore is dropped. An
        // underscore at the very start or the very end is kept.
        int underscore = rest.IndexOf('_');
        if (underscore > 0 && underscore < rest.Length - 1) rest = rest.Substring(underscore + 1);
      }
      var words = new StringBuilder();
      for (int i = 0; i < rest.Length; i++)
      {
        char c = rest[i];
        if (c == '_' || c == '-' || c == ' ' || c == '(' || c == ')')
        {
          if (words.Length > 0 && words[words.Length - 1] != ' ') words.Append(' ');
          continue;
        }
        // This splits camelCase: "FireBall" becomes "Fire Ball". It only splits where a lowercase
        // letter is followed by an uppercase one, so "ABC" stays one word.
        if (i > 0 && char.IsUpper(c) && char.IsLower(rest[i - 1])
          && words.Length > 0 && words[words.Length - 1] != ' ')
        {
          words.Append(' ');
        }
        words.Append(c);
      }
      string result = words.ToString().Trim().ToLowerInvariant();
      // If only separators were left, the raw item name is returned so the label is never empty.
      return result.Length == 0
        ? item
        : char.ToUpperInvariant(result[0]) + result.Substring(1);
    }

    /// <summary>
    /// The short names with a number on the ones that share one, in the same
    /// order, so the keys and the mouse buttons say which is which.
    /// </summary>
    internal static List<string> Names(IList<string> items, string creature)
    {
      List<string> bases = items.Select(i => ShortName(i, creature)).ToList();
      var result = new List<string>();
      for (int i = 0; i < bases.Count; i++)
      {
        // Counting only earlier equal names numbers the duplicates 2, 3, and so on, while the
        // first one keeps the plain name. For example, "Bite", "Bite" becomes "Bite", "Bite 2".
        // This is quadratic, which is fine for at most ten names.
        int earlier = bases.Take(i).Count(n => n == bases[i]);
        result.Add(earlier > 0 ? bases[i] + " " + (earlier + 1) : bases[i]);
      }
      return result;
    }

    /// <summary>
    /// Who a friendly spell of the ridden creature reaches for: the living,
    /// non-hostile character under the crosshair within 40 m, else the rider.
    /// Null when the local player is not riding the caster.
    /// </summary>
    internal static Character FriendTarget(Character caster)
    {
      var pc = Player.m_localPlayer;
      if (pc == null || !(pc.GetDoodadController() is Sadle sadle) || sadle == null
        || sadle.GetCharacter() != caster)
      {
        return null;
      }
      var aimed = Riding.CrosshairCharacter(caster);
      // A hostile target, a dead one, or the caster itself falls back to the rider, so a friendly
      // spell never goes to an enemy.
      if (aimed != null && !aimed.IsDead() && aimed != caster && !BaseAI.IsEnemy(caster, aimed)
        && Vector3.Distance(aimed.transform.position, caster.transform.position) <= 40f)
      {
        return aimed;
      }
      return pc;
    }
  }
}
