/*
 * Sends one message longer than 8 bytes using the J1939 transport protocol. Transmit announces the
 * size and frame count on TP.CM, retargets the packet to TP.DT and starts a timer. A broadcast
 * sends its data when the 50 ms timer fires. A peer-to-peer transfer sends on the first CTS and
 * ends on the end-of-message acknowledgement, an abort, or a timeout, and every ending calls
 * Transport_Completed.
 */
using System;
using System.Timers;

namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
	class J1939TransportSend : J1939TransportTransaction
	{
		J1939Packet outPkt;
		bool outPktSent;
		int msgPgn;

		J1939Engine.PGNListenerDelegate delCM;

		public J1939TransportSend(J1939Engine protocol, J1939Packet sendPkt)
		{
			this.protObj = protocol;
			outPkt = sendPkt;
			Source = sendPkt.SA;
			// PF below 240 marks a peer-to-peer PGN addressed by PS; otherwise the message is
			// broadcast to 0xFF.
			Destination = (sendPkt.PF < 240) ? sendPkt.PS : (byte)0xFF;
			outPktSent = false;
			timer = new System.Timers.Timer();
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
		}
		public void Transmit()
		{
			J1939Packet ctrlPkt = new J1939Packet();
			ctrlPkt.Priority = 7;
			ctrlPkt.PGN = 0xEC00 | this.Destination;
			ctrlPkt.SA = this.Source;

			int size = outPkt.Payload.Length;
			ctrlPkt.Payload = new byte[8];
			ctrlPkt.Payload[1] = (byte)(size & 0xFF);
			ctrlPkt.Payload[2] = (byte)((size & 0xFF00) >> 8);
			// Example: 20 bytes gives ceil(20 / 7) = 3, written as both the total frame count and
			// the per-CTS maximum.
			ctrlPkt.Payload[3] = (byte)Math.Ceiling((double)size / 7);
			ctrlPkt.Payload[4] = ctrlPkt.Payload[3];
			// For a peer-to-peer PGN the PS byte holds an address, so it is zeroed in the
			// announced PGN.
			ctrlPkt.Payload[5] = (byte)((outPkt.PF < 240) ? 0x00 : outPkt.PS);
			ctrlPkt.Payload[6] = (byte)((outPkt.PGN & 0x00FF00) >> 8);
			ctrlPkt.Payload[7] = (byte)((outPkt.PGN & 0xFF0000) >> 16);
			msgPgn = ctrlPkt.Payload[5] | (ctrlPkt.Payload[6] << 8) | (ctrlPkt.Payload[7] << 16);
			// Changes the caller's packet in place, so the data goes out on TP.DT to the same
			// destination.
			outPkt.PGN = 0xEB00 | this.Destination;
			if (Destination == 0xFF)
			{
				ctrlPkt.Payload[0] = 0x20;
				timer.Interval = 50;
			}
			else
			{
				ctrlPkt.Payload[0] = 0x10;
				timer.Interval = 1250;
				delCM = new J1939Engine.PGNListenerDelegate(transportCM_received);
				// Control replies come addressed to our source address, so the handler is keyed on
				// it.
				this.protObj.PgnListen(0xEC00 | this.outPkt.SA, delCM);
			}
			this.protObj.send(ctrlPkt);
			timer.Enabled = true;
		}

		/// <summary>
		/// After Transmit, outPkt.PS equals Destination. 0xFF here means a broadcast whose wait has
		/// passed; any other address got no reply in time and is aborted with reason 3.
		/// </summary>
		private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			timer.Enabled = false;
			if (outPkt.PS == 0xFF)
			{
				this.protObj.send(outPkt);
				this.protObj.transportMgr.Transport_Completed(this);
			}
			else
			{
				sendAbort(0x03);
			}
		}

		private void transportCM_received(J1939Packet pkt)
		{
			// Accepts only control frames from the destination addressed to our source.
			if (((this.outPkt.SA == pkt.PS) && (this.outPkt.PS == pkt.SA)) == false)
				return;

			timer.Enabled = false;

			switch (pkt.Payload[0])
			{
				// CTS
				case 0x11:
					// Data goes out on the first CTS only; later ones just restart the 2500 ms
					// wait for the acknowledgement.
					timer.Interval = 2500;
					if (this.outPktSent == false)
						this.protObj.send(outPkt);
					this.outPktSent = true;
					timer.Enabled = true;
					break;
				// EOM_ACK
				case 0x13:
					this.protObj.PgnUnListen(0xEC00 | this.outPkt.SA, delCM);
					this.protObj.transportMgr.Transport_Completed(this);
					break;
				case 0xff:
					this.protObj.PgnUnListen(0xEC00 | this.outPkt.SA, delCM);
					this.protObj.transportMgr.Transport_Completed(this);
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// The abort goes to the destination with the PGN announced in Transmit.
		/// </summary>
		private void sendAbort(byte abortReason)
		{
			J1939TransportAbortPacket abortPkt = new J1939TransportAbortPacket(this.protObj.ClaimedAddress, this.outPkt.PS,
				msgPgn, abortReason);
			this.protObj.PgnUnListen(0xEC00 | this.outPkt.SA, delCM);
			this.protObj.send(abortPkt);

			this.protObj.transportMgr.Transport_Completed(this);
		}
		
	}
}
