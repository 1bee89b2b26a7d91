using System;
using System.Threading;

using TPMConfig;
using Utils;
using TpmOrdinals.Tddl;

namespace TpmUtils.TpmHimRegisters
{
    // This function interacts with the TPM using TPM_READ_REGISTER and TPM_WRITE_REGISTER
    public class RWRegisters
    {
        private const uint NAL_SUCCESS = 0;

        //Description   :   Will perform a double word register write operation
        //Input         :   The target register address and the data to be written
        //Output        :   Boolean value denting wether the command was successful or not
        public bool WriteDword(uint Address, uint Data)
        {
            bool cmdRetValue;    // Holds the return value regarding the success of the command

            // Send the command and get return value according to the result
            cmdRetValue = _pipe.WriteDword(Address, Data);

            // The 200 ms wait after each write on FPGA hardware is skipped on background threads,
            // so those threads can issue writes back to back.
            if (_conf.ConfHim.IsFPGA && (!Thread.CurrentThread.IsBackground))
            {
                // Add 200 ms sleep time for FPGA
                Thread.Sleep(200);
            }

            // Show command only if in high debug level
            // Remarks:  no need to show when responding to MSS
            if ((false == _isRemote)  && (_conf.ConfGeneral.DebugLevel == 
                (uint)TpmConfig.DebugLevel.DEBUG_LEVEL_FUNCTIONS_RESULTS))
            {
                // Log the command
                _log.LogMessage("Write Dword: " + TpmHimUtils.NEW_LINE + 
                    "Address = " + Address.ToString("X2") + TpmHimUtils.NEW_LINE + 
                    "  Value = " + Data.ToString("X2"), Message.Severity.Informational);
            }
            return cmdRetValue;
        }

        //Description   :   Will perform a 2 bytes register write operation
        //Input         :   The target register address and the data to be written
        //Output        :   Boolean value denting wether the command was successful or not
        public bool WriteWord(uint Address, ushort Data)
        {
            bool cmdRetValue;    // Holds the return value regarding the success of the command

            // Send the command and get return value according to the result
            cmdRetValue = _pipe.WriteWord(Address, Data);

            if (_conf.ConfHim.IsFPGA && (!Thread.CurrentThread.IsBackground))
            {
                // Add 200 ms sleep time for FPGA
                Thread.Sleep(200);
            }


            // Show command only if in high debug level
            // Remarks:  no need to show when responding to MSS
            if ((false == _isRemote) && 
                (_conf.ConfGeneral.DebugLevel <= (uint)TpmConfig.DebugLevel.DEBUG_LEVEL_FUNCTIONS_RESULTS))
            {
                // Log the command
                _log.LogMessage("Write Word: " + TpmHimUtils.NEW_LINE +
                    "Address = " + Address.ToString("X2") + TpmHimUtils.NEW_LINE +
                    "  Value = " + Data.ToString("X2"), Message.Severity.Informational);
            }
            return cmdRetValue;
        }

        //Description   :   Will perform a byte register write operation
        //Input         :   The target register address and the data to be written
        //Output        :   Boolean value denting wether the command was successful or not
        public bool WriteByte(uint Address, byte Data)
        {
            bool cmdRetValue;    // Holds the return value regarding the success of the command

            // Send the command and get return value according to the result
            cmdRetValue = _pipe.WriteByte(Address, Data);

            if (_conf.ConfHim.IsFPGA && (!Thread.CurrentThread.IsBackground))
            {
                // Add 200 ms sleep time for FPGA
                Thread.Sleep(200);
            }
            
            // Show command only if in high debug level
            // Remarks:  no need to show when responding to MSS
            if ((false == _isRemote) && 
                (_conf.ConfGeneral.DebugLevel <= (uint)TpmConfig.DebugLevel.DEBUG_LEVEL_FUNCTIONS_RESULTS))
            {
                // Log the command
                _log.LogMessage("Write Byte: " + TpmHimUtils.NEW_LINE +
                    "Address = " + Address.ToString("X2") + TpmHimUtils.NEW_LINE +
                    "  Value = " + Data.ToString("X2"), Message.Severity.Informational);
            }
            return cmdRetValue;
        }

