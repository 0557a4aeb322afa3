/*
 * A WCF client proxy for the agent's control contract. Each interface method forwards its
 * arguments to the channel that ClientBase creates and returns the service's answer unchanged. The
 * windows create one instance per operation: they call Open, then the methods they need, then
 * Close, and Abort when a call throws. The constructors only choose how the endpoint is found,
 * either from the application's configuration by name or from an explicit binding and address.
 */
using System.Diagnostics;
using System.Net;
using Agent.Data.CollectedData;
using Agent.Data.Remote;
using System.Collections.Generic;
using System.ServiceModel;

namespace Agent.ControlPanel.Remote
{
    /// <summary>
    /// The debugger steps over these one-line forwarders instead of into them.
    /// </summary>
    [DebuggerStepThrough]
    public class AgentControlClient : ClientBase<IAgentControlInterface>, IAgentControlInterface
    {
        /// <summary>
        /// Uses the endpoint for this contract from the application's configuration.
        /// </summary>
        public AgentControlClient()
        {
        }

        public AgentControlClient(string endpointConfigurationName) 
            : base(endpointConfigurationName)
      {
      }

        public AgentControlClient(string endpointConfigurationName, string remoteAddress) 
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public AgentControlClient(string endpointConfigurationName, EndpointAddress remoteAddress) 
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public AgentControlClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) 
            : base(binding, remoteAddress)
        {
        }

        public List<DiscoveredPrinter> GetDiscoveredDevices()
        {
            return Channel.GetDiscoveredDevices();
        }

        public PolledPrinter GetPolledDeviceOld(IPAddress ip)
        {
            return Channel.GetPolledDeviceOld(ip);
        }

        public PolledPrinter GetPolledDevice(IPAddress ip, byte[] macData)
        {
            return Channel.GetPolledDevice(ip, macData);
        }


        public List<MeterInfo> GetGetMetersFor(string printerKey, string sysObjectId)
        {
            return Channel.GetGetMetersFor(printerKey, sysObjectId);
        }

        /// <summary>
        /// Takes the numeric polled-printer id, not the string key that GetGetMetersFor takes.
        /// </summary>
        public List<MeterEvent> GetEventsFor(long polledPrinterId)
        {
            return Channel.GetEventsFor(polledPrinterId);
        }

        public AgentStatus GetAgentStatus()
        {
            return Channel.GetAgentStatus();
        }

        public void TriggerDiscovery()
        {
            Channel.TriggerDiscovery();
        }

        public void TriggerPolling()
        {
            Channel.TriggerPolling();
        }

        public void TriggerReportSending()
        {
            Channel.TriggerReportSending();
        }


        public bool IsConfigured()
        {
            return Channel.IsConfigured();
        }

        public ConfigConnection GetConfigConnection()
        {
            return Channel.GetConfigConnection();
        }

        /// <summary>
        /// Sends a whole ConfigConnection; ConfigWindow builds a fresh one from its form rather
        /// than changing the one it loaded.
        /// </summary>
        public void SetConfigConnection(ConfigConnection conn)
        {
            Channel.SetConfigConnection(conn);
        }

        public int GetDiscoveredDevicesCount()
        {
            return Channel.GetDiscoveredDevicesCount();
        }

        public List<DiscoveredPrinterWithPoll> GetDiscoveredDevicesWithPollData()
        {
            return Channel.GetDiscoveredDevicesWithPollData();
        }
    }
}
