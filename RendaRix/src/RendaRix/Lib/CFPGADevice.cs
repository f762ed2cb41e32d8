/*
 * Holds the FPGA register numbers, the masks and shifts for fields inside those register values
 * (masks reach bit 31), and static helpers that turn a black level into register form and back for
 * the GSENSE400, 4040 and 6060 sensors. Most masks are pre-shifted, so a field value v is written
 * as (v << SHIFT) & MASK and read as (reg & MASK) >> SHIFT. The binning, first-bin and
 * calculated-column masks are instead 16-bit masks applied after shifting. The gain table classes
 * take their register, shift and mask from here, and the 6060 black level helpers call the 4040
 * ones.
 */
namespace RendaRix.Lib
{
    #region CFPGADevice Class definition

    /// <summary>
    /// Base class which provides the meaningful translations from parameters
    /// (eg. exposure time, gain, blacklevel, etc...) to register values for programming the camera.
    /// </summary>
    internal class CFPGADevice
    {
        #region CFPGADevice Defines

        #region Registers

        //----------------------------------------------------------------
        // Defines for each FPGA register (16bit).  Note that each 1's
        // digit value is the register number; ie. FIRMWARE_REV_REG=0,
        // SENSOR_1_REG=1, SENSOR_2_REG=2, etc...
        //
        public const uint FIRMWARE_REV_REG = 0;
        public const uint SENSOR_1_REG = 1;
        public const uint SENSOR_2_REG = 2;
        public const uint SENSOR_3_REG = 3;
        public const uint SENSOR_4_REG = 4;
        public const uint SENSOR_5_REG = 5;
        public const uint SENSOR_6_REG = 6;
        public const uint SENSOR_7_REG = 7;
        public const uint SENSOR_8_REG = 8;
        public const uint CONTROL_REG = 9;
        public const uint CONFIG_REG = 10;
        public const uint RESETWP_REG = 11;
        public const uint TEST_REG = 12;
        public const uint FRAMEINTERVAL_REG = 13;
        public const uint FRAME_COUNT_REG = 14;
        public const uint EXPOSURE_ROWS_REG = 15;
        public const uint TPC_SELECT_REG = 16;
        public const uint TBS_TX2_REG = 17;
        public const uint TS_TRTS_REG = 18;
        public const uint TAZ_VTZ_REG = 19;
        public const uint TAB_CINITB_REG = 20;
        public const uint TADR_CINITT_REG = 21;
        public const uint TADS_REG = 22;
        public const uint TWS_REG = 23;
        public const uint SYNC_SYNC_REG = 24;
        public const uint RS1_BLS1_REG = 25;
        public const uint RS2_BLS2_REG = 26;
        public const uint RST1_RESET_REG = 27;
        public const uint RST2_REG = 28;
        public const uint TINITO1_SAMB1_REG = 29;
        public const uint TINITO2_SAMB2_REG = 30;
        public const uint TINITE1_SAMT1_REG = 31;
        public const uint TINITE2_SAMT2_REG = 32;
        public const uint TSO1_READ1_REG = 33;
        public const uint TSO2_READ2_REG = 34;
        public const uint TSE1_CPC1_REG = 35;
        public const uint TSE2_CPC2_REG = 36;
        public const uint TAC1_TAC1_REG = 37;
        public const uint TAC2_TAC2_REG = 38;
        public const uint TRD1_REG = 39;
        public const uint TRD2_REG = 40;
        public const uint HDR1_HDR1_REG = 41;
        public const uint HDR2_REG = 42;
        public const uint HDR3_REG = 43;
        public const uint TX1_TX1_REG = 44;
        public const uint TX2_TX2_REG = 45;
        public const uint TX3_TX3_REG = 46;
        public const uint ROW_FOT_REG = 47;
        public const uint READ_RESETCLOCKCOUNTS_REG = 48;
        public const uint BINNING_REG = 49;
        public const uint FOCUS_FRAME_START_OFFSET_REG = 50;
        public const uint FOCUS_FRAME_STOP_OFFSET_REG = 51;
        public const uint IMAGE_START_OFFSET_REG = 52;
        public const uint IMAGE_STOP_OFFSET_REG = 53;
        public const uint FLUSH_BLANKTIME_REG = 54;
        public const uint ILLUMINATION_DELAY_REG = 55;
        public const uint SHUTTER_DELAY_REG = 56;
        public const uint FOCUS_FRAME_NUM_REG = 57;
        public const uint AUXIO_REG = 58;
        public const uint LED_DURATION_REG = 60;
        /// <summary>
        /// The defines are not in ascending order: FRAMEACK_REG (108) comes before
        /// FPGA_TEMP_REGISTER (75), and 59 has no define, so look a register up by its value rather
        /// than by its place in the list.
        /// </summary>
        public const uint FRAMEACK_REG = 108;
        public const uint FPGA_TEMP_REGISTER = 75;
        public const uint SENSOR_READ1_REG = 118;
        public const uint SENSOR_READ2_REG = 119;
        public const uint SENSOR_READ3_REG = 120;
        public const uint SENSOR_READ4_REG = 121;
        public const uint SENSOR_READ5_REG = 122;
        public const uint SENSOR_READ6_REG = 123;
        public const uint SENSOR_READ7_REG = 124;
        public const uint SENSOR_READ8_REG = 125;
        public const uint SYSTEM_STATUS2_REG = 126;
        public const uint SYSTEM_STATUS1_REG = 127;
        public const uint DUMMY_CONFIG_REG = 162;
        public const uint FIRST_BINSIZE_REG = 171;
        public const uint FIRST_BINNED_PIXELS_REG = 172;
        public const uint CALCULATED_START_REG = 173;
        public const uint CALCULATED_STOP_REG = 174;
        public const uint SENSOR_READOUT_REG = 175;
        /// <summary>
        /// Highest register number; every register defined above, up to SENSOR_READOUT_REG at 175,
        /// lies below it.
        /// </summary>
        public const uint MAX_REG = 255;
        #endregion

