/*
 * Presents one WinUSB device interface class as an endpoint and tracks which instances are open.
 * The static constructor subscribes to WinUSB device-change notifications for the class GUID.
 * Connect opens the device, fetches the com logger that Send uses, and registers the instance in a
 * shared map keyed by connection string; Dispose removes the entry. Change notifications whose
 * GUID matches are looked up by lower-cased device path and raised through StateChanged. Connect
 * must run before Send and before Disconnect.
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
    /// The attribute strings name GetDeviceLocations, GetEndPointInfo and StateChanged and must
    /// follow any rename of those members.
    /// </summary>
    [EndPoint.ConfigSectionNameAttribute("endPoints/PRIVIVANMultiLinkEndPointLite")]
	[EndPoint.QueryLocationAttribute("GetDeviceLocations")]
	[EndPoint.QueryEndPointInfoAttribute("GetEndPointInfo")]
    [EndPoint.StateChangeEventAttribute("StateChanged")]
    public class PRIVIVANMultiLinkEndPointLite : WinUSB
    {
        private static event EndPoint.EndPointStateChangeDelegate StateChanged;
        /// <summary>
        /// One class GUID is used for the base constructor, enumeration and matching device-change
        /// notifications.
        /// </summary>
        private static readonly Guid _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF86B}");
        private EndPointInfo _endPointInfo = null;
        /// <summary>
        /// Set only in Connect, so a Send before Connect has no logger to use.
        /// </summary>
        private NLog.Logger _comLogger;
        /// <summary>
        /// Static and shared by all instances: the connection string maps to its open endpoint,
        /// with keys compared exactly as stored.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices = new Dictionary<string, IComEndPoint>();

        public PRIVIVANMultiLinkEndPointLite() : base(_deviceClassGuid) { }

        static PRIVIVANMultiLinkEndPointLite()
        {
            // This runs once per type before its first use, so changes to devices of this class
            // are reported even before any Connect.
            WinUSB.DeviceChanged += PRIVIVANMultiLinkEndPointLite_DeviceChanged;
            ListenForDeviceChanged(_deviceClassGuid);
        }

        #region IEndPoint Members

        public override void Connect(EndPointInfo devInfo)
        {
            this.PreConnect(devInfo);
            base.Connect(devInfo);

            _comLogger = Log.GetComLog();

            this._endPointInfo = devInfo;
            this.PostConnect(devInfo);
            // Add throws on a connection string already present; the entry is added only after the
            // device has been opened and PostConnect has run.
            _connectedDevices.Add(devInfo.ConnectionString, this);

            Log.GetLibLog().Debug($"Connecting to endpoint [{typeof(PRIVIVANMultiLinkEndPointLite).ToString()}]. EndPointInfo: {devInfo.ToString()}");
        }

        public override void Disconnect()
        {
            base.Disconnect();
            // Dispose needs _endPointInfo to find the map entry, which is why the field is cleared
            // last.
            Dispose();
            Log.GetLibLog().Debug($"Disconnecting from endpoint [{typeof(PRIVIVANMultiLinkEndPointLite).ToString()}]. EndPointInfo: {_endPointInfo.ToString()}");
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
            // The logger evaluates the lambda only when Trace is enabled, so the hex conversion is
            // skipped otherwise.
            _comLogger.Log(LogLevel.Trace, () => $"EndPoint Tx: {Utility.ToHexString(data)}");
        }

        /// <summary>
        /// The timeout is ignored, and unlike Send(data) nothing is logged.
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
                // Returns true for any notification with this GUID, so StateChanged can carry a
                // null endpoint for devices not opened here.
                matched = true;
                // A match needs the stored connection string to equal this lower-cased path
                // exactly; for example, a key stored with upper-case letters is missed.
                var devicePath = devInt.dbcc_name.ToLower();
                if (_connectedDevices.ContainsKey(devicePath))
                    endPoint = _connectedDevices[devicePath];
            }

            return matched;
        }

        private static void PRIVIVANMultiLinkEndPointLite_DeviceChanged(EndPoint.EndPointStateChangeReason reason, DEV_BROADCAST_DEVICEINTERFACE devInt)
        {
            // The device path, lower-cased, becomes the location of the EndPointInfo that is
            // reported.
            if (DeviceMatch(devInt, out var endPoint))
                OnStateChanged(typeof(PRIVIVANMultiLinkEndPointLite), new EndPoint.EndPointStateChangeArg(reason, GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>()), endPoint));
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            StateChanged?.Invoke(sender, e);
        }
    }
}
