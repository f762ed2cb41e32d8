/*
 * Camera tab that exposes the LED switch and the light frame count, and a command that runs the
 * camera's training with a message box once it is done.
 */
using System.Windows.Input;
using LANVENO.Server.Contracts;
using ASCOM.LANVENO.Camera.LocalServer.Kepler;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    public class CameraViewModel : TabViewModelBase
    {
        #region members

        private bool _enableLED;
        private int _lightFramesCount;

        public bool EnableLED
        {
            get { return _enableLED; }
            // The change is pushed to the camera only when SetProperty reports a new value.
            set { if( SetProperty(ref _enableLED, value) ) PushDialogChangeToCamera(() => { CurrentCamera.EnableLED = value; }); }
        }

        public int LightFramesCount
        {
            get { return _lightFramesCount; }
            // Private setter: the count comes only from the camera in UpdateFromCamera.
            private set { SetProperty(ref _lightFramesCount, value); }
        }

        public ICommand ForceTraining { get; }

        #endregion

        #region Init

        public CameraViewModel(KeplerCamera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera, parentModel)
        {
            ForceTraining = new RelayCommand(ForceTrainingExecute);
        }

        #endregion

        public override void UpdateFromCamera()
        {
            // get the camera settings
            EnableLED = CurrentCamera.EnableLED;
            LightFramesCount = CurrentCamera.LightFramesCount;
            LogMessage("Update from camera: EnableLED=" + EnableLED + ", LightFramesCount=" + LightFramesCount, nameof(UpdateFromCamera));
        }

        public override void UpdateToCamera()
        {
            CurrentCamera.EnableLED = EnableLED;
            LogMessage("Update to camera: EnableLED=" + EnableLED, nameof(UpdateToCamera));
        }

        #region command logic

        private void ForceTrainingExecute()
        {
            // Training runs through the parent's InvokeOnCamera; the second action then shows the
            // message on the UI thread.
            ParentModel.InvokeOnCamera(
                () =>
                {
                    CurrentCamera.ForceTraining();
                },
                () => Ext.OnUiThread(() => System.Windows.MessageBox.Show("Training is done!", "Information")));
        }

        #endregion
    }
}
