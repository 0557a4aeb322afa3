/*
 * Holds the IPv4 ranges that one discovery scans, lists their addresses and tests whether an
 * address belongs to them. Each IpPool turns its end addresses into 32-bit numbers, so listing and
 * membership become plain number steps and comparisons. DiscoveryIpPool only chains its ranges
 * together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// The address ranges one discovery scans.
    /// </summary>
    public class DiscoveryIpPool
    {
        private readonly List<IpPool> _pools;

        public DiscoveryIpPool(IEnumerable<IpPool> pools)
        {
            _pools = pools.ToList();
        }

        /// <summary>
        /// Every address of every range, in range order.
        /// </summary>
        public IEnumerable<IPAddress> GetAddresses()
        {
            // Lazy; an address in two overlapping ranges is yielded twice.
            return _pools.SelectMany(pool => pool.GetAddresses());
        }

        public bool Contain(IPAddress address)
        {
            return _pools.Any(pool => pool.Contains(address));
        }
    }

    /// <summary>
    /// An inclusive range of IPv4 addresses, given as their bytes.
    /// </summary>
    public class IpPool
    {
        private readonly uint _from;
        private readonly uint _to;

        public IpPool(byte[] from, byte[] to)
        {
            _from = ToNumber(from);
            _to = ToNumber(to);
        }

        private static uint ToNumber(byte[] address)
        {
            return address.Aggregate(0u, (number, b) => (number << 8) | b);
        }

        public IEnumerable<IPAddress> GetAddresses()
        {
            for (var number = (ulong)_from; number <= _to; number++)
                yield return new IPAddress(new[] { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number });
        }

        public bool Contains(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            // A 16-byte IPv6 address is never contained.
            return bytes.Length == 4 && ToNumber(bytes) >= _from && ToNumber(bytes) <= _to;
        }
    }
}
