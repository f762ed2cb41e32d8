/*
 * Converts camera frames between in-memory pixel arrays and FITS files through the nom.tam.fits
 * library, and lists a file's header cards. Every writer builds each image unit with MakeHDU.
 * MakeHDU attaches the pixel buffer, sets two axes, calls SaveMetaData to turn the frame metadata
 * into cards, then adds the standard and capture cards. The writer then wraps the unit in a Fits
 * object and writes it through a BufferedFile. Readers open a file, take the first image unit (or
 * the first two for the dual reader) and flatten its rows into one array in row order. Every
 * public method except the object-buffer Write catches exceptions, traces them and returns false,
 * null, default or a partly filled dictionary.
 */
using ElvoLor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace FitsUtilities
{
	/// <summary>
	/// Every member is static and no field holds state between calls, so the methods can be called
	/// in any order and from any caller.
	/// </summary>
	public static class FitsUtils
	{
		#region Private types and conts
		/// <summary>
		/// Header keywords used by MakeHDU and SaveMetaData; each value fits the eight-character
		/// FITS keyword limit. Several are used through nameof, which yields the field name rather
		/// than the value, so for SIMPLE, BITPIX, NAXIS, EGAIN, CCDSPEED and FILTER the field name
		/// and its value must stay identical.
		/// </summary>
		private static class Constants
		{
			public const string NAXIS = "NAXIS";
			public const string AXIS_1 = "NAXIS1";
			public const string AXIS_2 = "NAXIS2";
			public const string BZERO = "BZERO";
			public const string BSCALE = "BSCALE";
			public const string FILTER = "FILTER";
			public const string CCDSPEED = "CCDSPEED";
			public const string EGAIN = "EGAIN";
			public const string SIMPLE = "SIMPLE";
			public const string BITPIX = "BITPIX";
			public const string LANVENO_ASCOM_VER = "FLIASCOM";
			public const string BACK_SIDE_ILLUMINATED = "BKSDILL";
			public const string BASE_TEMPERATURE = "BASETEMP";
			public const string BINNING_X = "XBINNING";
			public const string BINNING_Y = "YBINNING";
			public const string BLACK_LEVEL_ADJUST = "BLKLVLAD";
			public const string BLACK_LEVEL_SUN = "BLKLVLSN";
			public const string CAMERA_MODEL = "INSTRUME";
			public const string CAPTURE_TIME = "DATE-OBS";
			public const string CCD_TEMPERATURE = "CCD-TEMP";
			public const string DEAD_PIXEL_CORRECTION = "DEADPXCR";
			public const string EXPOSURE_TIME = "EXPTIME";
			public const string FILE_CREATE_TIME = "DATE";
			public const string FIRMWARE_VERSION = "FIRMVER";
			public const string FPGA_TEMPERATURE = "FPGATEMP";
			public const string FRAME_NUMBER = "FRAMENUM";
			public const string GEO_LAT = "GEO_LAT";
			public const string GEO_LONG = "GEO_LONG";
			public const string GPS_LOCK = "GPS_LOCK";
			public const string FRAME_TYPE = "FRAMETYP";
			public const string HDR_MODE = "HDR-MODE";
			public const string HORIZONTAL_SCAN_DIRECTION_INVERT = "HRZDIRIN";
			public const string ILLUMINATION_START_DELAY = "ILLSTRDL";
			public const string ILLUMINATION_STOP_DELAY = "ILLSTPDL";
			public const string IMAGE_STOP_COLUMN = "IMGSTPCL";
			public const string IMAGE_STOP_ROW = "IMGSTPRW";
			public const string IS_STACKED_FRAME = "ISSTKFRM";
			public const string LIBFLIPRO_VERSION = "FLIBVER";
			public const string LOW_DARK_CURRENT = "LOWDARK";
			public const string LOW_NOISE = "LOWNOISE";
			public const string METADATA_VERSION = "METAVER";
			public const string NON_ROW_ALLIGNED_IMAGE = "NONRWALL";
			public const string NUM_OF_DATA_CHANNELS = "NUMDTCH";
			public const string PIXEL_SIZE_X = "XPIXSZ";
			public const string PIXEL_SIZE_Y = "YPIXSZ";
			public const string PIXEL_ORDERED_IMAGE = "PXLORDIM";
			public const string POST_REFERENCE_ROW = "PSTREFRW";
			public const string PRE_REFERENCE_ROW = "PREREFRW";
			public const string POST_REFERENCE_PIXELS_PER_ROW = "RFPXLPRW";
			public const string PRE_REFERENCE_PIXELS_PER_ROW = "PRFPXPRW";
			public const string SENSOR_PIXEL_BIT_DEPTH = "SNRPXLDP";
			public const string SENSOR_TEMPERATURE = "SENSTEMP";
			public const string SERIAL_NUMBER = "SERIAL";
			public const string SHUTTER_CLOSE_DELAY = "SHUTCLDL";
			public const string SHUTTER_OPEN_DELAY = "SHUTOPDL";
			public const string STARTING_EXPOSURE_ROW = "STRTEXRW";
			public const string SUBFRAME_ORIGIN_X = "XORGSUBF";
			public const string SUBFRAME_ORIGIN_Y = "YORGSUBF";
			public const string TRACKING_FRAMES_PER_IMAGE = "TRKFRMPR";
			public const string TRACKING_START_COLUMN = "TRKSTRCL";
			public const string TRACKING_START_ROW = "TRKSTRRW";
			public const string TRACKING_STOP_COLUMN = "TRKSTPCL";
			public const string TRACKING_STOP_ROW = "TRKSTPRW";
			public const string USE_SHIFTED_AVERAGING = "USSFTAVE";
			public const string VERTICAL_SCAN_DIRECTION_INVERT = "VRTDIRIN";
		}
		/// <summary>
		/// Card comment text, paired with Constants by field name; the writers pass the same-named
		/// field from each class for a card's keyword and comment.
		/// </summary>
		private static class Comments
		{
			public const string NAXIS = "ChannelNumber of data axes";
			public const string AXIS_1 = "The X Axis of Image";
			public const string AXIS_2 = "The Y Axis of Image";
			public const string BZERO = "Offset data range to that of unsigned short";
			public const string BSCALE = "Default scaling factor";
			public const string FILTER = "Filter wheel name if installed";
			public const string CCDSPEED = "Readout speed";
			public const string EGAIN = "Electronic gain ID";
			public const string SIMPLE = "File does conform to FITS standard";
			public const string BITPIX = "ChannelNumber of bits per data pixel";
			public const string LANVENO_ASCOM_VER = "LANVENO ASCOM Driver version";
			public const string BACK_SIDE_ILLUMINATED = "Back Side Illuminated";
			public const string BASE_TEMPERATURE = "Heatsink Temperature (C)";
			public const string BINNING_X = "Binning factor used on the X axis";
			public const string BINNING_Y = "Binning factor used on the Y axis";
			public const string BLACK_LEVEL_ADJUST = "Black Level Adjust value";
			public const string BLACK_LEVEL_SUN = "Black Level Sun value";
			public const string CAMERA_MODEL = "Camera Model";
			public const string CAPTURE_TIME = "YYYY-MM-DDThh:mm:ss observation start, UT";
			public const string CCD_TEMPERATURE = "CCD Temperature (C)";
			public const string DEAD_PIXEL_CORRECTION = "Dead Pixel Correction flag";
			public const string EXPOSURE_TIME = "Duration of exposure in seconds";
			public const string FILE_CREATE_TIME = "File create date";
			public const string FIRMWARE_VERSION = "Firmware Version";
			public const string FPGA_TEMPERATURE = "FPGA Temperature (C)";
			public const string FRAME_NUMBER = "Frame ChannelNumber";
			public const string GEO_LAT = "[deg] Geocentric latitude";
			public const string GEO_LONG = "[deg] Geocentric longitude";
			public const string GPS_LOCK = "GPS Present at Capture Time";
			public const string FRAME_TYPE = "Frame type (Low/High/Merged)";
			public const string HDR_MODE = "Image captured in HDR Mode";
			public const string HORIZONTAL_SCAN_DIRECTION_INVERT = "Horizontal Scan Direction Invert flag";
			public const string ILLUMINATION_START_DELAY = "Illumination Start Delay";
			public const string ILLUMINATION_STOP_DELAY = "Illumination Stop Delay";
			public const string IMAGE_STOP_COLUMN = "Image Stop Column";
			public const string IMAGE_STOP_ROW = "Image Stop Row";
			public const string IS_STACKED_FRAME = "Is Stacked Frame flag";
			public const string LIBFLIPRO_VERSION = "LibLanvenoPro Version";
			public const string LOW_DARK_CURRENT = "Low Dark Current flag";
			public const string LOW_NOISE = "Low Noise flag";
			public const string METADATA_VERSION = "Metadata Version";
			public const string NON_ROW_ALLIGNED_IMAGE = "Non-Row Alligned Image flag";
			public const string NUM_OF_DATA_CHANNELS = "ChannelNumber Of Data Channels";
			public const string PIXEL_SIZE_X = "Physical X dimension of the sensor's pixels in microns";
			public const string PIXEL_SIZE_Y = "Physical Y dimension of the sensor's pixels in microns";
			public const string PIXEL_ORDERED_IMAGE = "Pixel Ordered Image flag";
			public const string POST_REFERENCE_ROW = "ChannelNumber of Post-Reference Rows";
			public const string PRE_REFERENCE_ROW = "ChannelNumber of Pre-Reference Rows";
			public const string POST_REFERENCE_PIXELS_PER_ROW = "Number of Post Reference pixels per row";
			public const string PRE_REFERENCE_PIXELS_PER_ROW = "Number of Pre Reference pixels per row";
			public const string SENSOR_PIXEL_BIT_DEPTH = "Sensor Pixel Depth capability";
			public const string SENSOR_TEMPERATURE = "Sensor Temperature (C)";
			public const string SERIAL_NUMBER = "Camera serial number";
			public const string SHUTTER_CLOSE_DELAY = "Shutter Close Delay";
			public const string SHUTTER_OPEN_DELAY = "Shutter Open Delay";
			public const string STARTING_EXPOSURE_ROW = "Starting Exposure Row";
			public const string SUBFRAME_ORIGIN_X = "Subframe origin on X axis";
			public const string SUBFRAME_ORIGIN_Y = "Subframe origin on Y axis";
			public const string TRACKING_FRAMES_PER_IMAGE = "Tracking Frames Per Image Frame";
			public const string TRACKING_START_COLUMN = "Tracking Start Column";
			public const string TRACKING_START_ROW = "Tracking Start Row";
			public const string TRACKING_STOP_COLUMN = "Tracking Stop Column";
			public const string TRACKING_STOP_ROW = "Tracking Stop Row";
			public const string USE_SHIFTED_AVERAGING = "Shifted Averaging used flag";
			public const string VERTICAL_SCAN_DIRECTION_INVERT = "Vertical Scan Direction Invert flag";
		}
		#endregion Private types and conts

		/// <summary>
		/// Writes one unsigned 16-bit frame whose array is indexed [x, y]. Returns true only once
		/// the file has been written; any exception, including a failed open, is traced and gives
		/// false.
		/// </summary>
		public static bool Write(string filePath, ushort[,] image, LanvenoProFrameMetadata frameMetaData, double gain,
			DateTime expStartTime, string filterWheelName, string ascomVersion, string cameraSpeed)
		{
			bool ret = false;
			try
			{
				// Width comes from the first dimension and height from the second, so the incoming
				// array is indexed by column first. A 3 x 2 image arrives as ushort[3, 2] and is
				// copied into ushort[2, 3], one array row per y, matching the NAXIS1 = width,
				// NAXIS2 = height header that MakeHDU sets.
				int width = image.GetLength(0);
				int height = image.GetLength(1);
				ushort[,] fitsImage = new ushort[height, width];
				// Transpose the image
				for (int y = 0; y < height; ++y)
				{
					for (int x = 0; x < width; ++x)
					{
						fitsImage[y, x] = image[x, y];
					}
				}

				// No bzero argument is passed, so this frame's BZERO card is 0.
				nom.tam.fits.Fits f = new nom.tam.fits.Fits();
				f.AddHDU(MakeHDU(frameMetaData, fitsImage, width, height, gain, expStartTime, filterWheelName, ascomVersion, cameraSpeed));

				// The path is opened for read and write with shared access, and the using block
				// disposes the file once the single HDU has been written.
				using (nom.tam.util.BufferedFile bf = new nom.tam.util.BufferedFile(filePath, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					f.Write(bf);
				}
				ret = true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			return ret;
		}

		/// <summary>
		/// Writes Int32 samples indexed [x, y] as signed 16-bit pixels, transposing as the ushort
		/// overload does and clamping each value before the narrowing cast so it can never wrap.
		/// clipZero selects the range: 0..32767 when true, -32768..32767 when false. Returns true
		/// when the file is written and false after a traced exception.
		/// </summary>
		public static bool WriteAsInt16(string filePath, Int32[,] image, LanvenoProFrameMetadata frameMetaData, double gain,
			DateTime expStartTime, string filterWheelName, string ascomVersion, string cameraSpeed, bool clipZero = true)
		{
			bool ret = false;
			try
			{
				int width = image.GetLength(0);
				int height = image.GetLength(1);
				Int16[,] fitsImage = new Int16[height, width];
				// Transpose the image
				for (int y = 0; y < height; ++y)
				{
					if (clipZero)
					{
						for (int x = 0; x < width; ++x)
						{
							int val = image[x, y];
							// Example with clipZero: -5 becomes 0 and 40000 becomes 32767.
							if (val < 0) val = 0;
							else if (val > Int16.MaxValue) val = Int16.MaxValue;
							fitsImage[y, x] = (Int16)val;
						}
					}
					else
					{
						for (int x = 0; x < width; ++x)
						{
							int val = image[x, y];
							// Without clipZero only the Int16 limits apply: -40000 becomes -32768
							// while -5 stays -5.
							if (val < Int16.MinValue) val = Int16.MinValue;
							else if (val > Int16.MaxValue) val = Int16.MaxValue;
							fitsImage[y, x] = (Int16)val;
						}
					}
				}

				nom.tam.fits.Fits f = new nom.tam.fits.Fits();
				// BZERO is 0 when clipping to zero and 32768 otherwise. ReadAsUInt16 adds BZERO to
				// every raw sample on reading, so a stored -32768 comes back as 0 when BZERO is
				// 32768.
				f.AddHDU(MakeHDU(frameMetaData, fitsImage, width, height, gain, expStartTime, filterWheelName, ascomVersion, cameraSpeed, clipZero ? 0 : 32768));

				using (nom.tam.util.BufferedFile bf = new nom.tam.util.BufferedFile(filePath, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					f.Write(bf);
				}
				ret = true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			return ret;
		}

		/// <summary>
		/// Writes one float frame that is already flat and in row order, so no transpose is done.
		/// The array must hold width * height values; MakeHDU takes the axes from these arguments,
		/// not from the array.
		/// </summary>
		public static bool Write(string filePath, float[] image, int width, int height, LanvenoProFrameMetadata frameMetaData, double gain,
			DateTime expStartTime, string filterWheelName, string ascomVersion, string cameraSpeed)
		{
			bool ret = false;
			try
			{
				nom.tam.fits.Fits f = new nom.tam.fits.Fits();
				f.AddHDU(MakeHDU(frameMetaData, image, width, height, gain, expStartTime, filterWheelName, ascomVersion, cameraSpeed));

				using (nom.tam.util.BufferedFile bf = new nom.tam.util.BufferedFile(filePath, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					f.Write(bf);
				}
				f.Close();
				ret = true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			return ret;
		}

		/// <summary>
		/// Writes two equally sized float frames into one file as two HDUs. Each frame has its own
		/// metadata and gain, while the start time, filter name, ASCOM version string and camera
		/// speed are shared. ReadAsFloatDual reads such a file back.
		/// </summary>
		public static bool Write(string filePath, float[] image1, float[] image2, int width, int height,
			LanvenoProFrameMetadata frameMetaData1, double gain1, LanvenoProFrameMetadata frameMetaData2, double gain2,
			DateTime expStartTime, string filterWheelName, string ascomVersion, string cameraSpeed)
		{
			bool ret = false;
			try
			{
				nom.tam.fits.Fits f = new nom.tam.fits.Fits();
				// Order matters: the first unit added becomes the primary HDU, which is the only
				// one the single-image readers and GetCards look at.
				f.AddHDU(MakeHDU(frameMetaData1, image1, width, height, gain1, expStartTime, filterWheelName, ascomVersion, cameraSpeed));
				f.AddHDU(MakeHDU(frameMetaData2, image2, width, height, gain2, expStartTime, filterWheelName, ascomVersion, cameraSpeed));

				using (nom.tam.util.BufferedFile bf = new nom.tam.util.BufferedFile(filePath, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					f.Write(bf);
				}
				f.Close();
				ret = true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			return ret;
		}

		/// <summary>
		/// Writes any buffer MakeHDU accepts, with a caller-chosen BZERO. It returns nothing and
		/// has no catch. Header-card errors are still traced inside MakeHDU, but failures in
		/// building the HDU itself, opening the file or writing reach the caller.
		/// </summary>
		public static void Write(string filePath, object image, int width, int height, LanvenoProFrameMetadata frameMetaData, double gain,
			DateTime expStartTime, string filterWheelName, string ascomVersion, string cameraSpeed, int bzero = 0)
		{
			Stopwatch sw = Stopwatch.StartNew();
			var hdu = MakeHDU(frameMetaData, image, width, height, gain, expStartTime, filterWheelName, ascomVersion, cameraSpeed, bzero);
			nom.tam.fits.Fits f = new nom.tam.fits.Fits();
			f.AddHDU(hdu);

			// The time taken so far covers building the HDU and its header.
			long makeHeaderMs = sw.ElapsedMilliseconds;

			using (nom.tam.util.BufferedFile bf = new nom.tam.util.BufferedFile(filePath, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				f.Write(bf);
				// Both figures read the same running stopwatch, so the second is the total since
				// the start, header time included. For example, 5 then 40 means about 35 ms went
				// to the file write.
				Trace.WriteLine(
					$"FITS save timing: " +
					$"make header = {makeHeaderMs}" + "\t" +
					$"disk I/O = {sw.ElapsedMilliseconds}");
			}
		}

		/// <summary>
		/// Reads the first HDU as an image and flattens its rows, one after another, into a float
		/// array of width * height. Returns null when the file does not exist or anything fails,
		/// including a first HDU that is not an ImageHDU. Raw values are copied without applying
		/// BZERO or BSCALE.
		/// </summary>
		public static float[] Read(string filePath)
		{
			if (!File.Exists(filePath)) return null;

			try
			{
				nom.tam.fits.Fits f = new nom.tam.fits.Fits(filePath);
				var hdu = (nom.tam.fits.ImageHDU)f.ReadHDU();
				// For a 2-D image the kernel is an array of row arrays; for any other shape the
				// as-cast yields null, and the later Length access throws into the catch.
				Array[] imageInfo = hdu.Kernel as Array[];

				// Only the product of the two axes is used, to size the result, so their order
				// does not affect the output.
				int width = hdu.Axes[0];
				int height = hdu.Axes[1];

				float[] img = new float[width * height];
				for (int index = 0, destIndex = 0; index < imageInfo.Length; index++)
				{
					Array imgRow = imageInfo[index];
					// Array.Copy widens each element to float, so short or int rows are accepted.
					// A row type that cannot widen to float, such as double, makes it throw, and
					// the method returns null.
					Array.Copy(imgRow, 0, img, destIndex, imgRow.Length);
					destIndex += imgRow.Length;
				}

				return img;
			}
			catch(Exception ex)
			{
				Trace.TraceError($"Read() exception reading file '{filePath}': {ex.Message}");
			}

			return null;
		}

		/// <summary>
		/// Reads the first image HDU into a flat Int16 array of raw values, without applying BZERO
		/// or BSCALE. Returns null on a missing file or any exception.
		/// </summary>
		public static Int16[] ReadAsInt16(string filePath)
		{
			if (!File.Exists(filePath)) return null;

			try
			{
				var fits = new nom.tam.fits.Fits(filePath);
				var hdu = (nom.tam.fits.ImageHDU)fits.ReadHDU();
				Array[] imageInfo = hdu.Kernel as Array[];

				int width = hdu.Axes[0];
				int height = hdu.Axes[1];
				Int16[] img = new Int16[width * height];

				// dataArr is a reused staging row. It starts with height elements and is replaced
				// by a larger array whenever a row is longer; for a 100-wide, 50-high image it
				// grows once to 100 and is then reused for every row.
				double[] dataArr = new double[height];
				int index;
				int destIndex;
				for (index = 0, destIndex = 0; index < imageInfo.Length; index++)
				{
					Array imgRow = imageInfo[index];
					if (dataArr.Length < imgRow.Length)
						dataArr = new double[imgRow.Length];
					// Copying into double widens any of the usual numeric element types, so one
					// conversion loop serves rows of byte, short, int, float or double.
					Array.Copy(imgRow, 0, dataArr, 0, imgRow.Length);
					for (int x = 0; x < imgRow.Length; x++)
					{
						// The double-to-Int16 cast truncates toward zero, so 12.9 becomes 12.
						img[destIndex + x] = (Int16)dataArr[x];
					}
					destIndex += imgRow.Length;
				}

				return img;
			}
			catch (Exception ex)
			{
				Trace.TraceError($"ReadAsInt16() exception reading file '{filePath}': {ex.Message}");
			}

			return null;
		}

		/// <summary>
		/// Works like ReadAsInt16 but computes bscale * raw + bzero from the header before the
		/// cast, which turns a signed 16-bit file written with BZERO 32768 back into unsigned
		/// values.
		/// </summary>
		public static UInt16[] ReadAsUInt16(string filePath)
		{
			if (!File.Exists(filePath)) return null;

			try
			{
				var fits = new nom.tam.fits.Fits(filePath);
				var hdu = (nom.tam.fits.ImageHDU)fits.ReadHDU();
				double bzero = hdu.BZero;
				double bscale = hdu.BScale;
				Array[] imageInfo = hdu.Kernel as Array[];

				int width = hdu.Axes[0];
				int height = hdu.Axes[1];
				UInt16[] img = new UInt16[width * height];

				double[] dataArr = new double[height];
				int index;
				int destIndex;
				for (index = 0, destIndex = 0; index < imageInfo.Length; index++)
				{
					Array imgRow = imageInfo[index];
					if (dataArr.Length < imgRow.Length)
						dataArr = new double[imgRow.Length];
					Array.Copy(imgRow, 0, dataArr, 0, imgRow.Length);
					for (int x = 0; x < imgRow.Length; x++)
					{
						// Example: with BSCALE 1 and BZERO 32768, raw -32768 gives 0 and raw 32767
						// gives 65535. With BZERO 0 the raw values pass through apart from
						// truncation.
						img[destIndex + x] = (UInt16)(bscale * dataArr[x] + bzero);
					}
					destIndex += imgRow.Length;
				}

				return img;
			}
			catch (Exception ex)
			{
				Trace.TraceError($"ReadAsUInt16() exception reading file '{filePath}': {ex.Message}");
			}

			return null;
		}

		/// <summary>
		/// Accepts only a first HDU of 32-bit floats (BITPIX -32); any other type throws, is traced
		/// and gives null. As a result, ExtractFloatData's byte copy only sees float rows when
		/// called from here.
		/// </summary>
		public static float[] ReadAsFloat(string filePath)
		{
			if (!File.Exists(filePath)) return null;

			try
			{
				var fits = new nom.tam.fits.Fits(filePath);
				var hdu = (nom.tam.fits.ImageHDU)fits.ReadHDU();
				if (hdu.BitPix != -32) throw new Exception("BitPix != -32");

				return ExtractFloatData(hdu);
			}
			catch (Exception ex)
			{
				Trace.TraceError($"ReadAsFloat() exception reading file '{filePath}': {ex.Message}");
			}

			return null;
		}

		/// <summary>
		/// Flattens an HDU's row arrays with Buffer.BlockCopy, which copies bytes without
		/// converting types. The rows must therefore already be float, which both callers check
		/// through BITPIX before calling.
		/// </summary>
		private static float[] ExtractFloatData(nom.tam.fits.BasicHDU h)
		{
			var imageInfo = h.Kernel as Array[];

			int width = h.Axes[0];
			int height = h.Axes[1];
			var img = new float[width * height];
			int destIndex = 0;
			foreach(var imageRow in imageInfo)
			{
				// BlockCopy works in bytes, so the offset and the length are element counts times
				// four. With 100-pixel rows the second row starts at byte 400, which is float
				// element 100.
				Buffer.BlockCopy(imageRow, 0, img, destIndex * sizeof(float), imageRow.Length * sizeof(float));
				destIndex += imageRow.Length;
			}

			return img;
		}

		/// <summary>
		/// Reads every HDU in the file and returns the first two as float images. Gives (null,
		/// null) when the file is missing, any HDU is not an image, fewer than two exist, or any of
		/// them is not BITPIX -32.
		/// </summary>
		public static (float[] image1, float[] image2) ReadAsFloatDual(string filePath)
		{
			if (!File.Exists(filePath)) return default;

			try
			{
				var fits = new nom.tam.fits.Fits(filePath);
				// Cast throws InvalidCastException when any HDU is not an ImageHDU, so a table
				// extension anywhere in the file fails the whole read, even one after the first
				// two.
				var imageHdus = fits.Read().Cast<nom.tam.fits.ImageHDU>().ToArray();
				if (imageHdus.Length < 2) throw new Exception("num channels < 2");
				// The BITPIX test covers every HDU in the file, not only the two returned.
				if (imageHdus.Any(x => x.BitPix != -32)) throw new Exception("BitPix != -32");

				return (ExtractFloatData(imageHdus[0]), ExtractFloatData(imageHdus[1]));
			}
			catch (Exception ex)
			{
				Trace.TraceError($"ReadAsFloatDual() exception reading file '{filePath}': {ex.Message}");
			}

			return default;
		}

		/// <summary>
		/// Lists the first HDU's header cards as typed card objects keyed by keyword, echoing each
		/// to the console. A missing file gives an empty dictionary. On an exception, including an
		/// unrecognised value, the error is traced and the cards gathered so far are returned.
		/// </summary>
		public static Dictionary<string, FitsCardBase> GetCards(string filePath)
		{
			Dictionary<string, FitsCardBase> dict = new Dictionary<string, FitsCardBase>();
			if (!File.Exists(filePath)) return dict;

			try
			{
				nom.tam.fits.Fits fits = new nom.tam.fits.Fits(filePath);
				var hdu = (nom.tam.fits.ImageHDU)fits.ReadHDU();
				nom.tam.fits.Header header = hdu.Header;
				nom.tam.util.Cursor iter = header.GetCursor();
				// The loop stops at the first null entry or non-string key, so no card after it is
				// read.
				while (iter.MoveNext())
				{
					if (iter.Current == null) break;
					if (!(iter.Key is string key)) break;
					// A repeated keyword overwrites the earlier entry through the indexer, so the
					// last card with that keyword wins.
					nom.tam.fits.HeaderCard card = (nom.tam.fits.HeaderCard)((System.Collections.DictionaryEntry)iter.Current).Value;
					string cmt = card.Comment;
					string val = card.Value;
					bool isStr = card.IsStringValue;
					// Values are classified in a fixed order: string, empty, whole number, decimal
					// number, then T or F. So 16 becomes a long card, -15.5 fails the long parse
					// and becomes a double card, and T or F are tried only after both numeric
					// parses fail.
					if (isStr)
					{
						val = header.GetStringValue(key);
						dict[key] = new FitsStringCard(key, cmt, val);
						Console.WriteLine($"key={key}, value='{val}', comment='{cmt}'");
					}
					// A card without a value (FILTER when no filter wheel is named) is kept as a
					// string card without one.
					else if (string.IsNullOrEmpty(val))
					{
						dict[key] = new FitsStringCard(key, cmt, null);
						Console.WriteLine($"key={key}, no value, comment='{cmt}'");
					}
					else if (long.TryParse(val, out var lngVal))
					{
						dict[key] = new FitsLongCard(key, cmt, lngVal);
						Console.WriteLine($"key={key}, value={lngVal}, comment='{cmt}'");
					}
					else if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var lfVal))
					{
						dict[key] = new FitsDoubleCard(key, cmt, lfVal);
						Console.WriteLine($"key={key}, value={lfVal}, comment='{cmt}'");
					}
					else
					{
						var boolVal = false;
						switch (val)
						{
							case "T":
								Console.WriteLine($"key={key}, value=T, comment='{cmt}'");
								boolVal = true;
								break;
							case "F":
								Console.WriteLine($"key={key}, value=F, comment='{cmt}'");
								break;
							default:
								// Any other text throws, and the catch below ends the loop, so
								// keys after this card are missing from the result.
								throw new Exception("Unknown card value type: " + val);
						}
						dict[key] = new FitsBoolCard(key, cmt, boolVal);
					}
				}
			}
			catch(Exception ex)
			{
				Trace.TraceError($"GetCards() exception reading file '{filePath}': {ex.Message}");
			}

			return dict;
		}

		/// <summary>
		/// Card with a whole-number value; ValueStr keeps its text. Add appends the card to a
		/// header, and Insert passes keyPos through to the header's InsertValue.
		/// </summary>
		private class FitsLongCard : FitsCardBase
		{
			private long Value { get; }
			public FitsLongCard(string key, string comment, long value) : base(key, comment)
			{
				this.Value = value;
				ValueStr = value.ToString();
			}
			public override void Add(nom.tam.fits.Header header) => header.AddValue(Key, Value, Comment);
			public override void Insert(nom.tam.fits.Header header, string keyPos) =>
				header.InsertValue(Key, Value, Comment, keyPos);
		}
		/// <summary>
		/// Card with a floating-point value; ValueStr is formatted by double.ToString with the
		/// current culture.
		/// </summary>
		private class FitsDoubleCard : FitsCardBase
		{
			private double Value { get; }
			public FitsDoubleCard(string key, string comment, double value) : base(key, comment)
			{
				this.Value = value;
				ValueStr = value.ToString();
			}
			public override void Add(nom.tam.fits.Header header) => header.AddValue(Key, Value, Comment);
			public override void Insert(nom.tam.fits.Header header, string keyPos) =>
				header.InsertValue(Key, Value, Comment, keyPos);
		}
		/// <summary>
		/// Card with a text value. GetCards also uses it for cards that have no value, and then
		/// both Value and ValueStr are null.
		/// </summary>
		private class FitsStringCard : FitsCardBase
		{
			private string Value { get; }
			public FitsStringCard(string key, string comment, string value) : base(key, comment)
			{
				this.Value = value;
				ValueStr = value;
			}
			public override void Add(nom.tam.fits.Header header) => header.AddValue(Key, Value, Comment);
			public override void Insert(nom.tam.fits.Header header, string keyPos) =>
				header.InsertValue(Key, Value, Comment, keyPos);
		}
		/// <summary>
		/// Card with a logical value. ValueStr is "True" or "False" from bool.ToString, not the
		/// FITS letters T or F.
		/// </summary>
		private class FitsBoolCard : FitsCardBase
		{
			private bool Value { get; }
			public FitsBoolCard(string key, string comment, bool value) : base(key, comment)
			{
				this.Value = value;
				ValueStr = value.ToString();
			}
			public override void Add(nom.tam.fits.Header header) => header.AddValue(Key, Value, Comment);
			public override void Insert(nom.tam.fits.Header header, string keyPos) =>
				header.InsertValue(Key, Value, Comment, keyPos);
		}

		/// <summary>
		/// Wraps a pixel buffer in an HDU and fills its header: axes first, then the frame metadata
		/// cards, then the standard and capture cards. Errors while adding cards are traced and
		/// swallowed, so the HDU is still returned, possibly with only some of its cards; errors
		/// from the library's HDU creation propagate.
		/// </summary>
		private static nom.tam.fits.BasicHDU MakeHDU(LanvenoProFrameMetadata frameMetaData, object buffer, int width, int height, double gain,
			DateTime expStartTime, string filterWheelName, string ascomVersion, string cameraSpeed, int bzero = 0)
		{
			// add Raw Image Header
			nom.tam.fits.BasicHDU h = nom.tam.fits.Fits.MakeHDU(buffer);
			nom.tam.fits.Header hdr = h.Header;
			// NAXIS1 is the width and NAXIS2 the height, taken from the arguments rather than from
			// the buffer's shape, so a flat array is still described as width by height.
			hdr.Naxes = 2;
			hdr.SetNaxis(1, width);
			hdr.SetNaxis(2, height);

			try
			{
				// BITPIX follows the element type: float[] gives -32 and ushort[,] gives 16. The
				// tests are separate but the types are exclusive, so at most one matches. A
				// non-array buffer or an unlisted element type keeps 16, and signed and unsigned
				// types of the same size get the same value.
				int bitPix = 16;
				Array a = buffer as Array;
				if (a != null)
				{
					Type et = a.GetType().GetElementType();
					if (typeof(byte) == et || typeof(SByte) == et)
						bitPix = 8;
					if (typeof(Int16) == et || typeof(UInt16) == et)
						bitPix = 16;
					if (typeof(Int32) == et || typeof(UInt32) == et)
						bitPix = 32;
					if (typeof(Int64) == et || typeof(UInt64) == et)
						bitPix = 64;
					if (typeof(Single) == et)
						bitPix = -32;
					if (typeof(Double) == et)
						bitPix = -64;
				}
				SaveMetaData(frameMetaData, expStartTime, h);

				h.AddValue(nameof(Constants.SIMPLE), true, Comments.SIMPLE);
				h.AddValue(nameof(Constants.BITPIX), bitPix, Comments.BITPIX);
				h.AddValue(nameof(Constants.NAXIS), 2, Comments.NAXIS);
				h.AddValue(Constants.AXIS_1, width, Comments.AXIS_1);
				h.AddValue(Constants.AXIS_2, height, Comments.AXIS_2);
				h.AddValue(nameof(Constants.EGAIN), gain, Comments.EGAIN);
				// BZERO is 0 by default, or 32768 when WriteAsInt16 is not clipping to zero;
				// BSCALE is always 1.
				h.AddValue("BZERO", bzero, "Offset data range to that of unsigned short");
				h.AddValue("BSCALE", 1, "Default scaling factor");
				h.AddValue(Constants.LANVENO_ASCOM_VER, ascomVersion, Comments.LANVENO_ASCOM_VER);
				h.AddValue(nameof(Constants.CCDSPEED), cameraSpeed, Comments.CCDSPEED);
				// A blank or whitespace-only filter name becomes null, which gives a FILTER card
				// with no value; GetCards reads such a card back as a string card with a null
				// value.
				if (string.IsNullOrWhiteSpace(filterWheelName)) filterWheelName = null;
				h.AddValue(nameof(Constants.FILTER), filterWheelName, Comments.FILTER);
				// The creation time is the current UTC time. Quoted separators and the invariant
				// culture fix the text as year-month-dayThour:minute:second in any locale, with no
				// fractional seconds or zone suffix.
				h.AddValue(Constants.FILE_CREATE_TIME, DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture), Comments.FILE_CREATE_TIME);
			}
			catch (Exception ex)
			{
				Trace.TraceError("Failed to add items to FITS header: " + ex.Message);
			}

			return h;
		}

		/// <summary>
		/// Turns the frame metadata into header cards, one per field, each using the keyword and
		/// comment of the same name. Null metadata adds no cards, so the file then carries only the
		/// cards MakeHDU adds itself.
		/// </summary>
		private static void SaveMetaData(LanvenoProFrameMetadata frameMetaData, DateTime expStartTime, nom.tam.fits.BasicHDU h)
		{
			if (frameMetaData == null) return;

			h.AddValue(Constants.METADATA_VERSION, frameMetaData.MetadataVersion, Comments.METADATA_VERSION);
			h.AddValue(Constants.CAMERA_MODEL, frameMetaData.CameraModel, Comments.CAMERA_MODEL);
			h.AddValue(Constants.SENSOR_PIXEL_BIT_DEPTH, frameMetaData.SensorPixelBitDepth, Comments.SENSOR_PIXEL_BIT_DEPTH);

			h.AddValue(Constants.PRE_REFERENCE_PIXELS_PER_ROW, frameMetaData.PreDummyPixelsPerRow, Comments.PRE_REFERENCE_PIXELS_PER_ROW);
			h.AddValue(Constants.POST_REFERENCE_PIXELS_PER_ROW, frameMetaData.PostDummyPixelsPerRow, Comments.POST_REFERENCE_PIXELS_PER_ROW);
			h.AddValue(Constants.DEAD_PIXEL_CORRECTION, frameMetaData.DeadPixelCorrection, Comments.DEAD_PIXEL_CORRECTION);
			h.AddValue(Constants.PIXEL_ORDERED_IMAGE, frameMetaData.PixelOrderedImage, Comments.PIXEL_ORDERED_IMAGE);
			h.AddValue(Constants.HDR_MODE, frameMetaData.HDRMode, Comments.HDR_MODE);
			h.AddValue(Constants.FRAME_TYPE, frameMetaData.FrameMergeType, Comments.FRAME_TYPE);
			h.AddValue(Constants.LOW_NOISE, frameMetaData.LowNoise, Comments.LOW_NOISE);
			h.AddValue(Constants.LOW_DARK_CURRENT, frameMetaData.LowDarkCurrent, Comments.LOW_DARK_CURRENT);
			h.AddValue(Constants.HORIZONTAL_SCAN_DIRECTION_INVERT, frameMetaData.HorizontalScanDirectionInvert, Comments.HORIZONTAL_SCAN_DIRECTION_INVERT);
			h.AddValue(Constants.VERTICAL_SCAN_DIRECTION_INVERT, frameMetaData.VerticalScanDirectionInvert, Comments.VERTICAL_SCAN_DIRECTION_INVERT);
			h.AddValue(Constants.NON_ROW_ALLIGNED_IMAGE, frameMetaData.NonRowAlignedImage, Comments.NON_ROW_ALLIGNED_IMAGE);
			h.AddValue(Constants.BLACK_LEVEL_ADJUST, frameMetaData.BlackLevelAdjust, Comments.BLACK_LEVEL_ADJUST);
			h.AddValue(Constants.BLACK_LEVEL_SUN, frameMetaData.BlackLevelSun, Comments.BLACK_LEVEL_SUN);
			h.AddValue(Constants.SHUTTER_OPEN_DELAY, frameMetaData.ShutterOpenDelay, Comments.SHUTTER_OPEN_DELAY);
			h.AddValue(Constants.SHUTTER_CLOSE_DELAY, frameMetaData.ShutterCloseDelay, Comments.SHUTTER_CLOSE_DELAY);
			h.AddValue(Constants.ILLUMINATION_START_DELAY, frameMetaData.IlluminationStartDelay, Comments.ILLUMINATION_START_DELAY);
			h.AddValue(Constants.ILLUMINATION_STOP_DELAY, frameMetaData.IlluminationStopDelay, Comments.ILLUMINATION_STOP_DELAY);
			h.AddValue(Constants.TRACKING_START_ROW, frameMetaData.TrackingStartRow, Comments.TRACKING_START_ROW);
			h.AddValue(Constants.TRACKING_START_COLUMN, frameMetaData.TrackingStartColumn, Comments.TRACKING_START_COLUMN);
			h.AddValue(Constants.TRACKING_STOP_ROW, frameMetaData.TrackingStopRow, Comments.TRACKING_STOP_ROW);
			h.AddValue(Constants.TRACKING_STOP_COLUMN, frameMetaData.TrackingStopColumn, Comments.TRACKING_STOP_COLUMN);
			h.AddValue(Constants.TRACKING_FRAMES_PER_IMAGE, frameMetaData.TrackingFramesPerImageFrame, Comments.TRACKING_FRAMES_PER_IMAGE);
			h.AddValue(Constants.FRAME_NUMBER, frameMetaData.FrameNumber, Comments.FRAME_NUMBER);
			h.AddValue(Constants.STARTING_EXPOSURE_ROW, frameMetaData.StartingExposureRow, Comments.STARTING_EXPOSURE_ROW);
			h.AddValue(Constants.PRE_REFERENCE_ROW, frameMetaData.PreDummyRows, Comments.PRE_REFERENCE_ROW);
			h.AddValue(Constants.POST_REFERENCE_ROW, frameMetaData.PostDummyRows, Comments.POST_REFERENCE_ROW);
			h.AddValue(Constants.NUM_OF_DATA_CHANNELS, frameMetaData.NumberOfDataChannels, Comments.NUM_OF_DATA_CHANNELS);
			h.AddValue(Constants.BACK_SIDE_ILLUMINATED, frameMetaData.BackSideIlluminated, Comments.BACK_SIDE_ILLUMINATED);
			h.AddValue(Constants.GPS_LOCK, frameMetaData.GPSLocked, Comments.GPS_LOCK);
			h.AddValue(Constants.USE_SHIFTED_AVERAGING, frameMetaData.UseShiftedAveraging, Comments.USE_SHIFTED_AVERAGING);
			h.AddValue(Constants.IS_STACKED_FRAME, frameMetaData.IsStackedFrame, Comments.IS_STACKED_FRAME);
			h.AddValue(Constants.FIRMWARE_VERSION, frameMetaData.FirmwareVersion, Comments.FIRMWARE_VERSION);
			h.AddValue(Constants.IMAGE_STOP_ROW, frameMetaData.ImageStopRow, Comments.IMAGE_STOP_ROW);
			h.AddValue(Constants.IMAGE_STOP_COLUMN, frameMetaData.ImageStopColumn, Comments.IMAGE_STOP_COLUMN);
			// GetExposureTimeMs gives milliseconds, and multiplying by 1e-3 gives seconds for
			// EXPTIME: 2500 ms becomes 2.5.
			double expTime = frameMetaData.GetExposureTimeMs(out _) * 1e-3;
			h.AddValue(Constants.EXPOSURE_TIME, expTime, Comments.EXPOSURE_TIME);
			h.AddValue(Constants.BINNING_X, frameMetaData.HorizontalBinning, Comments.BINNING_X);
			h.AddValue(Constants.BINNING_Y, frameMetaData.VerticalBinning, Comments.BINNING_Y);
			h.AddValue(Constants.SUBFRAME_ORIGIN_X, frameMetaData.ImageStartColumn, Comments.SUBFRAME_ORIGIN_X);
			h.AddValue(Constants.SUBFRAME_ORIGIN_Y, frameMetaData.ImageStartRow, Comments.SUBFRAME_ORIGIN_Y);
			// SensorColdTemp is divided by 10, so -150 becomes -15.0, and the same result fills
			// both CCD-TEMP and SENSTEMP.
			h.AddValue(Constants.CCD_TEMPERATURE, frameMetaData.SensorColdTemp / 10.0, Comments.CCD_TEMPERATURE);
			h.AddValue(Constants.SENSOR_TEMPERATURE, frameMetaData.SensorColdTemp / 10.0, Comments.SENSOR_TEMPERATURE);
			h.AddValue(Constants.PIXEL_SIZE_X, frameMetaData.PixelSizeX, Comments.PIXEL_SIZE_X);
			h.AddValue(Constants.PIXEL_SIZE_Y, frameMetaData.PixelSizeY, Comments.PIXEL_SIZE_Y);
			h.AddValue(Constants.SERIAL_NUMBER, frameMetaData.CameraSerialNumber, Comments.SERIAL_NUMBER);
			// DATE-OBS is formatted from expStartTime exactly as passed, with no conversion to
			// UTC, in the same pattern as DATE.
			h.AddValue(Constants.CAPTURE_TIME, expStartTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture), Comments.CAPTURE_TIME);

			// The GEO_LAT, GEO_LONG and FLIBVER cards are written only for metadata version 2;
			// other versions leave them out.
			if (frameMetaData.MetadataVersion == 2)
			{
				double geoLat = LanvenoProFrameMetadata.CreateDirection(frameMetaData.LatitudeRaw);
				h.AddValue(Constants.GEO_LAT, geoLat, Comments.GEO_LAT);

				double geoLong = LanvenoProFrameMetadata.CreateDirection(frameMetaData.LongitudeRaw);
				h.AddValue(Constants.GEO_LONG, geoLong, Comments.GEO_LONG);

				h.AddValue(Constants.LIBFLIPRO_VERSION, frameMetaData.LibLanvenoProVersion, Comments.LIBFLIPRO_VERSION);
			}
		}
	}
}
