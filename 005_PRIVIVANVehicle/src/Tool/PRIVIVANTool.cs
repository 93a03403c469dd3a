using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using PRIVIVAN.DNL2.Core;
using PRIVIVAN.DNL2.Core.Devices;
using PRIVIVAN.DNL2.Core.EndPoints;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.J1939;

namespace PRIVIVAN.Tool
{
	/// <summary>
	/// The diagnostic adapter: finds it through 002's endpoints (USB endpoints, or the Bluetooth
	/// endpoints when the Request_Interface setting is "BLUETOOTH", at Bluetooth_Device_Address),
	/// opens an SLDevice on it, follows its connection and bus-traffic state, reconnects, and logs
	/// the adapter traffic when comm logging is on. One vehicle at a time owns it.
	/// </summary>
	public class PRIVIVANTool : IDisposable
	{
		public enum ConnectionStateChange
		{
			CONNECTED = 1,
			DISCONNECTED = 2
		}

		public enum TrafficConnectionStateChange
		{
			Connected,
			Disconnected
		}

		/// <summary>Endpoint classes tried in this order on the USB interface.</summary>
		internal static readonly Type[] UsbEndPoints = new Type[]
		{
			typeof(ACDMEndPoint), typeof(YDMEndPoint), typeof(CUVDMEndPoint), typeof(JLGDMEndPoint),
			typeof(BrivetiaMultiLinkLiteEndPoint), typeof(BrivetiaBTUSBEndPoint), typeof(PRIVIVANMultiLinkEndPoint),
			typeof(PRIVIVANMultiLinkEndPointLite), typeof(RensarenMultiLinkEndPoint), typeof(SolneraMultiLinkEndPoint),
			typeof(SolneraBTMultiLinkEndPoint), typeof(USBExpressEndPoint)
		};

		/// <summary>Endpoint classes tried on the Bluetooth interface.</summary>
		internal static readonly Type[] BluetoothEndPoints = new Type[]
		{
			typeof(BrivetiaBluetoothEndPoint), typeof(AC_BluetoothEndPoint), typeof(RensarenBluetoothEndPoint), typeof(SolneraBluetoothEndPoint)
		};

		/// <summary>No frame from the adapter for this long means the bus traffic is gone.</summary>
		private const int TrafficTimeoutMs = 3000;

		private readonly Logger _log;
		private readonly Logger _commLog = LogManager.GetLogger("CommLog");
		private readonly object _lock = new object();
		private DeviceHolder _device;
		private object _owner;
		private Timer _trafficTimer;
		private DateTime _lastFrame = DateTime.MinValue;
		private bool _listening;
		private bool _disposed;

		public PRIVIVANTool(Logger log)
		{
			_log = log ?? LogManager.GetCurrentClassLogger();
			RequestInterface = "";
			BluetoothDeviceAddress = "";
			DeviceConnectionState = ConnectionStateChange.DISCONNECTED;
			TrafficConnectionState = TrafficConnectionStateChange.Disconnected;
		}

		/// <summary>Settings Request_Interface ("BLUETOOTH" or a USB/"NET" tag) and Bluetooth_Device_Address.</summary>
		internal string RequestInterface { get; private set; }
		internal string BluetoothDeviceAddress { get; private set; }

		/// <summary>(Re)starts the adapter on the interface of the settings Request_Interface and Bluetooth_Device_Address.</summary>
		public void Start(string requestInterface, string bluetoothDeviceAddress)
		{
			Disconnect();
			RequestInterface = requestInterface ?? "";
			BluetoothDeviceAddress = bluetoothDeviceAddress ?? "";
			Connect();
		}

		/// <summary>Releases the adapter.</summary>
		public void Stop()
		{
			Disconnect();
		}

		public ConnectionStateChange DeviceConnectionState { get; private set; }
		public TrafficConnectionStateChange TrafficConnectionState { get; private set; }

		/// <summary>Raised when the adapter connects or goes away.</summary>
		public event Action<ConnectionStateChange> ConnectionStateChanged;
		/// <summary>Raised when frames start or stop arriving from the adapter.</summary>
		public event Action<TrafficConnectionStateChange> TrafficConnectionStateChanged;

