/*
 * Applies a configured integer divisor to one meter that is already on a PolledPrinter, as one
 * step of a polling run. The constructor accepts only ModifyValue task definitions and reads the
 * task's title, its argument string and its target meter. It then picks, once, a delegate that
 * reads that meter, divides it and writes it back. Update runs that delegate, records a success or
 * error event through the PollQuery helpers and reports the outcome as a bool. A meter that is
 * still null when Update runs stays null.
 */
using Agent.Data.CollectedData;
using Lextm.SharpSnmpLib;
using Server.Data.PollTasks;
using Server.Data.PollTasks.Config;
using System;

namespace Agent.SnmpService.Manager.Polling
{
    public class MeterFromModifyValue : PollQuery
    {
        /// <summary>
        /// Raw divisor text from the task config, passed to the setter on every Update and also
        /// used as the Oid and detail text of the events.
        /// </summary>
        protected string ModifyArgumentValue;
        protected string Name;
        /// <summary>
        /// Chosen once in the constructor by SetterForField, so the target meter cannot change
        /// after construction.
        /// </summary>
        protected Action<PolledPrinter, string> Setter;

        /// <summary>
        /// Divides value by the integer in argument and truncates toward zero, because Math.DivRem
        /// drops the remainder: value 1234 with argument "10" gives 123. A null value comes back as
        /// null. Text that does not parse as a long gives a divisor of 1, which leaves the value
        /// unchanged. An argument of "0" makes DivRem throw, and Update reports that as an error.
        /// </summary>
        protected long? ReadDivideBy(string argument, long? value)
        {
            long? ret = value;

            long devideBy = 1;

            // TryParse sets devideBy to 0 when it fails, so the divisor is set back to 1 to keep
            // unparsable input from dividing by zero.
            if (!long.TryParse(argument, out devideBy))
                devideBy = 1;

            if (value.HasValue)
            {
                long rest;
                ret = Math.DivRem(value.Value, devideBy, out rest);
            }

            return ret;
        }

