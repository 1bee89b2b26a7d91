/*
 * Gives the TPM 1.2 result codes in three forms: a uint-backed nested enum, uint constants with
 * the same values for the codes that are compared against, returned or used as case labels, and a
 * smaller TPM_RESULT enum for files that import TpmOrdinals.DataStructure instead. Each shared
 * name carries the same number in all three, so casting between them or comparing with a raw uint
 * result gives one answer.
 */
namespace TpmOrdinals.DataEnum
{
    /// <summary>Return codes (TPM_RESULT, Part 2 §16): TPM_BASE = 0, TPM_NON_FATAL = 0x800.</summary>
    public class TPM_RETURN_CODE
    {
        /// <summary>
        /// (uint)_TPM_RETURN_CODE.TPM_BADINDEX is 2, equal to the TPM_BADINDEX constant below.
        /// Casting a raw result to this enum always succeeds, but a value not listed, such as 100,
        /// yields an unnamed member.
        /// </summary>
        public enum _TPM_RETURN_CODE : uint
        {
            /// <summary>
            /// Fatal codes count up from TPM_BASE (0), so each value is its offset: TPM_AUTHFAIL is
            /// 0 + 1 = 1.
            /// </summary>
            TPM_SUCCESS = 0,
            TPM_AUTHFAIL = 1,
            TPM_BADINDEX = 2,
            TPM_BAD_PARAMETER = 3,
            TPM_AUDITFAILURE = 4,
            TPM_CLEAR_DISABLED = 5,
            TPM_DEACTIVATED = 6,
            TPM_DISABLED = 7,
            TPM_DISABLED_CMD = 8,
            TPM_FAIL = 9,
            TPM_BAD_ORDINAL = 10,
            TPM_INSTALL_DISABLED = 11,
            TPM_INVALID_KEYHANDLE = 12,
            TPM_KEYNOTFOUND = 13,
            TPM_INAPPROPRIATE_ENC = 14,
            TPM_MIGRATEFAIL = 15,
            TPM_INVALID_PCR_INFO = 16,
            TPM_NOSPACE = 17,
            TPM_NOSRK = 18,
            TPM_NOTSEALED_BLOB = 19,
            TPM_OWNER_SET = 20,
            TPM_RESOURCES = 21,
            TPM_SHORTRANDOM = 22,
            TPM_SIZE = 23,
            TPM_WRONGPCRVAL = 24,
            TPM_BAD_PARAM_SIZE = 25,
            TPM_SHA_THREAD = 26,
            TPM_SHA_ERROR = 27,
            TPM_FAILEDSELFTEST = 28,
            TPM_AUTH2FAIL = 29,
            TPM_BADTAG = 30,
            TPM_IOERROR = 31,
            TPM_ENCRYPT_ERROR = 32,
            TPM_DECRYPT_ERROR = 33,
            TPM_INVALID_AUTHHANDLE = 34,
            TPM_NO_ENDORSEMENT = 35,
            TPM_INVALID_KEYUSAGE = 36,
            TPM_WRONG_ENTITYTYPE = 37,
            TPM_INVALID_POSTINIT = 38,
            TPM_INAPPROPRIATE_SIG = 39,
            TPM_BAD_KEY_PROPERTY = 40,
            TPM_BAD_MIGRATION = 41,
            TPM_BAD_SCHEME = 42,
            TPM_BAD_DATASIZE = 43,
            TPM_BAD_MODE = 44,
            TPM_BAD_PRESENCE = 45,
            TPM_BAD_VERSION = 46,
            TPM_NO_WRAP_TRANSPORT = 47,
            TPM_AUDITFAIL_UNSUCCESSFUL = 48,
            TPM_AUDITFAIL_SUCCESSFUL = 49,
            TPM_NOTRESETABLE = 50,
            TPM_NOTLOCAL = 51,
            TPM_BAD_TYPE = 52,
            TPM_INVALID_RESOURCE = 53,
            TPM_NOTFIPS = 54,
            TPM_INVALID_FAMILY = 55,
            TPM_NO_NV_PERMISSION = 56,
            TPM_REQUIRES_SIGN = 57,
            TPM_KEY_NOTSUPPORTED = 58,
            TPM_AUTH_CONFLICT = 59,
            TPM_AREA_LOCKED = 60,
            TPM_BAD_LOCALITY = 61,
            TPM_READ_ONLY = 62,
            TPM_PER_NOWRITE = 63,
            TPM_FAMILYCOUNT = 64,
            TPM_WRITE_LOCKED = 65,
            TPM_BAD_ATTRIBUTES = 66,
            TPM_INVALID_STRUCTURE = 67,
            TPM_KEY_OWNER_CONTROL = 68,
            TPM_BAD_COUNTER = 69,
            TPM_NOT_FULLWRITE = 70,
            TPM_CONTEXT_GAP = 71,
            TPM_MAXNVWRITES = 72,
            TPM_NOOPERATOR = 73,
            TPM_RESOURCEMISSING = 74,
            TPM_DELEGATE_LOCK = 75,
            TPM_DELEGATE_FAMILY = 76,
            TPM_DELEGATE_ADMIN = 77,
            TPM_TRANSPORT_NOTEXCLUSIVE = 78,
            TPM_OWNER_CONTROL = 79,
            TPM_DAA_RESOURCES = 80,
            TPM_DAA_INPUT_DATA0 = 81,
            TPM_DAA_INPUT_DATA1 = 82,
            TPM_DAA_ISSUER_SETTINGS = 83,
            TPM_DAA_TPM_SETTINGS = 84,
            TPM_DAA_STAGE = 85,
            TPM_DAA_ISSUER_VALIDITY = 86,
            TPM_DAA_WRONG_W = 87,
            TPM_BAD_HANDLE = 88,
            TPM_BAD_DELEGATE = 89,
            TPM_BADCONTEXT = 90,
            TPM_TOOMANYCONTEXTS = 91,
            TPM_MA_TICKET_SIGNATURE = 92,
            TPM_MA_DESTINATION = 93,
            TPM_MA_SOURCE = 94,
            TPM_MA_AUTHORITY = 95,
            TPM_PERMANENTEK = 97,
            TPM_BAD_SIGNATURE = 98,
            TPM_NOCONTEXTSPACE = 99,
            /// <summary>
            /// Non-fatal codes are TPM_NON_FATAL plus an offset: TPM_RETRY is 0x800 + 0 = 2048 and
            /// TPM_DEFEND_LOCK_RUNNING is 0x800 + 3 = 2051. In TPM 1.2 these report conditions
            /// after which the command can be tried again, some only after a further step such as a
            /// self-test.
            /// </summary>
            TPM_RETRY = 0x800,
            TPM_NEEDS_SELFTEST = 0x801,
            TPM_DOING_SELFTEST = 0x802,
            TPM_DEFEND_LOCK_RUNNING = 0x803
        }

