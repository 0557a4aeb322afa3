/*
 * Edits the agent's connection settings: the configuration server address, a location GUID, and an
 * optional manual proxy with optional basic authentication. The constructor reads the current
 * ConfigConnection from the agent service and fills the form. UpdateConfigClick builds a new
 * ConfigConnection from the form and sends it back, closing with DialogResult true only when that
 * call returns. UpdateProxyEnabled keeps the proxy fields' enabled state in step with the radio
 * buttons and the auth check box, and runs after loading and on every change. The input handlers
 * limit the port box to digits and split a pasted proxy address into host and port entries.
 */
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using Agent.ControlPanel.Remote;
using Agent.Data;
using System.Windows.Input;
using Agent.Data.Remote;
using System.Diagnostics;
using System.Windows.Navigation;

namespace Agent.ControlPanel
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        public ConfigWindow()
        {
            InitializeComponent();


            AgentControlClient client = new AgentControlClient();

            try
            {

                client.Open();
                if (client.State != CommunicationState.Opened)
                {
                    ErrorMessageBox box = new ErrorMessageBox("Agent error connecting to agent.", "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                    box.ShowDialog();
                }
                
                // The warning text is visible only while the agent reports itself unconfigured.
                invalidConfigText.Visibility = client.IsConfigured() ? Visibility.Hidden : Visibility.Visible;

                var connection = client.GetConfigConnection();
                // An absent GUID or server address shows as an empty box rather than failing.
                txtGuid.Text = connection.LocationGuid.HasValue ? connection.LocationGuid.ToString() : "";
                Uri uri =connection.ServerUri;
                txtConfigUrl.Text = uri == null ? "" : uri.ToString();
                
                txtGuid.IsEnabled = true;
                txtConfigUrl.IsEnabled = true;

                // A proxy type other than None or Manual leaves both radio buttons unchecked, so
                // UpdateProxyEnabled then disables every proxy field.
                switch (connection.ProxyType)
                {
                    case ProxyType.None:
                        proxyNone.IsChecked = true;
                        break;
                    case ProxyType.Manual:
                        proxyManual.IsChecked = true;
                        Uri proxyUri = connection.ProxyUri;
                        if (proxyUri != null && proxyUri.IsAbsoluteUri)
                        {
                            proxyUrl.Text = proxyUri == null ? "" : proxyUri.Scheme + "://" +proxyUri.Host;
                        }
                        else
                        {
                            proxyUrl.Text = proxyUri == null ? "" : proxyUri.Host;
                        }

                        proxyPort.Text = proxyUri == null ? "" : proxyUri.Port.ToString();
                        // Only Basic fills the user fields and ticks the auth box; with None
                        // nothing is filled and the check box is left untouched.
                        switch (connection.ProxyAuth)
                        {
                            case ProxyAuthentication.None:
                                break;
                            case ProxyAuthentication.Basic:
                                useProxyAuth.IsChecked = true;
                                userName.Text = connection.Username;
                                password.Password = connection.Password;
                                break;
                        }
                        break;
                }
                UpdateProxyEnabled();
                client.Close();
            }
            catch (EndpointNotFoundException)
            {
                client.Abort();
                ErrorMessageBox box = new ErrorMessageBox("Agent service is not running. Check service status.", "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                box.ShowDialog();
            }
            catch (Exception ex)
            {
                client.Abort();
                ErrorMessageBox box = new ErrorMessageBox("Agent error connecting to agent." + ex.Message, "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                box.ShowDialog();
            }
        }

        /// <summary>
        /// Everything is disabled first and then re-enabled by state, so switching back to None or
        /// clearing the auth box greys out fields that an earlier choice had enabled. The user name
        /// and password are enabled only when Manual and the auth box are both checked.
        /// </summary>
        private void UpdateProxyEnabled()
        {
            proxyUrl.IsEnabled = false;
            proxyPort.IsEnabled = false;

            useProxyAuth.IsEnabled = false;
            userName.IsEnabled = false;
            password.IsEnabled = false;

            if (proxyNone.IsChecked == true)
                return;
            if (proxyManual.IsChecked == true)
            {
                proxyUrl.IsEnabled = true;
                proxyPort.IsEnabled = true;

                useProxyAuth.IsEnabled = true;
                if (useProxyAuth.IsChecked == true)
                {
                    userName.IsEnabled = true;
                    password.IsEnabled = true;
                }
            }
        }

        private void CancelConfigClick(object sender, RoutedEventArgs e)
        {
            // False tells the caller of ShowDialog that nothing was saved.
            DialogResult = false;
            Close();
        }

        private void UpdateConfigClick(object sender, RoutedEventArgs e)
        {
            AgentControlClient client = new AgentControlClient();

            try
            {
                client.Open();
                if (client.State != CommunicationState.Opened)
                {
                    ErrorMessageBox box = new ErrorMessageBox("Error connecting to agent.", "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                    box.ShowDialog();
                }

                // An unparseable server address or GUID throws here (UriFormatException or
                // FormatException). It lands in the general catch below and leaves the window open
                // with an error box.
                Uri serverUri = new Uri(txtConfigUrl.Text);
                Guid guid = new Guid(txtGuid.Text);

                var connection = new ConfigConnection {ServerUri = serverUri, LocationGuid = guid};

                if (proxyNone.IsChecked == true)
                {
                    connection.ProxyType = ProxyType.None;
                }
                else if (proxyManual.IsChecked == true)
                {
                    // The proxy address is rebuilt from parts, so an address typed with or without
                    // a scheme, and with or without its own port, ends up as one absolute URI.
                    UriBuilder proxyUri = new UriBuilder();

                    Uri proxyAnyUri;
                    if (!Uri.TryCreate(proxyUrl.Text.Trim(), UriKind.RelativeOrAbsolute, out proxyAnyUri))
                    {
                        throw new Exception("Entered Invalid proxy URL");
                    }

                    if (proxyAnyUri.IsAbsoluteUri)
                    {
                        proxyUri.Scheme = proxyAnyUri.Scheme;
                        proxyUri.Host = proxyAnyUri.Host;

                        if (!proxyAnyUri.IsDefaultPort)
                        {
                            proxyUri.Port = proxyAnyUri.Port;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(proxyPort.Text))
                            {
                                // Int32.Parse throws on an overflowing number, and the UriBuilder
                                // Port setter rejects values above 65535; both end in the general
                                // catch.
                                proxyUri.Port = Int32.Parse(proxyPort.Text);
                            }
                            else
                            {
                                proxyUri.Port = proxyAnyUri.Port;
                            }

                        }
                    }
                    else
                    {
                        proxyUri = new UriBuilder(proxyAnyUri.OriginalString);
                        if (proxyUri.Uri.IsDefaultPort)
                        {
                            if (!string.IsNullOrEmpty(proxyPort.Text))
                            {
                                proxyUri.Port = Int32.Parse(proxyPort.Text);
                            }
                        }
                    }


                    connection.ProxyType = ProxyType.Manual;
                    connection.ProxyUri = proxyUri.Uri;
                    // Without the auth box checked, ProxyAuth, Username and Password keep whatever
                    // the new ConfigConnection starts with.
                    if (useProxyAuth.IsChecked == true)
                    {
                        connection.ProxyAuth = ProxyAuthentication.Basic;
                        connection.Username = userName.Text;
                        connection.Password = password.Password;
                    }
                }
                client.SetConfigConnection(connection);

                client.Close();

                // This is reached only after SetConfigConnection returns, so a true result means
                // the call completed without an exception.
                DialogResult = true;
                Close();
            }
            catch (EndpointNotFoundException)
            {
                client.Abort();
                ErrorMessageBox box = new ErrorMessageBox("Agent service is not running. Check service status.","Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                box.ShowDialog();
            }
            catch (Exception ex)
            {
                client.Abort();
                ErrorMessageBox box = new ErrorMessageBox("Agent error." + ex.Message, "Error", new Uri("http://support.example/entries/agent-troubleshooting"));
                box.ShowDialog();
            }
        }

        private void ProxyTypeChanged(object sender, RoutedEventArgs e)
        {
            UpdateProxyEnabled();
        }

        private void UseProxyAuthChanged(object sender, RoutedEventArgs e)
        {
            UpdateProxyEnabled();
        }

        #region Port number textbox logic

        private bool IsTextAllowed(string text)
        {
            // Only digits or control characters pass. Char.IsDigit accepts any Unicode decimal
            // digit, and an empty string passes because TrueForAll holds on an empty array.
            return Array.TrueForAll(text.ToCharArray(), c => Char.IsDigit(c) || Char.IsControl(c));
        }

        void PreviewTextInputHandler(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the typed text, so a letter never reaches the port
            // box.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void PastingHandler(object sender, DataObjectPastingEventArgs e)
        {
            // Pasted data with no string form is cancelled outright, as is a string holding any
            // non-digit.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }

        /// <summary>
        /// Pasting logic for the proxy address box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PastingProxyStringHandler(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof (String)))
            {
                String text = (String) e.DataObject.GetData(typeof (String));
                if (!IsValidProxyConnStr(text))
                {
                    e.CancelCommand();
                    return;
                }
                else
                {
                    // stick in host and port
                    UriBuilder proxyUri = new UriBuilder(text);
                    proxyPort.Text = proxyUri.Port.ToString();
                    proxyUrl.Text = proxyUri.Host;
                }
                e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }

        private bool IsValidProxyConnStr(string text)
        {
            bool retval = false;
            Uri temp;

            // UriBuilder takes a relative text as a host after "http://", so that must parse too.
            if (Uri.TryCreate(text, UriKind.RelativeOrAbsolute, out temp) &&
                (temp.IsAbsoluteUri || Uri.TryCreate("http://" + text, UriKind.Absolute, out temp)))
            {
                retval = true;
            }

            return retval;

        }

        #endregion Port number textbox logic

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link's absolute URI is handed to Process.Start, and Handled stops the event from
            // travelling further up the element tree.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
