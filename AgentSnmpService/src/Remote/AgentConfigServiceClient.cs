/*
 * A WCF client proxy for the agent configuration service. Each method forwards its arguments
 * unchanged to the channel opened by ClientBase and returns the result. It adds no error handling,
 * so communication faults reach the caller. It implements both service interfaces through the
 * single channel type INewAgentConfigService.
 */
namespace Agent.SnmpService.Remote
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Makes the debugger step over these pass-through members.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class AgentConfigServiceClient : System.ServiceModel.ClientBase<Shared.Interfaces.INewAgentConfigService>, Shared.Interfaces.INewAgentConfigService, Shared.Interfaces.IAgentConfigService
    {

        /// <summary>
        /// The constructors map one-to-one onto ClientBase overloads. They choose the endpoint
        /// either from application configuration by name, optionally with an overriding address, or
        /// from an explicit binding and address.
        /// </summary>
        public AgentConfigServiceClient()
        {
        }

        public AgentConfigServiceClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public AgentConfigServiceClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public AgentConfigServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public AgentConfigServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Fetches a location's settings by its GUID. The remaining methods follow the same pattern
        /// for readers, vendors, report uploads, printer models and auto-update notices.
        /// </summary>
        public Server.Data.Location GetLocationSettings(System.Guid location)
        {
            return base.Channel.GetLocationSettings(location);
        }

        public System.Collections.Generic.List<Server.Data.PollTasks.PollTaskDefinition> GetReadersFor(string printerKey, string sysObjectId)
        {
            return base.Channel.GetReadersFor(printerKey, sysObjectId);
        }

        public System.Collections.Generic.Dictionary<string, string> GetVendors()
        {
            return base.Channel.GetVendors();
        }

        public void UploadLocationReport(System.Guid location, Server.Data.ReportData report)
        {
            base.Channel.UploadLocationReport(location, report);
        }

        public void UploadLocationDtoReport(System.Guid location, _valrevel.SnmpReportDto.Report report)
        {
            base.Channel.UploadLocationDtoReport(location, report);
        }

        public void UploadLocationPrinterModels(System.Collections.Generic.IList<Server.Data.PrinterModel> discoveredPrinterModels)
        {
            base.Channel.UploadLocationPrinterModels(discoveredPrinterModels);
        }

        public void AutoUpdateStarted(System.Guid location)
        {
            base.Channel.AutoUpdateStarted(location);
        }

        public void AutoUpdateFinished(System.Guid location)
        {
            base.Channel.AutoUpdateFinished(location);
        }
    }
}
