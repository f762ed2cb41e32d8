/*
 * Acquires camera frames, stacks and calibrates them, then saves them and hands them to the image
 * array. AcquireAndStackFrames waits for each sub-exposure, reads the raw bytes into _buffer and
 * parses their metadata into _currentMetadata. It then unpacks the frame into low and high gain
 * planes and adds them into _lowGainBuffer and _highGainBuffer, applying bias-dark-flat correction
 * first when enabled. DownloadStackedFrame writes the requested files from those sums and copies
 * one sum into FinalImageArray. The save, correction and copy code all share the read window
 * fields (_cameraStartX/Y, _cameraNumX/Y, _ccdWidth, _binX). Master calibration frames are cached
 * in fields keyed by their file path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Windows.Forms;
using ASCOM.DeviceInterface;
using ASCOM.LANVENO.Kepler.UI.ViewModels;
using FitsUtilities;
using ElvoLor;
using LANVENO.Server.Contracts;
using Newtonsoft.Json;
using Environment = System.Environment;
 
namespace ASCOM.LANVENO.Kepler
{
    public partial class Camera : InternalServerDriverBase<ILanvenoCallback>, ICameraV2, ILanvenoProProfile, ILanvenoProAscomCamera, ILanvenoAscomCamera, IAscomCameraDriver, IAscomDriver, IDisposable
    {
        /// <summary>
        /// Parses the metadata block at the head of _buffer, so it must run after a frame has been
        /// read into _buffer. The save code reads _currentMetadata later.
        /// </summary>
        private void CreateMetaData(bool setLastExposureStartTime = true)
        {
            var metaData = new LanvenoProFrameMetadata(DeviceType, _buffer)
            {
                PixelSizeX = (float) PixelSizeX,
                PixelSizeY = (float) PixelSizeY,
                FrameMergeType = (int) FramePassChannel
            };
            // SaveLdrHdr and SaveMerged change FrameMergeType on this shared object before each
            // FITS write, so the value seen afterwards is the last one written.
            _currentMetadata = metaData;

            // AcquireAndStackFrames passes true only for the first sub-frame, so a stack's start
            // time is the first frame's capture time.
            if (!setLastExposureStartTime) return;
            // Millisecond precision is enough here because the format below drops the fraction.
            // The full nanosecond count is then appended as nine zero-padded digits, so 5000 ns
            // gives a fraction of .000005000 followed by Z.
            var dateTime = new DateTime(metaData.CaptureYear, metaData.CaptureMonth, metaData.CaptureDay, metaData.CaptureHour, metaData.CaptureMinute,
                metaData.CaptureSecond, metaData.CaptureNanoseconds / 1000000);
            var captureTimeString = dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
            _lastExposureStartTime = $"{captureTimeString}.{metaData.CaptureNanoseconds:D9}Z";
        }

        /// <summary>
        /// Marks each pixel with 1 when it is below the overflow level and 0 when it reaches it.
        /// With overflow 65000, a value of 64999 gives 1 and 65000 gives 0. _overflowMask must be
        /// at least as long as buffer, or indexing throws.
        /// </summary>
        private void GetOverflowMask(float[] buffer, uint overflow)
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                _overflowMask[i] = (byte) (buffer[i] < overflow ? 0x01 : 0x00);
            }
        }

        /// <summary>
        /// Returns false as soon as a wait, a read or a metadata check fails. Frames already summed
        /// stay in the gain buffers. Summing goes into _lowGainBuffer, plus _highGainBuffer only in
        /// HDR modes.
        /// </summary>
        private bool AcquireAndStackFrames(int numFrames, uint binWidth, uint binHeight)
        {
            CheckBuffers(binWidth * binHeight);
            var outputLowGainBuffer = new float[binWidth * binHeight];
            var outputHighGainBuffer = new float[binWidth * binHeight];

            // Each sub-frame gets an equal share of the exposure. For example, 10 s over 4 frames
            // gives 2.5 s each.
            var singleFrameExposureSec = _exposureDurationSec / numFrames;

            var sw = Stopwatch.StartNew();

            // WaitForFrame gets the cumulative time since the start. For the third of those 2.5 s
            // frames it waits up to 7.5 s, not another 2.5 s.
            for (var i = 0; i < numFrames; i++)
            {
                //perform wait for single frame to continue the polling later using native methods if possible
                if (!WaitForFrame((i + 1) * singleFrameExposureSec))
                {
                    return false;
                }

                // t0 to t4 split each frame's cost into read, metadata, unpack and sum times for
                // the log line below.
                var t0 = sw.ElapsedMilliseconds;
                // res is the number of bytes delivered into _buffer. Zero is treated as a failed
                // read.
                var res = WrapperPro.GetVideoFrame(_dev, _buffer, _lastKnownBufferSize, 0);
                if (res == 0)
                {
                    LogError($"Stack Frame {i} of {numFrames.ToString()} failed with res={res.ToString()}");
                    return false;
                }

                // Only a completely filled buffer is accepted. A short frame would leave stale
                // bytes from the previous frame in _buffer.
                if (_buffer.Length != res)
                {
                    LogError($"Stack Frame {i} of {numFrames.ToString()} failed with res!={_buffer.Length.ToString()}");
                    return false;
                }

                var t1 = sw.ElapsedMilliseconds;
                // Metadata is rebuilt for every frame, so the saved FITS metadata describes the
                // last frame of the stack. The start time, however, comes from the first frame.
                CreateMetaData(i == 0);
                if (!_currentMetadata.IsValid)
                {
                    // Logs the raw header bytes as hex for diagnosis before the stack is
                    // abandoned.
                    var data = string.Join(@", ", _buffer.Take(_currentMetadata.MetadataLength).Select(x => x.ToString(@"X2")));
                    LogError("Invalid metadata: " + data);
                    return false;
                }

                var t2 = sw.ElapsedMilliseconds;
                // No sensor here uses overscan rows. Only GSENSE2020 has dummy rows, taken from
                // the pre/post dummy pixel fields. Any other device type throws rather than
                // returning false, so the exception reaches the caller.
                var overscanHeight = 0;
                var preDummyRows = 0;
                var postDummyRows = 0;
                switch (DeviceType)
                {
                    case FPRODEVICETYPE.GSENSE400:
                    case FPRODEVICETYPE.GSENSE4040:
                        break;

                    case FPRODEVICETYPE.GSENSE2020:
                        preDummyRows = _preDummyPixels;
                        postDummyRows = _postDummyPixels;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Skips the MetaDataSize header and splits the packed pixels into the two per-gain
                // float planes. The high gain plane is only used further when IsHDR is true.
                WrapperPro.UnpackVideoFrame(MetaDataSize, _buffer, outputLowGainBuffer, outputHighGainBuffer, binWidth, binHeight, IsHDR,
                    (uint) overscanHeight, (uint) preDummyRows, (uint) postDummyRows);
                var t3 = sw.ElapsedMilliseconds;

                if (DoBiasDarkCorrection)
                {
                    // Correction runs per sub-frame with the sub-frame exposure, so the master
                    // dark is chosen to match 2.5 s rather than the 10 s total.
                    ApplyBdfCorrection(outputLowGainBuffer, singleFrameExposureSec, true);
                    ApplyBdfCorrection(outputHighGainBuffer, singleFrameExposureSec, false);
                }

                // The Math.Min bound means that if the buffer sizes differ, only the common prefix
                // is summed and no index error occurs.
                for (var ind = 0; ind < Math.Min(outputLowGainBuffer.Length, _lowGainBuffer.Length); ind++)
                    _lowGainBuffer[ind] += outputLowGainBuffer[ind];

                if (IsHDR)
                    for (var ind = 0; ind < Math.Min(outputHighGainBuffer.Length, _highGainBuffer.Length); ind++)
                        _highGainBuffer[ind] += outputHighGainBuffer[ind];

                var t4 = sw.ElapsedMilliseconds;

                LogMessage($"GetVideoFrame={t1 - t0}, metadata={t2 - t1}, unpack={t3 - t2}, sum={t4 - t3}");
            }

            return true;
        }

        /// <summary>
        /// Writes the files first and then fills FinalImageArray. Passing HDR makes any merged file
        /// come from the high gain sum. It always reports success; write errors are only logged.
        /// </summary>
        private bool DownloadStackedFrame()
        {
            SaveLdrHdr(out var folder, out var fileName);
            SaveMerged(folder, fileName, FinalDataType.HDR);

            // In an HDR mode Merged and HDR deliver the high gain sum; every other channel, and
            // every channel of an LDR mode, delivers the low gain sum.
            var finalGain = _lowGainBuffer;
            if (IsHDR && FramePassChannel is FinalDataType.Merged or FinalDataType.HDR)
            {
                finalGain = _highGainBuffer;
                LogMessage("Copy HGC sum frame data");
            }
            else
            {
                LogMessage("Copy LGC sum frame data");
            }
            
            // CopyFrameData does not apply the x16 scaling that CopyFinalFrame adds.
            CopyFrameData(finalGain, FinalImageArray);
            return true;
        }

        /// <summary>
        /// Copies a ushort frame into result[x, y]. The size comes from the inclusive metadata
        /// bounds, so columns 0 to 1023 give a width of 1024.
        /// </summary>
        private void CopyCobaltImageData(ushort[] temp, int bufferW, int bufferH, int[,] result, LanvenoProFrameMetadata frameMetaData, LanvenoRect requiredRect)
        {

            var preDummyRows = frameMetaData.PreDummyRows;

            var frameWidth = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            var frameHeight = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;

            switch (DeviceType)
            {
                case FPRODEVICETYPE.DC230_42:
                case FPRODEVICETYPE.DC230_84:
                case FPRODEVICETYPE.DC4320:
                    // For these models the copy is limited to the requested rectangle in binned
                    // pixels. A W of 2000 at bin 2 limits the width to 1000.
                    var newCameraW = (int) (requiredRect.W / _binX); //cam settings
                    var newCameraH = (int) (requiredRect.H / _binY);
                    if (frameWidth > newCameraW)
                        frameWidth = newCameraW;
                    if (frameHeight > newCameraH)
                        frameHeight = newCameraH;
                    break;
            }

            LogMessage($"preDummyRows={preDummyRows}, frameWidth={frameWidth}, frameHeight={frameHeight}, bufferW={bufferW}, bufferH={bufferH}");

            var x = 0;
            var y = 0;

            // An out-of-range index stops the copy and is only logged. result is left partly
            // filled, and x and y in the log show where it stopped.
            try
            {
                for (y = 0; y < frameHeight; y++)
                {
                    // Rows are read at the full buffer width, which holds no dummy rows, so the
                    // buffer stride can be wider than the copied width.
                    var pos = y * bufferW;
                    for (x = 0; x < frameWidth; x++)
                        result[x, y] = temp[pos++];
                }
            }
            catch (Exception e)
            {
                LogMessage($"EXCEPTION: x={x}, y={y}, preDummyRows={preDummyRows}, frameWidth={frameWidth}, frameHeight={frameHeight}, ex={e.Message}");
            }
        }

        /// <summary>
        /// Builds names like M31_2.5s_2x2_t=-10 from a save name of M31, a 2.5 s exposure, 2x2
        /// binning and -10.04 degrees, adding _ and the filter wheel name when one is set. The
        /// numbers use the current culture's decimal separator. Unless IsFileNameExact is set, a
        /// time suffix is added, such as _213005_7; the millisecond part is not padded.
        /// </summary>
        internal string GetFileSaveName()
        {
            var now = DateTime.Now;
            var wheelName = string.IsNullOrWhiteSpace(FilterWheelName) ? "" : $"_{FilterWheelName}";
            var saveName = $"{FileSaveName}_{_exposureDurationSec:0.###}s_{_binX}x{_binY}_t={_temperature:0.#}{wheelName}";
            return IsFileNameExact ? saveName : saveName + $@"_{now:HHmmss}_{now.Millisecond}";
        }

        private void SaveLdrHdr(out string folder, out string fileName)
        {
            // In non-exact mode each day's files go into a yyyy-MM-dd subfolder of FileSaveFolder.
            folder = IsFileNameExact
                ? FileSaveFolder
                : Path.Combine(FileSaveFolder, DateTime.Today.ToString(@"yyyy-MM-dd"));
            // Cleared first so that if name building throws, both the out value and LastFileName
            // are empty rather than stale.
            fileName = LastFileName = string.Empty;
            try
            {
                fileName = LastFileName = GetFileSaveName();
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                LogError(nameof(Directory.CreateDirectory), e);
                // Answering No returns with folder and fileName already set, so the caller's
                // SaveMerged still tries to write. Yes carries on to the writes below.
                var res = MessageBox.Show(@"Save folder problem: " + e.Message, @"SAVE FOLDER ERROR!", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                if (res == DialogResult.No)
                    return;
            }

            if (IsSaveAsRaw || IsSaveLdr || IsSaveAsBin || IsSaveAsFits)
                LogMessage($"'{fileName}'");
            try
            {
                // The raw file is the whole last read buffer, metadata header included, not the
                // stacked sum.
                if (IsSaveAsRaw)
                    SaveAsRaw(Path.Combine(folder, fileName + @".raw"), _buffer);

                // For Cobalt devices only the raw file is written here.
                if (!IsCobalt)
                {
                    if (IsSaveLdr)
                    {
                        if (IsSaveAsBin)
                            SaveAsBinary(Path.Combine(folder, fileName + @"-low.bin"), _lowGainBuffer, DoBiasDarkCorrection);
                        if (IsSaveAsFits)
                        {
                            // FrameMergeType tags the FITS header with the channel being written:
                            // 0 for low gain, 1 for high gain, 2 for merged.
                            _currentMetadata.FrameMergeType = 0;
                            SaveAsFits(Path.Combine(folder, fileName + @"-low.fits"), _lowGainBuffer, GetGainValue(GainTable.LDR));
                        }
                    }

                    // High gain files need both the user setting and an HDR mode, because
                    // _highGainBuffer is only summed in HDR.
                    if (IsSaveHdr && IsHDR)
                    {
                        if (IsSaveAsBin)
                            SaveAsBinary(Path.Combine(folder, fileName + @"-high.bin"), _highGainBuffer, DoBiasDarkCorrection);
                        if (IsSaveAsFits)
                        {
                            _currentMetadata.FrameMergeType = 1;
                            SaveAsFits(Path.Combine(folder, fileName + @"-high.fits"), _highGainBuffer, GetGainValue(GainTable.HDR));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogError(@"File Write", e);
            }
        }

        /// <summary>
        /// The LDR channel selects the low gain sum and any other channel selects the high gain
        /// sum. Merged FITS files are written with a gain of 0.0.
        /// </summary>
        private void SaveMerged(string folder, string fileName, FinalDataType channel = FinalDataType.LDR)
        {
            if (!IsSaveMerged)
                return;

            LogMessage($"'{fileName}'");

            var source = channel == FinalDataType.LDR ? _lowGainBuffer : _highGainBuffer;
            // Prelude.Try receives the method name and "File Write" as context for this write.
            Prelude.Try(() =>
            {
                if (IsSaveAsBin)
                    SaveAsBinary(Path.Combine(folder, fileName + @"-merged.bin"), source, DoBiasDarkCorrection);
                if (IsSaveAsFits)
                {
                    _currentMetadata.FrameMergeType = 2;
                    SaveAsFits(Path.Combine(folder, fileName + @"-merged.fits"), source, 0.0);
                }
            }, nameof(SaveMerged), @"File Write");
        }

        private void SaveAsFits(string filePath, float[] image, double gain)
        {
            // Each written row is a slice of a full binned-width row: the row stride is _ccdWidth
            // / _binX, and the slice starts at _cameraStartX. With a width of 4096 and bin 2, row
            // y starts at y * 2048 + _cameraStartX. Rows are taken from row 0 of image.
            if (IsSaveFitsAsFloat) //if was in float
            {
                // As below, only the sub-frame of the full binned width rows is written.
                var subFrame = new float[_cameraNumX * _cameraNumY];
                for (uint y = 0; y < _cameraNumY; y++)
                    Array.Copy(image, y * (_ccdWidth / (uint) _binX) + _cameraStartX, subFrame, y * _cameraNumX, _cameraNumX);
                FitsUtils.Write(filePath, subFrame, (int) _cameraNumX, (int) _cameraNumY, _currentMetadata, gain, _exposureStartTime, FilterWheelName, GetType().Assembly.GetName().Version.ToString(),
                    GetSpeed());
            }
            else //save as 16 bit?
            {
                // 32768 is the usual FITS zero offset for storing unsigned 16-bit data as signed
                // values. The same offset is passed to the writer.
                const int offset = 1 << 15;

                var w = (long) _ccdWidth / _binX;
                var arr16 = new ushort[_cameraNumY * _cameraNumX];
                for (long yIndex = 0; yIndex < _cameraNumY; yIndex++)
                {
                    uint xTemp = 0;
                    var index = _cameraStartX;
                    while (xTemp < _cameraNumX)
                    {
                        // Values are clamped to 0 to 65535 and truncated. Then 32768 is added and
                        // the result is masked to 16 bits, so 0 is stored as 32768 and 40000 as
                        // 7232 (72768 & 0xFFFF).
                        var temp = image[index + yIndex * w];
                        if (temp < 0) temp = 0;
                        if (temp > ushort.MaxValue) temp = ushort.MaxValue;

                        arr16[xTemp + yIndex * _cameraNumX] = (ushort) (((int) temp + offset) & ushort.MaxValue);
                        xTemp++;
                        index++;
                    }
                }

                FitsUtils.Write(filePath, arr16, (int) _cameraNumX, (int) _cameraNumY, _currentMetadata, gain, _exposureStartTime, FilterWheelName,
                    GetType().Assembly.GetName().Version.ToString(), GetSpeed(), offset);
            }
        }

        /// <summary>
        /// Writes a headerless file of _cameraNumY rows of _cameraNumX values, cut from full
        /// binned-width rows exactly as SaveAsFits does. FileMode.Create replaces any existing
        /// file. Callers pass DoBiasDarkCorrection as saveAsFloat, so corrected data keeps its
        /// fractions and uncorrected data is written as ushort.
        /// </summary>
        internal unsafe void SaveAsBinary(string filePath, float[] image, bool saveAsFloat)
        {
            using (var bw = new BinaryWriter(File.Open(filePath, FileMode.Create)))
            {
                var w = (int) (_ccdWidth / _binX);
                if (saveAsFloat)
                {
                    var line = new byte[_cameraNumX * sizeof(float)];
                    var start = (int) _cameraStartX;
                    for (long yIndex = 0; yIndex < _cameraNumY; yIndex++)
                    {
                        // BlockCopy copies the float bytes in the machine's native byte order.
                        Buffer.BlockCopy(image, start * sizeof(float), line, 0, line.Length);
                        bw.Write(line);
                        start += w;
                    }
                }
                else
                {
                    var values = new byte[_cameraNumX * sizeof(ushort)];
                    // One row-sized byte array is pinned and filled through a ushort pointer. It
                    // is reused for every row and written after each row is complete.
                    fixed (byte* pv = values)
                    {
                        var ptr = (ushort*) pv;
                        for (long yIndex = 0; yIndex < _cameraNumY; yIndex++)
                        {
                            uint xIndex = 0;
                            var index = _cameraStartX;
                            while (xIndex < _cameraNumX)
                            {
                                // The float is clamped to the ushort range before the cast.
                                var temp = image[index + yIndex * w];
                                if (temp < 0) temp = 0;
                                if (temp > ushort.MaxValue) temp = ushort.MaxValue;
                                ptr[xIndex] = (ushort) temp;
                                xIndex++;
                                index++;
                            }

                            bw.Write(values);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SaveAsBinary, it writes every column of the full binned-width rows starting at
        /// column 0. Only the row count follows the read window.
        /// </summary>
        private void SaveFloatAsBinary(string filePath, float[] image)
        {
            using (var bw = new BinaryWriter(File.Open(filePath, FileMode.Create)))
            {
                var w = (int) (_ccdWidth / _binX);
                var line = new byte[w * sizeof(float)];
                var start = 0;
                for (long yIndex = 0; yIndex < _cameraNumY; yIndex++)
                {
                    Buffer.BlockCopy(image, start * sizeof(float), line, 0, line.Length);
                    bw.Write(line);
                    start += w;
                }
            }
        }

        /// <summary>
        /// Returns "UNKNOWN" until _deviceInfo has a value, otherwise the string form of its
        /// USBSpeed. The result is written into FITS files.
        /// </summary>
        internal string GetSpeed()
        {
            if (_deviceInfo == null)
                return "UNKNOWN";
            var speed = _deviceInfo.Value.USBSpeed;
            return speed.ToString();
        }

        private static void SaveAsRaw(string filePath, byte[] image)
        {
            File.WriteAllBytes(filePath, image);
        }

        /// <summary>
        /// Corrects raw in place. It returns false when master lookup throws or yields null, and
        /// true otherwise, even if Prelude.Try catches an error during the loops. The masters are
        /// looked up with the BinX property.
        /// </summary>
        private bool ApplyBdfCorrection(float[] raw, double exposure, bool isLow)
        {
            BdfMasters masters;
            try
            {
                masters = CheckMasters(BinX, exposure);
            }
            catch (Exception e)
            {
                LogError(e);
                return false;
            }

            if (masters == null) //no darks no flats
                return false;

            var masterDark = isLow ? masters.DarkL : masters.DarkH;
            var masterFlat = isLow ? masters.FlatL : masters.FlatH;

            // scale and invExp stay at 1.0, so the formulas below reduce to raw - dark, raw *
            // flat, and (raw - dark) * flat, each plus the pedestal.
            const double scale = 1.0;
            var pedestal = DarkPedestal;
            var invExp = 1.0;

            LogMessage($"DARK-FLAT correction on {(isLow ? @"LG" : @"HG")} channel:");
            LogMessage($"    DARK exp={masters.DarkExposure:0.###}s, t={masters.DarkTemperature:0.0}C");
            LogMessage($"    FLAT exp={masters.FlatExposure:0.###}s, t={masters.FlatTemperature:0.0}C");

            Prelude.Try(() =>
            {
                var w = (long) _ccdWidth / _binX;
                if (masterDark == null && masterFlat == null)
                {
                    // With no masters, only the pedestal is added. It is added to the whole
                    // buffer, not just the read window, and a zero pedestal skips the loop.
                    if (Math.Abs(pedestal) > 0)
                        for (var i = 0; i < raw.Length; i++) //just add pedestal
                            raw[i] += pedestal;
                }
                else if (masterDark == null) //flat only
                {
                    for (long y = 0; y < _cameraNumY; y++)
                    {
                        // Masters are full-frame, so their index includes _cameraStartY. The raw
                        // index starts its rows at row 0. With w 2048, start 50,100 and y 0, the
                        // master index is 204850 and the raw index is 50.
                        var idl = (_cameraStartY + y) * w + _cameraStartX;
                        var idr = y * w + _cameraStartX;
                        for (uint x = 0; x < _cameraNumX; x++)
                        {
                            raw[idr] = (float)(invExp * raw[idr] * masterFlat[idl] + pedestal); 
                            idr++;
                            idl++;
                        }
                    }
                }
                else if (masterFlat == null) //dark only
                {
                    for (long y = 0; y < _cameraNumY; y++)
                    {
                        var id = (_cameraStartY + y) * w + _cameraStartX;
                        var ids = y * w + _cameraStartX;
                        for (uint x = 0; x < _cameraNumX; x++)
                        {
                            raw[ids] = (float) (invExp * (raw[ids] - scale * masterDark[id]) + pedestal); 
                            ids++;
                            id++;
                        }
                    }
                }
                else //all
                {
                    for (long y = 0; y < _cameraNumY; y++)
                    {
                        var id = (_cameraStartY + y) * w + _cameraStartX;
                        var ids = y * w + _cameraStartX;
                        for (uint x = 0; x < _cameraNumX; x++)
                        {
                            raw[ids] = (float) (invExp * (raw[ids] - scale * masterDark[id]) * masterFlat[id] + pedestal); 
                            ids++;
                            id++;
                        }
                    } 
                }
            }, nameof(ApplyBdfCorrection), "", null, null, true, true);
            return true;
        }

        /// <summary>
        /// Only entries matching the current binning, mode and both gain indices, and having both
        /// master paths, are considered. It never returns null. A result with every master null
        /// leads ApplyBdfCorrection to add only the pedestal.
        /// </summary>
        private BdfMasters CheckMasters(int binning, double exposure)
        {
            var mode = _modeIndex;
            var lGain = _lowGainIndex; 
            var hGain = _highGainIndex;

            var masters = BdfMasterFiles.Where(x => x.Binning == binning && x.ModeIndex == mode && x.LowGainIndex == lGain && x.HighGainIndex == hGain &&
                                                    !string.IsNullOrWhiteSpace(x.MasterLow) && !string.IsNullOrWhiteSpace(x.MasterHigh)).ToArray();
            var res = new BdfMasters();
            if (masters.Length < 1)
            {
                LogMessage($"No MASTER FRAMES found for bin={binning}, mode={mode}, LG={lGain}, HG={hGain}");
                return res; //all nulls
            }

            // Picks the dark whose exposure is nearest the light's. For darks of 1, 5 and 10 s and
            // a 4 s light, 5 s wins. On a tie, the earlier list entry wins. The same entry
            // supplies both the low and high gain files.
            var masterDarkLowGainFile = masters.Where(x => x.BiasDarkFlat == BiasDarkFlatType.Dark).OrderBy(x => Math.Abs(exposure - x.Exposure)).FirstOrDefault();
            if (masterDarkLowGainFile == null)
            {
                LogMessage($"No MASTER DARK found for exp={exposure}s");
            }
            else
            {
                LogMessage($"Using MASTER DARK for LIGHT FRAME, exp={exposure}s");

                // Frames are loaded only when the selected path differs from the cached path, so
                // repeated stacks with the same settings reuse the arrays in memory.
                if (_masterDarkLowPath == masterDarkLowGainFile.MasterLow) //same file, use cached
                    res.DarkL = _masterDarkL;
                else
                    res.DarkL = _masterDarkL = LoadMasterFrame(_masterDarkLowPath = masterDarkLowGainFile.MasterLow, CalibrationDataType.Dark);

                if (_masterDarkHighPath == masterDarkLowGainFile.MasterHigh) //same file, use cached
                    res.DarkH = _masterDarkH;
                else
                    res.DarkH = _masterDarkH =
                        LoadMasterFrame(_masterDarkHighPath = masterDarkLowGainFile.MasterHigh, CalibrationDataType.Dark);

                // Temperature and exposure are only used for the log lines in ApplyBdfCorrection.
                res.DarkTemperature = masterDarkLowGainFile.Temperature;
                res.DarkExposure = masterDarkLowGainFile.Exposure;
            }

            var masterFlatLowGainFile = masters.Where(x => x.BiasDarkFlat == BiasDarkFlatType.Flat).OrderBy(x => Math.Abs(exposure - x.Exposure)).FirstOrDefault();
            if (masterFlatLowGainFile == null)
            {
                LogMessage($"No MASTER FLAT found for exp={exposure}s");
                return res; //return all nulls or darks
            }

            // The dark used to build the flat is matched to the flat's own exposure. A 0.5 s flat
            // gets the dark nearest 0.5 s, not the one chosen for the light.
            var masterDarkFlat = masters.Where(x => x.BiasDarkFlat == BiasDarkFlatType.Dark).OrderBy(x => Math.Abs(masterFlatLowGainFile.Exposure - x.Exposure))
                .FirstOrDefault();

            if (_masterFlatLowPath == masterFlatLowGainFile.MasterLow) //same file, use cached
                res.FlatL = _masterFlatL;
            else
            {
                _masterFlatLowPath = masterFlatLowGainFile.MasterLow;
                res.FlatL = _masterFlatL = LoadMasterFrame(_masterFlatLowPath, CalibrationDataType.Flat);
                // This is null only when the list holds no darks at all. In that case the cached
                // _masterDarkL from an earlier call is used, and if it is null the subtraction is
                // skipped.
                float[] darkForFlatL;
                if (masterDarkFlat != null)
                {
                    darkForFlatL = LoadMasterFrame(masterDarkFlat.MasterLow, CalibrationDataType.Dark);
                    LogMessage($"Create MASTER FLAT (LG) with MASTER DARKm exp={masterDarkFlat.Exposure}s");
                }
                else
                {
                    darkForFlatL = _masterDarkL;
                    LogMessage($"No MASTER DARK for FLAT found for exp={exposure}s. Create MASTER FLAT with MASTER DARK, exp={exposure}s");
                }

                // Converts the loaded flat in place. Because the cached _masterFlatL is the same
                // array, later cache hits get the already-normalised flat, and it is not converted
                // twice.
                PrepareFlatMaster(darkForFlatL, _masterFlatL, masterFlatLowGainFile.Width, masterFlatLowGainFile.Height);
            }

            if (_masterFlatHighPath == masterFlatLowGainFile.MasterHigh) //same file, use cached
                res.FlatH = _masterFlatH;
            else
            {
                _masterFlatHighPath = masterFlatLowGainFile.MasterHigh;
                res.FlatH = _masterFlatH = LoadMasterFrame(_masterFlatHighPath, CalibrationDataType.Flat);
                float[] darkForFlatH;
                if (masterDarkFlat != null)
                {
                    darkForFlatH = LoadMasterFrame(masterDarkFlat.MasterHigh, CalibrationDataType.Dark);
                    LogMessage($"Create MASTER FLAT (HG) with MASTER DARK, exp={masterDarkFlat.Exposure}s");
                }
                else
                {
                    darkForFlatH = _masterDarkH;
                    LogMessage($"No MASTER DARK for FLAT found for exp={exposure}s. Create MASTER FLAT with MASTER DARK, exp={exposure}s");
                }

                PrepareFlatMaster(darkForFlatH, _masterFlatH, masterFlatLowGainFile.Width, masterFlatLowGainFile.Height);
            }

            // These are set from the selected flat entry, whether the arrays came from the cache
            // or were freshly loaded.
            res.FlatTemperature = masterFlatLowGainFile.Temperature;
            res.FlatExposure = masterFlatLowGainFile.Exposure;

            return res;
        }

        /// <summary>
        /// Turns a flat into a per-pixel multiplier: the dark is subtracted, the frame mean is
        /// taken from Item1 of GetFrameStats, and each pixel becomes mean / pixel. With a mean of
        /// 1000, a pixel of 800 becomes 1.25. A zero pixel gets the mean itself. masterDark must be
        /// at least as long as masterFlat.
        /// </summary>
        private void PrepareFlatMaster(float[] masterDark, float[] masterFlat, int width, int height)
        {
            if (masterDark != null)
                for (var i = 0; i < masterFlat.Length; i++)
                    masterFlat[i] -= masterDark[i];

            var stats = GetFrameStats(masterFlat, width, height);
            var med = stats.Item1;
            for (var i = 0; i < masterFlat.Length; i++)
            {
                var tmp = masterFlat[i];
                masterFlat[i] = (float) (tmp != 0 ? med / tmp : med);
            }
        }

        /// <summary>
        /// A zero-sized rectangle means no ROI was given, and the whole frame is used.
        /// </summary>
        internal static bool IsDefaultRoi(Rectangle rect = default(Rectangle)) =>
            rect == default(Rectangle) || rect.Equals(Rectangle.Empty);

        /// <summary>
        /// Same two-pass statistics as LanvenoProCameraViewModel's ushort overload, for float frames
        /// with signed sizes, so N &lt;= 0 also catches a negative width or height.
        /// </summary>
        internal static (double mean, double sigma) GetFrameStats(float[] frame, int frameWidth, int frameHeight, Rectangle roi = default(Rectangle))
        {
            var useFrameSize = IsDefaultRoi(roi);
            var left = useFrameSize ? 0 : roi.Left;
            var top = useFrameSize ? 0 : roi.Top;
            var roiWidth = useFrameSize ? frameWidth : roi.Width;
            var roiHeight = useFrameSize ? frameHeight : roi.Height;
            // For an ROI, the rectangle is not checked against the frame, so one extending past
            // the frame reads outside its rows or throws.
            var N = roiWidth * roiHeight;
            if (N <= 0)
            {
                return (0, 0);
            }
            var mean = 0.0;
            var index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    mean += frame[index + j];
                }
                index += frameWidth;
            }
            // The first pass gives the mean. The second pass sums squared deviations from it.
            mean /= N;
            var sigma = 0.0;
            index = top * frameWidth + left;
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth; j++)
                {
                    var x = frame[index + j] - mean;
                    sigma += x * x;
                }
                index += frameWidth;
            }
            // This is the population deviation (divided by N). Values 1 and 3 give a mean of 2 and
            // a sigma of 1.
            return (mean, Math.Sqrt(sigma / N));
        }

        // The camera sends full-width rows from the read window's first row: the requested
        // columns are cut out, one row later when the window had to start a row early.
        private void CopyFrameData(float[] source, int[,] result)
        {
            // With bin 2 on a 4096-wide sensor the stride is 2048. A skipped first row shifts
            // every read by one stride. Math.Round uses banker's rounding, so 2.5 becomes 2 and
            // 3.5 becomes 4.
            var rowWidth = _ccdWidth / (uint)_binX;
            var firstRow = _skipFirstRow ? 1u : 0u;
            for (uint y = 0; y < _cameraNumY; y++)
                for (uint x = 0; x < _cameraNumX; x++)
                    result[x, y] = (int)Math.Round(source[(y + firstRow) * rowWidth + _cameraStartX + x]);
        }

        private void CopyFinalFrame(float[] source, int[,] result)
        {
            CopyFrameData(source, result);

            // The four-bit shift, which scales values by 16, is skipped for Merged.
            if (!ScaleX16 || FinalDataType.Merged == FramePassChannel)
                return;

            // A shift left by 4 multiplies by 16, so a 12-bit maximum of 4095 becomes 65520.
            for (long y = 0; y < _cameraNumY; y++)
                for (long x = 0; x < _cameraNumX; x++)
                    result[x, y] <<= 4;
        }

        /// <summary>
        ///     Stops a bulb-capture exposure that is in progress. If the camera is in bulb mode and is still capturing light, this exposure will be cancelled.
        ///     If the camera is not in capture mode or is reading out data, an exception should be thrown.
        ///     If the camera is in bulb mode and a bulb exposure has not been started with StartExposure, this method should return without error.
        /// </summary>
        public void StopExposure()
        {
            // CanStopExposure is checked after the connection, so a disconnected camera reports
            // that first.
            CheckConnected("StopExposure");
            CheckCapability(CanStopExposure, nameof(StopExposure), false);

            LogMessage($"State {CameraState}");
            // Every listed state, idle included, stops the capture and drops the image, as the
            // download is skipped; any other state throws.
            switch (CameraState)
            {
                case CameraStates.cameraIdle:
                case CameraStates.cameraExposing:
                case CameraStates.cameraWaiting:
                case CameraStates.cameraReading:
                case CameraStates.cameraDownload:
                    // The expression overload logs the CaptureStop result and throws if it is
                    // negative, which leaves the state below unchanged.
                    CheckResult(() => WrapperPro.CaptureStop(_dev));
                    // Setting _downloadingFrame and cancelling _cts signals any running
                    // acquisition to stop. _cts may be null when no exposure was started.
                    _downloadingFrame = true;
                    _cts?.Cancel();
                    UpdateLastExposureDuration();
                    CameraState = CameraStates.cameraIdle;
                    _imageReady = false;
                    break;
                default:
                    LogMessage(@"Not exposing");
                    throw new InvalidOperationException(@"StopExposure not possible if not exposing");
            }
        }

        /// <summary>
        /// The merge calculation and the current calibration are loaded in separate Try blocks, so
        /// a failure in one does not prevent the other.
        /// </summary>
        private void ReadCalibrations()
        {
            Calibrations = ReadCalibrations(Path.Combine(GetCalibrationFolder(), CalibrationsFileName));

            Prelude.Try(() =>
            {
                GetCurrentMergeCalc();
            },nameof(ReadCalibrations));
            Prelude.Try(() =>
            {
                GetCurrentCalibration();
            },nameof(ReadCalibrations));
        }

        /// <summary>
        /// The native result is not checked. The call is only bracketed by log lines.
        /// </summary>
        public void ForceTraining()
        {
            LogStart($"Started...");
            WrapperPro.ForceTraining(_dev);
            LogFinish($"finished");
        }

        public void SetShutterOpen(bool open)
        {
            OpenShutter(open, false);
            LogMessage($"LANVENO.CAM.SRV: {open}");
        }

        /// <summary>
        /// Each property is copied in its own Try, so one failing property does not stop the rest.
        /// The same PropertyInfo both reads from _profile and writes to this camera, so it must be
        /// valid for both objects.
        /// </summary>
        private void ProfileToCamera()
        {
            foreach (var prop in LanvenoProProfile.Properties)
            {
                Prelude.Try(() =>
                {
                    LogStart($"Read '{prop.ProfileName}' ");
                    var ret = prop.PropertyInfo.GetValue(_profile, EmptyArrayObjects);
                    prop.PropertyInfo.SetValue(this, ret, EmptyArrayObjects);
                    LogFinish($"-> '{ret}'");
                }, nameof(ProfileToCamera), $"Reading property '{prop.PropertyInfo.Name}'");
            }
        }

        /// <summary>
        /// These two helpers format log text with an arrow showing the direction, set or returned.
        /// </summary>
        private static string ToSetString<T>(T value) => $"<- {value}";

        private static string ToRetString<T>(T value) => $"-> {value}";

        /// <summary>
        /// Clears bit 0 and every bit above 15, giving an even value within 16 bits. 1023 becomes
        /// 1022, and 70000 becomes 4464.
        /// </summary>
        private int ClipSize(int value) => value & 0xFFFE;

        /// <summary>
        /// Runs the call only when the expression body is a method call. Any other expression
        /// returns without evaluating it. The expression is compiled on every call. The method name
        /// tags the log entry, and a negative result throws with message as its text, which may be
        /// empty.
        /// </summary>
        private void CheckResult(Expression<Func<int>> expression, string message = "")
        {
            MethodInfo info = null;
            if (expression.Body is MethodCallExpression me)
                info = me.Method;
            if (info == null)
                return;
            var method = info.Name;

            var result = expression.Compile()();
            if (method.IsNullOrWhiteSpace())
                return;
            LogMessage(message.IsNullOrWhiteSpace() ? $"result = {result}" : $"{message}, result = {result}", method);
            if (result < 0)
                throw new Exception(message);
        }

        /// <summary>
        /// When no function name is given, it returns at once, so even a negative result is neither
        /// logged nor thrown.
        /// </summary>
        private void CheckResult(int result, string message = "", string function = "")
        {
            if (string.IsNullOrWhiteSpace(function))
                return;
            LogMessage(message.IsNullOrWhiteSpace() ? $"result = {result}" : $"{message}, result = {result}", function);
            if (result < 0)
                throw new Exception(message);
        }
    }
}
