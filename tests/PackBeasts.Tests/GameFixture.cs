/*
 * Starts the plug-in through Host.Start with a fresh temporary config folder, registering itself
 * as a log listener that collects each event's text in Lines. xUnit builds one instance and shares
 * it with every class in the "Game" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using PackBeasts.Example;
using Xunit;

namespace PackBeasts.Tests
{
    // Starts the plug-in once per test run, exactly as the example does (patches are global).
    public sealed class GameFixture : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// A new GUID per run means no config file is left from earlier runs.
        /// </summary>
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "PackBeasts.Tests." + Guid.NewGuid().ToString("N"), "config");
        public readonly PackBeastsPlugin Plugin;

        public GameFixture()
        {
            Plugin = Host.Start(ConfigFolder, this);
        }

        public string ConfigFile => Path.Combine(ConfigFolder, PackBeastsPlugin.Guid + ".cfg");

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // List isn't thread-safe, so adding takes the lock.
            lock (Lines) Lines.Add(eventArgs.ToString());
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
