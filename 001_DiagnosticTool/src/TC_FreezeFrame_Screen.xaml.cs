using Diagnostic_Tool.Controls;
using Diagnostic_Tool.Screens;
using PRIVIVANVehicle;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool
{
    public partial class TC_FreezeFrame_Screen : Base_Screen
    {
        #region Private Fields

        private TroubleCode mTroubleCode;

        #endregion Private Fields

        #region Public Constructors

        public TC_FreezeFrame_Screen()
        {
            InitializeComponent();
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Set up screen for given trouble code and trouble code description
        /// </summary>
        /// <param name="code">Trouble code to display freeze frame data for</param>
        /// <param name="description">Description of trouble code</param>
        public void Setup(TroubleCode code, string description)
        {
            App.Log.Debug("Setup");

            // Back from this screen always returns to the trouble code list, whatever screen
            // opened it.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Trouble_Codes_Screen;

            // Setup the vehicle description area
            ucVehicleSelected.Description = App.Instance.Vehicle.Description;

            // Store the trouble code and display
            mTroubleCode = code;
            label_TC_Description.Description = code.CodeNumber + ": " + description;

            // Clearing first stops the previous code's readings from staying visible if this read
            // fails.
            lvFreezeFrame.ItemsSource = null;

            // Read record 0
            ReadFreezeFrameData(0);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Reveal data for freeze frame for record specified
        /// </summary>
        /// <param name="recordNumber">Freeze frame record occurrence number. e.g. 0 - first, 1 - second</param>
        private void ReadFreezeFrameData(int recordNumber)
        {
            try
            {
                // Do the query
                List<FreezeFrameItem> items = App.Instance.Vehicle.ECM.GetDTCSnapshotRecord(recordNumber, mTroubleCode);

                // A null or empty result is treated as a failed read for that occurrence.
                if ((items == null) || (items.Count == 0))
                {
                    // request fail
                    if (recordNumber == 0)
                    {
                        // no record 0 - exit - shouldn't happen
                        MessageBox.Show(Diagnostic_Tool.Properties.Resources.CouldNotRetrieveFreezeFrame,
                            Diagnostic_Tool.Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        // Record 0 is the first occurrence, so if it is missing there is nothing
                        // to show and the screen leaves.
                        App.Instance.ScreenManager.GoBack();
                        return;
                    }

                    // Show message
                    MessageBox.Show(Diagnostic_Tool.Properties.Resources.CouldNotRetrieveFreezeFrameRecordNumber + " " + (recordNumber + 1).ToString(),
                                Diagnostic_Tool.Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Resetting to index 0 re-enters cmbRecordNumber_SelectionChanged and reloads
                    // record 0, so the list always returns to a record that exists.
                    cmbRecordNumber.SelectedIndex = 0;
                    return;
                }

                List<Controls.FreezeFrameDataItem> frameItems = new List<Controls.FreezeFrameDataItem>(items.Count);

                foreach (var item in items)
                {
                    Controls.FreezeFrameDataItem ffd = new Controls.FreezeFrameDataItem(item.Id, item.NameTag, item.DefaultUnit, item);

                    ffd.tbDescription.Text = item.Name;
                    ffd.tbValue.Text = item.Value;

                    string desc = "";
                    try
                    {
                        // Try to get the tag description
                        desc = App.Instance.DataLayerObj.GetDescriptionByTagName(item.DefaultUnit, item.DefaultUnit);

                    }
                    catch
                    {
                    }

                    // Only a null result falls back to the raw unit; an empty string from the
                    // lookup is shown as it is.
                    if (desc == null)
                        desc = item.DefaultUnit;

                    ffd.tbUnits.Text = desc;
                    frameItems.Add(ffd);
                }
                lvFreezeFrame.ItemsSource = frameItems;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, so the list keeps whatever it held before.
                App.Log.DebugException("ReadFreezeFrameData", ex);
            }
        }

        /// <summary>
        /// Event handler for Record Number combo box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmbRecordNumber_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int selectedRecord = cmbRecordNumber.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, which must not be sent as a record
            // number.
            if (selectedRecord >= 0)
            {
                // Fetch and display
                ReadFreezeFrameData(selectedRecord);
            }
        }

        #endregion Private Methods
    }
}
