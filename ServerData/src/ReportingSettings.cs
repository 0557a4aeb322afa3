using System;
using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// When the agent sends its usage report.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "ReportingSettings")]
    public class ReportingSettings : PeriodicSettings, IPeriodicReportConfig
    {
        /// <summary>
        /// Minutes of each ReportFrequency member, in the enum's order.
        /// </summary>
        private static readonly int[] FrequencyMinutes = { 10, 15, 30, 60, 120, 180, 360, 720, 1440, 10080 };

        [DataMember]
        public virtual ReportFrequency Frequency { get; set; }

        public virtual TimeSpan ReportFrequency { get { return TimeSpan.FromMinutes(FrequencyMinutes[(int)Frequency]); } }

        protected override TimeSpan Interval { get { return ReportFrequency; } }

        public virtual string IntervalName()
        {
            return Frequency.ToString();
        }
    }
}
