using System;
using System.IO;
using System.Net;
using System.Text;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Proxy and reachability probes used by InternetState (all through WebRequest.DefaultWebProxy),
    /// and the form post that IdentifyEngine and LicenseSettings send.
    /// </summary>
    public static class WebMethods
    {
        private const int TimeoutMs = 10000;

        /// <summary>True when requests for <paramref name="uri"/> go through a proxy; fullUri is that proxy.</summary>
        public static bool IsWebProxyInUse(Uri uri, out Uri fullUri)
        {
            fullUri = uri;
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            if (proxy == null || proxy.IsBypassed(uri))
            {
                return false;
            }
            Uri proxyUri = proxy.GetProxy(uri);
            if (proxyUri == null || proxyUri == uri)
            {
                return false;
            }
            fullUri = proxyUri;
            return true;
        }

        /// <summary>True when the proxy answers 407 (proxy authentication required).</summary>
        public static bool IsWebProxyAuthRequired(Uri uri)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = WebRequest.DefaultWebProxy;
                request.Method = "HEAD";
                request.Timeout = TimeoutMs;
                using (request.GetResponse())
                {
                }
                return false;
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                return response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
            }
        }

        /// <summary>
        /// Posts the form-encoded <paramref name="postData"/> to <paramref name="url"/> (through the
        /// default proxy once its credentials were confirmed) and returns the answer text.
        /// </summary>
        public static string PostForm(string url, string postData)
        {
            WebRequest request = WebRequest.Create(url);
            if (App.Instance.ConnectedToInternet == App.InternetCheckerState.ProxyCredentialsOk)
            {
                request.Proxy = WebRequest.DefaultWebProxy;
            }
            request.Timeout = TimeoutMs;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            byte[] byteArray = Encoding.ASCII.GetBytes(postData);
            request.ContentLength = byteArray.Length;
            using (Stream dataStream = request.GetRequestStream())
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd().Trim();
            }
        }

        /// <summary>True when the URL answers at all (any HTTP status).</summary>
        public static bool IsUrlAccessible(Uri uri)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = WebRequest.DefaultWebProxy;
                request.Timeout = TimeoutMs;
                using (request.GetResponse())
                {
                }
                return true;
            }
            catch (WebException ex)
            {
                return ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode != HttpStatusCode.ProxyAuthenticationRequired;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Result codes of the web-service helpers.
    /// </summary>
    public static class ResponseCodes
    {
        /// <summary>
        /// The message CheckForECUUpdate hands its error handler when the update server can't be
        /// reached; the engine selection screen then opens the serial-number screen, which itself
        /// goes on to the menu when there is no internet.
        /// </summary>
        public const string NO_INTERNET = "NO_INTERNET";
    }
}
