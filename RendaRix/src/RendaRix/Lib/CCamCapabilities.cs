/*
 * Holds a camera's capability record: callers size and fill CapBuffer, ParseBuffer decodes it
 * field by field into a CAMERACAP, and the public properties expose the decoded values. The nested
 * Buffer reader walks the raw bytes in order, reverses each multi-byte field before converting it,
 * and throws once either length budget runs out. The binning table is a separate byte array sized
 * from the parsed BinRatioTableSize, so SetBinningTableBufferSize and CapValidateBinning depend on
 * a prior successful parse.
 */
using System;
using System.Linq;
using ElvoLor;

namespace RendaRix.Lib
{
    internal class CCamCapabilities
    {
        /// <summary>
        /// Sequential reader over the raw caps bytes; BytesCopied is both the next read offset and
        /// the count that ParseBuffer returns.
        /// </summary>
        private class Buffer
        {
            private readonly byte[] _buffer;
            private uint _maxLength;
            private uint _bytesInRawBuf;

            public int BytesCopied { get; private set; }
            private readonly byte[] _temp = new byte[4];

            public Buffer(uint maxLength, byte[] buffer)
            {
                _maxLength = maxLength;
                _buffer = buffer;
                // The second budget comes from the first four bytes in host order, the same bytes
                // that are later returned as the Size field.
                _bytesInRawBuf = BitConverter.ToUInt32(buffer, 0);
            }

            public uint GetUInt() => GetValue<uint>(4, BitConverter.ToUInt32);
            
            public ushort GetUShort() => GetValue<ushort>(2, BitConverter.ToUInt16);
            
            public byte GetByte() => GetValue<byte>(1, (buffer, i) => buffer[i]);

            private T GetValue<T>(uint size, Func<byte[], int, T> func)
            {
                // A read must fit both the caller's length and the embedded size; either shortfall
                // throws, which ParseBuffer turns into -1.
                if (_maxLength < size || _bytesInRawBuf < size)
                {
                    throw new Exception($"Failed to read {typeof(T)} from caps buffer[{_bytesInRawBuf}]");
                }

                Array.Copy(_buffer, BytesCopied, _temp, 0, size);
                // Reversing reads the stream as big-endian on a little-endian host: bytes 00 00 01
                // 00 become 00 01 00 00, which ToUInt32 reads as 256.
                Array.Reverse(_temp, 0, (int)size);


                var ret = func(_temp, 0);
                _maxLength      -= size;
                _bytesInRawBuf  -= size;
                BytesCopied     += (int)size;
                return ret;
            }
        }

        private const uint DefaultBufSize = 256;

        private CAMERACAP _capLocal;

        public uint BinningTableSize => _capLocal.BinRatioTableSize;
        public uint DeviceType => _capLocal.DeviceType;
        public uint GainLowTableSize => _capLocal.LowGain;
        public uint GainHighTableSize => _capLocal.HighGain;
        public uint MaxImageHeight => _capLocal.MaxPixelImageHeight;
        public uint MaxImageWidth => _capLocal.MaxPixelImageWidth;
        public uint PixelDepths => _capLocal.AvailablePixelDepths;
        public uint RowScanTime => _capLocal.RowScanTime;
        public bool HorizontalInversion => _capLocal.HScanInvertable;
        public bool VerticalInversion => _capLocal.VScanInvertable;
        public uint PreRowDummyPixels => _capLocal.PreRowDummyPixels;
        public uint PostRowDummyPixels => _capLocal.PostRowDummyPixels;
        public uint PreFrameRefRows => _capLocal.PreFrameReferenceRows;
        public uint PostFrameRefRows => _capLocal.PostFrameReferenceRows;
        public uint BlackLevelMax => _capLocal.BlackLevelMax;
        public uint BlackSunMax => _capLocal.BlackSunMax;
        public uint MetaDataSize => _capLocal.MetaDataSize;

        public byte[] BinningBuffer { get; private set; }
        public byte[] CapBuffer { get; private set; }

        public CCamCapabilities() {
            CapBuffer = new byte[DefaultBufSize];
            _capLocal = default(CAMERACAP);
            BinningBuffer = null;
        }

        public int CopyTo(out CAMERACAP caps, ref uint length) {
            caps    = _capLocal;
            // Clamps the caller's length to the buffer size and always returns 0; caps receives a
            // copy of the struct.
            length  = (length <= CapBuffer.Length) ? length : (uint)CapBuffer.Length;
            return 0;
        }

