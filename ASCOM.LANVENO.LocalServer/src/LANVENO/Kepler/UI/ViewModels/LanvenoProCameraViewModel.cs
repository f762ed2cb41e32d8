/*
 * Backs the settings dialog of a Kepler camera by exposing the camera's mode, low and high gain
 * indices, black level and black sun values and light frame count as bindable properties. It also
 * owns a set of tab view models, which it refreshes and commits together with its own fields.
 * UpdateFromCamera copies camera state into the dialog under a refresh flag, and while that flag
 * is set PushDialogChangeToCamera ignores the property setters' attempts to write back, so a
 * refresh cannot echo into the device. Single edits are pushed at once with the camera's
 * ServerCommand flag raised, while OnOkCommand writes every tab and field back, saves the profile
 * and closes. Static GetFrameStats overloads compute mean and population deviation over a frame, a
 * region, a low/high frame pair or one sigma-clipped pass, and GetClosestMergeCalc picks or
 * creates the merge calculation entry for the current temperature, mode and gains.
 */
using ASCOM.LANVENO.Camera.LocalServer;
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using LANVENO.Server.Contracts;
using ElvoLor;
using RendaRix;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static ElvoLor.WrapperPro;
using Math = System.Math;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    /// <summary>
    /// The generic base is bound to KeplerCamera, so CurrentCamera exposes the gain tables, black
    /// sun limits and merge calibrations used throughout this class.
    /// </summary>
    public class LanvenoProCameraViewModel : LanvenoCameraViewModelBase<KeplerCamera>
    {
        /// <summary>
        /// Starts as an empty entry and is replaced by GetClosestMergeCalc, so a reference taken
        /// before that call may no longer be the entry stored in the calibrations.
        /// </summary>
        private KeplerMergeCalcItem _mergeCalcItem = new KeplerMergeCalcItem();
        /// <summary>
        /// Tab view models in registration order; UpdateFromCamera and OnOkCommand walk this list
        /// in that order.
        /// </summary>
        private readonly List<TabViewModelBase> _viewModels = new List<TabViewModelBase>();

        /// <summary>
        /// Indices into LowGainTable and HighGainTable; -1 marks an index that did not fit its
        /// table, and UpdateToCamera then leaves that camera gain untouched.
        /// </summary>
        private int _lowGainIndex;
        private int _highGainIndex;

        /// <summary>
        /// Raw unsigned black level and black sun values as the camera holds them, one per low and
        /// high channel.
        /// </summary>
        private uint _blackLevelLo;
        private uint _blackLevelHi;
        private uint _blackSunLo;
        private uint _blackSunHi;

        /// <summary>
        /// Signed forms of the raw values above, recomputed by ConvertBlackValue whenever a raw
        /// value is set; they are never written to the camera.
        /// </summary>
        private int _blackLevelValueLo;
        private int _blackLevelValueHi;
        private int _blackSunValueLo;
        private int _blackSunValueHi;

        /// <summary>
        /// Camera maxima for black level and black sun, copied in UpdateFromCamera for the view to
        /// show.
        /// </summary>
        private uint _blackLevelRange;
        private uint _blackSunRange;
        private Visibility _blackLevelHighChannelVisibility;
        private Visibility _blackSunVisibility;
        private Visibility _blackSunHighChannelVisibility;

        private bool _gainsAvailable;
        private bool _canChangedDevices;
        private int _lightFramesCount;
        /// <summary>
        /// True only while UpdateFromCamera runs; it makes a nested refresh return at once and
        /// makes PushDialogChangeToCamera drop writes caused by the refresh itself.
        /// </summary>
        private bool _dialogRefreshInProgress;

        /// <summary>
        /// Refilled by InitGainTables from the camera's tables; the gain index setters validate
        /// against their current counts, so an empty table rejects every index.
        /// </summary>
        public ObservableCollection<SensorGain> LowGainTable { get; } = new ObservableCollection<SensorGain>();
        public ObservableCollection<SensorGain> HighGainTable { get; } = new ObservableCollection<SensorGain>();

        public ICommand SetDefaults { get; }

        /// <summary>
        ///     Whether mode is HDR or not
        /// </summary>
        internal bool IsHDR { get; private set; }

        /// <summary>
        ///     Closest to last-read temperature merge calculation parameters.
        /// </summary>
        internal KeplerMergeCalcItem MergeCalcItem => _mergeCalcItem;

        /// <summary>
        ///     Selected mode index.
        /// </summary>
        public override int ModeIndex
        {
            get => base.ModeIndex;
            set
            {
                // The base value is assigned only when it differs, but the HDR flag, calibrations
                // and camera push below run on every set, including a repeat of the same index.
                if (value != base.ModeIndex)
                {
                    base.ModeIndex = value;
                }

                UpdateHdrFlag();

                LoadCalibrations();

                // Skipped during a refresh, so reading the mode from the camera does not write it
                // straight back.
                PushDialogChangeToCamera(() =>
                {
                    CurrentCamera.ModeIndex = value;
                });
            }
        }

        public int LowGainIndex
        {
            get => _lowGainIndex;
            set
            {
                var i = value;
                // Out-of-range values, including any index while the table is still empty, are
                // logged and stored as -1.
                if (i < 0 || i >= LowGainTable.Count)
                {
                    LogMessage($"invalid LowGainIndex={i} for table size={LowGainTable.Count}", nameof(LowGainIndex));
                    i = -1;
                }
                else
                {
                    LogMessage($"<- {i} for table size={LowGainTable.Count}", nameof(LowGainIndex));
                }

                // When the stored index is unchanged, the calibration reload and the camera push
                // are skipped.
                if (!SetProperty(ref _lowGainIndex, i))
                {
                    return;
                }

                LoadCalibrations();

                // Reaches the camera only outside a refresh; see PushDialogChangeToCamera.
                PushDialogChangeToCamera(() =>
                {
                    CurrentCamera.LdrGainIndex = value;
                });
            }
        }

        public int HighGainIndex
        {
            get => _highGainIndex;
            set
            {
                var i = value;
                // Validated in the same way as LowGainIndex, but against HighGainTable.
                if (i < 0 || i >= HighGainTable.Count)
                {
                    LogMessage($"invalid HighGainIndex={i} for table size={HighGainTable.Count}", nameof(HighGainIndex));
                    i = -1;
                }
                else
                {
                    LogMessage($"<- {i} for table size={HighGainTable.Count}", nameof(HighGainIndex));
                }

                if (!SetProperty(ref _highGainIndex, i))
                {
                    return;
                }

                LoadCalibrations();

                PushDialogChangeToCamera(() =>
                {
                    CurrentCamera.HdrGainIndex = value;
                });
            }
        }

        public uint BlackLevelLo
        {
            get => _blackLevelLo;
            set
            {
                // The signed value is recomputed on every set, even if the raw value is unchanged,
                // using the camera's current maximum black level.
                SetProperty(ref _blackLevelLo, value);
                BlackLevelValueLo = ConvertBlackValue(value, CurrentCamera.MaxBlackLevel);
            }
        }

        public uint BlackLevelHi
        {
            get => _blackLevelHi;
            set
            {
                SetProperty(ref _blackLevelHi, value);
                BlackLevelValueHi = ConvertBlackValue(value, CurrentCamera.MaxBlackLevel);
            }
        }

        public uint BlackSunLo
        {
            get => _blackSunLo;
            set
            {
                // Black sun uses its own maximum, MaxBlackSun, for the signed conversion.
                SetProperty(ref _blackSunLo, value);
                BlackSunValueLo = ConvertBlackValue(value, CurrentCamera.MaxBlackSun);
            }
        }

        public uint BlackSunHi
        {
            get => _blackSunHi;
            set
            {
                SetProperty(ref _blackSunHi, value);
                BlackSunValueHi = ConvertBlackValue(value, CurrentCamera.MaxBlackSun);
            }
        }

        public int BlackLevelValueLo
        {
            get => _blackLevelValueLo;
            set => SetProperty(ref _blackLevelValueLo, value);
        }

        public int BlackLevelValueHi
        {
            get => _blackLevelValueHi;
            set => SetProperty(ref _blackLevelValueHi, value);
        }

        public int BlackSunValueLo
        {
            get => _blackSunValueLo;
            set => SetProperty(ref _blackSunValueLo, value);
        }

        public int BlackSunValueHi
        {
            get => _blackSunValueHi;
            set => SetProperty(ref _blackSunValueHi, value);
        }

        public Visibility BlackLevelHighChannelVisibility
        {
            get => _blackLevelHighChannelVisibility;
            set => SetProperty(ref _blackLevelHighChannelVisibility, value);
        }

        public Visibility BlackSunVisibility
        {
            get => _blackSunVisibility;
            set => SetProperty(ref _blackSunVisibility, value);
        }

        public Visibility BlackSunHighChannelVisibility
        {
            get => _blackSunHighChannelVisibility;
            set => SetProperty(ref _blackSunHighChannelVisibility, value);
        }

        public uint BlackLevelRange
        {
            get => _blackLevelRange;
            set => SetProperty(ref _blackLevelRange, value);
        }

        public uint BlackSunRange
        {
            get => _blackSunRange;
            set => SetProperty(ref _blackSunRange, value);
        }

        /// <summary>
        /// Set once in the constructor, and true only if the camera was not connected at that
        /// moment.
        /// </summary>
        public bool CanChangedDevices
        {
            get => _canChangedDevices;
            private set => SetProperty(ref _canChangedDevices, value);
        }

        /// <summary>
        /// Read from the camera in UpdateFromCamera and written back at the end of UpdateToCamera.
        /// </summary>
        public int LightFramesCount
        {
            get => _lightFramesCount;
            private set => SetProperty(ref _lightFramesCount, value);
        }

        /// <summary>
        /// Tab view models created in the constructor, each given the camera and this dialog.
        /// </summary>
        public FrameViewModel FrameModel { get; }

        public CameraViewModel CameraModel { get; }

        public FileViewModel FileModel { get; }

        public MergeViewModel MergeModel { get; }

        public MergeCalculateViewModel MergeCalculateModel { get; }

        public MergeTestViewModel MergeTestModel { get; }

        public BdfViewModel BdfViewModel { get; }

        public LanvenoProCameraViewModel(Window view, KeplerCamera currentCamera) : base(view, currentCamera)
        {
            SetDefaults = new RelayCommand(SetDefaultsExecute);

            // Tabs are registered in this order, which is also the order in which they are
            // refreshed and committed.
            FrameModel = RegisterViewModel(new FrameViewModel(currentCamera, this));
            CameraModel = RegisterViewModel(new CameraViewModel(currentCamera, this));
            FileModel = RegisterViewModel(new FileViewModel(currentCamera, this));
            MergeModel = RegisterViewModel(new MergeViewModel(currentCamera, this));
            MergeCalculateModel = RegisterViewModel(new MergeCalculateViewModel(currentCamera, this));
            MergeTestModel = RegisterViewModel(new MergeTestViewModel(currentCamera, this));
            BdfViewModel = RegisterViewModel(new BdfViewModel(currentCamera, this));

            if (view != null)
            {
                // Closing the window disposes this view model, and Dispose detaches this handler
                // again.
                view.Closed += OnViewClosed;
            }

            if (currentCamera != null)
            {
                // With a null camera CanChangedDevices stays false.
                CanChangedDevices = !currentCamera.Connected;
            }

            try
            {
                // Initial state is loaded only for a connected camera; the surrounding catch logs
                // anything that escapes Prelude.Try.
                if (currentCamera?.IsConnected == true)
                {
                    Prelude.Try(UpdateFromCamera);
                }
            }
            catch (Exception error)
            {
                LogError(error);
            }
        }

        /// <summary>
        /// Adds the tab to _viewModels and returns it, so the constructor can create, register and
        /// assign in one expression.
        /// </summary>
        private T RegisterViewModel<T>(T vm) where T : TabViewModelBase
        {
            _viewModels.Add(vm);
            return vm;
        }

        /// <summary>
        /// Runs a camera write for the dialog and returns true only if the action ran; an exception
        /// from the action reaches the caller after ServerCommand is restored.
        /// </summary>
        internal bool PushDialogChangeToCamera(Action action)
        {
            if (CurrentCamera == null || action == null)
            {
                return false;
            }

            // Prevent feedback loops while refreshing UI
            if (_dialogRefreshInProgress)
            {
                return false;
            }

            // ServerCommand is raised for the write and put back to its earlier value in the
            // finally block, so nested or failing calls leave it as they found it.
            var oldState = CurrentCamera.ServerCommand;
            CurrentCamera.ServerCommand = true;
            try
            {
                action();
                return true;
            }
            finally
            {
                CurrentCamera.ServerCommand = oldState;
            }
        }

        private void OnViewClosed(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Applies the camera's defaults through the property setters, so each one goes through the
        /// same validation and PushDialogChangeToCamera path as a user edit.
        /// </summary>
        private void SetDefaultsExecute()
        {
            Prelude.Try(() =>
            {
                var (mi, lgi, hgi) = CurrentCamera.GetDefaults();

                ModeIndex = mi;

                LowGainIndex = lgi;
                HighGainIndex = hgi;
            });

            // Black levels and merge coefficients are taken from the camera after the mode and
            // gains have been applied.
            UpdateDefaultBlackLevels();

            MergeModel.MergeCoefficients = CurrentCamera.MergeCoefficientsType;
        }

        /// <summary>
        /// Reads the current black level and, where supported, black sun straight from the device
        /// handle through GetBlackLevel and GetBlackSun instead of the camera's properties.
        /// </summary>
        private void UpdateDefaultBlackLevels()
        {
            Prelude.Try(() =>
            {
                var handle = CurrentCamera.Handle;

                GetBlackLevel(handle, FPROBLACKADJUSTCHAN.FPROBLACKADJUSTCHAN_LO, out var blo);
                // Devices without a separate high channel are read on the low channel only, so the
                // high value is a copy of the low one.
                var bhi = blo;

                if (KeplerCamera.HasHighBlackChannel(CurrentCamera.DeviceType))
                {
                    GetBlackLevel(handle, FPROBLACKADJUSTCHAN.FPROBLACKADJUSTCHAN_HI, out bhi);
                }

                // Assigning through the setters also recomputes the signed display values.
                Prelude.Try(() =>
                {
                    BlackLevelLo = blo;
                    BlackLevelHi = bhi;
                });

                if (KeplerCamera.HasBlackSun(CurrentCamera.DeviceType))
                {
                    GetBlackSun(handle, FPROBLACKADJUSTCHAN.FPROBLACKADJUSTCHAN_LO, out var slo);
                    var shi = slo;

                    if (KeplerCamera.HasHighBlackChannel(CurrentCamera.DeviceType))
                    {
                        GetBlackSun(handle, FPROBLACKADJUSTCHAN.FPROBLACKADJUSTCHAN_HI, out shi);
                    }

                    Prelude.Try(() =>
                    {
                        BlackSunLo = slo;
                        BlackSunHi = shi;
                    });
                }
            });
        }

        /// <summary>
        /// Writes the dialog's fields to the camera: mode, gains, black level, black sun if the
        /// device has it, then the light frame count, each group in its own Prelude.Try call with
        /// its own name and label.
        /// </summary>
        public void UpdateToCamera()
        {
            Prelude.Try(() =>
            {
                CurrentCamera.ModeIndex = ModeIndex;

                var modeNameString = CurrentCamera.Mode != null ? CurrentCamera.Mode.Name : string.Empty;

                LogMessage($"Current mode index = {ModeIndex}, mode = '{modeNameString}'", nameof(UpdateToCamera));
            },
            nameof(UpdateToCamera),
            "Set Mode");

            Prelude.Try(() =>
            {
                // An index of -1 means the dialog holds no valid selection, so the camera keeps
                // its current gain.
                if (LowGainIndex >= 0)
                {
                    CurrentCamera.LdrGainIndex = LowGainIndex;
                }

                if (HighGainIndex >= 0)
                {
                    CurrentCamera.HdrGainIndex = HighGainIndex;
                }

                LogMessage($"Current LDR index = {LowGainIndex}", nameof(UpdateToCamera));
                LogMessage($"Current HDR index = {HighGainIndex}", nameof(UpdateToCamera));
            },
            nameof(UpdateToCamera),
            "Set Gain");

            Prelude.Try(() =>
            {
                // A value above the camera maximum is reported in a message box and not written;
                // the other channel is still processed.
                if (BlackLevelLo > CurrentCamera.MaxBlackLevel)
                {
                    MessageBox.Show($"Black Level (low) is not in a valid range [0-{CurrentCamera.MaxBlackLevel}]!",
                        "ERROR", MessageBoxButton.OK);
                }
                else
                {
                    CurrentCamera.BlackLevelLo = BlackLevelLo;
                }

                if (KeplerCamera.HasHighBlackChannel(CurrentCamera.DeviceType))
                {
                    if (BlackLevelHi > CurrentCamera.MaxBlackLevel)
                    {
                        MessageBox.Show($"Black Level (high) is not in a valid range [0-{CurrentCamera.MaxBlackLevel}]!",
                            "ERROR", MessageBoxButton.OK);
                    }
                    else
                    {
                        CurrentCamera.BlackLevelHi = BlackLevelHi;
                    }
                }
                else
                {
                    // Without a high channel, the camera's high value is set equal to the low one.
                    CurrentCamera.BlackLevelHi = BlackLevelLo;
                }
            },
            nameof(UpdateToCamera),
            "Black Level");

            if (KeplerCamera.HasBlackSun(CurrentCamera.DeviceType))
            {
                Prelude.Try(() =>
                {
                    if (BlackSunLo > CurrentCamera.MaxBlackSun)
                    {
                        MessageBox.Show($"Black Sun (low) is not in a valid range [0-{CurrentCamera.MaxBlackSun}]!",
                            "ERROR", MessageBoxButton.OK);
                    }
                    else
                    {
                        CurrentCamera.BlackSunLo = BlackSunLo;
                    }

                    if (KeplerCamera.HasHighBlackChannel(CurrentCamera.DeviceType))
                    {
                        if (BlackSunHi > CurrentCamera.MaxBlackSun)
                        {
                            MessageBox.Show($"Black Sun (high) is not in a valid range [0-{CurrentCamera.MaxBlackSun}]!",
                                "ERROR", MessageBoxButton.OK);
                        }
                        else
                        {
                            CurrentCamera.BlackSunHi = BlackSunHi;
                        }
                    }
                    else
                    {
                        CurrentCamera.BlackSunHi = BlackSunLo;
                    }
                },
                nameof(UpdateToCamera),
                "Black Sun");
            }

            // Written unconditionally, outside any Prelude.Try.
            CurrentCamera.LightFramesCount = LightFramesCount;
        }

        /// <summary>
        /// Tables are refilled before the indices are set because the index setters validate
        /// against the current table size; when run inside a refresh, those setters do not push
        /// back to the camera.
        /// </summary>
        private void InitGainTables()
        {
            LowGainTable.Clear();
            HighGainTable.Clear();

            LowGainTable.AddRange(CurrentCamera.LowGainTable, true);
            HighGainTable.AddRange(CurrentCamera.HighGainTable, true);

            LowGainIndex = CurrentCamera.LdrGainIndex;
            HighGainIndex = CurrentCamera.HdrGainIndex;
        }

        private void LoadCalibrations()
        {
        }

        /// <summary>
        ///     Convert black level / sun unsigned values to signed by rolling values above half of the range into negative values
        /// </summary>
        private static int ConvertBlackValue(uint value, uint maxValue)
        {
            // Values up to half the maximum stay as they are and larger ones become value minus
            // maximum. With maxValue 1000, 500 stays 500, 900 becomes -100 and 1000 becomes 0.
            var i = (int) value;
            // The int and uint operands are both promoted to long here, so neither the comparison
            // nor the subtraction wraps before the final cast.
            return (int) (i <= maxValue >> 1 ? i : i - maxValue);
        }

        /// <summary>
        /// A mode counts as HDR when its name contains "hdr" in any letter case; an index outside
        /// Modes leaves the flag false.
        /// </summary>
        private void UpdateHdrFlag()
        {
            IsHDR = false;

            var i = ModeIndex;
            if (i >= 0 && i < Modes.Count)
            {
                var mode = Modes[i];
                IsHDR = mode.Name.ToLowerInvariant().Contains("hdr");
            }
        }

        internal override void UpdateFromCamera()
        {
            // A call made while a refresh is already running returns at once instead of recursing.
            if (_dialogRefreshInProgress)
            {
                return;
            }

            _dialogRefreshInProgress = true;
            try
            {
                base.UpdateFromCamera();
                // For a disconnected camera only the base refresh runs, and the finally block
                // still clears the flag.
                if (!CurrentCamera.IsConnected)
                {
                    return;
                }

                LightFramesCount = CurrentCamera.LightFramesCount;

                // Gain tables are loaded before the black values, in a Prelude.Try call of their
                // own.
                Prelude.Try(InitGainTables);

                BlackLevelLo = CurrentCamera.BlackLevelLo;
                BlackLevelHi = CurrentCamera.BlackLevelHi;
                BlackSunLo = CurrentCamera.BlackSunLo;
                BlackSunHi = CurrentCamera.BlackSunHi;

                LogMessage($"BlackLevel (low/high) = {BlackLevelLo}/{BlackLevelHi}", nameof(UpdateFromCamera));
                LogMessage($"BlackSun (low/high)= {BlackSunLo}/{BlackSunHi}", nameof(UpdateFromCamera));

                BlackLevelRange = CurrentCamera.MaxBlackLevel;
                BlackSunRange = CurrentCamera.MaxBlackSun;

                // All black controls start visible and are then narrowed by device type.
                BlackSunHighChannelVisibility =
                    BlackSunVisibility =
                        BlackLevelHighChannelVisibility = Visibility.Visible;

                // Only one branch applies: a device without a high channel collapses both
                // high-channel rows, and otherwise a device without black sun collapses the black
                // sun row.
                if (!KeplerCamera.HasHighBlackChannel(CurrentCamera.DeviceType))
                {
                    BlackSunHighChannelVisibility =
                        BlackLevelHighChannelVisibility = Visibility.Collapsed;
                }
                else if (!KeplerCamera.HasBlackSun(CurrentCamera.DeviceType))
                {
                    BlackSunVisibility = Visibility.Collapsed;
                }

                // Tabs refresh last, still under the refresh flag, each in a separate Prelude.Try
                // call.
                foreach (var viewModel in _viewModels)
                {
                    Prelude.Try(() =>
                    {
                        viewModel.UpdateFromCamera();
                    });
                }
            }
            finally
            {
                _dialogRefreshInProgress = false;
            }
        }

        /// <summary>
        /// ServerCommand is held true while every tab and then this view model write to the camera.
        /// After that the profile is saved and notified, the base OK handling runs and the earlier
        /// ServerCommand value is restored.
        /// </summary>
        protected override void OnOkCommand()
        {
            var oldState = CurrentCamera.ServerCommand;
            CurrentCamera.ServerCommand = true;
            foreach (var viewModel in _viewModels)
            {
                Prelude.Try(() =>
                {
                    viewModel.UpdateToCamera();
                });
            }

            Prelude.Try(UpdateToCamera);

            // The profile is written after all fields are set, so it saves the committed values.
            CurrentCamera.WriteProfileAndNotify();

            base.OnOkCommand();
            CurrentCamera.ServerCommand = oldState;
        }

        protected override bool IsSimilarCamera(in FPRODEVICEINFO deviceInfo)
        {
            // Any device whose friendly name contains "kepler" in any letter case is treated as
            // the same camera family.
            return deviceInfo.cFriendlyName.ToLower().Contains("kepler");
        }

        public override void Dispose()
        {
            LogMessage("Disposing...", nameof(Dispose));

            try
            {
                // The Closed handler is detached before base disposal; an error here is logged and
                // does not stop base.Dispose.
                if (View != null)
                {
                    View.Closed -= OnViewClosed;
                }
            }
            catch (Exception e)
            {
                LogError("LANVENO DC4320 Camera", e, nameof(Dispose));
            }

            base.Dispose();
        }

        /// <summary>
        /// Starts action on a background task and returns without waiting. With recoverProfile,
        /// WriteProfileAndNotify runs before the action and ReadProfile after it. Errors from
        /// action and from finishAction are caught and logged, and the continuation runs whether or
        /// not the first task faulted.
        /// </summary>
        public void InvokeOnCamera(Action action, Action finishAction, bool recoverProfile = true)
        {
            Task.Factory.StartNew(() =>
            {
                if (recoverProfile)
                {
                    CurrentCamera.WriteProfileAndNotify();
                }

                try
                {
                    action();
                }
                catch (Exception e)
                {
                    LogError(e, nameof(InvokeOnCamera));
                }
            }).ContinueWith(_ =>
            {
                if (recoverProfile)
                {
                    CurrentCamera.ReadProfile();
                }

                try
                {
                    finishAction();
                }
                catch (Exception e)
                {
                    LogError(e, nameof(InvokeOnCamera));
                }
            });
        }

        private static bool IsDefaultRoi(Rectangle rect = default)
        {
            // A default Rectangle is all zeros, the same as Rectangle.Empty, so either test means
            // no ROI was given and the whole frame is used.
            return rect == default || rect.Equals(Rectangle.Empty);
        }

        /// <summary>
        /// Mean and population standard deviation, divided by the pixel count, of a row-major frame
        /// or an ROI inside it, in two passes: the mean first, then squared deviations from it. The
        /// ROI must lie inside the frame, because an index past the array end throws. A region of
        /// zero size, such as a positioned ROI with no width, returns (0, 0).
        /// </summary>
        internal static (double avg, double std) GetFrameStats(ushort[] frame, uint frameWidth, uint frameHeight, Rectangle roi = default)
        {
            var useDims = IsDefaultRoi(roi);
            var left = useDims ? 0 : roi.Left;
            var top = useDims ? 0 : roi.Top;
            var width = (uint)(useDims ? (int)frameWidth : roi.Width);
            var height = (uint)(useDims ? (int)frameHeight : roi.Height);
            var size = width * height;
            if (size == 0)
            {
                return default;
            }

            // Mean
            double mean = 0;
            // Start of the ROI's first row in the flat array; each row moves on by the full frame
            // width. Example: frameWidth 10 with ROI left 2 and top 3 gives 32, then 42, 52 and so
            // on.
            long rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    mean += frame[rowIndex + i];
                }

                rowIndex += frameWidth;
            }

            mean /= size;

            // Sigma
            double sigma = 0;
            rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    var d = frame[rowIndex + i] - mean;
                    sigma += d * d;
                }

                rowIndex += frameWidth;
            }

            return (mean, Math.Sqrt(sigma / size));
        }

        /// <summary>
        /// Same two-pass mean and population deviation as the ushort overload, for float frames
        /// with int dimensions.
        /// </summary>
        internal static (double avg, double std) GetFrameStats(float[] frame, int frameWidth, int frameHeight, Rectangle roi = default)
        {
            var useDims = IsDefaultRoi(roi);
            var left = useDims ? 0 : roi.Left;
            var top = useDims ? 0 : roi.Top;
            var width = useDims ? frameWidth : roi.Width;
            var height = useDims ? frameHeight : roi.Height;
            var size = width * height;
            if (size <= 0)
            {
                return default;
            }

            // Mean
            double mean = 0;
            long rowIndex = top * frameWidth + left;
            for (var j = 0; j < height; ++j)
            {
                for (var i = 0; i < width; ++i)
                {
                    mean += frame[rowIndex + i];
                }

                rowIndex += frameWidth;
            }

            mean /= size;

            // Sigma
            double sigma = 0;
            rowIndex = top * frameWidth + left;
            for (var j = 0; j < height; ++j)
            {
                for (var i = 0; i < width; ++i)
                {
                    var d = frame[rowIndex + i] - mean;
                    sigma += d * d;
                }

                rowIndex += frameWidth;
            }

            return (mean, Math.Sqrt(sigma / size));
        }

        /// <summary>
        /// Computes the same statistics for a low and a high frame that share one layout. Both
        /// arrays are read at the same offsets in one loop per pass, so each must cover the whole
        /// region.
        /// </summary>
        internal static (double avg, double avg1, double std, double std1) GetFrameStats(ushort[] low, ushort[] high, uint frameWidth, uint frameHeight,
            Rectangle roi = default)
        {
            var useDims = IsDefaultRoi(roi);
            var left = useDims ? 0 : roi.Left;
            var top = useDims ? 0 : roi.Top;
            var width = (uint)(useDims ? (int)frameWidth : roi.Width);
            var height = (uint)(useDims ? (int)frameHeight : roi.Height);
            var size = width * height;
            if (size <= 0)
            {
                return default;
            }

            // Mean
            double mean = 0, mean1 = 0;
            long rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    mean += low[rowIndex + i];
                    mean1 += high[rowIndex + i];
                }

                rowIndex += frameWidth;
            }

            mean /= size;
            mean1 /= size;

            // Sigma
            double sigma = 0, sigma1 = 0;
            rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    var d = low[rowIndex + i] - mean;
                    sigma += d * d;

                    d = high[rowIndex + i] - mean1;
                    sigma1 += d * d;
                }

                rowIndex += frameWidth;
            }

            sigma = Math.Sqrt(sigma / size);
            sigma1 = Math.Sqrt(sigma1 / size);

            return (mean, mean1, sigma, sigma1);
        }

        /// <summary>
        /// Float form of the paired statistics above, with the same layout rules.
        /// </summary>
        internal static (double avg, double avg1, double std, double std1) GetFrameStats(float[] low, float[] high, uint frameWidth, uint frameHeight,
            Rectangle roi = default)
        {
            var useDims = IsDefaultRoi(roi);
            var left = useDims ? 0 : roi.Left;
            var top = useDims ? 0 : roi.Top;
            var width = (uint)(useDims ? (int)frameWidth : roi.Width);
            var height = (uint)(useDims ? (int)frameHeight : roi.Height);
            var size = width * height;
            if (size <= 0)
            {
                return default;
            }

            // Mean
            double mean = 0, mean1 = 0;
            long rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    mean += low[rowIndex + i];
                    mean1 += high[rowIndex + i];
                }

                rowIndex += frameWidth;
            }

            mean /= size;
            mean1 /= size;

            // Sigma
            double sigma = 0, sigma1 = 0;
            rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    var d = low[rowIndex + i] - mean;
                    sigma += d * d;

                    d = high[rowIndex + i] - mean1;
                    sigma1 += d * d;
                }

                rowIndex += frameWidth;
            }

            sigma = Math.Sqrt(sigma / size);
            sigma1 = Math.Sqrt(sigma1 / size);

            return (mean, mean1, sigma, sigma1);
        }

        /// <summary>
        ///     Repeats mean (avg, avg1) and sigma (sigma, sigma1) calculations keeping only pixels with values
        ///     within given acceptance range (N-sigma cut) of previously calculated avg, avg1, sigma and sigma1.
        ///     Averages and sigmas are from the previous iteration.
        ///     Returns calculated on the final iteration averages and sigmas.
        /// </summary>
        internal static (double avg, double avg1, double std, double std1) GetFrameStats(
            ushort[] low, ushort[] high, uint frameWidth, uint frameHeight,
            double acceptance,
            Rectangle roi = default)
        {
            // Only one clipping pass is made: the cut uses the unclipped statistics from the call
            // below, and the result comes from the pixels that survive it.
            double mean = 0, mean1 = 0;

            var (avg, avg1, sigma, sigma1) = GetFrameStats(low, high, frameWidth, frameHeight, roi);

            // Half-widths of each channel's acceptance window. Example: acceptance 3, avg 100 and
            // sigma 10 keep low values from 70 to 130 inclusive.
            var lows = sigma * acceptance;
            var highs = sigma1 * acceptance;

            var useDims = IsDefaultRoi(roi);
            var left = useDims ? 0 : roi.Left;
            var top = useDims ? 0 : roi.Top;
            var width = (uint)(useDims ? (int)frameWidth : roi.Width);
            var height = (uint)(useDims ? (int)frameHeight : roi.Height);
            var count = 0;
            long rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    var lo = low[rowIndex + i];
                    var hi = high[rowIndex + i];
                    // A pixel is kept only if both its low and high values fall inside their
                    // windows, so the two channels always share one pixel set.
                    if (Math.Abs(lo - avg) <= lows && Math.Abs(hi - avg1) <= highs)
                    {
                        mean += lo;
                        mean1 += hi;

                        count++;
                    }
                }

                rowIndex += frameWidth;
            }

            // If fewer than a tenth of the region's pixels survive, the marker (-1, -1, 0, 0) is
            // returned instead of statistics; for a 100 by 100 region at least 1000 pixels must
            // pass.
            if (count < 0.1 * (width * height))
            {
                return (-1.0, -1.0, 0.0, 0.0);
            }

            mean /= count;
            mean1 /= count;

            sigma = 0;
            sigma1 = 0;
            rowIndex = top * frameWidth + left;
            for (var j = 0u; j < height; ++j)
            {
                for (var i = 0u; i < width; ++i)
                {
                    var lo = low[rowIndex + i];
                    var hi = high[rowIndex + i];
                    // The same test against the first-pass averages is repeated, so the deviation
                    // covers exactly the pixels counted above, measured from the new clipped
                    // means.
                    if (Math.Abs(lo - avg) <= lows && Math.Abs(hi - avg1) <= highs)
                    {
                        var x = lo - mean;
                        sigma += x * x;

                        x = hi - mean1;
                        sigma1 += x * x;
                    }
                }

                rowIndex += frameWidth;
            }

            sigma = Math.Sqrt(sigma / count);
            sigma1 = Math.Sqrt(sigma1 / count);

            return (mean, mean1, sigma, sigma1);
        }


        /// <summary>
        /// Get merge calculation for current settings (mode, HCG, LCG, temperature) or create and calculate one
        /// </summary>
        public void GetClosestMergeCalc(bool exactTemp = false)
        {
            // Without a connected camera, 25 degrees is used as the lookup temperature.
            var temp = 25.0; // default if camera is disconnected
            if (CurrentCamera.Connected)
            {
                temp = CurrentCamera.CCDTemperature;
            }

            // Searches the stored merge calculations for the current mode and both gain indices
            // near temp; exactTemp is passed on to that search.
            var closest = KeplerCalibrations.Find<KeplerMergeCalcItem>(
                CurrentCamera.Calibrations.MergeCalcItems, temp, ModeIndex, LowGainIndex, HighGainIndex, exactTemp);

            // A stored match becomes the current item as it is.
            if (closest != null)
            {
                _mergeCalcItem = closest;
                LogMessage($"Closest merge calculation item for t={temp}oC is '{_mergeCalcItem}'", nameof(GetClosestMergeCalc));
                return;
            }

            // Without a match, the current item is time-stamped and kept if it is within 1 degree
            // of temp and has the same mode and gains; otherwise a new item for these settings
            // replaces it. Example: an item at 24.5 with temp 25.3 differs by 0.8, so it is
            // reused.
            _mergeCalcItem.DateTime = DateTime.Now;

            if (Math.Abs(_mergeCalcItem.Temperature - temp) > 1 ||
                _mergeCalcItem.ModeIndex != ModeIndex ||
                _mergeCalcItem.LowGainIndex != LowGainIndex ||
                _mergeCalcItem.HighGainIndex != HighGainIndex)
            {
                _mergeCalcItem = new KeplerMergeCalcItem
                {
                    Temperature = temp,
                    ModeIndex = ModeIndex,
                    LowGainIndex = LowGainIndex,
                    HighGainIndex = HighGainIndex,
                };

                LogMessage($"Closest merge calculation item for t={temp}oC is '{_mergeCalcItem}'", nameof(GetClosestMergeCalc));
            }

            // The chosen item is added to or replaced in the camera's merge calculation list by
            // KeplerCalibrations.AddOrReplace.
            KeplerCalibrations.AddOrReplace(CurrentCamera.Calibrations.MergeCalcItems, _mergeCalcItem);
        }
    }
}
