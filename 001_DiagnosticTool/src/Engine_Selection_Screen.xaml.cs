/*
 * Lets the user choose an engine model from a combo box, or detect it through the connected
 * device, and then builds the app-wide Vehicle and moves on to the ECU update check or the menu.
 * StartScreen fills modelList and the combo box. Combo index i+1 always maps to modelList row i,
 * because entry 0 is the prompt. AutoDetect_Click runs determineSearchPriority on a thread-pool
 * worker, which repeatedly disposes and recreates App.Instance.Vehicle with probe ids; results
 * come back to the UI through Dispatcher.BeginInvoke, and an unknown engine is sent to online
 * identification. userCancelled, gotArduinoResponse, serialNumberRead and waitWindow are shared
 * between the UI thread and the workers.
 */
namespace Diagnostic_Tool {
    using Diagnostic_Tool.Properties;
    using Diagnostic_Tool.Screens;
    using PRIVIVAN;
    using PRIVIVAN.Tool;
    using PRIVIVANVehicle;
    using PRIVIVANVehicle.ECU;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for Engine_Selection_Screen.xaml
    /// </summary>
    public partial class Engine_Selection_Screen : Base_Screen {
        /// <summary>
        /// Each handler that re-enables the controls sets AutoDetect.IsEnabled from this value, so
        /// false keeps the button off on every path, and StartScreen also picks the disabled label
        /// text.
        /// </summary>
        readonly bool allowAutoDetect = true; // when enabled lets the user try to detect the engine automatically

        /// <summary>
        /// Set by UserCancelled on the UI thread and polled by determineSearchPriority on the
        /// worker between probes and sleeps. It is reset to false in StartScreen, at the start of
        /// each search, and when a detection result is applied.
        /// </summary>
        bool userCancelled;
        /// <summary>
        /// Created for each auto-detect run and left open until the run ends; it is closed by the
        /// worker's result callback, by IdentifyEngineResult, or by IdentifyEngineError, whichever
        /// finishes that run.
        /// </summary>
        CancelMessageWindow waitWindow = null;

        /// <summary>
        /// Filtered rows from startScreenHelper, each as [vehicle id, product line, model year,
        /// brand tag, model name, comm type, image path]. Column 0 is matched against detected ids,
        /// column 4 is the combo text and default configuration, column 5 is the comm type, and
        /// column 6 is the picture.
        /// </summary>
        List<object[]> modelList;
        /// <summary>
        /// Becomes true once any probe gets a serial number back. It decides whether phases two and
        /// three of determineSearchPriority run, and whether the search ends with -4.
        /// </summary>
        bool gotArduinoResponse;
        // The serial number the first detection phase read; online identification sends it.
        string serialNumberRead;

        /// <summary>
        /// Created on a worker thread in CheckForUpdate with CheckForECUUpdateResult and
        /// CheckForECUUpdateError as its callbacks.
        /// </summary>
        CheckForECUUpdate checkForECUUpdate;

        /// <summary>
        /// Created on a worker thread in IdentifyEngineScreen with IdentifyEngineResult and
        /// IdentifyEngineError as its callbacks.
        /// </summary>
        IdentifyEngine identifyEngine;

        public Engine_Selection_Screen() {
            this.InitializeComponent();
        }

        /// <summary>
        /// The worker only checks the flag between probes, so a probe that is already running
        /// finishes before the search returns -2. Model and Continue are usable again at once, so
        /// the user can pick a model by hand while the worker winds down.
        /// </summary>
        public override void UserCancelled() {
            this.userCancelled = true;
            base.UserCancelled();
            this.Model.IsEnabled = true;
            this.Continue.IsEnabled = true;
            // AutoDetect is enabled again by the detection worker once it has seen the cancel, so
            // a second detection cannot start beside it.
        }

