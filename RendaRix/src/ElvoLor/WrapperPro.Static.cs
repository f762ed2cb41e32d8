/*
 * Turns raw Cobalt frame bytes into 16-bit pixel arrays and crops them to a requested area.
 * GetUnscrambledCobaltImageData picks a binned or an unbinned path. First, a GetStraight routine
 * uses RawDataHolds and TwoChannelReadBytes to confirm that rawData holds every byte its pointer
 * loop will read from currentIndex. It then swaps the two bytes of each sample, sends alternate
 * raw lines to the top and bottom of the output, and writes the second half of each line backward.
 * Next, a GetTargetArrays routine copies the requested rows and columns, with dummy rows and
 * columns when asked, into a new array that replaces the caller's through ref. Both steps write
 * into the shared LanvenoProFrameMetadata object: the bit depth becomes 16 and the crop rewrites
 * the image start and stop rows and columns. A crop has to run on the array from the unscramble
 * with the same binning, because it assumes that array's row width.
 */
using System;

namespace ElvoLor
{
    /// <summary>
    /// WrapperPro.Static functions for the Pro library.
    /// </summary>
    public static partial class WrapperPro
    {
        public const UInt32 CAM_OVERFLOW = 3800;
        /// <summary>
        /// Shifted left by one and compared with the deviceIdEnum argument of WriteRegister; a
        /// match selects the 7-byte packet with a two-byte register address instead of the 6-byte
        /// one.
        /// </summary>
        private const int I2C_DEVICE_ID_FPGA = 49;
        /// <summary>
        /// Bytes per 16-bit sample. Used to turn pixel counts into byte offsets in the FTM
        /// unscramble and in the one-channel raw-size checks.
        /// </summary>
        private const int SizeOfUShort = 2;
        public const int BITS_PER_PIXEL_12 = 12;
        /// <summary>
        /// Written into DataPixelBitDepth by the unscramble and crop routines below once they hold
        /// one ushort per pixel.
        /// </summary>
        public const int BITS_PER_PIXEL_16 = 16;

        /// <summary>
        /// Checks the frame meta data and the raw buffer size of Kepler 6060 data.
        /// The image data is not unscrambled; the out values stay empty.
        /// </summary>
        /// <param name="rawData">raw data unmodified by <c>WrapperPro</c> call.</param>
        /// <param name="currentIndex">currentIndex of the raw data in bytes</param>
        /// <param name="dummyPixelArray">always null</param>
        /// <param name="frameW">always 0</param>
        /// <param name="frameH">always 0</param>
        /// <param name="frameMetaData">frame meta data requested from <c>WrapperPro</c></param>
        /// <param name="requestedArea">current selected area</param>
        /// <param name="keepDummyRows">true to keep the dummy rows in the frame data</param>
        /// <param name="keepDummyPixelsInRows">true to keep the dummy pixels in the frame data</param>
        /// <returns>true for success; false for failure.</returns>
        public static bool GetUnscrambledKepler6060ImageData(
            byte[] rawData,
            int currentIndex,
            out UInt16[] dummyPixelArray,
            out int frameW,
            out int frameH,
            LanvenoProFrameMetadata frameMetaData,
            LanvenoRect requestedArea,
            bool keepDummyRows = false,
            bool keepDummyPixelsInRows = false)
        {
            // Set before any check, so each false return leaves a null array and a zero size.
            dummyPixelArray = null;
            frameW = 0;
            frameH = 0;

            if (frameMetaData == null)
            {
                return false;
            }

            if (requestedArea == null)
            {
                return false;
            }

            // rawData is not null-checked, so a null array throws here instead of returning false.
            int dataLength = rawData.Length;

            // calc dummy pixels (size of the unscrambled data array)
            int rowsInDataBufferTotal =
                ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning);

            // Example: 8 pre-dummy, 100 image and 8 post-dummy pixels at horizontal binning 2 give
            // (8 + 100 + 8) / 2 = 58. The division is integer, so an odd sum drops its last
            // column.
            int pixelsInRowTotal =
                ((frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow) /
                 frameMetaData.HorizontalBinning);

            // Dummy rows are divided by the vertical binning separately from the image rows, each
            // by integer division. For example, 3 pre, 50 image and 3 post rows at binning 2 give
            // 1 + 25 + 1 = 27.
            int numRowsTotal = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + rowsInDataBufferTotal +
                               (frameMetaData.PostDummyRows / frameMetaData.VerticalBinning);

            int numPixelsTotal = pixelsInRowTotal * numRowsTotal;

            bool bufferLessThanExpectedSize = numPixelsTotal * 1.5 > dataLength || numPixelsTotal * 1.5 > rawData.Length;

            if (frameMetaData.NonRowAlignedImage) // Tamping is enabled
            {
                var imageStartDelayInLines = frameMetaData.StartingExposureRow;
            }

            DateTime Tstart = DateTime.Now;

            var HDR = frameMetaData.HDRMode;
            return true;
        }

        /// <summary>
        /// Will unscramble data for Cobalt HDR and LDR images and is used by WrapperSDK-CSharp_Wrap.cs
        /// </summary>
        /// <param name="rawData">raw form (unsigned short) of LANVENOPro sensor image.</param>
        /// <param name="currentIndex">currentIndex.</param>
        /// <param name="dummyPixelArray">dummyPixelArray.</param>
        /// <param name="frameW">frame width.</param>
        /// <param name="frameH">frame height.</param>
        /// <param name="frameMetaData">metadata of <c>LanvenoCameraError</c>.</param>
        /// <param name="requestedArea">requested area of <c>LanvenoCameraError</c>.</param>
        /// <param name="keepDummyRows">true to keep the dummy rows in the frame data.</param>
        /// <param name="keepDummyPixelsInRows">ture to keep the dummy pixels in the frame data.</param>
        /// <returns>true if successful; false if failed.</returns>
        public static bool GetUnscrambledCobaltImageData(
            byte[] rawData,
            int currentIndex,
            out UInt16[] dummyPixelArray,
            out int frameW,
            out int frameH,
            LanvenoProFrameMetadata frameMetaData,
            LanvenoRect requestedArea,
            bool keepDummyRows = false,
            bool keepDummyPixelsInRows = false)
        {
            // Cleared first so that the null-argument returns and the failed-unscramble returns
            // all leave a null array and a zero frame size.
            dummyPixelArray = null;
            frameW = 0;
            frameH = 0;

            if (frameMetaData == null)
            {
                return false;
            }

            if (requestedArea == null)
            {
                return false;
            }

            LanvenoRect frameAreaTotal;

            // A binning factor above one on either axis selects the binned path. Its raw lines are
            // the binned half-line width doubled instead of the full sensor width.
            if (frameMetaData.HorizontalBinning > 1 || frameMetaData.VerticalBinning > 1)
            {
                // This routine signals failure by leaving dummyPixelArray null, which is why the
                // next check tests the array rather than a rectangle.
                GetStraightCobaltImageDataWithBinning(rawData, currentIndex, out dummyPixelArray, frameMetaData);

                if (dummyPixelArray == null)
                {
                    return false;
                }

                // The crop replaces dummyPixelArray through ref and returns the binned target
                // rectangle, whose width and height become frameW and frameH.
                GetTargetArraysCobaltBinning(frameMetaData, ref dummyPixelArray, out frameAreaTotal, requestedArea, keepDummyRows, keepDummyPixelsInRows);
            }
            else
            {
                LanvenoRect frameArea;

                // Arguments bind by position. The callee's frameAreaTotal (the size of the whole
                // unscrambled array) lands in the local frameArea, and the callee's frameArea
                // (built from the metadata's image start and size) lands in the local
                // frameAreaTotal. So on this path frameW and frameH come from the metadata image
                // size as it stood before GetTargetArraysCobalt rewrites it.
                GetStraightCobaltImageData(rawData, currentIndex, out dummyPixelArray, frameMetaData, out frameArea, out frameAreaTotal);

                // Null here means the raw-size check failed or the copy threw. In that case the
                // pixel array is allocated but not filled.
                if (frameAreaTotal == null)
                {
                    return false;
                }

                // Crops the array to requestedArea and rewrites the metadata's image start and
                // stop rows and columns. The cropped size is not fed back into frameW or frameH.
                GetTargetArraysCobalt(frameMetaData, ref dummyPixelArray, requestedArea, keepDummyRows, keepDummyPixelsInRows);
            }

            // Both paths have assigned frameAreaTotal by this point, because a failed unscramble
            // returns false above.
            frameW = frameAreaTotal.W;
            frameH = frameAreaTotal.H;
            return true;
        }

