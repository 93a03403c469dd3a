/*
 * Connects to a remote Bluetooth serial-port service through InTheHand.Net's BluetoothClient and
 * exposes its stream as an endpoint. Connect parses the connection string as a Bluetooth address,
 * opens the client's stream and starts a dedicated receive thread. That thread passes each read to
 * the data buffer and raises DataAvailable on the thread pool. Send writes straight to the same
 * stream. Disconnect closes the client so the blocked read ends, then aborts and joins the thread.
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
    [EndPoint.ConfigSectionNameAttribute("endPoints/AC_BluetoothEndPoint")]
	[EndPoint.QueryLocationAttribute("GetDeviceLocations")]
	[EndPoint.QueryEndPointInfoAttribute("GetEndPointInfo")]
    [EndPoint.StateChangeEventAttribute("StateChanged")]
    public class AC_BluetoothEndPoint : BaseEndPoint
    {
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        /// <summary>
        /// One client per connection. Connect replaces a client that is not connected, so Connect
        /// can be repeated on the same instance after Disconnect.
        /// </summary>
        private BluetoothClient client = new BluetoothClient();
        private BluetoothEndPoint ep;
        /// <summary>
        /// The service UUID requested on connect is the standard Serial Port Profile.
        /// </summary>
        private Guid serviceClass = BluetoothService.SerialPort;
        private Stream ioStream;
        private Thread rxThread;

        public override bool Connected
        {
            get
            {
                return this.client.Connected;
            }
        }

        #region IEndPoint Members

        public override void Connect(EndPointInfo endPointInfo)
        {
            this.PreConnect(endPointInfo);
            // The connection string must be Bluetooth address text, such as the addresses
            // GetDeviceLocations returns; Parse throws otherwise.
            this.ep = new BluetoothEndPoint(BluetoothAddress.Parse(endPointInfo.ConnectionString), this.serviceClass);
            if (!this.client.Connected)
                this.client = new BluetoothClient();
            this.client.Connect(this.ep);
            // ioStream must be set before the thread starts, because receive flushes and reads it
            // at once.
            this.ioStream = this.client.GetStream();

            // A new thread is started on each Connect; Disconnect uses a non-null rxThread to know
            // that a thread needs stopping.
            rxThread = new Thread(receive);
            rxThread.Start();
        }

        public override void Disconnect()
        {
            // With no receive thread, Disconnect does nothing, and the client is left as it is.
            if (rxThread != null)
            {
                // Closing first makes the blocking Read fail, so the loop ends; Abort and Join
                // then make sure the thread has finished before rxThread is cleared.
                this.client.Close();

                rxThread.Abort();
                rxThread.Join();
                rxThread = null;
            }
        }

        public override void FlushReceiveBuffers()
        {
            this.ioStream.Flush();
        }

        /// <summary>
        /// A write failure closes the client and is then rethrown to the caller.
        /// </summary>
        public override void Send(byte[] data)
        {
            try
            {
                ioStream.Write(data, 0, data.Length);
            }
            catch
            {
                this.client.Close();
                throw;
            }
        }

        public override void Send(byte[] data, int timeout)
        {
            // The timeout is not used; this behaves exactly like Send(data).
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
            BluetoothClient client = new BluetoothClient();
            // Discovery blocks the caller until the inquiry ends; each device found yields its
            // address as the connection string, together with its name.
            BluetoothDeviceInfo[] devices = client.DiscoverDevices();
            foreach (BluetoothDeviceInfo info in devices)
            {
                locations.Add(new EndPointInfo(info.DeviceAddress.ToString(), info.DeviceName));
            }

            return locations;
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            StateChanged?.Invoke(sender, e);
        }

        void receive()
        {
            // One Read returns at most 512 bytes, and this buffer is reused for every read.
            byte[] buffer = new byte[512];

            this.ioStream.Flush();

            try
            {
                // The thread checks its own state while it is running, so in practice the loop is
                // left through an exception: a failed read, end of stream, or the abort from
                // Disconnect.
                while(!(Thread.CurrentThread.ThreadState == ThreadState.WaitSleepJoin))
                {
                    int bytesRead = this.ioStream.Read(buffer, 0, 512);
                    // Zero bytes means the remote device closed the link: end as on a read failure.
                    if (bytesRead == 0)
                        throw new EndOfStreamException();
                    this.WriteToDataBuffer(buffer, 0, bytesRead);
                    // The bytes are copied because the next Read overwrites buffer while the
                    // queued handler may not have run yet.
                    byte[] data = new byte[bytesRead];
                    Array.Copy(buffer, data, bytesRead);
                    // Handlers run on pool threads, so two DataAvailable events can overlap or
                    // arrive in a different order from the reads.
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        this.OnDataAvailable(this, new EndPointDataAvailableEventArgs(data));
                    });
                }
            }
            catch
            {
                // Every exit closes the client, so Connected turns false; a ThreadAbortException
                // caught here is raised again when the catch ends.
                this.client.Close();
            }
        }
    }
}
