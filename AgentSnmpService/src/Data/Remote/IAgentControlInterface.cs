using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using Agent.Data.CollectedData;

namespace Agent.Data.Remote
{
    /// <summary>
    /// What the control panel asks the agent service for, over the named pipe
    /// net.pipe://localhost/fenbeFenPrinterAgentComm.
    /// </summary>
    [ServiceContract(Namespace = "PrinterAgent")]
    public interface IAgentControlInterface
    {
        [OperationContract]
        List<DiscoveredPrinter> GetDiscoveredDevices();

        [OperationContract]
        int GetDiscoveredDevicesCount();

        [OperationContract]
        List<DiscoveredPrinterWithPoll> GetDiscoveredDevicesWithPollData();

        /// <summary>
        /// The reading with the highest poll of the first printer stored at the address.
        /// </summary>
        [OperationContract]
        PolledPrinter GetPolledDeviceOld(IPAddress ip);

        /// <summary>
        /// The newest reading of the printer with that address and MAC; null when never polled.
        /// </summary>
        [OperationContract]
        PolledPrinter GetPolledDevice(IPAddress ip, byte[] macData);

        /// <summary>
        /// The readers the config server gives a printer of that key and sysObjectId.
        /// </summary>
        [OperationContract]
        List<MeterInfo> GetGetMetersFor(string printerKey, string sysObjectId);

        /// <summary>
        /// The readings log of one reading.
        /// </summary>
        [OperationContract]
        List<MeterEvent> GetEventsFor(long polledPrinterId);

        [OperationContract]
        AgentStatus GetAgentStatus();

        [OperationContract]
        void TriggerDiscovery();

        [OperationContract]
        void TriggerPolling();

        [OperationContract]
        void TriggerReportSending();

        [OperationContract]
        bool IsConfigured();

        [OperationContract]
        ConfigConnection GetConfigConnection();

        /// <summary>
        /// Writes the connection to the config file and reconnects to that server.
        /// </summary>
        [OperationContract]
        void SetConfigConnection(ConfigConnection connection);
    }
}
