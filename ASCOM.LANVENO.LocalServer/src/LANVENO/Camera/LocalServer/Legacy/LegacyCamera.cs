/*
 * Exposes a LANVENO camera to ASCOM clients over COM as a local-server camera driver. Its camera
 * properties and methods become calls on RendaRix.Wrapper or return fixed values. Settings are
 * loaded from the ASCOM profile in the constructor and saved after setup, on the first automatic
 * device choice and on disconnection, while device names are enumerated once into static lists.
 * Connecting opens one shared device handle and caches sensor bounds, readout modes, pixel size
 * and the temperature setpoint, and most members refuse to run until then. StartExposure checks
 * the frame geometry on the caller's thread, then runs ExposeFrame's state machine on a
 * long-running task. That task can flood and flush the sensor, polls until the exposure ends and
 * reads rows into a buffer that ImageArray exposes, sharing plain state and readiness fields with
 * the COM-facing members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;
using ASCOM.LocalServer;
using ASCOM.Utilities;
using RendaRix;
using ASCOM.LANVENO.LocalServer.Camera;
using ASCOM.LANVENO.Camera.LocalServer.Legacy.UI;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Windows;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Camera.LocalServer.Legacy
{
    /// <summary>
    /// Registered for COM under the ProgId shown. With ClassInterfaceType.None, clients reach it
    /// only through the implemented interfaces. The device handle _dev and the enumeration lists
    /// are static, so every instance in the process shares them.
    /// </summary>
    [ComVisible(true)]
    [Guid("08072d49-1b60-4be0-b8b1-435dcc85aae9")]
    [ProgId("ASCOM.LANVENO.LocalServer.LegacyCamera")]
    [ServedClassName("ASCOM Camera Driver for LANVENO Legacy LocalServer")]
    [ClassInterface(ClassInterfaceType.None)]
    public unsafe class LegacyCamera : ReferenceCountedObjectBase, ICameraV4, ICameraV2, ILanvenoAscomCamera
    {
        #region Constants & Static

        // Registry Inno Setup Item Guids
        private const string StrRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{CF8C5275-7D78-4481-A67D-1A220539C22B}_is1";
        /// <summary>
        /// Uninstall key written by the installer. The constructor tries the native path first and
        /// falls back to this WOW6432Node copy, reading InstallLocation into ShutterPath.
        /// </summary>
        private const string StrRegKeyWow64 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{CF8C5275-7D78-4481-A67D-1A220539C22B}_is1";

        /// <summary>
        /// Message passed to Ext.TryC around the calls inside the acquisition loop that are wrapped
        /// rather than checked with CheckResult.
        /// </summary>
        private const string MessageFailed = "Failed";

        // Profile Constants

        internal const string LanvenoDeviceProfileName = @"DeviceName";
        /// <summary>
        /// An empty default means no device is remembered, so the first Connected = true picks the
        /// first enumerated device and saves that choice.
        /// </summary>
        internal const string LanvenoDeviceDefault = "";
        internal const string TraceStateProfileName = "TraceLevel";
        /// <summary>
        /// Stored as text and parsed with Convert.ToBoolean in ReadProfile, so the default has to
        /// stay a literal true or false.
        /// </summary>
        internal const string TraceStateDefault = "false";

        /// <summary>
        /// Width and height are saved to and restored from the profile, but GetSensorBounds
        /// overwrites both from the device on each connection.
        /// </summary>
        internal const string LanvenoCameraWidth = "CameraWidth";
        internal const string LanvenoCameraHeight = "CameraHeight";
        internal const string ModeIndexProfileName = "ModeIndex";
        /// <summary>
        /// This profile flag decides which setter can choose the readout mode: ReadoutMode's setter
        /// refuses while it is true, and FastReadout refuses while it is false.
        /// </summary>
        internal const string CanFastReadoutProfileName = "CanFastReadout";
        /// <summary>
        /// The three Rbi settings drive the flood and flush cycles in ExposeFrame. They take effect
        /// only when UseRbi is true and RbiFlushes is above zero.
        /// </summary>
        internal const string UseRbiProfileName = "UseRbi";
        internal const string RbiFlushesProfileName = "RbiFlushes";
        internal const string RbiExposureProfileName = "RbiExposure";

        /// <summary>
        /// Set by the constructor from the installer's InstallLocation value and cleared on each
        /// construction, so a missing key leaves it empty.
        /// </summary>
        internal static string ShutterPath = string.Empty;
        /// <summary>
        /// Read and saved through the profile; ReadProfile falls back to true when the stored value
        /// is blank.
        /// </summary>
        internal static string StartShutterOnCameraConnectedProfileName = "StartShutterOnConnect";
        internal static bool StartShutterOnCameraConnected = true;

        /// <summary>
        /// Profile key under which every setting is stored. ReadProfile and WriteProfile both use
        /// it, so renaming it loses saved settings.
        /// </summary>
        internal static string DriverId = "ASCOM.LANVENO.Camera";
        internal static string DriverDescription = "ASCOM Camera Driver for LANVENO";

        /// <summary>
        /// Indexes into ActualReadoutModes that UpdateReadoutMode(bool) picks for FastReadout true
        /// and false. They only matter when the device reports more than one mode.
        /// </summary>
        internal const string LanvenoSlowModeIndex = "SlowModeIndex";
        internal const string LanvenoFastModeIndex = "FastModeIndex";

        /// <summary>
        /// Light frame counter saved in the profile, so the count carries over between sessions.
        /// </summary>
        internal const string StrLightFramesCount = "LightFramesCount";

        /// <summary>
        /// Steps of the loop in ExposeFrame. Flood and RbiFlush start a preparatory exposure,
        /// Exposure starts the requested one, and Exposing polls until the device finishes.
        /// Download reads rows and chooses the next step, and Done ends the loop.
        /// </summary>
        private enum AcquisitionState
        {
            Flood,
            Exposure,
            Done,
            Exposing,
            RbiFlush,
            Download
        }

        /// <summary>
        /// File names of the devices found by EnumerateCameras, kept in step with ListDomain by
        /// index. Being static, the constructor enumerates only while this list is empty, so later
        /// instances reuse it.
        /// </summary>
        internal static readonly List<string> ListName = new List<string>();
        /// <summary>
        /// Enumeration domain of the entry in ListName at the same index.
        /// </summary>
        private static readonly List<int> ListDomain = new List<int>();

        /// <summary>
        /// Created in the constructor and set to null by Dispose. After that, LogMessage and
        /// LogError skip through their null-conditional calls.
        /// </summary>
        internal TraceLogger Log;

        /// <summary>
        /// Fixed sensor figures reported by FullWellCapacity and ElectronsPerADU; nothing is read
        /// from the device for them.
        /// </summary>
        private const double FullWell = 89000;
        private const double ElectronsADU = 1.5;

        /// <summary>
        /// Light frame durations must lie between 0 and 3600 seconds inclusive. DoExposure applies
        /// this range only to light frames.
        /// </summary>
        private const double MinExposure = 0;
        private const double MaxExposure = 3600;

        /// <summary>
        /// Reported as ExposureResolution. DoExposure rounds durations to whole milliseconds, which
        /// matches this step.
        /// </summary>
        private const double MinExposureResolution = .001;

        /// <summary>
        /// Constant, so CanGetCoolerPower and CanSetCCDTemperature are always true and the cooler
        /// capability checks always pass.
        /// </summary>
        private const bool HasCooler = true;

        #endregion

        #region Variables

        /// <summary>
        /// Maps action names to their handlers. It is filled in the constructor and read by Action
        /// and SupportedActions, using the default string comparer, so names are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Func<string, string>> _actions = new Dictionary<string, Func<string, string>>();

        /// <summary>
        /// Handle returned by RendaRix.Wrapper.Open, with -1 meaning no open device. Being static,
        /// all instances in the process share it, and IsConnected checks it.
        /// </summary>
        private static int _dev = -1;
        /// <summary>
        /// Sensor size in pixels, taken from GetSensorBounds. CameraXSize and CameraYSize report
        /// it, and DoExposure uses it to bound the subframe.
        /// </summary>
        private static uint _ccdWidth = 1;
        private static uint _ccdHeight = 1;

        /// <summary>
        ///  Device Name
        /// </summary>
        public static string DeviceNameS { get; set; } = "";

        /// <summary>
        /// Gives other classes in the assembly the shared handle; it is -1 when nothing is open.
        /// </summary>
        internal static int Handle => _dev;

        /// <summary>
        /// Mode names in device index order, filled by GetModes on connection. A name's position in
        /// this list is the index passed to SetCameraMode.
        /// </summary>
        internal ArrayList ActualReadoutModes { get; } = new ArrayList();

        /// <summary>
        /// Set only after a successful Open. IsConnected needs both this flag and a non-negative
        /// handle.
        /// </summary>
        private bool _connectedState;
        private bool _disposed;
        /// <summary>
        /// Chosen through the EnableFullSensor action. When true, GetSensorBounds measures from the
        /// sensor origin instead of the visible window.
        /// </summary>
        private bool _useFullSensor;

        private bool _downloadingFrame;
        /// <summary>
        /// Written both by the COM-facing members and by the exposure task. ExposeFrame sets it to
        /// idle whenever it returns.
        /// </summary>
        private CameraStates _cameraState = CameraStates.cameraIdle;
        private bool _hasShutter;
        private bool _keepShutterOpened;
        /// <summary>
        /// True only after a finished frame that was not discarded, or after StopExposure. It gates
        /// ImageArray, ImageArrayVariant, LastExposureDuration and LastExposureStartTime.
        /// </summary>
        private bool _imageReady;
        /// <summary>
        /// Volatile because AbortExposure sets it on the caller's thread while the exposure task
        /// reads it at the end to decide whether the frame is reported ready.
        /// </summary>
        private volatile bool _discardFrame;
        private bool _fastReadout;
        /// <summary>
        /// Set by DoExposure only when a shutter is configured and not held open; it is then true
        /// for non-light requests.
        /// </summary>
        private bool _darkFrame;

        private double _lastExposureDuration;
        /// <summary>
        /// UTC text stamped by ExposeFrame when the requested exposure starts.
        /// LastExposureStartTime reports _exposureStartTime instead.
        /// </summary>
        private string _lastExposureStartTime;

        /// <summary>
        /// Binning factors for each axis, from 1 to 8. They change through UpdateBinning, which
        /// also rescales the subframe.
        /// </summary>
        private short _binX = 1;
        private short _binY = 1;

        /// <summary>
        /// Local time of the last exposure request. PercentCompleted uses it, and
        /// LastExposureStartTime converts it to UTC.
        /// </summary>
        private DateTime _exposureStartTime = DateTime.MinValue;

        private string _lastError = string.Empty;

        /// <summary>
        /// Pixel size in microns, replaced with the device's values on connection.
        /// </summary>
        private double _pixelSizeX = 11;
        private double _pixelSizeY = 11;
        /// <summary>
        /// Subframe width and height. GetSensorBounds resets them to the sensor size, and
        /// DoExposure checks them against the sensor before each exposure.
        /// </summary>
        private uint _cameraNumX = 1;
        private uint _cameraNumY = 1;

        /// <summary>
        /// Readout mode chosen through ReadoutMode. Connection sets it to -1 meaning not yet
        /// chosen, and the getter then reports 0.
        /// </summary>
        private short _readoutMode = -1;

        private const bool _canPulseGuide = false;
        /// <summary>
        /// Highest binning accepted by BinX, BinY and DoExposure.
        /// </summary>
        private const short _maxBinX = 8;
        private const short _maxBinY = 8;
        private const short bayerOffsetX = 0;
        private const short bayerOffsetY = 0;
        private const int maxADU = 65535;
        private const SensorType sensorType = SensorType.Monochrome;

        /// <summary>
        /// Because asymmetric binning is allowed, UpdateBinning changes one axis without copying
        /// the factor to the other.
        /// </summary>
        private const bool canAsymmetricBin = true;
        private const bool canAbortExposure = true;
        private const bool omitOddBins = true;

        private double _exposureDuration;
        private bool _coolerOn;
        private bool _canFastReadout;
        private double _coolerPower;

        /// <summary>
        /// Raw 16-bit pixels read from the device row by row, width × height values in row order.
        /// </summary>
        private ushort[] _buffer;
        /// <summary>
        /// Image returned by ImageArray, indexed [x, y].
        /// </summary>
        private int[,] _finalImageArray;
        /// <summary>
        /// Rebuilt from _finalImageArray on every ImageArrayVariant read.
        /// </summary>
        private object[,] _imageArrayVariant;

        /// <summary>
        /// Subframe origin in binned pixels. ExposeFrame multiplies it by the bin factor to get
        /// sensor pixels.
        /// </summary>
        private uint _cameraStartX;
        private uint _cameraStartY;
        /// <summary>
        /// Offset of the visible area on the sensor. It is added to every SetImageArea call, so a
        /// subframe at 0,0 begins at the visible window's corner.
        /// </summary>
        private uint _cameraLeft;
        private uint _cameraTop;

        /// <summary>
        /// Target temperature in degrees C. It is taken from the CCD reading on connection, kept
        /// while the cooler is off and sent when the cooler is turned on.
        /// </summary>
        private double _setPointTemperature;

        #endregion

        #region Properties

        public TraceLogger LogFile => Log;

        public LanvenoLogLevel LogLevel { get; set; }

        public string DeviceName { get; set; }

        public string DeviceSerialNo { get; private set; }

        /// <summary>
        /// Reads and writes the logger's own flag. ReadProfile sets it from the profile and
        /// WriteProfile saves it.
        /// </summary>
        public bool IsLogEnabled
        {
            get { return Log.Enabled; }
            set { Log.Enabled = value; }
        }

        public bool UseRbi { get; set; }

        public int RbiFlushes { get; set; }

        public int RbiExposure { get; set; }

        public int ModeIndex { get; set; }

        /// <summary>
        /// True when GetModes found two or more modes. FastReadout and ReadoutMode throw
        /// PropertyNotImplementedException otherwise.
        /// </summary>
        public bool MultipleModes => ActualReadoutModes.Count > 1;

        public int SlowModeIndex { get; set; }

        public int FastModeIndex { get; set; }

        /// <summary>
        /// Read from the profile, raised by StartExposure for each light request and written back
        /// by WriteProfile.
        /// </summary>
        public int LightFramesCount { get; private set; }

        /// <summary>
        /// Both parts are tested because the handle is static and disconnection clears it before it
        /// clears _connectedState.
        /// </summary>
        public bool IsConnected => _connectedState && _dev >= 0;

        public ArrayList SupportedActions
        {
            get
            {
                // Built from the dictionary keys on each read and returned as a new list, so
                // callers cannot change _actions through it.
                var actions = _actions.Keys.ToList();
                LogMessage(string.Join(",", actions), nameof(SupportedActions), LanvenoLogLevel.Information);
                return new ArrayList(actions);
            }
        }

        private static string ToSetString<T>(T value) => $"Set {value}";

        private static string ToRetString<T>(T value) => $"Return {value}";

        /// <summary>
        /// Masks with 0xFFFE, which clears the lowest bit and every bit above 15. So 101 gives 100,
        /// 70000 gives 4464 and -1 gives 65534. StartX and StartY pass through it.
        /// </summary>
        private static int ClipSize(int value) => value & 0xFFFE;

        /// <summary>
        /// Runs once before the first instance is created, so DPI awareness and themes are set
        /// before any setup window can open.
        /// </summary>
        static LegacyCamera()
        {
            Common.SetDpiAware();
            Common.LoadThemes();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Order matters: the logger must exist before ReadProfile sets IsLogEnabled. A bad profile
        /// value throws out of ReadProfile and so out of the constructor.
        /// </summary>
        public LegacyCamera()
        {
            Log = new TraceLogger("", "LANVENO");

            //Actions
            _actions["SetShutter"] = FuncSetShutter;
            // Each handler receives the raw parameter string; Action routes to them by exact name.
            _actions["EnableFullSensor"] = FuncEnableFullSensor;
            _actions["GetSensorLeft"] = FuncGetSensorLeft;
            _actions["GetSensorTop"] = FuncGetSensorTop;

            DeviceName = string.Empty;
            DeviceSerialNo = string.Empty;

            // Read and retrieve all device properties
            ReadProfile();

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'EnumerateCameras(int)' is unsupported on: 'linux'

            // ListName is static, so devices are enumerated only while it is empty.
            if (ListName.Count < 1)
            {
                GetDevices();
            }
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'EnumerateCameras(int)' is unsupported on: 'linux'

            Version assemblyVersion = GetType().Assembly.GetName().Version;
            // The library version is only logged; a non-zero result shows as unknown instead of
            // stopping construction.
            var res = RendaRix.Wrapper.GetLibVersion(out string libVer);
            var version = res == 0 ? libVer : "unknown";

            LogMessage($"VERSION: v.{version} - ({assemblyVersion})", ".ctor", LanvenoLogLevel.Information);
            LogMessage("Starting initialization", ".ctor", LanvenoLogLevel.Information);

            // The instance starts disconnected. The static handle is not reset here, so it keeps
            // whatever an earlier instance left.
            _connectedState = false;
            _cameraLeft = 0;
            _cameraTop = 0;

            LogMessage("Completed initialization", ".ctor", LanvenoLogLevel.Information);

            // Cleared first so that a missing registry key leaves the path empty instead of
            // keeping a previous value.
            ShutterPath = string.Empty;
            Ext.Try(() =>
            {
                // The native path is tried first, and the WOW6432Node path covers an installer
                // that wrote under the 32-bit view. If neither key exists, the lookup ends without
                // error.
                var key = Registry.LocalMachine.OpenSubKey(StrRegKey) ?? Registry.LocalMachine.OpenSubKey(StrRegKeyWow64);
                if (key == null) { return; }

                key.GetValue("InstallLocation")
                    .Do(x => ShutterPath = x.ToString());
            },
            ex => System.Windows.Forms.MessageBox.Show(@"Camera exception: " + ex.Message));
        }

        #endregion

        #region LocalServer constructor

        public void CreateAndConnectToServer(bool showWindow)
        {
        }

        #endregion

        #region Server Actions

        /// <summary>
        /// Saves the profile only when the dialog reports acceptance. Any exception from the dialog
        /// or the save is logged and not passed to the caller.
        /// </summary>
        public void SetupDialog()
        {
            try
            {
                if (WpfSetupDialogHost.ShowLegacy(this))
                {
                    LogMessage("WriteProfile after SetupDialog", "SetupDialog", LanvenoLogLevel.Information);
                    WriteProfile();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }
        private Window StartSettingsDialog()
        {
            return new LanvenoLegacyCameraView(this);
        }

        /// <summary>
        /// A blank name, an unknown name or a null handler all end in
        /// MethodNotImplementedException. Only the four names registered in the constructor reach a
        /// handler.
        /// </summary>
        public string Action(string actionName, string actionParameters)
        {
            if (!string.IsNullOrWhiteSpace(actionName) && _actions.TryGetValue(actionName, out Func<string, string> func) && func != null)
            {
                return func(actionParameters);
            }

            LogMessage($"Action {actionName}, parameters {actionParameters} not implemented", "Action", LanvenoLogLevel.Information);
            throw new MethodNotImplementedException($"Action-{actionName}");
        }
        /// <summary>
        /// Returns the visible-area offsets set by GetSensorBounds as decimal text; both are 0
        /// while the full sensor is in use.
        /// </summary>
        private string FuncGetSensorTop(string actionParameters) => _cameraTop.ToString();

        private string FuncGetSensorLeft(string actionParameters) => _cameraLeft.ToString();

        /// <summary>
        /// Accepts enable or disable in any letter case, then recomputes the bounds, which also
        /// resets NumX and NumY to the new size. Any other text throws.
        /// </summary>
        private string FuncEnableFullSensor(string actionParameters)
        {
            switch (actionParameters.ToLower(CultureInfo.CurrentCulture))
            {
                case "enable":
                    _useFullSensor = true;
                    break;
                case "disable":
                    _useFullSensor = false;
                    break;
                default:
                    LogMessage($"Action EnableFullSensor, parameters {actionParameters} is not implemented", "FuncEnableFullSensor", LanvenoLogLevel.Information);
                    throw new MethodNotImplementedException("Action-EnableFullSensor");
            }

            GetSensorBounds();
            return string.Empty;
        }

        /// <summary>
        /// Maps open or close, in any case, to a Shutter value and sends it at once. A negative
        /// result from ControlShutter is raised as an exception by CheckResult.
        /// </summary>
        private string FuncSetShutter(string actionParameters)
        {
            Shutter shutter;
            switch (actionParameters.ToLower(CultureInfo.CurrentCulture))
            {
                case "open":
                    shutter = Shutter.Open;
                    break;
                case "close":
                    shutter = Shutter.Close;
                    break;
                default:
                    LogMessage($"Action SetShutter, parameters {actionParameters} is not implemented", "FuncSetShutter", LanvenoLogLevel.Information);
                    throw new MethodNotImplementedException("Action-SetShutter");
            }

            CheckResult(RendaRix.Wrapper.ControlShutter(_dev, shutter), "ControlShutter");
            return string.Empty;
        }

        /// <summary>
        /// There is no raw command channel: all three Command methods throw
        /// MethodNotImplementedException.
        /// </summary>
        public void CommandBlind(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandString");
        }

        /// <summary>
        /// The logger is disabled and the field set to null, so later LogMessage and LogError
        /// calls, and a second Dispose, do nothing. _disposed stops Connected from changing state.
        /// </summary>
        public void Dispose()
        {
            if (Log != null) Log.Enabled = false;
            Dispose(ref Log);
            _disposed = true;
        }

        /// <summary>
        /// Disposes the referenced field and sets it to its default, so a reference-typed field
        /// ends up null and a second call does nothing.
        /// </summary>
        private static void Dispose<T>(ref T disposable) where T : IDisposable
        {
            disposable?.Dispose();
            disposable = default(T);
        }

        #endregion

        #region Server Properties

        public bool Connected
        {
            get
            {
                LogMessage(ToRetString(IsConnected), "Connected", LanvenoLogLevel.Information);
                return IsConnected;
            }
            set
            {
                // A request for the current state, or any request after Dispose, is ignored. The
                // same test runs again inside the try after logging.
                if ((value == IsConnected) || _disposed) { return; }

                try
                {
                    LogMessage($"Set {value}", "Connected", LanvenoLogLevel.Information);
                    if (value == IsConnected) { return; }

                    bool selectDevice;
                    if (value)
                    {
                        // With no enumerated devices, connecting returns without error and
                        // Connected stays false.
                        if (ListName.Count < 1)
                        {
                            return;
                        }

                        // If no device is yet selected at the first connection, select the first one
                        selectDevice = false;
                        // Only a blank name triggers automatic selection; a saved name is opened
                        // as is, whether or not it is in the current list.
                        if (DeviceName.IsNullOrWhiteSpace())
                        {
                            selectDevice = true;
                        }

                        if (selectDevice)
                        {
                            // Select the first device (index 0)
                            DeviceName = ListName[0];
                            LogMessage($"Selected device '{DeviceName}'", "Connected", LanvenoLogLevel.Information);
                            // Save the default selection for next time  
                            WriteProfile();
                        }

                        // Connection needs both a non-negative return and a non-negative handle,
                        // since the out parameter always assigns _dev.
                        if (RendaRix.Wrapper.Open(out _dev, DeviceName, 0x100 | 0x2) >= 0 && _dev >= 0)
                        {
                            // Set before the remaining steps because CCDTemperature, used below to
                            // seed the setpoint, goes through CheckConnected.
                            _connectedState = true;

                            string serialNumber = default;
                            RendaRix.Wrapper.GetSerialString(_dev, out serialNumber);
                            DeviceSerialNo = serialNumber;

                            LogMessage($"Connecting to Device '{DeviceName}', s/n={serialNumber}", "Connected", LanvenoLogLevel.Information);
                            // Must follow Open because it queries the visible area through the new
                            // handle. It also resets the subframe to the whole visible area.
                            GetSensorBounds();

                            // Rebuilds ActualReadoutModes for this device; MultipleModes,
                            // FastReadout and ReadoutMode all depend on it.
                            Ext.Try(GetModes, null, null);

                            // No mode has been chosen through ReadoutMode yet on this connection.
                            _readoutMode = -1;

                            // Set the pixel size property 
                            CheckResult(RendaRix.Wrapper.GetPixelSize(_dev, out _pixelSizeX, out _pixelSizeY), "GetPixelSize");
                            // Size is in meters, convert to microns
                            _pixelSizeX = Math.Round(_pixelSizeX * 1e6, 2);
                            // The device gives meters and the driver reports microns rounded to
                            // two decimals, so 9e-6 becomes 9 and 5.4e-6 becomes 5.4.
                            _pixelSizeY = Math.Round(_pixelSizeY * 1e6, 2);

                            // Starting the setpoint at the current reading means turning the
                            // cooler on without a new target holds the present temperature.
                            _setPointTemperature = CCDTemperature;

                            LogMessage($"Shutter: {_hasShutter}", "Connected", LanvenoLogLevel.Information);
                            // A shutter configured to stay open is opened as soon as the device
                            // connects.
                            if (_hasShutter && _keepShutterOpened)
                            {
                                RendaRix.Wrapper.ControlShutter(_dev, Shutter.Open);
                            }
                        }
                        else
                        {
                            _connectedState = false;
                            LogMessage($"Connecting to Device {DeviceName} failed!", "Connected", LanvenoLogLevel.Information);
                        }
                    }
                    else
                    {
                        // Save the last LANVENO used for next time       
                        WriteProfile();

                        // The handle is copied and the static field cleared first, so IsConnected
                        // turns false before the close calls while the local copy still reaches
                        // the device.
                        var dev = _dev;
                        _dev = -1;
                        // A negative handle means there is nothing to close, so only a log entry
                        // is written.
                        if (dev < 0)
                        {
                            LogMessage($"Disconnecting from Device - invalid DeviceID {dev}", "Connected", LanvenoLogLevel.Information);
                            return;
                        }
                        try
                        {
                            _connectedState = false;
                        }
                        catch (Exception ex1)
                        {
                            LogError("Shutter client close exception", ex1);
                        }

                        try
                        {
                            // The shutter close is sent whether or not a shutter is configured. A
                            // failure is logged and does not stop the device close.
                            CheckResult(RendaRix.Wrapper.ControlShutter(dev, Shutter.Close), "ControlShutter");
                        }
                        catch (Exception ex2)
                        {
                            LogError("Shutter close exception", ex2);
                        }

                        // A failed close is only logged; the driver already counts as
                        // disconnected.
                        if (RendaRix.Wrapper.Close(dev) >= 0)
                        {
                            LogMessage($"Disconnecting from Device '{DeviceName}'", "Connected", LanvenoLogLevel.Information);
                        }
                        else
                        {
                            LogMessage($"Disconnecting from Device '{DeviceName}' failed!", "Connected", LanvenoLogLevel.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure in either direction is logged and not rethrown, so clients
                    // must read Connected to learn the outcome.
                    LogError(MessageFailed, ex);
                }
            }
        }

        /// <summary>
        /// Connect and Disconnect finish synchronously through the setter, which is why Connecting
        /// is always false.
        /// </summary>
        public void Connect() => Connected = true;
        public void Disconnect() => Connected = false;

        public bool Connecting => false;

        /// <summary>
        /// Reports the cached camera state without a connection check, together with a timestamp
        /// taken at the time of the read.
        /// </summary>
        public IStateValueCollection DeviceState => new StateValueCollection(new List<IStateValue>
        {
            new StateValue(nameof(CameraState), _cameraState), new StateValue(DateTime.Now)
        });

        /// <summary>
        /// Offset and sub-exposure members are not supported; Offsets returns an empty list instead
        /// of throwing.
        /// </summary>
        public int Offset
        {
            get { throw new PropertyNotImplementedException(nameof(Offset), false); }
            set { throw new PropertyNotImplementedException(nameof(Offset), true); }
        }
        public int OffsetMax => throw new PropertyNotImplementedException(nameof(OffsetMax), false);
        public int OffsetMin => throw new PropertyNotImplementedException(nameof(OffsetMin), false);
        public ArrayList Offsets => new ArrayList();

        public double SubExposureDuration
        {
            get { throw new PropertyNotImplementedException(nameof(SubExposureDuration), false); }
            set { throw new PropertyNotImplementedException(nameof(SubExposureDuration), true); }
        }

        /// <summary>
        /// Sets the sensor size, the subframe size and the visible-area offset together from one
        /// GetVisibleArea call, so all three always match the current full-sensor choice.
        /// </summary>
        private void GetSensorBounds()
        {
            // Get the camera's maximum dimensions.
            RendaRix.Wrapper.HandleError(
                RendaRix.Wrapper.GetVisibleArea(_dev, out int ul_x, out int ul_y, out int lr_x, out int lr_y), false);
            // For example, a visible area from (10, 5) to (4010, 2005) gives 4000 × 2000 with left
            // 10 and top 5. With the full sensor it gives 4010 × 2005 from the origin.
            if (_useFullSensor)
            {
                _ccdWidth = _cameraNumX = (uint)lr_x;
                _ccdHeight = _cameraNumY = (uint)lr_y;
                _cameraLeft = 0;
                _cameraTop = 0;
            }
            else
            {
                _ccdWidth = _cameraNumX = (uint)(lr_x - ul_x);
                _ccdHeight = _cameraNumY = (uint)(lr_y - ul_y);
                _cameraLeft = (uint)ul_x;
                _cameraTop = (uint)ul_y;
            }

            LogMessage("Visible area: (" + ul_x.ToString() + ", " + ul_y.ToString() + ") - (" + lr_x.ToString() + ", " + lr_y.ToString() + "), W = " + _ccdWidth.ToString() + ", H = " + _ccdHeight.ToString(), "GetSensorBounds", LanvenoLogLevel.Information);
        }

        /// <summary>
        /// Asks for mode names at index 0, 1, 2 and so on until a call returns non-zero, so the
        /// list holds the unbroken run of indexes the device reports.
        /// </summary>
        private void GetModes()
        {
            ActualReadoutModes.Clear();
            // The list was cleared just above, so reconnecting does not add duplicate entries.
            for (var i = 0; ; i++)
            {
                var (ret, name, _) = RendaRix.Wrapper.GetCameraModeString(_dev, i);
                if (ret != 0) { break; }
                ActualReadoutModes.Add(name);
            }

            LogMessage("Camera modes list:", "GetModes", LanvenoLogLevel.Information);
            for (var i = 0; i < ActualReadoutModes.Count; i++)
            {
                LogMessage($"   camera mode {i}: '{ActualReadoutModes[i]}'", "GetModes", LanvenoLogLevel.Information);
            }
        }

        /// <summary>
        /// Needs a connection. The result joins name and serial with a colon, the same form that is
        /// saved in the profile.
        /// </summary>
        public string Description
        {
            get
            {
                CheckConnected("read", nameof(Description));

                var description = DeviceName + ":" + DeviceSerialNo;
                LogMessage(description, nameof(Description), LanvenoLogLevel.Information);
                return description;
            }
        }

        /// <summary>
        /// Shows only Major.Minor of the executing assembly and, unlike DriverVersion, needs a
        /// connection.
        /// </summary>
        public string DriverInfo
        {
            get
            {
                CheckConnected(nameof(DriverInfo), nameof(DriverInfo));
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                var driverInfo = DriverDescription + ". Version: " + string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                LogMessage(driverInfo, nameof(DriverInfo), LanvenoLogLevel.Information);
                return driverInfo;
            }
        }

        public string DriverVersion
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                string driverVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                LogMessage(driverVersion, nameof(DriverVersion), LanvenoLogLevel.Information);
                return driverVersion;
            }
        }

        /// <summary>
        /// Always 4, matching ICameraV4.
        /// </summary>
        public short InterfaceVersion
        {
            get
            {
                LogMessage("4", nameof(InterfaceVersion), LanvenoLogLevel.Information);
                return 4;
            }
        }

        public string Name
        {
            get
            {
                LogMessage("LANVENO", nameof(Name), LanvenoLogLevel.Information);
                return "LANVENO";
            }
        }

        #endregion

        #region ICamera Members

        /// <summary>
        /// Only active states are cancelled. The state drops to idle and _discardFrame is set
        /// before CancelExposure, so when the exposure task ends it leaves ImageReady false. Idle
        /// does nothing and the error state throws.
        /// </summary>
        public void AbortExposure()
        {
            CheckConnected("abort exposure", nameof(AbortExposure));
            LogMessage("Start aborting...", nameof(AbortExposure), LanvenoLogLevel.Information);
            switch (CameraState)
            {
                case CameraStates.cameraWaiting:
                case CameraStates.cameraDownload:
                case CameraStates.cameraReading:
                case CameraStates.cameraExposing:
                    _cameraState = CameraStates.cameraIdle;
                    _discardFrame = true;
                    _imageReady = false;
                    CheckResult(RendaRix.Wrapper.CancelExposure(_dev), "CancelExposure");
                    break;
                case CameraStates.cameraError:
                    LogMessage("Camera Error", nameof(AbortExposure), LanvenoLogLevel.Information);
                    throw new InvalidOperationException("AbortExposure not possible because of an error");
                default:
                    break;
            }
            LogMessage("Aborting done!", nameof(AbortExposure), LanvenoLogLevel.Information);
        }

        public short BayerOffsetX
        {
            get
            {
                CheckConnected(nameof(BayerOffsetX), nameof(BayerOffsetX));
                CheckCapability(nameof(BayerOffsetX), false);
                LogMessage(ToRetString(bayerOffsetX), nameof(BayerOffsetX), LanvenoLogLevel.Information);
                return bayerOffsetX;
            }
        }

        public short BayerOffsetY
        {
            get
            {
                CheckConnected(nameof(BayerOffsetY), nameof(BayerOffsetY));
                CheckCapability(nameof(BayerOffsetY), false);
                LogMessage(ToRetString(bayerOffsetY), nameof(BayerOffsetY), LanvenoLogLevel.Information);
                return bayerOffsetY;
            }
        }

        public short BinX
        {
            get
            {
                CheckConnected("read BinX", nameof(BinX));
                LogMessage(ToRetString(_binX), nameof(BinX), LanvenoLogLevel.Information);
                return _binX;
            }
            // Setting goes through UpdateBinning with this axis first; BinY passes the axes the
            // other way round so one routine serves both.
            set => UpdateBinning(value, ref _binX, ref _binY, ref _cameraStartX, ref _cameraNumX,
            ref _cameraStartY, ref _cameraNumY, MaxBinX, "X");
        }

        public short BinY
        {
            get
            {
                CheckConnected("read BinY", nameof(BinY));
                LogMessage(ToRetString(_binY), nameof(BinY), LanvenoLogLevel.Information);
                return _binY;
            }
            set => UpdateBinning(value, ref _binY, ref _binX, ref _cameraStartY, ref _cameraNumY,
                ref _cameraStartX, ref _cameraNumX, MaxBinY, "Y");
        }

        /// <summary>
        /// Converts the subframe to unbinned pixels with the old factor and back with the new one,
        /// so the same sensor region stays selected. For example, StartX 100 and NumX 500 at bin 1
        /// become 50 and 250 at bin 2. Integer division drops remainders, so NumX 501 at bin 1 also
        /// becomes 250.
        /// </summary>
        private void UpdateBinning(short value,
            ref short binning,
            ref short otherBinning,
            ref uint start,
            ref uint num,
            ref uint otherStart,
            ref uint otherNum,
            short maxBin,
            string type)
        {
            // An unchanged value returns before the connection and range checks, so setting the
            // current bin again never throws.
            if (binning == value) { return; }
            type = "Bin" + type;

            CheckConnected($"set {type}", nameof(UpdateBinning));
            // The accepted range is 1 to maxBin inclusive.
            CheckRange(type, 1, value, maxBin);

            var prevStart = start * (long)binning;
            var prevNum = num * (uint)binning;
            var prevOtherStart = otherStart * (uint)otherBinning;
            var prevOtherNum = otherNum * (uint)otherBinning;

            binning = value;
            if (!CanAsymmetricBin)
            {
                // Always set the other bin to the same value unless asymmetric binning is supported
                otherBinning = value;
            }

            start = (uint)(prevStart / binning);
            num = (uint)(prevNum / binning);
            // The other axis keeps its factor unless the branch above copied the new value, so in
            // that case its start and size come back unchanged.
            otherStart = (uint)(prevOtherStart / otherBinning);
            otherNum = (uint)(prevOtherNum / otherBinning);
        }

        /// <summary>
        /// Reads the device on every call; a negative result throws through CheckResult.
        /// </summary>
        public double CCDTemperature
        {
            get
            {
                CheckConnected("read the CCD temperature", nameof(CCDTemperature));
                CheckResult(RendaRix.Wrapper.ReadTemperature(_dev, TemperatureType.CCD, out double ccdTemperature), "ReadTemperature");
                return ccdTemperature;
            }
        }

        /// <summary>
        /// Needs a connection even though it only returns the cached field.
        /// </summary>
        public CameraStates CameraState
        {
            get
            {
                CheckConnected("read the camera state", nameof(CameraState));
                return _cameraState;
            }
        }

        /// <summary>
        /// Sensor size in unbinned pixels, as set by GetSensorBounds.
        /// </summary>
        public int CameraXSize
        {
            get
            {
                CheckConnected(nameof(CameraXSize), nameof(CameraXSize));
                LogMessage(_ccdWidth.ToString(), nameof(CameraXSize), LanvenoLogLevel.Information);
                return (int)_ccdWidth;
            }
        }

        public int CameraYSize
        {
            get
            {
                CheckConnected(nameof(CameraYSize), nameof(CameraYSize));
                LogMessage(_ccdHeight.ToString(), nameof(CameraYSize), LanvenoLogLevel.Information);
                return (int)_ccdHeight;
            }
        }

        public bool CanAbortExposure
        {
            get
            {
                CheckConnected(nameof(CanAbortExposure), nameof(CanAbortExposure));
                LogMessage(canAbortExposure.ToString(), nameof(CanAbortExposure), LanvenoLogLevel.Information);
                return canAbortExposure;
            }
        }

        public bool CanAsymmetricBin
        {
            get
            {
                CheckConnected(nameof(CanAsymmetricBin), nameof(CanAsymmetricBin));
                LogMessage(canAsymmetricBin.ToString(), nameof(CanAsymmetricBin), LanvenoLogLevel.Information);
                return canAsymmetricBin;
            }
        }

        /// <summary>
        /// Not read from the device: it comes from the profile or the internal setter, and reading
        /// it needs no connection.
        /// </summary>
        public bool CanFastReadout
        {
            get
            {
                LogMessage(_canFastReadout.ToString(), CanFastReadoutProfileName, LanvenoLogLevel.Information);
                return _canFastReadout;
            }
            // ReSharper disable once MemberCanBePrivate.Global
            internal set
            {
                _canFastReadout = value;
                LogMessage($"{CanFastReadoutProfileName} <- {_canFastReadout}", CanFastReadoutProfileName, LanvenoLogLevel.Information);
            }
        }

        public bool CanGetCoolerPower
        {
            get
            {
                LogMessage(HasCooler.ToString(), nameof(CanGetCoolerPower), LanvenoLogLevel.Information);
                return HasCooler; // Determine if the camera supports cooling
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                LogMessage(ToRetString(_canPulseGuide), nameof(CanPulseGuide), LanvenoLogLevel.Information);
                return _canPulseGuide;
            }
        }

        public bool CanSetCCDTemperature
        {
            get
            {
                LogMessage(HasCooler.ToString(), nameof(CanSetCCDTemperature), LanvenoLogLevel.Information);
                return HasCooler; // Determine if the camera supports cooling
            }
        }

        /// <summary>
        /// Always true; StopExposure checks it through CheckCapability.
        /// </summary>
        public bool CanStopExposure
        {
            get
            {
                LogMessage(HasCooler.ToString(), nameof(CanStopExposure), LanvenoLogLevel.Information);
                return true;
            }
        }

        public bool CoolerOn
        {
            get
            {
                // Returns the flag kept by the driver, not a device reading.
                CheckConnected("read CoolerOn", nameof(CoolerOn));
                CheckCapability(nameof(CoolerOn), HasCooler);
                LogMessage(ToRetString(_coolerOn), nameof(CoolerOn), LanvenoLogLevel.Information);
                return _coolerOn;
            }
            set
            {
                CheckConnected("set CoolerOn", nameof(CoolerOn));
                CheckCapability(nameof(CoolerOn), HasCooler);
                LogMessage(ToSetString(value), nameof(CoolerOn), LanvenoLogLevel.Information);

                if (CanSetCCDTemperature)
                {
                    // _coolerOn is forced true first because the SetCCDTemperature setter only
                    // stores the value while the cooler is off. Switching off therefore sends a setpoint of
                    // 30 to the camera before the flag is cleared. Switching on sends the stored
                    // setpoint.
                    if (!value)
                    {
                        _coolerOn = true;
                        SetCCDTemperature = 30;
                    }
                }
                _coolerOn = value;
                if (value && CanSetCCDTemperature)
                {
                    CheckResult(RendaRix.Wrapper.SetTemperature(_dev, _setPointTemperature), "SetTemperature");
                }
            }
        }

        public double CoolerPower
        {
            get
            {
                CheckConnected(nameof(CoolerPower), nameof(CoolerPower));
                CheckCapability(nameof(CoolerPower), HasCooler);
                // Queried from the device on every read; the field only keeps the last value.
                CheckResult(RendaRix.Wrapper.GetCoolerPower(_dev, out _coolerPower), "GetCoolerPower");
                LogMessage(ToRetString(_coolerPower), nameof(CoolerPower), LanvenoLogLevel.Information);
                return _coolerPower;
            }
        }

        public double ElectronsPerADU
        {
            get
            {
                LogMessage(ToRetString(ElectronsADU), nameof(ElectronsPerADU), LanvenoLogLevel.Information);
                return ElectronsADU;
            }
        }

        public double ExposureMax
        {
            get
            {
                CheckConnected(nameof(ExposureMax), nameof(ExposureMax));
                LogMessage(ToRetString(MaxExposure), nameof(ExposureMax), LanvenoLogLevel.Information);
                return MaxExposure;
            }
        }

        public double ExposureMin
        {
            get
            {
                CheckConnected(nameof(ExposureMin), nameof(ExposureMin));
                LogMessage(ToRetString(MinExposure), nameof(ExposureMin), LanvenoLogLevel.Information);
                return MinExposure;
            }
        }

        public double ExposureResolution
        {
            get
            {
                CheckConnected(nameof(ExposureResolution), nameof(ExposureResolution));
                LogMessage(ToRetString(MinExposureResolution), nameof(ExposureResolution), LanvenoLogLevel.Information);
                return MinExposureResolution;
            }
        }

        /// <summary>
        /// The mode-count check comes before the connection check, so with one mode or none the
        /// property reports not implemented even while disconnected. With several modes,
        /// CanFastReadout must also be true.
        /// </summary>
        public bool FastReadout
        {
            get
            {
                if (!MultipleModes)
                {
                    throw new PropertyNotImplementedException("Only one mode is available");
                }
                CheckConnected(nameof(FastReadout), nameof(FastReadout));
                CheckCapability(nameof(FastReadout), CanFastReadout);
                LogMessage(ToRetString(_fastReadout), nameof(FastReadout), LanvenoLogLevel.Information);
                return _fastReadout;
            }
            set
            {
                if (!MultipleModes)
                {
                    throw new PropertyNotImplementedException("Only one mode is available");
                }
                CheckConnected(nameof(FastReadout), nameof(FastReadout));
                CheckCapability(nameof(FastReadout), CanFastReadout);
                LogMessage(ToSetString(_fastReadout), nameof(FastReadout), LanvenoLogLevel.Information);

                UpdateReadoutMode(value);
            }
        }

        /// <summary>
        /// For example, with modes [slow, fast], SlowModeIndex 0 and FastModeIndex 1, setting true
        /// selects mode 1. With a single mode, index 0 is used whatever the flag, and a throwaway
        /// frame follows the switch.
        /// </summary>
        private void UpdateReadoutMode(bool fast)
        {
            _fastReadout = fast;
            var mode = MultipleModes ? (fast ? FastModeIndex : SlowModeIndex) : 0;
            LogMessage(
                       $"fast={fast}, mode={mode}, multiple modes={MultipleModes}, fast#={FastModeIndex}, slow#={SlowModeIndex}",
                       nameof(UpdateReadoutMode), LanvenoLogLevel.Information);
            CheckResult(RendaRix.Wrapper.SetCameraMode(_dev, mode), "SetCameraMode");

            UpdateReadoutMode();
        }

        /// <summary>
        /// Takes a 100 ms normal frame and discards it. It leaves the camera state alone while
        /// running, though ExposeFrame still sets idle on return, and clears _imageReady again at
        /// the end so clients never see this frame.
        /// </summary>
        private void UpdateReadoutMode()
        {
            _imageReady = false;

            var prevBinX = _binX;
            var prevBinY = _binY;
            // Both axes go to 2×2 for the throwaway frame only when both allow binning above 1.
            // The previous factors are restored right after.
            if (MaxBinX > 1 && MaxBinY > 1)
            {
                _binX = _binY = 2; //bin as much as possible with software
            }

            // Runs on the caller's thread, so changing the mode blocks until this frame has been
            // read off the device.
            ExposeFrame(FrameType.Normal, 100, false);

            _binX = prevBinX;
            _binY = prevBinY;

            _imageReady = false;
        }

        public double FullWellCapacity
        {
            get
            {
                LogMessage(ToRetString(FullWell), nameof(FullWellCapacity), LanvenoLogLevel.Information);
                return FullWell;
            }
        }

        /// <summary>
        /// Reads as 0 without asking the device. Writing Gain, GainMax and GainMin throw
        /// not-implemented, and Gains is an empty list.
        /// </summary>
        public short Gain
        {
            get
            {
                short result = 0;
                LogMessage($"gain={result}", nameof(Gain), LanvenoLogLevel.Information);
                return result;
            }
            set
            {
                LogMessage("Not implemented", nameof(Gain), LanvenoLogLevel.Information);
                throw new PropertyNotImplementedException(nameof(Gain), true);
            }
        }

        public short GainMax
        {
            get
            {
                LogMessage("Not implemented", nameof(GainMax), LanvenoLogLevel.Information);
                throw new PropertyNotImplementedException(nameof(GainMax), false);
            }
        }

        public short GainMin
        {
            get
            {
                LogMessage("Not implemented", nameof(GainMin), LanvenoLogLevel.Information);
                throw new PropertyNotImplementedException(nameof(GainMin), true);
            }
        }

        public ArrayList Gains => new ArrayList();

        /// <summary>
        /// Comes from the profile, not the device, and can only be changed from inside the
        /// assembly.
        /// </summary>
        public bool HasShutter
        {
            get
            {
                LogMessage(ToRetString(_hasShutter), nameof(HasShutter), LanvenoLogLevel.Information);
                return _hasShutter;
            }
            internal set
            {
                _hasShutter = value;
                LogMessage(ToRetString(_hasShutter), nameof(HasShutter), LanvenoLogLevel.Information);
            }
        }

        /// <summary>
        /// Read on connection to open the shutter and on each exposure to set _darkFrame. Changing
        /// it while connected does not move the shutter by itself.
        /// </summary>
        public bool KeepShutterOpened
        {
            get
            {
                LogMessage(ToRetString(_keepShutterOpened), nameof(KeepShutterOpened), LanvenoLogLevel.Information);
                return _keepShutterOpened;
            }
            set
            {
                _keepShutterOpened = value;
                LogMessage(ToRetString(_keepShutterOpened), nameof(KeepShutterOpened), LanvenoLogLevel.Information);
            }
        }

        /// <summary>
        /// Uses the External temperature channel, and is allowed only when CanSetCCDTemperature is
        /// true.
        /// </summary>
        public double HeatSinkTemperature
        {
            get
            {
                CheckConnected("read HeatSinkTemperature", nameof(HeatSinkTemperature));
                CheckCapability(nameof(HeatSinkTemperature), CanSetCCDTemperature);
                CheckResult(RendaRix.Wrapper.ReadTemperature(_dev, TemperatureType.External, out double externalTemperature), "ReadTemperature");

                LogMessage(ToRetString(externalTemperature), nameof(HeatSinkTemperature), LanvenoLogLevel.Information);

                // Return the heat sink temperature
                return externalTemperature;
            }
        }

        /// <summary>
        /// Returns the array that ExposeFrame reuses while the frame shape is unchanged, so the
        /// next frame of the same size is written into the same object.
        /// </summary>
        public object ImageArray
        {
            get
            {
                CheckConnected("read ImageArray", nameof(ImageArray));
                if (!_imageReady)
                {
                    LogMessage("Throwing InvalidOperationException because of a call to ImageArray before the first image has been taken!", nameof(ImageArray), LanvenoLogLevel.Information);
                    throw new InvalidOperationException("Call to ImageArray before the first image has been taken!");
                }
                LogMessage("get", nameof(ImageArray), LanvenoLogLevel.Information);
                return _finalImageArray;
            }
        }

        /// <summary>
        /// Boxes every pixel into a new object array on each read, in the same [x, y] layout. A
        /// 4000 × 2000 frame means 8 million boxed values per call.
        /// </summary>
        public object ImageArrayVariant
        {
            get
            {
                CheckConnected("read ImageArrayVariant", nameof(ImageArrayVariant));
                if (!_imageReady)
                {
                    LogMessage("Throwing InvalidOperationException because of a call to ImageArrayVariant before the first image has been taken!", nameof(ImageArrayVariant), LanvenoLogLevel.Information);
                    throw new InvalidOperationException("Call to ImageArrayVariant before the first image has been taken!");
                }

                var rows = _finalImageArray.GetLength(0);
                var columns = _finalImageArray.GetLength(1);
                _imageArrayVariant = new object[rows, columns];
                for (var j = 0; j < columns; j++)
                {
                    for (var i = 0; i < rows; i++)
                    {
                        _imageArrayVariant[i, j] = _finalImageArray[i, j];
                    }
                }

                return _imageArrayVariant;
            }
        }

        public bool ImageReady
        {
            get
            {
                CheckConnected("read ImageReady", nameof(ImageReady));
                LogMessage(_imageReady.ToString(), nameof(ImageReady), LanvenoLogLevel.Information);
                return _imageReady;
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                LogMessage("Not implemented", nameof(IsPulseGuiding), LanvenoLogLevel.Information);
                throw new PropertyNotImplementedException(nameof(IsPulseGuiding), false);
            }
        }

        /// <summary>
        /// Holds the duration requested in DoExposure, not a measured time, and can only be read
        /// once a frame is ready.
        /// </summary>
        public double LastExposureDuration
        {
            get
            {
                CheckConnected("read LastExposureDuration", nameof(LastExposureDuration));
                if (!_imageReady)
                {
                    LogMessage("Throwing InvalidOperationException because of a call to LastExposureDuration before the first image has been taken!", nameof(LastExposureDuration), LanvenoLogLevel.Information);
                    throw new InvalidOperationException("Call to LastExposureDuration before the first image has been taken!");
                }
                LogMessage(_lastExposureDuration.ToString(), nameof(LastExposureDuration), LanvenoLogLevel.Information);
                return _lastExposureDuration;
            }
        }

        public string LastExposureStartTime
        {
            get
            {
                // Formatted from _exposureStartTime, the local time DoExposure records just before
                // it starts the task.
                CheckConnected("read LastExposureStartTime", nameof(LastExposureStartTime));
                if (!_imageReady)
                {
                    LogMessage("Throwing InvalidOperationException because of a call to LastExposureStartTime before the first image has been taken!", nameof(LastExposureStartTime), LanvenoLogLevel.Information);
                    throw new InvalidOperationException("Call to LastExposureStartTime before the first image has been taken!");
                }

                // UTC, without fractional seconds.
                var exposureStartString = _exposureStartTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                LogMessage(exposureStartString, nameof(LastExposureStartTime), LanvenoLogLevel.Information);
                return exposureStartString;
            }
        }

        public int MaxADU
        {
            get
            {
                CheckConnected("read MaxADU", nameof(MaxADU));
                LogMessage(ToRetString(maxADU), nameof(MaxADU), LanvenoLogLevel.Information);
                return maxADU;
            }
        }

        public short MaxBinX
        {
            get
            {
                CheckConnected("read MaxBinX", nameof(MaxBinX));
                LogMessage(ToRetString(_maxBinX), nameof(MaxBinX), LanvenoLogLevel.Information);
                return _maxBinX;
            }
        }

        public short MaxBinY
        {
            get
            {
                CheckConnected("read MaxBinY", nameof(MaxBinY));
                LogMessage(ToRetString(_maxBinY), nameof(MaxBinY), LanvenoLogLevel.Information);
                return _maxBinY;
            }
        }

        /// <summary>
        /// No connection check here. Zero or negative values are ignored without an error, and
        /// values that are too large are only rejected at the next StartExposure.
        /// </summary>
        public int NumX
        {
            get
            {
                LogMessage(_cameraNumX.ToString(), nameof(NumX), LanvenoLogLevel.Information);
                return (int)_cameraNumX;
            }
            set
            {
                if (value <= 0)
                    return;
                _cameraNumX = (uint)value;
                LogMessage(value.ToString(), nameof(NumX), LanvenoLogLevel.Information);
            }
        }

        public int NumY
        {
            get
            {
                LogMessage(_cameraNumY.ToString(), nameof(NumY), LanvenoLogLevel.Information);
                return (int)_cameraNumY;
            }
            set
            {
                if (value <= 0)
                    return;
                _cameraNumY = (uint)value;
                LogMessage(value.ToString(), nameof(NumY), LanvenoLogLevel.Information);
            }
        }

        /// <summary>
        /// The level is accepted but not passed on. Every message is logged under funcName while
        /// Log exists, and nothing happens after Dispose.
        /// </summary>
        public void LogMessage(string message, [CallerMemberName] string funcName = "", LanvenoLogLevel level = LanvenoLogLevel.Information)
        {
            Log?.LogMessage(funcName, message);
        }

        public void LogError(Exception ex, [CallerMemberName] string funcName = "")
        {
            LogError("", ex, funcName);
        }

        /// <summary>
        /// An empty message gives "Exception: x"; the message "Failed" gives "Failed - Exception:
        /// x".
        /// </summary>
        public void LogError(string message, Exception ex, [CallerMemberName] string funcName = "")
        {
            Log?.LogIssue(funcName, message.IsNullOrWhiteSpace() ? ("Exception: " + ex.Message) : (message + " - Exception: " + ex.Message));
        }


        public short PercentCompleted
        {
            get
            {
                CheckConnected(nameof(PercentCompleted), nameof(PercentCompleted));
                switch (_cameraState)
                {
                    case CameraStates.cameraIdle:
                        // An idle camera reports 100 when an image is ready and 0 otherwise.
                        var ipc = (short)(_imageReady ? 100 : 0);
                        LogMessage($"imageready {ipc}", nameof(PercentCompleted), LanvenoLogLevel.Information);
                        return ipc;
                    case CameraStates.cameraWaiting:
                    case CameraStates.cameraExposing:
                    case CameraStates.cameraReading:
                    case CameraStates.cameraDownload:
                        // Elapsed wall time over the requested duration, not capped: 5 s into a 10
                        // s exposure gives 50, and 15 s into it, while still reading, gives 150.
                        var properCompleted = (short)((DateTime.Now - _exposureStartTime).TotalSeconds / _exposureDuration * 100);
                        LogMessage($"state {_cameraState}, get {properCompleted}", nameof(PercentCompleted), LanvenoLogLevel.Information);
                        return properCompleted;
                    default:
                        LogMessage($"state {_cameraState}, invalid", nameof(PercentCompleted), LanvenoLogLevel.Information);
                        throw new InvalidOperationException("get PercentCompleted is not valid if the camera is not active");
                }
            }
        }

        public double PixelSizeX
        {
            get
            {
                CheckConnected(nameof(PixelSizeX), nameof(PixelSizeX));
                LogMessage(_pixelSizeX.ToString(CultureInfo.InvariantCulture), nameof(PixelSizeX), LanvenoLogLevel.Information);
                return _pixelSizeX;
            }
        }

        public double PixelSizeY
        {
            get
            {
                CheckConnected(nameof(PixelSizeY), nameof(PixelSizeY));
                LogMessage(_pixelSizeY.ToString(CultureInfo.InvariantCulture), nameof(PixelSizeY), LanvenoLogLevel.Information);
                return _pixelSizeY;
            }
        }
        /// <summary>
        /// Pulse guiding is not supported, matching CanPulseGuide false.
        /// </summary>
        public void PulseGuide(GuideDirections direction, int duration)
        {
            LogMessage("Not implemented", nameof(PulseGuide), LanvenoLogLevel.Information);
            throw new MethodNotImplementedException("PulseGuide");
        }

        public short ReadoutMode
        {
            get
            {
                CheckConnected(nameof(ReadoutMode), nameof(ReadoutMode));
                if (ReadoutModes == null || !MultipleModes)
                {
                    LogMessage("Not implemented because ReadoutModes == null || ReadoutModes.Count < 1", nameof(ReadoutMode), LanvenoLogLevel.Information);
                    throw new PropertyNotImplementedException(nameof(ReadoutMode), false);
                }
                // An unchosen (-1) or out-of-range mode is reported as 0 without logging.
                if (_readoutMode < 0 || _readoutMode >= ActualReadoutModes.Count)
                {
                    return 0;
                }
                LogMessage($"{_readoutMode} ('{ActualReadoutModes[_readoutMode]}')", nameof(ReadoutMode), LanvenoLogLevel.Information);
                return _readoutMode;
            }
            // The mode can be chosen directly only while the profile disables fast readout, so
            // FastReadout and ReadoutMode never both choose it.
            set
            {
                CheckConnected(nameof(ReadoutMode), nameof(ReadoutMode));
                if (ReadoutModes == null || !MultipleModes)
                {
                    LogMessage("Not implemented because ReadoutModes == null || ReadoutModes.Count < 1", nameof(ReadoutMode), LanvenoLogLevel.Information);
                    throw new PropertyNotImplementedException(nameof(ReadoutMode), true);
                }
                // Out-of-range values throw ArgumentException, and the current value is a no-op. A
                // change sets the device mode and takes the throwaway frame in UpdateReadoutMode.
                if (CanFastReadout)
                {
                    LogMessage("Not implemented because CanFastReadout == True", nameof(ReadoutMode), LanvenoLogLevel.Information);
                    throw new PropertyNotImplementedException(nameof(ReadoutMode), true);
                }
                if (value < 0 || value >= ActualReadoutModes.Count)
                {
                    LogMessage($"InvalidValueException, value {value}, range [0..{ActualReadoutModes.Count}]", nameof(ReadoutMode), LanvenoLogLevel.Information);
                    throw new ArgumentException($"Invalid argument '{value}' for ReadoutMode", nameof(value));
                }
                if (_readoutMode == value)
                {
                    LogMessage($"ReadoutMode {_readoutMode} unchanged", nameof(ReadoutMode), LanvenoLogLevel.Information);
                    return;
                }
                LogMessage(
                           $"Set ReadoutMode={value} ('{ActualReadoutModes[value]}'), multiple modes={MultipleModes}, fast#={FastModeIndex}, slow#={SlowModeIndex}",
                           nameof(ReadoutMode), LanvenoLogLevel.Information);
                _readoutMode = value;
                CheckResult(RendaRix.Wrapper.SetCameraMode(_dev, value), "SetCameraMode");

                UpdateReadoutMode();
            }
        }

        /// <summary>
        /// Returns the live list object, not a copy.
        /// </summary>
        public ArrayList ReadoutModes
        {
            get
            {
                CheckConnected(nameof(ReadoutModes), nameof(ReadoutModes));
                LogMessage($"ReadoutModes {ActualReadoutModes.Count}", nameof(ReadoutModes), LanvenoLogLevel.Information);
                foreach (var mode in ActualReadoutModes)
                {
                    LogMessage($"       {mode}", nameof(ReadoutModes), LanvenoLogLevel.Information);
                }
                return ActualReadoutModes;
            }
        }

        /// <summary>
        /// Returns the device name chosen at connection or read from the profile.
        /// </summary>
        public string SensorName
        {
            get
            {
                CheckConnected(nameof(SensorName), nameof(SensorName));
                LogMessage(ToRetString(DeviceName), nameof(SensorName), LanvenoLogLevel.Information);
                return DeviceName;
            }
        }

        public SensorType SensorType
        {
            get
            {
                CheckConnected(nameof(SensorType), nameof(SensorType));
                LogMessage(ToRetString(sensorType), nameof(SensorType), LanvenoLogLevel.Information);
                return sensorType;
            }
        }

        public double SetCCDTemperature
        {
            get
            {
                // Returns the stored target even while the cooler is off.
                CheckConnected("read SetCCDTemperature", nameof(SetCCDTemperature));
                CheckCapability(nameof(SetCCDTemperature), CanSetCCDTemperature);
                LogMessage($"Return {_setPointTemperature}", nameof(SetCCDTemperature), LanvenoLogLevel.Information);
                return _setPointTemperature;
            }
            set
            {
                // While the cooler flag is off the setpoint is only range-checked and stored; it is
                // sent when the cooler is turned on.
                if (!_coolerOn)
                {
                    LogMessage($"Cooler is OFF, skip SetTemperature = {value}", nameof(SetCCDTemperature), LanvenoLogLevel.Information);
                    // Both branches accept -70 to 70 inclusive.
                    CheckRange(nameof(SetCCDTemperature), -70, value, 70);
                    _setPointTemperature = value;
                    return;
                }
                CheckConnected("set SetCCDTemperature", nameof(SetCCDTemperature));
                CheckCapability(nameof(SetCCDTemperature), CanSetCCDTemperature);
                CheckRange(nameof(SetCCDTemperature), -70, value, 70);
                LogMessage($"Set {value}", nameof(SetCCDTemperature), LanvenoLogLevel.Information);
                CheckResult(RendaRix.Wrapper.SetTemperature(_dev, value), "SetTemperature");
                _setPointTemperature = value;
            }
        }

        public void StartExposure(double duration, bool isLight)
        {
            //No image readly until this process finished
            _imageReady = false;
            // The light count rises before DoExposure checks the request.
            if (isLight)
            {
                LightFramesCount++;
            }

            // DoExposure checks the request here, so the caller gets its exceptions; the frame is
            // then taken on its own long-running task and this call returns before it is.
            DoExposure(duration, isLight);
        }


        /// <summary>
        /// Runs every check on the caller's thread and throws InvalidValueException on the first
        /// failure, recording its text in _lastError. It then records timing and hands the frame to
        /// a background task.
        /// </summary>
        private void DoExposure(double duration, bool isLight)
        {
            // Durations are rounded to whole milliseconds: 2.5 s gives 2500 ms and 0.0004 s gives
            // 0 ms.
            var exposureMs = (int)Math.Round(duration * 1000);
            LogMessage($"Duration {duration}s, exposure = {exposureMs} ms, Light {isLight}, light count:{LightFramesCount}", nameof(DoExposure), LanvenoLogLevel.Information);

            CheckConnected("", nameof(DoExposure));

            // Duration is checked only for light frames, so a dark request with any duration
            // reaches the device.
            if (isLight && (duration > ExposureMax || duration < ExposureMin))
            {
                _lastError = "Incorrect exposure duration";
                LogMessage($"Incorrect exposure Duration {duration}", nameof(DoExposure), LanvenoLogLevel.Information);
                throw new InvalidValueException(nameof(DoExposure) + " Duration", duration.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "{0} to {1}", ExposureMin, ExposureMax));
            }

            if (BinX > MaxBinX || BinX < 1)
            {
                _lastError = "Incorrect bin X factor";
                LogMessage($"Incorrect BinX {BinX}", nameof(DoExposure), LanvenoLogLevel.Information);
                throw new InvalidValueException(nameof(DoExposure) + " BinX", BinX.ToString(CultureInfo.InvariantCulture), $"1 to {MaxBinX}");
            }
            if (BinY > MaxBinY || BinY < 1)
            {
                _lastError = "Incorrect bin Y factor";
                LogMessage($"Incorrect BinY {BinY}", nameof(DoExposure), LanvenoLogLevel.Information);
                throw new InvalidValueException(nameof(DoExposure) + " BinY", BinY.ToString(CultureInfo.InvariantCulture), $"1 to {MaxBinY}");
            }
            // Start is in binned pixels, so it is multiplied by the bin. With CameraXSize 4000 and
            // BinX 2, StartX 1999 passes (3998) and StartX 2000 fails (4000).
            if (StartX < 0 || StartX * (int)BinX >= CameraXSize)
            {
                _lastError = "Incorrect Start X position";
                LogMessage($"Incorrect Start X {StartX}", nameof(DoExposure), LanvenoLogLevel.Information);
                throw new InvalidValueException(nameof(DoExposure) + " StartX", StartX.ToString(CultureInfo.InvariantCulture), $"0 to {CameraXSize / BinX}");
            }
            if (StartY < 0 || StartY * (int)BinY >= CameraYSize)
            {
                _lastError = "Incorrect Start Y position";
                LogMessage($"Incorrect Start Y {StartY}", nameof(DoExposure), LanvenoLogLevel.Information);
                throw new InvalidValueException(nameof(DoExposure) + " StartY", StartY.ToString(CultureInfo.InvariantCulture), $"0 to {CameraYSize / BinY}");
            }
            // The subframe end must not pass the sensor edge. With CameraXSize 4000, BinX 2 and
            // StartX 1000, NumX 1000 passes ((1000+1000)×2 = 4000) and NumX 1001 fails (4002). The
            // long cast keeps the sum from overflowing uint.
            if (_cameraNumX < 1 || ((long)_cameraNumX + StartX) * BinX > CameraXSize)
            {
                _lastError = "Incorrect Num X value";
                LogMessage($"Incorrect Num X {_cameraNumX}", nameof(DoExposure), LanvenoLogLevel.Information);
                throw new InvalidValueException(nameof(DoExposure) + " cameraNumX", _cameraNumX.ToString(CultureInfo.InvariantCulture), $"1 to {CameraXSize / BinX}");
            }
            if (_cameraNumY < 1 || ((long)_cameraNumY + StartY) * BinY > CameraYSize)
            {
                _lastError = "Incorrect Num Y value";
                LogMessage($"Incorrect Num Y {_cameraNumY}", nameof(DoExposure), LanvenoLogLevel.Information);
                throw new InvalidValueException(nameof(DoExposure) + " cameraNumY", _cameraNumY.ToString(CultureInfo.InvariantCulture), $"1 to {CameraYSize / BinY}");
            }

            // Only a shutter that is not held open marks the request as dark.
            if (_hasShutter && !_keepShutterOpened)
            {
                _darkFrame = !isLight;
            }

            var ft = isLight ? FrameType.Normal : FrameType.Dark;

            // Timing is recorded before the task starts, so PercentCompleted and
            // LastExposureDuration can use it at once.
            _exposureStartTime = DateTime.Now;
            _exposureDuration = _lastExposureDuration = duration;
            // ImageReady turns true when the task has taken the frame, unless it was aborted.
            _discardFrame = false;
            // LongRunning hints that the task needs its own thread, since ExposeFrame blocks while
            // polling. TaskScheduler.Current is the scheduler of the calling context.
            Task.Factory.StartNew(() =>
            {
                ExposeFrame(ft, exposureMs, setCameraState: true);

                // If AbortExposure or a failed status query set _discardFrame during the frame,
                // the frame is not reported ready.
                _imageReady = !_discardFrame;

                LogMessage("Finished", nameof(DoExposure), LanvenoLogLevel.Information);
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        /// <summary>
        /// Expose a single frame. The camera state is set to reading or downloading depending on flags.
        /// </summary>
        /// <param name="frameType"></param>
        /// <param name="exposureMs"></param>
        /// <param name="setCameraState"></param>
        private void ExposeFrame(FrameType frameType, int exposureMs, bool setCameraState)
        {
            // UpdateReadoutMode passes false so that its throwaway frame does not show as reading.
            if (setCameraState)
            {
                _cameraState = CameraStates.cameraReading;
            }
            // The buffer and image array are reallocated when the pixel count or the shape changes.
            // Otherwise both are reused, so a new frame overwrites the previous one in place.
            var totalPixels = _cameraNumX * _cameraNumY;
            // _finalImageArray is only inspected when _buffer is not null, because both are
            // created together below.
            if (_buffer == null || _buffer.Length != totalPixels || _finalImageArray.GetLength(0) != _cameraNumX || _finalImageArray.GetLength(1) != _cameraNumY)
            {
                LogMessage("Allocating buffer", nameof(ExposeFrame), LanvenoLogLevel.Debug);
                _buffer = new ushort[totalPixels];
                _finalImageArray = new int[_cameraNumX, _cameraNumY];
            }

            DeviceStatus deviceStatus = default;
            var remainTime = 0;
            try
            {
                var rbiFlushes = 0;
                var state = AcquisitionState.Exposure;

                // With RBI off, the loop starts straight at Exposure. With RBI on it starts with a
                // flood, or with flush cycles when the requested frame type is itself RbiFlush.
                if (UseRbi && RbiFlushes > 0) // RBI flush control
                {
                    rbiFlushes = RbiFlushes;
                    state = frameType == FrameType.RbiFlush ? AcquisitionState.RbiFlush : AcquisitionState.Flood;
                    LogMessage($"UseRbi={UseRbi}, RbiFlushes={RbiFlushes}", nameof(ExposeFrame), LanvenoLogLevel.Information);
                }

                // The binned start becomes sensor pixels, the end adds NumX and NumY unchanged,
                // and the visible-area offset is added to both corners in SetImageArea.
                var sx = StartX * BinX;
                var sy = StartY * BinY;
                var fx = sx + _cameraNumX;
                var fy = sy + _cameraNumY;

                // Set the image size.
                CheckResult(RendaRix.Wrapper.SetImageArea(_dev, (int)_cameraLeft + sx, (int)_cameraTop + sy, (int)(_cameraLeft + fx), (int)(_cameraTop + fy)),
                    "SetImageArea");
                // Set the image binning mode.
                CheckResult(RendaRix.Wrapper.SetHBin(_dev, BinX), $"SetHBin={BinX}");
                CheckResult(RendaRix.Wrapper.SetVBin(_dev, BinY), $"SetVBin={BinY}");

                // Grab the frame
                bool isGood = true;
                // Example with RbiFlushes 2: Flood, Exposing, Download (1 left), RbiFlush,
                // Exposing, Download (0 left), Exposure, Exposing, Download with copy, then Done.
                // So two cycles mean one flood and one flush before the real exposure.
                while (state != AcquisitionState.Done)
                {
                    switch (state)
                    {
                        // Exposes for RbiExposure ms as an RbiFlush frame. The SetTDI result is
                        // not checked.
                        case AcquisitionState.Flood:
                            RendaRix.Wrapper.SetTDI(_dev, 0, 0);
                            CheckResult(RendaRix.Wrapper.SetExposureTime(_dev, RbiExposure), $"RbiExposure={RbiExposure}ms");
                            CheckResult(RendaRix.Wrapper.SetFrameType(_dev, FrameType.RbiFlush), "FrameType=RbiFlush");
                            RendaRix.Wrapper.HandleError(RendaRix.Wrapper.ExposeFrame(_dev), false);
                            state = AcquisitionState.Exposing;
                            break;

                        // A zero-length dark exposure, used for each flush cycle after the flood.
                        case AcquisitionState.RbiFlush:
                            RendaRix.Wrapper.SetTDI(_dev, 0, 0);
                            CheckResult(RendaRix.Wrapper.SetExposureTime(_dev, 0), "RbiExposure=0ms");
                            CheckResult(RendaRix.Wrapper.SetFrameType(_dev, FrameType.Dark),"FrameType=Dark");
                            RendaRix.Wrapper.HandleError(RendaRix.Wrapper.ExposeFrame(_dev), false);
                            state = AcquisitionState.Exposing;
                            break;

                        // Sets the requested duration and frame type, stamps the UTC start text
                        // and starts the real exposure.
                        case AcquisitionState.Exposure:
                            CheckResult(RendaRix.Wrapper.SetExposureTime(_dev, exposureMs), $"Exposure={exposureMs}ms");
                            CheckResult(RendaRix.Wrapper.SetFrameType(_dev, frameType), $"FrameType={frameType}");
                            Ext.TryC(() => 
                            {
                                RendaRix.Wrapper.SetTDI(_dev, 0, 0);
                            }, MessageFailed);

                            // This UTC stamp goes to _lastExposureStartTime.
                            _lastExposureStartTime = DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
                            LogMessage("AcquisitionState.Exposure", nameof(ExposeFrame), LanvenoLogLevel.Information);
                            RendaRix.Wrapper.HandleError(RendaRix.Wrapper.ExposeFrame(_dev), false);
                            state = AcquisitionState.Exposing;
                            break;

                        case AcquisitionState.Exposing:
                            // If either status query fails, polling stops: the frame is marked bad
                            // and discarded, so the final Download reads nothing.
                            if (RendaRix.Wrapper.GetDeviceStatus(_dev, out deviceStatus) < 0 || RendaRix.Wrapper.GetExposureStatus(_dev, out remainTime) < 0)
                            {
                                LogMessage("Either GetDeviceStatus or GetExposureStatus failed!", nameof(ExposeFrame), LanvenoLogLevel.Information);
                                isGood = false;
                                _discardFrame = true;
                                state = AcquisitionState.Download;
                            }
                            else
                            {
                                var imgReady = deviceStatus == DeviceStatus.Idle || deviceStatus == DeviceStatus.Unknown;
                                // Finished when the device is idle or unknown with no time left,
                                // or when a known status has its sign bit set.
                                if ((imgReady && remainTime == 0) || deviceStatus != DeviceStatus.Unknown && ((int)deviceStatus & int.MinValue) != 0)
                                {
                                    state = AcquisitionState.Download;
                                    if (rbiFlushes == 0 && UseRbi && RbiFlushes > 0)
                                    {
                                        LogMessage("RBI Done", nameof(ExposeFrame), LanvenoLogLevel.Information);
                                    }
                                }
                                else
                                {
                                    // Sleeps at most 200 ms. A remaining 1500 ms gives 200 and a
                                    // remaining 50 ms gives 51, so the loop checks again just
                                    // after the expected end.
                                    Thread.Sleep(remainTime > 200 ? 200 : remainTime + 1);
                                }
                            }
                            break;

                        case AcquisitionState.Download:
                            // Flood and flush frames are still read off the device; copy false
                            // leaves _finalImageArray untouched.
                            if (rbiFlushes > 0) //repeat flood or RBI flush cycle
                            {
                                Ext.TryC(() => FillImageArray(copy: false), MessageFailed);
                                rbiFlushes--;
                                state = rbiFlushes <= 0 ? AcquisitionState.Exposure : AcquisitionState.RbiFlush;
                            }
                            else
                            {
                                // After a failed status query the rows are not read, and the loop
                                // still ends through Done.
                                if (isGood)
                                {
                                    _downloadingFrame = true;
                                    if (setCameraState)
                                    {
                                        _cameraState = CameraStates.cameraDownload;
                                    }
                                    Ext.TryC(() => FillImageArray(), MessageFailed);
                                    _downloadingFrame = false;
                                }
                                state = AcquisitionState.Done;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from setup or the loop are logged here and not rethrown, so neither
                // the background task nor UpdateReadoutMode sees them.
                LogError(ex);
                // The frame was not taken, so it is not reported ready.
                _discardFrame = true;
            }

            // Reached after success, a failed query or a caught exception, so the camera always
            // returns to idle when this method returns.
            _cameraState = CameraStates.cameraIdle;
        }

        /// <summary>
        /// Pulls one row at a time into the pinned _buffer, and copies into the [x, y] image only
        /// when asked. It relies on ExposeFrame having sized both arrays for the current NumX and
        /// NumY.
        /// </summary>
        private unsafe void FillImageArray(bool copy = true)
        {
            LogMessage("started", nameof(FillImageArray), LanvenoLogLevel.Information);

            var width = (int)_cameraNumX;
            var height = (int)_cameraNumY;
            // Each row takes 2 bytes per pixel, so 4000 pixels make 8000 bytes. GrabRow fills one
            // row and the pointer then moves on by that amount.
            var size = 2 * width;
            // fixed pins _buffer so its address stays stable while the device writes into it.
            fixed (ushort* pFitsData = _buffer)
            {
                var pRow = (byte*)pFitsData;
                for (var line = 0; line < height; line++)
                {
                    RendaRix.Wrapper.HandleError(RendaRix.Wrapper.GrabRow(_dev, pRow, size), false);
                    pRow += size;
                }
            }

            // The buffer is in row order and the image is [x, y]. With width 4, the pixel at x 1,
            // y 2 comes from index 2×4+1 = 9.
            if (copy)
            {
                var k = 0;
                for (var j = 0; j < height; j++)
                {
                    for (var i = 0; i < width; i++)
                    {
                        _finalImageArray[i, j] = _buffer[k++];
                    }
                }
            }

            LogMessage("done", nameof(FillImageArray), LanvenoLogLevel.Information);
        }


        public int StartX
        {
            get
            {
                CheckConnected("read StartX", nameof(StartX));
                LogMessage(_cameraStartX.ToString(), nameof(StartX), LanvenoLogLevel.Information);
                return (int)_cameraStartX;
            }
            set
            {
                CheckConnected("set StartX", nameof(StartX));
                // Odd values lose their lowest bit through ClipSize, so 101 is stored as 100. The
                // setter logs the value as given, while StartY's setter logs the stored value.
                _cameraStartX = (uint)ClipSize(value);
                LogMessage(value.ToString(), nameof(StartX), LanvenoLogLevel.Information);
            }
        }

        public int StartY
        {
            get
            {
                CheckConnected("read StartY", nameof(StartY));
                LogMessage(_cameraStartY.ToString(), nameof(StartY), LanvenoLogLevel.Information);
                return (int)_cameraStartY;
            }
            set
            {
                CheckConnected("set StartY", nameof(StartY));
                _cameraStartY = (uint)ClipSize(value);
                LogMessage(_cameraStartY.ToString(), nameof(StartY), LanvenoLogLevel.Information);
            }
        }

        /// <summary>
        /// Unlike AbortExposure, stopping keeps the frame: the state goes idle and ImageReady turns
        /// true at once. When the exposure task ends it sets ImageReady again from _discardFrame.
        /// </summary>
        public void StopExposure()
        {
            CheckConnected("stop exposure", nameof(StopExposure));
            CheckCapability(nameof(StopExposure), CanStopExposure);
            LogMessage(
                $"State {CameraState}", nameof(StopExposure), LanvenoLogLevel.Information);
            switch (CameraState)
            {
                case CameraStates.cameraWaiting:
                case CameraStates.cameraExposing:
                case CameraStates.cameraReading:
                case CameraStates.cameraDownload:
                    CheckResult(RendaRix.Wrapper.CancelExposure(_dev), "CancelExposure");
                    _cameraState = CameraStates.cameraIdle;
                    _imageReady = true;
                    break;
                case CameraStates.cameraIdle:
                    break;
                default:
                    LogMessage("Not exposing", nameof(StopExposure), LanvenoLogLevel.Information);
                    throw new InvalidOperationException("StopExposure not possible if not exposing");
            }
        }
        #endregion

        /// <summary>
        /// Only negative codes count as failure; zero and positive pass. The thrown Exception
        /// carries the message, and the code only goes to the log.
        /// </summary>
        internal void CheckResult(int result, string message)
        {
            if (result < 0)
            {
                LogMessage($"{message}, Error result = {result}", nameof(CheckResult), LanvenoLogLevel.Information);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Throws NotConnectedException naming the caller, so ASCOM clients get the standard
        /// not-connected error.
        /// </summary>
        private void CheckConnected(string message = "", [CallerMemberName] string funcName = "")
        {
            if (!IsConnected)
            {
                throw new NotConnectedException(funcName + ": " + message + " failed - not connected");
            }

            if (_dev < 0)
            {
                throw new InvalidValueException("Invalid LANVENO device handle");
            }
        }

        /// <summary>
        /// Both bounds are inclusive, so -70 and 70 both pass for the setpoint.
        /// </summary>
        private void CheckRange(string identifier, double min, double value, double max)
        {
            if (value > max || value < min)
            {
                LogMessage($"{value} is not in rang [{min},{max}]", identifier, LanvenoLogLevel.Information);
                throw new InvalidValueException(identifier, value.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "{0} to {1}", min, max));
            }
        }

        /// <summary>
        /// Throws PropertyNotImplementedException when the capability is false; accessorSet says
        /// which accessor was used.
        /// </summary>
        private void CheckCapability(string identifier, bool capability, bool accessorSet = false)
        {
            if (!capability)
            {
                LogMessage("Not Implemented", identifier, LanvenoLogLevel.Information);
                throw new PropertyNotImplementedException(identifier, accessorSet);
            }
        }

        private static void GetDevices()
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'EnumerateCameras(int)' is unsupported on: 'linux'
            // Enumerates with the same flag value that Connected passes to Open.
            EnumerateCameras(0x100 | 0x2);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'EnumerateCameras(int)' is unsupported on: 'linux'
        }

        /// <summary>
        /// Collects names and domains with ListFirst, then ListNext while each returns 0, so a
        /// non-zero ListFirst leaves both lists empty. Errors are rethrown as a new Exception
        /// carrying the message, and the last delegate deletes the library's device list.
        /// </summary>
        private static void EnumerateCameras(int enumDomain)
        {
            Ext.Try(() =>
            {
                // Cleared first so a repeated enumeration does not add duplicate entries.
                ListName.Clear();
                ListDomain.Clear();

                RendaRix.Wrapper.HandleError(RendaRix.Wrapper.CreateList(enumDomain), false);

                // Capture the first device we find...
                if (RendaRix.Wrapper.ListFirst(out int domain, out string fileName, out string name) != 0)
                {
                    return;
                }

                do
                {
                    ListName.Add(fileName);
                    ListDomain.Add(domain);
                } while (RendaRix.Wrapper.ListNext(out domain, out fileName, out name) == 0);
            },
            ex => throw new Exception("EnumerateCameras -> exception " + ex.Message),
            () => RendaRix.Wrapper.DeleteList());
        }

        #region Profile Persisting Control

        /// <summary>
        /// Every setting follows one pattern: read text with a default, keep the default when
        /// blank, otherwise parse it. Bad text throws InvalidValueException, which stops the
        /// remaining reads.
        /// </summary>
        internal void ReadProfile()
        {
            using (var driverProfile = new Profile(true) { DeviceType = "Camera" })
            {
                IsLogEnabled = Convert.ToBoolean(driverProfile.GetValue(DriverId, TraceStateProfileName, string.Empty, TraceStateDefault));
                var flip = driverProfile.GetValue(DriverId, LanvenoDeviceProfileName, string.Empty, LanvenoDeviceDefault);
                if (!flip.IsNullOrWhiteSpace())
                {
                    // "Cam1:123" gives name Cam1 and serial 123. "Cam1" or "a:b:c" split into
                    // another number of parts, so both fields keep their earlier values.
                    var device = flip.Split(':');
                    if (device.Length == 2)
                    {
                        DeviceName = device[0];
                        DeviceSerialNo = device[1];
                    }
                }

                {
                    // ModeIndex is parsed as int, so a negative stored value is accepted.
                    var flip2 = driverProfile.GetValue(DriverId, ModeIndexProfileName, string.Empty, 0.ToString());
                    ModeIndex = default(int);
                    var modeIndex = 0;
                    if (!flip2.IsNullOrWhiteSpace() && !int.TryParse(flip2, out modeIndex))
                    {
                        throw new InvalidValueException("Invalid LANVENO ModeIndex int value in the profile!");
                    }

                    ModeIndex = modeIndex;
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, CanFastReadoutProfileName, string.Empty, false.ToString());
                    CanFastReadout = default(bool);
                    var canFastReadout = false;
                    if (!flip2.IsNullOrWhiteSpace() && !bool.TryParse(flip2, out canFastReadout))
                    {
                        throw new InvalidValueException("Invalid LANVENO CanFastReadout bool value in the profile!");
                    }

                    CanFastReadout = canFastReadout;
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, UseRbiProfileName, string.Empty, false.ToString());
                    UseRbi = default(bool);
                    var useRbi = false;
                    if (!flip2.IsNullOrWhiteSpace() && !bool.TryParse(flip2, out useRbi))
                    {
                        throw new InvalidValueException("Invalid LANVENO UseRbi bool value in the profile!");
                    }

                    UseRbi = useRbi;
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, RbiFlushesProfileName, string.Empty, 0.ToString());
                    RbiFlushes = default(int);
                    var rbiFlushes = 0;
                    if (!flip2.IsNullOrWhiteSpace() && !int.TryParse(flip2, out rbiFlushes))
                    {
                        throw new InvalidValueException("Invalid LANVENO RbiFlushes int value in the profile!");
                    }

                    RbiFlushes = rbiFlushes;
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, RbiExposureProfileName, string.Empty, 0.ToString());
                    RbiExposure = default(int);
                    var rbiExposure = 0;
                    if (!flip2.IsNullOrWhiteSpace() && !int.TryParse(flip2, out rbiExposure))
                    {
                        throw new InvalidValueException("Invalid LANVENO RbiExposure int value in the profile!");
                    }

                    RbiExposure = rbiExposure;
                }

                {
                    var flip2 = driverProfile.GetValue(DriverId, StartShutterOnCameraConnectedProfileName, string.Empty, true.ToString());
                    StartShutterOnCameraConnected = true;
                    // Parsed straight into the static field; when TryParse fails it leaves the
                    // field false before the throw.
                    if (!flip2.IsNullOrWhiteSpace() && !bool.TryParse(flip2, out StartShutterOnCameraConnected))
                    {
                        throw new InvalidValueException("Invalid LANVENO StartShutter bool value in the profile!");
                    }
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, "HasShutter", string.Empty, false.ToString());
                    _hasShutter = default;
                    var hasShutter = false;
                    if (!flip2.IsNullOrWhiteSpace() && !bool.TryParse(flip2, out hasShutter))
                    {
                        throw new InvalidValueException("Invalid LANVENO HasShutter bool value in the profile!");
                    }

                    _hasShutter = hasShutter;
                }

                {
                    var flip2 = driverProfile.GetValue(DriverId, "KeepShutterOpened", string.Empty, false.ToString());
                    _keepShutterOpened = default;
                    var keepShutterOpened = false;
                    if (!flip2.IsNullOrWhiteSpace() && !bool.TryParse(flip2, out keepShutterOpened))
                    {
                        throw new InvalidValueException("Invalid LANVENO KeepShutterOpened bool value in the profile!");
                    }

                    _keepShutterOpened = keepShutterOpened;
                }

                {
                    // These sizes are overwritten by GetSensorBounds on the next connection.
                    var flip2 = driverProfile.GetValue(DriverId, LanvenoCameraWidth, string.Empty, 0.ToString());
                    _ccdWidth = 0;
                    if (!flip2.IsNullOrWhiteSpace() && !uint.TryParse(flip2, out _ccdWidth))
                    {
                        throw new InvalidValueException("Invalid LANVENO CameraWidth uint value in the profile!");
                    }
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, LanvenoCameraHeight, string.Empty, 0.ToString());
                    _ccdHeight = 0;
                    if (!flip2.IsNullOrWhiteSpace() && !uint.TryParse(flip2, out _ccdHeight))
                    {
                        throw new InvalidValueException("Invalid LANVENO CameraHeight uint value in the profile!");
                    }
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, LanvenoSlowModeIndex, string.Empty, 0.ToString());
                    SlowModeIndex = default(int);
                    uint slowModeIndex = 0;
                    // Parsed as uint so negative mode indexes are rejected, then stored as int.
                    if (!flip2.IsNullOrWhiteSpace() && !uint.TryParse(flip2, out slowModeIndex))
                    {
                        throw new InvalidValueException("Invalid LANVENO Slow Mode Index uint value in the profile!");
                    }

                    SlowModeIndex = (int)slowModeIndex;
                }
                {
                    var flip2 = driverProfile.GetValue(DriverId, LanvenoFastModeIndex, string.Empty, 0.ToString());
                    FastModeIndex = default(int);
                    uint fastModeIndex = 0;
                    if (!flip2.IsNullOrWhiteSpace() && !uint.TryParse(flip2, out fastModeIndex))
                    {
                        throw new InvalidValueException("Invalid LANVENO Fast Mode Index uint value in the profile!");
                    }

                    FastModeIndex = (int)fastModeIndex;
                }
                {
                    // Parsed as uint, so a negative saved count is rejected.
                    var flip2 = driverProfile.GetValue(DriverId, StrLightFramesCount, string.Empty, 0.ToString());
                    LightFramesCount = default(int);
                    uint lightFramesCount = 0;
                    if (!flip2.IsNullOrWhiteSpace() && !uint.TryParse(flip2, out lightFramesCount))
                    {
                        throw new InvalidValueException("Invalid LANVENO Light Frames Count int value in the profile!");
                    }

                    LightFramesCount = (int)lightFramesCount;
                }
            }
        }

        /// <summary>
        /// Writes every setting that ReadProfile reads, as plain ToString text, so each value
        /// parses back with the same rules.
        /// </summary>
        internal void WriteProfile()
        {
            using (var driverProfile = new Profile { DeviceType = "Camera" })
            {
                driverProfile.WriteValue(DriverId, TraceStateProfileName, IsLogEnabled.ToString());
                // Stored as name:serial, the form that ReadProfile splits on the colon.
                driverProfile.WriteValue(DriverId, LanvenoDeviceProfileName, DeviceName + ":" + DeviceSerialNo);
                driverProfile.WriteValue(DriverId, ModeIndexProfileName, ModeIndex.ToString());
                driverProfile.WriteValue(DriverId, CanFastReadoutProfileName, CanFastReadout.ToString());
                driverProfile.WriteValue(DriverId, UseRbiProfileName, UseRbi.ToString());
                driverProfile.WriteValue(DriverId, RbiFlushesProfileName, RbiFlushes.ToString());
                driverProfile.WriteValue(DriverId, RbiExposureProfileName, RbiExposure.ToString());
                driverProfile.WriteValue(DriverId, StartShutterOnCameraConnectedProfileName, StartShutterOnCameraConnected.ToString());
                driverProfile.WriteValue(DriverId, "HasShutter", _hasShutter.ToString());
                driverProfile.WriteValue(DriverId, "KeepShutterOpened", _keepShutterOpened.ToString());
                driverProfile.WriteValue(DriverId, LanvenoCameraWidth, _ccdWidth.ToString());
                driverProfile.WriteValue(DriverId, LanvenoCameraHeight, _ccdHeight.ToString());
                driverProfile.WriteValue(DriverId, LanvenoSlowModeIndex, SlowModeIndex.ToString());
                driverProfile.WriteValue(DriverId, LanvenoFastModeIndex, FastModeIndex.ToString());
                driverProfile.WriteValue(DriverId, StrLightFramesCount, LightFramesCount.ToString());
            }
        }

        #endregion

        #region Fill Callbacks and ImageArray variables

        /// <summary>
        /// Reads the next frame's rows into _buffer without touching the image array.
        /// </summary>
        private void FlushImageArray() 
        {
            FillImageArray(copy: false);
        }

        /// <summary>
        /// Reads the rows and copies them into the [x, y] image array.
        /// </summary>
        private void CopyImageArray() 
        {
            FillImageArray(copy: true);
        }

        #endregion
    }
}
