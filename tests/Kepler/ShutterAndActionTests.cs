using System.Linq;
using ASCOM;
using LANVENO.Server.Contracts;
using Xunit;

public class ShutterAndActionTests : KeplerTest
{
    // The host's job: with the ASCOM controlled shutter (the default) the camera opens it for
    // light frames by itself and SetShutter requests are skipped; with the override the shutter
    // stays as SetShutter leaves it for light frames, while a dark frame closes it and reopens it.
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
        Assert.False(Lit(camera, false));
        Assert.True(Lit(camera));
    }

    // A frame of 0.1 s (light, or dark when asked) at bin 4 in low gain, where the dark level is
    // 189 (x16).
    static bool Lit(ASCOM.LANVENO.Kepler.Camera camera, bool light = true)
    {
        camera.FramePassChannel = FinalDataType.LDR;
        Area(camera, 4, 0, 0, 8, 4);
        return Expose(camera, 0.1, light).Cast<int>().Max() > 189 * 16;
    }

    // A Set/Get pair of SupportedActions, the modes list, and an unknown verb.
    [Fact]
    public void AnswersTheSupportedActionsAndRejectsOthers()
    {
        var camera = Connect();
        Assert.Equal(("1", "1"), (camera.Action("SetFramePassChannel", "1"), camera.Action("GetFramePassChannel", "")));
        Assert.Equal(FinalDataType.HDR, camera.FramePassChannel);
        Assert.Equal("HDR;0\nLDR;1", camera.Action("GetModesList", ""));

        Assert.Throws<MethodNotImplementedException>(() => camera.Action("SetFocus", "1"));
    }
}
