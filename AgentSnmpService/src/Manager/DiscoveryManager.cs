/*
 * Runs network discovery on a background task. Start launches RunDiscoveryLoop, which sleeps until
 * the configured next run and skips the scan while polling is active. Otherwise RunScan splits the
 * configured addresses into consecutive per-worker batches and probes each batch with SNMP on
 * parallel tasks for several passes. RunDiscoveryBatch matches each responder to a saved printer
 * by IP and MAC and stores it. IpCount, IpScanned, CurrentIp and Discovering are written by the
 * scan threads and read from outside as progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using log4net;

using Lextm.SharpSnmpLib;
using SysPhysicalAddress = System.Net.NetworkInformation.PhysicalAddress;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Agent.SnmpService.Manager {
	public class DiscoveryManager {

		/// <summary>
		/// Batch size for High throughput, where each worker takes this many addresses per round.
		/// </summary>
		protected const int DefaultWorkerBatch = 1024;
		/// <summary>
		/// Number of full probe passes made over each round's addresses.
		/// </summary>
		protected const int DefaultRetryCount = 2;
		/// <summary>
		/// Used when the throughput setting matches no case in RunScan's switch.
		/// </summary>
		protected const int DefaultWorkerCount = 4;

		protected readonly log4net.ILog Log = LogManager.GetLogger(typeof (DiscoveryManager));
		protected readonly ConfigManager ConfigManager;
		protected readonly PrinterManager PrinterManager;

		protected Task Discovery;
		protected CancellationTokenSource Cancellation;
		/// <summary>
		/// True only while RunScan executes, not while the loop is waiting.
		/// </summary>
		protected bool Discovering;

		public DateTime? MostRecentRun, NextRun;

		public long IpScanned, IpCount;
		public IPAddress CurrentIp;

		public DiscoveryManager(PrinterManager printerManager,
								ConfigManager configManager) {
			PrinterManager = printerManager;
			ConfigManager = configManager;
		}

		protected bool IsConfigured() {
			return ConfigManager.Location != null;
		}

		/// <summary>
		/// A running loop is cancelled and awaited before a new token and task replace it.
		/// </summary>
		public void Start() {
			if (Discovery != null) {
				Stop();
			}
			Cancellation = new CancellationTokenSource();
			Discovery = Task.Factory.StartNew(RunDiscoveryLoop, Cancellation.Token);
		}

		protected void RunDiscoveryLoop() {
			MostRecentRun = DateTime.MinValue;
			NextRun = DateTime.Now;
			Discovering = false;

			while (!Cancellation.IsCancellationRequested) {
				NextRun = ConfigManager.GetDiscoverySettings().NextRunAfter(MostRecentRun);
				Log.InfoFormat("Next discovery is at {0}, sleeping...", NextRun);

				// Cancellation is checked every 250 ms, so Stop waits at most about that long
				// during the wait.
				while (DateTime.Now < NextRun && !Cancellation.IsCancellationRequested) {
					Thread.Sleep(250);
				}

				Log.Info("Next discovery wait end");
				if (Cancellation.IsCancellationRequested) {
					Log.Info("Discovery tack cancellation requested");
					// Ends the task as cancelled, which Stop's catch blocks absorb.
					Cancellation.Token.ThrowIfCancellationRequested();
				}

				var agentStatus = AgentProgram.Service.GetAgentStatus();
				// Equivalent to !IsPolling, because the second clause already requires it. For
				// example, IsPolling false and IsDiscovering true still scans.
				if (!agentStatus.IsPolling || (!agentStatus.IsDiscovering && !agentStatus.IsPolling)) {
					Log.InfoFormat("Starting discovery...");
					// Set before the configuration check, so an unconfigured agent still counts as
					// having run, and the next wait is computed from now.
					MostRecentRun = DateTime.Now;
					if (IsConfigured()) {
						// lame profiling
						var stopwatch = new Stopwatch();
						stopwatch.Start();

						Discovering = true;
						RunScan(Cancellation.Token);
						Discovering = false;

						stopwatch.Stop();
						Log.InfoFormat("Discovery took {0} ms", stopwatch.ElapsedMilliseconds);

						AgentProgram.Service.forcePollingIfFirstRun();
					}
				}
				else {
					if (NextRun.HasValue) {
						// Polling is running: waits five minutes here, as the loop's start computes
						// the same NextRun again from the last run.
						NextRun = DateTime.Now.AddMinutes(5);
						while (DateTime.Now < NextRun && !Cancellation.IsCancellationRequested) {
							Thread.Sleep(250);
						}
					}
				}
				Log.InfoFormat("Ended discovery");
			}
			Log.InfoFormat("Discoverer Broke out of run loop");
		}

		/// <summary>
		/// Advances the shared enumerator, so successive calls return consecutive slices. For
		/// example, with 300 addresses and max 256, the calls return 256, then 44, then 0
		/// addresses.
		/// </summary>
		protected List<IPAddress> Take(IEnumerator<IPAddress> ips, int max, out int taken) {
			var accessList = new List<IPAddress>();

			taken = 0;
			while(max-- > 0 && ips.MoveNext()) {
				accessList.Add(ips.Current);
				taken += 1;
			}

			return accessList;
		}

		/// <summary>
		/// Discovery Loop
		///
		/// Responsible for managing discovery lifecycle
		/// including task pool, retry cycles
		/// database display discovery management
		/// </summary>
		protected void RunScan(CancellationToken cancellation) {
			// Placeholder until the real address count is computed below.
			IpCount = 1;
			IpScanned = 0;
			var ipRanges = ConfigManager.GetDiscoveryIps();

			var currentDiscovery = PrinterManager.StartDiscovery(ipRanges);

			try {
				var packetDelay = TimeSpan.FromMilliseconds(5);

				var workerCount = DefaultWorkerCount;
				var workerBatch = DefaultWorkerBatch;

				var throughput = ConfigManager.GetThroughputUsage();
				// With no default case, an unmatched value keeps 4 workers, a 5 ms delay and 1024
				// addresses per worker.
				switch(throughput) {
					case Server.Data.ThroughputUsage.Low:
						workerCount = 1;
						packetDelay = TimeSpan.FromMilliseconds(15);
						workerBatch = 256;
						break;
					case Server.Data.ThroughputUsage.Medium:
						workerCount = 2;
						packetDelay = TimeSpan.FromMilliseconds(10);
						workerBatch = 512;
						break;
					case Server.Data.ThroughputUsage.High:
						workerCount = 4;
						packetDelay = TimeSpan.FromMilliseconds(5);
						workerBatch = DefaultWorkerBatch;
						break;
				}
				Log.InfoFormat("Discovering with {0} workers, {1} packetDelay, {2} batch size", workerCount, packetDelay, workerBatch);

				var addresses = ipRanges.GetAddresses();
				// Count() enumerates the ranges once. The enumerator below walks them a second
				// time.
				IpCount = addresses.Count();
				var ipsToTest = IpCount;
				var ipsEnumerator = addresses.GetEnumerator();

				while (!cancellation.IsCancellationRequested) {
					if (ipsToTest == 0) {
						break;
					}

					var batchTimer = new Stopwatch();
					batchTimer.Start();

					// Counts addresses handed out before this round. For example, with 5000
					// addresses at High, one round takes 4 × 1024 = 4096, so the second round
					// reports 4096 scanned.
					IpScanned = IpCount - ipsToTest;
					var workerIpRanges = new List<IEnumerable<IPAddress>>();
					for (int worker = 0; worker < workerCount; worker++)
					{
						int taken;
						var workerIps = Take(ipsEnumerator, workerBatch, out taken);
						// Ends holding the last worker's first address, or null when that slice is
						// empty.
						CurrentIp = workerIps.FirstOrDefault();

						// Excludes addresses ending in 0 or 255. The filter is deferred and is
						// re-run on each retry pass.
						var workerIpRange = workerIps.Where(ip => ip.GetAddressBytes().Last() != 255 && ip.GetAddressBytes().Last() != 0);
						workerIpRanges.Add(workerIpRange);
						ipsToTest -= taken;
					}
					batchTimer.Stop();
					Log.InfoFormat("Batch init took {0} ms", batchTimer.ElapsedMilliseconds);

					// Every pass re-probes the whole round, so a device answering both passes is
					// processed and saved in both.
					for (int tries = 0; tries < DefaultRetryCount; tries++) {
						var batchLoop = new Stopwatch();
						batchLoop.Start();

						var workerTasks = new Task[workerCount];
						for (int worker = 0; worker < workerCount; worker++)
						{
							// Copied to a local so each lambda captures its own worker's range
							// rather than the shared loop index.
							var workerIps = workerIpRanges[worker];
							workerTasks[worker] =
								Task.Factory.StartNew(() =>
									RunDiscoveryBatch(currentDiscovery,
													  workerIps,
													  packetDelay,
													  cancellation),
									cancellation,
									TaskCreationOptions.LongRunning,
									TaskScheduler.Current);
						}

						try {
							Task.WaitAll(workerTasks, cancellation);
						} catch (TaskCanceledException) {
						}
						catch (AggregateException errors) {
							// The first non-cancellation failure is logged and rethrown, which
							// aborts the scan through the outer catch.
							foreach (Exception exception in errors.InnerExceptions)
							{
								if (!(exception is TaskCanceledException)){
									Log.Error("Task exception", exception);
									throw exception;
								}
							}
						}
						Log.InfoFormat("Discovery cycle, retry = {0}, ips left: {1}, took {2} ms", tries, ipsToTest, batchLoop.ElapsedMilliseconds);
					}
				}
				CurrentIp = null;
				IpScanned = IpCount;
				Log.InfoFormat("Discovery done at {0:u}", DateTime.Now);
			} catch (Exception error) {
				Log.Error("Error in discovery scan", error);
			} finally {
				// The discovery record is completed even after an error. Old discoveries are
				// hidden only when the scan was not cancelled.
				currentDiscovery.Complete();
				if (!cancellation.IsCancellationRequested)
					PrinterManager.HideOldDiscoveries();
			}
		}

		/// <summary>
		/// Probes with version 1, community "public", port 161 and the given pause between packets.
		/// It then saves each responder, reusing an existing printer record where the rules below
		/// match.
		/// </summary>
		protected void RunDiscoveryBatch(Agent.Data.CollectedData.Discovery current,
										 IEnumerable<IPAddress> ips,
										 TimeSpan packetPause,
										 CancellationToken cancellation) {
			List<Discoverer.SnmpDiscoveryResponse> discoveries;
			var searcher = Discoverer.BlockingDiscoverer.Factory.Create(VersionCode.V1, "public", 161, packetPause);
			discoveries = searcher.Discover(ips, cancellation);

			var timer = new Stopwatch();
			timer.Start();
			foreach (var discovered in discoveries) {
				var ip = discovered.Ip.Address;
				// Cancellation leaves the remaining responders unsaved.
				if (cancellation.IsCancellationRequested)
					return;
				try {
					var printer = new Agent.Data.CollectedData.DiscoveredPrinter(ip);

					// Discover Print Mac address if existing
					Log.InfoFormat("Reloading Mac for at {0}", ip);
					new Discoverer.DiscoverPrinterQuery().ReloadMac(printer);
					Log.InfoFormat("Reloaded Mac for at {0} is {1}", ip, printer.MacAddress.ToString());

					var saved = PrinterManager.GetByIpAndMac(ip, printer.MacAddressData);
					// With an empty MAC, a record found by IP is reused only if it has a MAC and
					// the same SysObjectId. Otherwise a new printer is saved.
					if (printer.MacAddress.ToString() == "") {
						Log.InfoFormat("Printer at {0} reported empty MAC", ip);
						var savedByIp = PrinterManager.GetByIp(ip);
						if (savedByIp != null) {
							Log.InfoFormat("Reloading SysOid for at {0}", ip);
							new Discoverer.DiscoverPrinterQuery().ReloadSysObjectId(printer);
							Log.InfoFormat("Reloaded SysOid for at {0} is {1}", ip, printer.SysObjectId);
							Log.InfoFormat("Printer at this Ip : {0} Have Empty MAC and exist other device in db with same ip", ip);
							if (savedByIp.MacAddress != SysPhysicalAddress.None && savedByIp.SysObjectId == printer.SysObjectId){
								Log.InfoFormat("Printer at this Ip : {0} exists in db With non Empty MAC and same SysOId - using it instead", ip);
								printer = savedByIp;
							}
						}
					}else if (saved != null) {
						Log.InfoFormat("Printer at this Ip : {0} exists with the same MAC in db - using it instead", ip);
						printer = saved;
					}
					new Discoverer.DiscoverPrinterQuery().UpdatePrinter(discovered, printer);
					PrinterManager.Save(current, printer);
					Log.InfoFormat("DiscoverIp found printer {1} at {0}", ip, printer.Description);
				} catch (Exception error) {
					Log.ErrorFormat("DiscoverIp error Ip = {0}", ip);
					Log.Error("DiscoverIp error", error);
				}
			}
			timer.Stop();
			Log.InfoFormat("Discovered printer save took {0}", timer.ElapsedMilliseconds);
		}

		/// <summary>
		/// The task and token are cleared only when Wait returns normally. After a cancellation
		/// exception they stay set, and the next Stop cancels and waits on them again.
		/// </summary>
		public void Stop() {
			if (Discovery != null) {
				try {
					Cancellation.Cancel();
					Discovery.Wait();
					Cancellation = null;
					Discovery = null;
				} catch (TaskCanceledException){
				} catch (AggregateException errors) {
					foreach (Exception exception in errors.InnerExceptions) {
						if (!(exception is TaskCanceledException)) throw exception;
					}
				}
			}
		}

		public bool IsDiscovering() {
			return Discovering;
		}

		/// <summary>
		/// Restarts the loop, so MostRecentRun is reset and the next run is recomputed from it.
		/// </summary>
		public void ForceRestart() {
			if (Discovery != null) {
				Stop();
			}
			Start();
		}
	}
}
