/*
 * Checks the log-level gate of both driver bases. Each test writes lines at several levels to a
 * real log file, disposes the driver so the file is complete, then searches the text. The nested
 * drivers override only what the bases require, and their profile methods do nothing.
 */
using System.Collections.Generic;
using System.IO;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using Xunit;

public class LogLevelTests
{
    class Driver : DriverBase
    {
        protected override AscomDriver AscomDriver => AscomDriver.Focuser;
        protected override string LogName => "Tests.Contracts";
        protected override void ReadProfile(Profile driverProfile) { }
        protected override void WriteProfile(Profile driverProfile) { }
    }

    class ServerDriver : InternalServerDriverBase<List<string>>
    {
        /// <summary>
        /// No client is needed, since these tests only log.
        /// </summary>
        protected override List<string> Client => null;
        protected override AscomDriver AscomDriver => AscomDriver.LanvenoProGen3;
        protected override string LogName => "Tests.Contracts";
        protected override void ReadProfile(Profile driverProfile) { }
        protected override void WriteProfile(Profile driverProfile) { }
    }

    // The log file is complete once the driver is disposed; the test removes it.
    static string TakeLog(string file)
    {
        // A driver that wrote nothing leaves no file, which reads as empty text. The folder is
        // removed only when nothing else is left in it.
        var text = File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        File.Delete(file);
        var folder = Path.GetDirectoryName(file);
        if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
            Directory.Delete(folder);
        return text;
    }

    [Fact]
    public void DriverBaseWritesMessagesAtItsLogLevelAndAbove()
    {
        var driver = new Driver { LogLevel = LanvenoLogLevel.Debug };
        // Taken up front, since the driver is disposed before the file is read.
        var file = driver.LogFile.LogFileName;
        driver.LogMessage("verbose-line", "Test", LanvenoLogLevel.Verbose);
        driver.LogMessage("debug-line", "Test", LanvenoLogLevel.Debug);
        driver.LogMessage("information-line", "Test");
        // Raising the level mid-run drops the next default-level line, while LogError still gets
        // through.
        driver.LogLevel = LanvenoLogLevel.Error;
        driver.LogMessage("late-line", "Test");
        driver.LogError("error-line", null, "Test");
        driver.Dispose();
        var log = TakeLog(file);
        Assert.DoesNotContain("verbose-line", log);
        Assert.Contains("debug-line", log);
        Assert.Contains("information-line", log);
        Assert.DoesNotContain("late-line", log);
        Assert.Contains("error-line", log);
    }

    [Fact]
    public void InternalServerDriverBaseGatesMessagesAndTraceTheSameWay()
    {
        var driver = new ServerDriver { LogLevel = LanvenoLogLevel.Verbose };
        var file = driver.LogFile.LogFileName;
        Assert.True(driver.IsTraceEnabled);
        driver.LogMessage("verbose-line", "Test", LanvenoLogLevel.Verbose);
        // Moving to Information turns trace off and filters out the debug line that follows.
        driver.LogLevel = LanvenoLogLevel.Information;
        Assert.False(driver.IsTraceEnabled);
        driver.LogMessage("debug-line", "Test", LanvenoLogLevel.Debug);
        driver.LogMessage("error-line", "Test", LanvenoLogLevel.Error);
        driver.Dispose();
        var log = TakeLog(file);
        Assert.Contains("verbose-line", log);
        Assert.DoesNotContain("debug-line", log);
        Assert.Contains("error-line", log);
    }
}
