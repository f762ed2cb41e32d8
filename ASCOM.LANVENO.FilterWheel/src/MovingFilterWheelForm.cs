/*
 * Modal window that runs the filter wheel's homing routine on a pool thread and closes itself when
 * homing ends. Status strings from Homing reach the label through Report. Closing the window early
 * cancels the token and waits up to 3000 ms for the routine to stop. The continuation nulls the
 * token and the task before closing, so OnClosing cancels only while homing is still running.
 */
using LANVENO.Server.Contracts;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ASCOM.LANVENO
{
    public partial class MovingFilterWheelForm : Form
    {
        private readonly FilterWheel  _filterWheel;
        private CancellationTokenSource _homingCts;
        private Task                    _homeTask;
        private Label lblHomingState;
        private Label label1;

        public MovingFilterWheelForm(FilterWheel filterWheel)
        {
            _filterWheel = filterWheel;
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            _homingCts = new CancellationTokenSource();
            // Captured once here so the worker never reads _homingCts, which the continuation
            // later sets to null.
            var ct = _homingCts.Token;
            _homeTask = Task.Run(() => _filterWheel.Homing(Report, ct));
            _homeTask.ContinueWith(_ =>
                                   {
                                       _homeTask = null;
                                       _homingCts = null;
                                       _filterWheel.LogMessage("HOMING task finished!");
                                       this.Invoke(() => Close());
                                   });
        }

        private void Report(string message)
        {
            lblHomingState.BeginInvoke(new Action(() => lblHomingState.Text = message));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            var cts = _homingCts;
            if (cts != null)
            {
                _filterWheel.LogMessage("Cancelling HOMING task...");
                Report("Cancelling...");
                cts.Cancel();
                // Waits at most 3000 ms on the UI thread. After that the form closes even if
                // homing is still running.
                _homeTask?.Wait(3000);
                _filterWheel.LogMessage("Cancelling HOMING task done!");
            }

            base.OnClosing(e);
        }
    }
}
