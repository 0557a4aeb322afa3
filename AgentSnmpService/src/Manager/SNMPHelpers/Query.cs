/*
 * Sends SNMP GET and GET-NEXT requests to a device using the shared settings in ProtocolData. A
 * single query appends optional row and column numbers to the base OID and returns one response,
 * or null when the device times out. A list query walks a subtree with repeated GET-NEXT requests,
 * feeding each reply's variable back as the next request and keeping every reply that is still
 * inside the requested OID. Both throw SnmpException when a reply carries a nonzero error status.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

using log4net;

#endregion

namespace Agent.SnmpService.Manager.SNMPHelpers
{
    public class Query
    {
        private static ILog GetLog()
        {
            return LogManager.GetLogger(typeof(Query));
        }

        public static ISnmpMessage QueryOID(IPAddress ip, ObjectIdentifier oid, uint? row, uint? col)
        {
            return QueryOID(ip, oid.ToNumerical(), row, col);
        }

        /// <summary>
        /// Example: base OID 1.3.6.1.2.1.43.11.1.1.9 with row 1 and column 1 requests
        /// 1.3.6.1.2.1.43.11.1.1.9.1.1; a null row or column is left out, and a column is still
        /// appended when row is null.
        /// </summary>
        public static ISnmpMessage QueryOID(IPAddress ip, uint[] oid, uint? row, uint? col)
        {
            GetLog().DebugFormat("Querying {0} {1}", ip, String.Join(".", oid));
            var requestList = new List<Variable>();

            var oidList = oid.ToList();
            if (row.HasValue)
            {
                oidList.Add(row.Value);
            }

            if (col.HasValue)
            {
                oidList.Add(col.Value);
            }

            requestList.Add(new Variable(oidList.ToArray()));

            var target = new IPEndPoint(ip, ProtocolData.Port);
            GetLog().DebugFormat("Sending request message to {0}:{1}", ip, ProtocolData.Port);
            try
            {
                // Request id 1 and a 1500 ms timeout; exceptions other than a timeout propagate to
                // the caller.
                ISnmpMessage msg = new GetRequestMessage(1, ProtocolData.Ver, new OctetString(ProtocolData.Community), requestList).GetResponse(1500, target);

                GetLog().DebugFormat("Received response to req message from {0}:{1}", ip, ProtocolData.Port);

                int errorStatus = msg.Pdu.ErrorStatus.ToInt32();
                if (errorStatus != 0)
                {
                    throw new SnmpException("SNMP Query returned error " + errorStatus);
                }

                return msg;
            }
            catch (TimeoutException ex)
            {
                GetLog().Error(ex);
                // Callers must expect null, which means the device did not answer in time.
                return null;
            }
        }

        public static List<ISnmpMessage> QueryOIDList(IPAddress ip, ObjectIdentifier oid)
        {
            return QueryOIDList(ip, oid.ToNumerical());
        }

        /// <summary>
        /// Returns one full response message per subtree entry in walk order, and an empty list
        /// when the first reply is already outside the subtree or times out.
        /// </summary>
        public static List<ISnmpMessage> QueryOIDList(IPAddress ip, uint[] oid)
        {
            GetLog().DebugFormat("Querying list {0} {1}", ip, String.Join(".", oid));
            var outputList = new List<ISnmpMessage>();
            var inputList = new List<Variable> { new Variable(oid) };

            var target = new IPEndPoint(ip, ProtocolData.Port);
            bool looping = true;
            while (looping)
            {
                ISnmpMessage msg;
                try
                {
                    // Each step waits 1000 ms, shorter than a single query's timeout.
                    msg = new GetNextRequestMessage(1, ProtocolData.Ver, new OctetString(ProtocolData.Community), inputList).GetResponse(1000, target);
                }
                catch (TimeoutException)
                {
                    // A device that stops answering ends the walk with what it gave so far.
                    break;
                }

                var responsePdu = msg.Pdu;

                int errorStatus = responsePdu.ErrorStatus.ToInt32();
                if (errorStatus != 0)
                {
                    throw new SnmpException("SNMP Query returned error " + errorStatus);
                }

                inputList.Clear();
                Variable variable = responsePdu.Variables[0];
                // Only the first oid.Length parts are compared; a reply OID shorter than the base
                // yields fewer parts and ends the walk. For example, walking 1.3.6.1.2.1.1 stops
                // at a reply of 1.3.6.1.2.1.2.1.0.
                var variableOid = variable.Id.ToNumerical().Take(oid.Length).ToArray();
                // In v2 the end of the device's view comes back under the requested OID.
                looping = variableOid.SequenceEqual(oid) && variable.Data.TypeCode != SnmpType.EndOfMibView;
                if (looping)
                {
                    outputList.Add(msg);
                    inputList.Add(variable);
                }
            }

            return outputList;
        }
    }
}
