/*
 * Checks the rules the J1939 and KWP2000 engines keep for transport aborts, receive filtering and
 * reply matching. Each check injects frames onto the simulated bus from another node and watches
 * what the tool sends back. Abort finds the tool's transport abort by its connection-management
 * PGN and the 0xFF control byte, and the tests then compare its reason byte. The KWP2000 tests
 * check that SendAndWait returns the matching answer even when other frames come first, and that a
 * long reply uses a separate length byte.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;
using static PRIVIVANDNL2Core.Tests.Rig;

namespace PRIVIVANDNL2Core.Tests
{
	/// <summary>The rules the jobs rest on: transport aborts and timeouts, receive filters, KWP reply matching, framing.</summary>
	public class RuleTests
	{
		static CanFrame Abort(Rig rig, int toAddress)
		{
			// Matches PGN 0xEC00 addressed to toAddress from any source, with first data byte 0xFF
			// (Connection Abort).
			return rig.WaitFromTool(f => (f.Id & 0xFFFF00) == (uint)(0xEC00 | toAddress) << 8 && f.Data[0] == 0xFF, 3000);
		}

		[Theory]
		[InlineData(true, 0xFE)]  // a data frame out of sequence
		[InlineData(false, 0x03)] // no data frame within 1250 ms
		public void TransportReceive_Aborts(bool outOfSequence, byte reason)
		{
			using (var rig = new Rig().Connect())
			{
				rig.J1939();
				// An RTS (0x10) from 0x00 to the tool announces 17 bytes in 3 packets for PGN
				// 0x00FEEC, byte order low first; the tool should answer with a CTS (0x11).
				rig.Inject(0x1CECF900, 0x10, 17, 0, 3, 0xFF, 0xEC, 0xFE, 0x00);
				Assert.NotNull(rig.WaitFromTool(f => f.Id == 0x1CEC00F9 && f.Data[0] == 0x11));
				if (outOfSequence)
					rig.Inject(0x1CEBF900, 2, 1, 2, 3, 4, 5, 6, 7);

				CanFrame abort = Abort(rig, 0x00);

				Assert.Equal(reason, abort.Data[1]);
			}
		}

		[Fact]
		public void TransportSend_WithoutClearToSend_Aborts()
		{
			using (var rig = new Rig().Connect())
			{
				var j = rig.J1939(0x05);

				// No ECU sits at 0x05, so no CTS comes back. The tool must abort and must never
				// send a TP.DT data frame (PGN 0xEB00).
				j.Send(J1939Engine.DM16(Tool, 0x05, new byte[20]));

				Assert.Equal(0x03, Abort(rig, 0x05).Data[1]);
				Assert.Empty(rig.Sent(f => (f.Id & 0xFF0000) == 0xEB0000));
			}
		}

		[Theory]
		[InlineData(0x18FEE500u, true)]  // broadcast from the ECU
		[InlineData(0x18FEE503u, false)] // broadcast from another node
		[InlineData(0x18D8F900u, true)]  // to the claimed address
		[InlineData(0x18D8F700u, false)] // to another address
		[InlineData(0x19FEE500u, false)] // data page 1
		public void J1939_ReceiveFilter(uint id, bool delivered)
		{
			using (var rig = new Rig().Connect())
			{
				var j = rig.J1939();
				var got = new BlockingCollection<J1939Packet>();
				// Listening on the PGN part of the ID (id >> 8 & 0xFFFF) means only the engine's
				// receive filter decides whether the frame is delivered.
				j.PgnListen((int)(id >> 8) & 0xFFFF, p => got.Add(p));

				rig.Inject(id, 1, 2, 3, 4, 5, 6, 7, 8);

				J1939Packet pkt;
				// Delivered cases may wait 2000 ms; for rejected ones a 300 ms silence is taken as
				// proof.
				Assert.Equal(delivered, got.TryTake(out pkt, delivered ? 2000 : 300));
			}
		}

		[Theory]
		[InlineData(2, false)] // two "response pending" replies before the answer
		[InlineData(0, true)]  // an unrelated frame arrives before the answer
		public void Kwp2000_WaitsForTheMatchingReply(int pending, bool unrelatedFirst)
		{
			var ecu = Rig.Engine();
			ecu.Routines[0x01] = new byte[] { 0x55 };
			// The ECU sends this many "response pending" replies to service 0x31 before the real
			// answer, each 100 ms later.
			ecu.ResponsePending[0x31] = pending;
			ecu.ReplyDelayMs = 100;
			using (var rig = new Rig(ecu).Connect())
			{
				var kwp = rig.Kwp();
				if (unrelatedFirst)
					rig.Adapter.Bus.SendKLine(new byte[] { 0x81, 0xF1, 0x10, 0x7E }, rig, 30);

				Keyword2000Packet reply = kwp.SendAndWait(400, 0, Service.RoutineControl, 0x01);

				// The payload is the routine identifier 0x01 followed by the ECU's result byte.
				Assert.Equal(new byte[] { 0x01, 0x55 }, reply.Payload);
			}
		}

		[Theory]
		[InlineData(MessageFormat.PhysicalAddressing)]
		[InlineData(MessageFormat.NoAddressInformation)]
		public void Kwp2000_LongReplyWithLengthByte(MessageFormat format)
		{
			var ecu = Rig.Engine();
			// 80 data bytes plus the identifier and service bytes are more than 63, so the reply
			// needs a separate length byte in both formats.
			ecu.LocalIdentifiers[0xA0] = Enumerable.Range(0, 80).Select(i => (byte)i).ToArray();
			using (var rig = new Rig(ecu).Connect())
			{
				var kwp = rig.Kwp(format);

				Keyword2000Packet reply = kwp.SendAndWait(500, 0, Service.ReadDataByLocalIdentifier, 0xA0);

				Assert.Equal(new byte[] { 0xA0 }.Concat(ecu.LocalIdentifiers[0xA0]).ToArray(), reply.Payload);
			}
		}
	}
}
