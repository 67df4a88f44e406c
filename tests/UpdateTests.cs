/*
 * Runs full firmware updates through frmUpdater.UpdateFirmware against the device with serial
 * SU100001, writing each .ZIC file to a fresh temp file that Dispose deletes. A successful update
 * is checked three ways: the form's version label, the device's application version afterwards,
 * and the last row of the shared update log. Each bad file or mismatch must return its message and
 * leave the device's version as it was. The helpers build images, files and CRC strings in the
 * same layout that ReadFirmwareFile reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Dravilio.IO;
using Dravilio.Updater;
using JaldeRa.Properties;
using Xunit;

namespace JaldeRa.Tests
{
    /// <summary>
    /// Firmware updates of the stand-in device SU100001 from .ZIC files written here.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private const String Serial = "SU100001";
        /// <summary>
        /// A new Guid for each test instance keeps each test's file apart from the others.
        /// </summary>
        private String fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zic");

        public void Dispose()
        {
            File.Delete(fileName);
        }

        /// <summary>
        /// An image of the given size whose version block says v3.4.567 "test".
        /// </summary>
        private static byte[] Image(int size)
        {
            byte[] image = new byte[size];
            // Seeding with the size makes each size give the same bytes on every run.
            new Random(size).NextBytes(image);
            // The first 12 bytes are overwritten with the version block that reads back as
            // v3.4.567 test.
            new byte[] { 3, 4, 0x37, 0x02, (byte)'t', (byte)'e', (byte)'s', (byte)'t', 0, 0, 0, 0 }.CopyTo(image, 0);
            return image;
        }

        /// <summary>
        /// header length (2 bytes, little-endian), the header, then the image.
        /// </summary>
        private static byte[] ZicFile(String header, byte[] image)
        {
            // The length is little-endian, low byte first, matching ReadFirmwareFile.
            List<byte> file = new List<byte> { (byte)header.Length, (byte)(header.Length >> 8) };
            file.AddRange(Encoding.ASCII.GetBytes(header));
            file.AddRange(image);
            return file.ToArray();
        }

        private static String Crc(byte[] image)
        {
            // Same polynomial and X2 format as the header check in ReadFirmwareFile.
            return new CRC8(0x8C).Calculate(image).ToString("X2");
        }

        private static String ApplicationVersion()
        {
            DravilioDevice device = new DravilioDevice();
            ZVersionDetails version = new ZVersionDetails();
            Assert.True(device.Open(Serial));
            Assert.True(device.GetApplicationSoftwareVersion(ref version));
            device.Close();
            return ConnectedDevice.FormatVersion(version);
        }

        [Fact]
        public void AnUpdateInstallsTheImageAndLogsIt()
        {
            byte[] image = Image(1000);
            File.WriteAllBytes(fileName, ZicFile("BL-2020-01," + Crc(image), image));
            // The tick count makes the name unique, so the log row and name-list entry found
            // belong to this run.
            String name = "Tester " + DateTime.UtcNow.Ticks;

            using (frmUpdater form = new frmUpdater(false))
            {
                // Single asserts that there is exactly one single-line TextBox; setting its text
                // runs the TextChanged check that fills the version label.
                form.Controls.OfType<TextBox>().Single(box => !box.Multiline).Text = fileName;
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "v3.4.567 test (BL-2020-01)");

                // Called directly on the test thread rather than through Start.
                Assert.Equal(Resources.UpdateComplete, form.UpdateFirmware(Serial, fileName, name));
            }

            Assert.Equal("v3.4.567 test", ApplicationVersion());
            String log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dravilio", "DravilioDeviceUpdateLog.csv");
            // FileShare.ReadWrite lets the log be read even if it is still open for writing
            // elsewhere.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                String[] row = reader.ReadToEnd().TrimEnd().Split('\n').Last().TrimEnd('\r').Split(',');
                // Fields 1 to 6 of the last row are compared; field 0 is skipped, and the row must
                // have 12 fields.
                Assert.Equal(new[] { "1.1", "Firmware", name, Serial, "v2.1.12 boot", "v3.4.567 test" }, row.Skip(1).Take(6));
                Assert.Equal(12, row.Length);
            }
            Assert.Contains(name, LogWriter.GetNameList());
        }

        public static IEnumerable<object[]> BadUpdates()
        {
            byte[] image = Image(64);
            byte[] file = ZicFile("BL-2020-01," + Crc(image), image);
            // A single byte is too short to hold the header length.
            yield return new object[] { new byte[] { 11 }, Resources.ErrorReadingFirmwareHeaderLength };
            // Eight bytes: the header length says 13, so the file falls short of the 2 + 13 bytes
            // it needs.
            yield return new object[] { file.Take(8).ToArray(), Resources.ErrorReadingFirwareHeader };
            // A CRC field of 00 that does not match the image.
            yield return new object[] { ZicFile("BL-2020-01,00", image), Resources.InvalidFirmwareFile };
            // A part number other than the BL-2020-01 that the device's boot loader reports.
            yield return new object[] { ZicFile("BL-9999-01," + Crc(image), image), Resources.InvalidFirmwareForThisHW };
            // One byte over 0x10000, which the device's flash does not hold.
            byte[] large = Image(0x10000 + 1);
            yield return new object[] { ZicFile("BL-2020-01," + Crc(large), large), Resources.FirmwareFileToLargeForThisHW };
        }

        [Theory]
        [MemberData(nameof(BadUpdates))]
        public void AFailedCheckEndsTheUpdateAndLeavesTheVersion(byte[] file, String error)
        {
            File.WriteAllBytes(fileName, file);
            String before = ApplicationVersion();

            using (frmUpdater form = new frmUpdater(false))
            {
                // Every failure comes back through Failed, with the serial appended.
                Assert.Equal(error + " on device " + Serial, form.UpdateFirmware(Serial, fileName, "Tester"));
            }

            // Each check fails before any flash page is written, so the version is unchanged.
            Assert.Equal(before, ApplicationVersion());
        }
    }
}
