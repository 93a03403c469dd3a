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
    public partial class Data_Item_Display_Screen : Data_Item_Live_Screen
    {
        private Dictionary<int, DataItem> rows = new Dictionary<int, DataItem>();
        private List<SingleDataItemWindow> openSingleDataItemWindows = new List<SingleDataItemWindow>();

        public Data_Item_Display_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The pop-out windows of this screen's rows that are open; a window leaves it when it closes.
        /// </summary>
        public List<SingleDataItemWindow> OpenSingleDataItemWindows
        {
            get { return openSingleDataItemWindows; }
        }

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
            StartReading(dataItemIds);
        }

        protected override void ShowReading(DataItemDescriptor did)
        {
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
                if (w.SingleDataItemDescriptor.Id == did.Id)
                {
                    w.UpdateDataItemValue(did);
                }
            }
        }
    }
}
