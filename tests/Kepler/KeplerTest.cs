using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Kepler;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using Xunit;

// The Kepler camera driver as its host uses it, against the Pro camera SDK stand-in
// (stubs/native/libflipro.c, model 4040: 4096 x 4096, modes HDR and LDR, default gains 2.8 and
// 16.5, frames 100 + 20 ADU/s dark + a light ramp, times gain and binned pixels). The profile and
// the driver's settings folder sit in a temporary folder (Mono takes them from XDG_CONFIG_HOME and
// XDG_DATA_HOME); the driver fixes its settings folder once a process, so all tests share one root.
public abstract class KeplerTest : IDisposable
{
    protected const string DriverId = "ASCOM.LANVENO.Kepler.Camera";
    static readonly string Root = Path.Combine(Path.GetTempPath(), "KeplerTests." + Guid.NewGuid().ToString("N"));
    readonly string _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string _savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected readonly string Frames = Path.Combine(Root, "frames");
    protected Camera Camera;

    protected KeplerTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        SetProfile(("FileSaveFolder", Frames));
    }

    public virtual void Dispose()
    {
        if (Camera != null)
        {
            Camera.Connected = false;
            Camera.Dispose();
        }
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedData);
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }

    protected static void SetProfile(params (string name, object value)[] values)
    {
        using var profile = new Profile { DeviceType = "Camera" };
        foreach (var (name, value) in values)
            profile.WriteValue(DriverId, name, Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    protected static string GetProfile(string name)
    {
        using var profile = new Profile { DeviceType = "Camera" };
        return profile.GetValue(DriverId, name, string.Empty, null);
    }

    protected Camera Connect()
    {
        Camera = new Camera { Connected = true };
        Assert.True(Camera.Connected);
        return Camera;
    }

    // The host's exposure: StartExposure, wait for ImageReady, take a copy of ImageArray.
    protected static int[,] Expose(ICameraV2 camera, double seconds, bool light = true)
    {
        camera.StartExposure(seconds, light);
        while (!camera.ImageReady && camera.CameraState != CameraStates.cameraIdle)
            Thread.Sleep(20);
        Assert.True(camera.ImageReady);
        return (int[,]) ((int[,]) camera.ImageArray).Clone();
    }

    // The frame: binning (both axes), then start and size in binned pixels.
    protected static void Area(ICameraV2 camera, short bin, int startX, int startY, int numX, int numY)
    {
        camera.BinX = bin;
        camera.StartX = startX;
        camera.StartY = startY;
        camera.NumX = numX;
        camera.NumY = numY;
    }

    // A dark frame is uniform: its one value, at bin 4 on a strip of 8 x 4 binned pixels.
    protected static int DarkValue(ICameraV2 camera, double seconds)
    {
        Area(camera, 4, 0, 0, 8, 4);
        var image = Expose(camera, seconds, false);
        Assert.Single(image.Cast<int>().Distinct());
        return image[0, 0];
    }
}
