using System.Runtime.InteropServices;
using System;
using System.Windows;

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
        public Point minPosition;
        public Point maxPosition;
        public Rect normalPosition;
    }
}
