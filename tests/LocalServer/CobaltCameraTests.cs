using System.IO;
using System.Linq;
using ASCOM;
using ASCOM.LANVENO.Camera.LocalServer.Cobalt;
using FitsUtilities;
using LANVENO.Server.Contracts;
using Newtonsoft.Json.Linq;
using Xunit;

// The Cobalt camera on the Pro camera SDK stand-in's model DC230 (1024 x 1024, binning 1, 2, 4):
// the top half of the rows comes down one channel and the bottom half up the other, each line's
// second half mirrored; its light ramp climbs to the right and down.
public class CobaltCameraTests : LocalServerTest
{
    const string DriverId = "ASCOM.LANVENO.LocalServer.CobaltCamera";
    const string OlderDriverId = "ASCOM.LANVENO.Cobalt.Camera";

    // The host's job: a full frame, then a binned subframe across the middle row, each put back
    // in order whatever the channels read.
    [Fact]
    public void TakesAFullFrameAndABinnedSubframe()
    {
        AsClient(() =>
        {
            var camera = new CobaltCamera { Connected = true };
            Assert.Equal((1024, 1024), (camera.CameraXSize, camera.CameraYSize));
            var full = (int[,]) Expose(camera, 0.2).Clone();
            camera.BinX = 2;
            camera.StartX = 100;
            camera.StartY = 200;
            camera.NumX = 128;
            camera.NumY = 64;
            var binned = Expose(camera, 0.2);
            camera.Connected = false;

            Assert.Equal((1024, 1024), (full.GetLength(0), full.GetLength(1)));
            Assert.Equal((128, 64), (binned.GetLength(0), binned.GetLength(1)));
            AssertRamp(full);
            AssertRamp(binned);
        });
    }

    // The setup dialog's commands reach the hardware through Action by the names that
    // CobaltLocalServerUiAdapter sends, and a bad value comes back as the driver's error; the next
    // frame is saved raw, binary and FITS under the chosen name and filter.
    [Fact]
    public void ActionsSetTheCameraAndItsFramesAreSaved()
    {
        var folder = Path.Combine(Root, "frames");
        AsClient(() =>
        {
            var camera = new CobaltCamera { Connected = true };
            var adapter = new CobaltLocalServerUiAdapter(camera.Action);
            adapter.SetRootFolder(folder);
            adapter.SetFileNameBase("test");
            adapter.SetIsSaveAsRaw(true);
            adapter.SetIsSaveAsBin(true);
            adapter.SetIsSaveAsFits(true);
            adapter.SetIsSaveFitsAsFloat(true);
            adapter.SetModeIndex(1);
            adapter.SetSaveChannel(FinalDataType.HDR, true);
            adapter.SetFilterWheelNames("Red", "Green");
            adapter.SetFilterWheelPosition(1);
            adapter.SetLogLevel(LanvenoLogLevel.Debug);
            var error = Assert.Throws<InvalidValueException>(() => adapter.SetFramesToIntegrate(0));

            Assert.Contains("SetSumFramesCount - '0'", error.Message);
            Assert.Equal(1, camera.ReadoutMode);
            Assert.Equal("True", adapter.GetSaveChannel(FinalDataType.HDR));
            Assert.Equal("Red;Green", adapter.GetFilterWheelNames());
            Assert.Equal("1", adapter.GetFilterWheelPosition());
            Assert.Equal("Debug", adapter.GetLogLevel());
            Assert.Equal("test", GetProfile(DriverId, "FileSaveName"));

            camera.NumX = 64;
            camera.NumY = 32;
            var image = Expose(camera, 0.1);
            var files = Directory.GetFiles(folder, "test_0.1s_1x1_t=*_Green_*", SearchOption.AllDirectories);
            var bin = File.ReadAllBytes(files.Single(f => f.EndsWith(".bin")));
            Assert.Equal(64 * 32 * 2, bin.Length);
            Assert.Equal(image[1, 0], bin[2] | bin[3] << 8);
            Assert.True(new FileInfo(files.Single(f => f.EndsWith(".raw"))).Length > bin.Length);
            Assert.Equal(image[1, 0], FitsUtils.ReadAsFloat(files.Single(f => f.EndsWith(".fits")))[1]);
            camera.Connected = false;
        });
    }

