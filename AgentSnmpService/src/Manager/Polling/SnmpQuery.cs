/*
 * Sends SNMP requests to one device through SharpSnmpLib and returns the raw response messages.
 * Callers get a query object from the static Factory, which gives a PrinterQueryFactory unless
 * another factory has been assigned. They then call Query for a single GET, or QueryList to walk a
 * subtree with successive GETNEXT requests. Each request uses the address, port, timeout,
 * community and version stored at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Agent.Data.CollectedData;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using log4net;

namespace Agent.SnmpService.Manager.Polling
{
	public abstract class SnmpQuery
	{
		private static SnmpQueryFactory _instance;

		public abstract ISnmpMessage Query(ObjectIdentifier oid, uint? row = null, uint? col = null);

		public abstract List<ISnmpMessage> QueryList(ObjectIdentifier oid);

		/// <summary>
		/// Created lazily on first read; assigning a value replaces the factory used by every later
		/// caller.
		/// </summary>
		public static SnmpQueryFactory Factory
		{
			get
			{
				if (_instance==null)
				{
					_instance = new PrinterSnmpQuery.PrinterQueryFactory();
				}
				return _instance;
			}            
			set { _instance = value; }
		}
	}

	public static class ObjectIdentifierExtensions
	{
		public static bool ChildOf(this ObjectIdentifier lhs, ObjectIdentifier rhs)
		{
			uint[] lhsNumbers = lhs.ToNumerical();
			uint[] rhsNumbers = rhs.ToNumerical();
			return lhsNumbers.Length> rhsNumbers.Length && lhsNumbers.Take(rhsNumbers.Length).SequenceEqual(rhsNumbers);
		}
	}

	public class PrinterSnmpQuery : SnmpQuery
	{
		private readonly IPAddress _ip;
		private readonly int _port;
		private readonly int _timeout;
		private readonly string _community;
		private readonly VersionCode _version;

		private ILog _log = LogManager.GetLogger(typeof (PrinterSnmpQuery));


		public class PrinterQueryFactory : SnmpQueryFactory
		{
			public override SnmpQuery Create(IPAddress ip, int port = 161, int timeout = 2500, string community = "public", VersionCode version = VersionCode.V1)
			{
				return new PrinterSnmpQuery(ip,port,timeout,community,version);
			}
			public override SnmpQuery Create(DiscoveredPrinter discovery)
			{
				return new PrinterSnmpQuery(discovery);
			}
		}

		protected PrinterSnmpQuery(IPAddress ip, int port = 161, int timeout = 2500, string community = "public", VersionCode version = VersionCode.V1)
		{
			_ip = ip;
			_port = port;
			_timeout = timeout;
			_community = community;
			_version = version;
		}

		/// <summary>
		/// Only the address comes from the discovery; port 161, timeout 2500, community "public"
		/// and version V1 are the defaults.
		/// </summary>
		protected PrinterSnmpQuery(DiscoveredPrinter discovery) : this(discovery.IpAddress)
		{
		}

		public override ISnmpMessage Query(ObjectIdentifier oid, uint? row = null, uint? col = null)
		{
			_log.DebugFormat("Querying {0} {1}", _ip, string.Join(".",oid));
			List<uint> set = oid.ToNumerical().ToList();
			if (row.HasValue)
			{
				set.Add(row.Value);
			}
			if (col.HasValue)
			{
				set.Add(col.Value);
			}

			var variables = new List<Variable>
			               	{
			               		new Variable(set.ToArray())
			               	};

			var ep = new IPEndPoint(_ip, _port);

			_log.DebugFormat("Sending request message to {0}:{1}", _ip, _port);
			ISnmpMessage response;
			try
			{
				response = new GetRequestMessage(1, _version, new OctetString(_community), variables).GetResponse(_timeout, ep);
				_log.DebugFormat("Received response to req message from {0}:{1}", _ip, _port);
				int code = response.Pdu.ErrorStatus.ToInt32();
				// A nonzero error status becomes an SnmpException, which the timeout handler below
				// does not catch.
				if (code != 0)
				{
					throw new SnmpException("SNMP Query returned error " + code);
				}
				else
				{
					return response;
				}
			}
			catch (TimeoutException tex)
			{
				_log.WarnFormat("Query timeout " + tex.Message);
				// Callers get null rather than an exception when the device does not answer within
				// _timeout.
				return null;
			}
		}

		public override List<ISnmpMessage> QueryList(ObjectIdentifier oid)
		{
			var idnumeric = oid.ToNumerical();
			_log.DebugFormat("Querying list {0} {1}", _ip, string.Join(".", idnumeric));
			List<ISnmpMessage> tmpResponse = new List<ISnmpMessage>();
			ISnmpMessage response;
			
			var ep = new IPEndPoint(_ip, _port);
			bool continueFlag = true;

			var variables = new List<Variable>
									{
										new Variable(idnumeric),
									};


			do
			{

				try
				{
					response =
				   new GetNextRequestMessage(1, _version, new OctetString(_community), variables).GetResponse(_timeout, ep);
				}
				catch (TimeoutException)
				{
					// A printer that stops answering ends the walk with what it gave so far.
					break;
				}

				var resp = response.Pdu;
				int code = resp.ErrorStatus.ToInt32();
				// Cleared so the next GETNEXT carries only the OID just returned, moving the walk
				// one step forward.
				variables.Clear();
				if (code != 0)
				{
					throw new SnmpException("SNMP Query returned error " + code);
				}
				else
				{
					var returnOid = resp.Variables[0];
					// Only the first idnumeric.Length numbers are compared, so any OID under the
					// requested one keeps the walk going.
					var returnArray = returnOid.Id.ToNumerical().Take(idnumeric.Length).ToArray();
					// In v2 the end of the device's view comes back under the requested OID.
					continueFlag = returnArray.SequenceEqual(idnumeric) && returnOid.Data.TypeCode != SnmpType.EndOfMibView;

					
					if (continueFlag)
					{
						// The first response outside the subtree is dropped, so the list holds
						// only in-subtree results and may be empty.
						tmpResponse.Add(response);
						variables.Add(returnOid);
					}
					
				}

			} while (continueFlag);
			return tmpResponse;
		}

	}
}
