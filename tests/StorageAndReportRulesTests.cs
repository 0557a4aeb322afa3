/*
 * Builds a PrinterManager over a new temporary data folder for each test, saves discovered
 * printers and completed poll runs, then checks which polls and printers remain. It also reaches
 * ReportManager's private device-page builder by reflection and checks the consumable code table.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using _valrevel.SnmpReportDto;
using Agent.Data.CollectedData;
using Agent.SnmpService.Manager;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What PrinterManager keeps and hides in poll.db, and how a report's device pages and codes
    /// are made.
    /// </summary>
    public class StorageAndReportRulesTests
    {
        private static PrinterManager Printers()
        {
            // StandIns.TempFolder makes a uniquely named folder on every call, so each test starts
            // with its own database file.
            return new PrinterManager(new Database(new EnvironmentSettings(StandIns.TempFolder())));
        }

        private static DiscoveredPrinter Discovered(PrinterManager printers, string address, DateTime discovered)
        {
            var printer = new DiscoveredPrinter(IPAddress.Parse(address))
            {
                MacAddressData = new byte[] { 0, 0x16, 0x3e, 0, 0, 1 },
                SysObjectId = "1.3.6.1.4.1.55501.1.40",
                Description = "printer",
                PrinterKey = "key",
                DiscoveryTime = discovered
            };
            printers.Save(printer);
            return printer;
        }

        [Fact]
        public void VacuumKeepsTheLastAndTheLastReportedPolls()
        {
            var printers = Printers();
            var colour = Discovered(printers, StandIns.Colour, DateTime.Now);
            var mono = Discovered(printers, StandIns.Mono, DateTime.Now);
            // Each call is one completed run that saves both printers with PrintTotal equal to the
            // argument, so poll(4) holds 4 for each printer.
            Func<int, Poll> poll = total =>
            {
                var run = printers.StartPoll();
                foreach (var printer in new[] { colour, mono })
                    printers.Save(run, new PolledPrinter(run, printer) { Name = "n", Manufacturer = "m", MeterTime = DateTime.Now.AddMinutes(total), PrintTotal = total });
                run.Complete();
                return run;
            };

            var reported = poll(1);
            printers.SetReported(reported);
            // Runs 2 and 3 are neither the reported run nor the last one; only run 2's removal is
            // checked.
            var dropped = poll(2);
            poll(3);
            var last = poll(4);

            // Run 1's rows still give 1 for both printers and run 4's mono row gives 4, so the
            // reported run and the last run both survive the later runs.
            Assert.Equal(new long?[] { 1, 1, 4 }, new[] { printers.GetPolling(reported, colour).PrintTotal, printers.GetPolling(reported, mono).PrintTotal, printers.GetPolling(last, mono).PrintTotal });
            Assert.Equal(reported.Id, printers.GetLastReportedPoll().Id);
            Assert.Null(printers.GetPollById(dropped.Id.Value));
        }

        [Fact]
        public void PrintersOutsideTheRangesOrNotSeenForFiveDaysAreHidden()
        {
            var printers = Printers();
            var inside = Discovered(printers, StandIns.Colour, DateTime.Now);
            var outside = Discovered(printers, "127.0.0.9", DateTime.Now);
            var old = Discovered(printers, StandIns.Mono, DateTime.Now.AddDays(-6));

            printers.StartDiscovery(new DiscoveryIpPool(new[] { new IpPool(new byte[] { 127, 0, 0, 1 }, new byte[] { 127, 0, 0, 5 }) }));
            Assert.Equal(new[] { StandIns.Colour, StandIns.Mono }, printers.GetVisibleDiscoveries().Select(p => p.IpAddress.ToString()));

            // The mono printer was discovered six days ago, past the five-day limit, so only it is
            // hidden here.
            printers.HideOldDiscoveries();
            Assert.Equal(new[] { StandIns.Colour }, printers.GetVisibleDiscoveries().Select(p => p.IpAddress.ToString()));
        }

        private static DevicePages Pages(PolledPrinter from, PolledPrinter to)
        {
            // GenerateDevicePages is a non-public instance method reached by reflection; Invoke
            // wraps anything it throws in a TargetInvocationException.
            var method = typeof(ReportManager).GetMethod("GenerateDevicePages", BindingFlags.NonPublic | BindingFlags.Instance);
            return (DevicePages)method.Invoke(new ReportManager(null, null), new object[] { from, to });
        }

        [Fact]
        public void DevicePagesTakeStartFromTheReportedPollAndEndAndStatusFromTheNewOne()
        {
            var from = new PolledPrinter(1, 1) { PrintTotal = 1200, PrintBw = 1000, PrintColor = 200, PrinterStatus = 4 };
            var to = new PolledPrinter(2, 1) { PrintTotal = 1350, PrintBw = 1100, PrintColor = 250, DeviceStatus = 5, PrinterStatus = 3 };

            var both = Pages(from, to);
            // Starts come from the reported poll and ends from the new one. Each count is end
            // minus start: 1350 − 1200 = 150 total, 1100 − 1000 = 100 black and white, 250 − 200 =
            // 50 colour.
            Assert.Equal(new long?[] { 1200, 1000, 200, 1350, 1100, 250, 150, 100, 50 },
                new[] { both.TotalStart, both.BWStart, both.ColorStart, both.TotalEnd, both.BWEnd, both.ColorEnd, both.Total, both.BW, both.Color });
            // Both statuses come from the new poll: 5 maps to Warmup and 3 to Idle, and the old
            // poll's PrinterStatus of 4 is ignored.
            Assert.Equal(new DeviceStatusType?[] { DeviceStatusType.Warmup, DeviceStatusType.Idle }, new[] { both.DeviceStatus, both.PrinterStatus });

            var noStart = Pages(null, to);
            Assert.Equal(new long?[] { null, 1350, null }, new[] { noStart.TotalStart, noStart.TotalEnd, noStart.Total });
            var noEnd = Pages(from, null);
            // Without a new poll, the starts remain while the ends, counts and status are null;
            // 1200L is needed so it matches the boxed long.
            Assert.Equal(new object[] { 1200L, null, null, null }, new object[] { noEnd.TotalStart, noEnd.TotalEnd, noEnd.Total, noEnd.PrinterStatus });
        }

        [Fact]
        public void SupplyCodesMapToTheMembersWithTheirValue()
        {
            var report = new ReportManager(null, null);
            // Every code from 1 to 34 must convert back to the same number, and 35, one past the
            // table, gives null.
            foreach (var code in Enumerable.Range(1, 34))
                Assert.Equal(code, (int)report.GetConsumableType(code).Value);
            Assert.Null(report.GetConsumableType(35));
        }
    }
}
