using System;
using System.Windows;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Replace_ECU_Screen.xaml. The engine identity typed here for a
    /// replacement ECU is sent by CheckForECUUpdate when it runs the "CREATE" procedure; an update
    /// the answer recommends is flashed on the Update_ECU_Screen.
    /// </summary>
    public partial class Replace_ECU_Screen : Base_Screen
    {
        public Replace_ECU_Screen()
        {
            InitializeComponent();
        }

        // Taken from the text boxes on Continue: CheckForECUUpdate reads them on a pool thread.
        public string EngineModelNumber { get; private set; } = "";
        public string EngineSpecNumber { get; private set; } = "";
        public string EngineSerialNumber { get; private set; } = "";
        public string VehicleIdentificationNumber { get; private set; } = "";

        public override void StartScreen()
        {
            App.Log.Debug("Replace_ECU_Screen.StartScreen");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            ctlVehicleSelected.Description = App.Instance.Vehicle.Description;
            tbMessage.Text = Properties.Resources.ReplaceECUInitialMessage;
            // The labels are the database's texts for these names, or the names themselves.
            lblEngineModelNumber.Content = App.Instance.DataLayerObj.GetDescriptionByTagName("EngineModelNumber", "EngineModelNumber");
            lblEngineSpecNumber.Content = App.Instance.DataLayerObj.GetDescriptionByTagName("EngineSpecNumber", "EngineSpecNumber");
            lblEngineSerialNumber.Content = App.Instance.DataLayerObj.GetDescriptionByTagName("EngineSerialNumber", "EngineSerialNumber");
            lblVehicleIdentificationNumber.Content = App.Instance.DataLayerObj.GetDescriptionByTagName("VehicleIdentificationNumber", "VehicleIdentificationNumber");
            btnContinue.IsEnabled = true;
        }

        /// <summary>
        /// Model, spec and serial number must be given (the VIN may be empty); then the
        /// replacement is sent to the update server.
        /// </summary>
        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            EngineModelNumber = txtEngineModelNumber.Text.Trim();
            EngineSpecNumber = txtEngineSpecNumber.Text.Trim();
            EngineSerialNumber = txtEngineSerialNumber.Text.Trim();
            VehicleIdentificationNumber = txtVehicleIdentificationNumber.Text.Trim();
            string invalid = EngineModelNumber.Length == 0 ? Properties.Resources.InvalidEngineModelNumber
                : EngineSpecNumber.Length == 0 ? Properties.Resources.InvalidEngineSpecNumber
                : EngineSerialNumber.Length == 0 ? Properties.Resources.InvalidEngineSerialNumber : null;
            if (invalid != null)
            {
                new DialogWindow(invalid).ShowDialog();
                return;
            }
            btnContinue.IsEnabled = false;
            App.Instance.ScreenManager.BackAllowed = false;
            tbMessage.Text = Properties.Resources.CheckingForECUUpdate;
            new CheckForECUUpdate(CheckForECUUpdateResult, CheckForECUUpdateError, "CREATE").DoCheckForECUUpdate();
        }

        /// <summary>
        /// "FAILED": the identifiers do not match the engine; a recommended update is flashed;
        /// otherwise the server's message is shown and the menu opens.
        /// </summary>
        private void CheckForECUUpdateResult(CheckForECUUpdate.CheckForECUUpdateResponseType response)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                App.Instance.ScreenManager.BackAllowed = true;
                btnContinue.IsEnabled = true;
                if (response != null && response.result == "FAILED")
                {
                    tbMessage.Text = Properties.Resources.ReplaceECUIncorrectIdentifiers + "\n" + response.message;
                    return;
                }
                if (Update_ECU_Screen.OffersUpdate(response))
                {
                    ((MainWindow)Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Update_ECU_Screen;
                    App.Instance.ScreenManager.Update_ECU_Screen.StartScreen(response);
                    return;
                }
                new DialogWindow(response == null ? "" : response.message).ShowDialog();
                ((MainWindow)Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Menu_Screen;
                App.Instance.ScreenManager.Menu_Screen.StartScreen();
            }));
        }

        private void CheckForECUUpdateError(Exception ex, string message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                App.Instance.ScreenManager.BackAllowed = true;
                btnContinue.IsEnabled = true;
                tbMessage.Text = Properties.Resources.ECUReplacementServiceNotAvailable + "\n" + message;
            }));
        }
    }
}
