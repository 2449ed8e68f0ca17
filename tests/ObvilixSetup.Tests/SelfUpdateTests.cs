/*
 * Checks that ObvilixLabsInterop.NeedsUpdate follows the XML result served by a local HTTP server
 * that acts as the default web proxy. It also checks that AutoUpdater shows its localized fail
 * text when nothing listens at its download address.
 */
using System;
using System.Net;
using System.Text;
using Obvilix.Setup.Utilities;
using Xunit;

namespace Obvilix.Setup.Tests
{
    public class SelfUpdateTests
    {
        [Fact]
        public void NeedsUpdateFollowsTheServicesAnswer()
        {
            // The handler reads answer when each request arrives, so changing it between calls
            // changes the reply.
            string answer = "update";
            IWebProxy saved = WebRequest.DefaultWebProxy;
            // The service's fixed address is reached through a proxy on this machine.
            using (var service = new TestServer(context =>
            {
                byte[] body = Encoding.UTF8.GetBytes("<response><result>" + answer + "</result></response>");
                context.Response.OutputStream.Write(body, 0, body.Length);
            }))
            try
            {
                // Every WebRequest that has no proxy of its own now goes to the local server.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + service.Port + "/");
                var interop = new ObvilixLabsInterop();
                Assert.True(interop.NeedsUpdate("FWS", new Version(1, 0, 0, 0)));

                answer = "current";
                Assert.False(interop.NeedsUpdate("FWS", new Version(1, 0, 0, 0)));

                service.Dispose();
                // With the server closed the request cannot succeed, and NeedsUpdate answers false
                // instead of throwing.
                Assert.False(interop.NeedsUpdate("FWS", new Version(1, 0, 0, 0)));
            }
            finally
            {
                // The default proxy is process-wide, so it is put back even when an assert fails.
                WebRequest.DefaultWebProxy = saved;
            }
        }

        [Fact]
        public void FailedUpdateDownloadShowsTheFailText()
        {
            TestHost.NewManager();
            // FreePort gives a port with no listener, so the download cannot succeed.
            var updater = new AutoUpdater("http://127.0.0.1:" + TestHost.FreePort() + "/ObvilixSetup.exe");

            updater.Run();

            // The test polls Failed rather than assuming the update has finished when Run returns.
            TestHost.WaitFor(() => updater.Failed);
            Assert.Equal(Localize.GetString("autoupdater_fail"), updater.Text);
        }
    }
}