        #region Bits

        //----------------------------------------------------------------
        // Defines for individual non-Spec defined Bitfields.
        //
        //CONTROL_REG Mask
        public const uint CONTROLREG_ENABLECAPTURE = 0x00000001;
        /// <summary>
        /// Together the CONTROL_REG defines cover bits 0 to 30 with no overlap: single flags at
        /// bits 0 to 11, 21 and 22, and multi-bit fields at 12 to 20 and 23 to 30, leaving only bit
        /// 31 unassigned.
        /// </summary>
        public const uint CONTROLREG_ABORTCAPTURE = 0x00000008;
        public const uint CONTROLREG_TRAINING_ENABLE = 0x00000010;
        public const uint CONTROLREG_LEDON = 0x00000080;
        public const uint CONTROLREG_ILLUMINATIONON = 0x00000400;
        public const uint CONTROLREG_SHUTTEROVERRIDE = 0x00000100;
        public const uint CONTROLREG_SHUTTEROPEN = 0x00000200;
        public const uint CONTROLREG_READ_SENSOR = 0x00000040;
        public const uint CONTROLREG_WRITE_SENSOR = 0x00000020;
        public const uint CONTROLREG_ENDCAPTURE = 0x00000800;

        public const uint CONTROLREG_SENSORTEMP_EXP_ENABLE = 4194304; // 1<<22

        /// <summary>
        /// Temperature set point is a 9-bit field at bits 12 to 20, so it holds 0 to 511; for
        /// example 100 &lt;&lt; 12 gives 0x64000, which lies inside the mask.
        /// </summary>
        public const uint CONTROLREG_TEMPSETPOINT_MASK = 0x001FF000;
        public const uint CONTROLREG_TEMPSETPOINT_SHIFT = 12;

