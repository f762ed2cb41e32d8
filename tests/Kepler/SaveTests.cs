/*
 * Checks that two exposures, the first saving 16-bit FITS and the second float FITS, each leave a
 * raw file plus low, high and merged FITS and BIN files in today's folder, and that the merged
 * data matches the returned image. Files are paired with their exposure through a shared base
 * name, and RowByRow flattens the image into the files' pixel order.
 */
using System;
using System.IO;
using System.Linq;
using FitsUtilities;
using nom.tam.fits;
using Xunit;

public class SaveTests : KeplerTest
{
    // The host's exposures save the raw frame and each channel chosen as FITS (16 bit, then float)
    // and BIN into a folder of the day under the chosen name; the merged files hold the subframe
    // that ImageArray returns.
    [Fact]
    public void SavesTheChosenChannelsAsFitsBinAndRaw()
    {
        SetProfile(("FileSaveName", "night"), ("FileSaveAsFits", true), ("FileSaveAsBin", true), ("FileSaveAsRaw", true),
            ("IsSaveLdr", true), ("IsSaveHdr", true));
        var camera = Connect();
        Area(camera, 2, 10, 4, 16, 8);
        var image16 = Expose(camera, 0.1);
        camera.IsSaveFitsAsFloat = true;
        var imageFloat = Expose(camera, 0.1);

        var folder = Path.Combine(Frames, DateTime.Today.ToString("yyyy-MM-dd"));
        var names = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x).ToArray();
        // Two exposures times seven files each (one raw, three channels in two formats) gives 14.
        Assert.Equal(14, names.Length);
        Assert.All(names, x => Assert.Matches(@"^night_0\.1s_2x2_t=20_\d{6}_\d+(\.raw|-(low|high|merged)\.(fits|bin))$", x));
        // Ordering by write time makes index 0 the 16-bit exposure and index 1 the float one.
        var frames = Directory.GetFiles(folder, "*.raw").OrderBy(System.IO.File.GetLastWriteTimeUtc).Select(x => x.Replace(".raw", "")).ToArray();
        string File(string suffix, int frame) => frames[frame] + suffix;

        var hdu = new Fits(File("-merged.fits", 0)).ReadHDU();
        Assert.Equal(new[] { 16, 8 }, hdu.Axes);
        // Rows are stored as signed shorts, so adding BZero restores the unsigned pixel values.
        Assert.Equal(RowByRow(image16), ((Array[]) hdu.Kernel).SelectMany(r => ((short[]) r).Select(v => (int) (v + hdu.BZero))));
        Assert.Equal(RowByRow(imageFloat), FitsUtils.ReadAsFloat(File("-merged.fits", 1)).Select(v => (int) v));
        var bin = System.IO.File.ReadAllBytes(File("-merged.bin", 0));
        Assert.Equal(RowByRow(image16), Enumerable.Range(0, 16 * 8).Select(i => (int) BitConverter.ToUInt16(bin, 2 * i)));
    }

    /// <summary>
    /// Walks x fastest within each y, so a 2x2 image yields [0,0], [1,0], [0,1], [1,1].
    /// </summary>
    static int[] RowByRow(int[,] image) =>
        Enumerable.Range(0, image.GetLength(1)).SelectMany(y => Enumerable.Range(0, image.GetLength(0)).Select(x => image[x, y])).ToArray();
}
