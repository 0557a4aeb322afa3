namespace _valrevel.SnmpReportDto {
    using System;
    using System.Collections.Generic;

    
    /// <summary>
    /// One printer of a report: its identity, the page counts of the period and its latest
    /// supplies, alerts and meters.
    /// </summary>
    public class Printer {
        
        public DateTime ReportTime { get; set; }
        
        /// <summary>
        /// Length of the reported period in minutes.
        /// </summary>
        public double ReportDuration { get; set; }
        
        public DateTime MeterTime { get; set; }
        
        public string Name { get; set; }
        
        public string Manufacturer { get; set; }
        
        public string Model { get; set; }
        
        public string ModelKey { get; set; }
        
        public bool Color { get; set; }
        
        public string IPAddress { get; set; }
        
        public string MacAddress { get; set; }
        
        public string SysOid { get; set; }
        
        public string SerialNumber { get; set; }
        
        public string SystemDescription { get; set; }
        
        public string Location { get; set; }
        
        public string SiteLocation { get; set; }
        
        public DateTime DiscoveryTime { get; set; }
        
        public Nullable<long> PowerOnCount { get; set; }
        
        public Nullable<long> SysUpTime { get; set; }
        
        public DevicePages DevicePages { get; set; }
        
        public List<Alert> Alerts { get; set; }
        
        public List<Supply> Supplies { get; set; }
        
        public Meters Meters { get; set; }
    }
}
