/*
 * A lazy, process-wide cache of the camera list from WrapperPro. It is fetched on the first read
 * of DevicesInfo and fetched again on any later read while the cache is still empty.
 */
using System;
using LANVENO.Server.Contracts;
using ElvoLor;

#nullable enable

namespace ASCOM.LANVENO.Kepler.UI
{
    internal static class LanvenoDevices
    {
        private static FPRODEVICEINFO[] _devicesInfo = [];

        internal static FPRODEVICEINFO[] DevicesInfo
        {
            get
            {
                if (_devicesInfo.IsNullOrEmpty())
                {
                    GetDevices();
                }

                return _devicesInfo;
            }
        }

        private static void GetDevices()
        {
            (int resultValue, FPRODEVICEINFO[] cameras) = WrapperPro.GetCameraList();
            // On a zero or negative result the cache keeps its empty array, so the next read tries
            // again.
            if (resultValue <= 0)
            {
                Prelude.LogMessage("FPROCam_GetCameraList returned 0");
                return;
            }

            // The cache gets its own array, the same length as the one returned, with the entries
            // copied in.
            _devicesInfo = new FPRODEVICEINFO[cameras.Length];
            Array.Copy(cameras, _devicesInfo, _devicesInfo.Length);
        }
    }
}
