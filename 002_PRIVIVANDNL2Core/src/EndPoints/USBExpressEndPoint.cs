using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.ComponentModel;
using NLog;

using PRIVIVAN.DNL2.Core.API.USBExpress;
using PRIVIVAN.Win32.NativeAPI;


namespace PRIVIVAN.DNL2.Core.EndPoints
{
	/// <summary>
	/// Implementation of <see cref="BaseEndPoint"/> for USBExpress devices.
	/// </summary>
	[EndPoint.QueryEndPointInfo("GetDeviceInfo")]
    [EndPoint.QueryLocation("GetDeviceLocations")]
    [EndPoint.ConfigSectionName("endPoints/USBExpressEndPoint")]
	public class USBExpressEndPoint : BaseEndPoint
	{
		#region USBExpressEndPoint EndPointSpecificInfo Object

		private struct EndPointSpecificInfo
		{
			[PRIVIVANName("BaudRate")]
			public int BaudRate;
			[PRIVIVANName("LineControl")]
			public LineControl LineControl;

			public EndPointSpecificInfo(int baudRate, LineControl lineControl)
			{
				this.BaudRate = baudRate;
				this.LineControl = lineControl;
			}

			public static int BaudRateFromString(string value)
			{
				return Convert.ToInt32(value);
			}

			public static LineControl ParityStringToLineControl(string value)
			{
				if (value == "Even")
					return LineControl.Parity_Even;
				else if (value == "Odd")
					return LineControl.Parity_Odd;
				else if (value == "Mark")
					return LineControl.Parity_Mark;
				else if (value == "None")
					return LineControl.StopBits_1;
				else if (value == "Space")
					return LineControl.Parity_Space;
				else
					throw new ArgumentException();
			}

			public static LineControl StopBitsStringToLineControl(string value)
			{
				if (value == "1")
					return LineControl.StopBits_1;
				else if (value == "1.5")
					return LineControl.StopBits_1_5;
				else if (value == "2")
					return LineControl.StopBits_2;
				else
					throw new ArgumentException();
			}

			public static LineControl DataBitsStringToLineControl(string value)
			{
				if (value == "5")
					return LineControl.BitsPerWord_5;
				else if (value == "6")
					return LineControl.BitsPerWord_6;
				else if (value == "7")
					return LineControl.BitsPerWord_7;
				else if (value == "8")
					return LineControl.BitsPerWord_8;
				else
					throw new ArgumentException();
			}
		}

		/// <summary>
		/// Line control constants for setting serial port formats.
		/// </summary>
		[Flags]
		public enum LineControl : short
		{
			/// <summary>Line control 1 stop bit bit flag.</summary>
			StopBits_1 = 0x0000,
			/// <summary>Line control 1.5 stop bit bit flag.</summary>
			StopBits_1_5 = 0x0001,
			/// <summary>Line control 2 stop bit bit flag.</summary>
			StopBits_2 = 0x0002,
			/// <summary>Line control no parity bit flag.</summary>
			Parity_None = 0x0000,
			/// <summary>Line control odd parity bit flag.</summary>
			Parity_Odd = 0x0010,
			/// <summary>Line control even parity bit flag.</summary>
			Parity_Even = 0x0020,
			/// <summary>Line control mark parity bit flag.</summary>
			Parity_Mark = 0x0030,
			/// <summary>Line control space parity bit flag.</summary>
			Parity_Space = 0x0040,
			/// <summary>Line control 5 bits per word bit flag.</summary>
			BitsPerWord_5 = 0x0500,
			/// <summary>Line control 6 bits per word bit flag.</summary>
			BitsPerWord_6 = 0x0600,
			/// <summary>Line control 7 bits per word bit flag.</summary>
			BitsPerWord_7 = 0x0700,
			/// <summary>Line control 8 bits per word bit flag.</summary>
			BitsPerWord_8 = 0x0800
		}

		#endregion

		/// <summary>The static instance of the <see cref="USBExpressAPI"/> to use for the entire process.</summary>
		private static USBExpressAPI _api;

		/// <summary>Vendor id of supported devices.</summary>
		private const string DEVICE_VID = "10c4";
		/// <summary>Product id of supported devices.</summary>
		private const string DEVICE_PID = "ea61";