        /// <summary>
        /// Rebuilds the list on every entry to the screen and releases any Vehicle left over from a
        /// previous screen, so a later probe or GotoMenuScreen starts without one.
        /// </summary>
        public override void StartScreen() {

            this.startScreenHelper();

            this.userCancelled = false;
            this.AutoDetect.IsEnabled = this.allowAutoDetect;
            if (this.AutoDetect.IsEnabled) {
                this.AutoDetect_Text.Text = Properties.Resources.AutoIdentify;
            } else {
                this.AutoDetect_Text.Text = Properties.Resources.AutoIdentifyDisabled;
            }
            if (App.Instance.Vehicle != null) {
                // clear last Vehicle so it will be cleaned up and not stepping on USB port
                App.Instance.Vehicle.Dispose();
                App.Instance.Vehicle = null;
            }

            // After startScreenHelper, a selection above 0 means the last used vehicle was
            // restored, so the user can continue without choosing again.
            if (this.Model.SelectedIndex > 0) {
                this.Continue.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fills the model list and selects the last used vehicle
        /// </summary>
        private void startScreenHelper() {
            App.Log.Debug("Entering Engine_Selection_Screen startScreenHelper()");

            // Maps the app access level to the level used for the list and image queries: a level
            // of 3 or more gives 4, and anything lower gives 3. For example, 1 gives 3, 3 gives 4,
            // and 5 gives 4.
            int accessLevel = 3;
            if (App.Instance.AccessLevel >= 3) {
                accessLevel = 4;
            } else {
                accessLevel = 3;
            }

            // try to parse last search date into a proper format
            string currentDate = DateTime.Now.ToString("yyyy-MM-dd");
            // Read only when the stored date parses; if the parse fails it stays false, so genset
            // rows are hidden on that run.
            bool updateViaStringPath = false;

            // On success the stored LastSearchDate, not today, is passed to the vehicle query. A
            // missing key makes the dictionary indexer throw, and a value not in yyyy-MM-dd form
            // makes ParseExact throw. In both cases the catch stores today's date and assigns the
            // dictionary back through the PreferencesDict setter.
            try {
                DateTime lastDate = DateTime.ParseExact(PreferencesManager.ManagerObj.PreferencesDict["LastSearchDate"], "yyyy-MM-dd",
                                           System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.None);
                currentDate = lastDate.ToString("yyyy-MM-dd");
                updateViaStringPath = PreferencesManager.ManagerObj.GetBool("TestUpdateViaStringPath");
            } catch {
                Dictionary<String, String> d = PreferencesManager.ManagerObj.PreferencesDict;
                d["LastSearchDate"] = currentDate;
                PreferencesManager.ManagerObj.PreferencesDict = d;
            }

            // The rows come as ProductLine, vehicle id, ModelYear, Model, BrandTag; they are put in the
            // order this screen reads, with comm type 1 (as the probes use) and the vehicle's picture.
            List<object[]> list = App.Instance.DataLayerObj.GetAllVehiclesSorted(accessLevel, currentDate)
                .Select(r => new object[] { r[1], r[0], r[2], r[4], r[3], 1,
                    App.Instance.DataLayerObj.GetImagePathFromVehicleId(Convert.ToInt32(r[1]), accessLevel) ?? "" }).ToList();
            // Rows from the query are already reordered to the column layout described at
            // modelList, with comm type 1 and an empty image path when the lookup returns null.
            modelList = new List<object[]>();

            // Drops every row whose model name contains the standard-configuration marker. It also
            // drops rows whose name contains "(genset)" unless TestUpdateViaStringPath is on. The
            // kept rows stay in query order.
            foreach (object[] o in list) {
                if (!o[4].ToString().Contains("DNL2 Standard Configuration")) {
                    if (!updateViaStringPath) {
                        if (o[4].ToString().Contains("(genset)")) {
                            continue;
                        }
                    }
                    modelList.Add(o);
                }
            }

            // Clearing the items sets SelectedIndex to -1, which raises Model_SelectionChanged
            // with an index that neither branch handles.
            this.Model.Items.Clear();
            this.Model.Items.Add(Properties.Resources.SelectModel);
            // Index 0 raises Model_SelectionChanged, which disables Continue and hides the picture
            // until a model is chosen.
            this.Model.SelectedIndex = 0;

            // Rows with the marker were already left out of modelList, so every row adds exactly
            // one entry and the offset of one between combo and list holds.
            foreach (object[] o in modelList) {
                if (!o[4].ToString().Contains("DNL2 Standard Configuration")) {
                    this.Model.Items.Add(o[4].ToString());
                }
            }
            /* start last selected code */

            try {
                // A missing or non-numeric setting yields 0, and the prompt stays selected unless
                // some row has id 0.
                int.TryParse(Settings.Default.LastVehicleId, out int lastSelectedVehicleId);
                App.Log.Trace("Last Vehicle Id from Settings " + lastSelectedVehicleId);
                // A stored id of 50 is looked up as 29; getMatchingModel applies the same mapping
                // to detected ids.
                if (lastSelectedVehicleId == 50) {
                    lastSelectedVehicleId = 29;
                }
                // The first row with a matching id wins. Setting SelectedIndex raises
                // Model_SelectionChanged, which enables Continue and shows the picture. A
                // non-numeric id column makes int.Parse throw, and the catch shows the message
                // box.
                for (int i = 0; i < modelList.Count; i++) {
                    if (int.Parse(modelList[i][0].ToString()) == lastSelectedVehicleId) {
                        this.Model.SelectedIndex = i + 1;
                        break;
                    }
                }

            } catch (Exception e) {
                MessageBox.Show(e.Message, Properties.Resources.AppTitle);
            }

            /* end Last Selected Code */
        }

        /// <summary>
        /// Model_SelectionChanged()
        /// 
        /// Event handler for when the combo box selection changes
        /// sets background image for selection
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Model_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Selected index i+1 maps to modelList row i.
            int item = Model.SelectedIndex;
            if (item > 0) {
                Engine_Image.Visibility = System.Windows.Visibility.Visible;
                Continue.IsEnabled = true;
                int model = item - 1;
                String ImageName = modelList[model][6].ToString();
                // The existence check looks for the stored name in the entry assembly's folder. A
                // missing file, or an empty name (which makes the combined path the folder
                // itself), falls back to the default page image. The picture is then loaded
                // through a relative Images/ URI.
                if (!File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ImageName))) {
                    ImageName = "optigo_complete_page.jpg";
                }
                Engine_Image.Source = new BitmapImage(new Uri(@"Images/" + ImageName, UriKind.Relative));
            } else if (item == 0) {
                Continue.IsEnabled = false;
                String ImageName = "optigo_complete_page.jpg";
                // No Model Selected
                Uri pageUri = new Uri(@"Images/" + ImageName, UriKind.Relative);
                if (pageUri != null) {
                    if (Engine_Image != null) {
                        Engine_Image.Source = new BitmapImage(new Uri(@"Images/" + ImageName, UriKind.Relative));
                    }
                }
                Engine_Image.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Continue_Click()
        /// 
        /// Event handler for when Continue Button is clicked
        /// goes to next screen, implements user's choice of active Vehicle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Continue_Click(object sender, RoutedEventArgs e) {
            App.Log.Debug("Entering Engine_Selection_Screen.Continue_Click()");

            // The prompt or no selection does nothing. Any exception from GotoMenuScreen, such as
            // a failing Vehicle construction or an unparsable id, is logged and shown, and the
            // screen stays as it is.
            int item = Model.SelectedIndex;

            if (item > 0) {
                int model = item - 1;
                try {
                    GotoMenuScreen(model);
                } catch (Exception ex) {
                    App.Log.DebugException("Entering Engine_Selection_Screen.Continue_Click()", ex);
                    MessageBox.Show("Error: in GotoMenuScreen\n" + ex.Message, Properties.Resources.AppTitle);
                }
            }
        }

