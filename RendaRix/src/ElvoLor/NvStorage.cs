/*
 * Keeps a calibration block in device nonvolatile storage: reads it through WrapperPro, parses
 * versions 1 to 4 into header values and four record lists, writes everything back as version 4,
 * and copies one chosen merge record into the active properties. ReadDefaultMergeSettings and
 * RestoreMergeSettingsFromFactorDefaults share one path: read the 32-byte header, check magic and
 * length, read the whole block, parse it, log every property, then activate the first record; any
 * exception erases the header and resets defaults. GetMergeLineOffsetIndex and
 * GetFactoryMergeLineOffsetIndex later switch the active record by gain-index pair. Parsing takes
 * fields in exactly the order and sizes GetByteArray writes them, so both sides must change
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace ElvoLor
{
    public class NvStorage
    {
        private readonly int _devHandle;


        /// <summary>
        /// Expected in the first four bytes; any other value makes the read methods treat the
        /// storage as empty.
        /// </summary>
        public const int MAGIC_NUMBER = 0x4D657461;

        private const int MAGIC_NUMBER_SIZE = 4;  // 4 bytes
        private const int NVSTORAGE_LENGTH_SIZE = 2;  // 2 bytes
        private const int NVSTORAGE_VERSION_SIZE = 2; // 2 bytes
        private const int ADUS_PER_ELECTRON_SIZE = 4; // 4 bytes
        private const int SLOPE_OFFSET_SIZE = 2;// 2 bytes
        private const int COUNTS_PER_ELECTRON_SIZE = 4; // 4 bytes
        private const int GAIN_RATIO_SIZE = 4;// 4 bytes
        private const int TEMPERATURE_SIZE = 2; // 2 bytes
        private const int HIGH_LOW_THRESHOLD_INDEX_SIZE = 2; // 2 bytes
        private const int BLACK_LEVEL_SIZE = 2; // 2 bytes
        private const int GAIN_INDEX_SIZE = 2; // 2 bytes
        private const int NUMBER_SIZE = 2; // 2 bytes

        /// <summary>
        /// 4 magic + 2 length + 2 version + 16 for four 4-byte scaled values + 8 for four 2-byte
        /// counts = 32, the header GetByteArray writes; all four version constants share this
        /// value.
        /// </summary>
        public const short NVSTORAGE_VERSION_1_HEADER_LENGTH = MAGIC_NUMBER_SIZE + NVSTORAGE_LENGTH_SIZE + NVSTORAGE_VERSION_SIZE +
            12 + 4 + 8; //32

        public const short NVSTORAGE_VERSION_2_HEADER_LENGTH = MAGIC_NUMBER_SIZE + NVSTORAGE_LENGTH_SIZE + NVSTORAGE_VERSION_SIZE +
            12 + 4 + 8; //32

        public const short NVSTORAGE_VERSION_3_HEADER_LENGTH = MAGIC_NUMBER_SIZE + NVSTORAGE_LENGTH_SIZE + NVSTORAGE_VERSION_SIZE +
           12 + 4 + 8; //32

        public const short NVSTORAGE_VERSION_4_HEADER_LENGTH = MAGIC_NUMBER_SIZE + NVSTORAGE_LENGTH_SIZE + NVSTORAGE_VERSION_SIZE +
           12 + 4 + 8; //32

        /// <summary>
        /// Only 3 and 4 stay as stored; ParseNVStorage rewrites 1 and 2 as 4, the only version
        /// GetByteArray writes.
        /// </summary>
        public const short NVSTORAGE_VERSION_1 = 1;
        public const short NVSTORAGE_VERSION_2 = 2;
        public const short NVSTORAGE_VERSION_3 = 3;
        public const short NVSTORAGE_VERSION_4 = 4;

        //Adjustable Gains
        public const short NVSTORAGE_COUNTS_CLASS_LENGTH = NUMBER_SIZE + COUNTS_PER_ELECTRON_SIZE; //6 

        /// <summary>
        /// Size of one merge line record as GetByteArray writes it, 26 bytes, for user and factory
        /// records alike.
        /// </summary>
        public const short NVSTORAGE_MERGE_SLOPE_OFFSET_LENGTH = HIGH_LOW_THRESHOLD_INDEX_SIZE +
                                                                 BLACK_LEVEL_SIZE +
                                                                 BLACK_LEVEL_SIZE +
                                                                 GAIN_INDEX_SIZE +
                                                                 GAIN_INDEX_SIZE +
                                                                 GAIN_RATIO_SIZE +
                                                                 TEMPERATURE_SIZE +
                                                                 SLOPE_OFFSET_SIZE +
                                                                 TEMPERATURE_SIZE +
                                                                 SLOPE_OFFSET_SIZE +
                                                                 TEMPERATURE_SIZE +
                                                                 SLOPE_OFFSET_SIZE; //26


        //these are the divisors for each of the "bytes per" slope offset length...the readbacks from the camera are a little different and then converted...
        public const short NVTEMPERATURE_DIVISOR = 100; //BackEndDefinitions.h
        /// <summary>
        /// Also scales both ADUs-per-electron values: 44.94 is stored as 44940 in four bytes and
        /// read back as 44940 / 1000 = 44.94.
        /// </summary>
        public const short NVGAIN_RATIO_DIVISOR = 1000; //BackEndDefinitions.h
        /// <summary>
        /// Electrons per count are stored times 10000, so 0.5 becomes 5000; anything finer than
        /// 0.0001 is rounded away on write.
        /// </summary>
        public const short NVCOUNTS_PER_ELECTRON_DIVISOR = 10000; //BackEndDefinitions.h

        public const short NVSTORAGE_MAX_CAPACITY = 1024; //defined in BackEndDefinitions.h 

        /* in NVstorage.h */
        public long MagicNumber { get; set; }
        /// <summary>
        /// Total block size in bytes including the header, stored right after the magic; the read
        /// methods use it to size their second, full read.
        /// </summary>
        public int NVLength { get; set; }
        public int NVVersion { get; set; }
        public double NVADUsPerElectron { get; set; }
        public double NVFactoryADUsPerElectron { get; set; }
        public double NVGainRatio { get; set; }
        public double NVFactoryGainRatio { get; set; }
        /// <summary>
        /// These four counts go into the header as they stand while the records come from the
        /// lists, so each must equal its list's Count for a later parse to find the records.
        /// </summary>
        public int NVNumberOfElectronsPerCountHighGains { get; set; }
        public int NVNumberOfElectronsPerCountLowGains { get; set; }
        public int NVNumberOfMergeLineOffsets { get; set; }
        public int NVNumberOfFactoryMergeLineOffsets { get; set; }
        public List<MergeLineOffsetClass> MergeLineOffsetList { get; set; }
        public List<MergeLineOffsetClass> FactoryMergeLineOffsetList { get; set; }
        public List<ElectronsPerCountClass> FactoryElectronsPerCountHighGainList { get; set; }
        public List<ElectronsPerCountClass> FactoryElectronsPerCountLowGainList { get; set; }
        /// <summary>
        /// Replaced by the header ratio on load and then by the selected record's own GainRatio
        /// whenever a record is activated.
        /// </summary>
        public double GainRatio { get; private set; } = 44.94;
        public int LineOffset { get; private set; } = 8000;  //should be calibrated

        public int LineOffset1 { get; private set; } = 1700;
        public int LineOffset2 { get; private set; } = 1750;
        public int LineOffset3 { get; private set; } = 1800;  // -15 to 25 => offset v temp
        public double Temperature1 { get; private set; } = -10.0;
        public double Temperature2 { get; private set; } = 5.0; 	// same of 3 are range -15 to 25
        public double Temperature3 { get; private set; } = 20.0;

        /// <summary>
        /// Replaced from the selected record; records parsed from versions 1 to 3 carry 0 here,
        /// since only version 4 stores a threshold.
        /// </summary>
        public int HighLowThreshold { get; private set; } = 3800;	// ~ 3800 (in binned adus)

        /// <summary>
        /// Versions 1 and 2 store no black levels, so their records take whatever these hold at
        /// parse time.
        /// </summary>
        public uint BlackLevelHigh { get; private set; } = 15800;
        public uint BlackLevelLow { get; private set; } = 15800;
        public uint BlackSunHigh { get; private set; } = 28;
        public uint BlackSunLow { get; private set; } = 28;

        public NvStorage(int devHandle)
        {
            _devHandle = devHandle;
        }

        /// <summary>
        /// A negative handle makes this a silent no-op: nothing reaches the device and no error is
        /// raised.
        /// </summary>
        protected void WriteNVStorage(uint uiOffset, byte[] pData, uint uiLength)
        {
            //  FPROLIB_API fpro_err FPROLIB_CC FPWritePortNVStorage(fpro_dev devHandle, uint uiOffset, uint8 *pData, uint uiLength );
            if (_devHandle < 0)
            {
                return;
            }
            WrapperPro.WriteNVStorage(_devHandle, uiOffset, pData, uiLength);
        }

        /// <summary>
        /// With a negative handle pData keeps its contents; a freshly allocated buffer stays zero,
        /// fails the magic check and sends the callers to defaults.
        /// </summary>
        protected void ReadNVStorage(uint uiOffset, byte[] pData, uint uiLength)
        {
            if (_devHandle < 0)
            {
                return;
            }
            WrapperPro.ReadNVStorage(_devHandle, uiOffset, pData, uiLength);
        }



        /* * * * * * NvStorage Class Properties  * * * * */
        public double ADUsPerElectron { get; private set; }
        /// <summary>
        /// Taken from the factory electrons-per-count lists: the first entry on load, the entry
        /// matching the gain index on selection, and left as is when no entry matches.
        /// </summary>
        public double ActiveElectronsPerCountHigh { get; private set; }
        public double ActiveElectronsPerCountLow { get; private set; }
        public int LowGainIndex { get; private set; }
        public int HighGainIndex { get; private set; }

        /// <summary>
        /// Set true while a read method runs and back to false before each of its returns and after
        /// its catch.
        /// </summary>
        private bool RestoringMergeSettings { get; set; }


        /* * * * * * * * Get index from c# Linq objects  * * * * * * * * * */
        public int GetFactoryElectronsPerCountHighIndex(int highGainIndex)
        {
            // Returns the list position, not the Index value, of the first entry whose Index
            // matches, or -1 when none does; with entries Index 3 and 5, asking for 5 gives 1. The
            // list must not be null.
            return FactoryElectronsPerCountHighGainList.IndexOf(FactoryElectronsPerCountHighGainList.FirstOrDefault(t => t.Index == highGainIndex));
        }

        public int GetFactoryElectronsPerCountLowIndex(int lowGainIndex)
        {
            return FactoryElectronsPerCountLowGainList.IndexOf(FactoryElectronsPerCountLowGainList.FirstOrDefault(t => t.Index == lowGainIndex));
        }

        /// <summary>
        /// Snapshot for callers: each list is cut to its count property and every element wrapped
        /// in a new object built from it; a count larger than its list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public MergeSettingsClass GetCurrentMergeSettingsClass()
        {
            return new MergeSettingsClass
            {
                MagicNumber = MagicNumber,
                NVLength = NVLength,
                NVVersion = NVVersion,
                NVADUsPerElectron = NVADUsPerElectron,
                NVFactoryADUsPerElectron = NVFactoryADUsPerElectron,
                NVGainRatio = NVGainRatio,
                NVFactoryGainRatio = NVFactoryGainRatio,
                NVNumberOfElectronsPerCountHighGains = NVNumberOfElectronsPerCountHighGains,
                NVNumberOfElectronsPerCountLowGains = NVNumberOfElectronsPerCountLowGains,
                NVNumberOfMergeLineOffsets = NVNumberOfMergeLineOffsets,
                NVNumberOfFactoryMergeLineOffsets = NVNumberOfFactoryMergeLineOffsets,
                MergeLineOffsetList = Enumerable.Range(0, NVNumberOfMergeLineOffsets).Select(i=>new MergeLineOffsetClass(MergeLineOffsetList[i])).ToArray(),
                FactoryMergeLineOffsetList = Enumerable.Range(0, NVNumberOfFactoryMergeLineOffsets).Select(i=>new MergeLineOffsetClass(FactoryMergeLineOffsetList[i])).ToArray(),
                FactoryElectronsPerCountHighGainList = Enumerable.Range(0, NVNumberOfElectronsPerCountHighGains).Select(i=>new ElectronsPerCountClass(FactoryElectronsPerCountHighGainList[i])).ToArray(),
                FactoryElectronsPerCountLowGainList = Enumerable.Range(0, NVNumberOfElectronsPerCountLowGains).Select(i=>new ElectronsPerCountClass(FactoryElectronsPerCountLowGainList[i])).ToArray()
            };
        }

        /// <summary>
        /// Finds the first user record for the gain pair and makes it active: user ADUs per
        /// electron, the record's values without its gain indices, and factory electrons per count
        /// for each gain. Returns -1 and changes nothing when no record matches.
        /// </summary>
        public int GetMergeLineOffsetIndex(int highGainIndex, int lowGainIndex)
        {
            var mergeLineOffsetClass = MergeLineOffsetList.FirstOrDefault(t => t.HighGainIndex == highGainIndex && t.LowGainIndex == lowGainIndex);
            if (mergeLineOffsetClass == null) return -1;
            var index = MergeLineOffsetList.IndexOf(mergeLineOffsetClass);
            if (index >= 0)
            {
                ADUsPerElectron = NVADUsPerElectron;
                // The gain indices are passed in already, so they are not copied. The black levels
                // are copied along with the temperatures, offsets, gain ratio and threshold.
                GetValuesFromMergeLine(MergeLineOffsetList[index], true, false); // just copy black levels, not gains
                // Electrons per count are looked up by gain index value; an index with no factory
                // entry keeps the previous active value.
                var getFactoryElectronsPerCountHighIndex = GetFactoryElectronsPerCountHighIndex(highGainIndex);
                if (getFactoryElectronsPerCountHighIndex >= 0)
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[getFactoryElectronsPerCountHighIndex].ElectronsPerCount;
                }
                // The same variable is reused here for the low-gain lookup.
                getFactoryElectronsPerCountHighIndex = GetFactoryElectronsPerCountLowIndex(lowGainIndex);
                if (getFactoryElectronsPerCountHighIndex >= 0)
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[getFactoryElectronsPerCountHighIndex].ElectronsPerCount;
                }
            }
            return index;
        }
        /// <summary>
        /// Same steps as GetMergeLineOffsetIndex, but searches the factory records and activates
        /// the factory ADUs-per-electron value; electrons per count come from the same factory
        /// lists in both.
        /// </summary>
        public int GetFactoryMergeLineOffsetIndex(int highGainIndex, int lowGainIndex)
        {
            var mergeLineOffsetClass = FactoryMergeLineOffsetList.FirstOrDefault(t => t.HighGainIndex == highGainIndex && t.LowGainIndex == lowGainIndex);
            if (mergeLineOffsetClass == null) return -1;
            var index = FactoryMergeLineOffsetList.IndexOf(mergeLineOffsetClass);
            if (index >= 0)
            {
                ADUsPerElectron = NVFactoryADUsPerElectron;
                GetValuesFromMergeLine(FactoryMergeLineOffsetList[index], true, false); // just copy black levels, not gains
                var factoryIndex = GetFactoryElectronsPerCountHighIndex(highGainIndex);
                if (factoryIndex >= 0)
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[factoryIndex].ElectronsPerCount;
                }
                factoryIndex = GetFactoryElectronsPerCountLowIndex(lowGainIndex);
                if (factoryIndex >= 0)
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[factoryIndex].ElectronsPerCount;
                }
            }
            return index;
        }

        /// <summary>
        /// Resets the active values and empties all four lists and their counts. Line offsets go to
        /// 0 rather than their initial 1700, 1750 and 1800, and GainRatio to 0; black levels,
        /// HighLowThreshold, gain indices and the NV header values are left unchanged.
        /// </summary>
        private void SetDefaultValues()
        {
            ADUsPerElectron = 0;
            GainRatio = 0;
            Temperature1 = -10.0;//-15 to 25 => offset v temp
            Temperature2 = 5.0;//-15 to 25 => offset v temp
            Temperature3 = 20.0;//-15 to 25 => offset v temp
            LineOffset1 = 0;
            LineOffset2 = 0;
            LineOffset3 = 0;
            ActiveElectronsPerCountLow = 0;
            ActiveElectronsPerCountHigh = 0;
            MergeLineOffsetList = new List<MergeLineOffsetClass>();
            FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();
            FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();
            FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
            NVNumberOfElectronsPerCountHighGains = 0;
            NVNumberOfElectronsPerCountLowGains = 0;
            NVNumberOfMergeLineOffsets = 0;
            NVNumberOfFactoryMergeLineOffsets = 0;
        }

        /// <summary>
        /// Loads the block and activates the first user record, its gain indices included, plus the
        /// first high and low factory electrons-per-count entries.
        /// </summary>
        public void ReadDefaultMergeSettings()
        {
            var data = new byte[NVSTORAGE_VERSION_2_HEADER_LENGTH];

            // The reader wraps the same array that ReadNVStorage fills next, so it sees the device
            // bytes.
            var reader = new MetaData(data);
            RestoringMergeSettings = true;
            try
            {
                ReadNVStorage(0, data, (uint)NVSTORAGE_VERSION_2_HEADER_LENGTH);
                MagicNumber = reader.ToInt32(0, MAGIC_NUMBER_SIZE);
                if (MagicNumber == MAGIC_NUMBER)
                {
                    // A stored length of 32 or less leaves no room for records after the header,
                    // so the block counts as empty here.
                    NVLength = reader.ToInt16(0, NVSTORAGE_LENGTH_SIZE);
                    if (NVLength <= NVSTORAGE_VERSION_2_HEADER_LENGTH)
                    {
                        SetDefaultValues();
                        RestoringMergeSettings = false;
                        return;
                    }
                }
                else
                {
                    SetDefaultValues();
                    RestoringMergeSettings = false;
                    return;
                }

                //read the rest of the structure
                data = new byte[NVLength];
                // The second read fetches the whole block from offset 0, header included, so the
                // parser starts at the magic again.
                ReadNVStorage(0, data, (uint)NVLength);
                // May write the block back to the device when it is version 1 or 2.
                ParseNVStorage(data);
                LogNvStorage();
                ADUsPerElectron = NVADUsPerElectron;
                // This header ratio is overwritten by the record's own GainRatio on the next step
                // whenever a user record exists.
                GainRatio = NVGainRatio;

                if (MergeLineOffsetList.IsNotNullOrEmpty())
                {
                    GetValuesFromMergeLine(MergeLineOffsetList[0]);
                }
                if (FactoryElectronsPerCountLowGainList.IsNotNullOrEmpty())
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[0].ElectronsPerCount;
                }
                if (FactoryElectronsPerCountHighGainList.IsNotNullOrEmpty())
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[0].ElectronsPerCount;
                }
            }
            catch
            {
                // Any exception while reading or parsing, such as a negative record count that
                // Enumerable.Range rejects, erases the stored header and falls back to defaults.
                EraseNVStorage();
                SetDefaultValues();
            }
            RestoringMergeSettings = false;
        }

        /// <summary>
        /// Same load path as ReadDefaultMergeSettings, but activates the factory ADUs-per-electron
        /// value, the factory gain ratio and the first factory record.
        /// </summary>
        public void RestoreMergeSettingsFromFactorDefaults()
        {
            var data = new byte[NVSTORAGE_VERSION_2_HEADER_LENGTH];

            var reader = new MetaData(data);
            RestoringMergeSettings = true;
            try
            {
                ReadNVStorage(0, data, (uint)NVSTORAGE_VERSION_2_HEADER_LENGTH);
                MagicNumber = reader.ToInt32(0, MAGIC_NUMBER_SIZE);
                if (MagicNumber == MAGIC_NUMBER)
                {
                    NVLength = reader.ToInt16(0, NVSTORAGE_LENGTH_SIZE);
                    // Here a length of exactly 32, a header with no records, is still parsed; the
                    // user path treats it as empty.
                    if (NVLength < NVSTORAGE_VERSION_2_HEADER_LENGTH)
                    {
                        SetDefaultValues();
                        RestoringMergeSettings = false;
                        return;
                    }
                }
                else
                {
                    // With a bad magic this only empties the lists and their counts. Unlike the user
                    // path, it does not reset the other values to their defaults.
                    MergeLineOffsetList = new List<MergeLineOffsetClass>();	//must not be null
                    FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();	//must not be null
                    FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();	//must not be null
                    FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
                    NVNumberOfElectronsPerCountHighGains = 0;
                    NVNumberOfElectronsPerCountLowGains = 0;
                    NVNumberOfMergeLineOffsets = 0;
                    NVNumberOfFactoryMergeLineOffsets = 0;

                    RestoringMergeSettings = false;
                    return;
                }

                //read the rest of the structure
                data = new byte[NVLength];
                ReadNVStorage(0, data, (uint)NVLength);
                ParseNVStorage(data);
                LogNvStorage();
                ADUsPerElectron = NVFactoryADUsPerElectron;
                // As on the user path, the first factory record's GainRatio replaces this when one
                // exists.
                GainRatio = NVFactoryGainRatio;

                if (FactoryMergeLineOffsetList.IsNotNullOrEmpty())
                {
                    GetValuesFromMergeLine(FactoryMergeLineOffsetList[0]);
                }
                if (FactoryElectronsPerCountLowGainList.IsNotNullOrEmpty())
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[0].ElectronsPerCount;
                }
                if (FactoryElectronsPerCountHighGainList.IsNotNullOrEmpty())
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[0].ElectronsPerCount;
                }
            }
            catch
            {
                EraseNVStorage();
                SetDefaultValues();
            }
            RestoringMergeSettings = false;
        }

        /// <summary>
        /// Traces every public and non-public instance property by reflection, the private flag
        /// included; a getter that throws is skipped, and lists print through their ToString.
        /// </summary>
        private void LogNvStorage()
        {
            Trace.TraceInformation($"NVStorage:");
            foreach (var pinfo in GetType().GetProperties(
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Instance
                )
            )
            {
                try
                {
                    var value = pinfo.GetValue(this, null);
                    Trace.TraceInformation($"{pinfo.Name} = {value}");
                }
                catch (Exception)
                {
                    //ignore
                }
            }
        }

        /// <summary>
        /// Copies one record into the active properties: temperatures, line offsets, GainRatio and
        /// HighLowThreshold always, black levels and gain indices only when asked.
        /// </summary>
        private void GetValuesFromMergeLine(MergeLineOffsetClass mergeLineOffset, bool copyBlackLevels = true, bool copyGains = true)
        {
            if (copyBlackLevels)
            {
                BlackLevelHigh = mergeLineOffset.BlackLevelHigh;
                BlackLevelLow = mergeLineOffset.BlackLevelLow;
            }
            if (copyGains)
            {
                HighGainIndex = mergeLineOffset.HighGainIndex;
                LowGainIndex = mergeLineOffset.LowGainIndex;
            }
            Temperature1 = mergeLineOffset.Temperature1;
            Temperature2 = mergeLineOffset.Temperature2;
            Temperature3 = mergeLineOffset.Temperature3;
            LineOffset1 = mergeLineOffset.LineOffset1;
            LineOffset2 = mergeLineOffset.LineOffset2;
            LineOffset3 = mergeLineOffset.LineOffset3;
            GainRatio = mergeLineOffset.GainRatio;
            HighLowThreshold = mergeLineOffset.HighLowThreshold;
        }

        /// <summary>
        /// Overwrites only the first 32 bytes, the header, with 0xFF so the magic no longer matches
        /// and the next read falls back to defaults. In memory it empties the user and factory
        /// merge records and their counts but keeps the electrons-per-count lists.
        /// </summary>
        public void EraseNVStorage()
        {
            var erasedData = Enumerable.Repeat((byte)0xFF, (int)32).ToArray();
            MergeLineOffsetList?.Clear();
            FactoryMergeLineOffsetList?.Clear();
            NVNumberOfMergeLineOffsets = 0;
            NVNumberOfFactoryMergeLineOffsets = 0;
            WriteNVStorage(0, erasedData, (uint)erasedData.Length);
        }

        /// <summary>
        /// Serializes the current state as a version 4 block: header, high then low
        /// electrons-per-count entries of 6 bytes each, then user and factory merge records of 26
        /// bytes each. With 2 high, 2 low, 3 user and 3 factory entries the length is 32 + 12 + 12
        /// + 78 + 78 = 212.
        /// </summary>
        public byte[] GetByteArray()
        {
            int arrayIndex = 0;
            //determine size
            var length = NVSTORAGE_VERSION_1_HEADER_LENGTH +
                (FactoryElectronsPerCountHighGainList.Count * (NUMBER_SIZE + COUNTS_PER_ELECTRON_SIZE)) +
                (FactoryElectronsPerCountLowGainList.Count * (NUMBER_SIZE + COUNTS_PER_ELECTRON_SIZE)) +
                (MergeLineOffsetList.Count * NVSTORAGE_MERGE_SLOPE_OFFSET_LENGTH) +
                (FactoryMergeLineOffsetList.Count * NVSTORAGE_MERGE_SLOPE_OFFSET_LENGTH);

            var data = new byte[length];
            StoreValue(MAGIC_NUMBER, data, ref arrayIndex, MAGIC_NUMBER_SIZE);
            // The length goes out as a signed 16-bit value, so a block above 32767 bytes makes
            // Convert.ToInt16 throw.
            StoreValue(length, data, ref arrayIndex, NVSTORAGE_LENGTH_SIZE);
            // The version is always 4, whatever NVVersion was parsed, so every record must use the
            // version 4 layout.
            StoreValue(NVSTORAGE_VERSION_4, data, ref arrayIndex, NVSTORAGE_VERSION_SIZE);
            // ADUs per electron share the gain ratio divisor of 1000.
            StoreValue(NVADUsPerElectron * NVGAIN_RATIO_DIVISOR, data, ref arrayIndex, ADUS_PER_ELECTRON_SIZE);
            StoreValue(NVFactoryADUsPerElectron * NVGAIN_RATIO_DIVISOR, data, ref arrayIndex, ADUS_PER_ELECTRON_SIZE);
            StoreValue(NVGainRatio * NVGAIN_RATIO_DIVISOR, data, ref arrayIndex, GAIN_RATIO_SIZE);
            StoreValue(NVFactoryGainRatio * NVGAIN_RATIO_DIVISOR, data, ref arrayIndex, GAIN_RATIO_SIZE);
            StoreValue(NVNumberOfElectronsPerCountHighGains, data, ref arrayIndex, NUMBER_SIZE);
            StoreValue(NVNumberOfElectronsPerCountLowGains, data, ref arrayIndex, NUMBER_SIZE);
            StoreValue(NVNumberOfMergeLineOffsets, data, ref arrayIndex, NUMBER_SIZE);
            StoreValue(NVNumberOfFactoryMergeLineOffsets, data, ref arrayIndex, NUMBER_SIZE);
            // Entry order here (high, low, user, factory) is the order ParseNVStorageHeader reads
            // them back.
            foreach (var factoryElectronsPerCountHighGainItem in FactoryElectronsPerCountHighGainList)
            {
                StoreValue(factoryElectronsPerCountHighGainItem.Index, data, ref arrayIndex, NUMBER_SIZE);
                StoreValue(factoryElectronsPerCountHighGainItem.ElectronsPerCount * NVCOUNTS_PER_ELECTRON_DIVISOR, data, ref arrayIndex, COUNTS_PER_ELECTRON_SIZE);
            }
            foreach (var factoryElectronsPerCountLowGainItem in FactoryElectronsPerCountLowGainList)
            {
                StoreValue(factoryElectronsPerCountLowGainItem.Index, data, ref arrayIndex, NUMBER_SIZE);
                StoreValue(factoryElectronsPerCountLowGainItem.ElectronsPerCount * NVCOUNTS_PER_ELECTRON_DIVISOR, data, ref arrayIndex, COUNTS_PER_ELECTRON_SIZE);
            }
            foreach (var mergeLineOffsetItem in MergeLineOffsetList)
            {
                // Field order within a record must match the initializer order in
                // ReadMergeLineOffset: threshold, black high, black low, gain indices, gain ratio,
                // then three temperature and offset pairs. Black levels above 32767 make
                // Convert.ToInt16 throw.
                StoreValue(mergeLineOffsetItem.HighLowThreshold, data, ref arrayIndex, HIGH_LOW_THRESHOLD_INDEX_SIZE);
                StoreValue(mergeLineOffsetItem.BlackLevelHigh, data, ref arrayIndex, BLACK_LEVEL_SIZE);
                StoreValue(mergeLineOffsetItem.BlackLevelLow, data, ref arrayIndex, BLACK_LEVEL_SIZE);
                StoreValue(mergeLineOffsetItem.HighGainIndex, data, ref arrayIndex, GAIN_INDEX_SIZE);
                StoreValue(mergeLineOffsetItem.LowGainIndex, data, ref arrayIndex, GAIN_INDEX_SIZE);
                StoreValue(mergeLineOffsetItem.GainRatio * NVGAIN_RATIO_DIVISOR, data, ref arrayIndex, GAIN_RATIO_SIZE);
                // Temperatures go out times 100, so -10.0 becomes -1000 in two bytes.
                StoreValue(mergeLineOffsetItem.Temperature1 * NVTEMPERATURE_DIVISOR, data, ref arrayIndex, TEMPERATURE_SIZE);
                StoreValue(mergeLineOffsetItem.LineOffset1, data, ref arrayIndex, SLOPE_OFFSET_SIZE);
                StoreValue(mergeLineOffsetItem.Temperature2 * NVTEMPERATURE_DIVISOR, data, ref arrayIndex, TEMPERATURE_SIZE);
                StoreValue(mergeLineOffsetItem.LineOffset2, data, ref arrayIndex, SLOPE_OFFSET_SIZE);
                StoreValue(mergeLineOffsetItem.Temperature3 * NVTEMPERATURE_DIVISOR, data, ref arrayIndex, TEMPERATURE_SIZE);
                StoreValue(mergeLineOffsetItem.LineOffset3, data, ref arrayIndex, SLOPE_OFFSET_SIZE);
            }
            // Factory records are written with a threshold, as the version 4 parser expects.
            foreach (var mergeLineOffsetItem in FactoryMergeLineOffsetList)
            {
                StoreValue(mergeLineOffsetItem.HighLowThreshold, data, ref arrayIndex, HIGH_LOW_THRESHOLD_INDEX_SIZE);
                StoreValue(mergeLineOffsetItem.BlackLevelHigh, data, ref arrayIndex, BLACK_LEVEL_SIZE);
                StoreValue(mergeLineOffsetItem.BlackLevelLow, data, ref arrayIndex, BLACK_LEVEL_SIZE);
                StoreValue(mergeLineOffsetItem.HighGainIndex, data, ref arrayIndex, GAIN_INDEX_SIZE);
                StoreValue(mergeLineOffsetItem.LowGainIndex, data, ref arrayIndex, GAIN_INDEX_SIZE);
                StoreValue(mergeLineOffsetItem.GainRatio * NVGAIN_RATIO_DIVISOR, data, ref arrayIndex, GAIN_RATIO_SIZE);
                StoreValue(mergeLineOffsetItem.Temperature1 * NVTEMPERATURE_DIVISOR, data, ref arrayIndex, TEMPERATURE_SIZE);
                StoreValue(mergeLineOffsetItem.LineOffset1, data, ref arrayIndex, SLOPE_OFFSET_SIZE);
                StoreValue(mergeLineOffsetItem.Temperature2 * NVTEMPERATURE_DIVISOR, data, ref arrayIndex, TEMPERATURE_SIZE);
                StoreValue(mergeLineOffsetItem.LineOffset2, data, ref arrayIndex, SLOPE_OFFSET_SIZE);
                StoreValue(mergeLineOffsetItem.Temperature3 * NVTEMPERATURE_DIVISOR, data, ref arrayIndex, TEMPERATURE_SIZE);
                StoreValue(mergeLineOffsetItem.LineOffset3, data, ref arrayIndex, SLOPE_OFFSET_SIZE);
            }

            return data;
        }

        /// <summary>
        /// Reads magic, length and version, then dispatches on version. Versions 1 and 2 are at
        /// once written back in version 4 layout, so the device holds version 4 after the first
        /// read; a version outside 1 to 4 parses nothing and leaves lists and counts as they were.
        /// </summary>
        private void ParseNVStorage(byte[] data)
        {
            var reader = new MetaData(data);
            MagicNumber = reader.ToInt32(0, MAGIC_NUMBER_SIZE);
            // Read unsigned here, unlike the signed read the callers use for their length check.
            NVLength = reader.ToUInt16(0, NVSTORAGE_LENGTH_SIZE);
            NVVersion = reader.ToUInt16(0, NVSTORAGE_VERSION_SIZE);

            switch (NVVersion)
            {
                case NVSTORAGE_VERSION_1:
                    ParseNVStorageVersion1(reader);
                    //convert to newer format
                    data = GetByteArray();
                    WriteNVStorage(0, data, (uint)data.Length);
                    break;
                case NVSTORAGE_VERSION_2:
                    ParseNVStorageVersion2(reader);
                    //convert to newer format
                    data = GetByteArray();
                    WriteNVStorage(0, data, (uint)data.Length);
                    break;
                case NVSTORAGE_VERSION_3:
                    ParseNVStorageVersion3(reader);
                    break;
                case NVSTORAGE_VERSION_4:
                    ParseNVStorageVersion4(reader);
                    break;
            }
        }

        /// <summary>
        /// Builds one record; object initializer assignments run in written order, which is the
        /// byte order of a record, so reordering them would misread the block. A null threshold
        /// delegate yields 0, and depending on version the black-level delegates either consume
        /// bytes or just return the current properties.
        /// </summary>
        static MergeLineOffsetClass ReadMergeLineOffset(MetaData reader, Func<int> thresholdIndex,
                                                        Func<double> gain, Func<uint> blackHigh, Func<uint> blackLow) => new MergeLineOffsetClass
        {
            HighLowThreshold = thresholdIndex?.Invoke() ?? 0,
            BlackLevelHigh = (uint)(blackHigh?.Invoke() ?? 0),
            BlackLevelLow = (uint)(blackLow?.Invoke() ?? 0),
            HighGainIndex = reader.ToInt16(0, GAIN_INDEX_SIZE),
            LowGainIndex = reader.ToInt16(0, GAIN_INDEX_SIZE),
            GainRatio = gain.Invoke(),
            Temperature1 = (double)reader.ToInt16(0, TEMPERATURE_SIZE) / NVTEMPERATURE_DIVISOR,
            LineOffset1 = reader.ToInt16(0, SLOPE_OFFSET_SIZE),
            Temperature2 = (double)reader.ToInt16(0, TEMPERATURE_SIZE) / NVTEMPERATURE_DIVISOR,
            LineOffset2 = reader.ToInt16(0, SLOPE_OFFSET_SIZE),
            Temperature3 = (double)reader.ToInt16(0, TEMPERATURE_SIZE) / NVTEMPERATURE_DIVISOR,
            LineOffset3 = reader.ToInt16(0, SLOPE_OFFSET_SIZE)
        };

        /// <summary>
        /// Reads the four scaled header values and four counts, then fills the high and low
        /// electrons-per-count lists and the user and factory merge lists, in that order. The
        /// delegates let each version choose which record fields come from the bytes and which are
        /// supplied.
        /// </summary>
        private void ParseNVStorageHeader(MetaData reader, Func<int> thresholdIndex,
                                          Func<double> gain, Func<uint> blackHigh, Func<uint> blackLow)
        {


            // A stored 44940 reads as 44940 / 1000 = 44.94; the ADUs-per-electron values use this
            // divisor too.
            NVADUsPerElectron = (double)reader.ToUInt32(0, ADUS_PER_ELECTRON_SIZE) / NVGAIN_RATIO_DIVISOR;
            NVFactoryADUsPerElectron = (double)reader.ToUInt32(0, ADUS_PER_ELECTRON_SIZE) / NVGAIN_RATIO_DIVISOR;
            NVGainRatio = (double)reader.ToUInt32(0, GAIN_RATIO_SIZE) / NVGAIN_RATIO_DIVISOR;
            NVFactoryGainRatio = (double)reader.ToUInt32(0, GAIN_RATIO_SIZE) / NVGAIN_RATIO_DIVISOR;
            // If a count comes out negative, Enumerable.Range throws, and the caller's catch turns
            // that into an erase and defaults.
            NVNumberOfElectronsPerCountHighGains = reader.ToInt16(0, NUMBER_SIZE);
            NVNumberOfElectronsPerCountLowGains = reader.ToInt16(0, NUMBER_SIZE);
            NVNumberOfMergeLineOffsets = reader.ToInt16(0, NUMBER_SIZE);
            NVNumberOfFactoryMergeLineOffsets = reader.ToInt16(0, NUMBER_SIZE);
            // ToList runs each Select at once, so the lists are read one after another in this
            // order rather than lazily later.
            FactoryElectronsPerCountHighGainList =
                Enumerable.Range(0, NVNumberOfElectronsPerCountHighGains)
                          .Select(_ => new ElectronsPerCountClass(reader))
                          .ToList();
            FactoryElectronsPerCountLowGainList =
                Enumerable.Range(0, NVNumberOfElectronsPerCountLowGains)
                          .Select(_ => new ElectronsPerCountClass(reader))
                          .ToList();
            MergeLineOffsetList = Enumerable.Range(0, NVNumberOfMergeLineOffsets)
                                            .Select(_ => ReadMergeLineOffset(reader,
                                                                             thresholdIndex,
                                                                             gain,
                                                                             blackHigh,
                                                                             blackLow))
                                            .ToList();
            FactoryMergeLineOffsetList =
                Enumerable.Range(0, NVNumberOfFactoryMergeLineOffsets)
                          .Select(_ => ReadMergeLineOffset(reader,
                                                           thresholdIndex,
                                                           gain,
                                                           blackHigh,
                                                           blackLow))
                          .ToList();
        }

        /// <summary>
        /// Version 1 records hold only gain indices and three temperature and offset pairs, 16
        /// bytes; each takes the header's NVGainRatio, the current black levels and threshold 0.
        /// </summary>
        private void ParseNVStorageVersion1(MetaData reader) => ParseNVStorageHeader(reader,
                                                           null,
                                                           () => NVGainRatio,
                                                           () => BlackLevelHigh,
                                                           () => BlackLevelLow);

        /// <summary>
        /// Version 2 adds a 4-byte gain ratio per record, 20 bytes per record.
        /// </summary>
        private void ParseNVStorageVersion2(MetaData reader) => ParseNVStorageHeader(reader,
                                                           null,
                                                           () => (double)reader.ToUInt32(0, GAIN_RATIO_SIZE) / NVGAIN_RATIO_DIVISOR,
                                                           () => BlackLevelHigh,
                                                           () => BlackLevelLow);

        /// <summary>
        /// Version 3 adds both 2-byte black levels, 24 bytes per record, still with no threshold.
        /// </summary>
        private void ParseNVStorageVersion3(MetaData reader) => ParseNVStorageHeader(reader,
                                                           null,
                                                           () => (double)reader.ToUInt32(0, GAIN_RATIO_SIZE) / NVGAIN_RATIO_DIVISOR,
                                                           () => reader.ToUInt16(0, BLACK_LEVEL_SIZE),
                                                           () => reader.ToUInt16(0, BLACK_LEVEL_SIZE));

        /// <summary>
        /// Version 4 adds the 2-byte threshold, giving the 26 bytes per record that GetByteArray
        /// writes.
        /// </summary>
        private void ParseNVStorageVersion4(MetaData reader) => ParseNVStorageHeader(reader,
                                                           () => reader.ToInt16(0, HIGH_LOW_THRESHOLD_INDEX_SIZE),
                                                           () => (double)reader.ToUInt32(0, GAIN_RATIO_SIZE) / NVGAIN_RATIO_DIVISOR,
                                                           () => reader.ToUInt16(0, BLACK_LEVEL_SIZE),
                                                           () => reader.ToUInt16(0, BLACK_LEVEL_SIZE));

        /// <summary>
        /// Writes value as an integer of size bytes at arrayIndex and advances the index. Convert
        /// rounds doubles to the nearest integer, so 44.94 × 1000 gives 44940 even if the product
        /// lands just below it; values outside the signed range for the size throw
        /// OverflowException.
        /// </summary>
        private static void StoreValue(object value, byte[] metaData, ref int arrayIndex, int size)
        {
            byte[] byteValue;
            switch (size)
            {
                // Every 2-byte field (counts, indices, temperatures, offsets, black levels,
                // threshold) lands here as a signed 16-bit value.
                case NUMBER_SIZE:
                    byteValue = BitConverter.GetBytes(Convert.ToInt16(value));
                    break;
                // Every 4-byte field lands here: 44940 goes out as 00 00 AF 8C on a little-endian
                // host.
                case ADUS_PER_ELECTRON_SIZE:
                    byteValue = BitConverter.GetBytes(Convert.ToInt32(value));
                    break;
                case 8:
                    byteValue = BitConverter.GetBytes(Convert.ToInt64(value));
                    break;
                // Any other size writes nothing and leaves arrayIndex unchanged.
                default:
                    return;
            }
            // BitConverter follows host byte order; reversing gives most-significant-byte-first
            // output on little-endian hosts.
            Array.Reverse(byteValue);
            Array.Copy(byteValue, 0, metaData, arrayIndex, size);
            arrayIndex += size;
        }
    }
}
