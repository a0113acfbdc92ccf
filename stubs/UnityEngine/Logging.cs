// Stand-in of Unity's logging for running the plug-in here: Debug's calls go through
// Debug.unityLogger and its settable logHandler; the default handler prints each message as a line
// "[Unity:Type] message" on standard output.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);

        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler)
        {
            this.logHandler = logHandler;
        }

        public ILogHandler logHandler { get; set; }

        /// <summary>
        /// Every log type is forwarded here, and a null handler silently drops the message. Unity's
        /// Logger first checks logEnabled and filterLogType, and this stub has neither.
        /// </summary>
        public void LogFormat(LogType logType, Object context, string format, params object[] args) =>
            logHandler?.LogFormat(logType, context, format, args);

        public void LogException(Exception exception, Object context) => logHandler?.LogException(exception, context);
    }

    public static class Debug
    {
        private sealed class ConsoleLogHandler : ILogHandler
        {
            public void LogFormat(LogType logType, Object context, string format, params object[] args) =>
                Console.Out.WriteLine($"[Unity:{logType}] {(args == null || args.Length == 0 ? format : string.Format(format, args))}");

            public void LogException(Exception exception, Object context) =>
                Console.Out.WriteLine($"[Unity:{LogType.Exception}] {exception}");
        }

        public static ILogger unityLogger { get; } = new Logger(new ConsoleLogHandler());

        public static void Log(object message) => unityLogger.LogFormat(LogType.Log, null, "{0}", message);
        public static void LogWarning(object message) => unityLogger.LogFormat(LogType.Warning, null, "{0}", message);
        public static void LogError(object message) => unityLogger.LogFormat(LogType.Error, null, "{0}", message);
        public static void LogError(object message, Object context) => unityLogger.LogFormat(LogType.Error, context, "{0}", message);
        public static void LogException(Exception exception) => unityLogger.LogException(exception, null);
        public static void LogException(Exception exception, Object context) => unityLogger.LogException(exception, context);
    }
}
