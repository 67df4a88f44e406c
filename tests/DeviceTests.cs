/*
 * Exercises DravilioDevice, UsbOrSerialDevice and WinUsbDeviceManagement against the device with
 * serial SU100002, including failure paths forced through two hooks exported by winusb.dll. xUnit
 * creates a new instance for each test, so the constructor opens the device before every test and
 * Dispose closes it afterwards. Parallel runs are turned off for the whole assembly because the
 * tests share the devices and the static state of SerialPortDevices.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Dravilio.IO;
using Dravilio.IO.USB;
using Dravilio.Updater;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeRa.Tests
{
    /// <summary>
    /// Through DravilioDevice, UsbOrSerialDevice and WinUsbDevice to the stand-in device in stubs/.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private const String Serial = "SU100002";
        private DravilioDevice device = new DravilioDevice();

        /// <summary>
        /// Makes the next reply arrive damaged, so the request that parses it must fail.
        /// </summary>
        [DllImport("winusb.dll")]
        private static extern void SyncUpStub_CorruptNextReply();

        /// <summary>
        /// Makes the next read fail, which closes the device.
        /// </summary>
        [DllImport("winusb.dll")]
        private static extern void SyncUpStub_FailNextRead();

        public DeviceTests()
        {
            Assert.True(device.Open(Serial));
        }

        public void Dispose()
        {
            device.Close();
        }

        [Fact]
        public void GetSerialNumbersListsTheConnectedDevices()
        {
            // Both test devices are found, and an unknown serial gives an empty device string
            // rather than an error.
            Assert.Equal(new[] { "SU100001", "SU100002" }, WinUsbDeviceManagement.GetSerialNumbers);
            Assert.Equal("", WinUsbDeviceManagement.GetDeviceStringFromSerialNumber("SU999999"));
        }

        [Fact]
        public void GettersReturnTheDevicesValues()
        {
            ZVersionDetails boot = new ZVersionDetails();
            ZVersionDetails application = new ZVersionDetails();

            Assert.True(device.GetBootSoftwareVersion(ref boot));
            Assert.True(device.GetApplicationSoftwareVersion(ref application));
            Assert.Equal("2.1.12 boot", String.Format("{0}.{1}.{2} {3}", boot.Major, boot.Minor, boot.Build, boot.Branch));
            Assert.Equal("1.0.100 release", String.Format("{0}.{1}.{2} {3}", application.Major, application.Minor, application.Build, application.Branch));
            Assert.Equal("iWRAP 5.0.2 build 1021", device.GetIWRAPVersion());
            Assert.Equal("HW-1040-02", device.GetHwPartNumber());
            Assert.Equal("BL-2020-01", device.GetBootPartNumber());
            Assert.Equal("AP-3010-04", device.GetAppPartNumber());
            // Only the first six hex digits of the MAC address are fixed; the last six may vary.
            Assert.Matches("^000780[0-9A-F]{6}$", device.GetUnitMacAddress());
        }

        [Fact]
        public void BootLoaderConnectIsRefusedUntilTheBootLoaderRuns()
        {
            // The order is the rule: the connect is refused before EnterBootLoader, accepted after
            // it, and refused again after Reset.
            Assert.False(device.BootLoaderConnect());

            Assert.True(device.EnterBootLoader());
            Assert.True(device.BootLoaderConnect());

            Assert.True(device.Reset());
            Assert.False(device.BootLoaderConnect());
        }

        [Fact]
        public void ACorruptedReplyIsAFailure()
        {
            ZVersionDetails version = new ZVersionDetails();

            SyncUpStub_CorruptNextReply();
            // A failed getter leaves the version untouched, so Branch is still null.
            Assert.False(device.GetApplicationSoftwareVersion(ref version));
            Assert.Null(version.Branch);

            SyncUpStub_CorruptNextReply();
            // String getters signal failure with "" instead of throwing.
            Assert.Equal("", device.GetHwPartNumber());
        }

        [Fact]
        public void AWriteSendsCountBytesAndAFailedReadClosesTheDevice()
        {
            // The fixture's connection is closed so that this test's UsbOrSerialDevice opens the
            // device on its own.
            device.Close();
            using (UsbOrSerialDevice usb = new UsbOrSerialDevice())
            {
                Assert.True(usb.Open(Serial));

                // Two requests, hardware and boot loader part number, of which only the first is counted.
                usb.Write(new byte[] { 0x02, 0x13, 0x00, 0x00, 0x03, 0x02, 0x14, 0x00, 0x00, 0x03 }, 0, 5);
                // 15 bytes is the 10-character part number plus 3 leading and 2 trailing bytes,
                // which the GetString slice below skips.
                WindowTests.WaitFor(() => usb.BytesToRead >= 15);
                byte[] reply = new byte[usb.BytesToRead];
                usb.Read(reply);
                Assert.Equal("HW-1040-02", Encoding.ASCII.GetString(reply, 3, reply.Length - 5));

                SyncUpStub_FailNextRead();
                // The close happens asynchronously, so the test polls for it.
                WindowTests.WaitFor(() => !usb.IsOpen);
                Assert.False(usb.IsOpen);
            }
        }

        [Fact]
        public void RequestsOnAClosedDeviceFail()
        {
            device.Close();

            // On a closed device, requests return "" or false rather than throwing.
            Assert.Equal("", device.GetAppPartNumber());
            Assert.False(device.EnterBootLoader());
        }
    }
}
