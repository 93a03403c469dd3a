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
    /// in the constructor. Built like ReportUploadWorker.
    /// </summary>
    public class DebugUploadWorker
    {
        public delegate void OnErrorDel(string errmsg, Exception e);
        public delegate void OnResultDel(bool complete, string errorstring);

        private readonly OnErrorDel onError;
        private readonly OnResultDel onResult;
        private readonly string zipPath;
        private readonly string condition;
        private readonly string mailSubject;
        private readonly BackgroundWorker backgroundWorker;

        public DebugUploadWorker(OnErrorDel onerror, OnResultDel onresult, string zipPath, string condition, string mailSubject)
        {
            onError = onerror;
            onResult = onresult;
            this.zipPath = zipPath;
            this.condition = condition;
            this.mailSubject = mailSubject;

            backgroundWorker = new BackgroundWorker();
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
                wc.QueryString = nvc;

                byte[] result = wc.UploadFile(Global.My_Web_Addresses["sendDebug"], zipPath);
                Dictionary<string, string> s = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(result));
                bool success = s != null && s.ContainsKey("result") && s["result"].Equals("success");
                App.Log.Debug("Debug package upload " + (success ? "done" : "refused"));
                onResult?.Invoke(success, success || s == null || !s.ContainsKey("notification") ? "" : s["notification"]);
            }
            catch (Exception ex)
            {
                App.Log.DebugException("DebugUploadWorker: upload failed", ex);
                onError?.Invoke(ex.Message, ex);
            }
        }
    }
}
