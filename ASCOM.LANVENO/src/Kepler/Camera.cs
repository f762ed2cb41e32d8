/*
 * Exposes a camera to ASCOM clients through COM and keeps its settings in step with a server
 * process reached over a callback channel. Most public settings store their value through
 * SendMessageToServer, which gets the backing field, the new value and an action on the callback
 * channel. Some settings also act on the device handle _dev directly. Text commands arrive through
 * Action, which looks the name up in the _actions table filled by InitializeActionsList; each
 * handler parses and checks its text, assigns a property and answers in text. Mode and gain
 * changes also reload merge coefficients and calibration, and the static ComRegisterFunction pair
 * adds the driver entries to the ASCOM profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Kepler.LanvenoServer;
using ASCOM.Utilities;
using FitsUtilities;
using LANVENO.Server.Contracts;
using LANVENO.Server.Contracts.Communication;
using LANVENO.Server.Contracts.Communication.ScsServices.Service;
using ElvoLor;
using Newtonsoft.Json;
using LogLevel = LANVENO.Server.Contracts.LanvenoLogLevel;
using Point = System.Drawing.Point;
using Thread = System.Threading.Thread;

namespace ASCOM.LANVENO.Kepler
{
    [ComVisible(true)]
    [Guid("de075048-aa92-4021-a0cc-16e061396a09")]
    [ClassInterface(ClassInterfaceType.None)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public partial class Camera : InternalServerDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoProProfile, ILanvenoProAscomCamera,
        ILanvenoAscomCamera, IAscomCameraDriver, IAscomDriver, IDisposable
    {
        #region New code - Camplete

        /// <summary>
        /// A shared zero-length array, so callers that need an empty object array do not allocate
        /// one each time.
        /// </summary>
        private static readonly object[] EmptyArrayObjects = new object[0];
        /// <summary>
        /// Driver identifier and description used when registering with the ASCOM profile in
        /// RegUnregASCOM.
        /// </summary>
        private const string DriverId = "ASCOM.LANVENO.Kepler.Camera";
        private const string DriverDescription = "ASCOM Camera Driver for LANVENO Kepler";
        private const string StrCamera = "Camera";

        #region Setting params

        /// <summary>
        /// Backing fields for frame integration, read and written through DoIntegrateFrames and
        /// FramesToIntegrate and the matching Action handlers further down.
        /// </summary>
        private bool _doIntegrateFrames;
        private int _framesToIntegrate;

#endregion

        #region ForceTraining params

        private double _ambientTemperature;
        private double _baseTemperature;
        private float[] _lowGainBuffer;
        private float[] _highGainBuffer;
        private byte[] _overflowMask;
        private int _lightFramesCount;
        private CancellationTokenSource _cts;

        #endregion

        #region CCDConstants

        /// <summary>
        /// Sensor limits and defaults; the private setters let the device data replace these
        /// starting values.
        /// </summary>
        internal LanvenoPixelSize PixelSize { get; private set; } = new LanvenoPixelSize(11, 11);

        /// <summary>
        /// 4095 is the largest value 12 bits can hold, matching MaxPixelDepth of 12; the range
        /// checks in the Action handlers use MaxBlackLevel and MaxBlackSun as inclusive upper
        /// bounds.
        /// </summary>
        internal uint MaxMergeThreshold { get; } = 4095;
        internal uint MaxBlackLevel { get; private set; } = 16383;
        internal uint MaxBlackSun { get; private set; } = 63;
        internal uint MaxPixelDepth { get; private set; } = 12;

        internal uint BinRatioCount { get; private set; } = 1;
        internal List<BinRatio> SupportedBinRatios { get; private set; } = new List<BinRatio>();

        public uint DefaultBlackLevelLow { get; private set; }
        public uint DefaultBlackLevelHigh { get; private set; }
        public uint DefaultBlackSunLow { get; private set; }
        public uint DefaultBlackSunHigh { get; private set; }
        public uint DefaultMergeThreshold { get; private set; }

        #endregion

        #region Bdf vars

        private bool _doBiasDarkCorrection;
        private bool _doFlatCorrection;
        private int _darkPedestal;

        private string _masterDarkLowPath;
        private string _masterDarkHighPath;
        private string _masterFlatLowPath;
        private string _masterFlatHighPath;
        private float[] _masterDarkL;
        private float[] _masterDarkH;
        private float[] _masterFlatL;
        private float[] _masterFlatH;
        private bool _isSaveFitsAsFloat;
        private double _frameSubExposure;
        private bool _asInt32;

        /// <summary>
        /// The empty lambda means the stored value goes through SendMessageToServer without any
        /// specific server call for this setting.
        /// </summary>
        public bool DoBiasDarkCorrection
        {
            get => _doBiasDarkCorrection;
            set
            {
                SendMessageToServer(ref _doBiasDarkCorrection, value, _ => { });
            }
        }

        public bool DoFlatCorrection
        {
            get => _doFlatCorrection;
            set
            {
                SendMessageToServer(ref _doFlatCorrection, value, _ => { });
            }
        }

        public int DarkPedestal
        {
            get => _darkPedestal;
            set
            {
                SendMessageToServer(ref _darkPedestal, value, _ => { });
            }
        }

#endregion

        private bool _propertiesInitialized;

        private const double FullWell = 89000;
        private const double ElectronsADU = 1.5;
        private const double MinExposure = 0;
        private const double MaxExposure = 3600;
        private const double MinExposureResolution = .001;

        private const bool HasCooler = true;
        /// <summary>
        /// Nullable so that "no device info read yet" can be told apart from a default struct.
        /// </summary>
        private FPRODEVICEINFO? _deviceInfo;
        private LanvenoProFrameMetadata _currentMetadata;
        private bool _autoForceTrainingTargetReached;
        private double _autoForceTrainingLastTargetTemperature;

        private int _preDummyPixels;
        private int _postDummyPixels;
        private GainTables _gainTables;
        private NvStorage _storageNV;
        private bool _haveDataNV;
        private double _offsetNV;
        private double _gainRatioNV;
        private uint _overflowNV;
        private bool _downloadingFrame;
        private bool _shutterOpen;
        private bool _hasShutter;
        private bool _imageReady;
        private bool _fastReadout;
        private string _lastExposureStartTime;
        private double _lastExposureDuration;
        private double _frameExposureDelay;
        private bool _ascomControlsShutter;
        private FPRO_FRAME_TYPE _currentFrameType;

        private FinalDataType _framePassChannel;
        private MergeCoefficientsType _mergeCoefficientsType;
        private double _manualMergeGainRatio;
        private double _manualMergeOffset;
        private bool _lastShutterState;

        private uint _blackSunLo;
        private uint _blackSunHi;
        private uint _blackLevelLo;
        private uint _blackLevelHi;
        private uint _mergeThreshold;

        private bool _enableLED;

        private uint _unbinnedAcqAreaX;
        private uint _unbinnedAcqAreaY;
        private uint _unbinnedAcqAreaW;
        private uint _unbinnedAcqAreaH;
        private bool _skipFirstRow;

        /// <summary>
        /// One static empty table shared by LowGainTable and HighGainTable until real gain tables
        /// are assigned, so their Length is 0 rather than the tables being null.
        /// </summary>
        private static readonly SensorGain[] EmptyGainTable = new SensorGain[0];

        private const string CalibrationsFileName = "KeplerCalibrations.json";
        private const string BdfMastersDataFileName = "KeplerBdfMasters.json";
        private MergeCalcItem _mergeCalcItem;

        private IScsServiceApplication _service;

        #region Aoscom control params

        private bool _scaleX16;
        private bool _isSaveAsBin;
        private bool _isSaveAsRaw;
        private bool _isSaveAsFits;
        private bool _isSaveLdr;
        private bool _isSaveHdr;
        private bool _isSaveMerged;
        private string _fileSaveFolder;
        private string _fileSaveName;
        private uint _lastKnownBufferSize;

#endregion

        #region ImageArrayParams

        private readonly SensorType _sensorType;
        private double _exposureDurationSec;
        private bool _coolerOn;
        private double _temperature;
        private double _targetTemperature;
        private uint _coolerPower;
        private CancellationTokenSource _temperatureCancelToken;
        private Task _temperatureTask;
        /// <summary>
        /// Holds the last image as rows and columns of integers; internal so other parts of the
        /// class can fill and read it.
        /// </summary>
        internal int[,] FinalImageArray;
        private byte[] _buffer;
        private object[,] _imageArrayVariant;

        private uint _ccdWidth;
        private uint _ccdHeight;
        private uint _cameraNumX;
        private uint _cameraNumY;
        private uint _cameraStartX;
        private uint _cameraStartY;

#endregion

        #region Gain params

        private bool _hasLdrGain;
        private bool _hasHdrGain;

        private int _lowGainIndex;
        private int _highGainIndex;

#endregion

        /// <summary>
        /// The setter is internal but the getter is private, so only this class reads it while
        /// other code in the assembly may set it.
        /// </summary>
        internal bool IsFileNameExact { private get; set; }
        internal string LastFileName { get; private set; } = string.Empty;

        internal static readonly string CamServerPath;
        private uint[] _capList;
        public event EventHandler TemperatureChanged;
        /// <summary>
        /// DeviceType and MetaDataSize both read fixed slots of _capList (0 and 1), so _capList
        /// must be filled before either is used.
        /// </summary>
        public FPRODEVICETYPE DeviceType => (FPRODEVICETYPE)_capList[0];
        public double LastTemperature { get; private set; }
        internal uint MetaDataSize => _capList[1];

        public NvStorage StorageNV
        {
            get => _storageNV;
        }

        internal LanvenoProFrameMetadata CurrentFrameMetadata
        {
            get => _currentMetadata;
        }

        /// <summary>
        /// Static, so this callback client and the window below are shared by every instance in the
        /// process.
        /// </summary>
        private static ILanvenoCallback _camClient;

        // The window is held as an object, so that the driver loads where WPF does not (Mono).
        private static object _serverWindowObject;

        /// <summary>
        /// The cast on read turns the stored object back into the window type, so WPF types are
        /// only touched when this property is used.
        /// </summary>
        private static LanvenoServer.MainWindow _serverWindow
        {
            get => (LanvenoServer.MainWindow)_serverWindowObject;
            set => _serverWindowObject = value;
        }

        private static Thread _windowThread;

        private static Camera CurrentCamera { get; set; }

        /// <summary>
        /// Exposes the raw device handle that the WrapperPro calls take; IsConnected treats a
        /// negative value as no device.
        /// </summary>
        internal int Handle => _dev;

        private string[] _filterWheelNames;
        private bool _fwConnected;
        public string FilterWheelName { get; set; } = string.Empty;

        /// <summary>
        /// Like the other setters in this group, the value goes through SendMessageToServer
        /// together with the server call that carries it.
        /// </summary>
        public bool ConnectFilterWheel
        {
            get => _fwConnected;
            set => SendMessageToServer(ref _fwConnected, value, t => t.ConnectFilterWheel(value));
        }

        public string[] FilterWheelNames
        {
            get => _filterWheelNames;
            set => SendMessageToServer(ref _filterWheelNames, value, t => t.SetFilterWheelNames(value));
        }

        private int _filterWheelPos;

        public int FilterWheelPos
        {
            get => _filterWheelPos;
            set => SendMessageToServer(ref _filterWheelPos, value, t => t.SetFilterWheelPos(value));
        }

        public double FrameExposureDelay
        {
            get => _frameExposureDelay;
            set => SendMessageToServer(ref _frameExposureDelay, value, t => t.SetFrameExposureDelay(value));
        }

        public FinalDataType FramePassChannel
        {
            get => _framePassChannel;
            set => SendMessageToServer(ref _framePassChannel, value, t => t.SetPassChannel(value));
        }

        public MergeCoefficientsType MergeCoefficientsType
        {
            get => _mergeCoefficientsType;
            set => SendMessageToServer(ref _mergeCoefficientsType, value,
                t => t.SetMergeCoefficientsType(value));
        }

        /// <summary>
        /// Plain auto-properties: setting these sends nothing to the server.
        /// </summary>
        public bool IsAutoForceTraining { get; set; }
        public double AutoForceRangeTemperature { get; set; }
        public bool StartCamServerOnCameraConnected { get; set; }

        /// <summary>
        /// Sets the device shutter override to the inverse of the value, so with ASCOM in control
        /// the override is off; this call is made before the server message and even when the value
        /// is unchanged.
        /// </summary>
        public bool AscomControlsShutter
        {
            get => _ascomControlsShutter;
            set
            {
                WrapperPro.SetShutterOverride(_dev, !value);

                SendMessageToServer(ref _ascomControlsShutter, value, t => t.SetAscomControlsShutter(value));
                LogMessage($"AscomControlsShutter = {value}, SetShutterOverride = {!value}");
            }
        }

        public bool IsSaveAsBin
        {
            get => _isSaveAsBin;
            set => SendMessageToServer(ref _isSaveAsBin, value, t => t.SetIsSaveAsBin(value));
        }

        public bool IsSaveAsRaw
        {
            get => _isSaveAsRaw;
            set => SendMessageToServer(ref _isSaveAsRaw, value, t => t.SetIsSaveAsRaw(value));
        }

        public bool IsSaveAsFits
        {
            get => _isSaveAsFits;
            set => SendMessageToServer(ref _isSaveAsFits, value, t => t.SetIsSaveAsFits(value));
        }

        public bool IsSaveFitsAsFloat
        {
            get => _isSaveFitsAsFloat;
            set => SendMessageToServer(ref _isSaveFitsAsFloat, value, t => t.SetIsSaveFitsAsFloat(value));
        }

        /// <summary>
        /// The three save flags share one server call, SaveChannel, told apart only by the
        /// FinalDataType passed.
        /// </summary>
        public bool IsSaveLdr
        {
            get => _isSaveLdr;
            set => SendMessageToServer(ref _isSaveLdr, value, t => t.SaveChannel(FinalDataType.LDR, value));
        }

        public bool IsSaveHdr
        {
            get => _isSaveHdr;
            set => SendMessageToServer(ref _isSaveHdr, value, t => t.SaveChannel(FinalDataType.HDR, value));
        }

        public bool IsSaveMerged
        {
            get => _isSaveMerged;
            set => SendMessageToServer(ref _isSaveMerged, value, t => t.SaveChannel(FinalDataType.Merged, value));
        }

        public string FileSaveFolder
        {
            get => _fileSaveFolder;
            set => SendMessageToServer(ref _fileSaveFolder, value, t => t.SetRootFolder(value));
        }

        internal static string SettingsFolder { get; private set; }

        public string FileSaveName
        {
            get => _fileSaveName;
            set => SendMessageToServer(ref _fileSaveName, value, t => t.SetFileNameBase(value));
        }

        /// <summary>
        /// Maps each Action name to its handler; Action looks names up here, so a name missing from
        /// this table is reported as not implemented.
        /// </summary>
        private void InitializeActionsList()
        {
            _actions["SetShutter"] = FunSetShutter;
            _actions["SetAscomControlsShutter"] = FunSetAscomControlsShutter;
            _actions["GetAscomControlsShutter"] = FunGetAscomControlsShutter;
            _actions["SetMode"] = FunSetMode;
            _actions["GetMode"] = FunGetMode;
            _actions["GetModesList"] = FunGetModesList;
            _actions["SetLowGain"] = FunSetLowGain;
            _actions["GetLowGain"] = FunGetLowGain;
            _actions["GetLowGainTable"] = FunGetLowGainTable;
            _actions["SetHighGain"] = FunSetHighGain;
            _actions["GetHighGain"] = FunGetHighGain;
            _actions["GetHighGainTable"] = FunGetHighGainTable;
            _actions["SetBlackLevelLo"] = FunSetBlackLevelLo;
            _actions["SetBlackLevelHi"] = FunSetBlackLevelHi;
            _actions["GetBlackLevelLo"] = FunGetBlackLevelLo;
            _actions["GetBlackLevelHi"] = FunGetBlackLevelHi;
            _actions["SetBlackSunLo"] = FunSetBlackSunLo;
            _actions["SetBlackSunHi"] = FunSetBlackSunHi;
            _actions["GetBlackSunLo"] = FunGetBlackSunLo;
            _actions["GetBlackSunHi"] = FunGetBlackSunHi;
            _actions["SetFramePassChannel"] = FunSetFramePassChannel;
            _actions["GetFramePassChannel"] = FunGetFramePassChannel;
            _actions["GetDoIntegrateFrames"] = FunGetDoIntegrateFrames;
            _actions["SetDoIntegrateFrames"] = FunSetDoIntegrateFrames;
            _actions["GetSumFramesCount"] = FunGetSumFramesCount;
            _actions["SetSumFramesCount"] = FunSetSumFramesCount;
        }

        #region Actions functions

        #region SetShutter

        /// <summary>
        /// Accepts only the exact lower-case words "open" and "close"; anything else, including
        /// "Open", is logged and raises MethodNotImplementedException.
        /// </summary>
        private string FunSetShutter(string actionParameters)
        {
            switch (actionParameters)
            {
                case "open":
                    OpenShutter(true, true);
                    break;
                case "close":
                    OpenShutter(false, true);
                    break;
                default:
                    LogMessage(
                        $"Action SetShutter, parameters {actionParameters} not implemented",
                        nameof(FunSetShutter), LogLevel.Error);
                    throw new MethodNotImplementedException($"Action-SetShutter");
            }

            return string.Empty;
        }

        #endregion

        #region AscomControlsShutter

        /// <summary>
        /// Takes only "true" or "false" in lower case and routes them through the
        /// AscomControlsShutter property, so the device override and server message both happen.
        /// </summary>
        private string FunSetAscomControlsShutter(string actionParameters)
        {
            switch (actionParameters)
            {
                case "true":
                    AscomControlsShutter = true;
                    break;
                case "false":
                    AscomControlsShutter = false;
                    break;
                default:
                    LogMessage(
                        $"Action SetAscomControlsShutter, parameters {actionParameters} not implemented",
                        nameof(FunSetAscomControlsShutter), LogLevel.Error);
                    throw new MethodNotImplementedException($"Action-SetAscomControlsShutter");
            }

            return string.Empty;
        }

        /// <summary>
        /// bool.ToString gives "True" or "False"; lowering it yields the same "true"/"false" words
        /// FunSetAscomControlsShutter accepts.
        /// </summary>
        private string FunGetAscomControlsShutter(string actionParameters)
        {
            return AscomControlsShutter.ToString(CultureInfo.InvariantCulture).ToLower();
        }

        #endregion

        #region Mode

        /// <summary>
        /// An index that parses is passed through SetCameraModeIndex and its result is assigned to
        /// ModeIndex, which is then echoed; text that is not an integer raises
        /// InvalidValueException quoting the mode count, or 0 when _modes is null.
        /// </summary>
        private string FunSetMode(string actionParameters)
        {
            if (int.TryParse(actionParameters, out var index))
            {
                ModeIndex = SetCameraModeIndex(index);
                return ModeIndex.ToString();
            }

            var len = _modes?.Length ?? 0;
            throw new InvalidValueException("Action-SetMode", actionParameters, $"0 to {len}");
        }

        /// <summary>
        /// With no mode chosen, answers with index -1 so a client can tell this case apart from a
        /// real mode.
        /// </summary>
        private string FunGetMode(string actionParameters)
        {
            return Mode is null
                ? "Mode = Unknown, Index = -1"
                : $"Mode = {Mode.Name}, Index = {Mode.Index}";
        }

        #region Actions for SenseMode

        /// <summary>
        /// Answers one line per mode, each "name;index", separated by newlines.
        /// </summary>
        private string FunGetModesList(string actionParameters)
        {
            return string.Join("\n", _modes.Select(x => x.Name + ";" + x.Index));
        }

        #endregion

        #endregion

        #region Gain

        #region LowGain

        /// <summary>
        /// Same "gain;index" per line format as the mode list; an empty table gives an empty
        /// string.
        /// </summary>
        private string FunGetLowGainTable(string actionParameters)
        {
            return string.Join("\n", LowGainTable.Select(x => x.Gain + ";" + x.Index));
        }

        /// <summary>
        /// Valid indexes run from 0 to Length - 1, so with the empty default table every index is
        /// rejected; a valid one goes through LdrGainIndex, which applies the gain only while
        /// connected.
        /// </summary>
        private string FunSetLowGain(string actionParameters)
        {
            var isOk = int.TryParse(actionParameters, out var index)
                       && index >= 0 && index < LowGainTable.Length;

            if (!isOk)
                throw new InvalidValueException("Action-SetLowGain", actionParameters,
                    $"0 to {LowGainTable.Length - 1}");

            LdrGainIndex = index;

            return index.ToString();
        }

        /// <summary>
        /// Reads the backing field directly, so it reports the last stored index even if the setter
        /// ignored a later request.
        /// </summary>
        private string FunGetLowGain(string actionParameters)
        {
            return _lowGainIndex.ToString();
        }

        #endregion

        #region HighGain

        private string FunGetHighGainTable(string actionParameters)
        {
            return string.Join("\n", HighGainTable.Select(x => x.Gain + ";" + x.Index));
        }

        /// <summary>
        /// Mirror of FunSetLowGain for the high-gain table and HdrGainIndex.
        /// </summary>
        private string FunSetHighGain(string actionParameters)
        {
            var isOk = int.TryParse(actionParameters, out var index)
                       && index >= 0 && index < HighGainTable.Length;

            if (!isOk)
                throw new InvalidValueException("Action-SetHighGain", actionParameters,
                    $"0 to {HighGainTable.Length - 1}");

            HdrGainIndex = index;

            return index.ToString();
        }

        private string FunGetHighGain(string actionParameters)
        {
            return _highGainIndex.ToString();
        }

        #endregion

        #endregion

        #region BlackLevelSun

        /// <summary>
        /// The bound is inclusive, so 0 through MaxBlackLevel are accepted; negative text fails the
        /// unsigned parse and is rejected as well.
        /// </summary>
        private string FunSetBlackLevelLo(string actionParameters)
        {
            var isOk = uint.TryParse(actionParameters, out var blackLevel)
                       && blackLevel <= MaxBlackLevel;

            if (!isOk)
                throw new InvalidValueException("Action-SetBlackLevelLo", actionParameters,
                    $"0 to {MaxBlackLevel}");

            BlackLevelLo = blackLevel;
            return blackLevel.ToString();
        }

        private string FunSetBlackLevelHi(string actionParameters)
        {
            var isOk = uint.TryParse(actionParameters, out var blackLevel)
                       && blackLevel <= MaxBlackLevel;

            if (!isOk)
                throw new InvalidValueException("Action-SetBlackLevelHi", actionParameters,
                    $"0 to {MaxBlackLevel}");

            BlackLevelHi = blackLevel;
            return blackLevel.ToString();
        }

        private string FunGetBlackLevelLo(string actionParameters)
        {
            return BlackLevelLo.ToString();
        }

        private string FunGetBlackLevelHi(string actionParameters)
        {
            return BlackLevelHi.ToString();
        }

        #endregion

        #region BlackSun

        /// <summary>
        /// Same inclusive check against MaxBlackSun as the black-level handlers, but the assignment
        /// goes through Prelude.Try instead of a plain assignment.
        /// </summary>
        private string FunSetBlackSunLo(string actionParameters)
        {
            var isOk = uint.TryParse(actionParameters, out var blackSun)
                       && blackSun <= MaxBlackSun;

            if (!isOk)
                throw new InvalidValueException("Action-SetBlackSunLo", actionParameters,
                    $"0 to {MaxBlackSun}");

            Prelude.Try(() => BlackSunLo = blackSun);

            return blackSun.ToString();
        }

        private string FunSetBlackSunHi(string actionParameters)
        {
            var isOk = uint.TryParse(actionParameters, out var blackSun)
                       && blackSun <= MaxBlackSun;

            if (!isOk)
                throw new InvalidValueException("Action-SetBlackSunHi", actionParameters,
                    $"0 to {MaxBlackSun}");

            Prelude.Try(() => BlackSunHi = blackSun);

            return blackSun.ToString();
        }

        private string FunGetBlackSunLo(string actionParameters)
        {
            return BlackSunLo.ToString();
        }

        private string FunGetBlackSunHi(string actionParameters)
        {
            return BlackSunHi.ToString();
        }

        #endregion

        #region PassChannel

        /// <summary>
        /// Only values strictly below the numeric value of FinalDataType.Merged pass, so Merged
        /// itself cannot be chosen here; the reply is the stored channel as an integer.
        /// </summary>
        private string FunSetFramePassChannel(string actionParameters)
        {
            var isOk = uint.TryParse(actionParameters, out var indexChannel)
                       && indexChannel < (uint)FinalDataType.Merged;

            if (!isOk)
                throw new InvalidValueException("Action-SetFramePassChannel", actionParameters,
                    $"0 to {(uint)FinalDataType.Merged - 1}");

            FramePassChannel = (FinalDataType)indexChannel;

            return ((int)FramePassChannel).ToString();
        }

        private string FunGetFramePassChannel(string actionParameters)
        {
            return ((int)FramePassChannel).ToString();
        }

        #endregion

        #region FramesToIntegrate

        /// <summary>
        /// Answers "True" or "False" in the capitalised form bool.ToString gives, unlike
        /// FunGetAscomControlsShutter.
        /// </summary>
        private string FunGetDoIntegrateFrames(string actionParameters)
        {
            return DoIntegrateFrames.ToString();
        }

        /// <summary>
        /// bool.TryParse ignores case, so "true", "True" and "TRUE" all pass; other text raises
        /// InvalidValueException.
        /// </summary>
        private string FunSetDoIntegrateFrames(string actionParameters)
        {
            var isOk = bool.TryParse(actionParameters, out var boolParse);
            if (!isOk)
            {
                throw new InvalidValueException("Action-SetDoIntegrateFrames", actionParameters, "True or False");
            }

            DoIntegrateFrames = boolParse;
            return DoIntegrateFrames.ToString();
        }

        #region framesToSum

        private string FunGetSumFramesCount(string actionParameters)
        {
            return FramesToIntegrate.ToString();
        }

        /// <summary>
        /// Zero and negative counts are rejected, so FramesToIntegrate is only ever set to 1 or
        /// more from here.
        /// </summary>
        private string FunSetSumFramesCount(string actionParameters)
        {
            var isOk = int.TryParse(actionParameters, out var intParse)
                       && intParse > 0;

            if (!isOk)
            {
                throw new InvalidValueException("Action-SetSumFramesCount", actionParameters, "> 0");
            }

            FramesToIntegrate = intParse;
            return FramesToIntegrate.ToString();
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// A null, blank or unknown name, or a name mapped to null, is logged as an error and
        /// raises MethodNotImplementedException; otherwise the handler's reply or exception reaches
        /// the caller unchanged.
        /// </summary>
        public string Action(string actionName, string actionParameters)
        {
            if (!string.IsNullOrWhiteSpace(actionName)
                && _actions.TryGetValue(actionName, out var action) && action != null)
                return action(actionParameters);

            LogMessage($"Action {actionName}, parameters {actionParameters} not implemented",
                nameof(Action), LogLevel.Error);
            throw new MethodNotImplementedException("Action-" + actionName);
        }

        /// <summary>
        /// Raw command passthrough is not offered; all three Command methods throw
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
        /// The value "DeviceA:0042" sets DeviceName to "DeviceA" and DeviceSerialNo to "0042";
        /// blank text or text with no colon or more than one colon, such as "a:b:c", is ignored
        /// without error.
        /// </summary>
        public string DeviceProfileName
        {
            // Format: DeviceName:DeviceSerialNo
            set
            {
                if (string.IsNullOrWhiteSpace(value)) return;

                var parts = value.Split(':');
                if (parts.Length != 2) return;

                DeviceName = parts[0];
                DeviceSerialNo = parts[1];
            }

            get => $"{DeviceName}:{DeviceSerialNo}";
        }

        private bool _connectedState;

        #region Unregister from ASCOM

        /// <summary>
        /// With true, adds three driver IDs under the Camera device type, this driver plus two
        /// sibling entries, so all appear in the ASCOM chooser.
        /// </summary>
        private static void RegUnregASCOM(bool bRegister)
        {
            using (var drvProfile = new Profile {DeviceType = StrCamera})
            {
                if (bRegister)
                {
                    drvProfile.Register(DriverId, DriverDescription);
                    drvProfile.Register("ASCOM.LANVENO.Cobalt.Camera", "ASCOM Camera Driver for LANVENO Cobalt");
                    drvProfile.Register("ASCOM.LANVENO.Camera", "ASCOM Camera Driver for LANVENO");
                }

                // Any exception from releasing the profile's COM object is swallowed so that
                // registration does not fail on it.
                try
                {
                    Marshal.ReleaseComObject(drvProfile);
                }
                catch (Exception)
                {
                    /*Ignore*/
                }
            }
        }

        /// <summary>
        /// This function registers the driver with the ASCOM Chooser and
        /// is called automatically whenever this class is registered for COM Interop.
        /// </summary>
        /// <param name="t">Type of the class being registered.</param>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        /// <summary>
        /// This function unregisters the driver with the ASCOM Chooser and
        /// is called automatically whenever this class is unregistered from COM Interop.
        /// </summary>
        /// <param name="t">Type of the class being registered.</param>
        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        #endregion

        #endregion //New code

        #region New Server Code

        /// <inheritdoc />
        protected override AscomDriver AscomDriver => AscomDriver.LanvenoProGen3;

        /// <inheritdoc />
        protected override string LogName => "LANVENO.Kepler";

        /// <summary>
        /// Both the connection flag and a non-negative device handle are required, so a connected
        /// flag with an invalid handle still counts as not connected.
        /// </summary>
        public bool IsConnected
        {
            get { return _connectedState && _dev >= 0; }
        }

        #endregion

        #region Mode

        /// <summary>
        /// A null assignment is ignored; otherwise the sequence is copied into an array and, if the
        /// current ModeIndex still fits, Mode is re-picked from the new list.
        /// </summary>
        public IEnumerable<SenseMode> Modes
        {
            get => _modes;
            set
            {
                if (value is null) return;

                _modes = value.ToArray();

                if (ModeIndex >= 0 && ModeIndex < _modes.Length)
                    Mode = _modes[ModeIndex];
            }
        }

        /// <summary>
        /// Ignored when disconnected or unchanged. After the server is told, the merge calculation
        /// and calibration are reloaded unless IsCobalt is set. Mode and IsHDR are only updated
        /// when the index is in range of _modes.
        /// </summary>
        public int ModeIndex
        {
            get => _modeIndex;
            set
            {
                if (!Connected || value == _modeIndex) return;

                SendMessageToServer(ref _modeIndex, value, t => t.SetMode(value));

                if (!IsCobalt)
                {
                    GetCurrentMergeCalc();
                    GetCurrentCalibration();
                }

                if (Modes is null || value < 0 || value >= _modes.Length) return;

                Mode = _modes[value];
                // The HDR flag comes from the mode name: any name containing "hdr" in any case,
                // such as "Dual HDR", sets IsHDR to true.
                IsHDR = _mode.Name.ToLowerInvariant().Contains("hdr");
                LogMessage($"{Mode.Name} ({Mode.Index}), HDR = {IsHDR}");
            }
        }

        internal bool IsHDR { get; private set; }

        /// <summary>
        /// The private setter applies the mode to the camera through SetCameraModeIndex before
        /// storing it, and does nothing when disconnected or given null.
        /// </summary>
        public SenseMode Mode
        {
            get => _mode;
            private set
            {
                if (!Connected || value is null) return;

                SetCameraModeIndex((int)value.Index);
                _mode = value;
            }
        }

        /// <summary>
        /// Both gain properties share SetGainValue, passing their own flag, index field and table.
        /// </summary>
        public int LdrGainIndex
        {
            get => _lowGainIndex;
            set => SetGainValue(ref _hasLdrGain, value, ref _lowGainIndex, GainTable.LDR);
        }

        public int HdrGainIndex
        {
            get => _highGainIndex;
            set => SetGainValue(ref _hasHdrGain, value, ref _highGainIndex, GainTable.HDR);
        }

        /// <summary>
        /// Ignored when disconnected or for a negative index. It marks the table as having a chosen
        /// gain, tells the server, applies the gain to the camera, then reloads merge coefficients
        /// and calibration so they match the new gain. No upper bound is checked here; the Action
        /// handlers check it against the table length.
        /// </summary>
        private void SetGainValue(ref bool hasGain, int value, ref int gainIndex, GainTable table)
        {
            if (!Connected || value < 0) return;

            hasGain = true;
            SendMessageToServer(ref gainIndex, value, t => t.SetGain(table, value));
            SetCameraGain(table, value);
            GetCurrentMergeCalc();
            GetCurrentCalibration();
            LogMessage($"gain={value}, index={gainIndex}, table={table}");
        }

        /// <summary>
        /// Sends no server call of its own, like DoBiasDarkCorrection.
        /// </summary>
        public double ManualMergeGainRatio
        {
            get => _manualMergeGainRatio;
            set => SendMessageToServer(ref _manualMergeGainRatio, value, _ => { });
        }

        internal SensorGain[] LowGainTable { get; set; } = EmptyGainTable;
        internal SensorGain[] HighGainTable { get; set; } = EmptyGainTable;

        #endregion
    }
}
