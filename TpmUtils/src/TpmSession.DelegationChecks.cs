/*
 * Checks TPM 1.2 delegations: for each owner or key permission bit, one matching command is sent
 * through a delegated authorization session, and the return code is compared with whether that bit
 * was granted. SendOwnerOrdinal and SendKeyOrdinal turn one permission value into a command. They
 * first run any setup it needs, such as a delegation family, a wrapped or loaded key, NV space or
 * a counter, under the owner's or key's own sessions, then send the command being tested under the
 * delegated session. TestOwnerDelegation and TestKeyDelegation walk every value of their
 * permission enum through the matching sender and log a failure when a granted command fails or a
 * refused one succeeds. Several owner cases set ContinueSession to 1 so one owner session can
 * authorize several setup commands, and put back the saved value before their final return.
 * HashParams builds a parameter digest from fields of an object marked with hashing attributes.
 */
using System;
using System.IO;
using System.Text;

using Utils;

using TpmOrdinals;
using TpmOrdinals.Utils;
using TpmOrdinals.DataType;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;

using _TPM_OWNER_PERMISSION_SETTING = TpmOrdinals.DataType.TPM_OWNER_PERMISSION_SETTING._TPM_OWNER_PERMISSION_SETTING;
using _TPM_KEY_PERMISSION_SETTING = TpmOrdinals.DataType.TPM_KEY_PERMISSION_SETTING._TPM_KEY_PERMISSION_SETTING;
using _TPM_KEY_USAGE = TpmOrdinals.DataType.TPM_KEY_USAGE._TPM_KEY_USAGE;
using _TPM_ENC_SCHEME = TpmOrdinals.DataType.TPM_KEY_USAGE._TPM_ENC_SCHEME;
using _TPM_SIG_SCHEME = TpmOrdinals.DataType.TPM_KEY_USAGE._TPM_SIG_SCHEME;
using _TPM_ALGORITHM_ID = TpmOrdinals.DataType.TPM_ALGORITHM_ID._TPM_ALGORITHM_ID;
using _TPM_RETURN_CODE = TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE;

