/*
 * Shared base for the LANVENO setup dialogs' view models. It holds the device list, the selection
 * and the trace flag as bindable properties, and exposes OK, Cancel, log-folder, log-file and
 * ASCOM-site commands. Device-specific work is left to the abstract members. A change of
 * SelectedDevice calls ChangeDevice. OK and Cancel run their hook, set the window's DialogResult
 * and close through CloseDialog, which disconnects only when the subclass set CloseDevice.
 */
namespace ASCOM.LANVENO.UI
{
    using global::LANVENO.Server.Contracts;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using MessageBox = System.Windows.MessageBox;

    public abstract class LanvenoViewModelBase : ViewModelBase
    {
        private string _selectedDevice;
        private Visibility _noDevicesVisibility = Visibility.Hidden;
        private bool _haveDevices;

        private string _libVersion;

        private bool _enableTrace;

        /// <summary>
        /// Writable list for subclasses; the view binds to the read-only Devices wrapper over it.
        /// </summary>
        protected ObservableCollection<string> DevicesList { get; } = new ObservableCollection<string>();
        public ReadOnlyObservableCollection<string> Devices { get; }
        
        protected Window View { get; }

        
        /// <summary>
        /// ChangeDevice runs only when SetProperty reports a changed value, so selecting the
        /// current device again does nothing.
        /// </summary>
        public string SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (!SetProperty(ref _selectedDevice, value)) return;
                ChangeDevice();
            }
        }

        public Visibility NoDevicesVisibility
        {
            get => _noDevicesVisibility;
            set => SetProperty(ref _noDevicesVisibility, value);
        }

        public bool HaveDevices
        {
            get => _haveDevices;
            set => SetProperty(ref _haveDevices, value);
        }

        public string LibVersion
        {
            get => _libVersion;
            set => SetProperty(ref _libVersion, value);
        }

        public bool EnableTrace
        {
            get => _enableTrace;
            set => SetProperty(ref _enableTrace, value);
        }

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public ICommand OpenLogFolderCommand { get; }

        public ICommand OpenLogFileCommand { get; }

        public ICommand VisitAscomWeb { get; }

        public Dispatcher Dispatcher { get; }


        protected abstract void ChangeDevice();
        
        protected abstract bool IsLogEnabled { get; set; }

        protected abstract string LogFileName { get; }

        protected abstract string DeviceName { get; }

        protected abstract bool Connected { get; set; }

        protected abstract void LogMessage(string message, [CallerMemberName] string funcName = "");

        protected abstract void LogError(Exception ex, [CallerMemberName] string funcName = "");

        protected abstract void LogError(string message, Exception ex, [CallerMemberName] string funcName = "");


        /// <summary>
        /// A null view leaves View and Dispatcher null and attaches no Closing handler.
        /// </summary>
        protected LanvenoViewModelBase(Window view)
        {
            View = view;
            if (view != null)
            {
                View.Closing += OnClosing; 
            }

            Dispatcher = View?.Dispatcher;

            OkCommand = new RelayCommand(OkCommandCanExecute, OkCommandExecute);
            CancelCommand = new RelayCommand(CancelCommandCanExecute, CancelCommandExecute);

            OpenLogFolderCommand =new  RelayCommand(OpenLogFolderCommandCanExecute, OpenLogFolderCommandExecute);
            OpenLogFileCommand = new  RelayCommand(OpenLogFileCommandCanExecute, OpenLogFileCommandExecute);

            VisitAscomWeb = new RelayCommand(VisitAscomWebCommandExecute);

            Devices = new ReadOnlyObservableCollection<string>(DevicesList);
        }

        /// <summary>
        /// Set by subclasses when their ChangeDevice opened the connection. CloseDialog sets
        /// Connected to false only when this is true.
        /// </summary>
        protected bool CloseDevice { get; set; }

        private void OpenLogFolderCommandExecute()
        {
            // Opens Explorer on the directory part of LogFileName.
            var folder = Path.GetDirectoryName(LogFileName);
            Process.Start("explorer.exe", folder);
        }

        private bool OpenLogFolderCommandCanExecute()
        {
            return true;
        }

        private void OpenLogFileCommandExecute()
        {
            Process.Start("explorer.exe", LogFileName);
        }

        private bool OpenLogFileCommandCanExecute()
        {
            return true;
        }

        /// <summary>
        /// The trace flag is pushed to IsLogEnabled first, then the subclass hook runs, and only
        /// then is DialogResult set and the dialog closed.
        /// </summary>
        private void OkCommandExecute()
        {
            IsLogEnabled = EnableTrace; 
            OnOkCommand();
            View.DialogResult = true;
            CloseDialog();
        }

        private bool OkCommandCanExecute()
        {
            return OnOkCommandCanExecute();
        }

        private void CancelCommandExecute()
        {
            OnCancelCommand();
            View.DialogResult = false;
            CloseDialog();
        }

        private bool CancelCommandCanExecute()
        {
            return OnCancelCommandCanExecute();
        }

        protected virtual void OnOkCommand()
        {
            // Writes the trace flag again through Prelude.Try, tagged with this method's name and
            // a "Log Enable" message.
            Prelude.Try(
                () => IsLogEnabled = EnableTrace,
                caller: nameof(OnOkCommand),
                message: "Log Enable");
        }

        protected virtual bool OnOkCommandCanExecute()
        {
            return true;
        }

        protected virtual void OnCancelCommand()
        {

        }

        protected virtual bool OnCancelCommandCanExecute()
        {
            return true;
        }

        /// <summary>
        /// A subclass returns false to keep the dialog open; CloseDialog then skips both
        /// disconnecting and closing.
        /// </summary>
        protected virtual bool OnClose()
        {
            return true;
        }

        /// <summary>
        /// Disconnects before View.Close, so a device this dialog opened is released when the
        /// dialog closes.
        /// </summary>
        private void CloseDialog()
        {
           if(!OnClose()) return;

            if (CloseDevice)
            {
               LogMessage($"Closing camera: '{DeviceName}'"); 
               Connected = false;
            }
            View.Close();
            LogMessage($"Closing");
        }


        private void OnClosing(object sender, CancelEventArgs e)
        {

        }

        /// <summary>
        /// Opens the ASCOM website through the shell. A Win32Exception with exactly this error code
        /// shows its message, any other Win32Exception is swallowed, and other exceptions are
        /// shown.
        /// </summary>
        private static void VisitAscomWebCommandExecute()
        {
            try
            {
                Process.Start("http://ascom-standards.org/");
            }
            catch (Win32Exception noBrowser)
            {
                if (noBrowser.ErrorCode == -2147467259)
                    MessageBox.Show(noBrowser.Message);
            }
            catch (Exception other)
            {
                MessageBox.Show(other.Message);
            }
        }
    }
}
