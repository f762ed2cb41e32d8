/*
 * Exposes a USB filter wheel of the older device library through the ASCOM filter wheel interface,
 * with every hardware call going through Wrapper on the integer handle _dev. Connecting opens the
 * wheel named in DeviceName, or the first one listed, and reads each slot's name into _slots. It
 * then shows MovingFilterWheelForm, which drives Homing; only after that does IsConnected turn
 * true, and the interface members that need a wheel check it first. Position reads the status
 * flags before the slot, so a turning wheel reads -1. The trace flag and device name round-trip
 * through the ASCOM profile: ReadProfile runs in the constructor, and WriteProfile runs when the
 * setup view is accepted.
 */
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.UI;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using RendaRix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace ASCOM.LANVENO
{
    /// <summary>
    /// The ASCOM filter wheel driver for a LANVENO wheel of the older device library. Connecting opens
    /// the wheel chosen in the setup view (or the first one found), reads its filters and homes it
    /// behind a progress form.
    /// </summary>
    [Guid("74b5df7a-74ba-4df4-b576-b1fa1846dc37")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FilterWheel : DriverBase, IFilterWheelV2
    {
        protected override AscomDriver AscomDriver => AscomDriver.FilterWheel;
        protected override string LogName => "LANVENO.FilterWheel";
        /// <summary>
        /// Device type the profile is switched to before any read or write, so the keys below are
        /// stored under filter wheels.
        /// </summary>
        private const string StrFilterWheel = "FilterWheel";

        /// <summary>
        /// Key under which both the trace value and the device name are stored.
        /// </summary>
        private const string DriverId = "ASCOM.LANVENO.FilterWheel";
        private const string DriverDescription = "ASCOM Filter Wheel Driver for LANVENO";

        /// <summary>
        /// Stored as text and read back with Convert.ToBoolean, so only "true" or "false", in any
        /// case, parse.
        /// </summary>
        private const string TraceStateProfileName = "Trace Level";
        private const string TraceStateDefault = "false";

        private const string DeviceNameProfileName = "DeviceName";

        /// <summary>
        /// The wheels the driver lists and opens: USB filter wheels.
        /// </summary>
        private const int WheelDomain = (int) Domain.Usb | (int) Device.FilterWheel;

        /// <summary>
        /// Handle from Wrapper.Open; it is -1 whenever no wheel is open, which
        /// DisconnectFilterWheel relies on before closing.
        /// </summary>
        private int _dev = -1;
        /// <summary>
        /// Filled once in the constructor and reported by DriverInfo.
        /// </summary>
        private readonly string _libVersion;
        /// <summary>
        /// Replaced, not cleared, on each connect; its count bounds Position and sizes Names and
        /// FocusOffsets.
        /// </summary>
        private List<FilterSlot> _slots = new List<FilterSlot>();

        public FilterWheel()
        {
            // Points Prelude's log hooks, which are set on the type and not per instance, at this
            // driver; with several instances the last one constructed receives them.
            Prelude.LogError = LogError;
            Prelude.LogErrorMsg = LogError;
            Prelude.LogMessage = LogMessage;
            // Loads the trace flag and DeviceName before anything connects.
            ReadProfile();
            var ver = GetType().Assembly.GetName().Version;
            // A nonzero return from the library means no version could be read, so the text falls
            // back to "unknown".
            _libVersion = Wrapper.GetLibVersion(out var libVer) == 0 ? libVer : "unknown";
            LogMessage($"VERSION: v.{_libVersion} - ({ver})");
        }

        /// <summary>
        /// Runs once per process before the first instance is built; any exception from setting DPI
        /// awareness is swallowed, so driver creation never fails on it.
        /// </summary>
        static FilterWheel()
        {
            try
            {
                Win32.SetProcessDpiAwareness(Win32.PROCESS_DPI_AWARENESS.PROCESS_DPI_UNAWARE);
            }
            catch (Exception) { } // ignore exception
        }

        /// <summary>
        /// One filter of the wheel, by its place on the wheel.
        /// </summary>
        public class FilterSlot
        {
            public FilterSlot(string name) => Name = name;
            public string Name { get; }
        }

        /// <summary>
        /// The wheels attached: device name first, then model.
        /// </summary>
        public static List<(string device, string model)> ListNames
        {
            get
            {
                // Builds a fresh list on every read; when the library cannot build its device
                // list, the result is empty rather than an error.
                var names = new List<(string, string)>();
                if (Wrapper.CreateList(WheelDomain) != 0)
                    return names;
                try
                {
                    // ListFirst and ListNext return 0 while there is an entry, and the first
                    // nonzero return ends the loop, so an empty list adds nothing.
                    for (var r = Wrapper.ListFirst(out _, out var device, out var model); r == 0; r = Wrapper.ListNext(out _, out device, out model))
                        names.Add((device, model));
                }
                finally
                {
                    // Frees the library list even if enumeration throws.
                    Wrapper.DeleteList();
                }
                return names;
            }
        }

        /// <summary>
        /// The device name of the wheel to open; blank takes the first wheel found.
        /// </summary>
        internal string DeviceName { get; set; }

        /// <summary>
        /// The filters of the connected wheel, read on connect.
        /// </summary>
        public IReadOnlyList<FilterSlot> WheelNames => _slots;

        /// <summary>
        /// Set true only at the very end of ConnectFilterWheel, and set false before the handle is
        /// closed on disconnect.
        /// </summary>
        internal bool IsConnected { get; private set; }
        /// <summary>
        /// CallerMemberName puts the calling member's name, such as Names, into the exception.
        /// </summary>
        private void CheckConnected([CallerMemberName] string function = "") { if (!IsConnected) throw new NotConnectedException(function); }

        #region IAscomDevice

        /// <summary>
        /// Shows the WPF setup view modally on a thread of its own and waits for it; OK there hands
        /// the chosen wheel and the trace setting to this driver, which writes them to the profile.
        /// </summary>
        public void SetupDialog()
        {
            try
            {
                WpfThreadedWindow.Start(() => new LanvenoFilterWheelView(this), true, ok => { if (ok) WriteProfile(); });
                // Blocks until the view's thread ends, so SetupDialog returns only after the
                // profile has been written or the view cancelled.
                WpfThreadedWindow.Join();
            }
            catch (Exception ex)
            {
                // Errors from the view are logged, not passed back to the client.
                LogError(ex);
            }
        }

        public ArrayList SupportedActions
        {
            get
            {
                // Always empty, since Action below accepts no names.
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
            // The connection check comes first, so a disconnected caller sees
            // NotConnectedException rather than not-implemented.
            CheckConnected();
            throw new MethodNotImplementedException(nameof(CommandBlind));
        }

        public bool CommandBool(string command, bool raw)
        {
            CheckConnected();
            throw new MethodNotImplementedException(nameof(CommandBool));
        }

        public string CommandString(string command, bool raw)
        {
            CheckConnected();
            throw new MethodNotImplementedException(nameof(CommandString));
        }

        public bool Connected
        {
            get => IsConnected;
            set
            {
                // Setting the same value again does nothing, so a second connect does not reopen
                // and rehome the wheel.
                if (value == IsConnected)
                    return;
                LogMessage($"Set {value}");
                if (value)
                {
                    // IsConnected changes only inside ConnectFilterWheel, and it stays false if
                    // the wheel cannot be opened.
                    Prelude.Try(ConnectFilterWheel, nameof(Connected));
                }
                else
                {
                    // Cleared before closing, so members called during the close already fail the
                    // connection check.
                    IsConnected = false;
                    Prelude.Try(DisconnectFilterWheel, nameof(Connected));
                }
            }
        }

        public string Description
        {
            get
            {
                LogMessage(DriverDescription);
                return DriverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // Shows only major and minor with invariant formatting, followed by the library
                // version text read in the constructor.
                var driverInfo = "Version: " + string.Format(CultureInfo.InvariantCulture, "{0}.{1}", v.Major, v.Minor) + ", libfli: " + _libVersion;
                LogMessage(driverInfo);
                return driverInfo;
            }
        }

        public string DriverVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", v.Major, v.Minor);
            }
        }

        public short InterfaceVersion => 2;

        public string Name => "LANVENO.FilterWheel";

        #endregion

        #region IFilterWheelV2

        public string[] Names
        {
            get
            {
                CheckConnected();
                // Order follows the slot index, as read on connect.
                return _slots.Select(s => s.Name).ToArray();
            }
        }

        /// <summary>
        /// The wheel holds no focus offsets: each filter's is 0.
        /// </summary>
        public int[] FocusOffsets
        {
            get
            {
                CheckConnected();
                // A new zero-filled array on each call, with one entry per slot.
                return new int[_slots.Count];
            }
        }

        /// <summary>
        /// The filter in the light path, -1 while the wheel turns; setting it starts the turn and
        /// returns at once.
        /// </summary>
        public short Position
        {
            get
            {
                CheckConnected();
                // Status is read first, and a moving wheel returns -1 without asking for the
                // position; a failed status or position read throws DriverException.
                var (status, hr) = CheckStatus();
                if (hr != 0)
                    throw new DriverException("Filter wheel status not available");
                if ((status & LanvenoFilterWheelStatus.MovingMask) != 0)
                    return -1;
                if (Wrapper.GetFilterPos(_dev, out var position) != 0)
                    throw new DriverException("Filter wheel position not available");
                LogMessage($"{position}");
                return (short) position;
            }
            set
            {
                LogMessage($"Set {value}");
                CheckConnected();
                // Accepts 0 to Count-1: with 5 filters, 4 is the last valid slot and 5 throws
                // InvalidValueException.
                if (value < 0 || value >= _slots.Count)
                    throw new InvalidValueException(nameof(Position), value.ToString(), $"0 to {_slots.Count - 1}");
                // Only starts the move; a client polls Position until it stops returning -1.
                Wrapper.HandleError(Wrapper.SetFilterPos(_dev, value), true);
            }
        }

        #endregion

        private (LanvenoFilterWheelStatus status, int hr) CheckStatus([CallerMemberName] string function = "")
        {
            // Logs any nonzero hr together with the caller's name; the caller decides whether to
            // throw.
            var (status, hr) = Wrapper.GetDeviceStatus(_dev);
            if (hr != 0)
                LogError($"{function}.LANVENOGetDeviceStatus({_dev}) = {hr}", null);
            return ((LanvenoFilterWheelStatus) status, hr);
        }

        private void ConnectFilterWheel()
        {
            LogMessage("Connect to device...");
            // Closes any handle left open before opening again, so a reconnect never leaks the
            // previous handle.
            DisconnectFilterWheel();
            if (DeviceName.IsNullOrWhiteSpace())
                DeviceName = ListNames.FirstOrDefault().device;
            if (DeviceName.IsNullOrWhiteSpace() || Wrapper.Open(out _dev, DeviceName, WheelDomain) != 0)
            {
                // On failure the handle is reset to -1 and the method returns without setting
                // IsConnected.
                _dev = -1;
                LogError($"Could not connect to filter wheel '{DeviceName}'", null);
                return;
            }
            // Selects the physical wheel on the device before counting its filters.
            Wrapper.HandleError(Wrapper.SetActiveWheel(_dev, FilterWheelDevice.LANVENO_FILTER_WHEEL_PHYSICAL), true);
            Wrapper.HandleError(Wrapper.GetFilterCount(_dev, out var count), true);
            // A new list, so Names never mixes in slots from a wheel connected earlier.
            _slots = new List<FilterSlot>();
            for (var i = 0; i < count; i++)
            {
                Wrapper.HandleError(Wrapper.GetFilterName(_dev, i, out var name), true);
                _slots.Add(new FilterSlot(name));
            }
            LogMessage($"{DeviceName}: {string.Join(", ", _slots.Select(s => s.Name))}");

            // The form runs Homing while it is shown and closes when the wheel is home.
            LogMessage("Homing the filter wheel...");
            try
            {
                // ShowDialog blocks until the form closes, and the form is disposed at the end of
                // the try block.
                using var form = new MovingFilterWheelForm(this);
                form.ShowDialog();
            }
            catch (Exception ex)
            {
                // A homing error is only logged; the driver still reports connected afterwards.
                LogError(ex);
            }
            IsConnected = true;
        }

        private void DisconnectFilterWheel()
        {
            // A negative handle means no device is open.
            if (_dev >= 0)
                Wrapper.Close(_dev);
            // Always reset, even when it was already -1.
            _dev = -1;
        }

        /// <summary>
        /// Sends the wheel home and waits, reporting, until it stops turning or ct is cancelled.
        /// </summary>
        internal void Homing(Action<string> report, CancellationToken ct)
        {
            // The lock is held only around the home command, not while polling.
            Wrapper.LockDevice(_dev);
            var hr = Wrapper.HomeDevice(_dev);
            Wrapper.UnlockDevice(_dev);
            // Seeded with MovingMask so the loop polls at least once after a successful home
            // command.
            var status = LanvenoFilterWheelStatus.MovingMask;
            // Ends when a status read fails, the wheel stops, or ct is cancelled; cancellation
            // leaves hr at 0, so it still reports "Done...".
            while (hr == 0 && (status & LanvenoFilterWheelStatus.MovingMask) != 0 && !ct.IsCancellationRequested)
            {
                // Polls four times a second.
                Thread.Sleep(250);
                (status, hr) = CheckStatus();
                // The return code of the position read is ignored; the value is used only in the
                // progress text.
                Wrapper.GetFilterPos(_dev, out var position);
                report?.Invoke($"Homing, at filter {position}");
            }
            report?.Invoke(hr == 0 ? "Done..." : "Homing failed");
        }

        #region Profile

        protected override void ReadProfile(Profile driverProfile)
        {
            if (driverProfile == null)
                return;
            // Profile keys are kept per device type, so the type is set before reading.
            driverProfile.DeviceType = StrFilterWheel;
            // A stored value that is neither true nor false makes Convert.ToBoolean throw
            // FormatException.
            IsLogEnabled = Convert.ToBoolean(driverProfile.GetValue(DriverId, TraceStateProfileName, string.Empty, TraceStateDefault));
            // Blank when never set, which makes ConnectFilterWheel pick the first wheel.
            DeviceName = driverProfile.GetValue(DriverId, DeviceNameProfileName, string.Empty, string.Empty);
        }

        protected override void WriteProfile(Profile driverProfile)
        {
            if (driverProfile == null)
                return;
            driverProfile.DeviceType = StrFilterWheel;
            driverProfile.WriteValue(DriverId, TraceStateProfileName, IsLogEnabled.ToString());
            // Writes DeviceName as it stands, including a name filled in by a connect that chose
            // the first wheel.
            driverProfile.WriteValue(DriverId, DeviceNameProfileName, DeviceName);
        }

        #endregion
    }
}
