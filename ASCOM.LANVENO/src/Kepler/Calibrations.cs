/*
 * Stores calibration records keyed by sensor temperature, mode and low and high gain indexes, and
 * finds or replaces them. MergeCalcItem carries frame statistics, paired line values and a scale
 * for a merge. ManualMergeCalcItem carries a hand-set scale and offset. Both clone through private
 * copy constructors. Calibrations keeps one list of each type, and its AddOrReplace relies on
 * Find's nearest-temperature search.
 */
using ASCOM.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ASCOM.LANVENO.Kepler
{
    class MergeCalcItem : ItemBase
    {
        public bool IsManual { get; set; }

        /// <summary>
        /// LED lamp for flats
        /// </summary>
        public bool UseLED { get; set; }

        /// <summary>
        /// Each line array has two slots, and the copy constructor copies into these with CopyTo,
        /// so a source array longer than two elements makes cloning throw.
        /// </summary>
        public double[] LineDarkLow { get; set; } = new double[2];
        public double[] LineDarkHigh { get; set; } = new double[2];
        public double[] LineFlatLow { get; set; } = new double[2];
        public double[] LineFlatHigh { get; set; } = new double[2];

        public List<FrameStatistics> DarkFrames { get; set; } = new List<FrameStatistics>();
        public List<FrameStatistics> FlatFrames { get; set; } = new List<FrameStatistics>();
        public List<FrameStatistics> BiasFrames { get; set; } = new List<FrameStatistics>();

        public double Scale { get; set; }

        public MergeCalcItem()
        {
            // Scale starts at 1, and CleanUp discards any item whose Scale has not been raised
            // above that value.
            Scale = 1;
        }

        MergeCalcItem(MergeCalcItem item) : base(item)
        {
            Scale = item.Scale;
            UseLED = item.UseLED;
            IsManual = item.IsManual;
            // The clone gets its own lists, so adding or removing frames on it leaves the source
            // item's lists unchanged.
            BiasFrames.AddRange(item.BiasFrames);
            DarkFrames.AddRange(item.DarkFrames);
            FlatFrames.AddRange(item.FlatFrames);

            // CopyTo fills the clone's own arrays, so later writes to its line values do not reach
            // the source item.
            item.LineDarkLow.CopyTo(LineDarkLow, 0);
            item.LineDarkHigh.CopyTo(LineDarkHigh, 0);
            item.LineFlatLow.CopyTo(LineFlatLow, 0);
            item.LineFlatHigh.CopyTo(LineFlatHigh, 0);
        }
        
        public override object Clone()
        {
            return new MergeCalcItem(this);
        }

        public override string ToString()
        {
            return string.Format("T={0:0.0}, Scale={1}, Mode={2}, LowGain={3}, HighGain={4}", Temperature, Scale, ModeIndex, LowGainIndex, HighGainIndex);
        }
    }

    class ManualMergeCalcItem : ItemBase
    {
        public double Scale { get; set; }
        public double Offset { get; set; }

        public ManualMergeCalcItem()
        {
            Scale = 1;
            Offset = 0;
        }

        ManualMergeCalcItem(ManualMergeCalcItem item) : base(item)
        {
            Scale = item.Scale;
            Offset = item.Offset;
        }

        public override object Clone()
        {
            return new ManualMergeCalcItem(this);
        }

        public override string ToString()
        {
            return string.Format("T={0:0.0}, Scale={1}, Offset={2}, Mode={3}, LowGain={4}, HighGain={5}", Temperature, Scale, Offset, ModeIndex, LowGainIndex, HighGainIndex);
        }
    }

    class Calibrations
    {
        public List<MergeCalcItem> MergeCalcItems { get; set; }
        public List<ManualMergeCalcItem> ManualMergeItems { get; set; }

        /// <summary>
        /// Both tolerances are strict bounds, so a temperature difference of exactly 1.0 does not
        /// count as a match.
        /// </summary>
        internal const double TemperatureTolerance = 1.0;
        internal const double ExposureTolerance = 0.1;

        public Calibrations()
        {
            MergeCalcItems = new List<MergeCalcItem>();
            ManualMergeItems = new List<ManualMergeCalcItem>();
        }

        /// <summary>
        /// Finds the stored item with the same mode and gains whose temperature is nearest, and
        /// removes it only if that temperature lies within TemperatureTolerance. For example, a
        /// stored 10.0 is replaced by a new 10.6, but both are kept when the new item is 11.5. At
        /// most one item is removed, and the new item is always appended.
        /// </summary>
        public static void AddOrReplace<T>(List<T> list, T item) where T : ItemBase
        {
            var foundItem = Find(list, item.Temperature, item.ModeIndex, item.LowGainIndex, item.HighGainIndex);
            if (foundItem != null)
            {
                if (Math.Abs(item.Temperature - foundItem.Temperature) < Calibrations.TemperatureTolerance)
                {
                    list.Remove(foundItem);
                    System.Diagnostics.Trace.WriteLine(string.Format("Removing old item: {0}", foundItem));
                }
            }
            list.Add(item);
            System.Diagnostics.Trace.WriteLine(string.Format("Adding new item: {0}", item));
        }

        /// <summary>
        /// With exactTemp set, returns the first item in list order whose temperature is within
        /// tolerance, which may not be the nearest one. Otherwise returns the nearest-temperature
        /// match with no tolerance limit. Returns default(T) when no item matches the mode and both
        /// gains, including when the list is empty.
        /// </summary>
        public static T Find<T>(IEnumerable<T> list, double temperature, int modeIndex, int lowGainIndex, int highGainIndex, bool exactTemp = false) where T : ItemBase
        {
            if (exactTemp)
            {
                return list.FirstOrDefault(i =>
                    i.ModeIndex == modeIndex && i.LowGainIndex == lowGainIndex && i.HighGainIndex == highGainIndex &&
                    Math.Abs(i.Temperature - temperature) < Calibrations.TemperatureTolerance);
            }

            var foundList = list.Where(i =>
                    i.ModeIndex == modeIndex && i.LowGainIndex == lowGainIndex && i.HighGainIndex == highGainIndex);

            T minItem = default(T);
            double minTemp = double.MaxValue;
            foreach (var item in foundList)
            {
                var diff = Math.Abs(item.Temperature - temperature);
                // The >= test keeps the earlier item on a tie: for items at 9 and 11 and a request
                // of 10, the item at 9 wins if it comes first.
                if (diff >= minTemp)
                    continue;
                minItem = item;
                minTemp = diff;
            }

            return minItem;
        }

        public void CleanUp()
        {
            // ToList runs the query into a separate list before Clear, because the query reads
            // MergeCalcItems itself; the kept items stay in their original order.
            var goodList = (from x in MergeCalcItems where x.Scale > 1 select x).ToList();
            MergeCalcItems.Clear();
            MergeCalcItems.AddRange(goodList);
        }
    }
}
