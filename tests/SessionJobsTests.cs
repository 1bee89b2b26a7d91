using System.Collections.Generic;
using System.Threading.Tasks;
using TPMConfig;
using TpmOrdinals;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;
using TpmOrdinals.Utils;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmUtils;
using Xunit;

namespace Tests
{
    /// <summary>Session-side jobs (auth sessions, change auth, transport, delegation, context) against swtpm in S1.</summary>
    [Collection("TpmUtils")]
    public class SessionJobsTests : IClassFixture<SwtpmFixture>
    {
        private const uint AUTHFAIL = 1;
        private const uint SRK = TpmUtils.TpmUtils._KH_SRK;
        private static readonly byte[] Auth = TpmCrypto.CreateSHA1(new byte[] { 1, 2, 3 });
        private static readonly byte[] Auth2 = TpmCrypto.CreateSHA1(new byte[] { 4, 5, 6 });
        private readonly TpmSession _session = TpmSession.GetInstance();
        private readonly JobLog _log;

        public SessionJobsTests(SwtpmFixture swtpm)
        {
            _log = JobLog.InS1(swtpm.Port);
            // As the test template: the ticks kept in the config (a logged transport's LOG_OUT carries them).
            TPM_CURRENT_TICKS ticks;
            Assert.Equal(0u, TpmCrypto.GetInstance().GetTicks(out ticks));
        }

