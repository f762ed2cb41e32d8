using System.Linq;
using ASCOM;
using LANVENO.Server.Contracts;
using Xunit;

public class ShutterAndActionTests : KeplerTest
{
    // The host's job: with the ASCOM controlled shutter (the default) the camera opens it for
    // light frames by itself and SetShutter requests are skipped; with the override the shutter
    // stays as SetShutter leaves it, for light frames too.
    [Fact]
    public void ShutterFollowsTheFrameOrTheOverride()
    {
        var camera = Connect();
        Assert.True(camera.HasShutter);
        camera.Action("SetShutter", "close");
        Assert.True(Lit(camera));
        camera.Action("SetAscomControlsShutter", "false");
        camera.Action("SetShutter", "close");
        Assert.False(Lit(camera));
        camera.Action("SetShutter", "open");
        Assert.True(Lit(camera));
    }

    // A light frame of 0.1 s at bin 4 in low gain, where the dark level is 189 (x16).
    static bool Lit(ASCOM.LANVENO.Kepler.Camera camera)
    {
        camera.FramePassChannel = FinalDataType.LDR;
        Area(camera, 4, 0, 0, 8, 4);
        return Expose(camera, 0.1).Cast<int>().Max() > 189 * 16;
    }

    // Each verb of SupportedActions once, and an unknown verb.
    [Fact]
    public void AnswersTheSupportedActionsAndRejectsOthers()
    {
        var camera = Connect();
        var verbs = camera.SupportedActions.Cast<string>().ToList();
        string Act(string verb, string parameters = "")
        {
            Assert.True(verbs.Remove(verb), verb);
            return camera.Action(verb, parameters);
        }

        Assert.Equal("", Act("SetAscomControlsShutter", "false"));
        Assert.Equal("false", Act("GetAscomControlsShutter"));
        Assert.Equal("", Act("SetShutter", "open"));
        Assert.Equal("1", Act("SetMode", "1"));
        Assert.Equal("Mode = LDR, Index = 1", Act("GetMode"));
        Assert.Equal("HDR;0\nLDR;1", Act("GetModesList"));
        Assert.Equal("3", Act("SetLowGain", "3"));
        Assert.Equal("3", Act("GetLowGain"));
        Assert.EndsWith(";1", Act("GetLowGainTable").Split('\n')[0]);
        Assert.Equal("5", Act("SetHighGain", "5"));
        Assert.Equal("5", Act("GetHighGain"));
        Assert.Equal(58, Act("GetHighGainTable").Split('\n').Length);
        Assert.Equal(("200", "200"), (Act("SetBlackLevelLo", "200"), Act("GetBlackLevelLo")));
        Assert.Equal(("300", "300"), (Act("SetBlackLevelHi", "300"), Act("GetBlackLevelHi")));
        Assert.Equal(("30", "30"), (Act("SetBlackSunLo", "30"), Act("GetBlackSunLo")));
        Assert.Equal(("40", "40"), (Act("SetBlackSunHi", "40"), Act("GetBlackSunHi")));
        Assert.Equal(("1", "1"), (Act("SetFramePassChannel", "1"), Act("GetFramePassChannel")));
        Assert.Equal(("True", "True"), (Act("SetDoIntegrateFrames", "true"), Act("GetDoIntegrateFrames")));
        Assert.Equal(("2", "2"), (Act("SetSumFramesCount", "2"), Act("GetSumFramesCount")));
        Assert.Empty(verbs);
        Assert.Equal(FinalDataType.HDR, camera.FramePassChannel);

        Assert.Throws<MethodNotImplementedException>(() => camera.Action("SetFocus", "1"));
    }
}
