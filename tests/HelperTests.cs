/*
 * Checks Helper.WriteToLog against the Application event log: one test inspects the single entry a
 * write adds, the other points Mono's log at a folder that cannot be made and expects no
 * exception.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Synolio.NexusModbus.Tests
{
    [Collection("Singletons")]
    public class HelperTests
    {
        [Fact]
        public void WriteToLogAddsAnEntryUnderTheSourceInTheApplicationLog()
        {
            // The GUID makes the text unique, so Single below matches only this write even when
            // earlier runs left entries.
            string message = "Test entry " + Guid.NewGuid();
            int entries = Support.LogMessages().Length;

            Helper.WriteToLog(message, EventLogEntryType.Warning);

            Assert.Equal(entries + 1, Support.LogMessages().Length);
            EventLogEntry entry = Support.LogEntries().Single(e => e.Message.StartsWith(message));
            Assert.Equal(Support.Source, entry.Source);
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
        }

        [Fact]
        public void WriteToLogNeverThrows()
        {
            // Saved so the finally block restores the setting that later tests log under; a null
            // value there removes the variable.
            string logType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            // Mono can't create the source's folder under a file; Windows ignores the setting.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:/dev/null/eventlog");
            try
            {
                Helper.WriteToLog("Not written", EventLogEntryType.Error);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", logType);
            }
        }
    }
}
