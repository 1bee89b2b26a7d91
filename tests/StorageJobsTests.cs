using System;
using System.Collections.Generic;
using TPMConfig;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Tddl;
using TpmOrdinals.Utils;
using TpmUtils;
using Utils;
using Xunit;
using KeyHandle = TPMConfig.TpmStorage.KeyHandle;

namespace Tests
{
    /// <summary>Storage jobs against swtpm in S1: keys, sealing, binding, migration (one and two TPMs), CMK, DIR, NV.</summary>
    [Collection("TpmUtils")]
    public class StorageJobsTests : IClassFixture<SwtpmFixture>, IClassFixture<OwnedSwtpmFixture>
    {
        private const uint SRK = 0x40000000, AUTHFAIL = 1, BADINDEX = 2, NOSPACE = 0x11, WRONGPCRVAL = 0x18, AUTH2FAIL = 0x1D, DECRYPT_ERROR = 0x21, KEY_OWNER_CONTROL = 0x44;
        private static readonly byte[] Auth = TpmCrypto.CreateSHA1(new byte[] { 1 }), Auth2 = TpmCrypto.CreateSHA1(new byte[] { 2 });
        private readonly JobLog _log;
        private readonly TpmStorage _storage = TpmStorage.GetInstance();
        private readonly OwnedSwtpmFixture _other;

        public StorageJobsTests(SwtpmFixture swtpm, OwnedSwtpmFixture other)
        {
            _log = JobLog.InS1(swtpm.Port);
            _other = other;
        }

        /// <summary>A test case: its constructor prepares the TPM (config state S1); only its key helper is used.</summary>
        private class Case : TpmTestTemplate
        {
            public Case() : base("StorageJobs", "", null) { }
            public override void Execute() { }
            public uint Bound(TPM_KEY key, int pcr, out uint handle) { return CreateAndLoadKeyBoundedToPCR(key, pcr, out handle); }
        }

        [Fact]
        public void Batteries()
        {
            // Migration (rewrap and migrate), CMK, storage functions (keys of every usage, seal, sealx, bind, evict, owner evict), DIR, NV.
            _log.Battery(TpmBasic.StorageOrdinals);
            // The owner's CMK restrictions are what the TPM then reports (TPM_CAP_PROPERTY, TPM_CAP_PROP_CMK_RESTRICTION).
            byte[] restriction;
            Assert.Equal(0u, _storage.CMK_SetRestrictions(1));
            Assert.Equal(0u, TpmAdmin.GetInstance().GetCapability(5, 0x11Fu, out restriction));
            Assert.Equal(new byte[] { 0, 0, 0, 1 }, restriction);
        }

