/*
 * Wraps TPM storage commands: sealing and unsealing data under a loaded key, binding data with
 * software RSA and unbinding it on the TPM, owner key control, removing keys by evict or flush,
 * and reading DIR registers. Each command method fills a request object, attaches OIAP or OSAP
 * authorization trailers through _tpmSession, sends it, and returns either the payload or the TPM
 * return code. Most of them also copy that return code into _status, so methods that return null
 * on failure leave the cause there. The _loadedKeys map (exposed as LoadedKeys) supplies each
 * key's DataUsageAuth for sessions, and the flush and evict methods remove entries from it. The
 * ConfGeneral.Deprecated setting chooses between TPM_EvictKey and the flush path.
 */
namespace TpmUtils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    using Utils;
    using TpmOrdinals;
    using TpmOrdinals.DataEnum;
    using TpmOrdinals.DataStructure;
    using TpmOrdinals.Utils;

    using TpmOrdinals.Ordinals.Request;
    using TpmOrdinals.Ordinals.Response;

    public partial class TpmStorage : TpmUtils
    {
        /*
         * Emulate a TPM bind (no secure hardware implementation, uses software)
         */
        public byte[] EmulateBind(TPM_KEY_GEN key, uint dataLength, out byte[] plainData)
        {
            // The random plaintext goes back through the out parameter, because the returned value
            // holds only ciphertext and the caller has no other way to learn what was encrypted.
            plainData = new Byte[dataLength];

            // creates cryptographically secure rng
            var rng = RandomNumberGenerator.Create();

            // Fills the whole buffer, so dataLength sets the plaintext size exactly; a length of 0
            // gives an empty plaintext.
            rng.GetBytes(plainData);

            byte[] aux;
            byte[] outData;

            // Only the modulus comes from the key, and the exponent is always the library default,
            // so the result only matches the TPM key when that key uses the default public
            // exponent.
            RSAParameters rsaParameters = new RSAParameters();
            rsaParameters.Modulus = key.PubKey.Key;
            rsaParameters.Exponent = TPM_CONSTANT.RSA_DEFAULT_EXPONENT;

            MemoryStream msInData = new MemoryStream();

            // The test is an OR, so the TPM_BOUND_DATA wrapper is added for any bind key and for
            // any key with the OAEP scheme. For example, a legacy key with OAEP is wrapped, while
            // a legacy key with PKCS v1.5 gets the raw bytes.
            if (key.KeyUsage == (ushort)TpmOrdinals.DataType.TPM_KEY_USAGE.TPM_KEY_BIND ||
                key.AlgorithmParms.EncScheme == (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1)
            {
                aux = Pack.ToBuffer(new TPM_BOUND_DATA(plainData));
            }
            else
            {
                aux = plainData;
            }

            // The padding follows the key's scheme: OAEP for TPM_ES_RSAESOAEP_SHA1_MGF1 and PKCS
            // v1.5 for every other value.
            if (key.AlgorithmParms.EncScheme == (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1)
            {
                // KeyLength is in bytes, so multiplying by 8 gives the modulus size in bits; a
                // 256-byte key gives 2048.
                outData = TpmCrypto.RSAOAEPEncrypt(aux, rsaParameters, key.PubKey.KeyLength * 8);
            }
            else
            {
                outData = TpmCrypto.RSAPKCSV15Encrypt(aux, rsaParameters, key.PubKey.KeyLength * 8);
            }

            return outData;
        }

        /**************************Command to perform Seal with associated authorization data***********/

        /*
         * Encrypt [TPM_BOUND_DATA] with a certain pcrInfo(Config), and inData.
         * The encryption is handled by the hardware.
         */
        public TPM_STORED_GEN Seal(uint keyHandle,TPM_AUTHDATA encAuth,uint pcrInfoSize, TPM_PCR_GEN pcrInfo,uint inDataSize,byte[] inData,bool xor, bool OSAP)
        {
            TPM_SealReq request = new TPM_SealReq();
            TPM_SealResp response = new TPM_SealResp();

            uint authHandle = 0;

            request.KeyHandle = keyHandle;
            request.PcrInfoSize = pcrInfoSize;
            request.PcrInfo = pcrInfo;
            request.InDataSize = inDataSize;
            request.InData = inData;

            // OSAP derives the session secret from the key's usage auth, so the key must already
            // be in _loadedKeys; an unknown handle raises an exception before any session is
            // opened.
            if (OSAP)
            {
                //  creating an OSAP session to provide the HMAC key and return the authorization handle.

                if (!_loadedKeys.ContainsKey(keyHandle))
                {
                    throw new Exception("Please do not use Seal with a key that wasn't loaded first");
                }
				
                // The SRK uses its own OSAP helper. Other keys pass their stored DataUsageAuth.
                // When xor is false, both request the AES128-CTR entity type instead of the
                // default, which changes how encAuth is encrypted.
                if (keyHandle == (uint)TPM_RESOURCE.SRK)
                {
                    authHandle = xor ? _tpmSession.CreateOSAPSrk() : _tpmSession.CreateOSAPSrk((ushort)TPM_ENTITY_TYPE.TPM_ET_AES128_CTR);
                }
                else
                {
                    authHandle = xor
                                ? _tpmSession.CreateOSAPKeyHandle(_loadedKeys[keyHandle].DataUsageAuth, keyHandle)
                                : _tpmSession.CreateOSAPKeyHandle(_loadedKeys[keyHandle].DataUsageAuth, keyHandle, (ushort)TPM_ENTITY_TYPE.TPM_ET_AES128_CTR);
                }

                // encAuth is encrypted under the new OSAP session before sending; the TPM decrypts
                // it with the same shared secret.
                request.EncAuth = _tpmSession.EncryptAuthData(new TPM_AUTHDATA(encAuth.AuthData), authHandle);

                // The request is sent through the OSAP session just opened.
                _tpmSession.SendTpmOrdinalUsingOSAP(request, response, authHandle,new byte[]{});
            }
            else
            {
                // On the OIAP path encAuth is placed in the request exactly as the caller gave it,
                // with no session encryption.
                request.EncAuth = encAuth;

                _tpmSession.SendTpmOrdinalUsingOIAP(request, response,new byte[0][]);
            }
            
            // closing sessions
            if (response.Trailer1.ContinueAuthSession != 0)
            {
                // Sealing is expected to end the authorization session, so a reply that still asks
                // to continue it is only logged and does not fail the call.
                _logger.LogMessage("ContinueAuthSession was not set to FALSE!", Message.Severity.Warning);
            }

            if (!_tpmSession.IsTpmSessionOpen(authHandle))
            {
                _logger.LogMessage("OSAP Session was terminated", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OSAP Session is still open!", Message.Severity.Warning);
            }

            // _status is updated before the success check, so after a null return it holds the TPM
            // error code.
            _status = response.ReturnCode;

            if (response.ReturnCode != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                // The full response is logged at informational level to help diagnose failed
                // seals.
                _logger.LogMessage("TPM Seal resp" + response.ToString(), Message.Severity.Informational);   // debug only
                return null;
            }
			
            return response.SealedData;
        }

        public TPM_STORED_DATA12 SealXUsingXor(uint keyHandle, TPM_AUTHDATA encAuth,
                                                uint pcrInfoSize, TPM_PCR_INFO_LONG pcrInfo,
                                                uint inDataSize, byte[] inData)
        {
            // Passing true keeps the default entity type for the OSAP session used by SealX.
            return SealX(keyHandle, encAuth, pcrInfoSize, pcrInfo, inDataSize, inData, true);
        }

        public TPM_STORED_DATA12 SealXUsingAES(uint keyHandle, TPM_AUTHDATA encAuth,
                                                uint pcrInfoSize, TPM_PCR_INFO_LONG pcrInfo,
                                                uint inDataSize, byte[] inData)
        {
            // Passing false makes SealX open its OSAP session with the AES128-CTR entity type.
            return SealX(keyHandle, encAuth, pcrInfoSize, pcrInfo, inDataSize, inData, false);
        }

        public TPM_STORED_DATA12 SealX(uint keyHandle, TPM_AUTHDATA encAuth, TPM_PCR_INFO_LONG pcrInfo, byte[] inData, bool xor)
        {
            // Derives both size fields. pcrInfoSize is 0 when pcrInfo is null, otherwise the
            // packed size of the structure. inData must not be null, because its Length is read.
            return SealX(keyHandle, encAuth, (uint)(pcrInfo == null ? 0 : Pack.Size(pcrInfo)), pcrInfo, (uint)inData.Length, inData, xor);
        }

        /**
         * This command allows Sealing (specifying PcrInfoLong)
         */
        public TPM_STORED_DATA12 SealX(uint keyHandle, TPM_AUTHDATA encAuth,
                                        uint pcrInfoSize, TPM_PCR_INFO_LONG pcrInfo,
                                        uint inDataSize,byte[] inData, bool xor)
        {
            TPM_SealxReq request = new TPM_SealxReq();
            TPM_SealxResp response = new TPM_SealxResp();

            uint authHandle = 0;

            request.KeyHandle = keyHandle;
            request.PcrInfoSize = pcrInfoSize;
            request.PcrInfo = pcrInfo;
            // InData is left unset here because it is encrypted under the session further down,
            // once the session exists.
            request.InDataSize = inDataSize;

            // if the key is loaded, TPM secure communication is used.. 
            if (!_loadedKeys.ContainsKey(keyHandle))
            {
                throw new Exception("Please do not use SealX with a key that's not loaded");
            }

            if (keyHandle == (uint)TPM_RESOURCE.SRK)
            {
                authHandle = xor ? _tpmSession.CreateOSAPSrk() : _tpmSession.CreateOSAPSrk((ushort)TPM_ENTITY_TYPE.TPM_ET_AES128_CTR);
            }
            else
            {
                authHandle = xor
                                ? _tpmSession.CreateOSAPKeyHandle(_loadedKeys[keyHandle].DataUsageAuth, keyHandle)
                                : _tpmSession.CreateOSAPKeyHandle(_loadedKeys[keyHandle].DataUsageAuth, keyHandle, (ushort)TPM_ENTITY_TYPE.TPM_ET_AES128_CTR);
            }

            // The odd nonce is filled before EncryptData, which receives the whole request, and
            // before the trailer is filled, so both see its final value.
            Rng.NextBytes(request.Trailer1.NonceOdd.Nonce);
            request.EncAuth = _tpmSession.EncryptAuthData(new TPM_AUTHDATA(encAuth.AuthData), authHandle);

            // Non-empty data is encrypted through the OSAP session. A zero size sends InData as
            // null, so a size that disagrees with inData's length is never checked against it
            // here.
            if (inDataSize != 0)
            {
                request.InData = EncryptData(inData, authHandle, request);
            }
            else
            {
                request.InData = null;
            }


            // The trailer is filled last, once every request field including the encrypted data is
            // set, because TPM 1.2 authorization covers the command parameters.
            _tpmSession.FillSessionTrailer1(request, null, authHandle, (byte)ContinueAuthSession.TPM_CONTINUESESSION_YES);

            // The request is sent directly rather than through a session helper, since its trailer
            // was already filled by hand above.
            TpmGeneral.SendTpmOrdinal(request, response);

            _status = response.ReturnCode;

            // A TPM error returns before the response trailer is checked; _status holds the TPM
            // code.
            if (response.ReturnCode != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                _logger.LogMessage("TPM Sealx resp" + response.ToString(), Message.Severity.Informational);   // debug only
                return null;
            }

            bool verified = true;

            // A non-zero result from trailer verification is treated as an authorization failure,
            // but it is only acted on after the session-close messages below.
            if (_tpmSession.VerifySessionTrailer1(response, null, authHandle) != 0)
            {
                _logger.LogMessage("Verify Session Trailer1 Failed", Message.Severity.Warning);
                verified = false;
            }

            // closing sessions
            if (response.Trailer1.ContinueAuthSession != 0)
            {
                _logger.LogMessage("ContinueAuthSession was not set to FALSE!", Message.Severity.Warning);
            }

            if (!_tpmSession.IsTpmSessionOpen(authHandle))
            {
                _logger.LogMessage("OSAP Session was terminated", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OSAP Session is still open!", Message.Severity.Warning);
            }

            // A verification failure turns a TPM_SUCCESS reply into a null result and overwrites
            // _status with TPM_AUTHFAIL.
            if (!verified)
            {
                _status = (uint)TPM_RETURN_CODE.TPM_AUTHFAIL;
                return null;
            }

            return response.SealedData;
        }


        /***************************UnSeal Command with associated authorization data********************/
        /**
         * Decrypt [TPM_STORED_DATA] : inData with a certain(the key indicated by the parentHandle parameter must be ("in") to be used)
         * */
        public byte[] UnSeal(uint parentHandle, TPM_STORED_GEN inData, byte[] encData)
        {
            TPM_UnsealReq request = new TPM_UnsealReq();
            TPM_UnsealResp response = new TPM_UnsealResp();
            uint authHandle = 0;


            // The parent handle selects the key the TPM uses to decrypt the sealed blob.
            request.ParentHandle = parentHandle;
            request.InData = inData;


            // A single OIAP session authorizes the sealed data itself (encData). The finally block
            // flushes it on every exit, including the early null returns.
            uint oiapHandle = _tpmSession.CreateOIAP();

            try
            {
                // Two authorizations are used only when the parent is a loaded key and either the
                // blob has a non-zero Et or the key needs usage auth. Every other case sends one
                // OIAP authorization over encData.
                if (_loadedKeys.ContainsKey(parentHandle))
                {
                    /// if inData is either TPM_STORED_DATA12 or a key with authorization

                    if ((inData.GetType() == typeof(TPM_STORED_DATA12) && ((TPM_STORED_DATA12)inData).Et != 0) ||
					_loadedKeys[parentHandle].Key.AuthDataUsage != 0)
                    {
                        // The parent key is authorized through OSAP: the SRK through its own
                        // helper, other keys through their stored DataUsageAuth.
                        if (parentHandle == (uint)TPM_RESOURCE.SRK)
                        {
                            authHandle = _tpmSession.CreateOSAPSrk();
                        }
                        else
                        {
							// Create OSAP associated with the key indicated by the parentHandle parameter
                            authHandle = _tpmSession.CreateOSAPKeyHandle(_loadedKeys[parentHandle].DataUsageAuth, parentHandle);
                        }

                        // Trailer1 authorizes the parent key through OSAP. Trailer2 authorizes the
                        // data through the shared OIAP session with continue set to NO, so that
                        // session is not kept alive on the TPM side.
                        _status = _tpmSession.FillSessionTrailer1(request, null, authHandle, (byte)ContinueAuthSession.TPM_CONTINUESESSION_YES);

                        // A failed trailer fill returns null with the fill status in _status;
                        // nothing has been sent to the TPM yet.
                        if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                        {
                            _logger.LogMessage("Failed to fill session trailer1 (for parentHandle)", Message.Severity.Warning);
                            return null;
                        }

                        _status = _tpmSession.FillSessionTrailer2(request, encData, oiapHandle, (byte)ContinueAuthSession.TPM_CONTINUESESSION_NO);

                        if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                        {
                            _logger.LogMessage("Failed to fill session trailer2 (for inData)", Message.Severity.Warning);
                            return null;
                        }
                    }
                    else
                    {
                        // the key is specified to be "does not require authorization" so all data
                        // in encData (inData) should have "ET = XOR EncAuth = 0"
                        request.Tag = (UInt16)TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND;

                        // With one authorization, trailer1 carries the data auth over the OIAP
                        // session instead of a key authorization.
                        _status = _tpmSession.FillSessionTrailer1(request, encData, oiapHandle, (byte)ContinueAuthSession.TPM_CONTINUESESSION_YES);

                        if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                        {
                            _logger.LogMessage("Failed to fill session trailer1 (for inData)", Message.Severity.Warning);
                            return null;
                        }
                    }

                }
                else
                {
                    // the key is not loaded, so all data in encData should have "ET = XOR EncAuth = 0"
                    request.Tag = (UInt16)TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND;

                    // An unloaded parent has no stored usage auth to use, so only the data
                    // authorization is sent.
                    _status = _tpmSession.FillSessionTrailer1(request, encData, oiapHandle, (byte)ContinueAuthSession.TPM_CONTINUESESSION_YES);

                    if (_status != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                    {
                        _logger.LogMessage("Failed to fill session trailer1 (for inData)", Message.Severity.Warning);
                        return null;
                    }
                }


                // The request goes out after all its trailers are filled.
                TpmGeneral.SendTpmOrdinal(request, response);

                _status = response.ReturnCode;

                // A TPM error returns null with the code in _status; the finally block still
                // flushes the OIAP session.
                if (response.ReturnCode != (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                {
                    return null;
                }

                // Each check below can clear this flag, and a cleared flag turns the result into
                // null with TPM_AUTHFAIL.
                bool verified = true;

                //verify hmac
                if (request.Tag == (UInt16)TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND)
                {
                    // only the inData authorization is verified if sent as TPM_TAG_RQU_AUTH1_COMMAND
                    var status = _tpmSession.VerifySessionTrailer1(response, encData, oiapHandle);

                    // Only a TPM_AUTHFAIL result clears the flag; any other non-zero status from
                    // verification is ignored.
                    if (status == (uint)TPM_RETURN_CODE.TPM_AUTHFAIL)
                    {
                        _logger.LogMessage("verification failed", Message.Severity.Warning);
                        verified = false;
                    }
                }
                else
                {
                    // Stays null unless the blob has a non-zero Et, in which case the returned
                    // secret must be decrypted.
                    byte[] plainEncAuth = null;

                    if (inData.GetType() == typeof(TPM_STORED_DATA12) && ((TPM_STORED_DATA12)inData).Et != 0)
                    {
                        // With a non-zero Et the TPM returns the secret encrypted under the OSAP
                        // session. It is decrypted with that session and the blob's Et, and the
                        // session is then marked inactive in the local store.
                        plainEncAuth = DecryptData(response.Secret, authHandle, ((TPM_STORED_DATA12)inData).Et);
                        _tpmSession.SessionStore[authHandle].Active = 0;        // this auth session has been finished so no longer active
                    }

                    // Trailer1 is checked against the parent key's usage auth through the OSAP
                    // session, and trailer2 against encData through the OIAP session.
                    _status = _tpmSession.VerifySessionTrailer1(response, _loadedKeys[parentHandle].DataUsageAuth, authHandle);

                    if (_status == (uint)TPM_RETURN_CODE.TPM_AUTHFAIL)
                    {
                        _logger.LogMessage("verification failed", Message.Severity.Warning);
                        verified = false;
                    }

                    // _status is overwritten by this second check, so after a successful call it
                    // reflects the trailer2 result rather than the TPM return code.
                    _status = _tpmSession.VerifySessionTrailer2(response, encData, oiapHandle);

                    if (_status == (uint)TPM_RETURN_CODE.TPM_AUTHFAIL)
                    {
                        _logger.LogMessage("verification failed", Message.Severity.Warning);
                        verified = false;
                    }

                    if (inData.GetType() == typeof(TPM_STORED_DATA12) && ((TPM_STORED_DATA12)inData).Et != 0)
                    {
                        // The decrypted secret replaces the response field only after both
                        // trailers are verified, so the checks run on the response exactly as the
                        // TPM returned it.
                        response.Secret = plainEncAuth;
                    }

                    //close sessions
                    if (inData.GetType() == typeof(TPM_STORED_DATA12) && ((TPM_STORED_DATA12)inData).Et != 0)
                    {
                        // close off the OSAP session before ever checking for trailer1 return code
                        if (response.Trailer1.ContinueAuthSession != 0)
                        {
                            // With a non-zero Et the OSAP session is expected to end with this
                            // command, so a continue flag in the reply is only a warning.
                            _logger.LogMessage("ContinueAuthSession was not set to FALSE!", Message.Severity.Warning);
                        }

                        if (!_tpmSession.IsTpmSessionOpen(authHandle))
                        {
                            _logger.LogMessage("OSAP Session was terminated", Message.Severity.Informational);
                        }
                        else
                        {
                            _logger.LogMessage("OSAP Session is still open!", Message.Severity.Warning);
                        }
                    }
                    else
                    {
                        // no OSAP session specified by the user so ContinueAuthSession should be false
                        if (response.Trailer1.ContinueAuthSession != (uint)ContinueAuthSession.TPM_CONTINUESESSION_YES)
                        {
                            _logger.LogMessage("ContinueAuthSession was set to FALSE!", Message.Severity.Warning);
                        }

                        if (!_tpmSession.IsTpmSessionOpen(authHandle))
                        {
                            _logger.LogMessage("OSAP Session was terminated", Message.Severity.Warning);
                        }
                        else
                        {
                            _logger.LogMessage("OSAP Session is still open!", Message.Severity.Informational);
                        }

                        _logger.LogMessage("Close the OSAP Session using TPM_FlushSpecific", Message.Severity.Informational);
                        // Flushing the OSAP session here releases it on the TPM; this is the only
                        // place this path closes it.
                        _tpmSession.FlushSession(authHandle);
                    }
                }

                if (!verified)
                {
                    // Any failed trailer check overrides the TPM's success code in _status.
                    _status = (uint)TPM_RETURN_CODE.TPM_AUTHFAIL;
                    return null;
                }

                // Holds the unsealed bytes, already decrypted when the blob's Et was non-zero.
                return response.Secret;
            }
            finally
            {
                // Runs on every exit path, so the OIAP session opened before the try block is
                // never left open by this method.
                _tpmSession.FlushSession(oiapHandle);
            }
        }


        /**
         * Encrypt [TPM_BOUND_DATA]
         * */
        public byte[] Bind(uint keyHandle, byte[] dataToEncrypt)
        {
            // Uses the same wrapping rule as EmulateBind, but the key is taken from the loaded-key
            // map by handle and encryption goes through TpmCrypto.EncryptSecret.
            if (LoadedKeys[keyHandle].Key.KeyUsage == (ushort)TpmOrdinals.DataType.TPM_KEY_USAGE.TPM_KEY_BIND ||
                LoadedKeys[keyHandle].Key.AlgorithmParms.EncScheme == (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1)
            {
                /// if key usage is type TPM_KEY_BIND
                return TpmCrypto.EncryptSecret(keyHandle, Pack.ToBuffer(new TPM_BOUND_DATA(dataToEncrypt)));
            }
            else
            {
                // Legacy keys that do not use OAEP get the caller's bytes unwrapped.
                return TpmCrypto.EncryptSecret(keyHandle, dataToEncrypt);
            }
        }

        /**
         * Encrypt [TPM_BOUND_DATA]
         * */
        public byte[] Bind(TPM_KEY_GEN key, byte[] dataToEncrypt)
        {
            // Works from a key structure directly, so the key does not need to be loaded or
            // present in LoadedKeys.
            if (key.KeyUsage == (ushort)TpmOrdinals.DataType.TPM_KEY_USAGE.TPM_KEY_BIND ||
                    key.AlgorithmParms.EncScheme == (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1)
            {
                /// if key usage is type TPM_KEY_BIND
                return TpmCrypto.EncryptSecret(key, Pack.ToBuffer(new TPM_BOUND_DATA(dataToEncrypt)));
            }
            else
            {
                return TpmCrypto.EncryptSecret(key, dataToEncrypt);
            }
        }

        /**
         *Decrypt [TPM_BOUND_DATA] (outData will containe the clear text) 
         */
        public uint UnBind(uint keyHandle, byte[] inData, out byte[] outData)
        {
            // no session is specified, if the key is there and requires authorization the call goes OIAP
            if (!LoadedKeys.ContainsKey(keyHandle) || LoadedKeys[keyHandle].Key.AuthDataUsage==(byte)AuthDataUsage.TPM_AUTH_NEVER)
            {
                // Session type 0 sends the command without authorization, and type 1 uses OIAP;
                // this overload never picks OSAP.
                return UnBind(keyHandle, inData, 0, out outData);
            }
            else
            {
                return UnBind(keyHandle, inData, 1, out outData);
            }
        }

        /**
         *Decrypt [TPM_BOUND_DATA] (outData will containe the clear text) 
         */
        public uint UnBind(uint keyHandle, byte[] inData, int sessionType, out byte[] outData, params uint[] keyAuthHandle)
        {
            TPM_UnBindReq request = new TPM_UnBindReq();
            TPM_UnBindResp response = new TPM_UnBindResp();

            request.KeyHandle = keyHandle;
            request.InData = inData;
            // The size is taken from the array, so inData must not be null.
            request.InDataSize = (uint)inData.Length;

            // outData stays null unless the TPM returns TPM_SUCCESS.
            outData = null;
            uint oiapHandle = 0;

            // When the caller supplies a session handle, sessionType is not used to pick a
            // session; only the first handle is used, with the key's usage auth, and no session is
            // created here.
            if (keyAuthHandle.Length == 0)
            {
                switch (sessionType)
                {
                        // no sessions specified
                    case 0:
                        // An unauthorized command needs only the plain request tag and no trailer.
                        request.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;
                        break;

                    // doing auth using OIAP
                    case 1:
                        oiapHandle = _tpmSession.CreateOIAP();
                        // CreateOIAP reports failure with 0xFFFFFFFF, so the command is never sent
                        // on a failed session.
                        if (oiapHandle == 0xFFFFFFFF)
                        {
                            _logger.LogMessage("Failed to open OIAP session", Message.Severity.Warning);
                            return 0xFFFFFF;
                        }

                        // OIAP authorizes the key directly with its stored DataUsageAuth.
                        _tpmSession.FillSessionTrailer1(request, LoadedKeys[keyHandle].DataUsageAuth, oiapHandle, (byte)ContinueAuthSession.TPM_CONTINUESESSION_YES);
                        break;

                    // doing auth using OSAP
                    case 2:
                        // The OSAP session is bound to this key handle and its usage auth, so the
                        // key must be in _loadedKeys.
                        oiapHandle = _tpmSession.CreateOSAP((ushort)TPM_ENTITY_TYPE.TPM_ET_KEYHANDLE, keyHandle, _loadedKeys[keyHandle].DataUsageAuth);
                        if (oiapHandle == 0xFFFFFFFF)
                        {
                            _logger.LogMessage("Failed to open OSAP session", Message.Severity.Warning);
                            return 0xFFFFFF;
                        }

                        // OSAP authorization uses the session's AuthData held in SessionStore
                        // rather than the key's usage auth.
                        _tpmSession.FillSessionTrailer1(request, _tpmSession.SessionStore[oiapHandle].AuthData, oiapHandle, (byte)ContinueAuthSession.TPM_CONTINUESESSION_YES);
                        break;

                    default:
                        // Any session type outside 0 to 2 returns 0xFFFFFFFF without contacting
                        // the TPM.
                        _logger.LogMessage("UnBind 'sessionType' parameter must be in the range 0-2 (got " + sessionType + ")", Message.Severity.Warning);
                        return 0xFFFFFFFF;
                }
            }
            else
            {
                _tpmSession.FillSessionTrailer1(request, _loadedKeys[keyHandle].DataUsageAuth, keyAuthHandle[0], (byte)ContinueAuthSession.TPM_CONTINUESESSION_YES);
            }


            TpmGeneral.SendTpmOrdinal(request, response);

            if (response.ReturnCode == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                // The plaintext returned by the TPM comes back through outData only on success.
                outData = response.OutData;

                // The session opened for types 1 and 2 is flushed only after a successful reply.
                if (sessionType > 0)
                {
                    _tpmSession.FlushSession(oiapHandle);
                }

            }

            // Returns the TPM code directly and does not update _status.
            return response.ReturnCode;
        }







        /***************KeyControl Command******************/
        /**
         * Add/Remove bit in a certain key 
         */
        public uint KeyControlOwner(uint keyHandle, TPM_PUBKEY pubKey, uint bitName, byte bitValue, bool OSAP,
                                            params byte[][] password)
        {
            uint authHandle = 0;

            TPM_KeyControlOwnerReq request = new TPM_KeyControlOwnerReq();
            TPM_KeyControlOwnerResp response = new TPM_KeyControlOwnerResp();

            // The public key lets the TPM confirm that the handle refers to the intended key
            // before changing its control bit.
            request.KeyHandle = keyHandle;
            request.PubKey = pubKey;
            request.BitName = bitName;
            request.BitValue = bitValue;

            // Owner authorization through OSAP uses the stored owner secret when no password is
            // given; otherwise only the first password is used.
            if (OSAP)
            {
                if (password.Length == 0)
                {
                    authHandle = _tpmSession.CreateOSAPOwner();
                }
                else
                {
                    authHandle = _tpmSession.CreateOSAPOwner(password[0]);
                }
                

                _tpmSession.SendTpmOrdinalUsingOSAP(request, response, authHandle, new byte[]{});
            }
            else
            {
                if (password.Length == 0)
                {
                    // Without a password, the OIAP call gets an empty password list.
                    _tpmSession.SendTpmOrdinalUsingOIAP(request, response, new byte[0][]);
                }
                else
                {
                    _tpmSession.SendTpmOrdinalUsingOIAP(request, response, password[0]);
                }
            }
			
			// The TPM result is stored in _status as well as returned.
			_status = response.ReturnCode;

            return response.ReturnCode;
        }


        /// Execute the command needed to (the ower) to unlock a certain key...(including pub Key get and Session authorization)
        public uint KeyControlOwner(uint keyHandle, uint bitName, byte bitValue)
        {
            // Fetches the public key with GetPubKey and authorizes through OIAP with no explicit
            // password.
            return KeyControlOwner(keyHandle, GetPubKey(keyHandle), bitName, bitValue, false);
        }




        /// <summary>
        ///  Manners which handle the key evict or flushing
        /// </summary>
        public uint EvictKey(uint evictKey)
        {
            // TPM_EvictKey is used only when the configuration marks deprecated commands as
            // allowed; otherwise the key is flushed instead.
            if (!_tpmConfig.ConfGeneral.Deprecated)
            {
                return FlushKey(evictKey);
            }
            
            TPM_EvictKeyReq request = new TPM_EvictKeyReq();
            TPM_EvictKeyResp response = new TPM_EvictKeyResp();

            request.EvictHandle = evictKey;
            TpmGeneral.SendTpmOrdinal(request, response);
            if (response.ReturnCode == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                // The handle is dropped from the loaded-key map only when the TPM confirms the
                // eviction.
                LoadedKeys.Remove(evictKey);
            }

            _status = response.ReturnCode;

            return response.ReturnCode;
        }

        /// TPM_FlushSpecific, for evict key. An evict key is stored into the memory, flush key is not.
        public uint FlushKey(uint k, params bool[] ownerEvictToo)
        {
            TPM_FlushSpecificReq request = new TPM_FlushSpecificReq();
            TPM_FlushSpecificResp response = new TPM_FlushSpecificResp();

            // Tells TPM_FlushSpecific what kind of resource the handle names.
            request.ResourceType = (uint)1;
            request.Handle = k;
            TpmGeneral.SendTpmOrdinal(request, response);

            // When the first optional flag is true and the TPM refuses because the key is
            // owner-controlled, the owner-evict bit is cleared (value 0) and the same request is
            // sent once more. Any further flags are ignored.
            if (ownerEvictToo.Length > 0 && ownerEvictToo[0] && response.ReturnCode == (uint)TPM_RETURN_CODE.TPM_KEY_OWNER_CONTROL)
            {
                KeyControlOwner(k, (uint)TPM_KEY_CONTROL.TPM_KEY_CONTROL_OWNER_EVICT, 0x00);

                TpmGeneral.SendTpmOrdinal(request, response);
            }

            // An invalid-handle reply also drops the map entry, since the TPM no longer holds that
            // key either way.
            if (response.ReturnCode == (uint)TPM_RETURN_CODE.TPM_SUCCESS ||
                response.ReturnCode == (uint)TPM_RETURN_CODE.TPM_INVALID_KEYHANDLE)
            {
                if (LoadedKeys.ContainsKey(k))
                {
                    LoadedKeys.Remove(k);
                }
            }

            return response.ReturnCode;
        }

        /// TPM_FlushSpecific, for evict key. An evict key is stored into the memory, flush key is not.
        public int FlushAllKeys()
        {
			// No flag is passed, so keys under owner-evict control are not released and stay
			// loaded.
			return FlushAllTpmKeys();
		}

        /// TPM_FlushSpecific, for evict key. An evict key is stored into the memory, flush key is not.
        public int FlushAllTpmKeys(params bool[] ownerEvictToo)
        {
            try
            {
                int flushPositive = 0;

                // The TPM's own handle list drives the loop, so keys missing from the internal map
                // are flushed too.
                TPM_KEY_HANDLE_LIST loadedKeys = _tpmAdmin.GetLoadedKeys;

                // Without an owner the TPM is expected to report no loaded keys; a mismatch is
                // only logged.
                if (!_tpmAdmin.Owner && loadedKeys.Loaded != 0)
                {
                    _logger.LogMessage("Loaded key reported by TPM should have been 0 since No Owner is present, instead it is: " + loadedKeys.Loaded, Message.Severity.Warning);
                }
                
                // With an owner, the internal map is expected to hold exactly one entry more than
                // the TPM reports; for example, 3 handles on the TPM should match 4 map entries.
                if ((_tpmAdmin.Owner && loadedKeys.Loaded != LoadedKeys.Count - 1) )
                {
                    _logger.LogMessage("Mismatch between loaded key reported by tpm and tpm tester", Message.Severity.Error);
                }

                if (loadedKeys.Loaded > 1)
                {
                    // sort from smallest int to greatest - this ensures parents are evicted after their
                    // children..
                    Array.Sort(loadedKeys.Handle);
                }

                // Counts only flushes that returned TPM_SUCCESS; invalid-handle replies still
                // clear map entries but are not counted.
                for (int i = 0; i < loadedKeys.Loaded; i++)
                {
                    if ( FlushKey(loadedKeys.Handle[i], ownerEvictToo) == (uint)TPM_RETURN_CODE.TPM_SUCCESS )
                    {
                        flushPositive++;
                    }
                }


                // The list is read again, and the internal map is cleared only when the TPM now
                // reports no loaded keys.
                loadedKeys = _tpmAdmin.GetLoadedKeys;

                if (loadedKeys.Loaded == 0)
                {
                    _logger.LogMessage("Flush all loaded keys succeeds", Message.Severity.Informational);
                    ClearInternalLoadedKeys();
                }
                else
                {
                    _logger.LogMessage("Failed to flush all loaded keys", Message.Severity.Warning);
                }


                // After the flush, the owner case expects exactly one entry left in the internal
                // map.
                if (_tpmAdmin.Owner && LoadedKeys.Count != 1)
                {
                    _logger.LogMessage("Can't flush correctly internal list", Message.Severity.Error);
                }

                return flushPositive;
                
            }
            catch (Exception e)
            {
                // Any exception is logged and 0 is returned, the same value as when no key was
                // flushed.
                _logger.LogMessage(e.ToString(), Message.Severity.Error);
                _logger.LogMessage("Failed to flush keys", Message.Severity.Error);
                return 0;
            }
        }

        /// TPM_EvictKey for evict key. An evict key has a unique identifier (1..100 reserved for TPM)
        public void EvictAllLoadedKey(params uint[] parentHandle)
        {
            // Iterates over a copy because EvictKey removes entries from _loadedKeys, and changing
            // a Dictionary while enumerating it throws InvalidOperationException.
            var keys = new Dictionary<uint, TPMConfig.TpmStorage.KeyHandle>(_loadedKeys);


            if (parentHandle.Length == 0)
            {
                // Every handle except the fixed TPM_RESOURCE handles listed below is evicted;
                // return codes are not checked.
                foreach (var key in keys.Keys)
                {
                    switch (key)
                    {
                        case (uint)TPM_RESOURCE.SRK:
                        case (uint)TPM_RESOURCE.Keyhandle_ek:
                        case (uint)TPM_RESOURCE.KEYHANDLE_SIGN:
                        case (uint)TPM_RESOURCE.KEYHANDLE_STORAGE:
                        case (uint)TPM_RESOURCE.KEYHANDLE_BIND:
                        case (uint)TPM_RESOURCE.KEYHANDLE_LEGACY:
                        case (uint)TPM_RESOURCE.KEYHANDLE_MIGRATE:
                            break;
                        default:
                            EvictKey(key);
                            break;

                    }

                }

            }

            else
            {
                foreach (var key in keys.Keys)
                {
                    switch (key)
                    {
                        case (uint)TPM_RESOURCE.SRK:
                        case (uint)TPM_RESOURCE.Keyhandle_ek:
                        case (uint)TPM_RESOURCE.KEYHANDLE_SIGN:
                        case (uint)TPM_RESOURCE.KEYHANDLE_STORAGE:
                        case (uint)TPM_RESOURCE.KEYHANDLE_BIND:
                        case (uint)TPM_RESOURCE.KEYHANDLE_LEGACY:
                        case (uint)TPM_RESOURCE.KEYHANDLE_MIGRATE:
                            break;
                        default:
                            // Only the first parent handle is kept alongside the fixed handles;
                            // extra arguments are ignored.
                            if (key != parentHandle[0])
                            {
                                EvictKey(key);
                            }
                            break;
                    }

                }

            }


        }


        /// TPM_EvictKey for evict key. An evict key has a unique identifier (1..100 reserved for TPM)
        public int EvictAllTpmKeys()
        {
            try
            {
                // When deprecated commands are not allowed, all keys are flushed instead, and that
                // count is returned.
                if (!_tpmConfig.ConfGeneral.Deprecated)
                {
                    return FlushAllTpmKeys();
                }

                int evictPositive = 0;

                // Uses the same TPM-list-driven flow as FlushAllTpmKeys, but removes each key with
                // EvictKey.
                TPM_KEY_HANDLE_LIST loadedKeys = _tpmAdmin.GetLoadedKeys;

                if (!_tpmAdmin.Owner && loadedKeys.Loaded != 0)
                {
                    _logger.LogMessage("Loaded key reported by TPM should have been 0 since No Owner is present, instead it is: " + loadedKeys.Loaded, Message.Severity.Warning);
                }

                // With an owner, the internal map is expected to hold one more entry than the TPM
                // list.
                if ((_tpmAdmin.Owner && loadedKeys.Loaded != LoadedKeys.Count -1) )
                {
                    _logger.LogMessage("Mismatch between loaded key reported by tpm and tpm tester", Message.Severity.Error);
                }

                if (loadedKeys.Loaded > 1)
                {
                    // sort from smallest int to greatest - this ensures parents are evicted after their
                    // children..
                    Array.Sort(loadedKeys.Handle);
                }

                for (int i = 0; i < loadedKeys.Loaded; i++)
                {
                    // Reaching here means Deprecated is set, so each EvictKey call sends
                    // TPM_EvictKey rather than a flush.
                    if (EvictKey(loadedKeys.Handle[i]) == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
                    {
                        evictPositive++;
                    }
                }


                // The internal map is cleared only if a fresh TPM query shows no keys left.
                loadedKeys = _tpmAdmin.GetLoadedKeys;

                if (loadedKeys.Loaded == 0)
                {
                    _logger.LogMessage("Evict all loaded keys succeeds", Message.Severity.Informational);
                    ClearInternalLoadedKeys();
                }
                else
                {
                    _logger.LogMessage("Failed to evict all loaded keys", Message.Severity.Warning);
                }


                if (_tpmAdmin.Owner && LoadedKeys.Count != 1)
                {
                    _logger.LogMessage("Can't evict correctly internal list", Message.Severity.Error);
                }

                return evictPositive;
            }
            catch (Exception e)
            {
                // Exceptions are logged and reported as 0 evicted keys.
                _logger.LogMessage(e.ToString(), Message.Severity.Error);
                _logger.LogMessage("Failed to evict keys", Message.Severity.Error);
                return 0;
            }
        }

        // ***********************DIR Read-Write Command*********************************
        /*
         * TPM_DirRead reads the contents of a DIR register
         * */
        public uint DirRead(uint dirIndex, out TPM_DIGEST dirContents)
        {
            TPM_DirReadReq request = new TPM_DirReadReq();
            TPM_DirReadResp response = new TPM_DirReadResp();

            request.dirIndex = dirIndex;


            TpmGeneral.SendTpmOrdinal(request, response);
			// dirContents is taken from the response even when the TPM returns an error, and
			// _status is not updated.
			dirContents = response.dirContent;


            return response.ReturnCode;
        }

        /*
         * TPM_DIRWriteAuth uses OSAP session type to encrypt authorization data
         * */
        public uint DirWriteAuthUsingOSAP(uint dirIndex, byte[] newContents)
        {
            // Passing true makes DirWriteAuth authorize through an OSAP session.
            return DirWriteAuth(dirIndex, newContents, true);
        }

        /*
         * TPM_DIRWriteAuth uses OIAP session type to encrypt authorization data
         * */
        public uint DirWriteAuthUsingOIAP(uint dirIndex, byte[] newContents)
        {
            // Passing false makes DirWriteAuth authorize through an OIAP session.
            return DirWriteAuth(dirIndex, newContents, false);
        }
    }
}