        //Description   :   Will perform a double word register read operation
        //Input         :   The target register address
        //Output        :   Integer value of the register value
        public uint ReadDword(uint Address)
        {
            uint cmdRetValue;
            cmdRetValue = _pipe.ReadDword(Address);

            // Show command only if in high debug level
            // Remarks:  no need to show when responding to MSS
            if ((false == _isRemote) && 
                (_conf.ConfGeneral.DebugLevel <= (uint)TpmConfig.DebugLevel.DEBUG_LEVEL_FUNCTIONS_RESULTS))
            {
                // Log the command
                _log.LogMessage("Read Dword: " + TpmHimUtils.NEW_LINE +
                    "Address = " + Address.ToString("X2") + TpmHimUtils.NEW_LINE + 
                    "  Value = " + cmdRetValue.ToString("X2"), Message.Severity.Informational);
            }
            return cmdRetValue;
        }

        //Description   :   Will perform a 2 bytes register read operation
        //Input         :   The target register address
        //Output        :   Integer value of the register value
        public ushort ReadWord(uint Address)
        {
            ushort cmdRetValue;
            cmdRetValue = _pipe.ReadWord(Address);

            // Show command only if in high debug level
            // Remarks:  no need to show when responding to MSS
            if ((false == _isRemote) && 
                (_conf.ConfGeneral.DebugLevel <= (uint)TpmConfig.DebugLevel.DEBUG_LEVEL_FUNCTIONS_RESULTS))
            {
                // Log the command
                _log.LogMessage("Read Word: " + TpmHimUtils.NEW_LINE +
                    "Address = " + Address.ToString("X2") + TpmHimUtils.NEW_LINE + 
                    "  Value = " + cmdRetValue.ToString("X2"), Message.Severity.Informational);
            }
            return cmdRetValue;
        }

        //Description   :   Will perform a byte register read operation
        //Input         :   The target register address
        //Output        :   Integer value of the register value
        public byte ReadByte(uint Address)
        {
            byte cmdRetValue;
            cmdRetValue = _pipe.ReadByte(Address);

            // Show command only if in high debug level
            // Remarks:  no need to show when responding to MSS
            if ((false == _isRemote) &&
                (_conf.ConfGeneral.DebugLevel <= (uint)TpmConfig.DebugLevel.DEBUG_LEVEL_FUNCTIONS_RESULTS))
            {
                // Log the command
                _log.LogMessage("Read Byte: " + TpmHimUtils.NEW_LINE +
                    "Address = " + Address.ToString("X2") + TpmHimUtils.NEW_LINE + 
                    "  Value = " + cmdRetValue.ToString("X2"), Message.Severity.Informational);
            }
            return cmdRetValue;
        }

        // Singleton methods
        // private constructor
        private RWRegisters()
        {
        }

        // Singleton
        public static RWRegisters GetInstance()
        {
            // Not thread-safe: two threads reaching this point at once can each build an instance
            // and open a pipe.
            if (null == _instance)
            {
                // Create a new instance
                _instance = new RWRegisters();

                // Initialize a connection to the TPM
                _pipe = TpmTestTemplate.GetPipeByConfig(_conf);
            }
            return _instance;
        }

        // Private data //

        // Local
        static TpmPipe _pipe = null;

        // Reference to the instance
        static RWRegisters _instance = null;

        // Pointers to other singleton classes
        static TpmConfig _conf = TpmConfig.GetInstance();
        /// <summary>
        /// Read once when the class is initialised, so changing the remote setting later does not
        /// change whether accesses are logged.
        /// </summary>
        static bool _isRemote = _conf.ConfGeneral.ConfigRemote.IsRemote;
        Logger _log = Logger.GetInstance();
    }// END CLASS
}
