using System;
using System.Windows.Forms;
using Dravilio.Threading;
using Dravilio.Updater;
using JaldeRa.Properties;

namespace JaldeRa
{
    /// <summary>
    /// One entry of the ConnectedDeviceList: a radio button with the device's serial to select it,
    /// and its application firmware version, read through DravilioDevice in the background.
    /// </summary>
    public partial class ConnectedDevice : UserControl
    {
        private String serial = String.Empty;
        private volatile bool firmwareDiscovered = false;
        private volatile bool closing = false;
        private CancelableFuture<String> versionReader = null;

        /// <summary>
        /// Raised when this device becomes the selected one.
        /// </summary>
        public event EventHandler Selected;

        public ConnectedDevice()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates the entry and starts reading the device's firmware version.
        /// </summary>
        /// <param name="serial">the name UsbOrSerialDevice.Open takes: a COM port or a WinUSB serial number</param>
        public ConnectedDevice(String serial)
            : this()
        {
            this.serial = serial;
            rbSelect.Text = serial;
            ReadFirmwareVersion();
        }

        public String Serial
        {
            get
            {
                return serial;
            }
        }

        public bool IsSelected
        {
            get
            {
                return rbSelect.Checked;
            }
        }

        /// <summary>
        /// True once the firmware version has been read from the device.
        /// </summary>
        public bool FirmwareDiscovered()
        {
            return firmwareDiscovered;
        }

        /// <summary>
        /// Shows the version as "Unavailable" and reads it again in a CancelableFuture.
        /// </summary>
        public void ReadFirmwareVersion()
        {
            firmwareDiscovered = false;
            lblVersion.Text = Resources.DeviceFirmwareVersionUnknown;
            versionReader = CancelableFuture<String>.Create(ReadVersion, () => closing = true);
        }

        /// <summary>
        /// The version as the window shows it: Resources.DeviceFirmwareVersion.
        /// </summary>
        internal static String FormatVersion(ZVersionDetails version)
        {
            return String.Format(Resources.DeviceFirmwareVersion, version.Major, version.Minor, version.Build, version.Branch);
        }

        private String ReadVersion()
        {
            DravilioDevice device = new DravilioDevice();
            ZVersionDetails version = new ZVersionDetails();
            String text = Resources.DeviceFirmwareVersionUnknown;
            if (device.Open(serial))
            {
                if (device.GetApplicationSoftwareVersion(ref version))
                {
                    text = FormatVersion(version);
                    firmwareDiscovered = true;
                }
                device.Close();
            }
            ShowVersion(text);
            return text;
        }

        private void ShowVersion(String text)
        {
            if (closing)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action<String>(ShowVersion), text);
            }
            else
            {
                lblVersion.Text = text;
            }
        }

        /// <summary>
        /// The entries are not in one container, so checking one clears the others here.
        /// </summary>
        private void rbSelect_CheckedChanged(object sender, EventArgs e)
        {
            if (!rbSelect.Checked)
            {
                return;
            }
            if (Parent != null)
            {
                foreach (Control control in Parent.Controls)
                {
                    if ((control is ConnectedDevice) && (control != this))
                    {
                        (control as ConnectedDevice).rbSelect.Checked = false;
                    }
                }
            }
            if (Selected != null)
            {
                Selected(this, EventArgs.Empty);
            }
        }
    }
}
