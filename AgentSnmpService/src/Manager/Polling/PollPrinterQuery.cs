/*
 * Polls one networked printer over SNMP and fills a PolledPrinter with its manufacturer, supplies,
 * trays, covers, alerts, counters and identity fields, read mostly from the Printer MIB subtree
 * 1.3.6.1.2.1.43. Update runs a fixed sequence of steps. The table steps walk a subtree, group the
 * returned variables by their row suffix and build one object per row with a matching Read method.
 * UpdateStandardFields then reads single values and maps toner levels from the supplies already
 * stored on the printer. User tasks run next; then colour fields are cleared on monochrome devices
 * and arithmetic rules fill in missing counters. Several steps set the shared UpdateSuccess flag,
 * which Update returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agent.Data.CollectedData;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Server.Data.PollTasks;
using System.Diagnostics;
using System.Net.NetworkInformation;
using _valrevel.SnmpReportDto;

namespace Agent.SnmpService.Manager.Polling
{
    /// <summary>
    /// Each SNMP step creates its own SnmpQuery from printer.Discovery and catches its own
    /// exceptions, so one unreadable table or badly typed value does not stop the steps after it.
    /// </summary>
    public class PollPrinterQuery : PollQuery
    {
        #region Fields

        /// <summary>
        /// Static, so one map from OID prefix to manufacturer name is shared by every instance.
        /// Each constructor call replaces it through UpdateVendorsList, and the instance built last
        /// decides what all of them see.
        /// </summary>
        private static Dictionary<string, string> _vendors;

        /// <summary>
        /// Tasks built from the definitions whose type is neither ForceValue nor ModifyValue.
        /// PollQuery.CreateTaskFor creates each one with this instance passed in, and
        /// UpdateUserTasks runs them.
        /// </summary>
        protected List<PollQuery> UserTasks;
        /// <summary>
        /// ForceValue definitions only. They run after the plain user tasks, so they see whatever
        /// values those tasks left on the printer.
        /// </summary>
        protected List<PollQuery> UserForceValues;
        /// <summary>
        /// ModifyValue definitions only. They run last of the three task lists, after both the
        /// plain and the ForceValue tasks.
        /// </summary>
        protected List<PollQuery> UserModifyValues;

        #endregion

        #region Properties

        /// <summary>
        /// Only the constructor sets this to false; everywhere else it can only become true. That
        /// happens on a successful name, model, serial or technology read, on a toner supply match,
        /// or when any user task returns true. Nothing resets it between calls, so a later Update
        /// on the same instance returns true if an earlier one succeeded.
        /// </summary>
        public bool UpdateSuccess { get; protected set; }

        /// <summary>
        /// Colorant table root and two of its columns. ReadColorants walks the root, and
        /// ReadColorant sorts each variable into a field by the column OID it is a child of.
        /// </summary>
        protected readonly ObjectIdentifier ColorantRoot = new ObjectIdentifier("1.3.6.1.2.1.43.12");
        protected readonly ObjectIdentifier ColorantMarkerIndex = new ObjectIdentifier("1.3.6.1.2.1.43.12.1.1.2");
        protected readonly ObjectIdentifier ColorantValue = new ObjectIdentifier("1.3.6.1.2.1.43.12.1.1.4");

        /// <summary>
        /// Supply table root and the columns ReadSupply recognises. Variables from any other column
        /// of the walk are returned by the query but ignored.
        /// </summary>
        protected readonly ObjectIdentifier SupplyRoot = new ObjectIdentifier("1.3.6.1.2.1.43.11");
        protected readonly ObjectIdentifier SupplyColorantIndex = new ObjectIdentifier("1.3.6.1.2.1.43.11.1.1.3");
        protected readonly ObjectIdentifier SupplyType = new ObjectIdentifier("1.3.6.1.2.1.43.11.1.1.5");
        protected readonly ObjectIdentifier SupplyDescription = new ObjectIdentifier("1.3.6.1.2.1.43.11.1.1.6");
        protected readonly ObjectIdentifier SupplyUnits = new ObjectIdentifier("1.3.6.1.2.1.43.11.1.1.7");
        protected readonly ObjectIdentifier SupplyMaxCapacity = new ObjectIdentifier("1.3.6.1.2.1.43.11.1.1.8");
        protected readonly ObjectIdentifier SupplyLevel = new ObjectIdentifier("1.3.6.1.2.1.43.11.1.1.9");

        /// <summary>
        /// Alert table root and its columns. ReadAllert matches walked variables against these
        /// column OIDs, and the single-value alert getters further down query them exactly as
        /// declared.
        /// </summary>
        protected readonly ObjectIdentifier AlertsRoot = new ObjectIdentifier("1.3.6.1.2.1.43.18");
        protected readonly ObjectIdentifier AlertSeverityLevel = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.2");
        protected readonly ObjectIdentifier AlertTrainingLevel = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.3");
        protected readonly ObjectIdentifier AlertGroup = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.4");
        protected readonly ObjectIdentifier AlertGroupIndex = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.5");
        protected readonly ObjectIdentifier AlertLocation = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.6");
        protected readonly ObjectIdentifier AlertCode = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.7");
        protected readonly ObjectIdentifier AlertDescription = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.8");
        protected readonly ObjectIdentifier AlertTime = new ObjectIdentifier("1.3.6.1.2.1.43.18.1.1.9");

        /// <summary>
        /// Single values read once per poll through the Get methods. PageCount and PowerOnCount
        /// carry a fixed instance suffix, so only that one row is read. UpdateAlerts reads
        /// SysUpTimeCount; DeviceStatus and PrinterStatus come from the 1.3.6.1.2.1.25 subtree.
        /// </summary>
        protected readonly ObjectIdentifier PageCount = new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.4.1.1");
        protected readonly ObjectIdentifier PowerOnCount = new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.5.1.1");
        protected readonly ObjectIdentifier SysUpTimeCount = new ObjectIdentifier("1.3.6.1.2.1.1.3.0");
        protected readonly ObjectIdentifier DeviceStatus = new ObjectIdentifier("1.3.6.1.2.1.25.3.2.1.5.1");
        protected readonly ObjectIdentifier PrinterStatus = new ObjectIdentifier("1.3.6.1.2.1.25.3.5.1.1.1");

        /// <summary>
        /// InputRoot names the table itself, one arc deeper than SupplyRoot or ColorantRoot name
        /// theirs. So the same skip of root.Length + 3 arcs lands past the device index, on the row
        /// index.
        /// </summary>
        protected readonly ObjectIdentifier InputRoot = new ObjectIdentifier("1.3.6.1.2.1.43.8.2");
        protected readonly ObjectIdentifier InputDescription = new ObjectIdentifier("1.3.6.1.2.1.43.8.2.1.18");
        protected readonly ObjectIdentifier InputMedia = new ObjectIdentifier("1.3.6.1.2.1.43.8.2.1.12");
        protected readonly ObjectIdentifier InputMaxCapacity = new ObjectIdentifier("1.3.6.1.2.1.43.8.2.1.9");
        protected readonly ObjectIdentifier InputCurrentCapacity = new ObjectIdentifier("1.3.6.1.2.1.43.8.2.1.10");
        protected readonly ObjectIdentifier InputUnits = new ObjectIdentifier("1.3.6.1.2.1.43.8.2.1.8");
        protected readonly ObjectIdentifier InputStatus = new ObjectIdentifier("1.3.6.1.2.1.43.8.2.1.11");

        /// <summary>
        /// Output tray table root and columns. The layout matches the input tray table, and
        /// ReadOutputTray reads them.
        /// </summary>
        protected readonly ObjectIdentifier OutputRoot = new ObjectIdentifier("1.3.6.1.2.1.43.9.2");
        protected readonly ObjectIdentifier OutputMaxCapacity = new ObjectIdentifier("1.3.6.1.2.1.43.9.2.1.4");
        protected readonly ObjectIdentifier OutputDescription = new ObjectIdentifier("1.3.6.1.2.1.43.9.2.1.12");
        protected readonly ObjectIdentifier OutputRemainingCapacity = new ObjectIdentifier("1.3.6.1.2.1.43.9.2.1.5");
        protected readonly ObjectIdentifier OutputUnits = new ObjectIdentifier("1.3.6.1.2.1.43.9.2.1.3");
        protected readonly ObjectIdentifier OutputDelivery = new ObjectIdentifier("1.3.6.1.2.1.43.9.2.1.20");
        protected readonly ObjectIdentifier OutputStatus = new ObjectIdentifier("1.3.6.1.2.1.43.9.2.1.6");

        /// <summary>
        /// Cover table root and its description and status columns, read by ReadCover. The root has
        /// the same depth as the tray roots.
        /// </summary>
        protected readonly ObjectIdentifier CoverRoot = new ObjectIdentifier("1.3.6.1.2.1.43.6.1");
        protected readonly ObjectIdentifier CoverDescription = new ObjectIdentifier("1.3.6.1.2.1.43.6.1.1.2");
        protected readonly ObjectIdentifier CoverStatus = new ObjectIdentifier("1.3.6.1.2.1.43.6.1.1.3");
        
        /// <summary>
        /// Single-instance OIDs. GetPrinterName and GetPrinterModel both read PrinterName, and
        /// GetPrinterSerialNumber reads PrinterSerialNumber.
        /// </summary>
        protected readonly ObjectIdentifier PrinterName = new ObjectIdentifier("1.3.6.1.2.1.43.5.1.1.16.1");
        protected readonly ObjectIdentifier PrinterSerialNumber = new ObjectIdentifier("1.3.6.1.2.1.43.5.1.1.17.1");


        protected readonly ObjectIdentifier PrinterCurrentOperator = new ObjectIdentifier("1.3.6.1.2.1.43.5.1.1.4");
        protected readonly ObjectIdentifier PrinterServicePerson = new ObjectIdentifier("1.3.6.1.2.1.43.5.1.1.5");
        
        /*Sluzy do odroznienia drukarki monochromatycznej od kolorowej*/
        protected readonly ObjectIdentifier PrinterMarkerTechnology = new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.2.1.1");

        protected readonly ObjectIdentifier PrinterColorantMarkerIndex = new ObjectIdentifier("1.3.6.1.2.1.43.12.1.1.2.1");

        /// <summary>
        /// GetColorantCount walks this column. The largest value across its rows becomes the
        /// colorant count that decides IsColor.
        /// </summary>
        protected readonly ObjectIdentifier MarkerProcessColorants = new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.6.1");

        #endregion

        #region Ctor

        /// <summary>
        /// Splits the task definitions into three lists by type, so each definition lands in
        /// exactly one of them, then rebuilds the shared vendor map. A null userTasks or vendors
        /// argument makes the constructor throw.
        /// </summary>
        public PollPrinterQuery(List<PollTaskDefinition> userTasks, Dictionary<string, string> vendors)
        {
            UpdateSuccess = false;
            InitializeUserTasks(userTasks);
            InitializeUserForceTasks(userTasks);
            InitializeUserModifyValueTasks(userTasks);
            // Replaces the static map for every instance, not only this one.
            UpdateVendorsList(vendors);
        }

        #endregion
        
        #region Protected members

        /// <summary>
        /// Wraps the shared static field. UpdateVendor reads through it, while UpdateVendorsList
        /// writes the field directly.
        /// </summary>
        protected static Dictionary<string, string> Vendors
        {
            get
            {
                return _vendors;
            }
            set
            {
                _vendors = value;
            }
        }

        /// <summary>
        /// Compares dot-separated arcs rather than characters, so a prefix matches only on whole
        /// arcs. For example, 1.3.6.1.4.1.123 matches 1.3.6.1.4.1.123.5.2 but not
        /// 1.3.6.1.4.1.1234.5, which a plain string prefix test would accept. A null oid throws.
        /// </summary>
        protected bool IsOidPrefix(string oid, string prefix)
        {
            string[] oidParts = oid.Split('.');
            string[] prefixParts = prefix.Split('.');

            // A prefix with more arcs than the OID can never match. Returning here also keeps
            // oidParts[i] in range in the lambda below.
            if (prefixParts.Length > oidParts.Length)
                return false;

            // True when no arc at the prefix's positions differs, so an OID equal to the prefix
            // also matches.
            return !prefixParts.Where((t, i) => t != oidParts[i]).Any();
        }

        /// <summary>
        /// Finds the manufacturer by testing each vendor prefix against the device's sysObjectID.
        /// If several prefixes match, the first one the dictionary enumerates wins; no match logs a
        /// warning and stores Unknown. This step has no try: a null SysObjectId with a non-empty
        /// map makes IsOidPrefix throw, and the exception leaves Update.
        /// </summary>
        protected void UpdateVendor(PolledPrinter printer)
        {
            var vendor = Vendors.Where(m => IsOidPrefix(printer.Discovery.SysObjectId, m.Key)).Select(m => m.Value).
               FirstOrDefault();

            if (vendor == null)
            {
                Log.WarnFormat("Unknown printer type {0}", printer.Discovery.SysObjectId);
                EventWarning("Manufacturer", "System", null, "Unknown manufacturer for printer: {0}", printer.Discovery.SysObjectId);
            }
            else
                EventSuccess("Manufacturer", "System", (string)null, "Manufacturer is: {0}", vendor);

            printer.Manufacturer = vendor ?? "Unknown";
        }

        /// <summary>
        /// Builds one colorant from the variables of one table row, matching each variable to a
        /// field by its column. A value of the wrong SNMP type throws on the cast. That error is
        /// logged and leaves only that field unset, while the rest of the row is still read.
        /// </summary>
        protected PrinterMarkerColorant ReadColorant(IGrouping<string, Variable> variables)
        {
            var colorant = new PrinterMarkerColorant();

            // Each variable is handled inside its own try, so one bad column cannot discard the
            // others in the same row.
            foreach (var varibale in variables.ToList())
            {
                try
                {
                    var objectIdentifier = varibale.Id;

                    if (objectIdentifier.ChildOf(ColorantMarkerIndex))
                        colorant.MarkerIndex = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(ColorantValue))
                        colorant.Value = ((OctetString)varibale.Data).ToString(Encoding.ASCII);                    
                }
                catch (Exception ex)
                {
                    EventWarning("Colorants", "System", null, "Error reading printer colorants: {0}", ex.Message);
                    Log.Error("Error reading colorants ", ex);
                }
            }

            return colorant;
        }

        /// <summary>
        /// Walks the colorant table and returns one colorant per row, in the order the rows first
        /// appear in the walk. Any failure in the query, the logging or the grouping gives an empty
        /// list, because AddRange runs only after the whole projection has been built.
        /// </summary>
        protected List<PrinterMarkerColorant> ReadColorants(PolledPrinter printer)
        {
            var colorants = new List<PrinterMarkerColorant>();

            try
            {
                // Each table step creates its own query object from the printer's discovery data.
                var snmpQuery = SnmpQuery.Factory.Create(printer.Discovery);
                // The root's arcs are used only for their count, when the variable OIDs are
                // trimmed below.
                var root = ColorantRoot.ToNumerical();
                // Only the first variable of each response is read. A response with no variables
                // throws inside the try, and the whole colorant list is then lost.
                var queryResults = snmpQuery.QueryList(ColorantRoot);
                foreach (var item in queryResults)
                {
                    Log.InfoFormat("Colorant oid {0} value {1}", item.Pdu.Variables[0].Id, item.Pdu.Variables[0].Data);
                }
                
                // Strips the root plus the table, entry and column arcs, leaving the device and
                // row indexes. For 1.3.6.1.2.1.43.12.1.1.4.1.2, the root has 8 arcs and 11 are
                // skipped, so the key becomes 1.2; every column of that row gives the same key.
                var customResults = queryResults
                    .Select(o => o.Pdu.Variables[0])
                    .Select(v => new
                                    {
                                        id = v.Id.ToNumerical()
                                                 .Skip(root.Length + 3)
                                                 .ToArray(),
                                        val = v
                                    }
                    );

                // Joining the remaining arcs with dots keeps rows that differ only in device index
                // in separate groups. GroupBy keeps first-appearance order, and UpdateSupplies
                // depends on that order when it picks colorants by position.
                var processedColorants = customResults
                    .GroupBy(k => string.Join(".", k.id),
                           k => k.val);

                // ReadColorant catches per-variable errors itself, so a bad value never empties
                // the whole list.
                colorants.AddRange(processedColorants.Select(ReadColorant).ToList());
            }
            catch (Exception ex)
            {
                EventWarning("Colorants", "System", null, "Error querying printer colorants: {0}", ex.Message);
                Log.Error("Error querying colorants", ex);
            }

            return colorants;
        }

        /// <summary>
        /// Fills one supply from one row's variables, matching each by column. Unlisted columns are
        /// skipped, and a failed cast loses only that field. Description is decoded from the octet
        /// string as ASCII.
        /// </summary>
        protected PrinterSupply ReadSupply(IGrouping<string, Variable> variables)
        {
            var supply = new PrinterSupply();

            foreach (var varibale in variables.ToList())
            {
                try
                {
                    var objectIdentifier = varibale.Id;

                    if (objectIdentifier.ChildOf(SupplyColorantIndex))
                        supply.ColorantIndex = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(SupplyType))
                        supply.Type = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(SupplyUnits))
                        supply.Units = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(SupplyMaxCapacity))
                        supply.MaxCapacity = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(SupplyDescription))
                        supply.Description = ((OctetString)varibale.Data).ToString(Encoding.ASCII);
                    else if (objectIdentifier.ChildOf(SupplyLevel))
                        supply.Level = ((Integer32)varibale.Data).ToInt32();
                }
                catch (Exception ex)
                {
                    EventWarning("Supplies", "System", null, "Error reading printer supplies: {0}", ex.Message);
                    Log.Error("Error reading supply ", ex);
                }
            }

            return supply;
        }

        /// <summary>
        /// Builds one alert from one row. The Integer32 columns and the ASCII description are read
        /// as in ReadSupply, but AlertTime accepts either an Integer32 or a TimeTicks value.
        /// </summary>
        protected PrinterAlert ReadAllert(IGrouping<string, Variable> variables)
        {
            var alert = new PrinterAlert();

            foreach (var varibale in variables.ToList())
            {
                try
                {
                    var objectIdentifier = varibale.Id;

                    // Set from every variable, recognised or not, to the last arc of its OID,
                    // which is the row index. All variables in a group share that arc, so the
                    // repeated writes agree; an OID ending .1.7 gives 7.
                    alert.AlertIndex = objectIdentifier.ToNumerical()[objectIdentifier.ToNumerical().Length - 1];

                    if (objectIdentifier.ChildOf(AlertSeverityLevel))
                        alert.SeverityLevel = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(AlertTrainingLevel))
                        alert.TrainingLevel = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(AlertGroup))
                        alert.AlertGroup = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(AlertGroupIndex))
                        alert.AlertGroupIndex = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(AlertLocation))
                        alert.AlertLocation = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(AlertCode))
                        alert.AlertCode = ((Integer32)varibale.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(AlertDescription))
                      alert.Description = ((OctetString)varibale.Data).ToString(Encoding.ASCII);
                    
                    else if (objectIdentifier.ChildOf(AlertTime))
                    {
                        // A failed Integer32 cast throws, and the TimeTicks cast is tried instead.
                        // If that fails too, the outer catch logs it and AlertTime stays unset.
                        try
                        {
                            alert.AlertTime = ((Integer32)varibale.Data).ToInt32();
                        }
                        catch (Exception)
                        {
                            alert.AlertTime = ((TimeTicks)varibale.Data).ToUInt32();
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventWarning("Supplies", "System", null, "Error reading printer supplies: {0}", ex.Message);
                    Log.Error("Error reading supply ", ex);
                }
            }

            return alert;
        }

        /// <summary>
        /// Walks the supply table, builds one supply per row, and labels each supply with its
        /// colorant name before storing the list on the printer. On any failure printer.Supplies is
        /// not assigned and keeps whatever it held before the call. The tray and cover steps differ
        /// here: they always assign a list.
        /// </summary>
        protected void UpdateSupplies(PolledPrinter printer)
        {
            try
            {
                var snmpQuery = SnmpQuery.Factory.Create(printer.Discovery);
                // The arc count of the root decides how much of each variable OID is cut off
                // below.
                var root = SupplyRoot.ToNumerical();
                var queryResults = snmpQuery.QueryList(SupplyRoot);
                foreach (var item in queryResults)
                {
                    Log.DebugFormat("Supply oid {0} value {1}", item.Pdu.Variables[0].Id, item.Pdu.Variables[0].Data);
                }
                
                // Same trimming as in ReadColorants. For 1.3.6.1.2.1.43.11.1.1.6.1.3, the 8 root
                // arcs plus 3 more are skipped and the key is 1.3.
                var customResults = queryResults
                    .Select(o => o.Pdu.Variables[0])
                    .Select(v => new
                                    {
                                        id = v.Id.ToNumerical()
                                                 .Skip(root.Length + 3)
                                                 .ToArray(),
                                        val = v
                                    }
                    );

                var processedSupplies = customResults
                    .GroupBy(k => string.Join(".", k.id),
                           k => k.val);

                // Supplies are built in the order their rows first appear, and that order is kept
                // when the list is stored on the printer.
                var supplies = new List<PrinterSupply>();
                supplies.AddRange(processedSupplies.Select(ReadSupply).ToList());

                // A second walk, this time of the colorant table. Its failures are handled inside
                // ReadColorants and give an empty list, which leaves every ColorantValue unset.
                var colorants = ReadColorants(printer);

                foreach (var supply in supplies)
                {
                    Log.DebugFormat("Supply {0} + {1}", supply.Description, supply.ColorantIndex);
                    // ColorantIndex is used as a 1-based position in the colorant list, so index 2
                    // takes colorants[1]. Zero, a negative value or one above the list count
                    // leaves ColorantValue unset. Such a supply then never matches a colour name
                    // in UpdateStandardFields.
                    if (supply.ColorantIndex > 0 && supply.ColorantIndex<= colorants.Count)
                    {
                        supply.ColorantValue = colorants[(supply.ColorantIndex - 1)].Value;
                    }
                }

                foreach (var c in colorants)
                {
                    Log.DebugFormat("Colorant reading {0} + {1}", c.MarkerIndex, c.Value);
                }
                
                // Assigned only after all parsing has succeeded. UpdateStandardFields reads this
                // list.
                printer.Supplies = supplies;
            }
            catch (Exception ex)
            {
                EventWarning("Supplies", "System", null, "Error querying printer supplies: {0}", ex.Message);
                Log.Error("Error querying supplies", ex);
            }
        }

        /// <summary>
        /// Walks the alert table into one alert per row, then reads sysUpTime with the same query
        /// object. If the walk or the grouping throws, neither Alerts nor SysUptime is assigned.
        /// </summary>
        protected void UpdateAlerts(PolledPrinter printer)
        {
            try
            {
                var snmpQuery = SnmpQuery.Factory.Create(printer.Discovery);
                var root = AlertsRoot.ToNumerical();
                var queryResults = snmpQuery.QueryList(AlertsRoot);

                // Same key rule as for supplies: root 1.3.6.1.2.1.43.18 has 8 arcs, 11 are
                // skipped, and the device and row indexes remain.
                var customResults = queryResults
                    .Select(o => o.Pdu.Variables[0])
                    .Select(v => new
                    {
                        id = v.Id.ToNumerical()
                                 .Skip(root.Length + 3)
                                 .ToArray(),
                        val = v
                    }
                    );

                var processedAlerts = customResults
                           .GroupBy(k => string.Join(".", k.id),
                                  k => k.val);

                var alerts = new List<PrinterAlert>();
                alerts.AddRange(processedAlerts.Select(ReadAllert).ToList());

                // GetSysUpTimeCount handles its own failure and returns null, so this line cannot
                // prevent the Alerts assignment below.
                printer.SysUptime = GetSysUpTimeCount(snmpQuery);
                printer.Alerts = alerts;
            }
            catch (Exception ex)
            {
                EventWarning("Alerts", "System", null, "Error querying alerts: {0}", ex.Message);
                Log.Error("Error querying alerts", ex);
            }
        }

        /// <summary>
        /// Unlike the supply and colorant readers, this one receives whole SNMP messages grouped by
        /// row index and reads the first variable of each.
        /// </summary>
        protected PrinterInputTray ReadInputTray(IGrouping<uint, ISnmpMessage> messages)
        {
            var inputTray = new PrinterInputTray();
            // The default that remains when the media column is absent or fails to read. The other
            // fields keep whatever defaults the tray type gives them.
            inputTray.MediaName = "n/a";

            // The group holds the messages for every column of one row. An unrecognised column is
            // ignored.
            foreach (var message in messages)
            {
                try
                {
                    var variable = message.Pdu.Variables[0];
                    var objectIdentifier = variable.Id;
                    if (objectIdentifier.ChildOf(InputDescription))
                        inputTray.Description = ((OctetString)variable.Data).ToString(Encoding.ASCII);
                    else if (objectIdentifier.ChildOf(InputMedia))
                        inputTray.MediaName = ((OctetString)variable.Data).ToString(Encoding.ASCII);
                    else if (objectIdentifier.ChildOf(InputUnits))
                        inputTray.Unit = ((Integer32)variable.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(InputStatus))
                        inputTray.Status = ((Integer32)variable.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(InputMaxCapacity))
                        inputTray.MaxCapacity = ((Integer32)variable.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(InputCurrentCapacity))
                        inputTray.CurrentCapacity = ((Integer32)variable.Data).ToInt32();
                }
                catch (Exception ex)
                {
                    EventWarning("InputTray", "System", null, "Error reading input trays: {0}", ex.Message);
                    Log.Error("Error reading input tray ", ex);
                }
            }

            return inputTray;
        }

        /// <summary>
        /// Always assigns printer.InputTrays, as an empty list when the query or grouping throws
        /// before AddRange. Rows are keyed by row index alone, because the device index is among
        /// the skipped arcs.
        /// </summary>
        protected void UpdateInputTrays(PolledPrinter printer)
        {
            var inputTrays = new List<PrinterInputTray>();

            try
            {
                var snmpQuery = SnmpQuery.Factory.Create(printer.Discovery);
                var root = InputRoot.ToNumerical();
                var queryResults = snmpQuery.QueryList(InputRoot);
                // The group key is the tray's row index, the arc after the table's entry, column
                // and device index.
                var results = queryResults.GroupBy(m => m.Pdu.Variables[0].Id.ToNumerical().Skip(root.Length + 3).First());
                // Each group becomes one tray, in the order its row first appears in the walk.
                inputTrays.AddRange(results.Select(ReadInputTray).ToList());
            }
            catch (Exception ex)
            {
                EventWarning("InputTray", "System", null, "Error querying input trays: {0}", ex.Message);
                Log.Error("Error reading input trays", ex);
            }

            printer.InputTrays = inputTrays;
        }

        /// <summary>
        /// Same pattern as ReadInputTray for the output columns. OutputDelivery is not among the
        /// matched columns, so its values are not stored.
        /// </summary>
        protected PrinterOutputTray ReadOutputTray(IGrouping<uint, ISnmpMessage> messages)
        {
            var outupttTray = new PrinterOutputTray();

            foreach (var message in messages)
            {
                try
                {
                    var variable = message.Pdu.Variables[0];
                    var objectIdentifier = variable.Id;

                    if (objectIdentifier.ChildOf(OutputDescription))
                        outupttTray.Description = ((OctetString)variable.Data).ToString(Encoding.ASCII);
                    else if (objectIdentifier.ChildOf(OutputUnits))
                        outupttTray.Unit = ((Integer32)variable.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(OutputStatus))
                        outupttTray.Status = ((Integer32)variable.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(OutputMaxCapacity))
                        outupttTray.MaxCapacity = ((Integer32)variable.Data).ToInt32();
                    else if (objectIdentifier.ChildOf(OutputRemainingCapacity))
                        outupttTray.RemainingCapacity = ((Integer32)variable.Data).ToInt32();
                }
                catch (Exception ex)
                {
                    EventWarning("OutputTray", "System", null, "Error reading output trays: {0}", ex.Message);
                    Log.Error("Error reading output tray ", ex);
                }
            }

            return outupttTray;
        }

        /// <summary>
        /// Same flow as UpdateInputTrays: the list is assigned even after a failure, in which case
        /// it is empty.
        /// </summary>
        protected void UpdateOutputTrays(PolledPrinter printer)
        {
            var outputTrays = new List<PrinterOutputTray>();

            try
            {
                var snmpQuery = SnmpQuery.Factory.Create(printer.Discovery);

                var root = OutputRoot.ToNumerical();
                var queryResults = snmpQuery.QueryList(OutputRoot);
                // The group key is the tray's row index, the same rule as for the input trays.
                var results = queryResults.GroupBy(m => m.Pdu.Variables[0].Id.ToNumerical().Skip(root.Length + 3).First());
                outputTrays.AddRange(results.Select(ReadOutputTray).ToList());
            }
            catch (Exception ex)
            {
                EventWarning("OutputTray", "System", null, "Error querying output trays: {0}", ex.Message);
                Log.Error("Error querying output trays", ex);
            }

            printer.OutputTrays = outputTrays;
        }

        /// <summary>
        /// Reads description and status for one cover row. Any other column is ignored, and a
        /// failed cast loses only that field.
        /// </summary>
        protected PrinterCover ReadCover(IGrouping<uint, ISnmpMessage> messages)
        {
            var cover = new PrinterCover();

            foreach (var message in messages)
            {
                try
                {
                    var variable = message.Pdu.Variables[0];
                    var objectIdentifier = variable.Id;
                    if (objectIdentifier.ChildOf(CoverDescription))
                        cover.Description = ((OctetString)variable.Data).ToString(Encoding.ASCII);
                    else if (objectIdentifier.ChildOf(CoverStatus))
                        cover.Status = ((Integer32)variable.Data).ToInt32();
                }
                catch (Exception ex)
                {
                    EventWarning("PrinterCover", "System", null, "Error reading printer covers: {0}", ex.Message);
                    Log.Error("Error reading output tray ", ex);
                }
            }

            return cover;
        }

        /// <summary>
        /// Cover rows are keyed by row index, as for the trays. printer.Covers is assigned even
        /// when the query fails, in which case it is an empty list.
        /// </summary>
        protected void UpdateCovers(PolledPrinter printer)
        {
            var covers = new List<PrinterCover>();

            try
            {
                var snmpQuery = SnmpQuery.Factory.Create(printer.Discovery);

                var root = CoverRoot.ToNumerical();
                var queryResults = snmpQuery.QueryList(CoverRoot);
                // For 1.3.6.1.2.1.43.6.1.1.3.1.2, the 9 root arcs plus 3 more (entry, column and
                // device index) are skipped, so the key is 2.
                var results = queryResults.GroupBy(m => m.Pdu.Variables[0].Id.ToNumerical().Skip(root.Length + 3).First());
                covers.AddRange(results.Select(ReadCover).ToList());
            }
            catch (Exception ex)
            {
                EventWarning("PrinterCover", "System", null, "Error querying printer covers: {0}", ex.Message);
                Log.Error("Error querying output trays", ex);
            }

            printer.Covers = covers;
        }

        /// <summary>
        /// Reads the name as ASCII and marks UpdateSuccess. On failure it records an error event
        /// and returns null, and Update later replaces that null with the IP address.
        /// </summary>
        protected string GetPrinterName(SnmpQuery query)
        {
            try
            {
                var result = query.Query(PrinterName).Pdu.Variables[0];
                var name = ((OctetString)result.Data).ToString(Encoding.ASCII);
                EventSuccess("PrinterName", "System", PrinterName, "Valie is {0}", name);
                // One successful identity read is enough to make the whole poll report success.
                UpdateSuccess = true;
                return name;
            }
            catch (Exception ex)
            {
                EventError("PrinterName", "System", PrinterName, "Error querying printer name: {0}", ex.Message);
                Log.Error("Error querying name", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the same OID as GetPrinterName and keeps the text before the first semicolon. For
        /// "Model A;rev 2" the model is "Model A". For ";rev 2" the first piece is blank, so the
        /// full string is kept. Text with no semicolon is returned whole.
        /// </summary>
        protected string GetPrinterModel(SnmpQuery query)
        {
            try
            {
                var result = query.Query(PrinterName).Pdu.Variables[0];
                var fullName = ((OctetString)result.Data).ToString(Encoding.ASCII);
                var splitted = fullName.Split(';');
                if(splitted.Length > 0 && !string.IsNullOrWhiteSpace(splitted[0]))
                {
                    fullName = splitted[0];
                }
                
                EventSuccess("PrinterModel", "System", PrinterName, "Valie is {0}", fullName);
                UpdateSuccess = true;
                return fullName;
            }
            catch (Exception ex)
            {
                EventError("PrinterName", "System", PrinterName, "Error querying printer name: {0}", ex.Message);
                Log.Error("Error querying name", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the serial number as ASCII. On failure it returns null, which Update later
        /// replaces with the MAC address or N/A.
        /// </summary>
        protected string GetPrinterSerialNumber(SnmpQuery query)
        {
            try
            {
                var result = query.Query(PrinterSerialNumber).Pdu.Variables[0];
                var serialNumber = ((OctetString)result.Data).ToString(Encoding.ASCII);
                EventSuccess("SerialNumber", "System", PrinterSerialNumber, "Value is {0}", serialNumber);
                UpdateSuccess = true;
                return serialNumber;
            }
            catch (Exception ex)
            {
                EventError("SerialNumber", "System", PrinterSerialNumber, "Error querying serial number: {0}", ex.Message);
                Log.Error("Error querying sn", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns -1 rather than null on failure, so a failed read and the caller's ?? -1 give the
        /// same value. Failure here is logged as a warning, not an error event.
        /// </summary>
        protected int? GetPrinterTechnology(SnmpQuery query)
        {
            try
            {
                var result = query.Query(PrinterMarkerTechnology).Pdu.Variables[0];
                var technology = ((Integer32)result.Data).ToInt32();
                EventSuccess("PrinterTechnology", "System", PrinterMarkerTechnology, "Value is {0}", technology);
                UpdateSuccess = true;
                return technology;
            }
            catch (Exception ex)
            {
                EventWarning("PrinterTechnology", "System", PrinterMarkerTechnology, "Error querying marker technologu: {0}", ex.Message);
                Log.Error("Error querying printer technology", ex);
                return -1;
            }
        }
        
        /// <summary>
        /// Walks the process-colorant column and returns the largest value across its rows, logging
        /// each one; rows of 4 and 1 give 4. An empty walk makes Max throw, and that, like a
        /// non-Integer32 value, returns null. UpdateStandardFields treats null as colour unknown.
        /// </summary>
        protected int? GetColorantCount(SnmpQuery query)
        {
            try
            {
                var result = query.QueryList(MarkerProcessColorants);
                var res = result.Select(c => c.Pdu.Variables[0]);
                foreach(var x in res)
                {
                    EventSuccess("ColorantCount", "System", x.Id, "Value is {0}", ((Integer32)x.Data).ToInt32());
                }
               
                return res.Max(c => ((Integer32)c.Data).ToInt32());
            }
            catch (Exception ex)
            {
                EventError("ColorantCount", "System", PrinterColorantMarkerIndex, "Error querying color count: {0}", ex.Message);
                Log.Error("Error querying color count", ex);
                return null;
            }
        }

        /// <summary>
        /// Queries the alert severity column OID exactly as declared and returns its Integer32
        /// value, or null on failure. Unlike the identity getters, it leaves UpdateSuccess alone.
        /// </summary>
        protected int? GetAlersSeverityLevel(SnmpQuery query)
        {
            try
            {
                var result = query.Query(AlertSeverityLevel).Pdu.Variables[0];
                var alertSeverityLevel = ((Integer32)result.Data).ToInt32();
                EventSuccess("AlertSeverityLevel", "System", AlertSeverityLevel, "Value is {0}", alertSeverityLevel);
                return alertSeverityLevel;
            }
            catch (Exception ex)
            {
                EventWarning("AlertSeverityLevel", "System", AlertSeverityLevel, "Error querying AlertSeverityLevel: {0}", ex.Message);
                Log.Error("Error querying AlertSeverityLevel", ex);
                return null;
            }
        }
        /// <summary>
        /// Same pattern for the alert description column, decoded as ASCII. A failure here is
        /// recorded as an error event rather than a warning.
        /// </summary>
        protected string GetAlertDescription(SnmpQuery query)
        {
            try
            {
                var result = query.Query(AlertDescription).Pdu.Variables[0];
                var alertDescription = ((OctetString)result.Data).ToString(Encoding.ASCII);
                EventSuccess("AlertDescription", "System", AlertDescription, "Value is {0}", alertDescription);
                return alertDescription;
            }
            catch (Exception ex)
            {
                EventError("AlertDescription", "System", AlertDescription, "Error querying AlertDescription: {0}", ex.Message);
                Log.Error("Error querying AlertDescription", ex);
                return null;
            }
        }
        /// <summary>
        /// Same pattern for the alert group column, returning null on any failure.
        /// </summary>
        protected int? GetAlertGroup(SnmpQuery query)
        {
            try
            {
                var result = query.Query(AlertGroup).Pdu.Variables[0];
                var alertGroup = ((Integer32)result.Data).ToInt32();
                EventSuccess("AlertGroup", "System", AlertGroup, "Value is {0}", alertGroup);
                return alertGroup;
            }
            catch (Exception ex)
            {
                EventWarning("AlertGroup", "System", AlertGroup, "Error querying AlertGroup: {0}", ex.Message);
                Log.Error("Error querying AlertGroup", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Reads a Counter32 and widens its unsigned value to long, so the full 32-bit range fits.
        /// Returns null on failure.
        /// </summary>
        protected long? GetPageCount(SnmpQuery query)
        {
            try
            {
                var result = query.Query(PageCount).Pdu.Variables[0];
                var pageCount = ((Counter32) result.Data).ToUInt32();
                EventSuccess("PageCount", "System", PageCount, "Value is {0}", pageCount);
                return pageCount;
            }
            catch (Exception ex)
            {
                EventWarning("PageCount", "System", PageCount, "Error querying PageCount: {0}", ex.Message);
                Log.Error("Error querying PageCount", ex);
                return null;
            }
        }

        /// <summary>
        /// Same as GetPageCount, for the power-on counter.
        /// </summary>
        protected long? GetPowerOnCount(SnmpQuery query)
        {
            try
            {
                var result = query.Query(PowerOnCount).Pdu.Variables[0];
                var powerOnCount = ((Counter32)result.Data).ToUInt32();
                EventSuccess("PowerOnCount", "System", PowerOnCount, "Value is {0}", powerOnCount);
                return powerOnCount;
            }
            catch (Exception ex)
            {
                EventWarning("PowerOnCount", "System", PowerOnCount, "Error querying PowerOnCount: {0}", ex.Message);
                Log.Error("Error querying PowerOnCount", ex);
                return null;
            }
        }
        /// <summary>
        /// sysUpTime is a TimeTicks value, counted in hundredths of a second. The raw count is
        /// returned without conversion, or null on failure.
        /// </summary>
        protected long? GetSysUpTimeCount(SnmpQuery query)
        {
            try
            {
                var result = query.Query(SysUpTimeCount).Pdu.Variables[0];
                var sysUpTimeCount = ((TimeTicks)result.Data).ToUInt32();
                EventSuccess("SysUpTimeCount", "System", SysUpTimeCount, "Value is {0}", sysUpTimeCount);
                return sysUpTimeCount;
            }
            catch (Exception ex)
            {
                EventWarning("SysUpTimeCount", "System", SysUpTimeCount, "Error querying SysUpTimeCount: {0}", ex.Message);
                Log.Error("Error querying SysUpTimeCount", ex);
                return null;
            }
        }

        /// <summary>
        /// Integer32 status from the 1.3.6.1.2.1.25 subtree, or null on failure.
        /// </summary>
        protected int? GetDeviceStatus(SnmpQuery query)
        {
            try
            {
                var result = query.Query(DeviceStatus).Pdu.Variables[0];
                var deviceStatus = ((Integer32)result.Data).ToInt32();
                EventSuccess("DeviceStatus", "System", DeviceStatus, "Value is {0}", deviceStatus);
                return deviceStatus;
            }
            catch (Exception ex)
            {
                EventWarning("DeviceStatus", "System", DeviceStatus, "Error querying DeviceStatus: {0}", ex.Message);
                Log.Error("Error querying DeviceStatus", ex);
                return null;
            }
        }

        /// <summary>
        /// Same as GetDeviceStatus, for the printer status OID.
        /// </summary>
        protected int? GetPrinterStatus(SnmpQuery query)
        {
            try
            {
                var result = query.Query(PrinterStatus).Pdu.Variables[0];
                var printerStatus = ((Integer32)result.Data).ToInt32();
                EventSuccess("PrinterStatus", "System", PrinterStatus, "Value is {0}", printerStatus);
                return printerStatus;
            }
            catch (Exception ex)
            {
                EventWarning("PrinterStatus", "System", PrinterStatus, "Error querying PrinterStatus: {0}", ex.Message);
                Log.Error("Error querying PrinterStatus", ex);
                return null;
            }
        }

        /// <summary>
        /// Updates the fields from standard.
        /// </summary>
        /// <param name="printer">The printer.</param>
        protected void UpdateStandardFields(PolledPrinter printer)
        {
            try
            {
                // One query object serves every getter below. Each getter catches its own failure,
                // so a single missing OID nulls only its own field.
                var query = SnmpQuery.Factory.Create(printer.Discovery);

                printer.Name = GetPrinterName(query);
                Log.DebugFormat("Name is {0}",printer.Name);
                // A failed model read stores N/A, while a failed name or serial read stays null
                // until Update fills it in.
                printer.Model = GetPrinterModel(query) ?? "N/A";
                Log.DebugFormat("Model is {0}", printer.Model);
                printer.SerialNumber = GetPrinterSerialNumber(query);
                Log.DebugFormat("Sn is {0}", printer.SerialNumber);
                printer.Technology = GetPrinterTechnology(query) ?? -1;
                Log.DebugFormat("Technology is {0} ({1})", printer.Technology, printer.TechnologyText);
                printer.PageCount = GetPageCount(query);
                printer.PowerOnCount = GetPowerOnCount(query);
                printer.DeviceStatus = GetDeviceStatus(query);
                printer.PrinterStatus = GetPrinterStatus(query);
                var colorCount = GetColorantCount(query);
                // More than one colorant means colour: a count of 4 gives true, and 1 or 0 gives
                // false. An unknown count leaves IsColor null.
                if (colorCount.HasValue)
                {
                    printer.IsColor = colorCount > 1 && colorCount.HasValue;
                    Log.DebugFormat("Colorant count is {0}", colorCount);
                }
                else
                {
                    printer.IsColor = null;
                }
                
                // Supply types treated as toner or ink. The enum values are widened to long so
                // that Contains accepts the int Type. The loop below needs printer.Supplies from
                // UpdateSupplies; if it is null, the foreach throws and the catch below skips the
                // rest of this method.
                var tonerTypes = new List<long>() { (long)ConsumableType.Toner, (long)ConsumableType.Ink, (long)ConsumableType.InkCartridge, (long)ConsumableType.InkRibbon, (long)ConsumableType.TonerCartridge };
                // Process supplies
                foreach (var sup in printer.Supplies)
                {
                    Log.DebugFormat("Supply {0}, type = {2}, colorant = {1}, level = {3}", sup.Description, sup.ColorantValue, sup.Type, sup.Level);
                    // Colour names are compared case-sensitively, so "Black" does not match. If
                    // several matching supplies share a colour, the last one in the list
                    // overwrites the earlier ones.
                    if (tonerTypes.Contains(sup.Type) && sup.ColorantValue == "black")
                    {
                        printer.TonerLevelBlack = sup.Percent;
                        printer.TonerRemainingPagesBlack = sup.Level;
                        printer.TonerMaxCapacityBlack = sup.MaxCapacity;
                        UpdateSuccess = true;
                    }
                    if (tonerTypes.Contains(sup.Type) && sup.ColorantValue == "cyan")
                    {
                        printer.TonerLevelCyan = sup.Percent;
                        printer.TonerRemainingPagesCyan = sup.Level;
                        printer.TonerMaxCapacityCyan = sup.MaxCapacity;
                        UpdateSuccess = true;
                    }
                    if (tonerTypes.Contains(sup.Type) && sup.ColorantValue == "magenta")
                    {
                        printer.TonerLevelMagenta = sup.Percent;
                        printer.TonerRemainingPagesMagenta = sup.Level;
                        printer.TonerMaxCapacityMagenta = sup.MaxCapacity;
                        UpdateSuccess = true;
                    }
                    if (tonerTypes.Contains(sup.Type) && sup.ColorantValue == "yellow")
                    {
                        printer.TonerLevelYellow = sup.Percent;
                        printer.TonerRemainingPagesYellow = sup.Level;
                        printer.TonerMaxCapacityYellow = sup.MaxCapacity;
                        UpdateSuccess = true;
                    }
                }

                // Counts the toner and ink supplies whatever their colour name, as a second
                // estimate of the number of colorants.
                var colorantSupplies = printer.Supplies.Count(sup => tonerTypes.Contains(sup.Type));
                Log.DebugFormat("Colorants from 2 sources : model: {0}, colorants from mib: {1}, colorants from supply: {2}", printer.Model, colorCount, colorantSupplies);
                

                //Sprawdzenie czy nie mamy drukarek, ktore zostaly wykryte mylnie, mialy w modelu color, macrO albo consumption control
                if (colorCount != colorantSupplies)
                {
                    //Drukarki o mniej niz 4 rodzajach toneraw nie powinny byc uwzgledniane
                    if(colorantSupplies >= 4)
                    {
                        // When the two counts differ and the supplies show at least four toner or
                        // ink units, IsColor is forced true. A colorCount of 1 with 4 toner
                        // supplies gives true. A colorCount of null with 4 supplies also gives
                        // true, since null differs from 4. With 3 supplies nothing changes.
                        Log.InfoFormat("Altered colorants : model: {0}, colorants from mib: {1}, colorants from supply: {2}", printer.Model, colorCount, colorantSupplies);
                        printer.IsColor = true;
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Errors here are only logged. Fields set before the failing line keep their
                // values.
                Log.ErrorFormat("Error running UpdateStandardFields {0}", printer.Id);
                Log.Error(ex);
            }
        }

        /// <summary>
        /// These are the tasks that are neither ForceValue nor ModifyValue. They run
        /// first among the user tasks.
        /// </summary>
        protected void InitializeUserTasks(List<PollTaskDefinition> definitions)
        {
            // Together the three Initialize filters place every definition type in exactly one
            // list.
            UserTasks = definitions
                .Where(d => d.Type != PollTaskType.ForceValue && d.Type != PollTaskType.ModifyValue)
                .Select(d => PollQuery.CreateTaskFor(this, d)).ToList();
        }

        /// <summary>
        /// Only ForceValue definitions; UpdateUserForceTasks runs them after the plain tasks.
        /// </summary>
        protected void InitializeUserForceTasks(List<PollTaskDefinition> definitions)
        {
            UserForceValues = definitions
                .Where(d => d.Type == PollTaskType.ForceValue)
                .Select(d => PollQuery.CreateTaskFor(this, d)).ToList();
        }

        /// <summary>
        /// Only ModifyValue definitions; UpdateUserModifyValueTasks runs them last of the three
        /// lists.
        /// </summary>
        protected void InitializeUserModifyValueTasks(List<PollTaskDefinition> definitions)
        {
            UserModifyValues = definitions
                .Where(d => d.Type == PollTaskType.ModifyValue)
                .Select(d => PollQuery.CreateTaskFor(this, d)).ToList();
        }

        /// <summary>
        /// Prefixes every key with 1.3.6.1.4.1, so the caller supplies only the part after it: key
        /// 123 becomes 1.3.6.1.4.1.123. The input is a dictionary, so its keys, and the prefixed
        /// keys, cannot repeat, and Add cannot throw on a duplicate.
        /// </summary>
        protected void UpdateVendorsList(Dictionary<string, string> vendors)
        {
            // A new dictionary replaces the shared one, so entries from an earlier instance's map
            // do not carry over.
            _vendors = new Dictionary<string, string>();
            foreach (var vendor in vendors)
                _vendors.Add("1.3.6.1.4.1." + vendor.Key, vendor.Value);
        }

      /// <summary>
      /// Runs every plain user task against the printer. A task that throws is logged by its type
      /// name, and the loop moves on to the next task.
      /// </summary>
      protected void UpdateUserTasks(PolledPrinter printer)
      {
            Log.InfoFormat("Ip {0} has {1} user tasks", printer.Discovery.IpAddress, UserTasks.Count);

            foreach (var task in UserTasks)
            {
                try
                {
                    var result = task.Update(printer);
                    // Keeps UpdateSuccess true once it is set; otherwise it takes the task's
                    // result. Across tasks this acts as an OR: results false, true, false leave
                    // the flag true.
                    UpdateSuccess = UpdateSuccess ? true : result;
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error running user task {0}", task.GetType().FullName);
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Same loop as UpdateUserTasks over the ForceValue tasks, with the same OR into
        /// UpdateSuccess.
        /// </summary>
        protected void UpdateUserForceTasks(PolledPrinter printer)
        {
            Log.InfoFormat("Ip {0} has {1} user Force value tasks", printer.Discovery.IpAddress, UserForceValues.Count);

            foreach (var task in UserForceValues)
            {
                try
                {
                    var result = task.Update(printer);
                    UpdateSuccess = UpdateSuccess ? true : result;
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error running user Force value task {0}", task.GetType().FullName);
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Same loop over the ModifyValue tasks, the last user tasks to run.
        /// </summary>
        protected void UpdateUserModifyValueTasks(PolledPrinter printer)
        {
            Log.InfoFormat("Ip {0} has {1} user Modify value tasks", printer.Discovery.IpAddress, UserModifyValues.Count);

            foreach (var task in UserModifyValues)
            {
                try
                {
                    var result = task.Update(printer);
                    UpdateSuccess = UpdateSuccess ? true : result;
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error running user Modify value task {0}", task.GetType().FullName);
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Runs the arithmetic rules in a fixed order. The printing and copying rules come before
        /// LifecountA4Constraint, which reads the bw and colour values they may fill in.
        /// ColorLevelConstraints reads the toner figures UpdateStandardFields stored. Most rules
        /// only fill nulls or warn on a mismatch; the exceptions are the calls that pass null as
        /// the current value.
        /// </summary>
        protected void UpdateConstraints(PolledPrinter p)
        {
            PrintingConstraints(p);
            CopyingConstraints(p);
            ScanTotalConstraint(p);
            FaxTotalConstraint(p);
            DuplexTotalConstraint(p);
            A3PrintTotalConstraint(p);
            A3CopyTotalConstraint(p);
            A5TotalConstraint(p);
            LifecountA4Constraint(p);
            LifecountA3Constraint(p);
            ColorLevelConstraints(p);
            // Runs last and overwrites PrintColorLevel1 with a difference computed from that same
            // field, so it has to run exactly once per Update.
            XeroxColorsCosntraint(p);
        }

        /// <summary>
        /// Fills a derived counter only when the meter gave none. A differing meter value is kept
        /// and only reported; an equal one produces no event. With current null and new 150, it
        /// stores 150. With current 140 and new 150, it logs a warning and keeps 140.
        /// </summary>
        protected void FillField(string constraint, long? currentVal, long newVal, Action<long?> setValue)
        {
            if (currentVal == null)
            {
                EventSuccess(constraint, "Constraint", (string)null, "Calculated value: {0}", newVal);
                setValue(newVal);
            }
            else if (currentVal != newVal)
            {
                EventWarning(constraint, "Constraint", null, "Calculated value {0} differs from meter {1}", newVal, currentVal.Value);
            }
        }

        /// <summary>
        /// When both PrintBwImpressions and PrintColorLevel1 are present, replaces PrintColorLevel1
        /// with PrintColorLevel1 minus PrintBwImpressions. For example, 1000 and 300 store 700.
        /// </summary>
        protected void XeroxColorsCosntraint(PolledPrinter p)
        {
            // Always null, so FillField always writes here and never warns.
            long? currentValue = null;

            Log.InfoFormat("Printer XEROX CONSTRAINT CALCULATED STARTED FOR {0} DATA is PrintBwImpressions:[{1}] and PrintColorLevel1:[{2}]", p.Discovery.PrinterKey, p.PrintBwImpressions, p.PrintColorLevel1);

            if (p.PrintBwImpressions != null && p.PrintColorLevel1 != null)
            {
                Log.InfoFormat("Printer XEROX CONSTRAINT CALCULATED FOR {0} DATA is PrintBwImpressions:[{1}] and PrintColorLevel1:[{2}]", p.Discovery.PrinterKey, p.PrintBwImpressions, p.PrintColorLevel1);
                FillField("Print Color Level 1 calculated", currentValue, (p.PrintColorLevel1 ?? 0) - (p.PrintBwImpressions ?? 0), v => p.PrintColorLevel1 = v);
            }
            else
            {
                Log.InfoFormat("Printer XEROX COSNTRAINT NOT CALCULATED FOR {0} DATA is PrintBwImpressions:[{1}] and PrintColorLevel1:[{2}]", p.Discovery.PrinterKey, p.PrintBwImpressions, p.PrintColorLevel1);
            }
        }

        /// <summary>
        /// The first chain takes the first derivation whose inputs are present. In order: total
        /// from bw plus colour; bw from total minus colour; colour from total minus bw on a colour
        /// device; bw equal to the total on a device known to be monochrome.
        /// </summary>
        protected void PrintingConstraints(PolledPrinter p)
        {
            if (p.PrintBw != null && p.PrintColor != null)
            {
                // PrintBw 100 and PrintColor 50 give PrintTotal 150, or a warning if the meter
                // read a different total.
                FillField("Print total", p.PrintTotal, (p.PrintBw ?? 0) + (p.PrintColor ?? 0), v => p.PrintTotal = v);
            }
            else if (p.PrintTotal != null && p.PrintColor != null)
            {
                // Reached only with PrintColor present and PrintBw null, so PrintBw is always
                // filled here: total 150 minus colour 50 gives 100.
                FillField("Print bw", p.PrintBw, (p.PrintTotal ?? 0) - (p.PrintColor ?? 0), v => p.PrintBw = v);
            }
            else if (p.PrintTotal != null && p.IsColor == true && p.PrintBw != null)
            {
                // PrintColor is null here, because a present PrintColor together with PrintBw
                // would have taken the first branch. IsColor must be exactly true, not null.
                FillField("Print color", p.PrintColor, (p.PrintTotal ?? 0) - (p.PrintBw ?? 0), v => p.PrintColor = v);
            }
            else if (p.PrintTotal != null && p.PrintBw == null && p.IsColor == false)
            {
                // Applies only when IsColor is exactly false. ClearUnusedColorFields has already
                // nulled PrintColor on such devices, so the whole total counts as bw.
                FillField("Print bw (total)", p.PrintBw, (p.PrintTotal ?? 0), v => p.PrintBw = v);
            }

            // These two run after the chain and pass null as the current value, so they overwrite
            // PrintBw and PrintColor even when the meter or the chain already set them.
            // PrintBwTotal 500 and CopyBw 200 store PrintBw 300. A PrintTotal set by the chain is
            // not recomputed from the new value.
            if (p.PrintBwTotal != null && p.CopyBw != null)
            {
                FillField("Print bw (calculated from BWTotal)", null, (p.PrintBwTotal ?? 0) - (p.CopyBw ?? 0), v => p.PrintBw = v);
            }
            // Colour counterpart, only on a device known to be colour: PrintColorTotal minus
            // CopyColor is stored as PrintColor.
            if (p.PrintColorTotal != null && p.IsColor == true && p.CopyColor != null)
            {
                FillField("Print color (calculated from ColorTotal)", null, (p.PrintColorTotal ?? 0) - (p.CopyColor ?? 0), v => p.PrintColor = v);
            }
        }

        /// <summary>
        /// Same four-way chain as the first part of PrintingConstraints, applied to the copy
        /// counters, with no second pass.
        /// </summary>
        protected void CopyingConstraints(PolledPrinter p)
        {
            if (p.CopyBw != null && p.CopyColor != null)
            {
                // CopyBw 80 and CopyColor 20 give CopyTotal 100, or a warning if the meter
                // disagrees.
                FillField("Copy total", p.CopyTotal, (p.CopyBw ?? 0) + (p.CopyColor ?? 0), v => p.CopyTotal = v);
            }
            else if (p.CopyTotal != null && p.CopyColor != null)
            {
                FillField("Copy bw", p.CopyBw, (p.CopyTotal ?? 0) - (p.CopyColor ?? 0), v => p.CopyBw = v);
            }
            else if (p.CopyTotal != null && p.IsColor == true && p.CopyBw != null)
            {
                FillField("Copy color", p.CopyColor, (p.CopyTotal ?? 0) - (p.CopyBw ?? 0), v => p.CopyColor = v);
            }
            else if (p.CopyTotal != null && p.CopyBw == null && p.IsColor == false)
            {
                FillField("Copy bw (total)", p.CopyBw, (p.CopyTotal ?? 0), v => p.CopyBw = v);
            }
        }

        /// <summary>
        /// Same chain for the scan counters but without the monochrome branch, so a mono device
        /// with only ScanTotal gets no bw value.
        /// </summary>
        protected void ScanTotalConstraint(PolledPrinter p)
        {
            if (p.ScanBw != null && p.ScanColor != null)
            {
                FillField("Scan total", p.ScanTotal, (p.ScanBw ?? 0) + (p.ScanColor ?? 0), v => p.ScanTotal = v);
            }
            else if (p.ScanTotal != null && p.ScanColor != null)
            {
                FillField("Scan bw", p.ScanBw, (p.ScanTotal ?? 0) - (p.ScanColor ?? 0), v => p.ScanBw = v);
            }
            else if (p.ScanTotal != null && p.IsColor == true && p.ScanBw != null)
            {
                FillField("Scan color", p.ScanColor, (p.ScanTotal ?? 0) - (p.ScanBw ?? 0), v => p.ScanColor = v);
            }
        }

        /// <summary>
        /// Same three branches as ScanTotalConstraint, for the fax counters.
        /// </summary>
        protected void FaxTotalConstraint(PolledPrinter p)
        {
            if (p.FaxBw != null && p.FaxColor != null)
            {
                FillField("Fax total", p.FaxTotal, (p.FaxBw ?? 0) + (p.FaxColor ?? 0), v => p.FaxTotal = v);
            }
            else if (p.FaxTotal != null && p.FaxColor != null)
            {
                FillField("Fax bw", p.FaxBw, (p.FaxTotal ?? 0) - (p.FaxColor ?? 0), v => p.FaxBw = v);
            }
            else if (p.FaxTotal != null && p.IsColor == true && p.FaxBw != null)
            {
                FillField("Fax color", p.FaxColor, (p.FaxTotal ?? 0) - (p.FaxBw ?? 0), v => p.FaxColor = v);
            }
        }
        
        /// <summary>
        /// For each colour with positive remaining and maximum figures, derives a percentage and
        /// fills the toner level when it is missing or negative. 2500 of 10000 gives 25.
        /// </summary>
        protected void ColorLevelConstraints(PolledPrinter p)
        {
            //Yellow
            if (p.TonerRemainingPagesYellow != null && p.TonerMaxCapacityYellow != null && p.TonerRemainingPagesYellow > 0 && p.TonerMaxCapacityYellow > 0)
            {
                double? percent = p.TonerRemainingPagesYellow * 100.0 / p.TonerMaxCapacityYellow;
                // The division runs in double, and the cast truncates toward zero: 333 of 1000 is
                // 33.3 and stores 33, and 99.9 stores 99.
                var levelypercent = (long)percent;

                // A negative reported level counts as no reading and is cleared, so FillField can
                // replace it. A null level compares false here and is left for FillField to fill.
                if(p.TonerLevelYellow <0)
                    p.TonerLevelYellow = null;

                // A non-negative reported level is only compared: 40 reported against 25 computed
                // gives a warning and keeps 40.
                FillField("Toner level yellow", p.TonerLevelYellow, levelypercent, v => p.TonerLevelYellow = v);
            }

            //Magenta
            if (p.TonerRemainingPagesMagenta != null && p.TonerMaxCapacityMagenta != null && p.TonerRemainingPagesMagenta > 0 &&
                p.TonerMaxCapacityMagenta > 0)
            {
                // Same calculation as for yellow; remaining 0 or a missing maximum skips magenta
                // entirely.
                double? percent = p.TonerRemainingPagesMagenta*100.0/p.TonerMaxCapacityMagenta;
                var levelypercent = (long) percent;

                if (p.TonerLevelMagenta < 0)
                    p.TonerLevelMagenta = null;

                FillField("Toner level magenta", p.TonerLevelMagenta, levelypercent, v => p.TonerLevelMagenta = v);
            }

            //Cyan
            if (p.TonerRemainingPagesCyan != null && p.TonerMaxCapacityCyan != null && p.TonerRemainingPagesCyan > 0 && p.TonerMaxCapacityCyan > 0)
            {
                // Same calculation for cyan.
                double? percent = p.TonerRemainingPagesCyan * 100.0 / p.TonerMaxCapacityCyan;
                var levelypercent = (long)percent;

                if (p.TonerLevelCyan < 0)
                    p.TonerLevelCyan = null;

                FillField("Toner level cyan", p.TonerLevelCyan, levelypercent, v => p.TonerLevelCyan = v);
            }

            //Black
            if (p.TonerRemainingPagesBlack != null && p.TonerMaxCapacityBlack != null && p.TonerRemainingPagesBlack > 0 && p.TonerMaxCapacityBlack > 0)
            {
                // Black is the one colour ClearUnusedColorFields keeps, so on a monochrome device
                // this is the only branch that can apply.
                double? percent = p.TonerRemainingPagesBlack * 100.0 / p.TonerMaxCapacityBlack;
                var levelypercent = (long)percent;

                if (p.TonerLevelBlack < 0)
                    p.TonerLevelBlack = null;

                FillField("Toner level black", p.TonerLevelBlack, levelypercent, v => p.TonerLevelBlack = v);
            }
        }

        /// <summary>
        /// Checks or fills the A4 lifetime count from the bw and colour print and copy counters. On
        /// a device known to be monochrome it can instead work backwards from that count to one
        /// missing bw counter.
        /// </summary>
        protected void LifecountA4Constraint(PolledPrinter p)
        {
            //LifecountA4 is print bw + copy bw + print color + copy color
            //if not color, copy color and print color are absent
            if(p.PrintBw != null && p.CopyBw != null)
            {
                var x = (p.PrintBw + p.CopyBw);
                long? y;
                // The colour counters are added only on a device known to be colour with both of
                // them present; otherwise the bw sum alone is used. 100 + 50 bw plus 30 + 20
                // colour gives 200.
                if(p.IsColor == true && p.PrintColor != null && p.CopyColor != null)
                {
                    var z = (p.PrintColor + p.CopyColor);
                    y = (x + z);
                }
                else
                {   //bw
                    y = x;
                }

                // Both operands of x are non-null here, so y is never null and .Value cannot
                // throw.
                FillField("Lifecount A4", p.LifeCountA4, y.Value, v => p.LifeCountA4 = v);
            }
            else if(p.IsColor == false)
            {
                if(p.LifeCountA4 != null && p.CopyBw != null)
                {
                    //print bw = lifecount a4 - copy bw
                    var x = p.LifeCountA4 - p.CopyBw;
                    // PrintBw is null here, since with both bw counters present the outer branch
                    // would have run. LifeCountA4 1000 minus CopyBw 300 fills PrintBw with 700.
                    FillField("Print bw (lifecount A4)", p.PrintBw, x.Value, v => p.PrintBw = v);
                }
                else if(p.LifeCountA4 != null && p.PrintBw != null)
                {
                    var x = p.LifeCountA4 - p.PrintBw;
                    // Mirror case: CopyBw is null and receives LifeCountA4 minus PrintBw.
                    FillField("Copy bw (lifecount A4)", p.CopyBw, x.Value, v => p.CopyBw = v);
                }
            }
        }

        /// <summary>
        /// Runs only while LifeCountA3 is null, so FillField always stores the sum and never warns.
        /// Colour counters are added under the same rule as for A4.
        /// </summary>
        protected void LifecountA3Constraint(PolledPrinter p)
        {
            if(p.A3PrintBw != null && p.A3CopyBw != null && p.LifeCountA3 == null)
            {
                var x = p.A3PrintBw + p.A3CopyBw;
                long? y;
                if(p.IsColor == true && p.A3PrintColor != null && p.A3CopyColor != null)
                {
                    var z = p.A3PrintColor + p.A3CopyColor;
                    y = x + z;
                }
                else
                {
                    y = x;
                }

                FillField("Lifecount A3", p.LifeCountA3, y.Value, v => p.LifeCountA3 = v);
            }
        }

        /// <summary>
        /// Each of these four rules adds bw and colour into the matching total when both parts are
        /// present, and fills or checks that total through FillField.
        /// </summary>
        protected void A5TotalConstraint(PolledPrinter p)
        {
            if(p.A5Bw != null && p.A5Color != null)
            {
                FillField("A5 total", p.A5Total, (p.A5Bw ?? 0) + (p.A5Color ?? 0), v => p.A5Total = v);
            }
        }

        /// <summary>
        /// A3 print total from A3PrintBw plus A3PrintColor. On a monochrome device A3PrintColor has
        /// already been cleared, so this never fires there.
        /// </summary>
        protected void A3PrintTotalConstraint(PolledPrinter p)
        {
            if(p.A3PrintBw != null && p.A3PrintColor != null)
            {
                FillField("A3 print total", p.A3PrintTotal, (p.A3PrintBw ?? 0) + (p.A3PrintColor ?? 0), v => p.A3PrintTotal = v);
            }
        }

        /// <summary>
        /// A3 copy total from A3CopyBw plus A3CopyColor, under the same rule.
        /// </summary>
        protected void A3CopyTotalConstraint(PolledPrinter p)
        {
            if(p.A3CopyBw != null && p.A3CopyColor != null)
            {
                FillField("A3 copy total", p.A3CopyTotal, (p.A3CopyBw ?? 0) + (p.A3CopyColor ?? 0), v => p.A3CopyTotal = v);
            }
        }

        /// <summary>
        /// Duplex total from DuplexBw plus DuplexColor. Duplex colour is not cleared on monochrome
        /// devices.
        /// </summary>
        protected void DuplexTotalConstraint(PolledPrinter p)
        {
            if(p.DuplexBw != null && p.DuplexColor != null)
            {
                FillField("Duplex total", p.DuplexTotal, (p.DuplexBw ?? 0) + (p.DuplexColor ?? 0), v => p.DuplexTotal = v);
            }
        }

        /// <summary>
        /// Acts only when IsColor is known to be false. It nulls the cyan, magenta and yellow toner
        /// fields and the colour print, copy, A3 and A5 counters; black toner and the scan, fax and
        /// duplex colour fields stay. Update calls it after the user tasks, so colour values those
        /// tasks set are discarded too. It also runs before the constraints, so no rule sees those
        /// values.
        /// </summary>
        protected void ClearUnusedColorFields(PolledPrinter printer)
        {
            if (printer.IsColor.HasValue && !printer.IsColor.Value)
            {
                printer.TonerLevelCyan = null;
                printer.TonerMaxCapacityCyan = null;
                printer.TonerRemainingPagesCyan = null;
                printer.TonerLevelMagenta = null;
                printer.TonerMaxCapacityMagenta = null;
                printer.TonerRemainingPagesMagenta = null;
                printer.TonerLevelYellow = null;
                printer.TonerMaxCapacityYellow = null;
                printer.TonerRemainingPagesYellow = null;
                printer.PrintColor = null;
                printer.A3PrintColor = null;
                printer.A5Color = null;
                printer.CopyColor = null;
                printer.A3CopyColor = null;
            }
        }
        
        #endregion

        #region implemented abstract members of PollQuery

        /// <summary>
        /// Runs the steps in an order later steps rely on: supplies before standard fields, which
        /// read printer.Supplies; user tasks before colour clearing and the constraints, so their
        /// values are cleaned and completed. Returns UpdateSuccess, which also reflects earlier
        /// calls on this instance.
        /// </summary>
        public override bool Update(PolledPrinter printer)
        {
            Log.DebugFormat("Start UpdateVendor for {0}", printer.Discovery.IpAddress);
            // Not wrapped in a try, so an exception here ends Update before any SNMP step runs.
            UpdateVendor(printer);
            Log.DebugFormat("End UpdateVendor for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateSupplies for {0}", printer.Discovery.IpAddress);
            UpdateSupplies(printer);
            Log.DebugFormat("End UpdateSupplies for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateInputTrays for {0}", printer.Discovery.IpAddress);
            UpdateInputTrays(printer);
            Log.DebugFormat("End UpdateInputTrays for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateOutputTrays for {0}", printer.Discovery.IpAddress);
            UpdateOutputTrays(printer);
            Log.DebugFormat("End UpdateOutputTrays for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateCovers for {0}", printer.Discovery.IpAddress);
            UpdateCovers(printer);
            Log.DebugFormat("End UpdateCovers for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateAlertFields for {0}", printer.Discovery.IpAddress);
            UpdateAlerts(printer);            
            Log.DebugFormat("End UpdateAlertFields for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateStandardFields for {0}", printer.Discovery.IpAddress);
            // Must follow UpdateSupplies, because it maps the toner levels from printer.Supplies.
            UpdateStandardFields(printer);
            Log.DebugFormat("End UpdateStandardFields for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateUserTasks for {0}", printer.Discovery.IpAddress);
            // User tasks run after the built-in reads, so they can overwrite or add to those
            // values. Plain tasks go first, then ForceValue, then ModifyValue.
            UpdateUserTasks(printer);
            Log.DebugFormat("End UpdateUserTasks for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateUserForceTasks for {0}", printer.Discovery.IpAddress);
            UpdateUserForceTasks(printer);
            Log.DebugFormat("End UpdateUserForceTasks for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateUserModifyValueTasks for {0}", printer.Discovery.IpAddress);
            UpdateUserModifyValueTasks(printer);
            Log.DebugFormat("End UpdateUserModifyValueTasks for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start ClearUnusedColorFields for {0}", printer.Discovery.IpAddress);
            ClearUnusedColorFields(printer);
            Log.DebugFormat("End ClearUnusedColorFields for {0}", printer.Discovery.IpAddress);

            Log.DebugFormat("Start UpdateConstraints for {0}", printer.Discovery.IpAddress);
            UpdateConstraints(printer);
            Log.DebugFormat("End UpdateConstraints for {0}", printer.Discovery.IpAddress);
            

            // Falls back to the IP address text when the name read failed.
            if (printer.Name == null)
                printer.Name = printer.Discovery.IpAddress.ToString();

            if (printer.SerialNumber == null)
            {
                // A missing MAC, or one equal to PhysicalAddress.None, gives N/A. Otherwise
                // PhysicalAddress.ToString writes the bytes as hex digits without separators.
                if (printer.Discovery.MacAddress == null || printer.Discovery.MacAddress.Equals(PhysicalAddress.None))
                    printer.SerialNumber = "N/A";
                else
                    printer.SerialNumber = printer.Discovery.MacAddress.ToString();
            }

            return UpdateSuccess;
        }

        #endregion
    }
}