		/// <summary>Signalled once the read thread has started.</summary>
		private AutoResetEvent _readThreadAvailable;
		/// <summary>Handle of the open device.</summary>
		private IntPtr _devHandle;
		/// <summary>Background thread reading data from the device.</summary>
		private Thread _recThread;
		/// <summary>Set to request termination of the read thread.</summary>
		private bool _killDeviceThread;

		public override bool Connected
		{
			get
			{
				return _devHandle != IntPtr.Zero;
			}
		}

		/// <summary>
		/// Connects this <see cref="USBExpressEndPoint"/> to the device specified by the given <see cref="EndPointInfo"/>.
		/// </summary>
		/// <param name="endPointInfo">The <see cref="EndPointInfo"/> to use to connect to the device.</param>
		/// <exception cref="IOException">Thrown when an error occurs connecting to the device.</exception>
		public override void Connect(EndPointInfo endPointInfo)
		{
			USBExpressEndPoint.EndPointSpecificInfo ep = (USBExpressEndPoint.EndPointSpecificInfo)endPointInfo.EndPointSpecific;

			ValidateAPI();

			// Reconnecting first closes the current device and stops its read thread, so a handle
			// and thread are never left behind.
			if (_devHandle != IntPtr.Zero) this.Disconnect();

			this.PreConnect(endPointInfo);

			_killDeviceThread = false;
			// A fresh event each time, so a signal from an earlier thread cannot release this
			// wait.
			_readThreadAvailable = new AutoResetEvent(false);

			// The connection string is the device index produced by GetDeviceLocations and is
			// passed to SI_Open as is.
			int deviceNumber = Convert.ToInt32(endPointInfo.ConnectionString);
			USBExpressAPI.SI_Result result = _api.SI_Open(deviceNumber, out _devHandle);
			if (result == USBExpressAPI.SI_Result.SI_SUCCESS)
			{
				result = _api.SI_SetBaudRate(_devHandle, ep.BaudRate);
				if (result == USBExpressAPI.SI_Result.SI_SUCCESS)
				{
					result = _api.SI_SetLineControl(_devHandle, (Int16)ep.LineControl);
					if (result == USBExpressAPI.SI_Result.SI_SUCCESS)
					{
						// Receive and transmit buffers are cleared before the read thread starts,
						// so bytes left over from before the connection are never delivered.
						_api.SI_FlushBuffers(_devHandle, 1, 1);

						_recThread = new Thread(usb_ReadData);
						_recThread.Start();
						// Connect does not return until the read thread is running, so PostConnect
						// and the caller never run before it.
						_readThreadAvailable.WaitOne();
					}
					else
					{
						// A device that cannot be configured is closed again, so Connected stays false.
						_api.SI_Close(_devHandle);
						_devHandle = IntPtr.Zero;
						throw new IOException("SI_SetLineControl failed with status: " + result.ToString() + ", LineControl: " + ep.LineControl.ToString());
					}
				}
				else
				{
					_api.SI_Close(_devHandle);
					_devHandle = IntPtr.Zero;
					throw new IOException("SI_SetBaudRate failed with status: " + result.ToString() + ", BaudRate: " + ep.BaudRate.ToString());
				}
			}
			else
				throw new IOException("SI_Open failed with status: " + result.ToString() + ", DeviceHandle: " + _devHandle.ToString());

			this.PostConnect(endPointInfo);
		}

		/// <summary>
		/// Disconnects from the connected device.
		/// </summary>
		public override void Disconnect()
		{
			this.PreDisconnect();

			// The read thread checks this flag only between reads; a first-byte read waits with no
			// timeout, which is why the Join can time out and Abort follow.
			_killDeviceThread = true;
			if (!_recThread.Join(1000))
			{
				Log.GetLibLog().Trace("USBExpress thread not responding to kill request. Thread will be aborted.");
				_recThread.Abort();
				if (!_recThread.Join(1000))
					Log.GetLibLog().Error("Unable to terminate the USBExpress device thread.");
			}


			//Close the device
			_api.SI_Close(_devHandle);
			// Clearing the handle makes Connected report false.
			_devHandle = IntPtr.Zero;

			this.PostDisconnect();
		}

