/*
 * Round-trips camera profile values through LanvenoProfileStore under a driver id made for each
 * test instance, and unregisters that id on Dispose. A single stored value comes back alongside
 * the declared defaults, and a whole written profile comes back field by field.
 */
using System;
using System.IO;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using Xunit;

public class ProfileStoreTests : IDisposable
{
    // A driver id of its own keeps the test away from the user's real profile.
    readonly string _driverId = "Tests.Contracts." + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        // Removes the test's own id from the Camera profiles.
        using (var profile = new Profile { DeviceType = "Camera" })
            profile.Unregister(_driverId);
    }

    [Fact]
    public void ReadsBackWhatWasWrittenAndTheDeclaredDefaultForTheRest()
    {
        // Only FileSaveName is stored, so every other property reads as its default.
        Assert.True(LanvenoProfileStore.WriteProfileValue(nameof(ILanvenoProProfile.FileSaveName), "night", _driverId));
        var read = LanvenoProfileStore.ReadProfile(_driverId);
        Assert.Equal("night", read.FileSaveName);
        Assert.Equal(3800u, read.MergeThreshold);
        Assert.Equal(FinalDataType.Merged, read.FramePassChannel);
        Assert.Equal(LanvenoLogLevel.Information, read.LogLevel);
        Assert.Equal(0.1, read.MergeCalcExposureStart);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LANVENO", "ASCOM"), read.FileSaveFolder);

        // Each value differs from the default asserted above, so reading it back proves it was
        // stored.
        ILanvenoProProfile written = new LanvenoProProfile
        {
            FramePassChannel = FinalDataType.HDR, LogLevel = LanvenoLogLevel.Verbose,
            MergeCoefficientsType = MergeCoefficientsType.UseDialog, MergeCalcExposureStep = 0.25,
            MergeThreshold = 1234, ScaleX16 = false, FileSaveFolder = "/data/frames", DeviceProfileName = "Kepler 4040",
        };
        LanvenoProfileStore.WriteProfile(written, _driverId);
        read = LanvenoProfileStore.ReadProfile(_driverId);
        Assert.Equal(FinalDataType.HDR, read.FramePassChannel);
        Assert.Equal(LanvenoLogLevel.Verbose, read.LogLevel);
        Assert.Equal(MergeCoefficientsType.UseDialog, read.MergeCoefficientsType);
        Assert.Equal(0.25, read.MergeCalcExposureStep);
        Assert.Equal(1234u, read.MergeThreshold);
        Assert.False(read.ScaleX16);
        Assert.Equal("/data/frames", read.FileSaveFolder);
        Assert.Equal("Kepler 4040", read.DeviceProfileName);
    }
}
