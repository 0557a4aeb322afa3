namespace _valrevel.SnmpReportDto {
    using System;

    
    /// <summary>
    /// One row of a printer's alert table; null means the device did not report that column.
    /// </summary>
    public class Alert {
        
        public Nullable<long> Index { get; set; }
        
        public Nullable<long> SeverityLevel { get; set; }
        
        public Nullable<long> TrainingLevel { get; set; }
        
        public Nullable<long> Group { get; set; }
        
        public Nullable<long> GroupIndex { get; set; }
        
        public Nullable<long> Location { get; set; }
        
        public Nullable<long> Code { get; set; }
        
        public string Description { get; set; }
        
        public Nullable<long> Time { get; set; }
    }
}
