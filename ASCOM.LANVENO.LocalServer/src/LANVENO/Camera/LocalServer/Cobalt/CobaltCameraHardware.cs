/*
 * Drives one Cobalt camera through the ElvoLor.WrapperPro native wrapper and keeps every piece of
 * camera, exposure and settings state in static fields that LockObject guards. SetConnected counts
 * clients: the first connect reads the profile, picks a device, opens it and reads its
 * capabilities, and the last disconnect closes the device and resets that state. StartExposure
 * programs the frame type, exposure time, image area and binning, then starts the capture. Nothing
 * watches for the end of the exposure. RefreshExposureState finds the finished frame when
 * CameraState, ImageReady, ImageArray, ImageArrayVariant or PercentCompleted is polled, unpacks it
 * into an int[numX, numY] array and can save it to disk. Settings persist through ASCOM Profile
 * values under DriverProgId, with values missing there copied over from LegacyDriverProgId.
 */
using ASCOM.LocalServer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ASCOM.LANVENO.Camera.LocalServer.Cobalt
{
    [HardwareClass()]
    internal static class CobaltCameraHardware
    {
        internal const string DriverProgId = "ASCOM.LANVENO.LocalServer.CobaltCamera";
        /// <summary>
        /// Older ProgID. ReadProfile copies any ProfileKeys value missing under DriverProgId from
        /// this ID, and it falls back to this ID's DeviceName when the current one is blank.
        /// </summary>
        internal const string LegacyDriverProgId = "ASCOM.LANVENO.Cobalt.Camera";
        internal const string DeviceProfileName = "DeviceName";
        internal const string TraceStateProfileName = "TraceLevel";
        /// <summary>
        /// Stored as a string because ReadProfile and SetTraceState turn it into the bool default
        /// with bool.Parse.
        /// </summary>
        internal const string TraceStateDefault = "true";
        private const string LogLevelProfileName = "LogLevel";
        private const string UseAscomShutterProfileName = "UseAscomShutter";
        private const string DeviceModeProfileName = "DeviceMode";
        private const string FramePassChannelProfileName = "FramePassChannel";
        private const string IsAutoForceTrainingProfileName = "IsAutoForceTraining";
        private const string AutoForceRangeTemperatureProfileName = "AutoForceRangeTemperature";
        private const string DoIntegrateFramesProfileName = "DoIntegrateFrames";
        private const string FramesToIntegrateProfileName = "FramesToIntegrate";
        private const string LightFramesCountProfileName = "LightFramesCount";
        private const string StartCamServerOnCameraConnectedProfileName = "StartCamServerOnCameraConnected";
        private const string FileSaveAsBinProfileName = "FileSaveAsBin";
        private const string FileSaveAsRawProfileName = "FileSaveAsRaw";
        private const string FileSaveAsFitsProfileName = "FileSaveAsFits";
        private const string FileSaveFolderProfileName = "FileSaveFolder";
        private const string FileSaveNameProfileName = "FileSaveName";
        private const string FrameExposureDelayProfileName = "FrameExposureDelay";
        private const string IsSaveFitsAsFloatProfileName = "IsSaveFitsAsFloat";
        private const string IsSaveLdrProfileName = "IsSaveLdr";
        private const string IsSaveHdrProfileName = "IsSaveHdr";
        private const string IsSaveMergedProfileName = "IsSaveMerged";
        private const string MergeThresholdProfileName = "MergeThreshold";
        private const string EnableLedProfileName = "EnableLED";
        private const string ScaleX16ProfileName = "ScaleX16";
        private const string AsInt32ProfileName = "AsInt32";
        private const string IsFileNameExactProfileName = "IsFileNameExact";
        /// <summary>
        /// Guards the static camera state shared by all client threads. C# lock is re-entrant, so
        /// locked members such as SetMode can be called from code that already holds it, as
        /// ApplyProfileSettings does during connect.
        /// </summary>
        private static readonly object LockObject = new object();
        internal static readonly ASCOM.Utilities.TraceLogger TraceLogger = new ASCOM.Utilities.TraceLogger("", "LANVENO.LocalServer.Cobalt.Hardware");
        /// <summary>
        /// Native device handle from WrapperPro.Open. Any negative value means no device is open,
        /// and Connected, CheckConnected and RefreshExposureState all test for that.
        /// </summary>
        private static int deviceHandle = -1;
        /// <summary>
        /// Number of clients that asked to connect. Only the change from 0 to 1 opens hardware and
        /// only the return to 0 closes it.
        /// </summary>
        private static int connectedClients = 0;
        private static ElvoLor.FPRODEVICEINFO? selectedDevice = null;
        /// <summary>
        /// Capability values from GetCapsList, indexed by the FPROCAPS enum values. It is empty
        /// while disconnected, so capability reads are valid only after a successful open.
        /// </summary>
        private static uint[] capList = Array.Empty<uint>();
        /// <summary>
        /// startX, startY, numX and numY describe the subframe in binned pixels. They are
        /// multiplied by binX/binY wherever unbinned sensor coordinates are needed.
        /// </summary>
        private static int startX = 0;
        private static int startY = 0;
        private static int numX = 0;
        private static int numY = 0;
        /// <summary>
        /// Bin ratios the device reports. It holds just 1:1 until ParseBinning reads a binning
        /// table, so ValidateBin accepts 1 even when the table is missing.
        /// </summary>
        private static System.Collections.Generic.List<ElvoLor.BinRatio> supportedBinRatios = new System.Collections.Generic.List<ElvoLor.BinRatio> { new ElvoLor.BinRatio(0, 1, 1) };
        private static string[] modeNames = Array.Empty<string>();
        private static short binX = 1;
        private static short binY = 1;
        private static bool coolerOn = false;
        private static bool hasShutter = false;
        private static bool shutterOpen = false;
        /// <summary>
        /// Changed only by StartExposure, StopExposure, AbortExposure, RefreshExposureState and
        /// ClearCapabilities. Readers go through RefreshExposureState first so a finished exposure
        /// is seen.
        /// </summary>
        private static ASCOM.DeviceInterface.CameraStates cameraState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
        private static bool imageReady = false;
        /// <summary>
        /// Set by the first StartExposure. Until then LastExposureDuration and
        /// LastExposureStartTime throw.
        /// </summary>
        private static bool hasExposure = false;
        private static bool fastReadout = false;
        /// <summary>
        /// Local clock time of the capture start. Elapsed time, progress and the FITS timestamp are
        /// measured from it, while LastExposureStartTime holds a separate UTC string.
        /// </summary>
        private static System.DateTime exposureStartTime = System.DateTime.MinValue;
        private static double exposureDuration = 0.0;
        private static double lastExposureDuration = 0.0;
        private static string lastExposureStartTime = string.Empty;
        /// <summary>
        /// Final image indexed [column, row], so GetLength(0) is the width (numX) and GetLength(1)
        /// the height (numY).
        /// </summary>
        private static int[,] finalImageArray = null;
        private static object[,] imageArrayVariant = null;
        /// <summary>
        /// Raw bytes of one frame, metadata included, sized from ComputeFrameSize before each
        /// capture. lastKnownBufferSize holds that same byte count for GetVideoFrame.
        /// </summary>
        private static byte[] frameBuffer = Array.Empty<byte>();
        private static uint lastKnownBufferSize = 0;
        private static ElvoLor.FPRO_FRAME_TYPE currentFrameType = ElvoLor.FPRO_FRAME_TYPE.Normal;
        private static ElvoLor.LanvenoProFrameMetadata currentMetadata = null;
        /// <summary>
        /// Mode index from the profile. ApplyProfileSettings uses it after ReadModes has filled
        /// modeNames.
        /// </summary>
        private static int preferredModeIndex = 0;
        private static double frameExposureDelay = 0.0;
        private static string[] filterWheelNames = Array.Empty<string>();
        /// <summary>
        /// Keys that ProfileMigration copies from the legacy ProgID when they are missing under
        /// DriverProgId. A new persisted setting must be added here to be migrated.
        /// </summary>
        private static readonly string[] ProfileKeys = new[]
        {
            DeviceProfileName,
            TraceStateProfileName,
            LogLevelProfileName,
            StartCamServerOnCameraConnectedProfileName,
            UseAscomShutterProfileName,
            FramePassChannelProfileName,
            IsAutoForceTrainingProfileName,
            AutoForceRangeTemperatureProfileName,
            FileSaveAsBinProfileName,
            FileSaveAsRawProfileName,
            FileSaveAsFitsProfileName,
            FileSaveFolderProfileName,
            FileSaveNameProfileName,
            FrameExposureDelayProfileName,
            IsSaveFitsAsFloatProfileName,
            IsSaveLdrProfileName,
            IsSaveHdrProfileName,
            IsSaveMergedProfileName,
            MergeThresholdProfileName,
            EnableLedProfileName,
            ScaleX16ProfileName,
            AsInt32ProfileName,
            IsFileNameExactProfileName,
            DeviceModeProfileName,
            DoIntegrateFramesProfileName,
            FramesToIntegrateProfileName,
            LightFramesCountProfileName
        };

        /// <summary>
        /// Reports whether a device handle is open. It does not reflect connectedClients, and it
        /// becomes false as soon as DisconnectHardware starts.
        /// </summary>
        internal static bool Connected
        {
            get
            {
                lock (LockObject)
                {
                    return deviceHandle >= 0;
                }
            }
        }

        internal static string ConnectedDeviceName { get; private set; } = string.Empty;
        internal static string ConnectedDeviceSerialNo { get; private set; } = string.Empty;
        internal static ElvoLor.FPRODEVICEINFO[] DevicesInfo { get; private set; } = Array.Empty<ElvoLor.FPRODEVICEINFO>();
        internal static ElvoLor.FPRODEVICETYPE DeviceType { get; private set; }
        internal static int CameraXSize { get; private set; }
        internal static int CameraYSize { get; private set; }
        /// <summary>
        /// Maximum pixel value. InitCapabilities sets it to 2^depth − 1 from the highest supported
        /// bit depth, and ClearCapabilities puts it back to 4095.
        /// </summary>
        internal static int MaxADU { get; private set; } = 4095;
        internal static short MaxBinX { get; private set; } = 1;
        internal static short MaxBinY { get; private set; } = 1;
        internal static double PixelSizeX { get; private set; }
        internal static double PixelSizeY { get; private set; }
        internal static double FullWellCapacity { get; private set; } = 100000.0;
        internal static double ElectronsPerADU { get; private set; } = 1.5;
        internal static int MetadataSize { get; private set; }
        internal static ElvoLor.LanvenoProFrameMetadata CurrentFrameMetadata => currentMetadata;
        internal static short ReadoutMode { get; private set; }
        internal static IReadOnlyList<string> ModeNames => modeNames;
        internal static double AmbientTemperature { get; private set; }
        internal static double BaseTemperature { get; private set; }
        internal static double CcdTemperature { get; private set; }
        internal static double CoolerPower { get; private set; }
        internal static double TargetTemperature { get; private set; }
        internal static bool CoolerOn => coolerOn;
        internal static bool HasShutter => hasShutter;
        internal static bool ShutterOpen => shutterOpen;
        internal static bool AscomControlsShutter { get; private set; } = true;
        /// <summary>
        /// Channel used for the FrameMergeType of FITS metadata in SaveCapturedFiles.
        /// SetFramePassChannel limits it to the numeric span LDR..Merged.
        /// </summary>
        internal static global::LANVENO.Server.Contracts.FinalDataType FramePassChannel { get; private set; } = global::LANVENO.Server.Contracts.FinalDataType.Merged;
        internal static bool IsAutoForceTraining { get; private set; } = true;
        internal static double AutoForceRangeTemperature { get; private set; } = 5.0;
        internal static bool DoIntegrateFrames { get; private set; }
        internal static int FramesToIntegrate { get; private set; } = 1;
        internal static int LightFramesCount { get; private set; }
        internal static bool IsSaveAsBin { get; private set; }
        internal static bool IsSaveAsRaw { get; private set; }
        internal static bool IsSaveAsFits { get; private set; }
        /// <summary>
        /// Default save folder: a LANVENO subfolder of the user's Personal folder.
        /// SetFileSaveFolder falls back to the same path for blank input.
        /// </summary>
        internal static string FileSaveFolder { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LANVENO");
        internal static string FileSaveName { get; private set; } = "Cobalt";
        internal static bool IsSaveFitsAsFloat { get; private set; }
        internal static bool IsSaveLdr { get; private set; }
        internal static bool IsSaveHdr { get; private set; }
        internal static bool IsSaveMerged { get; private set; }
        internal static uint MergeThreshold { get; private set; } = 4095;
        /// <summary>
        /// Upper bound for MergeThreshold. ReadProfile sets it from MaxADU, and during connect
        /// ReadProfile runs before InitCapabilities, so it uses the MaxADU present at that moment.
        /// </summary>
        internal static uint MaxMergeThreshold { get; private set; } = 4095;
        internal static double FrameExposureDelay => frameExposureDelay;
        internal static bool EnableLED { get; private set; }
        internal static bool ScaleX16 { get; private set; } = true;
        internal static bool AsInt32 { get; private set; }
        internal static bool IsFileNameExact { get; private set; }
        internal static bool StartCamServerOnCameraConnected { get; private set; } = true;
        internal static bool IsLogEnabled { get; private set; } = true;
        internal static global::LANVENO.Server.Contracts.LanvenoLogLevel LogLevel { get; private set; } = global::LANVENO.Server.Contracts.LanvenoLogLevel.Information;

        internal static bool FilterWheelConnected { get; private set; }
        internal static bool FilterWheelAvailable { get; private set; }
        internal static IReadOnlyList<string> FilterWheelNames => filterWheelNames;
        internal static string FilterWheelName { get; private set; } = string.Empty;
        internal static int FilterWheelPosition { get; private set; } = -1;
        internal static short BinX => binX;
        internal static short BinY => binY;
        internal static int StartX => startX;
        internal static int StartY => startY;
        internal static int NumX => numX;
        internal static int NumY => numY;
        /// <summary>
        /// Polling this property is what moves a finished exposure to idle. RefreshExposureState
        /// may read the frame, unpack it and save files inside this getter, and it can throw.
        /// </summary>
        internal static ASCOM.DeviceInterface.CameraStates CameraState
        {
            get
            {
                lock (LockObject)
                {
                    RefreshExposureState();
                    return cameraState;
                }
            }
        }

        internal static bool FastReadout
        {
            get => fastReadout;
            set => fastReadout = value;
        }

        internal static bool ImageReady
        {
            get
            {
                lock (LockObject)
                {
                    RefreshExposureState();
                    return imageReady;
                }
            }
        }

        /// <summary>
        /// Returns the requested duration right after a start. Once the frame is read, stopped or
        /// aborted, UpdateLastExposureDuration replaces it with the measured elapsed seconds.
        /// </summary>
        internal static double LastExposureDuration
        {
            get
            {
                if (!hasExposure)
                {
                    throw new InvalidOperationException("Call to LastExposureDuration before the first image has been taken!");
                }
                return lastExposureDuration;
            }
        }

        /// <summary>
        /// UTC start time formatted as yyyy-MM-ddTHH:mm:ss with no fraction, set by StartExposure
        /// and SetExposureParameters.
        /// </summary>
        internal static string LastExposureStartTime
        {
            get
            {
                if (!hasExposure)
                {
                    throw new InvalidOperationException("Call to LastExposureStartTime before the first image has been taken!");
                }
                return lastExposureStartTime;
            }
        }

        /// <summary>
        /// Returns the live finalImageArray instance, not a copy. The next StartExposure replaces
        /// the reference rather than clearing this array.
        /// </summary>
        internal static object ImageArray
        {
            get
            {
                lock (LockObject)
                {
                    RefreshExposureState();
                    if (!imageReady || finalImageArray is null)
                    {
                        throw new InvalidOperationException("Call to ImageArray before the first image has been taken!");
                    }
                    return finalImageArray;
                }
            }
        }

        /// <summary>
        /// Builds a new object[,] of the same [column, row] shape on every call, boxing each int.
        /// The cost grows with pixel count: a 4096×4096 frame makes about 16.8 million boxed
        /// values.
        /// </summary>
        internal static object ImageArrayVariant
        {
            get
            {
                lock (LockObject)
                {
                    RefreshExposureState();
                    if (!imageReady || finalImageArray is null)
                    {
                        throw new InvalidOperationException("Call to ImageArrayVariant before the first image has been taken!");
                    }

                    imageArrayVariant = new object[finalImageArray.GetLength(0), finalImageArray.GetLength(1)];
                    for (int column = 0; column < finalImageArray.GetLength(1); column++)
                    {
                        for (int row = 0; row < finalImageArray.GetLength(0); row++)
                        {
                            imageArrayVariant[row, column] = finalImageArray[row, column];
                        }
                    }
                    return imageArrayVariant;
                }
            }
        }

        /// <summary>
        /// While idle it reports 100 only if an image is ready, otherwise 0. While active it is
        /// elapsed time over the effective exposure duration.
        /// </summary>
        internal static short PercentCompleted
        {
            get
            {
                lock (LockObject)
                {
                    RefreshExposureState();
                    switch (cameraState)
                    {
                        case ASCOM.DeviceInterface.CameraStates.cameraIdle:
                            return imageReady ? (short)100 : (short)0;
                        case ASCOM.DeviceInterface.CameraStates.cameraExposing:
                        case ASCOM.DeviceInterface.CameraStates.cameraReading:
                        case ASCOM.DeviceInterface.CameraStates.cameraWaiting:
                        case ASCOM.DeviceInterface.CameraStates.cameraDownload:
                            // Example: 2 s after starting a 4 s exposure gives 2 / 4 × 100 = 50.
                            // Values above 100 are not capped here.
                            return (short)((DateTime.Now - exposureStartTime).TotalSeconds / exposureDuration * 100);
                        default:
                            throw new InvalidOperationException("get PercentCompleted is not valid if the camera is not active");
                    }
                }
            }
        }

        /// <summary>
        /// Reference-counted connect and disconnect under the lock. Client N+1 connecting reuses
        /// the open device, and only the last disconnect closes it.
        /// </summary>
        internal static void SetConnected(bool connected)
        {
            lock (LockObject)
            {
                LogMessage("SetConnected", $"Requested {connected}, clients={connectedClients}, handle={deviceHandle}");
                if (connected)
                {
                    connectedClients++;
                    if (connectedClients == 1)
                    {
                        try
                        {
                            ConnectHardware();
                        }
                        catch
                        {
                            // A failed first open resets the count to zero, so the next connect
                            // request tries the hardware open again instead of counting a client
                            // that never connected.
                            connectedClients = 0;
                            throw;
                        }
                    }
                }
                else
                {
                    // Extra disconnects do not drive the count below zero. At zero,
                    // DisconnectHardware runs and returns at once if no handle is open.
                    if (connectedClients > 0)
                    {
                        connectedClients--;
                    }

                    if (connectedClients == 0)
                    {
                        DisconnectHardware();
                    }
                }
            }
        }

        /// <summary>
        /// Closes the device no matter how many clients are counted, then disables and disposes the
        /// shared TraceLogger, so it is meant as a final teardown.
        /// </summary>
        public static void Dispose()
        {
            lock (LockObject)
            {
                connectedClients = 0;
                DisconnectHardware();
                TraceLogger.Enabled = false;
                TraceLogger.Dispose();
            }
        }

        /// <summary>
        /// Replaces DevicesInfo with the current enumeration. A zero count or null array becomes an
        /// empty array, and a native-library load failure surfaces as NotConnectedException.
        /// </summary>
        internal static ElvoLor.FPRODEVICEINFO[] RefreshDevices()
        {
            try
            {
                var (count, devices) = ElvoLor.WrapperPro.GetCameraList();
                DevicesInfo = count > 0 && devices is not null ? devices : Array.Empty<ElvoLor.FPRODEVICEINFO>();
                LogMessage("RefreshDevices", $"WrapperPro.GetCameraList returned {count}, devices={DevicesInfo.Length}");
                return DevicesInfo;
            }
            catch (TypeInitializationException ex)
            {
                throw new NotConnectedException("ElvoLor could not initialize while enumerating Cobalt cameras: " + ex.Message);
            }
        }

        /// <summary>
        /// SetBinX and SetBinY both set binX and binY to the same value, so only square binning is
        /// requested, and ValidateBin checks value:value against the device table. Each call resets
        /// the subframe to the full sensor at the new binning.
        /// </summary>
        internal static void SetBinX(short value)
        {
            lock (LockObject)
            {
                CheckConnected();
                ValidateBin(value, value);
                binX = value;
                binY = value;
                ResetSubframe();
            }
        }

        internal static void SetBinY(short value)
        {
            lock (LockObject)
            {
                CheckConnected();
                ValidateBin(value, value);
                binX = value;
                binY = value;
                ResetSubframe();
            }
        }

        /// <summary>
        /// Masks with 0xFFFE, which clears bit 0 and every bit above 15. For example, 5 becomes 4,
        /// 7 becomes 6, and 65537 becomes 0.
        /// </summary>
        private static int ClipStartCoordinate(int value)
        {
            return value & 0xFFFE;
        }

        internal static void SetStartX(int value)
        {
            lock (LockObject)
            {
                CheckConnected();
                startX = ClipStartCoordinate(value);
            }
        }

        internal static void SetStartY(int value)
        {
            lock (LockObject)
            {
                CheckConnected();
                startY = ClipStartCoordinate(value);
            }
        }

        /// <summary>
        /// SetNumX and SetNumY store the value without a connection check or range check.
        /// ValidateExposure checks numX/numY against the sensor when an exposure is set up.
        /// </summary>
        internal static void SetNumX(int value)
        {
            lock (LockObject)
            {
                numX = value;
            }
        }

        internal static void SetNumY(int value)
        {
            lock (LockObject)
            {
                numY = value;
            }
        }

        /// <summary>
        /// Reads ambient, base and sensor (cooler) temperatures, then the cooler duty cycle.
        /// CoolerPower holds the duty-cycle value as returned, with no scaling.
        /// </summary>
        internal static void RefreshTemperatures()
        {
            lock (LockObject)
            {
                CheckConnected();
                double ambient = 0.0;
                double baseTemp = 0.0;
                double cooler = 0.0;
                CheckResult(() => ElvoLor.WrapperPro.ReadTemperatures(deviceHandle, ElvoLor.WrapperPro.TemperatureType.Cooler, out ambient, out baseTemp, out cooler), "ReadTemperatures");
                AmbientTemperature = ambient;
                BaseTemperature = baseTemp;
                CcdTemperature = cooler;

                uint dutyCycle = 0;
                CheckResult(() => ElvoLor.WrapperPro.GetCoolerDutyCycle(deviceHandle, out dutyCycle), "GetCoolerDutyCycle");
                CoolerPower = dutyCycle;
            }
        }

        /// <summary>
        /// Does nothing while the cooler flag is off or no device is open. Otherwise it rejects
        /// targets outside −60..60 °C before sending them, and stores TargetTemperature only after
        /// the device accepts the value.
        /// </summary>
        internal static void SetTargetTemperature(double temperature)
        {
            lock (LockObject)
            {
                if (!coolerOn || !Connected)
                {
                    return;
                }

                if (temperature < -60.0 || temperature > 60.0)
                {
                    throw new InvalidValueException("SetTargetTemperature", temperature.ToString(CultureInfo.InvariantCulture), "-60 to 60");
                }

                CheckResult(() => ElvoLor.WrapperPro.SetTemperature(deviceHandle, temperature), "SetTemperature");
                TargetTemperature = temperature;
            }
        }

        /// <summary>
        /// To turn cooling off, it sets coolerOn to true for a moment so that
        /// SetTargetTemperature's guard lets a 30 °C target reach the device, then stores false.
        /// Turning it on changes only the flag and sends no target.
        /// </summary>
        internal static void SetCoolerOn(bool enabled)
        {
            lock (LockObject)
            {
                CheckConnected();
                if (!enabled)
                {
                    coolerOn = true;
                    SetTargetTemperature(30.0);
                }
                coolerOn = enabled;
            }
        }

        /// <summary>
        /// Acts only when a shutter exists, a device is open and AscomControlsShutter is false. It
        /// enables the shutter override, then drives the shutter.
        /// </summary>
        internal static void SetShutterOpen(bool open)
        {
            lock (LockObject)
            {
                if (!hasShutter || deviceHandle < 0)
                {
                    return;
                }

                if (AscomControlsShutter)
                {
                    return;
                }

                CheckResult(() => ElvoLor.WrapperPro.SetShutterOverride(deviceHandle, true), "SetShutterOverride");
                CheckResult(() => ElvoLor.WrapperPro.ControlShutter(deviceHandle, open), "ControlShutter");
                shutterOpen = open;
            }
        }

        /// <summary>
        /// Writes the inverse to the device, so ASCOM control (true) sets the override off and
        /// manual control (false) sets it on. This setting is not written to the profile here.
        /// </summary>
        internal static void SetAscomControlsShutter(bool value)
        {
            lock (LockObject)
            {
                CheckConnected();
                AscomControlsShutter = value;
                CheckResult(() => ElvoLor.WrapperPro.SetShutterOverride(deviceHandle, !value), "SetShutterOverride");
            }
        }

        /// <summary>
        /// This setter and the other simple ones below update the property, then write it to the
        /// profile right away as an invariant-culture string ("True"/"False" for bools), whether or
        /// not a device is connected.
        /// </summary>
        internal static void SetDoIntegrateFrames(bool value)
        {
            DoIntegrateFrames = value;
            WriteProfileValue(DoIntegrateFramesProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetFramesToIntegrate(int value)
        {
            if (value <= 0)
            {
                throw new InvalidValueException("Action-SetSumFramesCount", value.ToString(CultureInfo.InvariantCulture), "> 0");
            }
            FramesToIntegrate = value;
            WriteProfileValue(FramesToIntegrateProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetSaveAsBin(bool value)
        {
            IsSaveAsBin = value;
            WriteProfileValue(FileSaveAsBinProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetSaveAsRaw(bool value)
        {
            IsSaveAsRaw = value;
            WriteProfileValue(FileSaveAsRawProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetSaveAsFits(bool value)
        {
            IsSaveAsFits = value;
            WriteProfileValue(FileSaveAsFitsProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetSaveFitsAsFloat(bool value)
        {
            IsSaveFitsAsFloat = value;
            WriteProfileValue(IsSaveFitsAsFloatProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only the LDR, HDR and Merged channels have a save flag. Any other value throws and
        /// leaves all three flags unchanged.
        /// </summary>
        internal static void SetSaveChannel(global::LANVENO.Server.Contracts.FinalDataType channel, bool value)
        {
            switch (channel)
            {
                case global::LANVENO.Server.Contracts.FinalDataType.LDR:
                    IsSaveLdr = value;
                    WriteProfileValue(IsSaveLdrProfileName, value.ToString(CultureInfo.InvariantCulture));
                    break;
                case global::LANVENO.Server.Contracts.FinalDataType.HDR:
                    IsSaveHdr = value;
                    WriteProfileValue(IsSaveHdrProfileName, value.ToString(CultureInfo.InvariantCulture));
                    break;
                case global::LANVENO.Server.Contracts.FinalDataType.Merged:
                    IsSaveMerged = value;
                    WriteProfileValue(IsSaveMergedProfileName, value.ToString(CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new InvalidValueException("Action-SetSaveChannel", ((int)channel).ToString(CultureInfo.InvariantCulture), $"{((int)global::LANVENO.Server.Contracts.FinalDataType.LDR)} to {((int)global::LANVENO.Server.Contracts.FinalDataType.Merged)}");
            }
        }

        /// <summary>
        /// Blank or whitespace input restores the default Personal\LANVENO folder, and the resolved
        /// path is what gets persisted.
        /// </summary>
        internal static void SetFileSaveFolder(string value)
        {
            FileSaveFolder = string.IsNullOrWhiteSpace(value)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LANVENO")
                : value;
            WriteProfileValue(FileSaveFolderProfileName, FileSaveFolder);
        }

        internal static void SetFileSaveName(string value)
        {
            FileSaveName = string.IsNullOrWhiteSpace(value) ? "Cobalt" : value;
            WriteProfileValue(FileSaveNameProfileName, FileSaveName);
        }

        internal static void SetFrameExposureDelay(double value)
        {
            if (value < 0.0)
            {
                throw new InvalidValueException("Action-SetFrameExposureDelay", value.ToString(CultureInfo.InvariantCulture), ">= 0");
            }
            frameExposureDelay = value;
            WriteProfileValue(FrameExposureDelayProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetFilterWheelName(string value)
        {
            FilterWheelName = value ?? string.Empty;
        }

        /// <summary>
        /// Drops blank names before storing, which shifts indexes: {"Red", "", "Blue"} becomes
        /// {"Red", "Blue"}, so position 1 then maps to "Blue".
        /// </summary>
        internal static void SetFilterWheelNames(IEnumerable<string> values)
        {
            filterWheelNames = values is null ? Array.Empty<string>() : values.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        }

        /// <summary>
        /// The position is stored even when it is out of range. FilterWheelName changes only for a
        /// valid index, so an out-of-range position keeps the previous name in file names and FITS
        /// headers.
        /// </summary>
        internal static void SetFilterWheelPosition(int value)
        {
            FilterWheelPosition = value;
            if (value >= 0 && value < filterWheelNames.Length)
            {
                SetFilterWheelName(filterWheelNames[value]);
            }
        }

        /// <summary>
        /// Connecting marks the wheel available, but disconnecting leaves the availability flag
        /// alone. Only SetFilterWheelAvailable(false) clears it.
        /// </summary>
        internal static void SetFilterWheelConnected(bool value)
        {
            FilterWheelConnected = value;
            FilterWheelAvailable = value || FilterWheelAvailable;
        }

        /// <summary>
        /// Marking the wheel unavailable also forces it to disconnected, so Connected is never true
        /// while Available is false.
        /// </summary>
        internal static void SetFilterWheelAvailable(bool value)
        {
            FilterWheelAvailable = value;
            if (!value)
            {
                FilterWheelConnected = false;
            }
        }

        internal static void SetStartCamServerOnCameraConnected(bool value)
        {
            StartCamServerOnCameraConnected = value;
            WriteProfileValue(StartCamServerOnCameraConnectedProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetIsFileNameExact(bool value)
        {
            IsFileNameExact = value;
            WriteProfileValue(IsFileNameExactProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Switches the shared TraceLogger at once and persists the flag. The LogLevel property
        /// itself is not applied to TraceLogger anywhere in this class.
        /// </summary>
        internal static void SetLogEnabled(bool value)
        {
            IsLogEnabled = value;
            TraceLogger.Enabled = value;
            WriteProfileValue(TraceStateProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetLogLevel(global::LANVENO.Server.Contracts.LanvenoLogLevel value)
        {
            LogLevel = value;
            WriteProfileValue(LogLevelProfileName, value.ToString());
        }

        /// <summary>
        /// Range-checked against modeNames from ReadModes, so no mode can be set before a device is
        /// open. The chosen index is not written back to the DeviceMode profile key.
        /// </summary>
        internal static void SetMode(int modeIndex)
        {
            lock (LockObject)
            {
                CheckConnected();
                if (modeIndex < 0 || modeIndex >= modeNames.Length)
                {
                    throw new InvalidValueException("Action-SetMode", modeIndex.ToString(CultureInfo.InvariantCulture), $"0 to {modeNames.Length - 1}");
                }
                CheckResult(() => ElvoLor.WrapperPro.SetMode(deviceHandle, (uint)modeIndex), "SetMode");
                ReadoutMode = (short)modeIndex;
            }
        }

        /// <summary>
        /// Checks the numeric value against the LDR..Merged span and persists it as an integer
        /// string. ReadEnumProfile accepts either that integer or an enum name.
        /// </summary>
        internal static void SetFramePassChannel(global::LANVENO.Server.Contracts.FinalDataType channel)
        {
            if ((int)channel < (int)global::LANVENO.Server.Contracts.FinalDataType.LDR || (int)channel > (int)global::LANVENO.Server.Contracts.FinalDataType.Merged)
            {
                throw new InvalidValueException("Action-SetFramePassChannel", ((int)channel).ToString(CultureInfo.InvariantCulture), $"{((int)global::LANVENO.Server.Contracts.FinalDataType.LDR)} to {((int)global::LANVENO.Server.Contracts.FinalDataType.Merged)}");
            }
            FramePassChannel = channel;
            WriteProfileValue(FramePassChannelProfileName, ((int)channel).ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetAutoForceTraining(bool value)
        {
            IsAutoForceTraining = value;
            WriteProfileValue(IsAutoForceTrainingProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetAutoForceRangeTemperature(double value)
        {
            if (value < 0.0)
            {
                throw new InvalidValueException("Action-SetAutoForceRangeTemperature", value.ToString(CultureInfo.InvariantCulture), ">= 0");
            }
            AutoForceRangeTemperature = value;
            WriteProfileValue(AutoForceRangeTemperatureProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Asks the device to run its training routine. The wrapper's return value is not checked
        /// here.
        /// </summary>
        internal static void ForceTraining()
        {
            lock (LockObject)
            {
                CheckConnected();
                ElvoLor.WrapperPro.ForceTraining(deviceHandle);
            }
        }

        /// <summary>
        /// Sets up the device for an exposure the way StartExposure does, without starting a
        /// capture, setting exposureStartTime, clearing finalImageArray or setting hasExposure.
        /// </summary>
        internal static void SetExposureParameters(double duration, bool light)
        {
            lock (LockObject)
            {
                CheckConnected();
                ValidateExposure(duration, light);
                // Light frames are Normal. Non-light frames are Bias when the duration is zero or
                // less and Dark otherwise.
                currentFrameType = light ? ElvoLor.FPRO_FRAME_TYPE.Normal :
                    duration <= 0.0 ? ElvoLor.FPRO_FRAME_TYPE.Bias : ElvoLor.FPRO_FRAME_TYPE.Dark;
                // GetEffectiveExposureDuration reads currentFrameType, so the frame type must be
                // assigned first.
                double effectiveDuration = GetEffectiveExposureDuration(duration);
                exposureDuration = effectiveDuration;
                lastExposureDuration = effectiveDuration;
                lastExposureStartTime = System.DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
                imageReady = false;

                SetShutterForExposure(light);
                CheckResult(() => ElvoLor.WrapperPro.SetFrameType(deviceHandle, currentFrameType), "SetFrameType");
                CheckResult(() => ElvoLor.WrapperPro.SetExposureTime(deviceHandle, SecondsToNanoseconds(effectiveDuration), SecondsToNanoseconds(frameExposureDelay), false), "SetExposureTime");
                ApplyImageAreaAndBinning();
                int size = ElvoLor.WrapperPro.ComputeFrameSize(deviceHandle);
                if (size <= 0)
                {
                    throw new NotConnectedException($"ElvoLor ComputeFrameSize failed with result {size}.");
                }

                // The buffer is reallocated for every exposure because frame size depends on the
                // area and binning just applied. ComputeFrameSize must therefore follow
                // ApplyImageAreaAndBinning.
                lastKnownBufferSize = (uint)size;
                frameBuffer = new byte[(int)lastKnownBufferSize];
            }
        }

        internal static void SetLightFramesCount(int value)
        {
            if (value < 0)
            {
                throw new InvalidValueException("Action-SetLightFramesCount", value.ToString(CultureInfo.InvariantCulture), ">= 0");
            }
            LightFramesCount = value;
            WriteProfileValue(LightFramesCountProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The range is 0..MaxMergeThreshold. With a 12-bit maximum that is 0..4095, so 5000 throws
        /// and the stored value stays unchanged.
        /// </summary>
        internal static void SetMergeThreshold(uint value)
        {
            if (value > MaxMergeThreshold)
            {
                throw new InvalidValueException("Action-SetMergeThreshold", value.ToString(CultureInfo.InvariantCulture), "0 to " + MaxMergeThreshold.ToString(CultureInfo.InvariantCulture));
            }
            MergeThreshold = value;
            WriteProfileValue(MergeThresholdProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The flag is persisted even when disconnected, but the LED is sent to the device only
        /// while a handle is open.
        /// </summary>
        internal static void SetEnableLed(bool value)
        {
            EnableLED = value;
            WriteProfileValue(EnableLedProfileName, value.ToString(CultureInfo.InvariantCulture));
            if (Connected)
            {
                CheckResult(() => ElvoLor.WrapperPro.SetLED(deviceHandle, value), "SetLED");
            }
        }

        internal static void SetScaleX16(bool value)
        {
            ScaleX16 = value;
            WriteProfileValue(ScaleX16ProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SetAsInt32(bool value)
        {
            AsInt32 = value;
            WriteProfileValue(AsInt32ProfileName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the stored profile for DriverProgId as JSON through CobaltProfileStore, not the
        /// in-memory property values.
        /// </summary>
        internal static string GetProfileJson()
        {
            return CobaltProfileStore.ToJson(CobaltProfileStore.Read(DriverProgId));
        }

        /// <summary>
        /// Writes the whole profile, reloads every property from it, and, if connected, applies the
        /// saved mode and shutter-control setting to the device. JSON that does not parse to
        /// profile data throws before anything is written.
        /// </summary>
        internal static void SetProfileJson(string json)
        {
            CobaltProfileData data = CobaltProfileStore.FromJson(json);
            if (data is null)
            {
                throw new InvalidValueException("Action-SetProfileJson", json, "CobaltProfileData JSON");
            }

            CobaltProfileStore.Write(DriverProgId, data);
            ReadProfile();
            if (Connected)
            {
                ApplyProfileSettings();
            }
        }

        /// <summary>
        /// Starts a capture under the lock. The finished frame is collected later by
        /// RefreshExposureState when a status property is polled, or at once here for zero-length
        /// exposures.
        /// </summary>
        internal static void StartExposure(double duration, bool light)
        {
            lock (LockObject)
            {
                CheckConnected();
                ValidateExposure(duration, light);
                if (light)
                {
                    // Every light exposure bumps the counter and writes it to the profile right
                    // away, so the count carries over between sessions.
                    SetLightFramesCount(LightFramesCount + 1);
                }
                // Clears the previous image so ImageArray throws until this exposure completes,
                // rather than returning stale pixels.
                imageReady = false;
                finalImageArray = null;
                imageArrayVariant = null;
                currentFrameType = light ? ElvoLor.FPRO_FRAME_TYPE.Normal :
                    duration <= 0.0 ? ElvoLor.FPRO_FRAME_TYPE.Bias : ElvoLor.FPRO_FRAME_TYPE.Dark;
                double effectiveDuration = GetEffectiveExposureDuration(duration);
                exposureDuration = effectiveDuration;
                lastExposureDuration = effectiveDuration;
                exposureStartTime = System.DateTime.Now;
                lastExposureStartTime = System.DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);

                SetShutterForExposure(light);
                CheckResult(() => ElvoLor.WrapperPro.SetFrameType(deviceHandle, currentFrameType), "SetFrameType");
                CheckResult(() => ElvoLor.WrapperPro.SetExposureTime(deviceHandle, SecondsToNanoseconds(effectiveDuration), SecondsToNanoseconds(frameExposureDelay), false), "SetExposureTime");
                ApplyImageAreaAndBinning();
                int size = ElvoLor.WrapperPro.ComputeFrameSize(deviceHandle);
                if (size <= 0)
                {
                    throw new NotConnectedException($"ElvoLor ComputeFrameSize failed with result {size}.");
                }

                lastKnownBufferSize = (uint)size;
                frameBuffer = new byte[(int)lastKnownBufferSize];
                // A zeroed array of the requested size is ready before capture, so a frame that
                // unpacks only partly leaves zeros in the missing pixels.
                finalImageArray = new int[numX, numY];

                // Fast readout passes 0 frames. Integration passes FramesToIntegrate with a floor
                // of 1. Otherwise a single frame is requested.
                int frameCount = fastReadout ? 0 : DoIntegrateFrames ? Math.Max(1, FramesToIntegrate) : 1;
                CheckResult(() => ElvoLor.WrapperPro.CaptureStart(deviceHandle, frameCount), "CaptureStart");
                cameraState = ASCOM.DeviceInterface.CameraStates.cameraExposing;
                hasExposure = true;

                // Zero-length (bias) exposures are read at once inside this call, so the caller
                // sees idle and ImageReady without polling.
                if (effectiveDuration <= 0.0)
                {
                    RefreshExposureState();
                }
            }
        }

        /// <summary>
        /// Stops the capture and marks the image ready without reading a frame. Any pixels left in
        /// finalImageArray are those already unpacked, or the zeros from StartExposure.
        /// </summary>
        internal static void StopExposure()
        {
            lock (LockObject)
            {
                CheckConnected();
                switch (cameraState)
                {
                    case ASCOM.DeviceInterface.CameraStates.cameraIdle:
                    case ASCOM.DeviceInterface.CameraStates.cameraWaiting:
                    case ASCOM.DeviceInterface.CameraStates.cameraExposing:
                    case ASCOM.DeviceInterface.CameraStates.cameraReading:
                    case ASCOM.DeviceInterface.CameraStates.cameraDownload:
                        CheckResult(() => ElvoLor.WrapperPro.CaptureStop(deviceHandle), "CaptureStop");
                        UpdateLastExposureDuration();
                        cameraState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
                        imageReady = true;
                        break;
                    default:
                        throw new InvalidOperationException("StopExposure not possible if not exposing");
                }
            }
        }

        /// <summary>
        /// Stops and aborts the capture, records the elapsed time and leaves ImageReady false. It
        /// is refused only while the state is cameraError.
        /// </summary>
        internal static void AbortExposure()
        {
            lock (LockObject)
            {
                CheckConnected();
                if (cameraState == ASCOM.DeviceInterface.CameraStates.cameraError)
                {
                    throw new InvalidOperationException("AbortExposure not possible because of an error");
                }

                CheckResult(() => ElvoLor.WrapperPro.CaptureStop(deviceHandle), "CaptureStop");
                CheckResult(() => ElvoLor.WrapperPro.CaptureAbort(deviceHandle), "CaptureAbort");
                UpdateLastExposureDuration();
                cameraState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
                imageReady = false;
            }
        }

        /// <summary>
        /// Runs under SetConnected's lock. Logging is set up first so later steps are traced, then
        /// the profile is read so SelectDevice can match the saved name and serial, and only then
        /// is the device opened and queried.
        /// </summary>
        private static void ConnectHardware()
        {
            SetTraceState();
            ReadProfile();

            var devices = RefreshDevices();
            if (devices.Length == 0)
            {
                throw new NotConnectedException("No LANVENO Cobalt cameras were found.");
            }

            // SelectDevice works on the DevicesInfo just refreshed, so enumeration must come
            // before selection.
            selectedDevice = SelectDevice();
            if (selectedDevice is null)
            {
                throw new NotConnectedException("No LANVENO Cobalt camera matching the saved profile was found.");
            }

            ElvoLor.FPRODEVICEINFO selection = selectedDevice.Value;
            // A negative result or handle means failure. The handle is set to −1 so Connected
            // stays false and later calls fail with NotConnectedException.
            int result = ElvoLor.WrapperPro.Open(out deviceHandle, ref selection);
            if (result < 0 || deviceHandle < 0)
            {
                deviceHandle = -1;
                throw new NotConnectedException($"Connecting to LANVENO Cobalt camera '{FormatDevice(selection)}' failed with result {result}.");
            }

            ConnectedDeviceName = selection.cFriendlyName;
            ConnectedDeviceSerialNo = selection.cSerialNo;

            // If any capability read fails, the just-opened handle is closed and its state reset
            // before the exception goes up to SetConnected, which then resets the client count.
            try
            {
                InitCapabilities();
            }
            catch
            {
                DisconnectHardware();
                throw;
            }


            LogMessage("ConnectHardware", $"Connected to {FormatDevice(selection)} with handle {deviceHandle}");
        }

        /// <summary>
        /// Does nothing when no handle is open. Otherwise it closes the device and resets all
        /// capability and exposure state through ClearCapabilities.
        /// </summary>
        private static void DisconnectHardware()
        {
            if (deviceHandle < 0)
            {
                return;
            }

            // The handle is marked closed before Close is called, so Connected reads false even if
            // Close fails or throws.
            int handle = deviceHandle;
            deviceHandle = -1;
            int result = ElvoLor.WrapperPro.Close(handle);
            LogMessage("DisconnectHardware", $"WrapperPro.Close({handle}) returned {result}");
            selectedDevice = null;
            ConnectedDeviceName = string.Empty;
            ConnectedDeviceSerialNo = string.Empty;
            // ClearCapabilities also resets profile-backed values such as DoIntegrateFrames,
            // FramesToIntegrate, LightFramesCount, frame delay and shutter control. These show
            // defaults until ReadProfile runs on the next connect.
            ClearCapabilities();
        }

        /// <summary>
        /// The order matters: ResetSubframe needs the sensor size, ApplyProfileSettings needs
        /// modeNames and hasShutter, and a non-Cobalt device type stops the connect before anything
        /// else is read.
        /// </summary>
        private static void InitCapabilities()
        {
            // A 16-entry buffer. numCaps goes by reference so the wrapper can report how many
            // entries it filled.
            uint numCaps = 16;
            capList = new uint[numCaps];
            CheckResult(() => ElvoLor.WrapperPro.GetCapsList(deviceHandle, capList, ref numCaps), "GetCapsList");

            DeviceType = (ElvoLor.FPRODEVICETYPE)capList[(int)ElvoLor.FPROCAPS.FPROCAP_DEVICE_TYPE];
            if (!IsCobaltDeviceType(DeviceType))
            {
                throw new NotConnectedException($"Connected LANVENOPro device '{DeviceType}' is not a Cobalt camera.");
            }

            CameraXSize = (int)capList[(int)ElvoLor.FPROCAPS.FPROCAP_MAX_PIXEL_WIDTH];
            CameraYSize = (int)capList[(int)ElvoLor.FPROCAPS.FPROCAP_MAX_PIXEL_HEIGHT];
            MetadataSize = (int)capList[(int)ElvoLor.FPROCAPS.FPROCAP_META_DATA_SIZE];
            // Example: a 16-bit maximum depth gives (1 << 16) − 1 = 65535, and the 12-bit default
            // gives 4095.
            MaxADU = (1 << (int)GetMaxPixelDepth()) - 1;

            SetPixelSize(DeviceType);
            ParseBinning();
            ReadModes();
            ResetSubframe();
            RefreshTemperatures();
            InitShutter();
            ApplyProfileSettings();
        }

        /// <summary>
        /// Records whether a shutter exists, assumes it is closed and commands it closed. The
        /// ControlShutter result is not checked here.
        /// </summary>
        private static void InitShutter()
        {
            try
            {
                hasShutter = ElvoLor.WrapperPro.HasShutter(deviceHandle);
                shutterOpen = false;
                if (hasShutter)
                {
                    ElvoLor.WrapperPro.ControlShutter(deviceHandle, false);
                }
            }
            catch (TypeInitializationException ex)
            {
                throw new NotConnectedException("ElvoLor could not initialize while checking shutter support: " + ex.Message);
            }
        }

        /// <summary>
        /// Each set bit n−1 of the depth flags means depth n is supported, and the highest one
        /// wins. Flags with bits 11 and 15 set give 16. Flags of 0 keep the default 12.
        /// </summary>
        private static uint GetMaxPixelDepth()
        {
            uint maxDepth = 12;
            uint depthFlags = capList[(int)ElvoLor.FPROCAPS.FPROCAP_PIXEL_BIT_DEPTHS];
            for (uint depth = 1; depth <= 31; depth++)
            {
                if ((depthFlags & (1u << (int)(depth - 1))) != 0)
                {
                    maxDepth = depth;
                }
            }
            return maxDepth;
        }

        /// <summary>
        /// The binning table is a list of ushort pairs (horizontal, vertical). For example, {1,1,
        /// 2,2, 4,4} gives ratios 0..2 and MaxBinX = MaxBinY = 4.
        /// </summary>
        private static void ParseBinning()
        {
            MaxBinX = 1;
            MaxBinY = 1;
            supportedBinRatios = new System.Collections.Generic.List<ElvoLor.BinRatio> { new ElvoLor.BinRatio(0, 1, 1) };
            int tableBytes = (int)capList[(int)ElvoLor.FPROCAPS.FPROCAP_BINNING_TABLE_SIZE];
            // With no table size, or when the table read fails or is too short, only 1:1 binning
            // stays available.
            if (tableBytes <= 0)
            {
                return;
            }

            if (ElvoLor.WrapperPro.GetBinningTable(deviceHandle, tableBytes, out ushort[] table) != 0 || table is null || table.Length < 2)
            {
                return;
            }

            supportedBinRatios = new System.Collections.Generic.List<ElvoLor.BinRatio>();
            // An odd trailing entry is ignored because each step needs a full pair.
            for (int i = 0; i + 1 < table.Length; i += 2)
            {
                var ratio = new ElvoLor.BinRatio(i / 2, table[i], table[i + 1]);
                supportedBinRatios.Add(ratio);
                MaxBinX = Math.Max(MaxBinX, (short)ratio.HBin);
                MaxBinY = Math.Max(MaxBinY, (short)ratio.VBin);
            }
        }

        /// <summary>
        /// Rejects non-positive values, then any pair not in the device table. The error text lists
        /// the allowed ratios.
        /// </summary>
        private static void ValidateBin(short hBin, short vBin)
        {
            if (hBin <= 0 || vBin <= 0)
            {
                throw new InvalidValueException("Bin", $"{hBin}:{vBin}", "positive bin values");
            }

            if (!supportedBinRatios.Any(ratio => ratio.HBin == hBin && ratio.VBin == vBin))
            {
                throw new InvalidValueException("Bin", $"{hBin}:{vBin}", string.Join(", ", supportedBinRatios));
            }
        }

        /// <summary>
        /// Full-sensor subframe at the current binning, using integer division: a 2048-pixel width
        /// at bin 3 gives numX = 682.
        /// </summary>
        private static void ResetSubframe()
        {
            startX = 0;
            startY = 0;
            numX = CameraXSize / binX;
            numY = CameraYSize / binY;
        }

        /// <summary>
        /// Fills modeNames with one name per device mode, using the mode's index as the array
        /// position, and resets ReadoutMode to mode 0.
        /// </summary>
        private static void ReadModes()
        {
            uint count = 0;
            CheckResult(() => ElvoLor.WrapperPro.GetModeCount(deviceHandle, out count), "GetModeCount");
            modeNames = new string[(int)count];
            for (uint i = 0; i < count; i++)
            {
                // A per-iteration copy, so the lambda passed to CheckResult captures a value that
                // does not change as the loop goes on.
                uint modeIndex = i;
                ElvoLor.SENSEMODE mode = default;
                CheckResult(() => ElvoLor.WrapperPro.GetMode(deviceHandle, modeIndex, out mode), $"GetMode {modeIndex}");
                modeNames[(int)modeIndex] = mode.Name;
            }

            ReadoutMode = 0;
        }

        /// <summary>
        /// Pixel size, full well and gain come from the device-type table here, not from the
        /// device. Types not listed get zero pixel size and the generic defaults.
        /// </summary>
        private static void SetPixelSize(ElvoLor.FPRODEVICETYPE deviceType)
        {
            switch (deviceType)
            {
                case ElvoLor.FPRODEVICETYPE.DC230_42:
                    PixelSizeX = PixelSizeY = 15.0;
                    FullWellCapacity = 150000.0;
                    ElectronsPerADU = 1.5;
                    break;
                case ElvoLor.FPRODEVICETYPE.DC230_84:
                    PixelSizeX = PixelSizeY = 15.0;
                    FullWellCapacity = 150000.0;
                    ElectronsPerADU = 1.85;
                    break;
                case ElvoLor.FPRODEVICETYPE.DC4320:
                    PixelSizeX = PixelSizeY = 24.0;
                    FullWellCapacity = 500000.0;
                    ElectronsPerADU = 4.0;
                    break;
                default:
                    PixelSizeX = 0.0;
                    PixelSizeY = 0.0;
                    FullWellCapacity = 100000.0;
                    ElectronsPerADU = 1.5;
                    break;
            }
        }

        /// <summary>
        /// Returns every capability, exposure and subframe field to its not-connected value, so a
        /// reconnect starts from scratch.
        /// </summary>
        private static void ClearCapabilities()
        {
            capList = Array.Empty<uint>();
            supportedBinRatios = new System.Collections.Generic.List<ElvoLor.BinRatio> { new ElvoLor.BinRatio(0, 1, 1) };
            modeNames = Array.Empty<string>();
            DeviceType = default;
            CameraXSize = 0;
            CameraYSize = 0;
            MaxADU = 4095;
            MaxBinX = 1;
            MaxBinY = 1;
            PixelSizeX = 0.0;
            PixelSizeY = 0.0;
            FullWellCapacity = 100000.0;
            ElectronsPerADU = 1.5;
            MetadataSize = 0;
            ReadoutMode = 0;
            AmbientTemperature = 0.0;
            BaseTemperature = 0.0;
            CcdTemperature = 0.0;
            CoolerPower = 0.0;
            TargetTemperature = 0.0;
            coolerOn = false;
            hasShutter = false;
            shutterOpen = false;
            AscomControlsShutter = true;
            DoIntegrateFrames = false;
            FramesToIntegrate = 1;
            LightFramesCount = 0;
            cameraState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
            imageReady = false;
            hasExposure = false;
            fastReadout = false;
            exposureStartTime = System.DateTime.MinValue;
            exposureDuration = 0.0;
            lastExposureDuration = 0.0;
            lastExposureStartTime = string.Empty;
            frameBuffer = Array.Empty<byte>();
            finalImageArray = null;
            imageArrayVariant = null;
            lastKnownBufferSize = 0;
            currentFrameType = ElvoLor.FPRO_FRAME_TYPE.Normal;
            currentMetadata = null;
            frameExposureDelay = 0.0;
            binX = 1;
            binY = 1;
            startX = 0;
            startY = 0;
            numX = 0;
            numY = 0;
        }

        private static void CheckConnected()
        {
            if (deviceHandle < 0)
            {
                throw new NotConnectedException("LANVENO Cobalt camera is not connected.");
            }
        }

        /// <summary>
        /// Range checks work in unbinned sensor pixels. With CameraXSize 2048 and bin 2, startX 100
        /// with numX 924 passes ((924+100)×2 = 2048), while numX 925 fails (2050). The duration
        /// limit applies only to light frames.
        /// </summary>
        private static void ValidateExposure(double duration, bool light)
        {
            if (light && (duration > 3600.0 || duration < 0.0))
            {
                throw new InvalidValueException("SetExposureParameters Duration", duration.ToString(CultureInfo.InvariantCulture), $"{3600.0} to {0.0}");
            }
            if (binX > MaxBinX || binX < 1)
            {
                throw new InvalidValueException("SetExposureParameters BinX", binX.ToString(CultureInfo.InvariantCulture), $"1 to {MaxBinX}");
            }
            if (binY > MaxBinY || binY < 1)
            {
                throw new InvalidValueException("SetExposureParameters BinY", binY.ToString(CultureInfo.InvariantCulture), $"1 to {MaxBinY}");
            }
            if (startX < 0 || startX * binX >= CameraXSize)
            {
                throw new InvalidValueException("SetExposureParameters StartX", startX.ToString(CultureInfo.InvariantCulture), $"0 to {CameraXSize / binX}");
            }
            if (startY < 0 || startY * binY >= CameraYSize)
            {
                throw new InvalidValueException("SetExposureParameters StartY", startY.ToString(CultureInfo.InvariantCulture), $"0 to {CameraYSize / binY}");
            }
            if (numX < 1 || (numX + startX) * binX > CameraXSize)
            {
                throw new InvalidValueException("SetExposureParameters cameraNumX", numX.ToString(CultureInfo.InvariantCulture), $"1 to {CameraXSize / binX}");
            }
            if (numY < 1 || (numY + startY) * binY > CameraYSize)
            {
                throw new InvalidValueException("SetExposureParameters cameraNumY", numY.ToString(CultureInfo.InvariantCulture), $"1 to {CameraYSize / binY}");
            }
        }

        /// <summary>
        /// Negative durations are clamped to 0 first. The checked cast throws OverflowException for
        /// values too large for a ulong. Example: 1.5 s becomes 1,500,000,000 ns.
        /// </summary>
        private static ulong SecondsToNanoseconds(double duration)
        {
            return checked((ulong)Math.Round(Math.Max(0.0, duration) * 1000000000.0));
        }

        /// <summary>
        /// A Bias frame or a positive duration passes through unchanged. A zero or negative
        /// light-frame duration becomes 1 ms.
        /// </summary>
        private static double GetEffectiveExposureDuration(double duration)
        {
            if (currentFrameType == ElvoLor.FPRO_FRAME_TYPE.Bias || duration > 0.0)
            {
                return duration;
            }

            return 0.001;
        }

        /// <summary>
        /// Used only when ASCOM controls the shutter. It opens the shutter for light frames and
        /// closes it for dark and bias frames, so SetShutterOpen and this method never both drive
        /// the shutter.
        /// </summary>
        private static void SetShutterForExposure(bool light)
        {
            if (!hasShutter || !AscomControlsShutter)
            {
                return;
            }

            CheckResult(() => ElvoLor.WrapperPro.SetShutterOverride(deviceHandle, true), "SetShutterOverride");
            CheckResult(() => ElvoLor.WrapperPro.ControlShutter(deviceHandle, light), "ControlShutter");
            shutterOpen = light;
        }

        /// <summary>
        /// Turns the binned subframe into an unbinned sensor area, adjusted so the row offset and
        /// height are even, and clamps the area to the sensor before sending it with the binning.
        /// </summary>
        private static void ApplyImageAreaAndBinning()
        {
            uint colOffset = (uint)(startX * binX);
            uint rowOffset = (uint)(startY * binY);
            uint width = (uint)(numX * binX);
            uint height = (uint)(numY * binY);

            // An odd row offset moves down to the even row below: a row offset of 3 becomes 2.
            if (rowOffset % 2 != 0)
            {
                rowOffset--;
            }

            // An odd height grows by one: 5 becomes 6.
            if (height % 2 != 0)
            {
                height++;
            }

            // With vertical binning, the binned row count is also kept even. For example, numY 51
            // at bin 2 gives height 102, and 102/2 = 51 is odd, so height becomes 104.
            if (binY > 1 && (height / (uint)binY) % 2 != 0)
            {
                height += (uint)binY;
            }

            uint maxWidth = (uint)CameraXSize;
            uint maxHeight = (uint)CameraYSize;
            // Clamping runs after the even-row padding, so padding that runs past the sensor edge
            // is cut back to the sensor size.
            if (colOffset + width > maxWidth)
            {
                width = maxWidth - colOffset;
            }

            if (rowOffset + height > maxHeight)
            {
                height = maxHeight - rowOffset;
            }

            CheckResult(() => ElvoLor.WrapperPro.SetImageArea(deviceHandle, colOffset, rowOffset, width, height), "SetImageArea");
            // In the checked context, a negative bin value throws OverflowException when cast to
            // uint instead of wrapping.
            CheckResult(() => checked(ElvoLor.WrapperPro.SetBinning(deviceHandle, (uint)binX, (uint)binY)), "SetBinning");
        }

        /// <summary>
        /// Called under the lock by every status getter. It acts only while exposing with a device
        /// open, and only once the effective exposure time has passed on the local clock.
        /// </summary>
        private static void RefreshExposureState()
        {
            if (deviceHandle < 0 || cameraState != ASCOM.DeviceInterface.CameraStates.cameraExposing)
            {
                return;
            }

            if ((DateTime.Now - exposureStartTime).TotalSeconds < exposureDuration)
            {
                return;
            }

            // The state changes to download before the frame is read, so a failed read can leave
            // cameraError instead of exposing.
            cameraState = ASCOM.DeviceInterface.CameraStates.cameraDownload;
            int result = ElvoLor.WrapperPro.GetVideoFrame(deviceHandle, frameBuffer, lastKnownBufferSize, 0);
            if (result < 0)
            {
                cameraState = ASCOM.DeviceInterface.CameraStates.cameraError;
                throw new NotConnectedException($"ElvoLor GetVideoFrame failed with result {result}.");
            }

            // A positive result means a frame arrived and is unpacked. A zero result leaves the
            // zeroed array and ends with ImageReady false.
            if (result > 0)
            {
                UnpackCobaltFrame();
            }

            // The capture is stopped and the state is already idle before files are saved, so a
            // file I/O exception reaches the polling caller after the image is marked ready.
            CheckResult(() => ElvoLor.WrapperPro.CaptureStop(deviceHandle), "CaptureStop");
            UpdateLastExposureDuration();
            imageReady = result > 0;
            cameraState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
            SaveCapturedFiles();
        }

        /// <summary>
        /// Tries the Cobalt-specific unscramble first, using metadata parsed from the frame.
        /// Invalid metadata, a failed unscramble or any exception falls back to reading plain
        /// 16-bit pixels.
        /// </summary>
        private static void UnpackCobaltFrame()
        {
            try
            {
                currentMetadata = new ElvoLor.LanvenoProFrameMetadata(DeviceType, frameBuffer)
                {
                    PixelSizeX = (float)PixelSizeX,
                    PixelSizeY = (float)PixelSizeY
                };

                if (currentMetadata.IsValid)
                {
                    // The requested rectangle is in unbinned sensor pixels: a start of (10, 20)
                    // with size 100×50 at bin 2 becomes (20, 40, 200, 100).
                    var requiredRect = new ElvoLor.LanvenoRect(binX * startX, binY * startY, binX * numX, binY * numY);
                    const bool unscrambleDataFromLastColumn = false;
                    const bool transformNirCols = false;
                    bool unscrambled = ElvoLor.WrapperPro.GetUnscrambledCobaltImageData(frameBuffer, currentMetadata.MetadataLength,
                        out var pixels, out int width, out int height, currentMetadata, requiredRect, unscrambleDataFromLastColumn, transformNirCols);
                    if (unscrambled)
                    {
                        CopyCobaltImageData(pixels, width, height, currentMetadata, requiredRect);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("UnpackCobaltFrame", "Cobalt-specific unpack failed, using raw fallback: " + ex.Message);
            }

            // Reached on every path except a successful unscramble and copy, so finalImageArray is
            // always rebuilt here.
            UnpackRaw16Frame();
        }

        /// <summary>
        /// Copies the unscrambled pixels into an array indexed [column, row]. The buffer holds no
        /// dummy rows. The copied extent is the smallest of the
        /// metadata's image area, the requested rectangle divided by the binning, and numX/numY.
        /// Anything not covered stays 0.
        /// </summary>
        private static void CopyCobaltImageData(ushort[] pixels, int bufferWidth, int bufferHeight, ElvoLor.LanvenoProFrameMetadata metadata, ElvoLor.LanvenoRect requiredRect)
        {
            finalImageArray = new int[numX, numY];
            // The metadata stop values are inclusive, hence the +1: start column 0 to stop column
            // 1023 means 1024 columns.
            int imageWidth = metadata.ImageStopColumn - metadata.ImageStartColumn + 1;
            int imageHeight = metadata.ImageStopRow - metadata.ImageStartRow + 1;
            int requiredWidth = requiredRect.W / binX;
            int requiredHeight = requiredRect.H / binY;

            imageWidth = Math.Min(imageWidth, Math.Min(requiredWidth, numX));
            imageHeight = Math.Min(imageHeight, Math.Min(requiredHeight, numY));

            for (int row = 0; row < imageHeight; row++)
            {
                // Rows are stepped by bufferWidth, which can be wider than the copied width. The
                // inner bounds check ends a row early rather than reading past the pixel array.
                int sourceIndex = row * bufferWidth;
                for (int column = 0; column < imageWidth && sourceIndex + column < pixels.Length; column++)
                {
                    finalImageArray[column, row] = pixels[sourceIndex + column];
                }
            }
        }

        /// <summary>
        /// Reads 16-bit little-endian pixels row by row, starting after MetadataSize bytes, with a
        /// stride of numX pixels. It stops as soon as the buffer runs out, leaving the remaining
        /// pixels at 0.
        /// </summary>
        private static void UnpackRaw16Frame()
        {
            finalImageArray = new int[numX, numY];
            int offset = Math.Max(0, MetadataSize);
            for (int row = 0; row < numY; row++)
            {
                for (int column = 0; column < numX; column++)
                {
                    if (offset + 1 >= frameBuffer.Length)
                    {
                        return;
                    }

                    // Low byte first: bytes 0x34, 0x12 give 0x1234 = 4660.
                    finalImageArray[column, row] = frameBuffer[offset] | (frameBuffer[offset + 1] << 8);
                    offset += 2;
                }
            }
        }

        /// <summary>
        /// Measured elapsed time from exposureStartTime, never negative. Stopping 3.2 s into a 10 s
        /// exposure stores 3.2.
        /// </summary>
        private static void UpdateLastExposureDuration()
        {
            lastExposureDuration = Math.Max(0.0, (DateTime.Now - exposureStartTime).TotalSeconds);
        }

        /// <summary>
        /// Does nothing unless an image is ready and at least one of raw, bin or FITS output is
        /// turned on.
        /// </summary>
        private static void SaveCapturedFiles()
        {
            if (!imageReady || finalImageArray is null || (!IsSaveAsRaw && !IsSaveAsBin && !IsSaveAsFits))
            {
                return;
            }

            // Without exact naming, files go into a yyyy-MM-dd subfolder named for the local date.
            // The folder is created if missing.
            string folder = IsFileNameExact ? FileSaveFolder : Path.Combine(FileSaveFolder, System.DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            System.IO.Directory.CreateDirectory(folder);
            string baseName = GetFileSaveName();

            if (IsSaveAsRaw)
            {
                // The raw file is the whole frame buffer, metadata included. The bin and FITS
                // files are written from the unpacked pixel array.
                ASCOM.LANVENO.SaveImageFile.SaveAsRaw(Path.Combine(folder, baseName + ".raw"), frameBuffer);
            }

            if (IsSaveAsBin)
            {
                ASCOM.LANVENO.SaveImageFile.SaveAsBinary(Path.Combine(folder, baseName + ".bin"), finalImageArray, (uint)numX, (uint)numY, 0);
            }

            if (IsSaveAsFits)
            {
                ASCOM.LANVENO.SaveImageFile.SaveAsFits(Path.Combine(folder, baseName + ".fits"), finalImageArray, (uint)numX, (uint)numY, 0,
                    CreateMetadata(FramePassChannel), exposureStartTime, FilterWheelName, "UNKNOWN", 0.0, IsSaveFitsAsFloat);
            }
        }

        /// <summary>
        /// Exact naming returns FileSaveName unchanged. Otherwise, with "Cobalt", 2.5 s, 2×2
        /// binning, −15 °C, filter "Ha" at 21:05:09.042, the result is
        /// "Cobalt_2.5s_2x2_t=-15_Ha_210509_42". Numbers use the current culture, and milliseconds
        /// are not zero-padded.
        /// </summary>
        internal static string GetFileSaveName()
        {
            if (IsFileNameExact)
            {
                return FileSaveName;
            }

            string filter = string.IsNullOrWhiteSpace(FilterWheelName) ? string.Empty : "_" + FilterWheelName;
            var now = System.DateTime.Now;
            return FileSaveName + "_" +
                exposureDuration.ToString("0.###") + "s_" +
                binX.ToString() + "x" + binY.ToString() + "_t=" +
                CcdTemperature.ToString("0.#") + filter + "_" +
                now.ToString("HHmmss") + "_" +
                now.Millisecond.ToString();
        }

        /// <summary>
        /// Parses the frame buffer's metadata again, tagged with the requested merge channel. If
        /// parsing throws, it tags and returns the metadata kept from unpacking, which may be null.
        /// </summary>
        private static ElvoLor.LanvenoProFrameMetadata CreateMetadata(global::LANVENO.Server.Contracts.FinalDataType channel)
        {
            try
            {
                return new ElvoLor.LanvenoProFrameMetadata(DeviceType, frameBuffer)
                {
                    PixelSizeX = (float)PixelSizeX,
                    PixelSizeY = (float)PixelSizeY,
                    FrameMergeType = (int)channel
                };
            }
            catch
            {
                if (currentMetadata is not null)
                {
                    currentMetadata.FrameMergeType = (int)channel;
                }
                return currentMetadata;
            }
        }

        /// <summary>
        /// Returns the current mode's name, or "UNKNOWN" when ReadoutMode is outside modeNames, as
        /// it is while disconnected.
        /// </summary>
        private static string GetSpeed()
        {
            if (ReadoutMode < 0 || ReadoutMode >= modeNames.Length)
            {
                return "UNKNOWN";
            }
            return modeNames[ReadoutMode];
        }

        /// <summary>
        /// Runs a wrapper call and turns a negative return code, or a native-library load failure,
        /// into NotConnectedException naming the call. Zero and positive results count as success,
        /// and other exceptions pass through.
        /// </summary>
        private static void CheckResult(System.Func<int> action, string function)
        {
            try
            {
                int result = action();
                if (result < 0)
                {
                    throw new NotConnectedException($"ElvoLor {function} failed with result {result}.");
                }
            }
            catch (TypeInitializationException ex)
            {
                throw new NotConnectedException($"ElvoLor could not initialize while calling {function}: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefers a device whose friendly name and serial number both match the saved profile and
        /// whose name identifies it as a Cobalt. Failing that, it takes the first Cobalt in the
        /// list. It returns null when there is none.
        /// </summary>
        private static ElvoLor.FPRODEVICEINFO? SelectDevice()
        {
            ElvoLor.FPRODEVICEINFO? selection = null;
            if (!string.IsNullOrWhiteSpace(ConnectedDeviceName) && !string.IsNullOrWhiteSpace(ConnectedDeviceSerialNo))
            {
                selection = DevicesInfo.Cast<ElvoLor.FPRODEVICEINFO?>().FirstOrDefault(candidate =>
                    candidate.HasValue &&
                    candidate.Value.cFriendlyName == ConnectedDeviceName &&
                    candidate.Value.cSerialNo == ConnectedDeviceSerialNo &&
                    IsCobaltCamera(candidate.Value));
            }

            return selection ?? DevicesInfo.Cast<ElvoLor.FPRODEVICEINFO?>().FirstOrDefault(candidate => candidate.HasValue && IsCobaltCamera(candidate.Value));
        }

        /// <summary>
        /// A case-insensitive "cobalt" anywhere in the friendly name counts as a match. A null name
        /// makes the lifted comparison false.
        /// </summary>
        private static bool IsCobaltCamera(in ElvoLor.FPRODEVICEINFO deviceInfo)
        {
            return deviceInfo.cFriendlyName?.IndexOf("cobalt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsCobaltDeviceType(ElvoLor.FPRODEVICETYPE deviceType)
        {
            return deviceType == ElvoLor.FPRODEVICETYPE.DC230_42
                || deviceType == ElvoLor.FPRODEVICETYPE.DC230_84
                || deviceType == ElvoLor.FPRODEVICETYPE.DC4320;
        }

        /// <summary>
        /// Copies missing legacy values first, then reads each setting with its default. Bad text
        /// falls back to the default, and counts and ranges are clamped (FramesToIntegrate ≥ 1,
        /// LightFramesCount ≥ 0, AutoForceRangeTemperature ≥ 0).
        /// </summary>
        private static void ReadProfile()
        {
            ASCOM.LocalServer.ProfileMigration.CopyMissingValues(LegacyDriverProgId, DriverProgId, ProfileKeys, TraceLogger);

            using (ASCOM.Utilities.Profile profile = new ASCOM.Utilities.Profile())
            {
                profile.DeviceType = "Camera";
                string deviceProfileName = profile.GetValue(DriverProgId, DeviceProfileName, string.Empty, string.Empty);
                if (string.IsNullOrWhiteSpace(deviceProfileName))
                {
                    deviceProfileName = profile.GetValue(LegacyDriverProgId, DeviceProfileName, string.Empty, string.Empty);
                }
                ApplyDeviceProfileName(deviceProfileName);
                IsLogEnabled = ReadBoolProfile(profile, TraceStateProfileName, bool.Parse(TraceStateDefault));
                TraceLogger.Enabled = IsLogEnabled;
                LogLevel = ReadEnumProfile(profile, LogLevelProfileName, global::LANVENO.Server.Contracts.LanvenoLogLevel.Information);
                AscomControlsShutter = ReadBoolProfile(profile, UseAscomShutterProfileName, true);
                preferredModeIndex = ReadIntProfile(profile, DeviceModeProfileName, 0);
                FramePassChannel = ReadEnumProfile(profile, FramePassChannelProfileName, global::LANVENO.Server.Contracts.FinalDataType.Merged);
                IsAutoForceTraining = ReadBoolProfile(profile, IsAutoForceTrainingProfileName, true);
                AutoForceRangeTemperature = Math.Max(0.0, ReadDoubleProfile(profile, AutoForceRangeTemperatureProfileName, 5.0));
                DoIntegrateFrames = ReadBoolProfile(profile, DoIntegrateFramesProfileName, false);
                FramesToIntegrate = Math.Max(1, ReadIntProfile(profile, FramesToIntegrateProfileName, 1));
                LightFramesCount = Math.Max(0, ReadIntProfile(profile, LightFramesCountProfileName, 0));
                IsSaveAsBin = ReadBoolProfile(profile, FileSaveAsBinProfileName, false);
                IsSaveAsRaw = ReadBoolProfile(profile, FileSaveAsRawProfileName, false);
                IsSaveAsFits = ReadBoolProfile(profile, FileSaveAsFitsProfileName, false);
                IsSaveFitsAsFloat = ReadBoolProfile(profile, IsSaveFitsAsFloatProfileName, false);
                IsSaveLdr = ReadBoolProfile(profile, IsSaveLdrProfileName, false);
                IsSaveHdr = ReadBoolProfile(profile, IsSaveHdrProfileName, false);
                IsSaveMerged = ReadBoolProfile(profile, IsSaveMergedProfileName, true);
                FileSaveFolder = profile.GetValue(DriverProgId, FileSaveFolderProfileName, string.Empty, FileSaveFolder);
                FileSaveName = profile.GetValue(DriverProgId, FileSaveNameProfileName, string.Empty, "Cobalt");
                frameExposureDelay = ReadDoubleProfile(profile, FrameExposureDelayProfileName, 0.0);
                // MergeThreshold is capped to this bound, so a stored 5000 becomes 4095 when
                // MaxADU is 4095.
                MaxMergeThreshold = (uint)Math.Max(0, MaxADU);
                MergeThreshold = Math.Min(ReadUIntProfile(profile, MergeThresholdProfileName, MaxMergeThreshold), MaxMergeThreshold);
                EnableLED = ReadBoolProfile(profile, EnableLedProfileName, false);
                ScaleX16 = ReadBoolProfile(profile, ScaleX16ProfileName, true);
                AsInt32 = ReadBoolProfile(profile, AsInt32ProfileName, false);
                StartCamServerOnCameraConnected = ReadBoolProfile(profile, StartCamServerOnCameraConnectedProfileName, true);
                IsFileNameExact = ReadBoolProfile(profile, IsFileNameExactProfileName, false);
            }
        }

        /// <summary>
        /// An out-of-range saved mode is ignored, which leaves mode 0 from ReadModes. Shutter
        /// control is pushed to the device only when a shutter exists.
        /// </summary>
        private static void ApplyProfileSettings()
        {
            if (modeNames.Length > 0 && preferredModeIndex >= 0 && preferredModeIndex < modeNames.Length)
            {
                SetMode(preferredModeIndex);
            }

            if (hasShutter)
            {
                SetAscomControlsShutter(AscomControlsShutter);
            }
        }

        /// <summary>
        /// Invalid text yields the default. bool.TryParse ignores case, so "True", "true" and
        /// "TRUE" all parse.
        /// </summary>
        private static bool ReadBoolProfile(ASCOM.Utilities.Profile profile, string key, bool defaultValue)
        {
            return bool.TryParse(profile.GetValue(DriverProgId, key, string.Empty, defaultValue.ToString()), out bool value) ? value : defaultValue;
        }

        private static int ReadIntProfile(ASCOM.Utilities.Profile profile, string key, int defaultValue)
        {
            return int.TryParse(profile.GetValue(DriverProgId, key, string.Empty, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        private static uint ReadUIntProfile(ASCOM.Utilities.Profile profile, string key, uint defaultValue)
        {
            return uint.TryParse(profile.GetValue(DriverProgId, key, string.Empty, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value) ? value : defaultValue;
        }

        private static double ReadDoubleProfile(ASCOM.Utilities.Profile profile, string key, double defaultValue)
        {
            return double.TryParse(profile.GetValue(DriverProgId, key, string.Empty, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : defaultValue;
        }

        /// <summary>
        /// Accepts an enum name in any case first, then an integer that is a defined member.
        /// Anything else, including undefined numbers, yields the default.
        /// </summary>
        private static TEnum ReadEnumProfile<TEnum>(ASCOM.Utilities.Profile profile, string key, TEnum defaultValue) where TEnum : struct
        {
            string value = profile.GetValue(DriverProgId, key, string.Empty, defaultValue.ToString());
            if (Enum.TryParse(value, ignoreCase: true, out TEnum parsed))
            {
                return parsed;
            }

            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numeric) && Enum.IsDefined(typeof(TEnum), numeric)
                ? (TEnum)Enum.ToObject(typeof(TEnum), numeric)
                : defaultValue;
        }

        /// <summary>
        /// Opens a short-lived Profile per write under the Camera device type and DriverProgId, so
        /// each setter call persists by itself.
        /// </summary>
        private static void WriteProfileValue(string key, string value)
        {
            using (ASCOM.Utilities.Profile profile = new ASCOM.Utilities.Profile())
            {
                profile.DeviceType = "Camera";
                profile.WriteValue(DriverProgId, key, value);
            }
        }

        /// <summary>
        /// The saved value is "name:serial". Blank clears both fields. A value that does not split
        /// into exactly two parts leaves the previous name and serial unchanged.
        /// </summary>
        private static void ApplyDeviceProfileName(string deviceProfileName)
        {
            if (string.IsNullOrWhiteSpace(deviceProfileName))
            {
                ConnectedDeviceName = string.Empty;
                ConnectedDeviceSerialNo = string.Empty;
                return;
            }

            string[] parts = deviceProfileName.Split(':');
            if (parts.Length != 2)
            {
                return;
            }

            ConnectedDeviceName = parts[0];
            ConnectedDeviceSerialNo = parts[1];
        }

        /// <summary>
        /// Reads only the logging keys, so logging is active before the full profile read and
        /// device search. Any profile failure turns logging off rather than stopping the connect.
        /// </summary>
        private static void SetTraceState()
        {
            try
            {
                using (ASCOM.Utilities.Profile profile = new ASCOM.Utilities.Profile())
                {
                    profile.DeviceType = "Camera";
                    IsLogEnabled = ReadBoolProfile(profile, TraceStateProfileName, bool.Parse(TraceStateDefault));
                    LogLevel = ReadEnumProfile(profile, LogLevelProfileName, global::LANVENO.Server.Contracts.LanvenoLogLevel.Information);
                    TraceLogger.Enabled = IsLogEnabled;
                }
            }
            catch
            {
                IsLogEnabled = false;
                LogLevel = global::LANVENO.Server.Contracts.LanvenoLogLevel.Information;
                TraceLogger.Enabled = false;
            }
        }

        /// <summary>
        /// Produces the same "name:serial" form that ApplyDeviceProfileName splits.
        /// </summary>
        private static string FormatDevice(ElvoLor.FPRODEVICEINFO device)
        {
            return device.cFriendlyName + ":" + device.cSerialNo;
        }

        internal static void LogMessage(string identifier, string message)
        {
            TraceLogger.LogMessage(identifier, message);
        }
    }
}
