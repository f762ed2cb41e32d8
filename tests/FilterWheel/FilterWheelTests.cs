using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO;
using RendaRix;
using Xunit;

// The filter wheel driver against the device library stand-in (stubs/native/libfli.c: flifw0, five
// filters, a quarter second from one to the next). Each test keeps its profile in a folder of its own.
public class FilterWheelTests : IDisposable
{
    const string DriverId = "ASCOM.LANVENO.FilterWheel";
    const int WheelDomain = (int) Domain.Usb | (int) Device.FilterWheel;
    readonly TestEnvironment _environment = new TestEnvironment(TestEnvironment.NewRoot("FilterWheelTests"));

    public void Dispose() => _environment.Dispose();

    static string GetProfile(string name) => TestEnvironment.GetProfile("FilterWheel", DriverId, name);

    static void WaitForPosition(IFilterWheelV2 wheel)
    {
        while (wheel.Position == -1)
            Thread.Sleep(50);
    }

    // The host's job: connect (homing behind the progress form), read names and offsets, set two
    // positions, disconnect.
    [Fact]
    public void ConnectsHomingBehindTheProgressFormAndTurnsToEachPositionSet()
    {
        // Another handle leaves the wheel away from home first.
        Assert.Equal(0, Wrapper.Open(out var other, "flifw0", WheelDomain));
        Wrapper.SetFilterPos(other, 3);
        Wrapper.Close(other);

        var formShown = false;
        void Handler(object sender, EventArgs e) => formShown |= Application.OpenForms.OfType<MovingFilterWheelForm>().Any();
        Application.Idle += Handler;
        var driver = new FilterWheel { Connected = true };
        Application.Idle -= Handler;
        Assert.True(driver.Connected);
        Assert.True(formShown);
        Assert.Empty(Application.OpenForms.OfType<MovingFilterWheelForm>());

        IFilterWheelV2 wheel = driver;
        Assert.Equal(0, wheel.Position);
        Assert.Equal(new[] { "Luminance", "Red", "Green", "Blue", "H-alpha" }, wheel.Names);
        Assert.Equal(new int[5], wheel.FocusOffsets);

        wheel.Position = 3;
        Assert.Equal(-1, wheel.Position);
        WaitForPosition(wheel);
        Assert.Equal(3, wheel.Position);
        wheel.Position = 1;
        WaitForPosition(wheel);
        Assert.Equal(1, wheel.Position);

        wheel.Connected = false;
        Assert.False(wheel.Connected);
        Assert.Throws<NotConnectedException>(() => wheel.Position);
        wheel.Dispose();
    }

    // Positions outside the filters are refused and leave the wheel where it is; nothing but
    // Connected works disconnected.
    [Fact]
    public void RefusesPositionsOutsideItsFiltersAndAnswersOnlyConnected()
    {
        using var wheel = new FilterWheel();
        Assert.Throws<NotConnectedException>(() => wheel.Names);
        Assert.Throws<NotConnectedException>(() => wheel.FocusOffsets);
        Assert.Throws<NotConnectedException>(() => wheel.Position = 1);

        wheel.Connected = true;
        Assert.Throws<InvalidValueException>(() => wheel.Position = -1);
        Assert.Throws<InvalidValueException>(() => wheel.Position = 5);
        Assert.Equal(0, wheel.Position);
        wheel.Connected = false;
    }

    // The setup view's device list holds the filter wheels only, and a wheel that is not attached
    // (or is another kind of device) does not connect.
    [Fact]
    public void ListsTheWheelsAndConnectsOnlyToAWheel()
    {
        Assert.Equal(new[] { ("flifw0", "LANVENO USB Filter Wheel") }, FilterWheel.ListNames);
        foreach (var device in new[] { "flifw1", "flifoc0" })
        {
            TestEnvironment.SetProfile("FilterWheel", DriverId, ("DeviceName", device));
            using var wheel = new FilterWheel { Connected = true };
            Assert.False(wheel.Connected);
        }
    }

    [Fact]
    public void ReadsAndWritesItsProfileKeys()
    {
        using (var wheel = new FilterWheel())
            wheel.WriteProfile();
        Assert.Equal("False", GetProfile("Trace Level"));
        Assert.Equal("", GetProfile("DeviceName"));

        // A blank device name connects the first wheel found, which the profile then keeps.
        using (var wheel = new FilterWheel { Connected = true, IsLogEnabled = true })
        {
            wheel.Connected = false;
            wheel.WriteProfile();
        }
        Assert.Equal("True", GetProfile("Trace Level"));
        Assert.Equal("flifw0", GetProfile("DeviceName"));
    }
}
