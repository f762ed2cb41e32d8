/*
 * Converts one camera frame's metadata between a fixed byte block and typed properties, for three
 * layout versions of 156, 246 and 384 bytes. The parsing constructor rejects buffers under 156
 * bytes and reads the magic number, length and version. It then hands a MetaData reader to one of
 * three version parsers, which consume fields strictly in layout order and, along the way, rewrite
 * an unusable capture date, timestamp or version string inside that reader's Data array.
 * GetByteArray writes the properties back in the same order into a MetadataLength-sized array with
 * StoreValue and StoreString, so a field that is added or resized must change in the matching
 * parser and writer branch together. ToString and the Print helpers render a text dump whose
 * exposure line depends on the device type given to the parsing constructor.
 */
using log4net;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvoLor {
  /// <summary>
  /// Instances come either from the default constructor, which prepares a version-2 template for
  /// GetByteArray, or from the parsing constructors. Summing the field sizes shows how the layouts
  /// line up. All three keep the sensor block at offsets 79 to 151, though version 3 uses its
  /// binning bytes differently. Version 1 keeps a packed date and a 5-byte time at 72 to 78 and the
  /// firmware word at 152 to 155. Versions 2 and 3 put firmware, set point and cooler duty at 72 to
  /// 78 and add timestamp, position, version strings and pixel sizes from 152.
  /// </summary>
  public class LanvenoProFrameMetadata {

    /// <summary>
    /// Metadata format
    ///  
    /// For more information, refer to the Firmware ICD document.
    ///  
    ///                  Position         Size(Bytes)
    ///  MagicNumber  =         0                  4   => 0x4D657461
    ///  MetadataLength  =      4                  2   (MinValue 156 (0x009C) MaxValue 65,535 (0xFFFF)
    ///  MetadataVersion  =     6                  2   1 = Metadata_Version_1                                                                  //  (1st version)
    ///                                                 2 = Metadata_Version_2                                                                  //  (rev 2 - added timestamp - 2019-05-31)
    ///                                                 3 = Metadata_Version_3                                                                  //  (rev 3 - with GSENSE6060 and GSENSE400 - 2021-06-
    ///  CameraModel[CAMERA_MODEL_SIZE] = 8                       40
    ///  CameraSerialNumber[CAMERA_SERIAL_NUMBER_SIZE]           24
    ///  CaptureTime                                  5
    ///  CaptureMonth                                   (CaptureTime >> 51) & 0x000F;
    ///	 CaptureDay                                     (CaptureTime >> 46) & 0x001f;
    ///  CaptureHour                                    (CaptureTime >> 41) & 0x001f;
    ///	 CaptureMin                                     (CaptureTime >> 35) & 0x003f;
    ///	 CaptureSec                                     (CaptureTime >> 29) & 0x003f;
    ///  CaptureMilliSec                                    (CaptureTime >> 19) & 0x03ff;
    ///  CaptureMicroSec                                    (CaptureTime >> 9) & 0x03ff;
    ///  CaptureNanoSec                                         CaptureTime & 0x1ff;
    ///                                         
    ///  SensorPixelBitDepth            101                 1
    ///  DataPixelBitDepth_ZeroPoint    102                 1                              tem: TempDiodeAnalog + TempAmpRampIntegralOffset + TempDiodeOffsetDarkAdc - TempPixelOutAnalog;
    ///  HorizontalPixels               103                 2
    ///  VerticalPixels                 105                 2
    ///  ExposureTime                   107                 4
    ///  SensorBaseTemp                 111                 2                               TempDiodeAnalog + TempDiodeOffsetDarkAdc - TempPixelOutAnalog
    ///  SensorTemp                     113                 2                               TempDiodeAnalog + TempAmpRampIntegralOffset
    ///  LDRGain                        115                 1
    ///  HDRGain                        116                 1
    ///  DummyPixelsPerRow_Post         117                 1
    ///  DummyPixelsPerRow_Pre          118                 1
    ///  ControlBlock                   119                 1
    ///                                 Ril                 1           DeadPixelCorrection_Mask       = 0x0080;       //    Image has already dead pixel corrected
    ///                                 Ril                 1           PixelOrderedImage_Mask         = 0x0040;       //    Pixel ordered image
    ///                                 Ril                 1           HDRMode_Mask                   = 0x0020;       //    HDR mode.  Used with old HDR code
    ///                                 Ril                 1           LowNoise_Mask                  = 0x0010;       //    LN Mode (low noise - old formaula)
    ///                                 Ril                 1           LowDarkCurrent_Mask            = 0x0008;       //    LD Mode (Low Dark Current)
    ///                                 Ril                 1           HorizontalScanDirectionInvert_Mask    = 0x0004;   //    Invert of normal polarity
    ///                                 Ril                 1           VerticalScanDirectionInvert_Mask      = 0x0002;   //    Invert of normal polarity
    ///                                 Ril                 1           NonRowAlignedImage_Mask        = 0x0001;       //    Fowler matrix extracted image - Non-row aligned image. All image pixels arranged in one row.
    ///  HorizontalBinning              120                 1
    ///  VerticalBinning                121                 1
    ///  BlackLevelAdjust               122                 3
    ///  BlackLevel_Sun                 125                 2
    ///  ShutterOpenDelay               127                 2
    ///  ShutterCloseDelay              129                 2       
    ///  IlluminationStartDelay         131                 2
    ///  IlluminationStopDelay          133                 2
    ///  TrackingStartRow               135                 2       
    ///  TrackingStartColumn            137                 2        
    ///  TrackingStopRow                139                 2       
    ///  TrackingStopColumn             141                 2        
    ///  ImageStartRow                  143                 2
    ///  ImageStartColumn               145                 2        
    ///  ImageStopRow                   147                 2       
    ///  ImageStopColumn                149                 2        
    ///  TrackingFramesPerImageFrame    151                 2
    ///  FrameNumber                    153                 2       
    ///  StartingExposureRow            155                 2       
    ///  PreDummyRows                   157                 3        (12 bits)
    ///  PostDummyRows_LSBS             159                 3        (12 bits)      
    ///  NumberOfDataChannels_Used      161                 1       
    ///  ControlBlock                   162                 1
    ///                                 Ril Ril Ril Ril         Not Used
    ///                                 Ril Ril Ril Ril Ril     BackSideIlluminated_Mask        = 0x80;
    ///                                 Ril Ril Ril Ril Ril     GPSLocked_Mask                  = 0x40;
    ///                                 Ril Ril Ril Ril         Not Used
    /// 
    ///  BaseTemperature                163                 2
    ///  FPGATemperature                165                 2
    ///  UnusedBytesAfterFPGATemperature_Metadata_Length - 2) - 165
    ///  StatusRegister                 odd                 (Metadata_Length - 1)               Not used
    /// 
    ///  ControlBlockTest1              (Metadata_Length)                  1
    ///                                 Ril Ril Ril Ril Ril Ril Ril Ril    Test_UseShiftedAveraging_Mask   =   0x0080;
    ///                                 Ril Ril Ril Ril Ril Ril Ril Ril    Test_IsStackedFrame_Mask        =   0x0040;
    ///                                 Ril Ril Ril Ril Ril Ril Ril Ril    Test_IsHighFrame_Mask           =   0x0020;                    (Only when not stacked frame)
    ///                                 Ril Ril Ril Ril Ril Ril Ril Ril    Test_IsMergedFrame_Mask         =   0x0010;                    (Only when not stacked frame)
    ///                                 Ril Ril Ril Ril Ril Ril Ril Ril    Test_IsSoftwareBinning_Mask     =   0x0008;
    /// 
    ///  TestLowGainAbsolute           165                  2              (Test_Metadata_Length)
    ///  TestHighGainAbsolute          167                  2
    /// 
    /// 
    /// 
    ///                     ##  Version_2'
    ///                     ##  (Version1 + another 90 bytes added) = 246 bytes
    ///                     ##  
    /// 
    ///                        Position        Size
    ///  TemperatureSetPoint     0                  2          null - set by library
    ///  CoolerDutyCycle         0                  1          null - set by library
    ///
    ///  CaptureDateString                          30
    ///  Latitude                                   4          e.g. 12° 34.567' N (Degrees of magnitude MMDDDDDD + a 31st bit indicating north(1) or south(0))
    ///  Longitude                                  4          e.g. 1° 23.456' W (31st bit equals 1 if east, 0 if west)
    ///  LanvenoPilotVersion                            12
    ///  LibLanvenoProVersion                           12
    ///  HorizontalPixelSize                        1          measured in 0.1 um
    ///  VerticalPixelSize                          1          measured in 0.1 um
    ///  BlackLevelAdjustHigh                       3          measured in 0.1 um
    ///  BlackLevelSunHigh                          2          measured in 0.1 um
    ///  UnusedBytesAfterLongitude                  25
    /// </summary>

    #region MetaData Constant

		private const int MAGIC_NUMBER_SIZE = 4;
		/// <summary>
		/// Field widths in bytes. The parsers and GetByteArray step through the block by these
		/// widths, and their sums give the fixed lengths below: 156 bytes for version 1, 246 for
		/// version 2 and 384 for version 3. Resizing one field therefore shifts every later offset
		/// in each branch that uses it.
		/// </summary>
		private const int METADATA_LENGTH_SIZE = 2;
		private const int METADATA_VERSION_SIZE = 2;
		private const int CAMERA_MODEL_SIZE = 40;
		private const int CAMERA_SERIAL_NUMBER_SIZE = 24;
		/// <summary>
		/// The time-of-day field counts 100-ns ticks since midnight. A full day is 86,400,000 ms
		/// times 10,000, or 864,000,000,000 ticks, which is below 2^40 = 1,099,511,627,776, so five
		/// bytes hold any time of day.
		/// </summary>
		private const int CAPTURE_TIME_SIZE = 5;
		private const int SENSOR_PIXEL_BIT_DEPTH_SIZE = 1;
		private const int DATA_PIXEL_BIT_DEPTH_ZERO_POINT_SIZE = 1;
		private const int HORIZONTAL_PIXELS_SIZE = 2;
		private const int VERTICAL_PIXELS_SIZE = 2;
		private const int EXPOSURE_TIME_SIZE = 4;
		private const int SENSOR_BASE_TEMP_SIZE = 2;
		private const int SENSOR_TEMP_SIZE = 2;
		private const int LDR_GAIN_SIZE = 1;
		private const int HDR_GAIN_SIZE = 1;
		private const int DUMMY_PIXELS_PER_ROW_SIZE = 1;
		private const int CONTROL_BLOCK_SIZE = 1;
		/// <summary>
		/// Control block bits. Each mask is a distinct bit, so GetByteArray can add the masks of
		/// the true flags and ParseControlBlock can test each one with AND. A set bit means the
		/// flag is true.
		/// </summary>
		private const int DEAD_PIXEL_CORRECTION_MASK = 0x0080;
		private const int PIXEL_ORDERED_IMAGE_MASK = 0x0040;
		private const int HDR_MODE = 0x0020;
		private const int LOW_NOISE_MASK = 0x0010;
		private const int LOW_DARK_CURRENT_MASK = 0x0008;
		private const int HORIZONTAL_SCAN_DIRECTION_INVERT_MASK = 0x0004;
		private const int VERTICAL_SCAN_DIRECTION_INVERT_MASK = 0x0002;
		private const int NON_ROW_ALLIGNED_IMAGE_MASK = 0x0001;
		private const int HORIZONTAL_BINNING_SIZE = 1;
		/// <summary>
		/// Version 3 widens binning to two bytes each. Horizontal binning occupies offsets 99 to
		/// 100, where versions 1 and 2 hold the one-byte horizontal and vertical values. Vertical
		/// binning moves into the two bytes after the FPGA temperature, which versions 1 and 2 keep
		/// as raw unused bytes.
		/// </summary>
		private const int HORIZONTAL_BINNING_V3_SIZE = 2;

		private const int VERTICAL_BINNING_SIZE = 1;
		private const int VERTICAL_BINNING_V3_SIZE = 2;

		private const int BLACK_LEVEL_ADJUST_SIZE = 3;
		private const int BLACK_LEVEL_SUN_SIZE = 2;
		private const int SHUTTER_OPEN_DELAY_SIZE = 2;
		private const int SHUTTER_CLOSE_DELAY_SIZE = 2;
		private const int ILLUMINATION_START_DELAY_SIZE = 2;
		private const int ILLUMINATION_STOP_DELAY_SIZE = 2;
		private const int TRACKING_START_ROW_SIZE = 2;
		private const int TRACKING_START_COLUMN_SIZE = 2;
		private const int TRACKING_STOP_ROW_SIZE = 2;
		private const int TRACKING_STOP_COLUMN_SIZE = 2;
		private const int IMAGE_START_ROW_SIZE = 2;
		private const int IMAGE_START_COLUMN_SIZE = 2;
		private const int IMAGE_STOP_ROW_SIZE = 2;
		private const int IMAGE_STOP_COLUMN_SIZE = 2;
		private const int TRACKING_FRAMES_PER_IMAGE_FRAME_SIZE = 2;
		private const int FRAME_NUMBER_SIZE = 2;
		private const int STARTING_EXPOSURE_ROW_SIZE = 2;
		/// <summary>
		/// One 3-byte field holds both the pre and the post dummy-row counts, so this width is used
		/// for the pair.
		/// </summary>
		private const int PRE_DUMMY_ROWS_SIZE = 3;             // 12 bits
		private const int NUMBER_OF_CHANNELS_SIZE = 1;

		/// <summary>
		/// Control block 2 flags. The single-bit masks are tested by the parsers. For each ON/OFF
		/// pair, GetControlBlock2Byte ANDs the ON mask (0xFF, no change) for a true flag and the
		/// OFF mask, which clears just that bit, for a false one.
		/// </summary>
		private const int BACK_SIDE_ILLUMINATED_MASK = 0x0080;
		private const int BACK_SIDE_ILLUMINATED_ON_MASK = 0xFF;
		private const int BACK_SIDE_ILLUMINATED_OFF_MASK = 0x7F;

		private const int GPS_LOCKED_MASK = 0x0040;
		private const int GPS_LOCKED_ON_MASK = 0xFF;
		private const int GPS_LOCKED_OFF_MASK = 0xBF;

		/// <summary>
		/// Quadrant bits 0x20, 0x10, 0x08 and 0x04 of control block 2. The ON masks are read only
		/// by the version-3 parser. The OFF masks clear the same bit on writing, and
		/// QUADRANT_ON_MASK is the shared no-change mask for a true quadrant.
		/// </summary>
		private const int QUADRANT_ON_MASK = 0xFF;
		private const int QUADRANT_UPPER_LEFT_OFF_MASK = 0xDF;
		private const int QUADRANT_UPPER_LEFT_ON_MASK = 0x20;

		private const int QUADRANT_UPPER_RIGHT_OFF_MASK = 0xEF;
		private const int QUADRANT_UPPER_RIGHT_ON_MASK = 0x10;

		private const int QUADRANT_LOWER_LEFT_OFF_MASK = 0xF7;
		private const int QUADRANT_LOWER_LEFT_ON_MASK = 0x08;

		private const int QUADRANT_LOWER_RIGHT_OFF_MASK = 0xFB;
		private const int QUADRANT_LOWER_RIGHT_ON_MASK = 0x04;


		private const int BASE_TEMPERATURE_SIZE = 2;
		private const int FPGA_TEMPERATURE_SIZE = 2;
		/// <summary>
		/// Two bytes that versions 1 and 2 carry through unchanged as
		/// UnusedBytesAfterFPGATemperature; version 3 uses the same position for vertical binning.
		/// </summary>
		private const int UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE = 2;

		/// <summary>
		/// Position encoding: the top bit is the hemisphere flag and the low 31 bits are the
		/// magnitude. A set flag means north or east for ParseDirection and a positive result in
		/// CreateDirection.
		/// </summary>
		public const uint DIRECTION_FLAG_MASK = 0x80000000;              // 10000000 00000000 00000000 00000000
		private const uint DIRECTION_DEGREES_MASK = 0x7FFFFFFF;          // 01111111 11111111 11111111 11111111
		/// <summary>
		/// Units per degree. 600,000 is 60 times 10,000, so one unit is a ten-thousandth of an
		/// arcminute. A magnitude of 17,241,300 is 28.7355 degrees, or 28 degrees 44.13 minutes.
		/// </summary>
		public const int DIRECTION_DEGREES_DIVISOR = 600000;

		/// <summary>
		/// Test control block flags are stored inverted: a flag is true when its bit is 0.
		/// GetByteArray starts the byte at 0xFF and subtracts the mask of each true flag, and the
		/// parsers test with == 0, so the two sides agree.
		/// </summary>
		private const int TEST_USE_SHIFTED_AVERAGING_MASK = 0x80;
		private const int TEST_IS_STACKED_FRAME_MASK = 0x40;
		private const int TEST_IS_HIGH_FRAME_MASK = 0x20;
		private const int TEST_IS_MERGED_FRAME_MASK = 0x10;
		private const int TEST_IS_SOFTWARE_BINNING_MASK = 0x8;

		private const int TEST_LOW_GAIN_ABSOLUTE_SIZE = 2;
		private const int TEST_HIGH_GAIN_ABSOLUTE_SIZE = 2;

		private const int FIRMWARE_VERSION_SIZE = 4;

		private const int TEMPERATURE_SET_POINT_SIZE = 2;
		private const int COOLER_DUTY_CYCLE_SIZE = 1;

		private const int TIMESTAMP_SIZE = 30;
		private const int LATITUDE_SIZE = 4;
		private const int LONGITUDE_SIZE = 4;
		private const int FLIPILOT_VERSION_SIZE = 12;
		private const int LIB_LANVENO_PRO_VERSION_SIZE = 12;
		private const int BLACK_LEVEL_ADJUST_HIGH_SIZE = 3;
		private const int BLACK_LEVEL_SUN_HIGH_SIZE = 2;
		private const int UNUSED_BYTES_AFTER_LONGITUDE_SIZE = 25;
		/// <summary>
		/// Version 3's tail after the high black-level fields: 384 minus the 221 bytes that precede
		/// it.
		/// </summary>
		private const int UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_3 = 163;

		/// <summary>
		/// The parsing constructor does not compare MagicNumber with this value; IsValid only
		/// requires it to be positive. GetByteArray writes this constant, not the MagicNumber
		/// property.
		/// </summary>
		public const int MAGIC_NUMBER = 0x4D657461;
		/// <summary>
		/// Fixed block lengths per layout version. The parsing constructor rejects buffers shorter
		/// than the version-1 length, and the default constructor starts from version 2.
		/// </summary>
		public const short META_DATA_LENGTH_VERSION_1 = 156;
		public const short META_DATA_LENGTH_VERSION_2 = 246;
		public const short META_DATA_LENGTH_VERSION_3 = 384;
		public const short META_DATA_VERSION_1 = 1;
		public const short META_DATA_VERSION_2 = 2;
		public const short META_DATA_VERSION_3 = 3;
		/// <summary>
		/// GetByteArray stores a negative delay as its magnitude plus 0x80 in a 2-byte field, so -5
		/// becomes 133 (0x0085) while +5 stays 5.
		/// </summary>
		public const byte NEGATIVE_BYTE_MASK = 0x80;
		public const byte NEGATIVE_BYTE_CLEAR_MASK = 0x7F;
		/// <summary>
		/// GetConvertedTemperature treats bit 15 as a sign and the low 15 bits as the magnitude in
		/// tenths of a degree.
		/// </summary>
		public const ushort NEGATIVE_SHORT_MASK = 0x8000;
		public const ushort NEGATIVE_SHORT_CLEAR_MASK = 0x7FFF;

		/// <summary>
		/// Matches every character that is not a letter, digit, whitespace or hyphen. It is handed
		/// to GetString for the version-1 model and serial number.
		/// </summary>
		private static readonly Regex _regex1 = new Regex(@"[^a-zA-Z0-9\s\-]", RegexOptions.None);
		/// <summary>
		/// Same as _regex1 but also accepts colon and period, so timestamps such as
		/// 2021-05-01T13:30:13.023 and dotted version strings keep their separators. Versions 2 and
		/// 3 use it for every text field.
		/// </summary>
		private static readonly Regex _regex2 = new Regex(@"[^a-zA-Z0-9\s\-\:\.]", RegexOptions.None);

		/// <summary>
		/// Millisecond divisors shared by GetClockFromTime, GetCaptureTime and FixDateAndTime.
		/// GetClockFromTime multiplies them by 1000 when it works in microseconds.
		/// </summary>
		public const int MILLISECS_PER_HOUR = 3600000;
		public const int MILLISECS_PER_MIN = 60000;
		public const int MILLISECS_PER_SEC = 1000;

		/// <summary>
		/// Unit of the value passed to GetClockFromTime. MiliSecs is the base unit, and Secs, Mins
		/// and Hours pick a multiplier into milliseconds. MicroSecs keeps the value in microseconds
		/// and scales the divisors instead.
		/// </summary>
		public enum ExposureUnits { MicroSecs, MiliSecs, Secs, Mins, Hours };

		#endregion MetaData Constant

		/// <summary>
		/// Assigned only by the parsing constructors; an instance from the default constructor
		/// keeps the enum's default value. GetExposureTimeMs switches on it to pick the exposure
		/// period.
		/// </summary>
		private readonly FPRODEVICETYPE _deviceType;
		/// <summary>
		/// Timestamp text of versions 2 and 3. ParseTimestamp may replace it with a string built
		/// from the fallback clock, and GetByteArray copies its ASCII bytes into the 30-byte field,
		/// so it must not exceed 30 characters. The strings GetTimeString builds are 29 characters
		/// long.
		/// </summary>
		public string CaptureString = string.Empty;
		public string ComputerTimeString = string.Empty;

		/// <summary>
		/// Set by the version 2 and 3 parsers from the flag bit of LatitudeRaw and used for
		/// display. GetByteArray writes LatitudeRaw, so changing this flag, LatitudeDegrees or
		/// LatitudeMinutes alone leaves the byte block unchanged.
		/// </summary>
		public bool LatitudeNorth { get; set; } = true;

		public bool LongitudeEast { get; set; } = true;

		/// <summary>
		/// Builds a version-2 template for GetByteArray. The date comes from the current UTC day,
		/// while the time fields and CaptureString keep their defaults. Both binnings are 1, and
		/// the raw unused byte arrays are filled with 0xFF so they have the lengths GetByteArray
		/// copies. IsValid stays false here.
		/// </summary>
		public LanvenoProFrameMetadata() {
			MagicNumber = MAGIC_NUMBER;
      MetadataLength = META_DATA_LENGTH_VERSION_2;
      MetadataVersion = META_DATA_VERSION_2;

      // "We do not send temperature setpoint, cooler drive or capture date,
      // wll set these from the original attributes outside by the user"

      var now = DateTime.UtcNow;
      // These date properties feed only the version-1 packed date and the text dump. The version-2
      // block takes its timestamp from CaptureString, which is still empty at this point.
      CaptureYear = now.Year;
      CaptureMonth = now.Month;
      CaptureDay = now.Day;

      HorizontalBinning = 1;
      VerticalBinning = 1;
      // False leaves bit 0x08 set in the inverted test byte that GetByteArray writes.
      IsSoftwareBinning = false;
      // Two bytes, so the version 1 and 2 branches of GetByteArray can copy
      // UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE bytes from it.
      UnusedBytesAfterFPGATemperature = new byte[UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE];
      for (var i = 0; i < UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE; ++i) {
        UnusedBytesAfterFPGATemperature[i] = 0xff;
      }
      TemperatureSetPoint = 0;
      CoolerDutyCycle = 0;
      // 25 bytes matches the version-2 tail. GetByteArray copies the whole array, so its length
      // decides how many tail bytes are filled.
      UnusedBytesAfterLongitude = new byte[UNUSED_BYTES_AFTER_LONGITUDE_SIZE];
			for (var i = 0; i < UNUSED_BYTES_AFTER_LONGITUDE_SIZE; ++i) {
				UnusedBytesAfterLongitude[i] = 0xff; // oddly, this was the previous behaviour without intitialization
			}
    }

		#region Constructor for Metadata extraction
		/// <summary>
		/// Parses a raw block. captureDatetime is the fallback clock: version 1 takes its date from
		/// it, and every version uses it when the camera's date or timestamp is unusable.
		/// </summary>
		public LanvenoProFrameMetadata(FPRODEVICETYPE deviceType, byte[] buffer, DateTime captureDatetime) {
			_deviceType = deviceType;

			// The buffer is too short for any layout. Only MagicNumber and the two gains are
			// reset, MetadataVersion stays 0 and IsValid stays false, so ToString reports the
			// block as invalid.
			if (buffer.Length < META_DATA_LENGTH_VERSION_1 /*Length for version_1 Metadata, which is the minimum*/) {
				MagicNumber = 0;
				LowGain = 0;
				HighGain = 0;
				return;
			}

			// Each read call below takes the next field in order, so the sequence of calls in the
			// parsers is itself the byte layout.
			var metadata = new MetaData(buffer);

			// Read as a signed 4-byte value into a long, so a word with its top bit set becomes
			// negative and fails the IsValid test below.
			MagicNumber = metadata.ToInt32(0, MAGIC_NUMBER_SIZE);
			MetadataLength = metadata.ToUInt16(0, METADATA_LENGTH_SIZE);
			MetadataVersion = metadata.ToUInt16(0, METADATA_VERSION_SIZE);

			// Versions 1 and 2 get their own parser. Every other value, including 0 and anything
			// above 3, is parsed with the version-3 layout.
			if (MetadataVersion == META_DATA_VERSION_1) {
        ParseMetadataVersion1(metadata, captureDatetime);
			} else if (MetadataVersion == META_DATA_VERSION_2) {
        ParseMetadataVersion2(metadata, captureDatetime);
      } else {
        ParseMetadataVersion3(metadata, captureDatetime);
      }

      // Validity only requires a positive magic number. Neither its equality with MAGIC_NUMBER nor
      // MetadataLength is checked.
      IsValid = MagicNumber > 0;
		}

    /// <summary>
    /// Uses the current UTC time as the fallback clock.
    /// </summary>
    public LanvenoProFrameMetadata(FPRODEVICETYPE deviceType, byte[] metadata) : this(deviceType, metadata, DateTime.UtcNow) { }
    #endregion Constructor for Metadata extraction


    /// <summary>
    /// Reads the 156-byte version-1 layout. Model and serial are filtered with _regex1. When the
    /// packed date's year is before 2018, the date is rewritten in the buffer, but the date
    /// properties end up taken from captureDatetime in either case. The 5-byte time of day is kept
    /// as read.
    /// </summary>
    private void ParseMetadataVersion1(MetaData metadata, DateTime captureDatetime) {
      CameraModel = metadata.GetString(CAMERA_MODEL_SIZE, _regex1);
      CameraSerialNumber = metadata.GetString(CAMERA_SERIAL_NUMBER_SIZE, _regex1);

      #region Parse CAPTURE_TIME_YEAR_MONTH

      // Position of the packed date, kept so FixDateAndTime can rewrite the two date bytes and the
      // five time bytes that follow it.
      var index = metadata.CurrentIndex;
      var dataValue = metadata.ToByte();
      // The year offset sits in the upper 7 bits of the first date byte: 0x30 shifted right by one
      // is 24, so the year is 2024.
      CaptureYear = (dataValue >> 1) + 2000;
      // The second date byte and the time field are read after this rewrite.
      if (CaptureYear < 2018) {
        // this is a corrupt time, so we're going to fix it with the current UTC time and overwrite the bytes
        FixDateAndTime(metadata.Data, index, captureDatetime);
        CaptureYear = (metadata.Data[index] >> 1) + 2000;
      }
      var data2Value = metadata.ToByte();
      // Month bit 3 is the low bit of the first byte, and bits 2 to 0 are the top three bits of
      // the second. The day is the low five bits. Bytes 0x30 0x6F give month 0 + 3 = 3 and day 15.
      CaptureMonth = ((dataValue & 0x01) << 3) + (data2Value >> 5);
      CaptureDay = data2Value & 0x1f;

      // We don't need the camera's date anymore - it had been fixed above if
      // possible. We can still ready the month, day, time etc if we need it.
      CaptureYear = captureDatetime.Year;
      CaptureMonth = captureDatetime.Month;
      CaptureDay = captureDatetime.Day;

      // A count of 100-ns ticks since midnight, kept as read. PrintBlock1 and GetCaptureTime
      // divide it by 10,000 to get milliseconds.
      CaptureTime = metadata.ToInt64(CAPTURE_TIME_SIZE - 2, CAPTURE_TIME_SIZE);

      #endregion Parse CAPTURE_TIME_YEAR_MONTH

      SensorPixelBitDepth = metadata.ToByte();

      #region Parse DATA_PIXEL_BIT_DEPTH_ZERO_POINT

      dataValue = metadata.ToByte();
      // The low nibble stores the depth minus one and the high nibble the zero point. 0x2B gives a
      // 12-bit depth and zero point 2, and GetByteArray packs them back the same way.
      DataPixelBitDepth = (dataValue & 0x0F) + 1;
      DataZeroPoint = (dataValue & 0xF0) >> 4;
      #endregion Parse DATA_PIXEL_BIT_DEPTH_ZERO_POINT

      HorizontalPixels = metadata.ToUInt16(0, HORIZONTAL_PIXELS_SIZE);
      VerticalPixels = metadata.ToUInt16(0, VERTICAL_PIXELS_SIZE);

      ExposureTime = metadata.ToInt32(0, EXPOSURE_TIME_SIZE);

      // Signed 16-bit reads. GetByteArray masks them with 0xFFFF before storing, so negative
      // temperatures pass its unsigned conversion.
      SensorColdTemp = metadata.ToInt16(0, SENSOR_BASE_TEMP_SIZE);
      SensorTemp = metadata.ToInt16(0, SENSOR_TEMP_SIZE);

      // Three one-byte gains in the order global, low, high; the same order is written back.
      GlobalGain = metadata.ToByte();
      LowGain = metadata.ToByte();
      HighGain = metadata.ToByte();

      PostDummyPixelsPerRow = metadata.ToByte();
      PreDummyPixelsPerRow = metadata.ToByte();

      // Shared with versions 2 and 3; consumes exactly one byte.
      ParseControlBlock(metadata);

      HorizontalBinning = metadata.ToByte();
      VerticalBinning = metadata.ToByte();

      // A 3-byte signed value. GetByteArray writes it as a shifted 4-byte value and steps back one
      // byte, so only the three value bytes remain.
      BlackLevelAdjust = metadata.ToInt32(1, BLACK_LEVEL_ADJUST_SIZE);
      BlackLevelSun = metadata.ToInt16(0, BLACK_LEVEL_SUN_SIZE);

      // Delays are decoded by Int16ToIntWithSignCheck; on writing, negative delays become their
      // magnitude plus 0x80.
      ShutterOpenDelay = metadata.Int16ToIntWithSignCheck(SHUTTER_OPEN_DELAY_SIZE);
      ShutterCloseDelay = metadata.Int16ToIntWithSignCheck(SHUTTER_CLOSE_DELAY_SIZE);

      IlluminationStartDelay = metadata.Int16ToIntWithSignCheck(ILLUMINATION_START_DELAY_SIZE);
      IlluminationStopDelay = metadata.Int16ToIntWithSignCheck(ILLUMINATION_STOP_DELAY_SIZE);

      // The tracking rectangle, image rectangle, frames per image frame, frame number and starting
      // exposure row are 2-byte fields, read in exactly the order GetByteArray writes them.
      TrackingStartRow = metadata.ToUInt16(0,TRACKING_START_ROW_SIZE);
      TrackingStartColumn = metadata.ToUInt16(0, TRACKING_START_COLUMN_SIZE);
      TrackingStopRow = metadata.ToUInt16(0, TRACKING_STOP_ROW_SIZE);
      TrackingStopColumn = metadata.ToUInt16(0, TRACKING_STOP_COLUMN_SIZE);
      ImageStartRow = metadata.ToUInt16(0, IMAGE_START_ROW_SIZE);
      ImageStartColumn = metadata.ToUInt16(0, IMAGE_START_COLUMN_SIZE);
      ImageStopRow = metadata.ToUInt16(0, IMAGE_STOP_ROW_SIZE);
      ImageStopColumn = metadata.ToUInt16(0, IMAGE_STOP_COLUMN_SIZE);
      TrackingFramesPerImageFrame = metadata.ToUInt16(0, TRACKING_FRAMES_PER_IMAGE_FRAME_SIZE);

      FrameNumber = metadata.ToUInt16(0, FRAME_NUMBER_SIZE);

      StartingExposureRow = metadata.ToUInt16(0, STARTING_EXPOSURE_ROW_SIZE);

      #region Parse Pre/Post dummy rows

      //  PreDummyRows                   157                 3        (12 bits)
      //  PostDummyRows_LSBS             159                 3        (12 bits)      


      var dummyRows = metadata.ToBytes(PRE_DUMMY_ROWS_SIZE);

      // After CheckEndian the three bytes are unpacked as follows. Byte 0 is pre bits 7..0, the
      // low nibble of byte 1 is pre bits 11..8, its high nibble is post bits 3..0, and byte 2 is
      // post bits 11..4. Bytes 0x23 0x61 0x45 give 0x123 (291) pre rows and 0x456 (1110) post
      // rows.
      MetaData.CheckEndian(dummyRows, PRE_DUMMY_ROWS_SIZE);
      var part1 = dummyRows[1] & 0x0f;
      PreDummyRows = part1 << 8 | dummyRows[0];

      var part2 = dummyRows[2] << 4;
      var part3 = (dummyRows[1] & 0xF0) >> 4;
      PostDummyRows = part2 | part3;

      #endregion Parse Pre/Post dummy rows

      NumberOfDataChannels = metadata.ToByte();

      // Version 1 takes only the back-side flag from this byte. GPSLocked is forced false, and the
      // quadrant flags are not set, so they stay false.
      ControlBlock2 = metadata.ToByte();

      BackSideIlluminated = (ControlBlock2 & BACK_SIDE_ILLUMINATED_MASK) > 0;
      GPSLocked = false;

      BaseTemperature = metadata.ToUInt16(0, BASE_TEMPERATURE_SIZE);
      FPGATemperature = metadata.ToUInt16(0, FPGA_TEMPERATURE_SIZE);

      // Kept raw so GetByteArray can write the two bytes back unchanged for versions 1 and 2.
      UnusedBytesAfterFPGATemperature = metadata.ToBytes(UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE);

      // Each test flag is true when its bit is clear. 0xAF has bits 0x40 and 0x10 clear, so
      // IsStackedFrame and IsMergedFrame are true and the other three are false.
      ControlBlockTest = metadata.ToByte();
      UseShiftedAveraging = (ControlBlockTest & TEST_USE_SHIFTED_AVERAGING_MASK) == 0;
      IsStackedFrame = (ControlBlockTest & TEST_IS_STACKED_FRAME_MASK) == 0;
      IsHighFrame = (ControlBlockTest & TEST_IS_HIGH_FRAME_MASK) == 0;
      IsMergedFrame = (ControlBlockTest & TEST_IS_MERGED_FRAME_MASK) == 0;
      IsSoftwareBinning = (ControlBlockTest & TEST_IS_SOFTWARE_BINNING_MASK) == 0;

      TestLowGainAbsolute = metadata.ToUInt16(0, TEST_LOW_GAIN_ABSOLUTE_SIZE);
      TestHighGainAbsolute = metadata.ToUInt16(0, TEST_HIGH_GAIN_ABSOLUTE_SIZE);

      // In version 1 the firmware word is the last field, at offsets 152 to 155.
      FirmwareVersion = metadata.ToUInt32(0, FIRMWARE_VERSION_SIZE);
    }

    /// <summary>
    /// Decodes the first control byte into eight flags, each true when its bit is set. 0x84 sets
    /// DeadPixelCorrection and HorizontalScanDirectionInvert and clears the rest.
    /// </summary>
    private void ParseControlBlock(MetaData metadata) {
      ControlBlock = metadata.ToByte();

      DeadPixelCorrection = (ControlBlock & DEAD_PIXEL_CORRECTION_MASK) > 0;                      //    Image has already dead pixel corrected
      PixelOrderedImage = (ControlBlock & PIXEL_ORDERED_IMAGE_MASK) > 0;                        //    Pixel ordered image
      HDRMode = (ControlBlock & HDR_MODE) > 0;                                  //    HDR mode.  Used with old HDR code
      LowNoise = (ControlBlock & LOW_NOISE_MASK) > 0;                              //    LN Mode (low noise - old formaula)
      LowDarkCurrent = (ControlBlock & LOW_DARK_CURRENT_MASK) > 0;                        //    LD Mode (Low Dark Current)
      HorizontalScanDirectionInvert = (ControlBlock & HORIZONTAL_SCAN_DIRECTION_INVERT_MASK) > 0;   //    Invert of normal polarity
      VerticalScanDirectionInvert = (ControlBlock & VERTICAL_SCAN_DIRECTION_INVERT_MASK) > 0;     //    Invert of normal polarity
      NonRowAlignedImage = (ControlBlock & NON_ROW_ALLIGNED_IMAGE_MASK) > 0;                       //    Fowler matrix extracted image - Non-row aligned image. All image pixels arranged in one row.
    }

    /// <summary>
    /// Reads the 246-byte version-2 layout. Firmware, set point and cooler duty take the 7 bytes
    /// where version 1 keeps its packed date and time, and the sensor block matches version 1. The
    /// capture date comes from the 30-byte timestamp text instead of a packed field.
    /// </summary>
    private void ParseMetadataVersion2(MetaData metadata, DateTime captureDatetime) {
      CameraModel = metadata.GetString(CAMERA_MODEL_SIZE, _regex2);
      CameraSerialNumber = metadata.GetString(CAMERA_SERIAL_NUMBER_SIZE, _regex2);

      FirmwareVersion = metadata.ToUInt32(0, FIRMWARE_VERSION_SIZE);
      TemperatureSetPoint = metadata.ToInt16(0, TEMPERATURE_SET_POINT_SIZE);
      CoolerDutyCycle = metadata.ToByte();

      SensorPixelBitDepth = metadata.ToByte();

      #region Parse DATA_PIXEL_BIT_DEPTH_ZERO_POINT

      var dataValue = metadata.ToByte();
      DataPixelBitDepth = (dataValue & 0x0F) + 1;
      DataZeroPoint = (dataValue & 0xF0) >> 4;
      #endregion Parse DATA_PIXEL_BIT_DEPTH_ZERO_POINT

      HorizontalPixels = metadata.ToUInt16(0, HORIZONTAL_PIXELS_SIZE);
      VerticalPixels = metadata.ToUInt16(0, VERTICAL_PIXELS_SIZE);

      ExposureTime = metadata.ToInt32(0, EXPOSURE_TIME_SIZE);

      SensorColdTemp = metadata.ToInt16(0, SENSOR_BASE_TEMP_SIZE);
      SensorTemp = metadata.ToInt16(0, SENSOR_TEMP_SIZE);

      GlobalGain = metadata.ToByte();
      LowGain = metadata.ToByte();
      HighGain = metadata.ToByte();

      PostDummyPixelsPerRow = metadata.ToByte();
      PreDummyPixelsPerRow = metadata.ToByte();

      ParseControlBlock(metadata);

      HorizontalBinning = metadata.ToByte();
      VerticalBinning = metadata.ToByte();

      BlackLevelAdjust = metadata.ToInt32(1, BLACK_LEVEL_ADJUST_SIZE);
      BlackLevelSun = metadata.ToInt16(0, BLACK_LEVEL_SUN_SIZE);

      ShutterOpenDelay = metadata.Int16ToIntWithSignCheck(SHUTTER_OPEN_DELAY_SIZE);
      ShutterCloseDelay = metadata.Int16ToIntWithSignCheck(SHUTTER_CLOSE_DELAY_SIZE);

      IlluminationStartDelay = metadata.Int16ToIntWithSignCheck(ILLUMINATION_START_DELAY_SIZE);
      IlluminationStopDelay = metadata.Int16ToIntWithSignCheck(ILLUMINATION_STOP_DELAY_SIZE);

      TrackingStartRow = metadata.ToUInt16(0, TRACKING_START_ROW_SIZE);
      TrackingStartColumn = metadata.ToUInt16(0, TRACKING_START_COLUMN_SIZE);
      TrackingStopRow = metadata.ToUInt16(0, TRACKING_STOP_ROW_SIZE);
      TrackingStopColumn = metadata.ToUInt16(0, TRACKING_STOP_COLUMN_SIZE);
      ImageStartRow = metadata.ToUInt16(0, IMAGE_START_ROW_SIZE);
      ImageStartColumn = metadata.ToUInt16(0, IMAGE_START_COLUMN_SIZE);
      ImageStopRow = metadata.ToUInt16(0, IMAGE_STOP_ROW_SIZE);
      ImageStopColumn = metadata.ToUInt16(0, IMAGE_STOP_COLUMN_SIZE);
      TrackingFramesPerImageFrame = metadata.ToUInt16(0, TRACKING_FRAMES_PER_IMAGE_FRAME_SIZE);

      FrameNumber = metadata.ToUInt16(0, FRAME_NUMBER_SIZE);

      StartingExposureRow = metadata.ToUInt16(0, STARTING_EXPOSURE_ROW_SIZE);

      #region Parse Pre/Post dummy rows

      //  PreDummyRows                   157                 3        (12 bits)
      //  PostDummyRows_LSBS             159                 3        (12 bits)      


      var dummyRows = metadata.ToBytes(PRE_DUMMY_ROWS_SIZE);
      
      MetaData.CheckEndian(dummyRows, PRE_DUMMY_ROWS_SIZE);
      var part1 = dummyRows[1] & 0x0f;
      PreDummyRows = part1 << 8 | dummyRows[0];

      var part2 = dummyRows[2] << 4;
      var part3 = (dummyRows[1] & 0xF0) >> 4;
      PostDummyRows = part2 | part3;

      #endregion Parse Pre/Post dummy rows

      NumberOfDataChannels = metadata.ToByte();

      ControlBlock2 = metadata.ToByte();

      BackSideIlluminated = (ControlBlock2 & BACK_SIDE_ILLUMINATED_MASK) > 0;
      // Unlike version 1, the GPS bit is read here. It decides below whether ParseTimestamp trusts
      // the timestamp text.
      GPSLocked = (ControlBlock2 & GPS_LOCKED_MASK) > 0;

      BaseTemperature = metadata.ToUInt16(0, BASE_TEMPERATURE_SIZE);
      FPGATemperature = metadata.ToUInt16(0, FPGA_TEMPERATURE_SIZE);

      UnusedBytesAfterFPGATemperature = metadata.ToBytes(UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE);

      ControlBlockTest = metadata.ToByte();
      UseShiftedAveraging = (ControlBlockTest & TEST_USE_SHIFTED_AVERAGING_MASK) == 0;
      IsStackedFrame = (ControlBlockTest & TEST_IS_STACKED_FRAME_MASK) == 0;
      IsHighFrame = (ControlBlockTest & TEST_IS_HIGH_FRAME_MASK) == 0;
      IsMergedFrame = (ControlBlockTest & TEST_IS_MERGED_FRAME_MASK) == 0;
      IsSoftwareBinning = (ControlBlockTest & TEST_IS_SOFTWARE_BINNING_MASK) == 0;

      TestLowGainAbsolute = metadata.ToUInt16(0, TEST_LOW_GAIN_ABSOLUTE_SIZE);
      TestHighGainAbsolute = metadata.ToUInt16(0, TEST_HIGH_GAIN_ABSOLUTE_SIZE);

			#region Test for Version 2

			// Start of the timestamp field, kept so the final timestamp text can be written back
			// over it.
			var index = metadata.CurrentIndex;

			CaptureString = metadata.GetString(TIMESTAMP_SIZE, _regex2);

			// May replace CaptureString with text built from captureDatetime, and sets the capture
			// date and time properties. Its return value is not used here.
			ParseTimestamp(GPSLocked, ref CaptureString, captureDatetime);

			// Writes the final text back into metadata.Data at the field start. Only
			// CaptureString.Length bytes are written; the rest of the 30-byte field keeps what was
			// read.
			Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metadata.Data, index, CaptureString.Length);

			// The raw word is kept because GetByteArray writes LatitudeRaw itself; the hemisphere,
			// degrees and minutes are derived from it for display.
			LatitudeRaw = metadata.ToUInt32(0, LATITUDE_SIZE);// result of this is good in hex

			// A raw magnitude of 17,241,300 with the flag set gives north, 28 degrees and 44.13
			// minutes.
			var (north, latitudeDegrees, latitudeMinutes) = ParseDirection(LatitudeRaw);

			LatitudeNorth = north;
			LatitudeDegrees = latitudeDegrees;
			LatitudeMinutes = latitudeMinutes;

			LongitudeRaw = metadata.ToUInt32(0, LONGITUDE_SIZE);
			(LongitudeEast, LongitudeDegrees, LongitudeMinutes) = ParseDirection(LongitudeRaw);

			// Each version string is filled with a fallback when its field is empty, and the
			// fallback is also written into the buffer.
			LanvenoPilotVersion = GetLanvenoPilotVersion(metadata);

      LibLanvenoProVersion = GetLibLanvenoProVersion(metadata);
			HorizontalPixelSize = metadata.ToByte();
      VerticalPixelSize = metadata.ToByte();

      // Read with the same widths as BlackLevelAdjust and BlackLevelSun. GetByteArray writes them
      // back with the same shift-and-step-back pattern.
      BlackLevelAdjustHigh = metadata.ToInt32(1, BLACK_LEVEL_ADJUST_HIGH_SIZE);
			BlackLevelSunHigh = metadata.ToInt16(1, BLACK_LEVEL_SUN_HIGH_SIZE);

      #endregion Test for Version 2

      // The 25-byte version-2 tail is kept raw; GetByteArray copies it back to fill the block to
      // 246 bytes.
      UnusedBytesAfterLongitude = metadata.ToBytes(UNUSED_BYTES_AFTER_LONGITUDE_SIZE);
    }

    private static string GetLanvenoPilotVersion(MetaData metadata) {
      var index = metadata.CurrentIndex;
      var flipilotVersion = metadata.GetString(FLIPILOT_VERSION_SIZE, _regex2); //12 byte flipilot version

			if (string.IsNullOrEmpty(flipilotVersion)) {
				flipilotVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				flipilotVersion = flipilotVersion.Substring(0, Math.Min(flipilotVersion.Length, FLIPILOT_VERSION_SIZE));
				Array.Copy(Encoding.ASCII.GetBytes(flipilotVersion), 0, metadata.Data, index, flipilotVersion.Length);
			}

			return flipilotVersion;
		}

		/// <summary>
		/// Same pattern as GetLanvenoPilotVersion with a different fallback. The field becomes
		/// unknown, or the text from WrapperPro.GetLibVersion cut to 12 characters when that call
		/// returns 0.
		/// </summary>
		private static string GetLibLanvenoProVersion(MetaData metadata) {
			var index = metadata.CurrentIndex;
			var libfliProfrontVersion = metadata.GetString(LIB_LANVENO_PRO_VERSION_SIZE, _regex2); //12 byte library version

			if (string.IsNullOrEmpty(libfliProfrontVersion)) {
				libfliProfrontVersion = "unknown";

				if (WrapperPro.GetLibVersion(out var libVersion) == 0) {
					libfliProfrontVersion = libVersion.Substring(0, Math.Min(libVersion.Length, LIB_LANVENO_PRO_VERSION_SIZE));
				}

				Array.Copy(Encoding.ASCII.GetBytes(libfliProfrontVersion), 0, metadata.Data, index, libfliProfrontVersion.Length);
			}

			return libfliProfrontVersion;
		}

		/// <summary>
		/// Reads the 384-byte version-3 layout. It follows version 2, except that binning is two
		/// 2-byte fields, control block 2 also carries quadrant bits, and the tail is 163 bytes.
		/// The two bytes after the FPGA temperature are read as vertical binning, so
		/// UnusedBytesAfterFPGATemperature stays null after a version-3 parse.
		/// </summary>
		private void ParseMetadataVersion3(MetaData metadata, DateTime captureDatetime) {
      CameraModel = metadata.GetString(CAMERA_MODEL_SIZE, _regex2);
      CameraSerialNumber = metadata.GetString(CAMERA_SERIAL_NUMBER_SIZE, _regex2);

      FirmwareVersion = metadata.ToUInt32(0, FIRMWARE_VERSION_SIZE);
      TemperatureSetPoint = metadata.ToInt16(0, TEMPERATURE_SET_POINT_SIZE);
      CoolerDutyCycle = metadata.ToByte();

      SensorPixelBitDepth = metadata.ToByte();

      #region Parse DATA_PIXEL_BIT_DEPTH_ZERO_POINT

      var dataValue = metadata.ToByte();
      DataPixelBitDepth = (dataValue & 0x0F) + 1;
      DataZeroPoint = (dataValue & 0xF0) >> 4;
      #endregion Parse DATA_PIXEL_BIT_DEPTH_ZERO_POINT

      HorizontalPixels = metadata.ToUInt16(0, HORIZONTAL_PIXELS_SIZE);
      VerticalPixels = metadata.ToUInt16(0, VERTICAL_PIXELS_SIZE);

      ExposureTime = metadata.ToInt32(0, EXPOSURE_TIME_SIZE);

      SensorColdTemp = metadata.ToInt16(0, SENSOR_BASE_TEMP_SIZE);
      SensorTemp = metadata.ToInt16(0, SENSOR_TEMP_SIZE);

      GlobalGain = metadata.ToByte();
      LowGain = metadata.ToByte();
      HighGain = metadata.ToByte();

      PostDummyPixelsPerRow = metadata.ToByte();
      PreDummyPixelsPerRow = metadata.ToByte();

      ParseControlBlock(metadata);

      // One 2-byte field at the position where versions 1 and 2 keep the horizontal and vertical
      // bytes. The check after vertical binning splits it when it holds both values.
      HorizontalBinning = metadata.ToInt16(0, HORIZONTAL_BINNING_V3_SIZE);
      BlackLevelAdjust = metadata.ToInt32(1, BLACK_LEVEL_ADJUST_SIZE);
      BlackLevelSun = metadata.ToInt16(0, BLACK_LEVEL_SUN_SIZE);

      ShutterOpenDelay = metadata.Int16ToIntWithSignCheck(SHUTTER_OPEN_DELAY_SIZE);
      ShutterCloseDelay = metadata.Int16ToIntWithSignCheck(SHUTTER_CLOSE_DELAY_SIZE);

      IlluminationStartDelay = metadata.Int16ToIntWithSignCheck(ILLUMINATION_START_DELAY_SIZE);
      IlluminationStopDelay = metadata.Int16ToIntWithSignCheck(ILLUMINATION_STOP_DELAY_SIZE);

      TrackingStartRow = metadata.ToUInt16(0, TRACKING_START_ROW_SIZE);
      TrackingStartColumn = metadata.ToUInt16(0, TRACKING_START_COLUMN_SIZE);
      TrackingStopRow = metadata.ToUInt16(0, TRACKING_STOP_ROW_SIZE);
      TrackingStopColumn = metadata.ToUInt16(0, TRACKING_STOP_COLUMN_SIZE);
      ImageStartRow = metadata.ToUInt16(0, IMAGE_START_ROW_SIZE);
      ImageStartColumn = metadata.ToUInt16(0, IMAGE_START_COLUMN_SIZE);
      ImageStopRow = metadata.ToUInt16(0, IMAGE_STOP_ROW_SIZE);
      ImageStopColumn = metadata.ToUInt16(0, IMAGE_STOP_COLUMN_SIZE);
      TrackingFramesPerImageFrame = metadata.ToUInt16(0, TRACKING_FRAMES_PER_IMAGE_FRAME_SIZE);

      FrameNumber = metadata.ToUInt16(0, FRAME_NUMBER_SIZE);

      StartingExposureRow = metadata.ToUInt16(0, STARTING_EXPOSURE_ROW_SIZE);

      #region Parse Pre/Post dummy rows

      //  PreDummyRows                   157                 3        (12 bits)
      //  PostDummyRows_LSBS             159                 3        (12 bits)      


      var dummyRows = metadata.ToBytes(PRE_DUMMY_ROWS_SIZE);

      MetaData.CheckEndian(dummyRows, PRE_DUMMY_ROWS_SIZE);
      var part1 = dummyRows[1] & 0x0f;
      PreDummyRows = part1 << 8 | dummyRows[0];

      var part2 = dummyRows[2] << 4;
      var part3 = (dummyRows[1] & 0xF0) >> 4;
      PostDummyRows = part2 | part3;

      #endregion Parse Pre/Post dummy rows

      NumberOfDataChannels = metadata.ToByte();

      ControlBlock2 = metadata.ToByte();

      BackSideIlluminated = (ControlBlock2 & BACK_SIDE_ILLUMINATED_MASK) > 0;
      GPSLocked = (ControlBlock2 & GPS_LOCKED_MASK) > 0;

      // quadrants
      QuadrantUpperLeft = (ControlBlock2 & QUADRANT_UPPER_LEFT_ON_MASK) > 0;
      QuadrantUpperRight = (ControlBlock2 & QUADRANT_UPPER_RIGHT_ON_MASK) > 0;
      QuadrantLowerLeft = (ControlBlock2 & QUADRANT_LOWER_LEFT_ON_MASK) > 0;
      QuadrantLowerRight = (ControlBlock2 & QUADRANT_LOWER_RIGHT_ON_MASK) > 0;
      // No quadrant bit set means all four quadrants. A byte of 0x83 is what GetControlBlock2Byte
      // writes for a back-side-illuminated, unlocked frame with every quadrant flag false; it
      // reads back here as all quadrants true.
      if (!QuadrantUpperLeft && !QuadrantUpperRight && !QuadrantLowerLeft && !QuadrantLowerRight) {
        QuadrantUpperLeft = true;
        QuadrantUpperRight = true;
        QuadrantLowerLeft = true;
        QuadrantLowerRight = true;
      }


      BaseTemperature = metadata.ToUInt16(0, BASE_TEMPERATURE_SIZE);
      FPGATemperature = metadata.ToUInt16(0, FPGA_TEMPERATURE_SIZE);

      // Vertical binning sits in the two bytes that versions 1 and 2 treat as unused.
      VerticalBinning = metadata.ToInt16(0, VERTICAL_BINNING_V3_SIZE);
      // When vertical binning is 0 or less and horizontal is 256 or more, the horizontal field is
      // taken to hold the two one-byte values of the older layout: the high byte is horizontal and
      // the low byte vertical. 0x0203 (515) becomes horizontal 2 and vertical 3.
      if (VerticalBinning <= 0 && HorizontalBinning >= 256) {
        VerticalBinning = HorizontalBinning & 0xFF;
        HorizontalBinning >>= 8;
      }


      // Same inverted test flags as in the other layouts: a clear bit means true.
      ControlBlockTest = metadata.ToByte();
      UseShiftedAveraging = (ControlBlockTest & TEST_USE_SHIFTED_AVERAGING_MASK) == 0;
      IsStackedFrame = (ControlBlockTest & TEST_IS_STACKED_FRAME_MASK) == 0;
      IsHighFrame = (ControlBlockTest & TEST_IS_HIGH_FRAME_MASK) == 0;
      IsMergedFrame = (ControlBlockTest & TEST_IS_MERGED_FRAME_MASK) == 0;
      IsSoftwareBinning = (ControlBlockTest & TEST_IS_SOFTWARE_BINNING_MASK) == 0;

      TestLowGainAbsolute = metadata.ToUInt16(0, TEST_LOW_GAIN_ABSOLUTE_SIZE);
      TestHighGainAbsolute = metadata.ToUInt16(0, TEST_HIGH_GAIN_ABSOLUTE_SIZE);

			#region Test for Version 3

			// Start of the timestamp field, as in version 2, so the final text can be copied back
			// over it.
			var index = metadata.CurrentIndex;

			CaptureString = metadata.GetString(TIMESTAMP_SIZE, _regex2);

			ParseTimestamp(GPSLocked, ref CaptureString, captureDatetime);

			Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metadata.Data, index, CaptureString.Length);

			LatitudeRaw = metadata.ToUInt32(0, LATITUDE_SIZE);// result of this is good in hex

			var (north, latitudeDegrees, latitudeMinutes) = ParseDirection(LatitudeRaw);

			LatitudeNorth = north;
			LatitudeDegrees = latitudeDegrees;
			LatitudeMinutes = latitudeMinutes;

			LongitudeRaw = metadata.ToUInt32(0, LONGITUDE_SIZE);
			(LongitudeEast, LongitudeDegrees, LongitudeMinutes) = ParseDirection(LongitudeRaw);

			LanvenoPilotVersion = GetLanvenoPilotVersion(metadata);

			LibLanvenoProVersion = GetLibLanvenoProVersion(metadata);
      HorizontalPixelSize = metadata.ToByte();
      VerticalPixelSize = metadata.ToByte();

      BlackLevelAdjustHigh = metadata.ToInt32(1, BLACK_LEVEL_ADJUST_HIGH_SIZE);
      BlackLevelSunHigh = metadata.ToInt16(1, BLACK_LEVEL_SUN_HIGH_SIZE);

      #endregion Test for Version 3

      // The 163-byte tail brings the layout to 384 bytes.
      UnusedBytesAfterLongitude = metadata.ToBytes(UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_3);
    }

    /// <summary>
    /// Returns signed decimal degrees: the magnitude divided by 600,000, negated when the flag bit
    /// is clear. Raw 0x810714D4 gives +28.7355 and 0x010714D4 gives -28.7355.
    /// </summary>
    public static double CreateDirection(uint rawData) {
      var degrees = (rawData & DIRECTION_DEGREES_MASK) / (double)DIRECTION_DEGREES_DIVISOR;
      if ((rawData & DIRECTION_FLAG_MASK) == 0) {
        degrees *= -1;
      }
      return degrees;
    }


    /// <summary>
    /// If the date is before 2018 it's always because the camera doesn't have any time data and
    /// it has been set to 1/1/2000 or similar, or in corrupted, so this fixes it
    /// </summary>
    /// <param name="metadata"></param>
    /// <param name="currentIndex"></param>
    /// <param name="captureDatetime"></param>
    private static void FixDateAndTime(byte[] metadata, int currentIndex, DateTime captureDatetime) {
      // Packs the date as 7 bits of year offset, 4 of month and 5 of day. 15 March 2024 is (24 <<
      // 9) + (3 << 5) + 15 = 12,399 = 0x306F.
      var daycount = (ushort)(((ushort)(captureDatetime.Year - 2000) << 9) + (captureDatetime.Month << 5) + captureDatetime.Day);
      var b = BitConverter.GetBytes(daycount);
      // On a little-endian host b[1] is the high byte, so the packed date is written high byte
      // first, the order in which the version-1 parser unpacks it.
      metadata[currentIndex] = b[1];
      currentIndex++;
      metadata[currentIndex] = b[0];
      currentIndex++;

      // time of day includes milliseconds AND 100-ns (ie .0321740 for example)
      b = BitConverter.GetBytes((ulong)(captureDatetime.Hour * MILLISECS_PER_HOUR + captureDatetime.Minute * MILLISECS_PER_MIN + captureDatetime.Second * MILLISECS_PER_SEC + captureDatetime.Millisecond) * 10000);
      // Reversing puts the most significant byte first on a little-endian host, and copying from
      // index 3 keeps the low five bytes. 13:30:15.250 is 48,615,250 ms, or 486,152,500,000 ticks,
      // which fits in those five bytes.
      Array.Reverse(b);
      Array.Copy(b, 3, metadata, currentIndex, 5);
    }

    /// <summary>
    /// Splits a raw position word into hemisphere flag, whole degrees and decimal minutes; it
    /// serves longitude as well despite the latitude names. A magnitude of 17,241,300 is 28.7355
    /// degrees, giving 28 degrees and 0.7355 × 60 = 44.13 minutes.
    /// </summary>
    public static (bool north, int latitudeDegrees, double latitudeMinutes) ParseDirection(uint reading) {
      var n = (reading & DIRECTION_FLAG_MASK) == DIRECTION_FLAG_MASK;
      var d = (int)((reading & DIRECTION_DEGREES_MASK) / DIRECTION_DEGREES_DIVISOR);
      var m = (((reading & DIRECTION_DEGREES_MASK) / (double)DIRECTION_DEGREES_DIVISOR) - d) * 60;
      return (n, d, m);
    }

    /// <summary>
    /// Sets the capture date and time properties from the timestamp text or from captureDatetime,
    /// and may replace timeString. Returns true when the fallback clock was used.
    /// </summary>
    public bool ParseTimestamp(bool gpsLocked, ref string timeString, DateTime captureDatetime) {
      var invalidTime = true;
      // time comes in one of these forms:
      // 2021-05-01T13:30:13.023456789 (if gps locked)
      // 2021-05-01T15:53:42.023 NOGPS
      // 2021-05-01T15:53:42.023 ERROR (NOGPS/ERROR are the clock states, as enumerated in DeviceCommand.cs)

			var noGPSString = gpsLocked ? " ERROR" : " NOGPS";

			// Unlocked frames, and text too short to hold six fraction digits, are rebuilt from
			// captureDatetime. The suffix is NOGPS for unlocked frames and ERROR for locked frames
			// whose text is unusable.
			if (!gpsLocked || timeString.Length < 26) {
				timeString = GetTimeString(captureDatetime, noGPSString);
        // GetTimeString leaves milliseconds in CaptureNanoseconds; scaling by 1,000,000 turns 250
        // ms into 250,000,000 ns.
        CaptureNanoseconds *= 1000000;
			} else {
				try {
					// Fixed positions of yyyy-MM-ddTHH:mm:ss: year at 0, month at 5, day at 8,
					// hour at 11, minute at 14, second at 17, and the fraction from 20.
					CaptureYear = Convert.ToInt32(timeString.Substring(0, 4));
					CaptureMonth = Convert.ToInt32(timeString.Substring(5, 2));
					CaptureDay = Convert.ToInt32(timeString.Substring(8, 2));
					CaptureHour = Convert.ToInt32(timeString.Substring(11, 2));
					CaptureMinute = Convert.ToInt32(timeString.Substring(14, 2));
					CaptureSecond = Convert.ToInt32(timeString.Substring(17, 2));
					// A locked frame whose text still carries a clock-state word has only
					// milliseconds; .023 NOGPS gives 23,000,000 ns.
					if (timeString.Contains("NOGPS") || timeString.Contains("ERROR")) {
						// anomolous - only 3 digits available after (milli)sec
						CaptureNanoseconds = Convert.ToInt32(timeString.Substring(20, 3)) * 1000000;
					} else {
						// Nine fraction digits are already nanoseconds, and reading them needs at
						// least 29 characters. Text of 26 to 28 characters makes Substring throw,
						// which the catch below handles.
						CaptureNanoseconds = Convert.ToInt32(timeString.Substring(20, 9));
					}
					invalidTime = false;
				} catch {
					// Any parse failure, such as a non-digit or a too-short string, sets the year
					// to 0 so the check below falls back to captureDatetime.
					CaptureYear = 0;
				}
				// A parsed year before 2018 is treated like a failed parse. The properties and
				// text are rebuilt from captureDatetime, and the method reports true.
				if (CaptureYear < 2018) {
					// time is corrupt, use computer time
					timeString = GetTimeString(captureDatetime, noGPSString);
          CaptureNanoseconds *= 1000000;
					invalidTime = true;
        }
			}
      return invalidTime;
    }

    /// <summary>
    /// Sets every capture property from captureDatetime, leaving milliseconds in CaptureNanoseconds
    /// for the caller to scale. Returns text such as 2024-03-15T13:30:15.250 NOGPS, 29 characters,
    /// which fits the 30-byte field.
    /// </summary>
    private string GetTimeString(DateTime captureDatetime, string noGPSString) {
      CaptureYear = captureDatetime.Year;
      CaptureMonth = captureDatetime.Month;
      CaptureDay = captureDatetime.Day;
      CaptureHour = captureDatetime.Hour;
      CaptureMinute = captureDatetime.Minute;
      CaptureSecond = captureDatetime.Second;
      CaptureNanoseconds = captureDatetime.Millisecond;
      return $"{CaptureYear:0000}-{CaptureMonth:00}-{CaptureDay:00}T{CaptureHour:00}:{CaptureMinute:00}:{CaptureSecond:00}.{CaptureNanoseconds:000}{noGPSString}";
    }

    #region Acessers

    /// <summary>
    /// Holds the magic word as read, or 0 for a too-short buffer. GetByteArray ignores it and
    /// writes MAGIC_NUMBER.
    /// </summary>
    public long MagicNumber { get; set; }                     // 4 bytes (int)

    // (v1)
    // 4 bits - month(0 after Jan 1980), 
    // 7 bits - year(0 for 1980), 
    // 5 bits - day(1-31)
    public int MetadataLength { get; set; }             // 2 bytes  (ushort), Min = 156 bytes (v1), 246 (v2), 384 (v3), Max = 65,535 (0xFFFF)
    /// <summary>
    /// Selects the layout in GetByteArray, the Print helpers and ToString. The default constructor
    /// sets 2 together with a matching MetadataLength; change the two together, because
    /// GetByteArray sizes its array from MetadataLength.
    /// </summary>
    public int MetadataVersion { get; set; }            // 2 bytes  (ushort)
    public string CameraModel { get; set; }             // 40 bytes
    public string CameraSerialNumber { get; set; }      // 24 bytes

    public int CaptureYear { get; set; }                // Derived from CaptureTime
    public int CaptureMonth { get; set; }
    public int CaptureDay { get; set; }
    public int CaptureHour { get; set; }
    public int CaptureMinute { get; set; }
    public int CaptureSecond { get; set; }
    /// <summary>
    /// Set only by ParseTimestamp and GetTimeString, so a version-1 parse leaves it 0. PrintBlock1C
    /// prints it as nine digits.
    /// </summary>
    public int CaptureNanoseconds { get; set; }         // Full CaptureTime value
    public long CaptureTime { get; set; }               // 5 Bytes

    public int SensorPixelBitDepth { get; set; }        // 1 byte

    // Bits 5-12 all 0 (default)
    // Bits 1-4 store value equal to the actual value minus 1, which is then stored as 0001(0 stored as 0x0000)
    // Actual value range is 1 to 16
    public int DataPixelBitDepth { get; set; }          // 1 byte (upper 4 bits)

    // Upper 8 bits are always 0 (default)
    // Lower 4 bits can vary from 0 to 15
    public int DataZeroPoint { get; set; }
    public int HorizontalPixels { get; set; }           // 2 bytes, Range 1 - 8192 (GSense4040)
    public int VerticalPixels { get; set; }             // 2 bytes, Range 1 - 8192 (GSense4040)

    // in 10 us periods for GSENSE 400
    public int ExposureTime { get; set; }               // 4 bytes (int)

    // PeltierFET = Cooler option.  sensor_cold_temperature, temperature reading direct after last exposure
    // an LSB equal 0.1 DegreesC.  +20 = 2.0 DegC.

    // NOTE: the comment above is incorrect. Reference test software - see COLDTEMPTOSTRING for conversion
    public int SensorColdTemp { get; set; }

    // Converted to Celsius units in tenth degrees, signed, by the firmware before being sent to the library
    // Overwritten to be Celsius units in tenth degrees, signed, by the library
    // (the library converts this to Celsius to one decimal place prior to writing it to the image file header)
    public int SensorTemp { get; set; }                 // 1 LSB = 0.1 DegreesC,  From the Calibration DAC

    // Gains receive the appropriate setting, as installed:
    // 0x64 = Unity Gain (1.000x)
    // 0x60 = 0.938x
    // 0x5c = 0.875x
    public int GlobalGain { get; set; }

    // Gains receive the appropriate setting, as installed:
    // 0x4b = Sony nominal LDR Gain
    // 0x3c = Sony nominal LDR Gain
    public int LowGain { get; set; }

    // Gains receive the appropriate setting, as installed
    // 0x46 = Sony nominal HDR Gain
    // 0x32 = Sony nominal HDR Gain
    public int HighGain { get; set; }


    // For pixel seperation = 16, number=10, dummy_Pixels_per_row_post = 0, dummy_Pixels_per_row_pre = 3
    public int PostDummyPixelsPerRow { get; set; }      // Dummy pixels per row from peeling off dummy pixels at the end of a row	
    public int PreDummyPixelsPerRow { get; set; }       // Dummy pixels per row from peeling off dummy pixels at the start of a row

    public int ControlBlock { get; set; }               // 1 byte

    // ### Control block - see comment above:
    public bool DeadPixelCorrection { get; set; }   // Image has already dead pixel corrected
    public bool PixelOrderedImage { get; set; }     // Pixel ordered image
    public bool HDRMode { get; set; }               // Old style HDR mode 
    public bool LowNoise { get; set; }              // LN mode
    public bool LowDarkCurrent { get; set; }        // LD mode
    public bool HorizontalScanDirectionInvert { get; set; }     // Flipped normal polarity
    public bool VerticalScanDirectionInvert { get; set; }       // Flipped normal polarity
    public bool NonRowAlignedImage { get; set; }    // Non-row aligned image. All image pixels arranged in one row. (Fowler matrix only)

    #region Added Metadata Vesion 1

    /// <summary>
    /// Written as one byte each in versions 1 and 2, where the cast drops anything above 255, and
    /// as two bytes in version 3.
    /// </summary>
    public int HorizontalBinning { get; set; }              // 1 byte (Range: 1 - 0)
    public int VerticalBinning { get; set; }                // 1 byte (Range: 1 - 0)

    public int BlackLevelAdjust { get; set; }               // 3 bytes + 0.5 bit (Range -524,288 to +524,287)

    public int BlackLevelSun { get; set; }                  // 2 bytes (Range -16,384 to +16,383)

    public int ShutterOpenDelay { get; set; }               // 2 bytes (Range -128 to +127) in mS
    public int ShutterCloseDelay { get; set; }              // 2 bytes (Range -128 to +127) in mS
    public int IlluminationStartDelay { get; set; }         // 2 bytes (Range -128 to +127) in us
    public int IlluminationStopDelay { get; set; }          // 2 bytes (Range -128 to +127) in us


    /// <summary>
    /// private Last user requested tracking rectangle
    /// </summary>
    public int TrackingStartRow { get; set; }               // 2 bytes (Range 0 to 8191)
    public int TrackingStartColumn { get; set; }            // 2 bytes (Range 0 to 8191)
    public int TrackingStopRow { get; set; }                // 2 bytes (Range 0 to 8191)
    public int TrackingStopColumn { get; set; }             // 2 bytes (Range 0 to 8191)

    /// <summary>
    /// private Last user requested image rectangle
    /// </summary>
    public int ImageStartRow { get; set; }                  // 2 bytes (Range 0 to 8191)
    public int ImageStartColumn { get; set; }               // 2 bytes (Range 0 to 8191)
    public int ImageStopRow { get; set; }                   // 2 bytes (Range 0 to 8191)
    public int ImageStopColumn { get; set; }                // 2 bytes (Range 0 to 8191)

    public int TrackingFramesPerImageFrame { get; set; }    // 2 bytes
    public int FrameNumber { get; set; }                    // 2 bytes

    public int StartingExposureRow { get; set; }            // 2 bytes
    public int PreDummyRows { get; set; }                   // 12 bits   // 3 bytes (only 1.5 bytes used for actual data - required for backwards compatability)
    public int PostDummyRows { get; set; }                  // 12 bits   // 3 bytes (only 1.5 bytes used for actual data - required for backwards compatability)

    public int NumberOfDataChannels { get; set; }           // 1 byte

    public int ControlBlock2 { get; set; }                  // 1 byte
    public bool BackSideIlluminated { get; set; }        // Image has back side illumination
    public bool GPSLocked { get; set; }                  // line firmware condition

    //LibLanvenoProAPI.FID_QUADRANT_UPPER_LEFT
    public bool QuadrantUpperLeft { get; set; }
    //LibLanvenoProAPI.FID_QUADRANT_UPPER_RIGHT
    public bool QuadrantUpperRight { get; set; }
    //LibLanvenoProAPI.FID_QUADRANT_LOWER_LEFT
    public bool QuadrantLowerLeft { get; set; }
    //LibLanvenoProAPI.FID_QUADRANT_LOWER_RIGHT
    public bool QuadrantLowerRight { get; set; }

    public int BaseTemperature { get; set; }                // 2 bytes                                //                  // TempDiodeAnalog + TempDiodeOffsetDarkAdc - TempPixelOutAnalog
    public int FPGATemperature { get; set; }                // 2 bytes                                //                  // TempDiodeAnalog + TempAmpRampIntegralOffset

    public byte[] UnusedBytesAfterFPGATemperature { get; set; }

    // shiftedAveraging not useful because it invalidates background calibration
    public int ControlBlockTest { get; set; }               // 0x80(1000 0000) test_use_shifted_averaging_on - ignored; 0x40(0100 0000) test_is_stacked_frame_on; 0x20(0010 0000) test_is_high_frame_on; 0x10(0001 0000) test_is_merged_frame_on; 0x8(0000 1000) test_is_software_binning_on - ignored;

    #region Control Block Test Metadata
    public bool UseShiftedAveraging { get; set; }      // Ignored   - Shifted averaging use flag
    public bool IsStackedFrame { get; set; }           // Frame is a stacked frame
    public bool IsHighFrame { get; set; }              // High gain frame
    public bool IsMergedFrame { get; set; }            // Merged gain frame
    public bool IsSoftwareBinning { get; set; }         // Ignored - Software counterpart to camera level binning
    #endregion Control Block Test Metadata

    // 0x64(1.00 x) - Unity Gain. 0x60(0.938) - reduced gain 1. 0x5C(0.875) - reduced gain 2.
    public int TestLowGainAbsolute { get; set; }            // Ignored - Low gain * 100

    // 0x64(1.00 x) - Unity Gain. 0x60(0.938) - reduced gain 1. 0x5C(0.875) - reduced gain 2.
    public int TestHighGainAbsolute { get; set; }           // Ignored - High Gain * 100 (Range: 0 - 125)

    //static_image_file_io.cs
    /// <summary>
    /// Firmware version - 32bit [FW_MAJOR.FW_MINOR.FW_BUILD.FW_ICD]
    /// </summary>
    /// <example> FW_MAJOR = 1 => (uint)(((temp >> 24) & 0xff)    // For HCam, this is not valid
    /// FW_MINOR = 1 => (uint)(((temp >> 16) & 0xff)  // For HCam, this is not valid
    /// FW_BUILD = 0 => (uint)(((temp >> 8) & 0xff)   // For HCam, this is not valid
    /// FW_ICD =   1 => (uint)(((temp >> 0) & 0xff)
    /// </example>
    public uint FirmwareVersion { get; set; }                       // 4 bytes

    #endregion Added Metadata Vesion 1

    #region Added Metadata Vesion 2

    public int TemperatureSetPoint { get; set; }            // 2 bytes
    public byte CoolerDutyCycle { get; set; }               // 1 byte

    /// <summary>
    /// The only latitude value GetByteArray writes. LatitudeNorth, LatitudeDegrees and
    /// LatitudeMinutes are derived from it during parsing.
    /// </summary>
    public uint LatitudeRaw { get; set; }                           // 4 bytes
    /// <summary>
    /// 28' 44.130" - degrees arc : 28 + 44.130/60 = 28.735500 degrees arc
    /// 
    /// position in degrees or radians can be calculated by taking the 3 members, combining the minutes into decimals, and averaging the two as mentioned earlier.
    /// degrees=51
    /// minutes=19
    /// seconds=24
    /// <para>
    /// 1 minute = 1/60th of a degree
    /// 1 second = 1/3600th of a degree
    /// To compute latitude:
    /// d = (M + (S/60)) / 60
    /// <para>
    /// so d = (19 + (24/60)) / 60
    /// d = (19 + 0.4) / 60
    /// d = 0.323333
    /// <para>
    /// So your answer would be 51.32333333333333 North
    /// </para></para></para>
    /// </summary>
    public int LatitudeDegrees { get; set; }
    public double LatitudeMinutes { get; set; }

    /// <summary>
    /// The only longitude value GetByteArray writes. LongitudeEast and the degree and minute
    /// properties are derived from it during parsing.
    /// </summary>
    public uint LongitudeRaw { get; set; }                          // 4 bytes
    /// <summary>
    /// 1/60th of a degree is called a minute, and can be expressed as a 2-digit number. 
    /// There are 60 minutes in a degree.
    /// A second (60th of a minute), which can then be linked to an exact point in the 
    /// degree of latitude. To compute longitude: d = (M + (S/60)) / 60
    /// There are 60 seconds in a minute.
    /// <para>
    /// degrees=0
    /// minutes=28
    /// seconds=2 
    /// </para>
    /// d = (28 + (2/60)) / 60
    /// d = (28 + 0.033) / 60
    /// d = 0.470333
    /// 
    /// So your answer would be 0.470333333333333W
    /// </summary>
    public int LongitudeDegrees { get; set; }
    public double LongitudeMinutes { get; set; }

    public string LanvenoPilotVersion { get; set; }             // 12 bytes
    public string LibLanvenoProVersion { get; set; }            // 12 bytes              - library version

    // in 0.1 um  (so 0xFF is 25.5 uM)
    public byte HorizontalPixelSize { get; set; }           // 1 byte
    public byte VerticalPixelSize { get; set; }             // 1 byte

    public int BlackLevelAdjustHigh { get; set; }           // 3 bytes + 0.5 bit (Range -524,288 to +524,287)

    public int BlackLevelSunHigh { get; set; }              // 2 bytes (-16,384 to +16,383)

    public byte[] UnusedBytesAfterLongitude { get; set; }   // 25 bytes  163

    #endregion Added Metadata Vesion 2

    // firmware gives use the float of pixel size in an int format
    // where the number is in pixels per micro meter times 10 and an integer
    // e.g. 11.52 um = 1.152 * 10 = 11
    public float PixelSizeX { get; set; }

    // firmware gives use the float of pixel size in an int format
    // where the number is in pixels per micro meter times 10 and an integer
    // e.g. 11.52 um = 1.152 * 10 = 11
    public float PixelSizeY { get; set; }

    // type of frame
    // 0 == old HDR 
    // 1 == old LDR
    // 2 == new HDR
    // 3 == new LDR
    public int FrameMergeType { get; set; }

    #endregion Acessers

    /// <summary>
    /// Converts the ExposureTime count to whole milliseconds using a per-device period, and returns
    /// that period as text for ToString. Math.Round with no mode rounds halves to even.
    /// </summary>
    public long GetExposureTimeMs(out string periods) {
      long exposureTime;
      switch (_deviceType) {
        case FPRODEVICETYPE.GSENSE400:
          periods = HDRMode ? "20.52" : "10.26";
          // HDR doubles the period. A count of 1000 gives 20.52 ms, rounded to 21; without HDR it
          // gives 10.26 ms, rounded to 10.
          exposureTime = (long)Math.Round((HDRMode ? ExposureTime * 2 * 10.26 : ExposureTime * 10.26) / 1000, 0);
          break;

        case FPRODEVICETYPE.GSENSE4040:
          periods = "10.32";
          // A count of 1000 gives 10.32 ms, rounded to 10.
          exposureTime = (long)Math.Round(ExposureTime * 10.32 / 1000, 0);
          break;

        // 10us per exposure
        case FPRODEVICETYPE.GSENSE6060:
        case FPRODEVICETYPE.DC4320:
        case FPRODEVICETYPE.DC230_42:
        case FPRODEVICETYPE.DC230_84:
        case FPRODEVICETYPE.SONYIMX183:
        case FPRODEVICETYPE.FTM:
          periods = "10";
          // With 10-µs periods, 100 counts make a millisecond. The integer division happens before
          // Math.Round, so 12,345 gives 123 and the fraction is dropped rather than rounded.
          exposureTime = (long)Math.Round((double)(ExposureTime / 100), 0);
          break;

        default:
          // Device types not listed report 0 ms and no period.
          periods = string.Empty;
          exposureTime = 0;
          break;
      }

      return exposureTime;
    }

    public override string ToString() {
			// The exposure appears as a clock string from GetClockFromTime, followed by the raw
			// count and the period.
			var exposureTimeStr = $"{GetClockFromTime(GetExposureTimeMs(out var periods), ExposureUnits.MiliSecs)} ({ExposureTime} ({periods} µs periods))";

      string unusedArrayAfterFPGATemperature = string.Empty;
      // Two-digit hex per byte, joined with commas; a null array prints as an empty list.
      if (UnusedBytesAfterFPGATemperature != null) {
        string[] bytesAsStrings = new string[UnusedBytesAfterFPGATemperature.Length];
        for (int i = 0; i < bytesAsStrings.Length; i++) {
          bytesAsStrings[i] = UnusedBytesAfterFPGATemperature[i].ToString("X2");    
        }
        unusedArrayAfterFPGATemperature = string.Join(", ", bytesAsStrings);
      }

      var unusedArrayAfterLongitude = string.Empty;
      if (UnusedBytesAfterLongitude != null) {
        for (var i = 0; i < UnusedBytesAfterLongitude.Length; ++i) {
          // Comma-separated two-digit hex, with a line break and 25 spaces of indent before every
          // tenth byte after the first, so the 163-byte version-3 tail spans 17 lines.
          unusedArrayAfterLongitude += $"{(i == 0 ? string.Empty : ", ")}{(i > 0 && i % 10 == 0 ? Environment.NewLine + "                         " : string.Empty)}{UnusedBytesAfterLongitude[i]:X2}";
        }
      }

      StringBuilder sb = new StringBuilder();
      // Version 1 is printed whatever its magic number. Any other version prints only when
      // MagicNumber is positive, so a buffer shorter than 156 bytes, which leaves version and
      // magic at 0, prints Metadata is Invalid.
      if (MetadataVersion == META_DATA_VERSION_1) {
        PrintMetadata(exposureTimeStr, unusedArrayAfterFPGATemperature, unusedArrayAfterLongitude, sb);
      } else if (MetadataVersion == META_DATA_VERSION_2) {
        // Version 2 - additional temp block data and quadrant bits 
        if (MagicNumber > 0) {
          PrintMetadata(exposureTimeStr, unusedArrayAfterFPGATemperature, unusedArrayAfterLongitude,sb);
        } else {
          sb.AppendLine("Metadata is Invalid.");
        }
      } else {
        if (MagicNumber > 0) {
          // Version 3, and any version not listed, prints binning with four hex digits to match
          // the 2-byte fields.
          PrintMetadata(exposureTimeStr, unusedArrayAfterFPGATemperature, unusedArrayAfterLongitude, sb, "X4");
        } else {
          sb.AppendLine("Metadata is Invalid.");
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Set only by the parsing constructor once a buffer of at least 156 bytes was read. It is
    /// false for the default constructor and for short buffers.
    /// </summary>
    public bool IsValid { get; private set; }

    /// <summary>
    /// Appends the dump in block order. binningFormat is X2 for one-byte binning and X4 for version
    /// 3.
    /// </summary>
    private void PrintMetadata(string exposureTimeStr, string unusedArrayAfterFPGATemperature, string unusedArrayAfterLongitude, StringBuilder sb,
      string binningFormat = "X2") {
      PrintBlock1(exposureTimeStr, sb);
      PrintBlock1A(sb);
      PrintBinning(sb, binningFormat);
      PrintBlock1B(sb);
      PrintBlock1C(unusedArrayAfterFPGATemperature, unusedArrayAfterLongitude, sb);
    }

    /// <summary>
    /// Prints each binning in decimal and hex; a binning of 2 shows as 0x02 with X2 and 0x0002 with
    /// X4.
    /// </summary>
    private void PrintBinning(StringBuilder sb, string binningFormat = "X2") {
      sb.AppendLine($"HorizontalBinning     = {HorizontalBinning} (0x{HorizontalBinning.ToString(binningFormat)})");
      sb.AppendLine($"VerticalBinning       = {VerticalBinning} (0x{VerticalBinning.ToString(binningFormat)})");
    }

    /// <summary>
    /// Header, then version-specific time or cooling fields, then the sensor block.
    /// </summary>
    private void PrintBlock1(string exposureTimeStr, StringBuilder sb) {
      sb.AppendLine($"MagicNumber           = 0x{MagicNumber:X8}");
      sb.AppendLine($"MetadataLength        = {MetadataLength}");
      sb.AppendLine($"MetadataVersion       = {MetadataVersion}");
      sb.AppendLine("CameraModel           = " + CameraModel);
      sb.AppendLine("CameraSerialNumber    = " + CameraSerialNumber);
      sb.AppendLine($"FirmwareVersion       = 0x{FirmwareVersion:X8}");

      if (MetadataVersion == META_DATA_VERSION_1) {
        sb.AppendLine($"CaptureYear           = {CaptureYear}");
        sb.AppendLine($"CaptureMonth          = {CaptureMonth}");
        sb.AppendLine($"CaptureDay            = {CaptureDay}");
        // CaptureTime is in 100-ns ticks, so dividing by 10,000 gives milliseconds:
        // 486,152,500,000 prints as 13:30:15.250.
        sb.AppendLine($"CaptureTime           = {(GetClockFromTime(CaptureTime / 10000, ExposureUnits.MiliSecs))} ({CaptureTime} (100ns periods)");
      } else if (MetadataVersion >= META_DATA_VERSION_2) {
        // Set point in tenths of a degree and duty cycle out of 255: -150 prints -15.0 (0xFF6A),
        // and a duty of 128 prints 50.2%. The short cast makes X4 show the 16-bit pattern of a
        // negative value.
        sb.AppendLine($"TemperatureSetPoint   = {TemperatureSetPoint / 10.0:0.0} (0x{(short)TemperatureSetPoint:X4})");
        sb.AppendLine($"CoolerDutyCycle       = {CoolerDutyCycle / 2.55:0.0}% (0x{CoolerDutyCycle:X2})");
      }

      sb.AppendLine($"SensorPixelBitDepth   = {SensorPixelBitDepth}");
      sb.AppendLine($"DataPixelBitDepth     = {DataPixelBitDepth} (value stored as value-1)");
      sb.AppendLine($"DataZeroPoint         = {DataZeroPoint}");
      sb.AppendLine($"HorizontalPixels      = {HorizontalPixels} (0x{HorizontalPixels:X4})");
      sb.AppendLine($"VerticalPixels        = {VerticalPixels} (0x{VerticalPixels:X4})");
      sb.AppendLine("ExposureTime          = " + exposureTimeStr);
      sb.AppendLine($"SensorColdTemp        = {SensorColdTemp / 10.0:0.0} (0x{(short)SensorColdTemp:X4})");
      // SensorTemp is shown through GetConvertedTemperature as a sign bit plus a 15-bit magnitude,
      // while SensorColdTemp is simply divided by 10.
      sb.AppendLine($"SensorTemp            = {GetConvertedTemperature(SensorTemp)} (0x{(short)SensorTemp:X4})");
      sb.AppendLine($"GlobalGain            = {GlobalGain} (0x{GlobalGain:X2})");
      sb.AppendLine($"LowGain               = {LowGain} (0x{LowGain:X2})");
      sb.AppendLine($"HighGain              = {HighGain} (0x{HighGain:X2})");
      sb.AppendLine($"PostRefPixelsPerRow   = {PostDummyPixelsPerRow} (0x{PostDummyPixelsPerRow:X2})");
      sb.AppendLine($"PreRefPixelsPerRow    = {PreDummyPixelsPerRow} (0x{PreDummyPixelsPerRow:X2})");
      sb.AppendLine($"ControlBlock          = {ControlBlock} (0x{ControlBlock:X2})");
      sb.AppendLine();
    }

    private void PrintBlock1A(StringBuilder sb) {
      sb.AppendLine($"DeadPixelCorrection   = {DeadPixelCorrection}");
      sb.AppendLine($"PixelOrderedImage     = {PixelOrderedImage}");
      sb.AppendLine($"HDRMode               = {HDRMode}");
      sb.AppendLine($"LowNoise              = {LowNoise}");
      sb.AppendLine($"LowDarkCurrent        = {LowDarkCurrent}");
      sb.AppendLine($"HorzScanDirInvert     = {HorizontalScanDirectionInvert}");
      sb.AppendLine($"VertScanDirInvert     = {VerticalScanDirectionInvert}");
      sb.AppendLine($"NonRowAlignedImage    = {NonRowAlignedImage}");
      sb.AppendLine();
    }

    /// <summary>
    /// The delays are cast to short so that X4 shows their 16-bit pattern.
    /// </summary>
    private void PrintBlock1B(StringBuilder sb) {
      sb.AppendLine($"BlackLevelAdjust      = {BlackLevelAdjust} (0x{BlackLevelAdjust:X4})");
      sb.AppendLine($"BlackLevelSun         = {BlackLevelSun} (0x{BlackLevelSun:X4})");
      sb.AppendLine($"ShutterOpenDelay      = {ShutterOpenDelay} (0x{(short)ShutterOpenDelay:X4})");
      sb.AppendLine($"ShutterCloseDelay     = {ShutterCloseDelay} (0x{(short)ShutterCloseDelay:X4})");
      sb.AppendLine($"IlluminStartDelay     = {IlluminationStartDelay} (0x{(short)IlluminationStartDelay:X4})");
      sb.AppendLine($"IlluminStopDelay      = {IlluminationStopDelay} (0x{(short)IlluminationStopDelay:X4})");
      sb.AppendLine($"TrackingStartRow      = {TrackingStartRow} (0x{TrackingStartRow:X4})");
      sb.AppendLine($"TrackingStartColumn   = {TrackingStartColumn} (0x{TrackingStartColumn:X4})");
      sb.AppendLine($"TrackingStopRow       = {TrackingStopRow} (0x{TrackingStopRow:X4})");
      sb.AppendLine($"TrackingStopColumn    = {TrackingStopColumn} (0x{TrackingStopColumn:X4})");
      sb.AppendLine($"ImageStartRow         = {ImageStartRow} (0x{ImageStartRow:X4})");
      sb.AppendLine($"ImageStartColumn      = {ImageStartColumn} (0x{ImageStartColumn:X4})");
      sb.AppendLine($"ImageStopRow          = {ImageStopRow} (0x{ImageStopRow:X4})");
      sb.AppendLine($"ImageStopColumn       = {ImageStopColumn} (0x{ImageStopColumn:X4})");
      sb.AppendLine($"TrackingFramesPerImageFrame = {TrackingFramesPerImageFrame} (0x{TrackingFramesPerImageFrame:X4})");
      sb.AppendLine($"FrameNumber           = {FrameNumber} (0x{FrameNumber:X4})");
      sb.AppendLine($"StartingExposureRow   = {StartingExposureRow} (0x{StartingExposureRow:X4})");
      sb.AppendLine($"PreReferenceRows      = {PreDummyRows}");
      sb.AppendLine($"PostReferenceRows     = {PostDummyRows}");
      sb.AppendLine($"NumberOfDataChannels  = {NumberOfDataChannels}");
      sb.AppendLine($"ControlBlock2         = {ControlBlock2} (0x{ControlBlock2:X2})");
      sb.AppendLine();
    }

    /// <summary>
    /// The GPS line needs version 2 or later, the quadrant lines need version 3 or later, and the
    /// timestamp, position, version-string and pixel-size section needs version 2 or later.
    /// </summary>
    private void PrintBlock1C(string unusedArrayAfterFPGATemperature, string unusedArrayAfterLongitude, StringBuilder sb) {
      sb.AppendLine($"BackSideIlluminated   = {BackSideIlluminated}");
      if (MetadataVersion >= META_DATA_VERSION_2) {
        sb.AppendLine($"GPSLocked             = {GPSLocked}");
      }
      if (MetadataVersion >= META_DATA_VERSION_3) {
        sb.AppendLine($"QuadrantUpperLeft     = {QuadrantUpperLeft}");
        sb.AppendLine($"QuadrantUpperRight    = {QuadrantUpperRight}");
        sb.AppendLine($"QuadrantLowerLeft     = {QuadrantLowerLeft}");
        sb.AppendLine($"QuadrantLowerRight    = {QuadrantLowerRight}");
      }
      sb.AppendLine();
      sb.AppendLine($"BaseTemperature       = {BaseTemperature}");
      sb.AppendLine($"FPGATemperature       = {FPGATemperature}");
      sb.AppendLine("UnusedBytes           = [" + unusedArrayAfterFPGATemperature + "]");
      sb.AppendLine();
      sb.AppendLine($"ControlBlockTest      = {ControlBlockTest} (0x{ControlBlockTest:X2})");
      sb.AppendLine();
      sb.AppendLine($"TestUseShiftedAveraging = {UseShiftedAveraging}");
      sb.AppendLine($"TestIsStackedFrame    = {IsStackedFrame}");
      sb.AppendLine($"TestIsHighFrame       = {IsHighFrame}");
      sb.AppendLine($"TestIsMergedFrame     = {IsMergedFrame}");
      sb.AppendLine($"TestIsSoftwareBinning = {IsSoftwareBinning}");
      sb.AppendLine();
      sb.AppendLine("TestLowGainAbsolute   = " + GetGainAbsoluteString(TestLowGainAbsolute));
      sb.AppendLine("TestHighGainAbsolute  = " + GetGainAbsoluteString(TestHighGainAbsolute));
      sb.AppendLine();

      if (MetadataVersion >= META_DATA_VERSION_2) {
        // Version 2 - additional temp block data and quadrant bits 
        sb.AppendLine("CaptureDateString     = " + CaptureString);
        // CaptureNanoseconds is padded to nine digits, so 250,000,000 prints as .250000000.
        sb.AppendLine($"CaptureDate           = {CaptureMonth:00}/{CaptureDay:00}/{CaptureYear:0000} {CaptureHour:00}:{CaptureMinute:00}:{CaptureSecond:00}.{CaptureNanoseconds:000000000}");
        // Uses the derived degrees and minutes, not the raw word, for example 28°44.130' N.
        sb.AppendLine($"Latitude              = {LatitudeDegrees}°{LatitudeMinutes:0.000}' {(LatitudeNorth ? "N" : "S")}");
        sb.AppendLine($"Longitude             = {LongitudeDegrees}°{LongitudeMinutes:0.000}' {(LongitudeEast ? "E" : "W")}");
        sb.AppendLine("LanvenoPilotVersion       = " + LanvenoPilotVersion);
        sb.AppendLine("LibLanvenoProVersion      = " + LibLanvenoProVersion);
        sb.AppendLine($"HorizontalPixelSize   = {HorizontalPixelSize / 10.0:0.0} (0x{HorizontalPixelSize:X2}) - (measured in 0.1 µm)");
        sb.AppendLine($"VerticalPixelSize     = {VerticalPixelSize / 10.0:0.0} (0x{VerticalPixelSize:X2}) - (measured in 0.1 µm)");
        sb.AppendLine($"BlackLevelAdjustHigh  = {BlackLevelAdjustHigh} (0x{BlackLevelAdjustHigh:X4})");
        sb.AppendLine($"BlackLevelSunHigh     = {BlackLevelSunHigh} (0x{BlackLevelSunHigh:X4})");
        sb.AppendLine("UnusedBytes           = [" + unusedArrayAfterLongitude + "]");
      }
    }

    /// <summary>
    /// Formats a duration as hh:mm:ss plus a fraction. Millisecond-based units give three fraction
    /// digits, and MicroSecs gives six. 3,723,456 ms prints as 01:02:03.456.
    /// </summary>
    public static string GetClockFromTime(long value, ExposureUnits unit) {
      // default ms
      long multiplier = 1;
      string fraction = "000";
      // 1000 for microseconds; every divisor below is multiplied by it, so the remainder after
      // seconds stays in the working unit.
      int convertMillisecsToSecs = 1;
      switch (unit) {
        case ExposureUnits.MicroSecs:
          multiplier = 1;
          fraction = "000000";
          convertMillisecsToSecs = MILLISECS_PER_SEC;
          break;

        case ExposureUnits.MiliSecs:
          multiplier = 1;
          break;

        case ExposureUnits.Secs:
          multiplier = 1000;
          break;

        case ExposureUnits.Mins:
          multiplier = 60000;
          break;

        case ExposureUnits.Hours:
          multiplier = 3600000;
          break;
      }

      // Converts to the working unit: 90 seconds becomes 90,000 ms and prints as 00:01:30.000.
      long time = value * multiplier;

			var hour = time / (MILLISECS_PER_HOUR * convertMillisecsToSecs);
			time -= hour * (MILLISECS_PER_HOUR * convertMillisecsToSecs);

			var minute = time / (MILLISECS_PER_MIN * convertMillisecsToSecs);
			time -= minute * (MILLISECS_PER_MIN * convertMillisecsToSecs);

			var second = time / (MILLISECS_PER_SEC * convertMillisecsToSecs);
			time -= second * (MILLISECS_PER_SEC * convertMillisecsToSecs);

			// Hours are not wrapped at 24; 100 hours prints as 100:00:00.000.
			return $"{hour:00}:{minute:00}:{second:00}.{time.ToString(fraction)}";
    }

    /// <summary>
    /// Serializes the properties in the layout of MetadataVersion: version 1, version 2, or the
    /// version-3 layout for any other value, mirroring the constructor's dispatch. The array is
    /// sized from MetadataLength, so it must be at least 156, 246 or 384 bytes for the chosen
    /// layout, or the writes run past its end. Bytes that are not written stay 0. Empty CameraModel
    /// and CameraSerialNumber values are replaced in the properties themselves.
    /// </summary>
    public byte[] GetByteArray() {
      int arrayIndex = 0;
      var metaData = new byte[MetadataLength];

      // The constant, not the MagicNumber property, is written.
      StoreValue(MAGIC_NUMBER, metaData, ref arrayIndex, MAGIC_NUMBER_SIZE);
      StoreValue(MetadataLength, metaData, ref arrayIndex, METADATA_LENGTH_SIZE);
      StoreValue(MetadataVersion, metaData, ref arrayIndex, METADATA_VERSION_SIZE);

      // The copy length is the string's length, so names are expected to fit their 40- and 24-byte
      // fields in ASCII; shorter names leave zero padding.
      if (string.IsNullOrEmpty(CameraModel)) {
        CameraModel = "No Camera Model Found";
      }
      Array.Copy(Encoding.ASCII.GetBytes(CameraModel), 0, metaData, arrayIndex, CameraModel.Length);
      arrayIndex += CAMERA_MODEL_SIZE;

      if (string.IsNullOrEmpty(CameraSerialNumber)) {
        CameraSerialNumber = "Unknown";
      }
      Array.Copy(Encoding.ASCII.GetBytes(CameraSerialNumber), 0, metaData, arrayIndex, CameraSerialNumber.Length);
      arrayIndex += CAMERA_SERIAL_NUMBER_SIZE;

      if (MetadataVersion == META_DATA_VERSION_1) {
        // The same packing FixDateAndTime uses. The year offset has 7 bits, covering 2000 to 2127,
        // and 15 March 2024 gives 0x306F, written high byte first.
        var cbString = BitConverter.GetBytes((ushort)(((ushort)(CaptureYear - 2000) << 9)
                                                      + (CaptureMonth << 5)
                                                      + CaptureDay));
        metaData[arrayIndex++] = cbString[1];
        metaData[arrayIndex++] = cbString[0];
        // StoreValue writes all eight bytes of CaptureTime, which must not be negative for its
        // unsigned conversion. The two steps below keep only the low five bytes.
        StoreValue(CaptureTime, metaData, ref arrayIndex, sizeof(Int64));
        // move the low 5 bytes of the value down to the start of the field
        Array.Copy(metaData, arrayIndex - CAPTURE_TIME_SIZE, metaData, arrayIndex - sizeof(Int64), CAPTURE_TIME_SIZE);

        // go back three bytes so that only the 5 bytes of capture time are kept
        arrayIndex -= (CAPTURE_TIME_SIZE - 2);

        metaData[arrayIndex++] = (byte)SensorPixelBitDepth;
        // zero point in the upper nibble, bit depth minus one in the lower nibble
        metaData[arrayIndex++] = (byte)((DataZeroPoint << 4) + (DataPixelBitDepth - 1));

        StoreValue(HorizontalPixels, metaData, ref arrayIndex, HORIZONTAL_PIXELS_SIZE);
        StoreValue(VerticalPixels, metaData, ref arrayIndex, VERTICAL_PIXELS_SIZE);
        StoreValue(ExposureTime, metaData, ref arrayIndex, EXPOSURE_TIME_SIZE);
        // The mask keeps negative temperatures in range for StoreValue's unsigned conversion: -25
        // becomes 65,511 (0xFFE7).
        StoreValue(SensorColdTemp & 0xFFFF, metaData, ref arrayIndex, SENSOR_BASE_TEMP_SIZE);
        StoreValue(SensorTemp & 0xFFFF, metaData, ref arrayIndex, SENSOR_TEMP_SIZE);
        metaData[arrayIndex++] = (byte)GlobalGain;
        metaData[arrayIndex++] = (byte)LowGain;
        metaData[arrayIndex++] = (byte)HighGain;
        metaData[arrayIndex++] = (byte)PostDummyPixelsPerRow;
        metaData[arrayIndex++] = (byte)PreDummyPixelsPerRow;
        // The masks are distinct bits, so adding them equals OR-ing them; this is the inverse of
        // ParseControlBlock.
        metaData[arrayIndex++] = (byte)((DeadPixelCorrection ? DEAD_PIXEL_CORRECTION_MASK : 0) +
                                        (PixelOrderedImage ? PIXEL_ORDERED_IMAGE_MASK : 0) +
                                        (HDRMode ? HDR_MODE : 0) +
                                        (LowNoise ? LOW_NOISE_MASK : 0) +
                                        (LowDarkCurrent ? LOW_DARK_CURRENT_MASK : 0) +
                                        (HorizontalScanDirectionInvert ? HORIZONTAL_SCAN_DIRECTION_INVERT_MASK : 0) +
                                        (VerticalScanDirectionInvert ? VERTICAL_SCAN_DIRECTION_INVERT_MASK : 0) +
                                        (NonRowAlignedImage ? NON_ROW_ALLIGNED_IMAGE_MASK : 0));
        // One byte each in this layout; the cast keeps only the low 8 bits.
        metaData[arrayIndex++] = (byte)HorizontalBinning;
        metaData[arrayIndex++] = (byte)VerticalBinning;
        // Shifted up one byte and written as four big-endian bytes, then the index steps back one.
        // The next field overwrites the empty low byte, leaving the three value bytes here.
        StoreValue((BlackLevelAdjust & 0xFFFFFFL) << 8, metaData, ref arrayIndex, BLACK_LEVEL_ADJUST_SIZE + 1);
        arrayIndex--;
        StoreValue(BlackLevelSun & 0xFFFF, metaData, ref arrayIndex, BLACK_LEVEL_SUN_SIZE);
        // Negative delays become their magnitude plus 0x80, so -5 is stored as 133 (0x0085);
        // non-negative values are stored as they are.
        var convertedValue = ShutterOpenDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = ShutterCloseDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = IlluminationStartDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = IlluminationStopDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        // Rectangles and frame counters follow in exactly the order the parsers read them.
        StoreValue(TrackingStartRow, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStartColumn, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStopRow, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStopColumn, metaData, ref arrayIndex, 2);
        StoreValue(ImageStartRow, metaData, ref arrayIndex, 2);
        StoreValue(ImageStartColumn, metaData, ref arrayIndex, 2);
        StoreValue(ImageStopRow, metaData, ref arrayIndex, 2);
        StoreValue(ImageStopColumn, metaData, ref arrayIndex, 2);
        StoreValue(TrackingFramesPerImageFrame, metaData, ref arrayIndex, 2);
        StoreValue(FrameNumber, metaData, ref arrayIndex, 2);
        StoreValue(StartingExposureRow, metaData, ref arrayIndex, 2);

				#region Pre/Post dummy rows

				/***
         *           
         *  PreDummyRows (12 bits) and PostDummyRows (12 bits) share 3 bytes:
         *                  [0]                     [1]                 [2]
         *  || Pre 7..0                      || Post 3..0 | Pre 11..8  || Post 11..4            ||
         *
         */
				metaData[arrayIndex] = (byte)(PreDummyRows & 0xff);
				// Pre 291 (0x123) and post 1110 (0x456) pack to 0x23, 0x61, 0x45, which the
				// parsers unpack back to the same values.
				metaData[arrayIndex + 1] = (byte)(((PreDummyRows & 0xf00) >> 8) | ((PostDummyRows & 0xf) << 4));
				metaData[arrayIndex + 2] = (byte)((PostDummyRows & 0xff0) >> 4);

				// The three bytes were written by offset, so the index is advanced here.
				arrayIndex += PRE_DUMMY_ROWS_SIZE;

				#endregion Pre/Post dummy rows

				metaData[arrayIndex++] = (byte)NumberOfDataChannels;

        // Back-side, GPS and quadrant flags; bits that no flag covers stay 1.
        metaData[arrayIndex++] = GetControlBlock2Byte();

        StoreValue(BaseTemperature, metaData, ref arrayIndex, BASE_TEMPERATURE_SIZE);
        StoreValue(FPGATemperature, metaData, ref arrayIndex, FPGA_TEMPERATURE_SIZE);
        // copy 2 bytes we've been passed represeing the unused_bytes_after_FPGA_Temperarure entry
        Array.Copy(UnusedBytesAfterFPGATemperature, 0, metaData, arrayIndex, UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE);
        arrayIndex += UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE;

        // Inverted test flags: start at 0xFF and subtract the bit of each true flag.
        // IsStackedFrame and IsMergedFrame alone give 0xFF - 0x40 - 0x10 = 0xAF, the inverse of
        // the parser's == 0 tests.
        metaData[arrayIndex] = 0xff;
        metaData[arrayIndex] -= (byte)(UseShiftedAveraging ? TEST_USE_SHIFTED_AVERAGING_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsStackedFrame ? TEST_IS_STACKED_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsHighFrame ? TEST_IS_HIGH_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsMergedFrame ? TEST_IS_MERGED_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsSoftwareBinning ? TEST_IS_SOFTWARE_BINNING_MASK : 0);
        arrayIndex++;

        StoreValue(TestLowGainAbsolute, metaData, ref arrayIndex, TEST_LOW_GAIN_ABSOLUTE_SIZE);
        StoreValue(TestHighGainAbsolute, metaData, ref arrayIndex, TEST_HIGH_GAIN_ABSOLUTE_SIZE);
        // Firmware is the last version-1 field, ending at byte 156.
        StoreValue(FirmwareVersion, metaData, ref arrayIndex, FIRMWARE_VERSION_SIZE);

      } else if (MetadataVersion == META_DATA_VERSION_2) {
        // Versions 2 and 3 put the firmware word right after the serial number, where version 1
        // keeps its packed date.
        StoreValue(FirmwareVersion, metaData, ref arrayIndex, FIRMWARE_VERSION_SIZE);
        // The mask lets a negative set point pass the unsigned conversion: -150 is stored as
        // 0xFF6A.
        StoreValue(TemperatureSetPoint & 0xFFFF, metaData, ref arrayIndex, TEMPERATURE_SET_POINT_SIZE);
        metaData[arrayIndex++] = CoolerDutyCycle;
        metaData[arrayIndex++] = (byte)SensorPixelBitDepth;
        // we don't want to overwrite the first 4 bits, so can't use dataByte |= 
        metaData[arrayIndex++] = (byte)((DataZeroPoint << 4) + (DataPixelBitDepth - 1));

        StoreValue(HorizontalPixels, metaData, ref arrayIndex, HORIZONTAL_PIXELS_SIZE);
        StoreValue(VerticalPixels, metaData, ref arrayIndex, VERTICAL_PIXELS_SIZE);
        StoreValue(ExposureTime, metaData, ref arrayIndex, EXPOSURE_TIME_SIZE);
        StoreValue(SensorColdTemp & 0xFFFF, metaData, ref arrayIndex, SENSOR_BASE_TEMP_SIZE);
        StoreValue(SensorTemp & 0xFFFF, metaData, ref arrayIndex, SENSOR_TEMP_SIZE);
        metaData[arrayIndex++] = (byte)GlobalGain;
        metaData[arrayIndex++] = (byte)LowGain;
        metaData[arrayIndex++] = (byte)HighGain;
        metaData[arrayIndex++] = (byte)PostDummyPixelsPerRow;
        metaData[arrayIndex++] = (byte)PreDummyPixelsPerRow;
        metaData[arrayIndex++] = (byte)((DeadPixelCorrection ? DEAD_PIXEL_CORRECTION_MASK : 0) +
                                        (PixelOrderedImage ? PIXEL_ORDERED_IMAGE_MASK : 0) +
                                        (HDRMode ? HDR_MODE : 0) +
                                        (LowNoise ? LOW_NOISE_MASK : 0) +
                                        (LowDarkCurrent ? LOW_DARK_CURRENT_MASK : 0) +
                                        (HorizontalScanDirectionInvert ? HORIZONTAL_SCAN_DIRECTION_INVERT_MASK : 0) +
                                        (VerticalScanDirectionInvert ? VERTICAL_SCAN_DIRECTION_INVERT_MASK : 0) +
                                        (NonRowAlignedImage ? NON_ROW_ALLIGNED_IMAGE_MASK : 0));
        metaData[arrayIndex++] = (byte)HorizontalBinning;
        metaData[arrayIndex++] = (byte)VerticalBinning;
        // -2 masked to 24 bits is 0xFFFFFE. Shifted, it is 0xFFFFFE00, written as FF FF FE 00, and
        // after the step back the sun field overwrites the 00.
        StoreValue((BlackLevelAdjust & 0xFFFFFFL) << 8, metaData, ref arrayIndex, BLACK_LEVEL_ADJUST_SIZE + 1);
        arrayIndex--;//correct for when value has only 23 bits + 1/2 bit
        StoreValue(BlackLevelSun & 0xFFFF, metaData, ref arrayIndex, BLACK_LEVEL_SUN_SIZE);
        var convertedValue = ShutterOpenDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = ShutterCloseDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = IlluminationStartDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = IlluminationStopDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStartRow, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStartColumn, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStopRow, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStopColumn, metaData, ref arrayIndex, 2);
        StoreValue(ImageStartRow, metaData, ref arrayIndex, 2);
        StoreValue(ImageStartColumn, metaData, ref arrayIndex, 2);
        StoreValue(ImageStopRow, metaData, ref arrayIndex, 2);
        StoreValue(ImageStopColumn, metaData, ref arrayIndex, 2);
        StoreValue(TrackingFramesPerImageFrame, metaData, ref arrayIndex, 2);
        StoreValue(FrameNumber, metaData, ref arrayIndex, 2);
        StoreValue(StartingExposureRow, metaData, ref arrayIndex, 2);

				#region Pre/Post dummy rows

				/***
         *           
         *  PreDummyRows (12 bits) and PostDummyRows (12 bits) share 3 bytes:
         *                  [0]                     [1]                 [2]
         *  || Pre 7..0                      || Post 3..0 | Pre 11..8  || Post 11..4            ||
         *
         */
				metaData[arrayIndex] = (byte)(PreDummyRows & 0xff);
				metaData[arrayIndex + 1] = (byte)(((PreDummyRows & 0xf00) >> 8) | ((PostDummyRows & 0xf) << 4));
				metaData[arrayIndex + 2] = (byte)((PostDummyRows & 0xff0) >> 4);

				arrayIndex += PRE_DUMMY_ROWS_SIZE;	
				
				#endregion Pre/Post dummy rows

				metaData[arrayIndex++] = (byte)NumberOfDataChannels;
        metaData[arrayIndex++] = GetControlBlock2Byte();
        StoreValue(BaseTemperature, metaData, ref arrayIndex, BASE_TEMPERATURE_SIZE);
        StoreValue(FPGATemperature, metaData, ref arrayIndex, FPGA_TEMPERATURE_SIZE);

        // copy 2 bytes we've been passed represeing the unused_bytes_after_FPGA_Temperarure entry
        Array.Copy(UnusedBytesAfterFPGATemperature, 0, metaData, arrayIndex, UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE);
        arrayIndex += UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE;

        metaData[arrayIndex] = 0xff;
        metaData[arrayIndex] -= (byte)(UseShiftedAveraging ? TEST_USE_SHIFTED_AVERAGING_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsStackedFrame ? TEST_IS_STACKED_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsHighFrame ? TEST_IS_HIGH_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsMergedFrame ? TEST_IS_MERGED_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsSoftwareBinning ? TEST_IS_SOFTWARE_BINNING_MASK : 0);
        arrayIndex++;
        StoreValue(TestLowGainAbsolute, metaData, ref arrayIndex, TEST_LOW_GAIN_ABSOLUTE_SIZE);
        StoreValue(TestHighGainAbsolute, metaData, ref arrayIndex, TEST_HIGH_GAIN_ABSOLUTE_SIZE);

        // CaptureString must be at most 30 characters. A shorter string leaves the rest of the
        // field 0, and the index moves by the full field width regardless.
        Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metaData, arrayIndex, CaptureString.Length);
        arrayIndex += TIMESTAMP_SIZE;

        // Raw position words are written; the derived hemisphere, degree and minute properties are
        // not used.
        StoreValue(LatitudeRaw, metaData, ref arrayIndex, LATITUDE_SIZE);

        StoreValue(LongitudeRaw, metaData, ref arrayIndex, LONGITUDE_SIZE);

        // StoreString truncates to 12 bytes, leaves a null or empty string as zeros, and always
        // advances the index by 12.
        StoreString(LanvenoPilotVersion, metaData, ref arrayIndex, FLIPILOT_VERSION_SIZE);
        StoreString(LibLanvenoProVersion, metaData, ref arrayIndex, LIB_LANVENO_PRO_VERSION_SIZE);
        metaData[arrayIndex++] = HorizontalPixelSize;
        metaData[arrayIndex++] = VerticalPixelSize;

        StoreValue((BlackLevelAdjustHigh & 0xFFFFFFL) << 8, metaData, ref arrayIndex, BLACK_LEVEL_ADJUST_HIGH_SIZE + 1);
        arrayIndex--;//correct for when value has only 23 bits + 1/2 bit
        StoreValue(BlackLevelSunHigh & 0xFFFF, metaData, ref arrayIndex, BLACK_LEVEL_SUN_HIGH_SIZE);

        // Copies the whole tail array; a 25-byte array ends the block exactly at 246 bytes.
        Array.Copy(UnusedBytesAfterLongitude, 0, metaData, arrayIndex, UnusedBytesAfterLongitude.Length);
      } else {
        // Version-3 layout, also used for any version other than 1 or 2.
        StoreValue(FirmwareVersion, metaData, ref arrayIndex, FIRMWARE_VERSION_SIZE);
        StoreValue(TemperatureSetPoint & 0xFFFF, metaData, ref arrayIndex, TEMPERATURE_SET_POINT_SIZE);
        metaData[arrayIndex++] = CoolerDutyCycle;
        metaData[arrayIndex++] = (byte)SensorPixelBitDepth;
        // we don't want to overwrite the first 4 bits, so can't use dataByte |= 
        metaData[arrayIndex++] = (byte)((DataZeroPoint << 4) + (DataPixelBitDepth - 1));

        StoreValue(HorizontalPixels, metaData, ref arrayIndex, HORIZONTAL_PIXELS_SIZE);
        StoreValue(VerticalPixels, metaData, ref arrayIndex, VERTICAL_PIXELS_SIZE);
        StoreValue(ExposureTime, metaData, ref arrayIndex, EXPOSURE_TIME_SIZE);
        StoreValue(SensorColdTemp & 0xFFFF, metaData, ref arrayIndex, SENSOR_BASE_TEMP_SIZE);
        StoreValue(SensorTemp & 0xFFFF, metaData, ref arrayIndex, SENSOR_TEMP_SIZE);
        metaData[arrayIndex++] = (byte)GlobalGain;
        metaData[arrayIndex++] = (byte)LowGain;
        metaData[arrayIndex++] = (byte)HighGain;
        metaData[arrayIndex++] = (byte)PostDummyPixelsPerRow;
        metaData[arrayIndex++] = (byte)PreDummyPixelsPerRow;
        metaData[arrayIndex++] = (byte)((DeadPixelCorrection ? DEAD_PIXEL_CORRECTION_MASK : 0) +
                                        (PixelOrderedImage ? PIXEL_ORDERED_IMAGE_MASK : 0) +
                                        (HDRMode ? HDR_MODE : 0) +
                                        (LowNoise ? LOW_NOISE_MASK : 0) +
                                        (LowDarkCurrent ? LOW_DARK_CURRENT_MASK : 0) +
                                        (HorizontalScanDirectionInvert ? HORIZONTAL_SCAN_DIRECTION_INVERT_MASK : 0) +
                                        (VerticalScanDirectionInvert ? VERTICAL_SCAN_DIRECTION_INVERT_MASK : 0) +
                                        (NonRowAlignedImage ? NON_ROW_ALLIGNED_IMAGE_MASK : 0));
        // Horizontal binning is two bytes here, in the positions where the older layouts hold the
        // two one-byte binnings.
        StoreValue(HorizontalBinning, metaData, ref arrayIndex, HORIZONTAL_BINNING_V3_SIZE);
        StoreValue((BlackLevelAdjust & 0xFFFFFFL) << 8, metaData, ref arrayIndex, BLACK_LEVEL_ADJUST_SIZE + 1);
        arrayIndex--;
        StoreValue(BlackLevelSun & 0xFFFF, metaData, ref arrayIndex, BLACK_LEVEL_SUN_SIZE);
        var convertedValue = ShutterOpenDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = ShutterCloseDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = IlluminationStartDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        convertedValue = IlluminationStopDelay;
        if (convertedValue < 0) { convertedValue *= -1; convertedValue += NEGATIVE_BYTE_MASK; }
        StoreValue(convertedValue, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStartRow, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStartColumn, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStopRow, metaData, ref arrayIndex, 2);
        StoreValue(TrackingStopColumn, metaData, ref arrayIndex, 2);
        StoreValue(ImageStartRow, metaData, ref arrayIndex, 2);
        StoreValue(ImageStartColumn, metaData, ref arrayIndex, 2);
        StoreValue(ImageStopRow, metaData, ref arrayIndex, 2);
        StoreValue(ImageStopColumn, metaData, ref arrayIndex, 2);
        StoreValue(TrackingFramesPerImageFrame, metaData, ref arrayIndex, 2);
        StoreValue(FrameNumber, metaData, ref arrayIndex, 2);
        StoreValue(StartingExposureRow, metaData, ref arrayIndex, 2);

				#region Pre/Post dummy rows

				/***
         *           
         *  PreDummyRows (12 bits) and PostDummyRows (12 bits) share 3 bytes:
         *                  [0]                     [1]                 [2]
         *  || Pre 7..0                      || Post 3..0 | Pre 11..8  || Post 11..4            ||
         *
         */
				metaData[arrayIndex] = (byte)(PreDummyRows & 0xff);
				metaData[arrayIndex + 1] = (byte)(((PreDummyRows & 0xf00) >> 8) | ((PostDummyRows & 0xf) << 4));
				metaData[arrayIndex + 2] = (byte)((PostDummyRows & 0xff0) >> 4);

				arrayIndex += PRE_DUMMY_ROWS_SIZE;

				#endregion Pre/Post dummy rows

				metaData[arrayIndex++] = (byte)NumberOfDataChannels;
        metaData[arrayIndex++] = GetControlBlock2Byte();
        StoreValue(BaseTemperature, metaData, ref arrayIndex, BASE_TEMPERATURE_SIZE);
        StoreValue(FPGATemperature, metaData, ref arrayIndex, FPGA_TEMPERATURE_SIZE);
        // Vertical binning takes the two bytes that the older layouts fill from
        // UnusedBytesAfterFPGATemperature.
        StoreValue(VerticalBinning, metaData, ref arrayIndex, VERTICAL_BINNING_V3_SIZE);

				metaData[arrayIndex] = 0xff;
        metaData[arrayIndex] -= (byte)(UseShiftedAveraging ? TEST_USE_SHIFTED_AVERAGING_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsStackedFrame ? TEST_IS_STACKED_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsHighFrame ? TEST_IS_HIGH_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsMergedFrame ? TEST_IS_MERGED_FRAME_MASK : 0);
        metaData[arrayIndex] -= (byte)(IsSoftwareBinning ? TEST_IS_SOFTWARE_BINNING_MASK : 0);
        arrayIndex++;
        StoreValue(TestLowGainAbsolute, metaData, ref arrayIndex, TEST_LOW_GAIN_ABSOLUTE_SIZE);
        StoreValue(TestHighGainAbsolute, metaData, ref arrayIndex, TEST_HIGH_GAIN_ABSOLUTE_SIZE);

        Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metaData, arrayIndex, CaptureString.Length);
        arrayIndex += TIMESTAMP_SIZE;

        StoreValue(LatitudeRaw, metaData, ref arrayIndex, LATITUDE_SIZE);

        StoreValue(LongitudeRaw, metaData, ref arrayIndex, LONGITUDE_SIZE);

        StoreString(LanvenoPilotVersion, metaData, ref arrayIndex, FLIPILOT_VERSION_SIZE);
        StoreString(LibLanvenoProVersion, metaData, ref arrayIndex, LIB_LANVENO_PRO_VERSION_SIZE);
        metaData[arrayIndex++] = HorizontalPixelSize;
        metaData[arrayIndex++] = VerticalPixelSize;

        StoreValue((BlackLevelAdjustHigh & 0xFFFFFFL) << 8, metaData, ref arrayIndex, BLACK_LEVEL_ADJUST_HIGH_SIZE + 1);
        arrayIndex--;//correct for when value has only 23 bits + 1/2 bit
        StoreValue(BlackLevelSunHigh & 0xFFFF, metaData, ref arrayIndex, BLACK_LEVEL_SUN_HIGH_SIZE);

        // Copies the tail array as it is. A 25-byte array, such as the default constructor's,
        // fills only the first 25 of the 163 tail bytes and leaves 138 at 0.
        Array.Copy(UnusedBytesAfterLongitude, 0, metaData, arrayIndex, UnusedBytesAfterLongitude.Length);
      }
      return metaData;
    }
    #region Public Convert and Get methods

    /// <param name="sensorTemp"></param>
    /// <remarks>12-bit, 2's complement signed number and LSB = 100mC (0.1C)</remarks>
    public static string GetConvertedTemperature(int sensorTemp) {
			// Bit 15 is the sign and bits 14 to 0 are the magnitude in tenths of a degree: 0x80C8
			// gives -20.0 and 0x00FA gives 25.0.
			var sign = ((sensorTemp & NEGATIVE_SHORT_MASK) == NEGATIVE_SHORT_MASK) ? -1 : 1;
      double temp = (sensorTemp & NEGATIVE_SHORT_CLEAR_MASK) * (double)sign / 10;
      return $"{temp:0.0}";
    }

    /// <summary>
    /// Splits the 100-ns tick count into hours, minutes, seconds and milliseconds and combines them
    /// with the capture date; 486,152,500,000 ticks become 13:30:15.250. DateTime throws
    /// ArgumentOutOfRangeException when a part is out of range, such as a count beyond one day or a
    /// year of 0. The / in the format is replaced by the current culture's date separator.
    /// </summary>
    public string GetCaptureTime() {
      // Ticks to milliseconds, keeping the fraction; the cast to int in the DateTime call drops
      // anything below a millisecond.
      double captureTime = CaptureTime / 10000.0;
      long hour = (long)(captureTime / MILLISECS_PER_HOUR);
      captureTime -= hour * MILLISECS_PER_HOUR;

      long minute = (long)(captureTime / MILLISECS_PER_MIN);
      captureTime -= minute * MILLISECS_PER_MIN;

      long second = (long)(captureTime / MILLISECS_PER_SEC);
      captureTime -= second * MILLISECS_PER_SEC;

      DateTime dt = new DateTime(CaptureYear, CaptureMonth, CaptureDay, (int)hour,
          (int)minute, (int)second, (int)captureTime);

      return dt.ToString("MM/dd/yyyy HH:mm:ss.fff");
    }

    /// <summary>
    /// The value is the gain times 100: 100 prints 1.000 and 94 prints 0.940.
    /// </summary>
    public string GetGainAbsoluteString(int gainAbsolute) {
      return $"{gainAbsolute * 0.01:0.000}";
    }
    #endregion Public Convert and Get methods

    #region Private Array Manipulation Methods
    /// <summary>
    /// The control byte after the data channels. It starts with all bits set, and each false flag
    /// clears its own bit with an AND mask. Bits not covered by a flag stay 1.
    /// </summary>
    private byte GetControlBlock2Byte() {
      // A back-side-illuminated, unlocked frame with no quadrant flags gives 0xFF & 0xBF & 0xDF &
      // 0xEF & 0xF7 & 0xFB = 0x83. With every flag true the byte stays 0xFF.
      var value = (byte)0xff;
      value = (byte)(value & (BackSideIlluminated ? BACK_SIDE_ILLUMINATED_ON_MASK : BACK_SIDE_ILLUMINATED_OFF_MASK));
      value = (byte)(value & (GPSLocked ? GPS_LOCKED_ON_MASK : GPS_LOCKED_OFF_MASK));
      value = (byte)(value & (QuadrantUpperLeft ? QUADRANT_ON_MASK : QUADRANT_UPPER_LEFT_OFF_MASK));
      value = (byte)(value & (QuadrantUpperRight ? QUADRANT_ON_MASK : QUADRANT_UPPER_RIGHT_OFF_MASK));
      value = (byte)(value & (QuadrantLowerLeft ? QUADRANT_ON_MASK : QUADRANT_LOWER_LEFT_OFF_MASK));
      return (byte)(value & (QuadrantLowerRight ? QUADRANT_ON_MASK : QUADRANT_LOWER_RIGHT_OFF_MASK));
    }

    /// <summary>
    /// Writes a 2-, 4- or 8-byte unsigned value and advances the index by the size; any other size
    /// writes nothing and leaves the index alone. The Convert calls throw OverflowException for
    /// negative values or values too large for the width, which is why signed fields are masked
    /// before they reach here.
    /// </summary>
    private static void StoreValue(object value, byte[] metaData, ref int arrayIndex, int size) {
      byte[] b = null;
      switch (size) {
        case 2:
          // MIN: 0  MAX: 65,535  (FFFF)
          b = BitConverter.GetBytes(Convert.ToUInt16(value));
          break;

        case 4:
          b = BitConverter.GetBytes(Convert.ToUInt32(value));
          break;

        case 8:
          b = BitConverter.GetBytes(Convert.ToUInt64(value));
          break;
      }

      if (b != null) {
        // BitConverter gives host byte order; reversing it puts the most significant byte first on
        // a little-endian host.
        Array.Reverse(b);
        Array.Copy(b, 0, metaData, arrayIndex, size);
        arrayIndex += size;
      }
    }

    /// <summary>
    /// Writes the ASCII text of value into a field of size bytes and advances arrayIndex by size.
    /// </summary>
    private static void StoreString(string value, byte[] metaData, ref int arrayIndex, int size) {
      // A null or empty value leaves the field as zeros. Longer text is cut to size, and
      // Encoding.ASCII encodes non-ASCII characters as question marks.
      if (!string.IsNullOrEmpty(value)) {
        var b = Encoding.ASCII.GetBytes(value);
        Array.Copy(b, 0, metaData, arrayIndex, Math.Min(b.Length, size));
      }
      arrayIndex += size;
    }
    #endregion Private Array Manipulation Methods
  }
}
