/*
 * Builds master bias, dark and flat calibration frames for an HDR camera and keeps the camera's
 * list of masters and its bias/dark correction settings in step with the tab. The Acquire command
 * starts AcquireMasterFrames on a long-running task. That method saves the camera settings, calls
 * PrepareCollectFrame once, then calls CollectSingleFrame per frame. Each frame is unpacked into
 * the low and high gain buffers and summed into float masters, which are averaged and written as
 * two FITS files. The frame and master buffers are shared fields reused across runs, and the
 * cancellation source doubles as the "run in progress" flag.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using FitsUtilities;
using LANVENO.Server.Contracts;
using ElvoLor;
using static ASCOM.LANVENO.Camera.LocalServer.Kepler.Prelude;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    public class BdfViewModel : TabViewModelBase
    {
        #region members

        private const string StrAcquire = "Acquire";
        private const string StrCancel = "Cancel";

        /// <summary>
        /// Which calibration kind the next run builds: it sets the file prefix, whether the
        /// exposure is forced to zero and whether the shutter is opened.
        /// </summary>
        private BiasDarkFlatType _biasDarkFlatType;
        private int _numberOfFrames;
        private bool _canSetExposure;
        private double _frameExposure;
        private double _acquisitionProgress;

        /// <summary>
        /// Non-null only while a run is active, so the Acquire command either starts a run or
        /// cancels the current one.
        /// </summary>
        private CancellationTokenSource _acquisitionCancelToken;

        /// <summary>
        /// Byte size of one raw frame as reported by WrapperPro for the current settings; _buffer
        /// is reallocated whenever this changes.
        /// </summary>
        private int _frameSize;
        private byte[] _buffer;
        /// <summary>
        /// Per-pixel low and high gain values unpacked from _buffer, overwritten by every captured
        /// frame.
        /// </summary>
        private ushort[] _lgBuffer;
        private ushort[] _hgBuffer;

        /// <summary>
        /// Float sums of all frames, later divided by the frame count; float holds sums past the
        /// ushort range, e.g. three frames of 60000 give 180000.
        /// </summary>
        private float[] _lgMaster;
        private float[] _hgMaster;

        private string _masterAcquisitionInfo;
        private string _acquireButtonText;
        private int _selectedMasterFrameIndex;
        private bool _applyBdfCorrection;

        /// <summary>
        /// When true, the camera writes each raw frame as a low/high FITS pair, and these files are
        /// deleted again after the run.
        /// </summary>
        private bool SaveCalibrationFrames { get; set; }

        private bool _deleteFileOnRemove;

        /// <summary>
        /// Mirrors the camera's DarkPedestal and is copied to it by UpdateToCamera.
        /// </summary>
        private int _pedestal;

        #endregion

        #region Commands

        /// <summary>
        /// Statistics of each frame in the current run, cleared when a new run starts.
        /// </summary>
        public ObservableCollection<KeplerFrameStatistics> FramesStats { get; } =
            new ObservableCollection<KeplerFrameStatistics>();

        /// <summary>
        /// Bound copy of the camera's BdfMasterFiles, changed only on the UI thread.
        /// </summary>
        public ObservableCollection<KeplerMasterFrameItem> MasterFrames { get; } = new ObservableCollection<KeplerMasterFrameItem>();

        public BiasDarkFlatType BiasDarkFlat
        {
            get { return _biasDarkFlatType; }
            set
            {
                SetProperty(ref _biasDarkFlatType, value);
                // Runs after the store so CanSetExposure follows the newly chosen kind.
                UpdateBdfType();
            }
        }

        public bool DeleteFileOnRemove
        {
            get { return _deleteFileOnRemove; }
            set { SetProperty(ref _deleteFileOnRemove, value); }
        }

        public bool ApplyBdfCorrection
        {
            get { return _applyBdfCorrection;}
            set { SetProperty(ref _applyBdfCorrection, value); }
        }

        public bool CanSetExposure
        {
            get { return _canSetExposure; }
            set { SetProperty(ref _canSetExposure, value); }
        }

        public int NumberOfFrames
        {
            get { return _numberOfFrames; }
            set { SetProperty(ref _numberOfFrames, value); }
        }

        public double FrameExposure
        {
            get { return _frameExposure; }
            set { SetProperty(ref _frameExposure, value); }
        }

        public double AcquisitionProgress
        {
            get { return _acquisitionProgress; }
            set { SetProperty(ref _acquisitionProgress, value); }
        }

        public string MasterAcquisitionInfo
        {
            get { return _masterAcquisitionInfo; }
            set { SetProperty(ref _masterAcquisitionInfo, value); }
        }

        public string AcquireButtonText
        {
            get { return _acquireButtonText; }
            set { SetProperty(ref _acquireButtonText, value); }
        }

        public int Pedestal
        {
            get { return _pedestal; }
            set { SetProperty(ref _pedestal, value); }
        }

        /// <summary>
        /// -1 means no selection; RemoveMasterFrameCanExecute rejects it and any index past the end
        /// of BdfMasterFiles.
        /// </summary>
        public int SelectedMasterFrameIndex
        {
            get { return _selectedMasterFrameIndex; }
            set { SetProperty(ref _selectedMasterFrameIndex, value); }
        }

        public ICommand AcquireMaster { get; }
        public ICommand AddMasterFrame { get; }
        public ICommand RemoveMasterFrame { get; }

        #endregion

        #region Init

        [Obsolete("Design time only")]
        public BdfViewModel() : base(null, null)
        {
            _biasDarkFlatType = BiasDarkFlatType.Bias;
            _numberOfFrames = 3;
        }

        public BdfViewModel(KeplerCamera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera, parentModel)
        {
            _biasDarkFlatType = BiasDarkFlatType.Bias;
            _numberOfFrames = 3;
            // Set through the property, unlike the two fields above, so a bound view sees the
            // initial exposure.
            FrameExposure = 1.0;
            AcquireButtonText = StrAcquire;
            AcquireMaster = new RelayCommand(
                canExecute: AcquireMasterCommandCanExecute,
                execute: AcquireMasterCommandExecute);
            AddMasterFrame = new RelayCommand(
                canExecute: AddMasterFrameCommandCanExecute,
                execute: AddMasterFrameCommandExecute);
            RemoveMasterFrame = new RelayCommand(
                canExecute: RemoveMasterFrameCanExecute,
                execute: RemoveMasterFrameCommandExecute);
        }

        private bool AddMasterFrameCommandCanExecute()
        {
            // Add only rewrites the stored masters info; it is enabled whenever the camera has a
            // master list.
            return CurrentCamera?.BdfMasterFiles != null;
        }

        private bool RemoveMasterFrameCanExecute()
        {
            return SelectedMasterFrameIndex >= 0 && CurrentCamera?.BdfMasterFiles != null && SelectedMasterFrameIndex < CurrentCamera.BdfMasterFiles.Count;
        }

        private void AddMasterFrameCommandExecute()
        {
            CurrentCamera.WriteMastersInfo();
        }

        private void RemoveMasterFrameCommandExecute()
        {
            // The index is checked against BdfMasterFiles by RemoveMasterFrameCanExecute, so it is
            // valid here.
            KeplerMasterFrameItem toRemove = CurrentCamera.BdfMasterFiles[SelectedMasterFrameIndex];
            RemoveMaster(toRemove);
            // The selected item is gone, so the selection is cleared before the list is saved.
            SelectedMasterFrameIndex = -1;
            CurrentCamera.WriteMastersInfo();
        }

        #endregion

        public override void UpdateFromCamera()
        {
            // get the camera settings
            ApplyBdfCorrection = CurrentCamera.DoBiasDarkCorrection;
            Pedestal = CurrentCamera.DarkPedestal;

            // update current masters list
            Ext.OnUiThread(() =>
            {
                Try(() =>
                {
                    MasterFrames.Clear();
                    foreach (var master in CurrentCamera.BdfMasterFiles)
                    {
                        MasterFrames.Add(master);
                    }
                }, nameof(UpdateFromCamera));
            });
        }

        public override void UpdateToCamera()
        {
            CurrentCamera.DoBiasDarkCorrection = ApplyBdfCorrection;
            CurrentCamera.DarkPedestal = Pedestal;
        }

        #region command logic

        /// <summary>
        /// Bias frames always use zero exposure (see AcquireMasterFrames), so only Dark and Flat
        /// let the user edit it.
        /// </summary>
        private void UpdateBdfType()
        {
            switch (BiasDarkFlat)
            {
                case BiasDarkFlatType.Bias:
                    CanSetExposure = false;
                    break;
                case BiasDarkFlatType.Dark:
                case BiasDarkFlatType.Flat:
                    CanSetExposure = true;
                    break;
            }
        }

        private bool AcquireMasterCommandCanExecute()
        {
            switch (BiasDarkFlat)
            {
                case BiasDarkFlatType.Bias:
                case BiasDarkFlatType.Flat:
                case BiasDarkFlatType.Dark:
                    // Bias, Dark and Flat enable acquisition, only on a connected HDR camera. A
                    // zero exposure is accepted.
                    return CurrentCamera?.Connected == true && CurrentCamera.IsHDR && NumberOfFrames > 0 && FrameExposure >= 0;
                default:
                    return false;
            }
        }
        private void AcquireMasterCommandExecute()
        {
            // A second press while a run is active only asks it to stop; the continuation then
            // resets the tab.
            if (_acquisitionCancelToken != null)
            {
                _acquisitionCancelToken.Cancel();
            }
            else
            {
                Try(() =>
                {
                    Ext.OnUiThread(() =>
                    {
                        FramesStats.Clear();
                    });
                }, nameof(AcquireMasterCommandExecute));
                // The source is stored before the task starts because AcquireMasterFrames reads
                // its token from the field.
                _acquisitionCancelToken = new CancellationTokenSource();
                // LongRunning gives the blocking capture loop its own thread. If the token is
                // cancelled before the task starts, the body is skipped but the continuation still
                // runs.
                Task.Factory.StartNew(AcquireMasterFrames, _acquisitionCancelToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current)
                    .ContinueWith(task =>
                    {
                        // Runs however the task ended. Clearing the source makes the next press
                        // start a new run and not cancel.
                        _acquisitionCancelToken = null;
                        AcquisitionProgress = 0;
                        MasterAcquisitionInfo = string.Empty;
                        AcquireButtonText = StrAcquire;
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Current);
            }
        }

        private void AcquireMasterFrames()
        {
            // Asks WPF to requery CanExecute now that a run is starting.
            CommandManager.InvalidateRequerySuggested();

            // The token is copied locally because the continuation sets the field to null when the
            // run ends.
            CancellationToken ct = _acquisitionCancelToken.Token;

            var camera = CurrentCamera;

            AcquireButtonText = StrCancel;
            AcquisitionProgress = 0;
            MasterAcquisitionInfo = string.Empty;

            // save control settings
            var oldScaleX16 = camera.ScaleX16;
            var oldShutter = camera.AscomControlsShutter;

            var startX = camera.StartX;
            var startY = camera.StartY;
            var sizeX = camera.NumX;
            var sizeY = camera.NumY;
            var oldBinX = camera.BinX;
            var oldBinY = camera.BinY;

            var saveHdr = camera.IsSaveHdr;
            var saveLdr = camera.IsSaveLdr;
            var saveMerged = camera.IsSaveMerged;
            var oldDoIntegrate = camera.DoIntegrateFrames;
            var oldFramesToIntegrate = camera.FramesToIntegrate;

            // Defaults for Flat; only Flat sets light, which is passed to OpenShutter and
            // SetExposureParameters.
            string calFrameName = "FLAT";
            bool light = false;
            int nframes = NumberOfFrames;
            double exposure = FrameExposure;

            switch (BiasDarkFlat)
            {
                case BiasDarkFlatType.Bias:
                    calFrameName = "BIAS";
                    // Bias ignores FrameExposure and always captures at 0 s.
                    exposure = 0;
                    break;
                case BiasDarkFlatType.Dark:
                    calFrameName = "DARK";
                    break;
                case BiasDarkFlatType.Flat:
                    light = true;
                    break;
            }

            // keeping track of the saved raw calibration frames
            var rawFrames = new System.Collections.Generic.List<(string lgFileName, string hgFileName)>();

            Try(() =>
            {
                // clear master buffers before accumulating
                Array.Clear(_lgMaster, 0, _lgMaster.Length);
                Array.Clear(_hgMaster, 0, _hgMaster.Length);
            }, nameof(AcquireMasterFrames));

            // fixed binning
            short binning = 1;

            try
            {
                PrepareCollectFrame(exposure, light, binning);

                var folder = camera.GetCalibrationFolder();
                LogMessage($"Acquire masters for '{calFrameName}', folder '{folder}', exp={exposure}s, #frames={nframes}", nameof(AcquireMasterFrames));

                uint frXSize = (uint)camera.CameraXSize;
                uint frYSize = (uint)camera.CameraYSize;

                // Marks the camera as exposing for the whole series; the finally block sets it
                // back to idle.
                camera.CameraState = CameraStates.cameraExposing;

                for (int i = 0; i < nframes; i++)
                {
                    // Progress is set before each frame is taken, e.g. 4 frames give 25, 50, 75
                    // and 100 percent.
                    AcquisitionProgress = (100.0 * (i + 1)) / nframes;
                    camera.OpenShutter(light);
                    MasterAcquisitionInfo = $"Acquiring {calFrameName} #{i + 1}, exp={exposure:0.0}s";
                    // A failed capture ends the run the same way a cancel does, so no master is
                    // saved.
                    if (CollectSingleFrame($"{calFrameName}-{i}", exposure) == false)
                    {
                        throw new OperationCanceledException();
                    }
                    // Cancellation is checked only after a frame completes, so a cancel waits for
                    // the current exposure.
                    if (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    if (SaveCalibrationFrames)
                    {
                        // Paths of the raw pair the camera just saved, collected for deletion
                        // after the run.
                        var filePath = camera.LastFileName;
                        string rawLgFileName = Path.Combine(folder, filePath + "-low.fits");
                        string rawHgFileName = Path.Combine(folder, filePath + "-high.fits");
                        rawFrames.Add((rawLgFileName, rawHgFileName));
                    }

                    // accumulate for the master frame
                    for (int j = 0; j < _lgBuffer.Length; j++)
                    {
                        _lgMaster[j] += _lgBuffer[j];
                        _hgMaster[j] += _hgBuffer[j];
                    }

                    var (lgavg, hgavg, lg_std, hg_std) =
                        LanvenoProCameraViewModel.GetFrameStats(_lgBuffer, _hgBuffer, frXSize, frYSize);
                    // A negative average signals a statistics failure. The run then ends like a
                    // cancel, so no master is normalized or saved.
                    if (lgavg < 0)
                    {
                        MasterAcquisitionInfo = "Failed to get frame statistics";
                        throw new OperationCanceledException();
                    }

                    LogMessage($"Acquisition {calFrameName} #{(i + 1)}, exp={exposure:0.0}s, avgLow={lgavg}+/-{lg_std}, avgHigh={hgavg}+/-{hg_std}", nameof(AcquireMasterFrames));
                    var frame = new KeplerFrameStatistics
                    {
                        Exposure = exposure,
                        AvgLow = lgavg,
                        AvgHigh = hgavg,
                        StdDevLow = lg_std,
                        StdDevHigh = hg_std,
                        UseLow = true,
                        UseHigh = true,
                    };
                    Try(() => Ext.OnUiThread(() => FramesStats.Add(frame)), nameof(AcquireMasterFrames));
                }

                // normalize and save the master frames
                if (nframes > 1)
                {
                    double rfac = 1.0 / nframes;
                    for (int j = 0; j < _lgBuffer.Length; j++)
                    {
                        _lgMaster[j] = (float)(_lgMaster[j] * rfac);
                        _hgMaster[j] = (float)(_hgMaster[j] * rfac);
                    }
                }

                // Statistics of the averaged masters are stored on the new master item.
                var (lg_avg, hg_avg, lg_avg_std, hg_avg_std) = LanvenoProCameraViewModel.GetFrameStats(_lgMaster, _hgMaster, frXSize, frYSize);

                var now = DateTime.Now;
                var temp = camera.CCDTemperature;
                // Name pattern: kind, exposure except for Bias, binning, temperature, date and
                // time. For example, a 30 s dark at -10.0 °C becomes DARK_30s_1x1_t=-10_ followed
                // by MMddyyyy_HHmmss.
                var fileName = $"{calFrameName}_";
                if (BiasDarkFlat != BiasDarkFlatType.Bias)
                {
                    fileName += $"{exposure:0.###}s_";
                }

                fileName += $"{binning}x{binning}_t={temp:0.#}_";
                fileName += $"{now:MMddyyyy}_{now:HHmmss}";

                string hgFileName = Path.Combine(folder, fileName + "-high.fits");
                string lgFileName = Path.Combine(folder, fileName + "-low.fits");
                // The combined name goes into the item as MasterFile; this method writes only the
                // -low and -high files.
                string masterName = Path.Combine(folder, fileName + ".fits");
                var camSpeed = camera.GetSpeed();
                // Metadata is built from _buffer, which still holds the raw data of the last
                // captured frame.
                var metadata1 = new LanvenoProFrameMetadata(camera.DeviceType, _buffer)
                {
                    PixelSizeX = (float)camera.PixelSizeX,
                    PixelSizeY = (float)camera.PixelSizeY,
                    FrameMergeType = 0,
                };
                var gain = camera.GetGainValue(GainTable.LdrGain);
                // The low gain master is written with the LDR gain and merge type 0.
                FitsUtils.Write(
                    fileName: lgFileName,
                    data: _lgMaster,
                    width: (int)frXSize,
                    height: (int)frYSize,
                    metadata: metadata1,
                    gain: gain,
                    timestamp: now,
                    serialNumber: "",
                    instrument: "LocalServer",
                    readSpeed: camSpeed);
                
                var metadata2 = new LanvenoProFrameMetadata(camera.DeviceType, _buffer)
                {
                    PixelSizeX = (float)camera.PixelSizeX,
                    PixelSizeY = (float)camera.PixelSizeY,
                    FrameMergeType = 0,
                };
                // The high gain master is tagged with merge type 1 and written with the HDR gain.
                metadata2.FrameMergeType = 1;
                var hgain = camera.GetGainValue(GainTable.HdrGain);
                FitsUtils.Write(
                    fileName: hgFileName,
                    data: _hgMaster,
                    width: (int)frXSize,
                    height: (int)frYSize,
                    metadata: metadata2,
                    gain: hgain,
                    timestamp: now,
                    serialNumber: "",
                    instrument: "LocalServer",
                    readSpeed: camSpeed);

                var item = new KeplerMasterFrameItem
                {
                    AvgLow = lg_avg,
                    AvgHigh = hg_avg,
                    StdevAvgLow = lg_avg_std,
                    StdevAvgHigh = hg_avg_std,
                    Exposure = exposure,
                    Binning = binning,
                    DateTime = now,
                    Width = (int)frXSize,
                    Height = (int)frYSize,
                    LowGainIndex = camera.LdrGainIndex,
                    HighGainIndex = camera.HdrGainIndex,
                    ModeIndex = camera.ModeIndex,
                    Temperature = temp,
                    MasterLow = lgFileName,
                    MasterHigh = hgFileName,
                    MasterFile = masterName,
                    BlackLevelLow = (int)camera.BlackLevelLo,
                    BlackLevelHigh = (int)camera.BlackLevelHi,
                    BiasDarkFlat = BiasDarkFlat,
                };
                // Adds the item to the camera list and the bound view, then persists the list.
                AddMaster(item);
                camera.WriteMastersInfo();

            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Any other error is logged, and the settings are still restored below.
                camera.LogError(e, nameof(AcquireMasterFrames));
            }
            finally
            {
                Try(() =>
                {
                    camera.CameraState = CameraStates.cameraIdle;

                    // restore settings
                    camera.IsFileNameExact = false;
                    camera.ScaleX16 = oldScaleX16;

                    camera.StartX = startX;
                    camera.StartY = startY;
                    camera.NumX = sizeX;
                    camera.NumY = sizeY;
                    camera.BinX = (short)oldBinX;
                    camera.BinY = (short)oldBinY;

                    camera.IsSaveHdr = saveHdr;
                    camera.IsSaveLdr = saveLdr;
                    camera.IsSaveMerged = saveMerged;
                    camera.DoIntegrateFrames = oldDoIntegrate;
                    camera.FramesToIntegrate = oldFramesToIntegrate;
                    camera.AscomControlsShutter = oldShutter;

                    // The shutter is closed after every run, whether it finished, was cancelled or
                    // failed.
                    camera.OpenShutter(false);
                }, nameof(AcquireMasterFrames));
            }

            // remove the saved raw calibration frames
            foreach ((string lg, string hg) in rawFrames)
            {
                DeleteFile(lg);
                DeleteFile(hg);
            }

        }

        private static void DeleteFile(string filePath)
        {
            // Missing files are skipped, so deleting a path twice or a path that was never written
            // is harmless.
            if (File.Exists(filePath))
            {
                Try(() =>
                {
                    File.Delete(filePath);
                }, nameof(DeleteFile));
            }
        }

        /// <summary>
        /// Keeps the camera list and the bound collection in step; the UI copy is changed on the UI
        /// thread.
        /// </summary>
        private void AddMaster(KeplerMasterFrameItem newRecord)
        {
            CurrentCamera?.BdfMasterFiles.Add(newRecord);
            Try(() => Ext.OnUiThread(() => MasterFrames.Add(newRecord)), nameof(AddMaster));
        }

        /// <summary>
        /// Removes the item from both lists. Its three files are deleted only when
        /// DeleteFileOnRemove is set.
        /// </summary>
        private void RemoveMaster(KeplerMasterFrameItem record)
        {
            CurrentCamera?.BdfMasterFiles.Remove(record);
            Try(() => Ext.OnUiThread(() =>
                {
                    MasterFrames.Remove(record);
                    if (DeleteFileOnRemove)
                    {
                        DeleteFile(record.MasterFile);
                        DeleteFile(record.MasterLow);
                        DeleteFile(record.MasterHigh);
                    }

                }), nameof(RemoveMaster));
        }

        /// <summary>
        /// Sets the camera for full-frame capture with the parent tab's mode, gains and black
        /// levels, turns off its own processing, and sizes the shared buffers.
        /// </summary>
        private void PrepareCollectFrame(double exposure, bool light, short binning = 1)
        {
            var camera = CurrentCamera;

            Try(() =>
            {
                // set image settings
                camera.BinX = camera.BinY = binning;
                camera.NumX = camera.CameraXSize;
                camera.NumY = camera.CameraYSize;
                camera.StartX = 0;
                camera.StartY = 0;
                camera.ModeIndex = ParentModel.ModeIndex;
                // A negative parent index, i.e. no selection, falls back to gain index 0.
                camera.LdrGainIndex = ParentModel.LowGainIndex >= 0 ? ParentModel.LowGainIndex : 0;
                camera.HdrGainIndex = ParentModel.HighGainIndex >= 0 ? ParentModel.HighGainIndex : 0;
            }, nameof(PrepareCollectFrame));
            Try(() =>
            {
                // black level settings
                camera.BlackLevelLo = ParentModel.BlackLevelLo;
                camera.BlackLevelHi = ParentModel.BlackLevelHi;
            }, nameof(PrepareCollectFrame));
            Try(() =>
            {
                // black limits settings
                camera.BlackSunLo = ParentModel.BlackSunLo;
                camera.BlackSunHi = ParentModel.BlackSunHi;
            }, nameof(PrepareCollectFrame));

            Try(() =>
            {
                // disable processing
                camera.ScaleX16 = false; // don't scale pixels
                camera.IsSaveAsBin = false;
                camera.IsSaveAsRaw = false;
                camera.IsSaveMerged = false;
                camera.DarkPedestal = 0;
                camera.DoBiasDarkCorrection = false;
                camera.DoIntegrateFrames = false;
                camera.FramesToIntegrate = 1;
                camera.AscomControlsShutter = false;
                camera.FramePassChannel = FinalDataType.HdrLdrMerged;

                // Saving of LDR and HDR frames, and the FITS format, all follow
                // SaveCalibrationFrames.
                var doSave = camera.IsSaveLdr = camera.IsSaveHdr = SaveCalibrationFrames;
                camera.IsSaveAsFits = doSave;
                if (SaveCalibrationFrames)
                {
                    camera.IsFileNameExact = true;
                }

                camera.SetExposureParameters(exposure, light);

                // Frame size is read after the exposure parameters are set, from the camera
                // handle.
                _frameSize = WrapperPro.ComputeFrameSize(camera.Handle);

                // Buffers are reallocated only when the frame size changes; the pixel arrays are
                // sized from the sensor dimensions.
                if (_buffer == null || _buffer.Length != _frameSize)
                {
                    _buffer = new byte[_frameSize];
                    var numPix = camera.CameraXSize * camera.CameraYSize;
                    _lgBuffer = new ushort[numPix];
                    _hgBuffer = new ushort[numPix];

                    _lgMaster = new float[numPix];
                    _hgMaster = new float[numPix];
                }

            }, nameof(PrepareCollectFrame));
        }

        /// <summary>
        /// Captures one frame into _buffer and unpacks it into _lgBuffer and _hgBuffer. It returns
        /// false when any WrapperPro step fails.
        /// </summary>
        private bool CollectSingleFrame(string fileName, double exposure)
        {
            // tell camera to save frame if required (in special file format - same as HDR/LDR pair)
            if (SaveCalibrationFrames)
            {
                Try(() =>
                {
                    CurrentCamera.FileSaveName = fileName;
                    CurrentCamera.IsFileNameExact = true;
                }, nameof(CollectSingleFrame));
            }

            return Try(() =>
            {
                var handle = CurrentCamera.Handle;

                // A session for one frame; a nonzero result means it did not start.
                int result = WrapperPro.CaptureStart(handle, (uint)1);
                if (result != 0)
                {
                    return false;
                }

                // acquire single frame
                result = WrapperPro.GetVideoFrame(handle, _buffer, (uint)_frameSize, (uint)((exposure * 1000.0) + 100));
                // A short read stops the session before reporting failure.
                if (result != _frameSize)
                {
                    WrapperPro.CaptureStop(handle);
                    return false;
                }

                // unpack the frames
                WrapperPro.UnpackVideoFrame(CurrentCamera.MetaDataSize, _buffer, _lgBuffer, _hgBuffer, (uint)CurrentCamera.CameraXSize, (uint)CurrentCamera.CameraYSize, true);

                // end session
                result = WrapperPro.CaptureStop(handle);

                return result == 0;

            }, nameof(CollectSingleFrame));
        }
        #endregion
    }
}
