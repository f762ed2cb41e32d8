/*
 * Mirrors camera settings in the tab. UpdateFromCamera copies the LED flag and the light-frame
 * count from CurrentCamera, while UpdateToCamera writes only the LED flag back. ForceTraining
 * passes training to the parent model's InvokeOnCamera along with a second callback that shows a
 * message.
 */
using JetBrains.Annotations;
using System.Windows;
using System.Windows.Input;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    /// <summary>
    /// Camera tab: LED switch, light-frame counter and a command that forces sensor training.
    /// </summary>
    public class CameraViewModel : TabViewModelBase
    {
        #region Variables

        private bool _enableLED;
        private int _lightFramesCount;

        #endregion Variables

        #region Properties
        

        public bool EnableLED
        {
            get => _enableLED;
            // Setting this changes only the view model; the camera gets the value when
            // UpdateToCamera runs.
            set => SetProperty(ref _enableLED, value);
        }

        public int LightFramesCount
        {
            get => _lightFramesCount;
            // Read-only for the view, because it only mirrors the camera's count.
            private set=>SetProperty(ref _lightFramesCount, value);
        }

        [NotNull] 
        public ICommand ForceTraining { get; }

        #endregion Properties

        #region Constructor

        public CameraViewModel(Camera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera, parentModel)
        {
            // Built with the one-argument RelayCommand, so no can-execute check is supplied here.
            ForceTraining = new RelayCommand(ForceTrainingExecute);
        }

        #endregion Constructor

        #region Methods
        
        public override void UpdateFromCamera()
        {
            EnableLED = CurrentCamera.EnableLED;
            // Refreshed from the camera on each update and never written back, so UpdateToCamera
            // leaves it out.
            LightFramesCount = CurrentCamera.LightFramesCount;
            LogMessage($"Update from camera: {nameof(EnableLED)}={EnableLED}, {nameof(LightFramesCount)}={LightFramesCount}", nameof(UpdateFromCamera));
        }

        public override void UpdateToCamera()
        {
            CurrentCamera.EnableLED = EnableLED;
            LogMessage($"Update to camera: {nameof(EnableLED)}={EnableLED}", nameof(UpdateToCamera));
        }

        private void ForceTrainingExecute()
        {
            // The message is shown on the UI thread once training has run.
            ParentModel.InvokeOnCamera(() =>
            {
                // Training is called through InvokeOnCamera rather than directly on CurrentCamera.
                CurrentCamera.ForceTraining();
            },
            () => Ext.OnUiThread(() => MessageBox.Show("Training is done!", "Information")));
        }
        #endregion Methods
    }
}
