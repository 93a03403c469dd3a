// Stand-in for the diagnostic adapter's firmware: answers adapter commands, puts CAN frames on the
// simulated bus and K-line, and returns what the ECUs send. Frame layout: PROTOCOL.md.
using System;
using System.Collections.Generic;

namespace PRIVIVAN.Win32.WinUSB.Simulation
{
	public partial class SimulatedAdapter
	{
		// Command numbers (PROTOCOL.md); a reply carries command + 0x40.
		public const byte CmdSetMask = 0x02, CmdSetFilter = 0x03, CmdSetLogMode = 0x04, CmdReadLogPages = 0x05,
			CmdInvokeReflash = 0x06, CmdWriteData = 0x07, CmdDoneProgramming = 0x08, CmdCANTransmit = 0x10,
			CmdKWPSend = 0x41, CmdCANReceive = 0x50, CmdKWPReceive = 0x81;
		public const int LogRecordSize = 17, LogRecordsPerPage = 15;

		readonly uint[] _masks = new uint[2];
		readonly uint[] _filters = new uint[2];
		bool _logging;
		int _logStart;
		readonly List<byte[]> _log = new List<byte[]>();
		bool _bootloader;
		byte[] _image = new byte[0];

		/// <summary>The last firmware image written with InvokeReflash / WriteData / DoneProgramming.</summary>
		public byte[] FirmwareImage { get; private set; }

		static byte[] BuildFrame(byte command, byte flag, byte[] body)
		{
			var f = new byte[4 + body.Length];
			f[0] = flag;
			f[1] = (byte)(body.Length >> 8);
			f[2] = (byte)body.Length;
			f[3] = command;
			Array.Copy(body, 0, f, 4, body.Length);
			return f;
		}

		void Reply(byte command, byte[] body)
		{
			SendToHost(BuildFrame((byte)(command + 0x40), 0, body));
		}

