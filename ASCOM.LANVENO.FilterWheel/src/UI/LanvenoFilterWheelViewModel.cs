/*
 * View model for the filter wheel setup dialog, built on LanvenoViewModelBase. The constructor
 * fills the device list and picks the wheel's stored device. Setting SelectedDevice makes the base
 * class call ChangeDevice, which connects the wheel on a long-running task if needed and then
 * calls Update to read the trace flag and the slot names. OnOkCommand writes the chosen device and
 * trace setting back to the wheel. All logging goes through the wheel, so nothing is logged while
 * it is null.
 */
namespace ASCOM.LANVENO.UI
{
    using ASCOM.LANVENO;
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using global::LANVENO.Server.Contracts;

    internal class LanvenoFilterWheelViewModel : LanvenoViewModelBase
    {
        private FilterWheel     CurrentFilterWheel { get; set; }
        /// <summary>
        /// Backing list for Modes, filled with the wheel's slot names by InitWheelsList.
        /// </summary>
        private readonly ObservableCollection<string> _slotsList = new ObservableCollection<string>();
        public ReadOnlyObservableCollection<string> Modes { get; }

        /// <summary>
        /// Reads false and ignores writes while no wheel is attached.
        /// </summary>
        protected override bool IsLogEnabled
        {
            get => CurrentFilterWheel?.IsLogEnabled ?? false;
            set
            {
               if(CurrentFilterWheel != null) CurrentFilterWheel.IsLogEnabled = value;
            }
        }

        protected override bool Connected
        {
            get => CurrentFilterWheel?.Connected ?? false;
            set
            {
                if(CurrentFilterWheel != null) CurrentFilterWheel.Connected = value;
            }
        }

        protected override string DeviceName => CurrentFilterWheel?.Name ?? string.Empty;
        protected override string LogFileName => CurrentFilterWheel?.LogFile.LogFileName ?? string.Empty;

        public LanvenoFilterWheelViewModel(Window view, FilterWheel currentWheel):base(view)
        {
            CurrentFilterWheel          = currentWheel;
            Modes                       = new ReadOnlyObservableCollection<string>(_slotsList); 

            var asmVer = this.GetType().Assembly.GetName().Version;
            // A return of 0 means the out string holds the native library version; any other
            // result shows "unknown".
            var v = RendaRix.Wrapper.GetLibVersion(out var version);
            var libVer = v == 0 ? version : "unknown";
            
            LibVersion                  = $"v. {libVer} - ({asmVer})";
            // Runs last, after Modes exists, because selecting a device here can reach
            // InitWheelsList through ChangeDevice and Update.
            InitDevices();
        }

