/*
 * Uploads queued archive files, one POST each, to the uploadArchives web address on a thread-pool
 * thread started by DoUploadArchives. The callback prepares _queued and _archive folders under the
 * _send folder of the user data path and trims them. It then reads each queued file as text and
 * posts it as a form-encoded body. Each trimmed reply is parsed by _log_response into an
 * UploadArchivesResponseType for the result handler, and the file is moved to _archive. Failures
 * go to the error handler, mostly with a null exception and a message, and both handlers run on
 * the pool thread.
 */
using System;
using System.Threading;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using System.Text;

namespace Diagnostic_Tool {
    public class UploadArchives {

        public delegate void ResultHandler(UploadArchivesResponseType response);
        private ResultHandler Results;

        public delegate void ErrorHandler(Exception ex, string message);
        private ErrorHandler Errors;

        /// <summary>
        /// Handlers are combined into the private delegates, which Callback and _log_response
        /// invoke without a null check.
        /// </summary>
        public UploadArchives(ResultHandler resulthandler, ErrorHandler errorhandler) {
            Results += resulthandler;
            Errors += errorhandler;
        }
        
        /// <summary>
        /// Shape of the JSON reply; Json.NET fills result and message through the public setters,
        /// matching property names case-insensitively.
        /// </summary>
        public class UploadArchivesResponseType {
            public UploadArchivesResponseType() { }
            string _result;
            string _message;

            public string result {
                get { return _result; }
                set { _result = value; }
            }

            public string message {
                get { return _message; }
                set { _message = value; }
            }
        }
        

        /// <summary>
        /// Static, so one event is shared by every instance; _log_response sets it after each reply
        /// and nothing in this class resets it.
        /// </summary>
        static readonly ManualResetEvent _event = new ManualResetEvent(false);

        public void DoUploadArchives() {
            ThreadPool.QueueUserWorkItem(Callback);
        }

        /// <summary>
        /// Besides logging, this delivers the parsed reply to Results; an exception thrown by that
        /// handler lands in the inner catch and is reported as a JSON parse error.
        /// </summary>
        private void _log_response(string s) {
            App.Log.Debug("UploadArchivesResponseType :");
            try {
                UploadArchivesResponseType j = null;
                try {
                    j = JsonConvert.DeserializeObject<UploadArchivesResponseType>(s);
                    Results(j);
                }
                catch (Exception ex3) {
                    App.Log.DebugException("UploadArchivesResponseType Json Parse Exception. JSON = " + s, ex3);
                    Errors(ex3, "UploadArchivesResponseType Json Parse Exception. JSON = " + s);
                }

            }
            catch (Exception ex) {
                App.Log.DebugException("UploadArchivesResponseType. Exception ", ex);
                Errors(ex, "UploadArchivesResponseType Exception");
            }
            _event.Set();
        }



        private void Callback(Object state) {
            try {
                App.Log.Debug("Upload Archives Callback started...");

                string basepath = Path.Combine(App.Instance.UserDataPath, "_send");
                // This tests and creates the parent of _send, not _send itself; _send appears when
                // _queued is created below, since CreateDirectory builds missing parents.
                if (!Directory.Exists(Path.GetDirectoryName(basepath))) { // create the base directory...
                    Directory.CreateDirectory(Path.GetDirectoryName(basepath));
                }
                string path = Path.Combine(basepath, "_queued"); // input files go here...
                if (!Directory.Exists(path)) { // create the input directory...
                    Directory.CreateDirectory(path);
                }
                string path2 = Path.Combine(basepath, "_archive");  // uploaded archives go here...
                if (!Directory.Exists(path2)) { // create the output upload archives directory...
                    Directory.CreateDirectory(path2);
                }

                // always clean out previous failed uploads...
                string[] files = Directory.GetFiles(path);
                // Every file with an extension is deleted, so only extension-less files are ever
                // uploaded: report.tmp is removed while report stays queued.
                foreach (string filespec in files) {
                    if (File.Exists(filespec)) {
                        if (Path.GetExtension(filespec).Length > 0) {
                            File.Delete(filespec);
                        }
                    }
                }

                // only keep the newest 500 files...
                foreach (FileInfo fi in new DirectoryInfo(path).GetFiles().OrderByDescending(x => x.LastWriteTime).Skip(500)) fi.Delete();
                foreach (FileInfo fi in new DirectoryInfo(path2).GetFiles().OrderByDescending(x => x.LastWriteTime).Skip(500)) fi.Delete();


                files = Directory.GetFiles(path);
                App.Log.Debug("File count = " + files.Length);
                int fc = 0;
                foreach (string filespec in files) {
                    // fc is tested before it increments, so eleven files pass and the twelfth
                    // throws; the outer catch reports it and the rest stay queued for a later run.
                    if (fc++ > 10) throw new Exception("exceeded max=" + 10);
                    if (File.Exists(filespec)) {
                        App.Log.Debug("Processing file: " + filespec);

                        string value = File.ReadAllText(filespec);
                        string url = Global.My_Web_Addresses["uploadArchives"];
                        try {

                            var request = WebRequest.Create(url);
                            // The system default proxy is assigned only when the connectivity
                            // check found proxy credentials working; otherwise the Proxy property
                            // is left as created.
                            if ((App.Instance.ConnectedToInternet == App.InternetCheckerState.ProxyCredentialsOk))
                                request.Proxy = WebRequest.DefaultWebProxy;
                            request.ContentType = "application/x-www-form-urlencoded";
                            request.Method = "POST";

                            // ASCII encoding turns any non-ASCII character of the file into '?',
                            // and ContentLength must match this byte count rather than the string
                            // length.
                            var data = Encoding.ASCII.GetBytes(value);

                            request.ContentLength = data.Length;

                            var stream = request.GetRequestStream();
                            stream.Write(data, 0, data.Length);
                            stream.Close();
                                                        
                            var result = request.GetResponse();
                            // Returning here abandons the remaining queued files as well as this
                            // one, and they all stay in _queued.
                            if (result == null) {
                                App.Log.Debug("Upload archives file timeout!");                                
                                Errors(null, "Upload Archives :: " + Properties.Resources.UploadArchivesTimedOut);
                                return;
                            }

                            StreamReader sr = new StreamReader(result.GetResponseStream());
                            string response = sr.ReadToEnd();
                            response = response.Trim();

                            _log_response(response);

                            // The file is archived whenever a reply was read, whatever its result
                            // field says, while a failed request leaves it in _queued. An archive
                            // with the same name is deleted first because File.Move does not
                            // overwrite.
                            try {                                
                                string newroot = Path.Combine(path2, Path.GetFileName(filespec));
                                if (File.Exists(newroot)) File.Delete(newroot);
                                File.Move(filespec, newroot);
                            }
                            catch (Exception ex5) {
                                App.Log.DebugException("Error moving archive to full logs folder!", ex5);
                            }
                        }
                        catch (Exception ex4) {                            
                            App.Log.DebugException("Upload archives file Exception:", ex4);
                            // Catching per file lets the loop go on to the next file after a
                            // failed request.
                            Errors(null, "Upload Archives :: " + ex4.Message);
                        }
                    }
                }

            }
            catch (Exception e) {
                App.Log.DebugException("Upload archives file Exception:", e);
                Errors(null, "Upload Archives :: " + e.Message);
            }

        }

    }


}
