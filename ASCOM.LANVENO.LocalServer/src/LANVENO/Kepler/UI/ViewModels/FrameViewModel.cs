/*
 * Keeps a camera settings tab's five frame options (channel pass mode, x16 scaling, 32-bit output,
 * frame accumulation and frame count) in step between the dialog and a KeplerCamera. Each setter
 * stores the value and, only when SetProperty reports a change, hands the matching camera write to
 * PushDialogChangeToCamera. UpdateFromCamera pulls all five values from the camera, and
 * UpdateToCamera writes them all back inside a Prelude.Try call.
 */
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    public class FrameViewModel : TabViewModelBase
    {
        private FinalDataType _passFrameData;
        private bool _scaleX16;
        private bool _accumulateFrames;
        private uint _numFrames;
        private bool _asInt32;

        public bool ScaleX16
        {
            get => _scaleX16;
            set
            {
                // The early return means a write that leaves the value unchanged never reaches the
                // camera.
                if (!SetProperty(ref _scaleX16, value)) return;
                PushDialogChangeToCamera(() => CurrentCamera.ScaleX16 = value);
            }
        }

        public bool AsInt32
        {
            get => _asInt32;
            set
            {
                if (!SetProperty(ref _asInt32, value)) return;
                PushDialogChangeToCamera(() => CurrentCamera.AsInt32 = value);
            }
        }

        public FinalDataType PassFrameData
        {
            get => _passFrameData;
            set
            {
                if (!SetProperty(ref _passFrameData, value)) return;
                PushDialogChangeToCamera(() => CurrentCamera.FramePassChannel = value);
            }
        }

        public bool AccumulateFrames
        {
            get => _accumulateFrames;
            set
            {
                if (!SetProperty(ref _accumulateFrames, value)) return;
                PushDialogChangeToCamera(() => CurrentCamera.DoIntegrateFrames = value);
            }
        }

        public uint NumFrames
        {
            get => _numFrames;
            set
            {
                if (!SetProperty(ref _numFrames, value)) return;
                // The camera keeps the frame count as an int, so the unsigned value is cast on the
                // way out.
                PushDialogChangeToCamera(() => CurrentCamera.FramesToIntegrate = (int)value);
            }
        }

        public FrameViewModel(KeplerCamera currentCamera, LanvenoProCameraViewModel parentModel) :
            base(currentCamera, parentModel)
        {
        }

        public override void UpdateFromCamera()
        {
            // These assignments run through the property setters, so any value that differs from
            // the current field is also passed to PushDialogChangeToCamera.
            PassFrameData = CurrentCamera.FramePassChannel;
            ScaleX16 = CurrentCamera.ScaleX16;
            AsInt32 = CurrentCamera.AsInt32;
            AccumulateFrames = CurrentCamera.DoIntegrateFrames;
            NumFrames = (uint)CurrentCamera.FramesToIntegrate;
            // Because NumFrames is unsigned, this test is true only for zero, which becomes a
            // count of 1.
            if (NumFrames <= 0)
                NumFrames = 1;
        }

        public override void UpdateToCamera()
        {
            Prelude.Try(() =>
            {
                CurrentCamera.FramePassChannel = PassFrameData;
                CurrentCamera.ScaleX16 = ScaleX16;
                CurrentCamera.AsInt32 = AsInt32;
                // The logged channel is read back from the camera after the write, not taken from
                // PassFrameData.
                LogMessage(
                    $"Current channel pass mode = {CurrentCamera.FramePassChannel}",
                    "UpdateToCamera");
                CurrentCamera.DoIntegrateFrames = AccumulateFrames;
                CurrentCamera.FramesToIntegrate = (int)NumFrames;
            }, "UpdateToCamera", "Pass channel mode");
        }
    }
}
