/*
 * Writes a fixed, configured string into one field of a PolledPrinter each time the query runs,
 * instead of reading that value from the device. The constructor checks that the task is a
 * ForceValue task, reads its ForceValueConfig, and uses SetterForField once to pick a delegate
 * that converts the string and assigns it to the field matching the configured meter. Update then
 * calls that stored delegate with the stored string. It reports the outcome through the base
 * class's EventSuccess or EventError and returns true or false. All three fields are set only in
 * the constructor and only read afterwards.
 */
using System;
using Agent.Data.CollectedData;
using Server.Data.PollTasks;
using Server.Data.PollTasks.Config;

namespace Agent.SnmpService.Manager.Polling
{
    /// <summary>
    /// A PollQuery whose result comes from configuration rather than from the printer, so every
    /// Update gives the same value for the same task.
    /// </summary>
    public class MeterFromForceValue : PollQuery
    {
        #region Members
        #region Protected.

        /// <summary>
        /// The raw configured text. It is passed unchanged to Setter on every Update, and it also
        /// appears in the log and event messages.
        /// </summary>
        protected string ForceValue;

        /// <summary>
        /// The task title, used as the first argument of EventSuccess and EventError to identify
        /// which task produced the event.
        /// </summary>
        protected string Name;
        /// <summary>
        /// Resolved once in the constructor. SetterForField throws for any unmapped meter, so a
        /// constructed instance always holds a setter returned by it.
        /// </summary>
        protected Action<PolledPrinter, string> Setter;


