/*
 * Fills in a discovered printer's details by querying it over SNMP. UpdatePrinter stores the
 * discovery response's text as the description and the current time. It then reloads the MAC
 * address from the interface table, the system object id, and a key built by walking the device
 * table. The MAC and system object id lookups use queries made by SnmpQuery.Factory for the
 * printer. GetDeviceIdAndDesc walks the device directly with SNMPv1 and community "public" on port
 * 161.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Agent.Data.CollectedData;
using Agent.SnmpService.Manager.Polling;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Agent.SnmpService.Manager.Discoverer
{
    public class DiscoverPrinterQuery
    {

        /// <summary>
        /// The two interface columns are queried with a row index appended; the system object id is
        /// queried as is.
        /// </summary>
        protected ObjectIdentifier IntfType = new Lextm.SharpSnmpLib.ObjectIdentifier("1.3.6.1.2.1.2.2.1.3");
        protected ObjectIdentifier IntfPhysicalAddress = new Lextm.SharpSnmpLib.ObjectIdentifier("1.3.6.1.2.1.2.2.1.6");
        protected ObjectIdentifier SysObjectId = new Lextm.SharpSnmpLib.ObjectIdentifier("1.3.6.1.2.1.1.2.0");

        public void UpdatePrinter(SnmpDiscoveryResponse discovery, DiscoveredPrinter printer)
        {
            // The discovery response's value must be an OctetString; any other type makes the cast
            // throw before anything is updated.
            printer.Description = ((OctetString)discovery.Variable.Data).ToString();
            printer.DiscoveryTime = DateTime.Now;
            ReloadMac(printer);
            ReloadSysObjectId(printer);
            ReloadPrinterKey(printer);
        }

        public void ReloadMac(DiscoveredPrinter printer)
        {
            // collect mac into byte array
            byte[] mac = null;

            var query = SnmpQuery.Factory.Create(printer);

            // try to access the ethernet interfaces
            var ifTypes = query.QueryList(IntfType);

            uint ifIndex = 0;
            // Rows whose type is not one of the two Ethernet values are skipped. Each Ethernet row
            // with a readable physical address overwrites mac, so the last one in walk order wins.
            foreach (var ifType in ifTypes)
            {
                // The ifIndex is the last number of the row's OID; indexes need not run from 1.
                ifIndex = ifType.Pdu.Variables[0].Id.ToNumerical().Last();
                var type = ifType.Pdu.Variables[0].Data;
                if (!(type.TypeCode == SnmpType.Integer32 && (((Integer32) type).ToInt32() == Identifiers.InterfaceTypeEthernet ||
                                                              ((Integer32) type).ToInt32() == Identifiers.InterfaceTypeEthernetIso88023)))
                {
                    continue;
                }

                var ethMac = query.Query(IntfPhysicalAddress, ifIndex, null);
                if (ethMac != null)
                {
                    var phyAddress = ((OctetString)ethMac.Pdu.Variables[0].Data).ToPhysicalAddress();
                    if (phyAddress != null)
                    {
                        mac = phyAddress.GetAddressBytes();
                    }
                }
            }

            // If no Ethernet interface gave an address, the printer keeps its previous MAC.
            if (mac != null)
            {
                printer.MacAddressData = mac;
            }
        }

        public void ReloadSysObjectId(DiscoveredPrinter printer)
        {
            var query = SnmpQuery.Factory.Create(printer);
            var res = query.Query(SysObjectId, null, null);
            // A device that does not answer keeps the sysObjectId it had.
            if (res == null) return;
            // The numeric parts are joined with dots, e.g. 1,3,6,1,2 gives "1.3.6.1.2".
            printer.SysObjectId = string.Join(".", ((ObjectIdentifier)res.Pdu.Variables[0].Data).ToNumerical());
            // A reply made of only the four-part prefix is replaced by a fixed identifier.
            if (printer.SysObjectId == "1.3.6.1")
            {
                printer.SysObjectId = "1.3.6.1.4.1.253"; //Xerox
            }
        }

        protected void ReloadPrinterKey(DiscoveredPrinter printer)
        {
            // The key is the tuple's text form "(id, description)". Devices reporting the same id
            // and description get the same key, and a device whose walk fails gets "(, )".
            printer.PrinterKey = GetDeviceIdAndDesc(printer.IpAddress).ToString();
            
        }

        public static Tuple<ObjectIdentifier, string> GetDeviceIdAndDesc(IPAddress ip, int timeoutInMiliseconds = 30000)
        {
            var ipEndPoint = new IPEndPoint(ip, 161);
            var walkOids = new ObjectIdentifier("1.3.6.1.2.1.25.3.2");
            var variables = new List<Variable>();
            
            // Makes at most two walks. A timeout tries again, any other error gives up at once
            // with a pair of nulls, and a successful walk stops the loop.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Messenger.Walk(VersionCode.V1, ipEndPoint, new OctetString("public"), walkOids, variables, timeoutInMiliseconds, WalkMode.WithinSubtree);
                }
                catch (System.TimeoutException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    return Tuple.Create((ObjectIdentifier)null, (string)null);
                }
                break;
            }

            // Stays at uint.MaxValue when no row matches, because First throws and the catch
            // swallows it; the lookups below then fall back to row 1 and then to any row.
            uint mainHrDeviceIndex = uint.MaxValue;

            try
            {
                // Position 10 of a row OID is the column number that follows the walked prefix and
                // its entry part, and the last number is the row index. The row sought is in
                // column 2 with an object-identifier value ending in 5, so a matching row ending
                // ...2.1.2.3 gives index 3.
                mainHrDeviceIndex = variables.First(variable =>
                    variable.Id.ToNumerical()[10] == 2
                    &&
                    variable.Data.TypeCode == SnmpType.ObjectIdentifier
                    &&
                    ((ObjectIdentifier) variable.Data).ToNumerical().Last() ==
                    5).Id.ToNumerical().Last();
            }
            catch (Exception e)
            {
            }

            // The id comes from column 4 and the description below from column 3. Each is taken
            // from the row found above if there is one, else from row 1, else from the first row
            // of that column in walk order.
            Variable printerId = variables.FirstOrDefault(variable =>
                        variable.Id.ToNumerical()[10] == 4 && variable.Id.ToNumerical().Last() == mainHrDeviceIndex)
                                   ??
                                   variables.FirstOrDefault(variable =>
                                           variable.Id.ToNumerical()[10] == 4 && variable.Id.ToNumerical().Last() == 1)
                                   ??
                                   variables.FirstOrDefault(variable =>
                                           variable.Id.ToNumerical()[10] == 4);

            Variable printerDescription = variables.FirstOrDefault(variable =>
                              variable.Id.ToNumerical()[10] == 3 && variable.Id.ToNumerical().Last() == mainHrDeviceIndex)
                      ??
                      variables.FirstOrDefault(variable =>
                              variable.Id.ToNumerical()[10] == 3 && variable.Id.ToNumerical().Last() == 1)
                      ??
                      variables.FirstOrDefault(variable =>
                              variable.Id.ToNumerical()[10] == 3);

            // A column-4 value that is not an object identifier gives a null id, while the
            // description uses the value's text whatever its type.
            return Tuple.Create(printerId != null ? printerId.Data as ObjectIdentifier : null,
                printerDescription != null ? printerDescription.Data.ToString() : null);
        }

        /// <summary>
        /// Expects the device to answer with an object-identifier value; the cast throws otherwise.
        /// </summary>
        protected string LoadOIDVal(DiscoveredPrinter printer, ObjectIdentifier oid)
        {
            var query = SnmpQuery.Factory.Create(printer);
            var getResult = query.Query(oid, null, null);
            return ((ObjectIdentifier)getResult.Pdu.Variables[0].Data).ToString();
        }
    }
}
