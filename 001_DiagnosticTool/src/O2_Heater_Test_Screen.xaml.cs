using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for O2_Heater_Test_Screen.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class O2_Heater_Test_Screen : Base_Screen
    {
        public O2_Heater_Test_Screen()
        {
            InitializeComponent();
        }
    }
}
