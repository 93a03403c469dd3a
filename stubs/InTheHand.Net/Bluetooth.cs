// Stand-in for the 32feet.NET Bluetooth library (InTheHand.Net.*): this machine has no Bluetooth
// radio, so discovery finds no device and connecting fails as with a device out of range.
// Addresses parse and print as the library does (12 hex digits).
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;

namespace InTheHand.Net
{
	public class BluetoothAddress
	{
		readonly long _address;

		public BluetoothAddress(long address)
		{
			_address = address & 0xFFFFFFFFFFFFL;
		}

		/// <summary>Accepts "001122AABBCC", "00:11:22:AA:BB:CC" or "00-11-22-AA-BB-CC".</summary>
		public static BluetoothAddress Parse(string bluetoothString)
		{
			if (bluetoothString == null)
				throw new ArgumentNullException("bluetoothString");
			string s = bluetoothString.Replace(":", "").Replace("-", "");
			long v;
			if (s.Length != 12 || !long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
				throw new FormatException("bluetoothString is not a valid Bluetooth address.");
			return new BluetoothAddress(v);
		}

		public override string ToString()
		{
			return _address.ToString("X12");
		}

		public override bool Equals(object obj)
		{
			var o = obj as BluetoothAddress;
			return o != null && o._address == _address;
		}

		public override int GetHashCode()
		{
			return _address.GetHashCode();
		}
	}

	public class BluetoothEndPoint
	{
		public BluetoothEndPoint(BluetoothAddress address, Guid service)
		{
			Address = address;
			Service = service;
		}

		public BluetoothAddress Address { get; private set; }
		public Guid Service { get; private set; }
	}
}

namespace InTheHand.Net.Bluetooth
{
	public static class BluetoothService
	{
		/// <summary>Serial Port Profile service class.</summary>
		public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
	}
}

namespace InTheHand.Net.Sockets
{
	public class BluetoothDeviceInfo
	{
		public BluetoothDeviceInfo(BluetoothAddress address, string name)
		{
			DeviceAddress = address;
			DeviceName = name;
		}

		public BluetoothAddress DeviceAddress { get; private set; }
		public string DeviceName { get; set; }
	}

	public class BluetoothClient : IDisposable
	{
		public BluetoothClient()
		{
			InquiryLength = TimeSpan.FromSeconds(10);
		}

		public TimeSpan InquiryLength { get; set; }
		public bool Connected { get { return false; } }
		public BluetoothEndPoint RemoteEndPoint { get; private set; }

		/// <summary>No radio: no device is in range.</summary>
		public BluetoothDeviceInfo[] DiscoverDevices()
		{
			return new BluetoothDeviceInfo[0];
		}

		/// <summary>No radio: the remote device is never reached (WSAEHOSTDOWN as from an absent device).</summary>
		public void Connect(BluetoothEndPoint remoteEP)
		{
			if (remoteEP == null)
				throw new ArgumentNullException("remoteEP");
			throw new SocketException(10064);
		}

		public Stream GetStream()
		{
			throw new InvalidOperationException("The client is not connected.");
		}

		public void Close()
		{
			RemoteEndPoint = null;
		}

		public void Dispose()
		{
			Close();
		}
	}
}
