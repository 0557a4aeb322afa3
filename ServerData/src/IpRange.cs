using System.Net;
using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// An inclusive range of addresses to scan. The addresses travel as text ("192.168.1.1").
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "IpRange")]
    public class IpRange
    {
        [DataMember(Name = "IpFrom")]
        private string IpFromText { get; set; }
        [DataMember(Name = "IpTo")]
        private string IpToText { get; set; }

        public virtual IPAddress IpFrom { get { return IPAddress.Parse(IpFromText); } set { IpFromText = value.ToString(); } }
        public virtual IPAddress IpTo { get { return IPAddress.Parse(IpToText); } set { IpToText = value.ToString(); } }
    }
}
