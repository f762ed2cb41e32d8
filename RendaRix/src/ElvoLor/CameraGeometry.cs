using System.Collections;

namespace ElvoLor
{
    /// <summary>
    /// An area of the sensor in pixels: start column X, start row Y, width W and height H.
    /// </summary>
    public class LanvenoRect
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }

        public LanvenoRect(int x, int y, int w, int h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }
    }

    /// <summary>
    /// Pixel width and height in micrometres.
    /// </summary>
    public class LanvenoPixelSize
    {
        public double W { get; }
        public double H { get; }

        public LanvenoPixelSize(double w, double h)
        {
            W = w;
            H = h;
        }
    }

    /// <summary>
    /// One entry of the camera's binning table: its index and the horizontal and vertical factors.
    /// </summary>
    public class BinRatio
    {
        public int Index { get; }
        public int HBin { get; }
        public int VBin { get; }

        public BinRatio(int index, int hBin, int vBin)
        {
            Index = index;
            HBin = hBin;
            VBin = vBin;
        }

        public override string ToString() => $"{HBin}x{VBin}";
    }

    public static class CollectionExt
    {
        public static bool IsNullOrEmpty(this ICollection collection) => collection == null || collection.Count == 0;

        public static bool IsNotNullOrEmpty(this ICollection collection) => !collection.IsNullOrEmpty();
    }
}
