/*
 * Builds per-sensor gain tables and a grid of merge settings for every pairing of low-gain and
 * high-gain index, and supplies a Windows multimedia timer that raises an event. The GainTables
 * constructor picks one setup method by device type. For the Kepler types, that method fills the
 * gain lists and then walks every low-gain/high-gain pair. Each pair takes factory values from the
 * NvStorage where a storage lookup finds them and falls back to defaults where the lookup returns
 * a negative index. Each pair's result is written to both the working array and the
 * manufacturer-default array, so the two start out equal. HighPrecisionTimer is started with Start
 * and stopped with Stop or Dispose, and its Elapsed event fires from the native timer callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElvoLor
{
    /// <summary>
    /// Holds the gain steps, electrons-per-count tables and per-pair merge settings for one sensor
    /// type, all filled by the setup method the constructor chooses.
    /// </summary>
    public class GainTables
    {
        /// <summary>
        /// Indexed as [low-gain Index, high-gain Index] and sized by the counts of the two DNE
        /// tables, so every Index used must be below those counts.
        /// </summary>
        public GainOffsetPair[,] GainOffsetPairArray;
        /// <summary>
        /// Filled element by element with the same values as GainOffsetPairArray during setup, but
        /// held as a separate array.
        /// </summary>
        public GainOffsetPair[,] ManufacturersDefaultGainOffsetPairArray;

        /// <summary>
        /// Device types outside these four cases leave every table null; GetGainValueFromIndex
        /// still copes with that by returning its 1.0 fallback.
        /// </summary>
        public GainTables(FPRODEVICETYPE deviceType, NvStorage storage)
        {
            switch (deviceType)
            {
                case FPRODEVICETYPE.GSENSE400:
                    SetDefaultGainTablesKepler0400(storage, true);
                    break;
                case FPRODEVICETYPE.GSENSE4040:
                    SetDefaultGainTablesKepler4040(storage, true);
                    break;
                case FPRODEVICETYPE.GSENSE6060:
                    SetDefaultGainTablesKepler6060(storage, true);
                    break;

                case FPRODEVICETYPE.DC230_84:
                case FPRODEVICETYPE.DC230_42:
                    SetDefaultGainTablesCobaltDC230(true);
                    break;
            }
        }

        /// <summary>
        /// Working electrons-per-count tables; the Kepler setups overwrite entries from the
        /// storage's factory lists, while the Factory lists keep the values set before that
        /// overwrite.
        /// </summary>
        public List<SensorGain> DNETableLG { get; set; }
        public List<SensorGain> DNETableHG { get; set; }
        public List<SensorGain> DNETableLGFactory { get; set; }
        public List<SensorGain> DNETableHGFactory { get; set; }

        public List<SensorGain> LowGainTable { get; set; }

        public List<SensorGain> HighGainTable { get; set; }
        /// <summary>
        /// Default selections, set by the DC230, 4040 and 6060 setups; the Kepler0400 setup leaves
        /// them as they were.
        /// </summary>
        public SensorGain HighGainValue { get; set; }
        public SensorGain LowGainValue { get; set; }

        /// <summary>
        /// Matches on SensorGain.Index, not on list position, and returns the first match; a null
        /// table or a missing index yields a new entry with gain 1.0, so the result is never null.
        /// </summary>
        public static SensorGain GetGainValueFromIndex(List<SensorGain> gainTable, int gainIndex)
        {
            SensorGain gain = gainTable?.FirstOrDefault(t => t.Index == gainIndex) ?? new SensorGain(0, 1.0, 0);
            return gain;
        }

        /// <summary>
        /// With initialize false nothing changes, and this device never gets offset arrays built.
        /// </summary>
        public void SetDefaultGainTablesCobaltDC230(bool initialize)
        {
            if (!initialize)
                return;

            DNETableLG = new List<SensorGain> {new SensorGain(0, 1.0, 0)};
            DNETableLGFactory = new List<SensorGain> {new SensorGain(0, 1.0, 0)};

            DNETableHG = new List<SensorGain> {new SensorGain(0, 1.0, 0)};
            DNETableHGFactory = new List<SensorGain> {new SensorGain(0, 1.0, 0)};

            // The int literal 1000 is a constant, so the uint constructor is chosen and the gain
            // becomes 1000 / 1000 = 1.0.
            LowGainTable = new List<SensorGain>
            {
                //index, gain
                new SensorGain(0, 1000, 0)
            };
            // The default selection is the table's own entry object, so a later change to its Gain
            // shows through both.
            LowGainValue = LowGainTable[0];

            HighGainTable = new List<SensorGain>
            {
                //index, gain
                new SensorGain(0, 1000, 0)
            };
            HighGainValue = HighGainTable[0];
        }

        /// <summary>
        /// Unlike the other Kepler setups, merge settings are restored here even when initialize is
        /// false; in that case the DNE tables must already exist, since their counts size the
        /// arrays.
        /// </summary>
        public void SetDefaultGainTablesKepler0400(NvStorage storage, bool initialize)
        {
            if (initialize)
            {
                int[] dac   = {0, 1, 2, 3, 4, 5, 6, 7};
                // Maps each DAC position to its gain Index; the values are a permutation of 0..7,
                // so every Index is a valid subscript of the 8 by 8 arrays (position 1 gets Index
                // 4, position 4 gets Index 1).
                int[] index = {0, 4, 1, 2, 3, 5, 6, 7};
                double[] lowGainDne  = {47.8469, 24.9377, 17.3611, 12.6904, 8.6059, 8.8652, 6.5789, 4.8544};
                double[] highGainDne = {7.5988, 3.7979, 2.5661, 1.7492, 1.0896,      1.1004, 0.8109, 0.5549};
                int[] table = {660, 1290, 1850, 2490, 3680, 3700, 4950, 7250};

                // Separate Select calls create separate SensorGain objects, so overwriting a
                // working entry's Gain below leaves its factory twin unchanged.
                DNETableLG = dac.Select(i => new SensorGain(index[i], lowGainDne[i], i)).ToList();
                DNETableLGFactory = dac.Select(i => new SensorGain(index[i], lowGainDne[i], i)).ToList();

                DNETableHG = dac.Select(i => new SensorGain(index[i], highGainDne[i], i)).ToList();
                DNETableHGFactory = dac.Select(i => new SensorGain(index[i], highGainDne[i], i)).ToList();

                // table[i] is a non-constant int, which has no implicit conversion to uint, so the
                // double constructor is used and the gain stays unscaled: 660 gives 660.0.
                LowGainTable = dac.Select(i => new SensorGain(index[i], table[i], i)).ToList();
                HighGainTable = dac.Select(i => new SensorGain(index[i], table[i], i)).ToList();
            }

            storage.RestoreMergeSettingsFromFactorDefaults();

            var activeElectronsForReadout = storage.ActiveElectronsPerCountLow;

            // Rows and columns are addressed by gain Index, not by loop position.
            GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];

            for (var i = 0; i < DNETableLG.Count; i++)
            {
                var gainIndexLG            = DNETableLG[i].Index;
                // A negative result means there is no factory value for this Index, and the
                // default from the table above is kept.
                int lookupIndexLowGainList = storage.GetFactoryElectronsPerCountLowIndex(gainIndexLG);
                if (lookupIndexLowGainList >= 0 && lookupIndexLowGainList < storage.FactoryElectronsPerCountHighGainList.Count)
                {
                    DNETableLG[i].Gain = storage.FactoryElectronsPerCountLowGainList[lookupIndexLowGainList].ElectronsPerCount;
                }
                for (var j = 0; j < DNETableHG.Count; j++)
                {
                    try
                    {
                        var gainIndexHG = DNETableHG[j].Index;
                        // High-gain entries take factory values only during the first row, so each
                        // is looked up once and every later row sees the same high-gain values.
                        if (i == 0)
                        {
                            int lookupIndexHighGainList = storage.GetFactoryElectronsPerCountHighIndex(gainIndexHG);
                            if (lookupIndexHighGainList >= 0 && lookupIndexHighGainList < storage.FactoryElectronsPerCountHighGainList.Count)
                            {
                                DNETableHG[j].Gain = storage.FactoryElectronsPerCountHighGainList[lookupIndexHighGainList].ElectronsPerCount;
                            }
                        }

                        // The arguments go high-gain first, then low-gain.
                        int lookupIndexMergeSettings = storage.GetMergeLineOffsetIndex(gainIndexHG, gainIndexLG);
                        // The element is copied out, its fields are set, and it is stored back
                        // below; that final store is what puts the values into the array.
                        var item = GainOffsetPairArray[gainIndexLG,gainIndexHG];
                        if (lookupIndexMergeSettings < 0)
                        {
                            // The fallback derives offsets from the gain ratio, truncated toward
                            // zero. With DAC 0's table defaults, 47.8469 / 7.5988 rounds to
                            // 6.2966, giving line offsets 755, 787 and 818 at temperatures -10, 5
                            // and 20.
                            item.gainRatio  = Math.Round(DNETableLG[i].Gain / DNETableHG[j].Gain, 4);
                            item.temperature1 = -10.0;
                            item.lineOffset1  = (int) (item.gainRatio * 120);
                            item.temperature2 = 05.0;
                            item.lineOffset2  = (int) (item.gainRatio * 125);
                            item.temperature3 = 20.0;
                            item.lineOffset3  = (int) (item.gainRatio * 130);
                        }
                        else
                        {
                            var mergeLineOffsetClass = storage.MergeLineOffsetList[lookupIndexMergeSettings];

                            item.gainRatio  = mergeLineOffsetClass.GainRatio;
                            item.temperature1 = mergeLineOffsetClass.Temperature1;
                            item.lineOffset1  = mergeLineOffsetClass.LineOffset1;
                            item.temperature2 = mergeLineOffsetClass.Temperature2;
                            item.lineOffset2  = mergeLineOffsetClass.LineOffset2;
                            item.temperature3 = mergeLineOffsetClass.Temperature3;
                            item.lineOffset3  = mergeLineOffsetClass.LineOffset3;
                        }

                        // stdDev is reset to zero for every pair, whichever source the other
                        // values came from.
                        item.stdDev = 0d;

                        GainOffsetPairArray[gainIndexLG,gainIndexHG] = item;

                        //Write Factory Table
                        {
                            // The manufacturer-default array receives the same values as the
                            // working array for this pair.
                            var mdItem = ManufacturersDefaultGainOffsetPairArray[gainIndexLG,gainIndexHG];

                            mdItem.gainRatio     = item.gainRatio;
                            mdItem.temperature1  = item.temperature1;
                            mdItem.lineOffset1   = item.lineOffset1;
                            mdItem.temperature2  = item.temperature2;
                            mdItem.lineOffset2   = item.lineOffset2;
                            mdItem.temperature3  = item.temperature3;
                            mdItem.lineOffset3   = item.lineOffset3;
                            mdItem.stdDev        = 0d;
                            ManufacturersDefaultGainOffsetPairArray[gainIndexLG,gainIndexHG] = mdItem;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one pair is traced and skipped; that cell keeps whatever
                        // it held, and the loops go on with the next pair.
                        Trace.TraceError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Only the initialize branch restores merge settings and rebuilds the lists. With
        /// initialize false, the existing lists must be present and only the arrays and default
        /// selections are rebuilt. Exceptions are not caught here, so a failing lookup ends the
        /// whole setup.
        /// </summary>
        public void SetDefaultGainTablesKepler4040(NvStorage storage, bool initialize)
        {
            if (initialize)
            {
                DNETableLG = new List<SensorGain>();
                DNETableHG = new List<SensorGain>();
                LowGainTable = new List<SensorGain>();
                HighGainTable = new List<SensorGain>();

                DNETableLGFactory = new List<SensorGain>();
                DNETableHGFactory = new List<SensorGain>();

                storage.RestoreMergeSettingsFromFactorDefaults();

                for (int i = 0; i < 64; ++i)
                {
                    // Even positions climb from 1.0 in steps of 0.5 and odd positions from 0.4 in
                    // steps of 0.2: position 2 gives 1.5, position 3 gives 0.6, position 25 gives
                    // 2.8 and position 62 gives 16.5.
                    var gain = i % 2 == 0
                                   ? 1.0 + (i / 2.0) * .5
                                   : 0.2 + (i + 1) / 2.0 * .2;
                    LowGainTable.Add(new SensorGain(i, gain, i));
                    HighGainTable.Add(new SensorGain(i, gain, i));

                    // Electrons-per-count start from the storage's active values and are replaced
                    // only when the gain matches a case below.
                    double activeLG = storage.ActiveElectronsPerCountLow;
                    double activeHG = storage.ActiveElectronsPerCountHigh;

                    //                    [2.8,5.2,6.6,13.5,14.0,16.5]
                    switch ((int) (gain * 1000))
                    {
                        // The switch compares the gain scaled to thousandths and truncated to int;
                        // position 62 has gain 16.5, i.e. 16500, so both values become 0.8194.
                        case 2800:
                            activeLG = 18.6916;
                            activeHG = 18.6916;
                            break;

                        case 5200:
                            activeLG = 10.0;
                            activeHG = 10.0;
                            break;

                        case 6600:
                            activeLG = 08.0;
                            activeHG = 08.0;
                            break;

                        case 13500:
                            activeLG = 01.0;
                            activeHG = 01.0;
                            break;

                        case 14000:
                            activeLG = 04.0;
                            activeHG = 04.0;
                            break;

                        case 16500:
                            activeLG = 0.8194;
                            activeHG = 0.8194;
                            break;
                    }

                    // The working and factory DNE lists get distinct objects with the same
                    // starting values, so later factory overwrites touch only the working lists.
                    DNETableLG.Add(new SensorGain(i, activeLG, i));
                    DNETableHG.Add(new SensorGain(i, activeHG, i));
                    DNETableLGFactory.Add(new SensorGain(i, activeLG, i));
                    DNETableHGFactory.Add(new SensorGain(i, activeHG, i));
                }
            }

            double activeElectronsForReadout            = storage.ActiveElectronsPerCountLow;

            // Index equals list position for this sensor, so the 64 by 64 arrays are filled
            // completely.
            GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];

            for (var i = 0; i < DNETableLG.Count; i++)
            {
                var gainIndexLG            = DNETableLG[i].Index;
                int lookupIndexLowGainList = storage.GetFactoryElectronsPerCountLowIndex(gainIndexLG);
                // Here the upper bound is checked against the same low-gain list that is then
                // read.
                if (lookupIndexLowGainList >= 0 && lookupIndexLowGainList < storage.FactoryElectronsPerCountLowGainList.Count)
                {
                    DNETableLG[i].Gain = storage.FactoryElectronsPerCountLowGainList[lookupIndexLowGainList].ElectronsPerCount;
                }

                for (var j = 0; j < DNETableHG.Count; j++)
                {
                    var gainIndexHG = DNETableHG[j].Index;
                    // As in the Kepler0400 setup, high-gain values come from the factory list only
                    // on the first row.
                    if (i == 0)
                    {
                        var lookupIndexHighGainList = storage.GetFactoryElectronsPerCountHighIndex(gainIndexHG);
                        if (lookupIndexHighGainList >= 0 && lookupIndexHighGainList < storage.FactoryElectronsPerCountHighGainList.Count)
                        {
                            DNETableHG[j].Gain = storage.FactoryElectronsPerCountHighGainList[lookupIndexHighGainList].ElectronsPerCount;
                        }
                    }

                    int lookupIndexMergeSettings = storage.GetMergeLineOffsetIndex(gainIndexHG, gainIndexLG);

                    var item = GainOffsetPairArray[gainIndexLG, gainIndexHG];
                    if (lookupIndexMergeSettings < 0)
                    {
                        //values not found in the mergesettings lookup list use neutral defaults.
                        item.gainRatio       = storage.GainRatio;
                        // Every unmatched pair receives the same set of storage values, instead of
                        // values derived from its gain ratio.
                        item.temperature1    = storage.Temperature1;
                        item.lineOffset1     = storage.LineOffset1;
                        item.temperature2    = storage.Temperature2;
                        item.lineOffset2     = storage.LineOffset2;
                        item.temperature3    = storage.Temperature3;
                        item.lineOffset3     = storage.LineOffset3;
                    }
                    else
                    {
                        var mergeLineOffsetClass = storage.MergeLineOffsetList[lookupIndexMergeSettings];

                        item.gainRatio       = mergeLineOffsetClass.GainRatio;
                        item.temperature1    = mergeLineOffsetClass.Temperature1;
                        item.lineOffset1     = mergeLineOffsetClass.LineOffset1;
                        item.temperature2    = mergeLineOffsetClass.Temperature2;
                        item.lineOffset2     = mergeLineOffsetClass.LineOffset2;
                        item.temperature3    = mergeLineOffsetClass.Temperature3;
                        item.lineOffset3     = mergeLineOffsetClass.LineOffset3;
                        item.lineOffset3    = mergeLineOffsetClass.LineOffset3;
                    }

                    item.stdDev = 0.0d;

                    GainOffsetPairArray[gainIndexLG, gainIndexHG] = item;

                    //Write Factory Table
                    {
                        var mdItem = ManufacturersDefaultGainOffsetPairArray[gainIndexLG, gainIndexHG];

                        mdItem.gainRatio     = item.gainRatio;
                        mdItem.temperature1  = item.temperature1;
                        mdItem.lineOffset1   = item.lineOffset1;
                        mdItem.temperature2  = item.temperature2;
                        mdItem.lineOffset2   = item.lineOffset2;
                        mdItem.temperature3  = item.temperature3;
                        mdItem.lineOffset3   = item.lineOffset3;
                        mdItem.stdDev        = 0d;
                        ManufacturersDefaultGainOffsetPairArray[gainIndexLG,gainIndexHG] = mdItem;
                    }
                }
            }

            // In the table built above, Index 25 holds gain 2.8 and Index 62 holds 16.5; if either
            // is absent, the 1.0 fallback entry is used.
            LowGainValue  = GetGainValueFromIndex(LowGainTable, 25);
            HighGainValue = GetGainValueFromIndex(HighGainTable, 62);
        }

        /// <summary>
        /// With initialize true, this rebuilds all six lists, including the gain tables and Factory
        /// lists. With initialize false, every list must already exist, since the arrays and
        /// default selections are rebuilt from them.
        /// </summary>
        public void SetDefaultGainTablesKepler6060(NvStorage storage, bool initialize)
        {
            if (initialize)
            {
                DNETableLG = new List<SensorGain>();
                DNETableHG = new List<SensorGain>();

                storage.RestoreMergeSettingsFromFactorDefaults();

                // Each value is cast to uint, so the scaled constructor is chosen and each Gain is
                // the value divided by GAIN_SCALE_FACTOR, for example 400 gives 0.4.
                int[] gains = {400, 600, 800, 1000, 1200, 1400, 1500, 1600, 1800, 2000, 2200, 2400, 2500, 2600, 2800, 3000, 3200, 3400, 3500, 3600, 3800, 4000, 4200, 4400, 4500, 4600, 4800, 5000, 5200, 5400, 5500, 5600, 5800, 6000, 6200, 6400, 6500, 6600, 7000, 7500, 8000, 8500, 9000, 9500, 10000, 10500, 11000, 11500, 12000, 12500, 13000, 13500, 14000, 14500, 15000, 15500, 16000, 16500};

                // Index and DAC index both equal list position, 0 to 57.
                var index = Enumerable.Range(0, gains.Length).ToArray();

                LowGainTable = index.Select(i => new SensorGain(i, (uint) gains[i], i)).ToList();
                HighGainTable = index.Select(i => new SensorGain(i, (uint) gains[i], i)).ToList();

                DNETableLGFactory = new List<SensorGain>();
                DNETableHGFactory = new List<SensorGain>();

                // The bound 58 equals gains.Length, and LowGainTable[i] is read inside the loop,
                // so the two must stay the same length.
                for (var i = 0; i < 58; ++i)
                {
                    double activeLG = storage.ActiveElectronsPerCountLow;
                    double activeHG = storage.ActiveElectronsPerCountHigh;

                    //                    [2.8,5.2,6.6,13.5,14.0,16.5]
                    switch ((int) (LowGainTable[i].Gain * 1000))
                    {
                        // LowGainTable gains come from the uint constructor; for example, 2800 /
                        // 1000 = 2.8, which scales back to 2800 and matches this case.
                        case 2800:
                            activeLG = 18.6916;
                            activeHG = 18.6916;
                            break;

                        case 5200:
                            activeLG = 10.0;
                            activeHG = 10.0;
                            break;

                        case 6600:
                            activeLG = 08.0;
                            activeHG = 08.0;
                            break;

                        case 13500:
                            activeLG = 01.0;
                            activeHG = 01.0;
                            break;

                        case 14000:
                            activeLG = 04.0;
                            activeHG = 04.0;
                            break;

                        case 16500:
                            activeLG = 0.8194;
                            activeHG = 0.8194;
                            break;
                    }

                    DNETableLG.Add(new SensorGain(i, activeLG, i));
                    DNETableHG.Add(new SensorGain(i, activeHG, i));
                    DNETableLGFactory.Add(new SensorGain(i, activeLG, i));
                    DNETableHGFactory.Add(new SensorGain(i, activeHG, i));
                }
            }

            //Not used for 6060
            double activeElectronsForReadout = storage.ActiveElectronsPerCountLow;


            GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];


            for (var i = 0; i < DNETableLG.Count; i++)
            {
                var gainIndexLG            = DNETableLG[i].Index;
                int lookupIndexLowGainList = storage.GetFactoryElectronsPerCountLowIndex(gainIndexLG);
                // Only a negative result counts as not found; any other result is used directly as
                // a list position, so the storage must return one inside the list.
                if (lookupIndexLowGainList >= 0)
                {
                    DNETableLG[i].Gain = storage.FactoryElectronsPerCountLowGainList[lookupIndexLowGainList].ElectronsPerCount;
                }

                for (var j = 0; j < DNETableHG.Count; j++)
                {
                    var gainIndexHG = DNETableHG[j].Index;
                    if (i == 0)
                    {
                        var lookupIndexHighGainList = storage.GetFactoryElectronsPerCountHighIndex(gainIndexHG);
                        if (lookupIndexHighGainList >= 0)
                        {
                            DNETableHG[j].Gain = storage.FactoryElectronsPerCountHighGainList[lookupIndexHighGainList].ElectronsPerCount;
                        }
                    }

                    var lookupIndexMergeSettings = storage.GetMergeLineOffsetIndex(gainIndexHG, gainIndexLG);
                    var item                     = GainOffsetPairArray[gainIndexLG, gainIndexHG];
                    if (lookupIndexMergeSettings < 0)
                    {
                        //values not found in the mergesettings lookup list use neutral defaults.
                        item.gainRatio       = storage.GainRatio;
                        item.temperature1    = storage.Temperature1;
                        item.lineOffset1     = storage.LineOffset1;
                        item.temperature2    = storage.Temperature2;
                        item.lineOffset2     = storage.LineOffset2;
                        item.temperature3    = storage.Temperature3;
                        item.lineOffset3     = storage.LineOffset3;
                    }
                    else
                    {
                        item.gainRatio       = storage.MergeLineOffsetList[lookupIndexMergeSettings].GainRatio;
                        item.temperature1    = storage.MergeLineOffsetList[lookupIndexMergeSettings].Temperature1;
                        item.lineOffset1     = storage.MergeLineOffsetList[lookupIndexMergeSettings].LineOffset1;
                        item.temperature2    = storage.MergeLineOffsetList[lookupIndexMergeSettings].Temperature2;
                        item.lineOffset2     = storage.MergeLineOffsetList[lookupIndexMergeSettings].LineOffset2;
                        item.temperature3    = storage.MergeLineOffsetList[lookupIndexMergeSettings].Temperature3;
                        item.lineOffset3     = storage.MergeLineOffsetList[lookupIndexMergeSettings].LineOffset3;
                        item.lineOffset3    = storage.MergeLineOffsetList[lookupIndexMergeSettings].LineOffset3;
                    }

                    item.stdDev = 0d;

                    GainOffsetPairArray[gainIndexLG, gainIndexHG] = item;

                    //Write Factory Table
                    {
                        var mdItem = ManufacturersDefaultGainOffsetPairArray[gainIndexLG, gainIndexHG];
                        // Values are read back from the array element just stored, which holds the
                        // same values as item.
                        mdItem.gainRatio     = GainOffsetPairArray[gainIndexLG, gainIndexHG].gainRatio;
                        mdItem.temperature1  = GainOffsetPairArray[gainIndexLG, gainIndexHG].temperature1;
                        mdItem.lineOffset1   = GainOffsetPairArray[gainIndexLG, gainIndexHG].lineOffset1;
                        mdItem.temperature2  = GainOffsetPairArray[gainIndexLG, gainIndexHG].temperature2;
                        mdItem.lineOffset2   = GainOffsetPairArray[gainIndexLG, gainIndexHG].lineOffset2;
                        mdItem.temperature3  = GainOffsetPairArray[gainIndexLG, gainIndexHG].temperature3;
                        mdItem.lineOffset3   = GainOffsetPairArray[gainIndexLG, gainIndexHG].lineOffset3;
                        mdItem.stdDev        = 0d;
                        ManufacturersDefaultGainOffsetPairArray[gainIndexLG, gainIndexHG] = mdItem;
                    }
                }
            }

            // Index 5 holds 1400, i.e. gain 1.4, and Index 37 holds 6600, i.e. gain 6.6.
            LowGainValue  = GetGainValueFromIndex(LowGainTable, 5);
            HighGainValue = GetGainValueFromIndex(HighGainTable, 37);
        }

        /// <summary>
        /// One gain step. Index is what tables and arrays are addressed by, DacIndex is the step's
        /// position in the source arrays, and Gain carries the value with a formatted Name kept in
        /// step.
        /// </summary>
        public class SensorGain
        {
            /// <summary>
            /// Divisor for the uint constructor: 1000 stored units make a gain of 1.0.
            /// </summary>
            public const double GAIN_SCALE_FACTOR = 1000;
            public int Index { get; }
            public int DacIndex { get; }

            private double _gain;

            /// <summary>
            /// Stores the gain unchanged; non-constant int arguments land here because int has no
            /// implicit conversion to uint.
            /// </summary>
            public SensorGain(int index, double gain, int dacIndex)
            {
                Index = index;
                DacIndex = dacIndex;
                Gain = gain;
            }

            /// <summary>
            /// Chosen for uint arguments and for in-range int constants, since uint is the better
            /// conversion target than double; for example, 1500 gives 1.5.
            /// </summary>
            public SensorGain(int index, uint gain, int dacIndex)
            {
                Index = index;
                DacIndex = dacIndex;
                Gain = gain / GAIN_SCALE_FACTOR;
            }

            public double Gain
            {
                get => _gain;
                // Every assignment to Gain, including the constructors', rewrites Name with three
                // decimals in the current culture, so 0.8194 gives 0.819. Name can also be set
                // directly, and then differs from Gain until the next Gain assignment.
                set
                {
                    _gain = value;
                    Name  = _gain.ToString("0.000");
                }
            }

            public string Name { get; set; }

            /// <summary>
            /// Returns Name, so turning an entry into text gives the three-decimal gain rather than
            /// the type name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }

    /// <summary>
    /// Wraps the winmm timeSetEvent and timeKillEvent calls; each instance holds at most one native
    /// timer, identified by _id, with zero meaning none.
    /// </summary>
    public class HighPrecisionTimer : IDisposable
    {
        /// <summary>
        /// OneShot and CallbackFunction are both zero, so the flags value is 0 for a one-shot timer
        /// and 1 once Periodic is added.
        /// </summary>
        [Flags]
        public enum EventType : uint
        {
            OneShot        = 0,
            Periodic       = 1,
            CallbackFunction = 0,
        }

        private const string WinmmDll = "winmm.dll";

        /// <summary>
        /// Signature of the native callback; nuint matches pointer-sized arguments in both 32-bit
        /// and 64-bit processes.
        /// </summary>
        delegate void TimerCallback(uint id, uint msg, nuint user, nuint dw1,nuint dw2);

        /// <summary>
        /// Returns the new timer's id, or zero on failure, which Start checks.
        /// </summary>
        [DllImport(WinmmDll, EntryPoint = "timeSetEvent", CharSet = CharSet.Auto)]
        private static extern uint TimeSetEvent(uint delay, uint resolution, TimerCallback handler, nuint user, uint eventType);

        [DllImport(WinmmDll, EntryPoint = "timeKillEvent", CharSet = CharSet.Auto)]
        private static extern uint TimeKillEvent(uint id);

        /// <summary>
        /// _id is read and written under lock(this) in Start and Stop.
        /// </summary>
        private uint          _id;
        private bool          _disposed;
        /// <summary>
        /// Holds the delegate passed to native code; keeping it in a field stops the garbage
        /// collector from reclaiming it while the timer may still call it.
        /// </summary>
        private readonly TimerCallback _thisCb;

        /// <summary>
        /// Starts with an empty handler, so it is not null until Dispose clears it.
        /// </summary>
        public event EventHandler Elapsed = delegate { };

        protected virtual void OnTimer(EventArgs e)
        {
            // The null check keeps a callback that arrives after Dispose from throwing.
            Elapsed?.Invoke(this, e);
        }

        public HighPrecisionTimer()
        {
            // The delegate is created once, so every Start hands the same instance to native code.
            _thisCb = CallbackFunc;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the timer only on the first explicit Dispose; the handler is cleared and the flag
        /// is set on every call.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Stop();
                }
            }

            Elapsed = null;
            _disposed = true;
        }

        /// <summary>
        /// Kills any running timer before the instance is reclaimed, since a live native timer
        /// would keep calling back.
        /// </summary>
        ~HighPrecisionTimer()
        {
            Stop();
            Dispose(false);
        }

        /// <summary>
        /// Resetting _id to zero makes repeated calls harmless.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (_id != 0)
                {
                    TimeKillEvent(_id);
                    _id = 0;
                }
            }
        }

        /// <summary>
        /// Any running timer is stopped first, so a restart replaces it instead of adding a second
        /// one.
        /// </summary>
        public void Start(uint ms, bool repeat)
        {
            Stop();

            // Despite its name, this value is passed as the event type flags; the user value
            // passed to the native call is zero.
            var userCtx = (uint)EventType.CallbackFunction;

            if (repeat)
            {
                userCtx |= (uint) EventType.Periodic;
            }

            lock (this)
            {
                // A resolution of 0 asks for the finest resolution the system allows, and ms
                // serves as the delay for a one-shot timer or the period for a repeating one.
                _id = TimeSetEvent(ms, 0, _thisCb, UIntPtr.Zero, userCtx);
                if (_id == 0)
                {
                    // A failed start leaves _id at zero, so a later Stop or Dispose does nothing.
                    throw new Exception("timeSetEvent error");
                }
            }
        }

        /// <summary>
        /// Called by the system timer on its own thread, so Elapsed handlers must not assume they
        /// run on the thread that called Start.
        /// </summary>
        void CallbackFunc(uint uTimerID, uint uMsg, nuint dwUser, nuint dw1, nuint dw2)
        {
            OnTimer(new EventArgs());
        }
    }
}
