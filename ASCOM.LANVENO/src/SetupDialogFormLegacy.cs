/*
 * Windows Forms setup dialog for the camera driver that reads and writes static settings on
 * Camera: the selected device name, trace logging and the shutter-on-connect flag. On construction
 * it records Camera's current handle, shows the native library version and fills the device list.
 * Choosing a device while no handle is held opens that device through RendaRix.Wrapper and closes
 * it again at once, showing a message if the open fails. The OK handler writes the device and
 * trace settings, but the shutter checkbox writes its value on every change.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using ASCOM.LANVENO.Properties;

namespace ASCOM.LANVENO
{
    [System.Runtime.InteropServices.ComVisible(false)] // Form not registered for COM!
    public class SetupDialogFormLegacy : Form
    {
        /// <summary>
        /// Copied from Camera.Handle; a selection probes the device only while this value is
        /// negative.
        /// </summary>
        private int _dev;
        
        public SetupDialogFormLegacy()
        {
            InitializeComponent();
            
            FormClosing += SetupDialogForm_FormClosing; // trap the form closing event
            _dev = Camera.Handle;
            // A positive handle means a camera is already open, so the device choice is locked.
            if (_dev > 0)
            {
                comboBoxDevices.Enabled = false;
            }
            InitUI();
        }

        private void SetupDialogForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        void cmdOK_Click(object sender, EventArgs e) // OK button event handler
        {
            try
            {
                // The as-cast yields null when nothing is selected, so DeviceNameS can be set to
                // null. If this block throws, the dialog still closes with OK, because that result
                // comes from cmdOK's DialogResult.
                Camera.DeviceNameS = comboBoxDevices.SelectedItem as string;
                Camera.Log.Enabled = chkTrace.Checked;
            }
            catch (Exception)
            {
            }
        }

        void cmdCancel_Click(object sender, EventArgs e) // Cancel button event handler
        {
            Close();
        }

        void BrowseToAscom(object sender, EventArgs e) // Click on ASCOM logo event handler
        {
            try
            {
                Process.Start("http://ascom-standards.org/");
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                // Only Win32 errors with this code are shown; other Win32 failures produce no
                // message.
                if (noBrowser.ErrorCode == -2147467259)
                    MessageBox.Show(noBrowser.Message);
            }
            catch (Exception other)
            {
                MessageBox.Show(other.Message);
            }
        }

        public static void StartShutterApp()
        {
        }


        private void InitUI()
        {
            chkTrace.Checked = Camera.Log.Enabled;
            try
            {
                var version = "";
                var res = RendaRix.Wrapper.GetLibVersion(out version);
                // A return of 0 is treated as success; any other code shows "unknown".
                if (res == 0)
                {
                    strVersion.Text = version;
                }
                else
                {
                    strVersion.Text = "unknown";
                }


                chkShutterOnStart.Checked = Camera.StartShutterOnCameraConnected;

                if (Camera.ListName.Count < 1)
                    return;


                var items = comboBoxDevices.Items;
                items.Clear();
                items.AddRange(Camera.ListName.Cast<object>().ToArray());
                var name = Camera.DeviceNameS;
                if (name == null)
                    return;

                // Setting SelectedItem raises comboBoxDevices_SelectedIndexChanged when the index
                // changes, so the open-and-close probe can run while the constructor is still
                // executing.
                if (!string.IsNullOrWhiteSpace(name)) comboBoxDevices.SelectedItem = name;
                if (comboBoxDevices.Items.Contains(name)) comboBoxDevices.SelectedItem = name;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void comboBoxDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            var needClose = false;
            try
            {
                if (!(comboBoxDevices.SelectedItem is string name) || string.IsNullOrWhiteSpace(name))
                    return;
                if (_dev < 0)
                {
                    // The domain mask combines the two constants with one extra bit. A nonzero
                    // result or a negative handle counts as failure.
                    var res = RendaRix.Wrapper.Open(out _dev, name,
                        (int) ((ulong) Constants.FLIDOMAIN_BASE_BIT_MASK |
                               (ulong) Constants.FLIDOMAIN_CAMERA_BIT_MASK | 0x00000002));
                    if (res != (long) Constants.LANVENO_SUCCESS || _dev < 0)
                    {
                        throw new Exception($"Failed to open camera '{name}'");
                    }
                    needClose = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // _dev is reset to -1 before Close, so the next selection probes again instead of
            // treating the handle as held.
            if ((_dev >= 0) & needClose)
            {
                var dev = _dev;
                _dev = -1;
                RendaRix.Wrapper.Close(dev);
            }
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Written at once rather than on OK, so Cancel does not undo it.
            Camera.StartShutterOnCameraConnected = chkShutterOnStart.Checked;
        }

        /// <summary>
        ///     Clean up any resources being used.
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

        /// <summary>
        /// CheckedChanged is attached after chkShutterOnStart gets its default Checked value, so
        /// that default never reaches Camera; InitUI then replaces it.
        /// </summary>
        private void InitializeComponent()
        {
            label9 = new System.Windows.Forms.Label();
            strVersion = new System.Windows.Forms.Label();
            cmdCancel = new System.Windows.Forms.Button();
            cmdOK = new System.Windows.Forms.Button();
            groupBoxShutter = new System.Windows.Forms.GroupBox();
            button1 = new System.Windows.Forms.Button();
            chkShutterOnStart = new System.Windows.Forms.CheckBox();
            comboBoxDevices = new System.Windows.Forms.ComboBox();
            chkTrace = new System.Windows.Forms.CheckBox();
            label2 = new System.Windows.Forms.Label();
            picASCOM = new System.Windows.Forms.PictureBox();
            chkUseRbiFlood = new System.Windows.Forms.CheckBox();
            groupBox1 = new System.Windows.Forms.GroupBox();
            txtNumOfRbiFlashes = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            groupBoxShutter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picASCOM).BeginInit();
            groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label9
            // 
            label9.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            label9.AutoSize = true;
            label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label9.Location = new System.Drawing.Point(8, 360);
            label9.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(74, 20);
            label9.TabIndex = 13;
            label9.Text = "LANVENO Lib:";
            // 
            // strVersion
            // 
            strVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            strVersion.AutoSize = true;
            strVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            strVersion.Location = new System.Drawing.Point(92, 360);
            strVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            strVersion.Name = "strVersion";
            strVersion.Size = new System.Drawing.Size(63, 20);
            strVersion.TabIndex = 10;
            strVersion.Text = "version";
            // 
            // cmdCancel
            // 
            cmdCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            cmdCancel.Location = new System.Drawing.Point(554, 341);
            cmdCancel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            cmdCancel.Name = "cmdCancel";
            cmdCancel.Size = new System.Drawing.Size(88, 38);
            cmdCancel.TabIndex = 12;
            cmdCancel.Text = "Cancel";
            cmdCancel.UseVisualStyleBackColor = true;
            cmdCancel.Click += cmdCancel_Click;
            // 
            // cmdOK
            // 
            cmdOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            cmdOK.Location = new System.Drawing.Point(554, 295);
            cmdOK.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            cmdOK.Name = "cmdOK";
            cmdOK.Size = new System.Drawing.Size(88, 37);
            cmdOK.TabIndex = 11;
            cmdOK.Text = "OK";
            cmdOK.UseVisualStyleBackColor = true;
            cmdOK.Click += cmdOK_Click;
            // 
            // groupBoxShutter
            // 
            groupBoxShutter.Controls.Add(button1);
            groupBoxShutter.Controls.Add(chkShutterOnStart);
            groupBoxShutter.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            groupBoxShutter.Location = new System.Drawing.Point(12, 158);
            groupBoxShutter.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            groupBoxShutter.Name = "groupBoxShutter";
            groupBoxShutter.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            groupBoxShutter.Size = new System.Drawing.Size(440, 88);
            groupBoxShutter.TabIndex = 18;
            groupBoxShutter.TabStop = false;
            groupBoxShutter.Text = "LANVENO Shutter";
            // 
            // button1
            // 
            button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            button1.Location = new System.Drawing.Point(256, 25);
            button1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(112, 35);
            button1.TabIndex = 1;
            button1.Text = "Launch";
            button1.UseVisualStyleBackColor = true;
            // 
            // chkShutterOnStart
            // 
            chkShutterOnStart.AutoSize = true;
            chkShutterOnStart.Checked = true;
            chkShutterOnStart.CheckState = System.Windows.Forms.CheckState.Checked;
            chkShutterOnStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chkShutterOnStart.Location = new System.Drawing.Point(10, 31);
            chkShutterOnStart.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            chkShutterOnStart.Name = "chkShutterOnStart";
            chkShutterOnStart.Size = new System.Drawing.Size(238, 24);
            chkShutterOnStart.TabIndex = 0;
            chkShutterOnStart.Text = "Launch on camera connect";
            chkShutterOnStart.UseVisualStyleBackColor = true;
            chkShutterOnStart.CheckedChanged += checkBox1_CheckedChanged;
            // 
            // comboBoxDevices
            // 
            comboBoxDevices.DisplayMember = "cFriendlyName";
            comboBoxDevices.FormattingEnabled = true;
            comboBoxDevices.Location = new System.Drawing.Point(147, 18);
            comboBoxDevices.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            comboBoxDevices.Name = "comboBoxDevices";
            comboBoxDevices.Size = new System.Drawing.Size(402, 28);
            comboBoxDevices.TabIndex = 14;
            comboBoxDevices.SelectedIndexChanged += comboBoxDevices_SelectedIndexChanged;
            // 
            // chkTrace
            // 
            chkTrace.AutoSize = true;
            chkTrace.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chkTrace.Location = new System.Drawing.Point(9, 39);
            chkTrace.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            chkTrace.Name = "chkTrace";
            chkTrace.Size = new System.Drawing.Size(101, 24);
            chkTrace.TabIndex = 16;
            chkTrace.Text = "Trace on";
            chkTrace.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label2.Location = new System.Drawing.Point(8, 23);
            label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(116, 20);
            label2.TabIndex = 17;
            label2.Text = "LANVENO Devices:";
            // 
            // picASCOM
            // 
            picASCOM.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            picASCOM.Cursor = System.Windows.Forms.Cursors.Hand;
            picASCOM.Image = ASCOM.LANVENO.Properties.Resources.ASCOM;
            picASCOM.Location = new System.Drawing.Point(571, 18);
            picASCOM.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            picASCOM.Name = "picASCOM";
            picASCOM.Size = new System.Drawing.Size(48, 56);
            picASCOM.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            picASCOM.TabIndex = 15;
            picASCOM.TabStop = false;
            picASCOM.Click += BrowseToAscom;
            picASCOM.DoubleClick += BrowseToAscom;
            // 
            // chkUseRbiFlood
            // 
            chkUseRbiFlood.AutoSize = true;
            chkUseRbiFlood.Location = new System.Drawing.Point(22, 88);
            chkUseRbiFlood.Name = "chkUseRbiFlood";
            chkUseRbiFlood.Size = new System.Drawing.Size(93, 24);
            chkUseRbiFlood.TabIndex = 19;
            chkUseRbiFlood.Text = "use RBI";
            chkUseRbiFlood.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(chkTrace);
            groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            groupBox1.Location = new System.Drawing.Point(12, 256);
            groupBox1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            groupBox1.Size = new System.Drawing.Size(440, 88);
            groupBox1.TabIndex = 20;
            groupBox1.TabStop = false;
            groupBox1.Text = "Log";
            // 
            // txtNumOfRbiFlashes
            // 
            txtNumOfRbiFlashes.Location = new System.Drawing.Point(291, 86);
            txtNumOfRbiFlashes.Name = "txtNumOfRbiFlashes";
            txtNumOfRbiFlashes.Size = new System.Drawing.Size(100, 26);
            txtNumOfRbiFlashes.TabIndex = 21;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(143, 89);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(142, 20);
            label1.TabIndex = 22;
            label1.Text = "No. of RBI flashes:";
            // 
            // SetupDialogFormLegacy
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(661, 393);
            this.Controls.Add(label1);
            this.Controls.Add(txtNumOfRbiFlashes);
            this.Controls.Add(groupBox1);
            this.Controls.Add(chkUseRbiFlood);
            this.Controls.Add(groupBoxShutter);
            this.Controls.Add(comboBoxDevices);
            this.Controls.Add(label2);
            this.Controls.Add(picASCOM);
            this.Controls.Add(label9);
            this.Controls.Add(strVersion);
            this.Controls.Add(cmdCancel);
            this.Controls.Add(cmdOK);
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "SetupDialogFormLegacy";
            this.Text = "LANVENO Camera Setup";
            groupBoxShutter.ResumeLayout(false);
            groupBoxShutter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picASCOM).EndInit();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.CheckBox chkShutterOnStart;
        private System.Windows.Forms.CheckBox chkTrace;
        private System.Windows.Forms.CheckBox chkUseRbiFlood;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.ComboBox comboBoxDevices;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBoxShutter;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.PictureBox picASCOM;
        private System.Windows.Forms.Label strVersion;
        private System.Windows.Forms.TextBox txtNumOfRbiFlashes;
    }
}
