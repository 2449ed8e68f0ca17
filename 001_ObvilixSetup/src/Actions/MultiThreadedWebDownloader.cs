/*
 * BeginDownload probes the URL with one request and creates the target file. It then either reads
 * that response on one thread, or drops it and starts four threads that each request their own
 * byte range. Every part writes into the shared FileStream at its own offset under _Sync, adds to
 * the received count and reports progress and speed. The last part to end, the first failure, or
 * Cancel goes through Finish, which aborts every request made, closes the file, gives back the
 * extra connections and raises DownloadCompleted. Set Proxy and DownloadPath before BeginDownload,
 * which blocks until the probe's response arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Obvilix.Setup.Actions
{
    /// <summary>
    /// Downloads a file over HTTP into DownloadPath. When the server gives the length and accepts
    /// byte ranges, the file comes in several ranges at once, each on its own thread; otherwise in
    /// one stream. DownloadCompleted is raised exactly once, and no thread writes after it.
    /// </summary>
    public class MultiThreadedWebDownloader
    {
        private const int MaxParts = 4;
        private const int BufferSize = 64 * 1024;

        /// <summary>
        /// Guards _Requests, the file, the counters and _Finished; part threads take it once per
        /// buffer.
        /// </summary>
        private readonly object _Sync = new object();
        private readonly List<WebRequest> _Requests = new List<WebRequest>();
        private FileStream _File;
        private ServicePoint _ServicePoint;
        private long _TotalSize;
        private long _ReceivedSize;
        /// <summary>
        /// Parts not yet complete; set before any part thread starts, so no part can reach zero
        /// early.
        /// </summary>
        private int _PartsLeft;
        private bool _Finished;
        private Stopwatch _Clock;
        /// <summary>
        /// Clock time and received count at the last speed sample; the speed is the growth since
        /// then.
        /// </summary>
        private TimeSpan _SpeedSampleTime;
        private long _SpeedSampleSize;
        private long _Speed;

        private string Url { get; set; }

        public WebProxy Proxy { get; set; }
        public string DownloadPath { get; set; }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

        public MultiThreadedWebDownloader(string url)
        {
            Url = url;
        }

        public void BeginDownload()
        {
            try
            {
                HttpWebRequest request = CreateRequest();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                _TotalSize = response.ContentLength;
                bool acceptsRanges = "bytes".Equals(response.Headers[HttpResponseHeader.AcceptRanges], StringComparison.OrdinalIgnoreCase);

                _File = new FileStream(DownloadPath, FileMode.Create, FileAccess.Write, FileShare.None);
                _Clock = Stopwatch.StartNew();

                // A missing length gives -1, and fewer than four bytes would make zero-length
                // parts. Both cases, like a server without byte ranges, take the single stream.
                if (!acceptsRanges || _TotalSize < MaxParts)
                {
                    _PartsLeft = 1;
                    // The probe's response is read as the body, so the single stream costs no
                    // second request; a length of -1 turns off the end check in DownloadPart.
                    StartPart(0, _TotalSize, response);
                    return;
                }

                // In the range case the probe only supplied the headers; its body is dropped and
                // each part requests its own range.
                request.Abort();
                response.Close();

                // Each part needs its own connection, and .NET allows only two per host unless
                // told otherwise.
                _ServicePoint = request.ServicePoint;
                lock (_ServicePoint)
                    _ServicePoint.ConnectionLimit += MaxParts;

                // With 10 bytes, partSize is 2 and the parts are 0-1, 2-3, 4-5 and 6-9; the last
                // one takes the remainder of the division.
                long partSize = _TotalSize / MaxParts;
                _PartsLeft = MaxParts;
                for (int i = 0; i < MaxParts; i++)
                {
                    long from = i * partSize;
                    long length = (i == MaxParts - 1) ? _TotalSize - from : partSize;
                    StartPart(from, length, null);
                }
            }
            catch (Exception ex)
            {
                // A failure before the parts start, such as an HTTP error on the probe or a file
                // that can't be created, ends the download here with that exception.
                Finish(false, ex);
            }
        }

        public void Cancel()
        {
            // Aborting the requests makes any part blocked in GetResponse or Read throw; that
            // part's own Finish call then returns at once, so only the cancellation is reported.
            Finish(true, null);
        }

        private HttpWebRequest CreateRequest()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Proxy = Proxy;
            // Every request is listed, the probe included, so that Finish can abort it.
            lock (_Sync)
                _Requests.Add(request);
            return request;
        }

        private void StartPart(long position, long length, HttpWebResponse response)
        {
            // Background threads don't keep the process alive while a part is still blocked on the
            // network.
            Thread thread = new Thread(() => DownloadPart(position, length, response)) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Writes the bytes from position on; a length of -1 means the server did not give one.
        /// Without a response, the part asks for its own range.
        /// </summary>
        private void DownloadPart(long position, long length, HttpWebResponse response)
        {
            try
            {
                if (response == null)
                {
                    HttpWebRequest request = CreateRequest();
                    // AddRange takes an inclusive end, so the part at 5000 with length 5000 asks
                    // for bytes 5000-9999.
                    request.AddRange(position, position + length - 1);
                    response = (HttpWebResponse)request.GetResponse();
                    // A server that ignores the range answers 200 with the whole file, which this
                    // part would write at its own offset; so any status but 206 fails the
                    // download.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                        throw new WebException("The server did not send the requested range.");
                }

                long end = position + length;
                using (response)
                using (Stream stream = response.GetResponseStream())
                {
                    byte[] buffer = new byte[BufferSize];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (_Sync)
                        {
                            // Once Finish has run, the file is closed, so a part that read one
                            // more buffer stops without writing it or reporting.
                            if (_Finished)
                                return;
                            // All parts share one FileStream, so each write first seeks to this
                            // part's own position.
                            _File.Position = position;
                            _File.Write(buffer, 0, read);
                            position += read;
                            _ReceivedSize += read;
                            ReportProgress();
                        }
                    }
                }

                // With a known length, a body that ends early fails the whole download rather than
                // leave a gap in the file; with length -1, any end counts as complete.
                if (length >= 0 && position != end)
                    throw new IOException("The connection closed before the download was complete.");

                lock (_Sync)
                {
                    // With four parts the counter falls from 4 to 0, and only the part that brings
                    // it to zero raises success.
                    if (--_PartsLeft == 0)
                        Finish(false, null);
                }
            }
            catch (Exception ex)
            {
                Finish(false, ex);
            }
        }

        /// <summary>
        /// Called under the lock. The speed is measured over about a second.
        /// </summary>
        private void ReportProgress()
        {
            TimeSpan now = _Clock.Elapsed;
            double seconds = (now - _SpeedSampleTime).TotalSeconds;
            // The speed is recomputed about once a second, and once early while it is still 0. For
            // example, 300,000 bytes received since a sample taken 1.5 s ago give 200,000 bytes
            // per second.
            if (seconds >= 1 || (_Speed == 0 && seconds > 0))
            {
                _Speed = (long)((_ReceivedSize - _SpeedSampleSize) / seconds);
                _SpeedSampleSize = _ReceivedSize;
                _SpeedSampleTime = now;
            }

            var handler = DownloadProgressChanged;
            // With length -1 no progress event is raised, though the received count and the speed
            // still advance.
            if (_TotalSize > 0 && handler != null)
                handler(this, new DownloadProgressChangedEventArgs(_ReceivedSize, _TotalSize, _Speed));
        }

        private void Finish(bool cancelled, Exception error)
        {
            lock (_Sync)
            {
                // A part that fails after Cancel or after another failure returns here, so only
                // the first outcome is reported.
                if (_Finished)
                    return;
                _Finished = true;

                foreach (WebRequest request in _Requests)
                    request.Abort();
                if (_File != null)
                    _File.Close();
                if (_ServicePoint != null)
                {
                    // Gives back the connections added in BeginDownload; _ServicePoint stays null
                    // on the single stream, so nothing is taken away there.
                    lock (_ServicePoint)
                        _ServicePoint.ConnectionLimit -= MaxParts;
                }

                var handler = DownloadCompleted;
                // Raised while _Sync is still held, on whichever thread finished, so no part
                // writes while the handler runs.
                if (handler != null)
                    handler(this, new DownloadCompletedEventArgs(cancelled, error));
            }
        }
    }
}
