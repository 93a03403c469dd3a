/*
 * One row in the data sets list, standing for either a user data set or a built-in one. The
 * constructor labels the row with the set's description and shows the edit and delete buttons only
 * for user sets. ShowDataItems builds a list of data item ids, then moves the main window to the
 * gauges screen or the list screen and starts it with those ids. The ids come from every ECU on
 * the vehicle for the built-in All set, or from the set's XML file otherwise; the built-in
 * Histograms set goes to its own screen instead. Edit loads the same file into the selection
 * screen, and delete removes the file and restarts the data sets screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using PRIVIVANVehicle.ECU;

using Diagnostic_Tool.Properties;
using PRIVIVANTool;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for DataSetListViewItem.xaml
    /// </summary>
    public partial class DataSetListViewItem : UserControl
    {
        /// <summary>
        /// Chooses the target screen in ShowDataItems. It is false from the constructor and set to
        /// true only by the gauges button, and nothing here resets it.
        /// </summary>
        private bool showAsGauges;
        /// <summary>
        /// Passed to FullPathToDataSetNamed. It also decides whether the built-in names All and
        /// Histograms are recognised and whether the edit and delete buttons show.
        /// </summary>
        private bool isMyDataSet;
        /// <summary>
        /// Serves as the set's name, the key for its description lookup and the name used to
        /// resolve its file path.
        /// </summary>
        private String filename;

        public DataSetListViewItem(bool user, String name)
        {
            showAsGauges = false;
            isMyDataSet = user;
            filename = name;
            InitializeComponent();
            String title = App.Instance.DataLayerObj.GetDescriptionByTagName(name, name);
            lblTitle.Content = title;
            // Hidden, unlike Collapsed, keeps the buttons' layout space in built-in rows as well.
            if (user == true)
            {
                btnDelete.Visibility = Visibility.Visible;
                btnEdit.Visibility = Visibility.Visible;
            }
            else
            {
                btnDelete.Visibility = Visibility.Hidden;
                btnEdit.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Whether this is a user set or an automatic set
        /// </summary>
        public bool isUserDefinedSet
        {
            get { return isMyDataSet; }
        }

        /// <summary>
        /// The filename of this data set
        /// </summary>
        public String Filename
        {
            get { return filename; }
        }

        public bool ShowAsGauges
        {
            get { return showAsGauges; }
        }

        // Get the list of items from the file and show them
        public void ShowDataItems()
        {
            // The path stays empty on the All branch, so the list screen then receives an empty
            // FullPath.
            String name = Filename;
            String path = "";
            List<int> list = new List<int>();

            App.Log.Debug("Selected " + name);

            App.Instance.ScreenManager.ScreenChanged();

            // Check for ECU Data
            if ((!isUserDefinedSet) && (name.Equals(Properties.Resources.All)))
            {
                ArrayList ecus = new ArrayList();

                // Collects each ECU's database identifier. The data layer then returns the ids for
                // those ECUs that are allowed at the current access level.
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    ecus.Add(ecu.ECUDBIdentifier);
                }
                List<int> dataItems = App.Instance.DataLayerObj.GetAllDataItemsForECUs(ecus, App.Instance.AccessLevel);

                // The ids tested below are dropped even when an ECU reports them. Every other id
                // is kept in the order the data layer returns.
                foreach (int dataItem in dataItems)
                {
                    // Remove duplicated data items
                    if (dataItem != 660 && dataItem != 644 && dataItem != 673 && dataItem != 647
                        && dataItem != 653 && dataItem != 664 && dataItem != 661 && dataItem != 670
                        && dataItem != 674 && dataItem != 672 && dataItem != 663 && dataItem != 665
                        && dataItem != 666 && dataItem != 667 && dataItem != 668)
                        list.Add(dataItem);
                }


            }
            else if ((!isUserDefinedSet) && (name.Equals(Properties.Resources.Histograms)))
            {
                ((MainWindow)Application.Current.MainWindow).MainScreen.Content = App.Instance.ScreenManager.Histograms_Data_Item_Display_Screen;
                // The histograms screen takes no id list, so the method returns before the gauges
                // or list choice. ShowAsGauges has no effect for this set.
                App.Instance.ScreenManager.Histograms_Data_Item_Display_Screen.StartScreen();
                return;
            }
            else
            {
                try
                {
                    // Path lookup, reading and deserializing share one try block. Any failure,
                    // including malformed XML, logs the error, shows the loading message and
                    // returns without changing screens.
                    path = Data_Sets_Screen.FullPathToDataSetNamed(isUserDefinedSet, name);

                    // An empty path or a missing file shows the file-not-found message and leaves
                    // before any screen switch.
                    if (!path.Equals("") && File.Exists(path))
                    {
                        StreamReader tr = new StreamReader(path);
                        String xml = tr.ReadToEnd();
                        tr.Close();
                        DataItemsStoredSet dataitemset = xml.Deserialize<DataItemsStoredSet>();

                        // Only each record's Id is kept, in the order the records appear in the
                        // file.
                        foreach (DataItemStoreRecord item in dataitemset)
                        {
                            list.Add(item.Id);
                        }
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.ErrorFileNotFound,
                            Properties.Resources.AppTitle);
                        return;
                    }

                }
                catch (Exception e)
                {
                    App.Log.Debug("Error reading " + name + " : " + e.Message);
                    MessageBox.Show(Properties.Resources.ErrorLoadingDataSet,
                        Properties.Resources.AppTitle);
                    return;
                }
            }

            if (ShowAsGauges == true)
            {
                App.Instance.ScreenManager.ScreenChanged();
                ((MainWindow)Application.Current.MainWindow).MainScreen.Content = App.Instance.ScreenManager.Data_Item_Gauges_Display_Screen;
                App.Instance.ScreenManager.Data_Item_Gauges_Display_Screen.DataSetName = name;
                try
                {
                    // The path is resolved again here, so the gauges screen gets one even for the
                    // All set, where the file branch never ran. If the lookup throws, the error is
                    // only logged, FullPath is left unassigned and the screen still starts.
                    path = Data_Sets_Screen.FullPathToDataSetNamed(isUserDefinedSet, name);
                    App.Instance.ScreenManager.Data_Item_Gauges_Display_Screen.FullPath = path;
                }
                catch (Exception exp)
                {
                    App.Log.DebugException("Error finding path to Dataset: " + name, exp);
                }

                // DataSetName and FullPath are assigned before StartScreen is given the id list.
                App.Instance.ScreenManager.Data_Item_Gauges_Display_Screen.StartScreen(list);
            }
            else
            {
                App.Instance.ScreenManager.ScreenChanged();
                ((MainWindow)Application.Current.MainWindow).MainScreen.Content = App.Instance.ScreenManager.Data_Item_Display_Screen;
                App.Instance.ScreenManager.Data_Item_Display_Screen.DataSetName = name;
                App.Instance.ScreenManager.Data_Item_Display_Screen.FullPath = path;
                App.Instance.ScreenManager.Data_Item_Display_Screen.StartScreen(list);
            }
        }

        /// <summary>
        /// Edit button click event handler
        /// </summary>
        /// <param name="sender">object that created the event</param>
        /// <param name="e">arguments</param>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Reads from the user location without checking isUserDefinedSet; the edit button is
            // visible only on user rows.
            List<int> list = new List<int>();
            try
            {
                String path = Data_Sets_Screen.FullPathToDataSetNamed(true, Filename);

                if (File.Exists(path))
                {
                    StreamReader tr = new StreamReader(path);
                    String xml = tr.ReadToEnd();
                    tr.Close();
                    DataItemsStoredSet dataitemset = xml.Deserialize<DataItemsStoredSet>();

                    foreach (var item in dataitemset)
                    {
                        list.Add(item.Id);
                    }
                }
                else
                {
                    MessageBox.Show(Properties.Resources.ErrorFileNotFound,
                        Properties.Resources.AppTitle);
                    return;
                }
            }
            catch (Exception exp)
            {
                App.Log.Debug("Error reading " + Filename + " : "
                    + exp.Message);
                MessageBox.Show(Properties.Resources.ErrorLoadingDataSet,
                    Properties.Resources.AppTitle);
                return;
            }

            ((MainWindow)Application.Current.MainWindow).MainScreen.Content = App.Instance.ScreenManager.Data_Item_Selection_Screen;

            App.Instance.ScreenManager.Data_Item_Selection_Screen.StartScreen();
            // SetSelectList runs after StartScreen, so the stored ids and the set's name are
            // applied to the screen once it has started.
            App.Instance.ScreenManager.Data_Item_Selection_Screen.SetSelectList(list, Filename);
        }

        /// <summary>
        /// Delete button click event handler
        /// </summary>
        /// <param name="sender">object that created the event</param>
        /// <param name="e">arguments</param>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only a No answer cancels; Yes goes on to delete.
            if (MessageBox.Show(Properties.Resources.AreYouSureDelete, Filename,
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) ==
                MessageBoxResult.No)
            {
                return;
            }

            try
            {
                // File.Delete does not throw for a file that is already gone, so that case passes
                // silently.
                File.Delete(Data_Sets_Screen.FullPathToDataSetNamed(true, Filename));
            }
            catch (Exception exp)
            {
                App.Log.DebugException("Error deleting data set '" + Filename, exp);
                MessageBox.Show(Properties.Resources.ErrorDeletingDataSet,
                    Properties.Resources.AppTitle);
            }

            // Runs whether or not the delete succeeded, so the data sets screen is restarted in
            // both cases.
            App.Instance.ScreenManager.Data_Sets_Screen.StartScreen();
        }

        /// <summary>
        /// Gauges mouse click event handler
        /// </summary>
        /// <param name="sender">object that created the event</param>
        /// <param name="e">arguments</param>
        private void btnGauges_PreviewMouseDown(object sender, RoutedEventArgs e)
        {
            // The flag is set before the call and is not cleared afterwards, so later
            // ShowDataItems calls on this row also use the gauges screen.
            showAsGauges = true;
            ShowDataItems();
        }
    }
}
