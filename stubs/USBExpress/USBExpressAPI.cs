// Stand-in for the USBXpress driver API (the SiUSBXp calls behind USBExpressAPI): no USBXpress
// device is attached here, so the device count is 0 and opening any device reports "not found".
using System;
using System.Text;
using System.Threading;

namespace PRIVIVAN.DNL2.Core.API.USBExpress
{
	public class USBExpressAPI
	{
		public enum SI_Result
		{
			SI_SUCCESS = 0x00,
			SI_DEVICE_NOT_FOUND = 0xFF,
			SI_INVALID_HANDLE = 0x01,
			SI_SYSTEM_ERROR_CODE = 0x0C,
			SI_IO_PENDING = 0x0F,
		}

		/// <summary>
		/// The count is fixed at 0 here, while SiUSBXp counts the attached USBXpress devices; the
		/// other calls ignore their arguments and answer not found or invalid handle.
		/// </summary>
		public SI_Result SI_GetNumDevices(out int numDevices)
		{
			numDevices = 0;
			return SI_Result.SI_SUCCESS;
		}

		public SI_Result SI_GetProductString(int deviceNum, StringBuilder productString, int options)
		{
			return SI_Result.SI_DEVICE_NOT_FOUND;
		}

		public SI_Result SI_Open(int deviceNum, out IntPtr handle)
		{
			handle = IntPtr.Zero;
			return SI_Result.SI_DEVICE_NOT_FOUND;
		}

		public SI_Result SI_Close(IntPtr handle)
		{
			return SI_Result.SI_INVALID_HANDLE;
		}

		public SI_Result SI_SetBaudRate(IntPtr handle, int baudRate)
		{
			return SI_Result.SI_INVALID_HANDLE;
		}

		public SI_Result SI_SetLineControl(IntPtr handle, short lineControl)
		{
			return SI_Result.SI_INVALID_HANDLE;
		}

		public SI_Result SI_FlushBuffers(IntPtr handle, byte flushTransmit, byte flushReceive)
		{
			return SI_Result.SI_INVALID_HANDLE;
		}

		public SI_Result SI_Write(IntPtr handle, IntPtr buffer, int numBytesToWrite, out int numBytesWritten, IntPtr overlapped)
		{
			numBytesWritten = 0;
			return SI_Result.SI_INVALID_HANDLE;
		}

		public SI_Result SI_Read(IntPtr handle, IntPtr buffer, int numBytesToRead, out int numBytesReturned, ref NativeOverlapped overlapped)
		{
			numBytesReturned = 0;
			return SI_Result.SI_INVALID_HANDLE;
		}

		public SI_Result SI_CheckRXQueue(IntPtr handle, out int numBytesInQueue, out int queueStatus)
		{
			numBytesInQueue = 0;
			queueStatus = 0;
			return SI_Result.SI_INVALID_HANDLE;
		}
	}
}
