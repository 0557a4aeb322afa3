/*
 * Turns a discovered printer, plus its polled record if there is one, into display strings for the
 * control panel. The constructor sets every property once, and the setters are private, so the
 * values stay fixed afterwards. When no polled record is given, the device and counter fields all
 * read "n/a".
 */
using System;
using Agent.Data.Helpers;
using System.Net;
using Agent.Data.CollectedData;

namespace Agent.ControlPanel
{
    public class PrinterDiscoveryView
    {
        public PrinterDiscoveryView(DiscoveredPrinter p, PolledPrinter pp = null)
        {
            Ip = p.IpAddress;
            Mac = p.MacAddress.AsText();
            Description = p.Description;
            Discovery = p.DiscoveryTime.ToString();
            // DateTime.MinValue is treated as "never scanned" and shown as "N/A" instead of a
            // formatted minimum date.
            LastPoll = p.LastScanTime == DateTime.MinValue ? "N/A" : p.LastScanTime.ToString();
            IsHidden = p.IsHidden;

            if (pp != null)
            {
                VendorName = pp.Manufacturer;
                ModelName = pp.Model;
                Serial = pp.SerialNumber;
                // Each counter is converted only when it is non-null, so a polled printer that
                // lacks a counter leaves that property null rather than "n/a".
                if (pp.PrintBw != null) PrintBw = pp.PrintBw.ToString();
                if (pp.PrintColor != null) PrintColor = pp.PrintColor.ToString();
                if (pp.CopyBw != null) CopyBw = pp.CopyBw.ToString();
                if (pp.CopyColor != null) CopyColor = pp.CopyColor.ToString();
            }
            else
            {
                Serial = "n/a";
                VendorName = "n/a";
                ModelName = "n/a";
                PrintBw = "n/a";
                PrintColor = "n/a";
                CopyBw = "n/a";
                CopyColor = "n/a";
            }
        }

        public IPAddress Ip { get; private set; }
        /// <summary>
        /// This is worked out from Ip on every read, giving a string form for text display.
        /// </summary>
        public string IpText { get { return Ip.ToString(); } }
        public string Mac { get; private set; }
        public string Serial { get; private set; }
        public string Description { get; private set; }
        public string Discovery { get; private set; }
        public string LastPoll { get; private set; }
        public bool IsHidden { get; private set; }
        public string VendorName { get; private set; }
        public string ModelName { get; private set; }
        public string PrintBw { get; private set; }
        public string PrintColor { get; private set; }
        public string CopyBw { get; private set; }
        public string CopyColor { get; private set; }
    }
}