        [Fact]
        public void KeyRules()
        {
            // A key bound to PCR 5, made and loaded by the test template, answers GetPubKey until PCR 5 moves.
            uint bound;
            Assert.Equal(0u, new Case().Bound(new TPM_KEY(), 5, out bound));
            Logger.GetInstance().SetStrategy(_log);
            Assert.NotNull(_storage.GetPubKey(bound));
            JobLog.Extend(5);
            Assert.Null(_storage.GetPubKey(bound));
            Assert.Equal(WRONGPCRVAL, _storage.Status);
            // A child loads only under the parent that wrapped it and answers only its own secret.
            uint parent = _storage.LoadKeyUsingOIAP(_storage.CreateStorageKey(SRK, Auth));
            TPM_KEY12 child = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_SIGNING);
            Assert.Equal(0u, _storage.CreateWrapKey(parent, child));
            Assert.Equal(uint.MaxValue, _storage.LoadKey2UsingOIAP(child, SRK));
            Assert.Equal(DECRYPT_ERROR, _storage.Status);
            uint handle = _storage.LoadKey2UsingOIAP(child, parent);
            TPM_PUBKEY pub;
            Assert.Equal(AUTHFAIL, _storage.GetPubKey(handle, TpmSession.GetInstance().CreateOIAP(), Auth2, out pub));
            Assert.Equal(child.PubKey.Key, _storage.GetPubKey(handle).PubKey.Key);
            // An owner-evict key (bit 1) stays through a plain flush; FlushAllTpmKeys(true) clears the bit and flushes every key.
            Assert.Equal(0u, _storage.KeyControlOwner(handle, 1, 1));
            Assert.Equal(KEY_OWNER_CONTROL, _storage.FlushKey(handle));
            _storage.FlushAllTpmKeys(true);
            Assert.Equal(0u, TpmAdmin.GetInstance().GetLoadedKeys.Loaded);
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void SealingRules()
        {
            // Data sealed to PCR 10 unseals with its secret; a wrong secret gives TPM_AUTH2FAIL, a moved PCR TPM_WRONGPCRVAL.
            // LoadKey2UsingOIAP(key) sets the shared mode to OIAP.
            _storage.Osap = true;
            uint key = _storage.LoadKey2UsingOIAP(_storage.CreateStorageKey12());
            Assert.False(_storage.Osap);
            TPM_PCR_INFO pcrInfo = TpmReporting.GetPcrInfo(TpmReporting.GetPCRSelection(10));
            byte[] data = { 1, 2, 3 };
            TPM_STORED_GEN sealedData = _storage.SealUsingXor(key, new TPM_AUTHDATA(Auth), (uint)Pack.Size(pcrInfo), pcrInfo, 3, data);
            Assert.Equal(data, _storage.UnSeal(key, sealedData, Auth));
            Assert.Null(_storage.UnSeal(key, sealedData, Auth2));
            Assert.Equal(AUTH2FAIL, _storage.Status);
            // Under a key with no usage secret only the data is authorised, and UnSeal leaves no session open.
            TPM_KEY12 noAuth = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE) { AuthDataUsage = 0 };
            Assert.Equal(0u, _storage.CreateWrapKey(noAuth));
            uint noAuthKey = _storage.LoadKey2UsingOIAP(noAuth);
            TPM_STORED_GEN noAuthData = _storage.SealUsingXor(noAuthKey, new TPM_AUTHDATA(Auth), (uint)Pack.Size(pcrInfo), pcrInfo, 3, data);
            uint sessions = TpmAdmin.GetInstance().GetAvailableAuthSessions;
            Assert.Equal(data, _storage.UnSeal(noAuthKey, noAuthData, Auth));
            Assert.Equal(sessions, TpmAdmin.GetInstance().GetAvailableAuthSessions);
            JobLog.Extend(10);
            Assert.Null(_storage.UnSeal(key, sealedData, Auth));
            Assert.Equal(WRONGPCRVAL, _storage.Status);
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void NvWithoutAuthAndLimits()
        {
            // A space written before its first zero-size write (TPM_NV_PER_WRITEDEFINE) and read freely needs no session;
            // a write past its end gives TPM_NOSPACE.
            TPM_NV_DATA_PUBLIC pub = new TPM_NV_DATA_PUBLIC { NvIndex = 0x00011101, DataSize = 8 };
            pub.Permission.Attributes = 0x2000;
            Assert.Equal(0u, _storage.DefineSpace(pub, new TPM_AUTHDATA(), true, false));
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8 }, read;
            Assert.Equal(0u, _storage.WriteValue(pub.NvIndex, 0, 8, data, false, false));
            Assert.Equal(0u, _storage.ReadValue(pub.NvIndex, 0, 8, out read));
            Assert.Equal(data, read);
            Assert.Equal(NOSPACE, _storage.WriteValue(pub.NvIndex, 4, 8, data, false, false));
            // GetAllNvIndex lists it (TPM_CAP_NV_LIST) and ClearAllNvSpace deletes every space it may; the TPM has a single DIR.
            Assert.Contains(pub.NvIndex, _storage.GetAllNvIndex);
            Assert.Equal(0, _storage.ClearAllNvSpace());
            Assert.DoesNotContain(pub.NvIndex, _storage.GetAllNvIndex);
            TPM_DIGEST dir;
            Assert.Equal(BADINDEX, _storage.DirRead(1, out dir));
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void MaxLoad()
        {
            // FillTPMWithMaxData loads a bind key under the harness's SRK until no key slot is left.
            TpmBasic.FillTPMWithMaxData();
            Assert.DoesNotContain("Failed to load bind key", _log.Errors);
            Assert.Equal(0u, TpmAdmin.GetInstance().GetAvailableKeys);
        }

