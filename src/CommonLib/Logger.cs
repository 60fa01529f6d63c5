using System.Diagnostics;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Writes to the Windows event log. The log and its source are both named by CreateLog.
    /// </summary>
    public class Logger
    {
        public enum EventSeverity
        {
            INFORMATIONAL,
            ERROR
        }

        private string m_source;

        public void CreateLog(string logName)
        {
            m_source = logName;
            if (!EventLog.SourceExists(m_source))
            {
                EventLog.CreateEventSource(m_source, logName);
            }
        }

        /// <summary>
        /// Writes a failure.
        /// </summary>
        public void Write(string message)
        {
            Write(message, EventSeverity.ERROR);
        }

        public void Write(string message, EventSeverity severity)
        {
            EventLogEntryType type = EventLogEntryType.Error;
            if (EventSeverity.INFORMATIONAL == severity)
            {
                type = EventLogEntryType.Information;
            }

            EventLog.WriteEntry(m_source, message, type);
        }
    }
}
