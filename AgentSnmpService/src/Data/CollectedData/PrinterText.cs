using System;
using System.ComponentModel;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// Display text for the Printer-MIB values the control panel shows.
    /// </summary>
    internal static class PrinterText
    {
        private static readonly string[] Availability =
        {
            "Available and idle", "Unavailable on request", "Available and standby", "Unavailable, broken",
            "Available and active", "Unknown", "Available and busy", "Unknown"
        };

        /// <summary>
        /// The member's Description, or the number when the enum has no such member.
        /// </summary>
        internal static string Describe(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description == null ? value.ToString() : description.Description;
        }

        /// <summary>
        /// A level or capacity; the negative values are the MIB's other (-1), unknown (-2) and
        /// "at least one left" (-3).
        /// </summary>
        internal static string Amount(long value)
        {
            switch (value)
            {
                case -1: return "Other";
                case -2: return "Unknown";
                case -3: return "Some left";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// A tray's sub-unit status: its availability (the low three bits) and the alert bits.
        /// </summary>
        internal static string SubUnitStatus(long status)
        {
            return Availability[status & 7] + ((status & 16) != 0 ? ", critical alert" : (status & 8) != 0 ? ", alert" : "") + ((status & 32) != 0 ? ", off-line" : "");
        }
    }
}
