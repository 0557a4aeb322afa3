/*
 * Read-only report schedule: per-day enable flags, an active date range and a repeat interval.
 */
using System;

namespace Server.Data
{
	public interface IPeriodicReportConfig
	{
		bool[] EnabledOnDays { get; }
		DateTime ActiveFrom { get; }
		DateTime ActiveTo { get; }
		TimeSpan ReportFrequency { get; }
		sbyte LastEnabledDay { get; }
	}
}
