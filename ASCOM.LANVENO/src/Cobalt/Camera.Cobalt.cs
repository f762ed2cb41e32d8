/*
 * An ASCOM ICameraV2 driver that runs a camera through the native WrapperPro calls and mirrors its
 * settings to a companion camera server through an ILanvenoCallback proxy. Connecting reads a
 * 17-entry capability list that sets the sensor size, pixel depth and binning. StartExposure
 * validates the sub-frame, then pushes the shutter, frame type, exposure time, image area and
 * binning to the device. StartFrameExposure then starts the capture and runs a background task
 * that waits out the exposure plus a margin before calling DownloadFrame and setting the image
 * ready. A separate loop polls temperature, cooler duty and GPS state. Profile values move between
 * the ASCOM profile, a LanvenoCobaltProfile instance and this object by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Cobalt.UI;
using ASCOM.Utilities;
using FITSUtilities;
using LANVENO.Server.Contracts;
using ElvoLor;
using ILanvenoCallback = LANVENO.Server.Contracts.ILanvenoCallback;

namespace ASCOM.LANVENO.Cobalt
{
	#region Cobalt Camera

	/// <summary>
	/// ASCOM Camera driver for LANVENO Cobalt
	/// </summary>
	[ComVisible(true)]
	[Guid("01673140-B7C6-4A9F-A092-FD2E56015A76")]
	[ClassInterface(ClassInterfaceType.None)]
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public partial class Camera : ScsServiceDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoCobaltProfile, ILanvenoProAscomCamera, ILanvenoAscomCamera
	{
		/// <summary>
		/// The DriverId is a COM construct that permits multiple drivers to be supported from a single assembly.
		/// Each ProgID must have a unique CLSID. Normally it is derived from the device name plus manufacturer. 
		/// </summary>
		internal const string DriverId = "ASCOM.LANVENO.Cobalt.Camera";

		/// <summary>
		/// Driver description that displays in the ASCOM Chooser
		/// </summary>
		internal const string DriverDescription = "ASCOM Camera Driver for LANVENO Cobalt";

		/// <summary>
		/// Holds the values ReadProfile parses from the ASCOM profile. ProfileToCamera later copies
		/// them onto this camera's own properties.
		/// </summary>
		private readonly LanvenoCobaltProfile _profile = new LanvenoCobaltProfile();

		/// <summary>
		/// When set, StartFrameExposure and SetExposureTime use Math.Max(1, FramesToIntegrate)
		/// frames, so a count of 0 or less still captures one frame.
		/// </summary>
		private bool _doIntegrateFrames;
		private int _framesToIntegrate;

		/// <summary>
		/// Filled by ReadTemperatures in the polling loop; _baseTemperature is what
		/// HeatSinkTemperature reports.
		/// </summary>
		private double _ambientTemperature;
		private double _baseTemperature;

		/// <summary>
		/// Cancels the wait-and-download task started by StartFrameExposure. AbortExposure and
		/// StopExposure cancel it, and the task's continuation sets it to null.
		/// </summary>
		CancellationTokenSource _cts;

		#region Correction

		/// <summary>
		/// Correction settings used by SubtractMasters: the pedestal is added back per pixel, and a
		/// master dark is applied only when _masterDarkExposure is above zero.
		/// </summary>
		private bool _doBiasDarkCorrection;
		private bool _doFlatCorrection;
		private int _darkPedestal;
		private double _masterDarkExposure;

		#endregion

		#region ProLine

		/// <summary>
		/// SetupDialog opens the dialog on this instance when it is set; every Connected assignment
		/// clears it.
		/// </summary>
		private static Camera CurrentCamera { get; set; }

		/// <summary>
		/// Gates the trace logging in the common getters; when false those getters return without
		/// logging.
		/// </summary>
		private bool TraceCommonOps;
		private bool _connectedState;

		private double _fullWellCapacity;
		private double _electronsADU;

		#region Exposure

		#region Fields

		/// <summary>
		/// Exposure limits in seconds. MinExposureResolution is also the floor for non-bias
		/// exposures and the ms-to-seconds factor in the download log.
		/// </summary>
		private const double MinExposure = 0;
		private const double MaxExposure = 3600;
		private const double MinExposureResolution = 0.001;
		private const bool HasCooler = true;

		private DateTime _exposureStartTime;
		private double _exposureDurationSec;

		#endregion

		#region Properties

		/// <summary>
		/// Recomputed by ParsePixelDepth from capability 4; the initializer only applies before
		/// capabilities are read.
		/// </summary>
		internal uint MaxPixelDepth { get; private set; } = 12;
		internal LanvenoPixelSize PixelSize { get; private set; } = new LanvenoPixelSize(11, 11);

		#endregion

		#endregion

		#region SetUp

		/// <summary>
		/// Replaced by ParseBinning, which always leaves at least one 1x1 ratio in the list.
		/// </summary>
		internal uint BinRatioCount { get; private set; } = 1;
		internal List<BinRatio> SupportedBinRatios { get; private set; } = new List<BinRatio>();

		FPRODEVICEINFO? _deviceInfo;

		LanvenoProFrameMetadata _currentMetadata;
		/// <summary>
		/// Native device handle. Any negative value means no open device: IsConnected requires it
		/// to be at least 0, and DisconnectCamera sets it to -1 before closing.
		/// </summary>
		int _dev;

		/// <summary>
		/// Guard shared with AbortExposure and StopExposure: they set it to true so the background
		/// task returns without downloading.
		/// </summary>
		bool _downloadingFrame;
		bool _shutterOpen;
		bool _hasShutter;
		/// <summary>
		/// Set to false by SetExposureParameters and back to true only after the background task
		/// finishes downloading. ImageArray and the LastExposure getters throw while it is false.
		/// </summary>
		bool _imageReady;
		bool _fastReadout;

		/// <summary>
		/// A UTC time string in ISO form, taken when the exposure parameters are set, just before
		/// the capture starts.
		/// </summary>
		string _lastExposureStartTime;
		double _lastExposureDuration;
		short _binX, _binY;

		// LANVENO camera is always oversize readout, so set max allowed bin to 2 for this driver
		short _maxBinX, _maxBinY;

		/// <summary>
		/// Backing field for AscomControlsShutter. When true, OpenShutter ignores manual requests,
		/// and shutter state is only reported to the server.
		/// </summary>
		bool _ascomControlsShutter;

		private readonly SensorType _sensorType;
		private readonly bool _omitOddBins;

		#region Temperature

		/// <summary>
		/// Cooler state; _temperature and _coolerPower are refreshed by MeasureTemperatureLoop, and
		/// _temperatureCancelToken stops that loop.
		/// </summary>
		private bool _coolerOn;
		private double _temperature;
		private double _targetTemperature;
		private uint _coolerPower;
		private CancellationTokenSource _temperatureCancelToken;
		private Task _temperatureTask;

		#endregion

		#region Image

		/// <summary>
		/// The image handed out by ImageArray, indexed [x, y] and sized NumX by NumY. It is reused
		/// across exposures while the size stays the same.
		/// </summary>
		internal int[,] FinalImageArray;
		/// <summary>
		/// Raw frame bytes, sized by ComputeFrameSize; saved unchanged as the .raw file.
		/// </summary>
		private byte[] _buffer;
		private object[,] _imageArrayVariant;

		/// <summary>
		/// _ccdWidth and _ccdHeight are unbinned sensor pixels taken from capabilities 2 and 3. The
		/// _camera start and count fields are in binned pixels.
		/// </summary>
		private uint _ccdWidth;
		private uint _ccdHeight;
		private uint _cameraNumX;
		private uint _cameraNumY;
		private uint _cameraStartX;
		private uint _cameraStartY;
		/// <summary>
		/// Set whenever start, count or binning change. It makes SetImageArea push the area and
		/// makes SetExposureParameters recompute the buffer size; it is cleared at the end of
		/// SetExposureParameters.
		/// </summary>
		private bool _areaUpdated;

		/// <summary>
		/// Capability values by index: 0 device type, 1 metadata size, 2 width, 3 height, 4
		/// pixel-depth bitmask, 5 binning table size, 11 dummy pixel count.
		/// </summary>
		private uint[] _capList;
		private bool _propertiesInitialized;

		private int _preDummyPixels;
		private int _postDummyPixels;
		/// <summary>
		/// Last binning actually sent to the device, so SetBinning is only called when BinX or BinY
		/// differ from it.
		/// </summary>
		private int _lastKnownBinX;
		private int _lastKnownBinY;
		/// <summary>
		/// Chosen by SetFrameType; SetExposureTime and RestoreShutterAfterFrame read it, so
		/// SetFrameType must run first.
		/// </summary>
		private FPRO_FRAME_TYPE _currentFrameType;

		#endregion

		#region tunning

		/// <summary>
		/// Extra delay in seconds, added to the download wait and passed to SetExposureTime in
		/// nanoseconds.
		/// </summary>
		double _frameExposureDelay;

		#endregion

		#region Save

		bool _isSaveAsBin;
		bool _isSaveAsRaw;
		bool _isSaveAsFits;
		bool _isSaveFitsAsFloat;

		string _fileSaveFolder;
		string _fileSaveName;

		#endregion

		#region Modes

		SenseMode _mode;
		/// <summary>
		/// Frame size last returned by ComputeFrameSize; 0 forces a new query on the next exposure,
		/// and a negative result is stored as 0.
		/// </summary>
		uint _lastKnownBufferSize;
		int _modeIndex;
		SenseMode[] _modes;

		#endregion

		#endregion

		#endregion

		#region Driver base

		protected override AscomDriver AscomDriver => AscomDriver.Camera;

		protected override string LogName => "LANVENO.Cobalt";

		/// <summary>
		/// Reads _capList, so it needs GetCapabilities to have filled the list first; before that
		/// the null array throws.
		/// </summary>
		public FPRODEVICETYPE DeviceType => (FPRODEVICETYPE)_capList[0];

		public double LastTemperature { get; private set; }

		internal uint MetaDataSize => _capList[1];

		#endregion

		#region Constructors

		/// <summary>
		/// Routes the Prelude logging hooks to this driver and logs the native library version
		/// ("unknown" when GetLibVersion returns non-zero). It also sets shutter and delay defaults
		/// and enumerates cameras. The device starts disconnected.
		/// </summary>
		public Camera()
		{
			Prelude.LogError = LogError;
			Prelude.LogErrorMsg = LogError;
			Prelude.LogMessage = LogMessage;
			var version = GetType().Assembly.GetName().Version;
			string proLibver;
			string versionUsed = WrapperPro.GetLibVersion(out proLibver) == 0 ? proLibver : "unknown";
			LogMessage($"VERSION: v.{versionUsed} - ({version})");
			LogMessage("Start initialization");
			LogMessage($"CamServerPath={CamServerPath}");

			FrameExposureDelay = 0;
			_postDummyPixels = 0;
			
			AscomControlsShutter = true;
			
			foreach (var prop in LanvenoCobaltProfile.Properties)
			{
				LogMessage(prop.PropertyInfo.Name);
			}

			DeviceName = string.Empty;
			DeviceSerialNo = string.Empty;

			// DevicesInfo is static, so enumeration runs only while no camera has been found yet
			// in this process.
			if (DevicesInfo.IsNullOrEmpty()) GetDevices();
			_connectedState = false;
			LogMessage("Completed initialization");
		}

		#endregion

		#region ICamera Implementation

		#region ICamera Methods

		#region Service

		private static readonly object[] EmptyArrayObjects = new object[0];

		/// <summary>
		/// The action names Action accepts; any other name ends in MethodNotImplementedException.
		/// </summary>
		private static readonly ArrayList SupportedActionsList = new ArrayList
		{
			StrSetShutter,
			StrSetAscomControlsShutter,
			StrGetAscomControlsShutter,
			StrSetMode,
			StrGetMode,
			StrGetModesList
		};

		const string StrCamera = "Camera";
		const string StrSetShutter = "SetShutter";
		const string StrSetAscomControlsShutter = "SetAscomControlsShutter";
		const string StrGetAscomControlsShutter = "GetAscomControlsShutter";
		const string StrSetMode = "SetMode";
		const string StrGetMode = "GetMode";
		const string StrGetModesList = "GetModesList";
		internal static readonly string CamServerPath;

		/// <summary>
		/// Resolves the driver's own folder, leaving an empty string if that fails. It also creates
		/// the per-user settings folder under LocalApplicationData once per process.
		/// </summary>
		static Camera()
		{
			CamServerPath = string.Empty;
			try
			{
				CamServerPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
			catch (Exception) { }

			SettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"LANVENO", "ASCOM");
			if (!Directory.Exists(SettingsFolder)) Directory.CreateDirectory(SettingsFolder);
		}

		#endregion

		/// <summary>
		/// Thread entry point for temperature polling; Prelude.Try keeps an exception in the loop
		/// from escaping the thread.
		/// </summary>
		private void MeasureTemperatureFun(object obj)
		{
			LogMessage("Started");
			Prelude.Try(MeasureTemperatureLoop);
			LogMessage("Finished");
		}

		/// <summary>
		/// Polls about every five seconds and exits on cancellation or disconnect. While an
		/// exposure runs it only rechecks each second, so no device reads overlap the capture. The
		/// server is told the temperature only when it moved more than 0.01, e.g. from -20.00 to
		/// -20.05.
		/// </summary>
		private void MeasureTemperatureLoop()
		{
			while (!_temperatureCancelToken.IsCancellationRequested)
			{
				if (!IsConnected) return;
				if (CameraState == CameraStates.cameraExposing)
				{
					Thread.Sleep(1000);
					continue;
				}

				Prelude.Try(Temp);
				if (Math.Abs(_temperature - LastTemperature) > 0.01)
				{
					SendMessageToServer(c => c.SetTemperature(_temperature), true);
					LogMessage($"Temperature={_temperature}, cooler={_coolerPower}");
				}
				LastTemperature = _temperature;
				Prelude.Try(() => CheckGPS());

				// Five one-second sleeps instead of one long one, so a cancel is noticed within
				// about a second.
				for (var i = 0; i < 5; i++)
				{
					Thread.Sleep(1000);
					if (_temperatureCancelToken.IsCancellationRequested) break;
				}
			}

			// Both calls pass an empty function name to CheckResult, which then returns at once,
			// so failures here are neither logged nor thrown.
			void Temp()
			{
				CheckResult(WrapperPro.ReadTemperatures(_dev, TemperatureType.Heatsink,
					ref _ambientTemperature, ref _baseTemperature, ref _temperature), "", "");
				CheckResult(WrapperPro.GetCoolerDutyCycle(_dev, ref _coolerPower), "", "");
			}
		}

		/// <summary>
		/// Does nothing without a shutter, when disconnected, or when ASCOM controls the shutter.
		/// Otherwise it enables the shutter override, drives the shutter, records the state and
		/// optionally tells the server. SetShutterOpen passes informClient false, since that
		/// request came from the server.
		/// </summary>
		internal void OpenShutter(bool open, bool informClient = true)
		{
			if (!_hasShutter || !Connected)
			{
				LogMessage($"Connected = {Connected}");
				return;
			}

			if (AscomControlsShutter)
			{
				LogMessage("AscomControlsShutter = true - SKIP shutter request");
				return;
			}

			// we need always set shutter override to be able to control the shutter via API
			WrapperPro.SetShutterOverride(_dev, true);
			LogMessage("SetShutterOverride = true");
			CheckResult(() => WrapperPro.ControlShutter(_dev, open), $"{nameof(open)} = {open}");

			_shutterOpen = open;

			if (informClient)
			{
				SendMessageToServer(c => c.SetShutterOpen(open), ServerCommand);
			}
		}

		/// <summary>
		/// ServerCommand is cleared while the dialog is open and restored in finally even if the
		/// dialog throws. Only a dialog that does not return true leads on to InitializeClient.
		/// </summary>
		public void SetupDialog()
		{
			var cam = CurrentCamera ?? this;
			ServerCommand = false;
			try
			{
				var fd = new LanvenoCobaltCameraView(cam);
				if (fd.ShowDialog() == true)
				{
					return;
				}
			}
			finally
			{
				ServerCommand = true;
			}

			InitializeClient();
		}

		/// <summary>
		/// Parameters are exact lowercase strings: SetShutter takes "open" or "close", and
		/// SetAscomControlsShutter takes "true" or "false". Any other value breaks out of the
		/// switch and ends in the not-implemented exception.
		/// </summary>
		public string Action(string actionName, string actionParameters)
		{
			// Only CameraV2
			if (SupportedActionsList.Contains(actionName))
			{
				switch (actionName)
				{
					case StrSetShutter:
						switch (actionParameters)
						{
							case "open":
								OpenShutter(true);
								return string.Empty;
							case "close":
								OpenShutter(false);
								return string.Empty;
						}
						break;
					case StrSetAscomControlsShutter:
						switch (actionParameters)
						{
							case "true":
								AscomControlsShutter = true;
								return string.Empty;
							case "false":
								AscomControlsShutter = false;
								return string.Empty;
						}
						break;
					case StrGetAscomControlsShutter:
						return AscomControlsShutter.ToString().ToLower();
					case StrSetMode:
						int i;
						// An in-range or out-of-range number is accepted here; SetCameraModeIndex
						// falls back to 0 for out-of-range values, and the index actually used is
						// returned.
						if (int.TryParse(actionParameters, out i))
						{
							ModeIndex = SetCameraModeIndex(i);
							return ModeIndex.ToString();
						}
						else
						{
							var max = _modes?.Length ?? 0;
							throw new InvalidValueException("Action-SetMode", actionParameters, $"0 to {max}");
						}
					case StrGetMode:
						return Mode != null ? $"Mode = {Mode.Name}, Index = {Mode.Index}" : "Mode = Unknown, Index = -1";
					case StrGetModesList:
						// Returns one "name;index" line per mode, separated by newlines.
						return string.Join("\n", _modes.Select(x => $"{x.Name};{x.Index}"));
					default:
						break;
				}
			}
			LogMessage($"Action {actionName}, parameters {actionParameters} not implemented");
			throw new MethodNotImplementedException("Action-" + actionName);
		}

		public void CommandBlind(string command, bool raw)
		{
			throw new MethodNotImplementedException("CommandBlind");
		}

		public bool CommandBool(string command, bool raw)
		{
			throw new MethodNotImplementedException("CommandBool");
		}

		public string CommandString(string command, bool raw)
		{
			throw new MethodNotImplementedException("CommandString");
		}

		/// <summary>
		/// Stops the temperature loop before the base class tears down the remoting connection.
		/// </summary>
		public override void Dispose()
		{
			Prelude.Try(() => { _temperatureCancelToken?.Cancel(); });
			// Cleanup all the remoting information for the binary interface
			base.Dispose();
		}

		#endregion

		#region Common Client Implementation

		/// <summary>
		/// Initialise client callback remote connection.
		/// </summary>
		public void InitializeClient()
		{
			try
			{
				LogStart("LANVENO Cam Server connecting...", nameof(InitializeClient));
				if (!CheckClientState()) return;

				ILanvenoCallback srv = ServiceProxy;
				if (srv == null) return;
				if (_hasShutter)
				{
					srv.SetAscomControlsShutter(AscomControlsShutter);
					srv.SetHasShutter(_hasShutter);
				}
				srv.SetDeviceType(DeviceType);
				srv.SetDoIntegrateFrames(DoIntegrateFrames);
				srv.SetFramesToIntegrate(FramesToIntegrate);
				srv.SetTemperature(CCDTemperature);

				srv.SetModes(Modes.Select(x => x.Name).ToArray());
				srv.SetMode(ModeIndex);

				srv.SetRootFolder(FileSaveFolder);
				srv.SetFileNameBase(FileSaveName);
				srv.SetIsSaveAsBin(IsSaveAsBin);
				srv.SetIsSaveAsRaw(IsSaveAsRaw);
				srv.SetIsSaveAsFits(IsSaveAsFits);
				LogFinish("LANVENO Cam Server connected OK");
			}
			catch (Exception ex)
			{
				LogError(ex, nameof(InitializeClient));
			}
		}

		protected override void ConnectClient(ILanvenoCallback proxy)
		{
			// The server is told the camera is connected before it receives the state from
			// InitializeClient.
			if (proxy != null) proxy.ConnectCamera(true);
			InitializeClient();
		}

		protected override void CloseClient(ILanvenoCallback proxy)
		{
			// Close the client first to unregister to stop events from coming in
			// Before actually disconnecting from the hardware.
			if (proxy != null) proxy.ConnectCamera(false);
		}

		/// <summary>
		/// Runs in this order: reset GPS, stop polling, clear the filter wheel name, save the
		/// profile, then close the shutter while the handle is still valid. Only after that is the
		/// handle released. The profile is therefore written with an empty FilterWheelName.
		/// </summary>
		private void DisconnectCamera()
		{
			if (CurrentGPSState == LanvenoGPSState.PRESENT)
				CurrentGPSState = LanvenoGPSState.NOT_PRESENT;
			if (_temperatureTask != null) _temperatureCancelToken.Cancel();
			FilterWheelName = string.Empty;
			WriteProfile();

			OpenShutter(false);

			// Cache the prolineId
			int id = _dev;
			if (id < 0)
			{
				LogMessage("Disconnecting from device - invalid DeviceID " + id);
				return; // not connected
			}

			// The handle is cleared before Close, so IsConnected already reports false while the
			// device shuts down.
			_dev = -1;
			int ret = WrapperPro.Close(id);
			LogMessage(ret >= 0
				? "Disconnecting from device '" + Device + "'"
				: "Disconnecting from device '" + Device + "' failed!");

			CloseClient();
			_connectedState = false;
			ServerCommand = false;
		}

		#endregion

		#region Initialization

		/// <summary>
		/// Returns default mode 0 for the listed device type codes and throws
		/// ArgumentOutOfRangeException for any other.
		/// </summary>
		internal int GetDefaults()
		{
			switch ((int)DeviceType)
			{
				case 0x02029050:
				case 0x02047051:
				case 0x03004320:
				case 0x03023042:
				case 0x03023084:
					return 0;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Apply the default readout mode of the camera
		/// </summary>
		private void ReadDefaultsFromCamera()
		{
			// GetDefaults runs outside Prelude.Try, so an unknown device type propagates out of
			// here; only the mode call is guarded.
			var defaultMode = GetDefaults();
			Prelude.Try(() => SetCameraModeIndex(defaultMode));
		}

		#endregion

		#region PrepareShutter

		/// <summary>
		/// Cycles the shutter open then closed with 200 ms pauses under override, then turns the
		/// override off. If AscomControlsShutter is true, OpenShutter skips both moves.
		/// </summary>
		private void PrepareShutter()
		{
			WrapperPro.SetShutterOverride(_dev, true);

			LogMessage($"Shutter state = {_shutterOpen}");

			// Open
			OpenShutter(true);

			Thread.Sleep(200);

			// And Close to prepare for automatic opening in future images
			OpenShutter(false);
			Thread.Sleep(200);

			_shutterOpen = false;
			WrapperPro.SetShutterOverride(_dev, false);
		}

		#endregion

		#region GetClientType

		/// <summary>
		/// return server client type
		/// </summary>
		/// <returns></returns>
		public AscomDriver GetClientType()
		{
			return AscomDriver.Camera;
		}

		#endregion

		#region GetCapabilities

		/// <summary>
		/// Read the caps list from the specified device
		/// </summary>
		/// <returns>True if success</returns>
		private bool GetCapabilities()
		{
			CheckConnected(nameof(GetCapabilities));
			try
			{
				uint numCaps = 17;
				_capList = new uint[numCaps];
				CheckResult(WrapperPro.GetCapsList(_dev, _capList, ref numCaps), "", nameof(WrapperPro.GetCapsList));
				return true;
			}
			catch (Exception ex)
			{
				LogError(ex, nameof(GetCapabilities));
			}
			return false;
		}

		/// <summary>
		/// Device types outside the switch keep the default 11x11 pixel size, zero dummy pixels and
		/// zero full well. The second listed type leaves _electronsADU unchanged. The ROI is then
		/// reset to the full sensor before pixel depth and binning are parsed.
		/// </summary>
		private void InitCapabilities()
		{
			Prelude.Try<bool>(GetCapabilities);

			switch ((int)DeviceType)
			{
				case 0x03023042:
					PixelSize = new LanvenoPixelSize(15, 15);
					_preDummyPixels = (int)_capList[11];
					_postDummyPixels = (int)_capList[11];
					_fullWellCapacity = 150_000;
					_electronsADU = 1.85;
					break;
				case 0x03023084:
					PixelSize = new LanvenoPixelSize(15, 15);
					_preDummyPixels = (int)_capList[11];
					_postDummyPixels = (int)_capList[11];
					_fullWellCapacity = 150_000;
					break;
				case 0x03004320:
					PixelSize = new LanvenoPixelSize(24, 24);
					_preDummyPixels = (int)_capList[11];
					_postDummyPixels = (int)_capList[11];
					_fullWellCapacity = 500_000;
					_electronsADU = 4;
					break;
			}

			Prelude.Try(() =>
			{
				LogMessage("Capabilities:");
				for (var i = 0; i < 17; i++)
				{
					LogMessage($"{(FPROCAPS)i} = {_capList[i]}");
				}
			});

			_cameraNumX = _ccdWidth = _capList[2];
			_cameraNumY = _ccdHeight = _capList[3];

			Prelude.Try(ParsePixelDepth);
			Prelude.Try(ParseBinning);
		}

		/// <summary>
		/// An ERROR reading is stored as NOT_PRESENT unless the stored state is already ERROR. The
		/// return value tells whether the stored state changed.
		/// </summary>
		private bool CheckGPS()
		{
			LanvenoGPSState current = default;
			uint sputs = 0;
			WrapperPro.GetGpsState(_dev, ref current, ref sputs);

			if (current == LanvenoGPSState.ERROR && CurrentGPSState != LanvenoGPSState.ERROR)
				current = LanvenoGPSState.NOT_PRESENT;

			var changed = CurrentGPSState != current;
			CurrentGPSState = current;
			return changed;
		}

		/// <summary>
		/// Bit i-1 of capability 4 means depth i is supported, and the highest set bit among the
		/// first 12 wins. For example, bits 7 and 11 set give 12. With no bit set the depth stays
		/// 1.
		/// </summary>
		private void ParsePixelDepth()
		{
			uint c = 1;
			MaxPixelDepth = 1;
			var caps = _capList[4];
			for (uint i = 1; i <= 12; i++)
			{
				if ((caps & c) > 0)
				{
					if (i > MaxPixelDepth) MaxPixelDepth = i;
					LogMessage($"MaxPixelDepth = {MaxPixelDepth}");
				}
				c <<= 1; // then 2, 4, 8,...
			}
		}

		/// <summary>
		/// get camera binning capabilities
		/// </summary>
		private void ParseBinning()
		{
			// 5) Normally 1
			_maxBinX = 1;
			_maxBinY = 1;

			// 5) One of these items is the binning capability marker
			var tableSizeBytes = _capList[5];

			// 6) Save the bin ratio count, this drives the sequencer's listbox which lets the user
			// pick which ratio they want to use
			BinRatioCount = tableSizeBytes / 2;

			// Reset
			SupportedBinRatios.Clear();

			// 7) This will add the bin ratios in our variable
			if (BinRatioCount > 0)
			{
				SupportedBinRatios = GetBinningTable((int)tableSizeBytes);

				if (SupportedBinRatios.Count == 0)
				{
					BinRatioCount = 1;
					SupportedBinRatios.Add(new BinRatio(0, 1, 1));
					LogMessage("Binning = 1");
				}
				else
					_maxBinY = _maxBinX = 2;
			}
			else
			{
				BinRatioCount = 1;
				SupportedBinRatios.Add(new BinRatio(0, 1, 1));
				LogMessage("Binning = 1");
			}

			LogMessage($"MaxBinX = {_maxBinX}, MaxBinY = {_maxBinY}");
		}

		/// <summary>
		/// Reads the binning table from the camera
		/// </summary>
		/// <param name="tableSizeBytes"></param>
		/// <returns></returns>
		private List<BinRatio> GetBinningTable(int tableSizeBytes)
		{
			var result = new List<BinRatio>();
			Prelude.Try(() =>
			{
				var numUint = WrapperPro.GetBinningTable(_dev, tableSizeBytes, out var binTable);
				if (numUint != 0) return;

				LogMessage(
					$"Binning table [{binTable.Length}] = ({string.Join(", ", binTable)})");

				// Fill the bin matrix
				for (int i = 0; i < binTable.Length; i += 2)
				{
					result.Add(new BinRatio(i / 2, binTable[i], binTable[i + 1]));
				}
			});
			return result;
		}

		#endregion

		#region SenseMode

		internal static FPRODEVICEINFO[] DevicesInfo { get; private set; } = new FPRODEVICEINFO[0];

		/// <summary>
		/// Returns an empty array when the count is below 1. One SENSEMODE buffer is reused across
		/// native calls and copied into a new SenseMode each time. A negative result from any call
		/// throws inside Prelude.Try.
		/// </summary>
		private SenseMode[] GetModes()
		{
			return Prelude.Try(() =>
			{
				var modes = new SenseMode[0];
				CheckResult(WrapperPro.GetModeCount(_dev, out var c), $"count = {c}", nameof(WrapperPro.GetModeCount));
				if (c < 1) return modes;

				modes = new SenseMode[(int)c];
				var mode = default(SENSEMODE);
				for (uint i = 0; i < c; i++)
				{
					var r = WrapperPro.GetMode(_dev, i, ref mode);
					CheckResult(r, $"mode = {mode.Name}", StrGetMode);
					modes[i] = new SenseMode(mode);
				}
				return modes;
			});
		}

		#endregion

		#region PulseGuide

		public void PulseGuide(GuideDirections direction, int duration)
		{
			LogMessage("Not implemented");
			throw new MethodNotImplementedException("PulseGuide");
		}

		#endregion

		#region Common Properties

		#region AbortExposure

		/// <summary>
		/// Marks the frame as downloading and cancels the wait task, so no download follows. It
		/// records the elapsed time as the duration and drops readiness. Capture stop and abort are
		/// both sent even after the state is already idle.
		/// </summary>
		public void AbortExposure()
		{
			CheckConnected(nameof(AbortExposure));

			LogMessage("Start aborting...");

			if (CameraState == CameraStates.cameraError)
			{
				LogError("Camera Error", null);
				throw new InvalidOperationException("AbortExposure not possible because of an error");
			}

			_downloadingFrame = true;
			_cts?.Cancel();
			CameraState = CameraStates.cameraIdle;
			_lastExposureDuration = (DateTime.Now - _exposureStartTime).TotalSeconds;
			_imageReady = false;

			// Must always try
			CheckResult(() => WrapperPro.CaptureStop(_dev));
			CheckResult(() => WrapperPro.CaptureAbort(_dev));

			LogMessage("Aborting done!");
		}

		#endregion

		public short BayerOffsetX
		{
			get
			{
				CheckConnected(nameof(BayerOffsetX));
				// Throws PropertyNotImplementedException for monochrome sensors; colour sensors
				// always get offset 0.
				CheckCapability(_sensorType != SensorType.Monochrome, "BayerOffsetX", false);

				if (TraceCommonOps)
				{
					LogMessage(ToRetString((short)0));
				}
				return 0;
			}
		}

		public short BayerOffsetY
		{
			get
			{
				CheckConnected(nameof(BayerOffsetY));
				CheckCapability(_sensorType != SensorType.Monochrome, "BayerOffsetY", false);

				if (TraceCommonOps)
				{
					LogMessage(ToRetString((short)0));
				}
				return 0;
			}
		}

		public short BinX
		{
			get
			{
				CheckConnected(nameof(BinX));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_binX));
				}
				return _binX;
			}
			// BinX and BinY share UpdateBinning with the axes swapped, so each setter rescales its
			// own axis first and the other axis when binning is symmetric.
			set { UpdateBinning(value, ref _binX, ref _binY, ref _cameraStartX, ref _cameraNumX, ref _cameraStartY, ref _cameraNumY, MaxBinX, "X"); }
		}

		public short BinY
		{
			get
			{
				CheckConnected(nameof(BinY));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_binY));
				}
				return _binY;
			}
			set { UpdateBinning(value, ref _binY, ref _binX, ref _cameraStartY, ref _cameraNumY, ref _cameraStartX, ref _cameraNumX, MaxBinY, "Y"); }
		}

		/// <summary>
		/// Range-checks against the axis maximum, rejects odd bins of 3 or more only when the
		/// maximum is at least 4, and ignores a repeated value. It then rescales start and count to
		/// cover the same unbinned area. For example, start 100 and count 400 at bin 1 become start
		/// 50 and count 200 at bin 2.
		/// </summary>
		private void UpdateBinning(short value, ref short binning, ref short otherBinning, ref uint start, ref uint num, ref uint otherStart, ref uint otherNum, short maxBin, string type)
		{
			CheckConnected(nameof(UpdateBinning));
			CheckRange(1, value, maxBin);

			// Odd bin values above 1 are rejected when odd bins are omitted
			if (maxBin >= 4 && _omitOddBins && value % 2 > 0 && value >= 3)
			{
				LogMessage($"Odd bin value {value} is invalid");
				throw new InvalidValueException($"Bin{type}", value.ToString("d2", CultureInfo.InvariantCulture), $"1 and even bin values between 2 and {maxBin}");
			}

			if (binning == value)
				return;

			long oldEndPosition = start * binning;
			uint oldNumber = num * (uint)binning;
			var otherOldEndPosition = otherStart * otherBinning;
			var otherOldNumber = otherNum * otherBinning;

			// mark that the area is updated
			_areaUpdated = true;

			binning = value;
			// Without asymmetric binning the other axis takes the same bin and is rescaled from
			// its own old values.
			if (!CanAsymmetricBin)
				otherBinning = value;


			start = (uint)(oldEndPosition / binning);
			num = (uint)(oldNumber / binning);

			otherStart = (uint)(otherOldEndPosition / otherBinning);
			otherNum = (uint)(otherOldNumber / otherBinning);
		}

		/// <summary>
		/// Returns the last value the polling loop saw; no device read happens here.
		/// </summary>
		public double CCDTemperature
		{
			get
			{
				if (!IsConnected) return _temperature;
				_temperature = LastTemperature;
				return _temperature;
			}
		}

		public int CameraXSize
		{
			get
			{
				CheckConnected(nameof(CameraXSize));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_ccdWidth));
				}
				return (int)_ccdWidth;
			}
		}

		public int CameraYSize
		{
			get
			{
				CheckConnected(nameof(CameraYSize));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_ccdHeight));
				}
				return (int)_ccdHeight;
			}
		}

		public CameraStates CameraState { get; internal set; }

		public bool CanAbortExposure { get; } = true;

		public bool CanAsymmetricBin { get; }

		public bool CanFastReadout { get; }

		public bool CanGetCoolerPower { get; } = true;

		public bool CanPulseGuide { get; }

		public bool CanSetCCDTemperature { get; } = true;

		public bool CanStopExposure { get; } = true;

		/// <summary>
		/// Turning the cooler off first forces _coolerOn true so the setter below actually sends 30
		/// degrees to a connected device. That call also replaces _targetTemperature with 30, so a
		/// later CoolerOn = true sends 30 unless a new target is set first.
		/// </summary>
		public bool CoolerOn
		{
			get
			{
				CheckConnected(nameof(CoolerOn));
				CheckCapability(HasCooler, nameof(CoolerOn));
				return _coolerOn;
			}
			set
			{
				CheckConnected(nameof(CoolerOn));
				CheckCapability(HasCooler, nameof(CoolerOn));
				LogMessage(ToSetString(value));

				// if enabling/disabling cooler, set target temp back to default
				if (CanSetCCDTemperature && value == false)
				{
					_coolerOn = true; // need cooler ON to set SetCCDTemperature
					SetCCDTemperature = 30.0;
				}

				_coolerOn = value;
				if (CanSetCCDTemperature && value)
					SetCCDTemperature = _targetTemperature;
			}
		}

		/// <summary>
		/// Both branches return the duty cycle cached by the polling loop.
		/// </summary>
		public double CoolerPower
		{
			get
			{
				if (IsConnected)
				{
					return _coolerPower;
				}
				return _coolerPower;
			}
		}

		public double ElectronsPerADU
		{
			get
			{
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_electronsADU));
				}
				return _electronsADU;
			}
		}

		public double ExposureMax
		{
			get
			{
				CheckConnected(nameof(ExposureMax));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(MaxExposure));
				}
				return MaxExposure;
			}
		}

		public double ExposureMin
		{
			get
			{
				CheckConnected(nameof(ExposureMin));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(MinExposure));
				}
				return MinExposure;
			}
		}

		public double ExposureResolution
		{
			get
			{
				CheckConnected(nameof(ExposureResolution));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(MinExposureResolution));
				}
				return MinExposureResolution;
			}
		}

		public bool FastReadout
		{
			get
			{
				throw new PropertyNotImplementedException("The FastReadout property is not implemented");
			}
			set
			{
				throw new PropertyNotImplementedException("The FastReadout property is not implemented");
			}
		}

		public double FullWellCapacity
		{
			get
			{
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_fullWellCapacity));
				}
				return _fullWellCapacity;
			}
		}

		public short Gain
		{
			// Gain is not adjustable: the getter returns 0 and the setter only logs.
			get
			{
				// Property not supported in LANVENO
				return default(short);
			}
			set
			{
				LogMessage($"Not implemented for gain={value}", nameof(Gain));
			}
		}

		public short GainMax
		{
			get
			{
				// Property not supported in LANVENO
				return default(short);
			}
		}

		public short GainMin
		{
			get
			{
				// Property not supported in LANVENO
				return default(short);
			}
		}

		public ArrayList Gains
		{
			get
			{
				throw new PropertyNotImplementedException("The Gains property is not implemented");
			}
		}

		public bool HasShutter
		{
			get
			{
				CheckConnected(nameof(HasShutter));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_hasShutter));
				}
				return _hasShutter;
			}
		}

		/// <summary>
		/// The last base temperature from the polling loop, or 0 while disconnected.
		/// </summary>
		public double HeatSinkTemperature
		{
			get
			{
				if (IsConnected)
					return _baseTemperature;
				return 0;
			}
		}

		/// <summary>
		/// Returns the live array, which is reused for the next exposure of the same size.
		/// </summary>
		public object ImageArray
		{
			get
			{
				CheckConnected(nameof(ImageArray));
				if (_imageReady == false)
				{
					LogMessage(
						"Throwing InvalidOperationException because of a call to ImageArray before the first image has been taken!");
					throw new InvalidOperationException(
						"Call to ImageArray before the first image has been taken!");
				}
				LogMessage("get", nameof(ImageArray));
				return FinalImageArray;
			}
		}

		/// <summary>
		/// Boxes every pixel into a newly allocated object array on each call, keeping the [x, y]
		/// layout.
		/// </summary>
		public object ImageArrayVariant
		{
			get
			{
				CheckConnected(nameof(ImageArrayVariant));

				if (_imageReady == false)
				{
					LogMessage(
						"Throwing InvalidOperationException because of a call to ImageArrayVariant before the first image has been taken!");
					throw new InvalidOperationException(
						"Call to ImageArrayVariant before the first image has been taken!");
				}

				var width = FinalImageArray.GetLength(0);
				var heigth = FinalImageArray.GetLength(1);

				_imageArrayVariant = new object[width, heigth];
				for (var y = 0; y < heigth; y++)
					for (var x = 0; x < width; x++)
						_imageArrayVariant[x, y] = FinalImageArray[x, y];

				return _imageArrayVariant;
			}
		}

		public bool ImageReady
		{
			get
			{
				CheckConnected(nameof(ImageReady));
				return _imageReady;
			}
		}

		public bool IsPulseGuiding
		{
			get
			{
				LogMessage("Not implemented");
				throw new PropertyNotImplementedException("IsPulseGuiding", false);
			}
		}

		public double LastExposureDuration
		{
			get
			{
				CheckConnected(nameof(LastExposureDuration));
				if (_imageReady == false)
				{
					LogMessage(
						"Throwing InvalidOperationException because of a call to LastExposureDuration before the first image has been taken!");
					throw new InvalidOperationException(
						"Call to LastExposureDuration before the first image has been taken!");
				}
				LogMessage(
					_lastExposureDuration.ToString(CultureInfo.InvariantCulture),
					nameof(LastExposureDuration));
				return _lastExposureDuration;
			}
		}

		public string LastExposureStartTime
		{
			get
			{
				CheckConnected(nameof(LastExposureStartTime));

				if (_imageReady == false)
				{
					LogMessage(
						"Throwing InvalidOperationException because of a call to LastExposureStartTime before the first image has been taken!");
					throw new InvalidOperationException(
						"Call to LastExposureStartTime before the first image has been taken!");
				}

				return _lastExposureStartTime;
			}
		}

		/// <summary>
		/// A fixed 16-bit ceiling, independent of MaxPixelDepth.
		/// </summary>
		public int MaxADU
		{
			get
			{
				CheckConnected(nameof(MaxADU));

				LogMessage(ToRetString(65535));
				return 65535;
			}
		}

		public short MaxBinX
		{
			get
			{
				CheckConnected(nameof(MaxBinX));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_maxBinX));
				}
				return _maxBinX;
			}
		}

		public short MaxBinY
		{
			get
			{
				CheckConnected(nameof(MaxBinY));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_maxBinY));
				}
				return _maxBinY;
			}
		}

		/// <summary>
		/// NumX and NumY need no connection and do no range checks; SetExposureParameters validates
		/// them against the sensor size.
		/// </summary>
		public int NumX
		{
			get
			{
				var result = (int)_cameraNumX;
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(result));
				}
				return result;
			}
			set
			{
				var newValue = value;
				if (_cameraNumX != newValue)
				{
					_cameraNumX = (uint)newValue;
					_areaUpdated = true;
				}
				LogMessage(ToSetString(newValue));
			}
		}

		public int NumY
		{
			get
			{
				var result = (int)_cameraNumY;
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(result));
				}
				return result;
			}
			set
			{
				var newValue = value;
				if (_cameraNumY != newValue)
				{
					_cameraNumY = (uint)newValue;
					_areaUpdated = true;
				}
				LogMessage(ToSetString(newValue));
			}
		}

		internal bool IsCobalt => 0x03023042 == (int)DeviceType || 0x03023084 == (int)DeviceType || 0x03004320 == (int)DeviceType;

		/// <summary>
		/// Active states report elapsed time over exposure time. For example, 5 s into a 20 s
		/// exposure gives 25. The wait adds a margin before download, so values above 100 are
		/// possible. Idle reports 100 when an image is ready and 0 otherwise. Any other state
		/// throws.
		/// </summary>
		public short PercentCompleted
		{
			get
			{
				CheckConnected(nameof(PercentCompleted));
				switch (CameraState)
				{
					// not idle or err or down
					case CameraStates.cameraWaiting:
					case CameraStates.cameraExposing:
					case CameraStates.cameraReading:
					case CameraStates.cameraDownload:
						var get = (short)((DateTime.Now - _exposureStartTime).TotalSeconds / _exposureDurationSec * 100);
						LogMessage($"state {CameraState}, get {get}");
						return get;
					default:
						LogMessage($"state {CameraState}, invalid");
						throw new InvalidOperationException(
							"get PercentCompleted is not valid if the camera is not active");
					case CameraStates.cameraIdle:
						var val = (short)(_imageReady ? 100 : 0);
						LogMessage($"ImageReady {val}");
						return val;
				}
			}
		}

		public double PixelSizeX => PixelSize.W;

		public double PixelSizeY => PixelSize.H;

		/// <summary>
		/// ClipSize rounds StartX and StartY down to even and keeps only the low 16 bits, e.g. 101
		/// becomes 100.
		/// </summary>
		public int StartX
		{
			get
			{
				CheckConnected(nameof(StartX));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_cameraStartX));
				}
				return (int)_cameraStartX;
			}
			set
			{
				CheckConnected(nameof(StartX));
				var ssv = (uint)ClipSize(value);
				if (ssv != _cameraStartX)
				{
					_cameraStartX = ssv;
					_areaUpdated = true;
				}
				LogMessage(ToSetString(value));
			}
		}

		public int StartY
		{
			get
			{
				CheckConnected(nameof(StartY));
				if (TraceCommonOps)
				{
					LogMessage(ToRetString(_cameraStartY));
				}
				return (int)_cameraStartY;
			}
			set
			{
				CheckConnected(nameof(StartY));
				var ssv = (uint)ClipSize(value);
				if (_cameraStartY != ssv)
				{
					_cameraStartY = ssv;
					_areaUpdated = true;
				}
				LogMessage(ToSetString(_cameraStartY));
			}
		}

		/// <summary>
		/// Reads and writes ModeIndex. The setter accepts only indexes of the loaded modes and
		/// throws ArgumentException otherwise.
		/// </summary>
		public short ReadoutMode
		{
			get => (short)ModeIndex;
			set
			{
				if (value >= 0 && value < _modes.Length)
				{
					ModeIndex = value;
					return;
				}
				throw new ArgumentException($"Invalid readout mode index {value}");
			}
		}

		public ArrayList ReadoutModes { get; } = new ArrayList();

		public string SensorName => DeviceName;

		public SensorType SensorType => _sensorType;

		public double SetCCDTemperature
		{
			// Returns the stored target, not the measured temperature.
			get
			{
				return _targetTemperature;
			}
			set
			{
				// When the cooler is off the target is only range-checked and stored, and CoolerOn
				// sends it; when the device is disconnected the request is dropped.
				if (_coolerOn == false)
				{
					LogMessage($"Cooler is OFF, skip SetTemperature = {value}");
					CheckRange(-60, value, 60, nameof(SetCCDTemperature));
					_targetTemperature = value;
				}
				else
				{
					if (IsConnected)
					{
						CheckCapability(CanSetCCDTemperature, nameof(SetCCDTemperature));
						CheckRange(-60, value, 60, nameof(SetCCDTemperature));
						CheckResult(WrapperPro.SetTemperature(_dev, value));
						LogMessage($"SetTemperature = {value}", nameof(SetCCDTemperature));
						_targetTemperature = value;
					}
				}
			}
		}

		#endregion

		#region Exposure Commands

		#region SetExposureParameters

		/// <summary>
		/// Set camera readout parameters according 
		/// </summary>
		/// <param name="duration">exposure duration</param>
		/// <param name="isLight">is light exposure</param>
		internal void SetExposureParameters(double duration, bool isLight)
		{
			CheckConnected(nameof(SetExposureParameters));

			_imageReady = false;
			if (isLight)
			{
				if (duration > ExposureMax || duration < ExposureMin)
				{
					LogMessage($"Incorrect exposure Duration {duration}");
					throw new InvalidValueException(nameof(SetExposureParameters) + " Duration", duration.ToString(CultureInfo.InvariantCulture), $"{ExposureMax} to {ExposureMin}");
				}
			}

			if (BinX > MaxBinX || BinX < 1)
			{
				LogMessage($"Incorrect BinX {BinX}");
				throw new InvalidValueException(nameof(SetExposureParameters) + " BinX", BinX.ToString(CultureInfo.InvariantCulture), $"1 to {MaxBinX}");
			}

			if (BinY > MaxBinY || BinY < 1)
			{
				LogMessage($"Incorrect BinY {BinY}");
				throw new InvalidValueException(nameof(SetExposureParameters) + " BinY", BinY.ToString(CultureInfo.InvariantCulture), $"1 to {MaxBinY}");
			}

			if (StartX < 0 || StartX * BinX >= CameraXSize)
			{
				LogMessage($"Incorrect Start X {StartX}");
				throw new InvalidValueException(nameof(SetExposureParameters) + " StartX", StartX.ToString(CultureInfo.InvariantCulture), $"0 to {CameraXSize / BinX}");
			}

			if (StartY < 0 || StartY * BinY >= CameraYSize)
			{
				LogMessage($"Incorrect Start Y {StartY}");
				throw new InvalidValueException(nameof(SetExposureParameters) + " StartY", StartY.ToString(CultureInfo.InvariantCulture), $"0 to {CameraYSize / BinY}");
			}

			if (_cameraNumX < 1 || (_cameraNumX + StartX) * BinX > CameraXSize)
			{
				LogMessage($"Incorrect Num X {_cameraNumX}");
				throw new InvalidValueException(nameof(SetExposureParameters) + " cameraNumX", _cameraNumX.ToString(CultureInfo.InvariantCulture), $"1 to {CameraXSize / BinX}");
			}

			if (_cameraNumY < 1 || (_cameraNumY + StartY) * BinY > CameraYSize)
			{
				LogMessage($"Incorrect Num Y {_cameraNumY}");
				throw new InvalidValueException(nameof(SetExposureParameters) + " cameraNumY", _cameraNumY.ToString(CultureInfo.InvariantCulture), $"1 to {CameraYSize / BinY}");
			}

			SetShutterState(isLight);
			SetFrameType(duration, isLight);
			SetExposureTime(duration);
			SetImageArea();

			// binWidth and binHeight are only logged.
			var binWidth = _ccdWidth / _binX;
			var binHeight = _unbinnedAcqAreaH / _binY;

			var realWidth = _cameraNumX;
			var realHeight = _cameraNumY;
			LogMessage($"Sizes: realWidth={realWidth}, realHeight={realHeight}, binWidth={binWidth}, binHeight={binHeight}");

			var binChanged = false;
			if (_lastKnownBinX != _binX || _lastKnownBinY != _binY)
			{
				CheckResult(() => WrapperPro.SetBinning(_dev, (uint)_binX, (uint)_binY), $"Bin: X={_binX}, Y={_binY}");
				_lastKnownBinX = _binX;
				_lastKnownBinY = _binY;
				binChanged = true;
			}

			if (FinalImageArray == null || FinalImageArray.GetLength(0) != realWidth || FinalImageArray.GetLength(1) != realHeight)
			{
				FinalImageArray = new int[realWidth, realHeight];
			}

			// The frame size is queried only after an area or binning change, or when no size is
			// known yet.
			if ((_areaUpdated || _lastKnownBufferSize == 0) || binChanged)
			{
				var bufferSize = WrapperPro.ComputeFrameSize(_dev);
				_lastKnownBufferSize = bufferSize > 0 ? (uint)bufferSize : 0;
				LogMessage($"ComputeFrameSize( {_cameraStartX}, {_cameraStartY}, {_cameraNumX}, {_cameraNumY}, bin=({_binX}, {_binY}) ) = {_lastKnownBufferSize}");
			}

			if (_buffer == null || _buffer.Length != _lastKnownBufferSize)
				_buffer = new byte[_lastKnownBufferSize];

			_lastExposureStartTime =
				DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);

			_areaUpdated = false;
		}

		/// <summary>
		/// Saves the manual shutter state for RestoreShutterAfterFrame. Under ASCOM control it only
		/// tells the server that light frames open the shutter. Under manual control it reapplies
		/// the saved state, then closes the shutter for bias and dark frames.
		/// </summary>
		private void SetShutterState(bool isLight)
		{
			LogMessage($"{nameof(AscomControlsShutter)} = {AscomControlsShutter}");
			_lastShutterState = _shutterOpen;
			if (AscomControlsShutter)
			{
				SendMessageToServer(c => c.SetShutterOpen(isLight), ServerCommand);
			}
			else
			{
				OpenShutter(_shutterOpen);
				LogMessage($"{nameof(OpenShutter)}({_shutterOpen})");
				if (!isLight)
				{
					// BIAS / DARK, close the shutter
					OpenShutter(false);
					LogMessage("BIAS/DARK frame, closing the shutter");
				}
			}
		}

		bool _lastShutterState;

		/// <summary>
		/// Light frames are NORMAL. A non-light frame of 0 s or less is BIAS, and a longer one is
		/// DARK; e.g. StartExposure(5, false) gives DARK.
		/// </summary>
		internal void SetFrameType(double duration, bool isLight)
		{
			_currentFrameType = isLight ? FPRO_FRAME_TYPE.FPRO_FRAME_TYPE_NORMAL
				: (duration <= 0 ? FPRO_FRAME_TYPE.FPRO_FRAME_TYPE_BIAS : FPRO_FRAME_TYPE.FPRO_FRAME_TYPE_DARK);
			WrapperPro.SetFrameType(_dev, _currentFrameType);
		}

		/// <summary>
		/// The acquisition area in unbinned sensor pixels, last sent to the device by SetImageArea.
		/// </summary>
		uint _unbinnedAcqAreaX;
		uint _unbinnedAcqAreaY;
		uint _unbinnedAcqAreaW;
		uint _unbinnedAcqAreaH;

		/// <summary>
		/// Converts the binned ROI to unbinned pixels; for example, start 50 and count 200 at bin 2
		/// give X 100 and W 400. Nothing is sent unless the area changed.
		/// </summary>
		private void SetImageArea()
		{
			if (!_areaUpdated) return;

			LogMessage($"{nameof(StartX)}={StartX}, {nameof(StartY)}={StartY}, {nameof(NumX)}={NumX}, {nameof(NumY)}={NumY}");

			_unbinnedAcqAreaX = _cameraStartX * (uint)_binX;
			_unbinnedAcqAreaY = _cameraStartY * (uint)_binY;
			_unbinnedAcqAreaW = _cameraNumX * (uint)_binX;
			_unbinnedAcqAreaH = _cameraNumY * (uint)_binY;

			var area = $"({_unbinnedAcqAreaX}, {_unbinnedAcqAreaY}, {_unbinnedAcqAreaW}, {_unbinnedAcqAreaH})";

			CheckResult(() => WrapperPro.SetImageArea(_dev, _unbinnedAcqAreaX, _unbinnedAcqAreaY, _unbinnedAcqAreaW, _unbinnedAcqAreaH), area);
			LogMessage($"{nameof(SetImageArea)} -> {area}");
		}

		internal void StartFrameExposure()
		{
			LogMessage("started", nameof(StartFrameExposure));

			// don't change order here! camera must be in openshutter state before taking an image
			_imageReady = false;
			_downloadingFrame = false;
			CameraState = CameraStates.cameraExposing;
			// Must match the frame count SetExposureTime used to divide the exposure.
			var numFrames = DoIntegrateFrames ? Math.Max(1, FramesToIntegrate) : 1;
			CheckResult(() => WrapperPro.CaptureStart(_dev, numFrames));
			_exposureStartTime = DateTime.Now;

			_cts = new CancellationTokenSource();
			Task.Factory.StartNew(() =>
			{
				// Wait = exposure + delay + 3.5 s for mode 0, or + 11 s otherwise; a 10 s exposure
				// in mode 1 with no delay waits 21000 ms.
				var msWait = (int)(_exposureDurationSec * 1000);

				// tune
				msWait += FrameExposureDelay > 0.0 ? (int)(FrameExposureDelay * 1000) : 0;

				if (ModeIndex == 0)
				{
					msWait += 3_500;
				}
				else
				{
					msWait += 11_000;
				}

				// wait exposure
				do
				{
					var diff = (int)(DateTime.Now - _exposureStartTime).TotalMilliseconds;
					if (_cts.IsCancellationRequested)
					{
						return;
					}
					if (diff >= msWait) break;
					// Sleeps the smaller of 50 ms and the elapsed time, polling for cancellation
					// between sleeps.
					Thread.Sleep(Math.Min(50, diff));
				}
				while (true);

				// AbortExposure or StopExposure may have claimed the frame while the task slept;
				// then no download happens.
				if (_downloadingFrame) return;
				_downloadingFrame = true;
				_lastExposureDuration = (DateTime.Now - _exposureStartTime).TotalSeconds;
				CameraState = CameraStates.cameraDownload;
				LogMessage(
					$"Last exposure duration = {_lastExposureDuration:0.000} s");
				_imageReady = false;

				Stopwatch sw = Stopwatch.StartNew();
				Prelude.Try(DownloadFrame);
				_downloadingFrame = false;
				_imageReady = true;
				CameraState = CameraStates.cameraIdle;
				LogMessage($"Done, fill image array time = {sw.ElapsedMilliseconds * MinExposureResolution:0.000} s");
			}, _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current)
				.ContinueWith(task =>
				{
					_cts = null;
					var completedOnTime = task.IsCompleted;
				}, _cts.Token, TaskContinuationOptions.None, TaskScheduler.Current);
		}

		/// <summary>
		/// The light-frame counter is raised, and forwarded to the server, before validation, so a
		/// rejected exposure still counts.
		/// </summary>
		public void StartExposure(double duration, bool isLight)
		{
			LogMessage($"Duration {duration}, Light {isLight}");

			if (isLight) LightFramesCount++;

			SetExposureParameters(duration, isLight);
			StartFrameExposure();
		}

		#endregion

		#region SetExposureTime

		/// <summary>
		/// Non-bias exposures of 0 or less become 0.001 s. The time is sent in nanoseconds and
		/// split evenly across integrated frames; e.g. 10 s over 4 frames sends 2.5e9 ns per frame.
		/// Integration on an unlisted device type throws.
		/// </summary>
		internal void SetExposureTime(double exposureTimeSec)
		{
			if (FPRO_FRAME_TYPE.FPRO_FRAME_TYPE_BIAS != _currentFrameType && exposureTimeSec <= 0)
			{
				// Exposition time can not be 0 for not bias frames
				exposureTimeSec = MinExposureResolution;
			}
			_exposureDurationSec = exposureTimeSec;
			_lastExposureDuration = exposureTimeSec;

			var exposure = (long)(exposureTimeSec * 1_000_000_000);
			var numFrames = DoIntegrateFrames ? Math.Max(1, FramesToIntegrate) : 1;
			var delay = FrameExposureDelay * 1_000_000_000;

			if (numFrames > 1)
			{
				exposure = exposure / numFrames;
				switch ((int)DeviceType)
				{
					case 0x03004320:
					case 0x03023042:
					case 0x03023084:
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			CheckResult(() => WrapperPro.SetExposureTime(_dev, (ulong) exposure, (ulong) delay, false),
				$"Exposure = {exposureTimeSec:0.####}s, delay = {delay * 1e-9:0.####}s");
		}

		#endregion

		#region DownloadFrame

		/// <summary>
		/// Copy image data and retval frame height width to the ASCOM camera
		/// </summary>
		/// <param name="temp">source buffer</param>
		/// <param name="bufferW">source buffer width</param>
		/// <param name="bufferH">source buffer height</param>
		/// <param name="result">destination 2d array</param>
		/// <param name="frameMetaData"></param>
		/// <param name="requiredRect"></param>
		private void CopyCobaltImageData(ushort[] temp, int bufferW, int bufferH, int[,] result, LanvenoProFrameMetadata frameMetaData, LanvenoRect requiredRect)
		{
			var preDummyRows = frameMetaData.PreDummyRows;
			var frameWidth = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
			var frameHeight = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;

			switch ((int)DeviceType)
			{
				case 0x03004320:
				case 0x03023042:
				case 0x03023084:
					var eff_width = requiredRect.W / _binX;
					var eff_height = requiredRect.H / _binY;
					if (frameWidth > eff_width)
						frameWidth = eff_width;
					if (frameHeight > eff_height)
						frameHeight = eff_height;
					break;
			}

			LogMessage(
				$"preDummyRows={preDummyRows}, frameWidth={frameWidth}, frameHeight={frameHeight}, bufferW={bufferW}, bufferH={bufferH}");

			var x = 0;
			var y = 0;

			try
			{
				for (y = 0; y < frameHeight; y++)
				{
					// dummy pixels are ignored
					var bufStart = (preDummyRows + y) * bufferW;
					for (x = 0; x < frameWidth; x++)
					{
						result[x, y] = temp[bufStart];
						bufStart++;
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage($"EXCEPTION: x={x}, y={y}, preDummyRows={preDummyRows}, frameWidth={frameWidth}, frameHeight={frameHeight}, ex={ex.Message}");
			}
		}

		#region GetSaveFilename

		/// <summary>
		/// Builds base_exposure_binXxbinY_t=temp[_filter], e.g. "M31_30s_2x2_t=-15.2_L". Unless the
		/// name must be exact, a time-of-day and millisecond suffix is added.
		/// </summary>
		internal string GetFileSaveName()
		{
			var dt = DateTime.Now;
			var filterWheelName = string.IsNullOrWhiteSpace(FilterWheelName) ? "" : "_" + FilterWheelName;
			var format = $"{FileSaveName}_{_exposureDurationSec:0.###}s_{_binX}x{_binY}_t={_temperature:0.#}{filterWheelName}";
			if (!IsFileNameExact)
				format += $"_{dt:HHmmss}_{dt.Millisecond}";
			return format;
		}

		#endregion

		/// <summary>
		/// Files go into a per-day subfolder unless the name must be exact. If the folder cannot be
		/// created, the user is asked: No abandons saving, while Yes goes on writing. Each enabled
		/// format is written, and any write error is logged.
		/// </summary>
		private void SaveLdrHdr(out string folder, out string fileName)
		{
			folder = IsFileNameExact
				? FileSaveFolder
				: Path.Combine(FileSaveFolder, DateTime.Today.ToString("yyyy-MM-dd"));
			fileName = string.Empty;

			try
			{
				fileName = GetFileSaveName();
				if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
			}
			catch (Exception exception)
			{
				LogError(nameof(Directory.CreateDirectory), exception, nameof(SaveLdrHdr));
				var result = MessageBox.Show(
					"Save folder problem: " + exception.Message,
					"SAVE FOLDER ERROR!", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
				if (result == DialogResult.No) return;
			}

			if (IsSaveAsRaw || IsSaveAsBin || IsSaveAsFits)
			{
				LogMessage($"'{fileName}'");
			}

			try
			{
				if (IsSaveAsRaw)
				{
					var pathRaw = Path.Combine(folder, fileName) + @".raw";
					SaveImageFile.SaveAsRaw(pathRaw, _buffer);
				}

				if (IsSaveAsBin)
				{
					var pathBin = Path.Combine(folder, fileName) + @".bin";
					SaveImageFile.SaveAsBinary(pathBin, FinalImageArray, _cameraNumX, _cameraNumY, _cameraStartX);
				}

				if (IsSaveAsFits)
				{
					var pathFits = Path.Combine(folder, fileName) + @".fits";
					// The merge type is reset before each FITS write.
					_currentMetadata.FrameMergeType = 0;

					SaveImageFile.SaveAsFits(
						pathFits,
						FinalImageArray,
						_cameraNumX, 
						_cameraNumY, 
						_cameraStartX,
						_currentMetadata,
						_exposureStartTime, FilterWheelName);
				}
			}
			catch (Exception exception)
			{
				LogError("File Write", exception, nameof(SaveLdrHdr));
			}
		}

		/// <summary>
		/// Under manual control with a shutter, bias and dark frames put the shutter back as
		/// SetShutterState found it. Under ASCOM control the server is told the shutter is closed
		/// after every frame.
		/// </summary>
		private void RestoreShutterAfterFrame()
		{
			if ((_hasShutter && !AscomControlsShutter))
			{
				if ((FPRO_FRAME_TYPE.FPRO_FRAME_TYPE_BIAS == _currentFrameType) ||
					(FPRO_FRAME_TYPE.FPRO_FRAME_TYPE_DARK == _currentFrameType))
				{
					OpenShutter(_lastShutterState, true);
					LogMessage("Manual shutter restored after BIAS/DARK frame", nameof(DownloadFrame));
				}
			}

			if (AscomControlsShutter)
				SendMessageToServer(c => c.SetShutterOpen(false), ServerCommand);
		}

		#endregion

		#region Correction

		/// <summary>
		/// Masters are full-sensor, row-major arrays indexed by (StartY + y) * CameraXSize + StartX
		/// + x. Each pixel loses (master - pedestal); e.g. master 120 with pedestal 100 subtracts
		/// 20. The dark is used as stored, with no scaling by exposure time.
		/// </summary>
		private void SubtractMasters(int[,] result, short[] masterBias = null, short[] masterDark = null)
		{
			Prelude.Try(() =>
			{
				if (masterBias != null)
				{
					var idx = _cameraStartY * CameraXSize;
					for (var y = 0; y < _cameraNumY; y++)
					{
						uint index = 0;
						for (var x = _cameraStartX; index < _cameraNumX; x++)
						{
							ref var val = ref result[index, y];
							val -= masterBias[idx + x] - DarkPedestal;
							index++;
						}
						idx += CameraXSize;
					}
				}

				if (masterDark != null && _masterDarkExposure > 0)
				{
					var idx = _cameraStartY * CameraXSize;
					for (var y = 0; y < _cameraNumY; y++)
					{
						uint index = 0;
						for (var x = _cameraStartX; index < _cameraNumX; x++)
						{
							ref var val = ref result[index, y];
							val -= masterDark[idx + x] - DarkPedestal;
							index++;
						}
						idx += CameraXSize;
					}
				}
			}, nameof(SubtractMasters), "", null, null, true, true);

		}

		#endregion

		#region AreaCopy

		/// <summary>
		/// Copy the requested sub frame area into the ASCOM camera array
		/// </summary>
		/// <param name="source">source pixels</param>
		/// <param name="result">destination pixels</param>
		/// <param name="masterBias"></param>
		/// <param name="masterDark"></param>
		private void CopyFinalFrame(int[,] source, int[,] result, short[] masterBias = null, short[] masterDark = null)
		{
			LogMessage(
				$"({_cameraNumX}x{_cameraNumY}), startX={_cameraStartX}, src[0,0]={source[0, 0]}, src[{_cameraStartX},0]={source[_cameraStartX, 0]}");

			for (var row = 0; row < _cameraNumY; row++)
			{
				uint src = _cameraStartX;

				for (var dst = 0; dst < _cameraNumX; dst++)
				{
					result[dst, row] = source[src, row];
					src++;
				}
			}
		}

		#endregion

		#region Abort

		/// <summary>
		/// Works like AbortExposure but sends only CaptureStop and also accepts the idle state; any
		/// other state, such as error, throws.
		/// </summary>
		public void StopExposure()
		{
			CheckConnected(nameof(StopExposure));
			CheckCapability(CanStopExposure, nameof(StopExposure));
			LogMessage($"State {CameraState}");

			switch (CameraState)
			{
				case CameraStates.cameraIdle:
				case CameraStates.cameraWaiting:
				case CameraStates.cameraExposing:
				case CameraStates.cameraReading:
				case CameraStates.cameraDownload:
					CheckResult(() => WrapperPro.CaptureStop(_dev));
					_downloadingFrame = true;
					_cts?.Cancel();
					_lastExposureDuration = (DateTime.Now - _exposureStartTime).TotalSeconds;
					CameraState = CameraStates.cameraIdle;
					// Like an abort, a stop skips the download, so no image is ready.
					_imageReady = false;
					break;
				default:
					LogMessage("Not exposing");
					throw new InvalidOperationException("StopExposure not possible if not exposing");
			}
		}

		#endregion

		#region FormatToString

		private static string ToSetString<T>(T value) => $"<- {value}";

		private static string ToRetString<T>(T value) => $"-> {value}";

		#endregion

		#region ClipSize

		private int ClipSize(int value)
		{
			return value & 0xFFFE;
		}

		#endregion

		#endregion

		#region Check Func

		#region Check Result

		/// <summary>
		/// Only an expression whose body is a method call is compiled and run; any other expression
		/// is silently skipped. The result is logged under the called method's name, and a negative
		/// result throws an Exception carrying the message.
		/// </summary>
		private void CheckResult(Expression<Func<int>> expression, string message = "")
		{
			MethodInfo method = null;
			if (expression.Body is MethodCallExpression methodCallExpression) method = methodCallExpression.Method;
			if (method == null) return;
			var nameFunction = method.Name;
			var result = expression.Compile().Invoke();
			if (nameFunction.IsNullOrWhiteSpace()) return;
			LogMessage(message.IsNullOrWhiteSpace()
				? $"result = {result}"
				: $"{message}, result = {result}", nameFunction);
			if (result < 0)
			{
				throw new Exception(message);
			}
		}

		/// <summary>
		/// With a blank function name nothing is logged or checked, even for negative results.
		/// </summary>
		private void CheckResult(int result, string message = "", string function = "")
		{
			if (string.IsNullOrWhiteSpace(function))
			{
				return;
			}

			LogMessage(message.IsNullOrWhiteSpace()
				? $"result = {result}"
				: $"{message}, result = {result}", function);
			if (result < 0)
			{
				throw new Exception(message);
			}
		}

		#endregion

		#region Check Need

		/// <summary>
		/// If not connected to the camera, raise the 'not connected' error
		/// </summary>
		/// <param name="funcName">string [CallerMemberName]</param>
		/// <exception cref="NotConnectedException">Not connected to camera</exception>
		private void CheckConnected([CallerMemberName] string funcName = "")
		{
			if (!IsConnected)
			{
				throw new NotConnectedException("Can't call " + funcName + " when not connected");
			}

			if (_dev < 0)
			{
				throw new InvalidValueException("Invalid FLIPRO device handle");
			}
		}

		/// <summary>
		/// Check min max
		/// </summary>
		/// <param name="min">Min</param>
		/// <param name="value">Check value</param>
		/// <param name="max">Max</param>
		/// <param name="funcName">property name</param>
		/// <exception cref="InvalidValueException">Error if</exception>
		private void CheckRange(double min, double value, double max, [CallerMemberName] string funcName = "")
		{
			if ((value > max) || (value < min))
			{
				LogMessage($"{value} is not in range [{min},{max}]", funcName);
				throw new InvalidValueException(funcName,
					value.ToString(CultureInfo.InvariantCulture),
					string.Format(CultureInfo.InvariantCulture, "{0} to {1}", min, max));
			}
		}

		private void CheckCapability(bool capability, [CallerMemberName] string funcName = "", bool accessorSet = false)
		{
			if (capability) return;
			LogMessage("Not Implemented", funcName);
			throw new PropertyNotImplementedException(funcName, accessorSet);
		}

		#endregion

		#endregion

		#region GetDevices & SetDefaultValues

		/// <summary>
		/// Detects all of the cameras and stores their device information in 
		/// <see cref="DevicesInfo"/>.
		/// </summary>
		private void GetDevices()
		{
			var result = WrapperPro.GetCameraList(out var devList);
			if (result <= 0) return;
			DevicesInfo = new FPRODEVICEINFO[devList.Length];
			Array.Copy(devList, DevicesInfo, devList.Length);
			LogMessage(string.Join(", ", DevicesInfo.Select(x => x.ToString())));
		}

		/// <summary>
		/// Each default string is converted to its property's type, with case-insensitive enum
		/// names and Convert.ChangeType for the rest, and then set on this camera. A failure
		/// affects only that property.
		/// </summary>
		private void SetDefaultValues()
		{
			foreach (var prop in LanvenoCobaltProfile.Properties)
			{
				Prelude.Try(() =>
				{
					LogStart($"Set property '{prop.ProfileName}' ", nameof(SetDefaultValues));
					// Get property string
					var defStr = prop.DefaultValue;

					// изменение типа объекта
					var type = prop.PropertyInfo.PropertyType;
					var defObj = type.IsEnum
						? Enum.Parse(type, defStr, true)
						: Convert.ChangeType(defStr, type);

					// устанавливаем значение объекта по умолчанию в PropertyInfo
					prop.PropertyInfo.SetValue(this, defObj, new object[] { });
					LogFinish($"-> '{defObj}'");
				}, nameof(SetDefaultValues), $"Setting property '{prop.PropertyInfo.Name}'", null);
			}
		}

		#endregion

		#region Read&Write profile

		/// <summary>
		/// Values go into _profile, not onto the camera; ProfileToCamera applies them later.
		/// Missing entries fall back to each property's default string.
		/// </summary>
		protected override void ReadProfile(Profile driverProfile)
		{
			if (driverProfile == null) return;
			driverProfile.DeviceType = StrCamera;

			foreach (var prop in LanvenoCobaltProfile.Properties)
			{
				Prelude.Try(() =>
				{
					LogStart($"Read '{prop.ProfileName}' ", nameof(ReadProfile));
					// Get string value from the profile or use default
					var strval = driverProfile.GetValue(DriverId, prop.ProfileName, string.Empty, prop.DefaultValue);

					// изменение типа объекта
					var type = prop.PropertyInfo.PropertyType;
					object valObj = type.IsEnum
						? Enum.Parse(type, strval, true)
						: Convert.ChangeType(strval, type);

					prop.PropertyInfo.SetValue(_profile, valObj, EmptyArrayObjects);
					LogFinish($"='{valObj}'");
				}, nameof(ReadProfile), $"Reading property '{prop.PropertyInfo.Name}'", null);
			}

			// Splits the stored "name:serial" into DeviceName and DeviceSerialNo.
			DeviceProfileName = _profile.DeviceProfileName;
		}

		/// <summary>
		/// Read profile
		/// </summary>
		private void ProfileToCamera()
		{
			foreach (var prop in LanvenoCobaltProfile.Properties)
			{
				Prelude.Try(() =>
				{
					LogStart($"Read '{prop.ProfileName}' ", nameof(ProfileToCamera));
					// Get string value from the profile
					var valObj = prop.PropertyInfo.GetValue(_profile, EmptyArrayObjects);
					prop.PropertyInfo.SetValue(this, valObj, EmptyArrayObjects);
					LogFinish($"-> '{valObj}'");
				}, nameof(ProfileToCamera), $"Reading property '{prop.PropertyInfo.Name}'", null);
			}
		}

		#endregion

		#region ServerIface

		/// <summary>
		/// A device matches only when both friendly name and serial number are equal.
		/// </summary>
		bool IsSelectedDevice(FPRODEVICEINFO x) => x.cFriendlyName == DeviceName && x.cSerialNo == DeviceSerialNo;

		/// <summary>
		/// Sets full-frame, unbinned, dummy-free readout, then switches training on and off. No
		/// result is checked, and the binning and area caches are not updated.
		/// </summary>
		private void TrainSensor()
		{
			WrapperPro.SetDummyPixelEnable(_dev, false);
			WrapperPro.SetImageArea(_dev, 0, 0, _ccdWidth, _ccdHeight);
			WrapperPro.SetBinning(_dev, 1, 1);
			WrapperPro.SetTrainingEnable(_dev, true);

			WrapperPro.SetTrainingEnable(_dev, false);
		}

		#endregion

		#region Remote Server Callbacks

		/// <summary>
		/// Applies a change that came from the server, with ServerCommand cleared while the setter
		/// runs and set again afterwards.
		/// </summary>
		private void RunCommand<T>(Action<T> cmd, T value, string message = "", [CallerMemberName] string funcName = "")
		{
			ServerCommand = false;
			Prelude.Try(() =>
			{
				cmd(value);
				LogMessage(
					$"LANVENO.CAM.SRV: {(message.IsNullOrWhiteSpace() ? message : value.ToString())}");
			}, nameof(RunCommand), "Action execute", null);
			ServerCommand = true;
		}

		public void SetRootFolder(string folder)
		{
			RunCommand(x => FileSaveFolder = x, folder);
		}

		public void SetFileNameBase(string fileName)
		{
			RunCommand(x => FileSaveName = x, fileName);
		}

		public void SetAscomControlsShutter(bool value)
		{
			RunCommand(x => AscomControlsShutter = x, value, "", StrSetAscomControlsShutter);
		}

		public void SetSaveAsBin(bool value)
		{
			RunCommand(x => IsSaveAsBin = x, value);
		}

		public void SetSaveAsRaw(bool value)
		{
			RunCommand(x => IsSaveAsRaw = x, value);
		}

		public void SetSaveAsFits(bool value)
		{
			RunCommand(x => IsSaveAsFits = x, value);
		}

		public void SetModeIndex(int mode)
		{
			RunCommand(x => ModeIndex = x, mode);
		}

		/// <summary>
		/// Returns 0 without a device call when disconnected or when no modes are loaded. An
		/// out-of-range index falls back to 0; e.g. 7 with five modes sends 0. The log shows the
		/// current Mode, and the index actually sent is returned.
		/// </summary>
		private int SetCameraModeIndex(int mode)
		{
			if (!Connected) return 0;
			if (_modes == null || _modes.Length == 0)
			{
				LogError("No Modes available!", null, nameof(SetCameraModeIndex));
				return 0;
			}
			if ((mode < 0) || (mode >= _modes.Length))
			{
				LogError($"Mode Index '{mode}' is out of range [0-{_modes.Length - 1}]", null, nameof(SetCameraModeIndex));
				mode = 0;
			}

			LogMessage($"{Mode.Name} (#{Mode.Index})");
			CheckResult(() => WrapperPro.SetMode(_dev, (uint)mode), $"Index = {mode}");
			return mode;
		}

		public void SetFrameExposureDelay(double value)
		{
			RunCommand(x => FrameExposureDelay = x, value);
		}

		public void SetDoIntegrateFrames(bool value)
		{
			RunCommand(x => DoIntegrateFrames = x, value);
		}

		public void SetFramesToIntegrate(int value)
		{
			RunCommand(x => FramesToIntegrate = x, value);
		}

		public void SetFilterWheelName(string name)
		{
			RunCommand(x => FilterWheelName = x, name);
		}
		#endregion

		/// <summary>
		/// Writes every profile property of this camera as its ToString text, the same form
		/// ReadProfile parses back. A failing property is logged and skipped.
		/// </summary>
		protected override void WriteProfile(Profile driverProfile)
		{
			driverProfile.DeviceType = StrCamera;
			foreach (var prop in LanvenoCobaltProfile.Properties)
			{
				Prelude.Try(() =>
				{
					LogStart($"'{prop.ProfileName}'...", nameof(WriteProfile));
					var val = prop.PropertyInfo.GetValue(this, EmptyArrayObjects);
					driverProfile.WriteValue(DriverId, prop.ProfileName, val.ToString());
					LogFinish($"'{val}'");
				}, nameof(WriteProfile), $"Writing property '{prop.PropertyInfo.Name}'", null);
			}
		}

		#region Cleanup

		#region Shutter

		/// <summary>
		/// Server callback: moves the shutter without echoing the change back to the server.
		/// </summary>
		public void SetShutterOpen(bool open)
		{
			OpenShutter(open, false);
			LogMessage("LANVENO.CAM.SRV: " + open);
		}

		#endregion

		/// <summary>
		/// Explicit interface members forward to the base logger and server-connection methods.
		/// </summary>
		LanvenoLogLevel ILanvenoAscomCamera.LogLevel { get => base.LogLevel; set => base.LogLevel = value; }

		TraceLogger ILanvenoAscomCamera.LogFile => LogFile;

		void ILanvenoAscomCamera.CreateAndConnectToServer(bool showWindow) => CreateAndConnectToServer(showWindow);

		void ILanvenoAscomCamera.LogMessage(string message, string funcName, LanvenoLogLevel level)
		{
			LogMessage(message, funcName, level);
		}

		void ILanvenoAscomCamera.LogError(Exception ex, string funcName)
		{
			LogError(ex, funcName);
		}

		void ILanvenoAscomCamera.LogError(string message, Exception ex, string funcName)
		{
			LogError(message, ex, funcName);
		}

		#region iface

		/// <summary>
		/// Rebuilds ReadoutModes from the mode names and reselects the mode at the current
		/// ModeIndex, which also sends it to the device.
		/// </summary>
		public IEnumerable<SenseMode> Modes
		{
			get => _modes;
			set
			{
				if (value == null)
				{
					_modes = null;
					return;
				}
				_modes = value.ToArray();
				ReadoutModes.Clear();
				foreach (var item in _modes) ReadoutModes.Add(item.Name);
				if (ModeIndex >= 0 && ModeIndex < _modes.Length)
				{
					Mode = _modes[ModeIndex];
				}
			}
		}

		internal int Handle => _dev;

		public bool IsConnected => _connectedState && _dev >= 0;

		/// <summary>
		/// When true, files go straight into FileSaveFolder with no date subfolder and no time
		/// suffix.
		/// </summary>
		internal bool IsFileNameExact { private get; set; }

		internal LanvenoProFrameMetadata CurrentFrameMetadata => _currentMetadata;

		/// <summary>
		/// Stored as "name:serial". The setter ignores blank text and anything without exactly one
		/// colon; "CamA:0001" gives name CamA and serial 0001.
		/// </summary>
		public string DeviceProfileName { get => DeviceName + ":" + DeviceSerialNo;
			set
			{
				if (string.IsNullOrWhiteSpace(value)) return;
				var names = value.Split(':');
				if (names.Length != 2) return;
				DeviceName = names[0];
				DeviceSerialNo = names[1];
			}
		}

		public string FilterWheelName { get; set; } = string.Empty;

		public override bool IsLogEnabled { get => base.IsLogEnabled; set => base.IsLogEnabled = value; }
		public double FrameExposureDelay
		{
			get { return _frameExposureDelay; }
			// These setters hand their backing field, the new value and the matching server call
			// to SendMessageToServer. The correction settings further down pass an empty callback.
			set { SendMessageToServer(ref _frameExposureDelay, value, t => t.SetFrameExposureDelay(value)); }
		}

		public bool StartCamServerOnCameraConnected { get; set; }

		/// <summary>
		/// The override is the inverse of this flag, so under ASCOM control the device runs the
		/// shutter itself. The device is updated before the server is told.
		/// </summary>
		public bool AscomControlsShutter
		{
			get => _ascomControlsShutter;
			
			set
			{
				WrapperPro.SetShutterOverride(_dev, !value);
				LogMessage($"{nameof(WrapperPro.SetShutterOverride)} = {!value}",
					nameof(AscomControlsShutter));
				SendMessageToServer(ref _ascomControlsShutter, value, t => t.SetAscomControlsShutter(value));
				LogMessage($"{nameof(AscomControlsShutter)} = {value}", nameof(AscomControlsShutter));
			}
		}
		public bool IsSaveAsBin
		{
			get { return _isSaveAsBin; }
			set { SendMessageToServer(ref _isSaveAsBin, value, t => t.SetIsSaveAsBin(value)); }
		}

		public bool IsSaveAsRaw
		{
			get { return _isSaveAsRaw; }
			set { SendMessageToServer(ref _isSaveAsRaw, value, t => t.SetIsSaveAsRaw(value)); }
		}

		public bool IsSaveAsFits
		{
			get { return _isSaveAsFits; }
			set { SendMessageToServer(ref _isSaveAsFits, value, t => t.SetIsSaveAsFits(value)); }
		}

		public bool IsSaveFitsAsFloat
		{
			get { return _isSaveFitsAsFloat; }
			set { SendMessageToServer(ref _isSaveFitsAsFloat, value, t => t.SetIsSaveFitsAsFloat(value)); }
		}

		public string FileSaveFolder
		{
			get { return _fileSaveFolder; }
			set { SendMessageToServer(ref _fileSaveFolder, value, t => t.SetRootFolder(value)); }
		}

		internal static string SettingsFolder { get; private set; }

		public string FileSaveName
		{
			get { return _fileSaveName; }
			set { SendMessageToServer(ref _fileSaveName, value, t => t.SetFileNameBase(value)); }
		}

		public bool DoBiasDarkCorrection
		{
			get { return _doBiasDarkCorrection; }
			set { SendMessageToServer(ref _doBiasDarkCorrection, value, t => { }); }
		}

		public bool DoFlatCorrection
		{
			get { return _doFlatCorrection; }
			set { SendMessageToServer(ref _doFlatCorrection, value, t => { }); }
		}

		public int DarkPedestal
		{
			get { return _darkPedestal; }
			set { SendMessageToServer(ref _darkPedestal, value, t => { }); }
		}

		/// <summary>
		/// The value is stored and sent to the server even when out of range. Only an in-range
		/// index selects a Mode, which in turn sets the mode on the device.
		/// </summary>
		public int ModeIndex
		{
			get { return _modeIndex; }
			set
			{
				SendMessageToServer(ref _modeIndex, value, t => t.SetMode(value));

				if (Modes == null) return;
				if (value < 0 || value >= _modes.Length) return;
				Mode = _modes[value];
				LogMessage($"{Mode.Name} ({Mode.Index})", nameof(ModeIndex));
			}
		}

		/// <summary>
		/// Assigning a non-null mode sends its index to the device through SetCameraModeIndex.
		/// </summary>
		public SenseMode Mode
		{
			get => _mode;
			private set
			{
				_mode = value;
				if (value == null) return;
				SetCameraModeIndex((int)value.Index);
			}
		}

		public bool DoIntegrateFrames
		{
			get => _doIntegrateFrames;
			set { SendMessageToServer(ref _doIntegrateFrames, value, t => t.SetDoIntegrateFrames(value)); }
		}

		public int FramesToIntegrate
		{
			get => _framesToIntegrate;
			set { SendMessageToServer(ref _framesToIntegrate, value, t => t.SetFramesToIntegrate(value)); }
		}

		private int _lightFramesCount;
		public int LightFramesCount
		{
			get => _lightFramesCount;
			set { SendMessageToServer(ref _lightFramesCount, value, t => t.SetLightFramesCount(value)); }
		}


		public LanvenoGPSState CurrentGPSState { get; private set; }

		/// <summary>
		/// True for every state except ERROR, including NOT_PRESENT.
		/// </summary>
		public bool IsConnectedGPS => CurrentGPSState != LanvenoGPSState.ERROR;

		/// <summary>
		/// Setting a device copies its name and serial; null clears both to empty strings.
		/// </summary>
		public FPRODEVICEINFO? Device {
			get => _deviceInfo;
			set
			{
				_deviceInfo = value;
				if (_deviceInfo.HasValue)
				{
					DeviceName = _deviceInfo.Value.cFriendlyName;
					DeviceSerialNo = _deviceInfo.Value.cSerialNo;
				}
				else DeviceName = DeviceSerialNo = string.Empty;
			}
		}

		public string DeviceName { get; private set; }

		public string DeviceSerialNo { get; private set; }

		public ArrayList SupportedActions
		{
			get
			{
				LogMessage(ToRetString(string.Join(",", SupportedActionsList)), 
					nameof(SupportedActions));
				return SupportedActionsList;
			}
		}

		/// <summary>
		/// Clears CurrentCamera and does nothing once disposed. The state is waiting while
		/// ConnectCamera runs, whose errors go to Prelude.Try, and idle afterwards.
		/// </summary>
		public bool Connected
		{
			get => IsConnected;

			set
			{
				CurrentCamera = null;

				if (Disposed) return;
				CameraState = CameraStates.cameraWaiting;
				Prelude.Try(() => ConnectCamera(value), nameof(Connected));
				CameraState = CameraStates.cameraIdle;
			}
		}

		public string Description
		{
			get
			{
				CheckConnected(nameof(Description));
				LogMessage(ToRetString(DriverDescription),
					nameof(Description));
				return DriverDescription;
			}
		}

		/// <summary>
		/// Requires a connection, unlike DriverVersion; both report only major.minor of the
		/// assembly version.
		/// </summary>
		public string DriverInfo
		{
			get
			{
				CheckConnected(nameof(DriverInfo));
				var version = Assembly.GetExecutingAssembly().GetName().Version;
				var ver = string.Format(
					CultureInfo.InvariantCulture,
					"{0}.{1}",
					version.Major,
					version.Minor);
				var retVer = "ASCOM Camera Driver for LANVENO Cobalt. Version: " + ver;
				LogMessage(ToRetString(retVer), nameof(DriverInfo));
				return retVer;
			}
		}

		public string DriverVersion
		{
			get
			{
				var version = Assembly.GetExecutingAssembly().GetName().Version;
				var ver = string.Format(
					CultureInfo.InvariantCulture,
					"{0}.{1}",
					version.Major,
					version.Minor);
				LogMessage(ToRetString(ver), nameof(DriverVersion));
				return ver;
			}
		}

		public short InterfaceVersion { get; } = 2;

		public string Name { get; } = "LANVENO Cobalt";

		#endregion

		#endregion

		#endregion
	}
	#endregion
}
