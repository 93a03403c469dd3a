/*
 * Collects diagnostic material into the current log directory, packs it into a zip and passes it
 * to an upload worker. The steps run in order: find the log directory from the NLog "logfile"
 * target, write a screenshot there, save the configuration, robocopy the program's own folder into
 * it, and package the directory's top-level files. The zip is then handed to DebugUploadWorker,
 * and the saved configuration copy is removed afterwards.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Net.Mail;
using System.Diagnostics;
using System.Reflection;


namespace Diagnostic_Tool
{
    public class SubmitDebug
    {
        /// <summary>
        /// Turns a GDI bitmap into a WPF BitmapImage by writing it as BMP into memory and decoding
        /// it back.
        /// </summary>
        private static BitmapImage BitmapImage2Bitmap(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                // Save leaves the stream position at the end, so it is rewound before decoding.
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the image during EndInit, so the image stays usable after the
                // using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }

        public static void DoSubmitLogDir(string condition = "debug", string mailsubject = "Debug information submitted")
        {
            // An empty string comes back when no file target named "logfile" exists.
            string LogDirectory = GetCurrentLogDirectory("logfile");

            System.Drawing.Bitmap bmp = Utility.CaptureScreen();
            // now write the screen image to the log directory so it can be included in the debug package
            if (bmp != null)
            {
                using (var stream = new FileStream(LogDirectory + @"\curscreen.png", FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(BitmapImage2Bitmap(bmp)));
                    encoder.Save(stream);
                }
            }

            // save the config file into the log directory
            string debugconfigname = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string tempConfigName = LogDirectory + "\\" + Path.GetFileName(debugconfigname);
            try
            {
                if (File.Exists(tempConfigName))
                    File.Delete(tempConfigName);
                // Any copy left from an earlier run is deleted first, so the saved file reflects
                // the current settings.
                Utility.SaveConfiguration(tempConfigName);
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = "robocopy";
                // Without extra switches, robocopy copies only the top-level files of the
                // executable's folder into the log directory. WaitForExit makes sure those files
                // are there before packaging.
                startInfo.Arguments = String.Format(@"""{0}"" ""{1}"" ", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LogDirectory);
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }
            catch {}


            // GetTempFileName creates an empty .tmp file. Appending ".zip" gives a separate path,
            // so the package does not overwrite it.
            string absPath = Path.GetTempFileName() + ".zip";
            Package package = Package.Open(absPath, FileMode.Create, FileAccess.ReadWrite);
            string directory = LogDirectory;
            AddDirectoryToContentType(directory, package);
            package.Close();

            FileInfo zippedFilePath = new FileInfo(absPath);

            App.Log.Debug(@"Added the following zip file for diagnostic package submit: " + absPath + ", size=" + zippedFilePath.Length.ToString());
            try
            {
                Thread.Sleep(3000);
                DebugUploadWorker uploadWorker = new DebugUploadWorker(null, null, absPath, condition, mailsubject);
            }
            finally 
            {                 
                // Only the configuration copy is removed here. The screenshot and the robocopied
                // files stay in the log directory.
                if (File.Exists(tempConfigName))
                    File.Delete(tempConfigName);
            }
        }

        /// <summary>
        /// Packages only the files directly inside the directory. Subdirectories are not walked,
        /// and a file that fails to be added is skipped so the rest still go in.
        /// </summary>
        private static void AddDirectoryToContentType(string source, Package package)
        {
            // Check is this is a file or a directory
             if ((File.GetAttributes(source) & FileAttributes.Directory) == FileAttributes.Directory)
             {
                string[] fileEntries = Directory.EnumerateFiles(source).ToArray<string>();

                 foreach (string fileName in fileEntries)
                 {
                     try
                     {
                         AddToContentType(fileName, package);
                     }
                     catch
                     {
                     }
                 }
             }
        }

        /// <summary>
        /// Each file becomes a package part named after its file name, and every part is marked
        /// text/plain whatever its content.
        /// </summary>
        private static void AddToContentType(string source, Package package)
        {
            // Check if the file to be added exists on disk which is should...
            if (File.Exists(source))
            {
                Uri partUriDocument = new Uri("/" + Path.GetFileName(source), UriKind.Relative);
                string mimeType = System.Net.Mime.MediaTypeNames.Text.Plain;
                // The part is created before the read. If both read attempts fail, an empty part
                // stays in the package.
                PackagePart packagePart = package.CreatePart(partUriDocument, mimeType, CompressionOption.Normal);

                // First try to read the file from the disk location otherwise read the file after copying it and place the contents of the file
                //  into the package part format for representing the file
                byte[] bytes;
                try
                {
                    bytes = File.ReadAllBytes(source);
                }
                catch (Exception ex)
                {
                    // Reading failed so copy the file
                    App.Log.DebugException("AddToContentType: Could not access file, will try to copy before reading", ex); 
                    try
                    {
                        // Overwrite is set, so a leftover "_tmp" copy from an earlier run does not
                        // block this copy.
                        File.Copy(source, source + "_tmp", true);
                        bytes = File.ReadAllBytes(source + "_tmp");
                    }
                    catch (Exception ex1)
                    {
                        App.Log.DebugException("AddToContentType: Copy and Read", ex1);
                        return;
                    }
                }
                packagePart.GetStream().Write(bytes, 0, bytes.Length);
                try
                {
                    // This runs even when no copy was made. File.Delete does not throw for a path
                    // that does not exist.
                    File.Delete(source + "_tmp");
                }
                catch (Exception ex)
                {
                    App.Log.DebugException("AddToContentType: Delete temp file failed: " + source + "_tmp", ex);
                }
            }
        }

        /// <summary>
        /// Retrieves the full path of the log directory defined in the NLog settings based on the targetname given as argument.
        /// </summary>
        /// <param name="targetname">Logging target name.</param>
        private static string GetCurrentLogDirectory(string targetname)
        {
            var target = NLog.LogManager.Configuration.FindTargetByName(targetname) as NLog.Targets.FileTarget;
            if (target != null)
            {
                // The file name layout is rendered with an empty event and the "NGT\" segment is
                // removed before the directory is taken. For example, "C:\Logs\NGT\app.log"
                // becomes "C:\Logs\app.log", which gives "C:\Logs".
                return System.IO.Path.GetDirectoryName(target.FileName.Render(NLog.LogEventInfo.CreateNullEvent()).Replace("NGT\\", ""));
            }
            return string.Empty;
        }
    }
}
