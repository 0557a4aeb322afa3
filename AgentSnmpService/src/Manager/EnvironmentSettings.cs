/*
 * Holds the agent's data directory and its saved connection to the config server.
 * ReadConfiguration loads the connection from a .NET config file in that directory through Nini.
 * SetConfigConnection replaces the connection in memory and writes it back to the same file. If
 * the file is missing or invalid, reading falls back to an empty connection with no proxy.
 */
namespace Agent.SnmpService.Manager
{
    using System;
    using System.IO;
    using Agent.Data.Remote;
    using Nini.Config;
    using log4net;

    public class EnvironmentSettings
    {
        public string AppName
        {
            get; 
            private set;    
        }

        public string DataDir
        {
            get; 
            private set;
        }

        public ConfigConnection ConfigConnection
        {
            get; 
            private set;
        }
        
        /// <summary>
        /// The default data directory is a folder named after AppName under the common application
        /// data folder. It is created if missing.
        /// </summary>
        public EnvironmentSettings()
        {
            AppName = "fenbeFenPrinterAgent";
            DataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + AppName;

            if (!Directory.Exists(DataDir)) Directory.CreateDirectory(DataDir);
        }

        /// <summary>
        /// Runs the default constructor first, which creates the default folder, then points
        /// DataDir elsewhere. The given folder itself is not created here.
        /// </summary>
        public EnvironmentSettings(string dataDir): this()
        {
            DataDir = dataDir;
        }

        /// <summary>
        /// Joins by plain concatenation. For example, DataDir "D:\data" and "a.config" give
        /// "D:\data\a.config".
        /// </summary>
        public string GetFullFilePath(string shortName)
        {
            return DataDir + Path.DirectorySeparatorChar + shortName;
        }

        protected string GetConfigName()
        {
            return GetFullFilePath(AppName + ".config");
        }

        /// <summary>
        /// Reads the "Configuration" section. An empty LocationGuid becomes null, and ProxyType is
        /// parsed by name. Proxy URI and auth are read only when a proxy is set, and credentials
        /// only when proxy auth is set.
        /// </summary>
        public void ReadConfiguration()
        {
            var log = LogManager.GetLogger(typeof(EnvironmentSettings));
            try
            {
                var src = new DotNetConfigSource(GetConfigName());
                var main = src.Configs["Configuration"];

               
                ConfigConnection = new ConfigConnection
                {
                    LocationGuid = string.IsNullOrEmpty(main.GetString("LocationGuid")) ? (Guid?)null : new Guid(main.GetString("LocationGuid")),
                    ServerUri = new Uri(main.GetString("ConfigServerUrl")),
                    ProxyType = (ProxyType)Enum.Parse(typeof(ProxyType), main.GetString("ProxyType"))
                };

                if (ConfigConnection.ProxyType != ProxyType.None)
                {
                    var uri = main.GetString("ProxyUri");
                    if (uri != null) ConfigConnection.ProxyUri = new Uri(uri);
                    ConfigConnection.ProxyAuth = (ProxyAuthentication)Enum.Parse(typeof(ProxyAuthentication), main.GetString("ProxyAuth"));
                    if (ConfigConnection.ProxyAuth != ProxyAuthentication.None)
                    {
                        ConfigConnection.Username = main.GetString("Username");
                        ConfigConnection.Password = main.GetString("Password"); 
                    }
                }
            }
            catch (Exception e)
            {
                
                // Any failure, such as a missing file, a bad GUID, URI or enum name, leaves a
                // connection with no server URI and no proxy instead of throwing.
                ConfigConnection = new ConfigConnection
                {
                    LocationGuid = null,
                    ServerUri = null,
                    ProxyType = ProxyType.None,
                    ProxyUri = null,
                    ProxyAuth = ProxyAuthentication.None,
                    Username = null,
                    Password = null,
                };
                log.Warn("Error loading ini file", e);
            }
        }

        /// <summary>
        /// The new connection is assigned before saving, so it is used in memory even if writing
        /// the file fails. Only FileNotFoundException is caught; other save errors reach the
        /// caller.
        /// </summary>
        public void SetConfigConnection(ConfigConnection conn)
        {
            ConfigConnection = conn;
            var log = LogManager.GetLogger(typeof(EnvironmentSettings));
            try
            {
                var src = new DotNetConfigSource();
                var main = src.AddConfig("Configuration");

                // Uses the same keys that ReadConfiguration expects. A missing GUID is written as
                // an empty string, which reads back as null.
                main.Set("LocationGuid", !conn.LocationGuid.HasValue ? "" : conn.LocationGuid.Value.ToString());
                main.Set("ConfigServerUrl", conn.ServerUri);
                main.Set("ProxyType", conn.ProxyType);
                // Optional values are left out when null, so ReadConfiguration's GetString returns
                // nothing for those keys.
                if (conn.ProxyUri != null) main.Set("ProxyUri", conn.ProxyUri);
                main.Set("ProxyAuth", conn.ProxyAuth);
                if (conn.Username != null) main.Set("Username", conn.Username);
                if (conn.Password != null) main.Set("Password", conn.Password);

                src.Save(GetConfigName());

            }
            catch (FileNotFoundException e)
            {
                log.Warn("Error saving ini file", e);
            }
        }
    }

 
}
