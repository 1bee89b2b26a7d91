using System;

using TPMConfig;
using TPMConfig.TpmHim.Locality;

namespace TpmUtils.TpmHimRegisters
{
    /// <summary>
    /// This class is responsible for the TPM_ACCESS_x register inside HIM.
    /// The register is 8 bits value with the following format:
    /// access[0] - Read only if the register is zero then TPM is not self equsting.
    ///              and the value in the other bits is uncertain.
    ///              When '1' indicates the access[7] is valid.
    /// access[1] - Read only
    /// access[2] - Read/Write The TPM register is set by platform to supply the
    ///            system's information for an oen-shot transfer
    /// access[3] - Read/Write used for preemption
    /// access[4] - Read/Write
    ///            '0' - This is the first access of a system to lockality
    ///            '1' - shoes the locality has been seized since it's last exit
    /// access[5] - Read only
    ///             '0' - Inactive locality
    ///             '1' - Active locality
    /// access[6] - Reserved and should be '0' always
    /// access[7] - Should be '1'
    /// </summary>
    [Serializable()]
    public class TPM_ACCESS : TPMRegister
    {
        ////////////
        // Addresses
        ////////////
        //Constants to hold TPM HIM register addresses
        public const uint TPM_ACCESS_0_ADDRESS = 0x000;
        /// <summary>
        /// The locality registers sit 0x1000 apart, so locality n maps to n * 0x1000.
        /// </summary>
        public const uint TPM_ACCESS_1_ADDRESS = 0x1000;
        public const uint TPM_ACCESS_2_ADDRESS = 0x2000;
        public const uint TPM_ACCESS_3_ADDRESS = 0x3000;
        public const uint TPM_ACCESS_4_ADDRESS = 0x4000;

        /////////////
        // Register name
        ////////////
        public const string REGISTER_NAME = "TPM_ACCESS";

        // Internal Members
        bool _tpmRegValidSts;
        bool _activeLocality;
        bool _beenSeized;
        bool _seize;
        bool _pendingRequest;
        bool _requestUse;
        
        //Description:  The constructor
        //Input:        locality (TPM_HIM_Locality) one of the possible localities
        //Output:       not relevant
        public TPM_ACCESS(TPM_HIM_Locality locality) :
            base(locality, REGISTER_NAME) 
        {
            // Appends the locality number, so locality 2 gives "TPM_ACCESS_2"; this replaces the
            // plain name the base constructor received.
            _registerName = REGISTER_NAME + "_" +(int)locality;
        }

        //Description:  The constructor, initialize to a certain read value
        //Input:        locality (TPM_HIM_Locality) one of the possible localities
        //              registerValue - the value of the TPM_ACCESS register
        //Output:       not relevant
        public TPM_ACCESS(TPM_HIM_Locality locality, UInt32 registerValue) : 
            base(locality, REGISTER_NAME, registerValue)
        {
            _registerName = REGISTER_NAME + "_" + (int)locality;
        }

        //Description:  This function sets the right address according to the register
        //              locality.
        //Input:        Nothing
        //Output:       Initializes _address
        protected override void InitAddress()
        {
            // Any locality outside 0 to 4 throws here instead of leaving a register with no
            // address.
            switch (this.Locality)
            {
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_0:
                    _address = TPM_ACCESS_0_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_1:
                    _address = TPM_ACCESS_1_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_2:
                    _address = TPM_ACCESS_2_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_3:
                    _address = TPM_ACCESS_3_ADDRESS;
                    break;
                case TPM_HIM_Locality.TPM_HIM_LOCALITY_4:
                    _address = TPM_ACCESS_4_ADDRESS;
                    break;
                default:
                    throw new FormatException("TPM_ACCESS.cs:<ctor(Locality)>: Given Locality isn't considered");
            }
        }

