/*
 * Declares request and response classes for TPM_GetCapability, TPM_GetCapabilityOwner,
 * TPM_SetCapability and TPM_GetRandom, each constructor setting the same TPM_ORD value on a
 * request and its response. Variable-length data is a uint size field followed by a byte array
 * that starts empty; nothing here keeps the two in step, so a caller sets both.
 */
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_GetCapabilityReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint CapArea;
        /// <summary>
        /// SubCapSize must equal SubCap.Length. For TPM_CAP_PROPERTY, SubCap is a 4-byte big-endian
        /// sub-cap such as 0x101 (TPM_CAP_PROP_PCR), so SubCapSize is 4.
        /// </summary>
        [Sha1]
        public uint SubCapSize;
        [Sha1]
        public byte[] SubCap = new byte[0];

        public TPM_GetCapabilityReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetCapability; }
    }

    /// <summary>TPM_GetCapabilityOwner (deprecated): owner-authorised read of the flags.</summary>
    public class TPM_GetCapabilityOwnerReq : TPM_ORD_REQ_AUTH1
    {
        public TPM_GetCapabilityOwnerReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetCapabilityOwner; }
    }

    /// <summary>TPM_SetCapability: owner-authorised, or sent with tag RQU_COMMAND under physical presence.</summary>
    public class TPM_SetCapabilityReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint CapArea;
        [Sha1]
        public uint SubCapSize;
        [Sha1]
        public byte[] SubCap = new byte[0];
        /// <summary>
        /// SetValueSize counts SetValue's bytes, for example 1 when SetValue is a single TPM_BOOL.
        /// </summary>
        [Sha1]
        public uint SetValueSize;
        [Sha1]
        public byte[] SetValue = new byte[0];

        public TPM_SetCapabilityReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetCapability; }
    }

    public class TPM_GetRandomReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint bytesRequested;

        public TPM_GetRandomReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetRandom; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_GetCapabilityResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public uint RespSize;
        [Sha1]
        public byte[] Resp = new byte[0];

        public TPM_GetCapabilityResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetCapability; }
    }

    public class TPM_GetCapabilityOwnerResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>TPM_VERSION: major, minor, revMajor, revMinor.</summary>
        [Sha1, Size(4)]
        public byte[] Version = new byte[4];
        [Sha1]
        public uint NonVolatileFlags;
        [Sha1]
        public uint VolatileFlags;

        public TPM_GetCapabilityOwnerResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetCapabilityOwner; }
    }

    public class TPM_SetCapabilityResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_SetCapabilityResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SetCapability; }
    }

    public class TPM_GetRandomResp : TPM_ORD_GEN_RESP
    {
        /// <summary>
        /// The TPM may return fewer bytes than were requested, so take the count from
        /// RandomBytesSize rather than from bytesRequested.
        /// </summary>
        [Sha1]
        public uint RandomBytesSize;
        [Sha1]
        public byte[] RandomBytes = new byte[0];

        public TPM_GetRandomResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetRandom; }
    }
}
