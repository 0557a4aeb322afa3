/*
 * Location entity for an agent site: contract-marked settings and contact data are serialized,
 * while report history and last-report status stay server-side and feed the computed status
 * properties. LastUpdateSucccesfull, TimeFromLastReport and ReadableTimeFromLastReport are derived
 * on each read from the LastReport fields, with ReadableTimeFromLastReport building on
 * TimeFromLastReport.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Server.Data
{
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "Location")]
    public class Location
    {
        public virtual long Id { get; private set; }
        [DataMember]
        public virtual string Name { get; set; }
        [DataMember]
        public virtual string ResellerCode { get; set; }
        [DataMember]
        public virtual Guid Identifier { get; set; }
        [DataMember]
        public virtual Company Company { get; set; }
        public virtual DateTime? LastConnectTime { get; set; }
        [DataMember]
        public virtual PoolingSettings Pooling { get; set; }
        [DataMember]
        public virtual DiscoverySettings Discovery { get; set; }
        [DataMember]
        public virtual EmailSettings Email { get; set; }
        [DataMember]
        public virtual ReportingSettings Reporting { get; set; }
        [DataMember]
        public virtual ContactInfo Contact { get; set; }
        [DataMember]
        public virtual string SmtpServer { get; set; }
        [DataMember]
        public virtual long SmtpPort { get; set; }

        [DataMember]
        public virtual ThroughputUsage ThroughputUsage { get; set; }

        [IgnoreDataMember]
        public virtual IList<Report> Reports { get; set; }
        [IgnoreDataMember]
        public virtual DateTime? LastReportDate { get; set; }
        [IgnoreDataMember]
        public virtual bool? LastReportDbResult { get; set; }
        [IgnoreDataMember]
        public virtual bool? LastReportFsResult { get; set; }
        [IgnoreDataMember]
        public virtual string LastReportDbError { get; set; }
        [IgnoreDataMember]
        public virtual string LastReportFsError { get; set; }
        [IgnoreDataMember]
        public virtual bool LastUpdateSucccesfull { get { return LastReportDbResult != null && LastReportDbResult.Value == false ? false : (LastReportFsResult == null ? true : LastReportFsResult.Value); } }
        [IgnoreDataMember]
        public virtual TimeSpan? TimeFromLastReport { get { return LastReportDate == null ? (TimeSpan?)null : DateTime.Now.Subtract(LastReportDate.Value); } }

        [IgnoreDataMember]
        public virtual string ReadableTimeFromLastReport { get { return TimeFromLastReport == null ? "N/A" : ReadableTimespan(TimeFromLastReport.Value); } }

        [IgnoreDataMember]
        public virtual string LastReportAgentVersion { get; set; }

        public Location()
            : this(0)
        {
        }

        public Location(long id)
        {
            Id = id;
            Reports = new List<Report>();
        }

        /// <summary>
        /// Adds a unit only when it is positive and always in plural form, e.g. 1 day 2 hours 30
        /// minutes gives "1 days 2 hours ago", and a zero span gives just "ago".
        /// </summary>
        protected static string ReadableTimespan(TimeSpan ago)
        {
            var result = "";
            if (ago.Days > 0)
                result += ago.Days + " days ";
            if (ago.Hours > 0)
                result += ago.Hours + " hours ";
            // Minutes only appear under a day; with Days 0, Hours 0, Minutes 5, Seconds 10 the
            // result is "5 minutes 10 seconds ago".
            if (ago.Days == 0 && ago.Minutes > 0)
                result += ago.Minutes + " minutes ";
            if (ago.Days == 0 && ago.Hours == 0 && ago.Seconds > 0)
                result += ago.Seconds + " seconds ";
            result += "ago";
            return result;
        }
    }
}
