namespace _valrevel.SnmpReportDto {
    using System;

    
    /// <summary>
    /// One supply of a printer; a type, unit or colorant code with no member of its enum is null.
    /// </summary>
    public class Supply {
        
        public Nullable<ConsumableType> Type { get; set; }
        
        public Nullable<UnitsType> Units { get; set; }
        
        public long Level { get; set; }
        
        public long MaxCapacity { get; set; }
        
        public string Description { get; set; }
        
        public Nullable<ColorantType> ColorantValue { get; set; }
    }
}