		/// <summary>Looks for the adapter on the configured interface and opens it; true when connected.</summary>
		internal bool Connect()
		{
			lock (_lock)
			{
				if (_disposed)
					return false;
				if (_device != null && _device.Connected)
					return true;
				CloseDevice();
				bool bluetooth = string.Equals(RequestInterface, "BLUETOOTH", StringComparison.OrdinalIgnoreCase);
				foreach (Type t in bluetooth ? BluetoothEndPoints : UsbEndPoints)
				{
					EndPointInfo info = Find(t, bluetooth);
					if (info == null)
						continue;
					try
					{
						DeviceHolder d = DeviceHolder.Create(t);
						d.FrameReceived += OnFrame;
						d.FrameSent += OnFrameSent;
						d.StateChanged += OnDeviceStateChanged;
						d.Connect(info);
						_device = d;
						_log.Debug("Adapter connected: " + t.Name + " " + info.ConnectionString);
						break;
					}
					catch (Exception ex)
					{
						_log.DebugException("Adapter " + t.Name + " " + info.ConnectionString + " did not open", ex);
					}
				}
				if (!_listening)
				{
					_listening = true;
					EndPoint.EndPointStateChanged += OnEndPointStateChanged;
					foreach (Type t in bluetooth ? BluetoothEndPoints : UsbEndPoints)
					{
						try { EndPoint.ListenForStateChanges(t); }
						catch (Exception) { }
					}
				}
				if (_trafficTimer == null)
					_trafficTimer = new Timer(CheckTraffic, null, 500, 500);
			}
			SetConnectionState(_device != null ? ConnectionStateChange.CONNECTED : ConnectionStateChange.DISCONNECTED);
			return _device != null;
		}

		private EndPointInfo Find(Type t, bool bluetooth)
		{
			try
			{
				List<EndPointInfo> found = EndPoint.QueryEndPointLocation(t, true);
				if (found == null)
					return null;
				if (!bluetooth)
					return found.FirstOrDefault();
				string wanted = Normalize(BluetoothDeviceAddress);
				return found.FirstOrDefault(i => Normalize(i.ConnectionString) == wanted);
			}
			catch (Exception ex)
			{
				_log.TraceException("No " + t.Name + " adapters", ex);
				return null;
			}
		}

		private static string Normalize(string address)
		{
			return (address ?? "").Replace(":", "").Replace("-", "").ToUpperInvariant();
		}

		internal void Disconnect()
		{
			lock (_lock)
				CloseDevice();
			SetConnectionState(ConnectionStateChange.DISCONNECTED);
			SetTrafficState(TrafficConnectionStateChange.Disconnected);
		}

		private void CloseDevice()
		{
			if (_device == null)
				return;
			try
			{
				_device.FrameReceived -= OnFrame;
				_device.FrameSent -= OnFrameSent;
				_device.StateChanged -= OnDeviceStateChanged;
				_device.Disconnect();
			}
			catch (Exception ex)
			{
				_log.DebugException("Adapter close failed", ex);
			}
			_device = null;
			_owner = null;
		}

		#region ownership (one vehicle at a time)
		/// <summary>Gives the adapter to owner (connecting it when needed); false when there is none.</summary>
		internal bool Acquire(object owner)
		{
			if (!Connect())
				return false;
			lock (_lock)
			{
				_owner = owner;
				return _device != null;
			}
		}

		internal void Release(object owner)
		{
			lock (_lock)
			{
				if (_owner == owner)
					_owner = null;
			}
		}

		/// <summary>A J1939 engine on the adapter for one ECU address, with the tool's address claimed.</summary>
		internal J1939Engine OpenJ1939(object owner, byte toolAddress, byte ecuAddress, int bus)
		{
			lock (_lock)
			{
				if (_device == null || _owner != owner)
					return null;
				J1939Engine engine = _device.OpenJ1939(toolAddress, ecuAddress, bus);
				engine.ClaimAddress(toolAddress, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x81, 0x00, 0x80 });
				return engine;
			}
		}

		/// <summary>A raw CAN engine on the adapter, sending on bus.</summary>
		internal CANEngine OpenCAN(object owner, int bus)
		{
			lock (_lock)
			{
				if (_device == null || _owner != owner)
					return null;
				CANEngine engine = _device.OpenCAN();
				engine.bus = (BusNumber)bus;
				return engine;
			}
		}

		/// <summary>Writes a firmware image into the adapter (SLDevice.UpdateFirmware): returns at once, progress
		/// reports every outcome. Throws when no adapter is connected.</summary>
		public void UpdateFirmware(byte[] image, EventHandler<UpdateFirmwareProgressArgs> progress)
		{
			lock (_lock)
			{
				if (_device == null)
					throw new InvalidOperationException("No adapter connected");
				_device.UpdateFirmware(image, progress);
			}
		}
		#endregion

		#region state
		private void OnEndPointStateChanged(object sender, EndPoint.EndPointStateChangeArg e)
		{
			try
			{
				if (e.Reason == EndPoint.EndPointStateChangeReason.DeviceArrival)
				{
					if (DeviceConnectionState != ConnectionStateChange.CONNECTED)
						Connect();
				}
				else
				{
					bool gone;
					lock (_lock)
						gone = _device != null && (!_device.Connected || string.Equals(_device.ConnectionString,
							e.EndPointInformation == null ? null : e.EndPointInformation.ConnectionString, StringComparison.OrdinalIgnoreCase));
					if (gone)
						Disconnect();
				}
			}
			catch (Exception ex)
			{
				_log.DebugException("Adapter state change", ex);
			}
		}

		/// <summary>Raised from the endpoint's own thread: only the state follows; the device is closed by the
		/// removal notice or the next Connect.</summary>
		private void OnDeviceStateChanged(object sender, EventArgs e)
		{
			bool connected;
			lock (_lock)
				connected = _device != null && _device.Connected;
			if (!connected)
			{
				SetConnectionState(ConnectionStateChange.DISCONNECTED);
				SetTrafficState(TrafficConnectionStateChange.Disconnected);
			}
		}

