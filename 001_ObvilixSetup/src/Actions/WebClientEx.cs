/*
 * Runs a file download on a background thread through a multi-threaded downloader and re-raises
 * its progress and completion events to this wrapper's subscribers. DownloadFileAsync packs the
 * URL and target path into a DownloadItem, DoDownload unpacks it on the new thread, and
 * DownloadFile wires the events and begins the download. The downloader arrives as the event
 * sender, which is what CancelAsync needs in order to stop it.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Net;

namespace Obvilix.Setup.Actions
{
    internal class WebClientEx
    {
        public delegate void DownloadProgressChangedEventHandlerEx(object sender, DownloadProgressChangedEventArgsEx e);

        #region Events
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        #endregion

        #region Methods
        public void DownloadFileAsync(string downloadUrl, string fileLocation)
        {
            DownloadItem downloadParam = new DownloadItem(downloadUrl, fileLocation);
            ParameterizedThreadStart threadStart = DoDownload;

            // As a background thread, it does not keep the process alive once the foreground
            // threads exit.
            Thread downloadThread = new System.Threading.Thread(threadStart) {IsBackground=true};
           
            downloadThread.Start(downloadParam);
        }

        private bool _IsCancelled;
        /// <summary>
        /// The sender must be the downloader itself, as passed to the forwarded event handlers, or
        /// the cast throws.
        /// </summary>
        public void CancelAsync(object sender)
        {
            _IsCancelled = true;
            ((MultiThreadedWebDownloader)sender).Cancel();
        }

        public void DoDownload(object obj)
        {
            DownloadItem downloadParam = (DownloadItem) obj;
            DownloadFile(downloadParam.DownloadUrl, downloadParam.LocalFilePath);
        }

        public void DownloadFile(string downloadUrl, string localFilename)
        {
            MultiThreadedWebDownloader downloader = new MultiThreadedWebDownloader(downloadUrl);
            WebProxy proxy = null;

            downloader.DownloadCompleted += downloader_DownloadCompleted;
            downloader.DownloadProgressChanged += downloader_DownloadProgressChanged;

            // The proxy is explicitly set to null on every download.
            downloader.Proxy = proxy;
            downloader.DownloadPath = localFilename;
            downloader.BeginDownload();
        }

        void downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Forwards the original sender rather than this wrapper, so handlers can hand it back
            // to CancelAsync.
            DownloadProgressChanged(sender, e);
        }

        void downloader_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
        {
            DownloadCompleted(sender, e);
        }
        #endregion
    }

    internal class DownloadItem
    {
        public string DownloadUrl { get; set; }
        public string LocalFilePath { get; set; }

        public DownloadItem(string downloadUrl, string localFilePath)
        {
            DownloadUrl = downloadUrl;
            LocalFilePath = localFilePath;
        }
    }

    public class DownloadProgressChangedEventArgsEx : ProgressChangedEventArgs
    {
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }

        /// <summary>
        /// The percentage is computed in long arithmetic before the cast. For example, 512 of 2048
        /// bytes gives 51200 / 2048 = 25. A total of zero throws DivideByZeroException.
        /// </summary>
        public DownloadProgressChangedEventArgsEx(long bytesReceived, long totalBytesToReceive)
            : base((int)(bytesReceived * 100L / totalBytesToReceive), null)
        {
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }
    }
}
