namespace TpmOrdinals.DataEnum
{
    /// <summary>Physical presence bits (TPM_PHYSICAL_PRESENCE, Part 2 §4.9).</summary>
    public class TPM_PHYSICAL_PRESENCE
    {
        public enum _TPM_PHYSICAL_PRESENCE : ushort
        {
            TPM_PHYSICAL_PRESENCE_PRESENT = 0x0008,
            TPM_PHYSICAL_PRESENCE_CMD_ENABLE = 0x0020
        }

        public const ushort TPM_PHYSICAL_PRESENCE_PRESENT = 0x0008;
        public const ushort TPM_PHYSICAL_PRESENCE_NOTPRESENT = 0x0010;
        public const ushort TPM_PHYSICAL_PRESENCE_CMD_ENABLE = 0x0020;
    }

    /// <summary>Startup types (TPM_STARTUP_TYPE, Part 2 §4.5).</summary>
    public class TPM_STARTUP_TYPE
    {
        public enum _TPM_STARTUP_TYPE : ushort
        {
            TPM_ST_CLEAR = 0x0001,
            TPM_ST_STATE = 0x0002,
            TPM_ST_DEACTIVATED = 0x0003
        }

        public const ushort TPM_ST_CLEAR = 0x0001;
        public const ushort TPM_ST_STATE = 0x0002;
    }

    /// <summary>Structure tags (TPM_STRUCTURE_TAG, Part 2 §3.1), plus the command tag the code reads as RQU_COMMAND.</summary>
    public enum TPM_STRUCTURE_TAG : ushort
    {
        TPM_TAG_CONTEXTBLOB = 0x0001,
        TPM_TAG_SIGNINFO = 0x0005,
        TPM_TAG_PCR_INFO_LONG = 0x0006,
        TPM_TAG_EK_BLOB = 0x000C,
        TPM_TAG_COUNTER_VALUE = 0x000E,
        TPM_TAG_TRANSPORT_INTERNAL = 0x000F,
        TPM_TAG_TRANSPORT_LOG_IN = 0x0010,
        TPM_TAG_TRANSPORT_LOG_OUT = 0x0011,
        TPM_TAG_CURRENT_TICKS = 0x0014,
        TPM_TAG_STORED_DATA12 = 0x0016,
        TPM_TAG_NV_ATTRIBUTES = 0x0017,
        TPM_TAG_NV_DATA_PUBLIC = 0x0018,
        TPM_TAG_DELEGATIONS = 0x001A,
        TPM_TAG_DELEGATE_PUBLIC = 0x001B,
        TPM_TAG_TRANSPORT_AUTH = 0x001D,
        TPM_TAG_TRANSPORT_PUBLIC = 0x001E,
        TPM_TAG_PERMANENT_FLAGS = 0x001F,
        TPM_TAG_STCLEAR_FLAGS = 0x0020,
        TPM_TAG_FAMILY_TABLE_ENTRY = 0x0025,
        TPM_TAG_DELEGATE_SENSITIVE = 0x0026,
        TPM_TAG_DELG_KEY_BLOB = 0x0027,
        TPM_TAG_KEY12 = 0x0028,
        TPM_TAG_CERTIFY_INFO2 = 0x0029,
        TPM_TAG_DELEGATE_OWNER_BLOB = 0x002A,
        TPM_TAG_EK_BLOB_ACTIVATE = 0x002B,
        TPM_TAG_DAA_ISSUER = 0x002F,
        TPM_TAG_CAP_VERSION_INFO = 0x0030,
        TPM_TAG_QUOTE_INFO2 = 0x0036,
        TPM_TAG_DA_INFO = 0x0037,
        TPM_TAG_DA_INFO_LIMITED = 0x0038,
        TPM_TAG_DA_ACTION_TYPE = 0x0039,
        RQU_COMMAND = 0x00C1
    }

    /// <summary>Key control bits (TPM_KEY_CONTROL, Part 2 §5.11).</summary>
    public enum TPM_KEY_CONTROL : uint
    {
        TPM_KEY_CONTROL_OWNER_EVICT = 0x00000001
    }

    /// <summary>Entity types of the delegation blobs and rows (TPM_ET_DEL_*).</summary>
    public enum TPM_ET : ushort
    {
        _TPM_ET_DELEGATE_OWNER = 0x0007,    // TPM_ET_DEL_OWNER_BLOB
        _TPM_ET_DELEGATE_ROW = 0x0008,      // TPM_ET_DEL_ROW
        _TPM_ET_DELEGATE = 0x0009           // TPM_ET_DEL_KEY_BLOB
    }

    /// <summary>TPM_DELEGATIONS delegateType (Part 2 §20.2).</summary>
    public enum TPM_DEL_TYPE : uint
    {
        _TPM_DEL_OWNER_BITS = 0x00000001,
        _TPM_DEL_KEY_BITS = 0x00000002
    }

