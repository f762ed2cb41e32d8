/*
 * Builds a 4096-by-4096 lookup table that maps each pair of 12-bit high-gain and low-gain pixel
 * values to one merged 16-bit value, then merges a frame with one table read per pixel.
 * GetMergeMappingArrays must run before Merge; until then every entry holds 0.
 */
using System;

namespace ElvoLor
{
    public class MergeFrame
    {
        public const ushort MAX_12_BIT_VALUE = 0xFFF;
        public const ushort MAX_12_BIT_VALUE_PLUS_ONE = 0x1000;
        private readonly double _adusPerElectron;
        private readonly int _highLowThreshold;

        /// <summary>
        /// Indexed [high-gain value, low-gain value]; 4096 × 4096 ushorts, 32 MiB per instance.
        /// </summary>
        public ushort[,] MergeMapPixelArray = new ushort[MAX_12_BIT_VALUE_PLUS_ONE, MAX_12_BIT_VALUE_PLUS_ONE];

        public MergeFrame(double adusPerElectron, int highLowThreshold = 3800)
        {
            _adusPerElectron = adusPerElectron;
            _highLowThreshold = highLowThreshold;
        }

        public void Merge(ushort[] highGainPixelArray, ushort[] lowGainPixelArray, ushort[] mergedPixelArray)
        {
            GetMergedPixelArrayFromRawData(highGainPixelArray, lowGainPixelArray, mergedPixelArray);
        }

        public void GetMergeMappingArrays(double aduValue, double gainRatio, int lineOffset)	//lowgainvalue
        {
            Array.Clear(MergeMapPixelArray, 0, 4096);

            ushort result = 0;
            int hgCount;
            // Rows 1 through the threshold ignore the low-gain value: with aduValue 2.0, row 100
            // holds 200 in every column.
            for (hgCount = 0x1; hgCount <= _highLowThreshold; hgCount++)
            {
                result = (ushort)Math.Min(0xFFFF, hgCount * aduValue);
                for (int lgCount = 0; lgCount < 4096; ++lgCount)
                {
                    MergeMapPixelArray[hgCount, lgCount] = result;
                }
            }

            //HighLowThreshold + 1
            for (int lgCount = 0; lgCount < 4096; lgCount++)
            {
                // hgCount is now threshold + 1, so the threshold must stay below 4095; result
                // still holds threshold × aduValue as this row's floor. With threshold 3800,
                // aduValue 2, gainRatio 44.94, lineOffset 8000 and 1 ADU per electron, column 200
                // gives 1976 and is lifted to 7600.
                MergeMapPixelArray[hgCount, lgCount] = (ushort)Math.Min(0xFFFF,
                                                                        Math.Max(result, Math.Abs(lgCount * gainRatio - lineOffset) * _adusPerElectron * aduValue));
            }


            //self copy
            int indexHighIntLowMemCpy = hgCount * 4096 * 2;
            // Copies row threshold + 1 into each higher row; offsets count bytes, two per ushort.
            for (hgCount = _highLowThreshold + 0x1 + 1; hgCount < 4096; hgCount++)
            {
                Buffer.BlockCopy(MergeMapPixelArray, indexHighIntLowMemCpy, MergeMapPixelArray, hgCount * 4096 * 2, 4096 * 2);
            }
        }

        private void GetMergedPixelArrayFromRawData(ushort[] highGainPixelArray, ushort[] lowGainPixelArray, ushort[] mergedPixelArray)
        {
            for (int index = 0; index < mergedPixelArray.Length; index++)
            {
                // Each input value must be below 4096, and both inputs at least as long as the
                // output.
                mergedPixelArray[index] = MergeMapPixelArray[highGainPixelArray[index], lowGainPixelArray[index]];
            }
        }

        private void GetMergedGainAndSlope(GainTables tables)
        {
        }
    }
}
