using System;
using System.Linq;
using System.Windows.Forms;
using RendaRix;

namespace ASCOM.LANVENO
{
	/// <summary>
	/// The focuser's setup screen. The driver fills the properties before showing it and reads them
	/// back after OK; the focuser list comes from the device library when the form loads.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)] // Form not registered for COM!
	public partial class SetupDialogForm : Form
	{
		private readonly bool _testMode;
		private string _portName;

		public SetupDialogForm(bool testMode)
		{
			_testMode = testMode;
			InitializeComponent();
			TemperatureSensor = TemperatureType.Internal;
			HomeMode = (int) HomeModes.NoHoming;
		}

		public string Version { set => lblVersion.Text = value; }
		public string LibVersion { set => lblLibVersion.Text = value; }
		public bool ScanSerial { get => chkScanSerial.Checked; set => chkScanSerial.Checked = value; }
		public bool ScanUSB { get => chkScanUSB.Checked; set => chkScanUSB.Checked = value; }
		public bool IsLogEnabled { get => chkTrace.Checked; set => chkTrace.Checked = value; }
		public int HomeTo { get => (int) numHomeTo.Value; set => numHomeTo.Value = value; }
		public int Backlash { get => (int) numBacklash.Value; set => numBacklash.Value = value; }

		public TemperatureType TemperatureSensor
		{
			get => (TemperatureType) comboTemperatureSensor.SelectedIndex;
			set => comboTemperatureSensor.SelectedIndex = (int) value;
		}

		/// <summary>
		/// The list's index is the mode; its last entry stands for every mode above MemorizedPosition.
		/// </summary>
		public int HomeMode
		{
			get => comboHomeMode.SelectedIndex;
			set => comboHomeMode.SelectedIndex = value >= 0 && value < comboHomeMode.Items.Count ? value : comboHomeMode.Items.Count - 1;
		}

		/// <summary>
		/// The port selected when the list does not hold PortName.
		/// </summary>
		public string DefaultPort { get; set; }

		/// <summary>
		/// The chosen focuser's port; while none is chosen, the port that was set.
		/// </summary>
		public string PortName
		{
			get => (comboPorts.SelectedItem as FocuserPort)?.Port ?? _portName;
			set => _portName = value;
		}

		public int PortDomain => (comboPorts.SelectedItem as FocuserPort)?.Domain ?? (int) (LanvenoConnectionDomains.Usb | LanvenoConnectionDomains.Focuser);

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// In test mode no device is asked for its list.
			if (_testMode)
				return;
			if (ScanUSB)
				ListFocusers((int) (LanvenoConnectionDomains.Usb | LanvenoConnectionDomains.Focuser));
			if (ScanSerial)
				ListFocusers((int) Domain.Serial | (int) LanvenoConnectionDomains.Focuser);
			var ports = comboPorts.Items.Cast<FocuserPort>().ToList();
			comboPorts.SelectedItem = ports.FirstOrDefault(p => p.Port == _portName) ?? ports.FirstOrDefault(p => p.Port == DefaultPort);
		}

		private void ListFocusers(int domain)
		{
			if (Wrapper.CreateList(domain) != 0)
				return;
			try
			{
				for (var r = Wrapper.ListFirst(out var d, out var port, out var model); r == 0; r = Wrapper.ListNext(out d, out port, out model))
					comboPorts.Items.Add(new FocuserPort(port, model, d));
			}
			finally
			{
				Wrapper.DeleteList();
			}
		}

		private class FocuserPort
		{
			public FocuserPort(string port, string model, int domain)
			{
				Port = port;
				Model = model;
				Domain = domain;
			}

			public string Port { get; }
			public string Model { get; }
			public int Domain { get; }
			public override string ToString() => Port + " - " + Model;
		}
	}
}