        /// <summary>
        /// Crops an unbinned unscrambled array to targetImageArea and replaces pixelArray with the
        /// result. The output is target W columns by target H rows, widened by the pre and post
        /// dummy columns and rows when the matching keep flag is set. Image columns are always read
        /// from PreDummyPixelsPerRow + X in each source row. Which source rows are read depends on
        /// where the metadata's image rows sit relative to the sensor's vertical middle.
        /// </summary>
        private static void GetTargetArraysCobalt(LanvenoProFrameMetadata frameMetaData,
                                                            ref ushort[] pixelArray,
                                                            LanvenoRect targetImageArea,
                                                            bool keepDummyRows = false,
                                                            bool keepDummyPixelsInRows = false)
        {
            const int dataPixelBitDepth16 = BITS_PER_PIXEL_16;

            // target
            int frameAreaX = targetImageArea.X;
            // The vertical start comes from the metadata, not from the target. It only feeds the
            // straddling-rows arithmetic below.
            int frameAreaY = frameMetaData.ImageStartRow;
            int frameAreaW = targetImageArea.W;
            int frameAreaH = targetImageArea.H;

            // Rounded up, so 101 sensor rows give 51 rows per half.
            int halfImageRows = (int)Math.Ceiling((double)(frameMetaData.VerticalPixels) / 2.0);

            // The count of non-dummy columns in a line, used to find where the post-dummy columns
            // start.
            int nonDummyColsPerLine = frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow);
            // Source rows are the full sensor width, which matches the array
            // GetStraightCobaltImageData builds.
            int rowStridePixels = frameMetaData.HorizontalPixels;
            int preDummyRows = frameMetaData.PreDummyRows;
            int postDummyRows = frameMetaData.PostDummyRows;
            int preDummyPixels = frameMetaData.PreDummyPixelsPerRow;
            int postDummyPixels = frameMetaData.PostDummyPixelsPerRow;

            // preDummyRowsTerm adds both the pre and post dummy rows when they are kept, and zero
            // otherwise. preDummyColsTerm does the same for columns.
            var preDummyRowsTerm = keepDummyRows ? preDummyRows + postDummyRows : 0;
            var preDummyColsTerm = keepDummyPixelsInRows ? preDummyPixels + postDummyPixels : 0;
            // Column where the image region starts in each output row: after the pre-dummy columns
            // when they are kept, otherwise column zero.
            var offsetColsTerm = keepDummyPixelsInRows ? preDummyPixels : 0;

            // Example: a 64 x 32 target with 4 + 4 dummy columns and 2 + 2 dummy rows gives 72
            // columns by 36 rows when both are kept, and 64 by 32 when neither is.
            int numColsTotal = frameAreaW + preDummyColsTerm;
            int numRowsTotal = frameAreaH + preDummyRowsTerm;

            ushort[] passedDummyPixelArray = new ushort[numColsTotal * numRowsTotal];

            // Byte offsets within one row. unscrambleRowOffset skips the pre-dummy columns plus
            // target X in the source. The right-channel start is where the post-dummy columns
            // begin in the source. The right-channel end is where they are written in the output,
            // after the pre-dummy columns and the target width.
            int unscrambleRowOffset = (preDummyPixels + frameAreaX) * 2;
            int unscrambleRowStartRightChannelOffset = (preDummyPixels + nonDummyColsPerLine) * 2;
            int unscrambleRowEndRightChannelOffset = (preDummyPixels + frameAreaW) * 2;

