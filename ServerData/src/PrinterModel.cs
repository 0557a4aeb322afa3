using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// A printer model the agent has seen, keyed by its vendor's enterprise number.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "PrinterModel")]
    public class PrinterModel
    {
        [DataMember]
        public virtual int VendorID { get; set; }
        [DataMember]
        public virtual string SysObjectId { get; set; }
        [DataMember]
        public virtual string ModelName { get; set; }
        [DataMember]
        public virtual string PrinterKey { get; set; }
    }
}