        /// <summary>
        /// Eight-bit field at bits 23 to 30, holding 0 to 255.
        /// </summary>
        public const uint CONTROLREG_SHUTTER_FPT_MASK = 0x7F800000;
        public const uint CONTROLREG_SHUTTER_FPT_SHIFT = 23;

        /// <summary>
        /// Bits 1 and 2, written in decimal; they sit between ENABLECAPTURE at bit 0 and
        /// ABORTCAPTURE at bit 3.
        /// </summary>
        public const uint CONTROLREG_EXTERNALTRIGGER_ENABLE = 2; //1<<1
        public const uint CONTROLREG_EXTERNALTRIGGER_DIRECTION = 4; //1<<2
        public const uint CONTROLREG_EXPOSE_IMMEDIATE = 2097152; // 1<<21


        //CONFIG_REG Fields Defines...
        public const uint CONFIGREG_IMAGEDATA_ENABLE = 1 << 9;
        /// <summary>
        /// CONFIG_REG layout: pixel depth in bits 0 to 3, pixel LSB in bits 4 to 7, dummy pixels at
        /// bit 8, image data at bit 9, and HDR mode at bit 27.
        /// </summary>
        public const uint CONFIGREG_DUMMYPIXEL_ENABLE = 1 << 8;
        public const uint CONFIGREG_HDRMODE_ENABLE = 1 << 27;

        public const uint CONFIGREG_PIXELDEPTH_MASK = 0x0000000F;
        public const int CONFIGREG_PIXELDEPTH_SHIFT = 0;

        public const uint CONFIGREG_PIXELLSB_MASK = 0x000000F0;
        public const int CONFIGREG_PIXELLSB_SHIFT = 4;

        /// <summary>
        /// X and Y binning are 4-bit fields at bits 19 to 22 and 23 to 26, each holding 0 to 15; an
        /// X value of 2 becomes 2 &lt;&lt; 19 = 0x100000.
        /// </summary>
        public const uint CONFIGREG_XBIN_MASK = 0x00780000;
        public const int CONFIGREG_XBIN_SHIFT = 19;

        public const uint CONFIGREG_YBIN_MASK = 0x07800000;
        public const int CONFIGREG_YBIN_SHIFT = 23;

        //TEST_REG Fields Defines...
        public const uint TESTREG_THUMBNAIL_CAPTURE = (1);
        public const uint TESTREG_ENABLETESTPATTERN = (1 << 1);
        public const uint TESTREG_FORMAT_ROWTYPE = (1 << 2);
        public const uint TESTREG_EXTTRIG_EXPOSE_CTRL = (1 << 6);
        public const uint TESTREG_LDCMODE_ENABLE = (1 << 7);
        /// <summary>
        /// Two-bit field at bits 9 and 10, so exposure type values run 0 to 3.
        /// </summary>
        public const uint TESTREG_EXPTYPE_MASK = 0x00000600;
        public const uint TESTREG_EXPTYPE_SHIFT = 9;
        public const uint TESTREG_ACKNAK_ENABLE = (1 << 11);
        /// <summary>
        /// The U suffix is needed because 1 &lt;&lt; 31 as an int is negative and cannot be a uint
        /// constant.
        /// </summary>
        public const uint TESTREG_THUMBNAIL_GET = (1U << 31);

        public const uint TESTREG_FRAME_TYPE_MASK = 0xE0000000;
        public const int TESTREG_FRAME_TYPE_SHIFT = 29;

        //RESETWP_REG Bitfield definitions...
        public const uint RESETREG_CYPRESS_PROM_WP = (1 << 0);
        public const uint RESETREG_FPGA_PROM_WP = (1 << 1);
        public const uint RESETREG_CYPRESS_RESET = (1 << 2);
        public const uint RESETREG_SENSOR_RESET = (1 << 3);
        public const uint RESETREG_FPGA_FULL_RESET = (1 << 4);
        /// <summary>
        /// Written as 0x40, this is bit 6; bit 5 has no reset define.
        /// </summary>
        public const uint RESETREG_FPGA_WARM_RESET = (0x40);

