/*
 * Hosts AgentControlService on a local named pipe so that local tools can control the agent. The
 * host is opened in the constructor, with a metadata exchange endpoint next to the service
 * endpoint. The finalizer closes it if it is still open.
 */
namespace Agent.SnmpService.Remote
{
    using System;
    using System.ServiceModel;
    using log4net;
    using Agent.Data.Remote;
    using System.ServiceModel.Description;
    
    public class AgentControlHost
    {
        private readonly ServiceHost _commHost;
        private readonly ILog _log = LogManager.GetLogger(typeof(AgentControlHost));

        public AgentControlHost()
        {
            try
            {
                _log.Info("Initializing agent control host");
                var commAddress = new Uri("net.pipe://localhost/fenbeFenPrinterAgentComm");
                _commHost = new ServiceHost(typeof(AgentControlService), commAddress);
                // The pipe binding has security turned off. Buffers and messages are limited to
                // 512 KiB, with a 1 MiB buffer pool.
                var serviceEndpoint = _commHost.AddServiceEndpoint(typeof(IAgentControlInterface), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                {
                    MaxBufferPoolSize = 1048576L,
                    MaxBufferSize = 524288,
                    MaxReceivedMessageSize = 524288L
                }, "net.pipe://localhost/fenbeFenPrinterAgentComm");
                var serviceMetadataBehavior =_commHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
                // The error behavior is added only together with a newly created metadata
                // behavior.
                if (serviceMetadataBehavior == null)
                {   
                    serviceMetadataBehavior = new ServiceMetadataBehavior();
                    _commHost.Description.Behaviors.Add(serviceMetadataBehavior);
                    _commHost.Description.Behaviors.Add(new ErrorServiceBehavior());
                }
                _commHost.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexNamedPipeBinding(), "net.pipe://localhost/fenbeFenPrinterAgentComm/mex");
                _commHost.Open();
                _log.Info("Agent control host initialized");
            }
            catch (Exception e)
            {
                _log.Fatal("Error opening control service", e);
                throw;
            }
        }

        /// <summary>
        /// Closes the host only if it is in the Opened state when the object is finalized.
        /// </summary>
        ~AgentControlHost()
        {
            if(_commHost.State == CommunicationState.Opened) _commHost.Close();
        }       
    }

    
}