        public (CAMERACAP Caps, uint Length) Caps => (_capLocal, (uint)CapBuffer.Length);
        /// <summary>
        /// Returns the bytes consumed: 58 for a version 1 record (13 uints, 2 ushorts, 2 bytes) or
        /// 74 when the four version 2 uints follow, and -1 on short input.
        /// </summary>
        public int ParseBuffer(uint maxLength) 
        {
            if ((CapBuffer == null) || (maxLength < 4)) 
            {
                return -1;
            }

            var buf = new Buffer(maxLength, CapBuffer);
            try 
            {
                _capLocal.Size                  = buf.GetUInt();
                _capLocal.CapVersion            = buf.GetUInt();			
                _capLocal.DeviceType            = buf.GetUInt();
                _capLocal.MaxPixelImageWidth    = buf.GetUInt();
                _capLocal.MaxPixelImageHeight   = buf.GetUInt();
                _capLocal.AvailablePixelDepths  = buf.GetUInt();
                _capLocal.BinRatioTableSize     = buf.GetUInt();
                _capLocal.BlackLevelMax         = buf.GetUInt();
                _capLocal.BlackSunMax           = buf.GetUInt();
                _capLocal.LowGain               = buf.GetUInt();
                _capLocal.HighGain              = buf.GetUInt();
                _capLocal.GlobalGain            = buf.GetUInt();
                _capLocal.RowScanTime           = buf.GetUInt();
                _capLocal.PreRowDummyPixels     = buf.GetUShort();
                _capLocal.PostRowDummyPixels    = buf.GetUShort();
                _capLocal.HScanInvertable       = buf.GetByte() != 0;
                _capLocal.VScanInvertable       = buf.GetByte() != 0;
                if (_capLocal.CapVersion >= 2) 
                {
                    _capLocal.NVStorageAvailable    = buf.GetUInt();
                    _capLocal.PreFrameReferenceRows = buf.GetUInt();
                    _capLocal.PostFrameReferenceRows= buf.GetUInt();
                    _capLocal.MetaDataSize          = buf.GetUInt();
                }
                else 
                { 
                    //	can't know the size of the needed buffer without this info
                    _capLocal.NVStorageAvailable    = 0;
                    _capLocal.PreFrameReferenceRows = 0;
                    _capLocal.PostFrameReferenceRows= 0;
                    _capLocal.MetaDataSize          = 156;	
                }
                return buf.BytesCopied;
            } 
            catch (Exception)
            {
            }

            // A failed read still leaves the fields decoded before it in _capLocal, so the
            // properties can expose a partial record.
            return -1;
        }

        // initializes the binning buffer and returns the needed size of it, 0 on error
        public uint SetBinningTableBufferSize()
        {
            BinningBuffer = null;
            if (_capLocal.BinRatioTableSize > 0) 
            {
                // The caller fills this array, and its length is the table size in bytes, not an
                // entry count.
                BinningBuffer = new byte[_capLocal.BinRatioTableSize];
                return _capLocal.BinRatioTableSize;
            }

            return 0;
        }

        public uint SetCapBufferSize(uint length) 
        {
            if ((length > CapBuffer.Length)) 
            {
                // The buffer only grows, so a smaller request keeps the larger array and the
                // returned length can exceed the requested one.
                CapBuffer = new byte[length];
            } 

            // Zeroes the whole array, including any bytes beyond the requested length.
            Array.Clear(CapBuffer, 0, CapBuffer.Length);
            return (uint)CapBuffer.Length;
        }

        public void CapAdjustGainTableSize(IDeviceGainTables table)
        {
            if (table == null)
                return;

            // Replaces the parsed gain table sizes with the entry counts of the supplied tables.
            _capLocal.LowGain = table.GetNumEntries(GainTable.LDR);
            _capLocal.HighGain = table.GetNumEntries(GainTable.HDR);
        }

        public unsafe bool CapValidateBinning(uint binX, uint binY)
        {
            // Zero is rejected in either axis, while 1x1 is accepted even when no table is loaded.
            if ((binX == 0) || (binY == 0))
                return false;

            // shortcut
            if ((1 == binX) && (1 == binY))
                return true;

            if (BinningBuffer == null)
                return false;

            bool bFound = false;
            fixed (byte* buf = BinningBuffer)
            {
                var table = (uint*)buf;
                // Each entry takes four bytes, so any trailing bytes beyond a multiple of four are
                // ignored.
                uint tableEntries = _capLocal.BinRatioTableSize / 4;

                for (var i = 0; i < tableEntries && !bFound; i++)
                {
                    // An entry read in host order packs X in the high 16 bits and Y in the low 16,
                    // so 0x00020004 accepts binX 2 with binY 4.
                    if (binX == ((*table >> 16) & 0x0000FFFF) && binY == (*table & 0x0000FFFF))
                        bFound = true;

                    table++;
                }
            }
            return bFound;
        }
    }
}
