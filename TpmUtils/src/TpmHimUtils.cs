/*
 * Static helpers that drive and check a TPM's per-locality interface registers (TPM_ACCESS,
 * TPM_STS, TPM_INT_STATUS, TPM_DATA_FIFO). They cover locality arbitration, interrupt clearing and
 * the command state machine Idle, Ready, Reception, Execution, Completion. The From*To* and
 * EndFlowFrom* methods each perform one transition, in this order: commandReady to Ready, the
 * first bytes to Reception, the rest of a VEN_TestReq buffer in randomly sized writes, tpmGo to
 * Execution, a fixed wait to Completion, a randomly sized read-back, then commandReady back to
 * Idle. After each transition VerifyStepResults compares five status bits, and every method
 * returns false at the first failed step after logging it. The shared logger and TpmConfig
 * singletons are read throughout, and ConfHim.IsFPGA switches FIFO access to whole dwords.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using TPMConfig;
using TpmOrdinals;
using Utils;

namespace TpmUtils
{
    /// <summary>
    /// Holds no state besides the two static singletons below; every method is static and takes the
    /// LocalityRegisters set it works on, so the caller decides which locality each step touches.
    /// </summary>
    public class TpmHimUtils
    {
        #region Constants

        /// <summary>
        /// Access widths drawn at random by the FIFO helpers: the value from
        /// Random.Next(lowerBound, upperBound + 1) is cast to this enum, so the values must stay 0,
        /// 1, 2 in this order, matching BYTES_NUMBER.
        /// </summary>
        public enum WRITE_SIZES
        {
            BYTE=0,
            WORD=1,
            D_WORD=2,
        }

        /// <summary>
        /// Byte counts per access width; used as the expected burst-count decrease per access and
        /// as thresholds against the current burst count and the buffer index.
        /// </summary>
        public enum BYTES_NUMBER
        {
            BYTE = 1,
            WORD = 2,
            D_WORD = 4,
        }

        /// <summary>
        /// Durations in milliseconds as passed to Thread.Sleep: TIMEOUT_C paces burst-count polling
        /// and FPGA_TIMEOUT is the single re-read delay in CheckBurstCount.
        /// </summary>
        public enum TIMEOUT
        {
            TIMEOUT_A=750,
            TIMEOUT_B=2000,
            TIMEOUT_C=750,
            TIMEOUT_D=750,

            SAFE_TIMEOUT = 20000,
            FPGA_TIMEOUT = 200
        }

        /// <summary>
        /// Smallest random data-array length in CreateValidOrdinal and CreateSlowValidOrdinal, and
        /// the exact number of bytes ReadErrorResponse reads.
        /// </summary>
        public const uint MINIMUM_BYTES_IN_ORDINAL = 10;
        public const uint BINARY_BASE = 2;
        /// <summary>
        /// BoolToBin renders these as the strings "1" and "0" in step logs.
        /// </summary>
        public const byte TRUE = 0x01;
        public const byte FALSE = 0x00;
        public const uint REGISTER_LENGTH = 32;
        /// <summary>
        /// Inclusive upper bound of the random data-array length; it has no initializer here and
        /// starts at 0. While it is below MINIMUM_BYTES_IN_ORDINAL - 1, Random.Next gets a maximum
        /// smaller than its minimum and throws ArgumentOutOfRangeException. It must therefore be
        /// set before CreateValidOrdinal or CreateSlowValidOrdinal run.
        /// </summary>
        public static uint MAXIMUM_DATA_BYTES_IN_VEN_TEST_ORDINAL;
        public static uint ORDINAL_MAXIMUM_LENGTH = 1112;
        public static string NEW_LINE = TpmOrdinals.Utils.Common.NEW_LINE;
        /// <summary>
        /// All 32 bits set, 0xFFFFFFFF, computed as 2^32 - 1 in double and cast. SetBit subtracts
        /// one bit from it to build a clear mask, and VerifyReadHasNoEffect expects an empty FIFO
        /// read to return exactly this value.
        /// </summary>
        public static UInt32 REGISTER_MAX_VALUE = (UInt32) (Math.Pow(2, REGISTER_LENGTH) - 1);
        
        /// <summary>
        /// Modulus for expected burst counts; 65 - 1 = 64 is the burst count CheckBurstCount
        /// expects whenever the computed value reaches zero or goes negative.
        /// </summary>
        private const int MAX_BURST_COUNT = 65;
        /// <summary>
        /// Polls of TPM_STS in CheckBurstCount while burstCount reads 0; with TIMEOUT_C that is at
        /// most 10 x 750 ms = 7.5 s.
        /// </summary>
        private const int MAX_RETRIES = 10;

        /// <summary>
        /// Shared singletons: every helper logs through _log, and _config.ConfHim.IsFPGA selects
        /// dword-only FIFO access.
        /// </summary>
        private static Logger _log = Logger.GetInstance();
        private static TpmConfig _config = TpmConfig.GetInstance();        

        #endregion

        #region HIM methods

        #region Register Bits Manipulation
        /// <summary>
        /// Tests one bit with a mask of 2^bitIndex. For example, registerValue 0x0A with bitIndex 1
        /// gives mask 2 and returns true; bitIndex 2 gives mask 4 and returns false.
        /// </summary>
        public static bool GetBit(uint registerValue, byte bitIndex)
        {
            return ((registerValue & (int) Math.Pow(2,bitIndex)) != 0);
        }

        /// <summary>
        /// Clears the bit through resetMask (all ones minus the bit) and sets it through OR.
        /// Example: 0x0F with bitIndex 2 clears to 0x0F &amp; 0xFFFFFFFB = 0x0B, and setting leaves
        /// 0x0F. Only the value is returned; no register is written.
        /// </summary>
        public static uint SetBit(uint registerValue, byte bitIndex, bool newBitValue)
        {            
            //Write function with OR operator
            uint resetMask = REGISTER_MAX_VALUE - (uint)Math.Pow(2, bitIndex);
            
            if (newBitValue)
            {
                return registerValue | (uint)Math.Pow(2, bitIndex);
            }

            return registerValue & resetMask;
        }

        /// <summary>
        /// Mask for a single bit, e.g. bitIndex 5 gives 32.
        /// </summary>
        public static uint GetBitValue(uint bitIndex)
        {
            return (uint)Math.Pow(2, bitIndex);
        }

        /// <summary>
        /// Gives "1" or "0", used only in log text.
        /// </summary>
        public static string BoolToBin(bool boolValue)
        {
            if (boolValue)
                return TRUE.ToString();

            return FALSE.ToString();
        }
        #endregion

        #region Locality Arbitration
        /// <summary>
        /// Requests the locality by setting TPM_ACCESS.RequestUse and succeeds only when
        /// ActiveLocality reads back set. Only the first element of enableWarnings is used,
        /// defaulting to true when none is given. With warnings on, an already active locality logs
        /// a warning and returns false before any write.
        /// </summary>
        public static bool ActivateLocality(TpmHimRegisters.LocalityRegisters locality, params bool[] enableWarnings)
        {
            bool warningsEnable = true;
            if (enableWarnings.Length != 0)
            {
                warningsEnable = enableWarnings[0];
            }

            _log.LogColoredMessage("Try to Activate " + locality.LocalityName.ToString(), Logger.MessageColor.LightBlue);
            if (warningsEnable)
            {
                locality.TPM_ACCESS.ReadRegister();
                if (locality.TPM_ACCESS.ActiveLocality)
                {
                    _log.LogMessage("This locality (" + locality.LocalityName.ToString() + ") is already active", Utils.Message.Severity.Warning);
                    return false;
                }
            }
            locality.TPM_ACCESS.RequestUse = true;            
            // When ImmediatelyWrite is set, the property setter is relied on; otherwise the change
            // must be written explicitly. In both cases the register is read again before the
            // result is judged.
            if (!locality.TPM_ACCESS.ImmediatelyWrite)
            {
                locality.TPM_ACCESS.WriteRegister();
            }
            
            locality.TPM_ACCESS.ReadRegister();
            if (locality.TPM_ACCESS.ActiveLocality)
            {   
                //Check locality Change Interrupt didnt set
                if (!(CheckLocalityChangeInterrupt(locality, false)))
                {
                    // Reached when the private overload (locality first, bool second) finds
                    // localityChangeIntOccured set or cannot read TPM_INT_STATUS. The result of
                    // this reset is ignored, so the method still returns true.
                    ResetLocalityChangeInterrupt(new TpmHimRegisters.LocalityRegisters[] { locality });
                }
            }
            else
            {
                _log.LogMessage(locality.LocalityName.ToString() + " wasn't activated", Utils.Message.Severity.Warning);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Checks localityChangeIntOccured against the expected value for each locality in array
        /// order, returning false at the first mismatch. It then clears the bit through
        /// ResetLocalityChangeInterrupt and returns that result. A null array logs an error and
        /// returns false. An empty array passes the loop, but ResetLocalityChangeInterrupt then
        /// indexes element 0 and throws IndexOutOfRangeException.
        /// </summary>
        public static bool CheckLocalityChangeInterrupt(bool expectedlocalityChangeIntOccured, TpmHimRegisters.LocalityRegisters[] localities)
        {
            _log.LogColoredMessage("Verify that Locality Change interrupt = " + expectedlocalityChangeIntOccured, Logger.MessageColor.LightBlue);
            
            if (localities == null)
            {
                _log.LogMessage("There is no defined localities", Utils.Message.Severity.Error);
                return false;
            }

            foreach (TpmHimRegisters.LocalityRegisters l in localities)
            {
                if (!CheckLocalityChangeInterrupt(l, expectedlocalityChangeIntOccured))
                {
                    return false;
                }
            }
            return (ResetLocalityChangeInterrupt(localities));
        }

        /// <summary>
        /// Defaults enableWarnings to true, so releasing a locality that is neither active nor
        /// requesting is reported and returns false.
        /// </summary>
        public static bool ReleaseLocality(TpmHimRegisters.LocalityRegisters locality)
        {
            return ReleaseLocality(locality, true);
        }

        /// <summary>
        /// Writing 1 to TPM_ACCESS.ActiveLocality is the release request here; success means
        /// ActiveLocality and RequestUse both read back clear, otherwise an error is logged and
        /// false returned. With warnings enabled, a locality that is neither active nor requesting
        /// gets a warning and false before anything is written.
        /// </summary>
        public static bool ReleaseLocality(TpmHimRegisters.LocalityRegisters locality, bool enableWarnings)
        {
            _log.LogColoredMessage("Try to Release Activity for " + locality.LocalityName.ToString(), Logger.MessageColor.LightBlue);
            if (enableWarnings)
            {
                locality.TPM_ACCESS.ReadRegister();
                if ((!(locality.TPM_ACCESS.ActiveLocality)) && (!(locality.TPM_ACCESS.RequestUse)))
                {
                    _log.LogMessage("This locality (" + locality.LocalityName.ToString() + ") is inactive and doesn't request use", Utils.Message.Severity.Warning);
                    return false;
                }
            }
            locality.TPM_ACCESS.ActiveLocality = true;            
            // Without ImmediatelyWrite the write and a read-back happen here; with it, the bits
            // checked below are whatever the property setter left.
            if (!locality.TPM_ACCESS.ImmediatelyWrite)                
            {
                locality.TPM_ACCESS.WriteRegister();
                locality.TPM_ACCESS.ReadRegister();
            }

            if (locality.TPM_ACCESS.ActiveLocality || locality.TPM_ACCESS.RequestUse)
            {
                _log.LogMessage("Couldn't release activity from " + locality.LocalityName.ToString() , Utils.Message.Severity.Error);
                return false;               
            }

            return true;
        }

        /// <summary>
        /// Reads TPM_ACCESS once and requires ActiveLocality, RequestUse and PendingRequest all
        /// clear. It logs and returns false at the first one found set, in that order, and writes
        /// nothing.
        /// </summary>
        public static bool VerifyNonActiveLocality(TpmHimRegisters.LocalityRegisters locality)
        {
            _log.LogColoredMessage("Verify that there is no active Locality", Logger.MessageColor.LightBlue);
            locality.TPM_ACCESS.ReadRegister();
            if (locality.TPM_ACCESS.ActiveLocality)
            {
                _log.LogMessage("This locality (" + locality.LocalityName.ToString() + ") has been released." + NEW_LINE + 
                                              "But it's activeLocality bit doesn't reset", Utils.Message.Severity.Error);
                return false;
            }

            if (locality.TPM_ACCESS.RequestUse)
            {
                _log.LogMessage("This locality (" + locality.LocalityName.ToString() + ") has been released." + NEW_LINE +
                                              "But it's requestUse bit doesn't reset", Utils.Message.Severity.Error);
                return false;
            }

            if (locality.TPM_ACCESS.PendingRequest)
            {
                _log.LogMessage("This locality (" + locality.LocalityName.ToString() + ") has been released." + NEW_LINE +
                               "But it's pendingRequest bit doesn't reset", Utils.Message.Severity.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fresh read of this locality's TPM_ACCESS, returning its RequestUse bit.
        /// </summary>
        public static bool IsPending(TpmHimRegisters.LocalityRegisters locality)
        {
            locality.TPM_ACCESS.ReadRegister();
            return locality.TPM_ACCESS.RequestUse;
        }

        /// <summary>
        /// Fresh read of the given locality's TPM_ACCESS, returning its PendingRequest bit rather
        /// than RequestUse.
        /// </summary>
        public static bool IsPendingMe(TpmHimRegisters.LocalityRegisters activeLocality)
        {
            activeLocality.TPM_ACCESS.ReadRegister();
            return activeLocality.TPM_ACCESS.PendingRequest;
        }
        #endregion

        #region Interrupts Methods
        /// <summary>
        /// Only localities[0]'s TPM_INT_STATUS decides whether any work is done: a failed read
        /// returns false, and a clear bit returns true without touching the others. Otherwise each
        /// locality must keep the bit after a write of 0 and then be checked after a write of 1.
        /// isActive starts true and turns false for good once a locality reads as active. Example
        /// with [L0, L1] and L0 active: L0 expects set, then clear; L1 expects clear both times.
        /// </summary>
        public static bool ResetLocalityChangeInterrupt(TpmHimRegisters.LocalityRegisters[] localities)
        {
            // A null array logs an error and returns false; an empty one would throw on
            // localities[0] just below.
            if (localities == null)
            {
                _log.LogMessage("There is no defined localities", Utils.Message.Severity.Error);
                return false;
            }

            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != localities[0].TPM_INT_STATUS.ReadRegister())
            {
                return false;
            }

            if (!(localities[0].TPM_INT_STATUS.LocalityChangeIntOccured))
            {
                return true;
            }

            _log.LogColoredMessage("Try to reset the lcoalityChangeIntOccured bit", Logger.MessageColor.LightCyan);
            bool isActive = true;

            foreach (TpmHimRegisters.LocalityRegisters l in localities)
            {
                l.TPM_INT_STATUS.LocalityChangeIntOccured = false;
                if ((isActive) != (l.TPM_INT_STATUS.LocalityChangeIntOccured))
                {
                    _log.LogMessage("LocalityChangeIntOccured is zeroed after writing 0 to it", Utils.Message.Severity.Error);
                    return false;
                }

                // Writing 1 is the clearing write; the check after it compares the bit with
                // isActive once TPM_ACCESS has shown whether this locality is the active one.
                l.TPM_INT_STATUS.LocalityChangeIntOccured = true;

                l.TPM_ACCESS.ReadRegister();
                if (l.TPM_ACCESS.ActiveLocality)
                {
                    isActive = false;
                }

                if ((isActive) != (l.TPM_INT_STATUS.LocalityChangeIntOccured))
                {
                    _log.LogMessage("Expected : localityChangeIntOccured = " + BoolToBin(isActive) + NEW_LINE +
                        "Actual : localityChangeIntOccured = " + BoolToBin(!(isActive)), Utils.Message.Severity.Error);
                    return false;
                }
            }
            return true;           
        }
        #endregion

        #region FIFO HIM wrapped methods
        /// <summary>
        /// Writes commandReady and expects Ready: commandReady 1, dataAvail 0,
        /// commandReadyIntOccured 1, dataAvailIntOccured 0. Expect is taken from the register just
        /// read, so either value passes; this is the x in the label. The commandReady interrupt is
        /// then cleared so later steps can expect it at 0.
        /// </summary>
        public static bool FromIdleToReady(TpmHimRegisters.LocalityRegisters locality)
        {
            _log.LogColoredMessage("Idle -> Ready", Logger.MessageColor.White);

            //Idle -> Ready
            TpmHimRegisters.TPM_STS interface_to_fifo = locality.TPM_STS;
            interface_to_fifo.CommandReady = true;
            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != interface_to_fifo.ReadRegister())
            {
                return false;
            }
            bool bExpect = locality.TPM_STS.Expect;

            // Step labels give a state name followed by the commandReady, dataAvail and expect
            // bits, in the same order as VerifyStepResults takes them.
            if (!(VerifyStepResults(locality, true, false, bExpect, true, false, "Idle 0 0 0 - commandReady=1 ==> Ready 1 0 x")))
            {
                return false;
            }

            return (ResetCommandReadyInterrupt(locality));
        }

        /// <summary>
        /// Goes Idle, Ready, then a first write to Reception with expect 1, then the rest of
        /// dataArray; expect must drop to 0 once the last byte is in. dataArray must hold at least
        /// four bytes, because FromReadyToReception reads a UInt32 from offset 0 even when it
        /// writes a single byte.
        /// </summary>
        public static bool FromIdleToReception000(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray)
        {
         if (!(FromIdleToReception001(locality, dataArray)))
            {
                return false;
            }

            //Reception 0 0 1 ==> Reception 0 0 0 
            if (!(WriteToFIFORandomly(locality, dataArray)))
            {
                return false;
            }

            if (!(VerifyStepResults(locality, false, false, false, false, false, "Reception 0 0 1 - send_last_byte ==> Reception 0 0 0")))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops after the first write, leaving the TPM in Reception with expect 1 and the rest of
        /// data unsent.
        /// </summary>
        public static bool FromIdleToReception001(TpmHimRegisters.LocalityRegisters locality, byte[] data)
        {
            if (!(FromIdleToReady(locality)))
            {
                return false;
            }

            //Ready -> Reception 0 0 1
            if (!(FromReadyToReception(locality, data)))
            {
                return false;
            }
            
            return true;
        }

        public static bool FromIdleToExecution(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray)
        {
            return FromIdleToExecution(locality, dataArray, true);
        }

        /// <summary>
        /// Goes Idle to Ready, then sends the whole buffer and tpmGo; slowFW decides whether the
        /// Execution state is checked after tpmGo.
        /// </summary>
        public static bool FromIdleToExecution(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray, bool slowFW)
        {
            if (!(FromIdleToReady(locality)))
            {
                return false;
            }

            if (!FromReadyToExecution(locality, dataArray,slowFW))
            {
                return false;
            }

            return true;                
        }

        /// <summary>
        /// Passes slowFW false, so a TPM that finishes right after tpmGo is not reported here.
        /// FromExecutionToCompletion then waits, expects dataAvail with its interrupt, and clears
        /// the interrupt.
        /// </summary>
        public static bool FromIdleToCompletion010(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray)
        {
            if (!(FromIdleToExecution(locality, dataArray,false)))
            {
                return false;
            }

            //Execution == Completion 0 1 0
            if (!(FromExecutionToCompletion(locality)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drains the response after Completion and compares it with dataArray, unless the first
        /// dontCompareBuffers flag is true. No commandReady is written afterwards, so the TPM stays
        /// in Completion.
        /// </summary>
        public static bool FromIdleToCompletion000(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray, params bool[] dontCompareBuffers)
        {
            if (!(FromIdleToCompletion010(locality, dataArray)))
            {
                return false;
            }

            byte[] dataReadFromFifo = ReadFromFIFORandomly(locality);

            if (dontCompareBuffers.Length > 0)
            {
                if (dontCompareBuffers[0])
                    return true;
            }

            if (!(CompareOrdinals(dataArray, dataReadFromFifo)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Full round trip from Idle: Ready, then the EndFlowFrom* chain through Reception,
        /// Execution, Completion, read-back, comparison and commandReady back to Idle.
        /// </summary>
        public static bool EndFlowFromIdle(TpmHimRegisters.LocalityRegisters locality, byte[] requestData)
        {
            if (!(FromIdleToReady(locality)))
            {
                return false;
            }

            if (!(EndFlowFromReady(locality, requestData)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the start of the request: on FPGA the first four bytes as one dword, otherwise
        /// only data[0]. It then expects Reception with expect set. BitConverter.ToUInt32 runs in
        /// both cases, so data shorter than four bytes throws ArgumentException before any write.
        /// WriteToFIFORandomly later resumes at index 4 on FPGA and 1 otherwise, right after this
        /// write.
        /// </summary>
        public static bool FromReadyToReception(TpmHimRegisters.LocalityRegisters locality, byte[] data)
        {
            byte fdata = data[0];
            UInt32 fdataWord = BitConverter.ToUInt32(data, 0);
           
            //Ready -> Reception 0 0 1
            _log.LogColoredMessage("Ready -> Reception 0 0 1", Logger.MessageColor.White);
             if (_config.ConfHim.IsFPGA)
            {
                if (!(WriteToFIFO(locality, fdataWord)))
                {
                    return false;
                }
            }

            else
            {
                if (!(WriteToFIFO(locality, fdata)))
                {
                    return false;
                }
            }

            if (!(VerifyStepResults(locality, false, false, true, false, false, "Ready 1 0 x - send_first_byte ==> Reception 0 0 1")))
            {
                return false;
            }

            return true;
        }

        public static bool FromReadyToExecution(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray)
        {
            return FromReadyToExecution(locality, dataArray, true);
        }

        /// <summary>
        /// Repeats the Ready-to-Reception write inline, then sends the remaining bytes, then tpmGo.
        /// With slowFW, all five bits must still read clear (Execution), and a failure is logged as
        /// the TPM having gone straight to Completion. With slowFW false, the state after tpmGo is
        /// not checked.
        /// </summary>
        public static bool FromReadyToExecution(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray, bool slowFW)
        {
            byte fdataArray = dataArray[0];
            UInt32 fdataArrayWord = BitConverter.ToUInt32(dataArray, 0);
            TpmHimRegisters.TPM_STS interface_to_fifo = locality.TPM_STS;

            if (_config.ConfHim.IsFPGA)
            {
                if (!(WriteToFIFO(locality, fdataArrayWord)))
                {
                    return false;
                }
            }

            else
            {
                if (!(WriteToFIFO(locality, fdataArray)))
                {
                    return false;
                }
            }

            if (!(VerifyStepResults(locality, false, false, true, false, false, "Ready 1 0 x - send_first_byte ==> Reception 0 0 1")))
            {
                return false;
            }

            //Reception 0 0 1 ==> Reception 0 0 0 
            if (!(WriteToFIFORandomly(locality, dataArray)))
            {
                return false;
            }

            if (!(VerifyStepResults(locality, false, false, false, false, false, "Reception 0 0 1 - send_last_byte ==> Reception 0 0 0")))
            {
                return false;
            }

            //Reception == 0 0 0 ==> Execution 0 0 0
            interface_to_fifo.TPMGo = true;
            if ((slowFW) && (!(VerifyStepResults(locality, false, false, false, false, false, "Reception 0 0 0 - tpmGo=1 ==> Execution 0 0 0"))))
            {
                _log.LogMessage(interface_to_fifo.ToString(), Utils.Message.Severity.Debug);
                _log.LogMessage("FW is faster than expected !!!" + NEW_LINE +
                "TPM was moved from Reception to Completion state without moving through Execution state, So need slowly FW to test Reception -> Execution transit.", Utils.Message.Severity.Warning);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Each EndFlowFrom* method performs one transition and hands over to the next. Entering at
        /// any state ends with the response read, compared and the TPM back in Idle.
        /// </summary>
        public static bool EndFlowFromReady(TpmHimRegisters.LocalityRegisters locality, byte[] requestData)
        {
            if (!(FromReadyToReception(locality, requestData)))
            {
                return false;
            }

            if (!(EndFlowFromReception001(locality, requestData)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the rest of data after the first write and expects expect cleared. data must be
        /// the same buffer that started Reception, since writing resumes at index 1, or 4 on FPGA.
        /// </summary>
        public static bool FromReception001ToReception000(TpmHimRegisters.LocalityRegisters locality, byte[] data)
        {
            //Reception 0 0 1 ==> Reception 0 0 0 
            _log.LogColoredMessage("Reception 0 0 0 -> Reception 0 0 0", Logger.MessageColor.White);
            if (!(WriteToFIFORandomly(locality, data)))
            {
                return false;
            }

            if (!(VerifyStepResults(locality, false, false, false, false, false, "Reception 0 0 1 - send_data ==> Reception 0 0 0")))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the remaining bytes and goes straight on to tpmGo, with no expect check in
        /// between.
        /// </summary>
        public static bool EndFlowFromReception001(TpmHimRegisters.LocalityRegisters locality, byte[] requestData)
        {
            if (!(WriteToFIFORandomly(locality, requestData)))
            {
                return false;
            }

            if (!(EndFlowFromReception000(locality, requestData)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes tpmGo and branches on DataAvailable. If data is already available, the TPM must
        /// be in Completion with dataAvail and its interrupt set; otherwise all five bits must be
        /// clear (Execution). In the EndFlow chain, FromExecutionToCompletion then still expects
        /// that interrupt set and clears it.
        /// </summary>
        public static bool FromReception000ToExecution(TpmHimRegisters.LocalityRegisters locality)
        {
            //Reception == 0 0 0 ==> Execution 0 0 0            
            _log.LogColoredMessage("Reception 0 0 0 -> Execution", Logger.MessageColor.White);
            TpmHimRegisters.TPM_STS interface_to_fifo = locality.TPM_STS;
            interface_to_fifo.TPMGo = true;
            if (interface_to_fifo.DataAvailable)
            {
                if (!(VerifyStepResults(locality, false, true, false, false, true, "Reception - tpmGo=1 ==> Execution 0 0 0 ==> Completion 0 1 0")))
                {
                    return false;
                }
            }

            else if (!(VerifyStepResults(locality, false, false, false, false, false, "Reception - tpmGo=1 ==> Execution 0 0 0")))
            {
                return false;
            }

            return true;
        }

        public static bool EndFlowFromReception000(TpmHimRegisters.LocalityRegisters locality, byte[] requestData)
        {
            if (!(FromReception000ToExecution(locality)))
            {
                return false;
            }

            if (!(EndFlowFromExecution(locality, requestData)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sleeps a fixed 20 s instead of polling, so every caller takes at least that long. It
        /// then expects Completion: dataAvail and dataAvailIntOccured set, the other three clear. A
        /// mismatch logs TPM_STS and a warning that the TPM is still executing. On success the
        /// dataAvail interrupt is cleared.
        /// </summary>
        public static bool FromExecutionToCompletion(TpmHimRegisters.LocalityRegisters locality)
        {
            //Execution == Completion 0 1 0
            _log.LogColoredMessage("Execution -> Completion 0 1 0", Logger.MessageColor.White);
            Thread.Sleep(20000);
            if (!(VerifyStepResults(locality, false, true, false, false, true, "Execution 0 0 0 - Wait ==> Completion 0 1 0")))
            {
                _log.LogMessage(locality.TPM_STS.ToString(), Utils.Message.Severity.Debug);

                _log.LogMessage("FW is slower than expected !!!" + NEW_LINE +
                     "TPM still in Execution satet after waiting ~" + 20 + " seconds, where it should move to Completion state", Utils.Message.Severity.Warning);

                return false;
            }


            return (ResetDataAvailInterrupt(locality));
        }

        public static bool EndFlowFromExecution(TpmHimRegisters.LocalityRegisters locality, byte[] requestData)
        {
            if (!(FromExecutionToCompletion(locality)))
            {
                return false;
            }

            if (!(EndFlowFromCompletion010(locality, requestData)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// One commandReady write from Completion must land in Idle with all five bits clear. No
        /// interrupt is cleared first, so a commandReady interrupt raised by this write fails the
        /// check.
        /// </summary>
        public static bool FromCompletionToIdle(TpmHimRegisters.LocalityRegisters locality)
        {
            _log.LogColoredMessage("Completion 0 0 0 -> Idle 0 0 0", Logger.MessageColor.White);
            TpmHimRegisters.TPM_STS interface_to_fifo = locality.TPM_STS;
            interface_to_fifo.CommandReady = true;
            if (!(VerifyStepResults(locality, false, false, false, false, false, "Completion - commandReady=1 ==> Idle 0 0 0")))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads until dataAvail clears, compares against requestData, then returns to Idle; a
        /// failed comparison leaves the TPM in Completion.
        /// </summary>
        public static bool EndFlowFromCompletion010(TpmHimRegisters.LocalityRegisters locality, byte[] requestData)
        {
            //Completion 0 1 0 == Read FIFO
            byte[] dataReadFromFifo = ReadFromFIFORandomly(locality);

            if (!(CompareOrdinals(requestData, dataReadFromFifo)))
            {
                return false;
            }

            if (!(FromCompletionToIdle(locality)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as FromIdleToCompletion000 with comparison always on, followed by the
        /// return to Idle.
        /// </summary>
        public static bool WriteReadDataFromIdle(TpmHimRegisters.LocalityRegisters locality, byte[] data)
        {
            if (!FromIdleToCompletion010(locality, data))
            {
                return false;
            }

            byte[] dataRead = ReadFromFIFORandomly(locality);

            if (!CompareOrdinals(data,dataRead))
            {
                return false;
            }

            if (!FromCompletionToIdle(locality))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses both buffers with Pack.ToObject into VEN_TestResp and VEN_TestReq. A response
        /// without MyArray counts as an error response: its ReturnCode is logged as a
        /// TPM_RETURN_CODE name with both buffers in hex, and true is returned. Otherwise the pass
        /// condition is the response array, reversed, equalling the request array. For example,
        /// request {1, 2, 3} with response {3, 2, 1} passes.
        /// </summary>
        public static bool CompareOrdinals(byte[] requestData,byte[] responseData)
        {
                TpmOrdinals.Ordinals.Response.VEN_TestResp responseOrdinal = new TpmOrdinals.Ordinals.Response.VEN_TestResp();
                TpmOrdinals.Utils.Pack.ToObject(responseData, responseOrdinal);
                
                TpmOrdinals.Ordinals.Request.VEN_TestReq requestOrdinal = new TpmOrdinals.Ordinals.Request.VEN_TestReq();
                TpmOrdinals.Utils.Pack.ToObject(requestData, requestOrdinal);

                if (responseOrdinal.MyArray == null)
                {
                    TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE errorCode = (TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE)responseOrdinal.ReturnCode;
                    _log.LogMessage("Response contains Error Code" +  NEW_LINE + "Error Code = " + errorCode.ToString(), Utils.Message.Severity.Error);
                    _log.LogColoredMessage("Request Buffer: " + NEW_LINE + TpmOrdinals.Utils.HexEncoding.ToString(requestData), Logger.MessageColor.LightCyan);
                    _log.LogColoredMessage("Response Buffer: " + NEW_LINE + TpmOrdinals.Utils.HexEncoding.ToString(responseData), Logger.MessageColor.LightCyan);
                    return true;
                }

                // MySize must match, ReturnCode must be 0 and Tag must be 0xC4. Any difference
                // only logs an error quoting whole-buffer lengths, and the array comparison still
                // decides the result.
                if ((requestOrdinal.MySize != responseOrdinal.MySize) || (responseOrdinal.ReturnCode != 0) || (responseOrdinal.Tag != 0xC4))
                {
                    _log.LogMessage("Response ordinal length is differ from request ordinal" + NEW_LINE +
                                                  "Request Ordinal Length = " + requestData.Length + NEW_LINE + "Response Ordinal Length = " + responseData.Length,
                                                  Utils.Message.Severity.Error);
                }

                _log.LogMessage("Request Ordinal = " + requestOrdinal.ToString(), Utils.Message.Severity.Debug);
                _log.LogMessage("Response Orinal = " + responseOrdinal.ToString(), Utils.Message.Severity.Debug);

                // Reverses responseOrdinal.MyArray in place before the element-wise comparison.
                Array.Reverse(responseOrdinal.MyArray);
                bool bres = TpmGeneral.IsEqual(requestOrdinal.MyArray, responseOrdinal.MyArray);
                if (!(bres))
                {
                    _log.LogMessage("The response buffer is wrong" + NEW_LINE + "Th reponse data array should be equal to the reverse of the request data array", Utils.Message.Severity.Error);
                    return false;
                }                

                return true;
        }

        #endregion

        #region Tests Support Methods
        
        /// <summary>
        /// Writes commandReady; if it reads back set, the TPM is treated as having been in Ready.
        /// In that case a set commandReady interrupt is cleared, four dummy bytes move the TPM into
        /// Reception, and commandReady is written again. The end state must be Idle with all five
        /// bits clear. The dummy array has exactly four bytes because FromReadyToReception reads a
        /// UInt32 from it.
        /// </summary>
        public static bool Abort(TpmHimRegisters.LocalityRegisters locality)
        {
            _log.LogColoredMessage("Abort running process for " + locality.LocalityName.ToString(), Logger.MessageColor.LightBlue);
            locality.TPM_STS.CommandReady = true;
            if (locality.TPM_STS.CommandReady)
            {
                locality.TPM_INT_STATUS.ReadRegister();

                if (((locality.TPM_INT_STATUS.CommandReadyIntOccured)) && (!(ResetCommandReadyInterrupt(locality))))
                {
                    return false;
                }

                if (!(FromReadyToReception(locality, new byte[] { 0, 1, 2, 3 })))
                {
                    return false;
                }

                // Second commandReady, now from Reception, after which the check below expects
                // Idle.
                locality.TPM_STS.CommandReady = true;               
            }

            if (!(VerifyStepResults(locality, false, false, false, false, false, "XXX x x x - Abort ==> Idle 0 0 0")))
            {
                return false;
            }
            _log.LogMessage("Final Status:" + NEW_LINE + locality.ToString(), Utils.Message.Severity.Debug);

            return true;
        }

        /// <summary>
        /// Records burstCount before the write so CheckBurstCount can expect it one lower
        /// afterwards, e.g. 20 before and 19 after. A failed write logs and returns false before
        /// any burst check; burst mismatches are only logged.
        /// </summary>
        public static bool WriteToFIFO(TpmHimRegisters.LocalityRegisters locality, byte data)
        {
            locality.TPM_STS.ReadRegister();
            _log.LogMessage("Writing Byte to Data FIFO" + NEW_LINE + "Data = 0x" + data.ToString("X2"), Utils.Message.Severity.Debug);
            _log.LogMessage("Burst Count = " + locality.TPM_STS.BurstCount + " (0x" + locality.TPM_STS.BurstCount.ToString("X2") + ")", Utils.Message.Severity.Debug);
            int burstCount = (int)(locality.TPM_STS.BurstCount);
            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != locality.TPM_DATA_FIFO.WriteByte(data))
            {
                _log.LogMessage("Writing Failed", Utils.Message.Severity.Error);
                return false;
            }            
            CheckBurstCount(locality, burstCount, (int)BYTES_NUMBER.BYTE);

            return true;            
        }

        /// <summary>
        /// The swapped value is only used in the log; WriteWord receives data unchanged, and
        /// burstCount is expected to fall by 2.
        /// </summary>
        public static bool WriteToFIFO(TpmHimRegisters.LocalityRegisters locality, ushort data)
        {   
            UInt16 wSwapedData = TpmOrdinals.Utils.Swap.SwapUnsignedInt16(data);
            
            locality.TPM_STS.ReadRegister();
            _log.LogMessage("Writing Word to Data FIFO" + NEW_LINE + "Data = 0x" + wSwapedData.ToString("X2"), Utils.Message.Severity.Debug);
            _log.LogMessage("Burst Count = " + locality.TPM_STS.BurstCount + " (0x" + locality.TPM_STS.BurstCount.ToString("X2") + ")", Utils.Message.Severity.Debug);
            int burstCount = (int)(locality.TPM_STS.BurstCount);
            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != locality.TPM_DATA_FIFO.WriteWord(data))
            {
                _log.LogMessage("Writing Failed", Utils.Message.Severity.Error);
                return false;
            }           
            CheckBurstCount(locality, burstCount, (int)BYTES_NUMBER.WORD);

            return true;
        }

        /// <summary>
        /// Full dword, so burstCount is expected to fall by 4.
        /// </summary>
        public static bool WriteToFIFO(TpmHimRegisters.LocalityRegisters locality, UInt32 data)
        {
            return WriteToFIFO(locality, data, (UInt32)(BYTES_NUMBER.D_WORD));
        }

        /// <summary>
        /// writtenBytes is how many of the four bytes count as request data, and it is used only
        /// for the burst-count check. The FPGA tail of a buffer passes 1 to 3 here; for example, 3
        /// remaining bytes with burstCount 10 before expects 7 after.
        /// </summary>
        public static bool WriteToFIFO(TpmHimRegisters.LocalityRegisters locality, UInt32 data, UInt32 writtenBytes)
        {
            UInt32 dwSwapedData = TpmOrdinals.Utils.Swap.SwapUnsignedInt32(data);

            locality.TPM_STS.ReadRegister();
            _log.LogMessage("Writing DWord to Data FIFO" + NEW_LINE + "Data = 0x" + dwSwapedData.ToString("X2"), Utils.Message.Severity.Debug);
            _log.LogMessage("Burst Count = " + locality.TPM_STS.BurstCount + " (0x" + locality.TPM_STS.BurstCount.ToString("X2") + ")", Utils.Message.Severity.Debug);
            int burstCount = (int)(locality.TPM_STS.BurstCount);
            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != locality.TPM_DATA_FIFO.WriteRegister(data))
            {
                _log.LogMessage("Writing Failed", Utils.Message.Severity.Error);
                return false;
            }
            CheckBurstCount (locality, burstCount, (int)writtenBytes);
            
            return true;
        }

        /// <summary>
        /// Reads the FIFO register while no response is available and requires 0xFFFFFFFF (every
        /// byte FFh). A failed read returns false without logging here.
        /// </summary>
        public static bool VerifyReadHasNoEffect(TpmHimRegisters.LocalityRegisters locality)
        {
            _log.LogColoredMessage("Verify that Read has no effect", Logger.MessageColor.LightBlue);
            
            TpmHimRegisters.TPM_DATA_FIFO data_fifo = locality.TPM_DATA_FIFO;
            
            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != data_fifo.ReadRegister())
            {
                return false;
            }
            if (REGISTER_MAX_VALUE != data_fifo.RegisterValue)
            {
                _log.LogMessage("TPM should return FFh when read FIFO in Idle state (dataAvail bit isn't set)" + NEW_LINE +
                                        "Expected Result = " + REGISTER_MAX_VALUE.ToString("X2") + NEW_LINE + "Actula Result = " + data_fifo, Utils.Message.Severity.Error);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Same check with no step label in the log.
        /// </summary>
        public static bool VerifyStepResults(TpmHimRegisters.LocalityRegisters locality, bool commandReady, bool dataAvail,
                                                            bool expect, bool commandReadyInterrupt, bool dataAvailInterrupt)
        {
            return VerifyStepResults(locality, commandReady, dataAvail, expect, commandReadyInterrupt, dataAvailInterrupt, string.Empty);
        }

        /// <summary>
        /// Reads TPM_STS, then TPM_INT_STATUS, and compares commandReady, dataAvail, expect,
        /// commandReadyIntOccured and dataAvailIntOccured in that order, returning false at the
        /// first mismatch. An interrupt bit that is unexpectedly set is cleared before returning,
        /// so the next step does not inherit it. stepNumber is only a label; Equals is called on
        /// it, so it must not be null.
        /// </summary>
        public static bool VerifyStepResults(TpmHimRegisters.LocalityRegisters locality, bool commandReady, bool dataAvail, 
                                                            bool expect, bool commandReadyInterrupt, bool dataAvailInterrupt, string stepNumber)
        {
            string sStepMsg="";

            if (!(stepNumber.Equals(string.Empty)))
            {
                sStepMsg = stepNumber + NEW_LINE;
            }

            _log.LogColoredMessage(sStepMsg + "Verify that TPM moves to next step:" + NEW_LINE +
                                    "TPM_STS.commandReady = " + BoolToBin(commandReady) + NEW_LINE +
                                    "TPM_STS.dataAvail = " + BoolToBin(dataAvail) + NEW_LINE +
                                    "TPM_STS.Expect = " + BoolToBin(expect) + NEW_LINE +
                                    "TPM_INT_STATUS.commandReadyInterrupt = " + BoolToBin(commandReadyInterrupt) + NEW_LINE +
                                    "TPM_INT_STATUS.dataAvailInterrupt = " + BoolToBin(dataAvailInterrupt),
                                    Logger.MessageColor.LightBlue);

            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != locality.TPM_STS.ReadRegister())
            {
                return false;
            }

            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != locality.TPM_INT_STATUS.ReadRegister())
            {
                return false;
            }

            if (commandReady != locality.TPM_STS.CommandReady)
            {
                _log.LogMessage("commandReady bit should be set to " + BoolToBin(commandReady) + ", but it set to " + BoolToBin(locality.TPM_STS.CommandReady), Utils.Message.Severity.Error);
                return false;
            }

            if (dataAvail != locality.TPM_STS.DataAvailable)
            {
                _log.LogMessage("dataAvail bit should be set to " + BoolToBin(dataAvail) + ", but it set to " + BoolToBin(locality.TPM_STS.DataAvailable), Utils.Message.Severity.Error);
                return false;
            }

            if (expect != locality.TPM_STS.Expect)
            {
                _log.LogMessage("expect bit should be set to " + BoolToBin(expect) + ", but it set to " + BoolToBin(locality.TPM_STS.Expect), Utils.Message.Severity.Error);
                return false;
            }

            if (commandReadyInterrupt != locality.TPM_INT_STATUS.CommandReadyIntOccured)
            {
                _log.LogMessage("commandReadyInterrupt bit should be set to " + BoolToBin(commandReadyInterrupt) + ", but it set to " + BoolToBin(locality.TPM_INT_STATUS.CommandReadyIntOccured), Utils.Message.Severity.Error);
                if (locality.TPM_INT_STATUS.CommandReadyIntOccured)
                {
                    ResetCommandReadyInterrupt(locality);
                }

                return false;
            }

            if (dataAvailInterrupt != locality.TPM_INT_STATUS.DataAvailIntOccured)
            {
                _log.LogMessage("dataAvailInterrupt bit should be set to " + BoolToBin(dataAvailInterrupt) + ", but it set to " + BoolToBin(locality.TPM_INT_STATUS.DataAvailIntOccured), Utils.Message.Severity.Error);
                if (locality.TPM_INT_STATUS.DataAvailIntOccured)
                {
                    ResetDataAvailInterrupt(locality);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Random.Next's upper bound is exclusive, so adding 1 makes
        /// MAXIMUM_DATA_BYTES_IN_VEN_TEST_ORDINAL itself reachable; with it at 100, the length lies
        /// in 10..100. MySize is set to the data length, not the packed buffer length.
        /// </summary>
        public static void CreateValidOrdinal(out TpmOrdinals.Ordinals.Request.VEN_TestReq ordinal)
        {
            ordinal = new TpmOrdinals.Ordinals.Request.VEN_TestReq();

            Random random = new Random();
            int ceiling = random.Next((int)MINIMUM_BYTES_IN_ORDINAL, (int)(MAXIMUM_DATA_BYTES_IN_VEN_TEST_ORDINAL+1));
            byte[] arrayOrdinal = new byte[ceiling];
            random.NextBytes(arrayOrdinal);
            ordinal.MyArray = arrayOrdinal;
            ordinal.MySize = (uint)ceiling;
        }

        /// <summary>
        /// Random valid request packed into a byte buffer with Pack.ToBuffer, ready for the FIFO
        /// helpers.
        /// </summary>
        public static byte[] CreateValidOrdinalBuffer()
        {
            TpmOrdinals.Ordinals.Request.VEN_TestReq ordinal;
            CreateValidOrdinal(out ordinal);
            return TpmOrdinals.Utils.Pack.ToBuffer(ordinal, true);
        }

        /// <summary>
        /// Fixed data length instead of a random one; no minimum is enforced here, and size 0 gives
        /// an empty MyArray.
        /// </summary>
        public static byte[] CreateValidOrdinalBuffer(uint size)
        {
            TpmOrdinals.Ordinals.Request.VEN_TestReq ordinal = new TpmOrdinals.Ordinals.Request.VEN_TestReq();

            Random random = new Random();
            byte[] arrayOrdinal = new byte[size];
            random.NextBytes(arrayOrdinal);
            ordinal.MyArray = arrayOrdinal;
            ordinal.MySize = size;
            return TpmOrdinals.Utils.Pack.ToBuffer(ordinal, true);
        }

        /// <summary>
        /// Like CreateValidOrdinal, plus MyDelay set to half of delay with integer division, e.g. 7
        /// gives 3.
        /// </summary>
        public static TpmOrdinals.Ordinals.Request.VEN_TestReq CreateSlowValidOrdinal(uint delay)
        {
            TpmOrdinals.Ordinals.Request.VEN_TestReq ordinal = new TpmOrdinals.Ordinals.Request.VEN_TestReq();

            Random random = new Random();
            int ceiling = random.Next((int)MINIMUM_BYTES_IN_ORDINAL, (int)(MAXIMUM_DATA_BYTES_IN_VEN_TEST_ORDINAL + 1));
            byte[] arrayOrdinal = new byte[ceiling];
            random.NextBytes(arrayOrdinal);
            ordinal.MyArray = arrayOrdinal;
            ordinal.MySize = (uint)ceiling;
            ordinal.MyDelay = delay / 2;
            return ordinal;
        }

        public static byte[] CreateSlowValidOrdinalBuffer(uint delay)
        {
            TpmOrdinals.Ordinals.Request.VEN_TestReq ordinal = CreateSlowValidOrdinal(delay);
            return TpmOrdinals.Utils.Pack.ToBuffer(ordinal, true);
        }
        
        /// <summary>
        /// Works only when commandReadyIntOccured is already set: a write of 0 must leave it set,
        /// then a write of 1 must clear it. If the bit is clear on entry, the first check fails and
        /// false is returned. Every caller here invokes it only after seeing the bit set.
        /// </summary>
        public static bool ResetCommandReadyInterrupt(TpmHimRegisters.LocalityRegisters locality)
        {
            _log.LogColoredMessage("Try to reset commandReadyIntOccured", Logger.MessageColor.LightBlue);
            TpmHimRegisters.TPM_INT_STATUS interupt_reg = locality.TPM_INT_STATUS;

            interupt_reg.CommandReadyIntOccured = false;
            if (interupt_reg.CommandReadyIntOccured == false)
            {
                _log.LogMessage("CommandReadyIntOccured is zeroed after writing 0 to it", Utils.Message.Severity.Error);
                return false;
            }

            interupt_reg.CommandReadyIntOccured = true;
            if (interupt_reg.CommandReadyIntOccured == true)
            {
                _log.LogMessage("CommandReadyIntOccured should be zeroed after writing 1 to it", Utils.Message.Severity.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same write-0-keeps, write-1-clears check for dataAvailIntOccured, which must be set on
        /// entry.
        /// </summary>
        public static bool ResetDataAvailInterrupt(TpmHimRegisters.LocalityRegisters locality)
        {
            _log.LogColoredMessage("Try to reset dataAvailIntOccured", Logger.MessageColor.LightBlue);
            TpmHimRegisters.TPM_INT_STATUS interupt_reg = locality.TPM_INT_STATUS;

            interupt_reg.DataAvailIntOccured = false;
            if (interupt_reg.DataAvailIntOccured == false)
            {
                _log.LogMessage("DataAvailIntOccured is zeroed after writing 0 to it", Utils.Message.Severity.Error);
                return false;
            }

            interupt_reg.DataAvailIntOccured = true;
            if (interupt_reg.DataAvailIntOccured == true)
            {
                _log.LogMessage("DataAvailIntOccured should be zeroed after writing 1 to it", Utils.Message.Severity.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends dataArray after the first write, starting at index 1, or 4 on FPGA, with each
        /// access width chosen at random within limits. Word needs index 2 or more and dword index
        /// 4 or more. A current burstCount below 4 then sets the limit to word, and below 2 to
        /// byte. On FPGA every access is a dword. After the last byte nothing is checked here;
        /// callers check that expect cleared.
        /// </summary>
        public static bool WriteToFIFORandomly(TpmHimRegisters.LocalityRegisters locality, byte[] dataArray)
        {
            #region print ordinal
            // Parses the buffer only to log it; the writes below use the raw bytes.
            TpmOrdinals.Ordinals.Request.VEN_TestReq tpmRequest = new TpmOrdinals.Ordinals.Request.VEN_TestReq();
            TpmOrdinals.Utils.Pack.ToObject(dataArray, tpmRequest);
            _log.LogColoredMessage("Try to send the following Request Ordinal = " + NEW_LINE + tpmRequest.ToString(), Logger.MessageColor.LightCyan);
            _log.LogMessage("Ordinal Buffer =" + NEW_LINE + TpmOrdinals.Utils.HexEncoding.ToString(dataArray), Utils.Message.Severity.Debug);  
            #endregion
            Random random = new Random();
                        
            string requestString = TpmOrdinals.Utils.HexEncoding.ToString(dataArray);

            int lowerBound, upperBound;
            WRITE_SIZES writeSize;
            //Slow FW ( DataCounter < burstCount < 4 ) We can write small portion from ordinal.
            int iStartOffset = 1;

            if (_config.ConfHim.IsFPGA)
            {
                iStartOffset = 4; // FPGA FIFO doesn't support BYTE or WORD access, so we have to start with DWORD
            }
            
            // i is the index of the next unsent byte at loop start. The word and dword cases
            // advance it further, so the loop increment lands just past what was written.
            for (int i = iStartOffset; i < dataArray.Length; i++)
            {
                lowerBound = upperBound = 0;

                if (i >= (int)BYTES_NUMBER.WORD)
                {
                    upperBound = (int)WRITE_SIZES.WORD;
                }
                if (i >= (int)BYTES_NUMBER.D_WORD)
                {
                    upperBound = (int)WRITE_SIZES.D_WORD;
                }

                locality.TPM_STS.ReadRegister();
                // Example: i = 1 with burstCount 60 allows only a byte. i = 1 with burstCount 3
                // allows byte or word, because this rule overrides the index rule. i = 6 with
                // burstCount 1 allows only a byte.
                if (locality.TPM_STS.BurstCount < (uint)BYTES_NUMBER.D_WORD)
                {
                    upperBound = (int)WRITE_SIZES.WORD;
                }

                if (locality.TPM_STS.BurstCount < (uint)BYTES_NUMBER.WORD)
                {
                    upperBound = (int)WRITE_SIZES.BYTE;
                }

                if (_config.ConfHim.IsFPGA)
                {
                    lowerBound = upperBound = (int)WRITE_SIZES.D_WORD; // FPGA FIFO doesn't support BYTE or WORD access, and lowerBound=4 prevents from writing from the end of ordinal
                }

                // The upper bound passed to Random.Next is exclusive, hence the + 1; i = 3 with
                // burstCount 60 gives 0..1, so byte or word.
                writeSize = (WRITE_SIZES)random.Next(lowerBound, upperBound + 1);
                switch (writeSize)
                {
                    case WRITE_SIZES.BYTE:
                        {
                            if (!(WriteToFIFO(locality, dataArray[i])))
                            {
                                return false;
                            }

                            break;
                        }
                    case WRITE_SIZES.WORD:
                        {
                            // With fewer than two bytes left, this falls back to a single byte.
                            if (dataArray.Length < (i + 2))
                            {
                                goto case WRITE_SIZES.BYTE;
                            }

                            // BitConverter uses host byte order, so on a little-endian host the
                            // bytes {0xAA, 0xBB} become 0xBBAA.
                            UInt16 wXdata = BitConverter.ToUInt16(dataArray, i);
                            if (!(WriteToFIFO(locality, wXdata)))
                            {
                                return false;
                            }

                            i++;
                            break;
                        }
                    case WRITE_SIZES.D_WORD:
                        {
                            // Fewer than four bytes left. Non-FPGA falls back to one byte per
                            // iteration. FPGA sends the tail as one dword and passes the count of
                            // real bytes for the burst check, and GetDword moves i so the loop
                            // ends.
                            if (dataArray.Length < (i + 4))
                            {
                                if (!(_config.ConfHim.IsFPGA))
                                {
                                    goto case WRITE_SIZES.BYTE;
                                }

                                else
                                {
                                    UInt32 dwXdata;
                                    int writtenBytes = dataArray.Length - i;

                                    dwXdata = GetDword(dataArray, ref i);
                                    if (!(WriteToFIFO(locality, dwXdata, (UInt32)writtenBytes)))
                                    {
                                        return false;
                                    }
                                }                                
                            }
                            else
                            {
                                UInt32 dwXdata = BitConverter.ToUInt32(dataArray, i);
                                if (!(WriteToFIFO(locality, dwXdata)))
                                {
                                    return false;
                                }
                                // Together with the loop increment, i advances by 4.
                                i = i + 3;
                            }

                            break;
                        }
                }

                // True while bytes remain after index i. For a length of 10, the state is checked
                // after writing index 8 but not after index 9; until then the TPM must stay in
                // Reception with expect set.
                if (i < (dataArray.Length - 1))
                {
                        if (!(VerifyStepResults(locality, false, false, true, false, false, "Reception 0 0 1 - send_more_data ==> Reception 0 0 1")))
                        {
                            _log.LogColoredMessage("There is an error in the request ordinal", Logger.MessageColor.Brown);
                            return false;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads exactly MINIMUM_BYTES_IN_ORDINAL bytes one at a time, without checking dataAvail
        /// or burstCount.
        /// </summary>
        public static byte[] ReadErrorResponse(TpmHimRegisters.LocalityRegisters locality)
        {
            byte[] dataArray = new byte[MINIMUM_BYTES_IN_ORDINAL];
            for (int i = 0; i < MINIMUM_BYTES_IN_ORDINAL; i++)
            {
                dataArray[i] = locality.TPM_DATA_FIFO.ReadByte(0);
            }

            return dataArray;
        }

        /// <summary>
        /// Reads while TPM_STS shows dataAvail, choosing a random width each time. The width is
        /// capped by the fresh burstCount (below 4 word, below 2 byte) or fixed at dword on FPGA.
        /// burstCount is taken from the previous TPM_STS read and is the base for the expected
        /// decrease. Bytes are appended in host order from BitConverter.GetBytes. Trailing padding
        /// from the final read is removed before returning.
        /// </summary>
        public static byte[] ReadFromFIFORandomly(TpmHimRegisters.LocalityRegisters locality)
        {
            List<byte> dataReadFromFifo = new List<byte>();            
            Random random = new Random();

            int lowerBound,upperBound;
            WRITE_SIZES readSize;
            byte fifoByte;
            UInt16 fifoWord;
            UInt32 fifoDWord;
            byte[] TempArray;

            UInt32 burstCount;
            uint size = 0;
            
            locality.TPM_STS.ReadRegister();
            while (locality.TPM_STS.DataAvailable)
            {
                burstCount = locality.TPM_STS.BurstCount;

                lowerBound = 0;
                upperBound = (int)(WRITE_SIZES.D_WORD);

                locality.TPM_STS.ReadRegister();
                if (locality.TPM_STS.BurstCount < (uint)BYTES_NUMBER.D_WORD)
                {
                    upperBound = (int)WRITE_SIZES.WORD;
                }

                if (locality.TPM_STS.BurstCount < (uint)BYTES_NUMBER.WORD)
                {
                    upperBound = (int)WRITE_SIZES.BYTE;
                }

                if (_config.ConfHim.IsFPGA)
                {
                    lowerBound = upperBound = (int)WRITE_SIZES.D_WORD; // FPGA FIFO doesn't support BYTE or WORD access, and lowerBound=4 prevents from writing from the end of ordinal
                }

                readSize = (WRITE_SIZES)random.Next(lowerBound, upperBound + 1);
                switch (readSize)
                {
                    case WRITE_SIZES.BYTE:
                        {
                            fifoByte = locality.TPM_DATA_FIFO.ReadByte(0);
                            dataReadFromFifo.Add(fifoByte);
                            size = (uint)BYTES_NUMBER.BYTE;
                            break;
                        }
                    case WRITE_SIZES.WORD:
                        {
                            fifoWord = locality.TPM_DATA_FIFO.ReadWord(0);
                            TempArray = BitConverter.GetBytes(fifoWord);
                            dataReadFromFifo.AddRange(TempArray);
                            size = (uint)BYTES_NUMBER.WORD;
                            break;
                        }
                    case WRITE_SIZES.D_WORD:
                        {
                            fifoDWord = locality.TPM_DATA_FIFO.ReadDWord();
                            TempArray = BitConverter.GetBytes(fifoDWord);
                            dataReadFromFifo.AddRange(TempArray);
                            size = (uint)BYTES_NUMBER.D_WORD;
                            break;
                        }
                }

                // Check if we don't have more bytes in FIFO
                locality.TPM_STS.ReadRegister();
                if (locality.TPM_STS.DataAvailable)
                {
                    CheckBurstCount(locality, (int)burstCount, (int)size);
                }
                else // it could be that data is already read, If TPM_FIFO Size is 64 bytes and we read 1 bytes at a time.
                {
                    // The data ran out within this read: writtenBytes is how far burstCount fell,
                    // i.e. how many bytes of this read were real. Example: burstCount 3 before a
                    // dword read and 0 after, with no data left, gives writtenBytes 3. One
                    // trailing byte is then checked and removed, and CheckBurstCount(3, 3) expects
                    // 64.
                    int writtenBytes = (int)(burstCount - locality.TPM_STS.BurstCount) % MAX_BURST_COUNT;

                    // A negative difference modulo 65 is shifted up by 65 to count across the
                    // wrap.
                    if (writtenBytes < 0)
                    {
                        writtenBytes = MAX_BURST_COUNT + (writtenBytes); // MAX_BURST_COUNT=65
                    }

                    // Drops one byte from the end for each of the size - writtenBytes bytes past
                    // the real data, each expected to be 0xFF. A wrong value is only recorded as a
                    // failure message, and nothing is dropped when writtenBytes is size or more.
                    for (int i = writtenBytes; i < size; i++)
                    {
                        if (dataReadFromFifo[dataReadFromFifo.Count - 1] != 0xFF)
                        {
                            _log.AddFailureMessage("Wrong Padding: Byte " + (dataReadFromFifo.Count - 1) + " is " + dataReadFromFifo[dataReadFromFifo.Count - 1] + " , Where it should be 0xF");
                        }
                                
                        dataReadFromFifo.RemoveAt(dataReadFromFifo.Count - 1);
                    }
                    CheckBurstCount(locality, (int)burstCount, (int)writtenBytes);                    
                }
            }            
            return dataReadFromFifo.ToArray();
        }

        /// <summary>
        /// Packs the last one to three bytes of dataArray into a final dword, low byte first, and
        /// moves i. Example with {0x11, 0x22, 0x33} left: ToUInt16 gives 0x2211 on a little-endian
        /// host, and the last byte shifted by 16 adds 0x330000, giving 0x332211. For a short tail,
        /// i moves to Length - 1 so the caller's increment ends its loop. With four or more left, a
        /// whole dword is read and i moves by four.
        /// </summary>
        public static UInt32 GetDword(byte[] dataArray,ref int i)
        {
            int StartOffset = dataArray.Length - i;
            UInt32 dwXdata;
            UInt32 dwXdataTemp;

            switch (StartOffset)
            {
                    case 1:
                    {
                        dwXdata = (uint)dataArray[i];
                        break;
                    }
                    case 2:
                    {
                        dwXdata = BitConverter.ToUInt16(dataArray, i);
                        break;
                    }
                    case 3:
                    {
                        dwXdata = BitConverter.ToUInt16(dataArray, i);
                        dwXdataTemp = ((uint)dataArray[dataArray.Length - 1]) << 16;
                        dwXdata = dwXdata | dwXdataTemp;
                        break;
                    }
                    default:
                    {
                        dwXdata = BitConverter.ToUInt32(dataArray, i);
                        break;
                    }
            }

            if (StartOffset >= (uint)BYTES_NUMBER.D_WORD)
            {
                i = i + (int)BYTES_NUMBER.D_WORD;
            } else
            {
                i = i + (StartOffset - 1); // Wont enter to the for(;i < dataArray.Length ) loop, so will exit from the write command for.
            }

            return dwXdata;
        }

        #endregion

        #endregion

        #region CL Utilities

        /// <summary>
        /// Private overload, chosen when the locality is the first argument. It reads
        /// TPM_INT_STATUS, logs it, and returns whether localityChangeIntOccured equals the
        /// expected value. A failed read also returns false, indistinguishable from a mismatch.
        /// </summary>
        private static bool CheckLocalityChangeInterrupt(TpmHimRegisters.LocalityRegisters locality, bool expectedlocalityChangeIntOccured)
        {
            if (TpmHimRegisters.HimStatusCodes.STATUS.SUCCESS != locality.TPM_INT_STATUS.ReadRegister())
            {
                return false;
            }
            
            _log.LogColoredMessage("Checking Interrupts for Locality Arbitration" + NEW_LINE + "Locality = " + locality.LocalityName.ToString() + NEW_LINE + locality.TPM_INT_STATUS.ToString(), Logger.MessageColor.Blue);

            if ((expectedlocalityChangeIntOccured) != (locality.TPM_INT_STATUS.LocalityChangeIntOccured))
            {
                _log.LogMessage("Expected : TPM_INT_STATUS_" + (uint)locality.LocalityName + ".localityChangeIntOccured = " + expectedlocalityChangeIntOccured + NEW_LINE
                                                + "Found : TPM_INT_STATUS_" + (uint)locality.LocalityName + ".localityChangeIntOccured = " + locality.TPM_INT_STATUS.LocalityChangeIntOccured, Utils.Message.Severity.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expected burstCount after an access is (firstBurstCount - writtenBytes) % 65. A negative
        /// result is replaced by 64. A zero result also becomes 64, after polling up to 10 times
        /// every 750 ms while the register still reads 0. On FPGA, one 200 ms wait and re-read
        /// precede the final compare. Mismatches are only logged. Examples: 30 and 4 expect 26; 4
        /// and 4, or 2 and 4, expect 64; 70 and 1 expect 4.
        /// </summary>
        private static void CheckBurstCount(TpmHimRegisters.LocalityRegisters locality, int firstBurstCount, int writtenBytes)
        {            
            // Reads TPM_STS after the access, whereas the caller took firstBurstCount from a read
            // made before it.
            locality.TPM_STS.ReadRegister();
            int burstCountToCheck = (firstBurstCount - writtenBytes)  % MAX_BURST_COUNT;


            if (burstCountToCheck < 0) // FirstBurstCount is smaller then writtenBytes
            {
               burstCountToCheck = MAX_BURST_COUNT - 1;
            }

            // Want to exclude cases when TPM burst count is 0, however 1 or (FIFO - 1) < burstCount < FIFO is expected, to exclude flakiness test
            if (burstCountToCheck == 0)
            {
                if (locality.TPM_STS.BurstCount == 0)
                {
                    _log.AddInfoMessage("Polling on TPM_STS untill burstCount changed to non zero value");
                    for (int i = 0; i < MAX_RETRIES; i++)
                    {
                        Thread.Sleep((int)TIMEOUT.TIMEOUT_C);
                        locality.TPM_STS.ReadRegister();
                        if (locality.TPM_STS.BurstCount != 0)
                        {
                            break;
                        }
                    }
                }

                burstCountToCheck = MAX_BURST_COUNT - 1;
            }

            if (locality.TPM_STS.BurstCount != burstCountToCheck)
            {
                if (_config.ConfHim.IsFPGA)
                {
                    Thread.Sleep((int)TIMEOUT.FPGA_TIMEOUT);
                    locality.TPM_STS.ReadRegister();
                }
                
                if (locality.TPM_STS.BurstCount != burstCountToCheck)
                {
                    _log.LogMessage("The burst count is incorrect" + NEW_LINE + "Expected Burst Count = " + burstCountToCheck + NEW_LINE + "Actual Burst Count = " + locality.TPM_STS.BurstCount, Utils.Message.Severity.Error);
                }
            }
        }
        
        #endregion
    }

}