        /// <summary>
        /// A failed TryParse leaves result at 0, so empty, null, non-numeric or out-of-range text
        /// yields 0 without throwing. For example, "abc" and "9223372036854775808" both become 0,
        /// and Update still reports success.
        /// </summary>
        protected long ReadNumber(string value)
        {
            long result;
            long.TryParse(value, out result);
            return result;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false", ignoring case and surrounding whitespace.
        /// Any other text, such as "1" or "yes", yields false without throwing.
        /// </summary>
        protected bool ReadBool(string value)
        {
            bool result;
            bool.TryParse(value, out result);
            return result;
        }

        /// <summary>
        /// Maps a meter to a lambda that writes one PolledPrinter member. Model, SerialNumber,
        /// Location and Name are assigned as raw strings, and IsColor goes through ReadBool.
        /// MacAddress goes through Str2PhysicalAddress, and every other mapped meter goes through
        /// ReadNumber. The conversion runs only when the lambda is invoked, so bad text surfaces in
        /// Update, not here.
        /// </summary>
        protected Action<PolledPrinter, string> SetterForField(PrinterMeter meter)
        {
            switch (meter)
            {
                case PrinterMeter.IsColor:
                    return (p, m) => p.IsColor = ReadBool(m);
                case PrinterMeter.Model:
                    return (p, m) => p.Model = m;
                case PrinterMeter.SerialNumber:
                    return (p, m) => p.SerialNumber = m;
                case PrinterMeter.Location:
                    return (p, m) => p.Location = m;
                case PrinterMeter.PrintTotal:
                    return (p, m) => p.PrintTotal = ReadNumber(m);
                case PrinterMeter.BwTotal:
                    return (p, m) => p.BwTotal = ReadNumber(m);
                case PrinterMeter.ColorTotal:
                    return (p, m) => p.ColorTotal = ReadNumber(m);
                case PrinterMeter.PrintColor:
                    return (p, m) => p.PrintColor = ReadNumber(m);
                case PrinterMeter.PrintBwImpressions:
                    return (p, m) => p.PrintBwImpressions = ReadNumber(m);
                case PrinterMeter.PrintColorLevel1:
                    return (p, m) => p.PrintColorLevel1 = ReadNumber(m);
                case PrinterMeter.PrintColorLevel2:
                    return (p, m) => p.PrintColorLevel2 = ReadNumber(m);
                case PrinterMeter.PrintColorLevel3:
                    return (p, m) => p.PrintColorLevel3 = ReadNumber(m);
                case PrinterMeter.PrintImpressionsTotal:
                    return (p, m) => p.PrintImpressionsTotal = ReadNumber(m);
                case PrinterMeter.PrintColorTotal:
                    return (p, m) => p.PrintColorTotal = ReadNumber(m);
                case PrinterMeter.PrintBwTotal:
                    return (p, m) => p.PrintBwTotal = ReadNumber(m);
                case PrinterMeter.PrintBw:
                    return (p, m) => p.PrintBw = ReadNumber(m);
                case PrinterMeter.CopyTotal:
                    return (p, m) => p.CopyTotal = ReadNumber(m);
                case PrinterMeter.CopyColor:
                    return (p, m) => p.CopyColor = ReadNumber(m);
                case PrinterMeter.CopyBw:
                    return (p, m) => p.CopyBw = ReadNumber(m);
                case PrinterMeter.FaxTotal:
                    return (p, m) => p.FaxTotal = ReadNumber(m);
                case PrinterMeter.FaxColor:
                    return (p, m) => p.FaxColor = ReadNumber(m);
                case PrinterMeter.FaxBw:
                    return (p, m) => p.FaxBw = ReadNumber(m);
                case PrinterMeter.ScanTotal:
                    return (p, m) => p.ScanTotal = ReadNumber(m);
                case PrinterMeter.ScanColor:
                    return (p, m) => p.ScanColor = ReadNumber(m);
                case PrinterMeter.ScanBw:
                    return (p, m) => p.ScanBw = ReadNumber(m);
                case PrinterMeter.TonerLevelBlack:
                    return (p, m) => p.TonerLevelBlack = ReadNumber(m);
                case PrinterMeter.TonerLevelCyan:
                    return (p, m) => p.TonerLevelCyan = ReadNumber(m);
                case PrinterMeter.TonerLevelMagenta:
                    return (p, m) => p.TonerLevelMagenta = ReadNumber(m);
                case PrinterMeter.TonerLevelYellow:
                    return (p, m) => p.TonerLevelYellow = ReadNumber(m);
                case PrinterMeter.Name:
                    return (p, m) => p.Name = m;
                case PrinterMeter.LifeCountA4:
                    return (p, m) => p.LifeCountA4 = ReadNumber(m);
                case PrinterMeter.LifeCountA3:
                    return (p, m) => p.LifeCountA3 = ReadNumber(m);
                case PrinterMeter.DuplexTotal:
                    return (p, m) => p.DuplexTotal = ReadNumber(m);
                case PrinterMeter.DuplexBw:
                    return (p, m) => p.DuplexBw = ReadNumber(m);
                case PrinterMeter.DuplexColor:
                    return (p, m) => p.DuplexColor = ReadNumber(m);
                case PrinterMeter.A3PrintTotal:
                    return (p, m) => p.A3PrintTotal = ReadNumber(m);
                case PrinterMeter.A3PrintBw:
                    return (p, m) => p.A3PrintBw = ReadNumber(m);
                case PrinterMeter.A3PrintColor:
                    return (p, m) => p.A3PrintColor = ReadNumber(m);
                case PrinterMeter.A3CopyTotal:
                    return (p, m) => p.A3CopyTotal = ReadNumber(m);
                case PrinterMeter.A3CopyBw:
                    return (p, m) => p.A3CopyBw = ReadNumber(m);
                case PrinterMeter.A3CopyColor:
                    return (p, m) => p.A3CopyColor = ReadNumber(m);
                // The meter name A5 differs from the target property A5Total; the mapping is by
                // this case, not by matching names.
                case PrinterMeter.A5:
                    return (p, m) => p.A5Total = ReadNumber(m);
                case PrinterMeter.A5Bw:
                    return (p, m) => p.A5Bw = ReadNumber(m);
                case PrinterMeter.A5Color:
                    return (p, m) => p.A5Color = ReadNumber(m);
                case PrinterMeter.TonerMaxCapacityBlack:
                    return (p, m) => p.TonerMaxCapacityBlack = ReadNumber(m);
                case PrinterMeter.TonerMaxCapacityCyan:
                    return (p, m) => p.TonerMaxCapacityCyan = ReadNumber(m);
                case PrinterMeter.TonerMaxCapacityMagenta:
                    return (p, m) => p.TonerMaxCapacityMagenta = ReadNumber(m);
                case PrinterMeter.TonerMaxCapacityYellow:
                    return (p, m) => p.TonerMaxCapacityYellow = ReadNumber(m);
                case PrinterMeter.TonerRemainingPagesBlack:
                    return (p, m) => p.TonerRemainingPagesBlack = ReadNumber(m);
                case PrinterMeter.TonerRemainingPagesCyan:
                    return (p, m) => p.TonerRemainingPagesCyan = ReadNumber(m);
                case PrinterMeter.TonerRemainingPagesMagenta:
                    return (p, m) => p.TonerRemainingPagesMagenta = ReadNumber(m);
                case PrinterMeter.TonerRemainingPagesYellow:
                    return (p, m) => p.TonerRemainingPagesYellow = ReadNumber(m);
                // This writes into the nested Discovery object rather than a direct field. If
                // Discovery is null at call time, the resulting NullReferenceException is caught
                // and reported by Update.
                case PrinterMeter.MacAddress:
                    return (p, m) => p.Discovery.MacAddressData = Str2PhysicalAddress(m);
                case PrinterMeter.PageCount:
                    return (p, m) => p.PageCount = ReadNumber(m);
                case PrinterMeter.PowerOnCount:
                    return (p, m) => p.PowerOnCount = ReadNumber(m);
                case PrinterMeter.DeviceStatus:
                    return (p, m) => p.DeviceStatus = ReadNumber(m);
                case PrinterMeter.PrinterStatus:
                    return (p, m) => p.PrinterStatus = ReadNumber(m);
                case PrinterMeter.A3FaxBw:
                    return (p, m) => p.A3FaxBw = ReadNumber(m);
                case PrinterMeter.A3FaxColor:
                    return (p, m) => p.A3FaxColor = ReadNumber(m);
                case PrinterMeter.A3FaxMonoOr2Color:
                    return (p, m) => p.A3FaxMonoOr2Color = ReadNumber(m);
                case PrinterMeter.A3ScanBw:
                    return (p, m) => p.A3ScanBw = ReadNumber(m);
                case PrinterMeter.A3ScanColor:
                    return (p, m) => p.A3ScanColor = ReadNumber(m);
                case PrinterMeter.A3ScanMonoOr2Color:
                    return (p, m) => p.A3ScanMonoOr2Color = ReadNumber(m);
                case PrinterMeter.A3CopyMonoOr2Color:
                    return (p, m) => p.A3CopyMonoOr2Color = ReadNumber(m);
                case PrinterMeter.A3PrintMonoOr2Color:
                    return (p, m) => p.A3PrintMonoOr2Color = ReadNumber(m);
                case PrinterMeter.ScanFaxBw:
                    return (p, m) => p.ScanFaxBw = ReadNumber(m);
                case PrinterMeter.ScanFaxColor:
                    return (p, m) => p.ScanFaxColor = ReadNumber(m);
                case PrinterMeter.ScanFaxMonoOr2Color:
                    return (p, m) => p.ScanFaxMonoOr2Color = ReadNumber(m);
                case PrinterMeter.PrintMonoOr2Color:
                    return (p, m) => p.PrintMonoOr2Color = ReadNumber(m);
                case PrinterMeter.CopyMonoOr2Color:
                    return (p, m) => p.CopyMonoOr2Color = ReadNumber(m);
                case PrinterMeter.FaxMonoOr2Color:
                    return (p, m) => p.FaxMonoOr2Color = ReadNumber(m);
                case PrinterMeter.ScanMonoOr2Color:
                    return (p, m) => p.ScanMonoOr2Color = ReadNumber(m);
                case PrinterMeter.Custom1Bw:
                    return (p, m) => p.Custom1Bw = ReadNumber(m);
                case PrinterMeter.Custom12Color:
                    return (p, m) => p.Custom12Color = ReadNumber(m);
                case PrinterMeter.Custom1Color:
                    return (p, m) => p.Custom1Color = ReadNumber(m);
                case PrinterMeter.Custom1Total:
                    return (p, m) => p.Custom1Total = ReadNumber(m);
                case PrinterMeter.Custom2Bw:
                    return (p, m) => p.Custom2Bw = ReadNumber(m);
                case PrinterMeter.Custom22Color:
                    return (p, m) => p.Custom22Color = ReadNumber(m);
                case PrinterMeter.Custom2Color:
                    return (p, m) => p.Custom2Color = ReadNumber(m);
                case PrinterMeter.Custom2Total:
                    return (p, m) => p.Custom2Total = ReadNumber(m);
                // Any meter without a case throws an ArgumentException naming the "meter"
                // parameter. Because this is called from the constructor, the exception aborts
                // construction.
                default:
                    throw new ArgumentException(string.Format("Cannot get setter for field of type {0}", meter),
                                                "meter");
            }


        }
        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// Requires a task of type ForceValue. Construction fails with ArgumentException for any
        /// other task type, and also for a configured meter that SetterForField does not map.
        /// </summary>
        public MeterFromForceValue(PollQuery parent, PollTaskDefinition task)
            : base(parent)
        {

            // The type is checked before GetConfig, so the config is read as ForceValueConfig only
            // for ForceValue tasks. The thrown exception carries no message or parameter name.
            if (task.Type != PollTaskType.ForceValue) throw new ArgumentException();
            var config = task.GetConfig<ForceValueConfig>();

            Name = task.Title;
            ForceValue = config.ForceValue;
            // Resolving the setter at construction means an unsupported meter fails immediately,
            // rather than on each poll.
            Setter = SetterForField(config.Meter);
        }
        #endregion




     


        #region Public
      
        /// <summary>
        /// Applies the configured value to the given printer. It returns true after a successful
        /// assignment and false if the setter threw. Parse failures do not throw; they store 0 or
        /// false, so they still count as success.
        /// </summary>
        public override bool Update(PolledPrinter printer)
        {
            try
            {
                // The inner handler only logs the raw value. The bare throw rethrows the same
                // exception with its stack trace, so the outer handler can report it as an event.
                try
                {
                    Setter(printer, ForceValue);
                }
                catch (Exception)
                {
                    Log.ErrorFormat("Forsing value=[{0}] failed", ForceValue);
                    throw;
                }


                // Reached only when Setter returned without throwing. The reported value is the
                // configured string, not the converted value stored on the printer.
                EventSuccess(Name, "Force Value", ForceValue, "Force Sucessfull successfull, value: {0}", ForceValue);
                return true;
            }
            catch (Exception e)
            {

                // Any exception from the setter, including the one rethrown above, is turned into
                // an error event with its message. The method then returns false instead of
                // propagating it.
                EventError(Name, "Force Value", ForceValue, "Error forcing value: {0}", e.Message);
                return false;
            }



        }
        #endregion
    }
}
