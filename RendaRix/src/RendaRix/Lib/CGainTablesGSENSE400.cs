/*
 * Supplies the GSENSE400 gain tables and tells callers where their codes go in the FPGA registers.
 * The constructor hands both tables to MapGainTable of the IDeviceGainTables base. GetGainRegs
 * returns the register, shift and mask from CFPGADevice for the chosen table.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CGainTablesGSENSE400.
    /// </summary>
	internal class CGainTablesGSENSE400 : IDeviceGainTables
	{
        #region Static variables
        
        /// <summary>
        /// Each pair joins a first value with the 3-bit gain code in its second item, and codes 0
        /// to 7 fill the G400 field. The pairs are listed in code order, so the first values are
        /// not ascending (code 4 has 1290).
        /// </summary>
        static readonly (uint, uint)[] LowGainTable = new [] {
                                                             (660U, 0U)
                                                    ,  (1850U, 1U)
                                                    ,  (2490U, 2U)
                                                    ,  (3680U, 3U)
                                                    ,  (1290U, 4U)
                                                    ,  (3700U, 5U)
                                                    ,  (4950U, 6U)
                                                    ,  (7250U, 7U)
                                            };

        /// <summary>
        /// Same entries as LowGainTable; the two tables differ only in where GetGainRegs places the
        /// code within register 7.
        /// </summary>
        static readonly (uint, uint)[] HighGainTable = new [] {  (660U, 0U)
                                                    ,  (1850U, 1U)
                                                    ,  (2490U, 2U)
                                                    ,  (3680U, 3U)
                                                    ,  (1290U, 4U)
                                                    ,  (3700U, 5U)
                                                    ,  (4950U, 6U)
                                                    ,  (7250U, 7U)
                                            };
        #endregion Static variables

        #region Constructors

        public CGainTablesGSENSE400()
		{
			// GSENSE400 Tables..
			MapGainTable(GainTable.LDR, LowGainTable);
            MapGainTable(GainTable.HDR, HighGainTable);
        }

        #endregion Constructors

        #region IDeviceGainTables functions

        public override int GetGainRegs(GainTable eTable, out uint pReg, out uint pShift, out uint pMask)
        {
            int retVal = 0; // Assume success...

            // Out parameters must be assigned on every path, so they start at zero; an unknown
            // table leaves them at zero and returns -1.
            pReg = 0;
            pShift = 0;
            pMask = 0;

            switch (eTable) {

                case GainTable.LDR:
                    pReg = CFPGADevice.G400_LOWGAIN_REG;
                    pShift = CFPGADevice.G400_LOWGAIN_SHIFT;
                    pMask = CFPGADevice.G400_LOWGAIN_MASK;
                    break;

                case GainTable.HDR:
                    pReg = CFPGADevice.G400_HIGHGAIN_REG;
                    pShift = CFPGADevice.G400_HIGHGAIN_SHIFT;
                    pMask = CFPGADevice.G400_HIGHGAIN_MASK;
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
