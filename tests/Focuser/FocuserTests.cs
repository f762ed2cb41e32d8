using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO;
using RendaRix;
using Xunit;

// The focuser driver against the device library stand-in (stubs/native/libfli.c: extent from
// LANVENO_FOCUSER_EXTENT, 5000 steps a second). Each test keeps its profile in a folder of its own.
public class FocuserTests : IDisposable
{
    const string DriverId = "ASCOM.LANVENO.Focuser";
    readonly TestEnvironment _environment = new TestEnvironment(TestEnvironment.NewRoot("FocuserTests"), "LANVENO_FOCUSER_EXTENT");

    public void Dispose() => _environment.Dispose();

    /// <summary>
    /// Values are objects, so ints, bools, strings and enum names can be stored side by side;
    /// GetProfile reads each back as its string form.
    /// </summary>
    static void SetProfile(params (string name, object value)[] values) => TestEnvironment.SetProfile("Focuser", DriverId, values);

    static string GetProfile(string name) => TestEnvironment.GetProfile("Focuser", DriverId, name);

    static Focuser Connect(int extent)
    {
        Environment.SetEnvironmentVariable("LANVENO_FOCUSER_EXTENT", extent.ToString());
        var focuser = new Focuser { Connected = true };
        // Checking here makes a failed connection fail at the connect, not at a later read.
        Assert.True(focuser.Connected);
        return focuser;
    }

    static void Disconnect(Focuser focuser)
    {
        focuser.Connected = false;
        focuser.Dispose();
    }

    /// <summary>
    /// Waits with no time limit, checking every 50 ms, until IsMoving turns false.
    /// </summary>
    static void MoveAndWait(IFocuserV3 focuser, int position)
    {
        focuser.Move(position);
        while (focuser.IsMoving)
            Thread.Sleep(50);
    }

    // The host's job: connect (homing to half the extent), move, read position and temperature,
    // halt a move, disconnect.
    [Fact]
    public void ConnectsHomesMovesHaltsAndDisconnects()
    {
        SetProfile(("HomeMode", (int) HomeModes.FullExtentHalf));
        IFocuserV3 focuser = Connect(7000);
        // FullExtentHalf on an extent of 7000 homes to 7000 / 2 = 3500.
        Assert.Equal(3500, focuser.Position);
        MoveAndWait(focuser, 2000);
        Assert.Equal(2000, focuser.Position);
        MoveAndWait(focuser, 6000);
        Assert.Equal(6000, focuser.Position);
        // The driver writes the position it reaches to the profile.
        Assert.Equal("6000", GetProfile("LastKnownPosition"));
        Assert.InRange(focuser.Temperature, 22.5, 23.0);

        // From 6000, 300 ms at 5000 steps a second is about 1500 steps, so the halt should land
        // near 4500; the range only requires that the move started and did not finish.
        focuser.Move(500);
        Thread.Sleep(300);
        focuser.Halt();
        while (focuser.IsMoving)
            Thread.Sleep(50);
        Assert.InRange(focuser.Position, 501, 5999);

        focuser.Connected = false;
        Assert.False(focuser.Connected);
        Assert.Throws<NotConnectedException>(() => focuser.Position);
        focuser.Dispose();
    }

