using System;
using System.Configuration;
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

        /// <summary>Writes the program's configuration, with the user's current settings, to <paramref name="path"/>.</summary>
        public static void SaveConfiguration(string path)
        {
            Diagnostic_Tool.Properties.Settings.Default.Save();
            string appConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            using (StreamWriter w = new StreamWriter(path))
            {
                if (File.Exists(appConfig))
                {
                    w.WriteLine(File.ReadAllText(appConfig));
                }
                try
                {
                    string userConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                    if (File.Exists(userConfig))
                    {
                        w.WriteLine("<!-- " + userConfig + " -->");
                        w.WriteLine(File.ReadAllText(userConfig));
                    }
                }
                catch (ConfigurationErrorsException ex)
                {
                    App.Log.DebugException("SaveConfiguration: no user configuration", ex);
                }
            }
        }
    }
}
