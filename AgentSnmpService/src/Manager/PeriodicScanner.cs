/*
 * Schedules a recurring scan inside a daily time window on enabled weekdays. Run repeats a cycle:
 * FindNextRun sets NextRunTime, the thread sleeps until then, and Working is set before
 * OnScanStarted is called. The loop then waits until Working is cleared or Stop sets Terminating,
 * and finally calls OnScanFinished. Subclasses supply Config and the handlers, and a handler must
 * clear Working or the cycle waits until Stop.
 */
using System;

using System.Linq;

using System.Threading;
using log4net;
using Server.Data;

namespace Agent.SnmpService.Manager {
	public abstract class PeriodicScanner {

		public delegate void ScanStarted();
		public delegate void ScanFinished();

		protected abstract IPeriodicScanConfig Config { get; }

		public DateTime LastRunTime { get; protected set; }
		public DateTime NextRunTime { get; protected set; }
		public sbyte LastActiveDay { get { return Config.LastEnabledDay; } }
		public DayOfWeek LastActiveWeekday { get { return (DayOfWeek)Config.LastEnabledDay; } }
		public String TypeStr { get { return GetType().ToString();}}

		/// <summary>
		/// Volatile because Stop and the scan handlers write these flags from other threads while
		/// Run's sleep loops read them.
		/// </summary>
		public volatile bool Terminating;
		public volatile bool Working;

		private readonly ILog _log = LogManager.GetLogger(typeof(PeriodicScanner));

		public ScanStarted OnScanStarted;
		public ScanFinished OnScanFinished;

		public PeriodicScanner() {
			NextRunTime = DateTime.MinValue;
			LastRunTime = DateTime.MinValue;
			_log.Info("Started scanner...");
		}

		public virtual Boolean IsConfigured() {
			// Configured once at least one weekday is enabled.
			return Config.EnabledOnDays.Count((en) => en) > 0;
		}

		public void Start(Object o) {
			try {
				if (!IsConfigured()) {
					// Caught just below and logged, so Start returns without running.
					throw new ArgumentException();
				}
				Run();
			} catch (Exception error) {
				_log.Error("Error in periodic scanner", error);
			}
			_log.InfoFormat("[{0}]Finished Run()", TypeStr);
		}

		/// <summary>
		/// Pulling NextRunTime to now ends Run's sleep within 50 ms. The call is ignored while a
		/// scan is working.
		/// </summary>
		public void ForceManualStart() {
			if (!Working) {
				NextRunTime = DateTime.Now;
			}
		}

		// runs virtual lifecycle (representing polling and discovery)
		// findNextRun -> sleep until nextRunTime -> runFound
		public void Run() {
			try {
				while (!Terminating) {
					FindNextRun();

					_log.InfoFormat("[{0}]Found next run, sleeping before it...", TypeStr);

					while (DateTime.Now < NextRunTime && !Terminating) {
						Thread.Sleep(50);
					}

					if (Terminating) {
						break; // while
					}

					Working = true;
					_log.InfoFormat("[{0}]Starting run()...", TypeStr);
					if (OnScanStarted != null) {
						try {
							OnScanStarted();
						} catch (Exception error) {
							_log.Error("Periodic scanner OnScanStarted error", error);
						}
					}

					_log.InfoFormat("[{0}]Working && !Terminating...", TypeStr);
					// The handlers run on this thread, so a handler that clears Working itself
					// makes this wait end at once.
					while (Working && !Terminating) {
						Thread.Sleep(50);
					}

					_log.InfoFormat("[{0}]Finishing run()...", TypeStr);
					if (OnScanFinished != null) {
						try {
							OnScanFinished();
						} catch (Exception error) {
							_log.Error("Periodic scanner OnScanStarted error", error);
						}
					}

					Thread.Sleep(50);
				}
			} catch (Exception error) {
				_log.Error("Periodic scanner run error", error);
			}
			_log.InfoFormat("[{0}]Broke out of run loop", TypeStr);
		}

		public void Stop() {
			Terminating = true;
			_log.InfoFormat("[{0}]Stopping...", TypeStr);
		}

		protected void FindNextRun() {
			_log.InfoFormat("[{0}]Starting new run", TypeStr);
			NextRunTime = default(DateTime);
			try {
				var activeFromNoDate = Config.ActiveFrom.TimeOfDay;
				// Only the time-of-day parts of the configured bounds are used, applied to today.
				DateTime activeFrom = DateTime.Today.Add(activeFromNoDate);

				var activeToNoDate = Config.ActiveTo.TimeOfDay;
				DateTime activeTo = DateTime.Today.Add(activeToNoDate);

				var goToNextDay = false;
				var scanTimeUp = false;

				// First run: start now if today's window is open, else at its opening (tomorrow's
				// once it has closed), then move to an enabled day.
				if (LastRunTime == DateTime.MinValue) {
					goToNextDay = true;
					if (activeFrom < DateTime.Now) {
						NextRunTime = DateTime.Now;
					}else{
						NextRunTime = activeFrom;
					}
					scanTimeUp = NextRunTime > activeTo;
				} else {
					// For example, with ActiveTo 18:00, a last run at 17:30 and a one-hour
					// frequency, 18:30 falls after the window, so the run moves to tomorrow at
					// ActiveFrom. A same-day run skips the enabled-day check.
					NextRunTime = LastRunTime + Config.ScanFrequency;
					scanTimeUp = NextRunTime > activeTo;
				}

				if (scanTimeUp) {
					NextRunTime = DateTime.Today + new TimeSpan(1, 0, 0, 0);
					NextRunTime = NextRunTime.Add(Config.ActiveFrom.TimeOfDay);
					goToNextDay = true;
				}

				if (goToNextDay) {
					// Indexed by DayOfWeek, so EnabledOnDays needs seven entries; with none
					// enabled this never ends, which IsConfigured guards against in Start. A
					// later day starts at its window's opening.
					while (!Config.EnabledOnDays[(int)NextRunTime.DayOfWeek]) {
						NextRunTime = NextRunTime.Date + new TimeSpan(1, 0, 0, 0) + Config.ActiveFrom.TimeOfDay;
					}
				}
			} catch (Exception error) {
				// Any configuration error retries in 30 minutes.
				NextRunTime = DateTime.Now.AddMinutes(30);
				_log.Error("Periodic scanner run error", error);
			}
			_log.InfoFormat("[{0}][{1:yyyy-MM-dd@HH:mm:ss:ffff}]: Next run: {2:yyyy-MM-dd@HH:mm:ss:ffff}", TypeStr, DateTime.Now, NextRunTime);
		}
	}
}
