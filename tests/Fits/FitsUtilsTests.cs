using System;
using System.Globalization;
using System.IO;
using ElvoLor;
using FitsUtilities;
using Xunit;

public class FitsUtilsTests : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fits");
    static readonly DateTime Start = new DateTime(2024, 3, 5, 14, 7, 9);

    public void Dispose() => File.Delete(_path);

    // Images are [x, y]; a file holds rows of width pixels.
    [Fact]
    public void WritesAndReadsBackAnImageThatIsNotSquare()
    {
        var image = new ushort[5, 3];
        for (var x = 0; x < 5; x++)
            for (var y = 0; y < 3; y++)
                image[x, y] = (ushort)(x * 1000 + y * 13 + 40000);
        Assert.True(FitsUtils.Write(_path, image, null, 1.5, Start, "Red", "1.2.3", "Normal"));
        var read = FitsUtils.ReadAsUInt16(_path);
        Assert.Equal(image[4, 1], read[1 * 5 + 4]);
        Assert.Equal(image[0, 2], read[2 * 5]);
    }

    [Fact]
    public void Int16WriteClampsToTheSignedRangeOrAtZero()
    {
        var image = new int[3, 2] { { -5, 40000 }, { 7, 0 }, { -40000, 32767 } };
        Assert.True(FitsUtils.WriteAsInt16(_path, image, null, 1.0, Start, null, "1.2.3", "Normal", clipZero: true));
        Assert.Equal(new short[] { 0, 7, 0, 32767, 0, 32767 }, FitsUtils.ReadAsInt16(_path));
        Assert.True(FitsUtils.WriteAsInt16(_path, image, null, 1.0, Start, null, "1.2.3", "Normal", clipZero: false));
        Assert.Equal(new short[] { -5, 7, -32768, 32767, 0, 32767 }, FitsUtils.ReadAsInt16(_path));
    }

    // The drivers save unsigned pixels shifted by BZERO; a file with another BZERO reads back
    // with it added too.
    [Fact]
    public void UnsignedPixelsKeepTheirValuesThroughBzero()
    {
        ushort[] pixels = { 0, 1, 32767, 32768, 65535, 1234 };
        var shifted = Array.ConvertAll(pixels, p => (short)(p - 32768));
        FitsUtils.Write(_path, (object)shifted, 3, 2, null, 1.0, Start, "Red", "1.2.3", "Normal", 1 << 15);
        Assert.Equal(pixels, FitsUtils.ReadAsUInt16(_path));
        Assert.Null(FitsUtils.ReadAsFloat(_path));
        FitsUtils.Write(_path, (object)new short[] { 0, 5, 1000, 7, 8, 9 }, 3, 2, null, 1.0, Start, "Red", "1.2.3", "Normal", 100);
        Assert.Equal(new ushort[] { 100, 105, 1100, 107, 108, 109 }, FitsUtils.ReadAsUInt16(_path));
    }

    [Fact]
    public void FloatImagesAndTheirCardsRoundTrip()
    {
        float[] image = { 1.5f, -2f, 3.25f, 0f, 8f, 9.5f };
        Assert.True(FitsUtils.Write(_path, image, 2, 3, null, 2.0, Start, "Blue", "1.2.3", "Normal"));
        Assert.Equal(image, FitsUtils.ReadAsFloat(_path));
        var cards = FitsUtils.GetCards(_path);
        Assert.Equal("2", cards["NAXIS1"].ValueStr);
        Assert.Equal("Blue", cards["FILTER"].ValueStr);
    }

    // The header takes the subframe origin (column on X, row on Y) and the temperature in tenths
    // of a degree; a blank filter name makes a card without a value, and the cards after it read
    // back too, also where the decimal separator is a comma.
    [Fact]
    public void HeaderCardsFollowTheMetadataAndABlankFilter()
    {
        var metadata = new LanvenoProFrameMetadata(FPRODEVICETYPE.GSENSE4040, new byte[384]) { ImageStartColumn = 10, ImageStartRow = 4, SensorColdTemp = -155 };
        Assert.True(FitsUtils.Write(_path, new float[6], 2, 3, metadata, 2.0, Start, " ", "1.2.3", "Normal"));
        var cards = FitsUtils.GetCards(_path);
        Assert.Equal(("10", "4"), (cards["XORGSUBF"].ValueStr, cards["YORGSUBF"].ValueStr));
        Assert.Equal(("-15.5", "-15.5"), (cards["CCD-TEMP"].ValueStr, cards["SENSTEMP"].ValueStr));
        Assert.Null(cards["FILTER"].ValueStr);
        Assert.True(cards.ContainsKey("DATE"));

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            cards = FitsUtils.GetCards(_path);
            Assert.Equal("-15,5", cards["CCD-TEMP"].ValueStr);
            Assert.True(cards.ContainsKey("DATE"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
