// Stand-in for the diagnostic adapter hardware behind the WinUSB device access: a simulated
// adapter whose firmware speaks the adapter frame protocol written down in PROTOCOL.md (the one
// place where the frame layout and command numbers are fixed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PRIVIVAN.Win32.WinUSB.Simulation
{
	public partial class SimulatedAdapter
	{
		/// <summary>Device interface class of the ACDM adapter endpoint (the class the simulated adapter presents).</summary>
		static readonly Guid DefaultDeviceClass = new Guid("854a97ca-99ce-41b7-a243-6012a95af862");

		static SimulatedAdapter _current;
		static readonly object _currentLock = new object();

		/// <summary>The adapter plugged in now. On first use it is built from the file named by
		/// PRIVIVAN_SIM_DATA (ECU data), if set.</summary>
		public static SimulatedAdapter Current
		{
			get
			{
				lock (_currentLock)
				{
					if (_current == null)
						_current = FromEnvironment();
					return _current;
				}
			}
		}

		/// <summary>Plugs in an adapter (replacing, i.e. unplugging, the current one).</summary>
		public static void Install(SimulatedAdapter adapter)
		{
			SimulatedAdapter old;
			lock (_currentLock)
			{
				old = _current;
				_current = adapter;
			}
			if (old != null && old != adapter)
			{
				old.Close();
				DeviceManager.Notify(false, old.DeviceClass, old.DevicePath);
			}
			if (adapter != null)
				DeviceManager.Notify(true, adapter.DeviceClass, adapter.DevicePath);
		}

		static SimulatedAdapter FromEnvironment()
		{
			var adapter = new SimulatedAdapter();
			string file = Environment.GetEnvironmentVariable("PRIVIVAN_SIM_DATA");
			if (!string.IsNullOrEmpty(file) && File.Exists(file))
				adapter.Bus.LoadFile(file);
			return adapter;
		}

		readonly Queue<byte[]> _toHost = new Queue<byte[]>();
		readonly object _lock = new object();
		bool _open;

		public SimulatedAdapter()
		{
			DeviceClass = DefaultDeviceClass;
			Present = true;
			Bus = new SimulatedBus();
			Bus.FrameSent += OnBusFrame;
			Bus.KLineFrameSent += OnKLineFrame;
		}

		public Guid DeviceClass { get; private set; }
		public bool Present { get; private set; }
		/// <summary>The CAN bus and K-line the adapter is wired to, with the ECUs on them.</summary>
		public SimulatedBus Bus { get; private set; }

		/// <summary>Lower-cased device path, as SetupAPI gives it and the endpoints compare it.</summary>
		public string DevicePath
		{
			get { return (@"\\?\usb#vid_1fc9&pid_0301#sim0001#{" + DeviceClass.ToString() + "}").ToLower(); }
		}

		public bool IsOpen { get { return _open; } }

		internal void Open()
		{
			lock (_lock)
			{
				if (_open)
					throw new IOException("Device is in use");
				_toHost.Clear();
				_open = true;
			}
		}

		internal void Close()
		{
			lock (_lock)
			{
				_open = false;
				Monitor.PulseAll(_lock);
			}
		}

		/// <summary>Unplugs or replugs the adapter (device removal/arrival notices).</summary>
		public void SetPresent(bool present)
		{
			if (Present == present)
				return;
			Present = present;
			if (!present)
				Close();
			DeviceManager.Notify(present, DeviceClass, DevicePath);
		}

		/// <summary>Queues one frame for the host's next bulk IN read.</summary>
		protected void SendToHost(byte[] frame)
		{
			lock (_lock)
			{
				if (!_open)
					return;
				_toHost.Enqueue(frame);
				Monitor.PulseAll(_lock);
			}
		}

		internal byte[] ToHost(int timeout)
		{
			lock (_lock)
			{
				int end = Environment.TickCount + timeout;
				while (_toHost.Count == 0)
				{
					if (!_open)
						return null;
					int left = end - Environment.TickCount;
					if (left <= 0 || !Monitor.Wait(_lock, left))
						if (_toHost.Count == 0)
							return null;
				}
				return _toHost.Dequeue();
			}
		}
	}
}
