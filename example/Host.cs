using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace PackBeasts.Example
{
    // Does the host's part and no more: the mod loader's and the game's, on the stand-ins in stubs/.
    public static class Host
    {
        public const float FrameTime = 0.02f;

        // Points the config at its own folder, starts the stand-in game, creates the plug-in as the loader does
        // (Awake runs), runs the first frame (Start runs) and raises "vanilla prefabs available".
        public static PackBeastsPlugin Start(string configFolder, ILogListener listener)
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = configFolder;
            if (listener != null) BepInEx.Logging.Logger.Listeners.Add(listener);

            StandInGame.Start();

            GameObject loader = new GameObject("BepInEx_Manager");
            PackBeastsPlugin plugin = loader.AddComponent<PackBeastsPlugin>();
            Chainloader.PluginInfos[PackBeastsPlugin.Guid] = new PluginInfo
            {
                Metadata = new BepInPlugin(PackBeastsPlugin.Guid, PackBeastsPlugin.Name, PackBeastsPlugin.Version),
                Instance = plugin,
            };
            EngineLoop.Frame(FrameTime);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            return plugin;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(FrameTime);
        }
    }
}
