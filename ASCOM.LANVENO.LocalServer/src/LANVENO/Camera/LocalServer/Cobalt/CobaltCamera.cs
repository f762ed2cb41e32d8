/*
 * Serves the Cobalt camera over COM as an ASCOM camera by forwarding nearly every member to the
 * static CobaltCameraHardware. Each instance keeps its own _connected flag and calls the
 * hardware's SetConnected only when that flag changes. Camera members go through Get and Set,
 * which throw NotConnectedException unless both the instance and the hardware report connected.
 * Vendor settings reach the hardware two ways: through the ILanvenoProAscomCamera properties,
 * which skip the connection check, and through Action, which looks the action name up in a table
 * of string handlers built in the constructor. Profile access is limited to writing the device
 * chosen for the next connect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.LocalServer.Camera;
using ASCOM.Utilities;
using ElvoLor;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Camera.LocalServer.Cobalt
{
    /// <summary>
    /// The Cobalt camera served by the local server. Every instance drives the one static
    /// CobaltCameraHardware; each keeps its own connected state, which the hardware counts.
    /// </summary>
    [ComVisible(true)]
    [Guid("5b0f4a52-6c0e-4f8e-9a43-2d1c7e9b6a10")]
    [ProgId(CobaltCameraHardware.DriverProgId)]
    [ServedClassName("ASCOM Camera Driver for LANVENO Cobalt LocalServer")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CobaltCamera : ProCameraDriverBase, ICameraV2, ILanvenoProAscomCamera
    {
        /// <summary>
        /// Maps each action name to a handler that takes the raw parameter text and returns the
        /// reply text.
        /// </summary>
        private readonly Dictionary<string, Func<string, string>> _actions;
        /// <summary>
        /// This instance's own connection; the hardware's state is separate and may drop without
        /// this flag changing.
        /// </summary>
        private bool _connected;

        /// <summary>
        /// Parsing in the handlers is strict and culture-invariant: bool.Parse takes "True" or
        /// "false" in any case, number parsing ignores the machine's locale so "0.5" works
        /// everywhere, and bad text throws FormatException back through Action. SetFilterWheelNames
        /// splits "L;R;G" into three names, which GetFilterWheelNames joins back the same way, and
        /// SetLogLevel parses the level name ignoring case.
        /// </summary>
        public CobaltCamera() : base("LANVENO.LocalServer.Cobalt")
        {
            // The names are those that CobaltLocalServerUiAdapter sends; setters answer "".
            _actions = new Dictionary<string, Func<string, string>>
            {
                ["GetProfileJson"] = _ => CobaltCameraHardware.GetProfileJson(),
                ["SetProfileJson"] = p => Done(() => CobaltCameraHardware.SetProfileJson(p)),
                ["SetShutterOpen"] = p => Done(() => CobaltCameraHardware.SetShutterOpen(bool.Parse(p))),
                ["SetRootFolder"] = p => Done(() => CobaltCameraHardware.SetFileSaveFolder(p)),
                ["SetFileNameBase"] = p => Done(() => CobaltCameraHardware.SetFileSaveName(p)),
                ["SetIsSaveAsBin"] = p => Done(() => CobaltCameraHardware.SetSaveAsBin(bool.Parse(p))),
                ["SetIsSaveAsRaw"] = p => Done(() => CobaltCameraHardware.SetSaveAsRaw(bool.Parse(p))),
                ["SetIsSaveAsFits"] = p => Done(() => CobaltCameraHardware.SetSaveAsFits(bool.Parse(p))),
                ["SetIsSaveFitsAsFloat"] = p => Done(() => CobaltCameraHardware.SetSaveFitsAsFloat(bool.Parse(p))),
                ["SetModeIndex"] = p => Done(() => CobaltCameraHardware.SetMode(Int(p))),
                ["SetPassChannel"] = p => Done(() => CobaltCameraHardware.SetFramePassChannel((FinalDataType)Int(p))),
                ["SetSaveChannel"] = SetSaveChannel,
                ["SaveChannel"] = SetSaveChannel,
                ["GetSaveChannel"] = p => Text(GetSaveChannel((FinalDataType)Int(p))),
                ["SetFrameExposureDelay"] = p => Done(() => CobaltCameraHardware.SetFrameExposureDelay(double.Parse(p, CultureInfo.InvariantCulture))),
                ["SetDoIntegrateFrames"] = p => Done(() => CobaltCameraHardware.SetDoIntegrateFrames(bool.Parse(p))),
                ["SetSumFramesCount"] = p => Done(() => CobaltCameraHardware.SetFramesToIntegrate(Int(p))),
                ["SetFilterWheelName"] = p => Done(() => CobaltCameraHardware.SetFilterWheelName(p)),
                ["ConnectFilterWheel"] = p => Done(() => CobaltCameraHardware.SetFilterWheelConnected(bool.Parse(p))),
                ["SetFilterWheelAvailable"] = p => Done(() => CobaltCameraHardware.SetFilterWheelAvailable(bool.Parse(p))),
                ["SetFilterWheelNames"] = p => Done(() => CobaltCameraHardware.SetFilterWheelNames(p.Split(';'))),
                ["GetFilterWheelNames"] = _ => string.Join(";", CobaltCameraHardware.FilterWheelNames),
                ["SetFilterWheelPos"] = p => Done(() => CobaltCameraHardware.SetFilterWheelPosition(Int(p))),
                ["GetFilterWheelPos"] = _ => Text(CobaltCameraHardware.FilterWheelPosition),
                ["SetStartCamServerOnCameraConnected"] = p => Done(() => CobaltCameraHardware.SetStartCamServerOnCameraConnected(bool.Parse(p))),
                ["GetStartCamServerOnCameraConnected"] = _ => Text(CobaltCameraHardware.StartCamServerOnCameraConnected),
                ["SetLogLevel"] = p => Done(() => CobaltCameraHardware.SetLogLevel((LanvenoLogLevel)Enum.Parse(typeof(LanvenoLogLevel), p, true))),
                ["GetLogLevel"] = _ => CobaltCameraHardware.LogLevel.ToString(),
            };
        }

        protected override string ShortName => "LANVENO Cobalt";

        protected override string FamilyName => "Cobalt";

        public override void SetupDialog() => WpfSetupDialogHost.ShowCobalt(this);

        /// <summary>
        /// Lists the table's names, so both aliases for setting the save channel appear.
        /// </summary>
        public override ArrayList SupportedActions => new ArrayList(_actions.Keys.ToList());

        /// <summary>
        /// A null name, or one missing from the table, goes to the base class; a null parameter
        /// reaches the handler as an empty string.
        /// </summary>
        public override string Action(string actionName, string actionParameters) =>
            actionName != null && _actions.TryGetValue(actionName, out var action) ? action(actionParameters ?? string.Empty) : base.Action(actionName, actionParameters);

        /// <summary>
        /// Runs the setter and returns the empty reply that setter actions give.
        /// </summary>
        private static string Done(Action action)
        {
            action();
            return string.Empty;
        }

        /// <summary>
        /// Invariant integer parse, which throws on text such as "1.5" or on empty input.
        /// </summary>
        private static int Int(string text) => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats numbers and booleans with invariant culture, so 3 comes back as "3" and true as
        /// "True".
        /// </summary>
        private static string Text(IConvertible value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The parameter is "channel;enabled", as "2;True".
        /// </summary>
        private static string SetSaveChannel(string parameters)
        {
            // With fewer than two parts, parts[1] throws IndexOutOfRangeException; any extra parts
            // are ignored.
            var parts = parameters.Split(';');
            return Done(() => CobaltCameraHardware.SetSaveChannel((FinalDataType)Int(parts[0]), bool.Parse(parts[1])));
        }

        /// <summary>
        /// Any channel that is neither LDR nor HDR reads the merged flag.
        /// </summary>
        private static bool GetSaveChannel(FinalDataType channel) =>
            channel == FinalDataType.LDR ? CobaltCameraHardware.IsSaveLdr : channel == FinalDataType.HDR ? CobaltCameraHardware.IsSaveHdr : CobaltCameraHardware.IsSaveMerged;

        #region Connection

        public override bool Connected
        {
            // True only while both flags agree, so a hardware drop reads as disconnected even
            // though _connected stays set.
            get => _connected && CobaltCameraHardware.Connected;
            set
            {
                // Unchanged values return early, so one instance never calls SetConnected twice in
                // a row with the same value.
                if (value == _connected)
                    return;
                CobaltCameraHardware.SetConnected(value);
                // Set only after the hardware call returns; if that call throws, the flag keeps
                // its old value.
                _connected = value;
            }
        }

        public override void Connect() => Connected = true;

        public override void Disconnect() => Connected = false;

        public bool IsConnected => Connected;

        /// <summary>
        /// CallerMemberName gives the property name, for example BinX, because Get is called from
        /// within that accessor.
        /// </summary>
        private T Get<T>(Func<T> value, [CallerMemberName] string member = "")
        {
            CheckConnected(member);
            return value();
        }

        private void Set(Action action, [CallerMemberName] string member = "")
        {
            CheckConnected(member);
            action();
        }

        private void CheckConnected(string member)
        {
            // Uses Connected, so it checks both the instance flag and the hardware.
            if (!Connected)
                throw new NotConnectedException(DriverDescription + " is not connected: " + member);
        }

        #endregion

        #region ICameraV4

        /// <summary>
        /// Method groups passed to Set run only after the connection check passes.
        /// </summary>
        public override void AbortExposure() => Set(CobaltCameraHardware.AbortExposure);

        public override short BayerOffsetX => throw new PropertyNotImplementedException(nameof(BayerOffsetX), false);

        public override short BayerOffsetY => throw new PropertyNotImplementedException(nameof(BayerOffsetY), false);

        public override short BinX
        {
            get => Get(() => CobaltCameraHardware.BinX);
            set => Set(() => CobaltCameraHardware.SetBinX(value));
        }

        public override short BinY
        {
            get => Get(() => CobaltCameraHardware.BinY);
            set => Set(() => CobaltCameraHardware.SetBinY(value));
        }

        public override double CCDTemperature => Get(() =>
        {
            // Temperatures are refreshed on each read here, unlike LastTemperature, which returns
            // the cached value.
            CobaltCameraHardware.RefreshTemperatures();
            return CobaltCameraHardware.CcdTemperature;
        });

        public override CameraStates CameraState => Get(() => CobaltCameraHardware.CameraState);

        public override int CameraXSize => Get(() => CobaltCameraHardware.CameraXSize);

        public override int CameraYSize => Get(() => CobaltCameraHardware.CameraYSize);

        public override bool CanAbortExposure => true;

        public override bool CanFastReadout => true;

        public override bool CanGetCoolerPower => true;

        public override bool CanSetCCDTemperature => true;

        public override bool CanStopExposure => true;

        public override bool CoolerOn
        {
            get => Get(() => CobaltCameraHardware.CoolerOn);
            set => Set(() => CobaltCameraHardware.SetCoolerOn(value));
        }

        public override double CoolerPower => Get(() =>
        {
            CobaltCameraHardware.RefreshTemperatures();
            return CobaltCameraHardware.CoolerPower;
        });

        /// <summary>
        /// Reads CameraState, so it throws NotConnectedException while disconnected; the timestamp
        /// is the local time of the call.
        /// </summary>
        public override IStateValueCollection DeviceState => new StateValueCollection(new List<IStateValue>
        {
            new StateValue(nameof(CameraState), CameraState), new StateValue(DateTime.Now)
        });

        public override double ElectronsPerADU => Get(() => CobaltCameraHardware.ElectronsPerADU);

        /// <summary>
        /// Fixed limits that still sit behind the connection check: 3600 s maximum, 0 minimum, 1 ms
        /// steps.
        /// </summary>
        public override double ExposureMax => Get(() => 3600.0);

        public override double ExposureMin => Get(() => 0.0);

        public override double ExposureResolution => Get(() => 0.001);

        public override bool FastReadout
        {
            get => Get(() => CobaltCameraHardware.FastReadout);
            // Unlike the other setters, this one assigns a hardware property instead of calling a
            // setter method.
            set => Set(() => CobaltCameraHardware.FastReadout = value);
        }

        public override double FullWellCapacity => Get(() => CobaltCameraHardware.FullWellCapacity);

        public override bool HasShutter => Get(() => CobaltCameraHardware.HasShutter);

        public override double HeatSinkTemperature => Get(() =>
        {
            CobaltCameraHardware.RefreshTemperatures();
            return CobaltCameraHardware.BaseTemperature;
        });

        public override object ImageArray => Get(() => CobaltCameraHardware.ImageArray);

        public override object ImageArrayVariant => Get(() => CobaltCameraHardware.ImageArrayVariant);

        public override bool ImageReady => Get(() => CobaltCameraHardware.ImageReady);

        public override double LastExposureDuration => Get(() => CobaltCameraHardware.LastExposureDuration);

        public override string LastExposureStartTime => Get(() => CobaltCameraHardware.LastExposureStartTime);

        public override int MaxADU => Get(() => CobaltCameraHardware.MaxADU);

        public override short MaxBinX => Get(() => CobaltCameraHardware.MaxBinX);

        public override short MaxBinY => Get(() => CobaltCameraHardware.MaxBinY);

        public override int NumX
        {
            get => Get(() => CobaltCameraHardware.NumX);
            set => Set(() => CobaltCameraHardware.SetNumX(value));
        }

        public override int NumY
        {
            get => Get(() => CobaltCameraHardware.NumY);
            set => Set(() => CobaltCameraHardware.SetNumY(value));
        }

        public override short PercentCompleted => Get(() => CobaltCameraHardware.PercentCompleted);

        public override double PixelSizeX => Get(() => CobaltCameraHardware.PixelSizeX);

        public override double PixelSizeY => Get(() => CobaltCameraHardware.PixelSizeY);

        public override short ReadoutMode
        {
            get => Get(() => CobaltCameraHardware.ReadoutMode);
            // The readout mode is the hardware mode index, the same one that ModeIndex and the
            // SetModeIndex action set.
            set => Set(() => CobaltCameraHardware.SetMode(value));
        }

        /// <summary>
        /// A copy of the mode names, whose indices match ReadoutMode values.
        /// </summary>
        public override ArrayList ReadoutModes => Get(() => new ArrayList(CobaltCameraHardware.ModeNames.ToList()));

        public override string SensorName => Get(() => CobaltCameraHardware.ConnectedDeviceName);

        public override double SetCCDTemperature
        {
            get => Get(() => CobaltCameraHardware.TargetTemperature);
            set => Set(() => CobaltCameraHardware.SetTargetTemperature(value));
        }

        public override void StartExposure(double duration, bool light) => Set(() => CobaltCameraHardware.StartExposure(duration, light));

        public override int StartX
        {
            get => Get(() => CobaltCameraHardware.StartX);
            set => Set(() => CobaltCameraHardware.SetStartX(value));
        }

        public override int StartY
        {
            get => Get(() => CobaltCameraHardware.StartY);
            set => Set(() => CobaltCameraHardware.SetStartY(value));
        }

        public override void StopExposure() => Set(CobaltCameraHardware.StopExposure);

        #endregion

        #region ILanvenoProAscomCamera

        /// <summary>
        /// These settings work whether or not the camera is connected.
        /// </summary>
        public bool IsLogEnabled
        {
            get => CobaltCameraHardware.IsLogEnabled;
            set => CobaltCameraHardware.SetLogEnabled(value);
        }

        public LanvenoLogLevel LogLevel
        {
            get => CobaltCameraHardware.LogLevel;
            set => CobaltCameraHardware.SetLogLevel(value);
        }

        public string DeviceName => CobaltCameraHardware.ConnectedDeviceName;

        public string DeviceSerialNo => CobaltCameraHardware.ConnectedDeviceSerialNo;

        public int ModeIndex
        {
            get => CobaltCameraHardware.ReadoutMode;
            set => CobaltCameraHardware.SetMode(value);
        }

        public TraceLogger LogFile => CobaltCameraHardware.TraceLogger;

        /// <summary>
        /// The camera picked for the next connect: stored in the profile as "name:serial", which
        /// the hardware reads on connect.
        /// </summary>
        public FPRODEVICEINFO? Device
        {
            // Casting to nullable lets FirstOrDefault return null, rather than a default struct,
            // when no listed device matches the connected name and serial.
            get => CobaltCameraHardware.DevicesInfo.Cast<FPRODEVICEINFO?>().FirstOrDefault(d => d.Value.cFriendlyName == DeviceName && d.Value.cSerialNo == DeviceSerialNo);
            set
            {
                // The profile is disposed after the single write, and a null value stores an empty
                // string.
                using (var profile = new Profile { DeviceType = "Camera" })
                    profile.WriteValue(CobaltCameraHardware.DriverProgId, CobaltCameraHardware.DeviceProfileName, value.HasValue ? value.Value.cFriendlyName + ":" + value.Value.cSerialNo : string.Empty);
            }
        }

        /// <summary>
        /// Each mode's index is its position in ModeNames, so ReadoutMode indexes into this list.
        /// </summary>
        public IEnumerable<SenseMode> Modes => CobaltCameraHardware.ModeNames.Select((name, index) => new SenseMode(new SENSEMODE((uint)index, name))).ToList();

        /// <summary>
        /// An out-of-range ReadoutMode yields SenseMode.Empty instead of throwing.
        /// </summary>
        public SenseMode Mode => Modes.ElementAtOrDefault(CobaltCameraHardware.ReadoutMode) ?? SenseMode.Empty;

        /// <summary>
        /// No refresh and no connection check: the value is whatever the last temperature read
        /// left.
        /// </summary>
        public double LastTemperature => CobaltCameraHardware.CcdTemperature;

        public bool StartCamServerOnCameraConnected
        {
            get => CobaltCameraHardware.StartCamServerOnCameraConnected;
            set => CobaltCameraHardware.SetStartCamServerOnCameraConnected(value);
        }

        public string FileSaveFolder
        {
            get => CobaltCameraHardware.FileSaveFolder;
            set => CobaltCameraHardware.SetFileSaveFolder(value);
        }

        public string FileSaveName
        {
            get => CobaltCameraHardware.FileSaveName;
            set => CobaltCameraHardware.SetFileSaveName(value);
        }

        public bool IsSaveAsRaw
        {
            get => CobaltCameraHardware.IsSaveAsRaw;
            set => CobaltCameraHardware.SetSaveAsRaw(value);
        }

        public bool IsSaveAsBin
        {
            get => CobaltCameraHardware.IsSaveAsBin;
            set => CobaltCameraHardware.SetSaveAsBin(value);
        }

        public bool IsSaveAsFits
        {
            get => CobaltCameraHardware.IsSaveAsFits;
            set => CobaltCameraHardware.SetSaveAsFits(value);
        }

        public bool IsSaveFitsAsFloat
        {
            get => CobaltCameraHardware.IsSaveFitsAsFloat;
            set => CobaltCameraHardware.SetSaveFitsAsFloat(value);
        }

        /// <summary>
        /// The Cobalt camera has no server window.
        /// </summary>
        public void CreateAndConnectToServer(bool showWindow)
        {
        }

        /// <summary>
        /// The level argument is accepted but not passed on to the hardware log.
        /// </summary>
        public void LogMessage(string message, [CallerMemberName] string funcName = "", LanvenoLogLevel level = LanvenoLogLevel.Information) =>
            CobaltCameraHardware.LogMessage(funcName, message);

        public void LogError(Exception ex, [CallerMemberName] string funcName = "") => LogError(string.Empty, ex, funcName);

        /// <summary>
        /// A blank message gives "Exception: text", while "Save failed" gives "Save failed -
        /// Exception: text".
        /// </summary>
        public void LogError(string message, Exception ex, [CallerMemberName] string funcName = "") =>
            CobaltCameraHardware.TraceLogger.LogIssue(funcName, (string.IsNullOrWhiteSpace(message) ? string.Empty : message + " - ") + "Exception: " + ex.Message);

        #endregion
    }
}
