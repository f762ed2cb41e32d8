using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using ASCOM.DeviceInterface;
using Xunit;

// The local server's cameras against the device stand-ins (stubs/native: libfli.c's legacy camera
// flicam0, libflipro.c's Cobalt model DC230). Each test keeps the ASCOM profile, the COM class
// registration and the drivers' data in a folder of its own.
public abstract class LocalServerTest : IDisposable
{
    readonly TestEnvironment _environment = new TestEnvironment(TestEnvironment.NewRoot("LocalServerTests"), "LANVENO_CAMERA_MODEL");

    protected LocalServerTest() => Environment.SetEnvironmentVariable("LANVENO_CAMERA_MODEL", "DC230");

    protected string Root => _environment.Root;

    public void Dispose() => _environment.Dispose();

    // A client's part runs on a thread of its own, as a client process would: once the thread has
    // ended, nothing holds the objects it made, and the GC can finalize them (Mono scans the stacks
    // of living threads conservatively).
    protected static void AsClient(Action action)
    {
        Exception error = null;
        var client = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                error = e;
            }
        });
        client.Start();
        client.Join();
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    protected static void SetProfile(string driverId, params (string name, object value)[] values) => TestEnvironment.SetProfile("Camera", driverId, values);

    protected static string GetProfile(string driverId, string name) => TestEnvironment.GetProfile("Camera", driverId, name);

    // The host's exposure: StartExposure, wait for ImageReady, take ImageArray.
    protected static int[,] Expose(ICameraV2 camera, double seconds, bool light = true)
    {
        camera.StartExposure(seconds, light);
        var end = DateTime.Now.AddSeconds(seconds + 20);
        while (!camera.ImageReady && DateTime.Now < end)
            Thread.Sleep(20);
        Assert.True(camera.ImageReady);
        return (int[,]) camera.ImageArray;
    }
}
