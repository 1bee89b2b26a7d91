/*
 * Defines TPM 1.2 algorithm ids, key usages, schemes, key flags, auth usage, migration and payload
 * types, delegation permission bits and family-table values. Several classes pair a nested enum
 * with consts of the same name and value, so code can use either a typed value or a plain number.
 * The permission and flag enums are bit masks: members are combined with OR into one uint and
 * tested with AND. eTableFlags also holds inverted masks that clear a flag when ANDed in.
 */
namespace TpmOrdinals.DataType
{
    /// <summary>
    /// Only FALSE is defined; the byte underlying type matches the one-byte TPM boolean.
    /// </summary>
    public enum BOOL : byte
    {
        FALSE = 0x00
    }

    /// <summary>Algorithm ids (TPM_ALGORITHM_ID, Part 2 §4.8).</summary>
    public class TPM_ALGORITHM_ID
    {
        public enum _TPM_ALGORITHM_ID : uint
        {
            TPM_ALG_RSA = 0x00000001,
            TPM_ALG_DES = 0x00000002,
            TPM_ALG_3DES = 0x00000003,
            TPM_ALG_SHA = 0x00000004,
            TPM_ALG_HMAC = 0x00000005,
            TPM_ALG_AES128 = 0x00000006,
            /// <summary>
            /// TPM_ALG_AES repeats 6, the value of TPM_ALG_AES128; either name parses to the same
            /// value, and which name Enum.ToString shows for 6 is not fixed.
            /// </summary>
            TPM_ALG_AES = 0x00000006,
            TPM_ALG_MGF1 = 0x00000007,
            TPM_ALG_AES192 = 0x00000008,
            TPM_ALG_AES256 = 0x00000009,
            TPM_ALG_XOR = 0x0000000A
        }

        /// <summary>
        /// TPM_ALG_RSA is repeated as a uint const for uint fields such as
        /// TPM_TRANSPORT_PUBLIC.AlgId.
        /// </summary>
        public const uint TPM_ALG_RSA = 0x00000001;
    }

    /// <summary>Key usages (TPM_KEY_USAGE, Part 2 §5.8) and the encryption/signature schemes (§5.8.1).</summary>
    public class TPM_KEY_USAGE
    {
        /// <summary>
        /// Key usages occupy 0x0010 to 0x0016, one value per kind of key.
        /// </summary>
        public enum _TPM_KEY_USAGE : ushort
        {
            TPM_KEY_SIGNING = 0x0010,
            TPM_KEY_STORAGE = 0x0011,
            TPM_KEY_IDENTITY = 0x0012,
            TPM_KEY_AUTHCHANGE = 0x0013,
            TPM_KEY_BIND = 0x0014,
            TPM_KEY_LEGACY = 0x0015,
            TPM_KEY_MIGRATE = 0x0016
        }

        /// <summary>
        /// These nested schemes are types distinct from
        /// TpmOrdinals.DataStructure.TPM_ENC_SCHEME._TPM_ENC_SCHEME despite equal values, so moving
        /// a value between them needs a cast.
        /// </summary>
        public enum _TPM_ENC_SCHEME : ushort
        {
            TPM_ES_NONE = 0x0001,
            TPM_ES_RSAESPKCSv15 = 0x0002,
            TPM_ES_RSAESOAEP_SHA1_MGF1 = 0x0003,
            TPM_ES_SYM_CTR = 0x0004,
            TPM_ES_SYM_OFB = 0x0005
        }

        public enum _TPM_SIG_SCHEME : ushort
        {
            TPM_SS_NONE = 0x0001,
            TPM_SS_RSASSAPKCS1v15_SHA1 = 0x0002,
            TPM_SS_RSASSAPKCS1v15_DER = 0x0003,
            TPM_SS_RSASSAPKCS1v15_INFO = 0x0004
        }

        /// <summary>
        /// The consts repeat the _TPM_KEY_USAGE values as plain ushorts for ushort fields.
        /// </summary>
        public const ushort TPM_KEY_SIGNING = 0x0010;
        public const ushort TPM_KEY_STORAGE = 0x0011;
        public const ushort TPM_KEY_IDENTITY = 0x0012;
        public const ushort TPM_KEY_AUTHCHANGE = 0x0013;
        public const ushort TPM_KEY_BIND = 0x0014;
        public const ushort TPM_KEY_LEGACY = 0x0015;
        public const ushort TPM_KEY_MIGRATE = 0x0016;
    }

