/*
 * Runs the ASCOM camera's connection lifecycle: it sets shared paths and defaults at load, then
 * opens or closes the LANVENO device whenever Connected changes to a new value. ConnectCamera
 * picks a device from the saved profile or the device list and opens it through WrapperPro. It
 * then reads capabilities, black levels, non-volatile merge data and gains, pushes the profile to
 * the camera and starts a background temperature loop. That loop polls temperature, forwards
 * changes to the server, triggers forced sensor training and checks GPS until it is cancelled or
 * the camera disconnects. The shared ServerCommand flag is set false at the start of a connect,
 * true only around ProfileToCamera and again at the end, and false while the setup dialog is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using ASCOM.DeviceInterface;
using LANVENO.Server.Contracts;
using LANVENO.Server.Contracts.Communication.ScsServices.Service;
using ElvoLor;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using static ASCOM.LANVENO.Kepler.UI.LanvenoDevices;

#pragma warning disable 1591

namespace ASCOM.LANVENO.Kepler
{
    /// <inheritdoc />
    /// <summary>
    ///     ASCOM Camera driver for LANVENO_Kepler.
    /// </summary>
    public partial class Camera : InternalServerDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoProProfile, ILanvenoProAscomCamera,
        ILanvenoAscomCamera, IAscomCameraDriver, IAscomDriver, IDisposable
    {
        #region Fields

        /// <summary>
        /// Maps each custom action name to a handler that takes and returns a string.
        /// InitializeActionsList fills it in the constructor, and its keys are exactly what
        /// SupportedActions reports.
        /// </summary>
        private readonly Dictionary<string, Func<string, string>> _actions =
            new Dictionary<string, Func<string, string>>();

        private readonly LanvenoProProfile _profile = new LanvenoProProfile();

        /// <summary>
        /// Device handle from WrapperPro.Open. -1 means no device is open: ConnectCamera treats any
        /// value of 0 or below after Open as a failure, and DisconnectCamera resets it to -1.
        /// </summary>
        private int _dev = -1;
        /// <summary>
        /// Binning and maximum binning start at 1x1 until capabilities are read.
        /// </summary>
        private short _binX = 1;
        private short _binY = 1;
        private short _maxBinX = 1;
        private short _maxBinY = 1;

        private SenseMode
            _mode = SenseMode.Empty;

        private readonly bool _omitOddBins = true;

        private DateTime _exposureStartTime = DateTime.MinValue;

        private bool _areaUpdated = true;
        private int _modeIndex = -1;

        /// <summary>
        /// TrainSensor does nothing while this is true, and the temperature loop clears it after
        /// its first pass, so the first reading after connect never forces training.
        /// </summary>
        private bool _firstTraining = true;
        private SenseMode[] _modes = Array.Empty<SenseMode>();


        private int _lastKnownBinX = -1;
        private int _lastKnownBinY = -1;

        // LANVENO Camera Server communication
        private readonly Dictionary<long, IScsServiceClient>
            _serverClients = new Dictionary<long, IScsServiceClient>();

        #endregion

        #region Properties

        public double ManualMergeOffset
        {
            get => _manualMergeOffset;
            // Passes a do-nothing callback, so the value is stored through SendMessageToServer
            // without naming any client setter.
            set => SendMessageToServer(ref _manualMergeOffset, value, _ => { });
        }

        public uint BlackLevelLo
        {
            get => _blackLevelLo;
            // Lo properties target the LDR channel and Hi properties the HDR channel.
            set => SetBlackLevel(ref _blackLevelLo, value, FPROBLACKADJUSTCHAN.LDR);
        }

        public uint BlackLevelHi
        {
            get => _blackLevelHi;
            set => SetBlackLevel(ref _blackLevelHi, value, FPROBLACKADJUSTCHAN.HDR);
        }

        public uint BlackSunLo
        {
            get => _blackSunLo;
            set => SetBlackSun(ref _blackSunLo, value, FPROBLACKADJUSTCHAN.LDR);
        }

        public uint BlackSunHi
        {
            get => _blackSunHi;
            set => SetBlackSun(ref _blackSunHi, value, FPROBLACKADJUSTCHAN.HDR);
        }

        public uint MergeThreshold
        {
            get => _mergeThreshold;
            set => SendMessageToServer(ref _mergeThreshold, value, t => t.SetMergeThreshold(value));
        }

        public bool EnableLED
        {
            get => _enableLED;
            set
            {
                // The server message is sent even when disconnected; the hardware LED is only
                // written once a device handle exists.
                SendMessageToServer(ref _enableLED, value, t => t.SetEnableLED(value));
                if (!Connected)
                    return;

                CheckResult(() => WrapperPro.SetLED(_dev, value), $"EnableLED = {value}");
            }
        }

        public bool ScaleX16
        {
            get => _scaleX16;
            set => SendMessageToServer(ref _scaleX16, value, t => t.SetScaleX16(value));
        }

        public bool AsInt32
        {
            get => _asInt32;
            set => SendMessageToServer(ref _asInt32, value, t => t.SetAsInt32(value));
        }

        public bool DoIntegrateFrames
        {
            get => _doIntegrateFrames;
            set => SendMessageToServer(ref _doIntegrateFrames, value, t => t.SetDoIntegrateFrames(value));
        }

        public int FramesToIntegrate
        {
            get => _framesToIntegrate;
            set => SendMessageToServer(ref _framesToIntegrate, value, t => t.SetFramesToIntegrate(value));
        }

        public int LightFramesCount
        {
            get => _lightFramesCount;
            set => SendMessageToServer(ref _lightFramesCount, value, t => t.SetLightFramesCount(value));
        }

        public LanvenoGPSState CurrentGPSState { get; private set; }

        public FPRODEVICEINFO? Device
        {
            get => _deviceInfo;
            set
            {
                // Selecting a device copies its friendly name and serial number; ConnectCamera
                // later matches the device list against these two strings. Setting null clears
                // both to empty.
                _deviceInfo = value;
                if (_deviceInfo.HasValue)
                {
                    DeviceName = _deviceInfo.Value.cFriendlyName;
                    DeviceSerialNo = _deviceInfo.Value.cSerialNo;
                    return;
                }

                DeviceName = DeviceSerialNo = string.Empty;
            }
        }

        public string DeviceName { get; private set; }

        public string DeviceSerialNo { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Runs once per process, before any instance: it prepares the shared empty arrays, DPI
        /// awareness and themes, and locates the server folder.
        /// </summary>
        static Camera()
        {
            EmptyArrayObjects = Array.Empty<object>();
            EmptyGainTable = Array.Empty<SensorGain>();
            Common.SetDpiAware();
            Common.LoadThemes();

            CamServerPath = string.Empty;
            try
            {
                // If the assembly location cannot be resolved, the exception is swallowed and
                // CamServerPath stays empty.
                CamServerPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception)
            {
            }

            // Settings live under the local application data folder in LANVENO\ASCOM, created here
            // if missing.
            SettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANVENO", "ASCOM");
            if (!Directory.Exists(SettingsFolder))
                Directory.CreateDirectory(SettingsFolder);
        }

        public Camera()
        {
            // Logging hooks are wired first so that every later step in the constructor, including
            // property setters, reports through this driver's log.
            Prelude.LogError = LogError;
            Prelude.LogErrorMsg = LogError;
            Prelude.LogMessage = LogMessage;

            InitializeActionsList();

            var assemblyVersion = GetType().Assembly.GetName().Version;
            // GetLibVersion returns 0 on success; any other result shows the library version as
            // "unknown".
            var libVersion = WrapperPro.GetLibVersion(out var version) == 0 ? version : "unknown";
            LogMessage($"VERSION: v.{libVersion} - ({assemblyVersion})");
            LogMessage("Start initialization");
            LogMessage("CamServerPath=" + CamServerPath);

            FrameExposureDelay = 0;
            _postDummyPixels = 0;
            FramePassChannel = FinalDataType.Merged;
            MergeCoefficientsType = MergeCoefficientsType.UseNvData;
            IsAutoForceTraining = true;
            AutoForceRangeTemperature = 5;
            StartCamServerOnCameraConnected = true;
            AscomControlsShutter = true;
            ScaleX16 = true;
            AsInt32 = false;

            foreach (StorePropertyAttribute property in LanvenoProProfile.Properties)
                LogMessage(property.PropertyInfo.Name ?? string.Empty);

            DeviceName = string.Empty;
            DeviceSerialNo = string.Empty;
            // Goes through the MergeThreshold setter, so the default of 3800 is also sent via
            // SendMessageToServer. ConnectCamera later copies it to DefaultMergeThreshold, and
            // ReadStorageNV replaces that with the stored threshold.
            MergeThreshold = 3800;
            IsHDR = false;
            _connectedState = false;

            LogMessage("Completed initialization");
        }

        #endregion

        #region Methods

        #region Private Methods

        // This function starts the thread that monitors the temperature of the camera.
        private void MeasureTemperatureFun(object obj)
        {
            // Entry point of the long-running temperature task; the loop runs inside Prelude.Try,
            // framed by start and finish log lines.
            LogMessage("Started", nameof(MeasureTemperatureFun));
            Prelude.Try(MeasureTemperatureLoop);
            LogMessage("Finished", nameof(MeasureTemperatureFun));
        }

        private void MeasureTemperatureLoop()
        {
            // The loop ends on cancellation or as soon as the camera is no longer connected.
            // During an exposure it only sleeps in one-second steps and makes no sensor calls.
            while (!_temperatureCancelToken.IsCancellationRequested)
            {
                if (!IsConnected) return;

                if (CameraState == CameraStates.cameraExposing)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                Prelude.Try(UpdateTempSlow);

                var lastTemp = LastTemperature;
                LastTemperature = _temperature;
                // A change above 0.01 counts: 20.00 to 20.005 sends nothing, while 20.00 to 20.02
                // notifies the server, logs and raises OnTemperatureChanged.
                if (Math.Abs(_temperature - lastTemp) > 0.01)
                {
                    SendMessageToServer(c => UpdateTemp(c), true);
                    LogMessage(
                        "Temperature=" + _temperature.ToString(CultureInfo.InvariantCulture) +
                        ", cooler=" + _coolerPower, nameof(MeasureTemperatureLoop));

                    Prelude.Try(() => OnTemperatureChanged());
                }

                // Training and GPS checks run on every pass, whether or not the temperature
                // changed.
                Prelude.Try(TrainSensor);
                _firstTraining = false;

                Prelude.Try(UpdateGps);

                // Five second loop
                for (var i = 0; i < 5; i++)
                {
                    Thread.Sleep(1000);
                    if (_temperatureCancelToken.IsCancellationRequested) break;
                }
            }
        }

        /// <summary>
        /// Example with target -10 and a range of 5: reaching -9.9 (within 0.2) marks the target
        /// reached, remembers -10 and trains. Drifting to -15.5 (more than 5 away) clears the flag,
        /// remembers -15.5 and trains again. While not reached, it trains again only after moving
        /// more than 5 from the last remembered value.
        /// </summary>
        private void TrainSensor()
        {
            if (!IsAutoForceTraining || _firstTraining)
                return;

            var tempDetails = $"Cur T={_temperature.ToString(CultureInfo.InvariantCulture)}, target T={_targetTemperature.ToString(CultureInfo.InvariantCulture)}";

            if (!_autoForceTrainingTargetReached && Math.Abs(_temperature - _targetTemperature) < 0.2)
            {
                LogMessage($"Temperature target reached, {tempDetails}...", nameof(TrainSensor));
                _autoForceTrainingTargetReached = true;
                _autoForceTrainingLastTargetTemperature = _targetTemperature;
                ForceTraining();
                return;
            }

            if (!_autoForceTrainingTargetReached &&
                Math.Abs(_temperature - _autoForceTrainingLastTargetTemperature) < AutoForceRangeTemperature)
                return;

            if (Math.Abs(_temperature - _autoForceTrainingLastTargetTemperature) > AutoForceRangeTemperature)
            {
                LogMessage($"Temperature moved outside range {tempDetails}...", nameof(TrainSensor));
                _autoForceTrainingTargetReached = false;
                _autoForceTrainingLastTargetTemperature = _temperature;
                ForceTraining();
            }
        }

        /// <summary>
        /// Does nothing without a shutter, while disconnected, or when AscomControlsShutter is set.
        /// Otherwise it enables the shutter override before commanding the shutter.
        /// </summary>
        internal void OpenShutter(bool open, bool informClient = true)
        {
            if (!_hasShutter || !Connected)
            {
                LogMessage("Connected = " + Connected, nameof(OpenShutter));
                return;
            }

            if (AscomControlsShutter)
            {
                LogMessage("AscomControlsShutter = true - SKIP shutter request", nameof(OpenShutter));
                return;
            }

            WrapperPro.SetShutterOverride(_dev, true); // Enable it for operation over then free it
            LogMessage("SetShutterOverride = true", nameof(OpenShutter));

            var result = WrapperPro.ControlShutter(_dev, open);
            // A nonzero result is logged, and _shutterOpen is still set to the requested state.
            if (result != 0)
                LogError("ControlShutter failed with result=" + result);
            _shutterOpen = open;

            // informClient lets a caller change the shutter without echoing the change back to
            // server clients.
            if (informClient)
                SendMessageToServer(c => c.SetShutterOpen(open), ServerCommand);
        }

        private void ConnectCamera()
        {
            // Starts as not connected, so every early return below leaves the driver disconnected.
            _connectedState = false;
            CreateServerFilterWheel();
            FilterWheelName = string.Empty;

            if (Ext.IsNullOrEmpty(DevicesInfo))
            {
                LogMessage("Devices list is empty", nameof(ConnectCamera));
                return;
            }

            var resetDevice = false;
            var readDefaults = false;

            // An empty profile device name means first use. The first listed device is chosen and
            // saved, and the flags make the rest of the connect read gains and defaults from the
            // camera.
            ReadProfile();
            if (string.IsNullOrWhiteSpace(_profile.DeviceProfileName))
            {
                Prelude.Try(() =>
                {
                    readDefaults = true;
                    resetDevice = true;
                    Device = DevicesInfo.First();
                    WriteProfile();
                    WriteCalibrations();
                }, nameof(ConnectCamera), "", null, null, false);
            }

            if (!resetDevice)
            {
                // Casting to the nullable type makes FirstOrDefault yield null rather than a
                // zeroed struct when no device matches the saved name and serial.
                _deviceInfo = DevicesInfo
                    .Where(x => x.cFriendlyName == DeviceName && x.cSerialNo == DeviceSerialNo)
                    .Cast<FPRODEVICEINFO?>()
                    .FirstOrDefault();
            }

            // Falls back to the first listed device when the saved one is absent.
            if (!_deviceInfo.HasValue)
                _deviceInfo = DevicesInfo.Cast<FPRODEVICEINFO?>().FirstOrDefault();

            if (!_deviceInfo.HasValue)
            {
                LogError("No device is selected");
                return;
            }

            var deviceInfo = _deviceInfo.Value;
            // A device whose serial differs from the profile gets default settings instead of
            // another camera's values.
            if (deviceInfo.cSerialNo != DeviceSerialNo)
                SetDefaultValues();

            // Open counts as failed on a negative result or on a handle that is not positive.
            if (WrapperPro.Open(out _dev, ref deviceInfo) < 0 || _dev <= 0)
            {
                _connectedState = false;
                LogMessage($"Connecting to device '{Device}' failed!", nameof(ConnectCamera));
                return;
            }

            _connectedState = true;
            ServerCommand = false;
            // SetupDialog uses CurrentCamera to show the connected instance.
            CurrentCamera = this;

            InitCapabilities();
            // The merge threshold read from NV storage further below replaces this default when
            // that read succeeds.
            DefaultMergeThreshold = MergeThreshold;

            // The camera server is started only for non-Cobalt devices and only when
            // StartCamServerOnCameraConnected is set.
            if (!IsCobalt && StartCamServerOnCameraConnected)
            {
                LogMessage($"Starting the LANVENO Camera Server at '{CamServerPath}'", nameof(ConnectCamera));
                // A window that cannot open (no WPF under Mono) does not stop the connect.
                Prelude.Try(() =>
                {
                    CreateAndConnectToServer(true);
                    ConnectCamServer();
                }, nameof(ConnectCamera));
            }

            InitBlackLevels();
            ReadStorageNV();
            Modes = GetModes();

            // Cobalt devices get empty gain tables and a zero tracking area, and no calibrations
            // or master files are read for them.
            if (IsCobalt)
            {
                LowGainTable = EmptyGainTable;
                HighGainTable = EmptyGainTable;
                WrapperPro.SetTrackingArea(_dev, 0, 0);
            }
            else
            {
                LowGainTable = GetGainTable(GainTable.LDR);
                HighGainTable = GetGainTable(GainTable.HDR);
                ReadCalibrations();
                BdfMasterFiles = ReadMastersInfo(Path.Combine(GetCalibrationFolder(), BdfMastersDataFileName));
            }

            // ServerCommand is true only while the profile is pushed to the camera.
            ServerCommand = true;
            ProfileToCamera();
            ServerCommand = false;

            // On first use, the camera's own defaults are read and persisted, so later connects
            // start from the saved profile.
            if (readDefaults)
            {
                ReadDefaultsFromCamera();
                WriteProfile();
                if (!IsCobalt)
                {
                    WriteCalibrations();
                    WriteMastersInfo();
                }
            }

            Prelude.Try(() =>
            {
                // Resets the sensor to full frame, 1x1 binning and no dummy pixels. Training is
                // switched on and then straight off again.
                WrapperPro.SetDummyPixelEnable(_dev, false);
                WrapperPro.SetImageArea(_dev, 0, 0, _ccdWidth, _ccdHeight);
                WrapperPro.SetBinning(_dev, 1, 1);
                WrapperPro.SetTrainingEnable(_dev, true);
                WrapperPro.SetTrainingEnable(_dev, false);
            });

            if (!IsCobalt)
            {
                Prelude.Try(() =>
                {
                    // Gain indices are read back from the camera after a device reset or when no
                    // stored gain exists. Otherwise the stored indices are applied.
                    if (resetDevice || !_hasLdrGain)
                    {
                        CheckResult(WrapperPro.GetGainIndex(_dev, GainTable.LDR, out var lowGain),
                            $"LDR, gain = {lowGain}", "GetGainIndex");
                        _lowGainIndex = (int)lowGain;
                    }

                    if (resetDevice || !_hasHdrGain)
                    {
                        CheckResult(WrapperPro.GetGainIndex(_dev, GainTable.HDR, out var highGain),
                            $"HDR, gain = {highGain}", "GetGainIndex");
                        _highGainIndex = (int)highGain;
                    }

                    SetGainIndices();
                    // The merge data follow the gains now applied, as a gain setter does.
                    GetCurrentMergeCalc();
                });
            }

            // Re-assigns the stored value now that Connected is true, so the setter also writes it
            // to the hardware LED.
            Prelude.Try(() => EnableLED = _enableLED);

            Prelude.Try(() =>
            {
                // Each connect creates a fresh cancellation source; DisconnectCamera and Dispose
                // cancel it.
                _temperatureCancelToken = new CancellationTokenSource();
                _temperatureTask = Task.Factory.StartNew(MeasureTemperatureFun, TaskCreationOptions.LongRunning,
                    _temperatureCancelToken.Token);
            });

            Prelude.Try(() =>
            {
                LogMessage($"Connecting to device '{Device}'", nameof(ConnectCamera));
                _hasShutter = WrapperPro.HasShutter(_dev);
                LogMessage($"HasShutter = '{_hasShutter}'", nameof(ConnectCamera));
                PrepareShutter();
            });

            Prelude.Try(() => CheckGPS());

            ServerCommand = true;
            InitializeCamServer();
            LogMessage("Done!", nameof(ConnectCamera));
        }

        private void DisconnectCamera()
        {
            // Steps run in order: stop the filter wheel, drop GPS lock to no-lock, stop the
            // temperature loop, save profile and calibrations, then close the shutter while the
            // handle is still valid.
            StopServerFilterWheel();

            if (CurrentGPSState == LanvenoGPSState.DETECTED_AND_SAT_LOCK)
                CurrentGPSState = LanvenoGPSState.DETECTED_NO_SAT_LOCK;

            if (_temperatureTask != null)
                _temperatureCancelToken.Cancel();

            FilterWheelName = string.Empty;
            WriteProfile();
            WriteCalibrations();
            OpenShutter(false);

            var dev = _dev;
            // With no valid handle it returns here, before the server disconnect and before
            // _connectedState is cleared.
            if (dev < 0)
            {
                LogMessage($"Disconnecting from device - invalid DeviceID {dev}", nameof(DisconnectCamera));
                return;
            }

            // The field is set to -1 before Close, so it no longer holds the handle being closed.
            _dev = -1;
            var result = WrapperPro.Close(dev);
            LogMessage(result >= 0
                ? $"Disconnecting from device '{Device}'"
                : $"Disconnecting from device '{Device}' failed!", nameof(DisconnectCamera));

            DisconnectCamServer();
            _connectedState = false;
            ServerCommand = false;
        }

        /// <summary>
        /// GSENSE400 reads only the LDR channel and copies it to the high values. GSENSE2020 and
        /// 4040 read both channels for black level and black sun. GSENSE6060 reads black levels
        /// only. Other device types keep their current values. Whatever is read becomes the
        /// defaults, and exceptions are logged.
        /// </summary>
        private void InitBlackLevels()
        {
            try
            {
                switch (DeviceType)
                {
                    case FPRODEVICETYPE.GSENSE400:
                        WrapperPro.GetBlackLevel(_dev, FPROBLACKADJUSTCHAN.LDR, out _blackLevelLo);
                        _blackLevelHi = _blackLevelLo;
                        WrapperPro.GetBlackSun(_dev, FPROBLACKADJUSTCHAN.LDR, out _blackSunLo);
                        _blackSunHi = _blackSunLo;
                        break;
                    case FPRODEVICETYPE.GSENSE2020:
                    case FPRODEVICETYPE.GSENSE4040:
                    case FPRODEVICETYPE.GSENSE6060:
                        WrapperPro.GetBlackLevel(_dev, FPROBLACKADJUSTCHAN.LDR, out _blackLevelLo);
                        WrapperPro.GetBlackLevel(_dev, FPROBLACKADJUSTCHAN.HDR, out _blackLevelHi);
                        if (DeviceType != FPRODEVICETYPE.GSENSE6060)
                        {
                            WrapperPro.GetBlackSun(_dev, FPROBLACKADJUSTCHAN.LDR, out _blackSunLo);
                            WrapperPro.GetBlackSun(_dev, FPROBLACKADJUSTCHAN.HDR, out _blackSunHi);
                        }

                        break;
                }

                DefaultBlackLevelLow = _blackLevelLo;
                DefaultBlackLevelHigh = _blackLevelHi;
                DefaultBlackSunLow = _blackSunLo;
                DefaultBlackSunHigh = _blackSunHi;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private void ReadStorageNV()
        {
            // _haveDataNV becomes true only after the default merge settings have been read; a
            // failure there leaves it false and keeps the earlier values.
            _haveDataNV = false;
            Prelude.Try(() =>
            {
                _storageNV = new NvStorage(_dev);
                _storageNV.ReadDefaultMergeSettings();
                _haveDataNV = true;
                _offsetNV = _storageNV.LineOffset1;
                _gainRatioNV = _storageNV.GainRatio;
                DefaultMergeThreshold = _overflowNV = (uint)_storageNV.HighLowThreshold;
                _gainTables = new GainTables(DeviceType, _storageNV);
            });
        }

        #endregion

        /// <summary>
        /// Returns (mode index, low gain index, high gain index) for the device type: GSENSE4040
        /// gives (0, 14, 57). The other listed types give all zeros, and unlisted types throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal (int, int, int) GetDefaults()
        {
            var modeIndex = 0;
            var lowGainIndex = 0;
            var highGainIndex = 0;

            switch (DeviceType)
            {
                case FPRODEVICETYPE.GSENSE400:
                    modeIndex = 0;
                    lowGainIndex = 1;
                    highGainIndex = 7;
                    break;
                case FPRODEVICETYPE.GSENSE4040:
                    lowGainIndex = 14;
                    highGainIndex = 57;
                    break;
                case FPRODEVICETYPE.GSENSE6060:
                    lowGainIndex = 5;
                    highGainIndex = 37;
                    break;
                case FPRODEVICETYPE.GSENSE2020:
                case FPRODEVICETYPE.FTM:
                case FPRODEVICETYPE.SONYIMX183:
                case FPRODEVICETYPE.DC4320:
                case FPRODEVICETYPE.DC230_42:
                case FPRODEVICETYPE.DC230_84:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return (modeIndex, lowGainIndex, highGainIndex);
        }

        /// <summary>
        /// Saves calibrations and cancels a running temperature loop, with errors caught, before
        /// the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            Prelude.Try(() =>
            {
                WriteCalibrations();

                _temperatureCancelToken?.Cancel();
            });

            base.Dispose();
        }

        #endregion

    

        #region ICamera Implementation

        
        public void SetupDialog()
        {
            // Prefers the instance that most recently connected, so the dialog shows the live
            // device.
            var camera = CurrentCamera ?? this;
            ServerCommand = false;

            try
            {
                // Without a WPF application, the view runs in its own window thread and Join
                // blocks until it closes. Inside WPF it is shown as a modal dialog.
                if (Application.Current == null)
                {
                    WpfThreadedWindow.Start(() => new UI.LanvenoProCameraView(camera), true, _ => { });
                    WpfThreadedWindow.Join();
                }
                else
                {
                    var view = new UI.LanvenoProCameraView(camera);
                    view.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                // ServerCommand ends true after the dialog, even if an error occurred or it was
                // false before.
                ServerCommand = true;
            }
        }

        #endregion

        #region ICameraV2 Implementation

        /// <summary>
        ///     Returns the list of custom action names supported by this driver.
        /// </summary>
        public ArrayList SupportedActions
        {
            get
            {
                // Returns a snapshot of the registered action names and logs them comma-separated.
                var res = _actions.Keys.ToList();
                LogMessage(String.Join(",", res));
                return new ArrayList(res);
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether LANVENO camera is connected.
        /// </summary>
        /// <value>
        ///     <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        public bool Connected
        {
            get => IsConnected;
            set
            {
                // CurrentCamera is cleared on every set; a successful ConnectCamera sets it again.
                CurrentCamera = null;
                if (Disposed)
                    return;

                LogMessage(ToSetString(value), nameof(Connected));
                // Only a real change connects or disconnects. The state is waiting during the
                // change and idle afterwards, including when nothing changed.
                if (value != IsConnected)
                {
                    CameraState = CameraStates.cameraWaiting;
                    if (value)
                    {
                        // Connect runs inside Prelude.Try, while DisconnectCamera is called
                        // directly; if it throws, CameraState stays at waiting.
                        Prelude.Try(ConnectCamera);
                    }
                    else
                    {
                        DisconnectCamera();
                    }
                }

                CameraState = CameraStates.cameraIdle;
            }
        }


        /// <summary>
        ///     Gets the description of the Camera.
        /// </summary>
        /// <value>
        ///     The description.
        /// </value>
        /// <exception cref="ASCOM.NotConnectedException">
        ///     This method was called before the camera was connected. Note, you should
        ///     never see this under normal circumstances. If you see this when debugging it is possible that an attempt
        ///     was made to use a second copy of the driver that was not connected, which will happen in C# if a retained
        ///     original copy of the driver is being used.
        /// </exception>
        public string Description
        {
            get
            {
                // Description requires a connection, whereas DriverVersion can be read at any
                // time.
                CheckConnected("Description");
                LogMessage(ToRetString(DriverDescription), nameof(Description));
                return DriverDescription;
            }
        }

        /// <summary>
        ///     Gets the driver information.
        /// </summary>
        /// <value>
        ///     The driver information.
        /// </value>
        /// <exception cref="ASCOM.NotConnectedException">
        ///     This method was called before the camera was connected. Note, you should
        ///     never see this under normal circumstances. If you see this when debugging it is possible that an attempt
        ///     was made to use a second copy of the driver that was not connected, which will happen in C# if a retained
        ///     original copy of the driver is being used.
        /// </exception>
        public string DriverInfo
        {
            get
            {
                CheckConnected("DriverInfo");
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                var version = $"{ver.Major}.{ver.Minor}";
                var s1 = $"ASCOM Camera Driver for LANVENO Kepler. Version: {version}";
                LogMessage(ToRetString(s1), nameof(DriverInfo));
                return s1;
            }
        }

        /// <summary>
        ///     Gets the Driver Version.
        /// </summary>
        /// <value>
        ///     The driver version.
        /// </value>
        public string DriverVersion
        {
            get
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                var version = $"{ver.Major}.{ver.Minor}";
                LogMessage(ToRetString(version), nameof(DriverVersion));
                return version;
            }
        }

        /// <summary>
        ///     Gets the interface version.
        /// </summary>
        /// <value>
        ///     The interface version.
        /// </value>
        public short InterfaceVersion { get; } = 2;

        /// <summary>
        ///     Gets the name.
        /// </summary>
        /// <value>
        ///     The name.
        /// </value>
        public string Name { get; } = "LANVENO Kepler";

        #endregion
    }
}
