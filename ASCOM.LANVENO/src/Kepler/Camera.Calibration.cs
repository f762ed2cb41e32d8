/*
 * Part of the Camera driver that does four jobs. It chooses the scale, offset and threshold for
 * merging low- and high-gain frames from one of three sources. It loads and saves master-frame
 * lists and calibration records as indented JSON files. It polls temperatures and sense modes
 * through WrapperPro. It also provides a callback object that passes filter-wheel state into the
 * camera. The readers return an empty object when a file is missing or cannot be read, and the
 * writers trace failures instead of throwing, so callers are never told that saving failed. The
 * logging members of the three interfaces all forward to the class's own LogLevel, LogMessage and
 * LogError, so they share one level and one log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.Remoting.Services;
using System.ServiceModel;
using System.Windows;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Kepler.UI;
using ASCOM.Utilities;
using FitsUtilities;
using LANVENO.Server.Contracts;
using LANVENO.Server.Contracts.Communication;
using LANVENO.Server.Contracts.Communication.ScsServices.Service;
using ElvoLor;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ASCOM.LANVENO.Kepler
{
    /// <summary>
    /// ASCOM Camera driver for LANVENO.Server.Kepler
    /// </summary>
    public partial class Camera : InternalServerDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoProProfile, ILanvenoProAscomCamera
    {
        /// <summary>
        /// Returns the merge coefficients for mergeType. hasValues is true only when the chosen
        /// source supplied them, except for UseDialog, which always returns the manual values. When
        /// the NV data or the calibration item is unusable, the switch breaks out to a neutral
        /// result of scale 1, offset 0 and MergeThreshold. black1 and black2 are nonzero only for
        /// UseAscomCalibration.
        /// </summary>
        public (double scale, double offset, uint overflow, double black1, double black2, bool hasValues) GetMergeScales(double exposureDurationSec, MergeCoefficientsType mergeType)
        {
            switch (mergeType)
            {
                // Uses the gain ratio, offset and overflow held in the NV fields. Both blacks are
                // zero, and the overflow comes from _overflowNV rather than MergeThreshold.
                case MergeCoefficientsType.UseNvData:
                    if (_haveDataNV)
                    {
                        return (_gainRatioNV, _offsetNV, _overflowNV, 0, 0, true);
                    }

                    break;
                // A Scale of 1 or less is treated as no calibration and falls through to the
                // neutral result.
                case MergeCoefficientsType.UseAscomCalibration:
                    if (_mergeCalcItem != null && _mergeCalcItem.Scale > 1)
                    {
                        var line = _mergeCalcItem.LineDarkLow;
                        var lineH = _mergeCalcItem.LineDarkHigh;
                        // Each dark line is a slope and an intercept, evaluated at the exposure
                        // length in seconds. With line = {10, 20} and 10 s, dark = 10*10 + 20 =
                        // 120.
                        var dark = line[0] * exposureDurationSec + line[1];
                        var darkH = lineH[0] * exposureDurationSec + lineH[1];
                        // The scaled low-gain dark is subtracted from the high-gain dark. With darkH = 60
                        // and Scale = 4, offset = 60 - 4*120 = -420. The two darks are also
                        // returned separately as black1 and black2.
                        var offset = darkH - _mergeCalcItem.Scale * dark;
                        return (_mergeCalcItem.Scale, offset, MergeThreshold, dark, darkH, true);
                    }

                    break;
                case MergeCoefficientsType.UseDialog:
                    // The manual values are returned even when ManualMergeGainRatio is zero or
                    // negative, so callers must check hasValues before using scale and offset.
                    return (ManualMergeGainRatio, ManualMergeOffset, MergeThreshold, 0, 0, ManualMergeGainRatio > 0);

                default:
                    // An enum value outside the three handled cases throws instead of getting the
                    // neutral result.
                    throw new ArgumentOutOfRangeException();
            }
            // Reached only when UseNvData has no NV data or UseAscomCalibration has no item with
            // Scale > 1.
            return (1, 0, MergeThreshold, 0, 0, false);
        }

        private void GetCurrentCalibration()
        {
        }

        /// <summary>
        /// Averages both arrays over low.Length, so high must be at least that long. With low = {1,
        /// 3}, avgLow = 2. Empty arrays give 0.0/0, so both averages come out NaN rather than
        /// throwing.
        /// </summary>
        private static void GetFrameStats(short[] low, short[] high, out double avgLow, out double avgHigh)
        {
            avgLow = avgHigh = 0.0;
            var count = low.Length;
            for (var i = 0; i < count; i++)
            {
                avgLow += low[i];
                avgHigh += high[i];
            }
            avgLow /= count;
            avgHigh /= count;
        }

        /// <summary>
        /// On first use the file does not exist, so it is created with an empty JSON array and the
        /// empty list is returned. If that write fails, the error is traced and the empty list is
        /// still returned.
        /// </summary>
        private static List<MasterFrameItem> ReadMastersInfo(string filePath)
        {
            List<MasterFrameItem> masters = null;

            if (!File.Exists(filePath))
            {
                masters = new List<MasterFrameItem>();
                try
                {
                    File.WriteAllText(filePath, JsonConvert.SerializeObject(masters, Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception e)
                {
                    Trace.TraceError("WriteMastersInfo(): exception writing Calibrations file '" + filePath + "': " + e.Message);
                }
                return masters;
            }

            try
            {
                masters = JsonConvert.DeserializeObject<List<MasterFrameItem>>(File.ReadAllText(filePath));
            }
            catch (Exception e)
            {
                Trace.TraceError("ReadMastersInfo(): exception reading Calibrations file '" + filePath + "': " + e.Message);
            }

            // Covers both a parse exception and a file that deserializes to null, so callers
            // always get a list.
            return masters ?? new List<MasterFrameItem>();
        }


        /// <summary>
        /// Overwrites BdfMastersDataFileName in the calibration folder with the current
        /// BdfMasterFiles list. An exception is traced, not rethrown.
        /// </summary>
        internal void WriteMastersInfo()
        {
            string folder = GetCalibrationFolder();
            LogMessage("BDF Master folder: '" + folder + "'", "WriteMastersInfo", LanvenoLogLevel.Information);
            string filePath = Path.Combine(folder, BdfMastersDataFileName);
            try
            {
                File.WriteAllText(filePath, JsonConvert.SerializeObject(BdfMasterFiles, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception e)
            {
                Trace.TraceError("WriteMastersInfo(): exception writing Calibrations file '" + filePath + "': " + e.Message);
            }
        }

        /// <summary>
        /// A missing file, a parse error or a null result all produce a fresh Calibrations. If the
        /// file holds JSON null, CleanUp is called on null and the resulting exception is caught,
        /// so that case ends the same way.
        /// </summary>
        private static Calibrations ReadCalibrations(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return new Calibrations();
            }

            Calibrations calibrations = null;
            try
            {
                calibrations = JsonConvert.DeserializeObject<Calibrations>(File.ReadAllText(filePath));
                calibrations.CleanUp();
            }
            catch (Exception e)
            {
                Trace.TraceError("ReadCalibrations(): exception reading Calibrations file '" + filePath + "': " + e.Message);
            }

            return calibrations ?? new Calibrations();
        }

        /// <summary>
        /// Resolves the folder and file name, then hands off to the static writer below, which can
        /// also be called with any path.
        /// </summary>
        internal void WriteCalibrations()
        {
            var folder = GetCalibrationFolder();
            LogMessage("Calibrations folder: '" + folder + "'", "WriteCalibrations", LanvenoLogLevel.Information);
            WriteCalibrations(Calibrations, Path.Combine(folder, CalibrationsFileName));
        }

        /// <summary>
        /// Replaces the whole file with the serialized calibrations. Failures are only traced.
        /// </summary>
        private static void WriteCalibrations(Calibrations calibrations, string filePath)
        {
            try
            {
                File.WriteAllText(filePath, JsonConvert.SerializeObject(calibrations, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception e)
            {
                Trace.TraceError("WriteCalibrations(): exception writing Calibrations file '" + filePath + "': " + e.Message);
            }
        }

        /// <summary>
        /// Both explicit LogLevel implementations read and write the same class property, so
        /// setting the level through either interface changes it for both.
        /// </summary>
        LanvenoLogLevel ILanvenoProProfile.LogLevel
        {
            get => LogLevel;
            set => LogLevel = value;
        }

        LanvenoLogLevel ILanvenoAscomCamera.LogLevel
        {
            get => LogLevel;
            set => LogLevel = value;
        }

        /// <summary>
        /// Exposes the class's own TraceLogger, so interface users write to the same log.
        /// </summary>
        TraceLogger ILanvenoAscomCamera.LogFile => LogFile;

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

        #region Supporting code for LanveNoCamera
        /// <summary>
        /// These explicit members forward to the same LogMessage and LogError, so messages from
        /// every interface end up in one log.
        /// </summary>
        void IAscomCameraDriver.LogMessage(string message, string funcName, LanvenoLogLevel level)
        {
            LogMessage(message, funcName, level);
        }


        void IAscomCameraDriver.LogError(string message, Exception ex, string funcName)
        {
            LogError(message, ex, funcName);
        }

        void IAscomCameraDriver.LogError(Exception ex, string funcName)
        {
            LogError(ex, funcName);
        }
        #endregion
        #region LANVENOProModel stuff

        /// <summary>
        /// One ReadTemperatures call with the Cooler type fills the ambient, base and sensor
        /// temperature fields together, then the duty cycle is stored in _coolerPower. The result
        /// codes go to CheckResult with empty message texts.
        /// </summary>
        private void UpdateTempSlow()
        {
            CheckResult(WrapperPro.ReadTemperatures(_dev, WrapperPro.TemperatureType.Cooler, out _ambientTemperature, out _baseTemperature, out _temperature), "", "");
            CheckResult(WrapperPro.GetCoolerDutyCycle(_dev, out _coolerPower), "", "");
        }

        /// <summary>
        /// Sends the cached _temperature without reading the device, so the value is only as fresh
        /// as the last UpdateTempSlow.
        /// </summary>
        private void UpdateTemp(ILanvenoCallback c)
        {
            c.SetTemperature(_temperature);
        }
        
        private void OnTemperatureChanged()
        {
            // The null-conditional invoke lets this run safely when nothing has subscribed.
            TemperatureChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateGps()
        {
            CheckGPS();
        }

        /// <summary>
        /// Asks the device how many sense modes it has, then fetches each one by index from 0 to
        /// count - 1. A count below 1 returns an empty array, and the per-mode loop is skipped.
        /// </summary>
        private SenseMode[] GetModeNames()
        {
            var retVal = Array.Empty<SenseMode>();
            // The message text is built after the call returns, so it shows the count just read.
            CheckResult(WrapperPro.GetModeCount(_dev, out var count), "count = " + count, "GetModeCount");
            if (count < 1)
            {
                return retVal;
            }
            retVal = new SenseMode[count];
            // One SENSEMODE value is reused as the out target for every index, and each SenseMode
            // is built from it right after its GetMode call.
            var fpSenseMode = default(SENSEMODE);
            for (uint i = 0; i < count; i++)
            {
                var r = WrapperPro.GetMode(_dev, i, out fpSenseMode);
                CheckResult(r, "mode = " + fpSenseMode.Name, "GetMode");
                retVal[i] = new SenseMode(fpSenseMode);
            }

            return retVal;
        }
        #endregion


        /// <summary>
        /// Holds dark and flat master data as float arrays, with L and H arrays for each, plus the
        /// temperature and exposure recorded for the darks and for the flats.
        /// </summary>
        private class BdfMasters
        {
            public float[] DarkL { get; set; }
            public float[] DarkH { get; set; }
            public float[] FlatL { get; set; }
            public float[] FlatH { get; set; }
            public double DarkTemperature { get; set; }
            public double DarkExposure { get; set; }
            public double FlatTemperature { get; set; }
            public double FlatExposure { get; set; }
        }

        /// <summary>
        /// Callback receiver tied to one Camera. The filter-wheel methods copy their argument onto
        /// the camera when it is set and then trace the call with the "FW:" prefix. Every member in
        /// the ILanvenoCallback region only traces that it is not implemented and changes no state.
        /// </summary>
        private class LanvenoProModel : ScsService, ILanvenoCallback
        {
            private readonly Camera _camera;

            public LanvenoProModel(Camera camera)
            {
                _camera = camera;
            }

            /// <summary>
            /// CallerMemberName fills in the calling method's name, so callers pass only args.
            /// </summary>
            private static void NotImplemented([System.Runtime.CompilerServices.CallerMemberName] string functionName = "", string args = "")
            {
                Trace.WriteLine("LanvenoProModel." + functionName + "(" + args + ") is not implemented");
            }

            private static void LogMessage([System.Runtime.CompilerServices.CallerMemberName] string functionName = "", string args = "")
            {
                Trace.WriteLine("FW: " + functionName + "(" + args + ")");
            }


            public void ConnectFilterWheel(bool connected)
            {
                if (_camera is not null)
                {
                    _camera.ConnectFilterWheel = connected;
                }
                LogMessage(args: connected.ToString());
            }


            /// <summary>
            /// Sets the same ConnectFilterWheel property as ConnectFilterWheel above, so whichever
            /// of the two calls arrives last decides its value.
            /// </summary>
            public void SetFilterWheelAvailable(bool available)
            {
                if (_camera is not null)
                {
                    _camera.ConnectFilterWheel = available;
                }
                LogMessage(args: available.ToString());
            }


            /// <summary>
            /// The names array is stored on the camera as given and logged as a comma-separated
            /// list.
            /// </summary>
            public void SetFilterWheelNames(string[] names)
            {
                if (_camera is not null)
                {
                    _camera.FilterWheelNames = names;
                }
                LogMessage(args: string.Join(",", names));
            }


            public void SetFilterWheelPos(int position)
            {
                if (_camera is not null)
                {
                    _camera.FilterWheelPos = position;
                }
                LogMessage(args: position.ToString());
            }

            #region ILanvenoCallback implementation

            /// <summary>
            /// The callbacks below only trace their name, plus the argument for a few of them. For
            /// example, SetTemperature does not store the temperature anywhere.
            /// </summary>
            public void SetDeviceType(FPRODEVICETYPE deviceType)
            {
                NotImplemented(args: string.Format("{0}", deviceType));
            }


            public void SetHasShutter(bool hasShutter)
            {
                NotImplemented(args: hasShutter.ToString());
            }


            public void SetTemperature(double temperature)
            {
                NotImplemented(args: string.Format("{0}", temperature));
            }


            public void ConnectCamera(bool connected)
            {
                NotImplemented();
            }


            public void SetAscomControlsShutter(bool flag)
            {
                NotImplemented();
            }


            public void SetShutterOpen(bool open)
            {
                NotImplemented();
            }


            public void SetRestrictGains(bool open)
            {
                NotImplemented();
            }


            public void SetModes(IEnumerable<string> modes)
            {
                NotImplemented();
            }


            public void SetMode(int index)
            {
                NotImplemented();
            }

            public void SetGainTable(GainTable tableType, IEnumerable<double> table)
            {
                NotImplemented();
            }


            public void SetGain(GainTable tableType, int index)
            {
                NotImplemented();
            }


            public void SetBlackLevel(uint blackLevel, FPROBLACKADJUSTCHAN channel)
            {
                NotImplemented();
            }


            public void SetBlackSun(uint blackSun, FPROBLACKADJUSTCHAN channel)
            {
                NotImplemented();
            }

            public void SetPassChannel(FinalDataType dataType)
            {
                NotImplemented();
            }


            public void SetMergeCoefficientsType(MergeCoefficientsType mergeType)
            {
                NotImplemented();
            }


            public void SetRootFolder(string folder)
            {
                NotImplemented();
            }


            public void SetFileNameBase(string fileName)
            {
                NotImplemented();
            }


            public void SetFrameExposureDelay(double value)
            {
                NotImplemented();
            }


            public void SetIsSaveAsBin(bool value)
            {
                NotImplemented();
            }


            public void SetIsSaveAsRaw(bool value)
            {
                NotImplemented();
            }


            public void SetIsSaveAsFits(bool value)
            {
                NotImplemented();
            }


            public void SetIsSaveFitsAsFloat(bool value)
            {
                NotImplemented();
            }


            public void SaveChannel(FinalDataType channel, bool value)
            {
                NotImplemented();
            }


            public void SetMergeThreshold(uint value)
            {
                NotImplemented();
            }


            public void SetScaleX16(bool value)
            {
                NotImplemented();
            }


            public void SetAsInt32(bool value)
            {
                NotImplemented();
            }


            public void SetEnableLED(bool value)
            {
                NotImplemented();
            }


            public void SetDoIntegrateFrames(bool value)
            {
                NotImplemented();
            }


            public void SetFramesToIntegrate(int value)
            {
                NotImplemented();
            }


            public void SetLightFramesCount(int value)
            {
                NotImplemented();
            }


            #endregion

        }

    }

}
