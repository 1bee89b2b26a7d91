using System;
using System.Text;
using TpmOrdinals;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using static Utils.Message;
using TpmOrdinals.DataType;

namespace TpmUtils
{
    public partial class TpmSession : TpmUtils
    {
        //---------------------------------------------------------
        #region A. ChangeAuthOwner

        /// <summary>
        /// <para>TPM_ChangeAuthOwner changes the authorization data for the TPM
        /// Owner and the SRK. The command protects the transport of the new
        /// AuthData.</para>
        /// <para>Ordinal used : TPM_ChangeAuthOwner.</para>
        /// </summary>
        /// <param name="newAuthData">The new owner authorization data to set;
        /// you can pass "null" to generate one randomly.</param>
        /// <param name="entityType">The entity that uses the new authorization
        /// data; use (ushort)Tpm.TPM_ENTITY_TYPE.TPM_ET_OWNER to mask the 
        /// authorization for the owner; use 
        /// (ushort)Tpm.TPM_ENTITY_TYPE.TPM_ET_SRK to mask the
        /// authorization for the SRK</param>
        /// <param name="initOSAP">A variable length array of booleans, if
        /// the <i>initOSAP</i> parameter is not present, or if its first
        /// value is "true", then the method will use the <i>OSAP</i>
        /// protocol to initialize the session using the contextual data of
        /// the Owner; otherwise it will use the latest OSAP session.</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly.</returns>
        public uint ChangeAuthOwner(
                            ref byte[] newAuthData, 
                            ushort entityType,
                            params bool[] initOSAP)
        {
            TPM_ChangeAuthOwnerReq ordReq =
                new TPM_ChangeAuthOwnerReq();
            TPM_ChangeAuthOwnerResp ordResp = 
                new TPM_ChangeAuthOwnerResp();

/* 11.1.1 - If initOSAP is present and TRUE or not present
 * 
 * 1. If initOSAP is TRUE | not present then
	a. The TPM MUST use OSAP protocol to create the session, using the
	   contextual data of the included AuthData
*/
            if ((initOSAP.Length == 0) || (initOSAP[0]))
            {
                _status = CreateOSAPOwner();
                if (_status == BAD_HANDLE) return _status;
            }

/* 11.1.1 - The TPM MUST ask the owner to enter the following at the
 *          beginning of the command:
 *	b. Ordinal - TPM_PROTECTED_ORDINAL
 *	c. ProtocolID - TPM_PID_OSAP or TPM_PID_ADIP
 *	d. NewAuth - the encrypted version of the new authorization digest
 *	e. EntityType - the entity type to be changed
 */

            ordReq.ProtocolID = (ushort)TPM_PROTOCOL_ID._TPM_PROTOCOL_ID.TPM_PID_ADCP;
            if (newAuthData == null)
            {
                newAuthData = new byte[20];
                System.Security.Cryptography.RandomNumberGenerator rnd =
                    System.Security.Cryptography.RandomNumberGenerator.Create();
                rnd.GetBytes(newAuthData);
            }
            ordReq.NewAuth = EncryptAuthData(
                                new TPM_AUTHDATA(newAuthData),
                                LatestOsapSessionHandle);
            ordReq.EntityType = entityType;

            TPM_KEY_HANDLE_LIST allSessionsHandlesSaved = 
                        _tpmAdmin.GetLoadedSessions;
            TPM_KEY_HANDLE_LIST allDSessionsHandlesSaved =
                        _tpmAdmin.GetLoadedDelegate;
            TPM_KEY_HANDLE_LIST allTSessionsHandlesSaved =
                        _tpmAdmin.GetLoadedTransports;
            TPM_KEY_HANDLE_LIST allContextHandlesSaved =
                        _tpmAdmin.GetLoadedContext;

            _status = SendTpmOrdinalUsingOSAP(
                                    ordReq, 
                                    ordResp, 
                                    LatestOsapSessionHandle, 
                                    new Byte[] { });

            if (ordResp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
            {
/* 11.1.2 - Actions
 *
 * 1. TPM sets ownerAuth to NewAuth
 * 2. Flush all authorization sessions
 */
                // Remove all dsap sessions
                if(_tpmAdmin.GetLoadedDelegate.Loaded != 0)
                    _logger.AddFailureMessage("TPM reports that some " +
                        "Delegate Sessions are still loaded");
                else if (allDSessionsHandlesSaved.Loaded != 0)
                foreach (uint handle in 
                            allDSessionsHandlesSaved.Handle)
                    UpdateSessionStore(handle);

                // Remove all oiap/osap sessions
                if(_tpmAdmin.GetLoadedSessions.Loaded != 0)
                    _logger.AddFailureMessage("TPM reports that some " +
                        "Authorization Sessions are still loaded");
                else if (allSessionsHandlesSaved.Loaded != 0)
                foreach (uint handle in 
                            allSessionsHandlesSaved.Handle)
                    UpdateSessionStore(handle);

                // Check if any transport session is still loaded
                if (_tpmAdmin.GetLoadedTransports.Loaded != 0)
                    _logger.AddFailureMessage("TPM reports that some " +
                        "Transport Sessions are still loaded");
                else if (allTSessionsHandlesSaved.Loaded != 0)
                    foreach (uint handle in
                                allTSessionsHandlesSaved.Handle)
                        UpdateTransportStore(handle);
            }
            else
            {
/* 11.1.3 - Error code response section
 *
 * 1. If the TPM Owner is attempting to clear the existing value,
 *    no authorization is terminated
 * 2. no authorization is terminated
 */
                if (!_tpmAdmin.GetLoadedDelegate.Equals(allDSessionsHandlesSaved))
                    _logger.AddFailureMessage("some delegate session are missing" +
                        " after TPM_ChangeAuthOwner succeeded");
                if(!_tpmAdmin.GetLoadedSessions.Equals(allSessionsHandlesSaved))
                    _logger.AddFailureMessage("some authorization session are " +
                        "missing after TPM_ChangeAuthOwner succeeded");
                if(!_tpmAdmin.GetLoadedTransports.Equals(allTSessionsHandlesSaved))
                    _logger.AddFailureMessage("some transport session are " +
                        "missing after TPM_ChangeAuthOwner succeeded");
            }

            return ordResp.ReturnCode;
        }

        #endregion
        //---------------------------------------------------------
        #region B. ChangeAuthAsymStart

        /// <summary>
        /// <para>TPM_ChangeAuthAsymStart creates an asymmetric encryption key
        /// pair that is used to change the authorization data of an existing
        /// Entity Type. For any Entity Type but the SRK, the requesting
        /// intelligence only needs the authorization data for the designated
        /// parent key. For the SRK, the TPM Owner’s authorization is required.
        /// In both cases TPM_ChangeAuthAsymFinish requires that the AuthData be
        /// specified when it completes. TPM_ChangeAuthAsymStart can use OIAP if
        /// the establishment of a shared secret is not require; but OSAP 
        /// sessions can be used as well (the sessions being ended at the 
        /// conclusion of TPM_ChangeAuthAsymStart).</para>
        /// <para>TPM_ChangeAuthAsymFinish completes the change of authorization
        /// command. This command does the following: 1) validates the required
        /// authorizations and 2) encrypts the new authorization secret and 3)
        /// returns the encrypted new authorization secret.</para>
        /// <para>Ordinal used :
        /// TPM_ChangeAuthAsymStart, TPM_ChangeAuthAsymFinish.</para>
        /// </summary>
        /// <param name="idHandle">The handle for the loaded identity key.</param>
        /// <param name="antiReplay">The nonce used as replay prevention.</param>
        /// <param name="tempKey">A TPM_KEY_PARMS structure containing the
        /// parameters of the RSA key; it MUST belong to one in this list :
        /// TPM_ALG_RSA, TPM_ALG_AES128, TPM_ALG_SYMMETRIC.</param>
        /// <param name="authHandle">The authorization session handle used for
        /// authorization of idhandle.</param>
        /// <param name="certifyInfo">If the command execution is successful
        /// this parameter will contain a text documenting other described
        /// features of the temporal key (see specification for more
        /// details).</param>
        /// <param name="sig">If the command execution is successful this
        /// parameter will contain a signature on the temporary key done with
        /// the identity key.</param>
        /// <param name="ephHandle">If the command execution is successful
        /// this parameter will contain the handle of the newly created
        /// ephemeral public key for the use in the related ordinal
        /// TPM_ChangeAuthAsymFinish.</param>
        /// <param name="rtempKey">A TPM_KEY structure that contains the newly
        /// created ephemeral public key (in the field <i>PubKey</i>).</param>
        /// <param name="result">If the verification of the signature obtained
        /// from the TPM is done successfully this parameter will be set to
        /// "true"; "false" on the contrary. </param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly.</returns>
        public uint ChangeAuthAsymStart(
                                uint idHandle,
                                TPM_NONCE antiReplay,
                                TPM_KEY_PARMS tempKey,
                                uint authHandle,
                                out TPM_CERTIFY_INFO certifyInfo,
                                out Byte[] sig,
                                out uint ephHandle,
                                out TPM_KEY rtempKey,
                                out bool result)
        {
            TPM_ChangeAuthAsymStartReq ordReq =
                new TPM_ChangeAuthAsymStartReq();
            TPM_ChangeAuthAsymStartResp ordResp =
                new TPM_ChangeAuthAsymStartResp();

            certifyInfo = null;
            sig = null;
            ephHandle = BAD_HANDLE;
            rtempKey = null;
            result = false;

            ordReq.IdHandle = idHandle;
            ordReq.AntiReplay = antiReplay;
            ordReq.TempKey = tempKey;

            if (!_tpmStorage.LoadedKeys.ContainsKey(idHandle))
            {
                _logger.LogMessage("Identity Key is not loaded!", 
                                            Severity.Error);
                return (uint)TPM_RESULT.TPM_INVALID_KEYHANDLE;
            }

       /* According to TPM Specification 1.2 this command may be performed
        * using OIAP or OSAP - Refer to Part 3 - section 24.1.2
        * - OIAP and OSAP are two forms of the same command for two different
        *   potential TPM implementations of this feature
        */
            if (_tpmStorage.LoadedKeys[idHandle].Key.AuthDataUsage ==
                    (byte)TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER)
            {
                ordReq.Tag = (ushort)TPM_Tag.TPM_TAG_RQU_COMMAND;

                TpmGeneral.SendTpmOrdinal(ordReq, ordResp);
            }
            else
            {
                if(IsOSAPSession(authHandle))
                    TpmGeneral.SendTpmOrdinal(ordReq, ordResp, authHandle);
                else
                    TpmGeneral.SendTpmOrdinal(ordReq, ordResp, authHandle,
                        _tpmStorage.LoadedKeys[idHandle].DataUsageAuth);
            }

            if (ordResp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                rtempKey = ordResp.TempKey;

                TPM_CERTIFY_INFO rcertifyInfo =
                    new TPM_CERTIFY_INFO(rtempKey);

                rcertifyInfo.Data = antiReplay;
                rcertifyInfo.PubkeyDigest.Digest =
                                TpmCrypto.CreateSHA1(
                                ordResp.TempKey.PubKey.Key);

                sig = ordResp.Sig;

                result = TpmCrypto.VerifySignature(
                                    idHandle,
                                    TpmCrypto.CreateSHA1(
                                    TpmOrdinals.Utils.Pack.ToBuffer(rcertifyInfo)),
                                    sig);

                ephHandle = ordResp.EphHandle;
                certifyInfo = ordResp.CertifyInfo;

                if (_tpmStorage.IsTpmKeyLoaded(ordResp.EphHandle)){
                    TPMConfig.TpmStorage.KeyHandle keyHandle =
                        new TPMConfig.TpmStorage.KeyHandle();
                    keyHandle.Key = rtempKey;
                    _tpmStorage.LoadedKeys.Add(ordResp.EphHandle,
                        keyHandle);
                }
                else
                    _logger.AddFailureMessage("EphHandle is not reported loaded "+
                        "by the TPM");

                if((rtempKey.EncDataSize != 0)&&(rtempKey.EncData != null))
                    _logger.AddFailureMessage("EncaDataSize was not set to 0");

                if (! certifyInfo.Equals(rcertifyInfo)){
                    _logger.AddFailureMessage("Mismatch in TPM_CERTIFY_INFO structure");
                    _logger.AddFailureMessage("The expected TPM_CERTIFY_INFO " +
                        "should have been:" + Common.NEW_LINE +
                        rcertifyInfo.ToString() + Common.NEW_LINE +
                        "The received TPM_CERTIFY_INFO was:" + Common.NEW_LINE +
                        ordResp.CertifyInfo.ToString());
                }
                if (rtempKey.AlgorithmParms.AlgorithmID !=
                           (byte)TPM_ALGORITHM_ID.TPM_ALG_RSA)
                    _logger.AddFailureMessage("Algorithm in TPM_KEY_PARMS "+ 
                        "structure was not TPM_ALG_RSA" + Common.NEW_LINE +
                        "Algorithm was " + Common.AlgorithmIdOutput(
                        rtempKey.AlgorithmParms.AlgorithmID));
                if (rtempKey.AlgorithmParms.EncScheme !=
                         (byte)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1)
                    _logger.AddFailureMessage("Encryption Scheme in TPM_KEY_PARMS "+
                        "structure was not TPM_ES_RSAESOAEP_SHA1_MGF1" + 
                        Common.NEW_LINE + "Encryption Scheme was " + 
                        Common.EncSchemeOutput(
                        rtempKey.AlgorithmParms.EncScheme));
                if (rtempKey.AlgorithmParms.SigScheme !=
                            (byte)TPM_SIG_SCHEME.TPM_SS_NONE)
                    _logger.AddFailureMessage("Signature Scheme in TPM_KEY_PARMS "+
                        "structure was not TPM_SS_NONE" + Common.NEW_LINE +
                        "Signature Scheme was " + Common.SigSchemeOutput(
                        rtempKey.AlgorithmParms.SigScheme));
                if (rtempKey.AlgorithmParms.AlgorithmID !=
                           (byte)TPM_ALGORITHM_ID.TPM_ALG_RSA)
                    _logger.AddFailureMessage("Algorithm in TPM_KEY_PARMS " + 
                        "structure was not TPM_ALG_RSA" + Common.NEW_LINE +
                        "Algorithm was " + Common.AlgorithmIdOutput(
                        rtempKey.AlgorithmParms.AlgorithmID));
                if (rtempKey.AlgorithmParms.EncScheme !=
                         (byte)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1)
                    _logger.AddFailureMessage("Encryption Scheme in " +
                        "TPM_KEY_PARMS structure was not " +
                        "TPM_ES_RSAESOAEP_SHA1_MGF1" + Common.NEW_LINE +
                        "Encryption Scheme was " + Common.EncSchemeOutput(
                        rtempKey.AlgorithmParms.EncScheme));
                if (rtempKey.KeyLength != tempKey.RsaKeyParms.KeyLength)
                    _logger.AddFailureMessage("RSA Key length in " +
                        "TPM_KEY_PARMS structure was not the requested one: " +
                        tempKey.RsaKeyParms.KeyLength + Common.NEW_LINE +
                        "RSA Key length was " + rtempKey.KeyLength);

                if (Convert.ToBoolean(certifyInfo.KeyFlags & 0x01))
                    _logger.AddFailureMessage("Redirection flag was set in " +
                        "TPM_CERTIFY_INFO structure");
                if (Convert.ToBoolean(certifyInfo.KeyFlags & 0x02))
                    _logger.AddFailureMessage("Migratable flag was set in " +
                        "TPM_CERTIFY_INFO structure");
                if (!Convert.ToBoolean(certifyInfo.KeyFlags & 0x04))
                    _logger.AddFailureMessage("Volatile flag was not set in " +
                        "TPM_CERTIFY_INFO structure");
                if (certifyInfo.KeyUsage !=
                            (ushort)TPM_KEY_USAGE.TPM_KEY_AUTHCHANGE)
                    _logger.AddFailureMessage("Key Usage was not set to " +
                        "TPM_KEY_AUTHCHANGE in TPM_CERTIFY_INFO structure");
                if (certifyInfo.AuthDataUsage !=
                            (byte)TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER)
                    _logger.AddFailureMessage("Key AuthDataUsage was not set to "+
                        "TPM_AUTH_NEVER in TPM_CERTIFY_INFO structure");
                if (certifyInfo.PCRInfoSize != 0)
                    _logger.AddFailureMessage("PCR Info Size was not set to "+
                        "zero in TPM_CERTIFY_INFO structure");
                if (certifyInfo.ParentPCRStatus != (byte)BOOL.FALSE)
                    _logger.AddFailureMessage("ParentPCRStatus was not set to "+
                        "FALSE in TPM_CERTIFY_INFO structure");
            }

            return ordResp.ReturnCode;
        }

         // ---------------
        /// <summary>
        /// <para>TPM_ChangeAuthAsymFinish completes the change of 
        /// authorization command. This command does the following: 
        /// 1) validates the required authorizations,
        /// 2) encrypts the new authorization secret and 
        /// 3) returns the encrypted new authorization secret.</para>
        /// <para>Ordinal used : TPM_ChangeAuthAsymFinish.</para>
        /// </summary>
        /// <param name="parentHandle">The handle for the parent of the loaded 
        /// Entity Type.</param>
        /// <param name="ephHandle">The handle to the ephemeral key. This is the 
        /// same value that TPM_ChangeAuthAsymStart produced in the parameter 
        /// table entry ephHandle</param>
        /// <param name="entityType">The entity that uses the new authorization 
        /// data; use TPM_ET_OWNER | TPM_ET_ENDORSEMENT | TPM_ET_SRK
        /// | TPM_ET_KEY to mask the authorization for the one of the entity
        /// belonging to  the enum TPM_ENTITY_TYPE_GEN</param>
        /// <param name="newAuthLink">
        /// <para>This is the HMAC calculation allowing the TPM to validate 
        /// the AuthData being inserted using 
        /// TPM_ChangeAuthAsymStart (see parameter table for proper definition)
        /// .</para>
        /// <para><b>NOTE:</b> It is very important to note that the size of the 
        /// TPM_DIGEST structure is 20 bytes, and it is used to contain the newAuthLink SHA1 hash. </para>
        /// </param>
        /// <param name="encNewAuth">The new AuthData encrypted with the PUBEK</param>
        /// <param name="encData">The data containing encNewAuth and some nonce
        /// values, encrypted with the ephemeral public 
        /// key (temporary key) obtained from the previous related ordinal
        /// TPM_ChangeAuthAsymStart</param>
        /// <param name="authHandle">The authorization session handle used for 
        /// parentHandle</param>
        /// <param name="outData">If the execution of the command is successful
        /// this parameter will be set to the public key containing the newly
        /// changed authorization data </param>
        /// <param name="saltNonce">If the execution of the command is successful
        /// this parameter will be set to the nonce used by the TPM for this
        /// command</param>
        /// <param name="changeProof">If the execution of the command is
        /// successful this parameter will be set to an HMAC authorizing the 
        /// change of AuthData value</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint ChangeAuthAsymFinish(
                                uint parentHandle,
                                uint ephHandle,
                                TPM_ENTITY_TYPE._TPM_ENTITY_TYPE entityType,
                                TPM_DIGEST newAuthLink,
                                byte[] encNewAuth,
                                byte[] encData,
                                uint authHandle,
                                out byte[] outData,
                                out TPM_NONCE saltNonce,
                                out TPM_DIGEST changeProof)
        {
            TPM_ChangeAuthAsymFinishReq ordReq =
                new TPM_ChangeAuthAsymFinishReq();
            TPM_ChangeAuthAsymFinishResp ordResp =
                new TPM_ChangeAuthAsymFinishResp();

            outData = null;
            saltNonce = null;
            changeProof = null;

            ordReq.ParentHandle = parentHandle;
            ordReq.EphHandle = ephHandle;
            ordReq.EntityType = (ushort) entityType;
            ordReq.NewAuthLink =  newAuthLink;
            ordReq.EncNewAuth = encNewAuth;
            ordReq.NewAuthSize = (uint) ordReq.EncNewAuth.Length;
            ordReq.EncData = encData;
            ordReq.EncDataSize = (uint) encData.Length;

            if (parentHandle != (uint)TPM_KEY_HANDLES.TPM_KH_OWNER){
                if (!_tpmStorage.LoadedKeys.ContainsKey(parentHandle)){
                    _logger.LogMessage("The parent key used for the " +
                        "input data is not loaded!", Severity.Error);
                    return (uint)TPM_RESULT.TPM_INVALID_KEYHANDLE;
                }
            }
           /* 
            * According to TPM Specification 1.2 this command may be performed
            * using OIAP or OSAP - Refer to Part 3 - section 24.1.2
            */

            if ((_tpmStorage.LoadedKeys.ContainsKey(parentHandle)) 
                && (_tpmStorage.LoadedKeys[parentHandle].Key.AuthDataUsage 
                    
                    ==
                    (byte) TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER))
            {
                ordReq.Tag = (ushort) TPM_Tag.TPM_TAG_RQU_COMMAND;

                TpmGeneral.SendTpmOrdinal(ordReq, ordResp);
            }
            else
            {
                if (IsOSAPSession(authHandle))
                    TpmGeneral.SendTpmOrdinal(ordReq, ordResp, authHandle);
                else if (parentHandle == (uint) TPM_KEY_HANDLES.TPM_KH_SRK)
                    TpmGeneral.SendTpmOrdinal(ordReq, ordResp, authHandle,
                                                           _tpmConfig.ConfAdmin.OwnerAuthData);
                else
                    TpmGeneral.SendTpmOrdinal(ordReq, ordResp, authHandle,
                        _tpmStorage.LoadedKeys[parentHandle].DataUsageAuth);
            }

            if (ordResp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                outData = ordResp.OutData;
                saltNonce = ordResp.SaltNonce;
                changeProof = ordResp.ChangeProof;
            }

            return ordResp.ReturnCode;
        }
        //-----------

