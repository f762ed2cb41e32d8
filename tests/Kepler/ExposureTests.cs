using System.Linq;
using System.Threading;
using ASCOM.LANVENO.Kepler;
using LANVENO.Server.Contracts;
using Xunit;

public class ExposureTests : KeplerTest
{
    // The host's job: light and dark frames on a binned subframe, in the HDR mode's merged channel
    // (the default), read through ImageArray and ImageArrayVariant. The pixel size stays the
    // sensor's.
    [Fact]
    public void TakesLightAndDarkFramesOnABinnedSubframe()
    {
        var camera = Connect();
        Area(camera, 2, 100, 50, 64, 32);
        Assert.Equal((9.0, 9.0), (camera.PixelSizeX, camera.PixelSizeY));
        var light = Expose(camera, 0.1);
        var dark = Expose(camera, 0.1, false);

        Assert.Equal((64, 32), (light.GetLength(0), light.GetLength(1)));
        // 100 + 20 ADU/s x 0.1 s x gain 16.5 x 4 pixels; the light ramp climbs 2 a binned pixel.
        Assert.All(dark.Cast<int>(), v => Assert.Equal(232, v));
        Assert.InRange(light[20, 0] - light[0, 0], 262, 266);
        Assert.InRange(light[0, 20] - light[0, 0], 262, 266);
        Assert.Equal(dark.Cast<int>(), ((object[,]) camera.ImageArrayVariant).Cast<int>());
    }

    // A stopped exposure skips its download, so the last frame is not shown as its image.
    [Fact]
    public void StoppedExposureLeavesNoImage()
    {
        var camera = Connect();
        DarkValue(camera, 0.1);
        camera.StartExposure(2, false);
        Thread.Sleep(200);
        camera.StopExposure();
        Assert.False(camera.ImageReady);
    }

    // In an HDR mode the pass channel picks low gain, high gain (both x16) or their merge.
    [Fact]
    public void PassChannelPicksLowHighOrMergedGain()
    {
        var camera = Connect();
        camera.FramePassChannel = FinalDataType.LDR;
        Assert.Equal(996 * 16, DarkValue(camera, 1));
        camera.FramePassChannel = FinalDataType.HDR;
        Assert.Equal(4095 * 16, DarkValue(camera, 1));
        camera.ScaleX16 = false;
        Assert.Equal(4095, DarkValue(camera, 1));
        camera.FramePassChannel = FinalDataType.Merged;
        Assert.Equal(5380, DarkValue(camera, 1));
    }

    // A mode switch gives the new mode's channels their gains: back in HDR, the high gain channel
    // takes the high gain again, not the low gain that stood on it in LDR.
    [Fact]
    public void ModeSwitchGivesTheHdrChannelItsGain()
    {
        var camera = Connect();
        camera.FramePassChannel = FinalDataType.HDR;
        camera.Action("SetHighGain", "5");
        var expected = DarkValue(camera, 0.1);
        camera.Action("SetMode", "1");
        camera.Action("SetLowGain", "57");
        camera.Action("SetHighGain", "5");
        camera.Action("SetMode", "0");
        Assert.Equal(expected, DarkValue(camera, 0.1));
    }

    // A saturated high gain frame is rebuilt from low gain with the coefficients of the chosen
    // source: the camera's NV data (above), the calibration, the dialog's values, or none.
    [Fact]
    public void MergeTakesItsCoefficientsFromTheChosenSource()
    {
        var camera = Connect();
        camera.MergeCoefficientsType = MergeCoefficientsType.UseDialog;
        camera.ManualMergeGainRatio = 5;
        camera.ManualMergeOffset = 400;
        Assert.Equal(5 * 996 - 400, DarkValue(camera, 1));
        camera.ManualMergeGainRatio = 0;
        Assert.Equal(996, DarkValue(camera, 1));

        camera.MergeCoefficientsType = MergeCoefficientsType.UseAscomCalibration;
        camera.Calibrations.MergeCalcItems.Add(new MergeCalcItem { Temperature = 20, LowGainIndex = 14, HighGainIndex = 57, Scale = 6 });
        camera.LdrGainIndex = 14;
        Assert.Equal(6 * 996, DarkValue(camera, 1));
    }
}
