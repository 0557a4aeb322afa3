/*
 * Adapts AgentSnmpService to the Windows service host: ServiceBase invokes OnStart and OnStop,
 * which forward their calls and arguments to the wrapped service unchanged.
 */
using System.ServiceProcess;

namespace Agent.SnmpService
{
    public class ServiceWrapper : ServiceBase
    {
        readonly AgentSnmpService _service;  
        public ServiceWrapper(AgentSnmpService service)
        {
            _service = service;
            CanHandleSessionChangeEvent = true;
            ServiceName = "fenbeFenPrinterAgentService";
        }
        protected override void OnStop()
        {
            _service.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            _service.OnStart(args);
        }
    }
}
