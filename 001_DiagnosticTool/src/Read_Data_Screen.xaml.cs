/*
 * Fills a list of ECU identification entries for the selected vehicle on a thread-pool worker,
 * while a cancel window is shown and Back is disabled. StartScreen resets the list and queues the
 * worker. The worker first fetches the id pairs, retrying up to three times until one entry has a
 * non-empty value. It then posts one row per matched entry to the UI dispatcher, and finally looks
 * for one ECU by a fixed tag and value and posts four data-item rows from it. The worker and the
 * UI share busyBuildingList and userCancelled, and the worker checks userCancelled between ECUs
 * and entries and returns early when it is set.
 */
using Diagnostic_Tool.Controls;
using PRIVIVANVehicle.ECU;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using PRIVIVAN.DNL2.Core;
namespace Diagnostic_Tool
{
    public partial class Read_Data_Screen : Screens.Base_Screen
    {
        /// <summary>
        /// Set by StartScreen before the build is queued and cleared by the worker when it ends,
        /// so a second StartScreen while a build is running returns without clearing the list or
        /// opening another cancel window.
        /// </summary>
        private bool busyBuildingList;
        /// <summary>
        /// Written by UserCancelled on the UI thread and read by the worker between ECU checks.
        /// StartScreen resets it to false before each build, so an earlier cancel does not stop the
        /// new one.
        /// </summary>
        private bool userCancelled;
        /// <summary>
        /// Cancel window shown for the whole build. It is replaced on each build start and closed
        /// either by Start_the_screen after a normal finish or by the error handler.
        /// </summary>
        private CancelMessageWindow cw;
        public Read_Data_Screen()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Asks the worker to stop, which clears the busy flag as it ends, so the next StartScreen
        /// cannot start a build beside it; then re-enables Back and navigates back as if the user
        /// had pressed it.
        /// </summary>
        public override void UserCancelled()
        {
            this.userCancelled = true;
            base.UserCancelled();
            this.Back.IsEnabled = true;
            App.Instance.ScreenManager.BackAllowed = true;
            // Calls the Back button's click handler directly with a null event argument, so
            // navigation follows the same path as a real click.
            this.Back.btnBack_Click(this, null);
        }
        public override void StartScreen()
        {
            App.Log.Debug("Enter ReadData Screen Start");
            // Back from this screen leads to the menu; this is set on every entry, even when a
            // build is already running.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            this.VehicleSelected.Description = App.Instance.Vehicle.Description;
            // A build already running keeps its list and window; only the back target and vehicle
            // description are refreshed.
            if (this.busyBuildingList)
            {
                return;
            }
            // ItemsSource is cleared before Items.Clear because a WPF ItemsControl throws if Items
            // is changed while an ItemsSource is set; the worker later adds rows through Items.
            this.listData.ItemsSource = null;
            this.listData.Items.Clear();
            // Back stays disabled, both on the button and in the screen manager, until the worker
            // ends, fails or the user cancels.
            this.Back.IsEnabled = false;
            App.Instance.ScreenManager.BackAllowed = false;
            this.userCancelled = false;
            this.cw = new CancelMessageWindow(Diagnostic_Tool.Properties.Resources.GettingECUIDInfo, this);
            this.cw.Show();
            // Set before queuing, so a repeated StartScreen returns above until this build ends.
            this.busyBuildingList = true;
            // Build ECUID List
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                List<object[]> list = null;
                try
                {
                    // Makes at most three passes. A pass ends early once any matched entry returns
                    // a value that still has characters after dots are removed: "1.2" gives "12"
                    // and stops the retries, while "..." gives "" and leads to another pass.
                    int attempt = 0;
                    bool keepTrying = true;
                    while (keepTrying && attempt < 3)
                    {
                        App.Log.Debug("Try to get Ids ");
                        list = App.Instance.Vehicle.GetAllECUID_Ids();
                        // A null list aborts the whole build through the catch below, which shows
                        // the error and re-enables Back.
                        if (list == null)
                        {
                            this.busyBuildingList = false;
                            throw new Exception("Unable to get data");
                        }
                        // Refreshes the id list of each ECU of the checked engine type at the
                        // current access level before values are read from it.
                        foreach (IECU vehicleEcu in App.Instance.Vehicle.ECUs)
                        {
                            if (vehicleEcu.EngineType == EngineType.Thor_3014)
                            {
                                vehicleEcu.EcuId.GetECUIDList(App.Instance.AccessLevel, true);
                            }
                        }
                        foreach (object[] idEntry in list)
                        {
                            foreach (IECU vehicleEcu in App.Instance.Vehicle.ECUs)
                            {
                                // Each entry is an object array: its first element is matched
                                // against the ECU's database identifier and its second is the id
                                // passed to the lookup. Both are unboxed as int, so an element of
                                // another type throws into the catch below.
                                if ((int)idEntry[0] == vehicleEcu.ECUDBIdentifier)
                                {
                                    // The returned array is read as name at index 0, value at
                                    // index 1 and tag at index 2, as the log line and the later
                                    // rows use them.
                                    object[] nameAndValue = vehicleEcu.EcuId.GetECUIDNameAndValueById((int)idEntry[1]);
                                    App.Log.Debug("Got Id:" + ((nameAndValue[0] == null) ? "" : nameAndValue[0].ToString()) + " VerHex:" + ((nameAndValue[2] == null) ? "" : nameAndValue[2].ToString()) + " ver:" + ((nameAndValue[1] == null) ? "" : nameAndValue[1].ToString()));
                                    if (nameAndValue[1] != null && nameAndValue[1].ToString().Replace(".", string.Empty).Length > 0)
                                    {
                                        // The break leaves only the ECU loop; the check after that
                                        // loop leaves the entry loop, and keepTrying being false
                                        // ends the while.
                                        keepTrying = false;
                                        break;
                                    }
                                }
                                if (this.userCancelled)
                                {
                                    this.busyBuildingList = false;
                                    return;
                                }
                            }
                            if (!keepTrying)
                            {
                                break;
                            }
                        }
                        // If all three passes find no value, the loop ends and the last fetched
                        // list is still used below.
                        attempt++;
                    }
                }
                catch (Exception ex)
                {
                    string errs = "Unable to build ECUID list \n" + ex.Message;
                    App.Log.ErrorException("Unable to build ECUID list", ex);
                    // UI work is posted to the dispatcher because this code runs on a pool thread;
                    // errs is built beforehand and captured by the delegate.
                    base.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        this.cw.Close();
                        MessageBox.Show(errs, Diagnostic_Tool.Properties.Resources.AppTitle);
                        this.Back.IsEnabled = true;
                        App.Instance.ScreenManager.BackAllowed = true;
                    }));
                    this.busyBuildingList = false;
                    return;
                }
                if (this.userCancelled)
                {
                    this.busyBuildingList = false;
                    return;
                }
                // Every entry that matches an ECU queues its own dispatcher call, so rows are
                // added in list order. A failure for one entry is logged and the loop moves on to
                // the next.
                foreach (object[] idEntry in list)
                {
                    if (this.userCancelled)
                    {
                        this.busyBuildingList = false;
                        return;
                    }
                    try
                    {
                        foreach (IECU vehicleEcu in App.Instance.Vehicle.ECUs)
                        {
                            if ((int)idEntry[0] == vehicleEcu.ECUDBIdentifier)
                            {
                                object[] IDInfo = vehicleEcu.EcuId.GetECUIDNameAndValueById((int)idEntry[1]);
                                // The foreach variables are fresh on each iteration, so each
                                // posted delegate sees its own IDInfo and vehicleEcu.
                                base.Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    try
                                    {
                                        App.Log.Debug("Add Id:" + ((IDInfo[0] == null) ? "" : IDInfo[0].ToString()) + " VerHex:" + ((IDInfo[2] == null) ? "" : IDInfo[2].ToString()) + " ver:" + ((IDInfo[1] == null) ? "" : IDInfo[1].ToString()));
                                        bool writable = false;
                                        // A row is editable only when the tag equals one of four
                                        // fixed tags, the access level is above 1 and the ECU has
                                        // the checked engine type; every other row is read-only. A
                                        // null tag throws here, and the catch skips just that row.
                                        if (IDInfo[2].Equals("WRITABLE_TAG_1") || IDInfo[2].Equals("WRITABLE_TAG_2") || IDInfo[2].Equals("WRITABLE_TAG_3") || IDInfo[2].Equals("WRITABLE_TAG_4"))
                                        {
                                            if (App.Instance.AccessLevel > 1)
                                            {
                                                if (vehicleEcu.EngineType == EngineType.Thor_3014)
                                                {
                                                    writable = true;
                                                }
                                            }
                                        }
                                        if (writable)
                                        {
                                            // Dots are removed from the shown value and a null
                                            // value shows as empty; for example, "01.02.03" shows
                                            // as "010203".
                                            this.listData.Items.Add(new ECUIDWritableItem { ItemName = (string)IDInfo[0], ItemValue = ((string)IDInfo[1] ?? "").Replace(".", ""), TagName = (string)IDInfo[2] });
                                        }
                                        else
                                        {
                                            this.listData.Items.Add(new ECUIDItem { ItemName = (string)IDInfo[0], ItemValue = ((string)IDInfo[1] ?? "").Replace(".", ""), TagName = (string)IDInfo[2] });
                                        }
                                    }
                                    catch (Exception exItem)
                                    {
                                        App.Log.DebugException("Unable to add ECUID item", exItem);
                                    }
                                }));
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        App.Log.ErrorException("Unable to build ECUID list from " + idEntry[1].ToString(), ex2);
                    }
                }
                // Finds the first ECU whose entry has the fixed tag and a value containing the
                // fixed digit string. If none matches, ecu stays null and no extra rows are added.
                IECU ecu = null;
                foreach (object[] idEntry in list)
                {
                    try
                    {
                        foreach (IECU vehicleEcu in App.Instance.Vehicle.ECUs)
                        {
                            if ((int)idEntry[0] == vehicleEcu.ECUDBIdentifier)
                            {
                                object[] nameAndValue = vehicleEcu.EcuId.GetECUIDNameAndValueById((int)idEntry[1]);
                                // The length check guards index 2. Equals is called on the tag
                                // itself, so a null tag throws, and that entry is logged and
                                // skipped.
                                if (nameAndValue != null && nameAndValue.Length > 2 && nameAndValue[2].Equals("00B00000000000000001"))
                                {
                                    if (nameAndValue[1].ToString().Contains("6172"))
                                    {
                                        ecu = vehicleEcu;
                                        break;
                                    }
                                }
                            }
                            if (this.userCancelled)
                            {
                                this.busyBuildingList = false;
                                return;
                            }
                        }
                        if (ecu != null)
                        {
                            break;
                        }
                    }
                    catch (Exception ex3)
                    {
                        App.Log.ErrorException("Unable to build ECUID list from " + idEntry[1].ToString(), ex3);
                    }
                }
                try
                {
                    if (ecu != null)
                    {
                        // The four values are read here on the worker, and only the finished
                        // strings are handed to the dispatcher.
                        string version = ecu.GetDataItemValueByDescription("Software Version", App.Instance.AccessLevel);
                        string hardware = ecu.GetDataItemValueByDescription("Hardware Version", App.Instance.AccessLevel);
                        string serial = ecu.GetDataItemValueByDescription("customer Serial Number", App.Instance.AccessLevel);
                        string fingerprint = ecu.GetDataItemValueByDescription("Factory Part Number", App.Instance.AccessLevel);
                        App.Log.Debug("Got version " + version);
                        App.Log.Debug("Got harware " + hardware);
                        App.Log.Debug("Got serial " + serial);
                        App.Log.Debug("Got fingerprint " + fingerprint);
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            try
                            {
                                // Each row's label comes from the data layer by tag name, with the
                                // tag name itself also passed as the second argument.
                                this.listData.Items.Add(new ECUIDItem { ItemName = App.Instance.DataLayerObj.GetDescriptionByTagName("Software Version", "Software Version"), ItemValue = version, TagName = "Software Version" });
                                this.listData.Items.Add(new ECUIDItem { ItemName = App.Instance.DataLayerObj.GetDescriptionByTagName("Hardware Version", "Hardware Version"), ItemValue = hardware, TagName = "Hardware Version" });
                                this.listData.Items.Add(new ECUIDItem { ItemName = App.Instance.DataLayerObj.GetDescriptionByTagName("customer Serial Number", "customer Serial Number"), ItemValue = serial, TagName = "customer Serial Number" });
                                this.listData.Items.Add(new ECUIDItem { ItemName = App.Instance.DataLayerObj.GetDescriptionByTagName("Factory Part Number", "Factory Part Number"), ItemValue = fingerprint, TagName = "Factory Part Number" });
                            }
                            catch (Exception exFingerprint)
                            {
                                App.Log.DebugException("Unable to add fingerprint items", exFingerprint);
                            }
                        }));
                    }
                }
                catch (Exception ex5)
                {
                    App.Log.ErrorException("Unable to build fingerprint list", ex5);
                }
                // Cleared before the close is posted; Start_the_screen runs later on the UI
                // thread.
                this.busyBuildingList = false;
                base.Dispatcher.BeginInvoke(new Action(this.Start_the_screen));
            });
        }
        /// <summary>
        /// Runs on the UI thread after a build that was neither cancelled nor failed. It closes the
        /// window held in cw at that time and restores Back on both the button and the screen
        /// manager.
        /// </summary>
        private void Start_the_screen()
        {
            this.cw.Close();
            this.Back.IsEnabled = true;
            App.Instance.ScreenManager.BackAllowed = true;
        }
    }
}
