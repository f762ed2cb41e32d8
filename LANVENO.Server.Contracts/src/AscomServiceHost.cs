namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// The host and LanvenoCameraDuplexClient both use GuidServer as the pipe address, so the
    /// client connects to this host.
    /// </summary>
    public class AscomServiceHost : WcfCallbackHost<IAscomCameraDriver>
    {
        public AscomServiceHost(IAscomCameraDriver server)
            : base(LanvenoServerConstants.GuidServer, server)
        {

        }
    }

    /// <summary>
    /// Server side of the client duplex channel
    /// </summary>
    public class LanvenoCameraDuplexClient : WcfDuplexClient<IAscomCameraDriver, ILanvenoCallback>
    {
        public LanvenoCameraDuplexClient(ILanvenoCallback client)
            : base(LanvenoServerConstants.GuidServer, client)
        {

        }
    }
}
