/*
 * Builds TPM key structures (TPM_KEY and TPM_KEY12) with fixed usage, scheme and flag settings,
 * and also builds randomized or deliberately inconsistent keys whose fields depend on boolean
 * switches. Each Create* wrapper fills in a fixed set of arguments for the shared CreateKey or
 * CreateKey12 builder and casts the result. The GetPubKey overloads choose an authorization path
 * from the handle, the _loadedKeys/LoadedKeys tables, the Osap property and the session type. The
 * LoadKey* overloads pick or open an OIAP or OSAP session and a parent handle, then pass 1
 * (LoadKey) or 2 (LoadKey2) into InternalLoadKey. State shared with the rest of the class includes
 * _status, the loaded-key tables, the Oiap/Osap properties and the _wrongPubKeyKey/_wrongEncData
 * markers.
 */
using System;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.CRYPTO;
using TPMConfig;
using TpmOrdinals.DataType;
using TpmOrdinals.DataEnum;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Utils;

namespace TpmUtils
{
    public partial class TpmStorage : TpmUtils
    {
        /// <summary>
        /// Creates an identity key, loads it through an OIAP session, and starts an asymmetric auth
        /// change on it with a random new secret. It returns 0 only if all three steps succeed. On
        /// failure it returns the first failing step's status code, and the out values are whatever
        /// was assigned by that point.
        /// </summary>
        public UInt32 CreateAndLoadAuthChangeKey(out UInt32 ephHandle, out TPM_KEY tempKey)
        {
            // The out parameters get sentinel values first, so an early return hands back
            // UInt32.MaxValue and null instead of leaving the caller guessing.
            ephHandle = UInt32.MaxValue;
            tempKey = null;
            TPM_KEY_GEN identityKey;
            // The identity key is 2048 bits, uses the default RSA exponent, carries the label
            // "Alias" and takes the endorsement public key from the reporting configuration. The
            // generated structure is returned through identityKey and the result code goes into
            // _status.
            _status = _tpmReporting.MakeIdentity("Alias", TPM_CONSTANT.RSA_DEFAULT_EXPONENT, 2048, _tpmConfig.ConfReporting.EKPubKey.Key, out identityKey);
            if (_status != 0)
            {
                _logger.LogMessage("Can't create new identity key", Message.Severity.Error);
                return _status;
            }
            // Uses the parameterless OIAP load. That call sets Oiap on this instance and lets
            // InternalLoadKey choose the parent. The returned handle is not a status, so success
            // is checked through Status instead.
            uint key2load = _tpmStorage.LoadKey2UsingOIAP(identityKey);
            if (_tpmStorage.Status != 0)
            {
                _logger.LogMessage("Can't load new identity key", Message.Severity.Error);
                return _tpmStorage.Status;
            }
            // The new authorization value is a nonce-sized buffer filled from the storage object's
            // Rng. Its length is whatever TPM_NONCE allocates for Nonce.
            TPM_NONCE newAuth = new TPM_NONCE();
            _tpmStorage.Rng.NextBytes(newAuth.Nonce);
            TPM_CERTIFY_INFO testDataStruct;
            byte[] sigu;
            bool done;
            // ChangeAuthAsymStart receives a freshly created OIAP session and empty key
            // parameters. Only its status, ephHandle and tempKey reach the caller; testDataStruct,
            // sigu and done are discarded.
            _status = _tpmSession.ChangeAuthAsymStart(key2load, newAuth, new TPM_KEY_PARMS(), _tpmSession.CreateOIAP(), out testDataStruct, out sigu, out ephHandle, out tempKey, out done);
            return _status;
        }

