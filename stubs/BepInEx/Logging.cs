// Stand-in of BepInEx 5's logging for running the plug-in here: a ManualLogSource writes each message
// as a "[Level  :    Source] message" line to Console.Out, laid out as BepInEx's console log.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>A named log source that plug-ins write to.</summary>
    public class ManualLogSource : IDisposable
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }

    /// <summary>
    /// BepInEx's log hub. Here it has one listener, Console.Out: each message is one line
    /// "[{Level,-7}:{Source,10}] {message}" as BepInEx's console shows it.
    /// </summary>
    public static class Logger
    {
        private static readonly object WriteLock = new object();

        /// <summary>Levels that are written; others are dropped.</summary>
        public static LogLevel ListenedLogLevels { get; set; } = LogLevel.All;

        public static ICollection<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            ManualLogSource source = new ManualLogSource(sourceName);
            lock (WriteLock)
            {
                Sources.Add(source);
            }
            return source;
        }

        /// <summary>The line a message is written as, e.g. "[Info   :Syrolor.Boats] loaded".</summary>
        public static string Format(LogLevel level, string sourceName, object data)
        {
            return string.Format("[{0,-7}:{1,10}] {2}", LevelName(level), sourceName, data);
        }

        internal static void Write(LogLevel level, string sourceName, object data)
        {
            if ((level & ListenedLogLevels) == LogLevel.None)
            {
                return;
            }
            string line = Format(level, sourceName, data);
            lock (WriteLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        // A combined level is shown by its most severe flag, as BepInEx does.
        private static string LevelName(LogLevel level)
        {
            LogLevel[] order = { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug };
            for (int i = 0; i < order.Length; i++)
            {
                if ((level & order[i]) != 0)
                {
                    return order[i].ToString();
                }
            }
            return LogLevel.None.ToString();
        }
    }
}
