/*
 * Shows one of four histograms read from the vehicle's engine module as a black column chart.
 * StartScreen and the dropdown's selection handler both lock the back button, the screen manager's
 * back navigation and the dropdown, then hand the selected index to updateHistogram on a
 * thread-pool thread. updateHistogram reads the raw bytes, turns them into seven labelled bins and
 * passes the finished series back to the UI thread. There the chart is rebuilt and the locked
 * controls are released. The isUpdating flag, set on the worker and cleared on the UI thread,
 * stops a second read from starting while one is in progress.
 */
using Diagnostic_Tool.Controls;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using Visiblox.Charts;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Histograms_Data_Item_Display_Screen.xaml
    /// </summary>
    public partial class Histograms_Data_Item_Display_Screen : Screens.Base_Screen
    {
        /// <summary>
        /// Flag to indicate if the reading is already updating.
        /// </summary>
        private bool isUpdating = false;


        /// <summary>
        /// Constructor.
        /// </summary>
        public Histograms_Data_Item_Display_Screen()
        {
            // Builds the controls declared in the XAML, including chtTheChart, cmbHistogramObject
            // and btnBack, which the other methods use.
            this.InitializeComponent();
        }

        /// <summary>
        /// Start up the screen.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Histograms_Data_Item_Display_Screen::StartScreen");

            // Set on every start, even when the method returns early below, so back navigation
            // from this screen always leads to the menu.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;

            // A read queued earlier is still running, and its UI callback will re-enable the
            // controls. Starting another read now would race it for the chart and the controls.
            if (this.isUpdating == true)
            {
                App.Log.Debug("Histograms_Data_Item_Display_Screen::StartScreen - Stopping because I'm already updating");
                // Nothing needs locking here because the running read already disabled the back
                // button and the dropdown.
                return;
            }


            // Start the reading.
            this.vsVehicleSelected.Description = App.Instance.Vehicle.Description;

            // An index of -1 means nothing has been selected yet, as on the first visit to the
            // screen.
            int item = this.cmbHistogramObject.SelectedIndex;
            if (item == -1)
            {
                // Changing SelectedIndex raises SelectionChanged, so on the first visit the read
                // is started by cmbHistogramObject_SelectionChanged. The else branch handles
                // returning with a selection already made, where no change event would fire.
                this.cmbHistogramObject.SelectedIndex = 0;
            }
            else
            {
                // Disable the back button and desable changing the module.
                this.btnBack.IsEnabled = false;
                // BackAllowed and the two controls are restored only in the dispatcher callback at
                // the end of updateHistogram, so every path that locks them must queue a read.
                App.Instance.ScreenManager.BackAllowed = false;
                this.cmbHistogramObject.IsEnabled = false;
                // The module read runs off the UI thread so the window stays responsive. The index
                // is copied into item first, so later dropdown changes can't alter this read.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    updateHistogram(item);
                });
            }
        }

        /// <summary>
        /// User changed teh histogram dropdown, update the screen with what's selected
        /// </summary>
        private void cmbHistogramObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Should we even be here?
            if (this.isUpdating == true)
            {
                App.Log.Debug("Histograms_Data_Item_Display_Screen::StartScreen - Stopping because I'm already updating");
                return;
            }

            // The index is read here on the UI thread; the worker only receives the number and
            // never touches the combo box.
            int item = this.cmbHistogramObject.SelectedIndex;
            // Disable the back button and desable changing the module.
            this.btnBack.IsEnabled = false;
            App.Instance.ScreenManager.BackAllowed = false;
            // Disabling the dropdown blocks further user selections until the chart is rebuilt.
            // This matters because isUpdating is only set once the queued worker actually starts.
            this.cmbHistogramObject.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                updateHistogram(item);
            });
        }

        /// <summary>
        /// update the screen with what's selected
        /// </summary>
        /// <param name="item">Index of the histogram object to read.</param>
        private void updateHistogram(int item)
        {
            App.Log.Debug("Histograms_Data_Item_Display_Screen::updateHistogram: Loading: " + item.ToString() + ".");
            // Set on the worker thread and cleared only inside the dispatcher callback at the end,
            // so it stays true through the read and the chart rebuild.
            this.isUpdating = true;
            bool fahrenheit = true;
            // The setting is lowercased before comparison. Any value other than Globals.FAHRENHEIT
            // selects Celsius labels for the two temperature histograms.
            String prefValue = Properties.Settings.Default[Globals.TEMPERATURE_PREF].ToString().ToLower();
            if (prefValue != null)
            {
                if (!prefValue.Equals(Globals.FAHRENHEIT))
                {
                    fahrenheit = false;
                }
            }


            // Setup the data series
            DataSeries<String, double> dataSeries = new DataSeries<String, double>();

            // Pull data from the module.
            PRIVIVANVehicle.ECU.IECU module = App.Instance.Vehicle.ECM;
            // Dropdown index n reads histogram object n+1. The code reads bytes 0 to 27 as seven
            // bins, each made of two little-endian 16-bit words: the raw upper bound, then the raw
            // bin value. An index outside 0 to 3 leaves the series empty, and the chart is still
            // rebuilt.
            switch (item)
            {
                case 0:
                    try
                    {
                        // If the array is shorter than 28 bytes, the indexing throws and the catch
                        // logs it. Bins added before the throw stay in the series, so the chart
                        // shows a partial histogram.
                        byte[] earlyData = module.ReadHistogramObject(1);
                        int start = 0;
                        // Upper bound in percent is the raw word divided by 327.68. Bytes 0x00,
                        // 0x80 give raw 32768, which gives 100. Math.Round rounds halves to the
                        // nearest even number by default.
                        int end = (int)Math.Round((earlyData[1] * 256 + earlyData[0]) / 327.68);
                        // The bin value is the raw word times 0.0625, that is sixteenths, so raw
                        // 1600 gives 100.0.
                        double percentage = ((earlyData[3] * 256 + earlyData[2]) * 0.0625);
                        String label = start.ToString() + " - " + end.ToString() + "%";
                        dataSeries.Add(label, percentage);
                        // Bins are contiguous: each starts one above the previous end. Bounds 25
                        // then 50 give the labels "0 - 25%" and "26 - 50%".
                        start = end + 1;
                        end = (int)Math.Round((earlyData[5] * 256 + earlyData[4]) / 327.68);
                        percentage = ((earlyData[7] * 256 + earlyData[6]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "%";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[9] * 256 + earlyData[8]) / 327.68);
                        percentage = ((earlyData[11] * 256 + earlyData[10]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "%";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[13] * 256 + earlyData[12]) / 327.68);
                        percentage = ((earlyData[15] * 256 + earlyData[14]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "%";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[17] * 256 + earlyData[16]) / 327.68);
                        percentage = ((earlyData[19] * 256 + earlyData[18]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "%";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[21] * 256 + earlyData[20]) / 327.68);
                        percentage = ((earlyData[23] * 256 + earlyData[22]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "%";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        // Bytes 24 to 27 are the highest indices read, so the array needs at least
                        // 28 bytes for all seven bins.
                        end = (int)Math.Round((earlyData[25] * 256 + earlyData[24]) / 327.68);
                        percentage = ((earlyData[27] * 256 + earlyData[26]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "%";
                        dataSeries.Add(label, percentage);
                    }
                    catch (Exception ex)
                    {
                        // Something is wrong, log it to the console window
                        App.Log.DebugException("Exception while reading histogram data for object=" + item.ToString() + ".", ex);
                    }
                    // Control falls through to the UI update even if the read failed, so a failed
                    // read replaces the old chart with an empty or partial one.
                    break;
                case 1:
                    try
                    {
                        byte[] earlyData = module.ReadHistogramObject(2);
                        int start = 0;
                        // Upper bound in rpm is the raw word times 0.25, so raw 3200 gives 800.
                        // With half-to-even rounding, raw 6 (1.5) gives 2, and raw 10 (2.5) also
                        // gives 2.
                        int end = (int)Math.Round((earlyData[1] * 256 + earlyData[0]) * 0.25);
                        double percentage = ((earlyData[3] * 256 + earlyData[2]) * 0.0625);
                        String label = start.ToString() + " - " + end.ToString() + "rpm";
                        dataSeries.Add(label, percentage);
                        // Same layout and bin value scale as object 1; only the bound scale and
                        // the "rpm" suffix differ.
                        start = end + 1;
                        end = (int)Math.Round((earlyData[5] * 256 + earlyData[4]) * 0.25);
                        percentage = ((earlyData[7] * 256 + earlyData[6]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "rpm";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[9] * 256 + earlyData[8]) * 0.25);
                        percentage = ((earlyData[11] * 256 + earlyData[10]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "rpm";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[13] * 256 + earlyData[12]) * 0.25);
                        percentage = ((earlyData[15] * 256 + earlyData[14]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "rpm";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[17] * 256 + earlyData[16]) * 0.25);
                        percentage = ((earlyData[19] * 256 + earlyData[18]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "rpm";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[21] * 256 + earlyData[20]) * 0.25);
                        percentage = ((earlyData[23] * 256 + earlyData[22]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "rpm";
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[25] * 256 + earlyData[24]) * 0.25);
                        percentage = ((earlyData[27] * 256 + earlyData[26]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "rpm";
                        dataSeries.Add(label, percentage);
                    }
                    catch (Exception ex)
                    {
                        // Something is wrong, log it to the console window
                        App.Log.DebugException("Exception while reading histogram data for object=" + item.ToString() + ".", ex);
                    }
                    break;
                case 2:
                    try
                    {
                        byte[] earlyData = module.ReadHistogramObject(3);
                        int start = 0;
                        // Upper bound in degrees Celsius is the raw word divided by 128, so raw
                        // 11520 gives 90.
                        int end = (int)Math.Round((earlyData[1] * 256 + earlyData[0]) / 128.0);
                        double percentage = ((earlyData[3] * 256 + earlyData[2]) * 0.0625);
                        // A label built here is replaced by the converted one when the setting is
                        // Fahrenheit.
                        String label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            // Only the first bin converts its start, turning 0 C into 32 F. Later
                            // bins take their start from the previous end, which is already in
                            // Fahrenheit, so they convert the end alone.
                            start = (int)((start * 1.8) + 32);
                            // The cast truncates rather than rounds. 90 C gives 90 × 1.8 + 32 =
                            // 194 F, while 37 C gives 98.6, which becomes 98 F.
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        // In Fahrenheit mode this start is the previous Fahrenheit end plus one,
                        // for example 195 after a 194 F bound. The Celsius label built next then
                        // mixes units and is replaced in the branch below.
                        start = end + 1;
                        end = (int)Math.Round((earlyData[5] * 256 + earlyData[4]) / 128.0);
                        percentage = ((earlyData[7] * 256 + earlyData[6]) * 0.0625);
                        // This Celsius label is kept only when fahrenheit is false.
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            // Only the end is converted here because start was derived from an end
                            // that is already in Fahrenheit.
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[9] * 256 + earlyData[8]) / 128.0);
                        percentage = ((earlyData[11] * 256 + earlyData[10]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[13] * 256 + earlyData[12]) / 128.0);
                        percentage = ((earlyData[15] * 256 + earlyData[14]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[17] * 256 + earlyData[16]) / 128.0);
                        percentage = ((earlyData[19] * 256 + earlyData[18]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[21] * 256 + earlyData[20]) / 128.0);
                        percentage = ((earlyData[23] * 256 + earlyData[22]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        // The last bin reads bytes 24 to 27, the same offsets as the other
                        // histograms.
                        end = (int)Math.Round((earlyData[25] * 256 + earlyData[24]) / 128.0);
                        percentage = ((earlyData[27] * 256 + earlyData[26]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                    }
                    catch (Exception ex)
                    {
                        // Something is wrong, log it to the console window
                        App.Log.DebugException("Exception while reading histogram data for object=" + item.ToString() + ".", ex);
                    }
                    break;
                case 3:
                    try
                    {
                        byte[] earlyData = module.ReadHistogramObject(4);
                        int start = 0;
                        // Object 4 uses the same Celsius scale, bin value scale and Fahrenheit
                        // handling as object 3; only the object number read differs.
                        int end = (int)Math.Round((earlyData[1] * 256 + earlyData[0]) / 128.0);
                        double percentage = ((earlyData[3] * 256 + earlyData[2]) * 0.0625);
                        String label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            // The same first-bin conversion as object 3: start becomes 32 F and
                            // end is truncated after scaling.
                            start = (int)((start * 1.8) + 32);
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        // As in object 3, in Fahrenheit mode each later start already continues
                        // from a converted end.
                        start = end + 1;
                        end = (int)Math.Round((earlyData[5] * 256 + earlyData[4]) / 128.0);
                        percentage = ((earlyData[7] * 256 + earlyData[6]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[9] * 256 + earlyData[8]) / 128.0);
                        percentage = ((earlyData[11] * 256 + earlyData[10]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[13] * 256 + earlyData[12]) / 128.0);
                        percentage = ((earlyData[15] * 256 + earlyData[14]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[17] * 256 + earlyData[16]) / 128.0);
                        percentage = ((earlyData[19] * 256 + earlyData[18]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[21] * 256 + earlyData[20]) / 128.0);
                        percentage = ((earlyData[23] * 256 + earlyData[22]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                        start = end + 1;
                        end = (int)Math.Round((earlyData[25] * 256 + earlyData[24]) / 128.0);
                        percentage = ((earlyData[27] * 256 + earlyData[26]) * 0.0625);
                        label = start.ToString() + " - " + end.ToString() + "C";
                        // Do we need to convert?
                        if (fahrenheit)
                        {
                            end = (int)((end * 1.8) + 32);
                            label = start.ToString() + " - " + end.ToString() + "F";
                        }
                        dataSeries.Add(label, percentage);
                    }
                    catch (Exception ex)
                    {
                        // Something is wrong, log it to the console window
                        App.Log.DebugException("Exception while reading histogram data for object=" + item.ToString() + ".", ex);
                    }
                    break;
            }

            // The chart and controls belong to the UI thread, so the result is sent there with
            // BeginInvoke. This runs whether the read succeeded or its exception was caught, so
            // the controls are re-enabled either way.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared first so the selection handler accepts a new read once the dropdown is
                // enabled again below.
                this.isUpdating = false;

                // Clear the data
                this.chtTheChart.Series.Clear();

                // Setup the series to display
                SolidColorBrush brBlack = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
                // A fresh ColumnSeries replaces the cleared one each time, so the chart holds one
                // histogram at a time.
                ColumnSeries newSeries = new ColumnSeries();
                // dataSeries was filled on the worker thread, and the worker does nothing further
                // after queueing this callback.
                newSeries.DataSeries = dataSeries;
                newSeries.PointFill = brBlack;
                newSeries.PointStroke = brBlack;
                this.chtTheChart.Series.Add(newSeries);

                // Enable the back button and the combo box
                this.btnBack.IsEnabled = true;
                // Restores the navigation that StartScreen or the selection handler locked before
                // queueing the read.
                App.Instance.ScreenManager.BackAllowed = true;
                // Re-enabling the dropdown lets the user pick another histogram, and that
                // selection starts the next read.
                this.cmbHistogramObject.IsEnabled = true;
            }));
        }
    }
}
