using System;
using System.Diagnostics;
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
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        private static int Run(string dir, string config, out string stderr)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "SampleTest.exe") + "\" " + config)
            { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void PassesOnTheDevPlatformAndRefusesAMissingConfiguration()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sampletest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.Copy(Path.Combine(Bin, "DevPlatform.exe"), Path.Combine(dir, "DevPlatform.exe"));
                XDocument config = XDocument.Load(Path.Combine(Bin, "TpmConfigDevPlatform.xml"));
                config.Root.Element("ConfGeneral").Element("DllPath").Value = "127.0.0.1:" + SwtpmFixture.FreePortPair();
                config.Save(Path.Combine(dir, "TpmConfigDevPlatform.xml"));

                string err;
                Assert.True(Run(dir, "TpmConfigDevPlatform.xml", out err) == 0, err);
                XElement status = XDocument.Load(Path.Combine(dir, "logs", "SampleTest.xml")).Root.Element("TEST_DETAILS").Element("test_final_status");
                Assert.Equal("PASS", status.Value.Trim());
                // again on the state the first run left: a TPM found owned
                Assert.True(Run(dir, "TpmConfigDevPlatform.xml", out err) == 0, err);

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
