using System;

namespace ElvoLor
{
    /// <summary>
    /// Capability codes a host asks the camera about; each member has a fixed number, so the
    /// numbers must not be renumbered or reordered.
    /// </summary>
    public enum FPROCAPS : uint
    {
        FPROCAP_DEVICE_TYPE = 0,    /* Type of device */
        FPROCAP_META_DATA_SIZE = 1,   /* Size of meta data array */
        FPROCAP_MAX_PIXEL_WIDTH = 2,   /* Max pixel width */
        FPROCAP_MAX_PIXEL_HEIGHT = 3,   /* Max pixel height */
        FPROCAP_PIXEL_BIT_DEPTHS = 4,   /* Bit depths available */
        FPROCAP_BINNING_TABLE_SIZE = 5,   /* Length of binning table */
        FPROCAP_BLACK_LEVEL_MAX = 6,   /* Black level max value */
        FPROCAP_BLACK_SUN_MAX = 7,   /* Black sun max value */
        FPROCAP_LOW_GAIN_TABLE_SIZE = 8,   /* Length of the low gain table */
        FPROCAP_HIGH_GAIN_TABLE_SIZE = 9,   /* Length of the high gain table */
        FPROCAP_ROW_SCAN_TIME = 10,  /* Row scan time */
        FPROCAP_ROW_REFERENCE_PIXELS = 11,  /* Number of reference pixels per row */
        FPROCAP_FRAME_REFERENCE_ROWS = 12,  /* Number of reference rows per frame */
        FPROCAP_IMAGE_INVERTABLE = 13,  /* The image can be inverted */
        FPROCAP_NV_STORAGE_AVAILABLE = 14,  /* NVMEM storage is available */
        FPROCAP_MERGE_REFERENCE_FRAMES_SUPPORTED = 15,  /* Merging reference frames is supported */
        FPROCAP_ROI_SUPPORT = 16,   /* ROI support */
        /// <summary>
        /// Not a capability but the count of codes before it, so it must stay equal to the last
        /// real code plus one (16 + 1 = 17) when codes are added.
        /// </summary>
        FPROCAP_NUM = 17  /* number of flags */
    }
}
