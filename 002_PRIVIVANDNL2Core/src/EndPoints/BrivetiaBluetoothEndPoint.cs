#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

using NLog;
using System.Threading;
using System.Windows.Forms;

#endregion

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// Bluetooth serial-port endpoint. The address in the connection string is opened through
    /// 32feet.NET, and a background thread reads incoming data.
    /// </summary>
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.ConfigSectionName("endPoints/BrivetiaBluetoothEndPoint")]
    public class BrivetiaBluetoothEndPoint : BaseEndPoint
    {
        #region Private Members

        private BluetoothClient client = new BluetoothClient();
        private BluetoothEndPoint ep;
        private Stream ioStream;
        private Thread rxThread;
        /// <summary>
        /// The standard Serial Port Profile service class, which the device has to offer.
        /// </summary>
        private Guid serviceClass = InTheHand.Net.Bluetooth.BluetoothService.SerialPort;

        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        #endregion

        #region IComEndPoint Members

        public override void Connect(EndPointInfo endPointInfo)
        {
            PreConnect(endPointInfo);
            // Disconnect sets client to null, so a fresh client is created for each reconnect.
            if (client == null)
                client = new BluetoothClient();

            // The endpoint is built on each Connect, so a later Connect goes to the address it is given.
            ep = new BluetoothEndPoint(BluetoothAddress.Parse(endPointInfo.ConnectionString), serviceClass);

            client.Connect(ep);
            ioStream = client.GetStream();
            rxThread = new Thread(new ThreadStart(receive));
            rxThread.Start();

        }

        public override void Disconnect()
        {
            // client is already null when the receive loop disconnected on its own.
            client?.Close();
            client = null;
            ioStream = null;

            //Clean-up any prior threads before moving on.
            if (rxThread != null)
            {
                // Thread.Abort raises ThreadAbortException in the blocked Read. The receive loop's
                // catch then reports removal and calls Disconnect again.
                rxThread.Abort();
                rxThread.Join(); //This makes this method not return until the thread is complete
                rxThread = null;
            }
        }

        public override void FlushReceiveBuffers()
        {
            ioStream.Flush();
        }

        public override bool Connected
        {
            get { return client != null && client.Connected; }
        }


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
                    Log.GetComLog().Log(LogLevel.Debug, () => "BrivetiaBluetoothEndPoint send failed, disconnecting.");
                    // The address connected to is used, as the socket may already be gone.
                    string location = ep.Address.ToString();
                    OnStateChanged(typeof(BrivetiaBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval,
                        GetEndPointInfo(location, new Dictionary<string, string>()), this));
                    Disconnect();
                }
                catch (Exception e) { Log.GetComLog().Log(LogLevel.Debug, () => e.Message); }
                throw;
            }
        }

        public override void Send(byte[] data, int timeout)
        {
            Send(data);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// The args are ignored, and the connection string is the Bluetooth address text.
        /// </summary>
        public static EndPointInfo GetEndPointInfo(string location, Dictionary<string, string> args)
        {
            return new EndPointInfo(location, null);
        }

        /// <summary>
        /// Discovery is a blocking inquiry. On any failure the devices found so far are dropped and
        /// an empty list is returned, never null.
        /// </summary>
        public static IList<EndPointInfo> GetDeviceLocations()
        {
            List<EndPointInfo> endPoints = new List<EndPointInfo>();

            try
            {
                //Initialize a new BluetoothClient instance.
                var bluetoothClient = new BluetoothClient();

                //Discover Bluetooth devices in range.
                var peers = bluetoothClient.DiscoverDevices();

                foreach (var peer in peers)
                {
                    //Add the address and name of the Bluetooth device.
                    endPoints.Add(new EndPointInfo(peer.DeviceAddress.ToString(), peer.DeviceName));
                }
            }
            catch (Exception e)
            {
                Log.GetComLog().Log(LogLevel.Debug, () => "BrivetiaBluetoothEndPoint GetDeviceLocations fail.");
                Log.GetComLog().Log(LogLevel.Debug, () => e.Message);
            }
            return endPoints;
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            EndPoint.EndPointStateChangeDelegate h = StateChanged;
            if (h != null)
                h(sender, e);
        }

        /// <summary>
        /// Read-loop body of rxThread. It ends only by exception, or when the thread is in
        /// WaitSleepJoin at the moment the loop condition is checked.
        /// </summary>
        private void receive()
        {
            byte[] buffer = new byte[512];

            //Flush anything we may have used
            ioStream.Flush();
            try
            {
                while (Thread.CurrentThread.ThreadState != ThreadState.WaitSleepJoin)
                {
                    // Read blocks until data arrives. A return of 0 (stream closed) ends the loop as
                    // a read failure does.
                    int bytesRead = ioStream.Read(buffer, 0, 512);
                    if (bytesRead == 0)
                        throw new EndOfStreamException();

                    WriteToDataBuffer(buffer, 0, bytesRead);

                    //Make a copy of the data so that the thread doesn't have access to the original buffer
                    //as this would cause issues with threading.
                    byte[] bufferCopy = new byte[bytesRead];
                    Array.Copy(buffer, bufferCopy, bytesRead);

                    // Each chunk is raised on the thread pool, so listeners may receive chunks out
                    // of order and at the same time.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(state => OnDataAvailable(this, new EndPointDataAvailableEventArgs(bufferCopy))));
                }
            }
            catch
            {
                try
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => "BrivetiaBluetoothEndPoint receive failed, disconnecting.");
                    string location = client.RemoteEndPoint.Address.ToString();
                    OnStateChanged(typeof(BrivetiaBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval,
                        GetEndPointInfo(location, new Dictionary<string, string>()), this));
                    Disconnect();
                }
                catch (Exception e) { Log.GetComLog().Log(LogLevel.Debug, () => e.Message); }
            }
        }
        #endregion
    }
}
