/*
 * Runs one example TPM test from the command line. Main checks that its single argument names an
 * existing configuration file, then builds the test on that file. It runs Execute, disposes the
 * test and turns the report's Result into the exit code. Execute creates and loads a key, then
 * seals a random 20-byte secret under it. It unseals the secret, compares it with the original and
 * reads the ticks, adding a message for each outcome.
 */
using System;
using System.IO;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;
using TpmUtils;
using Utils;

namespace Example
{
    /// <summary>An example test case: a key, a sealed secret under it, and the TPM's ticks.</summary>
    public class SampleTest : TpmTestTemplate
    {
        public SampleTest(string configurationFileName)
            : base("SampleTest", "Creates and loads a key, seals and unseals a secret, reads the ticks", configurationFileName)
        {
        }

        public override void Execute()
        {
            TPM_KEY12 key = new TPM_KEY12();
            uint keyHandle;
            // A nonzero return code ends Execute here, because sealing needs keyHandle; Execute
            // itself adds no message in that case.
            if (CreateAndLoadKey12(key, out keyHandle) != 0)
            {
                return;
            }

            byte[] secret = new byte[20];
            new Random().NextBytes(secret);
            TPM_AUTHDATA dataAuth = new TPM_AUTHDATA();
            // The same dataAuth object serves both Seal and UnSeal (through its AuthData), so the
            // unseal uses the data authorization the seal set.
            TPM_STORED_GEN sealedData = _tpmStorage.Seal(keyHandle, dataAuth, 0, null, (uint)secret.Length, secret, true, true);
            // When Seal returns null, UnSeal is skipped and unsealed stays null, so the check
            // below reports the error instead of throwing.
            byte[] unsealed = sealedData == null ? null : _tpmStorage.UnSeal(keyHandle, sealedData, dataAuth.AuthData);
            if (unsealed != null && TpmGeneral.compareByteArrays(unsealed, secret))
                AddMessage("Secret sealed and unsealed", Message.Severity.Informational);
            else
                AddMessage("Sealing or unsealing the secret failed", Message.Severity.Error);

            TPM_CURRENT_TICKS ticks;
            uint rc = _tpmCrypto.GetTicks(out ticks);
            // A return code of 0 is logged as informational and any other value as an error;
            // ReturnCodeOutput renders the code into the message text.
            AddMessage("TPM_GetTicks: " + Common.ReturnCodeOutput(rc), rc == 0 ? Message.Severity.Informational : Message.Severity.Error);
        }

        /// <summary>SampleTest &lt;configuration file&gt;: exit code 0 when the report passes.</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SampleTest <configuration file>");
                return 1;
            }
            if (!File.Exists(args[0]))
            {
                Console.Error.WriteLine("SampleTest: configuration file not found: " + Path.GetFullPath(args[0]));
                return 1;
            }
            SampleTest test = new SampleTest(args[0]);
            try
            {
                test.Execute();
            }
            finally
            {
                // Dispose runs even when Execute throws; the exception then still leaves Main.
                test.Dispose();
            }
            // Result is read after Dispose. Anything other than PASS gives exit code 1, the same
            // code as a usage error.
            return test.Result == StatusCodes._PT_STATUS.PASS ? 0 : 1;
        }
    }
}
