/*
 * Polls one configured SNMP OID on a printer and stores the decoded value in one field of a
 * PolledPrinter. The constructor reads a MeterFromOidConfig from the task definition and parses
 * the OID. It also picks, once, a setter delegate for the configured meter and, for some meters, a
 * delegate that sets the include-in-totals flag. Update then only applies the optional model
 * filter, sets that flag, sends the query and hands the response to the setter. The Read helpers
 * decode the response's first variable by its SNMP type, and Update turns any exception into an
 * error event and a false result.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Agent.Data.CollectedData;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Server.Data.PollTasks;
using Server.Data.PollTasks.Config;

namespace Agent.SnmpService.Manager.Polling
{
    /// <summary>
    /// One instance serves one MeterFromOid poll task; every per-meter decision is made in the
    /// constructor, so Update does no lookup on the meter kind.
    /// </summary>
    public class MeterFromOidQuery : PollQuery {
        /// <summary>
        /// Parsed from the config string once in the constructor and reused for every Update and
        /// every event report.
        /// </summary>
        protected ObjectIdentifier Oid;
        /// <summary>
        /// Taken from the task title and used only as the label on warning, error and success
        /// events.
        /// </summary>
        protected string Name;
        /// <summary>
        /// Regular expression tested against the printer model; null turns the filter off, so every
        /// printer passes.
        /// </summary>
        protected string ModelMatcher;
        /// <summary>
        /// Written to the printer through IncludeInTotalsSetter on each Update, before the query
        /// runs.
        /// </summary>
        protected bool IncludeInTotals;

        /// <summary>
        /// Never null after construction, because SetterForField throws for any meter it does not
        /// map.
        /// </summary>
        protected Action<PolledPrinter, ISnmpMessage> Setter;
        /// <summary>
        /// Null for every meter outside the eight that IncludeInTotalsSetterAction handles; Update
        /// checks for null before calling it.
        /// </summary>
        protected Action<PolledPrinter, bool> IncludeInTotalsSetter;

        /// <summary>
        /// Exactly six raw bytes are taken as a binary hardware address and returned as they are.
        /// Any other length is decoded as ASCII text and passed to the base class's string
        /// overload. For example, a 17-byte value is handled as text, not as bytes.
        /// </summary>
        protected byte[] Str2PhysicalAddress(OctetString str)
        {
            return str.GetRaw ().Length == 6 ? str.GetRaw () : base.Str2PhysicalAddress(str.ToString (Encoding.ASCII));
        }

        /// <summary>
        /// Reads only the first variable of the response; LINQ First throws
        /// InvalidOperationException when the PDU has no variables. Only OctetString values are
        /// accepted; any other SNMP type raises ArgumentException naming that type.
        /// </summary>
        protected byte[] ReadPhysicalAddress(ISnmpMessage message, bool inTotals = false)
        {
            var variable = (from v in message.Pdu.Variables select v).First();
            switch (variable.Data.TypeCode) {
                case SnmpType.OctetString: {
                    var d = (OctetString) variable.Data;
                    return Str2PhysicalAddress(d);
                }
                default:
                    throw new ArgumentException(string.Format("Expected string, found value of type {0}", variable.Data.TypeCode));
            }
        }

        /// <summary>
        /// Accepts only an OctetString, decoded as ASCII; any other type throws ArgumentException,
        /// which surfaces through the setter in Update.
        /// </summary>
        protected string ReadText (ISnmpMessage message, bool inTotals = false)
        {
            var variable = message.Pdu.Variables.First();
			switch (variable.Data.TypeCode) {
			case SnmpType.OctetString:
				return  ((OctetString)variable.Data).ToString(Encoding.ASCII);
			default:
				throw new ArgumentException(string.Format("Expected string, found value of type {0}", variable.Data.TypeCode));
			}
        }

        /// <summary>
        /// Widens every accepted SNMP numeric type to long. Counter32 fits without loss and
        /// Integer32 keeps its sign. In the default unchecked context, a Counter64 above
        /// long.MaxValue comes out negative. Text values must parse as a 32-bit int: "12345" gives
        /// 12345, while "12,345" or "5000000000" fail and throw ArgumentException.
        /// </summary>
        protected long ReadNumber (ISnmpMessage message, bool inTotals = false) {
            var variable = (from v in message.Pdu.Variables select v).First ();
            switch (variable.Data.TypeCode) {
                case SnmpType.Counter32:
                    return ((Counter32)variable.Data).ToUInt32();
                case SnmpType.Counter64:
                    return (long) ((Counter64) variable.Data).ToUInt64();
                case SnmpType.Integer32:
                    return ((Integer32)variable.Data).ToInt32();
                case SnmpType.OctetString: {
                    var str = ((OctetString) variable.Data).ToString (Encoding.ASCII);
                    int parsedValue;
                    if (int.TryParse (str, out parsedValue))
                        return parsedValue;
                    else
                        throw new ArgumentException (string.Format ("Expected number, found string '{0}'", str));
                }
                default:
                    throw new ArgumentException (string.Format ("Expected number, found value of type {0}", variable.Data.TypeCode));
            }
        }

        /// <summary>
        /// Only the fax, scan, A3 print and A3 copy colour/black-and-white meters carry an
        /// included-in-totals flag; every other meter falls through to null, meaning there is no
        /// flag to set.
        /// </summary>
        protected Action<PolledPrinter, bool> IncludeInTotalsSetterAction(PrinterMeter meter) {
            switch (meter) {
                case PrinterMeter.FaxColor:
                    return (p, i) => p.FaxColorIncludedInTotals = i;
                case PrinterMeter.FaxBw:
                    return (p, i) => p.FaxBwIncludedInTotals = i;
                case PrinterMeter.ScanColor:
                    return (p, i) => p.ScanColorIncludedInTotals = i;
                case PrinterMeter.ScanBw:
                    return (p, i) => p.ScanBwIncludedInTotals = i;
                case PrinterMeter.A3PrintBw:
                    return (p, i) => p.A3PrintBwIncludedInTotals = i;
                case PrinterMeter.A3PrintColor:
                    return (p, i) => p.A3PrintColorIncludedInTotals = i;
                case PrinterMeter.A3CopyBw:
                    return (p, i) => p.A3CopyBwIncludedInTotals = i;
                case PrinterMeter.A3CopyColor:
                    return (p, i) => p.A3CopyColorIncludedInTotals = i;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Maps the configured meter to a lambda that decodes the response with ReadText,
        /// ReadNumber or ReadPhysicalAddress and assigns the matching printer property. The
        /// constructor builds it once, so decoding rules are fixed for the query's lifetime.
        /// </summary>
        protected Action<PolledPrinter, ISnmpMessage> SetterForField(PrinterMeter meter) {
            switch (meter) {
                case PrinterMeter.Model:
                    return (p, m) => p.Model = ReadText (m);
                case PrinterMeter.SerialNumber:
                    return (p, m) => p.SerialNumber = ReadText (m);
                case PrinterMeter.Location:
                    return (p, m) => p.Location = ReadText (m);
                case PrinterMeter.PrintTotal:
                    return (p, m) => p.PrintTotal = ReadNumber (m);
                case PrinterMeter.BwTotal:
                    return (p, m) => p.BwTotal = ReadNumber (m);
                case PrinterMeter.ColorTotal:
                    return (p, m) => p.ColorTotal = ReadNumber (m);
                case PrinterMeter.PrintColor:
                    return (p, m) => p.PrintColor = ReadNumber (m);
                case PrinterMeter.PrintBwImpressions:
                    return (p, m) => p.PrintBwImpressions = ReadNumber (m);
                case PrinterMeter.PrintColorLevel1:
                    return (p, m) => p.PrintColorLevel1 = ReadNumber (m);
                case PrinterMeter.PrintColorLevel2:
                    return (p, m) => p.PrintColorLevel2 = ReadNumber (m);
                case PrinterMeter.PrintColorLevel3:
                    return (p, m) => p.PrintColorLevel3 = ReadNumber (m);
                case PrinterMeter.PrintImpressionsTotal:
                        return (p, m) => p.PrintImpressionsTotal = ReadNumber (m);
                case PrinterMeter.PrintColorTotal:
                    return (p, m) => p.PrintColorTotal = ReadNumber (m);
                case PrinterMeter.PrintBwTotal:
                    return (p, m) => p.PrintBwTotal = ReadNumber (m);
                case PrinterMeter.PrintBw:
                    return (p, m) => p.PrintBw = ReadNumber (m);
                case PrinterMeter.CopyTotal:
                    return (p, m) => p.CopyTotal = ReadNumber (m);
                case PrinterMeter.CopyColor:
                    return (p, m) => p.CopyColor = ReadNumber (m);
                case PrinterMeter.CopyBw:
                    return (p, m) => p.CopyBw = ReadNumber (m);
                case PrinterMeter.FaxTotal:
                    return (p, m) => p.FaxTotal = ReadNumber (m);
                case PrinterMeter.FaxColor:
                    return (p, m) => p.FaxColor = ReadNumber (m);
                case PrinterMeter.FaxBw:
                    return (p, m) => p.FaxBw = ReadNumber (m);
                case PrinterMeter.ScanTotal:
                    return (p, m) => p.ScanTotal = ReadNumber (m);
                case PrinterMeter.ScanColor:
                    return (p, m) => p.ScanColor = ReadNumber (m);
                case PrinterMeter.ScanBw:
                    return (p, m) => p.ScanBw = ReadNumber (m);
                case PrinterMeter.TonerLevelBlack:
                    return (p, m) => p.TonerLevelBlack = ReadNumber (m);
                case PrinterMeter.TonerLevelCyan:
                    return (p, m) => p.TonerLevelCyan = ReadNumber (m);
                case PrinterMeter.TonerLevelMagenta:
                    return (p, m) => p.TonerLevelMagenta = ReadNumber (m);
                case PrinterMeter.TonerLevelYellow:
                    return (p, m) => p.TonerLevelYellow = ReadNumber (m);
                case PrinterMeter.Name:
                    return (p, m) => p.Name = ReadText (m);
                case PrinterMeter.LifeCountA4:
                    return (p, m) => p.LifeCountA4 = ReadNumber (m);
                case PrinterMeter.LifeCountA3:
                    return (p, m) => p.LifeCountA3 = ReadNumber (m);
                case PrinterMeter.DuplexTotal:
                    return (p, m) => p.DuplexTotal = ReadNumber (m);
                case PrinterMeter.DuplexBw:
                    return (p, m) => p.DuplexBw = ReadNumber (m);
                case PrinterMeter.DuplexColor:
                    return (p, m) => p.DuplexColor = ReadNumber (m);
                case PrinterMeter.A3PrintTotal:
                    return (p, m) => p.A3PrintTotal = ReadNumber (m);
                case PrinterMeter.A3PrintBw:
                    return (p, m) => p.A3PrintBw = ReadNumber (m);
                case PrinterMeter.A3PrintColor:
                    return (p, m) => p.A3PrintColor = ReadNumber (m);
                case PrinterMeter.A3CopyTotal:
                    return (p, m) => p.A3CopyTotal = ReadNumber (m);
                case PrinterMeter.A3CopyBw:
                    return (p, m) => p.A3CopyBw = ReadNumber (m);
                case PrinterMeter.A3CopyColor:
                    return (p, m) => p.A3CopyColor = ReadNumber (m);
                // The A5 meter writes the printer's A5Total property, not a property named A5.
                case PrinterMeter.A5:
                    return (p, m) => p.A5Total = ReadNumber (m);
                case PrinterMeter.A5Bw:
                    return (p, m) => p.A5Bw = ReadNumber (m);
                case PrinterMeter.A5Color:
                    return (p, m) => p.A5Color = ReadNumber (m);
                case PrinterMeter.TonerMaxCapacityBlack:
                    return (p, m) => p.TonerMaxCapacityBlack = ReadNumber (m);
                case PrinterMeter.TonerMaxCapacityCyan:
                    return (p, m) => p.TonerMaxCapacityCyan = ReadNumber (m);
                case PrinterMeter.TonerMaxCapacityMagenta:
                    return (p, m) => p.TonerMaxCapacityMagenta = ReadNumber (m);
                case PrinterMeter.TonerMaxCapacityYellow:
                    return (p, m) => p.TonerMaxCapacityYellow = ReadNumber (m);
                case PrinterMeter.TonerRemainingPagesBlack:
                    return (p, m) => p.TonerRemainingPagesBlack = ReadNumber (m);
                case PrinterMeter.TonerRemainingPagesCyan:
                    return (p, m) => p.TonerRemainingPagesCyan = ReadNumber (m);
                case PrinterMeter.TonerRemainingPagesMagenta:
                    return (p, m) => p.TonerRemainingPagesMagenta = ReadNumber (m);
                case PrinterMeter.TonerRemainingPagesYellow:
                    return (p, m) => p.TonerRemainingPagesYellow = ReadNumber (m);
                case PrinterMeter.MacAddress:
                    // The hardware address goes onto the printer's Discovery object, not onto the
                    // printer's own fields.
                    return (p, m) => p.Discovery.MacAddressData = ReadPhysicalAddress (m);
                case PrinterMeter.PageCount:
                    return (p, m) => p.PageCount = ReadNumber (m);
                case PrinterMeter.PowerOnCount:
                    return (p, m) => p.PowerOnCount = ReadNumber (m);
                case PrinterMeter.DeviceStatus:
                    return (p, m) => p.DeviceStatus = ReadNumber (m);
                case PrinterMeter.PrinterStatus:
                    return (p, m) => p.PrinterStatus = ReadNumber (m);
                case PrinterMeter.A3FaxBw:
                    return (p, m) => p.A3FaxBw = ReadNumber (m);
                case PrinterMeter.A3FaxColor:
                    return (p, m) => p.A3FaxColor = ReadNumber (m);
                case PrinterMeter.A3FaxMonoOr2Color:
                    return (p, m) => p.A3FaxMonoOr2Color = ReadNumber (m);
                case PrinterMeter.A3ScanBw:
                    return (p, m) => p.A3ScanBw = ReadNumber (m);
                case PrinterMeter.A3ScanColor:
                    return (p, m) => p.A3ScanColor = ReadNumber (m);
                case PrinterMeter.A3ScanMonoOr2Color:
                    return (p, m) => p.A3ScanMonoOr2Color = ReadNumber (m);
                case PrinterMeter.A3CopyMonoOr2Color:
                    return (p, m) => p.A3CopyMonoOr2Color = ReadNumber (m);
                case PrinterMeter.A3PrintMonoOr2Color:
                    return (p, m) => p.A3PrintMonoOr2Color = ReadNumber (m);
                case PrinterMeter.ScanFaxBw:
                    return (p, m) => p.ScanFaxBw = ReadNumber (m);
                case PrinterMeter.ScanFaxColor:
                    return (p, m) => p.ScanFaxColor = ReadNumber (m);
                case PrinterMeter.ScanFaxMonoOr2Color:
                    return (p, m) => p.ScanFaxMonoOr2Color = ReadNumber (m);
                case PrinterMeter.PrintMonoOr2Color:
                    return (p, m) => p.PrintMonoOr2Color = ReadNumber (m);
                case PrinterMeter.CopyMonoOr2Color:
                    return (p, m) => p.CopyMonoOr2Color = ReadNumber (m);
                case PrinterMeter.FaxMonoOr2Color:
                    return (p, m) => p.FaxMonoOr2Color = ReadNumber (m);
                case PrinterMeter.ScanMonoOr2Color:
                    return (p, m) => p.ScanMonoOr2Color = ReadNumber (m);
                case PrinterMeter.Custom1Bw:
                    return (p, m) => p.Custom1Bw = ReadNumber (m);
                case PrinterMeter.Custom12Color:
                    return (p, m) => p.Custom12Color = ReadNumber (m);
                case PrinterMeter.Custom1Color:
                    return (p, m) => p.Custom1Color = ReadNumber (m);
                case PrinterMeter.Custom1Total:
                    return (p, m) => p.Custom1Total = ReadNumber (m);
                case PrinterMeter.Custom2Bw:
                    return (p, m) => p.Custom2Bw = ReadNumber (m);
                case PrinterMeter.Custom22Color:
                    return (p, m) => p.Custom22Color = ReadNumber (m);
                case PrinterMeter.Custom2Color:
                    return (p, m) => p.Custom2Color = ReadNumber (m);
                case PrinterMeter.Custom2Total:
                    return (p, m) => p.Custom2Total = ReadNumber (m);
                // An unmapped meter throws a bare ArgumentException here, which makes the
                // constructor fail, so no query object exists for it.
                default:
                    throw new ArgumentException ();
            }
        }

        /// <summary>
        /// Builds the query from a task definition and hands the parent to the base class.
        /// </summary>
        public MeterFromOidQuery(PollQuery parent, PollTaskDefinition task) : base (parent) {
            // Rejects any task that is not a MeterFromOid task before its config is read as
            // MeterFromOidConfig.
            if (task.Type != PollTaskType.MeterFromOid)
                throw new ArgumentException ();

            var config = task.GetConfig<MeterFromOidConfig> ();
            Oid = new ObjectIdentifier (config.Oid);
            ModelMatcher = config.ModelMatcher;
            IncludeInTotals = config.IncludeInTotals;
            Name = task.Title;

            // SetterForField throws for unsupported meters, so construction fails here rather than
            // on the first poll.
            Setter = SetterForField (config.Meter);
            IncludeInTotalsSetter = IncludeInTotalsSetterAction(config.Meter);
        }

        /// <summary>
        /// Regex.IsMatch searches anywhere in the model and ignores case unless the pattern is
        /// anchored. For example, a matcher "abc" passes a model "Xabc 100" and "ABC". A null model
        /// or an invalid pattern throws, and Update catches that.
        /// </summary>
        protected bool ModelMatcherPasses(PolledPrinter printer) {
            if (ModelMatcher != null) {
                var isMatch = Regex.IsMatch (printer.Model, ModelMatcher, RegexOptions.IgnoreCase);
                if (!isMatch)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the model filter, sets the totals flag, queries the OID and stores the decoded
        /// value. Any failure becomes an error event and a false result instead of an exception.
        /// </summary>
        public override bool Update (PolledPrinter printer)
        {
            try {
                try
                {
                    // A model that does not match skips this meter with a warning event, without
                    // querying the device.
                    if (!ModelMatcherPasses(printer))
                    {
                        EventWarning(Name, "Meter", Oid, "Model {0} does not match {1}, skipped", printer.Model, ModelMatcher);
                        // A skipped printer still reports true unless its model is exactly "N/A",
                        // so a filtered meter does not count as a failure.
                        return printer.Model != "N/A";
                    }
                }
                catch (Exception ex)
                {
                    // A matcher that throws is only reported; execution continues as though the
                    // model had matched, so the query still runs.
                    EventError(Name, "Meter", Oid, "Error in matcher: {0}", ex.Message);
                }

                // The flag is written before the query, so it is set even when the query or the
                // decoding later fails.
                if (IncludeInTotalsSetter != null)
                    IncludeInTotalsSetter(printer, IncludeInTotals);
                
                // A fresh query object is created on every Update from the printer's discovery
                // data.
                var query = SnmpQuery.Factory.Create (printer.Discovery);
                var queryResponse = query.Query (Oid);
                try
                {
                    // Decoding errors from the Read helpers surface here and are handled by the
                    // catch below.
                    Setter (printer, queryResponse);
                }
                catch (Exception)
                {
                    // Logs the PDU, its type, and the first variable with its data type and data
                    // to show why decoding failed, then rethrows.
                    Log.ErrorFormat("Value pdu = {0}", queryResponse.Pdu.ToString());
                    Log.ErrorFormat("Value pdu type = {0}", queryResponse.Pdu.TypeCode);
                    Log.ErrorFormat("Value var = {0}", queryResponse.Pdu.Variables[0]);
                    Log.ErrorFormat("Value var type = {0}", queryResponse.Pdu.Variables[0].Data.TypeCode);
                    Log.ErrorFormat("Value var data = {0}", queryResponse.Pdu.Variables[0].Data.ToString());
                    // Rethrowing hands the failure to the outer handler, which emits the error
                    // event and returns false.
                    throw;
                }
                // The success event formats the whole response message as its value, not the
                // decoded number or text.
                EventSuccess (Name, "Meter", Oid, "Query successfull, value: {0}", queryResponse);
                return true;
            } catch (Exception ex) {
                // Covers failures from creating or sending the query and the rethrown decoding
                // errors; the caller sees false.
                EventError (Name, "Meter", Oid, "Error querying oid: {0}", ex.Message);
                return false;
            }
        }
    }
}
