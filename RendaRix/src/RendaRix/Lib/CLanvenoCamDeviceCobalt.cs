/*
 * Programs a camera's sensor readout through device registers, using one register-access command
 * plus a register index for every read and write. The binning, image-area and quadrant setters
 * each write their own register, read the sensor readout configuration back from the device, and
 * then recompute two sets of derived registers: the calculated start/stop rows and the
 * first-bin/binned-pixel-count pair. Those derived registers depend on binning, area and quadrant
 * together. The frame-size queries read the binned-pixel count back from
 * COBALT_REG_NUM_BINNED_PIXELS, so they reflect the last UpdateFirstBin write. Mode and quadrant
 * changes also recompute the image pipe transfer timeout, and most public entry points hold
 * _mutexSync while they touch the device.
 */
using System;
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Overrides the base device's frame-size, binning, area, mode, readout and test-image hooks
    /// with register-level logic for this camera.
    /// </summary>
    class CLanvenoCamDeviceCobalt : CLanvenoCamDevice
    {
        /// <summary>
        /// Per-row delays in seconds; UpdateImagePipeTransferTimeout adds each of these once for
        /// every row in the height it uses.
        /// </summary>
        const double COBALT_CLOCK_READOUT_VTOH_DELAY = 0.000255;

        const double COBALT_CLOCK_READOUT_HTOV_DELAY = 0.000255;

        /// <summary>
        /// Values of the clock field taken from bits 29–30 of COBALT_REG_ROWCOL_STEP; any value not
        /// matched by a case falls back to the 24 MHz period.
        /// </summary>
        const uint COBALT_CLOCK_READOUT_FREQ_BITS_24 = 0x00;

        const uint COBALT_CLOCK_READOUT_FREQ_BITS_48 = 0x01;

        const uint COBALT_CLOCK_READOUT_FREQ_BITS_96 = 0x10;

        const uint COBALT_CLOCK_READOUT_FREQ_24MHZ = 24000000;

        const uint COBALT_CLOCK_READOUT_FREQ_48MHZ = 48000000;

        const uint COBALT_CLOCK_READOUT_FREQ_96MHZ = 96000000;

        /// <summary>
        /// Register indices passed alongside COBALT_REG_ACCESS; the bin, calculated start/stop,
        /// first-bin and binned-pixel registers hold X or width in the low 16 bits and Y or height
        /// in the high 16 bits.
        /// </summary>
        const uint COBALT_REG_ACCESS = 49;

        const uint COBALT_REG_CAMERA_BIN = 49;

        const uint COBALT_REG_ROWCOL_STEP = 16;

        const uint COBALT_REG_TEST_IMAGE = 12;

        const uint COBALT_REG_FIRST_BIN_PIXELS = 171;

        const uint COBALT_REG_NUM_BINNED_PIXELS = 172;

        const uint COBALT_REG_CALC_START = 173;

        const uint COBALT_REG_CALC_STOP = 174;

        const uint COBALT_REG_SENSOR_READ_CFG = 175;

        /// <summary>
        /// Masks given to DoRMWDeviceReg so that only these bits of the target register are
        /// changed.
        /// </summary>
        const uint COBALT_SENSOR_READ_CFG_MASK = 0x0F;

        const uint COBALT_TEST_IMAGE_MASK = 0x06;

        /// <summary>
        /// Command bytes placed at offsets 0 and 1 of the SetMode request buffer.
        /// </summary>
        const byte COBALT_CMD_WRITE = 1;

        const byte COBALT_CMD_SET_MODE = 5;

        /// <summary>
        /// Returns the byte size of one frame, metadata included, or a negative status; it returns
        /// -1 when there is no device handle.
        /// </summary>
        public override int ComputeFrameSize()
        {
            if (this._camDevice == null)
            {
                return -1;
            }

            lock (_mutexSync)
            {
                // Ref rows, dummy pixels and binning are fetched only so that a failed read aborts
                // with -1; their values do not enter the size.
                var rv = this.DoGetRefRows();
                if (rv.Item3 < 0)
                {
                    return -1;
                }

                rv = this.DoGetDummyPixels();
                if (rv.Item3 < 0)
                {
                    return -1;
                }

                rv = this.DoGetBinning();
                int iRet = rv.Item3;
                if (iRet < 0)
                {
                    return -1;
                }

                var pixels = this.DoGetPixelSize();
                uint puiPixelSize = pixels.Item1;
                iRet = pixels.Item2;
                if (iRet < 0)
                {
                    return -1;
                }

                var rs = this.DoGetSensorReadoutConfiguration();
                FPROSENSREADCFG eSensorReadCfg = rs.Item1;
                iRet = rs.Item2;
                if (iRet < 0)
                {
                    return -1;
                }

                // This register is written by UpdateFirstBin with the binned output width and
                // height, so the size follows the last binning/area/quadrant update.
                var reg = this.DoReadDeviceReg(COBALT_REG_ACCESS, COBALT_REG_NUM_BINNED_PIXELS);
                uint uiValue = reg.Item1;
                iRet = reg.Item2;
                if (iRet < 0)
                {
                    return iRet;
                }

                // Example: a register value of 0x02000400 gives a width of 0x400 (1024) and a
                // height of 0x200 (512).
                uint uiWidth = (uiValue & 0xFFFF);
                uint uiHeight = ((uiValue >> 16) & 0xFFFF);
                int frameSize = (int)CLanvenoCamDevice.DoComputeFrameSizeFromPixelSize(puiPixelSize, uiWidth, uiHeight);

                // In the all-quadrant configuration the pixel byte count is shifted left by 2, so
                // 1000 bytes becomes 4000.
                if (FPROSENSREADCFG.FPRO_SENSREAD_CB_ALL == eSensorReadCfg)
                {
                    frameSize <<= 2;
                }

                // Metadata is appended after the pixel data, so the metadata size is added once,
                // after the quadrant multiplication.
                frameSize += (int)this._camCap.MetaDataSize;

                return frameSize;
            }
        }

        /// <summary>
        /// Same computation as ComputeFrameSize, but it also reports the binned width and height
        /// and leaves out the metadata size; a failed register read returns -1 here, not the device
        /// status.
        /// </summary>
        public override int ComputeFrameSizePixels(out uint pTotalWidth, out uint pTotalHeight)
        {
            // The outputs are zeroed first, so every early return leaves the caller with 0 by 0.
            pTotalWidth = 0;
            pTotalHeight = 0;

            if (this._camDevice == null)
            {
                return -1;
            }

            lock (_mutexSync)
            {
                var rv = this.DoGetRefRows();
                if (rv.Item3 < 0)
                {
                    return -1;
                }

                rv = this.DoGetDummyPixels();
                if (rv.Item3 < 0)
                {
                    return -1;
                }

                rv = this.DoGetBinning();
                int iRet = rv.Item3;
                if (iRet < 0)
                {
                    return -1;
                }

                var pixels = this.DoGetPixelSize();
                uint puiPixelSize = pixels.Item1;
                iRet = pixels.Item2;
                if (iRet < 0)
                {
                    return -1;
                }

                var rs = this.DoGetSensorReadoutConfiguration();
                FPROSENSREADCFG eSensorReadCfg = rs.Item1;
                iRet = rs.Item2;
                if (iRet < 0)
                {
                    return -1;
                }

                var reg = this.DoReadDeviceReg(COBALT_REG_ACCESS, COBALT_REG_NUM_BINNED_PIXELS);
                uint uiValue = reg.Item1;
                iRet = reg.Item2;
                if (iRet < 0)
                {
                    return -1;
                }

                uint uiWidth = (uiValue & 0xFFFF);
                // These are the single-quadrant register dimensions; the outputs are not scaled
                // for the all-quadrant configuration, unlike the byte size.
                pTotalWidth = uiWidth;
                uint uiHeight = ((uiValue >> 16) & 0xFFFF);
                pTotalHeight = uiHeight;
                int frameSize = (int)CLanvenoCamDevice.DoComputeFrameSizeFromPixelSize(puiPixelSize, uiWidth, uiHeight);

                if (FPROSENSREADCFG.FPRO_SENSREAD_CB_ALL == eSensorReadCfg)
                {
                    frameSize <<= 2;
                }

                return frameSize;
            }
        }

        /// <summary>
        /// Writes the X/Y bin factors and then re-derives the calculated start/stop and the
        /// first-bin registers from the new binning.
        /// </summary>
        public override int SetBinning(uint uiXBin, uint uiYBin)
        {
            lock (_mutexSync)
            {
                // The horizontal bin is capped at half the maximum width; for example, with a
                // width of 4096 any value above 2048 is rejected before anything is written.
                if (uiXBin > (this._camCap.MaxImageWidth >> 1))
                {
                    Utils.FPRODebug_Error(String.Format("Invalid Horizontal Binning 0x{0}, max is= 0x{1}...\n", uiXBin, (this._camCap.MaxImageWidth >> 1)), "SetBinning");
                    return -1;
                }

                // X goes in the low 16 bits and Y in the high 16 bits, e.g. 2x4 packs to
                // 0x00040002.
                uint param = uiXBin | (uiYBin << 16);
                int iRet = this.DoWriteDeviceReg(COBALT_REG_ACCESS, COBALT_REG_CAMERA_BIN, param);
                if (iRet < 0)
                {
                    return iRet;
                }

                // UpdateFirstBin reads the binning back from the device, so the bin write must
                // happen before it; the quadrant and current area are read here because the
                // start/stop rows need both.
                var rs = this.DoGetSensorReadoutConfiguration();
                FPROSENSREADCFG eSensorReadCfg = rs.Item1;
                iRet = rs.Item2;
                if (iRet < 0)
                {
                    return iRet;
                }

                var image = this.DoGetImageArea();
                uint uiColOffset = image.Item1;
                uint uiRowOffset = image.Item2;
                uint uiWidth = image.Item3;
                uint uiHeight = image.Item4;
                iRet = image.Item5;
                if (iRet < 0)
                {
                    return iRet;
                }

                iRet = this.SetCalculatedStartStop(eSensorReadCfg, uiColOffset, uiRowOffset, uiWidth, uiHeight);
                if (iRet < 0)
                {
                    return iRet;
                }

                // The status of UpdateFirstBin is not propagated; the returned value comes from
                // SetCalculatedStartStop.
                UpdateFirstBin(eSensorReadCfg);
                return iRet;
            }
        }

        /// <summary>
        /// Sets the AOI through the base implementation, then recomputes the calculated rows and
        /// bin registers for the current quadrant.
        /// </summary>
        public override int SetImageArea(uint uiColOffset, uint uiRowOffset, uint uiWidth, uint uiHeight)
        {
            lock (_mutexSync)
            {
                int iRet = this.DoSetImageArea(uiColOffset, uiRowOffset, uiWidth, uiHeight);
                if (iRet < 0)
                {
                    return iRet;
                }

                var rs = this.DoGetSensorReadoutConfiguration();
                FPROSENSREADCFG eSensorReadCfg = rs.Item1;
                iRet = rs.Item2;
                if (iRet < 0)
                {
                    return iRet;
                }

                // The status of these two calls is not checked; the returned value is that of the
                // readout configuration read.
                this.SetCalculatedStartStop(eSensorReadCfg, uiColOffset, uiRowOffset, uiWidth, uiHeight);
                UpdateFirstBin(eSensorReadCfg);
                return iRet;
            }
        }

        /// <summary>
        /// Sends a set-mode command carrying the mode index, then refreshes the transfer timeout
        /// from the readout configuration read back afterwards.
        /// </summary>
        public override int SetMode(uint uiModeIndex)
        {
            if (this._camDevice == null)
            {
                return -1;
            }

            lock (_mutexSync)
            {
                // The buffer is 8 bytes: write and set-mode command bytes at offsets 0 and 1, then
                // the 4-byte mode index written at offset 2.
                byte[] cmdBuf =
                    Utils.MakeBuffer(8, new byte[]
                    {
                        COBALT_CMD_WRITE, COBALT_CMD_SET_MODE,
                    });
                Utils.Uint32ToBuf(uiModeIndex, cmdBuf, 2, 4);

                byte[] replyBuf = new byte[4];

                uint length = 4;
                // Only the first 6 bytes are sent; up to 4 reply bytes are accepted, and length
                // carries the reply size in and out.
                int iRet = this._camDevice.SendRecvCommand(cmdBuf, 6, replyBuf, ref length);
                if (iRet < 0)
                {
                    return iRet;
                }

                // The timeout depends on whether all quadrants are read, so the configuration is
                // read back from the device rather than assumed.
                var rv = this.DoGetSensorReadoutConfiguration();
                FPROSENSREADCFG eSensorConfig = rv.Item1;
                iRet = rv.Item2;
                if (iRet < 0)
                {
                    return iRet;
                }

                this.UpdateImagePipeTransferTimeout(eSensorConfig);
                return iRet;
            }
        }

        /// <summary>
        /// Accepts only the four single-quadrant values and the all-quadrant value; any other value
        /// returns -1 without touching the device.
        /// </summary>
        public override int SetSensorReadoutConfiguration(FPROSENSREADCFG eReadCfg)
        {
            lock (_mutexSync)
            {
                int iRet = -1;

                if (FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPLEFT == eReadCfg ||
                    FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPRIGHT == eReadCfg ||
                    FPROSENSREADCFG.FPRO_SENSREAD_CB_BOTTOMLEFT == eReadCfg ||
                    FPROSENSREADCFG.FPRO_SENSREAD_CB_BOTTOMRIGHT == eReadCfg ||
                    FPROSENSREADCFG.FPRO_SENSREAD_CB_ALL == eReadCfg)
                {
                    // Only the low nibble of the enum value is stored, matching the 0x0F mask and
                    // the read-back in DoGetSensorReadoutConfiguration.
                    uint uiConfig = (uint)eReadCfg;
                    uiConfig &= 0x0F;

                    // A read-modify-write with mask 0x0F, so other bits of the readout
                    // configuration register are passed through untouched.
                    iRet = this.DoRMWDeviceReg(COBALT_REG_ACCESS, COBALT_REG_SENSOR_READ_CFG, uiConfig, COBALT_SENSOR_READ_CFG_MASK);
                    if (iRet < 0)
                    {
                        return iRet;
                    }

                    var imageArea= this.DoGetImageArea();
                    uint uiColOffset = imageArea.Item1;
                    uint uiRowOffset = imageArea.Item2;
                    uint uiWidth = imageArea.Item3;
                    uint uiHeight = imageArea.Item4;
                    iRet = imageArea.Item5;
                    if (iRet < 0)
                    {
                        return iRet;
                    }
                    // The passed configuration is used instead of a re-read, since it is the value
                    // just written.
                    iRet = this.SetCalculatedStartStop(eReadCfg, uiColOffset, uiRowOffset, uiWidth, uiHeight);
                    if (iRet < 0)
                    {
                        return iRet;
                    }
                    // Both calls read registers the previous steps may have changed, so they run
                    // last; their statuses are ignored, and iRet still holds the start/stop
                    // result.
                    UpdateFirstBin(eReadCfg);
                    UpdateImagePipeTransferTimeout(eReadCfg);
                }
                return iRet;
            }
        }

        public override int SetTestImageEnable(bool bEnable, FPROTESTIMAGETYPE eFormat)
        {
            // Enabling writes 2 under mask 0x06 and disabling writes 0; eFormat does not affect
            // the value written.
            uint uiVal = (bEnable ? (uint) 2 : (uint) 0);
            return this.DoRMWDeviceReg(COBALT_REG_ACCESS, COBALT_REG_TEST_IMAGE, uiVal, COBALT_TEST_IMAGE_MASK);
        }

        /// <summary>
        /// Unpacks the bin register into X (low 16 bits) and Y (high 16 bits); if the read fails it
        /// returns 1x1 with the negative status.
        /// </summary>
        protected override (uint x, uint y, int rc) DoGetBinning()
        {
            uint uiXbin = 1;
            uint uiYbin = 1;
            var reg = this.DoReadDeviceReg(COBALT_REG_ACCESS, COBALT_REG_CAMERA_BIN);
            uint uiValue = reg.Item1;
            int iRet = reg.Item2;
            if (iRet >= 0)
            {
                uiXbin = uiValue & 0xFFFF;
                uiYbin = (uiValue >> 16) & 0xFFFF;
            }
            return (uiXbin, uiYbin, iRet);
        }

        /// <summary>
        /// The dummy pixel counts come from the capability structure, not the device, so the status
        /// is always 0.
        /// </summary>
        protected override (uint rowsDummyBefore, uint rowsDummyAfter, int rc) DoGetDummyPixels()
        {
            lock (_mutexSync)
            {
                return (this._camCap.PreRowDummyPixels, this._camCap.PostRowDummyPixels, 0);
            }
        }

        /// <summary>
        /// Returns the low nibble of the readout configuration register cast to the enum, or
        /// FPRO_SENSREAD_CB_NONE with a negative status if the read fails.
        /// </summary>
        private (FPROSENSREADCFG sensorReadCfg, int rc) DoGetSensorReadoutConfiguration()
        {
            FPROSENSREADCFG eSensorConfig = FPROSENSREADCFG.FPRO_SENSREAD_CB_NONE;
            var reg = this.DoReadDeviceReg(COBALT_REG_ACCESS, COBALT_REG_SENSOR_READ_CFG);
            uint uiValue = reg.Item1;
            int iRet = reg.Item2;
            if (iRet >= 0)
            {
                uiValue &= 0x0F;

                eSensorConfig = (FPROSENSREADCFG)uiValue;
            }

            return (eSensorConfig, iRet);
        }

        /// <summary>
        /// Estimates a full-sensor frame readout time from the clock-select and row/col step
        /// fields, and sets the image pipe timeout to that time in milliseconds.
        /// </summary>
        private int UpdateImagePipeTransferTimeout(FPROSENSREADCFG reSensorConfig)
        {
            var reg = this.DoReadDeviceReg(COBALT_REG_ACCESS, COBALT_REG_ROWCOL_STEP);
            uint uiValue = reg.Item1;
            int iRet = reg.Item2;
            if (iRet < 0)
            {
                return iRet;
            }

            // Row Col Step
            uint uiRowColStepDelay = (uiValue & 0xFF) + 1;

	        // Refresh Clock Delay
	        uint uiRefClkDelay = (uiValue & 0x60000000) >> 29;

            // The step delay is the low byte plus 1 (so 1 to 256 clock periods per pixel), and the
            // clock field is bits 29–30 shifted down to 0..3.
            double dPixRead;    // Pixel Read Freq
            double dTotalFrameTime;
            double dWidth, dHeight;

	        // Determine Pixel Readout Time
	        switch (uiRefClkDelay)
	        {
	        case COBALT_CLOCK_READOUT_FREQ_BITS_24:
		        dPixRead = 1 / (double)COBALT_CLOCK_READOUT_FREQ_24MHZ;
		        break;
	        case COBALT_CLOCK_READOUT_FREQ_BITS_48:
		        dPixRead = 1 / (double)COBALT_CLOCK_READOUT_FREQ_48MHZ;
		        break;
	        case COBALT_CLOCK_READOUT_FREQ_BITS_96:
		        dPixRead = 1 / (double)COBALT_CLOCK_READOUT_FREQ_96MHZ;
		        break;
	        default:
		        dPixRead = 1 / (double)COBALT_CLOCK_READOUT_FREQ_24MHZ;
		        break;
	        }

	        // In the all-quadrant configuration the estimate uses half the width and half the
	        // height, i.e. one quadrant of the sensor.
	        if (FPROSENSREADCFG.FPRO_SENSREAD_CB_ALL == reSensorConfig)
	        {
		        // The halving is unsigned integer division done before the conversion, so an odd
		        // dimension drops its half pixel.
		        dWidth = (double)(this._camCap.MaxImageWidth / 2);
		        dHeight =  (double)(this._camCap.MaxImageHeight / 2);

		        // Example: at 24 MHz, step 1 and a 4096x4096 sensor, the quadrant is 2048x2048,
		        // giving 4194304/24e6 ≈ 0.1748 s plus 2*0.000255*2048 ≈ 1.0445 s, about 1.219 s.
		        dTotalFrameTime =
			        dPixRead * uiRowColStepDelay * dWidth * dHeight
			        + COBALT_CLOCK_READOUT_VTOH_DELAY * dHeight
			        + COBALT_CLOCK_READOUT_HTOV_DELAY * dHeight;
	        }
	        else
	        {
		        dWidth = (double)this._camCap.MaxImageWidth;
		        dHeight =  (double)this._camCap.MaxImageHeight;

		        dTotalFrameTime =
			        dPixRead * uiRowColStepDelay * dWidth * dHeight
			        + COBALT_CLOCK_READOUT_VTOH_DELAY * dHeight
			        + COBALT_CLOCK_READOUT_HTOV_DELAY * dHeight;
	        }

	        // Convert to mSec        
	        uint uiTimeoutmS = (uint)(dTotalFrameTime * 1000);
            // The cast truncates toward zero, so the 1.219 s example becomes 1219 ms.
            Utils.FPRODebug_Trace(String.Format("USB Transfer Timeout set to {0} msecs\n", uiTimeoutmS), "UpdateImagePipeTransferTimeout");
	        
	        this._camDevice.SetImagePipeTransferTimeout(uiTimeoutmS);
	        return iRet;
        }

        /// <summary>
        /// Reports the AOI height from the calculated start/stop rows; the width is always half the
        /// maximum width and is set before any register read.
        /// </summary>
        private int GetCalculatedImageDimensions(out uint ruiWidth, out uint ruiHeight)

        {
            ruiWidth = this._camCap.MaxImageWidth / 2;
            // If a read fails the height stays 0, but the width has already been set.
            ruiHeight = 0;
            var regStart = this.DoReadDeviceReg(COBALT_REG_ACCESS, COBALT_REG_CALC_START);
            uint uiValueStart = regStart.Item1;
            int iRet = regStart.Item2;
            if (iRet < 0)
            {
                return iRet;
            }

            var regStop = this.DoReadDeviceReg(COBALT_REG_ACCESS, COBALT_REG_CALC_STOP);
            uint uiValueStop = regStop.Item1;
            iRet = regStop.Item2;
            if (iRet < 0)
            {
                return iRet;
            }

            // Rows sit in the high 16 bits of both the start and stop registers.
            uint uiStartY = (uiValueStart >> 16) & 0xFFFF;
            uint uiStopY = (uiValueStop >> 16) & 0xFFFF;

            // The stop row is inclusive, so for example a start of 16 and a stop of 271 give a
            // height of 256.
            ruiHeight = (uiStopY + 1) - uiStartY;
            return iRet;
        }

        /// <summary>
        /// Write the calculated Aoi Start and stop registers so we can read out offsets and
	    /// dimensions during image readout, based on camera mode and desired aoi
        /// </summary>
        private int SetCalculatedStartStop(FPROSENSREADCFG eSensorConfig, uint uiRowColOffset, uint uiRowOffset, uint uiWidth, uint uiHeight)
        {
            // Only the stop register carries a column, in its low 16 bits; both registers carry
            // the row in the high 16 bits.
            uint uiStartReg, uiStopReg;
            uint maxWidth = this._camCap.MaxImageWidth;
            uint maxHeight = this._camCap.MaxImageHeight;

	        // uiStopRowCol is inclusive, so subtract 1
	        uiHeight--;

	        // In the all-quadrant configuration the rows must fit in one half of the sensor
	        // height, measured from whichever edge the AOI is placed against.
	        if (FPROSENSREADCFG.FPRO_SENSREAD_CB_ALL == eSensorConfig)
	        {
		        if (uiRowOffset <= maxHeight / 2)
		        {
			        // Example with maxHeight 4096: offset 100 and height 200 (199 after the
			        // decrement) give start 100 and stop 299, which stays within 2048.
			        if (uiRowOffset + uiHeight <=  maxHeight / 2)
			        {
				        uiStartReg = uiRowOffset << 16;
				        uiStopReg = (uiRowOffset + uiHeight) << 16;
			        }
			        else
			        {
                        // Check to see which side of the AOI is closest to the active pixels, and place the entire AOI on that side of the reference row
                        if (uiRowOffset < maxHeight - (uiRowOffset + uiHeight))
				        {
					        uiStartReg = uiRowOffset << 16;
					        uiStopReg = ((maxHeight / 2) - 1) << 16;
                        }
                        else
				        {
					        uiStartReg = (maxHeight - 1 - (uiRowOffset + uiHeight)) << 16; // Top mirror
					        uiStopReg = ((maxHeight / 2) - 1) << 16;
				        }
			        }
		        }
		        else
		        {
                    //
                    // Start counting at the bottom
                    //
                    uiStartReg = (maxHeight - 1 - (uiRowOffset + uiHeight)) << 16; // Top mirror
			        // Example: offset 3000 and height 99 after the decrement mirror to start
			        // 4095-3099=996 and stop 4095-3000=1095.
			        uiStopReg = (maxHeight - 1 - uiRowOffset) << 16; ;
		        }

		        // For all-quadrant readout the stop column is the last column of one half-width
		        // quadrant.
		        uiStopReg |= (maxWidth  / 2) - 1;  // col register doesn't matter in image area mirror
	        }
	        else
	        {
		        // The top quadrants count rows directly from the offset; the bottom quadrants
		        // mirror the rows about the sensor height.
		        if (FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPLEFT == eSensorConfig ||
                    FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPRIGHT == eSensorConfig)
                {
                    //
                    // Start counting at the active pixels
                    //
                    uiStartReg = uiRowOffset << 16;

                    // Example: offset 10 and height 100 (99 after the decrement) give start 10 and
                    // stop 109.
                    uiStopReg = (uiRowOffset + uiHeight) << 16;
		        }
                //
                // Not the active pixels counted at the bottom, in reverse
                //
                else //FPRO_SENSREAD_CB_BOTTOMLEFT FPRO_SENSREAD_CB_BOTTOMRIGHT
		        {
                    //
                    // Count the start row as a distance from the bottom,
                    // minus the AOI height
                    //	
                    uiStartReg = (maxHeight - 1 - (uiHeight + uiRowOffset)) << 16;
		    
                    // The stop row is the row offset counted from the bottom
                    //
                    uiStopReg = (maxHeight - 1 - uiRowOffset) << 16;
		        }

		        // For a single quadrant the stop column is the last column of the full width.
		        uiStopReg |= maxWidth - 1;  // col register doesn't matter in image area mirror
	        }

            // The stop register is written only if the start write succeeds; the trace is logged
            // either way.
            int iRet = this.DoWriteDeviceReg(COBALT_REG_ACCESS, COBALT_REG_CALC_START, uiStartReg);
            if (iRet >= 0)
            {
                iRet = this.DoWriteDeviceReg(COBALT_REG_ACCESS, COBALT_REG_CALC_STOP, uiStopReg);
            }
	        Utils.FPRODebug_Trace(String.Format("Calculated Start= 0x{0:x}, Stop= 0x{1:x}...\n", uiStartReg, uiStopReg), "SetCalculatedStartStop");
	        return iRet;
        }

        /// <summary>
        /// This is necessary to allow readout of Aoi's which do not align with bin pixel boundaries.
        /// </summary>
        private int UpdateFirstBin(FPROSENSREADCFG eSensorConfig)
        {
            Utils.FPRODebug_Trace("ENTERED...\n", "UpdateFirstBin");

            uint dwNumPixels = 1;   // Num pixels minus 1 (automatic)	
            uint dwFirstBin = 1;	// First Bin in pixels minus 1 (automatic)

            // The default first bin is 0x00010001, which means one pixel in X and one in Y.
            dwFirstBin |= 1 << 16;

            var bins = this.DoGetBinning();
            uint uiBinX = bins.x;
            uint uiBinY = bins.y;
            int iRet = bins.rc;
            if (iRet < 0)
            {
                return iRet;
            }

            // Only the reference rows above the image are used, and only in the all-quadrant
            // branch.
            var refRows = this.DoGetRefRows();
            uint uiRefAbove = refRows.Item1;
            iRet = refRows.Item3;
            if (iRet < 0)
            {
                return iRet;
            }

            var dumPixels = this.DoGetDummyPixels();
            uint uiDumAbove = dumPixels.rowsDummyBefore;
            uint uiDumBelow = dumPixels.rowsDummyAfter;
            iRet = dumPixels.rc;
            if (iRet < 0)
            {
                return iRet;
            }

            // The image area is read only for its status; its values are not used afterwards.
            var imageArea = this.DoGetImageArea();
            iRet = imageArea.Item5;

            Utils.FPRODebug_Trace(String.Format("Got xBin= 0x{0:x}, yBin= 0x{1:x}...\n", uiBinX, uiBinY), "UpdateFirstBin");

            if (iRet < 0)
            {
                return iRet;
            }

            // Find out how big the "ROI" is
            iRet = this.GetCalculatedImageDimensions(out uint uiWidth, out uint uiHeight);

            if (FPROSENSREADCFG.FPRO_SENSREAD_CB_ALL == eSensorConfig)
	        {
		        // uiWidth and uiHeight are from one quadrant, since this is 
                // how they are programmed to the camera for the state engine
		        uiWidth += uiDumAbove;
		        uiHeight += uiRefAbove;
		
                // At 1x1 binning the first bin keeps its default, but the count below is still
                // computed.
                if (uiBinX != 1 || uiBinY != 1)
                {
                    if (iRet >= 0)
                    {
                        uint uiTmpNum;
                        if (uiBinX > 0)
                        {
                            // The first bin is the leftover of the dimension modulo the bin, or a
                            // full bin when there is none; for example, width 2058 with bin 4
                            // gives 2.
                            uiTmpNum = uiWidth % uiBinX;
                            if (uiTmpNum > 0)
                            {
                                dwFirstBin = uiTmpNum;
                            }
                            else
                            {
                                dwFirstBin = uiBinX;
                            }
                        }
                        else
                        {
                            dwFirstBin = 1;
                        }
                        if (uiBinY > 0)
                        {
                            uiTmpNum = uiHeight % uiBinY;
                            if (uiTmpNum > 0)
                            {
                                dwFirstBin |= (uiTmpNum << 16);
                            }
                            else
                            {
                                dwFirstBin |= (uiBinY << 16);

                            }
                        }
                        else
                        {
                            dwFirstBin |= (1 << 16);
                        }
                    }
                }

                // Now we count the bins, rounding up partial bins
                if (iRet >= 0)
                {
                    // The bin count rounds up, so 2058/4 = 514 remainder 2 becomes 515.
                    uint uiTmpNum = uiWidth / uiBinX;
                    if (uiWidth % uiBinX != 0)
                    {
                        uiTmpNum++;
                    }
                    dwNumPixels = uiTmpNum;
                    uiTmpNum = uiHeight / uiBinY;
                    if (uiHeight % uiBinY != 0)
                    {
                        uiTmpNum++;
                    }
                    dwNumPixels |= (uiTmpNum << 16);
                }
            }
            else
            {
                // For a single quadrant the half width is doubled back to the full width and the
                // leading dummy pixels are added; e.g. 2048*2+8 = 4104 with bin 4 leaves no
                // remainder, so the first bin is 4.
                uint uiTmpNum = (uiWidth * 2 + uiDumAbove) % uiBinX;
                if (uiTmpNum > 0)
                {
                    dwFirstBin = uiTmpNum;
                }
                else
                {
                    dwFirstBin = uiBinX;
                }

                uiTmpNum = uiHeight % uiBinY;
                if (uiTmpNum > 0)
                {
                    dwFirstBin |= (uiTmpNum << 16);
                }
                else
                {
                    dwFirstBin |= (uiBinY << 16);
                }

                // Continuing the example, 4104/4 gives 1026 bins with no rounding needed.
                uiTmpNum = (uiWidth * 2 + uiDumAbove) / uiBinX;
                if ((uiWidth * 2 + uiDumAbove) % uiBinX != 0)
                {
                    uiTmpNum++;
                }
                // This is the second quadrant overlap width
                uiTmpNum += uiDumBelow / uiBinX;
                // The trailing dummy pixels are binned separately and rounded up on their own, so
                // 6 pixels with bin 4 add 2 bins, giving 1028.
                if (uiDumBelow % uiBinX != 0)
                {
                    uiTmpNum++;
                }
                dwNumPixels = uiTmpNum;

                uiTmpNum = uiHeight / uiBinY;
                if (uiHeight % uiBinY != 0)
                {
                    uiTmpNum++;
                }
                // The rounded-up row count goes in the high 16 bits beside the column count.
                dwNumPixels |= (uiTmpNum << 16);
            }

	        // Now write it	
	        if (iRet < 0)
	        {
                return iRet;
            }

            // The first bin is written before the count, and a failure here leaves the count
            // register at its previous value.
            iRet = this.DoWriteDeviceReg(COBALT_REG_ACCESS, COBALT_REG_FIRST_BIN_PIXELS, dwFirstBin);
            Utils.FPRODebug_Trace(String.Format("First Bin set to 0x{0:x}\n", dwFirstBin), "UpdateFirstBin");
            if (iRet < 0)
            {
                return iRet;
            }

            // This is the value that ComputeFrameSize and ComputeFrameSizePixels read back to size
            // frames.
            iRet = this.DoWriteDeviceReg(COBALT_REG_ACCESS, COBALT_REG_NUM_BINNED_PIXELS, dwNumPixels);
            Utils.FPRODebug_Trace(String.Format("Num Binned pixels= 0x{0:x}\n", dwNumPixels), "UpdateFirstBin");
            Utils.FPRODebug_Trace("LEAVING...\n", "UpdateFirstBin");
            return iRet;
        }

    }
}
