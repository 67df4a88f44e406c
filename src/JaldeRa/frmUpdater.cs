using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Dravilio.IO;
using Dravilio.IO.USB;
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
        private bool debug;

        /// <param name="debug">true to show the debug box</param>
        public frmUpdater(bool debug)
        {
            InitializeComponent();
            this.debug = debug;
            txtDebug.Visible = debug;
            if (!debug)
            {
                ClientSize = new System.Drawing.Size(ClientSize.Width, txtDebug.Top);
            }
            cmbName.Items.AddRange(LogWriter.GetNameList());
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
                ScanDevices();
            }
            base.WndProc(ref m);
        }

        private void frmUpdater_Load(object sender, EventArgs e)
        {
            SerialPortDevices.RegisterForDeviceNotifications();
            ScanDevices();
        }

        private void frmUpdater_FormClosing(object sender, FormClosingEventArgs e)
        {
            SerialPortDevices.StopReceivingDeviceNotifications();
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
                if (!SerialPortDevices.GetSerialNumber(port).Equals(port))
                {
                    present.Add(port);
                }
            }
            present.AddRange(WinUsbDeviceManagement.GetSerialNumbers);

            foreach (String serial in present)
            {
                if (connectedDeviceList.FindSerial(serial) == null)
                {
                    ConnectedDevice device = new ConnectedDevice(serial);
                    device.Selected += new EventHandler(ConnectedDevice_Selected);
                    connectedDeviceList.AddDevice(device);
                }
            }
            foreach (ConnectedDevice device in connectedDeviceList.Controls.OfType<ConnectedDevice>().ToList())
            {
                if (!present.Contains(device.Serial))
                {
                    connectedDeviceList.RemoveDevice(device.Serial);
                }
            }
            ShowPrompt();
        }

        private ConnectedDevice SelectedDevice()
        {
            return connectedDeviceList.Controls.OfType<ConnectedDevice>().FirstOrDefault(device => device.IsSelected);
        }

        private void ConnectedDevice_Selected(object sender, EventArgs e)
        {
            ShowPrompt();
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
            if (!device.Open(serial))
            {
                txtDebug.Text = Resources.CouldNotOpenDevice;
                return;
            }
            ZVersionDetails bootVersion = new ZVersionDetails();
            ZVersionDetails applicationVersion = new ZVersionDetails();
            List<String> lines = new List<String>();
            lines.Add("Serial: " + serial);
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
        private void ShowPrompt()
        {
            if (SelectedDevice() == null)
            {
                lblStatus.Text = Resources.SelectDevice;
            }
            else if (!Path.GetExtension(txtFirmwareFile.Text).Equals(Resources.FirmwareFileNameExtension, StringComparison.OrdinalIgnoreCase))
            {
                lblStatus.Text = Resources.SelectFirmwareFile;
            }
            else
            {
                lblStatus.Text = Resources.PressStart;
            }
        }

        private void txtFirmwareFile_TextChanged(object sender, EventArgs e)
        {
            ShowPrompt();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = Resources.FirmwareFileNameFilter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    txtFirmwareFile.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Shows the help text without its HTML tags, its white space folded as HTML does.
        /// </summary>
        private void btnHelp_Click(object sender, EventArgs e)
        {
            MessageBox.Show(this, Regex.Replace(Regex.Replace(Resources.HelpText, "<[^>]*>", ""), @"\s+", " ").Trim(), Resources.AppTitle,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
