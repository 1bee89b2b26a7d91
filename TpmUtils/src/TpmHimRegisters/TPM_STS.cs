/*
 * Models one locality's TPM status register. InitBits splits a raw 32-bit value into cached flags
 * and the 16-bit burst count. Only CommandReady and TPMGo can be set: each setter updates its
 * cached flag, then WriteBit either marks the bit in the base class's register value or also
 * writes it to the device at once, depending on ImmediatelyWrite. InitAddress derives the register
 * address from the locality the constructor passes to the base class.
 */
using System;
using TPMConfig.TpmHim;
using TPMConfig.TpmHim.Locality;

namespace TpmUtils.TpmHimRegisters
{
	/// <summary>
	/// Class represents the TPM_STS register (TIS 1.2): command state bits and the burst count.
	/// Writing commandReady or tpmGo writes only that bit; the other bits are read only.
	/// </summary>
	[Serializable]
	public class TPM_STS : TPMRegister
	{
		#region Register addresses
		public const string REGISTER_NAME = "TPM_STS";
		/// <summary>Locality n: TPM_STS_0_ADDRESS + 0x1000 * n.</summary>
		public const UInt32 TPM_STS_0_ADDRESS = 0x18;
		#endregion

		#region Private / Protected Fields
		private bool _stsValid;
		private bool _commandReady;
		private bool _tpmGo;
		private bool _dataAvailable;
		private bool _expect;
		private UInt32 _burstCount;
		#endregion

		#region Properties
		public bool CommandReady
		{
			get { return _commandReady; }
			set { _commandReady = value; WriteBit(value, TPM_STS_Bits.CommandReady); }
		}

		public bool TPMGo
		{
			get { return _tpmGo; }
			set { _tpmGo = value; WriteBit(value, TPM_STS_Bits.TPMGo); }
		}

		public bool DataAvailable
		{
			get { return _dataAvailable; }
		}

		public bool Expect
		{
			get { return _expect; }
		}

		public UInt32 BurstCount
		{
			get { return _burstCount; }
		}
		#endregion

		/// <summary>
		/// Bit positions within the register value; BurstCount is the lowest bit of a 16-bit field
		/// rather than a single flag.
		/// </summary>
		private enum TPM_STS_Bits
		{
			Expect = 3,
			DataAvailable = 4,
			TPMGo = 5,
			CommandReady = 6,
			StsValid = 7,
			BurstCount = 8,
		}

		/// <summary>
		/// Updates the base class's copy of the register, then, when ImmediatelyWrite is set,
		/// writes a value holding only this bit's mask (or 0 when clearing), so no other status bit
		/// is written back.
		/// </summary>
		private void WriteBit(bool value, TPM_STS_Bits bit)
		{
			SetRegisterBit(value, (UInt32)bit);
			if (ImmediatelyWrite)
				WriteRegisterImmediately(value ? TpmHimUtils.GetBitValue((UInt32)bit) : 0);
		}

		protected override void InitAddress()
		{
			// Only localities 0 to 4 are accepted; anything else throws before an address is set.
			if (this.Locality > TPM_HIM_Locality.TPM_HIM_LOCALITY_4 || this.Locality < 0)
				throw new FormatException("TPM_STS.cs:<ctor(Locality)>: Given Locality isn't considered");
			// Each locality's copy sits 0x1000 higher, e.g. locality 2 gives 0x18 + 0x2000 =
			// 0x2018.
			_address = TPM_STS_0_ADDRESS + 0x1000 * (UInt32)this.Locality;
		}

		protected override HimStatusCodes.STATUS InitBits(UInt32 _registerValue)
		{
			// Each flag is tested against its bit mask, so any nonzero result counts as set.
			_stsValid = (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_STS_Bits.StsValid)) != 0;
			_commandReady = (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_STS_Bits.CommandReady)) != 0;
			_tpmGo = (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_STS_Bits.TPMGo)) != 0;
			_dataAvailable = (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_STS_Bits.DataAvailable)) != 0;
			_expect = (_registerValue & TpmHimUtils.GetBitValue((UInt32)TPM_STS_Bits.Expect)) != 0;
			// Bits 8-23 hold the burst count. Example: raw 0x00001490 gives (0x1490 >> 8) & 0xFFFF
			// = 0x14 = 20, with stsValid (0x80) and dataAvailable (0x10) also set.
			_burstCount = (_registerValue >> (int)TPM_STS_Bits.BurstCount) & 0xFFFF;
			return _errorCode = HimStatusCodes.STATUS.SUCCESS;
		}

		public override string ToString()
		{
			string str = this.RegisterName + TpmHimUtils.NEW_LINE;
			str = str + "Address = 0x" + this.RegisterAddress.ToString("X2") + TpmHimUtils.NEW_LINE;
			str = str + "Value (hex) = 0x" + this.RegisterValue.ToString("X2") + TpmHimUtils.NEW_LINE;
			str += "==============================" + TpmHimUtils.NEW_LINE;
			str = str + "expect[3] = " + TpmHimUtils.BoolToBin(Expect) + TpmHimUtils.NEW_LINE;
			str = str + "dataAvail[4] = " + TpmHimUtils.BoolToBin(DataAvailable) + TpmHimUtils.NEW_LINE;
			str = str + "tpmGo[5] = " + TpmHimUtils.BoolToBin(TPMGo) + TpmHimUtils.NEW_LINE;
			str = str + "commandReady[6] = " + TpmHimUtils.BoolToBin(CommandReady) + TpmHimUtils.NEW_LINE;
			str = str + "stsValid[7] = " + TpmHimUtils.BoolToBin(_stsValid) + TpmHimUtils.NEW_LINE;
			str = str + "burstCount[8:23] = " + BurstCount + TpmHimUtils.NEW_LINE;
			return str;
		}

		public TPM_STS(TPM_HIM_Locality locality) : base(locality, REGISTER_NAME)
		{
			// Replaces the name given to the base class so each locality's instance is labelled
			// with its number, e.g. TPM_STS_3.
			this._registerName = REGISTER_NAME + "_" + (UInt32)locality;
		}
	}
}
