using System;
using System.Threading;

namespace PRIVIVAN.DNL2.Core.Devices
{
    /// <summary>
    /// Adapter command numbers. The frame layout and numbering are written down in
    /// stubs/PRIVIVAN.Win32/PROTOCOL.md; a reply to a command carries the command + 0x40.
    /// </summary>
    public enum SLDeviceCommand : byte
    {
        SetMask = 0x02,
        SetFilter = 0x03,
        SetLogMode = 0x04,
        ReadLogPages = 0x05,
        InvokeReflash = 0x06,
        WriteData = 0x07,
        DoneProgramming = 0x08,
        CANTransmit = 0x10,
        MASend = 0x20,
        MAInfo = 0x21,
        KWPSend = 0x41,
        CANReceive = 0x50,
    }

    /// <summary>
    /// CAN controller acceptance masks: RXM0 for receive buffer 0, RXM1 for buffer 1.
    /// </summary>
    public enum SLDeviceMask
    {
        RXM0,
        RXM1,
    }

    /// <summary>
    /// CAN controller acceptance filters: RXF0/RXF1 belong to receive buffer 0, RXF2..RXF5 to buffer 1.
    /// </summary>
    public enum SLDeviceFilter
    {
        RXF0,
        RXF1,
        RXF2,
        RXF3,
        RXF4,
        RXF5,
    }

    /// <summary>
    /// One adapter frame: a 4-byte header [flag][length hi][length lo][command] and the body.
    /// </summary>
    public class SLDeviceData : IPacket
    {
        public class SLDeviceDataHeader
        {
            private byte[] _bytes;

            public SLDeviceDataHeader(byte[] headerBytes)
            {
                _bytes = new byte[4];
                Array.Copy(headerBytes, _bytes, Math.Min(4, headerBytes.Length));
            }

            public SLDeviceCommand Command { get { return (SLDeviceCommand)_bytes[3]; } }
            public byte[] Bytes { get { return (byte[])_bytes.Clone(); } }
        }

        private SLDeviceDataHeader _header;
        private byte[] _body;

        public SLDeviceData(SLDeviceDataHeader header, byte[] body)
        {
            _header = header;
            _body = body;
        }

        public SLDeviceDataHeader Header { get { return _header; } }

        public byte[] Payload { get { return _body; } }

        public byte[] Packet
        {
            get
            {
                byte[] p = new byte[4 + _body.Length];
                Array.Copy(_header.Bytes, p, 4);
                Array.Copy(_body, 0, p, 4, _body.Length);
                return p;
            }
        }

        public static byte[] ToPacket(SLDeviceCommand command, byte flag, byte[] data)
        {
            byte[] p = new byte[4 + data.Length];
            p[0] = flag;
            p[1] = (byte)(data.Length >> 8);
            p[2] = (byte)(data.Length & 0xFF);
            p[3] = (byte)command;
            Array.Copy(data, 0, p, 4, data.Length);
            return p;
        }
    }
}

namespace CommTool
{
    using PRIVIVAN.DNL2.Core.Devices;

    /// <summary>
    /// The one pending SendAndWait: the reply command it waits for and the wait handle the
    /// receive side sets.
    /// </summary>
    public class SyncronousSendBlock
    {
        public SyncronousSendBlock(int timeout, SLDeviceCommand expectedReply)
        {
            Timeout = timeout;
            Command = expectedReply;
            StartTime = Environment.TickCount;
            Signal = new AutoResetEvent(false);
        }

        public int Timeout { get; private set; }
        public int StartTime { get; private set; }
        public SLDeviceCommand Command { get; private set; }
        public AutoResetEvent Signal { get; private set; }
        public SLDeviceData Response { get; set; }
        public Exception TimeoutException { get; set; }
    }
}
