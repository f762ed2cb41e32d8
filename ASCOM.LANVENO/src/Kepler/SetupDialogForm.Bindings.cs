/*
 * Part of the setup dialog that connects WinForms controls to the form's own notifying properties
 * and computes the calibration statistics shown in its charts and lists. SetProperty and
 * OnPropertyChanged raise change notifications, and the BindProperty and AddRadioCheckedBinding
 * helpers bind controls to those properties. GetFrameStats measures mean and spread over a frame
 * region, and AddLineStatisticsToChart fits a straight line through per-exposure averages. The
 * merge-calibration check lists feed that line fit, and LoadCalibrations picks the merge item that
 * matches the camera's temperature, mode and gains. The remaining handlers read camera defaults,
 * open log locations and choose the calibration folder.
 */
using ASCOM.Utilities;
using FitsUtilities;
using ASCOM.LANVENO.Kepler.LanvenoServer;
using LANVENO.Server.Contracts;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using MessageBox = System.Windows.Forms.MessageBox;
using Rectangle = System.Drawing.Rectangle;
using WWin = System.Windows;


namespace ASCOM.LANVENO.Kepler
{
    public partial class SetupDialogForm : Form, INotifyPropertyChanged
    {
        /// <summary>
        /// Stores a new value and reports whether it changed. Equal values return false with no
        /// notification. Otherwise the field is updated, PropertyChanged is raised, and the
        /// optional delegate gets the old and new values. Only after that is the old value
        /// disposed, if asked, so handlers still see a live object. CallerMemberName fills the
        /// name, so only an explicit null throws; an empty name passes.
        /// </summary>
        private bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = "", bool disposeOldValue = false, RaisePropertyChangedDelegate<T> raiseChangedDelegate = null)
        {
            if (propertyName == null) throw new ArgumentException(nameof(propertyName));
            if (Equals(field, newValue)) return false;

            T oldValue = field;
            field = newValue;
            OnPropertyChanged(propertyName);
            raiseChangedDelegate?.Invoke(oldValue, newValue);

            if (disposeOldValue)
                (oldValue as IDisposable)?.Dispose();

            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Bindings created by BindProperty listen to this event, so every property the
            // controls show must be raised through here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Binds a control property to a property of this form. Formatting is off and the form is
        /// updated on each change of the control property. A null control or a blank name is traced
        /// and skipped rather than thrown.
        /// </summary>
        private void BindProperty<T>(T control, string ctrlProperty, string dstProperty) where T : IBindableComponent
        {
            if (control == null)
            {
                Trace.TraceError($"Control is null");
                return;
            }

            if (String.IsNullOrWhiteSpace(ctrlProperty) || String.IsNullOrWhiteSpace(dstProperty))
            {
                Trace.TraceError($"Failed to get property '{ctrlProperty}'/'{dstProperty}'");
                return;
            }

            control.DataBindings.Add(ctrlProperty, this, dstProperty, false, DataSourceUpdateMode.OnPropertyChanged);
        }

        private void BindProperty<T1, T2>(T1 control, Expression<Func<T1, T2>> srcProperty, string dstProperty)
            where T1 : IBindableComponent
        {
            // Only a plain member access such as c => c.Text yields a name. Any other expression
            // gives null, which the overload above logs and ignores.
            BindProperty(control, (srcProperty.Body as MemberExpression)?.Member.Name, dstProperty);
        }

        private void BindProperty<T1, T2, T3>(T1 control, Expression<Func<T1, T2>> srcProperty, Expression<Func<T3>> dstProperty)
            where T1 : IBindableComponent
        {
            // Both sides are taken from member expressions, so renaming a property keeps the
            // binding in step at compile time.
            BindProperty(control, (srcProperty.Body as MemberExpression)?.Member.Name, (dstProperty.Body as MemberExpression)?.Member.Name);
        }

        private void AddRadioCheckedBinding<T1, T2>(IBindableComponent radio, object dataSource, Expression<Func<T2>> srcProperty, T1 trueValue)
        {
            string dstProperty = (srcProperty.Body as MemberExpression)?.Member.Name;
            // A lambda that is not a member access is dropped without a trace message, unlike
            // BindProperty.
            if (String.IsNullOrWhiteSpace(dstProperty)) return;
            AddRadioCheckedBinding(radio, dataSource, dstProperty, trueValue);
        }

        /// <summary>
        /// Ties one radio button to a multi-valued source property. Format shows the button as
        /// checked only when the source equals trueValue. Parse writes trueValue back when the
        /// button becomes checked. Example: with trueValue = Mode.B, a source of Mode.A unchecks
        /// the button, and clicking it sets the source to Mode.B.
        /// </summary>
        private void AddRadioCheckedBinding<T1>(IBindableComponent radio, object dataSource, string dataMember, T1 trueValue)
        {
            var b = new Binding("Checked", dataSource, dataMember, true, DataSourceUpdateMode.OnPropertyChanged);
            b.Parse += (s, a) => { if ((bool)a.Value) a.Value = trueValue; };
            b.Format += (s, a) => { a.Value = ((T1)a.Value).Equals(trueValue); };
            radio.DataBindings.Add(b);
        }

        private static string FormatStatistics(double avg, double stdDev)
        {
            // The ".0" format gives one decimal with no leading zero, so avg 1234.56 and stdDev
            // 0.44 yield "1234.6±.4".
            return $"{avg:.0}{'±'}{stdDev:.0}";
        }

        private static double NiceNum(double x, bool lower)
        {
            // Rounds down or up to a multiple of ten, e.g. 37 gives 30 when lower and 40
            // otherwise, for use as axis bounds.
            return 10.0 * (lower ? Math.Floor(x * 0.1) : Math.Ceiling(x * 0.1));
        }

        private void MergeCalData_OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // The list of frames comes from the dark set unless the calibration type is Flat.
            var data = _mergeCalcItem.DarkFrames;

            if (CalibrationDataType.Flat == CalibrationDataType)
            {
                data = _mergeCalcItem.FlatFrames;
            }

            int selected = -1;
            double[] valuesX = null, valuesZ = null;

            if (sender == chkListBoxLowData)
            {
                selected = chkListBoxLowData.SelectedIndex;

                // ItemCheck fires before the check state changes, so NewValue is used rather than
                // the list's current state.
                data[e.Index].UseLow = e.NewValue == CheckState.Checked;

                // The fit is redrawn only when the plot shows the same gain as the list that
                // changed; otherwise only the flag is stored.
                if (FinalDataType.LDR == PlotDataType)
                {
                    valuesX = data.Where(f => f.UseLow).Select(f => f.Exposure).ToArray();
                    valuesZ = data.Where(f => f.UseLow).Select(f => f.AvgLow).ToArray();
                }
            }
            else if (sender == chkListBoxHighData)
            {
                selected = chkListBoxHighData.SelectedIndex;

                data[e.Index].UseHigh = e.NewValue == CheckState.Checked;

                if (FinalDataType.HDR == PlotDataType)
                {
                    valuesX = data.Where(f => f.UseHigh).Select(f => f.Exposure).ToArray();
                    valuesZ = data.Where(f => f.UseHigh).Select(f => f.AvgHigh).ToArray();
                }
            }

            if (valuesX == null) return;

            // Rebuilding the chart can disturb the list, so the selection saved above is put back
            // afterwards.
            AddLineStatisticsToMergeCalcChart(valuesX, valuesZ);

            ((System.Windows.Forms.ListBox) sender).SelectedIndex = selected;
        }

