using System.Runtime.Serialization;
using _valrevel.SnmpReportDto;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One row of the printer's supplies table, with its colorant's name when it has one.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class PrinterSupply
    {
        [DataMember]
        public long? Id { get; set; }

        /// <summary>
        /// The MIB's supply type, e.g. 3 toner, 21 toner cartridge.
        /// </summary>
        [DataMember]
        public long Type { get; set; }

        [DataMember]
        public long Units { get; set; }

        [DataMember]
        public long Level { get; set; }

        [DataMember]
        public long MaxCapacity { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// 1-based position of the supply's colorant in the colorant table; 0 for none.
        /// </summary>
        public int ColorantIndex { get; set; }

        [DataMember]
        public string ColorantValue { get; set; }

        /// <summary>
        /// The level as a percent of the capacity, rounded down; a negative level (one of the MIB's
        /// codes) as it is; null when the capacity is not positive.
        /// </summary>
        public long? Percent
        {
            get { return Level < 0 ? Level : MaxCapacity > 0 ? Level * 100 / MaxCapacity : (long?)null; }
        }

        public string TypeText { get { return PrinterText.Describe((ConsumableType)Type); } }

        public string UnitsText { get { return PrinterText.Describe((UnitsType)Units); } }

        public string LevelText { get { return PrinterText.Amount(Level); } }

        public string MaxCapacityText { get { return PrinterText.Amount(MaxCapacity); } }
    }
}