		private void OnFrame(byte[] frame)
		{
			_lastFrame = DateTime.UtcNow;
			SetTrafficState(TrafficConnectionStateChange.Connected);
			if (CommLogEnabled)
				_commLog.Info("RX " + BitConverter.ToString(frame));
		}

		private void OnFrameSent(byte[] frame)
		{
			if (CommLogEnabled)
				_commLog.Info("TX " + BitConverter.ToString(frame));
		}

		private void CheckTraffic(object state)
		{
			if (TrafficConnectionState == TrafficConnectionStateChange.Connected && (DateTime.UtcNow - _lastFrame).TotalMilliseconds > TrafficTimeoutMs)
				SetTrafficState(TrafficConnectionStateChange.Disconnected);
		}

		private void SetConnectionState(ConnectionStateChange s)
		{
			if (DeviceConnectionState == s)
				return;
			DeviceConnectionState = s;
			ConnectionStateChanged?.Invoke(s);
		}

		private void SetTrafficState(TrafficConnectionStateChange s)
		{
			if (TrafficConnectionState == s)
				return;
			TrafficConnectionState = s;
			TrafficConnectionStateChanged?.Invoke(s);
		}
		#endregion

		#region comm log
		private volatile bool _commLogEnabled;

		/// <summary>When on, every adapter frame is written to the NLog logger "CommLog".</summary>
		public bool CommLogEnabled
		{
			get { return _commLogEnabled; }
			set
			{
				if (value != _commLogEnabled)
					_commLog.Info(value ? "Communications log started" : "Communications log stopped");
				_commLogEnabled = value;
			}
		}
		#endregion

		public void Dispose()
		{
			lock (_lock)
			{
				if (_disposed)
					return;
				_disposed = true;
				_trafficTimer?.Dispose();
				_trafficTimer = null;
				if (_listening)
					EndPoint.EndPointStateChanged -= OnEndPointStateChanged;
			}
			Disconnect();
		}

		/// <summary>SLDevice of some endpoint class behind one non-generic face.</summary>
		private abstract class DeviceHolder
		{
			internal event Action<byte[]> FrameReceived;
			internal event Action<byte[]> FrameSent;
			internal event EventHandler StateChanged;

			internal static DeviceHolder Create(Type endPointType)
			{
				return (DeviceHolder)Activator.CreateInstance(typeof(DeviceHolder<>).MakeGenericType(endPointType));
			}

			internal abstract void Connect(EndPointInfo info);
			internal abstract void Disconnect();
			internal abstract bool Connected { get; }
			internal abstract string ConnectionString { get; }
			internal abstract J1939Engine OpenJ1939(byte toolAddress, byte ecuAddress, int bus);
			internal abstract CANEngine OpenCAN();
			internal abstract void UpdateFirmware(byte[] image, EventHandler<UpdateFirmwareProgressArgs> progress);

			protected void RaiseReceived(byte[] f) { FrameReceived?.Invoke(f); }
			protected void RaiseSent(byte[] f) { FrameSent?.Invoke(f); }
			protected void RaiseState() { StateChanged?.Invoke(this, EventArgs.Empty); }
		}

		private class DeviceHolder<TEndPoint> : DeviceHolder where TEndPoint : IComEndPoint, new()
		{
			private readonly SLDevice<TEndPoint> _dev = new SLDevice<TEndPoint>();

			public DeviceHolder()
			{
				_dev.DataReceived += (s, e) => RaiseReceived(Bytes(e.Data));
				_dev.DataSent += (s, e) => RaiseSent(Bytes(e.Data));
				_dev.DeviceStateChanged += (s, e) => RaiseState();
			}

			private static byte[] Bytes(IPacket p)
			{
				return p == null ? new byte[0] : (p.Packet ?? new byte[0]);
			}

			internal override void Connect(EndPointInfo info) { _dev.Connect(info); }
			internal override void Disconnect() { _dev.Disconnect(); }
			internal override bool Connected { get { return _dev.Connected && _dev._endPoint != null && _dev._endPoint.Connected; } }
			internal override string ConnectionString { get { return _dev.ConnectedDeviceInfo == null ? null : _dev.ConnectedDeviceInfo.ConnectionString; } }

			internal override J1939Engine OpenJ1939(byte toolAddress, byte ecuAddress, int bus)
			{
				return _dev.GetProtocolEngine<J1939Engine>(new J1939Engine.EngineStartup(toolAddress, ecuAddress, (BusNumber)bus));
			}

			internal override CANEngine OpenCAN()
			{
				return _dev.GetProtocolEngine<CANEngine>(null);
			}
			internal override void UpdateFirmware(byte[] image, EventHandler<UpdateFirmwareProgressArgs> progress) { _dev.UpdateFirmware(image, progress); }
		}
	}
}
