/*
 * Writes a debug entry and a warning entry through Logger, then reads them back from the day's log
 * file in the logs folder under the application directory.
 */
using System;
using System.IO;
using UtilityLogger;
using Xunit;

namespace Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesClassNameAndMessageAndKeepsTheExceptionFromWarningUp()
        {
            // The GUID tells these entries apart from earlier runs appended to the same daily
            // file.
            string id = Guid.NewGuid().ToString("N");

            Logger.LogDebug("LoggerTests", "debug " + id);
            Logger.LogWarn("LoggerTests", "warn " + id, new InvalidOperationException("broken " + id));
            // Flushing first makes sure the entries are in the file before it is read.
            NLog.LogManager.Flush();

            string log = Path.Combine(AppContext.BaseDirectory, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // ReadWrite sharing lets the file open while the logger may still hold it.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string text = reader.ReadToEnd();
                Assert.Contains("|DEBUG|LoggerTests,debug " + id + Environment.NewLine, text);
                // The warning line carries the exception's type and message after another bar,
                // while the debug line ends right after its message.
                Assert.Contains("|WARN|LoggerTests,warn " + id + "|System.InvalidOperationException: broken " + id, text);
            }
        }
    }
}
