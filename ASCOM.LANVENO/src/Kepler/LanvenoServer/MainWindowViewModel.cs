/*
 * WPF view model for the camera server window that keeps the window's bound settings and the
 * camera driver in step in both directions. A user edit reaches a property setter, which stores
 * the value, raises PropertyChanged and, through SetCameraProperty and Execute, forwards it to the
 * IAscomCameraDriver. Calls from the driver side come in through the public Set… methods, which
 * run the same setters through RunServerCommand so the change shows in the UI. Both paths share
 * the _serverCommand flag: ConnectCamera and ConnectFilterWheel clear it while they run, so
 * setters built on SetCameraProperty neither store nor forward anything. The window position is
 * read from a JSON file under the user's local application data folder at construction, and
 * written back after each drag and on closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using LANVENO.Server.Contracts;
using ElvoLor;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;

namespace ASCOM.LANVENO.Kepler.LanvenoServer
{
    internal class MainWindowViewModel : INotifyPropertyChanged, ILanvenoCallback, IDisposable
    {
        /// <summary>
        /// Gate read by SetCameraProperty: while false, camera-backed setters return false without
        /// storing or forwarding. It is set true in the constructor and by RunServerCommand, and is
        /// false only inside ConnectCamera and ConnectFilterWheel.
        /// </summary>
        bool _serverCommand;
        MainWindow _mainWindow;
        IAscomCameraDriver _ascomCameraDriver;
        FinalDataType _framePassChannel;
        MergeCoefficientsType _mergeCoefficientsType;
        bool _shutterOpen;
        bool _settingsPopupOpen;
        bool _aboutPopupOpen;
        bool _isIsSaveAsBin;
        bool _isIsSaveAsRaw;
        bool _isIsSaveAsFits;
        bool _isSaveLdr;
        bool _isSaveHdr;
        bool _isSaveMerged;
        string _fileSaveFolder;
        string _fileSaveName;
        bool _connected;
        string _cameraConnectionStatusToolTip;
        bool _ascomControlsShutter;
        int _modeIndex;
        int _ldrGainIndex, _hdrGainIndex;
        uint _blackLevelLo, _blackLevelHi;
        uint _blackSunLo, _blackSunHi;
        /// <summary>
        /// Set by the folder browser when it is called with a non-empty argument, and cleared by
        /// the next left-button press, which then skips DragMove.
        /// </summary>
        bool _skipDragCommand;
        double _setCcdTemperature;
        double _frameExposureDelay;
        uint _mergeThreshold;
        int _lightFramesCount;
        bool _enableLED;
        bool _isSaveFitsAsFloat;
        bool _doIntegrateFrames;
        int _framesToIntegrate;
        /// <summary>
        /// Re-entry guard for OpenCamera: a nested call made while an open is in progress returns
        /// at once.
        /// </summary>
        bool _cameraOpening;
        bool _gainsAvailable;
        string _currentWheelName;
        bool _scaleX16;
        bool _asInt32;
        bool _hasShutter;
        /// <summary>
        /// Null until SetFilterWheelNames runs. SetFilterWheelPos reads its Length, so the names
        /// must be supplied before any position.
        /// </summary>
        string[] _names;
        FPRODEVICETYPE _deviceType;
        bool _canOpenCloseShutter;

        /// <summary>
        /// Runs once before the first instance. It creates the per-user settings folder, so
        /// ConfigFileName always points into an existing directory. It also initialises
        /// AsyncWorkManager before any dispatch through RunServerCommand or InvalidateCommands.
        /// </summary>
        static MainWindowViewModel()
        {
            LocalUserAppDataPathWithMinMajVersion = GetSpecialFolder(Environment.SpecialFolder.LocalApplicationData);
            AsyncWorkManager.Init();
        }

        public MainWindowViewModel(MainWindow mainWindow, IAscomCameraDriver ascomCameraDriver)
        {
            _ascomCameraDriver = ascomCameraDriver;
            _mainWindow = mainWindow;
            // The field defaults to false, and SetCameraProperty would drop every default below.
            // With the flag set, each default that differs from the field's current value is
            // stored and sent to the driver.
            _serverCommand = true;

            // A missing or unreadable file yields a fresh AppSettings, so the window is then
            // placed at 0,0.
            var appSettings = ReadConfig(ConfigFileName);
            // Left and Top are get-only and fixed here. Later moves are saved from the window's
            // own coordinates, not from these properties.
            Top = _mainWindow.Top = appSettings.Top;
            Left = _mainWindow.Left = appSettings.Left;

            TraceLine("User config: " + LocalUserAppDataPathWithMinMajVersion);

            // SetCCDTemperature goes through plain SetProperty, so it only updates the display.
            // The assignments that follow forward to the driver.
            SetCCDTemperature = 25;
            FileSaveFolder = @"C:\TEMP\";
            FileSaveName = @"Kepler";
            FramePassChannel = FinalDataType.Merged;
            MergeCoefficientsType = MergeCoefficientsType.UseNvData;
            CurrentWheelName = "none";

            // Minimize uses a RoutedCommand owned by this view model, and Close reuses the
            // built-in ApplicationCommands.Close. Both are bound on the window so the handlers run
            // when the window's controls invoke them.
            mainWindow.CommandBindings.Add(new CommandBinding(MinimizeCommand, HandleMinimizeCommand));
            mainWindow.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, HandleCloseCommand));

            ShutterCommand = new RelayCommand(ExecuteShutterCommand);
            BrowseForRootFolder = new RelayCommand<string>(ExecuteBrowseForRootFolder);
            ForceTraining = new RelayCommand(ExecuteForceTraining);
            SettingsCommand = new RelayCommand(ExecuteSettingsCommand);
            AboutCommand = new RelayCommand(ExecuteAboutCommand);

            // Closing saves the window position. A left-button press anywhere the event reaches
            // starts a window drag.
            _mainWindow.Closing += OnClosing;
            _mainWindow.MouseLeftButtonDown += HandleMouseLeftButtonDown;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Commands

        public ICommand MinimizeCommand { get; } = new RoutedCommand();

        public ICommand BrowseForRootFolder { get; }

        public ICommand ForceTraining { get; }

        public ICommand ShutterCommand { get; }

        public ICommand SettingsCommand { get; }

        public ICommand AboutCommand { get; }

        #endregion

        #region Properties

        public double Left { get; }

        public double Top { get; }

        public ObservableCollection<string> CameraModes { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> LdrTable { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> HdrTable { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Has no field of its own, so the ShutterOpen setter and CloseCamera raise its change
        /// notification explicitly.
        /// </summary>
        public string ShutterStateTooltip => ShutterOpen ? "Close the shutter" : "Open the shutter";

        public bool GainsAvailable
        {
            get => _gainsAvailable;
            set => SetProperty(ref _gainsAvailable, value);
        }

        public bool SettingsPopupOpen
        {
            get => _settingsPopupOpen;
            set => SetProperty(ref _settingsPopupOpen, value);
        }

        public bool AboutPopupOpen
        {
            get => _aboutPopupOpen;
            set => SetProperty(ref _aboutPopupOpen, value);
        }

        public FPRODEVICETYPE DeviceType
        {
            get => _deviceType;
            set => SetProperty(ref _deviceType, value);
        }

        public bool Connected
        {
            get => _connected;
            set
            {
                // CanOpenCloseShutter is computed from Connected, so its change is raised here
                // too.
                SetProperty(ref _connected, value);
                OnPropertyChanged(nameof(CanOpenCloseShutter));
            }
        }

        public string CameraConnectionStatusToolTip
        {
            get => _cameraConnectionStatusToolTip;
            set => SetProperty(ref _cameraConnectionStatusToolTip, value);
        }

        public double SetCCDTemperature
        {
            get => _setCcdTemperature;
            set => SetProperty(ref _setCcdTemperature, value);
        }

        /// <summary>
        /// Only the sensor with a single black channel hides the high one.
        /// </summary>
        public bool IsBlackHighChannelAvailable => DeviceType != FPRODEVICETYPE.GSENSE400;

        public string CurrentWheelName
        {
            get => _currentWheelName;
            // Forwards the name through SetFilterWheelName. SetFilterWheelAvailable writes the
            // field directly instead, so its reset to "none" is not sent to the driver.
            set => SetCameraProperty(ref _currentWheelName, value, c => c.SetFilterWheelName(value));
        }

        public UInt32 BlackLevelLo
        {
            get => _blackLevelLo;
            // The four black setters share SetBlackValue. They differ by channel (LDR or HDR) and
            // by the last flag, which is true for the BlackLevel pair and false for the BlackSun
            // pair.
            set => SetCameraProperty(ref _blackLevelLo, value, c => c.SetBlackValue(value, FPROBLACKADJUSTCHAN.LDR, true));
        }

        public UInt32 BlackLevelHi
        {
            get => _blackLevelHi;
            set => SetCameraProperty(ref _blackLevelHi, value, c => c.SetBlackValue(value, FPROBLACKADJUSTCHAN.HDR, true));
        }

        public UInt32 BlackSunLo
        {
            get => _blackSunLo;
            set => SetCameraProperty(ref _blackSunLo, value, c => c.SetBlackValue(value, FPROBLACKADJUSTCHAN.LDR, false));
        }

        public UInt32 BlackSunHi
        {
            get => _blackSunHi;
            set => SetCameraProperty(ref _blackSunHi, value, c => c.SetBlackValue(value, FPROBLACKADJUSTCHAN.HDR, false));
        }

        public bool ShutterOpen
        {
            get => _shutterOpen;
            set
            {
                // With forceSet the driver is called even when the value is unchanged, for example
                // a second false resends the close. SetCameraProperty then returns true whenever
                // _serverCommand is true, so the tooltip notification is raised as well.
                if (SetCameraProperty(ref _shutterOpen, value, c => c.SetShutterOpen(_shutterOpen), forceSet: true))
                {
                    OnPropertyChanged(nameof(ShutterStateTooltip));
                }
            }
        }

        public bool CanOpenCloseShutter
        {
            // True only when all three hold. For example HasShutter true, Connected true and
            // AscomControlsShutter false gives true; flipping any one of them gives false.
            get => HasShutter && Connected && !AscomControlsShutter;
            set => SetProperty(ref _canOpenCloseShutter , value);
        }

        public bool HasShutter
        {
            // Reports false while disconnected even if the stored flag is true, so HasShutter &&
            // Connected in CanOpenCloseShutter reduces to the stored flag and Connected.
            get => _hasShutter && Connected;
            set
            {
                SetProperty(ref _hasShutter, value);
                OnPropertyChanged(nameof(CanOpenCloseShutter));
            }
        }

        public bool AscomControlsShutter
        {
            get => _ascomControlsShutter;
            set
            {
                // Notifies CanOpenCloseShutter whether or not SetCameraProperty stored the value,
                // because that getter depends on this flag.
                SetCameraProperty(ref _ascomControlsShutter, value, c => c.SetAscomControlsShutter(value));
                OnPropertyChanged(nameof(CanOpenCloseShutter));
            }
        }

        public FinalDataType FramePassChannel
        {
            get => _framePassChannel;
            set => SetCameraProperty(ref _framePassChannel, value, c => c.SetPassChannel(value));
        }

        public MergeCoefficientsType MergeCoefficientsType
        {
            get => _mergeCoefficientsType;
            set => SetCameraProperty(ref _mergeCoefficientsType, value, c => c.SetMergeCoefficientsType(value));
        }

        public bool IsSaveLdr
        {
            get => _isSaveLdr;
            set => SetCameraProperty(ref _isSaveLdr, value, c => c.SetSaveChannel(FinalDataType.LDR, value));
        }

        public bool IsSaveHdr
        {
            get => _isSaveHdr;
            set => SetCameraProperty(ref _isSaveHdr, value, c => c.SetSaveChannel(FinalDataType.HDR, value));
        }

        public bool IsSaveMerged
        {
            get => _isSaveMerged;
            set => SetCameraProperty(ref _isSaveMerged, value, c => c.SetSaveChannel(FinalDataType.Merged, value));
        }

        public bool IsSaveAsBin
        {
            get => _isIsSaveAsBin;
            set => SetCameraProperty(ref _isIsSaveAsBin, value, c => c.SetSaveAsBin(value));
        }

        public bool IsSaveAsRaw
        {
            get => _isIsSaveAsRaw;
            set => SetCameraProperty(ref _isIsSaveAsRaw, value, c => c.SetSaveAsRaw(value));
        }

        public bool IsSaveAsFits
        {
            get => _isIsSaveAsFits;
            set => SetCameraProperty(ref _isIsSaveAsFits, value, c => c.SetSaveAsFits(value));
        }

        public bool IsSaveFitsAsFloat
        {
            get => _isSaveFitsAsFloat;
            set => SetCameraProperty(ref _isSaveFitsAsFloat, value, c => c.SetSaveFitsAsFloat(value));
        }

        public string FileSaveFolder
        {
            get => _fileSaveFolder;
            set => SetCameraProperty(ref _fileSaveFolder, value, c => c.SetRootFolder(value));
        }

        public string FileSaveName
        {
            get => _fileSaveName;
            set => SetCameraProperty(ref _fileSaveName, value, c => c.SetFileNameBase(value));
        }

        public int ModeIndex
        {
            get => _modeIndex;
            set => SetCameraProperty(ref _modeIndex, value, c => c.SetModeIndex(value));
        }

        public int LdrGainIndex
        {
            get => _ldrGainIndex;
            set => SetCameraProperty(ref _ldrGainIndex, value, c => c.SetGainIndex(GainTable.LDR, value));
        }

        public int HdrGainIndex
        {
            get => _hdrGainIndex;
            set => SetCameraProperty(ref _hdrGainIndex, value, c => c.SetGainIndex(GainTable.HDR, value));
        }

        public double FrameExposureDelay
        {
            get => _frameExposureDelay;
            set => SetCameraProperty(ref _frameExposureDelay, value, c => c.SetFrameExposureDelay(value));
        }

        public uint MergeThreshold
        {
            get => _mergeThreshold;
            set => SetCameraProperty(ref _mergeThreshold, value, c => c.SetMergeThreshold(value));
        }

        public bool ScaleX16
        {
            get => _scaleX16;
            set => SetCameraProperty(ref _scaleX16, value, c => c.SetScaleX16(value));
        }

        public bool AsInt32
        {
            get => _asInt32;
            set => SetCameraProperty(ref _asInt32, value, c => c.SetAsInt32(value));
        }

        public bool DoIntegrateFrames
        {
            get => _doIntegrateFrames;
            set => SetCameraProperty(ref _doIntegrateFrames, value, c => c.SetDoIntegrateFrames(value));
        }

        public int FramesToIntegrate
        {
            get => _framesToIntegrate;
            set
            {
                // Values below one are clamped before comparison, so 0 or -3 both become 1. If 1
                // is already stored, nothing is sent.
                if (value <= 0) value = 1;
                SetCameraProperty(ref _framesToIntegrate, value, c => c.SetFramesToIntegrate(value));
            }
        }

        public int LightFramesCount
        {
            get => _lightFramesCount;
            set
            {
                // Negative counts clamp to 0. This value is only displayed and is never forwarded
                // to the driver.
                if (value <= 0) value = 0;
                SetProperty(ref _lightFramesCount, value);
            }
        }

        public bool EnableLED
        {
            get => _enableLED;
            set => SetCameraProperty(ref _enableLED, value, c => c.SetEnableLED(value));
        }

        #endregion

        /// <summary>
        /// Assigned once in the static constructor and read by ConfigFileName.
        /// </summary>
        static string LocalUserAppDataPathWithMinMajVersion { get; }

        #region Service stuff

        /// <summary>
        /// Replaces the driver used by Execute and by every trace helper.
        /// </summary>
        public void SetCamera(IAscomCameraDriver camera) => _ascomCameraDriver = camera;

        #endregion

        static string GetCompanyName(ICustomAttributeProvider assembly)
        {
            // Returns an empty string when the assembly has no AssemblyCompanyAttribute.
            // Path.Combine then drops that level from the settings path.
            var attr = assembly.GetCustomAttributes(true).OfType<System.Reflection.AssemblyCompanyAttribute>().FirstOrDefault();
            return attr == null ? string.Empty : attr.Company;
        }

        static string GetSpecialFolder(Environment.SpecialFolder specialFolder)
        {
            var currentAssembly = System.Reflection.Assembly.GetCallingAssembly();
            var version = currentAssembly.GetName().Version;
            var result = Path.Combine(Environment.GetFolderPath(specialFolder),
                Path.Combine(Path.Combine(GetCompanyName(currentAssembly), currentAssembly.GetName().Name),
                    $"{version.Major}.{version.Minor}"));

            // Directory.CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(result)) Directory.CreateDirectory(result);

            return result;
        }

        AppSettings ReadConfig(string filePath)
        {
            AppSettings settings = null;

            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    // A parse failure is logged and leaves settings null, so the defaults below
                    // are used.
                    settings = JsonConvert.DeserializeObject<AppSettings>(System.IO.File.ReadAllText(filePath));
                }
                catch (Exception ex)
                {
                    TraceError($"ReadConfig(): file '{filePath}'", ex);
                }
            }

            // JSON text "null" also deserialises to null and falls back to defaults here.
            return settings ?? new AppSettings();
        }

        void SaveConfig(AppSettings appSettings, string filePath)
        {
            try
            {
                // Write failures are logged, not rethrown, because this runs inside the drag and
                // closing handlers.
                System.IO.File.WriteAllText(filePath, JsonConvert.SerializeObject(appSettings, Formatting.Indented));
            }
            catch (Exception ex)
            {
                TraceError($"SaveConfig(): exception writing Calibrations file '{filePath}': {ex.Message}");
            }
        }

        void ExecuteForceTraining()
        {
            // Execute logs and swallows driver exceptions, so the message box appears once the
            // call returns in either case.
            Execute(c => c.ForceTraining());
            MessageBox.Show("Training is done!", "Information");
        }

        void ExecuteBrowseForRootFolder(string activate)
        {
            using (var dialog = new CommonOpenFileDialog
            {
                Title = "Browse for the storage folder",
                IsFolderPicker = true,
                InitialDirectory = FileSaveFolder,
                AddToMostRecentlyUsedList = false,
                AllowNonFileSystemItems = false,
                DefaultDirectory = @"C:\TEMP\ASCOM",
                EnsureFileExists = true,
                EnsurePathExists = true,
                EnsureReadOnly = false,
                EnsureValidNames = true,
                Multiselect = false,
                ShowPlacesList = true
            })
            {
                // Only OK changes FileSaveFolder, which forwards the new folder to the driver
                // through SetRootFolder.
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    FileSaveFolder = dialog.FileName;
                }

                // An empty or whitespace argument reopens the settings popup. Any other value sets
                // the flag that makes the next left-button press skip the window drag.
                if (string.IsNullOrWhiteSpace(activate))
                {
                    SettingsPopupOpen = true;
                }
                else
                {
                    _skipDragCommand = true;
                }
            }
        }

        void ExecuteShutterCommand()
        {
            ShutterOpen = !ShutterOpen;
        }

        void ExecuteSettingsCommand()
        {
            SettingsPopupOpen = true;
        }

        void ExecuteAboutCommand()
        {
            AboutPopupOpen = true;
        }

        void HandleMinimizeCommand(object sender, ExecutedRoutedEventArgs e)
        {
            _mainWindow.WindowState = WindowState.Minimized;
        }

        void HandleCloseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            _mainWindow.Close();
        }

        void HandleMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Consumes the one-shot flag set by the folder browser. This press neither drags nor
            // saves.
            if (_skipDragCommand)
            {
                _skipDragCommand = false;
                return;
            }

            try
            {
                // DragMove returns when the button is released, so the saved position is where the
                // drag ended. Exceptions from DragMove are logged, and the save is skipped for
                // that press.
                _mainWindow.DragMove();
                SaveConfig(new AppSettings {Left = _mainWindow.Left, Top = _mainWindow.Top}, ConfigFileName);
            }
            catch (Exception ex)
            {
                TraceError(ex);
            }
        }

        #region Camera management

        void OnClosing(object sender, CancelEventArgs e)
        {
            // Saves only; the close is never cancelled.
            SaveConfig(new AppSettings {Left = _mainWindow.Left, Top = _mainWindow.Top}, ConfigFileName);
        }

        /// <summary>
        /// Recomputed on each access from the static folder path, so it always names
        /// Configuration.json in that folder.
        /// </summary>
        static string ConfigFileName => Path.Combine(LocalUserAppDataPathWithMinMajVersion, "Configuration.json");

        internal class AppSettings
        {
            public double Left { get; set; }

            public double Top { get; set; }
        }

        void CloseCamera([CallerMemberName] string caller = null)
        {
            TraceLine($"CloseCamera is called by {caller}");

            // Does nothing when already disconnected, so repeated disconnects leave state and
            // tooltip untouched.
            if (!Connected) return;

            // Uses SetProperty directly with an explicit name, so the shutter flag is reset even
            // while _serverCommand is false and no driver call is made. The tooltip is refreshed
            // only if the flag actually changed.
            if (SetProperty(ref _shutterOpen, false, nameof(ShutterOpen)))
                OnPropertyChanged(nameof(ShutterStateTooltip));
            Connected = false;
            UpdateCameraText();
        }

        void OpenCamera([CallerMemberName] string caller = null)
        {
            TraceLine($"OpenCamera is called by {caller}");

            // A nested open issued while one is running is ignored.
            if (_cameraOpening) return;
            _cameraOpening = true;

            // The Connected setter uses SetProperty, which is not gated by _serverCommand, so it
            // takes effect inside ConnectCamera.
            Connected = true;
            TraceLine("Opened");

            // When reached from ConnectCamera, _serverCommand is false, so SetCameraProperty
            // returns before storing or calling the driver.
            ShutterOpen = false;

            UpdateCameraText();

            _cameraOpening = false;
        }

        #endregion

        #region Helpers

        void Execute(Action<IAscomCameraDriver> action)
        {
            // A null action is skipped. Exceptions are logged by message and swallowed, so callers
            // never see driver failures.
            try
            {
                action?.Invoke(_ascomCameraDriver);
            }
            catch (Exception ex)
            {
                TraceError(ex.Message);
            }
        }

        /// <summary>
        /// Stores the value, raises PropertyChanged, then runs the driver action. It returns false
        /// when _serverCommand is false, or when the value is unchanged and forceSet is not set.
        /// Otherwise it returns true, even if the driver threw.
        /// </summary>
        bool SetCameraProperty<T>(ref T field, T newValue, Action<IAscomCameraDriver> action, [CallerMemberName] string propertyName = null, bool forceSet = false)
        {
            if (!_serverCommand) return false;

            var propertyChange = SetProperty(ref field, newValue, propertyName);

            // An unchanged value skips the driver unless forceSet is given; ShutterOpen is the
            // only caller that forces.
            if (!forceSet && !propertyChange) return false;

            try
            {
                Execute(client =>
                {
                    action?.Invoke(client);
                    // Written after the action, so the trace appears only when the driver call did
                    // not throw. For example: CAM.SRV: 'ModeIndex' = 2.
                    TraceLine($"CAM.SRV: '{propertyName}' = {newValue}");
                });
            }
            catch (Exception ex)
            {
                TraceError($"The '{propertyName}' cannot be set", ex);
            }

            return true;
        }

        void UpdateCameraText()
        {
            CameraConnectionStatusToolTip = Connected ? "Camera is connected" : "Camera is disconnected";
        }

        bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref field, newValue, propertyName, false, null);
        }

        /// <summary>
        /// The full form always receives false and null from the shorter overload. A null property
        /// name throws before anything is stored.
        /// </summary>
        bool SetProperty<T>(ref T field, T newValue, string propertyName, bool disposeOldValue, RaisePropertyChangedDelegate<T> raiseChangedDelegate)
        {
            if (propertyName == null)
            {
                throw new ArgumentException("propertyName");
            }
            // Static object.Equals is null-safe and compares boxed values, so equal numbers or
            // strings with the same content count as no change and raise nothing.
            if (Equals(field, newValue))
            {
                return false;
            }
            var oldValue = field;
            // The field is written before notification, so PropertyChanged handlers read the new
            // value. The optional delegate then gets both the old and new values.
            field = newValue;
            OnPropertyChanged(propertyName);
            raiseChangedDelegate?.Invoke(oldValue, newValue);
            if (!disposeOldValue) return true;
            (oldValue as IDisposable)?.Dispose();
            return true;
        }

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs a setter on behalf of the driver side. It forces _serverCommand true so the
        /// setter's SetCameraProperty stores the value and forwards it.
        /// </summary>
        void RunServerCommand<T>(Action cmd, T value, [CallerMemberName] string funcName = "", bool async = true)
        {
            _serverCommand = true;

            try
            {
                // With async, the command is handed to AsyncWorkManager.Invoke; otherwise it runs
                // inline on the calling thread.
                if (async)
                    AsyncWorkManager.Invoke(() => { cmd(); });
                else
                    cmd();
                
                // Logged once dispatch returns, tagged with the calling Set… method name and the
                // value.
                TraceLine($"{funcName}(): LANVENO.CAM.SRV: {value}");
            }
            catch (Exception ex)
            {
                TraceError($"{funcName}() action execute", ex);
            }
        }

        static void InvalidateCommands()
        {
            // CommandManager.InvalidateRequerySuggested raises RequerySuggested, so WPF commands
            // re-evaluate CanExecute.
            AsyncWorkManager.Invoke(CommandManager.InvalidateRequerySuggested);
        }

        public void SetFilterWheelAvailable(bool available)
        {
            if (!available)
                SetProperty(ref _currentWheelName, "none", nameof(CurrentWheelName));

            InvalidateCommands();
        }

        public void SetFilterWheelNames(string[] names)
        {
            // Null becomes an empty array, so every later position maps to "none".
            _names = names ?? Array.Empty<string>();
        }

        public void SetFilterWheelPos(int position)
        {
            // Indexes _names, so SetFilterWheelNames must run first. With names {"L","R","G"},
            // position 2 gives "G", while 3 or -1 give "none". The setter forwards the name to the
            // driver when _serverCommand is true.
            if (position < 0 || position >= _names.Length)
                CurrentWheelName = "none";
            else
                CurrentWheelName = _names[position];
        }

        public void SetDeviceType(FPRODEVICETYPE deviceType)
        {
            RunServerCommand(() => DeviceType = deviceType, deviceType);
        }

        public void SetHasShutter(bool hasShutter)
        {
            RunServerCommand(() => HasShutter = hasShutter, hasShutter);
        }

        public void SetTemperature(double temperature)
        {
            RunServerCommand(() => SetCCDTemperature = temperature, temperature);
        }

        public void ConnectCamera(bool connected)
        {
            // Cleared so that setters built on SetCameraProperty stay silent during open or close;
            // Connected and the direct shutter reset still apply.
            _serverCommand = false;
            TraceLine($"connected = {connected}");

            try
            {
                if (connected)
                    OpenCamera();
                else
                    CloseCamera();
            }
            catch (Exception ex)
            {
                TraceError(ex);
            }

            // Restored after the catch, so the flag is true again even when the open or close
            // threw.
            _serverCommand = true;
        }

        public void ConnectFilterWheel(bool connected)
        {
            _serverCommand = false;
            TraceLine($"connected = {connected}");

            try
            {
                // SetFilterWheelAvailable uses SetProperty directly, so it still works with the
                // flag cleared.
                SetFilterWheelAvailable(connected);
            }
            catch (Exception ex)
            {
                TraceError(ex);
            }

            _serverCommand = true;
        }

        public void SetAscomControlsShutter(bool flag)
        {
            RunServerCommand(() => AscomControlsShutter = flag, flag);
        }

        public void SetShutterOpen(bool open)
        {
            RunServerCommand(() => ShutterOpen = open, open);
        }

        public void SetRestrictGains(bool restrict)
        {
            // Set directly, not through RunServerCommand, and never forwarded to the driver.
            GainsAvailable = !restrict;
        }

        public void SetModes(IEnumerable<string> modes)
        {
            // The current index is read before the list is rebuilt and written back afterwards. If
            // the rebuild changed ModeIndex, the earlier value is restored and forwarded; if not,
            // nothing is sent.
            var index = ModeIndex;
            RunServerCommand(() =>
            {
                CameraModes.Clear();
                foreach (var m in modes)
                {
                    CameraModes.Add(m);
                }
            }, string.Join(", ", modes));
            ModeIndex = index;
        }

        public void SetMode(int index)
        {
            RunServerCommand(() => ModeIndex = index, index);
        }

        public void SetGainTable(GainTable tableType, IEnumerable<double> table)
        {
            RunServerCommand(() =>
            {
                ObservableCollection<string> destinationTable;
                switch (tableType)
                {
                    case GainTable.LDR:
                        destinationTable = LdrTable;
                        break;
                    case GainTable.HDR:
                        destinationTable = HdrTable;
                        break;
                    default:
                        // Thrown inside the command, so it surfaces wherever RunServerCommand runs
                        // that command.
                        throw new ArgumentOutOfRangeException(nameof(tableType), tableType, null);
                }

                destinationTable.Clear();

                foreach (var value in table)
                {
                    // Each gain is shown with up to three decimals. For example, 1.23456 becomes
                    // "1.235" and 2 becomes "2".
                    destinationTable.Add($"{value:0.###}");
                }
            }, string.Join(", ", table));
        }

        public void SetGain(GainTable tableType, int index)
        {
            RunServerCommand(() =>
            {
                switch (tableType)
                {
                    case GainTable.LDR:
                        LdrGainIndex = index;
                        break;
                    case GainTable.HDR:
                        HdrGainIndex = index;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(tableType), tableType, null);
                }
            }, $"{tableType} = {index}");
        }

        public void SetBlackLevel(uint blackLevel, FPROBLACKADJUSTCHAN channel)
        {
            Action x;
            // The channel is checked before RunServerCommand, so an unknown channel throws
            // straight to the caller and nothing is dispatched.
            switch (channel)
            {
                case FPROBLACKADJUSTCHAN.LDR:
                    x = () => { BlackLevelLo = blackLevel; };
                    break;
                case FPROBLACKADJUSTCHAN.HDR:
                    x = () => { BlackLevelHi = blackLevel; };
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(channel), channel, null);
            }

            RunServerCommand(x, blackLevel);
        }

        public void SetBlackSun(uint blackSun, FPROBLACKADJUSTCHAN channel)
        {
            Action x;
            // Same early channel check as SetBlackLevel, here choosing between the two BlackSun
            // setters.
            switch (channel)
            {
                case FPROBLACKADJUSTCHAN.LDR:
                    x = () => { BlackSunLo = blackSun; };
                    break;
                case FPROBLACKADJUSTCHAN.HDR:
                    x = () => { BlackSunHi = blackSun; };
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(channel), channel, null);
            }

            RunServerCommand(x, blackSun);
        }

        public void SetPassChannel(FinalDataType dataType)
        {
            RunServerCommand(() => FramePassChannel = dataType, dataType);
        }

        public void SetMergeCoefficientsType(MergeCoefficientsType mergeType)
        {
            RunServerCommand(() => MergeCoefficientsType = mergeType, mergeType);
        }

        public void SetRootFolder(string folder)
        {
            RunServerCommand(() => FileSaveFolder = folder, folder);
        }

        public void SetFileNameBase(string fileName)
        {
            RunServerCommand(() => FileSaveName = fileName, fileName);
        }

        public void SetFrameExposureDelay(double value)
        {
            RunServerCommand(() => FrameExposureDelay = value, value);
        }

        public void SetIsSaveAsBin(bool value)
        {
            RunServerCommand(() => IsSaveAsBin = value, value);
        }

        public void SetIsSaveAsRaw(bool value)
        {
            RunServerCommand(() => IsSaveAsRaw = value, value);
        }

        public void SetIsSaveAsFits(bool value)
        {
            RunServerCommand(() => IsSaveAsFits = value, value);
        }

        public void SetIsSaveFitsAsFloat(bool value)
        {
            RunServerCommand(() => IsSaveFitsAsFloat = value, value);
        }

        public void SaveChannel(FinalDataType channel, bool value)
        {
            RunServerCommand(() =>
            {
                // Maps each channel to its own save flag. Each flag forwards through
                // SetSaveChannel with the same channel.
                switch (channel)
                {
                    case FinalDataType.LDR:
                        IsSaveLdr = value;
                        break;
                    case FinalDataType.HDR:
                        IsSaveHdr = value;
                        break;
                    case FinalDataType.Merged:
                        IsSaveMerged = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(channel), channel, null);
                }
            }, value);
        }

        public void SetMergeThreshold(uint value)
        {
            RunServerCommand(() => MergeThreshold = value, value);
        }

        public void SetScaleX16(bool value)
        {
            RunServerCommand(() => ScaleX16 = value, value);
        }

        public void SetAsInt32(bool value)
        {
            RunServerCommand(() => AsInt32 = value, value);
        }

        public void SetDoIntegrateFrames(bool value)
        {
            RunServerCommand(() => DoIntegrateFrames = value, value);
        }

        public void SetFramesToIntegrate(int value)
        {
            // The FramesToIntegrate setter clamps values below one, so 0 arrives as 1.
            RunServerCommand(() => FramesToIntegrate = value, value);
        }

        public void SetLightFramesCount(int value)
        {
            // The LightFramesCount setter clamps negatives to 0 and keeps the count in the UI
            // only.
            RunServerCommand(() => LightFramesCount = value, value);
        }

        public void SetEnableLED(bool value)
        {
            RunServerCommand(() => EnableLED = value, value);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Only writes an error-level log entry; no fields are cleared or released.
            TraceError("Disposing...");
        }

        #endregion

        /// <summary>
        /// Logs at Debug level with the caller's member name. With no driver set, the message is
        /// dropped, because every helper goes through _ascomCameraDriver?.
        /// </summary>
        void TraceLine(string message, [CallerMemberName] string function = "") => _ascomCameraDriver?.LogMessage(message, function, LanvenoLogLevel.Debug);

        void TraceError(string message, [CallerMemberName] string function = "") => _ascomCameraDriver?.LogError(message, null, function);

        /// <summary>
        /// Passes the exception with the message so the driver can log both. The overload below
        /// passes only the exception.
        /// </summary>
        void TraceError(string message, Exception ex, [CallerMemberName] string function = "") => _ascomCameraDriver?.LogError(message, ex, function);

        void TraceError(Exception ex, [CallerMemberName] string function = "") => _ascomCameraDriver?.LogError(ex, function);
    }
}
