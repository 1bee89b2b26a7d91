using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class OrdinalUtilTests
    {
        private static int Run(string arg, out string stdout, out string stderr)
        {
            string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "OrdinalUtil.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + arg)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                stdout = p.StandardOutput.ReadToEnd();
                stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void PrintsTheEntryByNumberAndNameAndRefusesOthers()
        {
            string byNumber, byName, err;
            Assert.True(Run("0x7A", out byNumber, out err) == 0, err);
            Assert.Contains("TPM_ORD_ActivateIdentity", byNumber);
            Assert.Contains("Duration: TPM_DURATION_TYPE_MEDIUM", byNumber);
            Assert.Contains("NumberKeyHandle: 1", byNumber);
            Assert.Equal(0, Run("TPM_ORD_ActivateIdentity", out byName, out err));
            Assert.Equal(byNumber, byName);

            string output;
            Assert.Equal(1, Run("0x999", out output, out err));
            Assert.Contains("[Error] bad ordinal 0x999", err);
            Assert.Equal(1, Run("", out output, out err));
            Assert.Contains("usage", err);
        }
    }
}
