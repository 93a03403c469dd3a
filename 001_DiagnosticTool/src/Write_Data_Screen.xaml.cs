//
// Screen which lets the user write values into the ECU.
//

using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Write_Data_Screen.xaml
    /// </summary>
    public partial class Write_Data_Screen : Base_Screen
    {
        public Write_Data_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs again after a value was written.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Write_Data_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
        }
    }
}
