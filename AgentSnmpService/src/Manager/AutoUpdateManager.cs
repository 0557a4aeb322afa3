/*
 * Periodically checks an update feed and, once a newer installer has been downloaded, closes any
 * running control panel processes and starts a silent msiexec install of it. Each constructor
 * builds an unstarted task around a loop. Each pass of the loop sleeps for the interval, creates a
 * fresh AutoUpdater, wires its download, error and config-downloaded events to logging and
 * installation, and calls TryUpdate. The second constructor differs only in sending the check
 * through a proxy, with credentials attached when Basic authentication is chosen. Start must be
 * called once to run the loop, and Stop cancels the shared token, which ends the loop at its next
 * wait.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Agent.Data.Remote;
using Agent.SnmpService.Manager.Polling;
using SharpAutoUpdater;

namespace Agent.SnmpService.Manager
{
    public class AutoUpdateManager
    {
        private readonly ConfigManager _configManager;
        /// <summary>
        /// Task built by either constructor but not started; it runs only after Start, and since a
        /// Task can be started once, a second Start call throws.
        /// </summary>
        private readonly System.Threading.Tasks.Task _waitLoop;
        /// <summary>
        /// Both the task and the wait inside its loop watch the token from this source, so one
        /// Cancel from Stop reaches both.
        /// </summary>
        private CancellationTokenSource _waitLoopCancellation;
        protected readonly log4net.ILog Log;

        public AutoUpdateManager(string updateXmlUrl, int intervalDurationInSeconds, ConfigManager configManager)
        {
            Log = log4net.LogManager.GetLogger(typeof(DiscoveryManager));
            Log.InfoFormat("Initializing AutoUpdateManager with updateXmlUrl {0} and checkInterval of {1} seconds", updateXmlUrl,
                intervalDurationInSeconds);
            _configManager = configManager;
            _waitLoopCancellation = new CancellationTokenSource();
            var token = _waitLoopCancellation.Token;
            _waitLoop = new System.Threading.Tasks.Task(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    // Waits the full interval before every check, the first one included, but
                    // wakes early once the token is cancelled. The product is in milliseconds, so
                    // 60 gives 60000, and 0 makes checks run back to back.
                    token.WaitHandle.WaitOne(intervalDurationInSeconds * 1000);
                    // When the wake-up came from Stop, this ends the task as cancelled instead of
                    // starting one more check.
                    token.ThrowIfCancellationRequested();
                    var autoUpdater = new AutoUpdater(updateXmlUrl);

                    autoUpdater.OnAutoUpdateFileDownloadComplete += path =>
                    {
                        Log.InfoFormat("Autoupdater downloaded new installation to {0}", path);
                        // Keeps the path up to and including its last backslash and appends the
                        // log name, so C:\Temp\setup.msi gives C:\Temp\install3mLog.log. A path
                        // with no backslash gives just the bare file name.
                        var installationLog = path.Remove(path.LastIndexOf('\\') + 1) + "install3mLog.log";
                        Log.InfoFormat("istallation log {0}", installationLog);
                        // Control panel processes are closed before the installer starts; errors
                        // while closing them are only logged and do not block the install.
                        KillControlPanel();
                        Log.Info("Starting update proccess");
                        // /i installs the package, /q runs it without UI and /le writes error
                        // entries to the log file. Process.Start returns once msiexec is launched,
                        // without waiting for the install to end.
                        Process.Start("msiexec", $"/i \"{path}\" /q /le \"{installationLog}\"");
                        Log.Info("Update proccess started");
                    };

                    autoUpdater.OnAutoUpdateError += (stMessage, e) =>
                    {
                        Log.ErrorFormat("Error while running autoupdate. Error details: {0}", stMessage);
                        Log.Error("Error while running autoupdate. Exception: ", e);
                    };

                    autoUpdater.OnConfigFileDownloaded += bNewVersionAvailable =>
                    {
                        Log.Info("Autoupdate config file downloaded");
                        if (bNewVersionAvailable)
                        {
                            Log.InfoFormat("Autoupdate found new {0} version (old version is {1}), update will start shortly", autoUpdater.LatestConfigVersion, autoUpdater.CurrentAppVersion);
                        }
                    };
                    autoUpdater.TryUpdate();
                }
            }, _waitLoopCancellation.Token);
        }

        public AutoUpdateManager(string updateXmlUrl, int intervalDurationInSeconds, ConfigManager configManager, ProxyAuthentication proxyAuth, string updateProxyUrl, string proxyLogin, string proxyPwd)
        {
            Log = log4net.LogManager.GetLogger(typeof(DiscoveryManager));
            // The proxy login is logged as given, while a non-empty password shows as asterisks
            // and an empty one as blank.
            Log.InfoFormat("Initializing AutoUpdateManager with updateXmlUrl {0} and checkInterval of {1} seconds. Using ProxyUrl {2}, ProxyAuth {3} ProxyUID {4}, ProxyPWD{5} ",
                updateXmlUrl, intervalDurationInSeconds, updateProxyUrl, proxyAuth == ProxyAuthentication.Basic? "Yes": "No", proxyLogin, string.IsNullOrEmpty(proxyPwd) ? "" : "*****");
            _configManager = configManager;
            _waitLoopCancellation = new CancellationTokenSource();
            var token = _waitLoopCancellation.Token;
            _waitLoop = new System.Threading.Tasks.Task(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    token.WaitHandle.WaitOne(intervalDurationInSeconds * 1000);
                    token.ThrowIfCancellationRequested();
                    var autoUpdater = new AutoUpdater(updateXmlUrl);
                    // Every check made through this constructor uses the proxy. Credentials are
                    // set only for Basic authentication; any other value sends none.
                    autoUpdater.ProxyEnabled = true;
                    autoUpdater.ProxyURL = updateProxyUrl;
                    if (proxyAuth == ProxyAuthentication.Basic)
                    {
                        autoUpdater.LoginUserName = proxyLogin;
                        autoUpdater.LoginUserPass = proxyPwd;
                    }

                    autoUpdater.OnAutoUpdateFileDownloadComplete += path =>
                    {
                        Log.InfoFormat("Autoupdater downloaded new installation Throut hte Proxy to {0}", path);
                        var installationLog = path.Remove(path.LastIndexOf('\\') + 1) + "install3mLog.log";
                        Log.InfoFormat("istallation log {0}", installationLog);
                        KillControlPanel();
                        Log.Info("Starting update proccess");
                        Process.Start("msiexec", $"/i \"{path}\" /q /le \"{installationLog}\"");
                        Log.Info("Update proccess started");
                    };

                    autoUpdater.OnAutoUpdateError += (stMessage, e) =>
                    {
                        Log.ErrorFormat("Error while running autoupdate. Error details: {0}", stMessage);
                        Log.Error("Error while running autoupdate. Exception: ", e);
                    };

                    autoUpdater.OnConfigFileDownloaded += bNewVersionAvailable =>
                    {
                        Log.Info("Autoupdate config file downloaded using Proxy");
                        if (bNewVersionAvailable)
                        {
                            Log.InfoFormat("Autoupdate found new {0} version (old version is {1}), update will start shortly", autoUpdater.LatestConfigVersion, autoUpdater.CurrentAppVersion);
                        }
                    };
                    autoUpdater.TryUpdate();
                }
            }, _waitLoopCancellation.Token);

        }

        /// <summary>
        /// Kills every process with the control panel's name and waits for each to exit. The try
        /// wraps the whole loop, so an error on one process is logged and any processes after it
        /// are left running.
        /// </summary>
        private void KillControlPanel()
        {
            var processes = Process.GetProcessesByName("fenbeFen.Agent.ControlPanel");
            try
            {
                processes.ToList().ForEach(proc =>
                {
                    Log.Error("Trying to kill fenbeFen.Agent.ControlPanel");
                    proc.Kill();
                    proc.WaitForExit();
                });
            }
            catch (Exception e)
            {
                Log.Error("Trying to kill fenbeFen.Agent.ControlPanel.exe raised error", e);
            }
        }
       
        public void Start()
        {
            _waitLoop.Start();
        }

        /// <summary>
        /// Only signals cancellation and does not wait for a running check or install launch. The
        /// source is not recreated, so a stopped manager cannot be started again.
        /// </summary>
        public void Stop()
        {
            _waitLoopCancellation.Cancel();
        }
    }
}
