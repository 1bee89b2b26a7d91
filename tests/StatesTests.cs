using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using TPMConfig;
using TpmUtils;
using Xunit;
using TPM_RETURN_CODE = TpmOrdinals.DataEnum.TPM_RETURN_CODE._TPM_RETURN_CODE;

namespace Tests
{
    /// <summary>
    /// The eight TPM states and Flow.Test across them, on the dev platform (stubs/DevPlatform, a fresh emulator
    /// state) in a new directory made the current one: activation changes restart the platform.
    /// </summary>
    [Collection("TpmUtils")]
    public class StatesTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "states-" + Guid.NewGuid().ToString("N"));
        private readonly string _cwd = Environment.CurrentDirectory;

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

        private readonly TpmConfig _config = TpmConfig.GetInstance();
        private readonly TpmGeneralConfig _general;

        public StatesTests()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(_dir);
            File.Copy(Path.Combine(bin, "DevPlatform.exe"), Path.Combine(_dir, "DevPlatform.exe"));
            XDocument xml = XDocument.Load(Path.Combine(bin, "TpmConfigDevPlatform.xml"));
            xml.Root.Element("ConfGeneral").Element("DllPath").Value = "127.0.0.1:" + SwtpmFixture.FreePortPair();
            xml.Save(Path.Combine(_dir, "TpmConfigDevPlatform.xml"));
            Environment.CurrentDirectory = _dir;
            // The shipped dev platform settings (platform and operator secret) in the settings the singletons share.
            TpmConfig shipped;
            using (XmlReader reader = XmlReader.Create("TpmConfigDevPlatform.xml"))
                shipped = (TpmConfig)new XmlSerializer(typeof(TpmConfig)).Deserialize(reader);
            _general = _config.ConfGeneral;
            _config.ConfGeneral = shipped.ConfGeneral;
            _config.ConfAdmin.OperatorAuthData = shipped.ConfAdmin.OperatorAuthData;
            TpmGeneral.StartDevPlatform();
            TpmAdmin.GetInstance();
            TpmSession.GetInstance();
            TpmReporting.GetInstance();
            TpmStorage.GetInstance();
            TpmCrypto.GetInstance();
        }

        public void Dispose()
        {
            TpmGeneral.StopDevPlatform();
            _config.ConfGeneral = _general;
            Environment.CurrentDirectory = _cwd;
            Directory.Delete(_dir, true);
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
    }
}
