// Stand-in for the mod loader (BepInEx): logging.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    public partial class ManualLogSource {}
    public partial class DiskLogListener {}
    public static partial class Logger {}
}
namespace BepInEx.Logging
{
    /// <summary>
    /// The loader's LogLevel also defines None, Fatal (1) and All, but this stub defines only these
    /// five flags.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        // "[Info   :PackBeasts] text", the line the listeners write.
        public override string ToString()
        {
            return "[" + Level.ToString().PadRight(7) + ":" + (Source != null ? Source.SourceName : "") + "] " + Data;
        }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static partial class Logger
    {
        // Every log line goes to each of these; the host adds the ones it wants.
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static void Send(ManualLogSource source, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners)
            {
                listeners = Listeners.ToArray();
            }
            foreach (ILogListener listener in listeners)
            {
                listener.LogEvent(source, args);
            }
        }
    }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Send(this, new LogEventArgs(data, level, this));
        }

        /// <summary>
        /// The loader's ManualLogSource also has LogFatal and LogMessage, but this stub has
        /// neither, so Message is reachable only through Log.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // Writes every log line to a file, which it starts empty.
    public partial class DiskLogListener : ILogListener
    {
        private readonly object m_lock = new object();

        public DiskLogListener(string localPath)
        {
            FilePath = Path.GetFullPath(localPath);
            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(FilePath, "");
        }

        public string FilePath { get; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (m_lock)
            {
                File.AppendAllText(FilePath, eventArgs + Environment.NewLine);
            }
        }
    }

    // Writes every log line to the console (System.Console.Out).
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            System.Console.Out.WriteLine(eventArgs.ToString());
        }
    }
}
