/*
 * Creates TPM keys and records them, either by asking the TPM to wrap a new key or by building the
 * key blob in software. A lazily created shared instance works on the storage configuration's key
 * collections. A migration instance works on the migration configuration's collections, unless the
 * migration address matches the remote one, in which case the admin credentials are copied across
 * and the shared instance is returned. The CreateWrapKey overloads all narrow to one that encrypts
 * the auth values for a session, sends the ordinal with the session held open, and records the
 * returned blob. The CreateAutomation builders generate an RSA pair locally, hash the packed
 * public part, and encrypt a TPM_STORE_ASYMKEY under a parent handle to form EncData. The
 * storage-key helpers and the per-usage dispatchers only fill fixed defaults and pass them on to
 * CreateKey or CreateKey12.
 */
using System;
using System.Collections.Generic;
using Utils;
using TpmOrdinals;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Options;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using TPMConfig;

namespace TpmUtils
{
    public partial class TpmStorage : TpmUtils
    {
        public const int BAD_INDEX = -1;
        public const UInt32 DBIT = 0x10000000;

        /// <summary>
        /// Key collections this instance works on: the default constructor takes them from the
        /// storage configuration, and the migration constructor uses whichever collections it is
        /// handed.
        /// </summary>
        private Dictionary<UInt32, TPMConfig.TpmStorage.KeyHandle> _loadedKeys;
        private List<TPMConfig.TpmStorage.KeyHandle> _keyList;
        private bool _wrongPubKeyKey = false;
        private bool _wrongEncData = false;
        private int _totalLoadedKey;

        private bool _createSession = true;
        private bool _startUp = true;

        /// <summary>
        /// Used by GetInstance; binds the instance to ConfStorage's LoadedKeys and KeyList and
        /// resets the loaded-key counter.
        /// </summary>
        private TpmStorage()
            : base()
        {
            _status = 0;
            _loadedKeys = _tpmConfig.ConfStorage.LoadedKeys;
            _keyList = _tpmConfig.ConfStorage.KeyList;
            _totalLoadedKey = 0;
        }

        /// <summary>
        /// Used by GetMigrationInstance so a second instance can operate on the migration
        /// configuration's key collections instead of the local ones.
        /// </summary>
        private TpmStorage(Dictionary<UInt32, TPMConfig.TpmStorage.KeyHandle> loadedKeys, List<TPMConfig.TpmStorage.KeyHandle> keyList)
            : base()
        {
            _status = 0;
            _loadedKeys = loadedKeys;
            _keyList = keyList;
            _totalLoadedKey = 0;
        }


        /// <summary>
        /// Creates the shared instance on the first call and returns the cached _tpmStorage on
        /// every later call.
        /// </summary>
        public static TpmStorage GetInstance()
        {
            if (_tpmStorage == null)
            {
                _tpmStorage = new TpmStorage();
            }

            return _tpmStorage;
        }

        /// <summary>
        /// Chooses between the local and a separate remote instance by comparing the migration IP
        /// with the general remote IP; a null migration IP counts as a match.
        /// </summary>
        public static TpmStorage GetMigrationInstance()
        {
            //this is done to ensure that the keys used for remote scenarios are always updated
            //with the "real" ones. For example if one sets manually TpmMigration keys they will
            //be overwritten by the real keys
            if (_tpmConfig.ConfMigration.IpAddress == null || _tpmConfig.ConfMigration.IpAddress == _tpmConfig.ConfGeneral.ConfigRemote.IpAddress)
            {
                // In the matching case, the admin owner auth, SRK auth and SRK public key
                // overwrite the migration settings. The migration IP is assigned last, so a null
                // IP becomes the remote IP and later calls still take this branch.
                _tpmConfig.ConfMigration.OwnerAuthData = _tpmConfig.ConfAdmin.OwnerAuthData;
                _tpmConfig.ConfMigration.SrkAuthData = _tpmConfig.ConfAdmin.SrkAuthData;
                _tpmConfig.ConfMigration.SrkPub = _tpmConfig.ConfAdmin.SrkPub;
                _tpmConfig.ConfMigration.IpAddress = _tpmConfig.ConfGeneral.ConfigRemote.IpAddress;
                return TpmStorage.GetInstance();
            }

            // A distinct IP gets its own instance, created once over the migration configuration's
            // LoadedKeys and KeyList. Only _tpmMigration is checked for null, so later calls with
            // yet another IP get the same cached instance.
            if (_tpmMigration == null)
            {
                _tpmMigration = new TpmStorage(_tpmConfig.ConfMigration.LoadedKeys, _tpmConfig.ConfMigration.KeyList);
            }
            return _tpmMigration;
        }

