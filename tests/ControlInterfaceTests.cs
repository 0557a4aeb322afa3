/*
 * Checks the answers AgentControlService gives about an agent that is already running and shared
 * by every test in the "Agent" collection. The tests rely on that agent having already discovered
 * two printers, polled them and sent a report. They look up expected values through AgentFixture
 * and StandIns. TriggersRunDiscoveryPollingAndReportsNow and
 * ConnectionIsWrittenAndAWrongOneLeavesTheAgentUnconfigured change the agent's state, and both
 * wait until the work they set off has finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Agent.Data.Remote;
using Agent.SnmpService;
using Agent.SnmpService.Manager;
using Agent.SnmpService.Remote;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the control panel asks for, through AgentControlService in process (Mono has no
    /// named-pipe client), with the running agent behind it.
    /// </summary>
    [Collection("Agent")]
    public class ControlInterfaceTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so each test gets its own
        /// AgentControlService.
        /// </summary>
        private readonly AgentControlService _control = new AgentControlService();

        [Fact]
        public void StatusShowsTheRunsAndTheLastReport()
        {
            var status = _control.GetAgentStatus();

            // The shared agent has already completed a run, so it is no longer the first run, and
            // each previous time lies in the past with each next time still ahead.
            Assert.False(status.isFirstRun);
            Assert.True(status.PreviousReportSuccess);
            Assert.True(status.PreviousDiscovery < DateTime.Now && status.NextDiscovery > DateTime.Now);
            Assert.True(status.PreviousPoll < DateTime.Now && status.NextPoll > DateTime.Now);
            Assert.True(status.PreviousReport < DateTime.Now && status.NextReport > DateTime.Now);
        }

        [Fact]
        public void DiscoveredDevicesComeWithTheirLatestReading()
        {
            Assert.Equal(2, _control.GetDiscoveredDevicesCount());
            // Devices come back in a fixed order, colour first and then mono, and both the
            // equality checks and withPoll[1] rely on that order.
            Assert.Equal(new[] { StandIns.Colour, StandIns.Mono }, _control.GetDiscoveredDevices().Select(p => p.IpAddress.ToString()));

            var withPoll = _control.GetDiscoveredDevicesWithPollData();
            Assert.Equal(new[] { StandIns.Colour, StandIns.Mono }, withPoll.Select(p => p.Printer.IpAddress.ToString()));
            Assert.Equal(new[] { "Chroma Print", "Graphite Works" }, withPoll.Select(p => p.LastPoll.Manufacturer));
            Assert.Equal(AgentFixture.Reading(StandIns.Mono).Id, withPoll[1].LastPoll.Id);
            Assert.Equal(8120, withPoll[1].LastPoll.CopyBw);
        }

        [Fact]
        public void PolledDeviceIsFoundByAddressAndMac()
        {
            var colour = AgentFixture.Printer(StandIns.Colour);

            // The lookup needs both the IP address and the MAC. The same IP with an all-zero
            // six-byte MAC returns null.
            var byMac = _control.GetPolledDevice(colour.IpAddress, colour.MacAddressData);
            Assert.Equal(new object[] { "CP4K-0001234", 5, 2, 1, 2, "Magenta toner low" },
                new object[] { byMac.SerialNumber, byMac.Supplies.Count, byMac.InputTrays.Count, byMac.OutputTrays.Count, byMac.Covers.Count, byMac.Alerts.Single().Description });
            Assert.Equal("Some left", byMac.InputTrays[1].CurrentCapacityText);
            // GetPolledDeviceOld matches on the IP address alone and returns null for an address
            // no printer has.
            Assert.Equal("CP4K-0001234", _control.GetPolledDeviceOld(colour.IpAddress).SerialNumber);

            Assert.Null(_control.GetPolledDeviceOld(IPAddress.Parse("127.0.0.9")));
            Assert.Null(_control.GetPolledDevice(colour.IpAddress, new byte[6]));
        }

        [Fact]
        public void MetersAreTheConfigServersReadersForThePrinter()
        {
            var colour = AgentFixture.Printer(StandIns.Colour);

            // The meters are the poll tasks the config server holds for this printer key and
            // SysObjectId. Their descriptions come from each task's GetDescription, so tasks of
            // other types show "N/A".
            var meters = _control.GetGetMetersFor(colour.PrinterKey, colour.SysObjectId);

            Assert.Equal(7, meters.Count);
            Assert.Contains(meters, m => m.Name == "Print colour" && m.Description == "Reads oid to field PrintColor" && m.OidPrefix == "1.3.6.1.4.1.55501");
            Assert.Contains(meters, m => m.Name == "No duplex unit" && m.Description == "N/A");
        }

        [Fact]
        public void ReadingsLogListsWhatThePollDid()
        {
            // Events belong to one stored reading, chosen here by the mono printer's reading id.
            // They include the manufacturer step, meter reads with their OID and status, and
            // constraint steps.
            var events = _control.GetEventsFor(AgentFixture.Reading(StandIns.Mono).Id.Value);

            Assert.Contains(events, e => e.Name == "Manufacturer" && e.Details == "Manufacturer is: Graphite Works");
            Assert.Contains(events, e => e.Type == "Meter" && e.Oid == "1.3.6.1.4.1.55502.3.2.0" && e.Status == MeterStatus.Success);
            Assert.Contains(events, e => e.Type == "Constraint" && e.Name == "Lifecount A4");
        }

        [Fact]
        public void TriggersRunDiscoveryPollingAndReportsNow()
        {
            var before = _control.GetAgentStatus();

            _control.TriggerDiscovery();
            // While discovery runs, the status text carries a progress marker containing "% - ".
            StandIns.WaitFor(() => _control.GetAgentStatus().IsDiscovering);
            Assert.Contains("% - ", _control.GetAgentStatus().DiscoveryStatus);
            StandIns.WaitFor(() => !_control.GetAgentStatus().IsDiscovering && _control.GetAgentStatus().PreviousDiscovery > before.PreviousDiscovery);

            var lastPoll = AgentProgram.PrinterManager.GetLastPoll().Id;
            _control.TriggerPolling();
            // The polling trigger is confirmed by a newer last-poll id, not by timing.
            StandIns.WaitFor(() => AgentProgram.PrinterManager.GetLastPoll().Id > lastPoll);
            Assert.True(_control.GetAgentStatus().PreviousPoll > before.PreviousPoll);

            _control.TriggerReportSending();
            StandIns.WaitFor(() => _control.GetAgentStatus().PreviousReport > before.PreviousReport);
            // Once the report has gone out, the last reported poll id is past the id taken before
            // polling, so the report included the poll just triggered.
            StandIns.WaitFor(() => AgentProgram.PrinterManager.GetLastReportedPoll().Id > lastPoll);
        }

        [Fact]
        public void ConnectionIsWrittenAndAWrongOneLeavesTheAgentUnconfigured()
        {
            Assert.True(_control.IsConfigured());
            var good = _control.GetConfigConnection();
            Assert.Equal(StandIns.Server.ServiceUri, good.ServerUri);

            // A connection that cannot be reached clears IsConfigured at once and is also written
            // to the default settings file, as the new EnvironmentSettings reads back.
            _control.SetConfigConnection(StandIns.Connection(new Uri("http://127.0.0.1:18799/ConfigService")));
            Assert.False(_control.IsConfigured());
            var written = new EnvironmentSettings();
            written.ReadConfiguration();
            Assert.Equal(new Uri("http://127.0.0.1:18799/ConfigService"), written.ConfigConnection.ServerUri);

            var lastPoll = AgentProgram.PrinterManager.GetLastPoll().Id;
            // Restoring the working connection sets off a poll. Waiting for it to finish and for
            // IsPolling to drop leaves the shared agent idle for the next test.
            _control.SetConfigConnection(good);
            Assert.True(_control.IsConfigured());
            StandIns.WaitFor(() => AgentProgram.PrinterManager.GetLastPoll().Id > lastPoll && !_control.GetAgentStatus().IsPolling);
        }
    }
}
