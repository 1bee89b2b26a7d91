/*
 * Gives access to the TPM's data FIFO register at one locality through the base register class's
 * I/O, configuration and logging members. The locality picks the register address. Double-word
 * reads go through the base class's ReadRegister and cached RegisterValue, while word and byte
 * reads go straight to the I/O layer at an offset from that address. Word and byte writes update
 * the cached value and return a status code, which they also store as the last error; on an FPGA
 * configuration they refuse to write. The register has no bit fields, so bit initialisation always
 * reports success.
 */
using System;
using static Utils.Message;

namespace TpmUtils.TpmHimRegisters
{
    /// <summary>
    /// This class implements the data fifo register of the TPM
    /// </summary>
    [Serializable()]
    public class TPM_DATA_FIFO : TPMRegister
    {
        #region constants
        /// <summary>
        /// Each locality's FIFO sits 0x1000 above the previous one; for example, locality 2 is at
        /// 0x24 + 2 × 0x1000 = 0x2024.
        /// </summary>
        public const UInt32 TPM_DATA_FIFO_0_ADDRESS = 0x24;
        public const UInt32 TPM_DATA_FIFO_1_ADDRESS = 0x1024;
        public const UInt32 TPM_DATA_FIFO_2_ADDRESS = 0x2024;
        public const UInt32 TPM_DATA_FIFO_3_ADDRESS = 0x3024;
        public const UInt32 TPM_DATA_FIFO_4_ADDRESS = 0x4024;
        public const string REGISTER_NAME = "TPM_DATA_FIFO";
        #endregion

        #region constructor
        /// <summary>
        /// Replaces the name set by the base with one suffixed by the locality's numeric enum
        /// value, so FIFOs at different localities log and print under distinct names.
        /// </summary>
        public TPM_DATA_FIFO(TPMConfig.TpmHim.Locality.TPM_HIM_Locality locality)
            : base(locality, REGISTER_NAME)
        {
            _registerName = REGISTER_NAME + "_" + ((UInt32)locality).ToString();
        }

        public TPM_DATA_FIFO(TPMConfig.TpmHim.Locality.TPM_HIM_Locality locality, UInt32 registerValue)
            : base(locality, REGISTER_NAME, registerValue)
        {
            _registerName = REGISTER_NAME + "_" + ((UInt32)locality).ToString();
        }
        #endregion

        #region public methods
        /// <summary>
        /// This function reads 4 bytes from the tpm's data fifo register.
        /// </summary>
        /// <returns>The read double word</returns>
        public UInt32 ReadDWord()
        {
            ReadRegister();
            // The log line is written only when the configured debug level is numerically no
            // greater than DebugLevel.DEBUG; the same test guards the logging in every read.
            if ((UInt32)Utils.Debug.DebugLevel.DEBUG >= _conf.ConfGeneral.DebugLevel)
            {
                _log.LogMessage("Read D-Word from FIFO => Read Data = " + RegisterValue, Severity.Debug);
            }
            return RegisterValue;
        }
        
        /// <summary>
        /// This function reads 2 bytes from the tpm's data fifo register.
        /// </summary>
        /// <returns>The read word</returns>
        public UInt16 ReadWord(UInt32 offset)
        {
            // Reads at RegisterAddress plus offset directly through the I/O layer instead of
            // ReadRegister, and this method leaves RegisterValue untouched. Offset 0 reads the
            // FIFO address itself, e.g. 0x24 at locality 0.
            UInt32 address = RegisterAddress + offset;
            UInt16 readData = _himIO.ReadWord(address);
            if ((UInt32)Utils.Debug.DebugLevel.DEBUG >= _conf.ConfGeneral.DebugLevel)
            {
                _log.LogMessage("Read Word from FIFO => Read Data = " + readData, Severity.Debug);
            }
            return readData;
        }

        /// <summary>
        /// This function reads 1 byte from the tpm's data fifo register.
        /// </summary>
        /// <returns>The read byte</returns>
        public Byte ReadByte(UInt32 offset)
        {
            // Same as ReadWord but one byte wide; for example, offset 3 at locality 1 reads 0x1024
            // + 3 = 0x1027.
            UInt32 address = RegisterAddress + offset;
            Byte readData = _himIO.ReadByte(address);
            if ((UInt32)Utils.Debug.DebugLevel.DEBUG >= _conf.ConfGeneral.DebugLevel)
            {
                _log.LogMessage("Read Byte from FIFO => Read Data = " + readData, Severity.Debug);
            }
            return readData;
        }

