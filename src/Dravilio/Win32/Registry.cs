using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dravilio.Win32
{
    /// <summary>
    /// Registry value types (see winnt.h).
    /// </summary>
    public enum RegistryType : uint
    {
        REG_NONE = 0,
        REG_SZ = 1,
    }

    /// <summary>
    /// The registry calls used to read a device's key.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// KeyInformationClass 3 (KeyNameInformation) returns the key's full name.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryKey(IntPtr KeyHandle, int KeyInformationClass, IntPtr KeyInformation, uint Length, ref uint ResultLength);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueEx(IntPtr hKey, String lpValueName, int lpReserved, ref RegistryType lpType, StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(IntPtr hKey);
    }
}
