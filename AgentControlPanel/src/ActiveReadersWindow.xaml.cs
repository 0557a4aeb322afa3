/*
 * Shows, in a read-only window, the meters the agent service reports for one printer, identified
 * by a printer key and a system object identifier. The constructor does all the work: it opens a
 * service client, asks for the meter list, binds it to the grid and closes the client. Any failure
 * is reported in an ErrorMessageBox and leaves the grid empty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ServiceModel;
using Agent.Data.Remote;
using Agent.ControlPanel.Remote;

namespace Agent.ControlPanel
{
    /// <summary>
    /// Interaction logic for ActiveReadersWindow.xaml
    /// </summary>
    public partial class ActiveReadersWindow : Window
    {
        public ActiveReadersWindow(string printerKey, string sysObjectId)
        {
            InitializeComponent();
            systemOid.Content = sysObjectId;

            AgentControlClient client = new AgentControlClient();
            try
            {
                client.Open();

                if (client.State != CommunicationState.Opened)
                {
                    ErrorMessageBox box = new ErrorMessageBox("Error connecting to agent.", "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                    box.ShowDialog();
                }

                List<MeterInfo> readers = client.GetGetMetersFor(printerKey, sysObjectId);
                readerGrid.ItemsSource = readers;
                // The bound list is a plain List, which raises no change events, so Refresh makes
                // the grid rebuild its rows from it.
                readerGrid.Items.Refresh();
                client.Close();
            }
            catch (EndpointNotFoundException)
            {
                // Abort rather than Close, because a channel that has failed may be faulted, and
                // Close on a faulted WCF channel throws.
                client.Abort();
                ErrorMessageBox box = new ErrorMessageBox("Agent service is not running. Check service status.", "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                box.ShowDialog();
            }
            catch (Exception ex)
            {
                client.Abort();
                ErrorMessageBox box = new ErrorMessageBox("Agent error." + ex.Message, "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                box.ShowDialog();
            }

            
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
