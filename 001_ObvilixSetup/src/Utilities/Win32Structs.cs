/*
 * Managed layouts of two Win32 structures for platform calls, with their fields in the order that
 * Windows defines.
 */
using System;
using System.Runtime.InteropServices;

namespace Obvilix.Setup.Utilities
{
	/// <summary>
	/// The ANSI OSVERSIONINFOEX that GetVersionEx fills.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct OSVERSIONINFOEX
	{
		/// <summary>
		/// Must hold the struct's marshalled size before GetVersionEx is called.
		/// </summary>
		public int dwOSVersionInfoSize;
		public int dwMajorVersion;
		public int dwMinorVersion;
		public int dwBuildNumber;
		public int dwPlatformId;
		/// <summary>
		/// Without a CharSet the struct marshals as ANSI, so this is a fixed 128-byte string, as in
		/// OSVERSIONINFOEXA.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string szCSDVersion;
		public short wServicePackMajor;
		public short wServicePackMinor;
		public short wSuiteMask;
		public byte wProductType;
		public byte wReserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SYSTEM_INFO
	{
		public ushort wProcessorArchitecture;
		public ushort wReserved;
		public uint dwPageSize;
		public IntPtr lpMinimumApplicationAddress;
		public IntPtr lpMaximumApplicationAddress;
		public UIntPtr dwActiveProcessorMask;
		public uint dwNumberOfProcessors;
		public uint dwProcessorType;
		public uint dwAllocationGranularity;
		public ushort wProcessorLevel;
		public ushort wProcessorRevision;
	}
}