		/// <summary>
		/// Sends the given bytes.
		/// </summary>
		/// <param name="data">The data to send to the remote end point.</param>
		public override void Send(byte[] data)
		{
			ValidateAPI();

			// The array is pinned so the GC cannot move it while SI_Write uses its address.
			GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
			Int32 bytesWritten = 0;
			// The address is cut down to 32 bits, so this only holds in a 32-bit process.
			USBExpressAPI.SI_Result status = _api.SI_Write(_devHandle, new IntPtr(handle.AddrOfPinnedObject().ToInt32()), data.Length, out bytesWritten, IntPtr.Zero);
			handle.Free();

			if (status != USBExpressAPI.SI_Result.SI_SUCCESS)
				throw new IOException("SI_Write failed sending " + data.Length + " bytes of data with status: " + status.ToString());

			/// This just generates a very small trace statement
			Log.GetComLog().Log(LogLevel.Trace, delegate() { return "EndPoint Tx: " + Utility.ToHexString(data); });
		}

		/// <summary>
		/// Sends the given bytes with the specified timeout.
		/// </summary>
		/// <param name="data">The data to send to the remote end point.</param>
		/// <param name="timeout">The time, in milliseconds, to wait before giving up.</param>
		public override void Send(byte[] data, int timeout)
		{
			ValidateAPI();

			GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
			Int32 bytesWritten = 0;
			USBExpressAPI.SI_Result status = _api.SI_Write(_devHandle, new IntPtr(handle.AddrOfPinnedObject().ToInt32()), data.Length, out bytesWritten, IntPtr.Zero);
			handle.Free();

			if (status != USBExpressAPI.SI_Result.SI_SUCCESS)
				throw new IOException("SI_Write failed sending " + data.Length + " bytes of data with status: " + status.ToString());

			/// This just generates a very small trace statement
			Log.GetComLog().Log(LogLevel.Trace, delegate() { return "EndPoint Tx: " + Utility.ToHexString(data); });
		}

		/// <summary>
		/// Flushes and clear internal receive buffers. Called to ensure that no data is read 
		/// by an UnSolicitedData sequence when connected devices stop sending data (on shutdown).
		/// Overrides implementation in <see cref="BaseEndPoint"/> and is called by it within
		/// ClearReceiveBuffers.
		/// </summary>
		public override void FlushReceiveBuffers()
		{
			_api.SI_FlushBuffers(_devHandle, 0, 1);
			ClearDataBuffer();
		}

		/// <summary>
		/// Gets a list of <see cref="EndPointInfo"/> objects describing the valid locations that this 
		/// <see cref="USBExpressEndPoint"/> type can connect to, or null if the <see cref="USBExpressEndPoint"/> 
		/// type does not support device discovery. Must be supported for EndPoints to be used with <see cref="DeviceFactory.Autoconnect()"/>.
		/// </summary>
		public static List<EndPointInfo> GetDeviceLocations()
		{
			List<EndPointInfo> retval = new List<EndPointInfo>();

			ValidateAPI();

			Int32 deviceCount = 0;
			USBExpressAPI.SI_Result result = _api.SI_GetNumDevices(out deviceCount);
			if (result == USBExpressAPI.SI_Result.SI_SUCCESS)
			{
				for (int deviceNumber = 0; deviceNumber < deviceCount; deviceNumber++)
				{
					string devVID = "";
					string devPID = "";

					StringBuilder sb = new StringBuilder(1024);
					// Product string option 3 is read as the vendor id and 4 as the product id;
					// both are lower-cased below and compared with DEVICE_VID and DEVICE_PID.
					result = _api.SI_GetProductString(deviceNumber, sb, 3);
					devVID = sb.ToString();

					sb = new StringBuilder(1024);
					result = _api.SI_GetProductString(deviceNumber, sb, 4);
					devPID = sb.ToString();

					if (devVID.ToLower() == DEVICE_VID && devPID.ToLower() == DEVICE_PID)
					{
						sb = new StringBuilder(1024);
						// Option 1 is read only to put a description in the trace log.
						result = _api.SI_GetProductString(deviceNumber, sb, 1);

						//Add the new device to the list
						EndPointInfo e = new EndPointInfo(deviceNumber.ToString(), null);
						retval.Add(e);

						Log.GetLibLog().Trace("PRIVIVAN USBExpress device discovered (" + deviceNumber.ToString() + "):" + sb.ToString());
					}
				}
				return retval;
			}
			else
				throw new IOException("SI_GetNumDevices failed with status: " + result.ToString());
		}

