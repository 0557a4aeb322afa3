/*
 * Holds one printer's reading from one poll and is sent to the control panel as a data contract.
 * There are three ways to build one. The first ties a fresh reading to Poll and DiscoveredPrinter
 * objects. The second ties it only by their ids. The third repeats a previous reading by copying
 * every writable property through reflection, except those that identify the row and its links. A
 * null counter means the value was not read, and HasAnyMeterCollected tells whether any main
 * counter came back. TechnologyText and the five lists supply the details view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One reading of a printer in one poll: its identity, counters (null when not read), the
    /// IncludedInTotals flags of the readers, and its supplies, alerts, trays and covers.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class PolledPrinter
    {
        /// <summary>
        /// Names for prtMarkerMarkTech codes 1 to 27, stored at code minus one.
        /// </summary>
        private static readonly string[] Technologies =
        {
            "Other", "Unknown", "Electrophotographic LED", "Electrophotographic laser", "Electrophotographic other",
            "Impact moving head dot matrix 9 pin", "Impact moving head dot matrix 24 pin", "Impact moving head dot matrix other",
            "Impact moving head fully formed", "Impact band", "Impact other", "Inkjet aqueous", "Inkjet solid", "Inkjet other",
            "Pen", "Thermal transfer", "Thermal sensitive", "Thermal diffusion", "Thermal other", "Electroerosion",
            "Electrostatic", "Photographic microfiche", "Photographic imagesetter", "Photographic other", "Ion deposition",
            "E-beam", "Typesetter"
        };

        /// <summary>
        /// The copy constructor skips these: Id stays null so the copy gets its own row, and the
        /// poll and discovery links come from its own arguments rather than from the last reading.
        /// </summary>
        private static readonly string[] OwnProperties = { "Id", "Poll", "PollId", "Discovery", "DiscoveryId" };

        /// <summary>
        /// Either argument may be null, and the matching id then stays null.
        /// </summary>
        public PolledPrinter(Poll poll, DiscoveredPrinter discovery)
        {
            Poll = poll;
            Discovery = discovery;
            // The ids are read once here, so a Poll or DiscoveredPrinter that gets its Id later
            // leaves these values as they were.
            PollId = poll == null ? null : poll.Id;
            DiscoveryId = discovery == null ? null : discovery.Id;
            // The lists start empty rather than null. Deserialization does not run constructors,
            // so a list missing from the message arrives as null.
            Supplies = new List<PrinterSupply>();
            Alerts = new List<PrinterAlert>();
            InputTrays = new List<PrinterInputTray>();
            OutputTrays = new List<PrinterOutputTray>();
            Covers = new List<PrinterCover>();
        }

        /// <summary>
        /// The last reading again (its values, meter time and lists), as a new reading of this poll.
        /// </summary>
        public PolledPrinter(Poll poll, DiscoveredPrinter discovery, PolledPrinter last) : this(poll, discovery)
        {
            // Copies every settable public property, including MeterTime, the IncludedInTotals
            // flags and the unstored PrintBwTotal and PrintColorTotal. Read-only ones such as
            // TechnologyText are skipped. The lists are assigned by reference, so the new reading
            // holds the same List objects as last, and a change to one list shows in both.
            foreach (var property in typeof(PolledPrinter).GetProperties().Where(p => p.CanWrite && !OwnProperties.Contains(p.Name)))
                property.SetValue(this, property.GetValue(last));
        }

        /// <summary>
        /// Only the ids are set, and the Poll and Discovery objects stay null; the lists are still
        /// created empty by the chained constructor.
        /// </summary>
        public PolledPrinter(long pollId, long? discoveryId) : this(null, null)
        {
            PollId = pollId;
            DiscoveryId = discoveryId;
        }

        [DataMember]
        public long? Id { get; set; }

        [DataMember]
        public long? PollId { get; set; }

        [DataMember]
        public long? DiscoveryId { get; set; }

        /// <summary>
        /// Has no DataMember, so it is not sent to the control panel; PollId is sent in its place.
        /// </summary>
        public Poll Poll { get; set; }

        [DataMember]
        public DiscoveredPrinter Discovery { get; set; }

        /// <summary>
        /// When the counters were taken; the copy constructor carries it over with the rest.
        /// </summary>
        [DataMember]
        public DateTime MeterTime { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Manufacturer { get; set; }

        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string Location { get; set; }

        /// <summary>
        /// prtMarkerMarkTech: 3 electrophotographic LED, 4 laser, 12 inkjet, ...; -1 when not read.
        /// </summary>
        [DataMember]
        public long Technology { get; set; }

        /// <summary>
        /// Display text for Technology: 4 gives Technologies[3], "Electrophotographic laser"; -1, 0
        /// or anything above 27 gives "N/A".
        /// </summary>
        public string TechnologyText
        {
            get { return Technology > 0 && Technology <= Technologies.Length ? Technologies[Technology - 1] : "N/A"; }
        }

        [DataMember]
        public bool? IsColor { get; set; }

        /// <summary>
        /// Like the other nullable counters below, null means the printer returned no value for it.
        /// </summary>
        [DataMember]
        public long? PrintTotal { get; set; }

        [DataMember]
        public long? BwTotal { get; set; }

        [DataMember]
        public long? ColorTotal { get; set; }

        [DataMember]
        public long? PrintBw { get; set; }

        [DataMember]
        public long? PrintColor { get; set; }

        /// <summary>
        /// Print and copy black and white together, read to derive PrintBw; not stored.
        /// </summary>
        public long? PrintBwTotal { get; set; }

        /// <summary>
        /// Print and copy colour together, read to derive PrintColor; not stored.
        /// </summary>
        public long? PrintColorTotal { get; set; }

        [DataMember]
        public long? PrintBwImpressions { get; set; }

        [DataMember]
        public long? PrintImpressionsTotal { get; set; }

        [DataMember]
        public long? PrintColorLevel1 { get; set; }

        [DataMember]
        public long? PrintColorLevel2 { get; set; }

        [DataMember]
        public long? PrintColorLevel3 { get; set; }

        [DataMember]
        public long? CopyTotal { get; set; }

        [DataMember]
        public long? CopyBw { get; set; }

        [DataMember]
        public long? CopyColor { get; set; }

        [DataMember]
        public long? FaxTotal { get; set; }

        [DataMember]
        public long? FaxBw { get; set; }

        [DataMember]
        public long? FaxColor { get; set; }

        [DataMember]
        public long? ScanTotal { get; set; }

        [DataMember]
        public long? ScanBw { get; set; }

        [DataMember]
        public long? ScanColor { get; set; }

        /// <summary>
        /// The toner values are nullable like the counters, and HasAnyMeterCollected does not look
        /// at them.
        /// </summary>
        [DataMember]
        public long? TonerLevelBlack { get; set; }

        [DataMember]
        public long? TonerLevelCyan { get; set; }

        [DataMember]
        public long? TonerLevelMagenta { get; set; }

        [DataMember]
        public long? TonerLevelYellow { get; set; }

        [DataMember]
        public long? TonerMaxCapacityBlack { get; set; }

        [DataMember]
        public long? TonerMaxCapacityCyan { get; set; }

        [DataMember]
        public long? TonerMaxCapacityMagenta { get; set; }

        [DataMember]
        public long? TonerMaxCapacityYellow { get; set; }

        [DataMember]
        public long? TonerRemainingPagesBlack { get; set; }

        [DataMember]
        public long? TonerRemainingPagesCyan { get; set; }

        [DataMember]
        public long? TonerRemainingPagesMagenta { get; set; }

        [DataMember]
        public long? TonerRemainingPagesYellow { get; set; }

        [DataMember]
        public long? LifeCountA4 { get; set; }

        [DataMember]
        public long? LifeCountA3 { get; set; }

        [DataMember]
        public long? DuplexTotal { get; set; }

        [DataMember]
        public long? DuplexBw { get; set; }

        [DataMember]
        public long? DuplexColor { get; set; }

        [DataMember]
        public long? A3PrintTotal { get; set; }

        [DataMember]
        public long? A3PrintBw { get; set; }

        [DataMember]
        public long? A3PrintColor { get; set; }

        [DataMember]
        public long? A3CopyTotal { get; set; }

        [DataMember]
        public long? A3CopyBw { get; set; }

        [DataMember]
        public long? A3CopyColor { get; set; }

        [DataMember]
        public long? A5Total { get; set; }

        [DataMember]
        public long? A5Bw { get; set; }

        [DataMember]
        public long? A5Color { get; set; }

        [DataMember]
        public long? A3FaxBw { get; set; }

        [DataMember]
        public long? A3FaxColor { get; set; }

        [DataMember]
        public long? A3FaxMonoOr2Color { get; set; }

        [DataMember]
        public long? A3ScanBw { get; set; }

        [DataMember]
        public long? A3ScanColor { get; set; }

        [DataMember]
        public long? A3ScanMonoOr2Color { get; set; }

        [DataMember]
        public long? A3CopyMonoOr2Color { get; set; }

        [DataMember]
        public long? A3PrintMonoOr2Color { get; set; }

        [DataMember]
        public long? ScanFaxBw { get; set; }

        [DataMember]
        public long? ScanFaxColor { get; set; }

        [DataMember]
        public long? ScanFaxMonoOr2Color { get; set; }

        [DataMember]
        public long? PrintMonoOr2Color { get; set; }

        [DataMember]
        public long? CopyMonoOr2Color { get; set; }

        [DataMember]
        public long? FaxMonoOr2Color { get; set; }

        [DataMember]
        public long? ScanMonoOr2Color { get; set; }

        [DataMember]
        public long? Custom1Bw { get; set; }

        [DataMember]
        public long? Custom12Color { get; set; }

        [DataMember]
        public long? Custom1Color { get; set; }

        [DataMember]
        public long? Custom1Total { get; set; }

        [DataMember]
        public long? Custom2Bw { get; set; }

        [DataMember]
        public long? Custom22Color { get; set; }

        [DataMember]
        public long? Custom2Color { get; set; }

        [DataMember]
        public long? Custom2Total { get; set; }

        /// <summary>
        /// One of the counters that HasAnyMeterCollected checks, unlike PowerOnCount below.
        /// </summary>
        [DataMember]
        public long? PageCount { get; set; }

        [DataMember]
        public long? PowerOnCount { get; set; }

        /// <summary>
        /// hrDeviceStatus: 1 unknown, 2 running, 3 warning, 4 testing, 5 down.
        /// </summary>
        [DataMember]
        public long? DeviceStatus { get; set; }

        /// <summary>
        /// hrPrinterStatus: 1 other, 2 unknown, 3 idle, 4 printing, 5 warmup.
        /// </summary>
        [DataMember]
        public long? PrinterStatus { get; set; }

        /// <summary>
        /// Hundredths of a second since the printer started.
        /// </summary>
        [DataMember]
        public long? SysUptime { get; set; }

        /// <summary>
        /// Plain bools, so a flag that was never set reads as false; the copy constructor carries
        /// them over from the last reading.
        /// </summary>
        [DataMember]
        public bool FaxBwIncludedInTotals { get; set; }

        [DataMember]
        public bool FaxColorIncludedInTotals { get; set; }

        [DataMember]
        public bool ScanBwIncludedInTotals { get; set; }

        [DataMember]
        public bool ScanColorIncludedInTotals { get; set; }

        [DataMember]
        public bool A3PrintBwIncludedInTotals { get; set; }

        [DataMember]
        public bool A3PrintColorIncludedInTotals { get; set; }

        [DataMember]
        public bool A3CopyBwIncludedInTotals { get; set; }

        [DataMember]
        public bool A3CopyColorIncludedInTotals { get; set; }

        /// <summary>
        /// Like every other writable property, these are taken over by reference in the copy
        /// constructor.
        /// </summary>
        [DataMember]
        public List<PrinterSupply> Supplies { get; set; }

        [DataMember]
        public List<PrinterAlert> Alerts { get; set; }

        [DataMember]
        public List<PrinterInputTray> InputTrays { get; set; }

        [DataMember]
        public List<PrinterOutputTray> OutputTrays { get; set; }

        [DataMember]
        public List<PrinterCover> Covers { get; set; }

        /// <summary>
        /// True when any print, copy, scan, fax or page counter was read.
        /// </summary>
        public bool HasAnyMeterCollected()
        {
            // Checks only the print, copy, scan and fax totals, their black-and-white and colour
            // splits, LifeCountA4, LifeCountA3 and PageCount. A reading with only toner, duplex,
            // A3, A5 or custom values returns false.
            return new[] { PrintTotal, PrintBw, PrintColor, CopyTotal, CopyBw, CopyColor, ScanTotal, ScanBw, ScanColor, FaxTotal, FaxBw, FaxColor, LifeCountA4, LifeCountA3, PageCount }
                .Any(counter => counter.HasValue);
        }
    }
}
