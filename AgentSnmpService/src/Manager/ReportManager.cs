/*
 * Builds a Report DTO that summarises every visible printer between two polls. GenerateReport
 * walks PrinterMgr's visible discoveries and fetches each printer's polled state at the start and
 * end polls. From these it fills identity, page-count deltas, alerts, supplies and meters,
 * preferring the end poll and falling back to discovery data when the end poll is missing. Numeric
 * status, consumable and unit codes are turned into nullable DTO enums, and any unmatched code
 * gives null. GenerateDtoReportUntil takes its start poll from PrinterMgr's last reported poll,
 * and GenerateDebugReport seeds that poll when none exists yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Data.Helpers;
using log4net;
using System.Reflection;
using System.Net.NetworkInformation;

using Agent.Data.CollectedData;
using _valrevel.SnmpReportDto;

namespace Agent.SnmpService.Manager
{
    public class ReportManager
    {
        protected readonly ILog Log = LogManager.GetLogger(typeof(ReportManager));

        /// <summary>
        /// Read on every report for the location's identifier, name and reporting interval name.
        /// </summary>
        protected ConfigManager Config;
        /// <summary>
        /// Source of visible discoveries, per-poll printer state and the last reported poll.
        /// </summary>
        protected PrinterManager PrinterMgr;

        public ReportManager(ConfigManager config, PrinterManager printerMgr)
        {
            Config = config;
            PrinterMgr = printerMgr;
        }

        /// <summary>
        /// Takes the first Ethernet interface in enumeration order, without checking whether it is
        /// up, and returns its physical address as text. Returns an empty string when there is no
        /// Ethernet interface.
        /// </summary>
        protected string GetMacAddress()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .Select(i => i.GetPhysicalAddress())
                .FirstOrDefault();
            return address == null ? "" : address.AsText();
        }

        /// <summary>
        /// Used for both DeviceStatus and PrinterStatus. Codes 1 to 5 map to an enum value; a null
        /// input or any other code, such as 0 or 6, yields null, so the DTO field stays empty.
        /// </summary>
        private DeviceStatusType? GetDeviceStatusType(long? val)
        {
            if (val.HasValue)
            {
                switch (val.Value)
                {
                    case 1: return DeviceStatusType.Other;
                    case 2: return DeviceStatusType.Unknown;
                    case 3: return DeviceStatusType.Idle;
                    case 4: return DeviceStatusType.Printing;
                    case 5: return DeviceStatusType.Warmup;
                }
            }
            return null;
        }

        /// <summary>
        /// GetPolling runs for every visible printer, and printers without a polling for this poll
        /// are skipped. Once an earlier printer has made the result true, HasAnyMeterCollected is
        /// no longer called, because || short-circuits; the list is still walked to the end. An
        /// empty discovery list gives false.
        /// </summary>
        public bool HasAnyMetersCollected(Poll to)
        {
            return PrinterMgr.GetVisibleDiscoveries()
                .Select(printerDiscovery => PrinterMgr.GetPolling(to, printerDiscovery))
                .Where(p => p != null)
                .Aggregate(false, (current, p) => current || p.HasAnyMeterCollected());
        }

        /// <summary>
        /// Codes 1 to 34 each map to one ConsumableType; any other code, including 0 and negatives,
        /// returns null. Unlike the other mappers this one is public.
        /// </summary>
        public ConsumableType? GetConsumableType(long key)
        {
            switch (key)
            {
                case 1: return ConsumableType.Other;
                case 2: return ConsumableType.Unknown;
                case 3: return ConsumableType.Toner;
                case 4: return ConsumableType.WasteToner;
                case 5: return ConsumableType.Ink;
                case 6: return ConsumableType.InkCartridge;
                case 7: return ConsumableType.InkRibbon;
                case 8: return ConsumableType.WasteInk;
                case 9: return ConsumableType.OrganicPhotoConductor;
                case 10: return ConsumableType.Developer;
                case 11: return ConsumableType.FuserOil;
                case 12: return ConsumableType.SolidWax;
                case 13: return ConsumableType.RibbonWax;
                case 14: return ConsumableType.WasteWax;
                case 15: return ConsumableType.Fuser;
                case 16: return ConsumableType.CoronaWire;
                case 17: return ConsumableType.FuserOilWick;
                case 18: return ConsumableType.CleanerUnit;
                case 19: return ConsumableType.FuserCleaningPad;
                case 20: return ConsumableType.TransferUnit;
                case 21: return ConsumableType.TonerCartridge;
                case 22: return ConsumableType.FuserOiler;
                case 23: return ConsumableType.Water;
                case 24: return ConsumableType.WasteWater;
                case 25: return ConsumableType.GlueWaterAdditive;
                case 26: return ConsumableType.WastePaper;
                case 27: return ConsumableType.BindingSupply;
                case 28: return ConsumableType.BandingSupply;
                case 29: return ConsumableType.StitchingWire;
                case 30: return ConsumableType.ShrinkWrap;
                case 31: return ConsumableType.PaperWrap;
                case 32: return ConsumableType.Staples;
                case 33: return ConsumableType.Inserts;
                case 34: return ConsumableType.Covers;
            }
            return null;
        }
        /// <summary>
        /// Only the listed codes are mapped: gaps such as 1, 2 and 10, and anything above 19,
        /// return null.
        /// </summary>
        protected UnitsType? GetUnitsType(long key)
        {
            switch (key)
            {
                case 3: return UnitsType.In00001;
                case 4: return UnitsType.Micrometers;
                case 5: return UnitsType.Characters;
                case 6: return UnitsType.Lines;
                case 7: return UnitsType.Impressions;
                case 8: return UnitsType.Sheets;
                case 9: return UnitsType.DotRows;
                case 11: return UnitsType.Hours;
                case 12: return UnitsType.Oz0001;
                case 13: return UnitsType.G01;
                case 14: return UnitsType.FlOz001;
                case 15: return UnitsType.Ml01;
                case 16: return UnitsType.Feet;
                case 17: return UnitsType.Meters;
                case 18: return UnitsType.Items;
                case 19: return UnitsType.Percent;
            }
            return null;
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace, so " Cyan " gives Cyan. A null or
        /// empty string, or any other name such as "red", gives null.
        /// </summary>
        protected ColorantType? GetColorantType(string colorantValue)
        {
            if (String.IsNullOrEmpty(colorantValue)) return null;
            switch (colorantValue.Trim().ToLower())
            {
                case "cyan": return ColorantType.Cyan;
                case "magenta": return ColorantType.Magenta;
                case "yellow": return ColorantType.Yellow;
                case "black": return ColorantType.Black;
            }
            return null;
        }

        /// <summary>
        /// Builds one Report covering all visible printers: from supplies the start counters and
        /// the base for the duration, and to supplies the end state. from.ReportDate is read for
        /// each printer, so from must be non-null whenever any printer is visible; to is only
        /// passed on to GetPolling.
        /// </summary>
        protected Report GenerateReport(Poll from, Poll to)
        {
            var loc = Config.Location;

            // A single timestamp is taken here so the report end time, every printer's report
            // time, the durations and the fallback meter time all agree.
            var now = DateTime.Now;

            // Id is new on each call, so generating twice for the same pair of polls gives two
            // distinct reports.
            var rpt = new Report()
            {
                Id = Guid.NewGuid(),
                Printers = new List<Printer>(),
                AgentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                AgentMacAddress = GetMacAddress(),
                ReportType = loc.Reporting.IntervalName(),
                ReportEndTime = now,
                LocationId = loc.Identifier
            };

            foreach (var printerDiscovery in PrinterMgr.GetVisibleDiscoveries())
            {
                var printerFrom = PrinterMgr.GetPolling(from, printerDiscovery);
                var printerTo = PrinterMgr.GetPolling(to, printerDiscovery);

                // Minutes from the start poll's ReportDate to now; a start poll 90 minutes ago
                // gives 90.0. The value is the same for every printer.
                var reportDuration = (now - from.ReportDate).TotalMinutes;

                var reportedPrinter = new Printer()
                {
                    ReportTime = now,
                    ReportDuration = reportDuration
                };

                // Meter time prefers the end poll, then the start poll, then now. SpecifyKind only
                // relabels the value as Local and does not shift the clock time.
                if (printerTo != null)
                    reportedPrinter.MeterTime = DateTime.SpecifyKind(printerTo.MeterTime, DateTimeKind.Local);
                else if (printerFrom != null)
                    reportedPrinter.MeterTime = DateTime.SpecifyKind(printerFrom.MeterTime, DateTimeKind.Local);
                else
                    reportedPrinter.MeterTime = now;

                // With an end poll, identity comes from the polled data plus discovery. Without
                // one, only the discovery-derived fields and the site name are filled, leaving
                // name, model, serial and uptime unset even when the start poll has them.
                if (printerTo != null)
                {
                    reportedPrinter.Name = printerTo.Name;
                    reportedPrinter.Manufacturer = printerTo.Manufacturer;
                    reportedPrinter.Model = printerTo.Model;
                    reportedPrinter.ModelKey = printerDiscovery.PrinterKey;
                    // A null IsColor counts as monochrome.
                    reportedPrinter.Color = printerTo.IsColor.HasValue && printerTo.IsColor.Value;
                    reportedPrinter.IPAddress = printerDiscovery.IpAddress.ToString();
                    reportedPrinter.MacAddress = printerDiscovery.MacAddress.AsText();
                    reportedPrinter.SysOid = printerDiscovery.SysObjectId;
                    reportedPrinter.SerialNumber = printerTo.SerialNumber;
                    // Built from manufacturer and model joined by one space, so a manufacturer "M"
                    // with a null model gives "M ".
                    reportedPrinter.SystemDescription = printerTo.Manufacturer + " " + printerTo.Model;
                    reportedPrinter.Location = printerTo.Location;
                    reportedPrinter.SiteLocation = loc.Name;
                    // Discovery time is relabelled as Local in the same way as meter time.
                    reportedPrinter.DiscoveryTime = DateTime.SpecifyKind(printerDiscovery.DiscoveryTime, DateTimeKind.Local);
                    reportedPrinter.PowerOnCount = printerTo.PowerOnCount;
                    reportedPrinter.SysUpTime = printerTo.SysUptime;
                }
                else
                {
                    reportedPrinter.IPAddress = printerDiscovery.IpAddress.ToString();
                    reportedPrinter.MacAddress = printerDiscovery.MacAddress.AsText();
                    reportedPrinter.ModelKey = printerDiscovery.PrinterKey;
                    reportedPrinter.SysOid = printerDiscovery.SysObjectId;
                    reportedPrinter.SiteLocation = loc.Name;
                }

                // Counters come from whichever polls exist; GenerateDevicePages decides which
                // fields stay unset when one side is missing.
                reportedPrinter.DevicePages = GenerateDevicePages(printerFrom, printerTo);

                // The list is always created, so a printer without an end poll reports an empty
                // list of alerts rather than null; alerts come only from the end poll.
                reportedPrinter.Alerts = new List<Alert>();
                if (printerTo != null)
                {
                    foreach (var alert in printerTo.Alerts)
                        reportedPrinter.Alerts.Add(GeneratePrinterAlert(alert));
                }
                // Supplies follow the same rule as alerts: always a list, filled only from the end
                // poll.
                reportedPrinter.Supplies = new List<Supply>();
                if (printerTo != null)
                {
                    foreach (var supply in printerTo.Supplies)
                        reportedPrinter.Supplies.Add(GeneratePrinterSupply(supply));
                }
                // An empty Meters object, not null, is sent when there is no end poll.
                reportedPrinter.Meters = printerTo == null ? new Meters() : GeneratePrinterMeters(printerTo);

                // A printer is added whether or not either poll had data for it, so every visible
                // discovery appears in the report.
                rpt.Printers.Add(reportedPrinter);
            }

            return rpt;
        }

        /// <summary>
        /// Start counters come from the start poll, and end counters plus both statuses come from
        /// the end poll. Differences are set only when both polls exist: start total 1000 and end
        /// total 1250 give Total 250. No clamping is applied, so an end counter lower than its
        /// start gives a negative result.
        /// </summary>
        private DevicePages GenerateDevicePages(PolledPrinter printerFrom, PolledPrinter printerTo)
        {
            var devicePages = new DevicePages();

            if (printerFrom != null)
            {
                devicePages.TotalStart = printerFrom.PrintTotal;
                devicePages.BWStart = printerFrom.PrintBw;
                devicePages.ColorStart = printerFrom.PrintColor;
            }

            if (printerTo != null)
            {
                devicePages.TotalEnd = printerTo.PrintTotal;
                devicePages.BWEnd = printerTo.PrintBw;
                devicePages.ColorEnd = printerTo.PrintColor;
                
                devicePages.DeviceStatus = GetDeviceStatusType(printerTo.DeviceStatus);
                devicePages.PrinterStatus = GetDeviceStatusType(printerTo.PrinterStatus);
            }

            if (printerFrom != null && printerTo != null)
            {
                devicePages.Total = printerTo.PrintTotal - printerFrom.PrintTotal;
                devicePages.BW = printerTo.PrintBw - printerFrom.PrintBw;
                devicePages.Color = printerTo.PrintColor - printerFrom.PrintColor;
            }

            return devicePages;
        }

        /// <summary>
        /// Copies the alert field for field under shorter names, for example AlertIndex to Index
        /// and AlertCode to Code, with no value conversion.
        /// </summary>
        private static Alert GeneratePrinterAlert(PrinterAlert alert)
        {
            return new Alert()
            {
                Index = alert.AlertIndex,
                SeverityLevel = alert.SeverityLevel,
                TrainingLevel = alert.TrainingLevel,
                Group = alert.AlertGroup,
                GroupIndex = alert.AlertGroupIndex,
                Location = alert.AlertLocation,
                Code = alert.AlertCode,
                Description = alert.Description,
                Time = alert.AlertTime
            };
        }

        /// <summary>
        /// Snapshot of the end poll's meters alone; unlike DevicePages, it includes no start values
        /// or differences.
        /// </summary>
        private static Meters GeneratePrinterMeters(PolledPrinter printerTo)
        {
            return new Meters()
            {
                PrintTotal = printerTo.PrintTotal,
                PrintBW = printerTo.PrintBw,
                PrintColor = printerTo.PrintColor,
                PrintBWImpressions = printerTo.PrintBwImpressions,
                PrintColorLevel1 = printerTo.PrintColorLevel1,
                PrintColorLevel2 = printerTo.PrintColorLevel2,
                PrintColorLevel3 = printerTo.PrintColorLevel3,
                PrintImpressionsTotal = printerTo.PrintImpressionsTotal,
                CopyTotal = printerTo.CopyTotal,
                CopyBW = printerTo.CopyBw,
                CopyColor = printerTo.CopyColor,
                ScanTotal = printerTo.ScanTotal,
                ScanBW = printerTo.ScanBw,
                ScanColor = printerTo.ScanColor,
                FaxTotal = printerTo.FaxTotal,
                FaxBW = printerTo.FaxBw,
                FaxColor = printerTo.FaxColor,
                TonerLevelBlack = printerTo.TonerLevelBlack,
                TonerLevelCyan = printerTo.TonerLevelCyan,
                TonerLevelMagenta = printerTo.TonerLevelMagenta,
                TonerLevelYellow = printerTo.TonerLevelYellow,
                TonerMaxCapacityBlack = printerTo.TonerMaxCapacityBlack,
                TonerMaxCapacityCyan = printerTo.TonerMaxCapacityCyan,
                TonerMaxCapacityMagenta = printerTo.TonerMaxCapacityMagenta,
                TonerMaxCapacityYellow = printerTo.TonerMaxCapacityYellow,
                TonerRemainingPagesBlack = printerTo.TonerRemainingPagesBlack,
                TonerRemainingPagesCyan = printerTo.TonerRemainingPagesCyan,
                TonerRemainingPagesMagenta = printerTo.TonerRemainingPagesMagenta,
                TonerRemainingPagesYellow = printerTo.TonerRemainingPagesYellow,
                LifecountA4 = printerTo.LifeCountA4,
                LifecountA3 = printerTo.LifeCountA3,
                DuplexTotal = printerTo.DuplexTotal,
                DuplexBW = printerTo.DuplexBw,
                DuplexColor = printerTo.DuplexColor,
                A3PrintTotal = printerTo.A3PrintTotal,
                A3PrintBW = printerTo.A3PrintBw,
                A3PrintColor = printerTo.A3PrintColor,
                A5Total = printerTo.A5Total,
                A5BW = printerTo.A5Bw,
                A5Color = printerTo.A5Color,
                A3CopyTotal = printerTo.A3CopyTotal,
                A3CopyBW = printerTo.A3CopyBw,
                A3CopyColor = printerTo.A3CopyColor,
                PageCount = printerTo.PageCount
            };
        }

        /// <summary>
        /// Type and Units pass through the code mappers, so unknown codes become null.
        /// ColorantValue text becomes one of the four colours or null.
        /// </summary>
        private Supply GeneratePrinterSupply(PrinterSupply supply)
        {
            return new Supply()
            {
                Type = GetConsumableType(supply.Type),
                Units = GetUnitsType(supply.Units),
                Level = supply.Level,
                MaxCapacity = supply.MaxCapacity,
                Description = supply.Description,
                ColorantValue = GetColorantType(supply.ColorantValue)
            };
        }

        /// <summary>
        /// Reports from the last poll PrinterMgr holds as reported up to pollTo, but does not mark
        /// pollTo as reported itself. Repeated calls therefore keep the same start until
        /// SetReported is called, as GenerateDebugReport does. If nothing has been reported yet,
        /// pollFrom is null, which GenerateReport cannot take while printers are visible.
        /// </summary>
        public Report GenerateDtoReportUntil(Poll pollTo)
        {
            var pollFrom = PrinterMgr.GetLastReportedPoll();

            var report = GenerateReport(pollFrom, pollTo);

            return report;
        }

        /// <summary>
        /// Builds no report. It logs the poll status and, only when no poll has ever been reported,
        /// marks pollTo as reported so later reports have a start point.
        /// </summary>
        public void GenerateDebugReport(Poll pollTo)
        {
            PrinterMgr.LogPollStatus();

            // get the last reported poll
            var pollFrom = PrinterMgr.GetLastReportedPoll();

            // Once a reported poll exists this method changes nothing, so calling it repeatedly
            // leaves the first seeded poll in place.
            if (pollFrom == null)
            {
                Log.Info("No previous report poll, setting first as reported");
                PrinterMgr.SetReported(pollTo);
            }
        }
    }
}
