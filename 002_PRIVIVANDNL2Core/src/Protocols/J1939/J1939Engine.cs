/*
 * Turns extended-ID CAN frames into J1939 packets and back, and builds and parses the diagnostic
 * and memory-access messages carried over them. Frames from the base engine are filtered to the
 * configured peer address and decoded into a PGN and source address. They are then raised through
 * PacketReceived and dispatched to the per-PGN handlers registered with PgnListen, while transport
 * control frames also go to the transport manager for reassembly. Outgoing packets of up to 8
 * bytes are packed into a 29-bit identifier directly; larger ones go through a transport send
 * session. Initialize must run before traffic flows, since it hooks the base receive event and
 * sets the peer address.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NLog;

namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
	public class J1939Engine : CANEngine, IProtocolEngine
	{
		/// <summary>
		/// Values are shifted left by one into byte 1 of a DM14 request, so they must fit in three
		/// bits.
		/// </summary>
		public enum MemAccessCommand
		{
			Erase = 0,
			Read = 1,
			Write = 2,
			StatusReq = 3,
			OpCompleted = 4,
			OpFailed = 5,
			BootLoad = 6,
			EDCPGen = 7
		}
		public enum MemAccessPtrType
		{
			Memory = 0,
			Spatial = 1
		}
		/// <summary>
		/// DM15 shifts these into bits 1 to 3 of byte 1, and the DM15 parser reads them back from
		/// the same bits.
		/// </summary>
		public enum MemAccessResponse
		{
			Proceed = 0,
			Busy = 1,
			OpCompleted = 4,
			OpFailed = 5
		}
		/// <summary>
		/// Stored in the low nibble of DM18 byte 1, so values must stay below 16 or they spill into
		/// the length bits.
		/// </summary>
		public enum SecurityEntityType
		{
			LongSeed = 0,
			LongKey = 1,
			SessionKey = 2,
			Certificate = 3
		}
		public delegate void PGNListenerDelegate(J1939Packet pkt);
		public event PacketReceivedEventHandler PacketReceived;
		public event PacketSentEventHandler PacketSent;

		public delegate void PacketReceivedEventHandler(J1939Packet packet);
		public delegate void PacketSentEventHandler(J1939Packet packet);
		private const int CmdTimeout = 1000;

		/// <summary>
		/// Keys are full PGNs, including the destination byte for peer-to-peer PGNs; a list may
		/// hold the same delegate more than once, and each copy is called.
		/// </summary>
		private Dictionary<int, List<PGNListenerDelegate>> pgnListeners = new Dictionary<int, List<PGNListenerDelegate>>();
		/// <summary>
		/// Eight-byte name last sent by ClaimAddress, used to defend the address when a competing
		/// claim arrives.
		/// </summary>
		byte[] savedName = new byte[8];
		internal J1939TransportMgr transportMgr;
		/// <summary>
		/// 0xFF means no address is held; incoming packets count as addressed to us when their PS
		/// byte equals this value.
		/// </summary>
		byte claimedAddress;
		ManualResetEvent _advanceEvent;
		private bool _throttleTP;
		private byte _sourceAddress;
		private byte _destinationAddress;
		private NLog.Logger _j1939logger;
		public byte ClaimedAddress
		{
			get { return claimedAddress; }
		}

		public byte DestinationAddress
		{
			get { return _destinationAddress; }
		}

		public bool ThrottleTP
		{
			get
			{
				return _throttleTP;
			}
			// Toggles the base DevByte between 0x10 and 0x00; Initialize resets DevByte to 0x00
			// when given an EngineStartup, so set this afterwards.
			set
			{
				_throttleTP = value;
				if (_throttleTP)
					DevByte = 0x10;
				else
					DevByte = 0x00;
			}
		}

		#region Constructors
		public J1939Engine()
		{
			_j1939logger = Log.GetJ1939Log();
			claimedAddress = 0xff;
			// Created while claimedAddress is still 0xFF, so the TP.CM handler the manager
			// registers is keyed on 0xECFF.
			transportMgr = new J1939TransportMgr(this);
			// Address claims are broadcast with PS 0xFF, so they pass the addressing filter in
			// J1939_PacketReceived whatever address is claimed.
			PgnListen(0xEEFF, addressClaimReceived);
		}
		#endregion

		#region Methods
		public override void Initialize(IComLink link, IEngineStartup startup)
		{
			// The startup object is not passed down; only this class reads it.
			base.Initialize(link, null);
			this._advanceEvent = new ManualResetEvent(true);
			if (startup != null)
			{
				EngineStartup s = startup as EngineStartup;
				if (s != null)
				{
					_sourceAddress = (byte)s.SourceAddress;
					_destinationAddress = (byte)s.DestinationAddress;
					bus = s.Bus;
					DevByte = 0x00;
				}
			}
			_j1939logger = Log.GetJ1939Log();
			_j1939logger.Log(LogLevel.Trace, () => { return ("J1939Engine.Initialize()"); });
            // Subscribing last means no frame is decoded before the peer address above is set.
            base.PacketReceived += new EventHandler<PacketReceivedEventArgs>(CANEngine_PacketReceived);
		}
		
		public override void Dispose()
		{
			_j1939logger.Log(LogLevel.Trace, () => { return ("J1939Engine.Dispose()"); });
            // A freshly built delegate with the same target and method compares equal, so this
            // removes the handler added in Initialize.
            base.PacketReceived -= new EventHandler<PacketReceivedEventArgs>(CANEngine_PacketReceived);
			if (this.pgnListeners != null)
			{
				foreach (var listener in this.pgnListeners)
				{
					List<PGNListenerDelegate> lst = listener.Value;
					if (lst != null)
						lst.Clear();
				}
			}
            this.pgnListeners.Clear();
			GC.SuppressFinalize(this);
			base.Dispose();
		}

		/// <summary>
		/// Sets claimedAddress and returns it at once; any arbitration happens later in
		/// addressClaimReceived. name must be no longer than 8 bytes or CopyTo throws.
		/// </summary>
		public byte ClaimAddress(byte address, byte[] name)
		{
			J1939Packet addressClaim = new J1939Packet();
			addressClaim.PGN = 0xEEFF;
			addressClaim.SA = address;
			addressClaim.Payload = new byte[8];
			name.CopyTo(addressClaim.Payload, 0);
			name.CopyTo(savedName, 0);
			claimedAddress = address;
			Send(addressClaim);
			return (claimedAddress);
		}

		/// <summary>
		/// Example: pgn 0xFEEC gives payload EC FE 00, low byte first, on PGN 0xEA00 with dst as
		/// the PS byte.
		/// </summary>
		public static J1939Packet RequestPGN(byte src, byte dst, int pgn)
		{
			return (new J1939Packet(src, 0xEA00 | dst, new byte[3] { (byte)(pgn & 0x000000ff), (byte)((pgn & 0x0000ff00) >> 8), (byte)((pgn & 0x00ff0000) >> 16) }));
		}

		/// <summary>
		/// Byte 1 packs bit 0 set, the command in bits 1 to 3, the pointer type in bit 4 and length
		/// bits 8 to 10 in bits 5 to 7. Example: Read, Memory, length 0x123 gives byte 0 = 0x23 and
		/// byte 1 = 0x01 | 0x02 | 0x20 = 0x23.
		/// </summary>
		public static J1939Packet DM14(byte src, byte dst, MemAccessCommand cmd, int length, MemAccessPtrType ptrType, int ptr,
			byte space, int key)
		{
			byte[] d14 = new byte[8];

			d14[1] = 0x01;	// It is unclear from J1939 documentation whether lowest bit is set to 1
			d14[1] |= (byte)((int)cmd << 1);
			d14[1] |= (byte)((int)ptrType << 4);
			switch (cmd)
			{
				case MemAccessCommand.Erase:
				case MemAccessCommand.Read:
				case MemAccessCommand.Write:
				case MemAccessCommand.StatusReq:
				case MemAccessCommand.BootLoad:
				case MemAccessCommand.EDCPGen:
					d14[0] = (byte)(length & 0x00ff);
					d14[1] |= (byte)((length & 0x0700) >> 3);
					break;
				// OpCompleted and OpFailed carry no length, so byte 0 is zero and no length bits
				// go into byte 1.
				default:
					d14[0] = 0x00;
					break;
			}
			d14[2] = (byte)(ptr & 0x000000ff);
			d14[3] = (byte)((ptr & 0x0000ff00) >> 8);
			d14[4] = (byte)((ptr & 0x00ff0000) >> 16);
			// A memory pointer uses all four bytes; a spatial pointer keeps three and puts the
			// space number in byte 5.
			if (ptrType == MemAccessPtrType.Memory)
				d14[5] = (byte)((ptr & 0xFF000000) >> 24);
			else
				d14[5] = space;
			// The key is sent low byte first in bytes 6 and 7; only its low 16 bits are used.
			d14[6] = (byte)(key & 0x00ff);
			d14[7] = (byte)((key & 0xff00) >> 8);

			return (new J1939Packet(src, 0xD900 | dst, d14));
		}

		/// <summary>
		/// Byte 1 starts at 0x11, setting bits 0 and 4, then takes length bits 8 to 10 in bits 5 to
		/// 7 and the status in bits 1 to 3.
		/// </summary>
		public static J1939Packet DM15(byte src, byte dst, MemAccessResponse status, int length, MemAccessPtrType ptrType, int ptr,
			byte space, int key)
		{
			byte[] d15 = new byte[8];

			d15[0] = (byte)(length & 0x00ff);
			d15[1] = 0x11;
			d15[1] |= (byte)((length & 0x0700) >> 3);
			d15[1] |= (byte)((int)status << 1);
			d15[2] = (byte)(ptr & 0x000000ff);
			d15[3] = (byte)((ptr & 0x0000ff00) >> 8);
			d15[4] = (byte)((ptr & 0x00ff0000) >> 16);
			if (ptrType == MemAccessPtrType.Memory)
				d15[5] = (byte)((ptr & 0xFF000000) >> 24);
			else
				d15[5] = space;
			d15[6] = (byte)(key & 0x00ff);
			d15[7] = (byte)((key & 0xff00) >> 8);

			return (new J1939Packet(src, 0xD800 | dst, d15));
		}

		/// <summary>
		/// Example: SPN 0x10203 and FMI 5 give bytes 1 to 3 as 0x03, 0x02 and 0x25, with SPN bits
		/// 16 to 18 in the top three bits of byte 3 above the five FMI bits.
		/// </summary>
		public static J1939Packet DM7(byte src, byte dst, int TID, int SPN, int FMI)
		{
			J1939Packet pkt = null;
			byte[] data = new byte[8];
			data[0] = (byte)TID;

			// Reformat bits in accordance with SAE J1939-71 table A18
			data[1] = (byte)(SPN & 0x0FF);

			data[2] = (byte)((SPN & 0xFF00) >> 8);
			data[3] = (byte)(((SPN & 0xF0000) >> 16) & 0x07);
			data[3] = (byte)((uint)(data[3] << 5) & 0x0ff);

			// Now we can "OR" the FMI onto the status byte.
			data[3] = (byte)(data[3] | (byte)(FMI & 0x1F));

			// ECU only supports 1 trouble code per packet
			data[4] = 0x00;
			data[5] = 0x00;
			data[6] = 0x00;
			data[7] = 0x00;

			pkt = new J1939Packet(src, 0xE300 | dst, data);

			return (pkt);
		}

		public enum DM13Message
		{
			StopBroadcast = 0,
			StartBroadcast = 1,
			Hold = 2
		}

		/// <summary>
		/// Returns null for any value outside the three named messages, so callers must check
		/// before sending.
		/// </summary>
		public static J1939Packet DM13(byte src, byte dst, DM13Message msg)
		{
			J1939Packet pkt = null;
			byte[] buf = null;

			switch (msg)
			{
				case DM13Message.StartBroadcast:
					buf = new byte[8] { 0x55, 0x55, 0x7F, 0xff, 0xff, 0xff, 0xff, 0xff };
					pkt = new J1939Packet(src, 0xDF00 | dst, buf);
					break;
				case DM13Message.StopBroadcast:
					buf = new byte[8] { 0x00, 0x00, 0x3F, 0xff, 0xff, 0xff, 0xff, 0xff };
					pkt = new J1939Packet(src, 0xDF00 | dst, buf);
					break;
				case DM13Message.Hold:
					buf = new byte[8] { 0xff, 0xff, 0xff, 0x0F, 0xff, 0xff, 0xff, 0xff };
					pkt = new J1939Packet(src, 0xDF00 | dst, buf);
					break;
				default: break;
			}
			return (pkt);
		}

		/// <summary>
		/// Length is a 12-bit count: its low 8 bits go in byte 0 and bits 8 to 11 in the high
		/// nibble of byte 1, beside the entity type in the low nibble. The parameter follows from
		/// byte 2, low byte first.
		/// </summary>
		public struct DM18
		{
			public byte source;
			public byte dest;
			public SecurityEntityType entityType;
			public int length;
			public UInt64 parameter;

			public DM18(byte src, byte dst, SecurityEntityType type, int len, UInt64 param)
			{
				source = src;
				dest = dst;
				entityType = type;
				length = len;
				parameter = param;
			}
			public DM18(J1939Packet pkt)
			{
				source = pkt.SA;
				dest = pkt.PS;
				entityType = (SecurityEntityType)(pkt.Payload[1] & 0x0F);
				// Example: bytes 0x04, 0x01 give length 4 and LongKey. The loop then reads
				// Payload[2] to Payload[length + 1], so length must not exceed the payload size
				// less two.
				length = pkt.Payload[0] | ((pkt.Payload[1] & 0xF0) << 4);
				parameter = 0;
				for (int i = 1; i <= length; i++)
				{
					parameter |= (UInt64)(pkt.Payload[1 + i]) << (8 * (i - 1));
				}
			}
			public J1939Packet ToPacket()
			{
				J1939Packet pkt = new J1939Packet();
				pkt.SA = source;
				pkt.PGN = 0xd400 | dest;
				pkt.DLC = 8;
				pkt.Priority = 6;
				pkt.Payload = new byte[8];

				// Unused bytes stay 0xFF; in the 8-byte payload only lengths up to 6 fit.
				for (int i = 0; i < pkt.Payload.Length; i++)
					pkt.Payload[i] = 0xFF;
				pkt.Payload[0] = (byte)(length & 0xFF);
				pkt.Payload[1] = (byte)(((length & 0xF00) >> 4) | (byte)entityType);
				UInt64 mask = 0xFF;
				for (int i = 0; i < length; i++, mask <<= 8)
				{
					pkt.Payload[i + 2] = (byte)((parameter & mask) >> (i * 8));
				}
				return (pkt);
			}
		}

		/// <summary>
		/// Carries the addresses and bus that Initialize copies into the engine, where the int
		/// addresses are cast to a byte.
		/// </summary>
		public class EngineStartup : IEngineStartup
		{
			private int _sourceAddress;
			private int _destAddress;
			private BusNumber _bus;

			public int SourceAddress { get { return (_sourceAddress); } }
            public int DestinationAddress { get { return (_destAddress); } }
            public BusNumber Bus { get { return (_bus); } }

			public EngineStartup(int sourceAddress, int destAddress, BusNumber bus)
			{
				_sourceAddress = sourceAddress;
				_destAddress = destAddress;
				_bus = bus;
			}
		}

		public struct DM15Message
		{
			public MemAccessResponse status;
			public int length;
			public int EDCP;
			public int EDCPext;
			public int seed;
		}
		/// <summary>
		/// Example: bytes 0x10, 0x21 give length 0x110 and status (0x21 &amp; 0x0E) &gt;&gt; 1 = 0,
		/// Proceed. EDCP is bytes 2 to 4 and seed bytes 6 and 7, both low byte first.
		/// </summary>
		public static DM15Message DM15(J1939Packet pkt)
		{
			DM15Message msg = new DM15Message();
			msg.length = ((((pkt.Payload[1]) & 0xE0) << 3) | pkt.Payload[0]);
			msg.status = (MemAccessResponse)((pkt.Payload[1] & 0x0E) >> 1);
			msg.EDCP = pkt.Payload[2] | (pkt.Payload[3] << 8) | (pkt.Payload[4] << 16);
			msg.EDCPext = pkt.Payload[5];
			msg.seed = pkt.Payload[6] | pkt.Payload[7] << 8;
			return (msg);
		}

		/// <summary>
		/// Byte 0 is the data length when under 8, else 0xFF. With 8 or more data bytes the payload
		/// exceeds 8, so Send routes it through the transport protocol.
		/// </summary>
		public static J1939Packet DM16(byte src, byte dst, byte[] data)
		{
			byte[] payload = new byte[data.Length + 1];
			payload[0] = (byte)((data.Length < 8) ? data.Length : 0xFF);
			Array.Copy(data, 0, payload, 1, data.Length);
			J1939Packet pkt = new J1939Packet(src, 0xD700 | dst, payload);
			pkt.Priority = 7;
			return (pkt);
		}
		/// <summary>
		/// Same layout as DM16, except byte 0 is 0 rather than 0xFF when data has 8 or more bytes.
		/// </summary>
		public static J1939Packet DM16BrivetiaDelphi(byte src, byte dst, byte[] data)
		{
			byte[] payload = new byte[data.Length + 1];
			payload[0] = (byte)((data.Length < 8) ? data.Length : 0);
			Array.Copy(data, 0, payload, 1, data.Length);
			J1939Packet pkt = new J1939Packet(src, 0xD700 | dst, payload);
			pkt.Priority = 7;
			return (pkt);
		}
		/// <summary>
		/// Same as DM16 but sent at priority 6 instead of 7.
		/// </summary>
		public static J1939Packet DM16SolneraSynerjectReflashWrite(byte src, byte dst, byte[] data)
		{
			byte[] payload = new byte[data.Length + 1];
			payload[0] = (byte)((data.Length < 8) ? data.Length : 0xFF);
			Array.Copy(data, 0, payload, 1, data.Length);
			J1939Packet pkt = new J1939Packet(src, 0xD700 | dst, payload);
			pkt.Priority = 6;
			return (pkt);
		}

		/// <summary>
		/// Makes numRetries + 1 attempts, each resending reqPkt and waiting msTimeout ms for a
		/// packet on listenPgn from the configured peer; returns the first such packet, or null.
		/// With a null reqPkt it only listens. waitPacket and waitData are single fields, so only
		/// one call may run per engine at a time.
		/// </summary>
		public J1939Packet SendAndWait(int msTimeout, int numRetries, J1939Packet reqPkt, int listenPgn)
		{
			this.waitPacket = null;
			PgnListen(listenPgn, Data_Received);

			for (int i = 0; i < numRetries + 1; i++)
			{
				// The event is made before sending, so a reply arriving before WaitOne still
				// leaves it signalled.
				waitData = new System.Threading.AutoResetEvent(false);
				
                if (reqPkt != null)
                    Send(reqPkt);
				
                waitData.WaitOne(msTimeout);
				
                // waitPacket is checked instead of the WaitOne result, so a reply landing just
                // after the timeout is still returned.
                if (this.waitPacket != null)
				{
					PgnUnListen(listenPgn, Data_Received);
                    return (this.waitPacket);
				}

                if (reqPkt != null)
                {
                    _j1939logger.Trace("NO RESPONSE, RETRY#{0} Tx: [PGN]{1} [PF]{2} [PS]{3} [SA]{4} [CAN]{5}", i, reqPkt.PGN.ToString("X4"), reqPkt.PF.ToString("X2"
)
                        , reqPkt.PS.ToString("X2"), reqPkt.SA.ToString("X2"), Utility.ToHexString(reqPkt.Payload));
                }
                else
                {
                    _j1939logger.Trace("NO RESPONSE, RETRY#{0} Broadcast: [PGN]{1}", i, listenPgn.ToString("X4"));
                }
			}
			PgnUnListen(listenPgn, Data_Received);
			return (this.waitPacket);
		}

		/// <summary>
		/// Payloads over 8 bytes go to a transport send session built here directly, not through
		/// transportMgr.Send, so no entry is added to the manager's session table.
		/// </summary>
		public void Send(J1939Packet packet)
		{
			if (packet.Payload.Length > 8)
			{
				J1939TransportSend t = new J1939TransportSend(this, packet);
				t.Transmit();
			}
			else
			{
				send(packet);
			}
		}
		internal void send(J1939Packet packet)
		{
			// Priority goes in bits 26 to 28, PGN in bits 8 to 25 and source address in bits 0 to
			// 7. Example: priority 6, PGN 0xEAFF, SA 0xF9 give 0x18EAFFF9.
			int id = (packet.Priority) << 26;
			id |= (packet.PGN) << 8;
			id |= packet.SA;
			// Fires before the frame goes out, for every frame sent through this method, including
			// transport control and data frames.
			if (PacketSent != null)
				PacketSent(packet);
			_j1939logger.Trace("Tx: [PGN]{0} [PF]{1} [PS]{2} [SA]{3} [CAN]{4}", packet.PGN.ToString("X4"), packet.PF.ToString("X2")
				, packet.PS.ToString("X2"), packet.SA.ToString("X2"), Utility.ToHexString(packet.Payload));

			Send(id, packet.Payload);
		}

		/// <summary>
		/// Adds without checking for duplicates; a delegate registered twice is called twice per
		/// packet and needs two PgnUnListen calls.
		/// </summary>
		public void PgnListen(int pgn, PGNListenerDelegate del)
		{
			List<PGNListenerDelegate> pgnList;

			if (!pgnListeners.TryGetValue(pgn, out pgnList))
			{
				pgnList = new List<PGNListenerDelegate>();
				pgnListeners.Add(pgn, pgnList);
			}
			pgnList.Add(del);
			_j1939logger.Trace("PgnListen {0} count {1}", pgn.ToString("X4"), pgnList.Count);
		}

		public void PgnUnListen(int pgn, PGNListenerDelegate del)
		{
			List<PGNListenerDelegate> pgnList;

			if (!(pgnListeners.TryGetValue(pgn, out pgnList)))
				return;

			// List.Remove drops only the first matching entry; an emptied list stays in the
			// dictionary.
			pgnList.Remove(del);
			_j1939logger.Trace("PgnUnListen {0} count {1}", pgn.ToString("X4"), pgnList.Count);
		}

		#endregion

		/// <summary>
		/// Only packets from the configured peer complete a SendAndWait; a later match before the
		/// wait ends overwrites an earlier one.
		/// </summary>
		private void Data_Received(J1939Packet pkt)
		{
			if (pkt.SA == this._destinationAddress)  // Come from proper source address
			{
				this.waitPacket = pkt;
				waitData.Set();
			}
		}

		private AutoResetEvent waitData;
		private J1939Packet waitPacket;

		/// <summary>
		/// Compares the rival name with ours from byte 7 down to byte 0. At the first differing
		/// byte, a lower incoming value wins and we drop to 255; a higher one, or equal names, make
		/// us re-send our claim.
		/// </summary>
		private void addressClaimReceived(J1939Packet pkt)
		{
			if (pkt.SA == claimedAddress)
			{
				for (int i = pkt.Payload.Length - 1; i >= 0; i--)
				{
					if (pkt.Payload[i] < savedName[i])
					{
						claimedAddress = 255;
						return;
					}
					if (pkt.Payload[i] > savedName[i])
						break;
				}
				J1939Packet ac = new J1939Packet();
				ac.SA = claimedAddress;
				ac.PGN = 0xEEFF;
				ac.Payload = new byte[8];
				savedName.CopyTo(ac.Payload, 0);
				Send(ac);
			}
		}

		/// <summary>
		/// Example: identifier 0x18EAFFF9 passes the bit 24 and 25 check and yields SA 0xF9 and PGN
		/// 0xEAFF; the priority bits are not kept. Frames from any address but the configured peer
		/// are dropped here.
		/// </summary>
		private void CANEngine_PacketReceived(object sender, PacketReceivedEventArgs e)
		{
			CANPacket canPkt = e.Data as CANPacket;

			if (canPkt.ExtendedId > 0)                              // Ignore standard ID packets
			{
				if ((canPkt.ExtendedId & 0x03000000) == 0)          // Bits R0 and R1 must be set to 0
				{
					J1939Packet jPkt = new J1939Packet();
					jPkt.SA = (byte)(canPkt.ExtendedId & 0xff);
					jPkt.PGN = (int)((canPkt.ExtendedId & 0xffff00) >> 8);
					jPkt.Payload = canPkt.Payload;

					if (jPkt.SA == this._destinationAddress)  // Come from proper source address
					{
						_j1939logger.Trace("Rx: [PGN]{0} [PF]{1} [PS]{2} [SA]{3} [CAN]{4}", jPkt.PGN.ToString("X4"), jPkt.PF.ToString("X2")
						, jPkt.PS.ToString("X2"), jPkt.SA.ToString("X2"), Utility.ToHexString(jPkt.Payload));
						J1939_PacketReceived(jPkt);
					}
				}
			}
		}

		/// <summary>
		/// Also the entry point for reassembled transport messages. PacketReceived fires for every
		/// packet that reaches here, before the addressing filter.
		/// </summary>
		internal void J1939_PacketReceived(J1939Packet jPkt)
		{
			if (PacketReceived != null)
			{
				PacketReceived(jPkt);
			}
			// Only want to process packets that are for us.
			if ((jPkt.PS == claimedAddress) || (jPkt.PS == 255) || (jPkt.PF > 239) || (jPkt.PGN == 0xD700))
			{
				// Manage the transport layer
				if ((jPkt.PF == 236) && (jPkt.Payload != null) && (jPkt.Payload.Length > 0) && ((jPkt.Payload[0] == 16) || (jPkt.Payload[0] == 32)))
					transportMgr.RTS_Received(jPkt);

				// Attempt to retrieve corresponding dictionary entry
				List<PGNListenerDelegate> delList;

				// Handlers are looked up by exact PGN, so a peer-to-peer PGN only reaches handlers
				// registered with the same destination byte.
				if (!(pgnListeners.TryGetValue(jPkt.PGN, out delList)))
					return;

				// Iterating a copy lets a handler call PgnListen or PgnUnListen, as transport
				// sessions do when they finish, without breaking the loop.
				List<PGNListenerDelegate> delListClone = new List<PGNListenerDelegate>(delList);
				foreach (PGNListenerDelegate d in delListClone)
					d(jPkt);
			}
		}
	}
}
