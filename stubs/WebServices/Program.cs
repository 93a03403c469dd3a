// Stand-in for every web service the program calls (its App.config points each address here): the
// update server (internet probe, release check, installer files), the ECU update service (DSAUrl:
// update info, ECU uploads, engine identification, ECU image files), the web API (WDApiBase:
// bad-serial check, registration), the upload services (uploadArchives, sendReport, sendDebug) and
// the guided-diagnostics chart list, charts and pictures. It answers from the tab-separated tables
// in its data folder and from what it receives, and stores each upload under <data>/received/.
// Registration always refuses: no licence can be had here.
// Start: mono WebServices.exe <port> <dataFolder>   (listens on http://127.0.0.1:<port>/)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;

namespace WebServices
{
	public static class Program
	{
		static string data;
		static string received;
		static int counter;
		// serials the bad-serial check has handed a fix for, and those whose fix was confirmed
		static readonly HashSet<string> handedOut = new HashSet<string>();
		static readonly HashSet<string> fixedSerials = new HashSet<string>();

		public static void Main(string[] args)
		{
			string port = args.Length > 0 ? args[0] : "8765";
			data = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
			received = Path.Combine(data, "received");
			Directory.CreateDirectory(received);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("listening on http://127.0.0.1:" + port + "/, data " + data);
			while (true)
			{
				HttpListenerContext c = listener.GetContext();
				try
				{
					Handle(c);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
					try { Text(c, 500, ex.Message); } catch (Exception) { }
				}
			}
		}

		static void Handle(HttpListenerContext c)
		{
			HttpListenerRequest rq = c.Request;
			NameValueCollection q = rq.QueryString;
			string[] seg = rq.Url.AbsolutePath.TrimEnd('/').Split('/');
			Console.WriteLine(rq.HttpMethod + " " + rq.Url.PathAndQuery);
			byte[] body;
			using (MemoryStream ms = new MemoryStream())
			{
				rq.InputStream.CopyTo(ms);
				body = ms.ToArray();
			}
			string text = Encoding.ASCII.GetString(body);
			switch (seg.Length > 1 ? seg[1] : "")
			{
				case "update":
					if (seg.Length > 2)
						SendFile(c, "update", seg[2]);
					else
						Release(c, q);
					return;
				case "dsa":
					Dsa(c, text);
					return;
				case "wdapi":
					WdApi(c, seg.Length > 2 ? seg[2] : "", Form(text));
					return;
				case "uploadarchives":
					Json(c, new { result = "success", message = "stored " + Store("archive", ".txt", body) });
					return;
				case "sendreport":
				case "senddebug":
					string fileName;
					byte[] file = FilePart(rq.ContentType, body, out fileName);
					if (file == null)
						Json(c, new { result = "failed", notification = "no file received" });
					else
						Json(c, new { result = "success", notification = "stored " + Store(seg[1] == "sendreport" ? "report_" + q["vin"] + "_" + q["vehicle_id"] : "debug_" + q["condition"], "_" + fileName, file) });
					return;
				case "gdcharttypes":
					bool level1 = q["level"] == "1";
					Json(c, new
					{
						result = "OK",
						charttypes = Table("gdcharttypes").Where(r => r[0] == q["VehicleId"] && (!level1 || r[1] == "1") && (r[2] == "*" || r[2] == q["Language"]))
							.Select(r => new { name = r[3], description = r[4], charttypeid = r[5], chartid = r[6], pcode = r[7], charttypedescription = r[8], wdpicresource = r[9] })
					});
					return;
				case "gdcharts":
					SendFile(c, "gdcharts", seg[2] + ".json");
					return;
				case "gdpictures":
				case "ecuimages":
				case "manuals":
					SendFile(c, seg[1], seg[2]);
					return;
			}
			Text(c, 404, rq.Url.AbsolutePath + " is not served here");
		}

