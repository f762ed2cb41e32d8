/*
 * Runs the camera setup dialog. It holds mode, gain, black-level, file and merge settings as
 * properties whose setters go through SetProperty, and BindProperty ties those properties to the
 * form's controls. The constructor marks the mode and gain selections as none (-1), starts a
 * five-second temperature poll, stores the camera and then sets up bindings, dialog info and the
 * device list. A combo-box change flows through its handler into the matching property, which
 * syncs the combo, reloads calibrations and writes the index to the camera. Closing stops the poll
 * and can disconnect the camera.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using ElvoLor;
using Timer = System.Timers.Timer;

namespace ASCOM.LANVENO.Kepler
{
    [ComVisible(false)]					// Form not registered for COM!
    public partial class SetupDialogForm : Form, INotifyPropertyChanged
    {
        // ReSharper disable once InconsistentNaming
        private const char PlusMinus = '±';

        // ReSharper disable once InconsistentNaming
        public const char DegreeSymbol = '°';

        // ReSharper disable once InconsistentNaming
        public const char MuSymbol = 'μ';

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so its
        /// handler reaches the form only through UpdateTemperature's InvokeUi call. The closing
        /// handler disposes it and sets it to null.
        /// </summary>
        private Timer _temperatureStatusTimer;

        #region Fields
        // ReSharper disable once FieldCanBeMadeReadOnly.Local
        private System.Threading.CancellationTokenSource _cancellationToken;
        private void CalibrateStop_Click(object sender, EventArgs e) { }
        private void CalibrateCollectBiasFrames_Click(object sender, EventArgs e) { }
        private void CalibrateCollectDarkFrames_Click(object sender, EventArgs e) { }
        #endregion

        #region   Quick Ref
        /// <summary>
        /// When true, closing the form sets the camera's Connected to false, provided a camera was
        /// given. When false, the camera is left connected.
        /// </summary>
        private bool _closeCamera;
        #endregion

        #region Camera Properties

        /// <summary>
        /// Set once in the constructor. It is null when the parameterless constructor is used, and
        /// the constructor then skips its logging, its first temperature read and its device-combo
        /// enabling.
        /// </summary>
        private Camera CurrentCamera { get; set; }

        /// <summary>
        /// Declared for INotifyPropertyChanged. The setters below pass their backing field to
        /// SetProperty, and the selection setters treat its bool result as "value changed",
        /// skipping their side effects when it is false.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // ReSharper disable once UnassignedGetOnlyAutoProperty
        public BindingList<SenseMode> Modes { get; } = new BindingList<SenseMode>();
        /// <summary>
        /// The gain tables feed the low and high gain combo boxes in SetCameraDataBindings. Their
        /// Count is the valid range that LowGainIndex and HighGainIndex check against, so they must
        /// be filled before an index is set, or the index collapses to -1.
        /// </summary>
        public BindingList<SensorGain> LowGainTable { get; } = new BindingList<SensorGain>();
        public BindingList<SensorGain> HighGainTable { get; } = new BindingList<SensorGain>();
        /// <summary>
        /// Bound to comboBoxDevices in SetDataBindings and shown by each entry's cFriendlyName.
        /// Unlike the gain lists, this binding is made for Cobalt cameras too.
        /// </summary>
        public BindingList<FPRODEVICEINFO> Devices { get; } = new BindingList<FPRODEVICEINFO>();
        /// <summary>
        /// Raw unsigned black-level and black-sun values as typed into the camera-settings text
        /// boxes. The two black-level values are also shown as signed numbers through
        /// ConvertBlackLevel.
        /// </summary>
        private uint _blackLevelLo;
        private uint _blackLevelHi;
        private uint _blackSunLo;
        private uint _blackSunHi;
        private string _fileSaveFolder;
        private string _calibrationFolder;
        private string _libVersion;
        private bool _enableTrace;
        private int _modeIndex;
        private int _lowGainIndex;
        private int _highGainIndex;
        private uint _mergeThreshold;
        private bool _mergeCalcUseLED;
        private bool _acquiringFrames;
        private bool _autoStartCamServer;
        private bool _scaleChannelX16;
        /// <summary>
        /// Backing field for SelectedDevice. Assignments that change it also move the device combo
        /// and call ChangeDevice.
        /// </summary>
        private FPRODEVICEINFO _selectedDevice;
        private bool _oldScaleX16;
        /// <summary>
        /// Backing field for UseNFrames, bound to chkFrameNumFrames. It is paired with
        /// NumberOfFramesToAccumulate, which is bound to txtBoxFrameNumFrames.
        /// </summary>
        private bool _useNFrames;

        /// <summary>
        /// The fields from here down hold the dialog's controls. Setters such as BlackLevelLo and
        /// ModeIndex touch these controls directly, so the constructor calls InitializeComponent
        /// before any property or binding code runs.
        /// </summary>
        private IContainer components;
        private Button btnAcquireMergeTestFrames;
        private Button btnBrowseCalibrationFolder;
        private Button btnBrowseForSaveFolder;
        private Button btnCalibrateCollectBiasFrames;
        private Button btnCalibrateCollectDarkFrames;
        private Button btnCalibrateStop;
        private Button btnCancel;
        private Button btnForceTraining;
        private Button btnMergeCalcCalibrate;
        private Button btnMergeCalcCancelAcq;
        private Button btnMergeCalcCollectDarkFrames;
        private Button btnMergeTestExportResults;
        private Button btnMergeTestStop;
        private Button btnOK;
        private Button button1;
        private Button button2;
        private Chart chartMergeCalc;
        private Chart chartMergeTest;
        private CheckBox chkAutoStartCamServer;
        private CheckBox chkBinFile;
        private CheckBox chkFitsFile;
        private CheckBox chkFrameNumFrames;
        private CheckBox chkLED;
        private CheckedListBox chkListBoxBiasAvg;
        private CheckedListBox chkListBoxDarkAvg;
        private CheckedListBox chkListBoxHighData;
        private CheckedListBox chkListBoxLowData;
        private CheckedListBox chkListBoxMergeTestData;
        private CheckBox chkRawFile;
        private CheckBox chkSaveCalibrationFrames;
        private CheckBox chkSaveHDR;
        private CheckBox chkSaveLDR;
        private CheckBox chkSaveMerged;
        private CheckBox chkScaleChannelX16;
        private CheckBox chkStopOnFlatOverexposure;
        private CheckBox chkSubtractBiasDark;
        private CheckBox chkTrace;
        private CheckBox chkUseMergeCalcLED;
        private CheckBox chkUseMergeCalcROI;
        private CheckBox chkUseMergeTestLed;
        private CheckBox chkUseMergeTestROI;
        private Button cmdReadDefaults;
        private Button cmdStartShutter;
        private ComboBox comboBoxDevices;
        private ComboBox comboBoxGainsHigh;
        private ComboBox comboBoxGainsLow;
        private ComboBox comboBoxModes;
        private FlowLayoutPanel flowLayoutPanelBlackLevel;
        private FlowLayoutPanel flowLayoutPanelBlackSun;
        private GroupBox groupBox5;
        private GroupBox groupBoxCamServer;
        private Label label19;
        private Label label21;
        private Label label26;
        private Label label28;
        private Label label29;
        private Label label30;
        private Label label31;
        private Label label32;
        private Label label33;
        private Label lblBlackLevel;
        private Label lblBlackLevelHi;
        private Label lblBlackLevelLo;
        private Label lblBlackSun;
        private Label lblCalibrationDate;
        private Label lblCalibrationResults;
        private Label lblCameraHeight;
        private Label lblCameraWidth;
        private Label lblHighGain;
        private Label lblLowGain;
        private Label lblMergeCalcLedStart;
        private Label lblMergeCalcLedStep;
        private Label lblMergeCalcTemperature;
        private Label lblMergeCalculationResults;
        private Label lblMergeTestLedStart;
        private Label lblMergeTestLedStep;
        private Label lblMergeTestResults;
        private Label lblMinMaxBlackLevel;
        private Label lblMinMaxBlackSun;
        private Label lblNoCalibration;
        private Label lblNoDevices;
        private Panel panel3;
        private Panel panel4;
        private PictureBox picASCOM;
        private ProgressBar progressBarCalculation;
        private ProgressBar progressBarCalibration;
        private ProgressBar progressMergeTest;
        private RadioButton radHighGainPlot;
        private RadioButton radioMergeTestHigh;
        private RadioButton radioMergeTestLow;
        private RadioButton radioMergeTestMerged;
        private RadioButton radioPassHighChannelData;
        private RadioButton radioPassLowChannelData;
        private RadioButton radioPassMergedData;
        private RadioButton radioUseAscomCalibrationScales;
        private RadioButton radioUseCameraNvDataScales;
        private RadioButton radioUseManualScales;
        private RadioButton radLowGainPlot;
        private RadioButton radMergeCalcUseDarkFrames;
        private RadioButton radMergeCalcUseFlatFrames;
        private Label strVersion;
        private TabPage tabFrame;
        private MyTabControl tabMain;
        private TabPage tabPageCalibrations;
        private TabPage tabPageCamera;
        private TabPage tabPageFile;
        private TabPage tabPageMerge;
        private TabPage tabPageMergeCalc;
        private TabPage tabPageMergeTest;
        private TabPage tabPageSensor;
        private TextBox txtBoxBlackLevelHi;
        private TextBox txtBoxBlackLevelLo;
        private TextBox txtBoxBlackSunHi;
        private TextBox txtBoxBlackSunLo;
        private TextBox txtBoxFrameNumFrames;
        private TextBox txtCalibrateExposureTime;
        private TextBox txtCalibrateNumBiasFrames;
        private TextBox txtCalibrateNumDarkFrames;
        private TextBox txtCalibrationFolder;
        private TextBox txtDarkPedestal;
        private TextBox txtFileSaveFolder;
        private TextBox txtFileSaveName;
        private TextBox txtMergeCalcExposureStart;
        private TextBox txtMergeCalcExposureStep;
        private TextBox txtMergeCalcLedStart;
        private TextBox txtMergeCalcLedStep;
        private TextBox txtMergeCalcNumOfFrames;
        private TextBox txtMergeCalcRoiH;
        private TextBox txtMergeCalcRoiW;
        private TextBox txtMergeCalcRoiX;
        private TextBox txtMergeCalcRoiY;
        private TextBox txtMergeOffset;
        private TextBox txtMergeRatio;
        private TextBox txtMergeTestLedStart;
        private TextBox txtMergeTestLedStep;
        private TextBox txtMergeTestNumberOfFrames;
        private TextBox txtMergeTestRoiH;
        private TextBox txtMergeTestRoiW;
        private TextBox txtMergeTestRoiX;
        private TextBox txtMergeTestRoiY;
        private TextBox txtMergeTestStartExp;
        private TextBox txtMergeTestStepExp;
        private TextBox txtMergeThreshold;

        /// <summary>
        /// Bound to txtMergeThreshold only for non-Cobalt cameras, in SetDataBindings.
        /// </summary>
        public uint MergeThreshold
        {
            get { return _mergeThreshold; }
            set { this.SetProperty(ref _mergeThreshold, value); }
        }

        /// <summary>
        /// Bound to txtBoxBlackLevelLo. Every assignment rewrites lblBlackLevelLo, even when
        /// SetProperty reports no change. The label goes through ConvertBlackLevel, so
        /// CurrentCamera must be set before this property is assigned.
        /// </summary>
        public uint BlackLevelLo
        {
            get { return _blackLevelLo; }
            set
            {
                this.SetProperty(ref _blackLevelLo, value);
                lblBlackLevelLo.Text = ConvertBlackLevel(_blackLevelLo).ToString();
            }
        }

        /// <summary>
        /// Maps a raw register value onto a signed range centred on zero, using the camera's
        /// MaxBlackLevel as the full span. Values up to half the span stay positive; larger values
        /// wrap negative by subtracting the span. Example with MaxBlackLevel 1024: the limit is
        /// 512, so 300 gives 300, 512 gives 512, 513 gives -511 and 1000 gives -24.
        /// </summary>
        private int ConvertBlackLevel(uint value)
        {
            var range = CurrentCamera.MaxBlackLevel;
            var limit = range >> 1;
            var convertedValue = (int)value;
            return (int)(convertedValue <= limit ? convertedValue : convertedValue - range);
        }

        /// <summary>
        /// Same as BlackLevelLo for the high channel, with its signed form written to
        /// lblBlackLevelHi. SetCameraDataBindings hides this box and label for one specific device
        /// type.
        /// </summary>
        public uint BlackLevelHi
        {
            get { return _blackLevelHi; }
            set
            {
                this.SetProperty(ref _blackLevelHi, value);
                lblBlackLevelHi.Text = ConvertBlackLevel(_blackLevelHi).ToString();
            }
        }

        /// <summary>
        /// Bound to txtBoxBlackSunLo. Unlike the black-level properties, it has no signed label.
        /// </summary>
        public uint BlackSunLo
        {
            get { return _blackSunLo; }
            set { this.SetProperty(ref _blackSunLo, value); }
        }

        public uint BlackSunHi
        {
            get { return _blackSunHi; }
            set { this.SetProperty(ref _blackSunHi, value); }
        }

        /// <summary>
        /// Bound to txtFileSaveFolder for non-Cobalt cameras. CalibrationFolder below is bound the
        /// same way to txtCalibrationFolder.
        /// </summary>
        public string FileSaveFolder
        {
            get { return _fileSaveFolder; }
            set { this.SetProperty(ref _fileSaveFolder, value); }
        }

        public string CalibrationFolder
        {
            get { return _calibrationFolder; }
            set { this.SetProperty(ref _calibrationFolder, value); }
        }

        /// <summary>
        /// LibVersion and EnableTrace are bound in SetGeneralDataBindings, which runs for every
        /// camera type and even without a camera, unlike the bindings made in SetDataBindings.
        /// </summary>
        public string LibVersion
        {
            get { return _libVersion; }
            set { this.SetProperty(ref _libVersion, value); }
        }

        public bool EnableTrace
        {
            get { return _enableTrace; }
            set { this.SetProperty(ref _enableTrace, value); }
        }

        /// <summary>
        /// AutoStartCamServer and ScaleChannelX16 are bound to their check boxes only for
        /// non-Cobalt cameras.
        /// </summary>
        public bool AutoStartCamServer
        {
            get { return _autoStartCamServer; }
            set { this.SetProperty(ref _autoStartCamServer, value); }
        }

        public bool ScaleChannelX16
        {
            get { return _scaleChannelX16; }
            set { this.SetProperty(ref _scaleChannelX16, value); }
        }

        public bool UseNFrames
        {
            get { return _useNFrames; }
            set { this.SetProperty(ref _useNFrames, value); }
        }

        /// <summary>
        /// Starts at 1 so a single frame is implied until the text box, bound in SetDataBindings,
        /// supplies another count.
        /// </summary>
        private int _numberOfFramesToAccumulate = 1;

        public int NumberOfFramesToAccumulate
        {
            get { return _numberOfFramesToAccumulate; }
            set { this.SetProperty(ref _numberOfFramesToAccumulate, value); }
        }

        /// <summary>
        /// Does nothing when the value is unchanged. Otherwise it moves the device combo to the new
        /// device, or clears it when LanvenoDevices.DevicesInfo is empty, and then runs
        /// ChangeDevice. The combo is updated first, so it already shows the new choice when
        /// ChangeDevice runs.
        /// </summary>
        public FPRODEVICEINFO SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                if (!this.SetProperty(ref _selectedDevice, value)) return;
                comboBoxDevices.SelectedItem = ASCOM.LANVENO.Kepler.UI.LanvenoDevices.DevicesInfo.Length == 0 ? null : (object)value;
                ChangeDevice();
            }
        }
        
        /// <summary>
        /// True only when the selected mode's name contains "hdr" in any letter case; for example,
        /// a mode named "Merged HDR" sets it. It is recomputed by UpdateHdrFlag on each mode
        /// change.
        /// </summary>
        private bool IsHDR { get; set; }

        /// <summary>
        /// The steps run in a fixed order. The HDR flag is refreshed from the new index first,
        /// because ChangeRadioButtons reads it. The combo is synced only when the index is in range
        /// and differs, so the combo's own change event does not re-enter with a new value.
        /// Calibrations are then reloaded, and the camera is told last. An out-of-range index is
        /// still stored and passed on; only the combo sync is skipped.
        /// </summary>
        public int ModeIndex
        {
            get { return _modeIndex; }
            set
            {
                if (!this.SetProperty(ref _modeIndex, value)) return;
                UpdateHdrFlag();
                if (value >= 0 && value < Modes.Count)
                {
                    if (comboBoxModes.SelectedIndex != value)
                    {
                        comboBoxModes.SelectedIndex = value;
                    }
                }

                LoadCalibrations();
                ChangeRadioButtons();
                CurrentCamera.ModeIndex = value;
            }
        }

        /// <summary>
        /// Any index outside the table is logged and stored as -1, which clears the combo
        /// selection. Example with 4 gains: 2 is logged as "&lt;- 2" and selected, while 4 or -1 is
        /// logged as invalid and becomes -1. The combo sync, calibration reload and camera update
        /// run only when the stored value actually changes, so a repeated -1 does nothing beyond
        /// the log line.
        /// </summary>
        public int LowGainIndex
        {
            get { return _lowGainIndex; }
            set
            {
                var actualIndex = value;
                if (actualIndex < 0 || actualIndex >= LowGainTable.Count)
                {
                    LogMessage($"invalid LowGainIndex={actualIndex} for table size={LowGainTable.Count}", nameof(LowGainIndex));
                    actualIndex = -1;
                }
                else
                {
                    LogMessage($"<- {actualIndex} for table size={LowGainTable.Count}", nameof(LowGainIndex));
                }

                if (this.SetProperty(ref _lowGainIndex, actualIndex))
                {
                    if (comboBoxGainsLow.SelectedIndex != actualIndex)
                    {
                        comboBoxGainsLow.SelectedIndex = actualIndex;
                    }

                    LoadCalibrations();
                    CurrentCamera.LdrGainIndex = value;
                }
            }
        }

        /// <summary>
        /// Mirrors LowGainIndex for HighGainTable, the high gain combo and the camera's
        /// HdrGainIndex, with the same -1 handling for out-of-range values.
        /// </summary>
        public int HighGainIndex
        {
            get { return _highGainIndex; }
            set
            {
                var actualIndex = value;
                if (actualIndex < 0 || actualIndex >= HighGainTable.Count)
                {
                    LogMessage($"invalid HighGainIndex={actualIndex} for table size={HighGainTable.Count}", nameof(HighGainIndex));
                    actualIndex = -1;
                }
                else
                {
                    LogMessage($"<- {actualIndex} for table size={HighGainTable.Count}", nameof(HighGainIndex));
                }

                if (this.SetProperty(ref _highGainIndex, actualIndex))
                {
                    if (comboBoxGainsHigh.SelectedIndex != actualIndex)
                    {
                        comboBoxGainsHigh.SelectedIndex = actualIndex;
                    }

                    LoadCalibrations();
                    CurrentCamera.HdrGainIndex = value;
                }
            }
        }
        #endregion
        
        #region Constructor

        /// <summary>
        /// Chains to the main constructor with no camera, so every camera-dependent branch there is
        /// skipped.
        /// </summary>
        public SetupDialogForm() : this(null)
        {
        }

        /// <summary>
        /// Clears the flag before testing, so an index of -1 or one past the end of Modes leaves
        /// the dialog in non-HDR state.
        /// </summary>
        private void UpdateHdrFlag()
        {
            IsHDR = false;
            var index = ModeIndex;
            if (index >= 0 && index < Modes.Count)
            {
                var mode = Modes[index];
                IsHDR = mode.Name.ToLowerInvariant().Contains("hdr");
            }

        }

        /// <summary>
        /// The three pass-data radios and merge-calculation collection are enabled together for HDR
        /// modes and disabled together otherwise. This relies on IsHDR having been refreshed first,
        /// as ModeIndex does.
        /// </summary>
        private void ChangeRadioButtons()
        {
            if (IsHDR)
            {
                radioPassLowChannelData.Enabled = true;
                radioPassHighChannelData.Enabled = true;
                radioPassMergedData.Enabled = true;
                CanCollectMergeCalc = true;
            }
            else
            {
                radioPassLowChannelData.Enabled = false;
                radioPassHighChannelData.Enabled = false;
                radioPassMergedData.Enabled = false;
                CanCollectMergeCalc = false;
            }
        }

        #region Merge test 

        /// <summary>
        /// Per-frame statistics for the low and high channels and for the merge test, held as
        /// BindingLists so that bound lists follow additions.
        /// </summary>
        internal BindingList<FrameStatistics> LowFramesStats { get; } = new BindingList<FrameStatistics>();
        internal BindingList<FrameStatistics> HighFramesStats { get; } = new BindingList<FrameStatistics>();

        private readonly List<MergeFrameStatistics> _mergeTestFrames = new List<MergeFrameStatistics>();

        internal BindingList<MergeFrameStatistics> MergeTestFramesStats { get; } = new BindingList<MergeFrameStatistics>();
        #endregion

        /// <summary>
        /// The order of steps matters. Controls must exist before any property or binding touches
        /// them, and the indices must be -1 before the bindings copy them into the combo boxes.
        /// </summary>
        public SetupDialogForm(Camera currentCamera)
        {
            InitializeComponent();

            // -1 means "nothing selected". SetCameraDataBindings assigns these values to the
            // combos' SelectedIndex, so the combos start empty until real indices are set.
            _modeIndex = -1;
            _lowGainIndex = -1;
            _highGainIndex = -1;

            // Fires every 5000 ms. It is started before CurrentCamera is assigned below, but the
            // first tick only comes five seconds later.
            _temperatureStatusTimer = new Timer
            {
                Interval = 5000 //five seconds
            };
            _temperatureStatusTimer.Elapsed += TemperatureStatusTimerEvent;
            _temperatureStatusTimer.Start();

            CurrentCamera = currentCamera;
            if (currentCamera != null)
            {
                LogMessage($"CurrentCamera = '{currentCamera.Name}', isConnected = {currentCamera.Connected}", ".ctor");
                // Reads the temperature at once when the camera is already connected, so the label
                // does not stay empty until the first tick.
                if (currentCamera.Connected)
                {
                    UpdateTemperature();
                }

                // The device choice is locked while a camera is connected and open only when it is
                // disconnected.
                comboBoxDevices.Enabled = !currentCamera.Connected;
            }

            FormClosing += SetupDialogForm_FormClosing;

            // General bindings come first because they do not depend on a camera.
            // GeneralDialogInfo and InitDevices follow.
            SetGeneralDataBindings();
            GeneralDialogInfo();
            InitDevices();
        }

        /// <summary>
        /// Runs on the timer's thread-pool thread. Polling is skipped while the camera is
        /// disconnected or while its state is cameraExposing, so no temperature read happens during
        /// an exposure.
        /// </summary>
        private void TemperatureStatusTimerEvent(object sender, ElapsedEventArgs e)
        {
            if (!CurrentCamera.IsConnected)
            {
                return;
            }

            if (CurrentCamera.CameraState == CameraStates.cameraExposing)
            {
                return;
            }
            UpdateTemperature();
        }

        /// <summary>
        /// Formats the last temperature with one decimal; for example, 12.34 becomes "Current
        /// t=12.3 °C". The assignment is wrapped in InvokeUi because the timer path calls this
        /// method off the UI thread.
        /// </summary>
        private void UpdateTemperature()
        {
            InvokeUi(() =>
            {
                MergeCalcTemperature = $@"Current t={CurrentCamera.LastTemperature:0.0} {DegreeSymbol}C";
            });
        }

        /// <summary>
        /// The data source, display member and starting index are assigned before the
        /// SelectedIndexChanged handlers are attached. This way the initial selection does not run
        /// the ModeIndex or gain setters, which would write to the camera. Cobalt cameras get only
        /// the mode combo wired.
        /// </summary>
        private void SetCameraDataBindings()
        {
            var isCobalt = CurrentCamera.IsCobalt;
            // Any failure is written to the trace and not rethrown, so the dialog still opens with
            // whatever bindings succeeded.
            try
            {
                comboBoxModes.DataSource = Modes;
                comboBoxModes.DisplayMember = "Name";
                comboBoxModes.SelectedIndex = _modeIndex;
                comboBoxModes.SelectedIndexChanged += ModesIndexChanged;

                if (!isCobalt)
                {

                    comboBoxGainsLow.DataSource = LowGainTable;
                    comboBoxGainsLow.DisplayMember = "Name";

                    comboBoxGainsHigh.DataSource = HighGainTable;
                    comboBoxGainsHigh.DisplayMember = "Name";

                    comboBoxGainsLow.SelectedIndex = _lowGainIndex;
                    comboBoxGainsHigh.SelectedIndex = _highGainIndex;

                    comboBoxGainsLow.SelectedIndexChanged += LowGainIndexChanged;
                    comboBoxGainsHigh.SelectedIndexChanged += HighGainIndexChanged;
                    // When the camera's DeviceType equals this id, the high-channel black-level
                    // and black-sun boxes and the high black-level label are hidden. They are
                    // shown for any other device type.
                    const int nanoCamTypeId = 16778240;
                    if (nanoCamTypeId == (int)CurrentCamera.DeviceType)
                    {
                        txtBoxBlackLevelHi.Visible = false;
                        txtBoxBlackSunHi.Visible = false;
                        lblBlackLevelHi.Visible = false;
                    }
                    else
                    {
                        txtBoxBlackLevelHi.Visible = true;
                        txtBoxBlackSunHi.Visible = true;
                        lblBlackLevelHi.Visible = true;
                    }
                }
            }
            catch (Exception e)
            {
                // ReSharper disable once LocalizableElement
                Trace.TraceError($"SetCameraDataBindings() exception: {e.Message}");
            }

        }

        /// <summary>
        /// The three change handlers route user picks into the properties, so range checks,
        /// calibration reloads and camera writes all happen in the setters.
        /// </summary>
        private void LowGainIndexChanged(object sender, EventArgs e)
        {
            LowGainIndex = comboBoxGainsLow.SelectedIndex;
        }

        private void HighGainIndexChanged(object sender, EventArgs e)
        {
            HighGainIndex = comboBoxGainsHigh.SelectedIndex;
        }

        private void ModesIndexChanged(object sender, EventArgs e)
        {
            ModeIndex = comboBoxModes.SelectedIndex;
        }

        /// <summary>
        /// Binds only the version label and the trace check box, which do not depend on any camera.
        /// </summary>
        private void SetGeneralDataBindings()
        {
            try
            {
                this.BindProperty(strVersion, x => x.Text, () => LibVersion);
                this.BindProperty(chkTrace, x => x.Checked, () => EnableTrace);
            }
            catch (Exception e)
            {
                // ReSharper disable once LocalizableElement
                Trace.TraceError($"SetGeneralDataBindings() exception: {e.Message}");
            }
        }

        /// <summary>
        /// Non-Cobalt cameras get the full set of bindings: settings, merge, file and camera tabs,
        /// scale radios and merge data lists. Cobalt cameras get only the device list. This method
        /// reads CurrentCamera.IsCobalt before its try block, so it needs a camera.
        /// </summary>
        private void SetDataBindings()
        {
            var isCobalt = CurrentCamera.IsCobalt;
            try
            {
                if (!isCobalt)
                {
                    this.BindProperty(chkAutoStartCamServer, x => x.Checked, () => AutoStartCamServer);
                    this.BindProperty(chkScaleChannelX16, x => x.Checked, () => ScaleChannelX16);
                    this.BindProperty(chkFrameNumFrames, x => x.Checked, () => UseNFrames);
                    this.BindProperty(txtBoxFrameNumFrames, x => x.Text, () => NumberOfFramesToAccumulate);

                    // calibration tab
                    tabPageCalibrations.Visible = false;

                    // Both merge binding setups receive false here.
                    InitializeMergeCalculateBindings(false);
                    InitializeMergeTestBindings(false);

                    // merge tab
                    this.BindProperty(txtMergeThreshold, x => x.Text, () => MergeThreshold);

                    // All three scale radios share one handler. It works out which radio became
                    // checked.
                    radioUseCameraNvDataScales.CheckedChanged += RadioUseScalesOnCheckedChanged;
                    radioUseAscomCalibrationScales.CheckedChanged += RadioUseScalesOnCheckedChanged;
                    radioUseManualScales.CheckedChanged += RadioUseScalesOnCheckedChanged;

                    // file settings tab
                    this.BindProperty(txtFileSaveFolder, x => x.Text, () => FileSaveFolder);
                    this.BindProperty(txtCalibrationFolder, x => x.Text, () => CalibrationFolder);

                    // camera settings tab
                    this.BindProperty(txtBoxBlackLevelLo, x => x.Text, () => BlackLevelLo);
                    this.BindProperty(txtBoxBlackLevelHi, x => x.Text, () => BlackLevelHi);
                    this.BindProperty(txtBoxBlackSunLo, x => x.Text, () => BlackSunLo);
                    this.BindProperty(txtBoxBlackSunHi, x => x.Text, () => BlackSunHi);
                }

                // The device list is bound for every camera type. Each entry's cFriendlyName field
                // is the text shown in the combo.
                comboBoxDevices.DataSource = Devices;
                comboBoxDevices.DisplayMember = "cFriendlyName";
                if (!isCobalt)
                {
                    // Both channel data lists share MergeCalData_OnItemCheck.
                    chkListBoxLowData.ItemCheck += MergeCalData_OnItemCheck;
                    chkListBoxHighData.ItemCheck += MergeCalData_OnItemCheck;
                }
            }
            catch (Exception e)
            {
                // ReSharper disable once LocalizableElement
                Trace.TraceError($"SetDataBindings() exception: {e.Message}");
            }

        }

        /// <summary>
        /// Switching radios raises CheckedChanged twice: once for the radio being cleared and once
        /// for the one being checked. The early return keeps the coefficient update to one run per
        /// switch. Example: going from camera-data scales to manual, the cleared radio returns at
        /// once, and the manual radio updates the coefficients and enables the ratio and offset
        /// boxes. A sender that is not a RadioButton skips the check.
        /// </summary>
        private void RadioUseScalesOnCheckedChanged(object sender, EventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                if (!radioButton.Checked)
                {
                    return;
                }
            }
            UpdateMergeCoefficients();
            // The ratio and offset boxes are editable only when the manual-scales radio raised the
            // event.
            txtMergeRatio.Enabled = txtMergeOffset.Enabled = sender == radioUseManualScales;
        }

        /// <summary>
        /// Exceptions thrown while handling a window message are traced instead of propagating, so
        /// one failing message does not end the dialog.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                base.WndProc(ref m);
            }
            catch (Exception e)
            {
                // ReSharper disable once LocalizableElement
                Trace.TraceError($"WndProc exception: {e.Message}");
            }
        }

        #region General dialog box functions

        /// <summary>
        /// The timer is stopped first. A non-null cancellation source means a test or merge run is
        /// in progress, and the close is refused as long as the field is non-null. Only when the
        /// close goes ahead may the camera be disconnected, and only if _closeCamera is set.
        /// </summary>
        private void SetupDialogForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _temperatureStatusTimer?.Dispose();
            _temperatureStatusTimer = null;

            if (_cancellationToken != null) // cancel test, merge min, merge calculation
            {
                e.Cancel = true;
                return;
            }

            if (_closeCamera && CurrentCamera != null)
            {
                LogMessage($"Closing camera: '{CurrentCamera.Name}'", nameof(SetupDialogForm_FormClosing));
                CurrentCamera.Connected = false;
            }

            LogMessage("Closing", nameof(SetupDialogForm_FormClosing));
        }

        #endregion

        /// <summary>
        /// State for the merge-calculation page: plot and calibration data types, exposure and LED
        /// start and step values with their text forms, frame count, ROI and the collection flags.
        /// </summary>
        private FinalDataType _plotDataType;
        private bool _stopOnOverExposure;
        private string _mergeCalcResults;
        private bool _canCollectMergeCalc;
        private string _mergeCalcDate;
        private int _selectedLowFramesStatsIndex;
        private int _selectedHighFramesStatsIndex;
        private bool _saveCalibrationFrames;
        private double _mergeCalcExposureStart;
        private double _mergeCalcExposureStep;
        private int _numOfCalibrationFrames;

        private CalibrationDataType _calibrationDataType;

        /// <summary>
        /// The ROI corner and size are unsigned, so they cannot hold negative values.
        /// _useMergeCalcRoi and _roiControlsEnabled pair with them.
        /// </summary>
        private uint _mergeCalcRoiX;

        private uint _mergeCalcRoiY;

        private uint _mergeCalcRoiW;

        private uint _mergeCalcRoiH;

        private bool _useMergeCalcRoi;

        private bool _roiControlsEnabled;

        private string _mergeCalcExpStartLabel;

        private string _mergeCalcExpStepLabel;

        private string _mergeCalcTemperature;

        private string _mergeCalcExposureStartText;

        private string _mergeCalcExposureStepText;

        /// <summary>
        /// Starts as a new instance, so it is non-null from construction.
        /// </summary>
        private MergeCalcItem _mergeCalcItem = new MergeCalcItem();

        private bool _updating;

        private double _mergeCalcLedStart;
        private double _mergeCalcLedStep;
        private string _mergeCalcLedStartText;
        private string _mergeCalcLedStepText;
        private Control[] _runDisable;
        /// <summary>
        /// Frame size and raw and per-channel sample buffers, typed as bytes for the raw frame and
        /// 16-bit words for the low and high gain channels.
        /// </summary>
        private int _frameSize;
        private byte[] _buffer;
        private ushort[] _lgBuffer;
        private ushort[] _hgBuffer;

        #endregion

        #region Merge test

        #region Private fields
        /// <summary>
        /// The merge-test page keeps its own copy of the exposure, LED, frame-count, ROI and plot
        /// settings, separate from the merge-calculation fields above.
        /// </summary>
        private string _mergeTestResults;
        private double _mergeTestExposureStart;
        private double _mergeTestExposureStep;
        private int _numOfMergeTestFrames;
        private int _selectedMergeTestFramesStatsIndex;
        private FinalDataType _plotMergeTestDataType;
        private string _mergeTestExposureStartText;
        private string _mergeTestExposureStepText;
        private string _mergeTestLedStartText;
        private string _mergeTestLedStepText;
        private double _mergeTestLedStart;
        private double _mergeTestLedStep;
        private bool _mergeTestUseLED;
        private Control[] _mergeTestControls;
        /// <summary>
        /// The merge-test ROI is also unsigned, with _useMergeTestRoi and
        /// _mergeTestRoiControlsEnabled as its switches.
        /// </summary>
        private uint _mergeTestRoiX;

        private uint _mergeTestRoiY;

        private uint _mergeTestRoiW;

        private uint _mergeTestRoiH;

        private bool _useMergeTestRoi;

        private bool _mergeTestRoiControlsEnabled;

        /// <summary>
        /// Backing field for whether merge-test collection is allowed, the counterpart of
        /// _canCollectMergeCalc.
        /// </summary>
        private bool _canCollectMergeTest;
        #endregion

        #endregion
    }
}
