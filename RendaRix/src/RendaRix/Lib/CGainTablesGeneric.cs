/*
 * Supplies a single-entry gain table for LDR and for HDR, registered through MapGainTable, and
 * reports the register 7 fields from CFPGADevice where a gain code is placed.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CGainTablesGeneric.
    /// </summary>
	internal class CGainTablesGeneric : IDeviceGainTables
	{
        #region Static variables

        /// <summary>
        /// Each table holds one pair with code 0, so only the lowest value of the 3-bit field in
        /// register 7 is offered.
        /// </summary>
        static readonly (uint, uint)[] LowGainTable = new []{(1000U, 0U)};
        static readonly (uint, uint)[] HighGainTable = new []{(1000U, 0U)};
        #endregion Static variables

        #region Constructors

        public CGainTablesGeneric()
		{
            // Generic Table..
            MapGainTable(GainTable.LDR, LowGainTable);
            MapGainTable(GainTable.HDR, HighGainTable);
        }

        #endregion Constructors

        #region IDeviceGainTables functions

        public override int GetGainRegs(GainTable eTable, out uint pReg, out uint pShift, out uint pMask)
        {
            int retVal = 0; // Assume success...

            // Zeroed first because out parameters need a value on every path; unknown tables
            // return -1 with these zeros.
            pReg = 0;
            pShift = 0;
            pMask = 0;

            switch (eTable) {

                case GainTable.LDR:
                    pReg = CFPGADevice.GENERIC_LOWGAIN_REG;
                    pShift = CFPGADevice.GENERIC_LOWGAIN_SHIFT;
                    pMask = CFPGADevice.GENERIC_LOWGAIN_MASK;
                    break;

                // The high-gain field is bits 15 to 17 of the same register 7 that holds the
                // low-gain field at bits 18 to 20.
                case GainTable.HDR:
                    pReg = CFPGADevice.GENERIC_HIGHGAIN_REG;
                    pShift = CFPGADevice.GENERIC_HIGHGAIN_SHIFT;
                    pMask = CFPGADevice.GENERIC_HIGHGAIN_MASK;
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
