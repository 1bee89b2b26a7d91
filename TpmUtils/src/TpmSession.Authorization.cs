using System;
using System.Security.Cryptography;
using System.IO;

using Utils;
using TpmOrdinals;
using TpmOrdinals.DataType;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals;
using TpmOrdinals.Utils;


namespace TpmUtils
{
    /// <summary>
    /// Class to define methods and parameters associated with TPM Sessions (derived from TpmUtils class)
    /// </summary>
    public partial class TpmSession : TpmUtils
    {
        #region OSAP FUNCTIONS
        /// <summary>
        /// Prepares the inputs and calls the CreateOsapSession method needed to create a TPM Object-Specific Authorisation Session
        /// This is a wrapper to setup an OSAP session keyed with SRK data
        /// </summary>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM session handle if successful, BAD_HANDLE if session not correctly initialised</returns>
        public uint CreateOSAPSrk(byte[] entityAuthData, params ushort[] adipEncryptionScheme)
        {
            // With no scheme, or when the chip lacks AES OSAP support, the plain entity type is
            // used; asking for AES on such a chip falls back to XOR and does not fail.
            if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                return CreateOSAP((ushort)TpmUtils._ET_SRK, TpmUtils._KH_SRK, entityAuthData);
            }
            else if (adipEncryptionScheme.Length == 1)
            {
                // The scheme is ORed into the high byte of the 16-bit entity type, e.g. SRK type
                // with 0x0600 requests AES ADIP.
                return CreateOSAP((ushort)(TpmUtils._ET_SRK | adipEncryptionScheme[0]), TpmUtils._KH_SRK, entityAuthData);
            }
            else
            {
                // More than one scheme value is rejected as ambiguous and gives BAD_HANDLE with no
                // session opened.
                return TpmSession.BAD_HANDLE;
            }
        }