        /// <summary>
        /// Least-squares fit of y = a·x + m through all points with y at or above zero; negative y
        /// values are left out of every pass. It returns {a, m, R²}, or null when fewer than two
        /// points remain or every x is equal. Example: (1,2), (2,4) and (3,6) give avgX 2, avgY 4,
        /// SumDxSqr 2 and SumRe 4, so a = 2, m = 0 and R² = 1. When plot is set, Series[1] is
        /// replaced by a segment from the smallest to the largest used x.
        /// </summary>
        private double[] AddLineStatisticsToChart(IList<double> valuesX, IList<double> valuesY, System.Windows.Forms.DataVisualization.Charting.Chart chart, Action<string> onResults = null, bool plot = true, bool report = true)
        {
            var Sx = 0d;
            var Sy = 0d;
            var SumDxSqr = 0d;
            var N = 0;

            double min = double.MaxValue;
            double max = double.MinValue;

            for (int row = 0; row < valuesX.Count; row++)
            {
                double y = valuesY[row];
                if (y < 0)
                {
                    continue;
                }

                double x = valuesX[row];
                min = Math.Min(min, x);
                max = Math.Max(max, x);

                Sx += x;
                Sy += y;
                N += 1;
            }

            if (N < 2)
            {
                if (report)
                {
                    onResults?.Invoke("Not enough points to fit a line");
                }

                return null;
            }

            double avgX = Sx / N;
            double avgY = Sy / N;

            var SumRe = 0d;
            var SumDySqr = 0d;

            for (int row = 0; row < valuesX.Count; row++)
            {
                double y = valuesY[row];
                if (y < 0)
                {
                    continue;
                }

                double dx = valuesX[row] - avgX;
                double dy = y - avgY;
                SumDxSqr += dx * dx;
                SumDySqr += dy * dy;
                SumRe += dx * (y - avgY);
            }

            // All used x values equal make the slope undefined, which leads to the "Bad
            // statistics" message.
            if (Math.Abs(SumDxSqr) > 0.0)
            {
                double a = SumRe / SumDxSqr;
                double m = avgY - a * avgX;

                // expected vs actual
                double SumSqrRe = 0.0;
                for (int row = 0; row < valuesX.Count; row++)
                {
                    double y = valuesY[row];
                    if (y < 0)
                    {
                        continue;
                    }

                    double x = valuesX[row];
                    double delta = y - (a * x + m);
                    SumSqrRe += delta * delta;
                }

                double r2 = 0.0;
                // Constant y leaves R² at 0 instead of dividing by zero.
                if (SumDySqr > 0)
                {
                    r2 = 1 - (SumSqrRe / SumDySqr);
                }

                if (plot)
                {
                    var dataLine = chart.Series[1].Points;
                    dataLine.Clear();
                    dataLine.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(min, a * min + m));
                    dataLine.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(max, a * max + m));
                }

