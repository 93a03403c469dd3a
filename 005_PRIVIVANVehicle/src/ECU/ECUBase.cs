/*
 * Implements the ECU operations over a J1939Link that Login binds to the ECU's address; a null
 * Link means logged out, and most operations then return null or false. Identification comes from
 * the component id and ECU id PGNs, and trouble codes from DM1 and DM2, each named through the
 * data layer. Data items are bit fields of requested PGNs, described by cached layouts and decoded
 * by Decode, which ReadDataItems, polling and freeze frames share. Polling runs one background
 * thread per run, and each run is stopped by its own flag. LastError keeps the text of the most
 * recent refusal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NLog;
using PRIVIVAN.Data;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols.J1939;

namespace PRIVIVANVehicle.ECU
{
	/// <summary>
	/// Shared implementation of the ECU operations (wire mapping: J1939Link.cs), with the definitions
	/// (data items, freeze frame items, trouble codes, identification fields) from the data layer.
	/// </summary>
	public abstract partial class ECUBase : IECU
	{
		internal const string StatusActive = "Active";
		internal const string StatusPreviouslyActive = "Previously Active";
		/// <summary>
		/// Lamp texts that DecodeDTCs picks from the lamp byte of DM1 or DM2 and hands to each
		/// trouble code.
		/// </summary>
		internal const string GDRed = "RED PROTECT";
		internal const string GDAmber = "AMBER WARNING";

		protected readonly IDataLayer _dataLayer;
		protected readonly Logger _log;
		protected readonly int _accessLevel;
		protected readonly int _vehicleId;
		/// <summary>
		/// Fetched once in the constructor; it stays 0 without a positive database id or data
		/// layer, and trouble codes then get only the SPN/FMI text.
		/// </summary>
		private readonly int _applicationId;
		private List<DataItemDescriptor> _dataItems;
		/// <summary>
		/// Layouts are shared by the poll thread and direct readers, so access goes through a lock.
		/// </summary>
		private readonly Dictionary<int, DataItemLayout> _layouts = new Dictionary<int, DataItemLayout>();
		/// <summary>
		/// Guards only the swapping of _pollRun between StartPolling and StopPolling.
		/// </summary>
		private readonly object _pollLock = new object();
		private PollRun _pollRun;

		/// <summary>One run of the data item polling; stopping it never waits for the thread (its callback may wait for the UI).</summary>
		private class PollRun
		{
			/// <summary>
			/// Volatile because StopPolling sets it on a caller's thread while PollLoop reads it on
			/// the poll thread.
			/// </summary>
			internal volatile bool Stopped;
			internal HashSet<int> Ids;
			internal DataItemChangedHandler Handler;
			/// <summary>
			/// Whether each finished pass sets ECUState to Stable.
			/// </summary>
			internal bool Stable;
			/// <summary>Until the first pass is through, every reading is reported, changed or not.</summary>
			internal bool First = true;
		}

		internal J1939Link Link { get; private set; }
		internal volatile bool TroubleCodeUpdatesStopped;

		/// <summary>Identification read at log-in (component id PGN): make, model, serial.</summary>
		internal string ComponentModel { get; private set; }
		internal string ComponentSerial { get; private set; }
		internal string PartNumber { get; private set; }

		private class DataItemLayout
		{
			/// <summary>
			/// RequestId is the PGN to request. StartBit counts bits LSB-first from the first data
			/// byte, so bit 10 is bit 2 of byte 1.
			/// </summary>
			internal int RequestId;
			internal int StartBit;
			internal int BitLength;
			internal Dictionary<int, string> Enums;
		}

		protected ECUBase(IDataLayer dataLayer, Logger log, int accessLevel, int vehicleId, int ecuDbId, string description, byte address, EngineType engineType)
		{
			_dataLayer = dataLayer;
			_log = log;
			_accessLevel = accessLevel;
			_vehicleId = vehicleId;
			ECUDBIdentifier = ecuDbId;
			Description = description ?? "";
			Address = address;
			EngineType = engineType;
			EcuId = new ECUId(this);
			// The application id is looked up only with a positive database id and a data layer
			// present.
			if (ecuDbId > 0 && dataLayer != null)
				_applicationId = dataLayer.GetECUApplicationIdFromECUId(ecuDbId);
		}

		public int ECUDBIdentifier { get; private set; }
		public string Description { get; private set; }
		public EngineType EngineType { get; private set; }
		public ECUStateEnum ECUState { get; private set; }
		public ECUId EcuId { get; private set; }
		public List<TroubleCode> TroubleCodes { get; private set; }
		/// <summary>J1939 address of the ECU.</summary>
		public byte Address { get; private set; }

		public List<DataItemDescriptor> DataItems
		{
			get
			{
				// Loaded on first use and kept; the list is empty without a data layer or a
				// positive database id.
				if (_dataItems == null)
					_dataItems = LoadDataItems();
				return _dataItems;
			}
		}

		public override string ToString()
		{
			return Description;
		}

		#region log-in
		/// <summary>Binds the ECU to its J1939 engine and reads its identification; false when it does not answer.</summary>
		internal bool Login(J1939Engine engine)
		{
			// The link is created before the first request, since the identification reads go
			// through it.
			Link = new J1939Link(engine, Address);
			byte[] component = Link.RequestPgn(J1939Link.PGN_ComponentId);
			if (component == null)
			{
				_log?.Debug("ECU " + Description + " at " + Address.ToString("X2") + " did not answer: " + Link.LastError);
				ECUState = ECUStateEnum.NotConnected;
				return false;
			}
			// The component reply is ASCII fields split at '*', make*model*serial; a missing field
			// leaves model or serial empty.
			string[] c = SplitStar(component);
			ComponentModel = c.Length > 1 ? c[1] : "";
			ComponentSerial = c.Length > 2 ? c[2] : "";
			byte[] ecuId = Link.RequestPgn(J1939Link.PGN_EcuId);
			// The part number is the first '*' field of the ECU id reply, or empty when that
			// request gets no answer.
			PartNumber = ecuId == null ? "" : SplitStar(ecuId)[0];
			ECUState = ECUStateEnum.ECUOnAndReady;
			return true;
		}

		internal void Logout()
		{
			// Polling is stopped before the link is dropped. A pass already under way then finds
			// Link null, and its reads yield null values.
			StopPolling();
			Link = null;
			ECUState = ECUStateEnum.NotConnected;
		}

		private static string[] SplitStar(byte[] data)
		{
			// Each field is trimmed, so "ABC* M11 *123" gives "ABC", "M11", "123".
			return ECUId.Format(data, "ascii").Split('*').Select(x => x.Trim()).ToArray();
		}
		#endregion

		#region trouble codes
		public List<TroubleCode> GetTroubleCodes()
		{
			if (Link == null)
				return TroubleCodes = null;
			byte[] dm1 = Link.RequestPgn(J1939Link.PGN_DM1);
			byte[] dm2 = Link.RequestPgn(J1939Link.PGN_DM2);
			// The result is null only when neither DM answers; one missing DM just gives the
			// other's codes.
			if (dm1 == null && dm2 == null)
				return TroubleCodes = null;
			var codes = new List<TroubleCode>();
			if (dm1 != null)
				codes.AddRange(DecodeDTCs(dm1, StatusActive));
			if (dm2 != null)
				codes.AddRange(DecodeDTCs(dm2, StatusPreviouslyActive));
			return TroubleCodes = codes;
		}

		private List<TroubleCode> DecodeDTCs(byte[] dm, string status)
		{
			var codes = new List<TroubleCode>();
			// Shorter than the two lamp bytes means no DTC entries at all.
			if (dm.Length < 2)
				return codes;
			string gd = null;
			// In the first lamp byte, bits 5..4 are the red stop lamp and bits 3..2 the amber
			// warning lamp, and 01 means on. Red wins: 0x14 gives RED PROTECT, 0x04 gives AMBER
			// WARNING.
			if (((dm[0] >> 4) & 0x03) == 0x01)
				gd = GDRed;
			else if (((dm[0] >> 2) & 0x03) == 0x01)
				gd = GDAmber;
			// DTCs follow the two lamp bytes in 4-byte groups and a trailing partial group is
			// ignored; 10 bytes give entries at 2 and 6.
			for (int i = 2; i + 3 < dm.Length; i += 4)
			{
				int spn = Spn(dm, i);
				int fmi = dm[i + 2] & 0x1F;
				// An SPN of 0 or leading bytes 0xFF 0xFF is J1939 filler for no DTC, so no code is
				// made for it.
				if (spn == 0 || (dm[i] == 0xFF && dm[i + 1] == 0xFF))
					continue;
				codes.Add(MakeTroubleCode(spn, fmi, status, gd));
			}
			return codes;
		}

		/// <summary>The SPN of the 4-byte J1939 DTC at i (wire mapping: J1939Link.cs).</summary>
		private static int Spn(byte[] d, int i)
		{
			// The SPN is 19 bits: byte i, byte i+1, then the top three bits of byte i+2 as bits
			// 18..16. Bytes 0x64 0x00 0x83 give 100 + 0x40000 = 262244, with FMI 0x83 & 0x1F = 3.
			return d[i] | (d[i + 1] << 8) | ((d[i + 2] & 0xE0) << 11);
		}

		private TroubleCode MakeTroubleCode(int spn, int fmi, string status, string gd)
		{
			string code = "";
			int id = 0;
			string description = null;
			// Database naming needs both a data layer and an application id; otherwise code stays
			// empty.
			if (_dataLayer != null && _applicationId != 0)
			{
				code = _dataLayer.GetTroubleCodeFromSPNFMI(spn, fmi, _applicationId);
				if (!string.IsNullOrEmpty(code))
				{
					id = _dataLayer.GetTroubleCodeId(code, _applicationId);
					description = _dataLayer.GetTroubleCodeDescription(code, _applicationId, _vehicleId);
				}
			}
			if (string.IsNullOrEmpty(code))
				code = "SPN " + spn + " FMI " + fmi;
			var tc = new TroubleCode(this, id, code, description ?? "", status, gd);
			tc.SPN = spn;
			tc.FMI = fmi;
			return tc;
		}

		/// <summary>Clears active (DM11) and previously active (DM3) codes; a refusal is kept in LastError.</summary>
		public bool ClearTroubleCodes()
		{
			LastError = null;
			if (Link == null)
			{
				LastError = new ECUError("ECU not connected");
				return false;
			}
			// DM3 is sent even when DM11 is refused, and LastError keeps the first refusal of the
			// two.
			bool active = Link.RequestCommand(J1939Link.PGN_DM11);
			if (!active)
				LastError = new ECUError(ClearRefusalText(Link.LastError));
			bool previous = Link.RequestCommand(J1939Link.PGN_DM3);
			if (!previous && LastError == null)
				LastError = new ECUError(ClearRefusalText(Link.LastError));
			return active && previous;
		}

		/// <summary>An acknowledgment "cannot respond" (3) to a clear means the ECU was not in an active state.</summary>
		private static string ClearRefusalText(string linkError)
		{
			// The test is a suffix match on the link's error text, so other refusals pass through
			// unchanged.
			if (linkError != null && linkError.EndsWith("(acknowledgment 3)"))
				return "Request clear DTCs received during inactive state";
			return linkError;
		}

		internal ECUError LastError { get; private set; }

		public void StopUpdatingTroubleCodes()
		{
			TroubleCodeUpdatesStopped = true;
		}
		#endregion

		#region data items
		private List<DataItemDescriptor> LoadDataItems()
		{
			var items = new List<DataItemDescriptor>();
			if (_dataLayer == null || ECUDBIdentifier <= 0)
				return items;
			foreach (object[] row in _dataLayer.GetAllDataItems(ECUDBIdentifier, _accessLevel))
				items.Add(NewItem<DataItemDescriptor>(row));
			return items;
		}

		/// <summary>An item from a data item row [id, default unit, name, description].</summary>
		private T NewItem<T>(object[] row) where T : DataItemBase, new()
		{
			// Convert.ToInt32 accepts whatever numeric type the row holds.
			int id = Convert.ToInt32(row[0]);
			return new T
			{
				Id = id,
				DefaultUnit = row[1]?.ToString(),
				Name = row[2]?.ToString(),
				Description = row[3]?.ToString(),
				NameTag = _dataLayer.GetFieldForDataItem("DataItemDescriptionAbbreviation", id)
			};
		}

		/// <summary>Request PGN, bit position and enum texts of a data item (EFI_DataItem.RequestID, EFI_DataLabel).</summary>
		private DataItemLayout Layout(int id)
		{
			DataItemLayout l;
			// The lock covers only the lookup and the store, not the data layer queries. Two
			// threads may build the same layout at once, and the last store wins with an equal
			// result.
			lock (_layouts)
			{
				if (_layouts.TryGetValue(id, out l))
					return l;
			}
			l = new DataItemLayout();
			// A missing or non-numeric RequestID leaves 0, and ReadDataItems then requests
			// nothing, so the value is null.
			int.TryParse(_dataLayer.GetFieldForDataItem("RequestID", id), out l.RequestId);
			// No matching row gives two nulls, which fail the parse below and fall back to the
			// default field.
			object[] bits = _dataLayer.Query(
				"select L.IoMsgStartOffset,L.IoMsgBitLength from EFI_DataItemInputSignal as S join EFI_DataLabel as L on L.EFI_DataLabel_ID=S.EFI_DataLabel_ID"
				+ " where S.EFI_DataItem_ID=? or S.DataItem_ID=? limit 1", id, id).FirstOrDefault() ?? new object[2];
			// The default field is the whole first byte: start 0, length 8.
			if (!int.TryParse(Convert.ToString(bits[0]), out l.StartBit) || !int.TryParse(Convert.ToString(bits[1]), out l.BitLength) || l.BitLength <= 0)
			{
				l.StartBit = 0;
				l.BitLength = 8;
			}
			l.Enums = _dataLayer.GetAllEnums(id);
			lock (_layouts)
				_layouts[id] = l;
			return l;
		}

		/// <summary>Decodes one item from the PGN data: not available when out of range or all bits set.</summary>
		private string Decode(int id, byte[] data)
		{
			DataItemLayout l = Layout(id);
			if (data == null)
				return null;
			// A field beyond the data, or wider than 32 bits, is not available; with 8 data bytes,
			// start 56 and length 16 reach bit 72 > 64.
			if (l.StartBit + l.BitLength > data.Length * 8 || l.BitLength > 32)
				return ErrorCodes.NOT_AVAILABLE;
			ulong raw = 0;
			// Raw bits are gathered LSB-first; start 8, length 16, with data[1] 0x34 and data[2]
			// 0x12, gives 0x1234 = 4660.
			for (int b = 0; b < l.BitLength; b++)
			{
				int bit = l.StartBit + b;
				if ((data[bit / 8] & (1 << (bit % 8))) != 0)
					raw |= 1UL << b;
			}
			// All ones in a field of 8 bits or more is J1939's not-available value, for example
			// 0xFF in one byte. A shorter field such as 2 bits equal to 3 counts as a real value.
			if (raw == (1UL << l.BitLength) - 1 && l.BitLength >= 8)
				return ErrorCodes.NOT_AVAILABLE;
			string text;
			// A matching enum entry replaces the number with its text; otherwise the invariant
			// decimal text is returned.
			if (l.Enums != null && l.Enums.TryGetValue((int)raw, out text))
				return text;
			return raw.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Reads the given items (one request per PGN); returns id -> value (null = no answer).</summary>
		internal Dictionary<int, string> ReadDataItems(IEnumerable<int> ids)
		{
			var values = new Dictionary<int, string>();
			var pgnData = new Dictionary<int, byte[]>();
			foreach (int id in ids)
			{
				DataItemLayout l = Layout(id);
				byte[] data;
				// Each PGN is requested at most once per call, and a PGN that gave no answer is
				// cached as null so it is not asked again.
				if (!pgnData.TryGetValue(l.RequestId, out data))
				{
					// Without a link, or with a RequestId of 0 or less, data stays null and Decode
					// returns null for the item.
					data = Link == null || l.RequestId <= 0 ? null : Link.RequestPgn(l.RequestId);
					pgnData[l.RequestId] = data;
				}
				values[id] = Decode(id, data);
			}
			return values;
		}

		public string GetDataItemValueByDescription(string description, int accessLevel)
		{
			if (_dataLayer == null || ECUDBIdentifier <= 0)
				return "";
			// Matching ignores case on name or description and the first match wins; the
			// accessLevel argument is used here, not the ECU's own.
			foreach (object[] row in _dataLayer.GetAllDataItems(ECUDBIdentifier, accessLevel))
			{
				if (string.Equals(row[2]?.ToString(), description, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(row[3]?.ToString(), description, StringComparison.OrdinalIgnoreCase))
				{
					int id = Convert.ToInt32(row[0]);
					// A missing answer is returned as "" instead of null.
					return ReadDataItems(new[] { id })[id] ?? "";
				}
			}
			return "";
		}

		public void StartUpdatingDataItems()
		{
			StartPolling(null, null, true);
		}

		public void StopUpdatingDataItems()
		{
			StopPolling();
		}

		/// <summary>Polls the items (ids, or the Active ones when null) and calls handler for each first reading and each changed value.</summary>
		internal void StartPolling(HashSet<int> ids, DataItemChangedHandler handler, bool stable)
		{
			lock (_pollLock)
			{
				// Monitor locks are re-entrant, so the nested lock in StopPolling is fine. The old
				// run is only flagged, not joined, and it may still finish its current pass.
				StopPolling();
				// Without a link the earlier run is still stopped, but no new one starts.
				if (Link == null)
					return;
				var run = new PollRun { Ids = ids, Handler = handler, Stable = stable };
				_pollRun = run;
				// The thread captures run, not _pollRun, so it watches only its own Stopped flag,
				// whatever later runs replace the field.
				new Thread(() => PollLoop(run)) { IsBackground = true, Name = "DataItems " + Description }.Start();
			}
		}

		internal void StopPolling()
		{
			lock (_pollLock)
			{
				if (_pollRun != null)
					_pollRun.Stopped = true;
				_pollRun = null;
			}
			// Only a poll pass sets Stable, so stopping turns it back into ECUOnAndReady; other
			// states are left alone.
			if (ECUState == ECUStateEnum.Stable)
				ECUState = ECUStateEnum.ECUOnAndReady;
		}

		private void PollLoop(PollRun run)
		{
			while (!run.Stopped)
			{
				try
				{
					// The item set is rebuilt on every pass, so changes to Active take effect on
					// the next pass.
					List<DataItemDescriptor> items = DataItems.Where(d => run.Ids == null ? d.Active : run.Ids.Contains(d.Id)).ToList();
					Dictionary<int, string> values = ReadDataItems(items.Select(d => d.Id));
					foreach (DataItemDescriptor d in items)
					{
						string v = values[d.Id];
						// Values compare as strings; on the first pass every item is reported,
						// even when its value equals the stored one.
						if (v != d.Value || run.First)
						{
							d.Value = v;
							// Stopped is checked again before each callback, so a run stopped
							// mid-pass stops reporting at once.
							if (!run.Stopped && run.Handler != null)
								run.Handler(this, d);
						}
					}
					run.First = false;
					// Stable is set only while the run is live and the link still exists.
					if (run.Stable && !run.Stopped && Link != null)
						ECUState = ECUStateEnum.Stable;
				}
				catch (Exception ex)
				{
					// Any failure in a pass is logged and polling goes on with the next pass.
					_log?.ErrorException("Data item update of " + Description + " failed", ex);
				}
				// About 200 ms between passes, slept in 50 ms slices so a stop is noticed within
				// 50 ms.
				for (int i = 0; i < 4 && !run.Stopped; i++)
					Thread.Sleep(50);
			}
		}
		#endregion

		#region freeze frames
		public List<FreezeFrameItem> GetDTCSnapshotRecord(int recordNumber, TroubleCode troubleCode)
		{
			if (Link == null || troubleCode == null)
				return null;
			int spn = troubleCode.SPN, fmi = troubleCode.FMI;
			// A code without an SPN, as from an outside list, gets its SPN and FMI from the data
			// layer by code text.
			if (spn == 0 && _dataLayer != null)
			{
				Dictionary<string, string> sf = _dataLayer.GetSPNFMIFromCode(_applicationId, troubleCode.CodeNumber);
				if (!sf.ContainsKey("SPN"))
					return null;
				spn = int.Parse(sf["SPN"]);
				fmi = int.Parse(sf["FMI"]);
			}
			byte[] dm25 = Link.RequestPgn(J1939Link.PGN_DM25);
			if (dm25 == null)
				return null;
			int found = 0;
			// Each DM25 record is a length byte followed by that many bytes: 4 DTC bytes, then
			// snapshot data. recordNumber counts matching records from 0, and a length under 4,
			// 0xFF, or running past the end ends the scan.
			for (int i = 0; i + 4 < dm25.Length;)
			{
				int len = dm25[i];
				if (len < 4 || len == 0xFF || i + 1 + len > dm25.Length)
					break;
				int fspn = Spn(dm25, i + 1);
				int ffmi = dm25[i + 3] & 0x1F;
				if (fspn == spn && ffmi == fmi)
				{
					if (found == recordNumber)
					{
						byte[] data = new byte[len - 4];
						Array.Copy(dm25, i + 5, data, 0, data.Length);
						return DecodeFreezeFrame(data);
					}
					found++;
				}
				i += 1 + len;
			}
			// An answer without the wanted record gives an empty list, while no answer at all
			// gives null.
			return new List<FreezeFrameItem>();
		}

		private List<FreezeFrameItem> DecodeFreezeFrame(byte[] data)
		{
			var items = new List<FreezeFrameItem>();
			if (_dataLayer == null || ECUDBIdentifier <= 0)
				return items;
			foreach (object[] row in _dataLayer.GetAllFreezeFrameItems(ECUDBIdentifier, _accessLevel))
			{
				// Every freeze frame item is decoded from the same snapshot bytes through its own
				// layout, as data items are from PGN data.
				FreezeFrameItem item = NewItem<FreezeFrameItem>(row);
				item.Value = Decode(item.Id, data);
				items.Add(item);
			}
			return items;
		}
		#endregion

		#region identification, memory operations
		public string EngineSerialNumber()
		{
			// A readable public serial field wins; otherwise the serial from the component id PGN
			// is used.
			ECUId.Field f = EcuId.FindByTag("PublicSerialNumberIDTagName");
			if (f != null)
			{
				string v = EcuId.Read(f);
				if (!string.IsNullOrEmpty(v))
					return v;
			}
			return ComponentSerial ?? "";
		}

		public bool WriteIDValue(string tagName, byte[] value)
		{
			ECUId.Field f = EcuId.FindByTag(tagName);
			if (f == null)
			{
				LastError = new ECUError("Unknown identification field " + tagName);
				return false;
			}
			bool ok = EcuId.Write(f, value);
			// A link refusal is copied into LastError only when a link exists.
			if (!ok && Link != null)
				LastError = new ECUError(Link.LastError);
			return ok;
		}

		public string ReadIDValue(string tagName)
		{
			ECUId.Field f = EcuId.FindByTag(tagName);
			return f == null ? null : EcuId.Read(f);
		}

		public bool WriteCalibrationId(byte[] value)
		{
			// Either tag may name the calibration field; without one the result is false and
			// LastError is left as it was.
			ECUId.Field f = EcuId.FindByTag("CAL_ID") ?? EcuId.FindByTag("IDCalibrationID");
			return f != null && WriteIDValue(f.Tag, value);
		}

		public byte[] ReadHistogramObject(int objectNumber)
		{
			// A histogram object is 28 bytes in the histogram space, addressed by its number.
			return ReadMemory(J1939Link.SpaceHistogram, (uint)objectNumber, 28, false);
		}

		public bool RunOutputStateTest(int p1, int p2, int p3, int p4)
		{
			return RunOutputStateTest(p1, p2, p3, p4, J1939Link.CompletionTimeout);
		}

		/// <summary>The output state test, waiting timeoutMs for the ECU to complete it.</summary>
		public bool RunOutputStateTest(int p1, int p2, int p3, int p4, int timeoutMs)
		{
			if (Link == null)
				return false;
			// p2, p3 and p4 are sent as little-endian 16-bit values and p1 picks the spatial
			// pointer; p2 0x1234 is sent as 0x34, 0x12.
			byte[] data = new byte[] { (byte)p2, (byte)(p2 >> 8), (byte)p3, (byte)(p3 >> 8), (byte)p4, (byte)(p4 >> 8) };
			bool ok = Link.WriteMemory(J1939Engine.MemAccessPtrType.Spatial, J1939Link.SpaceOutputTest, J1939Link.SpatialPointer(J1939Link.SpaceOutputTest, p1), data, timeoutMs);
			if (!ok)
				LastError = new ECUError(Link.LastError);
			return ok;
		}

		public bool ECUReset(byte group, byte mask)
		{
			// The reset writes the mask as one byte, at the group's offset in the reset space.
			return WriteMemory(J1939Link.SpaceReset, group, new byte[] { mask });
		}

		/// <summary>Memory read for a plug-in module: space 0 = a direct address, any other space = that spatial space
		/// (wire mapping); noTransferData asks without taking the data. Null on refusal or no answer.</summary>
		public byte[] ReadMemory(uint space, uint offset, uint size, bool noTransferData)
		{
			if (Link == null)
				return null;
			int ptr;
			byte[] data = Link.ReadMemory(PointerType(space, offset, out ptr), (byte)space, ptr, (int)size, noTransferData);
			if (data == null)
				LastError = new ECUError(Link.LastError);
			return data;
		}

		/// <summary>Memory write for a plug-in module, addressed as ReadMemory.</summary>
		public bool WriteMemory(uint space, uint offset, byte[] value)
		{
			if (Link == null || value == null)
				return false;
			int ptr;
			bool ok = Link.WriteMemory(PointerType(space, offset, out ptr), (byte)space, ptr, value);
			if (!ok)
				LastError = new ECUError(Link.LastError);
			return ok;
		}

		private static J1939Engine.MemAccessPtrType PointerType(uint space, uint offset, out int ptr)
		{
			// Space 0 uses the offset as a direct address; any other space turns the offset into a
			// spatial pointer.
			ptr = space == 0 ? (int)offset : J1939Link.SpatialPointer((byte)space, (int)offset);
			return space == 0 ? J1939Engine.MemAccessPtrType.Memory : J1939Engine.MemAccessPtrType.Spatial;
		}

		/// <summary>Reads one data item of this ECU (within the access level) now; null when it is not one or no answer came.</summary>
		public string ReadDataItem(int dataItemId)
		{
			// Only items in DataItems, which were loaded within this ECU's access level, can be
			// read.
			if (Link == null || !DataItems.Any(d => d.Id == dataItemId))
				return null;
			return ReadDataItems(new[] { dataItemId })[dataItemId];
		}

		public string GetEngineHours()
		{
			byte[] d = Link == null ? null : Link.RequestPgn(J1939Link.PGN_EngineHours);
			if (d == null || d.Length < 4)
				throw new InvalidOperationException("Engine hours not available");
			// Little-endian 32 bits at 0.05 h per bit; a raw 2000 gives "100" and 2001 gives
			// "100.05".
			uint raw = (uint)(d[0] | (d[1] << 8) | (d[2] << 16) | (d[3] << 24));
			return (raw * 0.05m).ToString("0.##", CultureInfo.InvariantCulture);
		}
		#endregion
	}
}
