using TPMConfig;
using TpmOrdinals.DataStructure;
using TpmUtils;
using Xunit;

namespace Tests
{
    /// <summary>TpmUtils jobs against a fresh swtpm, through the singletons a test case uses.</summary>
    [Collection("TpmUtils")]
    public class TpmUtilsSwtpmTests : IClassFixture<SwtpmFixture>
    {
        public TpmUtilsSwtpmTests(SwtpmFixture swtpm)
        {
            TpmGeneralConfig.Remote remote = TpmConfig.GetInstance().ConfGeneral.ConfigRemote;
            remote.IsRemote = true;
            remote.IpAddress = "127.0.0.1";
            remote.ListenPort = swtpm.Port;
            // As TpmTestTemplate's constructor: every command group exists before the first command.
            TpmAdmin.GetInstance();
            TpmSession.GetInstance();
            TpmReporting.GetInstance();
            TpmStorage.GetInstance();
            TpmCrypto.GetInstance();
        }

        [Fact]
        public void InitOwnershipTicksCounterAndEk()
        {
            TpmAdmin admin = TpmAdmin.GetInstance();
            Assert.Equal(0u, admin.TPMInit());
            TPM_CAP_VERSION_INFO version;
            Assert.Equal(0u, admin.GetTPMVersionInfo(out version));
            Assert.Equal(1, version.Version[0]);

            Assert.Equal(0u, admin.SetToS1());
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
    }
}
