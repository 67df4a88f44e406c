using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Dravilio.IO;

namespace Dravilio.Updater
{
    /// <summary>
    /// The commands of a Sync-Up device. A request is 0x02 ID LEN payload CRC 0x03 and the reply
    /// 0x02 ID LEN payload CRC END, END being 0x06 (done) or 0x15 (refused); the CRC is CRC-8 with
    /// polynomial 0x8C over the payload. A refused reply, a bad CRC, a wrong ID or no whole reply
    /// within a second is a failure: the string getters then return "" and the others false.
    /// </summary>
    public class DravilioDevice
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const int ReplyTimeout = 1000;   // ms

        private const byte BootSoftwareVersion = 0x10;
        private const byte ApplicationSoftwareVersion = 0x11;
        private const byte IWRAPVersion = 0x12;
        private const byte HwPartNumber = 0x13;
        private const byte BootPartNumber = 0x14;
        private const byte AppPartNumber = 0x15;
        private const byte UnitMacAddress = 0x16;
        private const byte EnterBootLoaderCommand = 0x20;
        private const byte BootLoaderConnectCommand = 0x21;
        private const byte FlashInformation = 0x22;
        private const byte WriteFlashPageCommand = 0x23;
        private const byte ResetCommand = 0x24;

        private UsbOrSerialDevice device = new UsbOrSerialDevice();
        private CRC8 crc8 = new CRC8(0x8C);

        /// <summary>
        /// Opens a COM port by name, or a WinUSB device by serial number.
        /// </summary>
        public bool Open(String portSerial)
        {
            return device.Open(portSerial);
        }

        public void Close()
        {
            device.Close();
        }

        public bool GetBootSoftwareVersion(ref ZVersionDetails version)
        {
            return GetVersion(BootSoftwareVersion, ref version);
        }

        public bool GetApplicationSoftwareVersion(ref ZVersionDetails version)
        {
            return GetVersion(ApplicationSoftwareVersion, ref version);
        }

        public String GetIWRAPVersion()
        {
            return GetString(IWRAPVersion);
        }

        public String GetHwPartNumber()
        {
            return GetString(HwPartNumber);
        }

        public String GetBootPartNumber()
        {
            return GetString(BootPartNumber);
        }

        public String GetAppPartNumber()
        {
            return GetString(AppPartNumber);
        }

        /// <summary>
        /// The six bytes of the MAC address as 12 upper-case hex digits.
        /// </summary>
        public String GetUnitMacAddress()
        {
            byte[] reply = Request(UnitMacAddress, new byte[0]);
            if (reply == null || reply.Length != 6)
            {
                return "";
            }
            return BitConverter.ToString(reply).Replace("-", "");
        }

        /// <summary>
        /// The device restarts into its boot loader.
        /// </summary>
        public bool EnterBootLoader()
        {
            return Request(EnterBootLoaderCommand, new byte[0]) != null;
        }

        /// <summary>
        /// Refused unless the device runs its boot loader.
        /// </summary>
        public bool BootLoaderConnect()
        {
            return Request(BootLoaderConnectCommand, new byte[0]) != null;
        }

        public bool GetFlashInformation(ref int pageSize, ref int flashSize)
        {
            byte[] reply = Request(FlashInformation, new byte[0]);
            if (reply == null || reply.Length != 6)
            {
                return false;
            }
            pageSize = reply[0] | (reply[1] << 8);
            flashSize = reply[2] | (reply[3] << 8) | (reply[4] << 16) | (reply[5] << 24);
            return true;
        }

        /// <summary>
        /// Writes one flash page at address; page and address must fit one message.
        /// </summary>
        public bool WriteFlashPage(int address, byte[] page)
        {
            byte[] payload = new byte[4 + page.Length];
            for (int i = 0; i < 4; i++)
            {
                payload[i] = (byte)(address >> (8 * i));
            }
            page.CopyTo(payload, 4);
            return Request(WriteFlashPageCommand, payload) != null;
        }

        /// <summary>
        /// The boot loader starts the application.
        /// </summary>
        public bool Reset()
        {
            return Request(ResetCommand, new byte[0]) != null;
        }

        private bool GetVersion(byte id, ref ZVersionDetails version)
        {
            byte[] reply = Request(id, new byte[0]);
            if (reply == null || reply.Length < 4)
            {
                return false;
            }
            version = ZVersionDetails.FromBytes(reply, reply.Length);
            return true;
        }

        private String GetString(byte id)
        {
            byte[] reply = Request(id, new byte[0]);
            return (reply == null) ? "" : Encoding.ASCII.GetString(reply);
        }

        /// <summary>
        /// Sends one request and returns the payload of its reply, or null on failure.
        /// </summary>
        private byte[] Request(byte id, byte[] payload)
        {
            try
            {
                // Bytes left over from an earlier reply are dropped.
                device.Read(new byte[device.BytesToRead]);

                byte[] message = new byte[payload.Length + 5];
                message[0] = STX;
                message[1] = id;
                message[2] = (byte)payload.Length;
                payload.CopyTo(message, 3);
                message[payload.Length + 3] = crc8.Calculate(payload);
                message[payload.Length + 4] = ETX;
                device.Write(message);

                List<byte> reply = new List<byte>();
                Stopwatch clock = Stopwatch.StartNew();
                while (reply.Count < 3 || reply.Count < reply[2] + 5)
                {
                    if (clock.ElapsedMilliseconds > ReplyTimeout)
                    {
                        return null;
                    }
                    byte[] buffer = new byte[device.BytesToRead];
                    if (buffer.Length > 0)
                    {
                        int count = device.Read(buffer);
                        reply.AddRange(new ArraySegment<byte>(buffer, 0, count));
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }

                int length = reply[2];
                List<byte> data = reply.GetRange(3, length);
                if (reply[0] != STX || reply[1] != id || reply[length + 3] != crc8.Calculate(data) || reply[length + 4] != ACK)
                {
                    return null;
                }
                return data.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
