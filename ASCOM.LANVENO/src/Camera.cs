/*
 * Implements an ASCOM ICameraV2 camera driver, exposed to COM, that drives the device through the
 * native wrapper aliased as LanvenoLibrary. The constructor loads settings from the ASCOM profile
 * and fills a static device list. Setting Connected then opens a device and caches its visible
 * area, readout modes, pixel size and initial set point. StartExposure validates the subframe on
 * the caller's thread, then hands off to ExposeFrame on a long-running task; it runs an
 * acquisition state machine, optionally with row-by-row flushes first, polls the device and reads
 * rows into a ushort buffer that is copied into the int image array. The device handle and sensor
 * size are static, and the flags _imageReady, _cameraState and _discardFrame are written both by
 * client calls and by the exposure task; the profile is written back on disconnect and after an
 * accepted setup dialog.
 */
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Legacy;
using ASCOM.LANVENO.Legacy.UI;
using ASCOM.Utilities.Exceptions;
using FitsUtilities;
using LANVENO.Server.Contracts;
using RendaRix;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Math = System.Math;
using Environment = System.Environment;
using Forms = System.Windows.Forms;
using LanvenoLibrary = RendaRix.Wrapper;
using System.Runtime.InteropServices;
using ASCOM.Utilities;
using System.Runtime.CompilerServices;

namespace ASCOM.LANVENO
{
  /// <summary>
  /// Registered for COM with a fixed class id and no generated class interface, so COM clients
  /// reach the object only through the interfaces it implements.
  /// </summary>
  [ComVisible(true)]
  [Guid("CE2C0265-D03A-4F1D-93ED-59D628479DAE")]
  [ClassInterface(ClassInterfaceType.None)]
  public class Camera : ICameraV2, ILanvenoAscomCamera
  {
    #region static

    /// <summary>
    /// Filled by the constructor from the InstallLocation value under one of the two uninstall keys
    /// below; reset to empty on every construction, so it reflects the most recently created
    /// instance.
    /// </summary>
    internal static string ShutterPath = string.Empty;
    /// <summary>
    /// The constructor tries this key first and falls back to the WOW6432Node variant when it is
    /// missing.
    /// </summary>
    private const string StrRegKey     = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{CF8C5275-7D78-4481-A67D-1A220539C22B}_is1";
    private const string StrRegKeyWow64 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{CF8C5275-7D78-4481-A67D-1A220539C22B}_is1";

    /// <summary>
    /// Profile value name and flag that decide whether the Connected setter launches the shutter
    /// app before opening the device; ReadProfile overwrites the flag for all instances because it
    /// is static.
    /// </summary>
    internal static string StartShutterOnCameraConnectedProfileName = "StartShutterOnConnect";
    internal static bool   StartShutterOnCameraConnected            = true;

    internal static string DriverId          = "ASCOM.LANVENO.Camera";
    internal static string DriverDescription = "ASCOM Camera Driver for LANVENO";
    /// <summary>
    /// ListName and ListDomain are parallel lists filled by EnumerateCameras, so index i in both
    /// describes the same enumerated entry; the Connected setter falls back to ListName[0] when no
    /// device name is configured.
    /// </summary>
    internal static readonly List<string> ListName           = new List<string>(); //NB List != ArrayList
    private static readonly List<int>     ListDomain         = new List<int>();

    /// <summary>
    /// Runs once per AppDomain before the first Camera is created or any static member is used.
    /// </summary>
    static Camera()
    {
        Common.SetDpiAware();
        Common.LoadThemes();
    }

    /// <summary>
    /// Maps each name accepted by Action to its handler; the keys are also what SupportedActions
    /// reports.
    /// </summary>
    private readonly Dictionary<string, Func<string, string>> _actions = new Dictionary<string, Func<string, string>>();

    #endregion

    #region props

    /// <summary>
    /// Filled by GetModes on connect; more than one entry switches on MultipleModes, which gates
    /// FastReadout and ReadoutMode.
    /// </summary>
    internal ArrayList ActualReadoutModes { get; } = new ArrayList();

    private double _setPointTemperature;
    private string _lastError = string.Empty;

    private short  _binX       = 1;
    private short  _binY       = 1;

    /// <summary>
    /// Static and replaced by every constructor, so all instances log through the most recently
    /// created logger; Dispose sets it to null, after which LogMessage and LogError stay silent
    /// because they use the null-conditional call.
    /// </summary>
    internal static ASCOM.Utilities.TraceLogger Log;
    /// <summary>
    /// Fixed values reported to clients as they stand rather than read from the camera.
    /// </summary>
    private const double FullWell = 89000d;
    private const double ElectronsADU = 1.5;
    private const double MinExposure = 0d;
    private const double MaxExposure = 3600d;
    private const double MinExposureResolution = 0.001;
    private const bool HasCooler = true;
    private bool _disposed;
    private bool _useFullSensor;
    private bool _downloadingFrame;
    private CameraStates _cameraState;
    private bool _hasShutter;
    private bool _keepShutterOpened;
    /// <summary>
    /// Capability constants: binning is limited to 8 on each axis, the sensor is reported as
    /// monochrome and the Bayer offsets are zero.
    /// </summary>
    private const bool _canPulseGuide = false;
    private const short _maxBinX = 8;
    private const short _maxBinY = 8;
    private const short bayerOffsetX = 0;
    private const short bayerOffsetY = 0;
    private const int maxADU = 65535;
    private const SensorType sensorType = SensorType.Monochrome;
    private const bool canAsymmetricBin = true;
    private const bool canAbortExposure = true;
    private const bool omitOddBins = true;
    private double _exposureDuration;
    private bool _canFastReadout;
    /// <summary>
    /// Raw unbinned-row buffer filled by FillImageArray; ExposeFrame reallocates it whenever the
    /// subframe size changes.
    /// </summary>
    private ushort[] _buffer;
    /// <summary>
    /// StartX/StartY and NumX/NumY are held in binned pixels; UpdateBinning rescales them when the
    /// binning changes.
    /// </summary>
    private uint _cameraStartX;
    private uint _cameraStartY;
    /// <summary>
    /// Offset of the visible area on the physical sensor, set by GetSensorBounds and added to every
    /// image area sent to the camera.
    /// </summary>
    private uint _cameraLeft;
    private uint _cameraTop;
    private uint _cameraNumX = 1;
    private uint _cameraNumY = 1;

    /// <summary>
    /// Local time recorded by DoExposure just before the exposure task starts; PercentCompleted and
    /// LastExposureStartTime both derive from it.
    /// </summary>
    private DateTime _exposureStartTime = DateTime.MinValue;
    private const string MessageFailed  = "Failed";
    /// <summary>
    /// Names of the values stored in the ASCOM profile under DriverId; ReadProfile and WriteProfile
    /// must use the same names.
    /// </summary>
    internal const string LanvenoDeviceProfileName    = "DeviceName";
    internal const string LanvenoDeviceDefault        = "";
    internal const string TraceStateProfileName   = "TraceLevel";
    internal const string TraceStateDefault       = "false";
    internal const string LanvenoCameraWidth          = "CameraWidth";
    internal const string LanvenoCameraHeight         = "CameraHeight";
    internal const string ModeIndexProfileName    = "ModeIndex";
    internal const string CanFastReadoutProfileName = "CanFastReadout";
    internal const string UseRbiProfileName       = "UseRbi";
    internal const string RbiFlushesProfileName   = "RbiFlushes";
    internal const string RbiExposureProfileName  = "RbiExposure";
    internal const string LanvenoSlowModeIndex        = "SlowModeIndex";
    internal const string LanvenoFastModeIndex        = "FastModeIndex";
    internal const string StrLightFramesCount     = "LightFramesCount";
    private bool      _connectedState;
    private double _pixelSizeX = 11;
    private double _pixelSizeY = 11;
    /// <summary>
    /// Native device handle, -1 while no device is open; static, so every Camera instance shares
    /// one handle.
    /// </summary>
    private static int     _dev = -1;
    /// <summary>
    /// Sensor size in unbinned pixels, loaded from the profile and then replaced by GetSensorBounds
    /// on connect.
    /// </summary>
    private static uint    _ccdWidth = 1;
    private static uint    _ccdHeight = 1;

    internal static int Handle
    {
        get { return _dev; }
    }

    public static string DeviceNameS { get; set; } = string.Empty;


    public ASCOM.Utilities.TraceLogger LogFile
    {
        get { return Log; }
    }

    public LanvenoLogLevel LogLevel
    {
        get; set;
    }

    public string DeviceName
    {
        get; set;
    }

    public string DeviceSerialNo
    {
        get; private set;
    }

    /// <summary>
    /// Forwards to the shared static logger, so toggling it on one instance affects all of them.
    /// </summary>
    public bool IsLogEnabled
    {
        get { return Log.Enabled; }
        set { Log.Enabled = value; }
    }

    /// <summary>
    /// Row-by-row settings read from the profile: ExposeFrame runs RbiFlushes preliminary frames,
    /// the first of them lasting RbiExposure ms, before the real exposure when UseRbi is set.
    /// </summary>
    public bool UseRbi
    {
      get; set;
    }
    public int RbiFlushes
    {
      get; set;
    }
    public int RbiExposure
    {
      get; set;
    }
    public int ModeIndex
    {
      get; set;
    }
    public bool MultipleModes
    {
      get { return ActualReadoutModes.Count > 1; }
    }
    /// <summary>
    /// Indices into ActualReadoutModes that UpdateReadoutMode(bool) selects for FastReadout false
    /// and true respectively.
    /// </summary>
    public int SlowModeIndex
    {
      get; set;
    }
    public int FastModeIndex
    {
      get; set;
    }
    /// <summary>
    /// Incremented by StartExposure for each light frame request and persisted by WriteProfile, so
    /// the count carries across sessions.
    /// </summary>
    public int LightFramesCount
    {
      get; private set;
    }

