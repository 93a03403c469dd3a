using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PRIVIVAN.DNL2.Core.Protocols.J1939;

namespace PRIVIVANVehicle.ECU
{
	/// <summary>
	/// The identification fields of one ECU. A field is an EFI_ECU row (description tag, start address,
	/// data length, display method) that an EFI_DataItem row of the vehicle names in ECU_ID, with the
	/// owning ECU in EFI_ECU_ID and the field's tag in DataItemDescriptionAbbreviation.
	/// </summary>
	public class ECUId
	{
		internal class Field
		{
			internal int Id;
			internal string Tag;
			internal string Name;
			internal int Address;
			internal int Length;
			internal string Display;
			internal string Value;
			/// <summary>Access level that may see the field (EFI_DataItem.IsNotAccessible): 0 = every level.</summary>
			internal int Access;
		}

		private readonly ECUBase _ecu;
		internal readonly List<Field> Fields = new List<Field>();

		internal ECUId(ECUBase ecu)
		{
			_ecu = ecu;
		}

		internal Field FindByTag(string tag)
		{
			return Fields.FirstOrDefault(f => string.Equals(f.Tag, tag, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The identification fields the access level may see (as the data layer filters data items), tag -> value
		/// ("" when the ECU does not answer); reads them from the ECU first when readFromEcu.</summary>
		public Dictionary<string, string> GetECUIDList(int accessLevel, bool readFromEcu)
		{
			var list = new Dictionary<string, string>();
			foreach (Field f in Fields)
			{
				if (f.Access != 0 && f.Access != accessLevel)
					continue;
				if (readFromEcu || f.Value == null)
					Read(f);
				list[f.Tag] = f.Value ?? "";
			}
			return list;
		}

		/// <summary>[display name, value, tag] of the field, or null when unknown. A value not read yet is read from the ECU;
		/// it is "" when the ECU does not answer.</summary>
		public object[] GetECUIDNameAndValueById(int ecuIdId)
		{
			Field f = Fields.FirstOrDefault(x => x.Id == ecuIdId);
			if (f == null)
				return null;
			if (f.Value == null)
				Read(f);
			return new object[] { f.Name, f.Value ?? "", f.Tag };
		}

		internal string Read(Field f)
		{
			byte[] data = _ecu.Link == null ? null : _ecu.Link.ReadMemory(J1939Engine.MemAccessPtrType.Memory, 0, f.Address, f.Length);
			if (data != null)
				f.Value = Format(data, f.Display);
			return data == null ? null : f.Value;
		}

		internal bool Write(Field f, byte[] value)
		{
			if (_ecu.Link == null || value == null)
				return false;
			byte[] data = new byte[f.Length > 0 ? f.Length : value.Length];
			Array.Copy(value, data, Math.Min(value.Length, data.Length));
			if (!_ecu.Link.WriteMemory(J1939Engine.MemAccessPtrType.Memory, 0, f.Address, data))
				return false;
			Read(f);
			return true;
		}

		/// <summary>Formats field bytes by the first entry of its display method (ascii, hex, decimal).</summary>
		internal static string Format(byte[] data, string display)
		{
			string method = (display ?? "").Split('|')[0].Trim().ToLowerInvariant();
			if (method.StartsWith("hex"))
				return BitConverter.ToString(data).Replace("-", "");
			if (method.StartsWith("dec") || method.StartsWith("uint"))
			{
				ulong v = 0;
				for (int i = Math.Min(data.Length, 8) - 1; i >= 0; i--)
					v = (v << 8) | data[i];
				return v.ToString(CultureInfo.InvariantCulture);
			}
			var sb = new StringBuilder();
			foreach (byte b in data)
			{
				if (b == 0x00 || b == 0xFF)
					break;
				sb.Append((char)b);
			}
			return sb.ToString().Trim();
		}
	}
}
