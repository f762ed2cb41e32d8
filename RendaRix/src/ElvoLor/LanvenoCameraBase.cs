/*
 * Base camera that holds the native device id handed over by the factory; Close sets it to -1 so
 * subclasses can tell a camera is already closed. Subclasses set Width and Height and supply the
 * per-model pixel size and gain limits.
 */
namespace ElvoLor
{
    public abstract class LanvenoCameraBase : ILanvenoCamera
    {
        protected LanvenoCameraBase(int dev)
        {
            DevId = dev;
        }

        protected int DevId { get; private set; }

        public uint Width { get; protected set; }

        public uint Height { get; protected set; }

        public abstract LanvenoPixelSize PixelSize { get; }

        public abstract bool RestrictGain { get; }

        public abstract uint RestrictedHighGain { get; }

        public abstract uint RestrictedLowGain { get; }

        public virtual Result<bool> Close()
        {
            DevId = -1;
            // Empty carries no message, so callers read it as success.
            return Result<bool>.Empty;
        }
    }
}
