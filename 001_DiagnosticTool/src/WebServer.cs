/*
 * Serves HTTP requests for the given URI prefixes through an HttpListener that the constructor
 * already starts, so requests can arrive before Run. Run loops on a pool thread, taking each
 * context from GetContext and handling it in its own pool work item. The responder delegate
 * answers a request with a string sent as UTF-8, or with null to have the matching file from
 * ContentFolder served instead. Stop ends the listener and, with it, the loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Text;
using System.Web;

namespace Diagnostic_Tool
{
    public class WebServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string> _responderMethod;

        public WebServer(string[] prefixes, Func<HttpListenerRequest, string> method)
        {
            if (!HttpListener.IsSupported)
                throw new NotSupportedException(
                    "Needs Windows XP SP2, Server 2003 or later.");

            // URI prefixes are required, for example 
            // "http://localhost:8080/index/".
            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes");

            // A responder method is required
            if (method == null)
                throw new ArgumentException("method");

            // HttpListener requires each prefix to end in a slash and rejects others with an
            // exception from Add.
            foreach (string s in prefixes) {
                _listener.Prefixes.Add(s);

                App.Log.Debug("Prefix :: " + s);
            }

            _responderMethod = method;
            _listener.Start();
        }

        public WebServer(Func<HttpListenerRequest, string> method, params string[] prefixes)
            : this(prefixes, method) { }

        public void Run()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver running...");
                try
                {
                    while (_listener.IsListening)
                    {
                        // GetContext blocks until a request arrives and its result is handed to
                        // the work item as state, so each request is answered on its own pool
                        // thread while the loop waits for the next.
                        ThreadPool.QueueUserWorkItem((c) =>
                        {                            
                            var cx = c as HttpListenerContext;
                            try
                            {
                                string rstr = _responderMethod(cx.Request);
                                // A null answer falls through to ContentFile; any other string,
                                // including an empty one, is the whole body.
                                byte[] buf = rstr != null ? Encoding.UTF8.GetBytes(rstr) : ContentFile(cx);
                                cx.Response.ContentLength64 = buf.Length;
                                cx.Response.OutputStream.Write(buf, 0, buf.Length);
                            }
                            catch (Exception ex)
                            {
                                App.Log.DebugException("WebServer error: ", ex);
                            }
                            finally
                            {
                                // always close the stream
                                cx.Response.OutputStream.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch { } // suppress any exceptions
            });
        }

        /// <summary>
        /// Folder whose files answer the requests the responder leaves to it (a null answer).
        /// </summary>
        public string ContentFolder { get; set; }

        /// <summary>
        /// The file of ContentFolder that the request's path below its prefix names; 404 when there is none.
        /// </summary>
        private byte[] ContentFile(HttpListenerContext cx)
        {
            string path = cx.Request.Url.AbsolutePath;
            foreach (string prefix in _listener.Prefixes)
            {
                string prefixPath = new Uri(prefix).AbsolutePath;
                if (path.StartsWith(prefixPath, StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Substring(prefixPath.Length);
                    break;
                }
            }
            // Leading slashes are trimmed because Path.Combine would otherwise drop ContentFolder
            // and return the rooted part alone.
            string file = Path.Combine(ContentFolder, Uri.UnescapeDataString(path).TrimStart('/'));
            if (!File.Exists(file))
            {
                cx.Response.StatusCode = 404;
                return new byte[0];
            }
            // MimeMapping chooses the content type from the file extension.
            cx.Response.ContentType = MimeMapping.GetMimeMapping(file);
            return File.ReadAllBytes(file);
        }

        /// <summary>
        /// After Stop, the pending GetContext in Run throws and the empty catch ends the loop;
        /// Close then releases the listener.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
