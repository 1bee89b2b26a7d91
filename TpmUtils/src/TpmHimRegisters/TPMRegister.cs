/*
 * Models one 32-bit hardware register through an abstract base that caches the raw value and
 * leaves address selection and bit decoding to subclasses. Construction records the locality, runs
 * InitAddress to pick the offset, and runs InitBits to decode the starting value. Afterwards,
 * every change to the cached value should be followed by InitBits so that subclass fields stay in
 * step. Reads and writes go through one shared static RWRegisters instance at RegisterAddress,
 * which is the subclass offset plus an FPGA or silicon base taken from configuration. Logging of
 * each access depends on the configured debug level.
 */
using System;
using Utils;
using TPMConfig.TpmHim;

namespace TpmUtils.TpmHimRegisters{
    [Serializable]
    public abstract class TPMRegister{
        /// <summary>
        /// These static singletons are shared by every register instance, so all registers use the
        /// same I/O channel, configuration and logger.
        /// </summary>
        protected static RWRegisters _himIO = RWRegisters.GetInstance();
        protected static TPMConfig.TpmConfig _conf = TPMConfig.TpmConfig.GetInstance();
        protected static Logger _log = Logger.GetInstance();

        /// <summary>
        /// Set to SUCCESS by InitRegister and by the parameterless WriteRegister; subclasses may
        /// also set it from InitBits.
        /// </summary>
        protected HimStatusCodes.STATUS _errorCode;
        /// <summary>
        /// Offset relative to the base address, assigned by the subclass in InitAddress;
        /// RegisterAddress adds the base on each access.
        /// </summary>
        protected uint _address;
        protected uint _registerValue;
        protected string _registerName;
        protected TPMConfig.TpmHim.Locality.TPM_HIM_Locality _locality;
        /// <summary>
        /// Decodes a raw value into the subclass's own fields and reports whether it fits. The
        /// parameter shadows the field of the same name, so implementations see the value they are
        /// passed.
        /// </summary>
        protected abstract HimStatusCodes.STATUS InitBits(uint _registerValue);
        protected abstract void InitAddress();
        /// <summary>
        /// ReadRegister logs the result of this, so implementations should describe the decoded
        /// bits.
        /// </summary>
        public abstract override string ToString();

        public TPMRegister(TPMConfig.TpmHim.Locality.TPM_HIM_Locality locality, string registerName) {
            // The numeric locality is appended with no separator, e.g. name "REG" with locality
            // value 2 gives "REG2".
            _registerName = registerName + (uint)locality;
            InitRegister(locality, 0);
        }

        public TPMRegister(TPMConfig.TpmHim.Locality.TPM_HIM_Locality locality, string registerName, uint registerValue) {
            _registerName = registerName + (uint)locality;
            InitRegister(locality, registerValue);
        }

        /// <summary>
        /// Order matters: the locality must be set before InitAddress because subclasses switch on
        /// Locality, and both virtual calls run inside the base constructor, before any derived
        /// constructor body.
        /// </summary>
        private void InitRegister(TPMConfig.TpmHim.Locality.TPM_HIM_Locality locality, uint registerValue) {
            _locality = locality;
            _errorCode = HimStatusCodes.STATUS.SUCCESS;
            _registerValue = registerValue;
            InitAddress();
            InitBits(_registerValue);
            // Defaults to true, so subclass setters that check ImmediatelyWrite push changes to
            // hardware unless a caller turns it off.
            _immediatelyWrite = true;
        }

        /// <summary>
        /// Loads the live value into the cache and returns the InitBits status; a bad status is
        /// logged but the cache is still overwritten.
        /// </summary>
        public HimStatusCodes.STATUS ReadRegister() {
            _registerValue = _himIO.ReadDword(RegisterAddress);
            HimStatusCodes.STATUS retVal = InitBits(_registerValue);
            if (retVal != HimStatusCodes.STATUS.SUCCESS) {
                _log.LogMessage("Register Bits aren't suitable, InitBits Failed", Message.Severity.Error);
            }
            // Logs only when the debug level is 2 or lower.
            if (_conf.ConfGeneral.DebugLevel <= 2u) {
                _log.LogMessage("Read Register:" + TpmHimUtils.NEW_LINE + this.ToString(), Message.Severity.Informational);
            }
            return retVal;
        }

