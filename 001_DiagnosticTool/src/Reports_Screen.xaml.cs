/*
 * Lists the saved PDF reports for the current vehicle context and routes the user to view an
 * existing report, start a new one, or open the online report history. StartScreen fills the
 * vehicle header and calls updateReports, which makes sure the Saved Reports folder tree exists.
 * It then rebuilds the list from three folders, turning each file name into a three-line label.
 * Choosing a row hands that file's path to Create_Report_Screen. UserSessionFilePath and
 * FullPathToReportNamed map a bare report name to a .pdf path in the vehicle's folder under Local
 * Saves.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

using NLog;
using PRIVIVANDataLayer;
using System.Web;

namespace Diagnostic_Tool
{
    public partial class Reports_Screen : Screens.Base_Screen
    {
        public Reports_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets Back to return to the menu and shows the report history button only when the
        /// vehicle has history. It then rebuilds the list, so every entry to this screen reflects
        /// the files currently on disk.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            VehicleSelected1.Description = App.Instance.Vehicle.Description;
            if (App.Instance.Vehicle.HasHistory)
            {
                btnReportHistory.Visibility = Visibility.Visible;
            }
            else
            {
                btnReportHistory.Visibility = Visibility.Collapsed;
            }
            updateReports();
        }
        /// <summary>
        /// Checks for UserDataPath itself, the parent of Saved Reports, and creates it if needed.
        /// It then creates the three subfolders, and CreateDirectory also makes the missing Saved
        /// Reports level. Any exception aborts the whole refresh, leaving only the rows added so
        /// far.
        /// </summary>
        private void updateReports()
        {
            try
            {
                string parent_path = Path.Combine(App.Instance.UserDataPath, "Saved Reports");
                if (!Directory.Exists(Path.GetDirectoryName(parent_path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(parent_path));
                }

                string path = Path.Combine(parent_path, "Local Saves");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                string ss = Path.Combine(parent_path, "Saved For This StackStrip");
                if (!Directory.Exists(ss))
                {
                    Directory.CreateDirectory(ss);
                }

                string path_to_dist_cars = Path.Combine(parent_path, "DistributionCars");

                if (!Directory.Exists(path_to_dist_cars))
                {
                    Directory.CreateDirectory(path_to_dist_cars);
                }

                // Clearing first keeps repeated StartScreen calls from piling up duplicate rows.
                lvReports.Items.Clear();
                // AllDirectories is needed because reports are saved one level down, in a
                // per-vehicle folder that UserSessionFilePath creates.
                foreach (string report in Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories))
                {
                    // A file named .DS_Store has ".DS_Store" as its extension, so it is deleted
                    // rather than listed. A failed delete is ignored.
                    if (!Path.GetExtension(report).EndsWith(".DS_Store"))
                    {
                    ReportsListViewItem item = new ReportsListViewItem(report);
                    // The name must be name_vehicleId_timestamp. For example, "Brakes_42_"
                    // followed by a 14-digit yyyyMMddHHmmss stamp gives name "Brakes" and vehicle
                    // 42. Underscores after the third part are ignored. Fewer than three parts
                    // throws and stops the refresh.
                    string[] fileparts = Path.GetFileNameWithoutExtension(report).Split('_');
                    string name = fileparts[0];
                    string vehicle_id = fileparts[1];
                    // ParseExact with the invariant culture needs exactly 14 digits in this order.
                    // The label below then formats the result in the current culture's short date
                    // and time.
                    DateTime d = DateTime.ParseExact(fileparts[2], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                    // The model text depends on the access level as well as the id parsed from the
                    // file name. A non-numeric id throws here.
                    string model = App.Instance.DataLayerObj.GetModelFromVehicleId(Convert.ToInt32(vehicle_id), App.Instance.AccessLevel);
                    // Row text is three lines: report name, saved date and time, and model.
                    string content = name + "\n" + d.ToShortDateString() + " " + d.ToShortTimeString() + "\n" + model;
                    item.lblReport.Content = content;
                    lvReports.Items.Add(item);
                    }
                    else
                    {
                        // clean up...
                        try
                        {
                            File.Delete(report);
                        }
                        catch
                        {
                        }
                    }
                }

                // Distribution car reports follow the same naming and cleanup rules and are
                // appended after the local saves.
                foreach (string report in Directory.EnumerateFiles(path_to_dist_cars, "*.*", SearchOption.AllDirectories))
                {
                    if (!Path.GetExtension(report).EndsWith(".DS_Store"))
                    {
                    ReportsListViewItem item = new ReportsListViewItem(report);
                    string[] fileparts = Path.GetFileNameWithoutExtension(report).Split('_');
                    string name = fileparts[0];
                    string vehicle_id = fileparts[1];
                    DateTime d = DateTime.ParseExact(fileparts[2], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                    string model = App.Instance.DataLayerObj.GetModelFromVehicleId(Convert.ToInt32(vehicle_id), App.Instance.AccessLevel);
                    string content = name + "\n" + d.ToShortDateString() + " " + d.ToShortTimeString() + "\n" + model;
                    item.lblReport.Content = content;
                    lvReports.Items.Add(item);
                    }
                    else
                    {
                        // clean up...
                        try
                        {
                            File.Delete(report);
                        }
                        catch
                        {
                        }
                    }
                }

                // StackStip SAVE FOR THIS STACKSTRIP...
                foreach (string report in Directory.EnumerateFiles(ss, "*.*", SearchOption.AllDirectories))
                {
                    if (!Path.GetExtension(report).EndsWith(".DS_Store"))
                    {
                        ReportsListViewItem item = new ReportsListViewItem(report);
                        string[] fileparts = Path.GetFileNameWithoutExtension(report).Split('_');
                        string name = fileparts[0];
                        string vehicle_id = fileparts[1];
                        DateTime d = DateTime.ParseExact(fileparts[2], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                        string model = App.Instance.DataLayerObj.GetModelFromVehicleId(Convert.ToInt32(vehicle_id), App.Instance.AccessLevel);
                        string content = name + "\n" + d.ToShortDateString() + " " + d.ToShortTimeString() + "\n" + model;
                        item.lblReport.Content = content;
                        lvReports.Items.Add(item);
                    }
                    else
                    {
                        // clean up...
                        try
                        {
                            File.Delete(report);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and the list keeps whatever rows were added
                // before the failure.
                MessageBox.Show(ex.Message, Diagnostic_Tool.Properties.Resources.AppTitle);
            }
        }

        /// <summary>
        /// Reads the row from the list's selection instead of the sender. A selection that is not a
        /// ReportsListViewItem fails the cast, and an empty selection is null; both leave the
        /// screen unchanged.
        /// </summary>
        private void ListViewItem_Selected(object sender, RoutedEventArgs e)
        {
            ReportsListViewItem item;
            try
            {
                 // MouseUp comes from an element inside the row, not the row itself: the row
                 // pressed is the list's selected item. A click beside the rows selects none.
                 item = (ReportsListViewItem)lvReports.SelectedItem;
            }
            catch
            {
                return;
            }
            if (item == null)
            {
                return;
            }
            

            // Filename is the path that was passed when the row was built in updateReports, here a
            // path returned by EnumerateFiles.
            string report_to_view_filename = item.Filename;
            App.Log.Debug("Selected " + report_to_view_filename);
            
            // ScreenChanged runs before the content swap, and the report screen is shown before
            // StartScreen receives the file to display.
            App.Instance.ScreenManager.ScreenChanged();
            ((MainWindow)System.Windows.Application.Current.MainWindow).pgMain.Content = App.Instance.ScreenManager.Create_Report_Screen;
            App.Instance.ScreenManager.Create_Report_Screen.StartScreen(report_to_view_filename);
        }

        /// <summary>
        /// The entry screen is shown first and then started, the same show-then-start order used
        /// for the report screen.
        /// </summary>
        private void btnNewReport_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).pgMain.Content = App.Instance.ScreenManager.Report_Info_Entry_Screen;
            App.Instance.ScreenManager.Report_Info_Entry_Screen.StartScreen();
        }

        /// <summary>
        /// Any failure is logged and rethrown, so callers such as FullPathToReportNamed get the
        /// exception rather than an empty string.
        /// </summary>
        private string UserSessionFilePath()
        {
            try
            {
                string vehicle_directory;
                string parent_path = Path.Combine(App.Instance.UserDataPath, "Saved Reports");

                if (!Directory.Exists(Path.GetDirectoryName(parent_path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(parent_path));
                }

                // The vehicle's folder under Local Saves, which updateReports lists, with a trailing
                // '/'. GetDirectoryName on a path ending in '/' returns the path itself, so that
                // folder is the one created.
                vehicle_directory = Path.Combine(parent_path, "Local Saves", App.Instance.Vehicle.VehicleId.ToString()) + "/";

                if (!Directory.Exists(Path.GetDirectoryName(vehicle_directory)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(vehicle_directory));
                }

                return vehicle_directory;
            }
            catch (Exception e)
            {
                App.Log.DebugException("", e);
                throw e;
            }
        }
        /// <summary>
        /// A full path (a listed report) is that report itself. For a name, each
        /// UserSessionFilePath call may create folders, and it is called twice here; the result is
        /// the folder path, then the filename, then ".pdf".
        /// </summary>
        public string FullPathToReportNamed(string filename)
        {
            if (Path.IsPathRooted(filename))
            {
                return filename;
            }
            string path = "";
            if (!UserSessionFilePath().Equals(""))
            {
                // With vehicle 42 and name "Brakes" this gives UserDataPath/Saved Reports/Local
                // Saves/42/Brakes.pdf. That is a folder updateReports lists, though the name must
                // still follow its three-part pattern.
                path = UserSessionFilePath() + filename + ".pdf";
            }
            return path;
        }

        /// <summary>
        /// Each value is trimmed where noted and URL-encoded before it goes into the query, so
        /// spaces or ampersands in a serial cannot split parameters. distcar is empty and adds
        /// nothing. The system's default handler opens the URL.
        /// </summary>
        private void btnReportHistory_Click(object sender, RoutedEventArgs e)
        {
            string serial = HttpUtility.UrlEncode(App.Instance.Vehicle.PrimaryECU.EngineSerialNumber().ToString().Trim());
            string uniquevehicleid = HttpUtility.UrlEncode(App.Instance.Vehicle.UniqueVehicleId.ToString());
            string idInstallation = HttpUtility.UrlEncode(App.GetMotherboardID().ToString());

            string distcar = "";

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(@"http://reports.example/ReportHistory/History" + "?uniquevehicleid=" + uniquevehicleid + "&serial=" + serial + "&mobo=" + idInstallation +  distcar));
        }
    }
}
