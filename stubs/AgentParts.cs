// Stand-ins for parts of the agent that belong to the larger program. SecureStream and Utils are
// small working replacements; DumpHelper, the two directories and PowerShellFactory are plain
// stand-ins that write one event-log entry for each call they get.
using System;
using System.Diagnostics;
using System.IO;
using SmartX.ControlUp.WCF;
using SmartX.General;

namespace libSecureStream
{
    public static class SecureStream
    {
        public static void DeleteFile(string a_sPath)
        {
            File.Delete(a_sPath);
        }
    }
}

namespace SmartX.ControlUp.Common
{
    public static class Utils
    {
        public const string SERVER_AGENT_REMOTE_ASSEMBLY_NAME = "cuAgent";
        public const string WATCHDOG_REG_KEY = @"SOFTWARE\Smart-X\ControlUp\Agent";
    }
}

namespace SmartX.Core.SmartX.API
{
    public static class DumpHelper
    {
        /// <summary>
        /// A full dump needs Windows; this writes a short text file naming this process instead.
        /// </summary>
        public static void WriteFullDumpForThisProcess(string a_sPath)
        {
            Process process = Process.GetCurrentProcess();
            File.WriteAllText(a_sPath, $"Process {process.Id} {process.ProcessName} at {DateTime.Now:o}\n");
            new paEventLog("DumpHelper").Log($"Dump written to {a_sPath}.", EventLogEntryType.Information);
        }
    }
}

namespace SmartX.ControlUp.Hypervisors
{
    public class HypervisorFactory
    {
        public static HypervisorFactory Instance { get; } = new HypervisorFactory();

        public void ApplyDirectory(ChannelManager a_ChannelManager)
        {
            new paEventLog("Directories").Log("Hypervisor directory applied.", EventLogEntryType.Information);
        }
    }
}

namespace SmartX.ControlUp.Communication
{
    public class SecuredClientDirectory
    {
        public static SecuredClientDirectory Instance { get; } = new SecuredClientDirectory();

        public void ApplyDirectory(ChannelManager a_ChannelManager)
        {
            new paEventLog("Directories").Log("Secured client directory applied.", EventLogEntryType.Information);
        }
    }
}

namespace SmartX.ControlUp.PShell
{
    public static class PowerShellFactory
    {
        public static void ExitProcessIfExist()
        {
            new paEventLog("PowerShell").Log("No PowerShell host process to exit.", EventLogEntryType.Information);
        }
    }
}
