/*
 * Defines the adapter transport contract and a base class that subclasses feed with received
 * bytes. Each received block goes two ways: into a BufferedData that Read drains, and out through
 * DataAvailable via OnDataAvailable. Subclasses call PreConnect before opening, so a blocking read
 * after the connect cannot return bytes from an earlier session. They call PostConnect and
 * PostDisconnect afterwards to raise DeviceStateChanged. The base keeps no connection state of its
 * own; Connected, Connect, Disconnect and both Send overloads are left to the subclass.
 */
using System;
using PRIVIVAN.DNL2.Core.Data;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// A transport to the adapter. Each DataAvailable event carries exactly one whole adapter frame.
    /// </summary>
    public interface IComEndPoint : IDisposable
    {
        bool Connected { get; }
        void Connect(EndPointInfo endPointInfo);
        void Disconnect();
        void Send(byte[] data);
        void FlushReceiveBuffers();
        event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;
        event EventHandler<DeviceStateChangedArgs> DeviceStateChanged;
    }

    public class EndPointDataAvailableEventArgs : EventArgs
    {
        private byte[] _data;

        public byte[] Data { get { return _data; } }

        public EndPointDataAvailableEventArgs(byte[] data)
        {
            _data = data;
        }
    }

    /// <summary>
    /// Common part of the endpoints: the receive buffer every received byte also goes to (for
    /// blocking reads), the DataAvailable event, and the connect/disconnect state reports.
    /// </summary>
    public abstract class BaseEndPoint : IComEndPoint
    {
        /// <summary>
        /// ClearDataBuffer swaps in a fresh instance rather than emptying this one, so anything
        /// read through the field after a clear sees only bytes written since.
        /// </summary>
        private BufferedData _dataBuffer = new BufferedData();

        public event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;
        public event EventHandler<DeviceStateChangedArgs> DeviceStateChanged;

        public abstract bool Connected { get; }
        public abstract void Connect(EndPointInfo endPointInfo);
        public abstract void Disconnect();
        public abstract void Send(byte[] data);
        /// <summary>
        /// The timeout overload is extra to IComEndPoint, so callers holding only the interface
        /// reach just Send(byte[]).
        /// </summary>
        public abstract void Send(byte[] data, int timeout);

        /// <summary>
        /// The base part only drops the blocking-read buffer; an override adds any device-side
        /// flushing and must call this to keep that behaviour.
        /// </summary>
        public virtual void FlushReceiveBuffers()
        {
            ClearDataBuffer();
        }

        /// <summary>
        /// Blocks until numBytes received bytes are available and returns them in arrival order.
        /// </summary>
        public byte[] Read(int numBytes)
        {
            return _dataBuffer.Read(numBytes);
        }

        public virtual void Dispose()
        {
        }

        protected void PreConnect(EndPointInfo endPointInfo)
        {
            ClearDataBuffer();
        }

        protected void PostConnect(EndPointInfo endPointInfo)
        {
            // With no subscribers the null-conditional call does nothing, so connecting without a
            // listener is not an error.
            DeviceStateChanged?.Invoke(this, new DeviceStateChangedArgs(DeviceStateChangedArgs.DeviceState.Connected));
        }

        protected void PreDisconnect()
        {
        }

        protected void PostDisconnect()
        {
            DeviceStateChanged?.Invoke(this, new DeviceStateChangedArgs(DeviceStateChangedArgs.DeviceState.Disconnected));
        }

        protected void WriteToDataBuffer(byte[] data)
        {
            _dataBuffer.Write(data);
        }

        /// <summary>
        /// The slice is copied into its own array, so the caller may reuse buffer right away
        /// without changing bytes already queued.
        /// </summary>
        protected void WriteToDataBuffer(byte[] buffer, int offset, int count)
        {
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            _dataBuffer.Write(data);
        }

        protected void ClearDataBuffer()
        {
            _dataBuffer = new BufferedData();
        }

        /// <summary>
        /// The sender is passed through unchanged rather than replaced by this, so a subclass can
        /// raise the event on behalf of another object.
        /// </summary>
        protected void OnDataAvailable(object sender, EndPointDataAvailableEventArgs e)
        {
            DataAvailable?.Invoke(sender, e);
        }
    }
}
