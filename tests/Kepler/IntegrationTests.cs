using System;
using System.IO;
using System.Linq;
using ASCOM.LANVENO.Kepler;
using ElvoLor;
using FitsUtilities;
using LANVENO.Server.Contracts;
using Xunit;

public class IntegrationTests : KeplerTest
{
    // The host's job with integration on: the exposure is split over N frames whose sum comes
    // back (not x16); in an HDR mode Merged, like HDR, returns the high gain sum, in an LDR mode
    // the low gain sum.
    [Fact]
    public void SumsTheFramesOfOneExposure()
    {
        var camera = Connect();
        camera.DoIntegrateFrames = true;
        camera.FramesToIntegrate = 4;
        camera.FramePassChannel = FinalDataType.LDR;
        Assert.Equal(4 * 324, DarkValue(camera, 1));
        camera.FramePassChannel = FinalDataType.Merged;
        Assert.Equal(4 * 1420, DarkValue(camera, 1));
        camera.Action("SetMode", "1");
        Assert.Equal(4 * 324, DarkValue(camera, 1));
    }

    // Fast readout captures with a frame count of 0: still one frame, downloaded as one.
    [Fact]
    public void FastReadoutDownloadsTheSingleFrame()
    {
        var camera = Connect();
        camera.FastReadout = true;
        camera.FramePassChannel = FinalDataType.LDR;
        Assert.Equal(996 * 16, DarkValue(camera, 1));
    }

    // The bias/dark/flat correction subtracts the master dark that fits binning, mode, gains and
    // exposure, divides by the normalised flat and adds the pedestal.
    [Fact]
    public void CorrectsWithTheMasterFramesAndThePedestal()
    {
        var camera = Connect();
        camera.FramePassChannel = FinalDataType.LDR;
        camera.ScaleX16 = false;
        camera.DoBiasDarkCorrection = true;
        camera.DarkPedestal = 50;
        Assert.Equal(996 + 50, DarkValue(camera, 1));

        camera.BdfMasterFiles.Add(Master(BiasDarkFlatType.Dark, 300, 1000));
        Assert.Equal(996 - 300 + 50, DarkValue(camera, 1));

        // The flat, less its dark, is 200 where the frame lies and 700 on the rest of the rows.
        camera.BdfMasterFiles.Add(Master(BiasDarkFlatType.Flat, 500, 500));
        Assert.Equal(Math.Round((996 - 300) * ((8 * 200 + 1016 * 700) / 1024.0 / 200) + 50), DarkValue(camera, 1));
    }

    // A master at bin 4, mode 0 and the default gains: a strip of full binned rows (1024 wide).
    MasterFrameItem Master(BiasDarkFlatType type, float low, float high)
    {
        string Write(string name, float value)
        {
            var path = Path.Combine(Frames, $"{type}-{name}.fits");
            Directory.CreateDirectory(Frames);
            var image = Enumerable.Range(0, 1024 * 4).Select(i => type == BiasDarkFlatType.Flat && i % 1024 >= 8 ? 2 * value : value).ToArray();
            Assert.True(FitsUtils.Write(path, image, 1024, 4, new LanvenoProFrameMetadata(FPRODEVICETYPE.GSENSE4040, new byte[384]), 1, default, "", "", ""));
            return path;
        }

        return new MasterFrameItem
        {
            BiasDarkFlat = type, Binning = 4, LowGainIndex = 14, HighGainIndex = 57, Exposure = 1,
            Width = 1024, Height = 4, MasterLow = Write("low", low), MasterHigh = Write("high", high),
        };
    }
}
