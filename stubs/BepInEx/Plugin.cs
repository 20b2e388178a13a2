// Stand-in for the mod loader (BepInEx): plug-in base class and attributes.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour {}
    public partial class BepInPlugin : System.Attribute {}
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public partial class BepInDependency : System.Attribute {}
    public partial class PluginInfo {}
    public static partial class Paths {}
}
namespace BepInEx
{
    public partial class BepInPlugin
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public partial class BepInDependency
    {
        [System.Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public partial class BaseUnityPlugin
    {
        // Created by AddComponent: the [BepInPlugin] on the class names the log source and the config file
        // (Paths.ConfigPath/<GUID>.cfg, read at once if it exists).
        public BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            string name = meta != null ? meta.Name : GetType().Name;
            string guid = meta != null ? meta.GUID : GetType().FullName;
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static partial class Paths
    {
        // The folder of the plug-ins' .cfg files; the host points it where it wants.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    // Key state as the loader reads it, handed on to the engine's Input.
    public sealed class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();

        public bool GetKey(UnityEngine.KeyCode key) => UnityEngine.Input.GetKey(key);
        public bool GetKeyDown(UnityEngine.KeyCode key) => UnityEngine.Input.GetKeyDown(key);
    }
}
