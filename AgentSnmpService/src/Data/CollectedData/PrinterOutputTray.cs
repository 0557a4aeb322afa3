/*
 * Holds one output tray's unit, status, capacities and description, with text forms that
 * PrinterText supplies for display.
 */
using System.Runtime.Serialization;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One paper output of the printer; RemainingCapacity is the room left in it.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class PrinterOutputTray
    {
        [DataMember]
        public long? Id { get; set; }
        [DataMember]
        public long Unit { get; set; }
        [DataMember]
        public long Status { get; set; }
        [DataMember]
        public long RemainingCapacity { get; set; }
        [DataMember]
        public long MaxCapacity { get; set; }
        [DataMember]
        public string Description { get; set; }

        public string MaxCapacityText { get { return PrinterText.Amount(MaxCapacity); } }
        /// <summary>
        /// Formats RemainingCapacity, so a binding to CurrentCapacityText shows the room left in
        /// the tray.
        /// </summary>
        public string CurrentCapacityText { get { return PrinterText.Amount(RemainingCapacity); } }
        /// <summary>
        /// 48 gives "Available and idle, critical alert, off-line": the low bits are 0, and bits 16
        /// and 32 are both set.
        /// </summary>
        public string StatusText { get { return PrinterText.SubUnitStatus(Status); } }
    }
}
