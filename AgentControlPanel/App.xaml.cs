using System.Windows;

namespace Agent.ControlPanel
{
    /// <summary>
    /// The control panel; it opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
