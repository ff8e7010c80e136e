// Plain stand-in for the agent's server connection (the agent communication layer, its gRPC
// client factory and its channel manager), which belongs to the larger program: it does no
// networking and writes one event-log entry for each call it gets.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using paServer.Communication.Abstractions;
using SmartX.General;

namespace paServer.Communication.Abstractions
{
    public interface IServiceClientFactoryProvider
    {
    }
}

namespace paServer.Communication.Grpc
{
    public class GrpcServiceClientFactoryProvider : IServiceClientFactoryProvider
    {
    }
}

namespace SmartX.ControlUp.WCF
{
    public class ChannelManager
    {
    }
}

namespace SmartX.ControlUp.Agent.Communication.Outbound
{
    public class OutboundConnectionProviderFactory
    {
        public OutboundConnectionProviderFactory(IServiceClientFactoryProvider a_Provider)
        {
        }
    }
}

namespace SmartX.ControlUp
{
    using SmartX.ControlUp.Agent.Communication.Outbound;
    using SmartX.ControlUp.WCF;

    public class paServerCommAgent
    {
        private readonly paEventLog m_EventLog = new paEventLog("ServerComm");

        /// <summary>
        /// Raised when the connection reports a fatal error.
        /// </summary>
        public event EventHandler EmergencyShutdown;

        public ChannelManager ChannelManager { get; } = new ChannelManager();

        public paServerCommAgent(OutboundConnectionProviderFactory a_Factory, bool a_bRegisterInBrowser)
        {
        }

        public Task OpenAsync()
        {
            m_EventLog.Log("Connection opened.", EventLogEntryType.Information);
            return Task.CompletedTask;
        }

        public void NotifyOnAgentGoingDown(int a_iCode)
        {
            m_EventLog.Log($"Agent going down with code {a_iCode}.", EventLogEntryType.Information);
        }

        public void Close()
        {
            m_EventLog.Log("Connection closed.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Stands for the connection reporting a fatal error, which the real one gets from the server.
        /// </summary>
        public void ReportFatalError()
        {
            m_EventLog.Log("Fatal connection error reported.", EventLogEntryType.Error);
            EmergencyShutdown?.Invoke(this, EventArgs.Empty);
        }
    }
}
