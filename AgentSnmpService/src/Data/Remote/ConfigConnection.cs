using System;
using System.Runtime.Serialization;

namespace Agent.Data.Remote
{
    public enum ProxyType
    {
        None,
        Manual
    }

    /// <summary>
    /// Basic: the proxy takes Username and Password.
    /// </summary>
    public enum ProxyAuthentication
    {
        None,
        Basic
    }

    /// <summary>
    /// Where the config server is and how to reach it; kept in the agent's config file.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class ConfigConnection
    {
        [DataMember]
        public Guid? LocationGuid { get; set; }
        [DataMember]
        public Uri ServerUri { get; set; }
        [DataMember]
        public ProxyType ProxyType { get; set; }
        [DataMember]
        public Uri ProxyUri { get; set; }
        [DataMember]
        public ProxyAuthentication ProxyAuth { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
    }
}
