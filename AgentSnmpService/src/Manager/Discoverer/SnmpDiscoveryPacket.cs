/*
 * Builds SNMP discovery probe packets and reads the replies. A request takes a fresh request id
 * from the messenger. For version 3 it encodes a discovery message and ignores the community. For
 * other versions it encodes a get request for one variable. A response parses every message in a
 * datagram and keeps the first usable get response.
 */
using System;
using System.Collections.Generic;
using Lextm.SharpSnmpLib.Messaging;
using System.Net;
using Lextm.SharpSnmpLib;

namespace Agent.SnmpService.Manager.Discoverer {
	public struct SnmpDiscoveryRequest {
		public readonly IPEndPoint Ip;
		public readonly Int32 RequestId;
		public readonly Byte[] Bytes;

		public SnmpDiscoveryRequest(IPEndPoint address, VersionCode version, OctetString community) {
			if (address == null)
				throw new ArgumentNullException("address");
			if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
				throw new ArgumentException("IP v6 is not yet supported", "address");

			// Drawn from the messenger's shared counter, so each probe has its own id, which a
			// reply's RequestId can be matched against.
			RequestId = Messenger.NextRequestId;
			Ip = address;

			if (version == VersionCode.V3) {
				var discovery = new Discovery(Messenger.NextMessageId, RequestId);
				Bytes = discovery.ToBytes();
			} else {
				// System Description
				var variables = new List<Variable> { new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 2, 1, 1, 1, 0 })) };
				var discovery = new GetRequestMessage(RequestId, version, community, variables);
				Bytes = discovery.ToBytes();
			}
		}
	}
	public struct SnmpDiscoveryResponse {
		public readonly IPEndPoint Ip;
		public readonly Boolean Valid;

		public readonly Int32 RequestId;
		public readonly Variable Variable;

		public SnmpDiscoveryResponse(IPEndPoint ip, Byte[] data) {
			Ip = ip;

			// Only a Response-type GetResponseMessage whose error status is NoError counts; report
			// messages always fall through to the next message.
			foreach (var msg in MessageFactory.ParseMessages(data, 0, data.Length, Lextm.SharpSnmpLib.Security.UserRegistry.Default)) {
				var valid = true;
				if (msg.Pdu.TypeCode == PduType.Report) {
					var report = (ReportMessage) msg;
					if (report.Pdu.ErrorStatus.ToErrorCode() != ErrorCode.NoError) {
						Valid = false;
					}
				}
				if (msg.Pdu.TypeCode != PduType.Response) {
					valid = false;
				}
				var response = msg as GetResponseMessage;
				if (response == null || response.ErrorStatus != ErrorCode.NoError) {
					valid = false;
				}
				if (!valid) {
					continue;
				}
				Valid = true;
				// Only the first variable is kept, which matches the single-variable request built
				// above.
				Variable = response.Variables[0];
				RequestId = response.RequestId;
				return;
			}
			// Reached when no parsed message qualifies, including an empty datagram: the result is
			// invalid with a null variable and id 0.
			Valid = false;
			Variable = null;
			RequestId = 0;
		}
	}
}
