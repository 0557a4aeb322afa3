/*
 * Runs discovery, polling and reporting checks against the one agent that AgentFixture starts for
 * the "Agent" collection, so every test here sees the same printers, polls and output folder, and
 * xUnit does not run them in parallel with each other. Some tests only read what the fixture's
 * start produced. Others change the agent's state: they force polls, force a report, or move a
 * printer to another address. Every change is undone before the test ends. Read<T> turns the
 * newest matching output file back into the object the agent wrote, so the report the agent sent
 * can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Xml;
using _valrevel.SnmpReportDto;
using Agent.Data.CollectedData;
using Agent.Data.Helpers;
using Agent.Data.Remote;
using Agent.SnmpService;
using Agent.SnmpService.Manager.Discoverer;
using PrinterModel = Server.Data.PrinterModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Discovery, polling and reporting, run by the agent against the stand-ins.
    /// </summary>
    [Collection("Agent")]
    public class AgentJobTests
    {
        [Fact]
        public void DiscoveryStoresBothPrinters()
        {
            // The asserts below rely on this order: the colour printer comes first, then the mono
            // one.
            var printers = AgentProgram.PrinterManager.GetVisibleDiscoveries();

            Assert.Equal(new[] { StandIns.Colour, StandIns.Mono }, printers.Select(p => p.IpAddress.ToString()));
            Assert.Equal(new[] { "00:16:3E:1A:2B:01", "00:16:3E:4C:5D:02" }, printers.Select(p => p.MacAddress.AsText()));
            Assert.Equal(new[] { "1.3.6.1.4.1.55501.1.40", "1.3.6.1.4.1.55502.2.200" }, printers.Select(p => p.SysObjectId));
            Assert.Equal("(1.3.6.1.4.1.55501.1.40.1, Chroma Print CP-4000 Color)", printers[0].PrinterKey);
            Assert.Equal("Graphite Works GW-200 Laser Printer", printers[1].Description);

            var silent = new DiscoveredPrinter(IPAddress.Parse("127.0.0.9")) { SysObjectId = "1.3.6.1.4.1.55501.1.40" };
            new DiscoverPrinterQuery().ReloadSysObjectId(silent);
            Assert.Equal("1.3.6.1.4.1.55501.1.40", silent.SysObjectId);
        }

        [Fact]
        public void PollingReadsThePrintersAndTheirReaders()
        {
            var colour = AgentFixture.Reading(StandIns.Colour);
            Assert.Equal(new object[] { "Chroma Print", "CP-4000 Color;Floor 2", "CP-4000 Color", "CP4K-0001234", "Electrophotographic laser", true },
                new object[] { colour.Manufacturer, colour.Name, colour.Model, colour.SerialNumber, colour.TechnologyText, colour.IsColor });
            // There are five supplies, and the last has no colorant. Only the four coloured ones
            // give the toner levels checked next.
            Assert.Equal(new[] { "black", "cyan", "magenta", "yellow", null }, colour.Supplies.Select(s => s.ColorantValue));
            Assert.Equal(new long?[] { 40, 25, 7, 55 }, new[] { colour.TonerLevelBlack, colour.TonerLevelCyan, colour.TonerLevelMagenta, colour.TonerLevelYellow });
            Assert.Equal(new[] { "Tray 1", "Bypass tray" }, colour.InputTrays.Select(t => t.Description));
            Assert.Equal("Center tray", colour.OutputTrays.Single().Description);
            Assert.Equal(new[] { "Front cover", "Rear door" }, colour.Covers.Select(c => c.Description));
            Assert.Equal("Magenta toner low", colour.Alerts.Single().Description);
            Assert.Equal(new long?[] { 152340, 2210, 2, 3, 8640000 }, new[] { colour.PageCount, colour.PowerOnCount, colour.DeviceStatus, colour.PrinterStatus, colour.SysUptime });
            // The readers (Counter32, text and Integer32 values; a model-matched one; a forced and a
            // divided value) and the counters derived from them.
            Assert.InRange(colour.PrintBw.Value, 98210, 99999);
            // This is checked as a sum, not a fixed number, so it holds for any PrintBw the range
            // above allows.
            Assert.Equal(colour.PrintBw + colour.PrintColor, colour.PrintTotal);
            Assert.Equal(new long?[] { 23115, 4120, 27235, 3400, 0 }, new[] { colour.CopyBw, colour.CopyColor, colour.CopyTotal, colour.ScanBw, colour.DuplexTotal });
            Assert.True(colour.ScanBwIncludedInTotals);
            Assert.Equal(colour.PrintTotal + colour.CopyTotal, colour.LifeCountA4);
            Assert.Contains(AgentProgram.Service.GetLogFor(colour.Id.Value), e => e.Name == "Copy colour in pages" && e.Status == MeterStatus.Success);

            var mono = AgentFixture.Reading(StandIns.Mono);
            // For the mono printer, PrintTotal equals PrintBw, and LifeCountA4 is 45210 + 8120 =
            // 53330, print plus copy. A non-colour printer has no cyan level, so that value is
            // null.
            Assert.Equal(new object[] { "Graphite Works", "GW-200", false, 45210L, 45210L, 8120L, 53330L, 35L, null },
                new object[] { mono.Manufacturer, mono.Model, mono.IsColor, mono.PrintTotal, mono.PrintBw, mono.CopyBw, mono.LifeCountA4, mono.TonerLevelBlack, mono.TonerLevelCyan });
        }

        [Fact]
        public void APrinterThatDoesNotAnswerGetsItsLastReadingAgainWithAnError()
        {
            var printers = AgentProgram.PrinterManager;
            var mono = AgentFixture.Printer(StandIns.Mono);
            var last = AgentFixture.Reading(StandIns.Mono);
            // The printer is moved to a dead address, and it is saved so the next poll uses it.
            // The finally block restores the address, because later tests in the shared fixture
            // read this printer.
            mono.IpAddress = IPAddress.Parse("127.0.0.9");
            printers.Save(mono);
            try
            {
                // This poll gets 150 seconds instead of the default 60, because it includes a
                // printer that never answers.
                var again = printers.GetPolling(AgentFixture.PollNow(150), mono);

                Assert.NotEqual(last.Id, again.Id);
                // A new reading was stored for this poll, yet its values equal the previous
                // reading's. The failure shows up only as an error event on the new reading.
                Assert.Equal(new object[] { last.SerialNumber, last.PrintTotal, last.CopyBw, last.Supplies.Count }, new object[] { again.SerialNumber, again.PrintTotal, again.CopyBw, again.Supplies.Count });
                Assert.Contains(printers.GetEventsFor(again.Id.Value), e => e.Name == "Polling error" && e.Status == MeterStatus.Error);
            }
            finally
            {
                mono.IpAddress = IPAddress.Parse(StandIns.Mono);
                printers.Save(mono);
            }
        }

        [Fact]
        public void ReportCarriesTheCountersSinceTheLastReportedPoll()
        {
            var printers = AgentProgram.PrinterManager;
            var colour = AgentFixture.Printer(StandIns.Colour);
            // The report's start counters come from the printer's reading in the last poll that
            // was reported.
            var start = printers.GetPolling(printers.GetLastReportedPoll(), colour);
            var to = AgentFixture.PollNow();
            var end = printers.GetPolling(to, colour);
            var sent = Directory.GetFiles(StandIns.Output, "report-*").Length;

            AgentProgram.Service.ForceReportingNow();
            // The test waits for two things: the agent marks this poll as reported, and a new
            // report file appears. Only then can Read be sure to pick up this report and not an
            // older one.
            StandIns.WaitFor(() => printers.GetLastReportedPoll().Id == to.Id && Directory.GetFiles(StandIns.Output, "report-*").Length > sent);

            var report = Read<Report>("report-*").Printers.Single(p => p.IPAddress == StandIns.Colour);
            // The report's total must be end minus start, the difference between the two readings
            // taken above.
            Assert.Equal(new[] { start.PrintTotal, end.PrintTotal, end.PrintTotal - start.PrintTotal }, new[] { report.DevicePages.TotalStart, report.DevicePages.TotalEnd, report.DevicePages.Total });
            Assert.True(report.DevicePages.Total > 0);
            Assert.Equal(DeviceStatusType.Idle, report.DevicePages.PrinterStatus);
            Assert.Contains(report.Supplies, s => s.Type == ConsumableType.Toner && s.ColorantValue == ColorantType.Cyan && s.Units == UnitsType.Impressions);
            Assert.Equal("Magenta toner low", report.Alerts.Single().Description);
            Assert.Equal(end.CopyTotal, report.Meters.CopyTotal);
            Assert.Contains(Read<PrinterModel[]>("models-*"), m => m.VendorID == 55501 && m.ModelName == "CP-4000 Color");
            var status = AgentProgram.Service.GetAgentStatus();
            Assert.Equal("Report sent succesfully", status.PreviousReportStatus);
            // Forcing a report also schedules the next one, which must be more than an hour away.
            Assert.True(status.NextReport > DateTime.Now.AddHours(1));
        }

        private static T Read<T>(string pattern)
        {
            // Files written at the same moment are ordered by name length, then by name. That way
            // "report-10" sorts after "report-9", where a plain name order would put it first.
            var newest = new DirectoryInfo(StandIns.Output).GetFiles(pattern).OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name.Length).ThenBy(f => f.Name).Last();
            using (var reader = XmlReader.Create(newest.FullName))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }
    }
}
