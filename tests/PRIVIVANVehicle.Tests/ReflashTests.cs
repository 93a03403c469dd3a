/*
 * Reflashes the simulated engine ECU from Intel HEX files written to a temporary file. It checks
 * the DM14 commands the tool sends, the progress and error callbacks, and what the ECU holds
 * afterwards. The constructor hooks the bus before the vehicle exists, so every command from the
 * login on is recorded. Each test writes an image, and Flash then loads it and runs Reflash.
 * Dispose frees the vehicle, then the tool, then the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PRIVIVAN.Win32.WinUSB.Simulation;
using PRIVIVANVehicle.ECU;
using Xunit;

namespace PRIVIVANVehicle.Tests
{
	using PRIVIVAN.Tool;

	/// <summary>ECU reflash (IECU.LoadImageFile / Reflash) over the simulated engine ECU.</summary>
	public class ReflashTests : IDisposable
	{
		/// <summary>
		/// 300 zeroed bytes mapped at 0x4000 give the image's software block somewhere to land.
		/// </summary>
		readonly EcuData engine = Sim.Engine().MapMemory(0x4000, new byte[300]);
		readonly PRIVIVANTool tool;
		readonly Vehicle vehicle;
		readonly string file = Path.GetTempFileName();
		/// <summary>DM14 erase (0), write (2) and boot-load (6) commands the tool sent.</summary>
		readonly List<int> commands = new List<int>();
		/// <summary>
		/// Each (state, percent) pair the reflash progress callback reported, in order.
		/// </summary>
		readonly List<Tuple<byte, float>> progress = new List<Tuple<byte, float>>();
		readonly List<string> errors = new List<string>();

		public ReflashTests()
		{
			tool = Sim.Tool(engine);
			SimulatedAdapter.Current.Bus.FrameSent += (f, sender) =>
			{
				// The command sits in bits 1 to 3 of the second data byte; shorter frames get -1
				// and never match.
				int command = f.Data.Length > 1 ? f.Data[1] >> 1 & 0x07 : -1;
				// Keeps only frames whose PGN byte is 0xD9 and whose source is 0xF9; the lock
				// serialises adds made from the bus callback.
				if ((f.Id >> 16 & 0xFF) == 0xD9 && (f.Id & 0xFF) == 0xF9 && (command == 0 || command == 2 || command == 6))
					lock (commands)
						commands.Add(command);
			};
			vehicle = new Vehicle(Sim.Log, tool, 4, Sim.Database(), VehicleID: 100, CommType: 1, DefaultConfiguration: "");
		}

		public void Dispose()
		{
			vehicle.Dispose();
			tool.Dispose();
			File.Delete(file);
		}

		/// <summary>An Intel HEX file: 16-byte data records of each block, then the end-of-file record.</summary>
		void WriteImage(params KeyValuePair<int, byte[]>[] blocks)
		{
			var sb = new StringBuilder();
			// Each block becomes 16-byte records with a shorter last one: 300 bytes give 18 full
			// records and one of 12.
			foreach (var b in blocks)
				for (int i = 0; i < b.Value.Length; i += 16)
					sb.AppendLine(Record(0, b.Key + i, b.Value.Skip(i).Take(16).ToArray()));
			sb.AppendLine(Record(1, 0, new byte[0]));
			File.WriteAllText(file, sb.ToString());
		}

		static string Record(int type, int address, byte[] data)
		{
			// Only the low 16 bits of the address fit in the record.
			byte[] r = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
			// The checksum is the low byte of minus the sum of all the other bytes, so the
			// end-of-file record 00 00 00 01 gets FF.
			return ":" + BitConverter.ToString(r.Concat(new[] { (byte)-r.Sum(b => b) }).ToArray()).Replace("-", "");
		}

		static KeyValuePair<int, byte[]> Block(int address, byte[] data)
		{
			return new KeyValuePair<int, byte[]>(address, data);
		}

		bool Flash(int flashType)
		{
			vehicle.ECM.LoadImageFile(flashType, file);
			return vehicle.ECM.Reflash(flashType, (s, p) => progress.Add(Tuple.Create(s, p)), (ex, m) => errors.Add(m));
		}

		[Fact]
		public void FullFlashErasesWritesBootLoadsAndTheEcuReportsTheNewImage()
		{
			byte[] software = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
			WriteImage(Block(0x1010, new byte[] { 0x02, 0x00, 0x00, 0x07 }), Block(0x4000, software));

			Assert.True(Flash(FlashTypes.Full));

			Assert.Empty(errors);
			// blocks 0x1010 (4), 0x4000 (256), 0x4100 (44): each erased, then written, then one boot-load
			Assert.Equal(new[] { 0, 0, 0, 2, 2, 2, 6 }, commands);
			Assert.Equal(new[] { ReflashState.Beginning, ReflashState.InProgress, ReflashState.Finishing, ReflashState.Complete }.Select(s => (byte)s),
				progress.Select(p => p.Item1).Distinct());
			Assert.Equal(Tuple.Create((byte)ReflashState.Complete, 100f), progress.Last());
			// CAL_ID is read from the 4 bytes the image put at 0x1010.
			Assert.Equal("02000007", vehicle.ECM.ReadIDValue("CAL_ID"));
			Assert.Equal(software, Enumerable.Range(0, 300).Select(i => engine.Memory[0x4000 + (uint)i]));
		}

		[Fact]
		public void CalibrationOnlyWritesAndDevelopmentWritesAndBootLoads()
		{
			WriteImage(Block(0x1010, new byte[] { 0x09, 0x08, 0x07, 0x06 }));

			Assert.True(Flash(FlashTypes.CalibrationOnly));
			// Calibration-only sends one write and no erase or boot-load.
			Assert.Equal(new[] { 2 }, commands);
			Assert.Equal("09080706", vehicle.ECM.ReadIDValue("CAL_ID"));

			commands.Clear();
			Assert.True(Flash(FlashTypes.Development));
			Assert.Equal(new[] { 2, 6 }, commands);
		}

		[Fact]
		public void FlashTheEcuRefusesStopsAndReportsTheRefusal()
		{
			// 0x9000 is not in the ECU's memory: it refuses to erase it, and nothing is written or boot-loaded
			WriteImage(Block(0x1010, new byte[] { 0x02, 0x00, 0x00, 0x07 }), Block(0x9000, new byte[] { 1, 2, 3 }));

			Assert.False(Flash(FlashTypes.Full));

			Assert.Equal(new[] { "Memory Erase refused (OpFailed)" }, errors);
			// Both erases go out: the one for 0x1010 is accepted and the one for 0x9000 is
			// refused, and the flash stops there.
			Assert.Equal(new[] { 0, 0 }, commands);
			Assert.DoesNotContain(progress, p => p.Item1 == (byte)ReflashState.Complete);
			Assert.Equal("Memory Erase refused (OpFailed)", ((ECU_Engine_Brivetia_J1939)vehicle.ECM).LastECUError.Description);
		}

		[Fact]
		public void AnUnusableImageFileIsRejectedAndNothingIsFlashedWithoutAnImage()
		{
			// The record's checksum byte is F1, but the bytes before it sum to 0x0D, whose
			// checksum would be F3.
			File.WriteAllText(file, ":0400000002000007F1\n:00000001FF\n");
			Assert.Throws<InvalidDataException>(() => vehicle.ECM.LoadImageFile(FlashTypes.Full, file));
			// A valid data record with no end-of-file record after it.
			File.WriteAllText(file, Record(0, 0x1010, new byte[] { 1 }) + "\n");
			Assert.Throws<InvalidDataException>(() => vehicle.ECM.LoadImageFile(FlashTypes.Full, file));

			// With both loads rejected no image is held, so Reflash fails before sending anything.
			Assert.False(vehicle.ECM.Reflash(FlashTypes.Full, null, (ex, m) => errors.Add(m)));
			Assert.Equal(new[] { "No ECU image loaded for flash type 0" }, errors);
			Assert.Empty(commands);
		}
	}
}
