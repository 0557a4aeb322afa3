/*
 * Shows one polled printer's collected data in a WPF window. The constructor stores the printer
 * and builds read-only text columns for the supplies, input tray, output tray and cover grids from
 * static maps of header text to binding path. When the window loads, it fills the identity and
 * counter text fields and binds each grid to a list from the printer. If no printer was given, it
 * shows a message and closes instead. Two buttons open the readings log or the active meters for
 * the same printer as modal windows owned by this one.
 */
#pragma warning disable 1591

namespace Agent.ControlPanel {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using Data;
    using Data.Helpers;
    using CollectedData = Agent.Data.CollectedData;
    
    using System.Xaml;
    
    
    /// <summary>
    /// PrinterInfo
    /// </summary>
    public partial class PrinterInfo : System.Windows.Window
    {
        /// <summary>
        /// Read by the load handler and by both meter button handlers. When it is null, loading the
        /// window shows a message and closes it before either button can be used.
        /// </summary>
        public CollectedData.PolledPrinter PrinterToShow;


        /// <summary>
        /// Maps each column header to the property path that is bound on every row item of the
        /// supplies grid. The keys are header texts, so they must be unique: a repeated key would
        /// throw when the class is first used. Columns are added in the dictionary's enumeration
        /// order.
        /// </summary>
        private static readonly Dictionary<string, string> HeadersSupplies = new Dictionary<string, string>
                                                     {
                                                             {"Supply Type", "TypeText"},
                                                             {"Description", "Description"},
                                                             {"Max Capacity", "MaxCapacityText"},
                                                             {"Level", "LevelText"},
                                                             {"Units", "UnitsText"},
                                                             {"Colorant", "ColorantValue"}
                                                     };

        /// <summary>
        /// Input and output trays use the same column set, bound to each tray's description,
        /// capacity and status text.
        /// </summary>
        private static readonly Dictionary<string, string> HeadersInputs = new Dictionary<string, string>
                                                     {
                                                             {"Description", "Description"},
                                                             {"Max Capacity", "MaxCapacityText"},
                                                             {"Current Capacity", "CurrentCapacityText"},
                                                             {"Status", "StatusText"},
                                                     };

        private static readonly Dictionary<string, string> HeadersOutputs = new Dictionary<string, string>
                                                     {
                                                             {"Description", "Description"},
                                                             {"Max Capacity", "MaxCapacityText"},
                                                             {"Current Capacity", "CurrentCapacityText"},
                                                             {"Status", "StatusText"},
                                                     };

        /// <summary>
        /// Covers show only a description and a status.
        /// </summary>
        private static readonly Dictionary<string, string> HeadersCovers = new Dictionary<string, string>
                                                     {
                                                             {"Description", "Description"},
                                                             {"Status", "StatusText"},
                                                     };

        /// <summary>
        /// The printer is optional. Passing null gives a window that reports that no data exists
        /// once it loads.
        /// </summary>
        public PrinterInfo(CollectedData.PolledPrinter showPrinter = null)
        {
            this.PrinterToShow = showPrinter;
            // InitializeComponent creates the named grids, so the column-building loops below must
            // run after it.
            this.InitializeComponent();

            // populate Supplies DataGrid
            grdSupplies.IsReadOnly = true;
            // Each header/path pair becomes one text column. The path is resolved against every
            // row only once ItemsSource is set in WindowLoaded. For example, the "Level" header
            // shows each supply's LevelText.
            foreach (var header in HeadersSupplies)
            {
                var textColumn = new DataGridTextColumn
                {
                    Header = header.Key,
                    Binding = new Binding(header.Value)
                };
                grdSupplies.Columns.Add(textColumn);
            }

            // populate Inputs DataGrid
            grdInputs.IsReadOnly = true;
            foreach (var header in HeadersInputs)
            {
                var textColumn = new DataGridTextColumn
                {
                    Header = header.Key,
                    Binding = new Binding(header.Value)
                };
                grdInputs.Columns.Add(textColumn);
            }

            // populate Outputs DataGrid
            grdOutputs.IsReadOnly = true;
            foreach (var header in HeadersOutputs)
            {
                var textColumn = new DataGridTextColumn
                {
                    Header = header.Key,
                    Binding = new Binding(header.Value)
                };
                grdOutputs.Columns.Add(textColumn);
            }

            // populate Covers DataGrid
            grdCovers.IsReadOnly = true;
            foreach (var header in HeadersCovers)
            {
                var textColumn = new DataGridTextColumn
                {
                    Header = header.Key,
                    Binding = new Binding(header.Value)
                };
                grdCovers.Columns.Add(textColumn);
            }
        }

