using System;
using System.Diagnostics;
using System.IO;
using TPMConfig;
using TPMConfig.TpmHim.Locality;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Utils;
using TpmUtils;
using TpmUtils.TpmHimRegisters;
using Utils;
using Xunit;

namespace Tests
{
    /// <summary>An swtpm and the TIS register stand-in in front of it, on RegisterPort.</summary>
    public class TisFixture : SwtpmFixture, IDisposable
    {
        private readonly Process _tis;

        public int RegisterPort { get; private set; }

        public TisFixture()
        {
            RegisterPort = FreePortPair();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TisDevice.exe");
            _tis = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + RegisterPort + " 127.0.0.1:" + Port)
            { UseShellExecute = false, RedirectStandardOutput = true });
            if (_tis.StandardOutput.ReadLine() != "ready") throw new InvalidOperationException("TisDevice did not start");
        }

        public new void Dispose()
        {
            if (!_tis.HasExited) _tis.Kill();
            _tis.WaitForExit(5000);
            _tis.Dispose();
            base.Dispose();
        }
    }

    /// <summary>The TIS register flows of TpmHimUtils, run by a test case on a local run.</summary>
    [Collection("TpmUtils")]
    public class TisTests : IClassFixture<TisFixture>, IDisposable
    {
        private class HimCase : TpmTestTemplate
        {
            public HimCase(string name) : base(name, "TIS register flows", null) { }
            public override void Execute() { }
        }

        private readonly LocalityRegisters _loc0;

        public TisTests(TisFixture tis)
        {
            TpmConfig c = TpmConfig.GetInstance();
            c.ConfGeneral.ConfigRemote.IsRemote = false;
            c.ConfGeneral.DllPath = "127.0.0.1:" + tis.Port;
            c.ConfHim.SiliconBaseAddress = 0xFED40000;
            c.ConfHim.RegisterPort = tis.RegisterPort;
            TpmHimUtils.MAXIMUM_DATA_BYTES_IN_VEN_TEST_ORDINAL = 40;
            // The registers' connection is made at their first use, from the settings above.
            _loc0 = LocalityRegisters.GetInstance(TPM_HIM_Locality.TPM_HIM_LOCALITY_0);
        }

        public void Dispose()
        {
            TpmConfig.GetInstance().ConfHim.LogHimRegisters = false;
            TpmConfig.GetInstance().ConfHim.RegisterPort = 0;
            Logger.GetInstance().SetStrategy(new NullLogger());
        }

        [Fact]
        public void LocalitiesAreGrantedAndHandedOverAndTheTestCaseReportsTheRegisters()
        {
            TpmConfig.GetInstance().ConfHim.LogHimRegisters = true;
            LocalityRegisters loc2 = LocalityRegisters.GetInstance(TPM_HIM_Locality.TPM_HIM_LOCALITY_2);
            HimCase test = new HimCase("TisLocalities");
            using (test)
            {
                Assert.True(TpmHimUtils.ActivateLocality(_loc0));    // none active: granted at once
                Assert.False(TpmHimUtils.ActivateLocality(_loc0));   // already active
                Assert.False(TpmHimUtils.ActivateLocality(loc2));    // locality 0 holds the TPM: 2 waits
                Assert.True(TpmHimUtils.IsPending(loc2));
                Assert.True(TpmHimUtils.IsPendingMe(_loc0));
                Assert.True(TpmHimUtils.ReleaseLocality(_loc0));     // handed over to 2
                Assert.True(TpmHimUtils.VerifyNonActiveLocality(_loc0));
                Assert.True(TpmHimUtils.CheckLocalityChangeInterrupt(true, new[] { loc2 }));
                Assert.True(TpmHimUtils.ReleaseLocality(loc2));
                Assert.False(TpmHimUtils.ReleaseLocality(loc2));     // neither active nor waiting
            }
            // At its end the test case activates locality 0 and writes its registers into the report.
            Assert.NotEqual(StatusCodes._PT_STATUS.FAIL, test.Result);
            string report = File.ReadAllText(Path.Combine("logs", "TisLocalities.txt"));
            Assert.Contains("TPM HIM Registers (Locality0)", report);
            Assert.Contains("activeLocality[5] = 1", report);
            Assert.Contains("did[16:31] = 1", report);
            Assert.Contains("vid[[0:15] = 4660", report);
            Assert.Contains("rid[0:4] = 1", report);
        }

        [Fact]
        public void CommandsRunThroughTheFifo()
        {
            HimCase test = new HimCase("TisFlows");
            using (test)
            {
                Assert.True(TpmHimUtils.ActivateLocality(_loc0, false));

                // A TPM command: idle, ready, reception, execution, completion; the response read
                // from the FIFO; back to idle.
                byte[] getRandom = Pack.ToBuffer(new TPM_GetRandomReq { bytesRequested = 16 }, true);
                Assert.True(TpmHimUtils.FromIdleToCompletion010(_loc0, getRandom));
                TPM_GetRandomResp random = new TPM_GetRandomResp();
                Assert.Equal(0u, Pack.ToObject(TpmHimUtils.ReadFromFIFORandomly(_loc0), random));
                Assert.Equal(16, random.RandomBytes.Length);
                Assert.True(TpmHimUtils.FromCompletionToIdle(_loc0));

                // The chip's echo, with a delay that keeps it in execution; the answer is compared.
                byte[] echo = TpmHimUtils.CreateSlowValidOrdinalBuffer(1000);
                Assert.True(TpmHimUtils.FromIdleToExecution(_loc0, echo));
                Assert.True(TpmHimUtils.EndFlowFromExecution(_loc0, echo));

                Assert.True(TpmHimUtils.Abort(_loc0));
                Assert.True(TpmHimUtils.ReleaseLocality(_loc0));
            }
            Assert.Equal(StatusCodes._PT_STATUS.PASS, test.Result);
        }
    }
}
