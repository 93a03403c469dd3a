// Stand-in data for the simulated ECUs behind the simulated adapter: what each ECU knows, given
// by a data file (PRIVIVAN_SIM_DATA) or by a caller, and the state it keeps while running.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PRIVIVAN.Win32.WinUSB.Simulation
{
	/// <summary>J1939 trouble code (SPN, FMI, occurrence count).</summary>
	public class Dtc
	{
		public Dtc(int spn, int fmi, int oc) { Spn = spn; Fmi = fmi; Oc = oc; }
		public int Spn { get; private set; }
		public int Fmi { get; private set; }
		public int Oc { get; private set; }
	}

	/// <summary>
	/// Everything one simulated ECU answers from. The ECU changes it as it runs (cleared codes are
	/// gone, written memory reads back), so a test can look at it afterwards.
	/// </summary>
	public class EcuData
	{
		public string Name { get; set; }
		/// <summary>J1939 source address; -1 = not on the CAN bus.</summary>
		public int J1939Address { get; set; } = -1;
		/// <summary>CAN bus number the ECU sits on (the adapter flag's low nibble).</summary>
		public int Bus { get; set; }
		/// <summary>KWP2000 K-line address; -1 = not on the K-line.</summary>
		public int KwpAddress { get; set; } = -1;

		/// <summary>PGN → data, answered to a request for that PGN (multi-packet when longer than 8).</summary>
		public Dictionary<int, byte[]> Pgns { get; set; } = new Dictionary<int, byte[]>();
		/// <summary>PGN → period in ms: sent to the global address on its own (DM1 from the DTC list,
		/// others from Pgns) until a DM13 stops broadcasts.</summary>
		public Dictionary<int, int> Broadcasts { get; set; } = new Dictionary<int, int>();
		/// <summary>DM1 (active) and DM2 (previously active) trouble codes; DM11 / DM3 clear them.</summary>
		public List<Dtc> ActiveDtcs { get; set; } = new List<Dtc>();
		public List<Dtc> PreviouslyActiveDtcs { get; set; } = new List<Dtc>();
		/// <summary>The two lamp status bytes at the head of DM1/DM2.</summary>
		public byte[] Lamps { get; set; } = new byte[] { 0x00, 0xFF };
		/// <summary>Memory reachable by DM14/DM15/DM16: address → byte.
		/// Only mapped addresses can be read or written.</summary>
		public SortedDictionary<uint, byte> Memory { get; set; } = new SortedDictionary<uint, byte>();
		/// <summary>Objects reachable by DM14/DM15/DM16 with a spatial pointer: space &lt;&lt; 16 | object id → its bytes.</summary>
		public Dictionary<uint, byte[]> Objects { get; set; } = new Dictionary<uint, byte[]>();

		/// <summary>KWP2000 ReadDataByLocalIdentifier (0x21): identifier → data.</summary>
		public Dictionary<byte, byte[]> LocalIdentifiers { get; set; } = new Dictionary<byte, byte[]>();
		/// <summary>KWP2000 StartRoutineByLocalIdentifier (0x31): routine id → result bytes.</summary>
		public Dictionary<byte, byte[]> Routines { get; set; } = new Dictionary<byte, byte[]>();
		/// <summary>KWP2000 service id → number of "response pending" (7F SID 78) frames the ECU sends
		/// before its answer, ReplyDelayMs apart (a slow service).</summary>
		public Dictionary<byte, int> ResponsePending { get; set; } = new Dictionary<byte, int>();
		/// <summary>Time from a KWP2000 request to the ECU's (each) reply frame (P2).</summary>
		public int ReplyDelayMs { get; set; } = 5;

		/// <summary>Maps bytes into Memory from an address on.</summary>
		public EcuData MapMemory(uint address, byte[] data)
		{
			for (int i = 0; i < data.Length; i++)
				Memory[address + (uint)i] = data[i];
			return this;
		}

		/// <summary>
		/// Reads a data file: a JSON array of ECUs, or an object with an "ecus" array. Keys as in this
		/// class, camel case; numbers may be "0x.." strings; byte strings are hex ("01 02 0A") or
		/// "ascii:TEXT". Example:
		/// { "ecus": [ { "name": "engine", "j1939Address": 0, "kwpAddress": "0x10",
		///   "pgns": { "0xFEEC": "ascii:1ABCDEFGH12345678" }, "activeDtcs": [ { "spn": 100, "fmi": 1, "oc": 2 } ],
		///   "memory": { "0x1000": "01 02 03 04" }, "objects": { "0x010001": "00 01" }, "localIdentifiers": { "0x90": "ascii:VIN" } } ] }
		/// </summary>
		public static List<EcuData> LoadFile(string path)
		{
			JToken root = JToken.Parse(File.ReadAllText(path));
			JArray ecus = root is JArray ? (JArray)root : (JArray)root["ecus"];
			var list = new List<EcuData>();
			foreach (JObject o in ecus)
			{
				var d = new EcuData();
				d.Name = (string)o["name"];
				if (o["j1939Address"] != null) d.J1939Address = Num(o["j1939Address"]);
				if (o["kwpAddress"] != null) d.KwpAddress = Num(o["kwpAddress"]);
				if (o["bus"] != null) d.Bus = Num(o["bus"]);
				if (o["lamps"] != null) d.Lamps = Bytes(o["lamps"]);
				Table(o["pgns"], (k, v) => d.Pgns[k] = v);
				Table(o["memory"], (k, v) => d.MapMemory((uint)k, v));
				Table(o["objects"], (k, v) => d.Objects[(uint)k] = v);
				Table(o["localIdentifiers"], (k, v) => d.LocalIdentifiers[(byte)k] = v);
				Table(o["routines"], (k, v) => d.Routines[(byte)k] = v);
				if (o["broadcasts"] != null)
					foreach (JProperty p in ((JObject)o["broadcasts"]).Properties())
						d.Broadcasts[Num(p.Name)] = Num(p.Value);
				if (o["replyDelayMs"] != null) d.ReplyDelayMs = Num(o["replyDelayMs"]);
				if (o["responsePending"] != null)
					foreach (JProperty p in ((JObject)o["responsePending"]).Properties())
						d.ResponsePending[(byte)Num(p.Name)] = Num(p.Value);
				d.ActiveDtcs = Dtcs(o["activeDtcs"]);
				d.PreviouslyActiveDtcs = Dtcs(o["previouslyActiveDtcs"]);
				list.Add(d);
			}
			return list;
		}

		static List<Dtc> Dtcs(JToken t)
		{
			if (t == null)
				return new List<Dtc>();
			return t.Select(x => new Dtc(Num(x["spn"]), Num(x["fmi"]), x["oc"] == null ? 1 : Num(x["oc"]))).ToList();
		}

		static void Table(JToken t, Action<int, byte[]> add)
		{
			if (t == null)
				return;
			foreach (JProperty p in ((JObject)t).Properties())
				add(Num(p.Name), Bytes(p.Value));
		}

		static int Num(JToken t)
		{
			return t.Type == JTokenType.Integer ? (int)t : Num((string)t);
		}

		static int Num(string s)
		{
			s = s.Trim();
			if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return (int)uint.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return int.Parse(s, CultureInfo.InvariantCulture);
		}

		static byte[] Bytes(JToken t)
		{
			return Bytes((string)t);
		}

		/// <summary>"01 02 0A", "01020A" or "ascii:TEXT".</summary>
		public static byte[] Bytes(string s)
		{
			if (s.StartsWith("ascii:", StringComparison.Ordinal))
				return System.Text.Encoding.ASCII.GetBytes(s.Substring(6));
			s = s.Replace(" ", "").Replace("-", "");
			var b = new byte[s.Length / 2];
			for (int i = 0; i < b.Length; i++)
				b[i] = byte.Parse(s.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return b;
		}
	}
}
