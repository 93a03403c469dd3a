using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Permissions;
using NLog;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// Bluetooth endpoint that opens a serial-port service link to one adapter and reads it on a
    /// dedicated thread. The attribute strings name the config section and static members that are
    /// looked up by name.
    /// </summary>
    [EndPoint.ConfigSectionName("endPoints/RensarenBluetoothEndPoint")] // must match app.config file
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")] // must match function name(s) below
    [EndPoint.QueryLocation("GetDeviceLocations")] // must match function name(s) below
    [EndPoint.StateChangeEvent("StateChanged")] // must match function name(s) below
    public class RensarenBluetoothEndPoint : BaseEndPoint
    {

        #region Private Members

        /// <summary>
        /// The client is created up front so Connected can be read before any Connect call.
        /// </summary>
        private InTheHand.Net.Sockets.BluetoothClient client = new InTheHand.Net.Sockets.BluetoothClient();
        private InTheHand.Net.BluetoothEndPoint ep;
        /// <summary>
        /// The link always targets the serial-port service class on the remote device.
        /// </summary>
        private Guid serviceClass = InTheHand.Net.Bluetooth.BluetoothService.SerialPort;

        private System.IO.Stream ioStream;
        private Thread rxThread;

        /// <summary>
        /// Static, so handlers hear about every instance of this endpoint type, not just one
        /// connection.
        /// </summary>
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;

        #endregion

        #region Public Methods

        public RensarenBluetoothEndPoint()
        {
            
        }

        override public bool Connected
        {
            get { return client.Connected; }
        }

        /// <summary>
        /// ConnectionString must be a Bluetooth address that BluetoothAddress.Parse accepts, or
        /// Parse throws before any link is opened.
        /// </summary>
        override public void Connect(EndPointInfo endPointInfo)
        {
            PreConnect(endPointInfo);

            // A client closed by Disconnect cannot connect again, so it is replaced.
            if (client == null || !client.Connected)
                client = new InTheHand.Net.Sockets.BluetoothClient();

            // ep is built on each Connect, from the endPointInfo passed.
            ep = new InTheHand.Net.BluetoothEndPoint(InTheHand.Net.BluetoothAddress.Parse(endPointInfo.ConnectionString), serviceClass);

            client.Connect(ep);
            // The stream must exist before the receive thread starts, because receive uses it at
            // once.
            ioStream = client.GetStream();            

            rxThread = new Thread(receive);
            rxThread.Start();

        }

        /// <summary>
        /// The client is closed before the thread is aborted, which makes a blocked Read on the
        /// thread fail instead of waiting forever.
        /// </summary>
        override public void Disconnect()
        {
            // After this Connected reports false; Send or FlushReceiveBuffers before the next
            // Connect finds ioStream null.
            client.Close();
            ioStream = null;

            if( rxThread != null)
            {
                rxThread.Abort();
                rxThread.Join();
                rxThread = null;
            }
        }

        override public void FlushReceiveBuffers()
        {
            ioStream.Flush();
        }

        /// <summary>
        /// A write failure is taken to mean the adapter is gone: a DeviceRemoval state change is
        /// raised, then the link is torn down, and the failure is rethrown to the caller.
        /// </summary>
        override public void Send(byte[] data)
        {
            try
            {               
                ioStream.Write(data, 0, data.Length);                
            }
            catch
            {
                try
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => { return "RensarenBluetoothEndPoint send failed, disconnecting."; });
                    // The address connected to is used, as the socket may already be gone.
                    string location = ep.Address.ToString();

                    // the endpoint sensed a write error. Assume the end point is gone and disconnect
                    OnStateChanged(typeof(RensarenBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval, GetEndPointInfo(location, new Dictionary<string, string>()), this));
                    Disconnect();
                }
                catch(Exception e)
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => { return e.Message; });
                }
                throw;
            }
        }

        /// <summary>
        /// The timeout is ignored and the write blocks like the plain overload.
        /// </summary>
        override public void Send(byte[] data, int timeout)
        {
            Send(data);
        }

        /// <summary>
        /// The args dictionary is not used. The location becomes the connection string, with no
        /// name.
        /// </summary>
        public static EndPointInfo GetEndPointInfo(string location, Dictionary<string, string> args)
        {   
            return new EndPointInfo(location, null);
        }

        /// <summary>
        /// Runs a Bluetooth inquiry, which can take several seconds. On any failure it logs and
        /// returns whatever was found up to that point, possibly an empty list.
        /// </summary>
        public static IList<EndPointInfo> GetDeviceLocations()
        {
            IList<EndPointInfo> locations = new List<EndPointInfo>();

            try
            {
                InTheHand.Net.Sockets.BluetoothClient cli = new InTheHand.Net.Sockets.BluetoothClient();
                InTheHand.Net.Sockets.BluetoothDeviceInfo[] peers = cli.DiscoverDevices();
                

                foreach (InTheHand.Net.Sockets.BluetoothDeviceInfo peer in peers)
                {
                   
                    // The device address string is the connection string that Connect later
                    // parses.
                    locations.Add(new EndPointInfo(peer.DeviceAddress.ToString(),peer.DeviceName));
                }
            }
            catch (Exception e)
            {
                Log.GetComLog().Log(LogLevel.Debug, () => { return "RensarenBluetoothEndPoint GetDeviceLocations fail."; });
                Log.GetComLog().Log(LogLevel.Debug, () => { return e.Message; });
            }


            return locations;

        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            if (StateChanged != null)
                StateChanged(sender, e);
        }

        /// <summary>
        /// Receive loop. Each chunk goes to the shared data buffer and also to a thread-pool
        /// callback that gets its own copy.
        /// </summary>
        private void receive()
        {
           
            byte[] buffer = new byte[512];
            
            ioStream.Flush();


            try
            {
                // The loop normally ends when Read throws after Disconnect closes the client, or
                // when the thread is aborted.
                while (Thread.CurrentThread.ThreadState != ThreadState.WaitSleepJoin) 
                {

                    // Read blocks until data arrives. nBytes is at most 512.
                    int nBytes = ioStream.Read(buffer, 0, 512);
                    // 0 means the remote device closed the stream: end as on a read failure.
                    if (nBytes == 0)
                        throw new System.IO.EndOfStreamException();

                    // Add the data to the internal buffer that waiting threads will try to read
                    WriteToDataBuffer(buffer, 0, nBytes);

                    // Notify any receiving threaded callback functions registered
                    byte[] data = new byte[nBytes];
                    // The copy keeps the callback's bytes from being overwritten by the next Read
                    // into the same buffer.
                    Array.Copy(buffer, data, nBytes);
                    ThreadPool.QueueUserWorkItem((state) => OnDataAvailable(this, new EndPointDataAvailableEventArgs(data)));


                }
            }
            catch
            {
                // A read failure raises DeviceRemoval and disconnects. Disconnect then aborts and
                // joins this same thread, so the abort ends the handler here.
                try
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => { return "RensarenBluetoothEndPoint receive failed, disconnecting."; });
                    string location = client.RemoteEndPoint.Address.ToString();

                    // the endpoint sensed a read error. Assume the end point is gone and disconnect
                    OnStateChanged(typeof(RensarenBluetoothEndPoint), new EndPoint.EndPointStateChangeArg(EndPoint.EndPointStateChangeReason.DeviceRemoval, GetEndPointInfo(location, new Dictionary<string, string>()), this));
                    Disconnect();
                }
                catch (Exception e)
                {
                    Log.GetComLog().Log(LogLevel.Debug, () => { return e.Message; });
                }
            }
        }

        #endregion

    }
}
