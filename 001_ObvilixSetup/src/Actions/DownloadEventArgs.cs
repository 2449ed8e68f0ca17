/*
 * Event data raised by MultiThreadedWebDownloader. Progress carries the bytes received so far over
 * all parts, the total length and the measured speed. Completion says whether Cancel ended the
 * download or which exception did.
 */
using System;

namespace Obvilix.Setup.Actions
{
    public class DownloadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Cancel gives true with a null Error; a failure gives false with the exception.
        /// </summary>
        public bool Cancelled { get; private set; }

        /// <summary>
        /// Null when the download succeeded.
        /// </summary>
        public Exception Error { get; private set; }

        public DownloadCompletedEventArgs(bool cancelled, Exception error)
        {
            Cancelled = cancelled;
            Error = error;
        }
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public long ReceivedSize { get; private set; }
        public long TotalSize { get; private set; }

        /// <summary>
        /// Bytes per second.
        /// </summary>
        public long DownloadSpeed { get; private set; }

        public DownloadProgressChangedEventArgs(long receivedSize, long totalSize, long downloadSpeed)
        {
            ReceivedSize = receivedSize;
            TotalSize = totalSize;
            DownloadSpeed = downloadSpeed;
        }
    }
}
