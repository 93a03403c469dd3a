/*
 * Wraps one CAN frame, either decoded from an adapter CANReceive frame or built from an id and
 * data for sending. Only the decoding constructor sets Packet, to the whole adapter frame; the
 * sending constructors leave it null.
 */
using System;
using PRIVIVAN.DNL2.Core.Devices;

namespace PRIVIVAN.DNL2.Core.Protocols
{
    /// <summary>
    /// One CAN frame. Built from a received adapter frame (CAN receive body
    /// [SIDH][SIDL][EID8][EID0][DLC][data]) or for a frame being sent. ExtendedId is non-zero only
    /// for 29-bit frames; any other adapter frame leaves Payload null.
    /// </summary>
    public class CANPacket : IPacket
    {
        public CANPacket(IPacket raw)
        {
            SLDeviceData d = raw as SLDeviceData;
            if (d == null || d.Header.Command != SLDeviceCommand.CANReceive)
                return;
            byte[] b = d.Payload;
            if (b == null || b.Length < 5)
                return;
            // The standard id takes SIDH as id bits 10..3 and the top three bits of SIDL as bits
            // 2..0; SIDH 0x12 and SIDL 0x40 give (0x12 << 3) | (0x40 >> 5) = 0x92.
            StandardId = (short)((b[0] << 3) | (b[1] >> 5));
            // SIDL bit 3 marks a 29-bit frame. SIDH fills id bits 28..21, SIDL bits 7..5 fill bits
            // 20..18 and SIDL bits 1..0 fill bits 17..16. EID8 and EID0 supply the low 16 bits.
            if ((b[1] & 0x08) != 0)
                ExtendedId = (b[0] << 21) | ((b[1] & 0xE0) << 13) | ((b[1] & 0x03) << 16) | (b[2] << 8) | b[3];
            DLC = (byte)(b[4] & 0x0F);
            // The copy takes at most 8 bytes and no more than the body holds; a DLC of 15 with 3
            // data bytes present yields 3 bytes.
            int n = Math.Min(Math.Min((int)DLC, 8), b.Length - 5);
            byte[] payload = new byte[n];
            Array.Copy(b, 5, payload, 0, n);
            Packet = d.Packet;
            Payload = payload;
        }

        public CANPacket(BusNumber bus, short standardId, byte[] data)
        {
            StandardId = standardId;
            Payload = data;
            DLC = (byte)Math.Min(data.Length, 8);
        }

        public CANPacket(BusNumber bus, int extendedId, byte[] data)
        {
            ExtendedId = extendedId;
            // The standard id is taken from the top 11 of the 29 id bits, so both ids are filled
            // for an extended frame.
            StandardId = (short)((extendedId >> 18) & 0x7FF);
            Payload = data;
            DLC = (byte)Math.Min(data.Length, 8);
        }

        public int ExtendedId { get; private set; }
        public short StandardId { get; private set; }
        public byte DLC { get; private set; }
        public byte[] Payload { get; private set; }
        public byte[] Packet { get; private set; }
    }

    public class CANPackeReceivedEventArgs : PacketReceivedEventArgs
    {
        public CANPackeReceivedEventArgs(CANPacket packet) : base(packet)
        {
        }
    }
}
