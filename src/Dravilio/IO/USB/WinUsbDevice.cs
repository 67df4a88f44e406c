using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;


namespace Dravilio.IO.USB
{
    public sealed class WinUsbDevice : IDisposable
    {
        private object sync = new object();
        private bool isOpen = false;
        private System.Threading.Thread eventThread;
        private Queue rxFIFO;
        internal const uint DEVICE_SPEED = 1;
        internal const byte USB_ENDPOINT_DIRECTION_MASK = 0x80;
        private const int pipeTimeout = 2000;       // 2 secs


        internal DevInfo devInfo = new DevInfo();


        // receive overlapped structure
        private IntPtr rxOverlapped = IntPtr.Zero;
        private ManualResetEvent threadStarted = new ManualResetEvent(false);
        // send overlapped structure
        private Mutex rxBufferBusy = new Mutex();
        private IntPtr txOverlapped = IntPtr.Zero;
        private Mutex txBufferBusy = new Mutex();
        private AutoResetEvent txEvent = new AutoResetEvent(false);
        private const int RX_FIFO_SIZE = 8192;


        public bool IsOpen
        {
            get { return isOpen; }
        }


        public string SerialNumber { get; set; }


        internal enum POLICY_TYPE
        {
            SHORT_PACKET_TERMINATE = 1,
            AUTO_CLEAR_STALL,
            PIPE_TRANSFER_TIMEOUT,
            IGNORE_SHORT_PACKETS,
            ALLOW_PARTIAL_READS,
            AUTO_FLUSH,
            RAW_IO,
            MAXIMUM_TRANSFER_SIZE,
            RESET_PIPE_ON_RESUME,
        };


        internal enum USBD_PIPE_TYPE
        {
            UsbdPipeTypeControl,
            UsbdPipeTypeIsochronous,
            UsbdPipeTypeBulk,
            UsbdPipeTypeInterrupt
        }


        internal enum USB_DEVICE_SPEED
        {
            UsbLowSpeed = 1,
            UsbFullSpeed,
            UsbHighSpeed
        }


        internal struct DevInfo
        {
            /* For fields of pointer size, use IntPtr instead of SafeHandle to avoid validating the handles within
             * WinUsbNet; interactions with WinUSB check the handles anyway.
             */
            internal SafeFileHandle deviceHandle;
            internal IntPtr winUsbHandle;
            internal IntPtr winUsbAssociatedHandle;
            internal byte bulkInPipe;
            internal byte bulkOutPipe;
            internal int bulkInPacketSize;
            internal int bulkOutPacketSize;
            // maximum size of packet to be sent
            internal int maximumTransferSize;
            // Specifies whether device is currently operating at high speed or not
            internal uint devicespeed;
        }


        /* Windows USB structure definitions */


        // Documented in the Microsoft Windows Platform SDK - USB Structure Specification
        internal struct USB_CONFIGURATION_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;			// always 2
            internal ushort wTotalLength;
            internal byte bNumInterfaces;
            internal byte bConfigurationValue;
            internal byte iConfiguration;
            internal byte bmAttributes;
            internal byte MaxPower;					// expressed in 2mA increments
        };


