/*
 * Checks the library pieces the updater relies on: the CRC-8 check vector, CancelableFuture
 * results, cancellation and exceptions, XML serialization, the WinUsbDevice buffer dump, and the
 * port tracking in SerialPortDevices through WM_DEVICECHANGE messages. The last test registers for
 * device notifications itself and unregisters before it ends, so it leaves the port list empty.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Dravilio;
using Dravilio.IO;
using Dravilio.IO.USB;
using Dravilio.Threading;
using Xunit;

namespace JaldeRa.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void Crc8OfTheCheckVectorMatchesTheMaximCrc()
        {
            // CRC-8/MAXIM (polynomial 0x31, reflected as 0x8C) of "123456789" is 0xA1.
            Assert.Equal(0xA1, new CRC8(0x8C).Calculate(System.Text.Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void GenericFutureReturnsTheFunctionsResult()
        {
            // The two arguments are passed to the function, so the result is 2 + 40 = 42, and
            // reading Result leaves the future completed.
            CancelableFuture<int> future = CancelableFuture<int>.Create((a, b) => a + b, 2, 40, () => { });
            Assert.Equal(42, future.Result);
            Assert.True(future.HasCompleted);
        }

        [Fact]
        public void CancelBeforeCompletionRunsTheCancelActionAndAfterCompletionDoesNot()
        {
            ManualResetEvent release = new ManualResetEvent(false);
            int cancels = 0;
            // The action blocks until release is set, so the first Cancel finds it running; the
            // cancel action counts the call and releases the action.
            CancelableFuture future = CancelableFuture.Create(() => release.WaitOne(), () => { cancels++; release.Set(); });

            future.Cancel();
            future.Wait();
            // After Wait the future has completed, so this Cancel does not run the cancel action
            // again, leaving cancels at 1.
            future.Cancel();

            Assert.Equal(1, cancels);
        }

        [Fact]
        public void AnExceptionInTheActionArrivesAsFutureException()
        {
            CancelableFuture future = CancelableFuture.Create(() => { throw new InvalidOperationException("boom"); }, () => { });

            // Wait rethrows the action's exception wrapped in a FutureException, with the original
            // as InnerException.
            FutureException e = Assert.Throws<FutureException>(() => future.Wait());
            Assert.IsType<InvalidOperationException>(e.InnerException);
        }

        public class Sample
        {
            public String Name;
            public int Count;
        }

        [Fact]
        public void XmlSerializeWritesTheObjectsFields()
        {
            // Each public field becomes an element named after it.
            String xml = Serialization.XmlSerialize(new Sample { Name = "unit", Count = 3 });

            Assert.Contains("<Sample", xml);
            Assert.Contains("<Name>unit</Name>", xml);
            Assert.Contains("<Count>3</Count>", xml);
        }

        [Fact]
        public void DebugDumpBufferShowsHexThenPrintableAscii()
        {
            WinUsbDevice device = new WinUsbDevice();

            // Each byte is written as two hex digits and a space; after "**ASCII " only printable
            // bytes appear, so 0x0A is dropped and 0x41 shows as A.
            Assert.Equal("**Hex0A 41  **ASCII A", device.DebugDumpBuffer(new byte[] { 0x0A, 0x41 }));
            // An empty buffer gives a fixed message instead of the two sections.
            Assert.Equal("Empty buffer returned", device.DebugDumpBuffer(new byte[0]));
        }

        [Fact]
        public void SerialPortDevicesTracksThePortsAndKeepsTheNameWhereWindowsAnswers()
        {
            SerialPortDevices.RegisterForDeviceNotifications();
            // After registering, the tracked list matches the ports SerialPort reports, compared
            // in sorted order.
            Assert.Equal(SerialPort.GetPortNames().OrderBy(port => port), SerialPortDevices.AllSerialPorts.OrderBy(port => port));

            // The stand-in's SetupAPI lists no COM port devices, and WMI is not there.
            Assert.Equal("COM7", SerialPortDevices.GetSerialNumber("COM7"));
            foreach (String port in SerialPortDevices.AllSerialPorts)
            {
                // With no answer from Windows, each port's serial number is its own name.
                Assert.Equal(port, SerialPortDevices.GetSerialNumberFromPortName(port));
            }

            // WM_DEVICECHANGE arrival and removal of COM9: a port header, then the name.
            IntPtr broadcast = Marshal.AllocHGlobal(32);
            // The header fields are size 22, device type 3 (DBT_DEVTYP_PORT) and a reserved 0.
            Marshal.Copy(new int[] { 22, 3, 0 }, 0, broadcast, 3);
            Marshal.Copy("COM9\0".ToCharArray(), 0, broadcast + 12, 5);
            // 0x8000 is the Windows DBT_DEVICEARRIVAL code; the 0x8004 below is
            // DBT_DEVICEREMOVECOMPLETE.
            SerialPortDevices.OnDeviceChange(Message.Create(IntPtr.Zero, SerialPortDevices.WM_DEVICECHANGE, (IntPtr)0x8000, broadcast));
            Assert.Contains("COM9", SerialPortDevices.AllSerialPorts);
            SerialPortDevices.OnDeviceChange(Message.Create(IntPtr.Zero, SerialPortDevices.WM_DEVICECHANGE, (IntPtr)0x8004, broadcast));
            Assert.DoesNotContain("COM9", SerialPortDevices.AllSerialPorts);
            Marshal.FreeHGlobal(broadcast);

            SerialPortDevices.StopReceivingDeviceNotifications();
            // Stopping notifications clears the tracked list.
            Assert.Empty(SerialPortDevices.AllSerialPorts);
        }
    }
}