    // The settings go out and come back as one JSON object, which replaces the stored profile.
    [Fact]
    public void ProfileJsonReadsAndReplacesTheStoredSettings()
    {
        AsClient(() =>
        {
            var adapter = new CobaltLocalServerUiAdapter(new CobaltCamera().Action);
            adapter.SetFileNameBase("first");
            var json = JObject.Parse(adapter.GetProfileJson());
            Assert.Equal("first", (string) json["FileSaveName"]);

            json["FileSaveName"] = "second";
            json["FramesToIntegrate"] = 3;
            adapter.SetProfileJson(json.ToString());
            Assert.Equal("3", GetProfile(DriverId, "FramesToIntegrate"));
            Assert.Equal("second", (string) JObject.Parse(adapter.GetProfileJson())["FileSaveName"]);
            Assert.Throws<InvalidValueException>(() => adapter.SetProfileJson("null"));
        });
    }

    // Settings under the older ProgId move to the new one once, at a connect; a setting already
    // under the new ProgId stays, and later changes under the older one are not copied.
    [Fact]
    public void MigratesSettingsFromTheOlderProgIdOnce()
    {
        SetProfile(OlderDriverId, ("FileSaveName", "older"), ("FramesToIntegrate", 4), ("DeviceMode", 1));
        SetProfile(DriverId, ("FramesToIntegrate", 2));
        AsClient(() =>
        {
            var camera = new CobaltCamera { Connected = true };
            Assert.Equal(1, camera.ReadoutMode);
            camera.Connected = false;
        });
        Assert.Equal("older", GetProfile(DriverId, "FileSaveName"));
        Assert.Equal("2", GetProfile(DriverId, "FramesToIntegrate"));

        SetProfile(OlderDriverId, ("IsSaveHdr", true));
        AsClient(() => new CobaltCamera { Connected = true }.Connected = false);
        Assert.Null(GetProfile(DriverId, "IsSaveHdr"));
    }

    // Binning is square and from the camera's table; a change resets the subframe to the whole
    // sensor in binned pixels; starts are even; a subframe past the sensor is refused at the
    // exposure.
    [Fact]
    public void BinningIsSquareAndResetsTheSubframe()
    {
        AsClient(() =>
        {
            var camera = new CobaltCamera { Connected = true };
            camera.StartX = 7;
            Assert.Equal(6, camera.StartX);
            camera.BinY = 2;
            Assert.Equal((2, 2, 0, 512, 512), (camera.BinX, camera.BinY, camera.StartX, camera.NumX, camera.NumY));
            Assert.Throws<InvalidValueException>(() => camera.BinX = 3);
            camera.StartX = 2;
            Assert.Throws<InvalidValueException>(() => camera.StartExposure(0.1, true));
            camera.Connected = false;
        });
    }

    // Each instance connects for itself; the camera closes with the last.
    [Fact]
    public void ConnectionIsCountedPerInstance()
    {
        AsClient(() =>
        {
            var first = new CobaltCamera { Connected = true };
            var second = new CobaltCamera { Connected = true };
            first.Connected = false;
            Assert.False(first.Connected);
            Assert.Equal(1024, second.CameraXSize);
            second.Connected = false;
            Assert.Throws<NotConnectedException>(() => second.CameraXSize);
        });
    }

    // Every row climbs to the right and every column down.
    static void AssertRamp(int[,] image)
    {
        for (var x = 1; x < image.GetLength(0); x++)
            for (var y = 1; y < image.GetLength(1); y++)
                Assert.True(image[x, y] >= image[x - 1, y] && image[x, y] >= image[x, y - 1], $"({x}, {y})");
        Assert.True(image[image.GetLength(0) - 1, image.GetLength(1) - 1] > image[0, 0]);
    }
}
