using System;
using TpmUtils;
using System.Collections;
using Utils;
using TPM_RETURN_CODE = TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE;

namespace TpmUtils
{
	/// <summary>
	/// Abstract class that IS A tpmUtils that can test flows
	/// </summary>
	public abstract class Flow : TpmUtils
	{
		/// <summary>
		/// Abstract method that is given the Return Value(s) of the flow and must return if it is the 
		/// return value we are expecting or not.
		/// </summary>
		/// <param name="S">The state we are trying this flow in.</param>
		/// <param name="retValues">The return values of the flow in a particular state.</param>
		/// <returns>Whether the return value is the one expected or not. True - expected</returns>
		public abstract bool IsReturnValueOkay(int S, TPM_RETURN_CODE[] retValues);

		/// <summary>
		/// Abstract method that when called must execute the flow to be tested.
		/// Each flow must have the ReturnValues property that keeps track of the return values the test harness
		/// receives from the TPM during execution.
		/// This can be achieved using the Register method.
		/// </summary>
		/// <returns>This function should return the return value received by the test harness (if any).</returns>
		public abstract TPM_RETURN_CODE[] ExecuteFlow();

		/// <summary>
		/// List of the return values the test recieves from calls to the TPM.
		/// For each call to the TPM that the flow must get return values for this list
		/// must be updated, so use the Register method.
		/// </summary>
		private ArrayList _retValues;

		/// <summary>
		/// The method tests a flow in each possible state. It uses the check method to check if the
		/// return value is the expected one in each state. Only then does it move onto the next state.
		/// Since the states are passed via an enumertor and a for loop the ordering of the states may
		/// not be the same as specified in the IUT but, they should always be in this order. 
		/// 
		/// Since return values are not reset after a flow is run, there is also a bool override to specify if the flow
		/// is to be tested for S1-4 or all of S1-S8 (this is only really applicable for some general flow like temp-deactivate).
		/// </summary>
		/// <param name="f">The flow to test.</param>
		/// <param name="onlyOwned">Whether or not to test for only S1-S4 or test for all of S1-8 - true - test only S1-4</param>
		/// <returns>A bool array of length 8 with whether or not this is the return value we expect for this flow.</returns>
		public static bool[] Test(Flow f, params bool[] onlyOwned)
		{
			TpmAdmin tpmAdmin = TpmAdmin.GetInstance();
			Logger log = Logger.GetInstance();
			// Index i holds the verdict for state S(i+1); an entry that is never run stays false.
			bool[] results = new bool[8];

			log.LogMessage("Starting test for S1");
			if (tpmAdmin.SetToS1() != 0)
				throw new Exception("Couldn't set to S1");
			try
			{
				// The list is replaced before each run so ReturnValues only holds codes registered
				// in the current state.
				f._retValues = new ArrayList();
				// A flow that throws counts as a failure for this state rather than aborting the
				// whole run; the same holds for every state below.
				results[0] = f.IsReturnValueOkay(1, f.ExecuteFlow());
			}
			catch
			{
				results[0] = false;
			}
			log.LogMessage("Finished testing S1, starting S2");

			if (tpmAdmin.TPMOwnerDisable() != 0)
				throw new Exception("Couldn't disable");
			try
			{
				f._retValues = new ArrayList();
				results[1] = f.IsReturnValueOkay(2, f.ExecuteFlow());
			}
			catch
			{
				results[1] = false;
			}
			log.LogMessage("Finished testing S2, starting S4");

			// S4 is reached from S2 by enabling, temp-deactivating and then disabling again, so
			// the chip is owned, disabled and deactivated; a non-zero code from any step stops the
			// test.
			if (tpmAdmin.TPMOwnerEnable() != 0 || tpmAdmin.TPMTempDeactivated() != 0 || tpmAdmin.TPMOwnerDisable() != 0)	
				throw new Exception("Couldn't temp-deactivate");
			try
			{
				f._retValues = new ArrayList();
				// Results are stored by state number minus one, so running S4 before S3 still
				// fills index 3 before index 2.
				results[3] = f.IsReturnValueOkay(4, f.ExecuteFlow());
			}
			catch
			{
				results[3] = false;
			}
			log.LogMessage("Finished testing S4, starting S3");

			// Enabling from S4 leaves the temp-deactivation in place, giving S3, so S4 must be
			// tested before S3.
			if (tpmAdmin.TPMOwnerEnable() != 0)
				throw new Exception("Couldn't enable");
			try
			{
				f._retValues = new ArrayList();
				results[2] = f.IsReturnValueOkay(3, f.ExecuteFlow());
			}
			catch
			{
				results[2] = false;
			}

			// With onlyOwned true, indices 4 to 7 stay false and the chip is left in S3.
			if (onlyOwned.Length > 0 && onlyOwned[0])
				return results;

			log.LogMessage("Finished testing S3, starting S8");

			// Enable and activate before clearing the owner; the clear is what moves the chip into
			// the unowned states S5 to S8.
			if (tpmAdmin.TPMOwnerEnable() != 0 || tpmAdmin.TPMActivated() != 0 || tpmAdmin.OwnerClear() != 0)
				throw new Exception("Couldn't ForceClear");
			// The return code of SetToS8 is not checked, unlike the other transitions.
			tpmAdmin.SetToS8();
			try
			{
				f._retValues = new ArrayList();
				results[7] = f.IsReturnValueOkay(8, f.ExecuteFlow());
			}
			catch
			{
				results[7] = false;
			}
			log.LogMessage("Finished testing S8, starting S7");

			// From S8 a single enable gives S7; S5 and S6 are reached later through SetToS5 and a
			// disable.
			if (tpmAdmin.TPMEnable() != 0)
				throw new Exception("Couldn't enable/deactivate");
			try
			{
				f._retValues = new ArrayList();
				results[6] = f.IsReturnValueOkay(7, f.ExecuteFlow());
			}
			catch
			{
				results[6] = false;
			}
			log.LogMessage("Finished testing S7, starting S5");

			if (tpmAdmin.SetToS5() != 0)
				throw new Exception("Couldn't set to S5");
			try
			{
				f._retValues = new ArrayList();
				results[4] = f.IsReturnValueOkay(5, f.ExecuteFlow());
			}
			catch
			{
				results[4] = false;
			}
			log.LogMessage("Finished testing S5, starting S6");

			if (tpmAdmin.TPMDisable() != 0)
				throw new Exception("Couldn't disable");
			try
			{
				f._retValues = new ArrayList();
				results[5] = f.IsReturnValueOkay(6, f.ExecuteFlow());
			}
			catch
			{
				results[5] = false;
			}

			return results;
		}

