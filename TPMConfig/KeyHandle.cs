using System.Xml.Serialization;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;

namespace TPMConfig.TpmStorage
{
    /// <summary>A key the harness created or loaded, with the secrets needed to use it.</summary>
    [XmlInclude(typeof(TPM_KEY)), XmlInclude(typeof(TPM_KEY12))]
    public class KeyHandle
    {
        public TPM_KEY_GEN Key;
        public byte[] DataUsageAuth;
        public byte[] DataMigrationAuth;
        public TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE Payload = TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE.TPM_PT_ASYM;
        /// <summary>The key or one of its parents is bound to PCRs.</summary>
        public bool ParentPcrStatus;

        public KeyHandle() { }

        public KeyHandle(TPM_KEY_GEN key, byte[] usageAuth, byte[] migrationAuth)
        {
            Key = key;
            DataUsageAuth = usageAuth;
            DataMigrationAuth = migrationAuth;
        }

        public KeyHandle(TPM_KEY_GEN key, byte[] usageAuth, byte[] migrationAuth, TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE payload)
            : this(key, usageAuth, migrationAuth)
        {
            Payload = payload;
        }

        public KeyHandle(KeyHandle other)
            : this(other.Key, other.DataUsageAuth, other.DataMigrationAuth, other.Payload)
        {
            ParentPcrStatus = other.ParentPcrStatus;
        }
    }
}
