/*
 * A discovery record that saves itself through the given manager when created, with its start
 * time, and again when completed, with its end time added.
 */
#region

using Agent.Data.CollectedData;

using log4net;

#endregion

namespace Agent.SnmpService.Manager
{
    public class LoggingDiscovery : Discovery
    {
        public LoggingDiscovery(IDiscoveryManager discoveryManager)
        {
            _log.Info("Starting discovery");

            this.DiscoveryManager = discoveryManager;
            this.StartDate = System.DateTime.Now;
            this.DiscoveryManager.Save(this);
        }

        private IDiscoveryManager DiscoveryManager { get; set; }

        private readonly ILog _log = LogManager.GetLogger(typeof(LoggingDiscovery));

        public override void Complete()
        {
            this.EndDate = System.DateTime.Now;
            this.DiscoveryManager.Save(this);
            _log.Info("Ended discovery");
        }
    }
}
