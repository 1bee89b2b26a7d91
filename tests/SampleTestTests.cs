using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The example test case as the README starts it: SampleTest.exe under Mono with the dev platform
    /// configuration, in a new directory (a fresh emulator state, then the state it left) with the dev platform
    /// on free ports.
    /// </summary>
    [Collection("TpmUtils")]
    public class SampleTestTests
    {
        private static int Run(string dir, string config, out string stderr)
        {
            string stdout;
            return OrdinalUtilTests.Mono("SampleTest.exe", config, dir, out stdout, out stderr);
        }

        [Fact]
        public void PassesOnTheDevPlatformAndRefusesAMissingConfiguration()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sampletest-" + Guid.NewGuid().ToString("N"));
            DevPlatformFixture.Prepare(dir);
            try
            {
                string err;
                Assert.True(Run(dir, "TpmConfigDevPlatform.xml", out err) == 0, err);
                XElement status = XDocument.Load(Path.Combine(dir, "logs", "SampleTest.xml")).Root.Element("TEST_DETAILS").Element("test_final_status");
                Assert.Equal("PASS", status.Value.Trim());
                // again on the state the first run left: a TPM found owned by the configuration's owner secret, so kept
                Assert.True(Run(dir, "TpmConfigDevPlatform.xml", out err) == 0, err);
                string report = File.ReadAllText(Path.Combine(dir, "logs", "SampleTest.txt"));
                Assert.Contains("Reset Lock Value done successfully", report);
                Assert.DoesNotContain("Clearing the TPM", report);

                Assert.Equal(1, Run(dir, "missing.xml", out err));
                Assert.Contains("configuration file not found", err);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
