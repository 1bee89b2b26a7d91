using System;
using System.Collections.Generic;
using Utils;
using TpmOrdinals;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataType;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using TPMConfig;
using TpmUtils.Session;

namespace TpmUtils
{
    /// <summary>
    /// Key creation, loading and the key checks that the other TpmStorage pieces call.
    /// </summary>
    public partial class TpmStorage : TpmUtils
    {
        private TPM_KEY_PARMS _algIdRSA = new TPM_KEY_PARMS(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_RSA, TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1, TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE, new byte[0], 2048);

        /// <summary>
        /// Builds the key template and creates it under keyHandle. authData[0] and authData[1]
        /// are the new key's usage and migration secrets (random when absent).
        /// </summary>
        public TPM_KEY_GEN CreateKey(UInt32 keyHandle, UInt16 keyUsage, UInt32 keySize, UInt32 algorithmId, UInt16 encScheme, UInt16 sigScheme,
                                     UInt32 keyFlags, Byte authDataUsage, UInt32 numPrimes, UInt32 pcrInfoSize, Byte[] pcrInfo,
                                     UInt32 pubKeyLength, Byte[] pubKey, UInt32 encDataSize, Byte[] encData, bool isKey12, params byte[][] authData)
        {
            TPM_CreateWrapKeyReq request = new TPM_CreateWrapKeyReq();
            TPM_CreateWrapKeyResp response = new TPM_CreateWrapKeyResp();
            TPM_KEY_GEN key = isKey12 ? (TPM_KEY_GEN)new TPM_KEY12() : new TPM_KEY();
            TPM_RSA_KEY_PARMS rsaKeyParms = new TPM_RSA_KEY_PARMS();

            key.KeyUsage = keyUsage;
            key.KeyFlags = keyFlags;
            key.AuthDataUsage = authDataUsage;
            // The callers hand the RSA default exponent in this place: every key made here is RSA.
            key.AlgorithmParms.AlgorithmID = algorithmId == (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT ? (uint)TPM_ALGORITHM.TPM_ALG_RSA : algorithmId;
            key.AlgorithmParms.EncScheme = encScheme;
            key.AlgorithmParms.SigScheme = sigScheme;
            rsaKeyParms.KeyLength = keySize;
            rsaKeyParms.NumPrimes = numPrimes;
            key.AlgorithmParms.Parms = Pack.ToBuffer(rsaKeyParms);
            key.AlgorithmParms.ParmSize = (uint)key.AlgorithmParms.Parms.Length;
            key.PcrInfoSize = pcrInfoSize;
            key.PcrInfoBytes = pcrInfo;
            key.PubKey.KeyLength = pubKeyLength;
            key.PubKey.Key = pubKey;
            key.EncDataSize = encDataSize;
            key.EncData = encData;

            request.ParentHandle = keyHandle;
            request.KeyInfo = key;
            return SendKey(request, response, authData);
        }

        /// <summary>Creates request.KeyInfo under request.ParentHandle; returns the key, or null on failure.</summary>
        private TPM_KEY_GEN SendKey(TPM_CreateWrapKeyReq request, TPM_CreateWrapKeyResp response, byte[][] authData)
        {
            TPM_AUTHDATA usageAuth = new TPM_AUTHDATA();
            TPM_AUTHDATA migrationAuth = new TPM_AUTHDATA();
            if (authData.Length > 0 && authData[0] != null) usageAuth.AuthData = authData[0];
            else Rng.NextBytes(usageAuth.AuthData);
            if (authData.Length > 1 && authData[1] != null) migrationAuth.AuthData = authData[1];
            else Rng.NextBytes(migrationAuth.AuthData);

            uint authHandle = request.ParentHandle == (uint)TPM_KEY_HANDLES.TPM_KH_SRK
                ? _tpmSession.CreateOSAPSrk() : _tpmSession.CreateOSAPKeyHandle(request.ParentHandle);
            _status = CreateWrapKey(request.ParentHandle, usageAuth, migrationAuth, request.KeyInfo, authHandle);
            return _status == (uint)TPM_RESULT.TPM_SUCCESS ? request.KeyInfo : null;
        }

        /// <summary>Random key flags of the TPM_KEY_FLAGS bits.</summary>
        private uint RandomFlag()
        {
            return (uint)Rng.Next(0, 0x20);
        }

        /// <summary>Chooses the schemes that fit the key usage (both, or only the encryption / signature one).</summary>
        private void SetScheme(TPM_KEY_GEN key, params bool[] encryption)
        {
            ushort enc = (ushort)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE;
            ushort sig = (ushort)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE;
            switch (key.KeyUsage)
            {
                case (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING:
                case (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY:
                    sig = (ushort)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1;
                    break;
                case (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY:
                    enc = (ushort)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1;
                    sig = (ushort)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1;
                    break;
                default:
                    enc = (ushort)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1;
                    break;
            }
            if (encryption.Length == 0 || encryption[0]) key.AlgorithmParms.EncScheme = enc;
            if (encryption.Length == 0 || !encryption[0]) key.AlgorithmParms.SigScheme = sig;
        }

        private uint InternalLoadKey(int version, uint parentHandle, TPM_KEY_GEN inKey, uint authHandle, byte[] parentAuthData, out uint inkeyHandle)
        {
            TPM_LoadKey2Req request = new TPM_LoadKey2Req();
            TPM_LoadKey2Resp response2 = new TPM_LoadKey2Resp();
            TPM_LoadKeyResp response1 = new TPM_LoadKeyResp();
            TPM_ORD_RESP_AUTH1 response = version == 1 ? (TPM_ORD_RESP_AUTH1)response1 : response2;
            // TPM_LoadKey takes the same parameters as TPM_LoadKey2.
            if (version == 1)
            {
                request.Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_LoadKey;
            }
            request.ParentHandle = parentHandle;
            request.InKey = inKey;
            TpmCrypto.SendAuth(request, response, authHandle, parentAuthData);

            inkeyHandle = UInt32.MaxValue;
            _status = response.ReturnCode;
            if (response.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
            {
                inkeyHandle = version == 1 ? response1.InKeyHandle : response2.InKeyHandle;
                UpdateKeyStores(inKey, inkeyHandle, parentHandle);
            }
            return response.ReturnCode;
        }

        private uint InternalLoadKey(int version, uint parentHandle, TPM_KEY_GEN inKey, uint authHandle, out uint inkeyHandle)
        {
            byte[] parentAuthData = parentHandle == (uint)TPM_KEY_HANDLES.TPM_KH_SRK
                ? _tpmConfig.ConfAdmin.SrkAuthData : _loadedKeys[parentHandle].DataUsageAuth;
            return InternalLoadKey(version, parentHandle, inKey, authHandle, parentAuthData, out inkeyHandle);
        }

        /// <summary>Opens the session the Osap/Oiap mode asks for on the parent.</summary>
        private uint InternalLoadKey(int version, uint parentHandle, TPM_KEY_GEN inKey, out uint inkeyHandle)
        {
            uint authHandle;
            if (!Osap) authHandle = _tpmSession.CreateOIAP();
            else if (parentHandle == (uint)TPM_KEY_HANDLES.TPM_KH_SRK) authHandle = _tpmSession.CreateOSAPSrk();
            else authHandle = _tpmSession.CreateOSAPKeyHandle(parentHandle);
            return InternalLoadKey(version, parentHandle, inKey, authHandle, out inkeyHandle);
        }

        private uint InternalLoadKey(int version, TPM_KEY_GEN inKey, out uint inkeyHandle)
        {
            return InternalLoadKey(version, (uint)TPM_KEY_HANDLES.TPM_KH_SRK, inKey, out inkeyHandle);
        }

        /// <summary>TPM_GetPubKey, authorised with an OIAP session when trailer is set.</summary>
        private TPM_PUBKEY SendPubKey(uint keyHandle, bool trailer, params byte[][] password)
        {
            TPM_GetPubKeyReq request = new TPM_GetPubKeyReq();
            TPM_GetPubKeyResp response = new TPM_GetPubKeyResp();
            request.KeyHandle = keyHandle;
            if (trailer)
            {
                byte[] auth = password.Length > 0 ? password[0]
                    : _loadedKeys.ContainsKey(keyHandle) ? _loadedKeys[keyHandle].DataUsageAuth : null;
                TpmGeneral.SendTpmOrdinal(request, response, _tpmSession.CreateOIAP(), auth);
            }
            else
            {
                request.Tag = (ushort)TPM_TAG._TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(request, response);
            }
            _status = response.ReturnCode;
            return response.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS ? response.PubKey : null;
        }

        private void AddNewKeyToStore(TPMConfig.TpmStorage.KeyHandle key)
        {
            if (FindKeyIndex(key.Key) == BAD_INDEX)
            {
                _keyList.Add(key);
            }
        }

        /// <summary>Forgets every loaded key but the SRK.</summary>
        private void ClearInternalLoadedKeys()
        {
            TPMConfig.TpmStorage.KeyHandle srk;
            bool hasSrk = _loadedKeys.TryGetValue((uint)TPM_KEY_HANDLES.TPM_KH_SRK, out srk);
            _loadedKeys.Clear();
            if (hasSrk) _loadedKeys[(uint)TPM_KEY_HANDLES.TPM_KH_SRK] = srk;
        }

        /// <summary>Index in the key list of the key with the same packed blob, or BAD_INDEX.</summary>
        public int FindKeyIndex(TPM_KEY_GEN key)
        {
            byte[] blob = Pack.ToBuffer(key);
            for (int i = 0; i < _keyList.Count; i++)
            {
                if (TpmGeneral.compareByteArrays(Pack.ToBuffer(_keyList[i].Key), blob)) return i;
            }
            return BAD_INDEX;
        }

        /// <summary>Creates a key of the usage and size under the SRK.</summary>
        public TPM_KEY_GEN GetKey(TPM_KEY_USAGE._TPM_KEY_USAGE usage, uint keySize)
        {
            return CreateKey12((ushort)usage, keySize);
        }

        /// <summary>A startup clears every volatile key from the TPM; the SRK stays. A run that
        /// finds the TPM already owned knows the SRK too (its entry is what FlushAllTpmKeys counts).</summary>
        public void FlushAllVolatileKeysOnStartup()
        {
            ClearInternalLoadedKeys();
            if (!_loadedKeys.ContainsKey((uint)TPM_KEY_HANDLES.TPM_KH_SRK))
                _loadedKeys[(uint)TPM_KEY_HANDLES.TPM_KH_SRK] = new TPMConfig.TpmStorage.KeyHandle(new TPM_KEY(), _tpmConfig.ConfAdmin.SrkAuthData, _tpmConfig.ConfAdmin.SrkAuthData);
        }

        /// <summary>Encrypts TPM_Sealx input with the OSAP session's XOR or AES-CTR scheme.</summary>
        private byte[] EncryptData(byte[] inData, uint authHandle, TPM_SealxReq request)
        {
            return CryptData(inData, authHandle, (ushort)(_tpmSession.SessionStore[authHandle].EntityType >> 8), _tpmSession.SessionStore[authHandle].AuthLastNonceEven.Nonce, request.Trailer1.NonceOdd.Nonce);
        }

        /// <summary>Decrypts a TPM_Unseal secret with the session's scheme.</summary>
        private byte[] DecryptData(byte[] secret, uint authHandle, ushort et)
        {
            SessionHandle session = _tpmSession.SessionStore[authHandle];
            return CryptData(secret, authHandle, (ushort)(et >> 8), session.AuthLastNonceEven.Nonce, session.NonceOdd.Nonce);
        }

        /// <summary>TPM 1.2 Part 1 §13.8: MGF1 XOR, or AES-128-CTR keyed by the shared secret with the nonce-derived counter.</summary>
        private byte[] CryptData(byte[] data, uint authHandle, ushort adip, byte[] nonceEven, byte[] nonceOdd)
        {
            byte[] secret = _tpmSession.SessionStore[authHandle].SharedSecret;
            if (adip == 0x06)
            {
                byte[] key = new byte[16];
                byte[] counter = new byte[16];
                Array.Copy(secret, key, 16);
                Array.Copy(TpmCrypto.CreateSHA1(nonceEven, nonceOdd), counter, 16);
                return TpmCrypto.AESCTREncrypt(key, data, counter);
            }
            byte[] seed = TpmGeneral.Concatenate(TpmGeneral.Concatenate(nonceEven, nonceOdd), TpmGeneral.Concatenate(System.Text.Encoding.ASCII.GetBytes("XOR"), secret));
            return TpmCrypto.XOR(data, TpmCrypto.MGF1(seed, data.Length));
        }

        /// <summary>Reads the NV index back and checks that the TPM reports the attributes defined.</summary>
        private void VerifyCapabilities(TPM_NV_DATA_PUBLIC pubInfo)
        {
            byte[] capResp;
            uint rc = _tpmAdmin.GetCapability((uint)TPM_CAPABILITY_AREA.TPM_CAP_NV_INDEX, pubInfo.NvIndex, out capResp);
            if (rc != (uint)TPM_RESULT.TPM_SUCCESS || capResp == null) return;
            TPM_NV_DATA_PUBLIC reported = new TPM_NV_DATA_PUBLIC();
            Pack.ToObject(capResp, reported);
            if (reported.DataSize != pubInfo.DataSize || reported.Permission.Attributes != pubInfo.Permission.Attributes)
            {
                _logger.LogMessage("NV index " + Common.ValueOutput(pubInfo.NvIndex) + " is reported with other attributes than defined", Message.Severity.Error);
            }
        }

        /// <summary>The created key keeps the template's usage, flags, auth usage and parameters.</summary>
        private bool VerifyKeyValue(TPM_KEY_GEN wrapped, TPM_KEY_GEN info)
        {
            return wrapped.KeyUsage == info.KeyUsage && wrapped.KeyFlags == info.KeyFlags
                && wrapped.AuthDataUsage == info.AuthDataUsage
                && wrapped.AlgorithmParms.AlgorithmID == info.AlgorithmParms.AlgorithmID
                && wrapped.AlgorithmParms.EncScheme == info.AlgorithmParms.EncScheme
                && wrapped.AlgorithmParms.SigScheme == info.AlgorithmParms.SigScheme;
        }

        /// <summary>The public key the TPM gives back must be the one the blob carries.</summary>
        private void PublicKeyUsed(TPM_KEY_GEN key, uint keyHandle, bool[] isBoundToPcr)
        {
            TPM_PUBKEY pub = GetPubKey(keyHandle, key.AuthDataUsage != 0);
            if (pub != null && !TpmGeneral.compareByteArrays(pub.PubKey.Key, key.PubKey.Key))
                _logger.LogMessage("GetPubKey returned another public key than the loaded key's", Message.Severity.Error);
        }

        /// <summary>A signing key signs a digest, and the signature verifies with its public key.</summary>
        private void Sign(TPM_KEY_GEN key, uint keyHandle, bool[] isBoundToPcr)
        {
            bool valid;
            _tpmCrypto.SigningKeyVerification(key, keyHandle, out valid);
            if (!valid) _logger.LogMessage("The signing key did not give a valid signature", Message.Severity.Error);
        }

        /// <summary>A legacy key signs and unbinds.</summary>
        private void Legacy(TPM_KEY_GEN key, uint keyHandle, bool[] isBoundToPcr)
        {
            Sign(key, keyHandle, isBoundToPcr);
            Bind(key, keyHandle, isBoundToPcr);
        }

        /// <summary>A storage key seals and unseals a secret.</summary>
        private void Storage(TPM_KEY_GEN key, uint keyHandle, bool[] isBoundToPcr)
        {
            byte[] secret = new byte[20];
            Rng.NextBytes(secret);
            TPM_AUTHDATA dataAuth = new TPM_AUTHDATA();
            TPM_STORED_GEN sealedData = Seal(keyHandle, dataAuth, 0, null, (uint)secret.Length, secret, true, true);
            byte[] unsealed = sealedData == null ? null : UnSeal(keyHandle, sealedData, dataAuth.AuthData);
            if (unsealed == null || !TpmGeneral.compareByteArrays(unsealed, secret))
                _logger.LogMessage("The storage key did not seal and unseal the secret", Message.Severity.Error);
        }

        /// <summary>A bind key unbinds what was bound to its public key.</summary>
        private void Bind(TPM_KEY_GEN key, uint keyHandle, bool[] isBoundToPcr)
        {
            byte[] secret = new byte[20];
            Rng.NextBytes(secret);
            byte[] unbound;
            UnBind(keyHandle, Bind(key, secret), out unbound);
            if (unbound == null || !TpmGeneral.compareByteArrays(unbound, secret))
                _logger.LogMessage("The key did not unbind the bound secret", Message.Severity.Error);
        }

        /// <summary>A non-migratable key cannot be the subject of a migration blob.</summary>
        private void KeyFlagUsage(TPM_KEY_GEN key, uint keyHandle)
        {
            if ((key.KeyFlags & (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE) == 0 && key.KeyUsage == (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_MIGRATE)
                _logger.LogMessage("A migrate key must be migratable", Message.Severity.Error);
        }
    }
}
