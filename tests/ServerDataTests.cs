/*
 * Tests the server-side data rules the agent depends on: how poll tasks sort, how their config
 * fields are read, what description each task gives, when discovery runs next, and how Location
 * and Report values read. Task builds a PollTaskDefinition from alternating name and value
 * strings, and PollingRulesTests uses it as well. OidTask adds the vendor, parent and matcher that
 * decide a task's place in the sort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server.Data;
using Server.Data.PollTasks;
using Server.Data.PollTasks.Config;
using Xunit;

namespace Tests
{
    public class ServerDataTests
    {
        /// <summary>
        /// The fields are read in pairs, name then value, so an odd-length array would index past
        /// its end on the last name.
        /// </summary>
        internal static PollTaskDefinition Task(long id, PollTaskType type, params string[] fields)
        {
            var task = new PollTaskDefinition(id) { Type = type, Title = "task " + id };
            for (var i = 0; i < fields.Length; i += 2)
                task.ConfigFields.Add(new ConfigField { Name = fields[i], Value = fields[i + 1] });
            return task;
        }

        private static PollTaskDefinition OidTask(long id, PrinterMeter meter, int? vendor = null, int? parent = null, string matcher = null)
        {
            var task = Task(id, PollTaskType.MeterFromOid, "Meter", meter.ToString(), "Oid", "1.3.6.1.2.1.43.10.2.1.4.1.1");
            if (matcher != null)
                task.ConfigFields.Add(new ConfigField { Name = "ModelMatcher", Value = matcher });
            task.VendorId = vendor;
            task.ParentId = parent;
            return task;
        }

        [Fact]
        public void TasksSortByTierThenMatcherThenMeterThenId()
        {
            var definition = OidTask(1, PrinterMeter.PrintTotal, vendor: 11, parent: 3);
            var model = OidTask(2, PrinterMeter.PrintTotal, vendor: 11);
            var defaultWithMatcher = OidTask(3, PrinterMeter.PrintTotal, matcher: "Color");
            var defaultLaterMeter = OidTask(4, PrinterMeter.PrintBw);
            var defaultHigherId = OidTask(6, PrinterMeter.PrintTotal);
            var defaultLowerId = OidTask(5, PrinterMeter.PrintTotal);
            var modelWithMatcher = OidTask(7, PrinterMeter.Model, vendor: 11, matcher: "Color");

            var tasks = new List<PollTaskDefinition> { definition, modelWithMatcher, model, defaultWithMatcher, defaultLaterMeter, defaultHigherId, defaultLowerId };
            tasks.Sort();

            // Tier comes first: tasks with no vendor, then vendor-only, then vendor with a parent.
            // Within a tier, no matcher sorts before a matcher, then meter, then Id. So 5 and 6
            // (plain PrintTotal) come first, then 4 (PrintBw), then 3 (matcher), then 2 and 7,
            // with 1 last.
            Assert.Equal(new long[] { 5, 6, 4, 3, 2, 7, 1 }, tasks.Select(t => t.Id));
        }

        [Fact]
        public void TasksOfOtherTypesSortByTypeThenId()
        {
            var force = Task(9, PollTaskType.ForceValue, "Meter", "Model", "ForceValue", "X");
            var oid = OidTask(4, PrinterMeter.Model, vendor: 11, parent: 2);

            Assert.True(force.CompareTo(oid) > 0);
            Assert.True(oid.CompareTo(force) < 0);

            // A lower Id of another type does not break the tiers: the order stays transitive.
            var definition = OidTask(1, PrinterMeter.PrintTotal, vendor: 11, parent: 3);
            var lowerForce = Task(2, PollTaskType.ForceValue, "Meter", "Model", "ForceValue", "X");
            var defaultTier = OidTask(3, PrinterMeter.PrintTotal);
            // A ForceValue task sorts after every OID task whatever the Ids, so Id 2 still follows
            // the default-tier task 3 and the definition 1.
            Assert.True(lowerForce.CompareTo(defaultTier) > 0);
            var tasks = new List<PollTaskDefinition> { lowerForce, definition, defaultTier };
            tasks.Sort();
            Assert.Equal(new long[] { 3, 1, 2 }, tasks.Select(t => t.Id));
        }

        [Fact]
        public void ConfigsReadTheirTaskFieldsByName()
        {
            // The meter can be given as a number: "4" reads as PrintBw. A ModelMatcher that is
            // absent reads as null.
            var oid = Task(1, PollTaskType.MeterFromOid, "Meter", "4", "Oid", "1.3.6.1.4.1.11.1", "IncludeInTotals", "true").GetConfig<MeterFromOidConfig>();
            Assert.Equal(PrinterMeter.PrintBw, oid.Meter);
            Assert.Equal("1.3.6.1.4.1.11.1", oid.Oid);
            Assert.Null(oid.ModelMatcher);
            Assert.True(oid.IncludeInTotals);
            // An absent IncludeInTotals reads as false.
            Assert.False(Task(1, PollTaskType.MeterFromOid, "Meter", "PrintBw").GetConfig<MeterFromOidConfig>().IncludeInTotals);

            var force = Task(2, PollTaskType.ForceValue, "Meter", "IsColor", "ForceValue", "true").GetConfig<ForceValueConfig>();
            Assert.Equal(PrinterMeter.IsColor, force.Meter);
            Assert.Equal("true", force.ForceValue);

            var modify = Task(3, PollTaskType.ModifyValue, "Meter", "PageCount", "ModifyArgumentValue", "10").GetConfig<ModifyValueConfig>();
            Assert.Equal(PrinterMeter.PageCount, modify.Meter);
            Assert.Equal("10", modify.ModifyArgumentValue);
        }

        [Fact]
        public void OnlyOidTasksHaveADescription()
        {
            // An OID task's description is "Reads oid to field " followed by the meter's name.
            // Other task types give "N/A".
            Assert.Equal("Reads oid to field LifeCountA4", OidTask(1, PrinterMeter.LifeCountA4).GetDescription());
            Assert.Equal("N/A", Task(2, PollTaskType.ForceValue, "Meter", "Model", "ForceValue", "X").GetDescription());
        }

        private static DiscoverySettings Schedule(params DayOfWeek[] disabled)
        {
            // Only the time of day in ActiveFrom and ActiveTo counts, since the results fall on
            // other dates. This gives a 06:00 to 18:00 window with hourly runs.
            return new DiscoverySettings
            {
                EnabledOnDays = Enumerable.Range(0, 7).Select(d => !disabled.Contains((DayOfWeek)d)).ToArray(),
                ActiveFrom = new DateTime(2000, 1, 1, 6, 0, 0),
                ActiveTo = new DateTime(2000, 1, 1, 18, 0, 0),
                ScanFrequency = TimeSpan.FromHours(1)
            };
        }

        [Fact]
        public void NextRunKeepsToTheWindowAndTheEnabledDays()
        {
            var monday = new DateTime(2026, 1, 5);
            // Cases: 10:00 gives 11:00; 03:00 waits for the 06:00 opening; 17:30 moves to the next
            // day's 06:00; and with Tuesday disabled it moves on to Wednesday.
            Assert.Equal(monday.AddHours(11), Schedule().NextRunAfter(monday.AddHours(10)));
            Assert.Equal(monday.AddHours(6), Schedule().NextRunAfter(monday.AddHours(3)));
            Assert.Equal(monday.AddDays(1).AddHours(6), Schedule().NextRunAfter(monday.AddHours(17.5)));
            Assert.Equal(monday.AddDays(2).AddHours(6), Schedule(DayOfWeek.Tuesday).NextRunAfter(monday.AddHours(17.5)));
        }

        [Fact]
        public void FirstRunIsNowWithinTheWindow()
        {
            var always = Schedule();
            always.ActiveFrom = DateTime.MinValue;
            always.ActiveTo = DateTime.MinValue.AddDays(1).AddTicks(-1);

            // For a window covering the whole day, a last run of MinValue or null both mean the
            // first run is due now.
            Assert.InRange(always.NextRunAfter(DateTime.MinValue), DateTime.Now.AddSeconds(-5), DateTime.Now);
            Assert.InRange(always.NextRunAfter(null), DateTime.Now.AddSeconds(-5), DateTime.Now);
        }

        [Theory]
        [InlineData(null, null, true)]
        [InlineData(false, null, false)]
        [InlineData(true, false, false)]
        [InlineData(null, false, false)]
        [InlineData(true, true, true)]
        public void LastUpdateFailsWhenEitherCheckFailed(bool? db, bool? fs, bool expected)
        {
            // Only a false result counts as a failure. A null check does not fail the update.
            Assert.Equal(expected, new Location { LastReportDbResult = db, LastReportFsResult = fs }.LastUpdateSucccesfull);
        }

        [Fact]
        public void TimeFromLastReportReadsInTheLargestUnits()
        {
            Assert.Equal("N/A", new Location().ReadableTimeFromLastReport);
            // Elapsed time is shown in its two largest units and smaller parts are dropped: 27 h
            // 20 min reads as days and hours, and 307.2 s as minutes and seconds. Without a report
            // date it reads "N/A".
            Assert.Equal("1 days 3 hours ago", new Location { LastReportDate = DateTime.Now.AddMinutes(-(27 * 60 + 20)) }.ReadableTimeFromLastReport);
            Assert.Equal("5 minutes 7 seconds ago", new Location { LastReportDate = DateTime.Now.AddSeconds(-307.2) }.ReadableTimeFromLastReport);
        }

        [Fact]
        public void ReportFileNameHoldsDateLocationAndId()
        {
            var location = new Location { Identifier = Guid.Parse("5b1f0c8e-2d7a-4c55-9a43-0e6f1d2b7c11") };
            var report = new Report { Id = 7, Created = new DateTime(2020, 1, 2, 13, 5, 0), Location = location };

            // The name is "report-", then the creation time as yyyy-MM-dd HH-mm, then "--", the
            // location identifier, "--", the report Id and ".xml".
            Assert.Equal("report-2020-01-02 13-05--5b1f0c8e-2d7a-4c55-9a43-0e6f1d2b7c11--7.xml", report.DefaultName);
        }
    }
}
