using System.Runtime.InteropServices;
using System;

namespace Diagnostic_Tool.Utilities
{
    /// <summary>
    /// WINDOWPLACEMENT structure
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowPlacement
    {
        /// <summary>
        /// Fields stay in this order with sequential layout so the struct matches WINDOWPLACEMENT
        /// when marshalled.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;

        /// <summary>
        /// Native POINT: two 32-bit integers.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Native RECT: four 32-bit integers, edges rather than a size.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
