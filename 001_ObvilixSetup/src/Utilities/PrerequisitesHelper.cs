/*
 * Checks for two prerequisites by inspecting files in the system directory: the version of msi.dll
 * for Windows Installer 4.5, and the mere presence of mmcperf.exe for MMC 3.
 */
using System;
using System.IO;
using System.Diagnostics;
namespace Obvilix.Setup.Utilities
{
    internal class PrerequisitesHelper
    {
        public static bool IsWindowsInstaller45Installed()
        {
            string fileLocation = Path.Combine(Environment.SystemDirectory, "msi.dll");

            System.Diagnostics.FileVersionInfo versionInfo;
            try
            {
                versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileLocation);
            }
                
            catch (FileNotFoundException)
            { 
                return false;
            }

            // Requires at least 4.5: version 5.0 passes on the major part, 4.5 passes on the minor
            // part, and 4.0 or 3.1 fail.
            if (versionInfo.FileMajorPart > 4)
                return true;
            else if (versionInfo.FileMajorPart == 4)
            {
                if (versionInfo.FileMinorPart >= 5)
                    return true;
            }

            return false;
        }

        public static bool IsMMC3Installed(OSInformation OsInfo)
        {
            // Only XP and Server 2003 are checked; every other OS name, including an unset one, is
            // reported as installed.
            if (OsInfo.OSName == "Windows_XP" || OsInfo.OSName == "Windows_Server_2003")
            {
                string fileLocation = Path.Combine(Environment.SystemDirectory, "mmcperf.exe");
                try
                {
                    // Only the file's existence matters here; the version read is discarded, and a
                    // missing file is the one case that returns false.
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fileLocation);
                    
                }
                catch (FileNotFoundException)
                {
                    return false;
                }
                return true;
            }

            return true;
        }
    }
}