            // The first preDummyRows source rows map one to one onto the first output rows. Each
            // row is split into its pre-dummy, target and post-dummy pieces.
            if (keepDummyRows && preDummyRows > 0)
            {
                for (int i = 0; i < preDummyRows; i++)
                {
                    int rowInDataBufferByteOffset = i * rowStridePixels * 2;
                    int rowInOutDataBufferByteOffset = i * numColsTotal * 2;

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset, preDummyPixels * 2);
                    }

                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + offsetColsTerm * 2, frameAreaW * 2);

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowStartRightChannelOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + unscrambleRowEndRightChannelOffset, postDummyPixels * 2);
                    }
                }
            }

            // Output rows are written starting after the pre-dummy rows when they are kept, and
            // at the top of the output otherwise.
            int dataBufferStartRow = keepDummyRows ? preDummyRows : 0;
            // Source row where image rows begin: just past the pre-dummy rows, possibly moved down
            // by the channel cases below.
            int frameBufferStartRow = preDummyRows;
            // totalFrameAreaH becomes the count of source rows between the two dummy blocks. It
            // locates the post-dummy rows, not the image rows.
            int totalFrameAreaH = frameAreaH;

            // Image wholly above the middle row: the source block between the dummies counts as
            // twice the image height, and the image rows are its first half.
            if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2) // channel 2
            {
                totalFrameAreaH *= 2;
            }
            else if (frameMetaData.ImageStartRow >= frameMetaData.VerticalPixels / 2) // rows in channel 1
            {
                // Image wholly at or below the middle: the image rows are the second half of the
                // doubled block, so the start skips frameAreaH rows.
                frameBufferStartRow += frameAreaH;
                totalFrameAreaH *= 2;
            }
            else if (targetImageArea.Y > frameMetaData.VerticalPixels - (targetImageArea.Y + targetImageArea.H)) // rows straddle the two channels (top)
            {
                // Example with 100 sensor rows (halfImageRows 50), ImageStartRow 40 and target Y
                // 40, H 50. Since 40 > 10, this case applies: shortRows = 100 - 90 = 10, the copy
                // starts 30 rows past the pre-dummy rows, and the block spans 2 * (50 - 10) = 80
                // rows.
                int shortRows = 2 * halfImageRows - (frameAreaY + frameAreaH);
                frameBufferStartRow += frameAreaY - shortRows;
                totalFrameAreaH = 2 * (halfImageRows - shortRows);
            }
            else // rows stradle the two channels (bottom)
            {
                // Example: ImageStartRow 20 with 100 sensor rows gives a block of 2 * (50 - 20) =
                // 60 rows, and the copy starts right after the pre-dummy rows.
                totalFrameAreaH = 2 * (halfImageRows - frameAreaY);
            }

            // Exactly frameAreaH source rows are copied, which is the target height.
            int stopRow = frameBufferStartRow + frameAreaH;

            for (int i = frameBufferStartRow; i < stopRow; i++)
            {
                int rowInDataBufferByteOffset = i * rowStridePixels * 2;
                // The destination row comes from its own counter, which starts at zero or after
                // the kept pre-dummy rows and advances alongside the source row i.
                int rowInOutDataBufferByteOffset = dataBufferStartRow * numColsTotal * 2;

                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset, preDummyPixels * 2);
                }

                Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + offsetColsTerm * 2, frameAreaW * 2);

                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowStartRightChannelOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + unscrambleRowEndRightChannelOffset, postDummyPixels * 2);
                }

                // this is the real output buffer but I didn't want to have to do more math
                // to put it in the for loop
                dataBufferStartRow++;

                frameBufferStartRow++;
            }

            // Post-dummy rows lie after the whole block in the source. In the output they go right
            // after the copied image rows.
            if (keepDummyRows && postDummyRows > 0)
            {
                dataBufferStartRow = preDummyRows + frameAreaH;
                frameBufferStartRow = preDummyRows + totalFrameAreaH;

                stopRow = frameBufferStartRow + postDummyRows;

                for (int i = frameBufferStartRow; i < stopRow; i++)
                {
                    int rowInDataBufferByteOffset = i * rowStridePixels * 2;
                    int rowInOutDataBufferByteOffset = dataBufferStartRow * numColsTotal * 2;

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset, preDummyPixels * 2);
                    }

                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + offsetColsTerm * 2, frameAreaW * 2);

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowStartRightChannelOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + unscrambleRowEndRightChannelOffset, postDummyPixels * 2);
                    }

                    // this is the real output buffer but I didn't want to have to do more math
                    // to put it in the for loop
                    dataBufferStartRow++;

                    frameBufferStartRow++;
                }
            }

            frameMetaData.DataPixelBitDepth = (int)dataPixelBitDepth16;

            // added for when cropping happens
            frameMetaData.ImageStartRow = targetImageArea.Y;
            // Stop row and column are inclusive. For example, target Y 40 with height 50 gives
            // stop row 89.
            frameMetaData.ImageStopRow = targetImageArea.Y + frameAreaH - 1;

            frameMetaData.ImageStartColumn = frameAreaX;
            frameMetaData.ImageStopColumn = frameAreaX + frameAreaW - 1;

            // The ref argument now refers to the new, smaller array.
            pixelArray = passedDummyPixelArray;
        }

        /// <summary>
        /// Crops an unbinned array whose rows are frameAreaTotal.W samples wide, always keeping the
        /// dummy rows and columns, so output rows are pre + target W + post samples. It does
        /// nothing when the target equals the current image area and straddles the middle row with
        /// equal margins above and below. Any other target is copied into a new array, and the
        /// metadata's image bounds are rewritten. frameAreaTotal and frameArea are read here but
        /// not reassigned.
        /// </summary>
        private static void GetTargetArraysHighAndLowCobaltOLD(LanvenoProFrameMetadata frameMetaData,
                                                            ref ushort[] lowGainDummyPixelArray,
                                                            ref LanvenoRect frameAreaTotal,
                                                            ref LanvenoRect frameArea,
                                                            LanvenoRect targetImageArea)
        {
            const int dataPixelBitDepth16 = BITS_PER_PIXEL_16;

            int numRowDummyPixelsAtTop = frameMetaData.PreDummyRows;
            int numRowDummyPixelsAtBottom = frameMetaData.PostDummyRows;

            int preDummyPixels = frameMetaData.PreDummyPixelsPerRow;
            int postDummyPixels = frameMetaData.PostDummyPixelsPerRow;

            // need to check to see if the area goes across the top firing stripe of cobalt or a side
            if (targetImageArea.X != frameMetaData.ImageStartColumn
               || targetImageArea.Y != frameMetaData.ImageStartRow
               || targetImageArea.W != frameArea.W
               || targetImageArea.H != frameArea.H
               || !(targetImageArea.Y <= frameMetaData.VerticalPixels / 2)
               || !(targetImageArea.Y + targetImageArea.H > frameMetaData.VerticalPixels / 2)
               || frameMetaData.VerticalPixels - (targetImageArea.Y + targetImageArea.H) != targetImageArea.Y)
            {
                // Sized for the kept dummy rows and columns around the target: (top + H + bottom)
                // rows of (pre + W + post) samples.
                ushort[] targetDataArray = new ushort[(numRowDummyPixelsAtTop + targetImageArea.H + numRowDummyPixelsAtBottom) * (preDummyPixels + targetImageArea.W + postDummyPixels)];

                // process the dummy rows that are straight forward
                for (int i = 0; i < numRowDummyPixelsAtTop; i++)
                {
                    // Each row is copied in three pieces: the pre-dummy columns, the target
                    // columns from pre + X, and the post-dummy columns found at pre + frameArea.W
                    // in the source.
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, targetDataArray, i * (preDummyPixels + targetImageArea.W + postDummyPixels) * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + targetImageArea.X) * 2, targetDataArray, (i * (preDummyPixels + targetImageArea.W + postDummyPixels) + preDummyPixels) * 2, targetImageArea.W * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + frameArea.W) * 2, targetDataArray, (i * (preDummyPixels + targetImageArea.W + postDummyPixels) + preDummyPixels + targetImageArea.W) * 2, postDummyPixels * 2);
                }

                // fromIndex counts output rows and toIndex counts source rows; both start after
                // the top dummy rows.
                int fromIndex = numRowDummyPixelsAtTop;
                int toIndex = numRowDummyPixelsAtTop;
                // imageH ends up as the source row count between the dummy blocks and is used only
                // to find the bottom dummy rows.
                int imageH = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;

                // case#1 the rows are stritly in 'Channel 2' meaning frameArea.Y+frameArea.H is less than half the number of rows
                if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2)
                {
                    imageH *= 2;
                }

                // case#2 the rows are strictly in 'Channel 1' meaning they start at or past half the number of rows
                else if (frameMetaData.ImageStartRow >= frameMetaData.VerticalPixels / 2)
                {
                    // Skips the current image's row count so the copy starts in the second half of
                    // the doubled block.
                    toIndex += frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
                    imageH *= 2;
                }

                // case #3 the rows can 'straddle the line' if the group accessed straddles and the bottom of the image is less than the vertical top of the image
                // go with things from the side of the group accessed
                // so if the srtartRow that's asked for is at 70 but the srtartRow of the image is at 100, you add 30 (100-70) - then grab from startRow to imageSize*2 -startRow
                else if (frameMetaData.VerticalPixels - (frameMetaData.ImageStopRow + 1) < frameMetaData.ImageStartRow)
                {
                    // Example: 100 sensor rows with image rows 40 to 89 give boundaryDelta 10, a
                    // start 30 rows past the dummies, and imageH 80.
                    int boundaryDelta = frameMetaData.VerticalPixels - (frameMetaData.ImageStopRow + 1);
                    toIndex += frameMetaData.ImageStartRow - boundaryDelta;
                    imageH = frameMetaData.VerticalPixels - 2 * boundaryDelta;
                }

                // case #4 the rows can 'straddle the line' if the group accessed straddles and the bottom of the image is greater than the vertical top
                // so use the side of the vertical top you're close to, instead of the side you're on
                // ex) the srtartRow that's asked for is at 30 but the srtartRow of the image is at 100. this is 70 ((100-30)*2) rows.
                else
                {
                    // Example: 100 sensor rows with image start 20 give imageH (50 - 20) * 2 = 60,
                    // and the copy starts right after the dummy rows.
                    imageH = (frameMetaData.VerticalPixels / 2 - frameMetaData.ImageStartRow) * 2;
                }

                // Target H source rows are copied, starting from the case-adjusted toIndex.
                int stopRow = toIndex + targetImageArea.H;

                for (int i = toIndex; i < stopRow; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, targetDataArray, fromIndex * (preDummyPixels + targetImageArea.W + postDummyPixels) * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + targetImageArea.X) * 2, targetDataArray, (fromIndex * (preDummyPixels + targetImageArea.W + postDummyPixels) + preDummyPixels) * 2, targetImageArea.W * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + frameArea.W) * 2, targetDataArray, (fromIndex * (preDummyPixels + targetImageArea.W + postDummyPixels) + preDummyPixels + targetImageArea.W) * 2, postDummyPixels * 2);
                    fromIndex++;
                }

                // Bottom dummy rows are read after the top dummies plus imageH in the source and
                // written right after the target rows in the output.
                fromIndex = numRowDummyPixelsAtTop + targetImageArea.H;
                toIndex = numRowDummyPixelsAtTop + imageH;
                stopRow = toIndex + numRowDummyPixelsAtBottom;
                for (int i = toIndex; i < stopRow; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, targetDataArray, fromIndex * (preDummyPixels + targetImageArea.W + postDummyPixels) * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + targetImageArea.X) * 2, targetDataArray, (fromIndex * (preDummyPixels + targetImageArea.W + postDummyPixels) + preDummyPixels) * 2, targetImageArea.W * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + frameArea.W) * 2, targetDataArray, (fromIndex * (preDummyPixels + targetImageArea.W + postDummyPixels) + preDummyPixels + targetImageArea.W) * 2, postDummyPixels * 2);
                    fromIndex++;
                }

                frameMetaData.DataPixelBitDepth = (int)dataPixelBitDepth16;

                // added for when cropping happens
                frameMetaData.ImageStartRow = targetImageArea.Y;
                // Inclusive bounds, so the stop is start plus size minus one.
                frameMetaData.ImageStopRow = targetImageArea.Y + targetImageArea.H - 1;
                frameMetaData.ImageStartColumn = targetImageArea.X;
                frameMetaData.ImageStopColumn = targetImageArea.X + targetImageArea.W - 1;

                // Reassigned only inside this branch, so a target that matches the current area
                // keeps the original array.
                lowGainDummyPixelArray = targetDataArray;
            }
        }

        /// <summary>
        /// Crops the columns of a binned one-channel array whose rows are binnedRowStridePixels
        /// samples wide, keeping the binned dummy rows and columns. It acts only when target X
        /// differs from the metadata's start column or the binned width differs from frameArea.W.
        /// In that case it builds a new array, returns it through ref, and resets frameArea and
        /// frameAreaTotal. Image rows are read right after the top dummy rows whatever the target
        /// Y, and of the metadata only the bit depth changes.
        /// </summary>
        private static void GetTargetArraysHighAndLowCobaltOneChannelBinning(LanvenoProFrameMetadata frameMetaData,
                                                          ref ushort[] lowGainDummyPixelArray,
                                                          ref LanvenoRect frameAreaTotal,
                                                          ref LanvenoRect frameArea,
                                                          LanvenoRect targetImageArea)
        {
            const int dataPixelBitDepth16 = BITS_PER_PIXEL_16;

            int halfHorizontalPixels = frameMetaData.HorizontalPixels / 2;
            // Example: 100 sensor columns at binning 3 give ceil(50 / 3) = 17 per half and 34 per
            // row.
            int binnedRowStridePixels = (((int)Math.Ceiling((double)(halfHorizontalPixels) / frameMetaData.HorizontalBinning))) * 2;

            //below is the total rows in the raw data - not a whole lot of stuff goes on anyway
            int nonDummyColsPerLine = (int)(Math.Ceiling((double)Math.Ceiling((double)(frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow)) / 2) / (double)(frameMetaData.HorizontalBinning))) * 2;

            // Integer division, so target X 5 at binning 2 starts at binned column 2.
            int skipToXPos = (targetImageArea.X / frameMetaData.HorizontalBinning);
            int frameW;

            if (targetImageArea.X <= frameMetaData.HorizontalPixels / 2) // rows in channel1 (left)
            {
                if (targetImageArea.X + targetImageArea.W >= (frameMetaData.HorizontalPixels / 2)) // rows stradle the two channels (left)
                {
                    // Each side of the middle column is rounded up separately. For example, 100
                    // columns with X 40, W 30 at binning 3 give ceil(10/3) + ceil(20/3) = 4 + 7 =
                    // 11, where ceil(30/3) would give 10.
                    frameW = ((int)Math.Ceiling((double)(halfHorizontalPixels - targetImageArea.X) / (double)frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)(targetImageArea.X + targetImageArea.W - (double)halfHorizontalPixels) / (double)frameMetaData.HorizontalBinning));
                }
                else // rows in channel 1
                {
                    frameW = (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning);
                }
            }
            else // rows in channel 2
            {
                frameW = (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning);
            }

            int frameH = (int)Math.Ceiling((double)targetImageArea.H / (double)frameMetaData.VerticalBinning);

            // The crop runs only when the column window moved or changed width. A target that
            // differs only in its rows leaves the array untouched.
            if (targetImageArea.X != frameMetaData.ImageStartColumn
                || frameW != frameArea.W)

            {
                // Dummy counts are truncated by integer division, unlike the rounded-up image
                // size. For example, 3 pre-dummy rows at binning 2 keep 1.
                int numRowDummyPixelsAtTop = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning;
                int numRowDummyPixelsAtBottom = frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;

                int preDummyPixels = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
                int postDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

                int numColsTotal = preDummyPixels + frameW + postDummyPixels;
                int numRowsTotal = numRowDummyPixelsAtTop + frameH + numRowDummyPixelsAtBottom;
                ushort[] passedDummyPixelArray = new ushort[numRowsTotal * numColsTotal];

                for (int i = 0; i < numRowDummyPixelsAtTop; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * binnedRowStridePixels * 2, passedDummyPixelArray, i * numColsTotal * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * binnedRowStridePixels + preDummyPixels + skipToXPos) * 2, passedDummyPixelArray, (i * numColsTotal + preDummyPixels) * 2, frameW * 2);
                    // Post-dummy columns start nonDummyColsPerLine binned columns past the
                    // pre-dummy ones in the source row.
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * binnedRowStridePixels + preDummyPixels + nonDummyColsPerLine) * 2, passedDummyPixelArray, (i * numColsTotal + preDummyPixels + frameW) * 2, postDummyPixels * 2);
                }

                // Source and output image rows both begin right after the top dummy rows, so the
                // target Y shifts nothing.
                int imageStartDataRow = numRowDummyPixelsAtTop;
                int imageStartFrameRow = numRowDummyPixelsAtTop;
                int imageStopFrameRow = imageStartFrameRow + frameH;

                for (int i = imageStartFrameRow; i < imageStopFrameRow; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * binnedRowStridePixels * 2, passedDummyPixelArray, imageStartDataRow * numColsTotal * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * binnedRowStridePixels + preDummyPixels + skipToXPos) * 2, passedDummyPixelArray, (imageStartDataRow * numColsTotal + preDummyPixels) * 2, frameW * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * binnedRowStridePixels + preDummyPixels + nonDummyColsPerLine) * 2, passedDummyPixelArray, (imageStartDataRow * numColsTotal + preDummyPixels + frameW) * 2, postDummyPixels * 2);
                    imageStartDataRow++;
                }

                imageStartDataRow = numRowDummyPixelsAtTop + frameH;
                imageStartFrameRow = numRowDummyPixelsAtTop + frameH;
                imageStopFrameRow = imageStartFrameRow + numRowDummyPixelsAtBottom;

                for (int i = imageStartFrameRow; i < imageStopFrameRow; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * binnedRowStridePixels * 2, passedDummyPixelArray, imageStartDataRow * numColsTotal * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * binnedRowStridePixels + preDummyPixels + skipToXPos) * 2, passedDummyPixelArray, (imageStartDataRow * numColsTotal + preDummyPixels) * 2, frameW * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * binnedRowStridePixels + preDummyPixels + nonDummyColsPerLine) * 2, passedDummyPixelArray, (imageStartDataRow * numColsTotal + preDummyPixels + frameW) * 2, postDummyPixels * 2);
                    imageStartDataRow++;
                }

                frameMetaData.DataPixelBitDepth = (int)dataPixelBitDepth16;
                // The new array's image starts at its own origin, so frameArea becomes (0, 0,
                // frameW, frameH).
                frameArea = new LanvenoRect(0, 0, frameW, frameH);

                frameAreaTotal = new LanvenoRect(0, 0, preDummyPixels + frameW + postDummyPixels, numRowDummyPixelsAtTop + frameH + numRowDummyPixelsAtBottom);

                lowGainDummyPixelArray = passedDummyPixelArray;
            }
        }

        /// <summary>
        /// Unbinned one-channel crop. It cuts the columns of an array whose rows are
        /// frameAreaTotal.W samples wide down to target X and W, keeping every dummy row and
        /// column, when X differs from the metadata start column or W from frameArea.W. Image rows
        /// are read right after the top dummy rows for target H rows. Afterwards the new array,
        /// frameArea, frameAreaTotal and the metadata's image bounds all describe the crop.
        /// </summary>
        private static void GetTargetArraysHighAndLowCobaltOneChannel(LanvenoProFrameMetadata frameMetaData,
                                                                ref ushort[] lowGainDummyPixelArray,
                                                                ref LanvenoRect frameAreaTotal,
                                                                ref LanvenoRect frameArea,
                                                         LanvenoRect targetImageArea)
        {
            const int dataPixelBitDepth16 = BITS_PER_PIXEL_16;

            int numRowDummyPixelsAtTop = frameMetaData.PreDummyRows;
            int numRowDummyPixelsAtBottom = frameMetaData.PostDummyRows;

            int preDummyPixels = frameMetaData.PreDummyPixelsPerRow;
            int postDummyPixels = frameMetaData.PostDummyPixelsPerRow;

            // Output row width: the kept dummy columns on both sides of the target width.
            int numColsTotal = preDummyPixels + targetImageArea.W + postDummyPixels;

            if (targetImageArea.X != frameMetaData.ImageStartColumn || targetImageArea.W != frameArea.W)
            {
                int numRowsTotal = numRowDummyPixelsAtTop + targetImageArea.H + numRowDummyPixelsAtBottom;

                ushort[] passedDummyPixelArray = new ushort[numRowsTotal * numColsTotal];

                for (int i = 0; i < numRowDummyPixelsAtTop; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, passedDummyPixelArray, i * numColsTotal * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + targetImageArea.X) * 2, passedDummyPixelArray, (i * numColsTotal + preDummyPixels) * 2, targetImageArea.W * 2);
                    // Post-dummy columns are looked up at pre + frameArea.W in the source, after
                    // the current image width rather than the target's.
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + frameArea.W) * 2, passedDummyPixelArray, (i * numColsTotal + preDummyPixels + targetImageArea.W) * 2, postDummyPixels * 2);
                }

                int imageStartIndex = numRowDummyPixelsAtTop;
                int imageStopIndex = imageStartIndex + targetImageArea.H;
                for (int i = imageStartIndex; i < imageStopIndex; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, passedDummyPixelArray, imageStartIndex * numColsTotal * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + targetImageArea.X) * 2, passedDummyPixelArray, (imageStartIndex * numColsTotal + preDummyPixels) * 2, targetImageArea.W * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + frameArea.W) * 2, passedDummyPixelArray, (imageStartIndex * numColsTotal + preDummyPixels + targetImageArea.W) * 2, postDummyPixels * 2);
                    imageStartIndex++;
                }

                imageStartIndex = numRowDummyPixelsAtTop + targetImageArea.H;
                // Both indices restart at the row after the copied image rows. imageStartIndex
                // tracks output rows and the loop variable tracks source rows, so source
                // post-dummy rows are read from top dummies plus target H onward.
                imageStopIndex = numRowDummyPixelsAtTop + targetImageArea.H;
                int stopRow = imageStopIndex + numRowDummyPixelsAtBottom;
                for (int i = imageStopIndex; i < stopRow; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, passedDummyPixelArray, imageStartIndex * numColsTotal * 2, preDummyPixels * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + targetImageArea.X) * 2, passedDummyPixelArray, (imageStartIndex * numColsTotal + preDummyPixels) * 2, targetImageArea.W * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + preDummyPixels + frameArea.W) * 2, passedDummyPixelArray, (imageStartIndex * numColsTotal + preDummyPixels + targetImageArea.W) * 2, postDummyPixels * 2);
                    imageStartIndex++;
                }

                frameMetaData.DataPixelBitDepth = (int)dataPixelBitDepth16;

                // lowGainDummyPixelArray is at the new size therefore 0,0 is the corner
                frameArea = new LanvenoRect(0, 0, targetImageArea.W, targetImageArea.H);

                // added for when cropping happens
                frameMetaData.ImageStartRow = targetImageArea.Y;
                frameMetaData.ImageStopRow = targetImageArea.Y + targetImageArea.H - 1;
                frameMetaData.ImageStartColumn = targetImageArea.X;
                frameMetaData.ImageStopColumn = targetImageArea.X + targetImageArea.W - 1;

                frameAreaTotal = new LanvenoRect(0, 0, preDummyPixels + targetImageArea.W + postDummyPixels, numRowDummyPixelsAtTop + targetImageArea.H + numRowDummyPixelsAtBottom);

                lowGainDummyPixelArray = passedDummyPixelArray;
            }
        }

        /// <summary>
        /// Binned counterpart of GetTargetArraysCobalt. Source rows are numColsTotalHalf samples
        /// wide, the binned half width doubled. The target's size is converted to binned columns
        /// and rows, rounding each side of the sensor middle up separately when the target
        /// straddles it. The output, with dummy rows and columns only when the keep flags ask for
        /// them, replaces pixelArray. frameArea returns the binned X, Y, width and height.
        /// </summary>
        private static void GetTargetArraysCobaltBinning(LanvenoProFrameMetadata frameMetaData,
                                                            ref ushort[] pixelArray,
                                                            out LanvenoRect frameArea,
                                                            LanvenoRect targetImageArea,
                                                            bool keepDummyRows = false,
                                                            bool keepDummyPixelsInRows = false)
        {
            // constant values
            const int dataPixelBitDepth16 = BITS_PER_PIXEL_16;

            // parameters
            int halfHorizontalPixels = frameMetaData.HorizontalPixels / 2;
            // Half the vertical pixel count, used to test whether the vertical window straddles the
            // middle.
            int halfVerticalPixels = frameMetaData.VerticalPixels / 2;

            // how wide is the "scrambled" data buffer
            int numColsTotalHalf = (((int)Math.Ceiling((double)(halfHorizontalPixels) / frameMetaData.HorizontalBinning))) * 2;
            // Binned image columns per source row, without dummies; marks where the post-dummy
            // columns start. Example: 100 columns with 4 + 4 dummies at binning 3 give ceil(92/2)
            // = 46, then ceil(46/3) = 16, doubled to 32.
            int numColsInDataBufferTotalTemp = (int)(Math.Ceiling((double)Math.Ceiling((double)(frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow)) / 2) / (double)(frameMetaData.HorizontalBinning))) * 2;

            // Target position in binned units by integer division, so X 41 at binning 2 gives 20.
            int frameAreaX = targetImageArea.X / frameMetaData.HorizontalBinning;
            int frameAreaY = targetImageArea.Y / frameMetaData.VerticalBinning;

            // target area
            int halfImageRows = (int)System.Math.Ceiling((double)(frameMetaData.VerticalPixels) / (double)(2.0 * frameMetaData.VerticalBinning));

            // calculate the end width, height
            int endWidthPreChannelSplit;
            // endWidthPostChannelSplit holds the binned row count of the target, found the same
            // way as the width but along Y.
            int endWidthPostChannelSplit;
            if (targetImageArea.X <= frameMetaData.HorizontalPixels / 2) // rows in channel1 (left)
            {
                if (targetImageArea.X + targetImageArea.W >= halfHorizontalPixels) // rows stradle the two channels (left)
                {
                    endWidthPreChannelSplit = (
                        (int)Math.Ceiling((double)(halfHorizontalPixels - targetImageArea.X) / frameMetaData.HorizontalBinning)
                        + (int)Math.Ceiling((double)(targetImageArea.X + targetImageArea.W - halfHorizontalPixels) / frameMetaData.HorizontalBinning)
                    );
                }
                else // rows in channel 1
                {
                    endWidthPreChannelSplit = (
                        (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning)
                    );
                }
            }
            else // rows in channel 2
            {
                endWidthPreChannelSplit = (
                    (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning)
                );
            }

            if (targetImageArea.Y <= frameMetaData.VerticalPixels / 2) // rows in channel1 (left)
            {
                if (targetImageArea.Y + targetImageArea.H >= halfVerticalPixels) // rows stradle the two channels (left)
                {
                    // Example: 100 sensor rows, target Y 40 and H 50 at vertical binning 2 give
                    // ceil(10/2) + ceil(40/2) = 5 + 20 = 25 binned rows.
                    endWidthPostChannelSplit = (
                        (int)Math.Ceiling((double)(halfVerticalPixels - targetImageArea.Y) / frameMetaData.VerticalBinning)
                        + (int)Math.Ceiling((double)(targetImageArea.Y + targetImageArea.H - halfVerticalPixels) / frameMetaData.VerticalBinning)
                    );
                }
                else // rows in channel 1
                {
                    endWidthPostChannelSplit = (
                        (int)Math.Ceiling((double)targetImageArea.H / (double)frameMetaData.VerticalBinning)
                    );
                }
            }
            else // rows in channel 2
            {
                endWidthPostChannelSplit = (
                    (int)Math.Ceiling((double)targetImageArea.H / (double)frameMetaData.VerticalBinning)
                );
            }

            // Just math
            int preDummyRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning;
            // Dummy counts are truncated by integer division, so 5 post-dummy rows at binning 2
            // keep 2.
            int postDummyRows = frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            int preDummyPixels = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            // Both dummy blocks, not only the leading one, are added when the matching keep flag
            // is set.
            var preDummyRowsTerm = keepDummyRows ? preDummyRows + postDummyRows : 0;
            var preDummyColsTerm = keepDummyPixelsInRows ? preDummyPixels + postDummyPixels : 0;
            var offsetColsTerm = keepDummyPixelsInRows ? preDummyPixels : 0;

            // Output size: binned target width and height plus any kept dummy columns and rows.
            int numColsTotal = endWidthPreChannelSplit + preDummyColsTerm;
            int numRowsTotal = endWidthPostChannelSplit + preDummyRowsTerm;

            // ushort size =2,
            const int sizeOfUShort = 2;

            ushort[] passedDummyPixelArray = new ushort[numColsTotal * numRowsTotal];

            // Byte offsets within a row, as in the unbinned crop but in binned columns: the target
            // start after the pre-dummies, the source start of the post-dummies, and the output
            // position of the post-dummies.
            int unscrambleRowOffset = (preDummyPixels + frameAreaX) * sizeOfUShort;
            int unscrambleRowStartRightChannelOffset = (preDummyPixels + numColsInDataBufferTotalTemp) * sizeOfUShort;
            int unscrambleRowEndRightChannelOffset = (preDummyPixels + endWidthPreChannelSplit) * sizeOfUShort;

            if (keepDummyRows && preDummyRows > 0)
            {
                for (int i = 0; i < preDummyRows; i++)
                {
                    int rowInDataBufferByteOffset = i * numColsTotalHalf * sizeOfUShort;
                    int rowInOutDataBufferByteOffset = i * numColsTotal * sizeOfUShort;

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset, preDummyPixels * sizeOfUShort);
                    }

                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + offsetColsTerm * sizeOfUShort, endWidthPreChannelSplit * sizeOfUShort);

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowStartRightChannelOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + unscrambleRowEndRightChannelOffset, postDummyPixels * sizeOfUShort);
                    }
                }
            }

            // When dummy rows are dropped, the output starts at row 0, since numRowsTotal is then
            // only the binned image height.
            int dataBufferStartRow = keepDummyRows ? preDummyRows : 0;
            // Source image rows start after the binned pre-dummy rows and may be moved down by the
            // cases below.
            int frameBufferStartRow = preDummyRows;
            int totalFrameAreaH = endWidthPostChannelSplit;

            // Image above the middle (tested on the metadata's unbinned stop row): the copy starts
            // right after the dummy rows, and the doubled height places the post-dummy rows.
            if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2) // channel 2
            {
                totalFrameAreaH *= 2;
            }
            else if (targetImageArea.Y > frameMetaData.VerticalPixels / 2) // rows in channel 1
            {
                // Target strictly below the middle (tested on target Y with >): the image rows
                // start one binned target height further down.
                frameBufferStartRow += endWidthPostChannelSplit;
                totalFrameAreaH *= 2;
            }
            else if (targetImageArea.Y > frameMetaData.VerticalPixels - (targetImageArea.Y + targetImageArea.H)) // rows straddle the two channels (top)
            {
                // Example: 100 rows at vertical binning 2 (halfImageRows 25) with target Y 40, H
                // 50 (frameAreaY 20, 25 binned rows) give shortRows = 50 - 45 = 5. The copy starts
                // 15 rows past the dummies, and the block spans 40 rows.
                int shortRows = 2 * halfImageRows - (frameAreaY + endWidthPostChannelSplit);
                frameBufferStartRow += frameAreaY - shortRows;
                // The post-dummy position is measured from the short-row count, as in the
                // unbinned crop.
                totalFrameAreaH = 2 * (halfImageRows - shortRows);
            }
            else // rows stradle the two channels (bottom)
            {
                // Example: halfImageRows 25 and frameAreaY 10 give a 30-row block starting right
                // after the dummies.
                totalFrameAreaH = 2 * (halfImageRows - frameAreaY);
            }

            // Copies endWidthPostChannelSplit source rows, which is the binned target height.
            int stopRow = frameBufferStartRow + endWidthPostChannelSplit;

            for (int i = frameBufferStartRow; i < stopRow; i++)
            {
                int rowInDataBufferByteOffset = i * numColsTotalHalf * sizeOfUShort;
                int rowInOutDataBufferByteOffset = dataBufferStartRow * numColsTotal * sizeOfUShort;

                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset, preDummyPixels * sizeOfUShort);
                }

                Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + offsetColsTerm * sizeOfUShort, endWidthPreChannelSplit * sizeOfUShort);

                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowStartRightChannelOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + unscrambleRowEndRightChannelOffset, postDummyPixels * sizeOfUShort);
                }

                // this is the real output buffer but I didn't want to have to do more math
                // to put it in the for loop
                dataBufferStartRow++;

                frameBufferStartRow++;
            }

            if (keepDummyRows && postDummyRows > 0)
            {
                dataBufferStartRow = preDummyRows + endWidthPostChannelSplit;
                // Post-dummy source rows follow the whole block; in the output they follow the
                // copied image rows.
                frameBufferStartRow = preDummyRows + totalFrameAreaH;

                stopRow = frameBufferStartRow + postDummyRows;

                for (int i = frameBufferStartRow; i < stopRow; i++)
                {
                    int rowInDataBufferByteOffset = i * numColsTotalHalf * sizeOfUShort;
                    int rowInOutDataBufferByteOffset = dataBufferStartRow * numColsTotal * sizeOfUShort;

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset, preDummyPixels * sizeOfUShort);
                    }

                    Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + offsetColsTerm * sizeOfUShort, endWidthPreChannelSplit * sizeOfUShort);

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, rowInDataBufferByteOffset + unscrambleRowStartRightChannelOffset, passedDummyPixelArray, rowInOutDataBufferByteOffset + unscrambleRowEndRightChannelOffset, postDummyPixels * sizeOfUShort);
                    }

                    // this is the real output buffer but I didn't want to have to do more math
                    // to put it in the for loop
                    dataBufferStartRow++;

                    frameBufferStartRow++;
                }
            }

            frameMetaData.DataPixelBitDepth = (int)dataPixelBitDepth16;

            // added for when cropping happens
            frameMetaData.ImageStartRow = targetImageArea.Y;
            // The stop row is target Y plus the binned row count minus one, so Y 40 with 25 binned
            // rows gives 64. The stop column is built the same way from X and the binned width.
            frameMetaData.ImageStopRow = targetImageArea.Y + endWidthPostChannelSplit - 1;

            frameMetaData.ImageStartColumn = targetImageArea.X;
            frameMetaData.ImageStopColumn = targetImageArea.X + endWidthPreChannelSplit - 1;

            // Carries the binned origin and size; GetUnscrambledCobaltImageData takes its W and H
            // as the frame size.
            frameArea = new LanvenoRect(frameAreaX, frameAreaY, endWidthPreChannelSplit, endWidthPostChannelSplit);

            pixelArray = passedDummyPixelArray;
        }

        /// <summary>
        /// Checks that byteCount bytes starting at startByte lie inside rawData. A zero count
        /// passes even for a null array, since nothing will be read. A negative count, a negative
        /// start or a null array fails. Example: 800 bytes from index 100 need an array of at least
        /// 900 bytes.
        /// </summary>
        private static bool RawDataHolds(byte[] rawData, long startByte, long byteCount)
        {
            if (byteCount == 0)
            {
                return true;
            }

            // The operands are longs, so startByte + byteCount cannot overflow for large frames.
            return rawData != null && byteCount > 0 && startByte >= 0 && startByte + byteCount <= rawData.Length;
        }

        /// <summary>
        /// Returns how many bytes past the start the two-channel unscramble loops reach. They take
        /// raw lines in pairs, so the last line read has index 2 * linesPerChannel - 1. Its far
        /// pointer starts farOffset bytes into that line and moves 2 bytes for each of
        /// ceil(pixelsPerLine / 2) steps. Example: 2 lines per channel, 200-byte lines, offset 100
        /// and 100 pixels give 3 * 200 + 100 + 100 = 800 bytes, exactly four lines.
        /// </summary>
        private static long TwoChannelReadBytes(int linesPerChannel, int lineBytes, int farOffset, int pixelsPerLine)
        {
            // No lines or no pixels means nothing is read, and a zero count passes RawDataHolds.
            if (linesPerChannel <= 0 || pixelsPerLine <= 0)
            {
                return 0;
            }

            // -1 is a negative count, which RawDataHolds always rejects.
            if (lineBytes < 0 || farOffset < 0)
            {
                return -1;
            }

            // (pixelsPerLine + 1) / 2 is the loop's step count, so 5 pixels give 3 steps.
            return (2L * linesPerChannel - 1) * lineBytes + farOffset + 2L * ((pixelsPerLine + 1) / 2);
        }

        /// <summary>
        /// Unscrambles an unbinned two-channel frame into one ushort per pixel. Raw lines alternate
        /// between channels: even lines fill output rows from the top down, and odd lines fill them
        /// from the bottom up. Within a line, the first half goes in order to the start of the
        /// output row and the second half is written backward from the row's end. The two bytes of
        /// each sample are swapped. On a failed size check or an exception, both rectangles stay
        /// null.
        /// </summary>
        private static unsafe void GetStraightCobaltImageData(
            byte[] rawData,
            int currentIndex,
            out ushort[] pixelArray,
            LanvenoProFrameMetadata frameMetaData,
            out LanvenoRect frameAreaTotal,
            out LanvenoRect frameArea)
        {
            frameAreaTotal = frameArea = null;

            int frameAreaY = frameMetaData.ImageStartRow;
            int frameAreaYE = frameMetaData.ImageStopRow;
            int frameAreaH = frameAreaYE - frameAreaY + 1;
            int lineW = frameMetaData.HorizontalPixels;
            int numLines = frameMetaData.VerticalPixels;

            int imageH = frameAreaYE - frameAreaY + 1;
            int frameAreaW = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;

            int halfImageRows = numLines / 2;

            // Straddling case: the block height is the larger side of the middle row. For example,
            // 100 sensor rows with image rows 40 to 89 give max(10, 40) = 40.
            if ((frameAreaYE + 1 >= halfImageRows && frameAreaY < halfImageRows)) // rows stradle the two channels
            {
                imageH = Math.Max(Math.Abs(halfImageRows - frameAreaY), Math.Abs(frameAreaYE - halfImageRows + 1));
            }

            // Doubled for the two channels and then widened by the dummy rows, so 40 becomes 80,
            // and with 2 + 2 dummy rows, 84.
            imageH *= 2;
            imageH += frameMetaData.PreDummyRows + frameMetaData.PostDummyRows;

            // Allocated before the size check, so a failed check still hands back an all-zero
            // array.
            pixelArray = new UInt16[imageH * lineW];

            try
            {
                // Each channel gets half the rows. A raw line is lineW samples, or 2 * lineW
                // bytes, and its far half starts lineW bytes in.
                if (!RawDataHolds(rawData, (long)currentIndex, TwoChannelReadBytes(imageH / 2, lineW * 2, lineW, lineW)))
                {
                    return;
                }

                fixed (ushort* upArr = pixelArray)
                fixed (byte* bArr = rawData)
                {
                    // All raw offsets are relative to currentIndex within rawData.
                    byte* rawDataArray = bArr + currentIndex;

                    // lineWInBytes is the byte offset of the far half of a raw line, and
                    // lineWInUShorts is the byte length of a whole line.
                    int lineWInBytes = lineW;
                    int lineWInUShorts = lineW * 2;

                    // An odd dummy-row total makes imageH odd, and the middle output row is then
                    // left at zero.
                    int numLinesPerChannel = imageH / 2;

                    int dataBufferStartRow = 0;
                    int frameBufferStartRow = 0;

                    while (dataBufferStartRow < numLinesPerChannel)
                    {
                        // handle the channels instead of having to start over
                        byte* top = (byte*)upArr + (dataBufferStartRow * lineWInUShorts);
                        // topFar is the last sample of the same output row. It walks backward
                        // while the raw far pointer walks forward, which reverses the second half.
                        byte* topFar = top + lineWInUShorts - 2;
                        byte* bottom = (byte*)upArr + ((imageH - dataBufferStartRow - 1) * lineWInUShorts);
                        byte* bottomFar = bottom + lineWInUShorts - 2;

                        byte* rawDataTop = rawDataArray + (frameBufferStartRow * lineWInUShorts);
                        byte* rawDataTopFar = rawDataTop + lineWInBytes;
                        byte* rawDataBottom = rawDataArray + ((frameBufferStartRow + 1) * lineWInUShorts);
                        byte* rawDataBottomFar = rawDataBottom + lineWInBytes;

                        // Every pointer moves one sample per step. Over ceil(lineW / 2) steps, the
                        // near and far pointers together fill the lineW samples of a row; with an
                        // odd lineW they meet on the middle sample.
                        for (int j = 0; j < lineW; j += 2)
                        {
                            *(top) = rawDataTop[1];
                            *(top + 1) = rawDataTop[0];
                            *(topFar) = rawDataTopFar[1];
                            *(topFar + 1) = rawDataTopFar[0];
                            *(bottom) = rawDataBottom[1];
                            *(bottom + 1) = rawDataBottom[0];
                            *(bottomFar) = rawDataBottomFar[1];
                            *(bottomFar + 1) = rawDataBottomFar[0];

                            top += 2;
                            topFar -= 2;
                            bottom += 2;
                            bottomFar -= 2;
                            rawDataTop += 2;
                            rawDataBottom += 2;
                            rawDataTopFar += 2;
                            rawDataBottomFar += 2;
                        }

                        dataBufferStartRow++;
                        // Two raw lines are consumed for each pair of output rows.
                        frameBufferStartRow += 2;
                    }

                    frameMetaData.DataPixelBitDepth = (int)BITS_PER_PIXEL_16;
                }

                // frameArea is built from the metadata's image start row, start column, width and
                // height; frameAreaTotal is the full array size including dummy rows.
                frameArea = new LanvenoRect(frameAreaY, frameMetaData.ImageStartColumn, frameAreaW, frameAreaH);
                frameAreaTotal = new LanvenoRect(0, 0, lineW, imageH);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same unscramble as the unbinned version, but lines are the binned half-line width
        /// doubled. Dummy rows are not added. The output array is numRowsBothChannels rows by
        /// numColsTotalHalf columns.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataWithBinning(
            byte[] rawData,
            int currentIndex,
            out ushort[] pixelArray,
            LanvenoProFrameMetadata frameMetaData)
        {
            // HorizontalPixels / 2 is an integer division done before rounding, so 101 columns at
            // binning 2 give 50 / 2 = 25 per half and 50 per row.
            int numColsTotalHalf = (((int)Math.Ceiling((double)(frameMetaData.HorizontalPixels / 2) / (double)frameMetaData.HorizontalBinning))) * 2;

            int numRowsBothChannels;

            // Image wholly above the middle: binned image rows, rounded up and doubled for the two
            // channels. For example, 30 rows at binning 4 give 8 * 2 = 16.
            if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2) // channel 2
            {
                numRowsBothChannels = (int)Math.Ceiling((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning) * 2;
            }
            else if (frameMetaData.ImageStartRow >= frameMetaData.VerticalPixels / 2) // rows in channel 1
            {
                // Image wholly at or below the middle uses the same count.
                numRowsBothChannels = (int)Math.Ceiling((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning) * 2;
            }
            else
            {
                int rowsInTop;

                // The idea for this computation is that given that the start row crosses the
                // area between the channels, determine which side of the channel divide the
                // start is located closest to.  If the start is on the side of the divide that
                // corresponds to being closer to the upper (bottom) of the image then
                // The number of image rows included in the frame is computed starting at
                // start and stopping at the top (bottom) of the image.
                if (frameMetaData.VerticalPixels - frameMetaData.ImageStopRow < frameMetaData.ImageStartRow)
                {
                    // Example: 100 sensor rows with image rows 40 to 89. Since 100 - 89 = 11 is
                    // below 40, rowsInTop = 89 - 50 = 39, which at binning 2 gives ceil(19.5) = 20
                    // per channel and 40 rows in all.
                    rowsInTop = frameMetaData.ImageStopRow - (int)Math.Ceiling(frameMetaData.VerticalPixels / 2.0); // if the startRow is closer to the bottom half of the image then use the bottom stopRow instead
                }
                else
                {
                    // Example: for rows 20 to 69, 31 is not below 20, so rowsInTop = 50 - 20 = 30,
                    // giving 15 per channel and 30 rows at binning 2.
                    rowsInTop = (int)Math.Ceiling((double)(frameMetaData.VerticalPixels / 2) - frameMetaData.ImageStartRow);
                }

                numRowsBothChannels = (int)Math.Ceiling((double)rowsInTop / frameMetaData.VerticalBinning) * 2;
            }

            pixelArray = new ushort[numRowsBothChannels * numColsTotalHalf];

            try
            {
                // Raw lines here are numColsTotalHalf samples, so a line is 2 * numColsTotalHalf
                // bytes and its far half starts numColsTotalHalf bytes in.
                if (!RawDataHolds(rawData, (long)currentIndex, TwoChannelReadBytes(numRowsBothChannels / 2, numColsTotalHalf * 2, numColsTotalHalf, numColsTotalHalf)))
                {
                    // On this path a null array is the failure signal that
                    // GetUnscrambledCobaltImageData checks.
                    pixelArray = null;
                    return;
                }

                fixed (ushort* upArr = pixelArray)
                fixed (byte* bArr = rawData)
                {
                    byte* rawDataArray = bArr + currentIndex;

                    int lineWInBytes = numColsTotalHalf;
                    int lineWInUShorts = numColsTotalHalf * 2;
                    int numLinesPerChannel = numRowsBothChannels / 2;

                    int dataBufferStartRow = 0;
                    int frameBufferStartRow = 0;

                    while (dataBufferStartRow < numLinesPerChannel)
                    {
                        // handle the channels instead of having to start over
                        byte* top = (byte*)upArr + (dataBufferStartRow * lineWInUShorts);
                        byte* topFar = top + lineWInUShorts - 2;
                        // Same mirrored order as the unbinned unscramble: even raw lines fill rows
                        // from the top, and odd ones fill rows from the bottom.
                        byte* bottom = (byte*)upArr + ((numRowsBothChannels - dataBufferStartRow - 1) * lineWInUShorts);
                        byte* bottomFar = bottom + lineWInUShorts - 2;

                        byte* rawDataTop = rawDataArray + (frameBufferStartRow * lineWInUShorts);
                        byte* rawDataTopFar = rawDataTop + lineWInBytes;
                        byte* rawDataBottom = rawDataArray + ((frameBufferStartRow + 1) * lineWInUShorts);
                        byte* rawDataBottomFar = rawDataBottom + lineWInBytes;

                        for (int j = 0; j < numColsTotalHalf; j += 2)
                        {
                            *(top) = rawDataTop[1];
                            *(top + 1) = rawDataTop[0];
                            *(topFar) = rawDataTopFar[1];
                            *(topFar + 1) = rawDataTopFar[0];
                            *(bottom) = rawDataBottom[1];
                            *(bottom + 1) = rawDataBottom[0];
                            *(bottomFar) = rawDataBottomFar[1];
                            *(bottomFar + 1) = rawDataBottomFar[0];

                            top += 2;
                            topFar -= 2;
                            bottom += 2;
                            bottomFar -= 2;
                            rawDataTop += 2;
                            rawDataBottom += 2;
                            rawDataTopFar += 2;
                            rawDataBottomFar += 2;
                        }

                        dataBufferStartRow++;
                        frameBufferStartRow += 2;
                    }
                }

                frameMetaData.DataPixelBitDepth = (int)BITS_PER_PIXEL_16;
            }
            catch (Exception)
            {
                // An exception is also reported through a null array.
                pixelArray = null;
            }
        }

        /// <summary>
        /// Unscrambles a single-channel binned frame, dummy rows included, into numRowsTotal by
        /// numColsTotal samples. Raw lines are read straight through with each sample's bytes
        /// swapped. The quadrant flags decide where each line lands: upper quadrants fill rows from
        /// the top, lower ones from the bottom, and right quadrants write each row backward from
        /// its last sample. A failed size check or an exception leaves both rectangles null.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataWithBinningOneChannel(
            byte[] rawData,
            int currentIndex,
            out ushort[] lowGainDummyPixelArray,
            LanvenoProFrameMetadata frameMetaData,
            out LanvenoRect frameAreaTotal,
            out LanvenoRect frameArea)
        {
            frameAreaTotal = frameArea = null;

            // Dummy rows are added before binning and the sum is rounded up, so 50 image rows plus
            // 2 + 2 dummies at binning 4 give ceil(54/4) = 14.
            int numRowsTotal = (int)Math.Ceiling((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning);
            // Post-dummy columns and the remaining columns are binned separately, each rounded up,
            // so 100 columns with 4 post-dummies at binning 3 give 32 + 2 = 34.
            int numColsTotal = (int)Math.Ceiling((double)(frameMetaData.HorizontalPixels - frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning);

            int frameH = (int)Math.Ceiling((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning);
            int frameW = (int)Math.Ceiling((double)(frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning);

            lowGainDummyPixelArray = new UInt16[numColsTotal * numRowsTotal];

            try
            {
                // One-channel raw data is a plain block of rows times columns times two bytes.
                // Math.Max turns a negative size into zero, and the loops then copy nothing.
                if (!RawDataHolds(rawData, (long)currentIndex, (long)Math.Max(numRowsTotal, 0) * Math.Max(numColsTotal, 0) * SizeOfUShort))
                {
                    return;
                }

                fixed (ushort* upArr2 = lowGainDummyPixelArray)
                fixed (byte* bArr = rawData)
                {
                    byte* rawDataArray = bArr + currentIndex;

                    int lineSizeInBytesInUShorts = numColsTotal * 2;

                    int dataBufferStartRow = 0;
                    for (int i = 0; i < numRowsTotal; i++)
                    {
                        byte* rawDataLineSelect = rawDataArray + (dataBufferStartRow * lineSizeInBytesInUShorts);
                        byte* nextLowGainDataFromCam;
                        // The flags are tested in order, so the first one set decides the
                        // placement; the final branch handles the lower-right case.
                        if (frameMetaData.QuadrantUpperLeft)
                        {
                            nextLowGainDataFromCam = (byte*)upArr2 + (i * lineSizeInBytesInUShorts);
                        }
                        else if (frameMetaData.QuadrantUpperRight)
                        {
                            // Upper right: the line starts at the last sample of row i and is
                            // written right to left.
                            nextLowGainDataFromCam = (byte*)upArr2 + ((i + 1) * lineSizeInBytesInUShorts) - 2;
                        }
                        else if (frameMetaData.QuadrantLowerLeft)
                        {
                            // Lower left: raw line i goes to row numRowsTotal - 1 - i, filling
                            // from the bottom.
                            nextLowGainDataFromCam = (byte*)upArr2 + ((numRowsTotal - i - 1) * lineSizeInBytesInUShorts);
                        }
                        else
                        {
                            nextLowGainDataFromCam = (byte*)upArr2 + ((numRowsTotal - i) * lineSizeInBytesInUShorts) - 2; // QLR
                        }

                        // One sample per step here, since the whole line belongs to one channel.
                        for (int j = 0; j < numColsTotal; j++)
                        {
                            *(nextLowGainDataFromCam) = rawDataLineSelect[1];
                            *(nextLowGainDataFromCam + 1) = rawDataLineSelect[0];

                            rawDataLineSelect += 2;

                            if (frameMetaData.QuadrantUpperLeft || frameMetaData.QuadrantLowerLeft)
                            {
                                nextLowGainDataFromCam += 2;
                            }
                            else if (frameMetaData.QuadrantUpperRight || frameMetaData.QuadrantLowerRight)
                            {
                                nextLowGainDataFromCam -= 2; // QLR
                            }
                        }

                        dataBufferStartRow++;
                    }
                }

                frameMetaData.DataPixelBitDepth = (int)BITS_PER_PIXEL_16;

                // frameArea is the binned image size without dummies; frameAreaTotal is the full
                // array.
                frameArea = new LanvenoRect(0, 0, frameW, frameH);

                frameAreaTotal = new LanvenoRect(0, 0, numColsTotal, numRowsTotal);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Two-channel unscramble that skips the dummy rows and the pre-dummy columns and keeps
        /// frameW samples per output row. Raw rows stay HorizontalPixels samples wide. Each output
        /// row takes its first half from the start of a raw line and its second half, reversed,
        /// from the raw line's second half. Rows follow the same top-down and bottom-up order as
        /// GetStraightCobaltImageData. frameAreaTotal stays null on a failed size check or an
        /// exception.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataWithStats2(
            byte[] rawData,
            int currentIndex,
            out ushort[] lowGainDummyPixelArray,
            LanvenoProFrameMetadata frameMetaData,
            out LanvenoRect frameAreaTotal)
        {
            frameAreaTotal = null;

            int numRowsTotal = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int numColsTotal = frameMetaData.HorizontalPixels;
            int frameW = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;

            lowGainDummyPixelArray = new UInt16[frameW * numRowsTotal];

            try
            {
                // Example: 4 pre-dummy columns, 2 pre-dummy rows and 100 columns put the first
                // image sample (4 + 100 * 2) * 2 = 408 bytes past currentIndex.
                long firstPixelByte = (long)currentIndex + ((long)frameMetaData.PreDummyPixelsPerRow + (long)numColsTotal * frameMetaData.PreDummyRows) * 2;
                // The far pointer still starts half a raw line in (numColsTotal bytes), while each
                // pointer covers ceil(frameW / 2) samples.
                if (!RawDataHolds(rawData, firstPixelByte, TwoChannelReadBytes(numRowsTotal / 2, numColsTotal * 2, numColsTotal, frameW)))
                {
                    return;
                }

                fixed (ushort* upArr2 = lowGainDummyPixelArray)
                fixed (byte* bArr = rawData)
                {
                    byte* rawDataArray = bArr + currentIndex;
                    // Applies the same offset that the check above verified.
                    rawDataArray = rawDataArray + (frameMetaData.PreDummyPixelsPerRow + numColsTotal * frameMetaData.PreDummyRows) * 2;

                    int lineSizeInBytesInUShorts = numColsTotal * 2;
                    int lineWInBytes = numColsTotal;
                    int finalLineSizeInBytesInUShorts = frameW * 2;

                    // An odd row count leaves the middle output row at zero.
                    int halfStopRow = numRowsTotal / 2;

                    int dataBufferStartRow = 0;
                    int frameBufferStartRow = 0;
                    while (dataBufferStartRow < halfStopRow)
                    {
                        byte* nextLowGainDataFromCamForTop = (byte*)upArr2 + (dataBufferStartRow * finalLineSizeInBytesInUShorts);
                        byte* nextLowGainDataFromCamForTopFar = (byte*)upArr2 + ((dataBufferStartRow + 1) * finalLineSizeInBytesInUShorts) - 2;
                        byte* nextLowGainDataFromCamForBottom = (byte*)upArr2 + ((numRowsTotal - dataBufferStartRow - 1) * finalLineSizeInBytesInUShorts);
                        byte* nextLowGainDataFromCamForBottomFar = (byte*)upArr2 + ((numRowsTotal - dataBufferStartRow) * finalLineSizeInBytesInUShorts) - 2;

                        byte* rawDataLineSelectTop = rawDataArray + (frameBufferStartRow * lineSizeInBytesInUShorts);
                        byte* rawDataLineSelectTopFar = rawDataLineSelectTop + lineWInBytes;
                        byte* rawDataLineSelectBottom = rawDataArray + ((frameBufferStartRow + 1) * lineSizeInBytesInUShorts);
                        byte* rawDataLineSelectBottomFar = rawDataLineSelectBottom + lineWInBytes;

                        for (int j = 0; j < frameW; j += 2)
                        {
                            *(nextLowGainDataFromCamForTop) = rawDataLineSelectTop[1];
                            *(nextLowGainDataFromCamForTop + 1) = rawDataLineSelectTop[0];
                            *(nextLowGainDataFromCamForTopFar) = rawDataLineSelectTopFar[1];
                            *(nextLowGainDataFromCamForTopFar + 1) = rawDataLineSelectTopFar[0];
                            *(nextLowGainDataFromCamForBottom) = rawDataLineSelectBottom[1];
                            *(nextLowGainDataFromCamForBottom + 1) = rawDataLineSelectBottom[0];
                            *(nextLowGainDataFromCamForBottomFar) = rawDataLineSelectBottomFar[1];
                            *(nextLowGainDataFromCamForBottomFar + 1) = rawDataLineSelectBottomFar[0];

                            nextLowGainDataFromCamForTop += 2;
                            nextLowGainDataFromCamForTopFar -= 2;
                            nextLowGainDataFromCamForBottom += 2;
                            nextLowGainDataFromCamForBottomFar -= 2;
                            rawDataLineSelectTop += 2;
                            rawDataLineSelectBottom += 2;
                            rawDataLineSelectTopFar += 2;
                            rawDataLineSelectBottomFar += 2;
                        }

                        dataBufferStartRow++;
                        frameBufferStartRow += 2;
                    }
                }

                frameMetaData.DataPixelBitDepth = (int)BITS_PER_PIXEL_16;

                frameAreaTotal = new LanvenoRect(0, 0, frameW, numRowsTotal);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unbinned form of the one-channel unscramble. numRowsTotal covers the image rows plus
        /// both dummy blocks, each row is HorizontalPixels samples, and the quadrant flags place
        /// each raw line as in GetStraightCobaltImageDataWithBinningOneChannel.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataOneChannel(
            byte[] rawData,
            int currentIndex,
            out ushort[] lowGainDummyPixelArray,
            LanvenoProFrameMetadata frameMetaData,
            out LanvenoRect frameAreaTotal,
            out LanvenoRect frameArea)
        {
            frameAreaTotal = frameArea = null;

            // Example: image rows 0 to 49 with 2 + 2 dummy rows give 54 rows.
            int numRowsTotal = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows;
            int numColsTotal = frameMetaData.HorizontalPixels;

            int frameH = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int frameW = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;

            lowGainDummyPixelArray = new UInt16[numColsTotal * numRowsTotal];

            try
            {
                // Needs numRowsTotal * HorizontalPixels * 2 bytes from currentIndex, since each
                // line is copied whole.
                if (!RawDataHolds(rawData, (long)currentIndex, (long)Math.Max(numRowsTotal, 0) * Math.Max(numColsTotal, 0) * SizeOfUShort))
                {
                    return;
                }

                fixed (ushort* upArr2 = lowGainDummyPixelArray)
                fixed (byte* bArr = rawData)
                {
                    byte* rawDataArray = bArr + currentIndex;

                    int lineSizeInBytesInUShorts = numColsTotal * 2;

                    int dataBufferStartRow = 0;
                    for (int i = 0; i < numRowsTotal; i++)
                    {
                        byte* rawDataLineSelect = rawDataArray + (dataBufferStartRow * lineSizeInBytesInUShorts);
                        byte* nextLowGainDataFromCam;
                        if (frameMetaData.QuadrantUpperLeft)
                        {
                            nextLowGainDataFromCam = (byte*)upArr2 + (i * lineSizeInBytesInUShorts);
                        }
                        else if (frameMetaData.QuadrantUpperRight)
                        {
                            nextLowGainDataFromCam = (byte*)upArr2 + ((i + 1) * lineSizeInBytesInUShorts) - 2;
                        }
                        else if (frameMetaData.QuadrantLowerLeft)
                        {
                            nextLowGainDataFromCam = (byte*)upArr2 + ((numRowsTotal - i - 1) * lineSizeInBytesInUShorts);
                        }
                        else
                        {
                            nextLowGainDataFromCam = (byte*)upArr2 + ((numRowsTotal - i) * lineSizeInBytesInUShorts) - 2; // QLR
                        }

                        for (int j = 0; j < numColsTotal; j++)
                        {
                            *(nextLowGainDataFromCam) = rawDataLineSelect[1];
                            *(nextLowGainDataFromCam + 1) = rawDataLineSelect[0];

                            rawDataLineSelect += 2;

                            if (frameMetaData.QuadrantUpperLeft || frameMetaData.QuadrantLowerLeft)
                            {
                                nextLowGainDataFromCam += 2;
                            }
                            else if (frameMetaData.QuadrantUpperRight || frameMetaData.QuadrantLowerRight)
                            {
                                nextLowGainDataFromCam -= 2; // QLR
                            }
                        }

                        dataBufferStartRow++;
                    }
                }

                frameMetaData.DataPixelBitDepth = (int)BITS_PER_PIXEL_16;

                frameArea = new LanvenoRect(0, 0, frameW, frameH);

                frameAreaTotal = new LanvenoRect(0, 0, numColsTotal, numRowsTotal);
            }
            catch (Exception)
            {
            }
        }
    }
}
