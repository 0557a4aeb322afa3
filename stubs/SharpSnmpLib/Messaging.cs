// Stand-in for the outside library Lextm.SharpSnmpLib (not served by any registry here): the SNMP
// messages the agent sends and reads, written from the agent's calls.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum PduType
    {
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        Response = 0xA2,
        Report = 0xA8
    }

    public enum ErrorCode
    {
        NoError = 0,
        TooBig = 1,
        NoSuchName = 2,
        BadValue = 3,
        ReadOnly = 4,
        GenError = 5
    }

    public enum WalkMode
    {
        /// <summary>
        /// The walk ends at the first answer outside the starting subtree.
        /// </summary>
        WithinSubtree
    }

    public interface ISnmpPdu
    {
        PduType TypeCode { get; }
        Integer32 RequestId { get; }
        Integer32 ErrorStatus { get; }
        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        ISnmpPdu Pdu { get; }
    }

    internal sealed class SnmpPdu : ISnmpPdu
    {
        internal SnmpPdu(PduType type, int requestId, int errorStatus, IList<Variable> variables)
        {
            TypeCode = type;
            RequestId = new Integer32(requestId);
            ErrorStatus = new Integer32(errorStatus);
            Variables = variables;
        }

        public PduType TypeCode { get; private set; }
        public Integer32 RequestId { get; private set; }
        public Integer32 ErrorStatus { get; private set; }
        public IList<Variable> Variables { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} request {1}, error {2}: {3}", TypeCode, RequestId, ErrorStatus, string.Join(", ", Variables));
        }
    }

    /// <summary>
    /// A v1/v2c request: what the two request kinds share.
    /// </summary>
    public abstract class RequestMessage : ISnmpMessage
    {
        private readonly VersionCode _version;
        private readonly OctetString _community;

        internal RequestMessage(PduType type, int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            _version = version;
            _community = community;
            Pdu = new SnmpPdu(type, requestId, 0, variables);
        }

        public ISnmpPdu Pdu { get; private set; }

        public byte[] ToBytes()
        {
            return Ber.Message(_version, _community, Pdu);
        }

        /// <summary>
        /// Sends the request to the receiver and returns its answer; TimeoutException when none
        /// comes within timeout milliseconds.
        /// </summary>
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            return Ber.Exchange(ToBytes(), Pdu.RequestId.ToInt32(), timeout, receiver);
        }
    }

    public sealed class GetRequestMessage : RequestMessage
    {
        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(PduType.GetRequestPdu, requestId, version, community, variables)
        {
        }
    }

    public sealed class GetNextRequestMessage : RequestMessage
    {
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(PduType.GetNextRequestPdu, requestId, version, community, variables)
        {
        }
    }

    public sealed class GetResponseMessage : ISnmpMessage
    {
        internal GetResponseMessage(ISnmpPdu pdu)
        {
            Pdu = pdu;
        }

        public ISnmpPdu Pdu { get; private set; }
        public int RequestId { get { return Pdu.RequestId.ToInt32(); } }
        public ErrorCode ErrorStatus { get { return Pdu.ErrorStatus.ToErrorCode(); } }
        public IList<Variable> Variables { get { return Pdu.Variables; } }

        public override string ToString()
        {
            return Pdu.ToString();
        }
    }

    public sealed class ReportMessage : ISnmpMessage
    {
        internal ReportMessage(ISnmpPdu pdu)
        {
            Pdu = pdu;
        }

        public ISnmpPdu Pdu { get; private set; }
    }

    /// <summary>
    /// The SNMP v3 discovery request: no user, no engine id, reportable, so the agent answers
    /// with a report that names its engine.
    /// </summary>
    public sealed class Discovery
    {
        private readonly int _messageId;
        private readonly int _requestId;

        public Discovery(int messageId, int requestId)
        {
            _messageId = messageId;
            _requestId = requestId;
        }

        public byte[] ToBytes()
        {
            var empty = Ber.Tlv((int)SnmpType.OctetString);
            var header = Ber.Tlv(0x30, Ber.Integer(_messageId), Ber.Integer(65507), Ber.Tlv((int)SnmpType.OctetString, new byte[] { 4 }), Ber.Integer(3));
            var security = Ber.Tlv((int)SnmpType.OctetString, Ber.Tlv(0x30, empty, Ber.Integer(0), Ber.Integer(0), empty, empty, empty));
            var pdu = Ber.Tlv((int)PduType.GetRequestPdu, Ber.Integer(_requestId), Ber.Integer(0), Ber.Integer(0), Ber.Tlv(0x30));
            return Ber.Tlv(0x30, Ber.Integer((int)VersionCode.V3), header, security, Ber.Tlv(0x30, empty, empty, pdu));
        }
    }

    public static class MessageFactory
    {
        /// <summary>
        /// Every answer and report in the buffer; other messages are left out.
        /// </summary>
        public static IList<ISnmpMessage> ParseMessages(byte[] buffer, int index, int length, UserRegistry registry)
        {
            return Ber.Read(buffer, index, index + length)
                .Select(m => Ber.Parse(m.Item2))
                .Where(m => m != null)
                .ToList();
        }
    }

    public static class Messenger
    {
        private static int _requestId = new System.Random().Next(1, 1 << 20);
        private static int _messageId = new System.Random().Next(1, 1 << 20);

        public static int NextRequestId { get { return Interlocked.Increment(ref _requestId); } }

        public static int NextMessageId { get { return Interlocked.Increment(ref _messageId); } }

        /// <summary>
        /// Asks GetNext from the table on, adding every answer inside the table's subtree to list,
        /// until an answer leaves it or the agent's MIB ends (noSuchName in v1, endOfMibView in
        /// v2c). Returns how many were added.
        /// </summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            var prefix = table.ToNumerical();
            var count = 0;
            for (var next = table; ; count++)
            {
                var request = new GetNextRequestMessage(NextRequestId, version, community, new List<Variable> { new Variable(next) });
                var answer = request.GetResponse(timeout, endpoint).Pdu;
                var error = answer.ErrorStatus.ToErrorCode();
                if (error == ErrorCode.NoSuchName)
                    return count;
                if (error != ErrorCode.NoError)
                    throw new SnmpException("Walk answered with error " + error);

                var variable = answer.Variables[0];
                var id = variable.Id.ToNumerical();
                if (variable.Data.TypeCode == SnmpType.EndOfMibView || id.Length <= prefix.Length || !id.Take(prefix.Length).SequenceEqual(prefix))
                    return count;
                list.Add(variable);
                next = variable.Id;
            }
        }
    }
}