        /// <summary>
        /// Writes the cached value without re-decoding it, always stores SUCCESS in _errorCode and
        /// returns it.
        /// </summary>
        public HimStatusCodes.STATUS WriteRegister() {
            _himIO.WriteDword(RegisterAddress, _registerValue);
            if (_conf.ConfGeneral.DebugLevel <= 2u) {
                // "X2" pads to at least two hex digits, e.g. 0x5 prints as "05"; larger values
                // print in full.
                _log.LogMessage("Write (0x" + _registerValue.ToString("X2") + ") to " + _registerName + " (" + RegisterAddress.ToString("X2") + ") SUCCESSFULLY" + TpmHimUtils.NEW_LINE, Message.Severity.Informational);
            }
            return _errorCode = HimStatusCodes.STATUS.SUCCESS;
        }

        /// <summary>
        /// Updates and decodes the cache before writing; the InitBits status is ignored.
        /// </summary>
        public HimStatusCodes.STATUS WriteRegister(uint value) {
            _registerValue = value;
            InitBits(_registerValue);
            return WriteRegister();
        }

        /// <summary>
        /// Writes the given value without touching the cache first, then reads the register back,
        /// so the cache and decoded fields reflect what the hardware returns rather than what was
        /// written.
        /// </summary>
        public HimStatusCodes.STATUS WriteRegisterImmediately(uint value) {
            _himIO.WriteDword(RegisterAddress, value);
            if (_conf.ConfGeneral.DebugLevel <= 2u) {
                _log.LogMessage("Write (0x" + value.ToString("X2") + ") to " + _registerName + " (" + RegisterAddress.ToString("X2") + ") SUCCESSFULLY" + TpmHimUtils.NEW_LINE, Message.Severity.Informational);
            }
            return ReadRegister();
        }
        public uint RegisterValue {
            get { return _registerValue; }
            // Changes only the cached copy; nothing reaches hardware until a write method is
            // called.
            set {
                _registerValue = value;
                InitBits(_registerValue);
            }
        }
        public string RegisterName {
            get { return _registerName; }
        }
        public uint RegisterAddress {
            get {
                // Evaluated on every access, so a change to IsFPGA in the configuration moves
                // later reads and writes to the other base.
                if (_conf.ConfHim.IsFPGA) {
                    return _address + _conf.ConfHim.FpgaBaseAddress;
                } else {
                    return _address + _conf.ConfHim.SiliconBaseAddress;
                }
            }
        }
        /// <summary>
        /// Edits only the cached value: it neither calls InitBits nor writes, so decoded subclass
        /// fields stay stale until one of those runs. A false value clears the bit by ANDing with
        /// REGISTER_MAX_VALUE minus the mask for that bit.
        /// </summary>
        public void SetRegisterBit(bool bitValue, uint bitIndex) {
            uint bitVal = TpmHimUtils.GetBitValue(bitIndex);
            if (bitValue) {
                _registerValue = _registerValue | bitVal;
            } else {
                uint bitInvVal = TpmHimUtils.REGISTER_MAX_VALUE - bitVal;
                _registerValue = _registerValue & bitInvVal;
            }
        }
        public HimStatusCodes.STATUS ErrorCode {
            get { return _errorCode; }
        }
        public TPMConfig.TpmHim.Locality.TPM_HIM_Locality Locality {
            get { return _locality; }
        }

        private bool _immediatelyWrite;
        /// <summary>
        /// Subclass setters read this flag to decide whether to write and read back at once.
        /// </summary>
        public bool ImmediatelyWrite {
            get {return _immediatelyWrite;}
            set {_immediatelyWrite = value;}
        }
    }
}
