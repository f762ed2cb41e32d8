/*
 * View model for a camera settings window. The constructor reads the start-server flag from the
 * camera, starts a five-second timer that refreshes a temperature string, builds a version label
 * and fills the device list. Setting SelectedDevice, either from InitDevices or from the view,
 * runs ChangeDevice. ChangeDevice connects a camera that is not yet connected, and then Update
 * loads the camera's sense modes into Modes and ModeNames. UpdateFromCamera and UpdateToCamera
 * copy the save options, mode index and start-server flag between this object and the camera, but
 * only while the camera is connected. LanvenoDevices caches the device list that InitDevices
 * reads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using ASCOM.DeviceInterface;
using LANVENO.Server.Contracts;
using ElvoLor;
using Microsoft.Win32;

namespace ASCOM.LANVENO.Kepler.UI
{
    public class LanvenoCameraViewModelBase<TCamera> : LanvenoAllCamerasViewModelBase<TCamera> where TCamera : class, ILanvenoProAscomCamera, ICameraV2
    {
        public const char MuSymbol = 'μ';

        private const char PlusMinus = '±';

        public const char DegreeSymbol = '°';

        /// <summary>
        /// Backing list for Devices. Outside code sees it only through the read-only wrapper, so
        /// only this class adds to it.
        /// </summary>
        private readonly ObservableCollection<FPRODEVICEINFO> _devicesList =
            new ObservableCollection<FPRODEVICEINFO>();

        public ReadOnlyObservableCollection<FPRODEVICEINFO> Devices { get; }

        /// <summary>
        /// Backing list for Modes. ModeNames is cleared and refilled together with it, so
        /// ModeNames[i] is always the name of Modes[i].
        /// </summary>
        private readonly ObservableCollection<SenseMode> _modesList = new ObservableCollection<SenseMode>();
        public ObservableCollection<string> ModeNames { get; }
        public ReadOnlyObservableCollection<SenseMode> Modes { get; }

        private FPRODEVICEINFO _selectedDevice;

        public FPRODEVICEINFO SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // ChangeDevice runs only when SetProperty returns true. This is why assigning
                // SelectedDevice inside InitDevices also connects the camera.
                if (!SetProperty(ref _selectedDevice, value)) return;
                ChangeDevice();
            }
        }

        public ICommand LaunchCameraServerCommand { get; }
        /// <summary>
        /// Not readonly because OnClose disposes this timer and sets the field to null.
        /// </summary>
        private Timer _temperatureStatusTimer;

        private FPRODEVICETYPE _deviceType;
        private bool _isSaveAsRaw;
        private bool _isSaveAsBin;
        private bool _isSaveAsFits;
        private string _fileSaveName;
        public FPRODEVICETYPE DeviceType
        {
            get => _deviceType;
            set => SetProperty(ref _deviceType, value);
        }
        private string _currentTemperature;
        private bool _autoStartCamServer;
        private bool _isSaveFitsAsFloat;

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
        protected LanvenoCameraViewModelBase(Window view, TCamera camera) : base(view, camera)
        {
            Devices = new ReadOnlyObservableCollection<FPRODEVICEINFO>(_devicesList);

            Modes = new ReadOnlyObservableCollection<SenseMode>(_modesList);
            ModeNames = new ObservableCollection<string>();

            AutoStartCamServer = CurrentCamera.StartCamServerOnCameraConnected;
            LogMessage($"StartCamServerOnCameraConnected = {AutoStartCamServer}", ".ctor");

            LaunchCameraServerCommand = new RelayCommand(LaunchCameraServerCanExecute, LaunchCameraServerExecute);

            // Interval is in milliseconds. Elapsed comes from a System.Timers.Timer with no
            // synchronizing object, so it fires on a thread-pool thread, not on the UI thread.
            _temperatureStatusTimer = new Timer { Interval = 5000 };
            _temperatureStatusTimer.Elapsed += TemperatureStatusTimerEvent;
            _temperatureStatusTimer.Start();

            var lanvenoLibVersion = GetType().Assembly.GetName().Version;
            var cameraLibVersion = WrapperPro.GetLibVersion(out string libVersion) == 0 ? libVersion : "unknown";
            LibVersion = $"v. {cameraLibVersion} - ({lanvenoLibVersion})";

            // Runs last, after Devices, Modes and ModeNames exist. Choosing a device here can lead
            // through ChangeDevice and Update to InitModes, which fills those collections.
            InitDevices();
        }

        private void TemperatureStatusTimerEvent(object sender, ElapsedEventArgs e)
        {
            // The camera's LastTemperature is read only when the camera is connected and not
            // exposing. Otherwise the shown text keeps its previous value.
            if (!CurrentCamera.IsConnected) return;
            if (CurrentCamera.CameraState == CameraStates.cameraExposing) return;
            UpdateTemperature();
        }

        private void UpdateTemperature()
        {
            // With LastTemperature -10.27 this gives "Current t=-10.3 °C". The decimal separator
            // follows the current culture.
            CurrentTemperature = $"Current t={CurrentCamera.LastTemperature:0.0} {DegreeSymbol}C";
        }

        private void InitModes()
        {
            // Written to the field directly, not through ModeIndex, so no change notification is
            // raised until the one below.
            _modeIndex = -1;
            Prelude.Try(() =>
            {
                var modes = CurrentCamera.Modes;
                if (modes == null)
                {
                    LogMessage("No modes found!", nameof(InitModes));
                    return;
                }
                // One snapshot is taken so that the comparison, the log line and the copy all use
                // the same sequence.
                var modesArray = modes.ToArray();
                LogMessage("Current Modes table = " + string.Join(", ", modesArray.Select(x => x.ToString())), nameof(InitModes));
                // The mode lists are replaced only when the camera's modes differ, so running this
                // again on the same instance neither repeats them nor resets the bound selection.
                if (_modesList.SequenceEqual(modesArray)) return;
                _modesList.Clear();
                ModeNames.Clear();
                _modesList.AddRange(modesArray);
                ModeNames.AddRange(modesArray.Select(x => x.Name));
            }, nameof(InitModes), "Init modes");

            // After the Try, an empty Modes list gives -1. Otherwise the camera's ModeIndex is
            // used, even when the lists were left unchanged.
            _modeIndex = Modes.Count > 0 ? CurrentCamera.ModeIndex : -1; //Camera modes start from 1;
            // Needed because _modeIndex was assigned directly, which bypasses the property setter.
            OnPropertyChanged(nameof(ModeIndex));
            LogMessage($"Selected mode index = {ModeIndex}, '{CurrentCamera.Mode}'", nameof(InitModes));
        }

        private void LaunchCameraServerExecute()
        {
            CurrentCamera.CreateAndConnectToServer(true);
        }

        private bool LaunchCameraServerCanExecute()
        {
            // The launch command is never disabled.
            return true;
        }

        protected override void OnOkCommand()
        {
            // Pushes all fields to the camera first, but only if it is connected. The start-server
            // flag is then written again on its own, whatever the connection state, before the
            // base handler runs.
            UpdateToCamera();
            Prelude.Try(() =>
            {
                CurrentCamera.StartCamServerOnCameraConnected = AutoStartCamServer;
            }, nameof(OnOkCommand), "Log Enable");
            base.OnOkCommand();
        }

        protected override bool OnClose()
        {
            // Disposing stops further Elapsed events. Setting the field to null lets a repeated
            // close skip the dispose through the null-conditional call.
            _temperatureStatusTimer?.Dispose();
            _temperatureStatusTimer = null;

            // Returns true only while CancellationToken is null.
            return CancellationToken == null;
        }

        /// <summary>
        /// Returns false when there are no devices, when a saved name and serial match nothing, or
        /// when an exception is caught. It returns true in every other case, including when the
        /// camera's own device is not in the list.
        /// </summary>
        private bool InitDevices()
        {
            try
            {
                HaveDevices = false;
                // AddRange appends, so each call adds the cached devices again. The constructor
                // calls this once.
                _devicesList.AddRange(LanvenoDevices.DevicesInfo);
                if (_devicesList.IsNullOrEmpty())
                {
                    NoDevicesVisibility = Visibility.Visible;
                    LogMessage("No LANVENO devices found...", nameof(InitDevices));
                    return false;
                }
                LogMessage($"Camera device = '{string.Join("; ", LanvenoDevices.DevicesInfo)}'", nameof(InitDevices));

                // A camera without a device is matched by its saved friendly name and serial
                // number, and both must be equal. If either one is blank, the first listed device
                // is taken instead.
                if (!CurrentCamera.Device.HasValue)
                {
                    LogMessage("CurrentCamera Device is NULL - setting up", nameof(InitDevices));
                    if (string.IsNullOrWhiteSpace(CurrentCamera.DeviceName) ||
                        string.IsNullOrWhiteSpace(CurrentCamera.DeviceSerialNo))
                    {
                        LogMessage("CurrentCamera DeviceName or DeviceSerialNo is empty, selecting first available", nameof(InitDevices));
                        SelectedDevice = Devices.FirstOrDefault();
                        return true;
                    }
                    var selectedDevice = Devices
                        .FirstOrDefault(x => x.cFriendlyName == CurrentCamera.DeviceName &&
                                             x.cSerialNo == CurrentCamera.DeviceSerialNo);
                    SelectedDevice = selectedDevice;
                    // FirstOrDefault yields the default value when nothing matches, so comparing
                    // with default detects a failed lookup.
                    if (!Equals(default(FPRODEVICEINFO), selectedDevice))
                    {
                        LogMessage("Selected device = " + selectedDevice.cFriendlyName, nameof(InitDevices));
                        return true;
                    }

                    LogMessage("Selected device = null...exiting", nameof(InitDevices));
                    return false;

                }
                // A camera that already has a device keeps it as the selection only if that device
                // is in the list. Otherwise SelectedDevice is left unchanged.
                if (Devices.Contains(CurrentCamera.Device.Value))
                {
                    SelectedDevice = CurrentCamera.Device.Value;

                    LogMessage("Selected device = " + SelectedDevice.cFriendlyName, nameof(InitDevices));
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                LogError(e, nameof(InitDevices));
                return false;
            }

            return true;

        }

        private void ChangeDevice()
        {
            // Reset first. It becomes true only once this method has connected the camera itself,
            // so it records that the connection was opened here.
            CloseCamera = false;
            try
            {
                var deviceInfoSelected = SelectedDevice;
                LogMessage("DeviceInfo: '" + deviceInfoSelected.cFriendlyName + "', '" + deviceInfoSelected.cSerialNo + "'",
                    nameof(ChangeDevice));

                if (CurrentCamera == null)
                {
                    LogMessage("CurrentCamera is null...", nameof(ChangeDevice));
                    // Activator.CreateInstance builds a TCamera through its public parameterless
                    // constructor.
                    CurrentCamera = Activator.CreateInstance(typeof (TCamera)) as TCamera;
                }

                var localCurrentCamera = CurrentCamera;
                // Only a disconnected camera gets the selected device and is connected. A camera
                // that is already connected keeps its current device.
                if (localCurrentCamera != null && !localCurrentCamera.Connected)
                {
                    LogMessage("Connecting current camera", nameof(ChangeDevice));
                    CurrentCamera.Device = deviceInfoSelected;
                    try
                    {
                        CurrentCamera.Connected = true;
                        CloseCamera = true;
                        LogMessage("Opened: '" + deviceInfoSelected.cFriendlyName + "'", nameof(ChangeDevice));
                    }
                    catch (Exception e)
                    {
                        // A failed connect is logged and not rethrown. Update still runs and
                        // returns early because the camera is not connected.
                        LogError("Initializing camera, " + deviceInfoSelected.cFriendlyName, e, nameof(ChangeDevice));
                    }

                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                LogError("Initializing current camera, " + CurrentCamera?.Name, e, nameof(ChangeDevice));
                // When setup throws, Update is skipped and the modes stay as they were.
                return;
            }
            Update();
        }

        private void Update()
        {
            // Modes are loaded only for a connected camera. HaveDevices is set to true only on
            // this path.
            if (CurrentCamera == null || !CurrentCamera.IsConnected) return;

            try
            {
                InitModes();
            }
            catch (Exception e)
            {
                LogError(e, nameof(Update));
            }

            // Set even when InitModes threw, so the devices panel can show with an empty mode
            // list.
            HaveDevices = true;
        }

        internal override void UpdateFromCamera()
        {
            // When the camera is disconnected, the fields keep their values, but the base copy
            // still runs.
            if (CurrentCamera.Connected)
            {
                IsSaveAsRaw = CurrentCamera.IsSaveAsRaw;
                IsSaveAsBin = CurrentCamera.IsSaveAsBin;
                IsSaveAsFits = CurrentCamera.IsSaveAsFits;
                IsSaveFitsAsFloat = CurrentCamera.IsSaveFitsAsFloat;
                FileSaveName = CurrentCamera.FileSaveName;
                ModeIndex = CurrentCamera.ModeIndex;
                AutoStartCamServer = CurrentCamera.StartCamServerOnCameraConnected;
            }
            base.UpdateFromCamera();
        }

        internal override void UpdateToCamera()
        {
            if (CurrentCamera.Connected)
            {
                CurrentCamera.IsSaveAsRaw = IsSaveAsRaw;
                CurrentCamera.IsSaveAsBin = IsSaveAsBin;
                CurrentCamera.IsSaveAsFits = IsSaveAsFits;
                CurrentCamera.IsSaveFitsAsFloat = IsSaveFitsAsFloat;
                CurrentCamera.FileSaveName = FileSaveName;
                CurrentCamera.ModeIndex = ModeIndex;
                CurrentCamera.StartCamServerOnCameraConnected = AutoStartCamServer;
            }
            base.UpdateToCamera();
        }

    }
    internal static class LanvenoDevices
    {
        /// <summary>
        /// Starts as an empty array rather than null, so the first read of DevicesInfo triggers a
        /// query.
        /// </summary>
        private static FPRODEVICEINFO[] _devicesInfo = new FPRODEVICEINFO[] {};

        internal static FPRODEVICEINFO[] DevicesInfo
        {
            get
            {
                // The list is queried again on every read while the cache is empty, so a query
                // that found nothing is retried. Once the cache is filled, it is never refreshed.
                if (_devicesInfo.IsNullOrEmpty())
                {
                    GetDevices();
                }
                return _devicesInfo;
            }
        }

        private static void GetDevices()
        {
            (int lDeviceCount, FPRODEVICEINFO[] devicesInfo) = WrapperPro.GetCameraList();
            // When the count is zero or negative, an error is logged and the cache is left empty.
            if (lDeviceCount <= 0)
            {
                Prelude.LogMessage("FPROCam_GetCameraList returned 0", nameof(GetDevices), LanvenoLogLevel.Error);
                return;
            }
            // The copy is sized from the returned array's length, not from lDeviceCount.
            _devicesInfo = new FPRODEVICEINFO[devicesInfo.Length];
            Array.Copy(devicesInfo, _devicesInfo, _devicesInfo.Length);
        }
    }
}
