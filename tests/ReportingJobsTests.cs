using System;
using System.Reflection;
using TPMConfig;
using TpmOrdinals.DataEnum;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Tddl;
using TpmOrdinals.Utils;
using TpmUtils;
using Xunit;

namespace Tests
{
    /// <summary>Crypto and reporting jobs against swtpm in S1: random, SHA-1, counters, ticks, sign and certify, PCRs, EK, identity, DAA, random requests.</summary>
    [Collection("TpmUtils")]
    public class ReportingJobsTests : IClassFixture<SwtpmFixture>
    {
        private const uint SRK = 0x40000000, NOTRESETABLE = 0x32;
        private readonly JobLog _log;
        private readonly TpmCrypto _crypto = TpmCrypto.GetInstance();

        public ReportingJobsTests(SwtpmFixture swtpm)
        {
            _log = JobLog.InS1(swtpm.Port);
        }

        [Fact]
        public void Batteries()
        {
            // Random, SHA-1, counters, sign, certify (CertifyKey2 with an identity key), ticks.
            _log.Battery(TpmBasic.CryptoOrdinals);
            // Quote, Quote2, PCR_Reset, EK reads, MakeIdentity and ActivateIdentity; then a DAA join and sign.
            _log.Battery(TpmBasic.ReportingOrdinals);
            _log.Battery(TpmBasic.DAABasicFunctionality);
        }

        [Fact]
        public void PcrAndSha1Rules()
        {
            // TPM_SHA1CompleteExtend makes the PCR SHA1(old || SHA1(data)), which TPM_PCRRead then reports.
            TpmReporting reporting = TpmReporting.GetInstance();
            TPM_DIGEST before, hash, extended, after;
            uint max;
            byte[] data = new byte[50];
            Assert.Equal(0u, reporting.ReadPCR(12, out before));
            Assert.Equal(0u, _crypto.SHA1Start(out max));
            Assert.Equal(0u, _crypto.SHA1CompleteExtend(data, 12, out hash, out extended));
            Assert.Equal(TpmCrypto.CreateSHA1(data), hash.Digest);
            Assert.Equal(TpmCrypto.CreateSHA1(before.Digest, hash.Digest), extended.Digest);
            Assert.Equal(0u, reporting.ReadPCR(12, out after));
            Assert.Equal(extended.Digest, after.Digest);
            // The TPM's SHA-1 over whole blocks and a remainder matches; PCR 0 cannot be reset.
            Assert.True(_crypto.SimpleTestSHA1(200));
            Assert.Equal(NOTRESETABLE, reporting.PCR_Reset(1));
            // At locality 2 PCR_Reset gives 16 zeros and 21, 22 all ones; the tracked values follow, so a quote over 21-22 verifies.
            Assert.Equal(0u, TpmGeneral.SetLocality(2));
            Assert.Equal(0u, reporting.PCR_Reset(0x610000));
            TPM_DIGEST[] tracked = (TPM_DIGEST[])TpmConfig.GetInstance().ConfReporting.PcrValues.Clone();
            TPM_KEY12 signing = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING);
            Assert.Equal(0u, TpmStorage.GetInstance().CreateWrapKey(signing));
            uint key = TpmStorage.GetInstance().LoadKeyUsingOSAP(signing);
            TPM_NONCE nonce = new TPM_NONCE();
            byte[] sig;
            Assert.Equal(0u, reporting.Quote(key, new TPM_PCR_SELECTION(0x600000, true), nonce, out sig));
            Assert.True(TpmReporting.VerifyQuote(nonce, new TPM_PCR_SELECTION(0x600000, true), sig, key));
            foreach (uint pcr in new uint[] { 16, 21, 22 })
            {
                Assert.Equal(0u, reporting.ReadPCR(pcr, out after));
                Assert.Equal(after.Digest, tracked[pcr].Digest);
            }
            Assert.Equal(0u, TpmGeneral.SetLocality(0));
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void RandomRequests()
        {
            // Every corrupted tag, size, handle, nonce and authorization of an owner-authorized request gets the expected code.
            TPM_OwnerReadInternalPubReq req = new TPM_OwnerReadInternalPubReq { KeyHandle = SRK };
            TPM_OwnerReadInternalPubResp resp = new TPM_OwnerReadInternalPubResp();
            Assert.Equal(0u, TpmSession.GetInstance().SendTpmOrdinalUsingOIAP(req, resp));
            TpmGeneral.VerifyErrorCodes(req, resp, TpmConfig.GetInstance().ConfAdmin.OwnerAuthData);
            // TPM_GetCapabilityOwner's flag bitmaps, rebuilt by ConvertToStructure, are the flags TPM_GetCapability reads.
            TpmAdmin admin = TpmAdmin.GetInstance();
            TPM_PERMANENT_FLAGS permanent, ownerPermanent;
            TPM_STCLEAR_FLAGS stclear, ownerStclear;
            Assert.Equal(0u, admin.GetTPM_PERMANENT_FLAGS(out permanent));
            Assert.Equal(0u, admin.GetTPM_STCLEAR_FLAGS(out stclear));
            Assert.Equal(0u, admin.GetCapabilityOwner(out ownerPermanent, out ownerStclear));
            Assert.Equal(Pack.ToBuffer(permanent), Pack.ToBuffer(ownerPermanent));
            Assert.Equal(Pack.ToBuffer(stclear), Pack.ToBuffer(ownerStclear));
            // Random enum values: a member, a value between the first and last member, or one outside every member.
            Type usage = typeof(TPM_KEY_USAGE._TPM_KEY_USAGE);
            for (int i = 0; i < 20; i++)
            {
                Assert.True(Enum.IsDefined(usage, TpmGeneral.GenerateRandomEnumValue(usage)));
                Assert.InRange(TpmGeneral.GenerateRandomEnumValue(usage, true), 0x10, 0x16);
                Assert.False(Enum.IsDefined(usage, (ushort)TpmGeneral.GenerateRandomEnumValue(usage, false)));
            }
            Assert.Empty(_log.Errors);
        }
    }

