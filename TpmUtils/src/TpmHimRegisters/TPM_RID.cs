using System;
using TPMConfig.TpmHim.Locality;
using System.Xml.Serialization;

namespace TpmUtils.TpmHimRegisters
{
    /// <summary>
    /// Function:   This 8 bit register contains the ten least significant bits of the device identifier programmed
    ///             by the manufacturer. This could be used by platform manufacturers to disambiguate TPM
    ///             versions. The identifier is unique for each manufacturer and each TPM version.
    ///             This value may also be readable through PC-Client platform configuration space at offset
    ///             TCG_PCClient_PCR_ValidationProfile_Header_Type2_Rev1_00::TPMVersionID.
    /// </summary>
    [Serializable()]
    public class TPM_RID : TPMRegister
    {
        #region fields

        /// <summary>
        /// Each access level's copy of the register sits 0x1000 further on, at the same 0xF04
        /// offset. For example, level 3 is 0x3000 + 0xF04 = 0x3F04.
        /// </summary>
        public const uint TPM_RID_0_ADDRESS = 0xF04;
        public const uint TPM_RID_1_ADDRESS = 0x1F04;
        public const uint TPM_RID_2_ADDRESS = 0x2F04;
        public const uint TPM_RID_3_ADDRESS = 0x3F04;
        public const uint TPM_RID_4_ADDRESS = 0x4F04;

        /// <summary>
        /// The new keyword hides the base class's REGISTER_NAME. The constructors then replace the
        /// name with one that ends in the access level number.
        /// </summary>
        public new const string REGISTER_NAME = "TPM_RID";
        
        private byte _rid;

        
        #endregion

        #region constructors

        /// <summary>
        /// Instantiating the TPM_RID register. 
        /// </summary>
        public TPM_RID(TPM_HIM_Locality locality)
            : base(locality, REGISTER_NAME)
        {

            // Sets the register name: 
            this._registerName = "TPM_RID_" + (uint)locality;

        }

        /// <summary>
        /// Instantiating the TPM_RID register. 
        /// </summary>
        public TPM_RID(TPM_HIM_Locality locality, uint registerValue)
            : base(locality, REGISTER_NAME, registerValue)
        {
            // Sets the register name: 
            this._registerName = "TPM_RID_" + (uint)locality;
        }

        #endregion

        #region functions

        #region initialization inherited

        /// <summary>
        /// This function initiates the register's address
        /// </summary>
        protected override void InitAddress()
        {
            // Any access level outside 0 to 4 throws FormatException, so such a register never
            // gets an address.
            switch (this.Locality)
            {
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_0:
                    this._address = TPM_RID_0_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_1:
                    this._address = TPM_RID_1_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_2:
                    this._address = TPM_RID_2_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_3:
                    this._address = TPM_RID_3_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_4:
                    this._address = TPM_RID_4_ADDRESS;
                    break;
                default:
                    throw new FormatException("TPM_RID.cs:<ctor(Locality)>: Given Locality isn't considered");
            }        
        }

        /// <summary>
        /// This function reads every bit field and inizales the object as one.
        /// </summary>
        /// <param name="_registerValue">The register's value</param>
        /// <returns>Retruns status code</returns>
        protected override HimStatusCodes.STATUS InitBits(uint _registerValue)
        {
            // The cast keeps only the low 8 bits of the 32-bit value. For example, 0x1234 gives
            // 0x34 in _rid.
            _rid = (byte) _registerValue;

            // This method never reports failure. It stores OK in _errorCode and also returns it.
            return this._errorCode = HimStatusCodes.STATUS.SUCCESS;
        }

        #endregion
        
        #region To string

        /// <summary>
        /// Override the ToString function
        /// </summary>
        /// <returns>This object as string</returns>
        public override String ToString()
        {
            string rv = "";
            rv += this.RegisterName + TpmHimUtils.NEW_LINE;

            // The "X2" format pads to at least two hex digits. Addresses are wider than that, so
            // 0xF04 prints as 0xF04.
            rv += "Address = 0x" + (this.RegisterAddress).ToString("X2") + TpmHimUtils.NEW_LINE;
            rv += "Value (hex) = 0x" + (this.RegisterValue).ToString("X2") + TpmHimUtils.NEW_LINE;
            // This writes the binary value with no leading zeros, so the value 5 appears as 101.
            rv += "Value (bin) = " + System.Convert.ToString(this.RegisterValue, 2) + TpmHimUtils.NEW_LINE;
            rv += "==============================";
            rv += TpmHimUtils.NEW_LINE;
            rv += "rid[0:4] = " + (this.RID).ToString() + TpmHimUtils.NEW_LINE;

            return rv;
        }

        #endregion
        #endregion

        #region Properties


        /// <summary>
        /// Setting RID also overwrites the whole stored register value with this byte. If
        /// ImmediatelyWrite is on, the setter then writes the value straight to the chip.
        /// </summary>
        public byte RID
        {
            get
            {
                return this._rid;
            }
            set
            {
                this._rid = value;
                // Setting the stored value before the write keeps RegisterValue and ToString in
                // step with what was sent.
                this._registerValue = this._rid;

                if (this.ImmediatelyWrite == true)
                {
                    this.WriteRegisterImmediately((ushort)this._rid);
                }
            }
        }

        #endregion
    }
}
