/*
 * Connects to a remote Bluetooth serial-port service through InTheHand.Net's BluetoothClient and
 * reports link loss itself. Connect parses the connection string as an address, opens the stream
 * and starts a receive thread, which feeds the data buffer and raises DataAvailable on the thread
 * pool. When a write or a read fails, the class raises StateChanged with DeviceRemoval, calls
 * Disconnect, and logs any failure in that handling instead of throwing it. Disconnect always
 * closes the client and drops the stream before stopping the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// The attribute strings name the static members below and must be kept in step with them.
    /// </summary>
    [EndPoint.ConfigSectionNameAttribute("endPoints/SolneraBluetoothEndPoint")]
    [EndPoint.QueryLocationAttribute("GetDeviceLocations")]
    [EndPoint.QueryEndPointInfoAttribute("GetEndPointInfo")]
    [EndPoint.StateChangeEventAttribute("StateChanged")]
    public class SolneraBluetoothEndPoint : BaseEndPoint
    {
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        /// <summary>
        /// Closed by Disconnect; Connect replaces a client that is not connected.
        /// </summary>
        private BluetoothClient client = new BluetoothClient();
        private BluetoothEndPoint ep;
        /// <summary>
        /// The Serial Port Profile service UUID is requested on every connect.
        /// </summary>
        private Guid serviceClass = BluetoothService.SerialPort;
        private Stream ioStream;
        private Thread rxThread;

        public override bool Connected
        {
            get
            {
                return client.Connected;
            }
        }


        #region IEndPoint Members

        public override void Connect(EndPointInfo endPointInfo)
        {
            this.PreConnect(endPointInfo);
            // A client that is null or not connected, such as one closed by Disconnect, is
            // replaced with a new one before connecting.
            if (client == null || !client.Connected)
                client = new BluetoothClient();

            // ep is built on each Connect, from the connection string passed.
            ep = new BluetoothEndPoint(BluetoothAddress.Parse(endPointInfo.ConnectionString), this.serviceClass);
            
            client.Connect(ep);
            // The stream must exist before the receive thread starts, because receive flushes and
            // reads it straight away.
            ioStream = client.GetStream();

            rxThread = new Thread(receive);
            rxThread.Start();
        }

        public override void Disconnect()
        {
            // Closing the client makes a blocked Read in the receive thread fail, which ends its
            // loop.
            client.Close();
            // After Disconnect, FlushReceiveBuffers and Send find no stream until the next
            // Connect.
            ioStream = null;
            // Only a thread started by Connect is aborted and joined; rxThread is cleared so that
            // a repeated Disconnect skips this step.
            if (rxThread != null)
            {
                rxThread.Abort();
                rxThread.Join();
                rxThread = null;
            }
        }

        public override void FlushReceiveBuffers()
        {
            // The Flush call acts on the stream opened by Connect.
            this.ioStream.Flush();
        }

        /// <summary>
        /// A failed write raises DeviceRemoval, disconnects and is rethrown to the caller.
        /// </summary>
        public override void Send(byte[] data)
        {
            try
            {
                ioStream.Write(data, 0, data.Length);
            }
            catch
            {
                try
                {
                    Log.GetComLog().Log(NLog.LogLevel.Debug, () => "SolneraBluetoothEndPoint send failed, disconnecting.");

                    // The address connected to is used, as the remote endpoint can fail once the
                    // link is gone.
                    var deviceLocation = ep.Address.ToString();
                    OnStateChanged(typeof(SolneraBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval, SolneraBluetoothEndPoint.GetEndPointInfo(deviceLocation, new Dictionary<string, string>()), this));
                    Disconnect();
                }
                catch (Exception e)
                {
                    // A failure while reporting or disconnecting is only logged, so the original
                    // write exception is still the one rethrown below.
                    Log.GetComLog().Log(NLog.LogLevel.Debug, () => e.Message);
                }
                throw;
            }
        }

        public override void Send(byte[] data, int timeout)
        {
            // The timeout is not used; this is the same as Send(data).
            Send(data);
        }

        #endregion

        public static EndPointInfo GetEndPointInfo(string location, Dictionary<string, string> args)
        {
            return new EndPointInfo(location, null);
        }

        public static IList<EndPointInfo> GetDeviceLocations()
        {
            List<EndPointInfo> locations = new List<EndPointInfo>();

            try
            {
                var bluetoothClient = new BluetoothClient();
                // Discovery blocks until the inquiry ends; each device found gives its address as
                // the connection string that Connect later parses, together with its name.
                BluetoothDeviceInfo[] devices = bluetoothClient.DiscoverDevices();

                foreach (BluetoothDeviceInfo info in devices)
                {
                    locations.Add(new EndPointInfo(info.DeviceAddress.ToString(), info.DeviceName));
                }
            }
            catch (Exception e)
            {
                Log.GetComLog().Log(NLog.LogLevel.Debug, () => "SolneraBluetoothEndPoint GetDeviceLocations fail.");
                Log.GetComLog().Log(NLog.LogLevel.Debug, () => e.Message);
            }

            return locations;
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            StateChanged?.Invoke(sender, e);
        }

        void receive()
        {
            // One Read returns at most 512 bytes, and this buffer is reused across reads.
            byte[] buffer = new byte[512];

            ioStream.Flush();

            try
            {
                // The thread checks its own state while it is running, so in practice the loop is
                // left through an exception: a failed read, end of stream, or the abort from
                // Disconnect.
                while (!(Thread.CurrentThread.ThreadState == ThreadState.WaitSleepJoin))
                {
                    int bytesRead = ioStream.Read(buffer, 0, 512);
                    // Zero bytes means the remote device closed the link: end as on a read failure.
                    if (bytesRead == 0)
                        throw new EndOfStreamException();
                    WriteToDataBuffer(buffer, 0, bytesRead);
                    // The bytes are copied because the next Read overwrites buffer before the
                    // queued handler may have run.
                    byte[] data = new byte[bytesRead];
                    Array.Copy(buffer, data, bytesRead);
                    // Handlers run on pool threads, so two DataAvailable events can overlap or be
                    // delivered out of read order.
                    ThreadPool.QueueUserWorkItem(delegate (object state)
                    {
                        OnDataAvailable(this, new EndPointDataAvailableEventArgs(data));
                    });
                }
            }
            catch
            {
                try
                {
                    Log.GetComLog().Log(NLog.LogLevel.Debug, () => "SolneraBluetoothEndPoint receive failed, disconnecting.");

                    // Unlike Send, this takes the address from the client's remote endpoint; if
                    // that lookup throws, the inner catch logs it, and neither StateChanged nor
                    // Disconnect runs.
                    var deviceLocation = client.RemoteEndPoint.Address.ToString();
                    OnStateChanged(typeof(SolneraBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval, SolneraBluetoothEndPoint.GetEndPointInfo(deviceLocation, new Dictionary<string, string>()), this));
                    Disconnect();
                }
                catch (Exception e)
                {
                    // Errors in this handling are logged and swallowed, so the receive thread ends
                    // without throwing.
                    Log.GetComLog().Log(NLog.LogLevel.Debug, () => e.Message);
                }
            }
        }
    }
}