        /// <summary>
        /// Turns a nullable toner reading into display text. Null gives "N/A", and -3, -2 and -1
        /// give "Low", "Unknown" and "Other". Any other value is printed as a number, including 0
        /// and other negatives: 75 gives "75" and -4 gives "-4". It is used for levels, capacities
        /// and remaining pages alike.
        /// </summary>
        private string FormatTonerLevel(long? val)
        {
            if (val == null)
                return "N/A";
            if (val == -3)
                return "Low";
            if (val == -2)
                return "Unknown";
            if (val == -1)
                return "Other";

            return val.ToString();
        }

        /// <summary>
        /// Fills the window when it loads rather than in the constructor, so the missing-printer
        /// case can show its message and close the window.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            var printer = this.PrinterToShow;

            if (printer == null)
            {
                // The message box is modal, so the window closes only after the user dismisses it.
                // The return skips all field filling, which would otherwise read the null printer.
                var box = new ErrorMessageBox(
                    "No data collected for this printer yet.",
                    "Info",
                    new Uri("http://support.example/entries/355724-agent-trouble-shooter-when-having-problems-with-agents"));

                box.ShowDialog();

                this.Close();
                return;
            }

            printerName.Text = printer.Name;
            // Reads the address, MAC and key from the printer's Discovery data, so Discovery must
            // be set for any printer shown here.
            ipAddress.Text = printer.Discovery.IpAddress.ToString();
            mac.Text = printer.Discovery.MacAddress.AsText();
            printerKey.Text = printer.Discovery.PrinterKey;
            manuf.Text = printer.Manufacturer;
            model.Text = printer.Model;
            sn.Text = printer.SerialNumber;
            technology.Text = printer.TechnologyText;
            // Every nullable value below sets its text only when it has a value. A null leaves
            // that control with its existing text.
            if (printer.IsColor != null)
                isColor.Text = printer.IsColor.Value ? "Yes" : "No";


            if (printer.PrintTotal != null)
                printTotal.Text = printer.PrintTotal.Value.ToString();
            if (printer.PrintBw != null)
                printBw.Text = printer.PrintBw.Value.ToString();

            if (printer.PrintColor != null)
                printColor.Text = printer.PrintColor.Value.ToString();
            if (printer.PrintColorLevel1 != null)
                printColor1.Text = printer.PrintColorLevel1.Value.ToString();
            if (printer.PrintColorLevel2 != null)
                printColor2.Text = printer.PrintColorLevel2.Value.ToString();
            if (printer.PrintColorLevel3 != null)
                printColor3.Text = printer.PrintColorLevel3.Value.ToString();


            if (printer.CopyTotal != null)
                copyTotal.Text = printer.CopyTotal.Value.ToString();
            if (printer.CopyBw != null)
                copyBw.Text = printer.CopyBw.Value.ToString();
            if (printer.CopyColor != null)
                copyColor.Text = printer.CopyColor.Value.ToString();

            if (printer.ScanTotal != null)
                scanTotal.Text = printer.ScanTotal.Value.ToString();
            if (printer.ScanBw != null)
                scanBw.Text = printer.ScanBw.Value.ToString();
            if (printer.ScanColor != null)
                scanColor.Text = printer.ScanColor.Value.ToString();

            if (printer.FaxTotal != null)
                faxTotal.Text = printer.FaxTotal.Value.ToString();
            if (printer.FaxBw != null)
                faxBw.Text = printer.FaxBw.Value.ToString();
            if (printer.FaxColor != null)
                faxColor.Text = printer.FaxColor.Value.ToString();

            if (printer.LifeCountA4 != null)
                lifeCountA4.Text = printer.LifeCountA4.Value.ToString();
            if (printer.LifeCountA3 != null)
                lifeCountA3.Text = printer.LifeCountA3.Value.ToString();

            if (printer.A3PrintTotal != null)
                a3PrintTotal.Text = printer.A3PrintTotal.Value.ToString();
            if (printer.A3PrintBw != null)
                a3PrintBw.Text = printer.A3PrintBw.Value.ToString();
            if (printer.A3PrintColor != null)
                a3PrintColor.Text = printer.A3PrintColor.Value.ToString();

