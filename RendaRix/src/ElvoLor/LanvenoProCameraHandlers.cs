/*
 * Keeps one shared current-device value, which is InvalidDevice (-1) until set.
 */
namespace ElvoLor
{
    internal static class LanvenoProCameraHandlers
    {
        public const int InvalidDevice = -1;

        public static int CurrentDevice { get; set; } = InvalidDevice;
    }
}