		/// <summary>
		/// Gets an <see cref="EndPointInfo"/> for the device at the given location, using the 
		/// given parameters, or null if no device exists at the given location.
		/// </summary>
		/// <param name="location">The device location as returned by <see cref="GetDeviceLocations"/>.</param>
		/// <param name="args">The extended parameters for <see cref="USBExpressEndPoint"/>.</param>
		public static EndPointInfo GetDeviceInfo(string location, Dictionary<string, string> args)
		{
			// Stays 0 if args has no BaudRate entry, and that 0 is later passed to SI_SetBaudRate.
			int baudRate = 0;
			// Starts at zero (1 stop bit, no parity) and each setting is OR-ed in. Example:
			// Parity=Even, DataBits=8, StopBits=1 gives 0x0020 | 0x0800 | 0x0000 = 0x0820.
			USBExpressEndPoint.LineControl lineControl = USBExpressEndPoint.LineControl.StopBits_1;

			foreach (string arg in args.Keys)
			{
				switch (arg)
				{
					case "Parity":
						// An unknown value throws ArgumentException from the converter, so the
						// whole call fails instead of skipping that setting.
						lineControl |= EndPointSpecificInfo.ParityStringToLineControl(args[arg]);
						break;
					case "DataBits":
						lineControl |= EndPointSpecificInfo.DataBitsStringToLineControl(args[arg]);
						break;
					case "StopBits":
						lineControl |= EndPointSpecificInfo.StopBitsStringToLineControl(args[arg]);
						break;
					case "BaudRate":
						baudRate = EndPointSpecificInfo.BaudRateFromString(args[arg]);
						break;
					default:
						Log.GetLibLog().Info("Unknown parameter passed to USBExpressEndPoint.GetDeviceInfo: " + arg + "=" + args[arg]);
						break;
				}
			}

			return new EndPointInfo(location, new EndPointSpecificInfo(baudRate, lineControl));
		}

		/// <summary>
		/// Ensures that the static <see cref="_api"/> is initialized and ready to use, or throws an exception.
		/// </summary>
		private static void ValidateAPI()
		{
			// Created lazily and shared across the process; nothing here guards against two
			// threads creating it at once.
			if (_api == null) _api = new USBExpressAPI();
		}

		/// <summary>This is the thread handler for the background thread that read all data from the device</summary>
		private void usb_ReadData()
		{
			_readThreadAvailable.Set();
			while (!_killDeviceThread)
			{
				try
				{
					// Blocks with no timeout until at least one byte arrives, so the loop does not
					// spin while the device is idle.
					byte[] readByte = ReadFromDevice(1, -1);
					// The rest of the packet is whatever the device reports as queued once the
					// first byte is in; on overflow this is 0 and only the first byte is
					// delivered.
					Int32 bytesToRead = CheckRxQueue() ;

					// With a count of 0 the read loop never runs and an empty array comes back, so
					// data then holds just the first byte.
					byte[] remainingData = ReadFromDevice(bytesToRead, 1500);

					byte[] data = new byte[readByte.Length + remainingData.Length];
					Array.Copy(readByte, data, readByte.Length);
					Array.Copy(remainingData, 0, data, readByte.Length, remainingData.Length);

					WriteToDataBuffer(data);
					// Listeners are called on the thread pool so a slow handler cannot hold up the
					// next device read; data is a fresh array on each pass, so every callback sees
					// its own packet.
					ThreadPool.QueueUserWorkItem(delegate(Object state) { this.OnDataAvailable(this, new EndPointDataAvailableEventArgs(data)); });
				}
				catch (Exception e)
				{
					Log.GetLibLog().ErrorException("Error on USBExpressEndPoint thread", e);
				}
			}
			Log.GetLibLog().Trace("USBExpress device thread terminated.");
		}

