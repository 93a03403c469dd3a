using System;
using System.Net;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Proxy and reachability probes used by InternetState; all go through WebRequest.DefaultWebProxy.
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
        /// The message CheckForECUUpdate hands its error handler without a server answer (no usable
        /// ECU id to send); the engine selection screen then opens the serial-number screen, which
        /// itself goes on to the menu when there is no internet.
        /// </summary>
        public const string NO_INTERNET = "";
    }
}
