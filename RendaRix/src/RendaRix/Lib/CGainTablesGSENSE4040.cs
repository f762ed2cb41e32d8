/*
 * Supplies the GSENSE4040 gain tables and the register locations for their codes. The constructor
 * registers the LDR and HDR tables through MapGainTable of the base class. GetGainRegs gives the
 * CFPGADevice register, shift and mask for a table, so a code c fits as (c << shift) & mask, the
 * same shift-then-mask form BlackLevelValueToRegister400 uses.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CGainTablesGSENSE4040.
    /// </summary>
	internal class CGainTablesGSENSE4040 : IDeviceGainTables
	{
        #region Static variables
        
        /// <summary>
        /// Seven entries with codes 0 to 6, written to the 6-bit field at bits 14 to 19 of register
        /// 3; the first values rise with the code.
        /// </summary>
        static readonly (uint, uint)[] LowGainTable = new [] {(440U, 0U)
                                                                ,   (740U, 1U)
                                                                ,   (1310U, 2U)
                                                                ,   (2500U, 3U)
                                                                ,   (4920U, 4U)
                                                                ,   (9680U, 5U)
                                                                ,   (19200U, 6U)};

        /// <summary>
        /// Seventeen entries with codes 0 to 16, stored in the 6-bit field at bits 19 to 24 of
        /// register 163. Code 5, for example, becomes (5 &lt;&lt; 19) &amp; 0x1F80000 = 0x280000.
        /// </summary>
        static readonly (uint, uint)[] HighGainTable = new [] {(110U, 0U)
                                                                ,   (210U, 1U)
                                                                ,   (380U, 2U)
                                                                ,   (750U, 3U)
                                                                ,   (1500U, 4U)
                                                                ,   (2990U, 5U)
                                                                ,   (5960U, 6U)
                                                                ,   (11900U, 7U)
                                                                ,   (23800U, 8U)
                                                                ,   (47600U, 9U)
                                                                ,   (95130U, 10U)
                                                                ,   (190300U, 11U)
                                                                ,   (380500U, 12U)
                                                                ,   (761070U, 13U)
                                                                ,   (1520100U, 14U)
                                                                ,   (3040100U, 15U)
                                                                ,   (6080100U, 16U)     
                                        };

        #endregion Static variables

        #region Constructors

        public CGainTablesGSENSE4040()
		{
			// GSENSE4040 Tables..
            MapGainTable(GainTable.LDR, LowGainTable);
            MapGainTable(GainTable.HDR, HighGainTable);
        }

        #endregion Constructors

        #region IDeviceGainTables functions

        public override int GetGainRegs(GainTable eTable, out uint pReg, out uint pShift, out uint pMask)
        {
            var retVal = 0; // Assume success...

            // C# requires every out parameter to be assigned before returning, so all three start
            // at zero; an unrecognised table leaves them at zero and returns -1.
            pReg = 0;
            pShift = 0;
            pMask = 0;

            switch (eTable) {

                // The LDR and HDR locations are in different registers (3 and 163), unlike the
                // GSENSE400 layout, where both share register 7.
                case GainTable.LDR:
                    pReg = CFPGADevice.G4040_LOWGAIN_REG;
                    pShift = CFPGADevice.G4040_LOWGAIN_SHIFT;
                    pMask = CFPGADevice.G4040_LOWGAIN_MASK;
                    break;

                case GainTable.HDR:
                    pReg = CFPGADevice.G4040_HIGHGAIN_REG;
                    pShift = CFPGADevice.G4040_HIGHGAIN_SHIFT;
                    pMask = CFPGADevice.G4040_HIGHGAIN_MASK;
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
