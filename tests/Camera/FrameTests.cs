/*
 * Checks the camera frame helpers on small hand-built buffers. They cover unpacking packed 12-bit
 * video rows into low- and high-gain planes, merging the planes with a given or fitted gain line,
 * and unscrambling FTM and Cobalt frames against metadata built in the test. Each expectation
 * follows from the buffer values, so a changed layout rule shows up as one wrong pixel.
 */
using ElvoLor;
using Xunit;

public class FrameTests
{
    // Two 12-bit pixels packed in three bytes, rows alternating low gain and high gain in HDR.
    [Fact]
    public void UnpacksPackedRowsIntoTheLowAndHighGainPlanes()
    {
        // Bytes AB C1 23 give 0xABC (the first byte and the high nibble of the next) and 0x123
        // (the low nibble and the last byte). The two leading zero bytes reach neither plane.
        var raw = new byte[] { 0, 0, 0xAB, 0xC1, 0x23, 0xFF, 0xF0, 0x01 };
        var low = new ushort[2];
        var high = new ushort[2];
        WrapperPro.UnpackVideoFrame(2, raw, low, high, 2, 1, true);
        Assert.Equal(new ushort[] { 0xABC, 0x123 }, low);
        Assert.Equal(new ushort[] { 0xFFF, 0x001 }, high);
    }

    [Fact]
    public void MergeRebuildsSaturatedHighGainPixelsFromLowGain()
    {
        ushort[] final = { 10, 20, 30000 };
        ushort[] high = { 100, 4095, 4095 };
        // Pixel 0 is below the threshold 4000 and keeps its high-gain 100. Pixel 1 is saturated
        // and becomes 16 * 20 + 5 = 325. Pixel 2 gives 16 * 30000 + 5 = 480005, which is held at
        // 65535.
        WrapperPro.MergeFrames(final, high, 3, 1, 4000, 16.0, 5.0);
        Assert.Equal(new ushort[] { 100, 325, 65535 }, final);
    }

    [Fact]
    public void MergeFitsTheGainRatioFromPixelsBelowTheThreshold()
    {
        var low = new ushort[100];
        var high = new ushort[100];
        for (var i = 0; i < 100; i++)
        {
            low[i] = (ushort)(10 + i * 4);
            high[i] = (ushort)(3 * low[i] + 12);
        }
        // Only this pixel is above the threshold, so the line high = 3 * low + 12 is fitted from
        // the other 99. Pixel 99 is rebuilt as 3 * 406 + 12 = 1230.
        high[99] = 4095;
        var fit = WrapperPro.MergeFrames(low, high, 10, 10, 4000);
        Assert.Equal(3.0, fit[0], 6);
        Assert.Equal(12.0, fit[1], 6);
        Assert.Equal(3 * (10 + 99 * 4) + 12, low[99]);
        Assert.Equal(high[0], low[0]);
    }

    // FTM frames: post-dummy rows are not copied into the image, and the row width follows the
    // horizontal binning.
    [Fact]
    public void FtmUnscrambleSkipsDummyRowsAndFollowsHorizontalBinning()
    {
        ushort[] image;
        var withDummyRows = new LanvenoProFrameMetadata { HorizontalPixels = 8, ImageStopRow = 3, PostDummyRows = 2, PixelOrderedImage = true };
        Assert.True(WrapperPro.GetUnscrambledFtmImageData(Rows(6, 8), 0, out image, withDummyRows));
        // In an 8-wide image, index 24 is row 3, column 0, and its value shows it came from source
        // row 3.
        Assert.Equal(new ushort[] { 300, 307 }, new[] { image[24], image[31] });

        var binned = new LanvenoProFrameMetadata { HorizontalPixels = 8, ImageStopRow = 3, HorizontalBinning = 2, PixelOrderedImage = true };
        Assert.True(WrapperPro.GetUnscrambledFtmImageData(Rows(4, 4), 0, out image, binned));
        // With binning 2 the rows are 4 wide, so index 15 is row 3, column 3.
        Assert.Equal(new ushort[] { 0, 303 }, new[] { image[0], image[15] });
    }

    // A Cobalt frame shorter than its metadata says is refused, binned or not.
    [Fact]
    public void CobaltUnscrambleRefusesAShortFrame()
    {
        var metadata = new LanvenoProFrameMetadata { HorizontalPixels = 16, VerticalPixels = 16, ImageStopRow = 15, ImageStopColumn = 15 };
        var area = new LanvenoRect(0, 0, 16, 16);
        Assert.False(WrapperPro.GetUnscrambledCobaltImageData(new byte[10], 0, out _, out _, out _, metadata, area));
        metadata.HorizontalBinning = metadata.VerticalBinning = 2;
        Assert.False(WrapperPro.GetUnscrambledCobaltImageData(new byte[10], 0, out _, out _, out _, metadata, area));
    }

    // Rows of 16-bit pixels in host order, each pixel row * 100 + column.
    static byte[] Rows(int rows, int columns)
    {
        var raw = new byte[rows * columns * 2];
        for (var i = 0; i < rows * columns; i++)
        {
            raw[2 * i] = (byte)(i / columns * 100 + i % columns);
            raw[2 * i + 1] = (byte)((i / columns * 100 + i % columns) >> 8);
        }
        return raw;
    }
}