        [Fact]
        public void MigrationToAnotherTpm()
        {
            // The migration machine (TpmPipe.Ip = ConfMigration.IpAddress) is a second swtpm, owner and SRK secret SHA1 of 20 zero bytes.
            TpmMigrationConfig migration = TpmConfig.GetInstance().ConfMigration;
            string other = "127.0.0.1:" + _other.Port;
            byte[] secret = TpmCrypto.CreateSHA1(new byte[20]);
            migration.IpAddress = other;
            migration.OwnerAuthData = migration.SrkAuthData = secret;
            migration.LoadedKeys[SRK] = new KeyHandle(new TPM_KEY(), secret, secret);
            // Here first: a parent loaded by the plain ordinal (outside the key list) with no usage secret converts a blob
            // made for it, as the conversion then goes out as a plain command.
            TPM_KEY12 noAuth = new TPM_KEY12(TPM_KEY_USAGE._TPM_KEY_USAGE.TPM_KEY_STORAGE) { AuthDataUsage = 0 };
            Assert.Equal(0u, _storage.CreateWrapKey(noAuth));
            TPM_LoadKey2Resp loaded = new TPM_LoadKey2Resp();
            Assert.Equal(0u, TpmSession.GetInstance().SendTpmOrdinalUsingOIAP(new TPM_LoadKey2Req { ParentHandle = SRK, InKey = noAuth }, loaded, TpmConfig.GetInstance().ConfAdmin.SrkAuthData));
            TPM_MIGRATIONKEYAUTH migAuth;
            Assert.Equal(0u, _storage.AuthorizeMigrationKey((ushort)TPM_MIGRATE_SCHEME.TPM_MS_MIGRATE, new TPM_PUBKEY(noAuth.AlgorithmParms, noAuth.PubKey), out migAuth));
            TPM_KEY12 moving = _storage.CreateBindKey12(SRK, 1024, Auth, Auth);
            byte[] random, blob, converted;
            Assert.Equal(0u, _storage.CreateMigrationBlob(SRK, (ushort)TPM_MIGRATE_SCHEME.TPM_MS_MIGRATE, migAuth, moving.EncData, _storage.LoadKey2UsingOIAP(moving, SRK), out random, out blob));
            Assert.Equal(0u, _storage.ConvertMigrationBlob(loaded.InKeyHandle, blob, random, out converted));
            Assert.NotNull(converted);
            TPM_OwnerReadInternalPubResp srk = new TPM_OwnerReadInternalPubResp();
            try
            {
                TpmPipe.Ip = other;
                TpmGeneral.SendTpmOrdinal(new TPM_StartupReq { StartupType = 1 }, new TPM_StartupResp());
                Assert.Equal(0u, TpmSession.GetInstance().SendTpmOrdinalUsingOIAP(new TPM_OwnerReadInternalPubReq { KeyHandle = SRK }, srk, secret));
                migration.SrkPub = srk.PublicPortion.PubKey;
                TpmPipe.Ip = null;
                TpmStorage target = TpmStorage.GetMigrationInstance();
                uint authority = _storage.LoadKey2UsingOIAP(_storage.CreateMigrateKey12(SRK, 2048));
                // Rewrap: the source TPM wraps the key for the other TPM's SRK; migrate: through a migration authority key here.
                foreach (bool rewrap in new[] { true, false })
                {
                    TPM_KEY12 key = _storage.CreateBindKey12(SRK, 1024, Auth, Auth);
                    uint handle = _storage.LoadKey2UsingOIAP(key, SRK);
                    Assert.Equal(0u, rewrap ? _storage.ReWrapKey(srk.PublicPortion, SRK, _storage, null, handle, key)
                                            : _storage.Ms_MigrateKey(SRK, SRK, _storage, target, null, other, handle, key, authority));
                    // The other TPM loads the key under its SRK and unbinds with it.
                    migration.KeyList.Add(_storage.LoadedKeys[handle]);
                    TpmPipe.Ip = other;
                    uint moved = target.LoadKey2UsingOIAP(key, SRK, secret);
                    byte[] unbound;
                    Assert.Equal(0u, target.UnBind(moved, target.Bind(key, new byte[] { 7 }), out unbound));
                    Assert.Equal(new byte[] { 7 }, unbound);
                    TpmPipe.Ip = null;
                }
            }
            finally
            {
                TpmPipe.Ip = null;
                migration.IpAddress = null;
            }
            Assert.Empty(_log.Errors);
        }
    }

