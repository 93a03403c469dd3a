//
// Base of the two screens which show the live values of the data items of a data set (as a list
// and as gauges).
//

using System;
using System.Collections.Generic;
using PRIVIVANVehicle;

namespace Diagnostic_Tool.Screens
{
    /// <summary>
    /// Reads the data items of a data set from the vehicle while the screen is shown and hands each
    /// reading to ShowReading on the UI thread.
    /// </summary>
    public abstract class Data_Item_Live_Screen : Base_Screen
    {
        /// <summary>
        /// The vehicle the readings were started on; null while nothing is being read.
        /// </summary>
        private Vehicle readingVehicle;

        /// <summary>
        /// Name of the data set on display.
        /// </summary>
        public string DataSetName { get; set; }

        /// <summary>
        /// File of the data set on display; empty for the built-in sets.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// Starts reading the given data items from the selected vehicle.
        /// </summary>
        protected void StartReading(List<int> dataItemIds)
        {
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
        /// Shows one new reading (UI thread).
        /// </summary>
        protected abstract void ShowReading(DataItemDescriptor did);

        /// <summary>
        /// Called by the vehicle, off the UI thread, for each new reading.
        /// </summary>
        private void DataItemsChanged(Object sender, DataItemDescriptor did)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (readingVehicle != null)
                {
                    ShowReading(did);
                }
            }));
        }
    }
}
