using System;
using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// A weekly schedule: one flag per DayOfWeek (Sunday first) and a daily active window, of
    /// which only the time of day counts. Subclasses give the interval between runs.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "PeriodicSettings")]
    public abstract class PeriodicSettings
    {
        [DataMember]
        public virtual bool[] EnabledOnDays { get; set; }
        [DataMember]
        public virtual DateTime ActiveFrom { get; set; }
        [DataMember]
        public virtual DateTime ActiveTo { get; set; }

        /// <summary>
        /// The last enabled DayOfWeek, or -1 when no day is enabled.
        /// </summary>
        public virtual sbyte LastEnabledDay { get { return (sbyte)Array.LastIndexOf(EnabledOnDays, true); } }

        protected abstract TimeSpan Interval { get; }

        /// <summary>
        /// The first run (no last run, or MinValue) is now; a later one is the last run plus the
        /// interval. A time before the day's window moves to its start, a time after it to the
        /// next day's start, and from there on to the next enabled day (at most a week ahead).
        /// </summary>
        public virtual DateTime NextRunAfter(DateTime? lastRun)
        {
            var next = lastRun == null || lastRun == DateTime.MinValue ? DateTime.Now : lastRun.Value + Interval;
            if (next < next.Date + ActiveFrom.TimeOfDay)
                next = next.Date + ActiveFrom.TimeOfDay;
            else if (next > next.Date + ActiveTo.TimeOfDay)
                next = next.Date.AddDays(1) + ActiveFrom.TimeOfDay;

            for (var days = 0; days < 7 && !EnabledOnDays[(int)next.DayOfWeek]; days++)
                next = next.Date.AddDays(1) + ActiveFrom.TimeOfDay;
            return next;
        }
    }
}
