/*
 * Cobalt camera models, built by the factory through reflection with the (int, FPRODEVICEINFO,
 * CAMERACAP) constructor shape, take their image size from the capabilities. Both concrete models
 * report a 9.0 by 9.0 pixel size and gain bounds of 14 to 57.
 */
namespace ElvoLor
{
    /// <summary>
    /// Cobalt models take their image size from the capabilities, and Close closes the device.
    /// </summary>
    internal abstract class LanvenoCobaltCamera : LanvenoCameraBase
    {
        /// <summary>
        /// The device info is accepted only so the signature matches what the factory's reflection
        /// call looks up.
        /// </summary>
        protected LanvenoCobaltCamera(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev)
        {
            Width = caps.MaxPixelImageWidth;
            Height = caps.MaxPixelImageHeight;
        }

        public override Result<bool> Close()
        {
            // The id is read before base.Close runs, so the driver close uses the id held on
            // entry.
            int dev = DevId;
            base.Close();
            // A negative id fails without calling the driver, for example -1 gives "Disconnecting
            // from device -1 failed!".
            return dev < 0 || WrapperPro.Close(dev) < 0 ? new Result<bool>($"Disconnecting from device {dev} failed!") : new Result<bool>(true);
        }
    }

    internal class LanvenoCobaltDC230_42 : LanvenoCobaltCamera
    {
        private static readonly LanvenoPixelSize CameraPixelSize = new LanvenoPixelSize(9.0, 9.0);

        public LanvenoCobaltDC230_42(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev, device, caps) { }

        /// <summary>
        /// Same gain bounds as the Kepler 4040 model.
        /// </summary>
        public override bool RestrictGain => true;

        public override uint RestrictedLowGain => 14;

        public override uint RestrictedHighGain => 57;

        public override LanvenoPixelSize PixelSize => CameraPixelSize;
    }

    internal class LanvenoCobaltDC230_84 : LanvenoCobaltCamera
    {
        private static readonly LanvenoPixelSize CameraPixelSize = new LanvenoPixelSize(9.0, 9.0);

        public LanvenoCobaltDC230_84(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev, device, caps) { }

        public override bool RestrictGain => true;

        public override uint RestrictedLowGain => 14;

        public override uint RestrictedHighGain => 57;

        public override LanvenoPixelSize PixelSize => CameraPixelSize;
    }
}
