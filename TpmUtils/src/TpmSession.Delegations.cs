using System;
using System.Collections.Generic;
using TpmOrdinals;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;
using TpmOrdinals.Ordinals;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmUtils.Session;

namespace TpmUtils 
{
    public partial class TpmSession:TpmUtils
    {
        /// <summary>
        /// TPM_Delegate_CreateKeyDelegation accepts delegated authorization for any TPM key capable of signing keys.
        /// TPM_Delegate_CreateKeyDelegation will generate a delegate key use authorization based on the delegate
        /// authorization informtation in TPM_DELEGATE_OPERATOR_PARAMS. This means that TPM will return a TPM_DELEGATE_SENSITIVE
        /// structure with the correct delegate key use authorization. By accepting delegated authorization, anonymous
        /// users now have access to information originally set up to a specific user.
        /// </summary>
        /// <param name="keyHandle">TPM handle of a key, capable of signing keys.</param>
        /// <param name="publicInfo">Information about this delegate key which the caller wishes to control.</param>
        /// <param name="delAuthEnc">ADIP encryption of plain text delegated authorization</param>
        /// <param name="delAuth">
        /// Caller generated secret, which is used as the authorization value for this delegation index. 
        /// This value is shared between the trusted caller and the TPM. This authorization value is used 
        /// for program control. The target key must have an usage authorization value equal to the auth 
        /// value (nonce) specified in TPM_DELEGATE_OPERATOR_PARAMS.
        /// </param>
        /// <param name="authHandle">
        /// AuthData value that has been pre-created by using TPM_OSAP with an entity Type 
        /// of TPM_ET_KEYHANDLE or TPM_ET_OWNER (referring to keyHandle) and using the ADIP scheme. 
        /// It is the SASharedSecret encryption the nonce sent in the provisional OIAP call.
        /// </param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <returns></returns>
        public uint Delegate_CreateKeyDelegation(uint keyHandle, TPM_DELEGATE_PUBLIC publicInfo, TPM_AUTHDATA delAuthEnc,
            TPM_AUTHDATA delAuth, uint authHandle, out uint blobSize, out TPM_DELEGATE_KEY_BLOB blob)
        {
            TPM_Delegate_CreateKeyDelegationReq req = new TPM_Delegate_CreateKeyDelegationReq();
            TPM_Delegate_CreateKeyDelegationResp resp = new TPM_Delegate_CreateKeyDelegationResp();

            blobSize = 0;
            blob     = null;

            req.DelAuth       = delAuthEnc;
            req.KeyHandle     = keyHandle;
            req.PublicInfo    = publicInfo;

            TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            if (resp.ReturnCode != 0)
                return _status = resp.ReturnCode;

            blob     = resp.Blob;
            blobSize = resp.BlobSize;

            /* Maintain the key delegation table */
            KeyDelegationHandle kdh = new KeyDelegationHandle();
            kdh.Blob                = blob;
            kdh.PublicInfo          = publicInfo;
            kdh.DelegationAuth      = delAuth;
            kdh.EncryptedDelegationAuth = delAuthEnc;


            // The blob is stamped with the local family counter, not a value read from the TPM, so
            // the tables only agree while the family table is kept in step; a FamilyID missing
            // from the family table throws here after the TPM has already created the blob.
            kdh.PublicInfo.VerificationCount = _familyTable[kdh.PublicInfo.FamilyID].FamilyVerificationCount;

            kdh.KeyHandle           = keyHandle;
            
            // The blob itself is the table key, so later lookups must present an equal blob; when
            // UpdateVerification returns a refreshed blob the entry is re-keyed under the new one.
            _keyDelegateTable[blob] = kdh;

            return _status = resp.ReturnCode;
        }

        /// <summary>                                                                    
        /// Maps to TPM_Delegate_CreateKeyDelegation. This function will encrypt the delAuth value and 
        /// send it as the input delegation authorization delAuthEnc.
        /// </summary>
        /// <param name="keyHandle">TPM handle of a key, capable of signing keys.</param>
        /// <param name="publicInfo">Information about this delegate key which the caller wishes to control.</param>        
        /// <param name="delAuth">
        /// Caller generated secret, which is used as the authorization value for this delegation index. 
        /// This value is shared between the trusted caller and the TPM. This authorization value is used 
        /// for program control. The target key must have an usage authorization value equal to the authValue (nonce) 
        /// specified in TPM_DELEGATE_OPERATOR_PARAMS.
        ///            </param>
        /// <param name="authHandle">
        /// authHandle that has been called with a provisional OIAP. This authorization session must be 
        /// the result of an OIAP with a delegated session setup prior to the owner issuing
        /// the delegation command.
        /// </param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <returns></returns>
        public uint Delegate_CreateKeyDelegation(uint keyHandle, TPM_DELEGATE_PUBLIC publicInfo,
                                                  TPM_AUTHDATA delAuth, uint authHandle, out uint blobSize, out TPM_DELEGATE_KEY_BLOB blob)
        {
            blobSize = 0;
            blob = null;

            /*
             * The key MUST be loaded into TPM
             */
            if (!_tpmStorage.LoadedKeys.ContainsKey(keyHandle))
                return (uint)TPM_RESULT.TPM_INVALID_KEYHANDLE;

             TPM_AUTHDATA delEnc = EncryptAuthData(delAuth, authHandle);
             return _status = Delegate_CreateKeyDelegation(keyHandle, publicInfo, delEnc,
                                                               delAuth, authHandle, out blobSize, out blob);
        }


