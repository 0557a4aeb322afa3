using System;

namespace Agent.ControlPanel
{
    /// <summary>
    /// What ErrorMessageBox shows: the message, its title and the help page it links to.
    /// </summary>
    public class ErrorMessageViewModel
    {
        public string Message { get; set; }
        public string Title { get; set; }
        public Uri HelpUri { get; set; }
    }
}
