using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// When and where the agent looks for printers; an empty ScannedIps means the agent's own
    /// subnets.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "DiscoverySettings")]
    public class DiscoverySettings : PeriodicSettings
    {
        [DataMember]
        public virtual List<IpRange> ScannedIps { get; set; }
        [DataMember]
        public virtual TimeSpan ScanFrequency { get; set; }

        protected override TimeSpan Interval { get { return ScanFrequency; } }
    }
}
