/*
 * A modal error window whose text comes from an ErrorMessageViewModel set as its DataContext. Each
 * constructor fills the model's message and title, plus a help link in the three-argument form,
 * before assigning it. Clicking the link opens it through Process.Start.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Agent.ControlPanel.Remote;
using System.Windows.Navigation;

namespace Agent.ControlPanel
{
    /// <summary>
    /// Interaction logic for ErrorMessage.xaml
    /// </summary>
    public partial class ErrorMessageBox : Window
    {
        private readonly ErrorMessageViewModel _viewModel;
        /// <summary>
        /// Leaves message and title unset, so the bound text shows whatever the view model starts
        /// with.
        /// </summary>
        public ErrorMessageBox()
        {
            InitializeComponent();
            _viewModel = new ErrorMessageViewModel();
            DataContext = _viewModel;
        }
        public ErrorMessageBox(string message, string title)
        {
            InitializeComponent();
            _viewModel = new ErrorMessageViewModel();
            _viewModel.Message = message;
            _viewModel.Title = title;
            DataContext = _viewModel;
        }

        public ErrorMessageBox(string message, string title, Uri helpUri)
        {
            InitializeComponent();
            _viewModel = new ErrorMessageViewModel();
            _viewModel.Message = message;
            _viewModel.Title = title;
            _viewModel.HelpUri = helpUri;
            DataContext = _viewModel;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Handled keeps the click from travelling further once the link has been started.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
