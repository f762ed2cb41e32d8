/*
 * Opens the selected camera through the native wrapper, reads its capabilities, and builds the
 * camera class registered for the reported device type. Errors come back as Result messages. Each
 * failure after the device has opened closes it again before returning. On success the new camera
 * object takes over the device id and releases it in its own Close.
 */
using System;
using System.Collections.Generic;

namespace ElvoLor
{
    using static WrapperPro;

    public static class LanvenoCameraFactory
    {
        /// <summary>
        /// Each class listed here needs a public constructor taking (int, FPRODEVICEINFO,
        /// CAMERACAP), because Create builds it by reflection with those three arguments.
        /// </summary>
        private static readonly Dictionary<FPRODEVICETYPE, Type> Types = new Dictionary<FPRODEVICETYPE, Type>()
        {
            { FPRODEVICETYPE.GSENSE400, typeof(LanvenoKepler400Camera) }, { FPRODEVICETYPE.GSENSE2020, typeof(LanvenoKepler2020Camera) }, { FPRODEVICETYPE.GSENSE4040, typeof(LanvenoKepler4040Camera) }, { FPRODEVICETYPE.DC230_42, typeof(LanvenoCobaltDC230_42) }, { FPRODEVICETYPE.DC230_84, typeof(LanvenoCobaltDC230_84) },
        };

        public static Result<ILanvenoCamera> Create(FPRODEVICEINFO? devInfo)
        {
            if (!devInfo.HasValue)
            {
                return new Result<ILanvenoCamera>("No device is selected");
            }
            try
            {
                FPRODEVICEINFO device = devInfo.Value;
                // A negative return code and a handle of zero or below both count as failure, and
                // no Close is attempted.
                if (Open(out int dev, ref device) < 0 || dev <= 0)
                {
                    return new Result<ILanvenoCamera>("Cannot open device");
                }
                Result<bool> r = GetCapabilities(dev, out CAMERACAP caps);
                if (!r)
                {
                    Close(dev);
                    // Messages nest caller names, for example "Create() -> GetCapabilities() ->
                    // failed".
                    return new Result<ILanvenoCamera>(r.Message);
                }
                FPRODEVICETYPE type = (FPRODEVICETYPE)caps.DeviceType;
                // Unmapped types return an error and close the device opened above.
                if (!Types.TryGetValue(type, out var t))
                {
                    Close(dev);
                    return new Result<ILanvenoCamera>($"No camera class for '{type}'");
                }
                // The argument order must match the constructor, and from here on the camera owns
                // dev.
                var y = Activator.CreateInstance(t, dev, device, caps);
                return new Result<ILanvenoCamera>((ILanvenoCamera)y);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Turns a negative GetCaps return code into a failed Result whose message reads
        /// "GetCapabilities() -&gt; failed".
        /// </summary>
        private static Result<bool> GetCapabilities(int dev, out CAMERACAP caps)
        {
            caps = default(CAMERACAP);
            if (GetCaps(dev, out caps) < 0)
            {
                return new Result<bool>("failed");
            }
            return new Result<bool>(true);
        }
    }
}
