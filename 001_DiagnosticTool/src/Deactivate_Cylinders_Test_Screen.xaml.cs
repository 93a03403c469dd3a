using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Deactivate_Cylinders_Test_Screen.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class Deactivate_Cylinders_Test_Screen : Base_Screen
    {
        public Deactivate_Cylinders_Test_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by ScreenManager.ScreenChanged. This screen starts no work, so there is nothing to stop.
        /// </summary>
        public void StopScreen()
        {
            App.Log.Debug("Deactivate_Cylinders_Test_Screen.StopScreen");
        }
    }
}
