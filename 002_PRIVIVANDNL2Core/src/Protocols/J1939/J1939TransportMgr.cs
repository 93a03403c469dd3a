/*
 * Tracks J1939 transport sessions, one per source and destination pair, keyed as (SA << 8) | PS;
 * for example, SA 0x00 to PS 0xF9 gives 0x00F9. Incoming announce frames open receive sessions.
 * Each session reports back through Packet_Received or Transport_Completed, which frees its key
 * for the next message.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
	class J1939TransportMgr
	{
		Dictionary<int, J1939TransportTransaction> sessions;
		J1939Engine prot;

		public J1939TransportMgr(J1939Engine protocol)
		{
			prot = protocol;
			sessions = new Dictionary<int, J1939TransportTransaction>();
			prot.PgnListen((0xEC00 | prot.ClaimedAddress), RTS_Received);
		}

		public void Send(J1939Packet pkt)
		{
			int keyAddr = ((pkt.SA) << 8) | pkt.PS;
			// A second message to the same pair while one is open is refused with an exception.
			if (sessions.ContainsKey(keyAddr))
			{
				throw (new Exception("Session already in progress."));
			}

			J1939TransportSend t = new J1939TransportSend(prot, pkt);
			t.Address = keyAddr;

			sessions.Add(keyAddr, t);

			t.Transmit();
		}

		internal void RTS_Received(J1939Packet pkt)
		{
			// Only a request to send (16) or a broadcast announce (32) opens a session
			if ((pkt.Payload == null) || (pkt.Payload.Length == 0) || ((pkt.Payload[0] != 16) && (pkt.Payload[0] != 32)))
				return;
			int key = ((pkt.SA) << 8) | pkt.PS;
			if (sessions.ContainsKey(key))
			{
				// A duplicate announce aimed at us gets a busy abort with reason 1; duplicates for
				// other addresses are ignored.
				if (pkt.PS == prot.ClaimedAddress)
				{
					// Send a BUSY abort
					J1939TransportAbortPacket abortPkt = new J1939TransportAbortPacket(prot.ClaimedAddress, pkt.SA, 0, 0x01);
					prot.Send(abortPkt);
				}
			}
			else
			{
				J1939TransportReceive t = new J1939TransportReceive(prot, pkt);
				t.Address = key;
				sessions.Add(key, t);
				t.Receive();
			}
		}
		/// <summary>
		/// Frees the key before dispatch, and feeds the reassembled packet back into the engine
		/// only when it came from the configured peer.
		/// </summary>
		internal void Packet_Received(J1939TransportReceive sender, J1939Packet pkt)
		{
			sessions.Remove(sender.Address);
			if (pkt.SA == prot.DestinationAddress)
			{
				prot.J1939_PacketReceived(pkt);
			}
		}

		internal void Transport_Completed(J1939TransportTransaction transObj)
		{
			sessions.Remove(transObj.Address);
		}
	}
}
