using System;
using System.Collections.Generic;
using System.ServiceModel;
using Server.Data;
using Server.Data.PollTasks;

namespace Shared.Interfaces
{
    /// <summary>
    /// What an agent asks the central config server for, and the server's own report upload.
    /// </summary>
    [ServiceContract(Namespace = "http://quaroren.dk/agent/v1/")]
    public interface IAgentConfigService
    {
        [OperationContract]
        Location GetLocationSettings(Guid location);

        /// <summary>
        /// The poll task definitions that apply to a printer of that key and sysObjectId.
        /// </summary>
        [OperationContract]
        List<PollTaskDefinition> GetReadersFor(string printerKey, string sysObjectId);

        /// <summary>
        /// Vendor names by enterprise number, e.g. "11" for the arc under 1.3.6.1.4.1.
        /// </summary>
        [OperationContract]
        Dictionary<string, string> GetVendors();

        [OperationContract]
        void UploadLocationReport(Guid location, ReportData report);
    }
}
