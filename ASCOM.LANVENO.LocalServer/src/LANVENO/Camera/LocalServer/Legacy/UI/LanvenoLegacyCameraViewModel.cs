/*
 * Backs the settings window for a legacy camera. Construction builds the library version text and
 * fills the device list; choosing a device through SelectedDevice runs ChangeDevice, which
 * connects the camera on a long-running task if needed and then calls Update. Update copies the
 * camera's settings and readout modes into the bindable properties, changing the modes collection
 * on the view's dispatcher. OnOkCommand writes the edited values back to CurrentCamera and to the
 * static LegacyCamera setting before the base class finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ASCOM.LANVENO.Camera.LocalServer.Legacy;
using RendaRix;
using LANVENO.Server.Contracts;
using Color = System.Drawing.Color;

namespace ASCOM.LANVENO.Camera.LocalServer.Legacy.UI
{
    class LanvenoLegacyCameraViewModel : LanvenoAllCamerasViewModelBase<LegacyCamera>
    {
        private readonly ObservableCollection<string> _devicesList = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _modesList = new ObservableCollection<string>();
        private string _selectedDevice;
        private uint _numFlushes;
        private bool _useRbi;
        private bool _canFastReadout;
        private bool _startShutterOnCameraConnected;
        private uint _rbiExposure;
        private int _slowModeIndex;
        private int _fastModeIndex;
        private bool _hasShutter;
        private bool _keepShutterOpened;
        private int _lightFramesCount;

        public LanvenoLegacyCameraViewModel(Window view, LegacyCamera currentCamera)
            : base(view, currentCamera)
        {
            Devices = new ReadOnlyObservableCollection<string>(_devicesList);
            Modes = new ReadOnlyObservableCollection<string>(_modesList);
            LaunchLanvenoShutterCommand = new RelayCommand(LaunchLanvenoShutterCommandExecute);

            // LibVersion reads "v. <driver> - (<assembly version>)"; a nonzero return from
            // GetLibVersion shows "unknown" for the driver part.
            var v = GetType().Assembly.GetName().Version;
            var r = RendaRix.Wrapper.GetLibVersion(out var driverVersion);
            var driverVer = r==0 ? driverVersion : "unknown";
            LibVersion = $"v. {driverVer} - ({v})";

            // Runs last because setting SelectedDevice inside it starts ChangeDevice, which needs
            // Devices and Modes already in place.
            InitDevices();
        }

        public ICommand LaunchLanvenoShutterCommand { get; }

        private void LaunchLanvenoShutterCommandExecute()
        {
        }

        public ReadOnlyObservableCollection<string> Devices { get; }

        public ReadOnlyObservableCollection<string> Modes { get; }

        public string SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // Only a real change reconnects; assigning the current value leaves the camera
                // alone.
                if (!SetProperty(ref _selectedDevice, value)) return;
                ChangeDevice();
            }
        }


        public bool StartShutterOnCameraConnected
        {
            get => _startShutterOnCameraConnected;
            set => SetProperty(ref _startShutterOnCameraConnected, value);
        }

        public bool CanFastReadout
        {
            get => _canFastReadout;
            set => SetProperty(ref _canFastReadout, value);
        }

        public bool UseRbi
        {
            get => _useRbi;
            set => SetProperty(ref _useRbi, value);
        }

        public uint NumFlushes
        {
            get => _numFlushes;
            set => SetProperty(ref _numFlushes, value);
        }

        public uint RbiExposure
        {
            get => _rbiExposure;
            set => SetProperty(ref _rbiExposure, value);
        }

        /// <summary>
        /// Computed from the list, so InitModes raises its change notification by hand after
        /// refilling.
        /// </summary>
        public bool MultipleModes => _modesList.Count > 1;

        public int SlowModeIndex
        {
            get => _slowModeIndex;
            set => SetProperty(ref _slowModeIndex, value);
        }

        public int FastModeIndex
        {
            get => _fastModeIndex;
            set => SetProperty(ref _fastModeIndex, value);
        }

        public bool HasShutter
        {
            get => _hasShutter;
            set => SetProperty(ref _hasShutter, value);
        }

        public bool KeepShutterOpened
        {
            get => _keepShutterOpened;
            set => SetProperty(ref _keepShutterOpened, value);
        }

        public int LightFramesCount
        {
            get => _lightFramesCount;
            // Read from the camera only; OnOkCommand does not write it back.
            private set => SetProperty(ref _lightFramesCount, value);
        }

        private bool InitDevices()
        {
            try
            {
                // HaveDevices stays false until Update finishes on a connected camera.
                HaveDevices = false;
                _devicesList.AddRange(LegacyCamera.ListName, true);
                // With no devices the no-devices notice is shown but the method continues, so
                // SelectedDevice can end up null.
                if (_devicesList.IsNullOrEmpty())
                {
                    NoDevicesVisibility = Visibility.Visible;
                    LogMessage("No LANVENO devices found...");
                }

                if (string.IsNullOrWhiteSpace(CurrentCamera.DeviceName))
                {
                    LogMessage("CurrentCamera DeviceName is empty, selecting first available");
                    // Picks the first listed device, or null when the list is empty.
                    SelectedDevice = Devices.FirstOrDefault();
                    return true;
                }

                // Exact, case-sensitive name match; a stored name that is no longer listed leaves
                // SelectedDevice null and the method returns false.
                var currentDevice = Devices.FirstOrDefault(x => x == CurrentCamera.DeviceName);
                SelectedDevice = currentDevice;
                if (string.IsNullOrWhiteSpace(SelectedDevice))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and logged, and the constructor still completes.
                MessageBox.Show(ex.Message);
                LogError(ex);
                return false;
            }

            return true;
        }

        private void ChangeDevice()
        {
            Task task = null;
            // Cleared first and set only after this method itself connects successfully, so a
            // camera that was already connected is not flagged.
            CloseCamera = false;
            try
            {
                var deviceName = SelectedDevice;
                LogMessage($"DeviceInfo: '{deviceName}'");
                if (CurrentCamera == null)
                {
                    LogMessage("CurrentCamera is null...");
                    CurrentCamera = new LegacyCamera();
                }

                if (!CurrentCamera.Connected)
                {
                    LogMessage("Connecting current camera");
                    // Connecting runs on a long-running task instead of the calling thread;
                    // failures are logged inside the task rather than thrown.
                    task = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            CurrentCamera.Connected = true;
                            CloseCamera = true;
                            LogMessage($"Opened: '{deviceName}'");
                        }
                        catch (Exception ex)
                        {
                            LogError($"Initializing camera, {deviceName}", ex);
                        }
                    }, System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                LogError($"Initializing current camera, {CurrentCamera?.Name}", ex);
                return;
            }

            // Update runs at once for an already connected camera, otherwise as a continuation
            // after the connect attempt whether or not it succeeded.
            if (task == null) Update();
            else task.ContinueWith(_ => Update(), TaskScheduler.Current);
        }

        private void Update()
        {
            var camera = CurrentCamera;
            // Nothing is read and HaveDevices stays false when the connection failed.
            if (camera == null || !camera.IsConnected) return;
            try
            {
                UpdateFromCamera();
                InitModes();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            // Set even when reading settings threw, because that error is only logged.
            HaveDevices = true;
        }

        private void InitModes()
        {
            // Update can run in the connect task's continuation, off the UI thread, so the bound
            // collection is changed through the view's dispatcher.
            View.Dispatcher.Invoke(() =>
            {
                _modesList.Clear();
                foreach (var modeName in CurrentCamera.ActualReadoutModes)
                {
                    _modesList.Add(modeName.ToString());
                }
            });
            OnPropertyChanged(nameof(MultipleModes));
            // ModeIndex is assigned after the modes list is filled so the selection has entries to
            // point to.
            ModeIndex = CurrentCamera.ModeIndex;
        }

        internal override void UpdateFromCamera()
        {
            EnableTrace = CurrentCamera.IsLogEnabled;
            // The int-to-uint casts do not clamp, so they rely on the camera values being
            // non-negative.
            NumFlushes = (uint)CurrentCamera.RbiFlushes;
            UseRbi = CurrentCamera.UseRbi;

            CanFastReadout = CurrentCamera.CanFastReadout;
            RbiExposure = (uint)CurrentCamera.RbiExposure;
            // Static on LegacyCamera, so this setting is shared by all legacy camera instances.
            StartShutterOnCameraConnected = LegacyCamera.StartShutterOnCameraConnected;

            SlowModeIndex = CurrentCamera.SlowModeIndex;
            FastModeIndex = CurrentCamera.FastModeIndex;
            HasShutter = CurrentCamera.HasShutter;
            KeepShutterOpened = CurrentCamera.KeepShutterOpened;
            LightFramesCount = CurrentCamera.LightFramesCount;
            LogMessage($"LightFramesCount = {LightFramesCount}");
            // Base-class values are read after the legacy-specific ones.
            base.UpdateFromCamera();
        }

        protected override void OnOkCommand()
        {
            // Every edited value is applied to the camera before base.OnOkCommand runs.
            CurrentCamera.DeviceName = SelectedDevice;
            CurrentCamera.LogFile.Enabled = EnableTrace;
            CurrentCamera.RbiFlushes = (int)NumFlushes;
            CurrentCamera.UseRbi = UseRbi;

            CurrentCamera.CanFastReadout = CanFastReadout;
            CurrentCamera.RbiExposure = (int) RbiExposure;
            CurrentCamera.ModeIndex = ModeIndex;
            CurrentCamera.SlowModeIndex = SlowModeIndex;
            CurrentCamera.FastModeIndex = FastModeIndex;
            CurrentCamera.HasShutter = HasShutter;
            CurrentCamera.KeepShutterOpened = KeepShutterOpened;
            // Static setting, so it applies to every legacy camera instance, not just
            // CurrentCamera.
            LegacyCamera.StartShutterOnCameraConnected = StartShutterOnCameraConnected;

            base.OnOkCommand();
        }

        public override void Dispose()
        {
            LogMessage("Disposing...");
        }
    }
}