        /// <summary>
        /// Identity keys have no encryption scheme, sign with PKCS#1 v1.5 SHA-1 and are created
        /// VOLATILE rather than MIGRATABLE like the other wrappers here. The cast turns a null
        /// result into null, and another runtime type raises InvalidCastException.
        /// </summary>
        public TPM_KEY CreateIdentityKey(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.VOLATILE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Same settings as CreateIdentityKey, but built through CreateKey12 and cast to TPM_KEY12,
        /// so the TPM_KEY12 layout is used for the same parameters.
        /// </summary>
        public TPM_KEY12 CreateIdentityKey12(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.VOLATILE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Auth-change keys encrypt with OAEP SHA-1 MGF1, have no signature scheme and are
        /// MIGRATABLE with authorization always required. The trailing 0x2 followed by zero sizes
        /// and null buffers matches the keyParamPubData = 2 and empty data slots that
        /// CreateRandomKey passes by name.
        /// </summary>
        public TPM_KEY CreateAuthChangeKey(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle, 
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_AUTHCHANGE,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 counterpart of CreateAuthChangeKey. Every argument matches except the builder
        /// and the cast.
        /// </summary>
        public TPM_KEY12 CreateAuthChangeKey12(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_AUTHCHANGE,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Bind keys get the same encryption, signature, flag and authorization settings as
        /// auth-change keys; only the key usage differs.
        /// </summary>
        public TPM_KEY CreateBindKey(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_BIND,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 counterpart of CreateBindKey with identical parameters.
        /// </summary>
        public TPM_KEY12 CreateBindKey12(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_BIND,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Legacy keys are the only wrappers here that set both an encryption scheme (OAEP SHA-1
        /// MGF1) and a signature scheme (PKCS#1 v1.5 SHA-1). The caller supplies the parent handle.
        /// </summary>
        public TPM_KEY CreateLegacyKey(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Same as the handle-taking overload, but the parent is fixed to the SRK handle.
        /// </summary>
        public TPM_KEY CreateLegacyKey(UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// SRK-parented legacy key whose encryption and signature schemes come from the caller. The
        /// enum values are narrowed to UInt16 without range checks, so any value the enum holds is
        /// forwarded as is.
        /// </summary>
        public TPM_KEY CreateLegacyKey(UInt32 keySize, TPM_KEY_USAGE._TPM_ENC_SCHEME encScheme, TPM_KEY_USAGE._TPM_SIG_SCHEME sigScheme, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)encScheme,
                                         (UInt16)sigScheme,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 counterpart of CreateLegacyKey with an explicit parent handle.
        /// </summary>
        public TPM_KEY12 CreateLegacyKey12(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 legacy key under the SRK with the default schemes.
        /// </summary>
        public TPM_KEY12 CreateLegacyKey12(UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 legacy key under the SRK with caller-chosen schemes, narrowed to UInt16 in the
        /// same way as the TPM_KEY overload.
        /// </summary>
        public TPM_KEY12 CreateLegacyKey12(UInt32 keySize, TPM_KEY_USAGE._TPM_ENC_SCHEME encScheme, TPM_KEY_USAGE._TPM_SIG_SCHEME sigScheme, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_LEGACY,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)encScheme,
                                         (UInt16)sigScheme,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);       
        }

        /// <summary>
        /// Migrate keys use the same scheme, flag and authorization settings as bind keys, with
        /// TPM_KEY_MIGRATE as the usage.
        /// </summary>
        public TPM_KEY CreateMigrateKey(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_MIGRATE,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 counterpart of CreateMigrateKey.
        /// </summary>
        public TPM_KEY12 CreateMigrateKey12(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_MIGRATE,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Signing keys have no encryption scheme and sign with PKCS#1 v1.5 SHA-1. Unlike identity
        /// keys they are MIGRATABLE.
        /// </summary>
        public TPM_KEY CreateSigningKey(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 counterpart of CreateSigningKey with an explicit parent handle and size.
        /// </summary>
        public TPM_KEY12 CreateSigningKey12(UInt32 keyHandle, UInt32 keySize, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12(keyHandle,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Only the authorization data is chosen by the caller: the parent is the SRK and the size
        /// is TPM_EK_MIN_KEY_SIZE. With no arguments, authData is an empty array, not null.
        /// </summary>
        public TPM_KEY12 CreateSigningKey12(params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING,
                                         (uint)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY version of the parameterless signing-key builder: SRK parent and
        /// TPM_EK_MIN_KEY_SIZE.
        /// </summary>
        public TPM_KEY CreateSigningKey(params byte[][] authData)
        {
            return (TPM_KEY)CreateKey((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING,
                                         (uint)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// SRK-parented signing key with a caller-chosen size and signature scheme. The encryption
        /// scheme stays TPM_ES_NONE.
        /// </summary>
        public TPM_KEY CreateSigningKey(UInt32 keySize, TPM_KEY_USAGE._TPM_SIG_SCHEME sigScheme, params byte[][] authData)
        {
            return (TPM_KEY)CreateKey((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)sigScheme,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// TPM_KEY12 counterpart of the size-and-scheme CreateSigningKey overload.
        /// </summary>
        public TPM_KEY12 CreateSigningKey12(UInt32 keySize, TPM_KEY_USAGE._TPM_SIG_SCHEME sigScheme, params byte[][] authData)
        {
            return (TPM_KEY12)CreateKey12((uint)TPM_RESOURCE_TYPE.SRK,
                                         (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING,
                                         keySize,
                                         (uint)TPM_CONSTANT.RSA_DEFAULT_EXPONENT,
                                         (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE,
                                         (UInt16)sigScheme,
                                         (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE,
                                         (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS,
                                         (UInt32)0x2,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         (UInt32)0x0,
                                         null,
                                         authData);
        }

        /// <summary>
        /// Creates a normal storage key under the SRK, then overwrites its usage, flags and
        /// authorization usage with random values. Each switch mutates one more field. The result
        /// is meant to be inconsistent, and _wrongPubKeyKey/_wrongEncData record whether the public
        /// key or the encrypted part was replaced. Returns null if the base key could not be
        /// created.
        /// </summary>
        public TPM_KEY_GEN CreateRandomKey(UInt32 parentHandle, Boolean EncScheme, Boolean SigScheme, Boolean ParmSize, Boolean Parm, Boolean PubKey, Boolean KeyLength, Boolean NumPrimes, Boolean Exponent, Boolean ExponentSize, Boolean EncDataSize, Boolean EncData, params byte[] password)
        {
            // This instance is replaced by the CreateKey12 result below; it only gives the
            // variable a value up front.
            TPM_KEY_GEN returnKey = new TPM_KEY_GEN();
            TPM_KEY_GEN encData = new TPM_KEY_GEN();
            TPM_RSA_KEY_PARMS parameters = new TPM_RSA_KEY_PARMS();
            // A separate System.Random drives the mutations here; the storage object's Rng is not
            // used.
            System.Random randomGenerator = new Random();
            // The markers are cleared first, so after every successful call they describe only
            // this call's mutations.
            _wrongPubKeyKey = false;
            _wrongEncData = false;
            // The base key is a storage key under the SRK with minimum EK size, default exponent,
            // no flags, auth usage 0 and OAEP SHA-1 MGF1 encryption. The parentHandle argument
            // does not take part.
            int keyParentHandle = (int)TPM_RESOURCE_TYPE.SRK;
            int keyUsage = (int)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE;
            int keySize = (int)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE;
            int keyExponent = (int)TPM_CONSTANT.RSA_DEFAULT_EXPONENT;
            int keyFlags = 0;
            int keyAlgoEncScheme = (int)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1;
            int keyAlgoSigScheme = (int)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE;
            int keyAuthDataUsage = 0;
            int keyParamPubData = 2;
            int keyParamPubKeyPubDataSize = 0;
            int keyParamPubKeyPubData = 0;
            int keyParamEncData =0;
            // The single password is wrapped as one authData entry for CreateKey12's params array.
            byte[][] command = new byte[][]{password};
            // Assigning the TPM_KEY12 result to a TPM_KEY_GEN variable lets the mutations below go
            // through the shared TPM_KEY_GEN members.
            returnKey= (TPM_KEY12)CreateKey12((uint)keyParentHandle, (UInt16)keyUsage, (uint)keySize, (uint)keyExponent, (UInt16)keyAlgoEncScheme, (UInt16)keyAlgoSigScheme, (uint)keyFlags, (byte)keyAuthDataUsage, (uint)keyParamPubData, (UInt32)keyParamPubKeyPubDataSize, (byte[])null, (UInt32)keyParamPubKeyPubData, (byte[])null, (UInt32)keyParamEncData, (byte[])null, command);
            // A null base key is logged and returned as null, so no mutation runs on a missing
            // structure.
            if (returnKey == null) 
            {
                _logger.LogMessage("failed to create key", Message.Severity.Error);
                return null;
            }
            // modify public blob if need be

            returnKey.KeyUsage = (UInt16)TpmGeneral.GenerateRandomEnumValue(typeof(TPM_KEY_USAGE._TPM_KEY_USAGE), true);
            // Usage, flags and authorization usage are randomized on every call, not just when a
            // switch is set.
            returnKey.KeyFlags = RandomFlag();
            returnKey.AuthDataUsage = (Byte)TpmGeneral.GenerateRandomEnumValue(typeof(TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE), true);
            // With EncScheme true, any value of the encryption-scheme enum may be set; otherwise
            // SetScheme(returnKey, true) supplies it.
            if (EncScheme)
            {
                returnKey.AlgorithmParms.EncScheme = (UInt16)TpmGeneral.GenerateRandomEnumValue(typeof(TPM_KEY_USAGE._TPM_ENC_SCHEME), true);
            }
            else
            {
                SetScheme(returnKey, true);
            }
            // Same choice for the signature scheme: a random enum value, or SetScheme with false.
            if(SigScheme)
            {
                returnKey.AlgorithmParms.SigScheme = (UInt16)TpmGeneral.GenerateRandomEnumValue(typeof(TPM_KEY_USAGE._TPM_SIG_SCHEME), true);
            }
            else
            {
                SetScheme(returnKey, false);
            }
            // The RSA parameter blob is unpacked only if one of its four fields is to change.
            // Without any of these switches, Parms keeps the bytes CreateKey12 produced.
            if(KeyLength || NumPrimes || Exponent || ExponentSize)
            {
                Pack.ToObject(returnKey.AlgorithmParms.Parms, parameters);
                if (KeyLength)
                {
                    // The new key length is a random member of the key-size enum, which need not
                    // match the key's actual modulus.
                    parameters.KeyLength =(UInt32)TpmGeneral.GenerateRandomEnumValue(typeof(TPM_KEY_SIZE._TPM_KEY_SIZE), true);
                }
                if (NumPrimes)
                {
                    // NumPrimes falls in 0 to Int32.MaxValue - 1, because Random.Next excludes the
                    // upper bound.
                    parameters.NumPrimes= (UInt32)randomGenerator.Next(0, Int32.MaxValue);
                }
                if(Exponent)
                {
                    // The exponent gets a random length of 0 to 255 bytes filled with random data.
                    // ExponentSize is set to that length, so it is consistent until the
                    // ExponentSize switch below changes it.
                    byte[] randomExponent = new byte[randomGenerator.Next(0, 256)];
                    randomGenerator.NextBytes(randomExponent);
                    parameters.Exponent = randomExponent;
                    parameters.ExponentSize = (UInt32)parameters.Exponent.Length;
                }
                // Runs after the Exponent step, so a deliberately wrong size survives a random
                // exponent. Example: for a 10-byte exponent, subtracting 15 wraps in the default
                // unchecked context to 4294967291.
                if(ExponentSize)
                {
                    // Random.Next(0, 2) yields 0 or 1, so increasing or decreasing the size is
                    // equally likely. The change is 1 to 19.
                    if (randomGenerator.Next(0, 2)==0)
                    {
                        parameters.ExponentSize += (UInt32)randomGenerator.Next(1, 20);
                    }
                    else
                    {
                        parameters.ExponentSize -= (UInt32)randomGenerator.Next(1, 20);
                    }
                }
                // The changed parameters are repacked and ParmSize is set to the new buffer
                // length, so at this point the size is correct.
                returnKey.AlgorithmParms.Parms = Pack.ToBuffer(parameters);
                returnKey.AlgorithmParms.ParmSize = (UInt32)returnKey.AlgorithmParms.Parms.Length;
            }
            // ParmSize is skewed after the repack on purpose. If this block came before the
            // repack, the assignment above would overwrite the mismatch.
            if (ParmSize)
            {
                // Same even split and 1..19 offset as for ExponentSize. Subtraction can wrap if
                // ParmSize is smaller than the offset.
                if (randomGenerator.Next(0, 2) == 0)
                {
                    returnKey.AlgorithmParms.ParmSize += (UInt32)randomGenerator.Next(1, 20);
                }
                else
                {
                    returnKey.AlgorithmParms.ParmSize -= (UInt32)randomGenerator.Next(1, 20);
                }
            }

            // A second storage key is created under the SRK with two copies of the password as
            // authData, and its public key is copied in. This gives returnKey a public key that
            // does not belong to its own encrypted data.
            if (PubKey)
            {
                keyParentHandle = (int)TPM_RESOURCE_TYPE.SRK;
                keySize = (int)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE;
                byte[][] password2 = new byte[][] { password, password };
                // encData is used only to supply the PubKey member.
                encData = CreateStorageKey((uint)keyParentHandle, (uint)keySize, password2);
                returnKey.PubKey = encData.PubKey;
                _wrongPubKeyKey = true;
            }
            // A random declared size in 0..Int32.MaxValue - 1 breaks the link to the real EncData
            // length, unless the EncData step below resets it.
            if(EncDataSize)
            {
                returnKey.EncDataSize = (UInt32)randomGenerator.Next(0, Int32.MaxValue);
            }
            // Fills the existing EncData buffer in place, so its length stays the same, and sets
            // EncDataSize back to that length. This undoes any EncDataSize mutation above.
            // Random.NextBytes throws ArgumentNullException if EncData is null.
            if(EncData)
            {
                randomGenerator.NextBytes(returnKey.EncData);
                returnKey.EncDataSize = (UInt32)returnKey.EncData.Length;
                _wrongEncData = true;
            }
            return returnKey;
        }

        /// <summary>
        /// Builds a storage key under parentHandle, then randomizes usage, flags and authorization
        /// usage while avoiding some values: identity and auth-change usage, the LOCAL flag, a
        /// non-migratable child of a migratable parent, and PRIVATE authorization usage. Any parent
        /// other than the SRK must be present in _loadedKeys, because its flags are read from
        /// there.
        /// </summary>
        public TPM_KEY_GEN CreateValidKeyToCreate(UInt32 parentHandle, params byte[][] password)
        {
            TPM_KEY_GEN returnKey = new TPM_KEY_GEN();
            System.Random randomGenerator = new Random();
            TPM_RSA_KEY_PARMS parameters = new TPM_RSA_KEY_PARMS();
            
            // Next(0, 4) returns 0 to 3, and only 3 is greater than 2. So the TPM_KEY builder is
            // chosen one time in four and CreateKey12 three times in four.
            if(randomGenerator.Next(0, 4) > 2)
            {
                // A migratable parent gets a key created with the MIGRATABLE flag; the SRK and
                // non-migratable parents get flags 0. The && stops the _loadedKeys lookup for the
                // SRK.
                if (parentHandle!= (UInt32)TPM_RESOURCE_TYPE.SRK && Convert.ToBoolean(_loadedKeys[parentHandle].Key.KeyFlags & (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE))
                {
                    returnKey = CreateKey(parentHandle, (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE, (UInt32)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE, (UInt32)TPM_CONSTANT.RSA_DEFAULT_EXPONENT, (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1, (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE, (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE, (byte)0x0, (UInt32)0x2, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, password);
                }
                else
                {
                    returnKey = CreateKey(parentHandle, (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE, (UInt32)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE, (UInt32)TPM_CONSTANT.RSA_DEFAULT_EXPONENT, (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1, (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE, (UInt32)0x0, (byte)0x0, (UInt32)0x2, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, password);
                }
            }
            else
            {
                // Same parent-flag rule for the TPM_KEY12 path.
                if (parentHandle!= (UInt32)TPM_RESOURCE_TYPE.SRK && Convert.ToBoolean(_loadedKeys[parentHandle].Key.KeyFlags & (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE))
                {
                    returnKey = CreateKey12(parentHandle, (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE, (UInt32)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE, (UInt32)TPM_CONSTANT.RSA_DEFAULT_EXPONENT, (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1, (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE, (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE, (byte)0x0, (UInt32)0x2, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, password);
                }
                else
                {
                    returnKey = CreateKey12(parentHandle, (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE, (UInt32)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE, (UInt32)TPM_CONSTANT.RSA_DEFAULT_EXPONENT, (UInt16)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1, (UInt16)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE, (UInt32)0x0, (byte)0x0, (UInt32)0x2, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, (UInt32)0x0, (byte[])null, password);
                }
            }   

            // modify public blob if need be
            returnKey.KeyUsage = (UInt16)TpmGeneral.GenerateRandomEnumValue(typeof(TPM_KEY_USAGE._TPM_KEY_USAGE), true);
            // If the random usage is identity or auth-change, it is moved by 2 up or down with
            // equal chance, so the value is never left on one of those two usages.
            if(returnKey.KeyUsage== (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY || returnKey.KeyUsage== (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_AUTHCHANGE)
            {
                if(randomGenerator.Next(0,2)==0)
                {
                    returnKey.KeyUsage +=2;
                }
                else
                {
                    returnKey.KeyUsage -=2;
                }
            }
            // Because LOCAL is subtracted only after its bit has been tested as set, the
            // subtraction works like clearing that one bit and cannot borrow from other bits.
            returnKey.KeyFlags = RandomFlag();
            if(Convert.ToBoolean(returnKey.KeyFlags & (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.LOCAL))
            {
                returnKey.KeyFlags -= (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.LOCAL;
            }
            // For a parent other than the SRK, the migratable parent's flags are read again from
            // _loadedKeys, so the child must also be migratable.
            if (parentHandle!= (UInt32)TPM_RESOURCE_TYPE.SRK)
            {
                // MIGRATABLE is added only when its bit is clear, so the addition works like
                // setting that one bit.
                if (Convert.ToBoolean(_loadedKeys[parentHandle].Key.KeyFlags & (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE) && !Convert.ToBoolean(returnKey.KeyFlags & (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE))
                {
                    returnKey.KeyFlags += (UInt32)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE;
                }
            }
            returnKey.AuthDataUsage = (Byte)TpmGeneral.GenerateRandomEnumValue(typeof(TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE), true);
            // A PRIVATE authorization usage is moved by 1 up or down with equal chance, so that
            // value is never kept.
            if (returnKey.AuthDataUsage == (Byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.PRIVATE)
            {
                if (randomGenerator.Next(0, 2) == 0)
                {
                    returnKey.AuthDataUsage +=1;
                }
                else
                {
                    returnKey.AuthDataUsage -=1;
                }
            }
            // SetScheme is called here with one argument, unlike the two-argument calls in
            // CreateRandomKey, after usage has been fixed.
            SetScheme(returnKey);
            Pack.ToObject(returnKey.AlgorithmParms.Parms, parameters);
            // Both branches set the key length to TPM_EK_MIN_KEY_SIZE, so the RSA parameters
            // always carry the minimum EK size whatever the usage.
            if(returnKey.KeyUsage == (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE || returnKey.KeyUsage== (UInt16)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_MIGRATE)
            {
                parameters.KeyLength=(UInt32)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE;
            }
            else
            {
                parameters.KeyLength=(UInt32)TPM_KEY_SIZE._TPM_KEY_SIZE.TPM_EK_MIN_KEY_SIZE;
            }
            // Repacking and then setting ParmSize from the buffer keeps the size field equal to
            // the parameter blob's length.
            returnKey.AlgorithmParms.Parms = Pack.ToBuffer(parameters);
            returnKey.AlgorithmParms.ParmSize = (UInt32)returnKey.AlgorithmParms.Parms.Length;
            // disable encryption
            returnKey.EncData = null;
            // With EncData null and EncDataSize 0, plus an empty public key, only the public
            // parameters remain in the returned structure.
            returnKey.EncDataSize = 0;
            returnKey.PubKey.KeyLength = 0;
            returnKey.PubKey.Key = null;
            return returnKey;
        }

        /// <summary>
        /// Chooses how to call SendPubKey. The SRK always uses the configured SRK authorization
        /// data. A tracked key whose AuthDataUsage is TPM_AUTH_ALWAYS sends the caller's password
        /// with trailer true. Every other case, including untracked handles, sends trailer false.
        /// </summary>
        public TPM_PUBKEY GetPubKey(UInt32 keyHandle, params byte[][] password)
        {
            // An untracked handle with no password is only logged as informational. The call still
            // goes ahead.
            if (!_loadedKeys.ContainsKey(keyHandle) && password.Length == 0)
            {
                _logger.LogMessage("you Called GetPubKey to load key that is not Loaded(according to _LoadKey array", Message.Severity.Informational);
            }
            if (keyHandle == (UInt32)TPM_RESOURCE_TYPE.SRK)
            {
                // For the SRK the password argument is ignored and ConfAdmin.SrkAuthData is passed
                // instead.
                return SendPubKey(keyHandle, true, _tpmConfig.ConfAdmin.SrkAuthData);
            }
            else if (_loadedKeys.ContainsKey(keyHandle) && _loadedKeys[keyHandle].Key.AuthDataUsage == (byte)TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS)
            {
                return SendPubKey(keyHandle, true, password);
            }
            else
            {
                return SendPubKey(keyHandle, false, password);
            }
        }

        /// <summary>
        /// Passes the trailer flag straight through without consulting the loaded-key table or
        /// supplying any authorization data.
        /// </summary>
        public TPM_PUBKEY GetPubKey(UInt32 keyHandle, bool trailer)
        {
            return SendPubKey(keyHandle, trailer);
        }

        /// <summary>
        /// Get the public key of a loaded key.
        /// </summary>
        /// <param name="keyHandle">The handle of the key for which to retrieve the public key.</param>
        /// <param name="authHandle">A valid authorization session handle.</param>
        /// <param name="authData">The authorization data associated with the key.</param>
        /// <param name="pubKey">If succesfull, this parameter will hold the public key associated with the key with handle keyHandle.</param>
        /// <returns>The return code of the TPM operation.</returns>
        public uint GetPubKey(UInt32 keyHandle, UInt32 authHandle, byte[] authData, out TPM_PUBKEY pubKey)
        {
            // The request is filled in before the loaded check, so the unloaded path below still
            // sends a real request for this handle.
            TPM_GetPubKeyReq req = new TPM_GetPubKeyReq();
            TPM_GetPubKeyResp resp = new TPM_GetPubKeyResp();
            pubKey = null;
            req.KeyHandle = keyHandle;
            // For a handle missing from LoadedKeys, the request is re-tagged RQU_COMMAND and sent
            // without a session. The caller receives the TPM's return code for that request, and
            // pubKey stays null.
            if (!LoadedKeys.ContainsKey(keyHandle))
            {
                _logger.LogMessage("key is not loaded!", Message.Severity.Error); 
                req.Tag = (UInt16)TPM_STRUCTURE_TAG.RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(req, resp);
                return resp.ReturnCode;
            }
            // OSAP and DSAP sessions are sent with just the session handle. Any other session,
            // such as OIAP, also gets the authData bytes.
            if (_tpmSession.IsOSAPSession(authHandle) || _tpmSession.IsDSAPSession(authHandle))
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            }
            else
            {
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle, authData);
            }
            // pubKey is assigned only on TPM_SUCCESS, so on any other return code the caller sees
            // null alongside the code.
            if(resp.ReturnCode == (uint)TPM_RETURN_CODE.TPM_SUCCESS)
            {
                pubKey = resp.PubKey;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// Get the public key of a loaded key.
        /// </summary>
        /// <param name="keyHandle">The handle of the key for which to retrieve the public key.</param>
        /// <param name="authHandle">A valid authorization session handle.</param>
        /// <param name="pubKey">If succesfull, this parameter will hold the public key associated with the key with handle keyHandle.</param>
        /// <returns>The return code of the TPM operation.</returns>
        public uint GetPubKey(UInt32 keyHandle, UInt32 authHandle,out TPM_PUBKEY pubKey)
        {
            // Reads the key's DataUsageAuth from LoadedKeys before the inner overload runs. The
            // handle must therefore already be in LoadedKeys; the inner overload's unloaded path
            // cannot be reached through here.
            return GetPubKey(keyHandle, authHandle, LoadedKeys[keyHandle].DataUsageAuth, out pubKey);
        }

        /// <summary>
        /// Get the public key of a loaded key.
        /// </summary>
        /// <param name="keyHandle">The handle of the key for which to retrieve the public key.</param>
        /// <param name="pubKey">If succesfull, this parameter will hold the public key associated with the key with handle keyHandle.</param>
        /// <param name="adipEncryptionScheme">The adip encryption scheme to be used. Can be OAEP or XOR.</param>
        /// <returns>returns the status of the opertaion</returns>
        public uint GetPubKey(UInt32 keyHandle, out TPM_PUBKEY pubKey, params UInt16[] adipEncryptionScheme)
        {
            // UInt32.MaxValue is only a starting value; both branches below replace it.
            uint authHandle = UInt32.MaxValue;
            // The Osap property selects the session type. Only the OSAP path uses
            // adipEncryptionScheme; under OIAP the argument is ignored.
            if (Osap)
            {
                authHandle = _tpmSession.CreateOSAPKeyHandle(keyHandle,adipEncryptionScheme);
            }
            else
            {
                authHandle = _tpmSession.CreateOIAP();
            }
            // Like the two-handle overload, this requires keyHandle in LoadedKeys for its
            // DataUsageAuth. Its return value is the status of the GetPubKey request; any failure
            // while opening the session is not checked here.
            return GetPubKey(keyHandle, authHandle, LoadedKeys[keyHandle].DataUsageAuth, out pubKey);
        }

        /// <summary>
        /// LoadKey overloads pass 1 and LoadKey2 overloads pass 2 as InternalLoadKey's first
        /// argument. Otherwise each pair forwards the same arguments.
        /// </summary>
        public uint LoadKey(UInt32 parentHandle, TPM_KEY_GEN inKey, UInt32 authHandle, byte[] parentAuthData, out uint inkeyHandle)
        {
            return InternalLoadKey(1, parentHandle, inKey, authHandle, parentAuthData,out inkeyHandle);
        }

        /// <summary>
        /// Explicit-parent, explicit-session LoadKey2 with caller-supplied parent authorization
        /// data.
        /// </summary>
        public uint LoadKey2(UInt32 parentHandle, TPM_KEY_GEN inKey, UInt32 authHandle, byte[] parentAuthData, out uint inkeyHandle)
        {
            return InternalLoadKey(2, parentHandle, inKey, authHandle, parentAuthData, out inkeyHandle);
        }

        /// <summary>
        /// Explicit-parent, explicit-session LoadKey without authorization data; InternalLoadKey's
        /// matching overload supplies whatever it needs.
        /// </summary>
        public uint LoadKey(UInt32 parentHandle, TPM_KEY_GEN inKey, UInt32 authHandle, out uint inkeyHandle)
        {
            return InternalLoadKey(1, parentHandle, inKey, authHandle, out inkeyHandle);
        }

        public uint LoadKey2(UInt32 parentHandle, TPM_KEY_GEN inKey, UInt32 authHandle, out uint inkeyHandle)
        {
            return InternalLoadKey(2, parentHandle, inKey, authHandle, out inkeyHandle);
        }
     	
        /// <summary>
        /// Only the parent is given; session handling is left to the three-argument InternalLoadKey
        /// overload.
        /// </summary>
        public uint LoadKey(UInt32 parentHandle, TPM_KEY_GEN inKey, out uint inkeyHandle)
        {
            return InternalLoadKey(1, parentHandle, inKey, out inkeyHandle);
        }

        public uint LoadKey2(UInt32 parentHandle, TPM_KEY_GEN inKey, out uint inkeyHandle)
        {
            return InternalLoadKey(2, parentHandle, inKey, out inkeyHandle);
        }

        /// <summary>
        /// Parent and session are both left to InternalLoadKey. The Oiap and Osap properties set by
        /// the Using* methods below affect this path.
        /// </summary>
        public uint LoadKey(TPM_KEY_GEN inKey, out uint inkeyHandle)
        {
            return InternalLoadKey(1, inKey, out inkeyHandle);
        }

        public uint LoadKey2(TPM_KEY_GEN inKey, out uint inkeyHandle)
        {
            return InternalLoadKey(2, inKey, out inkeyHandle);
        }

        /// <summary>
        /// Opens a new OIAP session for each call. An empty parentAuthData selects the overload
        /// without authorization data. The return value is the handle InternalLoadKey assigns; its
        /// status code is not passed on.
        /// </summary>
        public uint LoadKey2UsingOIAP(TPM_KEY_GEN inkey, UInt32 parentHandle, params byte[] parentAuthData)
        {
            // InternalLoadKey takes this as an out argument, so the starting value is always
            // overwritten by that call.
            uint returnKeyHandle = UInt32.MaxValue;
            uint Handle = _tpmSession.CreateOIAP();
            if (parentAuthData.Length == 0)
            {
                InternalLoadKey(2, parentHandle, inkey, Handle, out returnKeyHandle);
            }
            else
            {
                InternalLoadKey(2,parentHandle, inkey, Handle, parentAuthData, out returnKeyHandle);
            }
            return returnKeyHandle;
        }

        public uint LoadKey2UsingOIAP(TPM_KEY_GEN inkey)
        {
            uint returnKeyHandle = UInt32.MaxValue;
            // Sets the Oiap property before delegating to the overload that picks its own parent
            // and session. The setting remains on this instance after the call.
            Oiap = true;
            // The status from InternalLoadKey is dropped. Callers such as
            // CreateAndLoadAuthChangeKey detect failure through Status instead.
            InternalLoadKey(2, inkey, out returnKeyHandle);
            return returnKeyHandle;
        }

        /// <summary>
        /// Opens an OSAP session for the parent. Without explicit authorization data the parent's
        /// DataUsageAuth is taken from LoadedKeys, so the parent must be tracked there. If the
        /// session handle comes back as UInt32.MaxValue, a warning is logged and no load is
        /// attempted.
        /// </summary>
        public uint LoadKey2UsingOSAP(TPM_KEY_GEN inkey, UInt32 parentHandle, params byte[] parentAuthData)
        {
            uint Handle = UInt32.MaxValue;
            uint returnKeyHandle = UInt32.MaxValue;
            if (parentAuthData.Length == 0)
            {
                Handle = _tpmSession.CreateOSAPKeyHandle(LoadedKeys[parentHandle].DataUsageAuth,parentHandle);
            }
            else
            {
                Handle = _tpmSession.CreateOSAPKeyHandle(parentAuthData, parentHandle);
            }
            if(Handle == UInt32.MaxValue)
            {
                _logger.LogMessage("return bad handle AuthHandle for the session - 0XCh and the key will not be loaded", Utils.Message.Severity.Warning);
                // Returning UInt32.MaxValue reuses the sentinel, so a caller cannot tell a failed
                // session apart from any other case that yields that handle.
                return UInt32.MaxValue;
            }
            InternalLoadKey(2, parentHandle, inkey, Handle, out returnKeyHandle);
            return returnKeyHandle;
        }

        /// <summary>
        /// Sets Osap on this instance, and the setting remains after the call. Parent and session
        /// choice are then left to InternalLoadKey with the LoadKey2 selector.
        /// </summary>
        public uint LoadKey2UsingOSAP(TPM_KEY_GEN inkey)
        {
            uint returnKeyHandle = UInt32.MaxValue;
            Osap = true;
            InternalLoadKey(2, inkey, out returnKeyHandle);
            return returnKeyHandle;
        }

        /// <summary>
        /// LoadKey1 version of the OSAP loader. With no parentAuthData it uses the one-argument
        /// CreateOSAPKeyHandle, not the LoadedKeys lookup. Unlike LoadKey2UsingOSAP, it does not
        /// check the session handle before loading.
        /// </summary>
        public uint LoadKeyUsingOSAP(TPM_KEY_GEN inkey, UInt32 parentHandle, params byte[] parentAuthData)
        {
            uint Handle = UInt32.MaxValue;
            uint returnKeyHandle = UInt32.MaxValue;
            if (parentAuthData.Length == 0)
            {
                Handle = _tpmSession.CreateOSAPKeyHandle(parentHandle);
            }
            else
            {
                Handle = _tpmSession.CreateOSAPKeyHandle(parentAuthData, parentHandle);
            }
            InternalLoadKey(1, parentHandle, inkey, Handle, out returnKeyHandle);
            return returnKeyHandle;
        }

        /// <summary>
        /// Sets Osap on this instance, and the setting remains after the call, then loads with the
        /// LoadKey selector and an InternalLoadKey-chosen parent.
        /// </summary>
        public uint LoadKeyUsingOSAP(TPM_KEY_GEN inkey)
        {
            uint returnKeyHandle = UInt32.MaxValue;
            Osap = true;
            InternalLoadKey(1, inkey, out returnKeyHandle);
            return returnKeyHandle;
        }

        /// <summary>
        /// LoadKey1 version of the OIAP loader. A new OIAP session is opened on each call, and
        /// authorization data is forwarded only when supplied.
        /// </summary>
        public uint LoadKeyUsingOIAP(TPM_KEY_GEN inkey, UInt32 parentHandle, params byte[] parentAuthData)
        {
            uint returnKeyHandle = UInt32.MaxValue;
            uint Handle = _tpmSession.CreateOIAP();
            if (parentAuthData.Length == 0)
            {
                InternalLoadKey(1, parentHandle, inkey, Handle, out returnKeyHandle);
            }
            else
            {
                InternalLoadKey(1, parentHandle, inkey, Handle, parentAuthData, out returnKeyHandle);
            }
            return returnKeyHandle;
        }

        /// <summary>
        /// Sets Oiap on this instance, and the setting remains after the call, before the
        /// parameterless InternalLoadKey overload picks parent and session.
        /// </summary>
        public uint LoadKeyUsingOIAP(TPM_KEY_GEN inkey)
        {
            uint returnKeyHandle = UInt32.MaxValue;
            Oiap = true;
            InternalLoadKey(1, inkey, out returnKeyHandle);
            return returnKeyHandle;
        }

        /// <summary>
        /// The parent defaults to the SRK when no parent handle is given. With several handles only
        /// the first is used. Only the handle InternalLoadKey assigns is returned.
        /// </summary>
        public uint LoadKey(TPM_KEY_GEN key, UInt32 authHandle, params uint[] parentHandle)
        {
            uint keyHandle = UInt32.MaxValue;
            if (parentHandle.Length == 0)
            {
                InternalLoadKey(1, (UInt32)TPM_RESOURCE_TYPE.SRK, key, authHandle, out keyHandle);
                return keyHandle;
            }
            InternalLoadKey(1, parentHandle[0], key, authHandle, out keyHandle);
            return keyHandle;
        }

        /// <summary>
        /// LoadKey2 version of the SRK-default loader. Any parent handles after the first are
        /// ignored.
        /// </summary>
        public uint LoadKey2(TPM_KEY_GEN key, UInt32 authHandle, params uint[] parentHandle)
        {
            uint keyHandle = UInt32.MaxValue;
            if (parentHandle.Length == 0)
            {
                InternalLoadKey(2, (uint)TPM_RESOURCE_TYPE.SRK, key, authHandle, out keyHandle);
                return keyHandle;
            }
            InternalLoadKey(2, parentHandle[0], key, authHandle, out keyHandle);
            return keyHandle;
        }

        /// <summary>
        /// Like the previous overload, but forwards authData for the parent. Because parentHandle
        /// is a params array that comes last, authData must be passed explicitly.
        /// </summary>
        public uint LoadKey2(TPM_KEY_GEN key, UInt32 authHandle, byte[] authData, params uint[] parentHandle)
        {
            uint keyHandle = UInt32.MaxValue;
            if (parentHandle.Length == 0)
            {
                InternalLoadKey(2, (uint)TPM_RESOURCE_TYPE.SRK, key, authHandle, authData, out keyHandle);
                return keyHandle;
            }
            InternalLoadKey(2, parentHandle[0], key, authHandle, authData, out keyHandle);
            return keyHandle;
        }

        /// <summary>
        /// Forwards to Seal with true for both trailing flags. SealUsingAES differs only by passing
        /// false as the first of the two.
        /// </summary>
        public TPM_STORED_GEN SealUsingXor(UInt32 keyHandle, TPM_AUTHDATA encAuth, UInt32 pcrInfoSize, TPM_PCR_GEN pcrInfo, UInt32 inDataSize, byte[] inData)
        {
            return Seal(keyHandle, encAuth, pcrInfoSize, pcrInfo, inDataSize, inData, true, true);
        }

        /// <summary>
        /// Same forwarding as SealUsingXor, except the first trailing flag is false; the last one
        /// stays true.
        /// </summary>
        public TPM_STORED_GEN SealUsingAES(UInt32 keyHandle, TPM_AUTHDATA encAuth, UInt32 pcrInfoSize, TPM_PCR_GEN pcrInfo, UInt32 inDataSize, byte[] inData)
        {
            return Seal(keyHandle, encAuth, pcrInfoSize, pcrInfo, inDataSize, inData, false, true);
        }        
    }
}
