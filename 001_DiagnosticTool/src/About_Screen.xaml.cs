//
// Screen which shows the program version and the machine id.
//

using System.Reflection;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for About_Screen.xaml
    /// </summary>
    public partial class About_Screen : Base_Screen
    {
        public About_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("About_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Settings_Screen;
            tbApplicationVersion.Text = Properties.Resources.ApplicationVersion + " " + Assembly.GetExecutingAssembly().GetName().Version;
            tbMachineID.Text = Properties.Resources.MachineID + " " + App.GetMotherboardID();
        }
    }
}
