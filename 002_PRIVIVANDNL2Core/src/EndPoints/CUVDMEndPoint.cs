/*
 * Opens USB devices of one interface class through the WinUSB base and passes device change
 * notifications on to StateChanged subscribers. The static constructor subscribes to the base
 * DeviceChanged notification for that class. Connect records each opened instance in a static
 * table keyed by connection string. DeviceMatch looks a notification's lower-cased device path up
 * in that table, so the raised event carries the open instance, or null when none is open at that
 * path.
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
    /// The attribute arguments are the names of this class's static members, so renaming one of
    /// those members means changing the matching string here.
    /// </summary>
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.StateChangeEvent("StateChanged")]
    [EndPoint.ConfigSectionName("endPoints/CUVDMEndPoint")]
    public class CUVDMEndPoint : WinUSB
    {
        private static readonly Guid _deviceClassGuid;
        private EndPointInfo _endPointInfo;
        /// <summary>
        /// Shared by every instance: maps a connection string to the instance that opened it, and
        /// is read from the static notification handler.
        /// </summary>
        private static IDictionary<string, IComEndPoint> _connectedDevices;

        private static event EndPoint.EndPointStateChangeDelegate StateChanged;

        #region Constructors

        static CUVDMEndPoint()
        {
            _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF866}".ToLower());
            _connectedDevices = new Dictionary<string, IComEndPoint>();
            DeviceChanged += CUVDMEndPoint_DeviceChanged;

            ListenForDeviceChanged(_deviceClassGuid);
        }

        public CUVDMEndPoint() : base(_deviceClassGuid) { }

        #endregion

        #region IComEndPoint Members

        public override void Connect(EndPointInfo devInfo)
        {
            PreConnect(devInfo);
            base.Connect(devInfo);
            _endPointInfo = devInfo;
            PostConnect(devInfo);
            
            _connectedDevices.Add(devInfo.ConnectionString, this);
            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(CUVDMEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        public override void Disconnect()
        {
            base.Disconnect();
            // Dispose must run while _endPointInfo is still set, because it uses the connection
            // string to remove the table entry; clearing the field afterwards makes a later
            // Dispose skip the removal.
            Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(CUVDMEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo.ToString());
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
        /// The timeout is not passed on, and calling base.Send directly skips the Tx trace that the
        /// overload above logs.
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
        /// Returns true for any notification of this device class, even when no open instance has
        /// that path, and endPoint is then null. Only the path is lower-cased before lookup, so an
        /// entry whose connection string contains capitals never matches.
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

        private static void CUVDMEndPoint_DeviceChanged(EndPoint.EndPointStateChangeReason reason, PRIVIVAN.Win32.NativeAPI.User32.DEV_BROADCAST_DEVICEINTERFACE devInt)
        {
            IComEndPoint endPoint;
            if (DeviceMatch(devInt, out endPoint))
            {
                // Example: a notification for an interface of this class with nothing open at its
                // path still raises StateChanged, with the lower-cased path as connection string
                // and a null endpoint.
                OnStateChanged(typeof(CUVDMEndPoint),
                            new EndPoint.EndPointStateChangeArg(reason,
                                  GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>()), endPoint));
            }
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            EndPoint.EndPointStateChangeDelegate h = StateChanged;
            if (h != null)
                h(sender, e);
        }

        #endregion

    }
}
