/*
 * Collects report header values from the user before a report is created. StartScreen clears the
 * list and adds one entry row for each placeholder id. The continue handler then reads each row's
 * label and typed text into a dictionary and passes it to the report-creation screen, which it
 * also displays. The rows exist only after StartScreen runs.
 */
using Diagnostic_Tool.Controls;
using Diagnostic_Tool.Screens;
using System.Collections.Generic;
using System.Windows;

namespace Diagnostic_Tool
{
    public partial class Report_Info_Entry_Screen : Base_Screen
    {
        #region Public Constructors

        public Report_Info_Entry_Screen()
        {
            InitializeComponent();
        }

        #endregion Public Constructors

        #region Private Methods

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (ReportInfoListViewItem item in lvEntry.Items)
            {
                string idName = item.labelName.Content.ToString();
                string value = item.valueName.Text.ToString();
                // Dictionary.Add throws if two rows have the same label text, so each row label
                // must be distinct.
                dict.Add(idName, value);
            }

            ((MainWindow)Application.Current.MainWindow).MainContentControl.Content = App.Instance.ScreenManager.Create_Report_Screen;
            // The report screen is first placed in the main window's content and then started with
            // the collected values.
            App.Instance.ScreenManager.Create_Report_Screen.StartScreen(dict);
        }

        private void PopulateListView(string id, int flags = 255)
        {
            ReportInfoListViewItem rrclvItem = new ReportInfoListViewItem(id, flags);

            lvEntry.Items.Add(rrclvItem);
        }

        #endregion Private Methods

        #region Public Methods

        public override void StartScreen()
        {
            App.Log.Debug("StartScreen");

            // Going back from this screen returns to the reports screen.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Reports_Screen;

            // Setup the vehicle description area

            ucVehicleSelected.Description = App.Instance.Vehicle.Description;

            // Create listview items
            lvEntry.Items.Clear();

            // These calls set the row order in the list. Each second argument is passed to its row
            // as flags, and 255 is used when none is given.
            PopulateListView("%MFR%", 100);
            PopulateListView("%MDL%", 20);
            PopulateListView("%MY%", 20);
            PopulateListView("%VIN%", 100);
            PopulateListView("%VS%", 100);
            PopulateListView("%VTM%", 100);
            PopulateListView("%VREG%", 100);
            PopulateListView("%VLN%", 20);
            PopulateListView("%ODO%", 20);
            PopulateListView("%RODO%", 20);
            PopulateListView("%LATD%", 20);
            PopulateListView("%ENGD%", 100);
            PopulateListView("%NDC%", 1024);

        }

        #endregion Public Methods
    }
}