    /// <summary>Jobs that leave the TPM changed: all ordinals once, init with ticks, a counter and the EK, and ordinals answered before TPM_Startup.</summary>
    [Collection("TpmUtils")]
    public class AllOrdinalsTests : IClassFixture<SwtpmFixture>
    {
        private readonly JobLog _log;
        private readonly SwtpmFixture _swtpm;

        public AllOrdinalsTests(SwtpmFixture swtpm)
        {
            _log = JobLog.InS1(swtpm.Port);
            _swtpm = swtpm;
        }

        [Fact]
        public void AllOrdinals()
        {
            // The operator secret is installed as the test template does, and the harness's reserved family made under OIAP; then
            // every non-destructive group is sent. The emulator's answers the code logs (as in SessionJobsTests): swtpm ends every
            // OSAP session on TPM_Delegate_Manage, where the code expects the owner's to go on, and marks the ephemeral key of
            // TPM_ChangeAuthAsymStart parentPCRStatus TRUE.
            uint family;
            TpmSession session = TpmSession.GetInstance();
            // The reserved family the harness made on an earlier swtpm in this process is not on this one.
            typeof(TpmSession).GetField("_reservedFamilyID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session, TpmSession.BAD_HANDLE);
            Assert.Equal(0u, TpmAdmin.GetInstance().SetOperatorAuth(TpmCrypto.CreateSHA1(TpmUtils.TpmUtils.OPERATOR_AUTHDATA)));
            Assert.Equal(0u, session.Delegate_Manage_CreateFamily(out family, session.CreateOIAP()));
            _log.Battery(TpmBasic.SendAllOrdinals, "ContinueAuthSession mismatch", "Mismatch loaded auth sessions",
                "Mismatch in TPM_CERTIFY_INFO", "The expected TPM_CERTIFY_INFO", "ParentPCRStatus was not set to FALSE", "Failed to verify signature of TPM_CERTIFY_INFO");
        }

        [Fact]
        public void InitTicksCounterAndEk()
        {
            // A new boot (an earlier test's incremented counter would be the only one allowed), then as a test case starts.
            ((TpmRemotePipe)_swtpm.Pipe).PerformPowerTransaction(TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE.POWER_TRANSACTION_G3);
            TpmAdmin admin = TpmAdmin.GetInstance();
            Assert.Equal(0u, admin.TPMInit());
            Assert.Equal(0u, admin.SetToS1());
            TPM_CAP_VERSION_INFO version;
            Assert.Equal(0u, admin.GetTPMVersionInfo(out version));
            Assert.Equal(1, version.Version[0]);
            Assert.True(admin.IsTpmInSx(1, true));
            TpmCrypto crypto = TpmCrypto.GetInstance();
            TPM_CURRENT_TICKS ticks;
            Assert.Equal(0u, crypto.GetTicks(out ticks));
            uint id;
            TPM_COUNTER_VALUE created, incremented, read;
            Assert.Equal(0u, crypto.CreateCounter(out id, out created));
            Assert.Equal(0u, crypto.IncrementCounter(id, TpmSession.GetInstance().CreateOSAPCounter(id), out incremented));
            Assert.Equal(0u, crypto.ReadCounter(id, out read));
            Assert.Equal(created.Counter + 1, read.Counter);
            TPM_PUBKEY ek;
            Assert.Equal(0u, TpmReporting.GetInstance().OwnerReadInternalEKPub(out ek));
            Assert.Equal(256u, ek.PubKey.KeyLength);
        }

        [Fact]
        public void OrdinalsBeforeStartup()
        {
            // After a power cycle every ordinal but TPM_Startup gets TPM_INVALID_POSTINIT. libtpms reads the (default) parameters of
            // the excluded ones first and refuses those; it does not know TPM_FieldUpgrade.
            ((TpmRemotePipe)_swtpm.Pipe).PerformPowerTransaction(TPM_REMOTING_CONSTANT._POWER_TRANSACTION_TYPE.POWER_TRANSACTION_G3);
            TpmGeneral.VerifyOrdinalsReturnCodeInCurrentOperationMode(TPM_RETURN_CODE._TPM_RETURN_CODE.TPM_INVALID_POSTINIT, new[] {
                "TPM_StartupReq", "TPM_FieldUpgradeReq", "TPM_CMK_CreateBlobReq", "TPM_LoadContextReq",
                "TPM_Delegate_CreateKeyDelegationReq", "TPM_Delegate_CreateOwnerDelegationReq", "TPM_Delegate_LoadOwnerDelegationReq" });
            Assert.Empty(_log.Errors);
        }
    }
}
