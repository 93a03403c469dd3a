/*
 * Drives the J1939 transport layer by injecting raw CAN frames into a simulated rig and checking
 * what it delivers or sends back. In each injected id the byte after the priority is the PGN (0xEC
 * announces a session, 0xEB carries data), then the destination address, then the source address.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.Win32.WinUSB.Simulation;
using Xunit;
using static PRIVIVANDNL2Core.Tests.Rig;

namespace PRIVIVANDNL2Core.Tests
{
	/// <summary>The J1939 transport sessions: what ends them and what a broadcast announces.</summary>
	public class TransportTests
	{
		[Theory]
		[InlineData(0x20, 1600)] // a broadcast whose last data frame never comes, ended by its timeout
		[InlineData(0x13, 0)]    // an end-of-message acknowledgement to the global address opens no session
		public void TransportReceive_NextBroadcastFromTheSenderIsReceived(byte control, int waitMs)
		{
			using (var rig = new Rig().Connect())
			{
				var j = rig.J1939();
				var got = new BlockingCollection<J1939Packet>();
				j.PgnListen(0xFEE3, p => got.Add(p));
				// Announces 10 bytes in 2 frames for PGN 0xFEE4, then sends only frame 1, so any
				// session it opens is left unfinished.
				rig.Inject(0x1CECFF00, control, 10, 0, 2, 0xFF, 0xE4, 0xFE, 0x00);
				rig.Inject(0x1CEBFF00, 1, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA);
				Thread.Sleep(waitMs);

				// Announces 10 bytes in 2 frames; frame 2 carries bytes 8 to 10 and then four 0xFF
				// pad bytes, which must not reach the payload.
				rig.Inject(0x1CECFF00, 0x20, 10, 0, 2, 0xFF, 0xE3, 0xFE, 0x00);
				rig.Inject(0x1CEBFF00, 1, 1, 2, 3, 4, 5, 6, 7);
				rig.Inject(0x1CEBFF00, 2, 8, 9, 10, 0xFF, 0xFF, 0xFF, 0xFF);

				J1939Packet pkt;
				Assert.True(got.TryTake(out pkt, 2000));
				Assert.Equal(Enumerable.Range(1, 10).Select(i => (byte)i).ToArray(), pkt.Payload);
			}
		}

		[Fact]
		public void TransportReceive_AbortedSessionSendsNoSecondAbort()
		{
			using (var rig = new Rig().Connect())
			{
				rig.J1939();
				// A request to send 17 bytes in 3 frames to address 0xF9, followed by frame 2
				// where frame 1 is due.
				rig.Inject(0x1CECF900, 0x10, 17, 0, 3, 0xFF, 0xEC, 0xFE, 0x00);
				rig.Inject(0x1CEBF900, 2, 1, 2, 3, 4, 5, 6, 7);

				Thread.Sleep(1600);

				// Only frames to destination 0x00 whose control byte is 0xFF count here, and
				// exactly one of them must have gone out.
				CanFrame abort = Assert.Single(rig.Sent(f => (f.Id & 0xFFFF00) == 0xEC0000 && f.Data[0] == 0xFF));
				Assert.Equal(0xFE, abort.Data[1]);
			}
		}

		[Fact]
		public void TransportSend_BroadcastPgnIsAnnouncedWholeToTheGlobalAddress()
		{
			using (var rig = new Rig().Connect())
			{
				var j = rig.J1939();

				j.Send(new J1939Packet(Tool, 0xFEE6, Enumerable.Range(1, 20).Select(i => (byte)i).ToArray()));

				CanFrame bam = rig.WaitFromTool(f => (f.Id & 0xFF0000) == 0xEC0000);
				Assert.Equal(0x1CECFFF9u, bam.Id);
				// 20 bytes need 3 frames of 7 (7 + 7 + 6), so the count byte is 3.
				Assert.Equal(new byte[] { 0x20, 20, 0, 3, 3, 0xE6, 0xFE, 0x00 }, bam.Data);
				Assert.NotNull(rig.WaitFromTool(f => (f.Id & 0xFFFF00) == 0xEBFF00));
			}
		}
	}
}
