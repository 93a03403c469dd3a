using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Helpers for the debug package.
    /// </summary>
    public static class Utility
    {
        /// <summary>Picture of the whole screen; null when it cannot be taken.</summary>
        public static Bitmap CaptureScreen()
        {
            try
            {
                Rectangle bounds = SystemInformation.VirtualScreen;
                Bitmap bmp = new Bitmap(bounds.Width, bounds.Height);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                }
                return bmp;
            }
            catch (Exception ex)
            {
                App.Log.DebugException("CaptureScreen failed", ex);
                return null;
            }
        }

        /// <summary>Copies the program's own configuration file to <paramref name="path"/>.</summary>
        public static void SaveConfiguration(string path)
        {
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, path, true);
        }
    }
}
