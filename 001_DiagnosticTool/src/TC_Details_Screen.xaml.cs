using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PRIVIVANData.BaseObjects.Vehicle;
using PRIVIVANVehicle;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for TC_Details_Screen.xaml
    /// </summary>
    public partial class TC_Details_Screen : Screens.Base_Screen
    {
        private string mPcode;

        /// <summary>
        /// Constructor
        /// </summary>
        public TC_Details_Screen ()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setup the page with the pcode information
        /// </summary>
        /// <param name="pcode"></param>
        /// <param name="description"></param>
        public void Setup (string pcode, int tcid, string description, Boolean manualSection = false)
        {
            App.Log.Debug ("TC_Details_Screen.Setup");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Trouble_Codes_Screen;
            VehicleSelected.Description = App.Instance.Vehicle.Description;
            mPcode = pcode;
            ScreenTitle.Description = pcode + " : " + description;

            // Get the Trouble Code description details.  Used mostly to determine possible causes for the TC
            string result = App.Instance.DataLayerObj.GetTroubleCodeDetailDescription(tcid, App.Instance.Vehicle.VehicleId);
            // When there is no detail text, TC_DetailID is left empty rather than showing the text
            // from a previous trouble code.
            TC_DetailID.Text = "";
            if (result != null)
            {
                // Replace any xml code with ' to allow to show
                result = result.Replace("&apos;", "'");
                TC_DetailID.Text = result;
            }

            string url;
            // The manual section prefers the GetURLBDTC image and falls back to the standard DTC
            // image when that returns an empty string. A null return would throw at Equals,
            // outside the try below.
            if(manualSection == true)
            {
                url = App.Instance.DataLayerObj.GetURLBDTC(pcode, App.Instance.Vehicle.VehicleId);
                if(url.Equals(""))
                {
                    url = App.Instance.DataLayerObj.GetURLDTC(pcode, App.Instance.Vehicle.VehicleId);
                }
            }
            else
            {
                url = App.Instance.DataLayerObj.GetURLDTC(pcode, App.Instance.Vehicle.VehicleId);
            }
            
            // A null, relative or malformed URL throws inside this try and is logged. DecisionTree
            // is then cleared so the image from the previous trouble code is not kept.
            try
            {
                BitmapImage bmimage = new BitmapImage();
                bmimage.BeginInit();
                bmimage.UriSource = new Uri(url, UriKind.Absolute);
                bmimage.EndInit();
                DecisionTree.Source = bmimage;
            }
            catch (Exception e)
            {
                App.Log.DebugException("Error opening bmp file: " + url, e);
                DecisionTree.Source = null;
            }
            
        }

        /// <summary>
        /// Handle the Guided Diagnostic press
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGuidedDiagnostics_Click (object sender, RoutedEventArgs e)
        {
        }
    }
}
