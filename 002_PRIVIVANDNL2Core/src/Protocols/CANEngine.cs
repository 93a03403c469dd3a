/*
 * Drives CAN traffic over an IComLink. Initialize subscribes to the link's raw data, and each
 * frame that parses with a non-null payload is logged, raised through PacketReceived and handed to
 * the delegates registered for its standard ID. The Send overloads pack an 11-bit or 29-bit ID
 * into a header in front of the data and pass it to the link. SendAndWait uses both sides: it
 * registers its own listener, sends the request and blocks on an AutoResetEvent until a frame
 * arrives at the listen address or the timeout ends. Initialize has to run before any send or
 * Dispose, since they all use the link it stores.
 */
using NLog;
using System;
using PRIVIVAN.DNL2.Core.Protocols.Keyword2000;
using System.Threading;
using System.Collections.Generic;
using System.IO.Ports;

namespace PRIVIVAN.DNL2.Core.Protocols
{
    public class CANEngine : IProtocolEngine, IDisposable
    {
        public delegate void CANAddressListenerDelegate(CANPacket pkt);
        /// <summary>
        /// Delegates per address, read and changed only under lock(this); a key stays in the map
        /// after its last delegate is removed.
        /// </summary>
        private Dictionary<int, List<CANAddressListenerDelegate> > CANAddressListeners = new Dictionary<int, List<CANAddressListenerDelegate>>();
        
        /// <summary>
        /// Set by Data_Received to wake SendAndWait, with waitPacket carrying the frame; both are
        /// replaced or overwritten by each SendAndWait attempt.
        /// </summary>
        private AutoResetEvent waitData;
        private CANPacket waitPacket;

        protected bool disposed = false;
        protected IComLink _link;

        public delegate void PacketReceivedEventHandler(CANPacket packet);
        public delegate void PacketSentEventHandler(CANPacket packet);

        public event EventHandler<PacketReceivedEventArgs> PacketReceived;
        public event EventHandler<PacketSentEventArgs> PacketSent;

        public IComLink COMLink
        {
            get { return _link; }
        }

        public virtual EngineType EngineType
        {
            get { return EngineType.CAN; }
        }

        public BusNumber bus { get; set; }

        public byte DevByte { get; set; } 


        public virtual void Initialize(IComLink link, IEngineStartup startup)
        {
            _link = link;
            _link.DataReceived += new EventHandler<PacketReceivedEventArgs>(_link_DataReceived);
        }

        /// <summary>
        /// Address listeners are reached, whether or not a PacketReceived handler is attached, only
        /// for frames that parse to a non-null Payload.
        /// </summary>
        void _link_DataReceived(object sender, PacketReceivedEventArgs e)
        {
            CANPacket p = new CANPacket(e.Data);
            if (p.Payload != null)
            {
                Log.GetCANLog().Log(LogLevel.Trace, () => "Rx: [ID]" + p.ExtendedId.ToString("X8") + " [dlc]" + p.DLC.ToString("X2") + " [Data]" + Utility.ToHexString(p.Payload));
                if (PacketReceived != null)
                    PacketReceived(this, new CANPackeReceivedEventArgs(p));

                List<CANAddressListenerDelegate> listeners;

                lock(this)
                {
                    // Lookup uses the frame's StandardId, so addresses given to CANAddressListen
                    // are matched against that value.
                    if (CANAddressListeners.TryGetValue(p.StandardId, out listeners) == false)
                        /* No listeners at this address */
                        return;
                    // The copy lets delegates run outside the lock and call CANAddressListen or
                    // CANAddressUnListen without changing the list being enumerated.
                    listeners = new List<CANAddressListenerDelegate>( listeners );
                }
                foreach (var del in listeners)
                {
                    del(p);
                }
            }
        }

        public void Send(Int16 standardId, params byte[] data)
        {
            byte[] d = new byte[3 + data.Length];

            // Standard header: flag byte 0, then ID bits 10..3, then bits 2..0 in the top three
            // bits. For 0x123 the header is 00 24 60.
            d[0] = (byte)0;
            d[1] = (byte)((standardId >> 3) & 0xFF);
            d[2] = (byte)((standardId & 0x07) << 5);

            Log.GetCANLog().Log(LogLevel.Trace, () => "Tx: [ID]" + standardId.ToString("X4") + " [dlc]" + data.Length.ToString("X2") + " [Data]" + Utility.ToHexString(data));

            Array.Copy(data, 0, d, 3, data.Length);
            _link.Send((byte)((byte)bus | DevByte), d);
            if (PacketSent != null)
                PacketSent(this, new PacketSentEventArgs(new CANPacket(bus, standardId, data)));
        }

