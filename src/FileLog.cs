/*
 * Writes info messages straight to BepInEx's disk log listener, bypassing other listeners, and
 * falls back to the source's debug output when no disk listener exists or writing fails.
 */
using System;
using System.IO.Compression;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
namespace PackBeasts
{
    internal static class FileLog
    {
        private static DiskLogListener s_disk;
        /// <summary>
        /// Set before searching, so the listener search runs only once; a disk listener registered
        /// later is never found.
        /// </summary>
        private static bool s_looked;

        internal static void Info(ManualLogSource src, string msg)
        {
            try
            {
                if (!s_looked)
                {
                    s_looked = true;
                    foreach (ILogListener li in BepInEx.Logging.Logger.Listeners)
                    {
                        DiskLogListener d = li as DiskLogListener;
                        if (d != null) { s_disk = d; break; }
                    }
                }
                if (s_disk != null)
                {
                    s_disk.LogEvent(src, new LogEventArgs(msg, LogLevel.Info, src));
                    return;
                }
            }
            catch (Exception) { }
            // Reached when there is no disk listener or the disk write threw; errors here are
            // swallowed too, so logging never throws to the caller.
            try { if (src != null) src.LogDebug(msg); } catch (Exception) { }
        }
    }
}
