/*
 * Holds one cover's state code and description, and turns the code into text.
 */
using System.Runtime.Serialization;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One cover or door of the printer.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class PrinterCover
    {
        /// <summary>
        /// Indexed by the code itself; an empty entry marks a code with no name, which is then
        /// shown as its number.
        /// </summary>
        private static readonly string[] States = { "", "Other", "", "Open", "Closed", "Interlock open", "Interlock closed" };

        [DataMember]
        public long? Id { get; set; }
        [DataMember]
        public long Status { get; set; }
        [DataMember]
        public string Description { get; set; }

        public string StatusText
        {
            // 3 gives "Open"; 2, 0 or 9 give "2", "0" and "9".
            get { return Status > 0 && Status < States.Length && States[Status] != "" ? States[Status] : Status.ToString(); }
        }
    }
}