        /// <summary>
        /// This routine will encrypt the input delAuth and and will manualy handle the OSAP part.
        /// Pass delAuth by value.
        /// </summary>
        /// <param name="keyHandle"></param>
        /// <param name="publicInfo"></param>
        /// <param name="delAuth"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="adipEncryptionScheme"></param>
        public uint Delegate_CreateKeyDelegation(uint keyHandle, TPM_DELEGATE_PUBLIC publicInfo,
                                                 TPM_AUTHDATA delAuth, out uint blobSize, out TPM_DELEGATE_KEY_BLOB blob, params ushort[] adipEncryptionScheme)
        {

            blobSize = 0;
            blob = null;

            /*
             * The key MUST be loaded into TPM
             */
            if (!_tpmStorage.LoadedKeys.ContainsKey(keyHandle))
                return (uint)TPM_RESULT.TPM_INVALID_KEYHANDLE;

            // Manually handle OSAP.
            uint authHandle = CreateOSAPKeyHandle(_tpmStorage.LoadedKeys[keyHandle].DataUsageAuth, keyHandle, adipEncryptionScheme);
            // On a bad handle the status left by the failed OSAP call is returned, and the blob
            // outputs stay null and zero.
            if (authHandle == BAD_HANDLE)
            {
                _logger.LogMessage("CreateOSAPKeyHandle returned Bad Handle", Utils.Message.Severity.Error);
                return _status;
            }

            TPM_AUTHDATA delEnc = EncryptAuthData(delAuth, authHandle);
            return _status = Delegate_CreateKeyDelegation(keyHandle, publicInfo, delEnc,
                                                          delAuth, authHandle, out blobSize, out blob);
        }

        /// <summary>
        /// Helper routine that will create the public info and a random delegation authorization,
        /// then call Delegate_CreateKeyDelegation with the given auth handle.
        /// </summary>
        /// <param name="keyHandle"></param>
        /// <param name="familyID"></param>
        /// <param name="authHandle"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="permissions"></param>
        /// <returns></returns>
        public uint Delegate_CreateKeyDelegation(uint keyHandle, uint familyID, uint authHandle, 
            out uint blobSize, out TPM_DELEGATE_KEY_BLOB blob, params uint[] permissions)
        {

            TPM_DELEGATE_PUBLIC publicInfo = new TPM_DELEGATE_PUBLIC();
            publicInfo.FamilyID = familyID;
  
            // With no permissions given, Per1 is set to the full mask for key delegations;
            // DelegateType 2 marks the grant as a key delegation.
            if (permissions.Length == 0)
                publicInfo.Permissions.Per1 = 0x1FFFFFFF;
            else
                publicInfo.Permissions.Per1 = permissions[0];

            // Populate random TPM_DELEGATE_KEY usage auth.
            byte[] data = new byte[(int)Globals.TPM_AUTHDATA_SIZE];
            Rng.NextBytes(data);

            TPM_AUTHDATA delAuth = new TPM_AUTHDATA(data);

            publicInfo.Permissions.DelegateType   = 2u;
            
            return _status =
                Delegate_CreateKeyDelegation(keyHandle, publicInfo, delAuth, authHandle, out blobSize, out blob);

        }