    // Below an extent of 10000 a move goes out in chunks of at most 4000 steps; a longer axis takes
    // it whole.
    [Fact]
    public void SplitsMovesIntoChunksOfAtMost4000StepsBelowAnExtentOf10000()
    {
        // Mode 1 homes to 0, so the first move below starts from 0.
        SetProfile(("HomeMode", 1));
        // A second handle on the same focuser reads the remaining steps while the driver's own
        // handle moves it.
        Assert.Equal(0, Wrapper.Open(out var watch, "flifoc0", (int) (LanvenoConnectionDomains.Usb | LanvenoConnectionDomains.Focuser)));
        try
        {
            // Samples the pending steps every 5 ms and keeps the largest, then checks that the
            // move still ended at its target.
            int MostStepsPending(IFocuserV3 focuser, int position)
            {
                var most = 0;
                focuser.Move(position);
                while (focuser.IsMoving)
                {
                    Wrapper.GetStepsRemaining(watch, out var steps);
                    most = Math.Max(most, steps);
                    Thread.Sleep(5);
                }
                Assert.Equal(position, focuser.Position);
                return most;
            }

            var focuser = Connect(9000);
            Assert.Equal(0, focuser.Position);
            // On 9000 the 8500-step move goes out as chunks of at most 4000 (such as 4000, 4000,
            // 500), so no sample can exceed 4000; the lower bound allows for the lag before the
            // first sample.
            Assert.InRange(MostStepsPending(focuser, 8500), 3000, 4000);
            Disconnect(focuser);

            // Without homing the focuser stays at 8500, where the last move left it, so moving to
            // 0 on the 20000 axis is a single move of 8500 steps.
            SetProfile(("HomeMode", (int) HomeModes.NoHoming));
            focuser = Connect(20000);
            Assert.InRange(MostStepsPending(focuser, 0), 8000, 8500);
            Disconnect(focuser);
        }
        finally
        {
            // Closed in finally so the watching handle does not stay open after a failed
            // assertion.
            Wrapper.Close(watch);
        }
    }

    // MaxIncrement is the extent up to 4000, then 4000, and the whole extent above 10000; MaxStep
    // leaves room for the backlash.
    [Fact]
    public void MaxStepAndMaxIncrementFollowTheExtent()
    {
        SetProfile(("HomeMode", 1), ("Backlash", 50));
        // Each pair is an extent and the MaxIncrement expected for it: 3000 stays 3000, 7000 is
        // capped at 4000, and 20000 is taken whole.
        foreach (var (extent, maxIncrement) in new[] { (3000, 3000), (7000, 4000), (20000, 20000) })
        {
            var focuser = Connect(extent);
            Assert.Equal(maxIncrement, focuser.MaxIncrement);
            Assert.Equal(extent - 50, focuser.MaxStep);
            Disconnect(focuser);
        }
    }

    // Every homing mode drives home to 0 first and then out to its position and the backlash
    // beyond it, stepping the backlash back in at the end (so mode 1 never steps below 0).
    [Fact]
    public void HomingEndsAtTheModesPosition()
    {
        // LastKnownPosition feeds the memorized-position mode and HomeTo feeds mode 4, so each
        // mode has a distinct expected position.
        SetProfile(("Backlash", 50), ("LastKnownPosition", 1234), ("HomeTo", 2500));
        foreach (var (mode, position) in new[] { (1, 0), ((int) HomeModes.FullExtentHalf, 3500), ((int) HomeModes.MemorizedPosition, 1234), (4, 2500) })
        {
            SetProfile(("HomeMode", mode));
            var focuser = Connect(7000);
            // PosAfterHome is not public, so it is read by reflection; it should sit one backlash
            // (50) beyond the final position.
            var posAfterHome = typeof(Focuser).GetProperty("PosAfterHome", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(focuser);
            Assert.Equal((position, position + 50), (focuser.Position, (int) posAfterHome));
            Disconnect(focuser);
        }
    }

    // Closing the homing dialog cancels the homing, and the focuser, not homed, does not move out.
    [Fact]
    public void CancelledHomingProhibitsMovingOut()
    {
        SetProfile(("HomeMode", (int) HomeModes.FullExtentHalf));
        void Handler(object sender, EventArgs e)
        {
            // The homing form is found by its title; until it opens, the handler returns and waits
            // for the next idle.
            var form = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "LANVENO Focuser Homing");
            if (form == null)
                return;
            // Unsubscribing before closing makes sure only this one form is closed.
            Application.Idle -= Handler;
            form.Close();
        }
        Application.Idle += Handler;
        // The long extent makes homing long enough for the form to be closed before it finishes.
        var focuser = Connect(20000);
        while (focuser.IsMoving)
            Thread.Sleep(50);
        // A move inward would still be allowed; only moving out past the current position needs
        // the focuser to be homed.
        Assert.Equal("Focuser must be HOMED before it can be moved out", Assert.Throws<Exception>(() => focuser.Move(focuser.Position + 100)).Message);
        Disconnect(focuser);
    }