        //FRAMEINTERVAL_REG of FPGA Bitfield Definitions...
        public const uint FRAMEINTERVAL_FRAMEINTERVAL_MASK = 0x7FFFFFFF;
        public const int FRAMEINTERVAL_FRAMEINTERVAL_SHIFT = 0;

        //row/col Bit-field Defines...
        public const uint FOCUS_ROW_MASK = 0x0FFFC000;
        public const int FOCUS_ROW_SHIFT = 14;

        public const uint FOCUS_COL_MASK = 0x00003FFF;
        public const int FOCUS_COL_SHIFT = 0;

        // GSENSE400 Registers/Bits...
        public const uint G400_BLACKSUN_REG = 5;
        public const uint G400_BLACKLEVEL_LOW_REG = 5;
        public const uint G400_BLACKLEVEL_HIGH_REG = 6;

        // GSENSE4040 Registers/Bits...
        public const uint G4040_BLACKSUN_LDR_REG = 4;
        public const uint G4040_BLACKSUN_HDR_REG = 165; //320+5
        public const uint G4040_BLACKLEVEL_LDR_REG = 5;
        public const uint G4040_BLACKLEVEL_HDR_REG = 6;

        // GSENSE6060 Registers/Bits...
        public const uint G6060_BLACKSUN_LDR_REG = 4;
        public const uint G6060_BLACKSUN_HDR_REG = 11;
        public const uint G6060_BLACKLEVEL_LDR_REG = 5;
        public const uint G6060_BLACKLEVEL_HDR_REG = 6;

        /// <summary>
        /// LMASK is the top byte after shifting, and LLMASK is the same 8 bits before shifting,
        /// used on the read path; with the 6-bit HMASK the black level totals 14 bits.
        /// </summary>
        public const uint G400_BLACKLEVEL_LMASK = 0xFF000000;
        public const uint G400_BLACKLEVEL_LLMASK = 0x000000FF;
        public const int G400_BLACKLEVEL_LSHIFT = 24;
        public const uint G400_BLACKLEVEL_HMASK = 0x0000003F;
        public const int G400_BLACKLEVEL_HSHIFT = 8;
        public const uint G400_BLACKSUN_MASK = 0x0000003F;
        public const int G400_BLACKSUN_SHIFT = 0;

        /// <summary>
        /// Black level fields are 16 bits wide, LDR at bits 5 to 20 and HDR at bits 3 to 18, while
        /// black sun is 6 bits at 7 to 12 in both registers.
        /// </summary>
        public const uint G4040_BLACKLEVEL_LDR_MASK = 0x1FFFE0;
        public const int G4040_BLACKLEVEL_LDR_SHIFT = 5;
        public const uint G4040_BLACKLEVEL_HDR_MASK = 0x7FFF8;
        public const int G4040_BLACKLEVEL_HDR_SHIFT = 3;
        public const uint G4040_BLACKSUN_LDR_MASK = 0x00001F80;
        public const int G4040_BLACKSUN_LDR_SHIFT = 7;
        public const uint G4040_BLACKSUN_HDR_MASK = 0x00001F80;
        public const int G4040_BLACKSUN_HDR_SHIFT = 7;

        /// <summary>
        /// These masks and shifts equal the GSENSE4040 values one for one.
        /// </summary>
        public const uint G6060_BLACKLEVEL_LDR_MASK = 0x1FFFE0;
        public const int G6060_BLACKLEVEL_LDR_SHIFT = 5;
        public const uint G6060_BLACKLEVEL_HDR_MASK = 0x7FFF8;
        public const int G6060_BLACKLEVEL_HDR_SHIFT = 3;
        public const uint G6060_BLACKSUN_LDR_MASK = 0x00001F80;
        public const int G6060_BLACKSUN_LDR_SHIFT = 7;
        public const uint G6060_BLACKSUN_HDR_MASK = 0x00001F80;
        public const int G6060_BLACKSUN_HDR_SHIFT = 7;

