using System.Runtime.Serialization;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One row of the printer's alert table; null where the printer did not report the column.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class PrinterAlert
    {
        [DataMember]
        public long? Id { get; set; }
        [DataMember]
        public long? AlertIndex { get; set; }
        [DataMember]
        public long? SeverityLevel { get; set; }
        [DataMember]
        public long? TrainingLevel { get; set; }
        [DataMember]
        public long? AlertGroup { get; set; }
        [DataMember]
        public long? AlertGroupIndex { get; set; }
        [DataMember]
        public long? AlertLocation { get; set; }
        [DataMember]
        public long? AlertCode { get; set; }
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// The printer's uptime when the alert was raised, in hundredths of a second.
        /// </summary>
        [DataMember]
        public long? AlertTime { get; set; }
    }
}
