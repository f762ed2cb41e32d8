/*
 * Checks that SendMessageToServer passes a value to the client only while ServerCommand is set. It
 * also checks that ServerCommand reads false inside the send and inside ReadProfile, yet is true
 * again afterwards.
 */
using System.Collections.Generic;
using ASCOM.Utilities;
using LANVENO.Server.Contracts;
using Xunit;

public class ServerCommandTests
{
    class Driver : InternalServerDriverBase<List<string>>
    {
        public List<string> Sent = new List<string>();
        public bool ServerCommandWhileReading;
        int _value;

        protected override List<string> Client => Sent;
        protected override AscomDriver AscomDriver => AscomDriver.LanvenoProGen3;
        protected override string LogName => "Tests.Contracts";
        protected override void ReadProfile(Profile driverProfile) => ServerCommandWhileReading = ServerCommand;
        protected override void WriteProfile(Profile driverProfile) { }

        public int Value
        {
            get => _value;
            // The text records whether ServerCommand was still set while the message was being
            // built.
            set => SendMessageToServer(ref _value, value, c => c.Add(value + (ServerCommand ? " sending again" : "")));
        }
    }

    [Fact]
    public void ValuesReachTheClientOnlyWhileServerCommandIsSet()
    {
        var driver = new Driver { Value = 1 };
        Assert.Equal(1, driver.Value);
        Assert.Empty(driver.Sent);

        driver.ServerCommand = true;
        driver.Value = 2;
        // There is no "sending again" suffix, so ServerCommand was false during the send.
        Assert.Equal(new[] { "2" }, driver.Sent);
        Assert.True(driver.ServerCommand);

        driver.ReadProfile();
        Assert.False(driver.ServerCommandWhileReading);
        Assert.True(driver.ServerCommand);
    }
}
