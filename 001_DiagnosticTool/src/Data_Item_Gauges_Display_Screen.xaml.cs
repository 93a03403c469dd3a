//
// Screen which shows the live values of the data items of a data set as gauges.
//

using System;
using System.Collections.Generic;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Data_Item_Gauges_Display_Screen.xaml
    /// </summary>
    public partial class Data_Item_Gauges_Display_Screen : Base_Screen
    {
        private Dictionary<int, DataItemGauge> gauges = new Dictionary<int, DataItemGauge>();
        /// <summary>
        /// The vehicle the readings were started on; null while nothing is being read.
        /// </summary>
        private Vehicle readingVehicle;

        public Data_Item_Gauges_Display_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Name of the data set on display.
        /// </summary>
        public string DataSetName { get; set; }

        /// <summary>
        /// File of the data set on display; empty for the built-in sets.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// Starts reading the given data items from the vehicle. A gauge is added for each item
        /// when its first value arrives.
        /// </summary>
        public void StartScreen(List<int> dataItemIds)
        {
            App.Log.Debug("Data_Item_Gauges_Display_Screen.StartScreen " + DataSetName);

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Data_Sets_Screen;
            vehicleSelected.Description = App.Instance.Vehicle.Description;
            title.Description = App.Instance.DataLayerObj.GetDescriptionByTagName(DataSetName, DataSetName);

            gauges.Clear();
            pnlDataItems.Children.Clear();
            readingVehicle = App.Instance.Vehicle;
            readingVehicle.startGettingDataItems(dataItemIds, DataItemsChanged);
        }

        /// <summary>
        /// Stops reading the data items; called by ScreenManager.ScreenChanged.
        /// </summary>
        public void StopScreen()
        {
            if (readingVehicle != null)
            {
                readingVehicle.stopGettingDataItems();
                readingVehicle = null;
            }
        }

        /// <summary>
        /// Called by the vehicle, off the UI thread, for each new reading.
        /// </summary>
        private void DataItemsChanged(Object sender, DataItemDescriptor did)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (readingVehicle == null)
                {
                    return;
                }
                DataItemGauge gauge;
                if (!gauges.TryGetValue(did.Id, out gauge))
                {
                    gauge = new DataItemGauge(did.Id, did.Name, did.DefaultUnit);
                    gauge.nameText.Text = App.Instance.DataLayerObj.GetDescriptionByTagName(did.Name, did.Name);
                    gauges[did.Id] = gauge;
                    pnlDataItems.Children.Add(gauge);
                }
                gauge.valueName.Text = did.UnitsConvertedValueString(App.Instance.DataLayerObj);
                gauge.unitText.Text = did.ConvertedUnitString(App.Instance.DataLayerObj);
            }));
        }
    }
}
