/*
 * Drives the protocol engines of an SLDevice connected to the simulated adapter, with simulated
 * ECUs from Rig.Engine answering on the bus. Each test gets an engine from GetProtocolEngine and
 * sends through it. It then checks the decoded reply and, through rig.Sent or WaitFromTool, the
 * raw frames the tool put on the bus. The J1939 tests first claim address Tool (0xF9) through
 * rig.J1939. They match 29-bit IDs in the standard layout: priority and PGN, then the destination
 * or group byte, then the source address in the low byte. The last three tests build and parse
 * packets without a rig.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;
using static PRIVIVANDNL2Core.Tests.Rig;

namespace PRIVIVANDNL2Core.Tests
{
	/// <summary>The protocol jobs: raw CAN, J1939 (request, transport, memory access) and KWP2000.</summary>
	public class ProtocolTests
	{
		[Fact]
		public void RawCan_SendsAndReceivesThroughHardwareFilter()
		{
			// A second ECU at address 0x03 answers PGN 0xFEE5 with a payload unlike the engine's,
			// so the test can tell which node's reply got through.
			var other = Rig.Engine();
			other.J1939Address = 0x03;
			other.Pgns[0xFEE5] = new byte[] { 9, 9, 9, 9, 9, 9, 9, 9 };
			using (var rig = new Rig(Rig.Engine(), other).Connect())
			{
				var can = rig.Device.GetProtocolEngine<CANEngine>(null);
				var got = new BlockingCollection<CANPacket>();
				can.PacketReceived += (s, e) => got.Add((CANPacket)e.Data);
				// Mask 0xFF with filter 0x03 on both masks passes only IDs whose low byte, the
				// J1939 source address, is 0x03. The engine at 0x00 also answers, but its frame is
				// dropped.
				rig.Device.SetHardwareMask(SLDeviceMask.RXM0, 0xFF, 500);
				rig.Device.SetHardwareFilter(SLDeviceFilter.RXF0, 0x03, 500);
				rig.Device.SetHardwareMask(SLDeviceMask.RXM1, 0xFF, 500);
				rig.Device.SetHardwareFilter(SLDeviceFilter.RXF2, 0x03, 500);

				// 0x18EAFFF9 is a global Request (PGN 0xEA00) from 0xF9, and the payload E5 FE 00
				// names PGN 0xFEE5 least significant byte first.
				can.Send(new CANPacket(BusNumber.Bus0, 0x18EAFFF9, new byte[] { 0xE5, 0xFE, 0x00 }));

				CANPacket p;
				Assert.True(got.TryTake(out p, 2000));
				Assert.Equal(0x18FEE503, p.ExtendedId);
				Assert.Equal(other.Pgns[0xFEE5], p.Payload);
				// No second frame may arrive within 300 ms, which shows that the filter blocked
				// the reply from address 0x00.
				Assert.False(got.TryTake(out p, 300));
			}
		}

		[Fact]
		public void RawCan_SendAndWaitWithoutPacketReceivedHandler()
		{
			using (var rig = new Rig(Rig.Engine()).Connect())
			{
				var can = rig.Device.GetProtocolEngine<CANEngine>(null);

				// No PacketReceived handler is attached, so SendAndWait has to collect the reply
				// itself. Shifting right by 18 keeps the top 11 of the 29 ID bits: 0x18FEE500 >>
				// 18 = 0x63F.
				CANPacket reply = can.SendAndWait(1000, 0, new CANPacket(BusNumber.Bus0, 0x18EAFFF9, new byte[] { 0xE5, 0xFE, 0x00 }), 0x18FEE500 >> 18);

				Assert.NotNull(reply);
				Assert.Equal(0x18FEE500, reply.ExtendedId);
				Assert.Equal(Rig.Engine().Pgns[0xFEE5], reply.Payload);
			}
		}

		[Fact]
		public void J1939_ClaimAddressAndRequestPgn()
		{
			using (var rig = new Rig(Rig.Engine()).Connect())
			{
				var j = rig.J1939();

				// The request goes from Tool to address 0x00 for PGN 0xFEE5, and the wait ends on
				// that same PGN.
				J1939Packet reply = j.SendAndWait(1000, 0, J1939Engine.RequestPGN(Tool, 0x00, 0xFEE5), 0xFEE5);

				Assert.Equal(Tool, j.ClaimedAddress);
				Assert.Equal(Rig.Engine().Pgns[0xFEE5], reply.Payload);
				// the claim goes out as Address Claimed (PGN 0xEE00) to the global address
				Assert.Single(rig.Sent(f => f.Id == 0x18EEFFF9 && f.Data.SequenceEqual(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })));
			}
		}

		[Theory]
		[InlineData(0x00)] // directed request: RTS/CTS
		[InlineData(0xFF)] // global request: BAM
		public void J1939_MultiPacketReceive(byte dest)
		{
			using (var rig = new Rig(Rig.Engine()).Connect())
			{
				var j = rig.J1939();

				// The answer to PGN 0xFEEC is 17 bytes, more than one frame holds, so it arrives
				// through the transport protocol: RTS/CTS when sent to 0x00, BAM when sent to the
				// global address.
				J1939Packet reply = j.SendAndWait(2000, 0, J1939Engine.RequestPGN(Tool, dest, 0xFEEC), 0xFEEC);

				Assert.Equal("1FUJGLDR12LM12345", System.Text.Encoding.ASCII.GetString(reply.Payload));
				// the tool acknowledges the end of an RTS/CTS transfer, and answers no BAM
				Assert.Equal(dest == 0x00, rig.WaitFromTool(f => (f.Id & 0xFFFFFF) == 0xEC00F9 && f.Data[0] == 0x13, 500) != null);
			}
		}

		[Fact]
		public void J1939_MultiPacketSend_IsCutIntoDataFramesAndAcknowledged()
		{
			// The ECU maps 32 writable bytes at 0x1000, enough for the 20-byte write below.
			var ecu = Rig.Engine().MapMemory(0x1000, new byte[32]);
			using (var rig = new Rig(ecu).Connect())
			{
				var j = rig.J1939();
				byte[] data = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
				// DM15 answers come on PGN 0xD800 addressed to the tool, so the wait matches
				// 0xD800 | Tool = 0xD8F9.
				J1939Packet proceed = j.SendAndWait(1000, 0, J1939Engine.DM14(Tool, 0x00, J1939Engine.MemAccessCommand.Write, 20, J1939Engine.MemAccessPtrType.Memory, 0x1000, 0, 0), 0xD800 | Tool);
				Assert.Equal(J1939Engine.MemAccessResponse.Proceed, J1939Engine.DM15(proceed).status);

				J1939Packet done = j.SendAndWait(3000, 0, J1939Engine.DM16(Tool, 0x00, data), 0xD800 | Tool);

				Assert.Equal(J1939Engine.MemAccessResponse.OpCompleted, J1939Engine.DM15(done).status);
				// 20 bytes at seven per data frame need three TP.DT frames (PGN 0xEB00), with
				// sequence numbers 1, 2 and 3 in order.
				Assert.Equal(new[] { 1, 2, 3 }, rig.Sent(f => (f.Id & 0xFFFFFF) == 0xEB00F9).Select(f => (int)f.Data[0]).ToArray());
				Assert.Equal(data, Enumerable.Range(0, 20).Select(i => ecu.Memory[0x1000 + (uint)i]).ToArray());
			}
		}

		[Fact]
		public void J1939_MemoryAccess_WriteThenReadBack()
		{
			var ecu = Rig.Engine().MapMemory(0x2000, new byte[] { 0xAA, 0xBB, 0xCC, 0xDD });
			using (var rig = new Rig(ecu).Connect())
			{
				var j = rig.J1939();
				var dm16 = new BlockingCollection<J1939Packet>();
				// The ECU sends the read data as a DM16 to the tool (0xD7F9). SendAndWait returns
				// only the DM15, so this listener collects the data.
				j.PgnListen(0xD700 | Tool, p => dm16.Add(p));
				Func<J1939Engine.MemAccessCommand, J1939Packet> dm14 = cmd =>
					j.SendAndWait(1000, 0, J1939Engine.DM14(Tool, 0x00, cmd, 4, J1939Engine.MemAccessPtrType.Memory, 0x2000, 0, 0), 0xD800 | Tool);

				Assert.Equal(J1939Engine.MemAccessResponse.Proceed, J1939Engine.DM15(dm14(J1939Engine.MemAccessCommand.Write)).status);
				J1939Packet written = j.SendAndWait(1000, 0, J1939Engine.DM16(Tool, 0x00, new byte[] { 1, 2, 3, 4 }), 0xD800 | Tool);
				J1939Packet read = dm14(J1939Engine.MemAccessCommand.Read);

				Assert.Equal(J1939Engine.MemAccessResponse.OpCompleted, J1939Engine.DM15(written).status);
				Assert.Equal(J1939Engine.MemAccessResponse.Proceed, J1939Engine.DM15(read).status);
				Assert.Equal(4, J1939Engine.DM15(read).length);
				J1939Packet data;
				Assert.True(dm16.TryTake(out data, 1000));
				// The DM16 payload starts with the byte count 4, followed by the four bytes
				// written just before.
				Assert.Equal(new byte[] { 4, 1, 2, 3, 4 }, data.Payload);
			}
		}

		[Fact]
		public void J1939_WaitForBroadcast_UntilStoppedByDM13()
		{
			var ecu = Rig.Engine();
			ecu.ActiveDtcs.Add(new Dtc(100, 1, 2));
			// The ECU broadcasts PGN 0xFECA (DM1) on its own, without a request.
			ecu.Broadcasts[0xFECA] = 100;
			using (var rig = new Rig(ecu).Connect())
			{
				var j = rig.J1939();

				// A null packet sends nothing; the call only waits for the next broadcast.
				J1939Packet dm1 = j.SendAndWait(1000, 0, null, 0xFECA);
				j.Send(J1939Engine.DM13(Tool, 0xFF, J1939Engine.DM13Message.StopBroadcast));
				System.Threading.Thread.Sleep(150);

				// DM1 layout: lamp bytes 00 FF, then SPN 100 as 100, 0, then (SPN high bits << 5)
				// | FMI = 1, then occurrence count 2, and FF FF as padding.
				Assert.Equal(new byte[] { 0x00, 0xFF, 100, 0, 1, 2, 0xFF, 0xFF }, dm1.Payload);
				Assert.Null(j.SendAndWait(300, 0, null, 0xFECA));
			}
		}

		[Fact]
		public void J1939_DM18_WritesEveryParameterByte()
		{
			// The key 0x665544332211 is six bytes long, which is the 6 passed before it.
			J1939Packet p = new J1939Engine.DM18(Tool, 0x00, J1939Engine.SecurityEntityType.LongKey, 6, 0x665544332211).ToPacket();

			// After the length 6 and the entity-type byte 1, the key follows least significant
			// byte first, 0x11 up to 0x66.
			Assert.Equal(new byte[] { 6, 1, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }, p.Payload);
		}

		[Fact]
		public void Kwp2000_PositiveNegativeAndNoReply()
		{
			var ecu = Rig.Engine();
			ecu.LocalIdentifiers[0x90] = EcuData.Bytes("ascii:VIN1");
			using (var rig = new Rig(ecu).Connect())
			{
				var kwp = rig.Kwp();

				Keyword2000Packet reply = kwp.SendAndWait(500, 0, Service.ReadDataByLocalIdentifier, 0x90);
				// Identifier 0x91 has no data, so the ECU replies negatively. The expected payload
				// 21 31 holds the rejected service 0x21 and, as KWP2000 codes it,
				// requestOutOfRange 0x31.
				var nack = Assert.Throws<Kw2000NackException>(() => kwp.SendAndWait(500, 0, Service.ReadDataByLocalIdentifier, 0x91));
				kwp.TargetAddress = 0x11;
				// No ECU answers at address 0x11, so the wait ends in a timeout exception rather
				// than returning null.
				Assert.Throws<Kw2000TimeoutException>(() => kwp.SendAndWait(200, 1, Service.TesterPresent));

				// A positive response is the request service plus 0x40: 0x21 becomes 0x61.
				Assert.Equal((Service)0x61, reply.Service);
				Assert.Equal(new byte[] { 0x90, (byte)'V', (byte)'I', (byte)'N', (byte)'1' }, reply.Payload);
				Assert.Equal(new byte[] { 0x21, 0x31 }, nack.Response.Payload);
			}
		}

		[Theory]
		[InlineData(MessageFormat.NoAddressInformation)]
		[InlineData(MessageFormat.PhysicalAddressing)]
		public void Kwp2000Packet_63DataBytesTakeTheLengthByte(MessageFormat format)
		{
			// The service byte plus 63 data bytes make 64, more than the 6-bit length field of the
			// format byte can hold, so the frame needs a separate length byte.
			byte[] data = Enumerable.Range(0, 63).Select(i => (byte)i).ToArray();
			var sent = new Keyword2000Packet(format, 0x10, 0xF1, Service.ReadDataByLocalIdentifier, data);

			var back = new Keyword2000Packet(sent.Packet);

			Assert.Equal(format, back.Format);
			Assert.Equal(Service.ReadDataByLocalIdentifier, back.Service);
			Assert.Equal(data, back.Payload);
		}

		[Fact]
		public void Kwp2000Packet_AddressedFrameShorterThanItsAddressesIsRejected()
		{
			// 0x81 declares physical addressing but supplies neither address byte, and 0xC1
			// supplies only one; each must be rejected.
			Assert.Throws<ArgumentException>(() => new Keyword2000Packet(new byte[] { 0x81 }));
			Assert.Throws<ArgumentException>(() => new Keyword2000Packet(new byte[] { 0xC1, 0x10 }));
		}
	}
}
