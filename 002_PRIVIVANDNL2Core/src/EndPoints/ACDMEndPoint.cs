/*
 * Exposes one WinUSB device interface class as an endpoint; the attributes name the static members
 * used to list devices, build endpoint info and raise state changes. The static constructor
 * subscribes to WinUSB device-change notifications for the class GUID. Each instance opened by
 * Connect is registered under its connection string in a shared static map, and Dispose removes
 * it. When a notification carries this class GUID, the lower-cased device path is looked up in
 * that map and StateChanged is raised with the open instance, or with null if none matches.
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
    /// These attribute strings name the static members below by text, so renaming
    /// GetDeviceLocations, GetEndPointInfo or StateChanged means changing the strings too.
    /// </summary>
    [EndPoint.ConfigSectionNameAttribute("endPoints/ACDMEndPoint")]
	[EndPoint.QueryLocationAttribute("GetDeviceLocations")]
	[EndPoint.QueryEndPointInfoAttribute("GetEndPointInfo")]
    [EndPoint.StateChangeEventAttribute("StateChanged")]
    public class ACDMEndPoint : WinUSB
    {
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        /// <summary>
        /// One class GUID is shared by the base constructor, device enumeration and the filter in
        /// DeviceMatch.
        /// </summary>
        private static readonly Guid _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF862}".ToLower());
        private EndPointInfo _endPointInfo = null;
        /// <summary>
        /// Static, so all instances share it: it maps a connection string to its open endpoint, and
        /// keys are compared exactly as stored.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices = new Dictionary<string, IComEndPoint>();

        public ACDMEndPoint() : base(_deviceClassGuid) { }

        static ACDMEndPoint()
        {
            // Runs once, before the type's first instance or static member is used, so
            // notifications are wired even before any device is connected.
            WinUSB.DeviceChanged += ACDMEndPoint_DeviceChanged;
            ListenForDeviceChanged(_deviceClassGuid);
        }

        #region IEndPoint Members

        public override void Connect(EndPointInfo devInfo)
        {
            this.PreConnect(devInfo);
            base.Connect(devInfo);
            this._endPointInfo = devInfo;
            this.PostConnect(devInfo);

            // Add throws if this connection string is already registered; registration happens
            // only after base.Connect and PostConnect return.
            _connectedDevices.Add(devInfo.ConnectionString, this);

            Log.GetLibLog().Debug($"Connecting to endpoint [{typeof(ACDMEndPoint).ToString()}]. EndPointInfo: {devInfo.ToString()}");
        }

        public override void Disconnect()
        {
            base.Disconnect();
            // Dispose removes the map entry while _endPointInfo is still set; the field is cleared
            // only after the log line has used it.
            Dispose();
            Log.GetLibLog().Debug($"Disconnecting from endpoint [{typeof(ACDMEndPoint).ToString()}]. EndPointInfo: {_endPointInfo.ToString()}");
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
            // The lambda defers building the hex string until the com logger actually writes at
            // Trace level.
            Log.GetComLog().Log(LogLevel.Trace, () => $"EndPoint Tx: {Utility.ToHexString(data)}");
        }

        /// <summary>
        /// The timeout is ignored, and unlike Send(data) nothing is trace-logged.
        /// </summary>
        public override void Send(byte[] data, int timeout)
        {
            base.Send(data);
        }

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
                // A GUID match alone returns true, so the event is also raised for devices of this
                // class that were never opened here.
                matched = true;
                // A connected endpoint is found only when its stored connection string equals this
                // lower-cased path; for example, a path registered with upper-case letters is not
                // found, and endPoint stays null.
                var devicePath = devInt.dbcc_name.ToLower();
                if (_connectedDevices.ContainsKey(devicePath))
                    endPoint = _connectedDevices[devicePath];
            }

            return matched;
        }

        private static void ACDMEndPoint_DeviceChanged(EndPoint.EndPointStateChangeReason reason, DEV_BROADCAST_DEVICEINTERFACE devInt)
        {
            // The lower-cased device path becomes the location of the reported EndPointInfo.
            if (DeviceMatch(devInt, out var endPoint))
                OnStateChanged(typeof(ACDMEndPoint), new EndPoint.EndPointStateChangeArg(reason, GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>()), endPoint));
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            StateChanged?.Invoke(sender, e);
        }
    }
}
