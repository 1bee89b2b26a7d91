/*
 * Sends TPM 1.2 integrity-reporting ordinals (PCR read, extend and reset, quotes, endorsement key,
 * identities and DAA) through one shared instance and mirrors their effects in configuration.
 * Expected PCR values live in ConfReporting.PcrValues: ReadPCR, AssignRandomValuesToPCRs and
 * PCR_Reset update them only after the TPM reports success, and the static helpers hash them into
 * TPM_PCR_COMPOSITE digests for PCR-bound structures and quote checks. Most commands end in Done,
 * which stores the return code in _status and logs failures. The nested TPMDAA type runs the DAA
 * join and sign protocols one stage at a time against a locally generated issuer.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Utils;
using TpmOrdinals;
using TpmOrdinals.DataType;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataEnum;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;

namespace TpmUtils
{
    /// <summary>
    /// Integrity reporting commands: PCRs, quotes, the endorsement key, identities and DAA.
    /// The PCR values the TPM should hold are tracked in ConfReporting.PcrValues.
    /// </summary>
    public class TpmReporting : TpmUtils
    {
        private TpmReporting() { }

        /// <summary>returns the single instance of the reporting commands</summary>
        public static TpmReporting GetInstance()
        {
            // Created on first call and then kept in the base class's shared field, so every
            // caller gets the same object and the same DAA helper.
            if (TpmUtils._tpmReporting == null)
            {
                TpmUtils._tpmReporting = new TpmReporting();
            }
            return TpmUtils._tpmReporting;
        }

        public TPMDAA DAA { get; } = new TPMDAA();

        #region PCR helpers (static)

        /// <summary>
        /// PCR values right after TPM_Startup (PC client): PCRs 17-22 hold all ones, the others zero.
        /// For ST_STATE the saved values are not known here; ReadAllPCRs fetches them.
        /// </summary>
        public static TPM_DIGEST[] GetPCRValuesInitial(uint pcrCount, TPM_STARTUP_TYPE._TPM_STARTUP_TYPE startupType)
        {
            // One digest per PCR; all start as new TPM_DIGEST objects and only indices 17 to 22
            // are then filled with 0xFF. Example: pcrCount 24 gives PCRs 0-16 and 23 unchanged and
            // 17-22 all ones; with pcrCount below 18 the fill loop never runs.
            TPM_DIGEST[] values = new TPM_DIGEST[pcrCount];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new TPM_DIGEST();
                if (i >= 17 && i <= 22)
                {
                    for (int j = 0; j < values[i].Digest.Length; j++) values[i].Digest[j] = 0xFF;
                }
            }
            return values;
        }

        public static TPM_PCR_SELECTION GetPCRSelection(int pcr)
        {
            // Bit n of the mask selects PCR n, e.g. pcr 10 gives 0x400. C# masks an int shift
            // count to 5 bits, so only 0-31 select distinct PCRs.
            return new TPM_PCR_SELECTION(1 << pcr, true);
        }

        public static TPM_PCR_INFO GetPcrInfo(TPM_PCR_SELECTION selection)
        {
            TPM_PCR_INFO info = new TPM_PCR_INFO();
            info.PcrSelection = selection;
            // Creation and release digests are both the composite of the values tracked now, so
            // data bound this way is tied to the PCRs as they currently stand.
            info.DigestAtRelease = new TPM_DIGEST(CompositeHash(selection, PcrValues));
            info.DigestAtCreation = new TPM_DIGEST(CompositeHash(selection, PcrValues));
            return info;
        }

        public static TPM_PCR_INFO_LONG GetPcrInfoLong(TPM_PCR_SELECTION selection, byte localityAtRelease)
        {
            return GetPcrInfoLong(selection, PcrValues, localityAtRelease);
        }

        /// <param name="pcrValues">PCR values indexed by PCR number, hashed into the digests</param>
        public static TPM_PCR_INFO_LONG GetPcrInfoLong(TPM_PCR_SELECTION selection, TPM_DIGEST[] pcrValues, byte localityAtRelease)
        {
            TPM_PCR_INFO_LONG info = new TPM_PCR_INFO_LONG();
            info.LocalityAtRelease = localityAtRelease;
            info.CreationPCRSelection = selection;
            info.ReleasePCRSelection = selection;
            // Creation and release selections and digests are identical; both hash the supplied
            // array rather than the tracked one.
            info.DigestAtCreation = new TPM_DIGEST(CompositeHash(selection, pcrValues));
            info.DigestAtRelease = new TPM_DIGEST(CompositeHash(selection, pcrValues));
            return info;
        }

        public static TPM_PCR_INFO_SHORT GetPcrInfoShort(TPM_PCR_SELECTION selection, byte localityAtRelease)
        {
            TPM_PCR_INFO_SHORT info = new TPM_PCR_INFO_SHORT();
            info.PcrSelection = selection;
            info.LocalityAtRelease = localityAtRelease;
            info.DigestAtRelease = new TPM_DIGEST(CompositeHash(selection, PcrValues));
            return info;
        }

        /// <summary>TPM_CHOSENID_HASH = SHA1(label || TPM_PUBKEY of the privacy CA)</summary>
        public static TPM_DIGEST CreateChosenIDHash(byte[] label, TPM_PUBKEY caPubKey)
        {
            // The label comes first in the hashed input, followed by the packed public key.
            return new TPM_DIGEST(TpmCrypto.CreateSHA1(label, Pack.ToBuffer(caPubKey)));
        }

        /// <summary>Checks a TPM_Quote signature against the tracked PCR values.</summary>
        public static bool VerifyQuote(TPM_NONCE externalData, TPM_PCR_SELECTION selection, byte[] signature, uint keyHandle)
        {
            TPM_QUOTE_INFO info = new TPM_QUOTE_INFO();
            // The expected quote is rebuilt from the tracked values, so a genuine signature only
            // verifies when PcrValues matches the TPM; ReadAllPCRs can bring them in line first.
            info.DigestValue = new TPM_DIGEST(CompositeHash(selection, PcrValues));
            info.ExternalData = externalData;
            return TpmCrypto.VerifySignature(keyHandle, TpmCrypto.CreateSHA1(Pack.ToBuffer(info)), signature);
        }

        /// <summary>Checks a TPM_Quote2 signature; versionInfo is the packed TPM_CAP_VERSION_INFO (or empty).</summary>
        public static bool VerifyQuote2(TPM_NONCE externalData, TPM_PCR_SELECTION selection, byte[] signature, byte[] versionInfo, uint keyHandle)
        {
            TPM_QUOTE_INFO2 info = new TPM_QUOTE_INFO2();
            info.ExternalData = externalData;
            // Locality bit mask: locality 0 gives 0x01, locality 3 gives 0x08.
            info.InfoShort = GetPcrInfoShort(selection, (byte)(1 << _tpmConfig.ConfReporting.Locality));
            // Packed version info is hashed after the quote info; a null value is treated as
            // empty, so the hash then covers the quote info alone.
            return TpmCrypto.VerifySignature(keyHandle, TpmCrypto.CreateSHA1(Pack.ToBuffer(info), versionInfo ?? new byte[0]), signature);
        }

        /// <summary>
        /// Shared with the configuration, so every instance and every static helper sees and
        /// changes the same array.
        /// </summary>
        private static TPM_DIGEST[] PcrValues
        {
            get { return _tpmConfig.ConfReporting.PcrValues; }
        }

        /// <summary>SHA1 of the TPM_PCR_COMPOSITE of the selected PCRs.</summary>
        private static byte[] CompositeHash(TPM_PCR_SELECTION selection, TPM_DIGEST[] pcrValues)
        {
            List<byte[]> parts = new List<byte[]>();
            // Stops at whichever is shorter: the bits in the selection or the tracked values.
            // Example: a 3-byte selection covers PCRs 0-23, and selected PCRs past the end of
            // pcrValues are skipped.
            for (int i = 0; i < selection.PcrSelect.Length * 8 && i < pcrValues.Length; i++)
            {
                // PCR i is bit i % 8 of byte i / 8, e.g. PCR 10 is bit 2 of byte 1.
                if ((selection.PcrSelect[i / 8] & (1 << (i % 8))) != 0) parts.Add(pcrValues[i].Digest);
            }
            // Each digest counts as 20 bytes, so two selected PCRs give a value size of 40.
            parts.Insert(0, Pack.ToBuffer((uint)(parts.Count * 20)));
            // Inserted at index 0 after the size, so the hashed order is selection, value size,
            // then the digests, the layout of TPM_PCR_COMPOSITE.
            parts.Insert(0, Pack.ToBuffer(selection));
            return TpmCrypto.CreateSHA1(parts.ToArray());
        }

        private static void SetPcr(uint pcr, TPM_DIGEST value)
        {
            // Indices outside the tracked array, or a missing array, are ignored without error.
            if (PcrValues != null && pcr < PcrValues.Length) PcrValues[pcr] = value;
        }

        #endregion

        #region Sending helpers (the session ones are TpmCrypto's)

        private static void SendOwner(TPM_ORD_REQ_AUTH1 req, TPM_ORD_RESP_AUTH1 resp, uint authHandle)
        {
            TpmCrypto.SendAuth(req, resp, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
        }

        private uint Done(string name, uint rc)
        {
            // Set on success as well, so _status always holds the result of the last command that
            // went through Done.
            _status = rc;
            if (rc != 0)
            {
                // Failures are logged at Debug level only; callers must check the returned code
                // themselves.
                _logger.LogMessage(name + " failed - Error: " + Common.ReturnCodeOutput(rc), Message.Severity.Debug);
            }
            return rc;
        }

        #endregion

        #region PCR commands

        /// <summary>Reads every tracked PCR into ConfReporting.PcrValues; returns the last error, or 0.</summary>
        public uint ReadAllPCRs()
        {
            uint rc = 0;
            TPM_DIGEST value;
            for (uint i = 0; PcrValues != null && i < PcrValues.Length; i++)
            {
                // ReadPCR passes its code through Done, so _status already holds this read's
                // error. Reading continues past failures, and the method returns the last failing
                // code.
                if (ReadPCR(i, out value) != 0) rc = _status;
            }
            return rc;
        }

        public uint ReadPCR(uint pcr, out TPM_DIGEST pcrValue)
        {
            TPM_PCRReadReq req = new TPM_PCRReadReq();
            TPM_PCRReadResp resp = new TPM_PCRReadResp();
            req.PcrIndex = pcr;
            TpmGeneral.SendTpmOrdinal(req, resp);
            // The out digest is taken from the response even on failure; only the tracked copy
            // waits for success.
            pcrValue = resp.OutDigest;
            if (resp.ReturnCode == 0) SetPcr(pcr, resp.OutDigest);
            return Done("TPM_PCRRead of PCR #" + pcr, resp.ReturnCode);
        }

        /// <summary>Extends a random digest into every PCR (those the locality may not extend stay as they are); returns the last error, or 0.</summary>
        public uint AssignRandomValuesToPCRs()
        {
            uint rc = 0;
            for (uint i = 0; PcrValues != null && i < PcrValues.Length; i++)
            {
                TPM_ExtendReq req = new TPM_ExtendReq();
                TPM_ExtendResp resp = new TPM_ExtendResp();
                req.PcrNum = i;
                // The extended value is random, but the tracked PCR is replaced with the TPM's own
                // OutDigest, so tracking stays right without computing the extend hash here.
                _rng.NextBytes(req.InDigest.Digest);
                TpmGeneral.SendTpmOrdinal(req, resp);
                if (resp.ReturnCode == 0) SetPcr(i, resp.OutDigest);
                else rc = Done("TPM_Extend of PCR #" + i, resp.ReturnCode);
            }
            return rc;
        }

        public uint Quote(uint keyHandle, TPM_PCR_SELECTION targetPCR, TPM_NONCE externalData, out byte[] sig)
        {
            TPM_QuoteReq req = new TPM_QuoteReq();
            TPM_QuoteResp resp = new TPM_QuoteResp();
            req.KeyHandle = keyHandle;
            req.ExternalData = externalData;
            req.TargetPCR = targetPCR;
            // Sent with the key's authorization through TpmCrypto; the signature is returned as-is
            // and can be checked with VerifyQuote.
            TpmCrypto.SendKeyOrdinal(req, resp, keyHandle);
            sig = resp.Sig;
            return Done("TPM_Quote", resp.ReturnCode);
        }

        public uint Quote2(uint keyHandle, TPM_PCR_SELECTION targetPCR, bool addVersion, TPM_NONCE externalData, out byte[] sig, out TPM_CAP_VERSION_INFO versionInfo)
        {
            TPM_Quote2Req req = new TPM_Quote2Req();
            TPM_Quote2Resp resp = new TPM_Quote2Resp();
            req.KeyHandle = keyHandle;
            req.ExternalData = externalData;
            req.TargetPCR = targetPCR;
            req.AddVersion = addVersion;
            TpmCrypto.SendKeyOrdinal(req, resp, keyHandle);
            sig = resp.Sig;
            // Filled from the response even when the call fails, like sig.
            versionInfo = resp.VersionInfo;
            return Done("TPM_Quote2", resp.ReturnCode);
        }

        /// <summary>Resets the PCRs whose bits are set in pcrSelection (bit n = PCR n) to their startup values.</summary>
        public uint PCR_Reset(int pcrSelection)
        {
            TPM_PCR_ResetReq req = new TPM_PCR_ResetReq();
            TPM_PCR_ResetResp resp = new TPM_PCR_ResetResp();
            // The int mask is turned into the selection structure; bit n of pcrSelection is PCR n.
            req.PcrSelection = new TPM_PCR_SELECTION(pcrSelection, true);
            TpmGeneral.SendTpmOrdinal(req, resp);
            // Tracked values are reset only after the TPM accepts the command. Each selected PCR
            // takes its startup value: with bit 16 set, PCR 16 becomes zeros; with bit 17 set, PCR
            // 17 becomes all 0xFF.
            for (int i = 0; resp.ReturnCode == 0 && i < 32; i++)
            {
                if ((pcrSelection & (1 << i)) != 0) SetPcr((uint)i, GetPCRValuesInitial(32, TPM_STARTUP_TYPE._TPM_STARTUP_TYPE.TPM_ST_CLEAR)[i]);
            }
            return Done("TPM_PCR_Reset", resp.ReturnCode);
        }

        #endregion

        #region Endorsement key

        /// <summary>Keeps the EK public key in ConfReporting.EKPubKey and checks the checksum.</summary>
        private void KeepEK(TPM_PUBKEY ek, TPM_DIGEST checksum, TPM_NONCE antiReplay)
        {
            // The key is stored before the checksum is checked, so a mismatch is logged but the
            // key is still kept and the command still counts as successful.
            _tpmConfig.ConfReporting.EKPubKey = ek.PubKey;
            // The expected checksum is SHA1 of the packed TPM_PUBKEY followed by the request's
            // anti-replay nonce; a null checksum, as passed by the owner reads, skips the check.
            if (checksum != null && !TpmGeneral.IsEqual(checksum.Digest, TpmCrypto.CreateSHA1(Pack.ToBuffer(ek), antiReplay.Nonce)))
            {
                _logger.LogMessage("The checksum of the public EK is wrong", Message.Severity.Error);
            }
        }

        private static TPM_KEY_PARMS EKParms()
        {
            // Parameters sent when the TPM creates an EK: 2048-bit RSA, OAEP SHA1 encryption and
            // no signature scheme.
            return new TPM_KEY_PARMS(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_RSA, TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE, TPM_CONSTANT.RSA_DEFAULT_EXPONENT, 2048);
        }

        public uint ReadPubek()
        {
            TPM_ReadPubekReq req = new TPM_ReadPubekReq();
            TPM_ReadPubekResp resp = new TPM_ReadPubekResp();
            // A fresh nonce for each request, so the returned checksum belongs to this call only.
            _rng.NextBytes(req.AntiReplay.Nonce);
            TpmGeneral.SendTpmOrdinal(req, resp);
            if (resp.ReturnCode == 0) KeepEK(resp.PubEndorsementKey, resp.Checksum, req.AntiReplay);
            return Done("TPM_ReadPubek", resp.ReturnCode);
        }

        public uint OwnerReadPubek(out TPM_PUBKEY pubEndorsementKey)
        {
            // Opens an owner session through TpmCrypto and uses it for this single command.
            return OwnerReadPubek(TpmCrypto.OwnerSession(), out pubEndorsementKey);
        }

        public uint OwnerReadPubek(uint authHandle, out TPM_PUBKEY pubEndorsementKey)
        {
            TPM_OwnerReadPubekReq req = new TPM_OwnerReadPubekReq();
            TPM_OwnerReadPubekResp resp = new TPM_OwnerReadPubekResp();
            SendOwner(req, resp, authHandle);
            pubEndorsementKey = resp.PubEndorsementKey;
            if (resp.ReturnCode == 0) KeepEK(resp.PubEndorsementKey, null, null);
            return Done("TPM_OwnerReadPubek", resp.ReturnCode);
        }

        /// <summary>TPM_OwnerReadInternalPub; the SRK and EK public keys are kept in the config.</summary>
        public uint OwnerReadInternalPub(uint keyHandle, uint authHandle, out TPM_PUBKEY publicPortion)
        {
            TPM_OwnerReadInternalPubReq req = new TPM_OwnerReadInternalPubReq();
            TPM_OwnerReadInternalPubResp resp = new TPM_OwnerReadInternalPubResp();
            req.KeyHandle = keyHandle;
            SendOwner(req, resp, authHandle);
            publicPortion = resp.PublicPortion;
            // Reading the SRK refreshes the copy kept in ConfAdmin, and reading the EK refreshes
            // ConfReporting.EKPubKey; other handles only fill the out parameter.
            if (resp.ReturnCode == 0 && keyHandle == (uint)TPM_KEY_HANDLES.TPM_KH_SRK) _tpmConfig.ConfAdmin.SrkPub = publicPortion.PubKey;
            if (resp.ReturnCode == 0 && keyHandle == (uint)TPM_KEY_HANDLES.TPM_KH_EK) KeepEK(publicPortion, null, null);
            return Done("TPM_OwnerReadInternalPub", resp.ReturnCode);
        }

        public uint OwnerReadInternalSRKPub(out TPM_PUBKEY publicPortion)
        {
            return OwnerReadInternalPub((uint)TPM_KEY_HANDLES.TPM_KH_SRK, TpmCrypto.OwnerSession(), out publicPortion);
        }

        public uint OwnerReadInternalEKPub(out TPM_PUBKEY publicPortion)
        {
            return OwnerReadInternalPub((uint)TPM_KEY_HANDLES.TPM_KH_EK, TpmCrypto.OwnerSession(), out publicPortion);
        }

        public uint DisablePubekRead()
        {
            return DisablePubekRead(TpmCrypto.OwnerSession());
        }

        public uint DisablePubekRead(uint authHandle)
        {
            TPM_DisablePubekReadReq req = new TPM_DisablePubekReadReq();
            TPM_DisablePubekReadResp resp = new TPM_DisablePubekReadResp();
            SendOwner(req, resp, authHandle);
            return Done("TPM_DisablePubekRead", resp.ReturnCode);
        }

        public uint CreateEndorsementKeyPair()
        {
            TPM_CreateEndorsementKeyPairReq req = new TPM_CreateEndorsementKeyPairReq();
            TPM_CreateEndorsementKeyPairResp resp = new TPM_CreateEndorsementKeyPairResp();
            _rng.NextBytes(req.AntiReplay.Nonce);
            req.KeyInfo = EKParms();
            TpmGeneral.SendTpmOrdinal(req, resp);
            if (resp.ReturnCode == 0) KeepEK(resp.PubEndorsementKey, resp.Checksum, req.AntiReplay);
            return Done("TPM_CreateEndorsementKeyPair", resp.ReturnCode);
        }

        /// <summary>Creates a revocable EK whose reset value is SHA1(EK_RESET_NONCE), as RevokeTrust expects.</summary>
        public uint CreateRevocableEK()
        {
            TPM_CreateRevocableEKReq req = new TPM_CreateRevocableEKReq();
            TPM_CreateRevocableEKResp resp = new TPM_CreateRevocableEKResp();
            _rng.NextBytes(req.AntiReplay.Nonce);
            req.KeyInfo = EKParms();
            // With GenerateReset false the reset value is the one supplied here, SHA1 of
            // EK_RESET_NONCE, which RevokeTrust recomputes; both must use the same constant.
            req.GenerateReset = false;
            req.InputEKreset.Nonce = TpmCrypto.CreateSHA1(EK_RESET_NONCE);
            TpmGeneral.SendTpmOrdinal(req, resp);
            if (resp.ReturnCode == 0) KeepEK(resp.PubEndorsementKey, resp.Checksum, req.AntiReplay);
            return Done("TPM_CreateRevocableEK", resp.ReturnCode);
        }

        /// <summary>Removes the revocable EK (and with it the owner); needs physical presence.</summary>
        public uint RevokeTrust()
        {
            TPM_RevokeTrustReq req = new TPM_RevokeTrustReq();
            TPM_RevokeTrustResp resp = new TPM_RevokeTrustResp();
            req.EKReset.Nonce = TpmCrypto.CreateSHA1(EK_RESET_NONCE);
            TpmGeneral.SendTpmOrdinal(req, resp);
            // On success the TPM has lost its EK and owner, so the admin helper's state is forced
            // back to its defaults.
            if (resp.ReturnCode == 0) TpmAdmin.GetInstance().ForceToDefaultState();
            return Done("TPM_RevokeTrust", resp.ReturnCode);
        }

        /// <summary>Removes a non-revocable EK with the vendor ordinal (physical presence asserted by the caller).</summary>
        public uint DeleteEK()
        {
            VEN_DeleteEKReq req = new VEN_DeleteEKReq();
            VEN_DeleteEKResp resp = new VEN_DeleteEKResp();
            TpmGeneral.SendTpmOrdinal(req, resp);
            return Done("Vendor EK deletion", resp.ReturnCode);
        }

        #endregion

        #region Identity

        /// <summary>Identity key of the given size under the SRK, for the privacy CA whose modulus is caPubKey.</summary>
        public uint MakeIdentity(string label, byte[] exponent, uint keyLength, byte[] caPubKey, out TPM_KEY_GEN idKey)
        {
            // Defaults: two primes, identityAuth taken from SHA1 of the label, no PCR binding,
            // authorization always required, no key flags, and a TPM_KEY12 structure.
            return MakeIdentity(label, exponent, keyLength, caPubKey, 2, null, null,
                TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE.TPM_AUTH_ALWAYS, 0, true, out idKey);
        }

        /// <summary>Identity key from a template; the label is labelSize random bytes.</summary>
        public uint MakeIdentity(uint keyLength, byte[] caPubKey, TPM_KEY12 template, out TPM_KEY_GEN idKey, out byte[] identityBinding, int labelSize)
        {
            // Random label of labelSize bytes; its SHA1 becomes the identity's usage auth and also
            // feeds the chosen-ID hash.
            byte[] label = new byte[labelSize];
            _rng.NextBytes(label);
            // Changes the caller's template in place: an empty exponent (ExponentSize 0) and two
            // primes.
            SetIdentityParms(template, keyLength, new byte[0], 2);
            return MakeIdentity(new TPM_AUTHDATA(TpmCrypto.CreateSHA1(label)), CreateChosenIDHash(label, CAPubKey(caPubKey)),
                template, SrkSession(), _tpmSession.CreateOSAPOwner(), out idKey, out identityBinding);
        }

        /// <summary>Identity key built from its parts; identityAuth null = SHA1 of the label; isKey12 picks TPM_KEY12 over TPM_KEY.</summary>
        public uint MakeIdentity(string label, byte[] exponent, uint keyLength, byte[] caPubKey, int numPrimes, TPM_AUTHDATA identityAuth,
            TPM_PCR_GEN pcrInfo, TPM_AUTH_DATA_USAGE._TPM_AUTH_DATA_USAGE authDataUsage, uint keyFlags, bool isKey12, out TPM_KEY_GEN idKey)
        {
            // ASCII encoding turns each character outside ASCII into '?', so labels that differ
            // only in such characters hash the same.
            byte[] labelBytes = Encoding.ASCII.GetBytes(label);
            // Both structure types end up with identity usage, since KeyUsage is also set directly
            // after construction.
            TPM_KEY_GEN key = isKey12 ? (TPM_KEY_GEN)new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY) : new TPM_KEY();
            key.KeyUsage = (ushort)TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_IDENTITY;
            key.KeyFlags = keyFlags;
            key.AuthDataUsage = (byte)authDataUsage;
            key.PcrInfo = pcrInfo;
            // An empty exponent gives ExponentSize 0.
            SetIdentityParms(key, keyLength, exponent, (uint)numPrimes);
            byte[] binding;
            return MakeIdentity(identityAuth ?? new TPM_AUTHDATA(TpmCrypto.CreateSHA1(labelBytes)), CreateChosenIDHash(labelBytes, CAPubKey(caPubKey)),
                key, SrkSession(), _tpmSession.CreateOSAPOwner(), out idKey, out binding);
        }

        /// <summary>
        /// TPM_MakeIdentity: srkAuthHandle authorizes the SRK, ownerAuthHandle (OSAP or DSAP) the owner and
        /// encrypts identityAuth. The new key is added to the key store so that it can be loaded.
        /// </summary>
        public uint MakeIdentity(TPM_AUTHDATA identityAuth, TPM_DIGEST labelPrivCADigest, TPM_KEY_GEN idKeyParams, uint srkAuthHandle, uint ownerAuthHandle,
            out TPM_KEY_GEN idKey, out byte[] identityBinding)
        {
            TPM_MakeIdentityReq req = new TPM_MakeIdentityReq();
            TPM_MakeIdentityResp resp = new TPM_MakeIdentityResp();
            // identityAuth is encrypted with the owner session's shared secret; if no encrypted
            // value comes back, a new TPM_AUTHDATA is sent instead.
            req.IdentityAuth = _tpmSession.EncryptAuthData(identityAuth, ownerAuthHandle) ?? new TPM_AUTHDATA();
            req.LabelPrivCADigest = labelPrivCADigest;
            req.IdKeyParams = idKeyParams;
            // Two authorizations in a fixed order: the SRK session first with the SRK auth, then
            // the owner session with the owner auth.
            TpmCrypto.SendAuth2(req, resp, srkAuthHandle, _tpmConfig.ConfAdmin.SrkAuthData, ownerAuthHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
            // Both outputs stay null unless the TPM succeeds.
            idKey = null;
            identityBinding = null;
            if (resp.ReturnCode == 0)
            {
                idKey = resp.IdKey;
                identityBinding = resp.IdentityBinding;
                // The new key is registered with identityAuth as its usage secret, so
                // ActivateIdentity can later find that auth once the key is loaded.
                TpmStorage.GetInstance().KeyList.Add(new TPMConfig.TpmStorage.KeyHandle(idKey, identityAuth.AuthData, new byte[20]));
            }
            return Done("TPM_MakeIdentity", resp.ReturnCode);
        }

        private uint SrkSession()
        {
            // The Osap flag chooses an OSAP session on the SRK; otherwise a plain OIAP session is
            // used.
            return Osap ? _tpmSession.CreateOSAPSrk() : _tpmSession.CreateOIAP();
        }

        /// <summary>Privacy CA public key (RSA 2048 OAEP) around its modulus.</summary>
        private static TPM_PUBKEY CAPubKey(byte[] modulus)
        {
            TPM_STORE_PUBKEY pub = new TPM_STORE_PUBKEY();
            pub.Key = modulus;
            pub.KeyLength = (uint)modulus.Length;
            // Key size in bits follows the modulus, e.g. a 256-byte modulus gives 2048; the
            // exponent is always the default RSA one.
            return new TPM_PUBKEY(new TPM_KEY_PARMS(TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_RSA, TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_RSAESOAEP_SHA1_MGF1,
                TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_NONE, TPM_CONSTANT.RSA_DEFAULT_EXPONENT, modulus.Length * 8), pub);
        }

        /// <summary>RSA parameters of an identity key: no encryption, PKCS#1 v1.5 SHA1 signatures.</summary>
        private static void SetIdentityParms(TPM_KEY_GEN key, uint keyLength, byte[] exponent, uint numPrimes)
        {
            TPM_RSA_KEY_PARMS rsa = new TPM_RSA_KEY_PARMS();
            rsa.KeyLength = keyLength;
            rsa.NumPrimes = numPrimes;
            rsa.ExponentSize = (uint)exponent.Length;
            rsa.Exponent = exponent;
            key.AlgorithmParms.AlgorithmID = (uint)TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_RSA;
            key.AlgorithmParms.EncScheme = (ushort)TPM_KEY_USAGE._TPM_ENC_SCHEME.TPM_ES_NONE;
            // Identity keys only sign, so the encryption scheme is none and signatures use PKCS#1
            // v1.5 with SHA1.
            key.AlgorithmParms.SigScheme = (ushort)TPM_KEY_USAGE._TPM_SIG_SCHEME.TPM_SS_RSASSAPKCS1v15_SHA1;
            key.AlgorithmParms.RsaKeyParms = rsa;
        }

        public uint ActivateIdentity(uint idKeyHandle, byte[] sessionKeyData, TPM_ALGORITHM_ID._TPM_ALGORITHM_ID algId,
            TPM_KEY_USAGE._TPM_ENC_SCHEME encScheme, out TPM_SYMMETRIC_KEY symmetricKey)
        {
            return ActivateIdentity(idKeyHandle, sessionKeyData, algId, encScheme, null, out symmetricKey);
        }

        /// <summary>
        /// Encrypts the session key for the EK, as a privacy CA would (TPM_ASYM_CA_CONTENTS, or a TPM_EK_BLOB
        /// bound to pcrInfo when given), and has the TPM recover it with TPM_ActivateIdentity.
        /// </summary>
        public uint ActivateIdentity(uint idKeyHandle, byte[] sessionKeyData, TPM_ALGORITHM_ID._TPM_ALGORITHM_ID algId,
            TPM_KEY_USAGE._TPM_ENC_SCHEME encScheme, TPM_PCR_INFO_SHORT pcrInfo, out TPM_SYMMETRIC_KEY symmetricKey)
        {
            TPM_ActivateIdentityReq req = new TPM_ActivateIdentityReq();
            TPM_ActivateIdentityResp resp = new TPM_ActivateIdentityResp();
            // The identity key must already be loaded through TpmStorage, since its public key and
            // usage auth are taken from that entry.
            TPMConfig.TpmStorage.KeyHandle kh = TpmStorage.GetInstance().LoadedKeys[idKeyHandle];
            TPM_SYMMETRIC_KEY sessionKey = new TPM_SYMMETRIC_KEY();
            sessionKey.AlgId = (uint)algId;
            sessionKey.EncScheme = (ushort)encScheme;
            sessionKey.Size = (ushort)sessionKeyData.Length;
            sessionKey.Data = sessionKeyData;
            // SHA1 of the identity key's packed TPM_PUBKEY; the TPM compares this with the loaded
            // key before releasing the session key.
            TPM_DIGEST idDigest = new TPM_DIGEST(TpmCrypto.CreateSHA1(Pack.ToBuffer(new TPM_PUBKEY(kh.Key.AlgorithmParms, kh.Key.PubKey))));
            byte[] plain;
            // Without PCR info the plain TPM_ASYM_CA_CONTENTS is encrypted; with it the contents
            // go into a TPM_EK_BLOB_ACTIVATE wrapped in a TPM_EK_BLOB whose BlobSize is the packed
            // inner length.
            if (pcrInfo == null)
            {
                TPM_ASYM_CA_CONTENTS contents = new TPM_ASYM_CA_CONTENTS();
                contents.SessionKey = sessionKey;
                contents.IdDigest = idDigest;
                plain = Pack.ToBuffer(contents);
            }
            else
            {
                TPM_EK_BLOB_ACTIVATE activate = new TPM_EK_BLOB_ACTIVATE();
                activate.SessionKey = sessionKey;
                activate.IdDigest = idDigest;
                activate.PcrInfo = pcrInfo;
                TPM_EK_BLOB ekBlob = new TPM_EK_BLOB();
                ekBlob.Blob = Pack.ToBuffer(activate);
                ekBlob.BlobSize = (uint)ekBlob.Blob.Length;
                plain = Pack.ToBuffer(ekBlob);
            }
            req.IdKeyHandle = idKeyHandle;
            // Encrypted to the EK so only this TPM can open it; if encryption yields nothing an
            // empty blob is sent.
            req.Blob = TpmCrypto.EncryptSecret((uint)TPM_KEY_HANDLES.TPM_KH_EK, plain) ?? new byte[0];
            req.BlobSize = (uint)req.Blob.Length;

            // The identity key is authorized through a new OIAP session with its stored usage
            // auth, the owner through the owner session.
            TpmCrypto.SendAuth2(req, resp, _tpmSession.CreateOIAP(), kh.DataUsageAuth, TpmCrypto.OwnerSession(), _tpmConfig.ConfAdmin.OwnerAuthData);
            symmetricKey = null;
            if (resp.ReturnCode == 0)
            {
                symmetricKey = resp.SymmetricKey;
                // A different key is only logged; the return value still reports the TPM's
                // success.
                if (!TpmGeneral.IsEqual(symmetricKey.Data, sessionKeyData))
                {
                    _logger.LogMessage("TPM_ActivateIdentity returned another session key than the one sent", Message.Severity.Error);
                }
            }
            return Done("TPM_ActivateIdentity", resp.ReturnCode);
        }

        #endregion

        #region DAA

        /// <summary>
        /// Smallest working form of the DAA protocol: an issuer with made-up public values (w = 1 stands
        /// for a proper group element), and join/sign sessions that send TPM_DAA_Join (stages 0-24) and
        /// TPM_DAA_Sign (stages 0-15) one stage at a time; the TPM's answers are the result.
        /// </summary>
        public class TPMDAA
        {
            /// <summary>Flushes every DAA session (TPM_RT_DAA_TPM resource) the TPM holds.</summary>
            public void FlushDAASessions()
            {
                // Handles of the DAA sessions the TPM reports, fetched through TpmAdmin.
                TPM_KEY_HANDLE_LIST list = TpmAdmin.GetInstance().GetDAATPM;
                // A null handle array means nothing is flushed.
                for (int i = 0; list.Handle != null && i < list.Handle.Length; i++) Flush(list.Handle[i]);
            }

            private static uint Flush(uint handle)
            {
                return TpmSession.GetInstance().FlushSpecific(handle, TPM_RESOURCE_TYPE._TPM_RESOURCE_TYPE.TPM_RT_DAA_TPM);
            }

            private static byte[] RandomBytes(int size)
            {
                byte[] v = new byte[size];
                // Uses the framework's cryptographic generator, not the shared _rng.
                RandomNumberGenerator.Create().GetBytes(v);
                return v;
            }

            /// <summary>
            /// Issuer public data: the root RSA key (modulus n0) that signs the TPM_DAA_ISSUER settings,
            /// and R0, R1, S0, S1, n (2048 bits), gamma (1632 bits), q (208 bits).
            /// </summary>
            public class IssuerKey
            {
                public readonly RSACryptoServiceProvider RootKey = new RSACryptoServiceProvider(2048);
                /// <summary>
                /// Sizes are in bytes: 256 is 2048 bits, 204 is 1632 bits and 26 is 208 bits,
                /// matching the sizes in the class summary.
                /// </summary>
                public readonly byte[] R0 = Value(256), R1 = Value(256), S0 = Value(256), S1 = Value(256), N = Value(256), Gamma = Value(204), Q = Value(26);
                /// <summary>w = 1: w^q mod gamma = 1 holds for any gamma.</summary>
                public readonly byte[] W = new byte[256];
                public readonly byte[] Settings;
                /// <summary>Signature of SHA1(n0) || Settings with the root key (checked in join stage 2).</summary>
                public readonly byte[] SettingsSignature;

                public IssuerKey()
                {
                    // Big-endian 1 in a 256-byte field: every byte is zero except the last.
                    W[255] = 1;
                    TPM_DAA_ISSUER settings = new TPM_DAA_ISSUER();
                    settings.DAA_digest_R0 = new TPM_DIGEST(TpmCrypto.CreateSHA1(R0));
                    settings.DAA_digest_R1 = new TPM_DIGEST(TpmCrypto.CreateSHA1(R1));
                    settings.DAA_digest_S0 = new TPM_DIGEST(TpmCrypto.CreateSHA1(S0));
                    settings.DAA_digest_S1 = new TPM_DIGEST(TpmCrypto.CreateSHA1(S1));
                    settings.DAA_digest_n = new TPM_DIGEST(TpmCrypto.CreateSHA1(N));
                    settings.DAA_digest_gamma = new TPM_DIGEST(TpmCrypto.CreateSHA1(Gamma));
                    settings.DAA_generic_q = Q;
                    // Settings carries only SHA1 digests of R0, R1, S0, S1, n and gamma, plus q
                    // itself; the full values go in at the join and sign stages.
                    Settings = Pack.ToBuffer(settings);
                    // RootKey is created by its field initializer before this body runs, so
                    // Modulus is available here. SignData hashes the concatenation with SHA1 and
                    // signs it with PKCS#1 v1.5.
                    SettingsSignature = RootKey.SignData(TpmGeneral.Concatenate(TpmCrypto.CreateSHA1(Modulus), Settings), new SHA1CryptoServiceProvider());
                }

                public byte[] Modulus
                {
                    get { return RootKey.ExportParameters(false).Modulus; }
                }

                /// <summary>Random odd number of the given byte size with its top bit set.</summary>
                private static byte[] Value(int size)
                {
                    byte[] v = RandomBytes(size);
                    // Setting the top bit fixes the bit length, e.g. 26 bytes give exactly 208
                    // bits; setting the lowest bit of the last byte makes the value odd.
                    v[0] |= 0x80;
                    v[size - 1] |= 1;
                    return v;
                }
            }

            public class Issuer
            {
                public readonly IssuerKey Key = new IssuerKey();

                public Issuer(string basename) { }
            }

            public class Verifier
            {
                public readonly string Basename;

                public Verifier(string basename) { Basename = basename; }

                /// <summary>A fresh nonce, and the verifier's entropy: SHA1 of its basename.</summary>
                public void Tspi_DAA_Verifier_Init(byte[][] credential, out byte[] nonce, out byte[] entropy)
                {
                    nonce = RandomBytes(20);
                    // The same basename always gives the same entropy; only the nonce changes
                    // between calls.
                    entropy = TpmCrypto.CreateSHA1(Encoding.ASCII.GetBytes(Basename));
                }
            }

            /// <summary>Sends the stages of TPM_DAA_Join or TPM_DAA_Sign, owner authorized (OIAP); the session is flushed at the end.</summary>
            public abstract class Session
            {
                private readonly bool _join;
                private readonly int _lastStage;
                private uint _handle;
                /// <summary>
                /// One entry per stage that succeeded, appended in order, so index k holds the
                /// output of stage k.
                /// </summary>
                protected readonly List<byte[]> _outputs = new List<byte[]>();

                protected Session(bool join, int lastStage)
                {
                    _join = join;
                    _lastStage = lastStage;
                }

                public int NextStage { get; private set; }
                public bool HasFailed { get; private set; }
                public bool IsFinished
                {
                    // Join's last stage is 24, so it finishes when NextStage reaches 25; a refused
                    // stage ends the session at once.
                    get { return HasFailed || NextStage > _lastStage; }
                }

                /// <summary>inputData0 and inputData1 of a stage (null = empty).</summary>
                protected abstract byte[][] Inputs(int stage);

                public void PerformNextStage()
                {
                    byte[][] input = Inputs(NextStage);
                    // Null inputs become empty arrays, so their size fields are 0.
                    byte[] input0 = input[0] ?? new byte[0], input1 = input[1] ?? new byte[0];
                    TPM_ORD_REQ_AUTH1 req;
                    TPM_ORD_RESP_AUTH1 resp;
                    if (_join)
                    {
                        TPM_DAA_JoinReq join = new TPM_DAA_JoinReq();
                        join.Handle = _handle;
                        join.Stage = (byte)NextStage;
                        join.InputSize0 = (uint)input0.Length;
                        join.InputData0 = input0;
                        join.InputSize1 = (uint)input1.Length;
                        join.InputData1 = input1;
                        req = join;
                        resp = new TPM_DAA_JoinResp();
                    }
                    else
                    {
                        TPM_DAA_SignReq sign = new TPM_DAA_SignReq();
                        sign.Handle = _handle;
                        sign.Stage = (byte)NextStage;
                        sign.InputSize0 = (uint)input0.Length;
                        sign.InputData0 = input0;
                        sign.InputSize1 = (uint)input1.Length;
                        sign.InputData1 = input1;
                        req = sign;
                        resp = new TPM_DAA_SignResp();
                    }
                    // Sent with owner authorization over an OIAP session handled by TpmSession.
                    uint rc = TpmSession.GetInstance().SendTpmOrdinalUsingOIAP(req, resp);
                    if (rc != 0)
                    {
                        _logger.LogMessage((_join ? "TPM_DAA_Join" : "TPM_DAA_Sign") + " stage " + NextStage + " refused - Error: " + Common.ReturnCodeOutput(rc), Message.Severity.Informational);
                        // NextStage stays on the refused stage, and IsFinished becomes true.
                        HasFailed = true;
                    }
                    else
                    {
                        byte[] output = _join ? ((TPM_DAA_JoinResp)resp).OutputData : ((TPM_DAA_SignResp)resp).OutputData;
                        // Stage 0 returns the session handle, which every later stage must send.
                        if (NextStage == 0) _handle = Pack.ToUInt32(output);
                        _outputs.Add(output);
                        NextStage++;
                    }
                    // Runs after the last stage or after a refusal, and only if stage 0 has
                    // produced a handle.
                    if (IsFinished && _handle != 0) Flush(_handle);
                }

                protected static byte[][] In(byte[] input0, byte[] input1)
                {
                    return new byte[][] { input0, input1 };
                }
            }

            /// <summary>TPM_DAA_Join; the credential is the encrypted output of stages 22 (v0), 23 (v1) and 24 (TPM specific data).</summary>
            public class JoinSession : Session
            {
                private readonly IssuerKey _key;

                public JoinSession(Issuer issuer) : base(true, 24) { _key = issuer.Key; }

                public byte[][] DaaCredential
                {
                    // All 25 stages (0-24) must have succeeded; otherwise null is returned.
                    get { return _outputs.Count < 25 ? null : new byte[][] { _outputs[22], _outputs[23], _outputs[24] }; }
                }

                protected override byte[][] Inputs(int stage)
                {
                    switch (stage)
                    {
                        // DAA_count of 1 is sent at both stages that expect it.
                        case 0: case 3: return In(Pack.ToBuffer((uint)1), null);    // DAA_count
                        case 1: return In(_key.Modulus, null);                      // n0
                        case 2: return In(_key.Settings, _key.SettingsSignature);
                        case 4: case 9: return In(_key.R0, _key.N);
                        case 5: case 10: return In(_key.R1, _key.N);
                        case 6: case 11: return In(_key.S0, _key.N);
                        case 7: case 12: return In(_key.S1, _key.N);
                        // A random 20-byte value encrypted to the EK.
                        case 8: return In(TpmCrypto.EncryptSecret((uint)TPM_KEY_HANDLES.TPM_KH_EK, RandomBytes(20)), null);  // NE
                        case 13: return In(_key.Gamma, _key.W);
                        case 14: case 15: return In(_key.Gamma, null);
                        case 16: return In(RandomBytes(20), null);                  // issuer nonce
                        case 22: return In(RandomBytes(128), null);                 // issuer's v''
                        case 23: return In(RandomBytes(192), null);
                        default: return In(null, null);
                    }
                }
            }

            /// <summary>TPM_DAA_Sign of the message digest over the verifier's nonce (entropy is not used by the TPM stages).</summary>
            public class SignSession : Session
            {
                private readonly IssuerKey _key;
                private readonly byte[][] _credential;
                private readonly byte[] _message, _nonce;

                public SignSession(IssuerKey issuerKey, byte[][] credential, byte[] entropy, TPM_DIGEST message, bool[] attributes, byte[] nonce, object arg1, object arg2)
                    : base(false, 15)
                {
                    _key = issuerKey;
                    // A null credential becomes three null entries, so stages 1 and 13-15 then
                    // send empty inputs.
                    _credential = credential ?? new byte[3][];
                    _message = message.Digest;
                    _nonce = nonce;
                }

                protected override byte[][] Inputs(int stage)
                {
                    switch (stage)
                    {
                        case 0: return In(_key.Settings, null);
                        case 1: return In(_credential[2], null);
                        case 2: return In(_key.R0, _key.N);
                        case 3: return In(_key.R1, _key.N);
                        case 4: return In(_key.S0, _key.N);
                        case 5: return In(_key.S1, _key.N);
                        case 6: return In(_key.Gamma, _key.W);
                        case 7: case 8: return In(_key.Gamma, null);
                        case 9: return In(_nonce, null);
                        // Selector byte 1 followed by the message digest as the second input.
                        case 10: return In(new byte[] { 1 }, _message);           // selector 1: sign a message
                        case 13: case 14: return In(_credential[0], null);
                        case 15: return In(_credential[1], null);
                        default: return In(null, null);
                    }
                }
            }
        }

        #endregion
    }
}
