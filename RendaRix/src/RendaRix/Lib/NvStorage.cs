/*
 * Reads and writes the camera's non-volatile storage through the driver's command channel.
 * SaveNvData and ReadNvData check their arguments, ask the camera for its storage limits through
 * GetNvStorageInfo, reject any range past the reported maximum, and then hand off to DoWriteNvData
 * or DoReadNvData, which split the transfer at 256-byte page boundaries. A write is wrapped
 * between EnableFx3EEPromWrite(true) and a final EnableFx3EEPromWrite(false), each a
 * read-modify-write of bit 0 of FPGA register 11 over I2C. _uiCmdBuffer is shared by the
 * write-enable step and the page writes, so calls on one instance have to run one at a time.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace RendaRix.Lib
{
    internal class NvStorage
    {
        /// <summary>
        /// A 7-bit device ID is shifted left one place and this bit is placed in bit 0 to mark a
        /// read.
        /// </summary>
        public const byte I2C_READCMD_BIT = 0x01; /* Once the Bit is set, its a READ cmd else WRITE cmd */
        public const byte I2C_DEVICE_ID_FPGA = 0x31;

        public const byte I2C_DEVICE_ID_FX3_FW_EEPROM = 0x50;
        /// <summary>
        /// The firmware EEPROM and the config EEPROM share device ID 0x50. They are told apart only
        /// by the offset constants below.
        /// </summary>
        public const byte I2C_DEVICE_ID_FX3_CONFIG_EEPROM = 0x50;

        /* EEPROM Address for Data Storage */
        public const uint FLICAM_FX3_FW_OFFSET = 0x00000;
        /// <summary>
        /// 0x38000 + 0x8000 = 0x40000, so the config region ends exactly at
        /// LANVENO_FXEEPROM_MAX_LENGTH.
        /// </summary>
        public const uint FLICAM_FX3_CONFIG_OFFSET = 0x38000;
        public const uint FLICAM_FX3_CONFIG_SIZE_MAX = 0x8000;

        public const uint FLICAM_ERROR_MSG_MAX_LENGTH = 1024;

        /// <summary>
        /// For the FPGA ID 0x31, (0x31 &lt;&lt; 1) | 1 gives 0x63 for a read, and the write form
        /// gives 0x62.
        /// </summary>
        private byte I2C_DEVICE_ID_TO_I2CREAD(byte id) { return (byte)((id << 1) | I2C_READCMD_BIT); }
        private byte I2C_DEVICE_ID_TO_I2CWRITE(byte id) { return (byte)(id << 1); }

        /*  FX3 EEPROM Specific Defines */
        private const uint LANVENO_FXEEPROM_PAGESIZE = 256; /* Erase per Page = 256 Bytes */
        private const uint LANVENO_FXEEPROM_MAX_LENGTH = 0x40000; /* 256KBytes */
        private const uint LANVENO_FXEEPROM_MAX_READ_CHUNK = 256;
        private const uint LANVENO_FXEEPROM_MAX_WRITE_CHUNK = 256;
        private const uint LANVENO_FXEEPROM_MAX_WRITE_HDRSIZE = 16;
        private const uint LANVENO_FXEEPROM_IMAGE_HDRSIZE = 4;
        private const uint LANVENO_FXEEPROM_IMAGE_TRAILERSIZE = 4;
        /// <summary>
        /// 56 * 256 - 4 - 4 - 256 = 14072 bytes.
        /// </summary>
        private const uint LANVENO_FXEEPROM_IMAGE_MAX_SIZE = (56*LANVENO_FXEEPROM_PAGESIZE-LANVENO_FXEEPROM_IMAGE_HDRSIZE-LANVENO_FXEEPROM_IMAGE_TRAILERSIZE-LANVENO_FXEEPROM_PAGESIZE);

        private const uint FLICAM_PROG_CMD_BUFFER_SIZE = 512;

        private readonly ICamDriverInterface _cameraDevice;

        /// <summary>
        /// A write packet is a 10-byte header plus up to 256 data bytes, so 266 bytes at most fit
        /// in these 512.
        /// </summary>
        private readonly byte[] _uiCmdBuffer = new byte[FLICAM_PROG_CMD_BUFFER_SIZE];
        private readonly byte[] _uiVerifyBuffer = new byte[FLICAM_PROG_CMD_BUFFER_SIZE];

        public NvStorage(ICamDriverInterface camDevice)
        {
            _cameraDevice = camDevice;
        }

        /// <summary>
        /// Returns the number of bytes written. It returns -1 for null input, a failed info query,
        /// a range error or a failed enable or write, and 0 for a zero length. The Debug.Assert
        /// calls stop only debug builds.
        /// </summary>
        public int SaveNvData(uint uiOffset, byte[] nvData, uint uiLength)
        {
            if (nvData == null || _cameraDevice == null)
            {
                Debug.Assert(false, $@"Invalid Argument {nameof(nvData)}, {nameof(_cameraDevice)}");
                return -1;
            }

            if (uiLength == 0)
            {
                Debug.Assert(false, $@"Invalid Argument {nameof(uiLength)}");
                return 0;
            }

            var iNvBytesWritten = -1;

            // The limits are queried on every call, and the base address is discarded.
            var iResult = GetNvStorageInfo(out _, out var uiMaxLength);
            if (iResult >= 0)
            {
                // With a maximum of 0x8000, offset 0x7F00 with length 0x100 totals 0x8000 and
                // passes, while length 0x101 is rejected.
                if (uiOffset + uiLength <= uiMaxLength)
                {
                    if (EnableFx3EEPromWrite(true))
                    {
                        iNvBytesWritten = DoWriteNvData(uiOffset, nvData, uiLength);
                        if (iNvBytesWritten >= 0)
                            Utils.FPRODebug_Info($"Wrote {iNvBytesWritten} bytes to NV Storage on camera!", nameof(SaveNvData));
                        else
                            Utils.FPRODebug_Error("Error writing NV Data to camera- check the device!", nameof(SaveNvData));
                    }
                    else
                        Utils.FPRODebug_Error("Error Enabling EEPROM Writes- check the device!", nameof(SaveNvData));
                }
                else
                    Utils.FPRODebug_Error($"Error offset ({uiOffset}) + length ({uiLength}) out of range.  Max= {uiMaxLength}", nameof(SaveNvData));
            }

            // This runs on every path after the argument checks, even when the query or the range
            // check failed, and puts the bit back in its write-disabled state. Its result is
            // ignored, so the return value reflects only the data write.
            EnableFx3EEPromWrite(false);


            return iNvBytesWritten;
        }

        public int ReadNvData(uint uiOffset, byte[] nvData, uint uiLength)
        {
            if (nvData == null || _cameraDevice == null)
            {
                Debug.Assert(false, $@"Invalid Argument {nameof(nvData)}, {nameof(_cameraDevice)}");
                return -1;
            }

            if (uiLength == 0)
            {
                Debug.Assert(false, $@"Invalid Argument {nameof(uiLength)}");
                return 0;
            }

            // No write enable is needed for reads. A failed limit query returns -1 before any data
            // is requested.
            var iResult = GetNvStorageInfo(out _, out var uiMaxLength);
            if (iResult < 0)
            {
                return -1;
            }

            var iNvBytesRead = -1;
            if (uiOffset + uiLength <= uiMaxLength)
            {
                iNvBytesRead = DoReadNvData(uiOffset, nvData, uiLength);
                if (iNvBytesRead >= 0)
                    Utils.FPRODebug_Info($"Read {iNvBytesRead} bytes from NV Storage on camera!", nameof(ReadNvData));
                else
                    Utils.FPRODebug_Error("Error reading NV Data from camera- check the device!", nameof(ReadNvData));
            }
            else
                Utils.FPRODebug_Error($"Error offset ({uiOffset}) + length ({uiLength}) out of range.  Max= {uiMaxLength}", nameof(ReadNvData));

            return iNvBytesRead;
        }

        private int DoReadNvData(uint uiOffset, byte[] pBuffer, uint uiBufferLength)
        {
            if (pBuffer == null)
            {
                Debug.Assert(false, nameof(pBuffer));
                return -1;
            }

            if (uiBufferLength == 0)
            {
                return 0;
            }

            // Only the first 10 bytes are sent: two command bytes, then the 4-byte offset at index
            // 2 and the 4-byte length at index 6.
            var rBuf = new byte[16];
            var iTotalBytesRead = 0;
            uint uiPageOffset = 0;
            var uiDataLength = uiBufferLength;

            while (iTotalBytesRead >= 0 && uiDataLength > 0)
            {
                // A chunk never crosses a 256-byte page. For offset 0x1F0 and length 64, the first
                // chunk is 256 - 0xF0 = 16 bytes and the second is 48 bytes starting at 0x200.
                var maxRead = (LANVENO_FXEEPROM_PAGESIZE - (uiOffset % LANVENO_FXEEPROM_PAGESIZE));
                var uiBytesToRead = (maxRead >= uiDataLength) ? uiDataLength : maxRead; // Indirect Read Limit is 256 Bytes per Request

                /* Prepare IR Read command */
                rBuf[0] = 2;
                rBuf[1] = 18;

                Utils.Uint32ToBuf(uiOffset, rBuf, 2, 4);
                Utils.Uint32ToBuf(uiBytesToRead, rBuf, 6, 4);

                var recvRes = new byte[uiBytesToRead];
                // uiBytesToRead is passed by ref, so the copy and all four counters advance by
                // whatever value the driver leaves in it.
                var iRecvRes = _cameraDevice.SendRecvCommand(rBuf, 10, recvRes, ref uiBytesToRead);
                if (iRecvRes >= 0)
                {
                    Array.Copy(recvRes, 0, pBuffer, uiPageOffset, uiBytesToRead);
                    
                    uiDataLength -= uiBytesToRead;
                    iTotalBytesRead += (int)uiBytesToRead;
                    uiPageOffset += uiBytesToRead;
                    uiOffset += uiBytesToRead;
                }
                else
                    iTotalBytesRead = -1;

            }

            return iTotalBytesRead;
        }

        /// <summary>
        /// pDataBuf is not null-checked here. Only SaveNvData's checks guard it.
        /// </summary>
        private int DoWriteNvData(uint uiOffset, byte[] pDataBuf, uint uiDataLen)
        {
            var iTotalBytesWritten = 0;
            uint uiPageOffset = 0;

            while (iTotalBytesWritten >= 0 && uiDataLen > 0)
            {
                var maxWrite = (LANVENO_FXEEPROM_PAGESIZE - (uiOffset % LANVENO_FXEEPROM_PAGESIZE));
                var uiBytesToWrite = (maxWrite >= uiDataLen) ? uiDataLen : maxWrite; // Indirect Write Limit is 256 Bytes per Request

                /* Prepare IR Write command */
                Array.Clear(_uiCmdBuffer, 0, _uiCmdBuffer.Length);
                _uiCmdBuffer[0] = 1;
                _uiCmdBuffer[1] = 17;
                Utils.Uint32ToBuf(uiOffset, _uiCmdBuffer, 2, 4);
                Utils.Uint32ToBuf(uiBytesToWrite, _uiCmdBuffer, 6, 4);
                // The payload starts at index 10, right after the header.
                Array.Copy(pDataBuf, uiPageOffset, _uiCmdBuffer, 10, uiBytesToWrite);

                var bufLen = uiBytesToWrite + 10;
                if (_cameraDevice.SendCommand(_uiCmdBuffer, bufLen) >= 0)
                {
                    // Each successful chunk costs 50 ms. A page-aligned 1024-byte write takes four
                    // chunks, so at least 200 ms.
                    Thread.Sleep(50); /* Give the camera some time to complete the EEPROM Write op */
                    uiOffset += uiBytesToWrite;
                    iTotalBytesWritten += (int)uiBytesToWrite;
                    uiPageOffset += uiBytesToWrite;
                    uiDataLen -= uiBytesToWrite;
                }
                else
                {
                    // uiOffset has not yet advanced, so the message reports the failed chunk's
                    // start.
                    Utils.FPRODebug_Error($"Error programming {uiBytesToWrite} bytes at offset 0x{uiOffset:X}", nameof(DoWriteNvData));
                    iTotalBytesWritten = -1;
                }
            }

            return iTotalBytesWritten;
        }

        private bool EnableFx3EEPromWrite(bool enable)
        {
            var bResult = true;
            var bDoSet = false;

            // The 0xFF fill is overwritten by the 2-byte read request, which is all that gets
            // sent.
            for (int i = 0; i < _uiCmdBuffer.Length; i++) { 
                _uiCmdBuffer[i] = 0xFF;
            }

            
            /* Read */
            _uiCmdBuffer[0] = I2C_DEVICE_ID_TO_I2CREAD(I2C_DEVICE_ID_FPGA);
            _uiCmdBuffer[1] = 11;
            var uiBytesRead = 4U;
            if (_cameraDevice.SendRecvCommand(_uiCmdBuffer, 2, _uiVerifyBuffer, ref uiBytesRead) >= 0)
            {
                // The four returned bytes are assembled most-significant first, so 00 00 00 01
                // gives 1.
                var regVal = unchecked((uint)(_uiVerifyBuffer[0] & 0xFF)) << 24;
                regVal |= unchecked((uint)(_uiVerifyBuffer[1] & 0xFF)) << 16;
                regVal |= unchecked((uint)(_uiVerifyBuffer[2] & 0xFF)) << 8;
                regVal |= unchecked((uint)(_uiVerifyBuffer[3] & 0xFF));

                /* FPGA REG Bit is Active Low */
                if (enable)
                {
                    // If the bit is already in the requested state, bDoSet stays false, nothing is
                    // written, and the method returns true.
                    if ((regVal & 0x00000001) != 0)
                    {
                        regVal &= ~0x00000001U;
                        bDoSet = true;
                    }
                }
                else
                {
                    if ((regVal & 0x00000001) == 0)
                    {
                        regVal |= 0x00000001;
                        bDoSet = true;
                    }
                }

                if (bDoSet)
                {
                    _uiCmdBuffer[0] = I2C_DEVICE_ID_TO_I2CWRITE(I2C_DEVICE_ID_FPGA);
                    _uiCmdBuffer[1] = 11;
                    Utils.Uint32ToBuf(regVal, _uiCmdBuffer, 2, 4);

                    // Six bytes are sent: the I2C address byte, register 11, and the 4-byte value.
                    if (_cameraDevice.SendCommand(_uiCmdBuffer, 6) < 0)
                    {
                        bResult = false;
                    }
                }
            }
            else
                bResult = false;
            
            return bResult;
        }

        /// <summary>
        /// Sends a 2-byte command from a 4-byte buffer and expects 8 bytes back: the base address
        /// at index 0 and the maximum length at index 4. It returns the driver's result unchanged.
        /// </summary>
        private int GetNvStorageInfo(out uint ruiBaseAddr, out uint nvMaxLength)
        {
            var iResult = 0;
            // Both outputs start at 0, so callers see zeros when the command fails.
            ruiBaseAddr = nvMaxLength = unchecked((uint)iResult);

            /* Just set an invalid command type, we don't expect anyone to get this info, its for the Lib only! */
            var cmd = Utils.MakeBuffer(4, new byte[] { 2, 16 });
            var cmdResp = new byte[8];
            // The value 8 is passed by ref as the receive length, matching the size of cmdResp.
            uint uiTxLength = 8;
            if ((iResult = _cameraDevice.SendRecvCommand(cmd, 2, cmdResp, ref uiTxLength)) >= 0)
            {
                ruiBaseAddr = Utils.BufToUint32(cmdResp, 0, false);
                nvMaxLength = Utils.BufToUint32(cmdResp, 4, false);
            }

            return iResult;
        }
    }
}