                if (report)
                {
                    onResults?.Invoke($"a={a:0.###}, m={m:0.###}, R2={r2:0.####}");
                }

                return new double[] { a, m, r2 };
            }

            if (report)
            {
                onResults?.Invoke("Bad statistics to fit a line");
            }

            return null;
        }

        private static bool IsDefaultRoi(Rectangle rect = default)
        {
            // A default (all-zero) rectangle means "no region", and callers then measure the whole
            // frame.
            return Rectangle.Empty == rect || Rectangle.Empty.Equals(rect);
        }

        /// <summary>
        /// Mean and population standard deviation (dividing by N) of a region in a row-major frame.
        /// The index starts at the region's top-left pixel and moves down one full frame row per
        /// line. Example: region (10,5) in a 100-wide frame starts at index 5·100+10 = 510. The
        /// region must lie inside the frame.
        /// </summary>
        private static (double, double) GetFrameStats(ushort[] frame, uint frameWidth, uint frameHeight,
            Rectangle roi = default)
        {
            bool isEmptyRoi = IsDefaultRoi(roi);
            int frameROIX = isEmptyRoi ? 0 : roi.Left;
            int frameROIY = isEmptyRoi ? 0 : roi.Top;
            uint frameROIWidth = isEmptyRoi ? frameWidth : (uint)roi.Width;
            uint frameROIHeight = isEmptyRoi ? frameHeight : (uint)roi.Height;

            uint numPixels = frameROIWidth * frameROIHeight;

            // numPixels is unsigned, so this catches only a zero-sized region.
            if (numPixels <= 0)
            {
                return (0, 0);
            }

            // Compute Mean
            double avg = 0;
            long index = frameROIY * frameWidth + frameROIX;

            for (int iy = 0; iy < frameROIHeight; iy++)
            {
                for (int ix = 0; ix < frameROIWidth; ix++)
                {
                    avg += frame[index + ix];
                }

                index += frameWidth;
            }

            avg /= numPixels;

            // Compute Standard deviation
            double sum = 0;
            index = frameROIY * frameWidth + frameROIX;

            for (int iy = 0; iy < frameROIHeight; iy++)
            {
                for (int ix = 0; ix < frameROIWidth; ix++)
                {
                    double d = frame[index + ix] - avg;
                    sum += d * d;
                }

                index += frameWidth;
            }

            double stdDev = Math.Sqrt(sum / numPixels);

            return (avg, stdDev);
        }

        /// <summary>
        /// Same region walk as the single-frame overload, run over paired low- and high-gain frames
        /// in one pass. Both arrays must share the same width and layout.
        /// </summary>
        private static (double, double, double, double) GetFrameStats(ushort[] low, ushort[] high,
            uint frameWidth, uint frameHeight, Rectangle roi = default)
        {
            bool isEmptyRoi = IsDefaultRoi(roi);
            int frameROIX = isEmptyRoi ? 0 : roi.Left;
            int frameROIY = isEmptyRoi ? 0 : roi.Top;
            uint frameROIWidth = isEmptyRoi ? frameWidth : (uint) roi.Width;
            uint frameROIHeight = isEmptyRoi ? frameHeight : (uint) roi.Height;

            uint numPixels = frameROIWidth * frameROIHeight;

            if (numPixels <= 0)
            {
                return (0, 0, 0, 0);
            }

            // Compute Mean
            double avgLow = 0;
            double avgHigh = 0;

            long index = frameROIY * frameWidth + frameROIX;

            for (int iy = 0; iy < frameROIHeight; iy++)
            {
                for (int ix = 0; ix < frameROIWidth; ix++)
                {
                    avgLow += low[index + ix];
                    avgHigh += high[index + ix];
                }

                index += frameWidth;
            }

            avgLow /= numPixels;
            avgHigh /= numPixels;

            // Compute Standard deviation
            double sumLow = 0;
            double sumHigh = 0;
            index = frameROIY * frameWidth + frameROIX;

            for (int iy = 0; iy < frameROIHeight; iy++)
            {
                for (int ix = 0; ix < frameROIWidth; ix++)
                {
                    double d = low[index + ix] - avgLow;
                    sumLow += d * d;

                    d = high[index + ix] - avgHigh;
                    sumHigh += d * d;
                }

                index += frameWidth;
            }

            double stdDevLow = Math.Sqrt(sumLow / numPixels);
            double stdDevHigh = Math.Sqrt(sumHigh / numPixels);

            return (avgLow, avgHigh, stdDevLow, stdDevHigh);
        }

        /// <summary>
        /// Outlier-rejecting statistics. A first pass gets the mean and deviation of the full
        /// region. A pixel is then kept only if both its low and high values lie within acceptance
        /// standard deviations of those means. Example: acceptance 3, low mean 1000, deviation 20
        /// keeps low values from 940 to 1060. Mean and deviation are then computed over the kept
        /// pixels only.
        /// </summary>
        private static (double, double, double, double) GetFrameStats(ushort[] low, ushort[] high, uint frameWidth, uint frameHeight, double acceptance, Rectangle roi = default)
        {
            double avgLow = 0;
            double avgHigh = 0;

            // Believe outliers on an empty image!!!
            var (avgLow0, avgHigh0, stdLow0, stdHigh0) = GetFrameStats(low, high, frameWidth, frameHeight, roi);
            double stdLow1 = stdLow0;
            double stdHigh1 = stdHigh0;

            double diffLow = stdLow1 * acceptance;
            double diffHigh = stdHigh1 * acceptance;

            bool isEmptyRoi = IsDefaultRoi(roi);

            int frameROIX = isEmptyRoi ? 0 : roi.Left;
            int frameROIY = isEmptyRoi ? 0 : roi.Top;
            uint frameROIWidth = isEmptyRoi ? frameWidth : (uint) roi.Width;
            uint frameROIHeight = isEmptyRoi ? frameHeight : (uint) roi.Height;

            int numPoints = 0;

            long index = frameROIY * frameWidth + frameROIX;

            for (int iy = 0; iy < frameROIHeight; iy++)
            {
                for (int ix = 0; ix < frameROIWidth; ix++)
                {
                    ushort l = low[index + ix];
                    ushort h = high[index + ix];
                    if (Math.Abs(l - avgLow0) > diffLow || Math.Abs(h - avgHigh0) > diffHigh)
                    {
                        continue;
                    }

                    avgLow += l;
                    avgHigh += h;
                    numPoints++;
                }

                index += frameWidth;
            }

            // When fewer than 10% of the region's pixels survive, the result is (-1, -1, 0, 0).
            // Its negative averages are the kind of y value the line fit skips.
            if (numPoints < 0.1 * (frameROIWidth * frameROIHeight))
            {
                return (-1, -1, 0, 0);
            }

            avgLow /= numPoints;
            avgHigh /= numPoints;

            stdLow1 = 0;
            stdHigh1 = 0;
            index = frameROIY * frameWidth + frameROIX;

            for (int iy = 0; iy < frameROIHeight; iy++)
            {
                for (int ix = 0; ix < frameROIWidth; ix++)
                {
                    ushort l = low[index + ix];
                    ushort h = high[index + ix];
                    // This must use the same test as the first loop, or the deviation would cover
                    // a different set of pixels than the mean.
                    if (Math.Abs(l - avgLow0) > diffLow || Math.Abs(h - avgHigh0) > diffHigh)
                    {
                        continue;
                    }

                    double d = l - avgLow;
                    stdLow1 += d * d;

                    d = h - avgHigh;
                    stdHigh1 += d * d;
                }

                index += frameWidth;
            }

            stdLow1 = Math.Sqrt(stdLow1 / numPoints);
            stdHigh1 = Math.Sqrt(stdHigh1 / numPoints);

            return (avgLow, avgHigh, stdLow1, stdHigh1);
        }

        private void LoadCalibrations()
        {
            // Plots and text are cleared first so that without a camera the dialog shows empty
            // calibration data.
            ClearCalibrationStats();
            ClearMergeCalibrationPlot();

            MergeCalcDate = string.Empty;
            MergeCalcResults = string.Empty;

            if (CurrentCamera != null)
            {
                // This must run before the date is read, because it replaces _mergeCalcItem.
                GetClosestMergeCalc(false);
                GetClosestCalibration(true);
                MergeCalcDate = _mergeCalcItem.DateTime.ToString("yyyy-MM-dd");

                // The gain offsets are fetched for the current gain pair before the merge
                // coefficients are recomputed.
                CurrentCamera.GetNvGainOffset(LowGainIndex, HighGainIndex);

                UpdateMergeCoefficients();
            }

            ChangeCalibrationPlot(true);
            ChangeCalibrationTable();
            // Raised by hand because IsCalibrateEnabled has no setter that would raise it through
            // SetProperty.
            OnPropertyChanged(nameof(IsCalibrateEnabled));
        }

        /// <summary>
        /// Chooses the merge calculation item for the sensor temperature (25 °C when disconnected),
        /// mode and gain indices. A match from Calibrations.Find is used as is. If none is found,
        /// the current item is stamped with the present time. It is replaced by a fresh item when
        /// its temperature is more than 1 °C away or its mode or gains differ, and the result is
        /// then stored in the camera's list.
        /// </summary>
        private void GetClosestMergeCalc(bool exactTemp = false)
        {
            double temp = 25.0;
            if (CurrentCamera.Connected)
            {
                temp = CurrentCamera.CCDTemperature;
            }

            var mergeCalcItem = Calibrations.Find(CurrentCamera.Calibrations.MergeCalcItems, temp, ModeIndex, LowGainIndex, HighGainIndex, exactTemp);
            if (mergeCalcItem != null)
            {
                _mergeCalcItem = mergeCalcItem;
                LogMessage($"Closest merge calculation item for t={temp}oC is '{_mergeCalcItem}'", nameof(GetClosestMergeCalc));
                return;
            }

            _mergeCalcItem.DateTime = DateTime.Now;

            if (Math.Abs(_mergeCalcItem.Temperature - temp) > 1 || _mergeCalcItem.ModeIndex != ModeIndex || _mergeCalcItem.LowGainIndex != LowGainIndex || _mergeCalcItem.HighGainIndex != HighGainIndex)
            {
                _mergeCalcItem = new MergeCalcItem {Temperature = temp, ModeIndex = ModeIndex, LowGainIndex = LowGainIndex, HighGainIndex = HighGainIndex};
                LogMessage($"Closest merge calculation item for t={temp}oC is '{_mergeCalcItem}'", nameof(GetClosestMergeCalc));
            }

            Calibrations.AddOrReplace(CurrentCamera.Calibrations.MergeCalcItems, _mergeCalcItem);
        }

        private void GetClosestCalibration(bool exactTemp = false)
        {
            if (CurrentCamera.Connected)
            {
                _ = CurrentCamera.CCDTemperature;
            }
        }

        private static void DeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        private void ReadDefaults_Click(object sender, EventArgs e)
        {
            Prelude.Try(() =>
            {
                // Only the gain indices are applied here; the black levels and merge threshold
                // follow outside this block.
                var (mode, lowGain, highGain) = CurrentCamera.GetDefaults();
                LowGainIndex = lowGain;
                HighGainIndex = highGain;
            });

            UpdateDefaultBlackLevels();
            MergeThreshold = CurrentCamera.DefaultMergeThreshold;
        }

        private void UpdateDefaultBlackLevels()
        {
            Prelude.Try(() =>
            {
                BlackLevelLo = CurrentCamera.DefaultBlackLevelLow;
                BlackLevelHi = CurrentCamera.DefaultBlackLevelHigh;
            });

            // Black-sun defaults are read only for device types other than GSENSE4040.
            if ((int)ElvoLor.FPRODEVICETYPE.GSENSE4040 != (int) CurrentCamera.DeviceType)
            {
                Prelude.Try(() =>
                {
                    BlackSunLo = CurrentCamera.DefaultBlackSunLow;
                    BlackSunHi = CurrentCamera.DefaultBlackSunHigh;
                });
            }
        }

        private void OpenLogFolder_Click(object sender, EventArgs e)
        {
            string dir = Path.GetDirectoryName(CurrentCamera.LogFile.LogFileName);
            // Explorer is given the directory that holds the log file.
            Process.Start("explorer.exe", dir);
        }

        private void OpenLogFile_Click(object sender, EventArgs e)
        {
            string file = CurrentCamera.LogFile.LogFileName;
            // Passing the file path itself lets Explorer open it with its associated program.
            Process.Start("explorer.exe", file);
        }

        private void BrowseCalibrationFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = "Select a folder...",
                SelectedPath = CalibrationFolder
            })
            {
                // The folder changes only on OK, and the dialog starts at the current folder; the
                // using block disposes it either way.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    CalibrationFolder = dlg.SelectedPath;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The designer's components container is disposed only on explicit disposal, not from
            // a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
