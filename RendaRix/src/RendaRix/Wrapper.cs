/*
 * Forwards every device call to one of two binding classes, Native64 or Native32, chosen on each
 * call by Environment.Is64BitProcess, so callers see one API in either process bitness. Most
 * methods pass their arguments and the binding's integer result straight through. String getters
 * allocate a StringBuilder with capacity 2048, hand the builder and its Capacity to the binding,
 * then copy its text into an out string. Enum arguments are cast to int on the way in, and the
 * device status int is cast back to DeviceStatus on the way out. Apart from the read-only error
 * table the class holds no state, and HandleError turns a nonzero result into false or an
 * exception using that table.
 */
using System;
using System.Text;

namespace RendaRix
{
    // ReSharper disable once InconsistentNaming
    public static class Wrapper
    {
        /// <summary>
        /// dev receives the handle that every dev-taking method below expects. The int result is
        /// the binding's status code, which HandleError treats as success only when it is zero.
        /// </summary>
        public static int Open(out int dev, string name, int domain)
        {
            // Checked on every call rather than cached. The value cannot change within a running
            // process, so every call from one process lands on the same binding.
            if (Environment.Is64BitProcess)
                return Native64.LANVENOOpen(out dev, name, domain);
            else
                return Native32.LANVENOOpen(out dev, name, domain);
        }

        /// <summary>
        /// Forwards the handle from Open unchanged. Nothing in this class clears, tracks or
        /// invalidates dev, so behaviour on a second Close or on later use of dev is up to the
        /// binding.
        /// </summary>
        public static int Close(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOClose(dev);
            else
                return Native32.LANVENOClose(dev);
        }

        /// <summary>
        /// Takes a domain but no dev handle. This class stores no enumeration position between
        /// CreateList, ListFirst, ListNext and DeleteList, so each of them is a plain forward.
        /// </summary>
        public static int CreateList(int domain)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOCreateList(domain);
            else
                return Native32.LANVENOCreateList(domain);
        }

