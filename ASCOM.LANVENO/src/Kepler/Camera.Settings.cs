/*
 * Keeps the camera's settings in step across three places: the driver profile, the camera device
 * through WrapperPro, and a server window whose view model receives every setting as a client.
 * Public Set methods run through RunCommand, which assigns a property with ServerCommand cleared;
 * the device-facing helpers such as SetCameraModeIndex, SetCameraGain, SetBlackLevel and
 * SetBlackSun act only while connected. Profile values move through LanvenoProProfile.Properties
 * by reflection. The server window runs on its own STA thread or on the existing application
 * dispatcher, and InitializeClient pushes the full current state to it. A TCP service accepts
 * remote clients, and merge calibration and gain/offset lookups depend on the current mode and
 * gain indices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Kepler.LanvenoServer;
using ASCOM.Utilities;
using FitsUtilities;
using LANVENO.Server.Contracts;
using LANVENO.Server.Contracts.Communication.Scs.Communication.EndPoints.Tcp;
using LANVENO.Server.Contracts.Communication.ScsServices.Service;
using ElvoLor;

namespace ASCOM.LANVENO.Kepler
{
    /// <summary>
    /// ASCOM Camera driver for LANVENO.
    /// </summary>
    public partial class Camera : InternalServerDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoProProfile, ILanvenoProAscomCamera
    {
        #region ICamera Implementation

        /// <summary>
        /// CallerMemberName fills in the calling member, so the error names the ASCOM member that
        /// was called. A negative _dev is rejected even when connected.
        /// </summary>
        private void CheckConnected([CallerMemberName] string funcName = "")
        {
            if (!IsConnected)
            {
                throw new NotConnectedException(
                    $"Can't call {funcName} when not connected");
            }

            if (_dev < 0)
            {
                throw new InvalidValueException("Invalid FLIPRO device handle");
            }
        }

        /// <summary>
        /// Both bounds are inclusive: with min 0 and max 100, a value of 100 passes and 100.5
        /// throws. Limits go into the exception in invariant culture so decimal separators do not
        /// depend on the locale.
        /// </summary>
        private void CheckRange(double min, double value, double max, [CallerMemberName] string funcName = "")
        {
            if (value < min || value > max)
            {
                LogMessage($"{value} is not in range [{min},{max}]", funcName);
                throw new InvalidValueException(funcName,
                    value.ToString(CultureInfo.InvariantCulture),
                    string.Format(CultureInfo.InvariantCulture, "{0} to {1}", min, max));
            }
        }

        /// <summary>
        /// accessorSet is passed through to the exception so it can report whether the getter or
        /// the setter was called.
        /// </summary>
        private void CheckCapability(bool capability, [CallerMemberName] string funcName = "", bool accessorSet = false)
        {
            if (capability)
            {
                return;
            }

            LogMessage("Not Implemented", funcName);
            throw new PropertyNotImplementedException(funcName, accessorSet);
        }

        /// <summary>
        /// Applies each profile property's DefaultValue to this instance. Enum types are parsed
        /// case-insensitively from their text, and every other type goes through
        /// Convert.ChangeType, so a default of "true" becomes a bool and "10" becomes a uint.
        /// </summary>
        private void SetDefaultValues()
        {
            var props = LanvenoProProfile.Properties;
            foreach (var prop in props)
            {
                Prelude.Try(() =>
                        {
                            LogStart($"Set property '{prop.ProfileName}' ");
                            var value = prop.DefaultValue;
                            var t = prop.PropertyInfo.PropertyType;
                            var v = t.IsEnum ? Enum.Parse(t, value, true) : Convert.ChangeType(value, t);
                            prop.PropertyInfo.SetValue(this, v, null);
                            LogFinish($"-> '{v}'");
                        }, nameof(SetDefaultValues),
                        $"Setting property '{prop.PropertyInfo.Name}'");
            }
        }

        /// <summary>
        /// Reads each profile entry by its ProfileName, falling back to the property's
        /// DefaultValue, and converts it the same way SetDefaultValues does. The values go into
        /// _profile, not into this instance; only DeviceProfileName is then copied across at the
        /// end.
        /// </summary>
        protected override void ReadProfile(Profile driverProfile)
        {
            if (driverProfile is null)
            {
                return;
            }

            // The device type has to be set before GetValue so the read comes from the camera's
            // profile store.
            driverProfile.DeviceType = StrCamera;
            var props = LanvenoProProfile.Properties;
            foreach (var prop in props)
            {
                Prelude.Try(() =>
                {
                    LogStart($"Read '{prop.ProfileName}' ");
                    var value = driverProfile.GetValue(DriverId, prop.ProfileName, string.Empty, prop.DefaultValue);
                    var t = prop.PropertyInfo.PropertyType;
                    var v = t.IsEnum ? Enum.Parse(t, value, true) : Convert.ChangeType(value, t);
                    prop.PropertyInfo.SetValue(_profile, v, EmptyArrayObjects);
                    LogFinish($"='{v}'");
                }, nameof(ReadProfile),
                $"Reading property '{prop.PropertyInfo.Name}'");
            }
            DeviceProfileName = _profile.DeviceProfileName;
        }

        /// <summary>
        /// Writes the current values of this instance back as strings with ToString(). ReadProfile
        /// parses them again with Enum.Parse or Convert.ChangeType, so enum names and number
        /// formats have to survive that round trip.
        /// </summary>
        protected override void WriteProfile(Profile driverProfile)
        {
            if (driverProfile is null)
            {
                return;
            }

            driverProfile.DeviceType = StrCamera;
            var props = LanvenoProProfile.Properties;
            foreach (var prop in props)
            {
                Prelude.Try(() =>
                {
                    LogStart($"'{prop.ProfileName}'...");
                    var value = prop.PropertyInfo.GetValue(this, EmptyArrayObjects)!;
                    driverProfile.WriteValue(DriverId, prop.ProfileName, value.ToString());
                    LogFinish($"'{value}'");
                }, nameof(WriteProfile),
                $"Writing property '{prop.PropertyInfo.Name}'");
            }
        }

        /// <summary>
        /// Turns a UI position into the table entry's own Index. Any position outside the table
        /// gives -1: with a 3-entry table, index 3 gives -1, and GetNvGainOffset treats that as no
        /// data.
        /// </summary>
        private int GetGainTableRealIndex(SensorGain[] table, int index)
        {
            return index >= 0 && index < table.Length ? table[index].Index : -1;
        }

        /// <summary>
        /// A missing file is logged and gives null, so callers must handle the absence of a master
        /// frame. Existing files are read as float pixel arrays through FitsUtils.
        /// </summary>
        private float[]? LoadMasterFrame(string filePath, CalibrationDataType type)
        {
            if (!File.Exists(filePath))
            {
                LogMessage($"Master {type} frame '{filePath}' was not found");
                return null;
            }

            return Prelude.Try(() =>
            {
                var frame = FitsUtils.ReadAsFloat(filePath);
                LogMessage($"Master {type} frame '{filePath}' loaded");
                return frame;
            }, nameof(LoadMasterFrame));
        }

        #endregion

        #region Property setters and getters

        /// <summary>
        /// These setters all go through RunCommand, so the property is assigned with ServerCommand
        /// cleared and the change is logged with a LANVENO.CAM.SRV prefix.
        /// </summary>
        public void SetRootFolder(string folder) => RunCommand(x => FileSaveFolder = x, folder);

        public void SetFileNameBase(string fileName) => RunCommand(x => FileSaveName = x, fileName);

        public void SetAscomControlsShutter(bool value) => RunCommand(x => AscomControlsShutter = x, value);

        /// <summary>
        /// Picks one of four properties from the channel and the isLevel flag: LDR maps to the Lo
        /// properties and HDR to the Hi ones, with isLevel choosing BlackLevel over BlackSun. Any
        /// other channel throws before RunCommand runs.
        /// </summary>
        public void SetBlackValue(uint value, FPROBLACKADJUSTCHAN channel, bool isLevel)
        {
            Action<uint> cmd;
            switch (channel)
            {
                case FPROBLACKADJUSTCHAN.LDR:
                    if (isLevel)
                    {
                        cmd = x => BlackLevelLo = x;
                    }
                    else
                    {
                        cmd = x => BlackSunLo = x;
                    }

                    break;

                case FPROBLACKADJUSTCHAN.HDR:
                    if (isLevel)
                    {
                        cmd = x => BlackLevelHi = x;
                    }
                    else
                    {
                        cmd = x => BlackSunHi = x;
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(channel), channel, null);
            }
            
            RunCommand(cmd, value);
        }

        // The sensor with one black channel, the sensor without black sun, and the sliders' unit
        // per device unit.
        private const FPRODEVICETYPE LanvenoProKepler = FPRODEVICETYPE.GSENSE400;
        private const FPRODEVICETYPE LanvenoProProKAI2020 = FPRODEVICETYPE.GSENSE6060;
        private const uint SliderCoeff = 1;

        /// <summary>
        /// On the Kepler sensor the HDR channel is ignored entirely. The device is written only
        /// while connected, but SendMessageToServer is called either way, so the stored value and
        /// the server update happen even offline.
        /// </summary>
        private void SetBlackLevel(ref uint blackLevelVar, uint value, FPROBLACKADJUSTCHAN channel)
        {
            if (LanvenoProKepler == DeviceType &&
                FPROBLACKADJUSTCHAN.HDR == channel)
            {
                // Kepler sensor doesn't support 2 channels
                return;
            }

            if (Connected)
            {
                CheckResult(() => WrapperPro.SetBlackLevel(_dev, channel, value / SliderCoeff),
                    $"BlackLevel({channel}) = {value},({value / SliderCoeff:F2}%)");
            }

            SendMessageToServer(ref blackLevelVar, value, t => t.SetBlackLevel(value, channel));
        }

        /// <summary>
        /// Same flow as SetBlackLevel, with one more gate: on the KAI2020 type, both channels
        /// return at once, so neither the device nor the server receives the value.
        /// </summary>
        private void SetBlackSun(ref uint blackSunVar, uint value, FPROBLACKADJUSTCHAN channel)
        {
            if (LanvenoProProKAI2020 == DeviceType)
            {
                // LanvenoProKAI2020 sensor doesn't support BlackSun levels
                return;
            }

            if (LanvenoProKepler == DeviceType &&
                FPROBLACKADJUSTCHAN.HDR == channel)
            {
                // Kepler sensor doesn't support 2 channels
                return;
            }

            if (Connected)
            {
                CheckResult(() => WrapperPro.SetBlackSun(_dev, channel, value / SliderCoeff),
                    $"BlackSun({channel}) = {value}, ({value / SliderCoeff:F2}%)");
            }

            SendMessageToServer(ref blackSunVar, value, t => t.SetBlackSun(value, channel));
        }

        public void SetPassChannel(FinalDataType channel) => RunCommand(x => FramePassChannel = x, channel);

        public void SetMergeCoefficientsType(MergeCoefficientsType type) =>
            RunCommand(x => MergeCoefficientsType = x, type);

        /// <summary>
        /// The channel value passes through RunCommand as its argument and flag is captured by the
        /// closure. Merged, LDR and HDR each set their own save flag, and the log shows "channel =
        /// flag" instead of the bare channel.
        /// </summary>
        public void SetSaveChannel(FinalDataType channel, bool flag) =>
            RunCommand(x =>
            {
                switch (x)
                {
                    case FinalDataType.LDR:
                        IsSaveLdr = flag;
                        break;

                    case FinalDataType.HDR:
                        IsSaveHdr = flag;
                        break;

                    case FinalDataType.Merged:
                        IsSaveMerged = flag;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(x), x, null);
                }
            }, channel, $"{channel} = {flag}");

        public void SetSaveAsBin(bool value) => RunCommand(x => IsSaveAsBin = x, value);
        
        public void SetSaveAsRaw(bool value) => RunCommand(x => IsSaveAsRaw = x, value);

        public void SetSaveAsFits(bool value) => RunCommand(x => IsSaveAsFits = x, value);

        public void SetSaveFitsAsFloat(bool value) => RunCommand(x => IsSaveFitsAsFloat = x, value);

        public void SetModeIndex(int mode) => RunCommand(x => ModeIndex = x, mode);

        /// <summary>
        /// Returns the mode index actually applied. It returns 0 when not connected or when no
        /// modes are known, and an out-of-range request also falls back to mode 0. For example,
        /// asking for 5 with three modes logs the range [0-2] and applies mode 0.
        /// </summary>
        private int SetCameraModeIndex(int mode)
        {
            if (!Connected)
            {
                return 0;
            }

            // Resetting the remembered buffer size makes the next frame size be worked out again
            // for the new mode.
            _lastKnownBufferSize = 0;

            if (_modes is null || _modes.Length == 0)
            {
                LogError("No Modes available!");
                return 0;
            }

            if (mode < 0 || mode >= _modes.Length)
            {
                LogError($"Mode Index '{mode}' is out of range [0-{_modes.Length - 1}]");
                mode = 0;
            }

            var modeObj = _modes[mode];
            // HDR is inferred from the mode name by a case-insensitive substring test, so names
            // such as "HDR" or "Hdr Merge" turn HDR handling on.
            IsHDR = modeObj.Name.ToLowerInvariant().Contains("hdr");
            LogMessage($"{modeObj.Name} (#{modeObj.Index}), HDR = {IsHDR}");
            CheckResult(() => WrapperPro.SetMode(_dev, (uint) mode), $"Index = {mode}");
            // Black levels and gains are reapplied after every mode switch, after SetMode, so the
            // HDR channel takes the gain that the new mode gives it.
            InitBlackLevels();
            SetGainIndices();

            return mode;
        }

        /// <summary>
        /// Only stores the index in LdrGainIndex or HdrGainIndex; any other table value throws
        /// inside RunCommand.
        /// </summary>
        public void SetGainIndex(GainTable table, int gainIndex) =>
            RunCommand(tbl =>
            {
                switch (tbl)
                {
                    case GainTable.LDR:
                        LdrGainIndex = gainIndex;
                        break;

                    case GainTable.HDR:
                        HdrGainIndex = gainIndex;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(tbl), tbl, null);
                }
            }, table, $"{table} = {gainIndex}");

        /// <summary>
        /// Maps a UI gain position to the table's real index before sending it to the device. For
        /// example, position 2 whose entry has Index 5 sends 5.
        /// </summary>
        private void SetCameraGain(GainTable table, int gainIndex)
        {
            if (!Connected)
            {
                return;
            }

            SensorGain[] list;
            switch (table)
            {
                case GainTable.LDR:
                    list = LowGainTable;
                    break;

                case GainTable.HDR:
                    list = HighGainTable;
                    break;

                default:
                    LogError($"Unsupported gain table type '{table}'");
                    return;
            }

            // Outside HDR modes the HDR table is set with the low gain index, so both channels use
            // the same position.
            if (!IsHDR && GainTable.HDR == table)
            {
                gainIndex = _lowGainIndex;
            }

            // A position past the end of the table is only logged, and the device keeps its
            // previous gain.
            if (gainIndex >= list.Length)
            {
                LogMessage($"Gain gainIndex {gainIndex} is out of range [0-{list.Length - 1}]");
                return;
            }

            Prelude.Try(() =>
            {
                int realIndex = list[gainIndex].Index;
                CheckResult(() => WrapperPro.SetGainIndex(_dev, table, (uint) realIndex),
                    $"{table.ToString()}, gainIndex = {gainIndex} -> real gainIndex = {realIndex}");
            }, nameof(SetCameraGain));
        }

        public void SetFrameExposureDelay(double value) => RunCommand(x => FrameExposureDelay = x, value);

        public void SetMergeThreshold(uint value) => RunCommand(x => MergeThreshold = x, value);

        public void SetScaleX16(bool value) => RunCommand(x => ScaleX16 = x, value);

        public void SetAsInt32(bool value) => RunCommand(x => AsInt32 = x, value);

        public void SetDoIntegrateFrames(bool value) => RunCommand(x => DoIntegrateFrames = x, value);

        public void SetFramesToIntegrate(int value) => RunCommand(x => FramesToIntegrate = x, value);

        public void SetEnableLED(bool value) => RunCommand(x => EnableLED = x, value);

        public void SetFilterWheelName(string name) => RunCommand(x => FilterWheelName = x, name);

        #endregion

        #region Service

        /// <summary>
        /// Starts the TCP service on a task and registers LanvenoProModel as the handler for
        /// ILanvenoCallback. Any failure is only logged, so _service can stay unset, and
        /// StopServerFilterWheel checks for that.
        /// </summary>
        private void CreateServerFilterWheel()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _service = ScsServiceBuilder.CreateService(new ScsTcpEndPoint(12345));
                    _service.AddService<ILanvenoCallback, LanvenoProModel>(new LanvenoProModel(this));
                    // The connect and disconnect handlers are attached before Start, so clients
                    // that connect at once are still recorded in _serverClients.
                    _service.ClientConnected += OnClientConnected;
                    _service.ClientDisconnected += OnClientDisconnected;
                    _service.Start();
                }
                catch (Exception ex)
                {
                    LogError(ex.Message);
                }
            },
                CancellationToken.None,
                TaskCreationOptions.None,
                TaskScheduler.Current);
        }

        /// <summary>
        /// Detaches the handlers before Stop so the shutdown does not raise events into
        /// _serverClients, then drops the reference so a later create starts fresh.
        /// </summary>
        private void StopServerFilterWheel()
        {
            if (_service == null)
            {
                return;
            }

            try
            {
                _service.ClientConnected -= OnClientConnected;
                _service.ClientDisconnected -= OnClientDisconnected;
                _service.Stop();
                _service = null;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// A null or non-TCP endpoint gives an empty string, so the connect log line still prints.
        /// </summary>
        private static string ToString(ScsTcpEndPoint? endPoint)
        {
            return endPoint == null
                ? string.Empty
                : $"{endPoint.IpAddress}:{endPoint.TcpPort.ToString(CultureInfo.InvariantCulture)}";
        }

        private void OnClientConnected(object? sender, ServiceClientEventArgs e)
        {
            var client = e.Client;
            LogMessage($"Client[#{client.ClientId}] connected: {ToString(client.RemoteEndPoint as ScsTcpEndPoint)}");
            // Stored by ClientId through the indexer, so a repeated id replaces the earlier entry
            // instead of throwing.
            _serverClients[client.ClientId] = client;
        }

        private void OnClientDisconnected(object? sender, ServiceClientEventArgs e)
        {
            var client = e.Client;
            // Only clients with a TCP endpoint are removed from _serverClients; others return here
            // and keep their entry.
            if (!(client.RemoteEndPoint is ScsTcpEndPoint endPoint))
            {
                return;
            }
            
            LogMessage(
                $"Client[#{client.ClientId}] disconnected: {endPoint.IpAddress}:{endPoint.TcpPort.ToString(CultureInfo.InvariantCulture)}");
            _serverClients.Remove(client.ClientId);
        }

        #endregion

        #region Server

        /// <summary>
        /// _camClient is set from the window's view model in StartServerThread and cleared when
        /// that window closes, so this is null whenever no server window exists.
        /// </summary>
        protected override ILanvenoCallback? Client => _camClient;

        /// <summary>
        /// Pushes the whole current setting state to the server view model. Any exception is
        /// logged, not rethrown, so a partial push can go unnoticed by callers.
        /// </summary>
        public void InitializeClient()
        {
            try
            {
                LogStart("LANVENO Cam Server connecting...");
                // CheckClientState decides whether a push happens at all; the null check after it
                // still guards _camClient separately.
                if (!CheckClientState())
                {
                    return;
                }

                var client = _camClient;
                if (client is null)
                {
                    return;
                }

                // Shutter settings are sent only for cameras with a shutter.
                if (_hasShutter)
                {
                    client.SetAscomControlsShutter(AscomControlsShutter);
                    client.SetHasShutter(_hasShutter);
                }

                client.SetDeviceType(DeviceType);
                client.SetEnableLED(EnableLED);
                client.SetScaleX16(ScaleX16);
                client.SetAsInt32(AsInt32);
                client.SetDoIntegrateFrames(DoIntegrateFrames);
                client.SetFramesToIntegrate(FramesToIntegrate);
                client.SetTemperature(CCDTemperature);
                // The mode names and gain tables are sent before the mode and gain indices, so
                // each index arrives after the list it points into.
                client.SetModes(Modes.Select(x => x.Name).ToArray());
                client.SetMode(ModeIndex);
                client.SetGainTable(GainTable.LDR, LowGainTable.Select(x => x.Gain).ToArray());
                client.SetGainTable(GainTable.HDR, HighGainTable.Select(x => x.Gain).ToArray());
                client.SetGain(GainTable.LDR, LdrGainIndex);
                client.SetGain(GainTable.HDR, HdrGainIndex);
                client.SetMergeThreshold(MergeThreshold);
                client.SetBlackLevel(BlackLevelLo, FPROBLACKADJUSTCHAN.LDR);
                client.SetBlackLevel(BlackLevelHi, FPROBLACKADJUSTCHAN.HDR);
                client.SetBlackSun(BlackSunLo, FPROBLACKADJUSTCHAN.LDR);
                client.SetBlackSun(BlackSunHi, FPROBLACKADJUSTCHAN.HDR);
                client.SetRootFolder(FileSaveFolder);
                client.SetFileNameBase(FileSaveName);
                client.SetIsSaveAsBin(IsSaveAsBin);
                client.SetIsSaveAsRaw(IsSaveAsRaw);
                client.SetIsSaveAsFits(IsSaveAsFits);
                client.SetIsSaveFitsAsFloat(IsSaveFitsAsFloat);
                client.SaveChannel(FinalDataType.LDR, IsSaveLdr);
                client.SaveChannel(FinalDataType.HDR, IsSaveHdr);
                client.SaveChannel(FinalDataType.Merged, IsSaveMerged);
                client.SetPassChannel(FramePassChannel);
                client.SetMergeCoefficientsType(MergeCoefficientsType);
                LogFinish("LANVENO Cam Server connected OK");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Pushes settings first and then asks the client to connect the camera, so the client
        /// already holds the current state when it connects.
        /// </summary>
        private void InitializeCamServer() =>
            Prelude.Try(() =>
                {
                    InitializeClient();
                    _camClient?.ConnectCamera(true);
                },
                nameof(InitializeCamServer));

        /// <summary>
        /// Static, and shows the window through AsyncWorkManager; a null _serverWindow makes it do
        /// nothing.
        /// </summary>
        private static void ConnectCamServer() => AsyncWorkManager.Invoke(() => _serverWindow?.Show());

        /// <summary>
        /// Creates the server window once. If a window already exists, it only rebinds it to this
        /// camera and ignores showWindow.
        /// </summary>
        public void CreateAndConnectToServer(bool showWindow)
        {
            if (_serverWindow is not null)
            {
                _serverWindow.SetCamera(this);
                return;
            }

            var app = Application.Current;
            if (app is null) // run server in its own STA thread
            {
                _windowThread = new Thread(() => StartServerThread(showWindow, true))
                {
                    Name = "LANVENO Camera Server Thread",
                    IsBackground = true
                };
                // WPF windows need an STA thread. The background flag lets the process exit even
                // while this thread's dispatcher loop is running.
                _windowThread.SetApartmentState(ApartmentState.STA);
                _windowThread.Start();
                return;
            }

            // If there is an existing App - show server in current thread
            app.Dispatcher.Invoke(() => StartServerThread(showWindow, false));
        }

        /// <summary>
        /// Builds the window, takes its view model as _camClient, and optionally shows it. With
        /// callRun true, this thread then runs its own dispatcher loop until the window closes.
        /// </summary>
        private void StartServerThread(bool showWindow, bool callRun)
        {
            LogMessage("StartServerThread() enter...");
            try
            {
                _serverWindow = new MainWindow(this);
                // On close, the private dispatcher is shut down only when this method started it,
                // which ends the Dispatcher.Run below; the shared application dispatcher is left
                // running. All three fields are cleared so the next CreateAndConnectToServer
                // builds a new window.
                _serverWindow.Closed += (_, _) =>
                {
                    LogMessage("StartServerThread() - server window closed");
                    if (callRun)
                    {
                        _serverWindow.Dispatcher.InvokeShutdown();
                    }

                    _serverWindow = null;
                    _camClient = null;
                    _windowThread = null;
                };
                _camClient = _serverWindow.ViewModel;

                if (showWindow)
                {
                    // If the driver is already connected when the window opens, the client is told
                    // to connect the camera before the window appears.
                    if (IsConnected)
                    {
                        _camClient.ConnectCamera(true);
                    }

                    _serverWindow.Show();
                }

                if (callRun)
                {
                    // Blocks this thread until InvokeShutdown in the Closed handler; the exit log
                    // line comes only after that.
                    Dispatcher.Run();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            LogMessage("StartServerThread() exit...");
        }

        /// <summary>
        /// Static and null-tolerant: with no server window it does nothing.
        /// </summary>
        private static void DisconnectCamServer() => _camClient?.ConnectCamera(false);

        /// <summary>
        /// ServerCommand is cleared while cmd runs and then set back to its earlier value instead
        /// of forced to true, so a call made while it was already false leaves it false. With no
        /// message given, the log shows value.ToString().
        /// </summary>
        private void RunCommand<T>(Action<T> cmd, T value, string message = "",
            [CallerMemberName] string funcName = "")
        {
            var prev = ServerCommand;
            ServerCommand = false;
            Prelude.Try(() =>
                {
                    cmd?.Invoke(value);
                    LogMessage($"LANVENO.CAM.SRV: {(message.IsNullOrWhiteSpace() ? value.ToString() : message)}");
                }, nameof(RunCommand),
                "Action execute");
            ServerCommand = prev;
        }

        #endregion

        #region ASCOM Extensions

        // Internal propeties
        internal Calibrations? Calibrations { get; private set; }
        /// <summary>
        /// These members are plain auto-properties with no checks of their own.
        /// </summary>
        internal List<MasterFrameItem> BdfMasterFiles { get; private set; }
        
        // Own proterties, not a part of ICameraV2 interface
        public string CalibrationSaveFolder { get; set; }
        public double MergeCalcExposureStart { get; set; }
        public double MergeCalcExposureStep { get; set; }
        public double MergeCalcLedExposureStart { get; set; }
        public double MergeCalcLedExposureStep { get; set; }
        public int NumOfCalibrationFrames { get; set; }
        public bool SaveCalibrationFrames { get; set; }
        public bool StopOnOverExposure { get; set; }
        public bool UseMergeCalcLED { get; set; }
        public bool UseMergeCalcROI { get; set; }
        public uint MergeCalcRoiX { get; set; }
        public uint MergeCalcRoiY { get; set; }
        public uint MergeCalcRoiW { get; set; }
        public uint MergeCalcRoiH { get; set; }


        /// <summary>
        /// The folder sits under SettingsFolder and is created on first use, so callers always get
        /// a path that exists.
        /// </summary>
        internal string GetCalibrationFolder()
        {
            var folder = Path.Combine(SettingsFolder, "Calibrate");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return folder;
        }
        
        // Determines the closest MERGECALC
        private void GetCurrentMergeCalc()
        {
            (_gainRatioNV, _offsetNV, _haveDataNV) = GetNvGainOffset(_lowGainIndex, _highGainIndex);
            
            if(Calibrations is null) return;

            // Matching uses temperature, mode index and both gain indices; the final false is
            // passed through to Find unchanged.
            _mergeCalcItem =
                global::ASCOM.LANVENO.Kepler.Calibrations.Find(Calibrations.MergeCalcItems, _temperature, _modeIndex,
                    _lowGainIndex, _highGainIndex, false);

            if(_mergeCalcItem is null) return;

            var scale = _mergeCalcItem.Scale;
            var cLow = _mergeCalcItem.LineDarkLow;
            var cHigh = _mergeCalcItem.LineDarkHigh;

            // The log reads the first two entries of each line-dark array, so a matched item needs
            // at least two coefficients in both.
            LogMessage(
                $"Using calibration: scale={scale}, " +
                $"bias Low=({cLow[0]}, {cLow[1]}), High=({cHigh[0]}, {cHigh[1]})");
        }

        /// <summary>
        /// Looks up the gain ratio and line offset for a low/high gain pair in the two-dimensional
        /// pair grid. It returns ratio 1.0, offset 0.0 and haveData false when there is no grid or
        /// when either gain position is invalid.
        /// </summary>
        internal (double gainRatio, double offset, bool haveData) GetNvGainOffset(int lowGainIndex, int highGainIndex)
        {
            // GainTables builds no pair grid for some models (GSENSE2020): no NV data then either.
            if (_gainTables?.GainOffsetPairArray is null)
            {
                return (1.0, 0.0, false);
            }

            // Real indices are clamped to the grid's last row and column: a real low index of 7 on
            // a grid with 5 rows reads row 4. A -1 from GetGainTableRealIndex stays negative and
            // is caught just below.
            int lowTableIdx = Math.Min(GetGainTableRealIndex(LowGainTable, lowGainIndex),
                _gainTables.GainOffsetPairArray.GetLength(0) - 1);
            int highTableIdx = Math.Min(GetGainTableRealIndex(HighGainTable, highGainIndex),
                _gainTables.GainOffsetPairArray.GetLength(1) - 1);

            if (lowTableIdx < 0 || highTableIdx < 0)
                return (1.0, 0.0, false);

            GainOffsetPair pair = _gainTables.GainOffsetPairArray[lowTableIdx, highTableIdx];
            // The offset comes from lineOffset1 of the pair; haveData true tells callers that this
            // result, unlike the 1.0/0.0 default, is measured data.
            return (pair.gainRatio, pair.lineOffset1, true);
        }

        #endregion
    }
}
