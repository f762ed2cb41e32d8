namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// Message exchanged between a driver and Local Server
    /// </summary>
    public class LanvenoServerMessage
    {
        /// <summary>
        /// Driver type
        /// </summary>
        public AscomDriver AscomDriver { get; set; }
        /// <summary>
        /// Message string to send
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// An object attached to the message, the server supports T types
        /// </summary>
        public object Driver { get; set; }
    }
}
