/*
 * Reads the MachineGuid value under HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography through
 * direct advapi32 calls. Both public methods follow the same open, query and close sequence and
 * differ only in the WOW64 flag, which picks the 64-bit or 32-bit registry view regardless of the
 * calling process's bitness. A failed open returns null, and the finally block closes the handle
 * whenever one was obtained.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DrariDor.Services
{
    public static class MachineGuidUtils
    {
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        /// <summary>
        /// KEY_READ is combined by bitwise OR with one of the WOW64 flags below, so 0x20019 |
        /// 0x0100 gives 0x20119 for the 64-bit view.
        /// </summary>
        public static int KEY_READ = 0x20019;

        /// <summary>
        /// 64 bit applications
        /// </summary>
        public static int KEY_WOW64_64KEY = 0x0100;

        /// <summary>
        /// 32 bit applications
        /// </summary>
        public static int KEY_WOW64_32KEY = 0x0200; 

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, string subKey, uint options, int sam, out IntPtr phkResult);

        [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
        static extern uint RegCloseKey(IntPtr hKey);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            int lpReserved,
            ref uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData);

        /// <summary>
        /// Calls native method in order to retrieve the machine guid (in case of OS64bit)
        /// </summary>
        public static string GetMachineGuid64()
        {
            IntPtr regKeyPtr = IntPtr.Zero;
            try
            {
                uint rc = RegOpenKeyEx(HKEY_LOCAL_MACHINE, 
                    @"SOFTWARE\Microsoft\Cryptography", 0, 
                    (KEY_READ | KEY_WOW64_64KEY), 
                    out regKeyPtr);
                // A nonzero status means the key could not be opened, so null is returned. The
                // finally block still runs but closes only a non-zero handle.
                if (rc != 0) return null;

                uint lpType = 0;
                // lpcData is in/out: it passes in a buffer size of 1024 and receives the size of
                // the data written.
                uint lpcData = 1024;
                var builder = new StringBuilder(1024);
                // The status of this query is not checked, so the returned string is whatever the
                // builder holds, which is empty if nothing was written.
                RegQueryValueEx(regKeyPtr, "MachineGuid", 0, ref lpType, builder, ref lpcData);

                return builder.ToString();
            }
            finally
            {
                if (regKeyPtr != IntPtr.Zero)
                {
                    RegCloseKey(regKeyPtr);
                }
            }
        }

        /// <summary>
        /// Calls native method in order to retrieve the machine guid (in case of OS32bit)
        /// </summary>
        public static string GetMachineGuid32()
        {
            IntPtr regKeyPtr = IntPtr.Zero;
            try
            {
                uint rc = RegOpenKeyEx(
                    HKEY_LOCAL_MACHINE,
                    @"SOFTWARE\Microsoft\Cryptography", 0,
                    (KEY_READ | KEY_WOW64_32KEY), out regKeyPtr);
                if (rc != 0) return null;

                uint lpType = 0;
                uint lpcData = 1024;
                StringBuilder builder = new StringBuilder(1024);
                RegQueryValueEx(regKeyPtr, "MachineGuid", 0, ref lpType, builder, ref lpcData);

                return builder.ToString();
            }
            finally
            {
                if (regKeyPtr != IntPtr.Zero)
                {
                    RegCloseKey(regKeyPtr);
                }
            }
        }
    }
}
