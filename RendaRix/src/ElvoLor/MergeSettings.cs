namespace ElvoLor
{
    /// <summary>
    /// One merge line of the stored calibration block: the gain pair it belongs to, its black
    /// levels, gain ratio, high/low threshold and three temperature and line-offset pairs.
    /// </summary>
    public class MergeLineOffsetClass
    {
        public int HighLowThreshold { get; set; }
        public uint BlackLevelHigh { get; set; }
        public uint BlackLevelLow { get; set; }
        public int HighGainIndex { get; set; }
        public int LowGainIndex { get; set; }
        public double GainRatio { get; set; }
        public double Temperature1 { get; set; }
        public int LineOffset1 { get; set; }
        public double Temperature2 { get; set; }
        public int LineOffset2 { get; set; }
        public double Temperature3 { get; set; }
        public int LineOffset3 { get; set; }

        public MergeLineOffsetClass()
        {
        }

        public MergeLineOffsetClass(MergeLineOffsetClass other)
        {
            HighLowThreshold = other.HighLowThreshold;
            BlackLevelHigh = other.BlackLevelHigh;
            BlackLevelLow = other.BlackLevelLow;
            HighGainIndex = other.HighGainIndex;
            LowGainIndex = other.LowGainIndex;
            GainRatio = other.GainRatio;
            Temperature1 = other.Temperature1;
            LineOffset1 = other.LineOffset1;
            Temperature2 = other.Temperature2;
            LineOffset2 = other.LineOffset2;
            Temperature3 = other.Temperature3;
            LineOffset3 = other.LineOffset3;
        }
    }

    /// <summary>
    /// Factory electrons per count of one gain index, stored as a 2-byte index and a 4-byte count
    /// scaled by NVCOUNTS_PER_ELECTRON_DIVISOR.
    /// </summary>
    public class ElectronsPerCountClass
    {
        public int Index { get; set; }
        public double ElectronsPerCount { get; set; }

        internal ElectronsPerCountClass(MetaData reader)
        {
            Index = reader.ToInt16();
            ElectronsPerCount = (double)reader.ToUInt32() / NvStorage.NVCOUNTS_PER_ELECTRON_DIVISOR;
        }

        public ElectronsPerCountClass(ElectronsPerCountClass other)
        {
            Index = other.Index;
            ElectronsPerCount = other.ElectronsPerCount;
        }
    }

    /// <summary>
    /// A copy of the whole calibration block as NvStorage holds it.
    /// </summary>
    public class MergeSettingsClass
    {
        public long MagicNumber { get; set; }
        public int NVLength { get; set; }
        public int NVVersion { get; set; }
        public double NVADUsPerElectron { get; set; }
        public double NVFactoryADUsPerElectron { get; set; }
        public double NVGainRatio { get; set; }
        public double NVFactoryGainRatio { get; set; }
        public int NVNumberOfElectronsPerCountHighGains { get; set; }
        public int NVNumberOfElectronsPerCountLowGains { get; set; }
        public int NVNumberOfMergeLineOffsets { get; set; }
        public int NVNumberOfFactoryMergeLineOffsets { get; set; }
        public MergeLineOffsetClass[] MergeLineOffsetList { get; set; }
        public MergeLineOffsetClass[] FactoryMergeLineOffsetList { get; set; }
        public ElectronsPerCountClass[] FactoryElectronsPerCountHighGainList { get; set; }
        public ElectronsPerCountClass[] FactoryElectronsPerCountLowGainList { get; set; }
    }
}
