/*
 * Captures Trace output to check the exact lines AnonymousInstallationDetailsCollector writes for
 * downloads and cancellations. It also runs ObvilixSetupUpdater.exe under mono, passing it an
 * exited process id, a new copy and a setup path. Two results are checked: the new copy replaces
 * the setup and is started, or an event log entry is written when that start fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DeskMetrics;
using Obvilix.Setup.Utilities;
using Xunit;

namespace Obvilix.Setup.Tests
{
    public class StatisticsAndUpdaterTests
    {
        /// <summary>
        /// Collects every traced message, so the test can look for exact lines.
        /// </summary>
        private class Lines : TraceListener
        {
            public readonly List<string> All = new List<string>();
            public override void Write(string message) { All.Add(message); }
            public override void WriteLine(string message) { All.Add(message); }
        }

        [Fact]
        public void DownloadsAndCancelsAreTracked()
        {
            var lines = new Lines();
            // Trace.Listeners is global, so the listener is removed in the finally block.
            Trace.Listeners.Add(lines);
            try
            {
                var collector = new AnonymousInstallationDetailsCollector(new Watcher(), new OSInformation());
                var data = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Main download", "Core"),
                    new KeyValuePair<string, string>("Additional Downloads", "Reports"),
                };
                // ObvilixSetup.dll stands for the downloaded setup; its file version is 1.0.0.0.
                string file = typeof(BootsyApplication).Assembly.Location;

                // 65 seconds is reported as 0:1:5, that is hours, minutes and seconds without
                // padding, and the file version is appended in parentheses.
                collector.TrackLoadinsData("Core", TimeSpan.FromSeconds(65), file, data);
                collector.TrackLoadinsData("Reports", TimeSpan.FromSeconds(1), file, data);
                Assert.Contains("DeskMetrics TrackCustomData: Main download = Core(1.0.0.0)", lines.All);
                Assert.Contains("DeskMetrics TrackLog: Core(1.0.0.0) Download time = 0:1:5", lines.All);
                // Each product is traced under the key its entry has in data: Core as "Main
                // download" and Reports as "Additional Downloads".
                Assert.Contains("DeskMetrics TrackCustomData: Additional Downloads = Reports(1.0.0.0)", lines.All);

                // Cancelling removes the entry whose value is the product name from data and
                // traces a "User cancelled download" line.
                collector.TrackLoadinCancelledData("Reports", data);
                Assert.DoesNotContain(data, entry => entry.Value == "Reports");
                Assert.Contains("DeskMetrics TrackCustomData: User cancelled download = Reports", lines.All);
            }
            finally
            {
                Trace.Listeners.Remove(lines);
            }
        }

        /// <summary>
        /// Runs ObvilixSetupUpdater.exe for a setup process that has already exited.
        /// </summary>
        private static void RunUpdater(string newCopy, string setup, string eventLogDir)
        {
            // The "true" command exits at once, and its id is passed as the setup's process id.
            Process exited = Process.Start("true");
            exited.WaitForExit();
            string updater = Path.Combine(Path.GetDirectoryName(typeof(BootsyApplication).Assembly.Location), "ObvilixSetupUpdater.exe");
            // The arguments are the updater path, the process id, the new copy and the setup path,
            // each path quoted.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", updater, exited.Id, newCopy, setup)) { UseShellExecute = false };
            // Mono's local event log is pointed at a folder under the test directory, so the entry
            // can be read back as a file.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogDir;
            Process.Start(start).WaitForExit();
        }

        [Fact]
        public void UpdaterReplacesTheSetupAndRestartsIt()
        {
            string dir = TestHost.TempDir();
            string mark = Path.Combine(dir, "restarted");
            string setup = TestHost.Script(dir, "setup.sh", "exit 1");
            // Only the new copy touches the mark, so the mark shows that the replaced setup was
            // the one started.
            string newCopy = TestHost.Script(dir, "setup.new.sh", "touch \"" + mark + "\"");
            byte[] newBytes = File.ReadAllBytes(newCopy);

            RunUpdater(newCopy, setup, Path.Combine(dir, "log"));

            // The setup's bytes now equal the new copy's, and the new copy file is gone.
            Assert.Equal(newBytes, File.ReadAllBytes(setup));
            Assert.False(File.Exists(newCopy));
            // The started setup may finish after the updater exits, so the mark is polled.
            TestHost.WaitFor(() => File.Exists(mark));
        }

        [Fact]
        public void UpdaterLogsASetupThatCannotStart()
        {
            string dir = TestHost.TempDir();
            string setup = Path.Combine(dir, "setup");
            string newCopy = Path.Combine(dir, "setup.new");
            File.WriteAllText(setup, "old");
            // This file has no shebang and no execute bit, so starting it fails.
            File.WriteAllText(newCopy, "not a program");

            RunUpdater(newCopy, setup, Path.Combine(dir, "log"));

            // The entry is read from the first .log file found anywhere under the log folder.
            string entry = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "log"), "*.log", SearchOption.AllDirectories)[0]);
            Assert.Contains("Error launching updated Obvilix web setup", entry);
        }
    }
}
