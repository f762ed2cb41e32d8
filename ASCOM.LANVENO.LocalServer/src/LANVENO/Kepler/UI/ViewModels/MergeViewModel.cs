/*
 * Edits how a Kepler camera merges its low- and high-gain readouts, through a threshold, a gain
 * ratio and an offset. Each property setter forwards a changed value to the camera through
 * PushDialogChangeToCamera. UpdateFromCamera fills the fields from the camera. UpdateToCamera
 * writes them back and stores the ratio and offset as a manual merge item. Picking a coefficient
 * source recomputes Ratio and Offset from NV parameters, calibration items or stored user values,
 * and shows a warning when that source gives nothing valid.
 */
using System;
using System.Windows;
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels;

public class MergeViewModel : TabViewModelBase
{
	private uint _threshold;

	private double _ratio;

	private double _offset;

	private Visibility _notValidCalibrationVisibility;

	private MergeCoefficientsType _mergeCoefficients;

	public uint Threshold
	{
		get { return _threshold; }
		set
		{
			// A value above MaxMergeThreshold stays in the field but is not sent; UpdateToCamera
			// later rejects it with a message.
			if (SetProperty(ref _threshold, value)) PushDialogChangeToCamera(delegate()
			{
				if (value <= CurrentCamera.MaxMergeThreshold) CurrentCamera.MergeThreshold = value;
			});
		}
	}

	public Visibility NotValidCalibrationVisibility
	{
		get { return _notValidCalibrationVisibility; }
		set { SetProperty(ref _notValidCalibrationVisibility, value); }
	}

	public MergeCoefficientsType MergeCoefficients
	{
		get { return _mergeCoefficients; }
		set
		{
			if (!SetProperty(ref _mergeCoefficients, value)) return;
			// Ratio and Offset are recomputed first, so their setters push the new source's values
			// before the type itself is pushed.
			UpdateMergeCoefficients();
			PushDialogChangeToCamera(delegate { CurrentCamera.MergeCoefficientsType = value; });
		}
	}

	public double Ratio
	{
		get { return _ratio; }
		set
		{
			// A ratio of zero or below is still shown but is not sent to the camera.
			if (SetProperty(ref _ratio, value)) PushDialogChangeToCamera(delegate { if (value > 0.0) CurrentCamera.ManualMergeGainRatio = value; });
		}
	}

	public double Offset
	{
		get { return _offset; }
		set { if (SetProperty(ref _offset, value)) PushDialogChangeToCamera(delegate { CurrentCamera.ManualMergeOffset = value; }); }
	}

	public MergeViewModel(KeplerCamera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera, parentModel)
	{
	}

	public override void UpdateFromCamera()
	{
		// This is reset here because the MergeCoefficients setter shows the warning again only if
		// the type actually changes and the new source is invalid.
		NotValidCalibrationVisibility = Visibility.Hidden;
		Threshold = CurrentCamera.MergeThreshold;
		// The threshold is a uint, so this catches only 0, which becomes 3800 and is pushed back
		// through the setter.
		if (Threshold <= 0U) Threshold = 3800U;
		Ratio = CurrentCamera.ManualMergeGainRatio;
		Offset = CurrentCamera.ManualMergeOffset;
		// When the type changes, this runs UpdateMergeCoefficients, which overwrites the Ratio and
		// Offset values just read.
		MergeCoefficients = CurrentCamera.MergeCoefficientsType;
	}
	public override void UpdateToCamera()
	{
		Prelude.Try(delegate
			{
				var thr = Threshold;
				if (thr > CurrentCamera.MaxMergeThreshold)
				{
					MessageBox.Show(
						$"Merge Threshold is not in a valid range [0-{CurrentCamera.MaxMergeThreshold}]!", "ERROR",
						MessageBoxButton.OK);
					// This return leaves only the delegate, so the coefficient step below still
					// runs.
					return;
				}

				CurrentCamera.MergeThreshold = thr;
			}, nameof(UpdateToCamera), "Merge Threshold");

		var (ratio, offset, isValid) = GetManualMergeCoefficients();
		// No coefficients are written when Ratio is not positive.
		if (!isValid) return;

		Prelude.Try(delegate
			{
				CurrentCamera.MergeCoefficientsType = MergeCoefficients;
				CurrentCamera.ManualMergeGainRatio = ratio;
				CurrentCamera.ManualMergeOffset = offset;
				KeplerManualMergeCalcItem manualMerge = new KeplerManualMergeCalcItem
				{
					Temperature = CurrentCamera.CCDTemperature,
					Scale = ratio,
					Offset = offset,
					ModeIndex = CurrentCamera.ModeIndex,
					LowGainIndex = CurrentCamera.LdrGainIndex,
					HighGainIndex = CurrentCamera.HdrGainIndex
				};
				// GetMergeScales looks up this item for the UserDefined source.
				CurrentCamera.Calibrations.ManualMergeItems.AddOrReplace(manualMerge);
			}, nameof(UpdateToCamera), "Pass merge coefficients");
	}
	private void UpdateMergeCoefficients()
	{
		// An exposure of 0 reduces each dark line to its intercept, so offset becomes
		// LineDarkHigh[1] - Scale * LineDarkLow[1].
		var (ratio, offset, _, _, isValid) = GetMergeScales(0.0, MergeCoefficients);
		NotValidCalibrationVisibility = isValid ? Visibility.Hidden : Visibility.Visible;
		Ratio = ratio;
		Offset = offset;
	}

