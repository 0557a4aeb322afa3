using System;
using System.Runtime.Serialization;

namespace Agent.Data.Remote
{
    /// <summary>
    /// What the agent is doing: discovery and polling with their progress and runs, the last
    /// report's result and whether no report has succeeded since the start.
    /// </summary>
    [DataContract(Namespace = "PrinterAgent")]
    public class AgentStatus
    {
        [DataMember]
        public bool IsDiscovering { get; set; }
        [DataMember]
        public DateTime? PreviousDiscovery { get; set; }
        [DataMember]
        public DateTime? NextDiscovery { get; set; }
        [DataMember]
        public string DiscoveryStatus { get; set; }
        [DataMember]
        public bool IsPolling { get; set; }
        [DataMember]
        public DateTime? PreviousPoll { get; set; }
        [DataMember]
        public DateTime? NextPoll { get; set; }
        [DataMember]
        public string PollStatus { get; set; }
        [DataMember]
        public DateTime? PreviousReport { get; set; }
        [DataMember]
        public bool PreviousReportSuccess { get; set; }
        [DataMember]
        public string PreviousReportStatus { get; set; }
        [DataMember]
        public DateTime? NextReport { get; set; }
        [DataMember]
        public bool isFirstRun { get; set; }
    }
}
