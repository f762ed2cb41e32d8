/*
 * Progress window that runs a caller-supplied operation on a thread-pool task and closes itself
 * when the operation ends. The operation receives a callback that updates the state label and a
 * cancellation token. Closing the window early cancels the token and waits a bounded time for the
 * task. OnLoad creates the token source and the task, and the continuation clears both fields,
 * which OnClosing uses to tell whether work is still running.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.UI
{
    public class LongOperationForm<T> : Form where T : class
    {
        private readonly Action<Action<string>, CancellationToken> _action;
        private readonly Action<string, string, LanvenoLogLevel> _log;
        private CancellationTokenSource _homingCts;
        private Task _homeTask;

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
        /// Milliseconds that OnClosing blocks the UI thread waiting for the task after cancelling;
        /// an operation that ignores the token delays closing by at most this much.
        /// </summary>
        public int WaitTimeoutOnClose { get; set; } = 3000;

        public LongOperationForm(Action<Action<string>, CancellationToken> action, 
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
            _homeTask = Task.Run(() => { _action?.Invoke(Report, _homingCts.Token); });
            // Runs on a pool thread once the task ends, whether it completed or faulted, so Close
            // is called through Invoke. The fields are cleared first, so the OnClosing that Close
            // triggers skips the cancel-and-wait path.
            _homeTask.ContinueWith((_) =>
            {
                _homeTask = null;
                _homingCts = null;
                LogMessage("Task finished!");
                Invoke((Action) (Close));
            });
        }

        private void Report(string message)
        {
            // Called from the worker, so the label is set through BeginInvoke on its own thread. The
            // worker does not wait for the UI thread to apply it.
            lblHomingState.BeginInvoke(new Func<string>(() =>  lblHomingState.Text = message));
        }

        protected override void OnClosing (CancelEventArgs e)
        {
            var cts = _homingCts;
            if (cts != null)
            {
                LogMessage("Cancelling task...");
                // Report uses BeginInvoke, so this label change made from the UI thread is applied
                // only after OnClosing returns.
                Report("Cancelling...");
                cts.Cancel();
                // Blocks for up to WaitTimeoutOnClose ms; closing goes ahead even if the task is
                // still running.
                _homeTask?.Wait(WaitTimeoutOnClose);
                LogMessage("Cancelling task done!");
            }
            base.OnClosing(e);
        }

        private void LogMessage(string message, [CallerMemberName] string function = "")
        {
            _log?.Invoke(message, function, LanvenoLogLevel.Debug);
        }
        
        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
 
        private void InitializeComponent()
        {
            this.lblMainMessage = new System.Windows.Forms.Label();
            this.lblHomingState = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblMainMessage
            // 
            this.lblMainMessage.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                                | System.Windows.Forms.AnchorStyles.Left)
                                                                               | System.Windows.Forms.AnchorStyles.Right));
            this.lblMainMessage.Location = new System.Drawing.Point(12, 35);
            this.lblMainMessage.Name = "lblMainMessage";
            this.lblMainMessage.Size = new System.Drawing.Size(404, 35);
            this.lblMainMessage.TabIndex = 0;
            this.lblMainMessage.Text = "Please wait for the operation to compete....";
            this.lblMainMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblHomingState
            // 
            this.lblHomingState.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                                | System.Windows.Forms.AnchorStyles.Left)
                                                                               | System.Windows.Forms.AnchorStyles.Right));
            this.lblHomingState.Location = new System.Drawing.Point(12, 70);
            this.lblHomingState.Name = "lblHomingState";
            this.lblHomingState.Size = new System.Drawing.Size(404, 35);
            this.lblHomingState.TabIndex = 1;
            this.lblHomingState.Text = "...";
            this.lblHomingState.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LongOperationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(428, 144);
            this.Controls.Add(this.lblHomingState);
            this.Controls.Add(this.lblMainMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LongOperationForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LANVENO Focuser Homing";
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblHomingState;
        private System.Windows.Forms.Label lblMainMessage;
    }
}