        // Documented in the Microsoft Windows Platform SDK - USB Structure Specification
        internal struct USB_INTERFACE_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;			// always 4 (USB_INTERFACE_DESCRIPTOR_TYPE)
            internal byte bInterfaceNumber;
            internal byte bAlternateSetting;
            internal byte bNumEndpoints;			// Endpoints Excluding zero (control out)
            internal byte bInterfaceClass;			// non-zero, from http:// www.usb.org/developers/defined_class
            internal byte bInterfaceSubClass;		// non-zero, from www.usb.org/developers/defined_class
            internal byte bInterfaceProtocol;
            internal byte iInterface;				// index of string descriptor of interface
        };


        // For USBD_PIPE_TYPE see the Microsoft Windows DDK - usb.h
        internal struct WINUSB_PIPE_INFORMATION
        {
            internal USBD_PIPE_TYPE PipeType;
            internal byte PipeId;
            internal ushort MaximumPacketSize;	// I saw this value double
            internal byte Interval;				//  in high speed mode - Microsoft bug?
        };


        /*  In the original C header declaration for the Control transfer by Microsoft 
            this structure was encapsulated in a union structure. I removed the unions 
            and simply declared the members of SetupPacket Structure in the top-level Structure.
         */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WINUSB_SETUP_PACKET
        {
            internal byte RequestType;
            internal byte Request;
            internal ushort Value;
            internal ushort Index;
            internal ushort Length;
        }


        #region "Api calls"

        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_controltransfer.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ControlTransfer(IntPtr InterfaceHandle,
            WINUSB_SETUP_PACKET SetupPacket,
            Byte[] Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred,
            IntPtr lpOverlapped);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_free.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Free(IntPtr InterfaceHandle);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_initialize.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle, ref IntPtr InterfaceHandle);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_getassociatedinterface.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_GetAssociatedInterface(IntPtr InterfaceHandle,
            byte AssociatedInterfaceIndex,
            ref IntPtr AssociatedInterfaceHandle);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_querydeviceinformation.asp
        // Use a UInt32 for InformationType instead of enumerated type
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryDeviceInformation(IntPtr InterfaceHandle,
            UInt32 InformationType,
            ref UInt32 BufferLength,
            ref byte Buffer);

        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_queryinterfacesettings.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle,
            byte AlternateInterfaceNumber,
            ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_querypipe.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryPipe(IntPtr InterfaceHandle,
            byte AlternateInterfaceNumber,
            byte PipeIndex,
            ref WINUSB_PIPE_INFORMATION PipeInformation);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_readpipe.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal unsafe static extern bool WinUsb_ReadPipe(IntPtr InterfaceHandle,
            byte PipeID,
            byte* pBuffer,
            uint BufferLength,
            ref ulong LengthTransferred,
            NativeOverlapped* Overlapped);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_setpipepolicy.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_SetPipePolicy(IntPtr InterfaceHandle,
            byte PipeID,
            uint PolicyType,
            uint ValueLength,
            ref byte Value);


        // The same call for policies with a four-byte value, such as PIPE_TRANSFER_TIMEOUT
        [DllImport("winusb.dll", EntryPoint = "WinUsb_SetPipePolicy", SetLastError = true)]
        internal static extern Boolean WinUsb_SetPipePolicy(IntPtr InterfaceHandle,
            byte PipeID,
            uint PolicyType,
            uint ValueLength,
            ref uint Value);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_getpipepolicy.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_GetPipePolicy(IntPtr InterfaceHandle,
            byte PipeID,
            uint PolicyType,
            ref uint ValueLength,
            ref uint Value);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_writepipe.asp
        // and then modified to use asynchronous IO
        [DllImport("winusb.dll", SetLastError = true)]
        internal unsafe static extern bool WinUsb_WritePipe(IntPtr InterfaceHandle,
            byte PipeID,
            byte[] Buffer,
            uint BufferLength,
            ref ulong LengthTransferred,
            NativeOverlapped* Overlapped);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_resetpipe.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ResetPipe(IntPtr InterfaceHandle, byte PipeID);


        // http:// msdn.microsoft.com/library/default.asp?url=/library/en-us/usbio/base/winusb_getoverlappedresult.asp
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_GetOverlappedResult(IntPtr InterfaceHandle,
            IntPtr lpOverlapped,
            ref int NumberOfBytesTransferred,
            bool Wait);


        #endregion


        public delegate void DataReceivedEvent(object sender, EventArgs e);
        public event DataReceivedEvent DataReceived;


        public delegate void ErrorReceivedEvent(object sender, System.Runtime.InteropServices.ErrorWrapper e);
        public event ErrorReceivedEvent ErrorReceived;


        /// <summary>
        /// Write an array to the device
        /// </summary>
        /// <param name="buffer"></param>
        public void Write(byte[] buffer)
        {
            if (buffer != null)
            {
                Write(buffer, buffer.Length);
            }
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        public unsafe void Write(byte[] buffer, int count)
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("Port is not open");
            }

            if (buffer == null)
            {
                throw new ArgumentNullException("Buffer is null");
            }

            // create the wait event for synchronous IO
            ManualResetEvent txDone = new ManualResetEvent(false);

            // round writes to multiples of maxPacketSize (if required)
            int newcount = ((count + devInfo.bulkOutPacketSize - 1) / devInfo.bulkOutPacketSize) * devInfo.bulkOutPacketSize;

            // transmit multiples of the endpoint packet size to drain the INTEL usb queue
            byte[] newbuffer = new byte[newcount];
            int diff = newcount - count;
            // The payload is right-aligned in newbuffer: the first diff bytes stay zero and the
            // data follows. For example count 10 with a 64-byte packet gives newcount 64 and 54
            // leading zero bytes. A bulkOutPacketSize of zero makes the division throw, so
            // InitializeDevice must have found a bulk OUT pipe first.
            for (int i = diff; i < newcount; i++)
            {
                newbuffer[i] = buffer[i - diff];
            }

            // Runs on a thread-pool I/O thread because the device handle was bound with
            // ThreadPool.BindHandle; it must release the native overlapped even if signalling
            // fails.
            IOCompletionCallback completeCallback = delegate(uint errorCode, uint numBytes, NativeOverlapped* _nativeOv)
            {
                try
                {
                    txDone.Set();
                }
                finally
                {
                    Overlapped.Unpack(_nativeOv);
                    Overlapped.Free(_nativeOv);
                }
            };
            // setup the strucure to use async writing
            Overlapped aIo = new Overlapped();
            // Asynchronous IO
            NativeOverlapped* nativeovl = aIo.Pack(completeCallback, newbuffer);

            // send the data down the WinUsbPipe
            ulong bytesWritten = 0;
            bool bWrite = WinUsb_WritePipe(devInfo.winUsbAssociatedHandle,
                                        devInfo.bulkOutPipe,
                                        newbuffer,
                                        (uint)newcount,
                                        ref bytesWritten,
                                        nativeovl);
            if (!bWrite)
            {
                int err = Marshal.GetLastWin32Error();
                // 997 is ERROR_IO_PENDING; the completion callback then frees the overlapped, so
                // this branch must not free it again.
                if (err == 997)
                {
                    // when the function returns ERROR_IO_PENDING, wait for it to complete
                    txDone.WaitOne();
                }
                else
                {

                    Overlapped.Unpack(nativeovl);
                    Overlapped.Free(nativeovl);
                    txDone.Close();

                    // The failure goes to the ErrorReceived handler, or is thrown when none is
                    // attached.
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(this, new ErrorWrapper(err));
                        return;
                    }
                    throw new System.ComponentModel.Win32Exception(err);
                }
            }
            else
            {
                Overlapped.Unpack(nativeovl);
                Overlapped.Free(nativeovl);
            }

            // release the TX wait event
            txDone.Close();
            txDone = null;
        }


        /// <summary>
        /// The number of bytes in the FIFO
        /// </summary>
        public int BytesToRead
        {
            get
            {
                if (!isOpen)
                {
                    return 0;
                }
                if (rxFIFO == null)
                {
                    return 0;
                }
                int retval = 0;
                // Count is read under the same lock the receive thread uses while enqueuing, so
                // the value is consistent at that moment but may grow right after.
                lock (this.sync)
                {
                    retval = rxFIFO.Count;
                }
                return retval;
            }
        }


        /// <summary>
        /// read bytes from RX FIFO
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public int Read(byte[] buffer)
        {
            if (buffer != null)
            {
                return Read(buffer, 0, buffer.Length);
            }
            else return 0;
        }


        /// <summary>
        /// read bytes from RX FIFO
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int Read(byte[] buffer, int count)
        {
            return Read(buffer, 0, count);
        }



        /// <summary>
        /// read bytes from RX FIFO
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("Port is not open");
            }

            int retval = 0;
            lock (this.sync)
            {
                // Stops at whichever comes first: the FIFO empties or count bytes have been
                // copied. Returns 0 when nothing is queued; it never blocks waiting for data.
                for (retval = 0; (rxFIFO.Count > 0) && (retval < count); retval++)
                {
                    // The FIFO is a non-generic Queue, so each byte is boxed on enqueue and must
                    // be cast back here.
                    buffer[retval + offset] = (byte)rxFIFO.Dequeue();
                }
            }
            return (retval);
        }


        /// <summary>
        /// read bytes from Win USB
        /// </summary>
        private unsafe void CommEventThread()
        {
            // setup the event handle we'll use for overlapped reading
            AutoResetEvent rxEvent = new AutoResetEvent(false);

            NativeOverlapped nativeOverlapped = new NativeOverlapped();

            // setup the WIN32 NativeOverlapped structure
            rxOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(nativeOverlapped));
            nativeOverlapped.OffsetLow = 0;
            nativeOverlapped.OffsetHigh = 0;
            nativeOverlapped.EventHandle = rxEvent.SafeWaitHandle.DangerousGetHandle();
            Marshal.StructureToPtr(nativeOverlapped, rxOverlapped, true);

            // allocate a read buffer
            byte[] readBuffer = new byte[this.devInfo.maximumTransferSize];

            ulong bytesRead = 0;
            uint errorValue = 0;

            // allocate
            AutoResetEvent rxDone = new AutoResetEvent(false);

            fixed (byte* bReadBuffer = readBuffer)
            {
                bool r;

                // Shared by every read in the loop; it stores the result in captured locals that
                // the loop inspects after rxDone is signalled.
                IOCompletionCallback completeCallback = delegate(uint _errorCode, uint numBytes, NativeOverlapped* _nativeOv)
                {
                    errorValue = _errorCode;
                    bytesRead = numBytes;
                    rxDone.Set();
                };
                Overlapped rxIo = new Overlapped();
                // Asynchronous IO
                NativeOverlapped* rNo = rxIo.Pack(completeCallback, readBuffer);

                try
                {
                    // Signalled before the first read so Open can return; Open blocks on this
                    // event until the thread reaches this point.
                    threadStarted.Set();
                    while ((devInfo.winUsbAssociatedHandle != IntPtr.Zero) && (isOpen))
                    {
                        r = WinUsb_ReadPipe(this.devInfo.winUsbAssociatedHandle,
                            this.devInfo.bulkInPipe,
                            bReadBuffer,
                            (uint)readBuffer.Length,
                            ref bytesRead,
                            rNo);

                        // read OK or timed out (never happens, but should return 121), nothing to do...
                        if (!r)
                        {
                            int w32Err = Marshal.GetLastWin32Error();

                            // Pending I/O: block until the completion callback fills errorValue
                            // and bytesRead.
                            if (w32Err == 997)      // pending i/o 
                            {
                                rxDone.WaitOne();
                            }
                            else if (w32Err == 121) // semaphore timeout period has expired
                            {
                                // 121 is treated as a harmless timeout and the loop simply issues
                                // the next read.
                                r = true;
                            }
                            else if (w32Err == 1167)    // device not connected
                            {
                                // 1167 means the device is gone; closing the handle also sets
                                // isOpen false, which ends the loop.
                                CloseDeviceHandle();
                            }
                            else
                            {
                                // Any other error closes the device, which ends the loop.
                                CloseDeviceHandle();
                                if (ErrorReceived != null)
                                {
                                    ErrorReceived(this, new ErrorWrapper(w32Err));
                                }
                            }
                        }
                        // errorValue is only refreshed by the completion callback, so a value from
                        // an earlier completion stays set until another completion overwrites it.
                        if (errorValue != 0)
                        {
                            int res = (int)errorValue;
                            if (res == 6)                           // invalid handle
                            {
                                // Clearing isOpen is the only way out of the loop for these
                                // errors.
                                this.isOpen = false;    // escape from while loop
                            }
                            else if (res == 8)                      // not enough memory to process
                            {
                                this.isOpen = false;
                            }
                            else if (res == 121)                    // semaphore timeout period has expired
                            {
                                // downloading firmware generates this condition as we change disconnect and renumerate -> just loop
                                Thread.Sleep(0);
                            }
                            else if (res == 1167)                   // device not connected
                            {
                                if (isOpen)
                                {
                                    // attempt to close the device handle to clear the DCU error
                                    this.CloseDeviceHandle();
                                }
                            }
                            else if (ErrorReceived != null)
                            {
                                ErrorReceived(this, new ErrorWrapper(res));
                            }
                        }
                        else if (bytesRead > 0)
                        {
                            // fill FIFO with bytes
                            lock (this.sync)
                            {
                                for (int i = 0; i < (int)bytesRead; i++)
                                {
                                    rxFIFO.Enqueue(readBuffer[i]);
                                }
                            }
                            // signal FIFO changed
                            if (DataReceived != null)
                            {
                                // Raised on the receive thread, so handlers that touch Windows
                                // Forms controls must marshal to the UI thread.
                                DataReceived(this, new EventArgs());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The loop has ended, so the device is closed and IsOpen turns false.
                    CloseDeviceHandle();
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(this, new System.Runtime.InteropServices.ErrorWrapper(ex));
                    }
                }
                finally
                {
                    // unpin the read buffer, free rxOverlapped
                    Overlapped.Unpack(rNo);
                    Overlapped.Free(rNo);

                    rxDone.Close();
                    rxDone = null;

                    if (rxOverlapped != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(rxOverlapped);
                        rxOverlapped = IntPtr.Zero;
                        rxEvent.Close();
                        rxEvent = null;
                    }
                }
            }
        }


        /// <summary>
        /// 
        /// </summary>
        internal void CloseDeviceHandle()
        {
            try
            {
                // 27102010 need to reset pipes before free'ing the handle else the 1048~ error occurs
                if (devInfo.winUsbHandle != IntPtr.Zero && (devInfo.winUsbAssociatedHandle != IntPtr.Zero))
                {
                    // A pipe id of zero means that endpoint was never found, so there is nothing
                    // to reset.
                    if (devInfo.bulkInPipe != 0)
                    {
                        WinUsb_ResetPipe(devInfo.winUsbAssociatedHandle, devInfo.bulkInPipe);
                    }
                    if (devInfo.bulkOutPipe != 0)
                    {
                        WinUsb_ResetPipe(devInfo.winUsbAssociatedHandle, devInfo.bulkOutPipe);
                    }
                }

                if (devInfo.winUsbAssociatedHandle != IntPtr.Zero)
                {
                    // The associated interface is freed before the primary one it was obtained
                    // from.
                    WinUsb_Free(devInfo.winUsbAssociatedHandle);
                    devInfo.winUsbAssociatedHandle = IntPtr.Zero;
                }

                if (devInfo.winUsbHandle != IntPtr.Zero)
                {
                    WinUsb_Free(devInfo.winUsbHandle);
                    devInfo.winUsbHandle = IntPtr.Zero;
                }

                if (devInfo.deviceHandle != null)
                {
                    if (!devInfo.deviceHandle.IsInvalid || devInfo.deviceHandle.IsClosed)
                    {
                        devInfo.deviceHandle.Close();
                    }
                    devInfo.deviceHandle.Dispose();
                    devInfo.deviceHandle = null;
                }

                if (txOverlapped != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(txOverlapped);
                    txOverlapped = IntPtr.Zero;
                }
            }
            catch (Exception)
            {
                throw;
            }
            this.isOpen = false;
        }


        /// <summary>
        /// Opens the device path for overlapped read and write and binds it to the thread-pool I/O
        /// completion port so the overlapped callbacks are delivered. An operation that succeeds at
        /// once queues no callback, so the caller frees its overlapped itself. If the first attempt
        /// fails it waits 1 s and tries once more, which covers a device that is still re-enumerating.
        /// </summary>
        internal bool GetDeviceHandle(string devicePathName)
        {
            devInfo.deviceHandle = WinUsbFileIO.CreateFile(devicePathName,                  // pointer to name of the file
                WinUsbFileIO.GENERIC_WRITE | WinUsbFileIO.GENERIC_READ,                // access (read-write) mode
                WinUsbFileIO.FILE_SHARE_READ | WinUsbFileIO.FILE_SHARE_WRITE,           // share mode
                IntPtr.Zero,                                                            // pointer to security attributes
                WinUsbFileIO.OPEN_EXISTING,                                             // how to create
                WinUsbFileIO.FILE_ATTRIBUTE_NORMAL | WinUsbFileIO.FILE_FLAG_OVERLAPPED, // file attributes
                0                                                                       // handle to file with attributes to copy
                );
            if (devInfo.deviceHandle.IsInvalid)
            {
                // 22102010 a single retry is a HACK - need to detect if the CreateFile API
                //  is used during the renumeration phase after the newly uploaded firmware
                //  has disconnected and then reconnected
                //  can be improved by checking for a "legacy" device id to establish if
                //  the fimrware is running.
                Thread.Sleep(1000);
                // re-try get device handle
                devInfo.deviceHandle = WinUsbFileIO.CreateFile(devicePathName,                  // pointer to name of the file
                WinUsbFileIO.GENERIC_WRITE | WinUsbFileIO.GENERIC_READ,                // access (read-write) mode
                WinUsbFileIO.FILE_SHARE_READ | WinUsbFileIO.FILE_SHARE_WRITE,           // share mode
                IntPtr.Zero,                                                            // pointer to security attributes
                WinUsbFileIO.OPEN_EXISTING,                                             // how to create
                WinUsbFileIO.FILE_ATTRIBUTE_NORMAL | WinUsbFileIO.FILE_FLAG_OVERLAPPED, // file attributes
                0                                                                       // handle to file with attributes to copy
                );
                if (devInfo.deviceHandle.IsInvalid)
                {
                    return false;
                }
                else
                {
                    // Binding is required for the IOCompletionCallback delegates in Write and
                    // CommEventThread to run.
                    return System.Threading.ThreadPool.BindHandle(devInfo.deviceHandle) &&
                        WinUsbFileIO.SetFileCompletionNotificationModes(devInfo.deviceHandle, WinUsbFileIO.FILE_SKIP_COMPLETION_PORT_ON_SUCCESS);
                }
            }
            else
            {
                return System.Threading.ThreadPool.BindHandle(devInfo.deviceHandle) &&
                    WinUsbFileIO.SetFileCompletionNotificationModes(devInfo.deviceHandle, WinUsbFileIO.FILE_SKIP_COMPLETION_PORT_ON_SUCCESS);
            }

        }


        /// <summary>
        /// Configure the policy on a "pipe" of data between PC and USB device
        /// </summary>
        /// <param name="deviceHandle"></param>
        /// <param name="pipeId"></param>
        internal void ConfigurePipePolicy(System.IntPtr deviceHandle, byte pipeId)
        {
            // Configure the pipe not to terminate outgoing transfers with a short packet
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.SHORT_PACKET_TERMINATE), Convert.ToByte(false));

            // Default AutoClearStall setting is true for both bulk in and bulk out
            // We set this to true to handle the rare cases where the device doesnot clear the stall.
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.AUTO_CLEAR_STALL), Convert.ToByte(true));

            // WCID Driver: Default value for Pipe Transfer Timeout = 0, which corresponds to infinity timeout (by MS-wcid driver)
            // However using this timeout = 0 for pipes uploading time-critical data to host for real-time processiong -> e.g. image acquisition
            // -> we can have WinUsb_ReadPipe/WinUsb_ReadPipe returning "Error_TimeOut=121", if it takes too long time to upload display data to host
            // Proposed Timeout value = 2 seconds to give the host and I/O an chance to service this application pipe for next data transfer

            // For WL400 Dll approach - we gave timeout infinity, thus Error_TimeOut would never be observed in the receive thread corresponding to the pipe at that time
            // Hence, we never realised the timeout issue that we see when using WinUsbNet API.
            // Hence, seems like if there is no device error(no RX, out-of-memory), most likely TimeOut error is just because of transfer timeout value is small than the required transfer time required.
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), pipeTimeout);

            // Do not ignore short packets                                
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.IGNORE_SHORT_PACKETS), Convert.ToByte(false));
            // Enables reading less than what is expected                                
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.ALLOW_PARTIAL_READS), Convert.ToByte(true));
            // Do not automatically flush buffers if the remaining buffer space
            // is not enough for the expected bytes                                
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.AUTO_FLUSH), Convert.ToByte(false));
            // Raw IO disabled
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.RAW_IO), Convert.ToByte(false));

            // MAXIMUM_TRANSFER_SIZE is not set here; it is only read back for the OUT pipe in
            // InitializeDevice.
            SetPipePolicy(deviceHandle, pipeId, Convert.ToUInt32(POLICY_TYPE.RESET_PIPE_ON_RESUME), Convert.ToByte(false));
        }


        /// <summary>
        /// Accepts only a CDC-style layout: the primary interface must be class 2/2/1 and the
        /// associated interface class 10/0/0 with one bulk IN and one bulk OUT pipe. Returns false
        /// if either pipe is missing; it does not free handles itself, so the caller must close on
        /// failure.
        /// </summary>
        internal bool InitializeDevice()
        {
            // Initialize the dynamic parameters of the USB device
            USB_INTERFACE_DESCRIPTOR InterfaceDescriptor = new USB_INTERFACE_DESCRIPTOR();
            // Set the size of the InterfaceDescriptor structure
            InterfaceDescriptor.bLength = 0;
            InterfaceDescriptor.bDescriptorType = 0;
            InterfaceDescriptor.bInterfaceNumber = 0;
            InterfaceDescriptor.bAlternateSetting = 0;
            InterfaceDescriptor.bNumEndpoints = 0;
            InterfaceDescriptor.bInterfaceClass = 0;
            InterfaceDescriptor.bInterfaceSubClass = 0;
            InterfaceDescriptor.bInterfaceProtocol = 0;
            InterfaceDescriptor.iInterface = 0;

            WINUSB_PIPE_INFORMATION Pipe = new WINUSB_PIPE_INFORMATION();
            Pipe.PipeType = USBD_PIPE_TYPE.UsbdPipeTypeControl;
            Pipe.PipeId = 0;
            Pipe.MaximumPacketSize = 0;
            Pipe.Interval = 0;

            try
            {
                bool retval = WinUsb_Initialize(devInfo.deviceHandle, ref devInfo.winUsbHandle);
                bool associated;

                if (retval)
                {
                    // a single interface device is accepted here; only the control interface is required
                    associated = WinUsb_GetAssociatedInterface(devInfo.winUsbHandle, 0, ref devInfo.winUsbAssociatedHandle);
                }
                else
                {
                    return false; // primary interface required to elicit configuration
                }

                retval = WinUsb_QueryInterfaceSettings(devInfo.winUsbHandle, 0, ref InterfaceDescriptor);
                if (retval)
                {
                    // communications interface: class 2, subclass 2, protocol 1
                    retval = ((InterfaceDescriptor.bInterfaceClass == 2) &&
                        (InterfaceDescriptor.bInterfaceSubClass == 2) &&
                        (InterfaceDescriptor.bInterfaceProtocol == 1));
                }

                // Read each "pipe" in the primary interface - see Inf file to see how many should exist
                if (retval)
                {
                    // ensure there's no data in the buffer
                    for (int i = 0; i <= InterfaceDescriptor.bNumEndpoints - 1; i++)
                    {
                        // These queries on the primary interface only walk its endpoints; the
                        // results are overwritten and not kept.
                        WinUsb_QueryPipe(devInfo.winUsbHandle, 0, Convert.ToByte(i), ref Pipe);
                    }
                }
                else
                {
                    return false; // couldn't find the primary interface - meaningless to continue
                }

                // QueryPipe on the Associated Interface Handle to get the endpoint details
                // bulkIn and bulkOut endpoints
                if (devInfo.winUsbAssociatedHandle != IntPtr.Zero)
                {
                    associated = WinUsb_QueryInterfaceSettings(devInfo.winUsbAssociatedHandle, 0, ref InterfaceDescriptor);
                    if (associated)
                    {
                        // data interface: class 10, subclass 0, protocol 0
                        associated = ((InterfaceDescriptor.bInterfaceClass == 10) &&
                        (InterfaceDescriptor.bInterfaceSubClass == 0) &&
                        (InterfaceDescriptor.bInterfaceProtocol == 0));
                    }
                    if (associated)
                    {
                        for (int i = 0; i <= InterfaceDescriptor.bNumEndpoints - 1; i++)
                        {
                            WinUsb_QueryPipe(devInfo.winUsbAssociatedHandle, 0, Convert.ToByte(i), ref Pipe);

                            // Bit 7 of the pipe id (0x80) gives the direction: set means IN, clear
                            // means OUT.
                            if ((Pipe.PipeType == USBD_PIPE_TYPE.UsbdPipeTypeBulk) & UsbEndpointDirectionIn(Pipe.PipeId))
                            {
                                devInfo.bulkInPipe = Pipe.PipeId;
                                // bulkInPacketSize isn't actually used in this code.
                                devInfo.bulkInPacketSize = Pipe.MaximumPacketSize;

                                ConfigurePipePolicy(devInfo.winUsbAssociatedHandle, Pipe.PipeId);
                            }
                            else if ((Pipe.PipeType == USBD_PIPE_TYPE.UsbdPipeTypeBulk) & UsbEndpointDirectionOut(Pipe.PipeId))
                            {
                                devInfo.bulkOutPipe = Pipe.PipeId;
                                devInfo.bulkOutPacketSize = Pipe.MaximumPacketSize;

                                ConfigurePipePolicy(devInfo.winUsbAssociatedHandle, Pipe.PipeId);

                                uint maxTransSz = 0;
                                GetPipePolicy(Pipe.PipeId, Convert.ToUInt32(POLICY_TYPE.MAXIMUM_TRANSFER_SIZE), ref maxTransSz);
                                // Read from the OUT pipe but used to size the receive buffer for
                                // the IN pipe.
                                devInfo.maximumTransferSize = (int)maxTransSz;
                            }
                        }
                    }
                }

                // was everything found?
                if (retval)
                {
                    QueryDeviceSpeed();
                    // Created only after a successful query; Read dereferences rxFIFO without a
                    // null check, so Read must not be called before Open succeeds.
                    rxFIFO = new Queue(RX_FIFO_SIZE);
                    // check that we did actually see the two endpoints
                    if ((devInfo.bulkInPipe == 0) | (devInfo.bulkOutPipe == 0))
                    {
                        retval = false; // can't proceed without both endpoints to talk to the device with.
                    }

                }

                return retval;
            }
            catch (Exception)
            {
                throw;
            }
        }


        public bool Open()
        {
            return Open(this.SerialNumber);
        }


        /// <summary>
        /// With no serial number the first device listed is used. One retry after 1.5 s covers a
        /// device that changes interface mode and re-enumerates. On failure all partly opened
        /// handles are released and false is returned.
        /// </summary>
        public bool Open(string serialNumber)
        {
            string devicePath = "";

            if (!IsWindowsXpOrLater())
            {
                throw new System.InvalidOperationException("System is not Windows XP SP2 or later - no WinUSB support");
            }
            if (this.isOpen)
            {
                throw new System.InvalidOperationException("Port is already open");
            }

            if (String.IsNullOrEmpty(serialNumber))
            {
                List<string> sns = WinUsbDeviceManagement.GetSerialNumbers;
                if (sns != null && sns.Count > 0)
                {
                    serialNumber = sns[0];
                }
            }

            bool retval = false;

            if (serialNumber != null)
            {
                // use the GUID from the INF to obtain a handle to the device
                devicePath = WinUsbDeviceManagement.GetDeviceStringFromSerialNumber(serialNumber);

                if (!string.IsNullOrEmpty(devicePath))
                {
                    retval = GetDeviceHandle(devicePath);
                    if (!retval)
                    {
                        // CCR 3230 - This delay and subsequent call to get device handle is required
                        // because a control transfer changes the device mode - hence when Host immediately 
                        // tries to read the device (right after the composite device details - without any sleep -
                        // it causes a timeout since the new interface takes around 500 ms to present itself)
                        // At this point we do not have any indication that the device mode was changed by driver.
                        Thread.Sleep(1500);

                        devicePath = WinUsbDeviceManagement.GetDeviceStringFromSerialNumber(serialNumber);
                        if (!string.IsNullOrEmpty(devicePath))
                        {
                            retval = GetDeviceHandle(devicePath);
                        }
                    }
                }
            }

            if (!retval)
            {
                CloseDeviceHandle();
                return false;
            }
            else
            {
                // Initialise the WinUsb and Associated Device Information
                retval = InitializeDevice();
                if (!retval)
                {
                    CloseDeviceHandle();
                }
                else
                {
                    // isOpen must be true before the thread starts, because CommEventThread's loop
                    // runs only while it is set.
                    this.isOpen = true;
                    this.SerialNumber = serialNumber;

                    // setup the WIN32 NativeOverlapped structure
                    NativeOverlapped nativeOverlapped = new NativeOverlapped();
                    // pin the overlapped structures to get the pointer to pass with WinUsb_ReadPipe and WinUsb_WritePipe
                    txOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(nativeOverlapped));
                    nativeOverlapped.OffsetLow = 0;
                    nativeOverlapped.OffsetHigh = 0;
                    nativeOverlapped.EventHandle = txEvent.SafeWaitHandle.DangerousGetHandle();
                    Marshal.StructureToPtr(nativeOverlapped, txOverlapped, true);

                    // create the receive thread
                    eventThread = new Thread(new ThreadStart(this.CommEventThread));
                    // Highest priority keeps the bulk IN pipe drained promptly.
                    eventThread.Priority = ThreadPriority.Highest;
                    // start the receive thread
                    eventThread.Start();
                    // wait for the thread with the receive overlapped structure to start
                    threadStarted.WaitOne();
                }
            }

            return retval;
        }


        /// <summary>
        /// Clearing isOpen first lets the receive loop exit after its current read; Join then waits
        /// for it, so the thread's finally block runs before the handles are freed.
        /// </summary>
        public void Close()
        {
            this.isOpen = false;

            if (threadStarted != null) { threadStarted.Set(); }
            if (eventThread != null)
            {
                eventThread.Join();
                eventThread = null;
            }
            CloseDeviceHandle();
            // hack 12/11/2010 add 100mS delay after exit
            Thread.Sleep(100);
        }


        /// <summary>
        /// Checks the operating system to see if Windows XP SP2 or later and returns a boolean value
        /// </summary>
        /// <returns></returns>
        internal bool IsWindowsXpOrLater()
        {
            try
            {
                System.OperatingSystem osInfo = System.Environment.OSVersion;
                // Version 5.1 is Windows XP; the service pack is not checked.
                System.Version winXPv1 = new System.Version(5, 1);

                if (osInfo.Version >= winXPv1)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }


        private void DebugDisplayPipePolicy(byte pipeId)
        {
            uint pv = 0;
            foreach (WinUsbDevice.POLICY_TYPE e in Enum.GetValues(typeof(WinUsbDevice.POLICY_TYPE)))
            {
                pv = 0;
                GetPipePolicy(pipeId, (uint)e, ref pv);
            }
        }

        public string DebugDumpBuffer(byte[] buffer)
        {
            if (buffer.Length < 1)
            {
                return ("Empty buffer returned");
            }

            string report = "**Hex";
            int lcount = 0;
            foreach (byte dbyte in buffer)
            {
                string val;
                val = (dbyte < 0x10) ? "0" : "";
                // Format {0:X0} gives one or two hex digits, so a leading zero is added for values
                // below 0x10 to keep each byte two characters wide. A line break follows every 21
                // bytes.
                val = val + String.Format("{0:X0} ", dbyte);
                report = report + val;
                lcount++;
                if (lcount > 20)
                {
                    report = report + "\n";
                    lcount = 0;
                }
            }

            report = report + " **ASCII";
            lcount = 0;
            foreach (byte dbyte in buffer)
            {
                string val;
                val = "";
                // Only printable ASCII from 0x21 to 0x7E is shown; other bytes become a space.
                if (dbyte > 0x20 && dbyte < 0x7F)
                {
                    val = val + String.Format("{0:0}", Convert.ToChar(dbyte));
                }
                else
                {
                    val = val + " ";
                }
                report = report + val;
                lcount++;

                if (lcount > 20)
                {
                    report = report + "\n";
                    lcount = 0;
                }
            }

            return report;
        }


        internal bool QueryDeviceSpeed()
        {
            bool retval;
            uint BufferLength = DEVICE_SPEED;
            byte[] Buffer = new byte[1];
            // DEVICE_SPEED is both the query type and the one-byte buffer length. The result is 1
            // for low or full speed and 3 for high speed.
            retval = WinUsb_QueryDeviceInformation(devInfo.winUsbHandle, DEVICE_SPEED, ref BufferLength, ref Buffer[0]);
            if (retval)
            {
                // Update Speed at which the device is operating (i.e High/Full Speed only)
                devInfo.devicespeed = Convert.ToUInt32(Buffer[0]);
            }

            return retval;
        }


        /// <summary>
        /// Set the USB pipe policies.
        /// </summary>
        /// <param name="InterfaceHandle"></param>
        /// <param name="pipeId"></param>
        /// <param name="policyType"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool SetPipePolicy(IntPtr InterfaceHandle, byte pipeId, uint policyType, byte value)
        {
            try
            {
                bool retval = WinUsb_SetPipePolicy(InterfaceHandle, pipeId, policyType, 1, ref value);

                return retval;
            }
            catch (Exception)
            {
                throw;
            }

        }


        /// <summary>
        /// Set pipe policy: uint version
        /// </summary>
        /// <param name="InterfaceHandle"></param>
        /// <param name="pipeId"></param>
        /// <param name="policyType"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool SetPipePolicy(IntPtr InterfaceHandle, byte pipeId, uint policyType, uint value)
        {
            try
            {
                bool retval;
                if (policyType == (uint)POLICY_TYPE.PIPE_TRANSFER_TIMEOUT)
                {
                    retval = WinUsb_SetPipePolicy(InterfaceHandle, pipeId, policyType, 4, ref value);
                }
                else
                {
                    byte temp = new byte();
                    retval = WinUsb_SetPipePolicy(InterfaceHandle, pipeId, policyType, 1, ref temp);
                    value = temp;
                }

                return retval;
            }
            catch (Exception)
            {
                throw;
            }
        }


        private bool GetPipePolicy(byte pipeId, uint policyType, ref uint value)
        {
            bool retval;
            try
            {
                // Four bytes is the size of uint; policies stored as one byte come back in the low
                // byte of value.
                uint valLen = 4;

                retval = WinUsb_GetPipePolicy(devInfo.winUsbAssociatedHandle, pipeId, policyType, ref valLen, ref value);

            }
            catch (Exception)
            {
                throw;
            }
            return retval;
        }


        /// <summary>
        /// Determines if the endpoint address is an IN address
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        private bool UsbEndpointDirectionIn(int addr)
        {
            try
            {
                if ((addr & USB_ENDPOINT_DIRECTION_MASK) == USB_ENDPOINT_DIRECTION_MASK)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                throw;
            }

        }


        /// <summary>
        /// Determines if the endpoint address is an OUT address
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        private bool UsbEndpointDirectionOut(int addr)
        {
            try
            {
                if ((addr & USB_ENDPOINT_DIRECTION_MASK) == 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Closes only when open; a device that failed to open has already released its handles in
        /// Open.
        /// </summary>
        public void Dispose()
        {
            if (this.isOpen == true)
            {
                this.Close();
            }
        }
    }
}
