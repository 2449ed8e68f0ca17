/*
 * Gathers facts about the machine and sends each one to the watcher as a named custom data entry.
 * CollectData runs the CPU, MMC, SQL Server and antivirus probes in that order. The CPU, SQL
 * Server and antivirus probes swallow their own exceptions, so a failure in one of them doesn't
 * stop the next. On "64Bit" systems the SQL Server probe reads the registry through native handles
 * and also through the managed API, and both readers build their text with GetSqlEditionName. The
 * two download methods report per-file version, timing and cancellation against a caller-supplied
 * key/value list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using System.Management;
using DeskMetrics;

namespace Obvilix.Setup.Utilities
{
    public class AnonymousInstallationDetailsCollector
    {
        /// <summary>
        /// Both fields are set by the constructor. All reporting goes through watcher, and _OsInfo
        /// decides the MMC check and whether the native registry path runs.
        /// </summary>
        public Watcher watcher   = null;
        public OSInformation _OsInfo = null;

        public AnonymousInstallationDetailsCollector(Watcher Watcher , OSInformation OsInfo)
        {
            watcher = Watcher;
            _OsInfo = OsInfo;
        }

        public void CollectData()
        {
            TrackCPUSpeedData();
            TrackMMCData();
            TrackSQLServerData();
            TrackAVData();
        }

        private  void TrackCPUSpeedData()
        {
            try
            {
                // Only the processor with DeviceID CPU0 is queried, and a speed of 2400 is sent as
                // "2400MHz". Any WMI failure is swallowed and nothing is sent.
                ManagementObject cpu = new ManagementObject("Win32_Processor.DeviceID='CPU0'");
                UInt32 speedMHz = (uint)cpu["CurrentClockSpeed"];
                watcher.TrackCustomData("CPU Speed", speedMHz.ToString() + "MHz");
                cpu.Dispose();
            } 
            catch(Exception)
            {
             
            }
        }

        private void TrackMMCData()
        {
            // Exactly one MMC entry is sent either way: a false result from the helper is reported
            // as version 2.0.
            if (PrerequisitesHelper.IsMMC3Installed(_OsInfo))
            {
                watcher.TrackCustomData("MMC Information", "Microsoft Management Console 3.0 (MMC 3.0)");
            }
            else
            {
                watcher.TrackCustomData("MMC Information", "Microsoft Management Console 2.0 (MMC 2.0)");
            }
        }

        private void TrackSQLServerData()
        {
            int hKey = 0;          
            try
            {
                // Only the exact string "64Bit" takes the native path. The managed read below
                // still runs afterwards for every OS type, so a 64-bit machine is probed by both
                // readers.
                if (_OsInfo.OSType == "64Bit")
                {
                    if (RegistryKey64.RegOpenKeyEx(RegistryKey64.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Microsoft SQL Server", 0, 257, out hKey) == RegistryKey64.ERROR_SUCCESS)
                    {
                        Track64BitSQLData(hKey);
                    }
                }
        
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
                if (reg != null)
                {
                    Track32BitSQLData(reg);
                    reg.Close();
                }
            }
            catch (Exception)
            {
            }

            finally
            {
                // The native root handle is closed here even when the walk throws.
                if (hKey != 0)
                {
                    RegistryKey64.RegCloseKey(hKey);
                }
            }
        }

        private void Track32BitSQLData(RegistryKey i_Key)
        {
            // The values under this key point to the per-instance subkeys. Each value's data, not
            // its name, selects the subkeys read below.
            RegistryKey namekey = i_Key.OpenSubKey(@"Instance Names\SQL");
            if (namekey != null)
            {
                string[] keys = namekey.GetValueNames();

                foreach (string key in keys)
                {
                    Object instanceName = namekey.GetValue(key);

                    // Paths are relative to the SQL Server root key. For example, an instance
                    // value of INST leads to "INST\MSSQLServer\CurrentVersion" and "INST\Setup".
                    RegistryKey sqlserverkey = i_Key.OpenSubKey(instanceName.ToString() + @"\MSSQLServer\CurrentVersion");

                    if (sqlserverkey != null)
                    {
                        RegistryKey setupkey = i_Key.OpenSubKey(instanceName.ToString() + @"\Setup");
                        // Without a Setup key the edition stays null, and the concatenation below
                        // adds nothing for it.
                        Object SqlEdition = setupkey != null ? setupkey.GetValue("Edition") : null;
                        Object CurrentVersion = sqlserverkey.GetValue("CurrentVersion");

                        String MySqlEdition = String.Empty;
                        // A missing CurrentVersion value throws here. The exception reaches
                        // TrackSQLServerData's catch, which ends the walk, so later instances
                        // aren't reported.
                        MySqlEdition = GetSqlEditionName(CurrentVersion.ToString(),MySqlEdition);

                        MySqlEdition = MySqlEdition + SqlEdition;
                        // The entry is sent as label, edition and raw version, e.g. "SQL Server
                        // 2005 " + edition + " [9.00.1399.06]".
                        watcher.TrackCustomData("SQL Server Information", MySqlEdition + " [" + CurrentVersion.ToString() + "]");                        
                        sqlserverkey.Close();
                        if (setupkey != null)
                            setupkey.Close();
                    }
                }
                namekey.Close();
            }
        }

        //Code changed from on Subkeys comparision to native code using for fixing GCM-14190
        public void Track64BitSQLData(int hKey)
        {
            // Walks the same layout as Track32BitSQLData, using native handles opened relative to
            // the caller's root handle, which this method leaves open. hKey2 and hKey3 are closed
            // per instance, and hKey1 is closed in the finally block.
            int hKey1 = 0;
            try 
            {

                        if (RegistryKey64.RegOpenKeyEx((UIntPtr)hKey, @"Instance Names\SQL", 0, 257, out hKey1) == RegistryKey64.ERROR_SUCCESS)
                        {
                            StringBuilder clsSubKeyName = new StringBuilder();
                            UInt32 cbSubKeyName = 0;
                            UInt32 subKeyCount = 0;
                            UInt32 maxValueNameLen = 0;
                            UInt32 maxValueDataLen = 0;


                            // The counts come back through the out parameters. subKeyCount bounds
                            // the loop, and the two maximum lengths size the name and data
                            // buffers.
                            if (RegistryKey64.RegQueryInfoKey((UIntPtr)hKey1, clsSubKeyName, ref cbSubKeyName, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out subKeyCount, out maxValueNameLen, out maxValueDataLen, IntPtr.Zero, IntPtr.Zero) == RegistryKey64.ERROR_SUCCESS)
                            {
                                for (int idx = 0; idx < subKeyCount; idx++)
                                {
                                    uint indexValueSize = 0;
                                    // Each length gets one extra character for the terminating
                                    // null, which the reported maximums leave out.
                                    uint nameLength = maxValueNameLen + 1;
                                    uint dataLength = maxValueDataLen + 1;

                                    StringBuilder name = new StringBuilder((int)nameLength);
                                    StringBuilder instance_name = new StringBuilder((int)dataLength);

                                    if (RegistryKey64.RegEnumValue(hKey1, idx, name, ref nameLength, 0, ref indexValueSize, instance_name, ref dataLength) == RegistryKey64.ERROR_SUCCESS)
                                    {
                                        int hKey2 = 0;
                                        if (RegistryKey64.RegOpenKeyEx((UIntPtr)hKey, instance_name + @"\MSSQLServer\CurrentVersion", 0, 257, out hKey2) == RegistryKey64.ERROR_SUCCESS)
                                        {
                                            uint type = 0;
                                            // Each value read gets a 1024 buffer. lpcbData is
                                            // reset before the second read because the first call
                                            // overwrites it with the size actually returned.
                                            uint lpcbData = 1024;
                                            StringBuilder currentVersion = new StringBuilder(1024);
                                            StringBuilder CurrentSqlEdition = new StringBuilder(1024);
                                            RegistryKey64.RegQueryValueEx(hKey2, @"CurrentVersion", 0, ref type, currentVersion, ref lpcbData);

                                           
                                            int hKey3 = 0;
                                            if (RegistryKey64.RegOpenKeyEx((UIntPtr)hKey, instance_name + @"\Setup", 0, 257, out hKey3) == RegistryKey64.ERROR_SUCCESS)
                                            {
                                                lpcbData = 1024;
                                                // If the Setup key can't be opened, the edition
                                                // buffer stays empty and only the version label is
                                                // sent.
                                                RegistryKey64.RegQueryValueEx(hKey3, @"Edition", 0, ref type, CurrentSqlEdition, ref lpcbData);
                                            }

                                            String MySqlEdition = String.Empty;
                                            // This produces the same text layout as the managed
                                            // reader, so entries from both paths look alike.
                                            MySqlEdition = GetSqlEditionName(currentVersion.ToString(), MySqlEdition);
                                            MySqlEdition = MySqlEdition + CurrentSqlEdition.ToString();
                                            watcher.TrackCustomData("SQL Server Information", MySqlEdition + " [" + currentVersion.ToString() + "]");

                                            if (hKey3 != 0)
                                            {
                                                RegistryKey64.RegCloseKey(hKey3);
                                            }
                                        }
                                        if (hKey2 != 0)
                                        {
                                            RegistryKey64.RegCloseKey(hKey2);
                                        }
                                    }

                                }
                            }
                        }
            }
            catch (Exception)
            {
 
            }

            finally
            {
                if (hKey1 != 0)
                {
                    RegistryKey64.RegCloseKey(hKey1);
                }
            }
        }

        private string GetSqlEditionName(String CurrentVersion,String SQLEdition)
        {
            // Matching is by version prefix. For example, "10.50.1600.1" gives "SQL Server 2008 R2
            // ". An unlisted prefix such as "12.0" returns the second argument unchanged, and both
            // callers pass an empty string.
            if (CurrentVersion.ToString().StartsWith("8.0"))
            {
                SQLEdition = "SQL Server 2000 ";
            }
            else if (CurrentVersion.ToString().StartsWith("9.0"))
            {
                SQLEdition = "SQL Server 2005 ";
            }
            else if (CurrentVersion.ToString().StartsWith("10.0"))
            {
                SQLEdition = "SQL Server 2008 ";
            }else if (CurrentVersion.ToString().StartsWith("10.5"))
            {
                SQLEdition = "SQL Server 2008 R2 ";
            }
            else if (CurrentVersion.ToString().StartsWith("11.0"))
            {
                SQLEdition = "SQL Server 2012 ";
            }
            return SQLEdition;
        }

        private void TrackAVData()
        {
            string machineName = System.Environment.MachineName;
            // Each namespace is queried on its own. One that can't be queried throws inside
            // TrackAVInstalledData and is swallowed there, so the second query still runs.
            string wmipathstr = @"\\" + machineName + @"\root\SecurityCenter"; 

            TrackAVInstalledData(wmipathstr);

            string wmipathstr1 = @"\\" + machineName + @"\root\SecurityCenter2";
            TrackAVInstalledData(wmipathstr1);
        }

        private void TrackAVInstalledData(string wmipath)
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmipath, "SELECT * FROM AntivirusProduct");

                ManagementObjectCollection instances = searcher.Get();
                if (instances.Count > 0)
                {
                    foreach (ManagementObject anti in instances)
                    {
                        // One entry is sent per product found. A null DisplayName throws, which
                        // stops reporting for the rest of that namespace.
                        watcher.TrackCustomData("AntiVirus information", anti.GetPropertyValue("DisplayName").ToString());
                        anti.Dispose();
                    }
                }
                instances.Dispose();
                searcher.Dispose();
            }
            catch (Exception)
            {
 
            }
        }

        public void TrackLoadinsData(String LoadinName, TimeSpan TotalTime, object filepath, List<KeyValuePair<string, string>> DeskMetricsData)
        {
            // The parts aren't padded and Hours ignores whole days, so 1 h 5 min 3 s reads "
            // Download time = 1:5:3".
            String downloadtime = " Download time = " + TotalTime.Hours.ToString() + ":" + TotalTime.Minutes.ToString() + ":" + TotalTime.Seconds.ToString();

            // filepath must hold a string path. Any other type throws here, before anything is
            // sent.
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo((string)filepath);
            foreach (KeyValuePair<string, string> data in DeskMetricsData)
            {
                // Only entries keyed "Main download" or "Additional Downloads" whose value equals
                // the name are reported. Each is sent as "Name(version)" plus a log line with the
                // time, so a name listed under both keys is reported twice.
                if ((data.Key == "Main download") && (data.Value == LoadinName))
                {
                    watcher.TrackCustomData(data.Key, data.Value + "(" + myFileVersionInfo.FileVersion.ToString() + ")");
                    watcher.TrackLog(data.Value + "(" + myFileVersionInfo.FileVersion.ToString() + ")" + downloadtime);
                }
                else if ((data.Key == "Additional Downloads") && (data.Value == LoadinName))
                {
                    watcher.TrackCustomData(data.Key, data.Value + "(" + myFileVersionInfo.FileVersion.ToString() + ")");
                    watcher.TrackLog(data.Value + "(" + myFileVersionInfo.FileVersion.ToString() + ")" + downloadtime);
                }
            }
        }

        public void TrackLoadinCancelledData(String LoadinName,List<KeyValuePair<string, string>> DeskMetricsData)
        {
            foreach (KeyValuePair<string, string> data in DeskMetricsData)
            {
                if ( data.Value == LoadinName)
                {
                    // Breaking right after Remove is required, because continuing a foreach over a
                    // modified list throws on the next step. Only the first matching entry is
                    // removed.
                    DeskMetricsData.Remove(data);
                    break;
                }
            } 
            // This entry is sent even when no list entry matched.
            watcher.TrackCustomData("User cancelled download", LoadinName);
        }
    }
}
