/*
 * Declares request and response classes for startup, state saving, the self-test commands,
 * TPM_Reset and TPM_FieldUpgrade. Every class except the TPM_FieldUpgrade pair uses the general,
 * session-less bases. TPM_GetTestResult's response carries a size-prefixed blob and
 * TPM_FieldUpgrade's response a status word.
 */
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_StartupReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// StartupType is a TPM_STARTUP_TYPE: 1 is ST_CLEAR, 2 is ST_STATE, which restores what
        /// TPM_SaveState stored, and 3 is ST_DEACTIVATED.
        /// </summary>
        [Sha1]
        public ushort StartupType;

        public TPM_StartupReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Startup; }
    }

    public class TPM_SaveStateReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// Send this before power is lost when the next TPM_Startup is to use ST_STATE.
        /// </summary>
        public TPM_SaveStateReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SaveState; }
    }

    public class TPM_SelfTestFullReq : TPM_ORD_GEN_REQ
    {
        public TPM_SelfTestFullReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SelfTestFull; }
    }

    public class TPM_ContinueSelfTestReq : TPM_ORD_GEN_REQ
    {
        public TPM_ContinueSelfTestReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ContinueSelfTest; }
    }

    public class TPM_GetTestResultReq : TPM_ORD_GEN_REQ
    {
        public TPM_GetTestResultReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetTestResult; }
    }

    /// <summary>TPM_Reset: flushes all authorization sessions.</summary>
    public class TPM_ResetReq : TPM_ORD_GEN_REQ
    {
        public TPM_ResetReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Reset; }
    }

    /// <summary>TPM_FieldUpgrade: vendor-specific; one segment of the image, owner-authorised or not.</summary>
    public class TPM_FieldUpgradeReq : TPM_ORD_REQ_AUTH1
    {
        [Sha1]
        public uint TotalLength;
        [Sha1]
        public byte LastSegment;
        [Sha1]
        public uint Offset;
        /// <summary>
        /// DataLength must match Data.Length; the class does not compute it.
        /// </summary>
        [Sha1]
        public uint DataLength;
        [Sha1]
        public byte[] Data = new byte[0];

        public TPM_FieldUpgradeReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_FieldUpgrade; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_StartupResp : TPM_ORD_GEN_RESP
    {
        public TPM_StartupResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Startup; }
    }

    public class TPM_SaveStateResp : TPM_ORD_GEN_RESP
    {
        public TPM_SaveStateResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SaveState; }
    }

    public class TPM_SelfTestFullResp : TPM_ORD_GEN_RESP
    {
        public TPM_SelfTestFullResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SelfTestFull; }
    }

    public class TPM_ContinueSelfTestResp : TPM_ORD_GEN_RESP
    {
        public TPM_ContinueSelfTestResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ContinueSelfTest; }
    }

    public class TPM_GetTestResultResp : TPM_ORD_GEN_RESP
    {
        /// <summary>
        /// TPM 1.2 leaves OutData's content to the manufacturer; OutDataSize gives its byte count.
        /// </summary>
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_GetTestResultResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetTestResult; }
    }

    public class TPM_ResetResp : TPM_ORD_GEN_RESP
    {
        public TPM_ResetResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Reset; }
    }

    public class TPM_FieldUpgradeResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// TPM 1.2 leaves the meaning of UpgradeStatus to the manufacturer.
        /// </summary>
        [Sha1]
        public uint UpgradeStatus;

        public TPM_FieldUpgradeResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_FieldUpgrade; }
    }
}
