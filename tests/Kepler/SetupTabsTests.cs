using System.Linq;
using ASCOM.LANVENO.Kepler;
using LANVENO.Server.Contracts;
using Xunit;

// The setup dialog's tabs (WPF, which cannot open here) call these driver members.
public class SetupTabsTests : KeplerTest
{
    // Defaults of the model; BDF masters added to and removed from the master list; a merge
    // calculation kept in the calibrations, whose offset takes the scaled low-gain dark from the
    // high-gain one. The next connect reads back what they stored.
    [Fact]
    public void TabsWorkThroughTheDriverAndKeepTheirResults()
    {
        var camera = Connect();
        Assert.Equal((0, 14, 57), camera.GetDefaults());

        camera.BdfMasterFiles.Add(new MasterFrameItem { BiasDarkFlat = BiasDarkFlatType.Dark, MasterLow = "dark-low.fits" });
        camera.BdfMasterFiles.Add(new MasterFrameItem { BiasDarkFlat = BiasDarkFlatType.Flat, MasterLow = "flat-low.fits" });
        camera.WriteMastersInfo();
        camera.BdfMasterFiles.RemoveAt(0);
        camera.WriteMastersInfo();
        Calibrations.AddOrReplace(camera.Calibrations.MergeCalcItems,
            new MergeCalcItem { Temperature = 20, LowGainIndex = 14, HighGainIndex = 57, Scale = 5.5, LineDarkLow = new[] { 0d, 120 }, LineDarkHigh = new[] { 0d, 60 } });

        camera.Connected = false;
        camera.Connected = true;
        Assert.Equal(new[] { "flat-low.fits" }, camera.BdfMasterFiles.Select(x => x.MasterLow));
        var (scale, offset, _, _, _, _) = camera.GetMergeScales(1, MergeCoefficientsType.UseAscomCalibration);
        Assert.Equal((5.5, 60 - 5.5 * 120), (scale, offset));
    }
}