		/// <summary>
		/// Read a specified number of bytes from the USB device.  If the entire read is not satisfied within the timeout period, a <see cref="TimeoutException"/> is thrown.
		/// </summary>
		/// <param name="numberOfBytes">Ammount of bytes to read from the device</param>
		/// <param name="timeout">Timeout</param>
		/// <returns>Array of bytes read</returns>
		private byte[] ReadFromDevice(Int32 numberOfBytes, Int32 timeout)
		{
			ValidateAPI();

			Int32 bytesRead = 0;
			ManualResetEvent resetEvent = new ManualResetEvent(false);
			NativeOverlapped overlapped = new NativeOverlapped();
			bool useAdded = false;
			// The handle is kept alive and its raw value used as the overlapped event, so the
			// driver signals resetEvent when an asynchronous read completes.
			resetEvent.SafeWaitHandle.DangerousAddRef(ref useAdded);
			overlapped.EventHandle = resetEvent.SafeWaitHandle.DangerousGetHandle();
			byte[] retval = new byte[numberOfBytes];
			GCHandle handle = GCHandle.Alloc(retval, GCHandleType.Pinned);
			IntPtr outBuffer = handle.AddrOfPinnedObject();
			Int32 totalRead = 0;
			Int32 startTime = System.Environment.TickCount;

			try
			{
				while (totalRead != numberOfBytes)
				{
					// Each pass reads into the pinned buffer at offset totalRead, asking only for the
					// bytes still missing, so partial reads build up in order until numberOfBytes have
					// arrived.
					USBExpressAPI.SI_Result result = _api.SI_Read(_devHandle, new IntPtr(outBuffer.ToInt32() + totalRead), retval.Length - totalRead, out bytesRead, ref overlapped);
					if (result != USBExpressAPI.SI_Result.SI_SUCCESS)
					{
						if (result == USBExpressAPI.SI_Result.SI_IO_PENDING)
						{
							//Wait for data for timeout ms
							if (resetEvent.WaitOne(timeout))
							{
								UInt32 numberOfBytesTransferred;
								// Passing true waits for the transfer to finish, so
								// numberOfBytesTransferred is final before it is added to totalRead.
								Boolean success = Kernel32.GetOverlappedResult(_devHandle, ref overlapped, out numberOfBytesTransferred, true);

								if (!success)
									throw new Win32Exception(Marshal.GetLastWin32Error().ToString());

								totalRead += (Int32)numberOfBytesTransferred;
							}
							else
							{
								// The pending read is cancelled before throwing so the driver no
								// longer writes into retval and no longer signals the event.
								Boolean success = Kernel32.CancelIo(_devHandle);
								if (!success)
									throw new Win32Exception(Marshal.GetLastWin32Error().ToString());
								throw new TimeoutException("Timeout waiting for asynchronous IO using SI_Read (timeout: " + timeout + ", Bytes Read: " + totalRead + ")");
							}
						}
						else if (result == USBExpressAPI.SI_Result.SI_SYSTEM_ERROR_CODE)
							throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
					}
					else
						totalRead += bytesRead;

					//A timeout of -1 waits indefinitely
					if (timeout != -1)
					{
						//Check if we've timed out or exceeded our read count
						if (System.Environment.TickCount - startTime > timeout)
							throw new TimeoutException("Timeout waiting for data (Bytes To Read: " + numberOfBytes + ", Bytes Read: " + totalRead + ")");
					}
				}
			}
			finally
			{
				// Also on a timeout or error: the handle reference and the pinned buffer are
				// released and the event closed.
				resetEvent.SafeWaitHandle.DangerousRelease();
				handle.Free();
				resetEvent.Dispose();
			}

			return retval;
		}

		/// <summary>
		/// Call the SI_CheckRxQueue for the USB device to find out how many bytes are waiting to be read from the device.
		/// Flushes the receive buffers when the queue has overflowed.
		/// </summary>
		/// <returns>The number of bytes waiting to be read from the device</returns>
		private Int32 CheckRxQueue()
		{
            _api.SI_CheckRXQueue(_devHandle, out Int32 numberInQueue, out Int32 queueStatus);

			// When the queue has overflowed, pending data is dropped and the caller is told
			// nothing is waiting.
			if (queueStatus == 1) // Overflow
			{
				FlushReceiveBuffers();
				return 0;
			}

			return numberInQueue;

		}
    }
}
