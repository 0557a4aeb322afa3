/*
 * Plain data holder for one device's page counts, with start, end and separate total counters,
 * each split into total, black-and-white and colour, plus two status values.
 */
namespace _valrevel.SnmpReportDto {
    using System;

    
    public class DevicePages {
        
        public Nullable<long> TotalStart { get; set; }
        
        public Nullable<long> BWStart { get; set; }
        
        public Nullable<long> ColorStart { get; set; }
        
        public Nullable<long> TotalEnd { get; set; }
        
        public Nullable<long> BWEnd { get; set; }
        
        public Nullable<long> ColorEnd { get; set; }
        
        public Nullable<DeviceStatusType> DeviceStatus { get; set; }
        
        public Nullable<DeviceStatusType> PrinterStatus { get; set; }
        
        /// <summary>
        /// Null here means unset, which stays distinct from zero.
        /// </summary>
        public Nullable<long> Total { get; set; }
        
        public Nullable<long> BW { get; set; }
        
        public Nullable<long> Color { get; set; }
    }
}
