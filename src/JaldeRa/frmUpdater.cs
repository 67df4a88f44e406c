/*
 * Lets a user pick a connected device and a .ZIC firmware file, checks the file, and flashes it to
 * the device on a background task while the window stays responsive. Device arrivals and removals
 * reach the window as messages and rebuild the device list. Selection and file changes each
 * refresh the status prompt through ShowPrompt, which also gates Start. btnStart_Click hands
 * UpdateFirmware to a CancelableFuture, and the worker reports each step through ShowStatus and
 * ShowProgress, which marshal onto the UI thread. UpdateFinished gets the final string back the
 * same way, and the cancelUpdate flag is written by the cancel action and read by the worker
 * before each flash page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Dravilio.IO;
using Dravilio.IO.USB;
using Dravilio.Threading;
using Dravilio.Updater;
using JaldeRa.Properties;

namespace JaldeRa
{
    /// <summary>
    /// The main window: the connected devices, the name and firmware file to update with, Start,
    /// the progress and the status line. With debug on (/dev) a box shows the selected device's
    /// log fields.
    /// </summary>
    public partial class frmUpdater : Form
    {
        /// <summary>
        /// The largest page that fits one message with its 4-byte address.
        /// </summary>
        private const int MaximumPageSize = 251;

        /// <summary>
        /// Shared by every file check; the two hex digits in the file header must equal its result
        /// formatted as X2, compared case-insensitively, and the tests check this polynomial
        /// against the "123456789" vector.
        /// </summary>
        private static CRC8 crc8 = new CRC8(0x8C);
        private bool debug;
        /// <summary>
        /// Set on each Start; closing the window cancels the running update through it.
        /// </summary>
        private CancelableFuture updateFuture = null;
        /// <summary>
        /// volatile because the cancel action and the page loop that polls this flag run on
        /// different threads.
        /// </summary>
        private volatile bool cancelUpdate = false;

        /// <param name="debug">true to show the debug box</param>
        public frmUpdater(bool debug)
        {
            InitializeComponent();
            this.debug = debug;
            txtDebug.Visible = debug;
            if (!debug)
            {
                // Without the debug box, the client area is cut off at the box's top edge, so the
                // hidden box leaves no empty space.
                ClientSize = new System.Drawing.Size(ClientSize.Width, txtDebug.Top);
            }
            // Fills the name box with names from earlier updates; the tests find a logged name in
            // this list.
            cmbName.Items.AddRange(LogWriter.GetNameList());
            // No device can be selected yet, so the first prompt asks for one.
            ShowPrompt();
        }

        /// <summary>
        /// Device changes reach the window as WM_DEVICECHANGE; the list is scanned again on each.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == SerialPortDevices.WM_DEVICECHANGE)
            {
                SerialPortDevices.OnDeviceChange(m);
                // OnDeviceChange updates the SerialPortDevices port list first, so the rescan sees
                // the port that arrived or left.
                ScanDevices();
            }
            // The message still goes to the base handler after the rescan.
            base.WndProc(ref m);
        }

        private void frmUpdater_Load(object sender, EventArgs e)
        {
            // The first scan finds devices that were already plugged in before the window loaded.
            SerialPortDevices.RegisterForDeviceNotifications();
            ScanDevices();
        }

        private void frmUpdater_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Also cancels a running update; the cancel action sets cancelUpdate, so the worker
            // stops before its next page write.
            SerialPortDevices.StopReceivingDeviceNotifications();
            if (updateFuture != null)
            {
                updateFuture.Cancel();
            }
        }

        /// <summary>
        /// Adds an entry for each COM port that belongs to a device (its serial number differs
        /// from its name) and each WinUSB device, and removes the entries of devices now gone.
        /// </summary>
        private void ScanDevices()
        {
            List<String> present = new List<String>();
            foreach (String port in SerialPortDevices.AllSerialPorts)
            {
                // GetSerialNumber falls back to the port name when Windows reports no device for
                // the port (the tests show COM7 coming back as COM7), so such ports are left out.
                if (!SerialPortDevices.GetSerialNumber(port).Equals(port))
                {
                    present.Add(port);
                }
            }
            // WinUSB devices are listed by serial number, so COM port names and serial numbers
            // share one list of keys.
            present.AddRange(WinUsbDeviceManagement.GetSerialNumbers);

            foreach (String serial in present)
            {
                // Devices already listed keep their control and their selection.
                if (connectedDeviceList.FindSerial(serial) == null)
                {
                    ConnectedDevice device = new ConnectedDevice(serial);
                    device.Selected += new EventHandler(ConnectedDevice_Selected);
                    connectedDeviceList.AddDevice(device);
                }
            }
            // ToList takes a copy because RemoveDevice changes the Controls collection being
            // walked.
            foreach (ConnectedDevice device in connectedDeviceList.Controls.OfType<ConnectedDevice>().ToList())
            {
                if (!present.Contains(device.Serial))
                {
                    connectedDeviceList.RemoveDevice(device.Serial);
                }
            }
            // A removed device may have been the selected one, so the prompt is refreshed.
            ShowPrompt();
        }

        private ConnectedDevice SelectedDevice()
        {
            // The first selected control counts; the result is null when none is selected.
            return connectedDeviceList.Controls.OfType<ConnectedDevice>().FirstOrDefault(device => device.IsSelected);
        }

        private void ConnectedDevice_Selected(object sender, EventArgs e)
        {
            ShowPrompt();
            // Only in debug mode is the device opened on each selection to read its fields.
            if (debug)
            {
                ShowDebugInformation((sender as ConnectedDevice).Serial);
            }
        }

        /// <summary>
        /// Fills the debug box with the fields the update log records for the device.
        /// </summary>
        private void ShowDebugInformation(String serial)
        {
            DravilioDevice device = new DravilioDevice();
            // A device that cannot be opened shows a message instead of empty fields.
            if (!device.Open(serial))
            {
                txtDebug.Text = Resources.CouldNotOpenDevice;
                return;
            }
            ZVersionDetails bootVersion = new ZVersionDetails();
            ZVersionDetails applicationVersion = new ZVersionDetails();
            List<String> lines = new List<String>();
            lines.Add("Serial: " + serial);
            // A version getter that fails leaves an empty value; the string getters return "" on
            // failure, as the device tests show.
            lines.Add("Boot version: " + (device.GetBootSoftwareVersion(ref bootVersion) ? ConnectedDevice.FormatVersion(bootVersion) : ""));
            lines.Add("Application version: " + (device.GetApplicationSoftwareVersion(ref applicationVersion) ? ConnectedDevice.FormatVersion(applicationVersion) : ""));
            lines.Add("iWRAP version: " + device.GetIWRAPVersion());
            lines.Add("Hardware part number: " + device.GetHwPartNumber());
            lines.Add("Boot loader part number: " + device.GetBootPartNumber());
            lines.Add("Application part number: " + device.GetAppPartNumber());
            lines.Add("MAC address: " + device.GetUnitMacAddress());
            device.Close();
            txtDebug.Lines = lines.ToArray();
        }

        /// <summary>
        /// The prompt for what is still missing before Start.
        /// </summary>
        /// <returns>true when a device and a firmware file are chosen</returns>
        private bool ShowPrompt()
        {
            // The device prompt is checked first, so with neither a device nor a file chosen, the
            // user is asked for the device.
            if (SelectedDevice() == null)
            {
                lblStatus.Text = Resources.SelectDevice;
                return false;
            }
            // Only the extension is checked here, so Start can run with a bad file; the content is
            // checked again in UpdateFirmware, which ends with the file's error.
            if (!Path.GetExtension(txtFirmwareFile.Text).Equals(Resources.FirmwareFileNameExtension, StringComparison.OrdinalIgnoreCase))
            {
                lblStatus.Text = Resources.SelectFirmwareFile;
                return false;
            }
            lblStatus.Text = Resources.PressStart;
            return true;
        }

        /// <summary>
        /// Shows the picked file's version, or why it cannot be used.
        /// </summary>
        private void txtFirmwareFile_TextChanged(object sender, EventArgs e)
        {
            String partNumber;
            byte[] image;
            // Reads and checks the whole file on every text change, including each keystroke typed
            // into the box.
            String error = ReadFirmwareFile(txtFirmwareFile.Text, out partNumber, out image);
            if (error == null)
            {
                // ReadFirmwareFile has already required at least 12 image bytes for this version
                // block.
                ZVersionDetails version = ZVersionDetails.FromBytes(image, 12);
                // For the tests' image, this format gives "v3.4.567 test (BL-2020-01)".
                lblFirmwareVersion.Text = String.Format(Resources.Version, version.Major, version.Minor, version.Build, version.Branch, partNumber);
            }
            else
            {
                // An empty box also yields an error from the failed read, but the label is left
                // blank instead.
                lblFirmwareVersion.Text = (txtFirmwareFile.Text.Length > 0) ? error : "";
            }
            ShowPrompt();
        }

        /// <summary>
        /// Updates the selected device in a CancelableFuture, so that the window stays live;
        /// closing the window stops the update before the next flash page.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            // Returns early, keeping the prompt, when the device or the file is missing.
            if (!ShowPrompt())
            {
                return;
            }
            // The values are read here on the UI thread, so the worker never touches the controls.
            String serial = SelectedDevice().Serial;
            String fileName = txtFirmwareFile.Text;
            String name = cmbName.Text.Trim();
            // Start stays disabled until UpdateFinished, so the button cannot launch a second
            // update while one runs.
            btnStart.Enabled = false;
            progressBar.Value = 0;
            // The second lambda is the cancel action; it only sets the flag that the page loop
            // polls.
            updateFuture = CancelableFuture.Create(() =>
            {
                String result;
                try
                {
                    result = UpdateFirmware(serial, fileName, name);
                }
                catch (Exception ex)
                {
                    // Any exception thrown by the update becomes the status text instead of
                    // escaping the worker.
                    result = ex.Message;
                }
                // BeginInvoke queues UpdateFinished on the UI thread with the result, serial and
                // name.
                BeginInvoke(new Action<String, String, String>(UpdateFinished), result, serial, name);
            }, () => cancelUpdate = true);
        }

        private void UpdateFinished(String result, String serial, String name)
        {
            // The result is shown as it is, whether it is the success text or a message from
            // Failed.
            lblStatus.Text = result;
            btnStart.Enabled = true;
            // Success is recognised by the exact UpdateComplete string, which only
            // UpdateFirmware's final return gives.
            if (result == Resources.UpdateComplete)
            {
                // Blank names are not added, and duplicates are skipped.
                if (name.Length > 0 && !cmbName.Items.Contains(name))
                {
                    cmbName.Items.Add(name);
                }
                // The device may have left the list while the update ran, hence the null check;
                // otherwise its shown version is read again.
                ConnectedDevice device = connectedDeviceList.FindSerial(serial);
                if (device != null)
                {
                    device.ReadFirmwareVersion();
                }
            }
        }

        /// <summary>
        /// Reads a .ZIC file: header length N (2 bytes, little-endian), a header of N ASCII bytes
        /// "boot loader part number,image CRC-8 in 2 hex digits", then the image.
        /// </summary>
        /// <returns>null when the file is valid, else the error message</returns>
        internal static String ReadFirmwareFile(String fileName, out String partNumber, out byte[] image)
        {
            // partNumber is set only when the file passes every check.
            partNumber = null;
            image = null;
            byte[] data;
            try
            {
                // Any read failure, including an empty or missing path, maps to one message.
                data = File.ReadAllBytes(fileName);
            }
            catch (Exception)
            {
                return Resources.ErrorOpeningFirmwareFile;
            }
            if (data.Length < 2)
            {
                return Resources.ErrorReadingFirmwareHeaderLength;
            }
            // Little-endian: the bytes 0x0D 0x00 give 13, the length of a header such as
            // "BL-2020-01,A1".
            int headerLength = data[0] | (data[1] << 8);
            // An 8-byte file whose header length says 13 ends here, since 8 < 2 + 13.
            if (data.Length < 2 + headerLength)
            {
                return Resources.ErrorReadingFirwareHeader;
            }
            // The header is split on commas, so a part number that contains a comma gives more
            // than two fields and fails below.
            String[] header = Encoding.ASCII.GetString(data, 2, headerLength).Split(',');
            // Everything after the header is the image; there is no length field or trailer.
            image = data.Skip(2 + headerLength).ToArray();
            // The image starts with its 12-byte version block.
            if (header.Length != 2 || image.Length < 12 ||
                !header[1].Equals(crc8.Calculate(image).ToString("X2"), StringComparison.OrdinalIgnoreCase))
            {
                // One message covers a wrong field count, a short image and a CRC mismatch.
                return Resources.InvalidFirmwareFile;
            }
            partNumber = header[0];
            return null;
        }

        /// <summary>
        /// Installs the firmware file on the device and logs the update, showing each step.
        /// </summary>
        /// <returns>the last status: UpdateComplete, or the error followed by OnDevice</returns>
        internal String UpdateFirmware(String serial, String fileName, String name)
        {
            String partNumber;
            byte[] image;
            // The file is read again rather than reusing the TextChanged result, so changes made
            // to it since then are caught.
            String error = ReadFirmwareFile(fileName, out partNumber, out image);
            if (error != null)
            {
                return Failed(error, serial);
            }

            DravilioDevice device = new DravilioDevice();
            if (!device.Open(serial))
            {
                return Failed(Resources.CouldNotOpenDevice, serial);
            }
            // From here, the finally closes the device on every return, success or failure.
            try
            {
                ShowStatus(Resources.CheckingHardwarePartNumber);
                String bootPartNumber = device.GetBootPartNumber();
                // An empty part number means the getter failed, not that the numbers differ.
                if (bootPartNumber.Length == 0)
                {
                    return Failed(Resources.ErrorGettingBootLoaderPart, serial);
                }
                // Exact, case-sensitive match between the device's boot loader part number and the
                // first header field.
                if (!bootPartNumber.Equals(partNumber))
                {
                    return Failed(Resources.InvalidFirmwareForThisHW, serial);
                }

                ShowStatus(Resources.WaitingForBootLoaderConnection);
                // The device is closed after being asked to enter its boot loader, then reopened
                // with up to 3 open-and-connect tries, closing after each failed one.
                device.EnterBootLoader();
                device.Close();
                bool connected = false;
                for (int attempt = 0; attempt < 3 && !connected; attempt++)
                {
                    // Short-circuit: BootLoaderConnect runs only when Open succeeded; the device
                    // tests show it is refused until EnterBootLoader.
                    connected = device.Open(serial) && device.BootLoaderConnect();
                    if (!connected)
                    {
                        device.Close();
                    }
                }
                if (!connected)
                {
                    return Failed(Resources.CouldNotConnectToBootLoader, serial);
                }

                ShowStatus(Resources.GettingFlashInformation);
                int pageSize = 0;
                int flashSize = 0;
                if (!device.GetFlashInformation(ref pageSize, ref flashSize))
                {
                    return Failed(Resources.ErrorGettingFlashInformation, serial);
                }
                // A zero page size would divide by zero below, and pages above MaximumPageSize are
                // rejected.
                if (pageSize == 0 || pageSize > MaximumPageSize)
                {
                    return Failed(Resources.UnsupportFlashPageSize, serial);
                }
                // The tests expect a 0x10001-byte image to fail here.
                if (image.Length > flashSize)
                {
                    return Failed(Resources.FirmwareFileToLargeForThisHW, serial);
                }

                ShowStatus(Resources.ProgrammingFlash);
                // Rounds up: a 1000-byte image with 251-byte pages gives (1000 + 250) / 251 = 4
                // pages, at offsets 0, 251, 502 and 753.
                int pages = (image.Length + pageSize - 1) / pageSize;
                for (int index = 0; index < pages; index++)
                {
                    // The last page is padded with 0xFF.
                    byte[] page = Enumerable.Repeat((byte)0xFF, pageSize).ToArray();
                    // Copies at most one page of what is left of the image: for the last page
                    // above, 1000 - 753 = 247 bytes, leaving 4 bytes of 0xFF.
                    Array.Copy(image, index * pageSize, page, 0, Math.Min(pageSize, image.Length - index * pageSize));
                    // A cancel is seen before each page write and reported as a programming error;
                    // pages already written stay written.
                    if (cancelUpdate || !device.WriteFlashPage(index * pageSize, page))
                    {
                        return Failed(Resources.ErrorProgrammingFlash, serial);
                    }
                    // Progress counts written pages, from 1 up to pages.
                    ShowProgress(index + 1, pages);
                }

                ShowStatus(Resources.ResettingDevice);
                // Reset leaves the boot loader, as the device tests show.
                if (!device.Reset())
                {
                    return Failed(Resources.ErrorResettingDevice, serial);
                }
                device.Close();
                // The device is reopened to write the log; the tests find the newly installed
                // application version in the logged row.
                if (!device.Open(serial))
                {
                    return Failed(Resources.CouldNotOpenDevice, serial);
                }
                LogWriter.TimeStampedLogUpdate(ref device, serial, name);
                return Resources.UpdateComplete;
            }
            finally
            {
                device.Close();
            }
        }

        private static String Failed(String error, String serial)
        {
            // With the tests' resources, this reads as the error followed by " on device
            // SU100001".
            return error + " " + String.Format(Resources.OnDevice, serial);
        }

        private void ShowStatus(String text)
        {
            // The worker calls this from its own thread; BeginInvoke runs it again on the UI
            // thread without waiting.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<String>(ShowStatus), text);
            }
            else
            {
                lblStatus.Text = text;
            }
        }

        private void ShowProgress(int done, int total)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, int>(ShowProgress), done, total);
            }
            else
            {
                // Maximum is set before Value because a ProgressBar rejects a Value above its
                // Maximum.
                progressBar.Maximum = total;
                progressBar.Value = done;
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = Resources.FirmwareFileNameFilter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Setting the text fires TextChanged, which reads the file and refreshes the
                    // prompt.
                    txtFirmwareFile.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Shows the help text without its HTML tags, its white space folded as HTML does.
        /// </summary>
        private void btnHelp_Click(object sender, EventArgs e)
        {
            // The inner Replace strips tags and the outer one folds each run of white space into
            // one space; for example "<p>Pick\n  a file</p>" becomes "Pick a file".
            MessageBox.Show(this, Regex.Replace(Regex.Replace(Resources.HelpText, "<[^>]*>", ""), @"\s+", " ").Trim(), Resources.AppTitle,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