        /// <summary>
        /// This function writes 2 bytes into the tpm's data fifo register
        /// </summary>
        /// <param name="data">The data to write</param>
        /// <returns>The status of the write operation</returns>
        public HimStatusCodes.STATUS WriteWord(UInt16 data)
        {
            // On an FPGA configuration the write is refused before any hardware access, and
            // BAD_WRITE_TO_FPGA is both stored as the last error and returned.
            if (_conf.ConfHim.IsFPGA)
            {
                _log.LogMessage("Try to write word to FIFO on FPGA", Severity.Error);
                return _errorCode = HimStatusCodes.STATUS.BAD_WRITE_TO_FPGA;
            }
            else
            {
                // The cached value is set before the write, so it holds the word even when the I/O
                // write reports failure; in that case WRITE_FAILURE is returned.
                _registerValue = data;
                if (!_himIO.WriteWord(RegisterAddress, data))
                {
                    return _errorCode = HimStatusCodes.STATUS.WRITE_FAILURE;
                }
                else
                {
                    return _errorCode = HimStatusCodes.STATUS.SUCCESS;
                }
            }
        }

        /// <summary>
        /// This function writes 1 bytes into the tpm's data fifo register
        /// </summary>
        /// <param name="data">The data to write</param>
        /// <returns>The status of the write operation</returns>
        public HimStatusCodes.STATUS WriteByte(Byte data)
        {
            if (_conf.ConfHim.IsFPGA)
            {
                _log.LogMessage("Try to write byte to FIFO on FPGA", Severity.Error);
                return _errorCode = HimStatusCodes.STATUS.BAD_WRITE_TO_FPGA;
            }
            else
            {
                // As in WriteWord, the byte is cached before the write. The write always goes to
                // offset 0 of the register, unlike the reads, which take an offset.
                _registerValue = data;
                if (!_himIO.WriteByte(RegisterAddress, data))
                {
                    return _errorCode = HimStatusCodes.STATUS.WRITE_FAILURE;
                }
                else
                {
                    return _errorCode = HimStatusCodes.STATUS.SUCCESS;
                }
            }
        }
        #endregion

        #region protected methods
        /// <summary>
        /// <see cref="TPMRegister.InitAddress"/>
        /// </summary>
        protected override void InitAddress()
        {
            // Any locality outside the five listed throws a FormatException instead of leaving the
            // address unset.
            switch (Locality)
            {
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_0:
                    _address = TPM_DATA_FIFO_0_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_1:
                    _address = TPM_DATA_FIFO_1_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_2:
                    _address = TPM_DATA_FIFO_2_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_3:
                    _address = TPM_DATA_FIFO_3_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_4:
                    _address = TPM_DATA_FIFO_4_ADDRESS;
                    break;
                default:
                    throw new FormatException("TPM_DATA_FIFO.cs:<ctor(Locality)>: Given Locality isn't considered");
            }
        }

        /// <summary>
        /// Fills the bit variables of the registers
        /// </summary>
        /// <param name="_registerValue">The current register value</param>
        /// <returns>A status code</returns>
        protected override HimStatusCodes.STATUS InitBits(UInt32 _registerValue)
        {
            // No bit fields are derived for this register, so SUCCESS is recorded and returned
            // whatever value is passed.
            return _errorCode = HimStatusCodes.STATUS.SUCCESS;
        }

        #endregion

        #region public methods
        public override string ToString()
        {
            string output = "";
            output += RegisterName + TpmHimUtils.NEW_LINE;
            // X2 pads to at least two hex digits without truncating, so address 0x2024 prints as
            // 0x2024 and a value of 5 as 0x05. The binary form has no leading zeros.
            output += "Address = 0x" + RegisterAddress.ToString("X2") + TpmHimUtils.NEW_LINE;
            output += "Value (hex) = 0x" + RegisterValue.ToString("X2") + TpmHimUtils.NEW_LINE;
            output += "Value (bin) = " + Convert.ToString(RegisterValue, 2) + TpmHimUtils.NEW_LINE;
            return output;
        }
        #endregion

    }
}
