/*
 * Lets the user pick a firmware file and writes its bytes into the adapter through
 * Tool.UpdateFirmware. StartScreen resets the screen, and choosing a file stores fileSpec and
 * enables Update. Update then locks Select, Update and Back and starts the write. Progress reports
 * are queued onto the UI thread into ShowProgress, and the first status other than InProgress
 * releases Back and Select. If reading the file or starting the write throws, the catch releases
 * them instead.
 */
using System;
using System.IO;
using System.Windows;
using Diagnostic_Tool.Screens;
using PRIVIVAN.DNL2.Core;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Update_Device_Screen.xaml (menu entry UpdateDevice): writes a
    /// firmware file chosen by the user into the adapter. Back is held while it is written.
    /// </summary>
    public partial class Update_Device_Screen : Base_Screen
    {
        /// <summary>
        /// Null until a file is chosen, and it keeps the last choice when the selection dialog
        /// gives null.
        /// </summary>
        private string fileSpec;

        public Update_Device_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("Update_Device_Screen.StartScreen");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            tbMessage.Text = "";
            tbFileName.Text = "";
            pbProgress.Value = 0;
            fileSpec = null;
            btnSelectFile.IsEnabled = true;
            // Update stays disabled until a file has been chosen.
            btnUpdate.IsEnabled = false;
        }

        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            // When SelectFile gives null, the previous choice is kept rather than cleared.
            fileSpec = ExtensionMethods.SelectFile(Properties.Resources.SelectFile) ?? fileSpec;
            tbFileName.Text = Path.GetFileName(fileSpec);
            btnUpdate.IsEnabled = fileSpec != null;
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The file is read before anything is locked, so a missing or unreadable file only
                // reaches the catch and leaves the buttons as they were.
                byte[] image = File.ReadAllBytes(fileSpec);
                btnSelectFile.IsEnabled = false;
                btnUpdate.IsEnabled = false;
                App.Instance.ScreenManager.BackAllowed = false;
                tbMessage.Text = Properties.Resources.DeviceUpdating;
                // The callback may run off the UI thread, so each report is queued through the
                // Dispatcher before it touches the controls.
                App.Instance.Tool.UpdateFirmware(image, (s, args) => Dispatcher.BeginInvoke(new Action(() => ShowProgress(args))));
            }
            catch (Exception ex)
            {
                App.Log.ErrorException("Adapter firmware update of " + fileSpec + " failed", ex);
                App.Instance.ScreenManager.BackAllowed = true;
                // Update is not re-enabled here; choosing a file again enables it.
                btnSelectFile.IsEnabled = true;
                tbMessage.Text = Properties.Resources.UpdateFailed + "\n" + ex.Message;
            }
        }

        /// <summary>
        /// Every outcome of the update comes here (UI thread); any but InProgress ends it.
        /// </summary>
        private void ShowProgress(UpdateFirmwareProgressArgs args)
        {
            pbProgress.Value = args.Percent;
            if (args.Status == UpdateFirmwareProgressArgs.UpdateStatus.InProgress)
            {
                // For example, InProgress at 40 shows the updating text followed by " 40%".
                tbMessage.Text = Properties.Resources.DeviceUpdating + " " + args.Percent + "%";
                return;
            }
            App.Log.Debug("Adapter firmware update: " + args.Status);
            // This is a final status: Back and Select come back, while Update stays off until a
            // file is chosen again.
            App.Instance.ScreenManager.BackAllowed = true;
            btnSelectFile.IsEnabled = true;
            tbMessage.Text = args.Status == UpdateFirmwareProgressArgs.UpdateStatus.Successful
                ? Properties.Resources.DeviceUpdateComplete
                : Properties.Resources.UpdateFailed + "\n" + args.Status;
        }
    }
}
