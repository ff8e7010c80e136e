// Small working replacement for the agent's event-log writer and its debug helper: entries go
// through System.Diagnostics.EventLog.
using System;
using System.Diagnostics;

namespace SmartX.General
{
    public enum eLoggingLevel
    {
        Error,
        Warning,
        Info
    }

    /// <summary>
    /// Where and at which level the entries of a paEventLog go.
    /// </summary>
    public class paEventLogOptions
    {
        public string sLogName = "Application";
        public eLoggingLevel eLoggingLevel = eLoggingLevel.Info;
    }

    /// <summary>
    /// Writes entries under one source to the event log that its options name.
    /// </summary>
    public class paEventLog
    {
        public paEventLogOptions Options { get; } = new paEventLogOptions();
        public string sSourceName { get; }

        public paEventLog(string a_sSourceName)
        {
            sSourceName = a_sSourceName;
        }

        public void Log(string a_sMessage, EventLogEntryType a_eType)
        {
            Log(a_sMessage, a_eType, 0);
        }

        public void Log(string a_sMessage, EventLogEntryType a_eType, int a_iEventId)
        {
            if (!EventLog.SourceExists(sSourceName))
            {
                EventLog.CreateEventSource(sSourceName, Options.sLogName);
            }
            EventLog.WriteEntry(sSourceName, a_sMessage, a_eType, a_iEventId);
        }
    }
}

namespace SmartX
{
    public static class sxDebug
    {
        /// <summary>
        /// The text of the exception and of each inner one, outermost first.
        /// </summary>
        public static string GetRecursiveException(Exception a_Exception)
        {
            string sText = "";
            for (Exception ex = a_Exception; ex != null; ex = ex.InnerException)
            {
                sText += ex.GetType().FullName + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n";
            }
            return sText;
        }
    }
}
