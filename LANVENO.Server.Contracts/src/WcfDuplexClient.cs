/*
 * Builds a duplex named-pipe proxy to the endpoint that WcfCallbackHost exposes at the same
 * address, sending server callbacks to the given client object. The channel is created here but
 * not opened explicitly. Events from the factory and the proxy channel update IsOpened and raise
 * FaultedState or ChannelClosed, with subscriber exceptions only traced. Unlike the host, setup
 * errors are traced and swallowed, so a failure may leave Proxy null.
 */
using System;
using System.ServiceModel;

namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// WCF client
    /// </summary>
    /// <typeparam name="TServer">Server interface</typeparam>
    /// <typeparam name="TClient">Client interface</typeparam>
    public abstract class WcfDuplexClient<TServer, TClient>
    {
        private readonly ChannelFactory<TServer> _pipeFactory;
        public event EventHandler ChannelClosed;
        public event EventHandler FaultedState;
        /// <summary>
        /// Calls on it go to the server; callbacks arrive on the client object passed to the
        /// constructor.
        /// </summary>
        public TServer Proxy { get; }
        /// <summary>
        /// Becomes true only when the factory raises Opened, and false on any fault or when the
        /// proxy closes.
        /// </summary>
        public bool IsOpened { get; private set; }

        protected WcfDuplexClient(string address, TClient client)
        {
            try
            {
                var pipeBinding = new NetNamedPipeBinding
                {
                    OpenTimeout = TimeSpan.MaxValue,
                    CloseTimeout = TimeSpan.MaxValue,
                    SendTimeout = new TimeSpan(0, 10, 0),
                    ReceiveTimeout = TimeSpan.MaxValue
                };
                var instanceContext = new InstanceContext(client);
                // Ends in PipeReverse to match the endpoint name that WcfCallbackHost adds under
                // the same base address.
                var serverEndpoint = new EndpointAddress("net.pipe://localhost/" + address + "/PipeReverse");

                _pipeFactory = new DuplexChannelFactory<TServer>(instanceContext, pipeBinding, serverEndpoint);

                _pipeFactory.Opened += ChannelOnOpened;
                // Faulted is hooked on both the factory and the proxy channel, so
                // ChannelOnFaulted, and FaultedState, may run for either one.
                _pipeFactory.Faulted += ChannelOnFaulted;
                Proxy = _pipeFactory.CreateChannel();
                ((IClientChannel)Proxy).Closed += ChannelOnClosed;
                ((IClientChannel)Proxy).Faulted += ChannelOnFaulted;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"{nameof(WcfDuplexClient<TServer, TClient>)}() assigning events exception: " + e.Message);
            }
        }

        private void ChannelOnOpened(object sender, EventArgs e)
        {
            IsOpened = true;
            System.Diagnostics.Trace.WriteLine($"WcfDuplexClient.{nameof(ChannelOnOpened)}()");
        }

        private void ChannelOnFaulted(object sender, EventArgs e)
        {
            IsOpened = false;
            System.Diagnostics.Trace.WriteLine($"WcfDuplexClient.{nameof(ChannelOnFaulted)}()");
            try
            {
                FaultedState?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"WcfDuplexClient.{nameof(ChannelOnFaulted)}() exception: " + ex.Message);
            }
        }

        private void ChannelOnClosed(object sender, EventArgs e)
        {
            IsOpened = false;
            System.Diagnostics.Trace.WriteLine($"WcfDuplexClient.{nameof(ChannelOnClosed)}()");
            try
            {
                ChannelClosed?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"WcfDuplexClient.{nameof(ChannelOnClosed)}() exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Closing the factory also closes channels it created, which runs ChannelOnClosed for the
        /// proxy; errors are only traced.
        /// </summary>
        public void Close()
        {
            try
            {
                _pipeFactory?.Close();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"WcfDuplexClient.{nameof(Close)}() exception: " + e.Message);
            }
        }

    }
}
