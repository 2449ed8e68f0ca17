/*
 * Shared helpers for all the test classes. On first use of TestHost, its static constructor fixes
 * the invariant culture, builds BootsyApplication.WBA through the Burn factory with one shared
 * engine, and initializes Localize. It also gives fresh managers, polling with a timeout, GUID
 * temp folders, executable shell scripts and free ports. TestServer wraps an HttpListener on a
 * free port and passes each request to a handler on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Burn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Obvilix.Setup.Actions;
using Xunit;

// The tests share the proxy setting, the stand-in's product list and the temp folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obvilix.Setup.Tests
{
    /// <summary>
    /// Creates BootsyApplication.WBA as Burn does, with the stand-in engine, and initializes Localize.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// One engine serves every test; it is the one handed to the factory for WBA.
        /// </summary>
        public static readonly HostEngine Engine = new HostEngine();

        static TestHost()
        {
            // The expected texts are written with the invariant culture's numbers.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Setting the default too makes new threads and pool threads format numbers the same
            // way.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            var command = new Command();
            // The application is stored in the static WBA; the cast throws if the factory returns
            // any other type.
            BootsyApplication.WBA = (BootsyApplication)new BootstrapperApplicationFactory().Create(Engine, ref command);
            Localize.Initialize();
        }

        public static ActionManager NewManager()
        {
            // Each manager gets its own two empty lists, so queues never carry over between tests.
            return new ActionManager(new List<InstallerAction>(), new List<InstallerAction>());
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test once the limit passes (30 s by default) instead of hanging,
                // checking the condition every 50 ms.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out");
                Thread.Sleep(50);
            }
        }

        public static string TempDir()
        {
            // A GUID folder under the system temp path keeps tests from sharing files; the folders
            // are not deleted.
            string dir = Path.Combine(Path.GetTempPath(), "ObvilixTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A file that Mono's Process.Start runs.
        /// </summary>
        public static string Script(string dir, string name, string body)
        {
            string path = Path.Combine(dir, name);
            // The shebang lets the system run the file with sh.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Waiting for chmod makes sure the script is executable before its path is returned.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        public static int FreePort()
        {
            // Port 0 asks the OS for any free port, and the probe stops at once so the caller can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>
    /// An HTTP server on this machine; it accepts any Host header, so it also serves as a proxy.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        public int Port { get; private set; }
        /// <summary>
        /// A public field, so Interlocked can increment it from the accept thread.
        /// </summary>
        public int Requests;

        public TestServer(Action<HttpListenerContext> handler)
        {
            Port = TestHost.FreePort();
            _Listener.Prefixes.Add("http://*:" + Port + "/");
            _Listener.Start();
            // A background thread, so an open listener does not keep the test process alive.
            new Thread(() =>
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, and that ends this
                    // thread.
                    try { context = _Listener.GetContext(); }
                    catch (Exception) { return; }
                    Interlocked.Increment(ref Requests);
                    // Each request runs on the thread pool, so a slow handler does not hold up the
                    // next accept.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // Closing the response sends it; an exception in the handler is swallowed,
                        // so the thread pool is not brought down.
                        try { handler(context); context.Response.Close(); }
                        catch (Exception) { }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + "/" + path;
        }

        public void Dispose()
        {
            // After Close, new requests to the port fail, which SelfUpdateTests relies on.
            _Listener.Close();
        }
    }
}
