/*
 * Software cryptography for preparing and checking TPM 1.2 data, plus TPM commands as instance
 * methods that return the TPM return code. Each command fills a request and sends it either
 * directly or through the sending helpers. The helpers choose the tag and session (none, OIAP,
 * OSAP or DSAP) from the key's auth usage, the session mode and the handles given. Out parameters
 * are filled only when the return code is 0. Signatures are checked by packing the signed
 * structure with Pack, hashing it and verifying it against a public key from the configuration or
 * the loaded-key table. Instance methods read _tpmConfig directly, unlike the static helpers,
 * which fall back to TpmConfig.GetInstance.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Utils;
using TpmOrdinals;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;
using RsaKeyParameters = Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters;

namespace TpmUtils
{
    /// <summary>
    /// Cryptographic helpers (hash, HMAC, RSA, MGF1, AES-CTR) and the TPM commands for ticks,
    /// signing, key certification, monotonic counters, random numbers and the SHA-1 engine.
    /// </summary>
    public class TpmCrypto : TpmUtils
    {
        /// <summary>
        /// Big-endian 65537, used wherever a key's exponent is missing or empty.
        /// </summary>
        private static readonly byte[] DEFAULT_EXPONENT = { 0x01, 0x00, 0x01 };
        // DER prefix of a SHA-1 DigestInfo (PKCS#1 v1.5 signatures)
        private static readonly byte[] SHA1_DIGEST_INFO = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };

        /// <summary>
        /// Instances are created only through GetInstance.
        /// </summary>
        private TpmCrypto() { }

        /// <summary>returns the single instance of the crypto commands</summary>
        public static TpmCrypto GetInstance()
        {
            // Created on the first call and kept in the base class field, so later calls return
            // the same object.
            if (TpmUtils._tpmCrypto == null)
            {
                TpmUtils._tpmCrypto = new TpmCrypto();
            }
            return TpmUtils._tpmCrypto;
        }

        #region Static helpers
        private static TPMConfig.TpmConfig Config
        {
            // Prefers the configuration set on the base class and otherwise uses the configuration
            // singleton.
            get { return TpmUtils._tpmConfig ?? TPMConfig.TpmConfig.GetInstance(); }
        }

        private static Dictionary<uint, TPMConfig.TpmStorage.KeyHandle> Keys
        {
            // Loaded keys keyed by their TPM handle.
            get { return TpmStorage.GetInstance().LoadedKeys; }
        }

        private static TpmSession Session
        {
            get { return TpmSession.GetInstance(); }
        }

        private static void Log(string msg, Message.Severity severity)
        {
            Logger.GetInstance().LogMessage(msg, severity);
        }

        /// <summary>Usage secret of a loaded key (SRK: from the config), null if unknown.</summary>
        private static byte[] KeyAuth(uint keyHandle)
        {
            // The SRK secret comes from the admin configuration, not the loaded-key table. Any
            // other handle missing from the table yields null, and callers pass that on as the
            // session secret.
            if (keyHandle == _KH_SRK) return Config.ConfAdmin.SrkAuthData;
            return Keys.ContainsKey(keyHandle) ? Keys[keyHandle].DataUsageAuth : null;
        }

        /// <summary>Public exponent of the key parms; an empty one means 65537.</summary>
        private static byte[] Exponent(TPM_KEY_PARMS parms)
        {
            // Null parms or missing RSA parms also give the default exponent.
            TPM_RSA_KEY_PARMS rsa = parms == null ? null : parms.RsaKeyParms;
            return rsa == null || rsa.Exponent == null || rsa.Exponent.Length == 0 ? DEFAULT_EXPONENT : rsa.Exponent;
        }

        private static RSAParameters RsaParams(byte[] modulus, byte[] exponent)
        {
            RSAParameters p = new RSAParameters();
            p.Modulus = modulus;
            p.Exponent = (exponent == null || exponent.Length == 0) ? DEFAULT_EXPONENT : exponent;
            return p;
        }

        private static RsaKeyParameters BcKey(RSAParameters p)
        {
            // Re-applies the exponent default. The BigInteger sign argument 1 reads both arrays as
            // unsigned big-endian magnitudes, so a modulus with its top bit set stays positive.
            p = RsaParams(p.Modulus, p.Exponent);
            return new RsaKeyParameters(false, new BcBigInteger(1, p.Modulus), new BcBigInteger(1, p.Exponent));
        }

        /// <summary>Left-pads an RSA result to the modulus length.</summary>
        private static byte[] PadTo(byte[] data, uint bits)
        {
            // Rounds bits up to whole bytes, e.g. 2048 bits gives 256 bytes, and a 255-byte result
            // gets one leading zero byte.
            int len = (int)(bits + 7) / 8;
            if (data.Length >= len) return data;
            byte[] r = new byte[len];
            Array.Copy(data, 0, r, len - data.Length, data.Length);
            return r;
        }

        /// <summary>PKCS#1 v1.5 check; the signed payload is the SHA-1 DigestInfo or (DER scheme) the data itself.</summary>
        private static bool Verify(byte[] modulus, byte[] exponent, byte[] digest, byte[] signature)
        {
            try
            {
                Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding rsa = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(new Org.BouncyCastle.Crypto.Engines.RsaEngine());
                // PKCS#1 decoding with the public key recovers the signed payload.
                rsa.Init(false, BcKey(RsaParams(modulus, exponent)));
                byte[] m = rsa.ProcessBlock(signature, 0, signature.Length);
                // Accepts either DigestInfo followed by digest or the bare digest. Bad padding or
                // a wrong signature length throws and yields false.
                return TpmGeneral.IsEqual(m, TpmGeneral.Concatenate(SHA1_DIGEST_INFO, digest)) || TpmGeneral.IsEqual(m, digest);
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Public static crypto
        /// <summary>SHA-1 over the concatenation of all buffers (null buffers are skipped).</summary>
        public static byte[] CreateSHA1(params byte[][] data)
        {
            // TransformBlock with no output buffer only feeds the hash, and the empty final block
            // completes it. Calling with no buffers gives the SHA-1 of empty input.
            using (SHA1 sha = SHA1.Create())
            {
                foreach (byte[] d in data)
                {
                    if (d != null) sha.TransformBlock(d, 0, d.Length, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return sha.Hash;
            }
        }

        public static byte[] CreateHMACSHA1(byte[] key, byte[] data)
        {
            // A null key or null data counts as empty.
            using (HMACSHA1 hmac = new HMACSHA1(key ?? new byte[0]))
            {
                return hmac.ComputeHash(data ?? new byte[0]);
            }
        }

        /// <summary>
        /// Encrypts with the public key of a TPM key: EK and SRK from the config, other handles
        /// from TpmStorage.LoadedKeys. Returns null on failure.
        /// </summary>
        public static byte[] EncryptSecret(uint keyHandle, byte[] data)
        {
            // The EK key comes from the reporting config and the SRK from the admin config; for
            // any other handle pub is null and the loaded-key table is tried.
            TPM_STORE_PUBKEY pub = keyHandle == (uint)TPM_KEY_HANDLES.TPM_KH_EK ? Config.ConfReporting.EKPubKey : keyHandle == _KH_SRK ? Config.ConfAdmin.SrkPub : null;
            try
            {
                // EK and SRK are always RSAESOAEP_SHA1_MGF1 keys
                if (pub != null && pub.Key != null && pub.Key.Length != 0)
                {
                    // The modulus width in bits is its byte length times 8, and the null exponent
                    // becomes 65537.
                    return RSAOAEPEncrypt(data, RsaParams(pub.Key, null), (uint)pub.Key.Length * 8);
                }
                if (Keys.ContainsKey(keyHandle))
                {
                    // A loaded key goes through the overload below, which honours the key's own
                    // scheme and exponent.
                    return EncryptSecret(Keys[keyHandle].Key, data);
                }
                // An unknown handle is logged and yields null.
                Log("EncryptSecret: no public key known for handle " + Common.ValueOutput(keyHandle), Message.Severity.Error);
            }
            catch (Exception e)
            {
                Log("EncryptSecret failed: " + e.Message, Message.Severity.Error);
            }
            return null;
        }

        /// <summary>Encrypts with the key's public part using its encryption scheme (OAEP unless PKCS#1 v1.5). Returns null on failure.</summary>
        public static byte[] EncryptSecret(TPM_KEY_GEN key, byte[] data)
        {
            try
            {
                RSAParameters p = RsaParams(key.PubKey.Key, Exponent(key.AlgorithmParms));
                uint bits = (uint)key.PubKey.Key.Length * 8;
                // Every scheme other than PKCS#1 v1.5 is encrypted with OAEP.
                if (key.AlgorithmParms.EncScheme == TPM_ENC_SCHEME.TPM_ES_RSAESPKCSv15)
                {
                    return RSAPKCSV15Encrypt(data, p, bits);
                }
                return RSAOAEPEncrypt(data, p, bits);
            }
            catch (Exception e)
            {
                Log("EncryptSecret failed: " + e.Message, Message.Severity.Error);
                return null;
            }
        }

        /// <summary>RSAES-OAEP with SHA-1/MGF1 and the label "TCPA" (TPM 1.2).</summary>
        public static byte[] RSAOAEPEncrypt(byte[] data, RSAParameters rsaParameters, uint bits)
        {
            // OAEP uses SHA-1 both for the label hash and inside MGF1, and the ASCII bytes of TCPA
            // are the encoding parameter.
            Org.BouncyCastle.Crypto.Encodings.OaepEncoding oaep = new Org.BouncyCastle.Crypto.Encodings.OaepEncoding(
                new Org.BouncyCastle.Crypto.Engines.RsaEngine(), new Org.BouncyCastle.Crypto.Digests.Sha1Digest(),
                new Org.BouncyCastle.Crypto.Digests.Sha1Digest(), Encoding.ASCII.GetBytes("TCPA"));
            oaep.Init(true, BcKey(rsaParameters));
            // The ciphertext is padded to the full modulus length so it always has the fixed size
            // of the key.
            return PadTo(oaep.ProcessBlock(data, 0, data.Length), bits);
        }

        /// <summary>RSAES-PKCS1-v1_5.</summary>
        public static byte[] RSAPKCSV15Encrypt(byte[] data, RSAParameters rsaParameters, uint bits)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(RsaParams(rsaParameters.Modulus, rsaParameters.Exponent));
                // The false argument selects PKCS#1 v1.5 padding instead of OAEP.
                return PadTo(rsa.Encrypt(data, false), bits);
            }
        }

        /// <summary>
        /// Creates an RSA key (exponent 65537) in software: pubKey gets the modulus, privKey the
        /// prime p (TPM_STORE_PRIVKEY); returns the private exponent.
        /// </summary>
        public static byte[] CreateRSA_ASYKey(uint bits, out TPM_STORE_PRIVKEY privKey, out TPM_STORE_PUBKEY pubKey)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider((int)bits))
            {
                // The key lives only in memory and is not stored in a key container.
                rsa.PersistKeyInCsp = false;
                RSAParameters p = rsa.ExportParameters(true);
                pubKey = new TPM_STORE_PUBKEY();
                pubKey.KeyLength = (uint)p.Modulus.Length;
                pubKey.Key = p.Modulus;
                privKey = new TPM_STORE_PRIVKEY();
                // Only the prime P goes into privKey; the private exponent D is returned instead.
                privKey.KeyLength = (uint)p.P.Length;
                privKey.Key = p.P;
                return p.D;
            }
        }

        /// <summary>Verifies a signature made by a loaded key over digest.</summary>
        public static bool VerifySignature(uint keyHandle, byte[] digest, byte[] signature)
        {
            // A key missing from the loaded-key table or a null signature gives false with an
            // error log.
            if (!Keys.ContainsKey(keyHandle) || signature == null)
            {
                Log("VerifySignature: key " + Common.ValueOutput(keyHandle) + " is not loaded or no signature", Message.Severity.Error);
                return false;
            }
            TPM_KEY_GEN key = Keys[keyHandle].Key;
            return Verify(key.PubKey.Key, Exponent(key.AlgorithmParms), digest, signature);
        }

        /// <summary>MGF1 (PKCS#1) with SHA-1.</summary>
        public static byte[] MGF1(byte[] seed, int length)
        {
            byte[] result = new byte[length];
            // The 4-byte big-endian counter is hashed after the seed, 20 bytes per round. A length
            // of 50 takes counters 0 to 2, and the last round copies 10 bytes; length 0 gives an
            // empty array.
            for (int counter = 0, offset = 0; offset < length; counter++, offset += 20)
            {
                byte[] hash = CreateSHA1(seed, new byte[] { (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter });
                Array.Copy(hash, 0, result, offset, Math.Min(20, length - offset));
            }
            return result;
        }

        public static byte[] XOR(byte[] a, byte[] b)
        {
            // The result is as long as the shorter input.
            byte[] result = new byte[Math.Min(a.Length, b.Length)];
            for (int i = 0; i < result.Length; i++) result[i] = (byte)(a[i] ^ b[i]);
            return result;
        }

        /// <summary>AES-128 CTR as TPM 1.2 uses it: the counter block starts at ctr and its low 32 bits are incremented.</summary>
        public static byte[] AESCTREncrypt(byte[] key, byte[] data, byte[] ctr)
        {
            byte[] counter = new byte[16];
            // A ctr shorter than 16 bytes leaves the remaining counter bytes zero; a longer one
            // uses its first 16.
            Array.Copy(ctr, counter, Math.Min(16, ctr.Length));
            byte[] stream = new byte[16];
            byte[] result = new byte[data.Length];
            using (Aes aes = Aes.Create())
            {
                // ECB without padding encrypts one counter block at a time to make the keystream;
                // the counter mode is built by hand.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    for (int i = 0; i < data.Length; i += 16)
                    {
                        enc.TransformBlock(counter, 0, 16, stream, 0);
                        // The last partial block uses only as many keystream bytes as remain, so
                        // the output is as long as the input.
                        for (int j = 0; j < 16 && i + j < data.Length; j++) result[i + j] = (byte)(data[i + j] ^ stream[j]);
                        // Adds one with carry over bytes 15 to 12 only. For example ...00 00 00 FF
                        // becomes ...00 00 01 00, and FF FF FF FF wraps to zero without touching
                        // byte 11.
                        for (int k = 15; k >= 12 && ++counter[k] == 0; k--) { }
                    }
                }
            }
            return result;
        }

        public static byte[] AESCTRDecrypt(byte[] key, byte[] data, byte[] ctr)
        {
            // Counter mode XORs with the same keystream, so decryption is encryption.
            return AESCTREncrypt(key, data, ctr);
        }
        #endregion

        #region Sending helpers (TpmReporting uses them too)
        /// <summary>Sends with an existing session: OSAP/DSAP use their shared secret, others (OIAP) authData.</summary>
        internal static void SendAuth(TPM_ORD_REQ_AUTH1 req, TPM_ORD_RESP_AUTH1 resp, uint authHandle, byte[] authData)
        {
            // For OSAP and DSAP handles the secret passed on is null; any other handle gets
            // authData as given.
            TpmGeneral.SendTpmOrdinal(req, resp, authHandle, Session.IsOSAPSession(authHandle) || Session.IsDSAPSession(authHandle) ? null : authData);
        }

        /// <summary>A new owner session: OSAP or OIAP as the mode says.</summary>
        internal static uint OwnerSession()
        {
            // Callers hand the new handle to SendAuth, e.g. ReleaseCounterOwner.
            return Session.Osap ? Session.CreateOSAPOwner() : Session.CreateOIAP();
        }

        /// <summary>Sends an ordinal authorised by a key: none for AUTH_NEVER keys, else a new OSAP or OIAP session.</summary>
        internal static void SendKeyOrdinal(TPM_ORD_REQ_AUTH1 req, TPM_ORD_RESP_AUTH1 resp, uint keyHandle)
        {
            // A loaded key with AuthDataUsage 0 needs no session. The tag switches to a plain
            // command, so Pack writes no trailer, since tag 0xC1 means 0 trailers.
            if (Keys.ContainsKey(keyHandle) && Keys[keyHandle].Key.AuthDataUsage == 0)
            {
                req.Tag = TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(req, resp);
            }
            else if (Session.Osap)
            {
                // A new OSAP session on the SRK or on the key itself.
                TpmGeneral.SendTpmOrdinal(req, resp, keyHandle == _KH_SRK ? Session.CreateOSAPSrk() : Session.CreateOSAPKeyHandle(keyHandle));
            }
            else
            {
                // Without OSAP mode the key is used through OIAP with the secret KeyAuth finds,
                // which is null for an unknown handle.
                Session.SendTpmOrdinalUsingOIAP(req, resp, KeyAuth(keyHandle));
            }
        }

        /// <summary>
        /// Two optional sessions (BAD_HANDLE = not used): both give AUTH2, one gives AUTH1 with it
        /// in Trailer1, none sends the command without authorization.
        /// </summary>
        internal static void SendAuth2(TPM_ORD_REQ_AUTH2 req, TPM_ORD_RESP_AUTH2 resp, uint handle1, byte[] auth1, uint handle2, byte[] auth2)
        {
            // BAD_HANDLE marks a session as not used.
            bool use1 = handle1 != TpmSession.BAD_HANDLE, use2 = handle2 != TpmSession.BAD_HANDLE;
            if (use1 && use2)
            {
                TpmSession s = Session;
                // The || stops at the first failure, so Trailer2 is not filled when Trailer1
                // fails. Failure is only logged, and the command is sent anyway.
                if (s.FillSessionTrailer1(req, auth1, handle1, s.ContinueSession) == 1 || s.FillSessionTrailer2(req, auth2, handle2, s.ContinueSession) == 1)
                {
                    Log("Failed to fill the Authorization Session Trailers", Message.Severity.Warning);
                }
                TpmGeneral.SendTpmOrdinal(req, resp);
                // Response trailers are checked only on success; a failed check is logged, and the
                // return code is unchanged.
                if (resp.ReturnCode == 0 && (s.VerifySessionTrailer1(resp, auth1, handle1) == 1 || s.VerifySessionTrailer2(resp, auth2, handle2) == 1))
                {
                    Log("Verification of the Authorization Sessions Failed!!", Message.Severity.Error);
                }
            }
            else if (use1 || use2)
            {
                // With one session, whichever handle is present goes into Trailer1 under an AUTH1
                // tag, so Pack writes and reads one trailer.
                req.Tag = TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND;
                SendAuth(req, resp, use1 ? handle1 : handle2, use1 ? auth1 : auth2);
            }
            else
            {
                // With no session, the plain command tag makes Pack leave out both trailers.
                req.Tag = TPM_TAG.TPM_TAG_RQU_COMMAND;
                TpmGeneral.SendTpmOrdinal(req, resp);
            }
        }
        #endregion

        #region Ticks, sign, certify
        /// <summary>TPM_GetTicks; the ticks are kept in ConfCrypto.CurrentTick.</summary>
        public uint GetTicks(out TPM_CURRENT_TICKS currentTicks)
        {
            TPM_GetTicksReq req = new TPM_GetTicksReq();
            TPM_GetTicksResp resp = new TPM_GetTicksResp();
            TpmGeneral.SendTpmOrdinal(req, resp);
            currentTicks = null;
            if (resp.ReturnCode == 0)
            {
                currentTicks = resp.CurrentTime;
                // The ticks are also stored in the configuration, which must be set on the base
                // class.
                _tpmConfig.ConfCrypto.CurrentTick = resp.CurrentTime;
            }
            return resp.ReturnCode;
        }

        /// <summary>TPM_TickStampBlob; valid tells whether the signature over the TPM_SIGN_INFO ("TSTP") verifies.</summary>
        public uint TickStampBlob(uint keyHandle, TPM_NONCE antiReplay, TPM_DIGEST digestToStamp, out TPM_CURRENT_TICKS currentTicks, out byte[] signature, out bool valid)
        {
            TPM_TickStampBlobReq req = new TPM_TickStampBlobReq();
            TPM_TickStampBlobResp resp = new TPM_TickStampBlobResp();
            req.KeyHandle = keyHandle;
            req.AntiReplay = antiReplay;
            req.DigestToStamp = digestToStamp;
            SendKeyOrdinal(req, resp, keyHandle);

            currentTicks = null;
            signature = null;
            valid = false;
            if (resp.ReturnCode == 0)
            {
                currentTicks = resp.CurrentTicks;
                signature = resp.Sig;
                TPM_SIGN_INFO info = new TPM_SIGN_INFO();
                // The signed structure is TPM_SIGN_INFO with the ASCII TSTP marker, the caller's
                // nonce, and the stamped digest followed by the packed current ticks.
                info.Fixed = Encoding.ASCII.GetBytes("TSTP");
                info.Replay = antiReplay;
                info.Data = TpmGeneral.Concatenate(digestToStamp.Digest, Pack.ToBuffer(resp.CurrentTicks));
                // The length is set before packing so the packed DataLen matches Data.
                info.DataLen = (uint)info.Data.Length;
                // The check hashes the packed structure and then needs the key in the loaded-key
                // table; otherwise valid stays false.
                valid = VerifySignature(keyHandle, CreateSHA1(Pack.ToBuffer(info)), signature);
            }
            return resp.ReturnCode;
        }

        /// <summary>TPM_Sign with a new session for the key.</summary>
        public uint Sign(uint keyHandle, byte[] areaToSign, out byte[] signature)
        {
            TPM_SignReq req = SignReq(keyHandle, areaToSign);
            TPM_SignResp resp = new TPM_SignResp();
            // The session type is chosen by SendKeyOrdinal from the key's auth usage and the
            // session mode.
            SendKeyOrdinal(req, resp, keyHandle);
            signature = resp.ReturnCode == 0 ? resp.Sig : null;
            return resp.ReturnCode;
        }

        /// <summary>TPM_Sign with the given session; valid tells whether the signature verifies.</summary>
        public uint Sign(uint keyHandle, byte[] areaToSign, uint authHandle, out byte[] signature, out bool valid)
        {
            TPM_SignReq req = SignReq(keyHandle, areaToSign);
            TPM_SignResp resp = new TPM_SignResp();
            // An OIAP session gets the key's secret from KeyAuth; for OSAP/DSAP SendAuth passes
            // null.
            SendAuth(req, resp, authHandle, KeyAuth(keyHandle));
            signature = resp.ReturnCode == 0 ? resp.Sig : null;
            // Unlike TickStampBlob, areaToSign itself is the value checked, so it must already be
            // a digest, e.g. a 20-byte SHA-1 value.
            valid = resp.ReturnCode == 0 && VerifySignature(keyHandle, areaToSign, signature);
            return resp.ReturnCode;
        }

        private static TPM_SignReq SignReq(uint keyHandle, byte[] areaToSign)
        {
            // The size field always equals the array's length.
            return new TPM_SignReq { KeyHandle = keyHandle, AreaToSignSize = (uint)areaToSign.Length, AreaToSign = areaToSign };
        }

        /// <summary>Signs a random digest with the key (TPM_Sign) and verifies it with the key's public part.</summary>
        public uint SigningKeyVerification(TPM_KEY_GEN key, uint keyHandle, out bool valid)
        {
            byte[] digest = new byte[20];
            byte[] signature;
            // A fresh random 20-byte value serves as the digest to sign.
            Rng.NextBytes(digest);
            _status = Sign(keyHandle, digest, out signature);
            // The check uses the public part of the key passed in, not the loaded-key table, so
            // key and keyHandle have to describe the same key.
            valid = _status == 0 && Verify(key.PubKey.Key, Exponent(key.AlgorithmParms), digest, signature);
            return _status;
        }

        /// <summary>TPM_CertifyKey: certKeyHandle signs keyHandle's TPM_CERTIFY_INFO (certAuth = Trailer1, keyAuth = Trailer2; BAD_HANDLE = no session).</summary>
        public uint CertifyKey(uint certKeyHandle, uint keyHandle, TPM_NONCE antiReplay, uint certAuthHandle, uint keyAuthHandle,
                               out TPM_CERTIFY_INFO_GEN certifyInfo, out byte[] signature, out bool valid)
        {
            TPM_CertifyKeyReq req = new TPM_CertifyKeyReq();
            TPM_CertifyKeyResp resp = new TPM_CertifyKeyResp();
            req.CertHandle = certKeyHandle;
            req.KeyHandle = keyHandle;
            req.AntiReplay = antiReplay;
            // The certifying key's secret goes with the first handle and the certified key's
            // secret with the second.
            SendAuth2(req, resp, certAuthHandle, KeyAuth(certKeyHandle), keyAuthHandle, KeyAuth(keyHandle));
            return Certified(resp, resp.CertifyInfo, resp.OutData, certKeyHandle, out certifyInfo, out signature, out valid);
        }

        /// <summary>TPM_CertifyKey2 (keyAuth = Trailer1, certAuth = Trailer2; with one session it is certAuth).</summary>
        public uint CertifyKey2(uint keyHandle, uint certKeyHandle, TPM_DIGEST migrationPubDigest, TPM_NONCE antiReplay, uint keyAuthHandle, uint certAuthHandle,
                                out TPM_CERTIFY_INFO2 certifyInfo, out byte[] signature, out bool valid)
        {
            TPM_CertifyKey2Req req = new TPM_CertifyKey2Req();
            TPM_CertifyKey2Resp resp = new TPM_CertifyKey2Resp();
            req.KeyHandle = keyHandle;
            req.CertHandle = certKeyHandle;
            req.MigrationPubDigest = migrationPubDigest;
            req.AntiReplay = antiReplay;
            // The order is reversed from CertifyKey: the certified key's session is first.
            SendAuth2(req, resp, keyAuthHandle, KeyAuth(keyHandle), certAuthHandle, KeyAuth(certKeyHandle));
            return Certified(resp, resp.CertifyInfo, resp.OutData, certKeyHandle, out certifyInfo, out signature, out valid);
        }

        /// <summary>Outputs of a certify command (null on failure); valid: certKeyHandle's signature over the info verifies.</summary>
        private static uint Certified<T>(TPM_ORD_GEN_RESP resp, T info, byte[] outData, uint certKeyHandle, out T certifyInfo, out byte[] signature, out bool valid) where T : class
        {
            bool ok = resp.ReturnCode == 0;
            certifyInfo = ok ? info : null;
            signature = ok ? outData : null;
            // The TPM signs the SHA-1 of the packed info; valid is false whenever the command
            // failed.
            valid = ok && VerifySignature(certKeyHandle, CreateSHA1(Pack.ToBuffer(info)), outData);
            return resp.ReturnCode;
        }
        #endregion

        #region Monotonic counters
        /// <summary>TPM_CreateCounter with a random secret and the label "CTR0", owner-authorised by a new OSAP session.</summary>
        public uint CreateCounter(out uint countID, out TPM_COUNTER_VALUE counterValue)
        {
            byte[] auth = new byte[20];
            // A fresh random 20-byte counter secret.
            Rng.NextBytes(auth);
            return CreateCounter(auth, Encoding.ASCII.GetBytes("CTR0"), out countID, out counterValue);
        }

        /// <summary>TPM_CreateCounter owner-authorised by a new OSAP session.</summary>
        public uint CreateCounter(byte[] authData, byte[] label, out uint countID, out TPM_COUNTER_VALUE counterValue)
        {
            // Every call opens a new OSAP owner session.
            return CreateCounter(authData, label, Session.CreateOSAPOwner(), out countID, out counterValue);
        }

        /// <summary>TPM_CreateCounter with an owner OSAP/DSAP session (the secret goes ADIP-encrypted); the counter is added to ConfCrypto.CounterStore.</summary>
        public uint CreateCounter(byte[] authData, byte[] label, uint ownerAuthHandle, out uint countID, out TPM_COUNTER_VALUE counterValue)
        {
            TPM_CreateCounterReq req = new TPM_CreateCounterReq();
            TPM_CreateCounterResp resp = new TPM_CreateCounterResp();
            // The counter secret travels encrypted under the owner session.
            req.EncAuth = Session.EncryptAuthData(new TPM_AUTHDATA(authData), ownerAuthHandle);
            req.Label = label;
            // For OSAP/DSAP the owner secret becomes null inside SendAuth; OIAP would use it
            // directly.
            SendAuth(req, resp, ownerAuthHandle, _tpmConfig.ConfAdmin.OwnerAuthData);

            countID = TpmSession.BAD_HANDLE;
            counterValue = null;
            if (resp.ReturnCode == 0)
            {
                countID = resp.CountID;
                counterValue = resp.CounterValue;
                // Keeps the counter secret for later IncrementCounter calls; a reused ID
                // overwrites the stored secret.
                _tpmConfig.ConfCrypto.CounterStore[countID] = new TPM_AUTHDATA(authData);
                _logger.LogMessage("Counter #" + Common.ValueOutput(countID) + " created", Message.Severity.Debug);
            }
            return resp.ReturnCode;
        }

        /// <summary>TPM_ReadCounter.</summary>
        public uint ReadCounter(uint countID, out TPM_COUNTER_VALUE count)
        {
            TPM_ReadCounterReq req = new TPM_ReadCounterReq();
            TPM_ReadCounterResp resp = new TPM_ReadCounterResp();
            req.CountID = countID;
            TpmGeneral.SendTpmOrdinal(req, resp);
            count = resp.ReturnCode == 0 ? resp.Count : null;
            return resp.ReturnCode;
        }

        /// <summary>TPM_IncrementCounter with the given session (OIAP uses the counter secret from ConfCrypto.CounterStore).</summary>
        public uint IncrementCounter(uint countID, uint authHandle, out TPM_COUNTER_VALUE count)
        {
            TPM_IncrementCounterReq req = new TPM_IncrementCounterReq();
            TPM_IncrementCounterResp resp = new TPM_IncrementCounterResp();
            req.CountID = countID;
            // For OIAP the counter's stored secret is used, or null if the ID is unknown; for
            // OSAP/DSAP it is null anyway.
            SendAuth(req, resp, authHandle, _tpmConfig.ConfCrypto.CounterStore.ContainsKey(countID) ? _tpmConfig.ConfCrypto.CounterStore[countID].AuthData : null);
            count = resp.ReturnCode == 0 ? resp.Count : null;
            return resp.ReturnCode;
        }

        /// <summary>TPM_ReleaseCounterOwner with a new owner session.</summary>
        public uint ReleaseCounterOwner(uint countID)
        {
            // A null ownerAuth falls back to the configured owner secret.
            return ReleaseCounterOwner(countID, OwnerSession(), null);
        }

        /// <summary>TPM_ReleaseCounterOwner with the given session; an empty ownerAuth means the configured owner secret.</summary>
        public uint ReleaseCounterOwner(uint countID, uint authHandle, byte[] ownerAuth)
        {
            TPM_ReleaseCounterOwnerReq req = new TPM_ReleaseCounterOwnerReq();
            TPM_ReleaseCounterOwnerResp resp = new TPM_ReleaseCounterOwnerResp();
            req.CountID = countID;
            SendAuth(req, resp, authHandle, (ownerAuth == null || ownerAuth.Length == 0) ? _tpmConfig.ConfAdmin.OwnerAuthData : ownerAuth);
            // The stored secret is dropped only when the TPM accepts the release.
            if (resp.ReturnCode == 0) _tpmConfig.ConfCrypto.CounterStore.Remove(countID);
            return resp.ReturnCode;
        }

        /// <summary>Forgets every counter in ConfCrypto.CounterStore.</summary>
        public void ClearInternalCounters()
        {
            _tpmConfig.ConfCrypto.CounterStore.Clear();
        }

        /// <summary>Drops from ConfCrypto.CounterStore the counters the TPM no longer reports.</summary>
        public void UpdateCounterStore(uint[] handles)
        {
            // Stale IDs are collected first so the store is not changed while its Keys are being
            // enumerated. An empty handles array removes every entry.
            List<uint> stale = new List<uint>();
            foreach (uint id in _tpmConfig.ConfCrypto.CounterStore.Keys)
            {
                if (Array.IndexOf(handles, id) < 0) stale.Add(id);
            }
            foreach (uint id in stale) _tpmConfig.ConfCrypto.CounterStore.Remove(id);
        }
        #endregion

        #region Random, SHA-1 engine
        /// <summary>TPM_GetRandom.</summary>
        public uint GetRandom(uint bytesRequested, out byte[] randomBytes)
        {
            TPM_GetRandomReq req = new TPM_GetRandomReq();
            TPM_GetRandomResp resp = new TPM_GetRandomResp();
            req.bytesRequested = bytesRequested;
            TpmGeneral.SendTpmOrdinal(req, resp);
            randomBytes = resp.ReturnCode == 0 ? resp.RandomBytes : null;
            return resp.ReturnCode;
        }

        /// <summary>TPM_StirRandom (dataSize below 256).</summary>
        public uint StirRandom(uint dataSize, byte[] data)
        {
            TPM_StirRandomReq req = new TPM_StirRandomReq();
            TPM_StirRandomResp resp = new TPM_StirRandomResp();
            req.DataSize = dataSize;
            req.InData = data;
            TpmGeneral.SendTpmOrdinal(req, resp);
            return resp.ReturnCode;
        }

        /// <summary>TPM_SHA1Start; maxNumBytes is the largest TPM_SHA1Update chunk.</summary>
        public uint SHA1Start(out uint maxNumBytes)
        {
            TPM_SHA1StartReq req = new TPM_SHA1StartReq();
            TPM_SHA1StartResp resp = new TPM_SHA1StartResp();
            TpmGeneral.SendTpmOrdinal(req, resp);
            // maxNumBytes is copied even when the command fails.
            maxNumBytes = resp.MaxNumBytes;
            return resp.ReturnCode;
        }

        /// <summary>TPM_SHA1Update (the length must be a multiple of 64).</summary>
        public uint SHA1Update(byte[] hashData)
        {
            TPM_SHA1UpdateReq req = new TPM_SHA1UpdateReq();
            TPM_SHA1UpdateResp resp = new TPM_SHA1UpdateResp();
            // The size field follows the data length; TPM_SHA1Update needs a multiple of 64.
            req.NumBytes = (uint)hashData.Length;
            req.HashData = hashData;
            TpmGeneral.SendTpmOrdinal(req, resp);
            return resp.ReturnCode;
        }

        /// <summary>TPM_SHA1Complete.</summary>
        private uint SHA1Complete(byte[] hashData, out TPM_DIGEST hashValue)
        {
            TPM_SHA1CompleteReq req = new TPM_SHA1CompleteReq();
            TPM_SHA1CompleteResp resp = new TPM_SHA1CompleteResp();
            // The final data may be any length, including 0.
            req.HashDataSize = (uint)hashData.Length;
            req.HashData = hashData;
            TpmGeneral.SendTpmOrdinal(req, resp);
            hashValue = resp.ReturnCode == 0 ? resp.HashValue : null;
            return resp.ReturnCode;
        }

        /// <summary>TPM_SHA1CompleteExtend: hash is the SHA-1 result, outDigest the new value of pcrNum.</summary>
        public uint SHA1CompleteExtend(byte[] hashData, uint pcrNum, out TPM_DIGEST hashValue, out TPM_DIGEST outDigest)
        {
            TPM_SHA1CompleteExtendReq req = new TPM_SHA1CompleteExtendReq();
            TPM_SHA1CompleteExtendResp resp = new TPM_SHA1CompleteExtendResp();
            req.PcrNum = pcrNum;
            req.HashDataSize = (uint)hashData.Length;
            req.HashData = hashData;
            TpmGeneral.SendTpmOrdinal(req, resp);
            // Both digests stay null unless the command succeeds.
            hashValue = resp.ReturnCode == 0 ? resp.HashValue : null;
            outDigest = resp.ReturnCode == 0 ? resp.OutDigest : null;
            return resp.ReturnCode;
        }

        /// <summary>
        /// Hashes numBytes random bytes with TPM_SHA1Start/Update/Complete and compares the result
        /// with a software SHA-1.
        /// </summary>
        public bool SimpleTestSHA1(uint numBytes)
        {
            byte[] data = new byte[numBytes];
            Rng.NextBytes(data);
            uint maxNumBytes;
            // A failed start ends the test with false.
            if (SHA1Start(out maxNumBytes) != 0) return false;
            // updates take whole 64-byte blocks, at most maxNumBytes at a time; the rest goes to Complete
            uint chunk = Math.Max(64, maxNumBytes - maxNumBytes % 64);
            uint offset = 0;
            while (numBytes - offset >= 64)
            {
                // Each update takes whole blocks. With numBytes 200 and chunk 64, three updates of
                // 64 bytes are sent, and the last 8 bytes go to Complete.
                uint n = Math.Min(chunk, (numBytes - offset) / 64 * 64);
                byte[] block = new byte[n];
                Array.Copy(data, offset, block, 0, n);
                if (SHA1Update(block) != 0) return false;
                offset += n;
            }
            byte[] rest = new byte[numBytes - offset];
            Array.Copy(data, offset, rest, 0, rest.Length);
            TPM_DIGEST hash;
            if (SHA1Complete(rest, out hash) != 0) return false;
            // The TPM result must match the software SHA-1 of the same random data.
            bool equal = TpmGeneral.IsEqual(hash.Digest, CreateSHA1(data));
            if (!equal) _logger.LogMessage("TPM_SHA1Complete returned a wrong digest", Message.Severity.Error);
            return equal;
        }
        #endregion
    }
}