    /// <summary>
    /// Both the connect flag and a valid handle are needed; the disconnect path clears _dev first,
    /// so this turns false before the device is actually closed.
    /// </summary>
    public bool IsConnected
    {
        get { return _connectedState && _dev >= 0; }
    }

    /// <summary>
    /// Builds a new ArrayList from the action keys on every call, so callers cannot alter the
    /// action table through it.
    /// </summary>
    public ArrayList SupportedActions
    {
        get
        {
            List<string> actions = _actions.Keys.ToList();
            LogMessage(string.Join(",", actions));
            return new ArrayList(actions);
        }
    }
    #endregion
    #region Device lifecycle

    /// <summary>
    /// The logger is created before ReadProfile because ReadProfile sets IsLogEnabled, which
    /// dereferences Log.
    /// </summary>
    public Camera()
    {
        Log = new ASCOM.Utilities.TraceLogger("", "LANVENO");

        _actions["SetShutter"]       = FuncSetShutter;
        _actions["EnableFullSensor"] = FuncEnableFullSensor;
        _actions["GetSensorLeft"]    = FuncGetSensorLeft;
        _actions["GetSensorTop"]     = FuncGetSensorTop;

        DeviceName = string.Empty;
        DeviceSerialNo = string.Empty;
        ReadProfile();

        // Enumeration runs only while the static list is empty, so later instances reuse the first
        // result; if no device was found, the next constructor enumerates again.
        if (ListName.Count < 1)
        {
            GetDevices();
        }

        var info = GetType().Assembly.GetName().Version;
        string debLibVer;
        // A zero return from GetLibVersion means success; any other value logs the library version
        // as "unknown".
        string strLibVer = RendaRix.Wrapper.GetLibVersion(out debLibVer) == 0 ? debLibVer : "unknown";
        LogMessage($"VERSION: v.{strLibVer} - ({info})");

        LogMessage("Starting initialization");
        _connectedState = false;
        _cameraLeft = 0;
        _cameraTop = 0;
        LogMessage("Completed initialization");
        
        ShutterPath = string.Empty; 
        // Registry failures are shown in a message box instead of being thrown out of the
        // constructor.
        Ext.Try(
            () =>
            {
                const string subKey                 = StrRegKey;
                const string subKeyWow64            = StrRegKeyWow64;
                const string installPathValue       = "InstallLocation";
                    
                // Tries the native registry view first and falls back to the WOW6432Node key; when
                // both are missing ShutterPath stays empty.
                var key = Registry.LocalMachine.OpenSubKey(subKey) ?? Registry.LocalMachine.OpenSubKey(subKeyWow64);
                if (key == null)
                    return;

                Ext.Do(key.GetValue(installPathValue), x => { ShutterPath = x.ToString(); });
            },
            ex => { Forms.MessageBox.Show(@"Camera exception: " + ex.Message); });
    }
    public void CreateAndConnectToServer(bool showWindow)
    {
    }

    /// <summary>
    /// Shows the settings window and writes the profile only when the window reports a true result.
    /// Any exception is logged and not rethrown.
    /// </summary>
    public void SetupDialog()
    {
        try
        {
            // Without a running WPF Application, the window runs on its own thread through
            // WpfThreadedWindow, and Join blocks until it closes; otherwise it is shown modally on
            // the current application.
            if (Application.Current == null)
            {
                WpfThreadedWindow.Start(StartSettingsDialog, true, res =>
                {
                    if (res)
                    {
                        LogMessage("WriteProfile after SetupDialog");
                        WriteProfile();
                    }
                });
                WpfThreadedWindow.Join();
            }
            else
            {
                var win = StartSettingsDialog();
                if (win == null)
                    return;

                var res = win.ShowDialog();
                if (res ?? false)
                {
                    LogMessage("WriteProfile after SetupDialog");
                    WriteProfile();
                }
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

    #endregion

    #region ICameraV2 Implementation

    /// <summary>
    /// Looks the name up in _actions with the dictionary's default comparer, so action names are
    /// case-sensitive; a blank, unknown or null-handler name throws MethodNotImplementedException.
    /// </summary>
    public string Action(string actionName, string actionParameters)
    {
        if (!string.IsNullOrWhiteSpace(actionName) && _actions.TryGetValue(actionName, out Func<string, string> action) && action != null)
        {
            return action(actionParameters);
        }

        LogMessage($"Action {actionName}, parameters {actionParameters} not implemented");
        throw new MethodNotImplementedException($"Action-{actionName}");
    }
    /// <summary>
    /// The Top and Left actions return the visible-area offset as a decimal string, ignoring their
    /// parameter.
    /// </summary>
    private string FuncGetSensorTop(string actionParameters)
    {
        return _cameraTop.ToString();
    }

    private string FuncGetSensorLeft(string actionParameters)
    {
        return _cameraLeft.ToString();
    }

    /// <summary>
    /// Accepts "enable" or "disable" in any letter case. It then recomputes the sensor bounds,
    /// which also resets NumX/NumY to the new width and height, dropping any subframe.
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
                LogMessage($"Action EnableFullSensor, parameters {actionParameters} is not implemented");
                throw new MethodNotImplementedException("Action-EnableFullSensor");
        }

        GetSensorBounds();
        return string.Empty;
    }

    /// <summary>
    /// Accepts "open" or "close" in any letter case and sends the command at once; a negative
    /// wrapper result becomes an exception through CheckResult.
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
                LogMessage($"Action SetShutter, parameters {actionParameters} is not implemented");
                throw new MethodNotImplementedException("Action-SetShutter");
        }

        CheckResult(LanvenoLibrary.ControlShutter(_dev, shutter), "ControlShutter");
        return string.Empty;
    }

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
    /// Releases only the shared logger and sets _disposed; from then on the Connected setter
    /// ignores every change.
    /// </summary>
    public void Dispose()
    {
        Log.Enabled = false;
        Dispose(ref Log);
        _disposed = true;
    }

    public bool Connected
    {
        get
        {
            LogMessage($"Return {IsConnected}");
            return IsConnected;
        }

        // Setting the current state again, or any set after Dispose, is a no-op; all failures
        // inside are logged as "Failed" and not rethrown, so clients see success unless they read
        // Connected back.
        set
        {
            if (value == IsConnected || _disposed)
            {
                return;
            }

            try
            {
                LogMessage($"Set {value}");

                if (value == IsConnected)
                    return;
                
                bool assignDevice = false;
                if (value)
                {
                    // Connecting needs at least one enumerated device; with an empty list the
                    // setter returns without error.
                    if (ListName.Count < 1)
                        return;
                    if (Ext.IsNullOrWhiteSpace(DeviceName))
                        assignDevice = true;
                    // When no device is configured the first enumerated one is chosen and
                    // persisted right away.
                    if (assignDevice)
                    {
                        DeviceName = ListName[0];
                        LogMessage($"Selected device '{DeviceName}'");
                        WriteProfile();
                    }

                    if (StartShutterOnCameraConnected)
                    {
                        SetupDialogFormLegacy.StartShutterApp();
                    }
                    // Success needs both a non-negative result and a valid handle written back
                    // through ref _dev.
                    if (LanvenoLibrary.Open(ref _dev, DeviceName, (int)(LanvenoCameraDomain.Usb | LanvenoCameraDomain.Camera)) >= 0
                        && _dev >= 0)
                    {
                        _connectedState = true;

                        // device info
                        string serial = null;
                        LanvenoLibrary.GetSerialString(_dev, ref serial);
                        DeviceSerialNo = serial;
                        LogMessage($"Connecting to Device '{DeviceName}', s/n={serial}");
                        // Bounds must be read before anything depending on
                        // CameraXSize/CameraYSize; this also resets NumX/NumY to the full visible
                        // area.
                        GetSensorBounds();

                        // Mode enumeration errors are swallowed, leaving the mode list empty or
                        // partial rather than failing the connection.
                        Ext.Try(() => GetModes());

                        // -1 marks the readout mode as unset; the ReadoutMode getter then reports
                        // 0 until a client sets it.
                        _readoutMode = -1;

                        // sensor pixel size
                        CheckResult(LanvenoLibrary.GetPixelSize(_dev, ref _pixelSizeX, ref _pixelSizeY), "GetPixelSize");                        

                        // The wrapper reports metres and the driver reports micrometres rounded to
                        // two places, e.g. 5.4e-6 becomes 5.4.
                        _pixelSizeX = Math.Round(_pixelSizeX * 1e6, 2);
                        _pixelSizeY = Math.Round(_pixelSizeY * 1e6, 2);

                        // The current CCD temperature becomes the initial set point; this read
                        // works only because _connectedState was already set above.
                        _setPointTemperature = CCDTemperature;
                        LogMessage($"Shutter: {_hasShutter}");
                        if(_hasShutter && _keepShutterOpened)
                        {
                            LanvenoLibrary.ControlShutter(_dev, Shutter.Open);
                        }
                    }
                    else
                    {
                        _connectedState = false;
                        LogMessage($"Connecting to Device {DeviceName} failed!");
                    }
                }
                else
                {
                    // The profile is written before the handle is cleared, so the current device
                    // name, serial and settings survive the disconnect.
                    WriteProfile();

                    // The handle is cleared before closing so that IsConnected turns false
                    // immediately, while the saved copy is still used for the shutter and Close
                    // calls.
                    int dev = _dev;
                    _dev = -1;

                    // check device
                    if (dev < 0)
                    {
                        LogMessage($"Disconnecting from Device - invalid DeviceID {dev}");
                        return;
                    }

                    // disconnect from camera
                    try
                    {
                        _connectedState = false;
                    }
                    catch (Exception e)
                    {
                        LogError($"Shutter client close exception", e);
                    }
                    // A shutter-close failure is logged and the device is still closed.
                    try
                    {
                        CheckResult(LanvenoLibrary.ControlShutter(dev, Shutter.Close), "ControlShutter");
                    }
                    catch (Exception e)
                    {
                        LogError("Shutter close exception", e);
                    }
                    
                    if (LanvenoLibrary.Close(dev) >= 0)
                    {
                        LogMessage($"Disconnecting from Device '{DeviceName}'");
                        return;
                    }

                    LogMessage($"Disconnecting from Device '{DeviceName}' failed!");
                }
            }
            catch (Exception ex)
            {
                LogError(MessageFailed, ex);
            }
        }
    }

