// Stand-in for the SCS communication library (messages, end points, server clients): only the members this project calls.
namespace LANVENO.Server.Contracts.Communication.Scs.Communication.Messages
{
    public class ScsTextMessage
    {
        public ScsTextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}

namespace LANVENO.Server.Contracts.Communication.Scs.Communication.EndPoints
{
    public abstract class ScsEndPoint
    {
    }
}

namespace LANVENO.Server.Contracts.Communication.Scs.Communication.EndPoints.Tcp
{
    public class ScsTcpEndPoint : ScsEndPoint
    {
        public ScsTcpEndPoint(int tcpPort)
        {
            TcpPort = tcpPort;
        }

        internal ScsTcpEndPoint(string ipAddress, int tcpPort) : this(tcpPort)
        {
            IpAddress = ipAddress;
        }

        /// <summary>Null when only a port is given: the service then listens on the loopback address.</summary>
        public string IpAddress { get; }

        public int TcpPort { get; }
    }
}

namespace LANVENO.Server.Contracts.Communication.Scs.Server
{
    public interface IScsServerClient
    {
    }
}
