/*
 * Holds the persisted Kepler calibration model: merge-coefficient items, manual merge items and
 * master-frame records, all keyed through a shared base class by mode index, low and high gain
 * index and temperature. The static Find and AddOrReplace helpers match items on the three indices
 * and treat temperatures closer than one degree as the same setting. KeplerCalibrationStore reads
 * and writes two indented JSON files in a caller-given folder, creating the folder on demand, and
 * falls back to empty data when a file is missing or unreadable. Loaded calibrations pass through
 * CleanUp before they are returned. The remaining classes are request, result and query shapes for
 * collecting merge data and bias/dark/flat masters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Camera.LocalServer.Kepler
{
    public class KeplerCalibrations
    {
        /// <summary>
        /// Temperature difference in degrees below which two items count as the same temperature;
        /// the test is strict less-than, so items exactly 1.0 apart are different.
        /// </summary>
        internal const double TemperatureTolerance = 1.0;

        /// <summary>
        /// Adds or replaces the calibration item in the list.
        /// </summary>
        public static void AddOrReplace<T>(List<T> list, T item) where T : KeplerCalibrationItemBase
        {
            // Finds the nearest-temperature item with the same mode and gain indices; binning,
            // width and height are not part of the match.
            var currentCoeff = Find(list, item.Temperature, item.ModeIndex, item.LowGainIndex, item.HighGainIndex);
            // Only a neighbour within tolerance is replaced. Example: with items at 20.0 and 24.5,
            // adding 25.3 picks 24.5 (delta 0.8) and removes it; adding 26.0 also picks 24.5 but
            // delta 1.5 keeps it, so both remain. At most one existing item is removed per call.
            if (currentCoeff != null && Math.Abs(item.Temperature - currentCoeff.Temperature) < TemperatureTolerance)
            {
                list.Remove(currentCoeff);
            }

            // The new item always goes to the end, so list order is insertion order, which decides
            // the result of the exact-temperature branch of Find.
            list.Add(item);
        }

        /// <summary>
        /// Find calibration item for the given settings...
        /// </summary>
        public static T Find<T>(IEnumerable<T> list, double temperature, int modeIndex, int lowGainIndex, int highGainIndex, bool exactTemp = false) where T : KeplerCalibrationItemBase
        {
            // Exact mode returns the first item in list order that matches the indices and lies
            // within tolerance, not necessarily the closest; null when none qualifies.
            if (exactTemp)
            {
                return list.FirstOrDefault(item => item.ModeIndex == modeIndex && item.LowGainIndex == lowGainIndex && item.HighGainIndex == highGainIndex &&
                           Math.Abs(item.Temperature - temperature) < TemperatureTolerance);
            }

            var items = list.Where(item =>
                item.ModeIndex == modeIndex && item.LowGainIndex == lowGainIndex && item.HighGainIndex == highGainIndex);

            // default is null for these reference types, so an empty list or no index match
            // returns null.
            T winner = default;
            var best = double.MaxValue;

            foreach (var item in items)
            {
                var delta = Math.Abs(item.Temperature - temperature);
                // The strict comparison keeps the earlier item on a tie: target 20 with items at
                // 19 and 21 returns 19. If temperature is NaN every comparison is false and the
                // last matching item wins.
                if (delta >= best) continue;

                winner = item;
                best = delta;
            }

            return winner;
        }

        /// <summary>
        /// Initialized so a new instance, or a file that omits these properties, yields empty
        /// lists.
        /// </summary>
        public List<KeplerMergeCalcItem> MergeCalcItems { get; set; } = new List<KeplerMergeCalcItem>();
        public List<KeplerManualMergeCalcItem> ManualMergeItems { get; set; } = new List<KeplerManualMergeCalcItem>();

        /// <summary>
        /// Keeps only merge items whose Scale is greater than 1.0 and drops the rest, including
        /// items left at the constructor default of 1.0; the list is rebuilt in place, so existing
        /// references to MergeCalcItems see the result. Manual merge items are untouched.
        /// </summary>
        public void CleanUp()
        {
            var itemsToRemove = MergeCalcItems.Where(item => item.Scale > 1.00).ToList();
            MergeCalcItems.Clear();
            MergeCalcItems.AddRange(itemsToRemove);
        }
    }

    /// <summary>
    /// Every method goes through EnsureFolder, so a blank folder throws ArgumentException before
    /// any file access, outside the read methods' try blocks.
    /// </summary>
    internal static class KeplerCalibrationStore
    {
        internal const string CalibrationsFileName = "KeplerCalibrations.json";
        internal const string BdfMastersDataFileName = "KeplerBdfMasters.json";

        internal static KeplerCalibrations ReadCalibrations(string folder)
        {
            var filePath = Path.Combine(EnsureFolder(folder), CalibrationsFileName);
            // A missing file yields empty calibrations without logging anything.
            if (!File.Exists(filePath)) return new KeplerCalibrations();

            try
            {
                var calibrations = JsonConvert.DeserializeObject<KeplerCalibrations>(File.ReadAllText(filePath));
                // File content "null" deserializes to null, hence the null-conditional call and
                // the fallback below. Because CleanUp runs on every read, filtered merge items are
                // gone from memory and from the file after the next write.
                calibrations?.CleanUp();
                return calibrations ?? new KeplerCalibrations();
            }
            catch (Exception ex)
            {
                // Any parse or I/O error is traced and swallowed; the caller gets empty
                // calibrations, and a later write replaces the unreadable file.
                Trace.TraceError($"ReadCalibrations(): exception reading calibrations file '{filePath}': {ex.Message}");
                return new KeplerCalibrations();
            }
        }

        internal static void WriteCalibrations(string folder, KeplerCalibrations calibrations)
        {
            // No try here, so write failures reach the caller. A null argument is written as an
            // empty calibrations object rather than the literal null.
            File.WriteAllText(Path.Combine(EnsureFolder(folder), CalibrationsFileName), JsonConvert.SerializeObject(calibrations ?? new KeplerCalibrations(), Formatting.Indented));
        }

        internal static List<KeplerMasterFrameItem> ReadMastersInfo(string folder)
        {
            var filePath = Path.Combine(EnsureFolder(folder), BdfMastersDataFileName);
            if (!File.Exists(filePath)) return new List<KeplerMasterFrameItem>();

            try
            {
                // Same pattern as ReadCalibrations: missing file, null content and read errors all
                // give an empty list.
                return JsonConvert.DeserializeObject<List<KeplerMasterFrameItem>>(File.ReadAllText(filePath)) ?? new List<KeplerMasterFrameItem>();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"ReadMastersInfo(): exception reading BDF masters file '{filePath}': {ex.Message}");
                return new List<KeplerMasterFrameItem>();
            }
        }

        internal static void WriteMastersInfo(string folder, IReadOnlyCollection<KeplerMasterFrameItem> masters)
        {
            // A null collection is written as an empty JSON array, so ReadMastersInfo reads it
            // back as an empty list.
            File.WriteAllText(Path.Combine(EnsureFolder(folder), BdfMastersDataFileName), JsonConvert.SerializeObject(masters ?? Array.Empty<KeplerMasterFrameItem>(), Formatting.Indented));
        }

        private static string EnsureFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException(@"Calibration folder is empty.", nameof(folder));

            // CreateDirectory does nothing when the folder already exists and also creates any
            // missing parent folders.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Per-frame mean and standard deviation for the low and high channels; only UseLow and UseHigh
    /// raise PropertyChanged, so changes to the other values are not reported to bindings.
    /// </summary>
    public class KeplerFrameStatistics : INotifyPropertyChanged
    {
        /// <summary>
        /// Both flags start true.
        /// </summary>
        private bool useLow = true;
        private bool useHigh = true;

        /// <summary>
        /// Display-only text excluded from JSON, one decimal each: AvgLow 1234.56 and StdDevLow
        /// 3.04 give "1234.6+/-3.0".
        /// </summary>
        [JsonIgnore]
        public string DisplayLow => $"{AvgLow:0.0}+/-{StdDevLow:0.0}";

        [JsonIgnore]
        public string DisplayHigh => $"{AvgHigh:0.0}+/-{StdDevHigh:0.0}";

        public event PropertyChangedEventHandler PropertyChanged;

        public bool UseLow
        {
            get => useLow;
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            set
            {
                useLow = value;
                OnPropertyChanged();
            }
        }

        public bool UseHigh
        {
            get => useHigh;
            set
            {
                useHigh = value;
                OnPropertyChanged();
            }
        }

        public double Exposure { get; set; }
        public double AvgLow { get; set; }
        public double StdDevLow { get; set; }
        public double AvgHigh { get; set; }
        public double StdDevHigh { get; set; }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, for example "UseLow".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Common key for all calibration records: mode, gain indices and temperature drive Find, while
    /// binning and frame size are carried along but not matched there.
    /// </summary>
    public abstract class KeplerCalibrationItemBase : ICloneable
    {
        /// <summary>
        /// Defaults are 25.0 degrees, the current local time and binning 1.
        /// </summary>
        protected KeplerCalibrationItemBase()
        {
            Temperature = 25.0;
            DateTime = DateTime.Now;
            Binning = 1;
        }

        /// <summary>
        /// Copy constructor behind each subclass's Clone; copies every base property.
        /// </summary>
        protected KeplerCalibrationItemBase(KeplerCalibrationItemBase item)
        {
            DateTime = item.DateTime;
            ModeIndex = item.ModeIndex;
            LowGainIndex = item.LowGainIndex;
            HighGainIndex = item.HighGainIndex;
            Temperature = item.Temperature;
            Binning = item.Binning;
            Width = item.Width;
            Height = item.Height;
        }

        public DateTime DateTime { get; set; }
        public int Binning { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ModeIndex { get; set; }
        public int LowGainIndex { get; set; }
        public int HighGainIndex { get; set; }
        public double Temperature { get; set; }

        public abstract object Clone();
    }

    /// <summary>
    /// Master frame (dark/bias/flat) for one bias-dark-flat type, binning,
    /// gain pair and temperature.
    /// </summary>
    public class KeplerMasterFrameItem : KeplerCalibrationItemBase
    {
        public KeplerMasterFrameItem()
        {
            // Strings start empty rather than null, and the type defaults to Bias.
            MasterLow = MasterHigh = MasterFile = string.Empty;
            BiasDarkFlat = BiasDarkFlatType.Bias;
        }

        public KeplerMasterFrameItem(KeplerMasterFrameItem other) : base(other)
        {
            Exposure = other.Exposure;
            MasterFile = other.MasterFile;
            MasterLow = other.MasterLow;
            MasterHigh = other.MasterHigh;
            BiasDarkFlat = other.BiasDarkFlat;
            BlackLevelLow = other.BlackLevelLow;
            BlackLevelHigh = other.BlackLevelHigh;
            AvgLow = other.AvgLow;
            AvgHigh = other.AvgHigh;
            StdevAvgLow = other.StdevAvgLow;
            StdevAvgHigh = other.StdevAvgHigh;
        }

        public BiasDarkFlatType BiasDarkFlat { get; set; }
        public double Exposure { get; set; }
        public int BlackLevelLow { get; set; }
        public int BlackLevelHigh { get; set; }
        public string MasterLow { get; set; }
        public string MasterHigh { get; set; }
        public string MasterFile { get; set; }
        public double AvgLow { get; set; }
        public double AvgHigh { get; set; }
        public double StdevAvgLow { get; set; }
        public double StdevAvgHigh { get; set; }

        public override object Clone()
        {
            return new KeplerMasterFrameItem(this);
        }
    }

    /// <summary>
    /// Merge-coefficient calibration data for one binning/mode/gain/temperature.
    /// </summary>
    public class KeplerMergeCalcItem : KeplerCalibrationItemBase
    {
        public KeplerMergeCalcItem()
        {
            // Scale starts at 1.0, which CleanUp does not keep: an item saved without a Scale
            // above 1.0 is dropped on the next ReadCalibrations.
            Scale = 1.0;
        }

        /// <summary>
        /// The statistics lists are new lists holding the same KeplerFrameStatistics instances, so
        /// changing UseLow on a clone's entry also changes the source's. The line arrays are copied
        /// element by element into this instance's own two-element arrays; a source array longer
        /// than two makes CopyTo throw.
        /// </summary>
        private KeplerMergeCalcItem(KeplerMergeCalcItem item) : base(item)
        {
            Scale = item.Scale;
            IsManual = item.IsManual;
            UseLED = item.UseLED;
            BiasFrames.AddRange(item.BiasFrames);
            DarkFrames.AddRange(item.DarkFrames);
            FlatFrames.AddRange(item.FlatFrames);
            item.LineDarkLow.CopyTo(LineDarkLow, 0);
            item.LineDarkHigh.CopyTo(LineDarkHigh, 0);
            item.LineFlatLow.CopyTo(LineFlatLow, 0);
            item.LineFlatHigh.CopyTo(LineFlatHigh, 0);
        }

        public double[] LineDarkLow { get; set; } = new double[2];
        public double[] LineDarkHigh { get; set; } = new double[2];
        public double[] LineFlatLow { get; set; } = new double[2];
        public double[] LineFlatHigh { get; set; } = new double[2];
        public List<KeplerFrameStatistics> DarkFrames { get; set; } = new List<KeplerFrameStatistics>();
        public List<KeplerFrameStatistics> FlatFrames { get; set; } = new List<KeplerFrameStatistics>();
        public List<KeplerFrameStatistics> BiasFrames { get; set; } = new List<KeplerFrameStatistics>();
        public bool IsManual { get; set; }
        public bool UseLED { get; set; }
        public double Scale { get; set; }

        public override object Clone()
        {
            return new KeplerMergeCalcItem(this);
        }
    }

    /// <summary>
    /// Manually entered merge coefficients.
    /// </summary>
    public class KeplerManualMergeCalcItem : KeplerCalibrationItemBase
    {
        public KeplerManualMergeCalcItem()
        {
            // Scale defaults to 1.0 and Offset to 0; CleanUp does not filter manual items.
            Scale = 1.0;
        }

        private KeplerManualMergeCalcItem(KeplerManualMergeCalcItem item) : base(item)
        {
            Scale = item.Scale;
            Offset = item.Offset;
        }

        public double Scale { get; set; }
        public double Offset { get; set; }

        public override object Clone()
        {
            return new KeplerManualMergeCalcItem(this);
        }
    }

    /// <summary>
    /// Merge (overflow/scale) coefficients for one mode/gain combination.
    /// </summary>
    public class KeplerMergeScaleResult
    {
        public double Offset { get; set; }
        /// <summary>
        /// GainRatio starts at 1.0 and Source at an empty string; IsValid is false until set.
        /// </summary>
        public double GainRatio { get; set; } = 1.0;
        public uint Overflow { get; set; }
        public double BiasLow { get; set; }
        public double BiasHigh { get; set; }
        public bool IsValid { get; set; }
        public MergeCoefficientsType MergeType { get; set; }
        public double ExposureDurationSec { get; set; }
        public double Temperature { get; set; }
        public int ModeIndex { get; set; }
        public int LowGainIndex { get; set; }
        public int HighGainIndex { get; set; }
        public string Source { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result of a straight-line fit (slope, bias, R2).
    /// </summary>
    public class KeplerLineFitResult
    {
        public bool IsValid { get; set; }
        public double Slope { get; set; }
        public double Bias { get; set; }
        public double R2 { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dark/flat line evidence for one binning/mode/gain/temperature calibration item.
    /// </summary>
    public class KeplerMergeCalibrationResult
    {
        /// <summary>
        /// All four fits are created up front, so they are non-null on a new instance.
        /// </summary>
        public KeplerLineFitResult DarkLow { get; set; } = new KeplerLineFitResult();
        public KeplerLineFitResult DarkHigh { get; set; } = new KeplerLineFitResult();
        public KeplerLineFitResult FlatLow { get; set; } = new KeplerLineFitResult();
        public KeplerLineFitResult FlatHigh { get; set; } = new KeplerLineFitResult();
        public bool IsValid { get; set; }
        public double Scale { get; set; }
        public string Message { get; set; } = string.Empty;
        public KeplerMergeCalcItem Item { get; set; }
    }

    public class KeplerMergeCalibrationCollectRequest
    {
        /// <summary>
        /// The NaN, -1 and null defaults keep each unset field distinguishable from a real 0, 0.0
        /// or false; CalibrationDataType defaults to Merge, Binning to 1 and FileNamePrefix to
        /// "MERGE_CALC".
        /// </summary>
        public BiasDarkFlatType CalibrationDataType { get; set; } = BiasDarkFlatType.Merge;
        public double ExposureStart { get; set; } = double.NaN;
        public double ExposureStep { get; set; } = double.NaN;
        public double LedExposureStart { get; set; } = double.NaN;
        public double LedExposureStep { get; set; } = double.NaN;
        public int Frames { get; set; }
        public bool? UseLed { get; set; }
        public double Temperature { get; set; } = double.NaN;
        public int ModeIndex { get; set; } = -1;
        public int LowGainIndex { get; set; } = -1;
        public int HighGainIndex { get; set; } = -1;
        public int Binning { get; set; } = 1;
        public bool? UseRoi { get; set; }
        public uint RoiX { get; set; }
        public uint RoiY { get; set; }
        public uint RoiW { get; set; }
        public uint RoiH { get; set; }
        public bool? SaveCalibrationFrames { get; set; }
        public string FileNamePrefix { get; set; } = "MERGE_CALC";
        public bool? StopOnOverExposure { get; set; }
    }

    public class KeplerMergeCalibrationCollectResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; } = string.Empty;
        public int FramesRequested { get; set; }
        public int FramesCollected { get; set; }
        public BiasDarkFlatType CalibrationDataType { get; set; }
        public KeplerMergeCalcItem Item { get; set; }
        public KeplerMergeCalibrationResult Calculation { get; set; }
    }

    public class KeplerBdfMasterCollectRequest
    {
        /// <summary>
        /// Same unset convention as the merge request, with Flat as the default type and an empty
        /// file name prefix.
        /// </summary>
        public BiasDarkFlatType BiasDarkFlat { get; set; } = BiasDarkFlatType.Flat;
        public double Exposure { get; set; } = double.NaN;
        public int Frames { get; set; }
        public int Binning { get; set; } = 1;
        public string BiasMasterLow { get; set; } = string.Empty;
        public string BiasMasterHigh { get; set; } = string.Empty;
        public double Temperature { get; set; } = double.NaN;
        public int ModeIndex { get; set; } = -1;
        public int LowGainIndex { get; set; } = -1;
        public int HighGainIndex { get; set; } = -1;
        public bool? SaveCalibrationFrames { get; set; }
        public string FileNamePrefix { get; set; } = string.Empty;
        public bool UseMedian { get; set; }
        public bool SubtractBiasMaster { get; set; }
    }

    public class KeplerBdfMasterCollectResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; } = string.Empty;
        public BiasDarkFlatType BiasDarkFlat { get; set; }
        public KeplerMasterFrameItem Master { get; set; }
        public int FramesRequested { get; set; }
        public int FramesCollected { get; set; }
        public string CombineMethod { get; set; } = string.Empty;
        public List<KeplerFrameStatistics> FrameStatistics { get; set; } = new List<KeplerFrameStatistics>();
    }

    /// <summary>
    /// Immutable lookup key; unlike Find's match it also carries binning and the bias/dark/flat
    /// type.
    /// </summary>
    internal sealed class KeplerBdfMasterQuery
    {
        internal KeplerBdfMasterQuery(double temperature, int modeIndex, int lowGainIndex, int highGainIndex,
            int binning, BiasDarkFlatType biasDarkFlat)
        {
            Temperature = temperature;
            ModeIndex = modeIndex;
            LowGainIndex = lowGainIndex;
            HighGainIndex = highGainIndex;
            Binning = binning;
            BiasDarkFlat = biasDarkFlat;
        }

        internal double Temperature { get; }
        internal int ModeIndex { get; }
        internal int LowGainIndex { get; }
        internal int HighGainIndex { get; }
        internal int Binning { get; }
        internal BiasDarkFlatType BiasDarkFlat { get; }
    }
}