    #endregion

    #region IAscomCamera Implementation

    /// <summary>
    /// Reads the visible-area corners (u1,v1)-(u2,v2). For example, (10,4)-(1034,1028) gives a
    /// 1024x1024 area at left 10, top 4, while full-sensor mode gives 1034x1028 from origin 0.
    /// Either way NumX/NumY are reset to the whole area.
    /// </summary>
    private void GetSensorBounds()
    {
        int u1;
        int v1;
        int u2;
        int v2;
        LanvenoLibrary.HandleError(LanvenoLibrary.GetVisibleArea(_dev, out u1, out v1, out u2, out v2), false);
        if (_useFullSensor)
        {
            _ccdWidth = _cameraNumX = (uint) u2;
            _ccdHeight = _cameraNumY = (uint) v2;
            _cameraLeft = 0;
            _cameraTop = 0;
        }
        else
        {
            _ccdWidth = _cameraNumX = (uint) (u2 - u1);
            _ccdHeight = _cameraNumY = (uint) (v2 - v1);
            _cameraLeft = (uint) u1;
            _cameraTop = (uint) v1;
        }

        LogMessage("Visible area: (" + u1 + ", " + v1 + ") - (" + u2 + ", " + v2 + "), W = " + _ccdWidth + ", H = " + _ccdHeight);
    }

    /// <summary>
    /// Asks for mode strings at indices 0, 1, 2… and stops at the first non-zero error code, so
    /// only a contiguous run of modes from 0 is kept; if mode 0 fails the list stays empty.
    /// </summary>
    private void GetModes()
    {
        ActualReadoutModes.Clear();
        for (int mode = 0; ; mode++)
        {
            int err;
            string modeString;
            (err, modeString, _) = LanvenoLibrary.GetCameraModeString(_dev, mode);
            
            if (err != 0)
                break;

            ActualReadoutModes.Add(modeString);
        }

        LogMessage($"Camera modes list:");
        for (int i = 0; i < ActualReadoutModes.Count; i++)
        {
            LogMessage($"   camera mode {i}: '{ActualReadoutModes[i]}'");
        }
    }

    /// <summary>
    /// Produces "name:serial", the same form WriteProfile stores and ReadProfile splits; a
    /// connection is required.
    /// </summary>
    public string Description
    {
        get
        {
            CheckConnected("read", nameof(Description));

            string description = (DeviceName) + ":" + (DeviceSerialNo);
            LogMessage(description);
            return description;
        }
    }

    /// <summary>
    /// Reports Major.Minor of the executing assembly; unlike DriverVersion it requires a
    /// connection.
    /// </summary>
    public string DriverInfo
    {
        get
        {
            CheckConnected(nameof(DriverInfo), nameof(DriverInfo));
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string driverInfo = DriverDescription + ". Version: " + 
                                string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
            LogMessage(driverInfo);
            return driverInfo;
        }
    }

