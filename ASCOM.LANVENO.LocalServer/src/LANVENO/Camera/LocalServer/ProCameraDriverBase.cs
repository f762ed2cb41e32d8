/*
 * An abstract ASCOM ICameraV4 base for local-server camera drivers that always reports itself as
 * disconnected. The constructor takes the ProgID and display name from the runtime subclass's
 * attributes. It then creates a trace logger, and the ASCOM Profile decides whether that logger is
 * enabled. Connecting or exposing throws NotConnectedException through NotPorted, and hardware
 * properties throw through NotConnected. Capability flags are false, and optional features throw
 * not-implemented exceptions. Subclasses supply ShortName and FamilyName and can override the
 * virtual members to add real behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

namespace ASCOM.LANVENO.Camera.LocalServer
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public abstract class ProCameraDriverBase : ASCOM.LocalServer.ReferenceCountedObjectBase, ICameraV4, IDisposable
    {
        /// <summary>
        /// Created in the constructor and enabled by SetTraceState. Dispose turns it off and
        /// disposes it.
        /// </summary>
        private readonly TraceLogger _traceLogger;

        /// <summary>
        /// Name returns this value unchanged.
        /// </summary>
        protected abstract string ShortName { get; }

        /// <summary>
        /// Used in user-facing messages and returned as SensorName.
        /// </summary>
        protected abstract string FamilyName { get; }

        /// <summary>
        /// The order matters here. DriverProgId must be set before SetTraceState, because the
        /// Profile lookup is keyed by it. It must also be set before logging, because the message
        /// includes it.
        /// </summary>
        protected ProCameraDriverBase(string traceLoggerName)
        {
            // GetType() returns the concrete subclass, and passing false ignores attributes on
            // base classes. The as-casts together with the ?.Length checks fall back to type names
            // if no attribute is found.
            var progIdAttribute = GetType().GetCustomAttributes(typeof(System.Runtime.InteropServices.ProgIdAttribute), false) as System.Runtime.InteropServices.ProgIdAttribute[];
            var servedClassName = GetType().GetCustomAttributes(typeof(ServedClassNameAttribute), false) as ServedClassNameAttribute[];

            // For example, a class MyCam in namespace X with no ProgId attribute gets the ProgID
            // "X.MyCam" and the description "MyCam".
            DriverProgId = progIdAttribute?.Length > 0 ? progIdAttribute[0].Value : GetType().FullName;
            DriverDescription = servedClassName?.Length > 0 ? servedClassName[0].DisplayName : GetType().Name;

            _traceLogger = new TraceLogger("", traceLoggerName);
            // Must run after _traceLogger is assigned, because both its try and catch paths write
            // to the logger.
            SetTraceState();
            LogMessage("Constructor", "Created scaffold driver: " + DriverProgId + ", " + DriverDescription);
        }

        protected string DriverProgId { get; }

        protected string DriverDescription { get; }

        /// <summary>
        /// Disabling the logger before disposing it stops any late LogMessage call from writing
        /// output.
        /// </summary>
        public virtual void Dispose()
        {
            _traceLogger.Enabled = false;
            _traceLogger.Dispose();
        }

        /// <summary>
        /// Shows only an informational message box with the family name and description. There are
        /// no settings to edit.
        /// </summary>
        public virtual void SetupDialog()
        {
            System.Windows.Forms.MessageBox.Show(
                FamilyName + " local-server migration scaffold is registered, but hardware behavior has not been ported yet.",
                DriverDescription,
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        public virtual ArrayList SupportedActions => new ArrayList();

        /// <summary>
        /// Throws for every action name, which matches the empty SupportedActions list.
        /// </summary>
        public virtual string Action(string actionName, string actionParameters)
            => throw new ASCOM.ActionNotImplementedException("Action " + actionName + " is not implemented by this " + FamilyName + " scaffold.");

        public void CommandBlind(string command, bool raw)
            => throw new ASCOM.MethodNotImplementedException("CommandBlind");

        public bool CommandBool(string command, bool raw)
            => throw new ASCOM.MethodNotImplementedException("CommandBool");

        public string CommandString(string command, bool raw)
            => throw new ASCOM.MethodNotImplementedException("CommandString");

        /// <summary>
        /// Always throws NotConnectedException with the "not ported" message.
        /// </summary>
        public virtual void Connect()
            => throw NotPorted();

        /// <summary>
        /// The getter is always false. Setting false is accepted silently, so disconnecting is a
        /// no-op, but setting true throws.
        /// </summary>
        public virtual bool Connected
        {
            get => false;
            set
            {
                if (value)
                    throw NotPorted();
            }
        }

        public bool Connecting => false;

        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// Description and DriverInfo go through RequireConnectedForIdentity, so in the base class
        /// they always throw. DriverVersion, InterfaceVersion and Name need no connection.
        /// </summary>
        public string Description
        {
            get
            {
                RequireConnectedForIdentity(nameof(Description));
                return DriverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                RequireConnectedForIdentity(nameof(DriverInfo));
                var version = GetType().Assembly.GetName().Version;
                return string.Format("{0}. Version: {1}.{2}", DriverDescription, version.Major, version.Minor);
            }
        }

        public string DriverVersion
        {
            get
            {
                var version = GetType().Assembly.GetName().Version;
                return string.Format("{0}.{1}", version.Major, version.Minor);
            }
        }

        public short InterfaceVersion => 4;

        public string Name => ShortName;
        /// <summary>
        /// Reads the virtual Connected property, so a subclass that overrides Connected also
        /// unlocks Description and DriverInfo.
        /// </summary>
        private void RequireConnectedForIdentity(string member)
        {
            if (!Connected)
                throw NotConnected(member);
        }

        public virtual void AbortExposure()
            => throw NotPorted();

        /// <summary>
        /// Hardware-dependent values throw NotConnectedException naming the member, for example
        /// "... is not connected: BayerOffsetX".
        /// </summary>
        public virtual short BayerOffsetX => throw NotConnected(nameof(BayerOffsetX));

        public virtual short BayerOffsetY => throw NotConnected(nameof(BayerOffsetY));

        public virtual short BinX
        {
            get => throw NotConnected(nameof(BinX));
            set => throw NotConnected(nameof(BinX));
        }

        public virtual short BinY
        {
            get => throw NotConnected(nameof(BinY));
            set => throw NotConnected(nameof(BinY));
        }

        public virtual double CCDTemperature => throw NotConnected(nameof(CCDTemperature));

        /// <summary>
        /// Always reports cameraError. The internal setter discards whatever value it is given.
        /// </summary>
        public virtual CameraStates CameraState
        {
            get => CameraStates.cameraError;
            internal set
            {
            }
        }

        public virtual int CameraXSize => throw NotConnected(nameof(CameraXSize));

        public virtual int CameraYSize => throw NotConnected(nameof(CameraYSize));

        public virtual bool CanAbortExposure => false;

        public virtual bool CanAsymmetricBin => false;

        public virtual bool CanFastReadout => false;

        public virtual bool CanGetCoolerPower => false;

        public virtual bool CanPulseGuide => false;

        public virtual bool CanSetCCDTemperature => false;

        public virtual bool CanStopExposure => false;

        public virtual bool CoolerOn
        {
            get => throw NotConnected(nameof(CoolerOn));
            set => throw NotConnected(nameof(CoolerOn));
        }

        public virtual double CoolerPower => throw NotConnected(nameof(CoolerPower));

        /// <summary>
        /// Builds a new collection on every read. It uses a literal cameraError rather than the
        /// CameraState property, so a subclass that overrides CameraState must also override this.
        /// The timestamp is DateTime.Now, which is local time.
        /// </summary>
        public virtual IStateValueCollection DeviceState
            => new StateValueCollection(new List<IStateValue>
            {
                new StateValue("CameraState", CameraStates.cameraError),
                new StateValue(DateTime.Now)
            });

        public virtual double ElectronsPerADU => throw NotConnected(nameof(ElectronsPerADU));

        public virtual double ExposureMax => throw NotConnected(nameof(ExposureMax));

        public virtual double ExposureMin => throw NotConnected(nameof(ExposureMin));

        public virtual double ExposureResolution => throw NotConnected(nameof(ExposureResolution));

        /// <summary>
        /// The false getter matches CanFastReadout. The true argument to the exception marks the
        /// write accessor.
        /// </summary>
        public virtual bool FastReadout
        {
            get => false;
            set => throw new ASCOM.PropertyNotImplementedException(nameof(FastReadout), true);
        }

        public virtual double FullWellCapacity => throw NotConnected(nameof(FullWellCapacity));

        /// <summary>
        /// Gain and Offset throw not-implemented errors instead of not-connected ones, and their
        /// range and list members behave the same way, with Gains and Offsets returning empty
        /// lists.
        /// </summary>
        public virtual short Gain
        {
            get => throw new ASCOM.PropertyNotImplementedException(nameof(Gain), false);
            set => throw new ASCOM.PropertyNotImplementedException(nameof(Gain), true);
        }

        public virtual short GainMax
            => throw new ASCOM.PropertyNotImplementedException(nameof(GainMax), false);

        public virtual short GainMin
            => throw new ASCOM.PropertyNotImplementedException(nameof(GainMin), false);

        public virtual ArrayList Gains => new ArrayList();

        public virtual bool HasShutter => false;

        public virtual double HeatSinkTemperature => throw NotConnected(nameof(HeatSinkTemperature));

        /// <summary>
        /// No exposure can ever start here, so the image and last-exposure members throw
        /// InvalidOperationException, and ImageReady stays false.
        /// </summary>
        public virtual object ImageArray
            => throw new InvalidOperationException("Call to ImageArray before the first image has been taken.");

        public virtual object ImageArrayVariant
            => throw new InvalidOperationException("Call to ImageArrayVariant before the first image has been taken.");

        public virtual bool ImageReady => false;

        public virtual bool IsPulseGuiding => false;

        public virtual double LastExposureDuration
            => throw new InvalidOperationException("Call to LastExposureDuration before the first image has been taken.");

        public virtual string LastExposureStartTime
            => throw new InvalidOperationException("Call to LastExposureStartTime before the first image has been taken.");

        public virtual int MaxADU => throw NotConnected(nameof(MaxADU));

        public virtual short MaxBinX => throw NotConnected(nameof(MaxBinX));

        public virtual short MaxBinY => throw NotConnected(nameof(MaxBinY));

        public virtual int NumX
        {
            get => throw NotConnected(nameof(NumX));
            set => throw NotConnected(nameof(NumX));
        }

        public virtual int NumY
        {
            get => throw NotConnected(nameof(NumY));
            set => throw NotConnected(nameof(NumY));
        }

        public virtual int Offset
        {
            get => throw new ASCOM.PropertyNotImplementedException(nameof(Offset), false);
            set => throw new ASCOM.PropertyNotImplementedException(nameof(Offset), true);
        }

        public virtual int OffsetMax
            => throw new ASCOM.PropertyNotImplementedException(nameof(OffsetMax), false);

        public virtual int OffsetMin
            => throw new ASCOM.PropertyNotImplementedException(nameof(OffsetMin), false);

        public virtual ArrayList Offsets => new ArrayList();

        /// <summary>
        /// Stays at 0 because no exposure is ever in progress.
        /// </summary>
        public virtual short PercentCompleted => 0;

        public virtual double PixelSizeX => throw NotConnected(nameof(PixelSizeX));

        public virtual double PixelSizeY => throw NotConnected(nameof(PixelSizeY));

        /// <summary>
        /// Matches CanPulseGuide being false, and IsPulseGuiding always stays false.
        /// </summary>
        public virtual void PulseGuide(GuideDirections direction, int duration)
            => throw new ASCOM.MethodNotImplementedException(nameof(PulseGuide));

        public virtual short ReadoutMode
        {
            get => throw NotConnected(nameof(ReadoutMode));
            set => throw NotConnected(nameof(ReadoutMode));
        }

        public virtual ArrayList ReadoutModes => new ArrayList();

        /// <summary>
        /// Defaults to the family name and a monochrome sensor until a subclass overrides them.
        /// </summary>
        public virtual string SensorName => FamilyName;

        public virtual SensorType SensorType => SensorType.Monochrome;

        public virtual double SetCCDTemperature
        {
            get => throw NotConnected(nameof(SetCCDTemperature));
            set => throw NotConnected(nameof(SetCCDTemperature));
        }

        /// <summary>
        /// Throws the same NotConnectedException as Connect.
        /// </summary>
        public virtual void StartExposure(double duration, bool light)
            => throw NotPorted();

        public virtual int StartX
        {
            get => throw NotConnected(nameof(StartX));
            set => throw NotConnected(nameof(StartX));
        }

        public virtual int StartY
        {
            get => throw NotConnected(nameof(StartY));
            set => throw NotConnected(nameof(StartY));
        }

        /// <summary>
        /// Matches CanStopExposure being false.
        /// </summary>
        public virtual void StopExposure()
            => throw new ASCOM.MethodNotImplementedException(nameof(StopExposure));

        public virtual double SubExposureDuration
        {
            get => throw new ASCOM.PropertyNotImplementedException(nameof(SubExposureDuration), false);
            set => throw new ASCOM.PropertyNotImplementedException(nameof(SubExposureDuration), true);
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write "throw NotPorted()". The
        /// message includes the description, the ProgID and the family name.
        /// </summary>
        private Exception NotPorted()
            => new NotConnectedException(DriverDescription + " (" + DriverProgId + ") is registered, but " + FamilyName + " hardware behavior has not been ported to the local server yet.");

        /// <summary>
        /// For example, a class X.MyCam with display name "Cam" produces "Cam (X.MyCam) is not
        /// connected: NumX".
        /// </summary>
        private Exception NotConnected(string member)
            => new NotConnectedException(DriverDescription + " (" + DriverProgId + ") is not connected: " + member);

        private void LogMessage(string identifier, string message)
        {
            _traceLogger?.LogMessageCrLf(identifier, message);
        }

        /// <summary>
        /// Reads "TraceLevel" for this ProgID under the Camera device type, defaulting to "false".
        /// Any error, including a stored string that Convert.ToBoolean cannot parse, leaves tracing
        /// disabled.
        /// </summary>
        private void SetTraceState()
        {
            try
            {
                using (var profile = new Profile())
                {
                    profile.DeviceType = "Camera";
                    _traceLogger.Enabled = Convert.ToBoolean(profile.GetValue(DriverProgId, "TraceLevel", string.Empty, "false"));
                }
            }
            catch
            {
                _traceLogger.Enabled = false;
            }
        }
    }
}
