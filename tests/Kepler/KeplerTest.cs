using System;
using System.IO;
using System.Linq;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Kepler;
using LANVENO.Server.Contracts;
using Xunit;

// The Kepler camera driver as its host uses it, against the Pro camera SDK stand-in
// (stubs/native/libflipro.c, model 4040: 4096 x 4096, modes HDR and LDR, default gains 2.8 and
// 16.5, frames 100 + 20 ADU/s dark + a light ramp, times gain and binned pixels). The profile and
// the driver's settings folder sit in a temporary folder; the driver fixes its settings folder once
// a process, so all tests share one root.
public abstract class KeplerTest : IDisposable
{
    protected const string DriverId = "ASCOM.LANVENO.Kepler.Camera";
    static readonly string Root = TestEnvironment.NewRoot("KeplerTests");
    readonly TestEnvironment _environment = new TestEnvironment(Root);
    protected readonly string Frames = Path.Combine(Root, "frames");
    protected Camera Camera;

    protected KeplerTest() => SetProfile(("FileSaveFolder", Frames));

    public virtual void Dispose()
    {
        if (Camera != null)
        {
            Camera.Connected = false;
            Camera.Dispose();
        }
        _environment.Dispose();
    }

    protected static void SetProfile(params (string name, object value)[] values) => TestEnvironment.SetProfile("Camera", DriverId, values);

    protected static string GetProfile(string name) => TestEnvironment.GetProfile("Camera", DriverId, name);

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
