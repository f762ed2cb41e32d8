/*
 * Supplies the GSENSE6060 gain tables and where their codes go in the FPGA registers. The
 * constructor passes the LDR and HDR tables to MapGainTable of the base class. GetGainRegs returns
 * the CFPGADevice register, shift and mask for a table, with the same register numbers, field
 * widths and code counts as GSENSE4040; only the first values of the pairs differ.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CGainTablesGSENSE6060.
    /// </summary>
	internal class CGainTablesGSENSE6060 : IDeviceGainTables
	{
        #region Static variables
        
        /// <summary>
        /// Seven entries with codes 0 to 6 for the 6-bit field at bits 14 to 19 of register 3; the
        /// first values rise with the code.
        /// </summary>
        static readonly (uint, uint)[] LowGainTable = new [] {(470U, 0U)
                                                                ,   (800U, 1U)
                                                                ,   (1380U, 2U)
                                                                ,   (2600U, 3U)
                                                                ,   (5090U, 4U)
                                                                ,   (10000U, 5U)
                                                                ,   (19800U, 6U)};

        /// <summary>
        /// Seventeen entries with codes 0 to 16 for the 6-bit field at bits 19 to 24 of register
        /// 163. For example code 16 gives (16 &lt;&lt; 19) &amp; 0x1F80000 = 0x800000.
        /// </summary>
        static readonly (uint, uint)[] HighGainTable = new [] {(120U, 0U)
                                                                ,   (230U, 1U)
                                                                ,   (400U, 2U)
                                                                ,   (770U, 3U)
                                                                ,   (1500U, 4U)
                                                                ,   (2990U, 5U)
                                                                ,   (5960U, 6U)
                                                                ,   (11900U, 7U)
                                                                ,   (23800U, 8U)
                                                                ,   (47600U, 9U)
                                                                ,   (95200U, 10U)
                                                                ,   (190300U, 11U)
                                                                ,   (380500U, 12U)
                                                                ,   (761100U, 13U)
                                                                ,   (1522200U, 14U)
                                                                ,   (3044400U, 15U)
                                                                ,   (6088800U, 16U)    
                                        };
        #endregion Static variables

        #region Constructors

        public CGainTablesGSENSE6060()
		{
			// GSENSE6060 Tables..
			MapGainTable(GainTable.LDR, LowGainTable);
            MapGainTable(GainTable.HDR, HighGainTable);
        }

        #endregion Constructors

        #region IDeviceGainTables functions

        public override int GetGainRegs(GainTable eTable, out uint pReg, out uint pShift, out uint pMask)
        {
            int retVal = 0; // Assume success...

            // All out parameters must be set on every path, so they start at zero; for a table
            // other than LDR or HDR they stay zero and -1 is returned.
            pReg = 0;
            pShift = 0;
            pMask = 0;

            switch (eTable) {

                case GainTable.LDR:
                    pReg = CFPGADevice.G6060_LOWGAIN_REG;
                    pShift = CFPGADevice.G6060_LOWGAIN_SHIFT;
                    pMask = CFPGADevice.G6060_LOWGAIN_MASK;
                    break;

                case GainTable.HDR:
                    pReg = CFPGADevice.G6060_HIGHGAIN_REG;
                    pShift = CFPGADevice.G6060_HIGHGAIN_SHIFT;
                    pMask = CFPGADevice.G6060_HIGHGAIN_MASK;
                    break;

                default:
                    retVal = -1;
                    break;
            }
            return retVal;
        }
        #endregion IDeviceGainTables functions
    }
}
