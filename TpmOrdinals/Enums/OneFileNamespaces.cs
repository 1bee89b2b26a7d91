// Namespaces each imported by one file of the harness; the types below are used only by that file.

namespace TpmOrdinals.DataInternal
{
    /// <summary>Sub-caps of TPM_CAP_FLAG (Part 2 §21.1).</summary>
    public enum TPM_CAP_FLAG_SUB_CAP : uint
    {
        TPM_CAP_FLAG_PERMANENT = 0x00000108,
        TPM_CAP_FLAG_VOLATILE = 0x00000109
    }
}

namespace TpmOrdinals.CRYPTO
{
    public class TPM_KEY_SIZE
    {
        public enum _TPM_KEY_SIZE : uint
        {
            TPM_EK_MIN_KEY_SIZE = 2048
        }
    }
}

namespace TpmOrdinals.Exceptions
{
    public enum TPM_CONTINUE_USE_FLAG : byte
    {
        TPM_CONTINUE_USE_FLAG_KEEP_SESSION_OPEN = 0x01
    }
}

namespace TpmOrdinals.Options
{
    /// <summary>Key usages for TpmStorage.cs, which does not import TpmOrdinals.DataType (same values).</summary>
    public static class TPM_KEY_USAGE
    {
        public const ushort TPM_KEY_SIGNING = 0x0010;
        public const ushort TPM_KEY_STORAGE = 0x0011;
        public const ushort TPM_KEY_BIND = 0x0014;
        public const ushort TPM_KEY_LEGACY = 0x0015;
        public const ushort TPM_KEY_MIGRATE = 0x0016;
    }
}
