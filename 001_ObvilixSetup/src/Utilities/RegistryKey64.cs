/*
 * Declares raw advapi32 registry functions and their constants so callers can open keys with an
 * explicit 32- or 64-bit registry view. A caller opens a key with RegOpenKeyEx, passing a RegSAM
 * mask such as Read | WOW64_64Key. It then reads with RegQueryValueEx or RegEnumValue, checking
 * each result against ERROR_SUCCESS, and finally releases the handle with RegCloseKey.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;


namespace Obvilix.Setup.Utilities
{
    /* OS constant key values    */
    public class RegistryKey64 
    {
        /// <summary>
        /// The predefined root handle value Windows uses for HKEY_LOCAL_MACHINE.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public const uint ERROR_SUCCESS = 0;

        public enum RegSAM
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            /// <summary>
            /// WOW64_64Key and WOW64_32Key select the 64- or 32-bit registry view whatever the
            /// caller's bitness; WOW64_Res is both bits together, for use as a mask.
            /// </summary>
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            /// <summary>
            /// Read and Execute resolve to the same value, 0x20019, which is standard read rights
            /// plus query, enumerate and notify. Write is 0x20006, and AllAccess works out to
            /// 0xF003F.
            /// </summary>
            Read = 0x00020000 | QueryValue | EnumerateSubKeys | Notify,
            Write = 0x00020000 | SetValue | CreateSubKey,
            Execute = 0x00020000 | QueryValue | EnumerateSubKeys | Notify,
            AllAccess = 0x000f0000 | Read | Write | Execute | CreateLink
        }

        [DllImport("Advapi32.dll")]
        public static extern uint RegOpenKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            uint ulOptions,
            int samDesired,
            out int phkResult);

        [DllImport("Advapi32.dll")]
        public static extern uint RegCloseKey(
            int hKey);

        /// <summary>
        /// lpcbData is a byte count: pass the buffer size in bytes, and on return it holds the
        /// number of bytes actually written.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(
            int hKey, 
            string lpValueName,
            int lpReserved, 
            ref uint lpType, 
            System.Text.StringBuilder lpData, 
            ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint RegEnumValue(
            int hKey,
            int dwIndex,
            System.Text.StringBuilder lpValueName,
            ref uint lpcValueName,
            int lpReserved,
            ref uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegQueryInfoKey(
            UIntPtr hkey,
            StringBuilder lpClass,
            ref uint lpcbClass,
            IntPtr lpReserved,
            IntPtr lpcSubKeys,
            IntPtr lpcbMaxSubKeyLen,
            IntPtr lpcbMaxClassLen,
            out uint lpcValues,
            out uint lpcbMaxValueNameLen,
            out uint lpcbMaxValueLen,
            IntPtr lpcbSecurityDescriptor,
            IntPtr lpftLastWriteTime);
    }
}
