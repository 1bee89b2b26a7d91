/*
 * Gathers TPM 1.2 numeric values: single constants under TPM_CONSTANT, reserved key handles,
 * resource types, encryption and signature schemes, transport attributes, and alias classes. Most
 * of these classes pair a nested enum with const fields of the same names; the consts drop into
 * ushort or uint fields with no cast, as TPM_TRANSPORT_PUBLIC.EncSchem does. The alias classes at
 * the end add no members: they subclass existing classes so the inherited consts and nested enums
 * can be reached under other names.
 */
namespace TpmOrdinals.DataStructure
{
    /// <summary>Assorted TPM constants of mixed types.</summary>
    public static class TPM_CONSTANT
    {
        /// <summary>
        /// FALSE and TRUE are bytes because a TPM boolean takes one byte on the wire.
        /// </summary>
        public const byte FALSE = 0x00;
        public const byte TRUE = 0x01;
        /// <summary>
        /// Holds the same value as TPM_KEY_HANDLES.TPM_KH_SRK and TPM_RESOURCE_TYPE.SRK.
        /// </summary>
        public const uint TPM_KH_SRK = 0x40000000;
        /// <summary>
        /// A SHA-1 digest is 20 bytes.
        /// </summary>
        public const uint TPM_DIGEST_SIZE = 20;
        /// <summary>65537: (uint)/(int) give the number, implicitly the big-endian byte[] 01 00 01.</summary>
        public static readonly RsaExponent RSA_DEFAULT_EXPONENT = new RsaExponent();
        /// <summary>The harness's SRK secret: SHA-1 of UTF-16 "srk", as TpmAdmin.TPMTakeOwnership installs it.</summary>
        public static readonly byte[] SRK_AUTHDATA = new System.Security.Cryptography.SHA1Managed().ComputeHash(System.Text.Encoding.Unicode.GetBytes("srk"));
        /// <summary>Stand-in for tpmProof (the TPM's secret, never readable): 20 zero bytes.</summary>
        public static readonly byte[] TPM_PROOF = new byte[20];
        /// <summary>TPM_CAP_VERSION_INFO.tpmVendorID of Intel: "INTC".</summary>
        public static readonly byte[] TPM_VENDOR_ID_INTC = { 0x49, 0x4E, 0x54, 0x43 };

        /// <summary>
        /// Every conversion yields 65537 = 0x010001; the byte[] form spells it big-endian as 01 00
        /// 01, and because that operator is implicit, RSA_DEFAULT_EXPONENT can be passed wherever a
        /// byte[] is expected.
        /// </summary>
        public sealed class RsaExponent
        {
            public static explicit operator uint(RsaExponent e) { return 65537; }
            public static explicit operator int(RsaExponent e) { return 65537; }
            /// <summary>
            /// A new array is built on every conversion, so a caller that changes its copy leaves
            /// later conversions unaffected.
            /// </summary>
            public static implicit operator byte[](RsaExponent e) { return new byte[] { 1, 0, 1 }; }
        }
    }

    /// <summary>Reserved key handles (TPM_KEY_HANDLE values, Part 2 §5.4).</summary>
    public enum TPM_KEY_HANDLES : uint
    {
        /// <summary>
        /// The reserved handles run consecutively from 0x40000000 to 0x40000006.
        /// </summary>
        TPM_KH_SRK = 0x40000000,
        TPM_KH_OWNER = 0x40000001,
        TPM_KH_REVOKE = 0x40000002,
        TPM_KH_TRANSPORT = 0x40000003,
        TPM_KH_OPERATOR = 0x40000004,
        TPM_KH_ADMIN = 0x40000005,
        TPM_KH_EK = 0x40000006
    }

    /// <summary>Resource types (TPM_RESOURCE_TYPE, Part 2 §4.1).</summary>
    public class TPM_RESOURCE_TYPE
    {
        public enum _TPM_RESOURCE_TYPE : uint
        {
            TPM_RT_KEY = 0x00000001,
            TPM_RT_AUTH = 0x00000002,
            TPM_RT_HASH = 0x00000003,
            TPM_RT_TRANS = 0x00000004,
            TPM_RT_CONTEXT = 0x00000005,
            TPM_RT_COUNTER = 0x00000006,
            TPM_RT_DELEGATE = 0x00000007,
            TPM_RT_DAA_TPM = 0x00000008,
            TPM_RT_DAA_V0 = 0x00000009,
            TPM_RT_DAA_V1 = 0x0000000A
        }

