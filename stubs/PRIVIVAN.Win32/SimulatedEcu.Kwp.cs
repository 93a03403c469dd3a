// Stand-in for the engine controllers behind the diagnostic adapter, K-line side: KWP2000
// (ISO 14230) ReadDataByLocalIdentifier and StartRoutineByLocalIdentifier answered from the ECU's
// EcuData; any other service is refused as not supported.
using System;
using System.Collections.Generic;

namespace PRIVIVAN.Win32.WinUSB.Simulation
{
	public partial class SimulatedEcu
	{
		public const byte NrcServiceNotSupported = 0x11, NrcRequestOutOfRange = 0x31;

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

		static byte[] Negative(byte sid, byte nrc)
		{
			return new byte[] { 0x7F, sid, nrc };
		}

		/// <summary>One service request [id]: the answer [SID + 0x40][id][data] without the frame header,
		/// from the service's table (0x21 local identifiers, 0x31 routines).</summary>
		byte[] Service(byte sid, byte[] r)
		{
			Dictionary<byte, byte[]> table = sid == 0x21 ? Data.LocalIdentifiers : sid == 0x31 ? Data.Routines : null;
			byte[] v;
			if (table == null)
				return Negative(sid, NrcServiceNotSupported);
			if (r.Length < 1 || !table.TryGetValue(r[0], out v))
				return Negative(sid, NrcRequestOutOfRange);
			var reply = new byte[2 + v.Length];
			reply[0] = (byte)(sid + 0x40);
			reply[1] = r[0];
			Array.Copy(v, 0, reply, 2, v.Length);
			return reply;
		}
	}
}
