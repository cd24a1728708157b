/*
 * Maps each LogEntry severity onto the matching NLog method of one NLog logger obtained at
 * construction.
 */
using NLog;

namespace UtilityLogger
{
    class NLogLogger : ILogger
    {
        NLog.Logger logger;

        public NLogLogger()
        {
            // Called inside this class, so the logger is named after NLogLogger, not the class
            // that called Logger.
            logger = LogManager.GetCurrentClassLogger();
        }

        public void Log(LogEntry entry)
        {
            switch (entry.Severity)
            {
                case LoggingEventType.Trace:
                    // Trace, Debug and Information pass only the message, dropping any exception
                    // on the entry.
                    logger.Trace(entry.Message);
                    break;
                case LoggingEventType.Debug:
                    logger.Debug(entry.Message);
                    break;
                case LoggingEventType.Information:
                    logger.Info(entry.Message);
                    break;
                case LoggingEventType.Warning:
                    logger.Warn(entry.Exception, entry.Message);
                    break;
                case LoggingEventType.Error:
                    logger.Error(entry.Exception, entry.Message);
                    break;
                case LoggingEventType.Fatal:
                    logger.Fatal(entry.Exception, entry.Message);
                    break;
                default:
                    // Reached only by integers cast into the enum outside its six names; these are
                    // logged at Info.
                    logger.Info(entry.Message);
                    break;
            }
        }
    }
}