        /// <summary>
        /// Passes every argument unchanged to the flag-taking CreateKey overload with the flag
        /// false. CreateKey12 below makes the same call with true, and that is the only difference
        /// between the two.
        /// </summary>
        public TPM_KEY_GEN CreateKey(UInt32 keyHandle, UInt16 keyUsage, UInt32 keySize, UInt32 algorithmId, UInt16 encScheme, UInt16 sigScheme,
                                                UInt32 keyFlags, Byte authDataUsage, UInt32 numPrimes, UInt32 pcrInfoSize, Byte[] pcrInfo,
                                                UInt32 pubKeyLength, Byte[] pubKey, UInt32 encDataSize, Byte[] encData, params byte[][] authData)
        {
            return CreateKey(keyHandle, keyUsage, keySize, algorithmId, encScheme, sigScheme, keyFlags, authDataUsage, numPrimes, pcrInfoSize, pcrInfo, pubKeyLength, pubKey, encDataSize, encData, false, authData);
        }

        /// <summary>
        /// Builds a TPM_KEY12 wrap-key request whose PCR info binds the key to the selected PCRs,
        /// expected digests and locality. It then hands the request, an empty response and authData
        /// to SendKey, which produces the result.
        /// </summary>
        public TPM_KEY_GEN CreateKeyBoundToPcr(UInt32 parentHandle,
                                                UInt16 keyUsage,
                                                UInt32 keySize,
                                                UInt32 keyFlags,
                                                byte authDataUsage,
                                                uint pcrSelection,
                                                TPM_DIGEST[] digest,
                                                byte localitySelection, params byte[][] authData)
        {

            TPMConfig.TpmStorage.KeyHandle wrapKey = new TPMConfig.TpmStorage.KeyHandle();
            TPM_RSA_KEY_PARMS rsaKeyParms = new TPM_RSA_KEY_PARMS();
            TPM_PCR_COMPOSITE pcrComposite = new TPM_PCR_COMPOSITE();
            TPM_CreateWrapKeyReq createWrapKeyReq = new TPM_CreateWrapKeyReq();
            TPM_CreateWrapKeyResp createWrapKeyResp = new TPM_CreateWrapKeyResp();
            

            createWrapKeyReq.KeyInfo = new TPM_KEY12();

            TPM_RSA_KEY_PARMS rsaKeyParms12 = new TPM_RSA_KEY_PARMS();

            // PcrInfo has to be assigned before PcrInfoSize, because the size is measured with
            // Pack.Size on the PcrInfo object already in place. The pcrSelection bitmask is cast
            // to int to build the TPM_PCR_SELECTION.
            createWrapKeyReq.ParentHandle = parentHandle;

            //setup PCR INFO
            ((TPM_KEY12)(createWrapKeyReq.KeyInfo)).PcrInfo =
                    TpmReporting.GetPcrInfoLong(new TPM_PCR_SELECTION((int)pcrSelection, false), digest, localitySelection);
            

            ((TPM_KEY12)createWrapKeyReq.KeyInfo).PcrInfoSize = Pack.Size(((TPM_KEY12)createWrapKeyReq.KeyInfo).PcrInfo);
            createWrapKeyReq.KeyInfo.KeyUsage = keyUsage;
            createWrapKeyReq.KeyInfo.KeyFlags = keyFlags;
            createWrapKeyReq.KeyInfo.AuthDataUsage = authDataUsage;
            // The algorithm is fixed to RSA whatever the caller wants. SetScheme runs only after
            // usage, flags, auth usage and algorithm are set on the key info it receives.
            createWrapKeyReq.KeyInfo.AlgorithmParms.AlgorithmID = (UInt32)TPM_ALGORITHM.TPM_ALG_RSA;
            SetScheme(createWrapKeyReq.KeyInfo);
            
            // KeyLength has to be set before the parameters are packed. ParmSize and Parms both
            // come from the same rsaKeyParms, so they stay consistent; the other RSA fields keep
            // their constructor defaults.
            rsaKeyParms.KeyLength = keySize;
            createWrapKeyReq.KeyInfo.AlgorithmParms.ParmSize = Pack.Size(rsaKeyParms);
            createWrapKeyReq.KeyInfo.AlgorithmParms.Parms = Pack.ToBuffer(rsaKeyParms);

            return SendKey(createWrapKeyReq, createWrapKeyResp, authData);
        }

