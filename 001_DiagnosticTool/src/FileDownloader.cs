/*
 * Downloads one URL to a local file on a WebClient and turns the client's events into calls on the
 * three callbacks. StartDownload creates the client, adds the system default proxy only when the
 * app's internet check found the proxy credentials valid, and starts the transfer. Progress events
 * go out as DOWNLOADINGPACKAGE with the client's percent. The completion handler reports either
 * DOWNLOADFAILED and then the failed callback, or DOWNLOADCOMPLETE at 100 and then the completed
 * callback. Dispose cancels a transfer still running and releases the client.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Downloads a URL to a local file in the background and reports progress, failure and
    /// completion through the callbacks (called on a worker thread).
    /// </summary>
    public class FileDownloader : IDisposable
    {
        public enum ResponseEvent
        {
            DOWNLOADINGPACKAGE,
            DOWNLOADFAILED,
            DOWNLOADCOMPLETE
        }

        public delegate void ProgressHandler(ResponseEvent responseEvent, float percent);
        public delegate void FailedHandler(Exception error);
        public delegate void CompletedHandler();

        private readonly string url;
        private readonly ProgressHandler progress;
        private readonly FailedHandler failed;
        private readonly CompletedHandler completed;
        private WebClient client;

        public FileDownloader(string url, string localFileSpec, ProgressHandler progress, FailedHandler failed, CompletedHandler completed)
        {
            this.url = url;
            LocalFileSpecToSave = localFileSpec;
            this.progress = progress;
            this.failed = failed;
            this.completed = completed;
        }

        public string LocalFileSpecToSave { get; private set; }

        public void StartDownload()
        {
            client = new WebClient();
            // With any other check state the client keeps its own default proxy setting.
            if (App.Instance.ConnectedToInternet == App.InternetCheckerState.ProxyCredentialsOk)
            {
                client.Proxy = WebRequest.DefaultWebProxy;
            }
            client.DownloadProgressChanged += (s, e) => progress?.Invoke(ResponseEvent.DOWNLOADINGPACKAGE, e.ProgressPercentage);
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            App.Log.Debug("FileDownloader: " + url + " -> " + LocalFileSpecToSave);
            // A malformed url makes the Uri constructor throw here, on the caller's thread, so it
            // never reaches the failed callback.
            client.DownloadFileAsync(new Uri(url), LocalFileSpecToSave);
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled download takes the failure path too. Progress hears DOWNLOADFAILED with
            // 0 before the failed callback gets the error.
            if (e.Cancelled || e.Error != null)
            {
                App.Log.DebugException("FileDownloader failed", e.Error);
                progress?.Invoke(ResponseEvent.DOWNLOADFAILED, 0);
                failed?.Invoke(e.Error);
                return;
            }
            // 100 is reported whatever percent the last progress event carried.
            progress?.Invoke(ResponseEvent.DOWNLOADCOMPLETE, 100);
            completed?.Invoke();
        }

        public void Dispose()
        {
            if (client != null)
            {
                // CancelAsync is only called while a transfer is still running.
                if (client.IsBusy)
                {
                    client.CancelAsync();
                }
                client.Dispose();
                client = null;
            }
        }
    }
}
