/*
 * Keeps a static cache of serial port names and works out device serial numbers for ports. The
 * cache is filled from SerialPort.GetPortNames by RegisterForDeviceNotifications or ForceRefresh,
 * and emptied by StopReceivingDeviceNotifications. OnDeviceChange keeps it current when a window
 * procedure passes it WM_DEVICECHANGE messages. GetSerialNumberFromPortName queries WMI and
 * answers only for cached ports, while GetSerialNumber walks SetupAPI registry keys without
 * consulting the cache. Both return the port name itself when no serial number is found.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;
using Dravilio.Win32;

namespace Dravilio.IO
{
    public static class SerialPortDevices
    {
        #region Constants
        public const int WM_DEVICECHANGE = 0x0219;   // see winuser.h

        #endregion Constants
        /// <summary>
        /// Returns the live list instance, not a copy, so callers see later additions and removals
        /// and could alter the cache themselves.
        /// </summary>
        public static List<String> AllSerialPorts 
        { 
            get
            {
                return attachedSerialPorts;
            } 
        }

        /// <summary>
        /// The Win32 failure value that GetSerialNumber compares the SetupDiGetClassDevs result
        /// against.
        /// </summary>
        private static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        static public Guid GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        static public Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed");
        static public Guid GUID_DEVINTERFACE_COMPORT = new Guid("86E0D1E0-8089-11D0-9CE4-08003E301F73");

        /// <summary>
        /// Shared cache of port names; every Add is preceded by a Contains check, which keeps
        /// entries unique.
        /// </summary>
        private static List<String> attachedSerialPorts = new List<string>();

        /// <summary>
        /// Sequential layout lets GetLParam copy the message's leading header. Its three 4-byte
        /// fields make Marshal.SizeOf 12, the offset at which OnDeviceChange reads the port name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            public uint dbchSize;
            public DeviceChangeType dbchDeviceType;
            public uint dbchReserved;
        }

        internal enum DeviceChangeType : uint
        {
            DBT_DEVTYP_OEM = 0x00000000,  // oem-defined device type
            DBT_DEVTYP_DEVNODE = 0x00000001,  // devnode number
            DBT_DEVTYP_VOLUME = 0x00000002,  // logical volume
            DBT_DEVTYP_PORT = 0x00000003,  // serial, parallel
            DBT_DEVTYP_NET = 0x00000004,  // network resource
            DBT_DEVTYP_DEVICEINTERFACE = 0x00000005,  // device interface class
            DBT_DEVTYP_HANDLE = 0x00000006,  // file system handle
        }

        internal enum DeviceChangeEvent
        {
            DBT_CONFIGCHANGECANCELED = 0x0019,
            DBT_CONFIGCHANGED = 0x0018,
            DBT_CUSTOMEVENT = 0x8006,
            DBT_DEVICEARRIVAL = 0x8000,
            DBT_DEVICEQUERYREMOVE = 0x8001,
            DBT_DEVICEQUERYREMOVEFAILED = 0x8002,
            DBT_DEVICEREMOVECOMPLETE = 0x8004,
            DBT_DEVICEREMOVEPENDING = 0x8003,
            DBT_DEVICETYPESPECIFIC = 0x8005,
            DBT_DEVNODES_CHANGED = 0x0007,
            DBT_QUERYCHANGECONFIG = 0x0017,
            DBT_USERDEFINED = 0xFFFF,
        }

        public struct DEV_BROADCAST_HANDLE
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
            public IntPtr dbch_handle;
            public IntPtr dbch_hdevnotify;
            public Guid dbch_eventguid;

            public long dbch_nameoffset;
            public byte dbch_data;
            public byte dbch_data1;
        }

        #region Port Handling
        /// <summary>
        /// Looks the port up in the Win32_SerialPort WMI class. For a device whose upper-cased
        /// PNPDeviceID contains one of two USB ID prefixes, it returns the text after the last
        /// backslash, cut at the last underscore. Example: an ID ending in "\ABC123_0" gives
        /// "ABC123". A port missing from the cache, or any exception, returns the port name
        /// unchanged.
        /// </summary>
        public static String GetSerialNumberFromPortName(String portName)
        {
            String serialNumber = portName;
            if (attachedSerialPorts.Contains(portName))
            {
                try
                {

                    EnumerationOptions enumOptions = new EnumerationOptions();
                    enumOptions.ReturnImmediately = false;
                    // With ReturnImmediately off, Get waits for the query to finish, and this
                    // timeout caps that wait at 30 seconds.
                    enumOptions.Timeout = new TimeSpan(0, 0, 30);

                    ManagementScope mscope = new ManagementScope(@"root\CIMV2");
                    // Backslashes and single quotes are escaped for the WQL string literal; a name
                    // like "COM3" passes through unchanged.
                    String escapedPortName = portName.Replace("\\", "\\\\").Replace("'", "\\'");
                    ObjectQuery objQuery = new ObjectQuery("SELECT * from Win32_SerialPort WHERE DeviceID='" + escapedPortName + "'");
                    ManagementObjectSearcher ms = new ManagementObjectSearcher(mscope, objQuery, enumOptions);
                    ManagementObjectCollection mc = ms.Get();
                    foreach (ManagementObject mo in mc)
                    {
                        String deviceID = (mo["PNPDeviceID"] as String).ToUpper();
                        if (deviceID.LastIndexOf("USB\\VID_10C4&PID_81E8") > -1 ||
                            deviceID.LastIndexOf("USB\\VID_22F3") > -1)
                        {
                            int start = deviceID.LastIndexOf("\\") + 1;
                            int length = deviceID.LastIndexOf("_") - start;
                            // If the last underscore lies before the last backslash (for example
                            // only in "VID_"), length is negative and the whole tail after the
                            // backslash is taken instead.
                            if (length < 0)
                            {
                                length = deviceID.Length - start;
                            }
                            serialNumber = deviceID.Substring(start, length);
                        }
                    }
                }
                catch { }
            }
            return serialNumber;
        }
        #endregion Port Handling
        /// <summary>
        /// Brings the cache in line with SerialPort.GetPortNames by adding ports now present, then
        /// removing cached ports that are gone. Removals are gathered in a separate list first
        /// because removing from attachedSerialPorts while enumerating it would throw.
        /// </summary>
        public static void ForceRefresh()
        {
            List<String> portList = SerialPort.GetPortNames().ToList();
            foreach (String port in portList)
            {
                if (!attachedSerialPorts.Contains(port))
                {
                    attachedSerialPorts.Add(port);
                }
            }
            List<String> removePorts = new List<string>();
            foreach (String existingPort in attachedSerialPorts)
            {
                if (!portList.Contains(existingPort))
                {
                    removePorts.Add(existingPort);
                }
            }
            foreach (String removeNow in removePorts)
                attachedSerialPorts.Remove(removeNow);
        }
        /// <summary>
        /// Only adds the ports present now; cached entries for ports that have since disappeared
        /// stay until ForceRefresh or a removal message.
        /// </summary>
        public static void RegisterForDeviceNotifications()
        {
            List<String> portList = SerialPort.GetPortNames().ToList();
            foreach (String port in portList)
            {
                if (!attachedSerialPorts.Contains(port))
                {
                    attachedSerialPorts.Add(port);
                }
            }
        }

        /// <summary>
        /// After this, GetSerialNumberFromPortName returns every name unchanged until the cache is
        /// filled again.
        /// </summary>
        public static void StopReceivingDeviceNotifications()
        {
            attachedSerialPorts.Clear();
        }
        /// <summary>
        /// For port arrivals and removals, LParam points to the header followed directly by the
        /// port name as a UTF-16 string. The name is read at LParam plus the 12-byte header size.
        /// Other device types and other events leave the cache untouched.
        /// </summary>
        public static void OnDeviceChange(Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                DEV_BROADCAST_HDR hdr = (DEV_BROADCAST_HDR)m.GetLParam(typeof(DEV_BROADCAST_HDR));

                if ((int)m.WParam == (int)DeviceChangeEvent.DBT_DEVICEREMOVECOMPLETE)
                {
                    if (hdr.dbchDeviceType == DeviceChangeType.DBT_DEVTYP_PORT)
                    {
                        string portName = Marshal.PtrToStringUni((IntPtr)(m.LParam.ToInt64() + Marshal.SizeOf(typeof(DEV_BROADCAST_HDR))));
                        if (attachedSerialPorts.Contains(portName))
                        {
                            attachedSerialPorts.Remove(portName);
                        }
                    }
                }
                else if ((int)m.WParam == (int)DeviceChangeEvent.DBT_DEVICEARRIVAL)
                {
                    if (hdr.dbchDeviceType == DeviceChangeType.DBT_DEVTYP_PORT)
                    {
                        long nameAddress = m.LParam.ToInt64() + Marshal.SizeOf(typeof(DEV_BROADCAST_HDR));
                        string portName = Marshal.PtrToStringUni((IntPtr)nameAddress);
                        // The check prevents a duplicate when an arrival follows ForceRefresh or
                        // the same message comes twice.
                        if (!attachedSerialPorts.Contains(portName))
                        {
                            attachedSerialPorts.Add(portName);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Enumerates present devices with the COM port interface and opens each one's device
        /// registry key. From the key's full name it takes an instance ID and a vid/pid hardware
        /// ID, then reads the PortName value. When PortName equals port ignoring case and the IDs
        /// match an accepted pair, the instance ID up to its first underscore becomes the result,
        /// and a later match overwrites an earlier one. No match, or any exception, returns port
        /// unchanged.
        /// </summary>
        public static String GetSerialNumber(String port)
        {
            String serialNumber = port;
            try
            {
                IntPtr hDeviceInfoSet = SetupDi.SetupDiGetClassDevs(ref GUID_DEVINTERFACE_COMPORT,
                                                                    null, IntPtr.Zero,
                                                                    SetupDIGetClassDevsFlags.DIGCF_PRESENT |
                                                                    SetupDIGetClassDevsFlags.DIGCF_DEVICEINTERFACE);

                if (hDeviceInfoSet == INVALID_HANDLE_VALUE) { return serialNumber; }
                uint iMember = 0;

                SP_DEVINFO_DATA device_info_data = new SP_DEVINFO_DATA();
                // iMember++ passes the current index and then advances it; the loop ends when
                // SetupDiEnumDeviceInfo finds no device at that index.
                while (SetupDi.SetupDiEnumDeviceInfo(hDeviceInfoSet, iMember++, device_info_data))
                {
                    const uint bufferSize = 1024;
                    // Each device starts with no IDs and no serial candidate of its own.
                    String instanceId = String.Empty;
                    int usbVid = 0;
                    int usbPid = 0;

                    #region Get Values from Registry
                    IntPtr hDeviceRegistryKey = SetupDi.SetupDiOpenDevRegKey(hDeviceInfoSet, device_info_data,
                                                                             SetupDiOpenDevRegKeyScopeFlags.
                                                                                 DICS_FLAG_GLOBAL, 0,
                                                                             SetupDiOpenDevRegKeyKeyTypeFlags.
                                                                                 DIREG_DEV,
                                                                             REGSAM.KEY_QUERY_VALUE);
                    if (IntPtr.Zero != hDeviceRegistryKey)
                    {

                        uint length = bufferSize;
                        IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);
                        int status = Registry.NtQueryKey(hDeviceRegistryKey, 3,
                                                               buffer,
                                                               bufferSize, ref length);
                        if (status == 0)
                        {
                            // The first Int32 in the buffer is a byte count, halved to give UTF-16
                            // characters; the name text starts 4 bytes in.
                            string keyName = Marshal.PtrToStringAuto((IntPtr)(buffer.ToInt64() + 4), Marshal.ReadInt32(buffer) / 2);
                            String[] keyParts = keyName.Split(new char[] { '\\' });
                            // More than three parts are needed so the last three exist. Example: a
                            // name ending "\VID_1234&PID_ABCD\SN01\Sub" gives instance ID "SN01"
                            // and hardware ID "vid_1234&pid_abcd".
                            if (keyParts != null && keyParts.Length > 3)
                            {
                                instanceId = keyParts[keyParts.Length - 2];
                                String hardwareId = keyParts[keyParts.Length - 3].ToLower();
                                if (hardwareId != null && hardwareId.Length > 0 &&
                                    hardwareId.Contains("pid_") && hardwareId.Contains("vid_"))
                                {
                                    try
                                    {
                                        // '&' is the default and wins when both characters appear;
                                        // '+' is used only when no '&' is present. With neither,
                                        // IndexOf returns -1, Substring throws, and the catch
                                        // leaves both IDs at 0.
                                        char delimiter = '&';
                                        if (hardwareId.Contains('&'))
                                        {
                                            delimiter = '&';
                                        }
                                        else if (hardwareId.Contains('+'))
                                        {
                                            delimiter = '+';
                                        }
                                        // The VID runs from after "vid_" to the first delimiter,
                                        // so it must come before the PID; the PID runs to the end,
                                        // trimmed at any delimiter. Example: "vid_1234&pid_abcd"
                                        // yields 0x1234 and 0xABCD.
                                        int start = hardwareId.IndexOf("vid_") + 4;
                                        String vid = hardwareId.Substring(start, hardwareId.IndexOf(delimiter) - start);
                                        start = hardwareId.IndexOf("pid_") + 4;
                                        String pid = hardwareId.Substring(start, hardwareId.Length - start);
                                        if (pid.Contains(delimiter))
                                        {
                                            pid = pid.Remove(pid.IndexOf(delimiter));
                                        }

                                        // Both IDs are parsed as hexadecimal.
                                        usbPid = int.Parse(pid, System.Globalization.NumberStyles.AllowHexSpecifier);
                                        usbVid = int.Parse(vid, System.Globalization.NumberStyles.AllowHexSpecifier);
                                    }
                                    catch { }
                                }
                            }
                        }
                        Marshal.FreeHGlobal(buffer);
                        RegistryType pType = RegistryType.REG_NONE;
                        StringBuilder propertyBuffer = new StringBuilder(256);
                        // The capacity is passed as the size limit, and RegQueryValueEx writes
                        // back the size it used.
                        length = (uint)propertyBuffer.Capacity;

                        int r = Registry.RegQueryValueEx(hDeviceRegistryKey, "PortName", 0, ref pType, propertyBuffer, ref length);

                        // PortName must be a REG_SZ equal to the requested port ignoring case;
                        // otherwise this device leaves serialNumber as it was.
                        if (r == 0 & pType == RegistryType.REG_SZ && (propertyBuffer.ToString().ToUpper()).Equals(port.ToUpper()))
                        {
                            // The same IDs that GetSerialNumberFromPortName matches.
                            if (usbVid == 0x22F3 || (usbVid == 0x10C4 && usbPid == 0x81E8))
                            {
                                // Example: instance ID "SN01_A" gives "SN01"; an ID without an
                                // underscore is used whole.
                                if (instanceId != null && instanceId.Contains('_'))
                                {
                                    serialNumber = instanceId.Remove(instanceId.IndexOf('_'));
                                }
                                else
                                {
                                    serialNumber = instanceId;
                                }
                            }
                        }
                        Registry.RegCloseKey(hDeviceRegistryKey);
                    }
                    #endregion Get Values from Registry
                }
                SetupDi.SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
            }
            catch { }
            return serialNumber;
        }
    }
}