        /// <summary>
        /// TPM_Delegate_CreateOwnerDelegation prepares a delegate blob. There are two modes of operation.
        /// The first has the input Boolean change set to FALSE and the TPM will return a delegate blob (delBlob)
        /// and authorization information with a new index (delIndex).
        /// The second mode has the input change set to TRUE and the TPM will update the delegator blob
        /// with a new owner authorization data (TPM_Delegate_Sensitive) (complete authorization must occur using OIAP).
        /// Verification count used to limit the operability of the blob. The correct verification count must be included
        /// when the blob is used in other TPM operations.
        /// </summary>
        /// <param name="increment">
        /// TRUE   - The TPM is to increment the verificationCount field in the owner and delegate blob created when this
        ///          command was executed.
        /// FALSE  - The TPM is to return blobs with a verificationCount of zero and not atempt to locate or increment any 
        ///          verificationCount field.
        /// </param>
        /// <param name="publicInfo">Information about this blob delegation which the caller wishes to control.</param>
        /// <param name="delAuth">
        /// The TPM is to generate the tpmDelegateSensitive.authValue for the new delegated row using the contents
        /// of delAuth.
        /// </param>
        /// <param name="authHandle">
        /// AuthData value that has been pre-created by using TPM_OSAP with an entity Type 
        /// of  TPM_ET_OWNER) and using the ADIP scheme. It is the SASharedSecret encryption
        /// the nonce sent in the provisional OIAP call.
        /// </param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <returns></returns>
        public uint Delegate_CreateOwnerDelegation(bool increment, TPM_DELEGATE_PUBLIC publicInfo, 
            TPM_AUTHDATA delAuthEnc, TPM_AUTHDATA delAuth, uint authHandle, 
            out uint blobSize, out TPM_DELEGATE_OWNER_BLOB blob)
        {
            TPM_Delegate_CreateOwnerDelegationReq req = new TPM_Delegate_CreateOwnerDelegationReq();
            TPM_Delegate_CreateOwnerDelegationResp resp = new TPM_Delegate_CreateOwnerDelegationResp();

            blobSize = 0;
            blob = null;
           
            req.DelAuth    = delAuthEnc;
            req.Increment  = (increment) ? (byte)1 : (byte)0;
            req.PublicInfo = publicInfo;

            TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            if (resp.ReturnCode != 0)
               return _status = resp.ReturnCode;

            blob = resp.Blob;
            blobSize = resp.BlobSize;

            /* Maintain the owner delegation pubkey, verfication count. We dont get any information from TPM
             * to indicate whether this delegation row is a temporary row or a permanent row. Hence every
             * owner delegation row is treated as a temporary row.
             */
            OwnerDelegationHandle odh = new OwnerDelegationHandle();
            odh.Blob = blob;
            odh.IsBlobLoaded = false;
            odh.PublicInfo = publicInfo;
            odh.EncryptedDelegationAuth = delAuthEnc;
            odh.DelegationAuth = delAuth;
            
            //
            // Fix up the verification count of the blob by copying from the family table 
            // which is automatically updated by the owner blob generation command.
            //
            odh.PublicInfo.VerificationCount = _familyTable[odh.PublicInfo.FamilyID].FamilyVerificationCount;

            _ownerDelegateTable[blob] = odh;

            // Incrementing the verification count makes the TPM reject older blobs of this family,
            // and it ends delegated owner authority, so the stored owner secret is rolled back to
            // the backup.
            if (increment)
            {
                // Both counters are bumped together; bumping only one would make the next blob
                // created for this family carry a stale count.
                _familyTable[blob.Pub.FamilyID].FamilyVerificationCount++;
                _ownerDelegateTable[blob].PublicInfo.VerificationCount++;

                if (_tpmConfig.ConfSession.IsBackupOwnerInstalled)
                {
                    _tpmConfig.ConfAdmin.OwnerAuthData = _tpmConfig.ConfSession.BackupOwnerAuthData;
                    _isOwnerDelegated = false;
                }

                /* Invalidate all the sessions, the sessions may have get invalidated.
                 * When there is an owner transfer we need to update our local sessions also.
                 */
                _logger.AddInfoMessage("Check that TPM_Delegate_CreateOwnerdelegation " +
                    "(with increment=TRUE) invalidates all DSAP sessions and all OSAP sessions associated with the delegation table");
                // Local session records are dropped so that later calls do not reuse handles the
                // TPM has already closed.
                RemoveAllDelegatedSessions();
            }
            
            return _status = resp.ReturnCode;
        }



        /// <summary>
        /// This routine is the overloaded form of TPM_Delegate_CreateOwnerDelegation when authHandle is pre-created 
        /// with OIAP.
        /// </summary>
        /// <param name="increment"></param>
        /// <param name="publicInfo"></param>
        /// <param name="delAuth"></param>
        /// <param name="authHandle"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <returns></returns>
        public uint Delegate_CreateOwnerDelegation(bool increment, TPM_DELEGATE_PUBLIC publicInfo, 
            TPM_AUTHDATA delAuth, uint authHandle, out uint blobSize, out TPM_DELEGATE_OWNER_BLOB blob)
        {
            blob = null;
            blobSize = 0;
            TPM_AUTHDATA  delAuthEnc = EncryptAuthData(delAuth, authHandle);

            return _status = Delegate_CreateOwnerDelegation(increment, publicInfo, delAuthEnc, delAuth,
                                                            authHandle, out blobSize, out blob);
        }

        /// <summary>
        /// This routine will encrypt the input delAuth and and will manualy handle the OSAP part.
        /// Pass delAuth by value.
        /// </summary>
        /// <param name="increment"></param>
        /// <param name="publicInfo"></param>
        /// <param name="delAuth"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="adipEncryptionScheme"></param>
        public uint Delegate_CreateOwnerDelegation(bool increment, TPM_DELEGATE_PUBLIC publicInfo,
                                                 TPM_AUTHDATA delAuth, out uint blobSize, out TPM_DELEGATE_OWNER_BLOB blob, params ushort[] adipEncryptionScheme)
        {

            blobSize = 0;
            blob = null;

            // Manually handle OSAP.
            uint authHandle = CreateOSAPOwner(adipEncryptionScheme);
            if (authHandle == BAD_HANDLE)
            {
                _logger.LogMessage("CreateOSAPOwner returned Bad Handle", Utils.Message.Severity.Error);
                return _status;
            }

            TPM_AUTHDATA delEnc = EncryptAuthData(delAuth, authHandle);
            return _status = Delegate_CreateOwnerDelegation(increment, publicInfo, delEnc,
                                                          delAuth, authHandle, out blobSize, out blob);
        }

