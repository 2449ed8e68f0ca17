/*
 * Runs one product's installer and turns its outcome into a CompletedSuccess or
 * CompletedWithError. Execute takes the file path from Data, preferring an executable found in an
 * extracted zip over the downloaded file. Prerequisites go through InstallPrerequisites, which can
 * ask the user first and reads the exit code. Other products first have two services stopped, then
 * run either the core installer, which is not checked for an exit code, or a silent installer
 * whose exit code decides the result. A finally block restarts both services in reverse order.
 */
using System;
using Obvilix.Setup.Utilities;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Obvilix.Setup.Actions
{
    internal class InstallAction : InstallerAction
    {
        /// <summary>
        /// Data key under which InstallCore stores the launched installer's process id.
        /// </summary>
        public const string CoreSetupPid = "CoreSetup-pid";

        public ProductInfo Product { get; private set; }
        public bool IsRunning { get; private set; }

        public InstallAction(ActionManager manager, ProductInfo product)
            : base(manager)
        {
            this.Product = product;
            IsRunning = false;
            this.Text = Localize.GetString("install_waiting_to_install", product.Name);
        }

        public override InstallerAction Execute()
        {
			IsRunning = true;
        	this.Text = Localize.GetString("install_installing", this.Product.Name);
            OnPropertyChanged("Text");
			OnPropertyChanged("IsRunning");

            String filename = GetFileToRun();
            // For prerequisites, any exception from launching or waiting becomes a
            // CompletedWithError that includes its message.
            if (Product.IsPrerequisites)
            {
				try
				{
					return InstallPrerequisites(filename);
				}
				catch (Exception ex)
				{
					string error = Localize.GetString("install_launch_fail", Product.Name, ex.Message);
					return new CompletedWithError(Manager, error);
				}
            }
            else
            {
                // CoreSetup remote install service cannot be running while performing an upgrade of CoreSetup
                StopService("ObvilixCoreService");

                // Also the CoreSetup Event Receiver service cannot be running while performing an upgrade
                StopService("Obvilix Core 3 Event Receiver");

                // Only Win32Exception, which Process.Start raises when the file cannot be
                // launched, becomes an error result; other exceptions propagate, but the finally
                // block still starts both services again first.
                try
                {
					if(Product.IsCore)
						return InstallCore(filename);
					
                    return InstallLoadin(filename);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    string error = Localize.GetString("install_launch_fail", Product.Name, ex.Message);
					return new CompletedWithError(Manager, error);
                }
                finally
                {
                    // restart our service there we finished the upgrade/install/repair
                    StartService("Obvilix Core 3 Event Receiver");

                    // we need to restart CoreSetup remote install service since it has been upgraded
                    // or no longer install CoreSetup remote management
                    StartService("ObvilixCoreService");
                }
            }
        }

        /// <summary>
        /// A non-zip download has no FileToRun entry, so the downloaded file itself is run.
        /// </summary>
        private string GetFileToRun()
        {
        	object details;
        	if (!Data.TryGetValue("FileToRun:" + Product.Name, out details)) {
        		details = Data["Download:" + Product.Name];
        	}
            BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Got file to run: {0}", details));

            return (string)details;
        }

        private InstallerAction InstallPrerequisites(string filename)
        {


            ProcessStartInfo startInfo = new ProcessStartInfo(filename);
            Process process = new Process();
            process.StartInfo = startInfo;
            FileInfo fileInfo = new FileInfo(filename);
			
			// When the manager flags Vista, the user is asked first: Yes runs the installer with
			// /quiet only, and No ends the action with an error without starting anything.
			if (Manager.IsWinVista)
			{
                string message = Localize.GetString("prompt_restart_message");
                string title = Localize.GetString("upgrade_notify_Title");
                MessageBoxResult result = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);

                if(result == MessageBoxResult.Yes)
                {
                    startInfo.Arguments = "/quiet";
                }
                else
                {
                    // Cancel the bootsy installation
                    string error = Localize.GetString("install_failed", Product.Name);
                    return new CompletedWithError(Manager, error);
                }

            }
            else
            {
                startInfo.Arguments = fileInfo.Extension == ".msi" ? "/quiet /norestart" : "/quiet /norestart";
            }
            process.Start();

			// Blocks the calling thread until the prerequisite installer exits.
			process.WaitForExit();
			// Exit code 0 and 3010, the Windows Installer code for success that needs a restart,
			// both count as success; 1641, where the installer has started a restart, gives an
			// error carrying the restarting message; any other code is a failure.
			if (process.ExitCode == 0)
			{
                string success = Localize.GetString("install_executed_success", Product.Name);
                return new CompletedSuccess(Manager, success);
            }
            else if (process.ExitCode == 3010)
            {
                string success = Localize.GetString("install_executed_success", Product.Name);
                return new CompletedSuccess(Manager, success);
            }
            else if (process.ExitCode == 1641)
            {
                string success = Localize.GetString("restarting_windows");
                return new CompletedWithError(Manager, success);                
            }
            else
            {
                string fail = Localize.GetString("install_executed_fail", Product.Name);
				return new CompletedWithError(Manager, fail);
			}
        }

        private InstallerAction InstallCore(string filename)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(filename);
            Process process = new Process();
            process.StartInfo = startInfo;

            // Set before the process starts, so it is already true while the core installer runs.
            Manager.Data["InstallingCore"] = true;
            BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Launching installer: {0}", startInfo.FileName));
            process.Start();

            // This is important so Bootsy knows not to exit while CoreSetup installs
            this.Data[CoreSetupPid] = process.Id;
            // The services are restarted once the installer has ended, not while it runs
            process.WaitForExit();
            // The exit code is not examined here; reaching this point always yields a success
            // result with the launched message.
            string success = Localize.GetString("install_launched", this.Product.Name);
            return new CompletedSuccess(Manager, success);
        }

        private InstallerAction InstallLoadin(string filename)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(filename);
            Process process = new Process();
            process.StartInfo = startInfo;
            FileInfo fileInfo = new FileInfo(filename);
            // For .msi files, /qn shows no UI and REBOOT=ReallySuppress prevents a restart; other
            // files get /s and a /v argument carrying the same options in quotes.
            // FileInfo.Extension keeps its case, so a file ending in .MSI takes the second form.
            startInfo.Arguments = fileInfo.Extension == ".msi" ? "/qn REBOOT=ReallySuppress" : @"/s /v""/qn REBOOT=ReallySuppress""";
            BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Launching installer: {0} '{1}'", startInfo.FileName, startInfo.Arguments));
			
            process.Start();
			process.WaitForExit();
			// On this path only exit code 0 is success, so 3010 is reported as a failure.
			if (process.ExitCode == 0)
			{
                string success = Localize.GetString("install_executed_success", Product.Name);
                return new CompletedSuccess(Manager, success);
			}
			else
			{
                string fail = Localize.GetString("install_executed_fail", Product.Name);
				return new CompletedWithError(Manager, fail);
			}			
        }

        /// <summary>
        /// Logically stop a service by OS name, e.g. ObvilixCoreService
        /// </summary>
        /// <param name="serviceName"></param>
        private void StopService(string serviceName)
        {
            // Every exception, including one for a service that does not exist, is logged and
            // swallowed, so Execute carries on with the install.
            try
            {
                // open service with appropriate permissions
                var sc = new ServiceController(serviceName);

                BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("{0} service status is currently: {1}", serviceName, sc.Status));

                // if service is not stopped and is not in the middle of stopping, then stop it
                if (!sc.Status.Equals(ServiceControllerStatus.Stopped) && !sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Stopping service {0}...", serviceName));
                    // WaitForStatus without a timeout blocks until the service reports Stopped.
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("{0} service really stopped...", serviceName));
                }

                // Refresh re-reads the status, so the logged value is current and not the one
                // ServiceController cached earlier.
                sc.Refresh();
                BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("{0} service status is now set to: {1}", serviceName, sc.Status));
            }
            catch (Exception ex)
            {
                // assembly reference is make to WBA.Engine.Log, getting a null reference error when service doesn't not exist
                BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Obvilix Core Update Manager encountered an exception while stopping {0}.  Details: {1}", serviceName, ex));
            }
        }

        /// <summary>
        /// Logically starts a service by OS name, e.g. ObvilixCoreService
        /// </summary>
        /// <param name="serviceName"></param>
        private void StartService(string serviceName)
        {
            try
            {
                // open service with appropriate permissions
                var sc = new ServiceController(serviceName);

                // A service in any other state, such as Running or StartPending, is left alone; as
                // in StopService, failures are only logged.
                BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("{0} service status is currently: {1}", serviceName, sc.Status));

                // start service if it is stopped
                if (sc.Status.Equals(ServiceControllerStatus.Stopped) || sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Starting {0} service...", serviceName));
                    sc.Start();
                    // Blocks with no timeout until the service reports Running.
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                    BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("{0} service is started.", serviceName));
                }

                sc.Refresh();
                BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("{0} service status is now set to: {1}", serviceName, sc.Status));

            }
            catch (Exception ex)
            {
                // assembly reference is make to WBA.Engine.Log, getting a null reference error when service doesn't not exist
                BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, String.Format("Obvilix Core Update Manager encountered an exception while starting {0}.  Details: {1}", serviceName, ex));
            }
        }
    }
}
