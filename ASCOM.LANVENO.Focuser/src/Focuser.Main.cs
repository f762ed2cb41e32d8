/*
 * Implements an ASCOM IFocuserV3 driver as a COM class that drives a stepper focuser through
 * RendaRix.Wrapper calls on a device handle, treating a zero return code as success. Settings are
 * read from and written to the ASCOM Profile store, edited in a setup dialog, and used on connect,
 * which opens the device, reads its axis extent, works out a position to go to after homing and
 * can run homing in a modal progress form. Move checks the target against homing state and extent,
 * then steps on a background task whose CancellationTokenSource doubles as the moving flag that
 * Halt cancels. Move and Homing both split long runs into chunks and poll the remaining steps
 * until each chunk ends, and every outward run finishes with an inward backlash step.
 */
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.UI;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using RendaRix;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ASCOM.LANVENO
{
	[Guid("2604178b-8826-46c5-b644-a2b32d737728")]
	[ClassInterface(ClassInterfaceType.None)]
	public class Focuser : DriverBase, IFocuserV3
	{
		#region ASCOM Registration

		protected override AscomDriver AscomDriver => AscomDriver.Focuser;
        protected override string LogName => "LANVENO.Focuser";
        private const string StrFocuser = "Focuser";

		private const string DriverId = "ASCOM.LANVENO.Focuser";
		private const string DriverDescription = "ASCOM Focuser Driver for LANVENO";

		/// <summary>
		/// Last position read from the device or last requested target; Move sets it before its
		/// checks, so a refused move still leaves the requested value here.
		/// </summary>
		private int _focuserPosition;
		/// <summary>
		/// Device handle passed to every wrapper call; -1 means no open device, and test mode uses
		/// 0 without opening anything.
		/// </summary>
		private int _dev;
		/// <summary>
		/// Non-null only while a background move runs; the Moving property reads it, Halt cancels
		/// it, and the continuation in Move clears it.
		/// </summary>
		private CancellationTokenSource _ctsMove;
		/// <summary>
		/// Step count moved out after homing, set by HomeFocuser from the homing mode and already
		/// including the backlash steps.
		/// </summary>
		internal int PosAfterHome { get; private set; }
		internal static Focuser CurrentFocuser { get; set; }
		private Task _moveTask;
		private readonly string _libVersion;
		/// <summary>
		/// Set whenever the Connected setter changes state, so the getter logs only the first read
		/// after a change.
		/// </summary>
		private bool _connectionChanged;
		public TemperatureType TemperatureSensor { get; private set; } = TemperatureType.Internal;
		private bool Homed { get; set; }
		private long MoveSteps { get; set; }
		internal long MoveBacklash { get; private set; }
		private bool Moving => _ctsMove != null;
		/// <summary>
		/// Axis length reported by the device at connect; it bounds move targets, sizes MaxStep and
		/// MaxIncrement, and picks the chunk size for stepping.
		/// </summary>
		private int _maxExtent;
		public Focuser()
		{
			// The log delegates are set before ReadProfile and the version query so that anything
			// those steps log already goes to this driver's log.
			Prelude.LogError = LogError;
			Prelude.LogErrorMsg = LogError;
			Prelude.LogMessage = LogMessage;
			ReadProfile(); // Read device configuration from the ASCOM Profile store
			var ver = GetType().Assembly.GetName().Version;
			// A nonzero return from the version call falls back to the text "unknown", which
			// DriverInfo later reports.
			_libVersion = RendaRix.Wrapper.GetLibVersion(out var libVer) == 0 ? libVer : "unknown";
			LogMessage($"VERSION: v.{_libVersion} - ({ver})");
			LogMessage("Starting initialization");
			MoveSteps = 0;
			IsConnected = false;
			LogMessage("Completed initialization");
		}

		private const string ScanSerialProfileName = "ScanSerial";
		private const string ScanSerialDefault = "false";

		private const string ScanUSBProfileName = "ScanUSB";
		private const string ScanUSBDefault = "true";

		private const string HomeModeProfileName = "HomeMode";
		private const string HomeModeDefault = "0";

		private const string HomeToProfileName = "HomeTo";
		private const string HomeToDefault = "-1";

		private const string BacklashProfileName = "Backlash";
		private const string BacklashDefault = "50";

		private const string PortProfileName = "Port";
		private const string PortDefault = "flifoc0";

		private const string DomainProfileName = "Domain";
		/// <summary>
		/// Combines the Usb and Focuser connection flags bitwise and stores the result as an
		/// integer string, the same form ReadProfile parses back into Domain.
		/// </summary>
		private static readonly string DomainDefault = ((int)(LanvenoConnectionDomains.Usb | LanvenoConnectionDomains.Focuser)).ToString();

        private const string TraceStateProfileName = "Trace Level";		
		private const string TraceStateDefault = "false";

		private const string TempSensorProfileName = "TemperatureSensor";
		private static readonly string TempSensorDefault = TemperatureType.Internal.ToString();

		private const string LastKnownPositionProfileName = "LastKnownPosition";

		/// <summary>
		/// Runs once per process before the first instance, marking the process DPI-unaware; any
		/// failure is swallowed so driver creation still goes ahead.
		/// </summary>
		static Focuser()
		{
			try
			{
				Win32.SetProcessDpiAwareness(Win32.PROCESS_DPI_AWARENESS.PROCESS_DPI_UNAWARE);
			}
			catch (Exception) { } // ignore exception
		}

		/// <summary>
		/// Invokes the setup dialog.
		/// </summary>
		public void SetupDialog()
		{
			// The dialog still opens while connected; the message only warns the user first.
			if (IsConnected)
				MessageBox.Show("Already connected, just press OK");
			try
			{
				// Current settings are copied into the form, and only an OK result copies the
				// edited values back; Port fills both the default and the selected port name.
				using var setupForm = new SetupDialogForm(TestMode);
				setupForm.Version = GetType().Assembly.GetName().Version.ToString();
				setupForm.LibVersion = RendaRix.Wrapper.GetLibVersion(out var lib) == 0 ? lib : "unknown";
				setupForm.ScanSerial = ScanSerial;
				setupForm.ScanUSB = ScanUSB;
				setupForm.TemperatureSensor = TemperatureSensor;
				setupForm.HomeMode = HomeMode;
				setupForm.HomeTo = HomeTo;
				setupForm.Backlash = Backlash;
				setupForm.DefaultPort = Port;
				setupForm.PortName = Port;
				setupForm.IsLogEnabled = IsLogEnabled;
				// A cancelled dialog returns here, before the profile write at the end; after an
				// exception the catch falls through, so the unchanged current values are still
				// written.
				if (setupForm.ShowDialog() != DialogResult.OK)
					return;
				IsLogEnabled = setupForm.IsLogEnabled;
				ScanSerial = setupForm.ScanSerial;
				ScanUSB = setupForm.ScanUSB;
				TemperatureSensor = setupForm.TemperatureSensor;
				HomeMode = setupForm.HomeMode;
				HomeTo = setupForm.HomeTo;
				Backlash = setupForm.Backlash;
				Port = setupForm.PortName;
				// Domain is taken from the form's port domain, so choosing a port also chooses the
				// connection domain used by the next Open.
				Domain = setupForm.PortDomain;
			}
			catch (Exception ex)
			{
				LogError(ex);
				MessageBox.Show(@"Failed to execute Setup Dialog!", @"ERROR!");
			}
			WriteProfile(); // Persist device configuration values to the ASCOM Profile store
		}

		public ArrayList SupportedActions
		{
			get
			{
				LogMessage("Returning empty arraylist");
				return new ArrayList();
			}
		}

		public string Action(string actionName, string actionParameters)
		{
			LogMessage($"Action {actionName}, parameters {actionParameters} not implemented");
			throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
		}

		public void CommandBlind(string command, bool raw)
		{
			CheckConnected("CommandBlind");
			throw new MethodNotImplementedException("CommandBlind");
		}

		public bool CommandBool(string command, bool raw)
		{
			CheckConnected("CommandBool");
			throw new MethodNotImplementedException("CommandBool");
		}

		public string CommandString(string command, bool raw)
		{
			CheckConnected("CommandString");
			throw new MethodNotImplementedException("CommandString");
		}

        public override void Dispose()
		{
			LogFile.Enabled = false;
			base.Dispose();
		}

        public bool Connected
        {
            get
            {
                // Logs the state only on the first read after a change, keeping frequent client
                // polling out of the log.
                if (_connectionChanged)
                {
                    LogMessage($"Get {IsConnected}", nameof(Connected));
                    _connectionChanged = false;
                }
                return IsConnected;
            }
            set
            {
                // Setting the current state again does nothing, so repeated connect or disconnect
                // requests do not reopen or close the device.
                if (value == IsConnected)
                    return;
                LogMessage($"Set {value}", nameof(Connected));
                // CurrentFocuser is cleared on every change; ConnectFocuser sets it again only
                // after the device opens and returns a nonzero extent.
                CurrentFocuser = null;
                _connectionChanged = true;
                if (value)
                {
                    LogMessage($"Connecting to port {Port}", nameof(Connected));
                    // IsConnected stays false here and only becomes true at the very end of
                    // ConnectFocuser, so a failed open or extent check leaves the driver
                    // disconnected.
                    Prelude.Try(ConnectFocuser, nameof(Connected));
                }
                else
                {
                    // Cleared before the device is closed, so calls that arrive during the
                    // disconnect already fail CheckConnected.
                    IsConnected = false;
                    LogMessage($"Disconnecting from port {Port}", nameof(Connected));
                    Prelude.Try(DisconnectFocuser, nameof(Connected));
                }
            }
        }

		public string Description
		{
			get
			{
				LogMessage(DriverDescription, nameof(Description));
				return DriverDescription;
			}
		}

		public string DriverInfo
		{
			get
			{				
				var v = Assembly.GetExecutingAssembly().GetName().Version;
				// Formats only the major and minor parts of the assembly version with the
				// invariant culture and appends the library version read at construction.
				var driverInfo = ("Version: " +
										string.Format(CultureInfo.InvariantCulture, "{0}.{1}", v.Major, v.Minor) +
										", libfli: " + _libVersion);
				LogMessage(driverInfo, nameof(DriverInfo));
				return driverInfo;
			}
		}

		public string DriverVersion
		{
			get
			{
				var v = Assembly.GetExecutingAssembly().GetName().Version;
				var driverVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", v.Major, v.Minor);
				LogMessage(driverVersion, nameof(DriverVersion));
				return driverVersion;
			}
		}

		public short InterfaceVersion
		{
			get
			{
				LogMessage("3", nameof(InterfaceVersion));
				return 3;
			}
		}

		public string Name
		{
			get
			{
				var name = "LANVENO.Focuser";
				LogMessage(name, nameof(Name));
				return name;
			}
		}

		#endregion

		#region IFocuser Implementation

		/// <summary>
		/// True if the focuser is capable of absolute position.False if the focuser 
		/// is only capable of relative moves due to, for example, pulse - width 
		/// control, the lack of a real position sensor, etc.
		/// </summary>
		public bool Absolute
		{
			get
			{
				LogMessage(true.ToString());
				return true;
			}
		}

		/// <summary>
		/// Immediately stop any focuser motion due to a previous Move method call.
		/// </summary>
		public void Halt()
		{
			LogMessage("Started...", nameof(Halt));
			CheckConnected(nameof(Halt));
			// With no background move running, Halt only checks the connection and returns without
			// sending anything to the device.
			if (!Moving)
				return;
			// Cancelling stops the stepping loop between chunks; the zero-step command is then
			// sent to the motor, and the wait gives the task up to one second to end.
			_ctsMove.Cancel();
			RendaRix.Wrapper.StepMotorAsync(_dev, 0);
			_moveTask?.Wait(1000);
		}

		public int MaxIncrement
		{
			get
			{
				CheckConnected(nameof(MaxIncrement));
				// Extents above 10000 return in full, extents between 4001 and 10000 are capped at
				// the 4000-step chunk size, and smaller extents return as is: 20000 gives 20000,
				// 8000 gives 4000, 3000 gives 3000.
				var me = _maxExtent;
				return me > 10000 ? me : me > 4000 ? 4000 : me;
			}
		}

		public int MaxStep
		{
			get
			{
				CheckConnected(nameof(MaxStep));
				// Subtracts the backlash because an outward move overshoots by that many steps;
				// extent 10000 with backlash 50 gives 9950, the same limit Move enforces, and a
				// backlash larger than the extent gives 0.
				var extent = _maxExtent - Backlash;
				if (extent < 0)
					extent = 0;
                LogMessage($"{extent}", nameof(MaxStep));
				return extent;
			}
		}

		public int Position
		{
			get
			{
				CheckConnected(nameof(Position));
				// Reads the device each time rather than using the cached value, and a nonzero
				// wrapper result throws instead of returning a stale position.
				int handleError = RendaRix.Wrapper.GetStepperPosition(_dev, out var position);
				if (handleError != 0)
					throw new Exception("Focuser position not available");
                _focuserPosition = position;
				LogMessage($"{_focuserPosition}", nameof(Position));
				return _focuserPosition;
			}
		}

		public double StepSize
		{
			get
			{
				CheckConnected(nameof(StepSize));
				LogMessage("Not implemented", nameof(StepSize));
				throw new PropertyNotImplementedException("StepSize", false);
			}
		}

		public bool TempComp
		{
			get
			{
				CheckConnected(nameof(TempComp));
				LogMessage(false.ToString(), nameof(TempComp));
				return false;
			}
			set
			{
				CheckConnected(nameof(TempComp));
				LogMessage($"Not implemented, value={value}", nameof(TempComp));
				throw new PropertyNotImplementedException("TempComp", false);
			}
		}

		public bool TempCompAvailable => false;

		public double Temperature
		{
			get
			{
				CheckConnected(nameof(Temperature));
				// Reads from whichever sensor TemperatureSensor selects, as set in the setup
				// dialog or profile.
				int handleError = RendaRix.Wrapper.ReadTemperature(_dev, TemperatureSensor, out var temp);
				if (handleError != 0)
					throw new Exception("Temperature not available");
				return temp;
			}
		}

		private bool IsConnected { get; set; }
		/// <summary>
		/// CallerMemberName fills in the calling member's name when none is given, so the
		/// NotConnectedException names the ASCOM call that failed.
		/// </summary>
		private void CheckConnected([CallerMemberName] string function = "") { if (!IsConnected) throw new NotConnectedException(function); }

		/// <summary>
		/// Check the status of the focuser. If not running in TestMode, calls LANVENOGetDeviceStatus.
		/// </summary>
		/// <param name="function">The function, used for exception handling to determine which part of ASCOM called the current function.</param>
		/// <returns>Tuple&lt;LanvenoFocuserStatus, int&gt;.</returns>
		private (LanvenoFocuserStatus status, int hr) CheckStatus([CallerMemberName] string function = "")
		{
			int status;
			int hr;
			// Test mode never calls the device and always reports the homed status with no error,
			// so status checks pass in test runs.
			if (!TestMode)
			{
				(status, hr) = RendaRix.Wrapper.GetDeviceStatus(_dev);
			}
			else // in testmode
			{
				status = 0x0080; // LANVENO_FOCUSER_STATUS_HOMED
				hr = 0;
			}
			// A failure is only logged here; callers decide whether a nonzero hr throws, as
			// IsMoving and Move do.
			if (hr != 0)
				LogError($"{function}.LANVENOGetDeviceStatus(" + _dev + ") = " + hr, null);

			return ((LanvenoFocuserStatus) status, hr);
		}

		// currently runs in foreground (no background thread)
		private void Move(int backlash, int moveSteps)
		{
			int axisEnd;
			if (TestMode)
			{
				// Test mode simulates a move by waiting five times 250 ms, about 1.25 seconds,
				// without stepping.
				for (var i = 0; i < 5; i++)
				{
					Thread.Sleep(250);
				}
				return;
			}
			axisEnd = _maxExtent;

			// Prevent crashing program close to max/min extent of axis
			if (axisEnd < 0)
				axisEnd = 100;

			var sd = 1;
			// The step count is made positive and the sign kept in sd; a target 200 steps in
			// arrives as -200 and leaves as 200 steps with direction -1.
			if (moveSteps < 0)
			{
				moveSteps = -moveSteps;
				sd = -1;
				LogMessage($"Moving {moveSteps} steps IN", nameof(Move));
			}
			else
			{
				LogMessage($"Moving {moveSteps} steps OUT", nameof(Move));
			}
			// Move to suggested position +/- backlash
			Move(axisEnd, moveSteps, sd);
            // Move to actual requested position
			Move(axisEnd, backlash, -1);
		}
		private void Move(int extent, int value, int direction)
		{
			var hr = 0L;
			var remaining = 0;
			// Cancellation and errors are checked only between chunks; the inner polling loop
			// finishes the chunk already sent.
			while (hr == 0 && value > 0 && !_ctsMove.IsCancellationRequested)
			{
				// Make 2 max stepping for not max extent controllers
				var n = value;
				// On an axis shorter than 10000 steps each chunk is at most 4000: 9000 steps run
				// as 4000, 4000 and 1000, each waited on before the next, while a longer axis
				// sends all 9000 at once.
				if (n > 4000 && extent < 10000)
					n = 4000;
				value -= n;

				hr = RendaRix.Wrapper.StepMotorAsync(_dev, n * direction);

				// On long axes a chunk of more than 10 steps gets a 100 ms pause before polling
				// starts.
				if (extent >= 10000 && n > 10)
					Thread.Sleep(100);

                // Wait until the focuser is finished before continuing
                int done = 0;
                // Polls the remaining step count every 250 ms until it reaches zero or the wrapper
                // reports an error, which also ends the outer loop.
                while (done == 0 && hr == 0)
                {
                    hr = RendaRix.Wrapper.GetStepsRemaining(_dev, out remaining);
                    if (remaining == 0)
                        done = 1;
                    else
                        Thread.Sleep(250);
                }
			}
		}
		public bool IsMoving
        {
            get
            {
                CheckConnected(nameof(IsMoving));
                // A background move answers true from the local flag without a device query;
                // otherwise the device status decides, and a failed status read throws.
                if (Moving)
                {
                    LogMessage(true.ToString(), nameof(IsMoving));
                    return true;
                }
                var (status, hr) = CheckStatus(nameof(IsMoving));

                if (hr != 0)
                    throw new Exception("Cannot determine if focuser is moving");
                var moving = (status & LanvenoFocuserStatus.MovingMask) != 0;
                return moving;
            }
        }

		public void Move(int position)
		{
			LogMessage("pos=" + position, nameof(Move));
			CheckConnected(nameof(Move));

			// Store requested position
			_focuserPosition = position;

			// Prohibit new moving as long as another is in progress
			if (Moving)
				throw new Exception("Focuser is currently moving");
			var (status, getDeviceStatus) = CheckStatus(nameof(Move));

			// Check if another move is in progress
			RendaRix.Wrapper.HandleError(getDeviceStatus);
			if ((status & LanvenoFocuserStatus.MovingMask) != 0)
				throw new Exception("Focuser is currently moving");

			// Check the current stepper position
			int currentStepperPosition;
			// Any error from the status or position read is handed to HandleError before the
			// target is checked against the current position.
			RendaRix.Wrapper.HandleError(RendaRix.Wrapper.GetStepperPosition(_dev, out currentStepperPosition));

			// Prohibit move OUT when not HOMED
			// Move IN is allowed even if not homed
			if (!Homed)
			{
				// Without homing only targets at or below the current position are allowed, so an
				// unhomed focuser can move in but never out.
				if (position > currentStepperPosition)
					throw new Exception("Focuser must be HOMED before it can be moved out");
			}

			// Check if the leave is inside the extent
			int axisEnd = _maxExtent;
			// The overshoot of an outward move must also fit the axis: extent 10000 with backlash
			// 50 allows 9950 and refuses 9951.
			if (position + Backlash > axisEnd)
				throw new Exception("Requested position exceeds extent");

			// Calc steps to move to inform user
			if (position > currentStepperPosition)
			{
				MoveSteps = position - currentStepperPosition + Backlash;
				MoveBacklash = Backlash;
			}
			else
			{
				MoveSteps = position - currentStepperPosition;
				MoveBacklash = 0;
			}

            // Creating the token source makes Moving true at once, so IsMoving reports motion and
            // a second Move is refused before the task has started.
            _ctsMove = new CancellationTokenSource();
		    // Waits up to one second for a previous task whose continuation has not yet cleared
		    // it.
		    _moveTask?.Wait(1000);
			_moveTask = Task.Run(() => Move((int)MoveBacklash, (int)MoveSteps));
		    // The continuation clears both fields when the task ends, whether it finished, failed
		    // or was cancelled, which makes Moving false again.
		    _moveTask.ContinueWith(_ => { _ctsMove = null; _moveTask = null; });

			// Remember the last known position
            SetProfileValue(LastKnownPositionProfileName, position);
		}
		/// <summary>
		/// Each call opens its own Profile; the default is passed as text, and on success convert
		/// turns the stored string into T with hasVal true.
		/// </summary>
		private (T val, bool hasVal) GetProfileValue<T>(string name, T defaultValue, Func<string, T> convert)
		{
			using var driverProfile = new Profile(true);
			driverProfile.DeviceType = StrFocuser;
			try
			{
				var s = driverProfile.GetValue(DriverId, name, string.Empty, defaultValue.ToString());
				return (convert(s), true);
			}
			catch (Exception ex)
			{
				LogError(ex);
			}
			// Any failure, including a converter such as int.Parse throwing on a non-numeric
			// value, is logged and returns default(T) with hasVal false.
			return default;
		}

		private void SetProfileValue<T>(string name, T value)
		{
			using var driverProfile = new Profile(true);
			driverProfile.DeviceType = StrFocuser;
			try
			{
				// The value is stored as its ToString text; a failed write is only logged, so a
				// move still goes ahead when the position cannot be saved.
				driverProfile.WriteValue(DriverId, name, value.ToString());
			}
			catch (Exception ex)
			{
				LogError(ex);
			}
		}

		internal bool ScanSerial { get; set; }
		internal bool ScanUSB { get; set; }
		internal int HomeMode { get; set; }
		internal int HomeTo { get; set; }
		internal int Backlash { get; set; }
		internal int Domain { get; set; }
		internal string Port { get; set; }
		private int LastKnownPosition { get; set; }
		public bool TestMode { get; set; }

		/// <summary>
		/// Forwards to Connected in both directions, so connecting through Link runs the same
		/// connect and homing path.
		/// </summary>
		public bool Link
		{
			get
			{
				LogMessage(Connected.ToString(), nameof(Link));
				return Connected;
			}
			set
			{
				LogMessage(value.ToString(), nameof(Link));
				Connected = value;
			}
		}

		private void DisconnectFocuser()
		{
			LogMessage("Disconnecting from focuser", nameof(DisconnectFocuser));
			// Closes only an open handle and then marks it closed, so a second disconnect makes no
			// wrapper call.
			if (_dev >= 0)
				RendaRix.Wrapper.Close(_dev);
			_dev = -1;
		}

		private void ConnectFocuser()
		{
			LogMessage("Connect to device...", nameof(ConnectFocuser));
            Homed = false;
			// A handle still open from an earlier session is closed first, so a reconnect always
			// starts from a fresh Open.
			if (_dev >= 0)
				RendaRix.Wrapper.Close(_dev);
			_dev = -1;
			// An empty port setting falls back to the default port name before opening.
			if (Port.IsNullOrEmpty()) Port = PortDefault;
			// Connecting in FakeMode?
            if (TestMode)
				_dev = 0;
			else if (RendaRix.Wrapper.Open(out _dev, Port, Domain) != 0)
			{
				_dev = -1;
				// A failed open logs and returns with IsConnected still false, so the Connected
				// setter leaves the driver disconnected without an exception.
				LogError($"Could not connect to focuser {Port}, {Domain}", null, nameof(ConnectFocuser));
				return;
			}
			// Get extent of axis
			RendaRix.Wrapper.HandleError(RendaRix.Wrapper.GetFocuserExtent(_dev, out _maxExtent));
			// A zero extent would make every target exceed the axis, so the connect aborts here
			// before CurrentFocuser and IsConnected are set.
			if (_maxExtent == 0)
			{
				LogError("ConnectFocuser returned zero extent", null, nameof(ConnectFocuser));
				throw new Exception($"{nameof(ConnectFocuser)} returned zero extent");
			}
			// Connected focuser is ok
			CurrentFocuser = this;
			// Then do homing if required
			Prelude.Try(HomeFocuser, nameof(ConnectFocuser));
			// The status is read before any homing, so the UnknownHoming bit tested when homing is
			// off describes the device as it was at connect.
			var (getDeviceStatus, _) = CheckStatus(nameof(ConnectFocuser));
			if (HomeMode != (int) HomeModes.NoHoming)
			{
				// Do the homing if required
				LogMessage("Homing the focuser...", nameof(ConnectFocuser));
				var homed = false;
				try
				{
					// Homing runs inside a modal progress form that supplies the report callback
					// and cancellation token; the lambda sets homed only if the token was not
					// cancelled when Homing returned.
					new LongOperationForm<Focuser>((report, token) => { Homing(report, Backlash, PosAfterHome, token); homed = !token.IsCancellationRequested; }, LogMessage)
						{ Text = "LANVENO Focuser Homing", MainText = "Please wait while the focuser homes...." }.ShowDialog();
				}
				catch (Exception ex)
				{
					LogError(ex);
				}

				// Only a homing that ran to its end, neither failing nor cancelled, homes the device.
				Homed = homed;
			}
			else
			{
				// With homing turned off, the device counts as homed only when its status does not
				// carry the UnknownHoming bit.
				if ((getDeviceStatus & LanvenoFocuserStatus.UnknownHoming) == 0)
				{
					Homed = true; // Device will change to HOMED at power up - no homing needed
				}
				else
				{
					LogMessage("Device will not be HOMED, moving out prohibited", nameof(ConnectFocuser));
					// Homed stays false in this branch, so Move will refuse every outward target
					// until a later connect homes the device.
					MessageBox.Show("Device will not be HOMED, moving out prohibited", "LANVENO Focuser",
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}

			// Connecting done
			IsConnected = true;
		    return;
		}

		private void HomeFocuser()
		{
		    // Starts from 0, so NoHoming and any case that does not set a value leave no move out
		    // after homing.
		    PosAfterHome = 0;
			switch (HomeMode)
			{
				case (int) HomeModes.FullExtentHalf:
					// Half the axis plus backlash: with extent 10000 and backlash 50, PosAfterHome
					// is 5050, and Homing's inward backlash run then leaves the focuser at 5000;
					// test mode assumes an extent of 10000.
					var extent = TestMode ? 10000 : _maxExtent;
					PosAfterHome = extent / 2 + Backlash;
					return;
				case (int)HomeModes.MemorizedPosition:
                    // Reads the target saved by the last Move; if the value is missing or fails to
                    // parse, the position falls back to 0 and only the backlash is added.
                    var (tempPosition, hasTempPosition) = GetProfileValue(LastKnownPositionProfileName, 0, int.Parse);
					PosAfterHome = hasTempPosition ? tempPosition : 0;
					PosAfterHome += Backlash;
					return;
                case 1:
                    // Mode 1 moves out only by the backlash, which Homing's inward backlash run
                    // then takes back, ending at home.
                    PosAfterHome = Backlash;
                    break;
                case (int)HomeModes.NoHoming:
                    break;
                default:
                    // Any other mode value moves out to the configured HomeTo position plus
                    // backlash, so HomeTo 3000 with backlash 50 gives 3050.
                    PosAfterHome = HomeTo + Backlash;
					break;
			}
		}
		
		internal void Homing(Action<string> report, long backlash, int posAfterHome, CancellationToken ct)
		{
			int axisEnd;
		    if (TestMode)
			{
				for (var i = 0; i < 5; i++)
				{
					report?.Invoke("Moving, " + (int) (5 - i) + " steps remaining");
					Thread.Sleep(250);
				}
				return;
			}
			axisEnd = _maxExtent;
			// Prevent crashing program close to max/min extent of axis
			if (axisEnd < 0)
				axisEnd = 100;

			// The home command is sent between a device lock and unlock; any error it returns
			// stops the wait loop and, being local, does not stop the moves after it.
			RendaRix.Wrapper.LockDevice(_dev);
			var ret = RendaRix.Wrapper.HomeDevice(_dev);
			RendaRix.Wrapper.UnlockDevice(_dev);

		    // Wait until homing finished
		    var isHomed = false;
            // Polls the status every 250 ms until the moving bits clear, a status read fails or
            // the dialog's token is cancelled.
            while (!isHomed && ret == 0 && !ct.IsCancellationRequested)
            {
                LanvenoFocuserStatus status;
                (status, ret) = CheckStatus(nameof(Homing));
                if ((status & LanvenoFocuserStatus.MovingMask) == 0)
                {
                    isHomed = true; // Now device is at home (0)
                }
                else
                {
                    Thread.Sleep(250);
                }
            }
			// Now move out to position after homing
			FunHoming(posAfterHome, axisEnd, report, "Moving out", "Done moving...", ct);
            // We have to backlash compensate in the IN direction (= -1 in this case)
            FunHoming(backlash, axisEnd, report, "Backlash compensating", "Done", ct, -1);
		}
		/// <summary>
		/// Works like the private Move stepping loop but reports progress through the callback and
		/// also checks the token while polling, so a cancel ends the wait within about 250 ms.
		/// </summary>
		private void FunHoming(long move, long extent, Action<string> report, string moveString, string doneString, CancellationToken ct, int stepsDir = 1)
		{
		    int hr = 0;
		    var remaining = 0;
			while (hr == 0 && move > 0 && !ct.IsCancellationRequested)
			{
				// Make 2 max stepping for not max extent controllers
				var n = move;
				// Same chunking as Move: an axis shorter than 10000 steps gets chunks of at most
				// 4000, so a 5050-step move runs as 4000 then 1050.
				if (n > 4000 && extent < 10000)
					n = 4000;
				move -= n;
				hr = RendaRix.Wrapper.StepMotorAsync(_dev, stepsDir * (int)n);
				if (extent >= 10000 && n > 10)
					Thread.Sleep(100);
                // Wait until the focuser is finished before continuing
                var done = false;
				while (!done && hr == 0 && !ct.IsCancellationRequested)
                {
                    hr = RendaRix.Wrapper.GetStepsRemaining(_dev, out remaining);
                    if (remaining != 0)
                    {
                        // Reports the remaining count every 250 ms; a count of zero reports the
                        // done text and ends the wait for this chunk.
                        report?.Invoke(moveString + ", " + remaining + " steps remaining");
                        Thread.Sleep(250);
                    }
                    else
                    {
                        report?.Invoke(doneString + "...");
                        done = true;
                    }
                }
			}
		}

		#endregion

		#region Non-ASCOM methods

		/// <summary>
		///  Register or unregister the driver with ASCOM.
		/// </summary>
		/// <param name="bRegister"><c>true</c> to register, <c>false</c> to unregister.</param>
		private static void RegUnregASCOM(bool bRegister)
		{
			using var p = new Profile {DeviceType = StrFocuser};
			// Only the register case writes to the profile; with false the Profile is created and
			// disposed with no other call.
			if (bRegister)
			{
				p.Register(DriverId, DriverDescription);
			}
		}

		/// <summary>
		///  This function is called by ASCOM when registering the ASCOM driver.
		/// Calls the <see cref="RegUnregASCOM" /> function with a value of <c>true</c>
		/// </summary>
		/// <param name="t">The Type being registered.</param>
		[ComRegisterFunction]
		public static void RegisterASCOM(Type t)
		{
			RegUnregASCOM(true);
		}

		/// <summary>
		///  This function is called by ASCOM when unregistering the ASCOM driver.
		/// Calls the <see cref="RegUnregASCOM" /> function with a value of <c>false</c>
		/// </summary>
		/// <param name="t">The type being unregistered.</param>
		[ComUnregisterFunction]
		public static void UnregisterASCOM(Type t)
		{
			RegUnregASCOM(false);
		}

		/// <summary>
		///  Reads the saved driver parameters from the driver profile. Does nothing if the driverProfile parameter is null.
		/// </summary>
		/// <param name="driverProfile">An <see cref="ASCOM.Utilities.Profile"/> instance in an initialized state</param>
		protected override void ReadProfile(Profile driverProfile)
		{
			if (driverProfile == null)
				return;
			driverProfile.DeviceType = StrFocuser;
			// Each value falls back to its default when missing; Convert.ToBoolean throws on text
			// other than true or false, so a malformed flag stops the read at that setting.
			IsLogEnabled = Convert.ToBoolean(driverProfile.GetValue(DriverId, TraceStateProfileName, string.Empty, TraceStateDefault));
            ScanSerial = Convert.ToBoolean(driverProfile.GetValue(DriverId, ScanSerialProfileName, string.Empty, ScanSerialDefault));
			ScanUSB = Convert.ToBoolean(driverProfile.GetValue(DriverId,	ScanUSBProfileName,	string.Empty, ScanUSBDefault));						
			// The TryParse settings keep their current value when the stored text does not parse,
			// so a bad entry leaves the earlier value in place.
			if (Enum.TryParse(driverProfile.GetValue(DriverId, TempSensorProfileName, string.Empty, TempSensorDefault), out TemperatureType temp))
				TemperatureSensor = temp; // Temperature sensor unit to connect, default = internal1
            if (int.TryParse(driverProfile.GetValue(DriverId, HomeModeProfileName, string.Empty, HomeModeDefault), out var hmode))
                HomeMode = hmode; // Homing mode selected - see HomeModes
            if (int.TryParse(driverProfile.GetValue(DriverId, HomeToProfileName, string.Empty, HomeToDefault), out var home))
				HomeTo = home; // Position to move to after homing
            if (int.TryParse(driverProfile.GetValue(DriverId, BacklashProfileName, string.Empty, BacklashDefault), out var backlash))
				Backlash = backlash; // Backlash steps to compensate for
            // Port is taken as stored, without a check; an empty value is replaced by the default
            // only when connecting.
            Port = driverProfile.GetValue(DriverId, PortProfileName, string.Empty, PortDefault);
			if (int.TryParse(driverProfile.GetValue(DriverId, DomainProfileName, string.Empty, DomainDefault), out var dom))
				Domain = dom;
        }

		// Persists current setup data to storage.
		protected override void WriteProfile(Profile driverProfile)
		{
			if (driverProfile == null)
				return;
			driverProfile.DeviceType = StrFocuser;
			// Writes every setting edited in the setup dialog; LastKnownPosition is not among them
			// and is saved only by Move through SetProfileValue.
			driverProfile.WriteValue(DriverId, TraceStateProfileName, IsLogEnabled.ToString());
            driverProfile.WriteValue(DriverId, ScanSerialProfileName, ScanSerial.ToString());			
			driverProfile.WriteValue(DriverId, ScanUSBProfileName, ScanUSB.ToString());			
			driverProfile.WriteValue(DriverId, TempSensorProfileName, TemperatureSensor.ToString());			
			driverProfile.WriteValue(DriverId, HomeModeProfileName, HomeMode.ToString());
			driverProfile.WriteValue(DriverId, HomeToProfileName, HomeTo.ToString());
			driverProfile.WriteValue(DriverId, BacklashProfileName, Backlash.ToString());
			driverProfile.WriteValue(DriverId, PortProfileName, Port);
			driverProfile.WriteValue(DriverId, DomainProfileName, Domain.ToString());
        }
		#endregion

	}
}
