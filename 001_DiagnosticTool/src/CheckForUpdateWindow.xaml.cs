/*
 * Offers the user a newer version of the program and either opens a purchase page or gets the
 * installer into the Downloads folder and runs it. The Update click chooses one of three paths:
 * the purchase link, a file that is already downloaded, or a FileDownloader that reports progress,
 * failure and completion through three callbacks. Each callback routes its UI changes through
 * Dispatcher.Invoke, so it works whichever thread calls it. Completion starts the installer and
 * ends the process. The cancelled flag keeps a failed download from updating the window, and the
 * Closing handler disposes the downloader.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for CheckForUpdateWindow.xaml
    /// </summary>
    public partial class CheckForUpdateWindow : Window
    {
        /// <summary>
        /// Only set when a real download starts; it stays null on the purchase and
        /// already-downloaded paths, which is why Closing checks it for null.
        /// </summary>
        FileDownloader filedl;
        string localFilePath;
        string newversion;
        string newurl;
        /// <summary>
        /// Set only by the Cancel button; the failure callback reads it to skip updating a window
        /// the user has dismissed.
        /// </summary>
        bool cancelled;
        bool availableForPurchase;
        bool alreadyDownloaded;

        public CheckForUpdateWindow(string newversion, string newurl, string message, bool availableforpurchase = false, bool alreadydownloaded = false)
        {
            InitializeComponent();
            availableForPurchase = availableforpurchase;
            alreadyDownloaded = alreadydownloaded;
            this.newversion = newversion;
            this.newurl = newurl;
            progressBar.Visibility = Visibility.Hidden;
            btnUpdate.IsEnabled = true;

            tbMessage.Text = message;
        }


        private static readonly ManualResetEvent AllDone = new ManualResetEvent(false);

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {

            if (availableForPurchase)
            {
                // Open Browser with Purchase URL
                Process p = Process.Start(newurl);
                this.Close();
                return;
            }

            // Built before the already-downloaded check so CompleteInstall has a path on both
            // paths; for example, version "2.1" gives the downloads path, then the assembly name,
            // then "_V2.1.exe", with no separator inserted between them.
            localFilePath = ExtensionMethods.GetDownloadsPath() + Assembly.GetEntryAssembly().GetName().Name + "_V" + newversion + ".exe";

            // Prevents a second click from starting a second download; only the failure callback
            // turns it back on.
            btnUpdate.IsEnabled = false;
            App.Log.Debug("Update required");

            if (alreadyDownloaded)
            {
                // Newer version already downloaded
                DownloadCompleted();
                return;
            }

            progressBar.Visibility = Visibility.Visible;

            // The three callbacks are progress, failure and completion, in that order.
            filedl = new FileDownloader(newurl, localFilePath, Update_download_progress_changed, Update_download_file_failed, DownloadCompleted);
            filedl.StartDownload();
        }

        private void Update_download_progress_changed(FileDownloader.ResponseEvent rEvent, float completed)
        {
            // This event handler is called in this threads context

            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    switch (rEvent)
                    {
                        case FileDownloader.ResponseEvent.DOWNLOADINGPACKAGE:
                            tbMessage.Text = Properties.Resources.DownloadingUpdate;
                            break;
                        case FileDownloader.ResponseEvent.DOWNLOADFAILED:
                            tbMessage.Text = Properties.Resources.DownloadFailed;
                            break;
                        case FileDownloader.ResponseEvent.DOWNLOADCOMPLETE:
                            tbMessage.Text = Properties.Resources.DownloadComplete;
                            break;
                        default:
                            break;
                    }
                    // The cast drops the fraction, so 42.7 shows as 42.
                    progressBar.Value = (int)completed;
                }
                catch (Exception e)
                {
                    App.Log.DebugException("Update_download_progress_changed", e);
                }
            });

        }

        private void Update_download_file_failed(Exception error)
        {
            // This event handler is called in this threads context

            try
            {
                // The partial file is deleted before the cancelled check, so it is removed whether
                // the user cancelled or the download failed.
                File.Delete(filedl.LocalFileSpecToSave);
                if (!cancelled) // No need to do anything is user selected cancel
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        // Appends the exception text on a new line only when an error was
                        // supplied; with null, only the resource message is shown.
                        tbMessage.Text = Properties.Resources.UpdateServerNotAvailable + ((error != null) ? (Environment.NewLine + error.Message) : "");
                        btnUpdate.IsEnabled = true;
                    });
                }
            }
            catch (Exception e)
            {
                App.Log.DebugException("Update_download_file_failed", e);
            }

        }
        private void DownloadCompleted()
        {
            try
            {
                // Invoke runs CompleteInstall on the UI thread and waits for it to finish.
                this.Dispatcher.Invoke(CompleteInstall);
            }
            catch (Exception e)
            {
                App.Log.DebugException("DownloadCompleted", e);
            }
        }

        private void CompleteInstall()
        {
            // This runs on the UI thread, so the window stays unresponsive for the full three
            // seconds.
            Thread.Sleep(3000); // Delay to allow UI thread to catch up in case we received no progress updates

            try
            {
                Process.Start(localFilePath);
            }
            catch (Exception e)
            {
                App.Log.DebugException("Process", e);
                // On failure the window stays open with the error shown and the Update button
                // still disabled.
                tbMessage.Text = Properties.Resources.UpdateFailed + Environment.NewLine + e.Message;
                return;
            }

            // Reached only after the installer started, and ends the whole process with exit code
            // 0.
            Environment.Exit(0);
        }

        /// <summary>
        /// Handle the click event for the Cancel button
        /// </summary>
        /// <param name="sender">Object reference associated with the Click event</param>
        /// <param name="e">Optional arguments describing the event</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so that any failure reported afterwards skips touching the window.
            cancelled = true;
            this.Close();
        }


        /// <summary>
        /// Event to handle Closing requests for the window
        /// </summary>
        /// <param name="sender"><see cref="object"/> describing who sent the request</param>
        /// <param name="e"><see cref="CancelEventArgs"/> contains information about the request</param>
        private void CheckForUpdate_Closing(object sender, CancelEventArgs e)
        {
            App.Log.Debug("Check for Firmware update window - Closing");
            try
            {
                if (filedl != null)
                {
                    // Runs on every close, including Cancel, while a download may still be in
                    // progress.
                    filedl.Dispose();
                }
            }
            catch (Exception exc)
            {
                App.Log.DebugException("CFFWindow_Closing", exc);
            }

        }
    }
}
