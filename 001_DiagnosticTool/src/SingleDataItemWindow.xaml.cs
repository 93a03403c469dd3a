/*
 * Shows one data item in its own window, either as a live chart or as a name, value and unit
 * panel; the asChart flag picks the view once, in the constructor. Callers push new readings
 * through UpdateDataItemValue, which sends them to whichever view was built. If a shared list of
 * open windows is passed in, closing the window removes it from that list.
 */
using System.Collections.Generic;
using System.Windows;
using PRIVIVANVehicle;
using System.ComponentModel;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for SingleDataItemWindow.xaml
    /// </summary>
    public partial class SingleDataItemWindow : Window
    {
        /// <summary>
        /// Width-to-height ratio taken once the window has loaded; an 800 by 400 window gives 2.
        /// </summary>
        double aw2h;
        DataItemDescriptor did;
        SingleDataItem singleDataItem;
        Single_Chart_Screen singleChartScreen;
        bool asChart;
        /// <summary>
        /// Caller's list of open windows, which may be null; this window removes itself from it on
        /// closing.
        /// </summary>
        List<SingleDataItemWindow> openSingleDataItemWindows;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="did"><see cref="DataItemDescriptor"/> that we are looking to monitor</param>
        /// <param name="asChart">A <see langword="bool"/> to indicate if the data item should be rendered as a chart</param>
        public SingleDataItemWindow(DataItemDescriptor did, bool asChart = false, List<SingleDataItemWindow> openSingleDataItemWindows = null)
        {
            InitializeComponent();
            App.Log.Debug("A SingleDataItem window has been opened");

            this.Title += " - " + Properties.Resources.AppTitle;
            this.openSingleDataItemWindows = openSingleDataItemWindows;
            this.did = did;
            this.asChart = asChart;
            if (this.asChart)
            {
                singleChartScreen = new Single_Chart_Screen();
                _ = gridMain.Children.Add(singleChartScreen);

                singleChartScreen.StartScreen(did);
                // Returning here leaves singleDataItem null, so every later use must check asChart
                // first, as UpdateDataItemValue does.
                return;
            }
            singleDataItem = new SingleDataItem(did.Id, did.Name, did.DefaultUnit);
            singleDataItem.txtName.Text = did.Name;
            singleDataItem.txtUnit.Text = did.ConvertedUnitString(App.Instance.DataLayerObj);
            UpdateDataItemValue(did);
            _ = gridMain.Children.Add(singleDataItem);
        }

        public DataItemDescriptor SingleDataItemDescriptor
        {
            get { return did; }
        }

        public void UpdateDataItemValue(DataItemDescriptor did)
        {
            if (this.asChart)
            {
                singleChartScreen.DataItemsChanged(null, did);
                return;
            }
            // The value is converted through the data layer so it matches the converted unit label
            // set in the constructor.
            singleDataItem.txtValue.Text = did.UnitsConvertedValueString(App.Instance.DataLayerObj);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            aw2h = this.ActualWidth / this.ActualHeight;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.openSingleDataItemWindows != null)
            {
                foreach (SingleDataItemWindow sw in this.openSingleDataItemWindows)
                {
                    if (sw == this)
                    {
                        // Breaking straight after Remove is required, because changing a List
                        // during foreach throws on the next step.
                        _ = this.openSingleDataItemWindows.Remove(sw);
                        break;
                    }
                }

            }
        }

    }
}
