using DocumentFormat.OpenXml.Spreadsheet;
using PRIVIVANData;
using PRIVIVANVehicle.Data;
using Diagnostic_Tool.Controls;
using Diagnostic_Tool.Screens;
using InTheHand.Net.Sockets;
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Targets;
using Solution;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using Visiblox.Charts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace Diagnostic_Tool
{
	public partial class Reset_ECU_Screen : Base_Screen
	{
		public Reset_ECU_Screen()
		{
			this.InitializeComponent();
		}

		public override void StartScreen()
		{
			App.Log.Debug("+");
			App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            vs_selected.Description = App.Instance.Vehicle.Description;
        }

        private void btnCANSecurity_Click(object sender, RoutedEventArgs e)
		{
			byte b = 1;
			byte b2 = 1;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(b, b2))
				{
					MessageBoxResult messageBoxResult = MessageBox.Show(Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string text = Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + b.ToString() + " " + b2.ToString(), ex);
				MessageBoxResult messageBoxResult2 = MessageBox.Show(text, Properties.Resources.Error);
			}
		}

		private void btnOilLife_Click(object sender, RoutedEventArgs e)
		{
			byte b = 1;
			byte b2 = 4;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(b, b2))
				{
					MessageBoxResult messageBoxResult = MessageBox.Show(Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string text = Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + b.ToString() + " " + b2.ToString(), ex);
				MessageBoxResult messageBoxResult2 = MessageBox.Show(text, Properties.Resources.Error);
			}
		}

		private void btnFuelUse_Click(object sender, RoutedEventArgs e)
		{
			byte b = 1;
			byte b2 = 16;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(b, b2))
				{
					MessageBox.Show(Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string text = Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + b.ToString() + " " + b2.ToString(), ex);
				MessageBoxResult messageBoxResult = MessageBox.Show(text, Properties.Resources.Error);
			}
		}

		private void btnEngineHours_Click(object sender, RoutedEventArgs e)
		{
			byte b = 1;
			byte b2 = 64;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(b, b2))
				{
					MessageBoxResult messageBoxResult = MessageBox.Show(Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string text = Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + b.ToString() + " " + b2.ToString(), ex);
				MessageBox.Show(text, Properties.Resources.Error);
			}
		}

		private void btnMemoryLearn_Click(object sender, RoutedEventArgs e)
		{
			byte b = 2;
			byte b2 = 1;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(b, b2))
				{
					MessageBoxResult messageBoxResult = MessageBox.Show(Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string text = Properties.Resources.CouldNotWrite + " " + b.ToString() + " " + b2.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + b.ToString() + " " + b2.ToString(), ex);
				MessageBoxResult messageBoxResult2 = MessageBox.Show(text, Properties.Resources.Error);
			}
		}
	}

	public class Charttype
	{
		public string name { get; set; }

		public string description { get; set; }
        
        public string charttypeid { get; set; }

		public string chartid { get; set; }

		public string pcode { get; set; }

		public string charttypedescription { get; set; }

		public string wdpicresource { get; set; }
	}

	public class Charttypes
	{
		public string result { get; set; }

		public List<Charttype> charttypes { get; set; }
	}

	public class CheckForBadSerialNumber
	{
		private CheckForBadSerialNumber.ResultHandler resulthandler;

		private CheckForBadSerialNumber.ErrorHandler errorhandler;

		private string sProcedure;

		private string serialnumber;

		private static readonly ManualResetEvent checkDone = new ManualResetEvent(false);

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
					string str = string.Concat(new string[]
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
						str += "&Channel=1";
					}
					if (sProcedure.Equals("CHECKSERIALBETA"))
					{
						str += "&Channel=2";
					}
					string text = LicenseSettings.dSettings["WDApiBase"] + "/checkserialnumber";
					try
					{
						WebRequest webRequest = WebRequest.Create(text);
						if (App.Instance.ConnectedToInternet == App.InternetCheckerState.ProxyCredentialsOk)
						{
							webRequest.Proxy = WebRequest.DefaultWebProxy;
						}
						webRequest.ContentType = "application/x-www-form-urlencoded";
						webRequest.Method = "POST";
						byte[] bytes = System.Text.Encoding.ASCII.GetBytes(str);
						webRequest.ContentLength = (long)bytes.Length;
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
							string s = streamReader.ReadToEnd();
							this.CheckForBadSerialNumberPartTwo(s.Trim());
						}
					}
					catch (Exception ex)
					{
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
