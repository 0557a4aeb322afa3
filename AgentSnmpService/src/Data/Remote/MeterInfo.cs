using System.Runtime.Serialization;

namespace Agent.Data.Remote
{
    /// <summary>
    /// One reader the config server gives a printer.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class MeterInfo
    {
        [DataMember]
        public string OidPrefix { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Description { get; set; }
    }
}
