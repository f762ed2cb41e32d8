/*
 * A console test that opens Kepler camera 0 through LanvenoProCamera, captures three frames and
 * saves each as raw bytes plus two 16-bit planes. Main calls only LanvenoProCameraClassTest1.
 * RawTest1 and the helpers under Methods call WrapperPro directly and share state through static
 * fields: GetDevices fills _devicesInfo, Open sets _dev, and the capability, mode and gain queries
 * all pass _dev before Close releases it. CheckResult prints each SDK result and throws on a
 * negative one, so each query step stops at its first failure.
 */
namespace Kepler.Test.ConsoleApplication
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using ElvoLor;

    internal class Program
    {
        #region Fields

        /// <summary>
        /// Filled by GetCapabilities from the open _dev and read only to log its fields.
        /// </summary>
        private static CAMERACAP _caps;

        /// <summary>
        /// Device handle set by WrapperPro.Open in RawTest1; every raw query passes it, and a value
        /// of zero or less is treated as no camera.
        /// </summary>
        private static int _dev;

        /// <summary>
        /// Filled by GetDevices; RawTest1 opens only the first entry.
        /// </summary>
        private static FPRODEVICEINFO[] _devicesInfo;

        private static FPRODEVICEINFO _deviceInfo;

        /// <summary>
        /// Set by the parameterless GetGainTable and used only in its log text.
        /// </summary>
        private static uint _ldrGainIndex;
        private static uint _hdrGainIndex;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Any exception from the test is caught and printed, so the console still waits for a key
        /// before exiting.
        /// </summary>
        public static void Main(string[] args)
        {
            var isx64 = Environment.Is64BitProcess;

            Console.WriteLine(String.Format("Program = {0}-bit", isx64 ? 64 : 32));
            
            /* --- TESTS --- */
            try
            {
                LanvenoProCameraClassTest1();
             }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            Console.WriteLine("Press any key...");
            Console.ReadKey();
        }

        // IMPLEMENTATION OF LanvenoProCamera class test
        private static void LanvenoProCameraClassTest1()
        {
            Console.WriteLine(" --- LanvenoProCamera class TEST 1 ----");

            Console.WriteLine("Kepler camera id = 0");
            // Camera id 0 is the only device this test opens.
            var camera = new LanvenoProCamera(0);

            // OPEN
            Console.WriteLine("Open()");
            var res = camera.Open(true);
            Console.WriteLine(String.Format("Result = {0}", res));

            // CHECK CAMERA
            Console.WriteLine(String.Format("  Handle = {0}", camera.Handle));
            Console.WriteLine("  Name = " + camera.DeviceName);
            Console.WriteLine("  Modes = " + String.Join(", ", camera.Modes.Select(x => x.Name)));
            Console.WriteLine(String.Format("  WIDTH = {0}", camera.WIDTH));
            Console.WriteLine(String.Format("  HEIGHT = {0}", camera.HEIGHT));

            // The same value serves as the exposure time and as the sleep in the capture loop, so
            // each frame is read only after at least one exposure period.
            var expTime = 100; // in millisec
            // SET EXP TIME
            camera.ExposureTime = expTime;

            // PREPARE PATH
            var folderFrames = "C:\\TEMP\\";

            // CREATE FOLDER
            if (!Directory.Exists(folderFrames))
            {
                Directory.CreateDirectory(folderFrames);
            }

            // OPEN SLIT
            camera.ControlShutter(true);

            // CREATE BUFFER
            var buffer = camera.CreateBuffer();

            // BURST 3 FRAMES
            for (var i = 0; i < 3; i++)
            {
                // The console numbers frames from 1, while file names use the loop index from 0,
                // for example frame-0.raw.
                Console.WriteLine(String.Format("Frame {0}", i + 1));

                // START CAPTURE
                camera.CaptureStart(1);

                // WAIT
                Thread.Sleep(expTime);

                // GET FRAME TO MEMORY
                camera.GetVideoFrame(buffer);

                // STOP CAPTURE
                camera.CaptureStop();

                // UNPACK
                camera.UnpackFrame(buffer); 
                
                // SAVE RAW, LDR AND HDR
                File.WriteAllBytes(Path.Combine(folderFrames, String.Format("frame-{0}.raw", i)), buffer.Data);
                // These go through the local WriteAllBytes helper, which writes width × height
                // 16-bit samples rather than a byte array.
                WriteAllBytes(Path.Combine(folderFrames, String.Format("frame-{0}.ldr", i)), buffer.Image1D, camera.WIDTH, camera.HEIGHT);
                WriteAllBytes(Path.Combine(folderFrames, String.Format("frame-{0}.hdr", i)), buffer.Hdr, camera.WIDTH, camera.HEIGHT);
            }

            // CLOSE SLIT
            camera.ControlShutter(false);

            // CLOSE
            Console.WriteLine("Close()");
            // The shutter is closed before Close, in reverse order of opening.
            res = camera.Close();
            Console.WriteLine(String.Format("Result = {0}", res));
        }

        /// <summary>
        /// Writes the ushort samples row by row through a byte array of width × 2 bytes, with each
        /// sample stored through a ushort pointer in the machine's byte order. For example, width 4
        /// and height 2 give an 8-byte row buffer, kdx runs from 0 to 7, and the file receives 16
        /// bytes.
        /// </summary>
        private static unsafe void WriteAllBytes(string path, ushort[] data, uint width, uint height)
        {
            // Errors are printed and not rethrown, so a failed write does not end the capture
            // loop.
            try
            {
                using (var writer = new BinaryWriter(File.Open(path, FileMode.OpenOrCreate)))
                {
                    var bytes = new byte[width * 2];
                    // fixed pins the row array so that the ushort pointer stays valid while the
                    // array is filled and written.
                    fixed (byte* fixedBytes = bytes)
                    {
                        var ptr = (ushort*)fixedBytes;

                        // kdx is not reset per row, so it equals row × width + column, and data
                        // must hold at least width × height samples.
                        var kdx = 0;
                        for (uint jdx = 0; jdx < height; jdx++)
                        {
                            for (uint idx = 0; idx < width; idx++)
                            {
                                *(ptr + idx) = data[kdx];
                                kdx++;
                            }
                            writer.Write(bytes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        // IMPLEMENTATION OF RAW SDK CALLS
        private static void RawTest1()
        {
            // Runs in order: list devices, open the first, query capabilities, modes and gains,
            // then close.
            Console.WriteLine(" --- TEST 1 ----");

            GetDevices();

            if (_devicesInfo.Length < 1)
            {
                Console.WriteLine("No Kepler connected...");
                Console.ReadKey();
                return;
            }

            _deviceInfo = _devicesInfo[0];
            // Open takes the device info by ref and returns the handle in _dev; either a negative
            // result or a non-positive handle counts as failure.
            var result = WrapperPro.Open(out _dev, ref _deviceInfo);
            if (result < 0 || _dev <= 0)
            {
                Console.WriteLine("No Kepler connected...");
                return;
            }

            // Each query has its own try, so one failing query does not skip the others, and Close
            // below is still reached.
            try
            {
                GetCapabilities();
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetCaps() exception: " + ex.Message);
            }

            try
            {
                GetModes();
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetModes() exception: " + ex.Message);
            }

            try
            {
                GetGainTable();
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetGainTable() exception: " + ex.Message);
            }

            WrapperPro.Close(_dev);
        }

        /// <summary>
        /// Prints the message with the result when the message is not blank, then throws with the
        /// message as text if the result is negative. For example, -1 with GetCameraList prints
        /// "GetCameraList, result = -1" and then throws.
        /// </summary>
        private static void CheckResult(int result, string message = "")
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                Console.WriteLine(String.Format("{0}, result = {1}", message, result));
            }
            if (result < 0)
            {
                throw new Exception(message);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Failures propagate from here, because RawTest1 does not wrap this call in a try.
        /// </summary>
        private static void GetDevices()
        {
            // GET LIST
            var res = WrapperPro.GetCameraList(out _devicesInfo);
            CheckResult(res, "GetCameraList");
        }

        private static void GetCapabilities()
        {
            var result = WrapperPro.GetCaps(_dev, out _caps);
            CheckResult(result, "GetCapabilities");

            LogMessage("GetCapabilities", "DeviceType = " + _caps.DeviceType);
            LogMessage("GetCapabilities", "MetaDataSize = " + _caps.MetaDataSize);
            LogMessage("GetCapabilities", "LDRGain = " + _caps.LowGain);
            LogMessage("GetCapabilities", "HDRGain = " + _caps.HighGain);
            LogMessage("GetCapabilities", "GlobalGain = " + _caps.GlobalGain);
            LogMessage("GetCapabilities", "MaxPixelImageWidth = " + _caps.MaxPixelImageWidth);
            LogMessage("GetCapabilities", "MaxPixelImageHeight = " + _caps.MaxPixelImageHeight);
        }

        private static void GetModes()
        {
            Console.WriteLine("GetModes() entering...");

            try
            {
                uint count;
                var result = WrapperPro.GetModeCount(_dev, out count);
                // The message is formatted before the check, so count is printed even when the
                // call failed.
                CheckResult(result, String.Format("GetModeCount: count = {0}", count));
                Console.WriteLine(String.Format("GetModes count: {0}", count));

                if (count < 1)
                {
                    // Returning inside the try skips the "exiting" line below.
                    return;
                }

                SENSEMODE mode = default(SENSEMODE);
                for (uint idx = 0; idx < count; idx++)
                {
                    result = WrapperPro.GetMode(_dev, idx, out mode);
                    // A failing mode throws out of the loop, so the remaining modes are not
                    // listed.
                    CheckResult(result, "GetMode: mode = " + mode.Name);
                    Console.WriteLine(String.Format("GetModes mode: '{0}', {1}", mode.Name, mode.Index));
                }
 
            }
            catch (Exception ex)
            {
                // Because exceptions are caught here, the catch around GetModes in RawTest1 does
                // not see them.
                Console.WriteLine("GetModes() exception: " + ex.Message);
            }

            Console.WriteLine("GetModes() exiting...");
        }

        private static void GetGainTable()
        {
            Console.WriteLine("GetGainTable() entering...");

            try
            {
                // The LDR and HDR indexes are stored in static fields; the per-table overload
                // below queries them again.
                var result = WrapperPro.GetGainIndex(_dev, GainTable.LDR, out _ldrGainIndex);
                CheckResult(result, String.Format("GetGainIndex, # = {0}", _ldrGainIndex));

                result = WrapperPro.GetGainIndex(_dev, GainTable.HDR, out _hdrGainIndex);
                CheckResult(result, String.Format("GetGainIndex, # = {0}", _hdrGainIndex));

                // The returned lists are discarded, so these calls only log.
                GetGainTable(_dev, GainTable.LDR);
                GetGainTable(_dev, GainTable.HDR);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetGainTable() exception: " + ex.Message);
            }

            Console.WriteLine("GetGainTable() exiting...");
        }

        /// <summary>
        /// Returns the gains gathered before any failure, which is an empty list if the first call
        /// fails.
        /// </summary>
        private static List<SensorGain> GetGainTable(int dev, GainTable table)
        {
            var gains = new List<SensorGain>();
            try
            {
                // GET GAIN INDEX
                uint index;
                var result = WrapperPro.GetGainIndex(dev, table, out index);
                CheckResult(result, String.Format("GetGainIndex: {0}, # = {1}", table, index));

                // GET GAIN TABLE
                GainValue[] gainValues;
                result = WrapperPro.GetGainTable(dev, table, out gainValues);
                CheckResult(result, String.Format("GetGainTable: {0}, size = {1}", table, gainValues.Length));

                // Entries are read as pairs: element i supplies Value and element i + 1 supplies
                // DeviceIndex. Four entries give two gains, from [0]/[1] and [2]/[3]. With an odd
                // length, the last i + 1 is out of range, and the catch returns the gains
                // collected so far.
                for (var i = 0; i < gainValues.Length; i += 2)
                {
                    gains.Add(new SensorGain((int)gainValues[i + 1].DeviceIndex, gainValues[i].Value));
                }
                // Each GainValue is joined through its ToString.
                LogMessage("GainTable", String.Format("{0}, size = {1}, items = ({2})", table, gainValues.Length,
                                                      string.Join(", ", gainValues)));
            }
            catch (Exception ex)
            {
                LogMessage("GetGainTable", String.Format("{0}, exception: '{1}'", table, ex.Message));
            }
            return gains;
        }

        /// <summary>
        /// Prefixes each line with a tag, separated by one space.
        /// </summary>
        private static void LogMessage(string str1, string str2)
        {
            Console.WriteLine(str1 + " " + str2);
        }

        #endregion
    }
}
