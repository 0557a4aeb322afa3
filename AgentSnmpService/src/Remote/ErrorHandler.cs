/*
 * Logs every unhandled WCF service exception through log4net and leaves building the fault to WCF.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using log4net;

namespace Agent.SnmpService.Remote
{
    public class ErrorHandler : IErrorHandler
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ErrorHandler).Name);

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        { 
        }

        public bool HandleError(Exception error)
        {
            _log.Error("WCF service error", error);
            // Returning false tells WCF the error is not handled, so its default error handling
            // still applies.
            return false;
        }
    }
}
