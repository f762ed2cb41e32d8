/*
 * Writes a rectangular window of a camera frame to disk, either as FITS through FitsUtils, as
 * header-less rows of 16-bit values in native byte order, or as a byte array unchanged. The int[,]
 * overloads read image[x, y], offset the columns by startX and start rows at 0. The ushort[]
 * overload treats the buffer as consecutive rows of sizeX elements, starting at element startX.
 */
using FitsUtilities;
using ElvoLor;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ASCOM.LANVENO
{
    internal static class SaveImageFile {
        /// <summary>
        /// The source is indexed as image[x, y]. Columns startX to startX+sizeX-1 of each row are
        /// written, as 16-bit pixels or, with asFloat, as floats.
        /// </summary>
        public static void SaveAsFits(string filePath, int[,] image, uint sizeX, uint sizeY, uint startX, LanvenoProFrameMetadata metadata, DateTime exposureStartTime, string filterWheelName, string cameraSpeed, double gain, bool asFloat = false)
        {
            if (asFloat)
            {
                // Float output copies values without clamping and passes no zero offset to the
                // writer.
                var pixels = new float[sizeX * sizeY];
                for (uint row = 0; row < sizeY; row++)
                    for (uint x = 0; x < sizeX; x++)
                        pixels[row * sizeX + x] = image[startX + x, row];
                FitsUtils.Write(filePath, pixels, (int)sizeX, (int)sizeY, metadata, gain, exposureStartTime, filterWheelName, InternalVersion.Version, cameraSpeed);
                return;
            }
            // This equals 32768. Adding it and keeping 16 bits flips the top bit: px 0 becomes
            // 32768 and 65535 becomes 32767. The same value is passed to FitsUtils.Write as its
            // last argument.
            int zero = short.MaxValue+1;
            // Indexed [row, column], the transpose of the [x, y] source.
            var exposure = new ushort[sizeY, sizeX];


            for (int row = 0; row < sizeY; row++) {
                uint outPixel = 0;
                uint inPixel = startX;
                while (outPixel < sizeX) {
                    int px = image[inPixel, row];
                    // Clamping to 0..65535 first keeps the offset sum within a single 16-bit wrap.
                    if (px < 0) px = 0;
                    if (px > ushort.MaxValue) px = ushort.MaxValue;
                    exposure[row, outPixel] = (ushort)((px + zero) & 0xffff);
                    outPixel ++;
                    inPixel ++;
                }
            }

            FitsUtils.Write(filePath, exposure, (int)sizeX, (int)sizeY, metadata, gain, exposureStartTime, filterWheelName, InternalVersion.Version, cameraSpeed, zero);
        }

        /// <summary>
        /// Each value is cast to ushort without clamping, which keeps only its low 16 bits, so
        /// 70000 becomes 4464. One pinned row buffer is reused, and each row is written as sizeX*2
        /// bytes.
        /// </summary>
        public static unsafe void SaveAsBinary(string filePath, int[,] image, uint sizeX, uint sizeY, uint startX)
        {

            // FileMode.Create replaces any existing file.
            using (BinaryWriter outFile = new BinaryWriter(File.Open(filePath, FileMode.Create))) {
                byte[] line = new byte[sizeX*2];
                fixed (byte* pby = line) {
                    ushort* pExposure = (ushort*)pby;
                    for (int row = 0; row < sizeY; row++) {
                        uint outPixel = 0;
                        uint inPixel = startX;
                        while (outPixel < sizeX) {
                            *(pExposure + outPixel) = (ushort)image[inPixel, row];
                            outPixel ++;
                            inPixel ++;
                        }
                        outFile.Write(line);
                    }
                }
            }
            
        }

        public static void SaveAsBinary(string filePath, ushort[] image, uint sizeX, uint sizeY, uint startX)
        {
            using (BinaryWriter outFile = new BinaryWriter(File.Open(filePath, FileMode.Create))) {
                byte[] line = new byte[sizeX*2];
                uint inPixel = startX;
                for (int row = 0; row < sizeY; row++) {
                    // BlockCopy offsets are in bytes, hence the sizeof(ushort) scaling. With
                    // startX 10 and sizeX 100, row 1 starts at element 110, which is byte 220.
                    Buffer.BlockCopy(image, (int)inPixel * sizeof(ushort), line, 0, line.Length);
                    outFile.Write(line);
                    inPixel += sizeX;
                }
            }
        }

        public static void SaveAsRaw(string filePath, byte[] image)
        {
            // The bytes are written exactly as given, replacing any existing file.
            File.WriteAllBytes(filePath, image);
        }
    }
}
