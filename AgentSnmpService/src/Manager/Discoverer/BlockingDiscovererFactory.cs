/*
 * Abstract factory through which callers get a discoverer for given SNMP settings.
 */
using System;

namespace Agent.SnmpService.Manager.Discoverer
{
    public abstract class BlockingDiscovererFactory
    {
        public abstract BlockingDiscoverer Create(Lextm.SharpSnmpLib.VersionCode version, string community, int port, TimeSpan packetPause);
    }
}
