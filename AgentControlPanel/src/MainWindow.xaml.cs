/*
 * Shows the printers the agent has discovered in a grid, each with its latest poll, and passes the
 * window's buttons on to the agent service. Every call goes through WithAgent, which opens a new
 * client, runs one action and closes the client. If anything fails, it aborts the client, shows an
 * error box and returns false. LoadPrinters refills _discoveries and the grid rows from the same
 * answer, so the two stay in step. PrinterInfoClick depends on that to find the selected row's
 * printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using Agent.ControlPanel.Observable;
using Agent.ControlPanel.Remote;
using Agent.Data.CollectedData;
using Agent.Data.Helpers;

namespace Agent.ControlPanel
{
    /// <summary>
    /// The discovered printers with their latest reading, and what can be asked of the agent.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The help page that every error box in this window links to.
        /// </summary>
        private static readonly Uri HelpUri = new Uri("http://support.example/entries/agent-troubleshooting");

        /// <summary>
        /// The grid's ItemsSource is set once in the constructor, so rows are replaced inside this
        /// collection rather than by assigning a new one.
        /// </summary>
        private readonly ExtendedObservableCollection<PrinterDiscoveryView> _printers = new ExtendedObservableCollection<PrinterDiscoveryView>();
        /// <summary>
        /// The agent's own objects behind the grid rows; PrinterInfoClick looks up the selected row
        /// here because only these carry the MAC bytes the agent needs.
        /// </summary>
        private List<DiscoveredPrinterWithPoll> _discoveries = new List<DiscoveredPrinterWithPoll>();

        public MainWindow()
        {
            InitializeComponent();
            printerGrid.ItemsSource = _printers;
        }

        /// <summary>
        /// Makes one call to the agent; a failure is shown as the other windows show it.
        /// </summary>
        private bool WithAgent(Action<AgentControlClient> call)
        {
            // A new client for each call, so a channel that failed and was aborted is never used
            // again.
            var client = new AgentControlClient();
            try
            {
                client.Open();
                // Close runs only after the call returns; an exception from Open, the call or
                // Close lands in the catch blocks below.
                call(client);
                client.Close();
                return true;
            }
            catch (EndpointNotFoundException)
            {
                // Abort rather than Close, because the channel may be faulted and Close could
                // throw again.
                client.Abort();
                new ErrorMessageBox("Agent service is not running. Check service status.", "Error", HelpUri).ShowDialog();
            }
            catch (Exception ex)
            {
                client.Abort();
                // The exception's message is appended straight after "Agent error." with no space.
                new ErrorMessageBox("Agent error." + ex.Message, "Error", HelpUri).ShowDialog();
            }
            // Reached only after an exception was caught and shown.
            return false;
        }

        private void LoadPrinters()
        {
            // When the call fails, _discoveries and the grid keep their previous contents.
            WithAgent(client =>
            {
                _discoveries = client.GetDiscoveredDevicesWithPollData();
                _printers.RemoveAll();
                _printers.AddRange(_discoveries.Select(d => new PrinterDiscoveryView(d.Printer, d.LastPoll)));
            });
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
        }

        private void ConfigurationClick(object sender, RoutedEventArgs e)
        {
            new ConfigWindow { Owner = this }.ShowDialog();
            // Reloads after the dialog closes, whether or not anything was changed in it.
            LoadPrinters();
        }

        private void DiscoverClick(object sender, RoutedEventArgs e)
        {
            // Only asks the agent to start a run; the grid shows the results after the next
            // LoadPrinters.
            WithAgent(client => client.TriggerDiscovery());
        }

        private void PollClick(object sender, RoutedEventArgs e)
        {
            WithAgent(client => client.TriggerPolling());
        }

        private void ReportClick(object sender, RoutedEventArgs e)
        {
            WithAgent(client => client.TriggerReportSending());
        }

        private void PrinterInfoClick(object sender, RoutedEventArgs e)
        {
            var view = printerGrid.SelectedItem as PrinterDiscoveryView;
            if (view == null)
                return;

            // The row holds only display values, so the printer is found by matching its IP and
            // its MAC text, e.g. "00:1A:2B:3C:4D:5E".
            var printer = _discoveries.Select(d => d.Printer).First(p => p.IpAddress.Equals(view.Ip) && p.MacAddress.AsText() == view.Mac);
            PolledPrinter polled = null;
            // polled is assigned inside the lambda, and the dialog opens only when WithAgent
            // reports success.
            if (WithAgent(client => polled = client.GetPolledDevice(printer.IpAddress, printer.MacAddressData)))
                new PrinterInfo(polled) { Owner = this }.ShowDialog();
        }
    }
}
