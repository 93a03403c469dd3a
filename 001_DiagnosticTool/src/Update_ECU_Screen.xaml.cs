//
// Screen shown when the update server recommends new ECU software: downloads it and flashes the ECU.
//

using System;
using System.IO;
using System.Linq;
using System.Windows;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle.ECU;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Update_ECU_Screen.xaml
    /// </summary>
    public partial class Update_ECU_Screen : Base_Screen
    {
        private FileDownloader downloader;

        public Update_ECU_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True when the server's answer recommends a flash and names the file to download.
        /// </summary>
        public static bool OffersUpdate(CheckForECUUpdate.CheckForECUUpdateResponseType response)
        {
            return response != null && response.recommendation == "flash_recommended" && !string.IsNullOrEmpty(response.url);
        }

        /// <summary>
        /// Menu entry: asks the update server about the connected ECUs (procedure "UPDATE") and
        /// goes on to the update when it recommends one.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Update_ECU_Screen.StartScreen");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            tbMessage.Text = Properties.Resources.CheckingForECUUpdate;
            pbProgress.Value = 0;
            new CheckForECUUpdate(CheckForECUUpdateResult, CheckForECUUpdateError, "UPDATE").DoCheckForECUUpdate();
        }

        private void CheckForECUUpdateResult(CheckForECUUpdate.CheckForECUUpdateResponseType response)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // the user may have gone back meanwhile
                if (((MainWindow)Application.Current.MainWindow).MainContent.Content != this)
                {
                    return;
                }
                if (OffersUpdate(response))
                {
                    StartScreen(response);
                    return;
                }
                tbMessage.Text = Properties.Resources.UpdateNotAvailable + (response == null ? "" : "\n" + response.message);
            }));
        }

        private void CheckForECUUpdateError(Exception ex, string message)
        {
            Dispatcher.BeginInvoke(new Action(() => tbMessage.Text = Properties.Resources.ECUUpdateServiceNotAvailable + "\n" + message));
        }

        /// <summary>
        /// Downloads the file at the response's url and flashes it into the ECU the response names
        /// (the ECM when it names none), then shows the outcome and goes on to the menu. Back is
        /// held meanwhile.
        /// </summary>
        public void StartScreen(CheckForECUUpdate.CheckForECUUpdateResponseType response)
        {
            App.Log.Debug("Update_ECU_Screen.StartScreen " + response.url);

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            App.Instance.ScreenManager.BackAllowed = false;
            tbMessage.Text = Properties.Resources.DownloadingECUUpdate + "\n" + response.reflash_file_description;
            pbProgress.Value = 0;

            IECU ecu = App.Instance.Vehicle.ECUs.FirstOrDefault(e => e.ECUDBIdentifier == response.ecu_id) ?? App.Instance.Vehicle.ECM;
            if (downloader != null)
            {
                downloader.Dispose();
            }
            try
            {
                string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(response.url).LocalPath));
                downloader = new FileDownloader(response.url, file,
                    (ev, percent) => Dispatcher.BeginInvoke(new Action(() => pbProgress.Value = percent)),
                    error => Dispatcher.BeginInvoke(new Action(() => DownloadFailed(error))),
                    () => Dispatcher.BeginInvoke(new Action(() => ReflashProgress.Run(() => ecu, FlashTypes.Full, file, tbMessage, pbProgress,
                        ok => Finish((ok ? Properties.Resources.UpdateComplete : Properties.Resources.UpdateFailed) + "\n" + tbMessage.Text)))));
                downloader.StartDownload();
            }
            catch (Exception ex)
            {
                DownloadFailed(ex);
            }
        }

        private void DownloadFailed(Exception error)
        {
            App.Log.DebugException("ECU update download failed", error);
            Finish(Properties.Resources.ECUUpdateServiceNotAvailable + "\n" + (error == null ? "" : error.Message));
        }

        /// <summary>
        /// Shows the outcome, then opens the menu.
        /// </summary>
        private void Finish(string outcome)
        {
            App.Log.Debug("Update_ECU_Screen outcome: " + outcome);
            App.Instance.ScreenManager.BackAllowed = true;
            tbMessage.Text = outcome;
            new DialogWindow(outcome).ShowDialog();
            ((MainWindow)Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Menu_Screen;
            App.Instance.ScreenManager.Menu_Screen.StartScreen();
        }
    }
}
