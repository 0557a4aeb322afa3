// Stand-in for the outside library Lextm.SharpSnmpLib (not served by any registry here): the BER
// encoding and decoding of SNMP values and messages, and one request/answer exchange over UDP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib
{
    internal static class Ber
    {
        /// <summary>
        /// Tag, length (short form below 128 bytes, long form above) and the parts as content.
        /// </summary>
        internal static byte[] Tlv(int tag, params byte[][] parts)
        {
            var content = parts.SelectMany(p => p).ToArray();
            var length = Unsigned((ulong)content.Length).SkipWhile(b => b == 0).ToArray();
            var header = content.Length < 0x80 ? new[] { (byte)content.Length } : new[] { (byte)(0x80 | length.Length) }.Concat(length);
            return new[] { (byte)tag }.Concat(header).Concat(content).ToArray();
        }

        internal static byte[] Integer(int value)
        {
            return Tlv((int)SnmpType.Integer32, Signed(value));
        }

        internal static byte[] Encode(ISnmpData data)
        {
            switch (data.TypeCode)
            {
                case SnmpType.Integer32:
                    return Integer(((Integer32)data).ToInt32());
                case SnmpType.OctetString:
                    return Tlv((int)data.TypeCode, ((OctetString)data).GetRaw());
                case SnmpType.ObjectIdentifier:
                    return Tlv((int)data.TypeCode, OidContent(((ObjectIdentifier)data).ToNumerical()));
                case SnmpType.Counter32:
                    return Tlv((int)data.TypeCode, Unsigned(((Counter32)data).ToUInt32()));
                case SnmpType.TimeTicks:
                    return Tlv((int)data.TypeCode, Unsigned(((TimeTicks)data).ToUInt32()));
                case SnmpType.Counter64:
                    return Tlv((int)data.TypeCode, Unsigned(((Counter64)data).ToUInt64()));
                default:
                    return Tlv((int)data.TypeCode, ((OtherData)data).Content);
            }
        }

        internal static ISnmpData Decode(int tag, byte[] content)
        {
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32:
                    return new Integer32((int)SignedValue(content));
                case SnmpType.OctetString:
                    return new OctetString(content);
                case SnmpType.ObjectIdentifier:
                    return new ObjectIdentifier(OidValue(content));
                case SnmpType.Counter32:
                    return new Counter32((uint)UnsignedValue(content));
                case SnmpType.TimeTicks:
                    return new TimeTicks((uint)UnsignedValue(content));
                case SnmpType.Counter64:
                    return new Counter64(UnsignedValue(content));
                // Every other tag, Gauge32, IpAddress, Null and the exception values among them,
                // comes back as OtherData holding its raw content, whereas SharpSnmpLib decodes
                // each into its own class.
                default:
                    return new OtherData((SnmpType)tag, content);
            }
        }

        /// <summary>
        /// Two's complement in the fewest bytes: 127 is 7F, 128 is 00 80, -1 is FF.
        /// </summary>
        private static byte[] Signed(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            } while (!(value == 0 && bytes[0] < 0x80) && !(value == -1 && bytes[0] >= 0x80));
            return bytes.ToArray();
        }

        /// <summary>
        /// Big-endian with a leading zero when the high bit is set, so it does not read as negative.
        /// </summary>
        private static byte[] Unsigned(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            } while (value != 0);
            if (bytes[0] >= 0x80)
                bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        private static long SignedValue(byte[] content)
        {
            long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (var b in content)
                value = (value << 8) | b;
            return value;
        }

        private static ulong UnsignedValue(byte[] content)
        {
            return content.Aggregate(0UL, (value, b) => (value << 8) | b);
        }

        /// <summary>
        /// The first two arcs share one number (40 x first + second); every number goes in base 128,
        /// high bit set on all bytes but its last.
        /// </summary>
        private static byte[] OidContent(uint[] arcs)
        {
            var bytes = new List<byte>();
            foreach (var arc in new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2)))
            {
                var position = bytes.Count;
                bytes.Add((byte)(arc & 0x7F));
                for (var rest = arc >> 7; rest != 0; rest >>= 7)
                    bytes.Insert(position, (byte)(0x80 | (rest & 0x7F)));
            }
            return bytes.ToArray();
        }

        private static uint[] OidValue(byte[] content)
        {
            var numbers = new List<uint>();
            uint number = 0;
            foreach (var b in content)
            {
                number = (number << 7) | (uint)(b & 0x7F);
                if (b < 0x80)
                {
                    numbers.Add(number);
                    number = 0;
                }
            }
            var first = Math.Min(numbers[0] / 40, 2);
            return new[] { first, numbers[0] - first * 40 }.Concat(numbers.Skip(1)).ToArray();
        }

        /// <summary>
        /// The elements one after another in a content, as tag and content each.
        /// </summary>
        internal static List<Tuple<int, byte[]>> Read(byte[] data, int offset, int end)
        {
            var elements = new List<Tuple<int, byte[]>>();
            while (offset < end)
            {
                int tag = data[offset++];
                int length = data[offset++];
                if (length > 0x80)
                {
                    var count = length & 0x7F;
                    length = 0;
                    while (count-- > 0)
                        length = (length << 8) | data[offset++];
                }
                var content = new byte[length];
                Array.Copy(data, offset, content, 0, length);
                offset += length;
                elements.Add(Tuple.Create(tag, content));
            }
            return elements;
        }

        private static List<Tuple<int, byte[]>> Read(byte[] content)
        {
            return Read(content, 0, content.Length);
        }

        /// <summary>
        /// A v1/v2c message: version, community and the PDU. Requests carry Null values.
        /// </summary>
        internal static byte[] Message(VersionCode version, OctetString community, ISnmpPdu pdu)
        {
            // Each binding goes out with a Null value and the error index is always 0, whatever
            // the variables hold; SharpSnmpLib encodes the variables' values and the PDU's error
            // index, so a set request built here carries no values.
            var bindings = pdu.Variables.Select(v => Tlv(0x30, Encode(v.Id), Tlv((int)SnmpType.Null))).ToArray();
            var pduBytes = Tlv((int)pdu.TypeCode, Encode(pdu.RequestId), Encode(pdu.ErrorStatus), Integer(0), Tlv(0x30, bindings));
            return Tlv(0x30, Integer((int)version), Encode(community), pduBytes);
        }

        /// <summary>
        /// The answer or report in one message; null for other PDUs and for v3 messages whose
        /// scoped PDU is encrypted.
        /// </summary>
        internal static ISnmpMessage Parse(byte[] message)
        {
            var parts = Read(message);
            // An encrypted v3 scoped PDU gives null here, where SharpSnmpLib decrypts it with the
            // privacy provider its user registry holds.
            var pdu = SignedValue(parts[0].Item2) == (int)VersionCode.V3
                ? (parts[3].Item1 == 0x30 ? Read(parts[3].Item2)[2] : null)
                : parts[2];
            if (pdu == null)
                return null;

            var fields = Read(pdu.Item2);
            var variables = Read(fields[3].Item2)
                .Select(binding => Read(binding.Item2))
                .Select(binding => new Variable(new ObjectIdentifier(OidValue(binding[0].Item2)), Decode(binding[1].Item1, binding[1].Item2)))
                .ToList();
            var parsed = new SnmpPdu((PduType)pdu.Item1, (int)SignedValue(fields[0].Item2), (int)SignedValue(fields[1].Item2), variables);
            switch (parsed.TypeCode)
            {
                case PduType.Report:
                    return new ReportMessage(parsed);
                case PduType.Response:
                    return new GetResponseMessage(parsed);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sends the request from a new UDP socket and waits for the answer with the same request
        /// id; TimeoutException when none comes within timeout milliseconds.
        /// </summary>
        internal static ISnmpMessage Exchange(byte[] request, int requestId, int timeout, IPEndPoint receiver)
        {
            using (var socket = new UdpClient(receiver.AddressFamily))
            {
                socket.Send(request, request.Length, receiver);
                var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (DateTime.UtcNow < deadline)
                {
                    socket.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] answer;
                    try
                    {
                        answer = socket.Receive(ref sender);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    var match = MessageFactory.ParseMessages(answer, 0, answer.Length, UserRegistry.Default)
                        .FirstOrDefault(m => m.Pdu.RequestId.ToInt32() == requestId);
                    if (match != null)
                        return match;
                }
                throw new TimeoutException(string.Format("No answer from {0} within {1} ms", receiver, timeout));
            }
        }
    }
}
