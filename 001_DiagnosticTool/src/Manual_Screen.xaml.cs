//
// Screen which allows the user to view the user manual built in HTML
//

using System;
using System.Windows.Controls;
using Diagnostic_Tool.Screens;
using System.Windows.Threading;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Manual_Screen.xaml
    /// </summary>
    public partial class Manual_Screen : Base_Screen
    {
        public Manual_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialises the user interface based on the vehicle that has been selected 
        /// </summary>
        public override void StartScreen()
        {
            // Runs on each visit, so the blank navigation below clears the previous vehicle's
            // manual before the new one loads.
            App.Log.Debug("Manual_Screen.Start - Screen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;

            // Set the title
            vehicleSelected.Description = App.Instance.Vehicle.Description;

            // Get the url for the manuals for the vehicle, based on the AccessLevel
            string url = App.Instance.DataLayerObj.GetURLFromVehicleId(App.Instance.Vehicle.VehicleId, App.Instance.AccessLevel);

            // First blank the screen
            browser.Navigate("about:Blank");

            // Load the manual page
            try
            {
                // new Uri throws on a null, empty or malformed URL; the catch logs it and leaves
                // the blank page shown, so a vehicle without a manual does not stop the screen.
                browser.Navigate(new Uri(url));
            }
            catch (Exception ex)
            {
                App.Log.DebugException("Manual_Screen - navigate error: " + url, ex);
            }
        }
    }
}
