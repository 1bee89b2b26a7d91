using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TPMConfig;
using TpmUtils;
using Utils;
using Xunit;
using TPM_RETURN_CODE = TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE;

namespace Tests
{
    /// <summary>The eight TPM states, and Flow.Test and TpmGeneral.TestInAllModeOfOperation across them, on the dev platform.</summary>
    [Collection("TpmUtils")]
    public class StatesTests : IClassFixture<DevPlatformFixture>
    {
        /// <summary>TPM_GetRandom needs an enabled, activated TPM (no owner); disabled is checked first.</summary>
        private class GetRandomFlow : Flow
        {
            private static readonly TPM_RETURN_CODE[] Expected = {
                TPM_RETURN_CODE.TPM_SUCCESS, TPM_RETURN_CODE.TPM_DISABLED, TPM_RETURN_CODE.TPM_DEACTIVATED, TPM_RETURN_CODE.TPM_DISABLED,
                TPM_RETURN_CODE.TPM_SUCCESS, TPM_RETURN_CODE.TPM_DISABLED, TPM_RETURN_CODE.TPM_DEACTIVATED, TPM_RETURN_CODE.TPM_DISABLED };

            public override TPM_RETURN_CODE[] ExecuteFlow()
            {
                byte[] random;
                Register(_tpmCrypto.GetRandom(20, out random));
                return ReturnValues;
            }

            // Flow.Test must also have put the TPM in the state it names.
            public override bool IsReturnValueOkay(int S, TPM_RETURN_CODE[] retValues)
            {
                return _tpmAdmin.IsTpmInSx(S, true) && retValues.Length == 1 && retValues[0] == Expected[S - 1];
            }
        }

        [Fact]
        public void SetsEveryStateAndTestsAFlowInThem()
        {
            TpmAdmin admin = TpmAdmin.GetInstance();
            Assert.Equal(0u, admin.TPMInit());
            GetRandomFlow flow = new GetRandomFlow();
            string[] names = { "Enabled - Active", "Disabled - Active", "Enabled - Inactive", "Disabled - Inactive" };
            for (int n = 1; n <= 8; n++)
            {
                Assert.Equal(0u, admin.SetToSx(n));
                Assert.True(admin.IsTpmInSx(n, true), "S" + n + ": " + admin.TpmState(true));
                Assert.Equal(names[(n - 1) % 4] + (n <= 4 ? " - Owned" : " - Unowned"), admin.TpmState(false));
            }

            Assert.Equal(new[] { true, true, true, true, true, true, true, true }, Flow.Test(flow));
            // only the owned states; the TPM stays in S3, the last one run
            Assert.Equal(new[] { true, true, true, true, false, false, false, false }, Flow.Test(flow, true));
            Assert.True(admin.IsTpmInSx(3, true));
        }

        [Fact]
        public void TestsOrdinalsInEveryState()
        {
            // Each ordinal in S1..S8 against the ordinal table: an error is logged where the TPM's answer contradicts it.
            TpmAdmin admin = TpmAdmin.GetInstance();
            Assert.Equal(0u, admin.TPMInit());
            JobLog log = new JobLog();
            Logger.GetInstance().SetStrategy(log);
            // no authorisation: needs an enabled, active TPM, with or without owner
            TPM_GetRandomResp random = new TPM_GetRandomResp();
            TpmGeneral.TestInAllModeOfOperation(new TPM_GetRandomReq { bytesRequested = 4 }, random);
            Assert.Equal((uint)TPM_RETURN_CODE.TPM_DISABLED, random.ReturnCode);
            // owner authorisation over OIAP (the session of the request names the type): needs the owner as well
            TPM_GetCapabilityOwnerReq req = new TPM_GetCapabilityOwnerReq();
            req.Trailer1.AuthHandle = TpmSession.GetInstance().CreateOIAP();
            TPM_GetCapabilityOwnerResp owner = new TPM_GetCapabilityOwnerResp();
            TpmGeneral.TestInAllModeOfOperation(req, owner, TpmConfig.GetInstance().ConfAdmin.OwnerAuthData);
            Assert.Equal((uint)TPM_RETURN_CODE.TPM_DISABLED, owner.ReturnCode);
            Assert.True(admin.IsTpmInSx(8, true));
            Assert.Empty(log.Errors);
        }
    }
}
