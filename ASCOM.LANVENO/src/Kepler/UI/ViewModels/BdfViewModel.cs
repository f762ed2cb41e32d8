/*
 * Drives the acquisition of bias, dark and flat calibration masters on an HDR camera, and keeps
 * the list of saved masters in step between the camera and the view. The AcquireMaster command
 * either cancels a running acquisition or starts AcquireMasterFrames on a long-running task.
 * AcquireMasterFrames first records the camera settings and configures the camera through
 * PrepareCollectFrame. It then sums each frame taken by CollectSingleFrame into float low- and
 * high-gain masters, averages them, writes two FITS files and registers a MasterFrameItem. The
 * pixel buffers and the cancellation source are fields. The null check on _acquisitionCancelToken
 * turns a second press into a cancel rather than a second run.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using FitsUtilities;
using LANVENO.Server.Contracts;
using ElvoLor;
using static System.Double;
using static System.Environment;
using static System.IO.Path;
using static System.IO.File;
using static ASCOM.DeviceInterface.CameraStates;
using static ElvoLor.WrapperPro;
using DeviceInterface = ASCOM.DeviceInterface;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    public class BdfViewModel:TabViewModelBase
    {
        #region Constants

        private const string StrAcquire = "Acquire";
        private const string StrCancel = "Cancel";

        #endregion Constants

        #region Variables

        /// <summary>
        /// When true, each frame is requested under an exact file name and its low and high files
        /// are deleted after the run. When false, the camera's FITS, LDR and HDR saving flags are
        /// all switched off during acquisition.
        /// </summary>
        private bool SaveCalibrationFrames { get; set; }

        private BiasDarkFlatType _biasDarkFlatType;
        private int _numberOfFrames;
        private bool _canSetExposure;
        private double _frameExposure;
        private double _acquisitionProgress;
        /// <summary>
        /// Non-null only from the start of a run until its continuation clears it; the acquire
        /// command cancels through it while it is set.
        /// </summary>
        private CancellationTokenSource _acquisitionCancelToken;

        /// <summary>
        /// Raw frame size in bytes for the camera handle. _buffer receives each raw frame, which is
        /// unpacked into _lgBuffer and _hgBuffer per pixel. PrepareCollectFrame reallocates all
        /// five arrays together whenever this size changes.
        /// </summary>
        private  int _frameSize;
        private byte[] _buffer;
        private ushort[] _lgBuffer;
        private ushort[] _hgBuffer;
        /// <summary>
        /// During the loop these hold running sums; after it they hold per-pixel means. For
        /// example, values 100, 102 and 104 over three frames sum to 306 and become 102.
        /// </summary>
        private float[] _lgMaster;
        private float[] _hgMaster;

        private string _masterAcquisitionInfo;
        private string _acquireButtonText;

        private int _selectedMasterFrameIndex;
        private bool _applyBdfCorrection;
        private bool _deleteFileOnRemove;
        private int _pedestal;

        #endregion Variables

        #region Properties

        public BiasDarkFlatType BiasDarkFlat
        {
            get => _biasDarkFlatType;
            // Recomputing CanSetExposure here keeps the exposure input disabled whenever bias is
            // selected.
            set
            {
                SetProperty(ref _biasDarkFlatType, value);
                UpdateBdfType();
            }
        }

        public bool DeleteFileOnRemove
        {
            get => _deleteFileOnRemove;
            set => SetProperty(ref _deleteFileOnRemove, value);
        }

        public bool ApplyBdfCorrection
        {
            get => _applyBdfCorrection;
            set => SetProperty(ref _applyBdfCorrection, value);
        }

        public bool CanSetExposure
        {
            get => _canSetExposure;
            set => SetProperty(ref _canSetExposure, value);
        }

        public int NumberOfFrames
        {
            get => _numberOfFrames;
            set=> SetProperty(ref _numberOfFrames, value);
        }

        public double FrameExposure
        {
            get => _frameExposure;
            set => SetProperty(ref _frameExposure, value);
        }

        /// <summary>
        /// Percentage from 0 to 100, set before each frame is taken.
        /// </summary>
        public double AcquisitionProgress
        {
            get => _acquisitionProgress;
            set=> SetProperty(ref _acquisitionProgress, value);
        }

        public string MasterAcquisitionInfo
        {
            get => _masterAcquisitionInfo;
            set => SetProperty(ref _masterAcquisitionInfo, value);
        }

        public string AcquireButtonText
        {
            get=>_acquireButtonText;
            set => SetProperty(ref _acquireButtonText, value);
        }

        /// <summary>
        /// Statistics for each frame of the current run, cleared when a new run starts.
        /// </summary>
        public ObservableCollection<FrameStatistics> FramesStats { get; } = new ObservableCollection<FrameStatistics>();

        /// <summary>
        /// Bound copy of the camera's master list, rebuilt by UpdateFromCamera and kept in step by
        /// AddMaster and RemoveMaster.
        /// </summary>
        public ObservableCollection<MasterFrameItem> MasterFrames { get; } = new ObservableCollection<MasterFrameItem>();

        public int Pedestal
        {
            get => _pedestal;
            set => SetProperty(ref _pedestal, value);
        }

        public int SelectedMasterFrameIndex
        {
            get => _selectedMasterFrameIndex;
            set => SetProperty(ref _selectedMasterFrameIndex, value);
        }

        [NotNull]
        public ICommand AcquireMaster { get; }
        
        [NotNull] 
        public ICommand AddMasterFrame { get; }

        [NotNull] 
        public ICommand RemoveMasterFrame { get;}

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Passes a null camera and parent and leaves the commands null, so this constructor only
        /// suits the designer.
        /// </summary>
        [Obsolete("Design time only")]
        public BdfViewModel() : base(null, null)
        {
            _biasDarkFlatType = BiasDarkFlatType.Bias;
            _numberOfFrames = 3;
        }

        /// <summary>
        /// Starts with bias, three frames and a 1 s exposure. The type is set through its field, so
        /// UpdateBdfType does not run and CanSetExposure keeps its default of false, which matches
        /// bias.
        /// </summary>
        public BdfViewModel([NotNull] Camera currentCamera, [NotNull] LanvenoProCameraViewModel parentModel) : base(currentCamera, parentModel)
        {
            _biasDarkFlatType = BiasDarkFlatType.Bias;
            _numberOfFrames = 3;
            FrameExposure = 1.0;

            AcquireButtonText = StrAcquire;
            AcquireMaster = new RelayCommand(AcquireMasterCommandCanExecute, AcquireMasterCommandExecute);
            AddMasterFrame = new RelayCommand(AddMasterFrameCommandCanExecute, AddMasterFrameCommandExecute);
            RemoveMasterFrame = new RelayCommand(RemoveMasterFrameCanExecute, RemoveMasterFrameCommandExecute);
        }

        #endregion Constructor


        #region Methods

        /// <summary>
        /// Adding depends only on the camera exposing a master list, not on a selection.
        /// </summary>
        private bool AddMasterFrameCommandCanExecute()
        {
            return CurrentCamera?.BdfMasterFiles != null;
        }
        /// <summary>
        /// Enabled only for an index in [0, Count) of the camera list; with 2 masters, indices 0
        /// and 1 pass while -1 and 2 fail.
        /// </summary>
        private bool RemoveMasterFrameCanExecute() 
        {
            if (SelectedMasterFrameIndex < 0)
                return false;
            if (CurrentCamera?.BdfMasterFiles == null)
                return false;
            return SelectedMasterFrameIndex < CurrentCamera.BdfMasterFiles.Count;
        }

        /// <summary>
        /// Persists the camera's current master list; new entries themselves come from the
        /// acquisition.
        /// </summary>
        private void AddMasterFrameCommandExecute() => CurrentCamera.WriteMastersInfo();

        /// <summary>
        /// Relies on RemoveMasterFrameCanExecute having range-checked the index.
        /// </summary>
        private void RemoveMasterFrameCommandExecute()
        {
            // Get selected master frame
            var selectedMaster = CurrentCamera.BdfMasterFiles[SelectedMasterFrameIndex];
            RemoveMaster(selectedMaster);
            // Setting -1 clears the selection, which also disables the remove command until
            // another item is picked.
            SelectedMasterFrameIndex = -1;
            // Save master frames.
            CurrentCamera.WriteMastersInfo();
        }

        /// <summary>
        /// Pulls the correction flag and pedestal, then rebuilds MasterFrames on the UI thread so
        /// the bound collection is only touched there.
        /// </summary>
        public override void UpdateFromCamera()
        {
            ApplyBdfCorrection = CurrentCamera.DoBiasDarkCorrection;
            Pedestal = CurrentCamera.DarkPedestal;

            Ext.OnUiThread(() =>
            {
                // Update master frames
                Prelude.Try(() =>
                {
                    // Clearing first prevents duplicates when this runs more than once.
                    MasterFrames.Clear();
                    foreach (var masterFile in CurrentCamera.BdfMasterFiles)
                        MasterFrames.Add(masterFile);
                });
            });
        }

        /// <summary>
        /// Only the correction flag and pedestal are pushed back; the master list is persisted
        /// through WriteMastersInfo instead.
        /// </summary>
        public override void UpdateToCamera()
        {
            CurrentCamera.DoBiasDarkCorrection = ApplyBdfCorrection;
            CurrentCamera.DarkPedestal = Pedestal;
        }

        /// <summary>
        /// Bias frames take no exposure, so the input is disabled for them. Any other enum value
        /// leaves CanSetExposure as it was.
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
            // Masters can be acquired for bias, dark or flat, but only on a connected HDR camera
            // with at least one frame and a non-negative exposure.
            switch (BiasDarkFlat)
            {
                case BiasDarkFlatType.Bias:
                case BiasDarkFlatType.Dark:
                case BiasDarkFlatType.Flat:
                    if (CurrentCamera?.Connected == true && CurrentCamera.IsHDR && NumberOfFrames > 0)
                        return FrameExposure >= 0.0;
                    break;
            }
            return false;
        }

        /// <summary>
        /// The same command starts and cancels. A live token source means a run is in progress, so
        /// this press cancels it.
        /// </summary>
        private void AcquireMasterCommandExecute()
        {
            if (_acquisitionCancelToken != null)
            {
                _acquisitionCancelToken.Cancel();
                return;
            }

            // Statistics from the previous run are cleared on the UI thread before the new run
            // adds to them.
            Prelude.Try(() => Ext.OnUiThread(FramesStats.Clear));

            // The source must exist before the task starts, because AcquireMasterFrames reads its
            // token from this field.
            _acquisitionCancelToken = new CancellationTokenSource();
            // The continuation runs after success, cancellation or failure alike. It nulls the
            // field so the next press starts a new run, and resets progress, info and the button
            // text.
            Task.Factory.StartNew(AcquireMasterFrames, _acquisitionCancelToken.Token,TaskCreationOptions.LongRunning,TaskScheduler.Current).ContinueWith(task =>
            {
                _acquisitionCancelToken = null;
                AcquisitionProgress = 0.0;
                MasterAcquisitionInfo = string.Empty;
                AcquireButtonText = StrAcquire;
            },CancellationToken.None,TaskContinuationOptions.None, TaskScheduler.Current);
        }

        /// <summary>
        /// Runs on the worker task. Camera settings are recorded first and restored after the try
        /// block whatever its outcome. Saved single-frame files are deleted last.
        /// </summary>
        private void AcquireMasterFrames()
        {
            // update user interface button
            CommandManager.InvalidateRequerySuggested();

            var token = _acquisitionCancelToken.Token;
            var camera = CurrentCamera;

            // local variables capture.
            AcquireButtonText = StrCancel;
            AcquisitionProgress = 0.0;
            MasterAcquisitionInfo = string.Empty;

            // PrepareCollectFrame overwrites each of these, so the restore block below writes them
            // back.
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

            // Flat is the default label. Bias forces a zero exposure whatever the input shows,
            // while bias and dark keep light false so the shutter stays closed; only flat opens
            // it.
            var bdf = "FLAT";
            var light = false;
            // Copying the count and exposure means edits in the view during the run do not affect
            // this acquisition.
            var numberOfFrames = NumberOfFrames;
            var frameExposure = FrameExposure;

            switch (BiasDarkFlat)
            {
                case BiasDarkFlatType.Bias:
                    bdf = "BIAS";
                    frameExposure = 0.0;
                    break;
                case BiasDarkFlatType.Dark:
                    bdf = "DARK";
                    break;
                case BiasDarkFlatType.Flat:
                    light = true;
                    break;
            }

            // Line up files to delete, if any, after the acquisition.
            var filesToDelete = new List<(string, string)>();

            // Clear any pending result
            Prelude.Try(() =>
            {
                // Masters must start at zero because every frame is added into them. Arrays newly
                // allocated in PrepareCollectFrame are already zero.
                Array.Clear(_lgMaster, 0, _lgMaster.Length);
                Array.Clear(_hgMaster, 0, _hgMaster.Length);
            });

            // Masters are always taken at 1x1; the value feeds PrepareCollectFrame, the file name
            // and the record.
            var binning = (short)1;
            try
            {
                // Setup exposure time.
                PrepareCollectFrame(frameExposure, light, binning);
                var folder = camera.GetCalibrationFolder();
                LogMessage($"Acquire masters for '{bdf}', folder '{folder}', exp={frameExposure}s, #frames={numberOfFrames}", nameof(AcquireMasterFrames));
                var width = (uint)camera.CameraXSize;
                var height = (uint)camera.CameraYSize;
                // The camera stays marked as exposing for the whole run and is set back to idle in
                // the restore block.
                camera.CameraState = cameraExposing;

                for (var index = 0; index < numberOfFrames;index ++)
                {
                    // With 4 frames the progress reads 25, 50, 75 and then 100 while the last
                    // frame is taken.
                    AcquisitionProgress = 100.0 * (index+1) / numberOfFrames;
                    // Open shutter if needed.
                    camera.OpenShutter(light);
                    MasterAcquisitionInfo = $"Acquiring {bdf} #{index+1}, exp={frameExposure:0.0}s";

                    // Acquire a single frame.
                    if (!CollectSingleFrame($"{bdf}-{index}", frameExposure))
                    {
                        // A failed capture ends the run like a cancel, so no master is written.
                        throw new OperationCanceledException();
                    }

                    // cancellation point
                    if (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    // For saved frames, the low and high paths built from the camera's last file
                    // name are queued for deletion after the run.
                    if (SaveCalibrationFrames)
                    {
                        // Get the file name to delete them later.
                        var fileName = camera.LastFileName;
                        var lowPath = Combine(folder, $"{fileName}-low.fits");
                        var highPath = Combine(folder, $"{fileName}-high.fits");
                        filesToDelete.Add((lowPath, highPath));
                    }

                    // Adds the unpacked pixels into the float masters. All four arrays share the
                    // length set in PrepareCollectFrame.
                    for (var i = 0; i < _lgBuffer.Length; i++)
                    {
                        _lgMaster[i] += _lgBuffer[i];
                        _hgMaster[i] += _hgBuffer[i];
                    }

                    // Check statistics
                    var (avgLow, avgHigh, stdevLow, stdevHigh) = LanvenoProCameraViewModel.GetFrameStats(_lgBuffer, _hgBuffer, width, height);
                    // A negative average is how a failed statistics call is signalled; the run then
                    // ends like a cancel, so no master is averaged or saved.
                    if (avgLow < 0.0)
                    {
                        MasterAcquisitionInfo = "Failed to get frame statistics";
                        throw new OperationCanceledException();
                    }

                    LogMessage($"Acquisition {bdf} #{index+1}, exp={frameExposure:0.0}s, avgLow={avgLow}+/-{stdevLow}, avgHigh={avgHigh}+/-{stdevHigh}", nameof(AcquireMasterFrames));

                    // Each frame's statistics are appended to FramesStats on the UI thread.
                    var frame = new FrameStatistics
                    {
                        Exposure = frameExposure,
                        AvgLow = avgLow,
                        AvgHigh = avgHigh,
                        StdDevLow = stdevLow, 
                        StdDevHigh = stdevHigh,
                        UseLow = true, UseHigh = true
                    };
                    Prelude.Try(() => Ext.OnUiThread(() => FramesStats.Add(frame)));
                }
                
                // Produce averaged final masters
                if (numberOfFrames > 1)
                {
                    // Every requested frame was summed, so the requested count is the divisor.
                    var invFrames = 1.0 / numberOfFrames;
                    // Multiplying by the reciprocal turns each sum into a mean, so three frames
                    // summing to 306 give 102. With one frame the sum already equals the frame, so
                    // this step is skipped.
                    for (var i = 0; i < _lgBuffer.Length; i++)
                    {
                        _lgMaster[i] = (float)(_lgMaster[i] * invFrames);
                        _hgMaster[i] = (float)(_hgMaster[i] * invFrames);
                    }
                }

                // The averaged masters' statistics go into the saved record.
                var (masAvgLow, masAvgHigh, masStdLow, masStdHigh) = LanvenoProCameraViewModel.GetFrameStats(_lgMaster, _hgMaster, width, height);
                var timeStamp = DateTime.Now;
                var temperature = camera.CCDTemperature;

                // Save frames
                // Now for the master frame, name will be: [FLAT | DARK | BIAS]_[EXP s]_[NxN][t=T]_[DATE]_[TIME].fits
                var masterBaseName = $"{bdf}_";
                // Bias names omit the exposure. A 2.5 s dark at 1x1 and a temperature of -10.04
                // gives DARK_2.5s_1x1_t=-10_ followed by the date and time stamps.
                if (BiasDarkFlat != BiasDarkFlatType.Bias)
                    masterBaseName += $"{frameExposure:0.###}s_";
                masterBaseName += $"{binning}x{binning}_t={temperature:0.#}_";
                masterBaseName += $"{timeStamp:MMddyyyy}_{timeStamp:HHmmss}";

                // Only the low and high files are written here; masterFile is kept in the record
                // so removal can delete it.
                var masterHighPath = Combine(folder, $"{masterBaseName}-high.fits");
                var masterLowPath = Combine(folder, $"{masterBaseName}-low.fits");
                var masterFile = Combine(folder, $"{masterBaseName}.fits");

                // Save master frame to disk
                var mode = camera.GetSpeed();

                // Metadata is built from the last raw frame in _buffer. The low master is written
                // with merge type 0 and the LDR gain.
                var infoLow = new LanvenoProFrameMetadata(camera.DeviceType, _buffer)
                {
                    PixelSizeX = (float)camera.PixelSizeX,
                    PixelSizeY = (float)camera.PixelSizeY,
                    FrameMergeType = 0 // High of Low
                };

                var lowGain = camera.GetGainValue(GainTable.LDR);
                FitsUtils.Write( masterLowPath, _lgMaster, (int)width, (int)height,
                    infoLow, lowGain, timeStamp, string.Empty,
                    InternalVersion.Version, mode);

                var infoHigh = new LanvenoProFrameMetadata(camera.DeviceType, _buffer)
                {
                    PixelSizeX = (float)camera.PixelSizeX,
                    PixelSizeY = (float)camera.PixelSizeY,
                    FrameMergeType = 0 // High of Low
                };
                // The high master is marked with merge type 1 and written with the HDR gain.
                infoHigh.FrameMergeType = 1;
                var highGain = camera.GetGainValue(GainTable.HDR);

                FitsUtils.Write(masterHighPath, _hgMaster, (int)width, (int)height,
                    infoHigh, highGain, timeStamp, string.Empty,
                    InternalVersion.Version, mode);

                // The mode, gain indices and black levels recorded here are those
                // PrepareCollectFrame applied for this run.
                var newInfo = new MasterFrameItem
                {
                    AvgLow = masAvgLow,
                    AvgHigh = masAvgHigh,
                    StdevAvgLow = masStdLow,
                    StdevAvgHigh = masStdHigh,
                    Exposure = frameExposure,
                    Binning = binning,
                    DateTime = timeStamp,
                    Width = (int)width,
                    Height = (int)height,
                    LowGainIndex = camera.LdrGainIndex,
                    HighGainIndex = camera.HdrGainIndex,
                    ModeIndex = camera.ModeIndex,
                    Temperature = temperature,
                    MasterLow = masterLowPath,
                    MasterHigh = masterHighPath,
                    MasterFile = masterFile,
                    BlackLevelLow = (int)camera.BlackLevelLo,
                    BlackLevelHigh = (int)camera.BlackLevelHi,
                    BiasDarkFlat = BiasDarkFlat
                };
                // Adds the record to the camera list and the bound collection; the list is then
                // persisted.
                AddMaster(newInfo);

                camera.WriteMastersInfo();
            }
            catch (OperationCanceledException)
            {
                /* cancelled does nothing */
            }
            catch (Exception e)
            {
                // Other errors are logged. After a cancel or a failure, control still reaches the
                // restore block and the file deletion below.
                camera.LogError(e, nameof(AcquireMasterFrames));
            }

            // Puts back the settings recorded at the start and closes the shutter, whether the run
            // completed, was cancelled or failed.
            Prelude.Try(() =>
            {
                camera.CameraState = cameraIdle;
                // Exact naming, turned on for saved frames, is switched off again.
                camera.IsFileNameExact = false;
                camera.ScaleX16 = oldScaleX16;
                camera.StartX = startX;
                camera.StartY = startY;
                camera.NumX = sizeX;
                camera.NumY = sizeY;
                camera.BinX = oldBinX;
                camera.BinY = oldBinY;
                camera.IsSaveHdr = saveHdr;
                camera.IsSaveLdr = saveLdr;
                camera.IsSaveMerged = saveMerged;
                camera.DoIntegrateFrames = oldDoIntegrate;
                camera.FramesToIntegrate = oldFramesToIntegrate;
                camera.AscomControlsShutter = oldShutter;
                camera.OpenShutter(false);
            });

            // Delete frames if needed
            foreach (var (lo, hi) in filesToDelete)
            {
                // Saved single frames are removed only after the camera has been restored.
                DeleteFile(lo);
                DeleteFile(hi);
            }
        }

        /// <summary>
        /// Paths that do not exist are skipped.
        /// </summary>
        private static void DeleteFile(string filePath)
        {
            if (!Exists(filePath))
                return;
            Prelude.Try(() =>Delete(filePath));
        }

        /// <summary>
        /// The camera list is the one WriteMastersInfo persists; the bound collection is updated on
        /// the UI thread.
        /// </summary>
        private void AddMaster(MasterFrameItem newRecord)
        {
            CurrentCamera?.BdfMasterFiles.Add(newRecord);
            Prelude.Try(() => Ext.OnUiThread(() => MasterFrames.Add(newRecord)));
        }

        /// <summary>
        /// Files are deleted only when DeleteFileOnRemove is set, after the item has left the bound
        /// collection. All three paths of the record are tried.
        /// </summary>
        private void RemoveMaster(MasterFrameItem record)
        {
            CurrentCamera?.BdfMasterFiles.Remove(record);
            Prelude.Try(() => Ext.OnUiThread(() =>
            {
                MasterFrames.Remove(record);
                if (!DeleteFileOnRemove)
                    return;
                DeleteFile(record.MasterFile);
                DeleteFile(record.MasterLow);
                DeleteFile(record.MasterHigh);
            }));
        }


        /// <summary>
        /// Configures the camera for full-frame acquisition at the given binning. Mode, gain
        /// indices and black levels are taken from the parent model. Scaling, integration, pedestal
        /// and bias/dark correction are turned off before the raw frames are summed.
        /// </summary>
        private void PrepareCollectFrame(double exposure, bool light, short binning = 1)
        {
            var camera = CurrentCamera;
            // base parameters
            // Binning
            Prelude.Try(() =>
            {
                camera.BinX = camera.BinY = binning;
                camera.NumX = camera.CameraXSize;
                camera.NumY = camera.CameraYSize;
                camera.StartX = 0;
                camera.StartY = 0;
                camera.ModeIndex = ParentModel.ModeIndex;
                // A negative gain index from the parent falls back to 0.
                camera.LdrGainIndex = ParentModel.LowGainIndex >= 0 ? ParentModel.LowGainIndex : 0;
                camera.HdrGainIndex = ParentModel.HighGainIndex >= 0 ? ParentModel.HighGainIndex : 0;
            });

            // Black level source locations.
            Prelude.Try(() =>
            {
                camera.BlackLevelLo = ParentModel.BlackLevelLo;
                camera.BlackLevelHi = ParentModel.BlackLevelHi;
            });
            Prelude.Try(() =>
            {
                camera.BlackSunLo = ParentModel.BlackSunLo;
                camera.BlackSunHi = ParentModel.BlackSunHi;
            });

            // file saving options
            Prelude.Try(() =>
            {
                camera.ScaleX16 = false;
                
                camera.IsSaveAsBin = false;
                camera.IsSaveAsRaw = false;
                camera.IsSaveMerged = false;
                camera.DarkPedestal = 0;
                camera.DoBiasDarkCorrection = false;
                camera.DoIntegrateFrames = false;
                camera.FramesToIntegrate = 1;
                camera.AscomControlsShutter = false;

                camera.FramePassChannel = FinalDataType.Merged;
                // The FITS, LDR and HDR save flags all follow SaveCalibrationFrames.
                camera.IsSaveAsFits = camera.IsSaveLdr = camera.IsSaveHdr = SaveCalibrationFrames;
                
                if (SaveCalibrationFrames)
                    camera.IsFileNameExact = true;
                
                // Do this last as some methods changes these parameters above.
                camera.SetExposureParameters(exposure, light);

                // The frame size is read after the exposure setup. Buffers are reallocated only
                // when it changes, so repeated runs at the same size reuse them.
                _frameSize = WrapperPro.ComputeFrameSize(camera.Handle);
                if (_buffer == null || _buffer.Length != _frameSize)
                {
                    _buffer = new byte[_frameSize];

                    // Pixel buffers are sized for the full sensor, matching the NumX and NumY set
                    // above.
                    var numPixels = camera.CameraXSize * camera.CameraYSize;

                    _lgBuffer = new ushort[numPixels];
                    _hgBuffer = new ushort[numPixels];
                    _lgMaster = new float[numPixels];
                    _hgMaster = new float[numPixels];
                }
            });
        }

        /// <summary>
        /// Starts capture, reads one raw frame, unpacks it into low- and high-gain pixels and stops
        /// capture. Returns false if the start fails, if the returned count differs from
        /// _frameSize, or if the stop reports an error.
        /// </summary>
        private bool CollectSingleFrame(string fileName, double exposure)
        {
            // With saving on, the frame is requested under the exact name given, for example
            // DARK-0 for the first dark.
            if (SaveCalibrationFrames)
            {
                Prelude.Try(() =>
                {
                    CurrentCamera.FileSaveName = fileName;
                    CurrentCamera.IsFileNameExact = true;
                });

            }
            return Prelude.Try(() =>
            {
                var handle = CurrentCamera.Handle;
                var error = WrapperPro.CaptureStart(handle, 1);
                if (error != 0)
                    return false;

                // The wait limit is the exposure scaled by 1000 plus 100, so 1.0 s gives 1100. On
                // a short read, capture is stopped before returning false.
                error = WrapperPro.GetVideoFrame(handle, _buffer, (uint)_frameSize, (uint)(exposure * 1000.0 + 100.0));
                if ( error != _frameSize)
                {
                    WrapperPro.CaptureStop(handle);
                    return false;
                }

                WrapperPro.UnpackVideoFrame(CurrentCamera.MetaDataSize, _buffer, _lgBuffer, _hgBuffer, (uint)CurrentCamera.CameraXSize, (uint)CurrentCamera.CameraYSize, ParentModel.IsHDR);

                return WrapperPro.CaptureStop(handle) == 0;
            });
        }

        #endregion Methods
    }
}
