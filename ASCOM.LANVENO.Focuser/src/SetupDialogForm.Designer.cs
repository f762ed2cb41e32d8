namespace ASCOM.LANVENO
{
	partial class SetupDialogForm
	{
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

		private void InitializeComponent()
		{
			this.lblPorts = new System.Windows.Forms.Label();
			this.comboPorts = new System.Windows.Forms.ComboBox();
			this.lblScanUSB = new System.Windows.Forms.Label();
			this.chkScanUSB = new System.Windows.Forms.CheckBox();
			this.lblScanSerial = new System.Windows.Forms.Label();
			this.chkScanSerial = new System.Windows.Forms.CheckBox();
			this.lblTemperatureSensor = new System.Windows.Forms.Label();
			this.comboTemperatureSensor = new System.Windows.Forms.ComboBox();
			this.lblHomeMode = new System.Windows.Forms.Label();
			this.comboHomeMode = new System.Windows.Forms.ComboBox();
			this.lblHomeTo = new System.Windows.Forms.Label();
			this.numHomeTo = new System.Windows.Forms.NumericUpDown();
			this.lblBacklash = new System.Windows.Forms.Label();
			this.numBacklash = new System.Windows.Forms.NumericUpDown();
			this.lblTrace = new System.Windows.Forms.Label();
			this.chkTrace = new System.Windows.Forms.CheckBox();
			this.lblVersionCaption = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.lblLibVersionCaption = new System.Windows.Forms.Label();
			this.lblLibVersion = new System.Windows.Forms.Label();
			this.cmdOK = new System.Windows.Forms.Button();
			this.cmdCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize) (this.numHomeTo)).BeginInit();
			((System.ComponentModel.ISupportInitialize) (this.numBacklash)).BeginInit();
			this.SuspendLayout();
			// 
			// lblPorts
			// 
			this.lblPorts.AutoSize = true;
			this.lblPorts.Location = new System.Drawing.Point(12, 18);
			this.lblPorts.Name = "lblPorts";
			this.lblPorts.TabIndex = 0;
			this.lblPorts.Text = "Focuser:";
			// 
			// comboPorts
			// 
			this.comboPorts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboPorts.Location = new System.Drawing.Point(180, 15);
			this.comboPorts.Name = "comboPorts";
			this.comboPorts.Size = new System.Drawing.Size(340, 26);
			this.comboPorts.TabIndex = 1;
			// 
			// lblScanUSB
			// 
			this.lblScanUSB.AutoSize = true;
			this.lblScanUSB.Location = new System.Drawing.Point(12, 56);
			this.lblScanUSB.Name = "lblScanUSB";
			this.lblScanUSB.TabIndex = 2;
			this.lblScanUSB.Text = "Scan USB:";
			// 
			// chkScanUSB
			// 
			this.chkScanUSB.Location = new System.Drawing.Point(180, 53);
			this.chkScanUSB.Name = "chkScanUSB";
			this.chkScanUSB.AutoSize = true;
			this.chkScanUSB.TabIndex = 3;
			// 
			// lblScanSerial
			// 
			this.lblScanSerial.AutoSize = true;
			this.lblScanSerial.Location = new System.Drawing.Point(12, 94);
			this.lblScanSerial.Name = "lblScanSerial";
			this.lblScanSerial.TabIndex = 4;
			this.lblScanSerial.Text = "Scan serial:";
			// 
			// chkScanSerial
			// 
			this.chkScanSerial.Location = new System.Drawing.Point(180, 91);
			this.chkScanSerial.Name = "chkScanSerial";
			this.chkScanSerial.AutoSize = true;
			this.chkScanSerial.TabIndex = 5;
			// 
			// lblTemperatureSensor
			// 
			this.lblTemperatureSensor.AutoSize = true;
			this.lblTemperatureSensor.Location = new System.Drawing.Point(12, 132);
			this.lblTemperatureSensor.Name = "lblTemperatureSensor";
			this.lblTemperatureSensor.TabIndex = 6;
			this.lblTemperatureSensor.Text = "Temperature sensor:";
			// 
			// comboTemperatureSensor
			// 
			this.comboTemperatureSensor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboTemperatureSensor.Items.AddRange(new object[] { "Internal", "External" });
			this.comboTemperatureSensor.Location = new System.Drawing.Point(180, 129);
			this.comboTemperatureSensor.Name = "comboTemperatureSensor";
			this.comboTemperatureSensor.Size = new System.Drawing.Size(340, 26);
			this.comboTemperatureSensor.TabIndex = 7;
			// 
			// lblHomeMode
			// 
			this.lblHomeMode.AutoSize = true;
			this.lblHomeMode.Location = new System.Drawing.Point(12, 170);
			this.lblHomeMode.Name = "lblHomeMode";
			this.lblHomeMode.TabIndex = 8;
			this.lblHomeMode.Text = "Homing on connect:";
			// 
			// comboHomeMode
			// 
			this.comboHomeMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboHomeMode.Items.AddRange(new object[] { "No homing", "Home to 0", "Home, then half the extent", "Home, then the last position", "Home, then the home-to position" });
			this.comboHomeMode.Location = new System.Drawing.Point(180, 167);
			this.comboHomeMode.Name = "comboHomeMode";
			this.comboHomeMode.Size = new System.Drawing.Size(340, 26);
			this.comboHomeMode.TabIndex = 9;
			// 
			// lblHomeTo
			// 
			this.lblHomeTo.AutoSize = true;
			this.lblHomeTo.Location = new System.Drawing.Point(12, 208);
			this.lblHomeTo.Name = "lblHomeTo";
			this.lblHomeTo.TabIndex = 10;
			this.lblHomeTo.Text = "Home to position:";
			// 
			// numHomeTo
			// 
			this.numHomeTo.Minimum = -1;
			this.numHomeTo.Maximum = 1000000;
			this.numHomeTo.Location = new System.Drawing.Point(180, 205);
			this.numHomeTo.Name = "numHomeTo";
			this.numHomeTo.Size = new System.Drawing.Size(120, 26);
			this.numHomeTo.TabIndex = 11;
			// 
			// lblBacklash
			// 
			this.lblBacklash.AutoSize = true;
			this.lblBacklash.Location = new System.Drawing.Point(12, 246);
			this.lblBacklash.Name = "lblBacklash";
			this.lblBacklash.TabIndex = 12;
			this.lblBacklash.Text = "Backlash steps:";
			// 
			// numBacklash
			// 
			this.numBacklash.Maximum = 10000;
			this.numBacklash.Location = new System.Drawing.Point(180, 243);
			this.numBacklash.Name = "numBacklash";
			this.numBacklash.Size = new System.Drawing.Size(120, 26);
			this.numBacklash.TabIndex = 13;
			// 
			// lblTrace
			// 
			this.lblTrace.AutoSize = true;
			this.lblTrace.Location = new System.Drawing.Point(12, 284);
			this.lblTrace.Name = "lblTrace";
			this.lblTrace.TabIndex = 14;
			this.lblTrace.Text = "Trace on:";
			// 
			// chkTrace
			// 
			this.chkTrace.Location = new System.Drawing.Point(180, 281);
			this.chkTrace.Name = "chkTrace";
			this.chkTrace.AutoSize = true;
			this.chkTrace.TabIndex = 15;
			// 
			// lblVersionCaption
			// 
			this.lblVersionCaption.AutoSize = true;
			this.lblVersionCaption.Location = new System.Drawing.Point(12, 322);
			this.lblVersionCaption.Name = "lblVersionCaption";
			this.lblVersionCaption.TabIndex = 16;
			this.lblVersionCaption.Text = "Driver version:";
			// 
			// lblVersion
			// 
			this.lblVersion.AutoSize = true;
			this.lblVersion.Location = new System.Drawing.Point(180, 319);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.TabIndex = 17;
			// 
			// lblLibVersionCaption
			// 
			this.lblLibVersionCaption.AutoSize = true;
			this.lblLibVersionCaption.Location = new System.Drawing.Point(12, 360);
			this.lblLibVersionCaption.Name = "lblLibVersionCaption";
			this.lblLibVersionCaption.TabIndex = 18;
			this.lblLibVersionCaption.Text = "LANVENO Lib:";
			// 
			// lblLibVersion
			// 
			this.lblLibVersion.AutoSize = true;
			this.lblLibVersion.Location = new System.Drawing.Point(180, 357);
			this.lblLibVersion.Name = "lblLibVersion";
			this.lblLibVersion.TabIndex = 19;
			// 
			// cmdOK
			// 
			this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.cmdOK.Location = new System.Drawing.Point(320, 405);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.Size = new System.Drawing.Size(96, 34);
			this.cmdOK.TabIndex = 20;
			this.cmdOK.Text = "OK";
			this.cmdOK.UseVisualStyleBackColor = true;
			// 
			// cmdCancel
			// 
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(424, 405);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(96, 34);
			this.cmdCancel.TabIndex = 21;
			this.cmdCancel.Text = "Cancel";
			this.cmdCancel.UseVisualStyleBackColor = true;
			// 
			// SetupDialogForm
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(534, 453);
			this.Controls.Add(this.lblPorts);
			this.Controls.Add(this.comboPorts);
			this.Controls.Add(this.lblScanUSB);
			this.Controls.Add(this.chkScanUSB);
			this.Controls.Add(this.lblScanSerial);
			this.Controls.Add(this.chkScanSerial);
			this.Controls.Add(this.lblTemperatureSensor);
			this.Controls.Add(this.comboTemperatureSensor);
			this.Controls.Add(this.lblHomeMode);
			this.Controls.Add(this.comboHomeMode);
			this.Controls.Add(this.lblHomeTo);
			this.Controls.Add(this.numHomeTo);
			this.Controls.Add(this.lblBacklash);
			this.Controls.Add(this.numBacklash);
			this.Controls.Add(this.lblTrace);
			this.Controls.Add(this.chkTrace);
			this.Controls.Add(this.lblVersionCaption);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.lblLibVersionCaption);
			this.Controls.Add(this.lblLibVersion);
			this.Controls.Add(this.cmdOK);
			this.Controls.Add(this.cmdCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SetupDialogForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "LANVENO Focuser Setup";
			((System.ComponentModel.ISupportInitialize) (this.numHomeTo)).EndInit();
			((System.ComponentModel.ISupportInitialize) (this.numBacklash)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.CheckBox chkScanSerial;
		private System.Windows.Forms.CheckBox chkScanUSB;
		private System.Windows.Forms.CheckBox chkTrace;
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.ComboBox comboHomeMode;
		private System.Windows.Forms.ComboBox comboPorts;
		private System.Windows.Forms.ComboBox comboTemperatureSensor;
		private System.Windows.Forms.Label lblBacklash;
		private System.Windows.Forms.Label lblHomeMode;
		private System.Windows.Forms.Label lblHomeTo;
		private System.Windows.Forms.Label lblLibVersion;
		private System.Windows.Forms.Label lblLibVersionCaption;
		private System.Windows.Forms.Label lblPorts;
		private System.Windows.Forms.Label lblScanSerial;
		private System.Windows.Forms.Label lblScanUSB;
		private System.Windows.Forms.Label lblTemperatureSensor;
		private System.Windows.Forms.Label lblTrace;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Label lblVersionCaption;
		private System.Windows.Forms.NumericUpDown numBacklash;
		private System.Windows.Forms.NumericUpDown numHomeTo;
	}
}
