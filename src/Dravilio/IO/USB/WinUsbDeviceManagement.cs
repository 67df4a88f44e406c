using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dravilio.Win32;

namespace Dravilio.IO.USB
{
    /// <summary>
    /// Finds the present WinUSB devices through SetupAPI. A device interface path has the form
    /// \\?\usb#vid_22f3&amp;pid_xxxx#serial#{interface GUID}.
    /// </summary>
    public static class WinUsbDeviceManagement
    {
        /// <summary>
        /// The device interface GUID that the devices' driver registers.
        /// </summary>
        public static Guid GUID_DEVINTERFACE_WINUSB = new Guid("83dfb297-6ef7-4a6c-9056-e78307f0d82c");

        private static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// The serial numbers of the present devices with vendor id 22F3.
        /// </summary>
        public static List<String> GetSerialNumbers
        {
            get
            {
                List<String> serials = new List<String>();
                foreach (String path in GetDevicePaths())
                {
                    String serial = GetSerialFromPath(path);
                    if (serial != null)
                    {
                        serials.Add(serial);
                    }
                }
                return serials;
            }
        }

        /// <summary>
        /// The device path of the device with this serial number, or "" when it is not present.
        /// </summary>
        public static String GetDeviceStringFromSerialNumber(String serialNumber)
        {
            foreach (String path in GetDevicePaths())
            {
                if (serialNumber.Equals(GetSerialFromPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }
            return "";
        }

        /// <summary>
        /// The serial part of a device path with vendor id 22F3, else null.
        /// </summary>
        private static String GetSerialFromPath(String path)
        {
            String[] parts = path.Split('#');
            return (parts.Length > 2 && parts[1].ToLower().Contains("vid_22f3")) ? parts[2] : null;
        }

        private static List<String> GetDevicePaths()
        {
            List<String> paths = new List<String>();
            IntPtr hDeviceInfoSet = SetupDi.SetupDiGetClassDevs(ref GUID_DEVINTERFACE_WINUSB, null, IntPtr.Zero,
                                                                SetupDIGetClassDevsFlags.DIGCF_PRESENT |
                                                                SetupDIGetClassDevsFlags.DIGCF_DEVICEINTERFACE);
            if (hDeviceInfoSet == INVALID_HANDLE_VALUE)
            {
                return paths;
            }

            const uint bufferSize = 1024;
            IntPtr detail = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = (uint)Marshal.SizeOf(interfaceData);
                uint index = 0;
                while (SetupDi.SetupDiEnumDeviceInterfaces(hDeviceInfoSet, IntPtr.Zero, ref GUID_DEVINTERFACE_WINUSB, index++, ref interfaceData))
                {
                    // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W is 8 on 64-bit and 6 on 32-bit
                    // Windows; the path follows it at byte 4.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    uint requiredSize = 0;
                    if (SetupDi.SetupDiGetDeviceInterfaceDetail(hDeviceInfoSet, ref interfaceData, detail, bufferSize, ref requiredSize, IntPtr.Zero))
                    {
                        paths.Add(Marshal.PtrToStringUni(detail + 4));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(detail);
                SetupDi.SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
            }
            return paths;
        }
    }
}
