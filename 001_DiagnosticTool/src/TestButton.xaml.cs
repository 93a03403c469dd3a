using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// One output-test button of the run-test screen.
    /// </summary>
    public partial class TestButton : UserControl
    {
        public TestButton()
        {
            InitializeComponent();
        }
    }
}
