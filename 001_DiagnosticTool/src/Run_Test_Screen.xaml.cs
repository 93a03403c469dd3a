using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PRIVIVANVehicle;
using PRIVIVANVehicle.ECU;
using PRIVIVANTool.DataTypes;
using System.Threading;
using System.Windows.Threading;
using PRIVIVANTool.Utilities;
using PRIVIVANData.BaseObjects.ECU;
using PRIVIVANData.BaseObjects;
using PRIVIVANData.BaseObjects.Vehicle;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Run_Test_Screen.xaml
    /// </summary>
    public partial class Run_Test_Screen : Screens.Base_Screen
    {
        /// <summary>
        /// Describes one row of the selected test's command list. The field layout follows the
        /// object[] row order read in LoadTest: index 0 ecu id, 1 button text, 2 row id, 3 command
        /// pointer, 4 and 5 states, 6 state type.
        /// </summary>
        struct TestCommand
        {
            public int ecu_id;
            public int ecu_row_id;
            public int cmd_pointer;
            public int state_1;
            public int state_2;
            public int state_type;
            /// <summary>
            /// The button is the key btnActivate_Click uses to find the command by reference, so
            /// each entry must keep the exact Button instance that was added to the panel.
            /// </summary>
            public Button button;
        }

        private List<TestCommand> TestCommands;
        private int mSelectedTestID;
        private bool screenBusy;
        /// <summary>
        /// Data item ids requested while the temperature test runs. 685 must match the id checked
        /// in TestTWS_OnDataItemChanged, or readings arrive but are never shown.
        /// </summary>
        readonly List<int> tws_IDs;

        public Run_Test_Screen ()
        {
            InitializeComponent();
            TestCommands = new List<TestCommand> ();
            tws_IDs = new List<int>();
            tws_IDs.Add(685);
        }

        /// <summary>
        /// Start the screen
        /// </summary>
        public override void StartScreen ()
        {
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Test_Selection_Screen;
        }

        /// <summary>
        /// Load the page
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="id"></param>
        public void LoadTest (string name, string description, int id)
        {
            App.Log.Debug ("Run_Test_Screen.LoadTest");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Test_Selection_Screen;
            VehicleSelected.Description = App.Instance.Vehicle.Description;
            TestTWS.Visibility = Visibility.Hidden;
            ScreenTitle.Description = name;
            Description.Text = description;
            mSelectedTestID = id;
            // The panel and the command list are cleared together so the buttons and TestCommands
            // stay one-to-one. Loading a second test without clearing would leave stale buttons
            // that still match old commands.
            ButtonPanel.Children.Clear ();
            TestCommands.Clear ();
            TXT_Input.Visibility = Visibility.Hidden;

            try
            {
                // Each row is cast by position. A null or non-int cell throws
                // InvalidCastException, and the catch below stops the loop, leaving only the
                // buttons added before the bad row.
                List<object[]> testCommands = App.Instance.DataLayerObj.GetAllTestCommands (mSelectedTestID);
                foreach (object[] tstC in testCommands)
                {
                    var button_tmp = new TestButton();
                    TestCommand tcmd;
                    tcmd.ecu_id = App.Instance.Vehicle.PrimaryECU.ECUDBIdentifier; // commands belong to the vehicle's primary ECU
                    tcmd.ecu_row_id = (int)tstC[2];
                    tcmd.cmd_pointer = (int)tstC[3];
                    tcmd.state_1 = (int)tstC[4];
                    tcmd.state_2 = (int)tstC[5];
                    tcmd.state_type = (int)tstC[6];
                    tcmd.button = button_tmp.Button_1;

                    button_tmp.Button_1.Content = tstC[1].ToString();
                    button_tmp.Button_1.Click += btnActivate_Click;
                    TestCommands.Add(tcmd);
                    ButtonPanel.Children.Add(button_tmp);
                }
            }
            catch (Exception e)
            {
                App.Log.DebugException("Run_Test_Screen.LoadTest: ", e);
                MessageBox.Show(Properties.Resources.ErrorInLoadTest + Environment.NewLine + e.Message, Properties.Resources.AppTitle);
            }
        }

        /// <summary>
        /// Test button handler
        /// Runs the output test that belongs to the pressed button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnActivate_Click (object sender, RoutedEventArgs e)
        {

            // Check to see if we are already busy dealing with a Run Test requested
            if (screenBusy)
            {
                return;
            }

            // Set on the UI thread before any work is queued, so a second click during the ten
            // second window returns at the check above. Only the timer worker or the error path
            // clears it again.
            screenBusy = true;
            DirQtrSpinner.IsIndeterminate = true;
            btnDisp.IsEnabled = false;
            App.Instance.ScreenManager.BackAllowed = false;

            // Signalled by the error path below, so this test's ten second timer ends at once
            // and cannot reset the state of a test started after it.
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            ThreadPool.QueueUserWorkItem(queueWork =>
            {
                try
                {
                    // If no button matches the sender, the default struct has ecu_id 0, and the
                    // search below then looks for an ECU with identifier 0.
                    TestCommand testCommand = new TestCommand();

                    foreach (TestCommand cmd in TestCommands)
                    {
                        if (cmd.button == sender)
                        {
                            testCommand = cmd;
                            break;
                        }
                    }

                    // Find the ECU that contains this command
                    IECU ecu_tmp = null;

                    // After this loop ecu_tmp holds either the match or the last ECU in the list,
                    // so the identifier must be compared again below. With no ECUs at all it stays
                    // null, the comparison below throws, and the catch path reports the error.
                    foreach (IECU row in App.Instance.Vehicle.ECUs)
                    {
                        ecu_tmp = row;

                        if (ecu_tmp.ECUDBIdentifier == testCommand.ecu_id)
                            break;
                    }

                    if (ecu_tmp.ECUDBIdentifier == testCommand.ecu_id)
                    {
                        bool inputVisible = false;
                        int? inputValue = null;
                        // TXT_Input belongs to the UI thread, so its visibility and value are read
                        // through Dispatcher.Invoke. Reading them directly from this pool thread
                        // would throw.
                        Dispatcher.Invoke(() =>
                        {
                            inputVisible = TXT_Input.Visibility == Visibility.Visible;
                            inputValue = TXT_Input.Value;
                        });

                        if (inputVisible)
                        {
                            // When the input box is shown, its value replaces state_1 as the third
                            // argument. A cleared IntegerUpDown gives null, and .Value then
                            // throws, which the catch below reports.
                            int cmd_period = inputValue.Value;
                            App.Log.Debug($"AkitaTestHandler.RunTest, TestCommand={testCommand.ecu_row_id}, {testCommand.cmd_pointer}, {cmd_period}, {testCommand.state_2}");
                            Boolean startres = ecu_tmp.RunOutputStateTest
                            (
                                testCommand.ecu_row_id,
                                testCommand.cmd_pointer,
                                cmd_period,
                                testCommand.state_2
                            );
                        }
                        else
                        {
                            App.Log.Debug($"AkitaTestHandler.RunTest, TestCommand={testCommand.ecu_row_id}, {testCommand.cmd_pointer}, {testCommand.state_1}, {testCommand.state_2}");
                            Boolean startres = ecu_tmp.RunOutputStateTest
                            (
                                testCommand.ecu_row_id,
                                testCommand.cmd_pointer,
                                testCommand.state_1,
                                testCommand.state_2
                            );
                        }
                    }
                    else
                    {
                        App.Log.Error($"AkitaTestHandler.RunTest, Error: Test Command was not answered by ({testCommand.ecu_id}).");
                    }
                }
                catch (Exception ex)
                {
                    App.Log.ErrorException("AkitaTestHandler.RunTest href=\"", ex);
                    // The ten second worker queued below is released at once and resets the same
                    // state again, calling stopGettingDataItems a second time.
                    autoEvent.Set();
                    Dispatcher.Invoke(() =>
                    {
                        DirQtrSpinner.IsIndeterminate = false;
                        ButtonPanel.IsEnabled = true;
                        screenBusy = false;
                        btnDisp.IsEnabled = true;
                        App.Instance.ScreenManager.BackAllowed = true;

                        // Ensure required DataItems are not set active anymore
                        TestTWS.Visibility = Visibility.Hidden;
                        App.Instance.Vehicle.stopGettingDataItems();

                        // Notify the user that there was a problem with the test
                        MessageBox.Show(Properties.Resources.ErrorInStartTest + Environment.NewLine + ex.Message, Properties.Resources.AppTitle);
                    });
                }
            }
            );
            // Check if the test involves Temperature and display a TWS if needed
            if (mSelectedTestID == 1)
            {
                // Subscribe to notifications of new readings of Temperature
                lblTemprtr.Content = "";
                TestTWS.Visibility = Visibility.Visible;
                    App.Instance.Vehicle.startGettingDataItems(tws_IDs, TestTWS_OnDataItemChanged);
            }
            else
            {
                TestTWS.Visibility = Visibility.Hidden;
            }

            // A ten second timer that always ends the busy state. Only the error path signals the
            // event; otherwise WaitOne waits the full 10000 ms, whatever the test's result.
            ThreadPool.QueueUserWorkItem(queueWork =>
            {
                int dwait = 10000;    // 10 Sec max. run time
                autoEvent.WaitOne(dwait);

                Dispatcher.Invoke(() =>
                {
                    ButtonPanel.IsEnabled = true;
                    screenBusy = false;
                    DirQtrSpinner.IsIndeterminate = false;
                    btnDisp.IsEnabled = true;
                    App.Instance.ScreenManager.BackAllowed = true;
                    // Ensure required DataItems are not set active anymore
                    TestTWS.Visibility = Visibility.Hidden;
                    App.Instance.Vehicle.stopGettingDataItems();
                });
            }
            );
        }

        /// <summary>
        /// Receive DataItem notifications from the Vehicle. The expected DataItem
        /// is a Temperature.
        /// </summary>
        /// <param name="sender">The ECU that was responsible for the notification</param>
        /// <param name="d">The DataItem that changed</param>
        private void TestTWS_OnDataItemChanged(Object sender, DataItemDescriptor d)
        {
            // Are we showing the TestTWS? (read on the UI thread: the vehicle calls from its own)
            if (Dispatcher.Invoke(() => TestTWS.Visibility) != Visibility.Visible)
                return;

            if (d.Id == 685) // Temperature
            {
                Dispatcher.BeginInvoke(
                    new Action(delegate
                    {
                        IECU ecu = (IECU)sender;

                        // Readings from an ECU that is not on and ready are ignored, so the label
                        // keeps its last value.
                        if (ecu.ECUState != ECUStateEnum.ECUOnAndReady)
                            return;

                        string value = d.Value;
                        decimal dec_value = d.DecimalValue;
                        // A raw value of "-1" or null is treated as no reading. double.Parse still
                        // throws if the converted string is not numeric under the current culture.
                        if (value == null || value.Equals("-1") == true)
                            return;
                        double temp = double.Parse(d.UnitsConvertedValueString(App.Instance.DataLayerObj));
                        // "F0" rounds to whole degrees, for example 87.6 is shown as 88.
                        string val = temp.ToString("F0");
                        lblTemprtr.Content = val;
                    }
                    )
                );
            }
        }
    }
}