        [Fact]
        public void AuthSessions()
        {
            // OIAP with the owner secret: the response HMAC verifies and the session ends with the command.
            TPM_OwnerReadInternalPubResp pub = new TPM_OwnerReadInternalPubResp();
            Assert.Equal(0u, _session.SendTpmOrdinalUsingOIAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, pub));
            Assert.Equal(256u, pub.PublicPortion.PubKey.KeyLength);
            Assert.Empty(_session.ActiveSessionList);
            // OSAP owner kept open, then terminated.
            uint osap = _session.CreateOSAPOwner();
            Assert.Equal(0u, _session.SendTpmOrdinalUsingOSAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, new TPM_OwnerReadInternalPubResp(), osap, 1));
            Assert.True(_session.IsTpmSessionOpen(osap));
            Assert.Equal(0u, _session.TerminateSession(osap));
            Assert.False(_session.IsTpmSessionOpen(osap));
            // OSAP SRK (probed by loading a key under the SRK) and OSAP on a loaded key.
            uint srk = _session.CreateOSAPSrk();
            Assert.True(_session.IsSessionOpen(srk));
            TpmStorage storage = TpmStorage.GetInstance();
            uint key;
            Assert.Equal(0u, storage.LoadKey2(storage.CreateStorageKey(SRK, Auth), out key));
            uint keyOsap = _session.CreateOSAPKeyHandle(key);
            TPM_GetPubKeyResp keyPub = new TPM_GetPubKeyResp();
            Assert.Equal(0u, _session.SendTpmOrdinalUsingOSAP(new TPM_GetPubKeyReq { KeyHandle = key }, keyPub, keyOsap));
            Assert.Equal(256u, keyPub.PubKey.PubKey.KeyLength);
            Assert.DoesNotContain(keyOsap, _session.ActiveSessionList);
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void AuthSessionErrors()
        {
            // A wrong secret gives TPM_AUTHFAIL; past the TPM's lockout threshold only because SendTpmOrdinal resets the lock each time.
            for (int i = 0; i < 8; i++)
                Assert.Equal(AUTHFAIL, _session.SendTpmOrdinalUsingOIAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, new TPM_OwnerReadInternalPubResp(), Auth));
            Assert.Empty(_session.ActiveSessionList);
            // A flushed session is refused and out of the store.
            uint osap = _session.CreateOSAPOwner();
            Assert.Equal(0u, _session.FlushSession(osap));
            Assert.DoesNotContain(osap, _session.ActiveSessionList);
            Assert.Equal(0x22u, _session.SendTpmOrdinalUsingOSAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, new TPM_OwnerReadInternalPubResp(), osap));
            Assert.Empty(_log.Errors);
            // With TPM_Terminate_Handle (deprecated mode), terminating all sessions ends when the TPM refuses a session it
            // already ended: the refusal is logged and the session dropped.
            uint ended = _session.CreateOIAP();
            TpmGeneral.SendTpmOrdinal(new TPM_FlushSpecificReq { ResourceType = 2, Handle = ended }, new TPM_FlushSpecificResp());
            TpmConfig.GetInstance().ConfGeneral.Deprecated = true;
            try { Assert.True(Task.Run(() => Assert.Equal(0, _session.TerminateAllActiveSession())).Wait(60000)); }
            finally { TpmConfig.GetInstance().ConfGeneral.Deprecated = false; }
            Assert.Empty(_session.ActiveSessionList);
            Assert.Single(_log.Errors);
        }

        [Fact]
        public void ChangeAuth()
        {
            TpmAdminConfig cfg = TpmConfig.GetInstance().ConfAdmin;
            TpmStorage storage = TpmStorage.GetInstance();
            // Owner and SRK secrets changed; the new ones authorise; then restored as the test template's Dispose does.
            byte[] owner = Auth, srk = Auth2;
            Assert.Equal(0u, _session.ChangeOwnerAuthData(ref owner));
            Assert.Equal(0u, _session.ChangeSrkAuthData(ref srk));
            Assert.Same(Auth, cfg.OwnerAuthData);
            Assert.Equal(0u, _session.SendTpmOrdinalUsingOIAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, new TPM_OwnerReadInternalPubResp()));
            uint srkOsap = _session.CreateOSAPSrk();
            Assert.True(_session.IsSessionOpen(srkOsap));
            Assert.Equal(0u, _session.TerminateSession(srkOsap));
            srk = TpmCrypto.CreateSHA1(TpmUtils.TpmUtils.SRK_AUTHDATA);
            owner = TpmCrypto.CreateSHA1(TpmUtils.TpmUtils.OWNER_AUTHDATA);
            Assert.Equal(0u, _session.ChangeSrkAuthData(ref srk, true));
            Assert.Equal(0u, _session.ChangeOwnerAuthData(ref owner, true));
            Assert.Equal(0u, _session.SendTpmOrdinalUsingOIAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, new TPM_OwnerReadInternalPubResp(), owner));
            // A key's secret: the changed blob loads and answers to the new secret only.
            TPM_KEY key = storage.CreateStorageKey(SRK, Auth);
            byte[] newAuth = Auth2;
            Assert.Equal(0u, _session.ChangeAuth(key, Auth, SRK, ref newAuth));
            uint handle;
            TPM_PUBKEY pub;
            Assert.Equal(0u, storage.LoadKey2(key, out handle));
            Assert.Equal(0u, storage.GetPubKey(handle, _session.CreateOIAP(), Auth2, out pub));
            // Sealed data's secret.
            TPM_STORED_GEN sealedData = storage.Seal(SRK, new TPM_AUTHDATA(Auth), 0, null, 3, new byte[] { 7, 8, 9 }, true, true);
            newAuth = Auth2;
            Assert.Equal(0u, _session.ChangeAuth(sealedData, Auth, SRK, ref newAuth));
            Assert.Equal(new byte[] { 7, 8, 9 }, storage.UnSeal(SRK, sealedData, Auth2));
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void ChangeAuthAsym()
        {
            // A signing key's secret changed through an ephemeral key certified by an identity key.
            TpmStorage storage = TpmStorage.GetInstance();
            TPM_KEY12 signing = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING) { KeyLength = 512 };
            Assert.Equal(0u, storage.CreateWrapKey(new TPM_AUTHDATA(Auth), new TPM_AUTHDATA(Auth), signing));
            TPM_KEY_GEN id;
            Assert.Equal(0u, TpmReporting.GetInstance().MakeIdentity("Alias", TPM_CONSTANT.RSA_DEFAULT_EXPONENT, 2048, TpmConfig.GetInstance().ConfReporting.EKPubKey.Key, out id));
            uint idHandle = storage.LoadKey2UsingOIAP(id);
            TPM_CERTIFY_INFO info;
            byte[] sig, encData;
            uint eph;
            TPM_KEY temp;
            bool valid;
            Assert.Equal(0u, _session.ChangeAuthAsymStart(idHandle, new TPM_NONCE(), new TPM_KEY_PARMS(), _session.CreateOIAP(), out info, out sig, out eph, out temp, out valid));
            // swtpm marks the ephemeral key's parentPCRStatus TRUE where the code expects FALSE: the code logs that, and the
            // signature it checks over its own (FALSE) certifyInfo fails; over the TPM's certifyInfo it verifies.
            Assert.False(valid);
            Assert.True(TpmCrypto.VerifySignature(idHandle, TpmCrypto.CreateSHA1(Pack.ToBuffer(info)), sig));
            Assert.Equal(3, _log.Errors.Count);
            Assert.StartsWith("ParentPCRStatus was not set to FALSE", _log.Errors[2]);
            TPM_NONCE salt;
            TPM_DIGEST proof;
            Assert.Equal(0u, _session.ChangeAuthAsymFinish(SRK, eph, TPM_ENTITY_TYPE._TPM_ENTITY_TYPE.TPM_ET_KEY, temp, Auth, Auth2, signing.EncData, _session.CreateOIAP(), out encData, out salt, out proof, out valid));
            Assert.True(valid);
            signing.EncData = encData;
            uint handle;
            TPM_PUBKEY pub;
            Assert.Equal(0u, storage.LoadKey2(signing, out handle));
            Assert.Equal(0u, storage.GetPubKey(handle, _session.CreateOIAP(), Auth2, out pub));
            Assert.Equal(3, _log.Errors.Count);
        }

        [Fact]
        public void ChangeAuthErrors()
        {
            TpmAdminConfig cfg = TpmConfig.GetInstance().ConfAdmin;
            TpmStorage storage = TpmStorage.GetInstance();
            // A wrong owner secret: TPM_AUTHFAIL and the configured secret is kept.
            byte[] owner = cfg.OwnerAuthData, newOwner = Auth2;
            cfg.OwnerAuthData = Auth;
            Assert.Equal(AUTHFAIL, _session.ChangeOwnerAuthData(ref newOwner));
            Assert.Same(Auth, cfg.OwnerAuthData);
            cfg.OwnerAuthData = owner;
            // The TPM ends the failed command's session, which ChangeAuthOwner (snapshot taken with it open) reports.
            Assert.Equal(new[] { "some authorization session are missing after TPM_ChangeAuthOwner succeeded" }, _log.Errors);
            // A wrong secret for the key: TPM_AUTH2FAIL (second session) and the blob still answers to its old secret.
            TPM_KEY key = storage.CreateStorageKey(SRK, Auth);
            byte[] encData = key.EncData, newAuth = Auth2;
            Assert.Equal(0x1Du, _session.ChangeAuth(key, Auth2, SRK, ref newAuth));
            Assert.Same(encData, key.EncData);
            uint handle;
            TPM_PUBKEY pub;
            Assert.Equal(0u, storage.LoadKey2(key, out handle));
            Assert.Equal(0u, storage.GetPubKey(handle, _session.CreateOIAP(), Auth, out pub));
            Assert.Single(_log.Errors);
        }

        [Fact]
        public void Transport()
        {
            TpmStorage storage = TpmStorage.GetInstance();
            uint trans, locality;
            TPM_CURRENT_TICKS ticks;
            TPM_OwnerReadInternalPubResp pub = new TPM_OwnerReadInternalPubResp();
            // Plain, exclusive and MGF1-encrypted (secret sent under a storage key) transports: with ForceTransportUse on,
            // an owner ordinal (and its OIAP) goes through ExecuteTransport.
            uint encKey, inner;
            TPM_KEY blob = storage.CreateStorageKey(SRK, Auth);
            Assert.Equal(0u, storage.LoadKey2(blob, out encKey));
            for (int kind = 0; kind < 3; kind++)
            {
                Assert.Equal(0u, kind == 0 ? _session.EstablishTransport(out trans, out locality, out ticks)
                    : kind == 1 ? _session.EstablishExclusiveTransport(out trans, out locality, out ticks)
                    : _session.EstablishEncryptTransport(encKey, Auth2, (uint)TPM_ALGORITHM_ID._TPM_ALGORITHM_ID.TPM_ALG_MGF1, out trans, out locality, out ticks));
                _session.ForceTransportUse = true;
                _session.ContinueTransport = 1;
                Assert.Equal(0u, _session.SendTpmOrdinalUsingOIAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, pub));
                Assert.Equal(256u, pub.PublicPortion.PubKey.KeyLength);
                Assert.Equal(0u, storage.LoadKey2(blob, out inner)); // a handle ahead of the (encrypted) response parameters
                Assert.Equal(0u, storage.EvictKey(inner));
                // Asked and flushed through the transport too: any command outside ends an exclusive one.
                Assert.True(_session.IsTpmTransportSessionOpen(trans, true));
                Assert.Equal(0u, _session.FlushTransportSession(trans));
                _session.ForceTransportUse = false;
                _session.ContinueTransport = 0;
                Assert.Empty(_log.Errors);
            }
            // A logged transport (the owner ordinal under OSAP this time) released with a signature over its log.
            uint signer;
            Assert.Equal(0u, storage.LoadKey2(storage.CreateSigningKey(SRK, 2048, Auth), out signer));
            Assert.Equal(0u, _session.EstablishLogTransport(out trans, out locality, out ticks));
            _session.ForceTransportUse = true;
            _session.ContinueTransport = 1;
            Assert.Equal(0u, _session.SendTpmOrdinalUsingOSAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, pub, _session.CreateOSAPOwner()));
            byte[] signature;
            bool valid;
            Assert.Equal(0u, _session.ReleaseTransportSigned(signer, trans, out locality, out ticks, out signature, out valid));
            Assert.True(valid);
            Assert.False(_session.ForceTransportUse);
            _session.ContinueTransport = 0;
            Assert.Empty(_log.Errors);
            // A released transport is refused.
            ulong tick;
            Assert.Equal(0x22u, _session.ExecuteTransport(trans, new TPM_GetRandomReq { bytesRequested = 4 }, new TPM_GetRandomResp(), out tick, out locality));
            Assert.False(_session.IsTransportSessionOpen(trans));
            // In test mode an exclusive transport ended by a command outside it is dropped from the records while it is
            // still the latest one; a command for it then gets the TPM's refusal.
            TpmConfig.GetInstance().ConfGeneral.Test = true;
            Assert.Equal(0u, _session.EstablishExclusiveTransport(out trans, out locality, out ticks));
            Assert.False(_session.IsTpmTransportSessionOpen(trans));
            Assert.NotEqual(0u, _session.ExecuteTransport(trans, new TPM_GetRandomReq { bytesRequested = 4 }, new TPM_GetRandomResp(), out tick, out locality));
            TpmConfig.GetInstance().ConfGeneral.Test = false;
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void Delegation()
        {
            // The harness's reserved family comes with the first family; made here under OIAP, as swtpm ends every
            // OSAP session on TPM_Delegate_Manage (the code expects only delegated ones to end).
            uint family;
            Assert.Equal(0u, _session.Delegate_Manage_CreateFamily(out family, _session.CreateOIAP()));
            // Family, owner and key delegations, load/verify, update verification, read table, DSAP (owner, SRK, key) as TpmBasic
            // runs them, all wrapped in a transport as the test template's SetupTransportSession has it.
            uint trans, locality;
            TPM_CURRENT_TICKS ticks;
            Assert.Equal(0u, _session.EstablishTransport(out trans, out locality, out ticks));
            _session.ForceTransportUse = true;
            _session.ContinueTransport = 1;
            _log.Battery(TpmBasic.DelegationBasicFunctionality);
            Assert.Equal(0u, _session.FlushTransportSession(trans));
            _session.ForceTransportUse = false;
            _session.ContinueTransport = 0;
            // A key delegation granting GetPubKey and Sign by the enum's names is honoured: TestKeyDelegation sends every key
            // ordinal under it and the TPM allows exactly those two.
            uint delegations;
            Assert.Equal(0u, _session.Delegate_Manage_CreateFamily(out delegations, _session.CreateOIAP()));
            Assert.Equal(0u, _session.Delegate_Manage_EnableFamily(delegations, true, _session.CreateOIAP()));
            TpmStorage storage = TpmStorage.GetInstance();
            TPM_KEY12 key = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING);
            Assert.Equal(0u, storage.CreateWrapKey(key));
            uint keyHandle = storage.LoadKey2UsingOIAP(key), size;
            uint granted = (uint)(TPM_KEY_PERMISSION_SETTING._TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_GetPubKey | TPM_KEY_PERMISSION_SETTING._TPM_KEY_PERMISSION_SETTING.TPM_KEY_DELEGATE_Sign);
            TPM_DELEGATE_KEY_BLOB keyBlob;
            Assert.Equal(0u, _session.Delegate_CreateKeyDelegation(keyHandle, delegations, _session.CreateOSAPKeyHandle(keyHandle), out size, out keyBlob, granted));
            Assert.Equal(0u, _session.TestKeyDelegation(keyHandle, 0, _session.CreateDSAP(keyBlob, keyHandle), granted));
            // An owner delegation loaded into a table row: updating the row's verification count gives no output.
            TPM_DELEGATE_OWNER_BLOB ownerBlob;
            Assert.Equal(0u, _session.Delegate_CreateOwnerDelegation(false, delegations, _session.CreateOSAPOwner(), out size, out ownerBlob));
            Assert.Equal(0u, _session.Delegate_LoadOwnerDelegation(0, ownerBlob, _session.CreateOIAP()));
            Assert.Equal(0u, _session.Delegate_UpdateVerification(0, _session.CreateOIAP()));
            // Invalidate the families: the table is then empty.
            Assert.NotEqual(0, _session.FlushAllTpmFamilies(true));
            TPM_FAMILY_TABLE families;
            List<uint> rows;
            List<TPM_DELEGATE_PUBLIC> publics;
            Assert.Equal(0u, _session.Delegate_ReadTable(out families, out rows, out publics));
            Assert.Null(families.FamilyTableRow);
            // An invalidated family is refused.
            Assert.Equal(2u, _session.Delegate_Manage_EnableFamily(family, true, _session.CreateOIAP()));
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void Context()
        {
            // Key, OSAP and transport contexts saved and loaded back, then all contexts flushed, as TpmBasic runs them.
            _log.Battery(TpmBasic.ContextBasicFunctionality);
            TPM_KEY_HANDLE_LIST saved;
            Assert.Equal(0u, _session.GetTpmContextCountList(out saved));
            Assert.Equal(0, saved.Loaded);
            // A flushed saved session context is refused.
            uint size, loaded;
            TPM_CONTEXT_BLOB blob;
            Assert.Equal(0u, _session.SaveAuthContext(_session.CreateOSAPSrk(), out blob, out size));
            Assert.Equal(1, _session.FlushAllContexts());
            Assert.Equal(0x5Au, _session.LoadContext(blob, size, out loaded, SRK));
            Assert.Empty(_log.Errors);
        }
    }
}
