/*
 * Implements the capability setup and most of the ASCOM ICameraV2 property surface for this camera
 * driver, on top of calls through WrapperPro to the connected device `_dev`. InitCapabilities
 * fills `_capList` from the device and derives several values from it: sensor size, black-level
 * maxima, pixel depth and binning limits. So it must run before ParsePixelDepth, ParseBinning, or
 * any property that reports those values. ReadDefaultsFromCamera and PrepareShutter then push gain
 * defaults, read black levels and probe the shutter. The region of interest (`_cameraStartX/Y`,
 * `_cameraNumX/Y`) is held in binned pixels, and every setter that changes it raises
 * `_areaUpdated`. The image, exposure-time and progress properties are gated by `_imageReady` and
 * CameraState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using ASCOM.DeviceInterface;
using LANVENO.Server.Contracts;
using ElvoLor;
using System.Runtime.InteropServices;

namespace ASCOM.LANVENO.Kepler
{
    public partial class Camera : InternalServerDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoAscomCamera, ILanvenoProAscomCamera
    {
        /// <summary>
        /// Applies the device's default camera mode and low/high gain indices, then caches the four
        /// black level and black sun values for the LDR and HDR channels. Cobalt devices skip both
        /// steps, so their cached gain indices and black values are left as they were.
        /// </summary>
        void ReadDefaultsFromCamera()
        {
            bool setGains = true, readBlacks = true;
            var (defaultMode, defaultLowGain, defaultHighGain) = GetDefaults();

            if (IsCobalt)
            {
                setGains = false;
                readBlacks = false;
            }

            // The gain step and the black-level step are wrapped in separate Prelude.Try calls,
            // and each checks its own flag first.
            Prelude.Try(() =>
            {
                if (!setGains) return;
                SetCameraModeIndex(defaultMode);
                _lowGainIndex = defaultLowGain;
                _highGainIndex = defaultHighGain;
                SetGainIndices();
            }, nameof(ReadDefaultsFromCamera));

            Prelude.Try(() =>
            {
                if (!readBlacks) return;
                WrapperPro.GetBlackLevel(_dev, FPROBLACKADJUSTCHAN.LDR, out _blackLevelLo);
                WrapperPro.GetBlackLevel(_dev, FPROBLACKADJUSTCHAN.HDR, out _blackLevelHi);
                WrapperPro.GetBlackSun(_dev, FPROBLACKADJUSTCHAN.LDR, out _blackSunLo);
                WrapperPro.GetBlackSun(_dev, FPROBLACKADJUSTCHAN.HDR, out _blackSunHi);
            }, nameof(ReadDefaultsFromCamera));
        }

        /// <summary>
        /// Probes the shutter under override by opening it, closing it, and pausing 200 ms around
        /// each step. If the probe raises an error, the onError handler clears `_hasShutter`, so
        /// HasShutter reports false from then on.
        /// </summary>
        void PrepareShutter()
        {
            WrapperPro.SetShutterOverride(_dev, true);
            // Logs the shutter state as it was before the open/close cycle below.
            LogMessage($"Shutter state = {_shutterOpen}", nameof(PrepareShutter), LanvenoLogLevel.Debug);
            Prelude.Try(() =>
            {
                Thread.Sleep(200);
                OpenShutter(true, true);
                Thread.Sleep(200);
                OpenShutter(false, true);
                Thread.Sleep(200);
            }, nameof(PrepareShutter), onError : _ => _hasShutter = false);

            // Whatever happened in the probe, the cached state is reset to closed and the override
            // is released, handing shutter control back to the camera.
            _shutterOpen = false;
            WrapperPro.SetShutterOverride(_dev, false);
        }

        public AscomDriver GetClientType() => AscomDriver.None;

        /// <summary>
        /// Fetches the device's capability list into `_capList`, indexed by FPROCAPS values.
        /// Returns true on success; on any exception it logs the error and returns false.
        /// </summary>
        bool GetCapabilities()
        {
            CheckConnected(nameof(GetCapabilities));

            try
            {
                // The length goes in as the number of FPROCAPS entries and is passed by ref to
                // GetCapsList. The array is allocated before the call, so if the call fails every
                // entry stays 0.
                uint capsLength = (uint)FPROCAPS.FPROCAP_NUM;
                _capList = new uint[capsLength];
                CheckResult(WrapperPro.GetCapsList(_dev, _capList, ref capsLength), "List", nameof(WrapperPro.GetCapsList));
                return true;
            }
            catch (Exception e)
            {
                LogError(e, nameof(GetCapabilities));
            }

            return false;
        }

        /// <summary>
        /// Builds the sensor description from the capability list plus per-model constants. It sets
        /// the pixel size in micrometres, preset gain indices for two models, and reference-pixel
        /// counts for the GSENSE6060 and Cobalt models. It then sets the full-frame size, the
        /// black-level maxima, the pixel depth and the binning. Every later read of `_capList` here
        /// uses whatever GetCapabilities left behind, even when that call returned false.
        /// </summary>
        void InitCapabilities()
        {
            Prelude.Try(GetCapabilities, nameof(InitCapabilities));

            switch (DeviceType)
            {
                case FPRODEVICETYPE.GSENSE400:
                    PixelSize = new LanvenoPixelSize(11, 11);
                    _lowGainIndex = 1;
                    _highGainIndex = 7;
                    break;

                case FPRODEVICETYPE.GSENSE2020:
                    PixelSize = new LanvenoPixelSize(6.5, 6.5);
                    break;

                case FPRODEVICETYPE.GSENSE4040:
                    PixelSize = new LanvenoPixelSize(9, 9);
                    _lowGainIndex = 14;
                    _highGainIndex = 57;
                    break;

                case FPRODEVICETYPE.GSENSE6060:
                    PixelSize = new LanvenoPixelSize(10, 10);
                    // Pre- and post-dummy pixel counts are both taken from the same
                    // row-reference-pixel capability entry.
                    _preDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    _postDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    break;

                case FPRODEVICETYPE.KODAK47051:
                    PixelSize = new LanvenoPixelSize(5.5, 5.5);
                    break;

                case FPRODEVICETYPE.KODAK29050:
                    PixelSize = new LanvenoPixelSize(5.5, 5.5);
                    break;

                // Cobalt
                case FPRODEVICETYPE.DC230_42:
                    PixelSize = new LanvenoPixelSize(15, 15);
                    _preDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    _postDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    break;

                case FPRODEVICETYPE.DC230_84:
                    PixelSize = new LanvenoPixelSize(15, 15);
                    _preDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    _postDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    break;

                case FPRODEVICETYPE.DC4320:
                    PixelSize = new LanvenoPixelSize(24, 24);
                    _preDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    _postDummyPixels = (int)_capList[(int)FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS];
                    break;
            }

            // Dumps every capability by enum name. Runs inside Prelude.Try because `_capList` may
            // not be filled.
            Prelude.Try(() =>
            {
                LogMessage("Capabilities:", nameof(InitCapabilities));
                for (int i = 0; i < (int)FPROCAPS.FPROCAP_NUM; i++)
                    LogMessage($"{((FPROCAPS)i)} = {_capList[i]}", nameof(InitCapabilities));
            }, nameof(InitCapabilities));

            // Starts with the region of interest covering the full sensor: NumX/NumY equal the
            // maximum pixel width and height, and the start offsets are left untouched.
            _cameraNumX = _ccdWidth = _capList[(int)FPROCAPS.FPROCAP_MAX_PIXEL_WIDTH];
            _cameraNumY = _ccdHeight = _capList[(int)FPROCAPS.FPROCAP_MAX_PIXEL_HEIGHT];

            MaxBlackLevel = _capList[(int)FPROCAPS.FPROCAP_BLACK_LEVEL_MAX];
            MaxBlackSun = _capList[(int)FPROCAPS.FPROCAP_BLACK_SUN_MAX];

            // These two must run after `_capList` is loaded, since both read their input from it.
            Prelude.Try(ParsePixelDepth, nameof(InitCapabilities));
            Prelude.Try(ParseBinning, nameof(InitCapabilities));
        }

        /// <summary>
        /// Reads the GPS state from the device and stores it in CurrentGPSState. Returns true only
        /// when the stored state changed.
        /// </summary>
        bool CheckGPS()
        {
            // A reading of DETECTED_NO_SAT_LOCK is promoted to DETECTED_INTERPOLATING unless the
            // previous state was NOT_DETECTED. For example, a receiver that had a state other than
            // NOT_DETECTED and then loses lock reports interpolating, while one just found with no
            // lock stays at no-lock.
            if (WrapperPro.GetGpsState(_dev, out var gpsState) == 0 &&
                gpsState == LanvenoGPSState.DETECTED_NO_SAT_LOCK && CurrentGPSState != LanvenoGPSState.NOT_DETECTED)
            {
                gpsState = LanvenoGPSState.DETECTED_INTERPOLATING;
            }

            bool changes = CurrentGPSState != gpsState;
            CurrentGPSState = gpsState;
            return changes;
        }

        /// <summary>
        /// Sets MaxPixelDepth to the highest depth from 1 to 12 whose bit is set in the
        /// pixel-bit-depth capability. Bit 0 stands for 1 bit and bit 11 for 12 bits. For example,
        /// caps 0x0880 has bits 7 and 11 set, giving depths 8 and 12, so MaxPixelDepth ends at 12.
        /// </summary>
        void ParsePixelDepth()
        {
            // Determine which of the pixel depths are supported by the camera and display what we can.
            uint checkFlag = 0x0001; // Test flag for pixel depth support.
            // If no bit is set, the loop changes nothing and MaxPixelDepth stays 1.
            MaxPixelDepth = 1; // Pixel depth of 1; all cameras support 1 bit.

            uint caps = _capList[(int)FPROCAPS.FPROCAP_PIXEL_BIT_DEPTHS];
            for (uint b = 1; b <= 12; ++b)  // Cycle through the range of interesting bit modes.
            {
                if ((caps & checkFlag) > 0) // which bit depths for this camera.
                {
                    if (b > MaxPixelDepth)
                        MaxPixelDepth = b;
                    LogMessage($"MaxPixelDepth = {MaxPixelDepth}", nameof(ParsePixelDepth));
                }

                checkFlag <<= 1; // Shift to next concern.
            }
        }

        /// <summary>
        /// Builds SupportedBinRatios and the maximum bins from the binning-table size capability.
        /// Every path leaves at least one ratio in the list, with BinRatio(0, 1, 1) as the
        /// fallback. Only GSENSE4040 takes its maximum bins from the table. Cobalt models are fixed
        /// at 2x2, and all other models keep 1x1 even when the table has entries.
        /// </summary>
        void ParseBinning()
        {
            _maxBinX = 1;
            _maxBinY = 1;
            var tablesSizeBytes = _capList[(int)FPROCAPS.FPROCAP_BINNING_TABLE_SIZE];

            // Determine binning modes supported.
            BinRatioCount = tablesSizeBytes / 2;
            SupportedBinRatios.Clear();

            if (BinRatioCount > 0)
            {
                // The list is replaced by the table read from the device. That read returns an
                // empty list on failure, which the next branch turns into the 1x1 fallback.
                SupportedBinRatios = GetBinningTable((int)tablesSizeBytes);

                if (SupportedBinRatios.Count == 0)
                {
                    BinRatioCount = 1;
                    SupportedBinRatios.Add(new BinRatio(0, 1, 1));
                    LogMessage("Binning = 1", nameof(ParseBinning));
                }
                else if (DeviceType == FPRODEVICETYPE.GSENSE4040)
                {
                    foreach (var bin in SupportedBinRatios)
                    {
                        _maxBinX = (short)Math.Max(_maxBinX, bin.HBin);
                        _maxBinY = (short)Math.Max(_maxBinY, bin.VBin);
                    }
                    LogMessage($"Binning = {String.Join(", ", SupportedBinRatios)}", nameof(ParseBinning));
                }
                else if (IsCobalt)
                {
                    _maxBinX = _maxBinY = 2;
                }
            }
            else
            {
                BinRatioCount = 1;
                SupportedBinRatios.Add(new BinRatio(0, 1, 1));
                LogMessage("Binning = 1", nameof(ParseBinning));
            }

            LogMessage($"MaxBinX = {_maxBinX}, MaxBinY = {_maxBinY}", nameof(ParseBinning));
        }

        /// <summary>
        /// Reads the binning table as a flat ushort array of (horizontal, vertical) pairs and
        /// numbers the pairs in order. For example, r = {1,1,2,2} yields BinRatio(0,1,1) and
        /// BinRatio(1,2,2). A nonzero error code, or an exception caught by Prelude.Try, returns
        /// the empty list rather than null.
        /// </summary>
        List<BinRatio> GetBinningTable(int tableSizeBytes)
        {
            var result = new List<BinRatio>();
            Prelude.Try(() =>
            {
                var errcode = WrapperPro.GetBinningTable(_dev, tableSizeBytes, out ushort[] r);
                if (errcode != 0)
                    return;

                LogMessage($"Binning table [{r.Length}] = ({String.Join(", ", r)})", nameof(GetBinningTable));
                for (int i = 0; i < r.Length; i += 2)
                    result.Add(new BinRatio(i / 2, r[i], r[i + 1]));
            }, nameof(GetBinningTable));

            return result;
        }

        /// <summary>
        /// Fetches the mode names through Prelude.Try.
        /// </summary>
        SenseMode[] GetModes() => Prelude.Try(GetModeNames, nameof(GetModes));

        /// <summary>
        /// Returns the gains of the given table as SensorGain(device index, value) pairs, in the
        /// order the device lists them. The current gain index is read first, but only to be logged
        /// in the check message. If either device call fails before the mapping step, the error is
        /// logged and an empty array is returned.
        /// </summary>
        private SensorGain[] GetGainTable(GainTable table)
        {
            var result = new List<SensorGain>();
            try
            {
                CheckResult(WrapperPro.GetGainIndex(_dev, table, out var current),
                    $"{table}, # = {current}", nameof(WrapperPro.GetGainIndex));

                CheckResult(WrapperPro.GetGainTable(_dev, table, out var refRows),
                    $"{table}, size = {refRows.Length}", nameof(WrapperPro.GetGainTable));

                result.AddRange(refRows.Select(gain => new SensorGain((int)gain.DeviceIndex, gain.Value)));

                LogMessage($"{table}, size = {refRows.Length}, items = ({String.Join(", ", refRows)})", nameof(GetGainTable));

            }
            catch (Exception e)
            {
                LogError($"{table}", e, nameof(GetGainTable));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Pulse guiding is always refused. This matches CanPulseGuide, which has no initializer.
        /// </summary>
        public void PulseGuide(GuideDirections direction, int duration)
        {
            LogMessage("Not implemented", nameof(PulseGuide));
            throw new MethodNotImplementedException("PulseGuide");
        }

        /// <summary>
        /// Aborts only while the state is cameraExposing. In cameraError it throws
        /// InvalidOperationException, and in any other state it just logs and returns without
        /// touching the device.
        /// </summary>
        public void AbortExposure()
        {
            CheckConnected(nameof(AbortExposure));

            switch (CameraState)
            {
                case CameraStates.cameraError: // Can't abort an error
                    LogError("Camera Error", null, nameof(AbortExposure));
                    throw new InvalidOperationException("AbortExposure not possible because of an error");

                case CameraStates.cameraExposing: // Abort an exposure
                    LogMessage($"Start aborting...", nameof(AbortExposure));

                    // The steps run in this order: set the download bypass flag, cancel the
                    // capture token, go idle, clear the ready flag, then call CaptureAbort. The
                    // camera therefore reads as idle with no image before the device abort is
                    // issued.
                    _downloadingFrame = true; // bypass download
                    _cts?.Cancel();
                    CameraState = CameraStates.cameraIdle;
                    UpdateLastExposureDuration();
                    _imageReady = false;
                    // CheckResult sees the CaptureAbort error code, so a device failure here
                    // surfaces after the state has already become idle.
                    CheckResult(() => WrapperPro.CaptureAbort(_dev));
                    LogMessage("Aborting done!", nameof(AbortExposure));
                    break;
                default:
                    LogMessage($"AbortExposure not possible because of the current state '{CameraState}'", nameof(AbortExposure));
                    break;
            }
        }

        void UpdateLastExposureDuration()
        {
        }

        /// <summary>
        /// Reports a zero Bayer offset. CheckCapability gates access on the sensor not being
        /// monochrome.
        /// </summary>
        public short BayerOffsetX
        {
            get
            {
                CheckConnected(nameof(BayerOffsetX));
                CheckCapability(_sensorType != SensorType.Monochrome, nameof(BayerOffsetX), false);

                LogMessage(ToRetString(0), nameof(BayerOffsetX), LanvenoLogLevel.Verbose);
                return 0;
            }
        }

        public short BayerOffsetY
        {
            get
            {
                CheckConnected(nameof(BayerOffsetY));
                CheckCapability(_sensorType != SensorType.Monochrome, nameof(BayerOffsetY), false);

                LogMessage(ToRetString(0), nameof(BayerOffsetY), LanvenoLogLevel.Verbose);
                return 0;
            }
        }

        public short BinX
        {
            get
            {
                CheckConnected(nameof(BinX));
                LogMessage(ToRetString(_binX), nameof(BinX), LanvenoLogLevel.Verbose);
                return _binX;
            }
            // X and Y share UpdateBinning; the Y setter below simply passes the axis references in
            // swapped order.
            set => UpdateBinning(value, ref _binX, ref _binY, ref _cameraStartX, ref _cameraNumX, ref _cameraStartY,
                    ref _cameraNumY, MaxBinX, "X");
        }

        public short BinY
        {
            get
            {
                CheckConnected(nameof(BinY));
                LogMessage(ToRetString(_binY), nameof(BinY), LanvenoLogLevel.Verbose);
                return _binY;
            }
            set => UpdateBinning(value, ref _binY, ref _binX, ref _cameraStartY, ref _cameraNumY, ref _cameraStartX,
                    ref _cameraNumX, MaxBinY, "Y");
        }

        /// <summary>
        /// Changes one axis's binning and rescales the region of interest so it covers the same
        /// unbinned sensor area. Start and size are stored in binned pixels. For example, with
        /// start 100, num 400 at bin 1, setting bin 2 gives start 50 and num 200. When asymmetric
        /// binning is off, the other axis is forced to the same value and rescaled the same way.
        /// </summary>
        void UpdateBinning(short value, ref short binning, ref short otherBinning, ref uint start, ref uint num,
            ref uint otherStart, ref uint otherNum, short maxBin, string type)
        {
            CheckConnected(nameof(UpdateBinning));
            CheckRange(1, value, maxBin, nameof(UpdateBinning));

            // Odd bins of 3 and above are rejected only when maxBin is at least 4 and
            // `_omitOddBins` is set. For example, with maxBin 4 the accepted values are 1, 2 and
            // 4.
            if (maxBin >= 4 && _omitOddBins && (value % 2) > 0 && (value >= 3))
            {
                LogError($"Odd bin value {value} is invalid", null, nameof(UpdateBinning));
                throw new InvalidValueException("Bin" + type, value.ToString("d2", CultureInfo.InvariantCulture), $"1 and even bin values between 2 and {maxBin}");
            }

            // An unchanged value returns here, after validation, without marking the area as
            // updated.
            if (binning == value)
                return;

            LogMessage($"Bin{type} = {value}", nameof(UpdateBinning), LanvenoLogLevel.Verbose);
            // The unbinned extents must be computed from the old binning before it is overwritten
            // below.
            long px = start * binning;
            uint nx = num * (uint)binning;
            uint py = otherStart * (uint)otherBinning;
            uint ny = otherNum * (uint)otherBinning;

            _areaUpdated = true;
            binning = value;

            if (!CanAsymmetricBin)
                otherBinning = value;

            // Integer division truncates. For example, start 101 at bin 1 becomes 50 at bin 2, and
            // going back to bin 1 gives 50, not 101.
            start = (uint)(px / binning);
            num = (uint)(nx / binning);
            otherStart = (uint)(py / otherBinning);
            otherNum = (uint)(ny / otherBinning);
        }

        /// <summary>
        /// When disconnected this returns the last cached value. When connected it refreshes the
        /// cache from LastTemperature first.
        /// </summary>
        public double CCDTemperature
        {
            get
            {
                if (!IsConnected)
                    return _temperature;

                _temperature = LastTemperature;
                LogMessage($"Temp={_temperature}", nameof(CCDTemperature), LanvenoLogLevel.Verbose);

                return _temperature;
            }
        }

        public int CameraXSize
        {
            get
            {
                CheckConnected(nameof(CameraXSize));
                LogMessage(ToRetString(_ccdWidth), nameof(CameraXSize), LanvenoLogLevel.Verbose);
                return (int)_ccdWidth;
            }
        }

        public int CameraYSize
        {
            get
            {
                CheckConnected(nameof(CameraYSize));
                LogMessage(ToRetString(_ccdHeight), nameof(CameraYSize), LanvenoLogLevel.Verbose);
                return (int)_ccdHeight;
            }
        }

        /// <summary>
        /// The setter is internal, so state changes come from the driver's own exposure logic, and
        /// AbortExposure writes it directly.
        /// </summary>
        public CameraStates CameraState { get; internal set; }

        public bool CanAbortExposure { get; } = true;

        /// <summary>
        /// No initializer, so this reads false unless assigned elsewhere in the class. While it is
        /// false, UpdateBinning keeps both axes equal.
        /// </summary>
        public bool CanAsymmetricBin { get; }

        public bool CanFastReadout { get; } = true;

        public bool CanGetCoolerPower { get; } = true;

        public bool CanPulseGuide { get; }

        public bool CanSetCCDTemperature { get; } = true;

        public bool CanStopExposure { get; } = true;

        public bool CoolerOn
        {
            get
            {
                CheckConnected(nameof(CoolerOn));
                CheckCapability(true, nameof(CoolerOn), false);
                return _coolerOn;
            }
            set
            {
                CheckConnected(nameof(CoolerOn));
                CheckCapability(true, nameof(CoolerOn), false);
                LogMessage(ToSetString(value), nameof(CoolerOn), LanvenoLogLevel.Debug);


                if (CanSetCCDTemperature && !value)
                {   // set cooler off case
                    _coolerOn = true;
                    SetCCDTemperature = 30;
                }

                _coolerOn = value;
                if (CanSetCCDTemperature && value)
                    SetCCDTemperature = _targetTemperature;

            }
        }

        /// <summary>
        /// Returns the cached `_coolerPower`, connected or not. It is only logged while connected.
        /// </summary>
        public double CoolerPower
        {
            get
            {
                if (!IsConnected)
                    return _coolerPower;
                LogMessage(ToRetString(_coolerPower), nameof(CoolerPower), LanvenoLogLevel.Verbose);
                return _coolerPower;
            }
        }

        public double ElectronsPerADU
        {
            get
            {
                LogMessage(ToRetString(ElectronsADU), nameof(ElectronsPerADU), LanvenoLogLevel.Verbose);
                return ElectronsADU;
            }
        }

        public double ExposureMax
        {
            get
            {
                CheckConnected(nameof(ExposureMax));
                LogMessage(ToRetString(MaxExposure), nameof(ExposureMax), LanvenoLogLevel.Verbose);
                return MaxExposure;
            }
        }

        public double ExposureMin
        {
            get
            {
                CheckConnected(nameof(ExposureMin));
                LogMessage(ToRetString(0), nameof(ExposureMin), LanvenoLogLevel.Verbose);
                return 0;
            }
        }

        public double ExposureResolution
        {
            get
            {
                CheckConnected(nameof(ExposureResolution));
                LogMessage(ToRetString(MinExposureResolution), nameof(ExposureResolution), LanvenoLogLevel.Verbose);
                return MinExposureResolution;
            }
        }

        public bool FastReadout
        {
            get
            {
                CheckConnected(nameof(FastReadout));
                CheckCapability(CanFastReadout, nameof(FastReadout), false);
                LogMessage(ToRetString(_fastReadout), nameof(FastReadout), LanvenoLogLevel.Verbose);
                return _fastReadout;
            }
            set
            {
                CheckConnected(nameof(FastReadout));
                CheckCapability(CanFastReadout, nameof(FastReadout), false);
                LogMessage(ToSetString(value), nameof(FastReadout), LanvenoLogLevel.Verbose);
                _fastReadout = value;
            }
        }

        public double FullWellCapacity
        {
            get
            {
                LogMessage(ToRetString(FullWell), nameof(FullWellCapacity), LanvenoLogLevel.Verbose);
                return FullWell;
            }
        }

        /// <summary>
        /// Reports the Index of the LowGainTable entry selected by `_lowGainIndex`. An index
        /// outside the table logs an error and returns 0 instead of throwing.
        /// </summary>
        public short Gain
        {
            get
            {
                if (_lowGainIndex < 0 || _lowGainIndex >= LowGainTable.Length)
                {
                    LogError($"bad gain gainIndex {_lowGainIndex}", null, nameof(Gain));
                    return 0;
                }

                var result = (short)LowGainTable[_lowGainIndex].Index;
                LogMessage($"gain = {result}", nameof(Gain), LanvenoLogLevel.Debug);
                return result;
            }

            set
            {
                LogMessage($"Not implemented for gain={value}", nameof(Gain), LanvenoLogLevel.Debug);
            }
        }

        /// <summary>
        /// Uses the Index of the table's last entry as the maximum, or 0 when the table is empty.
        /// GainMin below takes the first entry the same way.
        /// </summary>
        public short GainMax
        {
            get
            {
                var value = LowGainTable.LastOrDefault();
                LogMessage($"gain = {value?.Index}", nameof(GainMax), LanvenoLogLevel.Verbose);
                return value == null ? (short)0 : (short)value.Index;
            }
        }

        public short GainMin
        {
            get
            {
                var value = LowGainTable.FirstOrDefault();
                LogMessage($"gain = {value?.Index}", nameof(GainMin), LanvenoLogLevel.Verbose);
                return value == null ? (short)0 : (short)value.Index;
            }
        }

        public System.Collections.ArrayList Gains
        {
            get => throw new PropertyNotImplementedException("The Gains property is not implemented");

        }

        public bool HasShutter
        {
            get
            {
                CheckConnected(nameof(HasShutter));
                LogMessage(ToRetString(_hasShutter), nameof(HasShutter), LanvenoLogLevel.Verbose);
                return _hasShutter;
            }
        }

        /// <summary>
        /// Returns 0.0 rather than the cached base temperature when disconnected.
        /// </summary>
        public double HeatSinkTemperature
        {
            get
            {
                if (!IsConnected)
                    return 0.0;
                LogMessage(ToRetString(_baseTemperature), nameof(HeatSinkTemperature), LanvenoLogLevel.Verbose);
                return _baseTemperature;
            }
        }

        /// <summary>
        /// Both image properties throw InvalidOperationException until `_imageReady` is set, and
        /// AbortExposure clears that flag again.
        /// </summary>
        public object ImageArray
        {
            get
            {
                CheckConnected(nameof(ImageArray));

                if (!_imageReady)
                {
                    LogMessage(
                        "Throwing InvalidOperationException because of a call to ImageArray before the first image has been taken!",
                        nameof(ImageArray), LanvenoLogLevel.Debug);
                    throw new InvalidOperationException("Call to ImageArray before the first image has been taken!");
                }
                LogMessage("get", nameof(ImageArray), LanvenoLogLevel.Verbose);
                return FinalImageArray;
            }
        }

        public object ImageArrayVariant
        {
            get
            {
                CheckConnected(nameof(ImageArrayVariant));

                if (!_imageReady)
                {
                    LogMessage(
                        "Throwing InvalidOperationException because of a call to ImageArrayVariant before the first image has been taken!",
                        nameof(ImageArrayVariant), LanvenoLogLevel.Debug);
                    throw new InvalidOperationException("Call to ImageArrayVariant before the first image has been taken!");
                }

                // The first dimension holds columns, the second rows. Every call allocates a fresh
                // object[,] of boxed copies, which is O(width × height) per read.
                var cols = FinalImageArray.GetLength(0);
                var rows = FinalImageArray.GetLength(1);
                _imageArrayVariant = new object[cols, rows];

                for (int row = 0; row < rows; row++)
                    for (int col = 0; col < cols; col++)
                        _imageArrayVariant[col, row] = FinalImageArray[col, row];

                return _imageArrayVariant;
            }
        }

        public bool ImageReady
        {
            get
            {
                CheckConnected(nameof(ImageReady));
                LogMessage(_imageReady.ToString(), nameof(ImageReady), LanvenoLogLevel.Verbose);
                return _imageReady;
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                LogMessage("Not implemented", nameof(IsPulseGuiding), LanvenoLogLevel.Debug);
                throw new PropertyNotImplementedException(nameof(IsPulseGuiding), false);
            }
        }

        /// <summary>
        /// This and LastExposureStartTime share the `_imageReady` gate, so they fail with
        /// InvalidOperationException until a finished exposure sets it.
        /// </summary>
        public double LastExposureDuration
        {
            get
            {
                CheckConnected(nameof(LastExposureDuration));

                if (!_imageReady)
                {
                    LogError("Throwing InvalidOperationException because of a call to LastExposureDuration before the first image has been taken!", null, nameof(LastExposureDuration));
                    throw new InvalidOperationException("Call to LastExposureDuration before the first image has been taken!");
                }

                LogMessage(_lastExposureDuration.ToString(CultureInfo.InvariantCulture), nameof(LastExposureDuration), LanvenoLogLevel.Verbose);
                return _lastExposureDuration;
            }
        }

        public string LastExposureStartTime
        {
            get
            {
                CheckConnected(nameof(LastExposureStartTime));

                if (!_imageReady)
                {
                    LogError("Throwing InvalidOperationException because of a call to LastExposureStartTime before the first image has been taken!", null, nameof(LastExposureStartTime));
                    throw new InvalidOperationException("Call to LastExposureStartTime before the first image has been taken!");
                }

                LogMessage(_lastExposureStartTime.ToString(CultureInfo.InvariantCulture), nameof(LastExposureStartTime), LanvenoLogLevel.Verbose);
                return _lastExposureStartTime;
            }
        }

        /// <summary>
        /// A fixed 4095, the largest 12-bit value, not derived from MaxPixelDepth or the capability
        /// list.
        /// </summary>
        public int MaxADU
        {
            get
            {
                CheckConnected(nameof(MaxADU));
                LogMessage(ToRetString(4095), nameof(MaxADU), LanvenoLogLevel.Verbose);
                return 4095;
            }
        }

        /// <summary>
        /// Reflects the limits set by ParseBinning and is passed as maxBin to UpdateBinning for
        /// range checks.
        /// </summary>
        public short MaxBinX
        {
            get
            {
                CheckConnected(nameof(MaxBinX));
                LogMessage(ToRetString(_maxBinX), nameof(MaxBinX), LanvenoLogLevel.Verbose);
                return _maxBinX;
            }
        }

        public short MaxBinY
        {
            get
            {
                CheckConnected(nameof(MaxBinY));
                LogMessage(ToRetString(_maxBinY), nameof(MaxBinY), LanvenoLogLevel.Verbose);
                return _maxBinY;
            }
        }

        /// <summary>
        /// NumX and NumY are in binned pixels. Their setters store the value without a connection
        /// check and raise `_areaUpdated` only when it actually differs.
        /// </summary>
        public int NumX
        {
            get
            {
                var retval = (int)_cameraNumX;
                LogMessage(ToRetString(retval), nameof(NumX), LanvenoLogLevel.Verbose);
                return retval;
            }

            set
            {
                if (_cameraNumX != value)
                {
                    _cameraNumX = (uint)value;
                    _areaUpdated = true;
                }
                LogMessage(ToSetString(value), nameof(NumX), LanvenoLogLevel.Debug);
            }
        }

        public int NumY
        {
            get
            {
                var retval = (int)_cameraNumY;
                LogMessage(ToRetString(retval), nameof(NumY), LanvenoLogLevel.Verbose);
                return retval;
            }

            set
            {
                if (_cameraNumY != value)
                {
                    _cameraNumY = (uint)value;
                    _areaUpdated = true;
                }

                LogMessage(ToSetString(value), nameof(NumY), LanvenoLogLevel.Debug);
            }
        }

        /// <summary>
        /// Cobalt models are excluded from gain and black-level setup in ReadDefaultsFromCamera.
        /// ParseBinning gives them a fixed 2x2 maximum, and CheckCameraX/Y do not reset their
        /// region of interest.
        /// </summary>
        internal bool IsCobalt => DeviceType == FPRODEVICETYPE.DC4320 || DeviceType == FPRODEVICETYPE.DC230_42 || DeviceType == FPRODEVICETYPE.DC230_84;

        /// <summary>
        /// Progress is elapsed time since `_exposureStartTime` as a percentage of
        /// `_exposureDurationSec`, truncated to short. For example, 5 s into a 20 s exposure gives
        /// 25. When idle it is 100 if an image is ready, otherwise 0. Any other state, such as
        /// cameraError, throws.
        /// </summary>
        public short PercentCompleted
        {
            get
            {
                CheckConnected(nameof(PercentCompleted));

                switch (CameraState)
                {
                    case CameraStates.cameraWaiting:
                    case CameraStates.cameraExposing:
                    case CameraStates.cameraReading:
                    case CameraStates.cameraDownload:
                        var time = (short)((DateTime.Now - _exposureStartTime).TotalSeconds / _exposureDurationSec * 100.0);
                        LogMessage($"state {CameraState}, get {time}", nameof(PercentCompleted), LanvenoLogLevel.Verbose);
                        return time;

                    case CameraStates.cameraIdle:
                        var result = (short)(_imageReady ? 100 : 0);
                        LogMessage($"ImageReady {result}", nameof(PercentCompleted), LanvenoLogLevel.Verbose);
                        return result;

                    default:
                        LogError($"state {CameraState}, invalid", null, nameof(PercentCompleted));
                        throw new InvalidOperationException("get PercentCompleted is not valid if the camera is not active");
                }
            }
        }

        /// <summary>
        /// The sensor's own pixel size at any binning: 9 micrometre pixels report 9 at bin 2 too.
        /// </summary>
        public double PixelSizeX => PixelSize.W;

        /// <summary>
        /// Like PixelSizeX, this is the sensor's native pixel height and does not change with
        /// binning.
        /// </summary>
        public double PixelSizeY => PixelSize.H;

        /// <summary>
        /// Checks that the X region fits the sensor in unbinned pixels, binX × (start + num) ≤
        /// width, and otherwise resets it to the full binned width. For example, width 4096, bin 2,
        /// start 1000, num 1500 gives 5000 &gt; 4096, so start becomes 0 and num 2048. A width of 0
        /// means the size is unknown, and the check is skipped.
        /// </summary>
        void CheckCameraX()
        {
            if (_ccdWidth <= 0 || (_binX * (_cameraStartX + _cameraNumX)) <= _ccdWidth)
                return;

            // If the camera is a cobalt the enumerated dimensions may not be reflect the actual size
            // of the pixel matrix. The imaging area starts outside the calibration matrix. 
            // The W returned refers to the calibration matrix.
            if (IsCobalt)
                return;

            // We can only adjust the x offset for non-virtual cameras.
            _cameraStartX = 0;
            _cameraNumX = (uint)(_ccdWidth / _binX);
            _areaUpdated = true;
        }

        /// <summary>
        /// Same fit check and reset as CheckCameraX, applied to the Y axis with `_ccdHeight` and
        /// `_binY`.
        /// </summary>
        void CheckCameraY()
        {
            if (_ccdHeight <= 0 || (_binY * (_cameraStartY + _cameraNumY)) <= _ccdHeight)
                return;

            // If the camera is a cobalt the enumerated dimensions may not be reflect the actual size
            // of the pixel matrix. The imaging area starts outside the calibration matrix. 
            // The H returned refers to the calibration matrix.
            if (IsCobalt)
                return;

            // We can only adjust the y offset for non-virtual cameras.
            _cameraStartY = 0;
            _cameraNumY = (uint)(_ccdHeight / _binY);
            _areaUpdated = true;
        }

        /// <summary>
        /// StartX is in binned pixels like NumX.
        /// </summary>
        public int StartX
        {
            get
            {
                CheckConnected(nameof(StartX));
                LogMessage(ToRetString(_cameraStartX), nameof(StartX), LanvenoLogLevel.Verbose);
                return (int)_cameraStartX;
            }

            set
            {
                CheckConnected(nameof(StartX));
                // The requested start goes through ClipSize before it is compared, and
                // `_areaUpdated` is raised only when the clipped value differs from the current
                // one.
                uint val = (uint)ClipSize(value);
                if (val != _cameraStartX)
                {
                    _cameraStartX = val;
                    _areaUpdated = true;
                }

                LogMessage(ToSetString(value), nameof(StartX), LanvenoLogLevel.Debug);
            }
        }
    }
}
