using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Base_Timing_Mode_Screen.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class Base_Timing_Mode_Screen : Base_Screen
    {
        public Base_Timing_Mode_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by ScreenManager.ScreenChanged. This screen starts no work, so there is nothing to stop.
        /// </summary>
        public void StopScreen()
        {
            App.Log.Debug("Base_Timing_Mode_Screen.StopScreen");
        }
    }
}