    /// <summary>Key flags (TPM_KEY_FLAGS, Part 2 §5.10).</summary>
    public class TPM_KEY_FLAGS
    {
        /// <summary>
        /// Flags are single bits ORed together: MIGRATABLE | VOLATILE = 0x2 | 0x4 = 0x6.
        /// </summary>
        public enum _TPM_KEY_FLAGS : uint
        {
            MIGRATABLE = 0x00000002,
            VOLATILE = 0x00000004,
            MIGRATEAUTHORITY = 0x00000010,
            // Not a TPM 1.2 flag: the harness strips it from random flags; value chosen (first reserved bit).
            LOCAL = 0x00000020
        }
    }

    /// <summary>Auth data usage (TPM_AUTH_DATA_USAGE, Part 2 §5.9).</summary>
    public class TPM_AUTH_DATA_USAGE
    {
        public enum _TPM_AUTH_DATA_USAGE : byte
        {
            TPM_AUTH_NEVER = 0x00,
            TPM_AUTH_ALWAYS = 0x01,
            /// <summary>
            /// 0x11 shares bit 0 with TPM_AUTH_ALWAYS, so testing usage &amp; 0x01 cannot tell them
            /// apart; compare whole values.
            /// </summary>
            PRIVATE = 0x11          // TPM_AUTH_PRIV_USE_ONLY
        }

        public const byte TPM_AUTH_NEVER = 0x00;
    }

    /// <summary>Migration schemes (TPM_MIGRATE_SCHEME, Part 2 §4.7).</summary>
    public enum TPM_MIGRATE_SCHEME : ushort
    {
        TPM_MS_MIGRATE = 0x0001,
        TPM_MS_REWRAP = 0x0002,
        TPM_MS_RESTRICT_MIGRATE = 0x0004
    }

    /// <summary>Payload types (TPM_PAYLOAD_TYPE, Part 2 §4.2).</summary>
    public class TPM_PAYLOAD_TYPE
    {
        /// <summary>
        /// Payload types are byte-sized; TPM_BOUND_DATA.Payload stores TPM_PT_BIND (0x02).
        /// </summary>
        public enum _TPM_PAYLOAD_TYPE : byte
        {
            TPM_PT_ASYM = 0x01,
            TPM_PT_BIND = 0x02,
            TPM_PT_MIGRATE_RESTRICTED = 0x06,
            TPM_PT_MIGRATE_EXTERNAL = 0x07
        }
    }

    /// <summary>Owner permission bits (per1, Part 2 §20.2.1) of the ordinals the harness tests.</summary>
    public class TPM_OWNER_PERMISSION_SETTING
    {
        /// <summary>
        /// Each member is one bit, 1u &lt;&lt; n; a per1 mask is the OR of the granted ones, e.g.
        /// Delegate_Manage | OwnerClear = 0x4 | 0x10000 = 0x10004. Bits 0, 6, 7, 19 to 21, 23, 30
        /// and 31 have no member here.
        /// </summary>
        public enum _TPM_OWNER_PERMISSION_SETTING : uint
        {
            TPM_DELEGATE_Delegate_CreateOwnerDelegation = 1u << 1,
            TPM_DELEGATE_Delegate_Manage = 1u << 2,
            TPM_DELEGATE_ReleaseCounterOwner = 1u << 3,
            TPM_DELEGATE_CreateCounter = 1u << 4,
            TPM_DELEGATE_Delegate_UpdateVerification = 1u << 5,
            TPM_DELEGATE_DisablePubekRead = 1u << 8,
            TPM_DELEGATE_OwnerReadPubek = 1u << 9,
            TPM_DELEGATE_ActivateIdentity = 1u << 10,
            TPM_DELEGATE_MakeIdentity = 1u << 11,
            TPM_DELEGATE_SetCapability = 1u << 12,
            TPM_DELEGATE_OwnerSetDisable = 1u << 13,
            TPM_DELEGATE_NV_DefineSpace = 1u << 14,
            TPM_DELEGATE_DisableOwnerClear = 1u << 15,
            TPM_DELEGATE_OwnerClear = 1u << 16,
            TPM_DELEGATE_ResetLockValue = 1u << 17,
            TPM_DELEGATE_OwnerReadInternalPub = 1u << 18,
            TPM_DELEGATE_AuthorizeMigrationKey = 1u << 22,
            TPM_DELEGATE_Delegate_LoadOwnerDelegation = 1u << 24,
            TPM_DELEGATE_NV_ReadValue = 1u << 25,
            TPM_DELEGATE_CMK_CreateTicket = 1u << 26,
            TPM_DELEGATE_NV_WriteValue = 1u << 27,
            TPM_DELEGATE_CMK_ApproveMA = 1u << 28,
            TPM_DELEGATE_DirWriteAuth = 1u << 29
        }
    }

