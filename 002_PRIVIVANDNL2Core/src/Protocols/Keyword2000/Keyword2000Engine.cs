using System;
using System.Threading;
using System.Collections.Concurrent;

namespace PRIVIVAN.DNL2.Core.Protocols.Keyword2000
{
    /// <summary>
    /// Keyword 2000 engine. It builds packets for the chosen address format and pairs each request
    /// with its positive or negative reply.
    /// </summary>
    public class Keyword2000Engine : IProtocolEngine
    {
        /// <summary>
        /// Addresses are ints here, but Initialize casts them to byte, so only the low eight bits
        /// are used.
        /// </summary>
        public class EngineStartup : IEngineStartup
        {
            private int _sourceAddress;
            private int _targetAddress;
            private MessageFormat _addressFormat;

            public int SourceAddress { get { return _sourceAddress; } }
            public int TargetAddress { get { return _targetAddress; } }
            public MessageFormat AddressFormat { get { return _addressFormat; } }

            public EngineStartup(int sourceAddress, int targetAddress, MessageFormat addressFormat)
            {
                _sourceAddress = sourceAddress;
                _targetAddress = targetAddress;
                _addressFormat = addressFormat;
            }
        }

        private IComLink _link;
        private LengthByteMode _lengthByteMode;
        /// <summary>
        /// The positive-response service expected by SendAndWait, which is the request service plus
        /// 0x40.
        /// </summary>
        private Service _serviceToWaitFor;
        private AutoResetEvent _serviceWait;
        private Keyword2000Packet _waitPacketReceived;
        private MessageFormat _messageFormatMode;
        private byte _sourceAddress;
        private byte _targetAddress;
        /// <summary>
        /// Chosen by the MessageFormatMode setter. Send needs a format to have been set first.
        /// </summary>
        private Func<Service, byte[], Keyword2000Packet> _packetMaker;
        

        public event EventHandler<PacketReceivedEventArgs> PacketReceived;
        public event EventHandler<PacketSentEventArgs> PacketSent;

        /// <summary>
        /// Only NoAddressInformation and PhysicalAddressing are accepted. Any other value throws
        /// and leaves the previous mode in place.
        /// </summary>
        public MessageFormat MessageFormatMode
        {
            get
            {
                return _messageFormatMode;
            }
            set
            {
                switch (value)
                {
                    case MessageFormat.ExceptionMode:
                        throw new NotImplementedException();
                    case MessageFormat.FunctionalAddressing:
                        throw new NotImplementedException();
                    case MessageFormat.NoAddressInformation:
                        _packetMaker = CreatePacketNoAddress;
                        break;
                    case MessageFormat.PhysicalAddressing:
                        _packetMaker = CreatePacketPhysical;
                        break;
                    default:
                        throw new NotImplementedException();
                }
                _messageFormatMode = value;
            }
        }

        public byte SourceAddress
        {
            get
            {
                return _sourceAddress;
            }
            set
            {
                _sourceAddress = value;
            }
        }
        public byte TargetAddress
        {
            get
            {
                return _targetAddress;
            }
            set
            {
                _targetAddress = value;
            }
        }
        public IComLink COMLink
        {
            get { return _link; }
        }

        public virtual EngineType EngineType
        {
            get { return EngineType.KW2000; }
        }

        /// <summary>
        /// Handshake between the receive thread and SendAndWait. After signalling a match, the
        /// receive handler blocks here until the waiter has read _waitPacketReceived, so the next
        /// packet cannot overwrite it.
        /// </summary>
        private ManualResetEvent _advanceEvent = new ManualResetEvent(false);

        private bool disposed = false;

        /// <summary>
        /// Initializes a new instance of the Keyword2000Engine class.
        /// </summary>
        public Keyword2000Engine()
        { }
        
        
        /// <summary>
        /// The link argument is not stored here; Initialize still has to be called to attach a
        /// link.
        /// </summary>
        public Keyword2000Engine(IComLink link)
        {
            _lengthByteMode = LengthByteMode.AlwaysSend;
            this.MessageFormatMode = MessageFormat.NoAddressInformation;
            // Starts signalled so that no receive handler blocks before a request exists.
            _advanceEvent = new ManualResetEvent(true);
                    
        }

        public virtual void Initialize(IComLink link, IEngineStartup startup)
        {
            _link = link;
            _link.DataReceived += new EventHandler<PacketReceivedEventArgs>(_link_DataReceived);

            // startup must be an EngineStartup, otherwise the cast yields null and this throws.
            // The format is set first, so an unsupported format throws before the addresses
            // change.
            this.MessageFormatMode = (startup as EngineStartup).AddressFormat;
            this.SourceAddress = (byte)(startup as EngineStartup).SourceAddress;
            this.TargetAddress = (byte)(startup as EngineStartup).TargetAddress;
        }

