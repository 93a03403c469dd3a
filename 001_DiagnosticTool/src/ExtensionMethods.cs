using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Small helpers used across the program.
    /// </summary>
    public static class ExtensionMethods
    {
        private static readonly Guid DownloadsFolderId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        /// <summary>The user's Downloads folder, ending with a separator.</summary>
        public static string GetDownloadsPath()
        {
            string path = null;
            try
            {
                if (SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out path) != 0)
                {
                    path = null;
                }
            }
            catch (Exception)
            {
                path = null;
            }
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The bytes of an ECU identification text as the ECU stores it (one ASCII byte per
        /// character, e.g. an engine serial number "123456ABCD").
        /// </summary>
        public static byte[] StringToByteArray(this string text)
        {
            return System.Text.Encoding.ASCII.GetBytes(text);
        }

        /// <summary>Lets the user pick a file to open; null when none is picked.</summary>
        public static string SelectFile(string title)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Title = title };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>Reads an object of type T from its XML text.</summary>
        public static T Deserialize<T>(this string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
