using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Tddl;

namespace TPMConfig
{
    /// <summary>
    /// The test's settings and what the harness knows of the TPM's state. GetInstance reads the
    /// configuration file named by the running test (Utils.TestTemplate) with the XmlSerializer,
    /// root element TpmConfig; a file that is not there gives the defaults.
    /// </summary>
    [XmlRoot("TpmConfig")]
    public class TpmConfig
    {
        public const uint SRK_RESERVED_HANDLE = 0x40000000;   // TPM_KH_SRK
        public const uint EK_RESERVED_HANDLE = 0x40000006;    // TPM_KH_EK

        public enum DebugLevel : uint { DEBUG_LEVEL_FUNCTIONS_RESULTS = 2 }

        private static TpmConfig _instance;
        private static string _loadedFile;

        // The pipe's register calls go to the register interface the current settings name.
        static TpmConfig() { TpmPipe.RegisterPort = () => GetInstance().ConfHim.RegisterPort; }

        public TpmGeneralConfig ConfGeneral = new TpmGeneralConfig();
        public TpmAdminConfig ConfAdmin = new TpmAdminConfig();
        public TpmSessionConfig ConfSession = new TpmSessionConfig();
        public TpmCryptoConfig ConfCrypto = new TpmCryptoConfig();
        public TpmReportingConfig ConfReporting = new TpmReportingConfig();
        public TpmStorageConfig ConfStorage = new TpmStorageConfig();
        public TpmHimConfig ConfHim = new TpmHimConfig();
        public TpmMigrationConfig ConfMigration = new TpmMigrationConfig();

        /// <summary>
        /// The file is read again only when the test names another file than the one read last;
        /// the state kept in the instance lives as long as that.
        /// </summary>
        public static TpmConfig GetInstance()
        {
            string file = Utils.TestTemplate.ConfigurationFileName;
            if (_instance == null || (file != null && file != _loadedFile))
            {
                _loadedFile = file;
                if (file != null && File.Exists(file))
                {
                    using (FileStream fs = File.OpenRead(file))
                        _instance = (TpmConfig)new XmlSerializer(typeof(TpmConfig)).Deserialize(fs);
                }
                else
                {
                    _instance = new TpmConfig();
                }
            }
            return _instance;
        }
    }

    public class TpmGeneralConfig
    {
        public uint DebugLevel;
        public bool Test;
        public bool Infineon;
        public bool Vista;
        public bool Deprecated;
        public string DllPath = "";
        public DriverDirect.DRIVER_INTERFACE DriverInterface;
        public Remote ConfigRemote = new Remote();
        public DevPlatform ConfigDevPlatform = new DevPlatform();

        public class Remote
        {
            /// <summary>G3 (power off and on) is the default.</summary>
            public enum RESTART_TYPE { G3, SHORT_POWER_DOWN }

            public bool IsRemote;
            public string IpAddress;
            public int ListenPort;          // TPM command port; its control channel is the next one
            public int Timeout;
            public string DllPathOnRemoteMachine;
            public bool Aps;
            public string ImagePath;
            public RESTART_TYPE RestartType;
        }

        public class DevPlatform
        {
            public bool IsDevPlatform;
            public string AppName;
            public string WorkingDir;
            public string CleanFlashImage;
            public string WorkingFlashImage;
        }
    }

    public class TpmAdminConfig
    {
        public int TpmState = 1;
        public bool PkTpm;
        public string FwVersion;
        public byte[] OwnerAuthData;
        public byte[] SrkAuthData;
        public byte[] OperatorAuthData;
        public TPM_STORE_PUBKEY SrkPub;
    }

    public class TpmSessionConfig
    {
        public bool Transport;
        public uint TransportAttributes;
        public bool IsBackupOwnerInstalled;
        public byte[] BackupOwnerAuthData;
    }

    public class TpmCryptoConfig
    {
        /// <summary>The counters the harness created, by handle, with their auth data.</summary>
        [XmlIgnore]
        public Dictionary<uint, TPM_AUTHDATA> CounterStore = new Dictionary<uint, TPM_AUTHDATA>();
        [XmlIgnore]
        public TPM_CURRENT_TICKS CurrentTick = new TPM_CURRENT_TICKS();

        /// <summary>A cleared TPM has released every monotonic counter.</summary>
        public void GotClear()
        {
            CounterStore.Clear();
        }
    }

    public class TpmReportingConfig
    {
        public byte Locality;
        public TPM_DIGEST[] PcrValues;
        public TPM_STORE_PUBKEY EKPubKey;
    }

    public class TpmStorageConfig
    {
        /// <summary>Keys loaded in the TPM, by handle. TpmStorage works on this very dictionary.</summary>
        [XmlIgnore]
        public Dictionary<uint, TpmStorage.KeyHandle> LoadedKeys = new Dictionary<uint, TpmStorage.KeyHandle>();
        public List<TpmStorage.KeyHandle> KeyList = new List<TpmStorage.KeyHandle>();
        public uint NoOwnerNvWrite;

        /// <summary>
        /// Called after TPM_TakeOwnership (a new SRK) and after a clear: the keys under the old
        /// SRK are gone (the collections are emptied in place, TpmStorage holds them), and a clear
        /// sets noOwnerNVWrite back to 0.
        /// </summary>
        public void GotClear()
        {
            LoadedKeys.Clear();
            KeyList.Clear();
            NoOwnerNvWrite = 0;
        }
    }

    public class TpmHimConfig
    {
        public bool IsFPGA;
        public uint FpgaBaseAddress;
        public uint SiliconBaseAddress;
        public bool LogHimRegisters;
        /// <summary>Port of the TIS register interface on the TPM's host (0: none); the registers sit at the base addresses above.</summary>
        public int RegisterPort;
    }

    /// <summary>The TPM of the migration machine; by default the same as the main one.</summary>
    public class TpmMigrationConfig
    {
        public string IpAddress;
        public string DllPathOnMigrationMachine;
        public byte[] OwnerAuthData;
        public byte[] SrkAuthData;
        public TPM_STORE_PUBKEY SrkPub;
        [XmlIgnore]
        public Dictionary<uint, TpmStorage.KeyHandle> LoadedKeys = new Dictionary<uint, TpmStorage.KeyHandle>();
        public List<TpmStorage.KeyHandle> KeyList = new List<TpmStorage.KeyHandle>();
    }
}
