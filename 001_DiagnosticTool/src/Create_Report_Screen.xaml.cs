//
// Screen which shows a vehicle report: a new one from the entered report information, or a
// saved one.
//

using System.Collections.Generic;
using System.IO;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Create_Report_Screen.xaml
    /// </summary>
    public partial class Create_Report_Screen : Base_Screen
    {
        public Create_Report_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new report from the information entered on the report information screen.
        /// </summary>
        public void StartScreen(Dictionary<string, string> reportInfo)
        {
            App.Log.Debug("Create_Report_Screen.StartScreen new report");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Reports_Screen;
            lvReport.Items.Clear();
            foreach (KeyValuePair<string, string> kv in reportInfo)
            {
                lvReport.Items.Add(kv.Key + " " + kv.Value);
            }
        }

        /// <summary>
        /// A saved report.
        /// </summary>
        public void StartScreen(string reportFilePath)
        {
            App.Log.Debug("Create_Report_Screen.StartScreen " + reportFilePath);

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Reports_Screen;
            lvReport.Items.Clear();
            lvReport.Items.Add(Path.GetFileNameWithoutExtension(reportFilePath));
        }
    }
}
