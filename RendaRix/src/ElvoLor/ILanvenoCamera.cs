/*
 * Common camera surface: sensor size, pixel size, gain limits, and a Close that reports failure
 * through Result.
 */
namespace ElvoLor
{
    public interface ILanvenoCamera
    {
        uint Width { get; }

        uint Height { get; }

        LanvenoPixelSize PixelSize { get; }

        bool RestrictGain { get; }

        uint RestrictedHighGain { get; }

        uint RestrictedLowGain { get; }

        Result<bool> Close();
    }
}
