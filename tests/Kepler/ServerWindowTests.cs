using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using ASCOM.LANVENO.Kepler;
using ElvoLor;
using FitsUtilities;
using LANVENO.Server.Contracts;
using Xunit;

// The server window (WPF, which cannot open here) talks to the driver through IAscomCameraDriver,
// and the driver to it through ILanvenoCallback; a recorder takes the window's place.
public class ServerWindowTests : KeplerTest
{
    class Window : RealProxy
    {
        public readonly List<string> Calls = new List<string>();

        public Window() : base(typeof(ILanvenoCallback)) { }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage) msg;
            lock (Calls)
                Calls.Add($"{call.MethodName}({string.Join(", ", call.Args.Select(x => x is string[] a ? string.Join(";", a) : x))})");
            return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
        }
    }

    static readonly FieldInfo CamClient = typeof(Camera).GetField("_camClient", BindingFlags.NonPublic | BindingFlags.Static);
    readonly Window _window = new Window();

    public ServerWindowTests() => CamClient.SetValue(null, _window.GetTransparentProxy());

    public override void Dispose()
    {
        base.Dispose();
        CamClient.SetValue(null, null);
    }

    // The window's commands change the driver, the camera and the profile, and the ServerCommand
    // gate keeps them from coming back to the window; the host's own changes go to the window.
    [Fact]
    public void WindowCommandsReachTheDriverWithoutEcho()
    {
        var camera = Connect();
        Assert.Contains("ConnectCamera(True)", _window.Calls);
        _window.Calls.Clear();
        IAscomCameraDriver driver = camera;
        driver.SetModeIndex(1);
        driver.SetGainIndex(GainTable.LDR, 3);
        driver.SetBlackValue(300, FPROBLACKADJUSTCHAN.LDR, true);
        driver.SetSaveChannel(FinalDataType.HDR, true);
        driver.ForceTraining();
        Assert.Empty(_window.Calls);
        Assert.Equal((1, 3, 300u, true), (camera.ModeIndex, camera.LdrGainIndex, camera.BlackLevelLo, camera.IsSaveHdr));
        Expose(camera, 0);
        Assert.Equal(300, camera.CurrentFrameMetadata.BlackLevelAdjust);

        _window.Calls.Clear();
        camera.BlackLevelLo = 400;
        Assert.Equal(new[] { "SetBlackLevel(400, LDR)" }, _window.Calls);
        camera.Connected = false;
        Assert.Equal(("1", "3", "400", "True"), (GetProfile("DeviceMode"), GetProfile("LdrGainIndex"), GetProfile("BlackLevelLo"), GetProfile("IsSaveHdr")));
    }

    // The filter wheel link: the wheel's driver, as a client of the service that connect starts
    // (TCP port 12345, one JSON line a call), hands connection, names and position to the driver,
    // which passes them on to the window; the wheel name that the window sends back goes into the
    // file names and the FITS header.
    [Fact]
    public void FilterWheelLinkReachesTheDriverAndItsFiles()
    {
        SetProfile(("FileSaveAsFits", true));
        var camera = Connect();
        _window.Calls.Clear();
        using (var client = ServiceClient())
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            foreach (var call in new[] { "\"ConnectFilterWheel\",\"Args\":[true]", "\"SetFilterWheelNames\",\"Args\":[[\"Red\",\"Green\",\"Blue\"]]", "\"SetFilterWheelPos\",\"Args\":[1]" })
            {
                writer.WriteLine("{\"Service\":\"ILanvenoCallback\",\"Method\":" + call + "}");
                Assert.Equal("{\"Result\":null}", reader.ReadLine());
            }
        }
        Assert.Equal((true, 1), (camera.ConnectFilterWheel, camera.FilterWheelPos));
        Assert.Equal(new[] { "Red", "Green", "Blue" }, camera.FilterWheelNames);
        Assert.Equal(new[] { "ConnectFilterWheel(True)", "SetFilterWheelNames(Red;Green;Blue)", "SetFilterWheelPos(1)" }, _window.Calls);

        ((IAscomCameraDriver) camera).SetFilterWheelName("Green");
        Area(camera, 4, 0, 0, 8, 4);
        Expose(camera, 0.1);
        var file = Directory.GetFiles(Frames, "*-merged.fits", SearchOption.AllDirectories).Single();
        Assert.Contains("_Green_", Path.GetFileName(file));
        Assert.Equal("Green", FitsUtils.GetCards(file)["FILTER"].ValueStr);
    }

    // The service starts on its own task: the first connection may come before it listens.
    static TcpClient ServiceClient()
    {
        for (var attempt = 1; ; attempt++)
            try
            {
                return new TcpClient("127.0.0.1", 12345);
            }
            catch (SocketException) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
    }
}
