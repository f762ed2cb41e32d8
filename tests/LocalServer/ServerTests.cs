using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Camera.LocalServer;
using Com;
using ElvoLor;
using Xunit;

// The local server's start (Server.Main) as an installer and COM run it.
public class ServerTests : LocalServerTest
{
    const string Legacy = "ASCOM.LANVENO.LocalServer.LegacyCamera";
    const string Cobalt = "ASCOM.LANVENO.LocalServer.CobaltCamera";
    const string Kepler = "ASCOM.LANVENO.LocalServer.KeplerCamera";

    // /register enters the classes marked [ServedClassName], and only those, in the ASCOM profile
    // under their display names and with COM; /unregister takes them out again.
    [Fact]
    public void RegistersItsThreeCamerasThenUnregistersThem()
    {
        var cameras = Path.Combine(Root, "ASCOM", "Profile", "Camera");
        Assert.Equal(0, Server.Main(new[] { "/register" }));
        Assert.Equal(new[] { Cobalt, Kepler, Legacy }, Directory.GetFiles(cameras).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n));
        Assert.Equal("ASCOM Camera Driver for LANVENO Legacy LocalServer", GetProfile(Legacy, string.Empty));

        Assert.Equal(0, Server.Main(new[] { "/unregister" }));
        Assert.Empty(Directory.GetFiles(cameras));
        Assert.Equal(unchecked((int)0x80040154), Assert.Throws<COMException>(() => ComRuntime.CreateInstance(Legacy, 0)).ErrorCode);
    }

    // Serving: a client gets a camera by ProgId, connects it and drops it still connected. Once the
    // GC has finalized it the server ends by itself, its class objects are gone, and the hardware
    // class has been disposed, which closed the camera.
    [Fact]
    public void ServesACameraUntilItIsReleasedThenEnds()
    {
        var server = Serve();
        AsClient(() =>
        {
            var camera = (ICameraV2) ComRuntime.CreateInstance(Cobalt);
            camera.Connected = true;
            Assert.Equal("LANVENO Cobalt DC230-42", camera.SensorName);
        });

        Assert.True(server.Join(TimeSpan.FromSeconds(30)));
        Assert.Throws<COMException>(() => ComRuntime.CreateInstance(Cobalt, 100));
        var device = WrapperPro.GetCameraList().Item2[0];
        Assert.True(WrapperPro.Open(out var handle, ref device) >= 0);
        WrapperPro.Close(handle);
    }

    // ExitIf ends serving only once the last object of all the clients' has gone.
    [Fact]
    public void KeepsServingWhileAnyObjectLives()
    {
        var server = Serve();
        using var created = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var holder = new Thread(() =>
        {
            var camera = ComRuntime.CreateInstance(Legacy);
            created.Set();
            release.Wait();
            GC.KeepAlive(camera);
        });
        holder.Start();
        created.Wait();
        AsClient(() => ComRuntime.CreateInstance(Legacy));

        Assert.False(server.Join(TimeSpan.FromSeconds(3)));
        release.Set();
        holder.Join();
        Assert.True(server.Join(TimeSpan.FromSeconds(30)));
    }

    // The Kepler camera served: ASCOM.LANVENO's driver under the server's ProgId, counted down like the others
    // once released after a connect (its log methods, lent to Prelude, come back at Dispose).
    [Fact]
    public void ServesTheKeplerCameraUntilItIsReleased()
    {
        Environment.SetEnvironmentVariable("LANVENO_CAMERA_MODEL", "4040");
        var server = Serve();
        AsClient(() =>
        {
            var camera = (ICameraV2) ComRuntime.CreateInstance(Kepler);
            camera.Connected = true;
            Assert.Equal("LANVENO Kepler KL4040", camera.SensorName);
            camera.Connected = false;
            camera.Dispose();
        });

        Assert.True(server.Join(TimeSpan.FromSeconds(30)));
    }

    // Registers the server and starts it as COM does; the objects that earlier tests dropped are
    // finalized first, so that the count starts from this test's objects.
    static Thread Serve()
    {
        Server.Main(new[] { "/register" });
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var server = new Thread(() => Server.Main(new[] { "-Embedding" })) { IsBackground = true };
        server.Start();
        return server;
    }
}