    /// <summary>Key handles the harness never evicts: TPM_KH_SRK, TPM_KH_EK and its own preloaded keys.</summary>
    public enum TPM_RESOURCE : uint
    {
        SRK = 0x40000000,
        Keyhandle_ek = 0x40000006,
        // Harness handles with no spec value: chosen above the reserved TPM_KH_* range, never issued by a TPM.
        KEYHANDLE_SIGN = 0x40000010,
        KEYHANDLE_STORAGE = 0x40000011,
        KEYHANDLE_BIND = 0x40000012,
        KEYHANDLE_LEGACY = 0x40000013,
        KEYHANDLE_MIGRATE = 0x40000014
    }

    public enum TPM_ALGORITHM : uint
    {
        TPM_ALG_RSA = 0x00000001
    }

    public enum TPM_AUTH_USAGE : byte
    {
        TPM_AUTH_ALWAYS = 0x01
    }

    public enum TPM_KEY_FLAG : uint
    {
        TPM_KEY_MIGRATABLE = 0x00000002
    }

    /// <summary>TPM_LOCALITY_SELECTION.</summary>
    public enum TPM_LOCALITY : byte
    {
        ALL = 0x1F
    }

    public static class TPM_SIZEOF
    {
        public const uint TPM_U32_SIZE = 4;
    }

    public enum PCRs
    {
        PCR0 = 0
    }

    /// <summary>continueAuthSession: TRUE keeps the session, FALSE ends it with the command.</summary>
    public enum ContinueAuthSession : byte
    {
        TPM_CONTINUESESSION_NO = 0x00,
        TPM_CONTINUESESSION_YES = 0x01
    }

    public enum TpmSessionCont : byte
    {
        CONT_SESSION = 0x01
    }

    /// <summary>continueTransSession of TPM_ExecuteTransport.</summary>
    public class TRANSPORT_CONTINUE_SESSION_USAGE
    {
        public enum _TRANSPORT_CONTINUE_SESSION_USAGE : byte
        {
            TRANSPORT_CONTINUE_SESSION_USAGE_CLOSE = 0x00,
            TRANSPORT_CONTINUE_SESSION_USAGE_STAY_OPEN = 0x01
        }
    }

    /// <summary>Platform power transitions sent to the remote host (TpmRemotePipe).</summary>
    public class TPM_REMOTING_CONSTANT
    {
        public enum _POWER_TRANSACTION_TYPE
        {
            POWER_TERMINATE,
            POWER_TRANSACTION_S4,
            POWER_TRANSACTION_S5,
            POWER_TRANSACTION_G3
        }
    }

    /// <summary>Id byte of the vendor test result (TPM_GetTestResult outData[2]); the code implies no value, these are chosen.</summary>
    public enum TPM_TEST_RESULT_ID : byte
    {
        ME_STATUS = 0x01,
        TPM_STATUS = 0x02
    }

    public static class ME_STATUS
    {
        public static string MeStatusOutput(byte status)
        {
            return "ME status 0x" + status.ToString("X2");
        }
    }

    public static class TPM_STATUS
    {
        public static string TpmErrorOutput(byte status)
        {
            return "TPM error 0x" + status.ToString("X2");
        }
    }
}

namespace TpmOrdinals.DataEnum.TPM_CONSTANT
{
    /// <summary>Duration class of an ordinal: index into TPM_CAP_PROP_DURATION (short, medium, long).</summary>
    public enum DURATION
    {
        TPM_DURATION_TYPE_SHORT = 0,
        TPM_DURATION_TYPE_MEDIUM = 1,
        TPM_DURATION_TYPE_LONG = 2
    }
}

namespace TpmOrdinals.DataEnum.TPM_TAG
{
    /// <summary>Command and response tags (same values as TpmOrdinals.TPM_TAG._TPM_TAG).</summary>
    public enum _TPM_TAG : ushort
    {
        TPM_TAG_RQU_COMMAND = 0x00C1,
        TPM_TAG_RQU_AUTH1_COMMAND = 0x00C2,
        TPM_TAG_RQU_AUTH2_COMMAND = 0x00C3,
        TPM_TAG_RSP_COMMAND = 0x00C4,
        TPM_TAG_RSP_AUTH1_COMMAND = 0x00C5,
        TPM_TAG_RSP_AUTH2_COMMAND = 0x00C6
    }
}

// Namespaces imported by TpmUtils.cs, which uses no type of them; one small spec type each keeps them in existence.
namespace TpmOrdinals.DataEnum.TPM_ENT
{
    /// <summary>ADIP encryption scheme, the MSB of a TPM_ENTITY_TYPE.</summary>
    public enum TPM_ET_ADIP : ushort
    {
        TPM_ET_AES128_CTR = 0x0600
    }
}

namespace TpmOrdinals.DataEnum.TPM_KEY
{
    public enum TPM_KEY_CONTROL_BITS : uint
    {
        TPM_KEY_CONTROL_OWNER_EVICT = 0x00000001
    }
}