        /// <summary>
        /// Helper routine that will manually create the public info, create the OSAP session and encrypted
        /// authorization, finally call Delegate_CreatOwner. This routine will pass the delAuth by value.
        /// </summary>
        /// <param name="familyID"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="permissions"></param>
        /// <returns></returns>
        public uint Delegate_CreateOwnerDelegation(uint familyID, out uint blobSize, out TPM_DELEGATE_OWNER_BLOB blob, params uint[] permissions)
        {
            blob = null;
            blobSize = 0;

            TPM_DELEGATE_PUBLIC publicInfo = new TPM_DELEGATE_PUBLIC();
            // Populate random TPM_DELEGATE_OWNER usage auth.
            byte[] data = new byte[(int)Globals.TPM_AUTHDATA_SIZE];
            Rng.NextBytes(data);

            TPM_AUTHDATA delAuth = new TPM_AUTHDATA(data);

            // A familyID of zero selects the reserved family, which is created on first use and
            // then reused.
            if (familyID == 0)
            {
                if (_reservedFamilyID == BAD_HANDLE)
                    CreateReservedFamily();

                publicInfo.FamilyID = _reservedFamilyID;
            }
            else
                publicInfo.FamilyID = familyID;

            // With no permissions given, Per1 is set to the full mask for owner delegations;
            // DelegateType 1 marks the grant as an owner delegation.
            if (permissions.Length == 0)
                publicInfo.Permissions.Per1 = 0x7FFFFFFF;
            else
                publicInfo.Permissions.Per1 = permissions[0];

            publicInfo.Permissions.DelegateType = 1u;

            // The verification count is never incremented on this path, and OSAP is run with the
            // default ADIP scheme.
            return _status = 
                Delegate_CreateOwnerDelegation(false, publicInfo, delAuth, out blobSize, out blob, new ushort[0]);
        }

        /// <summary>
        /// This routine is the overloaded form of TPM_Delegate_CreateOwnerDelegation when authHandle is pre-created 
        /// with OIAP.
        /// </summary>
        /// <param name="increment"></param>
        /// <param name="familyID"></param>
        /// <param name="authHandle"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="permissions"></param>
        /// <returns></returns>
        public uint Delegate_CreateOwnerDelegation(bool increment, uint familyID, uint authHandle,
            out uint blobSize, out TPM_DELEGATE_OWNER_BLOB blob, params uint[] permissions)
        {

            TPM_DELEGATE_PUBLIC publicInfo = new TPM_DELEGATE_PUBLIC();
            publicInfo.FamilyID = familyID;

            if (permissions.Length == 0)
                publicInfo.Permissions.Per1 = 0x7FFFFFFF;
            else
                publicInfo.Permissions.Per1 = permissions[0];

            // Populate random TPM_DELEGATE_OWNER usage auth.
            byte[] data = new byte[(int)Globals.TPM_AUTHDATA_SIZE];
            Rng.NextBytes(data);
            TPM_AUTHDATA delAuth = new TPM_AUTHDATA(data);

            publicInfo.Permissions.DelegateType = 1u;

            return _status = Delegate_CreateOwnerDelegation(increment, publicInfo, delAuth, authHandle,
                                                            out blobSize, out blob);
        }


        /// <summary>
        /// This command creates a TPM Owner delegation (TPM_DELEGATE_OWNER_BLOB) bypassing the invocation of the TPM_Owner_ReadInternalPub 
        /// command. Only valid does this command ( for delegations) is to support S5; In S5 we can load and unload delegation  
        /// which is not possible with TPM_Delegate_Load. 
        /// IT IS NOT AN TPM DEFINED OPERATION  
        /// </summary>
        /// <param name="familyID"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="permissions"></param>
        /// <returns></returns>
        public uint CreateOwnerDelegationForS5(uint familyID, out uint blobSize, 
                                               out TPM_DELEGATE_OWNER_BLOB blob, params uint[] permissions)
        {
            /* Generate only the AUTHVALUE, others we dont care.Use random values 
             * since we dont user the values for blob generation in .LoadOwnerDelegation
             */
            TPM_AUTHDATA delAuth = new TPM_AUTHDATA();
            Rng.NextBytes(delAuth.AuthData);

            // The blob is built locally and never sent to the TPM, so it carries no TPM integrity
            // data; its verification count comes from the local family table.
            blob = new TPM_DELEGATE_OWNER_BLOB();
            blob.Pub.FamilyID = familyID;
            blob.Pub.Permissions.DelegateType = 1u;

            blob.SensitiveArea.AuthValue = new TPM_AUTHDATA(delAuth.AuthData);

            if (permissions.Length == 0)
                blob.Pub.Permissions.Per1 = 0x7FFFFFFF;
            else
                blob.Pub.Permissions.Per1 = permissions[0];

            // The size is that of the packed local blob, which is the size later passed to the
            // load call.
            blobSize = Pack.Size(blob);

            OwnerDelegationHandle odh                   = new OwnerDelegationHandle();
            odh.Blob                                    = blob;
            odh.IsBlobLoaded                            = false;
            odh.PublicInfo                              = blob.Pub;
            // No ADIP encryption took place, so the encrypted secret is left empty.
            odh.EncryptedDelegationAuth                 = new TPM_AUTHDATA();
            odh.DelegationAuth                          = delAuth;
            odh.PublicInfo.VerificationCount            = _familyTable[odh.PublicInfo.FamilyID].FamilyVerificationCount;

            _ownerDelegateTable[blob] = odh;

            return (uint)TPM_RESULT.TPM_SUCCESS;
        }



