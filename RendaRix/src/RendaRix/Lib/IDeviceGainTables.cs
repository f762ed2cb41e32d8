/*
 * Base class for per-model gain tables, with two table slots indexed by (int)GainTable. Derived
 * classes call MapGainTable from their constructors. That stores the given array in device order,
 * a copy sorted by Value, and the entry count. Callers read the sizes with GetNumEntries and the
 * tables with either GetTable overload, in device order or sorted order. GetGainRegs is left to
 * each model. Dispose zeroes the sizes and empties the slot lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLor;

namespace RendaRix.Lib
{
    internal abstract class IDeviceGainTables : IDisposable
    {
        private const int NumTables = 2;

        /// <summary>
        /// Each list holds one slot per table; a slot stays null until MapGainTable fills it.
        /// </summary>
        private readonly List<GainValue[]> _gainTablesDevice;
        private readonly List<GainValue[]> _gainTablesSorted;

        /// <summary>
        /// Entry counts per table. They are 0 for a table that was never mapped and again after
        /// Dispose.
        /// </summary>
        private readonly uint[] _gainTablesSize = new uint[NumTables];

        public IDeviceGainTables()
        {
            _gainTablesDevice = new List<GainValue[]>(NumTables);
            _gainTablesSorted = new List<GainValue[]>(NumTables);

            for (int i = 0; i < NumTables; i++)
            {
                _gainTablesDevice.Add(null);
                _gainTablesSorted.Add(null);
            }
        }

        public void Dispose()
        {

            FreeTables();
            _gainTablesDevice?.Clear();
            _gainTablesSorted?.Clear();
        }
        public abstract int GetGainRegs(GainTable eTable, out uint pReg, out uint pShift, out uint pMask);


        /// <summary>
        /// Returns the number of entries in a specified gain table
        /// </summary>
        public virtual uint GetNumEntries(GainTable eTable)
        {
            // A table that was never mapped also gives 0, since the sizes start at zero.
            if ((int)eTable >= NumTables)
                return 0;
            else
                return _gainTablesSize[(int)eTable];
        }

        /// <summary>
        /// Returns a copy of the gain table. The returned
        /// values represent electrons->gain setting
        /// </summary>
        public virtual int GetTable(GainTable eTable, out GainValue[] pTable, bool bSorted)
        {
            // Starts as an empty array, so an unmapped slot yields an empty table with return 0,
            // while an out-of-range table yields an empty table with -1.
            pTable = new GainValue[0];

            if ((int)eTable >= NumTables)
                return -1;

            int ret = 0;

            if (bSorted == true)
            {
                pTable = (GainValue[])_gainTablesSorted[(int)eTable]?.Clone() ?? pTable;
            }
            else
            {
                pTable = (GainValue[])_gainTablesDevice[(int)eTable]?.Clone() ?? pTable;
            }

            return ret;
        }

        /// <summary>
        /// Returns a copy of the gain table in the specified array. The returned
        /// values represent electrons->gain setting
        /// </summary>
        public virtual int GetTable(GainTable eTable, GainValue[] pTable, uint uiSize, bool bSorted)
        {
            if ((int)eTable >= NumTables)
                return -1;

            int ret = -1;

            // uiSize below the entry count returns -1 with nothing copied. Otherwise CopyTo writes
            // the whole table from index 0, so pTable must really be that long. For an unmapped
            // table the size is 0, so any uiSize passes, nothing is copied, and 0 is returned.
            if (uiSize >= _gainTablesSize[(int)eTable])
            {
                if (bSorted == true)
                {
                    _gainTablesSorted[(int)eTable]?.CopyTo(pTable, 0);
                }
                else
                {
                    _gainTablesDevice[(int)eTable]?.CopyTo(pTable, 0);
                }

                ret = 0;
            }

            return ret;
        }

        private static int Comparison(GainValue a, GainValue b)
        {
            // Only Value is compared. Array.Sort is not stable, so entries with equal Value may
            // appear in any order in the sorted copy.
            int res = a.Value.CompareTo(b.Value);
            return res;

        }

        protected int MapGainTable(GainTable table, GainValue[] pOriginal)
        {
            int ret = 0;
            if (pOriginal != null && (int)table < NumTables)
            {
                // The sort works on a clone, so the array stored as the device table keeps its
                // given order. The array itself is stored, not a copy of it.
                GainValue[] pSorted = (GainValue[])pOriginal.Clone();

                Array.Sort(pSorted, (x, y) => Comparison(x, y));

                _gainTablesSorted[(int)table] = pSorted;
                _gainTablesDevice[(int)table] = pOriginal;

                _gainTablesSize[(int)table] = (uint)pOriginal.Length;
            }
            else
            {
                ret = -1;
            }
            return ret;
        }

        protected int MapGainTable(GainTable table, (uint electrons, uint gainValue)[] values)
        {
            // A null tuple array becomes null here, so the other overload returns -1.
            return MapGainTable(table, values?.Select(x => new GainValue( x.electrons, x.gainValue)).ToArray());
        }

        private void FreeTables()
        {
            // Only the counts are cleared; the table arrays stay referenced until Dispose clears
            // the lists.
            Array.Clear(_gainTablesSize, 0, _gainTablesSize.Length);
        }
    }

}
