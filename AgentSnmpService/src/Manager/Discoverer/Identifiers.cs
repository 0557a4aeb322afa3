namespace Agent.SnmpService.Manager.Discoverer
{
    /// <summary>
    /// ifType values (IANAifType) of the interfaces whose address is the printer's MAC.
    /// </summary>
    public static class Identifiers
    {
        public const int InterfaceTypeEthernet = 6;
        public const int InterfaceTypeEthernetIso88023 = 7;
    }
}
