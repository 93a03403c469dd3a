/*
 * Plots the live value of one data item as a line chart that can be zoomed, keeping only the
 * newest readings. StartScreen replaces the series and plots the current value at once. After
 * that, each new reading passed to DataItemsChanged, from any thread, updates the value text, but
 * it adds a chart point only while the chart is not paused. The pause and reset-zoom buttons
 * affect only the chart view, not the readings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PRIVIVANVehicle;
using Visiblox.Charts;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Live chart of one data item, shown inside a SingleDataItemWindow.
    /// </summary>
    public partial class Single_Chart_Screen : UserControl
    {
        /// <summary>
        /// Once the 601st point is added, the oldest is removed, so the chart always shows the
        /// latest 600 readings.
        /// </summary>
        private const int MaxPoints = 600;
        private DataSeries<DateTime, double> series;
        private bool paused;

        public Single_Chart_Screen()
        {
            InitializeComponent();
            btnPause.Content = Diagnostic_Tool.Properties.Resources.PauseGraph;
            btnResetZoom.Content = Diagnostic_Tool.Properties.Resources.ResetZoom;
            BehaviourManager bm = new BehaviourManager();
            bm.AllowMultipleEnabled = true;
            // Zooming out past the first range is allowed; btnResetZoom restores the unzoomed
            // view.
            bm.Behaviours.Add(new ZoomBehaviour { RestrictZoomOutToInitialRange = false });
            chLive.Behaviour = bm;
        }

        /// <summary>Starts a new chart for the data item.</summary>
        public void StartScreen(DataItemDescriptor did)
        {
            txtTitle.Text = did.Name + " (" + did.ConvertedUnitString(App.Instance.DataLayerObj) + ")";
            series = new DataSeries<DateTime, double>(did.Name);
            // Clearing first means a restart for another item shows only the new item's line.
            chLive.Series.Clear();
            chLive.Series.Add(new LineSeries { DataSeries = series, ShowPoints = false, LineStrokeThickness = 2 });
            paused = false;
            // Plots the current value straight away, so the chart is not empty until the first
            // reading arrives.
            DataItemsChanged(null, did);
        }

        /// <summary>Adds the data item's current value as the newest point.</summary>
        public void DataItemsChanged(object sender, DataItemDescriptor did)
        {
            // Readings can arrive off the UI thread; the call is reposted to the dispatcher and
            // handled there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => DataItemsChanged(sender, did)));
                return;
            }
            string shown = did.UnitsConvertedValueString(App.Instance.DataLayerObj);
            txtValue.Text = shown;
            // While paused, the text still updates but no point is added; a null series means
            // StartScreen has not run yet.
            if (paused || series == null)
            {
                return;
            }
            double value;
            // the vehicle writes values, and their unit conversion, in the invariant culture
            if (double.TryParse(shown, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                // The time stamp is when the reading is handled on the UI thread; a text that does
                // not parse as a number adds no point.
                series.Add(new DataPoint<DateTime, double>(DateTime.Now, value));
                if (series.Count > MaxPoints)
                {
                    series.RemoveAt(0);
                }
            }
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            paused = !paused;
            btnPause.Content = paused ? Diagnostic_Tool.Properties.Resources.ResumeGraph : Diagnostic_Tool.Properties.Resources.PauseGraph;
        }

        private void btnResetZoom_Click(object sender, RoutedEventArgs e)
        {
            // A scale of 1 with an offset of 0 on both axes undoes any zoom or pan.
            chLive.XAxis.Zoom.Scale = 1;
            chLive.XAxis.Zoom.Offset = 0;
            chLive.YAxis.Zoom.Scale = 1;
            chLive.YAxis.Zoom.Offset = 0;
        }
    }
}