        /// <summary>
        /// TPM_Delegate_LoadOwnerDelegation is used to save resources inside the TPM. Once a delegation row has been validated 
        /// (TPM_Delegate_UpdateVerification) and stored to the TPM, then it can also be loaded so that it does not need privacy protection by 
        /// TPM_OSAP.  
        /// If delIndex (index) points to a row which already has a delegate blob stored, then the old blob is overwritten with the new (inBlob); 
        /// if the new blob has a different delAuth field, then any active OSAP session associated with that row is terminated when the OSAP 
        /// session is next loaded,TPM_OSAP_ACCESS_INDEX_FORM_AUTH_FAIL is returned.
        ///  
        /// authHandle can be null, indicating that authorization does not have to be present
        /// </summary>
        /// <param name="index"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="authHandle"></param>
        /// <returns></returns>
        public uint Delegate_LoadOwnerDelegation(uint index, uint blobSize, TPM_DELEGATE_OWNER_BLOB blob, params uint[] authHandle)
        {
            TPM_Delegate_LoadOwnerDelegationReq req = new TPM_Delegate_LoadOwnerDelegationReq();
            TPM_Delegate_LoadOwnerDelegationResp resp = new TPM_Delegate_LoadOwnerDelegationResp();

            req.Index    = index;
            req.BlobSize = blobSize;
            req.Blob     = blob;

            // With no handle, or a handle of zero, the command goes without authorization as a
            // plain command tag; any other handle must be an OIAP, OSAP or DSAP session.
            if (authHandle.Length != 0 && authHandle[0] != 0)
            {
                if (IsOIAPSession(authHandle[0]))
                {
                    /* Used for Loading an owner delegation which was TPM_OwnerRead ..  */
                    TpmGeneral.SendTpmOrdinal(req, resp, authHandle[0], _tpmConfig.ConfAdmin.OwnerAuthData);
                }
                else if (IsOSAPSession(authHandle[0]))
                {
                    TpmGeneral.SendTpmOrdinal(req, resp, authHandle[0]);

                }
                else if (IsDSAPSession(authHandle[0]))
                {   
                    TpmGeneral.SendTpmOrdinal(req, resp, authHandle[0]);

                }
                else
                {
                    return (uint)TPM_RESULT.TPM_INVALID_AUTHHANDLE;
                }
            }
            else
            {
                // Without authorization the tag must be the plain command tag, or the TPM expects
                // auth data to follow.
                req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(req, resp);

            }

            if (resp.ReturnCode != 0)
                return _status = resp.ReturnCode;

            // This indexer throws if the blob was never recorded by one of the create routines,
            // even though the TPM has already accepted the load.
            _ownerDelegateTable[blob].Index        = index;
            _ownerDelegateTable[blob].IsBlobLoaded = true;

            // A copy is stored per row index so that SetOwnerPointer and UpdateVerification on a
            // row can find its secret and family without the blob; loading again into the same
            // index replaces the copy.
            _loadedDelegateTable[index] = new OwnerDelegationHandle(_ownerDelegateTable[blob]);

            /* If it is not present in the TPM; no point. */
            if (!_tpmAdmin.IsTpmInSx(1, true))
                return _status = resp.ReturnCode;
            /*
             * Loading an owner delegation invalidates the delegated owner authorization,
             * so the backup owner authorization is restored.
             */
            if (_tpmConfig.ConfSession.IsBackupOwnerInstalled)
            {
                 _tpmConfig.ConfAdmin.OwnerAuthData = _tpmConfig.ConfSession.BackupOwnerAuthData;
                _isOwnerDelegated = false;
            }

            /* 
             * Invalidate all the sessions, the sessions may have get invalidated. 
             * FOr eg  see TPM_Delegate_CreateOwnerDelegation for more comments.
             * When there is an owner transfer we need to update our local sessions also. 
             */
            _logger.AddInfoMessage("Check that TPM_Delegate_LoadOwnerDelegation " +
                "invalidates all DSAP sessions and all OSAP sessions associated with the delegation table");
            RemoveAllDelegatedSessions();
            return _status = resp.ReturnCode;

        }

        /// <summary>
        /// This is the overloaded helper function with auth handle as OIAP.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="blob"></param>
        /// <param name="authHandle"></param>
        /// <returns></returns>
        public uint Delegate_LoadOwnerDelegation(uint index,
            TPM_DELEGATE_OWNER_BLOB blob, params uint[] authHandle)
        {
            // The size is taken from the packed blob, so the caller cannot pass a mismatched
            // length.
            return _status = Delegate_LoadOwnerDelegation(index, Pack.Size(blob), blob, authHandle);
        }

        /// <summary>
        /// Helper routine that create the OSAP session and calls TPM_Delegate_LoadOwnerDelegation.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="blobSize"></param>
        /// <param name="blob"></param>
        /// <param name="adipEncryptionScheme"></param>
        /// <returns></returns>
        public uint Delegate_LoadOwnerDelegation(uint index, uint blobSize, TPM_DELEGATE_OWNER_BLOB blob, params ushort[] adipEncryptionScheme)
        {

            // Manually handle OSAP.
            uint authHandle = CreateOSAPOwner(adipEncryptionScheme);
            if (authHandle == BAD_HANDLE)
            {
                _logger.LogMessage("CreateOSAPOwner returned Bad Handle", Utils.Message.Severity.Error);
                return _status;
            }

            return _status = Delegate_LoadOwnerDelegation(index, blobSize, blob, authHandle);
        }

