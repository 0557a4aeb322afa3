/*
 * Holds one input tray's unit, status, capacities, media name and description, with text forms
 * that PrinterText supplies for display.
 */
using System.Runtime.Serialization;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One paper input of the printer.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class PrinterInputTray
    {
        [DataMember]
        public long? Id { get; set; }
        [DataMember]
        public long Unit { get; set; }
        [DataMember]
        public long Status { get; set; }
        [DataMember]
        public long CurrentCapacity { get; set; }
        /// <summary>
        /// Capacities may hold negative codes instead of amounts; Amount shows -2 as "Unknown" and
        /// -3 as "Some left".
        /// </summary>
        [DataMember]
        public long MaxCapacity { get; set; }
        [DataMember]
        public string MediaName { get; set; }
        [DataMember]
        public string Description { get; set; }

        public string MaxCapacityText { get { return PrinterText.Amount(MaxCapacity); } }
        public string CurrentCapacityText { get { return PrinterText.Amount(CurrentCapacity); } }
        /// <summary>
        /// 0 gives "Available and idle"; 9 gives "Unavailable on request, alert", taking 1 from the
        /// low three bits and the alert from bit 8.
        /// </summary>
        public string StatusText { get { return PrinterText.SubUnitStatus(Status); } }
    }
}