        /// <summary>
        /// Same forwarding as CreateKey above, with the flag set to true.
        /// </summary>
        public TPM_KEY_GEN CreateKey12(UInt32 keyHandle, UInt16 keyUsage, UInt32 keySize, UInt32 algorithmId, UInt16 encScheme, UInt16 sigScheme,
                                        UInt32 keyFlags, byte authDataUsage, UInt32 numPrimes, UInt32 pcrInfoSize, Byte[] pcrInfo,
                                        UInt32 pubKeyLength, Byte[] pubKey, UInt32 encDataSize, Byte[] encData, params byte[][] authData)
        {
            return CreateKey(keyHandle, keyUsage, keySize, algorithmId, encScheme, sigScheme, keyFlags, authDataUsage, numPrimes, pcrInfoSize, pcrInfo, pubKeyLength, pubKey, encDataSize, encData, true, authData);
        }

        /// <summary>
        /// The core wrap-key call that the other overloads narrow down to. authHandle must name a
        /// session already opened for parentHandle, because it is used both to encrypt the two auth
        /// values and to authorize the ordinal.
        /// </summary>
        public UInt32 CreateWrapKey(UInt32 parentHandle, TPM_AUTHDATA dataUsageAuth, TPM_AUTHDATA dataMigrationAuth, TPM_KEY_GEN keyInfo, UInt32 authHandle)
        {
            TpmOrdinals.Ordinals.Request.TPM_CreateWrapKeyReq request = new TPM_CreateWrapKeyReq();
            TpmOrdinals.Ordinals.Response.TPM_CreateWrapKeyResp response = new TPM_CreateWrapKeyResp();
            TPMConfig.TpmStorage.KeyHandle key = new TPMConfig.TpmStorage.KeyHandle();

            request.KeyInfo = keyInfo;

            request.ParentHandle = parentHandle;
            // The migration auth is encrypted first, with a one-element true flag array; the usage
            // auth is encrypted second, with an empty array. Both use the same session handle.
            request.DataMigrationAuth = _tpmSession.EncryptAuthData(dataMigrationAuth, authHandle, new bool[] { true });
            request.DataUsageAuth = _tpmSession.EncryptAuthData(dataUsageAuth, authHandle, new bool[] { });
            // The caller's continue-session setting is saved and forced to CONT_SESSION for this
            // send, so the session stays open. It is put back right after the send, so the
            // caller's setting looks unchanged.
            byte contSess = _tpmSession.ContinueSession;
            _tpmSession.ContinueSession = (byte)TpmSessionCont.CONT_SESSION;
            _logger.AddInfoMessage(String.Concat("Create a TPM Key of ", keyInfo.KeyLength, " bits"));
            TpmGeneral.SendTpmOrdinal(request, response, authHandle);
            _tpmSession.ContinueSession = contSess;

            // Nothing is recorded unless the TPM returns TPM_SUCCESS; any other code is returned
            // with keyInfo and the key list untouched.
            if (response.ReturnCode == (UInt32)TPM_RESULT.TPM_SUCCESS)
            {
                // The record keeps the caller's plain auth values, not the encrypted copies that
                // were sent to the TPM.
                key.DataMigrationAuth = dataMigrationAuth.AuthData;
                key.DataUsageAuth = dataUsageAuth.AuthData;
                // Exact type match: a TPM_KEY response goes through the TPM_KEY cast and any other
                // type is cast to TPM_KEY12. Either way the caller's keyInfo object is overwritten
                // with the wrapped key, and that same object is stored in the record.
                if (response.WrappedKey.GetType() == typeof(TPM_KEY))
                {
                    keyInfo.Copy((TPM_KEY_GEN)(TPM_KEY)response.WrappedKey);
                }
                else
                {
                    keyInfo.Copy((TPM_KEY_GEN)(TPM_KEY12)response.WrappedKey);
                }
                key.Key = keyInfo;
                _keyList.Add(key);

                // Every successful key goes into the key list, but only children of the SRK are
                // also passed to AddNewKeyToStore.
                if (parentHandle == (UInt32)TPM_KEY_HANDLES.TPM_KH_SRK)
                {
                    AddNewKeyToStore(key);
                }
            }
            return response.ReturnCode;
        }

