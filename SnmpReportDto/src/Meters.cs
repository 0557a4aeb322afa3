/*
 * Plain data holder for one reading of a device's counters, all nullable longs with no logic, so a
 * meter that was never set stays null rather than reading as zero. Fields come in groups: total,
 * black-and-white and colour triples per job kind and paper size, and per-colour toner figures.
 */
namespace _valrevel.SnmpReportDto {
    using System;

    
    public class Meters {
        
        /// <summary>
        /// Print, copy, scan and fax each have a total, black-and-white and colour field; nothing
        /// here checks that the total equals the sum of the other two.
        /// </summary>
        public Nullable<long> PrintTotal { get; set; }
        
        public Nullable<long> PrintBW { get; set; }
        
        public Nullable<long> PrintColor { get; set; }
        
        public Nullable<long> CopyTotal { get; set; }
        
        public Nullable<long> CopyBW { get; set; }
        
        public Nullable<long> CopyColor { get; set; }
        
        public Nullable<long> ScanTotal { get; set; }
        
        public Nullable<long> ScanBW { get; set; }
        
        public Nullable<long> ScanColor { get; set; }
        
        public Nullable<long> FaxTotal { get; set; }
        
        public Nullable<long> FaxBW { get; set; }
        
        public Nullable<long> FaxColor { get; set; }
        
        /// <summary>
        /// Toner figures come in four per-colour sets for black, cyan, magenta and yellow: level,
        /// maximum capacity and remaining pages; no unit or ratio between level and capacity is
        /// fixed here.
        /// </summary>
        public Nullable<long> TonerLevelBlack { get; set; }
        
        public Nullable<long> TonerLevelCyan { get; set; }
        
        public Nullable<long> TonerLevelMagenta { get; set; }
        
        public Nullable<long> TonerLevelYellow { get; set; }
        
        public Nullable<long> TonerMaxCapacityBlack { get; set; }
        
        public Nullable<long> TonerMaxCapacityCyan { get; set; }
        
        public Nullable<long> TonerMaxCapacityMagenta { get; set; }
        
        public Nullable<long> TonerMaxCapacityYellow { get; set; }
        
        public Nullable<long> TonerRemainingPagesBlack { get; set; }
        
        public Nullable<long> TonerRemainingPagesCyan { get; set; }
        
        public Nullable<long> TonerRemainingPagesMagenta { get; set; }
        
        public Nullable<long> TonerRemainingPagesYellow { get; set; }
        
        public Nullable<long> LifecountA4 { get; set; }
        
        public Nullable<long> LifecountA3 { get; set; }
        
        /// <summary>
        /// Duplex and the A3 and A5 groups repeat the total, black-and-white and colour split.
        /// </summary>
        public Nullable<long> DuplexTotal { get; set; }
        
        public Nullable<long> DuplexBW { get; set; }
        
        public Nullable<long> DuplexColor { get; set; }
        
        public Nullable<long> A3PrintTotal { get; set; }
        
        public Nullable<long> A3PrintBW { get; set; }
        
        public Nullable<long> A3PrintColor { get; set; }
        
        public Nullable<long> A5Total { get; set; }
        
        public Nullable<long> A5BW { get; set; }
        
        public Nullable<long> A5Color { get; set; }
        
        public Nullable<long> A3CopyTotal { get; set; }
        
        public Nullable<long> A3CopyBW { get; set; }
        
        public Nullable<long> A3CopyColor { get; set; }
        
        /// <summary>
        /// These last counters are single values not tied to any triple above, including three
        /// colour levels without a black-and-white partner.
        /// </summary>
        public Nullable<long> PageCount { get; set; }
        
        public Nullable<long> PrintBWImpressions { get; set; }
        
        public Nullable<long> PrintColorLevel1 { get; set; }
        
        public Nullable<long> PrintColorLevel2 { get; set; }
        
        public Nullable<long> PrintColorLevel3 { get; set; }
        
        public Nullable<long> PrintImpressionsTotal { get; set; }
    }
}