        /// <summary>
        /// TPM_Delegate_UpdateVerification  is used to update the verification verification count of an active blob. inputData can be anything
        /// upto 512 bytes of delegation input either from Delegate_Manage or Delegate_KeyDelgation, or Delegate_OwnerDelegation.
        /// </summary>
        /// <param name="inputSize"></param>
        /// <param name="inputData"></param>
        /// <param name="authHandle"></param>
        /// <param name="outputSize"></param>
        /// <param name="outputData"></param>
        /// <returns></returns>
        public uint Delegate_UpdateVerification(uint inputSize, byte[] inputData,
                                                 uint authHandle, out uint outputSize, out byte[] outputData)
        {

            outputData = null;
            outputSize  = 0;

            TPM_Delegate_UpdateVerificationReq req = new TPM_Delegate_UpdateVerificationReq();
            TPM_Delegate_UpdateVerificationResp resp = new TPM_Delegate_UpdateVerificationResp();

            req.InputData = inputData;
            req.InputSize = inputSize;
            
            // OIAP uses the stored owner secret for the HMAC; any other kind of handle fails here
            // without reaching the TPM.
            if (IsOIAPSession(authHandle))
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
            }
            else if (IsOSAPSession(authHandle))
            {
                 TpmGeneral.SendTpmOrdinal(req, resp, authHandle);

            }
            else if (IsDSAPSession(authHandle))
            {
                 TpmGeneral.SendTpmOrdinal(req, resp, authHandle);

            }
            else
            {
                return (uint)TPM_RESULT.TPM_INVALID_AUTHHANDLE;
            }

            if (resp.ReturnCode != 0)
                return _status = resp.ReturnCode;

            outputData = resp.OutputData;
            outputSize  = resp.OutputSize;

            /* Maintain the incremental verification count in 
             * the IsolatedSession.(KeyDelegationTable/OwnerDelegationTable)
             */
            TPM_DELEGATE_OWNER_BLOB odtbl   = new TPM_DELEGATE_OWNER_BLOB();
            TPM_DELEGATE_KEY_BLOB   kdtbl   = new TPM_DELEGATE_KEY_BLOB();

            // The input was a disabled row
            if (Globals.DR_SIZE == inputSize)
            {
                uint rowIndex                
                        = Pack.ToUInt32(inputData);
                OwnerDelegationHandle odh    
                        = _loadedDelegateTable[rowIndex];

                // The row's count is set from the family table to mirror what the TPM does to the
                // row; the TPM returns no blob for a row, so nothing is re-keyed.
                odh.PublicInfo.VerificationCount 
                        = _familyTable[odh.PublicInfo.FamilyID].FamilyVerificationCount;

                return _status = resp.ReturnCode;

            }

            // The input was a new key delegation blob.
            if (0 == Pack.ToObject(inputData, kdtbl))
            {
                TPM_DELEGATE_KEY_BLOB newBlob
                        = new TPM_DELEGATE_KEY_BLOB();
                Pack.ToObject(outputData,newBlob);

                uint newBlobSize  = Pack.Size(newBlob);

                // The size check tells a real key blob from owner blob bytes that merely parsed;
                // the entry is removed under the old blob and stored again under the new one,
                // because the blob is the dictionary key.
                if (newBlobSize == inputSize)
                {
                    KeyDelegationHandle kdh = _keyDelegateTable[kdtbl];

                    kdh.Blob = newBlob;
                    _keyDelegateTable.Remove(kdtbl);

                    _keyDelegateTable[newBlob] = kdh;

                    return _status = resp.ReturnCode;
                }
            }

            // Input is the new owner delegation blob.
            if (0 == Pack.ToObject(inputData, odtbl))
            {
                TPM_DELEGATE_OWNER_BLOB newBlob 
                        = new TPM_DELEGATE_OWNER_BLOB();
                Pack.ToObject(outputData, newBlob);

                uint newBlobSize  = Pack.Size(newBlob);

                // The same re-keying is done for owner blobs; an input matching neither form
                // leaves every table as it was and still returns the TPM result.
                if (newBlobSize == inputSize)
                {
                    OwnerDelegationHandle odh = _ownerDelegateTable[odtbl];
                    odh.Blob = newBlob;

                    _ownerDelegateTable.Remove(odtbl);

                    _ownerDelegateTable[newBlob] = odh;

                    return _status = resp.ReturnCode;

                }
            }
            
            return _status = resp.ReturnCode;
        }

        /// <summary>
        /// This is the overloaded version ofTPM_Delegate_UpdateVerification for a key delegation blob.
        /// </summary>
        /// <param name="delKeyBlob"></param>
        /// <param name="authHandle"></param>
        /// <param name="outputDelKeyBlob"></param>
        /// <returns></returns>
        public uint Delegate_UpdateVerification(TPM_DELEGATE_KEY_BLOB delKeyBlob, uint authHandle, out TPM_DELEGATE_KEY_BLOB outputDelKeyBlob)
        {
            outputDelKeyBlob = null;
            byte[] outputData;
            uint outSize;

            // The packed size is passed as the input size, so the base routine treats this as a
            // key blob and re-keys the table entry.
            byte[] inputBlob     = Pack.ToBuffer(delKeyBlob);
            uint inputBlobSize   = Pack.Size(delKeyBlob);

            _status  = Delegate_UpdateVerification(inputBlobSize, inputBlob, authHandle, out outSize, out outputData);

            if (_status != 0)
                return _status;

            outputDelKeyBlob = new TPM_DELEGATE_KEY_BLOB();

            // Output is parsed only on success; on failure the returned blob stays null.
            Pack.ToObject(outputData, outputDelKeyBlob);

            return _status;
        }

