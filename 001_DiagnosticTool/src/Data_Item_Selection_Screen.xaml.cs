//
// Screen which lets the user tick the data items of a custom data set and save the set.
//

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle.ECU;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Data_Item_Selection_Screen.xaml
    /// </summary>
    public partial class Data_Item_Selection_Screen : Base_Screen
    {
        /// <summary>
        /// Called by a row when its check box changes.
        /// </summary>
        public delegate void CheckItemType();

        /// <summary>
        /// The set being edited, or empty for a new set.
        /// </summary>
        private string fileName = "";

        public Data_Item_Selection_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lists every data item of the connected ECUs at the current access level, none ticked.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Data_Item_Selection_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Data_Sets_Screen;
            vehicleSelected.Description = App.Instance.Vehicle.Description;
            fileName = "";

            lvDataItems.Items.Clear();
            btnSave.IsEnabled = false;
            ArrayList ecus = new ArrayList();
            foreach (IECU ecu in App.Instance.Vehicle.ECUs)
            {
                ecus.Add(ecu.ECUDBIdentifier);
            }
            foreach (int id in App.Instance.DataLayerObj.GetAllDataItemsForECUs(ecus, App.Instance.AccessLevel))
            {
                // Column 2 of the data item row is its description tag.
                object[] row = App.Instance.DataLayerObj.GetDataItem(id);
                string nametag = row == null ? "" : row[2].ToString();
                DataItemSelectionListViewItem item = new DataItemSelectionListViewItem(id, nametag, ItemChecked);
                item.lblName.Content = nametag;
                lvDataItems.Items.Add(item);
            }
        }

        /// <summary>
        /// Ticks the items of the set read from the given file, so the set can be edited.
        /// </summary>
        public void SetSelectList(List<int> ids, string fileName)
        {
            this.fileName = fileName;
            foreach (DataItemSelectionListViewItem item in lvDataItems.Items)
            {
                item.chkSelected.IsChecked = ids.Contains(item.Id);
            }
        }

        private void ItemChecked()
        {
            btnSave.IsEnabled = SelectedIds().Count > 0;
        }

        private List<int> SelectedIds()
        {
            List<int> ids = new List<int>();
            foreach (DataItemSelectionListViewItem item in lvDataItems.Items)
            {
                if (item.chkSelected.IsChecked == true)
                {
                    ids.Add(item.Id);
                }
            }
            return ids;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (fileName.Equals(""))
            {
                // A new set: the window asks for its name and saves it.
                SaveDataSetAsWindow w = new SaveDataSetAsWindow(SelectedIds());
                w.Owner = Application.Current.MainWindow;
                w.ShowDialog();
            }
            else if (SaveToFile(fileName, SelectedIds(), false))
            {
                App.Instance.ScreenManager.GoBack();
            }
        }

        /// <summary>
        /// Saves the data item ids as the user data set of this name.
        /// </summary>
        /// <param name="name">name of the set, also its file name</param>
        /// <param name="ids">data item ids of the set</param>
        /// <param name="askToOverwrite">when true and the set exists, the user is asked first</param>
        /// <returns>true when the set was saved</returns>
        public static bool SaveToFile(string name, List<int> ids, bool askToOverwrite)
        {
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageBox.Show(Properties.Resources.NotAValidFileName, Properties.Resources.AppTitle);
                return false;
            }
            string path = Data_Sets_Screen.FullPathToDataSetNamed(true, name);
            if (askToOverwrite && File.Exists(path)
                && MessageBox.Show(Properties.Resources.FileExistsOverwrite, Properties.Resources.Overwrite,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                DataItemsStoredSet set = new DataItemsStoredSet();
                foreach (int id in ids)
                {
                    set.Add(new DataItemStoreRecord { Id = id });
                }
                using (StreamWriter writer = new StreamWriter(path))
                {
                    new XmlSerializer(typeof(DataItemsStoredSet)).Serialize(writer, set);
                }
                return true;
            }
            catch (Exception ex)
            {
                App.Log.DebugException("Error saving data set " + name, ex);
                MessageBox.Show(Properties.Resources.CannotSaveFile, Properties.Resources.AppTitle);
                return false;
            }
        }
    }
}
