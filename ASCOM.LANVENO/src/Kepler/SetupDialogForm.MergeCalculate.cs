using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using ElvoLor;
using RendaRix;
using System;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Forms;
using CheckBox = System.Windows.Forms.CheckBox;
using MessageBox = System.Windows.Forms.MessageBox;

namespace ASCOM.LANVENO.Kepler
{
    /// <summary>
    /// Form for configuring Kepler
    /// </summary>
    public partial class SetupDialogForm : System.Windows.Forms.Form
    {
        #region Public Forms Properties

        /// <summary>
        /// Boolean indicating statistics is calibrate is OK
        /// </summary>
        public bool IsCalibrateEnabled => HaveDarkStatistics && HaveFlatStatistics;

        /// <summary>
        /// At least two frames of each kind are needed before calibration is enabled. A null item
        /// counts as no statistics.
        /// </summary>
        private bool HaveDarkStatistics => _mergeCalcItem != null && _mergeCalcItem.DarkFrames.Count >= 2;
        private bool HaveFlatStatistics => _mergeCalcItem != null && _mergeCalcItem.FlatFrames.Count >= 2;

        /// <summary>
        ///     Gets or sets the index of the selected low frame statistic.
        /// </summary>
        /// <value>The index of the selected low frame statistic.</value>
        public int SelectedLowFramesStatsIndex
        {
            get { return _selectedLowFramesStatsIndex; }

            set
            {
                // SetProperty returns false when the value does not change, so the list box
                // selection is only touched on a real change. An index past the end clears the
                // selection.
                if (!this.SetProperty(ref _selectedLowFramesStatsIndex, value)) return;

                chkListBoxLowData.SelectedIndex = (value < LowFramesStats.Count) ? value : -1;
            }
        }

        /// <summary>
        ///     Gets or sets the index of the selected high frame statistic.
        /// </summary>
        /// <value>The index of the selected high frame statistic.</value>
        public int SelectedHighFramesStatsIndex
        {
            get { return _selectedHighFramesStatsIndex; }

            set
            {
                if (!this.SetProperty(ref _selectedHighFramesStatsIndex, value)) return;

                chkListBoxHighData.SelectedIndex = (value < HighFramesStats.Count) ? value : -1;
            }
        }