        public const uint TPM_RT_KEY = 0x00000001;
        public const uint TPM_RT_AUTH = 0x00000002;
        public const uint TPM_RT_HASH = 0x00000003;
        public const uint TPM_RT_TRANS = 0x00000004;
        public const uint TPM_RT_CONTEXT = 0x00000005;
        public const uint TPM_RT_COUNTER = 0x00000006;
        public const uint TPM_RT_DELEGATE = 0x00000007;
        public const uint TPM_RT_DAA_TPM = 0x00000008;
        public const uint TPM_RT_DAA_V0 = 0x00000009;
        public const uint TPM_RT_DAA_V1 = 0x0000000A;
        /// <summary>The SRK's key handle (TPM_KH_SRK).</summary>
        public const uint SRK = 0x40000000;
    }

    /// <summary>Encryption schemes (TPM_ENC_SCHEME, Part 2 §5.8.1).</summary>
    public class TPM_ENC_SCHEME
    {
        public enum _TPM_ENC_SCHEME : ushort
        {
            TPM_ES_NONE = 0x0001,
            TPM_ES_RSAESPKCSv15 = 0x0002,
            TPM_ES_SYM_CTR = 0x0004
        }

        /// <summary>
        /// TPM_ES_NONE (1) is the default EncSchem of TPM_TRANSPORT_PUBLIC.
        /// </summary>
        public const ushort TPM_ES_NONE = 0x0001;
        public const ushort TPM_ES_RSAESPKCSv15 = 0x0002;
        public const ushort TPM_ES_RSAESOAEP_SHA1_MGF1 = 0x0003;
    }

    /// <summary>Signature schemes (TPM_SIG_SCHEME, Part 2 §5.8.1).</summary>
    public class TPM_SIG_SCHEME
    {
        public enum _TPM_SIG_SCHEME : ushort
        {
            TPM_SS_RSASSAPKCS1v15_SHA1 = 0x0002
        }

        /// <summary>
        /// TPM_SS_NONE, _DER and _INFO exist only as consts; the nested enum holds just the SHA1
        /// scheme.
        /// </summary>
        public const ushort TPM_SS_NONE = 0x0001;
        public const ushort TPM_SS_RSASSAPKCS1v15_SHA1 = 0x0002;
        public const ushort TPM_SS_RSASSAPKCS1v15_DER = 0x0003;
        public const ushort TPM_SS_RSASSAPKCS1v15_INFO = 0x0004;
    }

    /// <summary>Transport attributes (TPM_TRANSPORT_ATTRIBUTES, Part 2 §13.1.1).</summary>
    public class TPM_TRANSPORT_ATTRIBUTES
    {
        /// <summary>
        /// Bit flags: combine with OR, e.g. ENCRYPT | LOG = 0x3, and test a single flag with AND.
        /// </summary>
        public enum _TPM_TRANSPORT_ATTRIBUTES : uint
        {
            TPM_TRANSPORT_ENCRYPT = 0x00000001,
            TPM_TRANSPORT_LOG = 0x00000002,
            TPM_TRANSPORT_EXCLUSIVE = 0x00000004
        }

        public const uint TPM_TRANSPORT_ENCRYPT = 0x00000001;
        public const uint TPM_TRANSPORT_LOG = 0x00000002;
        public const uint TPM_TRANSPORT_EXCLUSIVE = 0x00000004;
    }

    // Other names the harness's files use for these classes.
    public class TPM_RC : TpmOrdinals.DataEnum.TPM_RETURN_CODE { }
    /// <summary>
    /// Adds no members; the base's consts and nested types are reachable through this name by
    /// inheritance.
    /// </summary>
    public class eTpmResultCode : TpmOrdinals.DataEnum.TPM_RETURN_CODE { }
    public class eTpmUtilsResourceType : TPM_RESOURCE_TYPE { }
    public class eTpmCapabilityAreas : TPM_CAPABILITY_AREA { }
    public class eTpmTagTypes : TPM_TAG { }
    public class TPM_Tag : TPM_TAG { }
    public class TPM_ES : TPM_ENC_SCHEME { }
    public class TPM_SS : TPM_SIG_SCHEME { }
    public class AuthDataUsage : TpmOrdinals.DataType.TPM_AUTH_DATA_USAGE { }
}
