using System.Linq;
using ElvoLor;
using Xunit;

public class KeplerConsoleTests
{
    // The console program's job: open the first camera, read its name, modes and size, take
    // frames with the shutter open, unpack them and close.
    [Fact]
    public void OpensCameraAndTakesFramesThatFollowTheExposure()
    {
        var camera = new LanvenoProCamera(0);
        Assert.Equal(0, camera.Open(true));
        try
        {
            Assert.Equal("LANVENO Kepler KL4040", camera.DeviceName);
            Assert.Equal(new[] { "HDR", "LDR" }, camera.Modes.Select(x => x.Name));
            Assert.Equal(4096u, camera.WIDTH);
            Assert.Equal(4096u, camera.HEIGHT);

            camera.ControlShutter(true);
            var buffer = camera.CreateBuffer();
            double Mean(int exposure)
            {
                camera.ExposureTime = exposure;
                camera.CaptureStart(1);
                camera.GetVideoFrame(buffer);
                camera.CaptureStop();
                camera.UnpackFrame(buffer);
                return buffer.Image1D.Average(x => (double)x);
            }
            var shortFrame = Mean(10);
            var longFrame = Mean(40);
            Assert.True(shortFrame > 0);
            Assert.True(longFrame > 2 * shortFrame);
            camera.ControlShutter(false);
        }
        finally
        {
            Assert.Equal(0, camera.Close());
        }
    }
}