        /// <summary>
        /// Single-bit fields: horizontal scan at bit 12 and vertical scan at bit 2.
        /// </summary>
        public const uint SENSOR7_HSCAN_MASK = 0x00001000;
        public const int SENSOR7_HSCAN_SHIFT = 12;
        public const uint SENSOR7_VSCAN_MASK = 0x00000004;
        public const int SENSOR7_VSCAN_SHIFT = 2;

        // Generic GAIN regs...
        public const uint GENERIC_LOWGAIN_REG = 7;
        public const uint GENERIC_HIGHGAIN_REG = 7;
        // Generic GAIN masks...
        public const uint GENERIC_LOWGAIN_MASK = 0x001C0000;
        public const int GENERIC_LOWGAIN_SHIFT = 18;
        public const uint GENERIC_HIGHGAIN_MASK = 0x00038000;
        public const int GENERIC_HIGHGAIN_SHIFT = 15;

        // GSENSE400 GAIN regs...
        public const uint G400_LOWGAIN_REG = 7;
        public const uint G400_HIGHGAIN_REG = 7;
        // GSENSE400 GAIN masks...
        public const uint G400_LOWGAIN_MASK = 0x001C0000;
        public const int G400_LOWGAIN_SHIFT = 18;
        public const uint G400_HIGHGAIN_MASK = 0x00038000;
        public const int G400_HIGHGAIN_SHIFT = 15;

        // GSENSE4040 GAIN regs...
        public const uint G4040_LOWGAIN_REG = 3;
        public const uint G4040_HIGHGAIN_REG = 163;
        // GSENSE4040 GAIN masks...
        public const uint G4040_LOWGAIN_MASK = 0x000FC000;
        public const int G4040_LOWGAIN_SHIFT = 14;
        public const uint G4040_HIGHGAIN_MASK = 0x01F80000;
        public const int G4040_HIGHGAIN_SHIFT = 19;

        // GSENSE6060 GAIN regs...
        public const uint G6060_LOWGAIN_REG = 3;
        public const uint G6060_HIGHGAIN_REG = 163;
        // GSENSE6060 GAIN masks...
        public const uint G6060_LOWGAIN_MASK = 0x000FC000;
        public const int G6060_LOWGAIN_SHIFT = 14;
        public const uint G6060_HIGHGAIN_MASK = 0x01F80000;
        public const int G6060_HIGHGAIN_SHIFT = 19;

        // AUXIO_REG definitions
        public const int AUXIO_DIR_SHIFT = 4;
        public const int AUXIO_STATE_SHIFT = 0;

        public const uint AUXIO_DIR1_MASK = 0x10;
        public const uint AUXIO_DIR2_MASK = 0x20;
        public const uint AUXIO_DIR3_MASK = 0x40;
        public const uint AUXIO_DIR4_MASK = 0x80;

        public const uint AUXIO_STATE1_MASK = 0x1;
        public const uint AUXIO_STATE2_MASK = 0x2;
        public const uint AUXIO_STATE3_MASK = 0x4;
        public const uint AUXIO_STATE4_MASK = 0x8;

        public const int AUXIO_SERIAL_INVERT_SHIFT = 8;
        public const uint AUXIO_SERIAL_INVERT_MASK = 0x100;

        //StatusReg1 Bit-Field Defines...
        public const uint STATUS1_BASETEMP_MASK = 0xFFFF0000;
        public const int STATUS1_BASETEMP_SHIFT = 16;
        public const uint STATUS1_SENSORTEMP_MASK = 0x0000FFFF;
        public const int STATUS1_SENSORTEMP_SHIFT = 0;
        public const int STATUS1_AUXIN_STATE_SHIFT = 28;