        /// <summary>
        /// Performs the "TPM_ChangeAuthAsymFinish" manufacturing action to
        /// change the AuthData value. This function CAN be used where OSAP or 
        /// OIAP established shared secrets are required. 
        /// </summary>
        /// <param name="parentHandle">The handle for the parent of the 
        /// loaded Entity Type</param>
        /// <param name="ephHandle">The handle to the ephemeral key. This is the
        /// same value that TPM_ChangeAuthAsymStart produced in the parameter 
        /// table entry ephHandle</param>
        /// <param name="entityType">The entity that uses the new authorization 
        /// data; use TPM_ET_OWNER | TPM_ET_ENDORSEMENT | TPM_ET_SRK
        /// | TPM_ET_KEY to mask the authorization for the one of the entity
        /// belonging to  the enum TPM_ENTITY_TYPE_GEN</param>
        /// <param name="tempKey">The TPM_KEY structure obtained from the 
        /// TPM_ChangeAuthAsymStart operation containing the public portion of
        /// the temporary key</param>
        /// <param name="currentAuth">The current authorization value to be 
        /// changed</param>
        /// <param name="newAuth">The new authorization value</param>
        /// <param name="encData">The TPM encrypted data blob containing 
        /// encNewAuth</param>
        /// <param name="authHandle">The authorization session handle used for
        /// parentHandle</param>
        /// <param name="outData">If the execution of the command is successful
        /// this parameter will be set to the public key containing the newly
        /// changed authorization data </param>
        /// <param name="saltNonce">If the execution of the command is successful
        /// this parameter will be set to the nonce used by the TPM for this
        /// command</param>
        /// <param name="changeProof">If the execution of the command is 
        /// successful this parameter will be set to an HMAC authorizing the 
        /// change of AuthData value</param>
        /// <param name="result">If the execution of the command is 
        /// successful this parameter will be set to "true" , or be set to
        /// "false" on the contrary</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint ChangeAuthAsymFinish(
                              uint parentHandle,
                              uint ephHandle,
                              TPM_ENTITY_TYPE._TPM_ENTITY_TYPE entityType,
                              TPM_KEY tempKey,
                              byte[] currentAuth,
                              byte[] newAuth,
                              byte[] encData,
                              uint authHandle,
                              out byte[] outData,
                              out TPM_NONCE saltNonce,
                              out TPM_DIGEST changeProof,
                              out bool result)
        {
            result = false;

            TPM_DIGEST newAuthLink = new TPM_DIGEST();
            newAuthLink.Digest = TpmCrypto.CreateHMACSHA1(currentAuth, newAuth);

            TPM_CHANGEAUTH_VALIDATE ValidateStruct = new TPM_CHANGEAUTH_VALIDATE();
            ValidateStruct.NewAuthSecret = new TPM_AUTHDATA(newAuth);
            _tpmStorage.Rng.NextBytes(ValidateStruct.N1.Nonce);

            byte[] encNewAuth = TpmCrypto.EncryptSecret(tempKey,
                TpmOrdinals.Utils.Pack.ToBuffer(ValidateStruct));

            _status = ChangeAuthAsymFinish(parentHandle, ephHandle, entityType, 
                newAuthLink, encNewAuth, encData, authHandle, out outData, 
                out saltNonce, out changeProof);

            if (_status == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                result = TpmGeneral.IsEqual(
                                   changeProof.Digest,
                                   TpmCrypto.CreateHMACSHA1(
                                        ValidateStruct.NewAuthSecret.AuthData,
                                        TpmGeneral.Concatenate(
                                            saltNonce.Nonce,
                                            ValidateStruct.N1.Nonce)));

                if (_tpmStorage.IsTpmKeyLoaded(ephHandle))
                    _logger.AddFailureMessage("TPM_KEY_AUTHCHANGE key was not destroyed");
            }

            return _status;
        }

