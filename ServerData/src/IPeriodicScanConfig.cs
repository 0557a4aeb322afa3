/*
 * Read-only scan schedule with the same shape as the report schedule, but with a scan interval
 * instead.
 */
using System;

namespace Server.Data
{
	public interface IPeriodicScanConfig
	{
		bool[] EnabledOnDays { get; }
		DateTime ActiveFrom { get; }
		DateTime ActiveTo { get; }
		TimeSpan ScanFrequency { get; }
		sbyte LastEnabledDay { get; }
	}
}