        //Description:  This function parses the register value into all the internal register bits
        //              and control bits
        //Input:        _registerValue (uint) - the register 8 bits values parsed into uint
        //Output:       the warning code
        protected override HimStatusCodes.STATUS InitBits(uint _registerValue)
        {
            // Validates the reserved and status bits before decoding; on a failed check the cached
            // flags keep their earlier values and the error code is returned.
            TPM_ACCESS.TPM_ACCESS_Bits accessEnum;
            uint bitNumValue;  // Will hold the value of a requested bit 
            HimStatusCodes.STATUS statusCode;

            if ((statusCode = this.CheckReservedBits()) != HimStatusCodes.STATUS.SUCCESS)
                return statusCode;

            //init tpmRegValidSts
            accessEnum = TPM_ACCESS_Bits.TpmRegValidSts;
            // GetBitValue turns the enum position into the mask for that bit, and the enum order
            // matches the bit numbers listed beside it.
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            _tpmRegValidSts = ((_registerValue & bitNumValue) == 0) ?
                false : true;

            //init activeLocality
            accessEnum = TPM_ACCESS_Bits.ActiveLocality;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            _activeLocality = ((_registerValue & bitNumValue) == 0) ?
                false : true;

            //init beenSeized
            accessEnum = TPM_ACCESS_Bits.BeenSeized;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            _beenSeized = ((_registerValue & bitNumValue) == 0) ?
                false : true;

            //init seize
            accessEnum = TPM_ACCESS_Bits.Seize;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            _seize = ((_registerValue & bitNumValue) == 0) ?
                false : true;

            //init pendingRequest
            accessEnum = TPM_ACCESS_Bits.PendingRequest;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            _pendingRequest = ((_registerValue & bitNumValue) == 0) ?
                false : true;

            //init requestUse
            accessEnum = TPM_ACCESS_Bits.RequestUse;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            _requestUse = ((_registerValue & bitNumValue) == 0) ?
                false : true;

            // Update error code and return success
            return this._errorCode = HimStatusCodes.STATUS.SUCCESS;
        }

        //Description:  This functions builds a readable string for this class
        //Input:        Nothing
        public override string ToString()
        {
            string gStr = "";

            gStr += RegisterName + TpmHimUtils.NEW_LINE;
            gStr += "Address = 0x" + RegisterAddress.ToString("X2") + TpmHimUtils.NEW_LINE;
            gStr += "Value (hex) = 0x" + RegisterValue.ToString("X2") + TpmHimUtils.NEW_LINE;
            gStr += "Value (bin) = " + Convert.ToString(RegisterValue, 2) + TpmHimUtils.NEW_LINE;
            // Bits 0, 6 and 7 are not printed because they are only checked for validity and never
            // exposed as properties.
            gStr += "==============================";
            gStr += TpmHimUtils.NEW_LINE;
            gStr += "requestUse[1] = " + TpmHimUtils.BoolToBin(RequestUse);
            gStr += TpmHimUtils.NEW_LINE;
            gStr += "pendingRequest[2] = " + TpmHimUtils.BoolToBin(PendingRequest);
            gStr += TpmHimUtils.NEW_LINE;
            gStr += "Seize[3] = " + TpmHimUtils.BoolToBin(Seize);
            gStr += TpmHimUtils.NEW_LINE;
            gStr += "beenSeized[4] = " + TpmHimUtils.BoolToBin(BeenSeized);
            gStr += TpmHimUtils.NEW_LINE;
            gStr += "activeLocality[5] = " + TpmHimUtils.BoolToBin(ActiveLocality);
            gStr += TpmHimUtils.NEW_LINE;

            return gStr;
        }

        //Description:  Checks the reservd bits of the TPM_ACCESS_x register
        //Input:        Nothing
        //Output:       warning code
        private HimStatusCodes.STATUS CheckReservedBits()
        {
            // Every failure returns ERR_TPM_INVALID_VALUE, so a caller cannot tell from the code
            // which of the three bits failed.
            TPM_ACCESS.TPM_ACCESS_Bits accessEnum;
            uint bitNumValue;  // Will hold the value of a requested bit 

            //Checking the register value - if the reserved bit is on -
            //TPM is faulty
            accessEnum = TPM_ACCESS.TPM_ACCESS_Bits.Reserved;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            // The reserved bit must read zero.
            if ((_registerValue & bitNumValue) != 0)
            {
                return this._errorCode = HimStatusCodes.STATUS.ERR_TPM_INVALID_VALUE;
            }

            //Checking the register value - if the tpmRegValidSts bit is off -
            //TPM is faulty            
            accessEnum = TPM_ACCESS.TPM_ACCESS_Bits.TpmRegValidSts;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            // Bit 7 must be set; when it is clear the other bits are not valid and nothing further
            // is decoded.
            if ((_registerValue & bitNumValue) == 0)
            {
                return this._errorCode = HimStatusCodes.STATUS.ERR_TPM_INVALID_VALUE;
            }

            //Checking the register value - if the TpmEstablishment bit is off -
            //TPM is faulty
            accessEnum = TPM_ACCESS.TPM_ACCESS_Bits.TpmEstablishment;
            bitNumValue = TpmHimUtils.GetBitValue((uint)accessEnum);
            // Bit 0 must also be set, so a register that reads with it cleared is refused as a
            // whole.
            if ((_registerValue & bitNumValue) == 0)
            {
                return this._errorCode = HimStatusCodes.STATUS.ERR_TPM_INVALID_VALUE;
            }

            return HimStatusCodes.STATUS.SUCCESS;
        }

