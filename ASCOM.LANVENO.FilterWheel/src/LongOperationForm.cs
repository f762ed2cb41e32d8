/*
 * Modal progress window that runs a caller-supplied cancellable operation on a pool thread while
 * it is open. OnLoad starts the operation and passes it Report, so the worker can push status text
 * into the state label; a continuation closes the form when the operation ends. Closing the form
 * early cancels the token and waits a bounded time for the worker. The continuation clears the
 * task and token fields before closing, which is how OnClosing tells a finished run from one that
 * still has to be cancelled.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO
{
    public partial class LongOperationForm<T> : Form where T : class
    {
        /// <summary>
        /// The operation to run. It gets a status callback and a token it should observe to stop
        /// early.
        /// </summary>
        private readonly Action<Action<string>, CancellationToken> _action;
        /// <summary>
        /// Logger that takes the message, the caller name and the level. It may be null, in which
        /// case LogMessage does nothing.
        /// </summary>
        private readonly Action<string, string, LanvenoLogLevel>      _log;

        private CancellationTokenSource _homingCts;
        private Task                    _homeTask;
        private Label lblMainMessage;
        private Label lblHomingState;

        public string MainText
        {
            get => lblMainMessage.Text;
            set => lblMainMessage.Text = value;
        }

        public string StateText
        {
            get => lblHomingState.Text;
            set => lblHomingState.Text = value;
        }

        /// <summary>
        /// Milliseconds that OnClosing waits for the cancelled operation to end before letting the
        /// form close anyway.
        /// </summary>
        public int WaitTimeoutOnClose { get; set; } = 3000;

        public LongOperationForm(
            Action<Action<string>, CancellationToken> action, 
            Action<string, string, LanvenoLogLevel> log)
        {
            _action = action;
            _log = log;
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            _homingCts = new CancellationTokenSource();
            _homeTask = Task.Run(() => _action?.Invoke(Report, _homingCts.Token));
            // Runs whether the operation completed, threw or was cancelled. Nulling the fields
            // first keeps the Close call below from cancelling a second time in OnClosing.
            _homeTask.ContinueWith(_ =>
                                   {
                                       _homeTask = null;
                                       _homingCts = null;
                                       LogMessage("Task finished!");
                                       this.Invoke(() => Close());
                                   });
        }

        private void Report(string message)
        {
            // BeginInvoke lets the worker thread update the label without waiting for the UI
            // thread.
            lblHomingState.BeginInvoke(new Action(() => lblHomingState.Text = message));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            var cts = _homingCts;
            if (cts != null)
            {
                LogMessage("Cancelling task...");
                Report("Cancelling...");
                cts.Cancel();
                // Blocks the UI thread for up to WaitTimeoutOnClose. If the worker has not stopped
                // by then, closing goes ahead while it still runs.
                _homeTask?.Wait(WaitTimeoutOnClose);
                LogMessage("Cancelling task done!");
            }

            base.OnClosing(e);
        }

        private void LogMessage(string message, [CallerMemberName] string function = "")
        {
            _log?.Invoke(message, function, LanvenoLogLevel.Debug);
        }
    }
}
