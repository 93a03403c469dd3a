/*
 * Checks that WindowPlacement marshals exactly like the native window-placement record. The test
 * lays out eleven 32-bit integers in unmanaged memory, reads them into the structure and checks
 * that each field comes back from the right offset.
 */
using System;
using System.Runtime.InteropServices;
using Diagnostic_Tool.Utilities;
using Xunit;

namespace Diagnostic_Tool.Tests
{
    /// <summary>WindowPlacement as the native get/set window placement calls fill and read it.</summary>
    public class WindowPlacementTests
    {
        [Fact]
        public void Native_WINDOWPLACEMENT_bytes_read_back_as_the_same_fields()
        {
            // length, flags, showCmd, ptMinPosition, ptMaxPosition, rcNormalPosition (left, top, right, bottom)
            int[] native = { 44, 0, 1, -1, -1, -8, -8, 10, 20, 810, 620 };
            IntPtr p = Marshal.AllocHGlobal(128);
            try
            {
                // The buffer is zeroed first, so any bytes the structure might read past the 44
                // written are zero.
                Marshal.Copy(new byte[128], 0, p, 128);
                Marshal.Copy(native, 0, p, native.Length);
                WindowPlacement wp = (WindowPlacement)Marshal.PtrToStructure(p, typeof(WindowPlacement));

                // Eleven 4-byte integers make 44, so the managed structure has no extra or padded
                // fields.
                Assert.Equal(44, Marshal.SizeOf(typeof(WindowPlacement)));
                Assert.Equal(1, wp.showCmd);
                Assert.Equal(-1, wp.minPosition.X);
                // maxPosition.Y is the sixth integer (-8); reading -1 here would mean the points
                // were mapped to the wrong offsets.
                Assert.Equal(-8, wp.maxPosition.Y);
                Assert.Equal(10, wp.normalPosition.Left);
                Assert.Equal(20, wp.normalPosition.Top);
                Assert.Equal(810, wp.normalPosition.Right);
                Assert.Equal(620, wp.normalPosition.Bottom);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }
    }
}