        // Frame Acknowledge Register
        public const uint FRAMEACK_ACK = (0x1 << 0);
        public const uint FRAMEACK_RESEND = (0x1 << 1);
        public const uint FRAMEACK_FLUSH = (0x1 << 2);

        // ILLUMINATION_DELAY_REG definitions
        public const uint ILLUMINATION_OFFDELAY_MASK = 0xFFFF0000;
        public const int ILLUMINATION_OFFDELAY_SHIFT = 16;
        public const uint ILLUMINATION_ONDELAY_MASK = 0x0000FFFF;
        public const int ILLUMINATION_ONDELAY_SHIFT = 0;

        // SHUTTER_DELAY_REG definitions
        public const uint SHUTTER_CLOSEDELAY_MASK = 0xFFFF0000;
        public const int SHUTTER_CLOSEDELAY_SHIFT = 16;
        public const uint SHUTTER_OPENDELAY_MASK = 0x0000FFFF;
        public const int SHUTTER_OPENDELAY_SHIFT = 0;

        // DUMMY_CONFIG_REG definitions
        public const uint DUMMYCONFIG_POSTDUMMY_COUNT_MASK = 0x00fff000;
        public const int DUMMYCONFIG_POSTDUMMY_COUNT_SHIFT = 12;
        public const uint DUMMYCONFIG_PREDUMMY_COUNT_MASK = 0x00000fff;
        public const int DUMMYCONFIG_PREDUMMY_COUNT_SHIFT = 0;

        // SYSTEM_STATUS2_REG bitfields
        public const uint CMS_MASK = 3;
        public const int CMS_SHIFT = 0;
        public const uint CB_SENSOR_READOUT_MASK = 15;
        public const int CB_SENSOR_READOUT_SHIFT = 0;
        public const uint HSTATES_NUM_MASK = 255;
        public const int HSTATES_NUM_SHIFT = 0;
        /// <summary>
        /// Two-bit field at bits 29 and 30.
        /// </summary>
        public const uint CLOCK_FREQ_MUX_MASK = 0x60000000;
        public const int CLOCK_FREQ_MUX_SHIFT = 29;

        // computed binning/cropping register bitfields...
        public const int FIRST_HORIZONTAL_BIN_SHIFT = 0;
        public const int FIRST_VERTICAL_BIN_SHIFT = 16;
        public const uint FIRST_BIN_MASK = 0xffff;

        /// <summary>
        /// Same post-shift convention, with horizontal in the low 16 bits and vertical in the high
        /// 16.
        /// </summary>
        public const int BINNING_HORIZONTAL_SHIFT = 0;
        public const int BINNING_VERTICAL_SHIFT = 16;
        public const int BINNING_BINNED_HORIZONTAL_PIXELS_SHIFT = 0;
        public const int BINNING_BINNED_VERTICAL_PIXELS_SHIFT = 16;
        public const uint BINNING_MASK = 0xffff;

        /// <summary>
        /// Start and stop columns are read from the upper 16 bits as (reg &gt;&gt; 16) &amp;
        /// 0xffff.
        /// </summary>
        public const int CALCULATED_START_COL_SHIFT = 16;
        public const uint CALCULATED_START_COL_MASK = 0xffff;
        
        public const int CALCULATED_STOP_COL_SHIFT = 16;
        public const uint CALCULATED_STOP_COL_MASK = 0xffff;

        /// <summary>
        /// Mask with all 32 bits set.
        /// </summary>
        public const uint WRITEALL_BITMASK = 0xffffffff;
        #endregion

        #endregion

        #region CFPGADevice Public methods

