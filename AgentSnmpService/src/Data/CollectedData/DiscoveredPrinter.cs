using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// A printer found by discovery: its address, MAC, sysObjectId, printer key (hrDeviceID and
    /// description) and description. A null Id means it has no row yet.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class DiscoveredPrinter
    {
        public DiscoveredPrinter(IPAddress ipAddress)
        {
            IpAddress = ipAddress;
            MacAddressData = new byte[0];
        }

        public DiscoveredPrinter(long id, IPAddress ipAddress) : this(ipAddress)
        {
            Id = id;
        }

        [DataMember]
        public long? Id { get; set; }

        [DataMember]
        public IPAddress IpAddress { get; set; }

        /// <summary>
        /// Empty when the printer reported no MAC; never null, as the table requires one.
        /// </summary>
        [DataMember]
        public byte[] MacAddressData { get; set; }

        public PhysicalAddress MacAddress { get { return new PhysicalAddress(MacAddressData); } }

        [DataMember]
        public bool IsHidden { get; set; }

        /// <summary>
        /// MinValue until the printer is polled.
        /// </summary>
        [DataMember]
        public DateTime LastScanTime { get; set; }

        [DataMember]
        public DateTime DiscoveryTime { get; set; }

        [DataMember]
        public long? LastScanId { get; set; }

        [DataMember]
        public string SysObjectId { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string PrinterKey { get; set; }
    }
}