        /// <summary>
        /// SRK-parented form: opens an OSAP session on the SRK and uses its handle for both
        /// encryption and authorization.
        /// </summary>
        public UInt32 CreateWrapKey(TPM_AUTHDATA dataUsageAuth, TPM_AUTHDATA dataMigrationAuth, TPM_KEY_GEN keyInfo)
        {
            return CreateWrapKey((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, dataUsageAuth, dataMigrationAuth, keyInfo, _tpmSession.CreateOSAPSrk());
        }

        /// <summary>
        /// Uses freshly constructed TPM_AUTHDATA objects for both auth values and opens an OSAP
        /// session on the given parent before delegating.
        /// </summary>
        public UInt32 CreateWrapKey(UInt32 parentHandle, TPM_KEY_GEN keyInfo)
        {
            TPM_AUTHDATA dataUsageAuth = new TPM_AUTHDATA();
            TPM_AUTHDATA dataMigrationAuth = new TPM_AUTHDATA();
            UInt32 authHandle = _tpmSession.CreateOSAPKeyHandle(parentHandle);

            return CreateWrapKey(parentHandle, dataUsageAuth, dataMigrationAuth, keyInfo, authHandle);
        }

        /// <summary>
        /// Fills the AuthData arrays of two new TPM_AUTHDATA objects with random bytes in place,
        /// then creates the key under the SRK through the overload above.
        /// </summary>
        public UInt32 CreateWrapKey(TPM_KEY_GEN keyInfo)
        {
            TPM_AUTHDATA dataUsageAuth = new TPM_AUTHDATA();
            TPM_AUTHDATA dataMigrationAuth = new TPM_AUTHDATA();
            Rng.NextBytes(dataMigrationAuth.AuthData);
            Rng.NextBytes(dataUsageAuth.AuthData);
            return CreateWrapKey(dataUsageAuth, dataMigrationAuth, keyInfo);
        }

        /// <summary>
        /// Builds a 2048-bit TPM_KEY entirely in software: generates the RSA pair, seals the
        /// private part under keyHandle and records the key with authData as both auth values.
        /// Returns the key, plus the private exponent and the clear TPM_STORE_ASYMKEY through the
        /// out parameters.
        /// </summary>
        public TPM_KEY CreateAutomationKey(UInt32 keyHandle, byte[] authData, out byte[] privateExponent, out TPM_STORE_ASYMKEY asymkey)
        {
            TPM_KEY newKey = new TPM_KEY();
            asymkey = new TPM_STORE_ASYMKEY();
            TPM_STORE_PRIVKEY privKey;
            TPM_STORE_PUBKEY pubKey;
            TPMConfig.TpmStorage.KeyHandle key = new TPMConfig.TpmStorage.KeyHandle();
            privateExponent = TpmCrypto.CreateRSA_ASYKey(2048, out privKey, out pubKey);

            // No other builder here copies _algIdRSA into the algorithm parameters or sets the
            // first version byte to 1.
            newKey.AlgorithmParms.Copy(_algIdRSA);
            newKey.Version[0] = 1;
            newKey.PubKey = pubKey;
            // The public part is the packed key minus its trailing 32-bit encDataSize field and
            // encData bytes. For example, a 314-byte packing with EncDataSize 0 leaves the first
            // 310 bytes, which are SHA-1 hashed into PubDataDigest. It is taken after PubKey is
            // set, so the digest covers the new public key.
            byte[] tempByte = Pack.ToBuffer(newKey);
            byte[] publicPart = new byte[tempByte.Length - TPM_SIZEOF.TPM_U32_SIZE - newKey.EncDataSize];
            Buffer.BlockCopy(tempByte, 0, publicPart, 0, publicPart.Length);


            // The usage and migration auth sealed inside the blob are both the caller's authData,
            // the same values the KeyHandle record stores.
            asymkey.UsageAuth = new TPM_AUTHDATA(authData);
            asymkey.MigrationAuth = new TPM_AUTHDATA(authData);
            asymkey.PubDataDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(publicPart));
            asymkey.PrivKey = privKey;

            // The packed TPM_STORE_ASYMKEY is encrypted under keyHandle and becomes EncData.
            // EncDataSize is then set to the ciphertext length, so a later packing of the key
            // carries the whole blob.
            newKey.EncData = TpmCrypto.EncryptSecret(keyHandle, Pack.ToBuffer(asymkey));
            newKey.EncDataSize = Convert.ToUInt32(newKey.EncData.Length);
            key.Key = newKey;
            key.DataUsageAuth = authData;
            key.DataMigrationAuth = authData;
            KeyList.Add(key);

            return newKey;
        }