    /// <summary>Key permission bits (per1, Part 2 §20.2.3).</summary>
    public class TPM_KEY_PERMISSION_SETTING
    {
        /// <summary>
        /// Bits 0 through 28 are each assigned once; LoadKey | Sign gives 0x1 | 0x4000 = 0x4001.
        /// </summary>
        public enum _TPM_KEY_PERMISSION_SETTING : uint
        {
            TPM_KEY_DELEGATE_LoadKey = 1u << 0,
            TPM_KEY_DELEGATE_Seal = 1u << 1,
            TPM_KEY_DELEGATE_Unseal = 1u << 2,
            TPM_KEY_DELEGATE_Quote = 1u << 3,
            TPM_KEY_DELEGATE_UnBind = 1u << 4,
            TPM_KEY_DELEGATE_GetPubKey = 1u << 5,
            TPM_KEY_DELEGATE_ChangeAuth = 1u << 6,
            TPM_KEY_DELEGATE_CreateKeyDelegation = 1u << 7,
            TPM_KEY_DELEGATE_ConvertMigrationBlob = 1u << 8,
            TPM_KEY_DELEGATE_CreateMigrationBlob = 1u << 9,
            TPM_KEY_DELEGATE_CMK_CreateBlob = 1u << 10,
            TPM_KEY_DELEGATE_CreateWrapKey = 1u << 11,
            TPM_KEY_DELEGATE_CertifyKey = 1u << 12,
            TPM_KEY_DELEGATE_CertifyKey2 = 1u << 13,
            TPM_KEY_DELEGATE_Sign = 1u << 14,
            TPM_KEY_DELEGATE_GetAuditDigestSigned = 1u << 15,
            TPM_KEY_DELEGATE_ActivateIdentity = 1u << 16,
            TPM_KEY_DELEGATE_MakeIdentity = 1u << 17,
            TPM_KEY_DELEGATE_Sealx = 1u << 18,
            TPM_KEY_DELEGATE_Quote2 = 1u << 19,
            TPM_KEY_DELEGATE_ReleaseTransportSigned = 1u << 20,
            TPM_KEY_DELEGATE_EstablishTransport = 1u << 21,
            TPM_KEY_DELEGATE_LoadKey2 = 1u << 22,
            TPM_KEY_DELEGATE_MigrateKey = 1u << 23,
            TPM_KEY_DELEGATE_CMK_CreateKey = 1u << 24,
            TPM_KEY_DELEGATE_ChangeAuthAsymFinish = 1u << 25,
            TPM_KEY_DELEGATE_ChangeAuthAsymStart = 1u << 26,
            TPM_KEY_DELEGATE_TickStampBlob = 1u << 27,
            TPM_KEY_DELEGATE_CMK_ConvertMigration = 1u << 28
        }
    }

    /// <summary>opCode of TPM_Delegate_Manage (Part 2 §20.3).</summary>
    public enum eFamilyOpCode : uint
    {
        /// <summary>
        /// The enum is uint, four bytes wide, and its values 1 to 4 each name one family operation.
        /// </summary>
        TPM_FAMILY_CREATE = 0x00000001,
        TPM_FAMILY_ENABLE = 0x00000002,
        TPM_FAMILY_ADMIN = 0x00000003,
        TPM_FAMILY_INVALIDATE = 0x00000004
    }

    /// <summary>Family table flags (TPM_FAMILY_FLAGS) and the masks that clear them.</summary>
    public enum eTableFlags : uint
    {
        /// <summary>
        /// ENABLED and ADMIN are bits 0 and 1 of the family flags.
        /// </summary>
        TPM_FAMFLAG_ENABLED = 0x00000001,
        TPM_FAMFLAG_ADMIN = 0x00000002,         // TPM_DELEGATE_ADMIN_LOCK
        /// <summary>
        /// 0xFFFFFFFE is ~ENABLED: ANDing it clears bit 0 only, so flags 0x3 become 0x2.
        /// </summary>
        TPM_FAMFLAG_DISABLED = 0xFFFFFFFE,
        /// <summary>
        /// 0xFFFFFFFD is ~ADMIN: flags 0x3 ANDed with it give 0x1, leaving ENABLED set.
        /// </summary>
        TPM_FAMFLAG_NOADMIN = 0xFFFFFFFD
    }
}