        // The same codes as uint constants, for direct comparisons, returns and case labels.
        public const uint TPM_SUCCESS = 0;
        public const uint TPM_AUTHFAIL = 1;
        public const uint TPM_BADINDEX = 2;
        public const uint TPM_BAD_PARAMETER = 3;
        public const uint TPM_CLEAR_DISABLED = 5;
        public const uint TPM_DEACTIVATED = 6;
        public const uint TPM_DISABLED = 7;
        public const uint TPM_DISABLED_CMD = 8;
        public const uint TPM_BAD_ORDINAL = 10;
        public const uint TPM_INVALID_KEYHANDLE = 12;
        /// <summary>
        /// The list is not in numeric order (34 comes before 20), and C# accepts two names with one
        /// value, so search the whole list before adding a code.
        /// </summary>
        public const uint TPM_INVALID_AUTHHANDLE = 34;
        public const uint TPM_OWNER_SET = 20;
        public const uint TPM_FAILEDSELFTEST = 28;
        public const uint TPM_NO_ENDORSEMENT = 35;
        public const uint TPM_INVALID_POSTINIT = 38;
        public const uint TPM_BAD_MODE = 44;
        public const uint TPM_BAD_LOCALITY = 61;
        /// <summary>
        /// The constant is spelled TPM_FAMILY_COUNT, while the enum member is TPM_FAMILYCOUNT;
        /// switching between the two forms changes the name but keeps the value 64.
        /// </summary>
        public const uint TPM_FAMILY_COUNT = 64;      // TPM_FAMILYCOUNT
        public const uint TPM_KEY_OWNER_CONTROL = 68;
        public const uint TPM_DELEGATE_FAMILY = 76;
        public const uint TPM_DEFEND_LOCK_RUNNING = 0x803;
    }
}

namespace TpmOrdinals.DataStructure
{
    /// <summary>Return codes used by the files that do not import TpmOrdinals.DataEnum (values as TPM_RETURN_CODE).</summary>
    public enum TPM_RESULT : uint
    {
        /// <summary>
        /// Each member equals the like-named TPM_RETURN_CODE member, checked name by name, so
        /// (TPM_RESULT)(uint)_TPM_RETURN_CODE.TPM_DECRYPT_ERROR is TPM_RESULT.TPM_DECRYPT_ERROR
        /// (33). A code outside this subset still casts but has no name here.
        /// </summary>
        TPM_SUCCESS = 0,
        TPM_AUTHFAIL = 1,
        TPM_BADINDEX = 2,
        TPM_BAD_PARAMETER = 3,
        TPM_INVALID_KEYHANDLE = 12,
        TPM_BAD_PARAM_SIZE = 25,
        TPM_DECRYPT_ERROR = 33,
        TPM_INVALID_AUTHHANDLE = 34,
        TPM_INVALID_KEYUSAGE = 36,
        TPM_BAD_KEY_PROPERTY = 40,
        TPM_NOTFIPS = 54,
        TPM_DELEGATE_FAMILY = 76
    }
}
