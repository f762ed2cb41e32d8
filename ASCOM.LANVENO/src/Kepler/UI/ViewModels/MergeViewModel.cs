/*
 * Holds the merge threshold, gain ratio and offset shown in a tab and moves them between the
 * camera and the UI. UpdateFromCamera reads the camera values. Choosing a MergeCoefficients source
 * recomputes Ratio and Offset from NV data, an ASCOM calibration item, or a saved manual item
 * matched by temperature, mode and gain indexes. UpdateToCamera writes the threshold and then, if
 * the ratio is positive, writes the coefficients and stores them as a manual item.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    // ReSharper disable once InconsistentNaming
    public class MergeViewModel : TabViewModelBase
    {
        private uint _threshold;
        private double _ratio;
        private double _offset;
        private Visibility _notValidCalibrationVisibility;
        private MergeCoefficientsType _mergeCoefficients;

        /// <summary>
        /// Gets or sets the threshold in e-/s
        /// </summary>
        public uint Threshold
        {
            get => _threshold;
            set => SetProperty(ref _threshold, value);
        }

        /// <summary>
        /// Gets or sets visibility for warning not valid calibration
        /// </summary>
        public Visibility NotValidCalibrationVisibility
        {
            get => _notValidCalibrationVisibility;
            set => SetProperty(ref _notValidCalibrationVisibility, value);
        }

        /// <summary>
        /// Gets or sets the merge coefficients
        /// </summary>
        public MergeCoefficientsType MergeCoefficients
        {
            get => _mergeCoefficients;
            set
            {
                SetProperty(ref _mergeCoefficients, value);
                // This runs on every assignment, even of an unchanged value, so Ratio and Offset
                // are always recomputed from the selected source and any edits to them are
                // overwritten.
                UpdateMergeCoefficients();
            }
        }

        /// <summary>
        /// Gets or sets the Ratio (low/high)
        /// </summary>
        public double Ratio
        {
            get => _ratio;
            set => SetProperty(ref _ratio, value);
        }

        /// <summary>
        /// Gets or sets the Offset 
        /// </summary>
        public double Offset
        {
            get => _offset;
            set => SetProperty(ref _offset, value);
        }

        /// <summary>
        /// Creates an instance of ViewModel
        /// </summary>
        public MergeViewModel(Camera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera,
            parentModel)
        {
        }

        /// <inheritdoc />
        public override void UpdateFromCamera()
        {
            // recalculate using current Mode, Gains or Temperature
            NotValidCalibrationVisibility = Visibility.Hidden;

            Threshold = CurrentCamera.MergeThreshold;
            // Threshold is unsigned, so only 0 reaches this default of 3800.
            if (Threshold <= 0)
                Threshold = 3800;

            Ratio = CurrentCamera.ManualMergeGainRatio;
            Offset = CurrentCamera.ManualMergeOffset;
            // This is set last because its setter replaces the Ratio and Offset just read from the
            // camera with values from the selected source.
            MergeCoefficients = CurrentCamera.MergeCoefficientsType;
        }

        /// <inheritdoc />
        public override void UpdateToCamera()
        {
            Prelude.Try(() =>
            {
                var threshold = Threshold;
                // Only the upper bound needs checking because the value is unsigned. An
                // out-of-range threshold is reported and not written, but the coefficient update
                // below still runs.
                if (threshold > CurrentCamera.MaxMergeThreshold)
                {
                    MessageBox.Show(
                        string.Format("Merge Threshold is not in a valid range [0-{0}]!",
                            CurrentCamera.MaxMergeThreshold), "ERROR",
                        MessageBoxButton.OK);
                    return;
                }

                CurrentCamera.MergeThreshold = threshold;
            }, nameof(UpdateToCamera), "Merge Threshold");

            // Manual coefficients count as valid only with a positive ratio; otherwise neither the
            // type nor the coefficients are written, and no message is shown.
            var (ratio, offset, valid) = GetManualMergeCoefficients();
            // validate user input
            if (!valid)
                return;

            Prelude.Try(() =>
            {
                CurrentCamera.MergeCoefficientsType = MergeCoefficients;
                CurrentCamera.ManualMergeGainRatio = ratio;
                CurrentCamera.ManualMergeOffset = offset;
                // Records the entered coefficients keyed by the current temperature, mode and gain
                // indexes, which a later UseDialog lookup in GetMergeScales searches by.
                var manualMergeItem = new ManualMergeCalcItem
                {
                    Temperature = CurrentCamera.CCDTemperature,
                    Scale = ratio,
                    Offset = offset,
                    ModeIndex = CurrentCamera.ModeIndex,
                    LowGainIndex = CurrentCamera.LdrGainIndex,
                    HighGainIndex = CurrentCamera.HdrGainIndex
                };

                Calibrations.AddOrReplace(CurrentCamera.Calibrations.ManualMergeItems, manualMergeItem);
            }, nameof(UpdateToCamera), "Pass merge coefficients");
        }

        /// <summary>
        /// Updates ratio and offset for the selected merge coefficients
        /// </summary>
        private void UpdateMergeCoefficients()
        {
            // An exposure duration of 0 reduces the dark lines to their intercepts, and the dark
            // values are discarded here anyway.
            var (r, o, _, _, valid) =
                GetMergeScales(0, MergeCoefficients);

            // With no valid source data, Ratio and Offset fall back to 1 and 0 and the warning is
            // shown.
            NotValidCalibrationVisibility = valid ? Visibility.Hidden : Visibility.Visible;

            Ratio = r;
            Offset = o;
        }

        private (double, double, bool) GetManualMergeCoefficients()
        {
            return (Ratio, Offset, Ratio > 0);
        }

        /// <summary>
        /// Gets the merge coefficients
        /// </summary>
        /// <param name="exposureDurationSec">exposure duration in seconds</param>
        /// <param name="mergeType">type of merge</param>
        private (double GainRatio, double NvOffset, double LowAvgDark, double HighAvgDark, bool) GetMergeScales(
            double exposureDurationSec, MergeCoefficientsType mergeType)
        {
            // These defaults are returned whenever the selected source has no usable data.
            double mergeScale = 1, nvOffset = 0, lowAvgDark = 0, highAvgDark = 0;
            bool valid = false;

            // Temperature comes from the camera, but mode and gain indexes come from the parent
            // view model, so the lookup follows the UI selection.
            var currentTemperature = CurrentCamera.CCDTemperature;
            var modeIndex = ParentModel.ModeIndex;
            var lowGainIndex = ParentModel.LowGainIndex;
            var highGainIndex = ParentModel.HighGainIndex;

            switch (mergeType)
            {
                case MergeCoefficientsType.UseNvData:
                    (mergeScale, nvOffset, valid) = CurrentCamera.GetNvGainOffset(lowGainIndex,
                        highGainIndex);
                    break;

                case MergeCoefficientsType.UseAscomCalibration:
                    var mergeCalcItem = Calibrations.Find<MergeCalcItem>(CurrentCamera.Calibrations.MergeCalcItems,
                        currentTemperature, modeIndex, lowGainIndex, highGainIndex);

                    // A missing item or a scale of 1 or less leaves the defaults in place with
                    // valid false.
                    if (mergeCalcItem?.Scale > 1)
                    {
                        var lowAvgLine = mergeCalcItem.LineDarkLow;
                        var highAvgLine = mergeCalcItem.LineDarkHigh;

                        // Each dark line is slope then intercept: a line of [2, 100] at 10 s gives
                        // 2 * 10 + 100 = 120.
                        lowAvgDark = lowAvgLine[0] * exposureDurationSec + lowAvgLine[1];
                        highAvgDark = highAvgLine[0] * exposureDurationSec + highAvgLine[1];

                        mergeScale = mergeCalcItem.Scale;
                        // Scale 4, low dark 100 and high dark 120 give an offset of 120 - 4 * 100
                        // = -280.
                        nvOffset = highAvgDark - mergeCalcItem.Scale * lowAvgDark;
                        valid = true;
                    }

                    break;

                case MergeCoefficientsType.UseDialog:
                    var item = Calibrations.Find<ManualMergeCalcItem>(
                        CurrentCamera.Calibrations.ManualMergeItems,
                        currentTemperature, modeIndex, lowGainIndex, highGainIndex);

                    // Manual items also need a scale above 1, so a saved ratio between 0 and 1
                    // passes UpdateToCamera's check but is reported not valid here.
                    if (item?.Scale > 1)
                    {
                        valid = true;
                        nvOffset = item.Offset;
                        mergeScale = item.Scale;
                    }

                    break;
                default:
                    // Any other enum value throws, and because the MergeCoefficients setter calls
                    // this method, that setter throws as well.
                    throw new ArgumentOutOfRangeException(nameof(mergeType), $"passed value '{mergeType}'");
            }

            return (mergeScale, nvOffset, lowAvgDark, highAvgDark, valid);
        }
    }
}
