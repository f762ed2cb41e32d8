using System;
using ElvoLor;
using Xunit;

// The camera factory on the Pro camera SDK stand-in's model DC230 (1024 x 1024).
public class CameraFactoryTests : IDisposable
{
    readonly TestEnvironment _environment = new TestEnvironment(TestEnvironment.NewRoot("CameraFactoryTests"), "LANVENO_CAMERA_MODEL");

    public void Dispose() => _environment.Dispose();

    // A Cobalt camera has the sensor's size, and closing it frees the device for the next open.
    [Fact]
    public void CobaltCameraHasTheSensorSizeAndClosesTheDevice()
    {
        Environment.SetEnvironmentVariable("LANVENO_CAMERA_MODEL", "DC230");
        var camera = LanvenoCameraFactory.Create(WrapperPro.GetCameraList().Item2[0]).Value;
        Assert.Equal((1024u, 1024u), (camera.Width, camera.Height));
        Assert.True(camera.Close());
        var device = WrapperPro.GetCameraList().Item2[0];
        Assert.True(WrapperPro.Open(out var handle, ref device) >= 0);
        WrapperPro.Close(handle);
    }
}
