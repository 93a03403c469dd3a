using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Ignition_Test_Screen.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class Ignition_Test_Screen : Base_Screen
    {
        public Ignition_Test_Screen()
        {
            InitializeComponent();
        }
    }
}
