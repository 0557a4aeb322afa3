/*
 * Keeps the agent's local SQLite store of discoveries, polls and polled printer data, and rebuilds
 * its schema when the file is new or its stored schema version differs from the one in the code.
 * The constructor opens the connection at once, and opening runs the version check and, if needed,
 * the rebuild, so callers always get a connection whose tables match the script below. A rebuild
 * drops every table and carries the previously stored agent version into the fresh Versions table.
 * The agent version can later be read or replaced through the public methods on the same
 * connection.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Reflection;

using Agent.Data.CollectedData;

using Lextm.SharpSnmpLib;

using log4net;

#endregion

namespace Agent.SnmpService.Manager
{
    public class Database
    {
        /// <summary>
        /// Compared as exact text with the stored dbVersion row; changing this value makes every
        /// existing file fail the check on its next open, so all its tables and data are dropped
        /// and recreated.
        /// </summary>
        private const string DbVersion = "2.2.0";

        /// <summary>
        /// Set by each successful call to Open and shared by every query in this class; methods
        /// other than Open assume it is already open.
        /// </summary>
        public SQLiteConnection Connection { get; private set; }

        private readonly string _dbFile;
        private readonly ILog _log = LogManager.GetLogger(typeof(Database));
        /// <summary>
        /// Starts true and is set false only when GetConnectionString had to create the file, which
        /// forces a rebuild even before the version check runs.
        /// </summary>
        private bool _validDbStructure = true;
        /// <summary>
        /// Agent version that survives a rebuild: read from the old Versions table, or taken from
        /// the running assembly when none can be read.
        /// </summary>
        private string _agentVerion;

        /// <summary>
        /// Opening happens inside the constructor, so any SQLiteException from Open or the rebuild
        /// escapes to whoever creates the instance.
        /// </summary>
        public Database(EnvironmentSettings settings)
        {
            _dbFile = settings.GetFullFilePath("poll.db");
            Open();
        }

        /// <summary>
        /// Has a side effect: a missing file is created empty and marks the structure invalid, so
        /// it must run before RecreateDbIfNeeded within Open.
        /// </summary>
        protected string GetConnectionString()
        {
            if (!File.Exists(_dbFile))
            {
                _log.Info("Recreating DB file");
                _validDbStructure = false;
                SQLiteConnection.CreateFile(_dbFile);
            }

            return $"Data Source={_dbFile}";
        }

        protected bool IsOpen()
        {
            // A connection that exists but was closed or failed counts as not open, which lets
            // Open be called again on this instance.
            return (this.Connection != null) && (this.Connection.State == ConnectionState.Open);
        }

        /// <summary>
        /// Opens the file, enables foreign keys, then checks and if needed rebuilds the schema;
        /// calling it while already open throws.
        /// </summary>
        public void Open()
        {
            _log.Info("Opening DB");
            if (IsOpen())
            {
                _log.Error("DB already opened");
                throw new Exception("Connection already open!");
            }

            // Each call builds a new connection object and replaces the previous reference, even
            // when that one was left disposed by a failed earlier open.
            Connection = new SQLiteConnection
                {
                    ConnectionString = GetConnectionString()
                };

            try
            {
                Connection.Open();

                using (var cmd = new SQLiteCommand(Connection))
                {
                    cmd.CommandText = "PRAGMA foreign_keys = ON;";
                    cmd.ExecuteNonQuery();
                }

                RecreateDbIfNeeded();
            }
            catch (SQLiteException ex)
            {
                _log.Fatal("Error opening " + _dbFile, ex);
                // The failed connection is disposed but stays assigned to Connection, then the
                // original exception is rethrown to the caller.
                Connection.Dispose();
                throw;
            }

            // Only logs; a connection that did not reach the open state is returned to the caller
            // without an exception.
            if (Connection.State != ConnectionState.Open)
            {
                _log.Fatal("Error while trying to open local storage database! This usually means the database file content doesn't appear to be a valid SQLite database.");
            }
        }

        /// <summary>
        /// Disposes the connection when the object is collected and clears the reference so a
        /// second pass does nothing.
        /// </summary>
        ~Database()
        {
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        /// <summary>
        /// Returns false when there is no Versions table, when it has no rows, or when the first
        /// row in descending text order differs from DbVersion; only an exact match returns true.
        /// </summary>
        protected bool IsCurrentVersion()
        {
            using (var cmd = new SQLiteCommand(Connection))
            {
                // Checking sqlite_master first keeps the second query from failing with a
                // missing-table error on a fresh or foreign file.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' and name = 'Versions'";
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        _log.InfoFormat("Found version table");
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            using (var cmd = new SQLiteCommand(Connection))
            {
                cmd.CommandText = "SELECT dbVersion FROM Versions order by dbVersion DESC";
                using (var rdr = cmd.ExecuteReader())
                {
                    // Ordering is by text, so with rows 2.2.0 and 2.10.0 the reader returns 2.2.0
                    // first, and only that first row is compared.
                    return rdr.Read() && (rdr["dbVersion"].ToString() == DbVersion);
                }
            }
        }

        /// <summary>
        /// Rebuilds unless the file existed before this open and already carries the current schema
        /// version; the steps run in order: keep the agent version, drop all tables, run the
        /// creation script, store both versions.
        /// </summary>
        protected void RecreateDbIfNeeded()
        {
            bool isCurrentVersion = IsCurrentVersion();
            _log.InfoFormat("Db has current version? {0}", isCurrentVersion);

            if (_validDbStructure && isCurrentVersion)
            {
                _log.Info("No need to recreate db");

                return;
            }

            using (var cmd = new SQLiteCommand(Connection))
            {
                // Read before any table is dropped, since the drop below removes the Versions
                // table holding this value.
                cmd.CommandText = "SELECT agentVersion FROM Versions order by agentVersion DESC";
                try
                {
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            _agentVerion = rdr["agentVersion"].ToString();
                        }
                        else
                        {
                            _log.Warn("No agentVersion in poll.db");
                            // An empty Versions table falls back to the version number of the
                            // running assembly.
                            _agentVerion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        }
                    }
                }
                catch (Exception)
                {
                    _log.Warn("No Versions table");
                    // A missing Versions table makes this query throw, which lands here; the
                    // fallback is the same assembly version as for an empty table.
                    _agentVerion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
            }

            using (var cmd = new SQLiteCommand(Connection))
            {
                _log.Info("Recreating db structure");

                var tableNames = new List<string>();
                // Every user table is listed, including ones this schema does not define, so a
                // rebuild leaves only the tables in the script below.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        string name = rdr["name"].ToString();
                        // sqlite_sequence is the internal table SQLite keeps for AUTOINCREMENT
                        // counters and cannot be dropped directly.
                        if (name != "sqlite_sequence")
                        {
                            tableNames.Add(name);
                            _log.InfoFormat("Found table {0}", name);
                        }
                    }
                }

                // With enforcement off, tables referenced by other tables can be dropped in name
                // order without foreign key errors.
                cmd.CommandText = "PRAGMA foreign_keys = OFF;";
                cmd.ExecuteNonQuery();

                foreach (string name in tableNames)
                {
                    // Embedded double quotes are doubled so each name stays a single quoted
                    // identifier.
                    cmd.CommandText = string.Format("DROP TABLE \"{0}\"", name.Replace("\"", "\"\""));
                    cmd.ExecuteNonQuery();
                }

                cmd.CommandText = @"
                    PRAGMA foreign_keys = OFF;

                    BEGIN;

                    CREATE TABLE ""Discovery"" (
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                        ""startDate"" DATETIME NOT NULL,
                        ""endDate"" DATETIME NULL
                    );

                    CREATE TABLE ""Poll"" (
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                        ""startDate"" DATETIME NOT NULL,
                        ""endDate"" DATETIME NULL,
                        ""reportDate"" DATETIME NULL
                    );

                    CREATE INDEX ""Poll.startDate"" ON ""Poll""(""startDate"");
                    CREATE INDEX ""Poll.endDate"" ON ""Poll""(""endDate"");
                  
                    CREATE TABLE ""DiscoveredPrinter""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                        ""hidden"" INTEGER NOT NULL,
                        ""ipAddress"" BINARY(16) NOT NULL,-- 16 bytes = 128 bits (IPv6)
                        ""macAddress"" BINARY(6) NOT NULL,
                        ""lastScanTime"" DATETIME NOT NULL,
                        ""lastScanID"" INTEGER DEFAULT NULL,
                        ""discoveryTime"" DATETIME NOT NULL,
                        ""sysObjectId"" VARCHAR(255) NOT NULL,
                        ""description"" VARCHAR(255) NOT NULL,
                        ""printerKey"" VARCHAR(255) NOT NULL,
                        CONSTRAINT ""lastScan""
                            FOREIGN KEY(""lastScanID"")
                            REFERENCES ""Discovery""(""ID"")
                            ON DELETE RESTRICT
                            ON UPDATE CASCADE
                    );

                    CREATE INDEX ""DiscoveredPrinter.scanTime"" ON ""DiscoveredPrinter""(""lastScanTime"");
                    CREATE INDEX ""DiscoveredPrinter.lastScan"" ON ""DiscoveredPrinter""(""lastScanID"");

                    CREATE TABLE ""PolledPrinter""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
                        ""pollID"" INTEGER NOT NULL,
                        ""discoveredPrinterID"" INTEGER NOT NULL,
                        ""printerName"" VARCHAR(127) NOT NULL,
                        ""printerManufacturer"" VARCHAR(63) NOT NULL,
                        ""printerTechnology"" INTEGER NOT NULL,

                        ""isColor"" INTEGER NULL,  
                        ""model"" VARCHAR(255) NULL,
                        ""serialNumber"" VARCHAR(255) NULL,
                        ""location"" VARCHAR(255) NULL,
                        ""printTotal"" INTEGER NULL,  
                        ""bwTotal"" INTEGER NULL,  
                        ""colorTotal"" INTEGER NULL,  
                        ""printColor"" INTEGER NULL,  
                        ""printBwImpressions"" INTEGER NULL,
                        ""printColorLevel1"" INTEGER NULL,
                        ""printColorLevel2"" INTEGER NULL,
                        ""printColorLevel3"" INTEGER NULL,
                        ""printImpressionsTotal"" INTEGER NULL,
                        ""printBw"" INTEGER NULL,  
                        ""copyTotal"" INTEGER NULL,  
                        ""copyColor"" INTEGER NULL,  
                        ""copyBw"" INTEGER NULL,  
                        ""faxTotal"" INTEGER NULL,  
                        ""faxColor"" INTEGER NULL,
                        ""faxColorIncludeInTotals"" BOOL DEFAULT 0,   
                        ""faxBw"" INTEGER NULL,  
                        ""faxBwIncludeInTotals"" BOOL DEFAULT 0,
                        ""scanTotal"" INTEGER NULL,  
                        ""scanColor"" INTEGER NULL,  
                        ""scanColorIncludeInTotals"" BOOL DEFAULT 0,
                        ""scanBw"" INTEGER NULL,  
                        ""scanBwIncludeInTotals"" BOOL DEFAULT 0,
                        ""ScanFaxBw"" INTEGER NULL,
                        ""ScanFaxColor"" INTEGER NULL,
                        ""ScanFaxMonoOr2Color"" INTEGER NULL,
                        ""tonerLevelBlack"" INTEGER NULL,  
                        ""tonerLevelCyan"" INTEGER NULL,  
                        ""tonerLevelMagenta"" INTEGER NULL,  
                        ""tonerLevelYellow"" INTEGER NULL,  
                        ""lifeCountA4"" INTEGER NULL,  
                        ""lifeCountA3"" INTEGER NULL, 
                        ""duplexTotal"" INTEGER NULL,  
                        ""duplexBw"" INTEGER NULL,  
                        ""duplexColor"" INTEGER NULL,  
                        ""a3PrintTotal"" INTEGER NULL,  
                        ""a3PrintBw"" INTEGER NULL,  
                        ""a3PrintBwIncludeInTotals"" BOOL DEFAULT 0,  
                        ""a3PrintColor"" INTEGER NULL,
                        ""a3PrintColorIncludeInTotals"" BOOL DEFAULT 0,  
                        ""a3CopyTotal"" INTEGER NULL,  
                        ""a3CopyBw"" INTEGER NULL,  
                        ""a3CopyBwIncludeInTotals"" BOOL DEFAULT 0,  
                        ""a3CopyColor"" INTEGER NULL,    
                        ""a3CopyColorIncludeInTotals"" BOOL DEFAULT 0,  
                        ""A3FaxBw"" INTEGER NULL,
                        ""A3FaxColor"" INTEGER NULL,
                        ""A3FaxMonoOr2Color"" INTEGER NULL,
                        ""A3ScanBw"" INTEGER NULL,
                        ""A3ScanColor"" INTEGER NULL,
                        ""A3ScanMonoOr2Color"" INTEGER NULL,
                        ""A3CopyMonoOr2Color"" INTEGER NULL,
                        ""A3PrintMonoOr2Color"" INTEGER NULL,
                        ""a5Total"" INTEGER NULL,  
                        ""a5Bw"" INTEGER NULL,  
                        ""a5Color"" INTEGER NULL,  
                        ""tonerMaxCapacityBlack"" INTEGER NULL,  
                        ""tonerMaxCapacityCyan"" INTEGER NULL,  
                        ""tonerMaxCapacityMagenta"" INTEGER NULL,  
                        ""tonerMaxCapacityYellow"" INTEGER NULL,     
                        ""tonerRemainingPagesBlack"" INTEGER NULL,  
                        ""tonerRemainingPagesCyan"" INTEGER NULL,  
                        ""tonerRemainingPagesMagenta"" INTEGER NULL,  
                        ""tonerRemainingPagesYellow"" INTEGER NULL,
                        ""MeterTime"" DATETIME NULL,
                        ""PageCount"" INTEGER NULL,
                        ""PowerOnCount"" INTEGER NULL,
                        ""DeviceStatus"" INTEGER NULL,
                        ""PrinterStatus"" INTEGER NULL,
                        ""SysUpTime"" INTEGER NULL,    
                        ""PrintMonoOr2Color"" INTEGER NULL,
                        ""CopyMonoOr2Color"" INTEGER NULL,
                        ""FaxMonoOr2Color"" INTEGER NULL,
                        ""ScanMonoOr2Color"" INTEGER NULL,
                        ""Custom1Bw"" INTEGER NULL,
                        ""Custom12Color"" INTEGER NULL,
                        ""Custom1Color"" INTEGER NULL,
                        ""Custom1Total"" INTEGER NULL,
                        ""Custom2Bw"" INTEGER NULL,
                        ""Custom22Color"" INTEGER NULL,
                        ""Custom2Color"" INTEGER NULL,
                        ""Custom2Total"" INTEGER NULL,  
                        CONSTRAINT ""poll""
                            FOREIGN KEY(""pollID"")
                            REFERENCES ""Poll""(""ID"")
                            ON DELETE CASCADE
                            ON UPDATE CASCADE,
                        CONSTRAINT ""printer""
                            FOREIGN KEY(""discoveredPrinterID"")
                            REFERENCES ""DiscoveredPrinter""(""ID"")
                    );

                    CREATE INDEX ""PolledPrinter.poll"" ON ""PolledPrinter""(""pollID"");
                    CREATE INDEX ""PolledPrinter.printer"" ON ""PolledPrinter""(""discoveredPrinterID"");

                    CREATE TABLE ""PrinterSupply""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
                        ""polledPrinterID"" INTEGER NOT NULL,
                        ""type"" INTEGER NOT NULL,
                        ""units"" INTEGER NOT NULL,
                        ""level"" INTEGER NOT NULL,
                        ""maxCapacity"" INTEGER NOT NULL,                      
                        ""description"" VARCHAR(255) NULL,                    
                        ""colorantValue"" VARCHAR(255) NULL,   
                        CONSTRAINT ""polledPrinter""
                            FOREIGN KEY(""polledPrinterID"")
                            REFERENCES ""PolledPrinter""(""ID"")
                            ON DELETE CASCADE
                            ON UPDATE CASCADE
                    );

                    CREATE TABLE ""PrinterAlerts""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
                        ""polledPrinterID"" INTEGER NOT NULL,
                        ""alertIndex"" INTEGER NOT NULL,
                        ""alertSeverityLevel"" INTEGER NULL,
                        ""alertTrainingLevel"" INTEGER NULL,
                        ""alertGroup"" INTEGER NULL,                      
                        ""alertGroupIndex"" INTEGER NULL,                    
                        ""alertLocation"" INTEGER NULL,   
                        ""alertCode"" INTEGER NULL,   
                        ""alertDescription"" VARCHAR(255) NULL,   
                        ""alertTime"" INTEGER NULL,
                        CONSTRAINT ""polledPrinter""
                            FOREIGN KEY(""polledPrinterID"")
                            REFERENCES ""PolledPrinter""(""ID"")
                            ON DELETE CASCADE
                            ON UPDATE CASCADE
                    );

                    CREATE TABLE ""PrinterInputTray""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
                        ""polledPrinterID"" INTEGER NOT NULL,
                        ""status"" INTEGER NOT NULL,
                        ""units"" INTEGER NOT NULL,
                        ""currentCapacity"" INTEGER NOT NULL,
                        ""maxCapacity"" INTEGER NOT NULL,                      
                        ""mediaName"" VARCHAR(255) NOT NULL,                      
                        ""description"" VARCHAR(255) NULL,   
                        CONSTRAINT ""polledPrinter""
                            FOREIGN KEY(""polledPrinterID"")
                            REFERENCES ""PolledPrinter""(""ID"")
                            ON DELETE CASCADE
                            ON UPDATE CASCADE
                    );


                    CREATE TABLE ""PrinterOutputTray""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
                        ""polledPrinterID"" INTEGER NOT NULL,
                        ""status"" INTEGER NOT NULL,
                        ""units"" INTEGER NOT NULL,
                        ""remainingCapacity"" INTEGER NOT NULL,
                        ""maxCapacity"" INTEGER NOT NULL,                         
                        ""description"" VARCHAR(255) NULL,    
                        CONSTRAINT ""polledPrinter""
                            FOREIGN KEY(""polledPrinterID"")
                            REFERENCES ""PolledPrinter""(""ID"")
                            ON DELETE CASCADE
                            ON UPDATE CASCADE
                    );


                    CREATE TABLE ""PrinterCover""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
                        ""polledPrinterID"" INTEGER NOT NULL,
                        ""status"" INTEGER NOT NULL,                                    
                        ""description"" VARCHAR(255) NULL,      
                        CONSTRAINT ""polledPrinter""
                            FOREIGN KEY(""polledPrinterID"")
                            REFERENCES ""PolledPrinter""(""ID"")
                            ON DELETE CASCADE
                            ON UPDATE CASCADE
                    );


                    CREATE TABLE ""PollingLog""(
                        ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
                        ""polledPrinterID"" INTEGER NOT NULL,
                        ""status"" INTEGER NOT NULL,                                    
                        ""type"" VARCHAR(255) NOT NULL, 
                        ""name"" VARCHAR(255) NULL,
                        ""oid"" VARCHAR(255) NULL,      
                        ""details"" VARCHAR(255) NULL,
                        CONSTRAINT ""polledPrinter""
                            FOREIGN KEY(""polledPrinterID"")
                            REFERENCES ""PolledPrinter""(""ID"")
                            ON DELETE CASCADE
                            ON UPDATE CASCADE
                    );


                    CREATE TABLE ""Versions"" (
                        ""dbVersion"" VARCHAR(255) NOT NULL,
                        ""agentVersion"" VARCHAR(255) NOT NULL
                    );

                    COMMIT;
                    PRAGMA foreign_keys = ON;";

                // If any statement in the script fails, the exception leaves this method and Open,
                // and the Versions row below is not written.
                cmd.ExecuteNonQuery();
            }

            // Writes the single row for the new file, pairing the current DbVersion with the agent
            // version kept above, so the next open passes IsCurrentVersion.
            using (var cmd = Connection.CreateCommand())
            {
                _log.InfoFormat("Saving versions: db - {0} , agent - {1}", DbVersion, _agentVerion);
                cmd.CommandText = "Insert INTO Versions(dbVersion, agentVersion) values(@dbVersion, @agentVersion)";
                cmd.Parameters.Add("@dbVersion", DbType.String).Value = DbVersion;
                cmd.Parameters.Add("@agentVersion", DbType.String).Value = _agentVerion;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the agentVersion that sorts highest as text, or null when the table has no rows.
        /// </summary>
        public string GetAgentVersion()
        {
            using (var cmd = new SQLiteCommand(this.Connection))
            {
                cmd.CommandText = "SELECT agentVersion FROM Versions order by agentVersion DESC";
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    return rdr.Read() ? rdr["agentVersion"].ToString() : null;
                }
            }
        }

        /// <summary>
        /// Leaves exactly one row, replacing any stored dbVersion with the current constant as
        /// well; the delete and insert are not wrapped in a transaction.
        /// </summary>
        public void StoreAgentVersion(string version)
        {
            using (var cmd = Connection.CreateCommand())
            {
                _log.InfoFormat("Saving agent version {0}", version);
                cmd.CommandText = "DELETE FROM Versions";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "Insert INTO Versions(dbVersion, agentVersion) values(@dbVersion, @agentVersion)";
                cmd.Parameters.Add("@dbVersion", DbType.String).Value = DbVersion;
                cmd.Parameters.Add("@agentVersion", DbType.String).Value = version;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