		/// <summary>The internet probe (no query) and the program-update check (app_type, version).</summary>
		static void Release(HttpListenerContext c, NameValueCollection q)
		{
			if (q["app_type"] == null)
			{
				Text(c, 200, "update service");
				return;
			}
			string[] r = Table("release").FirstOrDefault(row => row[0] == q["app_type"]);
			Version sent;
			bool newer = r != null && (!Version.TryParse(q["version"], out sent) || new Version(r[1]) > sent);
			Json(c, new
			{
				result = newer ? "OK" : "CURRENT",
				version = r != null ? r[1] : "",
				url = newer ? Url(c, "/update/" + r[2]) : "",
				message = newer ? r[3] : "no newer release of " + q["app_type"],
				availableforpurchase = newer && r[4] == "true"
			});
		}

		/// <summary>
		/// The ECU update service: engine identification (command=IDENTIFY, by serial), and the update
		/// info script, whose body begins with the script name; UPDATE and UPLOAD posts are stored.
		/// </summary>
		static void Dsa(HttpListenerContext c, string body)
		{
			Dictionary<string, string> f = Form(body);
			string vin = Get(f, "vin"), vehicleId = Get(f, "vehicle_id"), command = Get(f, "command");
			if (command == "IDENTIFY")
			{
				string serial = Get(f, "serial"), id = VehicleOf(serial);
				Json(c, new { result = id != null ? "OK" : "FAILED", vehicleid = id ?? "", message = "engine " + serial + (id != null ? " is vehicle " + id : " is not known") });
				return;
			}
			if (!body.StartsWith("devnet2_get_ecu_update_info.php?"))
			{
				Text(c, 404, "unknown script");
				return;
			}
			bool history = vin != "" && Directory.GetFiles(received).Any(n => Path.GetFileName(n).Contains("_" + Safe(vin) + "_"));
			if (command == "UPDATE" || command == "UPLOAD")
				Store("ecu" + command.ToLowerInvariant() + "_" + vin, ".txt", Encoding.ASCII.GetBytes(body));
			string known = VehicleOf(vin);
			bool wrongEngine = known != null && known != vehicleId;
			string[] u = Table("dsa").Where(r => r[0] == vehicleId && (r[1] == vin || r[1] == "*")).OrderBy(r => r[1] == "*").FirstOrDefault();
			Json(c, new
			{
				result = wrongEngine ? "FAILED" : "OK",
				message = wrongEngine ? "engine " + vin + " is vehicle " + known + ", not " + vehicleId : u != null ? u[7] : "no update for vehicle " + vehicleId,
				recommendation = u != null ? u[2] : "none",
				url = u != null ? Url(c, u[3]) : "",
				reflash_file_description = u != null ? u[6] : "",
				reflash_file_id = u != null ? int.Parse(u[4]) : 0,
				ecu_id = u != null ? int.Parse(u[5]) : 0,
				uniqueid = vin,
				has_history = history ? "true" : "false"
			});
		}

		/// <summary>
		/// The web API: checkserialnumber answers a listed bad serial with its table answer until the
		/// Channel=1 check that follows a handed-out fix (the program checks again after writing it);
		/// register always refuses.
		/// </summary>
		static void WdApi(HttpListenerContext c, string call, Dictionary<string, string> f)
		{
			if (call == "checkserialnumber")
			{
				string serial = Get(f, "SerialNumberToCheck");
				string[] bad = Table("badserials").FirstOrDefault(r => r[0] == serial);
				if (bad != null && Get(f, "Channel") == "1" && handedOut.Contains(serial))
					fixedSerials.Add(serial);
				if (bad != null)
					handedOut.Add(serial);
				string answer = bad != null && !fixedSerials.Contains(serial) ? bad[1] : "NotABadEngineSerialNumber";
				Json(c, new { result = serial != "" ? "OK" : "FAILED", message = serial != "" ? answer : "no serial number sent" });
			}
			else if (call == "register")
				Json(c, new { result = "REFUSED", message = "product key '" + Get(f, "productkey") + "' is not registered: this stand-in registers nothing" });
			else
				Text(c, 404, call + " is not served here");
		}

		/// <summary>The vehicle id of the engines-table row whose serial (prefix) matches longest, or null.</summary>
		static string VehicleOf(string serial)
		{
			return Table("engines").Where(r => serial != "" && serial.StartsWith(r[0])).OrderByDescending(r => r[0].Length).Select(r => r[1]).FirstOrDefault();
		}