        /// <summary>
        /// Fills a caller-supplied KeyHandle instead of a new one. Key size, payload and both auth
        /// values come from the record, the key's PubKey and EncData are overwritten, and the
        /// record is appended to KeyList. Always returns 0.
        /// </summary>
        public UInt32 CreateAutomationKey(UInt32 parentKeyHandle, TPMConfig.TpmStorage.KeyHandle key, out byte[] privateExponent, out TPM_STORE_ASYMKEY asymkey)
        {
            asymkey = new TPM_STORE_ASYMKEY();
            privateExponent = null;
            TPM_STORE_PRIVKEY privKey;
            TPM_STORE_PUBKEY pubKey;
            // The key size comes from the record's existing key, so KeyLength must already be set
            // on key.Key.
            privateExponent = TpmCrypto.CreateRSA_ASYKey(key.Key.KeyLength, out privKey, out pubKey);

            key.Key.PubKey = pubKey;
            byte[] tempByte = Pack.ToBuffer(key.Key);
            // Same public-part slice as above, but EncDataSize is whatever the caller's key
            // already carried. A key that still holds old encData therefore hashes only the prefix
            // before its size field.
            byte[] publicPart = new byte[tempByte.Length - TPM_SIZEOF.TPM_U32_SIZE - key.Key.EncDataSize];
            Buffer.BlockCopy(tempByte, 0, publicPart, 0, publicPart.Length);

            // Payload is narrowed to a byte before sealing.
            asymkey.Payload = (byte)key.Payload;
            asymkey.UsageAuth = new TPM_AUTHDATA(key.DataUsageAuth);
            asymkey.MigrationAuth = new TPM_AUTHDATA(key.DataMigrationAuth);
            asymkey.PubDataDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(publicPart));
            asymkey.PrivKey = privKey;

            key.Key.EncData = TpmCrypto.EncryptSecret(parentKeyHandle, Pack.ToBuffer(asymkey));
            key.Key.EncDataSize = Convert.ToUInt32(key.Key.EncData.Length);

            KeyList.Add(key);
            return 0;
        }

        /// <summary>
        /// TPM_KEY12 counterpart of the first 2048-bit builder with the same auth handling. It
        /// leaves the algorithm parameters and version as the TPM_KEY12 constructor sets them.
        /// </summary>
        public TPM_KEY12 CreateAutomationKey12(UInt32 keyHandle, byte[] authData, out byte[] privateExponent, out TPM_STORE_ASYMKEY asymkey)
        {
            TPM_KEY12 newKey = new TPM_KEY12();
            asymkey = new TPM_STORE_ASYMKEY();
            TPM_STORE_PRIVKEY privKey;
            TPM_STORE_PUBKEY pubKey;
            TPMConfig.TpmStorage.KeyHandle key = new TPMConfig.TpmStorage.KeyHandle();
            privateExponent = TpmCrypto.CreateRSA_ASYKey(2048, out privKey, out pubKey);

            newKey.PubKey = pubKey;
            byte[] tempByte = Pack.ToBuffer(newKey);
            byte[] publicPart = new byte[tempByte.Length - TPM_SIZEOF.TPM_U32_SIZE - newKey.EncDataSize];
            Buffer.BlockCopy(tempByte, 0, publicPart, 0, publicPart.Length);


            asymkey.UsageAuth = new TPM_AUTHDATA(authData);
            asymkey.MigrationAuth = new TPM_AUTHDATA(authData);
            asymkey.PubDataDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(publicPart));
            asymkey.PrivKey = privKey;

            newKey.EncData = TpmCrypto.EncryptSecret(keyHandle, Pack.ToBuffer(asymkey));
            newKey.EncDataSize = Convert.ToUInt32(newKey.EncData.Length);
            key.Key = newKey;
            key.DataUsageAuth = authData;
            key.DataMigrationAuth = authData;
            KeyList.Add(key);

