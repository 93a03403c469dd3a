//
// Screen which walks the user through a guided-diagnostics chart.
//

using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Guided_Diagnostics_Screen.xaml
    /// </summary>
    public partial class Guided_Diagnostics_Screen : Base_Screen
    {
        public Guided_Diagnostics_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("Guided_Diagnostics_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.GD_Charts_List_Screen;
        }

        /// <summary>
        /// Logs the chart chosen in the chart list and the trouble code it is for; this screen shows no chart yet.
        /// </summary>
        public void StartDiagnostics(string chartId, string pCode)
        {
            App.Log.Debug("Guided_Diagnostics_Screen.StartDiagnostics " + chartId + " " + pCode);
        }

        /// <summary>
        /// Called by ScreenManager.ScreenChanged. This screen starts no work yet, so there is nothing to stop.
        /// </summary>
        public void StopScreen()
        {
            App.Log.Debug("Guided_Diagnostics_Screen.StopScreen");
        }
    }
}
