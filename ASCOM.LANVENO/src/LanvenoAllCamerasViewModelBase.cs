/*
 * Base view model for a camera settings dialog. The constructor wires the window's Closing event,
 * builds the relay commands and copies the camera's log flag. UpdateFromCamera reads the log
 * settings and, when connected, the sensor size. OK writes the trace flag and log level back to
 * the camera, sets DialogResult true and closes the dialog. Cancel sets it false and closes.
 * Derived classes change behaviour through the virtual On… hooks, and CloseCamera decides whether
 * closing also disconnects the camera.
 */
using ASCOM.DeviceInterface;
using LANVENO.Server.Contracts;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Interop;
using RendaRix;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ASCOM.LANVENO {
    /// <summary>
    /// CurrentCamera may be null when the view model is built without a camera. The logging helpers
    /// then do nothing, but the log-file commands and UpdateFromCamera dereference it.
    /// </summary>
    public class LanvenoAllCamerasViewModelBase<TCamera> : ViewModelBase
        where TCamera : class, ILanvenoAscomCamera, ICameraV2 {

        /// <summary>
        /// Starts Hidden.
        /// </summary>
        Visibility _noDevicesVisibility = Visibility.Hidden;
        string  _libVersion;
        bool    _enableTrace;
        int _cameraWidth;
        int _cameraHeight;
        bool _connected;
        /// <summary>
        /// Protected, so derived classes can assign the backing value directly, bypassing the
        /// change notification that SetProperty gives the ModeIndex setter.
        /// </summary>
        protected int _modeIndex;
        bool _haveDevices;

        protected CancellationTokenSource CancellationToken { get; set; }

        internal Window View { get; }

        /// <summary>
        /// When true, CloseDialog sets the camera's Connected to false before closing the window.
        /// </summary>
        protected bool CloseCamera { get; set; }

        protected TCamera CurrentCamera { get; set; }

        public Visibility NoDevicesVisibility {
            get => this._noDevicesVisibility;
            set => this.SetProperty(ref this._noDevicesVisibility, value);
        }

        public bool HaveDevices {
            get => this._haveDevices;
            set => this.SetProperty(ref this._haveDevices, value);
        }

        public string LibVersion {
            get { return this._libVersion; }
            set { this.SetProperty(ref this._libVersion, value); }
        }

        public bool EnableTrace {
            get { return this._enableTrace; }
            set { this.SetProperty(ref this._enableTrace, value); }
        }

        /// <summary>
        /// Every LanvenoLogLevel value, in the order Enum.GetValues returns them, for a selection
        /// list.
        /// </summary>
        public IReadOnlyList<LanvenoLogLevel> LogLevels { get; }

        /// <summary>
        /// A plain auto-property, not set through SetProperty, so assigning it in code raises no
        /// property-change notification.
        /// </summary>
        public LanvenoLogLevel LogLevel { get; set; } = LanvenoLogLevel.Information;

        public bool Connected
        {
            get => this._connected;
            set => this.SetProperty(ref this._connected, value);
        }

        public int CameraWidth {
            get { return this._cameraWidth; }
            // The private setter means only this class assigns the size, through UpdateFromCamera.
            private set { this.SetProperty(ref this._cameraWidth, value); }
        }

        public int CameraHeight {
            get { return this._cameraHeight; }
            private set { this.SetProperty(ref this._cameraHeight, value); }
        }

        public ICommand OkCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand OpenLogFolderCommand { get; }

        public ICommand OpenLogFileCommand { get; }

        public ICommand VisitAscomWeb { get; }

        public virtual int ModeIndex {
            get => this._modeIndex;
            set => this.SetProperty(ref this._modeIndex, value);
        }

        public Dispatcher Dispatcher { get; }
        
        /// <summary>
        /// The view and the camera may each be null. Without a view there is no Closing hook and
        /// Dispatcher stays null. Without a camera, EnableTrace keeps false.
        /// </summary>
        protected LanvenoAllCamerasViewModelBase(Window view, TCamera camera)
        {
            this.View = view;
            if(view != null) view.Closing += this.OnClosing;
            
            this.LogLevels = Enum.GetValues(typeof(LanvenoLogLevel)).Cast<LanvenoLogLevel>().ToList();

            this.Dispatcher = view?.Dispatcher;
            this.OkCommand = new RelayCommand(this.OkCommandCanExecute, this.OkCommandExecute);
            this.CancelCommand = new RelayCommand(this.CancelCommandCanExecute, this.CancelCommandExecute);
            this.OpenLogFolderCommand = new RelayCommand(this.OpenLogFolderCommandCanExecute, this.OpenLogFolderCommandExecute);
            this.OpenLogFileCommand = new RelayCommand(this.OpenLogFileCommandCanExecute, this.OpenLogFileCommandExecute);
            this.VisitAscomWeb = new RelayCommand(LanvenoAllCamerasViewModelBase<TCamera>.VisitAscomWebCommandExecute);

            this.CurrentCamera = camera;
            if (camera != null) {
                // Logged through the camera before its flags are read, with ".ctor" passed as the
                // caller name.
                this.LogMessage($"CurrentCamera = '{camera.Name}', isConnected = {camera.Connected}", ".ctor");

                bool isConnected = camera.Connected;

                this.EnableTrace = camera.IsLogEnabled;
            }
        }

        /// <summary>
        /// Opens Explorer on the folder that holds the camera's log file. CurrentCamera must be
        /// non-null.
        /// </summary>
        void OpenLogFolderCommandExecute()
        {
            string logfile = System.IO.Path.GetDirectoryName(this.CurrentCamera.LogFile.LogFileName);

            Process.Start("explorer.exe", logfile);
        }

        bool OpenLogFolderCommandCanExecute() => true;

        /// <summary>
        /// Handing explorer.exe a file path opens that file with its associated program.
        /// </summary>
        void OpenLogFileCommandExecute()
        {
            string logfile = this.CurrentCamera.LogFile.LogFileName;

            Process.Start("explorer.exe", logfile);

        }

        bool OpenLogFileCommandCanExecute() => true;

        /// <summary>
        /// Order: copy the log settings to the camera, run the overridable hook, set DialogResult
        /// true, then let CloseDialog apply OnClose, the optional disconnect and the window close.
        /// </summary>
        void OkCommandExecute()
        {
            if (this.CurrentCamera != null) {
                this.CurrentCamera.IsLogEnabled = this.EnableTrace;
                this.CurrentCamera.LogLevel = this.LogLevel;
            }

            this.OnOkCommand();

            this.View.DialogResult = true;

            this.CloseDialog();
        }

        /// <summary>
        /// CanExecute is forwarded to the virtual hook so derived classes can disable OK.
        /// </summary>
        bool OkCommandCanExecute() => this.OnOkCommandCanExecute();

        void CancelCommandExecute()
        {
            this.OnCancelCommand();

            this.View.DialogResult = false;

            this.CloseDialog();
        }

        bool CancelCommandCanExecute() => this.OnCancelCommandCanExecute();


        #region Virtual Voids

        /// <summary>
        /// The default hook writes the same two settings again inside Prelude.Try. An override
        /// replaces this second write, not the first one in OkCommandExecute.
        /// </summary>
        protected virtual void OnOkCommand() => Prelude.Try (() => {
                this.CurrentCamera.IsLogEnabled = this.EnableTrace;
                this.CurrentCamera.LogLevel = this.LogLevel;
            }, nameof(OnOkCommand), "Log Enable");

        protected virtual bool OnOkCommandCanExecute() => true;

        protected virtual void OnCancelCommand() { }

        protected virtual bool OnCancelCommandCanExecute() => true;

        /// <summary>
        /// Returning false makes CloseDialog return early: the camera stays connected and the
        /// window is not closed by it.
        /// </summary>
        protected virtual bool OnClose() => true;

        /// <summary>
        /// CurrentCamera must be non-null. The log settings are read even while the camera is
        /// disconnected. Width and height are read only when IsConnected is true, so otherwise they
        /// keep their earlier values.
        /// </summary>
        internal virtual void UpdateFromCamera()
        {
            this.LogLevel = this.CurrentCamera.LogLevel;
            this.EnableTrace = this.CurrentCamera.IsLogEnabled;

            if (!this.CurrentCamera.IsConnected)
                return;

            this.CameraWidth = this.CurrentCamera.CameraXSize;

            this.CameraHeight = this.CurrentCamera.CameraYSize;
        }

        internal virtual void UpdateToCamera()
        {
        }

        #endregion

        /// <summary>
        /// Subscribed in the constructor but empty, so closing the window is never cancelled here.
        /// </summary>
        void OnClosing(object sender, CancelEventArgs e) { }

        /// <summary>
        /// The last log line is written after View.Close, still through CurrentCamera.
        /// </summary>
        void CloseDialog()
        {
            if (!this.OnClose()) return;

            if (this.CloseCamera && this.CurrentCamera != null) {
                this.LogMessage("Closing camera: '" + this.CurrentCamera.Name + "'", nameof(this.CloseDialog));
                // Runs only when CloseCamera is set; otherwise the camera stays connected after
                // the dialog closes.
                this.CurrentCamera.Connected = false;
            }

            this.View.Close();

            this.LogMessage("Closing", nameof(this.CloseDialog));
        }

        static void VisitAscomWebCommandExecute()
        {
            try {
                // Passing a URL to Process.Start relies on shell execution to open the default
                // browser.
                Process.Start("http://ascom-standards.org/");
            } catch (System.ComponentModel.Win32Exception noBrowser) {
                // Only a Win32Exception with this ErrorCode shows a message box. Any other
                // Win32Exception is ignored without notice.
                if (noBrowser.ErrorCode == -2147467259)
                    MessageBox.Show(noBrowser.Message);
            } catch (Exception other) {
                MessageBox.Show(other.Message);
            }
        }

        /// <summary>
        /// print a trace message to the log, including the calling method name.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="funcName"></param>
        protected void LogMessage(string message, [CallerMemberName] string funcName = "") => this.CurrentCamera?.LogMessage(message, funcName, LanvenoLogLevel.Information);

        /// <summary>
        /// As with LogMessage, a null CurrentCamera makes both overloads do nothing.
        /// CallerMemberName fills funcName with the calling member.
        /// </summary>
        protected void LogError(Exception ex, [CallerMemberName] string funcName = "") => this.CurrentCamera?.LogError(ex, funcName);

        protected void LogError(string message, Exception ex, [CallerMemberName] string funcName = "") => this.CurrentCamera?.LogError(message, ex, funcName);
    }
}
