using System;
using TPMConfig.TpmHim.Locality;

namespace TpmUtils.TpmHimRegisters
{
	/// <summary>
	/// Regroups all the register types through this unique class. You can get one for each locality referenced by an enum.
	/// This class regroups all of the localities registers and forms a neat bundle with all of the instances.
	/// Time to what I like to call legacy code : this class is a singleton.
	/// </summary>
	[Serializable]
	public class LocalityRegisters
	{
		#region Variables
		private TPM_ACCESS _tpmAccess;
		private TPM_INT_STATUS _tpmIntStatus;
		private TPM_STS _tpmSts;
		private TPM_DATA_FIFO _tpmDataFifo;
		private TPM_DID_VID _tpmDidVid;
		private TPM_RID _tpmRid;
		private TPM_HIM_Locality _locality;

		private static LocalityRegisters _locality0 = null;
		private static LocalityRegisters _locality1 = null;
		private static LocalityRegisters _locality2 = null;
		private static LocalityRegisters _locality3 = null;
		private static LocalityRegisters _locality4 = null;
		#endregion

		#region Properties
		public TPM_HIM_Locality LocalityName
		{
			get { return this._locality;}
		}
		public TPM_ACCESS TPM_ACCESS
		{
			get {	return _tpmAccess;		}			
		}
		public TPM_INT_STATUS TPM_INT_STATUS
		{
			get {	return _tpmIntStatus;		}			
		}
		public TPM_STS TPM_STS
		{
			get {	return _tpmSts;		}			
		}
		public TPM_DATA_FIFO TPM_DATA_FIFO
		{
			get {	return _tpmDataFifo;		}			
		}
		public TPM_DID_VID TPM_DID_VID
		{
			get {	return _tpmDidVid;		}			
		}
		public TPM_RID TPM_RID
		{
			get {	return _tpmRid;		}			
		}
		#endregion

		/// <summary>
		/// The private constructor that creates the instances of each, hence making each instance as they should be only once
		/// in the life of the application, greatly preventing memory leaks.
		/// The instance relative to each locality is the '_' + the name all in small caps: Access, tpmdatafifo, tpmintstatus etc.
		/// </summary>
		/// <param name="locality">Locality for each of the registers.</param>
		private LocalityRegisters(TPM_HIM_Locality locality)
		{
			_tpmAccess = new TPM_ACCESS(locality);
			_tpmIntStatus = new TPM_INT_STATUS(locality);
			_tpmSts = new TPM_STS(locality);
			_tpmDataFifo = new TPM_DATA_FIFO(locality);
			_tpmDidVid = new TPM_DID_VID(locality);
			_tpmRid = new TPM_RID(locality);
							  
		}

		/// <summary>
		/// Returns an instance of the register according to the given value.
		/// </summary>
		/// <param name="locality">Locality.</param>
		/// <returns>All the registers reprensenting the object.</returns>
		public static LocalityRegisters GetInstance(TPM_HIM_Locality locality)
		{
			// One instance per locality is created on first request and reused afterwards; the
			// lazy creation has no locking.
			switch(locality)
			{
				case TPM_HIM_Locality.TPM_HIM_LOCALITY_0 :

					if(_locality0 == null)
					{
						_locality0 = new LocalityRegisters(TPM_HIM_Locality.TPM_HIM_LOCALITY_0);
						// The locality is stored after construction because the constructor only
						// hands it to the registers.
						_locality0._locality = TPM_HIM_Locality.TPM_HIM_LOCALITY_0;
					}

					return _locality0;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_1 :
					if(_locality1 == null)
					{
						_locality1 = new LocalityRegisters(TPM_HIM_Locality.TPM_HIM_LOCALITY_1);
						_locality1._locality = TPM_HIM_Locality.TPM_HIM_LOCALITY_1;
					}

					return _locality1;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_2 :
					if(_locality2 == null)
					{
						_locality2 = new LocalityRegisters(TPM_HIM_Locality.TPM_HIM_LOCALITY_2);
						_locality2._locality = TPM_HIM_Locality.TPM_HIM_LOCALITY_2;
					}

					return _locality2;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_3 :
					if(_locality3 == null)
					{
						_locality3 = new LocalityRegisters(TPM_HIM_Locality.TPM_HIM_LOCALITY_3);
						_locality3._locality = TPM_HIM_Locality.TPM_HIM_LOCALITY_3;
					}

					return _locality3;

				case TPM_HIM_Locality.TPM_HIM_LOCALITY_4 :
					if(_locality4 == null)
					{
						_locality4 = new LocalityRegisters(TPM_HIM_Locality.TPM_HIM_LOCALITY_4);
						_locality4._locality = TPM_HIM_Locality.TPM_HIM_LOCALITY_4;
					}

					return _locality4;

				default:
					// Every locality outside 0 to 4 throws here.
					throw new FormatException("TPM_ACCESS.cs:<ctor(Locality)>: Given Locality isn't considered");
			}
		}

		/// <summary>
		/// Concatenates the string with the locality and get the complete string
		/// representing the data from all the register of the locality
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			string str = this.LocalityName.ToString() + " : " +  TpmHimUtils.NEW_LINE;
			// Registers are printed from their cached values; call ReadRegisters first to show the
			// chip's current state.
			str += this.TPM_ACCESS.ToString();
			str += this.TPM_INT_STATUS.ToString();
			str += this.TPM_STS.ToString();
			str += this.TPM_DATA_FIFO.ToString();
			str += this.TPM_DID_VID.ToString();
			str += this.TPM_RID.ToString();
			str += TpmHimUtils.NEW_LINE;			
			return str;
		}

		/// <summary>
		/// Reads all the register from the TPM.
		/// </summary>
		public void ReadRegisters()
		{
			// Reads run one register at a time in this order, so the values are not a single
			// atomic snapshot.
			this.TPM_ACCESS.ReadRegister();
			this.TPM_INT_STATUS.ReadRegister();
			this.TPM_STS.ReadRegister();
			this.TPM_DATA_FIFO.ReadRegister();
			this.TPM_DID_VID.ReadRegister();
			this.TPM_RID.ReadRegister();
		}
	}
}