namespace TpmUtils
{
    public partial class TpmSession : TpmUtils
    {
        /// <summary>
        /// Sends the command for one owner permission bit and returns its TPM return code, which is
        /// also kept in _status by most cases. delegatedAuthHandle authorizes the command being
        /// tested. ownerAuthHandle authorizes the setup steps that some cases need first, and those
        /// steps must succeed for the tested command to be reached. A permission value with no case
        /// falls to default and returns 1024, which the test loops count as a failure.
        /// </summary>
        public uint SendOwnerOrdinal(_TPM_OWNER_PERMISSION_SETTING ownerOrdinal, uint ownerAuthHandle, uint delegatedAuthHandle)
        {
            /* Owner Delegation */
            uint family;
            TPM_DELEGATE_OWNER_BLOB blob;
            uint blobLen;

            /* Key Delegation */
            TPM_PUBKEY pubKey1;
            TPM_PUBKEY pubKey2;
            TPM_KEY12 key1;

            /* Testing Policy */
            uint keyHandle1;
            uint keyHandle2;

            /* CMK Ordinals */
            TPM_DIGEST digest;
            TPM_KEY12 key2;
            TPM_KEY_GEN keyGen;
            uint keyHandle3;
            TPM_DIGEST digest2;

            /* Others */
            TPM_COUNTER_VALUE tpm_counter_value = null;
            // Holds BAD_HANDLE until CreateCounter hands back the id of a real counter.
            uint counterId = BAD_HANDLE;
            TPM_DIGEST newDigestValue = new TPM_DIGEST();
            TPM_AUTHDATA scrambledKeyUsageAuth = new TPM_AUTHDATA();
            TPM_AUTHDATA scrambledKeyMigrationValue = new TPM_AUTHDATA();
            TPM_NV_DATA_PUBLIC pubInfo = new TPM_NV_DATA_PUBLIC();
            // Random buffer of TPM_DIGEST_SIZE bytes, used as the authorization value of the NV
            // space defined in the NV cases.
            byte[] index = new byte[(int)TPM_CONSTANT.TPM_DIGEST_SIZE];
            TPM_DIGEST digest3 = new TPM_DIGEST();
            byte[] nonce2 = new byte[(int)TPM_CONSTANT.TPM_DIGEST_SIZE];
            // Four-byte ASCII label passed to every CreateCounter call here.
            byte[] label = ASCIIEncoding.ASCII.GetBytes("CTR0");

            // The usage and migration secrets of wrapped keys are filled with random bytes each
            // call rather than left at fixed values.
            Rng.NextBytes(scrambledKeyMigrationValue.AuthData);
            Rng.NextBytes(scrambledKeyUsageAuth.AuthData);
            Rng.NextBytes(index);

            // Saves the caller's setting so cases that force ContinueSession to 1 can restore it
            // before they return their result.
            byte continueSession = ContinueSession;
            byte[] pubArea;
            byte[] inData;
            bool parity;

            switch (ownerOrdinal)
            {
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_OwnerReadInternalPub:
                    {
                        // TPM_KH_SRK names the SRK by its fixed key handle, so no key has to be
                        // loaded before reading its public part.
                        return _tpmReporting.OwnerReadInternalPub(TPM_CONSTANT.TPM_KH_SRK, delegatedAuthHandle, out pubKey1);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_ResetLockValue:
                    {
                        return _tpmAdmin.ResetLockValue(delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_Delegate_LoadOwnerDelegation:
                    {
                        // ownerAuthHandle authorizes both CreateFamily and CreateOwnerDelegation,
                        // so the session has to stay open after the first of these commands.
                        ContinueSession = 1;
                        _status = _tpmSession.Delegate_Manage_CreateFamily(out family, ownerAuthHandle);

                        if (_status != 0) return _status;

                        /* Create Owner Delegation */
                        _status = _tpmSession.Delegate_CreateOwnerDelegation(false, family, ownerAuthHandle, out blobLen, out blob);

                        if (_status != 0) return _status;

                        // Only this load of the new blob, at index 0, uses the delegated session;
                        // everything before it ran under the owner session.
                        _status = _tpmSession.Delegate_LoadOwnerDelegation(0, blob, delegatedAuthHandle);
                        ContinueSession = continueSession;
                        return _status;
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_OwnerClear:
                    {
                        return _tpmAdmin.OwnerClear(delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_DisableOwnerClear:
                    {
                        return _tpmAdmin.DisableOwnerClear(delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_SetCapability:
                    {
                        return _tpmAdmin.SetCapabilityWithAuth(1, (uint)20, (byte)0, delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_OwnerSetDisable:
                    {
                        // Passing 0 for the disable state asks the TPM to stay enabled, so this
                        // command does not switch off the chip for the ordinals that follow.
                        return _status = _tpmAdmin.OwnerSetDisable((byte)0, delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_OwnerReadPubek:
                    {
                        return _tpmReporting.OwnerReadPubek(delegatedAuthHandle, out pubKey1);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_DisablePubekRead:
                    {
                        return _status = _tpmReporting.DisablePubekRead(delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_MakeIdentity:
                    {
                        // The SRK side of MakeIdentity is authorized by a new SRK OSAP session,
                        // and the owner side by the delegated handle. The chosen-identity hash is
                        // built from the label "MyLabel" and a 2048-bit RSA OAEP public key made
                        // from the configured SRK public part.
                        key1 = new TPM_KEY12(_TPM_KEY_USAGE.TPM_KEY_IDENTITY);

                        keyHandle1 = CreateOSAPSrk();

                        // CreateOSAPSrk signals failure with BAD_HANDLE; the reason is read from
                        // the session's Status and returned as this method's result.
                        if (keyHandle1 == BAD_HANDLE)
                        {
                            _logger.LogMessage("Failed to Create OSAP (SRK) - Error: " +
                                Common.ReturnCodeOutput((_status = _tpmSession.Status)), Message.Severity.Error);
                            return _status;
                        }

                        return _status = _tpmReporting.MakeIdentity(new TPM_AUTHDATA(),
                            TpmReporting.CreateChosenIDHash(ASCIIEncoding.ASCII.GetBytes("MyLabel"),
                            new TPM_PUBKEY(new TPM_KEY_PARMS(_TPM_ALGORITHM_ID.TPM_ALG_RSA,
                                _TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1, _TPM_SIG_SCHEME.TPM_SS_NONE,
                                TPM_CONSTANT.RSA_DEFAULT_EXPONENT, 2048), _tpmConfig.ConfAdmin.SrkPub)),
                            key1, keyHandle1, delegatedAuthHandle, out keyGen, out inData);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_ActivateIdentity:
                    {
                        key1 = new TPM_KEY12(_TPM_KEY_USAGE.TPM_KEY_IDENTITY);

                        keyHandle1 = CreateOSAPSrk();

                        if (keyHandle1 == BAD_HANDLE)
                        {
                            _logger.LogMessage("Failed to Create OSAP (SRK) - Error: " +
                                Common.ReturnCodeOutput((_status = _tpmSession.Status)), Message.Severity.Error);
                            return _status;
                        }

                        // Here the identity is made with the real owner session, because this case
                        // only needs a key to activate and does not test MakeIdentity itself.
                        _status = _tpmReporting.MakeIdentity(new TPM_AUTHDATA(),
                            TpmReporting.CreateChosenIDHash(ASCIIEncoding.ASCII.GetBytes("MyLabel"),
                            new TPM_PUBKEY(new TPM_KEY_PARMS(_TPM_ALGORITHM_ID.TPM_ALG_RSA,
                                _TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1, _TPM_SIG_SCHEME.TPM_SS_NONE,
                                TPM_CONSTANT.RSA_DEFAULT_EXPONENT, 2048), _tpmConfig.ConfAdmin.SrkPub)),
                            key1, keyHandle1, ownerAuthHandle, out keyGen, out inData);

                        // The new identity key comes back in keyGen and is loaded under an OIAP
                        // session. Its handle is the key ActivateIdentity works with.
                        keyHandle3 = _tpmStorage.LoadKey2UsingOIAP(keyGen);

                        if (keyHandle3 == BAD_HANDLE)
                        {
                            _logger.LogMessage("Can't Load the new Identity Key - Error: " +
                                Common.ReturnCodeOutput((_status = _tpmStorage.Status)), Message.Severity.Error);
                            return _status;
                        }

                        // The activation blob is 16 random bytes. It is passed with the SHA
                        // algorithm id and the symmetric CTR scheme.
                        byte[] activationBlob = new byte[16];
                        Rng.NextBytes(activationBlob);

                        TPM_SYMMETRIC_KEY symmetricKey;

                        return _status = _tpmReporting.ActivateIdentity(keyHandle3, activationBlob,
                            _TPM_ALGORITHM_ID.TPM_ALG_SHA, _TPM_ENC_SCHEME.TPM_ES_SYM_CTR, out symmetricKey);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_CMK_ApproveMA:
                    {
                        return _status = _tpmStorage.CMK_ApproveMA(new TPM_DIGEST(), delegatedAuthHandle, out digest);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_CMK_CreateTicket:
                    {
                        // Five steps follow: approve the migration authority under the owner
                        // session, create a CMK signing key under the SRK, load it, sign with it,
                        // and create the ticket under the delegated session. Each step returns
                        // early when VerifyErrorCode flags its code.
                        ContinueSession = 1;

                        _status = _tpmStorage.CMK_ApproveMA(new TPM_DIGEST(), ownerAuthHandle, out digest);
                        // A true result from VerifyErrorCode is taken as a mismatch with
                        // TPM_SUCCESS, and the code is returned at once.
                        if (TpmGeneral.VerifyErrorCode(_status, _TPM_RETURN_CODE.TPM_SUCCESS, "Approve MA"))
                        {
                            return _status;
                        }

                        // Create CMK Key
                        key2 = new TPM_KEY12(_TPM_KEY_USAGE.TPM_KEY_SIGNING);

                        key2.AlgorithmParms.SigScheme = (ushort)_TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1;
                        // A 512-bit RSA key with the PKCS#1 v1.5 SHA-1 scheme is used for this CMK
                        // signing key.
                        key2.KeyLength = 512;

                        keyHandle1 = _tpmSession.CreateOSAPSrk();

                        // The digest approved by CMK_ApproveMA above is passed in as the migration
                        // authority approval for the new key.
                        _status = _tpmStorage.CMK_CreateKey(TPM_CONSTANT.TPM_KH_SRK, // parent key handle,
                            scrambledKeyUsageAuth,
                            key2,
                            digest,
                            new TPM_DIGEST(),
                            keyHandle1);

                        if (TpmGeneral.VerifyErrorCode(_status, _TPM_RETURN_CODE.TPM_SUCCESS, "Create CMK Key"))
                        {
                            return _status;
                        }

                        // Load CMK Key
                        keyHandle1 = _tpmSession.CreateOSAPSrk();

                        // LoadKey2 hands back only a handle, so its return code is read from
                        // _tpmStorage.Status on the next line.
                        keyHandle3 = _tpmStorage.LoadKey2(key2, keyHandle1);

                        if (TpmGeneral.VerifyErrorCode(_status = _tpmStorage.Status, _TPM_RETURN_CODE.TPM_SUCCESS, "Load CMK Key"))
                        {
                            return _status;
                        }

                        // Sign using CMK Key
                        keyHandle1 = _tpmSession.CreateOSAPSrk();

                        // The signature over digest3's bytes lands in inData. CMK_CreateTicket
                        // then takes that signature with the CMK public key and the same digest3.
                        _status = _tpmCrypto.Sign(keyHandle3, digest3.Digest, keyHandle1, out inData, out parity);

                        if (TpmGeneral.VerifyErrorCode(_status, _TPM_RETURN_CODE.TPM_SUCCESS, "Sign"))
                        {
                            return _status;
                        }

                        // CMK CreateTicket
                        _status = _tpmStorage.CMK_CreateTicket(
                            new TPM_PUBKEY(key2.AlgorithmParms, key2.PubKey), digest3, inData,
                            delegatedAuthHandle, out digest2);

                        ContinueSession = continueSession;
                        return _status;
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_DirWriteAuth:
                    {
                        ContinueSession = 1;

                        _status = _tpmStorage.DirWriteAuth(0, newDigestValue, delegatedAuthHandle);

                        ContinueSession = continueSession;
                        return _status;
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_NV_DefineSpace:
                    {
                        // Defines a 10-byte NV space at index 1 with attribute value 2. The random
                        // index buffer serves as its authorization.
                        pubInfo.DataSize = 10;
                        pubInfo.NvIndex = 1;
                        pubInfo.Permission.Attributes = 2;

                        return _status = _tpmStorage.DefineSpace(pubInfo, new TPM_AUTHDATA(index), delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_NV_WriteValue:
                    {
                        pubInfo.DataSize = 10;
                        pubInfo.NvIndex = 1;
                        pubInfo.Permission.Attributes = 2;

                        // The space is defined under the owner session so the delegated session is
                        // used only for the write.
                        _status = _tpmStorage.DefineSpace(pubInfo, new TPM_AUTHDATA(index), ownerAuthHandle);

                        if (_status != 0) return _status;

                        // Write 
                        byte[] secret_content = new byte[pubInfo.DataSize];

                        TpmUtils._tpmCrypto.Rng.NextBytes(secret_content);

                        return _status = _tpmStorage.WriteValue(pubInfo.NvIndex, 0, pubInfo.DataSize, secret_content, delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_NV_ReadValue:
                    {
                        // Reads 20 bytes from offset 0 of a fixed NV index, authorized by the
                        // delegated session.
                        return _status = _tpmStorage.ReadValue(0x10000001, 0, 20, out pubArea, delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_Delegate_UpdateVerification:
                    {
                        // Same family and owner-delegation setup as the LoadOwnerDelegation case.
                        // UpdateVerification then writes its result back into blob.
                        ContinueSession = 1;
                        _status = _tpmSession.Delegate_Manage_CreateFamily(out family, ownerAuthHandle);

                        if (_status != 0) return _status;

                        _status = _tpmSession.Delegate_CreateOwnerDelegation(false, family, ownerAuthHandle, out blobLen, out blob);

                        if (_status != 0) return _status;

                        _status = _tpmSession.Delegate_UpdateVerification(blob, delegatedAuthHandle, out blob);
                        ContinueSession = continueSession;
                        return _status;
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_CreateCounter:
                    {
                        return _status = _tpmCrypto.CreateCounter(nonce2, label, delegatedAuthHandle, out counterId, out tpm_counter_value);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_ReleaseCounterOwner:
                    {
                        // The counter is created under the owner session, so only its release is
                        // authorized by the delegated handle.
                        _status = _tpmCrypto.CreateCounter(nonce2, label, ownerAuthHandle, out counterId, out tpm_counter_value);
                        return _status = _tpmCrypto.ReleaseCounterOwner(counterId, delegatedAuthHandle, new byte[0]);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_Delegate_Manage:
                    {
                        // Creating a family is the Delegate_Manage operation used to check this
                        // permission.
                        return _tpmSession.Delegate_Manage_CreateFamily(out family, delegatedAuthHandle);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_Delegate_CreateOwnerDelegation:
                    {
                        // The family comes from the owner session, so only the delegation created
                        // inside it depends on the delegated handle.
                        _status = _tpmSession.Delegate_Manage_CreateFamily(out family, ownerAuthHandle);

                        if (_status != 0) return _status;

                        return _tpmSession.Delegate_CreateOwnerDelegation(false, family, delegatedAuthHandle, out blobLen, out blob);
                    }
                case _TPM_OWNER_PERMISSION_SETTING.TPM_DELEGATE_AuthorizeMigrationKey:
                    {
                        // A migration-usage key is wrapped under the SRK, loaded, and its public
                        // key read. That public key is what AuthorizeMigrationKey authorizes.
                        pubKey2 = new TPM_PUBKEY();
                        key2 = new TPM_KEY12(_TPM_KEY_USAGE.TPM_KEY_MIGRATE);

                        keyHandle1 = CreateOSAPSrk();

                        if (keyHandle1 == BAD_HANDLE)
                        {
                            _logger.LogMessage("Failed to Create OSAP (SRK) - Error: " +
                                Common.ReturnCodeOutput((_status = _tpmSession.Status)), Message.Severity.Error);
                            return _status;
                        }

                        // CreateWrapKey's return value is not used here; its outcome is read from
                        // _tpmStorage.Status just below.
                        _tpmStorage.CreateWrapKey(TPM_CONSTANT.TPM_KH_SRK, scrambledKeyUsageAuth, scrambledKeyMigrationValue, key2, keyHandle1);

                        if ((_status = _tpmStorage.Status) != 0)
                        {
                            _logger.LogMessage("Failed to create ma key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                            return _status;
                        }

                        keyHandle1 = CreateOSAPSrk();

                        if (keyHandle1 == BAD_HANDLE)
                        {
                            _logger.LogMessage("Failed to Create OSAP (SRK) - Error: " +
                                Common.ReturnCodeOutput((_status = _tpmSession.Status)), Message.Severity.Error);
                            return _status;
                        }

                        // The loaded key's handle is kept in keyHandle2 for GetPubKey. BAD_HANDLE
                        // means the load failed.
                        if ((keyHandle2 = _tpmStorage.LoadKey2(key2, keyHandle1)) == BAD_HANDLE)
                        {
                            _logger.LogMessage("Failed to load ma key - Error: " + Common.ReturnCodeOutput((_status = _tpmStorage.Status)), Message.Severity.Error);
                            return _status;
                        }

                        pubKey2 = _tpmStorage.GetPubKey(keyHandle2);

                        if ((_status = _tpmStorage.Status) != 0)
                        {
                            _logger.LogMessage("Failed to get Ma public key - Error: " + Common.ReturnCodeOutput(_status), Message.Severity.Error);
                            return _status;
                        }

                        TPM_MIGRATIONKEYAUTH migrationKeyAuth;

                        // The migration scheme is passed as the literal 4 together with the public
                        // key read above.
                        return _tpmStorage.AuthorizeMigrationKey((ushort)4, pubKey2, delegatedAuthHandle, out migrationKeyAuth);
                    }
                default:
                    // Nonzero, so an unmapped permission shows up as a failure when granted and as
                    // no failure when refused.
                    return 1024;
            }
        }

        /// <summary>
        /// Sends the command matching one key permission on the key that delegatedAuthHandle (a
        /// DSAP session on a key delegation) was opened for, and returns its return code. The TPM
        /// ends a session on every refused command and on every one not continued, so the command
        /// under test runs in a new DSAP session on that same delegation; preparatory steps use
        /// their own sessions. A permission with no case returns 1024, which counts as a failure.
        /// </summary>
        public uint SendKeyOrdinal(_TPM_KEY_PERMISSION_SETTING keyOrdinal, uint delegatedAuthHandle)
        {
            // The session record saved for the delegated handle holds the entity type, the entity
            // value buffer and the key handle the DSAP session was opened for.
            Session.SessionHandle delegated = _sessionStore[delegatedAuthHandle];
            uint keyHandle = delegated.DSAPKeyHandle;
            // The lambda is called at the point of use, so each new DSAP session on the same
            // delegation is opened only after that case's setup commands have run.
            Func<uint> delegatedSession = () => CreateDSAP(delegated.EntityType, delegated.DSAPEntityValueBuffer, keyHandle);

            TPM_KEY12 key = new TPM_KEY12();
            TPM_NONCE antiReplay = new TPM_NONCE();
            byte[] data = new byte[(int)TPM_CONSTANT.TPM_DIGEST_SIZE];
            byte[] outData;
            TPM_PUBKEY pubKey;
            TPM_KEY_GEN keyGen;
            TPM_DIGEST digest;
            TPM_CERTIFY_INFO_GEN certifyInfo;
            TPM_CERTIFY_INFO2 certifyInfo2;
            TPM_CERTIFY_INFO asymCertifyInfo;
            TPM_KEY tempKey;
            TPM_DELEGATE_KEY_BLOB blob;
            TPM_CURRENT_TICKS ticks;
            uint handle, blobLen, locality, transHandle;
            bool valid;
            // The 20 random bytes act as plaintext for Bind, as the digest for Sign and as the
            // nonce for EstablishTransport.
            Rng.NextBytes(data);
            Rng.NextBytes(antiReplay.Nonce);

            switch (keyOrdinal)
            {
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_LoadKey:
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_LoadKey2:
                    {
                        // The child is wrapped under the delegated key with the key's own session.
                        if ((_status = _tpmStorage.CreateWrapKey(keyHandle, key)) != 0) return _status;
                        // LoadKey and LoadKey2 share the wrapping step; only the final load call
                        // differs.
                        if (keyOrdinal == _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_LoadKey)
                            return _tpmStorage.LoadKey(keyHandle, key, delegatedSession(), out handle);
                        return _tpmStorage.LoadKey2(keyHandle, key, delegatedSession(), out handle);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_UnBind:
                    {
                        // Bind encrypts data with the key's public part and needs no
                        // authorization. Only UnBind runs under the new delegated session.
                        return _tpmStorage.UnBind(keyHandle, _tpmStorage.Bind(keyHandle, data), 0, out outData, delegatedSession());
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_GetPubKey:
                    {
                        return _tpmStorage.GetPubKey(keyHandle, delegatedSession(), out pubKey);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_ChangeAuthAsymStart:
                    {
                        return ChangeAuthAsymStart(keyHandle, antiReplay, new TPM_KEY_PARMS(), delegatedSession(),
                            out asymCertifyInfo, out outData, out handle, out tempKey, out valid);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_CreateKeyDelegation:
                    {
                        // The family id comes from the key delegation blob the DSAP session was
                        // opened with. The cast throws InvalidCastException if that entity value
                        // is not a TPM_DELEGATE_KEY_BLOB.
                        return Delegate_CreateKeyDelegation(keyHandle, ((TPM_DELEGATE_KEY_BLOB)delegated.DSAPEntityValue).Pub.FamilyID,
                            delegatedSession(), out blobLen, out blob);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_CreateWrapKey:
                    {
                        return _tpmStorage.CreateWrapKey(keyHandle, new TPM_AUTHDATA(), new TPM_AUTHDATA(), key, delegatedSession());
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_CertifyKey:
                    {
                        // The delegated key certifies itself; its second role is authorized by its own OIAP session.
                        return _tpmCrypto.CertifyKey(keyHandle, keyHandle, antiReplay, delegatedSession(), CreateOIAP(),
                            out certifyInfo, out outData, out valid);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_CertifyKey2:
                    {
                        // Same self-certification as CertifyKey, but with the OIAP and delegated
                        // sessions passed in the opposite order.
                        return _tpmCrypto.CertifyKey2(keyHandle, keyHandle, new TPM_DIGEST(), antiReplay, CreateOIAP(), delegatedSession(),
                            out certifyInfo2, out outData, out valid);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_Sign:
                    {
                        return _tpmCrypto.Sign(keyHandle, data, delegatedSession(), out outData, out valid);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_MakeIdentity:
                    {
                        // The delegated key stands in the SRK's place; the owner side uses its own session.
                        return _tpmReporting.MakeIdentity(new TPM_AUTHDATA(), new TPM_DIGEST(), new TPM_KEY12(_TPM_KEY_USAGE.TPM_KEY_IDENTITY),
                            delegatedSession(), CreateOSAPOwner(), out keyGen, out outData);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_ReleaseTransportSigned:
                    {
                        // A signed release needs a logged transport (TPM_TRANSPORT_LOG).
                        if ((_status = EstablishTransport(new TPM_TRANSPORT_PUBLIC { TransAttributes = 2 }, data, out transHandle, out locality, out ticks)) != 0) return _status;
                        // The delegated key signs the release of the logged transport opened just
                        // above.
                        return ReleaseTransportSigned(keyHandle, delegatedSession(), transHandle, out locality, out ticks, out outData, out valid);
                    }
                case _TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_CMK_CreateKey:
                    {
                        // The migration authority is approved by the owner first, as in the owner twin's CMK_CreateTicket.
                        if ((_status = _tpmStorage.CMK_ApproveMA(new TPM_DIGEST(), out digest)) != 0) return _status;
                        return _tpmStorage.CMK_CreateKey(keyHandle, new TPM_AUTHDATA(), new TPM_KEY12(_TPM_KEY_USAGE.TPM_KEY_SIGNING),
                            digest, new TPM_DIGEST(), delegatedSession());
                    }
                default:
                    // Same 1024 result for unmapped key permissions as in SendOwnerOrdinal.
                    return 1024;
            }
        }

        /// <summary>
        /// Sends every owner permission value and compares each return code with its bit in
        /// permissions. A granted command that fails is logged and its code is stored in result, so
        /// the last such code is returned; for example, failures with codes A and then B return B.
        /// A refused command that succeeds is only logged and leaves result unchanged, so 0 means
        /// no granted command failed.
        /// </summary>
        public uint TestOwnerDelegation(uint ownerAuthHandle, uint delegatedAuthHandle, uint permissions)
        {
            _logger.AddColoredInfoMessage(Logger.MessageColor.Yellow,
                "Testing the owner delegation by sending all the ordinals and check their return code" +
                Common.NEW_LINE + "Given Permissions = " + permissions);

            string ordinalName = string.Empty;
            uint result = 0;
            uint sendOwnerOrinalRC;

            foreach (_TPM_OWNER_PERMISSION_SETTING ordinal in Enum.GetValues(typeof(_TPM_OWNER_PERMISSION_SETTING)))
            {
                // Removes nine characters starting at index 4. "TPM_DELEGATE_OwnerClear" becomes
                // "TPM_OwnerClear".
                ordinalName = ordinal.ToString().Remove(4, 9);
                // Every value is sent, granted or not, because the refused case checks that the
                // TPM rejects the command.
                sendOwnerOrinalRC = SendOwnerOrdinal(ordinal, ownerAuthHandle, delegatedAuthHandle);

                // The enum value itself is used as the bit mask, which tests the permission
                // correctly only when each value holds a single bit.
                if ((permissions & ((uint)ordinal)) > 0)
                {
                    if (sendOwnerOrinalRC > 0)
                    {
                        result = sendOwnerOrinalRC;
                        _logger.AddFailureMessage(ordinalName + " Ordinal is failed in spite of it has a permission");
                    }
                }
                else
                {
                    if (sendOwnerOrinalRC == 0)
                        _logger.AddFailureMessage(ordinalName + " Ordinal is succeeded in spite of it has no permission");
                }
            }

            return result;
        }

        /// <summary>
        /// Same check as TestOwnerDelegation but over key permissions, using SendKeyOrdinal with
        /// only the delegated handle. result again holds the last code of a granted command that
        /// failed, or 0.
        /// </summary>
        public uint TestKeyDelegation(uint keyHandle, uint keyAuthHandle, uint delegatedAuthHandle, uint permissions)
        {
            _logger.AddColoredInfoMessage(Logger.MessageColor.Yellow,
                "Testing the owner delegation by sending all the ordinals and check their return code" +
                Common.NEW_LINE + "Given Permissions = " + permissions);

            string ordinalName = string.Empty;
            // Gathers the short names of the granted ordinals, one per line.
            string ordinalNameTotal = string.Empty;
            uint result = 0;
            uint sendKeyOrdinalRC;

            foreach (_TPM_KEY_PERMISSION_SETTING ordinal in Enum.GetValues(typeof(_TPM_KEY_PERMISSION_SETTING)))
            {
                sendKeyOrdinalRC = SendKeyOrdinal(ordinal, delegatedAuthHandle);
                // Removes 13 characters starting at index 4. "TPM_KEY_DELEGATE_Sign" becomes
                // "TPM_Sign".
                ordinalName = ordinal.ToString().Remove(4, 13);

                if ((permissions & ((uint)ordinal)) > 0)
                {
                    ordinalNameTotal += ordinalName;
                    ordinalNameTotal += Common.NEW_LINE;
                    if (sendKeyOrdinalRC > 0)
                    {
                        result = sendKeyOrdinalRC;
                        _logger.AddFailureMessage(ordinalName + " Ordinal is failed in spite of it has a permission");
                    }
                }
                else
                {
                    if (sendKeyOrdinalRC == 0)
                        _logger.AddFailureMessage(ordinalName + " Ordinal is succeeded in spite of it has no permission");
                }
            }

            return result;
        }

        /// <summary>
        /// Makes two passes over obj. The fields tagged with Sha1Attribute are hashed, and the
        /// SHA-1 of that result starts a new stream. The fields tagged with the HMAC attribute for
        /// sessionNumber are then added through the three-argument overload.
        /// </summary>
        private byte[] HashParams(object obj, uint sessionNumber)
        {
            MemoryStream ms = new MemoryStream();

            byte[] firstHashResult = HashParams(ms, obj, typeof(Sha1Attribute));
            byte[] secondHashResult = TpmCrypto.CreateSHA1(firstHashResult);

            // A new stream makes the second pass start with only the 20-byte SHA-1 value, not the
            // bytes of the first pass.
            ms.Close();
            ms = new MemoryStream();

            ms.Write(secondHashResult, 0, secondHashResult.Length);

            byte[] finalHash;

            // Only session numbers 1 and 2 are handled. Any other value returns null, so callers
            // must pass 1 or 2.
            if (sessionNumber == 1)
                finalHash = HashParams(ms, obj, typeof(HmacAttribute1));
            else if (sessionNumber == 2)
                finalHash = HashParams(ms, obj, typeof(HmacAttribute2));
            else
                finalHash = null;

            ms.Close();

            return finalHash;
        }
    }
}
