/*
 * Checks that frame metadata parsing reads big-endian fields at fixed offsets of a version-3
 * buffer and rejects a buffer too short to hold them. It also checks that the parser reads back
 * what GetByteArray writes for versions 1 and 2.
 */
using ElvoLor;
using Xunit;

public class MetadataTests
{
    /// <summary>
    /// A zeroed 384-byte buffer with only its leading bytes set; each test then writes the fields
    /// it checks.
    /// </summary>
    static byte[] Version3()
    {
        var data = new byte[384];
        data[0] = 0x4D; data[1] = 0x65; data[2] = 0x74; data[3] = 0x61;
        data[5] = 0x80;
        data[7] = 3;
        return data;
    }

    [Fact]
    public void ReadsBigEndianFieldsOfVersion3()
    {
        var data = Version3();
        data[81] = 0x10; data[82] = 0x00;                  // width 4096
        data[83] = 0x08; data[84] = 0x00;                  // height 2048
        // Bytes 00 01 02 03 read big-endian give 0x010203, the same value the three black-level
        // bytes below must give.
        data[85] = 0x00; data[86] = 0x01; data[87] = 0x02; data[88] = 0x03;
        data[101] = 0x01; data[102] = 0x02; data[103] = 0x03; // black level, 3 bytes
        data[104] = 0x00; data[105] = 0x2A;
        // 0x01, 0x05 read big-endian is 1 * 256 + 5 = 261.
        data[132] = 0x01; data[133] = 0x05;                // frame number
        var metadata = new LanvenoProFrameMetadata(FPRODEVICETYPE.GSENSE4040, data);
        Assert.True(metadata.IsValid);
        Assert.Equal(4096, (int)metadata.HorizontalPixels);
        Assert.Equal(2048, (int)metadata.VerticalPixels);
        Assert.Equal(0x010203, (int)metadata.ExposureTime);
        Assert.Equal(0x010203, (int)metadata.BlackLevelAdjust);
        Assert.Equal(42, (int)metadata.BlackLevelSun);
        Assert.Equal(261, (int)metadata.FrameNumber);
    }

    [Fact]
    public void ShortBufferIsNotParsed()
    {
        Assert.False(new LanvenoProFrameMetadata(FPRODEVICETYPE.GSENSE4040, new byte[10]).IsValid);
    }

    // The parser reads back what GetByteArray writes: version 1's capture time, and in version 2
    // the black levels (a negative one too), the GPS bit, the library version and the pixel size.
    [Fact]
    public void ParsesWhatGetByteArrayWrites()
    {
        // A capture time wider than 32 bits shows that the version-1 field keeps all its bytes.
        var version1 = new LanvenoProFrameMetadata { MetadataVersion = 1, MetadataLength = 156, CaptureTime = 0x123456789A };
        Assert.Equal(0x123456789A, new LanvenoProFrameMetadata(FPRODEVICETYPE.GSENSE4040, version1.GetByteArray()).CaptureTime);

        var version2 = new LanvenoProFrameMetadata { BlackLevelAdjust = 0x010203, BlackLevelSun = -5, GPSLocked = false, LanvenoPilotVersion = "1.2.3", LibLanvenoProVersion = "4.5.6", HorizontalPixelSize = 55 };
        var parsed = new LanvenoProFrameMetadata(FPRODEVICETYPE.GSENSE4040, version2.GetByteArray());
        Assert.Equal((0x010203, -5, false, "4.5.6", 55), ((int)parsed.BlackLevelAdjust, (int)parsed.BlackLevelSun, parsed.GPSLocked, parsed.LibLanvenoProVersion, (int)parsed.HorizontalPixelSize));
    }
}
