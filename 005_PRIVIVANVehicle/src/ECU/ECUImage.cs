using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PRIVIVANVehicle.ECU
{
	/// <summary>Flash types of IECU.LoadImageFile / Reflash (the reflash modes of the program).</summary>
	public static class FlashTypes
	{
		/// <summary>Erase, write, boot-load.</summary>
		public const int Full = 0;
		/// <summary>Write only: the calibration is written in place and the running software stays.</summary>
		public const int CalibrationOnly = 1;
		/// <summary>Write and boot-load without an erase (a development ECU's image memory needs none).</summary>
		public const int Development = 2;
	}

	/// <summary>States reported through the progress callback of IECU.Reflash.</summary>
	public enum ReflashState : byte
	{
		Beginning,
		InProgress,
		Finishing,
		Complete
	}

	/// <summary>
	/// An ECU image file in Intel HEX: records ":LLAAAATT[data]CC" (00 data, 01 end of file, 02 extended
	/// segment address, 04 extended linear address; 03/05 start addresses are accepted and not used), each
	/// checked by its checksum, held as the blocks of at most BlockSize contiguous bytes the flash writes.
	/// </summary>
	internal class ECUImage
	{
		internal const int BlockSize = 256;

		internal readonly List<KeyValuePair<uint, byte[]>> Blocks = new List<KeyValuePair<uint, byte[]>>();

		internal int Length { get { return Blocks.Sum(b => b.Value.Length); } }

		/// <summary>Reads and checks the file; throws InvalidDataException naming the line of an unusable record.</summary>
		internal static ECUImage Load(string fileSpec)
		{
			var bytes = new SortedDictionary<uint, byte>();
			uint upper = 0;
			bool end = false;
			int lineNo = 0;
			foreach (string raw in File.ReadLines(fileSpec))
			{
				lineNo++;
				string line = raw.Trim();
				if (line.Length == 0)
					continue;
				if (end)
					throw Bad(fileSpec, lineNo, "data after the end-of-file record");
				byte[] r = Record(line);
				if (r == null || r.Length != r[0] + 5)
					throw Bad(fileSpec, lineNo, "not a record");
				if ((r.Sum(b => b) & 0xFF) != 0)
					throw Bad(fileSpec, lineNo, "checksum");
				if ((r[3] == 2 || r[3] == 4) && r[0] != 2)
					throw Bad(fileSpec, lineNo, "address record length");
				uint offset = (uint)(r[1] << 8 | r[2]);
				switch (r[3])
				{
					case 0:
						for (int i = 0; i < r[0]; i++)
							bytes[upper + offset + (uint)i] = r[4 + i];
						break;
					case 1:
						end = true;
						break;
					case 2:
						upper = (uint)(r[4] << 8 | r[5]) << 4;
						break;
					case 4:
						upper = (uint)(r[4] << 8 | r[5]) << 16;
						break;
					case 3:
					case 5:
						break;
					default:
						throw Bad(fileSpec, lineNo, "record type " + r[3]);
				}
			}
			if (!end || bytes.Count == 0)
				throw Bad(fileSpec, lineNo, end ? "no data" : "no end-of-file record");

			var image = new ECUImage();
			var block = new List<byte>();
			uint start = 0;
			foreach (var b in bytes)
			{
				if (block.Count == BlockSize || (block.Count > 0 && b.Key != start + (uint)block.Count))
				{
					image.Blocks.Add(new KeyValuePair<uint, byte[]>(start, block.ToArray()));
					block.Clear();
				}
				if (block.Count == 0)
					start = b.Key;
				block.Add(b.Value);
			}
			image.Blocks.Add(new KeyValuePair<uint, byte[]>(start, block.ToArray()));
			return image;
		}

		/// <summary>The bytes of ":hexdigits", null when the line is not that.</summary>
		private static byte[] Record(string line)
		{
			if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
				return null;
			var r = new byte[(line.Length - 1) / 2];
			for (int i = 0; i < r.Length; i++)
			{
				if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out r[i]))
					return null;
			}
			return r;
		}

		private static InvalidDataException Bad(string fileSpec, int lineNo, string what)
		{
			return new InvalidDataException("ECU image " + Path.GetFileName(fileSpec) + " line " + lineNo + ": " + what);
		}
	}
}