            return newKey;
        }

        /// <summary>
        /// Like the builder above, but the caller's key flags and auth-data usage are set before
        /// the public part is packed, so both are covered by PubDataDigest.
        /// </summary>
        public TPM_KEY12 CreateAutomationKey12(UInt32 keyHandle, byte[] authData, byte keyAuthUsage, uint keyFlag, out byte[] privateExponent, out TPM_STORE_ASYMKEY asymkey)
        {
            TPM_KEY12 newKey = new TPM_KEY12();
            asymkey = new TPM_STORE_ASYMKEY();
            TPM_STORE_PRIVKEY privKey;
            TPM_STORE_PUBKEY pubKey;
            TPMConfig.TpmStorage.KeyHandle key = new TPMConfig.TpmStorage.KeyHandle();
            privateExponent = TpmCrypto.CreateRSA_ASYKey(2048, out privKey, out pubKey);

            newKey.PubKey = pubKey;
            newKey.KeyFlags = keyFlag;
            newKey.AuthDataUsage = keyAuthUsage;
            byte[] tempByte = Pack.ToBuffer(newKey);
            byte[] publicPart = new byte[tempByte.Length - TPM_SIZEOF.TPM_U32_SIZE - newKey.EncDataSize];
            Buffer.BlockCopy(tempByte, 0, publicPart, 0, publicPart.Length);


            asymkey.UsageAuth = new TPM_AUTHDATA(authData);
            asymkey.MigrationAuth = new TPM_AUTHDATA(authData);
            asymkey.PubDataDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(publicPart));
            asymkey.PrivKey = privKey;
            // After the digest, the sealed migration auth is replaced with TPM_CONSTANT.TPM_PROOF
            // whatever keyFlag holds. The KeyHandle record still stores authData as the migration
            // auth.
            asymkey.MigrationAuth.AuthData = TPM_CONSTANT.TPM_PROOF;
            newKey.EncData = TpmCrypto.EncryptSecret(keyHandle, Pack.ToBuffer(asymkey));
            newKey.EncDataSize = Convert.ToUInt32(newKey.EncData.Length);
            key.Key = newKey;
            key.DataUsageAuth = authData;
            key.DataMigrationAuth = authData;
            KeyList.Add(key);

            return newKey;
        }

        /// <summary>
        /// Software bind-key builder: isKey12 picks TPM_KEY12 or TPM_KEY, and the caller chooses
        /// size, encryption scheme, flags and auth usage. Key usage is always TPM_KEY_BIND.
        /// </summary>
        public TPM_KEY_GEN CreateAutomationBindKey(UInt32 keyHandle, byte[] authData, UInt32 keySize, UInt16 encScheme,
                                                    byte keyAuthUsage, uint keyFlag, out byte[] privateExponent, bool isKey12,
                                                    out TPM_STORE_ASYMKEY asymkey)
        {
            TPM_KEY_GEN newKey;
            if (isKey12)
            {
                newKey = new TPM_KEY12();
            }
            else
            {
                newKey = new TPM_KEY();
            }

            asymkey = new TPM_STORE_ASYMKEY();
            TPM_STORE_PRIVKEY privKey;
            TPM_STORE_PUBKEY pubKey;
            TPM_RSA_KEY_PARMS rsaKeyParms = new TPM_RSA_KEY_PARMS();
            TPMConfig.TpmStorage.KeyHandle key = new TPMConfig.TpmStorage.KeyHandle();
            privateExponent = TpmCrypto.CreateRSA_ASYKey(keySize, out privKey, out pubKey);

            // All public fields are filled before the packing below, so the digest covers them.
            // This includes the packed RSA parameters, with KeyLength set to keySize and ParmSize
            // taken from the packed length.
            newKey.PubKey = pubKey;
            newKey.AlgorithmParms.EncScheme = encScheme;
            rsaKeyParms.KeyLength = keySize;
            newKey.KeyUsage = (ushort)TPM_KEY_USAGE.TPM_KEY_BIND;
            newKey.AlgorithmParms.Parms = Pack.ToBuffer(rsaKeyParms);
            newKey.AlgorithmParms.ParmSize = (uint)newKey.AlgorithmParms.Parms.Length;
            newKey.KeyFlags = keyFlag;
            newKey.AuthDataUsage = keyAuthUsage;
            byte[] tempByte = Pack.ToBuffer(newKey);
            byte[] publicPart = new byte[tempByte.Length - TPM_SIZEOF.TPM_U32_SIZE - newKey.EncDataSize];
            Buffer.BlockCopy(tempByte, 0, publicPart, 0, publicPart.Length);
            asymkey.UsageAuth = new TPM_AUTHDATA(authData);
            asymkey.MigrationAuth = new TPM_AUTHDATA(authData);
            asymkey.PubDataDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(publicPart));
            asymkey.PrivKey = privKey;
            // Convert.ToBoolean is true for any nonzero mask result. With the TPM_KEY_MIGRATABLE
            // bit set, the sealed migration auth stays authData; without it, the auth becomes
            // TPM_PROOF, as in the builders that always use it.
            if (!Convert.ToBoolean(keyFlag & (UInt32)TPM_KEY_FLAG.TPM_KEY_MIGRATABLE))
            {
                asymkey.MigrationAuth.AuthData = TPM_CONSTANT.TPM_PROOF;
            }

            // The record stores authData for both auth values even when the sealed migration auth
            // was replaced with TPM_PROOF.
            newKey.EncData = TpmCrypto.EncryptSecret(keyHandle, Pack.ToBuffer(asymkey));

            newKey.EncDataSize = Convert.ToUInt32(newKey.EncData.Length);
            key.Key = newKey;
            key.DataUsageAuth = authData;
            key.DataMigrationAuth = authData;
            KeyList.Add(key);

            return newKey;
        }

        /// <summary>
        /// TPM_KEY form of the flagged 2048-bit builder. Flags and auth usage are part of the
        /// hashed public part, and the sealed migration auth is always TPM_PROOF whatever keyFlag
        /// holds.
        /// </summary>
        public TPM_KEY CreateAutomationKey(UInt32 keyHandle, byte[] authData, byte keyAuthUsage, uint keyFlag, out byte[] privateExponent, out TPM_STORE_ASYMKEY asymkey)
        {
            TPM_KEY newKey = new TPM_KEY();
            asymkey = new TPM_STORE_ASYMKEY();
            TPM_STORE_PRIVKEY privKey;
            TPM_STORE_PUBKEY pubKey;
            TPMConfig.TpmStorage.KeyHandle key = new TPMConfig.TpmStorage.KeyHandle();
            privateExponent = TpmCrypto.CreateRSA_ASYKey(2048, out privKey, out pubKey);

            newKey.PubKey = pubKey;
            newKey.KeyFlags = keyFlag;
            newKey.AuthDataUsage = keyAuthUsage;
            byte[] tempByte = Pack.ToBuffer(newKey);
            byte[] publicPart = new byte[tempByte.Length - TPM_SIZEOF.TPM_U32_SIZE - newKey.EncDataSize];
            Buffer.BlockCopy(tempByte, 0, publicPart, 0, publicPart.Length);


            asymkey.UsageAuth = new TPM_AUTHDATA(authData);
            asymkey.MigrationAuth = new TPM_AUTHDATA(authData);
            asymkey.PubDataDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(publicPart));
            asymkey.PrivKey = privKey;
            asymkey.MigrationAuth.AuthData = TPM_CONSTANT.TPM_PROOF;
            newKey.EncData = TpmCrypto.EncryptSecret(keyHandle, Pack.ToBuffer(asymkey));
            newKey.EncDataSize = Convert.ToUInt32(newKey.EncData.Length);
            key.Key = newKey;
            key.DataUsageAuth = authData;
            key.DataMigrationAuth = authData;
            KeyList.Add(key);

            return newKey;
        }

        /// <summary>
        /// Rebuilds the argument list for CreateKey12 from an existing key's fields, with the
        /// number of primes fixed at 2.
        /// </summary>
        public TPM_KEY12 CreateKey12(UInt32 keyHandle, TPM_KEY_GEN key, params byte[][] authData)
        {
            TPM_RSA_KEY_PARMS rsaKeyParams = new TPM_RSA_KEY_PARMS();
            // The RSA parameters are unpacked only when Parms is present. With null Parms,
            // KeyLength and the exponent fields keep the TPM_RSA_KEY_PARMS constructor values.
            if (key.AlgorithmParms.Parms != null)
            {
                Pack.ToObject(key.AlgorithmParms.Parms, rsaKeyParams);
            }
            // The result is cast to TPM_KEY12, so the underlying call must return that type or the
            // cast throws.
            return (TPM_KEY12)CreateKey12(keyHandle,
                                key.KeyUsage,
                                rsaKeyParams.KeyLength,
                                key.AlgorithmParms.AlgorithmID,
                                key.AlgorithmParms.EncScheme,
                                key.AlgorithmParms.SigScheme,
                                key.KeyFlags,
                                key.AuthDataUsage,
                                2,
                                rsaKeyParams.ExponentSize,
                                rsaKeyParams.Exponent,
                                key.PubKey.KeyLength,
                                key.PubKey.Key,
                                key.EncDataSize,
                                key.EncData,
                                authData);
        }

        /// <summary>
        /// Storage-key defaults: RSA, OAEP SHA-1 MGF1 encryption, no signature scheme, key flags
        /// value 4, auth always required and two primes. No PCR info, public key or encrypted data
        /// is passed, and the caller chooses parent and size.
        /// </summary>
        public TPM_KEY CreateStorageKey(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle,
                                (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE,
                                keySize,
                                (UInt32)TPM_ALGORITHM.TPM_ALG_RSA,   //defauklt algorithm id TPM_ALG_RSA
                                (UInt16)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,   //encrypt scheme TPM_ES_RSAESOAEP_SHA1_MGF1
                                (UInt16)TPM_SIG_SCHEME.TPM_SS_NONE,  //SigScheme unusedless
                                4,
                                (byte)TPM_AUTH_USAGE.TPM_AUTH_ALWAYS,
                                2,
                                0, //pcrInfoSize = 0
                                null, // PcrInfo = null
                                0, //pubkeylength = 0
                                null, // pubKey = null
                                0, //encDataSize = 0
                                null,  // encData = null
                                authData);
        }

        /// <summary>
        /// Same defaults, with the size fixed at 2048 bits.
        /// </summary>
        public TPM_KEY CreateStorageKey(UInt32 keyHandle, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle,
                                (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE,
                                2048,
                                (UInt32)TPM_ALGORITHM.TPM_ALG_RSA,
                                (UInt16)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                (UInt16)TPM_SIG_SCHEME.TPM_SS_NONE,
                                4,
                                (byte)TPM_AUTH_USAGE.TPM_AUTH_ALWAYS,
                                2,
                                0,
                                null,
                                0,
                                null,
                                0,
                                null,
                                authData);
        }

        /// <summary>
        /// Same defaults, with the SRK as parent and the size fixed at 2048 bits.
        /// </summary>
        public TPM_KEY CreateStorageKey(params byte[][] authData)
        {
            return (TPM_KEY)CreateKey((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK,
                                (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE,
                                2048,
                                (UInt32)TPM_ALGORITHM.TPM_ALG_RSA,
                                (UInt16)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                (UInt16)TPM_SIG_SCHEME.TPM_SS_NONE,
                                4,
                                (byte)TPM_AUTH_USAGE.TPM_AUTH_ALWAYS,
                                2,
                                0,
                                null,
                                0,
                                null,
                                0,
                                null,
                                authData);
        }

        /// <summary>
        /// TPM_KEY12 counterpart of the sized storage helper, routed through CreateKey12 with
        /// identical defaults.
        /// </summary>
        public TPM_KEY12 CreateStorageKey12(UInt32 keyHandle, uint keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE,
                                keySize,
                                (UInt32)TPM_ALGORITHM.TPM_ALG_RSA,   //defauklt algorithm id TPM_ALG_RSA
                                (UInt16)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,   //encrypt scheme TPM_ES_RSAESOAEP_SHA1_MGF1
                                (UInt16)TPM_SIG_SCHEME.TPM_SS_NONE,  //SigScheme unusedless
                                4,
                                (byte)TPM_AUTH_USAGE.TPM_AUTH_ALWAYS,
                                2,
                                0, //pcrInfoSize = 0
                                null, // PcrInfo = null
                                0, //pubkeylength = 0
                                null, // pubKey = null
                                0, //encDataSize = 0
                                null,  // encData = null
                                authData);
        }

        /// <summary>
        /// TPM_KEY12 storage key at 2048 bits under the given parent.
        /// </summary>
        public TPM_KEY12 CreateStorageKey12(UInt32 keyHandle, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE,
                                2048,
                                (UInt32)TPM_ALGORITHM.TPM_ALG_RSA,
                                (UInt16)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                (UInt16)TPM_SIG_SCHEME.TPM_SS_NONE,
                                4,
                                (byte)TPM_AUTH_USAGE.TPM_AUTH_ALWAYS,
                                2,
                                0,
                                null,
                                0,
                                null,
                                0,
                                null,
                                authData);
        }

        /// <summary>
        /// TPM_KEY12 storage key at 2048 bits under the SRK.
        /// </summary>
        public TPM_KEY12 CreateStorageKey12(params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK,
                                (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE,
                                2048,
                                (UInt32)TPM_ALGORITHM.TPM_ALG_RSA,
                                (UInt16)TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                (UInt16)TPM_SIG_SCHEME.TPM_SS_NONE,
                                4,
                                (byte)TPM_AUTH_USAGE.TPM_AUTH_ALWAYS,
                                2,
                                0,
                                null,
                                0,
                                null,
                                0,
                                null,
                                authData);
        }

        /// <summary>
        /// Dispatches by key usage to the matching TPM_KEY12 creator, with the SRK as parent. An
        /// unrecognised usage value returns null rather than throwing, so callers must check the
        /// result.
        /// </summary>
        public TPM_KEY12 CreateKey12(UInt16 keyUsage, uint keySize, params byte[][] authData)
        {
            switch (keyUsage)
            {
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_BIND:
                    return CreateBindKey12((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_LEGACY:
                    return CreateLegacyKey12((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_MIGRATE:
                    return CreateMigrateKey12((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_SIGNING:
                    return CreateSigningKey12((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE:
                    return CreateStorageKey12((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                default:
                    return null;
            }
        }

        /// <summary>
        /// TPM_KEY version of the dispatch above. For example, TPM_KEY_STORAGE with 1024 reaches
        /// CreateStorageKey(TPM_KH_SRK, 1024, authData), and any usage outside the five cases
        /// returns null.
        /// </summary>
        public TPM_KEY CreateKey(UInt16 keyUsage, uint keySize, params byte[][] authData)
        {
            switch (keyUsage)
            {
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_BIND:
                    return CreateBindKey((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_LEGACY:
                    return CreateLegacyKey((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_MIGRATE:
                    return CreateMigrateKey((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_SIGNING:
                    return CreateSigningKey((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                case (UInt16)TPM_KEY_USAGE.TPM_KEY_STORAGE:
                    return CreateStorageKey((UInt32)TPM_KEY_HANDLES.TPM_KH_SRK, keySize, authData);
                default:
                    return null;
            }
        }

    }
}