        /// <summary>
        /// AutoDetect_Click()
        /// This function will attempt to auto detect an engine when the 
        /// auto detect button is pressed.
        /// 
        /// The autodetect mechanism first tries to match the ECU serial number,
        /// then correlates model number and spec number in the database.
        /// 
        /// If that fails, the engine is identified online or the user is told
        /// that the engine could not be identified.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoDetect_Click(object sender, RoutedEventArgs e) {
            App.Log.Debug("Entering Engine_Selection_Screen.AutoDetect_Click()");

            // Detection needs the device, so this is checked on the UI thread before the wait
            // window or the worker is created.
            if (App.Instance.Tool.DeviceConnectionState != PRIVIVANTool.ConnectionStateChange.CONNECTED) {

                MessageBox.Show(
                        Properties.Resources.CannotAutoDetectDeviceDisconnected,
                        Properties.Resources.DeviceDisconnected);
                return;
            }

            App.Log.Debug("Entering Engine_Selection_Screen - Auto Select");

            // The wait window receives this screen. It stays open through the online
            // identification path and is closed only when the run ends.
            waitWindow = new CancelMessageWindow(Properties.Resources.DetectingEngine, this);
            waitWindow.Show();

            // Captured by the worker and by the dispatcher lambdas. It is written only on the
            // worker, before the lambdas that read it are queued.
            int currentSearch = -1;
            this.gotArduinoResponse = false;
            // Resetting to the prompt disables Continue through Model_SelectionChanged. The
            // explicit disables below keep a second detection or a manual continue from starting
            // while the worker holds the device.
            Model.SelectedIndex = 0;
            ((MainWindow)App.Instance.MainWindow).ShowStatusMessage(Properties.Resources.DetectingEngine);

            this.AutoDetect.IsEnabled = false;
            this.Model.IsEnabled = false;
            this.Continue.IsEnabled = false;

