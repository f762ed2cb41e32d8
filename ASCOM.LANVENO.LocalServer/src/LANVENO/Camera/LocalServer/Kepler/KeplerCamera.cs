using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.LocalServer.Camera;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Camera.LocalServer.Kepler
{
    /// <summary>
    /// The Kepler camera served by the local server: ASCOM.LANVENO's Kepler driver under the server's ProgId,
    /// counted as a served object from construction until the GC finalizes it.
    /// </summary>
    [ComVisible(true)]
    [Guid("3f6d2c1e-8b7a-4e5d-9c0f-1a2b3c4d5e6f")]
    [ProgId(LanvenoServerConstants.KeplerDriverId)]
    [ServedClassName("ASCOM Camera Driver for LANVENO Kepler LocalServer")]
    [ClassInterface(ClassInterfaceType.None)]
    public class KeplerCamera : ASCOM.LANVENO.Kepler.Camera, ICameraV2
    {
        public KeplerCamera()
        {
            Server.IncrementObjectCount();
        }

        ~KeplerCamera()
        {
            Server.DecrementObjectCount();
            Server.ExitIf();
        }

        public new void SetupDialog() => WpfSetupDialogHost.ShowKepler(this);

        /// <summary>
        /// The driver lends its log methods to Prelude's static delegates; they are taken back here,
        /// so that nothing holds the released object and the server can count it down.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (Prelude.LogMessage?.Target == this)
            {
                Prelude.LogMessage = null;
                Prelude.LogError = null;
                Prelude.LogErrorMsg = null;
            }
        }
    }
}
