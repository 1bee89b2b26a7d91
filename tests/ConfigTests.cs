/*
 * Checks how TpmConfig is filled from a configuration file. A Named test, constructed and at once
 * disposed, names the file, and the tests then inspect TpmConfig.GetInstance(). Each test instance
 * gets its own temp directory, removed in Dispose after the process-wide Logger is reset to a
 * NullLogger. The cases are the shipped file, a file the test serializes itself and then clears
 * through GotClear, and a file that does not exist.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TPMConfig;
using TpmOrdinals.DataStructure;
using Utils;
using Xunit;
using KeyHandle = TPMConfig.TpmStorage.KeyHandle;

// The Logger, TpmConfig and the test's configuration file name are process-wide: tests that
// touch them must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps directories apart, since xunit builds a new instance for
        /// each Fact.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "config-tests-" + Guid.NewGuid().ToString("N"));

        private class Named : TestTemplate
        {
            public Named(string file) : base("ConfigTests", "configuration", file) { }
            public override void Execute() { }
        }

        public ConfigTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            Logger.GetInstance().SetStrategy(new NullLogger());
            // The recursive delete also removes any file a test wrote there.
            Directory.Delete(_dir, true);
        }

        /// <summary>What a test run gets: the test names the file, TpmConfig reads it.</summary>
        private static TpmConfig Load(string file)
        {
            // Only construction and disposal matter here; Execute is never called.
            using (new Named(file)) { }
            return TpmConfig.GetInstance();
        }

        [Fact]
        public void ShippedFileDescribesTheLocalEmulator()
        {
            // The shipped TpmConfig.xml is read from the test binaries' directory.
            TpmConfig c = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TpmConfig.xml"));
            TpmGeneralConfig.Remote r = c.ConfGeneral.ConfigRemote;
            Assert.True(r.IsRemote);
            Assert.Equal("127.0.0.1", r.IpAddress);
            Assert.Equal(2321, r.ListenPort);
            Assert.Equal(TpmGeneralConfig.Remote.RESTART_TYPE.G3, r.RestartType);
            Assert.True(r.Timeout > 0);
            Assert.Equal(1u, c.ConfGeneral.DebugLevel);
            Assert.Equal(1, c.ConfAdmin.TpmState);
            Assert.False(c.ConfHim.IsFPGA);
            Assert.False(c.ConfGeneral.ConfigDevPlatform.IsDevPlatform);
            Assert.Equal(24, c.ConfReporting.PcrValues.Length);
            Assert.Equal(new byte[20], c.ConfReporting.PcrValues[0].Digest);
            Assert.Equal(0xFF, c.ConfReporting.PcrValues[17].Digest[19]);
        }

        [Fact]
        public void FileWrittenByTheTestIsReadAndGotClearForgetsKeysAndCounters()
        {
            TpmConfig w = new TpmConfig();
            w.ConfGeneral.ConfigRemote.IsRemote = false;
            w.ConfGeneral.DllPath = "127.0.0.1:2321";
            w.ConfReporting.Locality = 3;
            w.ConfAdmin.TpmState = 5;
            TPM_KEY12 key = new TPM_KEY12();
            key.EncData = new byte[] { 1, 2, 3 };
            w.ConfStorage.KeyList.Add(new KeyHandle(key, new byte[] { 7, 7 }, new byte[] { 9 }));
            string file = Path.Combine(_dir, "other.xml");
            // XmlSerializer writes the same shape the load reads back, so this round trip checks
            // the serialized form.
            using (FileStream fs = File.Create(file))
                new XmlSerializer(typeof(TpmConfig)).Serialize(fs, w);

            TpmConfig c = Load(file);
            Assert.False(c.ConfGeneral.ConfigRemote.IsRemote);
            Assert.Equal("127.0.0.1:2321", c.ConfGeneral.DllPath);
            Assert.Equal(3, c.ConfReporting.Locality);
            Assert.Equal(5, c.ConfAdmin.TpmState);
            // Assert.Single fails unless the list holds exactly one entry and returns that entry.
            KeyHandle k = Assert.Single(c.ConfStorage.KeyList);
            Assert.IsType<TPM_KEY12>(k.Key);
            Assert.Equal(new byte[] { 1, 2, 3 }, k.Key.EncData);
            Assert.Equal(new byte[] { 7, 7 }, k.DataUsageAuth);
            Assert.Same(c, TpmConfig.GetInstance());   // the same file is not read again

            // State the harness writes, then a cleared TPM.
            var keys = c.ConfStorage.KeyList;
            // These lines put state into the loaded keys, the NV write count and the counter store
            // so that each GotClear has something to empty.
            c.ConfStorage.LoadedKeys[0x40000000] = new KeyHandle(k);
            c.ConfStorage.NoOwnerNvWrite = 12;
            c.ConfCrypto.CounterStore[5] = new TPM_AUTHDATA(new byte[20]);
            c.ConfStorage.GotClear();
            c.ConfCrypto.GotClear();
            Assert.Empty(c.ConfStorage.LoadedKeys);
            Assert.Empty(c.ConfStorage.KeyList);
            // The Same assertion shows that KeyList is emptied in place, not swapped for a new
            // list.
            Assert.Same(keys, c.ConfStorage.KeyList);   // TpmStorage works on the same list
            Assert.Equal(0u, c.ConfStorage.NoOwnerNvWrite);
            Assert.Empty(c.ConfCrypto.CounterStore);
        }

        [Fact]
        public void MissingFileGivesTheDefaults()
        {
            // The temp directory is empty, so this file does not exist; the asserted values are
            // what a run gets with no file.
            TpmConfig c = Load(Path.Combine(_dir, "none.xml"));
            Assert.False(c.ConfGeneral.ConfigRemote.IsRemote);
            Assert.Null(c.ConfGeneral.ConfigRemote.IpAddress);
            Assert.Equal(1, c.ConfAdmin.TpmState);
            Assert.Equal(0, c.ConfReporting.Locality);
            Assert.Empty(c.ConfStorage.KeyList);
            Assert.Empty(c.ConfCrypto.CounterStore);
        }
    }
}