        /// <summary>
        ///     Get or set the ROI X coordinate.
        /// </summary>
        /// <value>The ROI X coordinate.</value>
        public uint MergeCalcRoiX
        {
            get => _mergeCalcRoiX;
            set
            {
                this.SetProperty(ref _mergeCalcRoiX, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Gets or set the ROI Y coordinate.
        /// </summary>
        /// <value>The ROI Y coordinate.</value>
        public uint MergeCalcRoiY
        {
            get => _mergeCalcRoiY;
            set
            {
                this.SetProperty(ref _mergeCalcRoiY, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Get or set the ROI W coordinate.
        /// </summary>
        /// <value>The ROI W coordinate.</value>
        public uint MergeCalcRoiW
        {
            get => _mergeCalcRoiW;
            set
            {
                this.SetProperty(ref _mergeCalcRoiW, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Gets or set the ROI H coordinate.
        /// </summary>
        /// <value>The ROI H coordinate.</value>
        public uint MergeCalcRoiH
        {
            get => _mergeCalcRoiH;
            set
            {
                this.SetProperty(ref _mergeCalcRoiH, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Gets or set the use merge calculation ROI option.
        /// </summary>
        /// <value>The use merge calculation ROI.</value>
        public bool UseMergeCalcROI
        {
            get => _useMergeCalcRoi;
            set
            {
                this.SetProperty(ref _useMergeCalcRoi, value);
                UpdateMergeCalcRoiControls();
                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Gets or sets the merge calculate exposure start.
        /// </summary>
        /// <value>The merge calculate exposure start.</value>
        public double MergeCalcExposureStart
        {
            get => _mergeCalcExposureStart;
            set
            {
                // The _updating flag stops the loop between this value and its text. Setting the
                // text parses back into this property, which returns early while the flag is set.
                if (_updating || !this.SetProperty(ref _mergeCalcExposureStart, value)) return;

                _updating = true;
                MergeCalcExposureStartText = value.ToString();
                _updating = false;
            }
        }

        /// <summary>
        ///     Gets or sets the merge calculate exposure step.
        /// </summary>
        /// <value>The merge calculate exposure step.</value>
        public double MergeCalcExposureStep
        {
            get => _mergeCalcExposureStep;
            set
            {
                if (_updating || !this.SetProperty(ref _mergeCalcExposureStep, value)) return;

                _updating = true;
                MergeCalcExposureStepText = value.ToString();
                _updating = false;
            }
        }

        /// <summary>
        ///     LED exposure start in the Merge Calculate tab
        /// </summary>
        public double MergeCalcLedStart
        {
            get => _mergeCalcLedStart;
            set
            {
                if (_updating || !this.SetProperty(ref _mergeCalcLedStart, value)) return;

                _updating = true;
                MergeCalcLedStartText = value.ToString();
                _updating = false;
            }
        }

        /// <summary>
        ///     LED step from start in the Merge Calculate tab
        /// </summary>
        public double MergeCalcLedStep
        {
            get => _mergeCalcLedStep;
            set
            {
                if (_updating || !this.SetProperty(ref _mergeCalcLedStep, value)) return;

                _updating = true;
                MergeCalcLedStepText = value.ToString();
                _updating = false;
            }
        }

        /// <summary>
        ///     Gets or sets the merge calculate exposure start text.
        /// </summary>
        /// <value>The merge calculate exposure start text.</value>
        public string MergeCalcExposureStartText
        {
            get => _mergeCalcExposureStartText;
            set
            {
                this.SetProperty(ref _mergeCalcExposureStartText, value);
                // Text that does not parse, or parses as negative, is still stored as text but
                // leaves the numeric value unchanged. The collect state is refreshed either way.
                if (double.TryParse(value, out var dval) && dval >= 0)
                    MergeCalcExposureStart = dval;

                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Gets or sets the merge calculate exposure step text.
        /// </summary>
        /// <value>The merge calculate exposure step text.</value>
        public string MergeCalcExposureStepText
        {
            get => _mergeCalcExposureStepText;
            set
            {
                this.SetProperty(ref _mergeCalcExposureStepText, value);
                if (double.TryParse(value, out var dval) && dval >= 0)
                    MergeCalcExposureStep = dval;

                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Gets or sets the number of frames in each calibration frame.
        /// </summary>
        /// <value>The number of calibration frames.</value>
        public int NumOfMergeCalcFrames
        {
            get => _numOfCalibrationFrames;
            set
            {
                this.SetProperty(ref _numOfCalibrationFrames, value);
                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     Gets or sets the merge calculate LED exposure start text.
        /// </summary>
        /// <value>The merge calculate LED exposure start text.</value>
        public string MergeCalcLedStartText
        {
            get => _mergeCalcLedStartText;
            set
            {
                this.SetProperty(ref _mergeCalcLedStartText, value);
                if (double.TryParse(value, out var dval) && dval >= 0)
                    MergeCalcLedStart = dval;

                UpdateMergeCalcCollectFrames();
            }
        }

        public string MergeCalcLedStepText
        {
            get => _mergeCalcLedStepText;
            set
            {
                this.SetProperty(ref _mergeCalcLedStepText, value);
                if (double.TryParse(value, out var dval) && dval >= 0)
                    MergeCalcLedStep = dval;

                UpdateMergeCalcCollectFrames();
            }
        }

        /// <summary>
        ///     results when merge calculating
        /// </summary>
        public string MergeCalcResults
        {
            get => _mergeCalcResults;
            set
            {
                // Marshalled to the UI thread because the collection loop sets this from its own
                // thread and the property is bound to a label.
                InvokeUi(() => this.SetProperty(ref _mergeCalcResults, value));
            }
        }

        /// <summary>
        /// Gets or sets the type of calibration data: dark or flat
        /// </summary>
        public CalibrationDataType CalibrationDataType
        {
            get => _calibrationDataType;

            set
            {
                // Changing between dark and flat rebuilds the table and the plot only when the
                // value really changes.
                if (!this.SetProperty(ref _calibrationDataType, value)) return;

                ChangeCalibrationTable();
                ChangeCalibrationPlot(true);
            }
        }

        /// <summary>
        ///     Forms can collect calibration statistics when true,
        /// </summary>
        public bool CanCollectMergeCalc
        {
            get => _canCollectMergeCalc;
            set => this.SetProperty(ref _canCollectMergeCalc, value);
        }

        /// <summary>
        /// Merge calculation date
        /// </summary>
        public string MergeCalcDate
        {
            get => _mergeCalcDate;
            set => this.SetProperty(ref _mergeCalcDate, value);
        }

        /// <summary>
        ///     Gets or sets the type of the plot data - high or low gain.
        /// </summary>
        /// <value>The type of the plot data.</value>
        public FinalDataType PlotDataType
        {
            get { return _plotDataType; }

            set
            {
                if (!this.SetProperty(ref _plotDataType, value)) return;

                ChangeCalibrationTable();
                ChangeCalibrationPlot(true);
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether to save the calibration frames to disk after merge
        ///     calculations.
        /// </summary>
        /// <value><c>true</c> if save calibration frames; otherwise, <c>false</c>.</value>
        public bool SaveCalibrationFrames
        {
            get => _saveCalibrationFrames;
            set => this.SetProperty(ref _saveCalibrationFrames, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether Kepler stops on overexposure.
        /// </summary>
        /// <value><c>true</c> if stop on overexposure; otherwise, <c>false</c>.</value>
        public bool StopOnOverExposure
        {
            get => _stopOnOverExposure;
            set => this.SetProperty(ref _stopOnOverExposure, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether LED is used for the flat exposure.
        /// </summary>
        /// <value><c>true</c> if [use merge calc led]; otherwise, <c>false</c>.</value>
        public bool MergeCalcUseLED
        {
            get => _mergeCalcUseLED;
            set
            {
                this.SetProperty(ref _mergeCalcUseLED, value);
                UpdateMergeCalcLedControls();
            }
        }

        /// <summary>
        /// Sets the progress of merge calculation.
        /// </summary>
        /// <value>The progress.</value>
        private int MergeCalcProgress
        {
            // This runs through InvokeUi so worker-thread callers can set it. The value must lie
            // within the progress bar's range.
            set => InvokeUi(() => progressBarCalculation.Value = value);
        }

        /// <summary>
        ///     Gets or sets the merge calculation temperature.
        /// </summary>
        /// <value>The merge calculation temperature.</value>
        public string MergeCalcTemperature
        {
            get { return _mergeCalcTemperature; }
            set { this.SetProperty(ref _mergeCalcTemperature, value); }
        }

        void UpdateMergeCalcLedControls()
        {
            bool visible = MergeCalcUseLED;
            txtMergeCalcLedStart.Visible = txtMergeCalcLedStep.Visible = lblMergeCalcLedStep.Visible = lblMergeCalcLedStart.Visible = visible;
        }
        #endregion

        /// <summary>
        /// Initialize Merge Calculate UI bindings
        /// </summary>
        /// <param name="isDc230"></param>
        private void InitializeMergeCalculateBindings(bool isDc230)
        {
            // These are the controls switched off during acquisition. A control added to the tab
            // that could change settings mid-run belongs here.
            _runDisable = new Control[]
            {
                btnOK, btnCancel, radMergeCalcUseDarkFrames, radMergeCalcUseFlatFrames,
                btnMergeCalcCalibrate, chkSaveCalibrationFrames, chkStopOnFlatOverexposure, txtMergeCalcExposureStart,
                txtMergeCalcExposureStep, txtMergeCalcLedStart, txtMergeCalcLedStep,
                txtMergeCalcNumOfFrames,
                chkUseMergeCalcROI,
                chkUseMergeCalcLED
            };

            this.BindProperty(chkStopOnFlatOverexposure, x => x.Checked, () => StopOnOverExposure);
            this.BindProperty(chkSaveCalibrationFrames, x => x.Checked, () => SaveCalibrationFrames);
            this.BindProperty(chkUseMergeCalcLED, x => x.Checked, () => MergeCalcUseLED);
            this.BindProperty(chkUseMergeCalcROI, x => x.Checked, () => UseMergeCalcROI);
            // This binding only follows IsCalibrateEnabled through change notifications, which
            // FinishMergeCalcCollectingFrames raises by hand.
            this.BindProperty(btnMergeCalcCalibrate, x => x.Enabled, () => IsCalibrateEnabled);
            this.BindProperty(btnMergeCalcCollectDarkFrames, x => x.Enabled, () => CanCollectMergeCalc);

            this.BindProperty(lblMergeCalculationResults, x => x.Text, () => MergeCalcResults);

            // plot data type buttons
            this.AddRadioCheckedBinding(radMergeCalcUseDarkFrames, this, nameof(CalibrationDataType), CalibrationDataType.Dark);
            this.AddRadioCheckedBinding(radMergeCalcUseFlatFrames, this, nameof(CalibrationDataType), CalibrationDataType.Flat);
            this.AddRadioCheckedBinding(radLowGainPlot, this, nameof(PlotDataType), FinalDataType.LDR);
            this.AddRadioCheckedBinding(radHighGainPlot, this, nameof(PlotDataType), FinalDataType.HDR);

            this.BindProperty(lblCalibrationDate, x => x.Text, () => MergeCalcDate);
            // LED/Exposure controls
            this.BindProperty(txtMergeCalcExposureStart, x => x.Text, () => MergeCalcExposureStartText);
            this.BindProperty(txtMergeCalcExposureStep, x => x.Text, () => MergeCalcExposureStepText);
            this.BindProperty(txtMergeCalcLedStart, x => x.Text, () => MergeCalcLedStartText);
            this.BindProperty(txtMergeCalcLedStep, x => x.Text, () => MergeCalcLedStepText);

            // numerical settings
            this.BindProperty(txtMergeCalcNumOfFrames, x => x.Text, () => NumOfMergeCalcFrames);

            // ROI controls
            this.BindProperty(txtMergeCalcRoiX, x => x.Text, () => MergeCalcRoiX);
            this.BindProperty(txtMergeCalcRoiY, x => x.Text, () => MergeCalcRoiY);
            this.BindProperty(txtMergeCalcRoiW, x => x.Text, () => MergeCalcRoiW);
            this.BindProperty(txtMergeCalcRoiH, x => x.Text, () => MergeCalcRoiH);

            // camera temp
            this.BindProperty(lblMergeCalcTemperature, x => x.Text, () => MergeCalcTemperature);

            // check boxes for exposures that are OK
            chkListBoxLowData.DataSource = LowFramesStats;
            chkListBoxLowData.DisplayMember = nameof(FrameStatistics.DisplayLow);
            chkListBoxLowData.ValueMember = nameof(FrameStatistics.UseLow);

            chkListBoxHighData.DataSource = HighFramesStats;
            chkListBoxHighData.DisplayMember = nameof(FrameStatistics.DisplayHigh);
            chkListBoxHighData.ValueMember = nameof(FrameStatistics.UseHigh);
        }

        /// <summary>
        /// Initialize Merge Calculate UI - bindings and values
        /// </summary>
        private void InitializeMergeCalculateUi()
        {
            // The camera values are loaded here, then the ROI and collect controls are refreshed
            // once more. After that the old statistics are cleared before the table and plot are
            // rebuilt.
            NumOfMergeCalcFrames = CurrentCamera.NumOfCalibrationFrames;
            SaveCalibrationFrames = CurrentCamera.SaveCalibrationFrames;
            StopOnOverExposure = CurrentCamera.StopOnOverExposure;
            CanCollectMergeCalc = true;
            MergeCalcResults = string.Empty; // updated each time we call merge calculation
            btnMergeCalcCancelAcq.Enabled = false;

            MergeCalcRoiX = CurrentCamera.MergeCalcRoiX;
            MergeCalcRoiY = CurrentCamera.MergeCalcRoiY;
            MergeCalcRoiW = CurrentCamera.MergeCalcRoiW;
            MergeCalcRoiH = CurrentCamera.MergeCalcRoiH;
            // UseMergeCalcROI is set after the four ROI values so its control update sees the
            // loaded region.
            UseMergeCalcROI = CurrentCamera.UseMergeCalcROI;
            MergeCalcUseLED = CurrentCamera.UseMergeCalcLED;

            MergeCalcExposureStart = CurrentCamera.MergeCalcExposureStart;
            MergeCalcExposureStep = CurrentCamera.MergeCalcExposureStep;
            MergeCalcLedStart = CurrentCamera.MergeCalcLedExposureStart;
            MergeCalcLedStep = CurrentCamera.MergeCalcLedExposureStep;

            UpdateMergeCalcRoiControls();
            UpdateMergeCalcCollectFrames();

            // clear from the last camera! this form is for one camera!

            ClearCalibrationStats();

            ChangeCalibrationTable();

            ChangeCalibrationPlot(true);

            UpdateMergeCalcStatistics();
        }


        /// <summary>
        /// We may have used this Merge Calculation, so regard it as only a weak update
        /// Also, we add necessary results to the original since its lists of FrameStatistics
        ///  were used to create the latest results, and we should update this frames list and
        ///  then re-store it
        /// </summary>
        private void GetMergeCalcDataFromDialog()
        {
            Prelude.Try(() =>
            {
                CurrentCamera.SaveCalibrationFrames = SaveCalibrationFrames;
                CurrentCamera.StopOnOverExposure = StopOnOverExposure;

                CurrentCamera.MergeCalcExposureStart = MergeCalcExposureStart;
                CurrentCamera.MergeCalcExposureStep = MergeCalcExposureStep;
                CurrentCamera.MergeCalcLedExposureStart = MergeCalcLedStart;
                CurrentCamera.MergeCalcLedExposureStep = MergeCalcLedStep;
                CurrentCamera.UseMergeCalcLED = MergeCalcUseLED;
                CurrentCamera.NumOfCalibrationFrames = NumOfMergeCalcFrames;

                CurrentCamera.UseMergeCalcROI = UseMergeCalcROI;
                CurrentCamera.MergeCalcRoiX = MergeCalcRoiX;
                CurrentCamera.MergeCalcRoiY = MergeCalcRoiY;
                CurrentCamera.MergeCalcRoiW = MergeCalcRoiW;
                CurrentCamera.MergeCalcRoiH = MergeCalcRoiH;

                // add if an entry for this camera, else replace

                if (_mergeCalcItem != null)
                    Calibrations.AddOrReplace(CurrentCamera.Calibrations.MergeCalcItems, _mergeCalcItem);
            }, nameof(GetMergeCalcDataFromDialog), "Merge Calculation");
        }

        /// <summary>
        /// Builds the bias or dark list, presenting progress on the UI
        /// </summary>
        private bool StartCollectingCalibrationFrames(out double exposure0, out double exposureStep,
            out int numFrames)
        {
            var frames = NumOfMergeCalcFrames;
            var useLed = MergeCalcUseLED;
            exposure0 = useLed ? MergeCalcLedStart : MergeCalcExposureStart;
            exposureStep = useLed ? MergeCalcLedStep : MergeCalcExposureStep;
            numFrames = frames;

            // A zero or negative start or step, or fewer than 3 frames, returns false before any
            // camera setting or UI is changed, so there is nothing to undo.
            if (exposure0 <= 0)
                return false;
            if (exposureStep <= 0)
                return false;
            if (frames < 3)
                return false;

            // Scaling is turned off for the whole run so the statistics come from unscaled values.
            // FinishMergeCalcCollectingFrames restores the saved value.
            _oldScaleX16 = CurrentCamera.ScaleX16;
            CurrentCamera.ScaleX16 = false;

            // change UI
            InvokeUi(() =>
            {
                // cancellation
                _cancellationToken = new CancellationTokenSource();
                // The token source is created on the UI thread before the controls are disabled
                // and the cancel button enabled, so the cancel handler never sees a missing token.
                GetClosestMergeCalc(true);

                // give status
                var s = CalibrationDataType.Dark == CalibrationDataType ? "DARK" : "FLAT";

                MergeCalcResults = $"Acquiring {frames} {s} frames...";

                // disable controls
                EnableControlsDuringRun(false);

                // clear previous values
                ClearMergeCalibrationPlot();
            });

            return true;
        }

        /// <summary>
        /// Enables or disables the controls while frames are acquired
        /// </summary>
        private void EnableControlsDuringRun(bool enable)
        {
            CanCollectMergeCalc = enable;
            tabMain.EnableTabs(enable);

            btnMergeCalcCancelAcq.Enabled = !enable;

            foreach (var c in _runDisable)
                c.Enabled = enable;
        }

        /// <summary>
        /// Clean-up for both collecting bias or dark lists
        /// </summary>
        private void FinishMergeCalcCollectingFrames()
        {
            // The token is cleared here, so code that reads _cancellationToken after a run has
            // finished must allow for null.
            _acquiringFrames = false;
            _cancellationToken = null;

            // This undoes the scaling change made in StartCollectingCalibrationFrames. Resetting
            // exact file naming here means it does not carry over to later captures.
            CurrentCamera.ScaleX16 = _oldScaleX16;
            CurrentCamera.IsFileNameExact = false;

            MergeCalcProgress = 0;

            InvokeUi(() =>
            {
                MergeCalcResults = string.Empty;

                EnableControlsDuringRun(true);

                // Frame counts changed during the run, so the calibrate button binding has to be
                // refreshed by hand.
                OnPropertyChanged(nameof(IsCalibrateEnabled));

                UpdateMergeCalcStatistics();
            });
        }

        /// <summary>
        /// Clear the plot points from charts.
        /// </summary>
        void ClearMergeCalibrationPlot()
        {
            // The chart may not exist yet, and the code expects at least two series, one for each
            // gain.
            if (chartMergeCalc == null)
                return;

            chartMergeCalc.Series[0].Points.Clear();
            chartMergeCalc.Series[1].Points.Clear();
        }

        /// <summary>
        /// Update the UI for Merge Calculation collection of frames
        /// </summary>
        private void UpdateMergeCalcStatistics()
        {
            if (_mergeCalcItem == null)
            {
                LogMessage("MergeCalcItem is null", nameof(UpdateMergeCalcStatistics));
                return;
            }

            switch (CalibrationDataType)
            {
                case CalibrationDataType.Dark:
                    UpdateStatistics(_mergeCalcItem.DarkFrames, _mergeCalcItem.LineDarkLow,
                        _mergeCalcItem.LineDarkHigh);
                    break;

                case CalibrationDataType.Flat:
                    UpdateStatistics(_mergeCalcItem.FlatFrames, _mergeCalcItem.LineFlatLow, _mergeCalcItem.LineFlatHigh);
                    break;
            }
        }

        /// <summary>
        /// Merge Calculation: collect dark/flat frames on camera, estimate overexposure
        /// </summary>
        private void MergeCalcCollectFrames()
        {
            const int resultsOffset = 3;

            // Without a current item there is nowhere to store the frames, so nothing is started.
            if (_mergeCalcItem == null)
            {
                LogMessage("MergeCalcItem is null", nameof(MergeCalcCollectFrames));
                return;
            }

            if (!SetCameraCalibrationMode())
                return;

            if (!StartCollectingCalibrationFrames(out var exp0, out var dExp, out var numOfFrames))
                return;

            var useLed = MergeCalcUseLED;
            _mergeCalcItem.UseLED = useLed;

            // The shared list views are cleared. Only the list for the chosen type, dark or flat,
            // is emptied below, so the other type's frames are kept.
            ClearCalibrationStats();

            _acquiringFrames = true;

            var caldt = "FLAT";
            var isFlat = true;
            var frames = _mergeCalcItem.FlatFrames;

            if (CalibrationDataType.Dark == CalibrationDataType)
            {
                caldt = "DARK";
                frames = _mergeCalcItem.DarkFrames;
                isFlat = false;
            }
            frames.Clear();

            PrepareCollectFrame(exp0, isFlat);

            var path = CurrentCamera.GetCalibrationFolder();

            LogMessage($"MergeCalculation '{caldt}', folder '{path}', exp0={exp0}s, exp. step={dExp}, #frames={numOfFrames}",
                nameof(MergeCalcCollectFrames));

            // The shutter is driven directly for each frame in the loop below.
            CurrentCamera.AscomControlsShutter = false;

            var handle = CurrentCamera.Handle;
            var xsize = (uint)CurrentCamera.CameraXSize;
            var ysize = (uint)CurrentCamera.CameraYSize;

            Rectangle r = GetMergeCalcRoi();

            // main loop
            CurrentCamera.CameraState = CameraStates.cameraExposing;
            for (var index = 0; index < numOfFrames; index++)
            {
                // The loop reads the exposure properties directly rather than the exp0 and dExp
                // values validated at start. With start 0.5 and step 0.25, frame index 2 gets 1.0.
                var exposure = MergeCalcExposureStart + MergeCalcExposureStep * index;
                var exp1 = exposure;
                if (useLed)
                {
                    CurrentCamera.OpenShutter(false, true);
                    if (isFlat)
                    {
                        // With LED flats the stepped value is the LED pulse length, not the
                        // exposure. It is rounded to the nearest whole unit before the cast, so
                        // 12.4 becomes 12 and 12.5 becomes 13.
                        exposure = MergeCalcLedStart + MergeCalcLedStep * index;
                        ElvoLor.WrapperPro.SetLEDDuration(handle, (uint)(exposure + 0.5));
                        ElvoLor.WrapperPro.SetLED(handle, true);
                        // The camera exposure is held fixed for every LED frame, so only the pulse
                        // length changes the signal. The recorded Exposure is the pulse length,
                        // not this value.
                        exp1 = 0.12;
                        MergeCalcResults = $"Acquiring {caldt} #{index + 1}, LED duration={exposure:0.0}{'μ'}s";
                    }
                    else
                    {
                        exp1 = exposure = MergeCalcExposureStart + MergeCalcExposureStep * index;
                        MergeCalcResults = $"Acquiring {caldt} #{index + 1}, exp={exposure:0.0}s";
                    }
                }
                else
                {
                    CurrentCamera.OpenShutter(isFlat, true);
                    MergeCalcResults = $"Acquiring {caldt} #{index + 1}, exp={exposure:0.0}s";
                }

                var fileName = $"MERGE_CALC-{caldt}-{index}";

                // Cancellation is checked only after each frame ends, so a running exposure always
                // completes first. A failed capture also ends the run without recording that
                // frame.
                if ((!CollectSingleFrame(fileName, exp1)) || _cancellationToken.IsCancellationRequested)
                    break;

                // The two readout buffers are filled by CollectSingleFrame; reading them right
                // after it succeeds ties these statistics to the frame just taken.
                var buf0Ptr = _lgBuffer;
                var buf1Ptr = _hgBuffer;
                // Statistics are taken over the rectangle from GetMergeCalcRoi, which is the full
                // frame unless a valid region is enabled. A negative low average is treated as
                // failure below.
                var (avgLow, avgHigh, stdDevLow, stdDevHigh) = GetFrameStats(buf0Ptr, buf1Ptr, xsize, ysize, resultsOffset, r);

                if (avgLow < 0)
                {
                    MergeCalcResults = @"Failed to get frame statistics";
                    break;
                }

                var s = $"Acquisition {caldt} #{index + 1}, exp={exp1:0.0}s/{exposure:0.0}, avgLow={avgLow}+/-{stdDevLow}, avgHigh={avgHigh}+/-{stdDevHigh}";
                LogMessage(s, nameof(MergeCalcCollectFrames));

                InvokeUi(() =>
                {
                    var stat = new FrameStatistics
                    {
                        Exposure = exposure,
                        AvgLow = avgLow,
                        AvgHigh = avgHigh,
                        StdDevLow = stdDevLow,
                        StdDevHigh = stdDevHigh,
                        UseLow = true,
                        UseHigh = true
                    };

                    frames.Add(stat);
                    LowFramesStats.Add(stat);
                    HighFramesStats.Add(stat);

                    // set them all as checked
                    try
                    {
                        // Both list boxes are bound to lists that grow in step, so the low list's
                        // count is also used to index the high list. Every frame starts checked,
                        // matching UseLow and UseHigh.
                        for (var i = 0; i < chkListBoxLowData.Items.Count; i++)
                        {
                            chkListBoxLowData.SetItemCheckState(i, CheckState.Checked);
                            chkListBoxHighData.SetItemCheckState(i, CheckState.Checked);
                        }
                    }
                    catch (Exception e)
                    {
                        LogError(e, nameof(MergeCalcCollectFrames));
                    }

                    // Selecting the newest entry keeps both lists scrolled to the latest frame.
                    // Assigning one value to both indexes keeps them the same.
                    SelectedLowFramesStatsIndex = SelectedHighFramesStatsIndex = frames.Count - 1;

                    ChangeCalibrationPlot(false);
                });

                if (!StopOnOverExposure)
                    continue;
                // The run stops after the frame whose low or high average first exceeds
                // MergeThreshold. That frame is still recorded and plotted, because the UI update
                // above is queued first.
                if (!(avgHigh > MergeThreshold) && !(avgLow > MergeThreshold))
                    continue;

                MergeCalcResults = $"{caldt} {index}: exceeded the threshold {MergeThreshold}!";
                LogMessage(MergeCalcResults, nameof(MergeCalcCollectFrames));
                
                break;
            }

            // After the loop ends for any reason, the shutter is closed and, for LED runs, the LED
            // is switched off and its duration cleared. A return before this point would leave the
            // LED on.
            CurrentCamera.CameraState = CameraStates.cameraIdle;
            CurrentCamera.OpenShutter(false, true);
            if (!useLed)
                return;

            ElvoLor.WrapperPro.SetLEDDuration(handle, 0);
            ElvoLor.WrapperPro.SetLED(handle, false);
        }

        /// <summary>
        /// Gets the current MergeCalc ROI from props, and returns the full frame if it is unset, out of bounds or not used
        /// </summary>
        /// <returns></returns>
        private Rectangle GetMergeCalcRoi()
        {
            // If the width or height is zero, the region runs past the sensor, or it is not
            // enabled, the full sensor is used. The cast to int assumes the values fit.
            var maxx = CurrentCamera.CameraXSize;
            var maxy = CurrentCamera.CameraYSize;
            var r = new Rectangle(0, 0, maxx, maxy);

            // reject default
            if ((MergeCalcRoiW == 0) || (MergeCalcRoiH == 0))
                return r;
            // reject out of bounds
            if ((MergeCalcRoiX + MergeCalcRoiW > maxx) || (MergeCalcRoiY + MergeCalcRoiH > maxy))
                return r;
            // get SetupDialog checkbox value
            if (!UseMergeCalcROI)
                return r;
            return new Rectangle((int) MergeCalcRoiX, (int) MergeCalcRoiY, (int) MergeCalcRoiW, (int) MergeCalcRoiH);
        }
    }
}
