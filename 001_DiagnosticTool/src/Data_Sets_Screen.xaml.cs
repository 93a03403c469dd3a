//
// Screen which lists the data sets: the built-in sets and the sets the user saved.
//

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Data_Sets_Screen.xaml
    /// </summary>
    public partial class Data_Sets_Screen : Base_Screen
    {
        private const string DataSetExtension = ".xml";

        public Data_Sets_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lists the built-in sets "All" and "Histograms", the set files shipped with the program
        /// and the user's own set files. Runs again after a set was deleted.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Data_Sets_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            vehicleSelected.Description = App.Instance.Vehicle.Description;

            lvDataSets.Items.Clear();
            lvDataSets.Items.Add(new DataSetListViewItem(false, Properties.Resources.All));
            lvDataSets.Items.Add(new DataSetListViewItem(false, Properties.Resources.Histograms));
            AddSetFiles(false);
            AddSetFiles(true);
        }

        private void AddSetFiles(bool isUserDefinedSet)
        {
            string folder = DataSetFolder(isUserDefinedSet);
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*" + DataSetExtension))
                {
                    lvDataSets.Items.Add(new DataSetListViewItem(isUserDefinedSet, Path.GetFileNameWithoutExtension(file)));
                }
            }
        }

        private void lvDataSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataSetListViewItem item = lvDataSets.SelectedItem as DataSetListViewItem;
            if (item != null)
            {
                // Cleared so the same set can be chosen again after coming back.
                lvDataSets.SelectedItem = null;
                item.ShowDataItems();
            }
        }

        /// <summary>
        /// Opens the data item list with nothing ticked; its save asks for the new set's name.
        /// </summary>
        private void btnCreateDataSet_Click(object sender, RoutedEventArgs e)
        {
            App.Instance.ScreenManager.ScreenChanged();
            ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content = App.Instance.ScreenManager.Data_Item_Selection_Screen;
            App.Instance.ScreenManager.Data_Item_Selection_Screen.StartScreen();
        }

        /// <summary>
        /// User sets are kept in the user's data folder; the other sets ship beside the program.
        /// </summary>
        private static string DataSetFolder(bool isUserDefinedSet)
        {
            if (isUserDefinedSet)
            {
                return Path.Combine(App.Instance.UserDataPath, "DiagnosticData", "DataSets");
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataSets");
        }

        /// <summary>
        /// The file that holds the data set of this name.
        /// </summary>
        public static string FullPathToDataSetNamed(bool isUserDefinedSet, string name)
        {
            return Path.Combine(DataSetFolder(isUserDefinedSet), name + DataSetExtension);
        }
    }
}
