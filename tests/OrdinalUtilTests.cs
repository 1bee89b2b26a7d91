/*
 * Runs OrdinalUtil.exe under Mono as a child process and checks its output and exit code. Mono
 * captures stdout, stderr and the exit code; Run fixes the program name. The test looks one entry
 * up by number and then by name and expects the same text, then expects exit code 1 and an error
 * message for an unknown number and for an empty argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class OrdinalUtilTests
    {
        /// <summary>Runs a program of the test folder under Mono in dir (null: the current one) to its end.</summary>
        internal static int Mono(string exe, string arguments, string dir, out string stdout, out string stderr)
        {
            // The program path is rooted at the test assembly's base directory and quoted so
            // spaces survive; the arguments are appended unquoted.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments)
            { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read synchronously, so a child
                // blocked on a full stderr pipe cannot deadlock the read of stdout.
                Task<string> err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                stderr = err.Result;
                // The exit code is read only after WaitForExit returns.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static int Run(string arg, out string stdout, out string stderr)
        {
            return Mono("OrdinalUtil.exe", arg, null, out stdout, out stderr);
        }

        [Fact]
        public void PrintsTheEntryByNumberAndNameAndRefusesOthers()
        {
            string byNumber, byName, err;
            // Stderr is the failure message, so a failing run shows why.
            Assert.True(Run("0x7A", out byNumber, out err) == 0, err);
            Assert.Contains("TPM_ORD_ActivateIdentity", byNumber);
            Assert.Contains("Duration: TPM_DURATION_TYPE_MEDIUM", byNumber);
            Assert.Contains("NumberKeyHandle: 1", byNumber);
            Assert.Equal(0, Run("TPM_ORD_ActivateIdentity", out byName, out err));
            // Lookup by number and by name must print identical text.
            Assert.Equal(byNumber, byName);

            string output;
            Assert.Equal(1, Run("0x999", out output, out err));
            Assert.Contains("[Error] bad ordinal 0x999", err);
            // An empty argument is refused with exit code 1 and usage text on stderr.
            Assert.Equal(1, Run("", out output, out err));
            Assert.Contains("usage", err);
        }
    }
}
