/*
 * Drives one camera through a native wrapper. The static part fills a device list that all
 * instances share, and it sets up a rolling log file once per process. Each instance opens one
 * device by its index in that list, reads the device capabilities and applies defaults for that
 * device type. Region, binning and exposure setters only check and cache values, keeping binned
 * and unbinned coordinates in step; CaptureStart pushes exposure, binning and image area to the
 * device and recomputes the frame size when any of them changed. Frames are then read into a
 * LanvenoBuffer, unpacked per device type, merged from the two gain channels or summed over
 * several frames, and cropped into a 2D image. Open must run first because CheckDevice rejects a
 * negative handle, and Open closes any device recorded as current before opening another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using static RendaRix.Logger;

namespace ElvoLor
{
	public class LanvenoProCamera
	{
		/// <summary>
		/// Full sensor width in unbinned pixels. Open replaces this default with the capability
		/// value, and the region setters check against it.
		/// </summary>
		public uint WIDTH { get; private set; } = 2048;

		public uint HEIGHT { get; private set; } = 2048;

		/// <summary>
		/// Cached black level for the LDR channel. The setters compare a new value with these
		/// caches and skip the device call when they are equal.
		/// </summary>
		private uint _blackLevelLo = 15800;

		private uint _blackLevelHi = 15800;

		private uint _blackSunLo = 28;

		private uint _blackSunHi = 28;

		/// <summary>
		/// Makes EnableLogging set the wrapper log path only once per process.
		/// </summary>
		private static bool _logPathInitialized;

		/// <summary>
		/// Result of the last enumeration, shared by all instances. It is null until
		/// ConnectedCameras runs, and instances pick their entry by _deviceId.
		/// </summary>
		private static FPRODEVICEINFO[] _devices;

		private FPRODEVICEINFO _deviceInfo;

		/// <summary>
		/// A value of -1 marks the camera as closed; CheckDevice throws for any negative value.
		/// </summary>
		private int _handle = -1;

		/// <summary>
		/// The binned region is held in binned pixels. Its unbinned counterparts are these values
		/// times the bin factor, recomputed by UpdateUnbinnedArea.
		/// </summary>
		private uint _binnedSizeX;

		private uint _binnedSizeY;

		private uint _binnedOffsetX;

		private uint _binnedOffsetY;

		/// <summary>
		/// The unbinned region is held in sensor pixels. CommonBinning derives new binned values
		/// from it, so the region on the sensor survives a change of bin factor.
		/// </summary>
		private uint _unbinnedSizeX;

		private uint _unbinnedSizeY;

		private uint _unbinnedOffsetX;

		private uint _unbinnedOffsetY;

		private readonly int _deviceId;

		/// <summary>
		/// Position in _ldrGainTable or _hdrGainTable, not the device gain index; the device index
		/// is read from the table entry when the value is sent.
		/// </summary>
		private uint _ldrGainIndex;

		private uint _hdrGainIndex;

		private uint _modeIndex;

		/// <summary>
		/// Last read temperature, set in Open and refreshed by the five-second timer.
		/// </summary>
		private double _temperature;

		private Timer _tempTimer;

		/// <summary>
		/// Exposure as given by the caller. Nothing is sent to the device until CaptureStart scales
		/// it.
		/// </summary>
		private long _exposureTime;

		private CAMERACAP _caps;

		internal uint BinRatioCount { get; private set; } = 1;
		internal List<BinRatio> SupportedBinRatios { get; private set; } = new List<BinRatio>();
		internal uint MaxBlackLevel { get; private set; } = 16383;
		internal uint MaxBlackSun { get; private set; } = 63;
		internal uint MaxPixelDepth { get; private set; } = 12;

		/// <summary>
		/// Largest allowed bin factors, set by ParseBinning. Until then they are 0, so the BinX and
		/// BinY setters reject every positive value.
		/// </summary>
		private short _maxBinX;

		private short _maxBinY;

		/// <summary>
		/// Bin factors the device was last told about. SetBinning compares _binX and _binY with
		/// these values to decide whether to resend.
		/// </summary>
		private uint _lastKnownBinX;

		private uint _lastKnownBinY;

		private bool _led;

		/// <summary>
		/// True once the non-volatile storage was read in Open. It selects the calibrated merge
		/// path in UnpackFrame.
		/// </summary>
		private bool _haveDataNV;

		private NvStorage _storageNV;

		private int _offsetNV;

		private double _gainRatioNV;

		private uint _overflowNV;

		private GainTables _gainTables;

		private ushort _preDummyPixels;

		private ushort _postDummyPixels;

		/// <summary>
		/// Frame count of the last CaptureStart. The video restart reuses it, GetVideoFrame divides
		/// its timeout by it, and above 1 it turns on frame summing.
		/// </summary>
		private int _framesToCapture;

		/// <summary>
		/// Frame size from the last ComputeFrameSize call. A value of 0 makes CaptureStart
		/// recompute it.
		/// </summary>
		private uint _lastKnownBufferSize;

		private bool _useTimeTrace = true;

		private GainValue[] _ldrGainTable = new GainValue[0];

		private GainValue[] _hdrGainTable = new GainValue[0];

		private SENSEMODE[] _modes = new SENSEMODE[0];

		/// <summary>
		/// Set by every change to the region or to binning, and cleared once the frame size and
		/// buffer have been recomputed.
		/// </summary>
		private bool _areaUpdated = true;

		/// <summary>
		/// Scaled per-frame exposure last sent to the device. The initial -1 makes the first
		/// CaptureStart always send it.
		/// </summary>
		private long _lastKnownExposure = -1;

		/// <summary>
		/// Derived from the current mode name by CheckHdr. It chooses which channel is summed and
		/// whether the two channels are merged.
		/// </summary>
		public bool IsHDR { get; private set; }

		/// <summary>
		/// Gets or sets the overflow threshold which is used for data merging of LDR/HDR frames
		/// </summary>
		public uint Oversaturation { get; set; } = 3800;

		public uint MetaDataSize => _caps.MetaDataSize;

		public LanvenoPixelSize PixelSize { get; private set; } = new LanvenoPixelSize(11.0, 11.0);

		public FPRODEVICETYPE DeviceType { get; private set; } = FPRODEVICETYPE.GSENSE400;

		internal bool IsDc230
		{
			get
			{
				FPRODEVICETYPE deviceType = DeviceType;
				return (deviceType == FPRODEVICETYPE.DC230_42) || (deviceType == FPRODEVICETYPE.DC230_84);
			}
		}

		/// <summary>
		/// Gain values scaled by 1/1000. They are static, so each Open overwrites them for every
		/// instance.
		/// </summary>
		public static double[] LdrGainTable { get; private set; }

		public static double[] HdrGainTable { get; private set; }

		public SENSEMODE[] Modes => _modes;

		public int Handle => _handle;

		public string DeviceName => _deviceInfo.cFriendlyName;

		public string SerialNumber => _deviceInfo.cSerialNo;

		public FProUSBSpeed USBSpeed => _deviceInfo.USBSpeed;

		/// <summary>
		/// Rejects values above _maxBinX only. CommonBinning then applies the value to both axes,
		/// so the binning is always square.
		/// </summary>
		public uint BinX
		{
			get => _binX;
			set
			{
				if (value > _maxBinX)
				{
					throw new IndexOutOfRangeException($"BinX must be [1..{_maxBinX}]");
				}
				CommonBinning(value);
			}
		}

		public uint BinY
		{
			get => _binY;
			set
			{
				if (value > _maxBinY)
				{
					throw new IndexOutOfRangeException($"BinY must be [1..{_maxBinY}]");
				}
				CommonBinning(value);
			}
		}

		/// <summary>
		/// Recomputes the binned region from the unbinned one by integer division, so odd sensor
		/// positions round down. Example: unbinned offset 101 and size 2048 with bin 2 give binned
		/// offset 50 and size 1024, and UpdateUnbinnedArea then writes back 100 and 2048.
		/// </summary>
		void CommonBinning(uint value)
		{
			_areaUpdated = true;
			_binX = value;
			_binY = value;

			TraceLine($"{value}");

			_binnedOffsetX = _unbinnedOffsetX / _binX;
			_binnedOffsetY = _unbinnedOffsetY / _binY;

			_binnedSizeX = _unbinnedSizeX / _binX;
			_binnedSizeY = _unbinnedSizeY / _binY;

			UpdateUnbinnedArea();
		}

		/// <summary>
		/// Checks a binned width against the full WIDTH and the current binned OffsetX. It leaves
		/// the unbinned area alone, so callers must run UpdateUnbinnedArea afterwards.
		/// </summary>
		void SetSizeX(uint value)
		{
			if (value > WIDTH)
			{
				throw new IndexOutOfRangeException($"SizeX must be < {WIDTH}");
			}
			if (value + OffsetX > WIDTH)
			{
				throw new IndexOutOfRangeException($"SizeX + OffsetX must be < {WIDTH}");
			}
			_binnedSizeX = value;
			_areaUpdated = true;

			TraceLine($"{value}");
		}

		/// <summary>
		/// On every type but FTM the height is rounded down to an even value; for example 1023
		/// becomes 1022.
		/// </summary>
		void SetSizeY(uint value)
		{
			if (value > HEIGHT)
			{
				throw new IndexOutOfRangeException($"SizeY must be < {HEIGHT}");
			}
			if (value + OffsetY > HEIGHT)
			{
				throw new IndexOutOfRangeException($"SizeY + OffsetY must be < {HEIGHT}");
			}
			if (FPRODEVICETYPE.FTM == DeviceType)
			{
				_binnedSizeY = value;
			}
			else
			{
				_binnedSizeY = ClipSize(value);
			}
			_areaUpdated = true;

			TraceLine($"{value}");
		}

		/// <summary>
		/// Width in binned pixels. Setting it needs an open device and refreshes the unbinned area.
		/// </summary>
		public uint SizeX
		{
			get => _binnedSizeX;
			set
			{
				CheckDevice();
				SetSizeX(value);
				UpdateUnbinnedArea();
			}
		}

		public uint SizeY
		{
			get => _binnedSizeY;
			set
			{
				CheckDevice();
				SetSizeY(value);
				UpdateUnbinnedArea();
			}
		}

		/// <summary>
		/// The check adds the current SizeX, so moving the region right and shrinking it must
		/// shrink first. ChangeParameters orders its steps for this reason.
		/// </summary>
		void SetOffsetX(uint value)
		{
			if (value >= WIDTH)
			{
				throw new IndexOutOfRangeException($"OffsetX must be < {WIDTH}");
			}
			if (value + SizeX > WIDTH)
			{
				throw new IndexOutOfRangeException($"SizeX + OffsetX must be < {WIDTH}");
			}
			_binnedOffsetX = value;
			_areaUpdated = true;

			TraceLine($"{value}");
		}

		/// <summary>
		/// Same checks as SetOffsetX on the vertical axis, with the even rounding used for every
		/// type but FTM.
		/// </summary>
		void SetOffsetY(uint value)
		{
			if (value >= HEIGHT)
			{
				throw new IndexOutOfRangeException($"OffsetY must be < {HEIGHT}");
			}
			if (value + SizeY > HEIGHT)
			{
				throw new IndexOutOfRangeException($"SizeY + OffsetY must be < {HEIGHT}");
			}
			if (FPRODEVICETYPE.FTM == DeviceType)
			{
				_binnedOffsetY = value;
			}
			else
			{
				_binnedOffsetY = ClipSize(value);
			}
			_areaUpdated = true;

			TraceLine($"{value}");
		}

		public uint OffsetX
		{
			get => _binnedOffsetX;
			set
			{
				CheckDevice();
				SetOffsetX(value);
				UpdateUnbinnedArea();
			}
		}

		public uint OffsetY
		{
			get => _binnedOffsetY;
			set
			{
				CheckDevice();
				SetOffsetY(value);
				UpdateUnbinnedArea();
			}
		}

		public bool IsAcquiring { get; private set; }

		/// <summary>
		/// The equality test runs before the range check, so assigning the current value never
		/// throws, even while the table is empty.
		/// </summary>
		public uint LdrGainIndex
		{
			get => _ldrGainIndex;
			set
			{
				if (value == _ldrGainIndex)
				{
					return;
				}
				if (value >= _ldrGainTable.Length)
				{
					throw new IndexOutOfRangeException($"LDR gain index {value} is out of range [0, {_ldrGainTable.Length-1}]");
				}

				TraceLine($"{value}");

				CheckDevice();
				_ldrGainIndex = value;
				var gainIndex = _ldrGainTable[_ldrGainIndex].DeviceIndex;
				CheckError(WrapperPro.SetGainIndex(_handle, GainTable.LDR, gainIndex), nameof(WrapperPro.SetGainIndex));
			}
		}

		/// <summary>
		/// When IsHDR is false, the device index sent to the HDR channel comes from the current LDR
		/// entry. The result therefore depends on the mode and LDR index in force when this is set.
		/// </summary>
		public uint HdrGainIndex
		{
			get => _hdrGainIndex;
			set
			{
				if (value == _hdrGainIndex)
				{
					return;
				}
				if (value >= _hdrGainTable.Length)
				{
					throw new IndexOutOfRangeException($"HDR gain index {value} is out of range [0, {_hdrGainTable.Length - 1}]");
				}

				TraceLine($"{value}");

				CheckDevice();
				_hdrGainIndex = value;
				var gainIndex1 = IsHDR ? _hdrGainTable[_hdrGainIndex].DeviceIndex : _ldrGainTable[_ldrGainIndex].DeviceIndex;
				CheckError(WrapperPro.SetGainIndex(_handle, GainTable.HDR, gainIndex1), nameof(WrapperPro.SetGainIndex));
			}
		}

		/// <summary>
		/// The range is the fixed 0..16383, not the MaxBlackLevel read from the capabilities. The
		/// cache is updated before the device call, so a failed call leaves the new value cached.
		/// </summary>
		public uint BlackLevelLo
		{
			get => _blackLevelLo;
			set
			{
				if (value == _blackLevelLo)
				{
					return;
				}
				if (value > 16383) // MaxBlackLevel
				{
					throw new IndexOutOfRangeException($"LDR black level {value} is out of range [0, 16383]");
				}

				TraceLine($"{value}");

				CheckDevice();
				_blackLevelLo = value;
				CheckError(WrapperPro.SetBlackLevel(_handle, FPROBLACKADJUSTCHAN.LDR, _blackLevelLo), nameof(WrapperPro.SetBlackLevel));
			}
		}

		/// <summary>
		/// On GSENSE400 writes are ignored without error, and the getter keeps returning the cached
		/// value.
		/// </summary>
		public uint BlackLevelHi
		{
			get => _blackLevelHi;
			set
			{
				if (DeviceType == FPRODEVICETYPE.GSENSE400)
				{
					return;
				}
				if (value == _blackLevelHi)
				{
					return;
				}
				if (value > 16383) // MaxBlackLevel
				{
					throw new IndexOutOfRangeException($"HDR black level {value} is out of range [0, 16383]");
				}

				TraceLine($"{value}");

				CheckDevice();
				_blackLevelHi = value;
				CheckError(WrapperPro.SetBlackLevel(_handle, FPROBLACKADJUSTCHAN.HDR, _blackLevelHi), nameof(WrapperPro.SetBlackLevel));
			}
		}

		public uint BlackSunLo
		{
			get => _blackSunLo;
			set
			{
				if (value == _blackSunLo)
				{
					return;
				}
				if (value > 63) //MaxBlackSun
				{
					throw new IndexOutOfRangeException($"LDR black sun {value} is out of range [0, 63]");
				}

				TraceLine($"{value}");

				CheckDevice();
				_blackSunLo = value;
				CheckError(WrapperPro.SetBlackSun(_handle, FPROBLACKADJUSTCHAN.LDR, _blackSunLo), nameof(WrapperPro.SetBlackSun));
			}
		}
 
		/// <summary>
		/// The four listed types report 0 and ignore writes. For the other types, the trace runs
		/// before the equality test, so repeated equal writes are still logged.
		/// </summary>
		public uint BlackSunHi
		{
			get
			{
				switch (DeviceType)
				{
					case FPRODEVICETYPE.GSENSE400:
					case FPRODEVICETYPE.GSENSE6060:
					case FPRODEVICETYPE.SONYIMX183:
					case FPRODEVICETYPE.FTM:
						return 0;
				}

				return _blackSunHi;
			}
			set
			{
				switch (DeviceType)
				{
					case FPRODEVICETYPE.GSENSE400:
					case FPRODEVICETYPE.GSENSE6060:
					case FPRODEVICETYPE.SONYIMX183:
					case FPRODEVICETYPE.FTM:
						return;
				}

				TraceLine($"{value}");

				if (value == _blackSunHi)
				{
					return;
				}
				if (value > 63) // MaxBlackSun
				{
					throw new IndexOutOfRangeException($"HDR black sun {value} is out of range [0, 63]");
				}

				CheckDevice();
				_blackSunHi = value;
				CheckError(WrapperPro.SetBlackSun(_handle, FPROBLACKADJUSTCHAN.HDR, _blackSunHi), nameof(WrapperPro.SetBlackSun));
			}
		}

		/// <summary>
		/// Failures are logged and not thrown. Because _modeIndex is stored before SetMode, a
		/// failed call still changes the reported index. A successful call updates IsHDR through
		/// CheckHdr.
		/// </summary>
		public uint ModeIndex
		{
			get => _modeIndex;
			set
			{
				if (value == _modeIndex)
				{
					return;
				}
				if (value >= _modes.Length)
				{
					throw new IndexOutOfRangeException($"Mode index {value} is out of range [0, {_modes.Length - 1}]");
				}

				TraceLine($"{value}");

				try
				{
					CheckDevice();
					_modeIndex = value;
					CheckError(WrapperPro.SetMode(_handle, value), nameof(WrapperPro.SetMode));
					CheckHdr();
				}
				catch (Exception ex)
				{
					TraceError(ex);
				}
			}
		}

		/// <summary>
		/// The getter returns the last measured temperature, while the setter sends a new setpoint,
		/// so reading it back right after a set does not return the set value.
		/// </summary>
		public double Temperature
		{
			get => _temperature;
			set
			{
				TraceLine($"{value}");
				CheckDevice();
				CheckError(WrapperPro.SetTemperature(_handle, value), nameof(WrapperPro.SetTemperature));
			}
		}

		/// <summary>
		/// Only caches the value. CaptureStart converts and sends it, and GetVideoFrame uses it as
		/// the default timeout.
		/// </summary>
		public long ExposureTime
		{
			get => _exposureTime;
			set
			{
				if (value == _exposureTime)
				{
					return;
				}

				TraceLine($"{value}");

				CheckDevice();
				_exposureTime = value;
			}
		}
		/// <summary>
		/// Calls the wrapper without CheckDevice and ignores its result.
		/// </summary>
		public bool LED
		{
			get => _led;
			set
			{
				TraceLine($"{value}");
				_led = value;
				WrapperPro.SetLED(_handle, value);
			}
		}

		/// <summary>
		/// Optional copy target. It is filled after each GetVideoFrame or GetVideoFrameExt call
		/// when it holds at least Image1D.Length elements.
		/// </summary>
		public ushort[] FrameBuffer { get; set; }

		private uint _binX = 1;

		private uint _binY = 1;

		/// <summary>
		/// Sets up the file log before any instance exists, so tracing in ConnectedCameras is
		/// captured.
		/// </summary>
		static LanvenoProCamera()
		{
			InitializeLog();
		}

		/// <summary>
		/// Enumerates devices on the first construction but does not open anything; Open uses id as
		/// the index into the shared list.
		/// </summary>
		public LanvenoProCamera(int id)
		{
			if (_devices == null)
			{
				ConnectedCameras();
			}

			_deviceId = id;
			_binnedOffsetY = 0;
		}

		/// <summary>
		/// Replaces all root appenders with one size-rolled file under the user's personal folder.
		/// AppendToFile false starts the file fresh, files roll at 10,000,000 bytes with up to 100
		/// backups, and MinimalLock holds the file only while writing.
		/// </summary>
		private static void InitializeLog()
		{
			var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LabVIEW-LANVENO"), "log.txt");

			Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
			hierarchy.Root.RemoveAllAppenders();

			PatternLayout patternLayout = new PatternLayout();
			patternLayout.ConversionPattern = "%d [%2%t] %-5p [%-10c]   %m%n";
			patternLayout.ActivateOptions();

			RollingFileAppender roller = new RollingFileAppender();
			roller.AppendToFile = false;
			roller.MaxFileSize = (long)10E6;
			roller.MaxSizeRollBackups = 100;
			roller.StaticLogFileName = true;
			roller.RollingStyle = RollingFileAppender.RollingMode.Size;
			roller.LockingModel = new FileAppender.MinimalLock();
			roller.File = path;
			roller.Layout = patternLayout;
			roller.ActivateOptions();

			BasicConfigurator.Configure(roller);
		}

		/// <summary>
		/// Multiplies the binned region by the bin factors; for example binned offset 50 and size
		/// 1024 with bin 2 give 100 and 2048.
		/// </summary>
		private void UpdateUnbinnedArea()
		{
			_unbinnedOffsetX = _binnedOffsetX * _binX;
			_unbinnedOffsetY = _binnedOffsetY * _binY;
			_unbinnedSizeX = _binnedSizeX * _binX;
			_unbinnedSizeY = _binnedSizeY * _binY;

			TraceLine("unbinned area = " + _unbinnedOffsetX + ", " + _unbinnedOffsetY + ", size=(" + _unbinnedSizeX + ", " + _unbinnedSizeY + ")");
		}

		/// <summary>
		/// Matches "hdr" in any letter case within the mode name. An empty or null name leaves
		/// IsHDR unchanged.
		/// </summary>
		private void CheckHdr()
		{
			if (ModeIndex >= _modes.Length)
			{
				return;
			}
			var item = _modes[ModeIndex];
			if (!string.IsNullOrEmpty(item.Name))
			{
				IsHDR = item.Name.ToLowerInvariant().Contains("hdr");
			}
		}

		/// <summary>
		/// The horizontal range always covers the full width, so the X offset is applied later by
		/// CopyToImage2D. Only the vertical offset and height, in unbinned rows and made even for
		/// every type but FTM, narrow the readout; the fourth argument receives the height.
		/// </summary>
		private void SetImageArea()
		{
			uint offsetX;
			uint endX;
			uint offsetY;
			uint maxY;
			if (FPRODEVICETYPE.FTM == DeviceType)
			{
				offsetX = 0;
				endX = WIDTH;

				offsetY = _unbinnedOffsetY;
				maxY = _unbinnedSizeY;
			}
			else
			{
				offsetX = 0;
				endX = WIDTH;

				offsetY = ClipSize(_unbinnedOffsetY);
				maxY = ClipSize(_unbinnedSizeY);
			}

			TraceLine($"Unbinned ImageArea=({offsetX}, {offsetY}, {endX}, {maxY}), bin=({_binX}, {_binY})" );

			CheckError(WrapperPro.SetImageArea(_handle, offsetX, offsetY, endX, maxY), nameof(WrapperPro.SetImageArea));
		}

		/// <summary>
		/// Returns 0 in every case that does not throw. Exposure is cast to uint, so negative or
		/// very large exposures wrap. Shutter is the one case that queries the device, reported as
		/// 1 for open and 0 for closed.
		/// </summary>
		public int GetUIntProperty(LanvenoProProperty property, out uint value)
		{
			value = 0U;

			switch (property)
			{
				case LanvenoProProperty.Width:
					value = WIDTH;
					break;
				case LanvenoProProperty.Height:
					value = HEIGHT;
					break;
				case LanvenoProProperty.BinX:
					value = BinX;
					break;
				case LanvenoProProperty.BinY:
					value = BinY;
					break;
				case LanvenoProProperty.SizeX:
					value = SizeX;
					break;
				case LanvenoProProperty.SizeY:
					value = SizeY;
					break;
				case LanvenoProProperty.OffsetX:
					value = _binnedOffsetX;
					break;
				case LanvenoProProperty.OffsetY:
					value = _binnedOffsetY;
					break;
				case LanvenoProProperty.Exposure:
					value = (uint) ExposureTime;
					break;
				case LanvenoProProperty.BlackLevelLo:
					value = BlackLevelLo;
					break;
				case LanvenoProProperty.BlackLevelHi:
					value = BlackLevelHi;
					break;
				case LanvenoProProperty.BlackSunLo:
					value = BlackSunLo;
					break;
				case LanvenoProProperty.BlackSunHi:
					value = BlackSunHi;
					break;
				case LanvenoProProperty.LDRGainIndex:
					value = LdrGainIndex;
					break;
				case LanvenoProProperty.HDRGainIndex:
					value = HdrGainIndex;
					break;
				case LanvenoProProperty.ModeIndex:
					value = ModeIndex;
					break;
				case LanvenoProProperty.Shutter:
				{
					CheckError(WrapperPro.GetShutterOpen(_handle, out var isOpen), nameof(WrapperPro.GetShutterOpen));
					value = isOpen ? 1U : 0U;
				}
					break;
				case LanvenoProProperty.Unknown:
					break;
				default:
					throw new ArgumentException($"The property '{property}' is not of UInt type");
			}

			return 0;
		}

		/// <summary>
		/// BinX and BinY both set BinX, which gives square binning either way. For Shutter only 1
		/// opens and any other value closes; Unknown is ignored, and Width and Height throw.
		/// </summary>
		public int SetUIntProperty(LanvenoProProperty property, uint value)
		{
			switch (property)
			{
				case LanvenoProProperty.Width:
				case LanvenoProProperty.Height:
					throw new ArgumentException($"The property '{property}' cannot be set");

                case LanvenoProProperty.BinX:
				case LanvenoProProperty.BinY:
                    BinX = value;
					break;
				case LanvenoProProperty.SizeX:
					SizeX = value;
					break;
				case LanvenoProProperty.SizeY:
					SizeY = value;
					break;
				case LanvenoProProperty.OffsetX:
					OffsetX = value;
					break;
				case LanvenoProProperty.OffsetY:
					OffsetY = value;
					break;
				case LanvenoProProperty.Exposure:
					ExposureTime = value;
					break;
				case LanvenoProProperty.BlackLevelLo:
					BlackLevelLo = value;
					break;
				case LanvenoProProperty.BlackLevelHi:
					BlackLevelHi = value;
					break;
				case LanvenoProProperty.BlackSunLo:
					BlackSunLo = value;
					break;
				case LanvenoProProperty.BlackSunHi:
					BlackSunHi = value;
					break;
				case LanvenoProProperty.LDRGainIndex:
					LdrGainIndex = value;
					break;
				case LanvenoProProperty.HDRGainIndex:
					HdrGainIndex = value;
					break;
				case LanvenoProProperty.ModeIndex:
					ModeIndex = value;
					break;
				case LanvenoProProperty.Shutter:
					ControlShutter(1 == value);
					break;
				case LanvenoProProperty.Unknown:
					break;
				default:
					throw new ArgumentException($"The property '{property}' is not of UInt type");
			}

			return 0;
		}

		/// <summary>
		/// CoolTemperature returns the cached measurement. The base and ambient readings are
		/// queried only for a positive handle and otherwise stay 0.
		/// </summary>
		public int GetDoubleProperty(LanvenoProDoubleProperty property, out double value)
		{
			string functionTrace = $"{nameof(GetDoubleProperty)}.{property}"; 
			value = 0.0;

			switch (property)
			{
				case LanvenoProDoubleProperty.CoolTemperature:
					value = Temperature;
					break;
				case LanvenoProDoubleProperty.BaseTemperature:
					if (_handle > 0)
					{
						CheckError(WrapperPro.GetBaseTemperature(_handle, out value), functionTrace);
					}
					break;
				case LanvenoProDoubleProperty.AmbientTemperature:
					if (_handle > 0)
					{
						CheckError(WrapperPro.GetAmbientTemperature(_handle, out value), functionTrace);
					}
					break;
				case LanvenoProDoubleProperty.Unknown:
					break;
 				default:
					throw new ArgumentException($"The property '{property}' is not of Double type");
			}

			return 0;
		}

		/// <summary>
		/// Only CoolTemperature is writable; the read-only cases and Unknown are accepted and
		/// ignored.
		/// </summary>
		public int SetDoubleProperty(LanvenoProDoubleProperty property, double value)
		{
			switch (property)
			{
				case LanvenoProDoubleProperty.CoolTemperature:
					Temperature = value;
					break;
				case LanvenoProDoubleProperty.Unknown:
				case LanvenoProDoubleProperty.BaseTemperature:
				case LanvenoProDoubleProperty.AmbientTemperature:
					break;
				default:
					throw new ArgumentException($"The property '{property}' is not of Double type");
			}

			return 0;
		}

		/// <summary>
		/// Applies exposure, binning and region, and reports whether binning was resent and whether
		/// the image area was pushed. It also sets IsAcquiring, so a later
		/// ChangeAcquisitionParameters call returns -1 until capture is stopped or aborted.
		/// </summary>
		private (bool needRecalcBuffer, bool needUpdateImageArea) ChangeParameters(long exposure, uint binX, uint binY, uint binnedOffsetX,
			uint binnedSizeX, uint binnedOffsetY, uint binnedSizeY)
		{
			IsAcquiring = true;
			ExposureTime = exposure;

			bool needRecalcBuffer = false;
			if (binX != BinX || binY != BinY)
			{
				TraceLine($"   binX={binX}, binY={binY}");
				BinX = binX;
				BinY = binY;
				needRecalcBuffer = SetBinning();
			}

			bool needUpdateImageArea = false;
			if (binnedOffsetX != _binnedOffsetX
				|| binnedSizeX != _binnedSizeX
				|| binnedOffsetY != _binnedOffsetY
				|| binnedSizeY != _binnedSizeY)
			{
				// Zeroing the offsets first makes the size checks run against offset 0, so a new
				// size that only fits with a smaller new offset is not rejected before that offset
				// is applied.
				_binnedOffsetX = 0;
				_binnedOffsetY = 0;
				SetSizeX(binnedSizeX);
				SetSizeY(binnedSizeY);
				SetOffsetX(binnedOffsetX);
				SetOffsetY(binnedOffsetY);
				UpdateUnbinnedArea();
				TraceLine($"   binnedOffsetX={binnedOffsetX}, binnedSizeX={binnedSizeX}, binnedOffsetY={binnedOffsetY}, binnedSizeY={binnedSizeY}");
				TraceLine($"   unbinnedOffsetX={_unbinnedOffsetX}, unbinnedSizeX={_unbinnedSizeX}, unbinnedOffsetY={_unbinnedOffsetY}, unbinnedSizeY={_unbinnedSizeY}");
				SetImageArea();
				needUpdateImageArea = true;
			}

			return (needRecalcBuffer, needUpdateImageArea);
		}

		/// <summary>
		/// Returns -1 while IsAcquiring is set and leaves the device unchanged.
		/// </summary>
		public int ChangeAcquisitionParameters(long exposure, uint binX, uint binY, uint binnedOffsetX,
			uint binnedSizeX, uint binnedOffsetY, uint binnedSizeY)
		{
			if (IsAcquiring)
			{
				return -1;
			}

			ChangeParameters(exposure, binX, binY, binnedOffsetX, binnedSizeX, binnedOffsetY, binnedSizeY);

			return 0;
		}

		/// <summary>
		/// Returns -1 unless acquiring. Otherwise it stops capture, applies the parameters and
		/// restarts with the frame count of the last CaptureStart.
		/// </summary>
		public int ChangeAcquisitionParametersVideo(long exposure, uint binX, uint binY, uint binnedOffsetX,
			uint binnedSizeX, uint binnedOffsetY, uint binnedSizeY)
		{
			if (!IsAcquiring)
			{
				return -1;
			}

			// Stop capturing
			CaptureAbort();
			// To wait for cancellation
			CheckError(WrapperPro.CaptureStop(_handle), nameof(WrapperPro.CaptureStop));

			// Change ROI and binning
			ChangeParameters(exposure, binX, binY, binnedOffsetX, binnedSizeX, binnedOffsetY, binnedSizeY);

			// Start capturing
			return CaptureStart(_framesToCapture);
		}

		/// <summary>
		/// Reshapes the buffer only when binning or the area changed. The row length passed is
		/// WIDTH divided by BinX; for example WIDTH 2048 and BinX 2 give 1024.
		/// </summary>
		private void ChangeParameters(LanvenoBuffer buffer, long exposure, uint binX, uint binY, uint binnedOffsetX,
			uint binnedSizeX, uint binnedOffsetY, uint binnedSizeY)
		{
			TraceLine($"Start: exp={exposure}");

			var (needRecalcBuffer, needUpdateImageArea) = ChangeParameters(exposure, binX, binY, binnedOffsetX,
				binnedSizeX, binnedOffsetY, binnedSizeY);

			if (needRecalcBuffer || needUpdateImageArea)
			{
				// A size of zero or less is recorded as 0, which makes the next CaptureStart
				// recompute it, but the raw value is still passed to Reshape.
				int size = WrapperPro.ComputeFrameSize(_handle);
				_lastKnownBufferSize = (uint) (size <= 0 ? 0 : _lastKnownBufferSize = (uint) size);
				TraceLine($"lastKnownBufferSize={_lastKnownBufferSize}");
				var fullUnbinnedWidth = WIDTH/BinX;
				var unbinnedSizeX = _binnedSizeX;
				var unbinnedSizeY = _binnedSizeY;

				TraceLine($"buffer binnedW={fullUnbinnedWidth}, binnedX={unbinnedSizeX}, binnedY={unbinnedSizeY}");

				// Re-create buffer
				buffer.Reshape((uint) size, unbinnedSizeX, unbinnedSizeY, fullUnbinnedWidth);
			}

			// Cleared because the buffer was rebuilt here, or left valid, so CaptureStart need not
			// reshape for this change.
			_areaUpdated = false;
			TraceLine("end");
		}

		public int ChangeAcquisitionParameters(LanvenoBuffer buffer, long exposure, uint binX, uint binY, uint binnedOffsetX,
			uint binnedSizeX, uint binnedOffsetY, uint binnedSizeY)
		{
			if (IsAcquiring)
			{
				return -1;
			}

			ChangeParameters(buffer, exposure, binX, binY, binnedOffsetX, binnedSizeX, binnedOffsetY, binnedSizeY);

			return 0;
		}

		public int ChangeAcquisitionParametersVideo(LanvenoBuffer buffer, long exposure, uint binX, uint binY,
			uint binnedOffsetX, uint binnedSizeX, uint binnedOffsetY, uint binnedSizeY)
		{
			if (!IsAcquiring)
			{
				return -1;
			}
			// Stop capturing
			CaptureAbort();
			// To wait for cancellation
			CheckError(WrapperPro.CaptureStop(_handle), nameof(WrapperPro.CaptureStop));

			// Change ROI and binning
			ChangeParameters(buffer, exposure, binX, binY, binnedOffsetX, binnedSizeX, binnedOffsetY, binnedSizeY);

			// Start capturing
			return CaptureStart(_framesToCapture);
		}

		/// <summary>
		/// CallerMemberName fills funcName, so the message names the property or method that
		/// failed.
		/// </summary>
		private void CheckDevice([CallerMemberName] string funcName = "")
		{
			if (_handle < 0)
			{
				throw new ApplicationException("FLIPRO: " + funcName + "() invalid handle");
			}
		}

		/// <summary>
		/// Only negative codes throw. Any other code becomes 0, so callers that return this value
		/// never pass on a positive device result.
		/// </summary>
		private static int CheckError(int error, string funcName)
		{
			if (error < 0)
			{
				TraceError($"error={error}", funcName);
				throw new ApplicationException($"FLIPRO: {funcName}() failed with {error}");
			}
			return 0;
		}

		/// <summary>
		/// The mask clears bit 0 and every bit above bit 15: 1023 becomes 1022, and values above
		/// 65535 lose their high bits.
		/// </summary>
		private static uint ClipSize(uint value)
		{
			return value & 0xFFFEu;
		}

		/// <summary>
		/// Refills the shared device list and returns its length. Every instance sees the new list,
		/// and an instance's _deviceId may then point to a different camera.
		/// </summary>
		public static int ConnectedCameras()
		{
			int res;
			res = WrapperPro.GetCameraList(out _devices);

			TraceLine("Cameras=" + string.Join("; ", _devices.Select(x => $"{x.cFriendlyName}/{x.cSerialNo}")));

			if (res < 0)
			{
				throw new ApplicationException($"FLIPRO: ConnectedCameras() failed with {res}");
			}
			return _devices.Length;
		}

		/// <summary>
		/// Enumerates on first use, and throws when no devices are found or the index is outside
		/// the list.
		/// </summary>
		public static DeviceInfo GetDeviceInfo(int index)
		{
			if (_devices == null)
			{
				ConnectedCameras();
			}
			if (_devices.IsNullOrEmpty())
			{
				throw new ApplicationException("FLIPRO: GetDeviceInfo() - no devices found");
			}
			if (index < 0 || index >= _devices.Length)
			{
				throw new ApplicationException($"FLIPRO: GetDeviceInfo() - invalid index {index} for {_devices.Length} available devices");
			}
			return new DeviceInfo(_devices[index]);
		}

		public static string LibVersion()
		{
			string version;
			int rc = WrapperPro.GetLibVersion(out version);
			if (rc < 0)
			{
				throw new ApplicationException($"FLIPRO: LibVersion() failed with {rc}");
			}
			return version;
		}

		/// <summary>
		/// The trace level is switched on every call, but the wrapper log path is set only the
		/// first time.
		/// </summary>
		public static void EnableLogging(bool enable)
		{
            WrapperPro.EnableLevel(enable, DBGLEVEL.TRACE);

            if (_logPathInitialized)
			    return;
			_logPathInitialized = true;
            WrapperPro.SetLogPath("LABVIEW");
		}

		/// <summary>
		/// Failures are logged and rethrown.
		/// </summary>
		public uint ReadRegister(byte register)
		{
			uint data;
			try
			{
				CheckError(WrapperPro.ReadRegister(_handle, register, out data), nameof(WrapperPro.ReadRegister));
			}
			catch (Exception ex)
			{
				TraceError(ex);
				throw;
			}
			return data;
		}

		/// <summary>
		/// These helpers pass the caller's member name to the shared logger so each line shows its
		/// source method.
		/// </summary>
		private static void TraceLine(string message, [CallerMemberName] string function = "" )
		{
			Log.Info(message, function, true);
		}

		private static void TraceError(string message, [CallerMemberName] string function = "" )
		{
			Log.Error(message, function, true);
		}
		
		private static void TraceError(string message, Exception ex, [CallerMemberName] string function = "" )
		{
			Log.Error(message, ex, function, true);
		}
		private static void TraceError(Exception ex, [CallerMemberName] string function = "" )
		{
			Log.Error(ex, function, true);
		}


		public int Open(bool forceClose = true)
		{
			return Open(forceClose, false);
		}

		/// <summary>
		/// Returns -1 when the device list is missing or the id is out of range, and 0 when this
		/// instance is already open. Most setup steps below catch and log their own errors, so a
		/// partly configured camera can still open.
		/// </summary>
		public int Open(bool forceClose, bool wakeUpFtm)
		{
			TraceLine("Open");
			if (_devices == null || _deviceId >= _devices.Length)
			{
				TraceLine($"No cameras({_devices?.Length ?? 0}) or id({_deviceId}) is out of range");
				return -1;
			}

			if (_handle >= 0)
			{
				TraceLine("Camera is already opened");
				return 0;
			}

			// Another device is recorded as open. With forceClose, this instance takes over its
			// handle and closes it; without it, Open throws.
			if (LanvenoProCameraHandlers.CurrentDevice >= 0)
			{
				if (forceClose == false)
				{
					throw new ApplicationException("FLIPRO: Open() the device is still opened. Call Open() with True argument");
				}
				_handle = LanvenoProCameraHandlers.CurrentDevice;
				Close();
			}

			// Open takes the device info by ref, so the wrapper may update the copy kept in
			// _deviceInfo.
			_deviceInfo = _devices[_deviceId];
			int res = WrapperPro.Open(out _handle, ref _deviceInfo);
			if (res < 0 || _handle < 0)
			{
				throw new ApplicationException($"FLIPRO: Open() failed with {res}");
			}
			LanvenoProCameraHandlers.CurrentDevice = _handle;

			// Get camera parameters
			CheckError(WrapperPro.GetCaps(_handle, out _caps), nameof(WrapperPro.GetCaps));

			// The region resets to the full sensor at bin 1, and the unbinned area is rebuilt from
			// it.
			WIDTH = _caps.MaxPixelImageWidth;
			HEIGHT= _caps.MaxPixelImageHeight;

			_binnedOffsetX = 0;
			_binnedOffsetY = 0;

			_binnedSizeX = WIDTH;
			_binnedSizeY = HEIGHT;

			UpdateUnbinnedArea();

			MaxBlackLevel = _caps.BlackLevelMax;
			MaxBlackSun = _caps.BlackSunMax;

			DeviceType = (FPRODEVICETYPE)_caps.DeviceType;

			TraceLine($"DeviceType={DeviceType:X}, W:{WIDTH}, H:{HEIGHT}");

			// The register write is tried only when requested, and a failure is logged.
			if (FPRODEVICETYPE.FTM == DeviceType && wakeUpFtm)
			{
				try
				{
					TraceLine("Waking up FTM...");
					CheckError(WrapperPro.EngWriteRegister(_handle, 0x3, 0x05), nameof(WrapperPro.EngWriteRegister));
				}
				catch (Exception ex)
				{
					TraceError("Wakeup FTM", ex);
				}
			}

			// Default mode for not-FTM cameras
			uint gainIndexLdrDefault = 1;
			uint gainIndexHdrDefault = 7;
			uint defaultModeIndex = 0;
			bool needReadTemperature = true;
			bool setGainIndex = true;
			// Each type sets its pixel size and defaults, then jumps to the shared setup under
			// DC4320. FTM skips temperature polling and default gains.
			switch (DeviceType)
			{
				case FPRODEVICETYPE.GSENSE400:
					PixelSize = new LanvenoPixelSize(11.0, 11.0);
					defaultModeIndex = 2;
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.GSENSE2020:
					PixelSize = new LanvenoPixelSize(6.5, 6.5);
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.GSENSE4040:
					PixelSize = new LanvenoPixelSize(9.0, 9.0);
					gainIndexLdrDefault = 14;
					gainIndexHdrDefault = 57;
					defaultModeIndex = 0;
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.GSENSE6060:
					PixelSize = new LanvenoPixelSize(10.0, 10.0);
					defaultModeIndex = 0;
					_preDummyPixels = _caps.PreRowDummyPixels;
					_postDummyPixels = _caps.PostRowDummyPixels;
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.KODAK47051:
					PixelSize = new LanvenoPixelSize(5.5, 5.5);
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.KODAK29050:
					PixelSize = new LanvenoPixelSize(5.5, 5.5);
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.DC230_42:
					PixelSize = new LanvenoPixelSize(15.0, 15.0);
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.DC230_84:
					PixelSize = new LanvenoPixelSize(15.0, 15.0);
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.FTM:
					_preDummyPixels = _caps.PreRowDummyPixels;
					_postDummyPixels = _caps.PostRowDummyPixels;
					needReadTemperature = false;
					setGainIndex = false;
					goto case FPRODEVICETYPE.DC4320;

				case FPRODEVICETYPE.DC4320:
				case FPRODEVICETYPE.SONYIMX183:
					if (needReadTemperature)
					{
						try
						{
							CheckError(WrapperPro.GetTemperature(_handle, out _temperature), nameof(WrapperPro.GetTemperature));
							// Polls every 5000 ms on a timer thread. It is started only if the
							// first reading succeeded, because CheckError throws before this line.
							_tempTimer = new Timer(5000)	{Enabled = true};
							_tempTimer.Elapsed += TempTimerOnElapsed;
							_tempTimer.Start();
						}
						catch (Exception ex)
						{
							TraceError("Temperature", ex);
						}
					}

					try
					{
						CheckError(WrapperPro.GetModeCount(_handle, out uint modeCount), nameof(WrapperPro.GetModeCount));
						TraceLine($"Number of modes = {modeCount}");
						// The mode list comes from the device, and CheckHdr relies on it. When the
						// default index equals the current _modeIndex, the setter returns early
						// and SetMode is not sent, so IsHDR is refreshed by the explicit CheckHdr
						// call.
						_modes = new SENSEMODE[modeCount];
						for (uint index = 0; index < modeCount; index++)
						{
							CheckError(WrapperPro.GetMode(_handle, index, out _modes[index]), $"GetMode #{index}");
						}
						ModeIndex = defaultModeIndex;
						CheckHdr();
					}
					catch(Exception ex)
					{
						TraceError("Modes", ex);
					}

					try
					{
						// The gain setters below check against these tables, so if loading fails
						// their range checks can throw, and that error is logged as Set Gains.
						CheckError(WrapperPro.GetGainTable(_handle, GainTable.LDR, out _ldrGainTable), nameof(WrapperPro.GetGainTable));
						CheckError(WrapperPro.GetGainTable(_handle, GainTable.HDR, out _hdrGainTable), nameof(WrapperPro.GetGainTable));
						LdrGainTable = new double[_ldrGainTable.Length];
						HdrGainTable = new double[_hdrGainTable.Length];
						for (uint i = 0; i < _ldrGainTable.Length; i++)
						{
							LdrGainTable[i] = _ldrGainTable[i].Value*0.001;
						}
						for (uint i = 0; i < _hdrGainTable.Length; i++)
						{
							HdrGainTable[i] = _hdrGainTable[i].Value*0.001;
						}
					}
					catch (Exception ex)
					{
						TraceError("Gains", ex);
					}

					// Gains are set LDR first because the HDR setter may read the LDR index.
					if (setGainIndex)
					{
						try
						{
							LdrGainIndex = gainIndexLdrDefault;
							HdrGainIndex = gainIndexHdrDefault;
						}
						catch (Exception ex)
						{
							TraceError("Set Gains", ex);
						}
					}

					try
					{
						// Disable dummy pixels
						WrapperPro.SetDummyPixelEnable(_handle, false);

						SetImageArea();

						// Reset training phase
						WrapperPro.SetTrainingEnable(_handle, true);
						WrapperPro.SetTrainingEnable(_handle, false);
					}
					catch (Exception ex)
					{
						TraceError("TrainingEnable", ex);
					}

					try
					{
						ParsePixelDepth(_caps);
					}
					catch (Exception ex)
					{
						TraceError("ParsePixelDepth", ex);
					}

					try
					{
						ParseBinning(_caps);
					}
					catch (Exception ex)
					{
						TraceError("ParseBinning", ex);
					}

					// The cached bin factors are set together with the device call so the next
					// SetBinning sees no change; a failed call is only logged.
					try
					{
						_lastKnownBinX = _binX = 1;
						_lastKnownBinY = _binY = 1;
						WrapperPro.SetBinning(_handle, _binX, _binY);
					}
					catch (Exception ex)
					{
						TraceError("SetBinning", ex);
					}

					try
					{
						ReadStorageNV();
					}
					catch (Exception ex)
					{
						TraceError("ReadStorageNV", ex);
					}

					// This only stores 100; the device receives it on the next CaptureStart.
					ExposureTime = 100;
					break;

				default:
					// Unlisted device types throw even though the device stays open and recorded
					// as current.
					throw new ArgumentOutOfRangeException();
			}

			return 0;
		}

		/// <summary>
		/// Reads calibration from the camera. On success the calibrated merge values are kept, and
		/// Oversaturation is replaced only by a threshold between 1 and 4095. Failures are logged.
		/// </summary>
		private void ReadStorageNV()
		{
			_haveDataNV = false;
			try
			{
				_storageNV = new NvStorage(_handle);
				_storageNV.ReadDefaultMergeSettings();
				_haveDataNV = true;

				_offsetNV = _storageNV.LineOffset1;
				_gainRatioNV = _storageNV.GainRatio;
                _overflowNV = (uint)_storageNV.HighLowThreshold;
				var th = _overflowNV;
				if (th > 0 && th <= 4095)
				{
					Oversaturation = _overflowNV;
				}

				_gainTables = new GainTables(DeviceType, _storageNV);
			}
			catch (Exception ex)
			{
				TraceError(ex);
			}
		}

		/// <summary>
		/// Bit n-1 of AvailablePixelDepths stands for depth n, and the highest set bit among the
		/// first twelve wins. Example: 0x880 sets bits 7 and 11, giving 12. If no bit is set the
		/// result stays 1.
		/// </summary>
		private void ParsePixelDepth(CAMERACAP caps)
		{
			uint mask = 1;
			MaxPixelDepth = 1;
			for (uint bitWidth = 1; bitWidth <= 12; bitWidth++)
			{
				if ((caps.AvailablePixelDepths & mask)>0)
				{
					if (MaxPixelDepth < bitWidth) MaxPixelDepth = bitWidth;

					TraceLine($"MaxPixelDepth = {MaxPixelDepth}");
				}
				mask <<= 1;
			}
		}

		/// <summary>
		/// The table holds (horizontal, vertical) pairs, so the count is half the table size. Only
		/// GSENSE4040 derives its limits from the table; DC230 models are fixed at 2, and other
		/// types stay at 1, which makes the bin setters reject any value above 1.
		/// </summary>
		private void ParseBinning(CAMERACAP caps)
		{
			_maxBinX = 1;
			_maxBinY = 1;
			BinRatioCount = caps.BinRatioTableSize / 2;
			SupportedBinRatios.Clear();
			if (BinRatioCount > 0)
			{
				SupportedBinRatios = GetBinningTable((int) caps.BinRatioTableSize);
				if (SupportedBinRatios.Count == 0)
				{
					BinRatioCount = 1;
					SupportedBinRatios.Add(new BinRatio(0, 1, 1));
					TraceLine("Binning = 1");
				}
				else if (DeviceType == FPRODEVICETYPE.GSENSE4040)
				{
					// The largest factor per axis across all entries becomes the limit; entries
					// (1,1), (2,2) and (4,4) give 4 and 4.
					foreach (var br in SupportedBinRatios)
					{
						_maxBinX = (short)Math.Max(_maxBinX, br.HBin);
						_maxBinY = (short)Math.Max(_maxBinY, br.VBin);
					}

					TraceLine("Binning = " + string.Join(", ", SupportedBinRatios));
				}
				else if (IsDc230)
				{
					_maxBinX = _maxBinY = 2;
				}
			}
			else
			{
				BinRatioCount = 1;
				SupportedBinRatios.Add(new BinRatio(0, 1, 1));
				TraceLine("Binning = 1");
			}
			TraceLine($"MaxBinX = {_maxBinX}, MaxBinY = {_maxBinY}");
		}

		/// <summary>
		/// Turns the flat ushort array into BinRatio pairs, for example [1,1,2,2] into entries
		/// 0:(1,1) and 1:(2,2). Any nonzero result code or exception yields an empty list.
		/// </summary>
		private List<BinRatio> GetBinningTable(int tableSizeBytes)
		{
			var list = new List<BinRatio>();
			try
			{
				int res;
				ushort[] ratios;
				res = WrapperPro.GetBinningTable(_handle, tableSizeBytes, out ratios);
				if (res == 0)
				{
					TraceLine($"Binning table [{ratios.Length}] = ({string.Join(", ", (ushort[]) ratios)})");

					for (int i = 0; i < ratios.Length; i += 2)
					{
						list.Add(new BinRatio(i/2, ratios[i], ratios[i + 1]));
					}
				}
			}
			catch (Exception ex)
			{
				TraceError(ex);
			}

			return list;
		}

		/// <summary>
		/// The shared current-device marker and the timer are cleared before the handle check, so
		/// calling this on a closed instance still clears them and then throws.
		/// </summary>
		public int Close()
		{
			TraceLine("Close");
			LanvenoProCameraHandlers.CurrentDevice = -1;
			if (_tempTimer != null)
			{
				_tempTimer.Stop();
				_tempTimer.Enabled = false;
				_tempTimer.Elapsed -= TempTimerOnElapsed;
			}
			_tempTimer = null;

			CheckDevice();
			int res = CheckError(WrapperPro.Close(_handle), nameof(WrapperPro.Close));
			_handle = -1;
			return res;
		}

		/// <summary>
		/// Skips polling during acquisition. An error here throws on the timer thread and is not
		/// caught in this class.
		/// </summary>
		private void TempTimerOnElapsed(object sender, ElapsedEventArgs e)
		{
			if (IsAcquiring)
			{
				return;
			}
			CheckError(WrapperPro.GetTemperature(_handle, out _temperature), nameof(WrapperPro.GetTemperature));
		}

		public static void SetDebugLevel(bool enable, DBGLEVEL level)
		{
			TraceLine($"Enable Debug Level '{level}'");
			WrapperPro.EnableLevel(enable, level);
		}

		/// <summary>
		/// Returns the availability flag from the wrapper after checking its error code.
		/// </summary>
		public bool IsFrameAvailable()
		{
			TraceLine($"IsFrameAvailable");
			CheckDevice(nameof(IsFrameAvailable));
			var (error, res) = WrapperPro.IsFrameAvailable(_handle);
			CheckError(error, "IsAvailable");
			return res;
		}

		public void SetExternalTrigger(bool enable, LanvenoTriggerType state)
		{
			TraceLine($"SetExternalTrigger");
			CheckDevice(nameof(SetExternalTrigger));
			CheckError(WrapperPro.SetExternalTrigger(_handle, enable, state), "SetExternalTriggerEnable");
		}

		public void SetExternalTrigger(uint uiFrameCount, bool enable, LanvenoTriggerType trigType)
		{
			TraceLine($"SetExternalTrigger");
			CheckDevice(nameof(SetExternalTrigger));
			CheckError(WrapperPro.SetExternalTrigger(_handle, uiFrameCount, false, enable, trigType), "SetExternalTriggerEnable");
		}

		public void SetExternalTrigger(uint uiFrameCount, bool bSingleFramePerTrigger, bool enable,
			LanvenoTriggerType trigType)
		{
			TraceLine($"SetExternalTrigger");
			CheckDevice(nameof(SetExternalTrigger));
			CheckError(
				WrapperPro.SetExternalTrigger(_handle, uiFrameCount, bSingleFramePerTrigger, enable, trigType),
				"SetExternalTriggerEnable");
		}

		public FPROEXTTRIGINFO GetExternalTrigger()
		{
			TraceLine($"GetExternalTrigger");
			CheckDevice(nameof(GetExternalTrigger));
			var (error, fproexttriginfo) = WrapperPro.GetExternalTriggerEnable(_handle);
			CheckError(error, "GetExternalTriggerEnable");
			return fproexttriginfo;
		}

		public int CaptureStart(int frames)
		{
			return CaptureStart(frames, false, null);
		}

		public int CaptureStart(int frames, LanvenoBuffer buffer)
		{
			return CaptureStart(frames, false, buffer);
		}

		public int CaptureStart(int frames, bool immediate)
		{
			return CaptureStart(frames, immediate, null);
		}

		/// <summary>
		/// Negative frame counts become 1, and a count of 0 is passed to the device as-is.
		/// Exposure, binning and the image area are sent before the frame size is computed, because
		/// the size depends on them.
		/// </summary>
		public int CaptureStart(int frames, bool immediate, LanvenoBuffer buffer)
		{
			CheckDevice(nameof(CaptureStart));
			if (_useTimeTrace)
			{
				TraceLine($"start={DateTime.Now:hh:mm:ss.fff}");
			}

			Stopwatch sw = Stopwatch.StartNew();

			IsAcquiring = true;

			// Slicing
			if (frames < 0)
			{
				frames = 1;
			}
			_framesToCapture = frames;

			// The exposure is scaled by one million and split evenly across frames; ExposureTime
			// 100 with 4 frames sends 25,000,000 per frame.
			var exp = ExposureTime*1000000L;
			if (frames > 1)
			{
				exp /= frames;
			}
			// The exposure is sent only when the scaled value changed since the last capture.
			if (_lastKnownExposure != exp)
			{
				CheckError(WrapperPro.SetExposureTime(_handle, (ulong) exp, 0, immediate), nameof(WrapperPro.SetExposureTime));
				_lastKnownExposure = exp;
			}

			bool binningChanged = SetBinning();
			SetImageArea();

			// Buffer setup
			if (_areaUpdated || _lastKnownBufferSize == 0 || binningChanged)
			{
				// The frame size is recomputed only when the area changed, no size is known, or
				// binning was just resent.
				long t0 = sw.ElapsedMilliseconds;

				int size = WrapperPro.ComputeFrameSize(_handle);
				_lastKnownBufferSize = (uint) (size <= 0 ? 0 : _lastKnownBufferSize = (uint) size);
				try
				{
					var fullUnbinnedWidth = WIDTH/BinX;
					var unbinnedSizeX = _binnedSizeX;
					var unbinnedSizeY = _binnedSizeY;
					// With no buffer nothing is reshaped; reshape errors are caught and discarded.
					buffer?.Reshape((uint) _lastKnownBufferSize, unbinnedSizeX, unbinnedSizeY, fullUnbinnedWidth);
				}
				catch (Exception)
				{
				}
				TraceLine($"ComputeFrameSize( {_binnedOffsetX}, {_binnedOffsetY}, {_binnedSizeX}, {_binnedSizeY}, bin=({_binX}, {_binY}) ) = {_lastKnownBufferSize}");

				if (_useTimeTrace)
				{
					TraceLine($"ComputeFrameSize end={DateTime.Now:hh:mm:ss.fff}, t={sw.ElapsedMilliseconds - t0}ms");
				}
			}
			_areaUpdated = false;

			long t1 = sw.ElapsedMilliseconds;
			int res = CheckError(WrapperPro.CaptureStart(_handle, frames), nameof(WrapperPro.CaptureStart));

			if (_useTimeTrace)
			{
				long t2 = sw.ElapsedMilliseconds;

				TraceLine($"end={DateTime.Now:hh:mm:ss.fff}, CaptureStart call t={t2 - t1}ms, total={t2}ms");
			}

			return res;
		}

		/// <summary>
		/// Sends binning only when it differs from what the device last received, and returns
		/// whether it did.
		/// </summary>
		private bool SetBinning()
		{
			if (_lastKnownBinX == _binX && _lastKnownBinY == _binY)
			{
				return false;
			}

			TraceLine("bin=(" + _binX + ", " + _binY + ")");
			CheckError(WrapperPro.SetBinning(_handle, _binX, _binY), "Bin: X=" + _binX + ", Y=" + _binY);
			_lastKnownBinX = _binX;
			_lastKnownBinY = _binY;
			return true;
		}

		/// <summary>
		/// IsAcquiring is cleared before the handle check, so a failed stop still lets parameters
		/// be changed.
		/// </summary>
		public int CaptureStop()
		{
			IsAcquiring = false;

			CheckDevice(nameof(CaptureStop));
			if (_useTimeTrace)
			{
				TraceLine($"start={DateTime.Now:hh:mm:ss.fff}");
			}

			Stopwatch sw = Stopwatch.StartNew();

			int res = CheckError(WrapperPro.CaptureStop(_handle), nameof(WrapperPro.CaptureStop));

			if (_useTimeTrace)
			{
				TraceLine($"end={DateTime.Now:hh:mm:ss.fff}, t={sw.ElapsedMilliseconds}ms");
			}

			return res;
		}

		/// <summary>
		/// Like CaptureStop, this clears IsAcquiring first and throws on negative wrapper codes.
		/// </summary>
		public int CaptureAbort()
		{
			IsAcquiring = false;
			CheckDevice(nameof(CaptureAbort));
			return CheckError(WrapperPro.CaptureAbort(_handle), nameof(WrapperPro.CaptureAbort));
		}

		/// <summary>
		/// Pushes binning and area, then sizes a new buffer for the current region. It clears
		/// _areaUpdated so the next CaptureStart need not recompute unless something changes again,
		/// and throws when the frame size is zero or less.
		/// </summary>
		public LanvenoBuffer CreateBuffer()
		{
			var sw = Stopwatch.StartNew();
			if (_useTimeTrace)
			{
				TraceLine($"start={DateTime.Now:hh:mm:ss.fff}");
			}

			SetBinning();
			SetImageArea();

			int size = WrapperPro.ComputeFrameSize(_handle);
			if (size <= 0)
			{
				throw new Exception("Failed to call ComputeFrameSize()");
			}

			var fullUnbinnedWidth = WIDTH/BinX;
			var unbinnedSizeX = _binnedSizeX;
			var unbinnedSizeY = _binnedSizeY;

			_lastKnownBufferSize = (uint) size;
			_areaUpdated = false;

			TraceLine($"Binning {_binX}, {_binY}, binned size=(x:{_binnedOffsetX}, y:{_binnedOffsetY}, w:{_binnedSizeX}, h:{_binnedSizeY})");
			TraceLine($"     unbinned size=(x:{_unbinnedOffsetX}, y:{_unbinnedOffsetY}, w:{_unbinnedSizeX}, h:{_unbinnedSizeY})");
			TraceLine(
				$"Buffer size={size}, W={SizeX}, BinW={unbinnedSizeX}, H={SizeY}, BinH={unbinnedSizeY}, BinCCDW={fullUnbinnedWidth}");

			if (_useTimeTrace)
			{
				TraceLine($"end={DateTime.Now:hh:mm:ss.fff}, t={sw.ElapsedMilliseconds}ms");
			}
			return new LanvenoBuffer((uint) size, _binnedSizeX, _binnedSizeY, fullUnbinnedWidth);
		}

		public int SetBurstMode(bool enable)
		{
			CheckDevice(nameof(SetBurstMode));
			return CheckError(WrapperPro.SetBurstMode(_handle, enable), nameof(WrapperPro.SetBurstMode));
		}

		public int SetCameraBufferBypass(bool bypassEnable, bool hostBypassEnable)
		{
			CheckDevice(nameof(SetCameraBufferBypass));
			return CheckError(WrapperPro.SetCameraBufferBypass(_handle, bypassEnable, hostBypassEnable), nameof(WrapperPro.SetCameraBufferBypass));
		}

		/// <summary>
		/// A zero timeout falls back to ExposureTime cast to uint.
		/// </summary>
		internal int GetVideoFrame(byte[] buffer, uint timeoutMs = 0)
		{
			CheckDevice(nameof(GetVideoFrame));
			var sw = Stopwatch.StartNew();
			if (timeoutMs == 0)
			{
				timeoutMs = (uint)ExposureTime;
			}
			return CheckError(WrapperPro.GetVideoFrame(_handle, buffer, (uint) buffer.Length, timeoutMs), nameof(WrapperPro.GetVideoFrame));
		}

		/// <summary>
		/// Reads one frame, or sums _framesToCapture frames, into the buffer and crops it to the
		/// region. The timeout is the exposure divided by the frame count, for example 1000 and 4
		/// frames give 250.
		/// </summary>
		public int GetVideoFrame(LanvenoBuffer buffer)
		{
			CheckDevice(nameof(GetVideoFrame));

			var timeout = (uint)ExposureTime;
			if (_framesToCapture > 1)
			{
				timeout /= (uint) _framesToCapture;
			}

			if (_useTimeTrace)
			{
				TraceLine($"start={DateTime.Now:hh:mm:ss.fff}, timeout={timeout}ms");
			}

			var sw = Stopwatch.StartNew();

			int res = 0;
			if (_framesToCapture > 1)
			{
				// Clear buffers
				Array.Clear(buffer.Image1D, 0, buffer.Image1D.Length);
				Array.Clear(buffer.UnpackedHdr, 0, buffer.UnpackedHdr.Length);

				// Temp buffer
				var temp = new int[buffer.Image1D.Length];

				// Each summed frame goes through UnpackVideoFrame only, so this path skips the
				// device-specific unscrambling and the two-channel merge of UnpackFrame. In HDR
				// modes the sum is taken from the high-gain channel.
				for (int i = 0; i < _framesToCapture; i++)
				{
					res = WrapperPro.GetVideoFrame(_handle, buffer.Data, (uint)buffer.Data.Length, timeout);
					res = CheckError(res, nameof(WrapperPro.GetVideoFrame));
					UnpackVideoFrame(buffer);

					// Merge
					if (IsHDR)
					{
						for (int index = 0; index < temp.Length; index++)
						{
							temp[index] += buffer.UnpackedHdr[index];
						}
					}
					else
					{
						for (int index = 0; index < temp.Length; index++)
						{
							temp[index] += buffer.Image1D[index];
						}
					}
				}
				// Sums are clamped to 65535 when copied back; four frames at 20000 give 80000,
				// stored as 65535.
				for (int index = 0; index < temp.Length; index++)
				{
					buffer.Image1D[index] = (ushort)Math.Min(temp[index], UInt16.MaxValue);
				}

				CopyToImage2D(buffer);
			}
			else
			{
				// A single frame takes the full UnpackFrame path, which also writes the 2D image.
				res = WrapperPro.GetVideoFrame(_handle, buffer.Data, (uint)buffer.Data.Length, timeout);
				res = CheckError(res, nameof(WrapperPro.GetVideoFrame));
				TraceLine($"length={buffer.Data.Length}, res={res}");
				UnpackFrame(buffer);
			}
			
			// FrameBuffer receives the whole uncropped 1D image, not the 2D region.
			if (FrameBuffer != null && FrameBuffer.Length >= buffer.Image1D.Length)
			{
				buffer.Image1D.CopyTo(FrameBuffer, 0);
			}

			if (_useTimeTrace)
			{
				TraceLine($"end={DateTime.Now:hh:mm:ss.fff}, t={sw.ElapsedMilliseconds}ms");
			}
			return res;
		}

		/// <summary>
		/// Raw read. Unpacking and merging are optional, and a zero timeout falls back to
		/// ExposureTime.
		/// </summary>
		public int GetVideoFrame(LanvenoBuffer buffer, bool unpack, bool merge, uint timeout = 0)
		{
			CheckDevice(nameof(GetVideoFrame));
			if (timeout == 0)
			{
				timeout = (uint)ExposureTime;
			}

			int res = CheckError(WrapperPro.GetVideoFrame(_handle, buffer.Data, (uint) buffer.Data.Length, timeout), nameof(WrapperPro.GetVideoFrame));
			if (unpack)
			{
				UnpackFrame(buffer, merge);
			}

			return res;
		}

		internal int GetVideoFrameExt(byte[] buffer)
		{
			CheckDevice(nameof(GetVideoFrameExt));
			var sw = Stopwatch.StartNew();

			return CheckError(WrapperPro.GetVideoFrameExt(_handle, buffer, (uint) buffer.Length), nameof(WrapperPro.GetVideoFrameExt));
		}

		/// <summary>
		/// Same flow as GetVideoFrame(LanvenoBuffer) but through the Ext call, which takes no
		/// timeout; the single-frame trace also logs the first ten raw bytes.
		/// </summary>
		public int GetVideoFrameExt(LanvenoBuffer buffer)
		{
			CheckDevice(nameof(GetVideoFrameExt));
			if (_useTimeTrace)
			{
				TraceLine($"start={DateTime.Now:hh:mm:ss.fff}");
			}

			var sw = Stopwatch.StartNew();
			int res = 0;
			if (_framesToCapture > 1)
			{
				// Clear buffers
				Array.Clear(buffer.Image1D, 0, buffer.Image1D.Length);
				Array.Clear(buffer.UnpackedHdr, 0, buffer.UnpackedHdr.Length);

				// Temp buffer
				var temp = new int[buffer.Image1D.Length];

				for (int i = 0; i < _framesToCapture; i++)
				{
					res = WrapperPro.GetVideoFrameExt(_handle, buffer.Data, (uint)buffer.Data.Length);
					CheckError(res, nameof(WrapperPro.GetVideoFrameExt));
					UnpackVideoFrame(buffer);

					// Merge
					if (IsHDR)
					{
						for (int j = 0; j < temp.Length; j++)
						{
							temp[j] += buffer.UnpackedHdr[j];
						}
					}
					else
					{
						for (int j = 0; j < temp.Length; j++)
						{
							temp[j] += buffer.Image1D[j];
						}
					}
				}
				for (int j = 0; j < temp.Length; j++)
				{
					buffer.Image1D[j] = (ushort)Math.Min(temp[j], UInt16.MaxValue);
				}

				CopyToImage2D(buffer);
			}
			else
			{
				res = WrapperPro.GetVideoFrameExt(_handle, buffer.Data, (uint)buffer.Data.Length);
				res = CheckError(res, nameof(WrapperPro.GetVideoFrameExt));
				TraceLine($"length={buffer.Data.Length}, res={res}, {string.Join(" ", buffer.Data.Take(10).Select(x => $"{x:X}"))}");
				UnpackFrame(buffer);
			}

			if (FrameBuffer != null && FrameBuffer.Length >= buffer.Image1D.Length)
			{
				buffer.Image1D.CopyTo(FrameBuffer, 0);
			}

			if (_useTimeTrace)
			{
				TraceLine($"end={DateTime.Now:hh:mm:ss.fff}, t={sw.ElapsedMilliseconds}ms");
			}

			return res;
		}

		/// <summary>
		/// Ext read with optional unpacking; no frame summing or FrameBuffer copy happens here.
		/// </summary>
		public int GetVideoFrameExt(LanvenoBuffer buffer, bool unpack, bool merge)
		{
			CheckDevice(nameof(GetVideoFrameExt));
			int res = CheckError(WrapperPro.GetVideoFrameExt(_handle, buffer.Data, (uint) buffer.Data.Length), nameof(WrapperPro.GetVideoFrameExt));
			if (unpack)
			{
				UnpackFrame(buffer, merge);
			}
			return res;
		}

		/// <summary>
		/// Splits the raw data into the low-gain Image1D and high-gain UnpackedHdr arrays. Metadata
		/// is skipped using the size from the capabilities, and IsHDR selects the layout.
		/// </summary>
		private void UnpackVideoFrame(LanvenoBuffer buffer)
		{
			WrapperPro.UnpackVideoFrame(
				_caps.MetaDataSize, buffer.Data, buffer.Image1D, buffer.UnpackedHdr, 
				buffer.CcdWidth, buffer.Height, IsHDR, 
				0, 0);
		}

		private void UnpackVideoFrame(byte[] buffer, ushort[] lg, ushort[] hg, uint ccdWidth, uint height)
		{
			WrapperPro.UnpackVideoFrame(
				_caps.MetaDataSize, buffer, lg, hg, ccdWidth, height, IsHDR, 
				0, 0);
		}

		/// <summary>
		/// FTM, GSENSE6060 and SONYIMX183 frames are unscrambled using the frame metadata. Other
		/// types are unpacked and, in HDR modes with merge on, the two channels are merged back
		/// into Image1D. Every path ends by cropping into buffer.Hdr.
		/// </summary>
		public void UnpackFrame(LanvenoBuffer buffer, bool merge = true)
		{
			LanvenoProFrameMetadata metadata = new LanvenoProFrameMetadata(DeviceType, buffer.Data);
			if (DeviceType == FPRODEVICETYPE.FTM)
			{
				TraceLine($"DevType={DeviceType}, valid meta={metadata.IsValid}");
				ushort[] imageData;
				WrapperPro.GetUnscrambledFtmImageData(buffer.Data, metadata.MetadataLength, out imageData, metadata);
				imageData.CopyTo(buffer.Image1D, 0);
				TraceLine("Image1D, " + string.Join(" ", imageData.Take(10).Select(x => $"{x}")));
			}
			else if (DeviceType == FPRODEVICETYPE.GSENSE6060 || DeviceType == FPRODEVICETYPE.SONYIMX183)
			{
				TraceLine($"DevType={DeviceType}, valid meta={metadata.IsValid}");
				LanvenoRect areaToRead = new LanvenoRect(0, 0, (int) buffer.Width, (int) buffer.Height);
				ushort[] imageData;
				int numLines;
				int numPixels;
				WrapperPro.GetUnscrambledKepler6060ImageData(buffer.Data, metadata.MetadataLength, out imageData, out numLines, out numPixels, metadata, areaToRead, false, false);
				imageData.CopyTo(buffer.Image1D, 0);
				TraceLine("Image1D, " + string.Join(" ", imageData.Take(10).Select(x => $"{x}")));
			}
			else
			{
				TraceLine($"DevType={DeviceType}");
				UnpackVideoFrame(buffer);

				// Merge Hdr
				if (IsHDR && merge)
				{
					// Calibration data from non-volatile storage is used when available. Otherwise
					// the merge falls back to the Oversaturation threshold alone.
					if (_haveDataNV)
					{
						var res = WrapperPro.MergeFrames(
							buffer.Image1D, buffer.UnpackedHdr, buffer.Image1D,
							buffer.CcdWidth, buffer.Height, 
							_overflowNV, 0, _offsetNV, _gainRatioNV);
						var resString = res == null ? "" : string.Join(", ", res);
						TraceLine($"Merge scales: {resString}");
					}
					else
					{
						WrapperPro.MergeFrames(
							buffer.Image1D, buffer.UnpackedHdr,
							buffer.CcdWidth, buffer.Height, Oversaturation);
					}
				}
			}

			CopyToImage2D(buffer);
		}

		/// <summary>
		/// Array-based variant: it performs no device-specific unscrambling and no 2D crop, and
		/// merges into lg when IsHDR and merge are both set.
		/// </summary>
		internal void UnpackFrame(byte[] buffer, ushort[] lg, ushort[] hg, uint ccdWidth, uint height, bool merge = true)
		{
			UnpackVideoFrame(buffer, lg, hg, ccdWidth, height);

			// Merge Hdr
			if (IsHDR && merge)
			{
				if (_haveDataNV)
				{
					var res = WrapperPro.MergeFrames(
						lg, hg, lg,
						ccdWidth, height, _overflowNV, 0, _offsetNV, _gainRatioNV);
					var resString = res == null ? "" : string.Join(", ", res);
					TraceLine($"Merge scales: {resString}");
				}
				else
				{
					WrapperPro.MergeFrames(
						lg, hg, ccdWidth, height, Oversaturation);
				}
			}
		}

		/// <summary>
		/// Copies each row of the region from Image1D into buffer.Hdr using byte offsets, because
		/// BlockCopy counts bytes and each pixel takes 2. Example: CcdWidth 1024, OffsetX 10 and
		/// Width 100 read 200 bytes per row starting at byte 20 + y·2048.
		/// </summary>
		private void CopyToImage2D(LanvenoBuffer buffer)
		{
			var sw = Stopwatch.StartNew();

			// Copy ROI 1D -> 2D
			var srcOffset = (int) OffsetX*2;
			var srcStride = (int) buffer.CcdWidth*2;
			var dstOffset = 0;
			var dstStride = (int) buffer.Width*2;

			for (int y = 0; y < buffer.Height; y++)
			{
				Buffer.BlockCopy(buffer.Image1D, srcOffset, buffer.Hdr, dstOffset, dstStride);
				srcOffset += srcStride;
				dstOffset += dstStride;
			}
		}

		/// <summary>
		/// Wrapper exceptions are logged and the method then returns 0. Otherwise the wrapper
		/// result is returned without passing through CheckError.
		/// </summary>
		public int ControlShutter(bool open)
		{
			CheckDevice();
			if (_useTimeTrace)
			{
				TraceLine($"start={DateTime.Now:hh:mm:ss.fff}");
			}

			Stopwatch sw = Stopwatch.StartNew();

			int res = 0;
			try
			{
				res = WrapperPro.ControlShutter(_handle, open);
			}
			catch (Exception ex)
			{
				TraceError(ex);
			}

			if (_useTimeTrace)
			{
				TraceLine($"end={DateTime.Now:hh:mm:ss.fff}, t={sw.ElapsedMilliseconds.ToString()}ms");
			}
			return res;
		}

		/// <summary>
		/// Same pattern as ControlShutter: errors are logged, and the raw wrapper result is
		/// returned.
		/// </summary>
		public int ShutterOverride(bool @override)
		{
			CheckDevice();
			if (_useTimeTrace)
			{
				TraceLine($"start={DateTime.Now:hh:mm:ss.fff}");
			}

			Stopwatch sw = Stopwatch.StartNew();

			int res = 0;
			try
			{
				res = WrapperPro.SetShutterOverride(_handle, @override);
			}
			catch (Exception ex)
			{
				TraceError(ex);
			}

			if (_useTimeTrace)
			{
				TraceLine($"end={DateTime.Now:hh:mm:ss.fff}, t={sw.ElapsedMilliseconds}ms");
			}
			return res;
		}

	}
}
