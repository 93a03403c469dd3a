/*
 * Sends a serial number to a web API on a thread-pool thread and reports the outcome only through
 * callbacks. DoCheckForBadSerialNumber builds a URL-encoded form body from the app's auth token,
 * the OEM setting, the serial number and the running assembly version. It posts that body to the
 * configured WDApiBase plus /checkserialnumber and hands the trimmed reply text to
 * CheckForBadSerialNumberPartTwo. That method parses the reply as JSON into the nested response
 * type and calls the result handler, or calls the error handler on any failure. Both handlers run
 * on the worker thread, not on the caller's thread.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web;

namespace Diagnostic_Tool
{
	public class CheckForBadSerialNumber
	{
		private CheckForBadSerialNumber.ResultHandler resulthandler;

		private CheckForBadSerialNumber.ErrorHandler errorhandler;

		private string sProcedure;

		private string serialnumber;

		/// <summary>
		/// Shared by every instance because it is static; CheckForBadSerialNumberPartTwo sets it
		/// after each parse attempt, whether the attempt succeeded or failed.
		/// </summary>
		private static readonly ManualResetEvent checkDone = new ManualResetEvent(false);

		/// <summary>
		/// procedure selects the Channel field: CHECKSERIAL adds Channel=1, CHECKSERIALBETA adds
		/// Channel=2, and any other value sends no Channel at all. string.Equals here is ordinal
		/// and case-sensitive, so "checkserial" matches neither.
		/// </summary>
		public CheckForBadSerialNumber(CheckForBadSerialNumber.ResultHandler resulthandler, CheckForBadSerialNumber.ErrorHandler errorhandler, string serialnumber, string procedure = "CHECKSERIAL")
		{
			this.resulthandler += resulthandler;
			this.errorhandler += errorhandler;
			this.sProcedure = procedure;
			this.serialnumber = serialnumber;
		}

		public void DoCheckForBadSerialNumber()
		{
			ThreadPool.QueueUserWorkItem(delegate(object info)
			{
				try
				{
					App.Log.Debug("+");
					// Each value is URL-encoded so that characters such as & or = in the token or
					// the serial number cannot split or add form fields.
					string postData = string.Concat(new string[]
					{
						"q=",
						HttpUtility.UrlEncode(App.Instance.server.WDWebApiAuthToken),
						"&OEM=",
						HttpUtility.UrlEncode(App.Instance.LicenseSettings.OEM),
						"&SerialNumberToCheck=",
						HttpUtility.UrlEncode(this.serialnumber),
						"&CurVersion=",
						HttpUtility.UrlEncode(Assembly.GetExecutingAssembly().GetName().Version.ToString())
					});
					if (sProcedure.Equals("CHECKSERIAL"))
					{
						postData += "&Channel=1";
					}
					if (sProcedure.Equals("CHECKSERIALBETA"))
					{
						postData += "&Channel=2";
					}
					string url = LicenseSettings.dSettings["WDApiBase"] + "/checkserialnumber";
					try
					{
						WebRequest webRequest = WebRequest.Create(url);
						// The default system proxy is set only when the internet check reported
						// ProxyCredentialsOk; in every other state the request keeps whatever
						// proxy WebRequest.Create gave it.
						if (App.Instance.ConnectedToInternet == App.InternetCheckerState.ProxyCredentialsOk)
						{
							webRequest.Proxy = WebRequest.DefaultWebProxy;
						}
						webRequest.ContentType = "application/x-www-form-urlencoded";
						webRequest.Method = "POST";
						// ASCII is enough because UrlEncode has already turned non-ASCII
						// characters into %XX escapes. ContentLength must equal the byte count
						// written below, or the request fails.
						byte[] bytes = System.Text.Encoding.ASCII.GetBytes(postData);
						webRequest.ContentLength = bytes.Length;
						Stream requestStream = webRequest.GetRequestStream();
						requestStream.Write(bytes, 0, bytes.Length);
						requestStream.Close();
						using WebResponse webResponse = webRequest.GetResponse();
						if (webResponse == null)
						{
							App.Log.Debug("No response from WD API called. Aborting!");
							this.errorhandler(null, "No response received. Aborting!");
						}
						else
						{
							StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
							string reply = streamReader.ReadToEnd();
							this.CheckForBadSerialNumberPartTwo(reply.Trim());
						}
					}
					catch (Exception ex)
					{
						// Network and HTTP failures reach the error handler with a null exception;
						// only errors raised while building the body, caught by the outer catch,
						// pass the exception along.
						App.Log.DebugException("Error #2 in DoCheckForBadSerialNumber():", ex);
						this.errorhandler(null, "Error getting a response from the WD API. Aborting.");
					}
				}
				catch (Exception ex2)
				{
					App.Log.DebugException("Error #1 in DoCheckForBadSerialNumber():", ex2);
					this.errorhandler(ex2, "Error in function called. Aborting. Error was - " + ex2.Message);
				}
			});
		}

		private void CheckForBadSerialNumberPartTwo(string s)
		{
			App.Log.Debug("+");
			try
			{
				CheckForBadSerialNumber.CheckForBadSerialNumberResponseType response = null;
				try
				{
					response = Newtonsoft.Json.JsonConvert.DeserializeObject<CheckForBadSerialNumber.CheckForBadSerialNumberResponseType>(s);
					// This call sits inside the same try, so an exception thrown by the result
					// handler is also reported through the error handler under the JSON message.
					this.resulthandler(response);
				}
				catch (Exception e)
				{
					App.Log.DebugException("Error deserializing JSON. Data provided was " + s, e);
					errorhandler(e, "Error deserializing JSON. Data provided was " + s);
				}
			}
			catch (Exception e2)
			{
				App.Log.DebugException("Error in DoCheckForBadSerialNumberPartTwo():", e2);
				errorhandler(e2, "Error in DoCheckForBadSerialNumberPartTwo():");
			}
			checkDone.Set();
		}

		public class CheckForBadSerialNumberResponseType
		{
			public string result { get; set; }

			public string message { get; set; }
		}

		public delegate void ResultHandler(CheckForBadSerialNumber.CheckForBadSerialNumberResponseType response);

		public delegate void ErrorHandler(Exception ex, string message);
	}
}
