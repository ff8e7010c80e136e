// Plain stand-in for the agent's process watchdog, which belongs to the larger program: it starts
// and watches no process, and writes one event-log entry for each call it gets.
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SmartX.General;

namespace Controlup.ProcessWatchdog.Configuration
{
    public class DefaultConsts
    {
    }

    public static class DefaultConstsFactory
    {
        public static readonly DefaultConsts AgentWDDefault = new DefaultConsts();
    }
}

namespace Controlup.ProcessWatchdog
{
    using Controlup.ProcessWatchdog.Configuration;

    public class EventLogOptions
    {
        public string sLogName { get; set; }
        public string sSourceName { get; set; }
        public LogLevel sDebugLevel { get; set; }
    }

    public class WatchdogOptions
    {
        public WatchdogOptions(DefaultConsts a_Defaults)
        {
        }
    }

    public class WatchdogProvider
    {
        private readonly paEventLog m_EventLog = new paEventLog("Watchdog");

        public static WatchdogProvider Instance { get; } = new WatchdogProvider();

        public void ConfigureLogs(EventLogOptions a_Options, string a_sLog4NetConfigName)
        {
            m_EventLog.Log($"Watchdog logs configured: log {a_Options.sLogName}, source {a_Options.sSourceName}, level {a_Options.sDebugLevel}, config {a_sLog4NetConfigName}.", System.Diagnostics.EventLogEntryType.Information);
        }

        public Task StartAsync(string a_sName, string a_sRegKey, WatchdogOptions a_Options, DefaultConsts a_Defaults, bool useEnvVars)
        {
            m_EventLog.Log($"Watchdog started for {a_sName} under {a_sRegKey}.", System.Diagnostics.EventLogEntryType.Information);
            return Task.CompletedTask;
        }

        public void Stop()
        {
            m_EventLog.Log("Watchdog stopped.", System.Diagnostics.EventLogEntryType.Information);
        }
    }
}
