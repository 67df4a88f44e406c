using System;

namespace JaldeRa
{
    public class ConnectedDeviceList : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ConnectedDeviceList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ConnectedDeviceList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ConnectedDeviceList";
            this.ResumeLayout(false);

        }

        #endregion


        public bool AddDevice(ConnectedDevice device)
        {
            //Search for duplicate serials
            foreach (Object control in Controls)
            {
                if ((control is ConnectedDevice) && device.Serial.Equals((control as ConnectedDevice).Serial))
                {
                    return !device.FirmwareDiscovered();
                }
            }
            //the device was not already added, so add it!
            this.Controls.Add(device);
            //the device was successfully added.
            return true;
        }

        public void RemoveDevice(String serial)
        {
            ConnectedDevice serialFound = null;
            bool serialExists = false;

            // find the device with the matching serial number
            foreach (Object control in Controls)
            {
                if ((control is ConnectedDevice) && (control as ConnectedDevice).Serial.Equals(serial))
                {
                    serialFound = control as ConnectedDevice;
                    serialExists = true;
                    break;
                }
            }
            if (serialExists)
            {
                this.Controls.Remove(serialFound);
            }

        }

        public ConnectedDevice FindSerial(String serial)
        {
            //search for the serial number
            foreach (Object control in Controls)
            {
                if ((control is ConnectedDevice))
                {
                    ConnectedDevice conDevice = control as ConnectedDevice;
                    if (conDevice.Serial.Equals(serial))
                    {
                        return conDevice;
                    }
                }
            }

            //The serial number wasn't found, so we shall throw back null.
            return null;
        }
    }
}
