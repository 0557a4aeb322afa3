/*
 * Tests how the agent service starts, keeps its settings and handles its poll database.
 * AgentProgram.Create sets the static AgentProgram.Service, so each test calls Create before it
 * reads Service. OnStart runs on a separate thread, and the test waits until the status or the log
 * shows start-up has gone far enough. StandIns.Count and StandIns.Logged read a log that builds up
 * over the whole run, so a test takes a count before it acts and compares against that count
 * afterwards. The last two tests use EnvironmentSettings and Database directly on a fresh
 * temporary folder, without a running service.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Agent.Data.Remote;
using Agent.SnmpService;
using Agent.SnmpService.Manager;
using Xunit;

namespace Tests
{
    public class AgentStartTests
    {
        [Fact]
        public void StartConnectsRecordsTheVersionAndStartsWorkersThatStopWithIt()
        {
            var settings = StandIns.FreshDataFolder();
            // An older agent version is stored first, so the assertion on the Versions row can
            // show that start-up replaced it with the running assembly's version.
            new Database(settings).StoreAgentVersion("0.9.0.0");

            AgentProgram.Create(settings);
            var service = AgentProgram.Service;
            // OnStart is handed to StandIns.OnOwnThread so the test thread is not held while
            // start-up connects. WaitFor then returns only once the report status has moved past
            // "Service is starting...".
            StandIns.OnOwnThread(() => service.OnStart(new string[0]));
            StandIns.WaitFor(() => service.GetAgentStatus().PreviousReportStatus != "Service is starting...");

            Assert.True(service.IsConfigured);
            Assert.True(StandIns.Logged("Agent control host initialized"));
            // The connection read back from the service is the one in the fresh data folder's
            // settings, which points at StandIns.Server.ServiceUri.
            Assert.Equal(StandIns.Server.ServiceUri, service.GetConfigConnection().ServerUri);
            var status = service.GetAgentStatus();
            Assert.NotNull(status.NextDiscovery);
            Assert.NotNull(status.NextPoll);
            Assert.Equal("No data collected yet", status.PreviousReportStatus);
            var dbFile = settings.GetFullFilePath("poll.db");
            // After start-up the Versions table holds schema version 2.2.0 and the assembly
            // version of the agent. The last test checks 2.2.0 again as the rebuilt schema
            // version.
            Assert.Equal(new[] { "2.2.0", Assembly.GetAssembly(typeof(AgentProgram)).GetName().Version.ToString() }, StandIns.Query(dbFile, "SELECT dbVersion, agentVersion FROM Versions")[0]);
            // The auto-update run started with the service writes "AutoUpdateFinished" followed by
            // the location id into autoupdate.log.
            Assert.Contains("AutoUpdateFinished " + StandIns.Location, File.ReadAllText(Path.Combine(StandIns.Output, "autoupdate.log")));

            // After OnStop, both the report thread's exit message and the run loop's exit message
            // must be logged, which shows the workers end together with the service.
            service.OnStop();
            Assert.True(StandIns.Logged("Exiting report thread."));
            Assert.True(StandIns.Logged("Broke out of run loop"));
        }

        [Fact]
        public void WithoutAConfigServerTheAgentKeepsRetrying()
        {
            var settings = new EnvironmentSettings(StandIns.TempFolder());
            // No config service answers at this address, so every configuration check fails and
            // the agent stays unconfigured.
            settings.SetConfigConnection(StandIns.Connection(new Uri("http://127.0.0.1:18799/ConfigService")));
            AgentProgram.Create(settings);
            var service = AgentProgram.Service;

            StandIns.OnOwnThread(() => service.OnStart(new string[0]));
            // This debug line appears once a configuration attempt has been made and has found the
            // agent unconfigured.
            StandIns.WaitFor(() => StandIns.Logged("[CONNECTION DEBUG [POST] IsConfigured?False]"));

            Assert.True(StandIns.Logged("Configuration invalid"));
            Assert.False(service.IsConfigured);
            Assert.Null(service.GetAgentStatus().NextPoll);

            // A connection set meanwhile starts the workers once; the retrying thread then
            // finds the agent configured and starts no second set.
            var started = StandIns.Count("Starting discovery thread");
            // Both counts are taken before the connection changes, because the log keeps entries
            // from earlier tests.
            var ok = StandIns.Count("Configuration is ok");
            // Setting a working connection makes the service configured at once, without waiting
            // for the retrying thread.
            service.SetConfigConnection(StandIns.Connection());
            Assert.True(service.IsConfigured);
            // This waits for the retrying thread's own next check, which must report the
            // configuration as ok.
            StandIns.WaitFor(() => StandIns.Count("Configuration is ok") > ok, 70);
            // The pause leaves time for a second set of workers to appear if one were going to
            // start, before the discovery-thread starts are counted.
            Thread.Sleep(1000);
            Assert.Equal(started + 1, StandIns.Count("Starting discovery thread"));
            service.OnStop();
        }

        [Fact]
        public void ConfigConnectionIsWrittenAndReadBack()
        {
            var folder = StandIns.TempFolder();
            // Every proxy field is set to a value other than its default, so the read-back checks
            // each field really came from the file.
            var written = new ConfigConnection
            {
                LocationGuid = StandIns.Location,
                ServerUri = new Uri("https://config.example/ConfigService"),
                ProxyType = ProxyType.Manual,
                ProxyUri = new Uri("http://proxy.example:3128"),
                ProxyAuth = ProxyAuthentication.Basic,
                Username = "agent",
                Password = "secret"
            };
            new EnvironmentSettings(folder).SetConfigConnection(written);

            // A new EnvironmentSettings on the same folder reads the values from disk, not from
            // the instance that wrote them.
            var read = new EnvironmentSettings(folder);
            read.ReadConfiguration();
            Assert.Equal(written.LocationGuid, read.ConfigConnection.LocationGuid);
            Assert.Equal(written.ServerUri, read.ConfigConnection.ServerUri);
            Assert.Equal(ProxyType.Manual, read.ConfigConnection.ProxyType);
            Assert.Equal(written.ProxyUri, read.ConfigConnection.ProxyUri);
            Assert.Equal(ProxyAuthentication.Basic, read.ConfigConnection.ProxyAuth);
            Assert.Equal("agent", read.ConfigConnection.Username);
            Assert.Equal("secret", read.ConfigConnection.Password);

            // A folder that was never written still gives a ConfigConnection object, with a null
            // ServerUri and ProxyType.None.
            var missing = new EnvironmentSettings(StandIns.TempFolder());
            missing.ReadConfiguration();
            Assert.Null(missing.ConfigConnection.ServerUri);
            Assert.Equal(ProxyType.None, missing.ConfigConnection.ProxyType);

            written.LocationGuid = null;
            new EnvironmentSettings(folder).SetConfigConnection(written);
            // Re-reading into the existing instance replaces the GUID it loaded earlier with null,
            // while the proxy address is read back unchanged.
            read.ReadConfiguration();
            Assert.Null(read.ConfigConnection.LocationGuid);
            Assert.Equal(written.ProxyUri, read.ConfigConnection.ProxyUri);
        }

        [Fact]
        public void DatabaseIsRebuiltOnlyWhenItsVersionDiffers()
        {
            var settings = new EnvironmentSettings(StandIns.TempFolder());
            var dbFile = settings.GetFullFilePath("poll.db");
            var database = new Database(settings);
            database.StoreAgentVersion("0.9.0.0");
            // The Discovery row marks whether the next Database constructor keeps the existing
            // file or rebuilds it.
            StandIns.Query(dbFile, "INSERT INTO Discovery (startDate) VALUES ('2026-01-01')");

            // A second Database on a file with the same dbVersion leaves the data alone, so the
            // row count stays 1.
            new Database(settings);
            Assert.Equal("1", StandIns.Query(dbFile, "SELECT count(*) FROM Discovery")[0][0]);

            StandIns.Query(dbFile, "UPDATE Versions SET dbVersion = '2.1.0'");
            new Database(settings);
            Assert.Equal("0", StandIns.Query(dbFile, "SELECT count(*) FROM Discovery")[0][0]);
            Assert.Equal(new[] { "2.2.0", "0.9.0.0" }, StandIns.Query(dbFile, "SELECT dbVersion, agentVersion FROM Versions")[0]);
        }
    }
}
