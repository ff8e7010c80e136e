/*
 * Runs the agent as a Windows service. OnStart can start the process watchdog, then builds the
 * server communication agent on gRPC-based outbound connections, hands its channel manager to the
 * hypervisor and secured-client directories, and opens it without waiting. OnStop runs the
 * teardown on a worker task under a 30-second limit and ends the process if that limit passes.
 * When the communication agent raises an emergency shutdown, a full memory dump may be written,
 * with at most five kept, before the service stops. The constructor flags decide whether the
 * watchdog is used and what is passed as the browser-registration setting.
 */
using Controlup.ProcessWatchdog;
using libSecureStream;
using Microsoft.Extensions.Logging;
using SmartX;
using SmartX.ControlUp;
using SmartX.ControlUp.Agent.Communication.Outbound;
using SmartX.ControlUp.Common;
using SmartX.ControlUp.Communication;
using SmartX.ControlUp.Hypervisors;
using SmartX.ControlUp.PShell;
using SmartX.ControlUp.WCF;
using SmartX.Core.SmartX.API;
using SmartX.General;
using paServer.Communication.Grpc;
using paServer.Communication.Abstractions;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Security.Principal;

namespace AgentService
{
    class AgentWindowsService : ServiceBase
    {

        #region Members

        /// <summary>
        /// Created in OnStart and null until then, so every stop path checks it before use.
        /// </summary>
        private paServerCommAgent                                   m_paServerCommAgent;
        private paEventLog                                          m_EventLog;
        /// <summary>
        /// Passed to the communication agent's constructor; it stays false when the service starts
        /// through Main.
        /// </summary>
        private bool                                                m_bRegisterInBrowser    = false;
        private IContainer                                          m_components            = null;
        /// <summary>
        /// Name under which the watchdog is started.
        /// </summary>
        private String                                              m_sName                 = "cuAgentManager";
        /// <summary>
        /// Gates both starting and stopping the watchdog; it stays true when the service starts
        /// through Main.
        /// </summary>
        private Boolean                                             m_bUseWatchDog          = true;

        #endregion

        #region CTOR

        public AgentWindowsService()
        {
            InitializeComponent();
            m_EventLog = new paEventLog("WindowsService");
        }

        /// <summary>
        /// The chained parameterless constructor runs first, so the service name and event log are
        /// set before the flags are assigned.
        /// </summary>
        public AgentWindowsService(bool a_bRegisterInBrowser, bool a_bUseWatchDog)
            : this()
        {
            m_bUseWatchDog = a_bUseWatchDog;
            m_bRegisterInBrowser = a_bRegisterInBrowser;
        }

        #endregion

        #region Entry point

        /// <summary>
        /// Runs the service under the service host.
        /// </summary>
        static void Main()
        {
            // Uses the parameterless constructor, so the watchdog is on and browser registration
            // is off.
            ServiceBase.Run(new AgentWindowsService());
        }

        #endregion

        #region Service logic
        /// <summary>
        /// Unlike OnStop, this neither closes the communication agent nor ends PowerShell, and it
        /// has no timeout. Errors are logged so that base.OnShutdown still runs.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                if (m_bUseWatchDog)
                {
                    WatchdogProvider.Instance.Stop();
                }

