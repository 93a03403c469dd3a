//
// Screen which walks the user through a guided-diagnostics chart.
//

using System;
using System.Net;
using System.Text;
using System.Windows;
using Diagnostic_Tool.Procedures;
using Diagnostic_Tool.Screens;
using Diagnostic_Tool.Utilities;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Guided_Diagnostics_Screen.xaml
    /// </summary>
    public partial class Guided_Diagnostics_Screen : Base_Screen
    {
        /// <summary>The script bridge of the GD page shown (NET mode); null when no page runs.</summary>
        private HtmlInteropClass interop;

        public Guided_Diagnostics_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("Guided_Diagnostics_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.GD_Charts_List_Screen;
        }

        /// <summary>
        /// Starts the chart chosen in the chart list, from where the GD location setting (ServerMode) says:
        /// NET shows the chart's GD page (&lt;chartid&gt;.html of the GD content, through the local GD web
        /// server) with HtmlInteropClass as its scripting object; LEGACY loads the chart definition from the
        /// GDChartUrl server address and walks it on the node screens from its first node.
        /// </summary>
        public void StartDiagnostics(string chartId, string pCode)
        {
            App.Log.Debug("Guided_Diagnostics_Screen.StartDiagnostics " + chartId + " " + pCode);
            if (SystemInfoStore.Read()["ServerMode"].Contains("NET"))
            {
                string gdUrl = Properties.Settings.Default.GDWebServerPrefix;
                interop = new HtmlInteropClass(browser, gdUrl);
                browser.ObjectForScripting = interop;
                browser.Visibility = Visibility.Visible;
                browser.Navigate(new Uri(gdUrl + chartId + ".html?pcode=" + Uri.EscapeDataString(pCode ?? "")));
                return;
            }

            browser.Visibility = Visibility.Hidden;
            try
            {
                ChartProcedure chart;
                using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    chart = JsonConvert.DeserializeObject<ChartProcedure>(wc.DownloadString(res.URL.GetURLs()[res.URL.GDChartUrl] + chartId));
                }
                chart.StartScreenWithNodeID(chart.Nodes[0].Node, "", 0);
            }
            catch (Exception ex)
            {
                App.Log.DebugException("Guided_Diagnostics_Screen.StartDiagnostics - chart " + chartId + " could not be loaded", ex);
                MessageBox.Show(App.Instance.MainWindow, ex.Message, Properties.Resources.AppTitle);
            }
        }

        /// <summary>
        /// Called by ScreenManager.ScreenChanged: stops the data collection a GD page started and unloads the page.
        /// </summary>
        public void StopScreen()
        {
            App.Log.Debug("Guided_Diagnostics_Screen.StopScreen");
            if (interop != null)
            {
                if (App.Instance.Vehicle != null)
                {
                    interop.stopDataCollection();
                }
                interop = null;
                browser.Navigate("about:blank");
            }
        }
    }
}
