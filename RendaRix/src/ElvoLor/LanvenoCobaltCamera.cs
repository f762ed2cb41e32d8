namespace ElvoLor
{
    /// <summary>
    /// Cobalt models ignore device info and capabilities; Close is the base version, which only
    /// clears the id without calling the driver.
    /// </summary>
    internal abstract class LanvenoCobaltCamera : LanvenoCameraBase
    {
        protected LanvenoCobaltCamera(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev) { }
    }

    internal class LanvenoCobaltDC230_42 : LanvenoCobaltCamera
    {
        /// <summary>
        /// Sensor width and height are never set for Cobalt models, so both stay 0.
        /// </summary>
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
