namespace _valrevel.SnmpReportDto {
    using System;
    using System.Collections.Generic;

    
    /// <summary>
    /// The usage report one agent uploads for its location: one entry per printer, covering the
    /// period that ends at ReportEndTime.
    /// </summary>
    public class Report {
        
        public Guid Id { get; set; }
        
        public Guid LocationId { get; set; }
        
        public string AgentVersion { get; set; }
        
        public string AgentMacAddress { get; set; }
        
        /// <summary>
        /// The name of the location's report interval, e.g. "Daily".
        /// </summary>
        public string ReportType { get; set; }
        
        public DateTime ReportEndTime { get; set; }
        
        public List<Printer> Printers { get; set; }
    }
}