            if (printer.A3CopyTotal != null)
                a3CopyTotal.Text = printer.A3CopyTotal.Value.ToString();
            if (printer.A3CopyBw != null)
                a3CopyBw.Text = printer.A3CopyBw.Value.ToString();
            if (printer.A3CopyColor != null)
                a3CopyColor.Text = printer.A3CopyColor.Value.ToString();

            if (printer.A5Total != null)
                a5Total.Text = printer.A5Total.Value.ToString();
            if (printer.A5Bw != null)
                a5Bw.Text = printer.A5Bw.Value.ToString();
            if (printer.A5Color != null)
                a5Color.Text = printer.A5Color.Value.ToString();

            if (printer.DuplexTotal != null)
                duplexTotal.Text = printer.DuplexTotal.Value.ToString();
            if (printer.DuplexBw != null)
                duplexBw.Text = printer.DuplexBw.Value.ToString();
            if (printer.DuplexColor != null)
                duplexColor.Text = printer.DuplexColor.Value.ToString();

            // Builds one row for each of the four fixed colorants. Every reading passes through
            // FormatTonerLevel, so the toner grid shows strings, not numbers.
            var toners = new List<TonerInfo>
            {
                new TonerInfo
                {
                    TonerName = "Black",    
                    Level = FormatTonerLevel(printer.TonerLevelBlack),              
                    MaxCapacity = FormatTonerLevel(printer.TonerMaxCapacityBlack),
                    RemainingPages = FormatTonerLevel(printer.TonerRemainingPagesBlack),
                },
                new TonerInfo
                {
                    TonerName = "Cyan",
                    Level = FormatTonerLevel(printer.TonerLevelCyan),
                    MaxCapacity = FormatTonerLevel(printer.TonerMaxCapacityCyan),
                    RemainingPages = FormatTonerLevel(printer.TonerRemainingPagesCyan)
                },
                new TonerInfo
                {
                    TonerName = "Magenta",
                    Level = FormatTonerLevel(printer.TonerLevelMagenta),
                    MaxCapacity = FormatTonerLevel(printer.TonerMaxCapacityMagenta),
                    RemainingPages = FormatTonerLevel(printer.TonerRemainingPagesMagenta)
                },
                new TonerInfo
                {
                    TonerName = "Yellow",
                    Level = FormatTonerLevel(printer.TonerLevelYellow),
                    MaxCapacity = FormatTonerLevel(printer.TonerMaxCapacityYellow),
                    RemainingPages = FormatTonerLevel(printer.TonerRemainingPagesYellow)
                }
            };

            // WPF throws an InvalidOperationException when ItemsSource is set while Items still
            // holds entries, so each grid is cleared before it is bound.
            grdToners.Items.Clear();
            grdToners.ItemsSource = toners;

            grdSupplies.Items.Clear();
            // Supplies, trays and covers are bound directly to the printer's lists. Their rows are
            // rendered through the columns built in the constructor.
            grdSupplies.ItemsSource = printer.Supplies;
            grdInputs.Items.Clear();
            grdInputs.ItemsSource = printer.InputTrays;
            grdOutputs.Items.Clear();
            grdOutputs.ItemsSource = printer.OutputTrays;
            grdCovers.Items.Clear();
            grdCovers.ItemsSource = printer.Covers;
        }

        private void CloseWindowClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ReadingsLogClick(object sender, RoutedEventArgs e)
        {
            // A null printer Id is passed as 0, together with the last scan time. Owner = this
            // keeps the log window above this one, and ShowDialog blocks until it is closed.
            var readerWindow = new ReaderLogWindow(PrinterToShow.Id ?? 0, PrinterToShow.Discovery.LastScanTime)
            {
                Owner = this,
            };

            readerWindow.ShowDialog();
        }

        private void ActiveMetersClick(object sender, RoutedEventArgs e)
        {
            // Opens the active meters view for the printer's key and SysObjectId, both taken from
            // its Discovery data, as a modal window owned by this one.
            var readerWindow = new ActiveReadersWindow(PrinterToShow.Discovery.PrinterKey, PrinterToShow.Discovery.SysObjectId)
            {
                Owner = this,
            };

            readerWindow.ShowDialog();
        }
    }

    /// <summary>
    /// Row type for the toner grid. Every value is already formatted text, so the grid displays it
    /// as it stands. The properties are public because WPF bindings read public properties.
    /// </summary>
    internal class TonerInfo
    {

        public string TonerName{ get; set; }
        public string Level{ get; set; }
        public string MaxCapacity{ get; set; }
        public string RemainingPages { get; set; }

    }
  
}
