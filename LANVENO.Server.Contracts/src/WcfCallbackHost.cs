using System;
using System.ServiceModel;
using System.Threading;

namespace LANVENO.Server.Contracts
{
    public abstract class WcfCallbackHost<TServer> : IDisposable
    {
        private ServiceHost _host;

        public event EventHandler Opened;
        public event EventHandler Closed;

        public bool IsOpened { get; private set; }

        public ILanvenoCallback Callback { get; private set; }

        protected WcfCallbackHost(string address, TServer server)
        {
            // All timeouts except sending are unlimited, so opening, closing and idle sessions
            // never time out, while one send may take up to ten minutes.
            var pipeBinding = new NetNamedPipeBinding
            {
                OpenTimeout = TimeSpan.MaxValue,
                CloseTimeout = TimeSpan.MaxValue,
                SendTimeout = new TimeSpan(0, 10, 0),
                ReceiveTimeout = TimeSpan.MaxValue
            };
            try
            {
                var adrs = new Uri[] { new Uri("net.pipe://localhost/" + address) };
                _host = new ServiceHost(server, adrs);

                // The relative name is joined to the base address; WcfDuplexClient connects to the
                // same path.
                _host.AddServiceEndpoint(typeof(TServer), pipeBinding, "PipeReverse");

                _host.Opened += HostOnOpened;
                _host.Closed += HostOnClosed;
                _host.Open();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"{nameof(WcfCallbackHost<TServer>)}() exception: " + e.Message);
                throw;
            }
        }

        private void HostOnOpened(object sender, EventArgs e)
        {
            // Set by the host event, not by the Open call, and cleared again in HostOnClosed.
            IsOpened = true;
            System.Diagnostics.Trace.WriteLine($"WcfCallbackHost.{nameof(HostOnOpened)}()");
            try
            {
                Opened?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"WcfCallbackHost.{nameof(HostOnOpened)}() exception: " + ex.Message);
            }
        }

        private void HostOnClosed(object sender, EventArgs e)
        {
            IsOpened = false;
            System.Diagnostics.Trace.WriteLine($"WcfCallbackHost.{nameof(HostOnClosed)}()");
            try
            {
                Closed?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"WcfCallbackHost.{nameof(HostOnClosed)}() exception: " + ex.Message);
            }
        }

        public void Connect()
        {
            try
            {
                // Outside a service call OperationContext.Current is null, so this throws; the
                // error is traced and rethrown.
                Callback = OperationContext.Current.GetCallbackChannel<ILanvenoCallback>();
                System.Diagnostics.Trace.WriteLine($"WcfCallbackHost.{nameof(Connect)}() on thread '{Thread.CurrentThread.Name}'");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"WcfCallbackHost.{nameof(Connect)}() exception: " + e.Message);
                throw;
            }
        }

        public void Close()
        {
            _host?.Close();
            // Dropped after closing, so a later Dispose finds null and does nothing.
            _host = null;
        }

        public void Dispose()
        {
            ((IDisposable)_host)?.Dispose();
        }
    }
}