    [Fact]
    public void ReadsAndWritesItsProfileKeysWithTheirDefaults()
    {
        // With a fresh profile, writing it stores every key's default value.
        using (var focuser = new Focuser())
            focuser.WriteProfile();
        Assert.Equal("False", GetProfile("Trace Level"));
        Assert.Equal("False", GetProfile("ScanSerial"));
        Assert.Equal("True", GetProfile("ScanUSB"));
        Assert.Equal(TemperatureType.Internal, Enum.Parse(typeof(TemperatureType), GetProfile("TemperatureSensor")));
        Assert.Equal("0", GetProfile("HomeMode"));
        Assert.Equal("-1", GetProfile("HomeTo"));
        Assert.Equal("50", GetProfile("Backlash"));
        Assert.Equal("flifoc0", GetProfile("Port"));
        Assert.Equal("770", GetProfile("Domain"));

        // Non-default values for every key; a new Focuser that writes back the same values shows
        // it read each one.
        SetProfile(("ScanSerial", true), ("ScanUSB", false), ("TemperatureSensor", "External"), ("HomeMode", 3), ("HomeTo", 100), ("Backlash", 20), ("Port", "flifoc1"), ("Domain", 771));
        using (var focuser = new Focuser())
            focuser.WriteProfile();
        Assert.Equal(new[] { "True", "False", "3", "100", "20", "flifoc1", "771" },
            new[] { "ScanSerial", "ScanUSB", "HomeMode", "HomeTo", "Backlash", "Port", "Domain" }.Select(GetProfile));
        Assert.Equal(TemperatureType.External, Enum.Parse(typeof(TemperatureType), GetProfile("TemperatureSensor")));
    }

    // The setup dialog lists the focusers, shows the profile's values, and OK writes the choices,
    // which the next dialog reads back.
    [Fact]
    public void SetupDialogWritesTheChosenValuesOnOk()
    {
        // Runs use on the dialog once it is shown, then closes it with OK or Cancel.
        void OnShown(Action<SetupDialogForm> use, bool ok)
        {
            // The handler is attached before SetupDialog is called, so it runs in the idle time of
            // the dialog's message loop and drives the dialog while SetupDialog is still waiting
            // for it to close.
            void Handler(object sender, EventArgs e)
            {
                var form = Application.OpenForms.OfType<SetupDialogForm>().FirstOrDefault();
                if (form == null)
                    return;
                Application.Idle -= Handler;
                use(form);
                (ok ? form.AcceptButton : form.CancelButton).PerformClick();
            }
            Application.Idle += Handler;
        }

        string[] ports = null;
        // The -1 home mode cannot come from the dialog, so the assertion on it proves the handler
        // ran.
        var shown = (homeMode: -1, backlash: 0, sensor: TemperatureType.Internal);
        using (var focuser = new Focuser())
        {
            OnShown(form =>
            {
                ports = ((ComboBox) form.Controls.Find("comboPorts", true).Single()).Items.Cast<object>().Select(x => x.ToString()).ToArray();
                shown = (form.HomeMode, form.Backlash, form.TemperatureSensor);
                form.HomeMode = (int) HomeModes.FullExtentHalf;
                form.Backlash = 80;
                form.TemperatureSensor = TemperatureType.External;
            }, true);
            focuser.SetupDialog();
        }
        Assert.Equal(new[] { "flifoc0 - LANVENO USB Focuser" }, ports);
        Assert.Equal((0, 50, TemperatureType.Internal), shown);
        Assert.Equal("2", GetProfile("HomeMode"));
        Assert.Equal("80", GetProfile("Backlash"));
        Assert.Equal(TemperatureType.External, Enum.Parse(typeof(TemperatureType), GetProfile("TemperatureSensor")));
        // Port and Domain come from the only focuser listed, which OK keeps.
        Assert.Equal("flifoc0", GetProfile("Port"));
        Assert.Equal("770", GetProfile("Domain"));

        using (var focuser = new Focuser())
        {
            // This dialog only reads the values and is closed with Cancel, so what it shows is
            // what the first dialog's OK stored.
            OnShown(form => shown = (form.HomeMode, form.Backlash, form.TemperatureSensor), false);
            focuser.SetupDialog();
        }
        Assert.Equal(((int) HomeModes.FullExtentHalf, 80, TemperatureType.External), shown);
    }
}
