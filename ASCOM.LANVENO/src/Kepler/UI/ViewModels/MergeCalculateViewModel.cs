/*
 * Drives a camera calibration tab that captures a series of dark or flat frames at increasing
 * exposure, fits a straight line of mean signal against exposure for the low-gain and high-gain
 * channels, and derives a scale between the two channels. Acquisition runs on a background task
 * started by AcquireFramesCommand: StartCollectingCalibrationFrames validates the settings,
 * PrepareCollectFrame configures the camera and sizes the buffers, CollectSingleFrame fills them,
 * and FinishMergeCalcCollectingFrames restores camera state afterwards. Each frame's statistics go
 * into the dark or flat list of ParentModel.MergeCalcItem and into FramesStats, which feed the
 * table and the chart. CalculateScaleCommand fits all four lines and stores the result back on the
 * same MergeCalcItem. UpdateFromCamera and UpdateToCamera copy settings between the camera and
 * these properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ElvoLor;
using RendaRix;
using LANVENO.Server.Contracts;
using ASCOM.DeviceInterface;
using LiveCharts;
using LiveCharts.Defaults;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    public class MergeCalculateViewModel : TabViewModelBase
    {
        /// <summary>
        /// Greek mu, shown before "s" in the LED duration status message so the unit reads as
        /// microseconds.
        /// </summary>
        public const char MuSymbol = '\u03BC';
        /// <summary>
        /// Button caption while idle; FinishMergeCalcCollectingFrames puts it back after every run.
        /// </summary>
        private const string AcquireFramesText = "Acquire Frames";
        /// <summary>
        /// Button caption while a run is active, when the same command cancels instead of starting.
        /// </summary>
        private const string StopAcquireFramesText = "Stop";

        private double _mergeCalcTemperature;
        private string _mergeCalcDate;
        private CalibrationDataType _calibrationDataType;
        private int _frameSize;
        /// <summary>
        /// Raw frame buffer sized by WrapperPro.ComputeFrameSize in PrepareCollectFrame;
        /// GetVideoFrame writes into it.
        /// </summary>
        private byte[] _buffer;
        /// <summary>
        /// Low-gain pixels of the last frame, one ushort per sensor pixel; UnpackVideoFrame fills
        /// it and GetFrameStats reads it.
        /// </summary>
        private ushort[] _lgBuffer;
        private ushort[] _hgBuffer;

        /// <summary>
        /// Camera ScaleX16 setting saved before a run turns it off, so
        /// FinishMergeCalcCollectingFrames can restore it.
        /// </summary>
        private bool _oldScaleX16;

        private double _exposureStart;
        private double _exposureStep;
        private int _numberOfFrames;
        private bool _useLed;
        private bool _useRoi;
        private uint _roiX;
        private uint _roiY;
        private uint _roiW;
        private uint _roiH;
        private double _ledStart;
        private double _ledStep;
        private FinalDataType _plotDataType;
        private string _mergeCalcResults;
        private string _acquireFramesTitle;
        private int _mergeCalcProgress;
        /// <summary>
        /// Non-null only while an acquisition task is active; ExecuteAcquireFramesCommand uses it
        /// to tell a start press from a stop press.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private bool _saveCalibrationFrames;
        private bool _stopOnOverExposure;
        private int _selectedLowFramesStatsIndex;
        private int _selectedHighFramesStatsIndex;

#pragma warning disable RECS0185 // Obsolete call is made.
        /// <summary>
        /// Design-time constructor: no commands are built and ExposureValues stays null, so
        /// ChangeCalibrationPlot returns at once here.
        /// </summary>
        [Obsolete("Design time only")]
        public MergeCalculateViewModel() : base(null, null)
        {
            ExposureStart = 0.1;
            ExposureStep = 0.1;
            NumberOfFrames = 10;

            UseLed = true;
            UseRoi = true;
            LedStart = 100;
            LedStep = 100;
            PlotDataType = FinalDataType.LDR;
            CalibrationDataType = CalibrationDataType.Dark;
            AcquireFramesTitle = AcquireFramesText;
        }
#pragma warning restore RECS0185 // Obsolete call is made.

        /// <summary>
        /// Sets defaults before the chart collections exist; ExposureValues is still null during
        /// those setters, so any plot refresh they start exits early.
        /// </summary>
        public MergeCalculateViewModel(Camera camera, LanvenoProCameraViewModel parentModel) : base(camera, parentModel)
        {
            ExposureStart = 0.1;
            ExposureStep = 0.1;
            NumberOfFrames = 10;

            UseLed = false;
            UseRoi = false;
            LedStart = 100;
            LedStep = 100;
            PlotDataType = FinalDataType.LDR;
            CalibrationDataType = CalibrationDataType.Dark;

            ExposureValues = new ChartValues<ObservablePoint>();
            LineFit = new ChartValues<ObservablePoint>();
            AcquireFramesTitle = AcquireFramesText;

            AcquireFramesCommand = new RelayCommand(CanExecuteAcquireFrames, ExecuteAcquireFramesCommand);
            CalculateScaleCommand = new RelayCommand(CanExecuteCalculateScale, ExecuteCalculateScaleCommand);

            // Keeps MergeCalcTemperature in step with the live camera temperature between
            // calibrations.
            camera.TemperatureChanged += CameraOnTemperatureChanged;

            // Lets edits inside a table row, such as toggling UseLow or UseHigh, redraw the plot
            // and refit the line.
            FramesStats.CollectionChanged += FramesStatsOnCollectionChanged;
        }

        /// <summary>
        /// Subscribes to added rows and unsubscribes from removed ones, so each row in FramesStats
        /// has exactly one handler while it sits in the collection.
        /// </summary>
        private void FramesStatsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems.OfType<INotifyPropertyChanged>())
                {
                    item.PropertyChanged += FrameStatsOnPropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems.OfType<INotifyPropertyChanged>())
                {
                    item.PropertyChanged -= FrameStatsOnPropertyChanged;
                }
            }
        }

        private void FrameStatsOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChangeCalibrationPlot();
        }


        /// <summary>
        /// Shared with the parent view model; every frame list, fitted line and scale read or
        /// written here lives on this object.
        /// </summary>
        private MergeCalcItem MergeCalcItem => ParentModel.MergeCalcItem;

        /// <summary>
        /// Two frames is the least AddLineStatisticsToChart can fit a line through.
        /// </summary>
        private bool HaveDarkStatistics => ParentModel.MergeCalcItem != null && ParentModel.MergeCalcItem.DarkFrames.Count >= 2;

        private bool HaveFlatStatistics => MergeCalcItem != null && MergeCalcItem.FlatFrames.Count >= 2;

        public int SelectedLowFramesStatsIndex
        {
            get => _selectedLowFramesStatsIndex;
            set => SetProperty(ref _selectedLowFramesStatsIndex, value);
        }

        public int SelectedHighFramesStatsIndex
        {
            get => _selectedHighFramesStatsIndex;
            set => SetProperty(ref _selectedHighFramesStatsIndex, value);
        }

        /// <summary>
        /// Both lists need at least two frames before the scale can be computed;
        /// CanExecuteCalculateScale returns this value.
        /// </summary>
        public bool IsCalibrateEnabled => HaveDarkStatistics && HaveFlatStatistics;

        public int MergeCalcProgress
        {
            get => _mergeCalcProgress;
            set => SetProperty(ref _mergeCalcProgress, value);
        }

        public bool SaveCalibrationFrames
        {
            get => _saveCalibrationFrames;
            set => SetProperty(ref _saveCalibrationFrames, value);
        }

        public bool StopOnOverExposure
        {
            get => _stopOnOverExposure;
            set => SetProperty(ref _stopOnOverExposure, value);
        }

        public ObservableCollection<FrameStatistics> FramesStats { get; } = new ObservableCollection<FrameStatistics>();

        /// <summary>
        /// Selects which channel the table and plot show: LDR uses the low-gain average and UseLow
        /// flag, and any other value uses the high-gain ones.
        /// </summary>
        public FinalDataType PlotDataType
        {
            get => _plotDataType;
            set
            {
                // Stops here when the value is unchanged, so the table and plot are rebuilt only
                // on a real change.
                if (!SetProperty(ref _plotDataType, value))
                {
                    return;
                }
                ChangeCalibrationTable();
                ChangeCalibrationPlot();
            }
        }

        public bool UseLed
        {
            get => _useLed;
            set => SetProperty(ref _useLed, value);
        }

        /// <summary>
        /// The ROI, frame count, exposure and LED setters all requery commands, because
        /// CanExecuteAcquireFrames depends on these values.
        /// </summary>
        public bool UseRoi
        {
            get => _useRoi;
            set
            {
                SetProperty(ref _useRoi, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        public uint RoiX
        {
            get => _roiX;
            set
            {
                SetProperty(ref _roiX, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        public uint RoiY
        {
            get => _roiY;
            set
            {
                SetProperty(ref _roiY, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        public uint RoiW
        {
            get => _roiW;
            set
            {
                SetProperty(ref _roiW, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        public uint RoiH
        {
            get => _roiH;
            set
            {
                SetProperty(ref _roiH, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        public int NumberOfFrames
        {
            get => _numberOfFrames;
            set
            {
                SetProperty(ref _numberOfFrames, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        public double ExposureStart
        {
            get => _exposureStart;
            set
            {
                // A negative value is dropped and the old one kept, but commands are still
                // requeried.
                if (value >= 0)
                {
                    SetProperty(ref _exposureStart, value);
                }
                UpdateMergeCalcCollectFrames();
            }
        }

        public double ExposureStep
        {
            get => _exposureStep;
            set
            {
                if (value >= 0)
                {
                    SetProperty(ref _exposureStep, value);
                }
                UpdateMergeCalcCollectFrames();
            }
        }

        public double LedStart
        {
            get => _ledStart;
            set
            {
                SetProperty(ref _ledStart, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        public double LedStep
        {
            get => _ledStep;
            set
            {
                SetProperty(ref _ledStep, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        /// Switching between dark and flat rebuilds the table and plot from the other frame list on
        /// MergeCalcItem.
        /// </summary>
        public CalibrationDataType CalibrationDataType
        {
            get => _calibrationDataType;
            set
            {
                if (SetProperty(ref _calibrationDataType, value))
                {
                    ChangeCalibrationTable();
                    ChangeCalibrationPlot();
                }
            }
        }

        public string MergeCalcResults
        {
            get => _mergeCalcResults;
            set => SetProperty(ref _mergeCalcResults, value);
        }

        public double MergeCalcTemperature
        {
            get => _mergeCalcTemperature;
            set => SetProperty(ref _mergeCalcTemperature, value);
        }

        public string MergeCalcDate
        {
            get => _mergeCalcDate;
            set => SetProperty(ref _mergeCalcDate, value);
        }

        public string AcquireFramesTitle
        {
            get => _acquireFramesTitle;
            set => SetProperty(ref _acquireFramesTitle, value);
        }

        public ICommand AcquireFramesCommand { get; }

        public ICommand CalculateScaleCommand { get; }

        public ChartValues<ObservablePoint> ExposureValues { get; set; }

        public ChartValues<ObservablePoint> LineFit { get; set; }

        /// <summary>
        /// Selectors for the low- or high-gain average and use flag, chosen by GetAvgFunc and
        /// GetCheckFunc from PlotDataType.
        /// </summary>
        private static readonly Func<FrameStatistics, double> GetLow = f => f.AvgLow;
        private static readonly Func<FrameStatistics, double> GetHigh = f => f.AvgHigh;
        private static readonly Func<FrameStatistics, bool> CheckLow = f => f.UseLow;
        private static readonly Func<FrameStatistics, bool> CheckHigh = f => f.UseHigh;

        private Func<FrameStatistics, double> GetAvgFunc()
        {
            if (PlotDataType == FinalDataType.LDR)
            {
                return GetLow;
            }

            return GetHigh;
        }

        private Func<FrameStatistics, bool> GetCheckFunc()
        {
            if (PlotDataType == FinalDataType.LDR)
            {
                return CheckLow;
            }

            return CheckHigh;
        }

        /// <summary>
        /// Clears the target first unless initialize is false, so the default call replaces the
        /// contents instead of appending.
        /// </summary>
        private static void AddRange<T>(ICollection<T> list, IEnumerable<T> items, bool initialize = true)
        {
            if (initialize)
            {
                list.Clear();
            }
            foreach (var item in items)
            {
                list.Add(item);
            }

        }

        /// <summary>
        /// Reloads FramesStats from the active frame list and selects the last row, or -1 when the
        /// list is empty. Needs MergeCalcItem to be set, because GetCurrentFrames reads it
        /// directly.
        /// </summary>
        private void ChangeCalibrationTable()
        {
            ClearCalibrationStats();

            var frames = GetCurrentFrames();

            Ext.OnUiThread(() => AddRange(FramesStats, frames));

            if (frames.Count > 0)
            {
                SelectedLowFramesStatsIndex = SelectedHighFramesStatsIndex = frames.Count - 1;
            }
            else
            {
                SelectedLowFramesStatsIndex = SelectedHighFramesStatsIndex = -1;
            }

        }

        /// <summary>
        /// Redraws the scatter points for the active channel and refits the line. Only frames whose
        /// use flag is set are plotted and fitted, so unticking a row drops it from both.
        /// </summary>
        private void ChangeCalibrationPlot(bool report = true, bool clear = true)
        {
            if (ExposureValues == null)
            {
                return;
            }

            var maxX = double.MinValue;
            var minX = double.MaxValue;
            var maxY = double.MinValue;
            var minY = double.MaxValue;
            // Clearing first keeps points from piling up when the plot is rebuilt. The acquisition
            // loop keeps this default while passing report false.
            if (clear)
            {
                ClearMergeCalibrationPlot();
            }

            var frames = GetCurrentFrames();
            if (frames.IsEmpty())
            {
                return;
            }

            var getAvg = GetAvgFunc();
            var check = GetCheckFunc();

            List<double> evX = new List<double>(), evY = new List<double>();

            foreach (var frame in frames)
            {
                var x = frame.Exposure;
                var y = getAvg(frame);
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);

                if (check(frame))
                {
                    ExposureValues.Add(new ObservablePoint(x, y));
                    evX.Add(x);
                    evY.Add(y);
                }
            }

            // report false during acquisition keeps the fit text from overwriting the "Acquiring
            // ..." status in MergeCalcResults.
            AddLineStatisticsToMergeCalcChart(evX, evY, true, report);
        }

        private void CameraOnTemperatureChanged(object sender, EventArgs e)
        {
            // Falls back to 0 when the sender is not a Camera.
            MergeCalcTemperature = (sender as Camera)?.LastTemperature ?? 0d;
        }

        /// <summary>
        /// Loads the saved merge-calculation settings from the camera into the properties, then
        /// rebuilds the table, plot and statistics. The ROI coordinates are set before UseRoi and
        /// each setter requeries commands.
        /// </summary>
        private void InitializeMergeCalculateUi()
        {
            NumberOfFrames = CurrentCamera.NumOfCalibrationFrames;

            SaveCalibrationFrames = CurrentCamera.SaveCalibrationFrames;
            StopOnOverExposure = CurrentCamera.StopOnOverExposure;

            MergeCalcResults = string.Empty;

            RoiX = CurrentCamera.MergeCalcRoiX;
            RoiY = CurrentCamera.MergeCalcRoiY;
            RoiW = CurrentCamera.MergeCalcRoiW;
            RoiH = CurrentCamera.MergeCalcRoiH;
            UseRoi = CurrentCamera.UseMergeCalcROI;

            UseLed = CurrentCamera.UseMergeCalcLED;

            ExposureStart = CurrentCamera.MergeCalcExposureStart;
            ExposureStep = CurrentCamera.MergeCalcExposureStep;
            LedStart = CurrentCamera.MergeCalcLedExposureStart;
            LedStep = CurrentCamera.MergeCalcLedExposureStep;

            // Runs before the table and plot are built, so they read whichever MergeCalcItem is
            // current once this returns.
            ParentModel.GetClosestMergeCalc(false);

            ClearCalibrationStats();
            ChangeCalibrationTable();
            ChangeCalibrationPlot();

            UpdateMergeCalcStatistics();
            UpdateMergeCalcCollectFrames();
        }

        /// <summary>
        /// Writes the dialog settings back to the camera and stores the current MergeCalcItem in
        /// the camera's MergeCalcItems list through Calibrations.AddOrReplace.
        /// </summary>
        private void GetMergeCalcDataFromDialog()
        {
            Prelude.Try(() =>
            {
                CurrentCamera.SaveCalibrationFrames = SaveCalibrationFrames;
                CurrentCamera.StopOnOverExposure = StopOnOverExposure;

                CurrentCamera.MergeCalcExposureStart = ExposureStart;
                CurrentCamera.MergeCalcExposureStep = ExposureStep;
                CurrentCamera.MergeCalcLedExposureStart = LedStart;
                CurrentCamera.MergeCalcLedExposureStep = LedStep;
                CurrentCamera.UseMergeCalcLED = UseLed;
                CurrentCamera.NumOfCalibrationFrames = NumberOfFrames;
                CurrentCamera.UseMergeCalcROI = UseRoi;
                CurrentCamera.MergeCalcRoiX = RoiX;
                CurrentCamera.MergeCalcRoiY = RoiY;
                CurrentCamera.MergeCalcRoiW = RoiW;
                CurrentCamera.MergeCalcRoiH = RoiH;

                if (MergeCalcItem != null)
                {
                    Calibrations.AddOrReplace(CurrentCamera.Calibrations.MergeCalcItems, MergeCalcItem);
                }
            }, nameof(GetMergeCalcDataFromDialog), "Merge Calculation");
        }

        private void EnableControlsDuringRun(bool enable)
        {
        }

        /// <summary>
        /// Picks LED or exposure-time parameters and refuses to start on a start or step of zero or
        /// less, or on fewer than 3 frames. On success it turns ScaleX16 off for the run and clears
        /// the plot. Example: UseLed with LedStart 100 and LedStep 100 gives exposure0 = 100 and
        /// exposureStep = 100.
        /// </summary>
        private bool StartCollectingCalibrationFrames(out double exposure0, out double exposureStep, out int numFrames)
        {
            var numOfFrames = NumberOfFrames;
            var isLed = UseLed;

            exposure0 = isLed ? LedStart : ExposureStart;
            exposureStep = isLed ? LedStep : ExposureStep;
            numFrames = numOfFrames;

            // CanExecuteAcquireFrames accepts a start of 0, but this check also rejects it, so the
            // command can run and still end with no frames captured.
            if (exposure0 <= 0d)
            {
                return false;
            }

            if (exposureStep <= 0d)
            {
                return false;
            }

            if (numOfFrames < 3)
            {
                return false;
            }

            _oldScaleX16 = CurrentCamera.ScaleX16;
            CurrentCamera.ScaleX16 = false;

            ParentModel.GetClosestMergeCalc(true);

            var type = CalibrationDataType.Dark == CalibrationDataType ? "DARK" : "FLAT";
            MergeCalcResults = $"Acquiring {numOfFrames} {type} frames...";
            EnableControlsDuringRun(false);
            ClearMergeCalibrationPlot();
            return true;
        }

        /// <summary>
        /// Continuation of every acquisition task, including cancelled or failed ones. Clears the
        /// cancellation source so the next press starts a new run, restores ScaleX16, resets the
        /// caption, progress and status, and refreshes the calibrate state and saved line
        /// statistics.
        /// </summary>
        private void FinishMergeCalcCollectingFrames()
        {
            MergeCalcProgress = 0;
            _cancellationToken = null;
            AcquireFramesTitle = AcquireFramesText;

            CurrentCamera.ScaleX16 = _oldScaleX16;

            CurrentCamera.IsFileNameExact = false;

            MergeCalcProgress = 0;
            MergeCalcResults = string.Empty;

            EnableControlsDuringRun(true);

            OnPropertyChanged(nameof(IsCalibrateEnabled));
            UpdateMergeCalcStatistics();

            // Requeries commands so the acquire and calculate buttons show the new state now that
            // the run is over.
            Ext.OnUiThread(CommandManager.InvalidateRequerySuggested);
        }

        private void ClearMergeCalibrationPlot()
        {
            ExposureValues?.Clear();
            LineFit?.Clear();
        }

        /// <summary>
        /// Refits the stored lines for the selected data type. Only the slope and intercept are
        /// copied into MergeCalcItem; nothing is plotted or reported. With no item, only the date
        /// is cleared.
        /// </summary>
        private void UpdateMergeCalcStatistics()
        {
            MergeCalcDate = string.Empty;
            if (MergeCalcItem == null)
            {
                LogMessage("MergeCalcItem is null");
                return;
            }

            MergeCalcDate = MergeCalcItem.DateTime.ToString("yyyy-MM-dd");
            MergeCalcTemperature = MergeCalcItem.Temperature;

            switch (CalibrationDataType)
            {
                case CalibrationDataType.Dark:
                    UpdateStatistics(MergeCalcItem.DarkFrames, MergeCalcItem.LineDarkLow, MergeCalcItem.LineDarkHigh);
                    break;
                case CalibrationDataType.Flat:
                    UpdateStatistics(MergeCalcItem.FlatFrames, MergeCalcItem.LineFlatLow, MergeCalcItem.LineFlatHigh);
                    break;
            }
        }

        /// <summary>
        /// Acquisition loop, run on a background task. Replaces the dark or flat list of
        /// MergeCalcItem with freshly captured frames. Each frame's statistics go to that list, to
        /// FramesStats and to the plot before the next exposure.
        /// </summary>
        private void MergeCalcCollectFrames(CancellationToken ct)
        {
            // Passed unchanged to GetFrameStats together with the ROI.
            var threshold = 3.0;
            MergeCalcProgress = 0;
            if (MergeCalcItem == null)
            {
                LogMessage("MergeCalcItem is null");
                return;
            }

            if (!StartCollectingCalibrationFrames(out var exp0, out var expStep, out var numFrames))
            {
                return;
            }

            var isLed = UseLed;
            MergeCalcItem.UseLED = isLed;

            ClearCalibrationStats();

            var type = "FLAT";
            var isLight = true;
            List<FrameStatistics> frames = MergeCalcItem.FlatFrames;

            if (CalibrationDataType.Dark == CalibrationDataType)
            {
                type = "DARK";
                frames = MergeCalcItem.DarkFrames;
                isLight = false;
            }

            // The list is emptied before the first capture, so a cancelled or failed run leaves
            // only the frames it managed to take.
            frames.Clear();

            PrepareCollectFrame(exp0, isLight);

            var folder = CurrentCamera.GetCalibrationFolder();
            LogMessage($"MergeCalculation '{type}', folder '{folder}', exp0={exp0}s, exp. step={expStep}, #frames={numFrames}");

            CurrentCamera.AscomControlsShutter = false;

            var handle = CurrentCamera.Handle;
            var width = (uint)CurrentCamera.CameraXSize;
            var height = (uint)CurrentCamera.CameraYSize;
            var roi = GetMergeCalcRoi();

            CurrentCamera.CameraState = CameraStates.cameraExposing;
            // Example without LED: ExposureStart 0.1, ExposureStep 0.1 and 10 frames give
            // exposures 0.1, 0.2 … 1.0 s. Progress counts from 1.
            for (var index = 0; index < numFrames; index++)
            {
                var exposure = ExposureStart + ExposureStep * index;
                var expTime = exposure;
                MergeCalcProgress = index + 1;

                // In LED mode the shutter stays closed: flats are lit by the LED pulse, and darks
                // use the plain exposure time.
                if (isLed)
                {
                    CurrentCamera.OpenShutter(false);

                    if (isLight)
                    {
                        exposure = LedStart + LedStep * index;
                        // LED duration rounded to the nearest whole unit: 250.4 becomes 250, 250.6
                        // becomes 251. The recorded exposure is this LED value, while the sensor
                        // exposure is fixed at 0.12 s.
                        WrapperPro.SetLEDDuration(handle, (uint)(exposure + 0.5));
                        WrapperPro.SetLED(handle, true);

                        expTime = 0.12;
                        MergeCalcResults = $"Acquiring {type} #{index + 1}, LED duration={exposure:0.0}{MuSymbol}s";
                    }
                    else
                    {
                        expTime = exposure = ExposureStart + ExposureStep * index;
                        MergeCalcResults = $"Acquiring {type} #{index + 1}, exp={exposure:0.0}s";
                    }
                }
                else
                {
                    // Without LED, the shutter opens only for flats (isLight) and stays closed for
                    // darks.
                    CurrentCamera.OpenShutter(isLight);
                    MergeCalcResults = $"Acquiring {type} #{index + 1}, exp={exposure:0.0}s";
                }

                if (!CollectSingleFrame($"MERGE_CALC-{type}-{index}", expTime))
                {
                    break;
                }

                // Checked after the capture, so a stop request lets the current frame finish but
                // its statistics are not recorded.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                ushort[] avgLowFixed = _lgBuffer;
                ushort[] avgHighFixed = _hgBuffer;

                var (avgLow, avgHigh, stdDevLow, stdDevHigh) = LanvenoProCameraViewModel.GetFrameStats(
                    avgLowFixed, avgHighFixed, width, height, threshold, roi);

                // A negative low average from GetFrameStats marks failed statistics and ends the
                // run.
                if (avgLow < 0)
                {
                    MergeCalcResults = "Failed to get frame statistics";
                    break;
                }

                LogMessage($"Acquisition {type} #{index + 1}, " +
                                    $"exp={expTime:0.0}s/{exposure:0.0}, " +
                                    $"avgLow={avgLow}+/-{stdDevLow}, " +
                                    $"avgHigh={avgHigh}+/-{stdDevHigh}");

                var frame = new FrameStatistics
                {
                    Exposure = exposure,
                    AvgLow = avgLow,
                    AvgHigh = avgHigh,
                    StdDevLow = stdDevLow,
                    StdDevHigh = stdDevHigh,
                    UseLow = true,
                    UseHigh = true
                };
                frames.Add(frame);
                // FramesStats is handed to Ext.OnUiThread because this loop runs off the UI
                // thread; the plot then refits with report false so the status text stays.
                Prelude.Try(() => { Ext.OnUiThread(() => FramesStats.Add(frame)); });

                SelectedLowFramesStatsIndex = SelectedHighFramesStatsIndex = frames.Count - 1;
                ChangeCalibrationPlot(false);

                var thres = CurrentCamera.MergeThreshold;
                // The over-threshold frame is already added before this test, so the list keeps
                // the frame that tripped the stop.
                if (StopOnOverExposure)
                {
                    if (avgHigh > thres || avgLow > thres)
                    {
                        MergeCalcResults = $"{type} {index}: exceeded the threshold {thres}!";
                        LogMessage(MergeCalcResults);
                        break;
                    }
                }
            }

            // Reached on every exit from the loop: camera back to idle, shutter closed and, in LED
            // mode, the LED switched off with zero duration.
            CurrentCamera.CameraState = CameraStates.cameraIdle;
            CurrentCamera.OpenShutter(false);

            if (isLed)
            {
                WrapperPro.SetLEDDuration(handle, 0);
                WrapperPro.SetLED(handle, false);
            }
        }

        /// <summary>
        /// Returns the full sensor unless UseRoi is set and the ROI has non-zero size and fits
        /// inside the sensor. Example: a 1000-pixel-wide sensor with RoiX 900 and RoiW 200 gives
        /// 1100 &gt; 1000, so the full frame is used.
        /// </summary>
        private Rectangle GetMergeCalcRoi()
        {
            var width = CurrentCamera.CameraXSize;
            var height = CurrentCamera.CameraYSize;
            var rect = new Rectangle(0, 0, width, height);

            if (RoiW == 0 || RoiH == 0)
            {
                return rect;
            }

            if (RoiX + RoiW > width || RoiY + RoiH > height)
            {
                return rect;
            }

            if (!UseRoi)
            {
                return rect;
            }
            return new Rectangle((int)RoiX, (int)RoiY, (int)RoiW, (int)RoiH);
        }

        /// <summary>
        /// Sets the camera for calibration frames: 1x1 binning over the full sensor, black levels
        /// and gains from the parent model, LDR frame pass, and file saving only when
        /// SaveCalibrationFrames is set. Each group sits in its own Prelude.Try call.
        /// </summary>
        private void PrepareCollectFrame(double exposure, bool light)
        {
            Prelude.Try(() =>
            {
                CurrentCamera.BinX = 1;
                CurrentCamera.BinY = 1;
                CurrentCamera.NumX = CurrentCamera.CameraXSize;
                CurrentCamera.NumY = CurrentCamera.CameraYSize;
                CurrentCamera.StartX = 0;
                CurrentCamera.StartY = 0;
            });

            Prelude.Try(() =>
            {
                CurrentCamera.BlackLevelLo = ParentModel.BlackLevelLo;
                CurrentCamera.BlackLevelHi = ParentModel.BlackLevelHi;
            });

            Prelude.Try(() =>
            {
                CurrentCamera.BlackSunLo = ParentModel.BlackSunLo;
                CurrentCamera.BlackSunHi = ParentModel.BlackSunHi;
            });

            Prelude.Try(() =>
            {
                CurrentCamera.IsSaveAsBin = false;
                CurrentCamera.IsSaveAsRaw = false;
                CurrentCamera.IsSaveMerged = false;
                CurrentCamera.ModeIndex = ParentModel.ModeIndex;

                try
                {
                    // A negative gain index from the parent is replaced by 0.
                    CurrentCamera.LdrGainIndex = ParentModel.LowGainIndex >= 0 ? ParentModel.LowGainIndex : 0;
                    CurrentCamera.HdrGainIndex = ParentModel.HighGainIndex >= 0 ? ParentModel.HighGainIndex : 0;
                }
                catch (Exception e)
                {
                    LogError(e);
                }

                CurrentCamera.AscomControlsShutter = false;
                CurrentCamera.FramePassChannel = FinalDataType.LDR;

                if (SaveCalibrationFrames)
                {
                    CurrentCamera.IsSaveAsFits = true;
                    CurrentCamera.IsSaveLdr = true;
                    CurrentCamera.IsSaveHdr = true;
                    CurrentCamera.IsFileNameExact = true;
                }
                else
                {
                    CurrentCamera.IsSaveAsFits = false;
                    CurrentCamera.IsSaveLdr = false;
                    CurrentCamera.IsSaveHdr = false;
                }

                CurrentCamera.SetExposureParameters(exposure, light);

                // Buffers are reallocated only when the frame size changes. The low- and high-gain
                // arrays hold CameraXSize × CameraYSize values, e.g. 1000 × 800 gives 800,000
                // ushorts each.
                _frameSize = WrapperPro.ComputeFrameSize(CurrentCamera.Handle);
                if (_buffer == null || _buffer.Length != _frameSize)
                {
                    _buffer = new byte[_frameSize];
                    var avgSize = CurrentCamera.CameraXSize * CurrentCamera.CameraYSize;
                    _lgBuffer = new ushort[avgSize];
                    _hgBuffer = new ushort[avgSize];
                }
            });
        }

        /// <summary>
        /// Captures one frame into _buffer and unpacks it into _lgBuffer and _hgBuffer, so
        /// PrepareCollectFrame must have sized those buffers first. Returns false at the first
        /// WrapperPro step that reports an error.
        /// </summary>
        private bool CollectSingleFrame(double exposureTimeSec)
        {
            return Prelude.Try(() =>
             {
                 // Seconds to nanoseconds: the 0.12 s LED exposure becomes 120,000,000 ns.
                 var exposureTimeNs = (ulong)(exposureTimeSec * 1e9);
                 var handle = CurrentCamera.Handle;
                 var result = WrapperPro.SetExposureTime(handle, exposureTimeNs, 0UL, false);
                 if (result != MessageResponseProSharp.NoError)
                 {
                     return false;
                 }

                 result = WrapperPro.CaptureStart(handle, 1);
                 if (result != MessageResponseProSharp.NoError)
                 {
                     return false;
                 }

                 result = WrapperPro.GetVideoFrame(handle, _buffer, (uint) _frameSize, 0);
                 // A short or failed read counts as failure; capture is stopped before returning
                 // false.
                 if (result != _frameSize)
                 {
                     WrapperPro.CaptureStop(handle);
                     return false;
                 }

                 WrapperPro.UnpackVideoFrame(
                     CurrentCamera.MetaDataSize, _buffer,
                     _lgBuffer, _hgBuffer,
                     (uint) CurrentCamera.CameraXSize, (uint) CurrentCamera.CameraYSize, ParentModel.IsHDR, 0, 0);

                 result = WrapperPro.CaptureStop(handle);
                 return result == MessageResponseProSharp.NoError;
             });
        }

        /// <summary>
        /// The file name is set only when frames are being saved, with IsFileNameExact set so the
        /// camera uses it as given.
        /// </summary>
        private bool CollectSingleFrame(string fileName, double exposureTimeSec)
        {
            return Prelude.Try(() =>
            {
                if (SaveCalibrationFrames)
                {
                    CurrentCamera.FileSaveName = fileName;
                    CurrentCamera.IsFileNameExact = true;
                }

                return CollectSingleFrame(exposureTimeSec);
            });
        }

        /// <summary>
        /// Sends the fit text to MergeCalcResults, which the UI shows as the result line.
        /// </summary>
        private double[] AddLineStatisticsToMergeCalcChart(IList<double> valuesX, IList<double> valuesY, bool plot = true, bool report = true)
        {
            return AddLineStatisticsToChart(valuesX, valuesY, s => MergeCalcResults = s, plot, report);
        }

        /// <summary>
        /// Least-squares line y = a·x + m over the pairs whose y is zero or more; negative y values
        /// are skipped in every pass. Returns {a, m, R2}, or null when fewer than 2 points remain
        /// or all x are equal. Example: (1,2), (2,4), (3,6) give means 2 and 4, Sxx = 2, Sxy = 4,
        /// so a = 2, m = 0 and R2 = 1.
        /// </summary>
        private double[] AddLineStatisticsToChart(IList<double> valuesX, IList<double> valuesY, Action<string> onResults = null, bool plot = true, bool report = true)
        {
            var addX = 0d;
            var addY = 0d;
            var addMulXY = 0d;
            var addSqMulX = 0d;
            var count = 0;
            var minX = double.MaxValue;
            var maxX = -minX;

            for (var i = 0; i < valuesX.Count; i++)
            {
                var valY = valuesY[i];
                if (valY < 0)
                {
                    continue;
                }

                var valX = valuesX[i];
                minX = Math.Min(minX, valX);
                maxX = Math.Max(maxX, valX);

                addX += valX;
                addY += valY;
                count++;
            }

            // One usable point is not enough for a slope.
            if (count < 2)
            {
                if (report && onResults != null)
                {
                    onResults("Not enough points to fit a line");
                }

                return null;
            }

            var midX = addX / count;
            var midY = addY / count;
            var sumYy = 0.0d;
            for (int i = 0; i < valuesX.Count; i++)
            {
                var vy = valuesY[i];
                if (vy < 0)
                {
                    continue;
                }

                var xmx = valuesX[i] - midX;
                var ymy = vy - midY;
                addSqMulX += (xmx * xmx);
                sumYy += ymy * ymy;
                addMulXY += xmx * (vy - midY);
            }

            // Zero spread in x, as when every frame has the same exposure, leaves the slope
            // undefined, and the code reports bad statistics.
            if (Math.Abs(addSqMulX) > 0)
            {
                // y = a*x + m
                var a = addMulXY / addSqMulX;
                var m = midY - a * midX;

                var ssy = 0d; // sum squared y
                for (int i = 0; i < valuesX.Count; i++)
                {
                    var vy = valuesY[i];
                    if (vy < 0)
                    {
                        continue;
                    }
                    var vx = valuesX[i];

                    var yf = vy - (a * vx + m);
                    ssy += (yf * yf);
                }

                // R2 = 1 − residual sum of squares / total sum of squares. It stays 0 when all y
                // are equal and sumYy is zero.
                var r2 = 0d;
                if (sumYy > 0d)
                {
                    r2 = (1.0d - ssy / sumYy);
                }

                if (plot)
                {
                    // Reuses the two existing end points when present, so the chart updates them
                    // in place instead of rebuilding the series.
                    if (LineFit.Count < 2)
                    {
                        LineFit.Clear();
                        LineFit.AddRange(new[] { new ObservablePoint(minX, a * minX + m), new ObservablePoint(maxX, a * maxX + m) });
                    }
                    else
                    {
                        LineFit[0].X = minX;
                        LineFit[0].Y = a * minX + m;
                        LineFit[1].X = maxX;
                        LineFit[1].Y = a * maxX + m;
                    }
                }

                if (report && onResults != null)
                {
                    onResults($"a={a:0.###}, m={m:0.###}, R2={r2:0.####}");
                }
        
                return new []{a, m, r2};
            }

            if (report && onResults != null)
            {
                onResults("Bad statistics to fit a line");
            }

            return null;
        }

        /// <summary>
        /// Fits dark and flat lines for both channels, using each frame's UseLow or UseHigh flag,
        /// and sets Scale to the high-gain slope difference over the low-gain slope difference.
        /// Example: flat/dark low slopes 10 and 2, high slopes 50 and 10, give (50 − 10) / (10 − 2)
        /// = 5. The date is stamped even when the estimate fails.
        /// </summary>
        private void CalculateMergeCoefficients()
        {
            List<FrameStatistics> frames = MergeCalcItem.DarkFrames;
            var valuesX = frames.Where(f => f.UseLow).Select(f => f.Exposure).ToArray();
            var valuesYLow = frames.Where(f => f.UseLow).Select(f => f.AvgLow).ToArray();
            var valuesYHigh = frames.Where(f => f.UseHigh).Select(f => f.AvgHigh).ToArray();
            var valuesXHigh = frames.Where(f => f.UseHigh).Select(f => f.Exposure).ToArray();

            var resDarkLow = AddLineStatisticsToMergeCalcChart(valuesX, valuesYLow, false, false);
            var resDarkHigh = AddLineStatisticsToMergeCalcChart(valuesXHigh, valuesYHigh, false, false);

            frames = MergeCalcItem.FlatFrames;
            valuesX = frames.Where(f => f.UseLow).Select(f => f.Exposure).ToArray();
            valuesYLow = frames.Where(f => f.UseLow).Select(f => f.AvgLow).ToArray();
            valuesYHigh = frames.Where(f => f.UseHigh).Select(f => f.AvgHigh)
               .ToArray();
            valuesXHigh = frames.Where(f => f.UseHigh).Select(f => f.Exposure).ToArray();

            var resFlatLow = AddLineStatisticsToMergeCalcChart(valuesX, valuesYLow, false, false);
            var resFlatHigh = AddLineStatisticsToMergeCalcChart(valuesXHigh, valuesYHigh, false, false);

            string s;
            if (resDarkLow == null || resDarkHigh == null || resFlatLow == null || resFlatHigh == null)
            {
                s = "Failed to estimate the scale";
            }
            else
            {
                var dn = resFlatLow[0] - resDarkLow[0];
                // A low-gain slope difference under 1e-5 counts as failure instead of dividing by
                // almost zero.
                if (Math.Abs(dn) < 1e-5)
                {
                    s = "Failed to estimate the scale";
                }
                else
                {
                    var scale = (resFlatHigh[0] - resDarkHigh[0]) / dn;
                    s = $"Scale = {scale:0.00}";

                    MergeCalcItem.Scale = scale;
                    // Only slope and intercept are stored; the R2 in element 2 is dropped.
                    Array.Copy(resDarkLow, MergeCalcItem.LineDarkLow, 2);
                    Array.Copy(resDarkHigh, MergeCalcItem.LineDarkHigh, 2);
                    Array.Copy(resFlatLow, MergeCalcItem.LineFlatLow, 2);
                    Array.Copy(resFlatHigh, MergeCalcItem.LineFlatHigh, 2);
                }
            }

            MergeCalcItem.DateTime = DateTime.Now;
            MergeCalcDate = MergeCalcItem.DateTime.ToString("yyyy-MM-dd");
            MergeCalcResults = s;
        }

        private void FinalizeCalculateMergeCoefficients()
        {
        }

        private void ClearCalibrationStats()
        {
            MergeCalcResults = string.Empty;
            Ext.OnUiThread(() => FramesStats.Clear());
        }

        /// <summary>
        /// Any data type other than Flat gives the dark list. Needs MergeCalcItem to be set.
        /// </summary>
        private List<FrameStatistics> GetCurrentFrames()
        {
            if (CalibrationDataType.Flat != CalibrationDataType)
            {
                return MergeCalcItem.DarkFrames;
            }
            return MergeCalcItem.FlatFrames;
        }

        /// <summary>
        /// Refits and copies slope and intercept into the given arrays. If either fit fails, both
        /// arrays keep their old values.
        /// </summary>
        private void UpdateStatistics(List<FrameStatistics> frames, double[] lineLow, double[] lineHigh)
        {
            var valuesX = frames.Where(f => f.UseLow).Select(f => f.Exposure).ToArray();
            var valuesYLow = frames.Where(f => f.UseLow).Select(f => f.AvgLow).ToArray();
            var valuesYHigh = frames.Where(f => f.UseHigh).Select(f => f.AvgHigh).ToArray();
            var valuesXHigh = frames.Where(f => f.UseHigh).Select(f => f.Exposure).ToArray();

            var resLow = AddLineStatisticsToMergeCalcChart(valuesX, valuesYLow, false, false);
            var resHigh = AddLineStatisticsToMergeCalcChart(valuesXHigh, valuesYHigh, false, false);

            if (resLow == null || resHigh == null)
            {
                return;
            }

            Array.Copy(resLow, lineLow, 2);
            Array.Copy(resHigh, lineHigh, 2);
        }

        /// <summary>
        /// Needs a connected camera. With UseRoi set, the camera must also be in HDR mode and the
        /// ROI must have non-zero size and fit the sensor.
        /// </summary>
        private bool CheckCalcCollectRoiEnabled()
        {
            if (!CurrentCamera.Connected)
            {
                return false;
            }

            var checkRoi = true;
            if (UseRoi)
            {
                checkRoi = CurrentCamera.IsHDR && RoiW > 0 && RoiH > 0 &&
                        RoiX + RoiW <= CurrentCamera.CameraXSize &&
                        RoiY + RoiH <= CurrentCamera.CameraYSize;
            }

            return checkRoi;
        }

        /// <summary>
        /// Requeries every command so the buttons re-run their CanExecute checks after a setting
        /// changes.
        /// </summary>
        private static void UpdateMergeCalcCollectFrames()
        {
            Ext.OnUiThread(CommandManager.InvalidateRequerySuggested);
        }

        private bool CanExecuteCalculateScale()
        {
            return IsCalibrateEnabled;
        }

        /// <summary>
        /// Runs on a thread-pool task; the guard repeats CanExecute in case the command is invoked
        /// directly.
        /// </summary>
        private void ExecuteCalculateScaleCommand()
        {
            if (!IsCalibrateEnabled)
            {
                return;
            }

            Task.Factory.StartNew(
                CalculateMergeCoefficients,
                default(CancellationToken),
                TaskCreationOptions.None,
                TaskScheduler.Default
            ).ContinueWith(_ => { FinalizeCalculateMergeCoefficients(); }, TaskScheduler.Default);
        }

        /// <summary>
        /// Needs at least 3 frames, matching the limit in StartCollectingCalibrationFrames, a
        /// positive step for the active mode, and a usable camera and ROI.
        /// </summary>
        private bool CanExecuteAcquireFrames()
        {
            if (NumberOfFrames <= 2)
            {
                return false;
            }

            var exposureAndRoi = false;
            if (UseLed)
            {
                exposureAndRoi = LedStart >= 0 && LedStep > 0 && CheckCalcCollectRoiEnabled();
            }
            else if (ExposureStart >= 0 && ExposureStep > 0)
            {
                exposureAndRoi = CheckCalcCollectRoiEnabled();
            }

            return exposureAndRoi;
        }

        /// <summary>
        /// Pressing during a run cancels it, and FinishMergeCalcCollectingFrames then clears the
        /// source. If the token is cancelled before the task starts, the task body is skipped but
        /// the continuation still runs Finish.
        /// </summary>
        private void ExecuteAcquireFramesCommand()
        {
            if (_cancellationToken != null)
            {
                if (!_cancellationToken.IsCancellationRequested)
                {
                    _cancellationToken.Cancel();
                }
                return;
            }

            _cancellationToken = new CancellationTokenSource();
            _oldScaleX16 = CurrentCamera.ScaleX16;

            Task.Factory.StartNew(() =>
            {
                AcquireFramesTitle = StopAcquireFramesText;
                MergeCalcCollectFrames(_cancellationToken.Token);
            }, _cancellationToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
            .ContinueWith(t => { FinishMergeCalcCollectingFrames(); }, TaskScheduler.Default);
        }

        /// <summary>
        /// Called to refresh the tab from the camera's stored merge-calculation settings.
        /// </summary>
        public override void UpdateFromCamera()
        {
            InitializeMergeCalculateUi();
        }

        /// <summary>
        /// Called to push the tab's settings and current MergeCalcItem back to the camera.
        /// </summary>
        public override void UpdateToCamera()
        {
            GetMergeCalcDataFromDialog();
        }
    }
}
