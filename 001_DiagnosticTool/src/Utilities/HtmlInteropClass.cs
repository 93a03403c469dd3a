/*
 * Exposes vehicle and ECU diagnostics to script running in a hosted WebBrowser page, and sends
 * results back by calling named JavaScript functions on that page. Most calls return
 * ErrorCodes.SUCCESS at once. The real answer arrives later, through InvokeScript queued with
 * App.Instance.Dispatcher.BeginInvoke, or through the response-value getters. Data-item and
 * trouble-code work on ECUs runs on a new Thread, or on the calling thread in stopDataCollection.
 * That work locks App.Instance.Vehicle.ECUs, loops over every ECU, and then posts a script
 * callback. The trouble-code status and clear paths share m_tcResponseValue, so the getters return
 * whichever of the two ran last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVIVANVehicle;
using PRIVIVANVehicle.ECU;
using PRIVIVAN.DNL2.Core;
using System.Windows.Controls;
using System.Windows;
using System.Threading;
using System.Windows.Threading;

namespace Diagnostic_Tool.Utilities
{
  /// <summary>
  /// A WPF WebBrowser can only expose an object to page script when that object's class is
  /// COM-visible, which is why this attribute is here.
  /// </summary>
  [System.Runtime.InteropServices.ComVisible(true)]  
  public class HtmlInteropClass
    {
        /// <summary>
        /// showURL prefixes this value to each relative URL by plain concatenation and adds no
        /// separator, so the base and the relative part must supply any slash between them.
        /// </summary>
        private string m_hostAddr;
        /// <summary>
        /// The browser is the target of every script callback in this class, and cancel hides it.
        /// </summary>
        private System.Windows.Controls.WebBrowser m_webBrowser;
        /// <summary>
        /// startGetDataItem, stopGetDataItem and getDataItem all assign this field. Each call
        /// replaces the reference, the earlier thread keeps running, and the field is never joined
        /// or checked.
        /// </summary>
        private Thread m_Thread;
        /// <summary>
        /// Only stopTroubleCodes assigns this thread.
        /// </summary>
        private Thread m_Thread2;
      /// <summary>
      /// Html Interop class
      /// </summary>
      /// <param name="webBrowser">webBrowser</param>
      /// <param name="gdURL">Gd Url</param>
      public HtmlInteropClass(WebBrowser webBrowser, string gdURL)
        {
            m_webBrowser = webBrowser;
            m_hostAddr = gdURL;
        }

        /// <summary>
        /// Gets the Device Communication Status
        /// </summary>
        /// <returns>Returns interger value</returns>
        public int getDeviceCommStatus()
        {
            // The page receives the numeric value of the connection-state enum member, not its
            // name.
            return (int)App.Instance.Tool.DeviceConnectionState;
        }

        /// <summary>
        /// Gets the Vehicle Communication Status
        /// </summary>
        /// <returns>Returns interger value</returns>
        public int getVehicleCommStatus()
        {
            // For these two engine types, the status comes from whether the ECM returns a
            // trouble-code list at all. A non-null list, even an empty one, gives 1, and null
            // gives 2.
            if (App.Instance.Vehicle.ECM.EngineType == EngineType.Cummins || App.Instance.Vehicle.ECM.EngineType == EngineType.Mercedes)
            {
                if (App.Instance.Vehicle.ECM.GetTroubleCodes() != null)
                {
                    App.Log.Debug("getVehicleCommStatus: 1");
                    return 1;
                }
                else
                {
                    App.Log.Debug("getVehicleCommStatus: 2");
                    return 2;
                }
            }
            else
            {
                // For all other engines, 1 means Connected and 2 covers every other vehicle state.
                if (App.Instance.Vehicle.State == Vehicle.VehicleState.Connected)
                {
                    App.Log.Debug("getVehicleCommStatus: 1");
                    return 1;
                }
                else
                {
                    App.Log.Debug("getVehicleCommStatus: 2");
                    return 2;
                }
            }
        }

        /// <summary>
        /// The trouble-code status path and the clear path both write this field, with no
        /// synchronisation between them.
        /// </summary>
        private string m_tcResponseValue;

        /// <summary>
        /// Gets the Trouble Code Status
        /// </summary>
        /// <param name="pcode">Pcode value</param>
        /// <param name="DTCStatus">DTC Status</param>
        /// <returns>Returns string value</returns>
        public string getTroubleCodeStatus(string pcode, string DTCStatus = "")
        {
            // Reset first, so the getter returns an empty string while the codes are being
            // gathered.
            m_tcResponseValue = "";
            string cc2code = null;
            string dtcCode = null;

            // Codes from all ECUs are copied into one list while holding the same ECU lock that
            // every other loop in this class takes.
            List<TroubleCode> tCodes = new List<TroubleCode>();
            lock (App.Instance.Vehicle.ECUs)
            {
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    List<TroubleCode> codes = ecu.GetTroubleCodes();
                    if (codes != null)
                        tCodes.AddRange(codes);
                }
            }

            foreach (TroubleCode code in tCodes)
            {

                // The pcode "diagnosticpage" is compared without regard to case. For it, the first
                // code with status RED PROTECT or AMBER WARNING wins, in ECU order. For example,
                // if an amber code on the first ECU comes before a red one on the second, the
                // result is AMBER WARNING. A null pcode throws at ToLower.
                if (pcode.ToLower().Equals("diagnosticpage"))
                {
                    string c2code = code.GDStatusString;
                    if ((c2code != null && c2code.Equals("RED PROTECT")) || (c2code != null && c2code.Equals("AMBER WARNING")))
                    {
                        cc2code = c2code;
                        break;
                    }
                }
                else
                {
                    // Any other pcode needs an exact, case-sensitive CodeNumber match. If the
                    // match has a null status, it is treated as no match and gives GREEN OK.
                    if (code.CodeNumber.Equals(pcode))
                    {
                        dtcCode = code.GDStatusString;
                        break;
                    }
                }
            }
            if (pcode.ToLower().Equals("diagnosticpage"))
            {
                if (cc2code != null)
                    m_tcResponseValue = cc2code;
                else
                    m_tcResponseValue = "GREEN OK";
            }
            else
            {
                if (dtcCode != null)
                    m_tcResponseValue = dtcCode;
                else
                    m_tcResponseValue = "GREEN OK";
            }

            // The value is copied to a local so the queued callback sends this call's result, not
            // whatever the shared field holds when the dispatcher runs it.
            string tcResponse = m_tcResponseValue;
            // Queued asynchronously, so the method returns before tcResponse is called. Any script
            // error is swallowed.
            App.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                //Invoking the Javascript to call the Trouble Code Status response method.
                try
                {
                    m_webBrowser.InvokeScript("tcResponse", tcResponse);
                }
                catch (Exception)
                {

                }
            }));

            // Always SUCCESS, whatever the lookup found. The page gets the real status through
            // tcResponse or getTroubleCodeStatusResponseValue.
            return ErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Gets the Trouble Code Status 
        /// </summary>
        /// <returns>Returns String</returns>
        public string getTroubleCodeStatusResponseValue()
        {
            // Returns the last result from either getTroubleCodeStatus or clearTroubleCodes.
            return m_tcResponseValue;
        }

        /// <summary>
        /// Stops the Trouble Code
        /// </summary>
        /// <param name="pcode">Pcode value</param>
        /// <returns>Returns String</returns>
        public string stopTroubleCodes(string pcode)
        {
            // ThreadProc3 does the work on a new thread, and pcode is not passed to it.
            m_Thread2 = new Thread(new ThreadStart(ThreadProc3));
            m_Thread2.Start();
            return ErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Clear the Trouble codes
        /// </summary>
        /// <returns>Returns string values</returns>
        public string clearTroubleCodes()
        {
            m_tcResponseValue = "";
            String error = null;
            try
            {
                // If one ECU's ClearTroubleCodes throws, the loop ends there, later ECUs are not
                // cleared, and the exception message becomes the response.
                lock (App.Instance.Vehicle.ECUs)
                {
                    foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                    {
                        ecu.ClearTroubleCodes();
                    }
                }
            }
            catch(Exception e)
            {
                App.Log.ErrorException("Clear trouble codes has Exception", e);
                error = e.Message;
            }
            // The page receives either the exception text or SUCCESS, and the getter below returns
            // the same value.
            if (error != null)
                m_tcResponseValue = error;
            else
                m_tcResponseValue = ErrorCodes.SUCCESS;
            // A local copy, for the same reason as in getTroubleCodeStatus.
            string clearResponse = m_tcResponseValue;
            App.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    //Invoking the Javascript to call the Clear Trouble Code response method.
                    m_webBrowser.InvokeScript("clearTCResponse", clearResponse);
                }
                catch (Exception)
                {

                }
            }));
            return ErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Gets the Clear Trouble Code Response value
        /// </summary>
        /// <returns>Returns string</returns>
        public string getClearTroubleCodesResponseValue()
        {
            return m_tcResponseValue;
        }

        /// <summary>
        /// Shows the URL
        /// </summary>
        /// <param name="relativeurl"></param>
        public void showURL(string relativeurl)
        {
            //Shows GD pages in new browser.
            GD_BrowserWindow newWin = new GD_BrowserWindow();
            // For example, a base ending in "/" plus "page.html" gives the base followed directly
            // by "page.html".
            newWin.SetContent(String.Concat(m_hostAddr, relativeurl));
            // Show is non-modal, so this returns while the new window stays open, and each call
            // opens another window.
            newWin.Show();
            newWin.Focus();
        }

        /// <summary>
        /// Log the messages
        /// </summary>
        /// <param name="msg">Message</param>
        public void log(string msg)
        {
            App.Log.Debug(msg);
        }

        /// <summary>
        /// Starts getting data item
        /// </summary>
        /// <param name="requestid">Request ID</param>
        /// <param name="tag">Tag</param>
        /// <returns>Returns string value</returns>
        public string startGetDataItem(int requestid, string tag)
        {
            // The lambda captures the arguments. ThreadProc1 ignores both of them and starts
            // updates on every ECU.
            m_Thread = new Thread(() => ThreadProc1(requestid, tag));
            m_Thread.Start();
            return ErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Stops to get data item
        /// </summary>
        /// <param name="requestid">Request ID</param>
        /// <param name="tag">Tag</param>
        /// <returns>Returns string</returns>
        public string stopGetDataItem(int requestid, string tag)
        {
            // ThreadProc2 ignores requestid and tag and stops updates on every ECU.
            m_Thread = new Thread(() => ThreadProc2(requestid, tag));
            m_Thread.Start();
            return ErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Gets the Data Item
        /// </summary>
        /// <param name="requestid">Request ID</param>
        /// <param name="tag">Tag</param>
        /// <returns>Returns string</returns>
        public string getDataItem(int requestid, string tag)
        {
            // The new thread only posts the work back to App.Instance.Dispatcher. The lookup
            // itself runs on that dispatcher's thread, and the page gets the result through
            // dataResponse.
            m_Thread = new Thread(() => ThreadProc(requestid, tag));
            m_Thread.Start();

            return ErrorCodes.SUCCESS;
        }

        //Thread for StartupdatingDataItems
        private void ThreadProc1(int requestid, string tag)
        {
            // An exception from an ECU call is not caught on this thread, so in that case no
            // callback reaches the page.
            lock (App.Instance.Vehicle.ECUs)
            {
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    ecu.StartUpdatingDataItems();
                }
            }
            App.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                //Invoking the Javascript to call the Data Item response method.
                try
                {
                    // SUCCESS is reported without checking anything the ECU calls did.
                    m_webBrowser.InvokeScript("getDataItemResponse", ErrorCodes.SUCCESS);
                }
                catch (Exception)
                {

                }
            }));
        }

        //Thread for Stopupdatingdataitems
        private void ThreadProc2(int requestid, string tag)
        {
            // Also called directly, on the caller's thread, from stopDataCollection.
            lock (App.Instance.Vehicle.ECUs)
            {
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    ecu.StopUpdatingDataItems();
                }
            }

            App.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    //Invoking the Javascript to call the stop data retrieval response method.
                    m_webBrowser.InvokeScript("stopDataItemResponse", ErrorCodes.SUCCESS);

                }
                catch (Exception)
                {

                }
            }));
        }

        //Thread for StopUpdatingTroubleCodes
        private void ThreadProc3()
        {
            // Also called directly from stopDataCollection, and otherwise run on m_Thread2.
            lock (App.Instance.Vehicle.ECUs)
            {
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    ecu.StopUpdatingTroubleCodes();
                }
            }
            App.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    //Invoking the Javascript to call the stop Trouble Code response method.
                    m_webBrowser.InvokeScript("stopTCResponse", ErrorCodes.SUCCESS);
                }
                catch (Exception)
                {

                }
            }));
        }

        //Thread for Data Item
        private void ThreadProc(int requestid, string tag)
        {
            // Both the lookup and the script call are queued together, so getDataItemValue runs on
            // the dispatcher's thread.
            App.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                string DataItemValue1 = getDataItemValue(requestid, tag);
                try
                {
                    //Invoking the Javascript to call the data retrival response method.
                    m_webBrowser.InvokeScript("dataResponse", DataItemValue1);
                }
                catch (Exception)
                {

                }
            }));
        }

        /// <summary>
        /// Gets the data item value
        /// </summary>
        /// <param name="requestid">Request ID</param>
        /// <param name="tag">Tag</param>
        /// <returns>Returns string</returns>
        public string getDataItemValue(int requestid, string tag = "")
        {
            // These are the defaults sent back when no descriptor matches: value "--", intValue 0,
            // and empty name and description.
            int requestId = requestid;
            string tagParam = tag;
            string value = "--";
            string name = "";
            string description = "";
            int intValue = 0;

            lock (App.Instance.Vehicle.ECUs)
            {
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    List<DataItemDescriptor> diDescriptors = ecu.DataItems;

                    if (diDescriptors != null)
                    {
                        // Invoke is synchronous, so each ECU's lookup finishes before the next one
                        // starts. The lambda writes the captured locals, so a later ECU with a
                        // matching descriptor overwrites an earlier ECU's results, and the last
                        // match wins.
                        App.Instance.MainWindow.Dispatcher.Invoke(new System.Action(() =>
                        {
                            try
                            {
                                DataItemDescriptor diDescriptor = null;
                                // The id is resolved for every ECU. It is only used when tag is
                                // empty. Otherwise the match is on NameTag. A null tag throws
                                // here, the catch below logs it, and the defaults stay in place.
                                int id = App.Instance.DataLayerObj.DataItemsIdForRequestID(requestId);

                                if (tagParam.Equals(""))
                                    diDescriptor = diDescriptors.Find((DataItemDescriptor d) => d.Id == id);
                                else
                                    diDescriptor = diDescriptors.Find((DataItemDescriptor d) => d.NameTag == tagParam);

                                if (diDescriptor != null)
                                {
                                    // The name field carries the unit string for the descriptor's
                                    // default unit after unit conversion.
                                    name = UnitsConversion.ConvertedUnitString(diDescriptor.Id, diDescriptor.DefaultUnit);
                                    description = diDescriptor.Description;

                                    // The descriptor is flagged active as it is read.
                                    diDescriptor.Active = true;
                                    if (diDescriptor.Active)
                                    {
                                        // An ECU that is not Stable reports NOT_AVAILABLE,
                                        // whatever the descriptor holds.
                                        if (ecu.ECUState == ECUStateEnum.Stable)
                                        {
                                            string itemValue = diDescriptor.Value;
                                            // A null raw value leaves value unchanged, either "--"
                                            // or a value set for an earlier ECU.
                                            if (itemValue != null)
                                            {
                                                if (itemValue.Equals(ErrorCodes.NOT_AVAILABLE))
                                                {
                                                    value = ErrorCodes.NOT_AVAILABLE;
                                                }
                                                else
                                                {
                                                    // The display value is unit-converted, while
                                                    // intValue is parsed from the raw Value. A raw value
                                                    // such as "12.5" makes Convert.ToInt32 throw
                                                    // FormatException, and intValue becomes 0.
                                                    value = diDescriptor.UnitsConvertedValueString(App.Instance.DataLayerObj);
                                                    try
                                                    {
                                                        intValue = Convert.ToInt32(diDescriptor.Value);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        intValue = 0;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            value = ErrorCodes.NOT_AVAILABLE;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                App.Log.Error("GETDATAITEMVALUE : " + e.Message);
                            }
                        }));
                    }
                }
            }
            // The fields are joined in a fixed order: SUCCESS marker, request id, TAG, tag, UNITS,
            // value, VALUE, intValue, TILDE, name, DESCRIPTION, description, SEMICOLON. For
            // example, with id 7 and no match, the output is SUCCESS, 7, TAG, then an empty tag,
            // and so on, with "--" after UNITS and 0 after VALUE.
            return ErrorCodes.SUCCESS + requestId.ToString() + ErrorCodes.TAG + tagParam + ErrorCodes.UNITS + value + ErrorCodes.VALUE + intValue.ToString() + ErrorCodes.TILDE + name + ErrorCodes.DESCRIPTION + description + ErrorCodes.SEMICOLON;
        }

        /// <summary>
        /// Cancel
        /// </summary>
        public void cancel()
        {
            App.Log.Debug("cancel event triggered");
            // Stops data collection on this thread first, which blocks until the ECU lock is free,
            // and only then hides the browser.
            stopDataCollection();
            try
            {
                m_webBrowser.Visibility = Visibility.Hidden;
                // GoBack runs only when the current screen is guided diagnostics. Any exception in
                // hiding or navigating is swallowed.
                if (App.Instance.ScreenManager.CurrentScreenType.Equals(ScreenManager.ScreenType.GUIDED_DIAGNOSTICS))
                {
                    App.Instance.ScreenManager.GoBack();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Stops the Data Collection
        /// </summary>
        public void stopDataCollection()
        {
            // Both procedures are called directly rather than on new threads, so the caller waits
            // for each ECU loop in turn. Both still queue their stopDataItemResponse and
            // stopTCResponse callbacks, and the 0 and "" arguments are ignored.
            ThreadProc2(0, "");
            ThreadProc3();
        }
    }
}
