using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JaldeRa.Tests
{
    /// <summary>
    /// The window and its device list, with the stand-in devices SU100001 and SU100002.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Runs the message loop until condition holds or ten seconds have passed.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The entry's version label, which a read of the device sets only after it has closed the device.
        /// </summary>
        internal static String Version(ConnectedDevice device)
        {
            return device.Controls.OfType<Label>().Single().Text;
        }

        [Fact]
        public void ConnectedDeviceListAddsRefusesFindsAndRemovesDevices()
        {
            ConnectedDeviceList list = new ConnectedDeviceList();
            ConnectedDevice first = new ConnectedDevice("SU100001");
            ConnectedDevice second = new ConnectedDevice("SU100002");
            // A device takes one open at a time, so each read ends before the next of that device starts.
            Func<ConnectedDevice, bool> readEnded = device => Version(device).StartsWith("v");

            Assert.True(list.AddDevice(first));
            Assert.True(list.AddDevice(second));
            WaitFor(() => readEnded(first));
            ConnectedDevice duplicate = new ConnectedDevice("SU100001");
            WaitFor(() => readEnded(duplicate) && readEnded(second));
            Assert.False(list.AddDevice(duplicate));
            Assert.Equal(2, list.Controls.Count);
            Assert.Same(first, list.FindSerial("SU100001"));

            list.RemoveDevice("SU100001");

            Assert.Null(list.FindSerial("SU100001"));
            Assert.Equal("SU100002", list.Controls.OfType<ConnectedDevice>().Single().Serial);
        }

        [Fact]
        public void TheWindowListsTheDevicesWithTheirVersionsAndShowsTheDebugFields()
        {
            using (frmUpdater form = new frmUpdater(true))
            {
                form.Show();
                ConnectedDevice[] devices = form.Controls.OfType<ConnectedDeviceList>().Single().Controls.OfType<ConnectedDevice>().ToArray();
                WaitFor(() => devices.All(device => Version(device).StartsWith("v")));

                Assert.Equal(new[] { "SU100001", "SU100002" }, devices.Select(device => device.Serial).OrderBy(serial => serial));
                Assert.All(devices, device => Assert.Matches(@"^v\d+\.\d+\.\d+ \w+$", Version(device)));

                devices[0].Controls.OfType<RadioButton>().Single().Checked = true;

                TextBox debug = form.Controls.OfType<TextBox>().Single(box => box.Multiline);
                Assert.Contains("Serial: " + devices[0].Serial, debug.Lines);
                Assert.Contains("Boot loader part number: BL-2020-01", debug.Lines);
                Assert.Contains("Application version: " + Version(devices[0]), debug.Lines);
                Assert.Contains(debug.Lines, line => line.StartsWith("MAC address: 000780"));
            }
        }
    }
}
