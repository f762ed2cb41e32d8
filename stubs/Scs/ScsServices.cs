// Stand-in for the SCS communication library (services whose methods TCP clients call): only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LANVENO.Server.Contracts.Communication.Scs.Communication.EndPoints;
using LANVENO.Server.Contracts.Communication.Scs.Communication.EndPoints.Tcp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LANVENO.Server.Contracts.Communication.ScsServices.Service
{
    /// <summary>
    /// Empty in this stub. The SCS library's ScsService gives service code a CurrentClient property
    /// for the client whose call is running.
    /// </summary>
    public abstract class ScsService
    {
    }

    public interface IScsServiceClient
    {
        long ClientId { get; }
        ScsEndPoint RemoteEndPoint { get; }
    }

    public class ServiceClientEventArgs : EventArgs
    {
        public ServiceClientEventArgs(IScsServiceClient client)
        {
            Client = client;
        }

        public IScsServiceClient Client { get; }
    }

    public interface IScsServiceApplication
    {
        event EventHandler<ServiceClientEventArgs> ClientConnected;
        event EventHandler<ServiceClientEventArgs> ClientDisconnected;
        void AddService<TServiceInterface, TServiceClass>(TServiceClass service)
            where TServiceInterface : class where TServiceClass : ScsService, TServiceInterface;
        void Start();
        void Stop();
    }

    public static class ScsServiceBuilder
    {
        public static IScsServiceApplication CreateService(ScsEndPoint endPoint) => new TcpServiceApplication((ScsTcpEndPoint)endPoint);
    }

    /// <summary>
    /// Each line a client sends is one call, {"Service": interface name, "Method": name, "Args": [...]};
    /// each call is answered with one line, {"Result": value} or {"Error": message}.
    /// </summary>
    internal class TcpServiceApplication : IScsServiceApplication
    {
        private readonly ScsTcpEndPoint _endPoint;
        private readonly Dictionary<string, KeyValuePair<Type, object>> _services = new Dictionary<string, KeyValuePair<Type, object>>();
        private readonly List<TcpClient> _connections = new List<TcpClient>();
        private TcpListener _listener;
        private long _lastClientId;

        public TcpServiceApplication(ScsTcpEndPoint endPoint)
        {
            _endPoint = endPoint;
        }

        public event EventHandler<ServiceClientEventArgs> ClientConnected;
        public event EventHandler<ServiceClientEventArgs> ClientDisconnected;

        public void AddService<TServiceInterface, TServiceClass>(TServiceClass service)
            where TServiceInterface : class where TServiceClass : ScsService, TServiceInterface
        {
            _services[typeof(TServiceInterface).Name] = new KeyValuePair<Type, object>(typeof(TServiceInterface), service);
        }

        public void Start()
        {
            // With no address this binds the loopback interface only, whereas the SCS TCP listener
            // takes connections on every interface.
            var address = _endPoint.IpAddress == null ? IPAddress.Loopback : IPAddress.Parse(_endPoint.IpAddress);
            var listener = _listener = new TcpListener(address, _endPoint.TcpPort);
            listener.Start();
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "SCS accept" }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            lock (_connections)
                _connections.ForEach(c => c.Close());
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var connection = listener.AcceptTcpClient();
                    var remote = (IPEndPoint)connection.Client.RemoteEndPoint;
                    var client = new Client(Interlocked.Increment(ref _lastClientId), new ScsTcpEndPoint(remote.Address.ToString(), remote.Port));
                    lock (_connections)
                        _connections.Add(connection);
                    ClientConnected?.Invoke(this, new ServiceClientEventArgs(client));
                    new Thread(() => Serve(connection, client)) { IsBackground = true, Name = "SCS client " + client.ClientId }.Start();
                }
            }
            catch (SocketException)
            {
                // Stop closed the listener.
            }
        }

        private void Serve(TcpClient connection, Client client)
        {
            try
            {
                var stream = connection.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                    writer.WriteLine(Call(line));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The client went away, or Stop closed the connection.
            }
            finally
            {
                connection.Close();
                lock (_connections)
                    _connections.Remove(connection);
                ClientDisconnected?.Invoke(this, new ServiceClientEventArgs(client));
            }
        }

        /// <summary>
        /// Calls travel as JSON text lines, not as SCS's own binary-serialized messages, so a
        /// client built with SCS's ScsServiceClientBuilder cannot talk to this service.
        /// </summary>
        private string Call(string line)
        {
            try
            {
                var call = JObject.Parse(line);
                var service = _services[(string)call["Service"]];
                var args = (JArray)call["Args"] ?? new JArray();
                var method = service.Key.GetMethods().Single(m => m.Name == (string)call["Method"] && m.GetParameters().Length == args.Count);
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                return JsonConvert.SerializeObject(new { Result = method.Invoke(service.Value, values) });
            }
            catch (Exception e)
            {
                // A failing call comes back as its message text only, whereas SCS passes the
                // exception back for the client proxy to throw.
                return JsonConvert.SerializeObject(new { Error = (e.InnerException ?? e).Message });
            }
        }

        private class Client : IScsServiceClient
        {
            public Client(long clientId, ScsEndPoint remoteEndPoint)
            {
                ClientId = clientId;
                RemoteEndPoint = remoteEndPoint;
            }

            public long ClientId { get; }
            public ScsEndPoint RemoteEndPoint { get; }
        }
    }
}
