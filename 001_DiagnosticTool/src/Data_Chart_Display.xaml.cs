/*
 * Loads a recorded data archive into a line chart with a legend showing each line's latest value,
 * and manages the chart's zoom and trackball behaviours. StartScreen treats the archive's first
 * set as a header of parameter rows and builds one empty data series for each row except Time and
 * Limits. On a thread-pool thread it then fills those series from the first row of every other
 * set. The filled series reach the UI thread through Dispatcher.BeginInvoke, which adds one line
 * and one legend row per series, re-installs zoom and trackball, and shows the chart.
 * ScreenManager.BackAllowed is false during the load and goes back to true on success or failure.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using PRIVIVAN;
using Diagnostic_Tool.Screens;
using Diagnostic_Tool.Controls;
using PRIVIVANData;

using PRIVIVANTool;

using System.ComponentModel;

using System.Xml.Linq;

using System.Windows.Interop;

using PRIVIVANModuleContract;

using System.Windows.Threading;

using Visiblox.Charts;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Data_Chart_Display.xaml
    /// </summary>
    public partial class Data_Chart_Display_Screen : Diagnostic_Tool.Screens.Base_Screen
    {
        /// <summary>
        /// Header rows of the archive, taken from its first set; each row is read through its
        /// "Description" and "Units" keys.
        /// </summary>
        private List<Dictionary<string, string>> RecordedData { get; set; }

        public Data_Chart_Display_Screen()
        {
            InitializeComponent();

            // A single behaviour manager is set up here and reused for the life of the screen;
            // ZoomAndTrackBall later adds and removes tagged behaviours on it.
            BehaviourManager chartBehaviourManager = new BehaviourManager();
            // Lets more than one behaviour, here zoom and trackball, be active on the chart at the
            // same time.
            chartBehaviourManager.AllowMultipleEnabled = true;                                 

            chMainChart.Behaviour = chartBehaviourManager; 
        }

        //
        // Method: btnResetZoom_Click - Resets the Zoom, if possible, of the chart
        //
        private void btnResetZoom_Click(object sender, RoutedEventArgs e)
        {
            // BackAllowed is false while an archive is loading, so the zoom is only reset once the
            // chart has been filled or the load has failed.
            if (App.Instance.ScreenManager.BackAllowed) 
            {
                try
                {                    
                    // A scale of 1 and an offset of 0 on both axes return the view to the full
                    // data range; any exception from the chart is ignored.
                    chMainChart.XAxis.Zoom.Scale = 1;
                    chMainChart.XAxis.Zoom.Offset = 0;
                    chMainChart.YAxis.Zoom.Scale = 1;
                    chMainChart.YAxis.Zoom.Offset = 0;                                               
                }
                catch (Exception) { }        

            }
        }

        //
        // Function: StartScreen - Called by the Screen Manager when this screen is to start
        //          
        public void StartScreen(string name, DataStoredArchive privivan, MessageWindow mw)
        {
            App.Log.Debug($"Data_Chart_Display_Screen.StartScreen");
            
            // The back button returns to the archive list screen.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Data_Archives_Screen;

            vtVehicleTag.Description = App.Instance.Vehicle.Description;

            // Blocks back navigation and zoom reset until the background load below ends, on
            // either the success or the failure path.
            App.Instance.ScreenManager.BackAllowed = false;

            stTitle.Description = DataArchiveScreenManager.ConvertDatasetFilenameToReadable(name);

            // Removes the lines of any archive shown before, because this screen instance is
            // reused for each archive.
            chMainChart.Series.Clear();

            // The chart area stays hidden until the UI-thread delegate has added every line.
            scv.Visibility = Visibility.Hidden;

            // The first set is the header, one row per recorded parameter; the readings follow in
            // the later sets.
            RecordedData = privivan.dataArchiveSets[0];
            
            // Filled on the worker thread and then read on the UI thread; its order must match the
            // filtered header order, because the UI step indexes it by lineCount.
            List<DataSeries<System.DateTime, double>> listDataSeries = new List<DataSeries<System.DateTime, double>>();
               
            // Queues the loading work so the UI thread stays free while the message window is
            // shown.
            ThreadPool.QueueUserWorkItem(backgroundProcess);           

            // Local function run on the thread pool; any exception it throws is caught at its end
            // and reported on the UI thread.
            void backgroundProcess(object notused)
            {
                // Retrieve each of the pids and descriptions in the archive
                try
                {
                    // Builds one series per header row; rows described as "Time" or "Limits" are
                    // not plotted and are skipped here and again in the UI step, so both steps
                    // stay in the same order.
                    foreach (Dictionary<string, string> row in RecordedData) // get just the data points
                    {
                        if (!row["Description"].Equals("Time"))
                        {
                            if (!row["Description"].Equals("Limits"))
                            {

                                string pidDesc;

                                // The tag description is passed both as the name to look up and as
                                // the second argument; the resulting title is the key that
                                // readings are matched against below.
                                pidDesc = App.Instance.DataLayerObj.GetDescriptionByTagName(row["Description"], row["Description"]);

                                if (row["Units"].ToString().Length > 0)  // we have a Units format
                                {
                                    pidDesc = pidDesc + " (" + row["Units"] + ")";
                                }

                                // The title has the form "description (units)", or just the
                                // description when Units is empty.
                                DataSeries<System.DateTime, double> LineSeries = new DataSeries<System.DateTime, double>(pidDesc);
                                
                                listDataSeries.Add(LineSeries);
                            }
                        }
                    }

                    // Record the readings
                    foreach (List<Dictionary<string, string>> reading in privivan.dataArchiveSets)
                    {
                        // Reference comparison: every set except the header object is treated as
                        // one reading.
                        if (reading != privivan.dataArchiveSets[0])  // Skip the header
                        {
                            // Only the first row of each reading set is used; it holds the
                            // description, units, date and values of a single sample.
                            Dictionary<string, string> row = reading[0];

                            bool tryPass = true;

                            // Placeholder values; a reading is only plotted when tryPass is still
                            // true, so these defaults never reach the chart.
                            System.DateTime timeValue = System.DateTime.Now;
                            double item = 0;

                            // Try to convert it to a date time...                                                       
                            try
                            {
                                // Readings whose Date is missing or does not parse are skipped
                                // completely.
                                timeValue = Convert.ToDateTime(row["Date"]);
                            }
                            catch
                            {
                                tryPass = false;
                            }

                            if (tryPass)
                            {
                                // Convert it to a double - Original Value or current one                           
                                try
                                {
                                    // Parses ValueSI with the current culture; when that fails,
                                    // the code falls back to CurrentValue unless ValueSI is the
                                    // literal text "null".
                                    item = Convert.ToDouble(row["ValueSI"]);
                                }
                                catch
                                {
                                    try
                                    {
                                        // Example: ValueSI "abc" with CurrentValue "3" plots 3;
                                        // ValueSI "null" skips the reading; ValueSI "12.5" plots
                                        // 12.5 without looking at CurrentValue.
                                        if (!row["ValueSI"].Equals("null"))
                                        {
                                            try
                                            {
                                                // If CurrentValue also fails to parse, the reading
                                                // is dropped rather than plotted as 0.
                                                item = Convert.ToDouble(row["CurrentValue"]);
                                            }
                                            catch
                                            {
                                                item = 0;
                                                tryPass = false;
                                            }
                                        }
                                        else
                                        {
                                            item = 0;
                                            tryPass = false;
                                        }
                                    }
                                    catch
                                    {
                                        tryPass = false;
                                    }
                                }

                                if (tryPass)
                                {
                                    // The X value is the reading's timestamp and the Y value is
                                    // the parsed number.
                                    DataPoint<DateTime, double> seriesLineOne = new DataPoint<DateTime, double>(timeValue, item);

                                    // Keeps the raw ValueSI text on the point, even when the
                                    // plotted number came from CurrentValue.
                                    seriesLineOne.Tag = row["ValueSI"].ToString();
                                    
                                    // Find the data series and add this value to it
                                    foreach (DataSeries<DateTime, double> ds in listDataSeries)
                                    {
                                        // Get the ECU Name (Clear Data Store) vs Interface name for offline cases                                        
                                        string pidDesc;

                                        // Rebuilds the title in the same way as the header loop,
                                        // so a reading lands in the series whose title matches its
                                        // description and units; a reading that matches no title
                                        // is dropped.
                                        pidDesc = App.Instance.DataLayerObj.GetDescriptionByTagName( row["Description"], row["Description"]);

                                        if (row["Units"].ToString().Length > 0)  // we have a Units format
                                        {
                                            pidDesc = pidDesc + " (" + row["Units"] + ")";
                                        }

                                        // Ok, if we find a matching title, add it to the series
                                        if (ds.Title.Equals(pidDesc))
                                        {
                                            // Every series whose title matches gets the point, so
                                            // two header rows with the same title would both
                                            // receive it.
                                            ds.Add(seriesLineOne);
                                        }
                                    }
                                }
                            }
                        }
                    }             

                    // Chart and panel controls belong to the UI thread, so everything from here
                    // runs through the dispatcher once the series are filled.
                    Dispatcher.BeginInvoke(new Action(delegate 
                    {

                        // Clear the stack panel we use to display stuff - may have data here from before
                        stPanel.Children.Clear();

                        // Counts plotted rows; it indexes listDataSeries and the chart's Series
                        // collection, and it names the legend panels, so these three stay aligned.
                        int lineCount = 0;

                        // add them to the chart
                        // Retrieve each of the pids and descriptions in the archive
                        foreach (Dictionary<string, string> row in RecordedData) // get just the data points
                        {
                            if (!row["Description"].Equals("Time"))
                            {
                                if (!row["Description"].Equals("Limits"))
                                {
                                    LineSeries LineSeries = new LineSeries();
                                    LineSeries.ShowLine = true;
                                    LineSeries.LineStrokeThickness = 6;
                                    LineSeries.ShowPoints = true;
                                    LineSeries.PointSize = 7;
                                    LineSeries.ToolTipEnabled = true;
                                    LineSeries.Opacity = 0.5;

                                    // Valid only because this loop skips the same Time and Limits
                                    // rows as the worker loop; for example, header rows Time, RPM,
                                    // Speed give lineCount 0 for RPM and 1 for Speed.
                                    LineSeries.DataSeries = listDataSeries[lineCount];

                                    LineSeries.FontSize = 24;

                                    chMainChart.Series.Add(LineSeries);


                                    // Create a Stack Panel
                                    StackPanel sp1 = new StackPanel();
                                    // Panel names follow the series index, for example SP_0, SP_1.
                                    sp1.Name = "SP_" + Convert.ToString(lineCount);
                                    sp1.Orientation = Orientation.Horizontal;
                                    sp1.Margin = new Thickness(30, 0, 0, 0);

                                    // Create a point box of the same color
                                    Rectangle rectangle = new Rectangle();
                                    rectangle.Margin = new Thickness(10, 0, 0, 5);
                                    rectangle.Height = 10;
                                    rectangle.Width = 10;
                                    // Colours the legend square with the line's stroke brush as it
                                    // stands at this point.
                                    rectangle.Fill = LineSeries.LineStroke;
                                    rectangle.VerticalAlignment = VerticalAlignment.Center;
                                    sp1.Children.Add(rectangle);

                                    // Create a new line in that Stack Panel
                                    TextBlock tb1 = new TextBlock();
                                    tb1.FontWeight = FontWeights.Bold;                                    
                                    tb1.FontSize = 18;                                    
                                    tb1.Margin = new Thickness(4, 0, 0, 0);
                                    string pidDesc;                                    

                                    pidDesc = App.Instance.DataLayerObj.GetDescriptionByTagName(row["Description"], row["Description"]);

                                    if (row["Units"].ToString().Length > 0)  // we have a Units format
                                    {
                                        pidDesc = pidDesc + " (" + row["Units"] + ")";
                                    }

                                    tb1.Text = pidDesc + " = ";
                                    sp1.Children.Add(tb1);

                                    // Create a new data line showing latest value                              
                                    TextBlock tbd = new TextBlock();
                                    tbd.FontWeight = FontWeights.Bold;                                    
                                    tbd.FontSize = 18;
                                    tbd.Margin = new Thickness(4, 0, 0, 0);
                                    tbd.Width = 120.00;
                                    // Example: for lineCount 2 the path is
                                    // "Series[2].DataSeries.Last", so the text follows that
                                    // property of the third line on the chart.
                                    string bindPath = "Series[" + Convert.ToString(lineCount) + "].DataSeries.Last"; 
                                    System.Windows.Data.Binding bind = new System.Windows.Data.Binding();
                                    bind.Path = new PropertyPath(bindPath);
                                    bind.Source = chMainChart;

                                    // A binding, not a one-time copy, so the legend value changes
                                    // whenever the bound property on the chart changes.
                                    tbd.SetBinding(TextBlock.TextProperty, bind);                                                                       

                                    sp1.Children.Add(tbd);


                                    // add the stack panel to the parent stack panel
                                    stPanel.Children.Add(sp1);

                                    // Only rows that added a line increase the index.
                                    lineCount++;

                                }
                            }
                        }


                        // Passing true removes any zoom and trackball behaviours left from an
                        // earlier StartScreen before new ones are added, so repeated loads do not
                        // stack duplicates on the shared manager.
                        ZoomAndTrackBall(true);

                        scv.Visibility = Visibility.Visible;

                        // Re-enables back navigation and zoom reset now that the chart is
                        // complete.
                        App.Instance.ScreenManager.BackAllowed = true;

                        // The message window is optional; when given, it is closed on both the
                        // success path and the error path.
                        if (mw != null)
                        {
                            mw.DoClose();
                        }
                    }));


                }

                catch (Exception e)
                {

                    // Any failure in the worker, such as a missing dictionary key, ends the whole
                    // load here with no lines added to the chart.
                    App.Log.Debug($"Data_Chart_Display_Screen.StartScreen ex = {e.Message}");
                    
                    //Need to close the loading screen if we exception
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (mw != null)
                        {
                            mw.DoClose();
                        }

                        // Restores back navigation even though loading failed, so the user is not
                        // left stuck on this screen.
                        App.Instance.ScreenManager.BackAllowed = true;

                        MessageBox.Show(Properties.Resources.ErrorLoadingDataArchive, Properties.Resources.AppTitle);
                    }));
                }
            }
        }

        //
        // Function: StopScreen - Called by the Screen Manager when this screen is to stop
        //
        public void StopScreen()
        {

        }


        /// <summary>
        /// The behaviour of the chart with the given tag; null when there is none.
        /// </summary>
        private T GetBehaviour<T>(string tag) where T : BehaviourBase
        {
            // Searches the shared manager for the first behaviour of type T whose Tag equals the
            // given string; the static Equals call also handles a null Tag.
            return ((BehaviourManager)chMainChart.Behaviour).Behaviours.OfType<T>().FirstOrDefault(b => Equals(b.Tag, tag));
        }

        //
        // Method: ZoomAndTrackBall - Turns zoom and trackball on and off as needed
        //
        private void ZoomAndTrackBall(bool remove = false)
        {
            // Removal is wrapped in a try block and any exception is ignored, so the first call on
            // a new screen, when no tagged behaviours exist yet, still goes on to add them.
            if (remove)
            {
                try
                {
                    // Remove the zoom and trackball behaviours
                    ZoomBehaviour zb = GetBehaviour<ZoomBehaviour>("ZoomLabel");

                    (this.chMainChart.Behaviour as BehaviourManager).Behaviours.Remove(zb);

                    TrackballBehaviour tze = GetBehaviour<TrackballBehaviour>("TrackLabel");

                    (this.chMainChart.Behaviour as BehaviourManager).Behaviours.Remove(tze);

                }
                catch
                {
                    // does not exist, that is ok
                }
            }

            // Add the behaviours each time
            TrackballBehaviour tz = new TrackballBehaviour();
            // Tags are the keys GetBehaviour uses to find these behaviours for removal on the next
            // call.
            tz.Tag = "TrackLabel";

            ZoomBehaviour zb2 = new ZoomBehaviour();
            zb2.Tag = "ZoomLabel";
            zb2.YZoomEnabled = true;
            zb2.XZoomEnabled = true;

            // Lets the user zoom out past the initial data range on both axes.
            zb2.RestrictZoomOutToInitialRange = false; // ok to zoom out too much                                                                                                                                                                 


            (this.chMainChart.Behaviour as BehaviourManager).Behaviours.Add(tz);
            (this.chMainChart.Behaviour as BehaviourManager).Behaviours.Add(zb2);

            // Turn off the legends to reduce chart clutter
            chMainChart.LegendVisibility = Visibility.Hidden;

        }
    }
}