	private (double ratio, double offset, bool valid) GetManualMergeCoefficients()
	{
		double ratio = Ratio;
		double offset = Offset;
		// The coefficients count as valid only when the ratio is positive; the offset may be any
		// value.
		return (ratio, offset, ratio > 0.0);
	}

	/// <summary>
	/// Returns ratio 1.0, offset 0, zero darks and valid false when the chosen source gives nothing
	/// usable.
	/// </summary>
	private (double hdrScale, double offset, double darkLow, double darkHigh, bool valid) GetMergeScales(
		double exposureDurationSec, MergeCoefficientsType mergeType)
	{
		double ratio = 1.0;
		double offset = 0;
		double darkHigh = 0;
		double darkLow = 0;
		bool isValid = false;
		double temperature = CurrentCamera.CCDTemperature;

		// The gain indices come from the parent dialog's current selection, while the temperature
		// comes from the camera.
		int modeIndex = ParentModel.ModeIndex;
		int lowGainIndex = ParentModel.LowGainIndex;
		int highGainIndex = ParentModel.HighGainIndex;
		switch (mergeType)
		{
			case MergeCoefficientsType.FromCameraNvParameters:
			{
				(ratio, offset, isValid) = CurrentCamera.GetNvGainOffset(lowGainIndex, highGainIndex);
			}
				break;
			case MergeCoefficientsType.Calibrated:
			{
				KeplerMergeCalcItem mergeItem = KeplerCalibrations.Find(
					CurrentCamera.Calibrations.MergeCalcItems, temperature,
					modeIndex, lowGainIndex, highGainIndex);

				// Scale must exceed 1. A missing entry or one with a smaller Scale keeps the
				// defaults and leaves valid false.
				if (mergeItem != null && mergeItem.Scale > 1.0)
				{
					double[] lineDarkLow = mergeItem.LineDarkLow;
					double[] lineDarkHigh = mergeItem.LineDarkHigh;
					// Each dark line holds a slope and an intercept per exposure second; for
					// example, [2, 5] at 10 s gives 25.
					darkLow = lineDarkLow[0] * exposureDurationSec + lineDarkLow[1];
					darkHigh = lineDarkHigh[0] * exposureDurationSec + lineDarkHigh[1];
					ratio = mergeItem.Scale;
					// E.g. darkHigh 101, Scale 16, darkLow 5 gives offset 21.
					offset = darkHigh - mergeItem.Scale * darkLow;
					isValid = true;
				}
			}
				break;
			case MergeCoefficientsType.UserDefined:
			{
				KeplerManualMergeCalcItem userItem = KeplerCalibrations.Find(
					CurrentCamera.Calibrations.ManualMergeItems, temperature,
					modeIndex, lowGainIndex, highGainIndex);

				// The same rule applies here: the user item must exist and have a Scale above 1.
				if (userItem is { Scale: > 1.0 })
				{
					double scale = userItem.Scale;
					double offs = userItem.Offset;
					isValid = true;
					offset = offs;
					ratio = scale;
				}
			}
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(mergeType), $"passed value '{mergeType}'");
		}

		return (ratio, offset, darkLow, darkHigh, isValid);
	}
}
