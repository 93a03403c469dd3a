/*
 * Sends a zip file plus four query fields to the address stored under "sendDebug" on a
 * BackgroundWorker thread, then reports the outcome through the caller's delegates. The
 * constructor stores its arguments and starts the worker at once, so the caller only needs to
 * construct the object. Both callbacks run on the worker thread, not the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Uploads a debug package (zip) to the support service in the background; the upload starts
    /// in the constructor. Built like ReportUploadWorker, with its callback types.
    /// </summary>
    public class DebugUploadWorker
    {
        private readonly ReportUploadWorker.OnErrorDel onError;
        private readonly ReportUploadWorker.OnResultDel onResult;
        private readonly string zipPath;
        private readonly string condition;
        private readonly string mailSubject;

        public DebugUploadWorker(ReportUploadWorker.OnErrorDel onerror, ReportUploadWorker.OnResultDel onresult, string zipPath, string condition, string mailSubject)
        {
            onError = onerror;
            onResult = onresult;
            this.zipPath = zipPath;
            this.condition = condition;
            this.mailSubject = mailSubject;

            // No RunWorkerCompleted handler is attached, so the caller learns every outcome,
            // including exceptions, only through onResult or onError called from inside DoWork.
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += DoWork;
            backgroundWorker.RunWorkerAsync();
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("condition", condition);
                nvc.Add("subject", mailSubject);
                nvc.Add("mobo", App.GetMotherboardID());
                nvc.Add("msg_type", "debugpackage");
                // The fields go in the URL's query string; UploadFile posts only the file itself,
                // as multipart form data.
                wc.QueryString = nvc;

                byte[] result = wc.UploadFile(Global.My_Web_Addresses["sendDebug"], zipPath);
                Dictionary<string, string> s = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(result));
                // Success requires a JSON object whose "result" is "success". A JSON null reply
                // gives s == null and counts as refused, while non-JSON text throws and goes to
                // onError.
                bool success = s != null && s.ContainsKey("result") && s["result"].Equals("success");
                App.Log.Debug("Debug package upload " + (success ? "done" : "refused"));
                // The notification is passed only on a refusal whose reply has that key. For
                // example, {"result":"fail","notification":"Busy"} gives onResult(false, "Busy"),
                // and a success always gives an empty message.
                onResult?.Invoke(success, success || s == null || !s.ContainsKey("notification") ? "" : s["notification"]);
            }
            catch (Exception ex)
            {
                App.Log.DebugException("DebugUploadWorker: upload failed", ex);
                // This catches failures of the upload, of the reply parsing, and of onResult
                // itself, since that call is inside the try.
                onError?.Invoke(ex.Message, ex);
            }
        }
    }
}
