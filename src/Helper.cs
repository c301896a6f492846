/*
 * Static helpers with no state of their own: event-log writing, a debug switch read from app
 * settings, and base-2 text for an unsigned value.
 */
using System;
using System.Text;
using System.Configuration;
using System.Diagnostics;

namespace Synolio.NexusModbus
{
    public class Helper
    {
        /// <summary>
        /// Entries go to the Application log under the source name below.
        /// </summary>
        private static string _logName = "Application";
        private static string _applicationName = "Synolio.NexusModbus";

        /// <summary>
        /// Registers the event source on first use, then writes the entry with event id 0 and
        /// category 0. Any failure, such as lacking permission to check or create the source, is
        /// swallowed, so logging never throws to its caller.
        /// </summary>
        public static void WriteToLog(string message, EventLogEntryType type)
        {
            try
            {
                if (!EventLog.SourceExists(_applicationName))
                {
                    EventLog.CreateEventSource(_applicationName, _logName);
                }

                using (EventLog log = new EventLog())
                {
                    log.Source = _applicationName;
                    log.WriteEntry(message, type, 0, 0);
                }
            }
            catch { }
        }

        public static bool DebugForm
        {
            get
            {
                try
                {
                    // A missing setting converts to false, and text that is not a boolean throws
                    // FormatException, which is caught so that false is returned.
                    return Convert.ToBoolean(ConfigurationManager.AppSettings["debugForm"]);
                }
                catch { }
                return false;
            }
        }


        /// <summary>
        /// Builds the digits most significant first by inserting each low bit at the front: 6 gives
        /// "110".
        /// </summary>
        public static string ConvertToBinary(ulong value)
        {
            if (value == 0)
                return "0";
            var sb = new StringBuilder();
            while (value != 0)
            {
                sb.Insert(0, ((value & 1) == 1) ? '1' : '0');
                value >>= 1;
            }
            return sb.ToString();
        }
    }
}
