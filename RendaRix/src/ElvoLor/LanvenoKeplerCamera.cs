/*
 * Gives the Kepler camera models their shared construction and shutdown. The constructor keeps the
 * device info and capabilities, takes the image size from the capability maximums, and seeds both
 * gain indexes from the model's restricted limits. Close releases the native device at most once.
 * Each model subclass fixes only its pixel size and gain limits.
 */
namespace ElvoLor
{
    public abstract class LanvenoKeplerCamera : LanvenoCameraBase
    {
        private readonly FPRODEVICEINFO _device;
        private readonly CAMERACAP _caps;
        private uint _ldrGainIndex;
        private uint _hdrGainIndex;

        /// <summary>
        /// Only the constructor assigns these fields, so they stay equal to RestrictedLowGain and
        /// RestrictedHighGain.
        /// </summary>
        public uint LowGainIndex => _ldrGainIndex;

        public uint HighGainIndex => _hdrGainIndex;

        public FPRODEVICETYPE DeviceType => (FPRODEVICETYPE)_caps.DeviceType;

        protected LanvenoKeplerCamera(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev)
        {
            _device = device;
            _caps = caps;

            // These virtual getters run before the subclass constructor body; that works only
            // because every override returns a constant.
            _ldrGainIndex = RestrictedLowGain;
            _hdrGainIndex = RestrictedHighGain;

            Width = caps.MaxPixelImageWidth;
            Height = caps.MaxPixelImageHeight;
        }

        public override Result<bool> Close()
        {
            int dev = DevId;
            if (dev < 0)
            {
                return new Result<bool>($"Disconnecting from device - invalid DeviceID {dev}");
            }

            // DevId is cleared before the native close. If that close fails, a second Close still
            // returns "Close() -> Disconnecting from device - invalid DeviceID -1" rather than
            // closing again.
            base.Close();
            if (WrapperPro.Close(dev) < 0)
            {
                return new Result<bool>($"Disconnecting from device '{_device}' failed!");
            }

            return new Result<bool>(true);
        }
    }

    internal class LanvenoKepler400Camera : LanvenoKeplerCamera
    {
        private static readonly LanvenoPixelSize CameraPixelSize = new LanvenoPixelSize(11.0, 11.0);

        public LanvenoKepler400Camera(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev, device, caps) { }

        public override bool RestrictGain => false;

        public override uint RestrictedLowGain => 2;

        public override uint RestrictedHighGain => 7;

        public override LanvenoPixelSize PixelSize => CameraPixelSize;
    }

    internal class LanvenoKepler2020Camera : LanvenoKeplerCamera
    {
        private static readonly LanvenoPixelSize CameraPixelSize = new LanvenoPixelSize(6.5, 6.5);

        public LanvenoKepler2020Camera(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev, device, caps) { }

        public override bool RestrictGain => false;

        public override uint RestrictedLowGain => 0;

        public override uint RestrictedHighGain => 0;

        public override LanvenoPixelSize PixelSize => CameraPixelSize;
    }

    internal class LanvenoKepler4040Camera : LanvenoKeplerCamera
    {
        private static readonly LanvenoPixelSize CameraPixelSize = new LanvenoPixelSize(9.0, 9.0);

        public LanvenoKepler4040Camera(int dev, FPRODEVICEINFO device, CAMERACAP caps)
            : base(dev, device, caps) { }

        /// <summary>
        /// Unlike the 400 and 2020 models, this one restricts gain, to indexes 14 through 57.
        /// </summary>
        public override bool RestrictGain => true;

        public override uint RestrictedLowGain => 14;

        public override uint RestrictedHighGain => 57;

        public override LanvenoPixelSize PixelSize => CameraPixelSize;
    }
}
