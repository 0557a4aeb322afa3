using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Agent.SnmpService.Manager.Discoverer;
using Agent.SnmpService.Manager.Polling;
using Agent.SnmpService.Manager.SNMPHelpers;
using Lextm.SharpSnmpLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SNMP requests discovery and polling rest on, against the printer stand-ins: the
    /// discoverer's probes and the walks.
    /// </summary>
    public class SnmpRequestTests
    {
        private static T Within<T>(int seconds, Func<T> call)
        {
            // Task.Run puts the call on the thread pool so the test thread can time it; if the
            // call throws, Wait rethrows the exception inside an AggregateException.
            var task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(seconds)), "Did not end");
            return task.Result;
        }

        [Fact]
        public void ADiscovererWaitsForItsSendsOnEveryRun()
        {
            // 28 silent addresses at 100 ms each, then the colour printer: the sends outlast the
            // 2.5 s the discoverer waits for answers.
            var addresses = Enumerable.Range(10, 28).Select(n => IPAddress.Parse("127.0.0." + n)).Concat(new[] { IPAddress.Parse(StandIns.Colour) }).ToList();
            var discoverer = BlockingDiscoverer.Factory.Create(VersionCode.V1, "public", 161, TimeSpan.FromMilliseconds(100));

            Assert.Equal(new[] { StandIns.Colour }, discoverer.Discover(addresses, CancellationToken.None).Select(d => d.Ip.Address.ToString()));
            // The same discoverer runs a second time to show that a later run still waits out all
            // its sends and finds the colour printer again.
            Assert.Equal(new[] { StandIns.Colour }, discoverer.Discover(addresses, CancellationToken.None).Select(d => d.Ip.Address.ToString()));

            var unsendable = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
            Assert.Empty(discoverer.Discover(new[] { IPAddress.IPv6Loopback }, unsendable));
        }

        [Fact]
        public void WalksEndAtTheEndOfTheViewOrWhenNobodyAnswers()
        {
            var counters = new ObjectIdentifier("1.3.6.1.4.1.55501.2.1");
            try
            {
                // ProtocolData.Ver is static, so the V2 set here is put back to V1 in finally
                // rather than left for later tests.
                ProtocolData.Ver = VersionCode.V2;
                Assert.Equal(6, Within(30, () => Query.QueryOIDList(IPAddress.Parse(StandIns.Colour), counters)).Count);
            }
            finally
            {
                ProtocolData.Ver = VersionCode.V1;
            }
            Assert.Empty(Within(30, () => Query.QueryOIDList(IPAddress.Parse("127.0.0.9"), counters)));

            // V2 is passed straight to the factory here, so no shared setting is involved, and the
            // same six values are expected.
            var v2 = SnmpQuery.Factory.Create(IPAddress.Parse(StandIns.Colour), version: VersionCode.V2);
            Assert.Equal(6, Within(30, () => v2.QueryList(counters)).Count);
        }
    }
}
