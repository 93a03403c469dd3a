//
// Hidden screen (Ctrl+Shift+W, only while no vehicle is selected).
//

using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for WriteSK_Screen.xaml
    /// </summary>
    public partial class WriteSK_Screen : Base_Screen
    {
        public WriteSK_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("WriteSK_Screen.StartScreen");

            // Opened only while no vehicle is selected, so back returns to the engine selection.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Engine_Selection_Screen;
        }

        /// <summary>
        /// Called by ScreenManager.ScreenChanged. This screen starts no write yet, so there is nothing to stop.
        /// </summary>
        public void StopScreen()
        {
            App.Log.Debug("WriteSK_Screen.StopScreen");
        }
    }
}
