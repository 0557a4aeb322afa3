/*
 * Hosts AgentControlService in-process. The constructor sets up a ServiceHost with a named-pipe
 * endpoint for the control contract and a metadata exchange endpoint, then opens it. The finalizer
 * closes the host if it is still open.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Agent.Data.Remote;
using Agent.SnmpService.Remote;

namespace Agent.ControlPanel.Remote
{
    class AgentController
    {
        private readonly ServiceHost _host;

        public AgentController()
        {
            var serviceAddress = new Uri("http://localhost:8000/fenbeFenPrinterAgent");

            _host = new ServiceHost(typeof(AgentControlService), serviceAddress);
            _host.AddServiceEndpoint(typeof(IAgentControlInterface), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), "net.pipe://localhost/fenbeFenPrinterAgentComm");
            ServiceMetadataBehavior behaviour = _host.Description.Behaviors.Find<ServiceMetadataBehavior>();

            // The mex endpoint needs a ServiceMetadataBehavior on the host, so one is added when
            // the description has none; without it, Open would fail.
            if(behaviour == null)
            {
                behaviour = new ServiceMetadataBehavior();
                _host.Description.Behaviors.Add(behaviour);
            }

            _host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexNamedPipeBinding(), "net.pipe://localhost/fenbeFenPrinterAgentComm/mex");

            _host.Open();
        }

        ~AgentController()
        {
            if (_host.State == CommunicationState.Opened)
            {
                _host.Close();
            }

        }
    }
}
