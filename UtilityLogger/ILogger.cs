/*
 * Contract through which log entries reach a concrete logging backend.
 */
namespace UtilityLogger
{
    interface ILogger
    {        
        void Log(LogEntry entry);
    }
}
