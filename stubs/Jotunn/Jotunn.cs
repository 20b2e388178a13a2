// Stand-in for the modding library (Jotunn): its main class.
namespace Jotunn
{
    public static partial class Main {}
}
namespace Jotunn
{
    public static partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // The library's own log lines (a handler that failed, a prefab it could not find).
        public static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");
    }
}
