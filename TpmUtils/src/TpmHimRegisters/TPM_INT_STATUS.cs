using System;
using TPMConfig.TpmHim;
using TPMConfig.TpmHim.Locality;

namespace TpmUtils.TpmHimRegisters
{
	/// <summary>
	/// Class represents the TPM_INT_STATUS register. It extends the TPMRegister class as it implements the interface
	/// between our application and this register. It implements the specific functions.
	/// Registers are exchanged between our application and the TPM via the ReadRegister and WriteRegister methods.
	/// Each can be called with ImmediatelyWrite set to false and then any variable can be set and not changed on the
	/// TPM until writeRegister is called. Also the address of the register has been implement as a const in the application.
	/// TPM addresses have been implemented as const UInt32 in order to force them to a specific size.
	/// The register is represented by a UInt32 as this is its recommended size.
	/// 
	/// The register contains 32 bits and each is set or unset depending on its status.
	/// </summary>
	[Serializable]
	public class TPM_INT_STATUS : TPMRegister
	{
		#region Register addresses 
		public const string REGISTER_NAME = "TPM_INT_STATUS";
		/// <summary>
		/// Each locality's copy of the register sits at offset 0x10 inside its own 0x1000-byte
		/// block, e.g. locality 3 gives 0x3000 + 0x10 = 0x3010.
		/// </summary>
		public const UInt32 TPM_INT_STATUS_0_ADDRESS = 0x10;			// Base address: 0xFED40000
		public const UInt32 TPM_INT_STATUS_1_ADDRESS = 0x1010;		 	// Base address: 0xFED41000
		public const UInt32 TPM_INT_STATUS_2_ADDRESS = 0x2010;		 	// Base address: 0xFED42000
		public const UInt32 TPM_INT_STATUS_3_ADDRESS = 0x3010;		 	// Base address: 0xFED43000
		public const UInt32 TPM_INT_STATUS_4_ADDRESS = 0x4010;		 	// Base address: 0xFED44000
		#endregion

		#region Private / Protected Fields
		private bool _dataAvailIntOccured;
		private bool _stsValidIntOccurred;
		private bool _localityChangeIntOccured;
		private bool _commandReadyIntOccured;
		#endregion

		#region Properties
		public bool CommandReadyIntOccured
		{
			get {	return _commandReadyIntOccured;		}
			set 
			{
				_commandReadyIntOccured = value;
				// The cached register value is updated before anything is written, so a later
				// WriteRegister sends the new bit even when ImmediatelyWrite is false.
				SetRegisterBit(_commandReadyIntOccured, (UInt32)TPM_INT_STATUS_Bits.CommandReadyIntOccured);
				// With ImmediatelyWrite on, only this one bit is written, e.g. 1 << 7 = 0x80 for
				// CommandReady, and false writes 0, not the cached value with the bit cleared.
				if (ImmediatelyWrite)
					if (value == true)
						WriteRegisterImmediately (TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.CommandReadyIntOccured));
					else
						WriteRegisterImmediately (0);

			}
		}