        /// <summary>
        /// Performs the sequence TPM_ChangeAuthAsymStart followed by
        /// TPM_ChangeAuthAsymFinish. This function can be used where OSAP or OIAP
        /// established shared secrets are required. The OIAP session will take the
        /// AuthData value of both the parent and the encrypting key in order to
        /// calculate the required HMAC for authorization. OSAP will establish a
        /// shared secret based on the contextual AuthData of the indentity key(idHandle)
        /// </summary>
        /// <param name="idHandle">The handle for the loaded identity key</param>
        /// <param name="antiReplay">The nonce used as replay prevention</param>
        /// <param name="tempKey">The public information of the key to be certified</param>
        /// <param name="authHandle">The authorization session handle used for
        /// authorization of idhandle</param>
        /// <param name="parentHandle">The handle for the parent of the Entitiy Type
        /// current loaded </param>
        /// <param name="entityType">The Entity to which the new authorization value
        /// will be assigned</param>
        /// <param name="currentAuth">The current
        /// authorization data of the entity whose AuthData is being changed</param>
        /// <param name="newAuth">The new AuthData value to be assigned</param>
        /// <param name="encData">The data encrypted by the TPM for validation (see
        /// parameter table for the correct format and substructure of the data to
        /// be encrypted)</param>
        /// <param name="outData">If the execution of the command is successful
        /// this parameter will be set to the the encrypted version of the new
        /// authorization data</param>
        /// <param name="saltNonce">If the execution of the command is successful
        /// this parameter will be set to the nonce used by the TPM for this
        /// command</param>
        /// <param name="changeProof">If the execution of the command is
        /// successful this parameter will be set to an HMAC authorizing the
        /// change of AuthData value</param>
        /// <param name="result">"True" if the execution of the command is
        /// successful, "false" on the contrary</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint ChangeAuthAsym(
                              uint idHandle,
                              TPM_NONCE antiReplay,
                              TPM_KEY_PARMS tempKey,
                              uint authHandle,
                              uint parentHandle,
                              TPM_ENTITY_TYPE._TPM_ENTITY_TYPE entityType,
                              byte[] currentAuth,
                              byte[] newAuth,
                              byte[] encData,
                              out byte[] outData,
                              out TPM_NONCE saltNonce,
                              out TPM_DIGEST changeProof,
                              out bool result)
        {
            result = false;

            outData = null;
            saltNonce = null;
            changeProof = null;

            TPM_CERTIFY_INFO certifyInfo;
            byte[] sig;
            uint ephHandle;
            TPM_KEY rtempKey;

            byte cSession = _continueSession;

            _continueSession = 0x01;

            _status = ChangeAuthAsymStart(
                                idHandle,
                                antiReplay,
                                tempKey,
                                authHandle,
                                out certifyInfo,
                                out sig,
                                out ephHandle,
                                out rtempKey,
                                out result);

            if (_status != (uint)TPM_RESULT.TPM_SUCCESS)
            {
                _continueSession = cSession;
                return _status;
            }

            _status = ChangeAuthAsymFinish(
                                parentHandle,
                                ephHandle,
                                entityType,
                                rtempKey,
                                currentAuth,
                                newAuth,
                                encData,
                                authHandle,
                                out outData,
                                out  saltNonce,
                                out  changeProof,
                                out result);

            _continueSession = cSession;

            return _status;
        }

        #endregion
        //---------------------------------------------------------
        #region C. EstablishTransport

        /// <summary>
        /// TPM_EstablishTransport establishes an authorization session using OIAP 
        /// or OSAP. The secret parameter of TPM_EstablishTransport is either the 
        /// public key of the data’s recipient (wrapped or seal related commands)
        /// or the entity used for wrapping and sealing  (unwrapping or unsealing).
        /// </summary>
        /// <param name="encHandle">The handle of the key to use to secure the 
        /// establishment of the transport session</param>
        /// <param name="transPublic">1. The parameters of the Public Transport 
        /// Session</param>
        /// <param name="secret">2. A secret known only to the caller and the TPM, 
        /// known as the Shared KE Secret. It MUST be 160 bits in length. This
        /// secret is used to 
        /// generate the Shared Secret. Details on the use of 
        /// Shared KE Secret and Shared Secret is in the TPM Key Management Task Forces
        /// publication “TPM Key Management Use Case Document”</param>
        /// <param name="transHandle">If the execution of the command will
        /// be successfully, this parameter will be filled in with the handle
        /// of the authorization session created by the command</param>
        /// <param name="locality">If the execution of the command will
        /// be successfully, this parameter will be filled in with the value
        /// of the locality bitmap associated with the transport session</param>
        /// <param name="currentTicks">If the execution of the command will
        /// be successfully, this parameter will be filled in with the current
        /// setting of the timing tick structure for the TPM</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint EstablishTransport(
                            uint encHandle, 
                            TPM_TRANSPORT_PUBLIC transPublic,
                            Byte[] secret, 
                            out uint transHandle,
                            out uint locality,
                            out TPM_CURRENT_TICKS currentTicks)
        {
            TPM_EstablishTransportReq ordReq =
                new TPM_EstablishTransportReq();
            TPM_EstablishTransportResp ordResp =
                new TPM_EstablishTransportResp();

            uint authHandle = BAD_HANDLE;

            ordReq.EncHandle = encHandle;
            ordReq.TransPublic.AlgId = transPublic.AlgId;
            ordReq.TransPublic.TransAttributes =
                    transPublic.TransAttributes;
            ordReq.TransPublic.EncSchem = transPublic.EncSchem;

            if ((encHandle == (uint) TPM_KEY_HANDLES.TPM_KH_TRANSPORT) ||
                ( (_tpmStorage.LoadedKeys.ContainsKey(encHandle))&&
                    (_tpmStorage.LoadedKeys[encHandle].Key.AuthDataUsage ==
                    (byte)TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER) )
               )
            {
                ordReq.Tag = (ushort)TPM_Tag.TPM_TAG_RQU_COMMAND;

                if (encHandle == (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT)
                    ordReq.Secret = secret;
                else
                {
                    TPM_TRANSPORT_AUTH transportAuth = new TPM_TRANSPORT_AUTH();
                    transportAuth.AuthData.AuthData = secret;
                    Byte[] encodeAuth = 
                        TpmCrypto.EncryptSecret(encHandle,
                        TpmOrdinals.Utils.Pack.ToBuffer(transportAuth));

                    if (encodeAuth == null)
                    {
                        _logger.LogMessage(
                            "Can't encrypt the secret using public part of the key", 
                            Severity.Error);

                        transHandle = BAD_HANDLE;
                        locality = 0;
                        currentTicks = null;

                        return (uint)TPM_RESULT.TPM_AUTHFAIL;
                    }

                    ordReq.Secret = encodeAuth;
                }

                ordReq.SecretSize = Convert.ToUInt32(ordReq.Secret.Length);

                SendTpmOrdinal(ordReq, ordResp);
            }
            else
            {
                TPM_TRANSPORT_AUTH transportAuth = new TPM_TRANSPORT_AUTH();
                transportAuth.AuthData.AuthData = secret;
                Byte[] encodeAuth = 
                        TpmCrypto.EncryptSecret(encHandle,
                        TpmOrdinals.Utils.Pack.ToBuffer(transportAuth));

                if (encodeAuth == null)
                {
                    _logger.LogMessage(
                        "Can't encrypt the secret using public part of the key", 
                        Severity.Error);

                    transHandle = BAD_HANDLE;
                    locality = 0;
                    currentTicks = null;

                    return (uint)TPM_RESULT.TPM_AUTHFAIL;
                }

                ordReq.Secret = encodeAuth;
                ordReq.SecretSize = Convert.ToUInt32(ordReq.Secret.Length);

                if (Osap)
                {
                    _logger.LogMessage(
                        "Start OSAP session creation pointed to the Key",
                        Severity.Informational);

                    authHandle = CreateOSAPKeyHandle(
                        _tpmStorage.LoadedKeys[encHandle].DataUsageAuth,
                            encHandle);
                }
                if (Oiap)
                {
                    _logger.LogMessage( 
                        "Start OIAP session creation",
                        Severity.Informational);

                    authHandle = CreateOIAP();
                }

                if (authHandle != BAD_HANDLE)
                {
                    _status = FillSessionTrailer1(
                        ordReq,
                        _tpmStorage.LoadedKeys[encHandle].DataUsageAuth,
                        authHandle,
                        _continueSession);

                    if (_status == (uint)TPM_RESULT.TPM_AUTHFAIL)
                        _logger.LogMessage(
                            "Failed to fill Authorization Session Trailer",
                            Severity.Error);

                    SendTpmOrdinal(ordReq, ordResp);

                    if (ordResp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
                    {
                        UpdateTransportStore(
                            ordReq, ordResp, secret,
                            out transHandle,
                            out locality,
                            out currentTicks);

                        if (Convert.ToBoolean(
                                ordReq.TransPublic.TransAttributes & 
                                (uint)TPM_TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_EXCLUSIVE))
                        {
                            ForceTransportUse = true;
                        }

                        ContinueTransport = 0x01;
                        _status = VerifySessionTrailer1(
                                        ordResp,
                                        _tpmStorage.LoadedKeys[encHandle].DataUsageAuth,
                                        authHandle);

                        if (Convert.ToBoolean(
                            ordReq.TransPublic.TransAttributes &
                            (uint)TPM_TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_EXCLUSIVE))
                        {
                            ForceTransportUse = false;
                        }

                        ContinueTransport = 0x00;

                        if (_status == (uint)TPM_RESULT.TPM_AUTHFAIL)
                            _logger.LogMessage(
                                "Verification of Authorization Session"+
                                " Trailer Failed!!",
                                Severity.Error);
                        else
                            _logger.LogMessage(
                                "Verification of Authorization Session"+
                                " Trailer Succeeded!!",
                                Severity.Informational);

                        return ordResp.ReturnCode;
                    }
                    else
                    {
                        UpdateSessionStore(authHandle);
                    }
                }
                else
                {
                    if (Osap)
                        _logger.LogMessage(
                            "Can't create a new OSAP session pointed to the Key" +
                            " - Error: " + Status,
                            Severity.Error);
                    if (Oiap)
                        _logger.LogMessage(
                            "Can't create a new OIAP session" +
                            " - Error: " + Status,
                            Severity.Error);

                    transHandle = BAD_HANDLE;
                    locality = 0;
                    currentTicks = null;

                    return (uint)TPM_RESULT.TPM_AUTHFAIL;
                }
            }

            if (ordResp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
                UpdateTransportStore(
                                ordReq, ordResp, secret, 
                                out transHandle, 
                                out locality,
                                out currentTicks);
            else
            {
                transHandle = BAD_HANDLE;
                locality = 0;
                currentTicks = null;
            }

            return ordResp.ReturnCode;
        }

        /// <summary>
        /// Call the method "EstablishTransport" using the default transport 
        /// session handle and the following parameters:
        /// </summary>
        /// <param name="transPublic">
        /// <para>Params of the Public Transport Session
        /// <para>TPM_TRANSPORT_ENCRYPT : use TPM_CC_EncryptRSA/TPM_CC_EncryptSym to get encrypted secret</para>
        /// <para>TPM_TRANSPORT_ALG_XOR : The TPM MUST use XOR encryption (symmetric)</para>
        /// <para>TPM_TRANSPORT_EXCLUSIVE : Accept a single TPM_ExecuteTransport with TPM_TRANSPORT_EXCLUSIVE</para>
        /// <para>TPM_TRANSPORT_LOG : Accept a single or multiple TPM_ExecuteTransport with TPM_TRANSPORT_LOG</para>
        /// <para>TPM_TPM_ENC_SCHEME : Use the default encryption scheme for secret blobs</para>
        /// </param>
        /// <param name="secret">The secret to use for the encryption of the 
        /// following TPM_ExecuteTransport</param>
        /// <param name="transHandle">If the execution of the command will
        /// be successfully, this parameter will be filled in with the handle
        /// of the authorization session created by the command</param>
        /// <param name="locality">If the execution of the command will
        /// be successfully, this parameter will be filled in with the value
        /// of the locality bitmap associated with the transport session</param>
        /// <param name="currentTicks">If the execution of the command will
        /// be successfully, this parameter will be filled in with the current
        /// setting of the timing tick structure for the TPM</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint EstablishTransport(
            TPM_TRANSPORT_PUBLIC transPublic,
            Byte[] secret, 
            out uint transHandle,
            out uint locality,
            out TPM_CURRENT_TICKS currentTicks)
        {
            return EstablishTransport(
                            (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT, 
                            transPublic,
                            secret,
                            out transHandle,
                            out locality,
                            out currentTicks);
        }

        /// <summary>
        /// Call the method "EstablishTransport" using the default transport 
        /// session handle and the following parameters:
        /// </summary>
        /// <param name="transHandle">If the execution of the command will
        /// be successfully, this parameter will be filled in with the handle
        /// of the authorization session created by the command</param>
        /// <param name="locality">If the execution of the command will
        /// be successfully, this parameter will be filled in with the value
        /// of the locality bitmap associated with the transport session</param>
        /// <param name="currentTicks">If the execution of the command will
        /// be successfully, this parameter will be filled in with the current
        /// setting of the timing tick structure for the TPM</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint EstablishTransport(
            out uint transHandle, 
            out uint locality,
            out TPM_CURRENT_TICKS currentTicks)
        {
            TPM_TRANSPORT_PUBLIC transPublic = new TPM_TRANSPORT_PUBLIC();
            transPublic.TransAttributes = 0;

            Byte[] secret = new Byte[20];
            Rng.NextBytes(secret);

            return EstablishTransport(
                        transPublic,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }

        /// <summary>
        /// Call the method "EstablishTransport" using the default transport 
        /// session handle and the following parameters:
        /// </summary>
        /// <param name="encHandle">The handle of the key to use to secure the 
        /// establishment of the transport session</param>
        /// <param name="secret">2. A secret known only to the caller and the TPM, 
        /// known as the Shared KE Secret. 
        /// It MUST be 160 bits in length. This secret is used to generate 
        /// the Shared Secret. Details on the use of Shared KE Secret and 
        /// Shared Secret is in the TPM Key Management Task Forces
        /// publication “TPM Key Management Use Case Document”</param>
        /// <param name="transHandle">If the execution of the command will
        /// be successfully, this parameter will be filled in with the handle
        /// of the authorization session created by the command</param>
        /// <param name="locality">If the execution of the command will
        /// be successfully, this parameter will be filled in with the value
        /// of the locality bitmap associated with the transport session</param>
        /// <param name="currentTicks">If the execution of the command will
        /// be successfully, this parameter will be filled in with the current
        /// setting of the timing tick structure for the TPM</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint EstablishExclusiveTransport(
                uint encHandle,
                Byte[] secret, 
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            TPM_TRANSPORT_PUBLIC transPublic = new TPM_TRANSPORT_PUBLIC();
            transPublic.TransAttributes =
                        (byte)TPM_TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_EXCLUSIVE;

            return EstablishTransport(
                        encHandle, transPublic,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }

        /// <summary>
        /// Call the method "EstablishExclusiveTransport" using the default
        /// transport session handle
        /// </summary>
        /// <param name="secret">2. A secret known only to the caller and the TPM, 
        /// known as the Shared KE Secret. It MUST be 160 bits in length. This
        /// secret is used to generate the Shared Secret. Details on the use of 
        /// Shared KE Secret and Shared Secret is in the TPM Key Management Task Forces
        /// publication “TPM Key Management Use Case Document”</param>
        /// <param name="transHandle">If the execution of the command will
        /// be successfully, this parameter will be filled in with the handle
        /// of the authorization session created by the command</param>
        /// <param name="locality">If the execution of the command will
        /// be successfully, this parameter will be filled in with the value
        /// of the locality bitmap associated with the transport session</param>
        /// <param name="currentTicks">If the execution of the command will
        /// be successfully, this parameter will be filled in with the current
        /// setting of the timing tick structure for the TPM</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint EstablishExclusiveTransport(
                Byte[] secret, 
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            return EstablishExclusiveTransport(
                        (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);
        }

        /// <summary>
        /// Call the method "EstablishTransport" using the default transport 
        /// session handle and the following parameters:
        /// </summary>
        /// <param name="transHandle">If the execution of the command will
        /// be successfully, this parameter will be filled in with the handle
        /// of the authorization session created by the command</param>
        /// <param name="locality">If the execution of the command will
        /// be successfully, this parameter will be filled in with the value
        /// of the locality bitmap associated with the transport session</param>
        /// <param name="currentTicks">If the execution of the command will
        /// be successfully, this parameter will be filled in with the current
        /// setting of the timing tick structure for the TPM</param>
        /// <returns>The Status code returned by the processed ordinal;
        /// "SUCCESS" if the ordinal has been executed correctly</returns>
        public uint EstablishExclusiveTransport(
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            Byte[] secret = new Byte[20];
            Rng.NextBytes(secret);

            return EstablishExclusiveTransport(
                        (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);
        }

        public uint EstablishEncryptTransport(
                uint encHandle,
                Byte[] secret, 
                uint algId,
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            TPM_TRANSPORT_PUBLIC transPublic = new TPM_TRANSPORT_PUBLIC();
            transPublic.TransAttributes =
                        (byte)TPM_TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_ENCRYPT;
            transPublic.AlgId = algId;

            return EstablishTransport(
                        encHandle, transPublic,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }

        public uint EstablishEncryptTransport(
                Byte[] secret, 
                uint algId,
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            return EstablishEncryptTransport(
                        (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT,
                        secret, algId,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }

        public uint EstablishEncryptTransport(
                uint algId,
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            Byte[] secret = new Byte[20];
            Rng.NextBytes(secret);

            return EstablishEncryptTransport(
                        (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT,
                        secret, algId,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }

        public uint EstablishLogTransport(
                uint encHandle,
                Byte[] secret, 
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            TPM_TRANSPORT_PUBLIC transPublic = new TPM_TRANSPORT_PUBLIC();
            transPublic.TransAttributes =
                        (byte)TPM_TRANSPORT_ATTRIBUTES.TPM_TRANSPORT_LOG;

            return EstablishTransport(
                        encHandle, transPublic,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }

        public uint EstablishLogTransport(
                Byte[] secret, 
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            return EstablishLogTransport(
                        (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }

        public uint EstablishLogTransport(
                out uint transHandle,
                out uint locality,
                out TPM_CURRENT_TICKS currentTicks)
        {
            Byte[] secret = new Byte[20];
            Rng.NextBytes(secret);

            return EstablishLogTransport(
                        (uint)TPM_KEY_HANDLES.TPM_KH_TRANSPORT,
                        secret,
                        out transHandle,
                        out locality,
                        out currentTicks);

        }
        #endregion
        //---------------------------------------------------------
    }
}