                if (m_paServerCommAgent != null)
                {
                    m_paServerCommAgent.NotifyOnAgentGoingDown(517);
                }
            }
            catch (Exception ex)
            {
                m_EventLog.Log("Error closing ControlUp server agent through windows service.\r\n" + sxDebug.GetRecursiveException(ex), EventLogEntryType.Error, 705);
            }
            base.OnShutdown();
        }

        private void StartWDAgentManager()
        {
            try
            {
                var defaultOptions = new WatchdogOptions(Controlup.ProcessWatchdog.Configuration.DefaultConstsFactory.AgentWDDefault);
                // Gives the watchdog the same log name, source and level as this service's event
                // log.
                WatchdogProvider.Instance.ConfigureLogs(new EventLogOptions
                {
                    sLogName = m_EventLog.Options.sLogName,
                    sSourceName = m_EventLog.sSourceName,
                    sDebugLevel = ToWdLogLevel(m_EventLog.Options.eLoggingLevel)
                }, Utils.SERVER_AGENT_REMOTE_ASSEMBLY_NAME+".log4net");
                // The call's result is not kept, so OnStart goes on without waiting for the
                // watchdog.
                WatchdogProvider.Instance.StartAsync(m_sName, Utils.WATCHDOG_REG_KEY, defaultOptions, Controlup.ProcessWatchdog.Configuration.DefaultConstsFactory.AgentWDDefault, useEnvVars: false);
            }
            catch (Exception ex)
            {
                // Logged only as a warning; the agent still starts without the watchdog.
                m_EventLog.Log("Failed to start Agent Manager service. Ex= " + ex, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Maps Error to Error, Warning to Warning and Info to Information; any other level falls
        /// back to Error.
        /// </summary>
        private static LogLevel ToWdLogLevel(eLoggingLevel a_eLoggingLevel)
        {
            LogLevel retVal = LogLevel.Error;
            switch (a_eLoggingLevel)
            {
                case eLoggingLevel.Error:
                    retVal = LogLevel.Error;
                    break;
                case eLoggingLevel.Warning:
                    retVal = LogLevel.Warning;
                    break;
                case eLoggingLevel.Info:
                    retVal = LogLevel.Information;
                    break;
            }
            return retVal;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                if (m_bUseWatchDog)
                {
                    StartWDAgentManager();
                }
                m_paServerCommAgent = new paServerCommAgent(new OutboundConnectionProviderFactory(new GrpcServiceClientFactoryProvider()),m_bRegisterInBrowser);

                // Subscribed before OpenAsync, so an emergency raised while opening is still
                // handled.
                m_paServerCommAgent.EmergencyShutdown += m_paServerCommAgent_EmergencyShutdown;
                // Both directories get the channel manager before the connection is opened.
                HypervisorFactory.Instance.ApplyDirectory(m_paServerCommAgent.ChannelManager);
                SecuredClientDirectory.Instance.ApplyDirectory(m_paServerCommAgent.ChannelManager);
                m_paServerCommAgent.OpenAsync();
            }
            catch (Exception ex)
            {
                // The exception is caught here, so OnStart returns normally even when the agent
                // failed to open.
                m_EventLog.Log("Error opening ControlUp server agent through windows service.\r\n" + sxDebug.GetRecursiveException(ex), EventLogEntryType.Error, 704);
            }
        }

        private void m_paServerCommAgent_EmergencyShutdown(object sender, EventArgs e)
        {
            try
            {
                // Defaults are dumps enabled in the temp folder; registry values override them
                // only when the key exists.
                bool disableDumpCreation = false;
                string dumpFileLocation = Path.GetTempPath();
                RegistryKey agentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Smart-X\ControlUp\Agent");
                if (agentKey != null)
                {
                    // Only the value 1 disables dumps; a missing value reads as 0.
                    disableDumpCreation = Convert.ToInt32(agentKey.GetValue("DisableDumpCreation", 0)) == 1;
                    dumpFileLocation = agentKey.GetValue("DumpFileLocation", dumpFileLocation).ToString();
                    agentKey.Close();
                }

                if (disableDumpCreation)
                {
                    Stop();
                    return;
                }

                string dumpFileName = "ControlupAgent_EmergencyShutdown";
                var dumpFolderInfo = new DirectoryInfo(dumpFileLocation);
                // Sorted oldest first so that rotation below removes the oldest dumps.
                var dumpFilesFindResults = dumpFolderInfo.GetFiles(dumpFileName + "*").OrderBy(f => f.CreationTime).ToList();
                int dumpsCount = dumpFilesFindResults.Count;
                var dumpDriveInfo = new DriveInfo(Path.GetPathRoot(dumpFileLocation));
                decimal freeSpaceRatio = (Decimal)dumpDriveInfo.AvailableFreeSpace / dumpDriveInfo.TotalSize;
                int maxAllowedDumps = 5;
                // Trims to four dumps so the new one makes five. For example, seven existing dumps
                // give 7 - 5 + 1 = 3 deletions, leaving four. Trimming happens even if the
                // free-space check later skips the dump.
                if (dumpsCount > maxAllowedDumps-1)
                {
                    for (int i = 0; i < dumpsCount - maxAllowedDumps + 1; i++)
                    {
                        SecureStream.DeleteFile(dumpFilesFindResults[i].FullName);
                    }
                }
                // Dumps only when more than 10% of the drive is free. For example, 50 GB free of
                // 400 GB is 0.125 and a dump is written, but 30 GB of 400 GB is 0.075 and it is
                // skipped.
                if (freeSpaceRatio > 0.1M)
                {
                    // The timestamp suffix in day_month_year_hour_minute_second form keeps names
                    // distinct and matches the prefix search above.
                    DumpHelper.WriteFullDumpForThisProcess(dumpFileLocation + "\\" + dumpFileName + DateTime.Now.ToString("dd_MM_yy_HH_mm_ss") + ".dmp");
                }
                Stop();
            }
            catch (Exception ex)
            {
                // Any failure while reading settings or dumping still ends in Stop, so the service
                // never keeps running after an emergency.
                m_EventLog.Log("Error while stopping the agent due to fatal error.\r\n" + sxDebug.GetRecursiveException(ex), EventLogEntryType.Error, 815);
                Stop();
            }
        }

        protected override void OnStop()
        {
            // The teardown gets 30 seconds; past that the process is ended.
            this.RunWithHardTimeout(() => StopControlUpAgent(), TimeSpan.FromSeconds(30));

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_components != null)
                {
                    m_components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.m_components = new System.ComponentModel.Container();
            this.ServiceName = "ControlUp Agent";
        }

        #endregion

        #region Internal control logic

        /// <summary>
        /// Order: watchdog stopped first, then the server is notified and the agent closed, then
        /// any PowerShell process is ended.
        /// </summary>
        private void StopControlUpAgent()
        {
            try
            {
                if (m_bUseWatchDog)
                {
                    WatchdogProvider.Instance.Stop();
                }

                if (m_paServerCommAgent != null)
                {
                    m_paServerCommAgent.NotifyOnAgentGoingDown(503);
                    m_paServerCommAgent.Close();
                }
                PowerShellFactory.ExitProcessIfExist();
            }
            catch (Exception ex)
            {
                m_EventLog.Log("Error closing ControlUp server agent through windows service.\r\n" + sxDebug.GetRecursiveException(ex), EventLogEntryType.Error, 705);
            }
        }

        private void RunWithHardTimeout(Action action, TimeSpan timeout)
        {
            // Runs the action on the thread pool so the calling thread can wait on it alongside
            // the delay.
            var actionTask = Task.Run(action);

            var timeoutTask = Task.Delay(timeout);

            // Blocks the service's stop thread until the action finishes or the timeout elapses,
            // whichever comes first.
            var completedTask = Task.WhenAny(actionTask, timeoutTask).GetAwaiter().GetResult();

            // If the action wins, the method simply returns. If the delay wins, the action is left
            // running and the process exits with code 1 after logging.
            if (completedTask == timeoutTask)
            {
                m_EventLog.Log($"ControlUp Agent was forced to stop due to timeout.\r\nTimeout: {timeout}.",
                EventLogEntryType.Warning, 705);
                Environment.Exit(1);
            }
        }
        #endregion
    }
}
