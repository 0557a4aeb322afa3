/*
 * Keeps the agent's link to a remote configuration service. It builds a WCF client whose security
 * follows the server URI scheme and whose proxy follows the configured settings, opens it, and
 * loads the settings of one location identified by a GUID. The loaded Location is cached for 15
 * minutes and fetched again through the shared client once older, and every settings getter reads
 * through that property. ConnectToConfigServer must succeed before the getters, uploads and
 * auto-update calls that use the shared client, while GetReadersFor opens its own short-lived
 * client from freshly read settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using Agent.Data;
using Agent.Data.CollectedData;
using Agent.Data.Remote;
using Agent.SnmpService.Remote;
using log4net;
using Server.Data;
using Server.Data.PollTasks;

namespace Agent.SnmpService.Manager
{
	public class ConfigManager
	{
		private readonly ILog _log = LogManager.GetLogger(typeof (ConfigManager));
		private AgentConfigServiceClient _configServer;
        /// <summary>
        /// Fifteen minutes; Location fetches again once the last read is older than this.
        /// </summary>
        private readonly TimeSpan _cacheTimeout = TimeSpan.FromSeconds(900);
		/// <summary>
		/// MinValue marks the cache as stale, so the next Location read goes to the server;
		/// FlushConfigCache resets it to force that.
		/// </summary>
		private DateTime _lastLocationRead = DateTime.MinValue;

		/// <summary>
		/// Null until a connect sets it; while null the Location getter never calls the server and
		/// returns whatever is cached.
		/// </summary>
		private Guid? _locationGuid;
		private Location _location;

		/// <summary>
		/// Finalizer closes or aborts a shared client still held when the manager is collected.
		/// </summary>
		~ConfigManager()
		{
			DisconnectFromConfigServer();
		}

	    protected BasicHttpBinding CreateBinding(EnvironmentSettings settings)
	    {
            // Starts from the named binding configuration in the application config, then replaces
            // only its Security settings.
            BasicHttpBinding binding = new BasicHttpBinding("BasicHttpBinding_IAgentConfigService");

            // The scheme is lowercased before comparing, so HTTPS and https both select transport
            // security; any other scheme gets no security at all.
            if (settings.ConfigConnection.ServerUri.Scheme.ToLower() == "https")
            {
                _log.InfoFormat("Transport has SSL");

                // The channel is encrypted, but no client or proxy credentials are sent at
                // transport level.
                binding.Security = new BasicHttpSecurity
                {
                    Mode = BasicHttpSecurityMode.Transport,
                    Transport = new HttpTransportSecurity
                    {
                        ClientCredentialType = HttpClientCredentialType.None,
                        ProxyCredentialType = HttpProxyCredentialType.None,						
						Realm=""
                    },
                    Message = new BasicHttpMessageSecurity
                    {
                        ClientCredentialType = BasicHttpMessageCredentialType.UserName,
                        AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default
                    }
                };
                
            }
            else
            {
                _log.InfoFormat("Transport does not have SSL");

                binding.Security = new BasicHttpSecurity
                {
                    Mode = BasicHttpSecurityMode.None
                };
            }

	        return binding;
	    }

	    public bool ConnectToConfigServer(EnvironmentSettings settings)
		{
			try
			{
				DisconnectFromConfigServer();

			    // The old client was released just above, so at most one shared client is held.
			    _configServer = new AgentConfigServiceClient();
				_log.InfoFormat("Connecting to {0}", settings.ConfigConnection.ServerUri);
                _configServer.Endpoint.Address = new EndpointAddress(settings.ConfigConnection.ServerUri);
                
			    BasicHttpBinding binding = CreateBinding(settings);
				
				

				// A proxy type other than None and Manual, or an auth mode other than None and
				// Basic, leaves the proxy settings as the binding configuration defined them.
				if (settings.ConfigConnection.ProxyType == ProxyType.None)
				{
					_log.InfoFormat("Proxy: none");
				}
				else if (settings.ConfigConnection.ProxyType == ProxyType.Manual)
				{
					_log.InfoFormat("Proxy: manual");
					if (settings.ConfigConnection.ProxyAuth == ProxyAuthentication.None)
					{
						// Skips the system proxy and sends traffic through the configured proxy
						// URI without credentials.
						binding.UseDefaultWebProxy = false;
						binding.ProxyAddress = settings.ConfigConnection.ProxyUri;
						
					}
					else if (settings.ConfigConnection.ProxyAuth == ProxyAuthentication.Basic)
					{
						_log.InfoFormat("Proxy: basic credentials");
						// The true argument makes local addresses bypass the proxy.
						WebProxy myProxy = new WebProxy(settings.ConfigConnection.ProxyUri, true);
						myProxy.Credentials = new NetworkCredential(settings.ConfigConnection.Username, settings.ConfigConnection.Password);
						// WebRequest.DefaultWebProxy is process-wide, so this proxy and its
						// credentials also apply to other HTTP traffic in the process that uses
						// the default proxy; the binding reaches it by using the default proxy
						// with no address of its own.
						WebRequest.DefaultWebProxy = myProxy;
						binding.ProxyAddress = null;
						binding.UseDefaultWebProxy = true;

					}
				}

			    // The binding is assigned before Open, because the channel is built from it when
			    // the client opens.
			    _configServer.Endpoint.Binding = binding;

				_configServer.Open();

				// The GUID must be stored before the flush, since the Location getter needs it to
				// fetch anything.
				_locationGuid = settings.ConfigConnection.LocationGuid;

				// True only when the location's settings actually came back; otherwise false is
				// returned and the opened client stays held.
				if (FlushConfigCache())
					return true;

				_location = null;
				return false;

			}
			catch (Exception ex)
			{
				_log.Error("Error connecting to configuration", ex);
				_location = null;
				return false;
			}
		}

        /// <summary>
        /// Builds a separate client from settings read afresh from configuration and leaves the
        /// shared client alone; the caller owns it and must close or abort it. It also overwrites
        /// _locationGuid. On failure it logs, clears the cached Location and still returns the
        /// client, which may not be open.
        /// </summary>
        public AgentConfigServiceClient GetConection()
        {
            AgentConfigServiceClient configServer = new AgentConfigServiceClient();
            try
            {
                EnvironmentSettings settings  = new EnvironmentSettings();
                settings.ReadConfiguration();
                configServer = new AgentConfigServiceClient();
                _log.InfoFormat("Connecting to {0}", settings.ConfigConnection.ServerUri);
                configServer.Endpoint.Address = new EndpointAddress(settings.ConfigConnection.ServerUri);

                BasicHttpBinding binding = CreateBinding(settings);



                if (settings.ConfigConnection.ProxyType == ProxyType.None)
                {
                    _log.InfoFormat("Proxy: none");
                }
                else if (settings.ConfigConnection.ProxyType == ProxyType.Manual)
                {
                    _log.InfoFormat("Proxy: manual");
                    if (settings.ConfigConnection.ProxyAuth == ProxyAuthentication.None)
                    {
                        binding.UseDefaultWebProxy = false;
                        binding.ProxyAddress = settings.ConfigConnection.ProxyUri;

                    }
                    else if (settings.ConfigConnection.ProxyAuth == ProxyAuthentication.Basic)
                    {
                        _log.InfoFormat("Proxy: basic credentials");
                        WebProxy myProxy = new WebProxy(settings.ConfigConnection.ProxyUri, true);
                        myProxy.Credentials = new NetworkCredential(settings.ConfigConnection.Username, settings.ConfigConnection.Password);
                        WebRequest.DefaultWebProxy = myProxy;
                        binding.ProxyAddress = null;
                        binding.UseDefaultWebProxy = true;

                    }
                }

                configServer.Endpoint.Binding = binding;

                configServer.Open();

                _locationGuid = settings.ConfigConnection.LocationGuid;

            }
            catch (Exception ex)
            {
                _log.Error("Error connecting to configuration", ex);
                _location = null;
            }

            return configServer;
        }


		public void DisconnectFromConfigServer()
		{
			// An opened client is closed normally and any other state is aborted below; the field
			// is nulled either way, so a second call does nothing.
			if (_configServer != null && _configServer.State == CommunicationState.Opened)
			{
				_configServer.Close();
				_configServer = null;
			}
			else if (_configServer != null)
			{
				// A faulted or never opened client can only be aborted.
				_configServer.Abort();
				_configServer = null;
			}
		}

		/// <summary>
		/// ConnectToConfigServer already disconnects first, so this behaves the same as calling it
		/// directly.
		/// </summary>
		public bool ReconnectToConfigServer(EnvironmentSettings settings)
		{
			DisconnectFromConfigServer();
			return ConnectToConfigServer(settings);
		}

		public bool FlushConfigCache()
		{
			try
			{
				_log.InfoFormat("Loading Data collector {0} settings", _locationGuid);
				
				// Resetting the timestamp makes the following Location access fetch now instead of
				// waiting out the 15 minutes.
				_lastLocationRead = DateTime.MinValue;

				// A null result, including when no GUID is set, becomes an exception so the single
				// catch logs it and returns false.
				if (Location == null)
				{
					throw new ArgumentException("no configuration found for Data collector " + _locationGuid);
				}
				
				_log.InfoFormat("Data collector {0} settings loaded", Location.Name);
				_log.Info("Config updated");
				return true;
			}
			catch (Exception ex)
			{
				_log.Fatal("Error receiving configuration", ex);
				return false;
			}
		}

		public Location Location
		{
			get 
			{
                // Example: after a read at 10:00 the cache serves until 10:15, and the first
                // access after that calls the server. A server error propagates to the caller and
                // leaves the old value and timestamp unchanged, so the next access tries again.
                if (DateTime.Now - _lastLocationRead > _cacheTimeout && _locationGuid.HasValue)
				{
                    _log.InfoFormat("Loading Data collector {0} settings", _locationGuid);
				    _location = _configServer.GetLocationSettings((Guid) _locationGuid);
					_lastLocationRead = DateTime.Now;
				}
				
				return _location; 
			}
		}

		public List<PollTaskDefinition> GetReadersFor(string printerKey, string sysObjectId)
		{

			// Any failure is logged and yields an empty list instead of an exception.
			List<PollTaskDefinition> results = new List<PollTaskDefinition>();


			var configServer = new AgentConfigServiceClient();
			try
			{
				configServer = GetConection();
				results = configServer.GetReadersFor(printerKey, sysObjectId);
				configServer.Close();
			}
			catch (Exception ex)
			{
				_log.ErrorFormat("error Gettingreaders For {0} :error details {1}", printerKey, ex);
			}
			finally
			{
				// After the normal Close the state is Closed and nothing happens here; when an
				// exception occurred, a faulted client is aborted and an opened one closed.
				if (configServer.State == CommunicationState.Faulted)
					configServer.Abort();
				else if (configServer.State == CommunicationState.Opened)
					configServer.Close();
			}
			

			return results;
		}

		/// <summary>
		/// This and the upload and auto-update calls below use the shared client, so they throw
		/// NullReferenceException unless a connect has set it.
		/// </summary>
		public Dictionary<string, string> GetVendors()
		{
			return _configServer.GetVendors();
		}

		public DiscoveryIpPool GetDiscoveryIps()
		{
			// Reading through Location may trigger a refresh; if Location is null this throws
			// NullReferenceException.
			var ips = Location.Discovery.ScannedIps;

		    if (ips == null || ips.Count == 0)
			{
				// default to current subnet
				ips = GetAgentSubnetIpRange().ToList();
			}

			// Each range becomes an IpPool from its start and end address bytes; the Select is
			// deferred and runs only when the pool is enumerated.
			var ipPools =
				ips.Select(range => new IpPool(range.IpFrom.GetAddressBytes(), range.IpTo.GetAddressBytes()));

			return new DiscoveryIpPool(ipPools);
		}

		private static IEnumerable<IpRange> GetAgentSubnetIpRange()
		{
			return Dns.GetHostAddresses(Dns.GetHostName())
				.Where(
					ip =>
						ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
						&& !IPAddress.IsLoopback(ip))
				.Select(ip => ip.ToString().Remove(ip.ToString().LastIndexOf('.')))
			    .Distinct()
				.Select(range => new IpRange
				                 	{
				                 		IpFrom = IPAddress.Parse(range + ".1"),
				                 		IpTo = IPAddress.Parse(range + ".255")
				                 	});
		}

		public EmailSettings EmailConfig
		{
			get { return Location.Email; }
		}
	
		public DiscoverySettings GetDiscoverySettings()
		{
			return Location.Discovery;
		}

		public IPeriodicScanConfig GetPollingConfig()
		{
			return Location.Pooling;
		}

		public ThroughputUsage GetThroughputUsage()
		{
			return Location.ThroughputUsage ;
		}

		public string GetSMTPServer()
		{
			return Location.SmtpServer;
		}

		public long GetSMTPPort()
		{
			// A port of 0 means unset and maps to the standard SMTP port 25.
			return Location.SmtpPort == 0 ? 25 : Location.SmtpPort;
		}
        public void SendDtoReport(Guid location, _valrevel.SnmpReportDto.Report report)
        {
            _configServer.UploadLocationDtoReport(location, report);
        }

	    public void SendPrinterModels(IList<PrinterModel> discoveredPrinterModels)
		{
			_log.InfoFormat("Number of Discovered printers  {0}", discoveredPrinterModels.Count);
			_configServer.UploadLocationPrinterModels(discoveredPrinterModels);
		}

		public void AutoUpdateStarted()
		{
			// _locationGuid.Value throws InvalidOperationException if no connect has set the GUID.
			_configServer.AutoUpdateStarted(_locationGuid.Value);
		}

		public void AutoUpdateFinished()
		{
			_configServer.AutoUpdateFinished(_locationGuid.Value);
		}
	}
}
