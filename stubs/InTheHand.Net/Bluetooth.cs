// Stand-in for the 32feet.NET Bluetooth library (InTheHand.Net.*): it talks to no Bluetooth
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

		BluetoothAddress(long address)
		{
			_address = address;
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
	}

	public class BluetoothEndPoint
	{
		public BluetoothEndPoint(BluetoothAddress address, Guid service)
		{
			Address = address;
		}

		public BluetoothAddress Address { get; private set; }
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
	/// <summary>A discovered device; with no radio none is ever found.</summary>
	public class BluetoothDeviceInfo
	{
		public BluetoothAddress DeviceAddress { get; private set; }
		public string DeviceName { get; private set; }
	}

	public class BluetoothClient : IDisposable
	{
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

		/// <summary>No radio: nothing is open.</summary>
		public void Close()
		{
		}

		public void Dispose()
		{
			Close();
		}
	}
}
