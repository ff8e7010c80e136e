/*
 * Tests the agent service's start, stop, system-shutdown and emergency-shutdown paths by calling
 * its protected handlers through a subclass and comparing the event-log entries written during
 * each call with expected lists. EntriesOf brackets one action, so each assertion sees only the
 * entries of that call. The emergency tests start a service, write dump settings under the agent's
 * registry key and raise a fatal error on the connection that OnStart created. They then check
 * which dump files are left in the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using AgentService;
using Microsoft.Win32;
using SmartX.ControlUp;
using Xunit;

/// <summary>
/// Drives the service through its own start, stop and shutdown paths and reads back the
/// event-log entries that it and the stand-ins wrote (MONO_EVENTLOG_TYPE must name a local folder).
/// </summary>
public class AgentWindowsServiceTests
{
    /// <summary>
    /// The start test expects the watchdog entry to name this same key. The dump settings are
    /// written here under HKLM, so the tests need rights to create it.
    /// </summary>
    private const string AGENT_KEY = @"SOFTWARE\Smart-X\ControlUp\Agent";

    private class TestService : AgentWindowsService
    {
        public TestService()
        {
        }

        /// <summary>
        /// With both flags false, the start test expects no watchdog entries at all, while the
        /// connection still opens.
        /// </summary>
        public TestService(bool a_bRegisterInBrowser, bool a_bUseWatchDog)
            : base(a_bRegisterInBrowser, a_bUseWatchDog)
        {
        }

        public void Start() => OnStart(new string[0]);
        public void StopService() => OnStop();
        public void SystemShutdown() => OnShutdown();

        /// <summary>
        /// The field is read by name, so renaming it in AgentWindowsService breaks the emergency
        /// tests at run time rather than at compile time.
        /// </summary>
        public paServerCommAgent Connection => (paServerCommAgent)typeof(AgentWindowsService)
            .GetField("m_paServerCommAgent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
    }

    /// <summary>
    /// Runs the action and returns the entries written meanwhile, as "source: message (id)".
    /// </summary>
    private static List<string> EntriesOf(Action a_Action)
    {
        var eventLog = new EventLog("Application");
        // Skipping the count taken before the action keeps entries from earlier tests out. This
        // assumes the log only grows while the action runs.
        int iBefore = eventLog.Entries.Count;
        a_Action();
        // The trailing number is the entry's event id, which is 0 for every entry written through
        // the paEventLog overload that takes no id.
        return eventLog.Entries.Cast<EventLogEntry>().Skip(iBefore)
            .Select(e => $"{e.Source}: {e.Message} ({e.InstanceId})").ToList();
    }

    [Fact]
    public void StartConfiguresAndStartsWatchdogAppliesDirectoriesAndOpensConnection()
    {
        var entries = EntriesOf(() => new TestService().Start());

        // The list must match exactly, so both the order and the absence of extra entries are
        // checked: the watchdog's logs are configured before it starts, and both directories are
        // applied before the connection opens.
        Assert.Equal(new[]
        {
            "Watchdog: Watchdog logs configured: log Application, source WindowsService, level Information, config cuAgent.log4net. (0)",
            @"Watchdog: Watchdog started for cuAgentManager under SOFTWARE\Smart-X\ControlUp\Agent. (0)",
            "Directories: Hypervisor directory applied. (0)",
            "Directories: Secured client directory applied. (0)",
            "ServerComm: Connection opened. (0)"
        }, entries);

        entries = EntriesOf(() => new TestService(false, false).Start());
        Assert.DoesNotContain(entries, e => e.StartsWith("Watchdog"));
        Assert.Contains("ServerComm: Connection opened. (0)", entries);
    }

    [Fact]
    public void StopStopsWatchdogAndClosesConnection()
    {
        var service = new TestService();
        service.Start();

        // Start runs outside EntriesOf, so only the entries written by the stop are compared.
        var entries = EntriesOf(service.StopService);

        Assert.Equal(new[]
        {
            "Watchdog: Watchdog stopped. (0)",
            "ServerComm: Agent going down with code 503. (0)",
            "ServerComm: Connection closed. (0)",
            "PowerShell: No PowerShell host process to exit. (0)"
        }, entries);
    }

    [Fact]
    public void SystemShutdownNotifiesWithoutClosing()
    {
        var service = new TestService();
        service.Start();

        var entries = EntriesOf(service.SystemShutdown);

        // Unlike a stop, a system shutdown is expected to notify with code 517 and write no close
        // entry and no PowerShell entry.
        Assert.Equal(new[]
        {
            "Watchdog: Watchdog stopped. (0)",
            "ServerComm: Agent going down with code 517. (0)"
        }, entries);
    }

    /// <summary>
    /// Sets the agent's dump values, raises a fatal error on the connection that OnStart created
    /// and returns the entries written; the values are removed again.
    /// </summary>
    private static List<string> EmergencyShutdown(string a_sDumpFolder, int a_iDisableDumpCreation)
    {
        var service = new TestService();
        service.Start();
        using (RegistryKey agentKey = Registry.LocalMachine.CreateSubKey(AGENT_KEY))
        {
            agentKey.SetValue("DumpFileLocation", a_sDumpFolder);
            // An int is stored as a DWORD value.
            agentKey.SetValue("DisableDumpCreation", a_iDisableDumpCreation);
            try
            {
                // ReportFatalError raises EmergencyShutdown synchronously, so the service's
                // handler has to finish inside this window for its entries to be seen.
                return EntriesOf(service.Connection.ReportFatalError);
            }
            finally
            {
                // Both values were set just above, so deleting them here cannot fail for a missing
                // value.
                agentKey.DeleteValue("DumpFileLocation");
                agentKey.DeleteValue("DisableDumpCreation");
            }
        }
    }

    /// <summary>
    /// A new folder holding seven old dumps, oldest first.
    /// </summary>
    private static string[] SevenOldDumps(string a_sFolder)
    {
        Directory.CreateDirectory(a_sFolder);
        var dumps = new string[7];
        for (int i = 0; i < dumps.Length; i++)
        {
            dumps[i] = Path.Combine(a_sFolder, $"ControlupAgent_EmergencyShutdown_old{i}.dmp");
            File.WriteAllText(dumps[i], "old");
            // old0 gets now minus 10 days and old6 gets now minus 4, so the order by name matches
            // the order by age, which the emergency test relies on when it sorts by name.
            File.SetCreationTime(dumps[i], DateTime.Now.AddDays(i - 10));
            File.SetLastWriteTime(dumps[i], DateTime.Now.AddDays(i - 10));
        }
        return dumps;
    }

    [Fact]
    public void EmergencyShutdownDeletesOldestDumpsWritesNewOneAndStops()
    {
        string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string[] oldDumps = SevenOldDumps(sFolder);

        var entries = EmergencyShutdown(sFolder, 0);

        // The three oldest dumps are expected to be gone and old3 to old6 kept, so together with
        // the new dump the folder holds five files.
        Assert.Equal(oldDumps.Skip(3), Directory.GetFiles(sFolder, "*_old*").OrderBy(f => f));
        // The new dump is the one file that is not an old dump; the DumpHelper stub writes the
        // process id into it.
        string newDump = Assert.Single(Directory.GetFiles(sFolder).Except(oldDumps));
        Assert.Contains($"Process {Process.GetCurrentProcess().Id} ", File.ReadAllText(newDump));
        Assert.Contains("ServerComm: Agent going down with code 503. (0)", entries);
        Assert.Contains("ServerComm: Connection closed. (0)", entries);
        Directory.Delete(sFolder, true);
    }

    [Fact]
    public void EmergencyShutdownRules()
    {
        // DisableDumpCreation = 1: the folder is left as it is and the service still stops.
        string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string[] oldDumps = SevenOldDumps(sFolder);
        var entries = EmergencyShutdown(sFolder, 1);
        // Exact equality with the seven old files means nothing was deleted and no new dump was
        // written.
        Assert.Equal(oldDumps, Directory.GetFiles(sFolder).OrderBy(f => f));
        Assert.Contains("ServerComm: Connection closed. (0)", entries);
        Directory.Delete(sFolder, true);

        // A dump folder that does not exist ends in entry 815, and the service still stops.
        entries = EmergencyShutdown(Path.Combine(sFolder, "missing"), 0);
        Assert.Contains(entries, e => e.EndsWith("(815)"));
        Assert.Contains("ServerComm: Connection closed. (0)", entries);
    }
}
