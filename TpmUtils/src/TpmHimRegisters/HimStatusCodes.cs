/*
 * Enumerates the status codes returned by register operations such as the data FIFO writes, with
 * SUCCESS as 0x00 and each other outcome its own value.
 */
namespace TpmUtils.TpmHimRegisters
{
    public class HimStatusCodes
    {
        public enum STATUS
        {
            SUCCESS = 0x00,
            WARNING = 0x01,
            FAILURE = 0x02,
            EXCEPTION = 0x03,
            ERROR_RESERVED_BIT = 0x04,
            WRITE_FAILURE = 0x05,
            READ_FAILURE = 0x06,
            BAD_WRITE_TO_FPGA = 0x07,
            UNKNOWNDATA = 0x08,
            ERR_TPM_INVALID_VALUE = 0x09
        };
    }
}