        /// <summary>
        /// Maps each supported meter to a lambda that reads the meter from the printer, divides it
        /// and writes it back to the same property. Any other meter throws, so building the query
        /// fails for an unsupported target.
        /// </summary>
        protected Action<PolledPrinter, string> SetterForField(PrinterMeter meter)
        {
            switch (meter)
            {
                case PrinterMeter.PrintTotal:
                    return (p, m) => p.PrintTotal = ReadDivideBy(m, p.PrintTotal);
                case PrinterMeter.PrintColor:
                    return (p, m) => p.PrintColor = ReadDivideBy(m, p.PrintColor);
                case PrinterMeter.PrintBw:
                    return (p, m) => p.PrintBw = ReadDivideBy(m, p.PrintBw);
                case PrinterMeter.CopyTotal:
                    return (p, m) => p.CopyTotal = ReadDivideBy(m, p.CopyTotal);
                case PrinterMeter.CopyColor:
                    return (p, m) => p.CopyColor = ReadDivideBy(m, p.CopyColor);
                case PrinterMeter.CopyBw:
                    return (p, m) => p.CopyBw = ReadDivideBy(m, p.CopyBw);
                case PrinterMeter.FaxTotal:
                    return (p, m) => p.FaxTotal = ReadDivideBy(m, p.FaxTotal);
                case PrinterMeter.FaxColor:
                    return (p, m) => p.FaxColor = ReadDivideBy(m, p.FaxColor);
                case PrinterMeter.FaxBw:
                    return (p, m) => p.FaxBw = ReadDivideBy(m, p.FaxBw);
                case PrinterMeter.ScanTotal:
                    return (p, m) => p.ScanTotal = ReadDivideBy(m, p.ScanTotal);
                case PrinterMeter.ScanColor:
                    return (p, m) => p.ScanColor = ReadDivideBy(m, p.ScanColor);
                case PrinterMeter.ScanBw:
                    return (p, m) => p.ScanBw = ReadDivideBy(m, p.ScanBw);
                case PrinterMeter.TonerLevelBlack:
                    return (p, m) => p.TonerLevelBlack = ReadDivideBy(m, p.TonerLevelBlack);
                case PrinterMeter.TonerLevelCyan:
                    return (p, m) => p.TonerLevelCyan = ReadDivideBy(m, p.TonerLevelCyan);
                case PrinterMeter.TonerLevelMagenta:
                    return (p, m) => p.TonerLevelMagenta = ReadDivideBy(m, p.TonerLevelMagenta);
                case PrinterMeter.TonerLevelYellow:
                    return (p, m) => p.TonerLevelYellow = ReadDivideBy(m, p.TonerLevelYellow);
                case PrinterMeter.LifeCountA4:
                    return (p, m) => p.LifeCountA4 = ReadDivideBy(m, p.LifeCountA4);
                case PrinterMeter.LifeCountA3:
                    return (p, m) => p.LifeCountA3 = ReadDivideBy(m, p.LifeCountA3);
                case PrinterMeter.DuplexTotal:
                    return (p, m) => p.DuplexTotal = ReadDivideBy(m, p.DuplexTotal);
                case PrinterMeter.DuplexBw:
                    return (p, m) => p.DuplexBw = ReadDivideBy(m, p.DuplexBw);
                case PrinterMeter.DuplexColor:
                    return (p, m) => p.DuplexColor = ReadDivideBy(m, p.DuplexColor);
                case PrinterMeter.A3PrintTotal:
                    return (p, m) => p.A3PrintTotal = ReadDivideBy(m, p.A3PrintTotal);
                case PrinterMeter.A3PrintBw:
                    return (p, m) => p.A3PrintBw = ReadDivideBy(m, p.A3PrintBw);
                case PrinterMeter.A3PrintColor:
                    return (p, m) => p.A3PrintColor = ReadDivideBy(m, p.A3PrintColor);
                case PrinterMeter.A3CopyTotal:
                    return (p, m) => p.A3CopyTotal = ReadDivideBy(m, p.A3CopyTotal);
                case PrinterMeter.A3CopyBw:
                    return (p, m) => p.A3CopyBw = ReadDivideBy(m, p.A3CopyBw);
                case PrinterMeter.A3CopyColor:
                    return (p, m) => p.A3CopyColor = ReadDivideBy(m, p.A3CopyColor);
                // The A5 meter writes to the A5Total property.
                case PrinterMeter.A5:
                    return (p, m) => p.A5Total = ReadDivideBy(m, p.A5Total);
                case PrinterMeter.A5Bw:
                    return (p, m) => p.A5Bw = ReadDivideBy(m, p.A5Bw);
                case PrinterMeter.A5Color:
                    return (p, m) => p.A5Color = ReadDivideBy(m, p.A5Color);
                case PrinterMeter.TonerMaxCapacityBlack:
                    return (p, m) => p.TonerMaxCapacityBlack = ReadDivideBy(m, p.TonerMaxCapacityBlack);
                case PrinterMeter.TonerMaxCapacityCyan:
                    return (p, m) => p.TonerMaxCapacityCyan = ReadDivideBy(m, p.TonerMaxCapacityCyan);
                case PrinterMeter.TonerMaxCapacityMagenta:
                    return (p, m) => p.TonerMaxCapacityMagenta = ReadDivideBy(m, p.TonerMaxCapacityMagenta);
                case PrinterMeter.TonerMaxCapacityYellow:
                    return (p, m) => p.TonerMaxCapacityYellow = ReadDivideBy(m, p.TonerMaxCapacityYellow);
                case PrinterMeter.TonerRemainingPagesBlack:
                    return (p, m) => p.TonerRemainingPagesBlack = ReadDivideBy(m, p.TonerRemainingPagesBlack);
                case PrinterMeter.TonerRemainingPagesCyan:
                    return (p, m) => p.TonerRemainingPagesCyan = ReadDivideBy(m, p.TonerRemainingPagesCyan);
                case PrinterMeter.TonerRemainingPagesMagenta:
                    return (p, m) => p.TonerRemainingPagesMagenta = ReadDivideBy(m, p.TonerRemainingPagesMagenta);
                case PrinterMeter.TonerRemainingPagesYellow:
                    return (p, m) => p.TonerRemainingPagesYellow = ReadDivideBy(m, p.TonerRemainingPagesYellow);
                case PrinterMeter.PageCount:
                    return (p, m) => p.PageCount = ReadDivideBy(m, p.PageCount);
                case PrinterMeter.PowerOnCount:
                    return (p, m) => p.PowerOnCount = ReadDivideBy(m, p.PowerOnCount);
                default:
                    throw new ArgumentException(string.Format("Cannot get setter for field of type {0}",meter),"meter");
            }
        }    	

        /// <summary>
        /// Throws ArgumentException when the definition is not a ModifyValue task, and also when
        /// its meter has no setter.
        /// </summary>
        public MeterFromModifyValue(PollQuery parent, PollTaskDefinition task)
            : base(parent)
        {
            if (task.Type != PollTaskType.ModifyValue)
                throw new ArgumentException();

            var config = task.GetConfig<ModifyValueConfig>();

            Name = task.Title;
            ModifyArgumentValue = config.ModifyArgumentValue;
            Setter = SetterForField(config.Meter);
        }

        /// <summary>
        /// Returns true once the meter has been divided. It returns false after logging and
        /// recording an error event if anything throws, such as a zero divisor.
        /// </summary>
        public override bool Update(PolledPrinter printer)
        {
            try
            {
                try
                {
                    Setter(printer, ModifyArgumentValue);
                }
                catch (Exception)
                {
                    // Logs the failing argument and rethrows, so the outer handler still turns the
                    // same exception into a user-visible error event.
                    Log.ErrorFormat("Modifing Argument=[{0}] failed", ModifyArgumentValue);
                    throw;
                }

                // The string overload of EventSuccess places the argument in the event's Oid slot.
                EventSuccess(Name, "Modify Value", ModifyArgumentValue,
                    "ModifyValue Sucessfull, argument: {0}", ModifyArgumentValue
                );
                return true;
            }
            catch (Exception ex)
            {
                EventError(Name, "Modify Value", ModifyArgumentValue,
                    "Error Modifyieng value: {0}", ex.Message
                );
                return false;
            }
        }
    }
}
