/*
 * Holds one frame's raw byte buffer plus ushort image and header arrays sized from the frame and
 * CCD dimensions. The constructor delegates to Reshape, which later calls also use to resize the
 * arrays.
 */
namespace ElvoLor
{
    public class LanvenoBuffer
    {
        // Internal Properties
        internal ushort[] UnpackedHdr { get; private set; }

        // Public Properties
        public byte[] Data { get; private set; }

        public ushort[] Image1D { get; private set; }

        public ushort[] Hdr { get; private set; }

        public uint Width { get; private set; }

        public uint Height { get; private set; }

        public uint CcdWidth { get; private set; }

        #region Constructors
        public LanvenoBuffer(uint size, uint width, uint height, uint ccdWidth)
        {
            Reshape(size, width, height, ccdWidth);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Each array is replaced only when its length differs from the required size, so repeated
        /// calls with unchanged sizes reuse it. For example, ccdWidth 1040 and height 1000 need
        /// 1,040,000 ushorts.
        /// </summary>
        internal void Reshape(uint size, uint width, uint height, uint ccdWidth)
        {
            Width = width;
            Height = height;
            CcdWidth = ccdWidth;
            // On the first call Data is null, so the comparison fails and a new array is
            // allocated.
            var size1 = Data?.Length;
            Data = size1 == size ? Data : new byte[size];

            var len = Image1D?.Length;
            Image1D = len == ccdWidth * height ? Image1D : new ushort[ccdWidth * height];

            len = UnpackedHdr?.Length;
            UnpackedHdr = len == ccdWidth * height ? UnpackedHdr : new ushort[ccdWidth * height];

            len = Hdr?.Length;
            // Hdr is sized by width, not ccdWidth.
            Hdr = len == width * height ? Hdr : new ushort[width * height];
        }
        #endregion
    }
}
