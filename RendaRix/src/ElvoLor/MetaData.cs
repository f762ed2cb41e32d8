/*
 * Reads big-endian integers, raw bytes and UTF-8 strings one after another from a fixed byte
 * array, using CurrentIndex as a cursor that each read moves past the bytes it took. The
 * fixed-size readers share one 8-byte scratch buffer, which GetData fills and CheckEndian flips
 * into host order before BitConverter turns it into a number.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvoLor
{
    internal class MetaData
    {
        public const byte NEGATIVE_BYTE_MASK = 128;
        public const byte NEGATIVE_BYTE_CLEAR_MASK = 127;

        /// <summary>
        /// Every ToInt16 to ToInt64 call reuses this buffer, so each read overwrites the one before
        /// it; BitConverter copies the number out right away.
        /// </summary>
        private readonly byte[] _temp;

        public int CurrentIndex { get; private set; }
        public byte Byte => Data[CurrentIndex];
        public byte[] Data { get; }

        public MetaData(byte[] array)
        {
            Data = array;
            _temp = new byte[8];
        }

        /// <summary>
        /// Moves the cursor relative to where it is now and skips those bytes without reading them.
        /// </summary>
        public void Seek(int bytesToSeek) => CurrentIndex += bytesToSeek;

        /// <summary>
        /// Flips the first size bytes in place on little-endian hosts, so 00 01 becomes 01 00 and
        /// reads as 1.
        /// </summary>
        public static byte[] CheckEndian(byte[] array, int size)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(array, 0, size);
            return array;
        }

        /// <summary>
        /// The scratch buffer is cleared first, so the offset bytes in front of the value and the
        /// bytes beyond it are zero; reversing offset + size bytes puts the big-endian value in the
        /// low bytes, e.g. 3 bytes read with offset 1 for ToInt32.
        /// </summary>
        private byte[] GetData(byte[] array, int offset, int size)
        {
            Array.Clear(array, 0, array.Length);
            Array.Copy(Data, CurrentIndex, array, offset, size);
            CurrentIndex += size;
            return CheckEndian(array, offset + size);
        }

        public byte ToByte() => Data[CurrentIndex++];

        public byte[] ToBytes(int size)
        {
            var arrByte = new byte[size];
            Array.Copy(Data, CurrentIndex, arrByte, 0, size);
            this.CurrentIndex += size;
            return arrByte;
        }

        public short ToInt16(int offset = 0, int size = 2) => BitConverter.ToInt16(GetData(_temp, offset, size), 0);
        public ushort ToUInt16(int offset = 0, int size = 2) => BitConverter.ToUInt16(GetData(_temp, offset, size), 0);
        public int ToInt32(int offset = 0, int size = 4) => BitConverter.ToInt32(GetData(_temp, offset, size), 0);
        public uint ToUInt32(int offset = 0, int size = 4) => BitConverter.ToUInt32(GetData(_temp, offset, size), 0);
        public long ToInt64(int offset = 0, int size = 8) => BitConverter.ToInt64(GetData(_temp, offset, size), 0);

        /// <summary>
        /// Decodes size bytes as UTF-8 and advances the cursor; when a regex is given, its matches
        /// are removed and the result is trimmed.
        /// </summary>
        public string GetString(int size, Regex regex = null)
        {
            var err = Encoding.UTF8.GetString(this.Data, this.CurrentIndex, size);
            this.CurrentIndex += size;

            if (regex != null) err = regex.Replace(err, "").Trim();
            return err;
        }

        /// <summary>
        /// Right-aligns size bytes in two and treats the top bit as a sign, e.g. size 1 with byte
        /// 0x85 gives {00,85}, cleared to {00,05}, reversed to 5, times -1 gives -5.
        /// </summary>
        public int Int16ToIntWithSignCheck(int size)
        {
            var bytes = new byte[2];
            Array.Copy(this.ToBytes(size), 0, bytes, 2 - size, size);
            bytes[2 - size] = CheckForSignMagnitude(bytes[2 - size], out var signed);
            return BitConverter.ToInt16(CheckEndian(bytes, 2), 0) * signed;
        }

        private static byte CheckForSignMagnitude(byte value, out int signed)
        {
            if ((value & NEGATIVE_BYTE_MASK) == NEGATIVE_BYTE_MASK)
            {
                signed = -1;
                value &= NEGATIVE_BYTE_CLEAR_MASK;
            }
            else
                signed = 1;
            return value;
        }
    }
}