            // The probes block with multi-second sleeps, so they run off the UI thread. Every
            // control change from here goes back through Dispatcher.BeginInvoke.
            ThreadPool.QueueUserWorkItem(delegate {

                // Phase 0 - checks for USB 2 CAN and gets the arduino serial number
                currentSearch = this.determineSearchPriority();

                App.Log.Debug("End of CheckForUSB2Can2 Result currentSearch=" + currentSearch);
                // With TestUpdateViaStringPath off, both -3 and -6 just restore the controls
                // without any message. With it on, -3 goes to online identification and -6 falls
                // through to the service-ECU message below.
                if (!PreferencesManager.ManagerObj.GetBool("TestUpdateViaStringPath")) {
                    if (currentSearch == -3 || currentSearch == -6) {
                        Dispatcher.BeginInvoke(new Action(() => {
                            App.Log.Debug("Updating Engine_Selection_Screen with selected=" + currentSearch);
                            this.AutoDetect.IsEnabled = this.allowAutoDetect;
                            this.Continue.IsEnabled = true;
                            this.Model.IsEnabled = true;
                            ((MainWindow)App.Instance.MainWindow).ShowStatusMessage("");
                            this.waitWindow.Close();
                            this.userCancelled = false;
                            App.Log.Debug("Exiting Engine_Selection_Screen - User Autoselect");
                            App.Log.Debug("");
                        }));

                        return;
                    }
                }
                // Online identification leaves the wait window open and the controls disabled,
                // because IdentifyEngineResult or IdentifyEngineError restores them. For -3 the
                // serial sent is always "", since -3 only comes from phase two, which runs only
                // when phase one read nothing; for -4 it is the serial phase one read.
                if (currentSearch == -3 || currentSearch == -4) {
                    this.IdentifyEngineScreen(this.serialNumberRead);
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() => {
                    App.Log.Debug("Updating Engine_Selection_Screen with selected=" + currentSearch);
                    this.AutoDetect.IsEnabled = this.allowAutoDetect;
                    this.Continue.IsEnabled = true;
                    this.Model.IsEnabled = true;
                    ((MainWindow)App.Instance.MainWindow).ShowStatusMessage("");
                    this.waitWindow.Close();
                    this.userCancelled = false;

                    // A found row is shown in the combo box as index +1 and then opened. A result
                    // of -2, from a cancel or a failed database lookup, restores the controls with
                    // no message.
                    if (currentSearch >= 0) {
                        Model.SelectedIndex = currentSearch + 1;
                        GotoMenuScreen(currentSearch);
                        App.Log.Debug("Engine_Selection_Screen Selected Index=" + currentSearch);
                    } else {
                        App.Log.Debug("Engine_Selection_Screen Selected Index Not Determined");
                        if (currentSearch == (-1)) {
                            MessageBox.Show(
                                  Properties.Resources.CannotDetermineEngineModel,
                                  Properties.Resources.EngineUnknown);
                        } else if (currentSearch == (-6)) {
                            MessageBox.Show(
                                  Properties.Resources.ServiceECUIdentifiedMsg,
                                  Properties.Resources.ServiceECUIdentified);
                        }
                    }
                    App.Log.Debug("");
                }));
            });
        }

        /// <summary>
        /// determineSearchPriority()
        /// Phase 0
        /// Tries to detect the ECU serial number, then the model and spec number
        /// and finally the vehicle id of a generic connection.
        /// </summary>
        /// <returns>Index of model, -1 if no model found, -2 if cancelled, -3 if model and spec are unknown,
        /// -4 if a serial number was read without a matching model, -6 for a service ECU.</returns>
        private int determineSearchPriority() {
            // Runs in three phases. Phase one makes up to 3 probes with vehicle id 28 and matches
            // the returned serial by prefix. Phase two runs only if phase one heard nothing: it
            // probes with vehicle id 0x28 and looks up the model and spec numbers. Phase three
            // runs only if nothing has answered yet: it makes up to 5 probes with vehicle id 10.
            // Each retry waits 2 or 3 seconds, so phase one alone can take over 6 seconds.
            App.Log.Debug("Entering Engine_Selection_Screen determineSearchPriority()");
            int selected = -1;
            this.userCancelled = false;
            // Cleared so the online identification never sends a serial number left from an
            // earlier run.
            this.serialNumberRead = "";

            // First check ECU serial number
            for (int i = 0; i < 3; i++) {
                try {
                    // Each call disposes the previous probe Vehicle and creates a new one, so only
                    // one Vehicle holds the device at a time.
                    String serialNumber = logInAndCreateVehicle(28);
                    if (serialNumber != null) {
                        if (!serialNumber.Equals("")) {
                            this.gotArduinoResponse = true;
                            this.serialNumberRead = serialNumber;
                            selected = getMatchingModel(serialNumber);

                            // Only a matched model ends the loop early. A response that matches
                            // nothing is retried up to three times, each retry overwriting
                            // serialNumberRead, and ends as -4.
                            if (selected != -1) {
                                break;
                            }
                        }
                    }

                    if (userCancelled) {
                        return (-2);
                    }
                    // Cancel is checked both before and after the wait, so a cancel made during
                    // the sleep is seen before another probe starts.
                    Thread.Sleep(2000);
                    if (userCancelled) {
                        return (-2);
                    }
                } catch (Exception e) {

                    // selected is still -1 here, because any match breaks out first, so the caller
                    // reports an undetermined engine.
                    App.Log.DebugException("Exception in Engine_Selection_Screen determineSearchPriority", e);
                    return selected;
                }
            }

            if (userCancelled) {
                return -2;
            }

            // A serial number was read but no listed model starts with it; the caller hands
            // serialNumberRead to online identification.
            if (gotArduinoResponse && selected == -1) {
                return (-4);
            }

            // Second check model and spec number
            if (selected == -1 && gotArduinoResponse == false) {
                App.Log.Debug("SECOND SECOND Attempt using 0x28");

                for (int i = 0; i < 3; i++) {
                    try {
                        // Unlike phase one, any non-null serial number counts as an answer here,
                        // even an empty one.
                        String serialNumber = logInAndCreateVehicle(0x28);
                        if (serialNumber != null) {
                            this.gotArduinoResponse = true;

                            // Cleans the text read from the ECU: control characters are removed,
                            // non-ASCII characters turn into '?' through the ASCII round trip, and
                            // spaces are trimmed from both ends. For example, "  X7\0" becomes "
                            // X7" and then "X7".
                            String s2 = new string(App.Instance.Vehicle.ModelNumber.Where(c => !char.IsControl(c))
                                        .ToArray());
                            char[] trimChars = { (char)0x20, (char)0x00, (char)0x0A };
                            String ModelStr = System.Text.Encoding.ASCII.GetString
                                               (System.Text.Encoding.ASCII.GetBytes(s2)).Trim(trimChars);

                            s2 = new string(App.Instance.Vehicle.SpecNumber.Where(c => !char.IsControl(c))
                                        .ToArray());
                            String SpecStr = System.Text.Encoding.ASCII.GetString
                                               (System.Text.Encoding.ASCII.GetBytes(s2)).Trim(trimChars);

                            // An exact match on the service marker ends the search with -6 and
                            // leaves the probe Vehicle in place.
                            if (SpecStr.Equals("Service Device Identified")) {
                                App.Log.Debug("Attempt Arduino Service ECU");
                                return (-6);

                            }

                            try {
                                App.Log.Debug("Query for partial id:" + ModelStr + " Spec=" + SpecStr);
                                // A null result means the pair is unknown to the database, which
                                // gives -3. An id that matches no row of modelList leaves selected
                                // at -1 and lets the probe repeat.
                                String vehicleId = App.Instance.DataLayerObj.GetVehicleIdFromModelNumberAndSpec(ModelStr, SpecStr);
                                if (vehicleId != null) {
                                    // A non-numeric id parses to 0.
                                    int.TryParse(vehicleId, out int id);

                                    for (int j = 0; j < modelList.Count; j++) {
                                        if (id == int.Parse(modelList[j][0].ToString())) {
                                            App.Log.Debug("Found Matching Id in modelList:" + id.ToString());

                                            selected = j;
                                            break;

                                        }
                                    }
                                    if (selected > 0) {
                                        break;
                                    }
                                } else {
                                    // query didn't come back with a match so possible the user reflashed the ECU
                                    App.Log.Debug("Model and Spec not found in database indicating the user changed the model and Spec on the ECU");
                                    return (-3);
                                }

                            } catch (Exception e) {
                                // A failed lookup returns -2, which the caller handles like a
                                // cancel, without any message.
                                App.Log.DebugException("Trying with full number and got back exception", e);
                                return (-2);
                            }
                        }
                        if (userCancelled) {
                            return (-2);
                        }
                        Thread.Sleep(2000);
                        if (userCancelled) {
                            return -2;
                        }
                    } catch (Exception e) {

                        App.Log.DebugException("Exception in Engine_Selection_Screen determineSearchPriority", e);
                        return selected;
                    }
                }
            }

            if (userCancelled) {
                return (-2);
            }

            // Reached only when no probe has answered. This phase builds the Vehicle directly with
            // vehicle id 10 and an empty default configuration, then waits 3 seconds before
            // reading it.
            if (selected == -1 && gotArduinoResponse == false) {// looks like ECU not connected
                App.Log.Debug("Last Attempt using 0x2A");

                for (int i = 0; i < 5; i++) {
                    try {
                        if (App.Instance.Vehicle != null) {
                            // clear Vehicle before trying to create new one
                            App.Instance.Vehicle.Dispose();
                            App.Instance.Vehicle = null;
                        }
                        App.Instance.Vehicle = new Vehicle(App.Log, App.Instance.Tool, App.Instance.AccessLevel,
                                   App.Instance.DataLayerObj, VehicleID: 10, CommType: 1,
                                        DefaultConfiguration:"");

                        if (userCancelled) {
                            return (-2);
                        }
                        Thread.Sleep(3000);
                        if (userCancelled) {
                            return (-2);
                        }
                        // The ECM is cast to the specific engine ECU class to read its ECUIDs. An
                        // ECM of another type makes the cast throw, and the catch ends the search
                        // with the current result.
                        Dictionary<String, String> dict = ((ECU_Engine_Brivetia_MSE)App.Instance.Vehicle.ECM).ECUIDs;

                        String serialNumber = App.Instance.Vehicle.UniqueVehicleId;
                        if (serialNumber != null) {
                            if (!serialNumber.Equals("")) {
                                this.gotArduinoResponse = true;
                                // The first non-empty id ends phase three whether or not it
                                // matches a row. No -4 is returned here, so an unmatched id ends
                                // as -1.
                                selected = this.getMatchingModel(serialNumber);
                                break;
                            }
                        }
                    } catch (Exception e) {

                        App.Log.DebugException("Exception in Engine_Selection_Screen determineSearchPriority", e);
                        return selected;
                    }
                }
            }

            // With no model found, the probe Vehicle is released. A match keeps it until
            // GotoMenuScreen disposes it, and the earlier returns of -3, -4 and -6 also leave it
            // in place.
            if (selected == -1) {
                if (App.Instance.Vehicle != null) {
                    // clear last Vehicle before trying to create new one
                    App.Instance.Vehicle.Dispose();
                    App.Instance.Vehicle = null;
                }
            }
            App.Log.Debug("Exiting Engine_Selection_Screen determineSearchPriority with selected=" + selected);
            return selected;
        }

        /// <summary>
        /// clear out Vehicle and set up Vehicle with the given vehicle id
        /// </summary>
        /// <param name="vehicleId">vehicle id used to create the Vehicle</param>
        /// <returns>serial number of Vehicle, could be ECM_SN or generic Arduino serial number</returns>
        private String logInAndCreateVehicle(int vehicleId) {
            // Returns the new Vehicle's UniqueVehicleId, which can be null or empty. Phase one
            // skips both, while phase two accepts empty.
            App.Log.Debug("Entering Engine_Selection_Screen logInAndCreateVehicle vehicleId=" + vehicleId);

            if (App.Instance.Vehicle != null) {
                // clear Vehicle before trying to create new one
                App.Instance.Vehicle.Dispose();
                App.Instance.Vehicle = null;
            }

            App.Instance.Vehicle = new Vehicle(App.Log, App.Instance.Tool, App.Instance.AccessLevel,
                        App.Instance.DataLayerObj, VehicleID: vehicleId, CommType: 1, DefaultConfiguration:"");

            return App.Instance.Vehicle.UniqueVehicleId;
        }

        /// <summary>
        /// getMatchingModel()
        /// 
        /// returns index of the model that matches input string
        /// searches model numbers of all Vehicles in Database
        /// </summary>
        /// <param name="serialNumber">string, typically serial number of ECU</param>
        /// <returns>matching model, or -1 if no match found.</returns>
        private int getMatchingModel(String serialNumber) {
            // Makes up to two prefix queries: first with the full serial, then with its last
            // character dropped. For example, "ABC123" with no rows retries as "ABC12". The first
            // column of the first row is parsed as the id, and 0 means nothing was found. An empty
            // serial makes Substring throw on the retry, which is caught, so the result is -1.
            if (serialNumber == null) {
                return -1;
            }
            int id = 0;
            String number = serialNumber;
            App.Log.Debug("Matching:" + serialNumber);
            try {
                App.Log.Debug("Query for partial id:" + number);
                List<object[]> results = App.Instance.DataLayerObj.GetVehicleIdsFromModelNumberStartsWith(number);
                if (results.Count > 0) {
                    int.TryParse(results[0][0].ToString(), out id);
                }
            } catch (Exception e) {
                App.Log.DebugException("Trying with full number and got back exception", e);
            }
            if (id == 0) {
                // retry without the last character of the serial number
                try {
                    number = serialNumber.Substring(0, (serialNumber.Length - 1)); // drop off last char
                    App.Log.Debug("Query for partial id:" + number);
                    List<object[]> results = App.Instance.DataLayerObj.GetVehicleIdsFromModelNumberStartsWith(number);
                    if (results.Count > 0) {
                        int.TryParse(results[0][0].ToString(), out id);
                    }
                } catch (Exception e) {
                    App.Log.DebugException("Trying with full number and got back exception", e);
                }
            }
            App.Log.Debug("Found Matching Id:" + id.ToString());
            if (id > 0) {
                // The same mapping of 50 to 29 as in startScreenHelper. An id whose row was
                // filtered out of modelList, such as a hidden genset, still gives -1.
                if (id == 50) {
                    id = 29;
                }
                for (int i = 0; i < modelList.Count; i++) {
                    if (id == int.Parse(modelList[i][0].ToString())) {
                        App.Log.Debug("Found Matching Id in modelList:" + id.ToString());
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// GotoMenuScreen
        /// 
        /// navigates to next screen based on Vehicle Id
        /// </summary>
        /// <param name="model">index of model</param>
        /// <returns>true once the next screen was chosen</returns>
        private bool GotoMenuScreen(int model) {
            // The current Vehicle is disposed before the new one is built. Id 29 hands off to the
            // ECH440 selection screen without creating a Vehicle or saving LastVehicleId.
            // Exceptions are not caught here and reach the caller.
            App.Log.Debug("Entering Engine_Selection_Screen GotoMenuScreen() model=" + model);

            if (App.Instance.Vehicle != null) {
                // clear Vehicle before trying to create new one
                App.Instance.Vehicle.Dispose();
            }
            int id = int.Parse(modelList[model][0].ToString());

            if (id == 29) {
                ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Select_ECH440_Screen;
                App.Instance.ScreenManager.Select_ECH440_Screen.StartScreen();
                return true;
            }

            // Built from the row: vehicle id from column 0, comm type from column 5, and the model
            // name in column 4 as the default configuration.
            App.Instance.Vehicle = new Vehicle(App.Log, App.Instance.Tool, App.Instance.AccessLevel,
                        App.Instance.DataLayerObj, VehicleID: id, CommType: int.Parse(modelList[model][5].ToString()),
                             DefaultConfiguration: modelList[model][4].ToString());

            // Saved before the connection check, so the next StartScreen preselects this model
            // even when no device is attached.
            Settings.Default.LastVehicleId = id.ToString();
            Settings.Default.Save();

            // With a device connected, CheckForUpdate takes over and its callbacks choose the next
            // screen. Without one, the menu opens directly.
            if (App.Instance.Tool.DeviceConnectionState != PRIVIVANTool.ConnectionStateChange.CONNECTED) {
                App.Log.Debug("No device connected from Engine_Selection_Screen GotoMenuScreen()");
            } else {
                CheckForUpdate();

                return true;
            }

            ((MainWindow)System.Windows.Application.Current.MainWindow).NewVehicleConnected();

            ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Menu_Screen;
            App.Instance.ScreenManager.Menu_Screen.StartScreen();
            return true;
        }

        // ECU update check section

        /// <summary>
        /// CheckForUpdate()
        /// 
        /// Goes to Update ECU screen if that's necessary based on current software loaded in Vehicle.
        /// </summary>
        public void CheckForUpdate() {
            // Every control, including the preferences button, stays disabled with a wait cursor
            // until one of the two callbacks runs. The callbacks can arrive off the UI thread,
            // which is why both post their work through the Dispatcher.
            App.Log.Debug("Entering Engine_Selection_Screen CheckForUpdate()");

            ((MainWindow)App.Instance.MainWindow).ShowStatusMessage(Properties.Resources.CheckingForECUUpdate);

            AutoDetect.IsEnabled = false;
            Model.IsEnabled = false;
            Continue.IsEnabled = false;
            PreferencesControl.PreferencesButton.IsEnabled = false;

            this.Cursor = Cursors.Wait;

            ThreadPool.QueueUserWorkItem(delegate {
                checkForECUUpdate = new CheckForECUUpdate(this.CheckForECUUpdateResult, this.CheckForECUUpdateError, "");

                this.checkForECUUpdate.DoCheckForECUUpdate();
            });
        }

        /// <summary>
        /// CheckForECUUpdateResult
        /// 
        /// Handler for CheckForECUUpdate ResultHandler()
        /// </summary>
        /// <param name="response">Result of the ECU update check call.</param>
        public void CheckForECUUpdateResult(CheckForECUUpdate.CheckForECUUpdateResponseType response) {
            App.Log.Debug("Entering Engine_Selection_Screen CheckForECUUpdateResult() response=" + response
                                 .recommendation);

            Dispatcher.BeginInvoke(new Action(() => {

                ((MainWindow)App.Instance.MainWindow).ShowStatusMessage("");

                // Controls are restored first, so the screen is usable again on every branch
                // below, including the early return when the user rejects the engine.
                this.AutoDetect.IsEnabled = this.allowAutoDetect;
                this.Model.IsEnabled = true;
                this.Continue.IsEnabled = true;
                this.Cursor = Cursors.Arrow;
                this.PreferencesControl.PreferencesButton.IsEnabled = true;

                // A reply without has_history, result or recommendation went to the error
                // handler, so the comparisons below always have a value.
                if (response.has_history.Equals("true")) {
                    App.Instance.Vehicle.HasHistory = true;
                    App.Log.Debug("Switching on new Copy Configuration based on ServiceHTTP result");
                } else {
                    App.Instance.Vehicle.HasHistory = false;
                    App.Log.Debug("Reverting to standard configuration based on ServiceHTTP result");
                }

                // On a FAILED result, answering No keeps the user on this screen with the new
                // Vehicle in place. Answering Yes continues as if the engine had matched.
                if (response.result.Equals("FAILED")) {
                    if (MessageBox.Show(Properties.Resources.WrongEngineSelectedAreYouSure, Properties.Resources.WrongEngineSelected,
                                        MessageBoxButton.YesNo) == MessageBoxResult.No) {
                        return;
                    }
                }

                ((MainWindow)System.Windows.Application.Current.MainWindow).NewVehicleConnected();

                // The update screen is reached only when TestUpdateViaStringPath is on, the
                // recommendation is exactly "flash_recommended", and a non-empty url is present.
                // Every other case opens the menu.
                if (PreferencesManager.ManagerObj.GetBool("TestUpdateViaStringPath")) {
                    if (response.recommendation.Equals("flash_recommended")) {
                        if (response.url != null) {
                            if (response.url.Length > 0) {
                                try {
                                    // With ConfirmOptionalUpdates set to "true", any answer other
                                    // than "yes" opens the menu instead. A missing key makes the
                                    // indexer throw, and the catch lets the flow go on to the
                                    // update screen without asking.
                                    if (PreferencesManager.ManagerObj.PreferencesDict["ConfirmOptionalUpdates"] == "true") {
                                        App.Log.Debug("Really check for re-flash");
                                        YesNoDialogWindow dialog = new YesNoDialogWindow("There is a new software update for your vehicle. Yes to Update or No to Continue.");
                                        dialog.ShowDialog();

                                        if (dialog.Response != "yes") {
                                            App.Log.Debug("Going to menu Screen, flash skipped");
                                            ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Menu_Screen;
                                            App.Instance.ScreenManager.Menu_Screen.StartScreen();
                                            return;
                                        }
                                        App.Log.Debug("Finally going to reflash chosing yes in Recommended popup");
                                    }
                                } catch (Exception e) {
                                    App.Log.DebugException("Fail Safe Default to ReusltHandler updating", e);
                                }
                                ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Update_ECU_Screen;
                                App.Instance.ScreenManager.Update_ECU_Screen.StartScreen(response);
                                return;
                            }
                        }
                    }
                }
                ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Menu_Screen;
                App.Instance.ScreenManager.Menu_Screen.StartScreen();
            }));
        }

        /// <summary>
        /// CheckForECUUpdateError
        /// 
        /// Handler for CheckForECUUpdate Error Handler
        /// </summary>
        /// <param name="ex">Exception that was thrown.</param>
        /// <param name="response">Response of the update check</param>
        private void CheckForECUUpdateError(Exception ex, String response) {
            App.Log.Debug("Entering Engine Selection CheckForECUUpdateError() message=" + response);

            // Without internet the flow goes to Fix_Serial_Screen without calling
            // NewVehicleConnected. Any other error is treated like a check that found nothing: the
            // vehicle is announced and the menu opens.
            if (response.Equals(ResponseCodes.NO_INTERNET)) {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    ((MainWindow)App.Instance.MainWindow).ShowStatusMessage("");
                    this.AutoDetect.IsEnabled = this.allowAutoDetect;
                    this.Model.IsEnabled = true;
                    this.Continue.IsEnabled = true;
                    this.Cursor = Cursors.Arrow;
                    this.PreferencesControl.PreferencesButton.IsEnabled = true;
                    ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Fix_Serial_Screen;
                    App.Instance.ScreenManager.Fix_Serial_Screen.StartScreen();
                }));
            } else {
                this.Dispatcher.BeginInvoke(new Action(() => {

                    // The update engine failed for some reason on the server
                    ((MainWindow)App.Instance.MainWindow).ShowStatusMessage("");
                    this.AutoDetect.IsEnabled = this.allowAutoDetect;
                    this.Model.IsEnabled = true;
                    this.Continue.IsEnabled = true;
                    this.Cursor = Cursors.Arrow;
                    this.PreferencesControl.PreferencesButton.IsEnabled = true;
                    ((MainWindow)System.Windows.Application.Current.MainWindow).NewVehicleConnected();
                    ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Menu_Screen;
                    App.Instance.ScreenManager.Menu_Screen.StartScreen();
                }));
            }
        }

        // identify engine section

        /// <summary>
        /// IdentifyEngineScreen()
        /// 
        /// Asks the identify engine service in cases where we don't know which engine is connected
        /// </summary>
        private void IdentifyEngineScreen(String serialNumber = "CAN") {
            // The "CAN" default applies only when no argument is given; AutoDetect_Click always
            // passes serialNumberRead, which may be "".
            App.Log.Debug("Entering Engine_Selection_Screen CheckForIdentifyEngine()");

            ThreadPool.QueueUserWorkItem(delegate {
                this.identifyEngine = new IdentifyEngine(this.IdentifyEngineResult, this.IdentifyEngineError);

                this.identifyEngine.DoIdentifyEngine(serialNumber);
            });
        }

        /// <summary>
        /// IdentifyEngineResult
        /// 
        /// Handler for IdentifyEngine ResultHandler()
        /// </summary>
        /// <param name="response">Result of the identify engine call.</param>
        public void IdentifyEngineResult(IdentifyEngine.IdentifyEngineResponseType response) {
            // Captured by the dispatcher lambda and cleared only when a row of modelList matches.
            bool noMatch = true;
            App.Log.Debug("Entering Engine_Selection_Screen IdentifyEngineResult()");

            Dispatcher.BeginInvoke(new Action(() => {

                ((MainWindow)App.Instance.MainWindow).ShowStatusMessage("");
                this.AutoDetect.IsEnabled = this.allowAutoDetect;
                this.Model.IsEnabled = true;
                this.Continue.IsEnabled = true;
                this.Cursor = Cursors.Arrow;
                this.PreferencesControl.PreferencesButton.IsEnabled = true;
                // The wait window from AutoDetect_Click stayed open during the online call, so
                // this path closes it.
                this.waitWindow.Close();

                this.userCancelled = false;

                if (response == null) {
                    App.Log.Debug("empty response from quick update");
                }

                if (response == null || response.vehicleid == null || response.vehicleid.Equals("")) {
                    App.Log.Debug("No Vehicle ID was identified");
                }
                // A null response or a null vehicleid makes the parse throw, as does a non-numeric
                // one; the catch logs it and selected stays -1, which leads to the unknown-engine
                // message.
                int selected = -1;
                try {
                    selected = int.Parse(response.vehicleid);
                } catch (Exception e) {
                    App.Log.Debug("QuickUpdate Response Error" + e.Message);
                }
                if (selected >= 0) {
                    // Ids 29 and 50 go straight to the ECH440 selection screen, the same way
                    // GotoMenuScreen handles 29.
                    if (selected == 29 || selected == 50) {
                        ((MainWindow)System.Windows.Application.Current.MainWindow).MainContent.Content = App.Instance.ScreenManager.Select_ECH440_Screen;
                        App.Instance.ScreenManager.Select_ECH440_Screen.StartScreen();
                        return;
                    }
                    // A valid id that is not in modelList, such as a negative number or a
                    // filtered-out row, leaves noMatch true.
                    for (int i = 0; i < modelList.Count; i++) {
                        if (selected == int.Parse(modelList[i][0].ToString())) {
                            App.Log.Debug("ManualSelect Found:" + selected.ToString());
                            App.Log.Debug("Updating Engine_Selection_Screen with selected=" + selected);
                            Model.SelectedIndex = i + 1;
                            // GotoMenuScreen opens the menu, or starts the update check whose
                            // handlers pick the next screen.
                            GotoMenuScreen(i);
                            App.Log.Debug("Engine_Selection_Screen Selected Index=" + selected);
                            App.Log.Debug("");
                            noMatch = false;
                            break;
                        }
                    }
                }
                // When noMatch is true, the combo box stays on the prompt and the controls are
                // already re-enabled.
                if (noMatch) {
                    MessageBox.Show(Properties.Resources.CannotDetermineEngineModel, Properties.Resources.EngineUnknown);
                    return;
                }
            }));
        }

        /// <summary>
        /// IdentifyEngineError
        /// 
        /// Handler for IdentifyEngine Error Handler
        /// </summary>
        /// <param name="ex">Exception that was thrown.</param>
        /// <param name="response">PRIVIVANTool Response</param>
        private void IdentifyEngineError(Exception ex, String response) {
            App.Log.Debug("Entering Engine_Selection_Screen IdentifyEngineError() message=" + response);

            // Any failure of the identify service ends the detection run: the controls are
            // restored, the wait window is closed, and the user is told the model could not be
            // determined, so a manual choice is still possible.
            this.Dispatcher.BeginInvoke(new Action(() => {
                this.AutoDetect.IsEnabled = this.allowAutoDetect;
                this.Continue.IsEnabled = true;
                this.Model.IsEnabled = true;
                ((MainWindow)App.Instance.MainWindow).ShowStatusMessage("");
                this.waitWindow.Close();
                this.userCancelled = false;
                MessageBox.Show(Properties.Resources.InternetErrorCannotDetermineEngineModel, Properties.Resources.EngineUnknown);
            }));
        }
    }
}
