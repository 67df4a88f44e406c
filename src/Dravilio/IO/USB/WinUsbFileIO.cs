using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dravilio.IO.USB
{
    /// <summary>
    /// CreateFile and the constants WinUsbDevice opens a device path with (see winbase.h), and the
    /// completion mode it sets on the device handle.
    /// </summary>
    internal static class WinUsbFileIO
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const uint OPEN_EXISTING = 3;
        internal const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const byte FILE_SKIP_COMPLETION_PORT_ON_SUCCESS = 0x1;

        /// <summary>
        /// Imported from "kernel32", which Windows resolves as kernel32.dll.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(String lpFileName, uint dwDesiredAccess, uint dwShareMode,
                                                         IntPtr lpSecurityAttributes, uint dwCreationDisposition,
                                                         uint dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool SetFileCompletionNotificationModes(SafeFileHandle FileHandle, byte Flags);
    }
}
