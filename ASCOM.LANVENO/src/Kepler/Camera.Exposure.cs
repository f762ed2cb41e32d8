/*
 * Runs the camera's exposure cycle and turns the device's raw readout into `FinalImageArray`.
 * `StartExposure` first calls `SetExposureParameters`, which checks the subframe and binning and
 * pushes shutter, frame type, exposure time, image area and binning through `WrapperPro`. It also
 * sizes `_buffer` and `FinalImageArray`. `StartFrameExposure` then starts a long-running task that
 * waits out the exposure, reads one frame or a stack into `_buffer`, stops the capture, restores
 * the shutter and downloads the pixels. `_areaUpdated` links the subframe setters to the next
 * parameter pass, and `_imageReady` and `CameraState` report progress. Cobalt devices take a
 * separate path for area, acquisition and unscrambling.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.ServiceModel;
using LANVENO.Server.Contracts;
using Camera = ASCOM.LANVENO.Kepler.Camera;
using Microsoft.Win32;
using System.Windows.Threading;
using ElvoLor;

namespace ASCOM.LANVENO.Kepler
{
    /// <summary>
    /// ASCOM Camera driver for LANVENOCamera
    /// </summary>
    public partial class Camera : InternalServerDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoProProfile, ILanvenoProAscomCamera, ILanvenoAscomCamera
    {
        public int StartY
        {
            get
            {
                CheckConnected(nameof(StartY));
                LogMessage(ToRetString(_cameraStartY), nameof(StartY), LanvenoLogLevel.Debug);
                return (int)_cameraStartY;
            }
            set
            {
                CheckConnected(nameof(StartY));
                // The clipped value is stored as `uint`. Only a real change sets `_areaUpdated`,
                // so writing the same `StartY` again does not force `SetImageArea` and
                // `ComputeFrameSize` to run on the next exposure.
                var n = (uint)ClipSize(value);
                if (_cameraStartY != n)
                {
                    _cameraStartY = n;
                    _areaUpdated  = true;
                }
                LogMessage(ToSetString(_cameraStartY), nameof(StartY), LanvenoLogLevel.Verbose);
            }
        }


        public short ReadoutMode
        {
            get { throw new PropertyNotImplementedException("ReadoutMode", false); }
            set { throw new PropertyNotImplementedException("ReadoutMode", true); }
        }


        public ArrayList ReadoutModes
        {
            get
            {
                throw new PropertyNotImplementedException("ReadoutModes", false);
            }
        }


        public string SensorName => DeviceName;


        public SensorType SensorType => _sensorType;


        public double SetCCDTemperature
        {
            // Returns the stored target, not a device reading, so it works while the cooler is off
            // or the camera is disconnected.
            get => _targetTemperature;
            set
            {
                // While the cooler is off the target is only range-checked and stored; CoolerOn
                // sends it when the cooler is turned on.
                if (!_coolerOn)
                {
                    LogMessage($"Cooler is OFF, skip SetTemperature = {value}", nameof(SetCCDTemperature), LanvenoLogLevel.Error);
                    // The range check runs even with the cooler off, so a value outside -60..60 is
                    // never stored for `CoolerOn` to send later.
                    CheckRange(-60, value, 60, nameof(SetCCDTemperature));
                    _targetTemperature = value;
                    return;
                }
                LogMessage(ToRetString(value), nameof(SetCCDTemperature), LanvenoLogLevel.Debug);

                // With the cooler on but no connection, the setter returns without storing the
                // value, unlike the cooler-off branch above.
                if (!IsConnected)
                {
                    return;
                }
                CheckCapability(CanSetCCDTemperature, nameof(SetCCDTemperature));
                CheckRange(-60, value, 60, nameof(SetCCDTemperature));
                CheckResult(WrapperPro.SetTemperature(_dev, value));
                LogMessage($"SetTemperature = {value}", nameof(SetCCDTemperature), LanvenoLogLevel.Verbose);

                // The target is stored only after the device call has gone through `CheckResult`,
                // so the getter keeps the old target until the device has been sent the new one.
                _targetTemperature = value;
            }
        }


        /// <summary>
        /// Sets the required exposure time and frame type for the next acquired frame.
        /// </summary>
        /// <param name="duration">Exposure time (sec)</param>
        /// <param name="isLight">Light frame flag. If false then this is a dark or a bias frame depending on the exposure duration</param>
        internal void SetExposureParameters(double duration, bool isLight)
        {
            if (isLight)
            {
                // The counter rises before the connection and range checks, so a light frame that
                // is then rejected is still counted.
                LightFramesCount++;
            }

            CheckConnected(nameof(SetExposureParameters));

            // IMPORTANT!  We must force StartExposure to be called before ImageReady can become true
            _imageReady = false;

            // Check the exposure time against the pre-defined camera limits
            if (isLight)
            {
                // Only light frames are range-checked, so a zero-second bias or a long dark passes
                // without a check here.
                if (duration > ExposureMax || duration < ExposureMin)
                {
                    LogError($"Incorrect exposure Duration {duration}", null, nameof(SetExposureParameters));
                    throw new InvalidValueException(
                        nameof(SetExposureParameters) + " Duration",
                        duration.ToString(CultureInfo.InvariantCulture),
                        string.Format(CultureInfo.InvariantCulture, "{0} to {1}", ExposureMin, ExposureMax));
                }
            }

            // Check BinX
            if (BinX > MaxBinX || BinX < 1)
            {
                LogError($"Incorrect BinX {BinX}", null, nameof(SetExposureParameters));
                throw new InvalidValueException(
                    nameof(SetExposureParameters) + " BinX",
                    BinX.ToString(CultureInfo.InvariantCulture),
                    $"1 to {MaxBinX}");
            }

            // Check BinY
            if (BinY > MaxBinY || BinY < 1)
            {
                LogError($"Incorrect BinY {BinY}", null, nameof(SetExposureParameters));
                throw new InvalidValueException(
                    nameof(SetExposureParameters) + " BinY",
                    BinY.ToString(CultureInfo.InvariantCulture),
                    $"1 to {MaxBinY}");
            }

            // Check StartX
            if (StartX < 0 || StartX * BinX >= CameraXSize)
            {
                LogError($"Incorrect Start X {StartX}", null, nameof(SetExposureParameters));
                throw new InvalidValueException(
                    nameof(SetExposureParameters) + " StartX",
                    StartX.ToString(CultureInfo.InvariantCulture),
                    $"0 to {CameraXSize / BinX}");
            }

            // Check StartY
            if (StartY < 0 || StartY * BinY >= CameraYSize)
            {
                LogError($"Incorrect Start Y {StartY}", null, nameof(SetExposureParameters));
                throw new InvalidValueException(
                    nameof(SetExposureParameters) + " StartY",
                    StartY.ToString(CultureInfo.InvariantCulture),
                    $"0 to {CameraYSize / BinY}");
            }
            // Start plus count, scaled by the bin, must fit in the sensor. With width 4096, `BinX`
            // 2 and `StartX` 100, `NumX` 1948 gives 2048*2 = 4096 and passes, while 1949 fails.
            if (_cameraNumX < 1 || (_cameraNumX + StartX) * BinX > CameraXSize)
            {
                LogError($"Incorrect Num X {_cameraNumX}", null, nameof(SetExposureParameters));
                throw new InvalidValueException(
                    nameof(SetExposureParameters) + " cameraNumX",
                    _cameraNumX.ToString(CultureInfo.InvariantCulture),
                    $"1 to {CameraXSize / BinX}");
            }
            if (_cameraNumY < 1 || (_cameraNumY + StartY) * BinY > CameraYSize)
            {
                LogError($"Incorrect Num Y {_cameraNumY}", null, nameof(SetExposureParameters));
                throw new InvalidValueException(
                    nameof(SetExposureParameters) + " cameraNumY",
                    _cameraNumY.ToString(CultureInfo.InvariantCulture),
                    $"1 to {CameraYSize / BinY}");
            }

            // The order matters. `SetExposureTime` reads `_currentFrameType` to decide whether a
            // zero duration stays zero, so `SetFrameType` must run first. `SetImageArea` relies on
            // `_areaUpdated`, which is cleared only at the end of this method.
            SetShutterState(isLight);
            SetFrameType(duration, isLight);
            SetExposureTime(duration);
            SetImageArea();

            // These values feed only the log line below. The height uses the padded acquisition
            // height that `SetImageArea` produced, not `NumY`.
            var realWidth  = _ccdWidth / (uint)_binX;
            var realHeight = _unbinnedAcqAreaH / _binY;

            var width  = _cameraNumX;
            var height = _cameraNumY;

            LogMessage($"Sizes: realWidth={width}, realHeight={height}, binWidth={realWidth}, binHeight={realHeight}", nameof(SetExposureParameters), LanvenoLogLevel.Verbose);

            var binChanged = false;
            // Binning is sent to the device only when it differs from the last value sent.
            // `binChanged` then forces the frame size to be recomputed below.
            if (_lastKnownBinX != _binX || _lastKnownBinY != _binY)
            {
                CheckResult(() => WrapperPro.SetBinning(_dev, (uint)_binX, (uint)_binY), $"Bin: X={_binX}, Y={_binY}");
                _lastKnownBinX = _binX;
                _lastKnownBinY = _binY;

                binChanged = true;
            }

            // The result array is NumX by NumY binned pixels. It is kept across exposures and
            // reallocated only when missing or when either dimension changes.
            if (FinalImageArray == null)
            {
                FinalImageArray = new int[width, height];
            }
            else if (FinalImageArray.GetLength(0) != width || FinalImageArray.GetLength(1) != height)
            {
                FinalImageArray = new int[width, height];
            }

            // The raw buffer size comes from the device. It is recomputed when the area or binning
            // changed or no size is known yet, and a negative return is clamped to 0. A stored 0
            // makes the next call ask again.
            if (_areaUpdated || _lastKnownBufferSize == 0 || binChanged)
            {
                _lastKnownBufferSize = (uint)Math.Max(0, WrapperPro.ComputeFrameSize(_dev));

                LogMessage($"{nameof(WrapperPro.ComputeFrameSize)}( {_cameraStartX}, {_cameraStartY}, {_cameraNumX}, {_cameraNumY}, bin=({_binX}, {_binY}) ) = {_lastKnownBufferSize}", nameof(SetExposureParameters), LanvenoLogLevel.Verbose);
            }

            // `_buffer` always ends up exactly `_lastKnownBufferSize` long, which
            // `AcquireSingleFrame` relies on when it compares the read size with `_buffer.Length`.
            if (_buffer == null || _buffer.Length != _lastKnownBufferSize)
            {
                _buffer = new byte[_lastKnownBufferSize];
            }

            // The start time is a round-trip ISO 8601 stamp in UTC with seven fractional digits;
            // `K` appends the UTC marker.
            _lastExposureStartTime = DateTime.UtcNow.ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffffffK", CultureInfo.InvariantCulture);

            // This is cleared only after every check and device call above has succeeded. If any
            // of them throws, the area is sent again on the next attempt.
            _areaUpdated = false;
        }

        private void SetShutterState(bool isLight)
        {
            LogMessage($"{nameof(AscomControlsShutter)} = {AscomControlsShutter}", nameof(SetShutterState), LanvenoLogLevel.Verbose);

            // The previous manual shutter state is saved so `FinalizeShutter` can put it back
            // after a dark or bias frame.
            _lastShutterState = _shutterOpen;
            
            if (AscomControlsShutter)
            {
                // When ASCOM drives the shutter, the server is told to open for light frames and
                // keep it shut otherwise. The local shutter is also closed for darks and biases.
                SendMessageToServer(c => c.SetShutterOpen(isLight), ServerCommand);

                if (!isLight)
                {
                    OpenShutter(false, true);
                    LogMessage("BIAS/DARK frame, closing the shutter", nameof(SetShutterState), LanvenoLogLevel.Verbose);
                }
                return;
            }

            // A dark or bias frame closes the manual shutter; FinalizeShutter opens it again.
            OpenShutter(_shutterOpen && isLight, true);
            LogMessage($"{nameof(OpenShutter)}({_shutterOpen})", nameof(SetShutterState), LanvenoLogLevel.Verbose);
        }

        internal void SetFrameType(double duration, bool isLight)
        {
            if (isLight)
            {
                // Light frames are always `Normal`. For other frames the duration picks the type:
                // 0 gives `Bias`, and 0.5 s gives `Dark`.
                _currentFrameType = FPRO_FRAME_TYPE.Normal;
            }
            else
            {
                _currentFrameType = duration > 0 ? FPRO_FRAME_TYPE.Dark : FPRO_FRAME_TYPE.Bias;
            }

            WrapperPro.SetFrameType(_dev, _currentFrameType);
        }

        private void SetImageArea()
        {
            // If no subframe or binning property changed since the last exposure, the device keeps
            // its previous area.
            if (!_areaUpdated)
            {
                return;
            }
            CheckCameraX();
            CheckCameraY();

            LogMessage($"StartX={StartX}, StartY={StartY}, NumX={NumX}, NumY={NumY}", nameof(SetImageArea), LanvenoLogLevel.Verbose);

            // The stored start and size are in binned pixels; the device area is given in unbinned
            // pixels. For example, `StartY` 3 with `BinY` 2 gives unbinned Y 6.
            _unbinnedAcqAreaX = (uint)_cameraStartX * (uint)_binX;
            _unbinnedAcqAreaY = (uint)_cameraStartY * (uint)_binY;
            _unbinnedAcqAreaW = (uint)_cameraNumX * (uint)_binX;
            _unbinnedAcqAreaH = (uint)_cameraNumY * (uint)_binY;

            _skipFirstRow = false;

            string sz;

            // Cobalt devices get the exact unbinned rectangle. Every other device reads full-width
            // rows and is cropped later.
            if (IsCobalt)
            {
                sz = $@"({_unbinnedAcqAreaX}, {_unbinnedAcqAreaY}, {_unbinnedAcqAreaW}, {_unbinnedAcqAreaH})";
                CheckResult(() => WrapperPro.SetImageArea(_dev, _unbinnedAcqAreaX, _unbinnedAcqAreaY, _unbinnedAcqAreaW, _unbinnedAcqAreaH), sz);
                LogMessage($@"{nameof(SetImageArea)} -> " + sz, nameof(SetImageArea), LanvenoLogLevel.Verbose);
                return;
            }

            // The row start must be even. An odd start is moved up one row and `_skipFirstRow`
            // records the extra row. For example, unbinned Y 3 becomes 2 with the skip flag set.
            if (_unbinnedAcqAreaY % 2 > 0)
            {
                _unbinnedAcqAreaY--;
                _skipFirstRow = true;
            }

            // The unbinned height is rounded up to even. For example, 5 becomes 6.
            if (_unbinnedAcqAreaH % 2 > 0)
            {
                _unbinnedAcqAreaH++;
            }

            // The binned row count must also be even. With `BinY` 2 and height 6, 6/2 = 3 is odd,
            // so one more binned row is added, giving 8.
            if (BinY > 1 && _unbinnedAcqAreaH / BinY % 2 > 0)
            {
                _unbinnedAcqAreaH += (uint)BinY;
            }

            if (DeviceType == FPRODEVICETYPE.GSENSE2020)
            {
                // GSENSE2020 heights are rounded up to a multiple of 8. For example, (10+7)>>3<<3
                // = 16.
                _unbinnedAcqAreaH = (_unbinnedAcqAreaH + 7) >> 3 << 3;
            }

            sz = $@"(0, {_unbinnedAcqAreaY}, {_ccdWidth}, {_unbinnedAcqAreaH})";
            // The X offset is 0 and the width is `_ccdWidth` here, so the horizontal subframe is
            // not sent to the device on this path.
            CheckResult(() => WrapperPro.SetImageArea(_dev, 0, (uint)_unbinnedAcqAreaY, _ccdWidth, _unbinnedAcqAreaH), sz);
            LogMessage($@"{nameof(SetImageArea)} -> size={sz}, skip: 1st row={_skipFirstRow}", nameof(SetImageArea), LanvenoLogLevel.Verbose);
        }

        /// <summary>
        /// Call WrapperPro.CaptureStart and start the frame acquisition task
        /// </summary>
        internal void StartFrameExposure()
        {
            LogMessage("started", nameof(StartFrameExposure), LanvenoLogLevel.Verbose);

            // Both flags are reset before the capture starts, so a client polling `ImageReady`
            // cannot see the previous frame as ready.
            _imageReady = false;
            _downloadingFrame = false;

            CameraState = CameraStates.cameraExposing;

            // Cobalt always captures one frame. Other devices capture `FramesToIntegrate` (at
            // least 1) when integrating, else 1, and `FastReadout` overrides this to 0 for
            // `CaptureStart`.
            var numFrames = 1;
            if (!IsCobalt)
            {
                numFrames = DoIntegrateFrames ? Math.Max(1, FramesToIntegrate) : 1;
                numFrames = FastReadout ? 0 : numFrames;
            }

            LogMessage(nameof(WrapperPro.CaptureStart), nameof(StartFrameExposure), LanvenoLogLevel.Verbose);
            CheckResult(() => WrapperPro.CaptureStart(_dev, numFrames), string.Empty);

            // This local clock time is what `WaitForFrame` measures the exposure against, so it is
            // taken right after `CaptureStart`.
            _exposureStartTime = DateTime.Now;

            // A new token source is made for each exposure. `WaitForFrame` polls it, and the
            // continuation sets it back to null.
            _cts = new CancellationTokenSource();
            Task.Factory.StartNew(() =>
            {
                var sw = Stopwatch.StartNew();
                // The width comes from the full sensor width because non-Cobalt reads whole rows.
                // The height uses the padded acquisition height from `SetImageArea`.
                var binWidth  = _ccdWidth / (uint)_binX;
                var binHeight = _unbinnedAcqAreaH / (uint)_binY;
                {
                    // A `numFrames` of 0 (fast readout) or 1, or any Cobalt device, takes the
                    // single-frame path. Larger counts are stacked.
                    var acquired = Prelude.Try(() => numFrames <= 1 || IsCobalt
                                         ? AcquireSingleFrame(binWidth, binHeight)
                                         : AcquireAndStackFrames(numFrames, binWidth, binHeight), nameof(StartFrameExposure));
                    // The capture is stopped and the shutter restored whether or not a frame came.
                    CheckResult(() => WrapperPro.CaptureStop(_dev), string.Empty);
                    FinalizeShutter();
                    // On a failed or cancelled acquisition the task ends here. The continuation
                    // still returns `CameraState` to idle with `_imageReady` false.
                    if (!acquired)
                    {
                        return;
                    }
                }

                LogMessage($@"Done, acquire image time = {sw.ElapsedMilliseconds*MinExposureResolution:0.000} s", nameof(StartFrameExposure), LanvenoLogLevel.Verbose);

                // `_downloadingFrame` guards the download so it runs at most once until the
                // continuation clears the flag.
                if (_downloadingFrame)
                {
                    return;
                }
                _downloadingFrame = true;

                UpdateLastExposureDuration();
                CameraState = CameraStates.cameraDownload;
                LogMessage($@"Last exposure time = {_lastExposureDuration:0.000} s", nameof(StartFrameExposure), LanvenoLogLevel.Verbose);
                
                // `ImageReady` becomes true only if the download reports success.
                _imageReady = DownloadFrame(numFrames, binWidth, binHeight);
                
                LogMessage($@"Frame download time = {_lastExposureDuration:0.000} s", nameof(StartFrameExposure), LanvenoLogLevel.Verbose);

            }, _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current).ContinueWith(_ =>
            {
                _downloadingFrame = false;
                CameraState       = CameraStates.cameraIdle;
                _cts              = null;
            }, _cts.Token, TaskContinuationOptions.None, TaskScheduler.Current);
        }

        private bool DownloadFrame(int numFrames, uint binWidth, uint binHeight)
        {
            // Uses the same branch rule as the acquisition step, so a stacked capture is always
            // paired with the stacked download.
            if (IsCobalt || numFrames <= 1)
            {
                return DownloadSingleFrame(binWidth, binHeight);
            }
            return DownloadStackedFrame();
        }

        public void StartExposure(double duration, bool isLight)
        {
            LogMessage(($@"Duration {duration}, Light {isLight}"), nameof(StartExposure), LanvenoLogLevel.Verbose);

            // Validation and all device setup run on the caller's thread, so a bad value throws
            // here before any capture starts. The method returns while the exposure task is still
            // running.
            SetExposureParameters(duration, isLight);

            // Start task
            StartFrameExposure();
        }

        internal void SetExposureTime(double exposureTimeSec)
        {
            // Only a bias frame may keep a zero or negative time. Any other frame is raised to
            // `MinExposureResolution`.
            if (_currentFrameType != FPRO_FRAME_TYPE.Bias && exposureTimeSec <= 0)
            {
                exposureTimeSec = MinExposureResolution;
            }

            // Both fields take the adjusted time, so later reads see the raised minimum rather
            // than the requested 0.
            _exposureDurationSec       = exposureTimeSec;
            _lastExposureDuration      = exposureTimeSec;
            
            // Converted to nanoseconds. For example, 2.5 s becomes 2,500,000,000.
            var exposure   = (long)(exposureTimeSec * 1e9);
            
            var frames     = DoIntegrateFrames ? Math.Max(1, FramesToIntegrate) : 1;
            var delay      = (double)FrameExposureDelay * 1e9;

            // When integrating, the total time is split evenly across the frames. For example, 2.5
            // s over 4 frames gives 625,000,000 ns each.
            if (frames > 1)
            {
                exposure /= frames;

                switch (DeviceType)
                {
                    case FPRODEVICETYPE.GSENSE400:
                        break;
                    case FPRODEVICETYPE.GSENSE2020:
                        break;
                    case FPRODEVICETYPE.DC230_42:
                        break;
                    case FPRODEVICETYPE.DC230_84:
                        break;
                    case FPRODEVICETYPE.DC4320:
                        break;
                    case FPRODEVICETYPE.GSENSE4040:
                        // On GSENSE4040 the per-frame delay pads each frame up to 5e7 ns. A 2e7 ns
                        // frame gets a 3e7 ns delay, and frames of 5e7 ns or longer get none.
                        delay = Math.Max(5e7-exposure, 0);
                        break;
                    default:
                        // Any device type not listed makes a multi-frame exposure throw.
                        // Single-frame exposures skip this switch.
                        throw new ArgumentOutOfRangeException();
                }
                    
            }
            
            CheckResult(() => WrapperPro.SetExposureTime(_dev, (ulong)exposure, (ulong)delay, false), $@"Exposure = {exposureTimeSec:0.####}s, delay = {delay*1e-9:0.####}s");
        }

        internal double GetGainValue(GainTable table)
        {
            // `LDR` reads `_lowGainIndex` from `LowGainTable`, and any other table reads the
            // high-gain pair. An index outside the table returns -1 instead of throwing.
            var idx = table == GainTable.LDR ? _lowGainIndex : _highGainIndex;
            var gainTable = table == GainTable.LDR ? LowGainTable : HighGainTable;
            return idx >= 0 && idx < gainTable.Length ? gainTable[idx].Gain : -1;
        }

        private void SetGainIndices()
        {
            SetCameraGain(GainTable.LDR,  _lowGainIndex);
            // Without HDR the HDR channel is set to the low-gain index as well, so both channels
            // share one gain.
            SetCameraGain(GainTable.HDR, IsHDR ? _highGainIndex : _lowGainIndex);
        }

        private void FinalizeShutter()
        {
            if (_hasShutter && !AscomControlsShutter)
            {
                // A manual shutter is changed only for dark and bias frames, so only those frames
                // restore the state `SetShutterState` saved.
                if (_currentFrameType == FPRO_FRAME_TYPE.Bias || _currentFrameType == FPRO_FRAME_TYPE.Dark)
                {
                    OpenShutter(_lastShutterState, true);
                    LogMessage("Manual shutter restored after BIAS/DARK frame", nameof(FinalizeShutter), LanvenoLogLevel.Verbose);
                }
            }

            if (AscomControlsShutter)
            {
                // When ASCOM drives the shutter, the server is told to close it after every frame,
                // light or not.
                SendMessageToServer(client => client.SetShutterOpen(false), ServerCommand);
            }
        }

        /// <summary>
        /// Wait for a frame to be exposed
        /// </summary>
        /// <returns>If false the wait was terminated by the user</returns>
        private bool WaitForFrame(double exposureSec)
        {
            // The wait is the exposure plus any frame delay, in milliseconds, plus a fixed readout
            // allowance on Cobalt that depends on `ModeIndex`. For example, 2 s with a 0.1 s delay
            // on a non-Cobalt camera gives 2100 ms.
            var waitTime = (int)(exposureSec * 1000);
            waitTime += FrameExposureDelay > 0 ? (int)(FrameExposureDelay * 1000) : 0;
            if (IsCobalt)
            {
                waitTime += ModeIndex == 0 ? 3500 : 11000;
            }
            while (true)
            {
                var timePassed = (int)(DateTime.Now - _exposureStartTime).TotalMilliseconds;
                // Cancellation is checked before the timeout, so a cancel that arrives at the
                // deadline still returns false.
                if (_cts.IsCancellationRequested)
                {
                    return false;
                }
                if (timePassed >= waitTime)
                {
                    break;
                }
                // The sleep grows with the elapsed time, from 0 ms at the start up to a 50 ms cap,
                // so polling is tight only in the first few milliseconds.
                Thread.Sleep(Math.Min(50, timePassed));
            }
            return true;
        }

        /// <summary>
        /// Acquire single image frame
        /// </summary>
        private bool AcquireSingleFrame(uint binWidth, uint binHeight)
        {
            if (!WaitForFrame(_exposureDurationSec))
            {
                return false;
            }

            // `GetVideoFrame` reads the raw frame into `_buffer`, limited to the size that
            // `SetExposureParameters` computed.
            var size = WrapperPro.GetVideoFrame(_dev, _buffer, _lastKnownBufferSize, 0);

            LogMessage($@"{nameof(WrapperPro.GetVideoFrame)}: res={size}, should be {_lastKnownBufferSize}, width={binWidth}, height={binHeight}", nameof(AcquireSingleFrame), LanvenoLogLevel.Verbose);

            // A zero read counts as no frame.
            if (size == 0)
            {
                return false;
            }

            // Only a read that fills the whole buffer counts as a frame, since the unpacking that
            // follows assumes that layout.
            if (_buffer.Length != size)
            {
                LogError($@"Reading frame: read size {size} is different from the size of the buffer {_buffer.Length}", null, nameof(AcquireSingleFrame));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ensure internal buffers are of the proper size and cleared
        /// </summary>
        /// <param name="size">Width * Height of the image buffers</param>
        private void CheckBuffers(uint size)
        {
            // Each buffer only grows, so its length can exceed `size` after a smaller subframe.
            // Later steps take `binWidth` and `binHeight` as explicit sizes.
            if (_lowGainBuffer == null  || size > _lowGainBuffer.Length)
            {
                _lowGainBuffer  = new float[size];
            }

            if (_highGainBuffer == null || size > _highGainBuffer.Length)
            {
                _highGainBuffer = new float[size];
            }

            if (_overflowMask == null   || size > _overflowMask.Length)
            {
                _overflowMask  = new byte[size];
            }

            // The whole length is cleared, not just `size` elements, so no data from an earlier,
            // larger frame remains.
            Array.Clear(_lowGainBuffer,  0, _lowGainBuffer.Length);
            Array.Clear(_highGainBuffer, 0, _highGainBuffer.Length);
            Array.Clear(_overflowMask,   0, _overflowMask.Length);
        }

        /// <summary>
        /// Download a single image to the internal camera array (FinalImageArray)
        /// </summary>
        private bool DownloadSingleFrame(uint binWidth, uint binHeight)
        {
            CreateMetaData(true);

            // When the metadata fails its check, the bytes it covers are logged as hex and the
            // frame is dropped, leaving `ImageReady` false.
            if (!_currentMetadata.IsValid)
            {
                var msg = string.Join(", ", _buffer.Take(_currentMetadata.MetadataLength).Select(x => x.ToString("X2")));
                LogError($"The current metadata is invalid: {msg}", null, nameof(DownloadSingleFrame));
                return false;
            }

            if (IsCobalt)
            {
                SaveLdrHdr(out var fileldr, out var filehdr);

                // The required rectangle is the binned subframe scaled back to unbinned pixels.
                // For example, `StartX` 10 with bin 2 becomes X 20.
                var rect = new LanvenoRect(_binX * (int)_cameraStartX, _binY * (int)_cameraStartY, _binX * (int)_cameraNumX, _binY * (int)_cameraNumY);
                LogMessage($"requiredRect:{rect.X}, {rect.Y}, {rect.W}, {rect.H}", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);

                WrapperPro.GetUnscrambledCobaltImageData(_buffer, _currentMetadata.MetadataLength, out var cobaltImage, out var width, out var height, _currentMetadata, rect, false, false);
                CopyCobaltImageData(cobaltImage, width, height, FinalImageArray, _currentMetadata, rect);
                LogMessage($@"W={binWidth}, H={binHeight}, IsHDR={IsHDR}, LDR[0,0]={FinalImageArray[0,0]}", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
            }
            else
            {
                CheckBuffers(binWidth * binHeight);

                // `pixelsDiff` stays 0 on every device here. Only GSENSE2020 passes pre- and
                // post-dummy pixel counts to the unpacker.
                var pixelsDiff   = 0;
                var preDummys    = 0;
                var postDummys   = 0;

                switch (DeviceType)
                {
                    case FPRODEVICETYPE.GSENSE400:
                    case FPRODEVICETYPE.GSENSE4040:
                        break;
                    case FPRODEVICETYPE.GSENSE2020:
                        
                        preDummys    = _preDummyPixels;
                        postDummys   = _postDummyPixels;
                        
                        break;
                    default:
                        // Any non-Cobalt device other than the three GSENSE types throws here,
                        // before anything is unpacked.
                        throw new ArgumentOutOfRangeException();
                }
                
                WrapperPro.UnpackVideoFrame(MetaDataSize, _buffer, _lowGainBuffer, _highGainBuffer, binWidth, binHeight, IsHDR, (uint)pixelsDiff, (uint)preDummys, (uint)postDummys);
                var hdrSuff = string.Empty;
                
                if (IsHDR)
                {
                    hdrSuff =  $@", HDR[0,0]={_highGainBuffer[0]:0.#}";
                }

                LogMessage($@"W={binWidth}, H={binHeight}, IsHDR={IsHDR}, LDR[0,0]={_lowGainBuffer[0]:0.#}{hdrSuff}", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);

                var expTimeSec = _exposureDurationSec;
                // For example, a metadata value of 100000 gives 1,026,000 µs and 1026 ms, or 2052
                // ms in HDR mode. The bias/dark correction below uses `_exposureDurationSec`
                // instead.
                var expTime    = _currentMetadata.ExposureTime * 10.26;
                var expTimeMs  = (int)((_currentMetadata.HDRMode ? expTime * 2 : expTime) / 1000); // Exposure time is counted in units of 10.26 microseconds
                
                LogMessage($@"HDRMode={_currentMetadata.HDRMode}, expTime={expTime}, expTimeMs={expTimeMs}", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
                
                SaveLdrHdr(out var fileldr, out var filehdr);

                if (IsHDR)
                {
                    // With HDR readout one channel is chosen. LDR and HDR each copy their own
                    // corrected buffer, and Merged combines both.
                    if (FramePassChannel == FinalDataType.LDR)
                    {
                        LogMessage($@"Copy LDR frame data", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
                        
                        if (DoBiasDarkCorrection)
                        {
                            ApplyBdfCorrection(_lowGainBuffer,  expTimeSec, true);
                        }
                        CopyFinalFrame(_lowGainBuffer, FinalImageArray);
                    }
                    else if (FinalDataType.HDR == FramePassChannel)
                    {
                        LogMessage($@"Copy HDR frame data", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);

                        if (DoBiasDarkCorrection)
                        {
                            ApplyBdfCorrection(_highGainBuffer, expTimeSec, false);
                        }
                        CopyFinalFrame(_highGainBuffer, FinalImageArray);
                    }
                    else if (FinalDataType.Merged == FramePassChannel)
                    {
                        var (ldrToHdrGainRatio, commonOffset, overflow,
                             lowDarkEstimation, highDarkEstimation,
                             isEstimation) = GetMergeScales(_exposureDurationSec, MergeCoefficientsType);

                        LogMessage($@"Merge: gainRatio={ldrToHdrGainRatio}, offset={commonOffset}, Overflow={overflow}", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
                        
                        // The overflow mask is built from the high-gain buffer before bias/dark
                        // correction changes its values.
                        GetOverflowMask(_highGainBuffer, overflow);
                        
                        if (DoBiasDarkCorrection)
                        {
                            ApplyBdfCorrection(_lowGainBuffer,  expTimeSec, true);
                            ApplyBdfCorrection(_highGainBuffer, expTimeSec, false);
                        }
                        
                        // The first low-gain pixel is saved for the log because the merge writes
                        // its result back into `_lowGainBuffer`, which is then copied as the
                        // merged frame.
                        var ldr0 = _lowGainBuffer[0];

                        double[] mergedScales;
                        string strMergeMethod;
                        // With estimated coefficients, NV data or the dialog pass 0 and the common
                        // offset, while ASCOM calibration passes the low and high dark estimates
                        // for this exposure time.
                        if (isEstimation)
                        {
                            switch (MergeCoefficientsType)
                            {
                                case MergeCoefficientsType.UseNvData:
                                case MergeCoefficientsType.UseDialog:
                                    mergedScales = ElvoLor.WrapperPro.MergeFrames(_lowGainBuffer, _highGainBuffer, _overflowMask, binWidth, binHeight, overflow, 0, commonOffset, ldrToHdrGainRatio);
                                    break;
                                case MergeCoefficientsType.UseAscomCalibration:
                                    LogMessage($@"Dark estimation for t={_exposureDurationSec}s: Low={lowDarkEstimation}, High={highDarkEstimation}", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
                                    mergedScales = ElvoLor.WrapperPro.MergeFrames(_lowGainBuffer, _highGainBuffer, _overflowMask, binWidth, binHeight, overflow, lowDarkEstimation, highDarkEstimation, ldrToHdrGainRatio);
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            strMergeMethod = MergeCoefficientsType.ToString();
                        }
                        else
                        {
                            // Without coefficients the merge is called with buffers and size only.
                            mergedScales   = ElvoLor.WrapperPro.MergeFrames(_lowGainBuffer, _highGainBuffer, _overflowMask, binWidth, binHeight);
                            strMergeMethod = "No coefficients";
                        }

                        // A null scale array is logged as an empty list.
                        var merged = mergedScales == null ? "" : string.Join(", ", mergedScales);
                        LogMessage($@"{strMergeMethod}: LDR[0,0]={ldr0:0.#}, HDR[0,0]={_highGainBuffer[0]:0.#}, MERGE[0,0]={_lowGainBuffer[0]:0.#}, scales={merged}", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
                        
                        if (FinalDataType.Merged == FramePassChannel)
                        {
                            LogMessage($@"Copy Merged frame data", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
                            CopyFinalFrame(_lowGainBuffer, FinalImageArray);
                        }

                        SaveMerged(fileldr, filehdr, FinalDataType.LDR);
                    }
                }
                else
                {
                    // Without HDR only the low-gain channel exists, so it is optionally corrected
                    // and copied.
                    LogMessage($@"Copy LDR frame data", nameof(DownloadSingleFrame), LanvenoLogLevel.Verbose);
                    
                    if (DoBiasDarkCorrection)
                    {
                        ApplyBdfCorrection(_lowGainBuffer, expTimeSec, true);
                    }
                    SaveLdrHdr(out filehdr, out fileldr);
                    CopyFinalFrame(_lowGainBuffer, FinalImageArray);
                }
            }

            // Reaching this point means the frame was copied into `FinalImageArray`, which sets
            // `ImageReady` true in `StartFrameExposure`.
            return true;
        }
    }
}
