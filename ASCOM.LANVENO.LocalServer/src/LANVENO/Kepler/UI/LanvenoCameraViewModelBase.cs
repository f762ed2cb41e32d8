/*
 * A view-model for a camera setup dialog, which keeps the bound settings, the device list and the
 * mode lists in step with a camera object. The constructor reads the auto-start flag, starts a
 * five-second temperature timer, builds the library version text and fills the device list.
 * Filling the list may set SelectedDevice, and a real change of that property runs ChangeDevice.
 * ChangeDevice connects a disconnected camera on a worker task and then, through the calling
 * thread's scheduler, runs Update to copy settings and modes from the camera. OK writes the edited
 * settings back to the camera before the base handling runs, and closing the dialog disposes the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using LANVENO.Server.Contracts;
using ElvoLor;
using Timer = System.Timers.Timer;

#nullable enable

namespace ASCOM.LANVENO.Kepler.UI
{
    /// <summary>
    /// Provides functionality related to the setup dialogue.
    /// All MVVM related code is contained within his class and the corresponding view XAML
    /// </summary>
    public abstract class LanvenoCameraViewModelBase<TCamera>
        : LanvenoAllCamerasViewModelBase<TCamera>
        where TCamera : class, ILanvenoProAscomCamera, ASCOM.DeviceInterface.ICameraV2
    {
        public const char MuSymbol = 'μ';
        private const char PlusMinus = '±';
        public const char DegreeSymbol = '°';

        /// <summary>
        /// Only this class changes the device list; the view gets the read-only wrapper made in the
        /// constructor, and that wrapper shows later changes to this list.
        /// </summary>
        private readonly ObservableCollection<FPRODEVICEINFO> _devicesList = [];

        public ReadOnlyObservableCollection<FPRODEVICEINFO> Devices { get; }
        public ObservableCollection<string> ModeNames { get; }
        public ReadOnlyObservableCollection<SenseMode> Modes { get; }
        /// <summary>
        /// ModeNames is cleared and filled together with this list in InitModes, so entry i of
        /// ModeNames is the name of mode i.
        /// </summary>
        private readonly ObservableCollection<SenseMode> _modesList = [];
        private FPRODEVICEINFO _selectedDevice;
        private Timer? _temperatureStatusTimer;
        private bool _isSaveAsRaw;
        private bool _isSaveAsBin;
        private bool _isSaveAsFits;
        private string _fileSaveName = null!;
        private FPRODEVICETYPE _deviceType;
        private string _currentTemperature = null!;
        private bool _autoStartCamServer;
        private bool _isSaveFitsAsFloat;

        private bool _isConnecting;
        private string _connectionStatus = string.Empty;
        private Visibility _connectingVisibility = Visibility.Collapsed;

        public FPRODEVICEINFO SelectedDevice
        {
            get => _selectedDevice;

            set
            {
                // SetProperty returns false when the value is unchanged, so setting the same
                // device again does not reconnect or reload anything.
                if (!SetProperty(ref _selectedDevice, value))
                {
                    return;
                }

                ChangeDevice();
            }
        }

        /// <summary>
        /// InitDevices uses this to pick the first matching device when the camera has no stored
        /// name or serial number.
        /// </summary>
        protected abstract bool IsSimilarCamera(in FPRODEVICEINFO deviceInfo);

        public ICommand LaunchCameraServerCommand { get; }

        public FPRODEVICETYPE DeviceType
        {
            get => _deviceType;
            set => SetProperty(ref _deviceType, value);
        }

        public bool IsSaveAsRaw
        {
            get => _isSaveAsRaw;
            set => SetProperty(ref _isSaveAsRaw, value);
        }

        public bool IsSaveAsBin
        {
            get => _isSaveAsBin;
            set => SetProperty(ref _isSaveAsBin, value);
        }

        public bool IsSaveAsFits
        {
            get => _isSaveAsFits;
            set => SetProperty(ref _isSaveAsFits, value);
        }

        public bool IsSaveFitsAsFloat
        {
            get => _isSaveFitsAsFloat;
            set => SetProperty(ref _isSaveFitsAsFloat, value);
        }

        public string FileSaveName
        {
            get => _fileSaveName;
            set => SetProperty(ref _fileSaveName, value);
        }

        public string CurrentTemperature
        {
            get => _currentTemperature;
            set => SetProperty(ref _currentTemperature, value);
        }

        public bool AutoStartCamServer
        {
            get => _autoStartCamServer;
            set => SetProperty(ref _autoStartCamServer, value);
        }

        public bool IsConnecting
        {
            get => _isConnecting;
            set
            {
                SetProperty(ref _isConnecting, value);
                // Each change of IsConnecting also sets the bound visibility, so the connecting
                // indicator follows the flag with no extra code in the view.
                ConnectingVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string ConnectionStatus
        {
            get => _connectionStatus;
            set => SetProperty(ref _connectionStatus, value);
        }

        public Visibility ConnectingVisibility
        {
            get => _connectingVisibility;
            set => SetProperty(ref _connectingVisibility, value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LanvenoCameraViewModelBase{TCamera}" /> class.
        /// Initializes required private variables
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected LanvenoCameraViewModelBase(Window view, TCamera camera) : base(view, camera)
        {
            Devices = new(_devicesList);
            Modes = new(_modesList);
            ModeNames = [];
            // The flag is read before any device is selected, so it holds the camera's stored
            // value even while the camera is disconnected.
            AutoStartCamServer = CurrentCamera.StartCamServerOnCameraConnected;
            LogMessage($"{nameof(CurrentCamera.StartCamServerOnCameraConnected)} = {AutoStartCamServer}");
            LaunchCameraServerCommand = new RelayCommand(LaunchCameraServerCanExecute, LaunchCameraServerExecute);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so CurrentTemperature is
            // set off the UI thread every 5000 ms until OnClose disposes the timer.
            _temperatureStatusTimer = new()
            {
                Interval = 5000
            };
            _temperatureStatusTimer.Elapsed += TemperatureStatusTimerEvent;
            _temperatureStatusTimer.Start();
            Version? version = GetType().Assembly.GetName().Version;
            // GetLibVersion returns 0 on success, and only then is its out value used; any other
            // result gives the text "unknown".
            string? libVersionBuild = WrapperPro.GetLibVersion(out string? libVersion) == 0
                ? libVersion
                : "unknown";
            LibVersion = $"v. {libVersionBuild} - ({version})";

            // InitDevices runs last because setting SelectedDevice inside it starts ChangeDevice,
            // which needs the collections and command made above.
            InitDevices();
        }

        private void TemperatureStatusTimerEvent(object? sender, ElapsedEventArgs e)
        {
            // The timer keeps firing, but it changes nothing while the camera is disconnected or
            // exposing.
            if (!CurrentCamera.IsConnected) return;
            if (CurrentCamera.CameraState == ASCOM.DeviceInterface.CameraStates.cameraExposing) return;

            UpdateTemperature();
        }

        private void UpdateTemperature()
        {
            // The format keeps one decimal, so a reading of -12.34 shows as "Current t=-12.3 °C".
            CurrentTemperature = $"Current t={CurrentCamera.LastTemperature:0.0} {DegreeSymbol}C";
        }

        /// <summary>
        /// Initializes the modes available from the camera.
        /// Managed through an ObservableCollection to be properly supported by the View.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void InitModes()
        {
            // The backing field is set directly here and again below, so the setter is bypassed
            // and the change is announced later by hand.
            _modeIndex = -1;

            Prelude.Try(() =>
            {
                IEnumerable<SenseMode> cameraModes = CurrentCamera.Modes;
                if (cameraModes is not null)
                {
                    // The modes are read into an array once, so one snapshot is logged, compared
                    // and copied.
                    SenseMode[] cameraModesArray = cameraModes.ToArray();
                    LogMessage($"Current Modes table = {string.Join(", ", cameraModesArray.Select(x => x.ToString()))}");
                    // The mode lists are replaced only when the camera's modes differ, so running
                    // this again neither repeats them nor resets the bound selection.
                    if (_modesList.SequenceEqual(cameraModesArray)) return;
                    _modesList.Clear();
                    ModeNames.Clear();
                    _modesList.AddRange(cameraModesArray);
                    ModeNames.AddRange(cameraModesArray.Select(x => x.Name));
                }
                else
                {
                    LogMessage("No modes found!");
                }
            }, nameof(InitModes), "Init modes");

            // With an empty mode list the index stays at -1; otherwise it takes the camera's
            // current mode index.
            _modeIndex = Modes.Count > 0 ? CurrentCamera.ModeIndex : -1;

            // The backing field was set without the setter, so the view is told about the change
            // here.
            OnPropertyChanged(nameof(ModeIndex));

            LogMessage($"Selected mode index = {ModeIndex}, '{CurrentCamera.Mode}'");
        }

        private void LaunchCameraServerExecute()
        {
        }

        private bool LaunchCameraServerCanExecute()
        {
            return true;
        }

        /// <summary>
        /// Updates the camera binnings property with the new selection
        /// </summary>
        protected override void OnOkCommand()
        {
            // The dialog's settings go to the camera before the base OK handling runs.
            UpdateToCamera();

            Prelude.Try(() => { }, nameof(OnOkCommand), "Log Enable");

            base.OnOkCommand();
        }

        protected override bool OnClose()
        {
            // The timer is disposed and set to null, so a second close does nothing to it; the
            // result is true only when CancellationToken is null.
            _temperatureStatusTimer?.Dispose();
            _temperatureStatusTimer = null;
            return CancellationToken == null;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool InitDevices()
        {
            try
            {
                // The list is cleared before it is filled, so running this again gives no
                // duplicate entries. HaveDevices stays false until Update finishes.
                HaveDevices = false;
                _devicesList.Clear();

                _devicesList.AddRange(LanvenoDevices.DevicesInfo);

                // With no devices, the no-devices notice is shown and false is returned, and
                // HaveDevices stays false.
                if (_devicesList.IsNullOrEmpty())
                {
                    NoDevicesVisibility = Visibility.Visible;
                    LogMessage("No LANVENO devices found...");
                    return false;
                }

                LogMessage($"Camera device = '{string.Join("; ", LanvenoDevices.DevicesInfo)}'");

                // There are three cases: no stored device, where a match is found by name and
                // serial number or the first similar device is taken; a stored device that is in
                // the list, which is selected; and a stored device that is not in the list, where
                // nothing is selected but the method returns true.
                if (!CurrentCamera.Device.HasValue)
                {
                    LogMessage("CurrentCamera Device is NULL - setting up");
                    // If no device is specified (which SHOULD be the speed case but in case...)
                    if (string.IsNullOrWhiteSpace(CurrentCamera.DeviceName)
                        || string.IsNullOrWhiteSpace(CurrentCamera.DeviceSerialNo))
                    {
                        // then we take the first similar one available...
                        LogMessage("CurrentCamera DeviceName or DeviceSerialNo is empty, selecting first available");
                        // When no device is similar, FirstOrDefault gives the default struct. If
                        // the selection is already default, nothing changes and ChangeDevice does
                        // not run.
                        SelectedDevice = _devicesList.FirstOrDefault(x => IsSimilarCamera(x));
                        return true;
                    }

                    FPRODEVICEINFO deviceInfo =
                        _devicesList.FirstOrDefault(x => x.cFriendlyName == CurrentCamera.DeviceName &&
                                                          x.cSerialNo == CurrentCamera.DeviceSerialNo);

                    SelectedDevice = deviceInfo;

                    // A failed name and serial search gives the default struct, so comparing with
                    // default means no match was found. The selection has already been assigned at
                    // this point.
                    if (!default(FPRODEVICEINFO).Equals(deviceInfo))
                    {
                        LogMessage($"Selected device = {deviceInfo.cFriendlyName}");
                        return true;
                    }

                    LogMessage("Selected device = null...exiting");
                    return false;
                }

                // Contains compares the stored device with each entry by value, since the device
                // info is a struct.
                if (_devicesList.Contains(CurrentCamera.Device.Value))
                {
                    SelectedDevice = CurrentCamera.Device.Value;
                    LogMessage($"Selected device = {SelectedDevice.cFriendlyName}");
                }
            }
            catch (Exception exception)
            {
                // Any failure while listing or selecting is shown to the user, logged and returned
                // as false.
                MessageBox.Show(exception.Message);
                LogError(exception);

                return false;
            }

            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ChangeDevice()
        {
            // CloseCamera stays false unless the worker below connects the camera.
            CloseCamera = false;
            try
            {
                FPRODEVICEINFO deviceInfo = SelectedDevice;
                LogMessage($"DeviceInfo: '{deviceInfo.cFriendlyName}', '{deviceInfo.cSerialNo}'");

                if (CurrentCamera is null)
                {
                    LogMessage("CurrentCamera is null...");
                    // The camera is made through TCamera's public parameterless constructor.
                    CurrentCamera = Activator.CreateInstance(typeof(TCamera)) as TCamera;
                }

                // A camera that is already connected skips the worker and goes straight to Update
                // at the end.
                if (CurrentCamera?.Connected == false)
                {
                    LogMessage("Connecting current camera");
                    // The chosen device is set before the worker sets Connected to true.
                    CurrentCamera.Device = deviceInfo;
                    IsConnecting = true;
                    ConnectionStatus = $"Camera '{deviceInfo.cFriendlyName}' found — connecting…";
                    HaveDevices = false;

                    // The scheduler is taken on the calling thread before Task.Run, so the
                    // continuation runs back on that thread. This needs a synchronization context,
                    // which the dialog host installs when none exists.
                    TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                    // Connecting runs on a pool thread. Its errors are caught and logged inside
                    // the task, so the continuation below runs whether the connection worked or
                    // not.
                    Task.Run(() =>
                    {
                        try
                        {
                            CurrentCamera.Connected = true;
                            CloseCamera = true;
                            LogMessage($"Opened: '{deviceInfo.cFriendlyName}'");
                        }
                        catch (Exception ex)
                        {
                            LogError($"Initializing camera, {deviceInfo.cFriendlyName}", ex);
                        }
                    }).ContinueWith(_ =>
                    {
                        IsConnecting = false;
                        ConnectionStatus = string.Empty;
                        // After a failed connection, Update returns at once and HaveDevices stays
                        // false.
                        Update();
                    }, uiScheduler);
                    // This return stops Update from also running at the end before the connection
                    // has finished.
                    return;
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
                LogError($"Initializing current camera, {CurrentCamera?.Name}", exception);
                IsConnecting = false;
                ConnectionStatus = string.Empty;
                return;
            }

            Update();
        }

        private void Update()
        {
            // The pattern fails both for a null camera and for a disconnected one.
            if (CurrentCamera is not { IsConnected: true })
            {
                return;
            }

            try
            {
                UpdateFromCamera();
                // ModeIndex is first copied by UpdateFromCamera, then InitModes rebuilds the mode
                // lists and sets the index again.
                InitModes();
            }
            catch (Exception exception)
            {
                LogError(exception);
            }
            finally
            {
                // Because this is in finally, the dialog is marked as having devices even if
                // reading from the camera fails.
                HaveDevices = true;
            }
        }

        internal override void UpdateFromCamera()
        {
            // A disconnected camera leaves the view-model's values as they are, and the base
            // update still runs.
            if (CurrentCamera!.Connected)
            {
                IsSaveAsRaw             = CurrentCamera.IsSaveAsRaw;
                IsSaveAsBin             = CurrentCamera.IsSaveAsBin;
                IsSaveAsFits            = CurrentCamera.IsSaveAsFits;
                IsSaveFitsAsFloat       = CurrentCamera.IsSaveFitsAsFloat;
                FileSaveName            = CurrentCamera.FileSaveName;
                ModeIndex               = CurrentCamera.ModeIndex;
                AutoStartCamServer = CurrentCamera.StartCamServerOnCameraConnected;
            }

            base.UpdateFromCamera();
        }

        internal override void UpdateToCamera()
        {
            // Settings are written only to a connected camera; AutoStartCamServer is not written
            // back here.
            if (CurrentCamera!.Connected)
            {
                CurrentCamera.IsSaveAsRaw             = IsSaveAsRaw;
                CurrentCamera.IsSaveAsBin             = IsSaveAsBin;
                CurrentCamera.IsSaveAsFits            = IsSaveAsFits;
                CurrentCamera.IsSaveFitsAsFloat       = IsSaveFitsAsFloat;
                CurrentCamera.FileSaveName            = FileSaveName;
                CurrentCamera.ModeIndex               = ModeIndex;
            }

            base.UpdateToCamera();
        }
    }
}
