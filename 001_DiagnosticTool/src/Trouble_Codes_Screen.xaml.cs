/*
 * Shows a vehicle's diagnostic trouble codes in a list view and lets the user clear them on every
 * ECU. StartScreen starts the vehicle's trouble-code polling with TroubleCodesUpdate as the
 * callback, and StopScreen stops the polling and empties the list. Each callback is moved onto the
 * UI thread, where one ECU's reported codes are compared with the rows already shown. That ECU's
 * rows are rebuilt only when the two differ, and rows from other ECUs are kept. Placeholder rows
 * say that no codes are set or that the engine module was not detected, depending on the main
 * window's traffic connection state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using PRIVIVANVehicle.ECU;
using PRIVIVANVehicle;
using Diagnostic_Tool.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Trouble_Codes_Screen.xaml
    /// </summary>
    public partial class Trouble_Codes_Screen : Screens.Base_Screen
    {
        /// <summary>
        /// Registered under the name TroubleCodes with a null default, so a binding uses that name,
        /// not the wrapper's; the constructor replaces the null with an empty collection.
        /// </summary>
        public static readonly DependencyProperty TroubleCodesProperty =
                                   DependencyProperty.Register("TroubleCodes", typeof(ObservableCollection<TroubleCodeItem>), typeof(Trouble_Codes_Screen),
                                   new UIPropertyMetadata(null));

        /// <summary>
        /// Trouble codes current observed
        /// </summary>
        private ObservableCollection<TroubleCodeItem> TroubleCodesObservedCollection { get { return (ObservableCollection<TroubleCodeItem>)GetValue(TroubleCodesProperty); } set { SetValue(TroubleCodesProperty, value); } }

        /// <summary>
        /// Order matters here: InitializeComponent creates listView, and the collection must exist
        /// before it becomes the ItemsSource.
        /// </summary>
        public Trouble_Codes_Screen()
        {
            this.InitializeComponent();
            TroubleCodesObservedCollection = new ObservableCollection<TroubleCodeItem>();
            // WPF throws InvalidOperationException when ItemsSource is set while Items still holds
            // entries, so any design-time items are removed first.
            listView.Items.Clear();
            // From here on the list view mirrors the collection, so every later change to the
            // collection shows up in the list with no further calls.
            listView.ItemsSource = TroubleCodesObservedCollection;
        }


        /// <summary>
        /// Handle the starting of the screen
        /// </summary>
        public override void StartScreen()
        { 
            App.Log.Debug("Trouble_Codes_Screen.StartScreen()");
            // Pressing back from this screen returns to the menu screen.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            VehicleSelectedControl.Description = App.Instance.Vehicle.Description;
            // Registers TroubleCodesUpdate to receive reports from the vehicle; that callback does
            // all of the list maintenance.
            App.Instance.Vehicle.startGettingTroubleCodes(TroubleCodesUpdate, 1);
        }

 
        /// <summary>
        /// Handle the ending of the screen
        /// </summary>
        public void StopScreen()
        {
            // Exceptions from stopping the polling are swallowed so that the list is still emptied
            // below.
            if (App.Instance.Vehicle != null)
            {
                try
                {
                    App.Instance.Vehicle.stopGettingTroubleCodes();
                }
                catch
                {
                }  
            }
            // Empties the list so that the next StartScreen begins without rows from a previous
            // visit.
            TroubleCodesObservedCollection.Clear();
        }


        /// <summary>
        /// Returns trouble codes that we get from the ECU
        /// </summary>
        /// <param name="ecuB"></param>
        /// <param name="TroubleCodes"></param>
        private void TroubleCodesUpdate(object ecuB, List<TroubleCode> TroubleCodes)
        {
            
            // The cast is outside the dispatched try block, so a sender that is not an IECU throws
            // to whoever invoked the callback.
            IECU ecu = (IECU)ecuB;
            App.Log.Debug("Trouble codes recieved for : " + ecu.ToString());

            // Process on the UI thread
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // delta means this ECU's rows must be rebuilt; foundExisting starts false,
                        // so an empty report or a null ECU collection also ends up as a delta.
                        bool delta = false;
                        bool foundExisting = false;

                        /// Find mtaches in the list, if we find all of the observed codes are the same then no change needed
                        if (ecu.TroubleCodes != null)
                        {
                            // First pass: each reported code must already be shown with the same
                            // ECU identifier, the same code-number text and the same status
                            // string.
                            foreach (PRIVIVANVehicle.TroubleCode newTroubleCode in TroubleCodes)
                            {
                                foundExisting = false;
                                TroubleCodeItem newTCI = new TroubleCodeItem(newTroubleCode.Id, newTroubleCode.CodeNumber, newTroubleCode.Description, newTroubleCode.StatusString, newTroubleCode);
                                foreach (TroubleCodeItem observedTCI in TroubleCodesObservedCollection)
                                {
                                    try
                                    {
                                        // An observed row whose comparison throws, such as a
                                        // placeholder row with no trouble code, is logged in the
                                        // catch below and treated as a non-match while the search
                                        // goes on.
                                        if (newTCI.troubleCode.Ecu.ECUDBIdentifier == observedTCI.troubleCode.Ecu.ECUDBIdentifier)
                                        {
                                            if (newTCI.tbCodeNumber.Text.Equals(observedTCI.tbCodeNumber.Text))
                                            {
                                                if (newTCI.troubleCode.StatusString.Equals(observedTCI.troubleCode.StatusString))
                                                {
                                                    foundExisting = true;
                                                    App.Log.Debug("Found matching trouble code: [" + observedTCI.tbCodeNumber.Text + " - " + observedTCI.troubleCode.StatusString);
                                                    break;      // Stop searching the observed list
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex3)
                                    {
                                        App.Log.DebugException("Exception while searching observed trouble codes for: [" + observedTCI.tbCodeNumber.Text + " - " + newTCI.troubleCode.Description, ex3);
                                    }
                                }

                                if (foundExisting == false)
                                {
                                    App.Log.Debug("Could not find trouble code so delta will occur: [" + newTCI.troubleCode.Description);
                                    // One unmatched reported code is enough to force a rebuild, so
                                    // the remaining reported codes are not checked.
                                    break;      // Will cause us to exit the loop as we already know we will not have a match
                                }
                            }
                        }

                        /// If we could not find a match then there is a delta
                        if (foundExisting == false)
                        {
                            App.Log.Debug("Found delta so will do a full clear and update");
                            delta = true;
                        }

                        /// If all new codes are observed, check that every observed code of this ECU is still reported
                        if (delta == false)
                        {
                            App.Log.Debug("Checking observed trouble codes are still reported");
                            // Second pass, the reverse of the first: a shown row of this ECU that
                            // is missing from the report, or whose status changed, also forces a
                            // rebuild; rows of other ECUs are skipped.
                            foreach (TroubleCodeItem observed in TroubleCodesObservedCollection)
                            {
                                if (observed.troubleCode.Ecu.ECUDBIdentifier == ecu.ECUDBIdentifier)
                                {
                                    bool stillReported = false;
                                    if (ecu.TroubleCodes != null)
                                    {
                                        foreach (PRIVIVANVehicle.TroubleCode reportedTroubleCode in TroubleCodes)
                                        {
                                            TroubleCodeItem reportedTCI = new TroubleCodeItem(reportedTroubleCode.Id, reportedTroubleCode.CodeNumber, reportedTroubleCode.Description, reportedTroubleCode.StatusString, reportedTroubleCode);
                                            if (reportedTCI.troubleCode.Ecu.ECUDBIdentifier == observed.troubleCode.Ecu.ECUDBIdentifier)
                                            {
                                                if (reportedTCI.tbCodeNumber.Text.Equals(observed.tbCodeNumber.Text))
                                                {
                                                    if (reportedTCI.troubleCode.StatusString.Equals(observed.troubleCode.StatusString))
                                                    {
                                                        stillReported = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (stillReported == false)
                                    {
                                        App.Log.Debug("Observed trouble code no longer reported so delta will occur: [" + observed.troubleCode.CodeNumber + " - " + observed.troubleCode.Ecu.Description + " - " + observed.troubleCode.StatusString);
                                        delta = true;
                                        break;
                                    }
                                }
                            }

                            if (delta == false)
                            {
                                App.Log.Debug("All observed trouble codes still reported");
                            }
                        }

                        /// If would not find a match then we need to clear all and update the list, otherwise no action required
                        if (delta)
                        {
                            App.Log.Debug("Found delta");
                            // Keeps only the rows that belong to other ECUs and carry a trouble
                            // code, so placeholder rows and all of this ECU's old rows are
                            // dropped.
                            ObservableCollection<TroubleCodeItem> cleanCollection = new ObservableCollection<TroubleCodeItem>();
                            foreach (TroubleCodeItem tci in TroubleCodesObservedCollection)
                            {
                                try
                                {
                                    if (tci.troubleCode != null)
                                    {
                                        if (tci.troubleCode.Ecu.ECUDBIdentifier != ecu.ECUDBIdentifier)
                                        {
                                            App.Log.Debug("Adding code to the clean collection: [" + tci.tbECUTypeIdentifier.Text + " - " + tci.tbCodeNumber.Text + " - " + tci.tbCodeText.Text);
                                            cleanCollection.Add(tci);
                                        }
                                    }
                                    
                                }
                                catch (Exception ex2)
                                {
                                    App.Log.DebugException("Exception while cleaning collection: [" + tci.tbCodeNumber.Text, ex2);
                                }
                            }

                            // When nothing is kept, the collection is left as it is here; it is
                            // cleared at the full-screen clear only if a new code collection
                            // arrived.
                            if (cleanCollection.Count > 0)
                            {
                                TroubleCodesObservedCollection.Clear();
                                foreach (TroubleCodeItem tci in cleanCollection)
                                {
                                    TroubleCodesObservedCollection.Add(tci);
                                }
                            }

                            bool codesDetectedInScreen = false;
                            // With no code collection and nothing kept, this ECU's old rows are
                            // still listed at this point; only the not-detected placeholder below
                            // replaces them, and in the Disconnected state nothing does.
                            if (ecu.TroubleCodes == null)
                            {
                                App.Log.Debug("Cleared old values, no new code collection recieved");
                            }
                            else
                            {
                                // Set from the ECU's own collection being non-null, even when the
                                // reported list is empty.
                                codesDetectedInScreen = true;       // codes found in back-end even if not all uploaded.
                                App.Log.Debug("Cleared old values, found new code collection with count: " + ecu.TroubleCodes.Count.ToString());

                                if (cleanCollection.Count == 0)
                                {
                                    App.Log.Debug("Full screen clear");
                                    TroubleCodesObservedCollection.Clear();         // If we there was no cleaning let's clear down everything to start from scratch
                                }
                                // This ECU's codes are appended after the kept rows. For example,
                                // if rows A:P1 and B:P2 are shown and ECU A reports P1 and P3, the
                                // list becomes B:P2, A:P1, A:P3.
                                foreach (PRIVIVANVehicle.TroubleCode newTroubleCode in TroubleCodes)
                                {
                                    /// Add the new collection
                                    TroubleCodeItem newTCI = new TroubleCodeItem(newTroubleCode.Id, newTroubleCode.CodeNumber, newTroubleCode.Description, newTroubleCode.StatusString, newTroubleCode);
                                    TroubleCodesObservedCollection.Add(newTCI);
                                }
                                App.Log.Debug("Final updated collection size: " + TroubleCodesObservedCollection.Count.ToString());
                            }

                            // The placeholder that is chosen depends on the main window's traffic
                            // connection state.
                            if (((MainWindow)App.Instance.MainWindow).TrafficConnectionState == PRIVIVAN.Tool.PRIVIVANTool.TrafficConnectionStateChange.Disconnected)
                            {
                                if (codesDetectedInScreen)
                                {
                                    // Shown only when the list is fully empty, counting every ECU.
                                    // The placeholder has a null trouble code, so the next rebuild
                                    // drops it, and its ECU-identifier and code-number borders are
                                    // collapsed so that only the message text shows.
                                    if (TroubleCodesObservedCollection.Count == 0)
                                    {
                                        TroubleCodeItem newTCI = new TroubleCodeItem(0, "", Diagnostic_Tool.Properties.Resources.NoCodesSet, "", null);
                                        newTCI.bdECUTypeIdentifier.Visibility = Visibility.Collapsed;
                                        newTCI.bdCodeNumber.Visibility = Visibility.Collapsed;
                                        TroubleCodesObservedCollection.Clear();
                                        TroubleCodesObservedCollection.Add(newTCI);
                                    }
                                }
                            }
                            else
                            {
                                // Shown when the ECU gave no code collection and no other ECU's
                                // codes were kept, replacing this ECU's old rows.
                                if (!codesDetectedInScreen && cleanCollection.Count == 0)
                                {
                                    TroubleCodeItem newTCI = new TroubleCodeItem(0, "", Diagnostic_Tool.Properties.Resources.ECMNotDetected, "", null);
                                    newTCI.bdECUTypeIdentifier.Visibility = Visibility.Collapsed;
                                    newTCI.bdCodeNumber.Visibility = Visibility.Collapsed;
                                    TroubleCodesObservedCollection.Clear();
                                    TroubleCodesObservedCollection.Add(newTCI);
                                }
                            }

                            // Asks for the list view to be drawn again once the collection has
                            // been rebuilt.
                            listView.InvalidateVisual();
                        }
                        else
                        {
                            // Nothing changed for this ECU, so the collection is not touched.
                            App.Log.Debug("No delta");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during processing is logged and the collection keeps
                        // whatever state it reached; the next callback compares against that
                        // state.
                        App.Log.DebugException("Exception in TroubleCodesUpdate while add trouble codes: ", ex);
                    }
                }));
        }


        /// <summary>
        /// Asks every ECU of the vehicle to clear its codes; the list itself is not changed by this
        /// handler.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            App.Log.Debug("Requst to clear codes by the user");

            /// Clear on ECUs
            foreach (PRIVIVANVehicle.ECU.IECU ecu in App.Instance.Vehicle.ECUs)
            {
                ecu.ClearTroubleCodes();
            }


            /// Work-around for old version of ECU 54
            bool OldECU54 = false;
            // GetType().Equals matches only this exact type, not classes derived from it.
            if (App.Instance.Vehicle.ECM.GetType().Equals(typeof(PRIVIVANVehicle.ECU.ECU_Engine_Brivetia_J1939)))
            {
                // The ECU's last error is read after the clear requests above, so it can reflect
                // the reply to this clear.
                ECUError e1 = ((ECU_Engine_Brivetia_J1939)App.Instance.Vehicle.ECM).LastECUError;
                if (e1 != null)
                {
                    App.Log.Debug("Last error: " + e1.Description);
                    // When the last error reports that the clear request came in while the ECU was
                    // inactive, the codes-cleared message is not shown.
                    if (e1.Description.Contains("Request clear DTCs received during inactive state"))
                    {
                        OldECU54 = true;
                    }
                }
            }

            /// Show message to the user
            if (OldECU54 == false)
            {
                // Shows the codes-cleared status message on the main window, unless the check
                // above found that inactive-state error.
                App.Log.Debug("Showing cleared snackbar");
                ((MainWindow)Application.Current.MainWindow).ShowStatusMessage(Properties.Resources.CodesCleared, 4, false);
            }
        }
    }
}
