using System.Runtime.Serialization;

namespace Agent.Data.Remote
{
    /// <summary>
    /// Stored as its number, so new members go at the end.
    /// </summary>
    public enum MeterStatus
    {
        Success = 0,
        Warning = 1,
        Error = 2
    }

    /// <summary>
    /// One line of a reading's log: what a step or reader of the poll did. Oid holds the OID read,
    /// or the value of a reader that reads none.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class MeterEvent
    {
        [DataMember]
        public long? Id { get; set; }
        [DataMember]
        public MeterStatus Status { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Oid { get; set; }
        [DataMember]
        public string Details { get; set; }
    }
}
