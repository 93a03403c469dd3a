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
    public partial class Data_Item_Gauges_Display_Screen : Data_Item_Live_Screen
    {
        private Dictionary<int, DataItemGauge> gauges = new Dictionary<int, DataItemGauge>();

        public Data_Item_Gauges_Display_Screen()
        {
            InitializeComponent();
        }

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
            StartReading(dataItemIds);
        }

        protected override void ShowReading(DataItemDescriptor did)
        {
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
        }
    }
}