        /// <summary>
        /// This is the overloaded version ofTPM_Delegate_UpdateVerification for an owner delegation blob.
        /// </summary>
        /// <param name="delOwnerBlob"></param>
        /// <param name="authHandle"></param>
        /// <param name="outputDelOwnerBlob"></param>
        /// <returns></returns>
        public uint Delegate_UpdateVerification(TPM_DELEGATE_OWNER_BLOB delOwnerBlob, uint authHandle, out TPM_DELEGATE_OWNER_BLOB outputDelOwnerBlob)
        {
            outputDelOwnerBlob = null;
            byte[] outputData;
            uint outSize;

            byte[] inputBlob = Pack.ToBuffer(delOwnerBlob);
            uint inputBlobSize = Pack.Size(delOwnerBlob);

            _status = Delegate_UpdateVerification(inputBlobSize, inputBlob, authHandle, out outSize, out outputData);

            if (_status != 0)
                return _status;

            outputDelOwnerBlob = new TPM_DELEGATE_OWNER_BLOB();

            Pack.ToObject(outputData, outputDelOwnerBlob);

            return _status;
        }

        /// <summary>
        /// THis function id used to Update the verification count of an un disabled delegation row.
        /// </summary>
        /// <param name="delegateRow"></param>
        /// <param name="authHandle"></param>
        /// <returns></returns>
        public uint Delegate_UpdateVerification(uint delegateRow, uint authHandle)
        {
            byte[] data;
            uint outputSize;
            // The row index is packed as DR_SIZE bytes, which is the length the base routine uses
            // to tell a row from a blob.
            byte[] inputData     = Pack.ToBuffer(delegateRow);
            uint inputDataSize   = (uint)Globals.DR_SIZE;

            _status = Delegate_UpdateVerification(inputDataSize, inputData, authHandle, out outputSize, out data);

            /* Make sure outputSize and outputData are NULL.
             * This will be returbned when the TPM receives a input as a disabled DelegationRow.
             */
            if (outputSize != 0)
                _logger.LogMessage("TPM_Delegate_UpdateVerification returned invalid OutputSize" + TpmOrdinals.Utils.Common.NEW_LINE +
                                   "Expected OutputSize = 0" + TpmOrdinals.Utils.Common.NEW_LINE +
                                   "Actual OutputSize = " + outputSize + TpmOrdinals.Utils.Common.NEW_LINE,
                                   Utils.Message.Severity.Error);

            if (data != null)
                _logger.LogMessage("TPM_Delegate_UpdateVerification returned invalid OutputData" + TpmOrdinals.Utils.Common.NEW_LINE +
                                   "Expected OutputData = null" + TpmOrdinals.Utils.Common.NEW_LINE +
                                   "Actual OutputData = " + data + TpmOrdinals.Utils.Common.NEW_LINE,
                                   Utils.Message.Severity.Error);

            return _status;
        }

        /// <summary>
        /// This is the overload function of TPM_Delegate_UpdateVerification duint to handle OSAP manually.
        /// </summary>
        /// <param name="inputSize"></param>
        /// <param name="inputData"></param>
        /// <param name="outputSize"></param>
        /// <param name="outputData"></param>
        /// <param name="adipEncryptionScheme"></param>
        /// <returns></returns>
        public uint Delegate_UpdateVerification(uint inputSize, byte[] inputData, out uint outputSize, out byte[] outputData, params ushort[] adipEncryptionScheme)
        {

            outputData = null;
            outputSize = 0;

            // Manually handle OSAP.
            uint authHandle = CreateOSAPOwner(adipEncryptionScheme);
            if (authHandle == BAD_HANDLE)
            {
                _logger.LogMessage("CreateOSAPOwner returned Bad Handle", Utils.Message.Severity.Error);
                return _status;
            }

            
            return _status = Delegate_UpdateVerification(inputSize, inputData, authHandle,
                                                            out outputSize, out outputData);
        }

        /// <summary>
        /// TPM_Delegate_VerifyDelegation  verifies the integrity of an owner or key delegation which was emitted. If the tag is Delegate_Owner
        /// or Delegate_Key then the delegation is verified.
        /// This TPM command does NOT verify the verification counts of the delegation against the family table. The verificationCount is returned
        /// as part of the data but no checking is done.
        /// </summary>
        /// <param name="delKeyBlob"></param>
        /// <returns></returns>
        public uint Delegate_VerifyDelegation(TPM_DELEGATE_KEY_BLOB delKeyBlob)
        {
            byte[] blob      = Pack.ToBuffer(delKeyBlob);
            uint blobSize    = Pack.Size(delKeyBlob);

            _status = Delegate_VerifyDelegation(blobSize, blob);

            return _status;
        }

