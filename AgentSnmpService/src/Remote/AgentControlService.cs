/*
 * Exposes the agent over WCF for remote control. Each operation passes the work to the static
 * AgentProgram.PrinterManager for discovery and poll data, or to AgentProgram.Service for meters,
 * event logs, status, triggers and the config connection. Most operations write a debug line, and
 * on an exception log it and rethrow, so the caller still receives the failure as a fault.
 * GetAgentStatus has no such wrapper.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using Agent.Data.CollectedData;
using Agent.Data.Remote;
using log4net;

namespace Agent.SnmpService.Remote
{
	/// <summary>
	/// With exception details included in faults, the rethrown exceptions below reach the client
	/// with their message and stack rather than as a generic fault.
	/// </summary>
	[ServiceBehavior(Namespace = "PrinterAgent", IncludeExceptionDetailInFaults = true)]
	public class AgentControlService : IAgentControlInterface
	{
		private readonly ILog _log = LogManager.GetLogger(typeof (AgentControlService));

		[OperationBehavior]
        public List<DiscoveredPrinter> GetDiscoveredDevices()
		{
			_log.Debug("Received communication call for GetDiscoveredDeviceList");
			try
			{
				return AgentProgram.PrinterManager.GetAllDiscoveries();
			}
			catch (Exception exception)
			{    
				_log.Error(exception);
				// A bare throw keeps the original stack trace; the exception then reaches WCF,
				// which turns it into a fault for the caller.
				throw;
			}
		}

		[OperationBehavior]
		public PolledPrinter GetPolledDeviceOld(IPAddress ip)
		{
			_log.Debug("Received communication call for GetPolledDevice");
			try
			{
				return AgentProgram.PrinterManager.GetLastPolledOld(ip);

			}
			catch (Exception e)
			{
				_log.Error(e);
				throw;
			}
		}

		[OperationBehavior]
		public PolledPrinter GetPolledDevice(IPAddress ip, byte[] macData)
		{
			_log.Debug("Received communication call for GetPolledDevice");
			try
			{
				return AgentProgram.PrinterManager.GetLastPolled(ip, macData);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}


        public List<MeterInfo> GetGetMetersFor(string printerKey, string sysObjectId)
		{
            _log.Debug("Received communication call for GetGetMetersFor");
			try
			{
                return AgentProgram.Service.GetMetersFor(printerKey, sysObjectId);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

        public List<MeterEvent> GetEventsFor(long polledPrinterId)
		{
            _log.Debug("Received communication call for GetGetMetersFor");
			try
			{
                return AgentProgram.Service.GetLogFor(polledPrinterId);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		[OperationBehavior]
		public AgentStatus GetAgentStatus()
		{
		    // No try/catch here, so a failure is not logged by this method and goes straight to
		    // WCF.
		    return AgentProgram.Service.GetAgentStatus();
		}


		[OperationBehavior]
		public void TriggerDiscovery()
		{
			_log.Debug("Received communication call for StartDiscovery");
			try
			{
				AgentProgram.Service.ForceDiscoveryNow();
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		[OperationBehavior]
		public void TriggerPolling()
		{
			_log.Debug("Received communication call for StartPolling");
			try
			{
				AgentProgram.Service.ForcePollingNow();
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		[OperationBehavior]
		public void TriggerReportSending()
		{
			_log.Debug("Received communication call for StartReportSending");
			try
			{
				AgentProgram.Service.ForceReportingNow();
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		[OperationBehavior]
		public bool IsConfigured()
		{
			_log.Debug("Received communication call for HasConfigServer");
			try
			{
				return AgentProgram.Service.IsConfigured;
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}


		/// <summary>
		/// This and SetConfigConnection let a remote client read and replace the agent's config
		/// server settings through AgentProgram.Service.
		/// </summary>
		public ConfigConnection GetConfigConnection()
		{
			_log.Debug("Received communication call for GetConfigConnection");
			try
			{
				return AgentProgram.Service.GetConfigConnection();
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		[OperationBehavior]
		public void SetConfigConnection(ConfigConnection connection)
		{
			_log.Debug("Received communication call for SetConfigServer");
			try
			{
				AgentProgram.Service.SetConfigConnection(connection);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		

		#region IAgentControl Members


		/// <summary>
		/// Only the count crosses the wire, not the discovery list itself.
		/// </summary>
		public int GetDiscoveredDevicesCount()
		{
			_log.Debug("Recieved communication call for GetDiscoveredDevicesCount");
			try
			{
				return AgentProgram.PrinterManager.GetAllDiscoveriesCount();
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		/// <summary>
		/// Returns discoveries together with their poll data in one call.
		/// </summary>
		public List<DiscoveredPrinterWithPoll> GetDiscoveredDevicesWithPollData()
		{
			_log.Debug("Recieved communication call for GetDiscoveredDevicesWithPollData");
			try
			{
				return AgentProgram.PrinterManager.GetAllDisoveriesWithPollData();
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw;
			}
		}

		#endregion
	}
}
