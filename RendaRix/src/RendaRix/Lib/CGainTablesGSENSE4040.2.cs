/*
 * Supplies the gain tables for one sensor model, each pairing an electron count with a gain
 * setting, and reports where each setting lives in the device registers. The constructor hands
 * both lists to the base class's MapGainTable. The base keeps each list in the order given and
 * also builds a copy sorted by GainValue.Value, so its getters can return either form. GetGainRegs
 * is the only model-specific lookup; it reports a register number, a bit shift and a mask for each
 * table.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    internal class CGainTablesGSENSE4040 : IDeviceGainTables
    {
        /// <summary>
        /// Entries are kept in device order, which is not ordered by electron count here: 1000 is
        /// followed by 400, then 1500. Settings 7, 17, 27, 37, 47 and 57 have no entry, so the 58
        /// pairs span settings 0 to 63 with gaps.
        /// </summary>
        static readonly (uint electrons, uint gainValue)[] LowGainTable =
{
            (1000,  0),
            (400,   1),
            (1500,  2),
            (600,   3),
            (2000,  4),
            (800,   5),
            (2500,  6),
            (3000,  8),
            (1200,  9),
            (3500,  10),
            (1400,  11),
            (4000,  12),
            (1600,  13),
            (4500,  14),
            (1800,  15),
            (5000,  16),
            (5500,  18),
            (2200,  19),
            (6000,  20),
            (2400,  21),
            (6500,  22),
            (2600,  23),
            (7000,  24),
            (2800,  25),
            (7500,  26),
            (8000,  28),
            (3200,  29),
            (8500,  30),
            (3400,  31),
            (9000,  32),
            (3600,  33),
            (9500,  34),
            (3800,  35),
            (10000, 36),
            (10500, 38),
            (4200,  39),
            (11000, 40),
            (4400,  41),
            (11500, 42),
            (4600,  43),
            (12000, 44),
            (4800,  45),
            (12500, 46),
            (13000, 48),
            (5200,  49),
            (13500, 50),
            (5400,  51),
            (14000, 52),
            (5600,  53),
            (14500, 54),
            (5800,  55),
            (15000, 56),
            (15500, 58),
            (6200,  59),
            (16000, 60),
            (6400,  61),
            (16500, 62),
            (6600,  63)
        };

        /// <summary>
        /// Holds the same pairs in the same order as LowGainTable; only the table slot it is mapped
        /// to differs.
        /// </summary>
        static readonly (uint electrons, uint gainValue)[] HighGainTable =
{
            (1000,  0),
            (400,   1),
            (1500,  2),
            (600,   3),
            (2000,  4),
            (800,   5),
            (2500,  6),
            (3000,  8),
            (1200,  9),
            (3500,  10),
            (1400,  11),
            (4000,  12),
            (1600,  13),
            (4500,  14),
            (1800,  15),
            (5000,  16),
            (5500,  18),
            (2200,  19),
            (6000,  20),
            (2400,  21),
            (6500,  22),
            (2600,  23),
            (7000,  24),
            (2800,  25),
            (7500,  26),
            (8000,  28),
            (3200,  29),
            (8500,  30),
            (3400,  31),
            (9000,  32),
            (3600,  33),
            (9500,  34),
            (3800,  35),
            (10000, 36),
            (10500, 38),
            (4200,  39),
            (11000, 40),
            (4400,  41),
            (11500, 42),
            (4600,  43),
            (12000, 44),
            (4800,  45),
            (12500, 46),
            (13000, 48),
            (5200,  49),
            (13500, 50),
            (5400,  51),
            (14000, 52),
            (5600,  53),
            (14500, 54),
            (5800,  55),
            (15000, 56),
            (15500, 58),
            (6200,  59),
            (16000, 60),
            (6400,  61),
            (16500, 62),
            (6600,  63)
        };

        public CGainTablesGSENSE4040()
        {
            // The base constructor has already put null in both slots, so these calls replace
            // them. The tuple overload converts each pair to a GainValue before storing it.
            MapGainTable(GainTable.LDR, LowGainTable);
            MapGainTable(GainTable.HDR, HighGainTable);
        }

        /// <summary>
        /// The outputs are zeroed first, so callers get defined values even when -1 is returned for
        /// a table other than LDR or HDR. Each mask equals 0x3F shifted by its shift, a 6-bit field
        /// that fits the largest setting, 63. For LDR, setting 36 gives 36 &lt;&lt; 14 = 0x90000,
        /// which lies inside 0xfc000.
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
                            // HDR settings sit in register 0xa3 at bits 19 to 24, since 0x1F80000
                            // is 0x3F << 19.
                            pReg = 0xa3;
                            pShift = 19;
                            pMask = 0x1F80000;
                            break;
                        }
                    default:
                        {
                            ret = -1;
                            break;
                        }
                }
            }
            return ret;
        }
    }
}
