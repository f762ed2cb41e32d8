/*
 * Bridges managed callers to the native camera library behind DelegatesPro and turns raw frame
 * bytes into 16-bit pixel arrays. Control wrappers that take a device handle generally return -1,
 * or an empty or No device result, for a negative handle before any native call. Cobalt frames go
 * through two steps: an unscramble step byte-swaps each sample and rebuilds the mirrored half-rows
 * and paired top and bottom rows, then a crop step cuts out the requested area and rewrites the
 * frame metadata. The unpack routines expand 12-bit data packed three bytes per two samples. The
 * MergeFrames overloads fit or apply a ratio and offset that replace overflowed high-gain pixels
 * with scaled low-gain ones.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Runtime.CompilerServices;

using LANVENO;
using LANVENO.CameraPro;
using LANVENO.CameraPro.Enums;
using LANVENO.CameraPro.Structs;

namespace ElvoLor
{
    public static class WrapperPro
    {
        public const uint CAM_OVERFLOW = 3800;
		private const Int32 I2C_DEVICE_ID_FPGA = 0x31;
		/// <summary>
		/// Byte width of one 16-bit sample. Buffer.BlockCopy takes byte offsets and byte counts, so
		/// pixel indices are multiplied by this before copying.
		/// </summary>
		const int SizeOfUShort = sizeof(ushort);
        public const int BITS_PER_PIXEL_12 = 12;

        /// <summary>
        /// Written into DataPixelBitDepth by the unscramble and crop routines once their output
        /// holds one 16-bit value per pixel.
        /// </summary>
        public const int BITS_PER_PIXEL_16 = 16;

        static WrapperPro()
        {
        }

        /// <summary>
        /// Returns false without touching the buffers when any argument is null or rawData is
        /// empty. Otherwise UnpackVideoFrame6060 fills finalBuf, and also hdrBuf when the metadata
        /// reports HDR mode, and the result is true. Buffer sizes are not checked here, so arrays
        /// shorter than the geometry in frameMetaData make the unpack throw
        /// IndexOutOfRangeException rather than return false.
        /// </summary>
        public static Boolean GetUnscrambledKepler6060ImageData(Byte[] rawData, UInt16[] finalBuf, UInt16[] hdrBuf, LanvenoProFrameMetadata frameMetaData)
        {
            if (rawData == null || rawData.Length == 0 || finalBuf == null || hdrBuf == null || frameMetaData == null)
            {
                return false;
            }
            UnpackVideoFrame6060(frameMetaData, rawData, finalBuf, hdrBuf);

            return true;
        }

        /// <summary>
        /// Produces a cropped, byte-swapped Cobalt frame in dummyPixelArray. Binned acquisitions go
        /// through GetStraightCobaltImageDataWithBinning and then GetTargetArraysCobaltBinning;
        /// unbinned ones go through GetStraightCobaltImageData and then GetTargetArraysCobalt. The
        /// unscramble step must run first, because the crop step indexes its output by the
        /// acquisition geometry still held in frameMetaData and then overwrites that geometry with
        /// the requested area. The two keep flags decide whether dummy rows and dummy columns
        /// survive the crop.
        /// </summary>
        public static Boolean GetUnscrambledCobaltImageData(Byte[] rawData, Int32 currentIndex, out UInt16[] dummyPixelArray, out int frameW, out int frameH, LanvenoProFrameMetadata frameMetaData, LanvenoRect requestedArea, bool keepDummyRows = false, bool keepDummyPixelsInRows = false)
        {
            // Out values are set before any check, so the early returns for null metadata or a
            // null area leave a null array and a zero size.
            dummyPixelArray = null;
            frameW = 0;
            frameH = 0;
            if (frameMetaData == null) { return false; }
            if (requestedArea == null) { return false; }

            // A binning factor above one on either axis selects the binned path. A factor of
            // exactly one on both axes uses the unbinned path.
            if (frameMetaData.HorizontalBinning > 1 || frameMetaData.VerticalBinning > 1)
            {
                GetStraightCobaltImageDataWithBinning(rawData, currentIndex, out dummyPixelArray, frameMetaData);
                // The binned unscrambler sets the array to null both when rawData is too short for
                // the computed geometry and when the copy throws, so null is its failure signal
                // here.
                if (dummyPixelArray == null)
                {
                    return false;
                }
                LanvenoRect frameAreaTotal;

                GetTargetArraysCobaltBinning(frameMetaData, ref dummyPixelArray, out frameAreaTotal, requestedArea, keepDummyRows, keepDummyPixelsInRows);
                // The size reported to the caller is the binned target extent from the crop step.
                // It does not count dummy columns or rows, even when the keep flags retained them
                // in the array.
                frameW = frameAreaTotal.W;
                frameH = frameAreaTotal.H;
            }
            else
            {
                LanvenoRect frameAreaTotal, frameArea;

                GetStraightCobaltImageData(rawData, currentIndex, out dummyPixelArray,  frameMetaData, out frameAreaTotal, out frameArea);
                // frameArea stays null when the input is too short or the unscramble throws. The
                // array may already be allocated in that case, but the result is still false.
                if (frameArea == null) { return false; }

                GetTargetArraysCobalt(frameMetaData, ref dummyPixelArray, requestedArea, keepDummyRows, keepDummyPixelsInRows);
                // Width and height come from the frameArea that the unscramble step built from the
                // metadata's start and stop columns and rows. That frameArea was read before
                // GetTargetArraysCobalt rewrote those limits.
                frameW = frameArea.W;
                frameH = frameArea.H;
            }
            
            return true;
        }
        
        
        /// <summary>
        /// Crops an array laid out by GetStraightCobaltImageData down to targetImageArea and
        /// replaces pixelArray with the result. The source rows are HorizontalPixels wide and hold
        /// the pre-dummy rows, then the doubled image block, then the post-dummy rows. Each row is
        /// copied in up to three pieces: the pre-dummy columns, the target columns starting at
        /// PreDummyPixelsPerRow + X, and the post-dummy columns that follow the image columns. The
        /// output is targetH high plus both dummy row counts when keepDummyRows is set, and targetW
        /// wide plus both dummy column counts when keepDummyPixelsInRows is set.
        /// </summary>
        private static void GetTargetArraysCobalt(LanvenoProFrameMetadata frameMetaData, ref UInt16[] pixelArray, LanvenoRect targetImageArea, bool keepDummyRows = false, bool keepDummyPixelsInRows = false)
        {
            int targetStartX = targetImageArea.X;
            // Captured before the metadata is overwritten at the end. It later sizes the rows to
            // skip when the area straddles the middle row.
            int startingExposureRow = frameMetaData.ImageStartRow;
            int targetW = targetImageArea.W;
            int targetH = targetImageArea.H;

            // Half the sensor height rounded up: VerticalPixels 100 gives 50, and 101 gives 51.
            int halfVPix = (int)Math.Ceiling(frameMetaData.VerticalPixels / 2d);
            // Image columns per row once both dummy column groups are removed. Added to
            // PreDummyPixelsPerRow, it gives the position where the post-dummy columns start in
            // each source row.
            int colsOfLighlySaturatedImage = frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow);

            //unscrambleOffset calculated using non-const values.. final unscramble offset should add targetStartX, since for odd cases we shouldn't include it (pre dummy pixels come before targetStartX
            int unscrambleOffset = frameMetaData.PreDummyPixelsPerRow + targetStartX;

            int horizPix = frameMetaData.HorizontalPixels;
            int preDummyRows = frameMetaData.PreDummyRows;
            int postDummyRows = frameMetaData.PostDummyRows;
            int preDummyPix = frameMetaData.PreDummyPixelsPerRow;
            int postDummyPix = frameMetaData.PostDummyPixelsPerRow;


            //adapt to include dummy pixels and dummy rows
            int preDummyRowsInBuffer = keepDummyRows ? preDummyRows + postDummyRows : 0;
            // preDummyPixelsInRows counts both dummy column groups. preDummyPixelsLengthInRows
            // counts only the leading group, which is the column where the target pixels begin in
            // each output row.
            int preDummyPixelsInRows = keepDummyPixelsInRows ? preDummyPix + postDummyPix : 0;
            int preDummyPixelsLengthInRows = keepDummyPixelsInRows ? preDummyPix : 0;
            // Example: targetW 200 with 8 pre and 8 post dummy columns kept gives rows of 216
            // pixels. Without keepDummyPixelsInRows the rows are 200 wide.
            int frameW = targetW + preDummyPixelsInRows;
            int frameH = targetH + preDummyRowsInBuffer;


            UInt16[] tmp = new UInt16[frameW * frameH];
            // Byte offsets inside one source row: byteUnscrambleOffset is the first target column
            // and byteLimit the first post-dummy column. byteTargetW is where the post-dummy
            // columns land in an output row that keeps the leading dummies.
            int byteUnscrambleOffset = unscrambleOffset * SizeOfUShort;
            int byteLimit = (preDummyPix + colsOfLighlySaturatedImage) * SizeOfUShort;
            int byteTargetW = (preDummyPix + targetW) * SizeOfUShort;

            int i;
            int sourceOffset, sourceOffsetInFull, targetOffset;

            // Pre-dummy rows sit at the top of the source array and keep the same row index in the
            // output, so source and output offsets differ only in row stride.
            if (keepDummyRows && preDummyRows > 0)
            {

                //first copy pre dummy rows
                for (i = 0; i < preDummyRows; i++)
                {
                    sourceOffset = i * horizPix * SizeOfUShort;
                    sourceOffsetInFull = i * frameW * SizeOfUShort;

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset, tmp, sourceOffsetInFull, preDummyPix * SizeOfUShort);
                    }

                    Buffer.BlockCopy(pixelArray, sourceOffset + byteUnscrambleOffset, tmp, sourceOffsetInFull + preDummyPixelsLengthInRows * SizeOfUShort, targetW * SizeOfUShort);

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset + byteLimit, tmp, sourceOffsetInFull + byteTargetW, postDummyPix * SizeOfUShort);
                    }
                }
            }


            // j2 walks source rows and starts after the pre-dummy rows. i2 walks output rows and
            // starts below the pre-dummy rows only when they were kept.
            int j2 = preDummyRows;


            int i2 = keepDummyRows ? preDummyRows : 0;

            // totalH is the height of the image block in the source, twice the per-half row count.
            // It locates the post-dummy rows, while the branches below pick where inside the block
            // the target rows begin.
            int totalH = targetH;
            // Acquisition wholly above the middle row: the block holds 2 * targetH rows, and the
            // target is its first targetH rows.
            if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2)
            {
                //if acquiring first half
                totalH *= 2;
            }
            else if (frameMetaData.ImageStartRow >= frameMetaData.VerticalPixels / 2)
            {
                // Acquisition wholly below the middle row: the first targetH rows of the block
                // belong to the other half, so copying begins right after them.
                j2 += targetH; //skip the first part of target pixel array
                               //if acquiring second half
                totalH *= 2;
            }
            else
            {
                //ok.., mid way between both halves.. take advantage of the fact that our rec is centered whenever mixing both half WIDE rectangles
                int heightToSkip;
                // Straddling area with more rows above it than below it. Example: VerticalPixels
                // 100, ImageStartRow and Y both 30, H 50. Then heightToSkip = 100 - 80 = 20 rows
                // below the area, copying starts 30 - 20 = 10 rows into the block, and totalH = 2
                // * (50 - 20) = 60. That matches the 60 rows GetStraightCobaltImageData builds for
                // rows 30 to 79.
                if (targetImageArea.Y > frameMetaData.VerticalPixels - (targetImageArea.Y + targetImageArea.H))
                {
                    heightToSkip = 2 * halfVPix - (startingExposureRow + targetH);
                    j2 += startingExposureRow - heightToSkip;
                    totalH = 2 * (halfVPix - heightToSkip);
                }
                else
                {
                    // Straddling area with at least as many rows below as above: the block starts
                    // at the target's first row, so no rows are skipped. Example: Y 20 and H 50 on
                    // 100 rows give totalH = 2 * (50 - 20) = 60, and the first 50 of those rows
                    // are copied.
                    totalH = 2 * (halfVPix - startingExposureRow);
                }
            }

            int targetImageStopRow = j2 + targetH;

            // Each row copies the leading dummy columns only when kept, then targetW pixels from
            // the target column offset, then the trailing dummy columns. The trailing columns are
            // taken from after the image columns, so any columns between the target and that point
            // are dropped.
            for (i = j2; i < targetImageStopRow; i++)
            {
                sourceOffset = i * frameMetaData.HorizontalPixels * SizeOfUShort;
                targetOffset = i2 * frameW * SizeOfUShort;

                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, sourceOffset, tmp, targetOffset, preDummyPix * SizeOfUShort);
                }
                
                Buffer.BlockCopy(pixelArray, sourceOffset + byteUnscrambleOffset, tmp, targetOffset + preDummyPixelsLengthInRows * SizeOfUShort, targetW * SizeOfUShort);
                
                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, sourceOffset + byteLimit, tmp, targetOffset + byteTargetW, postDummyPix * SizeOfUShort);
                }
                i2++;
            }

            // Post-dummy rows follow the whole image block, not just the target rows, so their
            // source starts at preDummyRows + totalH. They are written directly beneath the copied
            // target rows.
            if (keepDummyRows && postDummyRows > 0)
            {
                //then copy post dummy rows
                i2 = preDummyRows + targetH;
                j2 = preDummyRows + totalH;
                int targetStopRow = j2 + postDummyRows;
                for (i = j2; i < targetStopRow; i++)
                {
                    sourceOffset = i * horizPix * SizeOfUShort;
                    targetOffset = i2 * frameW * SizeOfUShort;

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset, tmp, targetOffset, preDummyPix * SizeOfUShort);
                    }
                    Buffer.BlockCopy(pixelArray, sourceOffset + byteUnscrambleOffset, tmp, targetOffset + preDummyPixelsLengthInRows * SizeOfUShort, targetW * SizeOfUShort);
                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset + byteLimit, tmp, targetOffset + byteTargetW, postDummyPix * SizeOfUShort);
                    }
                    i2++;
                }
            }

            // Metadata is rewritten only after all copies because the half-selection tests above
            // read ImageStopRow and ImageStartRow. From here on it describes the cropped area.
            frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
            frameMetaData.ImageStartRow = targetImageArea.Y;
            frameMetaData.ImageStopRow = targetImageArea.Y + targetH - 1;
            frameMetaData.ImageStartColumn = targetImageArea.X;
            frameMetaData.ImageStopColumn = targetImageArea.X + targetW - 1;

            // The caller's reference now points at the new buffer; the source array itself is not
            // modified.
            pixelArray = tmp;
        }
        
        /// <summary>
        /// Crops an unscrambled array that keeps every dummy row and column. It uses
        /// frameAreaTotal.W as the source row stride and frameArea.W as the image width that the
        /// post-dummy columns follow. It returns without change when the target equals the acquired
        /// area and is a band centred on the middle row, with equal rows above and below. Unlike
        /// GetTargetArraysCobalt, it chooses the starting block row from the acquisition rows in
        /// frameMetaData rather than from the target.
        /// </summary>
        private static void GetTargetArraysHighAndLowCobaltOLD(LanvenoProFrameMetadata frameMetaData, ref UInt16[] lowGainDummyPixelArray, ref LanvenoRect frameAreaTotal, ref LanvenoRect frameArea, LanvenoRect targetImageArea)
        {
            int PreDummyRows = frameMetaData.PreDummyRows;
            int PostDummyRows = frameMetaData.PostDummyRows;
            int PreDummyPixelsPerRow = frameMetaData.PreDummyPixelsPerRow;
            int PostDummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow;
            
            // Output rows always carry both dummy column groups around the target columns.
            int totalHoriztonalPix = PreDummyPixelsPerRow + targetImageArea.W + PostDummyPixelsPerRow;

            
            if (targetImageArea.X == frameMetaData.ImageStartColumn && 
                targetImageArea.Y == frameMetaData.ImageStartRow && 
                targetImageArea.W == frameArea.W && 
                targetImageArea.H == frameArea.H &&
                targetImageArea.Y <= frameMetaData.VerticalPixels / 2 &&
                targetImageArea.Y + targetImageArea.H > frameMetaData.VerticalPixels / 2 &&
                frameMetaData.VerticalPixels - (targetImageArea.Y + targetImageArea.H) == targetImageArea.Y)
            {
                //return the entire scrambled array
                return;
            }

            
            // Sized for both dummy row groups plus the target rows, each row totalHoriztonalPix
            // wide.
            UInt16[] tmp = new ushort[(PreDummyRows + targetImageArea.H + PostDummyRows) * (totalHoriztonalPix)];

            int i, j;

            // Each pre-dummy row gets three pieces: the leading dummy columns, the target columns
            // offset by X, and the trailing dummy columns that start right after frameArea.W image
            // columns.
            for (j = 0; j < PreDummyRows; j++)
            {
                Buffer.BlockCopy(lowGainDummyPixelArray, j * frameAreaTotal.W * 2, tmp, j * totalHoriztonalPix * 2, PreDummyPixelsPerRow * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (j * frameAreaTotal.W + PreDummyPixelsPerRow + targetImageArea.X) * 2, tmp, (j * totalHoriztonalPix + PreDummyPixelsPerRow) * 2, targetImageArea.W * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (j * frameAreaTotal.W + PreDummyPixelsPerRow + frameArea.W) * 2, tmp, (j * totalHoriztonalPix + PreDummyPixelsPerRow + targetImageArea.W) * 2, PostDummyPixelsPerRow * 2);
            }

            int ii = PreDummyRows;

            int jj = PreDummyRows;
            // l is the height of the source image block. The branches double it for single-half
            // acquisitions or derive it from the distance to the nearer edge for straddling ones,
            // and jj skips the rows of the block that lie before the target.
            int l = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2)
            {
                //if acquiring first half
                l *= 2;
            }
            else if (frameMetaData.ImageStartRow >= frameMetaData.VerticalPixels / 2)
            {
                jj += frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1; //skip the first part of target pixel array
                
                //if acquiring second half
                l *= 2;
            }
            else if (frameMetaData.VerticalPixels - (frameMetaData.ImageStopRow + 1) < frameMetaData.ImageStartRow)
            {
                // Straddling with fewer rows below the stop row than above the start row. Example:
                // VerticalPixels 100, rows 30 to 79: pixelsFromBottom = 20, jj skips 30 - 20 = 10
                // rows, and l = 100 - 40 = 60.
                int pixelsFromBottom = frameMetaData.VerticalPixels - (frameMetaData.ImageStopRow + 1);
                jj += frameMetaData.ImageStartRow - pixelsFromBottom;
                l = frameMetaData.VerticalPixels - 2 * pixelsFromBottom;
            }
            else
            {
                // Straddling with the start row nearer the top edge: the block height is twice the
                // rows between the start row and the middle row. For example, start row 20 on 100
                // rows gives 60.
                l = (frameMetaData.VerticalPixels / 2 - frameMetaData.ImageStartRow) * 2;
            }

            int targetIFinalOuterupper = jj + targetImageArea.H;
            
            for (i = jj; i < targetIFinalOuterupper; i++)
            {
                Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, tmp, ii * totalHoriztonalPix * 2, PreDummyPixelsPerRow * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + targetImageArea.X) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow) * 2, targetImageArea.W * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + frameArea.W) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow + targetImageArea.W) * 2, PostDummyPixelsPerRow * 2);
                ii++;
            }

            // Post-dummy rows are read from after the full l-row block and written beneath the
            // target rows.
            ii = PreDummyRows + targetImageArea.H;
            jj = PreDummyRows + l;
            int targetIFinalInnerlower = jj + PostDummyRows;

            for (i = jj; i < targetIFinalInnerlower; i++)
            {
                Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, tmp, ii * totalHoriztonalPix * 2, PreDummyPixelsPerRow * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + targetImageArea.X) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow) * 2, targetImageArea.W * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + frameArea.W) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow + targetImageArea.W) * 2, PostDummyPixelsPerRow * 2);
                ii++;
            }

            // Reached only after cropping; the early return above leaves both the array and the
            // metadata unchanged.
            frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
            
            frameMetaData.ImageStartRow = targetImageArea.Y;
            frameMetaData.ImageStopRow = targetImageArea.Y + targetImageArea.H - 1;
            frameMetaData.ImageStartColumn = targetImageArea.X;
            frameMetaData.ImageStopColumn = targetImageArea.X + targetImageArea.W - 1;
            lowGainDummyPixelArray = tmp;
        }

        /// <summary>
        /// Crops a binned single-channel array, whose rows are hPixBinnedLG wide, down to the
        /// target columns. Both binned dummy column groups and both binned dummy row groups are
        /// kept. Image rows are taken from the top of the image block without a vertical offset, so
        /// the target height, not its Y, decides which rows are kept. Otherwise frameArea and
        /// frameAreaTotal are replaced with rectangles at the origin that describe the new array.
        /// </summary>
        private static void GetTargetArraysHighAndLowCobaltOneChannelBinning(LanvenoProFrameMetadata frameMetaData, ref UInt16[] lowGainDummyPixelArray, ref LanvenoRect frameAreaTotal, ref LanvenoRect frameArea, LanvenoRect targetImageArea)
        {

            int hPixOneChannel = frameMetaData.HorizontalPixels / 2;
            // Each half-row is binned and rounded up on its own, then doubled. Example: 100
            // columns with binning 3 give 50 per half and ceil(50 / 3) = 17, so rows are 34 wide.
            int hPixBinnedLG = (int)Math.Ceiling((double)(hPixOneChannel) / (double)frameMetaData.HorizontalBinning) * 2;
            // Binned image columns, computed the same per-half way. Added to the binned pre-dummy
            // count, it gives where the post-dummy columns start in each source row.
            int colsOfLighlySaturatedImageLG = (int)Math.Ceiling(Math.Ceiling((double)(frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow)) / 2) / frameMetaData.HorizontalBinning) * 2;

            int targetStartXBinned = targetImageArea.X / frameMetaData.HorizontalBinning;

            int targetWBinned;
            // A target that crosses the centre column is binned per side, since each half is
            // binned separately. Example: 100 columns, binning 3, X 40, W 20 give ceil(10 / 3) +
            // ceil(10 / 3) = 8 binned columns. A target of the same width within one half gives
            // ceil(20 / 3) = 7.
            if (targetImageArea.X <= frameMetaData.HorizontalPixels / 2)
            {
                if (targetImageArea.X + targetImageArea.W >= hPixOneChannel)
                {
                    targetWBinned = (int)Math.Ceiling((double)(hPixOneChannel - targetImageArea.X) / (double)frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)(targetImageArea.X + targetImageArea.W - hPixOneChannel) / (double)frameMetaData.HorizontalBinning);
                }
                else
                {
                    targetWBinned = (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning);
                }
            }
            else
            {
                targetWBinned = (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning);
            }
            int targetHBinned = (int)Math.Ceiling((double)targetImageArea.H / (double)frameMetaData.VerticalBinning);
            // No horizontal crop is needed when the start column and binned width already match.
            // The rows and rectangles are then left as they are, whatever the target height.
            if (targetImageArea.X == frameMetaData.ImageStartColumn && targetWBinned == frameArea.W)
            {
                return;
            }
            
            
            // Dummy counts are floored by integer division while image extents are rounded up. A
            // dummy group smaller than the binning factor therefore drops to zero.
            int preDummyRowsBinned = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning;
            int postDummyRowsBinned = frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            int preDummyPixBinned = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyPixBinned = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            int tmpW = preDummyPixBinned + targetWBinned + postDummyPixBinned;
            int tmpH = preDummyRowsBinned + targetHBinned + postDummyRowsBinned;

            UInt16[] tmp = new ushort[tmpH * tmpW];

            int i;

            for (i = 0; i < preDummyRowsBinned; i++)
            {
                Buffer.BlockCopy(lowGainDummyPixelArray, i * hPixBinnedLG * 2, tmp, i * tmpW * 2, preDummyPixBinned * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * hPixBinnedLG + preDummyPixBinned + targetStartXBinned) * 2, tmp, (i * tmpW + preDummyPixBinned) * 2, targetWBinned * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * hPixBinnedLG + preDummyPixBinned + colsOfLighlySaturatedImageLG) * 2, tmp, (i * tmpW + preDummyPixBinned + targetWBinned) * 2, postDummyPixBinned * 2);
            }

            int ii = preDummyRowsBinned;

            int jj = preDummyRowsBinned;

            int targetIFinalOuterupper = jj + targetHBinned;

            for (i = jj; i < targetIFinalOuterupper; i++)
            {
                Buffer.BlockCopy(lowGainDummyPixelArray, i * hPixBinnedLG * 2, tmp, ii * tmpW * 2, preDummyPixBinned * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * hPixBinnedLG + preDummyPixBinned + targetStartXBinned) * 2, tmp, (ii * tmpW + preDummyPixBinned) * 2, targetWBinned * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * hPixBinnedLG + preDummyPixBinned + colsOfLighlySaturatedImageLG) * 2, tmp, (ii * tmpW + preDummyPixBinned + targetWBinned) * 2, postDummyPixBinned * 2);
                ii++;
            }

            // The post-dummy rows are read directly after targetHBinned image rows, the same rows
            // they occupy in the output.
            ii = preDummyRowsBinned + targetHBinned;
            jj = preDummyRowsBinned + targetHBinned;
            int targetIFinalInnerlower = jj + postDummyRowsBinned;

            for (i = jj; i < targetIFinalInnerlower; i++)
            {
                Buffer.BlockCopy(lowGainDummyPixelArray, i * hPixBinnedLG * 2, tmp, ii * tmpW * 2, preDummyPixBinned * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * hPixBinnedLG + preDummyPixBinned + targetStartXBinned) * 2, tmp, (ii * tmpW + preDummyPixBinned) * 2, targetWBinned * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (i * hPixBinnedLG + preDummyPixBinned + colsOfLighlySaturatedImageLG) * 2, tmp, (ii * tmpW + preDummyPixBinned + targetWBinned) * 2, postDummyPixBinned * 2);
                ii++;
            }

            frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
            // The new rectangles describe the cropped array: frameArea is the binned target, and
            // frameAreaTotal is the full size including dummies. ImageStartRow and the other
            // metadata limits are not changed in this method.
            frameArea = new LanvenoRect(0, 0, targetWBinned, targetHBinned);
            frameAreaTotal = new LanvenoRect(0, 0, tmpW, tmpH);
            lowGainDummyPixelArray = tmp;
        }

        /// <summary>
        /// Unbinned counterpart of the binned one-channel crop, using frameAreaTotal.W as the
        /// source stride. When the target's X or width differs from the acquisition, it rebuilds
        /// the array with both dummy column groups around the target columns and both dummy row
        /// groups around targetImageArea.H rows. Rows are taken from the top of the image block
        /// without a Y offset. When X and width already match, the array, the rectangles and the
        /// metadata stay as they are, even if the target height differs.
        /// </summary>
        private static void GetTargetArraysHighAndLowCobaltOneChannel(LanvenoProFrameMetadata frameMetaData, ref UInt16[] lowGainDummyPixelArray, ref LanvenoRect frameAreaTotal, ref LanvenoRect frameArea, LanvenoRect targetImageArea)
        {
            int PreDummyRows = frameMetaData.PreDummyRows;
            int PostDummyRows = frameMetaData.PostDummyRows;
            int PreDummyPixelsPerRow = frameMetaData.PreDummyPixelsPerRow;
            int PostDummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow;

            int totalHoriztonalPix = PreDummyPixelsPerRow + targetImageArea.W + PostDummyPixelsPerRow;

            // The whole rebuild runs only when the horizontal extent differs from the acquired
            // one.
            if (targetImageArea.X != frameMetaData.ImageStartColumn || targetImageArea.W != frameArea.W)
            { 
                int totalVertPix = PreDummyRows + targetImageArea.H + PostDummyRows;
                UInt16[] tmp = new ushort[totalVertPix * (totalHoriztonalPix)];

                int i;

                for (i = 0; i < PreDummyRows; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, tmp, i * totalHoriztonalPix * 2, PreDummyPixelsPerRow * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + targetImageArea.X) * 2, tmp, (i * totalHoriztonalPix + PreDummyPixelsPerRow) * 2, targetImageArea.W * 2);
                    // Trailing dummy columns begin after frameArea.W image columns whatever the
                    // target width, so columns between the target's end and that point are
                    // dropped.
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + frameArea.W) * 2, tmp, (i * totalHoriztonalPix + PreDummyPixelsPerRow + targetImageArea.W) * 2, PostDummyPixelsPerRow * 2);
                }

                int ii = PreDummyRows;

                int jj = PreDummyRows;

                int targetIFinalOuterupper = jj + targetImageArea.H;

                for (i = jj; i < targetIFinalOuterupper; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, tmp, ii * totalHoriztonalPix * 2, PreDummyPixelsPerRow * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + targetImageArea.X) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow) * 2, targetImageArea.W * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + frameArea.W) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow + targetImageArea.W) * 2, PostDummyPixelsPerRow * 2);
                    ii++;
                }

                ii = PreDummyRows + targetImageArea.H;
                jj = PreDummyRows + targetImageArea.H;
                int targetIFinalInnerlower = jj + PostDummyRows;

                for (i = jj; i < targetIFinalInnerlower; i++)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, i * frameAreaTotal.W * 2, tmp, ii * totalHoriztonalPix * 2, PreDummyPixelsPerRow * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + targetImageArea.X) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow) * 2, targetImageArea.W * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (i * frameAreaTotal.W + PreDummyPixelsPerRow + frameArea.W) * 2, tmp, (ii * totalHoriztonalPix + PreDummyPixelsPerRow + targetImageArea.W) * 2, PostDummyPixelsPerRow * 2);
                    ii++;
                }

                // After copying, the rectangles and metadata limits describe the cropped array. A
                // second call with the same target therefore finds X and width matching and
                // changes nothing.
                frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                frameArea = new LanvenoRect(0, 0, targetImageArea.W, targetImageArea.H);
                frameMetaData.ImageStartRow = targetImageArea.Y;
                frameMetaData.ImageStopRow = targetImageArea.Y + targetImageArea.H - 1;
                frameMetaData.ImageStartColumn = targetImageArea.X;
                frameMetaData.ImageStopColumn = targetImageArea.X + targetImageArea.W - 1;
                frameAreaTotal = new LanvenoRect(0, 0, PreDummyPixelsPerRow + targetImageArea.W + PostDummyPixelsPerRow, totalVertPix);
                lowGainDummyPixelArray = tmp;
            }
        }
 
        /// <summary>
        /// Binned counterpart of GetTargetArraysCobalt: it crops the array from
        /// GetStraightCobaltImageDataWithBinning, whose rows are hPixBinned wide, to the binned
        /// target and replaces pixelArray. Target width and height are binned per half when the
        /// target crosses the centre column or centre row. Dummy counts are floored by the binning
        /// factors. The out frameArea holds the binned start and size, which
        /// GetUnscrambledCobaltImageData reports as the frame size.
        /// </summary>
        private static void GetTargetArraysCobaltBinning(LanvenoProFrameMetadata frameMetaData, ref UInt16[] pixelArray, out LanvenoRect frameArea, LanvenoRect targetImageArea, bool keepDummyRows = false, bool keepDummyPixelsInRows = false)
        {
            int hPixOneChannel = frameMetaData.HorizontalPixels / 2;
            int vPixOneChannel = frameMetaData.VerticalPixels / 2;
            int hPixBinned = (int)Math.Ceiling((double)(hPixOneChannel) / (double)frameMetaData.HorizontalBinning) * 2;
            int colsOfLighlySaturatedImage = (int)Math.Ceiling(Math.Ceiling((double)(frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow)) / 2) / frameMetaData.HorizontalBinning) * 2;
            int targetStartXBinned = targetImageArea.X / frameMetaData.HorizontalBinning;
            int targetStartYBinned = targetImageArea.Y / frameMetaData.VerticalBinning;
            // Binned rows per half, rounded up: 100 rows with binning 2 give 25.
            int halfVPix = (int)Math.Ceiling((double)(frameMetaData.VerticalPixels) / 2d / frameMetaData.VerticalBinning);
            
            int targetWBinned;
            if (targetImageArea.X <= frameMetaData.HorizontalPixels / 2)
            {
                if (targetImageArea.X + targetImageArea.W >= hPixOneChannel)
                {
                    targetWBinned = (int)Math.Ceiling((double)(hPixOneChannel - targetImageArea.X) / (double)frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)(targetImageArea.X + targetImageArea.W - hPixOneChannel) / (double)frameMetaData.HorizontalBinning);
                }
                else
                {
                    targetWBinned = (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning);
                }
            }
            else
            {
                targetWBinned = (int)Math.Ceiling((double)targetImageArea.W / (double)frameMetaData.HorizontalBinning);
            }
            int targetHBinned;
            // Height is binned per half for the same reason as width. Example: 100 rows, binning
            // 2, Y 30, H 50 give ceil(20 / 2) + ceil(30 / 2) = 25 rows.
            if (targetImageArea.Y <= frameMetaData.VerticalPixels / 2)
            {
                if (targetImageArea.Y + targetImageArea.H >= vPixOneChannel)
                {
                    targetHBinned = (int)Math.Ceiling((double)(vPixOneChannel - targetImageArea.Y) / (double)frameMetaData.VerticalBinning) + (int)Math.Ceiling((double)(targetImageArea.Y + targetImageArea.H - vPixOneChannel) / (double)frameMetaData.VerticalBinning);
                }
                else
                {
                    targetHBinned = (int)Math.Ceiling((double)targetImageArea.H / (double)frameMetaData.VerticalBinning);
                }
            }
            else
            {
                targetHBinned = (int)Math.Ceiling((double)targetImageArea.H / (double)frameMetaData.VerticalBinning);
            }
            
            int preDummyRowsBinned = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning;
            int postDummyRowsBinned = frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            int preDummyPixBinned = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyPixBinned = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            //adapt to include dummy pixels and dummy rows
            int preDummyRowsInBuffer = keepDummyRows ? preDummyRowsBinned + postDummyRowsBinned : 0;
            int preDummyPixelsInRows = keepDummyPixelsInRows ? preDummyPixBinned + postDummyPixBinned : 0;
            int preDummyPixelsLengthInRows = keepDummyPixelsInRows ? preDummyPixBinned : 0;
            int frameW = targetWBinned + preDummyPixelsInRows;
            int frameH = targetHBinned + preDummyRowsInBuffer;


            UInt16[] tmp = new ushort[frameW * frameH];

            int i, j;
            
            // Byte offsets within one binned source row: the target start, the first post-dummy
            // column, and the post-dummy destination in an output row that keeps the leading
            // dummies.
            int byteTargetStartX = (preDummyPixBinned + targetStartXBinned) * SizeOfUShort;
            int byteColSaturrated = (preDummyPixBinned + colsOfLighlySaturatedImage) * SizeOfUShort;
            int byteTargetImageStopXColOfSaturated = (preDummyPixBinned + targetWBinned) * SizeOfUShort;

            int sourceOffset, targetOffset;
            // Pre-dummy rows are copied only when kept, and only if at least one survives the
            // integer division by VerticalBinning.
            if (keepDummyRows && preDummyRowsBinned > 0)
            {
                for (j = 0; j < preDummyRowsBinned; j++)
                {
                    sourceOffset = j * hPixBinned * SizeOfUShort;
                    targetOffset = j * frameW * SizeOfUShort;


                    //copy the pre dummy pixels first
                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset, tmp, targetOffset, preDummyPixBinned * SizeOfUShort);
                    }

                    Buffer.BlockCopy(pixelArray, sourceOffset + byteTargetStartX, tmp, targetOffset + preDummyPixelsLengthInRows * SizeOfUShort, targetWBinned * SizeOfUShort);

                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset + byteColSaturrated, tmp, targetOffset + byteTargetImageStopXColOfSaturated, postDummyPixBinned * SizeOfUShort);
                    }
                }
            }

            int j2 = preDummyRowsBinned;


            int i2 = keepDummyRows ? preDummyRowsBinned : 0;

            int totalH = targetHBinned;
            // Unlike the unbinned crop, the lower-half test uses the target's Y with a strict
            // comparison. A target starting exactly on the middle row therefore falls through to
            // the straddling branches.
            if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2)
            {
                //if acquiring first half
                totalH *= 2;
            }
            else if (targetImageArea.Y > frameMetaData.VerticalPixels / 2)
            {
                //if acquiring second half
                j2 += targetHBinned;
                totalH *= 2;
            }
            else if (targetImageArea.Y > frameMetaData.VerticalPixels - (targetImageArea.Y + targetImageArea.H))
            {
                // Straddling with more rows above than below. Example: 100 rows, binning 2, Y 30,
                // H 50 give halfVPix 25, start 15, height 25 and heightToSkip = 50 - 40 = 10.
                // Copying then starts 15 - 10 = 5 rows into the block, and totalH = 2 * (25 - 10)
                // = 30, matching the 30 rows the binned unscrambler builds for rows 30 to 79.
                int heightToSkip = 2 * halfVPix - (targetStartYBinned + targetHBinned);
                j2 += targetStartYBinned - heightToSkip;
                totalH = 2 * (halfVPix - heightToSkip);
            }
            else
            {
                // Straddling nearer the top: the block begins at the target's first binned row and
                // is twice the binned rows from there to the middle row.
                totalH = 2 * (halfVPix - targetStartYBinned);
            }

            int iFinalOuterupper = j2 + targetHBinned;
            for (i = j2; i < iFinalOuterupper; i++)
            {
                sourceOffset = i * hPixBinned * SizeOfUShort;
                targetOffset = i2 * frameW * SizeOfUShort;

                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, sourceOffset, tmp, targetOffset, preDummyPixBinned * SizeOfUShort);
                }
                Buffer.BlockCopy(pixelArray, sourceOffset + byteTargetStartX, tmp, targetOffset + preDummyPixelsLengthInRows * SizeOfUShort, targetWBinned * SizeOfUShort);
                if (keepDummyPixelsInRows)
                {
                    Buffer.BlockCopy(pixelArray, sourceOffset + byteColSaturrated, tmp, targetOffset + byteTargetImageStopXColOfSaturated, postDummyPixBinned * SizeOfUShort);
                }

                i2++;
            }

            if (keepDummyRows && postDummyRowsBinned > 0)
            {
                i2 = preDummyRowsBinned + targetHBinned;
                // Post-dummy rows are sought after the whole totalH-row block and written beneath
                // the copied target rows.
                j2 = preDummyRowsBinned + totalH;
                int jFinalInnerlower = j2 + postDummyRowsBinned;

                for (i = j2; i < jFinalInnerlower; i++)
                {
                    sourceOffset = i * hPixBinned * SizeOfUShort;
                    targetOffset = i2 * frameW * SizeOfUShort;


                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset, tmp, targetOffset, preDummyPixBinned * SizeOfUShort);
                    }
                    Buffer.BlockCopy(pixelArray, sourceOffset + byteTargetStartX, tmp, targetOffset + preDummyPixelsLengthInRows * SizeOfUShort, targetWBinned * SizeOfUShort);
                    if (keepDummyPixelsInRows)
                    {
                        Buffer.BlockCopy(pixelArray, sourceOffset + byteColSaturrated, tmp, targetOffset + byteTargetImageStopXColOfSaturated, postDummyPixBinned * SizeOfUShort);
                    }
                    i2++;
                }
            }


            // Metadata is updated after copying because the half tests above read ImageStopRow.
            // The stop row and stop column are set to the unbinned start plus the binned extent.
            frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
            frameMetaData.ImageStartRow = targetImageArea.Y;
            frameMetaData.ImageStopRow = targetImageArea.Y + targetHBinned - 1;
            frameMetaData.ImageStartColumn = targetImageArea.X;
            frameMetaData.ImageStopColumn = targetImageArea.X + targetWBinned - 1;
            // Binned start and size of the target. It does not include any kept dummy columns or
            // rows.
            frameArea = new LanvenoRect(targetStartXBinned, targetStartYBinned, targetWBinned, targetHBinned);


            pixelArray = tmp;
        }
        /// <summary>
        /// Rebuilds a full-width frame from the split-port readout, swapping the two bytes of every
        /// sample. For each step j, input row 2j fills output row j and input row 2j+1 fills the
        /// mirrored row counted from the bottom. In both, the first half of the input row runs left
        /// to right from the row start and the second half right to left from the row end; for
        /// example, width 4 and input a b c d give the output row a b d c. On success frameArea and
        /// frameAreaTotal are set; on short input or an exception they stay null.
        /// </summary>
        private static unsafe void GetStraightCobaltImageData(Byte[] rawData, Int32 currentIndex, out UInt16[] pixelArray, LanvenoProFrameMetadata frameMetaData, out LanvenoRect frameAreaTotal, out LanvenoRect frameArea)
        {
            frameAreaTotal = frameArea = null;
            int imageStartRow = frameMetaData.ImageStartRow;
            int imageStopRow = frameMetaData.ImageStopRow;
            int fw_h = frameMetaData.HorizontalPixels;
			int fw_v = frameMetaData.VerticalPixels;
            int imageStopCol = frameMetaData.ImageStopColumn;
            int imageStartCol = frameMetaData.ImageStartColumn;

            int imageHeight = imageStopRow - imageStartRow + 1;
            int lowImageWidth = fw_h;
            int lowImageHeight = imageStopRow - imageStartRow + 1;
            int imageWidth = imageStopCol - imageStartCol + 1;

            int half = fw_v / 2;

            // When the acquisition crosses the middle row, each half must hold the larger of the
            // two parts so the halves stay symmetric. Example: 100 rows with rows 30 to 79 give
            // max(50 - 30, 79 - 50 + 1) = 30 rows per half, 60 in total.
            if (imageStopRow + 1 >= half && imageStartRow < half)
            {
                lowImageHeight = Math.Max(Math.Abs(half - imageStartRow), Math.Abs(imageStopRow - half + 1));
            }

            lowImageHeight *= 2;
            // Dummy rows are added after doubling and go through the same mirrored fill as image
            // rows.
            lowImageHeight += frameMetaData.PreDummyRows + frameMetaData.PostDummyRows;

            pixelArray = new UInt16[lowImageHeight * lowImageWidth];
            long requiredBytes = 0;
            if (lowImageHeight / 2 > 0 && lowImageWidth > 0)
            {
                // Bytes the loop reads. The last step starts at row 2 * (H / 2 - 1), and its
                // fourth line begins one row plus width bytes later and reads 2 * ceil(width / 2)
                // bytes. Example: width 4 and height 2 give 8 + 4 + 4 = 16 bytes, two rows of four
                // samples.
                requiredBytes = (2L * (lowImageHeight / 2) - 1) * lowImageWidth * 2 + lowImageWidth + 2L * ((lowImageWidth + 1) / 2);
            }
            // A short or null buffer, or a negative currentIndex, returns here with frameArea
            // still null, which the caller reads as failure.
            if (!HasInputBytes(rawData, currentIndex, requiredBytes))
            {
                return;
            }
            try
            {
                fixed (UInt16* outPut = pixelArray)
                {
                    fixed (Byte* inputPixelArray = rawData)
                    {
                        Byte* inputSplitPortInOneScan12BitPixelArray = inputPixelArray + currentIndex;
                        // lowWidthTimes2 holds the width as a byte count, which is half a row of
                        // 16-bit samples. lowImageWidthTimes2 is one full row in bytes.
                        int lowWidthTimes2 = lowImageWidth;
                        int lowImageWidthTimes2 = lowImageWidth * 2;
                        int lowImageHeightBy2 = lowImageHeight / 2;

                        int j = 0;
                        int portOffset = 0;
                        // With an odd total height, the middle row is not reached by this loop and
                        // keeps the zeros from allocation.
                        for (; j < lowImageHeightBy2; j++)
                        {
                            Byte* upperDest = (Byte*)outPut + j * lowImageWidthTimes2;
                            Byte* upperDestReversed = upperDest + lowImageWidthTimes2 - 2;
                            Byte* lowerDest = (Byte*)outPut + (lowImageHeight - j - 1) * lowImageWidthTimes2;
                            Byte* lowerDestReversed = lowerDest + lowImageWidthTimes2 - 2;

                            Byte* inputLine1Offset = inputSplitPortInOneScan12BitPixelArray + portOffset * lowImageWidthTimes2;
                            Byte* inputLine2Offset = inputLine1Offset + lowWidthTimes2;
                            Byte* inputLine3Offset = inputLine1Offset + lowImageWidthTimes2;
                            Byte* inputLine4Offset = inputLine2Offset + lowImageWidthTimes2;
                            // Each iteration moves one sample into each of the four destinations,
                            // swapping its two bytes. The forward pointers advance by one sample
                            // and the reversed ones step back by one.
                            for (int i = 0; i < lowImageWidth; i += 2)
                            {
                                *upperDest = inputLine1Offset[1];
                                upperDest[1] = *inputLine1Offset;

                                *upperDestReversed = inputLine2Offset[1];
                                upperDestReversed[1] = *inputLine2Offset;

                                *lowerDest = inputLine3Offset[1];
                                lowerDest[1] = *inputLine3Offset;

                                *lowerDestReversed = inputLine4Offset[1];
                                lowerDestReversed[1] = *inputLine4Offset;

                                upperDest += 2;
                                upperDestReversed -= 2;
                                lowerDest += 2;
                                lowerDestReversed -= 2;
                                inputLine1Offset += 2;
                                inputLine2Offset += 2;
                                inputLine3Offset += 2;
                                inputLine4Offset += 2;


                            }
                            // Two input rows are consumed per step, one for the upper output row
                            // and one for the lower.
                            portOffset += 2;
                        }
                    }
                }
                frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                // frameArea records the acquisition's start row, start column and image size from
                // the metadata. frameAreaTotal is the whole rebuilt array, including dummy rows.
                frameArea = new LanvenoRect(imageStartRow, frameMetaData.ImageStartColumn, imageWidth, imageHeight);
                frameAreaTotal = new LanvenoRect(0, 0, lowImageWidth, lowImageHeight);

            }
            catch (Exception e) { }
        }
        /// <summary>
        /// Binned version of the split-port unscramble. The output has no dummy rows added: its
        /// width is the per-half binned width doubled, and its height is twice the binned rows per
        /// half. pixelArray is set to null when the input is too short or the copy throws.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataWithBinning(Byte[] rawData, Int32 currentIndex, out UInt16[] pixelArray, LanvenoProFrameMetadata frameMetaData)
        {
            // HorizontalPixels / 2 is an integer division applied before the ceiling. Example: 100
            // columns with binning 3 give ceil(50 / 3) * 2 = 34.
            int horizBinnedOnlyMeasureOnePortion = (int)Math.Ceiling((double)(frameMetaData.HorizontalPixels / 2) / (double)frameMetaData.HorizontalBinning) * 2;

            int vAdjusted = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            if (frameMetaData.ImageStopRow + 1 >= frameMetaData.VerticalPixels / 2 && frameMetaData.ImageStartRow < frameMetaData.VerticalPixels / 2)
            {
                // Straddling acquisition: the half that extends further from the middle row sets
                // the row count. Example: 100 rows, rows 30 to 79, binning 2: the bottom margin 21
                // is below 30, so rowsToMeasure = 79 - 50 = 29 and vAdjusted = ceil(29 / 2) * 2 =
                // 30.
                if (frameMetaData.VerticalPixels - frameMetaData.ImageStopRow < frameMetaData.ImageStartRow)
                {
                    int rowsToMeasure = frameMetaData.ImageStopRow - (int)Math.Ceiling((double)frameMetaData.VerticalPixels / 2);
                    vAdjusted = (int)Math.Ceiling((double)rowsToMeasure / (double)frameMetaData.VerticalBinning) * 2;
                }
                else
                {
                    int rowsToMeasure = (int)Math.Ceiling((double)(frameMetaData.VerticalPixels / 2) - frameMetaData.ImageStartRow);
                    vAdjusted = (int)Math.Ceiling((double)rowsToMeasure / (double)frameMetaData.VerticalBinning) * 2;
                }
            }
            else
            {
                // Acquisition within one half: its binned height, doubled to cover the paired
                // rows.
                vAdjusted = (int)Math.Ceiling((double)vAdjusted / (double)frameMetaData.VerticalBinning) * 2;
            }

            pixelArray = new UInt16[horizBinnedOnlyMeasureOnePortion * vAdjusted];
            long requiredBytes = 0;
            if (vAdjusted / 2 > 0 && horizBinnedOnlyMeasureOnePortion > 0)
            {
                // Same bound as the unbinned unscramble, with the binned width in place of
                // HorizontalPixels.
                requiredBytes = (2L * (vAdjusted / 2) - 1) * horizBinnedOnlyMeasureOnePortion * 2 + horizBinnedOnlyMeasureOnePortion + 2L * ((horizBinnedOnlyMeasureOnePortion + 1) / 2);
            }
            if (!HasInputBytes(rawData, currentIndex, requiredBytes))
            {
                pixelArray = null;
                return;
            }
            try
            {
                fixed (UInt16* outPut = pixelArray)
                {
                    fixed (Byte* inputPixelArray = rawData)
                    {
                        Byte* inputSplitPortInOneScan12BitPixelArray = inputPixelArray + currentIndex;
                        
                        int lowWidthTimes2 = horizBinnedOnlyMeasureOnePortion;
                        int lowImageHeightBy2 = vAdjusted / 2;
                        int imgWidth = horizBinnedOnlyMeasureOnePortion;

                        int j = 0;
                        int portOffset = 0;

                        for (; j < lowImageHeightBy2; j++)
                        {
                            // Destinations for step j: row j forward and from its end backward,
                            // and the mirrored row counted from the bottom in both directions.
                            Byte* upperDest = (Byte*)outPut + j * imgWidth*2;
                            Byte* upperDestReversed = (Byte*)outPut + (j + 1) * imgWidth * 2 - 2;
                            Byte* lowerDest = (Byte*)outPut + (vAdjusted - j - 1) * imgWidth * 2;
                            Byte* lowerDestReversed = (Byte*)outPut + (vAdjusted - j) * imgWidth * 2 - 2;
                            // Input lines are the halves of row portOffset and of the row after
                            // it. The second half starts width bytes in, which is half a row of
                            // samples.
                            Byte* inputLine1Offset = inputSplitPortInOneScan12BitPixelArray + portOffset * imgWidth * 2;
                            Byte* inputLine2Offset = inputLine1Offset + lowWidthTimes2;
                            Byte* inputLine3Offset = inputLine1Offset + imgWidth * 2;
                            Byte* inputLine4Offset = inputLine2Offset + imgWidth * 2;
                            for (int i = 0; i < horizBinnedOnlyMeasureOnePortion; i += 2)
                            {
                                *upperDest = inputLine1Offset[1];
                                upperDest[1] = *inputLine1Offset;
                                *upperDestReversed = inputLine2Offset[1];
                                upperDestReversed[1] = *inputLine2Offset;
                                *lowerDest = inputLine3Offset[1];
                                lowerDest[1] = *inputLine3Offset;
                                *lowerDestReversed = inputLine4Offset[1];
                                lowerDestReversed[1] = *inputLine4Offset;
                                upperDest += 2;
                                upperDestReversed -= 2;
                                lowerDest += 2;
                                lowerDestReversed -= 2;
                                inputLine1Offset += 2;
                                inputLine2Offset += 2;
                                inputLine3Offset += 2;
                                inputLine4Offset += 2;
                            }
                            portOffset += 2;
                        }
                    }
                }
                // Reached only when the loop finishes. An exception inside the loop goes to the
                // catch, which replaces the partly filled array with null.
                frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
            }
            catch (Exception e) { pixelArray = null; }
        }

        /// <summary>
        /// Reads a binned single-channel readout, one input row per output row, and orients it by
        /// quadrant flag. Upper-left is copied as is, upper-right is mirrored left to right,
        /// lower-left is flipped top to bottom, and the final else branch does both. Every sample
        /// has its two bytes swapped. Rows include dummy rows binned with a ceiling. On success
        /// frameArea gives the binned image size and frameAreaTotal the whole array; both stay null
        /// on short input or an exception.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataWithBinningOneChannel(Byte[] rawData, Int32 currentIndex, out UInt16[] lowGainDummyPixelArray, LanvenoProFrameMetadata frameMetaData, out LanvenoRect frameAreaTotal, out LanvenoRect frameArea)
        {
            frameAreaTotal = frameArea = null;
            int vBinned = (int)Math.Ceiling((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / (double)frameMetaData.VerticalBinning);
            // Columns before the post-dummy group and the post-dummy group itself are binned and
            // rounded up separately. Example: 100 columns, 10 post-dummy, binning 3 give ceil(90 /
            // 3) + ceil(10 / 3) = 34.
            int hAdjusted = (int)Math.Ceiling((double)(frameMetaData.HorizontalPixels - frameMetaData.PostDummyPixelsPerRow) / (double)frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)frameMetaData.PostDummyPixelsPerRow / (double)frameMetaData.HorizontalBinning);
            int imageHeightOneChannel = (int)Math.Ceiling((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / (double)frameMetaData.VerticalBinning);
            int imageWidthOneChannel = (int)Math.Ceiling((double)(frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / (double)frameMetaData.HorizontalBinning);

            lowGainDummyPixelArray = new UInt16[hAdjusted * vBinned];
            // Each output sample takes exactly two input bytes, so the requirement is the whole
            // array size in bytes.
            long requiredBytes = (vBinned > 0 && hAdjusted > 0) ? (long)vBinned * hAdjusted * 2 : 0;
            if (!HasInputBytes(rawData, currentIndex, requiredBytes))
            {
                return;
            }
            try
            {
                fixed (UInt16* outPut = lowGainDummyPixelArray)
                {
                    fixed (Byte* inputPixelArray = rawData)
                    {
                        Byte* inputSplitPortInOneScan12BitPixelArray = inputPixelArray + currentIndex;
                        int lowWidthTimes2 = hAdjusted * 2;

                        int j = 0;
                        int portOffset = 0;

                        for (; j < vBinned; j++)
                        {
                            Byte* lo = inputSplitPortInOneScan12BitPixelArray + portOffset * lowWidthTimes2;
                            Byte* destLow;
                            // The quadrant chooses the first destination: the row start for left
                            // quadrants, the row end for right ones, and the bottom row first for
                            // lower quadrants.
                            if (frameMetaData.QuadrantUpperLeft)
                            {
                                destLow = (Byte*)outPut + j * lowWidthTimes2;
                            }
                            else if (frameMetaData.QuadrantUpperRight)
                            {
                                destLow = (Byte*)outPut + (j + 1) * lowWidthTimes2 - 2;
                            }
                            else if (frameMetaData.QuadrantLowerLeft)
                            {
                                destLow = (Byte*)outPut + (vBinned - j - 1) * lowWidthTimes2;
                            }
                            else // lower right quadrant
                            {
                                destLow = (Byte*)outPut + (vBinned - j) * lowWidthTimes2 - 2;
                            }

                            for (int i = 0; i < hAdjusted; i++)
                            {
                                *destLow = lo[1];
                                destLow[1] = *lo;
                                lo += 2; //using lower

                                // Left quadrants write forward and right ones backward; the flags
                                // are rechecked for every sample.
                                if (frameMetaData.QuadrantUpperLeft || frameMetaData.QuadrantLowerLeft)
                                {
                                    destLow += 2;
                                }
                                else if (frameMetaData.QuadrantUpperRight || frameMetaData.QuadrantLowerRight)
                                {
                                    destLow -= 2;
                                }
                            }
                            // One input row per output row, unlike the paired rows of the two-port
                            // unscramble.
                            portOffset += 1;
                        }
                    }
                }
                frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                frameArea = new LanvenoRect(0, 0, imageWidthOneChannel, imageHeightOneChannel);
                frameAreaTotal = new LanvenoRect(0, 0, hAdjusted, vBinned);
            }
            catch (Exception e) { }
        }
        /// <summary>
        /// Unscrambles only the image columns and image rows, without dummies, from a split-port
        /// readout whose rows span the full HorizontalPixels. The pre-dummy rows and leading dummy
        /// columns are skipped first. Each step then fills row j and its mirror from the bottom,
        /// each forward from the start and backward from the end, using four input lines. The
        /// output is image width by image height, and frameAreaTotal describes it; on short input
        /// or an exception frameAreaTotal stays null.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataWithStats2(Byte[] rawData, Int32 currentIndex, out UInt16[] lowGainDummyPixelArray, LanvenoProFrameMetadata frameMetaData, out LanvenoRect frameAreaTotal)
        {
            frameAreaTotal = null;
            int lowVertBinned2 = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int totalHorizontalPixels = frameMetaData.HorizontalPixels;
            int lowHorizontalBinned2 = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;

            lowGainDummyPixelArray = new UInt16[lowHorizontalBinned2 * lowVertBinned2];
            long requiredBytes = 0;
            if (lowVertBinned2 / 2 > 0 && lowHorizontalBinned2 > 0)
            {
                // Bytes skipped before the first image sample: the leading dummy columns plus
                // every pre-dummy row at full width, two bytes per sample.
                long leadBytes = ((long)frameMetaData.PreDummyPixelsPerRow + (long)totalHorizontalPixels * frameMetaData.PreDummyRows) * 2;
                // A negative lead or width forces the requirement to long.MaxValue so
                // HasInputBytes rejects the frame. Otherwise the last step starts (H / 2 - 1) rows
                // in, and its fourth line adds one row plus totalHorizontalPixels bytes and reads
                // 2 * ceil(imageWidth / 2) bytes.
                requiredBytes = (leadBytes < 0 || totalHorizontalPixels < 0)
                    ? long.MaxValue
                    : leadBytes + (long)(lowVertBinned2 / 2) * totalHorizontalPixels * 2 + totalHorizontalPixels + 2L * ((lowHorizontalBinned2 + 1) / 2);
            }
            if (!HasInputBytes(rawData, currentIndex, requiredBytes))
            {
                return;
            }
            try
            {
                fixed (UInt16* outPut = lowGainDummyPixelArray)
                {
                    fixed (Byte* inputPixelArray = rawData)
                    {
                        Byte* inputSplitPortInOneScan12BitPixelArray = inputPixelArray + currentIndex;
                        // The same lead as leadBytes, here applied to the pointer.
                        inputSplitPortInOneScan12BitPixelArray += (frameMetaData.PreDummyPixelsPerRow + totalHorizontalPixels * frameMetaData.PreDummyRows) * 2; //2 for unsigned short
                        int lowTotWidthTimes2 = totalHorizontalPixels * 2;
                        int lowTotWidth = totalHorizontalPixels;
                        int lbinnedWidthTimes2 = lowHorizontalBinned2 * 2;
                        int lowLowerImageHeightBy2 = lowVertBinned2 / 2;
                        int j = 0;
                        int portOffset = 0;

                        for (; j < lowLowerImageHeightBy2; j++)
                        {
                            Byte* lowerDest = (Byte*)outPut + j * lbinnedWidthTimes2;
                            Byte* lowerDestReversed = (Byte*)outPut + (j + 1) * lbinnedWidthTimes2 - 2;

                            Byte* lowerDest2 = (Byte*)outPut + (lowVertBinned2 - j - 1) * lbinnedWidthTimes2;
                            Byte* lowerDestReversed2 = (Byte*)outPut + (lowVertBinned2 - j) * lbinnedWidthTimes2 - 2;

                            Byte* tmpLowerofInputLineOffset = inputSplitPortInOneScan12BitPixelArray + portOffset * lowTotWidthTimes2;
                            Byte* tmpLowerofInputLineOffset2 = tmpLowerofInputLineOffset + lowTotWidth;
                            Byte* tmpLowerofInputLineOffset3 = tmpLowerofInputLineOffset + lowTotWidthTimes2;
                            Byte* tmpLowerofInputLineOffset4 = tmpLowerofInputLineOffset2 + lowTotWidthTimes2;

                            for (int i = 0; i < lowHorizontalBinned2; i += 2)
                            {
                                *lowerDest = tmpLowerofInputLineOffset[1];
                                lowerDest[1] = *tmpLowerofInputLineOffset;

                                *lowerDestReversed = tmpLowerofInputLineOffset2[1];
                                lowerDestReversed[1] = *tmpLowerofInputLineOffset2;

                                *lowerDest2 = tmpLowerofInputLineOffset3[1];
                                lowerDest2[1] = *tmpLowerofInputLineOffset3;

                                *lowerDestReversed2 = tmpLowerofInputLineOffset4[1];
                                lowerDestReversed2[1] = *tmpLowerofInputLineOffset4;

                                lowerDest += 2;
                                lowerDestReversed -= 2;
                                lowerDest2 += 2;
                                lowerDestReversed2 -= 2;

                                tmpLowerofInputLineOffset += 2; //using lower
                                tmpLowerofInputLineOffset2 += 2; //using lower
                                tmpLowerofInputLineOffset3 += 2; //using lower
                                tmpLowerofInputLineOffset4 += 2; //using lower
                            }
                            portOffset++;
                        }
                    }
                }
                frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                frameAreaTotal = new LanvenoRect(0, 0, lowHorizontalBinned2, lowVertBinned2);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Unbinned single-channel readout, with the same quadrant orientation and byte swap as the
        /// binned version, over HorizontalPixels columns and image plus dummy rows. The required
        /// input is exactly two bytes per output sample. frameArea gives the image size without
        /// dummies and frameAreaTotal the whole array; both stay null on failure.
        /// </summary>
        private static unsafe void GetStraightCobaltImageDataOneChannel(Byte[] rawData, Int32 currentIndex, out UInt16[] lowGainDummyPixelArray, LanvenoProFrameMetadata frameMetaData, out LanvenoRect frameAreaTotal, out LanvenoRect frameArea)
        {
            frameAreaTotal = frameArea = null;
            int totalVPix = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows;
            int fw_h = frameMetaData.HorizontalPixels;
            int imageHeightOneChannel = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int imageWidthOneChannel = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;


            lowGainDummyPixelArray = new UInt16[totalVPix * fw_h];
            long requiredBytes = (totalVPix > 0 && fw_h > 0) ? (long)totalVPix * fw_h * 2 : 0;
            if (!HasInputBytes(rawData, currentIndex, requiredBytes))
            {
                return;
            }
            try
            {
                fixed (UInt16* outPut = lowGainDummyPixelArray)
                {
                    fixed (Byte* inputPixelArray = rawData)
                    {
                        Byte* inputSplitPortInOneScan12BitPixelArray = inputPixelArray + currentIndex;
                        int totalWidthHigh2 = fw_h * 2;
                        int j = 0;
                        int portOffset = 0;
                        for (; j < totalVPix; j++)
                        {
                            Byte* lo = inputSplitPortInOneScan12BitPixelArray + portOffset * totalWidthHigh2;
                            Byte* destLow;
                            if (frameMetaData.QuadrantUpperLeft)
                            {
                                destLow = (Byte*)outPut + j * totalWidthHigh2;
                            }
                            else if (frameMetaData.QuadrantUpperRight)
                            {
                                destLow = (Byte*)outPut + (j + 1) * totalWidthHigh2 - 2;
                            }
                            else if (frameMetaData.QuadrantLowerLeft)
                            {
                                destLow = (Byte*)outPut + (totalVPix - j - 1) * totalWidthHigh2;
                            }
                            else // lower right quadrant
                            {
                                destLow = (Byte*)outPut + (totalVPix - j) * totalWidthHigh2 - 2;
                            }

                            for (int i = 0; i < fw_h; i++)
                            {
                                *destLow = lo[1];
                                destLow[1] = *lo;
                                lo += 2; //using lower

                                if (frameMetaData.QuadrantUpperLeft || frameMetaData.QuadrantLowerLeft)
                                {
                                    destLow += 2;
                                }
                                else if (frameMetaData.QuadrantUpperRight || frameMetaData.QuadrantLowerRight)
                                {
                                    destLow -= 2;
                                }
                            }
                            portOffset++;
                        }
                    }
                }
                frameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                frameArea = new LanvenoRect(0, 0, imageWidthOneChannel, imageHeightOneChannel);
                frameAreaTotal = new LanvenoRect(0, 0, fw_h, totalVPix);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Reports whether rawData holds requiredBytes from currentIndex on. A non-positive
        /// requirement passes even for a null array, since nothing will be read. Otherwise the
        /// array must exist and the index must not be negative, and the comparison against Length -
        /// currentIndex is done in long so large requirements cannot overflow.
        /// </summary>
        private static bool HasInputBytes(Byte[] rawData, Int32 currentIndex, long requiredBytes)
        {
            if (requiredBytes <= 0)
            {
                return true;
            }
            return rawData != null && currentIndex >= 0 && requiredBytes <= (long)rawData.Length - currentIndex;
        }

        /// <summary>
        /// Builds the failure result used when the handle is negative; CallerMemberName fills in
        /// the calling method's name.
        /// </summary>
        private static ResultInt<T> NoDeviceReturn<T>([CallerMemberName] string function = "")
        {
            return new ResultInt<T>("No device", function);
        }

        /// <summary>
        /// Bytes needed for numPixels 12-bit samples packed three bytes per two samples, rounded up
        /// for an odd count. Example: 4 pixels take 6 bytes, and 5 pixels take 15 &gt;&gt; 1 = 7
        /// plus 1 = 8. The multiplication is in uint, so counts above uint.MaxValue / 3 wrap.
        /// </summary>
        internal static uint FPRO_IMAGE_PIXELS_TO_FRAMEBYTES(uint numPixels)
        {
            uint frameBytes = (numPixels * 3) >> 1;
            if ((numPixels & 1) == 0)
            {
                return frameBytes;
            }
            return frameBytes + 1;
        }

        /// <summary>
        /// width * height is also a uint product and wraps above uint.MaxValue.
        /// </summary>
        public static uint FPRO_IMAGE_DIMENSIONS_TO_FRAMEBYTES(uint width, uint height)
        {
            return FPRO_IMAGE_PIXELS_TO_FRAMEBYTES(width * height);
        }

        /// <summary>
        /// Fills a 64-character StringBuilder and passes its capacity as the buffer size, so the
        /// native call knows the limit.
        /// </summary>
        public static int GetLibVersion(out string ver)
        {
            StringBuilder version = new StringBuilder(64);
            int result = DelegatesPro.FPROCam_GetAPIVersion(version, (uint)version.Capacity);
            ver = version.ToString();
            return result;
        }

        public static (int, string) GetLibVersion()
        {
            string ver;
            int result = GetLibVersion(out ver);
            return (result, ver);
        }

        /// <summary>
        /// deviceCount goes in as a capacity of 16 entries and comes back as the number found. The
        /// unmanaged buffer is sized for twice that capacity and zeroed byte by byte before the
        /// call. It is freed in the finally block even if marshalling throws. A negative result or
        /// zero devices yields an empty array rather than null.
        /// </summary>
        public static int GetCameraList(out FPRODEVICEINFO[] deviceInfo)
        {
            uint deviceCount = 16;
            int structSize = Marshal.SizeOf(typeof(FPRODEVICEINFO));
            int bufferSize = structSize * (int)deviceCount * 2;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            int result;
            for (int k = 0; k < bufferSize; k++)
            {
                Marshal.WriteByte(buffer, k, 0);
            }
            try
            {
                result = DelegatesPro.FPROCam_GetCameraList(buffer, ref deviceCount);
                if (result >= 0 && deviceCount > 0)
                {
                    deviceInfo = new FPRODEVICEINFO[deviceCount];
                    for (int k = 0; k < deviceCount; k++)
                    {
                        // Each entry is marshalled from its own offset, k * structSize bytes into
                        // the buffer.
                        deviceInfo[k] = Marshal.PtrToStructure<FPRODEVICEINFO>(buffer + k * structSize);
                    }
                }
                else
                {
                    deviceInfo = Array.Empty<FPRODEVICEINFO>();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return result;
        }

        public static (int, FPRODEVICEINFO[]) GetCameraList()
        {
            FPRODEVICEINFO[] deviceInfo;
            int result = GetCameraList(out deviceInfo);
            return (result, deviceInfo);
        }

        /// <summary>
        /// Like the other control wrappers, a negative handle returns -1 without calling the native
        /// library.
        /// </summary>
        public static int SetImageDataEnable(int dev, bool dataEnable)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_SetImageDataEnable(dev, dataEnable);
        }

        public static int GetImageDataEnable(int dev, out bool dataEnable)
        {
            // The out value is set first, so a negative handle still leaves it defined.
            dataEnable = false;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_GetImageDataEnable(dev, out dataEnable);
        }

        public static int SetTestImageEnable(int dev, bool enable, TESTIMAGEMODE format)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_SetTestImageEnable(dev, enable, format);
        }

        public static int GetTestImageEnable(int dev, out bool enable, out TESTIMAGEMODE format)
        {
            format = TESTIMAGEMODE.OFF;
            enable = false;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_GetTestImageEnable(dev, out enable, out format);
        }

        public static int SetTemperature(int dev, double temperature)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetTemperatureSetPoint(dev, temperature);
        }

        /// <summary>
        /// Returns the third of the three readings from FPROCtrl_GetTemperatures; the ambient and
        /// base values are discarded.
        /// </summary>
        public static int GetTemperature(int dev, out double temperature)
        {
            temperature = 0;
            if (dev < 0) { return -1; }
            double ambient, baseTemp;
            return DelegatesPro.FPROCtrl_GetTemperatures(dev, out ambient, out baseTemp, out temperature);
        }

        /// <summary>
        /// ResultInt form of the same reading; a negative handle gives the No device result
        /// instead.
        /// </summary>
        public static ResultInt<double> GetTemperature(int dev)
        {
            if (dev < 0)
            {
                return NoDeviceReturn<double>();
            }
            double ambient, baseTemp, cooler;
            int result = DelegatesPro.FPROCtrl_GetTemperatures(dev, out ambient, out baseTemp, out cooler);
            return new ResultInt<double>(cooler, result, "Error", nameof(GetTemperature));
        }

        /// <summary>
        /// Returns the first of the three readings.
        /// </summary>
        public static int GetAmbientTemperature(int dev, out double temperature)
        {
            temperature = 0;
            if (dev < 0) { return -1; }
            double baseTemp, cooler;
            return DelegatesPro.FPROCtrl_GetTemperatures(dev, out temperature, out baseTemp, out cooler);
        }

        /// <summary>
        /// Returns the second of the three readings.
        /// </summary>
        public static int GetBaseTemperature(int dev, out double temperature)
        {
            temperature = 0;
            if (dev < 0) { return -1; }
            double ambient, cooler;
            return DelegatesPro.FPROCtrl_GetTemperatures(dev, out ambient, out temperature, out cooler);
        }

        /// <summary>
        /// Reads all three temperatures and returns the one matching channel. A channel outside the
        /// three cases leaves temperature at 0, while the native result is still returned.
        /// </summary>
        public static int ReadTemperature(int dev, TemperatureType channel, out double temperature)
        {
            temperature = 0;
            if (dev < 0) { return -1; }
            double ambient, baseTemp, cooler;
            int result = DelegatesPro.FPROCtrl_GetTemperatures(dev, out ambient, out baseTemp, out cooler);
            switch (channel)
            {
                case TemperatureType.Cooler:
                    temperature = cooler;
                    break;
                case TemperatureType.Base:
                    temperature = baseTemp;
                    break;
                case TemperatureType.Ambient:
                    temperature = ambient;
                    break;
            }
            return result;
        }

        /// <summary>
        /// All three readings are returned whatever channel holds.
        /// </summary>
        public static int ReadTemperatures(int dev, TemperatureType channel, out double tempAmb, out double tempBase, out double tempCooler)
        {
            tempAmb = tempBase = tempCooler = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_GetTemperatures(dev, out tempAmb, out tempBase, out tempCooler);
        }

        public static int SetBurstMode(int dev, bool enable)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetBurstModeEnable(dev, enable);
        }

        public static int SetCameraBufferBypass(int dev, bool bypassEnable, bool hostBypassEnable)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetCameraBufferBypass(dev, bypassEnable, hostBypassEnable);
        }

        /// <summary>
        /// Allocates room for 16 capabilities and passes 16 as the capacity. The native call may
        /// write a different count back into the local numCaps, which this overload does not
        /// return.
        /// </summary>
        public static int GetCapsList(int dev, out uint[] capList)
        {
            uint numCaps = 16;
            capList = new uint[numCaps];
            return GetCapsList(dev, capList, ref numCaps);
        }

        /// <summary>
        /// Pins the array and the caller's numCaps so the native call can read the capacity and
        /// write the count back through the pointer.
        /// </summary>
        public static unsafe int GetCapsList(int dev, uint[] capList, ref uint numCaps)
        {
            if (dev < 0) { return -1; }
            fixed (uint* pCaps = capList)
            {
                fixed (uint* pNumCaps = &numCaps)
                {
                    return DelegatesPro.FPROSensor_GetCapabilityList(dev, pCaps, pNumCaps);
                }
            }
        }

        public static int ComputeFrameSize(int dev)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_ComputeFrameSize(dev);
        }

        public static int ComputeFrameSizePixels(int dev, out uint pixelWidth, out uint pixelHeight)
        {
            pixelWidth = pixelHeight = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_ComputeFrameSizePixels(dev, out pixelWidth, out pixelHeight);
        }

        public static int EnableLevel(bool bEnable, DBGLEVEL level)
        {
            return DelegatesPro.FPRODebug_EnableLevel(bEnable, level);
        }

        public static int SetLogPath(string path)
        {
            return DelegatesPro.FPRODebug_SetLogPath(path);
        }

        /// <summary>
        /// Returns four empty strings for a negative handle. The native result code is not passed
        /// back, only the four version strings.
        /// </summary>
        public static (string, string, string, string) GetDeviceVersion(int dev)
        {
            if (dev < 0)
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }
            FPRODEVICEVERSIONS versions;
            DelegatesPro.FPROCam_GetDeviceVersion(dev, out versions);
            return (versions.FirmwareVersion, versions.FPGAVersion, versions.ControllerVersion, versions.HostHardwareVersion);
        }

        public static int SetFrameType(int dev, FPRO_FRAME_TYPE value)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_SetFrameType(dev, value);
        }

        public static int SetDummyPixelEnable(int dev, bool value)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_SetDummyPixelEnable(dev, value);
        }

        public static int SetTrainingEnable(int dev, bool value)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_SetTrainingEnable(dev, value);
        }

        public static int SetTrackingArea(int dev, uint uiStartRow, uint uiEndRow)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_SetTrackingArea(dev, uiStartRow, uiEndRow);
        }

        /// <summary>
        /// Tuple of black level and result; a negative handle gives (0, -1).
        /// </summary>
        public static (uint, int) GetBlackLevel(int dev, FPROBLACKADJUSTCHAN channel)
        {
            if (dev < 0)
            {
                return (0u, -1);
            }
            uint blackLevel;
            int result = DelegatesPro.FPROSensor_GetBlackLevelAdjust(dev, channel, out blackLevel);
            return (blackLevel, result);
        }

        public static int GetBlackLevel(int dev, FPROBLACKADJUSTCHAN channel, out uint blackLevel)
        {
            blackLevel = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_GetBlackLevelAdjust(dev, channel, out blackLevel);
        }

        public static int SetBlackLevel(int dev, FPROBLACKADJUSTCHAN channel, uint blackLevel)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_SetBlackLevelAdjust(dev, channel, blackLevel);
        }

        public static int GetBlackSun(int dev, FPROBLACKADJUSTCHAN channel, out uint blackSun)
        {
            blackSun = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_GetBlackSunAdjust(dev, channel, out blackSun);
        }

        public static int SetBlackSun(int dev, FPROBLACKADJUSTCHAN channel, uint blackSun)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_SetBlackSunAdjust(dev, channel, blackSun);
        }

        public static int SetLED(int dev, bool on)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetLED(dev, on);
        }

        public static int SetLEDDuration(int dev, uint duration)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetLEDDuration(dev, duration);
        }

        public static int GetLEDDuration(int dev, out uint duration)
        {
            duration = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_GetLEDDuration(dev, out duration);
        }

        /// <summary>
        /// Both outputs default to 1, so a negative handle reads as no binning. The native call
        /// receives the Y reference before the X reference, and SetBinning passes its values in the
        /// same order.
        /// </summary>
        public static int GetBinning(int dev, out uint binX, out uint binY)
        {
            binX = binY = 1;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_GetBinning(dev, out binY, out binX);
        }

        public static int SetBinning(int dev, uint binX, uint binY)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_SetBinning(dev, binY, binX);
        }

        public static int GetHeaterPower(int dev, out uint power)
        {
            power = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_GetHeaterPower(dev, out power);
        }

        public static int GetCoolerDutyCycle(int dev, out uint cycle)
        {
            cycle = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_GetCoolerDutyCycle(dev, out cycle);
        }

        /// <summary>
        /// Reads the capability list into a 16-entry buffer and takes the table size from entry 8
        /// for LDR or entry 9 for HDR. It then allocates that many GainValue entries and pins them
        /// for the native call. Any other table kind returns -1 with a null table. If GetCapsList
        /// leaves the entries untouched they are zero, giving an empty table.
        /// </summary>
        public static unsafe int GetGainTable(int dev, GainTable gainTable, out GainValue[] table)
        {
            table = null;
            if (dev < 0) { return -1; }
            uint numCaps = 16;
            uint[] caps = new uint[numCaps];
            GetCapsList(dev, caps, ref numCaps);
            uint tableSize;
            switch (gainTable)
            {
                case GainTable.LDR:
                    tableSize = caps[8];
                    break;
                case GainTable.HDR:
                    tableSize = caps[9];
                    break;
                default:
                    return -1;
            }
            table = new GainValue[tableSize];
            fixed (GainValue* pTable = table)
            {
                return DelegatesPro.FPROSensor_GetGainTable(dev, gainTable, pTable, ref tableSize);
            }
        }

        public static int GetGainIndex(int dev, GainTable gainTable, out uint uiGainIndex)
        {
            uiGainIndex = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_GetGainIndex(dev, gainTable, out uiGainIndex);
        }

        public static int SetGainIndex(int dev, GainTable gainTable, uint uiGainIndex)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_SetGainIndex(dev, gainTable, uiGainIndex);
        }

        /// <summary>
        /// A negative handle returns the No device result. Otherwise the mode and native result
        /// code are wrapped with no error message.
        /// </summary>
        public static ResultInt<SENSEMODE> GetMode(int dev, uint modeIndex)
        {
            if (dev < 0)
            {
                return NoDeviceReturn<SENSEMODE>();
            }
            SENSEMODE mode;
            int result = DelegatesPro.FPROSensor_GetMode(dev, modeIndex, out mode);
            return new ResultInt<SENSEMODE>(mode, result, (string)null, nameof(GetMode));
        }

        public static int GetMode(int dev, uint modeIndex, out SENSEMODE mode)
        {
            mode = default(SENSEMODE);
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_GetMode(dev, modeIndex, out mode);
        }

        /// <summary>
        /// Returns (-1, 0, 0) for a negative handle; otherwise the native result, the number of
        /// modes and the current mode index.
        /// </summary>
        public static (int, uint, uint) GetModeCount(int dev)
        {
            uint count = 0;
            uint currentMode = 0;
            int result = -1;
            if (dev >= 0)
            {
                result = DelegatesPro.FPROSensor_GetModeCount(dev, out count, out currentMode);
            }
            return (result, count, currentMode);
        }

        public static int GetModeCount(int dev, out uint count)
        {
            count = 0;
            if (dev < 0) { return -1; }
            uint currentMode;
            return DelegatesPro.FPROSensor_GetModeCount(dev, out count, out currentMode);
        }

        /// <summary>
        /// Allocates tableSizeBytes / 2 ushort entries and pins them. The size the native call
        /// reports goes into the local parameter only.
        /// </summary>
        public static unsafe int GetBinningTable(int dev, int tableSizeBytes, out ushort[] numArray)
        {
            numArray = Array.Empty<ushort>();
            if (dev < 0) { return -1; }
            numArray = new ushort[tableSizeBytes / 2];
            fixed (ushort* pTable = numArray)
            {
                return DelegatesPro.FPROSensor_GetBinningTable(dev, pTable, out tableSizeBytes);
            }
        }

        /// <summary>
        /// The options output of the native call is discarded in this form.
        /// </summary>
        public static ResultInt<LanvenoGPSState> GetGpsState(int dev)
        {
            if (dev < 0)
            {
                return NoDeviceReturn<LanvenoGPSState>();
            }
            LanvenoGPSState gpsState;
            uint options;
            int result = DelegatesPro.FPROCtrl_GetGPSState(dev, out gpsState, out options);
            return new ResultInt<LanvenoGPSState>(gpsState, result, "Error", nameof(GetGpsState));
        }

        /// <summary>
        /// Defaults to NOT_DETECTED, so a negative handle still reports a state.
        /// </summary>
        public static int GetGpsState(int dev, out LanvenoGPSState gpsState, out uint options)
        {
            gpsState = LanvenoGPSState.NOT_DETECTED;
            options = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_GetGPSState(dev, out gpsState, out options);
        }

        /// <summary>
        /// No handle check here: dev is produced by the native open call from deviceInfo, which is
        /// passed by reference.
        /// </summary>
        public static int Open(out int dev, ref FPRODEVICEINFO deviceInfo)
        {
            return DelegatesPro.FPROCam_Open(ref deviceInfo, out dev);
        }

        public static int Close(int dev)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCam_Close(dev);
        }

        /// <summary>
        /// Asks the native library for a frame together with its unpacked images and statistics.
        /// frameSize is the packed image size, doubled for HDR, plus metadataSize; for example,
        /// width 4, height 2 with HDR gives 2 * 12 bytes plus the metadata. The four managed
        /// buffers in buffers and frameBuf are pinned and their addresses placed in the native
        /// struct. They stay fixed only until the call returns.
        /// </summary>
        public static unsafe int GetVideoFrameUnpacked(int dev, uint metadataSize, byte[] frameBuf, uint width, uint height, ref FPROUNPACKEDIMAGES buffers, ref FPROUNPACKEDSTATS stats, uint timeoutMs = 0, bool isHdr = false)
        {
            if (dev < 0) { return -1; }
            uint frameSize = (uint)((isHdr ? 2 : 1) * FPRO_IMAGE_DIMENSIONS_TO_FRAMEBYTES(width, height) + metadataSize);
            FPROUNPACKEDIMAGES_ nativeBuffers = default(FPROUNPACKEDIMAGES_);
            fixed (void* pMetaData = buffers.pMetaData)
            {
                fixed (void* pLowImage = buffers.pLowImage)
                {
                    fixed (void* pHighImage = buffers.pHighImage)
                    {
                        fixed (void* pMergedImage = buffers.pMergedImage)
                        {
                            fixed (void* pFrame = frameBuf)
                            {
                                nativeBuffers.pMetaData = new IntPtr(pMetaData);
                                nativeBuffers.pLowImage = new IntPtr(pLowImage);
                                nativeBuffers.pHighImage = new IntPtr(pHighImage);
                                nativeBuffers.pMergedImage = new IntPtr(pMergedImage);
                                return DelegatesPro.FPROFrame_GetVideoFrameUnpacked(dev, pFrame, ref frameSize, timeoutMs, ref nativeBuffers, ref stats);
                            }
                        }
                    }
                }
            }
        }

        public static void FreeUnpackedBuffers(ref FPROUNPACKEDIMAGES buffers)
        {
            DelegatesPro.FPROFrame_FreeUnpackedBuffers(ref buffers);
        }

        public static void FreeUnpackedStatistics(ref FPROUNPACKEDSTATS stats)
        {
            DelegatesPro.FPROFrame_FreeUnpackedStatistics(ref stats);
        }

        /// <summary>
        /// frameSize is a by-value parameter, so any size the native call writes back through the
        /// reference stays local.
        /// </summary>
        public static unsafe int GetVideoFrameExt(int dev, byte[] frameBuf, uint frameSize)
        {
            if (dev < 0) { return -1; }
            fixed (void* pFrame = frameBuf)
            {
                return DelegatesPro.FPROFrame_GetVideoFrameExt(dev, pFrame, ref frameSize);
            }
        }

        /// <summary>
        /// Same as GetVideoFrameExt plus a timeout, which defaults to 0; the written-back size also
        /// stays local.
        /// </summary>
        public static unsafe int GetVideoFrame(int dev, byte[] frameBuf, uint frameSize, uint timeoutMs = 0)
        {
            if (dev < 0) { return -1; }
            fixed (void* pFrame = frameBuf)
            {
                return DelegatesPro.FPROFrame_GetVideoFrame(dev, pFrame, ref frameSize, timeoutMs);
            }
        }

        /// <summary>
        /// Rejects a null data array as well as a negative handle before pinning it.
        /// </summary>
        public static unsafe int WriteNVStorage(int dev, uint uiOffset, byte[] pData, uint uiLength)
        {
            if (dev < 0 || pData == null) { return -1; }
            fixed (void* pBuffer = pData)
            {
                return DelegatesPro.FPRONV_WriteNVStorage(dev, uiOffset, pBuffer, uiLength);
            }
        }

        public static unsafe int ReadNVStorage(int dev, uint uiOffset, byte[] pData, uint uiLength)
        {
            if (dev < 0 || pData == null) { return -1; }
            fixed (void* pBuffer = pData)
            {
                return DelegatesPro.FPRONV_ReadNVStorage(dev, uiOffset, pBuffer, uiLength);
            }
        }

        /// <summary>
        /// frameCount is cast to uint, so a negative count becomes a large unsigned value.
        /// </summary>
        public static int CaptureStart(int dev, int frameCount)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_CaptureStart(dev, (uint)frameCount);
        }

        public static int CaptureStop(int dev)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_CaptureStop(dev);
        }

        public static int CaptureAbort(int dev)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_CaptureAbort(dev);
        }

        public static int SetMode(int dev, uint modeIndex)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROSensor_SetMode(dev, modeIndex);
        }

        public static int SetImageArea(int dev, uint x0, uint y0, uint width, uint height)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROFrame_SetImageArea(dev, x0, y0, width, height);
        }

        public static int ControlShutter(int dev, bool open)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetShutterOpen(dev, open);
        }

        public static int GetShutterOpen(int dev, out bool open)
        {
            open = false;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_GetShutterOpen(dev, out open);
        }

        /// <summary>
        /// Probes for a shutter by enabling the override, commanding the shutter open, waiting 100
        /// ms and reading the state back, then waiting again. It returns true only when those calls
        /// succeed and the read reports open. After the handle check, the shutter is commanded
        /// closed before returning in every case. The override is not switched back off.
        /// </summary>
        public static bool HasShutter(int dev)
        {
            if (dev < 0) { return false; }
            bool isOpen = false;
            if (SetShutterOverride(dev, true) >= 0 && ControlShutter(dev, true) >= 0)
            {
                Thread.Sleep(100);
                if (GetShutterOpen(dev, out isOpen) < 0 || !isOpen)
                {
                    isOpen = false;
                }
                Thread.Sleep(100);
            }
            ControlShutter(dev, false);
            return isOpen;
        }

        /// <summary>
        /// Forwards the exposure and delay times unchanged; immediate defaults to false.
        /// </summary>
        public static int SetExposureTime(int dev, ulong exposureTime, ulong delayTime = 0, bool immediate = false)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetExposure(dev, exposureTime, delayTime, immediate);
        }

        /// <summary>
        /// On the negative-handle path immediate comes back true and both times 0.
        /// </summary>
        public static int GetExposureTime(int dev, out ulong exposureTime, out ulong delayTime, out bool immediate)
        {
            exposureTime = 0;
            delayTime = 0;
            immediate = true;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_GetExposure(dev, out exposureTime, out delayTime, out immediate);
        }

        /// <summary>
        /// Shorthand for a frame count of 1 with single-frame-per-trigger on.
        /// </summary>
        public static int SetExternalTrigger(int dev, bool enable, LanvenoTriggerType trigType)
        {
            return SetExternalTrigger(dev, 1, true, enable, trigType);
        }

        /// <summary>
        /// Builds the trigger descriptor from the arguments and passes it by reference along with
        /// the frame count.
        /// </summary>
        public static int SetExternalTrigger(int dev, uint uiFrameCount, bool bSingleFramePerTrigger, bool enable, LanvenoTriggerType trigType)
        {
            if (dev < 0) { return -1; }
            FPROEXTTRIGINFO triggerInfo = new FPROEXTTRIGINFO
            {
                eTriggerType = trigType,
                bSingleFramePerTrigger = bSingleFramePerTrigger,
                bEnable = enable
            };
            return DelegatesPro.FPROCtrl_SetExternalTriggerEnable(dev, uiFrameCount, ref triggerInfo);
        }

        /// <summary>
        /// Returns -1 and a default descriptor for a negative handle.
        /// </summary>
        public static (int, FPROEXTTRIGINFO) GetExternalTriggerEnable(int dev)
        {
            if (dev < 0)
            {
                return (-1, default(FPROEXTTRIGINFO));
            }
            FPROEXTTRIGINFO triggerInfo;
            int result = DelegatesPro.FPROCtrl_GetExternalTriggerEnable(dev, out triggerInfo);
            return (result, triggerInfo);
        }

        public static int SetShutterOverride(int dev, bool value)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCtrl_SetShutterOverride(dev, value);
        }

        public static int SendRaw(int dev, byte[] buffer, uint length)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCmd_SendRaw(dev, buffer, length);
        }

        public static int SendRecvRaw(int dev, byte[] buffer, uint length, byte[] rxData, ref uint returnLength)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCmd_SendRecvRaw(dev, buffer, length, rxData, ref returnLength);
        }

        /// <summary>
        /// register is a single byte, so only addresses 0 to 255 can be read through this wrapper.
        /// </summary>
        public static int ReadRegister(int dev, byte register, out uint value)
        {
            value = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FPROCmd_ReadReg(dev, register, out value);
        }

        /// <summary>
        /// Turns training on and then straight off again; neither native result is returned.
        /// </summary>
        public static void ForceTraining(int dev)
        {
            if (dev < 0) { return; }
            DelegatesPro.FPROSensor_SetTrainingEnable(dev, true);
            DelegatesPro.FPROSensor_SetTrainingEnable(dev, false);
        }

        /// <summary>
        /// Builds a raw write command in a 16-byte buffer and sends its first 6 or 7 bytes. The low
        /// 32 bits of dataValue are stored most significant byte first, so 0x12345678 becomes 12 34
        /// 56 78, and higher bits are dropped. The first byte is deviceIdEnum shifted left by one,
        /// so ids above 127 lose their top bit. Device id 98 takes a two-byte big-endian address;
        /// any other id takes a one-byte address, keeping only its low 8 bits.
        /// </summary>
        public static int WriteRegister(int dev, int deviceIdEnum, long address, ulong dataValue)
        {
            int length;
            byte[] buffer = new byte[16];
            byte[] data = new byte[4];
            for (int k = 3; k >= 0; k--)
            {
                data[k] = (byte)(dataValue % 256);
                dataValue /= 256;
            }
            buffer[0] = (byte)(deviceIdEnum << 1);
            if (deviceIdEnum == 98)
            {
                buffer[1] = (byte)((address >> 8) & 0xFF);
                buffer[2] = (byte)(address & 0xFF);
                Buffer.BlockCopy(data, 0, buffer, 3, 4);
                length = 7;
            }
            else
            {
                buffer[1] = (byte)address;
                Buffer.BlockCopy(data, 0, buffer, 2, 4);
                length = 6;
            }
            // The int length selects the private overload, which casts it and calls the public
            // SendRaw with its handle check.
            return SendRaw(dev, buffer, length);
        }

        /// <summary>
        /// Lets WriteRegister pass an int length to the uint overload.
        /// </summary>
        private static int SendRaw(int dev, byte[] buffer, int length)
        {
            return SendRaw(dev, buffer, (uint)length);
        }

        public static int EngWriteRegister(int dev, uint address, ushort value)
        {
            if (dev < 0) { return -1; }
            return DelegatesPro.FENGFTM_WriteRegister(dev, address, value);
        }

        public static int EngReadRegister(int dev, uint address, out ushort value)
        {
            value = 0;
            if (dev < 0) { return -1; }
            return DelegatesPro.FENGFTM_ReadRegister(dev, address, out value);
        }

        /// <summary>
        /// Copies the image pixels of each row into a new array of imageRows rows of
        /// HorizontalPixels / HorizontalBinning samples, skipping dummy rows and the leading dummy
        /// columns. Pixel-ordered frames are read straight from rawData at currentIndex plus the
        /// offset. Other frames have the whole block, dummies included, byte-swapped into a
        /// temporary buffer first and are then read from its start. Input rows are rowBytes apart,
        /// a width that includes the dummy columns. The method returns true whenever it completes;
        /// a short rawData makes the copy or the swap throw.
        /// </summary>
        public static bool GetUnscrambledFtmImageData(byte[] rawData, int currentIndex, out ushort[] dummyPixelArray, LanvenoProFrameMetadata frameMetaData)
        {
            int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int rowPixels = (frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int totalRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageRows + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            int rowBytes = rowPixels * 2;
            int imagePixelsPerRow = frameMetaData.HorizontalPixels / frameMetaData.HorizontalBinning;
            int dataBytes = imagePixelsPerRow * 2 * imageRows;
            int targetOffset = 0;
            int copyBytes = imagePixelsPerRow * 2;
            // Byte offset of the first image sample: the pre-dummy rows times the binned row width
            // plus the leading dummy columns, with the sum divided by HorizontalBinning.
            int sourceOffset = SizeOfUShort * ((frameMetaData.PreDummyRows * rowPixels + frameMetaData.PreDummyPixelsPerRow) / frameMetaData.HorizontalBinning);
            byte[] source = rawData;
            // dataBytes still holds the image-only size here, which sets the output length; the
            // swap branch reuses it for the larger block size afterwards.
            dummyPixelArray = new ushort[dataBytes / 2];
            if (frameMetaData.PixelOrderedImage)
            {
                sourceOffset += currentIndex;
            }
            else
            {
                // The swapped copy starts at index 0, so sourceOffset is not shifted by
                // currentIndex in this branch.
                dataBytes = rowBytes * totalRows;
                source = new byte[dataBytes];
                SwapBytesInArray(rawData, currentIndex, source, dataBytes);
            }
            for (int row = 0; row < imageRows; row++)
            {
                Buffer.BlockCopy(source, sourceOffset, dummyPixelArray, targetOffset, copyBytes);
                sourceOffset += rowBytes;
                targetOffset += copyBytes;
            }
            return true;
        }

        /// <summary>
        /// Swaps each byte pair read from rawData at currentIndex into lowGainRawData, walking
        /// byteSize in steps of two.
        /// </summary>
        private static void SwapBytesInArray(byte[] rawData, int currentIndex, byte[] lowGainRawData, int byteSize)
        {
            for (int k = 0; k < byteSize; k += 2)
            {
                lowGainRawData[k] = rawData[currentIndex + k + 1];
                lowGainRawData[k + 1] = rawData[currentIndex + k];
            }
        }

        /// <summary>
        /// Merges a low-gain frame held in finalBuf with the high-gain frame hgBuf, in place, using
        /// a fixed gainRatio. Pixels where both frames are within overflow feed the sums. Where the
        /// low gain is within range but the high gain is over, the pixel counts as saturated at
        /// 4095 or above and as overflowed below it. The result holds gainRatio, lgMean, hgMean,
        /// the offset change and the two counts. Arrays are indexed [x, y].
        /// </summary>
        public static double[] MergeFrames(int[,] finalBuf, int[,] hgBuf, uint width, uint height, uint overflow, double lgMean, double hgMean, double gainRatio)
        {
            int hgOverflowCount = 0;
            int hgSaturatedCount = 0;
            int validCount = 0;
            long lgSum = 0;
            long hgSum = 0;
            uint pixelCount = width * height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int lg = finalBuf[x, y];
                    if (lg <= overflow)
                    {
                        int hg = hgBuf[x, y];
                        if (hg > overflow)
                        {
                            if (hg >= 4095)
                            {
                                hgSaturatedCount++;
                            }
                            else
                            {
                                hgOverflowCount++;
                            }
                        }
                        else
                        {
                            lgSum += lg;
                            hgSum += hg;
                            validCount++;
                        }
                    }
                }
            }
            // Starting offset from the supplied means, with 0.5 added so the later Floor rounds to
            // nearest.
            double offset = gainRatio * lgMean - hgMean + 0.5;
            // With fewer than 3 % valid pixels, for example under 30 of 1000, every pixel is
            // scaled from low gain with the mean-based offset. Each result is clamped to 0..65535
            // and floored, and the offset change is reported as 0.
            if (validCount < 0.03 * pixelCount)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        double value = gainRatio * finalBuf[x, y] + offset;
                        if (value < 0) { value = 0; }
                        if (value > 65535) { value = 65535; }
                        finalBuf[x, y] = (ushort)Math.Floor(value);
                    }
                }
                return new double[] { gainRatio, lgMean, hgMean, 0, hgOverflowCount, hgSaturatedCount };
            }
            // offsetDelta is how far the offset measured from valid pixels, the mean of hg -
            // gainRatio * lg, moves from the mean-based one. Example: gainRatio 16, lgSum 1000 and
            // hgSum 16500 over 10 pixels give an offset of 50.
            double offsetDelta = (hgSum - gainRatio * lgSum) / validCount - offset;
            offset = (hgSum - gainRatio * lgSum) / validCount;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int hg = hgBuf[x, y];
                    // Within range the high-gain value is kept. Otherwise the scaled low-gain
                    // value is used, but never below hg; with offset 50, lg 300 becomes 16 * 300 +
                    // 50 = 4850.
                    if (hg <= overflow)
                    {
                        finalBuf[x, y] = hg;
                    }
                    else
                    {
                        double value = gainRatio * finalBuf[x, y] + offset;
                        if (value < 0) { value = 0; }
                        if (value > 65535) { value = 65535; }
                        finalBuf[x, y] = (ushort)Math.Max(hg, Math.Floor(value));
                    }
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, offsetDelta, hgOverflowCount, hgSaturatedCount };
        }

        /// <summary>
        /// Float version of the same merge. !(lg &gt; overflow) also admits NaN low-gain values,
        /// the offset has no 0.5 term, and results are neither clamped nor floored.
        /// </summary>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, uint width, uint height, float overflow, double lgMean, double hgMean, double gainRatio)
        {
            int hgOverflowCount = 0;
            int hgSaturatedCount = 0;
            int validCount = 0;
            double lgSum = 0;
            double hgSum = 0;
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                float lg = finalBuf[k];
                if (!(lg > overflow))
                {
                    float hg = hgBuf[k];
                    if (hg > overflow)
                    {
                        if (hg >= 4095f)
                        {
                            hgSaturatedCount++;
                        }
                        else
                        {
                            hgOverflowCount++;
                        }
                    }
                    else
                    {
                        lgSum += lg;
                        hgSum += hg;
                        validCount++;
                    }
                }
            }
            // No rounding term here, because the output stays float.
            double offset = gainRatio * lgMean - hgMean;
            if (validCount < 0.03 * pixelCount)
            {
                for (int k = 0; k < pixelCount; k++)
                {
                    finalBuf[k] = (float)(gainRatio * finalBuf[k] + offset);
                }
                return new double[] { gainRatio, lgMean, hgMean, 0, hgOverflowCount, hgSaturatedCount };
            }
            double offsetDelta = (hgSum - gainRatio * lgSum) / validCount - offset;
            offset = (hgSum - gainRatio * lgSum) / validCount;
            for (int k = 0; k < pixelCount; k++)
            {
                float hg = hgBuf[k];
                if (hg <= overflow)
                {
                    finalBuf[k] = hg;
                }
                else
                {
                    double value = gainRatio * finalBuf[k] + offset;
                    finalBuf[k] = (float)Math.Max(hg, value);
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, offsetDelta, hgOverflowCount, hgSaturatedCount };
        }

        /// <summary>
        /// Same as the float merge, except that the per-pixel overflowMask decides high-gain
        /// validity: 0 marks an overflowed high-gain pixel and any other value a usable one. The
        /// low-gain threshold overflow still applies in the first pass.
        /// </summary>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, byte[] overflowMask, uint width, uint height, double overflow, double lgMean, double hgMean, double gainRatio)
        {
            int hgOverflowCount = 0;
            int hgSaturatedCount = 0;
            int validCount = 0;
            double lgSum = 0;
            double hgSum = 0;
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                float lg = finalBuf[k];
                if (!(lg > overflow))
                {
                    float hg = hgBuf[k];
                    if (overflowMask[k] == 0)
                    {
                        if (hg >= 4095f)
                        {
                            hgSaturatedCount++;
                        }
                        else
                        {
                            hgOverflowCount++;
                        }
                    }
                    else
                    {
                        lgSum += lg;
                        hgSum += hg;
                        validCount++;
                    }
                }
            }
            double offset = gainRatio * lgMean - hgMean;
            if (validCount < 0.03 * pixelCount)
            {
                for (int k = 0; k < pixelCount; k++)
                {
                    finalBuf[k] = (float)(gainRatio * finalBuf[k] + offset);
                }
                return new double[] { gainRatio, lgMean, hgMean, 0, hgOverflowCount, hgSaturatedCount };
            }
            double offsetDelta = (hgSum - gainRatio * lgSum) / validCount - offset;
            offset = (hgSum - gainRatio * lgSum) / validCount;
            for (int k = 0; k < pixelCount; k++)
            {
                float hg = hgBuf[k];
                // In the final pass a nonzero mask takes hg, and a zero mask takes the larger of
                // hg and the scaled low-gain value, whatever the low-gain threshold.
                if (overflowMask[k] != 0)
                {
                    finalBuf[k] = hg;
                }
                else
                {
                    double value = gainRatio * finalBuf[k] + offset;
                    finalBuf[k] = (float)Math.Max(hg, value);
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, offsetDelta, hgOverflowCount, hgSaturatedCount };
        }

        /// <summary>
        /// Pointer form that reads lgBuf and hgBuf and writes finalBuf, so the inputs stay
        /// unchanged unless finalBuf points into one of them. The starting offset is hgMean -
        /// gainRatio * lgMean + 0.5. High-gain pixels over overflow take the clamped, floored
        /// scaled low-gain value with no lower bound of hg. The result has four entries and no
        /// overflow counts. Each pointer must cover width * height samples.
        /// </summary>
        public static unsafe double[] MergeFrames(ushort* lgBuf, ushort* hgBuf, ushort* finalBuf, uint width, uint height, uint overflow, double lgMean, double hgMean, double gainRatio)
        {
            int validCount = 0;
            long lgSum = 0;
            long hgSum = 0;
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                ushort lg = lgBuf[k];
                if (lg <= overflow)
                {
                    ushort hg = hgBuf[k];
                    if (hg <= overflow)
                    {
                        lgSum += lg;
                        hgSum += hg;
                        validCount++;
                    }
                }
            }
            double offset = -gainRatio * lgMean + hgMean + 0.5;
            if (validCount < 0.03 * pixelCount)
            {
                for (int k = 0; k < pixelCount; k++)
                {
                    double value = gainRatio * lgBuf[k] + offset;
                    if (value < 0) { value = 0; }
                    if (value > 65535) { value = 65535; }
                    finalBuf[k] = (ushort)Math.Floor(value);
                }
                return new double[] { gainRatio, lgMean, hgMean, 0 };
            }
            double offsetDelta = (hgSum - gainRatio * lgSum) / validCount - offset;
            offset = (hgSum - gainRatio * lgSum) / validCount;
            for (int k = 0; k < pixelCount; k++)
            {
                ushort hg = hgBuf[k];
                if (hg <= overflow)
                {
                    finalBuf[k] = hg;
                }
                else
                {
                    double value = gainRatio * lgBuf[k] + offset;
                    if (value < 0) { value = 0; }
                    if (value > 65535) { value = 65535; }
                    finalBuf[k] = (ushort)Math.Floor(value);
                }
            }
            return new double[] { gainRatio, lgMean, hgMean, offsetDelta };
        }

        /// <summary>
        /// Pins the three arrays and calls the pointer overload. No lengths are checked here, so
        /// each array must hold width * height samples.
        /// </summary>
        public static unsafe double[] MergeFrames(ushort[] lgBuf, ushort[] hgBuf, ushort[] finalBuf, uint width, uint height, uint overflow, double lgMean, double hgMean, double gainRatio)
        {
            fixed (ushort* pLow = lgBuf)
            {
                fixed (ushort* pHigh = hgBuf)
                {
                    fixed (ushort* pFinal = finalBuf)
                    {
                        return MergeFrames(pLow, pHigh, pFinal, width, height, overflow, lgMean, hgMean, gainRatio);
                    }
                }
            }
        }

        /// <summary>
        /// Fits hg ≈ ratio * lg + offset by least squares weighted by hg squared, over pixels whose
        /// high-gain value is below overflow, solving the two normal equations from the sums below.
        /// Returns null when fewer than 10 % of pixels are usable or the determinant is zero. If
        /// every pixel is usable the high-gain frame is copied into finalBuf unchanged; otherwise
        /// the fit is applied to the overflowed pixels. The result is { ratio, offset }.
        /// </summary>
        public static double[] MergeFrames(int[,] finalBuf, int[,] hgBuf, uint width, uint height, uint overflow)
        {
            double sumHg2Lg = 0;
            double sumHg3Lg = 0;
            double sumHg2Lg2 = 0;
            double sumHg2 = 0;
            double sumHg3 = 0;
            long validCount = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double hg = hgBuf[x, y];
                    if (hg < overflow)
                    {
                        double lg = finalBuf[x, y];
                        double hg2 = hg * hg;
                        double hg3 = hg2 * hg;
                        sumHg2Lg += hg2 * lg;
                        sumHg3Lg += hg3 * lg;
                        sumHg2Lg2 += hg2 * lg * lg;
                        sumHg2 += hg2;
                        sumHg3 += hg3;
                        validCount++;
                    }
                }
            }
            // This is the negative of the usual determinant, which is why each numerator below
            // lists its terms in the opposite order.
            double determinant = sumHg2Lg * sumHg2Lg - sumHg2 * sumHg2Lg2;
            uint pixelCount = width * height;
            if (validCount < 0.1 * pixelCount || 0 == determinant)
            {
                return null;
            }
            double ratio = (sumHg3 * sumHg2Lg - sumHg2 * sumHg3Lg) / determinant;
            double offset = (sumHg3Lg * sumHg2Lg - sumHg3 * sumHg2Lg2) / determinant;
            double[] result = new double[] { ratio, offset };
            // With every pixel usable nothing needs replacing, so the high-gain frame is taken as
            // is.
            if (pixelCount == validCount)
            {
                Array.Copy(hgBuf, finalBuf, (long)pixelCount);
                return result;
            }
            // The apply overload keeps hg up to overflow and replaces only larger values, so a
            // value exactly at overflow, though left out of the fit, is kept.
            MergeFrames(finalBuf, hgBuf, width, height, overflow, ratio, offset);
            return result;
        }

        /// <summary>
        /// Flat float form of the fit; !(hg &gt;= overflow) also counts NaN high-gain values as
        /// usable.
        /// </summary>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, uint width, uint height, uint overflow)
        {
            double sumHg2Lg = 0;
            double sumHg3Lg = 0;
            double sumHg2Lg2 = 0;
            double sumHg2 = 0;
            double sumHg3 = 0;
            long validCount = 0;
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                double hg = hgBuf[k];
                if (!(hg >= overflow))
                {
                    double lg = finalBuf[k];
                    double hg2 = hg * hg;
                    double hg3 = hg2 * hg;
                    sumHg2Lg += hg2 * lg;
                    sumHg3Lg += hg3 * lg;
                    sumHg2Lg2 += hg2 * lg * lg;
                    sumHg2 += hg2;
                    sumHg3 += hg3;
                    validCount++;
                }
            }
            double determinant = sumHg2Lg * sumHg2Lg - sumHg2 * sumHg2Lg2;
            if (validCount < 0.1 * pixelCount || 0 == determinant)
            {
                return null;
            }
            double ratio = (sumHg3 * sumHg2Lg - sumHg2 * sumHg3Lg) / determinant;
            double offset = (sumHg3Lg * sumHg2Lg - sumHg3 * sumHg2Lg2) / determinant;
            double[] result = new double[] { ratio, offset };
            if (pixelCount == validCount)
            {
                Array.Copy(hgBuf, finalBuf, (long)pixelCount);
                return result;
            }
            MergeFrames(finalBuf, hgBuf, width, height, overflow, ratio, offset);
            return result;
        }

        /// <summary>
        /// Pixels with a nonzero mask are the usable ones; no threshold is applied to either frame.
        /// </summary>
        public static double[] MergeFrames(float[] finalBuf, float[] hgBuf, byte[] overflowMask, uint width, uint height)
        {
            double sumHg2Lg = 0;
            double sumHg3Lg = 0;
            double sumHg2Lg2 = 0;
            double sumHg2 = 0;
            double sumHg3 = 0;
            long validCount = 0;
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                if (overflowMask[k] != 0)
                {
                    double hg = hgBuf[k];
                    double lg = finalBuf[k];
                    double hg2 = hg * hg;
                    double hg3 = hg2 * hg;
                    sumHg2Lg += hg2 * lg;
                    sumHg3Lg += hg3 * lg;
                    sumHg2Lg2 += hg2 * lg * lg;
                    sumHg2 += hg2;
                    sumHg3 += hg3;
                    validCount++;
                }
            }
            double determinant = sumHg2Lg * sumHg2Lg - sumHg2 * sumHg2Lg2;
            if (validCount < 0.1 * pixelCount || 0 == determinant)
            {
                return null;
            }
            double ratio = (sumHg3 * sumHg2Lg - sumHg2 * sumHg3Lg) / determinant;
            double offset = (sumHg3Lg * sumHg2Lg - sumHg3 * sumHg2Lg2) / determinant;
            double[] result = new double[] { ratio, offset };
            if (pixelCount == validCount)
            {
                Array.Copy(hgBuf, finalBuf, (long)pixelCount);
                return result;
            }
            MergeFrames(finalBuf, hgBuf, overflowMask, width, height, ratio, offset);
            return result;
        }

        /// <summary>
        /// Flat ushort form of the same weighted fit, applied through the ushort apply overload.
        /// </summary>
        public static double[] MergeFrames(ushort[] finalBuf, ushort[] hdrBuf, uint width, uint height, uint overflow)
        {
            uint pixelCount = width * height;
            double sumHg2Lg = 0;
            double sumHg3Lg = 0;
            double sumHg2Lg2 = 0;
            double sumHg2 = 0;
            double sumHg3 = 0;
            long validCount = 0;
            for (int k = 0; k < pixelCount; k++)
            {
                double hg = hdrBuf[k];
                if (hg < overflow)
                {
                    double lg = finalBuf[k];
                    double hg2 = hg * hg;
                    double hg3 = hg2 * hg;
                    sumHg2Lg += hg2 * lg;
                    sumHg3Lg += hg3 * lg;
                    sumHg2Lg2 += hg2 * lg * lg;
                    sumHg2 += hg2;
                    sumHg3 += hg3;
                    validCount++;
                }
            }
            double determinant = sumHg2Lg * sumHg2Lg - sumHg2 * sumHg2Lg2;
            if (validCount < 0.1 * pixelCount || 0 == determinant)
            {
                return null;
            }
            double ratio = (sumHg3 * sumHg2Lg - sumHg2 * sumHg3Lg) / determinant;
            double offset = (sumHg3Lg * sumHg2Lg - sumHg3 * sumHg2Lg2) / determinant;
            double[] result = new double[] { ratio, offset };
            if (pixelCount == validCount)
            {
                Array.Copy(hdrBuf, finalBuf, (long)pixelCount);
                return result;
            }
            MergeFrames(finalBuf, hdrBuf, width, height, overflow, ratio, offset);
            return result;
        }

        /// <summary>
        /// High-gain values up to overflow are kept; larger ones become ratio * lg + offset,
        /// rounded half up through Floor(x + 0.5). Every result, kept or computed, is clamped to
        /// 0..65535. Example: ratio 16, offset 50 and lg 300 give 4850.
        /// </summary>
        public static void MergeFrames(int[,] finalBuf, int[,] hgBuf, uint width, uint height, uint overflow, double ratio, double offset)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int value = hgBuf[x, y];
                    if (value > overflow)
                    {
                        value = (int)Math.Floor(ratio * finalBuf[x, y] + offset + 0.5);
                    }
                    if (value < 0) { value = 0; }
                    if (value > 65535) { value = 65535; }
                    finalBuf[x, y] = value;
                }
            }
        }

        /// <summary>
        /// Same rule over flat arrays; the clamp keeps the ushort cast within range.
        /// </summary>
        public static void MergeFrames(ushort[] finalBuf, ushort[] hdrBuf, uint width, uint height, uint overflow, double ratio, double offset)
        {
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                int value = hdrBuf[k];
                if (value > overflow)
                {
                    value = (int)Math.Floor(ratio * finalBuf[k] + offset + 0.5);
                }
                if (value < 0) { value = 0; }
                if (value > 65535) { value = 65535; }
                finalBuf[k] = (ushort)value;
            }
        }

        /// <summary>
        /// Float form with no rounding or clamping; the comparison is against overflow converted to
        /// float.
        /// </summary>
        public static void MergeFrames(float[] finalBuf, float[] hdrBuf, uint width, uint height, uint overflow, double ratio, double offset)
        {
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                float value = hdrBuf[k];
                if (value > (float)overflow)
                {
                    value = (float)(ratio * finalBuf[k] + offset);
                }
                finalBuf[k] = value;
            }
        }

        /// <summary>
        /// A zero mask marks overflowed high gain and takes the fitted low-gain value; any other
        /// mask keeps hdrBuf.
        /// </summary>
        public static void MergeFrames(float[] finalBuf, float[] hdrBuf, byte[] overflowMask, uint width, uint height, double ratio, double offset)
        {
            uint pixelCount = width * height;
            for (int k = 0; k < pixelCount; k++)
            {
                float value = overflowMask[k] == 0 ? (float)(ratio * finalBuf[k] + offset) : hdrBuf[k];
                finalBuf[k] = value;
            }
        }

        /// <summary>
        /// Expands 12-bit samples packed three bytes per pair into 16-bit values, written into a
        /// byte buffer from finalBufOffsetBytes on. From bytes b0 b1 b2 the first sample is b0
        /// &lt;&lt; 4 | b1 &gt;&gt; 4 and the second is (b1 &amp; 0xF) &lt;&lt; 8 | b2, so 0xAB
        /// 0xCD 0xEF gives 0xABC and 0xDEF. Each pair is stored as one uint with the first sample
        /// in the low half. An odd pixel count still writes a full pair.
        /// </summary>
        public static unsafe void UnpackVideoFrame(uint metaData, byte[] frameBuf, byte[] finalBuf, uint width, uint height, uint skipRows = 0, uint finalBufOffsetBytes = 0)
        {
            uint offset = metaData;
            // Each skipped row advances one packed row of width * 3 / 2 bytes.
            offset += skipRows * width * 3 / 2;
            // Pairs are rounded up. The check needs four bytes per pair after the offset and
            // throws ArgumentException instead of writing past the buffer. frameBuf is read with
            // normal array indexing, so a short input throws IndexOutOfRangeException.
            long pairCount = ((long)(width * height) + 1) / 2;
            if (pairCount > 0 && (finalBuf == null || finalBufOffsetBytes + pairCount * 4 > finalBuf.Length))
            {
                throw new ArgumentException("Output buffer is too small for the requested image size.", nameof(finalBuf));
            }
            fixed (byte* pFinal = finalBuf)
            {
                // The uint stores write two samples at a time through the pinned pointer.
                uint* pOut = (uint*)(pFinal + finalBufOffsetBytes);
                for (int k = 0; k < width * height; k += 2)
                {
                    byte mid = frameBuf[offset + 1];
                    uint first = ((uint)frameBuf[offset] << 4) | (uint)(mid >> 4);
                    uint second = (uint)(((mid & 0xF) << 8) | frameBuf[offset + 2]);
                    *pOut = (second << 16) | first;
                    offset += 3;
                    pOut++;
                }
            }
        }

        /// <summary>
        /// Same expansion straight into a ushort array from its start, with no skipped rows. The
        /// check asks for two entries per pair.
        /// </summary>
        public static unsafe void UnpackVideoFrame(uint metaData, byte[] frameBuf, ushort[] finalBuf, uint width, uint height)
        {
            uint offset = metaData;
            long pairCount = ((long)(width * height) + 1) / 2;
            if (pairCount > 0 && (finalBuf == null || pairCount * 2 > finalBuf.Length))
            {
                throw new ArgumentException("Output buffer is too small for the requested image size.", nameof(finalBuf));
            }
            fixed (ushort* pFinal = finalBuf)
            {
                uint* pOut = (uint*)pFinal;
                for (int k = 0; k < width * height; k += 2)
                {
                    byte mid = frameBuf[offset + 1];
                    uint first = ((uint)frameBuf[offset] << 4) | (uint)(mid >> 4);
                    uint second = (uint)(((mid & 0xF) << 8) | frameBuf[offset + 2]);
                    *pOut = (second << 16) | first;
                    offset += 3;
                    pOut++;
                }
            }
        }

        /// <summary>
        /// Input rows alternate between the two gains: even rows go to finalBuf and odd rows to
        /// hdrBuf, both at row index row / 2. Output is written through ushort pointers into the
        /// byte arrays. The check requires enough bytes for the last row's pairs, which reach one
        /// sample past width when width is odd.
        /// </summary>
        public static unsafe void UnpackVideoFrameHdr(uint metaData, byte[] frameBuf, byte[] finalBuf, byte[] hdrBuf, uint width, uint height, uint skipRows = 0, uint finalBufOffsetBytes = 0)
        {
            uint offset = metaData;
            // Example: width 4 and height 2 give ((2 - 1) * 4 + 4) * 2 = 16 bytes in each buffer.
            long requiredBytes = (height > 0 && width > 0) ? (((long)height - 1) * width + 2L * (((long)width + 1) / 2)) * sizeof(ushort) : 0;
            if (requiredBytes > 0 && (finalBuf == null || hdrBuf == null || requiredBytes > finalBuf.Length || requiredBytes > hdrBuf.Length))
            {
                throw new ArgumentException("Output buffer is too small for the requested image size.", finalBuf == null || requiredBytes > finalBuf.Length ? nameof(finalBuf) : nameof(hdrBuf));
            }
            fixed (byte* pFinal = finalBuf)
            {
                fixed (byte* pHdr = hdrBuf)
                {
                    ushort*[] frameBufs = new ushort*[] { (ushort*)pFinal, (ushort*)pHdr };
                    for (uint row = 0; row < 2 * height; row++)
                    {
                        ushort* pOut = frameBufs[row & 1];
                        uint outIndex = row / 2 * width;
                        for (int col = 0; col < width; col += 2)
                        {
                            byte mid = frameBuf[offset + 1];
                            pOut[outIndex] = (ushort)((frameBuf[offset] << 4) | (mid >> 4));
                            pOut[outIndex + 1] = (ushort)(((mid & 0xF) << 8) | frameBuf[offset + 2]);
                            offset += 3;
                            outIndex += 2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Managed form. With hdrFrame, rows alternate between finalBuf and hdrBuf as in
        /// UnpackVideoFrameHdr; without it, every row goes to finalBuf in order. Output sizes are
        /// not checked beforehand, so short arrays throw during the copy.
        /// </summary>
        public static void UnpackVideoFrame(uint metaData, byte[] frameBuf, ushort[] finalBuf, ushort[] hdrBuf, uint width, uint height, bool hdrFrame = false, uint skipRows = 0, uint finalBufOffsetBytes = 0)
        {
            uint offset = metaData;
            if (hdrFrame)
            {
                ushort[][] frameBufs = { finalBuf, hdrBuf };
                for (uint row = 0; row < 2 * height; row++)
                {
                    ushort[] outBuf = frameBufs[row & 1];
                    uint outIndex = row / 2 * width;
                    for (int col = 0; col < width; col += 2)
                    {
                        byte mid = frameBuf[offset + 1];
                        outBuf[outIndex] = (ushort)((frameBuf[offset] << 4) | (mid >> 4));
                        outBuf[outIndex + 1] = (ushort)(((mid & 0xF) << 8) | frameBuf[offset + 2]);
                        offset += 3;
                        outIndex += 2;
                    }
                }
                return;
            }
            uint index = 0;
            for (uint row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col += 2)
                {
                    byte mid = frameBuf[offset + 1];
                    finalBuf[index] = (ushort)((frameBuf[offset] << 4) | (mid >> 4));
                    finalBuf[index + 1] = (ushort)(((mid & 0xF) << 8) | frameBuf[offset + 2]);
                    offset += 3;
                    index += 2;
                }
            }
        }

        /// <summary>
        /// Two-dimensional form indexed [column, row]. With hdrFrame, the input row pairs go to row
        /// r and row r + height / 2 of the same array, so the two gains end up stacked; with height
        /// 4, input rows go to rows 0, 2, 1, 3.
        /// </summary>
        public static void UnpackVideoFrame(uint metaData, byte[] frameBuf, int[,] finalBuf, uint width, uint height, bool hdrFrame = false)
        {
            uint offset = metaData;
            if (hdrFrame)
            {
                uint[] rowOffsets = new uint[] { 0, height / 2 };
                for (int row = 0; row < height / 2; row++)
                {
                    for (int half = 0; half < 2; half++)
                    {
                        long targetRow = row + rowOffsets[half];
                        for (int col = 0; col < width; col += 2)
                        {
                            byte mid = frameBuf[offset + 1];
                            finalBuf[col, targetRow] = (frameBuf[offset] << 4) | (mid >> 4);
                            finalBuf[col + 1, targetRow] = ((mid & 0xF) << 8) | frameBuf[offset + 2];
                            offset += 3;
                        }
                    }
                }
                return;
            }
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col += 2)
                {
                    byte mid = frameBuf[offset + 1];
                    finalBuf[col, row] = (frameBuf[offset] << 4) | (mid >> 4);
                    finalBuf[col + 1, row] = ((mid & 0xF) << 8) | frameBuf[offset + 2];
                    offset += 3;
                }
            }
        }

        /// <summary>
        /// Like the managed unpack, but it skips whole rows at the start and the pre-dummy and
        /// post-dummy bytes around each row. Skip sizes use * 3 / 2 in uint, so an odd pixel count
        /// truncates: 3 pixels skip 4 bytes.
        /// </summary>
        public static void UnpackVideoFrame(uint metaData, byte[] frameBuf, ushort[] finalBuf, ushort[] hdrBuf, uint width, uint height, bool hdrFrame, uint skipRows, uint skipPrePixels, uint skipPostPixels)
        {
            uint offset = metaData;
            uint preOffsetBytes = skipPrePixels * 3 / 2;
            uint postOffsetBytes = skipPostPixels * 3 / 2;
            if (hdrFrame)
            {
                // Each skipped row covers two packed rows, one per gain, hence width * 3 bytes.
                offset += skipRows * width * 3;
                ushort[][] frameBufs = { finalBuf, hdrBuf };
                for (int row = 0; row < 2 * height; row++)
                {
                    ushort[] outBuf = frameBufs[row & 1];
                    long rowStart = row / 2 * width;
                    offset += preOffsetBytes;
                    for (int col = 0; col < width; col += 2)
                    {
                        byte mid = frameBuf[offset + 1];
                        outBuf[rowStart + col] = (ushort)((frameBuf[offset] << 4) | (mid >> 4));
                        outBuf[rowStart + col + 1] = (ushort)(((mid & 0xF) << 8) | frameBuf[offset + 2]);
                        offset += 3;
                    }
                    offset += postOffsetBytes;
                }
                return;
            }
            offset += skipRows * width * 3 / 2;
            uint rowIndex = 0;
            for (int row = 0; row < height; row++)
            {
                offset += preOffsetBytes;
                for (int col = 0; col < width; col += 2)
                {
                    byte mid = frameBuf[offset + 1];
                    finalBuf[rowIndex + col] = (ushort)((frameBuf[offset] << 4) | (mid >> 4));
                    finalBuf[rowIndex + col + 1] = (ushort)(((mid & 0xF) << 8) | frameBuf[offset + 2]);
                    offset += 3;
                }
                offset += postOffsetBytes;
                rowIndex += width;
            }
        }

        /// <summary>
        /// Float copy of the skipping unpack; the 12-bit values are stored as whole-number floats.
        /// </summary>
        public static void UnpackVideoFrame(uint metaData, byte[] frameBuf, float[] finalBuf, float[] hdrBuf, uint width, uint height, bool hdrFrame, uint skipRows, uint skipPrePixels, uint skipPostPixels)
        {
            uint offset = metaData;
            uint preOffsetBytes = skipPrePixels * 3 / 2;
            uint postOffsetBytes = skipPostPixels * 3 / 2;
            if (hdrFrame)
            {
                offset += skipRows * width * 3;
                float[][] frameBufs = { finalBuf, hdrBuf };
                for (int row = 0; row < 2 * height; row++)
                {
                    float[] outBuf = frameBufs[row & 1];
                    long rowStart = row / 2 * width;
                    offset += preOffsetBytes;
                    for (int col = 0; col < width; col += 2)
                    {
                        byte mid = frameBuf[offset + 1];
                        outBuf[rowStart + col] = (frameBuf[offset] << 4) | (mid >> 4);
                        outBuf[rowStart + col + 1] = ((mid & 0xF) << 8) | frameBuf[offset + 2];
                        offset += 3;
                    }
                    offset += postOffsetBytes;
                }
                return;
            }
            offset += skipRows * width * 3 / 2;
            uint rowIndex = 0;
            for (int row = 0; row < height; row++)
            {
                offset += preOffsetBytes;
                for (int col = 0; col < width; col += 2)
                {
                    byte mid = frameBuf[offset + 1];
                    finalBuf[rowIndex + col] = (frameBuf[offset] << 4) | (mid >> 4);
                    finalBuf[rowIndex + col + 1] = ((mid & 0xF) << 8) | frameBuf[offset + 2];
                    offset += 3;
                }
                offset += postOffsetBytes;
                rowIndex += width;
            }
        }

        /// <summary>
        /// Two-dimensional copy of the skipping unpack, indexed [column, row]. Unlike the other
        /// int[,] overload, HDR rows go to separate arrays instead of stacked halves.
        /// </summary>
        public static void UnpackVideoFrame(uint metaData, byte[] frameBuf, int[,] finalBuf, int[,] hdrBuf, uint width, uint height, bool hdrFrame = false, uint skipRows = 0, uint skipPrePixels = 0, uint skipPostPixels = 0)
        {
            uint offset = metaData;
            uint preOffsetBytes = skipPrePixels * 3 / 2;
            uint postOffsetBytes = skipPostPixels * 3 / 2;
            if (hdrFrame)
            {
                offset += skipRows * width * 3;
                int[][,] frameBufs = new int[][,] { finalBuf, hdrBuf };
                for (int row = 0; row < 2 * height; row++)
                {
                    int[,] outBuf = frameBufs[row & 1];
                    int targetRow = row / 2;
                    offset += preOffsetBytes;
                    for (int col = 0; col < width; col += 2)
                    {
                        byte mid = frameBuf[offset + 1];
                        outBuf[col, targetRow] = (frameBuf[offset] << 4) | (mid >> 4);
                        outBuf[col + 1, targetRow] = ((mid & 0xF) << 8) | frameBuf[offset + 2];
                        offset += 3;
                    }
                    offset += postOffsetBytes;
                }
                return;
            }
            offset += skipRows * width * 3 / 2;
            for (int row = 0; row < height; row++)
            {
                offset += preOffsetBytes;
                for (int col = 0; col < width; col += 2)
                {
                    byte mid = frameBuf[offset + 1];
                    finalBuf[col, row] = (frameBuf[offset] << 4) | (mid >> 4);
                    finalBuf[col + 1, row] = ((mid & 0xF) << 8) | frameBuf[offset + 2];
                    offset += 3;
                }
                offset += postOffsetBytes;
            }
        }

        /// <summary>
        /// Unpacks a packed 12-bit frame described entirely by frameMetaData. Width and height are
        /// the binned image size, and rows are padded by binned dummy columns. The start row skips
        /// the binned pre-dummy rows, plus StartingExposureRow when NonRowAlignedImage is set. In
        /// HDR mode each row pair goes to finalBuf and hdrBuf; otherwise rows fill finalBuf in
        /// order.
        /// </summary>
        public static void UnpackVideoFrame6060(LanvenoProFrameMetadata frameMetaData, byte[] rawData, ushort[] finalBuf, ushort[] hdrBuf)
        {
            int binX = frameMetaData.HorizontalBinning;
            int binY = frameMetaData.VerticalBinning;
            uint w = (uint)(frameMetaData.HorizontalPixels / binX);
            uint height = (uint)((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / binY);
            int numPreDummyPixelsPerRowBinned = frameMetaData.PreDummyPixelsPerRow/binX;
            uint numPostDummyPixelsPerRowBinned = (uint)(frameMetaData.PostDummyPixelsPerRow/binX);
            uint horizontalPixelsWithDummyBinned = (uint)(numPreDummyPixelsPerRowBinned + w + numPostDummyPixelsPerRowBinned);
            int numPreDummyRowsBinned = frameMetaData.PreDummyRows/binY;
            uint startExposureRowOffset = (uint)(frameMetaData.NonRowAlignedImage ? frameMetaData.StartingExposureRow : 0);
            uint y0 = (uint)numPreDummyRowsBinned + startExposureRowOffset;
            bool hdrFrame = frameMetaData.HDRMode;
            // Bytes in one packed input row, dummies included. Example: 100 columns, binning 2 and
            // 8 dummy columns on each side give 4 + 50 + 4 = 58 pixels, which is 87 bytes, with 6
            // bytes skipped on each side.
            uint dataBlockSizeBytes = (uint)(horizontalPixelsWithDummyBinned * 3) / 2;
            uint preDummyPixelOffsetBytes = (uint)(numPreDummyPixelsPerRowBinned * 3) / 2;
            uint postDummyPixelOffsetBytes = numPostDummyPixelsPerRowBinned * 3 / 2;
            uint outFrameOffset = (uint)frameMetaData.MetadataLength;
            // Start after the metadata plus y0 packed rows, doubled in HDR because each row
            // position holds one row per gain. Example: y0 2 with 87-byte rows starts 174 bytes
            // past the metadata, or 348 in HDR.
            outFrameOffset += hdrFrame ? y0 * dataBlockSizeBytes * 2 : y0 * dataBlockSizeBytes;
            if (hdrFrame)
            {
                ushort[][] frameBufs = { finalBuf, hdrBuf };
                for (uint j = 0; j < 2 * height; j++)
                {
                    ushort[] frameBuf = frameBufs[j & 1];
                    // Output index of the row's first sample; both gains use the same index into
                    // their own array.
                    uint i0 = (uint)(j / 2 * w);
                    outFrameOffset += preDummyPixelOffsetBytes;
                    for (uint i = 0; i < w; i += 2)
                    {
                        byte b1 = rawData[outFrameOffset + 1];
                        frameBuf[i0] = (ushort)((rawData[outFrameOffset] << 4) | (b1 >> 4));
                        frameBuf[i0 + 1] = (ushort)(((b1 & 0xF) << 8) | rawData[outFrameOffset + 2]);
                        outFrameOffset += 3;
                        i0 += 2;
                    }
                    outFrameOffset += postDummyPixelOffsetBytes;
                }
            }
            else
            {
                uint outIndex = 0;
                for (uint j = 0; j < height; j++)
                {
                    outFrameOffset += preDummyPixelOffsetBytes;
                    for (uint i = 0; i < w; i += 2)
                    {
                        byte b1 = rawData[outFrameOffset + 1];
                        finalBuf[outIndex + i] = (ushort)((rawData[outFrameOffset] << 4) | (b1 >> 4));
                        finalBuf[outIndex + i + 1] = (ushort)(((b1 & 0xF) << 8) | rawData[outFrameOffset + 2]);
                        outFrameOffset += 3;
                    }
                    // Each row advances by its leading skip, the image bytes and its trailing
                    // skip, so the offset stays on packed row boundaries.
                    outFrameOffset += postDummyPixelOffsetBytes;
                    outIndex += w;
                }
            }
        }


    }
}