        /// <summary>
        /// This is a wrapper to setup an OSAP session keyed with SRK data
        /// </summary>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM session handle if successful, BAD_HANDLE if session not correctly initialised</returns>
        public uint CreateOSAPSrk(params ushort[] adipEncryptionScheme)
        {
            if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                return CreateOSAP((ushort)TpmUtils._ET_SRK, TpmUtils._KH_SRK, _tpmConfig.ConfAdmin.SrkAuthData);
            }
            else if (adipEncryptionScheme.Length == 1)
            {
                return CreateOSAP((ushort)(TpmUtils._ET_SRK | adipEncryptionScheme[0]), TpmUtils._KH_SRK, _tpmConfig.ConfAdmin.SrkAuthData);
            }
            else
            {
                return TpmSession.BAD_HANDLE;
            }
        }
        /// <summary>
        /// Prepares the inputs and calls the CreateOsapSession method needed to create a TPM Object-Specific Authorisation Session
        /// This is a wrapper to setup an OSAP session keyed to a Key Handle
        /// </summary>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="keyhandle">TPM key handle</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM session handle if successful, BAD_HANDLE if session not correctly initialised</returns>
        public uint CreateOSAPKeyHandle(byte[] entityAuthData, uint keyhandle, params ushort[] adipEncryptionScheme)
        {
            if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                return CreateOSAP(TpmUtils._ET_KEYHANDLE, keyhandle, entityAuthData);
            }
            else if (adipEncryptionScheme.Length == 1)
            {
                return CreateOSAP((ushort)(TpmUtils._ET_KEYHANDLE | adipEncryptionScheme[0]), keyhandle, entityAuthData);
            }
            else
            {
                return TpmSession.BAD_HANDLE;
            }
        }

        /// <summary>
        /// This is a wrapper to setup an OSAP session keyed to a Key Handle
        /// </summary>
        /// <param name="keyhandle">TPM key handle</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM session handle if successful, BAD_HANDLE if session not correctly initialised</returns>
        public uint CreateOSAPKeyHandle(uint keyhandle, params ushort[] adipEncryptionScheme)
        {
            // The key's usage secret is read from the loaded-key table, so the key must already be
            // loaded here; otherwise 0x0C is returned, which is not BAD_HANDLE and callers that
            // check only BAD_HANDLE will go on.
            if (!_tpmStorage.LoadedKeys.ContainsKey(keyhandle))
            {
                _logger.LogMessage("Key to be used is not loaded!", Message.Severity.Error);
                return 0x0000000c;
            }
            else if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                return CreateOSAP(TpmUtils._ET_KEYHANDLE, keyhandle, _tpmStorage.LoadedKeys[keyhandle].DataUsageAuth);
            }
            else if (adipEncryptionScheme.Length == 1)
            {
                return CreateOSAP((ushort)(TpmUtils._ET_KEYHANDLE | adipEncryptionScheme[0]), keyhandle, _tpmStorage.LoadedKeys[keyhandle].DataUsageAuth);
            }
            else
            {
                return TpmSession.BAD_HANDLE;
            }
        }
        /// <summary>
        /// Prepares the inputs and calls the CreateOsapSession method needed to create a TPM Object-Specific Authorisation Session
        /// This is a wrapper to setup an OSAP session keyed to a Counter Handle
        /// </summary>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="ctrhandle">TPM counter handle</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM session handle if successful, BAD_HANDLE if session not correctly initialised</returns>
        public uint CreateOSAPCounter(byte[] entityAuthData, uint ctrhandle, params ushort[] adipEncryptionScheme)
        {
            if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                // 0x000A is passed as the counter entity type for both the plain and scheme-tagged
                // forms.
                return CreateOSAP(0x000A, ctrhandle, entityAuthData);
            }
            else if (adipEncryptionScheme.Length == 1)
            {
                return CreateOSAP((ushort)(0x000A | adipEncryptionScheme[0]), ctrhandle, entityAuthData);
            }
            else
            {
                return TpmSession.BAD_HANDLE;
            }
        }

        /// <summary>
        /// This is a wrapper to setup an OSAP session keyed to a Counter Handle
        /// </summary>
        /// <param name="ctrhandle">TPM counter handle</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM session handle if successful, BAD_HANDLE if session not correctly initialised</returns>
        public uint CreateOSAPCounter(uint ctrhandle, params ushort[] adipEncryptionScheme)
        {
            // The counter must be in the config store because its auth data comes from there;
            // otherwise 0x45 is returned.
            if (!_tpmConfig.ConfCrypto.CounterStore.ContainsKey(ctrhandle))
            {
                _logger.LogMessage("Counter to be used does not exist!", Message.Severity.Error);
                return 0x00000045;
            }
            else if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                return CreateOSAP(0x000A, ctrhandle, _tpmConfig.ConfCrypto.CounterStore[ctrhandle].AuthData);
            }
            else if (adipEncryptionScheme.Length == 1)
            {
                return CreateOSAP((ushort)(0x000A | adipEncryptionScheme[0]), ctrhandle, _tpmConfig.ConfCrypto.CounterStore[ctrhandle].AuthData);
            }
            else
            {
                return TpmSession.BAD_HANDLE;
            }
        }
        /// <summary>
        /// Prepares the inputs and calls the CreateOsapSession method needed to create a TPM Object-Specific Authorisation Session
        /// This is a wrapper to setup an OSAP session keyed to a NV Data Index
        /// </summary>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="nvIndex">NV Data Index</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM session handle if successful, BAD_HANDLE if session not correctly initialised</returns>
        public uint CreateOSAPNv(byte[] entityAuthData, uint nvIndex, params ushort[] adipEncryptionScheme)
        {
            if (adipEncryptionScheme.Length == 0 || !_tpmCapability.AesOsapSupport)
            {
                return CreateOSAP(TpmUtils._ET_NV, nvIndex, entityAuthData);
            }
            else if (adipEncryptionScheme.Length == 1)
            {
                return CreateOSAP((ushort)(TpmUtils._ET_NV | adipEncryptionScheme[0]), nvIndex, entityAuthData);
            }
            else
            {
                return TpmSession.BAD_HANDLE;
            }
        }
        #endregion
        #region GENERAL FOR TRANSPORT & SESSION
        /// <summary>
        /// Prepares the authorisation trailer of the ordinal passed in if it is to be used within a TPM Transport Session.
        /// This is a wrapper for subsequent TPM commands, once the TPM Transport Session has been initialised
        /// </summary>
        /// <param name="transReq">TPM_ExecuteTransportReq instance built from the needed ordinal to be bound</param>
        /// <param name="tranHandle">TPM Transport Handle to use</param>
        /// <param name="continueAuthSession">Determines if we should continue with Session or move to teminate it</param>
        public void FillTransportSessionTrailer(TpmOrdinals.Ordinals.Request.TPM_ExecuteTransportReq transReq, uint tranHandle, byte continueAuthSession)
        {
            /*Fill transport command*/
            ((TPM_ORD_REQ_AUTH1)transReq).Trailer1.AuthHandle = _transportStore[tranHandle].TransInternal.TransHandle;
            ((TPM_ORD_REQ_AUTH1)transReq).Trailer1.AuthLastNonceEven = _transportStore[tranHandle].TransInternal.TransNonceEven;
            ((TPM_ORD_REQ_AUTH1)transReq).Trailer1.ContinueAuthSession = _continueTransport;
            // A fresh random odd nonce per transport command; it is saved just below so the
            // response's HMAC can be checked against it.
            Rng.NextBytes(((TPM_ORD_REQ_AUTH1)transReq).Trailer1.NonceOdd.Nonce);
            //Copy nonce odd for verification later on
            _transportStore[tranHandle].TransNonceOdd = ((TPM_ORD_REQ_AUTH1)transReq).Trailer1.NonceOdd;

            /*Calculate HMAC of WrappedCmdOrdinal*/
            MemoryStream ms = new MemoryStream();
            // The wrapped-command digest is built from an empty OIAP request, not from the wrapped
            // command itself, so the inner HMAC is over that request's SHA-1-tagged fields.
            byte[] wcoParam = HashParams(ms, new TpmOrdinals.Ordinals.Request.TPM_OIAPReq(), typeof(Sha1Attribute));
            ms.Close();
            byte[] wrappedCmdOrdinalHashSha1 = TpmCrypto.CreateSHA1(wcoParam);
            ms = new MemoryStream();
            // Ordinal and WrappedCmdSize are packed as 4-byte big-endian-style buffers ahead of
            // the 20-byte digest; changing their order or width changes the hash the TPM compares.
            ms.Write(Pack.ToBuffer(((TPM_ORD_GEN_REQ)transReq).Ordinal), 0, 4);
            ms.Write(Pack.ToBuffer(transReq.WrappedCmdSize), 0, 4);
            ms.Write(wrappedCmdOrdinalHashSha1, 0, wrappedCmdOrdinalHashSha1.Length);
            // This is a plain SHA-1 over ordinal, size and digest, not a keyed HMAC, despite the
            // variable name; the keyed step is the HMAC over the trailer below.
            byte[] wrappedCmdOrdinalHmac = TpmCrypto.CreateSHA1(ms.ToArray());
            ms.Close();

            /*Compute outside missing params (second update)*/
            ms = new MemoryStream();
            // The first hash is prepended so the HmacAttribute1 fields of transReq are appended
            // after it, making the buffer that the transport auth secret keys.
            ms.Write(wrappedCmdOrdinalHmac, 0, wrappedCmdOrdinalHmac.Length);
            // The continueAuthSession argument is not used for the trailer; the field set just
            // above comes from _continueTransport.
            wcoParam = HashParams(ms, transReq, typeof(HmacAttribute1));
            ms.Close();
            ((TPM_ORD_REQ_AUTH1)transReq).Trailer1.OwnerAuth.AuthData = TpmCrypto.CreateHMACSHA1(_transportStore[tranHandle].TransInternal.AuthData.AuthData, wcoParam);
        }
        /// <summary>
        /// Calls the FillSessionTrailer to calculate the requests authorisation parameters.  Should be prepared before passing to TPM
        /// </summary>
        /// <param name="tpmReq">TPM_ORD_GEN_REQ instance built from the needed ordinal</param>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <param name="continueAuthSession">Determines if we should continue with Session or move to teminate it</param>
        /// <param name="authLastNonceEven">Contains the authLastNonceEven to check for required resync</param>
        /// <returns>Returns 0 if successful, 1 if not</returns>
        public uint FillSessionTrailer1(TPM_ORD_GEN_REQ tpmReq, byte[] entityAuthData, uint authHandle, byte continueAuthSession, params TPM_NONCE[] authLastNonceEven)
        {
            return FillSessionTrailer(1, tpmReq, entityAuthData, authHandle, continueAuthSession, authLastNonceEven);
        }
        /// <summary>
        /// Calls the FillSessionTrailer to calculate the second authorisation parameters of the request.  Should be prepared before passing to TPM
        /// </summary>
        /// <param name="tpmReq">TPM_ORD_GEN_REQ instance built from the needed ordinal</param>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <param name="continueAuthSession">Determines if we should continue with Session or move to teminate it</param>
        /// <param name="authLastNonceEven">Contains the authLastNonceEven to check for required resync</param>
        /// <returns>Returns 0 if successful, 1 if not</returns>
        public uint FillSessionTrailer2(TPM_ORD_GEN_REQ tpmReq, byte[] entityAuthData, uint authHandle, byte continueAuthSession, params TPM_NONCE[] authLastNonceEven)
        {
            return FillSessionTrailer(2, tpmReq, entityAuthData, authHandle, continueAuthSession, authLastNonceEven);
        }
        #endregion
        #region VERIFICATIONS
        /// <summary>
        /// Calls VerifySessionTrailer to verify he responses authorisation paramters 
        /// </summary>
        /// <param name="tpmResp">TPM Response ordinal returned from the TPM</param>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <returns>Returns 0 if successful, 1 if not</returns>
        public uint VerifySessionTrailer1(TPM_ORD_GEN_RESP tpmResp, byte[] entityAuthData, uint authHandle)
        {
            return VerifySessionTrailer(1, tpmResp, entityAuthData, authHandle);
        }
        /// <summary>
        /// Calls VerifySessionTrailer to verify he responses authorisation paramters 
        /// </summary>
        /// <param name="tpmResp">TPM Response ordinal returned from the TPM</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <returns>Returns 0 if successful, 1 if not</returns>
        public uint VerifySessionTrailer1(TPM_ORD_GEN_RESP tpmResp, uint authHandle)
        {
            return VerifySessionTrailer(1, tpmResp, authHandle);
        }
        /// <summary>
        /// Calls VerifySessionTrailer to verify he responses authorisation paramters 
        /// </summary>
        /// <param name="tpmResp">TPM Response ordinal returned from the TPM</param>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <returns>Returns 0 if successful, 1 if not</returns>
        public uint VerifySessionTrailer2(TPM_ORD_GEN_RESP tpmResp, byte[] entityAuthData, uint authHandle)
        {
            return VerifySessionTrailer(2, tpmResp, entityAuthData, authHandle);
        }
        /// <summary>
        /// Calls VerifySessionTrailer to verify he responses authorisation paramters 
        /// </summary>
        /// <param name="tpmResp">TPM Response ordinal returned from the TPM</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <returns>Returns 0 if successful, 1 if not</returns>
        public uint VerifySessionTrailer2(TPM_ORD_GEN_RESP tpmResp, uint authHandle)
        {
            return VerifySessionTrailer(2, tpmResp, authHandle);
        }
        #endregion
        #region XOR & AES ENCRYPTION
        /// <summary>
        /// Refer to TPM Main Part 3 - Subsection "5.8 - Auth, Encrypt and XOR" for this function
        /// </summary>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <param name="secondAuthData">If argument is provide with a bool value of <b>true</b> then the XOR encryption is used for the second authorisation data</param>
        /// <returns>Returns the TPM data auth struct needed to perform the XOR operation</returns>
        public TPM_AUTHDATA EncryptXorAuthData(TPM_AUTHDATA entityAuthData, uint authHandle, params bool[] secondAuthData)
        {
            try
            {
                TPM_AUTHDATA result = new TPM_AUTHDATA();
                BinaryWriter bw = new BinaryWriter(new MemoryStream());
                //Input: SharedSecret, lastNonceEven OR nonceOdd
                bw.Write(_sessionStore[authHandle].SharedSecret, 0, _sessionStore[authHandle].SharedSecret.Length);
                // With no flag or false, the mask is keyed to the last even nonce (first auth);
                // with true, a new odd nonce is drawn and stored in the session so the command
                // trailer can use the same value.
                if (secondAuthData.Length == 0 || !secondAuthData[0])
                {
                    bw.Write(_sessionStore[authHandle].AuthLastNonceEven.Nonce, 0, _sessionStore[authHandle].AuthLastNonceEven.Nonce.Length);
                }
                else
                {
                    // Overwriting NonceOdd here means this must run before the trailer that sends
                    // it, or the TPM will derive a different mask.
                    _rng.NextBytes(_sessionStore[authHandle].NonceOdd.Nonce);
                    bw.Write(_sessionStore[authHandle].NonceOdd.Nonce, 0, _sessionStore[authHandle].NonceOdd.Nonce.Length);
                }
                // Mask = SHA-1(sharedSecret || nonce), 20 bytes, matching a 20-byte auth value;
                // XORing it in twice gives back the plaintext.
                byte[] mask = TpmCrypto.CreateSHA1(((MemoryStream)bw.BaseStream).ToArray());
                bw.Close();
                //Output: ownerAuthData XOR mask
                result.AuthData = TpmCrypto.XOR(entityAuthData.AuthData, mask);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(ex.Message, Message.Severity.Error);
                _logger.LogMessage(ex.StackTrace, Message.Severity.Error);
                // Null is returned on any failure (for example an unknown handle key in
                // _sessionStore); callers pass it on into the request unchecked.
                return null;
            }
        }
        /// <summary>
        /// Refer to TPM Main Part 3 - Subsection "5.9 - Auth, Encrypt and AES" for this function
        /// </summary>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <param name="secondAuthData">If argument is provide with a bool value of <b>true</b> then the XOR encryption is used for the second authorisation data</param>
        /// <returns>Returns the TPM data auth struct needed to perform the XOR operation</returns>
        public TPM_AUTHDATA EncryptAesAuthData(TPM_AUTHDATA entityAuthData, uint authHandle, params bool[] secondAuthData)
        {
            try
            {
                //Key = SharedSecret
                TPM_AUTHDATA result = new TPM_AUTHDATA();
                // AES-128 uses only the first 16 bytes of the 20-byte shared secret, and the IV is
                // the first 16 bytes of the 20-byte nonce.
                byte[] key = new byte[16];
                Buffer.BlockCopy(_sessionStore[authHandle].SharedSecret, 0, key, 0, key.Length);
                //IV = lastNonceEven OR nonceOdd
                byte[] iv = new byte[16];
                if (secondAuthData.Length == 0 || !secondAuthData[0])
                {
                    Buffer.BlockCopy(_sessionStore[authHandle].AuthLastNonceEven.Nonce, 0, iv, 0, iv.Length);
                }
                else
                {
                    // Same rule as the XOR path: the odd nonce is refreshed and stored so the
                    // trailer that follows carries the nonce used as IV.
                    _rng.NextBytes(_sessionStore[authHandle].NonceOdd.Nonce);
                    Buffer.BlockCopy(_sessionStore[authHandle].NonceOdd.Nonce, 0, iv, 0, iv.Length);
                }
                //Output: AES
                result.AuthData = TpmCrypto.AESCTREncrypt(key, entityAuthData.AuthData, iv);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(ex.Message, Message.Severity.Error);
                _logger.LogMessage(ex.StackTrace, Message.Severity.Error);
                return null;
            }
        }
        /// <summary>
        /// Prepares the encryption scheme of the New Auth Data based on TpmUtils API.  The auth data are set to trailer1
        /// 
        /// Refer to TPM Main Part 3 - Subsection "5.10 - Auth and Authdata Memory" for this function
        /// </summary>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="authHandle">TPM Session Handle to use</param>
        /// <param name="secondAuthData">If argument is provide with a bool value of <b>true</b> then the XOR encryption is used for the second authorisation data</param>
        /// <returns>Returns the new data authorisation to trailer 1 </returns>
        public TPM_AUTHDATA EncryptAuthData(TPM_AUTHDATA entityAuthData, uint authHandle, params bool[] secondAuthData)
        {
            // The high byte of the OSAP entity type selects the ADIP scheme: 0x00 means XOR and
            // 0x06 means AES; any other value yields null, which leaves NewAuth unset in callers.
            if ((_sessionStore[authHandle].EntityType & 0xFF00) == 0x0000)
            {
                return EncryptXorAuthData(entityAuthData, authHandle, secondAuthData);
            }
            else if ((_sessionStore[authHandle].EntityType & 0xFF00) == 0x0600)
            {
                return EncryptAesAuthData(entityAuthData, authHandle, secondAuthData);
            }
            else
            {
                return null;
            }
        }
        #endregion
        #region CHANGE AUTH
        /// <summary>
        /// Prepares the parameters of the ChangeAuth function and calls the next overload for use.
        /// This is a wrapper for ChangeDataAuthData to include SRK as standard or a more dynamic parent handle 
        /// </summary>
        /// <param name="storedData">Original stored data to be modified</param>
        /// <param name="storedDataAuthData">OLD Stored Data Auth</param>
        /// <param name="parentHandle">TPM Parent Handle</param> 
        /// <param name="newStoredDataAuthData">NEW Stored Data Auth</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM command return code</returns>
        public uint ChangeAuth(TPM_STORED_GEN storedData, byte[] storedDataAuthData, uint parentHandle, ref byte[] newStoredDataAuthData, params ushort[] adipEncryptionScheme)
        {
            //Standard usage using SRK to encrypt/decrypt stored data
            if (adipEncryptionScheme.Length == 0)
            {
                // The SRK's secret comes from the config, any other parent's from the loaded-key
                // table, so a non-SRK parent must be loaded or the dictionary lookup throws.
                if (parentHandle == TpmUtils._KH_SRK)
                {
                    return ChangeDataAuthData(storedData, storedDataAuthData, parentHandle, TpmUtils._ET_KEYHANDLE, parentHandle, _tpmConfig.ConfAdmin.SrkAuthData, ref newStoredDataAuthData);
                }
                else
                {
                    return ChangeDataAuthData(storedData, storedDataAuthData, parentHandle, TpmUtils._ET_KEYHANDLE, parentHandle, _tpmStorage.LoadedKeys[parentHandle].DataUsageAuth, ref newStoredDataAuthData);
                }
            }
            else
            {
                // Only the first scheme value is used; extra values are ignored, unlike the
                // CreateOSAP wrappers which reject them.
                if (parentHandle == TpmUtils._KH_SRK)
                {
                    return ChangeDataAuthData(storedData, storedDataAuthData, parentHandle, (ushort)(TpmUtils._ET_KEYHANDLE | adipEncryptionScheme[0]), parentHandle, _tpmConfig.ConfAdmin.SrkAuthData, ref newStoredDataAuthData);
                }
                else
                {
                    return ChangeDataAuthData(storedData, storedDataAuthData, parentHandle, (ushort)(TpmUtils._ET_KEYHANDLE | adipEncryptionScheme[0]), parentHandle, _tpmStorage.LoadedKeys[parentHandle].DataUsageAuth, ref newStoredDataAuthData);
                }
            }
        }

        /// <summary>
        /// Replaces the existing authorisation of an encrypted TPM Sored Data object with a new one.  This is stored data based and allows a user to keep a data item with an SRK encryption parent but with multiple auth data
        /// </summary>
        /// <param name="storedData">Original stored data to be modified</param>
        /// <param name="storedDataAuthData">OLD Stored Data Auth</param>
        /// <param name="parentHandle">TPM Parent Handle</param>
        /// <param name="entityType">Entity Type</param>
        /// <param name="entityValue">Entity Value/Handle</param>
        /// <param name="entityAuthData">Auth data for TPM entity</param>
        /// <param name="newStoredDataAuthData">NEW Stored Data Auth</param>
        /// <returns>Returns the TPM command return code</returns>
        public uint ChangeDataAuthData(TPM_STORED_GEN storedData, byte[] storedDataAuthData, uint parentHandle, ushort entityType, uint entityValue, byte[] entityAuthData, ref byte[] newStoredDataAuthData)
        {
            uint status;
            TpmOrdinals.Ordinals.Request.TPM_ChangeAuthReq aReq = new TpmOrdinals.Ordinals.Request.TPM_ChangeAuthReq();
            TpmOrdinals.Ordinals.Response.TPM_ChangeAuthResp aResp = new TpmOrdinals.Ordinals.Response.TPM_ChangeAuthResp();
            
            // Two sessions are needed: OIAP authorises the object's old secret (second trailer),
            // OSAP authorises the parent and supplies the shared secret that encrypts the new one.
            status = CreateOIAP();
            if (status == BAD_HANDLE)
            {
                return status;
            }

            // OSAP must be created after OIAP and just before use, since LatestOsapSessionHandle
            // and LatestOiapSessionHandle are read below to pick the sessions.
            status = CreateOSAP(entityType, entityValue, entityAuthData);
            if (status == BAD_HANDLE)
            {
                return status;
            }

            aReq.EncData = storedData.EncData;
            aReq.EncDataSize = storedData.EncDataSize;
            // 0x0003 marks a data entity for ChangeAuth, against 0x0005 for keys in
            // ChangeKeyAuthData.
            aReq.EntityType = 0x0003;
            aReq.ParentHandle = parentHandle;
            //Generate new auth data if not present
            if (newStoredDataAuthData == null)
            {
                // A missing new secret is replaced by 20 random bytes and handed back through the
                // ref argument; the caller must keep it, since the data cannot be used without it
                // afterwards.
                byte[] temp = new byte[20];
                using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
                {
                    rnd.GetBytes(temp);
                }
                newStoredDataAuthData = temp;
            }
            // NewAuth is encrypted before the trailers are filled because the trailer HMAC covers
            // it; encrypting afterwards would break authorisation.
            aReq.NewAuth = EncryptAuthData(new TPM_AUTHDATA(newStoredDataAuthData), LatestOsapSessionHandle);
            aReq.ProtocolID = 0x0004;

            // Trailer failures are only logged and the command is still sent; the TPM rejects a
            // bad HMAC itself.
            status = FillSessionTrailer1(aReq, entityAuthData, LatestOsapSessionHandle, _continueSession);
            if (status == 1)
            {
                _logger.LogMessage("Failed to fill first Authorisation Session Trailer", Message.Severity.Error);
            }
            status = FillSessionTrailer2(aReq, storedDataAuthData, LatestOiapSessionHandle, _continueSession);
            if (status == 1)
            {
                _logger.LogMessage("Failed to fill second Authorisation Session Trailer", Message.Severity.Error);
            }
            TpmGeneral.SendTpmOrdinal(aReq, aResp);
            uint authResult = 0;
            // Verification runs only on TPM success; both trailers are checked and a failure in
            // either sets authResult to 1.
            if (aResp.ReturnCode == 0)
            {
                status = VerifySessionTrailer1(aResp, entityAuthData, LatestOsapSessionHandle);
                if (status == 1)
                {
                    _logger.LogMessage("verification failed", Message.Severity.Error);
                    authResult = status;
                }
                status = VerifySessionTrailer2(aResp, storedDataAuthData, LatestOiapSessionHandle);
                if (status == 1)
                {
                    _logger.LogMessage("verification failed", Message.Severity.Error);
                    authResult = status;
                }
                if (authResult == 0)
                {
                    // The stored object is updated only when both response HMACs verify; any type
                    // other than TPM_STORED_DATA is cast to TPM_STORED_DATA12.
                    if (storedData.GetType() == typeof(TPM_STORED_DATA))
                    {
                        ((TPM_STORED_DATA)storedData).EncData = aResp.OutData;
                        ((TPM_STORED_DATA)storedData).EncDataSize = aResp.OutDataSize;
                    }
                    else
                    {
                        ((TPM_STORED_DATA12)storedData).EncData = aResp.OutData;
                        ((TPM_STORED_DATA12)storedData).EncDataSize = aResp.OutDataSize;
                    }
                }
            }
            // These checks only log whether the TPM ended each session; nothing is flushed here.
            if (!IsTpmSessionOpen(LatestOiapSessionHandle))
            {
                _logger.LogMessage("OIAP session was correctly closed", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OIAP session was not closed", Message.Severity.Error);
            }
            if (!IsTpmSessionOpen(LatestOsapSessionHandle))
            {
                _logger.LogMessage("OSAP session was correctly closed", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OSAP session was not closed", Message.Severity.Error);
            }
            // A local verification failure (1) takes priority over the TPM return code.
            return authResult != 0 ? authResult : aResp.ReturnCode;
        }

        /// <summary>
        /// Prepares the parameters of the ChangeAuth function and calls the next overload for use
        /// This is a wrapper for ChangeKeyAuthData to include SRK as standard or a more dynamic parent handle 
        /// </summary>
        /// <param name="key">Original key to be modified</param>
        /// <param name="keyAuthData">Old key auth data</param>
        /// <param name="parentHandle">TPM Parent Handle</param>
        /// <param name="newKeyAuthData">New key auth data</param>
        /// <param name="adipEncryptionScheme">If argument is provided with a non-zero value, then an encryption scheme for encrypting ADIP secrets is included. The non-zero value defines the encryption scheme used</param>
        /// <returns>Returns the TPM command return code, 0 is ok, > 0 otherwise</returns>
        public uint ChangeAuth(TPM_KEY_GEN key, byte[] keyAuthData, uint parentHandle, ref byte[] newKeyAuthData, params ushort[] adipEncryptionScheme)
        {
            //Standard usage using SRK to encrypt/decrypt stored data
            if (adipEncryptionScheme.Length == 0)
            {
                if (parentHandle == TpmUtils._KH_SRK)
                {
                    return ChangeKeyAuthData(key, keyAuthData, parentHandle, TpmUtils._ET_KEYHANDLE, parentHandle, _tpmConfig.ConfAdmin.SrkAuthData, ref newKeyAuthData);
                }
                else
                {
                    return ChangeKeyAuthData(key, keyAuthData, parentHandle, TpmUtils._ET_KEYHANDLE, parentHandle, _tpmStorage.LoadedKeys[parentHandle].DataUsageAuth, ref newKeyAuthData);
                }
            }
            else
            {
                if (parentHandle == TpmUtils._KH_SRK)
                {
                    return ChangeKeyAuthData(key, keyAuthData, parentHandle, (ushort)(TpmUtils._ET_KEYHANDLE | adipEncryptionScheme[0]), parentHandle, _tpmConfig.ConfAdmin.SrkAuthData, ref newKeyAuthData);
                }
                else
                {
                    return ChangeKeyAuthData(key, keyAuthData, parentHandle, (ushort)(TpmUtils._ET_KEYHANDLE | adipEncryptionScheme[0]), parentHandle, _tpmStorage.LoadedKeys[parentHandle].DataUsageAuth, ref newKeyAuthData);
                }
            }
        }

        /// <summary>
        /// Replaces the existing authorisation of an encrypted TPM Key object with a new one.  This is key based and allows a user to keep a key with an SRK encryption parent but with multiple auth data
        /// </summary>
        /// <param name="key">Original key to be modified</param>
        /// <param name="keyAuthData">OLD Key Auth</param>
        /// <param name="parentHandle">TPM Parent Handle</param>
        /// <param name="entityType">Entity Type</param>
        /// <param name="entityValue">EntityType Handle/Value</param>
        /// <param name="entityAuthData">Auth data for TPM entity (used for key loading/unloading) - CAN NOT BE NULL, and should not be sent with a value of '0x4000' for all-one</param>
        /// <param name="newKeyAuthData">NEW Key Auth</param>
        /// <returns>Returns the TPM command return code</returns>
        public uint ChangeKeyAuthData(TPM_KEY_GEN key, byte[] keyAuthData, uint parentHandle, ushort entityType, uint entityValue, byte[] entityAuthData, ref byte[] newKeyAuthData)
        {
            uint status;
            TpmOrdinals.Ordinals.Request.TPM_ChangeAuthReq aReq = new TpmOrdinals.Ordinals.Request.TPM_ChangeAuthReq();
            TpmOrdinals.Ordinals.Response.TPM_ChangeAuthResp aResp = new TpmOrdinals.Ordinals.Response.TPM_ChangeAuthResp();

            status = CreateOIAP();
            if (status == BAD_HANDLE)
            {
                return status;
            }

            status = CreateOSAP(entityType, entityValue, entityAuthData);
            if (status == BAD_HANDLE)
            {
                return status;
            }

            aReq.EncData = key.EncData;
            aReq.EncDataSize = key.EncDataSize;
            aReq.EntityType = 0x0005; //Key-Auth Change
            aReq.ParentHandle = parentHandle;
            //Generate new auth data if not present
            if (newKeyAuthData == null)
            {
                byte[] temp = new byte[20];
                using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
                {
                    rnd.GetBytes(temp);
                }
                newKeyAuthData = temp;
            }
            aReq.NewAuth = EncryptAuthData(new TPM_AUTHDATA(newKeyAuthData),LatestOsapSessionHandle);
            aReq.ProtocolID = 0x0004;

            status = FillSessionTrailer1(aReq, entityAuthData, LatestOsapSessionHandle, _continueSession);
            if (status == 1)
            {
                _logger.LogMessage("Failed to fill first Authorisation Session Trailer", Message.Severity.Error);
            }
            status = FillSessionTrailer2(aReq, keyAuthData, LatestOiapSessionHandle, _continueSession);
            if (status == 1)
            {
                _logger.LogMessage("Failed to fill second Authorisation Session Trailer", Message.Severity.Error);
            }

            TpmGeneral.SendTpmOrdinal(aReq, aResp);

            uint authResult = 0;
            if (aResp.ReturnCode == 0)
            {
                status = VerifySessionTrailer1(aResp,entityAuthData, LatestOsapSessionHandle);
                if (status == 1)
                {
                    _logger.LogMessage("verification failed", Message.Severity.Error);
                    authResult = status;
                }
                status = VerifySessionTrailer2(aResp, keyAuthData, LatestOiapSessionHandle);
                if (status == 1)
                {
                    _logger.LogMessage("verification failed", Message.Severity.Error);
                    authResult = status;
                }

                if (authResult == 0)
                {
                    //If the key was found in TPM keystore, update the keystore
                    int index = _tpmStorage.FindKeyIndex(key);
                    // The key list is updated only if this key is known to storage; the caller's
                    // key object is updated either way.
                    if (index != -1)
                    {
                        _tpmStorage.KeyList[index].Key.EncData = aResp.OutData;
                        _tpmStorage.KeyList[index].Key.EncDataSize = aResp.OutDataSize;
                        // The stored usage secret is replaced as well, so later loads use the new
                        // auth that matches the re-encrypted blob.
                        _tpmStorage.KeyList[index].DataUsageAuth = newKeyAuthData;
                    }

                    key.EncData = aResp.OutData;
                    key.EncDataSize = aResp.OutDataSize;
                }
            }

            if (!IsTpmSessionOpen(LatestOiapSessionHandle))
            {
                _logger.LogMessage("OIAP session was correctly closed", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OIAP session was not closed", Message.Severity.Error);
            }
            if (!IsTpmSessionOpen(LatestOsapSessionHandle))
            {
                _logger.LogMessage("OSAP session was correctly closed", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OSAP session was not closed", Message.Severity.Error);
            }

            return authResult != 0 ? authResult : aResp.ReturnCode;
        }

        /// <summary>
        /// Deprecated method to replaces the existing authorisation of an encrypted TPM stored object with a new one
        /// </summary>
        /// <param name="parentHandle"></param>
        /// <param name="newAuth"></param>
        /// <param name="oldAuth"></param>
        /// <param name="entityType"></param>
        /// <param name="encData"></param>
        /// <returns>Returns the TPM command return code</returns>
        public uint ChangeAuth(uint parentHandle, byte[] newAuth, byte[] oldAuth, TPM_ENTITY_TYPE._TPM_ENTITY_TYPE entityType, ref byte[] encData)
        {
            uint status;
            byte[] tokenAuth;
            TpmOrdinals.Ordinals.Request.TPM_ChangeAuthReq aReq = new TpmOrdinals.Ordinals.Request.TPM_ChangeAuthReq();
            TpmOrdinals.Ordinals.Response.TPM_ChangeAuthResp aResp = new TpmOrdinals.Ordinals.Response.TPM_ChangeAuthResp();
            
            status = CreateOIAP();
            if (status == BAD_HANDLE)
            {
                return status;
            }

            // This path always opens the parent OSAP with the default XOR scheme.
            if (parentHandle == TpmUtils._KH_SRK)
            {
                status = CreateOSAPSrk();
                tokenAuth = _tpmConfig.ConfAdmin.SrkAuthData;
            }
            else
            {
                status = CreateOSAPKeyHandle(_tpmStorage.LoadedKeys[parentHandle].DataUsageAuth, parentHandle);
                tokenAuth = _tpmStorage.LoadedKeys[parentHandle].DataUsageAuth;
            }
            if (status == BAD_HANDLE)
            {
                return status;
            }

            aReq.EncData = encData;
            // EncDataSize is taken from the array length, so encData must not be null.
            aReq.EncDataSize = (uint)encData.Length;
            aReq.EntityType = (ushort)entityType;
            aReq.ParentHandle = parentHandle;
            aReq.NewAuth = EncryptAuthData(new TPM_AUTHDATA(newAuth), LatestOsapSessionHandle);
            aReq.ProtocolID = 0x0004;

            status = FillSessionTrailer1(aReq, tokenAuth, LatestOsapSessionHandle, _continueSession);
            if (status == 1)
            {
                _logger.LogMessage("Failed to fill first Authorisation Session Trailer", Message.Severity.Error);
            }
            status = FillSessionTrailer2(aReq, oldAuth, LatestOiapSessionHandle, _continueSession);
            if (status == 1)
            {
                _logger.LogMessage("Failed to fill second Authorisation Session Trailer", Message.Severity.Error);
            }
            TpmGeneral.SendTpmOrdinal(aReq, aResp);

            uint authResult = 0;
            if (aResp.ReturnCode == 0)
            {
                status = VerifySessionTrailer1(aResp, tokenAuth, LatestOsapSessionHandle);
                if (status == 1)
                {
                    _logger.LogMessage("verification failed", Message.Severity.Error);
                    authResult = status;
                }
                status = VerifySessionTrailer2(aResp, oldAuth, LatestOiapSessionHandle);
                if (status == 1)
                {
                    _logger.LogMessage("verification failed", Message.Severity.Error);
                    authResult = status;
                }
                if (authResult == 0)
                {
                    // Only the blob is replaced; the caller must keep newAuth, since the blob now
                    // needs it.
                    encData = aResp.OutData;
                }
            }
            if (!IsTpmSessionOpen(LatestOiapSessionHandle))
            {
                _logger.LogMessage("OIAP session was correctly closed", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OIAP session was not closed", Message.Severity.Error);
            }
            if (!IsTpmSessionOpen(LatestOsapSessionHandle))
            {
                _logger.LogMessage("OSAP session was correctly closed", Message.Severity.Informational);
            }
            else
            {
                _logger.LogMessage("OSAP session was not closed", Message.Severity.Error);
            }
            return authResult != 0 ? authResult : aResp.ReturnCode;
        }
        /// <summary>
        /// Changes the TPM Owner Authorisation Data
        /// </summary>
        /// <param name="newAuthData">New auth data argument</param>
        /// <param name="initOSAP">If passed as <b>false</b>, it prevents OSAP session start and by default used OIAP</param>
        /// <returns>Returns the TPM Return Code.  If equal to 0, the procedure finished successfully</returns>
        public uint ChangeOwnerAuthData(ref byte[] newAuthData, params bool[] initOSAP)
        {
            uint result;
            if (initOSAP.Length == 0 || initOSAP[0])
            {
                // Owner and SRK changes both go through ChangeAuthOwner and differ only in the
                // entity type passed.
                result = ChangeAuthOwner(ref newAuthData, TpmUtils._ET_OWNER);
            }
            else
            {
                result = ChangeAuthOwner(ref newAuthData, TpmUtils._ET_OWNER, false);
            }
            if (result == 0)
            {
                // The config and backup copy change only on success, so a failed change leaves the
                // old owner secret usable; delegation is then cleared as the delegated secret no
                // longer applies.
                _tpmConfig.ConfAdmin.OwnerAuthData = newAuthData;
                _tpmConfig.ConfSession.BackupOwnerAuthData = newAuthData;
                _tpmConfig.ConfSession.IsBackupOwnerInstalled = true;
                _isOwnerDelegated = false;
            }
            return result;
        }
        /// <summary>
        /// Changes the TPM Srk Authorisation Data
        /// </summary>
        /// <param name="newAuthData">New auth data argument</param>
        /// <param name="initOSAP">If passed as <b>false</b>, it prevents OSAP session start and by default used OIAP</param>
        /// <returns>Returns the TPM Return Code.  If equal to 0, the procedure finished successfully</returns>
        public uint ChangeSrkAuthData(ref byte[] newAuthData, params bool[] initOSAP)
        {
            uint result;
            if (initOSAP.Length == 0 || initOSAP[0])
            {
                result = ChangeAuthOwner(ref newAuthData, TpmUtils._ET_SRK);
            }
            else
            {
                result = ChangeAuthOwner(ref newAuthData, TpmUtils._ET_SRK, false);
            }
            if (result == 0)
            {
                _tpmConfig.ConfAdmin.SrkAuthData = newAuthData;
                // The SRK secret is kept in two places, config and the loaded-key table, and both
                // must change together or later SRK sessions use a stale secret.
                _tpmStorage.LoadedKeys[TpmUtils._KH_SRK].DataUsageAuth = newAuthData;
            }
            return result;
        }
        #endregion
    }
}
