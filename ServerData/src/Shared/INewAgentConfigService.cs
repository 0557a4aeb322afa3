using System;
using System.Collections.Generic;
using System.ServiceModel;
using Server.Data;

namespace Shared.Interfaces
{
    /// <summary>
    /// The config service with the report DTO, the printer models and the auto-update calls.
    /// </summary>
    [ServiceContract(Namespace = "http://quaroren.dk/agent/v1/")]
    public interface INewAgentConfigService : IAgentConfigService
    {
        [OperationContract]
        void UploadLocationDtoReport(Guid location, _valrevel.SnmpReportDto.Report report);

        [OperationContract]
        void UploadLocationPrinterModels(IList<PrinterModel> discoveredPrinterModels);

        [OperationContract]
        void AutoUpdateStarted(Guid location);

        [OperationContract]
        void AutoUpdateFinished(Guid location);
    }
}