		static uint BE32(byte[] b, int i)
		{
			return (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
		}

		/// <summary>One frame written by the host (bulk OUT). Never blocks; replies are queued.</summary>
		internal void FromHost(byte[] frame)
		{
			if (frame == null || frame.Length < 4)
				return;
			byte flag = frame[0];
			byte cmd = frame[3];
			int len = Math.Min((frame[1] << 8) | frame[2], frame.Length - 4);
			var body = new byte[len];
			Array.Copy(frame, 4, body, 0, len);
			lock (_lock)
			{
				switch (cmd)
				{
					case CmdSetMask:
					case CmdSetFilter:
						if (len < 5)
							return;
						(cmd == CmdSetMask ? _masks : _filters)[body[0] == 0 ? 0 : 1] = BE32(body, 1);
						Reply(cmd, new[] { body[0] });
						break;
					case CmdSetLogMode:
						_logging = len > 0 && body[0] != 0;
						if (_logging)
						{
							_log.Clear();
							_logStart = Environment.TickCount;
						}
						Reply(cmd, new[] { (byte)(_logging ? 1 : 0) });
						break;
					case CmdReadLogPages:
						if (len < 2)
							return;
						Reply(cmd, LogPage((body[0] << 8) | body[1]));
						break;
					case CmdInvokeReflash:
						_bootloader = true;
						_image = new byte[0];
						Reply(cmd, new byte[0]);
						break;
					case CmdWriteData:
						// the application firmware does not know this command: no reply outside the bootloader
						if (!_bootloader || len < 4)
							return;
						int offset = (int)BE32(body, 0);
						if (_image.Length < offset + len - 4)
							Array.Resize(ref _image, offset + len - 4);
						Array.Copy(body, 4, _image, offset, len - 4);
						Reply(cmd, new[] { body[0], body[1], body[2], body[3] });
						break;
					case CmdDoneProgramming:
						if (!_bootloader)
							return;
						_bootloader = false;
						FirmwareImage = _image;
						Reply(cmd, new[] { (byte)(_image.Length >> 24), (byte)(_image.Length >> 16), (byte)(_image.Length >> 8), (byte)_image.Length });
						break;
					case CmdCANTransmit:
						TransmitCan(flag, body);
						break;
					case CmdKWPSend:
						if (len < 1)
							return;
						var raw = new byte[Math.Min(body[0], len - 1)];
						Array.Copy(body, 1, raw, 0, raw.Length);
						Bus.TransmitKLine(raw);
						break;
				}
			}
		}

		/// <summary>CANTransmit body: [SIDH][SIDL][EID8][EID0][DLC][data...]. A J1939 TP.DT (PF 0xEB)
		/// with more than 8 data bytes is the whole message: cut it into [seq][7 bytes] DT frames.</summary>
		void TransmitCan(byte flag, byte[] body)
		{
			if (body.Length < 5)
				return;
			bool ext = (body[1] & 0x08) != 0;
			uint id = ext
				? (uint)(body[0] << 21 | (body[1] & 0xE0) << 13 | (body[1] & 0x03) << 16 | body[2] << 8 | body[3])
				: (uint)(body[0] << 3 | body[1] >> 5);
			var data = new byte[body.Length - 5];
			Array.Copy(body, 5, data, 0, data.Length);
			int bus = flag & 0x0F;
			// 0x10 in the flag asks for paced DT frames
			int gap = (flag & 0x10) != 0 ? 5 : 0;
			if (ext && data.Length > 8 && ((id >> 16) & 0xFF) == 0xEB)
			{
				int n = (data.Length + 6) / 7;
				for (int seq = 1; seq <= n; seq++)
					Bus.Transmit(new CanFrame(bus, id, true, SimulatedEcu.Dt(data, seq)), gap * (seq - 1), this);
			}
			else
			{
				if (data.Length > 8)
					Array.Resize(ref data, 8);
				Bus.Transmit(new CanFrame(bus, id, ext, data), 0, this);
			}
		}

		/// <summary>Every frame on the bus, also the adapter's own: logged; returned to the host
		/// when it passes the acceptance masks/filters and was not sent by the adapter itself.</summary>
		void OnBusFrame(CanFrame f, object sender)
		{
			lock (_lock)
			{
				if (_logging)
				{
					var r = new byte[LogRecordSize];
					int t = Environment.TickCount - _logStart;
					uint id = f.Id | (f.Extended ? 0x80000000u : 0);
					for (int i = 0; i < 4; i++)
					{
						r[i] = (byte)(t >> (24 - 8 * i));
						r[4 + i] = (byte)(id >> (24 - 8 * i));
					}
					r[8] = (byte)f.Data.Length;
					Array.Copy(f.Data, 0, r, 9, Math.Min(8, f.Data.Length));
					_log.Add(r);
				}
				if (sender == this || !Accepts(f.Id))
					return;
			}
			var body = new byte[5 + f.Data.Length];
			if (f.Extended)
			{
				body[0] = (byte)(f.Id >> 21);
				body[1] = (byte)(((f.Id >> 18) & 0x07) << 5 | 0x08 | (f.Id >> 16) & 0x03);
				body[2] = (byte)(f.Id >> 8);
				body[3] = (byte)f.Id;
			}
			else
			{
				body[0] = (byte)(f.Id >> 3);
				body[1] = (byte)((f.Id & 0x07) << 5);
			}
			body[4] = (byte)f.Data.Length;
			Array.Copy(f.Data, 0, body, 5, f.Data.Length);
			SendToHost(BuildFrame(CmdCANReceive, (byte)f.Bus, body));
		}

		/// <summary>Two receive buffers as on an MCP2515: buffer 0 with mask RXM0 and filter bank 0,
		/// buffer 1 with RXM1 and bank 1. A frame is taken when either buffer accepts it; a zero mask accepts all.</summary>
		bool Accepts(uint id)
		{
			for (int b = 0; b < 2; b++)
				if ((id & _masks[b]) == (_filters[b] & _masks[b]))
					return true;
			return false;
		}

		void OnKLineFrame(byte[] raw, object sender)
		{
			SendToHost(BuildFrame(CmdKWPReceive, 0, raw));
		}

		/// <summary>Body of a ReadLogPages reply: [page hi][page lo][count][count records of 17 bytes].</summary>
		byte[] LogPage(int page)
		{
			int first = page * LogRecordsPerPage;
			int count = Math.Max(0, Math.Min(LogRecordsPerPage, _log.Count - first));
			var b = new byte[3 + count * LogRecordSize];
			b[0] = (byte)(page >> 8);
			b[1] = (byte)page;
			b[2] = (byte)count;
			for (int i = 0; i < count; i++)
				Array.Copy(_log[first + i], 0, b, 3 + i * LogRecordSize, LogRecordSize);
			return b;
		}
	}
}
