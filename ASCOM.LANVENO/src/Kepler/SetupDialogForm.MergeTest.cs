/*
 * Runs the merge test in the camera setup dialog. It captures a series of frames at rising
 * exposure times, or at rising LED durations in LED mode. For each frame it measures the low- and
 * high-gain buffers inside a region of interest, merges them with scale coefficients chosen by the
 * merge coefficient type, and measures the merged result. The acquire button runs
 * CollectMergeTestFrames, then FinishCollectingTestMergeFrames, through InvokeOnCamera.
 * StartCollectingMergeTestFrames validates the inputs, saves ScaleX16 and locks the controls, and
 * the finish step restores them. Each result is added to both _mergeTestFrames and the bound
 * MergeTestFramesStats at the same position, and its Use flag decides which frames are plotted and
 * fitted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using ElvoLor;
using Newtonsoft.Json;

namespace ASCOM.LANVENO.Kepler
{
    public partial class SetupDialogForm
    {
        #region statics

        private static readonly Func<FrameStatistics, double> GetLow = f => f.AvgLow;

        private static readonly Func<FrameStatistics, double> GetHigh = f => f.AvgHigh;

        private static readonly Func<FrameStatistics, bool> CheckLow = f => f.UseLow;

        private static readonly Func<FrameStatistics, bool> CheckHigh = f => f.UseHigh;

        /// <summary>
        /// ChangeMergeTestPlot picks one of these three selectors from MergeTestPlotDataType, and
        /// CheckMergeTest filters the plotted frames.
        /// </summary>
        private static readonly Func<MergeFrameStatistics, double> GetMergeTestLow = f => f.AvgLow;

        private static readonly Func<MergeFrameStatistics, double> GetMergeTestHigh =  f => f.AvgHigh;

        private static readonly Func<MergeFrameStatistics, double> GetMergeTestMerged = f => f.AvgMerged;

        private static readonly Func<MergeFrameStatistics, bool> CheckMergeTest = f => f.Use;

        #endregion statics

        #region Merge test

        private void InitializeMergeTestBindings(bool isDc230)
        {
            // EnableMergeTestControls toggles this set as one group. Because OK and Cancel are in
            // it, the dialog cannot be closed while frames are being acquired.
            _mergeTestControls = new Control[] {
                txtMergeTestStartExp, txtMergeTestStepExp,
                txtMergeTestLedStart, txtMergeTestLedStep,
                txtMergeTestNumberOfFrames, chkUseMergeTestLed,
                btnAcquireMergeTestFrames,
                btnMergeTestExportResults,
                btnOK, btnCancel };

            // These are the starting defaults until InitializeMergeTestUi loads the camera's
            // stored values. With them, frame i is exposed for 0.1 + 0.05·i s, so the 20th frame
            // (i = 19) gets 1.05 s.
            MergeTestExposureStart = 0.1d;
            MergeTestExposureStep = 0.05d;
            NumOfMergeTestFrames = 20;
            MergeTestPlotDataType = FinalDataType.Merged;

            BindProperty(txtMergeTestStartExp, x => x.Text, () => MergeTestExposureStartText);
            BindProperty(txtMergeTestStepExp, x => x.Text, () => MergeTestExposureStepText);
            BindProperty(txtMergeTestNumberOfFrames, x => x.Text, () => NumOfMergeTestFrames);

            BindProperty(txtMergeTestLedStart, x => x.Text, () => MergeTestLedStartText);
            BindProperty(txtMergeTestLedStep, x => x.Text, () => MergeTestLedStepText);
            BindProperty(chkUseMergeTestLed, x => x.Checked, () => MergeTestUseLED);

            BindProperty(lblMergeTestResults, x => x.Text, () => MergeTestResults);
            BindProperty(btnAcquireMergeTestFrames, x => x.Enabled, () => CanCollectMergeTest);

            BindProperty(txtMergeTestRoiX, x => x.Text, () => MergeTestRoiX);
            BindProperty(txtMergeTestRoiY, x => x.Text, () => MergeTestRoiY);
            BindProperty(txtMergeTestRoiW, x => x.Text, () => MergeTestRoiW);
            BindProperty(txtMergeTestRoiH, x => x.Text, () => MergeTestRoiH);
            BindProperty(chkUseMergeTestROI, x => x.Checked, () => UseMergeTestROI);

            AddRadioCheckedBinding(radioMergeTestLow, this, nameof(MergeTestPlotDataType), FinalDataType.LDR);
            AddRadioCheckedBinding(radioMergeTestHigh, this, nameof(MergeTestPlotDataType), FinalDataType.HDR);
            AddRadioCheckedBinding(radioMergeTestMerged, this, nameof(MergeTestPlotDataType), FinalDataType.Merged);

            // The check list shows each frame's Display string. Its item positions match
            // _mergeTestFrames only because both lists are always filled and cleared together.
            chkListBoxMergeTestData.DataSource = MergeTestFramesStats;
            chkListBoxMergeTestData.DisplayMember = nameof(MergeFrameStatistics.Display);
            chkListBoxMergeTestData.ValueMember = nameof(MergeFrameStatistics.Use);

            btnMergeTestStop.Enabled = false;

            // The item-check handler is attached only for non-DC230 cameras, so on a DC230
            // unchecking a row does not change the frame's Use flag.
            if (!isDc230)
            {
                chkListBoxMergeTestData.ItemCheck += MergeTestData_OnItemCheck;
            }
        }

        private void InitializeMergeTestUi()
        {
            CanCollectMergeTest = true;
            btnAcquireMergeTestFrames.Enabled = true;
            MergeTestResults = string.Empty;

            // The frame count, ROI, LED and exposure settings are read from the camera's stored
            // merge calculation values. The old results are then cleared and the plot and
            // statistics are redrawn from the now-empty list.
            NumOfMergeTestFrames = CurrentCamera.NumOfCalibrationFrames;

            UseMergeTestROI = CurrentCamera.UseMergeCalcROI;
            MergeTestUseLED = CurrentCamera.UseMergeCalcLED;
            MergeTestExposureStart = CurrentCamera.MergeCalcExposureStart;
            MergeTestExposureStep = CurrentCamera.MergeCalcExposureStep;
            MergeTestLedStart = CurrentCamera.MergeCalcLedExposureStart;
            MergeTestLedStep = CurrentCamera.MergeCalcLedExposureStep;

            MergeTestRoiX = CurrentCamera.MergeCalcRoiX;
            MergeTestRoiY = CurrentCamera.MergeCalcRoiY;
            MergeTestRoiW = CurrentCamera.MergeCalcRoiW;
            MergeTestRoiH = CurrentCamera.MergeCalcRoiH;

            ClearMergeTestStats();
            ChangeMergeTestPlot(true);
            UpdateMergeTestStatistics();
        }

        /// <summary>
        /// Clears both frame lists together so that list-box indices keep matching _mergeTestFrames
        /// entries.
        /// </summary>
        private void ClearMergeTestStats()
        {
            MergeTestResults = string.Empty;
            MergeTestFramesStats.Clear();
            _mergeTestFrames.Clear();
        }

        private bool SetCameraCalibrationMode()
        {
            // Only the GSENSE400 is checked. It must already be in HDR mode, and otherwise the
            // user is asked to pick High Gain and the test does not start. Every other device type
            // passes.
            switch (CurrentCamera.DeviceType)
            {
                case FPRODEVICETYPE.GSENSE400:
                    if (CurrentCamera.IsHDR)
                    {
                        break;
                    }
                    MessageBox.Show(@"Please select High Gain mode!", @"ASCOM");
                    return false;
            }
            return true;
        }

        private void CollectMergeTestFrames()
        {
            // This threshold is used only for GetFrameStats; MergeFrames is given the
            // MergeThreshold member instead.
            const double merge_threshold = 3d;

            if (!SetCameraCalibrationMode())
            {
                return;
            }

            // Stops without changing any state if the start value, step or frame count is
            // rejected.
            if (!StartCollectingMergeTestFrames(out var exposure0, out var exposureStep, out var frames))
            {
                return;
            }

            InvokeUi(() => MergeTestFramesStats.Clear());

            var ledMergeTest = MergeTestUseLED;

            // Stays set until FinishCollectingTestMergeFrames clears it, and MergeTestStop_Click
            // only cancels while it is set.
            _acquiringFrames = true;
            var testName = "MERGE-TEST";
            PrepareCollectFrame(exposure0, true);
            _mergeTestFrames.Clear();
            var calibrationFolder = CurrentCamera.GetCalibrationFolder();

            LogMessage($@"MergeCalculation '{testName}', folder '{calibrationFolder}', exp0={exposure0}s, exp. step={exposureStep}, #frames={frames}", nameof(CollectMergeTestFrames));

            CurrentCamera.AscomControlsShutter = false;
            var handle = CurrentCamera.Handle;
            var cameraXsize = (uint)CurrentCamera.CameraXSize;
            var cameraYsize = (uint)CurrentCamera.CameraYSize;
            var mergeType = GetMergeCoefficientsType();
            var mergeRoi = GetMergeTestRoi();


            CurrentCamera.CameraState = ASCOM.DeviceInterface.CameraStates.cameraExposing;

            // Each pass fetches the merge scales, captures one frame, takes the low and high
            // statistics, merges the buffers, measures the merged buffer and appends the result on
            // the UI. A break leaves the frames collected so far in place.
            for (var i = 0; i < frames; i++)
            {
                // The exposure is computed from the exposure properties, not from exposure0, which
                // holds the LED start value in LED mode. For example, with 0.1 s and 0.05 s, i = 4
                // gives 0.3 s.
                var exposure = MergeTestExposureStart + MergeTestExposureStep * i;
                var lgExposure = exposure;

                // The scales are looked up for the exposure-time value even in LED mode, before
                // exposure is overwritten below.
                var (
                        mergeScaleLow,
                        mergeScaleHigh,
                        darkEstimationLow,
                        darkEstimationHigh,
                        success
                   )
                    = GetMergeScales(exposure, mergeType);

                if (!success)
                {
                    MergeTestResults = $@"No merge coefficients are defined for t={CurrentCamera.CCDTemperature}";
                    break;
                }

                // In LED mode the LED duration steps instead of the exposure, and the low-gain
                // capture uses a fixed 0.12 s. The duration is rounded to the nearest whole unit
                // by adding 0.5 before the uint cast, so 12.6 becomes 13.
                if (ledMergeTest)
                {
                    CurrentCamera.OpenShutter(false, true);
                    exposure = MergeTestLedStart + MergeTestLedStep * i;
                    WrapperPro.SetLEDDuration(handle, (uint)(exposure + 0.5));
                    WrapperPro.SetLED(handle, true);
                    lgExposure = 0.12;
                    MergeTestResults = $@"Acquiring {testName} #{i + 1}, LED duration={exposure:0.0}μs";
                }
                else
                {
                    CurrentCamera.OpenShutter(true, true);
                    MergeTestResults = $@"Acquiring {testName} #{i + 1}, exp={exposure:0.0}s";
                }

                Stopwatch.StartNew();

                // Capture failure or a cancel request ends the loop after the current frame.
                // Cancellation is checked only here, so it never interrupts a capture in progress.
                if (!CollectSingleFrame($@"MERGE_TEST-{testName}-{i}", lgExposure) || _cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // The capture leaves its data in the shared _lgBuffer and _hgBuffer fields, which
                // are read here.
                var (lowBuffer, highBuffer) = (_lgBuffer, _hgBuffer);

                // The low and high statistics are taken before merging because the merged image is
                // written back into lowBuffer, which the merged statistics read below.
                var (avgLow, avgHigh, stdDevLow, stdDevHigh) = GetFrameStats(lowBuffer, highBuffer, cameraXsize, cameraYsize, merge_threshold, mergeRoi);

                // A negative low average signals that the statistics failed; the test stops with a
                // message.
                if (avgLow < 0d)
                {
                    MergeTestResults = $"Failed to get frame statistics";
                    break;
                }

                double[] scales;
                // NvData and dialog coefficients merge with a zero dark offset and both high and
                // low scales. ASCOM calibration passes the two dark estimates and only the low
                // scale. Any other type throws.
                switch (mergeType)
                {
                    case MergeCoefficientsType.UseNvData:
                    case MergeCoefficientsType.UseDialog:
                        scales = WrapperPro.MergeFrames(lowBuffer, highBuffer, lowBuffer, cameraXsize,
                                                        cameraYsize, MergeThreshold, 0, mergeScaleHigh, mergeScaleLow);
                        break;

                    case MergeCoefficientsType.UseAscomCalibration:
                        LogMessage($"Dark estimation for t={exposure}s: Low={darkEstimationLow}, High={darkEstimationHigh}", nameof(CollectMergeTestFrames));
                        scales = WrapperPro.MergeFrames(lowBuffer, highBuffer, lowBuffer, cameraXsize,
                                                        cameraYsize, MergeThreshold, darkEstimationLow, darkEstimationHigh, mergeScaleLow);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                var (avgMerged, stdDevMerged) = GetFrameStats(lowBuffer, cameraXsize, cameraYsize);

                LogMessage($@"Acquisition {testName} #{i + 1}, exp={exposure:0.0}s, avgLow={avgLow}+/-{stdDevLow}, avgHigh={avgHigh}+/-{stdDevHigh}, avgMerged={avgMerged}+/-{stdDevMerged}, scales=({string.Join("; ", scales)})", nameof(CollectMergeTestFrames));

                // The frame is added on the UI so the bound list and chart change on the UI side.
                // Every row is then rechecked, and an error from that is logged rather than ending
                // the test.
                InvokeUi(() =>
                {
                    var value = new MergeFrameStatistics
                    {
                        Exposure = exposure,
                        AvgLow = avgLow,
                        AvgHigh = avgHigh,
                        AvgMerged = avgMerged,
                        StdDevLow = stdDevLow,
                        StdDevHigh = stdDevHigh,
                        StdDevMerged = stdDevMerged,
                        Use = true
                    };

                    _mergeTestFrames.Add(value);
                    MergeTestFramesStats.Add(value);
                    try
                    {
                        for (var j = 0; j < chkListBoxMergeTestData.Items.Count; j++)
                        {
                            chkListBoxMergeTestData.SetItemCheckState(j, CheckState.Checked);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, nameof(CollectMergeTestFrames));
                    }

                    // Selects the newest row and redraws the chart without reporting the fit text.
                    SelectedMergeTestFramesStatsIndex = _mergeTestFrames.Count - 1;
                    ChangeMergeTestPlot(false);
                });
            }
            // Reached after a normal end or any break, so the camera state and the LED are reset
            // in every case except an exception.
            CurrentCamera.CameraState = ASCOM.DeviceInterface.CameraStates.cameraIdle;

            if (ledMergeTest)
            {
                WrapperPro.SetLEDDuration(handle, 0);
                WrapperPro.SetLED(handle, false);
            }
        }

        private void UpdateMergeTestRoiControls()
        {
            // The four ROI fields can be edited only while the ROI checkbox is on.
            txtMergeTestRoiW.Enabled = txtMergeTestRoiH.Enabled = txtMergeTestRoiY.Enabled = txtMergeTestRoiX.Enabled = UseMergeTestROI;
        }

        private void UpdateMergeTestCollectFrames()
        {
            var enable = false;

            // Acquisition needs at least three frames, a start of zero or more, a positive step
            // for the active mode, and a valid ROI. The button and CanCollectMergeTest always
            // change together.
            if (NumOfMergeTestFrames > 2)
            {
                if (MergeTestUseLED)
                {
                    enable = MergeTestLedStart >= 0d && MergeTestLedStep > 0d && CheckTestMergeRoiEnabled();
                }
                else
                {
                    enable = MergeTestExposureStart >= 0d && MergeTestExposureStep > 0d && CheckTestMergeRoiEnabled();
                }
            }

            btnAcquireMergeTestFrames.Enabled = enable;
            CanCollectMergeTest = enable;
        }

        /// <summary>
        /// With the ROI on, the camera must be in HDR mode and the rectangle must have positive
        /// size and fit in the sensor. For example, on a 2048-pixel-wide sensor X = 1800 with W =
        /// 300 gives 2100 and is rejected. With the ROI off this always passes.
        /// </summary>
        private bool CheckTestMergeRoiEnabled() => UseMergeTestROI
                                                       ? CurrentCamera.IsHDR && MergeTestRoiW > 0
                                                                             && MergeTestRoiH > 0
                                                                             && MergeTestRoiX + MergeTestRoiW
                                                                             <= CurrentCamera.CameraXSize
                                                                             && MergeTestRoiY + MergeTestRoiH
                                                                             <= CurrentCamera.CameraYSize
                                                       : true;

        /// <summary>
        /// Falls back to the full sensor when the width or height is zero, the rectangle overflows
        /// the sensor, or the ROI is turned off. Only a valid, enabled ROI is returned as set.
        /// </summary>
        private Rectangle GetMergeTestRoi()
        {
            var xSize = CurrentCamera.CameraXSize;
            var ySize = CurrentCamera.CameraYSize;

            var defaultValue = new Rectangle(0, 0, xSize, ySize);

            if (MergeTestRoiW == 0 || MergeTestRoiH == 0)
            {
                return defaultValue;
            }

            if (MergeTestRoiX + MergeTestRoiW > xSize || MergeTestRoiY + MergeTestRoiH > ySize)
            {
                return defaultValue;
            }

            if (UseMergeTestROI)
            {
                return new Rectangle((int)MergeTestRoiX, (int)MergeTestRoiY, (int)MergeTestRoiW, (int)MergeTestRoiH);
            }

            return defaultValue;
        }

        /// <summary>
        /// Sends the fit text from the shared chart helper to MergeTestResults and targets the
        /// merge test chart.
        /// </summary>
        private double[] AddLineStatisticsToMergeTestChart(IList<double> valuesX, IList<double> valuesY, bool plot = true, bool report = true) => AddLineStatisticsToChart(valuesX, valuesY, chartMergeTest, s => MergeTestResults = s, plot, report);

        private void ChangeMergeTestPlot(bool report = true)
        {
            // Any value other than LDR or HDR plots merged averages.
            Func<MergeFrameStatistics, double> GetAvgFunc()
            {
                switch (MergeTestPlotDataType)
                {
                    case FinalDataType.LDR:
                        return GetMergeTestLow;
                    case FinalDataType.HDR:
                        return GetMergeTestHigh;
                    default:
                        return GetMergeTestMerged;
                }
            }

            var maxValue = double.MinValue;
            var minValue = double.MaxValue;
            ClearMergeTestPlot();
            var getAvg = GetAvgFunc();
            var check = CheckMergeTest;
            var valX = new List<double>();
            var valY = new List<double>();

            // Minimum and maximum come from every frame, including unchecked ones, so the Y range
            // stays the same when rows are toggled. Only checked frames are plotted and passed to
            // the fit.
            foreach (var item in _mergeTestFrames)
            {
                var value = getAvg(item);
                var exposure = item.Exposure;
                minValue = Math.Min(minValue, value);
                maxValue = Math.Max(maxValue, value);

                if (check(item))
                {
                    chartMergeTest.Series[0].Points.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(exposure, value));
                    valX.Add(exposure);
                    valY.Add(value);
                }
            }

            AddLineStatisticsToMergeTestChart(valX, valY, true, report);

            chartMergeTest.ChartAreas[0].AxisX.Minimum = 0;
            // The Y axis spans 90 % of the lowest to 110 % of the highest average, rounded by
            // NiceNum. For example, averages from 1000 to 5000 give bounds near 900 and 5500
            // before rounding.
            chartMergeTest.ChartAreas[0].AxisY.Minimum = NiceNum(0.9d * minValue, true);
            chartMergeTest.ChartAreas[0].AxisY.Maximum = NiceNum(1.1d * maxValue, false);
        }

        private bool StartCollectingMergeTestFrames(out double exposure0, out double exposureStep, out int numFrames)
        {
            // Chooses the LED or exposure start and step from the LED checkbox. It rejects a start
            // or step of zero or less, or fewer than three frames, and it does so before any
            // camera or UI state is changed.
            var frames = NumOfMergeTestFrames;
            var useLed = MergeTestUseLED;
            exposure0 = useLed ? MergeTestLedStart : MergeTestExposureStart;
            exposureStep = useLed ? MergeTestLedStep : MergeTestExposureStep;
            numFrames = frames;
            if (exposure0 <= 0.0)
            {
                return false;
            }
            if (exposureStep <= 0.0)
            {
                return false;
            }
            if (frames < 3)
            {
                return false;
            }

            // ScaleX16 is saved here and turned off for the test, then restored from _oldScaleX16
            // in FinishCollectingTestMergeFrames.
            _oldScaleX16 = CurrentCamera.ScaleX16;
            CurrentCamera.ScaleX16 = false;
            InvokeUi(() =>
            {
                // A new cancellation source is created for each run, so a Stop from an earlier run
                // has no effect on this one.
                _cancellationToken = new CancellationTokenSource();
                GetClosestMergeCalc(true);
                MergeTestResults = $@"Acquiring {frames} MERGE-TEST frames...";

                EnableMergeTestControls(false);
                UpdateMergeTestLedControls();
                ClearMergeTestPlot();
            });

            return true;
        }

        private void FinishCollectingTestMergeFrames()
        {
            // Clears the acquisition flag and the cancellation source, restores ScaleX16, resets
            // the progress, then unlocks the controls and recomputes the fit on the UI.
            _acquiringFrames = false;
            _cancellationToken = null;
            CurrentCamera.ScaleX16 = _oldScaleX16;
            CurrentCamera.IsFileNameExact = false;
            MergeTestProgress = 0;

            InvokeUi(() =>
                     {
                         MergeTestResults = string.Empty;
                         EnableMergeTestControls(true);
                         UpdateMergeTestStatistics();
                     });
        }

        private void EnableMergeTestControls(bool enable)
        {
            // Tabs and the listed controls follow enable, and the Stop button takes the opposite
            // state, so Stop is usable only while everything else is locked.
            tabMain.EnableTabs(enable);
            btnMergeTestStop.Enabled = !enable;

            foreach (var control in _mergeTestControls)
            {
                control.Enabled = enable;
            }
        }

        private void ClearMergeTestPlot()
        {
            // Both chart series are cleared so that no points or lines from a previous run remain.
            chartMergeTest.Series[0].Points.Clear();
            chartMergeTest.Series[1].Points.Clear();
        }

        private void UpdateMergeTestStatistics()
        {
            // Always fits the merged averages of the frames in use, whatever plot type is
            // selected. The chart is left unchanged and only the fit text is reported.
            var plotX = this._mergeTestFrames.Where(f => f.Use).Select(f => f.Exposure).ToArray();
            var plotY = this._mergeTestFrames.Where(f => f.Use).Select(f => f.AvgMerged).ToArray();

            AddLineStatisticsToMergeTestChart(plotX, plotY, false);
        }

        /// <summary>
        /// ItemCheck is raised before the check state changes, so Use is set from e.NewValue rather
        /// than from the list box. e.Index addresses _mergeTestFrames directly, which relies on
        /// both lists having the same order.
        /// </summary>
        private void MergeTestData_OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            var frames = _mergeTestFrames;

            var selectedIdx = -1;
            double[] plotX = null;
            double[] plotY = null;

            if (sender == chkListBoxMergeTestData)
            {
                selectedIdx = chkListBoxMergeTestData.SelectedIndex;
                frames[e.Index].Use = e.NewValue == CheckState.Checked;

                // Builds the exposures and the averages for the selected plot type from the frames
                // still in use, then refits the chart.
                plotX = frames.Where(f => f.Use).Select(f => f.Exposure).ToArray();

                if (MergeTestPlotDataType == FinalDataType.LDR)
                {
                    plotY = frames.Where(f => f.Use).Select(f => f.AvgLow).ToArray();
                }
                else if (FinalDataType.HDR == MergeTestPlotDataType)
                {
                    plotY = frames.Where(f => f.Use).Select(f => f.AvgHigh).ToArray();
                }
                else if (FinalDataType.Merged == MergeTestPlotDataType)
                {
                    plotY = frames.Where(f => f.Use).Select(f => f.AvgMerged).ToArray();
                }
            }

            if (plotX == null || plotY == null)
            {
                return;
            }

            AddLineStatisticsToMergeTestChart(plotX, plotY);

            ((ListBox)sender).SelectedIndex = selectedIdx;
        }

        /// <summary>
        /// InvokeOnCamera runs the collection and then the finishing step that unlocks the dialog
        /// again.
        /// </summary>
        private void AcquireMergeTestFrames_Click(object sender, EventArgs e) => InvokeOnCamera(CollectMergeTestFrames, FinishCollectingTestMergeFrames, true);

        private void MergeTestStop_Click(object sender, EventArgs e)
        {
            // Stop does nothing unless frames are being acquired, and the null check covers a run
            // that has already finished.
            if (_acquiringFrames)
            {
                _cancellationToken?.Cancel();
            }
        }

        /// <summary>
        /// Writes every frame, including unchecked ones, with no header row. The columns follow
        /// AsCsv order, and numbers are formatted in the invariant culture. A write error is traced,
        /// not shown to the user.
        /// </summary>
        private void MergeTestFramesExportResults_Click(object sender, EventArgs e)
        {
            // The default file name adds "-LED" in LED mode and a UTC timestamp that uses dashes
            // and an underscore, so it contains no colons.
            var typePart = MergeTestUseLED ? "-LED" : "";

            var zuluTime = DateTime.UtcNow;
            var time = zuluTime.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss", CultureInfo.InvariantCulture);

            var save = new SaveFileDialog
            {
                Filter = @"CSV|*.csv",
                Title = @"Export to CSV File",
                FileName = @"Merge-Test-Results" + typePart + "-" + time + @".csv"
            };

            if (save.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(save.FileName))
            {
                return;
            }

            try
            {
                File.WriteAllLines(save.FileName, _mergeTestFrames.Select(x => string.Join(",", x.AsCsv.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        #endregion Merge test

    }

    /// <summary>
    /// Raises PropertyChanged when UseLow or UseHigh is set, so bound controls can follow. The
    /// Display strings are left out of JSON and show the average ± standard deviation to one
    /// decimal place.
    /// </summary>
    public class FrameStatistics : INotifyPropertyChanged
    {
        [JsonIgnore]
        public string DisplayLow => $@"{AvgLow:0.0}{PlusMinus}{StdDevLow:0.0}";

        [JsonIgnore]
        public string DisplayHigh => $@"{AvgHigh:0.0}{PlusMinus}{StdDevHigh:0.0}";

        private bool _useLow;
        private bool _useHigh;
        private const char PlusMinus = '±';

        public bool UseLow
        {
            get
            {
                return _useLow;
            }
            set
            {
                _useLow = value;
                OnPropertyChanged();
            }
        }

        public bool UseHigh
        {
            get
            {
                return _useHigh;
            }
            set
            {
                _useHigh = value;
                OnPropertyChanged();
            }
        }

        public double Exposure { get; set; }

        public double AvgLow { get; set; }

        public double StdDevLow { get; set; }

        public double AvgHigh { get; set; }

        public double StdDevHigh { get; set; }

        /// <summary>
        /// The setters run here, so each property raises a change event, but no handler can be
        /// attached yet.
        /// </summary>
        public FrameStatistics()
        {
            UseLow = true;
            UseHigh = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Has no change notification, so a bound list does not learn that Use changed. The list box
    /// shows the low, high and merged average ± standard deviation, for example "1234.5±12.3
    /// 2345.6±8.1  1240.0±5.0".
    /// </summary>
    internal class MergeFrameStatistics
    {
        private const char PlusMinus = '±';

        [JsonIgnore]
        public string Display => $@"{AvgLow:0.0}{PlusMinus}{StdDevLow:0.0}  {AvgHigh:0.0}{PlusMinus}{StdDevHigh:0.0}" +
                                 $@"  {AvgMerged:0.0}{PlusMinus}{StdDevMerged:0.0}";

        public bool Use { get; set; }

        public double Exposure { get; set; }

        public double AvgLow { get; set; }

        public double StdDevLow { get; set; }

        public double AvgHigh { get; set; }

        public double StdDevHigh { get; set; }

        public double AvgMerged { get; set; }

        public double StdDevMerged { get; set; }

        /// <summary>
        /// Sets the column order of the CSV export. Use is not written, so unchecked frames cannot
        /// be told apart in the file.
        /// </summary>
        public object[] AsCsv => new object[] { Exposure, AvgLow, StdDevLow, AvgHigh, StdDevHigh, AvgMerged, StdDevMerged };

        public MergeFrameStatistics()
        {
            Use = true;
        }
    }
}
