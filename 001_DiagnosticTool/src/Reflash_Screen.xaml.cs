using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle.ECU;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Reflash_Screen.xaml: flashes an image file chosen by the user into
    /// the ECM. The hot key Ctrl+Shift+R shows secretHotKeyList (the other reflash modes) while
    /// this screen is displayed.
    /// </summary>
    public partial class Reflash_Screen : Base_Screen
    {
        private string fileSpec;
        private int flashType = FlashTypes.Full;

        public Reflash_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("Reflash_Screen.StartScreen");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            secretHotKeyList.Visibility = Visibility.Collapsed;
            secretHotKeyList.SelectedIndex = -1;
            flashType = FlashTypes.Full;
            fileSpec = null;
            tbMessage.Text = Properties.Resources.SelectFileToFlash;
            tbFlashName.Text = "";
            pbProgress.Value = 0;
            btnSelectFile.IsEnabled = true;
            btnFlash.IsEnabled = false;
        }

        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            fileSpec = ExtensionMethods.SelectFile(Properties.Resources.SelectFileToFlash) ?? fileSpec;
            tbFlashName.Text = Properties.Resources.FlashName + " " + Path.GetFileName(fileSpec);
            btnFlash.IsEnabled = fileSpec != null && App.Instance.Vehicle != null;
        }

        private void btnFlash_Click(object sender, RoutedEventArgs e)
        {
            btnSelectFile.IsEnabled = false;
            btnFlash.IsEnabled = false;
            IECU ecu = App.Instance.Vehicle.ECM;
            ReflashProgress.Run(() => ecu, flashType, fileSpec, tbMessage, pbProgress, ok =>
            {
                btnSelectFile.IsEnabled = true;
                btnFlash.IsEnabled = true;
            });
        }

        /// <summary>
        /// A reflash mode of the hidden list: its Tag is the flash type of the next flash.
        /// </summary>
        private void secretHotKeyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem mode = secretHotKeyList.SelectedItem as ListBoxItem;
            flashType = mode == null ? FlashTypes.Full : Convert.ToInt32(mode.Tag);
            App.Log.Debug("Reflash_Screen flash type " + flashType);
        }
    }
}