		protected Flow() : base()		
		{
			// These are static fields of TpmUtils, so every new Flow reassigns the same shared
			// singletons.
			TpmUtils._tpmAdmin = TpmAdmin.GetInstance();
			TpmUtils._tpmReporting = TpmReporting.GetInstance();
			TpmUtils._tpmCapability = TpmCapability.GetInstance();
			TpmUtils._tpmConfig = TPMConfig.TpmConfig.GetInstance();
			TpmUtils._tpmCrypto = TpmCrypto.GetInstance();
			TpmUtils._tpmSession = TpmSession.GetInstance();
			TpmUtils._tpmStorage = TpmStorage.GetInstance();

			_rng = new Random();	
			TpmUtils._logger = Logger.GetInstance();
		}

		/// <summary>
		/// Registers a return value that has been received by the test harness.
		/// Adds it to the underlying list of return values. If it is the only
		/// return value for the flow this should be called once using the return
		/// code received. If it is not the only return value then this method
		/// should be called once for each TpmCommand the return code is to be registered for.
		/// </summary>
		/// <param name="retValue">The return value received</param>
		protected void Register(UInt32 retValue)
		{
			// _retValues is only created inside Test, so calling Register outside a Test run
			// throws.
			_retValues.Add((TPM_RETURN_CODE)retValue);
		}

		/// <summary>
		/// This property returns the array of return value(s) received by the test harness
		/// after a call to the TPM.
		/// </summary>
		protected TPM_RETURN_CODE[] ReturnValues
		{
			get
			{
				// Produces a typed copy; an empty array when nothing has been registered yet.
				return (TPM_RETURN_CODE[])_retValues.ToArray(typeof(TPM_RETURN_CODE));
			}
		}
	}
}
