/*
 * Opens USB devices whose interface class GUID matches this class, through WinUSB. It raises
 * StateChanged when the OS reports a device-interface change for that GUID. A static map from
 * connection string to connected instance links each notification to its open endpoint. Connect
 * fills the map and Disconnect or Dispose empties it.
 */
#region Using Directives

using System;
using System.Security.Authentication;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Diagnostics;

using static PRIVIVAN.Win32.NativeAPI.User32;
using static PRIVIVAN.Win32.NativeAPI.Kernel32;

using NLog;

#endregion

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    [EndPoint.ConfigSectionName("endPoints/PRIVIVANMultiLinkEndPoint")] // must match app.config file
    [EndPoint.QueryEndPointInfo("GetEndPointInfo")] // must match function name(s) below
    [EndPoint.QueryLocation("GetDeviceLocations")] // must match function name(s) below
    [EndPoint.StateChangeEvent("StateChanged")] // must match function name(s) below
    public class PRIVIVANMultiLinkEndPoint : WinUSB
    {
        #region Constructors
        /// <summary>
        /// By the time this runs, the static constructor has subscribed the change handler and
        /// started listening.
        /// </summary>
        public PRIVIVANMultiLinkEndPoint() : base(_deviceClassGuid)
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Steps run in order: PreConnect, base open, store info, PostConnect, then registration.
        /// If any earlier step throws, nothing is registered. Reusing a ConnectionString still in
        /// the map makes Dictionary.Add throw after the open succeeded.
        /// </summary>
        public override void Connect(EndPointInfo devInfo)
        {
            PreConnect(devInfo);
            base.Connect(devInfo);

            _endPointInfo = devInfo;

            PostConnect(devInfo);

            _connectedDevices.Add(devInfo.ConnectionString, this);

            Log.GetLibLog().Debug("Connecting to endpoint [" + typeof(PRIVIVANMultiLinkEndPoint).ToString() + "]. EndPointInfo: " + devInfo.ToString());
        }

        /// <summary>
        /// _endPointInfo must still hold the connection info while Dispose unregisters and while
        /// the log line runs. It is nulled last, so Disconnect without a prior Connect fails at the
        /// log line.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            this.Dispose();
            Log.GetLibLog().Debug("Disconnecting from endpoint [" + typeof(PRIVIVANMultiLinkEndPoint).ToString() + "]. EndPointInfo: " + _endPointInfo.ToString());
            _endPointInfo = null;
        }

        /// <summary>
        /// Unregisters only when _endPointInfo is set. A direct Dispose therefore removes the
        /// entry, while a Dispose following Disconnect only disposes the base.
        /// </summary>
        public override void Dispose()
        {
            if (_endPointInfo != null)
                if (_connectedDevices.ContainsKey(_endPointInfo.ConnectionString))
                    _connectedDevices.Remove(_endPointInfo.ConnectionString);

            base.Dispose();
        }

        public override void Send(byte[] data)
        {         
            base.Send(data);
            // NLog invokes the lambda, and so builds the hex dump, only when Trace is enabled, and
            // only after base.Send returned.
            Log.GetComLog().Log(LogLevel.Trace, () => { return "EndPoint Tx: " + Utility.ToHexString(data); });
        }

        /// <summary>
        /// The timeout is not used; this goes straight to the base single-argument Send, without
        /// tracing.
        /// </summary>
        public override void Send(byte[] data, int timeout)
        {
            base.Send(data); 
        }

        public override void FlushReceiveBuffers() { }

        public static IList<EndPointInfo> GetDeviceLocations()
        {
            return WinUSB.GetAvailableEndPoints(_deviceClassGuid);
        }

        /// <summary>
        /// args is unused. The location string is passed as the first argument to EndPointInfo,
        /// with null as the second.
        /// </summary>
        public static EndPointInfo GetEndPointInfo(string location, Dictionary<string, string> args)
        {         
            return new EndPointInfo(location, null);
        }
        #endregion

        #region Private Members

        /// <summary>
        /// GUID match alone decides the return value. The registry lookup uses the lowercased
        /// dbcc_name, so with ordinal keys a ConnectionString stored in mixed case is not found and
        /// endPoint stays null.
        /// </summary>
        private static bool DeviceMatch(DEV_BROADCAST_DEVICEINTERFACE devInt, out IComEndPoint endPoint)
        {
            endPoint = null;

            if (devInt.dbcc_classguid == _deviceClassGuid)
            {
                var devName = devInt.dbcc_name.ToLower();

               if( _connectedDevices.ContainsKey(devName))
                    endPoint = _connectedDevices[devName];    

                return true;
            }

            return false;
        }

        static void PRIVIVANMultiLinkEndPoint_DeviceChanged(EndPoint.EndPointStateChangeReason reason, DEV_BROADCAST_DEVICEINTERFACE devInt)
        {

            IComEndPoint endPoint;
            // Unmatched GUIDs raise nothing. A match reports the lowercased name as location, plus
            // the registered instance or null.
            if (DeviceMatch(devInt, out endPoint))
                OnStateChanged(typeof(PRIVIVANMultiLinkEndPoint),
                    new EndPoint.EndPointStateChangeArg(reason, GetEndPointInfo(devInt.dbcc_name.ToString().ToLower(), new Dictionary<string, string>()), endPoint));
        }

        private static void OnStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
        {
            if (StateChanged != null)
                StateChanged(sender, e);
        }
        #endregion


        #region private members
        private static readonly Guid _deviceClassGuid = new Guid("{854A97CA-99CE-41B7-A243-6012A95AF86A}");
        private EndPointInfo _endPointInfo;
        static private event EndPoint.EndPointStateChangeDelegate StateChanged;
        static IDictionary<string, IComEndPoint> _connectedDevices = new Dictionary<string,IComEndPoint>();

        static PRIVIVANMultiLinkEndPoint()
        {
            WinUSB.DeviceChanged += PRIVIVANMultiLinkEndPoint_DeviceChanged;
            WinUSB.ListenForDeviceChanged(_deviceClassGuid);
        }
        #endregion
    }
}
