/*
 * Backs a camera settings window. It holds the sensor mode, the low and high gain selections, and
 * black level and black sun values for two channels. It also keeps a list of tab view models, each
 * mirroring part of the camera state. UpdateFromCamera fills its own bindable properties from the
 * Camera and then refreshes every registered tab. OnOkCommand pushes the tabs' values and then its
 * own back to the Camera while ServerCommand is held true. Static GetFrameStats overloads compute
 * region means and deviations, and GetClosestMergeCalc picks or creates the merge calculation
 * record for the current mode, gains and temperature.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LANVENO.Server.Contracts;
using ElvoLor;
using LiveCharts.Wpf;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    /// <summary>
    /// View model for the Pro camera dialog. Each tab view model created in the constructor shares
    /// its Camera and receives this instance as its parent.
    /// </summary>
    public class LanvenoProCameraViewModel : LanvenoCameraViewModelBase<Camera>
    {
        /// <summary>
        /// Selected rows in LowGainTable and HighGainTable. A value of -1 marks an index that was
        /// out of range when it was set.
        /// </summary>
        private int _lowGainIndex;
        private int _highGainIndex;
        /// <summary>
        /// Raw black level and black sun values for the low (LDR) and high (HDR) channels, as read
        /// from or written to the camera.
        /// </summary>
        private uint _blackLevelLo, _blackLevelHi;
        private uint _blackSunLo, _blackSunHi;
        /// <summary>
        /// Signed display forms of the raw values above, recomputed by ConvertBlackValue each time
        /// a raw value is set.
        /// </summary>
        private int _blackLevelValueLo, _blackLevelValueHi;
        private int _blackSunValueLo, _blackSunValueHi;
        /// <summary>
        /// Upper bounds for the raw values, copied from the camera's MaxBlackLevel and MaxBlackSun
        /// in UpdateFromCamera.
        /// </summary>
        private uint _blackLevelRange, _blackSunRange;
        private Visibility _blackLevelHighChannelVisibility;
        private Visibility _blackSunVisibility;
        private Visibility _blackSunHighChannelVisibility;
        private bool _gainsAvailable;
        /// <summary>
        /// Merge calculation record for the current settings. GetClosestMergeCalc replaces or
        /// updates it, and MergeCalcItem exposes it read-only.
        /// </summary>
        private MergeCalcItem _mergeCalcItem = new MergeCalcItem();
        public ObservableCollection<SensorGain> LowGainTable { get; } =
            new ObservableCollection<SensorGain>();

        public ObservableCollection<SensorGain> HighGainTable { get; } =
            new ObservableCollection<SensorGain>();

        public ICommand SetDefaults { get; }

        /// <summary>
        /// True when the selected mode's name contains "hdr" in any letter case. UpdateHdrFlag
        /// recomputes it on every ModeIndex set.
        /// </summary>
        internal bool IsHDR { get; private set; }
        internal MergeCalcItem MergeCalcItem {
            get => _mergeCalcItem;
        }

        public override int ModeIndex
        {
            get => base.ModeIndex;
            // The base value changes only when it differs. The HDR flag, calibrations and camera
            // mode are refreshed on every set, including a repeat of the current index.
            set
            {
                if (value != ModeIndex)
                {
                    base.ModeIndex = value;
                }
                UpdateHdrFlag();
                LoadCalibrations();
                CurrentCamera.ModeIndex = value;
            }
        }

        public int LowGainIndex
        {
            get => _lowGainIndex;
            set
            {
                // Out-of-range values, including negatives and any value when the table is empty,
                // are stored as -1. With a 4-entry table, setting 4 logs an error and stores -1.
                // Calibrations and the camera are touched only when the stored value actually
                // changes.
                var index = value;
                if (index < 0 || index >= LowGainTable.Count)
                {
                    LogMessage($"invalid LowGainIndex={index} for table size={LowGainTable.Count}", nameof(LowGainIndex));
                    index = -1;
                }
                else
                    LogMessage($"<- {index} for table size={LowGainTable.Count}", nameof(LowGainIndex));
                if (SetProperty(ref _lowGainIndex, index))
                {
                    LoadCalibrations();
                    CurrentCamera.LdrGainIndex = value;
                }
            }
        }

        public int HighGainIndex
        {
            get => _highGainIndex;
            set
            {
                // Same validation as LowGainIndex, checked against HighGainTable instead.
                var index = value;
                if (index < 0 || index >= HighGainTable.Count)
                {
                    LogMessage($"invalid HighGainIndex={index} for table size={HighGainTable.Count}", nameof(HighGainIndex));
                    index = -1;
                }
                else
                   LogMessage($"<- {index} for table size={HighGainTable.Count}", nameof(HighGainIndex));

                if (SetProperty(ref _highGainIndex, index))
                {
                    LoadCalibrations();
                    CurrentCamera.HdrGainIndex = value;
                }
            }
        }

        public uint BlackLevelLo
        {
            get => _blackLevelLo;
            set
            {
                // The signed value is recomputed even when the raw value is unchanged, using the
                // camera's current MaxBlackLevel as the range.
                SetProperty(ref _blackLevelLo, value);
                BlackLevelValueLo = ConvertBlackValue(value, CurrentCamera.MaxBlackLevel);
            }
        }

        public uint BlackLevelHi
        {
            get => _blackLevelHi;
            set
            {
                SetProperty(ref _blackLevelHi, value);
                BlackLevelValueHi = ConvertBlackValue(value, CurrentCamera.MaxBlackLevel);
            }
        }

        public uint BlackSunLo
        {
            get => _blackSunLo;
            set
            {
                SetProperty(ref _blackSunLo, value);
                // Black sun values use MaxBlackSun as their range, unlike black level, which uses
                // MaxBlackLevel.
                BlackSunValueLo = ConvertBlackValue(value, CurrentCamera.MaxBlackSun);
            }
        }

        public uint BlackSunHi
        {
            get => _blackSunHi;
            set
            {
                SetProperty(ref _blackSunHi, value);
                BlackSunValueHi = ConvertBlackValue(value, CurrentCamera.MaxBlackSun);
            }
        }

        public int BlackLevelValueLo { get => _blackLevelValueLo; set => SetProperty(ref _blackLevelValueLo, value); }
        public int BlackLevelValueHi { get => _blackLevelValueHi; set => SetProperty(ref _blackLevelValueHi, value); }
        public int BlackSunValueLo { get => _blackSunValueLo; set => SetProperty(ref _blackSunValueLo, value); }
        public int BlackSunValueHi { get => _blackSunValueHi; set => SetProperty(ref _blackSunValueHi, value); }

        /// <summary>
        /// Collapsed for GSENSE400, for which UpdateToCamera copies the low black level to the high
        /// channel.
        /// </summary>
        public Visibility BlackLevelHighChannelVisibility
        {
            get => _blackLevelHighChannelVisibility;
            set => SetProperty(ref _blackLevelHighChannelVisibility, value);
        }

        /// <summary>
        /// Collapsed for GSENSE6060, for which black sun values are neither applied from the device
        /// defaults nor written back.
        /// </summary>
        public Visibility BlackSunVisibility
        {
            get => _blackSunVisibility;
            set => SetProperty(ref _blackSunVisibility, value);
        }

        /// <summary>
        /// Collapsed for GSENSE400, matching the black sun high value being taken from the low one.
        /// </summary>
        public Visibility BlackSunHighChannelVisibility
        {
            get => _blackSunHighChannelVisibility;
            set => SetProperty(ref _blackSunHighChannelVisibility, value);
        }

        public uint BlackLevelRange
        {
            get => _blackLevelRange;
            set => SetProperty(ref _blackLevelRange, value);
        }

        public uint BlackSunRange
        {
            get => _blackSunRange;
            set => SetProperty(ref _blackSunRange, value);
        }

        /// <summary>
        /// Set only in the constructor: true when the camera was disconnected at construction time.
        /// </summary>
        public bool CanChangedDevices
        {
            get => _canChangedDevices;
            private set => SetProperty(ref _canChangedDevices, value);
        }

        /// <summary>
        /// Tab view models in registration order. UpdateFromCamera and OnOkCommand visit them in
        /// this order.
        /// </summary>
        private readonly List<TabViewModelBase> _viewModels = new List<TabViewModelBase>();
        private bool _canChangedDevices;
        public FrameViewModel FrameModel { get; }
        public CameraViewModel CameraModel { get; }
        public FileViewModel FileModel { get; }
        public MergeViewModel MergeModel { get; }
        public MergeCalculateViewModel MergeCalculateModel { get; }
        public MergeTestViewModel MergeTestModel { get; }
        public BdfViewModel BdfViewModel { get; }
        private int _lightFramesCount;
        /// <summary>
        /// Read from the camera in UpdateFromCamera and written back as-is in UpdateToCamera. Its
        /// setter is private, so the UI cannot change it directly.
        /// </summary>
        public int LightFramesCount { get => _lightFramesCount; 
            private set => SetProperty(ref _lightFramesCount, value); }


        /// <summary>
        /// Creates and registers the seven tab view models before reading from the camera, so the
        /// initial UpdateFromCamera also reaches every tab. A null camera skips both the
        /// device-change flag and the initial read.
        /// </summary>
        public LanvenoProCameraViewModel(Window view, Camera currentCamera) : base(view, currentCamera)
        {
            SetDefaults = new RelayCommand(SetDefaultsExecute);
            FrameModel = RegisterViewModel(new FrameViewModel(currentCamera, this));
            CameraModel = RegisterViewModel(new CameraViewModel(currentCamera, this));
            FileModel = RegisterViewModel(new FileViewModel(currentCamera, this));
            MergeModel = RegisterViewModel(new MergeViewModel(currentCamera, this));
            MergeCalculateModel = RegisterViewModel(new MergeCalculateViewModel(currentCamera, this));
            MergeTestModel = RegisterViewModel(new MergeTestViewModel(currentCamera, this));
            BdfViewModel = RegisterViewModel(new BdfViewModel(currentCamera, this));
            if (currentCamera != null)
            {
                CanChangedDevices = !currentCamera.Connected;
            }

            // Pulls the current settings only when the camera is connected. Any exception that
            // escapes is logged, so construction does not fail.
            try
            {
                if (currentCamera?.IsConnected == true)
                {
                    Prelude.Try(UpdateFromCamera);
                }
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        /// <summary>
        /// Adds the tab to _viewModels and returns it, so each tab property can be assigned and
        /// registered in one expression.
        /// </summary>
        private T RegisterViewModel<T>(T vm) where T : TabViewModelBase
        {
            _viewModels.Add(vm);
            return vm;
        }

        /// <summary>
        /// Resets the mode and then the gains to the camera's defaults through the property
        /// setters, so the HDR flag and camera indices follow. It then reloads the black values
        /// from the device and copies the camera's merge coefficients type into the merge tab.
        /// </summary>
        private void SetDefaultsExecute()
        {
            Prelude.Try(() =>
            {
                var (mode, lowGain, highGain) = CurrentCamera.GetDefaults();
                ModeIndex = mode;
                LowGainIndex = lowGain;
                HighGainIndex = highGain;
            });
            UpdateDefaultBlackLevels();
            MergeModel.MergeCoefficients = CurrentCamera.MergeCoefficientsType;
        }

        /// <summary>
        /// Reads black level and black sun for both channels straight from the device handle
        /// through WrapperPro, not through Camera's properties. The setters then refresh the signed
        /// display values. For GSENSE6060 the black sun values are read but not applied.
        /// </summary>
        private void UpdateDefaultBlackLevels()
        {
            Prelude.Try(() =>
            {
                var handle = CurrentCamera.Handle;
                WrapperPro.GetBlackLevel(handle, FPROBLACKADJUSTCHAN.LDR, out var lo);
                WrapperPro.GetBlackLevel(handle, FPROBLACKADJUSTCHAN.HDR, out var hi);
                WrapperPro.GetBlackSun(handle, FPROBLACKADJUSTCHAN.LDR, out var sunLo);
                WrapperPro.GetBlackSun(handle, FPROBLACKADJUSTCHAN.HDR, out var sunHi);
                Prelude.Try(() =>
                {
                    BlackLevelLo = lo;
                    BlackLevelHi = hi;
                });
                if (CurrentCamera.DeviceType != FPRODEVICETYPE.GSENSE6060)
                {
                    Prelude.Try(() =>
                    {
                        BlackSunLo = sunLo;
                        BlackSunHi = sunHi;
                    });
                }
            });
        }

        /// <summary>
        /// Pushes this view model's own settings to the camera; OnOkCommand calls it after the
        /// tabs. Each group (mode log, gains, black level, black sun) is a separate Prelude.Try
        /// call with its own label. The mode is only logged here because the ModeIndex setter
        /// already writes it to the camera.
        /// </summary>
        public void UpdateToCamera()
        {
            Prelude.Try(
                () =>
                {
                    var name = CurrentCamera.Mode != null ? CurrentCamera.Mode.Name : string.Empty;
                    LogMessage($"Current mode index = {ModeIndex}, mode = '{name}'", nameof(UpdateToCamera));
                },
                nameof(UpdateToCamera), "Set Mode");
            Prelude.Try(() =>
            {
                // A -1 index, marking an invalid selection, leaves that camera gain unchanged.
                if (LowGainIndex >= 0)
                    CurrentCamera.LdrGainIndex = LowGainIndex;
                if (HighGainIndex >= 0)
                    CurrentCamera.HdrGainIndex = HighGainIndex;
                LogMessage($"Current LDR index = {LowGainIndex}", nameof(UpdateToCamera));
                LogMessage($"Current HDR index = {HighGainIndex}", nameof(UpdateToCamera));
            }, 
                nameof(UpdateToCamera), "Set Gain");
            Prelude.Try(() =>
            {
                // A value above the camera maximum shows an error and is not written; a value at
                // or below it is written as-is. The low and high channels are checked
                // independently.
                if (BlackLevelLo > CurrentCamera.MaxBlackLevel)
                {
                    MessageBox.Show(
                        $"Black Level (low) is not in a valid range [0-{CurrentCamera.MaxBlackLevel}]!",
                        "ERROR", MessageBoxButton.OK);
                }
                else
                {
                    CurrentCamera.BlackLevelLo = BlackLevelLo;
                }
                // GSENSE400 takes the low value for the high channel too, whatever BlackLevelHi
                // holds.
                if (CurrentCamera.DeviceType == FPRODEVICETYPE.GSENSE400)
                {
                    CurrentCamera.BlackLevelHi = BlackLevelLo;
                }
                else if (BlackLevelHi > CurrentCamera.MaxBlackLevel)
                {
                    MessageBox.Show(
                        $"Black Level (high) is not in a valid range [0-{CurrentCamera.MaxBlackLevel}]!",
                        "ERROR", MessageBoxButton.OK);
                }
                else
                {
                    CurrentCamera.BlackLevelHi = BlackLevelHi;
                }
            }, nameof(UpdateToCamera), "Black Level");
            // GSENSE6060 skips black sun entirely, matching its collapsed controls.
            if (CurrentCamera.DeviceType != FPRODEVICETYPE.GSENSE6060)
            {
                Prelude.Try(() =>
                {
                    if (BlackSunLo > CurrentCamera.MaxBlackSun)
                    {
                        MessageBox.Show(
                            $"Black Sun (low) is not in a valid range [0-{CurrentCamera.MaxBlackSun}]!",
                            "ERROR", MessageBoxButton.OK);
                    }
                    else
                    {
                        CurrentCamera.BlackSunLo = BlackSunLo;
                    }
                    // As with black level, GSENSE400 copies the low black sun value into the high
                    // channel.
                    if (CurrentCamera.DeviceType == FPRODEVICETYPE.GSENSE400)
                    {
                        CurrentCamera.BlackSunHi = BlackSunLo;
                    }
                    else if (BlackSunHi > CurrentCamera.MaxBlackSun)
                    {
                        MessageBox.Show(
                            $"Black Sun (high) is not in a valid range [0-{CurrentCamera.MaxBlackSun}]!",
                            "ERROR", MessageBoxButton.OK);
                    }
                    else
                    {
                        CurrentCamera.BlackSunHi = BlackSunHi;
                    }
                }, nameof(UpdateToCamera), "Black Sun");
            }

            // Written unconditionally, outside any Prelude.Try call.
            CurrentCamera.LightFramesCount = LightFramesCount;
        }

        /// <summary>
        /// Copies the camera's gain tables, then its current indices. The tables must be filled
        /// first because the index setters validate against the table counts.
        /// </summary>
        private void InitGainTables()
        {
            LowGainTable.AddRange(CurrentCamera.LowGainTable, true);
            HighGainTable.AddRange(CurrentCamera.HighGainTable, true);
            LowGainIndex = CurrentCamera.LdrGainIndex;
            HighGainIndex = CurrentCamera.HdrGainIndex;
        }

        private void LoadCalibrations()
        {
        }

        /// <summary>
        /// Maps a raw value to a signed one. Values up to half of maxValue stay positive; larger
        /// ones wrap to negative by subtracting maxValue. With maxValue 100, 40 stays 40, 50 stays
        /// 50 and 90 becomes -10.
        /// </summary>
        private static int ConvertBlackValue(uint value, uint maxValue)
        {
            var rawValue = (int)value;
            return rawValue <= (int)(maxValue >> 1) ? rawValue : rawValue - (int)maxValue;
        }

        /// <summary>
        /// IsHDR is reset first, so an out-of-range mode index such as -1 leaves it false.
        /// </summary>
        private void UpdateHdrFlag()
        {
            IsHDR = false;
            var modeIndex = ModeIndex;
            if (modeIndex >= 0 && modeIndex < Modes.Count)
            {
                var mode = Modes[modeIndex];
                IsHDR = mode.Name.ToLowerInvariant().Contains("hdr");
            }
        }

        /// <summary>
        /// Base values load first, and the rest needs a connected camera. Gain tables and indices,
        /// light frame count, black values with their ranges, and per-device visibility are all set
        /// before any tab is refreshed.
        /// </summary>
        internal override void UpdateFromCamera()
        {
            base.UpdateFromCamera();
            if (!CurrentCamera.IsConnected)
            {
                return;
            }

            LightFramesCount = CurrentCamera.LightFramesCount;
            Prelude.Try(InitGainTables);

            BlackLevelLo = CurrentCamera.BlackLevelLo;
            BlackLevelHi = CurrentCamera.BlackLevelHi;
            BlackSunLo = CurrentCamera.BlackSunLo;
            BlackSunHi = CurrentCamera.BlackSunHi;
            LogMessage($"BlackLevel (low/high) = {BlackLevelLo}/{BlackLevelHi}", nameof(UpdateFromCamera));
            LogMessage($"BlackSun (low/high)= {BlackSunLo}/{BlackSunHi}", nameof(UpdateFromCamera));
            BlackLevelRange = CurrentCamera.MaxBlackLevel;
            BlackSunRange = CurrentCamera.MaxBlackSun;
            // All three controls are made visible first, so switching devices does not leave any
            // hidden. Then GSENSE400 hides both high-channel controls and GSENSE6060 hides black
            // sun.
            BlackSunVisibility = BlackSunHighChannelVisibility = BlackLevelHighChannelVisibility = Visibility.Visible;
            if (CurrentCamera.DeviceType == FPRODEVICETYPE.GSENSE400)
            {
                BlackSunHighChannelVisibility = BlackLevelHighChannelVisibility = Visibility.Collapsed;
            }
            else if (CurrentCamera.DeviceType == FPRODEVICETYPE.GSENSE6060)
            {
                BlackSunVisibility = Visibility.Collapsed;
            }

            // Each tab is refreshed through its own Prelude.Try call.
            foreach (var viewModel in _viewModels)
            {
                Prelude.Try(viewModel.UpdateFromCamera);
            }


        }

        /// <summary>
        /// Sets ServerCommand to true for the whole write-back and restores its earlier value
        /// afterwards. Tabs write first, then this view model, then the base OK handling runs.
        /// </summary>
        protected override void OnOkCommand()
        {
            var serverCommand = CurrentCamera.ServerCommand;
            CurrentCamera.ServerCommand = true;

            foreach (var viewModel in _viewModels)
            {
                Prelude.Try(viewModel.UpdateToCamera);
            }
            Prelude.Try(UpdateToCamera);
            base.OnOkCommand();
            CurrentCamera.ServerCommand = serverCommand;
        }

        public override void Dispose()
        {
            LogMessage("Disposing...", nameof(Dispose));
        }

        /// <summary>
        /// Starts action as a task and runs finishAction in a continuation. With recoverProfile,
        /// the camera profile is written before action and read back after it. Exceptions from
        /// action and finishAction are logged, not rethrown. ContinueWith without options runs the
        /// continuation whether the first task completed or faulted.
        /// </summary>
        public void InvokeOnCamera(Action action, Action finishAction, bool recoverProfile=true)
        {
            Task.Factory.StartNew(() =>
                    {
                        if (recoverProfile)
                        {
                            CurrentCamera.WriteProfile();
                        }
                        try
                        {
                            action();
                        }
                        catch (Exception e)
                        {
                            LogError(e, nameof(InvokeOnCamera));
                        }
                    })
                .ContinueWith(_ =>
                {
                    if (recoverProfile)
                    {
                        CurrentCamera.ReadProfile();
                    }
                    try
                    {
                        finishAction();
                    }
                    catch (Exception e)
                    {
                        LogError(e, nameof(InvokeOnCamera));
                    }
                });
        }

        /// <summary>
        /// Mean and population standard deviation (divided by N, not N-1) of a 16-bit frame over
        /// roi, or over the whole frame when roi is the default. Frames are row-major: the region
        /// starts at top*frameWidth+left and each row advances by frameWidth. The first pass sums
        /// for the mean; the second sums squared deviations. Example: pixels 1, 2, 3, 4 give mean
        /// 2.5 and sigma sqrt(5/4), about 1.118.
        /// </summary>
        internal static (double mean, double sigma) GetFrameStats(ushort[] frame, uint frameWidth, uint frameHeight, Rectangle roi = default(Rectangle))
        {
            bool useFrameSize = Camera.IsDefaultRoi(roi);
            var left = useFrameSize ? 0 : roi.Left;
            var top = useFrameSize ? 0 : roi.Top;
            var roiWidth = useFrameSize ? frameWidth : (uint)roi.Width;
            var roiHeight = useFrameSize ? frameHeight : (uint)roi.Height;
            var N = roiWidth * roiHeight;
            // N is unsigned, so this catches a zero width or height and avoids dividing by zero.
            if (N <= 0)
            {
                return (0, 0);
            }
            var mean = 0.0;
            var index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    mean += frame[index + j];
                }
                index += (int)frameWidth;
            }
            mean /= N;
            var sigma = 0.0;
            index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    var x = frame[index + j] - mean;
                    sigma += x * x;
                }
                index += (int)frameWidth;
            }
            return (mean, Math.Sqrt(sigma / N));
        }

        /// <summary>
        /// Same two-pass statistics for aligned low and high channel frames, walked together in one
        /// region loop. Both arrays use the same frameWidth stride.
        /// </summary>
        internal static (double meanLow, double meanHigh, double sigLow, double sigHigh) GetFrameStats(ushort[] low, ushort[] high,
            uint frameWidth, uint frameHeight, Rectangle roi = default(Rectangle))
        {
            bool useFrameSize = Camera.IsDefaultRoi(roi);
            var left = useFrameSize ? 0 : roi.Left;
            var top = useFrameSize ? 0 : roi.Top;
            var roiWidth = useFrameSize ? frameWidth : (uint)roi.Width;
            var roiHeight = useFrameSize ? frameHeight : (uint)roi.Height;
            var N = roiWidth * roiHeight;
            if (N <= 0)
            {
                return (0, 0, 0, 0);
            }
            double meanLow = 0.0;
            double meanHigh = 0.0;
            var index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    meanLow += low[index + j];
                    meanHigh += high[index + j];
                }
                index += (int)frameWidth;
            }
            meanLow /= N;
            meanHigh /= N;
            double sigLow = 0.0;
            double sigHigh = 0.0;
            index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    var x = low[index + j] - meanLow;
                    sigLow += x * x;
                    x = high[index + j] - meanHigh;
                    sigHigh += x * x;
                }
                index += (int)frameWidth;
            }
            return (meanLow, meanHigh, Math.Sqrt(sigLow/N), Math.Sqrt(sigHigh/N));
        }

        /// <summary>
        /// Float-array version of the paired statistics, with the same region handling and result
        /// order.
        /// </summary>
        internal static (double meanLow, double meanHigh, double sigLow, double sigHigh) GetFrameStats(float[] low, float[] high,
            uint frameWidth, uint frameHeight, Rectangle roi = default(Rectangle))
        {
            bool useFrameSize = Camera.IsDefaultRoi(roi);
            var left = useFrameSize ? 0 : roi.Left;
            var top = useFrameSize ? 0 : roi.Top;
            var roiWidth = useFrameSize ? frameWidth : (uint)roi.Width;
            var roiHeight = useFrameSize ? frameHeight : (uint)roi.Height;
            var N = roiWidth * roiHeight;
            if (N <= 0)
            {
                return (0, 0, 0, 0);
            }
            double meanLow = 0.0;
            double meanHigh = 0.0;
            var index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    meanLow += low[index + j];
                    meanHigh += high[index + j];
                }
                index += (int)frameWidth;
            }
            meanLow /= N;
            meanHigh /= N;
            double sigLow = 0.0;
            double sigHigh = 0.0;
            index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    var x = low[index + j] - meanLow;
                    sigLow += x * x;
                    x = high[index + j] - meanHigh;
                    sigHigh += x * x;
                }
                index += (int)frameWidth;
            }
            return (meanLow, meanHigh, Math.Sqrt(sigLow / N), Math.Sqrt(sigHigh / N));
        }

        /// <summary>
        /// Sigma-clipped means for paired frames. The unclipped statistics give each channel a
        /// limit of acceptance times sigma. A pixel is kept only if both its low and high values
        /// lie within their limits, and mean and sigma are then recomputed over kept pixels only.
        /// Example: acceptance 3 and sigLow 10 give limitLow 30, so a low value 35 from meanLow
        /// drops that pixel from both channels.
        /// </summary>
        internal static (double meanLow, double meanHigh, double sigLow, double sigHigh) GetFrameStats(ushort[] low, ushort[] high,
            uint frameWidth, uint frameHeight, double acceptance, Rectangle roi = default(Rectangle))
        {
            double meanLowResult = 0;
            double meanHighResult = 0;

            var (meanLow, meanHigh, sigLow, sigHigh) = GetFrameStats(low, high, frameWidth, frameHeight, roi);
            var limitLow = sigLow * acceptance;
            var limitHigh = sigHigh * acceptance;

            // Region bounds are recomputed here because the called overload does not return them.
            bool useFrameSize = Camera.IsDefaultRoi(roi);
            var left = useFrameSize ? 0 : roi.Left;
            var top = useFrameSize ? 0 : roi.Top;
            var roiWidth = useFrameSize ? frameWidth : (uint)roi.Width;
            var roiHeight = useFrameSize ? frameHeight : (uint)roi.Height;

            int N = 0;
            var index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    var l = low[index + j] * 1.0;
                    var h = high[index + j] * 1.0;
                    // Deviations are measured from the unclipped means, not the clipped ones, so
                    // the same pixels are excluded in both passes.
                    if (Math.Abs(l - meanLow) > limitLow || Math.Abs(h - meanHigh) > limitHigh)
                    {
                        continue;
                    }
                    meanLowResult += l;
                    meanHighResult += h;
                    N++;
                }
                index += (int)frameWidth;
            }
            // If fewer than 10% of the region's pixels survive, it returns (-1, -1, 0, 0) instead
            // of statistics. For a 100x100 region, at least 1000 pixels must be kept.
            if (N < 0.1 * (roiWidth * roiHeight))
            {
                return (-1, -1, 0, 0);
            }

            meanLowResult /= N;
            meanHighResult /= N;

            sigLow = 0;
            sigHigh = 0;

            index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    var l = low[index + j] * 1.0;
                    var h = high[index + j] * 1.0;
                    if (Math.Abs(l - meanLow) > limitLow || Math.Abs(h - meanHigh) > limitHigh)
                    {
                        continue;
                    }
                    var x = l - meanLowResult;
                    sigLow += x * x;
                    x = h - meanHighResult;
                    sigHigh += x * x;
                }
                index += (int)frameWidth;
            }
            // Population sigma over the kept pixels only, measured around the clipped means.
            sigLow = Math.Sqrt(sigLow / N);
            sigHigh = Math.Sqrt(sigHigh / N);

            return (meanLowResult, meanHighResult, sigLow, sigHigh);
        }

        /// <summary>
        /// Chooses the merge calculation record for the current mode, gain indices and temperature.
        /// It uses the sensor temperature when connected, otherwise 25; exactTemp is passed to
        /// Calibrations.Find. A found record becomes current and is not stored again. Otherwise the
        /// current record gets the current time and is replaced by a fresh one if its settings no
        /// longer match. The result is then added to the camera's collection or replaces the
        /// matching entry.
        /// </summary>
        public void GetClosestMergeCalc(bool exactTemp = false)
        {
            var temperature = 25.0;
            if (CurrentCamera.Connected)
            {
                temperature = CurrentCamera.CCDTemperature;
            }
            // search for merge calc item with matching lowGain, highGain and mode index
            var item = Calibrations.Find(CurrentCamera.Calibrations.MergeCalcItems,
                temperature,
                ModeIndex, LowGainIndex, HighGainIndex, exactTemp);
            if (item != null)
            {
                _mergeCalcItem = item;
                LogMessage($"Closest merge calculation item for t={temperature}oC is '{_mergeCalcItem}'", nameof(GetClosestMergeCalc));
                return;
            }
            _mergeCalcItem.DateTime = DateTime.Now;
            // A record is reused only within 1 degree and with identical indices. A record at 20.0
            // with equal indices is kept at 20.8 but replaced at 21.5.
            if (Math.Abs(_mergeCalcItem.Temperature - temperature) > 1.0
                || _mergeCalcItem.ModeIndex != ModeIndex
                || _mergeCalcItem.LowGainIndex != LowGainIndex
                || _mergeCalcItem.HighGainIndex != HighGainIndex)
            {
                _mergeCalcItem = new MergeCalcItem
                {
                    Temperature = temperature,
                    ModeIndex = ModeIndex,
                    LowGainIndex = LowGainIndex,
                    HighGainIndex = HighGainIndex,
                };
                LogMessage($"Closest merge calculation item for t={temperature}oC is '{_mergeCalcItem}'", nameof(GetClosestMergeCalc));
            }
            
            Calibrations.AddOrReplace(CurrentCamera.Calibrations.MergeCalcItems, _mergeCalcItem);
        }
    }

    /// <summary>
    /// Tab for frame output settings: the pass-channel data type, the ScaleX16 and AsInt32 flags,
    /// and frame integration with its frame count. It copies these to and from the parent's Camera.
    /// </summary>
    public class FrameViewModel : TabViewModelBase
    {
        private bool _scaleX16;
        private FinalDataType _passFrameData;
        private bool _accumulateFrames;
        private uint _numFrames;
        private bool _asInt32;

        public bool ScaleX16 { get => _scaleX16; set => SetProperty(ref _scaleX16, value); }
        public bool AsInt32 { get => _asInt32; set => SetProperty(ref _asInt32, value); }
        public FinalDataType PassFrameData { get => _passFrameData;
            set => SetProperty(ref _passFrameData, value); }
        public bool AccumulateFrames { get => _accumulateFrames;
            set => SetProperty(ref _accumulateFrames, value); }
        public uint NumFrames { get => _numFrames;
            set => SetProperty(ref _numFrames, value); }

        public FrameViewModel(Camera currentCamera, LanvenoProCameraViewModel parentModel) :
            base(currentCamera, parentModel)
        {

        }

        /// <summary>
        /// Loads the camera's values in one step. A frame count of zero is shown as 1.
        /// </summary>
        public override void UpdateFromCamera()
        {
            PassFrameData = CurrentCamera.FramePassChannel;
            ScaleX16 = CurrentCamera.ScaleX16;
            AsInt32 = CurrentCamera.AsInt32;
            AccumulateFrames = CurrentCamera.DoIntegrateFrames;
            NumFrames = (uint) CurrentCamera.FramesToIntegrate;
            if (NumFrames <= 0)
               NumFrames = 1;
        }

        /// <summary>
        /// Writes all five values back in one Prelude.Try call. The channel mode is logged as read
        /// back from the camera after being set.
        /// </summary>
        public override void UpdateToCamera()
        {
            Prelude.Try(() =>
            {
                CurrentCamera.FramePassChannel = PassFrameData;
                CurrentCamera.ScaleX16 = ScaleX16;
                CurrentCamera.AsInt32 = AsInt32;
                LogMessage($"Current channel pass mode = {CurrentCamera.FramePassChannel}", nameof(UpdateToCamera));

                CurrentCamera.DoIntegrateFrames = AccumulateFrames;
                CurrentCamera.FramesToIntegrate = (int) NumFrames;
            }, nameof(UpdateToCamera), "Pass channel mode");
        }

    }
}
