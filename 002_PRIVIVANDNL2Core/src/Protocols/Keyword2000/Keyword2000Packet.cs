using System;
using System.Text;
using NLog;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    /// <summary>
    /// Keyword 2000 frame. The top two bits of the first byte hold the format. A nonzero value in
    /// the low six bits is the length; zero means a separate length byte follows, after the
    /// addresses when present. The length always counts the service byte plus the data.
    /// </summary>
    public class Keyword2000Packet : IPacket
    {

        private MessageFormat _format;
        private byte _targetAddress;
        private byte _sourceAddress;
        private byte _service;
        private byte[] _data;
        private LengthByteMode _lengthByteMode;

        private static MessageFormat _defaultAddressFormat;
        private static int _defaultSource;
        private static int _defaultTarget;

        /// <summary>
        /// Gets what address mode this packet uses
        /// </summary>
        public MessageFormat Format
        {
            get
            {
                return _format;
            }
        }

        /// <summary>
        /// Gets the source/sender address
        /// </summary>
        public byte SourceAddress
        {
            get
            {
                return _sourceAddress;
            }
        }

        /// <summary>
        /// Gets the target/reciever address
        /// </summary>
        public byte TargetAddress
        {
            get
            {
                return _targetAddress;
            }
        }

        /// <summary>
        /// Gets the data we are sending/receiving
        /// </summary>
        public byte[] Payload
        {
            get
            {
                return _data;
            }
        }

        /// <summary>
        /// Builds a new array on every read.
        /// </summary>
        public byte[] Packet
        {
            get { return this.getRaw(); }
        }

        /// <summary>
        /// Gets the service of this packet
        /// </summary>
        public Service Service
        {
            get
            {
                return (Service)_service;
            }
        }

        /// <summary>
        /// Only AlwaysSend forces the separate length byte. Any other mode lets getRaw use the
        /// length in the first byte.
        /// </summary>
        public LengthByteMode LengthByteMode
        {
            get { return _lengthByteMode; }
            set { _lengthByteMode = value; }
        }

        /// <summary>
        /// Initializes a new instance of the Keyword2000Packet class with every parameter
        /// </summary>
        /// <param name="format">The address mode of the packet</param>
        /// <param name="target">The target address of the packet</param>
        /// <param name="source">The source/sender address of the packet</param>
        /// <param name="length">The length of the packet</param>
        /// <param name="service">The service within the packet</param>
        /// <param name="data">The data within the packet</param>
        public Keyword2000Packet(MessageFormat format, byte target, byte source, byte length, Service service, byte[] data)
        {
            this.LengthByteMode = LengthByteMode.AlwaysSend;
            _format = format;
            _targetAddress = target;
            _sourceAddress = source;
            _service = (byte)service;

            // The data is copied, so later changes to the caller's array do not affect the packet.
            _data = new byte[data.Length];
            data.CopyTo(_data, 0);
        }

        /// <summary>
        /// Initializes a new instance of the Keyword2000Packet class with every parameter and omits length byte
        /// </summary>
        /// <param name="format">The address mode of the packet</param>
        /// <param name="target">The target address of the packet</param>
        /// <param name="source">The source/sender address of the packet</param>
        /// <param name="service">The service within the packet</param>
        /// <param name="data">The data within the packet</param>
        public Keyword2000Packet(MessageFormat format, byte target, byte source, Service service, byte[] data)
        {
            this.LengthByteMode = LengthByteMode.OnlySendIfNeeded;
            _format = format;
            _targetAddress = target;
            _sourceAddress = source;

            _service = (byte)service;

            _data = new byte[data.Length];
            data.CopyTo(_data, 0);
        }

        /// <summary>
        /// Initializes a new instance of the Keyword2000Packet class with no address mode
        /// </summary>
        /// <param name="service">The service within the packet</param>
        /// <param name="data">The data within the packet</param>
        public Keyword2000Packet(Service service, params byte[] data)
        {
            _format = MessageFormat.NoAddressInformation;
            _service = (byte)service;
            // The caller's array is stored without a copy, so later edits to it show up in the
            // packet.
            _data = data;
            _lengthByteMode = LengthByteMode.Default;
        }

        /// <summary>
        /// Initializes a new instance of the Keyword2000Packet class with the target and source addresses
        /// </summary>
        /// <param name="target">The target address of the packet</param>
        /// <param name="source">The source/sender address of the packet</param>
        /// <param name="service">The service within the packet</param>
        /// <param name="data">The data within the packet</param>
        public Keyword2000Packet(byte target, byte source, Service service, params byte[] data)
        {
            _format = MessageFormat.PhysicalAddressing;
            _targetAddress = target;
            _sourceAddress = source;
            _service = (byte)service;
            _data = new byte[data.Length];
            data.CopyTo(_data,0);
            _lengthByteMode = LengthByteMode.AlwaysSend;
        }

        /// <summary>
        /// Initializes a new instance of the Keyword2000Packet class given a raw byte packet
        /// </summary>
        /// <param name="data">The raw packet data</param>
        public Keyword2000Packet(byte[] data)
        {
            int length = 0;
            int offset = 0;

            CheckLength(data, 1);
            _format = (MessageFormat)(data[0] >> 6);
            // Low six bits of zero mean the length comes from its own byte.
            if ((data[0] & 0x3F) == 0)
            {
                this.LengthByteMode = LengthByteMode.AlwaysSend;
            }
            else
            {
                this.LengthByteMode = LengthByteMode.OnlySendIfNeeded;
                length = data[0] & 0x3F;
            }

            switch (Format)
            {
                case MessageFormat.ExceptionMode:
                    throw new NotImplementedException("Exception mode (CARB) not implemented.");
                case MessageFormat.NoAddressInformation:
                    _sourceAddress = 0;
                    _targetAddress = 0;

                    if (this.LengthByteMode == LengthByteMode.AlwaysSend)
                    {
                        CheckLength(data, 3);
                        length = data[1];
                        _service = data[2];
                        offset = 3;
                    }
                    else
                    {
                        CheckLength(data, 2);
                        _service = data[1];
                        offset = 2;
                    }

                    CheckBody(data, offset, length);
                    // The payload is one byte shorter than the length, because the length includes
                    // the service byte. Bytes past offset + length - 1 are not read.
                    _data = new byte[length - 1];
                    Array.Copy(data, offset, _data, 0, _data.Length);
                    break;
                case MessageFormat.PhysicalAddressing:
                case MessageFormat.FunctionalAddressing:
                    CheckLength(data, 3);
                    _targetAddress = data[1];
                    _sourceAddress = data[2];

                    if (this.LengthByteMode == LengthByteMode.AlwaysSend)
                    {
                        CheckLength(data, 5);
                        length = data[3];
                        _service = data[4];
                        offset = 5;
                    }
                    else
                    {
                        CheckLength(data, 4);
                        _service = data[3];
                        offset = 4;
                    }

                    CheckBody(data, offset, length);
                    _data = new byte[length - 1];
                    Array.Copy(data, offset, _data, 0, _data.Length);
                    break;
            }
        }

        /// <summary>
        /// Throws ArgumentException, which the engine catches in order to drop the frame.
        /// </summary>
        private static void CheckLength(byte[] data, int count)
        {
            if (data.Length < count)
                throw new ArgumentException("Packet data is shorter than its header requires.", "data");
        }

        /// <summary>
        /// A length below 1 is rejected because it must include the service byte; otherwise length
        /// - 1 would be a negative array size.
        /// </summary>
        private static void CheckBody(byte[] data, int offset, int length)
        {
            if (length < 1)
                throw new ArgumentException("Packet length byte does not include the service.", "data");
            CheckLength(data, offset + length - 1);
        }

        /// <summary>
        /// Stores process-wide defaults shared by every packet. Each call overwrites the previous
        /// values.
        /// </summary>
        public static void ConfigureDefault(
            MessageFormat addressFormat,
            int source,
            int target)
        {
            _defaultAddressFormat = addressFormat;
            _defaultSource = source;
            _defaultTarget = target;
        }

        /// <summary>
        /// Writes this packet as a string
        /// </summary>
        /// <returns>The byte array as a string</returns>
        /// <example> For serial data 0x82F081117C the string is: 
        /// 82 F0 81 11 7C
        /// </example>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (byte b in this.getRaw())
                sb.Append(b.ToString("X2") + " ");

            return sb.ToString();
        }

        /// <summary>
        /// The actual data packet as a byte array
        /// </summary>
        /// <returns>The raw byte array</returns>
        public byte[] getRaw()
        {
            byte[] packet;

            switch (this.Format)
            {
                case MessageFormat.NoAddressInformation:
                    if (this.LengthByteMode != LengthByteMode.AlwaysSend &&
                        Payload.Length < 0x3F)
                    {
                        packet = new byte[Payload.Length + 2];
                        packet[0] = (byte)((byte)this.Format << 6);
                        packet[0] |= (byte)(Payload.Length + 1);        //Don't forget the service
                        packet[1] = (byte)this.Service;
                        Payload.CopyTo(packet, 2);

                    }
                    else
                    {
                        // Long form without addresses puts the length byte at index 1.
                        packet = new byte[Payload.Length + 3];
                        packet[0] = (byte)((byte)this.Format << 6);
                        packet[1] = (byte)(Payload.Length + 1);
                        packet[2] = (byte)this.Service;
                        Payload.CopyTo(packet, 3);
                    }
                    break;
                case MessageFormat.FunctionalAddressing:
                case MessageFormat.PhysicalAddressing:
                    if (this.LengthByteMode != LengthByteMode.AlwaysSend &&
                        Payload.Length < 0x3F)
                    {
                        packet = new byte[Payload.Length + 4];
                        packet[0] = (byte)((byte)this.Format << 6);
                        packet[0] |= (byte)(Payload.Length + 1);        //Don't forget the service
                        packet[1] = this.TargetAddress;
                        packet[2] = this.SourceAddress;
                        packet[3] = (byte)this.Service;
                        Payload.CopyTo(packet, 4);
                    }
                    else
                    {
                        // Long form with addresses puts the length byte at index 3, after target
                        // and source.
                        packet = new byte[Payload.Length + 5];
                        packet[0] = (byte)((byte)this.Format << 6);
                        packet[1] = this.TargetAddress;
                        packet[2] = this.SourceAddress;
                        packet[3] = (byte)(Payload.Length + 1);
                        packet[4] = (byte)this.Service;
                        Payload.CopyTo(packet, 5);
                    }
                    break;
                default:
                    // Formats other than the three handled above cannot be serialised.
                    throw new NotImplementedException();
            }

            return packet;
        }
    }
}