        /// <summary>
        /// Processes the raw serial data and alerts any waiting receives
        /// </summary>
        /// <param name="data">Serial data</param>
        private void _link_DataReceived(object sender, PacketReceivedEventArgs e)
        {
            // Only link frames whose fourth raw byte is 0x81 are handled. All others are ignored.
            if (e.Data.Packet[3] == 0x81)
            {
                Keyword2000Packet p;
                try
                {
                    p = new Keyword2000Packet(e.Data.Payload);
                }
                catch (ArgumentException)
                {
                    // Frames the parser rejects are dropped without raising PacketReceived.
                    return;
                }
                if (p != null)
                {
                    // Raised for every parsed packet, before it is matched against a pending
                    // request.
                    OnPacketReceived(p);

                    // Alert the request method
                    lock (this)
                    {
                        if (_serviceWait != null)
                        {
                            if (p != null)
                            {
                                // A positive reply matches on its service byte alone.
                                if (p.Service == _serviceToWaitFor)
                                {
                                    _waitPacketReceived = p;
                                    _serviceWait.Set();
                                    // Blocks the receive thread while it holds lock(this), until
                                    // SendAndWait sets _advanceEvent. The Reset rearms the event
                                    // for the next match.
                                    _advanceEvent.WaitOne();
                                    _advanceEvent.Reset();
                                    _serviceWait = null;
                                }
                                else if (p.Service == Service.NegativeAcknowlege &&
                                    p.Payload.Length > 1 &&
                                    p.Payload[0] == (byte)_serviceToWaitFor - 0x40)
                                {
                                    // A negative reply 7F SID NRC matches when Payload[0] is the
                                    // request service (the parser strips the 7F). For example, a
                                    // request of 0x22 waits for 0x62, and 0x62 - 0x40 = 0x22.
                                    _waitPacketReceived = p;
                                    _serviceWait.Set();
                                    _advanceEvent.WaitOne();
                                    _advanceEvent.Reset();
                                    // A response pending (NRC 0x78) keeps the request open for
                                    // the reply that follows it.
                                    if (p.Payload[1] != 0x78)
                                        _serviceWait = null;
                                }
                                // Frames that match neither leave the request waiting.
                            }
                        }
                    }
                }
            }
        }

        public void SetBaudRate(int baudRate)
        {
        }

        /// <summary>
        /// Fires the PacketReceived event with the given packet
        /// </summary>
        /// <param name="packet">The packet received</param>
        private void OnPacketReceived(Keyword2000Packet packet)
        {
            // Handlers run on whichever thread raises the link's DataReceived.
            if (PacketReceived != null)
            {
                PacketReceived(this, new PacketReceivedEventArgs(packet));
            }
        }

        /// <summary>
        /// Creates a new Keyword2000Packet with physical addresing mode
        /// </summary>
        /// <param name="service">The service byte to go in the packet</param>
        /// <param name="data">The data to go in the packet</param>
        /// <returns>The constructed Keyword2000Packet</returns>
        private Keyword2000Packet CreatePacketPhysical(Service service, params byte[] data)
        {
            return new Keyword2000Packet(_targetAddress, _sourceAddress, service, data);
        }

        /// <summary>
        /// Creates a new Keyword2000Packet with no addresses
        /// </summary>
        /// <param name="service">The service byte to go in the packet</param>
        /// <param name="data">The data to go in the packet</param>
        /// <returns>The constructed Keyword2000Packet</returns>
        private Keyword2000Packet CreatePacketNoAddress(Service service, params byte[] data)
        {
            
            // The no-address packet keeps a reference to the caller's array rather than a copy.
            return new Keyword2000Packet(service, data);
        }

        /// <summary>
        /// Builds a packet for the service and data and sends it over the link
        /// </summary>
        /// <param name="service">The service associated with the data</param>
        /// <param name="data">The data to send</param>
        /// <returns>The packet that was sent</returns>
        public Keyword2000Packet Send(Service service, params byte[] data)
        {
            Keyword2000Packet p = _packetMaker(service, data);
            // This overload does not raise PacketSent; only Send(IPacket) does.
            Send(p);
            return p;
        }

        public void Send(IPacket packet)
        {
            // A packet that is not a Keyword2000Packet becomes null here, and sending it throws.
            this.Send(packet as Keyword2000Packet);
            if (PacketSent != null)
                PacketSent(this, new PacketSentEventArgs(packet));
        }

