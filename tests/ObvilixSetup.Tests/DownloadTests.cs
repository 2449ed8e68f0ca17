/*
 * Tests DownloadAction against an HTTP listener that serves a zip holding Setup.exe, a slow
 * megabyte, and 404 for any other path. Each test starts downloads on one shared ActionManager and
 * then polls DownloadCompletedResult until an outcome appears. The tests check that a zip yields
 * its FileToRun and its bytes in Data with full progress. They check that a file missing from the
 * zip gives CompletedWithError, and that a 404 does too, after exactly three requests. They also
 * check that Cancel ends a slow download as a user cancellation that is not retried.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Ionic.Zip;
using Obvilix.Setup.Actions;
using Xunit;

namespace Obvilix.Setup.Tests
{
    public class DownloadTests : IDisposable
    {
        private readonly ActionManager _Manager = TestHost.NewManager();
        private readonly byte[] _Zip;
        private readonly TestServer _Server;

        public DownloadTests()
        {
            var content = new byte[20000];
            // Seed 1 makes the content, and so the zip, the same on each run.
            new Random(1).NextBytes(content);
            using (var stream = new MemoryStream())
            using (var zip = new ZipFile())
            {
                zip.AddEntry("Setup.exe", content);
                zip.Save(stream);
                _Zip = stream.ToArray();
            }
            _Server = new TestServer(Serve);
        }

        public void Dispose()
        {
            _Server.Dispose();
        }

        /// <summary>
        /// setup.zip, in byte ranges when asked; slow.zip, a kilobyte at a time; anything else, 404.
        /// </summary>
        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string path = context.Request.Url.AbsolutePath;
            if (path == "/setup.zip")
            {
                // Without a Range header the whole zip is sent with status 200.
                long from = 0, to = _Zip.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null)
                {
                    // Expects the form bytes=from-to; for example, bytes=5000-9999 sends 5000
                    // bytes from offset 5000 with status 206.
                    string[] bounds = range.Substring("bytes=".Length).Split('-');
                    from = long.Parse(bounds[0]);
                    to = long.Parse(bounds[1]);
                    response.StatusCode = 206;
                }
                response.AddHeader("Accept-Ranges", "bytes");
                response.ContentLength64 = to - from + 1;
                response.OutputStream.Write(_Zip, (int)from, (int)(to - from + 1));
            }
            else if (path == "/slow.zip")
            {
                // One MiB sent a kilobyte every 50 ms takes about 51 seconds, far longer than the
                // cancel test waits.
                response.ContentLength64 = 1 << 20;
                for (int i = 0; i < 1024; i++)
                {
                    response.OutputStream.Write(new byte[1024], 0, 1024);
                    response.OutputStream.Flush();
                    Thread.Sleep(50);
                }
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private DownloadAction Start(string path, string fileToRun = "Setup.exe")
        {
            // A fresh name on each call keeps the FileToRun: and Download: keys of different
            // downloads apart in the shared Data.
            var product = new ProductInfo { Name = "Product " + Guid.NewGuid(), DownloadUrl = _Server.Url(path), FileToRun = fileToRun };
            var download = new DownloadAction(_Manager, product);
            download.Execute();
            return download;
        }

        private static InstallerAction Result(DownloadAction download, int seconds = 30)
        {
            InstallerAction result = null;
            // Assigns inside the condition, so the outcome that ended the wait is the one
            // returned.
            TestHost.WaitFor(() => (result = download.DownloadCompletedResult()) != null, seconds);
            return result;
        }

        [Fact]
        public void ZipDownloadGivesItsFileToRunWithProgressText()
        {
            DownloadAction download = Start("setup.zip");
            DownloadAction withoutFile = Start("setup.zip", "Other.exe");

            Assert.IsType<CompletedSuccess>(Result(download));
            string fileToRun = (string)_Manager.Data["FileToRun:" + download.Product.Name];
            Assert.Equal("Setup.exe", Path.GetFileName(fileToRun));
            Assert.Equal(_Zip, File.ReadAllBytes((string)_Manager.Data["Download:" + download.Product.Name]));
            Assert.Equal(100, download.Progress);
            Assert.Equal(Localize.GetString("download_complete_success", download.Product.Name), download.Text);

            InstallerAction error = Result(withoutFile);
            Assert.IsType<CompletedWithError>(error);
            Assert.Contains(Localize.GetString("Install_File_Missing"), error.Text);
        }

        [Fact]
        public void FailingDownloadGivesAnErrorAfterTheThirdAttempt()
        {
            DownloadAction download = Start("missing.zip");

            Assert.IsType<CompletedWithError>(Result(download, 60));
            // Each attempt fails on its first 404, so three attempts mean exactly three requests.
            Assert.Equal(3, _Server.Requests);
        }

        [Fact]
        public void CancelStopsARunningDownload()
        {
            DownloadAction download = Start("slow.zip");
            // Waits until the text shows progress, so the download is already running when Cancel
            // is called.
            TestHost.WaitFor(() => download.Text.Contains(" of "));
            download.Cancel();

            InstallerAction result = Result(download);
            Assert.IsType<CompletedWithError>(result);
            Assert.Contains(Localize.GetString("user_cancel"), result.Text);
            Assert.False(download.Paused, "A cancelled download is not retried.");
        }
    }
}
