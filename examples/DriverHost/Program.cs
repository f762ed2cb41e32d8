// Example host: plays the ASCOM client of a driver, which it creates by ProgId the way COM would.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using ASCOM.DeviceInterface;

static class Program
{
    static Thread _client;

    // A local server (an exe) is started as COM starts one, on a thread of its own. The client's part
    // runs on another thread, which asks COM for the object by ProgId; once that thread has ended,
    // nothing holds the object, and the server ends by itself when its GC watch has collected it.
    static int Serve(Assembly server, string[] args)
    {
        new Thread(() => Console.WriteLine($"local server ended by itself: {server.EntryPoint.Invoke(null, new object[] { new[] { "-Embedding" } })}")).Start();
        var code = 1;
        _client = new Thread(() => code = Main(args));
        _client.Start();
        _client.Join();
        return code;
    }

    // DriverHost <ProgId> <assembly file or name> setup
    // DriverHost <ProgId> <assembly file or name> <focuser: positions to move to; "halt" before one halts that move>
    // DriverHost <ProgId> <assembly file or name> <filter wheel: positions to set>
    // DriverHost <ProgId> <assembly file or name> <camera: exposure in seconds> [light | dark]
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: DriverHost <ProgId> <assembly file or name> setup | <focuser positions, halt>");
            return 2;
        }
        var progId = args[0];
        var assembly = File.Exists(args[1]) ? Assembly.LoadFrom(args[1]) : Assembly.Load(args[1]);
        var rest = args.Skip(2).ToArray();
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types; // classes that need a part Mono lacks (WPF views) are left out
        }
        var type = types.FirstOrDefault(t => t != null && (t.GetCustomAttribute<ProgIdAttribute>()?.Value ?? t.FullName) == progId);
        if (type == null)
        {
            Console.WriteLine($"No class {progId} in {assembly.GetName().Name}");
            return 1;
        }
        if (assembly.EntryPoint != null && Thread.CurrentThread != _client)
            return Serve(assembly, args);
        var driver = (IAscomDevice) (assembly.EntryPoint == null ? Activator.CreateInstance(type) : Com.ComRuntime.CreateInstance(progId));
        try
        {
            if (rest[0] == "setup")
            {
                driver.SetupDialog();
                return 0;
            }
            driver.Connected = true;
            Console.WriteLine($"{driver.Description}, {driver.DriverInfo}: connected {driver.Connected}");
            if (!driver.Connected)
                return 1;
            switch (driver)
            {
                case IFocuserV3 focuser:
                    Console.WriteLine($"Position {focuser.Position}, MaxStep {focuser.MaxStep}, Temperature {focuser.Temperature:0.00} C");
                    for (var i = 0; i < rest.Length; i++)
                    {
                        var halt = rest[i] == "halt";
                        var target = int.Parse(rest[halt ? ++i : i]);
                        focuser.Move(target);
                        if (halt)
                        {
                            Thread.Sleep(300);
                            focuser.Halt();
                        }
                        while (focuser.IsMoving)
                            Thread.Sleep(100);
                        Console.WriteLine($"Move to {target}{(halt ? " halted" : "")}: Position {focuser.Position}, Temperature {focuser.Temperature:0.00} C");
                    }
                    break;
                case IFilterWheelV2 wheel:
                    Console.WriteLine($"Names {string.Join(", ", wheel.Names)}; Position {wheel.Position}");
                    foreach (var position in rest.Select(short.Parse))
                    {
                        wheel.Position = position;
                        // The position reads -1 until the wheel has turned to the filter.
                        while (wheel.Position == -1)
                            Thread.Sleep(100);
                        Console.WriteLine($"Position set to {position}: Position {wheel.Position}");
                    }
                    break;
                case ICameraV2 camera:
                    var duration = double.Parse(rest[0], CultureInfo.InvariantCulture);
                    var light = rest.Length < 2 || rest[1] != "dark";
                    camera.StartExposure(duration, light);
                    // A driver may start its exposure on a task of its own (the legacy camera): idle
                    // means done only once the exposure time has passed.
                    Thread.Sleep(TimeSpan.FromSeconds(duration));
                    while (!camera.ImageReady && camera.CameraState != CameraStates.cameraIdle)
                        Thread.Sleep(100);
                    var image = (int[,]) camera.ImageArray;
                    var pixels = image.Cast<int>().ToArray();
                    Console.WriteLine($"{(light ? "Light" : "Dark")} {duration} s: image {image.GetLength(0)} x {image.GetLength(1)}, " +
                                      $"min {pixels.Min()}, max {pixels.Max()}, mean {pixels.Average():0.0}, CCD {camera.CCDTemperature:0.0} C");
                    break;
            }
            driver.Connected = false;
            Console.WriteLine($"connected {driver.Connected}");
            return 0;
        }
        finally
        {
            driver.Dispose();
        }
    }
}
