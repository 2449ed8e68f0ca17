/*
 * The entry point that Burn calls. It sets up localization and asks the interop whether the setup,
 * by its id and assembly version, needs an update. If so, it runs the auto-updater with its dialog
 * and quits unless the update failed. Otherwise it shows MainWindow and runs a WPF dispatcher loop
 * until that window closes. It then waits for the core setup process whose id the actions left in
 * Data, and finally tells Burn to quit with code 0.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Obvilix.Setup;
using Obvilix.Setup.Actions;
using Obvilix.Setup.Utilities;

[assembly: BootstrapperApplication(typeof(BootsyApplication))]

namespace Obvilix.Setup
{
    /// <summary>
    /// The bootstrapper application that Burn starts.
    /// </summary>
    public class BootsyApplication : BootstrapperApplication
    {
        private const string SetupLabsId = "FWS";
        private const string SetupDownloadUrl = "http://download.vendor.example/setup/ObvilixSetup.exe";

        public static BootsyApplication WBA;

        protected override void Run()
        {
            WBA = this;
            Localize.Initialize();

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            if (new ObvilixLabsInterop().NeedsUpdate(SetupLabsId, version))
            {
                var updater = new AutoUpdater(SetupDownloadUrl);
                var updateWindow = new AutoUpdateWindow(updater);
                Engine.CloseSplashScreen();
                updater.Run();
                updateWindow.ShowDialog();
                // The launched updater waits for this process to end, then swaps in the new setup.
                if (!updater.Failed)
                {
                    Engine.Quit(0);
                    return;
                }
            }

            var window = new MainWindow();
            // InvokeShutdown ends Dispatcher.Run below, so Run carries on only after the window
            // closes.
            window.Closed += (sender, e) => window.Dispatcher.InvokeShutdown();
            window.Show();
            Engine.CloseSplashScreen();
            Dispatcher.Run();

            object pid;
            if (window.Manager.Data.TryGetValue(InstallAction.CoreSetupPid, out pid))
            {
                try
                {
                    // The stored id must be a boxed int, or the cast throws; GetProcessById throws
                    // ArgumentException when no process has that id.
                    Process.GetProcessById((int)pid).WaitForExit();
                }
                catch (ArgumentException)
                {
                    // The core setup has already ended.
                }
            }
            Engine.Quit(0);
        }
    }
}
