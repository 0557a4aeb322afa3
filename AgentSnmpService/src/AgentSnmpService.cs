/*
 * Runs the printer agent as a long-lived service. OnStart opens the local control host, builds the
 * config and report managers, and starts a background thread that retries the config server until
 * it answers; it then starts the discovery thread, the polling thread, the reporting thread and
 * the auto-updater. The manager fields stay null until StartWorkers runs, so GetAgentStatus checks
 * each one before reading it. The report thread records its schedule and outcome in fields that
 * GetAgentStatus returns. SetConfigConnection and OnStop stop the workers before the connection
 * changes or the service ends.
 */
namespace Agent.SnmpService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using log4net;
    using Agent.Data;
    using Agent.Data.Helpers;
    using Agent.Data.Remote;
    using _valrevel.SnmpReportDto;
    using Agent.SnmpService.Manager;
    using Agent.SnmpService.Remote;
    using Server.Data;
    using Server.Data.PollTasks;
    
    public class AgentSnmpService
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(AgentSnmpService));

        /// <summary>
        /// Set by the config thread and by SetConfigConnection from the result of
        /// ConnectToConfigServer. OnStop and SetConfigConnection stop the workers only while it is
        /// true.
        /// </summary>
        public bool IsConfigured {get;set;}

        private readonly EnvironmentSettings _settings;

        private ConfigManager _configManager;

        private ReportManager _reportManager;
        private AgentControlHost _controlHost;
        private PrinterManager _printerManager;
        private readonly Database _database;
        private PollingScanner _pollingManager;
        private DiscoveryManager _discoveryManager;
        
        private AutoUpdateManager _autoUpdateManager;

        private Thread _discoveryThread;
        private Thread _pollingThread;
        private Thread _reportThread;
        private Thread _configThread;
        /// <summary>
        /// Report schedule and last outcome, written by the report thread and read by
        /// GetAgentStatus. The next run starts at construction time, so the first loop pass after
        /// polling is configured finds it overdue and reports at once.
        /// </summary>
        private DateTime? _reportLastRun;
        private DateTime _reportNextRun = DateTime.Now;
        private bool _reportLastRunSuccess = false;
        private string _reportLastRunStatus = "Service is starting...";
        private bool _reportStopping;
        /// <summary>
        /// True from construction until a report is sent successfully. While it is set, the two
        /// IfFirstRun methods trigger work at once instead of waiting for the schedule.
        /// </summary>
        private bool _isFirstRun;

        public AgentSnmpService(EnvironmentSettings settings, PrinterManager printerManager, Database database)
        {
            _isFirstRun = true;
            _settings = settings;
            _printerManager = printerManager;
            _database = database;
        }
      
        /// <summary>
        /// Builds a snapshot from whichever managers exist. Progress is the scanned count over the
        /// total count as a double. For example, 25 of 200 addresses gives "12.50% - " followed by
        /// the current IP. With a zero count the double division yields NaN or infinity rather than
        /// throwing.
        /// </summary>
        public AgentStatus GetAgentStatus()
        {
            var discovering = _discoveryManager != null && _discoveryManager.IsDiscovering();
            var retval = new AgentStatus
            {
                IsDiscovering = discovering,
                PreviousDiscovery = _discoveryManager == null ? (DateTime?)null : _discoveryManager.MostRecentRun,
                NextDiscovery = _discoveryManager == null ? (DateTime?)null : _discoveryManager.NextRun,
                DiscoveryStatus = discovering ? String.Format("{0:0.00}% - {1}", (double)_discoveryManager.IpScanned / _discoveryManager.IpCount * 100, _discoveryManager.CurrentIp) : null,
                IsPolling = _pollingManager != null && _pollingManager.Working,
                PreviousPoll = _pollingManager == null ? (DateTime?)null : _pollingManager.LastRunTime,
                NextPoll = _pollingManager == null ? (DateTime?)null : _pollingManager.NextRunTime,
                PollStatus = (_pollingManager != null && _pollingManager.Working) ? String.Format("{0:0.00}% - {1}", (double)_pollingManager.IpScanned / _pollingManager.IpCount * 100, _pollingManager.CurrentIp) : null,
                PreviousReport = _reportLastRun,
                PreviousReportSuccess = _reportLastRunSuccess,
                PreviousReportStatus = _reportLastRunStatus,
                NextReport = _reportNextRun,
                isFirstRun = _isFirstRun
            };
            return retval;
        }

        public void resetFirstRunFlag()
        {
            _isFirstRun = false;
        }

        /// <summary>
        /// Both first-run helpers do nothing once resetFirstRunFlag has run, so only the time
        /// before the first successful report triggers them.
        /// </summary>
        public void forcePollingIfFirstRun() {
            if (_isFirstRun)
            {
                ForcePollingNow(); // if it just a auto update reset
            }
        }
        public void forceReportIfFirstRun()
        {
            if (_isFirstRun)
            {
                ForceReportingNow(); // if it just a auto update resetm dont go to 6am to send reports
            }

        }
        /// <summary>
        /// Needs _configManager already connected, because the managers and the update URI are
        /// built from it and from the saved connection. Starts the workers in a fixed order:
        /// discovery thread, polling thread, report thread, then the auto-updater.
        /// </summary>
        protected void StartWorkers() {
            _printerManager.LogPollStatus();

            _discoveryManager = new DiscoveryManager(_printerManager, _configManager);

            var server = _settings.ConfigConnection.ServerUri;
            var proxy = _settings.ConfigConnection.ProxyType;
            var proxyUri = _settings.ConfigConnection.ProxyUri;
            var proxyUsername = _settings.ConfigConnection.Username;
            var proxyPassword = _settings.ConfigConnection.Password;
            var proxyAuthentication = _settings.ConfigConnection.ProxyAuth;
            var uri = server.Scheme + "://" + server.Authority + "/" + CommonFrontItUtils.AppConfig.GetAppSetting<string>("UpdateVersionXmlName");
            var autoUpdateCheckIntervalDuration = CommonFrontItUtils.AppConfig.GetAppSetting<int>("AutoUpdateCheckIntervalDurationInSeconds");

            if (proxy == ProxyType.Manual) {
                _log.Info("AutoUpdater  using PROXY");
                string proxyString = proxyUri.IsAbsoluteUri ? proxyUri.Scheme + "://" + proxyUri.Host + ":" + proxyUri.Port : proxyUri.OriginalString;
                _autoUpdateManager = new AutoUpdateManager(
                    uri, 
                    autoUpdateCheckIntervalDuration, 
                    _configManager,
                    proxyAuthentication,
                    proxyString,
                    proxyUsername,
                    proxyPassword 
                    ); 
            }
            else { 
                _log.Info("AutoUpdater  NOT using PROXY");
                _autoUpdateManager = new AutoUpdateManager(uri, autoUpdateCheckIntervalDuration, _configManager);
            }

            _log.Info("Starting discovery thread");
            _discoveryThread = new Thread(_discoveryManager.Start);
            _discoveryThread.Start();
            _log.Info("Started discovery thread");
            
            _pollingManager = new PollingScanner(_printerManager, _configManager);
            // Subscribed before the thread starts so that a scan finishing right away still
            // reaches PollingCompleted.
            _pollingManager.OnScanFinished += PollingCompleted;
            _log.Info("Starting polling thread");
            _pollingThread = new Thread(_pollingManager.Start);
            _pollingThread.Start();

            _log.Info("Starting reporting thread");
            // StopWorkers leaves this flag true. It must be cleared here, or a restart from
            // SetConfigConnection would start a report thread that exits at once.
            _reportStopping = false;
            _reportThread = new Thread(ReportThreadRunner);
            _reportThread.Start();
            _log.Info("Started reporting thread");

            _log.Info("Starting auto update manager");
            _autoUpdateManager.Start();
            _log.Info("Started auto update manager");
        }

        /// <summary>
        /// Signals every worker that exists, then blocks. It checks every 100 ms until none of the
        /// three threads is still waitable. The report thread notices _reportStopping within about
        /// a second, because each loop pass ends with a one-second sleep.
        /// </summary>
        protected void StopWorkers()
        {
            // Workers that were never started have nothing to stop.
            if (_pollingManager != null) _pollingManager.Stop();
            if (_discoveryManager != null) _discoveryManager.Stop();
            if (_autoUpdateManager != null) _autoUpdateManager.Stop();
            _reportStopping = true;

            _log.Info("Waiting for manager Threads");
            while ((_discoveryThread != null && _discoveryThread.StillWaitable()) ||
                    (_pollingThread != null && _pollingThread.StillWaitable()) ||
                    (_reportThread != null && _reportThread.StillWaitable()))
            {
                Thread.Sleep(100);
                _log.Info("Waiting...");
            }
            _reportThread = null;
            _log.Info("Finished shutting down.");
        }

        /// <summary>
        /// Runs on the background config thread. It retries ConnectToConfigServer once a minute
        /// until it succeeds, syncs the stored agent version, and then starts the workers.
        /// </summary>
        protected void ObtainConfigAndStartWorkers(object o) {
            while (!IsConfigured) {
                _log.Info("Configuration invalid");
                
                _log.Info("Waiting... to retry regain Connection to Config Server");
                _log.InfoFormat("[CONNECTION DEBUG [PRE] IsConfigured?{0}]", IsConfigured);
                IsConfigured = _configManager.ConnectToConfigServer(_settings);
                _log.InfoFormat("[CONNECTION DEBUG [POST] IsConfigured?{0}]", IsConfigured);
                if (IsConfigured) {
                    break;
                }
                Thread.Sleep(60 * 1000); // 60 sec  wait 
            }
            if ( IsConfigured)
            {   
                _log.Info("Configuration is ok");
                try
                {
                    var currentAsmVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    // new Version throws if the stored string is null or badly formed. The catch
                    // below logs this, and startup still goes on to start the workers.
                    var dbAsmVersion = new Version(_database.GetAgentVersion());
                    _log.InfoFormat("Current dll version is {0}, version in db is {1}", currentAsmVersion, dbAsmVersion);
                    // A version that differs from the stored one is reported to the server as a
                    // finished update. The current version is then stored, so a later start with
                    // the same assembly skips both steps.
                    if (currentAsmVersion != dbAsmVersion)
                    {
                        _configManager.AutoUpdateFinished();
                        _database.StoreAgentVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    }   
                }
                catch (Exception e){
                    _log.Error("Exception occured trying to get agent version from db", e);
                }
                    
                // SetConfigConnection may have connected and started them while this thread slept.
                if (_pollingManager == null) StartWorkers(); 
            }
            else {
                _log.Info("Configuration invalid");
            }
            _log.Info("Started");
        }

        /// <summary>
        /// Returns without waiting for the config server. The control host is opened here, so its
        /// failure propagates out of OnStart.
        /// </summary>
        public void OnStart(string[] args)
        {
            _log.Info("Starting");
            _log.InfoFormat("Version {0}", Assembly.GetExecutingAssembly().GetName().Version);

            _controlHost = new AgentControlHost();

            _configManager = new ConfigManager();
            _reportManager = new ReportManager(_configManager, _printerManager);

            // A background thread does not keep the process alive if the service stops while this
            // thread is still retrying.
            _configThread = new Thread(ObtainConfigAndStartWorkers) { IsBackground = true };
            _configThread.Start();
        }

        public void OnStop()
        {
            _log.Info("Stopping");
            // Workers are only running once configuration has succeeded, so an unconfigured stop
            // has nothing to wait for.
            if (IsConfigured) {
                StopWorkers();
            }
            _log.Info("Stopped");
        }

        public ConfigConnection GetConfigConnection()
        {
            return _settings.ConfigConnection;
        }

        /// <summary>
        /// Stops the running workers first, then saves the new connection to disk. It reconnects
        /// and restarts the workers only if the new connection is accepted; otherwise the agent
        /// stays stopped and IsConfigured stays false.
        /// </summary>
        public void SetConfigConnection(ConfigConnection connection)
        {
            if (IsConfigured) {
                StopWorkers();
            }

            _settings.SetConfigConnection(connection);
            IsConfigured = _configManager.ConnectToConfigServer(_settings);
            if (IsConfigured) {
                StartWorkers();
            }

        }

        public void ForceDiscoveryNow()
        {
            var discovering = _discoveryManager != null && _discoveryManager.IsDiscovering();
            var polling = _pollingManager != null && _pollingManager.Working;

            // With polling false the first clause is true. With polling true both clauses are
            // false. So discovery restarts exactly when no poll is running, whatever discovery is
            // doing.
            if (!polling || !(polling || discovering))
            {
                // The restart goes ahead only when FlushConfigCache returns true.
                if (_configManager.FlushConfigCache())
                {
                    _discoveryManager.ForceRestart();
                }
            }
        }

        public void ForcePollingNow()
        {
            var discovering = _discoveryManager != null && _discoveryManager.IsDiscovering();
            var polling = _pollingManager != null && _pollingManager.Working;

            // By the same reasoning as in ForceDiscoveryNow, polling starts exactly when no
            // discovery is running.
            if (!discovering || !(polling || discovering))
            {
                if (_configManager.FlushConfigCache())
                {
                    _pollingManager.ForceManualStart();
                }
            }
        }

        /// <summary>
        /// Moving the next run to now makes the report loop, which checks once a second, send on
        /// its next pass. This happens only if the config cache flush succeeds.
        /// </summary>
        public void ForceReportingNow()
        {
            if (_configManager.FlushConfigCache())
            {
                _reportNextRun = DateTime.Now;
                _log.InfoFormat("Next report date reset to {0}", _reportNextRun);
            }
        }

        /// <summary>
        /// Loops until _reportStopping is set, sleeping one second per pass. A pass reports only
        /// when polling is configured and the scheduled time has passed. Its outcome goes into the
        /// status fields that GetAgentStatus returns.
        /// </summary>
        protected void ReportThreadRunner(object o)
        {

            while (!_reportStopping)
            {
                try
                {
                    var doReport = false;
                    if (_pollingManager.IsConfigured())
                    {                       
                        if (_reportNextRun < DateTime.Now){
                            // The last run is recorded as the scheduled time, not the moment of
                            // sending. The next time is computed from now using the location's
                            // reporting settings.
                            _reportLastRun = _reportNextRun;
                            _reportNextRun = DateTime.Now.NextReport(_configManager.Location.Reporting);
                            _log.InfoFormat("Report next sending set from {0} to {1}", _reportLastRun, _reportNextRun);
                            doReport = true;
                        }   
                    }

                    if (!doReport) {
                        // The continue still runs the finally block, so idle passes also sleep one
                        // second.
                        continue;
                    }
                    
                    // Collect the poll
                    _log.Info("Report sending start"); 
                    try
                    {
                        _printerManager.LogPollStatus();
                        var printerList = _printerManager.GetLastPoll();
                        // A report is built only from a poll that exists and has meter data.
                        // Otherwise the status says no data was collected, and the schedule has
                        // already moved on.
                        if (printerList != null && _reportManager.HasAnyMetersCollected(printerList))
                        {
                            var report = _reportManager.GenerateDtoReportUntil(printerList);
                            // A null LocationGuid makes .Value throw. That lands in the catch
                            // below, and the exception message becomes the status.
                            _configManager.SendDtoReport(_settings.ConfigConnection.LocationGuid.Value, report);
                            _configManager.SendPrinterModels(_printerManager.GetDiscoveredPrinterModels());
                            // The poll is marked reported only after both uploads succeed, so a
                            // failed send leaves it unreported.
                            _printerManager.SetReported(printerList);

                            _reportLastRunSuccess = true;
                            _reportLastRunStatus = String.Format("Report sent succesfully");
                        }
                        else
                        {
                            _reportLastRunSuccess = false;
                            _reportLastRunStatus = "No data collected yet";
                            _log.ErrorFormat("No data collected for poll {0}", printerList == null ? "" : printerList.Id.ToString());
                        }
                    }                    
                    catch (Exception e)  {
                        _reportLastRunSuccess = false;
                        _reportLastRunStatus = e.Message;
                        _log.Error("Report sending error", e);

                    }
                    _log.Info("Report sending end");
                    // the first report is confirmed as success, turn off the first run flag (after the report sending menttionted above )
                    if (_reportLastRunSuccess) AgentProgram.Service.resetFirstRunFlag();   
                }
                catch (Exception ex) {
                    _log.Error("Report thread top level error", ex);
                }
                finally 
                {
                    _log.Debug("Report sleep");
                    Thread.Sleep(1000);
                }
            }

            _log.Info("Exiting report thread.");
        }

        /// <summary>
        /// Handler for the scanner's OnScanFinished event, so it runs on the thread that raises it.
        /// It only builds a debug report from the latest poll. Errors are logged, not passed back
        /// to the scanner.
        /// </summary>
        public void PollingCompleted() {
            try
            {
                _log.Info("Completed polling... generating XML");
                _printerManager.LogPollStatus();
                var printerList = _printerManager.GetLastPoll();

                _reportManager.GenerateDebugReport(printerList);    
            }
            catch (Exception e)
            {
                _log.Error("Error processing completed poll", e);
            }
        }

        /// <summary>
        /// Maps each reader definition from the config manager to a MeterInfo, with the title as
        /// its name and the reader's generated description.
        /// </summary>
        public List<MeterInfo> GetMetersFor(string printerKey, string sysObjectId)
        {
            return _configManager.GetReadersFor(printerKey, sysObjectId).Select(r => new MeterInfo
            {
                OidPrefix = r.OidPrefix,
                Name = r.Title,
                Description = r.GetDescription()
            }).ToList();
        }

        public List<MeterEvent> GetLogFor(long polledPrinterId)
        {
            return _printerManager.GetEventsFor(polledPrinterId);
        }
    }
}
