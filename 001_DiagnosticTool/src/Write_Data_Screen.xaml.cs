//
// Screen which lets the user write values into the ECU.
//

using System;
using System.Collections.Generic;
using System.Threading;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle.ECU;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Write_Data_Screen.xaml
    /// </summary>
    public partial class Write_Data_Screen : Base_Screen
    {
        public Write_Data_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lists the ECM's identification values that the access level may see, each with its
        /// current value, as rows that write it back. Runs again after a value was written.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Write_Data_Screen.StartScreen");

            // Set the return screen
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;

            title.Description = Properties.Resources.WriteData;
            lvWriteData.Items.Clear();
            IECU ecm = App.Instance.Vehicle.ECM;
            List<object[]> ids = App.Instance.Vehicle.GetAllECUID_Ids();
            int accessLevel = App.Instance.AccessLevel;
            // The values are read from the ECU off the UI thread; the rows are added on it.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, string> values = ecm.EcuId.GetECUIDList(accessLevel, true);
                    var rows = new List<object[]>();
                    foreach (object[] id in ids)
                    {
                        // [name, value, tag] of the field; the ECM writes only its own fields
                        object[] field = (int)id[0] == ecm.ECUDBIdentifier ? ecm.EcuId.GetECUIDNameAndValueById((int)id[1]) : null;
                        if (field != null && values.ContainsKey((string)field[2]))
                        {
                            // EFI_ECU row of the field: [6] its data length
                            int length = Convert.ToInt32(App.Instance.DataLayerObj.GetEcuIdRow((int)id[1])[6]);
                            rows.Add(new object[] { id[1], field[2], length, values[(string)field[2]] });
                        }
                    }
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        lvWriteData.Items.Clear();
                        foreach (object[] row in rows)
                        {
                            lvWriteData.Items.Add(new WriteDataListViewItem((int)row[0], (string)row[1], (int)row[2], (string)row[3]));
                        }
                    }));
                }
                catch (Exception ex)
                {
                    App.Log.ErrorException("Write_Data_Screen: unable to read the identification values", ex);
                }
            });
        }
    }
}
