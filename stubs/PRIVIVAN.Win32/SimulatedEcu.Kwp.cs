// Stand-in for the engine controllers behind the diagnostic adapter, K-line side: KWP2000
// (ISO 14230) services answered from the ECU's EcuData, keeping what they change.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVAN.Win32.WinUSB.Simulation
{
	public partial class SimulatedEcu
	{
		public const byte NrcServiceNotSupported = 0x11, NrcSubFunctionNotSupported = 0x12, NrcRequestOutOfRange = 0x31;

		/// <summary>A KWP2000 frame from the tester: [fmt][tgt][src][len?][SID][data], no checksum.</summary>
		internal void ReceiveKLine(byte[] raw)
		{
			if (Data.KwpAddress < 0 || raw.Length < 2)
				return;
			int format = raw[0] >> 6;
			int len = raw[0] & 0x3F;
			int i = 1;
			int tester = -1;
			if (format == 2 || format == 3)
			{
				if (raw.Length < 4)
					return;
				if (format == 2 && raw[1] != Data.KwpAddress)
					return;
				tester = raw[2];
				i = 3;
			}
			else if (format == 1)
				return;
			if (len == 0)
				len = raw[i++];
			if (len == 0 || raw.Length < i + len)
				return;
			byte sid = raw[i];
			var req = new byte[len - 1];
			Array.Copy(raw, i + 1, req, 0, req.Length);
			byte[] reply;
			lock (Data)
				reply = Service(sid, req);
			if (reply == null)
				return;
			int pending;
			Data.ResponsePending.TryGetValue(sid, out pending);
			for (int k = 0; k < pending; k++)
				_bus.SendKLine(Frame(tester, Negative(sid, 0x78)), this, Data.ReplyDelayMs * (k + 1));
			_bus.SendKLine(Frame(tester, reply), this, Data.ReplyDelayMs * (pending + 1));
		}

		/// <summary>A reply frame in the request's format: addresses swapped, length in the format
		/// byte up to 63, else in a length byte.</summary>
		byte[] Frame(int tester, byte[] reply)
		{
			var frame = new List<byte>();
			if (tester >= 0)
			{
				frame.Add((byte)(0x80 | (reply.Length <= 63 ? reply.Length : 0)));
				frame.Add((byte)tester);
				frame.Add((byte)Data.KwpAddress);
			}
			else
				frame.Add((byte)(reply.Length <= 63 ? reply.Length : 0));
			if (reply.Length > 63)
				frame.Add((byte)reply.Length);
			frame.AddRange(reply);
			return frame.ToArray();
		}

		static byte[] Positive(byte sid, params byte[][] parts)
		{
			var r = new List<byte> { (byte)(sid + 0x40) };
			foreach (var p in parts)
				r.AddRange(p);
			return r.ToArray();
		}

		static byte[] Negative(byte sid, byte nrc)
		{
			return new byte[] { 0x7F, sid, nrc };
		}

		static byte[] B(params byte[] b)
		{
			return b;
		}

		/// <summary>One service request; the answer without the frame header.</summary>
		byte[] Service(byte sid, byte[] r)
		{
			byte[] v;
			switch (sid)
			{
				case 0x10: // StartDiagnosticSession
					if (r.Length < 1)
						return Negative(sid, NrcSubFunctionNotSupported);
					Data.Session = r[0];
					return Positive(sid, B(r[0]));
				case 0x20: // StopDiagnosticSession
					Data.Session = 0x81;
					return Positive(sid);
				case 0x11: // ECUReset: back to the default session, IO controls returned to the ECU
					Data.Session = 0x81;
					Data.IoControls.Clear();
					Data.ResetCount++;
					return Positive(sid, r.Take(1).ToArray());
				case 0x14: // ClearDiagnosticInformation [group hi][group lo]
					if (r.Length < 2)
						return Negative(sid, NrcSubFunctionNotSupported);
					int group = r[0] << 8 | r[1];
					Data.KwpDtcs.RemoveAll(c => InGroup(c.Code, group));
					return Positive(sid, B(r[0], r[1]));
				case 0x18: // ReadDTCByStatus [status][group hi][group lo]: count, then code and status per DTC
					if (r.Length < 3)
						return Negative(sid, NrcSubFunctionNotSupported);
					var codes = Data.KwpDtcs.Where(c => InGroup(c.Code, r[1] << 8 | r[2])).ToList();
					return Positive(sid, B((byte)codes.Count), codes.SelectMany(c => B((byte)(c.Code >> 8), (byte)c.Code, c.Status)).ToArray());
				case 0x1A: // ReadECUIdentification
					if (r.Length < 1 || !Data.Identification.TryGetValue(r[0], out v))
						return Negative(sid, NrcRequestOutOfRange);
					return Positive(sid, B(r[0]), v);
				case 0x21: // ReadDataByLocalIdentifier
					if (r.Length < 1 || !Data.LocalIdentifiers.TryGetValue(r[0], out v))
						return Negative(sid, NrcRequestOutOfRange);
					return Positive(sid, B(r[0]), v);
				case 0x3B: // WriteDataByLocalIdentifier
					if (r.Length < 2 || !Data.LocalIdentifiers.ContainsKey(r[0]))
						return Negative(sid, NrcRequestOutOfRange);
					Data.LocalIdentifiers[r[0]] = r.Skip(1).ToArray();
					return Positive(sid, B(r[0]));
				case 0x22: // ReadDataByCommonIdentifier
					if (r.Length < 2 || !Data.CommonIdentifiers.TryGetValue(r[0] << 8 | r[1], out v))
						return Negative(sid, NrcRequestOutOfRange);
					return Positive(sid, B(r[0], r[1]), v);
				case 0x2E: // WriteDataByCommonIdentifier
					if (r.Length < 3 || !Data.CommonIdentifiers.ContainsKey(r[0] << 8 | r[1]))
						return Negative(sid, NrcRequestOutOfRange);
					Data.CommonIdentifiers[r[0] << 8 | r[1]] = r.Skip(2).ToArray();
					return Positive(sid, B(r[0], r[1]));
				case 0x23: // ReadMemoryByAddress [a2][a1][a0][size]
					if (r.Length < 4 || !Mapped(Address(r), r[3]))
						return Negative(sid, NrcRequestOutOfRange);
					return Positive(sid, Enumerable.Range(0, r[3]).Select(k => Data.Memory[Address(r) + (uint)k]).ToArray());
				case 0x3D: // WriteMemoryByAddress [a2][a1][a0][size][data]
					if (r.Length < 4 || r.Length < 4 + r[3] || !Mapped(Address(r), r[3]))
						return Negative(sid, NrcRequestOutOfRange);
					for (int k = 0; k < r[3]; k++)
						Data.Memory[Address(r) + (uint)k] = r[4 + k];
					return Positive(sid, B(r[0], r[1], r[2]));
				case 0x30: // InputOutputControlByLocalIdentifier [id][parameter][state]
					if (r.Length < 2 || !Data.LocalIdentifiers.ContainsKey(r[0]))
						return Negative(sid, NrcRequestOutOfRange);
					switch (r[1])
					{
						case 0x00: // returnControlToECU
							Data.IoControls.Remove(r[0]);
							break;
						case 0x01: // reportCurrentState
							break;
						case 0x07: // shortTermAdjustment
						case 0x08: // longTermAdjustment
							Data.IoControls[r[0]] = r.Skip(2).ToArray();
							break;
						default:
							return Negative(sid, NrcSubFunctionNotSupported);
					}
					return Positive(sid, B(r[0], r[1]), Data.IoControls.TryGetValue(r[0], out v) ? v : Data.LocalIdentifiers[r[0]]);
				case 0x31: // StartRoutineByLocalIdentifier
					if (r.Length < 1 || !Data.Routines.TryGetValue(r[0], out v))
						return Negative(sid, NrcRequestOutOfRange);
					return Positive(sid, B(r[0]), v);
				case 0x3E: // TesterPresent
					return Positive(sid);
				case 0x81: // StartCommunication: key bytes
					return Positive(sid, B(0xEF, 0x8F));
				case 0x82: // StopCommunication
					return Positive(sid);
				default:
					return Negative(sid, NrcServiceNotSupported);
			}
		}

		/// <summary>Group 0xFF00 / 0xFFFF means every code; otherwise the one code.</summary>
		static bool InGroup(int code, int group)
		{
			return group == 0xFF00 || group == 0xFFFF || code == group;
		}

		static uint Address(byte[] r)
		{
			return (uint)(r[0] << 16 | r[1] << 8 | r[2]);
		}

		bool Mapped(uint address, int size)
		{
			return Enumerable.Range(0, size).All(k => Data.Memory.ContainsKey(address + (uint)k));
		}
	}
}
