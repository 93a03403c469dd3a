using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Fuel_Pump_Test_Screen.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class Fuel_Pump_Test_Screen : Base_Screen
    {
        public Fuel_Pump_Test_Screen()
        {
            InitializeComponent();
        }
    }
}