    public string DriverVersion
    {
        get
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string driverVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
            LogMessage(driverVersion);
            return driverVersion;
        }
    }

    public short InterfaceVersion
    {
        get
        {
            LogMessage("2");
            return 2;
        }
    }

    public string Name
    {
        get
        {
            LogMessage("LANVENO");
            return "LANVENO";
        }
    }

    #endregion

    #region Camera

    /// <summary>
    /// In any active state the exposure is marked idle and discarded before the cancel is sent, so
    /// the exposure task finishes with ImageReady false. An error state throws, and idle is left
    /// unchanged.
    /// </summary>
    public void AbortExposure()
    {
        CheckConnected("abort exposure", nameof(AbortExposure));

        LogMessage("Start aborting...");
        switch(CameraState)
        {
            case CameraStates.cameraExposing:
            case CameraStates.cameraReading:
            case CameraStates.cameraWaiting:
            case CameraStates.cameraDownload:
                {
                    _cameraState = CameraStates.cameraIdle;
                    _discardFrame = true;
                    _imageReady = false;
                    CheckResult(LanvenoLibrary.CancelExposure(_dev), "CancelExposure");
                    break;
                }
            case CameraStates.cameraError:
                {
                    LogMessage("Camera Error");
                    throw new InvalidOperationException("AbortExposure not possible because of an error");
                }
        }
        LogMessage("Aborting done!");
    }

    /// <summary>
    /// Because the capability is passed as false, both Bayer offset getters throw
    /// PropertyNotImplementedException once connected, and the return is never reached.
    /// </summary>
    public short BayerOffsetX
    {
        get
        {
            CheckConnected(nameof(BayerOffsetX), nameof(BayerOffsetX));
            CheckCapability(nameof(BayerOffsetX), false);

            LogMessage(ToRetString(bayerOffsetX));
            return bayerOffsetX;
        }
    }

    public short BayerOffsetY
    {
        get
        {
            CheckConnected(nameof(BayerOffsetY), nameof(BayerOffsetY));
            CheckCapability(nameof(BayerOffsetY), false);

            LogMessage(ToRetString(bayerOffsetY));
            return bayerOffsetY;
        }
    }

    public short BinX
    {
        get
        {
            CheckConnected("read BinX", nameof(BinX));

            LogMessage(ToRetString(_binX));
            return _binX;
        }
        set
        {
            // BinX and BinY share UpdateBinning with the axis roles swapped, so the named axis is
            // validated and the other axis's geometry is rescaled with it.
            UpdateBinning(value, ref _binX, ref _binY, ref _cameraStartX, ref _cameraNumX, ref _cameraStartY, ref _cameraNumY, MaxBinX, "X");
        }
    }

    public short BinY
    {
        get
        {
            CheckConnected("read BinY", nameof(BinY));

            LogMessage(ToRetString(_binY));
            return _binY;
        }
        set
        {
            UpdateBinning(value, ref _binY, ref _binX, ref _cameraStartY, ref _cameraNumY, ref _cameraStartX, ref _cameraNumX, MaxBinY, "Y");
        }
    }

    /// <summary>
    /// Validates the new factor and rescales the subframe so it covers the same unbinned region.
    /// For example, StartX 100 and NumX 200 at bin 1 become 50 and 100 at bin 2. Integer division
    /// truncates, so StartX 101 also becomes 50.
    /// </summary>
    private void UpdateBinning(short value, ref short binning, ref short otherBinning, ref uint start, ref uint num, ref uint otherStart, ref uint otherNum, short maxBin, string type)
    {
        type = "Bin" + type;
        CheckConnected($"set {type}", nameof(UpdateBinning));
        CheckRange(type, 1, value, maxBin);
        // With maxBin 8 this leaves 1, 2, 4, 6 and 8 as accepted values; odd values of 3 or more
        // throw InvalidValueException.
        if (maxBin >= 4 && value % 2 > 0 && value >= 3)
        {
            LogMessage($"Odd bin value {value} is invalid", type);
            throw new InvalidValueException(type, value.ToString("d2", CultureInfo.InvariantCulture), $"1 and even bin values between 2 and {maxBin}");
        }

        if (binning == value)
            return;

        // The old start and size are turned back into unbinned pixels before the factor changes;
        // the other axis is recomputed too in case it followed this axis.
        long s = start * binning;
        uint fixedNum = num * (uint) binning;
        uint oldOtherStart = otherStart * (uint) otherBinning;
        uint oldOtherNum = otherNum * (uint) otherBinning;

        binning = value;
        // CanAsymmetricBin is a true constant, so the other axis keeps its own factor and its
        // values come out unchanged.
        if (!CanAsymmetricBin)
            otherBinning = value;

        start = (uint) (s / binning);
        num = (uint) (fixedNum / binning);
        otherStart = (uint) (oldOtherStart / otherBinning);
        otherNum = (uint) (oldOtherNum / otherBinning);
    }

    /// <summary>
    /// Queries the CCD sensor temperature on every read; a negative wrapper result throws an
    /// Exception carrying "ReadTemperature".
    /// </summary>
    public double CCDTemperature
    {
        get
        {
            CheckConnected("read the CCD temperature", nameof(CCDTemperature));

            double temp;
            CheckResult(LanvenoLibrary.ReadTemperature(_dev, TemperatureType.Ccd, out temp), "ReadTemperature");
            return temp;
        }
    }

    /// <summary>
    /// Returns the field that both the exposure task and AbortExposure/StopExposure update, so the
    /// value can change between calls without client action.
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
    /// Unbinned width of the visible area, as computed by GetSensorBounds on connect.
    /// </summary>
    public int CameraXSize
    {
        get
        {
            CheckConnected(nameof(CameraXSize), nameof(CameraXSize));

            LogMessage(_ccdWidth.ToString());
            return (int) _ccdWidth;
        }
    }

    public int CameraYSize
    {
        get
        {
            CheckConnected(nameof(CameraYSize), nameof(CameraYSize));

            LogMessage(_ccdHeight.ToString());
            return (int) _ccdHeight;
        }
    }

    public bool CanAbortExposure
    {
        get
        {
            CheckConnected(nameof(CanAbortExposure), nameof(CanAbortExposure));

            LogMessage(canAbortExposure.ToString());
            return canAbortExposure;
        }
    }

    public bool CanAsymmetricBin
    {
        get
        {
            CheckConnected(nameof(CanAsymmetricBin), nameof(CanAsymmetricBin));

            LogMessage(canAsymmetricBin.ToString());
            return canAsymmetricBin;
        }
    }

    /// <summary>
    /// Loaded from the profile; only code in this assembly can change it. When true, ReadoutMode
    /// rejects writes and readout is chosen through FastReadout.
    /// </summary>
    public bool CanFastReadout
    {
      get
      {
          LogMessage(_canFastReadout.ToString(), CanFastReadoutProfileName);
          return _canFastReadout;
      }
      internal set
      {
          _canFastReadout = value;
          LogMessage("CanFastReadout <- " + _canFastReadout, CanFastReadoutProfileName);
      }
    }
    /// <summary>
    /// These capability getters return constants and, unlike most members, need no connection.
    /// </summary>
    public bool CanGetCoolerPower
    {
        get
        {
            LogMessage(true.ToString());
            return true;
        }
    }

    public bool CanPulseGuide
    {
        get
        {
            LogMessage(ToRetString(_canPulseGuide));
            return _canPulseGuide;
        }
    }

    public bool CanSetCCDTemperature
    {
        get
        {
            LogMessage(true.ToString());
            return true;
        }
    }

    public bool CanStopExposure
    {
        get
        {
            LogMessage(true.ToString());
            return true;
        }
    }

    private bool _coolerOn;

    public bool CoolerOn
    {
        get
        {
            CheckConnected($"read {nameof(CoolerOn)}", nameof(CoolerOn));
            CheckCapability(nameof(CoolerOn), HasCooler);

            LogMessage(ToRetString(_coolerOn));
            return _coolerOn;
        }

        // Turning the cooler off first sets _coolerOn so that the SetCCDTemperature setter
        // actually sends 30 to the camera, which it does only while the flag is on. As a side
        // effect the stored set point becomes 30, which a later CoolerOn=true sends unless the set
        // point is changed first.
        set
        {
            CheckConnected($"set {nameof(CoolerOn)}", nameof(CoolerOn));
            CheckCapability(nameof(CoolerOn), HasCooler);

            LogMessage(ToSetString(value));
            if (CanSetCCDTemperature && !value)
            {
                _coolerOn = true;
                SetCCDTemperature = 30; // Force a real off
            }

            _coolerOn = value;
            // Turning the cooler on sends the stored set point, which is the connect-time
            // temperature or the last value written to SetCCDTemperature.
            if (value)
                CheckResult(LanvenoLibrary.SetTemperature(_dev, _setPointTemperature), "SetTemperature");
        }
    }

    private double _coolerPower;

    /// <summary>
    /// Queries the wrapper on every read and keeps the last value in _coolerPower.
    /// </summary>
    public double CoolerPower
    {
        get
        {
            CheckConnected(nameof(CoolerPower), nameof(CoolerPower));
            CheckCapability(nameof(CoolerPower), HasCooler);

            CheckResult(LanvenoLibrary.GetCoolerPower(_dev, ref _coolerPower), "GetCoolerPower");
            LogMessage(ToRetString(_coolerPower));
            return _coolerPower;
        }
    }

    public double ElectronsPerADU
    {
        get
        {
            LogMessage(ToRetString(ElectronsADU));
            return ElectronsADU;
        }
    }

    public double ExposureMax
    {
        get
        {
            CheckConnected(nameof(ExposureMax), nameof(ExposureMax));
            LogMessage(ToRetString(MaxExposure));
            return MaxExposure;
        }
    }

    public double ExposureMin
    {
        get
        {
            CheckConnected(nameof(ExposureMin), nameof(ExposureMin));
            LogMessage(ToRetString(MinExposure));
            return MinExposure;
        }
    }

    public double ExposureResolution
    {
        get
        {
            CheckConnected(nameof(ExposureResolution), nameof(ExposureResolution));
            LogMessage(ToRetString(MinExposureResolution));
            return MinExposureResolution;
        }
    }

    private bool _fastReadout;

    /// <summary>
    /// With only one readout mode both accessors throw before any connection check. The getter
    /// returns the last value stored by the setter, false by default, without querying the camera.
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
        LogMessage(ToRetString(_fastReadout));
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
        LogMessage(ToSetString(_fastReadout));
        UpdateReadoutMode(value);
      }
    }

    /// <summary>
    /// Maps true to FastModeIndex and false to SlowModeIndex; the mode-0 fallback covers a
    /// single-mode list. After the camera mode changes, a test frame is taken.
    /// </summary>
    private void UpdateReadoutMode(bool fast)
    {
      _fastReadout = fast;
      var mode = MultipleModes ? (fast ? FastModeIndex : SlowModeIndex) : 0;
      LogMessage($"fast={fast}, mode={mode}, multiple modes={MultipleModes}, fast#={FastModeIndex}, slow#={SlowModeIndex}");
      CheckResult(LanvenoLibrary.SetCameraMode(_dev, mode), "SetCameraMode");
      UpdateReadoutMode();
    }

    /// <summary>
    /// Takes a 100 ms normal frame at 2x2 binning synchronously on the caller's thread and leaves
    /// the camera state untouched until the end. It then restores the old binning and clears
    /// _imageReady, so the test frame is never offered as an image.
    /// </summary>
    private void UpdateReadoutMode()
    {
      _imageReady = false;
      var binX = _binX;
      var binY = _binY;
      if (MaxBinX > 1 && MaxBinY > 1)
      {
        // The factors are written directly instead of through UpdateBinning, so StartX/NumX are
        // not rescaled for this frame.
        _binY = _binX = 2;
      }
      ExposeFrame(FrameType.Normal, 100, false);

      _binX = binX;
      _binY = binY;
      _imageReady = false;
    }

    public double FullWellCapacity
    {
        get
        {
            LogMessage(ToRetString(FullWell));
            return FullWell;
        }
    }

    /// <summary>
    /// The getter always reports 0, the setter always throws, and Gains is an empty list.
    /// </summary>
    public short Gain
    {
        get
        {
            short gain = 0;
            LogMessage($"gain={gain}");
            return gain;
        }

        set
        {
            LogMessage("Not implemented");
            throw new PropertyNotImplementedException(nameof(Gain), true);
        }
    }

    public short GainMax
    {
        get
        {
            LogMessage("Not implemented");
            throw new PropertyNotImplementedException(nameof(GainMax), false);
        }
    }

    public short GainMin
    {
        get
        {
            LogMessage("Not implemented");
            throw new PropertyNotImplementedException(nameof(GainMin), true);
        }
    }

    public ArrayList Gains
    {
        get
        {
            return new ArrayList();
        }
    }
    /// <summary>
    /// Loaded from the profile. Together with KeepShutterOpened it decides whether connect opens
    /// the shutter and whether DoExposure records the frame as dark.
    /// </summary>
    public bool HasShutter
    {
      get
      {
        LogMessage(ToRetString(_hasShutter));
        return _hasShutter;
      }
      internal set
      {
        _hasShutter = value;
        LogMessage(ToRetString(_hasShutter));
      }
    }
    public bool KeepShutterOpened
    {
      get
      {
        LogMessage(ToRetString(_keepShutterOpened));
        return _keepShutterOpened;
      }
      set
      {
        _keepShutterOpened = value;
        LogMessage(ToRetString(_keepShutterOpened));
      }
    }
    /// <summary>
    /// Reads the Base temperature type, reported here as the heat-sink temperature.
    /// </summary>
    public double HeatSinkTemperature
    {
        get
        {
            CheckConnected($"read {nameof(HeatSinkTemperature)}", nameof(HeatSinkTemperature));
            CheckCapability(nameof(HeatSinkTemperature), CanSetCCDTemperature);

            double hsTemp;
            CheckResult(LanvenoLibrary.ReadTemperature(_dev, TemperatureType.Base, out hsTemp), "ReadTemperature");
            LogMessage(ToRetString(hsTemp));
            return hsTemp;
        }
    }

    /// <summary>
    /// _imageReady is set by the exposure task and cleared by StartExposure, AbortExposure and the
    /// readout-mode test frame.
    /// </summary>
    private bool _imageReady;
    /// <summary>
    /// Volatile because AbortExposure writes it on a client thread while the exposure task reads
    /// it.
    /// </summary>
    private volatile bool _discardFrame;
    private bool _darkFrame;
    /// <summary>
    /// Indexed [x, y], with NumX columns and NumY rows.
    /// </summary>
    private int[,] _finalImageArray;
    private object[,] _imageArrayVariant;
    private double _lastExposureDuration;
    /// <summary>
    /// Set in ExposeFrame as a UTC string, but LastExposureStartTime formats _exposureStartTime
    /// instead.
    /// </summary>
    private string _lastExposureStartTime;

    public object ImageArray
    {
        get
        {
            CheckConnected($"read {nameof(ImageArray)}", nameof(ImageArray));
            if (!_imageReady)
            {
                LogMessage("Throwing InvalidOperationException because of a call to ImageArray before the first image has been taken!");
                throw new InvalidOperationException("Call to ImageArray before the first image has been taken!");
            }
            LogMessage("get");
            // Returns the same array instance that the next exposure fills in place when the
            // subframe size is unchanged, so a caller holding it sees its contents replaced.
            return _finalImageArray;
        }
    }

    public object ImageArrayVariant
    {
        get
        {
            CheckConnected($"read {nameof(ImageArrayVariant)}", nameof(ImageArrayVariant));
            if (!_imageReady)
            {
                LogMessage("Throwing InvalidOperationException because of a call to ImageArrayVariant before the first image has been taken!");
                throw new InvalidOperationException("Call to ImageArrayVariant before the first image has been taken!");
            }

            // Builds a new boxed copy on every call with the same [x, y] layout, so each element
            // is an int inside an object.
            int w = _finalImageArray.GetLength(0);
            int h = _finalImageArray.GetLength(1);
            _imageArrayVariant = new object[w, h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    _imageArrayVariant[i, j] = _finalImageArray[i, j];
            return _imageArrayVariant;
        }
    }

    /// <summary>
    /// true, if the exposure is finished
    /// </summary>
    public bool ImageReady
    {
        get
        {
            CheckConnected($"read {nameof(ImageReady)}", nameof(ImageReady));
            LogMessage(_imageReady.ToString());
            return _imageReady;
        }
    }

    /// <summary>
    /// always throws a PropertyNotImplementedException exception
    /// </summary>
    public bool IsPulseGuiding
    {
        get
        {
            LogMessage("Not implemented");
            throw new PropertyNotImplementedException(nameof(IsPulseGuiding), false);
        }
    }

    /// <summary>
    /// the length of the last exposure in s
    /// </summary>
    public double LastExposureDuration
    {
        get
        {
            CheckConnected($"read {nameof(LastExposureDuration)}", nameof(LastExposureDuration));
            if (!_imageReady)
            {
                LogMessage("Throwing InvalidOperationException because of a call to LastExposureDuration before the first image has been taken!");
                throw new InvalidOperationException("Call to LastExposureDuration before the first image has been taken!");
            }
            LogMessage(_lastExposureDuration.ToString());
            return _lastExposureDuration;
        }
    }

    public string LastExposureStartTime
    {
        get
        {
            CheckConnected($"read {nameof(LastExposureStartTime)}", nameof(LastExposureStartTime));
            if (!_imageReady)
            {
                LogMessage("Throwing InvalidOperationException because of a call to LastExposureStartTime before the first image has been taken!");
                throw new InvalidOperationException("Call to LastExposureStartTime before the first image has been taken!");
            }

            // The start time is converted to UTC and formatted without a zone.
            string timeString  = _exposureStartTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

            LogMessage(timeString);
            return timeString;
        }
    }

    public int MaxADU
    {
        get
        {
            CheckConnected($"read {nameof(MaxADU)}", nameof(MaxADU));
            LogMessage(ToRetString(maxADU));
            return maxADU;
        }
    }

    public short MaxBinX
    {
        get
        {
            CheckConnected($"read {nameof(MaxBinX)}", nameof(MaxBinX));
            LogMessage(ToRetString(_maxBinX));
            return _maxBinX;
        }
    }

    public short MaxBinY
    {
        get
        {
            CheckConnected($"read {nameof(MaxBinY)}", nameof(MaxBinY));
            LogMessage(ToRetString(_maxBinY));
            return _maxBinY;
        }
    }

    /// <summary>
    /// No connection check; zero or negative values are ignored silently, and the binned size is
    /// only validated against the sensor in DoExposure.
    /// </summary>
    public int NumX
    {
        get
        {
            LogMessage(_cameraNumX.ToString());
            return (int)_cameraNumX;
        }
        set
        {
            if (value <= 0)
                return;

            _cameraNumX = (uint) value;
            LogMessage(value.ToString());
        }
    }

    public int NumY
    {
        get
        {
            LogMessage(_cameraNumY.ToString());
            return (int)_cameraNumY;
        }
        set
        {
            if (value <= 0)
                return;

            _cameraNumY = (uint) value;
            LogMessage(value.ToString());
        }
    }

    /// <summary>
    /// The caller's member name becomes the log identifier unless a second argument is passed;
    /// CheckRange, for example, passes the property name.
    /// </summary>
    public void LogMessage(string message, [CallerMemberName] string funcName = "", LanvenoLogLevel level = LanvenoLogLevel.Verbose)
    {
        Log?.LogMessage(funcName, message);
    }

    public void LogError(Exception ex, [CallerMemberName] string funcName = "")
    {
        LogError("", ex, funcName);
    }

    /// <summary>
    /// Without a message only the exception text is logged; otherwise the message is followed by "
    /// - Exception: " and the exception text.
    /// </summary>
    public void LogError(string message, Exception ex, [CallerMemberName] string funcName = "")
    {
        Log?.LogIssue(funcName, message.IsNullOrWhiteSpace() ? "Exception: " + ex.Message : message + " - Exception: " + ex.Message);
    }

    /// <summary>
    /// Idle reports 100 when an image is ready and 0 otherwise. Active states report elapsed over
    /// requested time without clamping, so a 10 s exposure reads 25 after 2.5 s and 120 if the
    /// download is still running at 12 s. Any other state throws.
    /// </summary>
    public short PercentCompleted
    {
        get
        {
            CheckConnected($"{nameof(PercentCompleted)}", nameof(PercentCompleted));
            short percent;
            switch(_cameraState)
            {
                case CameraStates.cameraIdle:
                {
                    percent = (short)(_imageReady? 100: 0);
                    LogMessage($"imageready {percent}");
                    return percent;
                }
                case CameraStates.cameraExposing:
                case CameraStates.cameraReading:
                case CameraStates.cameraWaiting:
                case CameraStates.cameraDownload:
                {
                    percent = (short)((DateTime.Now - _exposureStartTime).TotalSeconds / _exposureDuration * 100);
                    LogMessage($"state {_cameraState}, get {percent}");
                    return percent;
                }
                default:
                {
                    LogMessage($"state {_cameraState}, invalid");
                    throw new InvalidOperationException("get PercentCompleted is not valid if the camera is not active");
                }
            }
        }
    }

    /// <summary>
    /// Micrometres after the conversion made on connect; a connection is required.
    /// </summary>
    public double PixelSizeX
    {
        get
        {
            CheckConnected($"{nameof(PixelSizeX)}", nameof(PixelSizeX));
            LogMessage(_pixelSizeX.ToString(CultureInfo.InvariantCulture));
            return _pixelSizeX;
        }
    }

    public double PixelSizeY
    {
        get
        {
            CheckConnected( $"{nameof(PixelSizeY)}", nameof(PixelSizeY));
            LogMessage(_pixelSizeY.ToString(CultureInfo.InvariantCulture));
            return _pixelSizeY;
        }
    }

    public void PulseGuide(GuideDirections direction, int duration)
    {
        LogMessage("Not implemented");
        throw new MethodNotImplementedException("PulseGuide");
    }

    /// <summary>
    /// -1 means no mode has been chosen since connect.
    /// </summary>
    private short _readoutMode = -1;

    public short ReadoutMode
    {
        get
        {
            CheckConnected(nameof(ReadoutMode), nameof(ReadoutMode));
            if (ReadoutModes == null || !MultipleModes)
            {
                LogMessage("Not implemented because ReadoutModes == null || ReadoutModes.Count < 1");
                throw new PropertyNotImplementedException(nameof(ReadoutMode), false);
            }

            // An unset or out-of-range stored mode is reported as 0.
            if (_readoutMode < 0 || _readoutMode >= ActualReadoutModes.Count)
            {
                return 0;
            }
            LogMessage($"{_readoutMode} ('{ActualReadoutModes[_readoutMode]}')");
            return _readoutMode;
        }

        // Allowed only with multiple modes and CanFastReadout false. The value must index
        // ActualReadoutModes; an unchanged value returns early, and a new one is sent to the
        // camera and followed by a test frame.
        set
        {
            CheckConnected(nameof(ReadoutMode), nameof(ReadoutMode));
            if (ReadoutModes == null || !MultipleModes)
            {
                LogMessage("Not implemented because ReadoutModes == null || ReadoutModes.Count < 1");
                throw new PropertyNotImplementedException(nameof(ReadoutMode), true);
            }
            if (CanFastReadout)
            {
                LogMessage("Not implemented because CanFastReadout == True");
                throw new PropertyNotImplementedException(nameof(ReadoutMode), true);
            }

            if (value < 0 || value >= ActualReadoutModes.Count)
            {
                LogMessage($"InvalidValueException, value {value}, range [0..{ActualReadoutModes.Count}]");
                throw new ArgumentException($"Invalid argument '{value}' for ReadoutMode", nameof(value));
            }

            if (_readoutMode == value)
            {
                LogMessage("ReadoutMode " + _readoutMode + " unchanged");
                return;
            }

            LogMessage($"Set ReadoutMode={value} ('{ActualReadoutModes[value]}'), multiple modes={MultipleModes}, fast#={FastModeIndex}, slow#={SlowModeIndex}");
            _readoutMode = value;
            CheckResult(LanvenoLibrary.SetCameraMode(_dev, value), "SetCameraMode");
            UpdateReadoutMode();
        }
    }

    /// <summary>
    /// Returns the live mode list, not a copy, so changes a caller makes to it alter
    /// ActualReadoutModes.
    /// </summary>
    public ArrayList ReadoutModes
    {
        get
        {
            CheckConnected("ReadoutModes", "ReadoutModes");
            LogMessage("ReadoutModes " + ActualReadoutModes.Count);
            foreach (object obj1 in ActualReadoutModes)
            {
                LogMessage($"       {obj1}");
            }
            return ActualReadoutModes;
        }
    }

    /// <summary>
    /// Reports the configured or auto-selected device name.
    /// </summary>
    public string SensorName
    {
        get
        {
            CheckConnected("SensorName", nameof(SensorName));

            LogMessage(ToRetString(DeviceName));
            return DeviceName;
        }
    }

    public SensorType SensorType
    {
        get
        {
            CheckConnected("SensorType", nameof(SensorType));
            LogMessage(ToRetString(sensorType));
            return sensorType;
        }
    }

    /// <summary>
    /// The getter returns the stored set point. While the cooler is off the setter checks only the
    /// -70..70 range, with no connection check, and stores the value.
    /// </summary>
    public double SetCCDTemperature
    {
        get
        {
            CheckConnected($"read {nameof(SetCCDTemperature)}", nameof(SetCCDTemperature));
            CheckCapability(nameof(SetCCDTemperature), CanSetCCDTemperature);
            LogMessage($"Return {_setPointTemperature}");
            return _setPointTemperature;
        }

        set
        {
            // The set point is only sent to the camera while the cooler flag is on; otherwise the
            // value is stored and sent when the cooler is turned on.
            if (!_coolerOn)
            {
                LogMessage($"Cooler is OFF, skip SetTemperature = {value}");
                CheckRange(nameof(SetCCDTemperature), -70d, value, 70d);
                _setPointTemperature = value;
                return;
            }
            CheckConnected($"set {nameof(SetCCDTemperature)}", nameof(SetCCDTemperature));
            CheckCapability(nameof(SetCCDTemperature), CanSetCCDTemperature);
            CheckRange(nameof(SetCCDTemperature), -70d, value, 70d);
            LogMessage($"Set {value}");
            CheckResult(LanvenoLibrary.SetTemperature(_dev, value), "SetTemperature");
            _setPointTemperature = value;
        }
    }

    /// <summary>
    /// Validation runs on the calling thread, so its errors reach the caller; the exposure then
    /// runs on a long-running task. Counting light frames
    /// happens before validation, so rejected requests still raise LightFramesCount.
    /// </summary>
    public void StartExposure(double duration, bool isLight)
    {
        // Cleared first so ImageReady reads false from this call until the exposure task finishes.
        _imageReady = false;
        if (isLight)
            LightFramesCount++;
        DoExposure(duration, isLight);
    }

    /// <summary>
    /// Converts seconds to rounded milliseconds, e.g. 2.5 s to 2500 ms and 0.0004 s to 0 ms. It
    /// then checks duration (light frames only), binning and subframe on the caller's thread,
    /// throwing InvalidValueException and setting _lastError on the first failure.
    /// </summary>
    private void DoExposure(double duration, bool isLight)
    {
        int exposureMs = (int)Math.Round(duration * 1000d);

        LogMessage(string.Format(CultureInfo.InvariantCulture, "Duration {0}s, exposure = {1} ms, Light {2}, light count:{3}", duration, exposureMs, isLight, LightFramesCount));

        CheckConnected("", nameof(DoExposure));
        if (isLight)
        {
            if (duration > ExposureMax || duration < ExposureMin)
            {
                _lastError = "Incorrect exposure duration";
                LogMessage($"Incorrect exposure Duration {duration}");
                throw new InvalidValueException("DoExposure Duration", duration.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "{0} to {1}", ExposureMax, ExposureMin));
            }
        }

        if (BinX > MaxBinX || BinX < 1)
        {
            _lastError = "Incorrect bin X factor";
            LogMessage($"Incorrect BinX {BinX}");
            throw new InvalidValueException("DoExposure BinX", BinX.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "1 to {0}", MaxBinX));
        }
        if (BinY > MaxBinY || BinY < 1)
        {
            _lastError = "Incorrect bin Y factor";
            LogMessage($"Incorrect BinY {BinY}");
            throw new InvalidValueException("DoExposure BinY", BinY.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "1 to {0}", MaxBinY));
        }
        // Start and size are compared in unbinned pixels. For example, with width 1024 and BinX 2,
        // StartX 100 with NumX 400 passes because (400+100)*2 = 1000, while NumX 413 fails because
        // it gives 1026.
        if (StartX < 0 || StartX * BinX >= CameraXSize)
        {
            _lastError = "Incorrect Start X position";
            LogMessage($"Incorrect Start X {StartX}");
            throw new InvalidValueException("DoExposure StartX", StartX.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "0 to {0}", CameraXSize / BinX));
        }
        if (StartY < 0 || StartY * BinY >= CameraYSize)
        {
            _lastError = "Incorrect Start Y position";
            LogMessage($"Incorrect Start Y {StartY}");
            throw new InvalidValueException("DoExposure StartY", StartY.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "0 to {0}", CameraYSize / BinY));
        }
        if (_cameraNumX < 1 || (_cameraNumX + StartX) * BinX > CameraXSize)
        {
            _lastError = "Incorrect Num X value";
            LogMessage($"Incorrect Num X {_cameraNumX}");
            throw new InvalidValueException("DoExposure cameraNumX", _cameraNumX.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "1 to {0}", CameraXSize / BinX));
        }
        if (_cameraNumY < 1 || (_cameraNumY + StartY) * BinY > CameraYSize)
        {
            _lastError = "Incorrect Num Y value";
            LogMessage($"Incorrect Num Y {_cameraNumY}");
            throw new InvalidValueException("DoExposure cameraNumY", _cameraNumY.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "1 to {0}", CameraYSize / BinY));
        }

        // The dark flag is recorded only when a shutter is present and not kept open.
        if (_hasShutter && !_keepShutterOpened)
        {
          _darkFrame = !isLight;
        }

        var frameType = isLight ? FrameType.Normal : FrameType.Dark;
        // Start time and duration are recorded before the task starts so PercentCompleted has a
        // base at once; _discardFrame is reset so an earlier abort cannot suppress this frame.
        _exposureStartTime = DateTime.Now;
        _exposureDuration = _lastExposureDuration = duration;
        _discardFrame = false;
        // LongRunning suits a task that sleeps while polling. The call returns immediately, and
        // errors inside ExposeFrame are only logged, never reported to the caller.
        Task.Factory.StartNew(() =>
        {
            ExposeFrame(frameType, exposureMs, true);
            // ImageReady is set even if ExposeFrame caught and logged an error; only an abort clears it.
            _imageReady = !_discardFrame;
            LogMessage("Finished");
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
    }

    /// <summary>
    /// Runs one acquisition. setCameraState is false for the readout-mode test frame, so only real
    /// exposures show Exposing and Download, but every run ends by setting the state to idle.
    /// </summary>
    private void ExposeFrame(FrameType frameType, int exposureMs, bool setCameraState)
    {
        if (setCameraState)
            _cameraState = CameraStates.cameraExposing;
        // Buffer length is the unbinned subframe size NumX*NumY; the buffer and the final image
        // array are reallocated when that count or the array shape changes.
        uint arrLen = _cameraNumX * _cameraNumY;
        // On the first run _buffer is null, so the short-circuit allocates both arrays before
        // _finalImageArray is ever read.
        if (_buffer == null || _buffer.Length != arrLen || _finalImageArray.GetLength(0) != _cameraNumX || _finalImageArray.GetLength(1) != _cameraNumY)
        {
            LogMessage("Allocating buffer", "ExposeFrame", LanvenoLogLevel.Debug);
            _buffer = new ushort[arrLen];
            _finalImageArray = new int[_cameraNumX, _cameraNumY];
        }

        try
        {
            // With UseRbi and RbiFlushes 2, a normal frame runs Flood, Exposing, Download
            // (discarded), RbiFlush, Exposing, Download (discarded), then Exposure, Exposing and
            // Download (kept), then Done. A RowByRowExposure frame starts at RbiFlush instead of
            // Flood.
            int numRbiFlushes = 0;
            AcquisitionState nextState = AcquisitionState.Exposure;
            if (UseRbi && RbiFlushes > 0)
            {
              numRbiFlushes = RbiFlushes;
              nextState = frameType == FrameType.RowByRowExposure ? AcquisitionState.RbiFlush : AcquisitionState.Flood;
              LogMessage("UseRbi="+UseRbi+", RbiFlushes="+RbiFlushes);
            }
            // Binned start offsets become unbinned sensor offsets relative to the visible area.
            // For example, left 10, StartX 50, BinX 2 and NumX 100 give an area from x = 110 to
            // 210.
            int xSkipped = StartX * BinX;
            int ySkipped = StartY * BinY;
            long xEnd = (long)(xSkipped + _cameraNumX);
            long yEnd = (long)(ySkipped + _cameraNumY);
            CheckResult(LanvenoLibrary.SetImageArea(_dev, (int)(_cameraLeft + xSkipped), (int)(_cameraTop + ySkipped), (int)(_cameraLeft + xEnd), (int)(_cameraTop + yEnd)), "SetImageArea");
            CheckResult(LanvenoLibrary.SetHBin(_dev, BinX), "SetHBin=" + BinX);
            CheckResult(LanvenoLibrary.SetVBin(_dev, BinY), "SetVBin=" + BinY);

            bool takingFrame = true;
            while (nextState != AcquisitionState.Done)
            {
                switch (nextState)
                {
                    // The flood step is a row-by-row frame lasting RbiExposure ms with TDI
                    // switched off.
                    case AcquisitionState.Flood:
                    {
                        LanvenoLibrary.SetTDI(_dev, 0, 0);
                        CheckResult(LanvenoLibrary.SetExposureTime(_dev, RbiExposure), "RbiExposure=" + RbiExposure + "ms");
                        CheckResult(LanvenoLibrary.SetFrameType(_dev, FrameType.RowByRowExposure), "FrameType=RbiFlush");
                        LanvenoLibrary.HandleError(LanvenoLibrary.ExposeFrame(_dev), false);
                        nextState = AcquisitionState.Exposing;
                        break;
                    }
                    // Each later flush is a zero-length dark frame.
                    case AcquisitionState.RbiFlush:
                    {
                        LanvenoLibrary.SetTDI(_dev, 0, 0);
                        CheckResult(LanvenoLibrary.SetExposureTime(_dev, 0), "RbiExposure=0ms");
                        CheckResult(LanvenoLibrary.SetFrameType(_dev, FrameType.Dark), "FrameType=Dark");
                        LanvenoLibrary.HandleError(LanvenoLibrary.ExposeFrame(_dev), false);
                        nextState = AcquisitionState.Exposing;
                        break;
                    }
                    case AcquisitionState.Exposure:
                    {
                        CheckResult(LanvenoLibrary.SetExposureTime(_dev, exposureMs), "Exposure=" + exposureMs + "ms");
                        CheckResult(LanvenoLibrary.SetFrameType(_dev, frameType), "FrameType=" + frameType);
                        // A TDI failure is logged and the exposure continues.
                        Ext.TryC(() => { LanvenoLibrary.SetTDI(_dev, 0, 0); }, MessageFailed);
                        _lastExposureStartTime = DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss",
                                             CultureInfo.InvariantCulture);
                                    LogMessage("AcquisitionState.Exposure");
                        LanvenoLibrary.HandleError(LanvenoLibrary.ExposeFrame(_dev), false);
                        nextState = AcquisitionState.Exposing;
                        break;
                    }
                    case AcquisitionState.Exposing:
                    {
                        DeviceStatus devStatus = default(DeviceStatus);
                        int timeLeft = 0;
                        // If either status query fails, the loop goes to Download with takingFrame
                        // false, so the final frame is not read; flush reads still happen while
                        // flushes remain.
                        if ((LanvenoLibrary.GetDeviceStatus(_dev, ref devStatus) < 0) ||
                            (LanvenoLibrary.GetExposureStatus(_dev, ref timeLeft) < 0))
                        {
                            LogMessage("Either GetDeviceStatus or GetExposureStatus failed!");
                            takingFrame = false;
                            nextState = AcquisitionState.Download;
                            break;
                        }

                        bool expDone = (devStatus == DeviceStatus.LanvenoDevStatExposureComplete) || (devStatus == DeviceStatus.LanvenoDevStatError);

                        // Done means complete or error with no time left, or the data-available
                        // bit set while not in error.
                        if ((expDone && (timeLeft == 0)) || ((devStatus != DeviceStatus.LanvenoDevStatError) && ((devStatus & DeviceStatus.LanvenoDevStatDataAvailable) != 0)))
                        {
                            nextState = AcquisitionState.Download;
                            if ((numRbiFlushes == 0) && UseRbi && (RbiFlushes > 0))
                            {
                                LogMessage("RBI Done");
                            }

                            break;
                        }

                        // Polls no more often than every 200 ms; a timeLeft of 50 gives a 51 ms
                        // sleep.
                        Thread.Sleep((timeLeft > 200) ? 200 : timeLeft + 1);
                        break;
                    }
                    case AcquisitionState.Download:
                    {
                        // We are done with exposure, so we can do more RBI
                        if (numRbiFlushes > 0)
                        {
                            Ext.TryC(()=> { FillImageArray(false); }, MessageFailed);
                            numRbiFlushes--;
                            nextState = numRbiFlushes > 0 ? AcquisitionState.RbiFlush : AcquisitionState.Exposure;
                        }
                        else
                        {
                            if (takingFrame)
                            {
                                _downloadingFrame = true;
                                if (setCameraState)
                                    _cameraState = CameraStates.cameraDownload;
                                // Read errors are logged and the loop still ends; _imageReady is
                                // then decided by the task from _discardFrame alone.
                                Ext.TryC(() => { FillImageArray(true); }, MessageFailed);
                                _downloadingFrame = false;
                            }

                            nextState = AcquisitionState.Done;
                        }

                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
        // Reached after success and after any logged exception alike, so the camera never stays in
        // an active state.
        _cameraState = CameraStates.cameraIdle;
    }

    /// <summary>
    /// Pins _buffer so the garbage collector cannot move it while GrabRow writes NumY rows of
    /// NumX*2 bytes into it. With copy set, the row-major buffer is spread into the [x, y] array:
    /// for width 3, buffer index 4 lands at [1, 1].
    /// </summary>
    private void FillImageArray(bool copy = true)
    {
        LogMessage("started");
        int w = (int) _cameraNumX;
        int h = (int) _cameraNumY;
        int wBytes = sizeof(ushort) * w;
        unsafe
        {
            fixed (ushort* pBuf = _buffer)
            {
                byte* ptr = (byte*)pBuf;
                for (var j = 0; j < h; j++)
                {
                    LanvenoLibrary.HandleError(LanvenoLibrary.GrabRow(_dev, ptr, wBytes), false);
                    ptr += wBytes;
                }
            }
        }

        if (copy)
        {
            int k = 0;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    _finalImageArray[i, j] = _buffer[k++];
        }
        LogMessage("done");
    }

    public int StartX
    {
        get
        {
            CheckConnected("read StartX", nameof(StartX));

            LogMessage(_cameraStartX.ToString());
            return (int)_cameraStartX;
        }
        // Odd or negative values are changed by ClipSize before storing; the result is checked
        // against the sensor only when an exposure starts.
        set
        {
            CheckConnected("set StartX", nameof(StartX));

            _cameraStartX = (uint) ClipSize(value);
            LogMessage(value.ToString());
        }
    }

    public int StartY
    {
        get
        {
            CheckConnected("read StartY", nameof(StartY));

            LogMessage(_cameraStartY.ToString());
            return (int)_cameraStartY;
        }
        set
        {
            CheckConnected("set StartY", nameof(StartY));

            _cameraStartY = (uint) ClipSize(value);
            LogMessage(_cameraStartY.ToString());
        }
    }

    /// <summary>
    /// Cancels an active exposure and, unlike AbortExposure, marks the image ready. Idle is left
    /// alone, and any other state throws InvalidOperationException.
    /// </summary>
    public void StopExposure()
    {
        CheckConnected("stop exposure", nameof(StopExposure));
        CheckCapability(nameof(StopExposure), CanStopExposure);
        LogMessage($"State {CameraState}");
        switch(CameraState)
        {
            case CameraStates.cameraExposing:
            case CameraStates.cameraReading:
            case CameraStates.cameraWaiting:
            case CameraStates.cameraDownload:
            {
                CheckResult(LanvenoLibrary.CancelExposure(_dev), "CancelExposure");
                _cameraState = CameraStates.cameraIdle;
                _imageReady = true;
                break;
            }

            case CameraStates.cameraIdle:
            {
                break;
            }

            default:
            {
                LogMessage("Not exposing");
                throw new InvalidOperationException("StopExposure not possible if not exposing");
            }
        }
    }
    #endregion
    #region Support Code

    private static string ToSetString<T>(T value)
    {
        return string.Format("Set {0}", value);
    }

    private static string ToRetString<T>(T value)
    {
        return string.Format("Return {0}", value);
    }

    /// <summary>
    /// Clears bit 0 and every bit above 15: 101 becomes 100, 70000 becomes 4464, and -2 becomes
    /// 65534.
    /// </summary>
    private static int ClipSize(int value)
    {
        return value & 0xFFFE;
    }

    /// <summary>
    /// Negative wrapper results are errors; zero and positive values pass. The exception is a plain
    /// Exception carrying the operation text.
    /// </summary>
    internal void CheckResult(int result, string message)
    {
        if (result < 0)
        {
            LogMessage($"{message}, Error result = {result}");
            throw new Exception(message);
        }
    }

    /// <summary>
    /// The caller's member name, taken through CallerMemberName, is put into the
    /// NotConnectedException message.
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
    /// Both bounds are inclusive.
    /// </summary>
    private void CheckRange(string identifier, double min, double value, double max)
    {
        if (value > max || value < min)
        {
            LogMessage($"{value} is not in rang [{min},{max}]", identifier);
            throw new InvalidValueException(identifier, value.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, "{0} to {1}", min, max));
        }
    }

    private void CheckCapability(string identifier, bool capability)
    {
        CheckCapability(identifier, capability, false);
    }

    /// <summary>
    /// accessorSet tells PropertyNotImplementedException whether the setter or the getter was
    /// refused.
    /// </summary>
    private void CheckCapability(string identifier, bool capability, bool accessorSet)
    {
        if (!capability)
        {
            LogMessage("Not Implemented", identifier);
            throw new PropertyNotImplementedException(identifier, accessorSet);
        }
    }

    /// <summary>
    /// Passing by ref lets the caller's variable be cleared too; for Log this nulls the shared
    /// static logger.
    /// </summary>
    private static void Dispose<T>(ref T disposable) where T : IDisposable
    {
        disposable?.Dispose();
        disposable = default(T);
    }
    #endregion

    #region Flat camera management & control

    private static void GetDevices()
    {
        EnumerateCameras((int) (LanvenoCameraDomain.Camera | LanvenoCameraDomain.Usb));
    }

    /// <summary>
    /// Rebuilds ListName and ListDomain from the native list, where ListFirst and ListNext return 0
    /// while entries remain. Failures are rethrown as Exception with the original message, and the
    /// last delegate given to Ext.Try calls DeleteList.
    /// </summary>
    private static void EnumerateCameras(int enumDomain)
    {
        Ext.Try(
            () =>
            {
                ListName.Clear();
                ListDomain.Clear();

                LanvenoLibrary.HandleError(LanvenoLibrary.CreateList(enumDomain), false);

                string listEntryName;
                string hwDat;
                int listEntryDomain;
                if (LanvenoLibrary.ListFirst(out listEntryDomain, out listEntryName, out hwDat) != 0) return;

                do
                {
                    ListName.Add(listEntryName);
                    ListDomain.Add(listEntryDomain);
                }
                while (LanvenoLibrary.ListNext(ref listEntryDomain, ref listEntryName, ref hwDat) == 0);
            },
            ex =>
            {
                throw new Exception("EnumerateCameras -> exception " + ex.Message);
            }, () => LanvenoLibrary.DeleteList());
    }

    #endregion

    #region StoreConfiguration

    /// <summary>
    /// Every value follows one pattern: missing keys yield the default, a blank value keeps the
    /// reset default, and an unparsable value throws InvalidValueException.
    /// </summary>
    internal void ReadProfile()
    {
        using (var driverProfile = new Profile(true))
        {
            driverProfile.DeviceType = "Camera";
            IsLogEnabled = Convert.ToBoolean(driverProfile.GetValue(DriverId, TraceStateProfileName, string.Empty,
                TraceStateDefault));

            string val = driverProfile.GetValue(DriverId, LanvenoDeviceProfileName, string.Empty, LanvenoDeviceDefault);
            if (!val.IsNullOrWhiteSpace())
            {
                // Only a value with exactly one colon is used: "Cam:123" gives name "Cam" and
                // serial "123", while a value with no colon or with two colons leaves both empty.
                string[] parts = val.Split(':');
                if (parts.Length == 2)
                {
                    DeviceName = parts[0];
                    DeviceSerialNo = parts[1];
                }
            }

            #region read LANVENO modes

            string sModeIndex = driverProfile.GetValue(DriverId, ModeIndexProfileName, string.Empty, 0.ToString());
            ModeIndex = 0;
            int iModeIndex = 0;
            if (!sModeIndex.IsNullOrWhiteSpace() && !int.TryParse(sModeIndex, out iModeIndex))
            {
              throw new InvalidValueException("Invalid LANVENO ModeIndex int value in the profile!");
            }
            ModeIndex = iModeIndex;

            string sCanFastReadout = driverProfile.GetValue(DriverId, CanFastReadoutProfileName, string.Empty,
        false.ToString());
            CanFastReadout = false;
            bool bCanFastReadout = false;
            if (!sCanFastReadout.IsNullOrWhiteSpace() && !bool.TryParse(sCanFastReadout, out bCanFastReadout))
            {
              throw new InvalidValueException("Invalid LANVENO CanFastReadout bool value in the profile!");
            }

            CanFastReadout = bCanFastReadout;

            string sUseRbi = driverProfile.GetValue(DriverId, UseRbiProfileName, string.Empty,
        false.ToString());
            UseRbi = false;
            bool bUseRbi = false;
            if (!sUseRbi.IsNullOrWhiteSpace() && !bool.TryParse(sUseRbi, out bUseRbi))
            {
              throw new InvalidValueException("Invalid LANVENO UseRbi bool value in the profile!");
            }

            UseRbi = bUseRbi;

            string sRbiFlushes = driverProfile.GetValue(DriverId, RbiFlushesProfileName, string.Empty, 0.ToString());
            RbiFlushes = 0;
            int iRbiFlushes = 0;
            if (!sRbiFlushes.IsNullOrWhiteSpace() && !int.TryParse(sRbiFlushes, out iRbiFlushes))
            {
              throw new InvalidValueException("Invalid LANVENO RbiFlushes int value in the profile!");
            }

            RbiFlushes = iRbiFlushes;

            string sRbiExposure = driverProfile.GetValue(DriverId, RbiExposureProfileName, string.Empty, 0.ToString());
            RbiExposure = 0;
            int iRbiExposure = 0;
            if (!sRbiExposure.IsNullOrWhiteSpace() && !int.TryParse(sRbiExposure, out iRbiExposure))
            {
              throw new InvalidValueException("Invalid LANVENO RbiExposure int value in the profile!");
            }

            RbiExposure = iRbiExposure;
            string sStartShutter = driverProfile.GetValue(DriverId, StartShutterOnCameraConnectedProfileName, string.Empty,
               true.ToString());
            StartShutterOnCameraConnected = true;
            // TryParse writes straight into the static flag, leaving it false before the exception
            // when the text is not a boolean.
            if (!sStartShutter.IsNullOrWhiteSpace() && !bool.TryParse(sStartShutter, out StartShutterOnCameraConnected))
            {
                throw new InvalidValueException("Invalid LANVENO StartShutter bool value in the profile!");
            }

            string sHasShutter = driverProfile.GetValue(DriverId, "HasShutter", string.Empty,
               false.ToString());
            _hasShutter = false;
            bool bHasShutter = false;
            if (!sHasShutter.IsNullOrWhiteSpace() && !bool.TryParse(sHasShutter, out bHasShutter))
            {
                throw new InvalidValueException("Invalid LANVENO HasShutter bool value in the profile!");
            }

            _hasShutter = bHasShutter;

            string sKeepShutterOpened = driverProfile.GetValue(DriverId, "KeepShutterOpened", string.Empty,
               false.ToString());
            _keepShutterOpened = false;
            bool bKeepShutterOpened = false;
            if (!sKeepShutterOpened.IsNullOrWhiteSpace() && !bool.TryParse(sKeepShutterOpened, out bKeepShutterOpened))
            {
                throw new InvalidValueException("Invalid LANVENO KeepShutterOpened bool value in the profile!");
            }

            _keepShutterOpened = bKeepShutterOpened;
            // Sensor size from the profile applies until GetSensorBounds replaces it on connect.
            string sCcdWidth = driverProfile.GetValue(DriverId, LanvenoCameraWidth, string.Empty, 0.ToString());
            _ccdWidth = 0;
            if (!sCcdWidth.IsNullOrWhiteSpace() && !uint.TryParse(sCcdWidth, out _ccdWidth))
            {
              throw new InvalidValueException("Invalid LANVENO CameraWidth uint value in the profile!");
            }

            string sCcdHeight = driverProfile.GetValue(DriverId, LanvenoCameraHeight, string.Empty, 0.ToString());
            _ccdHeight = 0;
            if (!sCcdHeight.IsNullOrWhiteSpace() && !uint.TryParse(sCcdHeight, out _ccdHeight))
            {
                throw new InvalidValueException("Invalid LANVENO CameraHeight uint value in the profile!");
            }

            string sSlowModeIndex = driverProfile.GetValue(DriverId, LanvenoSlowModeIndex, string.Empty, 0.ToString());
            SlowModeIndex = 0;
            uint uiSlowModeIndex = 0;
            // Parsing as uint rejects negative indices before they are stored as int.
            if (!sSlowModeIndex.IsNullOrWhiteSpace() && !uint.TryParse(sSlowModeIndex, out uiSlowModeIndex))
            {
                throw new InvalidValueException("Invalid LANVENO Slow Mode Index uint value in the profile!");
            }
            SlowModeIndex = (int)uiSlowModeIndex;

            string sFastModeIndex = driverProfile.GetValue(DriverId, LanvenoFastModeIndex, string.Empty, 0.ToString());
            FastModeIndex = 0;
            uint uiFastModeIndex = 0;
            if (!sFastModeIndex.IsNullOrWhiteSpace() && !uint.TryParse(sFastModeIndex, out uiFastModeIndex))
            {
                throw new InvalidValueException("Invalid LANVENO Fast Mode Index uint value in the profile!");
            }
            FastModeIndex = (int)uiFastModeIndex;

            string sLightFramesCount = driverProfile.GetValue(DriverId, StrLightFramesCount, string.Empty, 0.ToString());
            LightFramesCount = 0;
            uint uiLightFramesCount = 0;
            if (!sLightFramesCount.IsNullOrWhiteSpace() && !uint.TryParse(sLightFramesCount, out uiLightFramesCount))
            {
                throw new InvalidValueException("Invalid LANVENO Light Frames Count int value in the profile!");
            }
            LightFramesCount = (int)uiLightFramesCount;
            #endregion

        }
    }

    /// <summary>
    /// Writes every value that ReadProfile reads, under the same names. The device entry is stored
    /// as "name:serial", and bool.ToString output such as "True" parses back with bool.TryParse.
    /// </summary>
    internal void WriteProfile()
    {
        using (var driverProfile = new Profile())
        {
            driverProfile.DeviceType = "Camera";
            driverProfile.WriteValue(DriverId, TraceStateProfileName, IsLogEnabled.ToString());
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

    /// <summary>
    /// States of ExposeFrame's acquisition loop; transitions are made only by its switch, not by
    /// the numeric values.
    /// </summary>
    private enum AcquisitionState
    {
        Flood = 0,
        Exposure = 1,
        Done = 2,
        Exposing = 3,
        RbiFlush = 4,
        Download = 5,
    }
  }
}
