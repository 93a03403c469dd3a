// Stand-in for the engine controllers behind the diagnostic adapter: one simulated ECU answering
// SAE J1939 (request by PGN, DM1/DM2, DM11/DM3, DM14/DM15/DM16 incl. erase and boot-load, transport RTS/CTS/BAM both ways)
// on the simulated CAN bus from its EcuData, keeping the state it changes. KWP2000: SimulatedEcu.Kwp.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVAN.Win32.WinUSB.Simulation
{
	public partial class SimulatedEcu
	{
		public const int PgnRequest = 0xEA00, PgnAck = 0xE800, PgnTpCm = 0xEC00, PgnTpDt = 0xEB00,
			PgnDm14 = 0xD900, PgnDm15 = 0xD800, PgnDm16 = 0xD700, PgnDm13 = 0xDF00,
			PgnDm1 = 0xFECA, PgnDm2 = 0xFECB, PgnDm3 = 0xFECC, PgnDm11 = 0xFED3;
		/// <summary>Gap between the DT frames of a BAM (J1939-21 asks 50..200 ms).</summary>
		const int BamGapMs = 50;

		class Transfer
		{
			public int Pgn;
			public int Size;
			public int Packets;
			public byte[] Data;
			public int Next = 1;
			public bool Broadcast;
		}

		class PendingWrite
		{
			public uint Address;
			public int Length;
			public byte[] Object;
		}

		readonly SimulatedBus _bus;
		readonly Dictionary<int, Transfer> _rx = new Dictionary<int, Transfer>();
		readonly Dictionary<int, Transfer> _tx = new Dictionary<int, Transfer>();
		readonly Dictionary<int, PendingWrite> _writes = new Dictionary<int, PendingWrite>();

		internal SimulatedEcu(SimulatedBus bus, EcuData data)
		{
			_bus = bus;
			Data = data;
		}

		public EcuData Data { get; private set; }

		byte Sa { get { return (byte)Data.J1939Address; } }

		internal void Receive(CanFrame frame)
		{
			if (Data.J1939Address < 0 || !frame.Extended || frame.Bus != Data.Bus)
				return;
			int sa = (int)(frame.Id & 0xFF);
			int ps = (int)((frame.Id >> 8) & 0xFF);
			int pf = (int)((frame.Id >> 16) & 0xFF);
			int dp = (int)((frame.Id >> 24) & 0x03);
			if (sa == Data.J1939Address)
				return;
			int dest = pf < 240 ? ps : 0xFF;
			if (dest != Data.J1939Address && dest != 0xFF)
				return;
			int pgn = (dp << 16) | (pf << 8) | (pf < 240 ? 0 : ps);
			byte[] d = frame.Data;
			lock (Data)
			{
				switch (pf << 8)
				{
					case PgnRequest:
						if (d.Length >= 3)
							Request(d[0] | d[1] << 8 | d[2] << 16, sa, dest == 0xFF);
						break;
					case PgnTpCm:
						TransportControl(d, sa, dest);
						break;
					case PgnTpDt:
						TransportData(d, sa, dest);
						break;
					default:
						Message(pgn, d, sa);
						break;
				}
			}
		}

		bool _broadcastStopped;

		internal void StartBroadcasts()
		{
			foreach (var b in Data.Broadcasts)
				Broadcast(b.Key, b.Value);
		}

		void Broadcast(int pgn, int period)
		{
			_bus.Schedule(period, () =>
			{
				if (!_bus.Ecus.Contains(this))
					return;
				lock (Data)
				{
					byte[] d;
					if (pgn == PgnDm1)
						d = DtcMessage(Data.ActiveDtcs);
					else
						Data.Pgns.TryGetValue(pgn, out d);
					if (!_broadcastStopped && d != null)
						SendPgn(pgn, d, 0xFF, 6);
				}
				Broadcast(pgn, period);
			});
		}

		/// <summary>A whole message for this ECU (single frame or reassembled).</summary>
		void Message(int pgn, byte[] d, int sa)
		{
			switch (pgn)
			{
				case PgnDm14:
					Dm14(d, sa);
					break;
				case PgnDm16:
					Dm16(d, sa);
					break;
				case PgnDm13:
					// current data link bits 00: stop broadcasts
					if (d.Length > 0 && (d[0] & 0x03) == 0)
						_broadcastStopped = true;
					break;
			}
		}

		/// <summary>Sends a parameter group: one frame up to 8 bytes, else BAM (dest 0xFF) or RTS/CTS.</summary>
		public void SendPgn(int pgn, byte[] data, int dest, int priority)
		{
			if (data.Length <= 8)
			{
				SendFrame(pgn, data, dest, priority, 0);
				return;
			}
			var t = new Transfer { Pgn = pgn, Size = data.Length, Packets = (data.Length + 6) / 7, Data = data, Broadcast = dest == 0xFF };
			var cm = new byte[] { (byte)(t.Broadcast ? 0x20 : 0x10), (byte)t.Size, (byte)(t.Size >> 8), (byte)t.Packets, 0xFF,
				(byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) };
			SendFrame(PgnTpCm, cm, dest, 7, 0);
			if (t.Broadcast)
			{
				for (int seq = 1; seq <= t.Packets; seq++)
					SendFrame(PgnTpDt, Dt(t.Data, seq), 0xFF, 7, BamGapMs * seq);
			}
			else
				_tx[dest] = t;
		}

		/// <summary>TP.DT frame seq (1..n) of a message: [seq][its 7 bytes, padded with 0xFF].</summary>
		internal static byte[] Dt(byte[] data, int seq)
		{
			var dt = new byte[8];
			dt[0] = (byte)seq;
			for (int i = 0; i < 7; i++)
			{
				int k = (seq - 1) * 7 + i;
				dt[1 + i] = k < data.Length ? data[k] : (byte)0xFF;
			}
			return dt;
		}

		void SendFrame(int pgn, byte[] data, int dest, int priority, int delayMs)
		{
			int pf = (pgn >> 8) & 0xFF;
			uint id = (uint)(priority & 7) << 26 | (uint)(pgn & 0x3FF00) << 8 | (uint)(pf < 240 ? (dest & 0xFF) : (pgn & 0xFF)) << 8 | Sa;
			_bus.Transmit(new CanFrame(Data.Bus, id, true, data), delayMs, this);
		}

		void Request(int pgn, int requester, bool global)
		{
			byte[] answer;
			switch (pgn)
			{
				case PgnDm1:
					answer = DtcMessage(Data.ActiveDtcs);
					break;
				case PgnDm2:
					answer = DtcMessage(Data.PreviouslyActiveDtcs);
					break;
				case PgnDm11:
					Data.ActiveDtcs.Clear();
					Acknowledge(0, pgn, requester);
					return;
				case PgnDm3:
					Data.PreviouslyActiveDtcs.Clear();
					Acknowledge(0, pgn, requester);
					return;
				default:
					if (!Data.Pgns.TryGetValue(pgn, out answer))
					{
						if (!global)
							Acknowledge(1, pgn, requester);
						return;
					}
					break;
			}
			SendPgn(pgn, answer, global ? 0xFF : requester, 6);
		}

		/// <summary>Acknowledgment PGN 0xE800 (control 0 = ACK, 1 = NACK) to the global address.</summary>
		void Acknowledge(byte control, int pgn, int requester)
		{
			SendFrame(PgnAck, new byte[] { control, 0xFF, 0xFF, 0xFF, (byte)requester, (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) }, 0xFF, 6, 0);
		}

		/// <summary>DM1/DM2 body: the two lamp bytes, then SPN (19 bits), FMI and occurrence count per code.</summary>
		byte[] DtcMessage(List<Dtc> dtcs)
		{
			var b = new List<byte>(Data.Lamps.Take(2));
			if (dtcs.Count == 0)
				b.AddRange(new byte[] { 0, 0, 0, 0 });
			foreach (var c in dtcs)
			{
				b.Add((byte)c.Spn);
				b.Add((byte)(c.Spn >> 8));
				b.Add((byte)(((c.Spn >> 16) & 0x07) << 5 | (c.Fmi & 0x1F)));
				b.Add((byte)(c.Oc & 0x7F));
			}
			while (b.Count < 8)
				b.Add(0xFF);
			return b.ToArray();
		}

		void TransportControl(byte[] d, int sa, int dest)
		{
			if (d.Length < 8)
				return;
			int pgn = d[5] | d[6] << 8 | d[7] << 16;
			Transfer t;
			switch (d[0])
			{
				case 0x10:
				case 0x20:
					bool bam = d[0] == 0x20;
					if (bam != (dest == 0xFF))
						return;
					t = new Transfer { Pgn = pgn, Size = d[1] | d[2] << 8, Packets = d[3], Broadcast = bam };
					if (t.Packets == 0 || t.Size > t.Packets * 7 || t.Size <= (t.Packets - 1) * 7)
					{
						if (!bam)
							SendFrame(PgnTpCm, Abort(0xFE, pgn), sa, 7, 0);
						return;
					}
					t.Data = new byte[t.Size];
					_rx[Key(sa, bam)] = t;
					if (!bam)
						SendFrame(PgnTpCm, new byte[] { 0x11, (byte)t.Packets, 1, 0xFF, 0xFF, d[5], d[6], d[7] }, sa, 7, 0);
					break;
				case 0x11:
					if (_tx.TryGetValue(sa, out t))
					{
						int start = d[2] == 0 ? 1 : d[2];
						for (int seq = start; seq < start + d[1] && seq <= t.Packets; seq++)
							SendFrame(PgnTpDt, Dt(t.Data, seq), sa, 7, 0);
					}
					break;
				case 0x13:
					_tx.Remove(sa);
					break;
				case 0xFF:
					// an abort for a transfer this ECU has with the sender; anything else (e.g. a BUSY
					// answer to a BAM) is not about a session and changes nothing
					if (_tx.TryGetValue(sa, out t) && t.Pgn == pgn)
						_tx.Remove(sa);
					if (_rx.TryGetValue(Key(sa, false), out t) && t.Pgn == pgn)
						_rx.Remove(Key(sa, false));
					break;
			}
		}

		static int Key(int sa, bool bam)
		{
			return sa << 1 | (bam ? 1 : 0);
		}

		static byte[] Abort(byte reason, int pgn)
		{
			return new byte[] { 0xFF, reason, 0xFF, 0xFF, 0xFF, (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) };
		}

		void TransportData(byte[] d, int sa, int dest)
		{
			bool bam = dest == 0xFF;
			Transfer t;
			if (d.Length < 2 || !_rx.TryGetValue(Key(sa, bam), out t))
				return;
			if (d[0] != t.Next)
			{
				_rx.Remove(Key(sa, bam));
				if (!bam)
					SendFrame(PgnTpCm, Abort(0xFE, t.Pgn), sa, 7, 0);
				return;
			}
			int at = (t.Next - 1) * 7;
			Array.Copy(d, 1, t.Data, at, Math.Min(Math.Min(7, d.Length - 1), t.Size - at));
			if (t.Next++ < t.Packets)
				return;
			_rx.Remove(Key(sa, bam));
			if (!bam)
				SendFrame(PgnTpCm, new byte[] { 0x13, (byte)t.Size, (byte)(t.Size >> 8), (byte)t.Packets, 0xFF,
					(byte)t.Pgn, (byte)(t.Pgn >> 8), (byte)(t.Pgn >> 16) }, sa, 7, 0);
			Message(t.Pgn & 0x3FF00 | ((t.Pgn >> 8 & 0xFF) < 240 ? 0 : t.Pgn & 0xFF), t.Data, sa);
		}

		/// <summary>DM14 read, write, erase or boot-load request: answers DM15 (and for a read DM16 with the data).</summary>
		void Dm14(byte[] d, int sa)
		{
			if (d.Length < 8)
				return;
			int length = d[0] | (d[1] & 0xE0) << 3;
			int cmd = (d[1] >> 1) & 0x07;
			bool spatial = (d[1] & 0x10) != 0;
			uint ptr = (uint)(d[2] | d[3] << 8 | d[4] << 16 | (spatial ? 0 : d[5] << 24));
			// erase 0, read 1, write 2, boot-load 6; the tool closing an operation (completed/failed) needs no answer
			if (cmd > 2 && cmd != 6)
				return;
			// a spatial pointer names one object of its own (read or written from its start); a boot-load starts
			// the image at ptr: that address must be in the ECU's memory
			byte[] obj = null;
			if (spatial ? !Data.Objects.TryGetValue(ptr, out obj) || length > obj.Length || cmd == 0 || cmd == 6
				: !Enumerable.Range(0, cmd == 6 ? 1 : length).All(i => Data.Memory.ContainsKey(ptr + (uint)i)))
			{
				Dm15(sa, 5, 0, 0);
				return;
			}
			Dm15(sa, 0, length, ptr);
			if (cmd == 0 || cmd == 6)
			{
				// erase: the range reads 0xFF; boot-load: the ECU restarts into what its memory now holds
				for (int i = 0; i < length && cmd == 0; i++)
					Data.Memory[ptr + (uint)i] = 0xFF;
				Dm15(sa, 4, length, ptr);
				return;
			}
			if (cmd == 2)
			{
				// write: the data follows in DM16
				_writes[sa] = new PendingWrite { Address = ptr, Length = length, Object = obj };
				return;
			}
			var data = new byte[length + 1];
			data[0] = (byte)(length < 8 ? length : 0xFF);
			for (int i = 0; i < length; i++)
				data[1 + i] = obj != null ? obj[i] : Data.Memory[ptr + (uint)i];
			SendPgn(PgnDm16, data, sa, 7);
		}

		/// <summary>DM15 in the layout the tool's DM15(J1939Packet) reads: status 0 proceed, 4 completed, 5 failed.</summary>
		void Dm15(int sa, int status, int length, uint ptr)
		{
			SendFrame(PgnDm15, new byte[] { (byte)length, (byte)(0x11 | (length & 0x700) >> 3 | status << 1),
				(byte)ptr, (byte)(ptr >> 8), (byte)(ptr >> 16), (byte)(ptr >> 24), 0xFF, 0xFF }, sa, 6, 0);
		}

		/// <summary>DM16 data for a pending write: [count or 0xFF][bytes].</summary>
		void Dm16(byte[] d, int sa)
		{
			PendingWrite w;
			if (d.Length < 1 || !_writes.TryGetValue(sa, out w))
				return;
			_writes.Remove(sa);
			int n = d.Length - 1;
			if (d[0] != 0xFF && d[0] != 0 && d[0] < n)
				n = d[0];
			n = Math.Min(n, w.Length);
			if (w.Object != null)
				Array.Copy(d, 1, w.Object, 0, n);
			else
				for (int i = 0; i < n; i++)
					Data.Memory[w.Address + (uint)i] = d[1 + i];
			Dm15(sa, 4, n, w.Address);
		}
	}
}
