/*
 * Presents one WinUSB device interface class as an endpoint and refuses a second open of the same
 * connection string. The static constructor hooks WinUSB device-change notifications for the class
 * GUID. Connect checks a static map of open endpoints, opens the device, then adds itself under
 * its connection string; Dispose removes the entry, so the same string can be connected again
 * afterwards. Change notifications with a matching GUID are resolved by lower-cased device path
 * and raised through StateChanged.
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
    /// The attribute strings refer by name to the static members below, so they must change with
    /// them.
    /// </summary>
    [EndPoint.ConfigSectionNameAttribute("endPoints/SolneraBTMultiLinkEndPoint")]
	[EndPoint.QueryLocationAttribute("GetDeviceLocations")]
	[EndPoint.QueryEndPointInfoAttribute("GetEndPointInfo")]
    [EndPoint.StateChangeEventAttribute("StateChanged")]
    public class SolneraBTMultiLinkEndPoint : WinUSB
    {
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        /// <summary>
        /// The class GUID is shared by the base constructor, GetAvailableEndPoints and DeviceMatch.
        /// </summary>
        private static readonly Guid _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF86A}");
        private EndPointInfo _endPointInfo = null;
        /// <summary>
        /// Shared by all instances, and the source for both the duplicate check in Connect and the
        /// lookup in DeviceMatch; keys compare case-sensitively.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices = new Dictionary<string, IComEndPoint>();

        public SolneraBTMultiLinkEndPoint() : base(_deviceClassGuid) { }

        static SolneraBTMultiLinkEndPoint()
        {
            // Runs once before the type is first used, so notifications for this class reach
            // StateChanged even before any Connect.
            WinUSB.DeviceChanged += SolneraBTMultiLinkEndPoint_DeviceChanged;
            ListenForDeviceChanged(_deviceClassGuid);
        }

        #region IEndPoint Members

        /// <summary>
        /// A connection string that is already open throws before the device is opened again.
        /// </summary>
        public override void Connect(EndPointInfo devInfo)
        {
            if (_connectedDevices.ContainsKey(devInfo.ConnectionString))
                throw new InvalidOperationException("Already connected: " + devInfo.ConnectionString);
            // PreConnect and base.Connect run only after the duplicate check passes.
            this.PreConnect(devInfo);
            base.Connect(devInfo);

            this._endPointInfo = devInfo;
            this.PostConnect(devInfo);
            // Written last, so a failure while opening leaves no entry and the same connection
            // string can be tried again.
            _connectedDevices.Add(devInfo.ConnectionString, this);

            Log.GetLibLog().Debug($"Connecting to endpoint [{typeof(SolneraBTMultiLinkEndPoint).ToString()}]. EndPointInfo: {devInfo.ToString()}");
        }

        public override void Disconnect()
        {
            base.Disconnect();
            // Dispose must run while _endPointInfo is set, because it uses the connection string
            // to free the map entry and so allow a later Connect.
            Dispose();
            Log.GetLibLog().Debug($"Disconnecting from endpoint [{typeof(SolneraBTMultiLinkEndPoint).ToString()}]. EndPointInfo: {_endPointInfo.ToString()}");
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
            // The trace text is built only when the com logger writes at Trace level.
            Log.GetComLog().Log(LogLevel.Trace, () => $"EndPoint Tx: {Utility.ToHexString(data)}");
        }

        /// <summary>
        /// The timeout is not used, and nothing is trace-logged.
        /// </summary>
        public override void Send(byte[] data, int timeout)
        {
            base.Send(data);
        }

        /// <summary>
        /// Nothing to flush here, so the method does nothing.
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
                // Any notification with this GUID returns true, even with no open instance, so the
                // event may carry a null endpoint.
                matched = true;
                // The path is lower-cased before lookup, so only connection strings stored in
                // lower case are found; for example, an upper-case key is missed.
                var devicePath = devInt.dbcc_name.ToLower();
                if (_connectedDevices.ContainsKey(devicePath))
                    endPoint = _connectedDevices[devicePath];
            }

            return matched;
        }

        private static void SolneraBTMultiLinkEndPoint_DeviceChanged(EndPoint.EndPointStateChangeReason reason, DEV_BROADCAST_DEVICEINTERFACE devInt)
        {
            // The reported location is the lower-cased device path.
            if (DeviceMatch(devInt, out var endPoint))
                OnStateChanged(typeof(SolneraBTMultiLinkEndPoint), new EndPoint.EndPointStateChangeArg(reason, GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>()), endPoint));
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            StateChanged?.Invoke(sender, e);
        }
    }
}
