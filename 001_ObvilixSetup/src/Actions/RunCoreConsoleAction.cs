/*
 * Launches the core console after setup unless it is already running, and reports the outcome as a
 * completed step. The console folder is read from the registry, a named global mutex decides
 * whether an instance is open, and otherwise mmc.exe is started on the console's .msc file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DeskMetrics;
using Microsoft.Win32;

namespace Obvilix.Setup.Actions
{
    /// <summary>
    ///  Runs the core console (uses the Microsoft Management Console to run the console)
    /// </summary>
    public class RunCoreConsoleAction : InstallerAction
    {
        public RunCoreConsoleAction( ActionManager manager )
            : base(manager)
        {
            Text = "Launch Obvilix Core Console";
        }

        public override InstallerAction Execute()
        {
            string consolePath;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obvilix\\Obvilix Core 3 Console", false)) {
                // Drops the last two path segments to get the console folder. For example,
                // C:\A\B\C\file.xml splits into 5 parts, and joining parts 0 to 2 gives C:\A\B.
                consolePath = ((string)key.GetValue("LoadinXmlPath"));
                string[] parts = consolePath.Split('\\');
                consolePath = string.Join("\\", parts, 0, parts.Length - 2);
            }
            
            // When the console is already open, no second MMC is started, but the step still ends
            // as a success with a different message.
            if( IsCoreConsoleRunning() )
            {
                string msg = Localize.GetString("install_fcc_already_running", "Obvilix Core Console");

                CompletedSuccess success = new CompletedSuccess(Manager, msg);

                return success;
            }
            else
            {
                string mmcpath = string.Concat( Environment.GetFolderPath( Environment.SpecialFolder.System), Path.DirectorySeparatorChar, "mmc.exe");

                Process fccMmc = new Process();
                ProcessStartInfo si = new ProcessStartInfo();

                si.FileName = mmcpath;
                // The -32 switch asks MMC to run in 32-bit mode, and the .msc file name is
                // appended to the folder found above.
                si.Arguments = string.Format("-32 \"{0}\\{1}\"", consolePath, "Obvilix Core Console.msc");
                fccMmc.StartInfo = si;
                fccMmc.Start();
                // Dispose releases only the Process handle; the started MMC keeps running.
                fccMmc.Dispose();

                string msg = Localize.GetString("install_launched", "Obvilix Core Console");

                CompletedSuccess success = new CompletedSuccess(Manager, msg);

                return success;
            }
        }

        /// <summary>
        /// Only a missing mutex counts as not running. A mutex that exists but cannot be opened,
        /// through access denial or an I/O error, is treated as running.
        /// </summary>
        private bool IsCoreConsoleRunning()
        {
            try
            {
                using (Mutex.OpenExisting(@"Global\{25FE4B07-1F58-43E6-8CA0-65B7F46A3378}"))
                {
                    return true;
                }
            }
            catch( System.IO.IOException )
            {
                return true;
            }
            catch( WaitHandleCannotBeOpenedException )
            {
                return false;
            }
            catch( UnauthorizedAccessException )
            {
                return true;
            }
        }
    }
}
