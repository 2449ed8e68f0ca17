/*
 * Builds an OSInformation holding a name and bitness for the running Windows. GetVersionEx
 * supplies the version and product type, and GetNativeSystemInfo, or GetSystemInfo on systems
 * older than 5.1, supplies the processor architecture. Names are assigned only on the NT platform
 * for versions 5.1, 5.2, 6.0 and 6.1, and OSType only for x64 and x86, so other versions or
 * architectures leave those fields unassigned.
 */
using System;
using System.Runtime.InteropServices;

namespace Obvilix.Setup.Utilities
{
	public class OsInfo
	{
		[DllImport("kernel32.Dll")]
		internal static extern bool GetVersionEx(ref OSVERSIONINFOEX o);

		[DllImport("kernel32.dll")]
		internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		[DllImport("kernel32.dll")]
		internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		internal const int VER_PLATFORM_WIN32_NT = 2;
		internal const int VER_NT_WORKSTATION = 1;
		internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
		internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;

		public static OSInformation GetOSVersion()
		{
			OSInformation osinfo = new OSInformation();
			OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();

			// Call GetVersionEx to find OS version
			osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(osVersionInfo);
			// GetVersionEx needs dwOSVersionInfoSize set beforehand, because the size tells it
			// which structure layout it is filling.
			GetVersionEx(ref osVersionInfo);

			// GetNativeSystemInfo exists from 5.1 (XP) on and reports the real architecture even
			// to a 32-bit process running under WOW64.
			SYSTEM_INFO systemInfo = new SYSTEM_INFO();

			// Determine OS type
			if (Environment.OSVersion.Version.Major > 5 || (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))
			{
				// Get the native system info via the DLLImport call
				GetNativeSystemInfo(ref systemInfo);
			}
			else
			{
				// Get the system info via the DLLImport call
				GetSystemInfo(ref systemInfo);
			}
			// Determine the OS name
			if (VER_PLATFORM_WIN32_NT == osVersionInfo.dwPlatformId && osVersionInfo.dwMajorVersion > 4)
			{
				// Vista OS
				if (osVersionInfo.dwMajorVersion == 6 && osVersionInfo.dwMinorVersion == 0)
				{
					osinfo.OSName = "Windows_Vista";
				}

				//Windows 7 OS
				if (osVersionInfo.dwMajorVersion == 6 && osVersionInfo.dwMinorVersion == 1)
				{
					osinfo.OSName = "Windows_7";
				}

				// XP OS
				if (osVersionInfo.dwMajorVersion == 5 && osVersionInfo.dwMinorVersion == 1)
				{
					osinfo.OSName = "Windows_XP";
				}

				// XP x64 and Server 2003 (app and DC)
				if (osVersionInfo.dwMajorVersion == 5 && osVersionInfo.dwMinorVersion == 2)
				{
					// Version 5.2 is shared by XP x64 and Server 2003, and a workstation product
					// type selects the XP name.
					if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
					{
						osinfo.OSName = "Windows_XP";
					}
					else
					{
						osinfo.OSName = "Windows_Server_2003";
					}
				}

				if (systemInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
				{
					osinfo.OSType = "64Bit";
				}
				else if (systemInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_INTEL)
				{
					osinfo.OSType = "32Bit";
				}
			}

			return osinfo;
		}
	}
}