        /// <summary>
        /// Takes no arguments and forwards the call with nothing kept on this side.
        /// </summary>
        public static int DeleteList()
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENODeleteList();
            else
                return Native32.LANVENODeleteList();
        }

        /// <summary>
        /// Returns the binding's status code, with domain, filename and name as out results. Both
        /// strings are whatever text the builders hold after the call, so they are empty if nothing
        /// was written into them.
        /// </summary>
        public static int ListFirst(out int domain, out string filename, out string name)
        {

            // ReSharper disable once JoinDeclarationAndInitializer
            int n;
            // 2048 is both the starting capacity and, through Capacity on the call below, the size
            // argument given to the binding next to each builder.
            var sb_filename = new StringBuilder(2048);
            var sb_name = new StringBuilder(2048);
            if (Environment.Is64BitProcess)
                n = Native64.LANVENOListFirst(out domain, sb_filename, sb_filename.Capacity, sb_name, sb_name.Capacity);
            else
                n = Native32.LANVENOListFirst(out domain, sb_filename, sb_filename.Capacity, sb_name, sb_name.Capacity);
            // Copied whatever n is, so a caller must check n before relying on filename and name.
            filename = sb_filename.ToString();
            name = sb_name.ToString();
            return n;
        }

        /// <summary>
        /// Same buffer handling and result order as ListFirst; only the binding entry point
        /// differs.
        /// </summary>
        public static int ListNext(out int domain, out string filename, out string name)
        {

            // ReSharper disable once JoinDeclarationAndInitializer
            int n;
            var sb_filename = new StringBuilder(2048);
            var sb_name = new StringBuilder(2048);
            if (Environment.Is64BitProcess)
                n = Native64.LANVENOListNext(out domain, sb_filename, sb_filename.Capacity, sb_name, sb_name.Capacity);
            else
                n = Native32.LANVENOListNext(out domain, sb_filename, sb_filename.Capacity, sb_name, sb_name.Capacity);
            filename = sb_filename.ToString();
            name = sb_name.ToString();
            return n;
        }

        /// <summary>
        /// Needs no device handle. The version text is copied out of a 2048-capacity builder even
        /// when n is nonzero.
        /// </summary>
        public static int GetLibVersion(out string ver)
        {
            // ReSharper disable once JoinDeclarationAndInitializer
            int n;
            var sb_ver = new StringBuilder(2048);
            if (Environment.Is64BitProcess)
                n = Native64.LANVENOGetLibVersion(sb_ver, sb_ver.Capacity);
            else
                n = Native32.LANVENOGetLibVersion(sb_ver, sb_ver.Capacity);
            ver = sb_ver.ToString();
            return n;
        }

        /// <summary>
        /// Same pattern as GetLibVersion, scoped to one open dev: the builder's text becomes model
        /// and the binding's code is returned.
        /// </summary>
        public static int GetModel(int dev, out string model)
        {
            // ReSharper disable once JoinDeclarationAndInitializer
            int n;
            var sb_model = new StringBuilder(2048);
            if (Environment.Is64BitProcess)
                n = Native64.LANVENOGetModel(dev, sb_model, sb_model.Capacity);
            else
                n = Native32.LANVENOGetModel(dev, sb_model, sb_model.Capacity);
            model = sb_model.ToString();
            return n;
        }

        /// <summary>
        /// The serial comes back as text through the builder, not as a number, and is copied
        /// whatever n is.
        /// </summary>
        public static int GetSerialString(int dev, out string serial)
        {
            // ReSharper disable once JoinDeclarationAndInitializer
            int n;
            var sb_serial = new StringBuilder(2048);
            if (Environment.Is64BitProcess)
                n = Native64.LANVENOGetSerialString(dev, sb_serial, sb_serial.Capacity);
            else
                n = Native32.LANVENOGetSerialString(dev, sb_serial, sb_serial.Capacity);
            serial = sb_serial.ToString();
            return n;
        }

        /// <summary>
        /// The early return makes the Native32 line the fallback, which behaves the same as the
        /// if/else form used elsewhere in the class.
        /// </summary>
        public static int GetPixelSize(int dev, out double pixelX, out double pixelY)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetPixelSize(dev, out pixelX, out pixelY);
            return Native32.LANVENOGetPixelSize(dev, out pixelX, out pixelY);
        }

        /// <summary>
        /// The revision number is handed back exactly as the binding writes it, with no formatting
        /// or decoding here.
        /// </summary>
        public static int GetHWRevision(int dev, out int hwrev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetHWRevision(dev, out hwrev);
            return Native32.LANVENOGetHWRevision(dev, out hwrev);
        }

        /// <summary>
        /// Same shape as GetHWRevision; only the binding entry point differs.
        /// </summary>
        public static int GetFWRevision(int dev, out int fwrev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetFWRevision(dev, out fwrev);
            return Native32.LANVENOGetFWRevision(dev, out fwrev);
        }

        /// <summary>
        /// The four out ints are passed to the binding in the same order as declared. No reordering
        /// or checking of the values happens here.
        /// </summary>
        public static int GetArrayArea(int dev, out int ulX, out int ulY, out int lrX, out int lrY)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetArrayArea(dev, out ulX, out ulY, out lrX, out lrY);
            return Native32.LANVENOGetArrayArea(dev, out ulX, out ulY, out lrX, out lrY);
        }

        /// <summary>
        /// Identical in shape to GetArrayArea, but calls a different binding entry point, so the
        /// two rectangles can differ.
        /// </summary>
        public static int GetVisibleArea(int dev, out int ulX, out int ulY, out int lrX, out int lrY)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetVisibleArea(dev, out ulX, out ulY, out lrX, out lrY);
            return Native32.LANVENOGetVisibleArea(dev, out ulX, out ulY, out lrX, out lrY);
        }

        /// <summary>
        /// exptime is forwarded as an int with no unit conversion or range check in this class.
        /// </summary>
        public static int SetExposureTime(int dev, int exptime)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetExposureTime(dev, exptime);
            return Native32.LANVENOSetExposureTime(dev, exptime);
        }

        /// <summary>
        /// The coordinates are forwarded untouched. This wrapper does not compare them with what
        /// GetArrayArea or GetVisibleArea report, so any clamping or rejection happens in the
        /// binding.
        /// </summary>
        public static int SetImageArea(int dev, int ulX, int ulY, int lrX, int lrY)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetImageArea(dev, ulX, ulY, lrX, lrY);
            return Native32.LANVENOSetImageArea(dev, ulX, ulY, lrX, lrY);
        }

        /// <summary>
        /// The binning factor is not range-checked here; zero or negative values reach the binding
        /// as given.
        /// </summary>
        public static int SetHBin(int dev, int hbin)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetHBin(dev, hbin);
            return Native32.LANVENOSetHBin(dev, hbin);
        }

        /// <summary>
        /// Same as SetHBin for the other axis.
        /// </summary>
        public static int SetVBin(int dev, int vbin)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetVBin(dev, vbin);
            return Native32.LANVENOSetVBin(dev, vbin);
        }

        /// <summary>
        /// The enum is cast to its underlying int, so the numeric values of the FrameType members
        /// must match the integers the binding expects.
        /// </summary>
        public static int SetFrameType(int dev, FrameType frameType)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetFrameType(dev, (int)frameType);
            return Native32.LANVENOSetFrameType(dev, (int)frameType);
        }

        /// <summary>
        /// Forwards the request and returns the code; no local state records that an exposure was
        /// cancelled.
        /// </summary>
        public static int CancelExposure(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOCancelExposure(dev);
            return Native32.LANVENOCancelExposure(dev);
        }

        /// <summary>
        /// timeLeft is handed back raw from the binding, with no unit conversion.
        /// </summary>
        public static int GetExposureStatus(int dev, out int timeLeft)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetExposureStatus(dev, out timeLeft);
            return Native32.LANVENOGetExposureStatus(dev, out timeLeft);
        }

        /// <summary>
        /// The double set point is forwarded without validation.
        /// </summary>
        public static int SetTemperature(int dev, double temperature)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetTemperature(dev, temperature);
            return Native32.LANVENOSetTemperature(dev, temperature);
        }

        /// <summary>
        /// Returns the reading through the out double exactly as the binding writes it.
        /// </summary>
        public static int GetTemperature(int dev, out double temperature)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetTemperature(dev, out temperature);
            return Native32.LANVENOGetTemperature(dev, out temperature);
        }

        /// <summary>
        /// Same shape as GetTemperature, reading a different value through its own binding entry
        /// point.
        /// </summary>
        public static int GetCoolerPower(int dev, out double power)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetCoolerPower(dev, out power);
            return Native32.LANVENOGetCoolerPower(dev, out power);
        }

        /// <summary>
        /// The caller owns buff and must keep it valid, and large enough for what the binding
        /// writes for width, for the whole call. For managed memory that means pinning it, for
        /// example with fixed, inside an unsafe context.
        /// </summary>
        public static unsafe int GrabRow(int dev, byte* buff, int width)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGrabRow(dev, buff, width);
            else
                return Native32.LANVENOGrabRow(dev, buff, width);
        }

        /// <summary>
        /// Array overload of GrabRow. width is not compared with buff.Length here, so the caller
        /// keeps the two consistent.
        /// </summary>
        public static int GrabRow(int dev, ushort[] buff, int width)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGrabRow(dev, buff, width);
            else
                return Native32.LANVENOGrabRow(dev, buff, width);
        }

        /// <summary>
        /// Forwards the start request; this class does not wait for or track the exposure.
        /// </summary>
        public static int ExposeFrame(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOExposeFrame(dev);
            else
                return Native32.LANVENOExposeFrame(dev);
        }

        /// <summary>
        /// The channel enum is cast to int in the same way as SetFrameType, so its member values
        /// must match the binding's numbering.
        /// </summary>
        public static int ReadTemperature(int dev, TemperatureType channel, out double temperature)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOReadTemperature(dev, (int)channel, out temperature);
            else
                return Native32.LANVENOReadTemperature(dev, (int)channel, out temperature);
        }

        /// <summary>
        /// An int-to-enum cast never fails in C#, even for values with no named member. For
        /// example, a status of 99 becomes (DeviceStatus)99 when no member has that value.
        /// </summary>
        public static int GetDeviceStatus(int dev, out DeviceStatus cameraStatus)
        {
            // Declared apart from the call because both branches of the conditional must write the
            // same out variable.
            int status;
            var n = Environment.Is64BitProcess ? Native64.LANVENOGetDeviceStatus(dev, out status) : Native32.LANVENOGetDeviceStatus(dev, out status);
            cameraStatus = (DeviceStatus)status;
            return n;

        }

        /// <summary>
        /// This overload differs from the one above only in its parameter list. It returns the raw
        /// device value first and the binding's result code second, instead of returning the code
        /// and writing the value to an out.
        /// </summary>
        public static (int statusFlags, int) GetDeviceStatus(int dev){
            int t;
            int status = Environment.Is64BitProcess ?
                Native64.LANVENOGetDeviceStatus(dev, out t) :
                Native32.LANVENOGetDeviceStatus(dev, out t);
            
            // t is the value the binding wrote, and the local named status holds the call's result
            // code. The first tuple element, named statusFlags, is therefore the device value.
            return (t, status);
        }

        /// <summary>
        /// Shutter is passed without a cast, so the binding's parameter has the Shutter type
        /// itself.
        /// </summary>
        public static int ControlShutter(int dev, Shutter shutter)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOControlShutter(dev, shutter);
            else
                return Native32.LANVENOControlShutter(dev, shutter);
        }

        /// <summary>
        /// tdiRate and flags are forwarded unchanged with no checks.
        /// </summary>
        public static int SetTDI(int dev, int tdiRate, int flags)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetTDI(dev, tdiRate, flags);
            else
                return Native32.LANVENOSetTDI(dev, tdiRate, flags);
        }

        /// <summary>
        /// The caller owns the memory behind buff. size is forwarded as given, and this wrapper
        /// cannot check it against the allocation.
        /// </summary>
        public static int GrabVideoFrame(int dev, IntPtr buff, int size)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGrabVideoFrame(dev, buff, size);
            else
                return Native32.LANVENOGrabVideoFrame(dev, buff, size);
        }

        /// <summary>
        /// size is not compared with buff.Length here, so the caller must keep the two consistent.
        /// </summary>
        public static int GrabVideoFrame(int dev, byte[] buff, int size)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGrabVideoFrame(dev, buff, size);
            else
                return Native32.LANVENOGrabVideoFrame(dev, buff, size);
        }

        /// <summary>
        /// Same forwarding as the byte[] overload, with 16-bit unsigned elements.
        /// </summary>
        public static int GrabVideoFrame(int dev, ushort[] buff, int size)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGrabVideoFrame(dev, buff, size);
            else
                return Native32.LANVENOGrabVideoFrame(dev, buff, size);
        }

        /// <summary>
        /// Same forwarding as the byte[] overload, with 16-bit signed elements.
        /// </summary>
        public static int GrabVideoFrame(int dev, short[] buff, int size)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGrabVideoFrame(dev, buff, size);
            else
                return Native32.LANVENOGrabVideoFrame(dev, buff, size);
        }

        /// <summary>
        /// Forwards the request; no flag in this class records whether video mode is on.
        /// </summary>
        public static int StopVideoMode(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOStopVideoMode(dev);
            else
                return Native32.LANVENOStopVideoMode(dev);
        }

        /// <summary>
        /// Start and stop are independent forwards; this class neither enforces nor tracks their
        /// pairing.
        /// </summary>
        public static int StartVideoMode(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOStartVideoMode(dev);
            else
                return Native32.LANVENOStartVideoMode(dev);
        }

        /// <summary>
        /// Forwards the request and returns the binding's code unchanged.
        /// </summary>
        public static int EndExposure(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOEndExposure(dev);
            else
                return Native32.LANVENOEndExposure(dev);
        }

        /// <summary>
        /// Forwards the request; any waiting for the exposure is left to the caller.
        /// </summary>
        public static int TriggerExposure(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOTriggerExposure(dev);
            else
                return Native32.LANVENOTriggerExposure(dev);
        }

        /// <summary>
        /// Returns the result code, the mode text and the index that was asked for. Echoing the
        /// index keeps each string paired with its slot when a caller loops over indices, for
        /// example 0, 1, 2, and so on, collecting tuples.
        /// </summary>
        public static (int error, string mode, int index) GetCameraModeString(int dev, int index)
        {
            var sb_mode = new StringBuilder(2048);
            var emode = Environment.Is64BitProcess ?
                Native64.LANVENOGetCameraModeString(dev, index, sb_mode, sb_mode.Capacity)
                :
                Native32.LANVENOGetCameraModeString(dev, index, sb_mode, sb_mode.Capacity);
            
            // The text is read even when emode is nonzero, in which case it is whatever the
            // binding left in the buffer, possibly empty.
            return (emode, sb_mode.ToString(), index);
        }

        /// <summary>
        /// modeIndex is handed back as an int, exactly as the binding writes it.
        /// </summary>
        public static int GetCameraMode(int dev, out int modeIndex)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetCameraMode(dev, out modeIndex);
            else
                return Native32.LANVENOGetCameraMode(dev, out modeIndex);
        }

        /// <summary>
        /// modeIndex is forwarded without a range check.
        /// </summary>
        public static int SetCameraMode(int dev, int modeIndex)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetCameraMode(dev, modeIndex);
            else
                return Native32.LANVENOSetCameraMode(dev, modeIndex);
        }

        /// <summary>
        /// Forwards the request and returns the binding's code.
        /// </summary>
        public static int HomeDevice(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOHomeDevice(dev);
            else
                return Native32.LANVENOHomeDevice(dev);
        }

        /// <summary>
        /// The binding writes into the local count, which is then copied to the out parameter.
        /// Despite its name, filter holds the count, not a position.
        /// </summary>
        public static int GetFilterCount(int dev, out int filter)
        {
            int count;
            var n = Environment.Is64BitProcess ?
                Native64.LANVENOGetFilterCount(dev, out count)
                :
                Native32.LANVENOGetFilterCount(dev, out count);
            filter = count;
            return n;
        }

        /// <summary>
        /// filter selects which name to fetch. The text is copied from the 2048-capacity builder
        /// whatever n is.
        /// </summary>
        public static int GetFilterName(int dev, int filter, out string name)
        {
            var sb_fltname = new StringBuilder(2048);
            var n = Environment.Is64BitProcess ?
                Native64.LANVENOGetFilterName(dev, filter, sb_fltname, sb_fltname.Capacity)
                :
                Native32.LANVENOGetFilterName(dev, filter, sb_fltname, sb_fltname.Capacity);
            name = sb_fltname.ToString();
            return n;
        }

        /// <summary>
        /// The position is forwarded without a range check against GetFilterCount.
        /// </summary>
        public static int SetFilterPos(int dev, int filter)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetFilterPos(dev, filter);
            else
                return Native32.LANVENOSetFilterPos(dev, filter);
        }

        /// <summary>
        /// Same local-then-copy pattern as GetFilterCount; the value reaches the caller unchanged.
        /// </summary>
        public static int GetFilterPos(int dev, out int filter)
        {
            int f;
            var n = Environment.Is64BitProcess ?
                Native64.LANVENOGetFilterPos(dev, out f)
                :
                Native32.LANVENOGetFilterPos(dev, out f);
            filter = f;
            return n;
        }

        /// <summary>
        /// The enum is cast to int before the call, like the other enum-taking methods here.
        /// </summary>
        public static int SetActiveWheel(int dev, FilterWheelDevice active)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOSetActiveWheel(dev, (int)active);
            else
                return Native32.LANVENOSetActiveWheel(dev, (int)active);
        }

        /// <summary>
        /// The out parameter named filter receives whatever single int the binding reports for this
        /// call.
        /// </summary>
        public static int GetFocuserExtent(int dev, out int filter)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetFocuserExtent(dev, out filter);
            else
                return Native32.LANVENOGetFocuserExtent(dev, out filter);
        }

        /// <summary>
        /// LockDevice and UnlockDevice are separate forwards. This class does not count locks or
        /// enforce that they are paired.
        /// </summary>
        public static int LockDevice(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOLockDevice(dev);
            else
                return Native32.LANVENOLockDevice(dev);
        }

        /// <summary>
        /// Forwards the handle and returns the binding's code.
        /// </summary>
        public static int UnlockDevice(int dev)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOUnlockDevice(dev);
            else
                return Native32.LANVENOUnlockDevice(dev);
        }

        /// <summary>
        /// steps is forwarded unchanged, sign included. This method does no waiting of its own.
        /// </summary>
        public static int StepMotorAsync(int dev, int steps)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOStepMotorAsync(dev, steps);
            else
                return Native32.LANVENOStepMotorAsync(dev, steps);
        }

        /// <summary>
        /// The position is handed back as the binding writes it, with no scaling.
        /// </summary>
        public static int GetStepperPosition(int dev, out int steps)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetStepperPosition(dev, out steps);
            else
                return Native32.LANVENOGetStepperPosition(dev, out steps);
        }

        /// <summary>
        /// Same shape as GetStepperPosition, reading a different binding entry point.
        /// </summary>
        public static int GetStepsRemaining(int dev, out int steps)
        {
            if (Environment.Is64BitProcess)
                return Native64.LANVENOGetStepsRemaining(dev, out steps);
            else
                return Native32.LANVENOGetStepsRemaining(dev, out steps);
        }

        /// <summary>
        /// Maps a binding return code to a result: 0 gives true, and any other value is made
        /// positive and looked up by Code in LinuxErrors. doThrow then chooses between throwing an
        /// Exception carrying that entry's Description and returning false. For example, -13
        /// becomes 13 and matches EACCES, so with doThrow true it throws "Permission denied". 200
        /// is above the last Code, 131, and throws the out-of-range message whatever doThrow is.
        /// </summary>
        public static bool HandleError(int errorCode, bool doThrow = false)
        {
            if (errorCode == 0)
                return true;
            // Negative and positive codes map to the same entry. Math.Abs throws OverflowException
            // for int.MinValue, which has no positive int counterpart.
            errorCode = Math.Abs(errorCode);
            // Relies on the table ending with its largest Code. An entry appended out of ascending
            // order would change this upper bound.
            if (errorCode > LinuxErrors[LinuxErrors.Length - 1].Code)
                throw new Exception(string.Format("LANVENO Error: error code {0} is out of range", errorCode));
            // Array.Find scans from the start and returns the first entry whose Code equals the
            // normalized value.
            var err = Array.Find(LinuxErrors, e => e.Code == errorCode);
            if (doThrow)
                throw new Exception(err.Description);
            return false;
        }

        /// <summary>
        /// Pairs each code with a symbolic id and a message, in ascending Code order. HandleError
        /// depends on that order for its range check and reads Code and Description from the
        /// entries.
        /// </summary>
        private static readonly LinuxError[] LinuxErrors =
        {
            new LinuxError(0, "", "not permitted"),
            new LinuxError(1, "EPERM", "Operation not permitted"),
            new LinuxError(2, "ENOENT", "No such file or directory"),
            new LinuxError(3, "ESRCH", "No such process"),
            new LinuxError(4, "EINTR", "Interrupted system call"),
            new LinuxError(5, "EIO", "I/O error"),
            new LinuxError(6, "ENXIO", "No such device or address"),
            new LinuxError(7, "E2BIG", "Argument list too long"),
            new LinuxError(8, "ENOEXEC", "Exec format error"),
            new LinuxError(9, "EBADF", "Bad file number"),
            new LinuxError(10, "ECHILD", "No child processes"),
            new LinuxError(11, "EAGAIN", "Try again"),
            new LinuxError(12, "ENOMEM", "Out of memory"),
            new LinuxError(13, "EACCES", "Permission denied"),
            new LinuxError(14, "EFAULT", "Bad address"),
            new LinuxError(15, "ENOTBLK", "Block device required"),
            new LinuxError(16, "EBUSY", "Device or resource busy"),
            new LinuxError(17, "EEXIST", "File exists"),
            new LinuxError(18, "EXDEV", "Cross-device link"),
            new LinuxError(19, "ENODEV", "No such device"),
            new LinuxError(20, "ENOTDIR", "Not a directory"),
            new LinuxError(21, "EISDIR", "Is a directory"),
            new LinuxError(22, "EINVAL", "Invalid argument"),
            new LinuxError(23, "ENFILE", "File table overflow"),
            new LinuxError(24, "EMFILE", "Too many open files"),
            new LinuxError(25, "ENOTTY", "Not a typewriter"),
            new LinuxError(26, "ETXTBSY", "Text file busy"),
            new LinuxError(27, "EFBIG", "File too large"),
            new LinuxError(28, "ENOSPC", "No space left on device"),
            new LinuxError(29, "ESPIPE", "Illegal seek"),
            new LinuxError(30, "EROFS", "Read-only file system"),
            new LinuxError(31, "EMLINK", "Too many links"),
            new LinuxError(32, "EPIPE", "Broken pipe"),
            new LinuxError(33, "EDOM", "Math argument out of domain of func"),
            new LinuxError(34, "ERANGE", "Math result not representable"),
            new LinuxError(35, "EDEADLK", "Resource deadlock would occur"),
            new LinuxError(36, "ENAMETOOLONG", "File name too long"),
            new LinuxError(37, "ENOLCK", "No record locks available"),
            new LinuxError(38, "ENOSYS", "Function not implemented"),
            new LinuxError(39, "ENOTEMPTY", "Directory not empty"),
            new LinuxError(40, "ELOOP", "Too many symbolic links encountered"),
            new LinuxError(42, "ENOMSG", "No message of desired type"),
            new LinuxError(43, "EIDRM", "Identifier removed"),
            new LinuxError(44, "ECHRNG", "Channel number out of range"),
            new LinuxError(45, "EL2NSYNC", "Level 2 not synchronized"),
            new LinuxError(46, "EL3HLT", "Level 3 halted"),
            new LinuxError(47, "EL3RST", "Level 3 reset"),
            new LinuxError(48, "ELNRNG", "Link number out of range"),
            new LinuxError(49, "EUNATCH", "Protocol driver not attached"),
            new LinuxError(50, "ENOCSI", "No CSI structure available"),
            new LinuxError(51, "EL2HLT", "Level 2 halted"),
            new LinuxError(52, "EBADE", "Invalid exchange"),
            new LinuxError(53, "EBADR", "Invalid request descriptor"),
            new LinuxError(54, "EXFULL", "Exchange full"),
            new LinuxError(55, "ENOANO", "No anode"),
            new LinuxError(56, "EBADRQC", "Invalid request code"),
            new LinuxError(57, "EBADSLT", "Invalid slot"),
            new LinuxError(59, "EBFONT", "Bad font file format"),
            new LinuxError(60, "ENOSTR", "Device not a stream"),
            new LinuxError(61, "ENODATA", "No data available"),
            new LinuxError(62, "ETIME", "Timer expired"),
            new LinuxError(63, "ENOSR", "Out of streams resources"),
            new LinuxError(64, "ENONET", "Machine is not on the network"),
            new LinuxError(65, "ENOPKG", "Package not installed"),
            new LinuxError(66, "EREMOTE", "Object is remote"),
            new LinuxError(67, "ENOLINK", "Link has been severed"),
            new LinuxError(68, "EADV", "Advertise error"),
            new LinuxError(69, "ESRMNT", "Srmount error"),
            new LinuxError(70, "ECOMM", "Communication error on send"),
            new LinuxError(71, "EPROTO", "Protocol error"),
            new LinuxError(72, "EMULTIHOP", "Multihop attempted"),
            new LinuxError(73, "EDOTDOT", "RFS specific error"),
            new LinuxError(74, "EBADMSG", "Not a data message"),
            new LinuxError(75, "EOVERFLOW", "Value too large for defined data type"),
            new LinuxError(76, "ENOTUNIQ", "Name not unique on network"),
            new LinuxError(77, "EBADFD", "File descriptor in bad state"),
            new LinuxError(78, "EREMCHG", "Remote address changed"),
            new LinuxError(79, "ELIBACC", "Can not access a needed shared library"),
            new LinuxError(80, "ELIBBAD", "Accessing a corrupted shared library"),
            new LinuxError(81, "ELIBSCN", ".lib section in a.out corrupted"),
            new LinuxError(82, "ELIBMAX", "Attempting to link in too many shared libraries"),
            new LinuxError(83, "ELIBEXEC", "Cannot exec a shared library directly"),
            new LinuxError(84, "EILSEQ", "Illegal byte sequence"),
            new LinuxError(85, "ERESTART", "Interrupted system call should be restarted"),
            new LinuxError(86, "ESTRPIPE", "Streams pipe error"),
            new LinuxError(87, "EUSERS", "Too many users"),
            new LinuxError(88, "ENOTSOCK", "Socket operation on non-socket"),
            new LinuxError(89, "EDESTADDRREQ", "Destination address required"),
            new LinuxError(90, "EMSGSIZE", "Message too long"),
            new LinuxError(91, "EPROTOTYPE", "Protocol wrong type for socket"),
            new LinuxError(92, "ENOPROTOOPT", "Protocol not available"),
            new LinuxError(93, "EPROTONOSUPPORT", "Protocol not supported"),
            new LinuxError(94, "ESOCKTNOSUPPORT", "Socket type not supported"),
            new LinuxError(95, "EOPNOTSUPP", "Operation not supported on transport endpoint"),
            new LinuxError(96, "EPFNOSUPPORT", "Protocol family not supported"),
            new LinuxError(97, "EAFNOSUPPORT", "Address family not supported by protocol"),
            new LinuxError(98, "EADDRINUSE", "Address already in use"),
            new LinuxError(99, "EADDRNOTAVAIL", "Cannot assign requested address"),
            new LinuxError(100, "ENETDOWN", "Network is down"),
            new LinuxError(101, "ENETUNREACH", "Network is unreachable"),
            new LinuxError(102, "ENETRESET", "Network dropped connection because of reset"),
            new LinuxError(103, "ECONNABORTED", "Software caused connection abort"),
            new LinuxError(104, "ECONNRESET", "Connection reset by peer"),
            new LinuxError(105, "ENOBUFS", "No buffer space available"),
            new LinuxError(106, "EISCONN", "Transport endpoint is already connected"),
            new LinuxError(107, "ENOTCONN", "Transport endpoint is not connected"),
            new LinuxError(108, "ESHUTDOWN", "Cannot send after transport endpoint shutdown"),
            new LinuxError(109, "ETOOMANYREFS", "Too many references: cannot splice"),
            new LinuxError(110, "ETIMEDOUT", "Connection timed out"),
            new LinuxError(111, "ECONNREFUSED", "Connection refused"),
            new LinuxError(112, "EHOSTDOWN", "Host is down"),
            new LinuxError(113, "EHOSTUNREACH", "No route to host"),
            new LinuxError(114, "EALREADY", "Operation already in progress"),
            new LinuxError(115, "EINPROGRESS", "Operation now in progress"),
            new LinuxError(116, "ESTALE", "Stale NFS file handle"),
            new LinuxError(117, "EUCLEAN", "Structure needs cleaning"),
            new LinuxError(118, "ENOTNAM", "Not a XENIX named type file"),
            new LinuxError(119, "ENAVAIL", "No XENIX semaphores available"),
            new LinuxError(120, "EISNAM", "Is a named type file"),
            new LinuxError(121, "EREMOTEIO", "Remote I/O error"),
            new LinuxError(122, "EDQUOT", "Quota exceeded"),
            new LinuxError(123, "ENOMEDIUM", "No medium found"),
            new LinuxError(124, "EMEDIUMTYPE", "Wrong medium type"),
            new LinuxError(125, "ECANCELED", "Operation Canceled"),
            new LinuxError(126, "ENOKEY", "Required key not available"),
            new LinuxError(127, "EKEYEXPIRED", "Key has expired"),
            new LinuxError(128, "EKEYREVOKED", "Key has been revoked"),
            new LinuxError(129, "EKEYREJECTED", "Key was rejected by service"),
            new LinuxError(130, "EOWNERDEAD", "Owner died"),
            new LinuxError(131, "ENOTRECOVERABLE", "State not recoverable")
        };

        /// <summary>
        /// An immutable value type for one table entry, with every field assigned once in the
        /// constructor.
        /// </summary>
        private struct LinuxError
        {
            private readonly int _code;
            private readonly string _id;
            public readonly string Description;

            /// <summary>
            /// A read-only view of _code, the key HandleError matches on.
            /// </summary>
            public int Code => _code;

            public LinuxError(int code, string id, string descr)
            {
                _code = code;
                _id = id;
                Description = descr;
            }
        }
    }
}
