/*
 * Holds the transport-session structures as plain fields; each begins with its structure tag, and
 * each new instance creates its own nested digests, nonces and auth data, so new instances do not
 * share them.
 */
using TpmOrdinals.DataEnum;

namespace TpmOrdinals.DataStructure
{
    public class TPM_TRANSPORT_PUBLIC : TpmStructure
    {
        /// <summary>
        /// The TPM_STRUCTURE_TAG enum value is cast so the ushort field holds 0x001E.
        /// </summary>
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_TRANSPORT_PUBLIC;
        /// <summary>TPM_TRANSPORT_ENCRYPT / _LOG / _EXCLUSIVE bits.</summary>
        public uint TransAttributes;
        public uint AlgId;
        /// <summary>
        /// TPM_ES_NONE is a ushort const, so it assigns with no cast, unlike the enum-based tags.
        /// </summary>
        public ushort EncSchem = TPM_ENC_SCHEME.TPM_ES_NONE;
    }

    /// <summary>The transport session as the TPM keeps it; the harness keeps its own copy.</summary>
    public class TPM_TRANSPORT_INTERNAL : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_TRANSPORT_INTERNAL;
        public TPM_AUTHDATA AuthData = new TPM_AUTHDATA();
        /// <summary>
        /// A nested structure, so packing TPM_TRANSPORT_INTERNAL includes the whole public part
        /// with its own tag.
        /// </summary>
        public TPM_TRANSPORT_PUBLIC TransPublic = new TPM_TRANSPORT_PUBLIC();
        public uint TransHandle;
        public TPM_NONCE TransNonceEven = new TPM_NONCE();
        public TPM_DIGEST TransDigest = new TPM_DIGEST();
    }

    /// <summary>The transport secret, encrypted with the key of TPM_EstablishTransport.</summary>
    public class TPM_TRANSPORT_AUTH : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_TRANSPORT_AUTH;
        public TPM_AUTHDATA AuthData = new TPM_AUTHDATA();
    }

    public class TPM_TRANSPORT_LOG_IN : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_TRANSPORT_LOG_IN;
        public TPM_DIGEST Parameters = new TPM_DIGEST();
        public TPM_DIGEST PubKeyHash = new TPM_DIGEST();
    }

    public class TPM_TRANSPORT_LOG_OUT : TpmStructure
    {
        public ushort Tag = (ushort)TPM_STRUCTURE_TAG.TPM_TAG_TRANSPORT_LOG_OUT;
        /// <summary>
        /// Created with the instance, so the log entry never starts with a null tick record.
        /// </summary>
        public TPM_CURRENT_TICKS CurrentTicks = new TPM_CURRENT_TICKS();
        public TPM_DIGEST Parameters = new TPM_DIGEST();
        /// <summary>TPM_MODIFIER_INDICATOR: the locality.</summary>
        public uint Locality;
    }
}
