/*
 * Builds, for each sensor device type, the gain tables and the grid of low/high gain merge
 * settings. The constructor picks one Set… method by device type. Each method fills DNETableLG/HG
 * and their Factory copies plus LowGainTable and HighGainTable. The Kepler methods also fill two
 * 2-D arrays indexed by low-gain and high-gain Index. Those methods first have NvStorage restore
 * its factory merge settings, then overlay stored factory electrons-per-count values onto
 * DNETableLG/HG, and fill each grid cell from a stored merge entry or from a fallback. SensorGain
 * holds one table entry and keeps Name in step with Gain.
 */
namespace ElvoLor
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Diagnostics;

    public class GainTables
    {
        /// <summary>
        /// Merge settings per gain combination, indexed [low Index, high Index]. It is sized from
        /// the DNE table counts, so every Index value used must be below the matching count.
        /// </summary>
        public GainOffsetPair[,] GainOffsetPairArray;
        /// <summary>
        /// Each Kepler setup fills this cell by cell with the same values it writes into
        /// GainOffsetPairArray, with stdDev set to 0.
        /// </summary>
        public GainOffsetPair[,] ManufacturersDefaultGainOffsetPairArray;

        /// <summary>
        /// Device types not listed in the switch leave every table and array null. The true
        /// argument makes each setup build its tables from scratch.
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
                case FPRODEVICETYPE.DC230_42:
                case FPRODEVICETYPE.DC230_84:
                    SetDefaultGainTablesCobaltDC230(true);
                    break;
            }
        }

        /// <summary>
        /// The Kepler setups build these and then overwrite entries with factory values read from
        /// NvStorage.
        /// </summary>
        public List<SensorGain> DNETableLG { get; set; }
        public List<SensorGain> DNETableHG { get; set; }
        /// <summary>
        /// The Factory lists get the same built-in values as DNETableLG/HG, but the factory overlay
        /// from storage never touches them, so they keep those built-in values.
        /// </summary>
        public List<SensorGain> DNETableLGFactory { get; set; }
        public List<SensorGain> DNETableHGFactory { get; set; }

        /// <summary>
        /// Selectable gain settings, keyed by Index when looked up through GetGainValueFromIndex.
        /// </summary>
        public List<SensorGain> LowGainTable { get; set; }
        public List<SensorGain> HighGainTable { get; set; }

        /// <summary>
        /// The DC230 setup sets these to table elements directly, and the 4040 and 6060 setups set
        /// them through GetGainValueFromIndex. The 0400 setup leaves them unchanged.
        /// </summary>
        public SensorGain HighGainValue { get; set; }
        public SensorGain LowGainValue { get; set; }

        /// <summary>
        /// Returns the first entry whose Index equals gainIndex. A null table or no match yields a
        /// new SensorGain with Index 0 and Gain 1.0 that belongs to no table.
        /// </summary>
        public static SensorGain GetGainValueFromIndex(List<SensorGain> gainTable, int gainIndex)
        {
            SensorGain gain = gainTable?.FirstOrDefault(t => t.Index == gainIndex);
            if(gain == null)
            {
                gain = new SensorGain(0, 1.0, 0);
            }
            return gain;
        }

        /// <summary>
        /// With initialize false nothing changes. Otherwise every table gets a single entry at
        /// Index 0. The 1000U literal selects the uint constructor, which divides by 1000, so
        /// LowGainTable and HighGainTable hold Gain 1.0 like the DNE tables. No merge grids are
        /// built for this device.
        /// </summary>
        public void SetDefaultGainTablesCobaltDC230(bool initialize)
        {
            if(!initialize)
            {
                return;
            }
            DNETableLG = new List<SensorGain>() { new SensorGain(0, 1.0, 0) };
            DNETableLGFactory = new List<SensorGain>() { new SensorGain( 0, 1.0, 0) };
            DNETableHG = new List<SensorGain>() { new SensorGain(0, 1.0, 0) };
            DNETableHGFactory = new List<SensorGain>() { new SensorGain(0, 1.0, 0) };
            LowGainTable = new List<SensorGain>() { new SensorGain(0, 1000U, 0 ) };
            LowGainValue = LowGainTable[0];
            HighGainTable = new List<SensorGain>() { new SensorGain(0, 1000U, 0) };
            HighGainValue = HighGainTable[0];
        }

        /// <summary>
        /// Builds eight-entry tables when initialize is true, plus an 8×8 merge grid. Unlike the
        /// other Kepler setups, it calls RestoreMergeSettingsFromFactorDefaults even when
        /// initialize is false. With initialize false it reuses the tables from an earlier call,
        /// such as the constructor's.
        /// </summary>
        public void SetDefaultGainTablesKepler0400(NvStorage storage, bool initialize)
        {
            if (initialize)
            {
                int[] gains = { 0, 1, 2, 3, 4, 5, 6, 7};
                // Position i gets Index index[i] while DacIndex stays i, so the two differ at
                // positions 1 to 4; position 1, for example, gets Index 4. The values 0..7 form a
                // permutation, which keeps every Index inside the 8×8 grids.
                int[] index = {0, 4, 1, 2, 3, 5, 6, 7};
                double[] lowGainDne = { 47.8469, 24.9377, 17.3611, 12.6904, 8.6059, 8.8652, 6.5789, 4.8544 };
                double[] highGainDne = { 7.5988, 3.7979, 2.5661, 1.7492, 1.0896, 1.1004, 0.8109, 0.5549 };
                int[] table = { 660, 1290, 1850, 2490, 3680, 3700, 4950, 7250 };

                DNETableLG = gains.Select(i => new SensorGain(index[i], lowGainDne[i], i)).ToList();
                DNETableLGFactory = gains.Select(i => new SensorGain(index[i], lowGainDne[i], i)).ToList();
                DNETableHG = gains.Select(i => new SensorGain(index[i], highGainDne[i], i)).ToList();
                DNETableHGFactory = gains.Select(i => new SensorGain(index[i], highGainDne[i], i)).ToList();

                // The (double) cast picks the double constructor, so these gains are stored
                // unscaled: 660 stays 660.0.
                LowGainTable = gains.Select(i => new SensorGain(index[i], (double)table[i], i)).ToList();
                HighGainTable = gains.Select(i => new SensorGain(index[i], (double)table[i], i)).ToList();

            }

            storage.RestoreMergeSettingsFromFactorDefaults();

            double gain = storage.ActiveElectronsPerCountLow;

            // The grids are recreated on every call, so a rerun discards earlier cell values and
            // recomputes them all.
            GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];

            for (int il = 0; il < DNETableLG.Count; il++)
            {
                int lowIndex = DNETableLG[il].Index;
                // A factory entry found in storage replaces this row's built-in low value. A
                // negative or out-of-range index keeps the built-in value.
                int idx = storage.GetFactoryElectronsPerCountLowIndex(lowIndex);
                if ((idx >= 0) && (idx < storage.FactoryElectronsPerCountLowGainList.Count)) 
                {
                    DNETableLG[il].Gain = storage.FactoryElectronsPerCountLowGainList[idx].ElectronsPerCount;
                }
                for (int ih = 0; ih < DNETableHG.Count; ih++)
                {
                    try
                    {
                        int highIndex = DNETableHG[ih].Index;
                        // High-gain entries are refreshed only on the first low-gain row. Each one
                        // is updated just before its first use in a ratio, and later rows reuse
                        // the refreshed value.
                        if (il == 0)
                        {
                            int j = storage.GetFactoryElectronsPerCountHighIndex(highIndex);
                            if ((j >= 0) && (j < storage.FactoryElectronsPerCountHighGainList.Count))
                            {
                                DNETableHG[ih].Gain = storage.FactoryElectronsPerCountHighGainList[j].ElectronsPerCount;
                            }

                        }

                        // The lookup takes the high Index first, then the low Index.
                        int mergeSettingsIdx = storage.GetMergeLineOffsetIndex(highIndex, lowIndex);
                        GainOffsetPair current = GainOffsetPairArray[lowIndex, highIndex];
                        if(mergeSettingsIdx < 0)  //Not found
                        {
                            // Fallback: the low/high DNE ratio, rounded to 4 places, scales fixed
                            // offsets 120, 125 and 130 at temperatures −10, 5 and 20. With
                            // built-in values for row 0 and column 0, 47.8469 / 7.5988 ≈ 6.2966,
                            // which truncates to offsets 755, 787 and 818.
                            current.gainRatio = System.Math.Round(DNETableLG[il].Gain / DNETableHG[ih].Gain, 4);
                            current.temperature1 = -10.0;
                            current.lineOffset1 = (int)(current.gainRatio * 120.0);
                            current.temperature2 = 5.0;
                            current.lineOffset2 = (int)(current.gainRatio * 125.0);
                            current.temperature3 = 20.0;
                            current.lineOffset3 = (int)(current.gainRatio * 130.0);
                        }
                        else
                        {
                            MergeLineOffsetClass mergeSettings = storage.MergeLineOffsetList[mergeSettingsIdx];
                            current.gainRatio = mergeSettings.GainRatio;
                            current.temperature1 = mergeSettings.Temperature1;
                            current.lineOffset1 = mergeSettings.LineOffset1;
                            current.temperature2 = mergeSettings.Temperature2;
                            current.lineOffset2 = mergeSettings.LineOffset2;
                            current.temperature3 = mergeSettings.Temperature3;
                            current.lineOffset3 = mergeSettings.LineOffset3;
                        }

                        // stdDev is reset to 0 for every cell, whether it came from storage or
                        // from the fallback.
                        current.stdDev = 0.0;
                        GainOffsetPairArray[lowIndex, highIndex] = current;

                        // The default cell copies the just-computed values field by field.
                        GainOffsetPair m_DefaultGainOffsetPair = ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex];
                        m_DefaultGainOffsetPair.gainRatio = current.gainRatio;
                        m_DefaultGainOffsetPair.temperature1 = current.temperature1;
                        m_DefaultGainOffsetPair.lineOffset1 = current.lineOffset1;
                        m_DefaultGainOffsetPair.temperature2 = current.temperature2;
                        m_DefaultGainOffsetPair.lineOffset2 = current.lineOffset2;
                        m_DefaultGainOffsetPair.temperature3 = current.temperature3;
                        m_DefaultGainOffsetPair.lineOffset3 = current.lineOffset3;
                        m_DefaultGainOffsetPair.stdDev = 0.0;

                        ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex] = m_DefaultGainOffsetPair;
                    }
                    catch (System.Exception ex)
                    {
                        // A failure in one cell is only traced, and the loop goes on to the next
                        // cell, so one failed lookup does not stop the rest of the grid.
                        Trace.TraceError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds 64 gain settings, with Index and DacIndex both equal to the position, and a 64×64
        /// merge grid. Cells with no stored entry take the single set of merge values held on
        /// NvStorage instead of a computed ratio. The method ends by selecting Index 25 for low
        /// gain and Index 62 for high gain.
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

                // Here the factory merge settings are restored only when initialize is true.
                storage.RestoreMergeSettingsFromFactorDefaults();

                for (int i = 0; i < 64; ++i)
                {
                    // Even and odd positions interleave two series using integer division. Even i
                    // gives 1.0 + (i/2)·0.5, so 0 → 1.0, 2 → 1.5 and 62 → 32.5. Odd i gives 0.2 +
                    // ((i+1)/2)·0.2, so 1 → 0.4, 3 → 0.6, 25 → 2.8 and 63 → 6.6. The double
                    // constructor stores these without scaling.
                    double gain = (i % 2 == 0) ? 1.0 + i / 2 * 0.5 : 0.2 + (i + 1) / 2 * 0.2;

                    LowGainTable.Add(new SensorGain(i, gain, i));
                    HighGainTable.Add(new SensorGain(i, gain, i));

                    // Each DNE entry starts from the active values in storage; the switch
                    // overrides both for a few gains.
                    double DNETableLG_value = storage.ActiveElectronsPerCountLow;
                    double DNETableHG_value = storage.ActiveElectronsPerCountHigh;

                    // The gain is multiplied by 1000 and truncated to an int before matching, so
                    // only entries whose product truncates exactly to a listed case take the fixed
                    // pair, e.g. 2.8 targets 2800.
                    switch ((int)(gain * 1e3))
                    {
                        case 2800:
                            DNETableLG_value = 18.6916;
                            DNETableHG_value = 18.6916;
                            break;
                        case 5200:
                            DNETableLG_value = 10.0;
                            DNETableHG_value = 10.0;
                            break;
                        case 6600:
                            DNETableLG_value = 8.0;
                            DNETableHG_value = 8.0;
                            break;
                        case 13500:
                            DNETableLG_value = 1.0;
                            DNETableHG_value = 1.0;
                            break;
                        case 14000:
                            DNETableLG_value = 4.0;
                            DNETableHG_value = 4.0;
                            break;
                        case 16500:
                            DNETableLG_value = 0.8194;
                            DNETableHG_value = 0.8194;
                            break;
                    }

                    DNETableLG.Add(new SensorGain(i, DNETableLG_value, i));
                    DNETableHG.Add(new SensorGain(i, DNETableHG_value, i));

                    DNETableLGFactory.Add(new SensorGain(i, DNETableLG_value, i));
                    DNETableHGFactory.Add(new SensorGain(i, DNETableHG_value, i));
                }
            }

            _ = storage.ActiveElectronsPerCountLow;

            GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];

            for (int iLG = 0; iLG < DNETableLG.Count; ++iLG)
            {
                int lowIndex = DNETableLG[iLG].Index;
                // This is the same factory overlay as the 0400 setup: in-range indices replace the
                // row's low value, and high values are refreshed on the first row only.
                int idx = storage.GetFactoryElectronsPerCountLowIndex(lowIndex);
                if ((idx >= 0) && (idx < storage.FactoryElectronsPerCountLowGainList.Count))
                {
                    DNETableLG[iLG].Gain = storage.FactoryElectronsPerCountLowGainList[idx].ElectronsPerCount;
                }

                for (int iHG = 0; iHG < DNETableHG.Count; ++iHG)
                {
                    int highIndex = DNETableHG[iHG].Index;
                    if (iLG == 0)
                    {
                        int j = storage.GetFactoryElectronsPerCountHighIndex(highIndex);
                        if ((j >= 0) && (j < storage.FactoryElectronsPerCountHighGainList.Count))
                        {
                            DNETableHG[iHG].Gain = storage.FactoryElectronsPerCountHighGainList[j].ElectronsPerCount;
                        }
                    }

                    // With no stored entry for the pair, every such cell gets the same
                    // storage-wide GainRatio, temperatures and offsets.
                    int mergeSettingsIdx = storage.GetMergeLineOffsetIndex(highIndex, lowIndex);

                    GainOffsetPair current = GainOffsetPairArray[lowIndex, highIndex];

                    if (mergeSettingsIdx < 0) //Not found
                    {
                        current.gainRatio = storage.GainRatio;
                        current.temperature1 = storage.Temperature1;
                        current.lineOffset1 = storage.LineOffset1;
                        current.temperature2 = storage.Temperature2;
                        current.lineOffset2 = storage.LineOffset2;
                        current.temperature3 = storage.Temperature3;
                        current.lineOffset3 = storage.LineOffset3;
                    }
                    else
                    {
                        MergeLineOffsetClass mergeSettings = storage.MergeLineOffsetList[mergeSettingsIdx];
                        current.gainRatio = mergeSettings.GainRatio;
                        current.temperature1 = mergeSettings.Temperature1;
                        current.lineOffset1 = mergeSettings.LineOffset1;
                        current.temperature2 = mergeSettings.Temperature2;
                        current.lineOffset2 = mergeSettings.LineOffset2;
                        current.temperature3 = mergeSettings.Temperature3;
                        current.lineOffset3 = mergeSettings.LineOffset3;
                        current.lineOffset3 = mergeSettings.LineOffset3;
                    }

                    current.stdDev = 0.0;

                    GainOffsetPairArray[lowIndex, highIndex] = current;

                    var m_DefaultGainOffsetPair = ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex];
                    m_DefaultGainOffsetPair.gainRatio = current.gainRatio;
                    m_DefaultGainOffsetPair.temperature1 = current.temperature1;
                    m_DefaultGainOffsetPair.lineOffset1 = current.lineOffset1;
                    m_DefaultGainOffsetPair.temperature2 = current.temperature2;
                    m_DefaultGainOffsetPair.lineOffset2 = current.lineOffset2;
                    m_DefaultGainOffsetPair.temperature3 = current.temperature3;
                    m_DefaultGainOffsetPair.lineOffset3 = current.lineOffset3;
                    m_DefaultGainOffsetPair.stdDev = 0.0;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex] = m_DefaultGainOffsetPair;
                }
            }
            // When the tables come from this method, Index 25 is gain 2.8 and Index 62 is gain
            // 32.5 by the formula above.
            LowGainValue = GetGainValueFromIndex(LowGainTable, 25);
            HighGainValue = GetGainValueFromIndex(HighGainTable, 62);
        }

        /// <summary>
        /// Gain values in LowGainTable and HighGainTable are the numbers from the array divided by
        /// 1000 (0.4 to 16.5).
        /// </summary>
        public void SetDefaultGainTablesKepler6060(NvStorage storage, bool initialize)
        {
            // Builds 58 gain settings from the list below through the scaling uint constructor,
            // and a 58×58 merge grid filled as in the 4040 setup.
            if (initialize)
            {
                DNETableLG = new List<SensorGain>();
                DNETableHG = new List<SensorGain>();

                storage.RestoreMergeSettingsFromFactorDefaults();

                int[] gains = new[]
                {
                    400, 600, 800, 1000, 1200, 1400, 1500, 1600, 1800, 2000, 2200, 2400, 2500,
                    2600, 2800, 3000, 3200, 3400, 3500, 3600, 3800, 4000, 4200, 4400, 4500, 4600,
                    4800, 5000, 5200, 5400, 5500, 5600, 5800, 6000, 6200, 6400, 6500, 6600, 7000,
                    7500, 8000, 8500, 9000, 9500, 10000, 10500, 11000, 11500, 12000, 12500, 13000,
                    13500, 14000, 14500, 15000, 15500, 16000, 16500
                };
                int[] absGains = gains.Select(g => g).ToArray();
                // Index and DacIndex both equal the list position. The (uint) cast selects the
                // scaling constructor, so 6600 → 6.6.
                LowGainTable = absGains.Select((g, i) => new SensorGain(i, (uint)gains[i], i)).ToList();
                HighGainTable = absGains.Select((g, i) => new SensorGain(i, (uint)gains[i], i)).ToList();

                DNETableLGFactory = new List<SensorGain>();
                DNETableHGFactory = new List<SensorGain>();

                // The bound 58 matches the list length. The switch multiplies the stored gain by
                // 1000 and truncates, turning 6.6 back toward 6600.
                for (int i = 0; i < 58; ++i)
                {
                    double DNETableLG_value = storage.ActiveElectronsPerCountLow;
                    double DNETableHG_value = storage.ActiveElectronsPerCountHigh;

                    switch ((int)(LowGainTable[i].Gain * 1e3))
                    {
                        case 2800:
                            DNETableLG_value = 18.6916;
                            DNETableHG_value = 18.6916;
                            break;
                        case 5200:
                            DNETableLG_value = 10.0;
                            DNETableHG_value = 10.0;
                            break;
                        case 6600:
                            DNETableLG_value = 8.0;
                            DNETableHG_value = 8.0;
                            break;
                        case 13500:
                            DNETableLG_value = 1.0;
                            DNETableHG_value = 1.0;
                            break;
                        case 14000:
                            DNETableLG_value = 4.0;
                            DNETableHG_value = 4.0;
                            break;
                        case 16500:
                            DNETableLG_value = 0.8194;
                            DNETableHG_value = 0.8194;
                            break;
                    }

                    DNETableLG.Add(new SensorGain(i, DNETableLG_value, i));
                    DNETableHG.Add(new SensorGain(i, DNETableHG_value, i));

                    DNETableLGFactory.Add(new SensorGain(i, DNETableLG_value, i));
                    DNETableHGFactory.Add(new SensorGain(i, DNETableHG_value, i));
                }
            }

            double gain = storage.ActiveElectronsPerCountLow;

            GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];

            for (int iLG = 0; iLG < DNETableLG.Count; ++iLG)
            {
                int lowIndex = DNETableLG[iLG].Index;
                // Here only a non-negative index is required before reading the factory list.
                int idx = storage.GetFactoryElectronsPerCountLowIndex(lowIndex);
                if (idx >= 0)
                {
                    DNETableLG[iLG].Gain = storage.FactoryElectronsPerCountLowGainList[idx].ElectronsPerCount;
                }

                for (int iHG = 0; iHG < DNETableHG.Count; ++iHG)
                {
                    int highIndex = DNETableHG[iHG].Index;
                    if (iLG == 0)
                    {
                        int j = storage.GetFactoryElectronsPerCountHighIndex(highIndex);
                        if (j >= 0)
                        {
                            DNETableHG[iHG].Gain = storage.FactoryElectronsPerCountHighGainList[j].ElectronsPerCount;
                        }
                    }
                    int mergeSettingsIdx = storage.GetMergeLineOffsetIndex(highIndex, lowIndex);

                    GainOffsetPair current = GainOffsetPairArray[lowIndex, highIndex];

                    if (mergeSettingsIdx < 0) //Not found
                    {
                        current.gainRatio = storage.GainRatio;
                        current.temperature1 = storage.Temperature1;
                        current.lineOffset1 = storage.LineOffset1;
                        current.temperature2 = storage.Temperature2;
                        current.lineOffset2 = storage.LineOffset2;
                        current.temperature3 = storage.Temperature3;
                        current.lineOffset3 = storage.LineOffset3;
                    }
                    else
                    {
                        current.gainRatio = storage.MergeLineOffsetList[mergeSettingsIdx].GainRatio;
                        current.temperature1 = storage.MergeLineOffsetList[mergeSettingsIdx].Temperature1;
                        current.lineOffset1 = storage.MergeLineOffsetList[mergeSettingsIdx].LineOffset1;
                        current.temperature2 = storage.MergeLineOffsetList[mergeSettingsIdx].Temperature2;
                        current.lineOffset2 = storage.MergeLineOffsetList[mergeSettingsIdx].LineOffset2;
                        current.temperature3 = storage.MergeLineOffsetList[mergeSettingsIdx].Temperature3;
                        current.lineOffset3 = storage.MergeLineOffsetList[mergeSettingsIdx].LineOffset3;
                        current.lineOffset3 = storage.MergeLineOffsetList[mergeSettingsIdx].LineOffset3;
                    }
                    current.stdDev = 0.0;

                    GainOffsetPairArray[lowIndex, highIndex] = current;

                    // The default grid is written directly through its elements rather than
                    // through a local copy.
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].gainRatio = GainOffsetPairArray[lowIndex, highIndex].gainRatio;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].temperature1 = GainOffsetPairArray[lowIndex, highIndex].temperature1;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].lineOffset1 = GainOffsetPairArray[lowIndex, highIndex].lineOffset1;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].temperature2 = GainOffsetPairArray[lowIndex, highIndex].temperature2;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].lineOffset2 = GainOffsetPairArray[lowIndex, highIndex].lineOffset2;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].temperature3 = GainOffsetPairArray[lowIndex, highIndex].temperature3;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].lineOffset3 = GainOffsetPairArray[lowIndex, highIndex].lineOffset3;
                    ManufacturersDefaultGainOffsetPairArray[lowIndex, highIndex].stdDev = 0.0;
                }
            }

            // Index 5 is 1400 / 1000 = 1.4 and Index 37 is 6600 / 1000 = 6.6.
            LowGainValue = GetGainValueFromIndex(LowGainTable, 5);
            HighGainValue = GetGainValueFromIndex(HighGainTable, 37);
        }
    }

    /// <summary>
    /// One table entry: Index is the lookup key, DacIndex is a second position number, and Gain's
    /// setter also refreshes Name.
    /// </summary>
    public class SensorGain
    {
        /// <summary>
        /// Divisor used by the uint constructor, so a uint gain of 1400 becomes 1.4.
        /// </summary>
        public const double GAIN_SCALE_FACTOR = 1000.0;

        public int Index { get; }
        public int DacIndex { get; }

        private double _gain;
        /// <summary>
        /// Every Gain assignment, including those in the constructors and the factory overlays,
        /// rewrites Name with three decimals in the current culture, e.g. 1.4 → "1.400". A direct
        /// Name assignment lasts only until the next Gain change.
        /// </summary>
        public double Gain { get { return _gain; } set { _gain = value; Name = _gain.ToString("0.000"); } }
        public string Name { get; set; }

        public SensorGain(int index, double gain, int dacIndex)
        {
            Index = index;
            DacIndex = dacIndex;
            Gain = gain;
        }

        public SensorGain(int index, uint gain, int dacIndex = 0)
        {
            Index = index;
            DacIndex = dacIndex;
            Gain = gain / GAIN_SCALE_FACTOR;
        }

        /// <summary>
        /// Returns Name, so the text follows the last Gain set unless Name was assigned since.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
