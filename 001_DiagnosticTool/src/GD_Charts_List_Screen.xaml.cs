//
// Screen which allows the user to view the Chart Charts
//

using Diagnostic_Tool.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    public partial class GD_Charts_List_Screen : Base_Screen
    {
        /// <summary>
        /// The list control is bound to the collection created here, so the parsed reply from
        /// GetResponse appears on screen as soon as items are added to it.
        /// </summary>
        public GD_Charts_List_Screen()
        {
            InitializeComponent();
            ChartTypeItems = new ObservableCollection<ChartTypeItem>();

            lstCharts.ItemsSource = ChartTypeItems;
        }

        /// <summary>
        /// Registered under the name "ChartType" with a null default, so ChartTypeItems reads null
        /// until the constructor assigns a new collection.
        /// </summary>
        public static readonly DependencyProperty ChartTypeProperty =
            DependencyProperty.Register("ChartType",
            typeof(ObservableCollection<ChartTypeItem>),
            typeof(GD_Charts_List_Screen),
            new UIPropertyMetadata(null));

        private ObservableCollection<ChartTypeItem> ChartTypeItems
        {
            get { return (ObservableCollection<ChartTypeItem>)GetValue(ChartTypeProperty); }
            set { SetValue(ChartTypeProperty, value); }
        }

        /// <summary>
        /// Holds the request from the latest LoadCharts call so StopScreen can abort it; it stays
        /// null until a load has started.
        /// </summary>
        private HttpWebRequest WebRequest = null;

        /// <summary>
        /// Static, so every instance of this screen shares one event. LoadCharts resets it before
        /// each request and GetResponse sets it, so every load waits for its own response.
        /// </summary>
        private static readonly ManualResetEvent AllDone = new ManualResetEvent(false);

        /// <summary>
        /// Initialises the user interface
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("GD_Charts_List_Screen.StartScreen - Screen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;

            // Set the title
            vehicleSelected.Description = App.Instance.Vehicle.Description;

            // Runs after the back screen and title are set, so the screen is already configured
            // while the request is pending.
            LoadCharts();
        }

        private void LoadCharts()
        {
            string strURL = "";
            try
            {
                // Looking up a key the table lacks throws, and the catch below shows that message
                // to the user.
                Dictionary<string, string> translation_table = res.URL.GetURLs();
                // An AccessLevel above 1 uses the GDChartTypes address and 1 or below uses
                // GDChartTypesLevel1; for example, level 2 with vehicle 5 gives the GDChartTypes
                // entry followed directly by "VehicleId=5&Language=" and the language code.
                if (App.Instance.AccessLevel > 1)
                    strURL = translation_table[res.URL.GDChartTypes] +
                                        "VehicleId=" + App.Instance.Vehicle.VehicleId.ToString() +
                                        "&Language=" + App.Instance.DataLayerObj.GetLanguage(); 
                else
                    strURL = translation_table[res.URL.GDChartTypesLevel1] +
                                        "VehicleId=" + App.Instance.Vehicle.VehicleId.ToString() +
                                        "&Language=" + App.Instance.DataLayerObj.GetLanguage();

                App.Log.Debug(strURL);
                // This is an asynchronous call, kick off the request
                WebRequest = (HttpWebRequest)System.Net.WebRequest.Create(strURL);
                WebRequest.ContentType = "application/json";
                // Clears any signal left by an earlier load before the new request starts, so the
                // wait below lasts until this request's callback or the 30 second limit.
                AllDone.Reset();
                // The request is passed as the async state, and GetResponse ends the call through
                // that object rather than through the field.
                WebRequest.BeginGetResponse(new AsyncCallback(GetResponse), WebRequest);

                // Wait for this call to complete
                AllDone.WaitOne(30000);

            }
            catch (Exception ex)
            {
                // Only failures while building or starting the request reach this handler; a wait
                // that times out returns normally and shows nothing.
                MessageBox.Show(ex.Message, Properties.Resources.AppTitle);
            }
        }

        public void StopScreen()
        {
            if (WebRequest != null)
                try
                {
                    // Aborting a pending request makes EndGetResponse throw in GetResponse, which
                    // then takes its error path.
                    WebRequest.Abort();
                }
                catch (Exception ex)
                {
                    App.Log.DebugException("GD_Charts_List_Screen.StopScreen - Aborting", ex);
                }
        }

        /// <summary>
        /// Callback for the async get operation
        /// </summary>
        /// <param name="result"></param>
        private void GetResponse(IAsyncResult result)
        {
            // Declared outside the try so the response can still be closed after a failure in
            // parsing.
            HttpWebResponse objResponse = null;

            try
            {
                // Get response object
                objResponse = (HttpWebResponse)((HttpWebRequest)result.AsyncState).EndGetResponse(result);

                Stream receiveStream = objResponse.GetResponseStream();

                Charttypes charttypeslist = null;

                // When there is no stream, charttypeslist stays null and the list is left as it
                // was.
                if (receiveStream != null)
                {
                    StreamReader readStream = new StreamReader(receiveStream);

                    // Read result set
                    var resultString = readStream.ReadToEnd().Trim();

                    App.Log.Debug("GD_Charts_List_Screen.GetResponse -  JSON string returned: " + resultString);

                    // Deserialise the JSON data
                    charttypeslist = JsonConvert.DeserializeObject<Charttypes>(resultString);
                }

                // Fill in the chart data
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A null stream, a JSON literal null or a reply without charttypes leaves the
                    // existing list untouched instead of clearing it.
                    if (charttypeslist != null && charttypeslist.charttypes != null)
                    {
                        // The old items are cleared only after a usable reply has arrived, and the
                        // list is then rebuilt in the server's order.
                        ObservableCollection<Charttype> oc = new ObservableCollection<Charttype>(charttypeslist.charttypes);
                        ChartTypeItems.Clear();
                        foreach (var charttype in oc)
                        {
                            // Each item keeps the chart id and pcode that lstCharts_MouseUp later
                            // passes to the guided diagnostics screen.
                            ChartTypeItem ctypeitem = new ChartTypeItem(charttype.chartid, charttype.pcode);
                            ctypeitem.label1.Text = charttype.name;
                            ctypeitem.ChartDesc.Text = charttype.description;

                            ChartTypeItems.Add(ctypeitem);
                        }

                    }

                }));
            }
            catch (Exception ex)
            {
                // Load failed - display error message

                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                   // The callback runs off the UI thread, so the message box is raised through the
                   // Dispatcher.
                   MessageBox.Show(App.Instance.MainWindow, "GD_Charts_List_Screen.GetResponse - The charts could not be loaded from the server. The reported error was: \"" + ex.Message, Properties.Resources.AppTitle);
                }));

                App.Log.DebugException("GD_Charts_List_Screen.GetResponse - Could not get response object", ex);
            }

            // Reached on both the success and error paths, so the response is closed once the
            // stream has been read or reading has failed.
            if (objResponse != null)
                objResponse.Close();

            // Signalled on every path through this method, which releases the wait in LoadCharts
            // before its 30 second limit.
            AllDone.Set();
        }

        /// <summary>
        /// Start the guided diagnostics
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lstCharts_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Nothing is selected when the click lands outside the list's items, and no navigation
            // happens then.
            if (lstCharts.SelectedItem != null)
            {
                string testSuiteType = ((ChartTypeItem)lstCharts.SelectedItem).ChartId;
                string PCode = ((ChartTypeItem)lstCharts.SelectedItem).PCode;
                // An item with a null chart id does nothing, because StartDiagnostics needs it to
                // choose the test suite.
                if (testSuiteType != null)
                    {
                        // The screen manager is told about the change before the content is
                        // swapped and the new screen is started.
                        App.Instance.ScreenManager.ScreenChanged();

                        // Now load the required screen
                        ((MainWindow)App.Current.MainWindow).Content_Display.Content = App.Instance.ScreenManager.Guided_Diagnostics_Screen;
                        App.Instance.ScreenManager.Guided_Diagnostics_Screen.StartScreen();
                        // Called after StartScreen, so the diagnostics screen is set up before it
                        // receives the selected chart id and pcode.
                        App.Instance.ScreenManager.Guided_Diagnostics_Screen.StartDiagnostics(testSuiteType, PCode);
                    }
            }
        }
    }
}
