/*
 * Downloads a new copy of the setup executable and hands it to a separate updater process. Run
 * starts an asynchronous download to the temp folder, and progress events feed the Progress
 * property. The completion handler either launches the updater or sets Failed and a localized
 * failure Text. Text, Progress and Failed each raise a change notification when set, so a bound
 * view can follow the update.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Obvilix.Setup.Utilities
{
    public class AutoUpdater : PropertyChangedNotifier
    {
        private const String AutoUpdaterName = "ObvilixSetupUpdater.exe";

        public static String GetAutoUpdaterExe()
        {
            // GetTempPath ends with a separator, so plain concatenation names a file directly in
            // the temp folder.
            return Path.GetTempPath() + AutoUpdaterName;
        }
        public event Action OnUpdateLaunched;

        private String DownloadUrl { get; set; }
        private String _Text;
        public String Text
        {
            get { return _Text; }
            set
            {
                _Text = value;
                OnPropertyChanged("Text");
            }
        }

        private int _Progress;
        public int Progress
        {
            get { return _Progress; }
            set
            {
                _Progress = value;
                OnPropertyChanged("Progress");
            }
        }

        private bool _Failed;
        public bool Failed
        {
            get { return _Failed; }
            set
            {
                _Failed = value;
                OnPropertyChanged("Failed");
            }
        }

        public AutoUpdater(String downloadUrl)
        {
            DownloadUrl = downloadUrl;
            // The constructor goes through the setters, so each initial value raises its
            // notification. Localize must already be initialized for the text to resolve.
            Text = Localize.GetString("autoupdater_applying");
            Progress = 0;
            Failed = false;
        }

        public void Run()
        {
            String downloadLocation = GetDownloadLocation();
            var client = new WebClient();

            client.DownloadProgressChanged += DownloadProgressed;
            client.DownloadFileCompleted += DownloadCompleted;

            var message = String.Format("Downloading {0} to {1}", DownloadUrl, downloadLocation);
            BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, message);

            // This call returns at once. The two handlers above receive progress and completion,
            // and the completion handler disposes the client.
            client.DownloadFileAsync(new Uri(DownloadUrl), downloadLocation);
        }

        private String GetDownloadLocation()
        {
            var executableName = Process.GetCurrentProcess().ProcessName;
            // The file is named after the running process, so process "Setup" downloads to
            // "<temp>Setup.new.exe". LaunchUpdate passes this same path to the updater.
            var downloadLocation = Path.GetTempPath() + executableName + ".new.exe";
            return downloadLocation;
        }

        private String GetBootsyPath()
        {
            var executableName = Process.GetCurrentProcess().ProcessName + ".exe";
            var currentDir = Directory.GetCurrentDirectory();
            // Combines the current working directory with the process name plus ".exe", e.g.
            // "<dir>\Setup.exe".
            return currentDir + Path.DirectorySeparatorChar + executableName;
        }

        private void LaunchUpdate()
        {
            var file = new FileInfo(Assembly.GetExecutingAssembly().Location);
            var sourceExe = file.DirectoryName + Path.DirectorySeparatorChar + AutoUpdaterName;
            var destExe = GetAutoUpdaterExe();

            BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Copying {0} to {1}", sourceExe, destExe));
            // The updater is copied out of the assembly's folder into temp, overwriting any
            // earlier copy, and is started from there.
            File.Copy(sourceExe, destExe, true);

            var parentId = Process.GetCurrentProcess().Id;

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = destExe;
            // The arguments are the current process id, then the quoted download path and the
            // quoted executable path, e.g. 4242 "<temp>Setup.new.exe" "<dir>\Setup.exe".
            startInfo.Arguments = String.Format("{0} \"{1}\" \"{2}\"", parentId, GetDownloadLocation(), GetBootsyPath());
            BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Launching process {0} with args '{1}'", startInfo.FileName, startInfo.Arguments));

            var process = new Process();
            process.StartInfo = startInfo;
            var result = process.Start();
            BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Launched updater with result: {0}, pid: {1}", result, process.Id));

            // The event is raised only after the updater process has been started, and only if
            // something subscribed.
            var updateLaunched = OnUpdateLaunched;
            if (updateLaunched != null)
                OnUpdateLaunched();
        }

        private void DownloadProgressed(object sender, DownloadProgressChangedEventArgs args)
        {
            // ProgressPercentage runs from 0 to 100.
            Progress = args.ProgressPercentage;
        }

        private void DownloadCompleted(object sender, AsyncCompletedEventArgs args)
        {
            // A failed download and a failure to copy or start the updater end the same way: the
            // failure text is shown and Failed is set.
            if (args.Error == null)
            {
                try
                {
                    BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, "Completed downloading update");
                    LaunchUpdate();
                }
                catch (Exception e)
                {
                    BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, "Could not launch updater: " + e);
                    Text = Localize.GetString("autoupdater_fail");
                    Failed = true;
                }
            }
            else
            {
                BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, "Update download failed: " + args.Error);
                Text = Localize.GetString("autoupdater_fail");
                Failed = true;
            }

            ((WebClient)sender).Dispose();
        }
    }
}
