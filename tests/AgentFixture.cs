using System;
using System.Net;
using Agent.Data.CollectedData;
using Agent.SnmpService;
using Xunit;

namespace Tests
{
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    /// <summary>
    /// The agent as AgentProgram joins it, started against the stand-ins and run until both
    /// printers have a reading and a report went out; stopped when the collection's tests are
    /// done.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public AgentFixture()
        {
            AgentProgram.Create(StandIns.FreshDataFolder());
            StandIns.OnOwnThread(() => AgentProgram.Service.OnStart(new string[0]));
            // Discovery that finds the start's first poll running waits five minutes: once that
            // poll is done, an unstarted discovery is forced, as the control panel would.
            StandIns.WaitFor(() => AgentProgram.Service.GetAgentStatus().NextPoll > DateTime.Now, 60);
            if (AgentProgram.Service.GetAgentStatus().PreviousDiscovery == DateTime.MinValue)
            {
                AgentProgram.Service.ForceDiscoveryNow();
            }

            StandIns.WaitFor(() => Reading(StandIns.Colour) != null && Reading(StandIns.Mono) != null && AgentProgram.Service.GetAgentStatus().PreviousReportSuccess, 90);
        }

        public static DiscoveredPrinter Printer(string address)
        {
            return AgentProgram.PrinterManager.GetByIp(IPAddress.Parse(address));
        }

        /// <summary>
        /// The newest reading of the printer found at the address, or null.
        /// </summary>
        public static PolledPrinter Reading(string address)
        {
            var printer = Printer(address);
            return printer == null ? null : AgentProgram.PrinterManager.GetLastPolled(printer.IpAddress, printer.MacAddressData);
        }

        /// <summary>
        /// Polls now and waits for that poll to end.
        /// </summary>
        public static Poll PollNow(int seconds = 60)
        {
            var before = AgentProgram.PrinterManager.GetLastPoll().Id;
            // A poll is stored as ended before the poller schedules its next run, which would
            // overwrite a force made in between: force only once it sleeps until that run.
            StandIns.WaitFor(() => AgentProgram.Service.GetAgentStatus().NextPoll > DateTime.Now, seconds);
            AgentProgram.Service.ForcePollingNow();
            StandIns.WaitFor(() => AgentProgram.PrinterManager.GetLastPoll().Id > before, seconds);
            return AgentProgram.PrinterManager.GetLastPoll();
        }

        public void Dispose()
        {
            AgentProgram.Service.OnStop();
        }
    }
}
