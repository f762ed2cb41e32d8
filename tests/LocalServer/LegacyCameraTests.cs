using System.Diagnostics;
using System.Linq;
using System.Threading;
using ASCOM;
using ASCOM.LANVENO.Camera.LocalServer.Legacy;
using Xunit;

// The legacy camera on the older device library's stand-in: 1536 x 1024 visible pixels, bias
// 1000 ADU, light rising to the right and down; flood and flush frames fill every pixel.
public class LegacyCameraTests : LocalServerTest
{
    // The host's job: light and dark frames on a binned subframe, whose rows the camera reads as
    // the area and binning ask; a subframe of the same size turned on its side gets its own shape.
    [Fact]
    public void TakesLightAndDarkFramesOnABinnedSubframe()
    {
        AsClient(() =>
        {
            var camera = new LegacyCamera { Connected = true };
            Assert.True(camera.Connected);
            Assert.Equal((1536, 1024), (camera.CameraXSize, camera.CameraYSize));
            camera.BinX = 2;
            camera.BinY = 2;
            Assert.Equal((768, 512), (camera.NumX, camera.NumY));
            camera.StartX = 100;
            camera.StartY = 50;
            camera.NumX = 200;
            camera.NumY = 100;
            var light = (int[,]) Expose(camera, 0.2).Clone();
            var dark = Expose(camera, 0.2, false);
            camera.NumX = 100;
            camera.NumY = 200;
            var swapped = Expose(camera, 0.2);
            camera.Connected = false;
            camera.Dispose();

            Assert.Equal((200, 100), (light.GetLength(0), light.GetLength(1)));
            Assert.Equal((100, 200), (swapped.GetLength(0), swapped.GetLength(1)));
            Assert.All(dark.Cast<int>(), v => Assert.InRange(v, 985, 1015));
            Assert.InRange(light.Cast<int>().Average(), 1250, 1450);
            Assert.True(Enumerable.Range(0, 100).Average(y => light[199, y]) > Enumerable.Range(0, 100).Average(y => light[0, y]) + 20);
            Assert.True(Enumerable.Range(0, 200).Average(x => light[x, 99]) > Enumerable.Range(0, 200).Average(x => light[x, 0]) + 20);
        });
    }

    // With RBI on, a flood frame and flush frames (RbiFlushes in all) run before the exposure and
    // are read off and dropped: the image is the exposure's own.
    [Fact]
    public void RbiFloodAndFlushesRunBeforeTheExposure()
    {
        AsClient(() =>
        {
            var camera = new LegacyCamera { UseRbi = true, RbiFlushes = 2, RbiExposure = 500, Connected = true };
            camera.NumX = 64;
            camera.NumY = 32;
            var watch = Stopwatch.StartNew();
            var image = Expose(camera, 0.1);
            Assert.InRange(watch.ElapsedMilliseconds, 600, 10000);
            Assert.InRange(image.Cast<int>().Max(), 1000, 1100);
            camera.Connected = false;
            camera.Dispose();
        });
    }

    // A request that the exposure's checks refuse throws from StartExposure, where the client
    // sees it.
    [Fact]
    public void StartExposureThrowsWhatTheChecksRefuse()
    {
        AsClient(() =>
        {
            var camera = new LegacyCamera { Connected = true };
            camera.NumX = 2000;
            Assert.Throws<InvalidValueException>(() => camera.StartExposure(0.1, true));
            camera.Connected = false;
            camera.Dispose();
        });
    }

    // An aborted exposure leaves no image ready.
    [Fact]
    public void AbortedExposureLeavesNoImage()
    {
        AsClient(() =>
        {
            var camera = new LegacyCamera { Connected = true };
            camera.NumX = 64;
            camera.NumY = 32;
            camera.StartExposure(1.0, true);
            Thread.Sleep(300);
            camera.AbortExposure();
            Thread.Sleep(2500);
            Assert.False(camera.ImageReady);
            camera.Connected = false;
            camera.Dispose();
        });
    }

    // Each camera keeps its own log: disposing one, twice, leaves another's log working.
    [Fact]
    public void DisposingOneCameraKeepsAnothersLog()
    {
        AsClient(() =>
        {
            var first = new LegacyCamera();
            var second = new LegacyCamera();
            first.Dispose();
            first.Dispose();
            second.IsLogEnabled = true;
            Assert.True(second.IsLogEnabled);
            second.Dispose();
        });
    }
}
