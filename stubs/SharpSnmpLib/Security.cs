// Stand-in for the outside library Lextm.SharpSnmpLib (not served by any registry here).
namespace Lextm.SharpSnmpLib.Security
{
    /// <summary>
    /// The users known for SNMP v3 security. This stand-in reads only messages without security,
    /// so the registry holds none.
    /// </summary>
    public sealed class UserRegistry
    {
        private static readonly UserRegistry DefaultRegistry = new UserRegistry();

        public static UserRegistry Default { get { return DefaultRegistry; } }
    }
}
