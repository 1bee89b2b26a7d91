namespace TpmOrdinals
{
    /// <summary>Command and response tags (TPM_TAG, TPM 1.2 Part 2 §6).</summary>
    public class TPM_TAG
    {
        public enum _TPM_TAG : ushort
        {
            TPM_TAG_RQU_COMMAND = 0x00C1,
            TPM_TAG_RQU_AUTH1_COMMAND = 0x00C2,
            TPM_TAG_RQU_AUTH2_COMMAND = 0x00C3,
            TPM_TAG_RSP_COMMAND = 0x00C4,
            TPM_TAG_RSP_AUTH1_COMMAND = 0x00C5,
            TPM_TAG_RSP_AUTH2_COMMAND = 0x00C6
        }

        public const ushort TPM_TAG_RQU_COMMAND = 0x00C1;
        public const ushort TPM_TAG_RQU_AUTH1_COMMAND = 0x00C2;
    }

    /// <summary>Entity types (TPM_ENTITY_TYPE, Part 2 §4.3): LSB = entity, MSB = ADIP encryption scheme.</summary>
    public class TPM_ENTITY_TYPE
    {
        public enum _TPM_ENTITY_TYPE : ushort
        {
            TPM_ET_KEY = 0x0005
        }

        public const ushort TPM_ET_KEYHANDLE = 0x0001;
        public const ushort TPM_ET_OWNER = 0x0002;
        public const ushort TPM_ET_DEL_ROW = 0x0008;
        /// <summary>ADIP scheme AES128-CTR, in the MSB; OR it with an entity type.</summary>
        public const ushort TPM_ET_AES128_CTR = 0x0600;
    }

    /// <summary>Protocol ids (TPM_PROTOCOL_ID, Part 2 §4.4).</summary>
    public class TPM_PROTOCOL_ID
    {
        public enum _TPM_PROTOCOL_ID : ushort
        {
            TPM_PID_OIAP = 0x0001,
            TPM_PID_OSAP = 0x0002,
            TPM_PID_ADIP = 0x0003,
            TPM_PID_ADCP = 0x0004,
            TPM_PID_OWNER = 0x0005,
            TPM_PID_DSAP = 0x0006,
            TPM_PID_TRANSPORT = 0x0007
        }
    }

    /// <summary>Integer constants compared directly with ushort/byte values.</summary>
    public static class TPM_Const
    {
        public const int TRUE = 0x01;
        public const int TPM_ET_KEYHANDLE = 0x0001;
        public const int TPM_ET_OWNER = 0x0002;
        public const int TPM_ET_SRK = 0x0004;
        public const int TPM_PID_OIAP = 0x0001;
        public const int TPM_PID_OSAP = 0x0002;
        public const int TPM_PID_DSAP = 0x0006;
    }

    /// <summary>Capability areas (TPM_CAPABILITY_AREA, Part 2 §21.1) and TPM_CAP_PROPERTY sub-caps (§21.2).</summary>
    public class TPM_CAPABILITY_AREA
    {
        public const uint TPM_CAP_ORD = 0x01;
        public const uint TPM_CAP_FLAG = 0x04;
        public const uint TPM_CAP_PROPERTY = 0x05;
        public const uint TPM_CAP_KEY_HANDLE = 0x07;
        public const uint TPM_CAP_NV_LIST = 0x0D;
        public const uint TPM_CAP_MFR = 0x10;
        public const uint TPM_CAP_NV_INDEX = 0x11;
        /// <summary>TPM_CAP_TRANS_ALG: is the algorithm usable to encrypt a transport session.</summary>
        public const uint TPM_CAP_TRANS_ENCRYPT = 0x12;
        public const uint TPM_CAP_HANDLE = 0x14;
        public const uint TPM_CAP_TRANS_ES = 0x15;
        public const uint TPM_CAP_AUTH_ENCRYPT = 0x17;
        public const uint TPM_CAP_DA_LOGIC = 0x19;
        public const uint TPM_CAP_VERSION_VAL = 0x1A;

        /// <summary>Sub-caps of TPM_CAP_PROPERTY read by TpmSession.ContextsAndFamilies.cs.</summary>
        public enum _TPM_CAP_PROPERTY : uint
        {
            TPM_CAP_PROP_AVAIL_SAVED_SESSIONS = 0x112,
            TPM_CAP_PROP_MAX_SAVED_SESSIONS = 0x113
        }
    }

    /// <summary>Sub-caps of TPM_CAP_PROPERTY (Part 2 §21.2) as TpmAdmin.cs names them; the spec name is given where it differs.</summary>
    public enum TPM_CAP_PROP_SUB_CAP : uint
    {
        TPM_CAP_PROP_PCR = 0x101,
        TPM_CAP_PROP_DIR = 0x102,
        TPM_CAP_PROP_ID = 0x103,                  // TPM_CAP_PROP_MANUFACTURER
        TPM_CAP_PROP_AVAIL_KEYS = 0x104,          // TPM_CAP_PROP_KEYS
        TPM_CAP_PROP_MIN_COUNTER = 0x107,
        TPM_CAP_PROP_AVAIL_AUTHSESS = 0x10A,      // TPM_CAP_PROP_AUTHSESS (available)
        TPM_CAP_PROP_AVAIL_TRANSPORT = 0x10B,     // TPM_CAP_PROP_TRANSESS
        TPM_CAP_PROP_AVAIL_COUNTERS = 0x10C,      // TPM_CAP_PROP_COUNTERS
        TPM_CAP_PROP_AUTHSESS = 0x10D,            // TPM_CAP_PROP_MAX_AUTHSESS (the code reads it as the maximum)
        TPM_CAP_PROP_TRANSPORT = 0x10E,           // TPM_CAP_PROP_MAX_TRANSESS
        TPM_CAP_PROP_MAX_COUNTERS = 0x10F,
        TPM_CAP_PROP_MAX_KEYS = 0x110,
        TPM_CAP_PROP_OWNER = 0x111,
        TPM_CAP_PROP_AVAIL_CONTEXT = 0x112,       // TPM_CAP_PROP_CONTEXT
        TPM_CAP_PROP_MAX_CONTEXT = 0x113,
        TPM_CAP_PROP_MAX_FAMILY = 0x114,          // TPM_CAP_PROP_FAMILYROWS
        TPM_CAP_PROP_TIS_TIMEOUT = 0x115,
        TPM_CAP_PROP_STARTUP_EFFECT = 0x116,
        TPM_CAP_PROP_MAX_DELEGATE = 0x117,        // TPM_CAP_PROP_DELEGATE_ROW
        TPM_CAP_PROP_MAX_DAA_SESSIONS = 0x119,    // TPM_CAP_PROP_MAX_DAASESS
        TPM_CAP_PROP_DAA_SESSIONS = 0x11A,        // TPM_CAP_PROP_DAASESS
        TPM_CAP_PROP_CONTEXT_DIST = 0x11B,
        TPM_CAP_PROP_DAA_INTERRUPT = 0x11C,
        TPM_CAP_PROP_SESSIONS = 0x11D,
        TPM_CAP_SESSIONS = 0x11E,                 // TPM_CAP_PROP_MAX_SESSIONS
        TPM_CAP_PROP_DELEGATE_COMMANDS = 0x11F,   // TPM_CAP_PROP_CMK_RESTRICTION
        TPM_CAP_PROP_DURATION = 0x120,
        TPM_CAP_PROP_ACTIVE_COUNTER = 0x122,
        TPM_CAP_PROP_MAX_NV_AVAILABLE = 0x123,
        TPM_CAP_PROP_INPUT_BUFFER = 0x124
    }

    /// <summary>Session types kept by the harness; the values are the protocol ids of the sessions.</summary>
    public enum eSessionTypes : ushort
    {
        TPM_ST_OIAP = 0x0001,
        TPM_ST_OSAP = 0x0002,
        TPM_ST_DSAP = 0x0006,
        TPM_ST_TRANSPORT = 0x0007
    }

    /// <summary>Number of key handles an ordinal carries (TpmModes.NumberKeyHandle).</summary>
    public enum KeyHandleType : byte
    {
        NoneKeyHandle = 0,
        KeyHandle = 1,
        TwoKeyHandles = 2
    }

    public static class Globals
    {
        public const uint TPM_AUTHDATA_SIZE = 20;
        /// <summary>Size of a packed delegate row index (UINT32): tells a row from a blob.</summary>
        public const uint DR_SIZE = 4;
    }
}
