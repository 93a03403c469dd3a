/*
 * WIRE MAPPING of every ECU operation (the one place it is written down).
 *
 * All ECUs are reached over SAE J1939 through 002's J1939Engine on the tool's SLDevice:
 *   tool source address 0xF9, ECU address = DataLayer.GetCanId(ECU db id) (EFI_DataItem.ECUAddress, hex;
 *   0x00 = engine when the database gives none), bus = CommType - 1 (CommType 1 = bus 0). Log-in = GetProtocolEngine<J1939Engine> +
 *   ClaimAddress(0xF9) + the identification reads below. Timeouts 750 ms, one retry.
 * Values: a data item is the unsigned raw value in its default unit (EFI_DataItem.DataItemUnits), shown as
 * its EFI_DetailedDataEnum text when one is defined; all bits set (>= 8 bits) = ErrorCodes.NOT_AVAILABLE.
 * Output test arguments as Run_Test_Screen passes them: p1 data item id of the step, p2 pass minimum,
 * p3 pass maximum or the operator's input, p4 delay ms. A clear refused with acknowledgment 3 (cannot
 * respond) reads "Request clear DTCs received during inactive state".
 *
 * | operation                         | request (tool -> ECU)                         | reply (ECU -> tool)                                   |
 * |-----------------------------------|-----------------------------------------------|-------------------------------------------------------|
 * | serial, model (UniqueVehicleId,   | Request PGN 65259 (0xFEEB) component id        | "Make*Model*Serial*Unit*" ASCII; Model = ModelNumber, |
 * |   ModelNumber)                    |                                               |   Serial = UniqueVehicleId ("" when empty)            |
 * | spec number (SpecNumber)          | Request PGN 64965 (0xFDC5) ECU identification | "PartNumber*Serial*Location*Type*"; PartNumber = spec |
 * | active trouble codes              | Request PGN 65226 (0xFECA) DM1                 | lamps[2] + n x (SPN lo, SPN mid, SPN hi3<<5|FMI,      |
 * | previously active trouble codes   | Request PGN 65227 (0xFECB) DM2                 |   CM<<7|OC); SPN 0 = none. Lamp byte 0: bits 5-4 red   |
 * |                                   |                                               |   stop -> "RED PROTECT", bits 3-2 amber -> "AMBER WARNING" |
 * | clear active / previous codes     | Request PGN 65235 (0xFED3) DM11 / 65228 DM3   | Acknowledgment PGN 0xE8xx: byte0 0 = done, else refused |
 * | freeze frame (snapshot) records   | Request PGN 64951 (0xFDB7) DM25                | repeated [len][SPN/FMI/OC 4 bytes][len-4 data bytes]; |
 * |                                   |                                               |   record n = the n-th frame (from 0) of that SPN/FMI  |
 * | live data item                    | Request PGN EFI_DataItem.RequestID             | the PGN's data; the item is bits IoMsgStartOffset..   |
 * |                                   |                                               |   +IoMsgBitLength (little endian, EFI_DataLabel)      |
 * | engine hours                      | Request PGN 65253 (0xFEE5)                     | bytes 0-3 LE x 0.05 h                                  |
 * | ECU identification field read     | DM14 Read, pointer type Memory, address =     | DM15 Proceed, DM16 [count][data] (TP when > 7 bytes) |
 * |                                   |   EFI_ECU.ECUInstanceStartAddress (hex),      |   then tool sends DM14 OpCompleted                    |
 * |                                   |   length = ECUInstanceDataLength              |                                                       |
 * | ECU identification field write    | DM14 Write (same pointer), then DM16 data      | DM15 Proceed before, DM15 OpCompleted after the data  |
 * | histogram object n                | DM14 Read, pointer type Spatial, space 0x01,  | as identification read (28 bytes)                     |
 * |                                   |   pointer 0x01nnnn (n), length 28             |                                                       |
 * | output state test (p1..p4)        | DM14 Write, Spatial, space 0x02, pointer      | as identification write                                |
 * |                                   |   0x02nnnn (p1), data p2,p3,p4 as 3 x uint16 LE |                                                     |
 * | ECU reset (group, mask)           | DM14 Write, Spatial, space 0x03, pointer      | as identification write                                |
 * |                                   |   0x03nnnn (group), data [mask]               |                                                       |
 * | module memory read (space,       | DM14 Read; space 0: pointer type Memory,      | as identification read; with noTransferData the       |
 * |   offset, size, noTransferData)   |   address = offset; other spaces: Spatial,    |   Proceed is the answer: the tool sends DM14          |
 * |                                   |   that space, pointer space<<16 | offset      |   OpCompleted and takes no data (empty result)        |
 * | module memory write               | DM14 Write (same pointer), then DM16 data      | as identification write                               |
 * | module output test with timeout   | as output state test                          | the completion DM15 is awaited timeout ms (else 3 s)  |
 * | module raw CAN frames (bus)       | 002 CANEngine on the tool's device: CANTransmit on that bus; every CANReceive whose  |
 * |                                   |   adapter flag names the bus goes to the module                                       |
 * | reflash: erase (flash type Full)  | DM14 Erase, pointer type Memory, address and  | DM15 Proceed (or Busy), then DM15 OpCompleted when   |
 * |   per image block                 |   length of the block                          |   erased (30 s)                                      |
 * | reflash: write per image block    | as identification field write, blocks of at   | as identification write                               |
 * |                                   |   most 256 contiguous bytes of the image       |                                                       |
 * | reflash: boot-load (not for       | DM14 BootLoad, pointer type Memory, address = | DM15 Proceed (or Busy), then DM15 OpCompleted when   |
 * |   CalibrationOnly)                |   the image's lowest address, length 0         |   the ECU runs the new image (30 s)                  |
 * The image file is Intel HEX (ECUImage.cs). No engine here uses DM18 security or a DM15 seed: the key
 * field of every DM14 is 0xFFFF.
 * A spatial pointer carries its space in bits 16-23 as well as in the space byte, so an ECU that
 * addresses spatial memory by the 24-bit pointer alone keeps the spaces apart.
 * A DM15 with status OpFailed/Busy, an Acknowledgment with byte0 != 0, or no reply before the timeout
 * is a failure (null / false); the refusal is kept as the ECU's LastECUError.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Protocols.J1939;

namespace PRIVIVANVehicle.ECU
{
	/// <summary>The request/reply exchanges of the wire mapping above, for one ECU address.</summary>
	internal class J1939Link
	{
		internal const byte ToolAddress = 0xF9;
		internal const int PGN_ComponentId = 0xFEEB;
		internal const int PGN_EcuId = 0xFDC5;
		internal const int PGN_DM1 = 0xFECA;
		internal const int PGN_DM2 = 0xFECB;
		internal const int PGN_DM3 = 0xFECC;
		internal const int PGN_DM11 = 0xFED3;
		internal const int PGN_DM25 = 0xFDB7;
		internal const int PGN_EngineHours = 0xFEE5;
		internal const int PGN_Ack = 0xE800;
		internal const byte SpaceHistogram = 0x01;
		internal const byte SpaceOutputTest = 0x02;
		internal const byte SpaceReset = 0x03;

		private readonly J1939Engine _engine;
		private readonly byte _ecu;
		private readonly object _exchangeLock = new object();

		private const int Timeout = 750;
		private const int Retries = 1;
		/// <summary>Wait for the completion of a memory write unless the caller gives its own.</summary>
		internal const int CompletionTimeout = Timeout * 4;
		/// <summary>Longest wait for an erase or boot-load to complete.</summary>
		private const int CommandTimeout = 30000;

		/// <summary>Text of the last refusal or missing reply.</summary>
		internal string LastError { get; private set; }

		internal J1939Link(J1939Engine engine, byte ecuAddress)
		{
			_engine = engine;
			_ecu = ecuAddress;
		}

		/// <summary>Runs body (one exchange at a time) with a queue of every packet the ECU sends on the PGNs.</summary>
		private T WithReplies<T>(int[] listenPgns, Func<BlockingCollection<J1939Packet>, T> body)
		{
			lock (_exchangeLock)
			{
				var queue = new BlockingCollection<J1939Packet>();
				J1939Engine.PGNListenerDelegate del = p => { if (p.SA == _ecu) queue.Add(p); };
				foreach (int pgn in listenPgns)
					_engine.PgnListen(pgn, del);
				try
				{
					return body(queue);
				}
				finally
				{
					foreach (int pgn in listenPgns)
						_engine.PgnUnListen(pgn, del);
				}
			}
		}

		/// <summary>Sends req and returns the first packet from the ECU on one of the PGNs, null when none comes.</summary>
		private J1939Packet Exchange(J1939Packet req, params int[] listenPgns)
		{
			return WithReplies(listenPgns, queue =>
			{
				for (int i = 0; i <= Retries; i++)
				{
					_engine.Send(req);
					J1939Packet p;
					if (queue.TryTake(out p, Timeout))
						return p;
				}
				return null;
			});
		}

		private static int[] PgnsTo(int pf)
		{
			return new int[] { pf, pf | ToolAddress, pf | 0xFF };
		}

		/// <summary>Requests a PGN; null when the ECU does not answer or refuses (Acknowledgment).</summary>
		internal byte[] RequestPgn(int pgn)
		{
			J1939Packet reply = Exchange(J1939Engine.RequestPGN(ToolAddress, _ecu, pgn), PgnsTo(PGN_Ack).Concat(new[] { pgn }).ToArray());
			if (reply == null)
			{
				LastError = "No response to PGN " + pgn.ToString("X4");
				return null;
			}
			if ((reply.PGN & 0xFF00) == PGN_Ack && (pgn & 0xFF00) != PGN_Ack)
			{
				LastError = "PGN " + pgn.ToString("X4") + " refused (acknowledgment " + reply.Payload[0] + ")";
				return null;
			}
			return reply.Payload;
		}

		/// <summary>Requests a PGN whose answer is an Acknowledgment (DM11, DM3); true when acknowledged positively.</summary>
		internal bool RequestCommand(int pgn)
		{
			J1939Packet reply = Exchange(J1939Engine.RequestPGN(ToolAddress, _ecu, pgn), PgnsTo(PGN_Ack));
			if (reply == null)
			{
				LastError = "No response to PGN " + pgn.ToString("X4");
				return false;
			}
			if (reply.Payload == null || reply.Payload.Length == 0 || reply.Payload[0] != 0)
			{
				LastError = "PGN " + pgn.ToString("X4") + " refused (acknowledgment " + (reply.Payload != null && reply.Payload.Length > 0 ? reply.Payload[0] : 0xFF) + ")";
				return false;
			}
			return true;
		}

		/// <summary>24-bit spatial pointer of item n in a space: the space in bits 16-23.</summary>
		internal static int SpatialPointer(byte space, int n)
		{
			return (space << 16) | (n & 0xFFFF);
		}

		/// <summary>DM14 read of length bytes; null on refusal or no answer. noTransfer: the Proceed is the answer (no data).</summary>
		internal byte[] ReadMemory(J1939Engine.MemAccessPtrType ptrType, byte space, int ptr, int length, bool noTransfer = false)
		{
			return WithReplies(PgnsTo(0xD800).Concat(PgnsTo(0xD700)).ToArray(), queue =>
			{
				J1939Packet req = J1939Engine.DM14(ToolAddress, _ecu, J1939Engine.MemAccessCommand.Read, length, ptrType, ptr, space, 0xFFFF);
				for (int attempt = 0; attempt <= Retries; attempt++)
				{
					_engine.Send(req);
					J1939Packet p;
					bool proceed = false;
					while (queue.TryTake(out p, Timeout))
					{
						if ((p.PGN & 0xFF00) == 0xD800)
						{
							J1939Engine.DM15Message m = J1939Engine.DM15(p);
							if (m.status == J1939Engine.MemAccessResponse.Proceed)
							{
								proceed = true;
								if (!noTransfer)
									continue;
								_engine.Send(J1939Engine.DM14(ToolAddress, _ecu, J1939Engine.MemAccessCommand.OpCompleted, 0, ptrType, ptr, space, 0xFFFF));
								return new byte[0];
							}
							if (m.status == J1939Engine.MemAccessResponse.OpCompleted)
								continue;
							LastError = "Memory read refused (" + m.status + ")";
							return null;
						}
						if ((p.PGN & 0xFF00) == 0xD700 && proceed)
						{
							int count = p.Payload[0] == 0xFF ? p.Payload.Length - 1 : Math.Min((int)p.Payload[0], p.Payload.Length - 1);
							byte[] data = new byte[Math.Max(0, count)];
							Array.Copy(p.Payload, 1, data, 0, data.Length);
							_engine.Send(J1939Engine.DM14(ToolAddress, _ecu, J1939Engine.MemAccessCommand.OpCompleted, 0, ptrType, ptr, space, 0xFFFF));
							return data;
						}
					}
					if (proceed)
						break;
				}
				LastError = "No response to memory read";
				return null;
			});
		}

		/// <summary>DM14 erase or boot-load (no data); true when the ECU reports the operation completed after its
		/// Proceed / Busy answers.</summary>
		internal bool MemoryCommand(J1939Engine.MemAccessCommand cmd, int ptr, int length)
		{
			return WithReplies(PgnsTo(0xD800), queue =>
			{
				J1939Packet req = J1939Engine.DM14(ToolAddress, _ecu, cmd, length, J1939Engine.MemAccessPtrType.Memory, ptr, 0, 0xFFFF);
				J1939Packet p = null;
				for (int attempt = 0; attempt <= Retries && p == null; attempt++)
				{
					_engine.Send(req);
					queue.TryTake(out p, Timeout);
				}
				while (p != null)
				{
					J1939Engine.DM15Message m = J1939Engine.DM15(p);
					if (m.status == J1939Engine.MemAccessResponse.OpCompleted)
						return true;
					if (m.status != J1939Engine.MemAccessResponse.Proceed && m.status != J1939Engine.MemAccessResponse.Busy)
					{
						LastError = "Memory " + cmd + " refused (" + m.status + ")";
						return false;
					}
					if (!queue.TryTake(out p, CommandTimeout))
						p = null;
				}
				LastError = "No completion of memory " + cmd;
				return false;
			});
		}

		/// <summary>DM14 write; true when the ECU reports the operation completed within completionTimeout ms.</summary>
		internal bool WriteMemory(J1939Engine.MemAccessPtrType ptrType, byte space, int ptr, byte[] data, int completionTimeout = CompletionTimeout)
		{
			return WithReplies(PgnsTo(0xD800), queue =>
			{
				J1939Packet req = J1939Engine.DM14(ToolAddress, _ecu, J1939Engine.MemAccessCommand.Write, data.Length, ptrType, ptr, space, 0xFFFF);
				J1939Packet p = null;
				for (int attempt = 0; attempt <= Retries && p == null; attempt++)
				{
					_engine.Send(req);
					// a late completion of an earlier operation is not the answer to this request
					while (queue.TryTake(out p, Timeout) && J1939Engine.DM15(p).status == J1939Engine.MemAccessResponse.OpCompleted)
						p = null;
				}
				if (p == null)
				{
					LastError = "No response to memory write";
					return false;
				}
				J1939Engine.DM15Message m = J1939Engine.DM15(p);
				if (m.status != J1939Engine.MemAccessResponse.Proceed)
				{
					LastError = "Memory write refused (" + m.status + ")";
					return false;
				}
				_engine.Send(J1939Engine.DM16(ToolAddress, _ecu, data));
				if (!queue.TryTake(out p, completionTimeout))
				{
					LastError = "No completion of memory write";
					return false;
				}
				m = J1939Engine.DM15(p);
				if (m.status != J1939Engine.MemAccessResponse.OpCompleted)
				{
					LastError = "Memory write failed (" + m.status + ")";
					return false;
				}
				return true;
			});
		}
	}
}
