/*
 * Uploads one report file to the sendReport web address on a BackgroundWorker that the constructor
 * starts itself, so creating the object is the whole call. The worker thread posts the file with
 * the vehicle and dealer identifiers as query-string parameters. It then parses the JSON reply and
 * calls the result callback on that thread, storing any exception in _ex instead. The completion
 * handler reports a stored exception to the error callback, unhooks both worker events and
 * disposes the object, so an instance serves a single upload.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Diagnostic_Tool {
    #region ReportUploadWorker class
    // Runs in another thread to upload a report file

    public class ReportUploadWorker : IDisposable {

        #region Delegate definitions

        public delegate void OnErrorDel(string errmsg, Exception e);
        public delegate void OnResultDel(bool complete, string errorstring);

        #endregion

        #region Private member variables

        /// <summary>
        /// Callbacks kept by the constructor; either stays null when the caller passes null, and
        /// each use checks for that first.
        /// </summary>
        protected OnErrorDel _onError;
        protected OnResultDel _onResult;
        protected BackgroundWorker _backgroundWorker;
        /// <summary>
        /// Set only by the worker's catch block and read by the completion handler, which runs
        /// after DoWork has returned.
        /// </summary>
        protected Exception _ex;
        protected string _web_errmsg = "";
        protected bool disposed = false;
        protected bool _success = false;
        protected string _filespec;
        private string _vin;
        private string _vehicle_id;
        private string _registration_guid;
        private string _dealer_number;

        #endregion

        #region ReportUploadWorker Constructor :: Starts asynchronous upload of a report

        /// <summary>
        /// All arguments are stored before RunWorkerAsync, because DoWork reads them on the worker
        /// thread as soon as it starts.
        /// </summary>
        public ReportUploadWorker(OnErrorDel onerror, OnResultDel onresult, string filespec, string vin, string vehicle_id, string registration_guid, string dealer_number) {

            _filespec = filespec;
            _vin = vin;
            _vehicle_id = vehicle_id;
            _registration_guid = registration_guid;
            _dealer_number = dealer_number;

            if (onerror != null) _onError += new OnErrorDel(onerror);
            if (onresult != null) _onResult += new OnResultDel(onresult);

            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            _backgroundWorker.RunWorkerAsync();
        }

        #endregion

        #region DoWork : Runs in background thread

        private void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e) {

            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "ReportUploadWorker";

            try {

                using WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
                NameValueCollection nvc = new NameValueCollection();
                //Add the parameters
                nvc.Add("vin", _vin);
                nvc.Add("vehicle_id", _vehicle_id);
                nvc.Add("registration_guid", _registration_guid);
                nvc.Add("dealer_number", _dealer_number);
                nvc.Add("msg_type", "xmlreport");
                // Assigning QueryString makes WebClient append these pairs to the URL, so
                // UploadFile sends them alongside the multipart file body.
                wc.QueryString = nvc;

                string url;

                url = Global.My_Web_Addresses["sendReport"];

                byte[] result = wc.UploadFile(url, _filespec);

                // With no result callback the reply is neither decoded nor parsed.
                if (_onResult != null) {
                    // The reply is decoded as UTF-8, the client encoding.
                    string result_string = Encoding.UTF8.GetString(result, 0, result.Length);

                    Dictionary<string, string> s = null;

                    s = JsonConvert.DeserializeObject<Dictionary<string, string>>(result_string);

                    // The reply must be a flat JSON object of strings with a result key; a missing
                    // key throws and the exception reaches _onError instead. For example,
                    // {"result":"failed","notification":"x"} gives _onResult(false, "x") on the
                    // worker thread.
                    if (s["result"].Equals("success")) {
                        _onResult(true, "");
                    }
                    else {
                        _onResult(false, s["notification"]);
                    }
                }

                return;

            }
            catch (System.Exception ex) {
                // Swallowing the exception leaves e.Error empty, so the completion handler learns
                // of the failure only through _ex.
                App.Log.DebugException("_backgroundWorker_DoWork() : exception:", ex);
                _ex = ex;
                return;
            }

        }

        #endregion

        #region RunWorkerCompleted.. :: Handles thread results and deconstruction

        protected void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {

            // A stored exception is passed on together with _web_errmsg, which nothing in this
            // class assigns after its empty initial value.
            if (!_success) {
                if (_ex != null) {
                    if (_onError != null) _onError(_web_errmsg, _ex);
                }
            }

            // Unhooking both handlers and disposing from inside the completion handler ends the
            // instance's life once the upload finishes.
            _backgroundWorker.DoWork -= new System.ComponentModel.DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);

            Dispose();
        }

        #endregion

        #region Cancel

        public void Cancel() {
            // CancelAsync only raises the worker's CancellationPending flag.
            if (_backgroundWorker != null) _backgroundWorker.CancelAsync();
        }

        #endregion

        #region Dispose

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless, for instance an explicit Dispose after
        /// the completion handler has already run it.
        /// </summary>
        protected void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    if (_backgroundWorker != null) _backgroundWorker.Dispose();
                }
                disposed = true;
            }
        }

        #endregion

    }

    #endregion

}
