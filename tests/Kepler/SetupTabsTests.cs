using System.Linq;
using ASCOM.LANVENO.Kepler;
using ElvoLor;
using LANVENO.Server.Contracts;
using Xunit;

// The setup dialog's tabs (WPF, which cannot open here) call these driver members.
public class SetupTabsTests : KeplerTest
{
    // Defaults of the model; a BDF master acquired through the driver's exposure settings, added
    // to and removed from the master list; a merge calculation kept in the calibrations. The next
    // connect reads back what they stored.
    [Fact]
    public void TabsWorkThroughTheDriverAndKeepTheirResults()
    {
        var camera = Connect();
        Assert.Equal((0, 14, 57), camera.GetDefaults());

        Area(camera, 4, 0, 0, 1024, 8);
        camera.SetExposureParameters(0.5, false);
        var frame = new byte[WrapperPro.ComputeFrameSize(camera.Handle)];
        Assert.Equal(0, WrapperPro.CaptureStart(camera.Handle, 1));
        Assert.Equal(frame.Length, WrapperPro.GetVideoFrame(camera.Handle, frame, (uint) frame.Length, 600));
        Assert.Equal(0, WrapperPro.CaptureStop(camera.Handle));
        var low = new ushort[1024 * 8];
        var high = new ushort[1024 * 8];
        WrapperPro.UnpackVideoFrame(camera.MetaDataSize, frame, low, high, 1024, 8, true);
        Assert.Equal((548, 2740), (low.Max(), high.Min()));

        camera.BdfMasterFiles.Add(new MasterFrameItem { BiasDarkFlat = BiasDarkFlatType.Dark, MasterLow = "dark-low.fits" });
        camera.BdfMasterFiles.Add(new MasterFrameItem { BiasDarkFlat = BiasDarkFlatType.Flat, MasterLow = "flat-low.fits" });
        camera.WriteMastersInfo();
        camera.BdfMasterFiles.RemoveAt(0);
        camera.WriteMastersInfo();
        Calibrations.AddOrReplace(camera.Calibrations.MergeCalcItems,
            new MergeCalcItem { Temperature = 20, LowGainIndex = 14, HighGainIndex = 57, Scale = 5.5 });

        camera.Connected = false;
        camera.Connected = true;
        Assert.Equal(new[] { "flat-low.fits" }, camera.BdfMasterFiles.Select(x => x.MasterLow));
        Assert.Equal(5.5, camera.GetMergeScales(1, MergeCoefficientsType.UseAscomCalibration).scale);
    }
}
