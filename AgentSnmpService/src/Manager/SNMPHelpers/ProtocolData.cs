/*
 * SNMP port, community and protocol version shared by every query; they are static and writable,
 * so a change affects all later requests.
 */
#region

using Lextm.SharpSnmpLib;

#endregion

namespace Agent.SnmpService.Manager.SNMPHelpers
{
    public class ProtocolData
    {
        public static int Port = 161;
        public static string Community = "public";
        public static VersionCode Ver = VersionCode.V1;

        /// <summary>
        /// Maps the selected protocol version to 1, 2 or 3 and throws for any other value.
        /// </summary>
        public static int VerNum
        {
            get
            {
				switch (ProtocolData.Ver) 
                {
                    case VersionCode.V1: return 1;
                    case VersionCode.V2: return 2;
                    case VersionCode.V3: return 3;
					default: throw new System.Exception("Bad version code selected");
                }
            }
        }
    }
}
