/*
 * Asks the update server whether reflash updates exist for the ECUs of the current vehicle, and
 * reports the outcome through one of two callbacks supplied by the caller. DoCheckForECUUpdate
 * runs on a thread-pool thread. It builds a URL-encoded form body from vehicle and ECU data,
 * choosing the fields by the procedure string given to the constructor, and POSTs it to the URL
 * held under ServerSettings.DSAURLKEY. ParseResponse turns the JSON reply into a
 * CheckForECUUpdateResponseType and passes it to the result handler, or passes the failure to the
 * error handler. When the request itself fails, WriteErrorData also saves the posted body to a
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Diagnostic_Tool.Properties;
using Newtonsoft.Json;
using PRIVIVANVehicle;
using PRIVIVANVehicle.ECU;

/// <summary>
/// This procedure checks to see if there are any remote reflash updates available for any ECU's
/// </summary>

namespace Diagnostic_Tool
{
    /// <summary>
    /// Instances hold only the two handlers and the procedure string, none of which a call changes.
    /// Each call to DoCheckForECUUpdate therefore starts an independent request.
    /// </summary>
    public class CheckForECUUpdate
    {
        /// <summary>
        /// Receives only a reply that has passed the field checks in ParseResponse, and is called
        /// on a thread-pool thread.
        /// </summary>
        public delegate void ResultHandler(CheckForECUUpdateResponseType response);
        /// <summary>
        /// The exception is null for failures found before or during the request, and set only for
        /// failures in ParseResponse. The message can be empty, as in the two UPDATE checks that
        /// stop before posting.
        /// </summary>
        public delegate void ErrorHandler(Exception ex, string message);

        private ResultHandler resulthandler;
        private ErrorHandler errorhandler;
        /// <summary>
        /// Compared case-sensitively against "UPDATE" and "CREATE". Any other value posts only the
        /// common fields, with no command.
        /// </summary>
        string procedure;

        /// <summary>
        /// Both handlers must be non-null, because every path calls Invoke on one of them without a
        /// null check. The fields start null, so += here simply stores the given delegate.
        /// </summary>
        public CheckForECUUpdate(ResultHandler resulthandler, ErrorHandler errorhandler, string procedure = "UPDATE")
        {
            this.resulthandler += resulthandler;
            this.errorhandler += errorhandler;
            this.procedure = procedure;
        }

        /// <summary>
        /// Static, so every instance shares one event. Only ParseResponse sets it, after a handler
        /// has run. The early returns and request failures in DoCheckForECUUpdate leave it
        /// untouched, and nothing here resets it.
        /// </summary>
        private static readonly ManualResetEvent mreCheckForECUupdate = new ManualResetEvent(false);

        public void DoCheckForECUUpdate()
        {
            // All work, including the handler calls, runs on the pool thread queued below, so
            // DoCheckForECUUpdate returns at once.
            WaitCallback callback_checkForUpdate = (state) =>
            {
                String postData = "";
                try
                {
                    App.Log.Debug("DoCheckForECUUpdate Called");

                    // Each field is name=value, with the value URL-encoded and an & appended so
                    // the next field can be concatenated directly. The last field in each branch
                    // has no trailing &.
                    postData = "devnet2_get_ecu_update_info.php?vehicle_id=" + HttpUtility.UrlEncode(App.Instance.Vehicle.VehicleId.ToString()) + "&";

                    postData += "app_type=" + HttpUtility.UrlEncode(ServerSettings.DefaultAppType()) + "&";
                    postData += "vin="+ HttpUtility.UrlEncode(App.Instance.Vehicle.UniqueVehicleId) + "&"; // send Unique Vehicle ID as VIN
                    postData += "";
                    // In UTC, formatted as four-digit year, month and day, a dash, then 24-hour
                    // hours, minutes and seconds.
                    postData += "request_timestamp=" + HttpUtility.UrlEncode(DateTime.Now.ToUniversalTime().ToString("yyyyMMdd-HHmmss")) + "&";

                    if (this.procedure.Equals("UPDATE"))
                    {
                        //Changes are applied to the vehicle plugged in and turned on (Not to an existing configuration).
                        postData += "command=" + HttpUtility.UrlEncode("UPDATE") + "&";

                        Dictionary<string, Dictionary<string, string>> ECUs = GetReplaceECUs();
                        Dictionary<string, string> ecu = null;
                        bool attached = false;
                        // attached becomes true if any value in any ECU's ID list is non-empty; a
                        // null value throws here and is reported by the outer catch. After the
                        // loop, ecu holds the ID list of the last ECU enumerated, and only that
                        // list is checked by IsNewECU. With no ECUs, attached stays false and ecu
                        // stays null.
                        foreach (var e in ECUs)
                        {
                            foreach (var k in e.Value)
                            {
                                if (k.Value.Length > 0)
                                {
                                    attached = true;
                                }
                            }
                            ecu = e.Value;
                        }
                        // Both stops below call the error handler with no exception and an empty
                        // message, and nothing is posted.
                        if (!attached)
                        {
                            errorhandler.Invoke(null, "");
                            return;
                        }

                        if (IsNewECU(ecu))
                        {
                            errorhandler.Invoke(null, "");
                            return;
                        }

                        // The JSON maps each ECU's database identifier string to its ID
                        // dictionary. The trouble codes on the next line use the same keys.
                        postData += "replaced_ecu=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(ECUs)) + "&";
                        postData += "ecu_trouble_codes=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(GetECUTroubleCodes())) + "&";
                        // GetEngineHours returns an empty string on failure, so this field can be
                        // posted empty instead of stopping the request.
                        postData += "engine_hours=" + HttpUtility.UrlEncode(GetEngineHours());
                    }

                    if (this.procedure.Equals("CREATE"))
                    {
                        //Changes are made to a configuraiton outside the program and applied during create.

                        postData += "command=" + HttpUtility.UrlEncode("UPLOAD") + "&";

                        // CREATE calls GetReplaceECUs without UPDATE's attached and IsNewECU
                        // checks. In place of trouble codes and engine hours, it adds the engine
                        // and vehicle numbers entered on the Replace ECU screen.
                        postData += "replaced_ecu=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(GetReplaceECUs())) + "&";

                        postData += "engine_model=" + HttpUtility.UrlEncode(App.Instance.ScreenManager.Replace_ECU_Screen.EngineModelNumber) + "&";
                        postData += "engine_spec=" + HttpUtility.UrlEncode(App.Instance.ScreenManager.Replace_ECU_Screen.EngineSpecNumber) + "&";
                        postData += "engine_serial=" + HttpUtility.UrlEncode(App.Instance.ScreenManager.Replace_ECU_Screen.EngineSerialNumber) + "&";
                        postData += "vehicle_identification=" + HttpUtility.UrlEncode(App.Instance.ScreenManager.Replace_ECU_Screen.VehicleIdentificationNumber);
                    }

                    // A missing key, or a dictionary that is not string-to-string, throws here
                    // before the request try. That failure reaches the outer catch, so no error
                    // data file is written.
                    string url = ((IDictionary<string, string>)ServerSettings.Dict())[ServerSettings.DSAURLKEY];

                    try
                    {
                        WebRequest request = WebRequest.Create(url);
                     
                        // The default system proxy is attached only when the app has recorded that
                        // proxy credentials work. Otherwise the request keeps WebRequest's own
                        // default.
                        if (App.Instance.ConnectedToInternet == App.InternetCheckerState.ProxyCredentialsOk)
                        {
                            request.Proxy = WebRequest.DefaultWebProxy;
                        }

                        request.ContentType = "application/x-www-form-urlencoded";
                        request.Method = "POST";

                        // After UrlEncode every character in the body is ASCII, so the byte count
                        // equals the string length.
                        byte[] byteArray = Encoding.ASCII.GetBytes(postData);

                        // ContentLength has to be set before GetRequestStream is called, because
                        // the request rejects the change once its stream is open.
                        request.ContentLength = byteArray.Length;
                        var dataStream = request.GetRequestStream();
                        dataStream.Write(byteArray, 0, byteArray.Length);
                        dataStream.Close();

                        using WebResponse response = request.GetResponse();
                        if (response == null)
                        {
                            App.Log.Debug("Timed Out Waiting For Response");
                            errorhandler.Invoke(null, "Error: " + Resources.CheckForUpdateTimedOut);
                            return;
                        }

                        // Disposing the response at the end of this block closes its stream, which
                        // the reader reads, and frees the connection.
                        StreamReader streamReader = new StreamReader(response.GetResponseStream());
                        // Trimmed so whitespace or newlines around the JSON do not reach the
                        // deserializer.
                        ParseResponse(streamReader.ReadToEnd().Trim());
                    }
                    catch (Exception e)
                    {
                        App.Log.DebugException("Exception Caught ", e);

                        // A server that gives no answer at all (refused, unreachable, timed out)
                        // is reported as NO_INTERNET; an HTTP error answer keeps its message.
                        errorhandler.Invoke(null, e is WebException && ((WebException)e).Response == null ? ResponseCodes.NO_INTERNET : "Error: " + e.Message);
                        // The body is saved only for failures inside this request block. If saving
                        // fails, the failure is logged and the error handler is not called again.
                        try
                        {
                            string fn = WriteErrorData(postData);
                            App.Log.Debug("Error Data dumped to file: " + fn);
                        }
                        catch (Exception ee)
                        {
                            App.Log.DebugException("Exception Dumping Error Data to Diagnostic File ", ee);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches errors from building the body, such as GetReplaceECUs or
                    // GetECUTroubleCodes rethrowing, and from the URL lookup. If the error handler
                    // throws inside the inner catch, the exception lands here and the handler is
                    // called a second time.
                    App.Log.DebugException("Exception Caught Processing Retrieve Update Information ", e);
                    errorhandler.Invoke(null, "Error: " + e.Message);
                }
           };
            ThreadPool.QueueUserWorkItem(callback_checkForUpdate);
        }

        /// <summary>
        /// Returns true only when macecuid is exactly "N-A" (hyphen) and either ecuid_matches_wtrp
        /// is "false" or macecuserialnumber is "N/A" (slash). Comparisons are case-sensitive and
        /// made after Trim. For example, macecuid "N-A", ecuid_matches_wtrp "true" and serial "N/A"
        /// give true, while serial "12345" gives false. A missing key throws, and the empty catch
        /// turns that into false.
        /// </summary>
        private bool IsNewECU(Dictionary<string, string> ecuIDList)
        {
            try
            {
                string macecuserialnumber = ecuIDList["macecuserialnumber"].Trim();
                string macecuid = ecuIDList["macecuid"].Trim();
                string ecuidMatchesWtrp = ecuIDList["ecuid_matches_wtrp"].Trim();

                if (macecuid.Equals("N-A"))
                {
                    if ((ecuidMatchesWtrp.Equals("false")) || (macecuserialnumber.Equals("N/A")))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
       
        /// <summary>
        /// For each ECU, builds a list of maps with the keys codenumber, description and status,
        /// keyed by the same identifier string as GetReplaceECUs. An ECU with no codes gets an
        /// empty list. Two ECUs with the same identifier make Add throw; that and any other failure
        /// is logged and rethrown to DoCheckForECUUpdate.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, string>>> GetECUTroubleCodes()
        {
            var ecu_TroubleCodes = new Dictionary<string, List<Dictionary<string, string>>>();
            try
            {
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    List<Dictionary<string, string>> listOfTroubleCodes = new List<Dictionary<string, string>>();

                    foreach (TroubleCode trouble_code in ecu.GetTroubleCodes())
                    {
                        var troubleCodeMap = new Dictionary<string, string>();
                        troubleCodeMap.Add("codenumber", trouble_code.CodeNumber);
                        troubleCodeMap.Add("description", trouble_code.Description);
                        troubleCodeMap.Add("status", trouble_code.StatusString);
                        listOfTroubleCodes.Add(troubleCodeMap);
                    }
                    string s = ecu.ECUDBIdentifier.ToString();

                    ecu_TroubleCodes.Add(s, listOfTroubleCodes);
                }
            }
            catch (Exception e)
            {
                App.Log.ErrorException("Exception Caught Getting ECU Trouble Codes", e);
                throw e;
            }
            return ecu_TroubleCodes;
        }

        /// <summary>
        /// Any failure reading from the ECM is logged and yields an empty string, so missing engine
        /// hours never stop the UPDATE request.
        /// </summary>
        private string GetEngineHours()
        {
            var engineHours = "";
            try
            {
                engineHours = App.Instance.Vehicle.ECM.GetEngineHours();
            }
            catch (Exception e)
            {
                App.Log.ErrorException("Exception Caught Getting Engine Hours For Remote Reflash", e);
            }
            return engineHours;
        }

        /// <summary>
        /// This procedure collects the ECU identification data of every ECU plugged into the diagnostic program.
        /// It returns a dictionary keyed by the ECU database identifier.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetReplaceECUs()
        {
            var ecu_list = new Dictionary<string, Dictionary<string, string>>();

            App.Log.Debug("GetReplaceECUs Called");
            try
            {
                foreach (IECU ecu in App.Instance.Vehicle.ECUs)
                {
                    Dictionary<string, string> ecuIDList = ecu.EcuId.GetECUIDList(3, true);

                    string s = ecu.ECUDBIdentifier.ToString();
                    // A repeated database identifier makes Add throw ArgumentException, which is
                    // logged and rethrown like any other failure.
                    ecu_list.Add(s, ecuIDList);
                }
            }
            catch (Exception e)
            {
                App.Log.ErrorException("Exception Caught Getting Replaced ECUs", e);
                throw e;
            }
            return ecu_list;
        }

        /// <summary>
        /// This procedure stores the data sent to the server in the DiagnosticData\UpdateData folder of the user data path,
        /// in a file of the form "ECU_Update_Info_UniqueVehicleID_DateStamp", which is used for troubleshooting the remote reflash procedure
        /// </summary>
        private string WriteErrorData(string err_msg)
        {
            // The first check below tests the parent of DiagnosticData, which is UserDataPath
            // itself. DiagnosticData is created by the UpdateData call, since CreateDirectory
            // makes every missing directory on a path.
            string folderPath = Path.Combine(App.Instance.UserDataPath, "DiagnosticData");
            /* Create the folder if it's not present */
            if (!Directory.Exists(Path.GetDirectoryName(folderPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(folderPath));
            }

            string folderPathDiag = Path.Combine(folderPath, "UpdateData");
            /* Create the folder if it's not present */
            if (!Directory.Exists(folderPathDiag))
            {
                Directory.CreateDirectory(folderPathDiag);
            }

            // ServerErrorData is created and any file there with the same name is deleted, but the
            // body is written only to UpdateData.
            string folderPathDiagError = Path.Combine(folderPath, "ServerErrorData");
            /* Create the folder if it's not present */
            if (!Directory.Exists(folderPathDiagError))
            {
                Directory.CreateDirectory(folderPathDiagError);
            }

            // Names have no extension and change once per second. Two failures in the same UTC
            // second therefore share a name, and the later one replaces the earlier file.
            var filename = "ECU_Update_Info_" + App.Instance.Vehicle.UniqueVehicleId.ToString() + "_" + DateTime.Now.ToUniversalTime().ToString("yyyyMMdd-HHmmss");

            var fileNameUpdate = Path.Combine(folderPathDiag, filename);
            var fileNameError = Path.Combine(folderPathDiagError, filename);

            if (File.Exists(fileNameUpdate))
            {
                File.Delete(fileNameUpdate);
            }

            if (File.Exists(fileNameError))
            {
                File.Delete(fileNameError);
            }
            // File.CreateText writes UTF-8, and the body is ASCII, so the saved bytes match what
            // was posted. The caller only logs the returned path.
            StreamWriter sw = File.CreateText(fileNameUpdate);
            sw.Write(err_msg);
            sw.Close();

            return fileNameUpdate;
        }

        private void ParseResponse(string response)
        {
            App.Log.Debug("Parsing Response");

            try
            {
                CheckForECUUpdateResponseType r = null;
                try
                {
                    // A reply that is null or lacks a field the result handler compares goes to
                    // the error handler like any other unusable reply.
                    r = JsonConvert.DeserializeObject<CheckForECUUpdateResponseType>(response);
                    // Only these three string fields are checked. message, url and the remaining
                    // fields may be absent.
                    if (r == null || r.result == null || r.has_history == null || r.recommendation == null)
                    {
                        throw new JsonException("result, has_history or recommendation missing");
                    }

                    // An exception thrown by the result handler is caught below, so the error
                    // handler can run after the result handler has already received the reply.
                    resulthandler.Invoke(r);
                }
                catch (Exception e)
                {
                    App.Log.DebugException("ParseResponse Exception " + response, e);

                    errorhandler.Invoke(e, "ParseResponse Exception " + response);
                }
            }
            catch (Exception e)
            {
                // Reached only if the logging or the error handler in the inner catch throws.
                App.Log.DebugException("ParseResponse Exception Line", e);

                errorhandler.Invoke(e, "ParseResponse Exception Line");
            }
            // Set after either handler returns, unless the error handler call in the outer catch
            // throws.
            mreCheckForECUupdate.Set();
        }

        /// <summary>
        /// Property names are the JSON field names of the reply, so renaming one stops that field
        /// from binding.
        /// </summary>
        public class CheckForECUUpdateResponseType
        {
            private string resultValue;

            private string messageValue;

            private string recommendationValue;

            private string urlValue;

            private string reflashFileDescriptionValue;

            /// <summary>
            /// The int fields hold 0 when the reply omits them. A JSON null for one makes
            /// deserialization throw, and ParseResponse sends that to the error handler.
            /// </summary>
            private int reflashFileIdValue;

            private int ecuIdValue;

            private string uniqueIdValue;

            private string hasHistoryValue;

            public string result
            {
                set
                {
                    this.resultValue = value;
                }
                get
                {
                    return this.resultValue;
                }
            }

            public string message
            {
                set
                {
                    this.messageValue = value;
                }
                get
                {
                    return this.messageValue;
                }
            }

            public string recommendation
            {
                set
                {
                    this.recommendationValue = value;
                }
                get
                {
                    return this.recommendationValue;
                }
            }

            public string url
            {
                set
                {
                    this.urlValue = value;
                }
                get
                {
                    return this.urlValue;
                }
            }

            public string reflash_file_description
            {
                set
                {
                    this.reflashFileDescriptionValue = value;
                }
                get
                {
                    return this.reflashFileDescriptionValue;
                }
            }

            public int reflash_file_id
            {
                set
                {
                    this.reflashFileIdValue = value;
                }
                get
                {
                    return this.reflashFileIdValue;
                }
            }

            public int ecu_id
            {
                set
                {
                    this.ecuIdValue = value;
                }
                get
                {
                    return this.ecuIdValue;
                }
            }

            public string uniqueid
            {
                set
                {
                    this.uniqueIdValue = value;
                }
                get
                {
                    return this.uniqueIdValue;
                }
            }

            public string has_history
            {
                set
                {
                    this.hasHistoryValue = value;
                }
                get
                {
                    return this.hasHistoryValue;
                }
            }
        }
    }
}
