/*
 * Works out how the tool can reach the "UpdateUrl" address: directly, through a proxy whose
 * credentials work, through a proxy that still wants credentials, or not at all.
 * CheckInternetState first asks WebMethods whether a proxy sits in front of the URL. It then tries
 * credentials in a set order: the proxy's current ones, then the default network credentials, then
 * the stored proxy user and password. After each try it checks whether the proxy still demands
 * authentication. Credentials are assigned to the shared WebRequest.DefaultWebProxy, so the last
 * set tried stays in effect for later web requests in the process. A final reachability test can
 * turn a success state into NotConnected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net;
using System.Diagnostics;
using System.Windows;
using System.Net.NetworkInformation;

namespace Diagnostic_Tool
{
    class InternetState
    {
        [DllImport("wininet.dll")]
        private extern static bool InternetCheckConnection(string url, int flags, int reserved);

        public static Diagnostic_Tool.App.InternetCheckerState CheckInternetState()
        {
            // Starts as NotConnected; every branch below overwrites it, and the catch sets it back
            // to this value on any exception.
            Diagnostic_Tool.App.InternetCheckerState returnValue = Diagnostic_Tool.App.InternetCheckerState.NotConnected;

            try
            {
                Uri fullUri = null;
                // A value the Uri constructor rejects throws here and ends in the catch, so a bad
                // configured address reports NotConnected rather than raising an error.
                Uri uri = new Uri(((IDictionary<string, string>)A.c9300b04520ded2afde89983ab0fdbdfb.cff1d353de96d0363d867163b752e624c())["UpdateUrl"]);

                Diagnostic_Tool.App.Log.Debug("Checking connectivity wuth connection to server.");

                // Check if proxy is in use
                if (Diagnostic_Tool.WebMethods.IsWebProxyInUse(uri, out fullUri))
                {
                    Diagnostic_Tool.App.Log.Debug("We were redirected: " + fullUri.ToString());

                    // The first probe uses whatever credentials the default proxy already carries;
                    // only if that fails are the default network credentials installed and the
                    // probe repeated.
                    if (Diagnostic_Tool.WebMethods.IsWebProxyAuthRequired(uri))
                    {
                        Diagnostic_Tool.App.Log.Debug("Web proxy Status:" + uri.ToString() + " Try Default User Credentials.");
                        WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

                        if (Diagnostic_Tool.WebMethods.IsWebProxyAuthRequired(uri))
                        {
                            Diagnostic_Tool.App.Log.Debug("Web proxy Status: Default User Credentials Failed.");

                            // Both using blocks dispose their objects on exit. The Encryptor's
                            // Dispose clears its AES-256 algorithm object, which was keyed from
                            // the password and salt read from keySource.
                            using (A.cbd03400764dad31fda6ee12a575b6edc keySource = A.cbd03400764dad31fda6ee12a575b6edc.cd954a16bf66c4237375f1863ab9a40db(
                                    Diagnostic_Tool.Properties.Resources.img,
                                    A.cbd03400764dad31fda6ee12a575b6edc.c5c8461aefdac3adce84e4e90c72d0c27.c87f7be47d2c4c78935d366bf416c94c7))
                            {
                                using (Diagnostic_Tool.Encryptor cry = new Diagnostic_Tool.Encryptor(
                                        Diagnostic_Tool.Encryptor.Algorithm.AES,
                                        Diagnostic_Tool.Encryptor.KeySizes.Bits256,
                                        System.Text.Encoding.ASCII.GetString(keySource.c04a143837a8238aa1b2aed8202ff24e1(A.cbd03400764dad31fda6ee12a575b6edc.c7fbbd8ba8f91dcfddeb59a3cbaaad360.c4acfb1a840e839ea5d558fbf7f98c913)),
                                        keySource.c04a143837a8238aa1b2aed8202ff24e1(A.cbd03400764dad31fda6ee12a575b6edc.c7fbbd8ba8f91dcfddeb59a3cbaaad360.c6c56644b05d7fc883a82b437bc952363)))
                                {
                                    string clearEncrUser = Diagnostic_Tool.Properties.Settings.Default.ProxyUser;
                                    string clearEncrPass = Diagnostic_Tool.Properties.Settings.Default.ProxyPass;

                                    try
                                    {
                                        // Decrypt(string) Base64-decodes each setting and then
                                        // decrypts it. If either value is not valid Base64 or
                                        // fails to decrypt, the catch below retries with both
                                        // settings used verbatim, so the settings may hold either
                                        // encrypted or plain text.
                                        WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(cry.Decrypt(clearEncrUser), cry.Decrypt(clearEncrPass));
                                    }
                                    catch
                                    {
                                        WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(clearEncrUser, clearEncrPass);
                                    }


                                    // This third probe settles the result: if the proxy still asks
                                    // for authentication the answer is NeedCredentials, otherwise
                                    // ProxyCredentialsOk.
                                    if (Diagnostic_Tool.WebMethods.IsWebProxyAuthRequired(uri))
                                    {
                                        Diagnostic_Tool.App.Log.Debug("Web proxy Status: Local User Credentials Failed.");
                                        returnValue = Diagnostic_Tool.App.InternetCheckerState.NeedCredentials;
                                    }
                                    else
                                    {
                                        Diagnostic_Tool.App.Log.Debug("Web proxy Status: Local User Credentials OK.");
                                        returnValue = Diagnostic_Tool.App.InternetCheckerState.ProxyCredentialsOk;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Diagnostic_Tool.App.Log.Debug("Web proxy Status: Default User Credentials OK.");
                            returnValue = Diagnostic_Tool.App.InternetCheckerState.ProxyCredentialsOk;
                        }
                    }
                    else
                    {
                        Diagnostic_Tool.App.Log.Debug("Web proxy Status: Default User Credentials OK.");
                        returnValue = Diagnostic_Tool.App.InternetCheckerState.ProxyCredentialsOk;
                    }
                }
                else
                {
                    Diagnostic_Tool.App.Log.Debug("Direct internet connection - no need for proxy credentials.");
                    returnValue = Diagnostic_Tool.App.InternetCheckerState.Connected;
                }

                // NeedCredentials is returned unchanged. Connected and ProxyCredentialsOk survive
                // only if IsUrlAccessible succeeds; for example, a direct connection whose server
                // does not answer goes from Connected to NotConnected.
                if(returnValue != Diagnostic_Tool.App.InternetCheckerState.NeedCredentials)
                {
                    Diagnostic_Tool.App.Log.Debug("Checking connectivity by making URL request");

                    // Check if we have internet connectivity
                    if (!Diagnostic_Tool.WebMethods.IsUrlAccessible(uri))
                    {
                        Diagnostic_Tool.App.Log.Debug("URL is not accessible");
                        returnValue = Diagnostic_Tool.App.InternetCheckerState.NotConnected;
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures from the WebMethods probes, the URI or the key setup end up here.
                // Credential decryption failures do not, because the inner catch handles them.
                Diagnostic_Tool.App.Log.DebugException("Error doing InternetCheckerState", ex);
                returnValue = Diagnostic_Tool.App.InternetCheckerState.NotConnected;
            }

            return returnValue;
        }
    }
}