        public void Send(Keyword2000Packet packet)
        {
            // The device byte is always 0 for this engine.
            this._link.Send(0, packet.Packet);
        }

        /// <summary>
        /// Send data over the link and wait until a response is partially received based on the service
        /// </summary>
        /// <param name="timeout">The amount of time in milliseconds to wait to get response</param>
        /// <param name="numRetries">The number of times to retry sending</param>
        /// <param name="service">The service associated with the data</param>
        /// <param name="data">The data to send</param>
        /// <returns>A packet if the response received</returns>
        /// <exception cref="Kw2000TimeoutException">Thrown if the request timed out, that is did not receive a response</exception>
        /// <exception cref="Kw2000NackException">Thrown if the request received a NACK</exception>
        /// <example>
        ///  Keyword2000Packet packet = SendAndWait(1000, 3, Service.ReadDataByID, 0xFF, 0x86);
        /// </example>
        /// <example>
        ///  Keyword2000Packet packet = SendAndWait(1000, 3, Service.RoutineControl, 0x01, 0x01, 0x02, 0x14);
        /// </example>
        public Keyword2000Packet SendAndWait(int timeout, int numRetries, Service service, params byte[] data)
        {
            Keyword2000Packet packetSent = null;

            // Attempts are retried only after a timeout. A negative reply throws at once.
            for (int i = 0; i < numRetries + 1; i++)
            {
                // Releases any receive handler still parked from the previous attempt. It holds
                // lock(this), so taking the lock below would otherwise never succeed.
                _advanceEvent.Set();
                lock (this)
                {
                    // The new event and expected service are set under the same lock as the send,
                    // so a reply cannot be matched against the previous request's state.
                    _serviceWait = new AutoResetEvent(false);
                    // Byte arithmetic example: 0x22 becomes 0x62.
                    _serviceToWaitFor = (Service)((byte)service + 0x40);
                    // Reset before sending so the handler parks after signalling, until this
                    // method has read the reply.
                    _advanceEvent.Reset();
                    packetSent=Send(service, data);

                }

                try
                {
                    if (_serviceWait.WaitOne(timeout))
                    {

                        // Negative Response
                        if (_waitPacketReceived.Service == Service.NegativeAcknowlege)
                        {
                            // Response pending
                            if (_waitPacketReceived.Payload.Length > 1 &&
                                _waitPacketReceived.Payload[1] == 0x78)
                            {
                                // Keep re-sending once we've received a 0x7F 0x__ 0x78
                                for (; ; )
                                {
                                    // Lets the parked receive handler go so it can deliver the
                                    // next reply.
                                    _advanceEvent.Set();
                                    // Every pending reply restarts the full timeout. There is no
                                    // overall limit while 0x78 replies keep arriving.
                                    if (_serviceWait.WaitOne(timeout))
                                    {
                                        if (_waitPacketReceived.Service == Service.NegativeAcknowlege &&
                                             _waitPacketReceived.Payload.Length > 1 &&
                                             _waitPacketReceived.Payload[1] == 0x78)
                                        {
                                            // Keep waiting. Continue through for loop again, re-waiting for response
                                            continue;
                                        }
                                        else
                                        {
                                            // No longer getting ResponsePending, exit through the negative packet code
                                            break;
                                        }
                                    }
                                    else//timeout
                                    {
                                        // A timeout while responses are pending throws straight
                                        // away with no retry, carrying the last packet received.
                                        throw new Kw2000TimeoutException("A response has not been received from the target for at least " +
                                            (timeout / 1000.0).ToString() + " seconds", this._waitPacketReceived);
                                    }
                                }
                            }
                            // A negative reply other than 0x78, before or after pending, throws
                            // with both the reply and the request.
                            if (_waitPacketReceived.Service == Service.NegativeAcknowlege)
                                throw new Kw2000NackException("A negative acknowledge has been received from the target",
                                    _waitPacketReceived, packetSent);
                            return _waitPacketReceived;
                        }
                        // Receive successful, not negative response
                        return _waitPacketReceived;
                    }
                }
                finally
                {
                    // Always releases the receive handler, whether this attempt returned, threw or
                    // timed out.
                    _advanceEvent.Set();
                }

            }

            // Every attempt timed out. The exception carries the last request sent.
            throw new Kw2000TimeoutException("A response has not been received from the target for at least " +
                (timeout / 1000.0).ToString() + " seconds", packetSent);
        }

        #region dispose
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only detaches from the link. The link itself is left open.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    _link.DataReceived -= _link_DataReceived;
                }
                
                disposed = true;
            }
        }
        #endregion

    }
}