        /// <summary>
        /// Splits a black level across two registers: the low 8 bits go to the top byte of register
        /// 5, and bits 8 to 13 go to bits 0 to 5 of register 6. For example 0x1234 gives reg5
        /// 0x34000000 and reg6 0x12. Bits above 13 are dropped, so 0x4000 writes zeros.
        /// </summary>
        public static void BlackLevelValueToRegister400(uint uiBlackLevel, out uint ruiReg5, out uint ruiReg6)
        {
            ruiReg5 = (((uiBlackLevel) << G400_BLACKLEVEL_LSHIFT) & G400_BLACKLEVEL_LMASK);
            ruiReg6 = ((((uiBlackLevel) >> G400_BLACKLEVEL_HSHIFT) & G400_BLACKLEVEL_HMASK));
        }

        /// <summary>
        /// Inverse of BlackLevelValueToRegister400: the top byte of reg5 becomes the low 8 bits and
        /// the low 6 bits of reg6 become bits 8 to 13, so 0x34000000 and 0x12 give back 0x1234.
        /// </summary>
        public static uint BlackLevelRegisterToValue400(uint ruiReg5, uint ruiReg6)
        {
            return ((((ruiReg5) >> G400_BLACKLEVEL_LSHIFT) & G400_BLACKLEVEL_LLMASK) |
                    (((ruiReg6) & G400_BLACKLEVEL_HMASK) << G400_BLACKLEVEL_HSHIFT));
        }

        /// <summary>
        /// Builds a 16-bit value: the low byte holds the value's bits 0 to 5 plus the 0x80 lockout
        /// bit, and the high byte holds ((value - low byte) &gt;&gt; 6) &amp; 0xFF. For example
        /// 1000 gives low byte 0xA8 (168), 1000 - 168 = 832 = 0x340, and the result is 0xD00 | 0xA8
        /// = 0xDA8.
        /// </summary>
        public static uint BlackLevelValueToRegister4040(uint uiBlackLevel)
        {
            uint l_uiLSB = uiBlackLevel & 0x3f;

            // Set the Black Sun lockout bits...
            l_uiLSB |= 0x80;

            // For values below the low byte the unsigned subtraction wraps. For example 100 gives
            // low byte 0xA4, and 100 - 164 masked to 16 bits is 0xFFC0, so the register value is
            // 0xFFA4.
            uint l_ui16BitValue = (uiBlackLevel - l_uiLSB) & 0xffff;

            // The difference is a multiple of 64, so shifting left by 2 moves its bits 6 to 13
            // exactly into bits 8 to 15.
            l_ui16BitValue = (l_ui16BitValue << 2) & 0xFF00;

            return l_ui16BitValue | l_uiLSB;
        }

        /// <summary>
        /// Undoes BlackLevelValueToRegister4040 by shifting the high byte back down by 2 and adding
        /// the low byte, including its 0x80. 0xDA8 gives 0x340 + 0xA8 = 1000.
        /// </summary>
        public static uint BlackLevelRegisterToValue4040(uint uiRegValue)
        {
            uint l_ui16BitValue = ((uiRegValue & 0xFF00) >> 2);

            l_ui16BitValue += (uiRegValue & 0xFF);

            // The 14-bit mask (0x3FFF) drops any carry, so every input of 14 bits or fewer comes
            // back unchanged. The wrapped case 0xFFA4 gives 0x3FC0 + 0xA4 = 0x4064, which masks to
            // 100.
            return (l_ui16BitValue & CFPGADevice.FOCUS_COL_MASK);
        }

        /// <summary>
        /// GSENSE6060 uses the same black level encoding as GSENSE4040.
        /// </summary>
        public static uint BlackLevelValueToRegister6060(uint uiBlackLevel)
        {
            return BlackLevelValueToRegister4040(uiBlackLevel);
        }

        public static uint BlackLevelRegisterToValue6060(uint uiRegValue)
        {
            return BlackLevelRegisterToValue4040(uiRegValue);
        }

        #endregion
    };

    #endregion
}
