/*
 * Holds a message, a severity and an optional exception in read-only fields; Logger creates these
 * entries and an ILogger implementation consumes them.
 */
using NLog;
using System;

namespace UtilityLogger
{
    enum LoggingEventType { Trace, Debug, Information, Warning, Error, Fatal };

    class LogEntry
    {
        public LogEntry(string message, LoggingEventType severity, Exception exception = null)
        {
            Message = message;
            Severity = severity;
            Exception = exception;
        }

        public readonly string Message;
        public readonly LoggingEventType Severity;
        public readonly Exception Exception;
    }
}
