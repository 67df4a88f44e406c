/*
 * Presents one read/write interface over either a SerialPort or a WinUsbDevice, choosing between
 * them on each call by the name last passed to Open. Both objects are created up front, so Close
 * and Dispose act on both without knowing which one was used. Names starting with "COM" or "CNC"
 * go to the serial port, and any other non-empty name goes to WinUsbDevice. Open must come first,
 * because before it IsSerial is false and every call is routed to WinUsbDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using Dravilio.IO.USB;
namespace Dravilio.IO
{
    public class UsbOrSerialDevice: IDisposable
    {
        private String portName;
        private WinUsbDevice winUsbDevice;
        private SerialPort serialPort;
        public UsbOrSerialDevice() 
        {
            winUsbDevice = new WinUsbDevice();
            serialPort = new SerialPort();
        }
        public String PortName
        {
            get
            {
                return portName;
            }
        }
        public bool IsOpen
        { 
            get
            {
                if (IsSerial)
                {
                    return serialPort.IsOpen;
                }
                else
                {
                    return winUsbDevice.IsOpen;
                }
            }
        }
        public bool IsSerial
        {
            get
            {
                if (String.IsNullOrEmpty(portName))
                {
                    return false;
                }
                // The prefix test is case-sensitive, so "com3" would be routed to WinUsbDevice.
                return (portName.StartsWith("COM") || portName.StartsWith("CNC"));
            }
        }
        public int BytesToRead
        {
            get
            {
                if (IsSerial)
                {
                    return serialPort.BytesToRead;
                }
                else
                {
                    return winUsbDevice.BytesToRead;
                }
            }
        }
        /// <summary>
        /// Checks each object's own IsOpen rather than IsSerial, so whichever one is open gets
        /// closed.
        /// </summary>
        public void Close()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
            if (winUsbDevice.IsOpen)
            {   
                winUsbDevice.Close();
            }
            
        }
        public void Write(Byte[] buffer)
        {
            if (IsSerial)
            {
                serialPort.Write(buffer, 0, buffer.Length);
            }
            else
            {
                winUsbDevice.Write(buffer);
            }
        }
        public void Write(Byte[] buffer, int offset, int count)
        {
            if (IsSerial)
            {
                serialPort.Write(buffer, offset, count);
            }
            else
            {
                // With offset 0, the buffer goes straight to WinUsbDevice along with count. A
                // positive offset first copies count bytes from that position into a new array.
                // Example: offset 2, count 3 sends bytes 2 to 4.
                if (offset < 1)
                {
                    winUsbDevice.Write(buffer, count);
                }
                else
                {
                    Byte[] newBuffer = buffer.Skip(offset).Take(count).ToArray();
                    winUsbDevice.Write(newBuffer);
                }
            }
        }

        public int Read(Byte[] buffer)
        {
            if (IsSerial)
            {
                return serialPort.Read(buffer, 0, buffer.Length);
            }
            else
            {
                return winUsbDevice.Read(buffer);
            }
        }
        public int ReadByte()
        {
            if (IsSerial)
            {
                return serialPort.ReadByte();
            }
            else
            {
                // Returns -1 at once when nothing is buffered. The serial branch instead waits for
                // a byte, up to the one-second ReadTimeout set in Open.
                if (winUsbDevice.BytesToRead < 1)
                {
                    return -1;
                }
                else
                {
                    Byte[] buffer = {0};
                    winUsbDevice.Read(buffer);
                    return buffer[0];
                }
            }
        }
        /// <summary>
        /// A null or empty argument reopens with the previously stored name; with no name stored,
        /// Open returns false. A serial name must appear in SerialPort.GetPortNames, or false is
        /// returned without touching the port.
        /// </summary>
        public bool Open(String portSerial)
        {
            if (!String.IsNullOrEmpty(portSerial))
            {
                portName = portSerial;
            }
            if (String.IsNullOrEmpty(portName))
            {
                return false;
            }
            if (IsSerial)
            {
                List<string> portList = SerialPort.GetPortNames().ToList();
                if (portList.Contains(portName))
                {
                    serialPort.PortName = portName;
                    // Fixed line settings: 115200 baud, 8 data bits, no parity, one stop bit, no
                    // handshaking, and one-second read and write timeouts.
                    serialPort.BaudRate = 115200;
                    serialPort.StopBits = StopBits.One;
                    serialPort.Parity = Parity.None;
                    serialPort.Handshake = Handshake.None;
                    serialPort.ReadTimeout = 1000;
                    serialPort.WriteTimeout = 1000;
                    serialPort.DataBits = 8;
                    serialPort.Open();
                    if (serialPort.IsOpen)
                    {
                        // Discards any bytes already in the driver buffers so that reads start
                        // with data arriving after Open.
                        serialPort.DiscardInBuffer();
                        serialPort.DiscardOutBuffer();
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    return false;
                }
            }
            else
            {
                return (winUsbDevice.Open(portName));
            }
        }

    #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Both objects are disposed regardless of which one was in use.
            if (winUsbDevice != null) winUsbDevice.Dispose();
            if (serialPort != null) serialPort.Dispose();
        }

        #endregion
    }
}
