/*
 * Registers a system-wide key combination with the Win32 RegisterHotKey call on a window's handle.
 * It hooks that window's message loop through HwndSource and raises HotKeyPressed for WM_HOTKEY
 * messages carrying this instance's id. Each instance takes a fresh id from a static counter.
 * Dispose unregisters the key and removes the hook, and repeated calls do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Diagnostic_Tool
{
    /// <summary>
    /// A system-wide hot key registered on a window handle; raises HotKeyPressed when pressed.
    /// Dispose unregisters it.
    /// </summary>
    public class HotKey : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// The first HotKey gets id 0x7000, the next 0x7001, and so on.
        /// </summary>
        private static int nextId = 0x7000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly IntPtr handle;
        private readonly int id;
        private HwndSource source;
        private bool disposed;

        public event Action<HotKey> HotKeyPressed;

        public HotKey(ModifierKeys modifierKeys, Key key, Window window)
        {
            id = nextId++;

            WindowInteropHelper helper = new WindowInteropHelper(window);
            // EnsureHandle creates the Win32 handle if the window has not been shown yet, so a hot
            // key can be made before Show.
            handle = helper.EnsureHandle();
            source = HwndSource.FromHwnd(handle);
            // The hook is in place before registration, and it is removed again if registration
            // fails.
            source.AddHook(HwndHook);

            if (!RegisterHotKey(handle, id, (uint)modifierKeys, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                source.RemoveHook(HwndHook);
                throw new InvalidOperationException("RegisterHotKey failed, error " + Marshal.GetLastWin32Error());
            }
        }

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // wParam holds the registered id, so several HotKey instances on one window each react
            // only to their own key.
            if (msg == WM_HOTKEY && wParam.ToInt32() == id)
            {
                HotKeyPressed?.Invoke(this);
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // The flag is set first so a second Dispose returns at once.
            disposed = true;
            UnregisterHotKey(handle, id);
            if (source != null)
            {
                source.RemoveHook(HwndHook);
                source = null;
            }
        }
    }
}
