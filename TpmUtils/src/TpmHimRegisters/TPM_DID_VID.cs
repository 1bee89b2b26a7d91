/*
 * Represents the DID/VID register at one of five localities by splitting its 32-bit value into an
 * upper 16-bit DID and a lower 16-bit VID. The base constructor selects the offset for the
 * locality and decodes the starting value. The DID and VID setters patch their own half of the
 * cached value. While ImmediatelyWrite is set, those setters also write the register and read it
 * back, and the read-back then re-decodes both halves.
 */
using System;
using TPMConfig.TpmHim;

namespace TpmUtils.TpmHimRegisters{
    [Serializable]
    public class TPM_DID_VID:TPMRegister{

        /// <summary>
        /// The offset grows by 0x1000 per locality; RegisterAddress adds the configured base.
        /// </summary>
        public const uint TPM_DID_VID_0_ADDRESS = 0xF00;
        public const uint TPM_DID_VID_1_ADDRESS = 0x1F00;
        public const uint TPM_DID_VID_2_ADDRESS = 0x2F00;
        public const uint TPM_DID_VID_3_ADDRESS = 0x3F00;
        public const uint TPM_DID_VID_4_ADDRESS = 0x4F00;
        public const string REGISTER_NAME = "TPM_DID_VID";


        /// <summary>
        /// Holds the upper 16 bits of the cached value.
        /// </summary>
        private UInt16 _did; // Device ID of TPM
        /// <summary>
        /// Holds the lower 16 bits of the cached value.
        /// </summary>
        private UInt16 _vid; // Vendor ID of TPM
        public TPM_DID_VID(TPMConfig.TpmHim.Locality.TPM_HIM_Locality locality)
            : base(locality, REGISTER_NAME)
        { 
            // Replaces the name the base built ("TPM_DID_VID" plus locality) with one that has an
            // underscore, e.g. locality 3 gives "TPM_DID_VID_3". This runs after the base
            // constructor has already used the locality.
            _registerName = "TPM_DID_VID_" + (uint)locality;
        }

        public TPM_DID_VID(TPMConfig.TpmHim.Locality.TPM_HIM_Locality locality, uint registerValue)
            : base(locality, REGISTER_NAME, registerValue)
        { 
            _registerName = "TPM_DID_VID_" + (uint)locality;
        }

        /// <summary>
        /// Runs from the base constructor; a locality outside 0 to 4 throws FormatException and the
        /// object is never built.
        /// </summary>
        protected override void InitAddress() {
            switch (this.Locality) {
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_0:
                    _address = TPM_DID_VID_0_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_1:
                    _address = TPM_DID_VID_1_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_2:
                    _address = TPM_DID_VID_2_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_3:
                    _address = TPM_DID_VID_3_ADDRESS;
                    break;
                case TPMConfig.TpmHim.Locality.TPM_HIM_Locality.TPM_HIM_LOCALITY_4:
                    _address = TPM_DID_VID_4_ADDRESS;
                    break;
                default: throw 
                    new System.FormatException("TPM_DID_VID.cs:<ctor(Locality)>: Given Locality isn't considered");
            }
        }

        /// <summary>
        /// Example: 0x12345678 gives DID 0x1234 and VID 0x5678; shifting left then right by 16 on a
        /// uint drops the upper half. This decoding never reports failure.
        /// </summary>
        protected override HimStatusCodes.STATUS InitBits(uint _registerValue) {
            _did = (UInt16)(_registerValue >> 16);
            _vid = (UInt16)((_registerValue << 16) >> 16);
            return this._errorCode = HimStatusCodes.STATUS.SUCCESS;

        }

        /// <summary>
        /// Address and value print as hex with at least two digits, the binary form drops leading
        /// zeros, and DID and VID print in decimal.
        /// </summary>
        public override string ToString() {
            string retVal = "";
            retVal += RegisterName + TpmHimUtils.NEW_LINE;
            retVal += "Address = 0x" + RegisterAddress.ToString("X2") + TpmHimUtils.NEW_LINE;
            retVal += "Value (hex) = 0x" + RegisterValue.ToString("X2") + TpmHimUtils.NEW_LINE;
            retVal += "Value (bin) = " + System.Convert.ToString((long)RegisterValue, 2) + TpmHimUtils.NEW_LINE;
            retVal += "==============================" + TpmHimUtils.NEW_LINE;
            retVal += "vid[[0:15] = " + VID.ToString() + TpmHimUtils.NEW_LINE;
            retVal += "did[16:31] = " + DID.ToString() + TpmHimUtils.NEW_LINE;
            return retVal;
        }
        public UInt16 DID {
            get { return this._did; }
            set {
                this._did = value;
                // Clears the upper half of the cache with the mask GetBitValue(16) - 1, then ORs
                // in the new DID moved to bits 16 to 31. For example, 0x12345678 with DID 0xABCD
                // becomes 0xABCD5678.
                uint bitVal = ((uint)_did) << 16;
                _registerValue &= (TpmHimUtils.GetBitValue(16) - 1);
                _registerValue |= bitVal;
                // On by default from the base class; the read-back that follows the write
                // overwrites both _did and _vid with what the hardware returns.
                if (this.ImmediatelyWrite){
                    WriteRegisterImmediately(_registerValue);
                } 
            }
        }

        public UInt16 VID {
            get { return this._vid; }
            set {
                this._vid = value;
                // The complement of the low-half mask keeps the DID bits, then the new VID is ORed
                // into bits 0 to 15.
                uint bitInvVal = TpmHimUtils.REGISTER_MAX_VALUE - ((uint)TpmHimUtils.GetBitValue(16) - 1);
                _registerValue &= bitInvVal;
                _registerValue |= _vid;
                if (this.ImmediatelyWrite) {
                    WriteRegisterImmediately(_registerValue);
                } 
            }
        }
    }
}
