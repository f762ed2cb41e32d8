using System;
using System.IO;
using System.Linq;
using System.Threading;
using ASCOM;
using ASCOM.LANVENO.Kepler;
using LANVENO.Server.Contracts;
using Xunit;

public class ConnectTests : KeplerTest
{
    // The host's job on a first run: connect picks the first camera (the profile also asks for
    // the server window, which cannot open here), reads capabilities, modes, gain tables, the NV
    // merge data and the model's default mode and gains; disconnect writes the profile.
    [Fact]
    public void ConnectsReadsTheCameraAndDisconnects()
    {
        var camera = Connect();
        Assert.Equal("LANVENO Kepler KL4040", camera.SensorName);
        Assert.Equal((4096, 4096, 4), (camera.CameraXSize, camera.CameraYSize, camera.MaxBinX));
        Assert.Equal("HDR;0\nLDR;1", camera.Action("GetModesList", ""));
        Assert.Equal(58, camera.Action("GetHighGainTable", "").Split('\n').Length);
        Assert.Equal((0, 14, 57), (camera.ModeIndex, camera.LdrGainIndex, camera.HdrGainIndex));
        Assert.Equal((5.893, 489.0, true), camera.GetNvGainOffset(14, 57));
        Assert.True(camera.HasShutter);

        camera.Connected = false;
        Assert.Throws<NotConnectedException>(() => camera.CameraXSize);
        Assert.Equal("LANVENO Kepler KL4040:KL4040-0001", GetProfile("DeviceName"));
        Assert.Equal(("0", "14", "57"), (GetProfile("DeviceMode"), GetProfile("LdrGainIndex"), GetProfile("HdrGainIndex")));
    }

    // Later connects take the settings from the profile's keys, and the declared defaults for
    // keys it lacks; "Environment:" defaults become folders below the special folder.
    [Fact]
    public void TakesTheProfileKeysAndTheirDefaults()
    {
        SetProfile(("DeviceName", "LANVENO Kepler KL4040:KL4040-0001"), ("DeviceMode", 1), ("LdrGainIndex", 3),
            ("UseAscomShutter", false), ("FramePassChannel", "LDR"), ("FileSaveAsFits", true));
        var camera = Connect();
        Assert.Equal((1, 3, false), (camera.ModeIndex, camera.LdrGainIndex, camera.AscomControlsShutter));
        Assert.Equal((FinalDataType.LDR, true), (camera.FramePassChannel, camera.IsSaveAsFits));
        Assert.Equal((3800u, true, MergeCoefficientsType.UseNvData), (camera.MergeThreshold, camera.ScaleX16, camera.MergeCoefficientsType));
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LANVENO", "ASCOM"),
            LanvenoProProfile.Properties.Single(x => x.ProfileName == "FileSaveFolder").DefaultValue);
    }

    // Cooling: the temperature loop (every 5 s) reads the sensor moving toward the set point at
    // 0.5 C a second, and the cooler power; a set point given before the cooler is on is sent when
    // it comes on; cooler off sets 30 C, above ambient.
    [Fact]
    public void CoolsTowardTheSetPoint()
    {
        var camera = Connect();
        Assert.Equal(20, camera.CCDTemperature);
        camera.SetCCDTemperature = -10;
        camera.CoolerOn = true;
        var changed = new SemaphoreSlim(0);
        camera.TemperatureChanged += (_, _) => changed.Release();
        Assert.True(changed.Wait(7000));
        Assert.InRange(camera.CCDTemperature, 16, 19.5);
        Assert.InRange(camera.CoolerPower, 1, 10);
        camera.CoolerOn = false;
        Assert.Equal(30, camera.SetCCDTemperature);
    }
}
