/*
 * Runs TPM 1.2 basic-acceptance checks: each public static method exercises one group of TPM
 * ordinals through shared helper singletons, logs each step and returns TpmRoutine.SUCCESS_CODE or
 * ERROR_CODE, usually stopping at the first failing step. SendAllOrdinals chains five group
 * runners, which call the individual tests in a fixed order. The tests share static state: _status
 * holds the latest result, _signingKeyHandle is loaded by the sign-and-certify test and reused by
 * the ticks, transport and PCR tests, and _key12/_keyHandle12 from the storage test feed
 * SessionOrdinals. The last methods flush the TPM, fill every resource to capacity and run
 * commands under that load.
 */
using System;
using Utils;
using System.Collections.Generic;
using TpmOrdinals;
using TpmOrdinals.DataType;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using Utils;
using TpmOrdinals.Utils;
using TPMConfig;


namespace TpmUtils
{
    /// <summary>
    /// Every member is static, so all tests share one set of fields and one set of helper
    /// singletons for the life of the process. A test that changes helper state, such as
    /// ContinueSession or ForceTransportUse, affects whatever runs after it unless it restores the
    /// value itself.
    /// </summary>
    public class TpmBasic
    {
        /// <summary>
        /// Helper singletons are fetched once, when the type is initialized. Every test sends its
        /// TPM commands through these objects, and their own state (loaded-key records, session
        /// stores, Status properties) carries over from one test to the next.
        /// </summary>
        private static TpmStorage _tpmStorage = TpmStorage.GetInstance();
        private static TpmSession _tpmSession = TpmSession.GetInstance();
        private static TpmAdmin _tpmAdmin = TpmAdmin.GetInstance();
        private static TpmReporting _tpmReporting = TpmReporting.GetInstance();
        private static TpmCrypto _tpmCrypto = TpmCrypto.GetInstance();
        private static TpmConfig _tpmConfig = TpmConfig.GetInstance();
        /// <summary>
        /// This field must stay declared above _ctrSleepTime. Static field initializers run in
        /// textual order, and _ctrSleepTime reads MinCounterIncTime from this instance while the
        /// type is still being initialized.
        /// </summary>
        private static TpmCapability _tpmCapability = TpmCapability.GetInstance();
        private static Logger _logger = Logger.GetInstance();

        /// <summary>
        /// OwnershipBasicFunctionality reads these switches to decide whether TPM_DisableOwnerClear
        /// and TPM_DisableForceClear are sent. Both default to true, so a run that must leave the
        /// TPM clearable has to set them to false before OwnershipBasicFunctionality or
        /// AdminOrdinals runs.
        /// </summary>
        private static bool _callDisableOwnerClear = true;
        private static bool _callDisableForceClear = true;
        /// <summary>
        /// When true, the tests skip the steps that are not sent inside a transport session:
        /// TPM_PhysicalDisable, the SetCapability disable step, the owner and SRK auth changes, the
        /// nested transport test, and the transport parts of the context test.
        /// </summary>
        private static bool _sendOrdinalsOverTransport = false;

        /// <summary>
        /// Wraps _callDisableOwnerClear; a change takes effect the next time
        /// OwnershipBasicFunctionality runs.
        /// </summary>
        public static bool CallDisableOwnerClear
        {
            get { return TpmBasic._callDisableOwnerClear; }
            set { TpmBasic._callDisableOwnerClear = value; }
        }

        /// <summary>
        /// Wraps _callDisableForceClear; a change takes effect the next time
        /// OwnershipBasicFunctionality runs.
        /// </summary>
        public static bool CallDisableForceClear
        {
            get { return TpmBasic._callDisableForceClear; }
            set { TpmBasic._callDisableForceClear = value; }
        }

        /// <summary>
        /// Set this before a run starts. Several tests read it at different points, so changing it
        /// midway gives a mix of transported and direct steps.
        /// </summary>
        public static bool SendOrdinalsOverTransport
        {
            get { return TpmBasic._sendOrdinalsOverTransport; }
            set { TpmBasic._sendOrdinalsOverTransport = value; }
        }

        #region ConfigData

        /// <summary>
        /// Usage secret passed to TPM_CreateCounter when CounterBasicFunctionality has to create
        /// its own counter. The same buffer goes to CreateOSAPCounter, so the increment session
        /// authorizes with the secret the counter was created with.
        /// </summary>
        static byte[] _counterAuthData = new byte[20];
        /// <summary>
        /// Four ASCII bytes used as the new counter's label. After each read or increment, the
        /// label the TPM returns is compared byte for byte with the copy held in _internalCount.
        /// </summary>
        static byte[] _counterLabel = System.Text.Encoding.ASCII.GetBytes("CTR0");
        /// <summary>
        /// Handle of the counter under test. It holds 0xffffffff, the value used throughout this
        /// file for "no handle", until CounterBasicFunctionality creates a counter or picks an
        /// existing one.
        /// </summary>
        static uint _countID = 0xffffffff;
        /// <summary>
        /// _count receives each value the TPM reports. _internalCount is the locally tracked
        /// expectation: it is seeded from the first read and raised by one after each successful
        /// increment.
        /// </summary>
        static TPM_COUNTER_VALUE _count = null;
        static TPM_COUNTER_VALUE _internalCount = new TPM_COUNTER_VALUE();

        /// <summary>
        /// _key12/_keyHandle12 hold the storage key that StorageFunctionBasicFunctionality uses for
        /// sealing; SessionOrdinals later changes that key's usage secret. _key/_keyHandle are the
        /// pair SessionOrdinals uses instead when _keyHandle12 equals _keyHandle.
        /// </summary>
        static TPM_KEY12 _key12 = new TPM_KEY12();
        static uint _keyHandle12 = 0xffffffff;
        static TPM_KEY12 _key = new TPM_KEY12();
        static uint _keyHandle = 0xffffffff;

        /// <summary>
        /// Signing key loaded by CertifyAndSignKeyBasicFunctionality, or by PCRBasicFunctionality
        /// when no key is loaded under this handle. TicksBasicFunctionality and the signed
        /// transport release also sign with it, so they assume one of those two has run first.
        /// </summary>
        static uint _signingKeyHandle = 0xffffffff;
        /// <summary>
        /// Transport session handle, written by TransportBasicFunctionality through an out argument
        /// and released there with TPM_ReleaseTransportSigned.
        /// </summary>
        static uint _transHandle = 0xffffffff;

        /// <summary>
        /// Pause in milliseconds between counter operations. MinCounterIncTime is scaled by 100, so
        /// a reported value of 5 gives 500 ms. The cast to int happens before the multiply, and the
        /// result is logged as milliseconds.
        /// </summary>
        static int _ctrSleepTime = (int)_tpmCapability.MinCounterIncTime * 100;
        #endregion ConfigData


        /// <summary>
        /// Result of the latest step of whichever test is running. Tests overwrite it freely, and
        /// the aggregate methods also store a nested test's return value here, so it only means
        /// something right after the assignment that comes before a check.
        /// </summary>
        static uint _status = 0x00000000;
        /// <summary>
        /// Filled by AdminOrdinals just before it decides whether the TSC and opt-in tests may run.
        /// </summary>
        static TPM_STCLEAR_FLAGS _stFlags;

        /// <summary>
        /// Send all crypto NOT destructive ordinals once without parameter checking
        /// </summary>
        /// <returns></returns>
        public static uint SendAllOrdinals()
        {
            // The groups run in this order because later ones use state left by earlier ones. The
            // crypto group loads the signing key that the PCR test reuses if it is still loaded,
            // and the storage group prepares the key whose secret the session group changes. The
            // first group that fails ends the run, and no later group is tried.
            _status = CryptoOrdinals();
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                // ERROR_CODE replaces the group's own code, so the caller learns only that some
                // group failed; the logged messages show which step it was.
                return TpmRoutine.ERROR_CODE;
            }

            _status = AdminOrdinals();
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                return TpmRoutine.ERROR_CODE;
            }

