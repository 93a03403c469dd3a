/*
 * Builds a transport abort packet for one destination, carrying a reason code.
 */
namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
	class J1939TransportAbortPacket : J1939Packet
	{
		/// <summary>
		/// The aborted PGN goes low byte first into payload bytes 5–7.
		/// </summary>
		public J1939TransportAbortPacket(byte source, byte dest, int pgn, byte abortReason) :
			base(source, 0xEC00 | dest, new byte[8] { 0xFF, abortReason, 0xFF, 0xFF, 0xFF, (byte)((pgn & 0x000000ff)),
				(byte)((pgn & 0x0000ff00) >> 8), (byte)((pgn & 0x00ff0000) >> 16) })
		{ }
	}
}
