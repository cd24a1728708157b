/*
 * Static facade that turns each call into a LogEntry of a fixed severity and hands it to one
 * shared ILogger, an NLogLogger created when the class is first used. Each severity has a
 * message-only overload and one taking a class name, which is prefixed to the message with a
 * comma. Only warning, error and fatal calls carry an optional exception.
 */
using System;

namespace UtilityLogger
{
    public static class Logger 
    {
        /// <summary>
        /// Nothing here reassigns it, so every call goes to the same NLogLogger instance.
        /// </summary>
        static ILogger logger = new NLogLogger();

        public static void LogTrace(string message)
        {
            logger.Log(new LogEntry(message, LoggingEventType.Trace));
        }

        public static void LogTrace(string className, string message)
        {
            // Joins with a bare comma, e.g. ("Parser", "done") logs "Parser,done"; a null
            // className gives ",done".
            logger.Log(new LogEntry(className + "," + message, LoggingEventType.Trace));
        }

        public static void LogDebug(string message)
        {
            logger.Log(new LogEntry(message, LoggingEventType.Debug));
        }

        public static void LogDebug(string className, string message)
        {
            logger.Log(new LogEntry(className + "," + message, LoggingEventType.Debug));
        }

        public static void LogInfo(string message)
        {
            logger.Log(new LogEntry(message, LoggingEventType.Information));
        }

        public static void LogInfo(string className, string message)
        {
            logger.Log(new LogEntry(className + "," + message, LoggingEventType.Information));
        }

        /// <summary>
        /// ex defaults to null and is passed through to the backend unchanged.
        /// </summary>
        public static void LogWarn(string message, Exception ex = null)
        {
            logger.Log(new LogEntry(message, LoggingEventType.Warning, ex));
        }

        public static void LogWarn(string className, string message, Exception ex = null)
        {
            logger.Log(new LogEntry(className + "," + message, LoggingEventType.Warning, ex));
        }

        public static void LogError(string message, Exception ex = null)
        {
            logger.Log(new LogEntry(message, LoggingEventType.Error, ex));
        }

        public static void LogError(string className, string message, Exception ex = null)
        {
            logger.Log(new LogEntry(className + "," + message, LoggingEventType.Error, ex));
        }
        
        public static void LogFatal(string message, Exception ex = null)
        {
            logger.Log(new LogEntry(message, LoggingEventType.Fatal, ex));
        }

        public static void LogFatal(string className, string message, Exception ex = null)
        {
            logger.Log(new LogEntry(className + "," + message, LoggingEventType.Fatal, ex));
        }
    }
}
