using System.Net;
using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// An inclusive range of addresses to scan.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "IpRange")]
    public class IpRange
    {
        [DataMember]
        public virtual IPAddress IpFrom { get; set; }
        [DataMember]
        public virtual IPAddress IpTo { get; set; }
    }
}
