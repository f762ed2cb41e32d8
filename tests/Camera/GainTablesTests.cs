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
}
