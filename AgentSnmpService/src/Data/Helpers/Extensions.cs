using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Server.Data;

namespace Agent.Data.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// "00:1A:2B:3C:4D:5E"; empty for an empty address.
        /// </summary>
        public static string AsText(this PhysicalAddress address)
        {
            return string.Join(":", address.GetAddressBytes().Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// True while the thread runs, so a wait for it has to go on.
        /// </summary>
        public static bool StillWaitable(this Thread thread)
        {
            return thread.IsAlive;
        }

        /// <summary>
        /// The next report after a report at this time: the reporting interval later, within the
        /// day's active window and on an enabled day.
        /// </summary>
        public static DateTime NextReport(this DateTime lastReport, ReportingSettings settings)
        {
            return settings.NextRunAfter(lastReport);
        }
    }
}