    /// <summary>Keeps the errors the jobs log (Error messages and failures).</summary>
    internal class JobLog : NullLogger, ILoggerStrategy
    {
        public readonly List<string> Errors = new List<string>();

        void ILoggerStrategy.LogMessage(string msg, Message.Severity severity) { if (severity == Message.Severity.Error) Errors.Add(msg); }
        void ILoggerStrategy.LogColoredMessage(string msg, Logger.MessageColor color, Message.Severity severity) { if (severity == Message.Severity.Error) Errors.Add(msg); }
        void ILoggerStrategy.AddFailureMessage(string format, params object[] param) { Errors.Add(format); }

        /// <summary>The swtpm on port in S1 with no resource left from earlier tests; messages go to the returned log.</summary>
        public static JobLog InS1(int port)
        {
            TpmGeneralConfig.Remote remote = TpmConfig.GetInstance().ConfGeneral.ConfigRemote;
            remote.IsRemote = true;
            remote.IpAddress = "127.0.0.1";
            remote.ListenPort = port;
            CreateSingletons();
            TpmAdmin admin = TpmAdmin.GetInstance();
            // a battery that failed half way leaves commands wrapped in its transport or sessions continued
            TpmSession.GetInstance().ForceTransportUse = false;
            TpmSession.GetInstance().ContinueSession = 0;
            Assert.Equal(0u, admin.TPMInit());
            Assert.Equal(0u, admin.SetToS1());
            TpmBasic.FlushAllResources();
            JobLog log = new JobLog();
            Logger.GetInstance().SetStrategy(log);
            return log;
        }

        /// <summary>As TpmTestTemplate's constructor: every command group exists before the first command.</summary>
        public static void CreateSingletons()
        {
            TpmAdmin.GetInstance();
            TpmSession.GetInstance();
            TpmReporting.GetInstance();
            TpmStorage.GetInstance();
            TpmCrypto.GetInstance();
        }

        /// <summary>A TpmBasic battery returns SUCCESS_CODE and logs no error but those starting with one of the known answers.</summary>
        public void Battery(Func<uint> battery, params string[] known)
        {
            Errors.Clear();
            uint rc = battery();
            List<string> errors = Errors.FindAll(e => !Array.Exists(known, e.StartsWith));
            Assert.True(rc == TpmRoutine.SUCCESS_CODE && errors.Count == 0, battery.Method.Name + ": " + string.Join(" | ", errors));
        }

        /// <summary>Extends pcr with TPM_SHA1Start and TPM_SHA1CompleteExtend.</summary>
        public static void Extend(uint pcr)
        {
            uint max;
            TPM_DIGEST hash, value;
            Assert.Equal(0u, TpmCrypto.GetInstance().SHA1Start(out max));
            Assert.Equal(0u, TpmCrypto.GetInstance().SHA1CompleteExtend(new byte[] { 1 }, pcr, out hash, out value));
        }
    }
}