        /// <summary>
        /// Returns false when no listed name matches the stored DeviceName, or when an exception is
        /// shown and logged. With a blank stored name it picks the first device, which is null for
        /// an empty list.
        /// </summary>
        private bool InitDevices()
        {
            try
            {
                HaveDevices = false;
                // Only the first element of each ListNames entry is listed. AddRange clears
                // DevicesList first and marshals through Ext.Dispatcher.
                DevicesList.AddRange(FilterWheel.ListNames.Select(x => x.Item1));

                if (DevicesList.IsNullOrEmpty())
                {
                    NoDevicesVisibility = Visibility.Visible;
                    LogMessage("No LANVENO devices found...");
                }

                if (string.IsNullOrWhiteSpace(CurrentFilterWheel.DeviceName))
                {
                    LogMessage("CurrentFilterWheel DeviceName is empty, selecting first available");
                    // Assigning SelectedDevice calls ChangeDevice through the base setter whenever
                    // the value changes.
                    SelectedDevice = Devices.FirstOrDefault();
                    return true;
                }
                else
                {
                    var first = Devices.FirstOrDefault(x => x == CurrentFilterWheel.DeviceName);
                    SelectedDevice = first;
                    if (string.IsNullOrWhiteSpace(SelectedDevice)) return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                LogError(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Connects the wheel only when it is not already connected. CloseDevice is reset here and
        /// set true only after this call opens the connection, so the dialog disconnects only
        /// connections it made itself.
        /// </summary>
        protected override void ChangeDevice()
        {
            Task task = null;
            CloseDevice = false;
            try
            {
                var device = SelectedDevice;
                LogMessage($"DeviceInfo: '{device}'");
                if (CurrentFilterWheel == null)
                {
                    LogMessage("CurrentFilterWheel is null...");
                    CurrentFilterWheel = new FilterWheel();
                }
                
                if (!CurrentFilterWheel.Connected)
                {
                    LogMessage("Connecting current camera");
                    CurrentFilterWheel.DeviceName = device;
                    // Connecting runs on a LongRunning task. A failure is logged inside the task
                    // and not rethrown, so Update later finds an unconnected wheel and returns
                    // early.
                    task = Task.Factory.StartNew(() =>
                                                 {
                                                     try
                                                     {
                                                         CurrentFilterWheel.Connected = true;
                                                         CloseDevice = true;
                                                         LogMessage($"Opened: '{device}'");
                                                     }
                                                     catch (Exception inner)
                                                     {
                                                         LogError($"Initializing camera, {device}", inner);
                                                     }
                                                 },
                                                 CancellationToken.None,
                                                 TaskCreationOptions.LongRunning,
                                                 TaskScheduler.Current);
                }

                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                LogError($"Initializing current camera, {CurrentFilterWheel?.Name}", ex);
                return;
            }

            if (task == null)
            {
                Update();
            }
            else
            {
                // Update waits for the connect attempt. This continuation may run on a pool
                // thread, which is why InitWheelsList goes through the view's Dispatcher.
                task.ContinueWith(_ => Update(), TaskScheduler.Current);
            }
        }

        /// <summary>
        /// Does nothing unless the wheel reports IsConnected. HaveDevices becomes true even if
        /// reading from the device threw, because that error is only logged.
        /// </summary>
        private void Update()
        {
            var dev = CurrentFilterWheel;
            if(dev is not { IsConnected: true }) return;

            try
            {
                UpdateFromDevice();
                InitWheelsList();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            HaveDevices = true;
        }

        private void InitWheelsList()
        {
            // The bound collection is changed on the UI thread through the view's Dispatcher,
            // because Update may be called from a task.
            View.Dispatcher.Invoke(() =>
                                   {
                                       _slotsList.Clear();
                                       foreach (var item in CurrentFilterWheel.WheelNames)
                                       {
                                           _slotsList.Add(item.Name);
                                       }
                                   });
        }

        private void UpdateFromDevice()
        {
            if(!CurrentFilterWheel.IsConnected) return;
            EnableTrace          = CurrentFilterWheel.IsLogEnabled;
        }

        /// <summary>
        /// If the wheel is not connected, neither the device name write nor the base handling runs.
        /// The base OkCommandExecute has already copied EnableTrace to IsLogEnabled before this
        /// call.
        /// </summary>
        protected override void OnOkCommand()
        {
            if (!CurrentFilterWheel.IsConnected) return;

            CurrentFilterWheel.DeviceName = SelectedDevice;
            CurrentFilterWheel.LogFile.Enabled = EnableTrace;

            base.OnOkCommand();
        }

        /// <summary>
        /// Only logs; nothing is released here.
        /// </summary>
        public override void Dispose()
        {
            LogMessage("Disposing...");
        }

        /// <summary>
        /// Log calls are dropped while CurrentFilterWheel is null.
        /// </summary>
        protected override void LogMessage(string message, [CallerMemberName] string funcName = "")
        {
            CurrentFilterWheel?.LogMessage(message, funcName);
        }

        protected override void LogError(Exception ex, [CallerMemberName] string funcName = "")
        {
            CurrentFilterWheel?.LogError(ex, funcName);
        }

        protected override void LogError(string message, Exception ex, [CallerMemberName] string funcName = "")
        {
            CurrentFilterWheel?.LogError(message, ex, funcName);
        }
    }
}