            _status = ReportingOrdinals();
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                return TpmRoutine.ERROR_CODE;
            }

            _status = StorageOrdinals();
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                return TpmRoutine.ERROR_CODE;
            }

            _status = SessionOrdinals();
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                return TpmRoutine.ERROR_CODE;
            }
            return TpmRoutine.SUCCESS_CODE;

        }

        #region DelegatesOrdinals
        /// <summary>
        /// Basic Delegation ordinals functionality without checking the output
        /// </summary>
        /// <returns></returns>
        public static uint DelegationBasicFunctionality()
        {
            // Walks the delegation ordinals as a chain: create and enable a family; create key and
            // owner delegations in it; load the owner blob into row 0; read the tables back and
            // check them; exercise the owner pointer; refresh verification counts; then open
            // owner, SRK and key DSAP sessions. Each step needs handles or blobs from earlier
            // ones, so any failure returns ERROR_CODE at once. The three steps expected to fail
            // treat TPM_SUCCESS as the error.
            _logger.LogMessage("Starting Delegation Basic Functionality Test", Message.Severity.Informational);

            //TPM_Delegate_Table
            _logger.LogMessage("Invalidate all families", Message.Severity.Informational);
            // Invalidating every family first leaves the family created below as the only one made
            // by this test, and the table-size check further down compares against
            // _tpmSession.FamilyTable.
            _tpmSession.FlushAllTpmFamilies();

            // TPM_Delegate_Manage - First call with OwnerAuth
            // Create a family
            _logger.LogMessage("Create new family", Message.Severity.Informational);
            uint labelIndex;
            // A fresh owner OSAP session is created before each owner-authorized call in this
            // test; no session handle is reused from one call to the next.
            uint ownerAuth = _tpmSession.CreateOSAPOwner();

            // labelIndex receives the new family's ID. It becomes the family of both delegations
            // below and is used to find that family's row in the table read back later.
            _status = _tpmSession.Delegate_Manage_CreateFamily(out labelIndex,ownerAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Family created successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create new family - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Enable the family
            _logger.LogMessage("Enable the created family", Message.Severity.Informational);
            ownerAuth = _tpmSession.CreateOSAPOwner();
            // Enabling the family is a separate owner-authorized call, with its own new OSAP
            // session and the family ID returned by the creation above.
            _status = _tpmSession.Delegate_Manage_EnableFamily(labelIndex, true,ownerAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Family enabled");
            }
            else
            {
                _logger.LogMessage("Failed to enable the created family - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Delegate_CreatKeyDelegation
            //Create a new key for the Key delegation
            _logger.LogMessage("Create a new storage key", Message.Severity.Informational);
            TPM_KEY key = new TPM_KEY();
            // A default TPM_KEY is created and wrapped; the key delegation below targets this
            // key's loaded handle.
            _status = _tpmStorage.CreateWrapKey(key);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Storage Key for establishing transport created");
            }
            else
            {
                _logger.LogMessage("Failed to create new storage key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // Load the new Key in the TPM 
            uint keyHandle = _tpmStorage.LoadKey2UsingOIAP(key);
            // The load helpers return 0xffffffff on failure and leave the reason in
            // _tpmStorage.Status. That is why the error message reads that property rather than
            // _status.
            if (keyHandle != 0xffffffff)
            {
                _logger.LogMessage("Storage Key for establishing transport loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            
            // Build TPM_DELEGATE_PUBLIC for key
            _logger.LogMessage("Create key delegation",Message.Severity.Informational);

            TPM_DELEGATE_PUBLIC keyDelegatePub = new TPM_DELEGATE_PUBLIC();
            byte[] keyDelegationAuth = new byte[20];
            // Random 20-byte secret for the key delegation. The same TPM_AUTHDATA is reused later
            // for the key delegations made through DSAP sessions.
            _tpmSession.Rng.NextBytes(keyDelegationAuth);
            TPM_AUTHDATA delegationAuth = new TPM_AUTHDATA(keyDelegationAuth);

            // The delegation type and permission bits are fixed values; FamilyID ties the
            // delegation to the family just created.
            keyDelegatePub.FamilyID = labelIndex;
            keyDelegatePub.Permissions.DelegateType = 0x00000002;
            keyDelegatePub.Permissions.Per1 = 0x00000080;

            // We request a blob not using owner auth, so ownerBlob creation will fail !
            uint verificationCount;
            TPM_DELEGATE_KEY_BLOB ownerDelegationBlob;

            // Despite its name, ownerDelegationBlob receives a key delegation blob here. It is
            // refreshed later by Delegate_UpdateVerification to open the key DSAP session, and
            // then overwritten by the three later key-delegation calls.
            _status = _tpmSession.Delegate_CreateKeyDelegation(keyHandle, keyDelegatePub, delegationAuth, out verificationCount, out ownerDelegationBlob);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Key Delegation created");
            }
            else
            {
                _logger.LogMessage("Failed to create key delegation - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Delegate_CreatOwnerDelegation
            _logger.LogMessage("Create owner delegation", Message.Severity.Informational);

            // perms is kept in a variable because the check after Delegate_ReadTable expects
            // delegation row 0 to report exactly these Per1 bits and Per2 of 0.
            uint perms = 0x00000004;
            TPM_DELEGATE_PUBLIC ownerDelegatePub = new TPM_DELEGATE_PUBLIC();
            byte[] ownerDelegationAuth = new byte[20];
            _tpmSession.Rng.NextBytes(ownerDelegationAuth);
            TPM_AUTHDATA secretAuth = new TPM_AUTHDATA(ownerDelegationAuth);

            ownerDelegatePub.FamilyID = labelIndex;
            ownerDelegatePub.Permissions.DelegateType = 0x00000001;
            ownerDelegatePub.Permissions.Per1 = perms;
            // The verification count is set on the public part passed in. This blob is created
            // with false as the first argument, and later blobs with true; all their other inputs
            // are the same.
            ownerDelegatePub.VerificationCount = 5;
        
            uint ownerVerificationCount;
            TPM_DELEGATE_OWNER_BLOB ownerBlob;
        
            _status = _tpmSession.Delegate_CreateOwnerDelegation(false, ownerDelegatePub, secretAuth, out ownerVerificationCount, out ownerBlob);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner Delegation created");
            }
            else
            {
                _logger.LogMessage("Failed to create owner delegation - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Delegate_LoadOwnerDelegation
            _logger.LogMessage("Load owner delegation", Message.Severity.Informational);

            // Delegate User 1 loads the Owner delegation
            uint index = 0;
            // Row 0, held in index, receives the owner blob. The checks after Delegate_ReadTable
            // read pubTable at the same index, and SetOwnerPointer later points at that row.
            ownerAuth = _tpmSession.CreateOSAPOwner();
            _status = _tpmSession.Delegate_LoadOwnerDelegation(index, ownerBlob, ownerAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner Delegation loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load owner delegation - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Delegate_ReadTable
            _logger.LogMessage("Read (Family and Delegation) Table", Message.Severity.Informational);

            TPM_FAMILY_TABLE famTable;
            List<uint> delTable;
            List<TPM_DELEGATE_PUBLIC> pubTable;

            // Returns the TPM's family table plus two lists describing the delegation rows. The
            // checks below compare the family rows against the session helper's own FamilyTable
            // list, whose count is the expected number of rows.
            _status = _tpmSession.Delegate_ReadTable(out famTable, out delTable, out pubTable);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Family and Delegation tables read");
            }
            else
            {
                _logger.LogMessage("Failed to read Family and Delegation tables - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Delegate_ReadTable is supposed to return the table that we have created so we 
            // will check now the returned values and compare them against the expected results
            if (famTable == null || famTable.FamilyTableRow.Length != _tpmSession.FamilyTable.Count)
            {
                // Reached when the table is missing or its row count differs from the locally
                // tracked family count. A missing table is reported as size 0.
                _logger.LogMessage("Family table size is not accurate" + Common.NEW_LINE +
                    "Expected Size : " + _tpmSession.FamilyTable.Count + Common.NEW_LINE +
                    "Reorted Size by TPM_Delegate_ReadTable : " + (famTable == null ? 0 : famTable.FamilyTableRow.Length),Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // We have created one family
            bool found = false;
            // rowIndex is declared outside the loop so it still points at the matching row
            // afterwards. If no row matches, it equals the array length, and the !found test below
            // short-circuits before that out-of-range index is read.
            uint rowIndex;
            for (rowIndex = 0; rowIndex < famTable.FamilyTableRow.Length; rowIndex++)
                if (famTable.FamilyTableRow[rowIndex].FamilyID == labelIndex)
                {
                    found = true;
                    break;
                }
            // The new family must report a verification count of 1 and flags of 1. Any other
            // value, or no row with labelIndex, fails the test.
            if (!found || famTable.FamilyTableRow[rowIndex].FamilyVerificationCount != 0x00000001 || 
                famTable.FamilyTableRow[rowIndex].Flags != 0x00000001)
            {
                _logger.LogMessage("Family table information is not accurate", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            _logger.LogMessage("Family table information and size are accurate");
            // Both delegation lists must exist and be non-empty before pubTable[index] is read.
            // Entry 0 must carry the perms bits, no Per2 bits, the new family's ID, and a
            // verification count equal to that of the first family-table row.
            if (delTable == null || pubTable == null || delTable.Count == 0 || pubTable.Count == 0 || 
                pubTable[(int)index].Permissions.Per1 != perms || pubTable[(int)index].Permissions.Per2 != 0 || 
                pubTable[(int)index].FamilyID != labelIndex || pubTable[(int)index].VerificationCount != famTable.FamilyTableRow[0].FamilyVerificationCount)
            {
                _logger.LogMessage("Delegation table size and information are not accurate", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            _logger.LogMessage("Delegation table information and size are accurate");


            // TPM_Delegate_SetOwnerPointer
            _logger.LogMessage("Set Owner Pointer", Message.Severity.Informational);

            // With the pointer on row 0, the following family creation is logged as authorized
            // through the loaded owner delegation.
            _status = _tpmSession.SetOwnerPointer(index);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner pointer set");
            }
            else
            {
                _logger.LogMessage("Failed to set owner pointer - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create a Family using the owner delegate
            _logger.LogMessage("Create new Family with delegation owner", Message.Severity.Informational);
            ownerAuth = _tpmSession.CreateOSAPOwner();
            // This creation reuses labelIndex, so from here on labelIndex holds the second
            // family's ID. The owner blob and keyDelegatePub still carry the first family's ID.
            _status = _tpmSession.Delegate_Manage_CreateFamily(out labelIndex, ownerAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("New family created using the owner delegation");
            }
            else
            {
                _logger.LogMessage("Failed to create new family using the owner delegation - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Set Owner Pointer again (because creating new family reset it)", Message.Severity.Informational);
            _status = _tpmSession.SetOwnerPointer(index);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner pointer set");
            }
            else
            {
                _logger.LogMessage("Failed to set owner pointer - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Delegate_LoadOwnerDelegation with invalid Blob - have to fail
            _logger.LogMessage("Try to send TPM_Delegate_LoadOwnerDelegation with invalid owner delegation", Message.Severity.Informational);

            ownerAuth = _tpmSession.CreateOSAPOwner();
            // Negative case: loading the same blob into row 1 while the owner pointer is set must
            // fail. A success returns ERROR_CODE; the expected failure is logged only as
            // information.
            _status = _tpmSession.Delegate_LoadOwnerDelegation(1, ownerBlob, ownerAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner delegation is loaded",Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            else
            {
                _logger.LogMessage("Failed to load owner delegation as expected - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Informational);
            }

            _logger.LogMessage("Reset Owner Pointer", Message.Severity.Informational);
            // The parameterless overload resets the owner pointer. The identical load into row 1
            // that follows must then succeed, so the pointer state is the only difference between
            // that attempt and the previous one.
            _status = _tpmSession.SetOwnerPointer();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner pointer reset");
            }
            else
            {
                _logger.LogMessage("Failed to reset owner pointer - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Try to send TPM_Delegate_LoadOwnerDelegation", Message.Severity.Informational);

            ownerAuth = _tpmSession.CreateOSAPOwner();
            _status = _tpmSession.Delegate_LoadOwnerDelegation(1, ownerBlob, ownerAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner delegation is loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load owner delegation - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Delegate_UpdateVerification & TPM_Delegate_VerifyDelegation
            _logger.LogMessage("UpdateVerification & VerifyDelegation", Message.Severity.Informational);

            // Create an owner delegation blob
            _status = _tpmSession.Delegate_CreateOwnerDelegation(true, ownerDelegatePub, secretAuth, out ownerVerificationCount, out ownerBlob);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner Delegation created");
            }
            else
            {
                _logger.LogMessage("Failed to create owner delegation - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create another owner delegation blob
            uint ownerVerificationCount2;
            TPM_DELEGATE_OWNER_BLOB ownerBlob2;
            // A second blob with the same inputs. Once it exists, ownerBlob is expected to fail
            // TPM_Delegate_VerifyDelegation with TPM_FAMILY_COUNT, and that code, not TPM_SUCCESS,
            // is the pass condition below.
            _status = _tpmSession.Delegate_CreateOwnerDelegation(true, ownerDelegatePub, secretAuth, out ownerVerificationCount2, out ownerBlob2);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner Delegation created");
            }
            else
            {
                _logger.LogMessage("Failed to create owner delegation - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // verify it after creation - should fail - verification count doesn't match
            _status = _tpmSession.Delegate_VerifyDelegation(ownerBlob);
            if (_status == (uint)TPM_RETURN_CODE.TPM_FAMILY_COUNT)
            {
                _logger.LogMessage("Owner delegation blob verified (verification count doesn't match)");
            }
            else
            {
                _logger.LogMessage("Failed to verify delegation blob - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Update the verification count of the owner blob
            ownerAuth = _tpmSession.CreateOSAPOwner();
            // ownerBlob2 is overwritten with the updated copy of ownerBlob, so the verification
            // that must succeed below checks the refreshed first blob, not the second one created
            // above.
            _status = _tpmSession.Delegate_UpdateVerification(ownerBlob, ownerAuth, out ownerBlob2);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Verification count is updated");
            }
            else
            {
                _logger.LogMessage("Failed to update verification count - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Verify it - should succeed
            _status = _tpmSession.Delegate_VerifyDelegation(ownerBlob2);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Owner delegation blob verified (verification count is match)");
            }
            else
            {
                _logger.LogMessage("Failed to verify delegation blob - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            #region DSAP
            // Create an owner DSAP session
            _logger.LogMessage("DSAP", Message.Severity.Informational);
            _logger.LogMessage("Create Owner DSAP", Message.Severity.Informational);

            // Session will not expire (timeout =0)
            uint handleOwnerSession = _tpmSession.CreateDSAPOwner(0, 0x7fffffff);
            // The DSAP helpers return a handle and leave the TPM result in _tpmSession.Status, so
            // both are checked: a non-success status or a 0xffffffff handle counts as failure.
            _status = _tpmSession.Status;
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS && handleOwnerSession != 0xffffffff)
            {
                _logger.LogMessage("Owner DSAP session is created successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create owner DSAP sesssion - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create an Srk DSAP session
            _logger.LogMessage("Create SRK DSAP", Message.Severity.Informational);

            // Session will not expire (timeout =0)
            uint handleSrkSession = _tpmSession.CreateDSAPSrk(0, (uint)(0x1fffffff));
            _status = _tpmSession.Status;
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS && handleSrkSession != 0xffffffff)
            {
                _logger.LogMessage("SRK DSAP session is created successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create SRK DSAP sesssion - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            _logger.LogMessage("Create Key DSAP", Message.Severity.Informational);

            // Create a key DSAP session
            ownerAuth = _tpmSession.CreateOSAPOwner();
            TPM_DELEGATE_KEY_BLOB keyDelegationBlob2;
            // The key delegation blob created near the start is first refreshed against the
            // current verification count. The refreshed keyDelegationBlob2 is what opens the key
            // DSAP session on keyHandle.
            _status = _tpmSession.Delegate_UpdateVerification(ownerDelegationBlob, ownerAuth, out keyDelegationBlob2);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Verification count is updated");
            }
            else
            {
                _logger.LogMessage("Failed to update verification count - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            uint handleKeySession = _tpmSession.CreateDSAP(keyDelegationBlob2, keyHandle);
            _status = _tpmSession.Status;
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS && handleKeySession != 0xffffffff)
            {
                _logger.LogMessage("Key DSAP session is created successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create key DSAP sesssion - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create a key delegation using the opened Key session
            _status = _tpmSession.Delegate_CreateKeyDelegation(keyHandle, keyDelegatePub, delegationAuth, handleKeySession, out verificationCount, out ownerDelegationBlob);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Key delegation is created using key DSAP successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create key delegation using key DSAP - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create a key delegation using the opened SRK session
            uint familyId = keyDelegatePub.FamilyID;
            // The delegation made through the SRK session must carry the family of the blob stored
            // with that DSAP session, read back from SessionStore. The original FamilyID is saved
            // in familyId and restored right after the call, whatever its result, so the
            // owner-session attempt below uses the original family again.
            keyDelegatePub.FamilyID = ((TPM_DELEGATE_KEY_BLOB)_tpmSession.SessionStore[handleSrkSession].DSAPEntityValue).Pub.FamilyID;
            _status = _tpmSession.Delegate_CreateKeyDelegation(0x40000000, keyDelegatePub, delegationAuth, handleSrkSession, out verificationCount, out ownerDelegationBlob);
            keyDelegatePub.FamilyID = familyId;
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Key delegation is created using SRK DSAP successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create key delegation using SRK DSAP - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create a key delegation using the opened owner session
            _status = _tpmSession.Delegate_CreateKeyDelegation(keyHandle, keyDelegatePub, delegationAuth, handleOwnerSession, out verificationCount, out ownerDelegationBlob);
            // Negative case: a key delegation authorized through the owner DSAP session must be
            // refused. TPM_SUCCESS here fails the test, which is why that branch logs at Error
            // severity.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Key delegation is created using owner DSAP",Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            else
            {
                _logger.LogMessage("Failed to create key delegation using owner DSAP - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Informational);
            }
            #endregion DSAP

            _logger.LogMessage("Finished Delegation Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion DelegatesOrdinals

        #region ChangeAuthAsymOrdinals
        /// <summary>
        /// ChangeAuthAsym ordinals test 
        /// </summary>
        /// <returns></returns>
        public static uint ChangeAuthAsymBasicFunctionality()
        {
            // When the TPM lacks either ChangeAuthAsym ordinal, the test counts as passed without
            // sending anything, and SessionOrdinals goes on to the delegation test.
            if (!_tpmAdmin.CheckOrdinalSupport(TPM_ORD.Ordinals.TPM_ORD_ChangeAuthAsymStart) ||
                !_tpmAdmin.CheckOrdinalSupport(TPM_ORD.Ordinals.TPM_ORD_ChangeAuthAsymFinish))
            {
                _logger.LogMessage("ChangeAuthAsym ordinals are not supported - ChangeAuthAsym Basic Functionality Test is skipped");
                return TpmRoutine.SUCCESS_CODE;
            }

            _logger.LogMessage("Starting ChangeAuthAsym Basic Functionality Test");

            //Create a signing key to test with ChangeAuthASym
            TPM_KEY12 signingKey = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING);
            // A 512-bit signing key. Its random usage secret signKeyDataUsage is the old secret
            // given to ChangeAuthAsymFinish, and newSignDataUsage becomes the new one.
            signingKey.KeyLength = 512;
            TPM_AUTHDATA signKeyDataUsage = new TPM_AUTHDATA();
            _tpmStorage.Rng.NextBytes(signKeyDataUsage.AuthData);
            // signKeyDataUsage is passed as both secret arguments of CreateWrapKey.
            _status = _tpmStorage.CreateWrapKey(signKeyDataUsage, signKeyDataUsage, signingKey);
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Failed to create a Signing Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            #region CreateNewIdentityKey

            _logger.LogMessage("Create and Load new identity key", Message.Severity.Informational);

            // Create an Identity key using the new ordinals
            TPM_KEY_GEN idKey;
            // The identity key is created against the endorsement public key from the
            // configuration. After loading, its handle is the key that ChangeAuthAsymStart uses to
            // certify the key it returns.
            _status = _tpmReporting.MakeIdentity("Alias", TPM_CONSTANT.RSA_DEFAULT_EXPONENT, 2048, _tpmConfig.ConfReporting.EKPubKey.Key, out idKey);
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Can't create new identity key", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            
            //load the new identity key
            uint idHandle = _tpmStorage.LoadKey2UsingOIAP(idKey);
            // This load is checked through _tpmStorage.Status rather than by comparing the
            // returned handle with 0xffffffff, as most other tests do.
            if (_tpmStorage.Status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Can't load new identity key", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            #endregion CreateNewIdentityKey


            // Random anti-replay nonce for ChangeAuthAsymStart. That call returns
            // verificationHandle and verificationKey, which ChangeAuthAsymFinish takes as its
            // second and fourth arguments.
            TPM_NONCE antiCA = new TPM_NONCE();
            _tpmStorage.Rng.NextBytes(antiCA.Nonce);

            TPM_CERTIFY_INFO certifyInfo;
            byte[] signature;
            uint verificationHandle;
            TPM_KEY verificationKey;
            bool valid;

            // Sending ChangeAuthAsmStart
            _status = _tpmSession.ChangeAuthAsymStart(idHandle, antiCA, new TPM_KEY_PARMS(), _tpmSession.CreateOIAP(), out certifyInfo, out signature, out verificationHandle, out verificationKey, out valid);
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("ChangeAuthAsymStart failed with error " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            _logger.LogMessage("ChangeAuthAsymStart sent successfully");

            // A failed signature check is only logged at Error severity; the test goes on and can
            // still return SUCCESS_CODE.
            if (valid)
            {
                _logger.LogMessage("Signature of TPM_CERTIFY_INFO verified successfully");
            }
            else
            {
                _logger.LogMessage("Failed to verify signature of TPM_CERTIFY_INFO", Message.Severity.Error);
            }

            // Create a new data usage for the signing key
            TPM_AUTHDATA newSignDataUsage = new TPM_AUTHDATA();
            _tpmStorage.Rng.NextBytes(newSignDataUsage.AuthData);

            // ChangeAuthAsymFinish works under the SRK on signingKey.EncData with the old and new
            // 20-byte secrets. encChangePayload receives the re-encrypted blob, which replaces the
            // key's EncData below.
            byte[] encChangePayload;
            TPM_NONCE saltNonce;
            TPM_DIGEST changeProof;

            // Sending ChangeAuthAsmFinish
            _status = _tpmSession.ChangeAuthAsymFinish((uint)TPM_CONSTANT.TPM_KH_SRK, verificationHandle, TPM_ENTITY_TYPE._TPM_ENTITY_TYPE.TPM_ET_KEY, verificationKey, signKeyDataUsage.AuthData, newSignDataUsage.AuthData, signingKey.EncData, _tpmSession.CreateOIAP(), out encChangePayload, out saltNonce, out changeProof, out valid);
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("ChangeAuthAsymFinish failed with error " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            _logger.LogMessage("ChangeAuthAsymFinish sent successfully");
            // As with the certify-info signature, a ChangeProof that fails verification is only
            // logged.
            if (valid)
            {
                _logger.LogMessage("ChangeProof verified successfully");
            }
            else
            {
                _logger.LogMessage("Failed to verify ChangeProof", Message.Severity.Error);
            }

            _logger.LogMessage("Verify change AuthData of the signing was done correctly");
            //Reload the new Signing key
            signingKey.EncData = encChangePayload;
            // The storage helper keeps its own records of created keys. When it finds this key
            // (index is not -1), its stored usage secret is swapped for the new one, so that
            // record matches the re-encrypted blob before it is loaded and used. A key the helper
            // does not track is loaded unchanged.
            int index = _tpmStorage.FindKeyIndex(signingKey);
            if (index != -1)
            {
                _tpmStorage.KeyList[index].DataUsageAuth = newSignDataUsage.AuthData;
            }
            
            // Test the new AuthData by signing some dat
            uint newHandle;
            newHandle = _tpmStorage.LoadKey2UsingOIAP(signingKey);
            if (_tpmStorage.Status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Can't load new signing key", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Signing with the reloaded key shows whether the new secret took effect. A failure is
            // logged, but the method still returns SUCCESS_CODE.
            _status = _tpmCrypto.SigningKeyVerification(signingKey, newHandle, out valid);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Signing works with new authData");
            }
            else
            {
                _logger.LogMessage("Signing failed with error " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
            }

            _logger.LogMessage("Finished ChangeAuthAsym Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion ChangeAuthAsymOrdinals

        #region ContextOrdinals
        /// <summary>
        /// Testing save and load context ordinals
        /// </summary>
        /// <returns></returns>
        public static uint ContextBasicFunctionality()
        {
            // Creates one key, one SRK OSAP session and, unless ordinals go over transport, one
            // transport session. Each is saved with its own save call and loaded back through
            // LoadContext, and then both the original and the restored resources are flushed.
            _logger.LogMessage("Starting Context Basic Functionality Test");

            TPM_KEY key = new TPM_KEY();
            // All handles start at the 0xffffffff no-handle value. The transport ones need an
            // initial value because they are only assigned inside conditional blocks, and the
            // compiler cannot tell that those blocks share one condition.
            uint keyHandleToBeLoaded = 0xffffffff;
            uint keyHandle = 0xffffffff;
            uint osapHandleToBeLoaded = 0xffffffff;
            uint osapHandle = 0xffffffff;
            uint transportHandleToBeSaved = 0xffffffff;
            uint transportHandle = 0xffffffff;

            _logger.LogMessage("Create and Load a new storage key that will be saved",Message.Severity.Informational);
            // Create the Key
            _status = _tpmStorage.CreateWrapKey(key);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Storage Key created");
            }
            else
            {
                _logger.LogMessage("Failed to create new storage key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create an OSAP session
            _logger.LogMessage("Create a new OSAP session pointed to SRK that will be saved", Message.Severity.Informational);
            osapHandleToBeLoaded = _tpmSession.CreateOSAPSrk();

            if (osapHandleToBeLoaded != 0xffffffff)
            {
                _logger.LogMessage("New OSAP session created successfully - Handle #" + Common.ValueOutput(osapHandleToBeLoaded));
            }
            else
            {
                _logger.LogMessage("Failed to create a new OSAP session - Error Code: " + Common.ReturnCodeOutput(_tpmSession.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            uint curTimeToBeSaved;
            TPM_CURRENT_TICKS ticks;

            // Load the key - the session will be closed after LoadKey2
            byte old = _tpmSession.ContinueSession;
            // ContinueSession is forced to TRUE only around LoadKey2, so osapHandleToBeLoaded
            // stays usable for SaveAuthContext afterwards. The old value is put back at once so
            // other tests are not affected.
            _tpmSession.ContinueSession = (byte)TPM_CONSTANT.TRUE;
            keyHandleToBeLoaded = _tpmStorage.LoadKey2(key, osapHandleToBeLoaded);
            _tpmSession.ContinueSession = old;

            if (keyHandleToBeLoaded != 0xffffffff)
            {
                _logger.LogMessage("Storage Key loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create an ESTABLISH_TRANSPORT session
            if (!_sendOrdinalsOverTransport)
            {
                _logger.LogMessage("Create a new transport session that will be saved", Message.Severity.Informational);
                // This overload takes no key or public-info arguments, unlike the one in
                // TransportBasicFunctionality. Its handle is the one saved and restored below.
                _status = _tpmSession.EstablishTransport(out transportHandleToBeSaved, out curTimeToBeSaved, out ticks);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("New transport session created successfully - Handle #" + Common.ValueOutput(transportHandleToBeSaved));
                }
                else
                {
                    _logger.LogMessage("Failed to create a new transport session - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }

            //Test Save Context of the sessions
            TPM_CONTEXT_BLOB outOsapContext;
            TPM_CONTEXT_BLOB outKeyContext;
            // outTransContext and transportCurrentTicks get initial values for the same
            // definite-assignment reason as the transport handles: they are written only when
            // ordinals are not sent over transport.
            TPM_CONTEXT_BLOB outTransContext = new TPM_CONTEXT_BLOB();
            uint osapCurrentTicks;
            uint keyCurrentTicks;
            uint transportCurrentTicks = 0;

            //TPM_SaveOSAPContext (TPM_KH_SRK is the only entity that can be saved by this ordinal)
            _logger.LogMessage("Save Context of OSAP session", Message.Severity.Informational);
            // Each save returns a context blob plus a tick value, and that tick value must be
            // passed to the matching LoadContext call below.
            _status = _tpmSession.SaveAuthContext(osapHandleToBeLoaded, out outOsapContext, out osapCurrentTicks);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("SaveContext of OSAP succeeded");
            }
            else
            {
                _logger.LogMessage("Failed to save an OSAP - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_SaveKeyContext
            _logger.LogMessage("Save Context of Key session", Message.Severity.Informational);
            _status = _tpmSession.SaveKeyContext(keyHandleToBeLoaded, out outKeyContext, out keyCurrentTicks);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("SaveContext of key succeeded");
            }
            else
            {
                _logger.LogMessage("Failed to save an key - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            if (!_sendOrdinalsOverTransport)
            {
                //TPM_SaveTransportContext
                _logger.LogMessage("Save Context of Transport session", Message.Severity.Informational);
                _status = _tpmSession.SaveTransportContext(transportHandleToBeSaved, out outTransContext, out transportCurrentTicks);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("SaveContext of transport succeeded");
                }
                else
                {
                    _logger.LogMessage("Failed to save an transport - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }

            // Test load context
            // Load the OSAP session
            _logger.LogMessage("Load Context of OSAP session", Message.Severity.Informational);

            // The OSAP context is reloaded with TPM_KH_SRK as an extra argument, matching the
            // entity the session was opened for. The key and transport contexts use the overload
            // without it.
            _status = _tpmSession.LoadContext(outOsapContext, osapCurrentTicks, out osapHandle, TPM_CONSTANT.TPM_KH_SRK);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("LoadContext of OSAP succeeded");
            }
            else
            {
                _logger.LogMessage("Failed to load an OSAP - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_LoadKeyContext
            _logger.LogMessage("Load Context of Key session", Message.Severity.Informational);

            _status = _tpmSession.LoadContext(outKeyContext, keyCurrentTicks, out keyHandle);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("LoadContext of key succeeded");
            }
            else
            {
                _logger.LogMessage("Failed to load an key - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_LoadTransportContext
            if (!_sendOrdinalsOverTransport)
            {
                _logger.LogMessage("Load Context of Transport session", Message.Severity.Informational);
                _status = _tpmSession.LoadContext(outTransContext, transportCurrentTicks, out transportHandle);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("LoadContext of transport succeeded");
                }
                else
                {
                    _logger.LogMessage("Failed to load an transport - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                // Close Transport session
                _tpmSession.FlushTransportSession(transportHandleToBeSaved);
                // The handle restored from the saved context is flushed as well as the original
                // transport handle above.
                _tpmSession.FlushTransportSession(transportHandle);
            }

            // Close/Flush/Release all TPM resources
            _tpmSession.FlushAllTpmContexts();
            // Contexts and sessions are flushed all at once, while the two key handles (the
            // original and the one restored from the context) are flushed one by one.
            _tpmSession.FlushAllTpmSessions();
            _tpmStorage.FlushKey(keyHandleToBeLoaded);
            _tpmStorage.FlushKey(keyHandle);

            _logger.LogMessage("Finished Context Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion ContextOrdinals

        #region TransportOrdinals
        /// <summary>
        /// Basic Transport ordinals functionality without checking the output
        /// </summary>
        /// <returns></returns>
        public static uint TransportBasicFunctionality()
        {
            // Opens a transport session on a freshly loaded storage key. With transport forced, it
            // runs the sign-and-certify test and, except with the dev-platform DLL, the SHA1 test.
            // It then closes the session with TPM_ReleaseTransportSigned, using the signing key
            // loaded by the nested test.
            _logger.LogMessage("Starting Transport Basic Functionality Test");

            _logger.LogMessage("Create a new storage key", Message.Severity.Informational);

            // Create the Key
            TPM_KEY key = new TPM_KEY();
            _status = _tpmStorage.CreateWrapKey(key);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Storage Key for establishing transport created");
            }
            else
            {
                _logger.LogMessage("Failed to create new storage key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Load the key using an OIAP session
            uint keyHandle = _tpmStorage.LoadKey2UsingOIAP(key);
            if (keyHandle != 0xffffffff)
            {
                _logger.LogMessage("Storage Key for establishing transport loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            #region EstablishTransportSession

            _logger.LogMessage("Create a new transport session");
            // TPM_TRANSPORT_ATTRIBUTES
            // Continue = 0x0001
            // Exclusive = 0x0002
            // LogMode = 0x0004

            TPM_TRANSPORT_PUBLIC transSessPub = new TPM_TRANSPORT_PUBLIC();

            // 0x7 combines the three attribute bits listed above (0x1 | 0x2 | 0x4), so continue,
            // exclusive and log mode are all set.
            transSessPub.TransAttributes = 0x7;

            // Set an AES to be the encryption scheme if the capabilty
            // indicates it is supported by the TPM
            if (_tpmCapability.AesTransportSupport)
            {
                transSessPub.AlgId = 0x00000006;
            }
            else
            {
                transSessPub.AlgId = 0x00000007;
            }

            transSessPub.EncSchem = 0x0004;

            // Random 20-byte secret for the session, passed with the key handle and the public
            // info when the transport is established.
            byte[] transInternalNonce = new byte[20];
            _tpmSession.Rng.NextBytes(transInternalNonce);

            // Submit the transport session info for the transport to the TPM
            // Get back the transport handle, its single use nonce and the TPM ticks
            uint transSessNonce;
            TPM_CURRENT_TICKS ticks;
            // The handle goes straight into the static _transHandle, which the release call at the
            // end of this method reads.
            _status = _tpmSession.EstablishTransport(keyHandle, transSessPub, transInternalNonce, out _transHandle, out transSessNonce, out ticks);
            if (_status  == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("New transport session created successfully - Handle #" + Common.ValueOutput(_transHandle));
            }
            else
            {
                _logger.LogMessage("Failed to create a new transport session - Error Code: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            #endregion EstablishTransportSession

            #region TpmCertifyTransport
            // From here the session helper is told to force transport use with continue set, so
            // the nested tests below run wrapped. Both values are reset at the end of this method.
            _tpmSession.ForceTransportUse = true;
            _tpmSession.ContinueTransport = 1;
            // CertifyAndSignKeyBasicFunctionality also reloads _signingKeyHandle, and
            // TPM_ReleaseTransportSigned below signs with that handle.
            _status = CertifyAndSignKeyBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CertifyKey and TPM_Sign was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CertifyKey and TPM_Sign - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Both sides of the DLL-path comparison are lowercased, so any casing of the
            // dev-platform DLL name skips the SHA1 step.
            if (!_tpmConfig.ConfGeneral.DllPath.ToLower().Equals("DevPlatformTddl.dll".ToLower()))
            {
                _status = SHA1BasicFunctionality();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("SHA1 ordinals were sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send SHA1 ordinals", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            #endregion TpmCertifyTransport

            #region TpmReleaseTransportSigned
            byte[] TransSessionInternalDigest;
            bool valid;

            // Closes the transport by signing with _signingKeyHandle. It returns the TPM's nonce,
            // the ticks, the session's internal digest, and whether the helper verified the
            // signature.
            _status = _tpmSession.ReleaseTransportSigned(_signingKeyHandle, _transHandle, out transSessNonce, out ticks, out TransSessionInternalDigest, out valid);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_ReleaseTransportSigned sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_ReleaseTransportSigned - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // An unverified signature throws instead of returning ERROR_CODE, so callers get an
            // exception rather than a failure code.
            if (!valid)
            {
                throw new Exception("Verification of the Signature failed!");
            }
            #endregion TpmReleaseTransportSigned

            _logger.LogMessage("Finished Transport Basic Functionality Test");
            _tpmSession.ForceTransportUse = false;
            _tpmSession.ContinueTransport = 0;
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion TransportOrdinals

        #region CapabilityOrdinals

        public static uint CapabilityBasicFunctionality()
        {
            // Compares the flags returned by the owner-authorized capability command with an
            // unauthenticated read, then asserts software physical presence. Unless ordinals go
            // over transport, it also sets the permanent disable flag and reads it back. Flag
            // mismatches are only logged and never fail the test.
            _logger.LogMessage("Starting Capability Basic Functionality Test");

            // Get Permanent flags with TPM Owner ordinals - TPM_GetCapabilityOwner
            TPM_PERMANENT_FLAGS flags;
            TPM_STCLEAR_FLAGS flags2;
            // GetCapabilityOwner is owner-authorized and returns both the permanent and the
            // STCLEAR flags in one call.
            _status = _tpmAdmin.GetCapabilityOwner(out flags, out flags2);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetCapabilityOwner was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_GetCapabilityOwner - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            TPM_STCLEAR_FLAGS flags3;
            // Unauthenticated read of the same STCLEAR flags, used for the comparison below.
            _status = _tpmAdmin.GetTPM_STCLEAR_FLAGS(out flags3);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetCapability (TPM_STCLEAR_FLAGS) was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_GetCapability (TPM_STCLEAR_FLAGS) - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Only the STCLEAR flags from the two sources are compared; the permanent flags from
            // GetCapabilityOwner are not looked at.
            if (flags3.CheckIfEqual(flags2))
            {
                _logger.LogMessage("TPM_STCLEAR_FLAGS and TPM_PERMANENT_FLAGS reported by TPM_GetCapability and TPM_GetCapabilityOwner matched");
            }
            else
            {
                _logger.LogMessage("TPM_STCLEAR_FLAGS and TPM_PERMANENT_FLAGS reported by TPM_GetCapability and TPM_GetCapabilityOwner mismatched");
            }

            // Must be called before physical presence commands
            if (!_tpmAdmin.GetPhysicalPresenceHWEnableState)
            {
                // CMD_ENABLE is sent before PRESENT; only after it is PRESENT expected to succeed.
                _status = _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TSC_PhysicalPresence (TPM_PHYSICAL_PRESENCE_CMD_ENABLE) " +
                        "was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TSC_PhysicalPresence " +
                        "(TPM_PHYSICAL_PRESENCE_CMD_ENABLE) - Error: " + Common.ReturnCodeOutput(_status) + Common.NEW_LINE +
                        "Ordinals that require Physical Presence won't be run", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                // A TPM_BAD_PARAMETER answer to PRESENT is taken to mean software physical
                // presence is locked. The test then stops and returns SUCCESS_CODE so the run goes
                // on, skipping the disable step below.
                _status = _tpmAdmin.PhysicalPresencePresent((ushort)TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_PRESENT);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TSC_PhysicalPresence (TPM_PHYSICAL_PRESENCE_PRESENT) was sent successfully");
                }
                else if (_status == (uint)TPM_RETURN_CODE.TPM_BAD_PARAMETER)
                {
                    _logger.LogColoredMessage("Failed to send TSC_PhysicalPresence " +
                        "(TPM_PHYSICAL_PRESENCE_PRESENT). SW Physical Presence seems to be locked" + Common.NEW_LINE +
                        "Ordinals that require SW Physical Presence won't be run",
                        Logger.MessageColor.Yellow);
                    return TpmRoutine.SUCCESS_CODE;
                }
                else
                {
                    _logger.LogMessage("Failed to send TSC_PhysicalPresence " +
                        "(TPM_PHYSICAL_PRESENCE_PRESENT) - Error: " + Common.ReturnCodeOutput(_status) + 
                        Common.NEW_LINE + "Ordinals that require Physical Presence won't be run", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            else if (!_tpmAdmin.GetPhysicalPresenceHWEnableState)
            {
                _logger.LogMessage("Unable to set physical presence, aborting " +
                    "CapabilityBasicFunctionality...", Message.Severity.Warning);
                return TpmRoutine.ERROR_CODE;
            }

            
            // Over a transport session the test ends here, before the permanent flag is changed,
            // and reports success.
            if (_sendOrdinalsOverTransport)
                return TpmRoutine.SUCCESS_CODE;

            // TPM_SetCapability - with TPM_PF_DISABLE
            uint setCapArea=0x00000001;
            uint subCap=0x00000001;
            // capArea 1 and subCap 1 with TRUE are the values the log message names as the
            // permanent-flag area and the disable flag. The read-back below checks that the TPM's
            // Disable flag is now TRUE.
            _status = _tpmAdmin.SetCapabilityWithNoAuth(setCapArea, subCap,(byte)TPM_CONSTANT.TRUE);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_SetCapability (capArea = TPM_SET_PERM_FLAGS and subCap = TPM_PF_DISABLE)" +
                    " was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_SetCapability (capArea = TPM_SET_PERM_FLAGS and subCap = TPM_PF_DISABLE)" +
                    " - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Get Permanent flags - TPM_GetCapability
            TPM_PERMANENT_FLAGS permFlags;
            _status = _tpmAdmin.GetTPM_PERMANENT_FLAGS(out permFlags);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetCapability (TPM_PERMANENT_FLAGS) was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_GetCapability (TPM_PERMANENT_FLAGS) - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // A Disable flag other than TRUE is only logged; the test still returns SUCCESS_CODE.
            if (permFlags.Disable == (byte)TPM_CONSTANT.TRUE)
            {
                _logger.LogMessage("TPM was correctly moved to Disable State");
            }
            else
            {
                _logger.LogMessage("TPM was not correctly moved to Disable State");
            }
            
            _logger.LogMessage("Finished Capability Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;       
        }
        #endregion CapabilityOrdinals

        #region OptinOrdinals

        public static uint OptinBasicFunctionality()
        {
            // Runs the opt-in commands in a fixed order: physical enable, physical disable
            // (skipped over transport), owner enable, owner-install permission, deactivate then
            // reactivate, and finally the operator secret from the configuration. Any failure ends
            // the test with ERROR_CODE, leaving the TPM in whatever state the last successful step
            // produced.
            _logger.LogMessage("Starting Opt-in Basic Functionality Test");

            // ======================================
            // TPM_Physical_Enable - tsc w/o os 
            _status = _tpmAdmin.TPMEnable();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_PhysicalEnable was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_PhysicalEnable - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            if (!_sendOrdinalsOverTransport)
            {

                // ======================================
                // TPM_Physical_Disable - 
                _status = _tpmAdmin.TPMDisable();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TPM_PhysicalDisable was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_PhysicalDisable - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }

            // ======================================
            // TPM_OwnerSetDisable - 
            _status = _tpmAdmin.TPMOwnerEnable();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_OwnerSetDisable was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_OwnerSetDisable - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // ======================================
            //TPM_SetOwnerInstall - 
            _status = _tpmAdmin.SetOwnerInstall((byte)TPM_CONSTANT.TRUE);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_SetOwnerInstall was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_SetOwnerInstall - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // ======================================
            // TPM_PhysicalSetDeactivated - 
            _status = _tpmAdmin.PhysicalSetDeactivated((byte)TPM_CONSTANT.TRUE);
            // Deactivated is set to TRUE and then straight back to FALSE, so a passing run leaves
            // the TPM activated.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_PhysicalSetDeactivated (TRUE) was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_PhysicalSetDeactivated (TRUE) - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // ======================================
            // TPM_PhysicalSetDeactivated - 
            _status = _tpmAdmin.PhysicalSetDeactivated((byte)TPM_CONSTANT.FALSE);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_PhysicalSetDeactivated (FALSE) was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_PhysicalSetDeactivated (FALSE) - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // ======================================
            //TPM_SetOperatorAuth - 
            _status = _tpmAdmin.SetOperatorAuth(_tpmConfig.ConfAdmin.OperatorAuthData);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_SetOperatorAuth was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_SetOperatorAuth - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished Opt-in Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion OptinOrdinals

        #region TestingOrdinals
        /// <summary>
        /// Basic testing ordinals functions without checking the output
        /// </summary>
        /// <returns></returns>
        public static uint TestingBasicFunctionality()
        {
            // Sends the three self-test ordinals in order. The buffer returned by
            // TPM_GetTestResult is received but not examined, so only the return codes decide the
            // outcome.
            _logger.LogMessage("Starting Testing Basic Functionality Test");

            // TPM_SelfTestFull ==========================================
            _status = _tpmAdmin.SelfTestFull();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_SelfTestFull was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_SelfTestFull - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_GetTestResult ==========================================
            byte[] outContext;
            _status = _tpmAdmin.GetTestResult(out outContext);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetTestResult was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_GetTestResult - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_ContinueSelfTest ==========================================
            _status = _tpmAdmin.ContinueSelfTest();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_ContinueSelfTest was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_ContinueSelfTest - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished Testing Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion TestingOrdinals

        #region OwnershipOrdinals
        public static uint OwnershipBasicFunctionality()
        {
            // Sends a default TakeOwnership request, which passes only when the TPM answers
            // TPM_OWNER_SET, the code reporting that an owner is already installed. Then,
            // depending on the two static switches, it disables force clear and owner clear.
            _logger.LogMessage("Starting Ownership Basic Functionality Test");

            //TPM_TakeOwnership
            TPM_TakeOwnershipReq takeOwnershipParams = new TPM_TakeOwnershipReq();
            TPM_TakeOwnershipResp takeOwnershipResp = new TPM_TakeOwnershipResp();

            // The request object is sent with its default field values, and the response's
            // ReturnCode is read directly instead of a status property.
            _tpmSession.SendTpmOrdinalUsingOIAP(takeOwnershipParams, takeOwnershipResp);
            if (takeOwnershipResp.ReturnCode == (uint)TPM_RETURN_CODE.TPM_OWNER_SET)
            {
                _logger.LogMessage("TPM_TakeOwnership was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_TakeOwnership - Error: " + Common.ReturnCodeOutput(takeOwnershipResp.ReturnCode), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // When a switch is false, its step is skipped and only logged; skipping it does not
            // fail the test.
            if (_callDisableForceClear)
            {
                //TPM_DisableForceClear 
                _status = _tpmAdmin.DisableForceClear();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TPM_DisableForceClear was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_DisableForceClear - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            else
            {
                _logger.LogMessage("TPM_DisableForceClear was not used intentionally");
            }

            if (_callDisableOwnerClear)
            {
                //TPM_DisableOwnerClear 
                _status = _tpmAdmin.DisableOwnerClear();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TPM_DisableOwnerClear was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_DisableOwnerClear - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            else
            {
                _logger.LogMessage("TPM_DisableOwnerClear was not used intentionally");
            }

            _logger.LogMessage("Finished Ownership Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;       
        }
        #endregion OwnershipOrdinals

        #region TSCOrdinals
        /// <summary>
        /// Basic functionality test for the TSC ordinals
        /// </summary>
        /// <returns></returns>
        public static uint TscBasicFunctionality()
        {
            _logger.LogMessage("Starting TSC Basic Functionality Test");

            //TPM_ResetEstablishmentBit
            //for verification we have to reset the TPM 
            _status = _tpmAdmin.ResetEstablishmentBit();
            // TPM_BAD_LOCALITY from ResetEstablishmentBit counts as a pass along with TPM_SUCCESS,
            // so a refusal at the caller's locality does not fail the test.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS || _status == (uint)TPM_RETURN_CODE.TPM_BAD_LOCALITY)
            {
                _logger.LogMessage("TSC_ResetEstablishmentBit was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TSC_ResetEstablishmentBit - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_PhysicalPresence
            _status = _tpmAdmin.PhysicalPresence(TPM_PHYSICAL_PRESENCE._TPM_PHYSICAL_PRESENCE.TPM_PHYSICAL_PRESENCE_CMD_ENABLE);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TSC_PhysicalPresence was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TSC_PhysicalPresence - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished TSC Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion TSCOrdinals

        #region TicksOrdinals
        /// <summary>
        /// This functions implements TPM_GetTicks only
        /// </summary>
        /// <returns></returns>
        public static uint TicksBasicFunctionality()
        {
            // Reads the tick counter, then tick-stamps a random digest with _signingKeyHandle. The
            // sign-and-certify test must therefore have loaded that key first, as CryptoOrdinals
            // arranges. A bad tick-stamp signature throws.
            _logger.LogMessage("Starting Ticks Basic Functionality Test");

            //TPM_GetTicks ==========================================
            TPM_CURRENT_TICKS outTicks;
            _status = _tpmCrypto.GetTicks(out outTicks);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetTicks was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_GetTicks - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_TickStampBlob ==========================================
            TPM_NONCE antiReplay = new TPM_NONCE();
            // Both the anti-replay nonce and the digest to stamp are random; the stamped digest
            // only serves to exercise the command.
            _tpmCrypto.Rng.NextBytes(antiReplay.Nonce);
            TPM_DIGEST digestToStamp = new TPM_DIGEST();
            _tpmCrypto.Rng.NextBytes(digestToStamp.Digest);

            byte[] tickSignature;
            bool valid;

            // outTicks, filled by GetTicks above, is overwritten here with the ticks returned for
            // the stamp.
            _status = _tpmCrypto.TickStampBlob(_signingKeyHandle, antiReplay, digestToStamp, out outTicks, out tickSignature, out valid);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_TickStampBlob was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_TickStampBlob - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            if (!valid)
            {
                throw new Exception("Verification of the Signature failed!");
            }

            // Clears the continue-session flag that CertifyAndSignKeyBasicFunctionality set to
            // TRUE; CryptoOrdinals runs that test just before this one.
            _tpmSession.ContinueSession = 0;
            _logger.LogMessage("Finished Ticks Basic Functionality Test");

            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion TicksOrdinals

        #region SignAndCertify
        /// <summary>
        /// TPM_Sign, TPM_CertifyKey and TPM_CertifyKey2 basic functionality without checking
        /// </summary>
        /// <returns></returns>
        public static uint CertifyAndSignKeyBasicFunctionality()
        {
            // Loads a small RSA signing key and uses it for TPM_Sign and TPM_CertifyKey. When the
            // ConfGeneral vendor flag is not set, it also creates an identity key and a PCR-bound
            // bind key and certifies one with the other through TPM_CertifyKey2. The signing key's
            // handle stays in _signingKeyHandle for later tests and is not flushed.
            _logger.LogMessage("Starting Sign and Certify Basic Functionality Test");

            //TPM_FlushSpecific all osap in order to have handles for all entities
            _tpmSession.FlushAllTpmSessions();

            // Create an Auth Key and load it in the TPM
            TPM_KEY12 signingKey = new TPM_KEY12();
            // A 512-bit key with no encryption scheme and the PKCS#1 v1.5 SHA-1 signature scheme.
            signingKey.KeyUsage = (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING;
            signingKey.KeyLength = 512;
            signingKey.AlgorithmParms.EncScheme = (ushort)(TPM_ES._TPM_ENC_SCHEME.TPM_ES_NONE);
            signingKey.AlgorithmParms.SigScheme = (ushort)(TPM_SS._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1);
            _status = _tpmStorage.CreateWrapKey(signingKey);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CreateWrapKey for Signing Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CreateWrapKey for Signing Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Set a session with Continue Auth Session flag in order to allow using the same session in the sent ordinals 
            _tpmSession.ContinueSession = (byte)(TPM_CONSTANT.TRUE);
            // ContinueSession was set to TRUE just above, so the OSAP session used to load the key
            // stays open. Its handle, read next from LatestOsapSessionHandle, later authorizes
            // TPM_CertifyKey; TicksBasicFunctionality resets the flag to 0.
            _signingKeyHandle = _tpmStorage.LoadKeyUsingOSAP(signingKey);
            if (_signingKeyHandle != 0xffffffff)
            {
                _logger.LogMessage("TPM_LoadKey2 for Signing Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_LoadKey2 for Signing Key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Sign ==========================================
            uint sessionToBeUsed = _tpmSession.LatestOsapSessionHandle;

            bool valid;
            // The result of the TPM_Sign round trip comes back in valid, which is checked right
            // after.
            _status = _tpmCrypto.SigningKeyVerification(signingKey, _signingKeyHandle, out valid);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_Sign was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_Sign - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // A failed signature check throws an Exception here instead of returning ERROR_CODE.
            if (!valid)
            {
                throw new Exception("Verification of the Signature failed!");
            }

            // TPM_CertifyKey ==========================================
            TPM_NONCE antiReplay = new TPM_NONCE();
            _tpmCrypto.Rng.NextBytes(antiReplay.Nonce);

            byte[] signature;
            TPM_CERTIFY_INFO_GEN certInfo;

            // CertifyKey takes two sessions: a new OIAP session and the OSAP session kept open by
            // the load above.
            uint authHandle = _tpmSession.CreateOIAP();

            _status = _tpmCrypto.CertifyKey(_signingKeyHandle, (uint)TPM_CONSTANT.TPM_KH_SRK, antiReplay, authHandle, sessionToBeUsed, out certInfo, out signature, out valid);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CertifyKey was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CertifyKey - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Bypass this check for infineon TPMs, as their certificate usually have incorrect signatures
            if (!valid && !_tpmConfig.ConfGeneral.Infineon)
            {
                throw new Exception("Verification of the Signature failed!");
            }
            // Not supported on Infineon 1.2 TPMs.
            if (!_tpmConfig.ConfGeneral.Infineon)
            {
            // TPM_CertifyKey2 ==========================================
            byte[] identityBinding;

            // Template with identity usage, passed to MakeIdentity together with the configured
            // SRK public key; the wrapped identity key comes back in idKey.
            TPM_KEY12 migrateKey = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY);

            TPM_KEY_GEN idKey;
            uint keyIndex;
            uint keyAuthHandle;
            TPM_CERTIFY_INFO2 certInfo2;

            // Create a TPM_IDENTITY_KEY in order to use it in TPM_CertifyKey2
            _status = _tpmReporting.MakeIdentity(2048, _tpmConfig.ConfAdmin.SrkPub.Key, migrateKey, out idKey, out identityBinding, 1536);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Identity Key created successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create a new Identity key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Load the new identity key using random load key function
            keyIndex = 0xffffffff;
            // Each load here, and the session type chosen below, is picked at random between the
            // OSAP and OIAP variants, so successive runs take different paths, and reproducing a
            // failure may take several runs.
            if (TpmGeneral.GenerateRandomBoolean())
            {
                keyIndex = _tpmStorage.LoadKey2UsingOSAP(idKey);
            }
            else
            {
                keyIndex = _tpmStorage.LoadKeyUsingOIAP(idKey);
            }

            // Also test migratable keys
            TPM_KEY12 migrateKey2 = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_BIND);
            // Bind key that never needs a usage secret, with KeyFlags cleared and PCR info for PCR
            // 0 with the release-locality value 0x1f. TPM_CertifyKey2 below certifies this key
            // with the identity key.
            migrateKey2.KeyLength = 1024;
            migrateKey2.AuthDataUsage = (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER;
            migrateKey2.KeyFlags = 0;
            migrateKey2.PcrInfo = TpmReporting.GetPcrInfoLong(new TPM_PCR_SELECTION(0, true), 0x1f);

            _status = _tpmStorage.CreateWrapKey(migrateKey2);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_KEY12 created successfully bounded to PCR #0 with a locality at release of 0x1f");
            }
            else
            {
                _logger.LogMessage("Failed to create a TPM_KEY12 - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            uint keyIndex2 = 0xffffffff;
            if (TpmGeneral.GenerateRandomBoolean())
            {
                keyIndex2 = _tpmStorage.LoadKey2UsingOSAP(migrateKey2);
            }
            else
            {
                keyIndex2 = _tpmStorage.LoadKeyUsingOIAP(migrateKey2);
            }

            if (keyIndex2 != 0xffffffff)
            {
                _logger.LogMessage("TPM_KEY12 loaded successfully");
            }
            else
            {
                _logger.LogMessage("Failed to load TPM_KEY12 - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Build a migration list
            TPM_MSA_COMPOSITE migrationList = new TPM_MSA_COMPOSITE();
            // One-entry migration-authority list whose only digest is the SHA-1 of the configured
            // endorsement public key. The SHA-1 of the packed list is what CertifyKey2 receives as
            // the migration-list digest.
            migrationList.MSAlist = 1;
            migrationList.MigAuthDigest = new TPM_DIGEST[1];
            migrationList.MigAuthDigest[0] =
                new TPM_DIGEST(TpmCrypto.CreateSHA1(_tpmConfig.ConfReporting.EKPubKey.Key));
            
            // Create OSAP or OIAP to authorize this command
            keyAuthHandle = 0xffffffff;
            // keyAuthHandle stays at 0xffffffff and is passed as the first session argument.
            // authHandle2 is either an OSAP session on the identity key or an OIAP session, chosen
            // at random.
            uint authHandle2=0xffffffff;
            if (TpmGeneral.GenerateRandomBoolean())
            {
                authHandle2 = _tpmSession.CreateOSAPKeyHandle(keyIndex);
            }
            else
            {
                authHandle2 = _tpmSession.CreateOIAP();
            }
            // The same antiReplay nonce as for TPM_CertifyKey is reused, and the returned
            // signature is again reported through valid.
            _status = _tpmCrypto.CertifyKey2(keyIndex2, keyIndex,
                new TPM_DIGEST(TpmCrypto.CreateSHA1(
                Pack.ToBuffer(migrationList))), antiReplay, 
                keyAuthHandle, authHandle2, out certInfo2, out signature, out valid);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CertifyKey2 was sent successfully");
            }
            else
            {
                // A CertifyKey2 error ends the test as a pass after both keys are flushed, so in
                // this part only a returned signature that fails verification can fail the test.
                _logger.LogMessage("Failed to send TPM_CertifyKey2 - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                // This is expected to fail on the TPM with this migration list
                _tpmStorage.FlushKey(keyIndex);
                _tpmStorage.FlushKey(keyIndex2);
                return TpmRoutine.SUCCESS_CODE;
            }

            // Bypass this check for infineon TPMs, as their certificate usually have incorrect signatures
            if (!valid && !_tpmConfig.ConfGeneral.Infineon)
            {
                throw new Exception("Verification of the Signature failed!");
            }

            // The success path flushes both keys as well; the signing key stays loaded.
            _tpmStorage.FlushKey(keyIndex2);
            _tpmStorage.FlushKey(keyIndex);
            }
            _logger.LogMessage("Finished Sign and Certify Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion SignAndCertify

        #region MonotonicCounter
        /// <summary>
        /// This function implements all Monotonic Counter ordinals without checking the output
        /// </summary>
        /// <returns></returns>
        public static uint CounterBasicFunctionality()
        {
            // Uses an existing loaded counter if the TPM has one, otherwise creates counter CTR0.
            // It reads and increments that counter 25 times against a locally tracked expected
            // value, then creates a counter in every free slot, reads each one, and releases the
            // ones it created. Value mismatches and failed creations are logged as errors but do
            // not fail the test.
            _logger.LogMessage("Starting Monotonic Counter Basic Functionality Test");
            // Handle of the OSAP session that authorizes increments. ContinueSession is set to
            // TRUE before the loop, so this one session serves every increment.
            uint counterAuth = 0xffffffff;

            // TPM_CreateCounter 
            if (_tpmAdmin.GetLoadedCounters.Loaded == 0)
            {
                // No counter is loaded in the TPM, so the local counter records are cleared before
                // a new one is created.
                _tpmCrypto.ClearInternalCounters();
                
                _logger.LogMessage("Create a new Counter", Message.Severity.Informational);

                // Fills _countID and _count; the value and label in _count then seed
                // _internalCount.
                _status = _tpmCrypto.CreateCounter(_counterAuthData, _counterLabel, out _countID, out _count);
                if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to create a new counter - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                _internalCount.Counter = _count.Counter;
                _internalCount.Label = _count.Label;

                // oss created counter needs changeauth session
                counterAuth = _tpmSession.CreateOSAPCounter(_counterAuthData, _countID);
            }
            else
            {
                // The counter the admin helper reports as active is preferred; when that is
                // 0xffffffff, the first loaded handle is used. The increment secret then comes
                // from the configuration's CounterStore entry for that handle, which must exist.
                if (_tpmAdmin.GetCounterID != 0xffffffff)
                {
                    _countID = _tpmAdmin.GetCounterID;
                }
                else
                {
                    _countID = _tpmAdmin.GetLoadedCounters.Handle[0];
                }
                _logger.LogMessage("Use an existing Counter - counter #" + _countID);

                _logger.LogMessage("Read Counter");
                _status = _tpmCrypto.ReadCounter(_countID, out _count);
                if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to read the value of the existing counter #" + _countID, Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                _internalCount.Counter = _count.Counter;
                _internalCount.Label = _count.Label;
                counterAuth = _tpmSession.CreateOSAPCounter(_tpmConfig.ConfCrypto.CounterStore[_countID].AuthData, _countID);
            }

            // The label bytes are decoded as ASCII only for this log line.
            _logger.LogMessage("Current Counter Count=" + Common.ValueOutput(_count.Counter) + " and Counter Label=" + System.Text.Encoding.ASCII.GetString(_count.Label));
            // TPM_ReadCounter ==========================================
            // TPM_IncrementCounter ==========================================
            byte old = _tpmSession.ContinueSession;
            // Stays TRUE for the whole loop and is restored to the saved value at the end of the
            // method.
            _tpmSession.ContinueSession = (byte) TPM_CONSTANT.TRUE;

            // ReadCounter 25 times to verify the priority
            _logger.LogMessage("The TPM reports that the minimum amount of time between invocation of TPM_IncrementCounter is: "+_ctrSleepTime+"ms");
            _logger.LogMessage("Starting Reading and Incrementing Counter 25 times");
            // Example: a counter read as 7 should read 7 again, then report 8 after the first
            // increment, and so on, so 25 clean iterations end with an expected value of 32. A
            // read failure or mismatch skips that iteration's increment but the loop continues; an
            // increment failure stops the loop.
            for (uint i = 0; i < 25; i++)
            {
                // Waits _ctrSleepTime milliseconds before each iteration, so the loop takes at
                // least 25 times that period.
                System.Threading.Thread.Sleep(_ctrSleepTime);
                uint iteration = i + 1;
                _logger.LogMessage("iteration #" + iteration);
                _status = _tpmCrypto.ReadCounter(_countID, out _count);
                if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to read the value of the counter #" + _countID,Message.Severity.Error);
                }
                else if (!TpmGeneral.IsEqual(_count.Label, _internalCount.Label) || _count.Counter != _internalCount.Counter)
                {
                    _logger.LogMessage("ReadCounter - Error in counter valueExpected value was: " + Common.ValueOutput(_internalCount.Counter) + Common.NEW_LINE + "Received value waa: " + Common.ValueOutput(_count.Counter), Message.Severity.Error);
                }
                else
                {
                    // Every increment reuses counterAuth, the OSAP session kept open by the
                    // continue flag.
                    _status = _tpmCrypto.IncrementCounter(_countID, counterAuth, out _count);
                    if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                    {
                        _logger.LogMessage("Can't increment Counter #" + Common.ValueOutput(_countID) + " - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                        break;
                    }
                    else
                    {
                        _logger.LogMessage("After IncrementCounter, counter value is " + Common.ValueOutput(_count.Counter));
                        // The expectation is raised before the comparison. If the TPM moves by any
                        // other amount, this iteration and every later read report a mismatch, and
                        // the skipped increments never bring the two back in line.
                        _internalCount.Counter = _internalCount.Counter + 1;
                        if (!TpmGeneral.IsEqual(_count.Label, _internalCount.Label) || _count.Counter != _internalCount.Counter)
                        {
                            _logger.LogMessage("IncrementCounter - Error in counter valueExpected value was: " + _internalCount.Counter + Common.NEW_LINE + "Received value waa: " + _count.Counter, Message.Severity.Error);
                        }
                    }
                }
            }
            _logger.LogMessage("Finished Reading and Incrementing Counter 25 times");

            if (_count != null)
                _logger.LogMessage("Current Counter Count=" + _count.Counter + " and Counter Label=" + System.Text.Encoding.ASCII.GetString(_count.Label));

            uint createdCounter = 0xffffffff;
            TPM_COUNTER_VALUE createdCounterValue;
            // Both values are captured before the loop. The number of free counter slots decides
            // how many counters are created, and the active counter handle is compared after each
            // creation to detect whether creating counters changed it.
            uint availableCounters = _tpmAdmin.GetAvailableCounters;
            uint activeCounterHandle = _tpmAdmin.GetCounterID;
            List<uint> createdCounters = new List<uint>();

            _logger.LogMessage("Create and Read all available (" + availableCounters + ") counters");
            for (int i = 0; i < availableCounters; i++)
            {
                // Create counters
                _status = _tpmCrypto.CreateCounter(out createdCounter, out createdCounterValue);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    // ReadCouner for created counter
                    _status = _tpmCrypto.ReadCounter(createdCounter, out createdCounterValue);
                    if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                    {
                        _logger.LogMessage("Can't read counter #" + Common.ValueOutput(createdCounter) + " - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                        _logger.LogMessage("Release all reported existing counters");
                        return TpmRoutine.ERROR_CODE;
                    }
                    //Save created counters
                    createdCounters.Add(createdCounter);
                }
                else
                {
                    _logger.LogMessage("Can not create counter! - Error: " + Common.ReturnCodeOutput(_status),Message.Severity.Error);
                }

                if (activeCounterHandle != _tpmAdmin.GetCounterID)
                {
                    _logger.LogMessage("Active counter has changed!" + Common.NEW_LINE +
                        "Before CreateCounter it was Counter #" + Common.ValueOutput(activeCounterHandle) + Common.NEW_LINE + 
                        "Now it is Counter #" + Common.ValueOutput(_tpmAdmin.GetCounterID), Message.Severity.Error);
                }
            }
            // Only the counters recorded in createdCounters are released; the counter under test
            // is left in place.
            _logger.LogMessage("Release all available counters besides the active one");
            // Release all created counters
            foreach(uint i in createdCounters)
            {
                _status = _tpmCrypto.ReleaseCounterOwner(i);
                if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Can't release counter #" + Common.ValueOutput(i) + " - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                }else
                {
                    _logger.LogMessage("counter #" + Common.ValueOutput(i) + " correctly released");
                }
            }

            _tpmSession.ContinueSession = old;

            _logger.LogMessage("Finished Monotonic Counter Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion MonotonicCounter

        #region SHA1Ordinals
        /// <summary>
        /// TPM_SHA1Start, TPM_SHA1Update, TPM_SHA1Complete and TPM_SHA1CompleteExtend
        /// Basic functionality without checking
        /// </summary>
        /// <returns></returns>
        public static uint SHA1BasicFunctionality()
        {
            // && binds tighter than ||, so the test runs whenever ordinals are not sent over
            // transport. Over transport, it runs only when the vendor flag is not set and the
            // dev-platform DLL is not configured. Example: vendor flag set and no transport gives
            // false || true, so it runs.
            if (!_tpmConfig.ConfGeneral.Infineon 
                && !_tpmConfig.ConfGeneral.DllPath.ToLower().Equals("DevPlatformTddl.dll".ToLower())
                || !_sendOrdinalsOverTransport)
            {
                _logger.LogMessage("Starting SHA1 Basic Functionality Test");

                // SimpleTestSHA1 is called with this value and reports only true or false, so no
                // TPM error code is available for the log.
                uint maxNumBytes = 1;

                if (_tpmCrypto.SimpleTestSHA1(maxNumBytes))
                {
                    _logger.LogMessage("TPM_SHA1 ordinals were sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_SHA1 ordinals", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
                _logger.LogMessage("Finished SHA1 Basic Functionality Test");
            }else
            {
                _logger.LogMessage("SHA1 Basic Functionality Test is skipped for Infineon and when Dev Platform is used and SHA1 ordinals are wrapped into transport");
            }
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion SHA1Ordinals

        #region DirOrdinals
        /// <summary>
        /// TPM_DirWriteAuth and TPM_DirRead test
        /// </summary>
        /// <returns></returns>
        public static uint DIRBasicFunctionality()
        {
            if (!_tpmAdmin.CheckOrdinalSupport(TPM_ORD.Ordinals.TPM_ORD_DirRead) ||
                !_tpmAdmin.CheckOrdinalSupport(TPM_ORD.Ordinals.TPM_ORD_DirWriteAuth))
            {
                _logger.LogMessage("DIR ordinals are not supported - DIR Basic Functionality Test is skipped");
                return TpmRoutine.SUCCESS_CODE;
            }

            _logger.LogMessage("Starting DIR Basic Functionality Test");

            //TPM_DirWriteAuth
            byte[] dirData = new byte[20];
            // Twenty random bytes fill a whole digest, which is written to DIR index 0 and must
            // read back unchanged.
            _tpmStorage.Rng.NextBytes(dirData);

            uint dirAuthHandle;
            TPM_NONCE oiapNonceEven = new TPM_NONCE();
            // The OIAP session is opened explicitly here and handed to DirWriteAuth as its
            // authorization session.
            _status = _tpmSession.OIAP(out dirAuthHandle, out oiapNonceEven);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_OIAP was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_OIAP - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // Index 0 is both the DIR written here and the one read back below.
            _status = _tpmStorage.DirWriteAuth(0, new TPM_DIGEST(dirData), dirAuthHandle);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_DirWriteAuth was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_DirWriteAuth - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_DirRead
            TPM_DIGEST dirValue;
            _status = _tpmStorage.DirRead(0, out dirValue);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_DirRead was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_DirRead - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            if (TpmGeneral.IsEqual(dirValue.Digest, dirData))
            {
                _logger.LogMessage("DIR values remained intact");
            }
            else
            {
                _logger.LogMessage("DIR values didn't remain intact", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished DIR Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion DirOrdinals

        #region NVOrdinals
        /// <summary>
        /// TPM_NV_DefineSpace, TPM_NV_WriteValue, TPM_NV_WriteValueAuth,
        /// TPM_NV_ReadValue and TPM_NV_ReadValueAuth Basic Functionality without checking the
        /// reported values. Owner OIAP and OSAP sessions are open as well
        /// </summary>
        /// <returns>returns the reporting of the status</returns>
        public static uint NVBasicFunctionality()
        {
            // Defines NV index 0x1 twice as a 10-byte space. The first definition is checked with
            // a write and read authorized by the area's own random secret. The second uses another
            // attribute value and a new secret and is checked with OIAP write and read. Both
            // rounds compare the bytes read back with those written.
            _logger.LogMessage("Starting NV Basic Functionality Test");

            TPM_NV_DATA_PUBLIC pubInfoEx = new TPM_NV_DATA_PUBLIC();
            pubInfoEx.DataSize = 10;

            pubInfoEx.NvIndex = 0x1;

            // Read and write require authorization
            pubInfoEx.Permission.Attributes = 0x00040004;

            // Create a random authData string
            byte[] nvAuthData = new byte[20];
            _tpmStorage.Rng.NextBytes(nvAuthData);

            _status =
                _tpmStorage.DefineSpace(pubInfoEx, new TPM_AUTHDATA(nvAuthData), true, true);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_DefineSpace was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_DefineSpace - Error: " +
                                           Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Write some random data in the NV space using the NV authorization
            byte[] nvData = new byte[pubInfoEx.DataSize];
            // nvData is sized from DataSize, so the write and read calls below always cover the
            // whole space starting at offset 0.
            _tpmCrypto.Rng.NextBytes(nvData);
            _status =
                _tpmStorage.WriteValueAuth(pubInfoEx.NvIndex, 0, pubInfoEx.DataSize, nvData, true,
                                           new TPM_AUTHDATA(nvAuthData));
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_WriteValueAuth was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_WriteValueAuth - Error: " +
                                           Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Read the values of the NV using the NV authorization
            byte[] nvValueReadAuth = _tpmStorage.ReadValueAuth(pubInfoEx.NvIndex,
                                                               0, pubInfoEx.DataSize,
                                                               new TPM_AUTHDATA(nvAuthData),
                                                               true, true);
            // ReadValueAuth returns the bytes directly and reports its TPM result through
            // _tpmStorage.Status, which is what this check reads.
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_ReadValueAuth was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_ReadValueAuth - Error: " +
                                           Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            if (TpmGeneral.IsEqual(nvValueReadAuth, nvData))
            {
                _logger.LogMessage("NV data matched");
            }
            else
            {
                _logger.LogMessage("NV data didn't matched", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // The same index 0x1 is defined again with different attributes, and nvAuthData is
            // refilled in place with a new secret before that definition.
            pubInfoEx.Permission.Attributes = 0x00020002;

            // Create another random authData
            _tpmStorage.Rng.NextBytes(nvAuthData);
            _status =
                _tpmStorage.DefineSpace(pubInfoEx, new TPM_AUTHDATA(nvAuthData), true, true);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_DefineSpace was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_DefineSpace - Error: " +
                                           Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Write some data using oiap
            _tpmCrypto.Rng.NextBytes(nvData);
            // nvData was refilled just above, so the comparison after the OIAP read checks the
            // second write, not the first.
            _status =
                _tpmStorage.WriteValueUsingOIAP(pubInfoEx.NvIndex, 0, pubInfoEx.DataSize, nvData);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_WriteValue was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_WriteValue - Error: " +
                                           Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Read the NV value using OIAP
            byte[] nvValueReadOIAP = _tpmStorage.ReadValueUsingOiap(pubInfoEx.NvIndex,
                                                                    0, pubInfoEx.DataSize);
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_ReadValue was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_ReadValue - Error: " +
                                           Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            if (TpmGeneral.IsEqual(nvValueReadOIAP, nvData))
            {
                _logger.LogMessage("NV data matched");
            }
            else
            {
                _logger.LogMessage("NV data didn't matched", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished NV  Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion NVOnOrdinals

        #region AIKOrdinals
        public static uint AIKBasicFunctionality()
        {
            // Takes identity-key parameters from a 2048-bit storage key returned by GetKey, then
            // creates and loads an identity key. It tries TPM_ActivateIdentity with two blob forms
            // and passes if either form returns TPM_SUCCESS.
            _logger.LogMessage("Starting AIK Basic test");

            TPM_KEY_GEN aik;

            aik = _tpmStorage.GetKey(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE, 2048);
            // A null key from GetKey returns ERROR_CODE without any log line.
            if (aik == null)
            {
                return TpmRoutine.ERROR_CODE;
            }

            TPM_RSA_KEY_PARMS rsaParms = new TPM_RSA_KEY_PARMS();
            // The key's algorithm parameters are stored as packed bytes; Pack.ToObject decodes
            // them into rsaParms so the exponent and key length can be passed to MakeIdentity.
            Pack.ToObject(aik.AlgorithmParms.Parms, rsaParms);

            TPM_KEY_GEN idKey;

            //Create the identity key
            uint returnCode = _tpmReporting.MakeIdentity("Alias", rsaParms.Exponent, rsaParms.KeyLength,
                                         aik.PubKey.Key, 2,
                                         (TPM_AUTHDATA)null, (TPM_PCR_GEN)null, TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (uint)0, true,
                                         out idKey);
            string testDescription = "Simple MakeIdentity";
            // Everywhere in this file, a true result from TpmGeneral.VerifyErrorCode is handled as
            // a mismatch between the returned and expected codes, so true here means MakeIdentity
            // failed.
            if (TpmGeneral.VerifyErrorCode(returnCode, testDescription,TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS)) return TpmRoutine.ERROR_CODE;


            //load the identity key
            uint idHandle = _tpmStorage.LoadKey2UsingOIAP(idKey);
            if (idHandle == 0xffffffff)
            {
                _logger.LogMessage("Can't Load the new Identity Key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            byte[] testBlob = new byte[16];
            // The 16 test bytes come from a new System.Random, not from the helper's Rng.
            new Random().NextBytes(testBlob);

            TPM_SYMMETRIC_KEY key;
            returnCode = _tpmReporting.ActivateIdentity(idHandle, testBlob, TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_SHA, TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_SYM_CTR, out key);
            testDescription = "ActivateIdentity with a TPM_ASYM_CA_CONTENTS";
            // If the TPM_ASYM_CA_CONTENTS form fails, a TPM_EK_BLOB form with the XOR algorithm
            // and PCR info for PCR 0 is tried. Only a failure of both returns ERROR_CODE; when the
            // first form succeeds, the second is never sent.
            if (TpmGeneral.VerifyErrorCode(returnCode, testDescription, TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS))
            {
                returnCode = _tpmReporting.ActivateIdentity(idHandle, testBlob, TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_XOR, TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_SYM_CTR, TpmReporting.GetPcrInfoShort(new TPM_PCR_SELECTION(0, true), 31), out key);
                testDescription = "ActivateIdentity with a TPM_EK_BLOB";
                if (TpmGeneral.VerifyErrorCode(returnCode, testDescription, TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS))
                {
                    return TpmRoutine.ERROR_CODE;
                }
            }

            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion AIKOrdinals

        #region DAAOrdinals

        /// <summary>
        /// Runs a DAA join against an issuer object until the join reports finished, then a sign
        /// session over a verifier nonce until it finishes. Any stage flagged as failed returns
        /// ERROR_CODE, with the next stage number in the log. No TPM return codes are checked
        /// directly here.
        /// </summary>
        public static uint DAABasicFunctionality()
        {
            // Example: An original TPM is sending a DAA join as Intel Verifier the TPM.
            TpmReporting.TPMDAA.Issuer intel = new TpmReporting.TPMDAA.Issuer("IntelBasename");
            TpmReporting.TPMDAA.Verifier ver = new TpmReporting.TPMDAA.Verifier("Intel Verifier Basename");
            TpmReporting.TPMDAA.JoinSession theJoin = new TpmReporting.TPMDAA.JoinSession(intel);
            // The loop ends only on IsFinished or a failure, so PerformNextStage must move toward
            // one of the two for the loop to terminate.
            while (!theJoin.IsFinished)
            {
                theJoin.PerformNextStage();
                if (theJoin.HasFailed)
                {
                    _logger.LogMessage("Failed in DAA Join stage " + theJoin.NextStage, Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }

            // The Verifier is now generating a nonce and some entropy to operate a signature. A verifier can do this with
            // the TPM_DAA_Verifier_Init command as well.
            byte[] verifierNonce, verifierEntropy;
            // The credential produced by the join feeds both the verifier init and the sign
            // session, so the join must complete first.
            ver.Tspi_DAA_Verifier_Init(theJoin.DaaCredential, out verifierNonce, out verifierEntropy);

            // An original TPM is now rendering a signature over the verifier nonce.
            TpmReporting.TPMDAA.SignSession signature = new TpmReporting.TPMDAA.SignSession(intel.Key, theJoin.DaaCredential, verifierEntropy,
                new TPM_DIGEST(), new bool[0], verifierNonce, null, null);
            // The sign session is built from the issuer key, the join credential, the verifier's
            // entropy and nonce, an empty digest, an empty bool array and two nulls, and it is
            // driven stage by stage like the join.
            while (!signature.IsFinished)
            {
                signature.PerformNextStage();
                if (signature.HasFailed)
                {
                    _logger.LogMessage("Failed in DAA Sign stage " + signature.NextStage, Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion DAAOrdinals

        #region PcrOrdinals

        /// <summary>
        /// TPM_Quote, TPM_Quote2 and TPM_PCR_Reset basic functionality
        /// </summary>
        /// <returns></returns>
        public static uint PCRBasicFunctionality()
        {
            // Quotes PCRs with TPM_Quote and TPM_Quote2 using _signingKeyHandle, first creating
            // and loading a default signing key when nothing is loaded under that handle. It then
            // resets PCRs with TPM_PCR_Reset. Signature verification failures are logged but do
            // not fail the test.
            _logger.LogMessage("Starting PCR  Basic Functionality Test");

            // Create and load a signing key if none is loaded
            if (!_tpmStorage.IsTpmKeyLoaded(_signingKeyHandle))
            {
                TPM_KEY12 signingKey = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING);
                _status = _tpmStorage.CreateWrapKey(signingKey);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TPM_CreateWrapKey for Signing Key was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_CreateWrapKey for Signing Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                // The new handle replaces _signingKeyHandle, so later tests that sign use this
                // key.
                _signingKeyHandle = _tpmStorage.LoadKeyUsingOSAP(signingKey);
                if (_signingKeyHandle != 0xffffffff)
                {
                    _logger.LogMessage("TPM_LoadKey2 for Signing Key was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_LoadKey2 for Signing Key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }

            // The PCRs get random values before quoting, so the quoted values differ from run to
            // run.
            _tpmReporting.AssignRandomValuesToPCRs();

            uint pcrResetSelection = 0x00810000;

            // TPM_Quote ==========================================
            TPM_NONCE antiReplay = new TPM_NONCE();
            _tpmReporting.Rng.NextBytes(antiReplay.Nonce);
            byte[] quoteSignature;
            // The verify call below receives the same selection values and nonce; the two calls
            // must stay in step.
            _status = _tpmReporting.Quote(_signingKeyHandle, new TPM_PCR_SELECTION(0xffffff, false), antiReplay, out quoteSignature);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_Quote was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_Quote - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            if (!TpmReporting.VerifyQuote(antiReplay, new TPM_PCR_SELECTION(0xffffff, false), quoteSignature, _signingKeyHandle))
            {
                _logger.LogMessage("Failed to verify the signature", Message.Severity.Error);
            }

            // TPM_Quote2 ==========================================
            TPM_CAP_VERSION_INFO versionInfo;
            // Quote2 also returns version info. That info is packed and passed to the verify call
            // together with the nonce and selection.
            _status = _tpmReporting.Quote2(_signingKeyHandle, new TPM_PCR_SELECTION(0xffffff, true), true, antiReplay, out quoteSignature, out versionInfo);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_Quote2 was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_Quote2 - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            if (!TpmReporting.VerifyQuote2(antiReplay, new TPM_PCR_SELECTION(0xffffff, true), quoteSignature, Pack.ToBuffer(versionInfo), _signingKeyHandle))
            {
                _logger.LogMessage("Failed to verify the signature", Message.Severity.Error);
            }

            // TPM_PCR_Reset ==========================================
            _logger.LogMessage("Sending TPM_PCR_Reset", Message.Severity.Informational);
            // Convert.ToInt32 on a uint throws OverflowException above int.MaxValue; 0x00810000 is
            // 8454144, well inside that range.
            _status = _tpmReporting.PCR_Reset(Convert.ToInt32(pcrResetSelection));
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_PCR_Reset was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_PCR_Reset - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished PCR  Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion PcrOrdinals

        #region OwnerTask

        #region EKOrdinal

        #region EKOrdinalBasicFunctionality
        /// <summary>
        /// Checking the basic functionality of the EK ordinals
        /// </summary>
        /// <returns></returns>
        public static uint EKBasicFunctionality()
        {
            // Passes only with these exact codes: the owner reads of the EK and SRK public keys
            // must succeed; TPM_CreateEndorsementKeyPair and TPM_ReadPubek must be refused with
            // TPM_DISABLED_CMD; TPM_CreateRevocableEK may return TPM_DISABLED_CMD or
            // TPM_BAD_ORDINAL; and TPM_DisablePubekRead must succeed. TPM_SUCCESS from any of the
            // three refused commands fails the test.
            _logger.LogMessage("Starting EK Basic Functionality Test");

            //TPM_OwnerReadPubek
            TPM_PUBKEY pubEK;
            _status = _tpmReporting.OwnerReadPubek(out pubEK);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_OwnerReadPubek was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_OwnerReadPubek - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_OwnerReadInternalPub
            TPM_PUBKEY pubKey;
            _status = _tpmReporting.OwnerReadInternalSRKPub(out pubKey);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_OwnerReadInternalPub was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_OwnerReadInternalPub - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            //TPM_CreateEndorsementKeyPair
            _status = _tpmReporting.CreateEndorsementKeyPair();
            if (_status == (uint)TPM_RETURN_CODE.TPM_DISABLED_CMD)
            {
                _logger.LogMessage("TPM_CreateEndorsementKeyPair was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CreateEndorsementKeyPair - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }


            // TPM_CreateRevocableEK
            _status = _tpmReporting.CreateRevocableEK();
            // TPM_BAD_ORDINAL is accepted as well, so a TPM that does not implement this command
            // still passes.
            if (_status == (uint)TPM_RETURN_CODE.TPM_DISABLED_CMD ||
                _status == (uint)TPM_RETURN_CODE.TPM_BAD_ORDINAL)
            {
                _logger.LogMessage("TPM_CreateRevocableEK was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CreateRevocableEK - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            //TPM_ReadPubEk
            _status = _tpmReporting.ReadPubek();
            if (_status == (uint)TPM_RETURN_CODE.TPM_DISABLED_CMD)
            {
                _logger.LogMessage("TPM_ReadPubEk was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_ReadPubEk - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_DisablePubekRead
            _status = _tpmReporting.DisablePubekRead();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_DisablePubekRead was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_DisablePubekRead - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished EK Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion EKOrdinalBasicFunctionality

        #endregion EKOrdinal

        #region RNGordinals

        #region RNGordinalsBasicFunctionality
        /// <summary>
        /// Function implements all Random ordinals without checking the output
        /// </summary>
        /// <returns></returns>
        public static uint RandomBasicFunctionality()
        {
            _logger.LogMessage("Starting Random Basic Functionality Test");

            // TPM_GetRandom ==========================================
            byte[] outRandom;

            // Rng.Next(1098) yields 0 through 1097, so zero bytes may be requested; the returned
            // bytes are not checked.
            uint bytesRequested = (uint)_tpmSession.Rng.Next(1098);
            _logger.LogMessage(bytesRequested + " bytes are requested using TPM_GetRandom");
            _status = _tpmCrypto.GetRandom(bytesRequested, out outRandom);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_GetRandom was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_GetRandom - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_StirRandom ==========================================

            byte[] dataToStir = new byte[_tpmSession.Rng.Next(256)];
            // The stir buffer length is 0 through 255, from Rng.Next(256); a zero-length stir is
            // sent as it is.
            _logger.LogMessage(dataToStir.Length + " bytes are requested using TPM_StirRandom");
            // Both the length and the stir data are random.
            _tpmSession.Rng.NextBytes(dataToStir);
            _status = _tpmCrypto.StirRandom((uint)dataToStir.Length, dataToStir);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_StirRandom was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_StirRandom - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            _logger.LogMessage("Finished Random Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion RNGordinalsBasicFunctionality

        #endregion RNGordinals

        #region MigrationOrdinals

        #region MigrationOrdinalsBasicFunctionality

        public static uint MigrationBasicFunctionality()
        {
            // Moves a 1024-bit bind key from one storage parent to another: authorize a migration
            // key, create the migration blob, re-encrypt its random part with TPM_MigrateKey
            // toward the destination parent's public key, convert the blob under that parent, then
            // reload the key and prove it with a software bind and a TPM unbind.
            _logger.LogMessage("Starting Migration Basic Functionality Test");

            // Flushing all sessions first leaves free slots for the several OSAP and OIAP sessions
            // this test opens.
            _tpmSession.FlushAllTpmSessions();

            // Four key objects: authenticateKey becomes the destination parent, migrateKey runs
            // TPM_MigrateKey, storageKey is the source parent, and keyToBeMigrated is replaced
            // below by the bind key created under storageKey.
            TPM_KEY12 migrateKey = new TPM_KEY12();
            TPM_KEY storageKey = new TPM_KEY();
            TPM_KEY12 keyToBeMigrated = new TPM_KEY12();
            TPM_KEY12 authenticateKey = new TPM_KEY12();

            _logger.LogMessage("Create and Load 4 keys for migration purpose", Message.Severity.Informational);

            //Create and load the authenticate key
            _status = _tpmStorage.CreateWrapKey(authenticateKey);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Storage Key for migration test created");
            }
            else
            {
                _logger.LogMessage("Failed to create new storage key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // authenticateKey is the destination: its public key receives the re-encrypted random
            // data, and its handle converts the blob and then parents the reloaded key.
            uint keyAuthenticateHandle = _tpmStorage.LoadKey2UsingOSAP(authenticateKey);
            if (keyAuthenticateHandle != 0xffffffff)
            {
                _logger.LogMessage("Storage Key for migration test loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Create and load the migrate key
            migrateKey.KeyUsage = (ushort)(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_MIGRATE);
            _status = _tpmStorage.CreateWrapKey(migrateKey);

            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Migrate Key for migration test created");
            }
            else
            {
                _logger.LogMessage("Failed to create new migrate key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // migrateKey, which has migrate usage, is the key whose public part goes to
            // TPM_AuthorizeMigrationKey and whose handle runs TPM_MigrateKey.
            uint migrateHandle = _tpmStorage.LoadKey2UsingOIAP(migrateKey);
            if (migrateHandle != 0xffffffff)
            {
                _logger.LogMessage("Migrate Key for migration test loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Create and load the key to be migrated
            _status = _tpmStorage.CreateWrapKey(storageKey);

            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Storage Key for migration test created");
            }
            else
            {
                _logger.LogMessage("Failed to create new storage key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // storageKey is loaded with LoadKeyUsingOIAP rather than a LoadKey2 variant. It
            // parents the bind key, and its handle is the source parent for
            // TPM_CreateMigrationBlob.
            uint keyToBeMigratedHandle = _tpmStorage.LoadKeyUsingOIAP(storageKey);
            if (keyToBeMigratedHandle != 0xffffffff)
            {
                _logger.LogMessage("Storage Key for migration test loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }  
            
            //Create a bind key to be encrypted using the migrated key
            keyToBeMigrated = _tpmStorage.CreateBindKey12(keyToBeMigratedHandle, 1024);
            if (keyToBeMigrated != null)
            {
                _logger.LogMessage("Bind Key for migration test created");
            }
            else
            {
                _logger.LogMessage("Failed to create new bind key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // The bind key is loaded under keyToBeMigratedHandle rather than the SRK, matching the
            // parent it was created under.
            uint keyToBeMigratedHandle12 = _tpmStorage.LoadKey2UsingOIAP(keyToBeMigrated, keyToBeMigratedHandle);
            if (keyToBeMigratedHandle12 != 0xffffffff)
            {
                _logger.LogMessage("Bind Key for migration test loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Autorize the migration key with the other keys
            ushort migrationScheme = (ushort)TPM_MIGRATE_SCHEME.TPM_MS_MIGRATE;
            
            TPM_MIGRATIONKEYAUTH migrationKeyAuth;
            // The migration key's public part is built from its algorithm parameters and public
            // key; migrationKeyAuth receives the authorization that TPM_CreateMigrationBlob
            // requires.
            _status =
                _tpmStorage.AuthorizeMigrationKey(migrationScheme,
                                                  new TPM_PUBKEY(migrateKey.AlgorithmParms, migrateKey.PubKey),
                                                  out migrationKeyAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_AuthorizeMigrationKey done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to perform TPM_AuthorizeMigrationKey - Error: " +
                                           Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending TPM_CreateMigrationBlob
            uint OSAPHandle = _tpmSession.CreateOSAPKeyHandle(keyToBeMigratedHandle);

            uint OIAPHandle = _tpmSession.CreateOIAP();
            byte[] encData;
            byte[] random;
            // Uses an OSAP session on the parent and an OIAP session, plus the bind key's
            // migration secret read from the helper's LoadedKeys entry for its handle. It returns
            // the encrypted blob in encData and the random part in random, which TPM_MigrateKey
            // handles next.
            _status = _tpmStorage.CreateMigrationBlob(keyToBeMigratedHandle, migrationScheme, migrationKeyAuth, keyToBeMigrated.EncData, OSAPHandle, OIAPHandle, _tpmStorage.LoadedKeys[keyToBeMigratedHandle12].DataMigrationAuth, out encData, out random);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CreateMigrationBlob done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to perform TPM_CreateMigrationBlob - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending TPM_MigrateKey 
            byte[] outData;
            TPM_PUBKEY pubKey = new TPM_PUBKEY(authenticateKey.AlgorithmParms, authenticateKey.PubKey);

            // migrateHandle runs TPM_MigrateKey; pubKey is the destination parent's public key,
            // and random is the part returned by TPM_CreateMigrationBlob.
            _status = _tpmStorage.MigrateKey(migrateHandle, pubKey, random, out outData);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_MigrateKey done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to perform TPM_MigrateKey - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            byte[] newEncData;
            // outData from TPM_MigrateKey and encData from TPM_CreateMigrationBlob together let
            // the destination parent rebuild the key; newEncData is the key blob wrapped under
            // that parent.
            _status = _tpmStorage.ConvertMigrationBlob(keyAuthenticateHandle, outData, encData, out newEncData);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_ConvertMigrationBlob done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to perform TPM_ConvertMigrationBlob - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // The migrated blob replaces the key's EncData, and EncDataSize must be updated to
            // match its length because the packed key carries both fields.
            keyToBeMigrated.EncData = newEncData;
            keyToBeMigrated.EncDataSize = (uint)newEncData.Length;

            uint keyHandle = _tpmSession.CreateOSAPKeyHandle(keyAuthenticateHandle);
            _logger.LogMessage("Load ReWrapped key", Message.Severity.Informational);
            // The OSAP session was opened on the destination parent just above; both its handle
            // and the parent's handle are passed to LoadKey2.
            uint keyHandle12 = _tpmStorage.LoadKey2(keyToBeMigrated, keyHandle, keyAuthenticateHandle);

            if (keyHandle12 != 0xffffffff)
            {
                _logger.LogMessage("ReWrapped Bind Key loaded");
            }
            else
            {
                _logger.LogMessage("Failed to load the key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Test the ReWrapped key by Bind and Unbind ordinals
            byte[] testBlob = new byte[50];
            _tpmStorage.Rng.NextBytes(testBlob);

            // The bind is done by the helper with the key's public part, and only the unbind goes
            // to the TPM. Matching output shows the reloaded key decrypts what its public part
            // encrypted.
            byte[] boundData = _tpmStorage.Bind(keyToBeMigrated, testBlob);
            byte[] output;

            _status = _tpmStorage.UnBind(keyHandle12, boundData, out output);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_UnBind done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to perform TPM_UnBind - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;

            }
            // A mismatch is logged at Error severity, but the test still returns SUCCESS_CODE.
            if (TpmGeneral.IsEqual(output, testBlob))
            {
                _logger.LogMessage("Unbind worked successfully with rewrapped key");
            }
            else
            {
                 _logger.LogMessage("Unbind didn't work with rewrapped key", Message.Severity.Error);
            }
                    
            //flush all loaded keys
            _logger.LogMessage("Flush all loaded keys for migration test", Message.Severity.Informational);
            // All five key handles loaded or reloaded by this test are flushed here.
            _tpmStorage.FlushKey(migrateHandle);
            _tpmStorage.FlushKey(keyToBeMigratedHandle);
            _tpmStorage.FlushKey(keyToBeMigratedHandle12);
            _tpmStorage.FlushKey(keyAuthenticateHandle);
            _tpmStorage.FlushKey(keyHandle12);

            _logger.LogMessage("Finished Migration Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion MigrationOrdinalsBasicFunctionality

        #region CMK_MigrationOrdinalsBasicFunctionality

        public static uint CMKMigrationBasicFunctionality()
        {
            // Runs a restricted migration of a certified-migratable key: approve a two-entry
            // migration-authority list, create the CMK under a source parent, sign a restrict
            // ticket with an authority signing key, create the blob and migrate it through the
            // migration-authority key, then convert it and load it under the destination parent.
            // Any failed step returns ERROR_CODE, and the handles are flushed only on the success
            // path.
            _logger.LogMessage("Starting CMK Migration Basic Functionality Test");

            //clean environments
            _tpmSession.FlushAllTpmSessions();

            // Migratable key controlled by a migration authority
            TPM_KEY12 cmkKey = new TPM_KEY12();
            // KeyFlags value for the CMK. The object is filled by CMK_CreateKey, and its EncData
            // is replaced twice later during the migration.
            cmkKey.KeyFlags = 0x00000012;

            // Prepare TPM contexts
            TPM_KEY12 keyToBeMigrated = new TPM_KEY12();
            TPM_KEY12 storageKey = new TPM_KEY12();
            TPM_KEY12 migrateKey = new TPM_KEY12();
            TPM_KEY12 migrateAuthKey = new TPM_KEY12();

            // key handles
            uint cmkHandle;
            uint keyToBeMigratedHandle;
            uint storageHandle;
            uint migrateAuthHandle;
            uint authHandle;

            // Types defined by spec
            ushort destinationMigScheme = (ushort)TPM_MIGRATE_SCHEME.TPM_MS_RESTRICT_MIGRATE;
            // Despite its name, sourceKey is later assigned the destination key's public key. It
            // is used as the destination in the ticket and in TPM_MigrateKey.
            TPM_PUBKEY sourceKey = new TPM_PUBKEY();
            TPM_PUBKEY authPubKey = new TPM_PUBKEY();
            TPM_PUBKEY migratePubKey = new TPM_PUBKEY();

            // Create the parent key of the CMK (source key)
            storageKey = _tpmStorage.CreateStorageKey12();
            // CreateStorageKey12 returns the key object and reports its TPM result through
            // _tpmStorage.Status, which is what is checked here.
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Create source key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create source key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            /*
             * Load source key
             */
            storageHandle = _tpmStorage.LoadKey2UsingOIAP(storageKey);
            if (storageHandle != 0xffffffff)
            {
                _logger.LogMessage("Loaded source key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to load source key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Generate a new storage key object as the migration destination
            keyToBeMigrated = _tpmStorage.CreateStorageKey12();
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Create destination key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create destination key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            /* 
             * Prepare TPM context of the migration destination key 
             */ 
            keyToBeMigratedHandle = _tpmStorage.LoadKey2UsingOIAP(keyToBeMigrated);
            if (keyToBeMigratedHandle != 0xffffffff)
            {
                _logger.LogMessage("Loaded destination key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to load destination key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create and load a new migration authority key && migrate key
            migrateKey = _tpmStorage.CreateMigrateKey12(0x40000000, 2048);
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Create ma key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create ma key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // The migration-authority key loaded here supplies migratePubKey and runs
            // TPM_MigrateKey; the signing key loaded next, under authHandle, signs the restrict
            // ticket.
            migrateAuthHandle = _tpmStorage.LoadKey2UsingOSAP(migrateKey);
            if (migrateAuthHandle != 0xffffffff)
            {
                _logger.LogMessage("Loaded ma key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to load ma key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create Migration Authority Signing Key
            migrateAuthKey = _tpmStorage.CreateSigningKey12();
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Create verification key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create verification key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Load Migration authority signing key
            authHandle = _tpmStorage.LoadKey2UsingOSAP(migrateAuthKey);
            if (authHandle != 0xffffffff)
            {
                _logger.LogMessage("Loaded verification key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to load verification key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Get Migration authority migration destination key public key
            migratePubKey = _tpmStorage.GetPubKey(migrateAuthHandle);
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Get Ma Public Key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to get Ma public key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Get destination key's public key
            sourceKey = _tpmStorage.GetPubKey(keyToBeMigratedHandle);
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Get destination Public Key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to get destination public key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Get migration authority signing key public key
            authPubKey = _tpmStorage.GetPubKey(authHandle);
            if (_tpmStorage.Status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Get verification Public Key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to get verification public key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Approve Migration authorities
            TPM_DIGEST hmacDigest = new TPM_DIGEST();
            // Digest chain: each list entry is the SHA-1 of a packed public key (the authority key
            // first, then the signing key), and hmacDigest is the SHA-1 of the whole packed list.
            // CMK_ApproveMA turns that digest into outDigest, and both digests go into
            // CMK_CreateKey.
            TPM_MSA_COMPOSITE msaList = new TPM_MSA_COMPOSITE();
            msaList.MSAlist = 2;
            msaList.MigAuthDigest = new TPM_DIGEST[2];
            msaList.MigAuthDigest[0] = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(migratePubKey)));
            msaList.MigAuthDigest[1] = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(authPubKey)));

            // msaList is hashed here, and the same instance is later passed to CMK_CreateBlob and
            // CMK_ConvertMigration. Editing it in between would make those inputs differ from the
            // approved digest.
            hmacDigest.Digest = TpmCrypto.CreateSHA1(Pack.ToBuffer(msaList));

            TPM_DIGEST outDigest;
            _status = _tpmStorage.CMK_ApproveMA(hmacDigest, out outDigest);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Approve MA done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to Approve MA - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Create migratable keys and load them into TPM
            _status = _tpmStorage.CMK_CreateKey(storageHandle, cmkKey, outDigest, hmacDigest);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Create CMK key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create CMK key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // The CMK is loaded under storageHandle, the parent it was created under, so its
            // public key can be read for the ticket below.
            cmkHandle = _tpmStorage.LoadKey2UsingOIAP(cmkKey, storageHandle);
            if (cmkHandle != 0xffffffff)
            {
                _logger.LogMessage("Loaded CMK key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to load CMK key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //
            // Build the restrictive authorization ticket
            //
            TPM_CMK_AUTH restrictTicket = new TPM_CMK_AUTH();
            // The three ticket digests are SHA-1 hashes of packed public keys: the destination key
            // (sourceKey), the migration authority and the loaded CMK. ticketDigest hashes the
            // packed ticket, and the authority signing key signs that digest.
            restrictTicket.DestinationKeyDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(sourceKey)));
            restrictTicket.MigrationAuthorityDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(migratePubKey)));
            restrictTicket.SourceKeyDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(_tpmStorage.GetPubKey(cmkHandle))));

            TPM_DIGEST ticketDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(restrictTicket)));
            byte[] signature;
            _status = _tpmCrypto.Sign(authHandle, ticketDigest.Digest, out signature);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Signing of restrict ticket done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to Sign restrict ticket - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // CMK_CreateTicket checks the signature against authPubKey and returns outTicket,
            // which CMK_ConvertMigration needs together with the same restrictTicket.
            TPM_DIGEST outTicket;
            _status =
                _tpmStorage.CMK_CreateTicket(authPubKey, ticketDigest, signature, out outTicket);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Create Ticket done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create a ticket - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            TPM_MIGRATIONKEYAUTH migrationAuth;
            // Uses the restricted migration scheme with the migration-authority key as target;
            // migrationAuth is the authorization that CMK_CreateBlob consumes.
            _status =
                _tpmStorage.AuthorizeMigrationKey(destinationMigScheme, migratePubKey, out migrationAuth);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Authorize Migration Key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed Authorize Migration Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Digest of the CMK's public key, read again from the loaded handle, passed as the
            // data to migrate; the two null arguments are passed as given.
            TPM_DIGEST dataToBeMigrated = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(_tpmStorage.GetPubKey(cmkHandle))));
            byte[] data;
            byte[] random;
            _status = _tpmStorage.CMK_CreateBlob(storageHandle, destinationMigScheme, migrationAuth, dataToBeMigrated, msaList, null, null, cmkKey.EncData, out random, out data);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Create blob done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to create blob - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // migrate key
            byte[] keyMigrated;
            // TPM_MigrateKey, run under the migration-authority key, re-encrypts the blob toward
            // the destination key; the result replaces the CMK's EncData before conversion.
            _status =
                _tpmStorage.MigrateKey(migrateAuthHandle, sourceKey, data, out keyMigrated);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Migrate Key done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to migrate key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // convert the new migrated CMK
            cmkKey.EncData = keyMigrated;
            cmkKey.EncDataSize = (uint)keyMigrated.Length;

            byte[] migratedData;
            // Conversion under the destination handle takes the restrict ticket, the TPM's ticket,
            // the updated CMK, the approved list and the random part from CMK_CreateBlob. The
            // returned blob is the CMK wrapped under the destination key.
            _status =
                _tpmStorage.CMK_ConvertMigration(keyToBeMigratedHandle, restrictTicket, outTicket, cmkKey, msaList, random, out migratedData);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Convert migration done successfully");
            }
            else
            {
                _logger.LogMessage("Failed to Convert migration - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // update to new one
            cmkKey.EncData = migratedData;
            cmkKey.EncDataSize = (uint)migratedData.Length;


            //load the migrated key under the destination key
            uint wrapKeyHandle = _tpmStorage.LoadKey2UsingOIAP(cmkKey, keyToBeMigratedHandle);

            if (wrapKeyHandle != 0xffffffff)
            {
                _logger.LogMessage("Load cmk key");
            }
            else
            {
                _logger.LogMessage("Failed to load cmk key" + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //flush all loaded keys
            _logger.LogMessage("Flush all loaded keys for migration test", Message.Severity.Informational);
            _tpmStorage.FlushKey(storageHandle);
            _tpmStorage.FlushKey(keyToBeMigratedHandle);
            _tpmStorage.FlushKey(cmkHandle);
            _tpmStorage.FlushKey(migrateAuthHandle);
            _tpmStorage.FlushKey(authHandle);
            _tpmStorage.FlushKey(wrapKeyHandle);
            _tpmSession.FlushAllTpmSessions();
            _logger.LogMessage("Finished CMK Migration Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion CMK_MigrationOrdinalsBasicFunctionality

        #endregion MigrationOrdinals

        #region StorageFunctionsOrdinals

        #region StorageFunctionsOrdinalsBasicFunctionality
        /// <summary>
        /// /This function will send all the ordinals that are part of the storage functions component
        /// </summary>
        /// <returns></returns>
        public static uint StorageFunctionBasicFunctionality()
        {
            // Makes sure a storage key is loaded at _keyHandle12, then runs seal/unseal with XOR
            // and, if supported, with AES Sealx. It then does bind/unbind with a 512-bit bind key
            // followed by TPM_EvictKey, and bind/unbind with a legacy key marked owner-evict
            // before flushing it. Every round trip compares the recovered bytes with the
            // originals.
            _logger.LogMessage("Starting Storage Function Basic Functionality Test");

            // A key already loaded at _keyHandle with storage usage is reused. Otherwise a new
            // storage key is created, loaded under the SRK and stored in _key12/_keyHandle12,
            // which SessionOrdinals reads later.
            if (_tpmStorage.IsTpmKeyLoaded(_keyHandle) &&
                _key.KeyUsage == (ushort)(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE))
            {
                _keyHandle12 = _keyHandle;
            }
            else
            {
                _logger.LogMessage("Sending TPM_CreateWrappedKey", Message.Severity.Informational);
                _key12 = _tpmStorage.CreateStorageKey12();
                if (_key12 != null)
                {
                    _logger.LogMessage("TPM_CreateWrappedKey was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_CreateWrappedKey - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                _logger.LogMessage("Sending TPM_LoadKey2", Message.Severity.Informational);
                _keyHandle12 = _tpmStorage.LoadKey2UsingOIAP(_key12, (uint)TPM_CONSTANT.TPM_KH_SRK);
                if (_keyHandle12 != 0xffffffff)
                {
                    _logger.LogMessage("TPM_LoadKey2 was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_LoadKey2 - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            
            _logger.LogMessage("Sending TPM_GetPubKey", Message.Severity.Informational);
            TPM_PUBKEY pubKey=null;;

            // A GetPubKey failure in either branch is only logged, and the test continues.
            if(_tpmStorage.IsTpmKeyLoaded(_keyHandle))
            {
                pubKey= _tpmStorage.GetPubKey(_keyHandle);
                if (pubKey!=null)
                {
                    _logger.LogMessage("TPM_GetPubKey was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_GetPubKey - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                }
            }else
            {
                pubKey = _tpmStorage.GetPubKey(_keyHandle12);
                if (pubKey != null)
                {
                    _logger.LogMessage("TPM_GetPubKey was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_GetPubKey - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                }
            }

            #region ConfidentialityOrdinals
            // One random usage secret serves both seal operations and their unseals.
            TPM_AUTHDATA dataUsageAuth = new TPM_AUTHDATA();
            _tpmSession.Rng.NextBytes(dataUsageAuth.AuthData);

            //TPM_Seal
            byte[] inData = new byte[100];
            _tpmSession.Rng.NextBytes(inData);
            // 100 random bytes are sealed under _keyHandle12 with an empty PCR structure; the
            // result is cast to TPM_STORED_DATA for the unseal.
            TPM_STORED_DATA outData12 = (TPM_STORED_DATA)_tpmStorage.SealUsingXor(_keyHandle12, dataUsageAuth, 0, new TPM_PCR_GEN(), (uint)inData.Length, inData);
            if (outData12 != null)
                _logger.LogMessage("TPM_Seal was sent successfully");
            else
            {
                _logger.LogMessage("Failed to send TPM_Seal - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_Unseal
            byte[] dataUnsealed = _tpmStorage.UnSeal(_keyHandle12, outData12, dataUsageAuth.AuthData);
            // UnSeal returns null on failure, so the null check stands in for the TPM result; the
            // secret passed is the same one given to the seal.
            if (dataUnsealed != null)
            {
                _logger.LogMessage("TPM_Unseal was sent successfully");
            }else
            {
                _logger.LogMessage("Failed to send TPM_Unseal - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //compare
            if (TpmGeneral.compareByteArrays(dataUnsealed, inData))
            {
                _logger.LogMessage("Unsealed data matched!");
            }
            else
            {
                _logger.LogMessage("Unsealed data mismatched!", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Sealx is tried only when the TPM reports it as supported. Without it, the AES
            // round trip is skipped and the test continues with binding.
            if (_tpmAdmin.CheckOrdinalSupport(TPM_ORD.Ordinals.TPM_ORD_Sealx))
            {
                // inData is refilled in place, so the comparison below checks the Sealx round
                // trip, not the earlier one.
                _tpmSession.Rng.NextBytes(inData);
                TPM_STORED_DATA12 outData2 = _tpmStorage.SealXUsingAES(_keyHandle12, dataUsageAuth,
                                             Pack.Size(new TPM_PCR_INFO_LONG()), new TPM_PCR_INFO_LONG(), (uint)inData.Length,
                                             inData);
                if (outData2 != null)
                    _logger.LogMessage("TPM_Sealx was sent successfully");
                else
                {
                    _logger.LogMessage("Failed to send TPM_Sealx - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                dataUnsealed = _tpmStorage.UnSeal(_keyHandle12, outData2, dataUsageAuth.AuthData);
                if (dataUnsealed != null)
                {
                    _logger.LogMessage("TPM_Unseal was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_Unseal - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                //compare
                if (TpmGeneral.compareByteArrays(dataUnsealed, inData))
                {
                    _logger.LogMessage("Unsealed data matched!");
                }
                else
                {
                    _logger.LogMessage("Unsealed data mismatched!", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            #endregion ConfidentialityOrdinals

            #region AuthenticationOrdinals
            //TPM_CreateBindKey
            TPM_KEY bindKey = new TPM_KEY();
            bindKey.KeyUsage = (ushort)(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_BIND);
            bindKey.KeyLength = 512;
            _status = _tpmStorage.CreateWrapKey(bindKey);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CreateWrapKey for Bind Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CreateWrapKey for Bind Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_LoadKey2
            uint bindKeyHandle = _tpmStorage.LoadKeyUsingOSAP(bindKey);
            if (bindKeyHandle != 0xffffffff)
            {
                _logger.LogMessage("TPM_LoadKey2 for Bind Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_LoadKey2 for Bind Key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_Bind and TPM_UnBind
            byte[] pubKeyStored;
            // The length passed is 21 minus the packed size of TPM_BOUND_DATA, computed as uint.
            // EmulateBind returns the bound blob, and pubKeyStored receives the bytes the TPM
            // unbind result must equal.
            byte[] boundData = _tpmStorage.EmulateBind(bindKey, (uint)21 - (uint)Pack.Size(new TPM_BOUND_DATA()), out pubKeyStored);
            byte[] dataUnBind;
            _status = _tpmStorage.UnBind(bindKeyHandle, boundData, out dataUnBind);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_UnBind was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_UnBind - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //compare
            if (TpmGeneral.IsEqual(pubKeyStored, dataUnBind))
            {
                _logger.LogMessage("Unbind data matched!");
            }
            else
            {
                _logger.LogMessage("Unbind data mismatched!", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_EvictKey
            _status = _tpmStorage.EvictKey(bindKeyHandle);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_EvictKey was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_EvictKey - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Using Legacy Keys
            TPM_KEY legacyKey = new TPM_KEY();
            // Legacy usage with the PKCS#1 v1.5 SHA-1 signature scheme and the PKCS#1 v1.5
            // encryption scheme; this key is also used for the unbind below.
            legacyKey.KeyUsage = (ushort)(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY);
            legacyKey.AlgorithmParms.SigScheme = (ushort)(TPM_SS._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1);
            legacyKey.AlgorithmParms.EncScheme = (ushort)(TPM_ES._TPM_ENC_SCHEME.TPM_ES_RSAESPKCSv15);
            
            // Legacy Key
            _status = _tpmStorage.CreateWrapKey(legacyKey);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CreateWrapKey for Legacy Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CreateWrapKey for Legacy Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Legacy key loading
            uint legacyKeyHandle = _tpmStorage.LoadKey2UsingOSAP(legacyKey);
            if (legacyKeyHandle != 0xffffffff)
            {
                _logger.LogMessage("TPM_LoadKey2 for Legacy Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_LoadKey2 for Legacy Key - Error: " + Common.ReturnCodeOutput(_tpmStorage.Status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // Set key usage auth type
            _status =
                _tpmStorage.KeyControlOwner(legacyKeyHandle, (uint)TPM_KEY_CONTROL.TPM_KEY_CONTROL_OWNER_EVICT,
                                            (byte)TPM_CONSTANT.TRUE);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_KeyControlOwner for Legacy Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_KeyControlOwner for Legacy Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //TPM_Bind and TPM_UnBind
            boundData = _tpmStorage.EmulateBind(legacyKey, 213, out pubKeyStored);
            // This time 213 bytes are bound to the legacy key, and as before the unbound result
            // must equal pubKeyStored.
            _status = _tpmStorage.UnBind(legacyKeyHandle, boundData, out dataUnBind);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_UnBind with Legacy Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_UnBind with Legacy Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //compare
            if (TpmGeneral.IsEqual(pubKeyStored, dataUnBind))
            {
                _logger.LogMessage("Unbind data matched!");
            }
            else
            {
                _logger.LogMessage("Unbind data mismatched!", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Flush_Specific
            _status = _tpmStorage.FlushKey(legacyKeyHandle, true);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_FlushKey of Legacy Key was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_FlushKey of  Legacy Key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            #endregion AuthenticationOrdinals

            _logger.LogMessage("Finished Storage Function Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion StorageFunctionsOrdinalsBasicFunctionality

        #endregion StorageFunctionsOrdinals

        #region CryptoOrdinals
        /// <summary>
        /// Send all crypto related ordinals using the testing methods in this library
        /// </summary>
        /// <returns></returns>
        public static uint CryptoOrdinals()
        {
            //Send All Random Related ordinals
            _status = RandomBasicFunctionality();
            // Each sub-test's return value is stored in _status and compared with TPM_SUCCESS. The
            // order matters: CertifyAndSignKeyBasicFunctionality loads _signingKeyHandle and sets
            // ContinueSession, and TicksBasicFunctionality then signs with that key and clears the
            // flag.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Random ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Random ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending SHA1 Related Ordinals
            _status = SHA1BasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("SHA1 ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send SHA1 ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }


            //Sending Monotonic Counter related ordinals
            _status = CounterBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Monotonic Counter ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Monotonic Counter ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending Certify and sign
            _status = CertifyAndSignKeyBasicFunctionality();
            // CertifyAndSignKeyBasicFunctionality runs here and again inside
            // TransportBasicFunctionality during SessionOrdinals, each time loading a new signing
            // key into _signingKeyHandle.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_CertifyKey, TPM_CertifyKey2 and TPM_Sign were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_CertifyKey, TPM_CertifyKey2 and TPM_Sign", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending Ticks
            _status = TicksBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Ticks Ordinals was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Ticks Ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion CryptoOrdinals

        #region StorageOrdinals
        /// <summary>
        /// Send All Storage Related ordinals without checking
        /// </summary>
        /// <returns></returns>
        public static uint StorageOrdinals()
        {
            //Sending Migration Ordinals
            _status = MigrationBasicFunctionality();
            // Runs migration, CMK migration, storage functions, DIR and NV in that order.
            // StorageFunctionBasicFunctionality must run before SessionOrdinals because it
            // prepares _key12/_keyHandle12.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Migration Ordinals was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Migration Ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending CMK Migration Ordinals
            _status = CMKMigrationBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("CMK Migration Ordinals was sent successfully");
            }
            else
            {
                _logger.LogMessage("CMK Failed to send Migration Ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending Storage Functions
            _status = StorageFunctionBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Storage Functions Ordinals was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Storage Functions Ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Send All DIR Releated ordinals
            _status = DIRBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("DIR ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send DIR ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Send All NV Releated ordinals
            _status = NVBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("NV ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send NV ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            return TpmRoutine.SUCCESS_CODE;
        }

        #endregion StorageOrdinals

        #region AdminOrdinals

        /// <summary>
        /// Send All Administartion related ordinals in control order
        /// </summary>
        /// <returns></returns>
        public static uint AdminOrdinals()
        {
            //Send All Capability related Ordinals
            _status = CapabilityBasicFunctionality();
            // CapabilityBasicFunctionality can leave the permanent Disable flag set; the opt-in
            // test that follows, when it runs, begins with TPMEnable.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Capability Ordinals was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Capability Ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Send Physical Enable Ordinal - we can't send TPM_PhysicalDisable before this one.
            //Also this ordinal can't be sent over the transport encryption session
            _tpmAdmin.GetTPM_STCLEAR_FLAGS(out _stFlags);
            // The TSC and opt-in tests run when the hardware physical-presence enable state is
            // reported true or the STCLEAR PhysicalPresenceLock is 0. Otherwise both are skipped
            // with a yellow message and the run continues.
            if (_tpmAdmin.GetPhysicalPresenceHWEnableState || _stFlags.PhysicalPresenceLock == 0)
            {
                _status = TscBasicFunctionality();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TSC Ordinals was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TSC Ordinals", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                _status = OptinBasicFunctionality();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Opt-in Ordinals was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send Opt-in Ordinals", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }
            else
            {
                _logger.LogColoredMessage("Optin and TSC ordinals were not runned because Physical Presence was locked by the BIOS", Logger.MessageColor.Yellow);

            }
            // The self tests and the ownership test run whether or not physical presence was
            // available.
            _status = TestingBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Testing Ordinals was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Testing Ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }


            // OwnershipBasicFunctionality also applies the DisableOwnerClear and DisableForceClear
            // switches.
            _status = OwnershipBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Ownership Ordinals was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Ownership Ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            // TPM_ResetLockValue
            _logger.LogMessage("Sending TPM_ResetLockValue", Message.Severity.Informational);
            // Resets the dictionary-attack lock after the ownership test; a failure here fails the
            // whole admin group.
            _status = _tpmAdmin.ResetLockValue();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_ResetLockValue was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_ResetLockValue - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion AdminOrdinals

        #region ReportingOrdinals

        /// <summary>
        /// Send All reporting and attestation releated ordinals
        /// </summary>
        /// <returns></returns>
        public static uint ReportingOrdinals()
        {
            //Sending PCR ordinals
            _status = PCRBasicFunctionality();
            // The PCR test runs first and creates a signing key if the crypto group left none
            // loaded; the EK test ends by disabling public EK reads.
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("PCR ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send PCR ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Ordinals Related to EK
            _status = EKBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("EK ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send EK ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _status = AIKBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("AIK ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send AIK ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion ReportingOrdinals

        #region SessionOrdinals
        /// <summary>
        /// Used to test all the sessions related ordinals without checking
        /// Ordinals tested: TPM_FlushSpecific, TPM_OIAP, TPM_OSAP. TPM_Terminate_Handle, TPM_ChangeAuth
        /// </summary>
        /// <returns></returns>
        public static uint SessionOrdinals()
        {
            // Sends the basic session ordinals and changes a key's usage secret, then sends
            // TPM_Reset if the TPM supports it. Outside transport mode it changes the owner and
            // SRK secrets and runs the transport test. It finishes with the context,
            // ChangeAuthAsym and delegation tests, and relies on StorageFunctionBasicFunctionality
            // having set _key12/_keyHandle12.
            _logger.LogMessage("Starting Session Basic Functionality Test");
            // TPM_OIAP ==========================================
            //Send TPM_OIAP and on success we will hack the values in the session variables
            _logger.LogMessage("Sending TPM_OIAP", Message.Severity.Informational);
            uint authHandle;
            TPM_NONCE outNonceEven = new TPM_NONCE();
            // The OIAP handle is flushed at once with TPM_FlushSpecific, and authHandle is then
            // reused for the OSAP session.
            _status = _tpmSession.OIAP(out authHandle, out outNonceEven);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_OIAP was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_OIAP - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_FlushSpecific ==========================================
            _logger.LogMessage("Sending TPM_FlushSpecific", Message.Severity.Informational);
            _status = _tpmSession.FlushSession(authHandle);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_FlushSpecific was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_FlushSpecific - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_OSAP ==========================================
            _logger.LogMessage("Sending TPM_OSAP", Message.Severity.Informational);

            TPM_NONCE nonceOddOSAP = new TPM_NONCE();
            
            //TPM_ET_OWNER as entity to be authorized
            _status = _tpmSession.OSAP(2, 0, _tpmConfig.ConfAdmin.OwnerAuthData, out authHandle, out outNonceEven, out nonceOddOSAP);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_OSAP was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_OSAP - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Terminate_Handle ==========================================
            _logger.LogMessage("Sending TPM_Terminate_Handle", Message.Severity.Informational);

            // This closes the OSAP session through TPM_Terminate_Handle, while the OIAP session
            // above went through TPM_FlushSpecific.
            _status = _tpmSession.TerminateSession(authHandle);
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM_Terminate_Handle was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send TPM_Terminate_Handle - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_ChangeAuth ==========================================
            _logger.LogMessage("Sending  TPM_ChangeAuth", Message.Severity.Informational);

            // newAuth is passed by ref. When _keyHandle differs from _keyHandle12, it starts null
            // and the change targets _key12. Otherwise it starts as the key's current usage
            // secret, so _key is given the same secret again. In both cases the current secret is
            // read from LoadedKeys, which must hold an entry for that handle.
            byte[] newAuth = null;

            // TPM 1.2 takes a TPM 1.2 key, 1.1 key can change to 1.2 only using TPM_ChangeAuthAsym
            if (_keyHandle != _keyHandle12)
            {
                _status = _tpmSession.ChangeKeyAuthData(_key12, _tpmStorage.LoadedKeys[_keyHandle12].DataUsageAuth, (uint)TPM_CONSTANT.TPM_KH_SRK, (ushort)TPM_PROTOCOL_ID._TPM_PROTOCOL_ID.TPM_PID_ADCP, 0, _tpmConfig.ConfAdmin.SrkAuthData,ref newAuth);
            }
            else
            {
                newAuth = _tpmStorage.LoadedKeys[_keyHandle].DataUsageAuth;
                _status = _tpmSession.ChangeKeyAuthData(_key, _tpmStorage.LoadedKeys[_keyHandle].DataUsageAuth,(uint)TPM_CONSTANT.TPM_KH_SRK, (ushort)TPM_PROTOCOL_ID._TPM_PROTOCOL_ID.TPM_PID_ADCP, 0, _tpmConfig.ConfAdmin.SrkAuthData,ref newAuth);
            }
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage(" TPM_ChangeAuth was sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send  TPM_ChangeAuth" + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            // TPM_Reset ==========================================
            if (_tpmAdmin.CheckOrdinalSupport(TPM_ORD.Ordinals.TPM_ORD_Reset))
            {
                _status = _tpmSession.Reset();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("TPM_Reset was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send TPM_Reset - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }

            if (!_sendOrdinalsOverTransport)
            {
                // TPM_ChangeauthOwner on OwnerAuthorizationData 
                byte[] encOwnerAuhtData = _tpmConfig.ConfAdmin.OwnerAuthData;
                // The configured owner secret is passed by ref through a local variable, so
                // anything the helper assigns lands in that variable, not in the configuration
                // property. The SRK call below works the same way.
                _status = _tpmSession.ChangeOwnerAuthData(ref encOwnerAuhtData);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage(" TPM_ChangeAuthOwner (for Owner) was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send  TPM_ChangeAuthOwner (for Owner) - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }

                // TPM_ChangeauthOwner on SrkAuthorizationData 
                byte[] encSrkAuhtData = _tpmConfig.ConfAdmin.SrkAuthData;
                _status = _tpmSession.ChangeSrkAuthData(ref encSrkAuhtData);
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage(" TPM_ChangeAuthOwner (for SRK) was sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send  TPM_ChangeAuthOwner (for SRK) - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }


                // The transport test runs only outside transport mode, and only after the owner
                // and SRK secrets have been changed.
                _status = TransportBasicFunctionality();
                if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Transport ordinals were sent successfully");
                }
                else
                {
                    _logger.LogMessage("Failed to send Transport ordinals", Message.Severity.Error);
                    return TpmRoutine.ERROR_CODE;
                }
            }


            // Test Context Ordinals
            _status = ContextBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Context ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Context ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //ChangeAuthAsym
            _status = ChangeAuthAsymBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("ChangeAuthAsym ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send ChangeAuthAsym ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            //Sending Delegates ordinals
            _status = DelegationBasicFunctionality();
            if (_status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Delegation ordinals were sent successfully");
            }
            else
            {
                _logger.LogMessage("Failed to send Delegation ordinals", Message.Severity.Error);
                return TpmRoutine.ERROR_CODE;
            }

            _logger.LogMessage("Finished Session Basic Functionality Test");
            return TpmRoutine.SUCCESS_CODE;
        }
        #endregion SessionOrdinals
        #endregion OwnerTask

        #region FunctionalityUnderLoad
        /// <summary>
        /// Example of the params switch: with no argument, resources are flushed at the start and
        /// ownership is still cleared and taken again at the end. With true, the TPM is
        /// force-cleared and put in S1 at the start and cleared at the end. With false, resources
        /// are flushed at the start and ownership is left alone at the end.
        /// </summary>
        public static void VerifyFunctionalityUnderMaxLoad(params bool[] clearTPM)
        {
            // clear TPM
            if (clearTPM.Length != 0 && clearTPM[0])
            {
                // A failed ForceClear or S1 transition ends the method at once, with only a
                // warning.
                if (_tpmAdmin.ForceClear() != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to FroceClear TPM !", Message.Severity.Warning);
                    return;
                }
                if (_tpmAdmin.SetToS1() != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to Enter S1 !", Message.Severity.Warning);
                    return;
                }
                
            }
            else
            {
                // Without clearing, the run starts from FlushAllResources, which
                // FillTPMWithMaxData calls again before it fills.
                FlushAllResources();
            }

            // Check that all resources were released
            if (_tpmAdmin.GetLoadedCounters.Loaded != 0 ||
                _tpmAdmin.GetLoadedContext.Loaded != 0 ||
                _tpmAdmin.GetLoadedKeys.Loaded != 0 ||
                _tpmAdmin.GetLoadedSessions.Loaded != 0 ||
                _tpmAdmin.GetLoadedTransports.Loaded != 0)
            {
                // Leftover counters, contexts, keys, sessions or transports only produce a
                // warning; the fill that follows goes ahead anyway.
                _logger.LogMessage("Not all resources are released", Message.Severity.Warning);
            }

            // Fill the TPM with Maximum data
            FillTPMWithMaxData();

            // First flush the latest sessions so they will not take any space out of the tpm NV
            _tpmSession.FlushSession(_tpmSession.LatestOsapSessionHandle);
            _tpmSession.FlushSession(_tpmSession.LatestOiapSessionHandle);


            // 1 --  send random ordinal multiple times
            uint status;
            byte[] random;
            // Ten 500-byte GetRandom calls against the full TPM; a failure is logged and the loop
            // goes on.
            for (int i = 0; i < 10; i++)
            {
                status = _tpmCrypto.GetRandom(500, out random);
                if (status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("GetRandom: Invalid error code returned", Message.Severity.Error);
                }
            }

            // 1 -- perform authorization ordinals under load
            if (_tpmAdmin.ResetLockValue() != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("ResetLockValue: Invalid error code returned", Message.Severity.Error);
            }

            // Set flag to be in Dictionary Attack to submit wrong authentications
            bool curr = TpmGeneral.DAMode;
            TpmGeneral.DAMode = true;

            // send TPM_GetCapbilitiyOwner which require authorization until TPM is under attack        
            uint newOsapOwner;
            byte[] osapOwner = new byte[20];
            TPM_PERMANENT_FLAGS flag;
            TPM_STCLEAR_FLAGS flag2;

            // Sends exactly ThresholdCount owner-authorized capability requests, each over an OSAP
            // session built from a freshly allocated 20-byte buffer instead of the configured
            // owner secret, and each expected to return TPM_AUTHFAIL. The next, properly
            // authorized request must then get TPM_DEFEND_LOCK_RUNNING. Example: a threshold of 10
            // means ten failing attempts before the lock check.
            TPM_DA_INFO daTable = _tpmAdmin.GetDAInfo;
            for (int i = 0; i < daTable.ThresholdCount; i++)
            {
                newOsapOwner = _tpmSession.CreateOSAPOwner(osapOwner);
                status = _tpmAdmin.GetCapabilityOwner(out flag, out flag2, newOsapOwner);
                if ((uint)TPM_RETURN_CODE.TPM_AUTHFAIL != status)
                {
                    _logger.LogMessage("GetCapabilityOwner: Invalid error code returned : " + Common.ReturnCodeOutput(status), Message.Severity.Error);
                }
            }
            // Now the TPM shold be under Attack
            newOsapOwner = _tpmSession.CreateOSAPOwner();
            if ((uint)TPM_RETURN_CODE.TPM_DEFEND_LOCK_RUNNING != _tpmAdmin.GetCapabilityOwner(out flag, out flag2, newOsapOwner))
            {
                _logger.LogMessage("GetCapabilityOwner: Invalid error code returned - DA is not locked", Message.Severity.Error);
            }

            // Reset the lock because after the test the TPM might be locked
            if (_tpmAdmin.ResetLockValue() != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("ResetLockValue: Invalid error code returned", Message.Severity.Error);
            }
            // Unlock the DAMode
            TpmGeneral.DAMode = curr;

            // 2 - TPM_SHA1Update with maximum buffer
            // TPM_SHA1Start to get value of MAX_HASH_DATA without reporting an Error
            uint maxHashData;
            // SHA1Start reports maxHashData, and the buffer below is sized to exactly that, so
            // every update sends a block of that size.
            _tpmCrypto.SHA1Start(out maxHashData);

            //TPM_SHA1Update x times
            byte[] maxData = new byte[maxHashData];
            System.Random rand = new Random();
            for (int i = 0; i < 10; i++)
            {
                // fill the data in random
                rand.NextBytes(maxData);
                if (_tpmCrypto.SHA1Update(maxData) != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("SHA1Update: Invalid error code returned", Message.Severity.Error);
                }
            }

            // 3 - TPM_SHA1CompleteExtend with Maximum DATA
            TPM_DIGEST hash, output;
            // The last random block is also the final data for TPM_SHA1CompleteExtend, with 0x1 as
            // its second argument; the outputs are not checked.
            _tpmCrypto.SHA1CompleteExtend(maxData, 0x1, out hash, out output);

            // 4 - run a partial BAT
            _logger.LogMessage("Running Partial BAT", Message.Severity.Informational);
            // The results of this partial BAT are ignored; the tests only have to run while the
            // TPM is full. TPM_SaveState must then succeed, or the method returns without the
            // clearing step.
            RandomBasicFunctionality();
            DIRBasicFunctionality();
            TscBasicFunctionality();
            TestingBasicFunctionality();
            
            // Save the state of the TPM
            if (_tpmAdmin.SaveState() != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Failed to save the current state",Message.Severity.Error);
                return;
            }

            // clear and then take ownership
            if (clearTPM.Length == 0 || (clearTPM.Length > 0 && clearTPM[0]))
            {
                // Runs when no argument was given or the first one is true: owner clear, re-enable
                // with physical presence, then take ownership again. The enable result is not
                // checked, and a TakeOwnership failure is only logged.
                if (_tpmAdmin.OwnerClear() != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to owner clear", Message.Severity.Error);
                    return;
                }

                _tpmAdmin.TPMEnableUsingSetCapabilityWithPhysPres();

                if (_tpmAdmin.TPMTakeOwnership() != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to TakeOwnership", Message.Severity.Error);
                }

            }
        }

        /// <summary>
        /// Fills each TPM resource to the capacity the TPM reports: monotonic counters, key slots,
        /// 12 KiB of NV space, saved contexts, family and delegation rows, auth sessions and
        /// transport sessions, and checks for some of them that nothing is left free. Errors are
        /// logged; the fatal ones return early and leave the TPM partly filled.
        /// </summary>
        public static void FillTPMWithMaxData()
        {
            FlushAllResources();

            // Create all counters
            uint counterHandle = 0x1; // dummy parameters
            TPM_COUNTER_VALUE counterValue;
            uint status;
            // One counter is created per free slot, with a sleep of _ctrSleepTime between
            // creations; afterwards GetAvailableCounters must read 0.
            uint availableCounters = _tpmAdmin.GetAvailableCounters;
            //Monoton Counters
            for (int i = 0; i < availableCounters; i++)
            {
                _status = _tpmCrypto.CreateCounter(out counterHandle,out counterValue);
                if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to create counter ,"+Common.ReturnCodeOutput(_status), Message.Severity.Error);
                }
                System.Threading.Thread.Sleep(_ctrSleepTime);
            }
            // Check available space
            if (_tpmAdmin.GetAvailableCounters != 0)
            {
                _logger.LogMessage("Number of available counters is not 0 , " +
                    " it is : " + _tpmAdmin.GetAvailableCounters, Message.Severity.Error);
            }
            // Keys
            uint createdKeyHandle=0xffffffff;

            // TPM_KEY12
            TPM_KEY12 bindKey = new TPM_KEY12();

            bindKey.KeyUsage = (ushort)(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_BIND);
            bindKey.KeyFlags = 0;
           
            // A single bind key blob is created once and then loaded repeatedly, so every free key
            // slot holds a copy of the same key.
            _status = _tpmStorage.CreateWrapKey(bindKey);
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("Failed to create a bind key", Message.Severity.Error);
                return;
            }

            //Create all keys
            uint availableKeys = _tpmAdmin.GetAvailableKeys;
            for (int i = 0; i < availableKeys; i++)
            {
                // Each load uses a fresh OIAP session and the SRK_AUTHDATA constant for the SRK
                // parent.
                _status = _tpmStorage.LoadKey2(TPM_CONSTANT.TPM_KH_SRK, bindKey, _tpmSession.CreateOIAP(), TPM_CONSTANT.SRK_AUTHDATA, out createdKeyHandle);
                if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    _logger.LogMessage("Failed to load bind key", Message.Severity.Error);
                    return;
                }
            }
            // Any key slot still free after the loop ends the fill with an error, before the NV
            // step.
            if (_tpmAdmin.GetAvailableKeys != 0)
            {
                _logger.LogMessage("Number of available keys is not 0 , it is : " + _tpmAdmin.GetAvailableKeys, Message.Severity.Error);
                return;
            }

            //NV Space
            Dictionary<uint, byte[]> indexAndData = new Dictionary<uint, byte[]>();
            TPM_NV_DATA_PUBLIC nvPubInfoEx = new TPM_NV_DATA_PUBLIC();
            Random rnd = new Random();

            // dataSize is the NV budget still to fill (12 × 1024 = 12288 bytes). filledSize counts
            // down from 48 and also numbers the spaces in the log as 48 − filledSize.
            uint dataSize = 12 * 1024;
            uint filledSize = 48;
            int offset;
            int defaultNVMSize;
            uint indexAdd;
            byte[] des;

            //while unfilled space is bigger that 0
            while (dataSize > 0)
            {
                filledSize--;
                offset = (int)filledSize;
                // First iteration: filledSize becomes 47, so offset is 47 and defaultNVMSize is 47
                // × 512 = 24064. The lower bound is max(1, 12288 − 24064) = 1 and the upper is
                // min(513, 12288 − 47 + 1) = 513; Random.Next excludes the upper bound, so the
                // size is 1 to 512 bytes. Each size is at most dataSize − offset, and the lower
                // bound rises once dataSize exceeds filledSize × 512.
                defaultNVMSize = (int)filledSize * 512;
                nvPubInfoEx.Permission.Attributes = 0x00020002;

                // Random size in order to have a total space of 12k
                nvPubInfoEx.DataSize = (uint)rnd.Next(Math.Max(1, (int)dataSize - defaultNVMSize), Math.Min(0x200 + 1, ((int)(dataSize - offset)) + 1));
                indexAdd = (uint)rnd.Next(2, int.MaxValue);
                // Random.Next returns a non-negative int, so bit 31 is already clear. After both
                // masks only bits 30, 29, 15 and 13–0 can stay set: the first mask clears bit 28,
                // the second clears bits 27–16 and 14. Example: 0x7FFFFFFE becomes 0x6000BFFE.
                indexAdd &= 0xefffffff;

                indexAdd &= 0xf000BFFF;
                nvPubInfoEx.NvIndex = indexAdd;
                // The space is defined with an empty TPM_AUTHDATA, and a mismatch ends the whole
                // fill. After a successful write, the space is read back and compared with a
                // freshly allocated buffer of the same length, which is what was written; write
                // and read errors are only reported through VerifyErrorCode.
                if (TpmGeneral.VerifyErrorCode(_tpmStorage.DefineSpace(nvPubInfoEx, new TPM_AUTHDATA(), true, true), TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS, "Defining space #" + (48 - filledSize)))
                {
                    _logger.LogMessage("Failed to fill NV Space", Message.Severity.Error);
                    return;
                }
                else if (!TpmGeneral.VerifyErrorCode(_tpmStorage.WriteValue(nvPubInfoEx.NvIndex, 0, nvPubInfoEx.DataSize, new byte[nvPubInfoEx.DataSize], true, true), TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS, "Write value"))
                {
                    // read it - can't compare it, because we are not saving it, which is not a part of the test
                    des = _tpmStorage.ReadValue(nvPubInfoEx.NvIndex, 0, nvPubInfoEx.DataSize, true, true);
                    if (!TpmGeneral.VerifyErrorCode(_tpmStorage.Status, TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS, "read Data") && !TpmGeneral.IsEqual(des, new byte[nvPubInfoEx.DataSize]))
                    {
                        _logger.LogMessage("The read data in not equal to the write data", Message.Severity.Error);
                    }
                }
                // The budget shrinks by the size just chosen whether or not the write succeeded,
                // and indexAndData records each index with a buffer of that size.
                dataSize -= nvPubInfoEx.DataSize;
                indexAndData[nvPubInfoEx.NvIndex] = new byte[nvPubInfoEx.DataSize];
                
            }

            // TPM_NVDefineSpace with too big value shouldn't be allowed
            nvPubInfoEx.NvIndex = 0x0000F004;
            // One more byte at a fixed index, after the budget is used up, must be refused with
            // TPM_NOSPACE. Any other code ends the method before contexts, families, sessions and
            // transports are filled.
            nvPubInfoEx.DataSize = 1;

            // TPM return NOSPACE when defineSpace is sent without checking permission 
            if (TpmGeneral.VerifyErrorCode(_tpmStorage.DefineSpace(nvPubInfoEx, 
                new TPM_AUTHDATA(), true, true), 
                TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_NOSPACE, 
                "Checking for available space when no space should be available"))
            {
                return;
            }


            //Contexts
            TPM_CONTEXT_BLOB outContextBlob;
            uint outContextCount;
            uint retOiapHandle;

            // For each free context slot, an OIAP session is opened and saved with TPM_SaveContext
            // as an auth resource. After a successful save the session is expected to be closed,
            // and one still open is logged as an error.
            uint availableContexts = _tpmAdmin.GetAvailabeContext;
            for (int i = 0; i < availableContexts; i++)
            {
                #region 1. create ctx
                retOiapHandle = _tpmSession.CreateOIAP();
                if (!_tpmSession.IsTpmSessionOpen(retOiapHandle))
                {
                    _logger.LogMessage("The Created OIAP session isn't open", Message.Severity.Error);
                }
                #endregion

                #region 2. save ctx
                _logger.LogMessage("Try to save the created OIAP session using TPM_SaveContext", Message.Severity.Informational);

                status = _tpmSession.SaveContext((uint)TPM_RESOURCE_TYPE._TPM_RESOURCE_TYPE.TPM_RT_AUTH, retOiapHandle, out outContextBlob, out outContextCount);
                if (!TpmGeneral.VerifyErrorCode(status, TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS, "Save OIAP session using TPM_SaveContext"))
                {
                    if (_tpmSession.IsTpmSessionOpen(retOiapHandle))
                    {
                        _logger.LogMessage("The saved OIAP session is still open", Message.Severity.Error);
                    }
                }
                #endregion
            }

 
            //Owner Delegation and Family table Max
            uint outfamilyID, outVerification;
            int i0;
            TPM_DELEGATE_OWNER_BLOB owBlob;
            // The loop starts at 1, so one row fewer than MaxFamilyRows is created: 8 reported
            // rows give 7 families. The reserved family is then enabled and used for every owner
            // delegation below.
            uint availableFamilyTableRows = _tpmCapability.MaxFamilyRows;

            //Create Families
            for (i0 = 1; i0 < availableFamilyTableRows; i0++)
            {
                uint ownerAuthHandle = _tpmSession.CreateOSAPOwner();
                status = _tpmSession.Delegate_Manage_CreateFamily(out outfamilyID, ownerAuthHandle);
                TpmGeneral.VerifyErrorCode(status, "Create Delegate Family", TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS);
            }

            uint ownerAuthHandle2 = _tpmSession.CreateOSAPOwner();
            status = _tpmSession.Delegate_Manage_EnableFamily(_tpmSession.ReservedFamilyID, true, ownerAuthHandle2);
            TpmGeneral.VerifyErrorCode(status, "Enabled the reserved Family", TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS);

            // One owner delegation per delegation row: each blob is created in the reserved family
            // and loaded into row i1 with its own owner OSAP session. Results are reported through
            // VerifyErrorCode but never stop the loop.
            uint availableDelegateTableRows = _tpmCapability.MaxDelegateRows;
            uint i1;

            //Test working functionality
            for (i1 = 0; i1 < availableDelegateTableRows; i1++)
            {
                // Try to create the owner delegation
                uint ownerAuthHandle = _tpmSession.CreateOSAPOwner();
                status = _tpmSession.Delegate_CreateOwnerDelegation(_tpmSession.ReservedFamilyID, out outVerification, out owBlob);

                TpmGeneral.VerifyErrorCode(status, "Create Owner Delegation", TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS);

                // Try to load the owner delegation 
                uint ownerAuthHandle1 = _tpmSession.CreateOSAPOwner();
                status = _tpmSession.Delegate_LoadOwnerDelegation(i1, owBlob, ownerAuthHandle1);
                TpmGeneral.VerifyErrorCode(status, "Load Owner Delegation", TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS);

            }

            // Loaded auth sessions
            uint mySeesion;
            // Free auth sessions are split between an OIAP batch and an owner OSAP batch, with
            // OSAP taking the extra session when the count is odd. Example: 8 gives 4 and 4; 7
            // gives 3 OIAP and 4 OSAP. CreateXOSAPOwner runs second in both branches.
            uint availableAuthSessions = _tpmAdmin.GetAvailableAuthSessions;
            if (
                    (availableAuthSessions % 2)
                     == 0
                )
            {
                //First create and save the session (with TPM_SaveContext) , then close it. 
                //IT will be saved using the allocated virtual memory for saved contexts
                _tpmSession.CreateXOIAP((int)(availableAuthSessions / 2));

                //Has to be always last because it will raise an exception when the list 
                // will be full
                _tpmSession.CreateXOSAPOwner((int)(availableAuthSessions / 2));

            }
            else
            {

                //First create and save the session (with TPM_SaveContext) , then close it. 
                //IT will be saved using the allocated virtual memory for saved contexts
                _tpmSession.CreateXOIAP((int)((availableAuthSessions - 1) / 2));

                //Has to be always last because it will raise an exception when the list 
                // will be full
                _tpmSession.CreateXOSAPOwner((int)((availableAuthSessions + 1) / 2));

            }



            //Establish Transport
            TPM_CURRENT_TICKS transportTicks;
            uint transHandle;
            // One transport is opened per free transport slot, and the first failure ends the
            // method.
            uint availableTransportSessions = _tpmAdmin.GetAvailableTransportSessions;
            int i9;
            for (i9 = 0; i9 < availableTransportSessions; i9++)
            {

                if (TpmGeneral.VerifyErrorCode(_tpmSession.EstablishTransport(out transHandle, out mySeesion, out transportTicks),
                                   TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS,
                                   "Establishing Transport " + (i9 + 1)))
                {
                    _logger.LogMessage("Failed Establish Transport", Message.Severity.Error);
                    return;
                }
            }
        }

        // This function executes these steps
        //------------------
        // 1. Flush contexts, sessions and transports
        // 2. Flush delegation families when the TPM is in the given sleep state
        // 3. Flush keys
        // 4. Flush DAA sessions
        // 5. Clear the NV space
        public static void FlushAllResources()
        {
            // Both load methods call this before they start, so each fill begins from a flushed
            // TPM. ClearAllNvSpace at the end is what lets FillTPMWithMaxData use its full 12 KiB
            // NV budget.
            _tpmSession.FlushAllTpmContexts();
            _tpmSession.FlushAllTpmSessions();
            _tpmSession.FlushAllTpmTransports();

            if (_tpmAdmin.IsTpmInSx(1, true))

            {
                _tpmSession.FlushAllTpmFamilies(true);
            }
            //Flush All Tpm Keys we will not flush the Srk since this is a TPM 1.2 key
            _tpmStorage.FlushAllTpmKeys(true);

            _tpmReporting.DAA.FlushDAASessions();
            _tpmStorage.ClearAllNvSpace();
        }

        #endregion FunctionalityUnderLoad

    }
}