        /// <summary>
        /// TPM_Delegate_VerifyDelegation  verifies the integrity of an owner or key delegation which was emitted. If the tag is Delegate_Owner
        /// or Delegate_Key then the delegation is verified.
        /// This TPM command does NOT verify the verification counts of the delegation against the family table. The verificationCount is returned
        /// as part of the data but no checking is done.
        /// </summary>
        /// <param name="delOwnerBlob"></param>
        /// <returns></returns>
        public uint Delegate_VerifyDelegation(TPM_DELEGATE_OWNER_BLOB delOwnerBlob)
        {
            byte[] blob     = Pack.ToBuffer(delOwnerBlob);
            uint blobSize   = Pack.Size(delOwnerBlob);

            _status = Delegate_VerifyDelegation(blobSize, blob);

            return _status;
        }

        /// <summary>
        /// TPM_Delegate_VerifyDelegation  verifies the integrity of an owner or key delegation which was emitted. If the tag is Delegate_Owner
        /// or Delegate_Key then the delegation is verified.
        /// This TPM command does NOT verify the verification counts of the delegation against the family table. The verificationCount is returned
        /// as part of the data but no checking is done.
        /// </summary>
        /// <param name="delegationSize"></param>
        /// <param name="delegation"></param>
        /// <returns></returns>
        public uint Delegate_VerifyDelegation(uint delegationSize, byte[] delegation)
        {


            TPM_Delegate_VerifyDelegationReq req = new TPM_Delegate_VerifyDelegationReq();
            TPM_Delegate_VerifyDelegationResp resp = new TPM_Delegate_VerifyDelegationResp();

            req.Delegation = delegation;
            req.DelegationSize = delegationSize;

            // No authorization session is used, and no local table is updated whatever the result.
            TpmGeneral.SendTpmOrdinal(req, resp);

            return _status = resp.ReturnCode;

        }


        /// <summary>
        /// TPM_SetOwnerPointer sets the TPM_PF_DELEGATE.OwnerBlob flag. This flag makes the TPM use the delegated owner blob for authorization purposes.
        /// The owner blob is indexed by the TPM_DELEGATE_TABLE_ROW (delRowIndex) . This function can only be called by an owner or delegate 
        /// (using OIAP and the familyID variable = owner FID)
        /// </summary>
        /// <param name="entityType">Type of Pointer to be set. Will be different from owner,</param>
        /// <param name="entityValue">Which pointer we want to point to.</param>
        /// <returns></returns>
        public uint SetOwnerPointer(ushort entityType, uint entityValue)
        {
            TPM_SetOwnerPointerReq   req  = new TPM_SetOwnerPointerReq();
            TPM_SetOwnerPointerResp resp = new TPM_SetOwnerPointerResp();

            req.EntityType   = entityType;
            req.EntityValue  = entityValue;

            // The command is sent without a session, and the local owner secret changes only when
            // the TPM reports success.
            TpmGeneral.SendTpmOrdinal(req, resp);
            
            if (resp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                // Pointing back to the owner restores the saved real owner secret, so that later
                // owner-authorized commands use the true owner value.
                if (entityType == (ushort)TPM_ENTITY_TYPE.TPM_ET_OWNER)
                {
                    if (_tpmConfig.ConfSession.IsBackupOwnerInstalled)
                    {
                        _tpmConfig.ConfAdmin.OwnerAuthData 
                            = (byte[])_tpmConfig.ConfSession.BackupOwnerAuthData.Clone();
                    }
                    _isOwnerDelegated = false;

                }
                else
                {
                    // The real owner secret is saved only once, on the first switch to a row, so
                    // switching between rows never overwrites the backup with a delegated secret.
                    if (!_tpmConfig.ConfSession.IsBackupOwnerInstalled)
                    {
                        _tpmConfig.ConfSession.BackupOwnerAuthData = (byte[])_tpmConfig.ConfAdmin.OwnerAuthData.Clone();
                        _tpmConfig.ConfSession.IsBackupOwnerInstalled = true;

                    }
                    // The row must have been loaded through Delegate_LoadOwnerDelegation on this
                    // object, or the lookup throws after the TPM has already changed its pointer.
                    _tpmConfig.ConfAdmin.OwnerAuthData 
                        = (byte[])_loadedDelegateTable[entityValue].DelegationAuth.AuthData.Clone();

                    _isOwnerDelegated = true;
                }
            }
            return _status = resp.ReturnCode;
        }
        
        /// <summary>
        /// Helper routine that takes in the row index and calls the real function.
        /// </summary>
        /// <param name="delRowIndex"></param>
        /// <returns></returns>
        public uint SetOwnerPointer(uint delRowIndex)
        {
            // The row index must match a row loaded through Delegate_LoadOwnerDelegation, because
            // its secret becomes the owner secret.
            return _status = SetOwnerPointer((ushort)TPM_ENTITY_TYPE.TPM_ET_DEL_ROW, delRowIndex);
        }

        /// <summary>
        /// helper routine that resets the owner pointer flag back to default.
        /// </summary>
        /// <returns></returns>
        public uint SetOwnerPointer()
        {
            // Entity value zero is sent with the owner type, which restores the backed up owner
            // secret.
            return _status = SetOwnerPointer((ushort)TPM_ENTITY_TYPE.TPM_ET_OWNER, 0);
        }
    }
}
