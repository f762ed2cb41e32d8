using System.Linq;
using ElvoLor;
using Xunit;

public class GainTablesTests
{
    // Without stored calibration the merge pairs come from the built-in electrons per count.
    [Fact]
    public void Kepler400PairsFallBackToTheBuiltInElectronsPerCount()
    {
        var tables = new GainTables(FPRODEVICETYPE.GSENSE400, new NvStorage(-1));
        var pair = tables.GainOffsetPairArray[0, 0];
        Assert.Equal(6.2966, pair.gainRatio);
        Assert.Equal(new[] { 755, 787, 818 }, new[] { pair.lineOffset1, pair.lineOffset2, pair.lineOffset3 });
        Assert.Equal(8, tables.LowGainTable.Count);
    }

    [Fact]
    public void UnknownGainIndexGivesUnitGain()
    {
        var tables = new GainTables(FPRODEVICETYPE.GSENSE4040, new NvStorage(-1));
        Assert.Equal(1.0, GainTables.GetGainValueFromIndex(tables.LowGainTable, 1000).Gain);
        Assert.Equal(1.0, GainTables.GetGainValueFromIndex(null, 0).Gain);
    }

    // The 6060's gains are thousandths, as the device's own tables are, and pick their electrons
    // per count by that value.
    [Fact]
    public void Kepler6060GainsAreScaledAndFindTheirElectronsPerCount()
    {
        var tables = new GainTables(FPRODEVICETYPE.GSENSE6060, new NvStorage(-1));
        Assert.Equal(2.8, tables.LowGainTable[14].Gain);
        Assert.Equal(18.6916, tables.DNETableLG[14].Gain);
    }

    // A factory merge line is stored like a user line, threshold first, as the parser reads both.
    [Fact]
    public void FactoryMergeLinesAreStoredLikeUserLines()
    {
        var storage = new NvStorage(-1);
        storage.RestoreMergeSettingsFromFactorDefaults();
        var line = new MergeLineOffsetClass { HighLowThreshold = 3800, BlackLevelHigh = 100, BlackLevelLow = 90, HighGainIndex = 57, LowGainIndex = 14, GainRatio = 4 };
        storage.MergeLineOffsetList.Add(line);
        storage.FactoryMergeLineOffsetList.Add(line);
        var data = storage.GetByteArray();
        Assert.Equal(data.Skip(32).Take(26), data.Skip(58).Take(26));
    }
}
