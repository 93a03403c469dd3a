//
// Hidden screen (Ctrl+Shift+W, only while no vehicle is selected): writes the seeds and keys of a
// service-part ECU from a file.
//

using System.IO;
using System.Windows;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle;
using PRIVIVANVehicle.ECU;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for WriteSK_Screen.xaml. The seeds-and-keys file is an ECU image file
    /// written into the engine ECU's memory in place (flash type CalibrationOnly: no erase, no
    /// boot-load), through a vehicle of its own on the adapter, as no vehicle is selected.
    /// </summary>
    public partial class WriteSK_Screen : Base_Screen
    {
        private string fileSpec;
        private Vehicle serviceVehicle;

        public WriteSK_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("WriteSK_Screen.StartScreen");

            // Opened only while no vehicle is selected, so back returns to the engine selection.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Engine_Selection_Screen;
            tbMessage.Text = Properties.Resources.ServicePartNoSK;
            tbFileName.Text = "";
            pbProgress.Value = 0;
            fileSpec = null;
            btnSelectFile.IsEnabled = true;
            btnWrite.IsEnabled = false;
        }

        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            fileSpec = ExtensionMethods.SelectFile(Properties.Resources.SelectFile) ?? fileSpec;
            tbFileName.Text = Path.GetFileName(fileSpec);
            btnWrite.IsEnabled = fileSpec != null;
        }

        private void btnWrite_Click(object sender, RoutedEventArgs e)
        {
            btnSelectFile.IsEnabled = false;
            btnWrite.IsEnabled = false;
            ReflashProgress.Run(() =>
            {
                // a vehicle id the database does not define: its one ECU is the generic engine ECU at the J1939 engine address
                serviceVehicle = new Vehicle(App.Log, App.Instance.Tool, App.Instance.AccessLevel, App.Instance.DataLayerObj, 0, 1, "");
                return serviceVehicle.ECM;
            }, FlashTypes.CalibrationOnly, fileSpec, tbMessage, pbProgress, ok =>
            {
                StopScreen();
                btnSelectFile.IsEnabled = true;
                btnWrite.IsEnabled = true;
            });
        }

        /// <summary>
        /// Called by ScreenManager.ScreenChanged: ends a write in progress by giving the adapter
        /// back (the next step of the write then fails).
        /// </summary>
        public void StopScreen()
        {
            App.Log.Debug("WriteSK_Screen.StopScreen");
            if (serviceVehicle != null)
            {
                serviceVehicle.Dispose();
                serviceVehicle = null;
            }
        }
    }
}