        //Description:  Defines the bits of the TPM_ACCESS_x register
        private enum TPM_ACCESS_Bits
        {
            TpmEstablishment,   //[0]
            RequestUse,         //[1]
            PendingRequest,     //[2]
            Seize,              //[3]
            BeenSeized,         //[4]
            ActiveLocality,     //[5]
            Reserved,           //[6]
            TpmRegValidSts,     //[7]
        }

        ///////////////////////////////////////////////
        // Properties
        ///////////////////////////////////////////////
        public bool RequestUse
        {
            get { return this._requestUse; }
            // Changes the cached bit first and then, when ImmediatelyWrite is on, writes a value
            // carrying only this bit. Writing false sends zero, which clears every writable bit
            // and not just this one.
            set
            { 
                _requestUse = value;
                SetRegisterBit(_requestUse,(uint)TPM_ACCESS_Bits.RequestUse);

                // if I need to write ASAP
                if(ImmediatelyWrite)
                {
                    // Writes only the mask of this bit, so for example RequestUse true writes 0x02
                    // without keeping the other bits of the cached value.
                    if(value)
                        WriteRegisterImmediately((uint)TpmHimUtils.GetBitValue((uint)TPM_ACCESS_Bits.RequestUse));
                    else
                        WriteRegisterImmediately(0);
                }
            }
        } // END RequestUse

        public bool PendingRequest
        {
            get { return this._pendingRequest; }
            set
            {
                _pendingRequest = value;
                SetRegisterBit(_pendingRequest, (uint)TPM_ACCESS_Bits.PendingRequest);

                // if I need to write ASAP
                if (ImmediatelyWrite)
                {
                    // Writes the same single-bit or all-zero value as the RequestUse setter, here
                    // with bit 2.
                    if (value)
                        WriteRegisterImmediately((uint)TpmHimUtils.GetBitValue((uint)TPM_ACCESS_Bits.PendingRequest));
                    else
                        WriteRegisterImmediately(0);
                }
            }
        } // END PendingRequest

        public bool Seize
        {
            get { return this._seize; }
            set
            {
                _seize = value;
                SetRegisterBit(_seize, (uint)TPM_ACCESS_Bits.Seize);

                // if I need to write ASAP
                if (ImmediatelyWrite)
                {
                    // Setting Seize true writes 0x08 on its own.
                    if (value)
                        WriteRegisterImmediately((uint)TpmHimUtils.GetBitValue((uint)TPM_ACCESS_Bits.Seize));
                    else
                        WriteRegisterImmediately(0);
                }
            }
        } // END Seize

        public bool BeenSeized
        {
            get { return this._beenSeized; }
            set
            {
                _beenSeized = value;
                SetRegisterBit(_beenSeized, (uint)TPM_ACCESS_Bits.BeenSeized);

                // if I need to write ASAP
                if (ImmediatelyWrite)
                {
                    // BeenSeized writes bit 4 on its own or zero.
                    if (value)
                        WriteRegisterImmediately((uint)TpmHimUtils.GetBitValue((uint)TPM_ACCESS_Bits.BeenSeized));
                    else
                        WriteRegisterImmediately(0);
                }
            }
        } // END BeenSeized

        public bool ActiveLocality
        {
            get { return this._activeLocality; }
            set
            {
                this._activeLocality = value;
                SetRegisterBit(_activeLocality, (uint)TPM_ACCESS_Bits.ActiveLocality);

                // if I need to write ASAP
                if (ImmediatelyWrite)
                {
                    // ActiveLocality writes bit 5 on its own, 0x20, or zero.
                    if (value)
                        WriteRegisterImmediately((uint)TpmHimUtils.GetBitValue((uint)TPM_ACCESS_Bits.ActiveLocality));
                    else
                        WriteRegisterImmediately(0);
                }
            }
        } // END ActiveLocality

    }// END CLASS
}
