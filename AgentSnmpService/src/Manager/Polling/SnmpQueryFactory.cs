/*
 * Declares the factory contract that builds an SnmpQuery either from explicit connection settings
 * or from a discovered printer.
 */
using System.Net;
using Agent.Data.CollectedData;
using Lextm.SharpSnmpLib;

namespace Agent.SnmpService.Manager.Polling
{
	public abstract class SnmpQueryFactory
	{
		public abstract SnmpQuery Create(IPAddress ip, int port = 161, int timeout = 2500, string community = "public", VersionCode version = VersionCode.V1);
		public abstract SnmpQuery Create(DiscoveredPrinter discovery);
	}
}
