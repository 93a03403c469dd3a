/*
 * Exposes one WinUSB device interface class as an endpoint, found through the static members named
 * in its attributes. The static constructor hooks WinUSB device-change notifications for the class
 * GUID. Connect opens the device and records the instance in a static map keyed by connection
 * string, and Dispose removes that entry. A notification with this GUID is matched by its
 * lower-cased device path against the map and raised through StateChanged, with the open instance
 * when one is found and null otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using NLog;
using static PRIVIVAN.Win32.NativeAPI.User32;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// The strings in these attributes refer to the static members below by name and must stay in
    /// step with them.
    /// </summary>
    [EndPoint.ConfigSectionNameAttribute("endPoints/JLGDMEndPoint")]
	[EndPoint.QueryLocationAttribute("GetDeviceLocations")]
	[EndPoint.QueryEndPointInfoAttribute("GetEndPointInfo")]
    [EndPoint.StateChangeEventAttribute("StateChanged")]
    public class JLGDMEndPoint : WinUSB
    {
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        /// <summary>
        /// The class GUID drives the base constructor, GetAvailableEndPoints and the filter in
        /// DeviceMatch.
        /// </summary>
        private static readonly Guid _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF867}".ToLower());
        private EndPointInfo _endPointInfo = null;
        /// <summary>
        /// Shared by all instances: each open endpoint is stored under its connection string,
        /// compared case-sensitively.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices = new Dictionary<string, IComEndPoint>();

        public JLGDMEndPoint() : base(_deviceClassGuid) { }

        static JLGDMEndPoint()
        {
            // The static constructor runs once, before first use of the type, so removal and
            // arrival notifications are routed here even when nothing is connected.
            WinUSB.DeviceChanged += JLGDMEndPoint_DeviceChanged;
            ListenForDeviceChanged(_deviceClassGuid);
        }

        #region IEndPoint Members

        public override void Connect(EndPointInfo devInfo)
        {
            this.PreConnect(devInfo);
            base.Connect(devInfo);

            this._endPointInfo = devInfo;
            this.PostConnect(devInfo);
            // A duplicate connection string makes Add throw; the entry is written only after
            // base.Connect and PostConnect succeed.
            _connectedDevices.Add(devInfo.ConnectionString, this);

            Log.GetLibLog().Debug($"Connecting to endpoint [{typeof(JLGDMEndPoint).ToString()}]. EndPointInfo: {devInfo.ToString()}");
        }

        public override void Disconnect()
        {
            base.Disconnect();
            // Dispose runs while _endPointInfo is still set, so it can find and remove the map
            // entry; the field is cleared after the log line.
            Dispose();
            Log.GetLibLog().Debug($"Disconnecting from endpoint [{typeof(JLGDMEndPoint).ToString()}]. EndPointInfo: {_endPointInfo.ToString()}");
            _endPointInfo = null;
        }

        public override void Dispose()
        {
            if (_endPointInfo != null && _connectedDevices.ContainsKey(_endPointInfo.ConnectionString))
                _connectedDevices.Remove(_endPointInfo.ConnectionString);

            base.Dispose();
        }

        public override void Send(byte[] data)
        {
            base.Send(data);
            // The hex text is built only if the com logger writes at Trace level.
            Log.GetComLog().Log(LogLevel.Trace, () => $"EndPoint Tx: {Utility.ToHexString(data)}");
        }

        /// <summary>
        /// The timeout is ignored, and nothing is trace-logged.
        /// </summary>
        public override void Send(byte[] data, int timeout)
        {
            base.Send(data);
        }

        /// <summary>
        /// There is nothing to flush for this endpoint, so the method does nothing.
        /// </summary>
        public override void FlushReceiveBuffers()
        {
        }

        #endregion

        public static IList<EndPointInfo> GetDeviceLocations()
        {
            return GetAvailableEndPoints(_deviceClassGuid);
        }

        public static EndPointInfo GetEndPointInfo(string location, Dictionary<string, string> args)
        {
            return new EndPointInfo(location, null);
        }

        private static bool DeviceMatch(DEV_BROADCAST_DEVICEINTERFACE devInt, out IComEndPoint endPoint)
        {
            endPoint = null;
            var matched = false;

            if (devInt.dbcc_classguid == _deviceClassGuid)
            {
                // A matching class GUID is enough to return true, even when no instance opened
                // this device.
                matched = true;
                // The lookup needs the stored connection string in lower case; for example, a key
                // stored with upper-case letters never matches, and endPoint stays null.
                var devicePath = devInt.dbcc_name.ToLower();
                if (_connectedDevices.ContainsKey(devicePath))
                    endPoint = _connectedDevices[devicePath];
            }

            return matched;
        }

        private static void JLGDMEndPoint_DeviceChanged(EndPoint.EndPointStateChangeReason reason, DEV_BROADCAST_DEVICEINTERFACE devInt)
        {
            // The reported location is the device path, lower-cased.
            if (DeviceMatch(devInt, out var endPoint))
                OnStateChanged(typeof(JLGDMEndPoint), new EndPoint.EndPointStateChangeArg(reason, GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>()), endPoint));
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            StateChanged?.Invoke(sender, e);
        }
    }
}
