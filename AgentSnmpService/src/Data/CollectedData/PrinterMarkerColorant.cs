namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One row of the printer's colorant table: its marker and its name, e.g. "cyan".
    /// </summary>
    public class PrinterMarkerColorant
    {
        public int MarkerIndex { get; set; }
        public string Value { get; set; }
    }
}