        public void Send(Int32 extendedId, params byte[] data)
        {
            byte[] d = new byte[5 + data.Length];

            // Extended header: flag byte 1, ID bits 28..21, then bits 20..18 in the top three
            // bits, bits 17..16 in the low two and 0x08, then the low 16 bits. For 0x18DAF110 the
            // header is 01 C6 CA F1 10.
            d[0] = (byte)1;
            d[1] = (byte)((extendedId & 0x1FE00000) >> 21);
            d[2] = (byte)(((extendedId & 0x001C0000) >> 13) | ((extendedId & 0x00030000) >> 16) | 0x08); //SRR + IDE + ExtendID(17-16)
            d[3] = (byte)((extendedId & 0x0000FF00) >> 8);
            d[4] = (byte)(extendedId & 0x000000FF);

            Log.GetCANLog().Log(LogLevel.Trace, () => "Tx: [ID]" + extendedId.ToString("X8") + " [dlc]" + data.Length.ToString() + " [Data]" + Utility.ToHexString(data));

            Array.Copy(data, 0, d, 5, data.Length);
            _link.Send((byte)((byte)bus | DevByte), d);
            if (PacketSent != null)
                PacketSent(this, new PacketSentEventArgs(new CANPacket(bus, extendedId, data)));

        }

        public void Send(IPacket packet)
        {
            this.Send(packet as CANPacket);

            if (PacketSent != null)
                PacketSent(this, new PacketSentEventArgs(packet));
        }

        /// <summary>
        /// Sends the frame with its own ID: extended when ExtendedId is set, standard otherwise.
        /// Anything that is not a CANPacket (null here) is not sent.
        /// </summary>
        public void Send(CANPacket p)
        {
            if (p == null)
                return;
            // An ExtendedId of zero or less sends the frame with its StandardId.
            if (p.ExtendedId > 0)
                Send(p.ExtendedId, p.Payload);
            else
                Send(p.StandardId, p.Payload);
        }

        public CANPacket SendAndWait(int msTimeout, int numRetries, CANPacket reqPkt, int listenAddr)
        {
            CANPacket pkt = null;

            // There are numRetries + 1 attempts in total; each one registers a listener, sends,
            // waits up to msTimeout and unregisters, and the first frame received ends the loop. A
            // null reqPkt only listens. If every attempt fails, null is returned.
            for (int i = 0; i < numRetries + 1; i++)
            {
                pkt = null;
                this.waitData = new System.Threading.AutoResetEvent(false);

                this.CANAddressListen(listenAddr, new CANAddressListenerDelegate(this.Data_Received));

                if (reqPkt != null)
                    this.Send(reqPkt);

                if (this.waitData.WaitOne(msTimeout))
                    pkt = this.waitPacket;

                // A fresh delegate removes the registered one because delegates compare equal on
                // target and method.
                this.CANAddressUnListen(listenAddr, new CANAddressListenerDelegate(this.Data_Received));

                if (pkt != null)
                    return pkt;

            }
            return pkt;
        }

        public void CANAddressListen(int addr, CANAddressListenerDelegate del)
        {
            lock(this)
            {
                List<CANAddressListenerDelegate> list;

                if (CANAddressListeners.TryGetValue(addr, out list) == false)
                {
                    list = new List<CANAddressListenerDelegate>();
                    CANAddressListeners.Add(addr, list);
                }
                // Adding the same delegate twice makes it run twice per frame.
                list.Add(del);
            }
        }

        public void CANAddressUnListen(int addr, CANAddressListenerDelegate del)
        {
            lock(this)
            {
                List<CANAddressListenerDelegate> list;
                if (CANAddressListeners.TryGetValue(addr, out list) == false)
                    /* No listeners */
                    return;
                // Removes a single occurrence; an unknown address or delegate does nothing.
                list.Remove(del);
            }
        }
        

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        private void Data_Received(CANPacket pkt)
        {
            waitPacket = pkt;
            waitData.Set();
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing; the link handler is detached only on the first call.
            if (!disposed)
            {
                if (disposing)
                {
                    _link.DataReceived -= _link_DataReceived;
                }

                disposed = true;
            }
        }
    }
}
