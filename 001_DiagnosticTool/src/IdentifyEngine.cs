/*
 * Identifies an engine online without blocking the caller. DoIdentifyEngine queues the work on the
 * thread pool and builds a URL-encoded form from the command IDENTIFY, the app type, the serial
 * number, the vehicle's VIN (empty with no vehicle) and a UTC timestamp. It posts the form to the
 * address under DSAURLKEY in the server settings, deserializes the JSON reply and passes it to the
 * result handler. Any exception on that path goes to the error handler, also one thrown by the
 * result handler itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Online engine identification: posts what the tool knows (the adapter's serial-number probe
    /// result) to the ECU-update service and hands the vehicle id it answers to the result handler.
    /// Both handlers are called off the UI thread.
    /// </summary>
    public class IdentifyEngine
    {
        public delegate void ResultHandler(IdentifyEngineResponseType response);
        public delegate void ErrorHandler(Exception ex, string message);

        private readonly ResultHandler resulthandler;
        private readonly ErrorHandler errorhandler;

        public IdentifyEngine(ResultHandler resulthandler, ErrorHandler errorhandler)
        {
            this.resulthandler = resulthandler;
            this.errorhandler = errorhandler;
        }

        /// <summary>
        /// Property names match the reply's JSON keys. Newtonsoft matches them without regard to
        /// case.
        /// </summary>
        public class IdentifyEngineResponseType
        {
            public string result { get; set; }
            public string message { get; set; }
            public string vehicleid { get; set; }
        }

        public void DoIdentifyEngine(string serialNumber)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    App.Log.Debug("DoIdentifyEngine Called");
                    // Each value is encoded on its own and fields are joined by "&". A serial of
                    // "AB 12" is sent as "serial=AB+12".
                    string postData = "command=" + HttpUtility.UrlEncode("IDENTIFY") + "&";
                    postData += "app_type=" + HttpUtility.UrlEncode(ServerSettings.DefaultAppType()) + "&";
                    postData += "serial=" + HttpUtility.UrlEncode(serialNumber) + "&";
                    postData += "vin=" + HttpUtility.UrlEncode(App.Instance.Vehicle != null ? App.Instance.Vehicle.UniqueVehicleId : "") + "&";
                    // The format gives eight date digits, a dash and six 24-hour time digits.
                    postData += "request_timestamp=" + HttpUtility.UrlEncode(DateTime.Now.ToUniversalTime().ToString("yyyyMMdd-HHmmss"));

                    // A missing key throws KeyNotFoundException, which is reported through the
                    // error handler.
                    string url = ((IDictionary<string, string>)ServerSettings.Dict())[ServerSettings.DSAURLKEY];
                    string json = WebMethods.PostForm(url, postData);
                    App.Log.Debug("IdentifyEngine response " + json);
                    resulthandler(JsonConvert.DeserializeObject<IdentifyEngineResponseType>(json));
                }
                catch (Exception e)
                {
                    App.Log.DebugException("IdentifyEngine failed", e);
                    // The handler gets the exception and its message prefixed with "Error: ".
                    errorhandler(e, "Error: " + e.Message);
                }
            });
        }
    }
}
