//
// Screen which shows the live values of the data items of a data set.
//

using System;
using System.Collections.Generic;
using Diagnostic_Tool.Controls;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Data_Item_Display_Screen.xaml
    /// </summary>
    public partial class Data_Item_Display_Screen : Base_Screen
    {
        private Dictionary<int, DataItem> rows = new Dictionary<int, DataItem>();
        private List<SingleDataItemWindow> openSingleDataItemWindows = new List<SingleDataItemWindow>();
        /// <summary>
        /// The vehicle the readings were started on; null while nothing is being read.
        /// </summary>
        private Vehicle readingVehicle;

        public Data_Item_Display_Screen()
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
        /// Starts reading the given data items from the vehicle. A row is added for each item
        /// when its first value arrives.
        /// </summary>
        public void StartScreen(List<int> dataItemIds)
        {
            App.Log.Debug("Data_Item_Display_Screen.StartScreen " + DataSetName);

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Data_Sets_Screen;
            vehicleSelected.Description = App.Instance.Vehicle.Description;
            title.Description = App.Instance.DataLayerObj.GetDescriptionByTagName(DataSetName, DataSetName);

            rows.Clear();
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
                DataItem row;
                if (!rows.TryGetValue(did.Id, out row))
                {
                    row = new DataItem(did.Id, did.Name, did.DefaultUnit, did, w => openSingleDataItemWindows.Add(w));
                    row.nameTagText.Text = App.Instance.DataLayerObj.GetDescriptionByTagName(did.Name, did.Name);
                    rows[did.Id] = row;
                    pnlDataItems.Children.Add(row);
                }
                row.defaultUnitText.Text = did.ConvertedUnitString(App.Instance.DataLayerObj);
                row.SetDataItemText(did.UnitsConvertedValueString(App.Instance.DataLayerObj));
                foreach (SingleDataItemWindow w in openSingleDataItemWindows.ToArray())
                {
                    w.UpdateDataItemValue(did);
                }
            }));
        }
    }
}
