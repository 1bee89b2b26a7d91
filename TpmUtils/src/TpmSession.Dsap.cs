/*
 * Opens and tracks delegate-specific authorization (DSAP) sessions on the TPM, and clears its
 * delegation families. DSAP sends the request and checks that the TPM's count of available
 * sessions dropped by one. It then derives the session secret as an HMAC-SHA1 over the even and
 * odd DSAP nonces, keyed with delegation auth data looked up by blob or row index, and records the
 * session in the session store and the active lists. The CreateDSAP overloads make a random odd
 * nonce, serialize the delegated entity and call DSAP. CreateDSAPOwner and CreateDSAPKeyHandle
 * first create a fresh delegation and then open a session on its blob.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TpmOrdinals;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using Utils;
using System.Collections.Generic;
using TpmUtils.WSession;
using System.IO;

namespace TpmUtils
{
    public partial class TpmSession : TpmUtils
    {
        /// <summary>
        /// Creates a new DSAP session (see TPM spec for params details)
        /// </summary>
        public uint DSAP(ushort entityType, uint keyHandle, TPM_NONCE nonceOddDSAP, uint entityValueSize, byte[] entityValue, out uint authHandle, out TPM_NONCE nonceEven, out TPM_NONCE nonceEvenDSAP, params ushort[] adipEncryptionScheme)
        {
            ushort encScheme;

            // Only the first element of adipEncryptionScheme is read, and only when the capability
            // reports AES OSAP support. Otherwise encScheme is 0 and the entity type is sent
            // unchanged.
            if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                encScheme = 0;
            }
            else
            {
                encScheme = adipEncryptionScheme[0];
            }

            // Preset so that an early failure return leaves the caller with BAD_HANDLE and null
            // nonces.
            authHandle = BAD_HANDLE;
            nonceEven = null;
            nonceEvenDSAP = null;
            TPM_DSAPReq cmd = new TPM_DSAPReq();
            TPM_DSAPResp resp = new TPM_DSAPResp();

            // The scheme bits are OR'ed into the sent entity type, and this combined value is what
            // the session record stores. The delegate-type checks further down compare the
            // unmodified entityType.
            cmd.EntityType = (ushort)(entityType | encScheme);
            cmd.EntityValue = entityValue;
            cmd.EntityValueSize = entityValueSize;
            cmd.KeyHandle = keyHandle;
            cmd.NonceOddDSAP = nonceOddDSAP;

            // Captured before sending so the count afterwards can be compared. A successful DSAP
            // should use up exactly one session slot.
            var sessionsBeforeCall = _tpmAdmin.GetAvailableAuthSessions;

            TpmGeneral.SendTpmOrdinal(cmd, resp);

            _status = resp.ReturnCode;

            // On a TPM error nothing is added to the session store or the active lists.
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                return _status;
            }

            var sessionAfterCall = _tpmAdmin.GetAvailableAuthSessions;

            // A count mismatch is only logged. The session is still registered below.
            if (sessionAfterCall != (sessionsBeforeCall - 1) )
            {
                _logger.LogMessage("The GetCapability didn't report correctly the new number of loaded sessions", Utils.Message.Severity.Error);   
            }

            // The HMAC input is nonceEvenDSAP followed by nonceOddDSAP. Swapping the order yields
            // a different shared secret.
            MemoryStream ms = new MemoryStream();
            ms.Write(resp.NonceEvenDSAP.Nonce, 0, resp.NonceEvenDSAP.Nonce.Length);
            ms.Write(cmd.NonceOddDSAP.Nonce, 0, cmd.NonceOddDSAP.Nonce.Length);
            byte[] nonceToMac = ms.ToArray();
            ms.Close();

            //calculate Mac
            byte[] delAuth = null;
            TPM_DELEGATE_KEY_BLOB keyBlob = new TPM_DELEGATE_KEY_BLOB();
            TPM_DELEGATE_OWNER_BLOB ownerBlob = new TPM_DELEGATE_OWNER_BLOB();
            uint rowIndex = 0;
            Object delegator = entityValue;

            // The delegation auth comes from the table that matches the entity type: key blob,
            // owner blob or row index. For any other entity type, delAuth stays null and delegator
            // stays the raw entityValue bytes.
            if (entityType == (ushort)TPM_ET._TPM_ET_DELEGATE)
            {
                Pack.ToObject(entityValue, keyBlob);
                delAuth = _keyDelegateTable[keyBlob].DelegationAuth.AuthData;
                delegator = keyBlob;
            }
            else if (entityType == (ushort)TPM_ET._TPM_ET_DELEGATE_OWNER)
            {
                Pack.ToObject(entityValue, ownerBlob);
                delAuth = _ownerDelegateTable[ownerBlob].DelegationAuth.AuthData;
                delegator = ownerBlob;
            }
            else if (entityType == (ushort)TPM_ET._TPM_ET_DELEGATE_ROW)
            {
                // For row delegations, entityValue holds the packed row index, which
                // CreateDSAP(uint) produces with Pack.ToBuffer.
                rowIndex = Pack.ToUInt32(entityValue);
                delAuth = _loadedDelegateTable[rowIndex].DelegationAuth.AuthData;
                delegator = rowIndex;
            }

            // This HMAC is the session's shared secret, stored in the session record together with
            // delAuth.
            byte[] mac = TpmCrypto.CreateHMACSHA1(delAuth, nonceToMac);

            LatestDsapSessionHandle = resp.AuthHandle;

            // The record keeps nonceEven for the next authorized command, along with the shared
            // secret, the combined entity type, the delegator object, keyHandle and the
            // owner-delegated flag.
            _sessionStore[resp.AuthHandle] = new Session.SessionHandle((ushort)eSessionTypes.TPM_ST_DSAP, resp.NonceEven, resp.AuthHandle, 
                mac, delAuth, cmd.EntityType, 0, delegator, keyHandle, _isOwnerDelegated);

            _activeDSAPSessionList.Add(resp.AuthHandle);
            _activeSessionList.Add(resp.AuthHandle);

            _logger.LogMessage("Total Active Session: "+TotalActive, Utils.Message.Severity.Informational);

            authHandle = resp.AuthHandle;
            nonceEven = resp.NonceEven;
            nonceEvenDSAP = resp.NonceEvenDSAP;
            return _status;
        }

        /// <summary>
        /// Creates a DSAP authorization session and returns a handle to the new session
        /// </summary>
        public uint CreateDSAP(ushort entityType, byte[] entityValue, uint keyHandle, params ushort[] adipEncryptionScheme)
        {
            // Each call draws a fresh random odd nonce. The method returns the new handle, or
            // BAD_HANDLE after logging the failure.
            RandomNumberGenerator rand = RandomNumberGenerator.Create();
            TPM_NONCE nonceOdd = new TPM_NONCE();
            rand.GetBytes(nonceOdd.Nonce);
            uint authHandle = BAD_HANDLE;
            TPM_NONCE nonceEven, nonceEvenDSAP;

            _status = DSAP(entityType, keyHandle, nonceOdd, (uint) entityValue.Length, entityValue, out authHandle,
                out nonceEven, out nonceEvenDSAP, adipEncryptionScheme);

            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.AddFailureMessage("TPM_DSAP Failed - Error: " + Common.ReturnCodeOutput(_status));
            }

            return authHandle;
        }

        /// <summary>
        /// Creates a DSAP authorization session and returns a handle to the new session
        /// </summary>
        public uint CreateDSAP(TPM_DELEGATE_OWNER_BLOB ownerBlob, params ushort[] adipEncryptionScheme)
        {
            RandomNumberGenerator rand = RandomNumberGenerator.Create();
            TPM_NONCE nonceOdd = new TPM_NONCE();
            rand.GetBytes(nonceOdd.Nonce);
            // Owner delegations are not tied to a loaded key, so 0 is passed as the key handle.
            ushort entityType = (ushort)TPM_ET._TPM_ET_DELEGATE_OWNER;
            byte[] entityValue = Pack.ToBuffer(ownerBlob);
            uint authHandle = BAD_HANDLE;
            TPM_NONCE nonceEven, nonceEvenDSAP;

            _status = DSAP(entityType, 0, nonceOdd, (uint) entityValue.Length, entityValue, out authHandle, out nonceEven, out nonceEvenDSAP, adipEncryptionScheme);

            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.AddFailureMessage("TPM_DSAP Failed - Error: " + Common.ReturnCodeOutput(_status));
            }

            return authHandle;
        }

        /// <summary>
        /// Creates a DSAP authorization session and returns a handle to the new session
        /// </summary>
        public uint CreateDSAP(TPM_DELEGATE_KEY_BLOB keyBlob, uint keyHandle, params ushort[] adipEncryptionScheme)
        {
            RandomNumberGenerator rand = RandomNumberGenerator.Create();
            TPM_NONCE nonceOdd = new TPM_NONCE();
            rand.GetBytes(nonceOdd.Nonce);
            ushort entityType = (ushort)TPM_ET._TPM_ET_DELEGATE;
            // The blob is serialized for sending. DSAP unpacks the same bytes into a new blob to
            // use as the _keyDelegateTable key.
            byte[] entityValue = Pack.ToBuffer(keyBlob);
            uint authHandle = BAD_HANDLE;
            TPM_NONCE nonceEven, nonceEvenDSAP;

            _status = DSAP(entityType, keyHandle, nonceOdd, (uint) entityValue.Length, entityValue, out authHandle, out nonceEven, out nonceEvenDSAP, adipEncryptionScheme);

            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.AddFailureMessage("TPM_DSAP Failed - Error: " + Common.ReturnCodeOutput(_status));
            }

            return authHandle;
        }

        /// <summary>
        /// Creates a DSAP authorization session and returns a handle to the new session
        /// </summary>
        public uint CreateDSAP(uint rowIndex, params ushort[] adipEncryptionScheme)
        {
            RandomNumberGenerator rand = RandomNumberGenerator.Create();
            TPM_NONCE nonceOdd = new TPM_NONCE();
            rand.GetBytes(nonceOdd.Nonce);
            ushort entityType = (ushort)TPM_ET._TPM_ET_DELEGATE_ROW;
            // The row index is packed to bytes here and unpacked again by DSAP for the
            // _loadedDelegateTable lookup.
            byte[] entityValue = Pack.ToBuffer((uint)rowIndex);
            uint authHandle = BAD_HANDLE;
            TPM_NONCE nonceEven, nonceEvenDSAP;

            _status = DSAP(entityType, 0, nonceOdd, (uint) entityValue.Length, entityValue, out authHandle, out nonceEven, out nonceEvenDSAP, adipEncryptionScheme);

            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.AddFailureMessage("TPM_DSAP Failed - Error: " + Common.ReturnCodeOutput(_status));
            }

            return authHandle;
        }

        /// <summary>
        /// Creates a DSAP session by creating a new owner delegation and using it to create the session
        /// </summary>
        public uint CreateDSAPOwner(uint familyID, uint permissions, params ushort[] adipEncryptionScheme)
        {
            TPM_DELEGATE_PUBLIC delegatePublic = new TPM_DELEGATE_PUBLIC();
            TPM_DELEGATE_OWNER_BLOB ownerBlob;
            uint rowIndex;

            /*------------------------------- Create owner delegation -------------------------------*/
            //Generate a random 20-byte authorization
            byte[] randData = new byte[20];
            // The random auth is not returned to the caller. DSAP gets the delegation auth by
            // looking up the resulting blob in _ownerDelegateTable.
            Rng.NextBytes(randData);

            TPM_AUTHDATA delAuth = new TPM_AUTHDATA(randData);

            // A familyID of 0 selects the reserved family. That family is created on first use,
            // while _reservedFamilyID still equals BAD_HANDLE.
            if (familyID == 0)
            {
                if (_reservedFamilyID == TpmSession.BAD_HANDLE)
                {
                    //the object _reservedFamilyID wasn't initialized
                    CreateReservedFamily();
                }

                delegatePublic.FamilyID = _reservedFamilyID;
            }
            else
            {
                delegatePublic.FamilyID = familyID;
            }

            // The permissions value goes into Per1 under the owner-bits delegate type.
            delegatePublic.Permissions.DelegateType = (uint)TPM_DEL_TYPE._TPM_DEL_OWNER_BITS;
            delegatePublic.Permissions.Per1 = permissions;

            _status = Delegate_CreateOwnerDelegation(false, delegatePublic, delAuth, out rowIndex, out ownerBlob);
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.AddFailureMessage("CreateDSAPOwner failed while trying to create new owner delegation - Error: " + Common.ReturnCodeOutput(_status));
                // No session is opened when the delegation cannot be created.
                return BAD_HANDLE;
            }

            return CreateDSAP(ownerBlob, adipEncryptionScheme);
        }

        /// <summary>
        /// Creates a DSAP authorization session for SRK and returns a handle to the new session
        /// </summary>
        public uint CreateDSAPSrk(uint familyID, uint permissions, params ushort[] adipEncryptionScheme)
        {
            // Same as CreateDSAPKeyHandle with the SRK as the key.
            return CreateDSAPKeyHandle((uint)TPM_KEY_HANDLES.TPM_KH_SRK, familyID, permissions, adipEncryptionScheme);
        }

        /// <summary>
        /// Creates a DSAP authorization session for the given key handle and returns a handle to the new session
        /// </summary>
        public uint CreateDSAPKeyHandle(uint keyhandle, uint familyID, uint permissions, params ushort[] adipEncryptionScheme)
        {
            TPM_DELEGATE_PUBLIC delegatePublic = new TPM_DELEGATE_PUBLIC();
            TPM_DELEGATE_KEY_BLOB keyBlob;
            uint rowIndex;

            /*------------------------------- Create key delegation -------------------------------*/
            //Generate a random 20-byte authorization
            byte[] randData = new byte[20];
            // As with the owner case, DSAP reads the auth back through _keyDelegateTable using the
            // new key blob.
            Rng.NextBytes(randData);

            TPM_AUTHDATA delAuth = new TPM_AUTHDATA(randData);

            if (familyID == 0)
            {
                if (_reservedFamilyID == TpmSession.BAD_HANDLE)
                {
                    //the object _reservedFamilyID wasn't initialized
                    CreateReservedFamily();
                }

                delegatePublic.FamilyID = _reservedFamilyID;
            }
            else
            {
                delegatePublic.FamilyID = familyID;
            }
            
            // The key-bits delegate type marks Per1 as key-usage permissions, unlike the
            // owner-bits type in CreateDSAPOwner.
            delegatePublic.Permissions.DelegateType = (uint)TPM_DEL_TYPE._TPM_DEL_KEY_BITS;
            delegatePublic.Permissions.Per1 = permissions;

            _status = Delegate_CreateKeyDelegation(keyhandle, delegatePublic, delAuth, out rowIndex, out keyBlob);
            if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.AddFailureMessage("CreateDSAPKeyHandle failed while trying to create new key delegation- Error: " + Common.ReturnCodeOutput(_status));
                // Returns BAD_HANDLE before any DSAP call, so no session is recorded.
                return BAD_HANDLE;
            }

            // The same key handle is passed to DSAP and stored in the session record.
            return CreateDSAP(keyBlob, keyhandle ,adipEncryptionScheme);
        }
    
        /// <summary>
        /// Flushes all the families in the TPM
        /// </summary>
        public int FlushAllTpmFamilies(params bool[] deleteReservedFamily)
        {
            // Counts only the families whose invalidation returned TPM_SUCCESS. Failed rows are
            // skipped silently.
            int DeletedFamilies = 0;
            uint oiapHandle = 0;

            /*Read tpm famaily table*/
            TPM_FAMILY_TABLE TpmFamilyTable;
            List<TPM_DELEGATE_PUBLIC> delegatePublics;
            List<uint> rowIndexList;
            _status = Delegate_ReadTable(out TpmFamilyTable, out rowIndexList, out delegatePublics);
            TpmGeneral.VerifyErrorCode(_status, "TPM_ReadTable", TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_SUCCESS);

            //check if TPM table is NULL
            if (TpmFamilyTable == null || TpmFamilyTable.FamilyTableRow == null)
            {
                // An empty table returns 0 before any session is opened or ContinueSession is
                // changed, so nothing needs restoring.
                return DeletedFamilies;
            }

            //create OIAP session only if we have an owner
            if (_tpmAdmin.GetOwner)
            {
                // An OIAP session is created only when the TPM has an owner. Without an owner,
                // handle 0 is passed to each invalidation.
                oiapHandle = CreateOIAP();
            }
            else
            {
                oiapHandle = 0;
            }

            // ContinueSession is forced to continue so the one OIAP session survives every
            // invalidate call in the loop. The saved value is restored before returning.
            var backupContinueSession = ContinueSession;

            ContinueSession = (byte)GEN_CONTINUE._TPM_CONTINUE;
            uint status;

            // The reserved family is skipped unless deleteReservedFamily[0] is true. For example,
            // FlushAllTpmFamilies() leaves it in place, and FlushAllTpmFamilies(true) invalidates
            // it too.
            for (int i = 0; i < (TpmFamilyTable.FamilyTableRow.Length); i++)
            {
                //skip the reserved family
                if (_reservedFamilyID != TpmFamilyTable.FamilyTableRow[i].FamilyID || (deleteReservedFamily.Length != 0 && deleteReservedFamily[0]))
                {
                    //delete all delegations inside the family
                    status = Delegate_Manage_InvalidateFamily(TpmFamilyTable.FamilyTableRow[i].FamilyID, oiapHandle);
                    if (status == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                    {
                        DeletedFamilies++;
                    }
                }
            }

            // The table is read again to check the result. This check only affects the log
            // message, not the returned count.
            _status = Delegate_ReadTable(out TpmFamilyTable, out rowIndexList, out delegatePublics);

            //check if the action was successful
            if (TpmFamilyTable == null || TpmFamilyTable.FamilyTableRow == null)
            {
                // An empty table after the loop counts as success.
                _logger.LogMessage("Flush all families succeeds", Utils.Message.Severity.Informational);
            }
            else if (TpmFamilyTable.FamilyTableRow[0].FamilyID == _reservedFamilyID )
            {
                // This branch runs when the first remaining row is the reserved family. Rows after
                // the first are not examined.
                _logger.LogMessage("Flush all families succeeds", Utils.Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("Failed to flush all families", Utils.Message.Severity.Error);
            }

            // Restores the caller's ContinueSession setting captured before the loop.
            ContinueSession = backupContinueSession; ;

            // The count covers successful invalidations only, even if the verification above
            // logged a failure.
            return DeletedFamilies;
        }

    }
}
