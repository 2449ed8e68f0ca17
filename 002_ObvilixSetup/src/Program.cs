/*
 * Replaces one executable file with another after a given process has exited, then starts the
 * resulting program. The caller passes a process id, a source path and a destination path. The
 * copy happens only after that process has ended. If access is denied, the source file is started
 * instead. Launch failures are written to the Windows event log rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Obvilix.Setup
{
    class Program
    {
        static void Main(string[] args)
        {
            // Expects at least three arguments, in this order: the process id, the source path and
            // the destination path.
            int pid = Convert.ToInt32(args[0]);
            string oldAppPath = args[1];
            string appPath = args[2];
            string startAppPath = appPath;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, for example
                // because it already exited, so the wait is skipped.
                Process parentProcess = Process.GetProcessById(pid);
                parentProcess.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
            try
            {
                File.Copy(oldAppPath, appPath, true);
                File.Delete(oldAppPath);
            }
            catch (UnauthorizedAccessException)
            {
                // Falls back to launching the source file, which still exists if the copy or the
                // delete was denied.
                startAppPath = oldAppPath;
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(startAppPath);
                Process process = new Process();
                process.StartInfo = startInfo;
                process.Start();
            }
            catch (Exception e)
            {
                using (var logger = new EventLogTraceListener("Obvilix WebSetup"))
                {
                    var message = String.Format("Error launching updated Obvilix web setup: {0}", e);
                    logger.EventLog.WriteEntry(message, EventLogEntryType.Error);
                }
            }

        }
    }
}
