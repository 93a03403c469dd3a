/*
 * Carries one Keyword2000Packet to event handlers; the constructor sets the packet and it is only
 * read after that.
 */
using System;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    public class Keyword2000PacketReceivedEventArgs : EventArgs
    {
        private Keyword2000Packet _packet;

        public Keyword2000Packet Packet
        {
            get { return _packet; }
        }

        public Keyword2000PacketReceivedEventArgs(Keyword2000Packet packet)
        {
            _packet = packet;
        }
    }
}
