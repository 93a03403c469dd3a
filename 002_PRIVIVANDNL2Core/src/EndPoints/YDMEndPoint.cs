/*
 * Opens USB devices of one interface class through the WinUSB base, allowing one open instance per
 * connection string, and forwards device change notifications to StateChanged subscribers. The
 * static constructor subscribes once to the base DeviceChanged notification for this class.
 * Connect refuses a connection string that is already in the static table, then opens the device
 * and adds the instance to the table. Disconnect and Dispose remove the instance from the table
 * again. Notifications are matched to open instances by their lower-cased device path.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using PRIVIVAN.DNL2.Core.Config;
using PRIVIVAN.Win32.NativeAPI;

using PRIVIVAN.Win32.WinUSB.Common;
using NLog;

#endregion

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// The strings passed to these attributes must stay equal to the names of the static members
    /// below, since they refer to those members by name.
    /// </summary>
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.ConfigSectionName("endPoints/YDMEndPoint")]
    public class YDMEndPoint : WinUSB
    {
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// Static, so one table is shared across all instances; it is both the duplicate guard for
        /// Connect and the lookup used by notifications.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices;

        private static event EndPoint.EndPointStateChangeDelegate StateChanged;

        #region Constructors

        static YDMEndPoint()
        {
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF863}".ToLower());
            _connectedDevices = new Dictionary<string, IComEndPoint>();
            DeviceChanged += YDMEndPoint_DeviceChanged;

            ListenForDeviceChanged(_deviceClassGuid);
        }

        public YDMEndPoint() : base(_deviceClassGuid) { }

        #endregion

        #region IComEndPoint Members

        public override void Connect(EndPointInfo devInfo)
        {
            // A connection string that is already registered throws before the device is opened,
            // so the same device cannot be opened twice.
            if (_connectedDevices.ContainsKey(devInfo.ConnectionString))
                throw new InvalidOperationException("Already connected: " + devInfo.ConnectionString);
            PreConnect(devInfo);
            base.Connect(devInfo);
            _endPointInfo = devInfo;
            PostConnect(devInfo);
            
            // Registering here, after the guard above, is what makes a second Connect with the
            // same connection string throw until Disconnect or Dispose removes the entry.
            _connectedDevices.Add(devInfo.ConnectionString, this);
            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(YDMEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        public override void Disconnect()
        {
            base.Disconnect();
            // Must come before _endPointInfo is cleared, because Dispose finds the table entry
            // through its connection string; once the field is null, a repeated Dispose only calls
            // the base.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(YDMEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo.ToString());
            _endPointInfo = null;
        }

        public override void Dispose()
        {
            // Free the device for others
            if (_endPointInfo != null && _connectedDevices.ContainsKey(_endPointInfo.ConnectionString))
                _connectedDevices.Remove(_endPointInfo.ConnectionString);
            base.Dispose();
        }

        public override void Send(byte[] data)
        {
            base.Send(data);
            Log.GetComLog().Log(NLog.LogLevel.Trace, () => "EndPoint Tx: " + Utility.ToHexString(data));
        }

        /// <summary>
        /// The timeout is ignored, and going straight to base.Send leaves out the Tx trace of the
        /// single-argument overload.
        /// </summary>
        public override void Send(byte[] data, int timeout)
        {
            base.Send(data);
        }

        public override void FlushReceiveBuffers()
        {
        }

        #endregion

        #region QueryLocation Method
        public static IList<EndPointInfo> GetDeviceLocations()
        {
            return GetAvailableEndPoints(_deviceClassGuid);
        }
        #endregion

        #region QueryEndPointInfo Method

        public static EndPointInfo GetEndPointInfo(string location, Dictionary<string, string> args)
        {
            return new EndPointInfo(location, null);
        }

        #endregion

        #region Windows Device Notification

        /// <summary>
        /// Any notification for this class GUID returns true, whether or not an instance is open at
        /// that path, in which case endPoint stays null. The path is lower-cased but the stored
        /// keys are not, so a connection string containing capitals is never found here.
        /// </summary>
        private static bool DeviceMatch(PRIVIVAN.Win32.NativeAPI.User32.DEV_BROADCAST_DEVICEINTERFACE devInt, out IComEndPoint endPoint)
        {
            endPoint = null;
            if (devInt.dbcc_classguid == _deviceClassGuid)
            {
                string devicePath = devInt.dbcc_name.ToLower();

                //We can't pull our additional parameters here but since we have all of the connected devices, match the device path
                if(_connectedDevices.ContainsKey(devicePath))
                    endPoint = _connectedDevices[devicePath];

                return true;
            }
            else
                return false;
        }

        private static void YDMEndPoint_DeviceChanged(EndPoint.EndPointStateChangeReason reason, PRIVIVAN.Win32.NativeAPI.User32.DEV_BROADCAST_DEVICEINTERFACE devInt)
        {
            IComEndPoint endPoint;
            if (DeviceMatch(devInt, out endPoint))
            {
                OnStateChanged(typeof(YDMEndPoint),
                            new EndPoint.EndPointStateChangeArg(reason,
                                  GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>()), endPoint));
            }
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            // Reading the event into a local first means an unsubscribe on another thread between
            // the null check and the call cannot leave a null delegate to invoke.
            EndPoint.EndPointStateChangeDelegate h = StateChanged;
            if (h != null)
                h(sender, e);
        }

        #endregion
    }
}
