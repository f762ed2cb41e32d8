/*
 * Prepares the camera for full-sensor calibration captures, grabs single frames into reusable byte
 * and 16-bit channel buffers, and waits for a camera-side frame while reporting progress and
 * honouring cancellation. Dark and flat frame statistics are fitted with lines of average level
 * against exposure, and the low and high channel fits are combined into one merge scale on a
 * background task, after which the buttons are restored on the UI thread. The same frame lists
 * feed the checked list boxes and the chart. Merge-test properties keep numeric values and their
 * text boxes in step through a shared `_updating` guard.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using ASCOM.Utilities;
using ElvoLor;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Kepler
{
  public partial class SetupDialogForm : Form, INotifyPropertyChanged
  {
    #region Logic

    /// <summary>
    /// Each `Prelude.Try` block is separate, so binning and ROI, black levels, sun levels and
    /// save/exposure settings are applied as independent groups. The buffers sized at the end are
    /// the ones `CollectSingleFrame` fills, so this must run before any capture.
    /// </summary>
    private void PrepareCollectFrame(Double exposure, Boolean light)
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
        CurrentCamera.BlackLevelLo = BlackLevelLo;
        CurrentCamera.BlackLevelHi = BlackLevelHi;
      });

      Prelude.Try(() =>
      {
        CurrentCamera.BlackSunLo = BlackSunLo;
        CurrentCamera.BlackSunHi = BlackSunHi;
      });

      Prelude.Try(() =>
      {
        CurrentCamera.IsSaveAsBin = false;
        CurrentCamera.IsSaveAsRaw = false;
        CurrentCamera.IsSaveMerged = false;
        CurrentCamera.ModeIndex = ModeIndex;
        try
        {
          // A negative gain index (for example -1 for no selection) is sent as 0. A failure here
          // is logged without stopping the remaining settings.
          CurrentCamera.LdrGainIndex = LowGainIndex >= 0 ? LowGainIndex : 0;
          CurrentCamera.HdrGainIndex = HighGainIndex >= 0 ? HighGainIndex : 0;
        }
        catch (Exception e) { LogError(e, nameof(PrepareCollectFrame)); }

        CurrentCamera.AscomControlsShutter = false;
        CurrentCamera.FramePassChannel = default(FinalDataType);

        // File naming is only set up when calibration frames are saved;
        // `CollectSingleFrame(String, Double)` follows the same condition for the file name.
        if (SaveCalibrationFrames)
        {
          CurrentCamera.IsSaveAsFits = true;
          CurrentCamera.IsSaveLdr = true;
          CurrentCamera.IsSaveHdr = true;
          CurrentCamera.FileSaveFolder = FileSaveFolder;
          CurrentCamera.IsFileNameExact = true;
        }
        else
        {
          CurrentCamera.IsSaveAsFits = false;
          CurrentCamera.IsSaveLdr = false;
          CurrentCamera.IsSaveHdr = false;
        }

        CurrentCamera.CalibrationSaveFolder = CalibrationFolder;

        CurrentCamera.SetExposureParameters(exposure, light);

        // The frame size is read back after the exposure and mode settings, because it is compared
        // with the length returned by `GetVideoFrame`.
        _frameSize = WrapperPro.ComputeFrameSize(CurrentCamera.Handle);

        // Buffers are reallocated only when the frame size changes. The two channel buffers hold
        // one `UInt16` per sensor pixel, e.g. 4000 x 3000 gives 12,000,000 elements each.
        if (_buffer == null || _buffer.Length != _frameSize)
        {
          _buffer = new Byte[_frameSize];
          Int32 size = CurrentCamera.CameraXSize * CurrentCamera.CameraYSize;
          _lgBuffer = new UInt16[size];
          _hgBuffer = new UInt16[size];
        }
      });
    }

    private Boolean CollectSingleFrame(Double exposureTimeSec)
    {
      return Prelude.Try(() =>
      {
        // The exposure is passed in nanoseconds: 0.25 s becomes 250,000,000. The cast truncates
        // any fraction.
        UInt64 elc = (UInt64)(exposureTimeSec * 1_000_000_000);

        Int32 h = CurrentCamera.Handle;

        Int32 ret = WrapperPro.SetExposureTime(h, elc, 0, false);
        ret = WrapperPro.CaptureStart(h, 1);
        // Blocks the calling thread for the exposure length (2.5 s sleeps 2500 ms) before reading,
        // so this should not run on the UI thread.
        Thread.Sleep((Int32)(exposureTimeSec * 1000));
        ret = WrapperPro.GetVideoFrame(h, _buffer, (UInt32)_frameSize, 0);
        // A short or failed read stops the capture and returns false.
        if (ret != _frameSize)
        {
          WrapperPro.CaptureStop(h);
          return false;
        }

        // Splits the raw frame into the low and high channel buffers using the camera's metadata
        // size and full sensor dimensions.
        WrapperPro.UnpackVideoFrame(CurrentCamera.MetaDataSize, _buffer, _lgBuffer, _hgBuffer, (UInt32)CurrentCamera.CameraXSize, (UInt32)CurrentCamera.CameraYSize, IsHDR,
          0, 0);

        ret = WrapperPro.CaptureStop(h);

        // Success requires both a full-length read and a `CaptureStop` result of 0. The return
        // values of `SetExposureTime` and `CaptureStart` are overwritten without being checked.
        return ret == 0;
      });
    }

    private Boolean CollectSingleFrame(String fileName, Double exposureTimeSec)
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
    /// Waits in two phases: first for the nominal exposure time while driving the progress bar,
    /// then for up to 30 s until the camera reports `ImageReady`. Cancellation is checked in both
    /// loops.
    /// </summary>
    private WaitForFrameStatus WaitForFrame(Double exposure)
    {
      Int32 expMs = (Int32)Math.Round(exposure * 1000);

      Stopwatch sw = Stopwatch.StartNew();

      while (true)
      {
        Int64 ms = sw.ElapsedMilliseconds;

        // With a zero exposure, `expMs` is 0 and the loop exits at once, so the percentage below
        // never divides by zero.
        if (ms >= expMs) { break; }

        // Progress is the share of elapsed time, e.g. 500 ms into a 2000 ms exposure gives 25.
        MergeCalcProgress = (Int32)(ms * 100 / expMs);

        if (_cancellationToken.IsCancellationRequested)
        {
          return WaitForFrameStatus.Cancel;
        }

        Thread.Sleep(10);
      }

      MergeCalcProgress = 100;

      LogMessage("Waiting for 30 sec max", nameof(WaitForFrame));

      sw.Restart();

      while (!CurrentCamera.ImageReady && sw.ElapsedMilliseconds < 30_000)
      {
        if (_cancellationToken.IsCancellationRequested)
        {
          return WaitForFrameStatus.Cancel;
        }

        Thread.Sleep(100);
      }

      if (CurrentCamera.ImageReady)
      {
        return WaitForFrameStatus.Ok;
      }

      // The message box blocks the calling thread until it is dismissed, and only then is
      // `TimeOut` returned.
      _ = System.Windows.Forms.MessageBox.Show("Timeout reading image!", "ERROR!");

      return WaitForFrameStatus.TimeOut;
    }

    #region MergeCalc

    private Double[] AddLineStatisticsToMergeCalcChart(IList<Double> valuesX, IList<Double> valuesY, Boolean plot = true, Boolean report = true)
    {
      return AddLineStatisticsToChart(valuesX, valuesY, chartMergeCalc, s => MergeCalcResults = s, plot, report);
    }

    /// <summary>
    /// Fits four lines over the frames whose Use flags are set: dark low, dark high, flat low and
    /// flat high. The scale is the flat-minus-dark difference of element 0 on the high channel
    /// divided by the same difference on the low channel. For example, low 10 - 2 = 8 and high 40 -
    /// 8 = 32 give Scale = 4.00.
    /// </summary>
    private void CalculateMergeCoefficients()
    {
      List<FrameStatistics> frames = _mergeCalcItem.DarkFrames;
      Double[] vxDLow = frames.Where(f => f.UseLow).Select(f => f.Exposure).ToArray();
      Double[] vyDLow = frames.Where(f => f.UseLow).Select(f => f.AvgLow).ToArray();
      Double[] vxDHigh = frames.Where(f => f.UseHigh).Select(f => f.Exposure).ToArray();
      Double[] vyDHigh = frames.Where(f => f.UseHigh).Select(f => f.AvgHigh).ToArray();
      // Plot and report are off, so these fits neither draw on the chart nor overwrite
      // `MergeCalcResults`.
      Double[] lineDL = AddLineStatisticsToMergeCalcChart(vxDLow, vyDLow, false, false);
      Double[] lineDH = AddLineStatisticsToMergeCalcChart(vxDHigh, vyDHigh, false, false);
      frames = _mergeCalcItem.FlatFrames;
      Double[] vxFLow = frames.Where(f => f.UseLow).Select(f => f.Exposure).ToArray();
      Double[] vyFLow = frames.Where(f => f.UseLow).Select(f => f.AvgLow).ToArray();
      Double[] vxFHigh = frames.Where(f => f.UseHigh).Select(f => f.Exposure).ToArray();
      Double[] vyFHigh = frames.Where(f => f.UseHigh).Select(f => f.AvgHigh).ToArray();
      Double[] lineFL = AddLineStatisticsToMergeCalcChart(vxFLow, vyFLow, false, false);
      Double[] lineFH = AddLineStatisticsToMergeCalcChart(vxFHigh, vyFHigh, false, false);

      String s;

      // A failed fit or a near-zero low-channel difference (below 1e-5) leaves `Scale` and the
      // stored lines unchanged. The date and result text are still updated below.
      if (lineDL == null || lineDH == null || lineFL == null || lineFH == null)
      {
        s = "Failed to estimate the scale";
      }
      else
      {
        Double dlSlope = lineFL[0] - lineDL[0];
        if (Math.Abs(dlSlope) < 0.00001)
        {
          s = "Failed to estimate the scale";
        }
        else
        {
          Double scale = (lineFH[0] - lineDH[0]) / dlSlope;

          s = $"Scale = {scale:0.00}";
          _mergeCalcItem.Scale = scale;
          // Copies only the first two elements of each fit, so the target arrays must already hold
          // at least two.
          Array.Copy(lineDL, _mergeCalcItem.LineDarkLow, 2);
          Array.Copy(lineDH, _mergeCalcItem.LineDarkHigh, 2);
          Array.Copy(lineFL, _mergeCalcItem.LineFlatLow, 2);
          Array.Copy(lineFH, _mergeCalcItem.LineFlatHigh, 2);
        }
      }

      _mergeCalcItem.DateTime = DateTime.Now;
      MergeCalcDate = _mergeCalcItem.DateTime.ToString("yyyy-MM-dd");
      MergeCalcResults = s;
    }

    /// <summary>
    /// Runs as the continuation of the background calculation, whether that task finished or
    /// faulted. It marshals to the UI thread to re-enable the controls that the click handler
    /// disabled.
    /// </summary>
    private void FinalizeCalculateMergeCoefficients()
    {
      InvokeUi(() =>
      {
        btnMergeCalcCalibrate.Enabled = true;
        CanCollectMergeCalc = true;
        btnMergeCalcCancelAcq.Enabled = false;
        UpdateMergeCoefficients();
        OnPropertyChanged(nameof(IsCalibrateEnabled));
      });
    }

    private void ClearCalibrationStats()
    {
      MergeCalcResults = String.Empty;
      LowFramesStats.Clear();
      HighFramesStats.Clear();
    }

    private List<FrameStatistics> GetCurrentFrames()
    {
      return CalibrationDataType == CalibrationDataType.Flat ? _mergeCalcItem.FlatFrames : _mergeCalcItem.DarkFrames;
    }

    private Func<FrameStatistics, Double> GetAvgFunc()
    {
      return PlotDataType == default(FinalDataType) ? GetLow : GetHigh;
    }

    private Func<FrameStatistics, Boolean> GetCheckFunc()
    {
      return PlotDataType == default(FinalDataType) ? CheckLow : CheckHigh;
    }

    /// <summary>
    /// Both list boxes are bound to the same frame list, so index i in each refers to the same
    /// frame. Check marks mirror `UseLow` and `UseHigh`, and the last frame is selected, or -1 when
    /// the list is empty.
    /// </summary>
    private void ChangeCalibrationTable()
    {
      ClearCalibrationStats();

      List<FrameStatistics> frames = GetCurrentFrames();

      AddRange(LowFramesStats, frames);
      AddRange(HighFramesStats, frames);

      chkListBoxLowData.DataSource = LowFramesStats;
      chkListBoxHighData.DataSource = HighFramesStats;

      for (Int32 i = 0; i < frames.Count; i++)
      {
        FrameStatistics fs = frames[i];
        chkListBoxLowData.SetItemChecked(i, fs.UseLow);
        chkListBoxHighData.SetItemChecked(i, fs.UseHigh);
      }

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
    /// Axis ranges are taken from all frames, but only frames passing the check function are
    /// plotted and fitted. Excluded points therefore still widen the axes.
    /// </summary>
    private void ChangeCalibrationPlot(Boolean report = true)
    {
      if (chartMergeCalc == null) { return; }

      Double maxX = Double.MinValue, minX = Double.MaxValue;
      Double maxY = Double.MinValue, minY = Double.MaxValue;

      ClearMergeCalibrationPlot();

      List<FrameStatistics> frames = GetCurrentFrames();

      if (frames.IsEmpty()) { return; }

      Func<FrameStatistics, Double> func = GetAvgFunc();
      Func<FrameStatistics, Boolean> check = GetCheckFunc();

      List<Double> x = new List<Double>();
      List<Double> y = new List<Double>();

      foreach (FrameStatistics fs in frames)
      {
        Double vx = fs.Exposure, vy = func(fs);

        minX = Math.Min(minX, vx);
        maxX = Math.Max(maxX, vx);
        minY = Math.Min(minY, vy);
        maxY = Math.Max(maxY, vy);

        if (check(fs))
        {
          chartMergeCalc.Series[0].Points.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(vx, vy));
          x.Add(vx);
          y.Add(vy);
        }
      }

      AddLineStatisticsToMergeCalcChart(x, y, true, report);

      // Pads the X range by 10% and snaps it to tenths: a min of 2 gives floor(18) * 0.1 = 1.8,
      // and a max of 5 gives ceil(55) * 0.1 = 5.5.
      chartMergeCalc.ChartAreas[0].AxisX.Minimum = 0.1 * Math.Floor(9 * minX);
      chartMergeCalc.ChartAreas[0].AxisX.Maximum = 0.1 * Math.Ceiling(11 * maxX);
      chartMergeCalc.ChartAreas[0].AxisY.Minimum = NiceNum(0.9 * minY, true);
      chartMergeCalc.ChartAreas[0].AxisY.Maximum = NiceNum(1.1 * maxY, false);
    }

    /// <summary>
    /// Refits one frame set's low and high lines into the caller's arrays. Nothing is copied unless
    /// both fits succeed.
    /// </summary>
    private void UpdateStatistics(List<FrameStatistics> frames, Double[] lineLow, Double[] lineHigh)
    {
      Double[] vxDLow = frames.Where(f => f.UseLow).Select(f => f.Exposure).ToArray();
      Double[] vyDLow = frames.Where(f => f.UseLow).Select(f => f.AvgLow).ToArray();
      Double[] vxDHigh = frames.Where(f => f.UseHigh).Select(f => f.Exposure).ToArray();
      Double[] vyDHigh = frames.Where(f => f.UseHigh).Select(f => f.AvgHigh).ToArray();
      Double[] lineL = AddLineStatisticsToMergeCalcChart(vxDLow, vyDLow, false, false);
      Double[] lineH = AddLineStatisticsToMergeCalcChart(vxDHigh, vyDHigh, false, false);
      if (lineL == null || lineH == null) { return; }
      Array.Copy(lineL, lineLow, 2);
      Array.Copy(lineH, lineHigh, 2);
    }

    private void UpdateMergeCalcRoiControls()
    {
      txtMergeCalcRoiX.Enabled =
        txtMergeCalcRoiY.Enabled =
        txtMergeCalcRoiW.Enabled =
        txtMergeCalcRoiH.Enabled = UseMergeCalcROI;
    }

    /// <summary>
    /// Collection needs more than two frames, a start that is not negative, a positive step (LED or
    /// exposure, depending on the mode) and a valid ROI.
    /// </summary>
    private void UpdateMergeCalcCollectFrames()
    {
      Boolean can = false;

      if (NumOfMergeCalcFrames > 2)
      {
        if (MergeCalcUseLED)
        {
          can = MergeCalcLedStart >= 0 && MergeCalcLedStep > 0 && CheckCalcCollectRoiEnabled();
        }
        else if (MergeCalcExposureStart >= 0 && MergeCalcExposureStep > 0)
        {
          can = CheckCalcCollectRoiEnabled();
        }
      }

      CanCollectMergeCalc = can;
    }

    private Boolean CheckCalcCollectRoiEnabled()
    {
      // With the ROI enabled, the camera must be HDR and the ROI must be non-empty and fit inside
      // the sensor. For example, X = 3900 and W = 200 fails on a 4000-pixel-wide sensor. With the
      // ROI disabled, this always passes.
      return UseMergeCalcROI ?
        CurrentCamera.IsHDR && MergeCalcRoiW > 0 && MergeCalcRoiH > 0 && MergeCalcRoiX + MergeCalcRoiW <= CurrentCamera.CameraXSize && MergeCalcRoiY + MergeCalcRoiH <= CurrentCamera.CameraYSize :
        true;
    }

    private void OnCalculateMergeCoefficients_Click(Object sender, EventArgs e)
    {
      if (!IsCalibrateEnabled) { return; }

      btnMergeCalcCalibrate.Enabled = false;
      btnMergeCalcCancelAcq.Enabled = true;
      CanCollectMergeCalc = false;

      // The calculation runs on a thread-pool task. The UI is locked here and unlocked by
      // `FinalizeCalculateMergeCoefficients`.
      _ = Task.Factory.StartNew(CalculateMergeCoefficients).ContinueWith(t => FinalizeCalculateMergeCoefficients());
    }

    private void MergeCalcAcquireFrames_Click(Object sender, EventArgs e)
    {
      InvokeOnCamera(MergeCalcCollectFrames, FinishMergeCalcCollectingFrames);
    }

    #endregion MergeCalc

    #region CancelAcq

    private void OnCancelMergeCalcAcq_Click(Object sender, EventArgs e)
    {
      // A cancel click is ignored unless an acquisition is in progress. `WaitForFrame` then sees
      // the cancellation and returns `Cancel`.
      if (!_acquiringFrames) { return; }

      _cancellationToken?.Cancel();
    }

    #endregion CancelAcq

    #endregion Logic

    #region MergeTest

    #region Properties

    public UInt32 MergeTestRoiX { get => _mergeTestRoiX; set { SetProperty(ref _mergeTestRoiX, value); UpdateMergeTestCollectFrames(); } }
    public UInt32 MergeTestRoiY { get => _mergeTestRoiY; set { SetProperty(ref _mergeTestRoiY, value); UpdateMergeTestCollectFrames(); } }
    public UInt32 MergeTestRoiW { get => _mergeTestRoiW; set { SetProperty(ref _mergeTestRoiW, value); UpdateMergeTestCollectFrames(); } }
    public UInt32 MergeTestRoiH { get => _mergeTestRoiH; set { SetProperty(ref _mergeTestRoiH, value); UpdateMergeTestCollectFrames(); } }

    public Boolean UseMergeTestROI
    {
      get => _useMergeTestRoi;
      set
      {
        SetProperty(ref _useMergeTestRoi, value);
        UpdateMergeTestRoiControls();
        UpdateMergeTestCollectFrames();
      }
    }

    public Boolean CanCollectMergeTest { get => _canCollectMergeTest; set => SetProperty(ref _canCollectMergeTest, value); }
    /// <summary>
    /// Write-only. Values are marshalled to the progress bar on the UI thread, so background loops
    /// can set it directly.
    /// </summary>
    private Int32 MergeTestProgress { set => InvokeUi(() => progressMergeTest.Value = value); }

    public Double MergeTestExposureStart
    {
      get => _mergeTestExposureStart;
      set
      {
        // The numeric and text properties update each other. The shared `_updating` flag stops the
        // loop: typing "1.5" sets the number, which rewrites the text, whose setter parses again.
        // That nested number set then returns at once because `_updating` is true.
        if (!_updating && SetProperty(ref _mergeTestExposureStart, value))
        {
          _updating = true;
          MergeTestExposureStartText = value.ToString();
          _updating = false;
        }
      }
    }

    public Double MergeTestExposureStep
    {
      get => _mergeTestExposureStep;
      set
      {
        if (!_updating && SetProperty(ref _mergeTestExposureStep, value))
        {
          _updating = true;
          MergeTestExposureStepText = value.ToString();
          _updating = false;
        }
      }
    }

    public String MergeTestExposureStartText
    {
      get => _mergeTestExposureStartText;
      set
      {
        _ = SetProperty(ref _mergeTestExposureStartText, value);
        // Text that fails to parse or is negative is kept for display, but the numeric value stays
        // unchanged.
        if (Double.TryParse(value, out Double d) && d >= 0) { MergeTestExposureStart = d; }
      }
    }

    public String MergeTestExposureStepText
    {
      get => _mergeTestExposureStepText;
      set
      {
        _ = SetProperty(ref _mergeTestExposureStepText, value);
        if (Double.TryParse(value, out Double d) && d >= 0) { MergeTestExposureStep = d; }
      }
    }

    public Int32 NumOfMergeTestFrames { get => _numOfMergeTestFrames; set => SetProperty(ref _numOfMergeTestFrames, value); }
    /// <summary>
    /// Marshalled to the UI thread so that background work can post results.
    /// </summary>
    public String MergeTestResults { get => _mergeTestResults; set => InvokeUi(() => SetProperty(ref _mergeTestResults, value)); }

    public Int32 SelectedMergeTestFramesStatsIndex
    {
      get => _selectedMergeTestFramesStatsIndex;
      set
      {
        if (!SetProperty(ref _selectedMergeTestFramesStatsIndex, value)) { return; }
        // An index beyond the list is shown as no selection (-1) instead of being passed to the
        // list box.
        chkListBoxMergeTestData.SelectedIndex = value < MergeTestFramesStats.Count ? value : -1;
      }
    }

    public FinalDataType MergeTestPlotDataType
    {
      get => _plotMergeTestDataType;
      set
      {
        if (!SetProperty(ref _plotMergeTestDataType, value)) { return; }
        ChangeMergeTestPlot();
      }
    }

    public Boolean MergeTestUseLED
    {
      get => _mergeTestUseLED;
      set
      {
        _ = SetProperty(ref _mergeTestUseLED, value);
        UpdateMergeTestLedControls();
      }
    }

    private void UpdateMergeTestLedControls()
    {
      // The LED start and step inputs and their labels are shown only in LED mode.
      txtMergeTestLedStart.Visible = lblMergeTestLedStart.Visible = txtMergeTestLedStep.Visible = lblMergeTestLedStep.Visible = MergeTestUseLED;
    }

    public String MergeTestLedStartText
    {
      get => _mergeTestLedStartText;
      set
      {
        SetProperty(ref _mergeTestLedStartText, value);
        if (Double.TryParse(value, out Double d) && d >= 0) { MergeTestLedStart = d; }
      }
    }

    public String MergeTestLedStepText
    {
      get => _mergeTestLedStepText;
      set
      {
        SetProperty(ref _mergeTestLedStepText, value);
        if (Double.TryParse(value, out Double d) && d >= 0) { MergeTestLedStep = d; }
      }
    }

    /// <summary>
    /// `_updating` is the same flag the exposure properties use, so only one text/number sync can
    /// run at a time.
    /// </summary>
    public Double MergeTestLedStart
    {
      get => _mergeTestLedStart;
      set
      {
        if (!_updating && SetProperty(ref _mergeTestLedStart, value))
        {
          _updating = true;
          MergeTestLedStartText = value.ToString();
          _updating = false;
        }
      }
    }

    public Double MergeTestLedStep
    {
      get => _mergeTestLedStep;
      set
      {
        if (!_updating && SetProperty(ref _mergeTestLedStep, value))
        {
          _updating = true;
          MergeTestLedStepText = value.ToString();
          _updating = false;
        }
      }
    }

    #endregion Properties

    #endregion MergeTest
  }
}
