/*
 * Declares enums for supply kinds, device states, colorants and measurement units, with each
 * member tagged with a DescriptionAttribute that holds display text. The enums share no state and
 * need no call order. Each is backed by long, so a long value converts to a member with a plain
 * cast, and its Description can then be read through reflection as a label.
 */
namespace _valrevel.SnmpReportDto {
    using System.ComponentModel;

    /// <summary>
    /// Explicit values run without gaps from 1 to 34, so any long in that range casts to a named
    /// member. A cast of 0 or 35 gives an unnamed value with no Description.
    /// </summary>
    public enum ConsumableType : long {
        [Description("Other")]
        Other = 1,
        [Description("Unknown")]
        Unknown = 2,
        [Description("Toner")]
        Toner = 3,
        [Description("Waste Toner")]
        WasteToner = 4,
        [Description("Ink")]
        Ink = 5,
        [Description("Ink Cartridge")]
        InkCartridge = 6,
        [Description("Ink Ribbon")]
        InkRibbon = 7,
        [Description("Waste Ink")]
        WasteInk = 8,
        [Description("Organic Photo Conductor")]
        OrganicPhotoConductor = 9,
        [Description("Developer")]
        Developer = 10,
        [Description("Fuser Oil")]
        FuserOil = 11,
        [Description("Solid Wax")]
        SolidWax = 12,
        [Description("Ribbon Wax")]
        RibbonWax = 13,
        [Description("Waste Wax")]
        WasteWax = 14,
        [Description("Fuser")]
        Fuser = 15,
        [Description("Corona Wire")]
        CoronaWire = 16,
        [Description("Fuser Oil Wick")]
        FuserOilWick = 17,
        [Description("Cleaner Unit")]
        CleanerUnit = 18,
        [Description("Fuser Cleaning Pad")]
        FuserCleaningPad = 19,
        [Description("Transfer Unit")]
        TransferUnit = 20,
        [Description("Toner Cartridge")]
        TonerCartridge = 21,
        [Description("Fuser Oiler")]
        FuserOiler = 22,
        [Description("Water")]
        Water = 23,
        [Description("Waste Water")]
        WasteWater = 24,
        [Description("Glue Water Additive")]
        GlueWaterAdditive = 25,
        [Description("Waste Paper")]
        WastePaper = 26,
        [Description("Binding Supply")]
        BindingSupply = 27,
        [Description("Banding Supply")]
        BandingSupply = 28,
        [Description("Stitching Wire")]
        StitchingWire = 29,
        [Description("Shrink Wrap")]
        ShrinkWrap = 30,
        [Description("PaperWrap")]
        PaperWrap = 31,
        [Description("Staples")]
        Staples = 32,
        [Description("Inserts")]
        Inserts = 33,
        [Description("Covers")]
        Covers = 34,
    }

    /// <summary>
    /// Only 1 through 5 are named; casting 6 still succeeds but yields a value that Enum.IsDefined
    /// reports as false.
    /// </summary>
    public enum DeviceStatusType : long {
        [Description("other")]
        Other = 1,
        [Description("unknown")]
        Unknown = 2,
        [Description("idle")]
        Idle = 3,
        [Description("printing")]
        Printing = 4,
        [Description("warmup")]
        Warmup = 5,
    }

    /// <summary>
    /// Values are implicit, so numbering starts at 0: Cyan is 0, Magenta 1, Yellow 2 and Black 3,
    /// unlike the other enums, which start at 1 or 3.
    /// </summary>
    public enum ColorantType : long {
        [Description("cyan")]
        Cyan,
        [Description("magenta")]
        Magenta,
        [Description("yellow")]
        Yellow,
        [Description("black")]
        Black,
    }

    /// <summary>
    /// Numbering starts at 3 and skips 10, so casting 10 gives an unnamed value with no Description
    /// to read.
    /// </summary>
    public enum UnitsType : long {
        /// <summary>
        /// The Description keeps the unit's scale, which a raw count needs to carry meaning: a
        /// count of 250 in this unit is 0.025 inch.
        /// </summary>
        [Description("0.0001 in")]
        In00001 = 3,
        [Description("micrometers")]
        Micrometers = 4,
        [Description("characters")]
        Characters = 5,
        [Description("lines")]
        Lines = 6,
        [Description("impressions")]
        Impressions = 7,
        [Description("sheets")]
        Sheets = 8,
        [Description("dot rows")]
        DotRows = 9,
        [Description("hours")]
        Hours = 11,
        [Description("0.001 oz")]
        Oz0001 = 12,
        /// <summary>
        /// A count of 50 in this unit stands for 5.0 grams.
        /// </summary>
        [Description("0.1 g")]
        G01 = 13,
        [Description("0.01 fl oz")]
        FlOz001 = 14,
        [Description("0.1 ml")]
        Ml01 = 15,
        [Description("feet")]
        Feet = 16,
        [Description("meters")]
        Meters = 17,
        [Description("items")]
        Items = 18,
        [Description("percent")]
        Percent = 19,
    }
}
