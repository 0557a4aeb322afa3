/*
 * Schedules the polling: the inherited NextRunAfter spaces runs ScanFrequency apart, kept inside
 * the enabled days and the daily active window.
 */
using System;
using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// When the agent polls its printers.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "PoolingSettings")]
    public class PoolingSettings : PeriodicSettings, IPeriodicScanConfig
    {
        [DataMember]
        public virtual TimeSpan ScanFrequency { get; set; }

        protected override TimeSpan Interval { get { return ScanFrequency; } }
    }
}
