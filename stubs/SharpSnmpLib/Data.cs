// Stand-in for the outside library Lextm.SharpSnmpLib (not served by any registry here): the SNMP
// data types the agent uses, written from the agent's calls. Each type's TypeCode is its BER tag.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82
    }

    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
    }

    public class SnmpException : Exception
    {
        public SnmpException(string message) : base(message)
        {
        }
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        private readonly uint[] _numbers;

        /// <summary>
        /// The library throws when the array holds fewer than two numbers; this stub takes any
        /// array, an empty one included.
        /// </summary>
        public ObjectIdentifier(uint[] numbers)
        {
            _numbers = numbers.ToArray();
        }

        /// <summary>
        /// Dotted text, with or without a leading dot: "1.3.6.1.2.1.1.2.0".
        /// </summary>
        public ObjectIdentifier(string text)
            : this(text.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray())
        {
        }

        public SnmpType TypeCode { get { return SnmpType.ObjectIdentifier; } }

        public uint[] ToNumerical()
        {
            return _numbers.ToArray();
        }

        public override string ToString()
        {
            return string.Join(".", _numbers);
        }
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text))
        {
        }

        internal OctetString(byte[] raw)
        {
            _raw = raw;
        }

        public SnmpType TypeCode { get { return SnmpType.OctetString; } }

        public byte[] GetRaw()
        {
            return _raw.ToArray();
        }

        public string ToString(Encoding encoding)
        {
            return encoding.GetString(_raw);
        }

        public override string ToString()
        {
            return ToString(Encoding.UTF8);
        }

        /// <summary>
        /// The raw bytes as a hardware address, e.g. an interface's ifPhysAddress.
        /// </summary>
        public PhysicalAddress ToPhysicalAddress()
        {
            return new PhysicalAddress(GetRaw());
        }
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;

        /// <summary>
        /// The library's constructor is public; here only the stub's own code can build one. The
        /// same holds for Counter32, TimeTicks and Counter64 below, and for the two-argument
        /// Variable constructor.
        /// </summary>
        internal Integer32(int value)
        {
            _value = value;
        }

        public SnmpType TypeCode { get { return SnmpType.Integer32; } }

        public int ToInt32()
        {
            return _value;
        }

        /// <summary>
        /// A PDU's error status as its error code.
        /// </summary>
        public Messaging.ErrorCode ToErrorCode()
        {
            return (Messaging.ErrorCode)_value;
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }

    public sealed class Counter32 : ISnmpData
    {
        private readonly uint _value;

        internal Counter32(uint value)
        {
            _value = value;
        }

        public SnmpType TypeCode { get { return SnmpType.Counter32; } }

        public uint ToUInt32()
        {
            return _value;
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }

    public sealed class TimeTicks : ISnmpData
    {
        private readonly uint _value;

        internal TimeTicks(uint value)
        {
            _value = value;
        }

        public SnmpType TypeCode { get { return SnmpType.TimeTicks; } }

        /// <summary>
        /// Hundredths of a second.
        /// </summary>
        public uint ToUInt32()
        {
            return _value;
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }

    public sealed class Counter64 : ISnmpData
    {
        private readonly ulong _value;

        internal Counter64(ulong value)
        {
            _value = value;
        }

        public SnmpType TypeCode { get { return SnmpType.Counter64; } }

        public ulong ToUInt64()
        {
            return _value;
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }

    /// <summary>
    /// Any other value, kept as its tag and content: Null, Gauge32, IpAddress, and the v2c answers
    /// noSuchObject, noSuchInstance and endOfMibView.
    /// </summary>
    internal sealed class OtherData : ISnmpData
    {
        internal readonly byte[] Content;

        /// <summary>
        /// The library has a class for each of these tags, such as Null, Gauge32, IP and
        /// EndOfMibView. This stub gives them all this one type, so callers can tell them apart
        /// only by TypeCode.
        /// </summary>
        internal OtherData(SnmpType type, byte[] content)
        {
            TypeCode = type;
            Content = content;
        }

        public SnmpType TypeCode { get; private set; }

        public override string ToString()
        {
            return TypeCode + " " + BitConverter.ToString(Content);
        }
    }

    public sealed class Variable
    {
        public Variable(uint[] id) : this(new ObjectIdentifier(id))
        {
        }

        public Variable(ObjectIdentifier id) : this(id, new OtherData(SnmpType.Null, new byte[0]))
        {
        }

        internal Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; private set; }

        public ISnmpData Data { get; private set; }

        public override string ToString()
        {
            return "Variable: Id: " + Id + "; Data: " + Data;
        }
    }
}