		/// <summary>Rows of &lt;data&gt;/&lt;name&gt;.tsv (tab-separated, first line the column names, # comments).</summary>
		static List<string[]> Table(string name)
		{
			string file = Path.Combine(data, name + ".tsv");
			if (!File.Exists(file))
				return new List<string[]>();
			return File.ReadAllLines(file).Skip(1).Where(l => l.Trim() != "" && !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
		}

		/// <summary>Form fields; the key of the first field loses a leading "script?".</summary>
		static Dictionary<string, string> Form(string body)
		{
			Dictionary<string, string> f = new Dictionary<string, string>();
			foreach (string pair in body.Split('&'))
			{
				int eq = pair.IndexOf('=');
				if (eq < 0)
					continue;
				string key = HttpUtility.UrlDecode(pair.Substring(0, eq));
				f[key.Substring(key.IndexOf('?') + 1)] = HttpUtility.UrlDecode(pair.Substring(eq + 1));
			}
			return f;
		}

		static string Get(Dictionary<string, string> f, string key)
		{
			string v;
			return f.TryGetValue(key, out v) ? v : "";
		}

		/// <summary>The file of a one-file multipart/form-data body, or null.</summary>
		static byte[] FilePart(string contentType, byte[] body, out string fileName)
		{
			fileName = "";
			int b = contentType == null ? -1 : contentType.IndexOf("boundary=");
			int head = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
			if (b < 0 || head < 0)
				return null;
			int end = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(b + 9).Trim('"')), head + 4);
			if (end < 0)
				return null;
			Match m = Regex.Match(Encoding.UTF8.GetString(body, 0, head), "filename=\"([^\"]*)\"");
			fileName = m.Success ? m.Groups[1].Value.Split('\\', '/').Last() : "";
			return body.Skip(head + 4).Take(end - head - 4).ToArray();
		}

		static int IndexOf(byte[] s, byte[] find, int from)
		{
			for (int i = from; i <= s.Length - find.Length; i++)
			{
				int j = 0;
				while (j < find.Length && s[i + j] == find[j])
					j++;
				if (j == find.Length)
					return i;
			}
			return -1;
		}

		/// <summary>Writes an upload to &lt;data&gt;/received/&lt;kind&gt;_&lt;UTC time&gt;-&lt;n&gt;&lt;suffix&gt;.</summary>
		static string Store(string kind, string suffix, byte[] content)
		{
			string name = Safe(kind + "_" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + (++counter) + suffix);
			File.WriteAllBytes(Path.Combine(received, name), content);
			Console.WriteLine("  stored " + name);
			return name;
		}

		static string Safe(string s)
		{
			return Regex.Replace(s ?? "", "[^A-Za-z0-9._-]", "_");
		}

		/// <summary>A table path beginning with '/' becomes an address on this server.</summary>
		static string Url(HttpListenerContext c, string path)
		{
			return path.StartsWith("/") ? "http://" + c.Request.Url.Authority + path : path;
		}

		static void SendFile(HttpListenerContext c, string folder, string name)
		{
			string file = Path.Combine(data, folder, Path.GetFileName(Uri.UnescapeDataString(name)));
			if (File.Exists(file))
				Reply(c, 200, MimeMapping.GetMimeMapping(file), File.ReadAllBytes(file));
			else
				Text(c, 404, name + " not found");
		}

		static void Json(HttpListenerContext c, object o)
		{
			Reply(c, 200, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)));
		}

		static void Text(HttpListenerContext c, int status, string s)
		{
			Reply(c, status, "text/plain", Encoding.UTF8.GetBytes(s));
		}

		static void Reply(HttpListenerContext c, int status, string type, byte[] content)
		{
			c.Response.StatusCode = status;
			c.Response.ContentType = type;
			c.Response.ContentLength64 = content.Length;
			if (c.Request.HttpMethod != "HEAD")
				c.Response.OutputStream.Write(content, 0, content.Length);
			c.Response.Close();
			Console.WriteLine("  -> " + status);
		}
	}
}
