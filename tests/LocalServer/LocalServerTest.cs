using System;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using Xunit;

// The local server's cameras against the device stand-ins (stubs/native: libfli.c's legacy camera
// flicam0, libflipro.c's Cobalt model DC230). Each test keeps the ASCOM profile, the COM class
// registration and the drivers' data in a folder of its own (Mono takes application data from
// XDG_CONFIG_HOME and XDG_DATA_HOME).
public abstract class LocalServerTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "LocalServerTests." + Guid.NewGuid().ToString("N"));
    readonly string _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string _savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string _savedModel = Environment.GetEnvironmentVariable("LANVENO_CAMERA_MODEL");

    protected LocalServerTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("LANVENO_CAMERA_MODEL", "DC230");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedData);
        Environment.SetEnvironmentVariable("LANVENO_CAMERA_MODEL", _savedModel);
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }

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

    protected static void SetProfile(string driverId, params (string name, object value)[] values)
    {
        using var profile = new Profile { DeviceType = "Camera" };
        foreach (var (name, value) in values)
            profile.WriteValue(driverId, name, Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    protected static string GetProfile(string driverId, string name)
    {
        using var profile = new Profile { DeviceType = "Camera" };
        return profile.GetValue(driverId, name, string.Empty, null);
    }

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
