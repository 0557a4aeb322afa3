/*
 * Tests the rules behind a printer reading: the counters PollPrinterQuery derives from each other,
 * the three kinds of poll-task reader, and the poll schedule. Constraints exposes the two
 * protected steps, clearing colour fields and then applying constraints, so each case can be
 * traced from the values it sets. The OID reader cases query the printer at StandIns.Colour, and
 * each reader's Update writes into one shared PolledPrinter and returns whether the step
 * succeeded. Scanner exposes PeriodicScanner's next-run calculation for a chosen last run, with
 * settings built by Schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Agent.Data.CollectedData;
using Agent.Data.Helpers;
using Agent.SnmpService.Manager;
using Agent.SnmpService.Manager.Polling;
using Agent.SnmpService.Manager.Tasks;
using Server.Data;
using Server.Data.PollTasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules a reading rests on: PollPrinterQuery's derived counters, the three reader kinds
    /// (run against the colour printer stand-in) and the poll schedule.
    /// </summary>
    public class PollingRulesTests
    {
        /// <summary>
        /// The base gets an empty task list and an empty dictionary, because only the constraint
        /// steps are used here.
        /// </summary>
        private class Constraints : PollPrinterQuery
        {
            public Constraints() : base(new List<PollTaskDefinition>(), new Dictionary<string, string>())
            {
            }

            public PolledPrinter Apply(PolledPrinter printer)
            {
                // Colour fields are cleared before the constraints run, so a mono printer's colour
                // counters never enter any total or life count.
                ClearUnusedColorFields(printer);
                UpdateConstraints(printer);
                return printer;
            }
        }

        private static PolledPrinter Printer(bool? isColor = true, string model = "CP-4000 Color")
        {
            // Each reading wraps a DiscoveredPrinter at the colour printer's address. It is colour
            // by default with a matching model name, which is what the model-matcher cases compare
            // against.
            return new PolledPrinter(null, new DiscoveredPrinter(IPAddress.Parse(StandIns.Colour))) { IsColor = isColor, Model = model };
        }

        [Fact]
        public void TotalsAndPartsAreDerivedFromEachOther()
        {
            // Totals are the sums of their parts: 700+300=1000, 50+20=70, 8+2=10 and 5+1=6.
            var fromParts = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = true, PrintBw = 700, PrintColor = 300, CopyBw = 50, CopyColor = 20, ScanBw = 8, ScanColor = 2, FaxBw = 5, FaxColor = 1 });
            Assert.Equal(new long?[] { 1000, 70, 10, 6 }, new[] { fromParts.PrintTotal, fromParts.CopyTotal, fromParts.ScanTotal, fromParts.FaxTotal });

            // A missing part is the total minus the part that is known: 1000−300=700, 70−50=20,
            // 10−2=8 and 6−1=5.
            var fromTotals = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = true, PrintTotal = 1000, PrintColor = 300, CopyTotal = 70, CopyBw = 50, ScanTotal = 10, ScanColor = 2, FaxTotal = 6, FaxColor = 1 });
            Assert.Equal(new long?[] { 700, 20, 8, 5 }, new[] { fromTotals.PrintBw, fromTotals.CopyColor, fromTotals.ScanBw, fromTotals.FaxBw });

            // A total that was read is kept even when the parts add up to something else: 999
            // stays although 700+300=1000.
            var reported = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = true, PrintBw = 700, PrintColor = 300, PrintTotal = 999 });
            Assert.Equal(999, reported.PrintTotal);

            // Print counts are derived from the combined totals less the copy counts:
            // 1500−300=1200 replaces the PrintBw of 1 that was read, and 900−100=800.
            var fromBwTotal = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = true, PrintBw = 1, PrintBwTotal = 1500, CopyBw = 300, PrintColorTotal = 900, CopyColor = 100 });
            Assert.Equal(new long?[] { 1200, 800 }, new[] { fromBwTotal.PrintBw, fromBwTotal.PrintColor });

            // On a mono printer, the black-and-white counts are the totals themselves.
            var mono = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = false, PrintTotal = 1000, CopyTotal = 40 });
            Assert.Equal(new long?[] { 1000, 40 }, new[] { mono.PrintBw, mono.CopyBw });
        }

        [Fact]
        public void LifecountsAddPrintAndCopy()
        {
            // LifeCountA4 adds print and copy in both colour modes, 700+200+50+30=980. LifeCountA3
            // adds the four A3 counts, 10+5+2+1=18.
            var colour = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = true, PrintBw = 700, CopyBw = 200, PrintColor = 50, CopyColor = 30, A3PrintBw = 10, A3CopyBw = 5, A3PrintColor = 2, A3CopyColor = 1 });
            Assert.Equal(new long?[] { 980, 18 }, new[] { colour.LifeCountA4, colour.LifeCountA3 });

            // A life count that was read wins over the sum of its parts.
            var reportedA3 = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = true, A3PrintBw = 10, A3CopyBw = 5, LifeCountA3 = 99 });
            Assert.Equal(99, reportedA3.LifeCountA3);

            // On a mono printer PrintBw is the life count less the copies, 900−200=700.
            var monoFromLifecount = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = false, LifeCountA4 = 900, CopyBw = 200 });
            Assert.Equal(700, monoFromLifecount.PrintBw);
        }

        [Fact]
        public void TonerLevelsAndTheXeroxLevelRule()
        {
            var printer = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery)
            {
                TonerRemainingPagesBlack = 1234, TonerMaxCapacityBlack = 5000,
                TonerLevelCyan = -3, TonerRemainingPagesCyan = 600, TonerMaxCapacityCyan = 1200,
                TonerLevelMagenta = 80, TonerRemainingPagesMagenta = 100, TonerMaxCapacityMagenta = 1000,
                TonerRemainingPagesYellow = 100, TonerMaxCapacityYellow = 0,
                PrintColorLevel1 = 900, PrintBwImpressions = 400
            });

            // A level is remaining pages over capacity in whole percent, truncated: 1234/5000
            // gives 24. A negative level is recomputed, so 600/1200 gives 50. A level that was
            // read stays at 80 although 100/1000 would give 10. A capacity of 0 leaves yellow null
            // instead of dividing by zero.
            Assert.Equal(new long?[] { 24, 50, 80, null }, new[] { printer.TonerLevelBlack, printer.TonerLevelCyan, printer.TonerLevelMagenta, printer.TonerLevelYellow });
            // PrintColorLevel1 becomes itself less the black-and-white impressions: 900−400=500.
            Assert.Equal(500, printer.PrintColorLevel1);
        }

        [Fact]
        public void AMonoPrinterLosesItsColourFields()
        {
            var mono = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = false, TonerLevelCyan = 50, TonerMaxCapacityMagenta = 10, PrintColor = 5, CopyColor = 3, PrintBw = 100, CopyBw = 10 });
            Assert.Equal(new long?[] { null, null, null, null, 110 }, new[] { mono.TonerLevelCyan, mono.TonerMaxCapacityMagenta, mono.PrintColor, mono.CopyColor, mono.LifeCountA4 });

            // When it is unknown whether the printer is colour, the colour fields are kept.
            var unknown = new Constraints().Apply(new PolledPrinter(null, Printer().Discovery) { IsColor = null, TonerLevelCyan = 50, PrintColor = 5 });
            Assert.Equal(new long?[] { 50, 5 }, new[] { unknown.TonerLevelCyan, unknown.PrintColor });
        }

        private static PollTaskDefinition Task(PollTaskType type, params string[] fields)
        {
            return ServerDataTests.Task(1, type, fields);
        }

        [Fact]
        public void OidReadersTakeNumbersOfEveryTypeAndTextAndRejectTheRest()
        {
            var printer = Printer();
            // Each read builds one MeterFromOidQuery from a task with these fields and updates the
            // shared printer, so the values pile up across calls.
            Func<string, string, bool> read = (meter, oid) => new MeterFromOidQuery(null, Task(PollTaskType.MeterFromOid, "Meter", meter, "Oid", oid, "IncludeInTotals", "true")).Update(printer);

            Assert.True(read("PrintBw", "1.3.6.1.4.1.55501.2.1.1.0"));
            Assert.True(read("CopyBw", "1.3.6.1.4.1.55501.2.1.3.0"));
            Assert.True(read("CopyColor", "1.3.6.1.4.1.55501.2.1.4.0"));
            Assert.True(read("SerialNumber", "1.3.6.1.2.1.43.5.1.1.17.1"));
            Assert.True(read("ScanBw", "1.3.6.1.4.1.55501.2.1.6.0"));
            // PrintBw is checked against a range instead of an exact value.
            Assert.InRange(printer.PrintBw.Value, 98210, 99999);
            // IncludeInTotals on the ScanBw task sets ScanBwIncludedInTotals.
            Assert.Equal(new object[] { 23115L, 41200L, "CP4K-0001234", 3400L, true }, new object[] { printer.CopyBw, printer.CopyColor, printer.SerialNumber, printer.ScanBw, printer.ScanBwIncludedInTotals });

            Assert.False(read("FaxTotal", "1.3.6.1.4.1.55501.2.1.5.0"));
            Assert.False(read("PrintTotal", "1.3.6.1.2.1.1.2.0"));
            Assert.False(read("DuplexTotal", "1.3.6.1.4.1.55501.9.9.0"));
            // Reads that return false write nothing, and the fields stay null.
            Assert.Equal(new long?[] { null, null, null }, new[] { printer.FaxTotal, printer.PrintTotal, printer.DuplexTotal });
            // The meter is checked when the reader is built: AlertGroup throws ArgumentException
            // before any Update.
            Assert.Throws<ArgumentException>(() => new MeterFromOidQuery(null, Task(PollTaskType.MeterFromOid, "Meter", "AlertGroup", "Oid", "1.3.6.1")));
        }

        [Fact]
        public void OidReadersSkipModelsTheirMatcherRejects()
        {
            Func<string, string, Tuple<bool, long?>> read = (model, matcher) =>
            {
                var printer = Printer(model: model);
                var result = new MeterFromOidQuery(null, Task(PollTaskType.MeterFromOid, "Meter", "CopyBw", "Oid", "1.3.6.1.4.1.55501.2.1.3.0", "ModelMatcher", matcher)).Update(printer);
                return Tuple.Create(result, printer.CopyBw);
            };

            // The matcher is applied as a case-insensitive pattern, so the lower-case pattern
            // still matches the model.
            Assert.Equal(Tuple.Create(true, (long?)23115), read("CP-4000 Color", "cp-4\\d00"));
            // A model the matcher rejects is skipped: Update returns true and leaves CopyBw unset.
            Assert.Equal(Tuple.Create(true, (long?)null), read("GW-200", "CP-4\\d00"));
            // The model "N/A" makes the read fail instead of being skipped.
            Assert.Equal(Tuple.Create(false, (long?)null), read("N/A", "CP-4\\d00"));
            // A pattern that does not parse is treated as no matcher, and the read goes ahead.
            Assert.Equal(Tuple.Create(true, (long?)23115), read("CP-4000 Color", "CP-("));
        }

        [Fact]
        public void ForcedValuesFallBackWhenTheyDoNotParse()
        {
            var printer = Printer();
            Func<string, string, bool> force = (meter, value) => new MeterFromForceValue(null, Task(PollTaskType.ForceValue, "Meter", meter, "ForceValue", value)).Update(printer);

            Assert.True(force("IsColor", "yes"));
            Assert.True(force("PrintTotal", "12,5"));
            Assert.True(force("Model", "CP-4000 Color (forced)"));
            Assert.True(force("MacAddress", "00-1a-2b-3c-4d-5e"));
            // Values that do not parse fall back: "yes" gives IsColor false and "12,5" gives
            // PrintTotal 0. A MAC in dash notation is stored and shown as upper-case hex with
            // colons.
            Assert.Equal(new object[] { false, 0L, "CP-4000 Color (forced)", "00:1A:2B:3C:4D:5E" },
                new object[] { printer.IsColor, printer.PrintTotal, printer.Model, printer.Discovery.MacAddress.AsText() });
            // A MAC with too few bytes makes the step fail.
            Assert.False(force("MacAddress", "00-1a-2b"));
            // The task type must match the reader: a MeterFromOid task given to
            // MeterFromForceValue throws.
            Assert.Throws<ArgumentException>(() => new MeterFromForceValue(null, Task(PollTaskType.MeterFromOid, "Meter", "Model", "ForceValue", "x")));
        }

        [Fact]
        public void ModifiedValuesAreDividedAndTruncated()
        {
            var printer = Printer();
            printer.PrintTotal = 123456;
            printer.PageCount = -1500;
            Func<string, string, bool> divide = (meter, by) => new MeterFromModifyValue(null, Task(PollTaskType.ModifyValue, "Meter", meter, "ModifyArgumentValue", by)).Update(printer);

            // Division truncates toward zero: 123456/1000 gives 123, and −1500/1000 gives −1.
            Assert.True(divide("PrintTotal", "1000"));
            Assert.True(divide("PageCount", "1000"));
            // A null field stays null, and the step still succeeds.
            Assert.True(divide("CopyTotal", "10"));
            // A divisor that does not parse leaves the value unchanged and still returns true.
            Assert.True(divide("PrintTotal", "ten"));
            Assert.Equal(new long?[] { 123, -1, null }, new[] { printer.PrintTotal, printer.PageCount, printer.CopyTotal });
            // A divisor of 0 fails the step and leaves PrintTotal at 123.
            Assert.False(divide("PrintTotal", "0"));
            Assert.Equal(123, printer.PrintTotal);
            // Only numeric meters can be modified, so Model throws when the reader is built.
            Assert.Throws<ArgumentException>(() => new MeterFromModifyValue(null, Task(PollTaskType.ModifyValue, "Meter", "Model", "ModifyArgumentValue", "2")));
        }

        private class Scanner : PeriodicScanner
        {
            public PoolingSettings Settings;

            protected override IPeriodicScanConfig Config { get { return Settings; } }

            /// <summary>
            /// NextAfter sets the last run, asks the base to work out the next run and returns the
            /// result.
            /// </summary>
            public DateTime NextAfter(DateTime lastRun)
            {
                LastRunTime = lastRun;
                FindNextRun();
                return NextRunTime;
            }
        }

        /// <summary>
        /// EnabledOnDays is indexed by the DayOfWeek value, starting with Sunday at 0. ActiveFrom
        /// and ActiveTo carry only a time of day, added to DateTime.MinValue. The interval is one
        /// hour.
        /// </summary>
        private static Scanner Schedule(TimeSpan from, TimeSpan to, params DayOfWeek[] disabled)
        {
            return new Scanner
            {
                Settings = new PoolingSettings
                {
                    EnabledOnDays = Enumerable.Range(0, 7).Select(d => !disabled.Contains((DayOfWeek)d)).ToArray(),
                    ActiveFrom = DateTime.MinValue + from,
                    ActiveTo = DateTime.MinValue + to,
                    ScanFrequency = TimeSpan.FromHours(1)
                }
            };
        }

        [Fact]
        public void PollsRunAtTheIntervalWithinTheWindowOnEnabledDays()
        {
            var allDay = Schedule(TimeSpan.Zero, new TimeSpan(23, 59, 59));
            // A scanner that has never run (last run MinValue) inside an all-day window is due
            // now.
            Assert.InRange(allDay.NextAfter(DateTime.MinValue), DateTime.Now.AddSeconds(-5), DateTime.Now);
            // Within the window, the next run is the last run plus the hour: 10:00 gives 11:00.
            Assert.Equal(DateTime.Today.AddHours(11), allDay.NextAfter(DateTime.Today.AddHours(10)));
            Assert.Equal(DateTime.Today + new TimeSpan(23, 59, 59), Schedule(new TimeSpan(23, 59, 59), new TimeSpan(23, 59, 59)).NextAfter(DateTime.MinValue));

            var tomorrow = DateTime.Today.AddDays(1);
            // 17:30 plus an hour falls after the 18:00 close, so the run moves to tomorrow's 06:00
            // opening. If tomorrow is disabled, it moves one day further.
            Assert.Equal(tomorrow.AddHours(6), Schedule(TimeSpan.FromHours(6), TimeSpan.FromHours(18)).NextAfter(DateTime.Today.AddHours(17.5)));
            Assert.Equal(tomorrow.AddDays(1).AddHours(6), Schedule(TimeSpan.FromHours(6), TimeSpan.FromHours(18), tomorrow.DayOfWeek).NextAfter(DateTime.Today.AddHours(17.5)));

            // A first run after today's window has closed, or on a disabled day, waits for the
            // next window's opening.
            Assert.Equal(tomorrow, Schedule(TimeSpan.Zero, TimeSpan.FromSeconds(1)).NextAfter(DateTime.MinValue));
            Assert.Equal(tomorrow, Schedule(TimeSpan.Zero, new TimeSpan(23, 59, 59), DateTime.Today.DayOfWeek).NextAfter(DateTime.MinValue));
        }

        [Fact]
        public void ATaskListEndsBeforeAnyRun()
        {
            // Terminate on a task list that has run nothing returns, so the test finishes instead
            // of hanging.
            new ThreadedTasklist().Terminate();
        }
    }
}
