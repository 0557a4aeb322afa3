/*
 * Polls every visible discovered printer on the schedule inherited from PeriodicScanner.
 * PollingStarted runs as the scan-start handler. It skips while discovery is active; otherwise it
 * opens a poll and runs RunPolling for each printer on a thread pool sized by throughput. It then
 * completes the poll and clears Working, which lets Run call PollingFinished. RunPolling confirms
 * the device at the IP still has the stored MAC, queries the configured OIDs and saves the
 * readings with their events.
 */
using System;

using System.Collections.Generic;
using System.Linq;

using System.Threading;
using log4net;
using Server.Data;
using Agent.Data.CollectedData;
using Agent.SnmpService.Manager.Polling;
using Agent.SnmpService.Manager.Tasks;
using Agent.SnmpService.Manager.Discoverer;
using Agent.Data.Remote;

namespace Agent.SnmpService.Manager {
	public class PollingScanner : PeriodicScanner {

		public string CurrentIp { get; set; }
		public int IpScanned { get; set; }
		public int IpCount { get; set; }
		/// <summary>
		/// Static, so it is shared by all instances and replaced at the start of each poll.
		/// </summary>
		public static Dictionary<string, string> Vendors { get; set; }

		/// <summary>
		/// Re-read from the configuration manager on every access.
		/// </summary>
		protected override IPeriodicScanConfig Config { get { return ConfigManager.GetPollingConfig(); } }


		private readonly ILog _log = LogManager.GetLogger(typeof(PollingScanner));

		protected readonly PrinterManager PrinterManager;
		protected readonly ConfigManager ConfigManager;

		public PollingScanner(PrinterManager printerManager, ConfigManager configManger) {
			OnScanStarted = new ScanStarted(PollingStarted);
			OnScanFinished = new ScanFinished(PollingFinished);
			PrinterManager = printerManager;
			ConfigManager = configManger;
		}

		protected void RunPolling(Agent.Data.CollectedData.Poll poll, Agent.Data.CollectedData.DiscoveredPrinter printer) {
			try {
				// RunPolling runs on several pool threads at once, so the counter is incremented
				// under a lock.
				lock (this) {
					IpScanned += 1;
				}
				CurrentIp = printer.IpAddress.ToString();
				var dp = new DiscoveredPrinter(printer.IpAddress);
				new DiscoverPrinterQuery().ReloadMac(dp);
				// Polls when the MAC cannot be read or matches the stored one. A different device
				// now at that IP is skipped and nothing is saved.
				if (dp.MacAddress.ToString() == "" || printer.MacAddress.Equals(dp.MacAddress)) {
					var polled = new PolledPrinter(poll, printer);
					var success = false;
					var events = new List<MeterEvent>();
					try {
						polled.MeterTime = DateTime.Now;

						// query initial iteration
						var oidsOrder = ConfigManager.GetReadersFor(printer.PrinterKey, printer.SysObjectId);
						oidsOrder.Sort();
						var query = new PollPrinterQuery(oidsOrder, Vendors);
						success = query.Update(polled);
						events = query.GetUserEvents();
					} catch (Exception error) {
						_log.Error("Error updating printer", error);
					}
					// On failure, the last polled values are saved again with a polling error
					// event. With no earlier result, nothing is saved for this printer.
					if (!success) {
						_log.InfoFormat("Poling {0} not successfull", printer.IpAddress);
						var lastPolled = PrinterManager.GetLastPolled(printer.IpAddress, printer.MacAddressData);
						if (lastPolled != null) {
							polled = new PolledPrinter(poll, printer, lastPolled);
							events.Add(new MeterEvent {
								Type = "Polling",
								Status = MeterStatus.Error,
								Oid = null,
								Name = "Polling error",
								Details = "Polling did not succeed"
							});
						} else {
							polled = null;
						}
					}
					if (polled != null) {
						PrinterManager.Save(poll, polled);
						PrinterManager.SaveEvents(poll, polled, events);
						polled.Discovery.LastScanTime = DateTime.Now;
						PrinterManager.Save(polled.Discovery);
						_log.InfoFormat("Poling {0} saved ok", printer.IpAddress);
					}
				}
			} catch (Exception error) {
				_log.Error("Error updating printer", error);
			} finally {
				// Runs for every printer, including skipped or failed ones.
				AgentProgram.Service.forceReportIfFirstRun();
			}
		}

		protected void PollingStarted() {
			var agentStatus = AgentProgram.Service.GetAgentStatus();
			// Equivalent to !IsDiscovering, because the second clause already requires it.
			if (!agentStatus.IsDiscovering || (!agentStatus.IsDiscovering && !agentStatus.IsPolling)) {
				LastRunTime = DateTime.Now;
				_log.Info("poll started");
				PrinterManager.LogPollStatus();
				Poll poll = null;
				try {
					// The empty dictionary is replaced immediately by the configured vendors.
					Vendors = new Dictionary<string, string>();
					Vendors = ConfigManager.GetVendors();


					poll = PrinterManager.StartPoll();
					if (!Terminating) {
						int threadCount;
						var throughput = ConfigManager.GetThroughputUsage();
						switch(throughput) {
							case ThroughputUsage.Low:
								threadCount = 4;
								break;
							case ThroughputUsage.Medium:
								threadCount = 10;
								break;
							case ThroughputUsage.High:
								threadCount = 20;
								break;
							default:
								threadCount = 10;
								break;
						}
						_log.InfoFormat("Polling with {0} threads", threadCount);

						var runner = new ThreadedTasklist { NumThreads = threadCount };
						List<DiscoveredPrinter> discoveries = PrinterManager.GetVisibleDiscoveries();
						IpCount = discoveries.Count;
						IpScanned = 0;
						CurrentIp = null;
						_log.InfoFormat("Polling {0} network devices", discoveries.Count);

						var tasklist = new Tasklist {
							WorkObjects = discoveries.Cast<object>(),
							OnItemArrived = (o) => RunPolling(poll, o as DiscoveredPrinter)
						};
						runner.RunWork(tasklist);

						// On Terminating, the method returns before poll.Complete and clears
						// Working itself.
						while (runner.IsWorking) {
							if (Terminating) {
								Working = false;
								_log.Info("poll complete");
								return;
							}
							Thread.Sleep(50);
						}

						poll.Complete();
					}
				} catch (Exception error) {
					_log.Error("Error in polling", error);
					if (poll != null)
						poll.Cancel();
				}
			}else {
				NextRunTime.AddMinutes(5);
			}
			// Clearing Working ends Run's wait. This line is reached after a completed poll, after
			// an error, and when polling was skipped.
			Working = false;
		}

		/// <summary>
		/// Marks progress as complete even when the poll ended early.
		/// </summary>
		protected void PollingFinished() {
			IpScanned = IpCount;
			CurrentIp = null;
			_log.Info("poll ended");
			PrinterManager.LogPollStatus();
		}
	}
}
