using Agent.ControlPanel.Observable;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The control panel's own logic that runs without WPF: the list the main window shows.
    /// </summary>
    public class ControlPanelTests
    {
        [Fact]
        public void PrinterListRemovesAWholeRange()
        {
            var list = new ExtendedObservableCollection<int>();
            list.AddRange(new[] { 0, 1, 2, 3, 4 });

            list.RemoveSeveral(1, 3);

            Assert.Equal(new[] { 0, 4 }, list);
        }
    }
}
