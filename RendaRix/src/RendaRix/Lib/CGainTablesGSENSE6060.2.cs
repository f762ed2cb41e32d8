/*
 * Supplies the electron-to-gain tables for a second sensor model, plus the register position of
 * each gain setting. Both lists go through the base class's MapGainTable in the constructor. The
 * base stores each list in the order given along with a copy sorted by GainValue.Value, and it
 * answers size and table queries from those. GetGainRegs maps each of the two tables to a register
 * number, a shift and a mask.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    internal class CGainTablesGSENSE6060 : IDeviceGainTables
    {
        /// <summary>
        /// Electron counts rise steadily from 400 to 16500, and settings run from 0 to 57 without
        /// gaps, giving 58 entries. Setting 58 and above have no entry, even though the 6-bit
        /// register field could hold up to 63.
        /// </summary>
        static readonly (uint electrons, uint gainValue)[] LowGainTable =
        {
            (400,   0),
            (600,   1),
            (800,   2),
            (1000,  3),
            (1200,  4),
            (1400,  5),
            (1500,  6),
            (1600,  7),
            (1800,  8),
            (2000,  9),
            (2200,  10),
            (2400,  11),
            (2500,  12),
            (2600,  13),
            (2800,  14),
            (3000,  15),
            (3200,  16),
            (3400,  17),
            (3500,  18),
            (3600,  19),
            (3800,  20),
            (4000,  21),
            (4200,  22),
            (4400,  23),
            (4500,  24),
            (4600,  25),
            (4800,  26),
            (5000,  27),
            (5200,  28),
            (5400,  29),
            (5500,  30),
            (5600,  31),
            (5800,  32),
            (6000,  33),
            (6200,  34),
            (6400,  35),
            (6500,  36),
            (6600,  37),
            (7000,  38),
            (7500,  39),
            (8000,  40),
            (8500,  41),
            (9000,  42),
            (9500,  43),
            (10000, 44),
            (10500, 45),
            (11000, 46),
            (11500, 47),
            (12000, 48),
            (12500, 49),
            (13000, 50),
            (13500, 51),
            (14000, 52),
            (14500, 53),
            (15000, 54),
            (15500, 55),
            (16000, 56),
            (16500, 57)
        };

        /// <summary>
        /// Same pairs in the same order as LowGainTable, stored in the HDR slot instead of the LDR
        /// slot.
        /// </summary>
        static readonly (uint electrons, uint gainValue)[] HighGainTable =
        {
            (400,   0),
            (600,   1),
            (800,   2),
            (1000,  3),
            (1200,  4),
            (1400,  5),
            (1500,  6),
            (1600,  7),
            (1800,  8),
            (2000,  9),
            (2200,  10),
            (2400,  11),
            (2500,  12),
            (2600,  13),
            (2800,  14),
            (3000,  15),
            (3200,  16),
            (3400,  17),
            (3500,  18),
            (3600,  19),
            (3800,  20),
            (4000,  21),
            (4200,  22),
            (4400,  23),
            (4500,  24),
            (4600,  25),
            (4800,  26),
            (5000,  27),
            (5200,  28),
            (5400,  29),
            (5500,  30),
            (5600,  31),
            (5800,  32),
            (6000,  33),
            (6200,  34),
            (6400,  35),
            (6500,  36),
            (6600,  37),
            (7000,  38),
            (7500,  39),
            (8000,  40),
            (8500,  41),
            (9000,  42),
            (9500,  43),
            (10000, 44),
            (10500, 45),
            (11000, 46),
            (11500, 47),
            (12000, 48),
            (12500, 49),
            (13000, 50),
            (13500, 51),
            (14000, 52),
            (14500, 53),
            (15000, 54),
            (15500, 55),
            (16000, 56),
            (16500, 57)
        };

        public CGainTablesGSENSE6060()
        {
            // Both slots were set to null by the base constructor; these calls fill them and
            // record 58 as each table's size.
            MapGainTable(GainTable.LDR, LowGainTable);
            MapGainTable(GainTable.HDR, HighGainTable);
        }

        /// <summary>
        /// The outputs start at zero and stay zero when -1 is returned for an unknown table. The
        /// layout matches the other sensor model: LDR uses bits 14 to 19 of register 3, and HDR
        /// uses bits 19 to 24 of register 0xa3. For example, setting 57 shifts to 0xE4000 for LDR
        /// and to 0x1C80000 for HDR, and each value lies within its mask.
        /// </summary>
        public override int GetGainRegs(GainTable eTable, out uint pReg, out uint pShift, out uint pMask)
        {
            int ret = 0;
            pReg = 0;
            pShift = 0;
            pMask = 0;
            {
                switch (eTable)
                {
                    case GainTable.LDR:
                        {
                            pReg = 3;
                            pShift = 14;
                            pMask = 0xfc000;
                            break;
                        }
                    case GainTable.HDR:
                        {
                            pReg = 0xa3;
                            pShift = 19;
                            pMask = 0x1F80000;
                            break;
                        }
                    default:
                        {
                            // Any table value other than LDR or HDR ends here, so callers must
                            // check for -1 before using the zeroed register, shift and mask.
                            ret = -1;
                            break;
                        }
                }
            }
            return ret;
        }
    }

}
