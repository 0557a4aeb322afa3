using System.Runtime.Serialization;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// A discovered printer with its latest reading, which is null when it was never polled.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class DiscoveredPrinterWithPoll
    {
        public DiscoveredPrinterWithPoll(DiscoveredPrinter printer, PolledPrinter lastPoll)
        {
            Printer = printer;
            LastPoll = lastPoll;
        }

        [DataMember]
        public DiscoveredPrinter Printer { get; set; }

        [DataMember]
        public PolledPrinter LastPoll { get; set; }
    }
}
