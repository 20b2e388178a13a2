using System;
using System.IO;
using BepInEx.Logging;

namespace PackBeasts.Example
{
    // Starts the plug-in in the stand-in game, runs a few frames and prints the log.
    public static class Program
    {
        public static void Main()
        {
            string config = Path.Combine(AppContext.BaseDirectory, "run", "config");
            Host.Start(config, new ConsoleLogListener());
            Host.Frames(50);
            System.Console.WriteLine("Ran " + UnityEngine.Time.frameCount + " frames; settings in " + Path.Combine(config, PackBeastsPlugin.Guid + ".cfg"));
        }
    }
}
