//
// Screen which lists the recorded data archives.
//

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Diagnostic_Tool.Screens;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Data_Archives_Screen.xaml
    /// </summary>
    public partial class Data_Archives_Screen : Base_Screen
    {
        private const string ArchiveExtension = ".json";

        public Data_Archives_Screen()
        {
            InitializeComponent();
        }

        private static string ArchiveFolder
        {
            get { return Path.Combine(App.Instance.UserDataPath, "DiagnosticData", "DataArchives"); }
        }

        /// <summary>
        /// Lists the archives, newest first. Runs again after an archive was deleted.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Data_Archives_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            vehicleSelected.Description = App.Instance.Vehicle.Description;

            lvArchives.Items.Clear();
            if (Directory.Exists(ArchiveFolder))
            {
                string[] files = Directory.GetFiles(ArchiveFolder, "*" + ArchiveExtension);
                Array.Sort(files);
                Array.Reverse(files);
                foreach (string file in files)
                {
                    lvArchives.Items.Add(new DataArchiveListViewItem(Path.GetFileNameWithoutExtension(file)));
                }
            }
        }

        /// <summary>
        /// The file that holds the archive of this name.
        /// </summary>
        public string FullPathToDataArchiveNamed(string fileName)
        {
            return Path.Combine(ArchiveFolder, fileName + ArchiveExtension);
        }

        /// <summary>
        /// Reads the chosen archive and charts it.
        /// </summary>
        private void lvArchives_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataArchiveListViewItem item = lvArchives.SelectedItem as DataArchiveListViewItem;
            if (item == null)
            {
                return;
            }
            // Cleared so the same archive can be chosen again after coming back.
            lvArchives.SelectedItem = null;

            DataStoredArchive archive;
            try
            {
                archive = JsonConvert.DeserializeObject<DataStoredArchive>(File.ReadAllText(FullPathToDataArchiveNamed(item.Filename)));
            }
            catch (Exception ex)
            {
                App.Log.DebugException("Error loading data archive " + item.Filename, ex);
                MessageBox.Show(Properties.Resources.ErrorLoadingDataArchive, Properties.Resources.AppTitle);
                return;
            }

            // The chart screen closes this window when it has loaded the archive.
            MessageWindow mw = new MessageWindow(Properties.Resources.LoadingDataArchive);
            mw.Show();
            ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content = App.Instance.ScreenManager.Data_Chart_Display_Screen;
            App.Instance.ScreenManager.Data_Chart_Display_Screen.StartScreen(item.Filename, archive, mw);
        }
    }
}
