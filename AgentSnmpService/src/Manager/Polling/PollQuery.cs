/*
 * Serves as the abstract base for polling steps that fill or adjust meters on a PolledPrinter, and
 * holds their shared event log. Each instance gets a logger named after its concrete type and its
 * own list of MeterEvents. An instance created with a parent also copies each event into the
 * parent's list. CreateTaskFor builds the concrete step from a task definition's type, and
 * Str2PhysicalAddress turns MAC-style text into six bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Lextm.SharpSnmpLib;
using Agent.Data.CollectedData;
using Server.Data;
using Server.Data.PollTasks;
using Agent.Data.Remote;
using Lextm.SharpSnmpLib.Messaging;
using Server.Data.PollTasks.Config;
using log4net;
namespace Agent.SnmpService.Manager.Polling
{      
    public abstract class PollQuery
    {
        protected ILog Log;
        /// <summary>
        /// Events recorded by this query, returned as the same live list by GetUserEvents.
        /// </summary>
        protected List<MeterEvent> UserLog;
        /// <summary>
        /// When set, every event added here is also appended to this parent's UserLog. This reaches
        /// one level only and does not pass on to the parent's own parent.
        /// </summary>
        protected PollQuery Parent;

        public abstract bool Update(PolledPrinter printer);

        protected PollQuery()
        {
            Log = LogManager.GetLogger(GetType());
            UserLog = new List<MeterEvent>();
        }

        protected PollQuery(PollQuery parent)
            : this()
        {
            this.Parent = parent;
        }

        /// <summary>
        /// Adds to the parent first and then to this query, so an event appears in both lists.
        /// </summary>
        protected void AddEvent(MeterEvent e)
        {
            if (Parent != null)
                Parent.UserLog.Add(e);
            UserLog.Add(e);
        }

        /// <summary>
        /// Converts the OID to its string form, or null when none is given. A null msg gives empty
        /// Details.
        /// </summary>
        protected void EventSuccess(string name, string type, ObjectIdentifier oid, string msg, params object[] fmt)
        {
            AddEvent(new MeterEvent()
            {
                Status = MeterStatus.Success,
                Type = type,
                Name = name,
                Oid = oid == null ? null : oid.ToString(),
                Details = string.Format(msg ?? "", fmt)
            });
        }

        /// <summary>
        /// Stores the given string directly in Oid, for steps that have a value instead of an OID.
        /// </summary>
        protected void EventSuccess(string name, string type, string value, string msg, params object[] fmt)
        {
            AddEvent(new MeterEvent()
            {
                Status = MeterStatus.Success,
                Type = type,
                Name = name,
                Oid = value,
                Details = string.Format(msg ?? "", fmt)
            });
        }

        protected void EventWarning(string name, string type, ObjectIdentifier oid, string msg, params object[] fmt)
        {
            var e =  new MeterEvent()
            {
                Status = MeterStatus.Warning,
                Type = type,
                Name = name,
                Oid = oid == null ? null : oid.ToString(),
                Details = string.Format(msg ?? "", fmt)
            };
            AddEvent(e);
            // Warnings and errors are also written to the logger; success events go only to the
            // event lists.
            Log.WarnFormat("{0}, {1}, {2}, {3}", e.Name, e.Type, e.Oid, e.Details);
        }

        protected void EventError(string name, string type, ObjectIdentifier oid, string msg, params object[] fmt)
        {
            var e = new MeterEvent()
            {
                Status = MeterStatus.Error,
                Type = type,
                Name = name,
                Oid = oid == null ? null : oid.ToString(),
                Details = string.Format(msg ?? "", fmt)
            };
            AddEvent(e);
            Log.ErrorFormat("{0}, {1}, {2}, {3}", e.Name, e.Type, e.Oid, e.Details);
        }

        protected void EventError(string name, string type, string value, string msg, params object[] fmt)
        {
            var e = new MeterEvent()
            {
                Status = MeterStatus.Error,
                Type = type,
                Name = name,
                Oid = value,
                Details = string.Format(msg ?? "", fmt)
            };
            AddEvent(e);
            Log.ErrorFormat("{0}, {1}, {2}, {3}", e.Name, e.Type, e.Oid, e.Details);
        }

        public List<MeterEvent> GetUserEvents()
        {
            return UserLog;
        }

        /// <summary>
        /// Throws ArgumentException for any task type other than the three handled here.
        /// </summary>
        public static PollQuery CreateTaskFor(PollQuery parent, PollTaskDefinition definition)
        {
            switch (definition.Type)
            {
                case PollTaskType.MeterFromOid:
                    return new MeterFromOidQuery(parent, definition);
                case PollTaskType.ForceValue:
                    return new MeterFromForceValue(parent, definition);
                case PollTaskType.ModifyValue:
                    return new MeterFromModifyValue(parent, definition);
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Removes every character that is not a hex digit, requires exactly 12 to remain and
        /// converts each pair into a byte. For example, "00:1A-2b.3C4d5E" filters to "001A2b3C4d5E"
        /// and gives 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E. Input with any other count of hex digits
        /// throws ArgumentException.
        /// </summary>
        protected byte[] Str2PhysicalAddress(string str)
        {
            var filtered = Regex.Replace(str, "[^0123456789abcdef]", "", RegexOptions.IgnoreCase);

            if (filtered.Length != 12)
                throw new ArgumentException(str + " is not valid mac address");

            // Builds the suffix that starts at each index, keeps the even indices and parses the
            // first two characters of each as base-16.
            return filtered
                .Select((c, i) => new { Str = filtered.Substring(i), Idx = i })
                .Where(c => c.Idx % 2 == 0)
                .Select(c => Convert.ToByte(c.Str.Substring(0, 2), 16)).ToArray();
        }
    }
}
