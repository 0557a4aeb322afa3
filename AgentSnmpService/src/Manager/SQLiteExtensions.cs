/*
 * Reader helpers that turn a database NULL into a C# null and otherwise cast the column value to
 * the requested type.
 */
#region

using System.Data.SQLite;

#endregion

namespace Agent.SnmpService.Manager
{
    internal static class SQLiteExtensions
    {
        public static T? Get<T>(this SQLiteDataReader rdr, string name)
            where T : struct
        {
            if (rdr[name] == System.DBNull.Value)
            {
                return null;
            }

            // Unboxing needs T to match the boxed value's runtime type exactly, otherwise this
            // throws InvalidCastException.
            return (T)rdr[name];
        }

        public static T GetValue<T>(this SQLiteDataReader rdr, string name)
            where T : class
        {
            if (rdr[name] == System.DBNull.Value)
            {
                return null;
            }

            return (T)rdr[name];
        }
    }
}
