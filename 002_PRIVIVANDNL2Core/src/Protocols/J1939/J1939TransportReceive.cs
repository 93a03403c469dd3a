/*
 * Reassembles one multi-frame message announced by a TP.CM request to send (0x10) or broadcast
 * announce (0x20). It listens for data frames on 0xEB00 and control frames on 0xEC00 with the
 * announce's destination byte. When peer-to-peer it replies with one CTS for the whole message,
 * then copies each numbered 7-byte chunk into place and hands the result to the transport manager.
 * A timer, whose Elapsed runs on a thread-pool thread, ends the session if frames stop.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
	class J1939TransportReceive : J1939TransportTransaction
	{
		J1939Packet ctrlPkt;
		J1939Packet wholePkt;
		byte numPktToRecv;
		int numBytesToRecv;
		byte expectedPkt;

		J1939Engine.PGNListenerDelegate delDT;
		J1939Engine.PGNListenerDelegate delCM;

		public J1939TransportReceive(J1939Engine protocol, J1939Packet announcePkt)
		{
			this.protObj = protocol;
			this.ctrlPkt = announcePkt;
			Source = announcePkt.SA;
			Destination = announcePkt.PS;
			delDT = new J1939Engine.PGNListenerDelegate(transportDT_received);
			protObj.PgnListen((0xEB00 | this.ctrlPkt.PS), delDT);

			delCM = new J1939Engine.PGNListenerDelegate(transportCM_received);
			protObj.PgnListen(0xEC00 | announcePkt.PS, delCM);
			timer = new System.Timers.Timer();
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
		}

		/// <summary>
		/// The announced byte count must need exactly the announced number of 7-byte frames.
		/// Example: 20 bytes in 3 frames passes, since 20 ≤ 21 and 20 &gt; 14. 20 bytes in 4 frames
		/// fails and is aborted with reason 0xFE for a request to send, or dropped for a broadcast.
		/// </summary>
		public void Receive()
		{
			if (ctrlPkt.Payload == null || ctrlPkt.Payload.Length < 8)
			{
				release();
				return;
			}
			numPktToRecv = ctrlPkt.Payload[3];
			numBytesToRecv = ctrlPkt.Payload[1] | (ctrlPkt.Payload[2] << 8);
			if (numPktToRecv == 0 || numBytesToRecv > numPktToRecv * 7 || numBytesToRecv <= (numPktToRecv - 1) * 7)
			{
				if (ctrlPkt.Payload[0] == 0x10)
					sendAbort(0xFE);
				else
					release();
				return;
			}
			// The result takes the sender's address and the PGN carried in announce bytes 5 to 7.
			wholePkt = new J1939Packet(Source, ctrlPkt.Payload[5] | (ctrlPkt.Payload[6] << 8) | (ctrlPkt.Payload[7] << 16),
				new byte[numBytesToRecv]);
			expectedPkt = 1;

			// The CTS grants every frame at once, starting from frame 1, and echoes the PGN bytes.
			if (ctrlPkt.Payload[0] == 0x10)
			{
				// Send a CTS
				J1939Packet ctsPkt = new J1939Packet(this.protObj.ClaimedAddress, 0xEC00 | ctrlPkt.SA, new byte[8] {
					0x11, numPktToRecv, 0x01, 0xFF, 0xFF, ctrlPkt.Payload[5], ctrlPkt.Payload[6], ctrlPkt.Payload[7] } );
				ctsPkt.Priority = 7;
				protObj.Send(ctsPkt);
			}

			// Allows 1250 ms before the first data frame and between later ones.
			timer.Interval = 1250;
			timer.Enabled = true;
		}

		/// <summary>
		/// A timeout aborts a request to send with reason 3; a broadcast is only released.
		/// </summary>
		private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			timer.Enabled = false;
			if (ctrlPkt.Payload[0] == 0x10)
				sendAbort(0x03);
			else
				release();
		}

		private void transportCM_received(J1939Packet pkt)
		{
			if (((ctrlPkt.SA == pkt.SA) && (ctrlPkt.PS == pkt.PS)) == false)
				return;
			if (pkt.Payload == null || pkt.Payload.Length < 1)
				return;

			switch (pkt.Payload[0])
			{
				case 0xFF:
					break;
				default:
					return;
			}
		}

		/// <summary>
		/// Frames must arrive strictly in order. Any other sequence number aborts a peer-to-peer
		/// transfer but is ignored in a broadcast, where the timer keeps running.
		/// </summary>
		private void transportDT_received(J1939Packet pkt)
		{
			if ((pkt.SA == ctrlPkt.SA) && (pkt.PS == ctrlPkt.PS))
			{
				if (wholePkt == null || pkt.Payload == null || pkt.Payload.Length < 1)
					return;

				// Is this the packet we were expecting?
				if (pkt.Payload[0] != expectedPkt)
				{
					if (ctrlPkt.Payload[0] == 0x10)
						sendAbort(0xFE);
					else
					{ /* Don't do anything if Broadcast. */ }
				}
				else
				{
					int len;
					int i;

					// Example: 20 bytes in 3 frames puts 7 bytes at offsets 0 and 7 and the last 6
					// at offset 14.
					if (expectedPkt == numPktToRecv)
						len = numBytesToRecv - ((expectedPkt - 1) * 7);
					else
						len = 7;

					i = (expectedPkt - 1) * 7;

					if (len < 0 || pkt.Payload.Length < 1 + len || i + len > wholePkt.Payload.Length)
					{
						if (ctrlPkt.Payload[0] == 0x10)
							sendAbort(0xFE);
						else
						{ /* Don't do anything if Broadcast. */ }
						return;
					}

					// The timer stops once a frame is accepted and restarts only if more frames
					// are due.
					timer.Enabled = false;

					System.Array.Copy(pkt.Payload, 1, wholePkt.Payload, i, len);

					if (expectedPkt == numPktToRecv)
					{
						// Send an End of Message Acknowledge
						if (ctrlPkt.Payload[0] == 0x10)
						{
							// The acknowledgement copies the size and frame count from the
							// announce, sets byte 4 to 0xFF and keeps the PGN bytes.
							J1939Packet endMsgPkt = new J1939Packet();
							endMsgPkt.Priority = 7;
							endMsgPkt.SA = protObj.ClaimedAddress;
							endMsgPkt.PGN = 0xEC00 | ctrlPkt.SA;
							endMsgPkt.Payload = new byte[8];
							ctrlPkt.Payload.CopyTo(endMsgPkt.Payload, 0);
							endMsgPkt.Payload[0] = 0x13;
							endMsgPkt.Payload[4] = 0xFF;
							protObj.send(endMsgPkt);
						}
						// Handlers are removed before the hand-off, which removes the session and
						// may dispatch the packet.
						protObj.PgnUnListen(0xEB00 | ctrlPkt.PS, delDT);
						protObj.PgnUnListen(0xEC00 | ctrlPkt.PS, delCM);

						protObj.transportMgr.Packet_Received(this, wholePkt);
					}
					else
					{
						expectedPkt++;
						timer.Enabled = true;
					}
				}
			}
		}

		/// <summary>
		/// Unlike release, also sends the sender an abort naming the announced PGN.
		/// </summary>
		private void sendAbort(byte abortReason)
		{
			J1939TransportAbortPacket abortPkt = new J1939TransportAbortPacket(protObj.ClaimedAddress, ctrlPkt.SA,
				ctrlPkt.Payload[5] | (ctrlPkt.Payload[6] << 8) | (ctrlPkt.Payload[7] << 16), abortReason);
			timer.Enabled = false;
			protObj.PgnUnListen(0xEB00 | ctrlPkt.PS, delDT);
			protObj.PgnUnListen(0xEC00 | ctrlPkt.PS, delCM);
			protObj.send(abortPkt);

			protObj.transportMgr.Transport_Completed(this);
		}

		private void release()
		{
			timer.Enabled = false;
			protObj.PgnUnListen(0xEB00 | ctrlPkt.PS, delDT);
			protObj.PgnUnListen(0xEC00 | ctrlPkt.PS, delCM);
			protObj.transportMgr.Transport_Completed(this);
		}
	}
}
