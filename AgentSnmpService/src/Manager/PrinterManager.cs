/*
 * Stores SNMP printer discovery and polling results in SQLite and reads them back, all through the
 * single Database.Connection. A discovery run starts with StartDiscovery, which realigns each
 * stored printer's hidden flag with the new address pool; Save then upserts printers whose
 * sysObjectId passes SysObjIdIsValid. A poll run starts with StartPoll. Save(LoggingPoll) first
 * inserts the Poll row and later sets its endDate, Save(Poll, PolledPrinter) writes each reading
 * with its child rows, and PollCompleted trims old data through VacuumDb. Every write locks the
 * Database object; most reads run without the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Data.CollectedData;
using System.Data.SQLite;
using System.Data;
using System.Net;
using Server.Data;
using System.Net.Sockets;
using log4net;

namespace Agent.SnmpService.Manager
{
    /// <summary>
    /// Fills both the poll and the discovery manager roles over one Database. C# locks are
    /// re-entrant, so a locked method such as StartDiscovery can call HideUnlistedDiscoveries and
    /// Save, which take the same lock again, without blocking itself.
    /// </summary>
    public class PrinterManager : IPollManager, IDiscoveryManager
    {
        /// <summary>
        /// Its instance is the monitor that every write in this class locks on, and its Connection
        /// runs every command, reads included.
        /// </summary>
        protected Database Database;
        /// <summary>
        /// One logger for the type, used for discovery save tracing, hidden-printer notices and the
        /// poll status lines of LogPollStatus.
        /// </summary>
        protected readonly ILog Log = LogManager.GetLogger (typeof (PrinterManager));


        /// <summary>
        /// Keeps the given Database without opening or checking it, so a null value only fails when
        /// the first method uses it.
        /// </summary>
        public PrinterManager(Database database)
        {
            Database = database;
        }

        /// <summary>
        /// Looks up a stored printer by its address bytes alone and returns null when no row
        /// matches. The address is bound as a BLOB of 4 bytes for IPv4 or 16 for IPv6, the same
        /// form Save writes into ipAddress, so an equal IPAddress finds the same row. The query has
        /// no ORDER BY, so when several rows share one address, the row returned is the first one
        /// SQLite yields.
        /// </summary>
        public DiscoveredPrinter GetByIp(IPAddress ip)
        {
            using (var cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT ID, ipAddress, hidden, macAddress, lastScanID, lastScanTime, discoveryTime, sysObjectId, description, printerKey
                                    FROM DiscoveredPrinter 
                                    WHERE ipAddress = @ipAddress";

                var isip6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
                // GetAddressBytes yields 4 bytes for an IPv4 address and 16 for an IPv6 one, which
                // matches the declared parameter size.
                var ipParam = new SQLiteParameter("@ipAddress", DbType.Binary, isip6 ? 16 : 4) { Value = ip.GetAddressBytes()};
                cmd.Parameters.Add(ipParam);
                var reader = cmd.ExecuteReader();
                try
                {
                    // Only the first row is mapped. Read builds the DiscoveredPrinter from the ten
                    // selected columns by name, so the select list must keep those names.
                    if (reader.Read())
                        {
                            return Read(reader);
                        }

                }
                finally {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
                // Reached when no row has this address. The finally block has already disposed the
                // reader.
                return null;
            }
        }

        /// <summary>
        /// Narrows GetByIp by also requiring the stored MAC bytes to equal MacData exactly. Two
        /// devices that held the same address at different times are then told apart. The result is
        /// null when either part differs, and GetLastPolled relies on that null to report an
        /// unknown device.
        /// </summary>
        public DiscoveredPrinter GetByIpAndMac(IPAddress ip, Byte[] MacData)
        {
            using (var cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT ID, ipAddress, hidden, macAddress, lastScanID, lastScanTime, discoveryTime, sysObjectId, description, printerKey
                                    FROM DiscoveredPrinter 
                                    WHERE ipAddress = @ipAddress and macAddress = @macAddress";

                var isip6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
                var ipParam = new SQLiteParameter("@ipAddress", DbType.Binary, isip6 ? 16 : 4) { Value = ip.GetAddressBytes() };
                // Bound with size 6, the same way Save(Discovery, DiscoveredPrinter) binds
                // macAddress, so the stored form and the searched form agree.
                var macParam = new SQLiteParameter("@macAddress", DbType.Binary, 6) { Value = MacData };
                cmd.Parameters.Add(ipParam);
                cmd.Parameters.Add(macParam);
                SQLiteDataReader reader = cmd.ExecuteReader();
                try
                {
                    if (reader.Read())
                        {
                            return Read(reader);
                        }
                }
                finally {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
                return null;
            }
        }

        protected void HideUnlistedDiscoveries(DiscoveryIpPool addresses)
        {
            lock (Database)
            {
                // The full list is read into memory before any Save runs, so the updates never run
                // while a reader on the same connection is still open.
                List<DiscoveredPrinter> discoveries = GetAllDiscoveries();

                foreach (var discoveredPrinter in discoveries)
                {
                    // Both directions are written, so a printer hidden by an earlier run shows
                    // again once the pool lists its address again.
                    discoveredPrinter.IsHidden = !addresses.Contain(discoveredPrinter.IpAddress);
                    Save(discoveredPrinter);
                }
            }
        }


        /// <summary>
        /// Records a discovery run in the Discovery table in two phases. With Id null or 0, the
        /// method inserts a row holding only startDate, reads the new rowid back in the same
        /// command, stores it in poll.Id and returns. Any later call with that Id writes endDate
        /// onto the row. Example: the first call yields Id 7, and the second runs UPDATE ... WHERE
        /// ID = 7.
        /// </summary>
        public void Save(LoggingDiscovery poll)
        {
            lock (Database)
            {
                if (poll.Id == null || poll.Id == 0) { 
                    using (SQLiteCommand cmd = Database.Connection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Discovery (startDate) VALUES (@startDate);SELECT last_insert_rowid();";
                        cmd.Parameters.Add("startDate", DbType.DateTime).Value = poll.StartDate;
                           
                        // last_insert_rowid() gives the rowid of the INSERT just run on this
                        // connection. The lock stops other saves in this class from inserting
                        // between the two statements. Convert.ToInt32 narrows the 64-bit rowid, so
                        // an id above int.MaxValue makes it throw OverflowException.
                        poll.Id = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    return;
                }

                 // Only endDate changes and startDate stays as inserted. An Id with no matching
                 // row updates nothing and raises no error.
                 using(SQLiteCommand cmd = Database.Connection.CreateCommand()) {
                     cmd.CommandText = "UPDATE Discovery set endDate =  @endDate where ID = @id;";
                            cmd.Parameters.Add("endDate", DbType.DateTime).Value = poll.EndDate;
                     cmd.Parameters.Add("id", DbType.Int64).Value = poll.Id;

                     cmd.ExecuteNonQuery();
                 }

            }
        }

        /// <summary>
        /// Begins a discovery run. It first realigns every stored printer's hidden flag with the
        /// new pool, then returns a fresh LoggingDiscovery bound to this manager. Both steps run
        /// under one lock, so no locked save from another thread falls between the hiding pass and
        /// the start of the run.
        /// </summary>
        public Discovery StartDiscovery(DiscoveryIpPool addresses)
        {
            lock (Database)
            {
                HideUnlistedDiscoveries(addresses);
                return new LoggingDiscovery (this);
            }
        }
        /// <summary>
        /// Hides each printer whose discoveryTime lies more than 120 hours, five days, before now,
        /// and saves it. Example: a printer discovered six days ago is 144 h old, and 144 &gt; 120,
        /// so it is hidden. At exactly 120 h it stays as it is, because the test is strictly
        /// greater. An old printer that is already hidden is saved again, and nothing is unhidden
        /// here.
        /// </summary>
        public void HideOldDiscoveries() {
            lock (Database) {
                List<DiscoveredPrinter> discoveries = GetAllDiscoveries ();
                foreach(var discoveredPrinter in discoveries) {
                    // Comparing Ticks gives the same result as comparing the two TimeSpans. 120
                    // hours is 4,320,000,000,000 ticks of 100 ns.
                    if ((DateTime.Now - discoveredPrinter.DiscoveryTime).Ticks > System.TimeSpan.FromHours (120).Ticks) {
                        Log.InfoFormat("Hiding old printer {0}, last scan at {1}", discoveredPrinter.IpAddress, discoveredPrinter.LastScanTime);
                        discoveredPrinter.IsHidden = true;
                        Save (discoveredPrinter);
                    }
                }
            }
        }
        private Boolean SysObjIdIsValid(String sysOid) {
                return (
                        sysOid.StartsWith ("1.3.6.1.4.1")
                        || sysOid.StartsWith (".1.3.6.1.4.1")
                        || sysOid.StartsWith (".1.3.6.1")
                        || sysOid.StartsWith ("1.3.6.1")
                       );
        }
        
        /// <summary>
        /// Saves a printer outside any discovery run. A null printer and a printer with an invalid
        /// sysObjectId are both skipped silently. Every other printer goes to Save(null, printer),
        /// which leaves LastScanId on the object as it is. HideUnlistedDiscoveries and
        /// HideOldDiscoveries write their hidden flags through this overload.
        /// </summary>
        public void Save(DiscoveredPrinter printer)
        {
            lock (Database)
            {
                if (printer != null)
                {
                    if (SysObjIdIsValid (printer.SysObjectId))
                        Save(null, printer);
                }
            }
        }

        
        /// <summary>
        /// Inserts or updates one printer row inside a transaction. The row is inserted when
        /// printer.Id is null, and the new rowid is written back into printer.Id, so a second save
        /// of the same object updates the row rather than adding another. When a discovery is
        /// given, its Id becomes the printer's LastScanId before the write. Unlike the one-argument
        /// overload, this one needs a non-null printer.
        /// </summary>
        public void Save(Discovery discovery, DiscoveredPrinter printer)
        {
            lock (Database)
            {
                Log.Debug("Locked Db for Discovered Device Save");
                // The check is repeated because callers can reach this overload directly. An
                // invalid OID returns before any transaction starts, so nothing is written.
                if(!SysObjIdIsValid(printer.SysObjectId))
                {
                    Log.DebugFormat("SysOidIs Not Valid: [{0}]", printer.SysObjectId);
                    return;
                }
                Log.Debug("SysOID is OK");
                    //If we didn't Return the above if statement, the SysOidIsValid==True,
                    //   and hence we can continue to save.
                if (discovery != null)
                {
                    Log.Debug("Discovery Is Not NULL");
                    // LastScanId ties the printer row to the Discovery row that
                    // Save(LoggingDiscovery) created for the run. With a null discovery the value
                    // already on the object is written back unchanged.
                    printer.LastScanId = discovery.Id;
                    Log.InfoFormat("Saving discovery of {0} [{2}], poll is {1}", printer.Id, printer.LastScanId, printer.IpAddress);
                }
                // The transaction makes the INSERT plus its last_insert_rowid read, or the UPDATE,
                // one unit. If a statement throws, the using block disposes the transaction
                // without Commit, which rolls the change back.
                using(SQLiteTransaction trans = Database.Connection.BeginTransaction()) {
                    Log.Debug("Discovery Save Begin Transaction");
                    using (SQLiteCommand cmd = Database.Connection.CreateCommand())
                    {
                        cmd.Transaction = trans;
                        // The address width follows the family: 16 bytes for IPv6 and 4 otherwise.
                        // GetByIp and GetByIpAndMac bind their lookup key by the same rule, so
                        // saved and searched values line up.
                        var isip6 = printer.IpAddress.AddressFamily == AddressFamily.InterNetworkV6;
                        var ipParam = new SQLiteParameter("@ipAddress", DbType.Binary, isip6 ? 16 : 4) { Value = printer.IpAddress.GetAddressBytes() };
                        var macParam = new SQLiteParameter("@macAddress", DbType.Binary, 6) { Value = printer.MacAddressData };

                        cmd.Parameters.Clear();

                        // The choice of statement here and the choice of execute call further down
                        // both depend on printer.Id being null. They must stay in step, or the
                        // INSERT's rowid would be lost or an UPDATE would be cast as a scalar.
                        if (printer.Id == null)
                        {
                            cmd.CommandText = @"INSERT INTO DiscoveredPrinter (ipAddress, hidden, macAddress, lastScanID, lastScanTime, sysObjectId, discoveryTime, description, printerKey) 
                                                VALUES(@ipAddress, @hidden, @macAddress, @lastScanID, @lastScanTime, @sysObjectId, @discoveryTime, @description, @printerKey);
                                            SELECT last_insert_rowid() AS Id;";
                        }
                        else
                        {
                            cmd.CommandText = @"UPDATE DiscoveredPrinter SET ipAddress = @ipAddress, hidden = @hidden, macAddress = @macAddress, discoveryTime = @discoveryTime,
                                                lastScanID = @lastScanID, lastScanTime = @lastScanTime, sysObjectId = @sysObjectId, description = @description, printerKey = @printerKey
                                            WHERE ID = @ID";
                            // @ID is only added for the UPDATE, because the INSERT text has no
                            // such placeholder.
                            cmd.Parameters.Add("@ID", DbType.UInt32).Value = printer.Id;
                        }


                        cmd.Parameters.Add(ipParam);
                        cmd.Parameters.Add(macParam);
                    
                        // An update rewrites every column, discoveryTime included, so the object
                        // must carry all the values to keep and not just the changed ones.
                        cmd.Parameters.Add("@discoveryTime", DbType.DateTime).Value = printer.DiscoveryTime;
                        cmd.Parameters.Add("@lastScanID", DbType.UInt32).Value = printer.LastScanId;
                        // hidden is stored as 1 or 0, and Read turns any stored value above 0 back
                        // into true.
                        cmd.Parameters.Add("@hidden", DbType.UInt32).Value = printer.IsHidden ? 1 : 0;
                        cmd.Parameters.Add("@lastScanTime", DbType.DateTime).Value = printer.LastScanTime;
                        cmd.Parameters.Add("@sysObjectId", DbType.String, 255).Value = printer.SysObjectId;
                        cmd.Parameters.Add("@description", DbType.String, 255).Value = printer.Description;
                        cmd.Parameters.Add("@printerKey", DbType.String, 255).Value = printer.PrinterKey;
                        
                        if (printer.Id == null){
                            Log.Debug("Discovery Save : printer.Id == null");
                            // The trailing SELECT in the INSERT text returns the new rowid, which
                            // SQLite hands back as a 64-bit integer. That is why a plain (long)
                            // unboxing cast works here.
                            printer.Id = (long)cmd.ExecuteScalar();
                        } else {
                            Log.Debug("Discovery Save : cmd.ExecuteNonQuery()");
                            cmd.ExecuteNonQuery(); //Run UPDATE
                        }
                        
                    }
                    Log.Debug("Discovery Save : pre commit");
                    // Until this point, an exception leaves the table as it was, because the using
                    // block rolls back an uncommitted transaction.
                    trans.Commit();
                    Log.Debug("Discovery Save : post commit");
                }
            }
        }

        /// <summary>
        /// Maps the current row of a reader positioned on the DiscoveredPrinter columns. ID goes
        /// through ToString and Int64.Parse, so any integer storage is accepted. lastScanID is the
        /// only column checked for DBNull; a NULL in any other mapped column makes its cast throw
        /// InvalidCastException. GetAllDisoveriesWithPollData also calls this on joined rows, which
        /// works because the first ten columns keep the same names there.
        /// </summary>
        private DiscoveredPrinter Read(SQLiteDataReader reader)
        {
            long printerId = Int64.Parse(reader["ID"].ToString());
            // The IPAddress constructor accepts 4 or 16 bytes and throws ArgumentException for any
            // other length, so the column must hold the form Save wrote.
            IPAddress ipAddress = new IPAddress((byte[])reader["ipAddress"]);
            DiscoveredPrinter printer = new DiscoveredPrinter(printerId, ipAddress)
            {
                MacAddressData = (byte[])reader["macAddress"],
                IsHidden = (long)reader["hidden"] > 0,
                LastScanTime = (DateTime)reader["lastScanTime"],
                DiscoveryTime = (DateTime)reader["discoveryTime"],
                LastScanId = reader["lastScanID"] == DBNull.Value ? (long?)null : (long)reader["lastScanID"],
                SysObjectId = (string)reader["sysObjectId"],
                Description = (string)reader["description"],
                PrinterKey = (string)reader["printerKey"]
            };
            return printer;
        }
        
        /// <summary>
        /// Builds the newest reading from a row of the join, or returns null when the outer join
        /// found no reading. Only the poll and printer ids, the reading Id, name, manufacturer,
        /// model, serial number and four print and copy counters are copied; the many other joined
        /// columns are left unread.
        /// </summary>
        private PolledPrinter ReadPolledprinter(SQLiteDataReader rdr)
        {
            // Column 11 is b.pollID in the join's select list: a's ten columns come first, at
            // indexes 0 to 9, then b.ID at 10 and b.pollID at 11. A NULL there means no
            // PolledPrinter row matched this printer.
            if (!rdr.IsDBNull(11))
            {
                Int64 pollId = (Int64)rdr["pollID"];
                // "ID" here resolves to the discovered printer's a.ID, because b.ID is aliased to
                // 'b.ID' in the select list.
                Int64? discoveredPrinterId = (Int64)rdr["ID"];
                PolledPrinter printer = new PolledPrinter(pollId, discoveredPrinterId)
                {
                    Id = (Int64)rdr["b.ID"],
                    Name = (string)rdr["printerName"],
                    Manufacturer = (string)rdr["printerManufacturer"],
                    Model = rdr.GetValue<string>("model"),
                    SerialNumber = rdr.GetValue<string>("serialNumber"),
                    PrintColor = rdr.Get<long>("printColor"),
                    PrintBw = rdr.Get<long>("printBw"),
                    CopyColor = rdr.Get<long>("copyColor"),
                    CopyBw = rdr.Get<long>("copyBw")
                };
                return printer;
            }
            return null;
        }

        /// <summary>
        /// Counts every stored printer, hidden ones included. COUNT yields exactly one row, so
        /// LIMIT 1 does not change the result, and an empty table gives 0.
        /// </summary>
        public int GetAllDiscoveriesCount() {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT count(ID) FROM DiscoveredPrinter LIMIT 1";
                return Convert.ToInt32(cmd.ExecuteScalar ());
            }
        }
        
        public List<DiscoveredPrinterWithPoll> GetAllDisoveriesWithPollData()
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT 
                 a.ID, 
                 a.ipAddress, 
                 a.hidden, 
                 a.macAddress, 
                 a.lastScanID, 
                 a.lastScanTime, 
                 a.discoveryTime, 
                 a.sysObjectId, 
                 a.description, 
                 a.printerKey,
                 b.ID as 'b.ID',
                 b.pollID,
                 b.discoveredPrinterID,
                 b.printerName,
                 b.printerManufacturer,
                 b.printerTechnology,
                 b.isColor,
                 b.model,
                 b.serialNumber,
                 b.location,
                 b.printTotal,
                 b.printColor,
                 b.printBw,
                 b.copyTotal,
                 b.copyColor,
                 b.copyBw,
                 b.faxTotal,
                 b.faxColor,
                 b.faxBw,
                 b.scanTotal,
                 b.scanColor,
                 b.scanBw,
                 b.tonerLevelBlack,
                 b.tonerLevelCyan,
                 b.tonerLevelMagenta,
                 b.tonerLevelYellow,
                 b.lifeCountA4,
                 b.lifeCountA3,
                 b.duplexTotal,
                 b.duplexBw,
                 b.duplexColor,
                 b.a3PrintTotal,
                 b.a3PrintBw,
                 b.a3PrintColor,
                 b.a3CopyTotal,
                 b.a3CopyBw,
                 b.a3CopyColor,
                 b.a5Total,
                 b.a5Bw,
                 b.a5Color,
                 b.tonerMaxCapacityBlack,
                 b.tonerMaxCapacityCyan,
                 b.tonerMaxCapacityMagenta,
                 b.tonerMaxCapacityYellow,
                 b.tonerRemainingPagesBlack,
                 b.tonerRemainingPagesCyan,
                 b.tonerRemainingPagesMagenta,
                 b.tonerRemainingPagesYellow,
                 b.MeterTime,
                 b.PageCount,
                 b.PowerOnCount,
                 b.DeviceStatus,
                 b.PrinterStatus,
                 b.SysUpTime,
                 b.A3FaxBw,
                 b.A3FaxColor,
                 b.A3FaxMonoOr2Color,
                 b.A3ScanBw,
                 b.A3ScanColor,
                 b.A3ScanMonoOr2Color,
                 b.A3CopyMonoOr2Color,
                 b.A3PrintMonoOr2Color,
                 b.ScanFaxBw,
                 b.ScanFaxColor,
                 b.ScanFaxMonoOr2Color,
                 b.PrintMonoOr2Color,
                 b.CopyMonoOr2Color,
                 b.FaxMonoOr2Color,
                 b.ScanMonoOr2Color,
                 b.Custom1Bw,
                 b.Custom12Color,
                 b.Custom1Color,
                 b.Custom1Total,
                 b.Custom2Bw,
                 b.Custom22Color,
                 b.Custom2Color,
                 b.Custom2Total
FROM DiscoveredPrinter a
LEFT OUTER JOIN PolledPrinter b ON b.discoveredPrinterID = a.ID 
AND b.pollID = (select MAX(z.pollID) FROM PolledPrinter z  WHERE z.discoveredPrinterID=b.discoveredPrinterID)
ORDER BY a.ipAddress ASC";

                List<DiscoveredPrinterWithPoll> printers = new List<DiscoveredPrinterWithPoll>();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Read takes the a columns and ReadPolledprinter takes the b columns from
                        // the same row.
                        printers.Add(new DiscoveredPrinterWithPoll(Read(reader), ReadPolledprinter(reader)));
                    }
                }

                return printers;
            }
        }

        /// <summary>
        /// Loads every printer row, hidden or not, ordered by address bytes. The whole result is in
        /// memory before the method returns, which lets HideUnlistedDiscoveries and
        /// HideOldDiscoveries save rows while they loop over it.
        /// </summary>
        public List<DiscoveredPrinter> GetAllDiscoveries()
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT ID, ipAddress, hidden, macAddress, lastScanID, lastScanTime, discoveryTime, sysObjectId, description, printerKey
                                    FROM DiscoveredPrinter 
                                    ORDER BY ipAddress ASC";

                List<DiscoveredPrinter> printers = new List<DiscoveredPrinter>();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        printers.Add(Read(reader));
                    }
                }
                return printers;
            }
        }

        /// <summary>
        /// Uses the same mapping as GetAllDiscoveries but keeps only rows whose hidden value is 0,
        /// the value Save writes when IsHidden is false.
        /// </summary>
        public List<DiscoveredPrinter> GetVisibleDiscoveries()
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT ID, ipAddress, hidden, macAddress, lastScanID, lastScanTime, discoveryTime, sysObjectId, description, printerKey
                                    FROM DiscoveredPrinter 
                                    WHERE hidden = 0
                                    ORDER BY ipAddress ASC";

                List<DiscoveredPrinter> printers = new List<DiscoveredPrinter>();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        printers.Add(Read(reader));
                    }
                }

                return printers;
            }
        }


        /// <summary>
        /// Fetches one printer by primary key, or returns null when no row has that ID.
        /// GetPolledPrinterById uses it to attach the printer to a reading.
        /// </summary>
        public DiscoveredPrinter GetDiscoveryById(long id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT ID, ipAddress, hidden, macAddress, lastScanID, lastScanTime, discoveryTime, sysObjectId, description, printerKey
                                    FROM DiscoveredPrinter 
                                    WHERE ID = @id";

                cmd.Parameters.Add("@id", DbType.UInt32).Value = id;
                using (SQLiteDataReader reader = cmd.ExecuteReader()) {
                    return reader.Read() ? Read(reader) : null;
                }
            }
        }

        /// <summary>
        /// Hands out a new LoggingPoll bound to this manager without touching the database or
        /// taking the lock.
        /// </summary>
        public Poll StartPoll()
        {
            return new LoggingPoll(this);
        }


        /// <summary>
        /// Uses the same two-phase scheme as the discovery overload, on the Poll table. A poll with
        /// Id null or 0 is inserted with its startDate and receives its rowid, and any later save
        /// sets endDate. VacuumDb only counts polls that have an endDate when it looks for the last
        /// poll, so the second save is what makes a poll count as finished there.
        /// </summary>
        public void Save(LoggingPoll poll)
        {
            lock (Database)
            {
                if (poll.Id == null || poll.Id == 0) { 
                    using (SQLiteCommand cmd = Database.Connection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Poll (startDate) VALUES (@startDate);SELECT last_insert_rowid();";
                        cmd.Parameters.Add("startDate", DbType.DateTime).Value = poll.StartDate;
                           
                        poll.Id = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    return;
                }

                 using(SQLiteCommand cmd = Database.Connection.CreateCommand()) {
                     cmd.CommandText = "UPDATE Poll set endDate =  @endDate where ID = @id;";
                     cmd.Parameters.Add("endDate", DbType.DateTime).Value = poll.EndDate;
                     cmd.Parameters.Add("id", DbType.Int64).Value = poll.Id;

                     cmd.ExecuteNonQuery();
                 }

            }
        }

        /// <summary>
        /// Each completed poll triggers VacuumDb, so trimming and file compaction run once per
        /// poll. The loggingPoll argument itself is not read.
        /// </summary>
        public void PollCompleted(LoggingPoll loggingPoll)
        {
            VacuumDb();
        }

        /// <summary>
        /// Keeps the database small. It finds the last and the last reported polls, deletes
        /// readings and polls outside what must be kept, and then compacts the file. All of this
        /// runs under the Database lock, so no save interleaves with it.
        /// </summary>
        public void VacuumDb() 
        {
            lock (Database) {
                long lastPollId;
                long lastReportedPollId;

                // Only polls with an endDate count. The newest is the last poll; the last reported
                // one is the next report's start. Ties on endDate are broken by startDate.
                using (SQLiteCommand cmd = Database.Connection.CreateCommand()) {
                    cmd.CommandText = @"select ID
                                        from Poll
                                        where endDate is not null 
                                        order by endDate desc, startDate desc;";

                    using (SQLiteDataReader reader = cmd.ExecuteReader()) {
                        // With no ended poll, or none reported, nothing is trimmed. The method
                        // returns before any delete runs.
                        if (!reader.Read()) 
                            return;
                        // SQLite integers come back from the reader as Int64, so the unboxing cast
                        // to long holds.
                        lastPollId = (long)reader["ID"];
                    }
                }
                var lastReportedPoll = GetLastReportedPoll();
                if (lastReportedPoll == null)
                    return;
                // ReadPoll always sets Id from the ID column, so Value is present on any poll read
                // from the table.
                lastReportedPollId = lastReportedPoll.Id.Value;
                // The subquery keeps the two newest readings per discovered printer by MeterTime.
                // Everything else is deleted, apart from the readings of the two polls bound
                // below.
                using (SQLiteCommand cmd = Database.Connection.CreateCommand()) {
                    // Example: a printer has readings from polls 3, 5, 8 and 9, with MeterTime
                    // rising along with pollID; the last poll is 9 and the last reported is 5. The
                    // subquery keeps the readings from 8 and 9, the pollID tests also spare 5, and
                    // only the reading from poll 3 is deleted.
                    cmd.CommandText = @"delete from PolledPrinter  where pollID != @id1 and pollID != @id2 and ID not IN( SELECT a.ID FROM PolledPrinter a WHERE a.ID IN (SELECT b.ID FROM PolledPrinter b where b.discoveredPrinterID = a.discoveredPrinterID order by b.MeterTime DESC LIMIT 2)
ORDER BY  a.discoveredPrinterID asc, a.MeterTime DESC)";
                    cmd.Parameters.Add("id1", DbType.Int64).Value = lastPollId;
                    cmd.Parameters.Add("id2", DbType.Int64).Value = lastReportedPollId;
                    cmd.ExecuteNonQuery();
                }
                // This runs after the PolledPrinter delete, so that polls left without readings
                // are removed. The last and the last reported polls are kept even when they are
                // empty.
                using (SQLiteCommand cmd = Database.Connection.CreateCommand()) {
                    // In the same example, poll 3 is removed only if no other printer still has a
                    // reading in it. Polls 5, 8 and 9 keep their rows.
                    cmd.CommandText = @"delete from Poll where ID != @id1 and ID != @id2 and ID not in (select distinct pollID from PolledPrinter)";
                    cmd.Parameters.Add("id1", DbType.Int64).Value = lastPollId;
                    cmd.Parameters.Add("id2", DbType.Int64).Value = lastReportedPollId;
                    cmd.ExecuteNonQuery();
                }
                using (SQLiteCommand cmd = Database.Connection.CreateCommand()) {
                    // VACUUM rebuilds the database file to return the pages freed by the deletes.
                    // SQLite refuses VACUUM while a transaction is open on the connection, so this
                    // must stay outside any BeginTransaction.
                    cmd.CommandText = "VACUUM";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes one reading and all its child rows. The poll must be a LoggingPoll or
        /// ArgumentException is thrown; beyond that check the poll is not used, and the pollID
        /// stored comes from printer.PollId. The PolledPrinter insert runs first because its rowid
        /// becomes the polledPrinterID of every child insert. No transaction wraps these
        /// statements, so if one throws, the rows already inserted remain.
        /// </summary>
        public void Save(Poll poll, PolledPrinter printer)
        {
            lock (Database)
            {
                if (!(poll is LoggingPoll))
                {
                    throw new ArgumentException();
                }

                using (SQLiteCommand cmd = Database.Connection.CreateCommand())
                {
                    cmd.CommandText = @"INSERT INTO PolledPrinter 
                                        (pollID, discoveredPrinterID, printerName, printerManufacturer, printerTechnology, 
                                         isColor, model, serialNumber, 
                                         bwTotal, colorTotal,
                                         printTotal, printColor, printBwImpressions, printImpressionsTotal, printColorLevel1, printColorLevel2, printColorLevel3, printBw,
                                         copyTotal, copyColor, copyBw,
                                         faxTotal, faxColor, faxColorIncludeInTotals, faxBw, faxBwIncludeInTotals,
                                         scanTotal, scanColor, scanColorIncludeInTotals, scanBw, scanBwIncludeInTotals,
                                         tonerLevelBlack, tonerLevelCyan, tonerLevelMagenta, tonerLevelYellow,
                                         lifeCountA4, lifeCountA3, duplexTotal, duplexBw, duplexColor,
                                         a3PrintTotal, a3PrintBw, a3PrintColor, a3PrintBwIncludeInTotals, a3PrintColorIncludeInTotals,
                                         a3CopyTotal, a3CopyBw, a3CopyColor, a3CopyBwIncludeInTotals, a3CopyColorIncludeInTotals,
                                         a5Total, a5Bw, a5Color,
                                         tonerMaxCapacityBlack, tonerMaxCapacityCyan, tonerMaxCapacityMagenta, tonerMaxCapacityYellow,
                                         tonerRemainingPagesBlack, tonerRemainingPagesCyan, tonerRemainingPagesMagenta, tonerRemainingPagesYellow,
                                         MeterTime, PageCount, PowerOnCount, DeviceStatus, PrinterStatus, SysUpTime,
                                         A3FaxBw, A3FaxColor, A3FaxMonoOr2Color, A3ScanBw, A3ScanColor, A3ScanMonoOr2Color, A3CopyMonoOr2Color, A3PrintMonoOr2Color, ScanFaxBw, ScanFaxColor, ScanFaxMonoOr2Color,
                                         PrintMonoOr2Color, CopyMonoOr2Color, FaxMonoOr2Color, ScanMonoOr2Color, Custom1Bw, Custom12Color, Custom1Color, Custom1Total, Custom2Bw, Custom22Color, Custom2Color, Custom2Total)


		                            VALUES (@pollID, @discoveredPrinterID, @name, @manufacturer, @tech,
                                            @isColor, @model, @serialNumber,
                                            @bwTotal, @colorTotal, 
                                            @printTotal, @printColor, @printBwImpressions, @printImpressionsTotal, @printColorLevel1, @printColorLevel2, @printColorLevel3, @printBw,
                                            @copyTotal, @copyColor, @copyBw,
                                            @faxTotal, @faxColor, @faxColorIncludeInTotals, @faxBw, @faxBwIncludeInTotals,
                                            @scanTotal, @scanColor, @scanColorIncludeInTotals, @scanBw, @scanBwIncludeInTotals,
                                            @tonerLevelBlack, @tonerLevelCyan, @tonerLevelMagenta, @tonerLevelYellow,
                                            @lifeCountA4,  @lifeCountA3, @duplexTotal, @duplexBw, @duplexColor,
                                            @a3PrintTotal, @a3PrintBw, @a3PrintColor, @a3PrintBwIncludeInTotals, @a3PrintColorIncludeInTotals,
                                            @a3CopyTotal, @a3CopyBw, @a3CopyColor, @a3CopyBwIncludeInTotals, @a3CopyColorIncludeInTotals,
                                            @a5Total, @a5Bw, @a5Color,
                                            @tonerMaxCapacityBlack, @tonerMaxCapacityCyan, @tonerMaxCapacityMagenta, @tonerMaxCapacityYellow,
                                            @tonerRemainingPagesBlack, @tonerRemainingPagesCyan, @tonerRemainingPagesMagenta, @tonerRemainingPagesYellow, @MeterTime,
                                            @PageCount, @PowerOnCount, @DeviceStatus, @PrinterStatus, @SysUpTime,
                                            @A3FaxBw, @A3FaxColor, @A3FaxMonoOr2Color, @A3ScanBw, @A3ScanColor, @A3ScanMonoOr2Color, @A3CopyMonoOr2Color, @A3PrintMonoOr2Color, @ScanFaxBw, @ScanFaxColor, @ScanFaxMonoOr2Color,
                                            @PrintMonoOr2Color, @CopyMonoOr2Color, @FaxMonoOr2Color, @ScanMonoOr2Color, @Custom1Bw, @Custom12Color, @Custom1Color, @Custom1Total, @Custom2Bw, @Custom22Color, @Custom2Color, @Custom2Total);SELECT last_insert_rowid();";

                    // pollID and discoveredPrinterID are the keys that GetPolling, GetLastPolled,
                    // GetLastReportedPolledPrinters and VacuumDb later search on.
                    cmd.Parameters.Add("@pollID", DbType.UInt32).Value = printer.PollId;
                    cmd.Parameters.Add("@discoveredPrinterID", DbType.UInt32).Value = printer.DiscoveryId;
                    cmd.Parameters.Add("@name", DbType.String, 127).Value = printer.Name;
                    cmd.Parameters.Add("@manufacturer", DbType.String, 63).Value = printer.Manufacturer;
                    cmd.Parameters.Add("@tech", DbType.Int32).Value = printer.Technology;
                    // Stores a three-state flag: true as 1, false as 0 and unknown as NULL.
                    // GetPolledPrinterById maps 1 back to true, any other number to false and NULL
                    // to null, so a stored 2 would read back as false.
                    cmd.Parameters.Add("@isColor", DbType.Int32).Value = printer.IsColor.HasValue ? (printer.IsColor.Value ? 1 : 0) : (int?)null;
                    cmd.Parameters.Add("@model", DbType.String, 255).Value = printer.Model;
                    cmd.Parameters.Add("@serialNumber", DbType.String, 255).Value = printer.SerialNumber;
                    cmd.Parameters.Add("@printTotal", DbType.Int32).Value = printer.PrintTotal;
                    cmd.Parameters.Add("@bwTotal", DbType.Int32).Value = printer.BwTotal;
                    cmd.Parameters.Add("@colorTotal", DbType.Int32).Value = printer.ColorTotal;
                    cmd.Parameters.Add("@printColor", DbType.Int32).Value = printer.PrintColor;
                    cmd.Parameters.Add("@printBwImpressions", DbType.Int32).Value = printer.PrintBwImpressions;
                    cmd.Parameters.Add("@printImpressionsTotal", DbType.Int32).Value = printer.PrintImpressionsTotal;
                    cmd.Parameters.Add("@printColorLevel1", DbType.Int32).Value = printer.PrintColorLevel1;
                    cmd.Parameters.Add("@printColorLevel2", DbType.Int32).Value = printer.PrintColorLevel2;
                    cmd.Parameters.Add("@printColorLevel3", DbType.Int32).Value = printer.PrintColorLevel3;
                    cmd.Parameters.Add("@printBw", DbType.Int32).Value = printer.PrintBw;
                    cmd.Parameters.Add("@copyTotal", DbType.Int32).Value = printer.CopyTotal;
                    cmd.Parameters.Add("@copyColor", DbType.Int32).Value = printer.CopyColor;
                    cmd.Parameters.Add("@copyBw", DbType.Int32).Value = printer.CopyBw;
                    cmd.Parameters.Add("@faxTotal", DbType.Int32).Value = printer.FaxTotal;
                    cmd.Parameters.Add("@faxColor", DbType.Int32).Value = printer.FaxColor;
                    // The include-in-totals flags are bound as booleans. On the way back,
                    // GetPolledPrinterById reads a NULL in any of them as false.
                    cmd.Parameters.Add("@faxColorIncludeInTotals", DbType.Boolean).Value = printer.FaxColorIncludedInTotals;
                    cmd.Parameters.Add("@faxBw", DbType.Int32).Value = printer.FaxBw;
                    cmd.Parameters.Add("@faxBwIncludeInTotals", DbType.Boolean).Value = printer.FaxBwIncludedInTotals;
                    cmd.Parameters.Add("@scanTotal", DbType.Int32).Value = printer.ScanTotal;
                    cmd.Parameters.Add("@scanColor", DbType.Int32).Value = printer.ScanColor;
                    cmd.Parameters.Add("@scanColorIncludeInTotals", DbType.Boolean).Value = printer.ScanColorIncludedInTotals;
                    cmd.Parameters.Add("@scanBw", DbType.Int32).Value = printer.ScanBw;
                    cmd.Parameters.Add("@scanBwIncludeInTotals", DbType.Boolean).Value = printer.ScanBwIncludedInTotals;
                    cmd.Parameters.Add("@tonerLevelBlack", DbType.Int32).Value = printer.TonerLevelBlack;
                    cmd.Parameters.Add("@tonerLevelCyan", DbType.Int32).Value = printer.TonerLevelCyan;
                    cmd.Parameters.Add("@tonerLevelMagenta", DbType.Int32).Value = printer.TonerLevelMagenta;
                    cmd.Parameters.Add("@tonerLevelYellow", DbType.Int32).Value = printer.TonerLevelYellow;
                    cmd.Parameters.Add("@lifeCountA4", DbType.Int32).Value = printer.LifeCountA4;
                    cmd.Parameters.Add("@lifeCountA3", DbType.Int32).Value = printer.LifeCountA3;
                    cmd.Parameters.Add("@duplexTotal", DbType.Int32).Value = printer.DuplexTotal;
                    cmd.Parameters.Add("@duplexBw", DbType.Int32).Value = printer.DuplexBw;
                    cmd.Parameters.Add("@duplexColor", DbType.Int32).Value = printer.DuplexColor;
                    cmd.Parameters.Add("@a3PrintTotal", DbType.Int32).Value = printer.A3PrintTotal;
                    cmd.Parameters.Add("@a3PrintBw", DbType.Int32).Value = printer.A3PrintBw;
                    cmd.Parameters.Add("@a3PrintBwIncludeInTotals", DbType.Boolean).Value = printer.A3PrintBwIncludedInTotals;
                    cmd.Parameters.Add("@a3PrintColor", DbType.Int32).Value = printer.A3PrintColor;
                    cmd.Parameters.Add("@a3PrintColorIncludeInTotals", DbType.Boolean).Value = printer.A3PrintColorIncludedInTotals;
                    cmd.Parameters.Add("@a3CopyTotal", DbType.Int32).Value = printer.A3CopyTotal;
                    cmd.Parameters.Add("@a3CopyBw", DbType.Int32).Value = printer.A3CopyBw;
                    cmd.Parameters.Add("@a3CopyBwIncludeInTotals", DbType.Boolean).Value = printer.A3CopyBwIncludedInTotals;
                    cmd.Parameters.Add("@a3CopyColor", DbType.Int32).Value = printer.A3CopyColor;
                    cmd.Parameters.Add("@a3CopyColorIncludeInTotals", DbType.Boolean).Value = printer.A3CopyColorIncludedInTotals;
                    cmd.Parameters.Add("@a5Total", DbType.Int32).Value = printer.A5Total;
                    cmd.Parameters.Add("@a5Bw", DbType.Int32).Value = printer.A5Bw;
                    cmd.Parameters.Add("@a5Color", DbType.Int32).Value = printer.A5Color;
                    cmd.Parameters.Add("@tonerMaxCapacityBlack", DbType.Int32).Value = printer.TonerMaxCapacityBlack;
                    cmd.Parameters.Add("@tonerMaxCapacityCyan", DbType.Int32).Value = printer.TonerMaxCapacityCyan;
                    cmd.Parameters.Add("@tonerMaxCapacityMagenta", DbType.Int32).Value = printer.TonerMaxCapacityMagenta;
                    cmd.Parameters.Add("@tonerMaxCapacityYellow", DbType.Int32).Value = printer.TonerMaxCapacityYellow;
                    cmd.Parameters.Add("@tonerRemainingPagesBlack", DbType.Int32).Value = printer.TonerRemainingPagesBlack;
                    cmd.Parameters.Add("@tonerRemainingPagesCyan", DbType.Int32).Value = printer.TonerRemainingPagesCyan;
                    cmd.Parameters.Add("@tonerRemainingPagesMagenta", DbType.Int32).Value = printer.TonerRemainingPagesMagenta;
                    cmd.Parameters.Add("@tonerRemainingPagesYellow", DbType.Int32).Value = printer.TonerRemainingPagesYellow;
                    // GetLastPolled sorts on MeterTime, and VacuumDb ranks readings by it when
                    // choosing the two per printer to keep.
                    cmd.Parameters.Add("@MeterTime", DbType.DateTime).Value = printer.MeterTime;
                    cmd.Parameters.Add("@PageCount", DbType.Int32).Value = printer.PageCount;
                    cmd.Parameters.Add("@PowerOnCount", DbType.Int32).Value = printer.PowerOnCount;
                    cmd.Parameters.Add("@DeviceStatus", DbType.Int32).Value = printer.DeviceStatus;
                    cmd.Parameters.Add("@PrinterStatus", DbType.Int32).Value = printer.PrinterStatus;
                    cmd.Parameters.Add("@SysUpTime", DbType.Int64).Value = printer.SysUptime;
                    cmd.Parameters.Add("@A3FaxBw", DbType.Int32).Value = printer.A3FaxBw;
                    cmd.Parameters.Add("@A3FaxColor", DbType.Int32).Value = printer.A3FaxColor;
                    cmd.Parameters.Add("@A3FaxMonoOr2Color", DbType.Int32).Value = printer.A3FaxMonoOr2Color;
                    cmd.Parameters.Add("@A3ScanBw", DbType.Int32).Value = printer.A3ScanBw;
                    cmd.Parameters.Add("@A3ScanColor", DbType.Int32).Value = printer.A3ScanColor;
                    cmd.Parameters.Add("@A3ScanMonoOr2Color", DbType.Int32).Value = printer.A3ScanMonoOr2Color;
                    cmd.Parameters.Add("@A3CopyMonoOr2Color", DbType.Int32).Value = printer.A3CopyMonoOr2Color;
                    cmd.Parameters.Add("@A3PrintMonoOr2Color", DbType.Int32).Value = printer.A3PrintMonoOr2Color;
                    cmd.Parameters.Add("@ScanFaxBw", DbType.Int32).Value = printer.ScanFaxBw;
                    cmd.Parameters.Add("@ScanFaxColor", DbType.Int32).Value = printer.ScanFaxColor;
                    cmd.Parameters.Add("@ScanFaxMonoOr2Color", DbType.Int32).Value = printer.ScanFaxMonoOr2Color;
                    cmd.Parameters.Add("@PrintMonoOr2Color", DbType.Int32).Value = printer.PrintMonoOr2Color;
                    cmd.Parameters.Add("@CopyMonoOr2Color", DbType.Int32).Value = printer.CopyMonoOr2Color;
                    cmd.Parameters.Add("@FaxMonoOr2Color", DbType.Int32).Value = printer.FaxMonoOr2Color;
                    cmd.Parameters.Add("@ScanMonoOr2Color", DbType.Int32).Value = printer.ScanMonoOr2Color;
                    cmd.Parameters.Add("@Custom1Bw", DbType.Int32).Value = printer.Custom1Bw;
                    cmd.Parameters.Add("@Custom12Color", DbType.Int32).Value = printer.Custom12Color;
                    cmd.Parameters.Add("@Custom1Color", DbType.Int32).Value = printer.Custom1Color;
                    cmd.Parameters.Add("@Custom1Total", DbType.Int32).Value = printer.Custom1Total;
                    cmd.Parameters.Add("@Custom2Bw", DbType.Int32).Value = printer.Custom2Bw;
                    cmd.Parameters.Add("@Custom22Color", DbType.Int32).Value = printer.Custom22Color;
                    cmd.Parameters.Add("@Custom2Color", DbType.Int32).Value = printer.Custom2Color;
                    cmd.Parameters.Add("@Custom2Total", DbType.Int32).Value = printer.Custom2Total;
                    
                    // printer.Id must be set before the loops below, because each of them binds it
                    // as its foreign key.
                    printer.Id = Convert.ToInt64(cmd.ExecuteScalar());

                    // Supplies, alerts, input trays, output trays and covers are each inserted one
                    // row per item, with a fresh command per row, and every item receives its new
                    // rowid in p.Id. An empty list inserts nothing, while a null list makes
                    // foreach throw NullReferenceException.
                    foreach (var p in printer.Supplies)
                    {
                        using (SQLiteCommand cmd2 = Database.Connection.CreateCommand())
                        {
                            cmd2.CommandText = @"INSERT INTO PrinterSupply (polledPrinterID, type, colorantValue, units, level, maxCapacity, description)
		                                          VALUES (@polledPrinterID, @type, @colorantValue, @units, @level, @maxCapacity, @description);SELECT last_insert_rowid();";

                            cmd2.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = printer.Id;
                            cmd2.Parameters.Add("@type", DbType.UInt32).Value = p.Type;
                            cmd2.Parameters.Add("@units", DbType.UInt32).Value = p.Units;
                            cmd2.Parameters.Add("@level", DbType.Int64).Value = p.Level;
                            cmd2.Parameters.Add("@colorantValue", DbType.String, 255).Value = p.ColorantValue;
                            cmd2.Parameters.Add("@maxCapacity", DbType.Int64).Value = p.MaxCapacity;
                            cmd2.Parameters.Add("@description", DbType.String, 255).Value = p.Description;

                            p.Id = Convert.ToInt64(cmd2.ExecuteScalar());
                        }
                    }

                    foreach (var p in printer.Alerts)
                    {
                        using (SQLiteCommand cmd2 = Database.Connection.CreateCommand())
                        {
                            cmd2.CommandText = @"INSERT INTO PrinterAlerts (polledPrinterID, alertIndex, alertSeverityLevel, alertTrainingLevel, alertGroup, alertGroupIndex, alertLocation, alertCode, alertDescription, alertTime)
		                                          VALUES (@polledPrinterID, @alertIndex, @alertSeverityLevel, @alertTrainingLevel, @alertGroup, @alertGroupIndex, @alertLocation, @alertCode, @alertDescription, @alertTime);SELECT last_insert_rowid();";

                            cmd2.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = printer.Id;
                            cmd2.Parameters.Add("@alertIndex", DbType.UInt32).Value = p.AlertIndex;
                            cmd2.Parameters.Add("@alertSeverityLevel", DbType.UInt32).Value = p.SeverityLevel;
                            cmd2.Parameters.Add("@alertTrainingLevel", DbType.UInt32).Value = p.TrainingLevel;
                            cmd2.Parameters.Add("@alertGroup", DbType.UInt32).Value = p.AlertGroup;
                            cmd2.Parameters.Add("@alertGroupIndex", DbType.UInt32).Value = p.AlertGroupIndex;
                            cmd2.Parameters.Add("@alertLocation", DbType.UInt32).Value = p.AlertLocation;
                            cmd2.Parameters.Add("@alertCode", DbType.UInt32).Value = p.AlertCode;
                            cmd2.Parameters.Add("@alertDescription", DbType.String, 255).Value = p.Description;
                            // alertTime is stored as a 64-bit integer rather than a date, and
                            // GetAlerts reads it back the same way.
                            cmd2.Parameters.Add("@alertTime", DbType.Int64).Value = p.AlertTime;
                            p.Id = Convert.ToInt64(cmd2.ExecuteScalar());
                        }
                    }

                    foreach (var p in printer.InputTrays)
                    {
                        using (SQLiteCommand cmd2 = Database.Connection.CreateCommand())
                        {
                            cmd2.CommandText = @"INSERT INTO PrinterInputTray (polledPrinterID, units, status, currentCapacity, maxCapacity, mediaName, description)
		                                          VALUES (@polledPrinterID, @units, @status, @currentCapacity, @maxCapacity, @mediaName, @description);SELECT last_insert_rowid();";

                            cmd2.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = printer.Id;
                            cmd2.Parameters.Add("@units", DbType.UInt32).Value = p.Unit;
                            cmd2.Parameters.Add("@status", DbType.UInt32).Value = p.Status;
                            cmd2.Parameters.Add("@currentCapacity", DbType.Int64).Value = p.CurrentCapacity;
                            cmd2.Parameters.Add("@maxCapacity", DbType.Int64).Value = p.MaxCapacity;
                            cmd2.Parameters.Add("@mediaName", DbType.String, 255).Value = p.MediaName;
                            cmd2.Parameters.Add("@description", DbType.String, 255).Value = p.Description;
                            p.Id = Convert.ToInt64(cmd2.ExecuteScalar());
                        }
                    }

                    foreach (var p in printer.OutputTrays)
                    {
                        using (SQLiteCommand cmd2 = Database.Connection.CreateCommand())
                        {
                            cmd2.CommandText = @"INSERT INTO PrinterOutputTray (polledPrinterID, units, status, remainingCapacity, maxCapacity, description)
		                                          VALUES (@polledPrinterID, @units, @status, @remainingCapacity, @maxCapacity, @description);SELECT last_insert_rowid();";

                            cmd2.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = printer.Id;
                            cmd2.Parameters.Add("@units", DbType.UInt32).Value = p.Unit;
                            cmd2.Parameters.Add("@status", DbType.UInt32).Value = p.Status;
                            cmd2.Parameters.Add("@remainingCapacity", DbType.Int64).Value = p.RemainingCapacity;
                            cmd2.Parameters.Add("@maxCapacity", DbType.Int64).Value = p.MaxCapacity;
                            cmd2.Parameters.Add("@description", DbType.String, 255).Value = p.Description;
                            p.Id = Convert.ToInt64(cmd2.ExecuteScalar());
                        }
                    }

                    foreach (var p in printer.Covers)
                    {
                        using (SQLiteCommand cmd2 = Database.Connection.CreateCommand())
                        {
                            cmd2.CommandText = @"INSERT INTO PrinterCover (polledPrinterID, status, description)
		                                          VALUES (@polledPrinterID, @status, @description);SELECT last_insert_rowid();";

                            cmd2.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = printer.Id;
                            cmd2.Parameters.Add("@status", DbType.UInt32).Value = p.Status;
                            cmd2.Parameters.Add("@description", DbType.String, 255).Value = p.Description;
                            p.Id = Convert.ToInt64(cmd2.ExecuteScalar());
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Picks the reading with the highest pollID for the first printer found at this address,
        /// or null when no printer is stored there.
        /// </summary>
        public PolledPrinter GetLastPolledOld(IPAddress ip)
        {
            DiscoveredPrinter disco = GetByIp(ip);
            if (disco == null) {
                return null;
            }
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                // This method ranks by pollID, whereas GetLastPolled ranks by MeterTime. The two
                // agree only while readings are taken in poll order.
                cmd.CommandText = @"select ID
                                    from PolledPrinter
                                    where discoveredPrinterID = @discoId
                                    order by pollID desc
                                    limit 1";
                
                cmd.Parameters.Add("@discoId", DbType.UInt64).Value = disco.Id;
                object rt = cmd.ExecuteScalar();
                // ExecuteScalar returns null when the printer has no reading at all.
                if (rt == null) {
                    return null;
                }
                return GetPolledPrinterById((long)rt);
                
            }
        }

        /// <summary>
        /// Finds the printer by address and MAC together, takes the reading with the latest
        /// MeterTime, and loads it in full through GetPolledPrinterById. Returns null when the
        /// printer is unknown or has no reading.
        /// </summary>
        public PolledPrinter GetLastPolled(IPAddress ip, Byte [] macData)
        {
            DiscoveredPrinter disco = GetByIpAndMac(ip, macData);
            if (disco == null) {
                return null;
            }
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID
                                    from PolledPrinter
                                    where discoveredPrinterID = @discoId
                                    order by MeterTime desc
                                    limit 1";
                
                cmd.Parameters.Add("@discoId", DbType.UInt64).Value = disco.Id;
                object rt = cmd.ExecuteScalar();
                if (rt == null) {
                    return null;
                }
                return GetPolledPrinterById((long)rt);
                
            }
        }

        /// <summary>
        /// Loads one reading in full: the PolledPrinter row, the Poll and DiscoveredPrinter it
        /// points to, and its five child lists. Returns null when no row has this ID. Most counters
        /// go through reader.Get&lt;long&gt;, whose result carries HasValue, so a NULL counter
        /// arrives as an empty value rather than an exception.
        /// </summary>
        public PolledPrinter GetPolledPrinterById(long id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, pollID, discoveredPrinterID, printerName, printerManufacturer, printerTechnology, 
                                        isColor, model, serialNumber,
                                        bwTotal, colorTotal, 
                                        faxColorIncludeInTotals, faxBwIncludeInTotals, scanColorIncludeInTotals, scanBwIncludeInTotals,
                                        printTotal, printColor, printBw, printBwImpressions, printImpressionsTotal,
                                        printColorLevel1, printColorLevel2, printColorLevel3,
                                        copyTotal, copyColor, copyBw,
                                        faxTotal, faxColor, faxBw,
                                        scanTotal, scanColor, scanBw,
                                        tonerLevelBlack, tonerLevelCyan, tonerLevelMagenta, tonerLevelYellow,
                                        lifeCountA4, lifeCountA3,
                                        duplexTotal, duplexBw, duplexColor,
                                        a3PrintTotal, a3PrintBw, a3PrintColor, a3PrintBwIncludeInTotals, a3PrintColorIncludeInTotals,
                                        a3CopyTotal, a3CopyBw, a3CopyColor, a3CopyBwIncludeInTotals, a3CopyColorIncludeInTotals,
                                        a5Total, a5Bw, a5Color,
                                        tonerMaxCapacityBlack, tonerMaxCapacityCyan, tonerMaxCapacityMagenta, tonerMaxCapacityYellow,
                                        tonerRemainingPagesBlack, tonerRemainingPagesCyan, tonerRemainingPagesMagenta, tonerRemainingPagesYellow,
                                        MeterTime, PageCount, PowerOnCount, DeviceStatus, PrinterStatus, SysUpTime,
                                        A3FaxBw, A3FaxColor, A3FaxMonoOr2Color, A3ScanBw, A3ScanColor, A3ScanMonoOr2Color, A3CopyMonoOr2Color, A3PrintMonoOr2Color, ScanFaxBw, ScanFaxColor, ScanFaxMonoOr2Color,
                                        PrintMonoOr2Color, CopyMonoOr2Color, FaxMonoOr2Color, ScanMonoOr2Color, Custom1Bw, Custom12Color, Custom1Color, Custom1Total, Custom2Bw, Custom22Color, Custom2Color, Custom2Total
                                    from PolledPrinter
                                    where ID = @id";

                cmd.Parameters.Add("@id", DbType.UInt64).Value = id;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The poll and the printer are fetched with their own commands while this
                        // reader is still open on the same connection. A reading whose poll or
                        // printer row is gone receives null for that part.
                        Poll poll = GetPollById((long)reader["pollID"]);
                        DiscoveredPrinter disco = GetDiscoveryById((long)reader["discoveredPrinterID"]);

                        // ID, Name, Manufacturer and Technology are cast directly, so those
                        // columns must not be NULL, while the rest accept NULL. A NULL MeterTime
                        // becomes DateTime.MinValue and a NULL include-in-totals flag becomes
                        // false.
                        PolledPrinter printer = new PolledPrinter(poll, disco)
                        {
                            Id = (long)reader["ID"],
                            Name = (string)reader["printerName"],
                            Manufacturer = (string)reader["printerManufacturer"],
                            Technology = (long)reader["printerTechnology"],
                            IsColor = reader.Get<long>("isColor").HasValue ? reader.Get<long>("isColor") == 1 : (bool?)null,
                            Model = reader.GetValue<string>("model"),
                            SerialNumber = reader.GetValue<string>("serialNumber"),
                            PrintTotal = reader.Get<long>("printTotal"),
                            BwTotal = reader.Get<long>("bwTotal"),
                            ColorTotal = reader.Get<long>("colorTotal"),
                            FaxBwIncludedInTotals = reader.Get<Boolean>("faxBwIncludeInTotals") ?? false, 
                            FaxColorIncludedInTotals = reader.Get<Boolean>("faxColorIncludeInTotals") ?? false,
                            ScanColorIncludedInTotals = reader.Get<Boolean>("scanColorIncludeInTotals") ?? false,
                            ScanBwIncludedInTotals = reader.Get<Boolean>("scanBwIncludeInTotals") ?? false,
                            A3PrintBwIncludedInTotals = reader.Get<Boolean>("a3PrintBwIncludeInTotals") ?? false,
                            A3PrintColorIncludedInTotals = reader.Get<Boolean>("a3PrintColorIncludeInTotals") ?? false,
                            A3CopyColorIncludedInTotals = reader.Get<Boolean>("a3CopyColorIncludeInTotals") ?? false,
                            A3CopyBwIncludedInTotals = reader.Get<Boolean>("a3CopyBwIncludeInTotals") ?? false,
                            PrintColor = reader.Get<long>("printColor"),
                            PrintBwImpressions = reader.Get<long>("printBwImpressions"),
                            PrintImpressionsTotal = reader.Get<long>("printImpressionsTotal"),
                            PrintColorLevel1 = reader.Get<long>("printColorLevel1"),
                            PrintColorLevel2 = reader.Get<long>("printColorLevel2"),
                            PrintColorLevel3 = reader.Get<long>("printColorLevel3"),
                            PrintBw = reader.Get<long>("printBw"),
                            CopyTotal = reader.Get<long>("copyTotal"),
                            CopyColor = reader.Get<long>("copyColor"),
                            CopyBw = reader.Get<long>("copyBw"),
                            FaxTotal = reader.Get<long>("faxTotal"),
                            FaxColor = reader.Get<long>("faxColor"),
                            FaxBw = reader.Get<long>("faxBw"),
                            ScanTotal = reader.Get<long>("scanTotal"),
                            ScanColor = reader.Get<long>("scanColor"),
                            ScanBw = reader.Get<long>("scanBw"),
                            TonerLevelBlack = reader.Get<long>("tonerLevelBlack"),
                            TonerLevelCyan = reader.Get<long>("tonerLevelCyan"),
                            TonerLevelMagenta = reader.Get<long>("tonerLevelMagenta"),
                            TonerLevelYellow = reader.Get<long>("tonerLevelYellow"),
                            LifeCountA4 = reader.Get<long>("lifeCountA4"),
                            LifeCountA3 = reader.Get<long>("lifeCountA3"),
                            DuplexTotal = reader.Get<long>("duplexTotal"),
                            DuplexBw = reader.Get<long>("duplexBw"),
                            DuplexColor = reader.Get<long>("duplexColor"),
                            A3PrintTotal = reader.Get<long>("a3PrintTotal"),
                            A3PrintBw = reader.Get<long>("a3PrintBw"),
                            A3PrintColor = reader.Get<long>("a3PrintColor"),
                            A3CopyTotal = reader.Get<long>("a3CopyTotal"),
                            A3CopyBw = reader.Get<long>("a3CopyBw"),
                            A3CopyColor = reader.Get<long>("a3CopyColor"),
                            A5Total = reader.Get<long>("a5Total"),
                            A5Bw = reader.Get<long>("a5Bw"),
                            A5Color = reader.Get<long>("a5Color"),
                            TonerMaxCapacityBlack = reader.Get<long>("tonerMaxCapacityBlack"),
                            TonerMaxCapacityCyan = reader.Get<long>("tonerMaxCapacityCyan"),
                            TonerMaxCapacityMagenta = reader.Get<long>("tonerMaxCapacityMagenta"),
                            TonerMaxCapacityYellow = reader.Get<long>("tonerMaxCapacityYellow"),
                            TonerRemainingPagesBlack = reader.Get<long>("tonerRemainingPagesBlack"),
                            TonerRemainingPagesCyan = reader.Get<long>("tonerRemainingPagesCyan"),
                            TonerRemainingPagesMagenta = reader.Get<long>("tonerRemainingPagesMagenta"),
                            TonerRemainingPagesYellow = reader.Get<long>("tonerRemainingPagesYellow"),
                            MeterTime = (DateTime)(reader["MeterTime"] == DBNull.Value ? DateTime.MinValue : reader["MeterTime"]),
                            PageCount = reader.Get<long>("PageCount"),
                            PowerOnCount = reader.Get<long>("PowerOnCount"),
                            DeviceStatus = reader.Get<long>("DeviceStatus"),
                            PrinterStatus = reader.Get<long>("PrinterStatus"),
                            SysUptime = reader.Get<long>("SysUpTime"),
                            A3FaxBw = reader.Get<long>("A3FaxBw"),
                            A3FaxColor = reader.Get<long>("A3FaxColor"),
                            A3FaxMonoOr2Color = reader.Get<long>("A3FaxMonoOr2Color"),
                            A3ScanBw = reader.Get<long>("A3ScanBw"),
                            A3ScanColor = reader.Get<long>("A3ScanColor"),
                            A3ScanMonoOr2Color = reader.Get<long>("A3ScanMonoOr2Color"),
                            A3CopyMonoOr2Color = reader.Get<long>("A3CopyMonoOr2Color"),
                            A3PrintMonoOr2Color = reader.Get<long>("A3PrintMonoOr2Color"),
                            ScanFaxBw = reader.Get<long>("ScanFaxBw"),
                            ScanFaxColor = reader.Get<long>("ScanFaxColor"),
                            ScanFaxMonoOr2Color = reader.Get<long>("ScanFaxMonoOr2Color"),
                            PrintMonoOr2Color = reader.Get<long>("PrintMonoOr2Color"),
                            CopyMonoOr2Color = reader.Get<long>("CopyMonoOr2Color"),
                            FaxMonoOr2Color = reader.Get<long>("FaxMonoOr2Color"),
                            ScanMonoOr2Color = reader.Get<long>("ScanMonoOr2Color"),
                            Custom1Bw = reader.Get<long>("Custom1Bw"),
                            Custom12Color = reader.Get<long>("Custom12Color"),
                            Custom1Color = reader.Get<long>("Custom1Color"),
                            Custom1Total = reader.Get<long>("Custom1Total"),
                            Custom2Bw = reader.Get<long>("Custom2Bw"),
                            Custom22Color = reader.Get<long>("Custom22Color"),
                            Custom2Color = reader.Get<long>("Custom2Color"),
                            Custom2Total = reader.Get<long>("Custom2Total")
                        };
                        // Child lists are loaded after the row is mapped, each keyed by the
                        // reading's own Id, which matches the polledPrinterID written by
                        // Save(Poll, PolledPrinter).
                        printer.Alerts = GetAlerts(printer.Id);
                        printer.Supplies = GetSupplies(printer.Id);
                        printer.InputTrays = GetInputTrays(printer.Id);
                        printer.OutputTrays = GetOutputTrays(printer.Id);
                        printer.Covers = GetCovers(printer.Id);

                        return printer;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns every cover row of one reading, in the order SQLite yields them, or an empty
        /// list. status must be non-null; a NULL description comes back as null.
        /// </summary>
        protected List<PrinterCover> GetCovers(long? id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, polledPrinterID, status, description 
                                    from PrinterCover
                                    where polledPrinterID = @polledPrinterID";

                cmd.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = id;
                List<PrinterCover> covers = new List<PrinterCover>();

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        covers.Add(new PrinterCover
                        {
                            Id = (Int64)reader["ID"],
                            Status = (Int64)reader["status"],
                            Description = (reader["description"] == DBNull.Value ? null : (string)reader["description"])
                        });
                    }
                }

                return covers;
            }
        }

        /// <summary>
        /// units, status, both capacities and mediaName are cast without a NULL check, so a NULL in
        /// any of them throws InvalidCastException. Only description is mapped to null.
        /// </summary>
        protected List<PrinterInputTray> GetInputTrays(long? id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, polledPrinterID, units, status, currentCapacity, maxCapacity, mediaName, description
                                    from PrinterInputTray
                                    where polledPrinterID = @polledPrinterID";

                cmd.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = id;
                List<PrinterInputTray> trays = new List<PrinterInputTray>();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        trays.Add(new PrinterInputTray
                        {
                            Id = (Int64)reader["ID"],
                            Unit = (Int64)reader["units"],
                            Status = (Int64)reader["status"],
                            CurrentCapacity = (Int64)reader["currentCapacity"],
                            MaxCapacity = (Int64)reader["maxCapacity"],
                            MediaName = (string)reader["mediaName"],
                            Description = (reader["description"] == DBNull.Value ? null : (string)reader["description"])
                        });
                    }
                }

                return trays;
            }
        }

        /// <summary>
        /// Reads the output trays of one reading with the same rules as GetInputTrays.
        /// remainingCapacity takes the place of currentCapacity, and there is no media name.
        /// </summary>
        protected List<PrinterOutputTray> GetOutputTrays(long? id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, polledPrinterID, units, status, remainingCapacity, maxCapacity, description
                                    from PrinterOutputTray
                                    where polledPrinterID = @polledPrinterID";

                cmd.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = id;
                List<PrinterOutputTray> trays = new List<PrinterOutputTray>();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        trays.Add(new PrinterOutputTray
                        {
                            Id = (Int64)reader["ID"],
                            Unit = (Int64)reader["units"],
                            Status = (Int64)reader["status"],
                            RemainingCapacity = (Int64)reader["remainingCapacity"],
                            MaxCapacity = (Int64)reader["maxCapacity"],
                            Description = (reader["description"] == DBNull.Value ? null : (string)reader["description"])
                        });
                    }
                }

                return trays;
            }
        }

        /// <summary>
        /// type, units, level and maxCapacity must be non-null. description and colorantValue may
        /// be NULL and come back as null.
        /// </summary>
        protected List<PrinterSupply> GetSupplies(long? id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, polledPrinterID, type, colorantValue, units, level, maxCapacity, description
                                    from PrinterSupply
                                    where polledPrinterID = @polledPrinterID";

                cmd.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = id;
                List<PrinterSupply> supplies = new List<PrinterSupply>();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        supplies.Add(new PrinterSupply
                        {
                            Id = (Int64)reader["ID"],
                            Type = (Int64)reader["type"],
                            Units = (Int64)reader["units"],
                            Level = (Int64)reader["level"],
                            MaxCapacity = (Int64)reader["maxCapacity"],
                            Description = (reader["description"] == DBNull.Value ? null : (string)reader["description"]),
                            ColorantValue = (reader["colorantValue"] == DBNull.Value ? null : (string)reader["colorantValue"]),
                        });
                    }
                }

                return supplies;
            }
        }

        /// <summary>
        /// Unlike the other child readers, this one reads the numeric alert fields through
        /// Get&lt;long&gt;, so they accept NULL; only ID is cast directly.
        /// </summary>
        protected List<PrinterAlert> GetAlerts(long? id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, polledPrinterID, alertIndex, alertSeverityLevel, alertTrainingLevel, alertGroup, alertGroupIndex, alertLocation, alertCode, alertDescription, alertTime
                                    from PrinterAlerts
                                    where polledPrinterID = @polledPrinterID";

                cmd.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = id;
                List<PrinterAlert> alerts = new List<PrinterAlert>();

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        alerts.Add(new PrinterAlert
                        {
                            Id = (Int64)reader["ID"],
                            AlertIndex = reader.Get<long>("alertIndex"),
                            SeverityLevel = reader.Get<long>("alertSeverityLevel"),
                            TrainingLevel = reader.Get<long>("alertTrainingLevel"),
                            AlertGroup = reader.Get<long>("alertGroup"),
                            AlertGroupIndex = reader.Get<long>("alertGroupIndex"),
                            AlertLocation = reader.Get<long>("alertLocation"),
                            AlertCode = reader.Get<long>("alertCode"),
                            Description = (reader["alertDescription"] == DBNull.Value ? null : (string)reader["alertDescription"]),
                            AlertTime = reader.Get<long>("alertTime")
                        });
                    }
                }

                return alerts;
            }
        }

        /// <summary>
        /// Builds a PollDto from a Poll row. A NULL endDate or reportDate becomes
        /// DateTime.MinValue, so an unfinished or unreported poll shows MinValue to callers and
        /// never null.
        /// </summary>
        protected Poll ReadPoll(SQLiteDataReader rdr)
        {
            return new PollDto
            {
                Id = (long)rdr["ID"],
                StartDate = (DateTime)rdr["startDate"],
                EndDate = rdr["endDate"] == DBNull.Value ? DateTime.MinValue : (DateTime)rdr["endDate"],
                ReportDate = rdr["reportDate"] == DBNull.Value ? DateTime.MinValue : (DateTime)rdr["reportDate"]
            };
        }

        /// <summary>
        /// Reads one Poll row by ID through ReadPoll, or returns null when none matches.
        /// GetPolledPrinterById uses it to attach each reading's poll.
        /// </summary>
        public Poll GetPollById(long id)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, startDate, endDate, reportDate
                                    from Poll
                                    where ID = @ID";

                cmd.Parameters.Add("@ID", DbType.UInt64).Value = id;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? ReadPoll(reader) : null;
                }
            }
        }


        /// <summary>
        /// Takes the poll with the newest reportDate, as stamped by SetReported, or returns null
        /// when no poll has been reported. VacuumDb and GetLastReportedPolledPrinters both key off
        /// this poll.
        /// </summary>
        public Poll GetLastReportedPoll()
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, startDate, endDate, reportDate
                                    from Poll
                                    where reportDate is not null
                                    order by reportDate desc";

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? ReadPoll(reader) : null;
                }
            }
        }

        /// <summary>
        /// Orders on endDate descending. SQLite sorts NULL lowest, so a poll still running comes
        /// after every finished one and is returned only when no poll has ended. Ties are not
        /// broken by startDate, unlike VacuumDb's query.
        /// </summary>
        public Poll GetLastPoll()
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, startDate, endDate, reportDate
                                    from Poll
                                    order by endDate desc";

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? ReadPoll(reader) : null;
                }
            }
        }


        /// <summary>
        /// Finds the reading taken for this printer in this poll and loads it in full, or returns
        /// null when there is none. Both arguments must be non-null, because their Ids are read
        /// directly.
        /// </summary>
        public PolledPrinter GetPolling(Poll poll, DiscoveredPrinter printer)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT ID
                                    FROM PolledPrinter 
                                    WHERE pollID = @pollId and discoveredPrinterID = @discoveredId";

                cmd.Parameters.Add("@pollId", DbType.UInt64).Value = poll.Id;
                cmd.Parameters.Add("@discoveredId", DbType.UInt64).Value = printer.Id;

                var obj = cmd.ExecuteScalar();
                return obj == null ? null : GetPolledPrinterById((long)obj);
            }
        }

        /// <summary>
        /// Derives vendor entries from the readings of the last reported poll. VendorID is the arc
        /// after the first eleven characters: for '1.3.6.1.4.1.1234.5', Substring(11) gives
        /// '.1234.5', splitting on '.' gives '', '1234' and '5', and element 1 is 1234. With a
        /// leading dot, '.1.3.6.1.4.1.1234.5' gives '1.1234.5', and element 1 is again 1234. A
        /// shorter OID makes Substring or the index throw.
        /// </summary>
        public IList<PrinterModel> GetDiscoveredPrinterModels()
        {
            var printerModels = new List<PrinterModel>();
            var lrp = this.GetLastReportedPolledPrinters();
            foreach (PolledPrinter pp in lrp)
            {
                printerModels.Add(new PrinterModel()
                                      {
                                          VendorID = int.Parse(pp.Discovery.SysObjectId.Substring(11).Split('.')[1]),
                                          SysObjectId = pp.Discovery.SysObjectId,
                                          ModelName = pp.Model,
                                          PrinterKey = pp.Discovery.PrinterKey
                                      });
            }
            return printerModels;
        }

        /// <summary>
        /// Loads every reading of the last reported poll in full, or returns an empty list when no
        /// poll has been reported. The poll is found before the lock is taken. Each row's ID is
        /// then expanded through GetPolledPrinterById while the outer reader is still open.
        /// </summary>
        public List<PolledPrinter> GetLastReportedPolledPrinters()
        {
            List<PolledPrinter> list = new List<PolledPrinter>();
            Poll poll = GetLastReportedPoll();
            if (poll != null)
            {
                // The lock keeps locked saves and VacuumDb's deletes from running while the
                // readings of this poll are gathered.
                lock (Database)
                {
                    using (SQLiteCommand cmd = Database.Connection.CreateCommand())
                    {
                        cmd.CommandText = @"select ID 
                                    from PolledPrinter
                                    where pollID = @pollID";

                        cmd.Parameters.Add("@pollID", DbType.UInt64).Value = poll.Id;
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(GetPolledPrinterById((long)reader["ID"]));
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Stamps the poll with the current time, both on the object and in its row. That makes it
        /// the poll GetLastReportedPoll returns, and so one of the two polls VacuumDb spares. If
        /// the Id has no row, the table stays unchanged, although the object still carries the new
        /// date.
        /// </summary>
        public void SetReported(Poll poll)
        {
            lock (Database)
            {
                using (SQLiteCommand cmd = Database.Connection.CreateCommand())
                {
                    // Uses local time, as DateTime.Now does in HideOldDiscoveries. The date is set
                    // on the object before binding, so the stored value and the object's value are
                    // the same.
                    poll.ReportDate = DateTime.Now;

                    cmd.CommandText = "UPDATE Poll Set ReportDate = @date where ID = @id";

                    cmd.Parameters.Add("@id", DbType.UInt64).Value = poll.Id;
                    cmd.Parameters.Add("@date", DbType.DateTime).Value = poll.ReportDate;
                    cmd.ExecuteNonQuery();

                }
            }
        }

        /// <summary>
        /// Writes one info line for the last poll and one for the last reported poll, or a
        /// not-found line for each that is missing. Unset dates print as DateTime.MinValue, because
        /// ReadPoll maps NULL to it.
        /// </summary>
        public void LogPollStatus()
        {
            lock (Database)
            {
                var lrpoll = GetLastReportedPoll();
                var lpoll = GetLastPoll();
                if (lpoll == null) Log.Info("No last poll found.");
                else Log.InfoFormat("Last poll Id = {0}, Start = {1}, End = {2}, Report = {3}", lpoll.Id, lpoll.StartDate, lpoll.EndDate, lpoll.ReportDate);
                if (lrpoll == null) Log.Info("No last report poll found.");
                else Log.InfoFormat("Last report poll Id = {0}, Start = {1}, End = {2}, Report = {3}", lrpoll.Id, lrpoll.StartDate, lrpoll.EndDate, lrpoll.ReportDate);
            }
        }

        /// <summary>
        /// Reads the PollingLog rows that SaveEvents wrote for one reading. status is cast straight
        /// from long to MeterStatus, so any stored number becomes an enum value, named or not. The
        /// text columns map NULL to null.
        /// </summary>
        public List<Agent.Data.Remote.MeterEvent> GetEventsFor(long polledPrinterId)
        {
            using (SQLiteCommand cmd = Database.Connection.CreateCommand())
            {
                cmd.CommandText = @"select ID, polledPrinterID, status, type, name, oid, details
                                    from PollingLog
                                    where polledPrinterID = @polledPrinterID";

                cmd.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = polledPrinterId;

                List<Agent.Data.Remote.MeterEvent> pollingErrors = new List<Agent.Data.Remote.MeterEvent>();

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        pollingErrors.Add(new Agent.Data.Remote.MeterEvent
                        {
                            Id = (Int64)reader["ID"],
                            Status = (Agent.Data.Remote.MeterStatus)(long)reader["status"],
                            Type = (reader["type"] == DBNull.Value ? null : (string)reader["type"]),
                            Name = (reader["name"] == DBNull.Value ? null : (string)reader["name"]),
                            Oid = (reader["oid"] == DBNull.Value ? null : (string)reader["oid"]),
                            Details = (reader["details"] == DBNull.Value ? null : (string)reader["details"])
                        });
                    }
                }

                return pollingErrors;
            }
        }


        /// <summary>
        /// Inserts each event against printer.Id and gives each its new rowid. The poll must be a
        /// LoggingPoll or ArgumentException is thrown, and, as in Save(Poll, PolledPrinter),
        /// nothing else of it is used. printer.Id must already be set, so the reading has to be
        /// saved first. An empty list writes nothing.
        /// </summary>
        public void SaveEvents(Poll poll, PolledPrinter printer, List<Agent.Data.Remote.MeterEvent> meterEvents)
        {
            lock (Database)
            {
                LoggingPoll lp = poll as LoggingPoll;
                if (lp == null) throw new ArgumentException();

                foreach (var evt in meterEvents)
                {
                    using (SQLiteCommand cmd2 = Database.Connection.CreateCommand())
                    {
                        cmd2.CommandText = @"INSERT INTO PollingLog (polledPrinterID, status, type, name, oid, details)
		                                          VALUES (@polledPrinterID, @status, @type, @name, @oid, @details);SELECT last_insert_rowid();";

                        cmd2.Parameters.Add("@polledPrinterID", DbType.UInt64).Value = printer.Id;
                        // The enum value is bound as it stands, and GetEventsFor casts it back
                        // from long.
                        cmd2.Parameters.Add("@status", DbType.UInt32).Value = evt.Status;
                        cmd2.Parameters.Add("@type", DbType.String, 255).Value = evt.Type;
                        cmd2.Parameters.Add("@name", DbType.String, 255).Value = evt.Name;
                        cmd2.Parameters.Add("@oid", DbType.String, 255).Value = evt.Oid;
                        cmd2.Parameters.Add("@details", DbType.String, 255).Value = evt.Details;
                        evt.Id = Convert.ToInt64(cmd2.ExecuteScalar());
                    }
                }
            }
        }
    }
}
