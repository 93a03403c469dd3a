using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Chart_Screen.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class Chart_Screen : Base_Screen
    {
        public Chart_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by ScreenManager.ScreenChanged. This screen starts no work, so there is nothing to stop.
        /// </summary>
        public void StopScreen()
        {
            App.Log.Debug("Chart_Screen.StopScreen");
        }
    }
}
