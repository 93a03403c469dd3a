//
// Screen which shows a vehicle report: a new one from the entered report information, or a
// saved one.
//

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using Diagnostic_Tool.Screens;
using Diagnostic_Tool.Utilities;
using PRIVIVANVehicle;
using PRIVIVANVehicle.ECU;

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
        /// A new report from the information entered on the report information screen: gathers
        /// the ECU identification, trouble codes and their freeze frames off the UI thread, saves
        /// the report as a PDF where the Reports screen lists it, shows it and uploads it.
        /// </summary>
        public void StartScreen(Dictionary<string, string> reportInfo)
        {
            App.Log.Debug("Create_Report_Screen.StartScreen new report");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Reports_Screen;
            title.Description = Properties.Resources.NewReport;
            lvReport.Items.Clear();
            // Back stays disabled until the report is saved or has failed.
            back.IsEnabled = false;
            App.Instance.ScreenManager.BackAllowed = false;

            DateTime now = DateTime.Now;
            string name = "Report_" + App.Instance.Vehicle.VehicleId + "_" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            Reports_Screen reportsScreen = App.Instance.ScreenManager.Reports_Screen;
            string reportTitle = Properties.Resources.Report + " " + App.Instance.Vehicle.Description;
            // Run on the UI thread when the report is saved or has failed.
            Action done = () =>
            {
                ((MainWindow)Application.Current.MainWindow).ShowStatusMessage("");
                back.IsEnabled = true;
                App.Instance.ScreenManager.BackAllowed = true;
            };
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string pdfPath = reportsScreen.FullPathToReportNamed(name);
                    DealerVehicleReportInfo report = GatherReport(reportInfo, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    ReportWriter.WritePdf(pdfPath, reportTitle, report, Properties.Resources.ReportInfo, Properties.Resources.ECUInformation,
                        Properties.Resources.DiagnosticTroubleCodes, Properties.Resources.FreezeFrame);
                    string xmlPath = Path.Combine(Path.GetTempPath(), name + ".xml");
                    ReportWriter.WriteXml(xmlPath, report);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        done();
                        StartScreen(pdfPath);
                    }));
                    Upload(xmlPath);
                }
                catch (Exception ex)
                {
                    App.Log.ErrorException("Report could not be created", ex);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        done();
                        MessageBox.Show(Properties.Resources.ErrorInReportData + "\n" + ex.Message, Properties.Resources.AppTitle);
                    }));
                }
            });
        }

        /// <summary>
        /// The report's sections: the entered fields, the identification of every ECU, the codes
        /// each ECU reports now and the first freeze frame record of each code. Runs on a worker
        /// thread: FillEcuIdentification waits for the UI thread.
        /// </summary>
        private DealerVehicleReportInfo GatherReport(Dictionary<string, string> reportInfo, string timeStamp)
        {
            StringBuilder fields = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in reportInfo)
            {
                fields.Append(ReportWriter.Row(kv.Key, kv.Value));
            }

            ShowStatus(Properties.Resources.GettingECUIDInfo);
            Dictionary<string, string> ecuInfo = new Dictionary<string, string>();
            ReportDataCollector.FillEcuIdentification(this, ecuInfo);
            StringBuilder ecuData = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in ecuInfo)
            {
                ecuData.Append(ReportWriter.Row(kv.Key, kv.Value));
            }

            ShowStatus(Properties.Resources.ReadingTroubleCodes);
            StringBuilder codes = new StringBuilder();
            StringBuilder snapshots = new StringBuilder();
            foreach (IECU ecu in App.Instance.Vehicle.ECUs)
            {
                List<TroubleCode> troubleCodes = ecu.GetTroubleCodes();
                if (troubleCodes == null)
                {
                    continue;
                }
                foreach (TroubleCode troubleCode in troubleCodes)
                {
                    codes.Append(ReportWriter.Row(ecu.Description, troubleCode.CodeNumber, troubleCode.Description, troubleCode.StatusString));
                    ShowStatus(Properties.Resources.ReadingFreezeFrameData);
                    List<ReportFreezeFrameDataItem> items = ReportDataCollector.GetFreezeFrameData(0, troubleCode);
                    foreach (ReportFreezeFrameDataItem item in items ?? new List<ReportFreezeFrameDataItem>())
                    {
                        snapshots.Append(ReportWriter.Row(troubleCode.CodeNumber, item.Name ?? item.Description, item.Value, item.Units));
                    }
                }
            }
            return new DealerVehicleReportInfo(timeStamp, ecuData.ToString(), fields.ToString(), codes.ToString(), snapshots.ToString());
        }

        /// <summary>
        /// Uploads the report's XML; the server's answer is listed and shown in the status line.
        /// </summary>
        private void Upload(string xmlPath)
        {
            Action<string> answer = text =>
            {
                try
                {
                    File.Delete(xmlPath);
                }
                catch (Exception ex)
                {
                    App.Log.DebugException("Could not delete " + xmlPath, ex);
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    lvReport.Items.Add(text);
                    ((MainWindow)Application.Current.MainWindow).ShowStatusMessage(text, 4, false);
                }));
            };
            new ReportUploadWorker(
                (errmsg, ex) => answer(Properties.Resources.ErrorSubmittingReportData + " " + ex.Message),
                (complete, errorstring) => answer(complete ? Properties.Resources.EmailSent : Properties.Resources.ErrorSubmittingReportData + " " + errorstring),
                xmlPath,
                App.Instance.Vehicle.UniqueVehicleId ?? "",
                App.Instance.Vehicle.VehicleId.ToString(CultureInfo.InvariantCulture),
                App.Instance.LicenseSettings.RegistrationId ?? "",
                "");
        }

        private void ShowStatus(string text)
        {
            Dispatcher.BeginInvoke(new Action(() => ((MainWindow)Application.Current.MainWindow).ShowStatusMessage(text)));
        }

        /// <summary>
        /// A saved report: opened in the program the system shows PDF files with.
        /// </summary>
        public void StartScreen(string reportFilePath)
        {
            App.Log.Debug("Create_Report_Screen.StartScreen " + reportFilePath);

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Reports_Screen;
            title.Description = Properties.Resources.Report;
            lvReport.Items.Clear();
            lvReport.Items.Add(Path.GetFileNameWithoutExtension(reportFilePath));
            try
            {
                Process.Start(reportFilePath);
            }
            catch (Exception ex)
            {
                App.Log.DebugException("Could not open " + reportFilePath, ex);
                MessageBox.Show(Properties.Resources.CouldNotOpen + " " + reportFilePath, Properties.Resources.AppTitle);
            }
        }
    }
}
