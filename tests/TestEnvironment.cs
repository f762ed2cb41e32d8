using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ASCOM.Utilities;

// Gives tests application data of their own (Mono takes it from XDG_CONFIG_HOME and XDG_DATA_HOME:
// the ASCOM profile, the COM class registration, the drivers' settings folders), away from the
// user's and from other test runs, and puts back every variable it names when disposed.
public sealed class TestEnvironment : IDisposable
{
    readonly Dictionary<string, string> _saved;

    public TestEnvironment(string root, params string[] restored)
    {
        Root = root;
        _saved = new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" }.Concat(restored).ToDictionary(name => name, Environment.GetEnvironmentVariable);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public string Root { get; }

    public static string NewRoot(string name) => Path.Combine(Path.GetTempPath(), name + "." + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        foreach (var variable in _saved)
            Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }

    public static void SetProfile(string deviceType, string driverId, params (string name, object value)[] values)
    {
        using var profile = new Profile { DeviceType = deviceType };
        foreach (var (name, value) in values)
            profile.WriteValue(driverId, name, Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    public static string GetProfile(string deviceType, string driverId, string name)
    {
        using var profile = new Profile { DeviceType = deviceType };
        return profile.GetValue(driverId, name, string.Empty, null);
    }
}
