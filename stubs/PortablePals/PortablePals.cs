// Stand-in for another plug-in the code works with when present: pal stones (a creature caught in a stone and let out again).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PortablePals
{
    [BepInPlugin(Guid, "PortablePals", "0.3.2")]
    public class PortablePalsPlugin : BaseUnityPlugin
    {
        public const string Guid = "meldurson.valheim.PortablePals";

        public static ConfigEntry<string> ModZDOs;

        private void Awake()
        {
            ModZDOs = Config.Bind("6: Mod Compatibility", "Mod ZDOs", "", "ZDO keys of other mods that a pal stone keeps with the creature.");
        }
    }

    public static class API
    {
        public static readonly List<string> SavedValues = new List<string>();

        public static void AddZDOToSavedValues(string key)
        {
            if (!SavedValues.Contains(key)) SavedValues.Add(key);
        }
    }

    public static class CatchPal
    {
        private const string PrefabKey = "pal_prefab";
        // What a stone keeps of the creature itself: its level and that it is tamed.
        private const string LevelKey = "pal_level";
        private const string TamedKey = "pal_tamed";

        // The keys a stone keeps: those given through the API and those in "Mod ZDOs".
        private static IEnumerable<string> Kept()
        {
            string listed = PortablePalsPlugin.ModZDOs != null ? PortablePalsPlugin.ModZDOs.Value : "";
            return API.SavedValues.Concat(listed.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0)).Distinct();
        }

        // Saves the creature into the stone: its prefab and the kept values go into the stone's custom data. The catch
        // takes the creature out of the world afterwards.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SaveCreatureToItem(Character creature, ItemDrop.ItemData item)
        {
            ZNetView view = creature != null ? creature.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || item == null) return false;
            ZDO zdo = view.GetZDO();
            item.m_customData[PrefabKey] = Utils.GetPrefabName(creature.gameObject);
            item.m_customData[LevelKey] = creature.GetLevel().ToString();
            item.m_customData[TamedKey] = creature.IsTamed().ToString();
            foreach (string key in Kept())
            {
                if (zdo.GetInt(key, out int number)) item.m_customData[key + ":int"] = number.ToString();
                else if (zdo.GetString(key, null) is string text) item.m_customData[key + ":string"] = text;
            }
            return true;
        }

        // Lets the creature out in front of the player: its ZDO gets the kept values and its level first, so it wakes
        // with them as one loaded from a save does; once it is awake it is told it grew up.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Character ReleaseCreature(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !item.m_customData.TryGetValue(PrefabKey, out string prefab)) return null;
            ZDO zdo = ZDOMan.instance.CreateNewZDO(player.transform.position + player.transform.forward * 2f, prefab.GetStableHashCode());
            foreach (KeyValuePair<string, string> kept in item.m_customData.ToList())
            {
                if (kept.Key.EndsWith(":int")) zdo.Set(kept.Key.Substring(0, kept.Key.Length - 4), int.Parse(kept.Value));
                else if (kept.Key.EndsWith(":string")) zdo.Set(kept.Key.Substring(0, kept.Key.Length - 7), kept.Value);
            }
            if (item.m_customData.TryGetValue(LevelKey, out string level)) zdo.Set(ZDOVars.s_level, int.Parse(level));
            GameObject go = ZNetScene.instance.Load(zdo);
            Character creature = go.GetComponent<Character>();
            if (item.m_customData.TryGetValue(TamedKey, out string tamed)) creature.SetTamed(bool.Parse(tamed));
            item.m_customData.Clear();
            go.AddComponent<ReleasedPal>().Releaser = player;
            return creature;
        }

        public static void ReleaseCreature_PostRelease(Character creature, Player releaser)
        {
        }
    }

    // Tells CatchPal that a released creature has grown up, on its first update.
    public class ReleasedPal : MonoBehaviour
    {
        public Player Releaser;

        private void Update()
        {
            CatchPal.ReleaseCreature_PostRelease(GetComponent<Character>(), Releaser);
            Destroy(this);
        }
    }
}
