/*
 * Opens a WinUSB device by its path, writes frames to it with WritePipe, and runs a background
 * thread that reads bulk transfers with a 100 ms timeout. Each transfer is copied into a new
 * array, which goes both to the base receive buffer and out through DataAvailable. A static
 * constructor subscribes once to the device manager's notifications and turns them into the static
 * DeviceChanged event with an arrival or removal reason. Close is shared by Disconnect, Dispose
 * and the read thread's IOException path. Only Disconnect and the read failure raise
 * PostDisconnect; Dispose closes silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PRIVIVAN.Win32.NativeAPI;
using PRIVIVAN.Win32.WinUSB.Common;
using WinUSBDevice = PRIVIVAN.Win32.WinUSB.WinUSBDevice;
using DeviceManager = PRIVIVAN.Win32.WinUSB.DeviceManager;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// devInt carries only the interface class GUID and the device path copied from the
    /// notification.
    /// </summary>
    public delegate void DeviceChangedDelegate(EndPoint.EndPointStateChangeReason reason, User32.DEV_BROADCAST_DEVICEINTERFACE devInt);

    /// <summary>
    /// Endpoint over a WinUSB device of one device interface class. The connection string is the
    /// device path. A read thread takes one adapter frame per bulk IN transfer and raises
    /// DataAvailable with it.
    /// </summary>
    public class WinUSB : BaseEndPoint
    {
        /// <summary>
        /// The read timeout bounds how long the loop takes to notice _reading going false; Close
        /// waits up to 2 * 100 + 1000 = 1200 ms for it.
        /// </summary>
        private const int ReadTimeout = 100;
        /// <summary>
        /// Size of the reusable read buffer, and so the largest frame one read can hand on.
        /// </summary>
        private const int MaxTransfer = 8192;

        private WinUSBDevice _device;
        private Thread _readThread;
        /// <summary>
        /// Volatile because Close writes it on the caller's thread while ReadLoop reads it on the
        /// read thread.
        /// </summary>
        private volatile bool _reading;
        /// <summary>
        /// Kept in a field so that Connect can apply the chosen policy to a device opened later.
        /// </summary>
        private bool _pipeAutoClearStall = true;

        static WinUSB()
        {
            DeviceManager.DeviceNotification += DeviceManager_DeviceNotification;
        }

        /// <summary>
        /// The subclass's device interface class; the device itself is opened by its path.
        /// </summary>
        public WinUSB(Guid deviceClass)
        {
        }

        /// <summary>
        /// Device arrival and removal of every interface class registered with ListenForDeviceChanged.
        /// </summary>
        public static event DeviceChangedDelegate DeviceChanged;

        public bool PipeAutoClearStall
        {
            get { return _pipeAutoClearStall; }
            set
            {
                _pipeAutoClearStall = value;
                // A local copy, so a concurrent Close that nulls _device cannot make the check and
                // the call see different objects.
                WinUSBDevice device = _device;
                if (device != null && device.IsOpen)
                    device.SetPipePolicy(PipePolicy.AutoClearStall, value);
            }
        }

        public static void ListenForDeviceChanged(Guid deviceClass)
        {
            DeviceManager.RegisterForNotification(deviceClass);
        }

        /// <summary>
        /// The present devices of the class; the connection string is the lower-cased device path.
        /// </summary>
        public static IList<EndPointInfo> GetAvailableEndPoints(Guid deviceClass)
        {
            List<EndPointInfo> list = new List<EndPointInfo>();
            foreach (string path in DeviceManager.GetDevicePaths(deviceClass))
                list.Add(new EndPointInfo(path.ToLower(), null));
            return list;
        }

        private static void DeviceManager_DeviceNotification(bool arrival, Guid interfaceClass, string devicePath)
        {
            User32.DEV_BROADCAST_DEVICEINTERFACE devInt = new User32.DEV_BROADCAST_DEVICEINTERFACE();
            devInt.dbcc_classguid = interfaceClass;
            devInt.dbcc_name = devicePath;
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            DeviceChangedDelegate handler = DeviceChanged;
            if (handler != null)
                handler(arrival ? EndPoint.EndPointStateChangeReason.DeviceArrival : EndPoint.EndPointStateChangeReason.DeviceRemoval, devInt);
        }

        public override bool Connected
        {
            get
            {
                WinUSBDevice device = _device;
                return device != null && device.IsOpen;
            }
        }

        public override void Connect(EndPointInfo endPointInfo)
        {
            // A second Connect throws instead of opening another device and leaving the first
            // device and its read thread running.
            if (Connected)
                throw new InvalidOperationException("Already connected.");
            WinUSBDevice device = WinUSBDevice.Open(endPointInfo.ConnectionString);
            // The pipe policy is set before the read thread starts, so every read runs under it.
            device.SetPipePolicy(PipePolicy.AutoClearStall, _pipeAutoClearStall);
            _device = device;
            _reading = true;
            _readThread = new Thread(ReadLoop);
            _readThread.IsBackground = true;
            _readThread.Name = "WinUSB read";
            // The device goes in as thread state, so the loop keeps reading the device it was
            // started for even after _device is replaced or cleared.
            _readThread.Start(device);
        }

        public override void Disconnect()
        {
            // PostDisconnect fires only when something was actually open, so calling Disconnect
            // twice raises Disconnected once.
            if (Close())
                PostDisconnect();
        }

        public override void Send(byte[] data)
        {
            WinUSBDevice device = _device;
            if (device == null)
                throw new IOException("Not connected.");
            device.WritePipe(data);
        }

        /// <summary>
        /// The timeout is not used; this behaves exactly like Send(data).
        /// </summary>
        public override void Send(byte[] data, int timeout)
        {
            Send(data);
        }

        /// <summary>
        /// Dispose closes without raising DeviceStateChanged, unlike Disconnect.
        /// </summary>
        public override void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Stops the read thread and closes the device; false when nothing was open.
        /// </summary>
        private bool Close()
        {
            WinUSBDevice device = _device;
            // _device is cleared and _reading dropped before disposing, so Connected turns false
            // at once. The read loop's catch then finds _device != device and does not report a
            // second disconnect.
            _device = null;
            _reading = false;
            if (device == null)
                return false;
            device.Dispose();
            Thread reader = _readThread;
            _readThread = null;
            // When Close runs on the read thread itself (the IOException path), a self-join would
            // never return, so the join is skipped; otherwise it is bounded.
            if (reader != null && reader != Thread.CurrentThread)
                reader.Join(2 * ReadTimeout + 1000);
            return true;
        }

        private void ReadLoop(object state)
        {
            WinUSBDevice device = (WinUSBDevice)state;
            byte[] buffer = new byte[MaxTransfer];
            while (_reading)
            {
                int n;
                try
                {
                    n = device.ReadPipe(buffer, ReadTimeout);
                }
                catch (IOException)
                {
                    // The device went away while open: report it as disconnected.
                    if (_reading && _device == device && Close())
                        PostDisconnect();
                    // The loop ends after any read failure; a new Connect starts a new thread.
                    return;
                }
                // A zero or negative count means the read timed out with nothing received; the
                // loop just re-checks _reading.
                if (n <= 0)
                    continue;
                // A fresh array per frame, because buffer is overwritten on the next read while
                // handlers may keep the array they got.
                byte[] frame = new byte[n];
                Array.Copy(buffer, frame, n);
                try
                {
                    // A throwing handler is logged instead of ending the read thread, so one
                    // faulty subscriber does not stop reception.
                    WriteToDataBuffer(frame);
                    OnDataAvailable(this, new EndPointDataAvailableEventArgs(frame));
                }
                catch (Exception ex)
                {
                    Log.GetLibLog().LogException(NLog.LogLevel.Error, "WinUSB receive handler failed", ex);
                }
            }
        }
    }
}
