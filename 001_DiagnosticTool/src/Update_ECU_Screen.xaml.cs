//
// Screen shown when the update server recommends new ECU software.
//

using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Update_ECU_Screen.xaml
    /// </summary>
    public partial class Update_ECU_Screen : Base_Screen
    {
        public Update_ECU_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the server's answer for the ECU update it recommends.
        /// </summary>
        public void StartScreen(CheckForECUUpdate.CheckForECUUpdateResponseType response)
        {
            App.Log.Debug("Update_ECU_Screen.StartScreen " + response.url);

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            tbMessage.Text = response.message;
        }
    }
}
