namespace JaldeRa
{
    partial class frmUpdater
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.btnHelp = new System.Windows.Forms.Button();
            this.lblDevices = new System.Windows.Forms.Label();
            this.connectedDeviceList = new JaldeRa.ConnectedDeviceList();
            this.lblName = new System.Windows.Forms.Label();
            this.cmbName = new System.Windows.Forms.ComboBox();
            this.lblFirmwareFile = new System.Windows.Forms.Label();
            this.txtFirmwareFile = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.lblFirmwareVersion = new System.Windows.Forms.Label();
            this.btnStart = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.txtDebug = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.Image = global::JaldeRa.Properties.Resources.Dravilio_Technology_Logo;
            this.picLogo.Location = new System.Drawing.Point(12, 12);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(160, 48);
            this.picLogo.TabIndex = 0;
            this.picLogo.TabStop = false;
            // 
            // btnHelp
            // 
            this.btnHelp.Image = global::JaldeRa.Properties.Resources.HelpButton;
            this.btnHelp.Location = new System.Drawing.Point(436, 12);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new System.Drawing.Size(32, 32);
            this.btnHelp.TabIndex = 9;
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // lblDevices
            // 
            this.lblDevices.AutoSize = true;
            this.lblDevices.Location = new System.Drawing.Point(12, 72);
            this.lblDevices.Name = "lblDevices";
            this.lblDevices.Size = new System.Drawing.Size(100, 13);
            this.lblDevices.TabIndex = 1;
            this.lblDevices.Text = "Connected devices:";
            // 
            // connectedDeviceList
            // 
            this.connectedDeviceList.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.connectedDeviceList.AutoScroll = true;
            this.connectedDeviceList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.connectedDeviceList.Location = new System.Drawing.Point(12, 90);
            this.connectedDeviceList.Name = "connectedDeviceList";
            this.connectedDeviceList.Size = new System.Drawing.Size(456, 100);
            this.connectedDeviceList.TabIndex = 2;
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(12, 205);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(38, 13);
            this.lblName.TabIndex = 3;
            this.lblName.Text = "Name:";
            // 
            // cmbName
            // 
            this.cmbName.FormattingEnabled = true;
            this.cmbName.Location = new System.Drawing.Point(100, 202);
            this.cmbName.Name = "cmbName";
            this.cmbName.Size = new System.Drawing.Size(368, 21);
            this.cmbName.TabIndex = 4;
            // 
            // lblFirmwareFile
            // 
            this.lblFirmwareFile.AutoSize = true;
            this.lblFirmwareFile.Location = new System.Drawing.Point(12, 235);
            this.lblFirmwareFile.Name = "lblFirmwareFile";
            this.lblFirmwareFile.Size = new System.Drawing.Size(70, 13);
            this.lblFirmwareFile.TabIndex = 5;
            this.lblFirmwareFile.Text = "Firmware file:";
            // 
            // txtFirmwareFile
            // 
            this.txtFirmwareFile.Location = new System.Drawing.Point(100, 232);
            this.txtFirmwareFile.Name = "txtFirmwareFile";
            this.txtFirmwareFile.Size = new System.Drawing.Size(328, 20);
            this.txtFirmwareFile.TabIndex = 6;
            this.txtFirmwareFile.TextChanged += new System.EventHandler(this.txtFirmwareFile_TextChanged);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(434, 231);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(34, 22);
            this.btnBrowse.TabIndex = 7;
            this.btnBrowse.Text = "...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // lblFirmwareVersion
            // 
            this.lblFirmwareVersion.Location = new System.Drawing.Point(100, 258);
            this.lblFirmwareVersion.Name = "lblFirmwareVersion";
            this.lblFirmwareVersion.Size = new System.Drawing.Size(368, 16);
            this.lblFirmwareVersion.TabIndex = 10;
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(12, 282);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(80, 26);
            this.btnStart.TabIndex = 8;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(100, 284);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(368, 22);
            this.progressBar.TabIndex = 11;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(12, 316);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(456, 48);
            this.lblStatus.TabIndex = 12;
            // 
            // txtDebug
            // 
            this.txtDebug.Location = new System.Drawing.Point(12, 370);
            this.txtDebug.Multiline = true;
            this.txtDebug.Name = "txtDebug";
            this.txtDebug.ReadOnly = true;
            this.txtDebug.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtDebug.Size = new System.Drawing.Size(456, 110);
            this.txtDebug.TabIndex = 13;
            // 
            // frmUpdater
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(480, 492);
            this.Controls.Add(this.txtDebug);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.lblFirmwareVersion);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.txtFirmwareFile);
            this.Controls.Add(this.lblFirmwareFile);
            this.Controls.Add(this.cmbName);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.connectedDeviceList);
            this.Controls.Add(this.lblDevices);
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.picLogo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = global::JaldeRa.Properties.Resources.dravilio;
            this.MaximizeBox = false;
            this.Name = "frmUpdater";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = global::JaldeRa.Properties.Resources.AppTitle;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmUpdater_FormClosing);
            this.Load += new System.EventHandler(this.frmUpdater_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox picLogo;
        private System.Windows.Forms.Button btnHelp;
        private System.Windows.Forms.Label lblDevices;
        private ConnectedDeviceList connectedDeviceList;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.ComboBox cmbName;
        private System.Windows.Forms.Label lblFirmwareFile;
        private System.Windows.Forms.TextBox txtFirmwareFile;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Label lblFirmwareVersion;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.TextBox txtDebug;
    }
}
