// Stand-in for the WinUSB device access of PRIVIVAN.Win32 (SetupAPI enumeration, CreateFile +
// WinUsb_Initialize, bulk pipe read/write, pipe policy, RegisterDeviceNotification). The only
// device it can find and open is the simulated adapter installed in SimulatedAdapter.Current.
using System;
using System.Collections.Generic;
using System.IO;
using PRIVIVAN.Win32.WinUSB.Common;
using PRIVIVAN.Win32.WinUSB.Simulation;

namespace PRIVIVAN.Win32.WinUSB.Common
{
	/// <summary>WinUSB pipe policy types (winusbio.h numbering).</summary>
	public enum PipePolicy
	{
		AutoClearStall = 0x02,
	}
}

namespace PRIVIVAN.Win32.WinUSB
{
	/// <summary>arrival = true for DBT_DEVICEARRIVAL, false for DBT_DEVICEREMOVECOMPLETE.</summary>
	public delegate void DeviceNotificationHandler(bool arrival, Guid interfaceClass, string devicePath);

	public static class DeviceManager
	{
		static readonly List<Guid> _registered = new List<Guid>();

		/// <summary>Raised for device interface classes passed to RegisterForNotification.</summary>
		public static event DeviceNotificationHandler DeviceNotification;

		/// <summary>Paths of the present devices of an interface class (SetupDiGetClassDevs).</summary>
		public static string[] GetDevicePaths(Guid interfaceClass)
		{
			var adapter = SimulatedAdapter.Current;
			if (adapter != null && adapter.Present && adapter.DeviceClass == interfaceClass)
				return new[] { adapter.DevicePath };
			return new string[0];
		}

		public static void RegisterForNotification(Guid interfaceClass)
		{
			lock (_registered)
				if (!_registered.Contains(interfaceClass))
					_registered.Add(interfaceClass);
		}

		internal static void Notify(bool arrival, Guid interfaceClass, string devicePath)
		{
			lock (_registered)
				if (!_registered.Contains(interfaceClass))
					return;
			DeviceNotification?.Invoke(arrival, interfaceClass, devicePath);
		}
	}

	/// <summary>One opened WinUSB device: one bulk OUT and one bulk IN pipe.</summary>
	public class WinUSBDevice : IDisposable
	{
		SimulatedAdapter _adapter;

		WinUSBDevice(SimulatedAdapter adapter)
		{
			_adapter = adapter;
		}

		/// <summary>Opens the device at the path; throws IOException when no such device is present.</summary>
		public static WinUSBDevice Open(string devicePath)
		{
			var adapter = SimulatedAdapter.Current;
			if (adapter == null || !adapter.Present || !string.Equals(adapter.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Device not found: " + devicePath);
			adapter.Open();
			return new WinUSBDevice(adapter);
		}

		public bool IsOpen { get { return _adapter != null && _adapter.IsOpen; } }

		/// <summary>The simulated pipes never stall, so a policy changes nothing; it needs an open device.</summary>
		public void SetPipePolicy(PipePolicy policy, bool value)
		{
			CheckOpen();
		}

		/// <summary>Bulk OUT transfer of one adapter frame.</summary>
		public void WritePipe(byte[] data)
		{
			CheckOpen();
			_adapter.FromHost(data);
		}

		/// <summary>Bulk IN transfer: one adapter frame per call. Returns 0 when nothing arrived within
		/// the timeout; throws IOException once the device is closed or removed.</summary>
		public int ReadPipe(byte[] buffer, int timeout)
		{
			var adapter = _adapter;
			if (adapter == null)
				throw new IOException("Device closed");
			byte[] frame = adapter.ToHost(timeout);
			if (frame == null)
			{
				if (!adapter.IsOpen)
					throw new IOException("Device closed");
				return 0;
			}
			int n = Math.Min(frame.Length, buffer.Length);
			Array.Copy(frame, buffer, n);
			return n;
		}

		void CheckOpen()
		{
			if (!IsOpen)
				throw new IOException("Device not open");
		}

		public void Dispose()
		{
			var adapter = _adapter;
			_adapter = null;
			if (adapter != null)
				adapter.Close();
		}
	}
}
