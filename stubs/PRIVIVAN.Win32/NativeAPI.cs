// Stand-in for PRIVIVAN.Win32.NativeAPI (the User32/Kernel32 P/Invoke declarations of the Windows
// device access assembly). Only the members 002 calls; nothing here touches the operating system.
using System;
using System.Threading;

namespace PRIVIVAN.Win32.NativeAPI
{
	public static class User32
	{
		/// <summary>Payload of a device-interface arrival/removal notice.</summary>
		public struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public Guid dbcc_classguid;
			public string dbcc_name;
		}
	}

	public static class Kernel32
	{
		/// <summary>No overlapped I/O exists here: nothing is pending, so nothing completes.</summary>
		public static bool GetOverlappedResult(IntPtr hFile, ref NativeOverlapped lpOverlapped, out uint lpNumberOfBytesTransferred, bool bWait)
		{
			lpNumberOfBytesTransferred = 0;
			return false;
		}

		public static bool CancelIo(IntPtr hFile)
		{
			return false;
		}
	}
}