		public bool LocalityChangeIntOccured
		{
			get {	return _localityChangeIntOccured;		}
			set 
			{
				_localityChangeIntOccured = value;
				SetRegisterBit(_localityChangeIntOccured, (UInt32)TPM_INT_STATUS_Bits.LocalityChangeIntOccured);
				if (ImmediatelyWrite)
					if (value == true)
						WriteRegisterImmediately (TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.LocalityChangeIntOccured));
					else
						WriteRegisterImmediately (0);

			}
		}

		public bool StsValidIntOccurred
		{
			get {	return _stsValidIntOccurred;		}
			set 
			{
				_stsValidIntOccurred = value;
				SetRegisterBit(_stsValidIntOccurred, (UInt32)TPM_INT_STATUS_Bits.StsValidIntOccurred);
				if (ImmediatelyWrite)
					if (value == true)
						WriteRegisterImmediately (TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.StsValidIntOccurred));
					else
						WriteRegisterImmediately (0);
			}
		}

		public bool DataAvailIntOccured
		{
			get {	return _dataAvailIntOccured;		}
			set 
			{
				_dataAvailIntOccured = value;
				SetRegisterBit(_dataAvailIntOccured, (UInt32)TPM_INT_STATUS_Bits.DataAvailIntOccured);
				if (ImmediatelyWrite)
					if (value == true)
						WriteRegisterImmediately (TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.DataAvailIntOccured));
					else
						WriteRegisterImmediately (0);
			}
		}

		#endregion

		/// <summary>
		/// This enum is used for the Register bits to set / reference it's commands 
		/// </summary>
		private enum TPM_INT_STATUS_Bits
		{
			/// <summary>
			/// Bit positions inside the 32-bit value; bits 3 to 6 are reserved and must read as 0,
			/// and bits above 7 are not checked.
			/// </summary>
			DataAvailIntOccured = 0,
			StsValidIntOccurred = 1,
			LocalityChangeIntOccured = 2,
			Reserved1 = 3,
			Reserved2 = 4,
			Reserved3 = 5,
			Reserved4 = 6,
			CommandReadyIntOccured = 7,
		}

		/// <summary>
		/// Initialises the appropriate address for this register.
		/// </summary>
		protected override void InitAddress()
		{
			// The locality picks which of the five addresses is used; any other value throws.
			switch (this.Locality)
			{
				case TPM_HIM_Locality.TPM_HIM_LOCALITY_0:
					_address = TPM_INT_STATUS_0_ADDRESS;
					break;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_1:
					_address = TPM_INT_STATUS_1_ADDRESS;
					break;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_2:
					_address = TPM_INT_STATUS_2_ADDRESS;
					break;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_3:
					_address = TPM_INT_STATUS_3_ADDRESS;
					break;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_4:
					_address = TPM_INT_STATUS_4_ADDRESS;
					break;
				
				default: throw new FormatException("TPM_INT_STATUS.cs:<ctor(Locality)>: Given Locality isn't considered");	
			}
		}

		/// <summary>
		/// If this register has been read correctly from the TPM the bits that represent this register must be written into our own bool fields
		/// -(below) so that this value can be read later.
		/// It also checks that the reserved bits are in fact set to 0, if the TPM register reports so.
		/// </summary>
		/// <param name="_registerValue">The value of the register read from the TPM.</param>
		protected override HimStatusCodes.STATUS InitBits(UInt32 _registerValue)
		{
			HimStatusCodes.STATUS res;
			// A value with any reserved bit set is rejected before the flags are touched, so the
			// bools keep their earlier values and _errorCode stays UNKNOWNDATA.
			if ((res = CheckReservedBits()) != HimStatusCodes.STATUS.SUCCESS)
				return res;

			// A flag is true when its bit is set, e.g. a value of 0x81 sets CommandReady and
			// DataAvail only.
			_commandReadyIntOccured =  (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.CommandReadyIntOccured)) != 0;
			_localityChangeIntOccured =  (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.LocalityChangeIntOccured)) != 0;
			_stsValidIntOccurred =  (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.StsValidIntOccurred)) != 0;
			_dataAvailIntOccured =  (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS_Bits.DataAvailIntOccured)) != 0;
			return _errorCode = HimStatusCodes.STATUS.SUCCESS;
		}

		/// <summary>
		/// This method returns the value of all fields, the bits and registers to the string as a string.
		/// CAUTION: If you're trying to display human readably be sure to show close to all the fields.
		/// 
		/// This is an overriden method, default implementation is useless, this is the one to use => can help u in understanding
		/// response, application flows, and communication with TPM
		/// </summary>
		/// <returns>The different values, same as in registerValue and the Bits fields.</returns>
		public override string ToString()
		{
			string str = "";
			str = str + this.RegisterName + TpmHimUtils.NEW_LINE;
			// X2 pads to at least two hex digits, so 0x10 prints as 10 and 0x3010 as 3010.
			str = str + "Address = 0x" + this.RegisterAddress.ToString("X2") + TpmHimUtils.NEW_LINE;
			str = str + "Value (hex) = 0x" + this.RegisterValue.ToString("X2") + TpmHimUtils.NEW_LINE;
			str = str + "Value (bin) = " + Convert.ToString(this.RegisterValue, 2) + TpmHimUtils.NEW_LINE;
			str += "==============================";
			str += TpmHimUtils.NEW_LINE;
			str = str + "dataAvailIntOccured[0] = " + TpmHimUtils.BoolToBin(DataAvailIntOccured);
			str += TpmHimUtils.NEW_LINE;
			str = str + "stsValidIntOccurred[1] = " + TpmHimUtils.BoolToBin(StsValidIntOccurred);
			str += TpmHimUtils.NEW_LINE;
			str = str + "localityChangeIntOccured[2] = " + TpmHimUtils.BoolToBin( LocalityChangeIntOccured);
			str += TpmHimUtils.NEW_LINE;
			str = str + "commandReadyIntOccured[7] = " + TpmHimUtils.BoolToBin(CommandReadyIntOccured);
			str += TpmHimUtils.NEW_LINE;
			return str;
		}

		/// <summary>
		/// Constructor for the TPM_INT_STATUS class.
		/// Sets all the bool values to their default values of false. (Construct the innate connections between each property and
		/// corresponsive register of that name. => Bit 1 coresponds to boolean outvar1
		/// </summary>
		public TPM_INT_STATUS(TPM_HIM_Locality locality) : base(locality, REGISTER_NAME)
		{
			// The name carries the locality number, e.g. TPM_INT_STATUS_2 for locality 2.
			this._registerName = REGISTER_NAME + "_" + (UInt32)locality;
		}

		public TPM_INT_STATUS(TPM_HIM_Locality locality, UInt32 registerValue) : base(locality, REGISTER_NAME, registerValue)
		{
			this._registerName = REGISTER_NAME + "_" + (UInt32)locality;
		}

		/// <summary>
		/// Checks the reserved bits of this register
		/// </summary>
		/// <returns>SUCCESS if all of the reserved bits are 0, UNKNOWNDATA otherwise.</returns>
		private HimStatusCodes.STATUS CheckReservedBits()
		{
			// Reads the field _registerValue, not the InitBits parameter of the same name, so it
			// checks whatever value the base class holds at that time.
			if ((_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS.TPM_INT_STATUS_Bits.Reserved1)) != 0)
				return _errorCode = HimStatusCodes.STATUS.UNKNOWNDATA;

			if ((_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS.TPM_INT_STATUS_Bits.Reserved2)) != 0)
				return _errorCode = HimStatusCodes.STATUS.UNKNOWNDATA;
			
			if ((_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS.TPM_INT_STATUS_Bits.Reserved3)) != 0)
				return _errorCode = HimStatusCodes.STATUS.UNKNOWNDATA;
			
			if ((_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_INT_STATUS.TPM_INT_STATUS_Bits.Reserved4)) != 0)
				return _errorCode = HimStatusCodes.STATUS.UNKNOWNDATA;
			return HimStatusCodes.STATUS.SUCCESS;
		}
	}
}
