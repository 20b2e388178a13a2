// Stand-in for the mod loader (BepInEx): the plug-in list.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader {}
}
namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        // Loaded plug-ins by GUID; the host (or a test) fills it.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
