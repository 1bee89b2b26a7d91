/*
 * Request and response layouts for the PCR ordinals: read, extend, quote, quote2 and reset. Each
 * class lists its wire fields in order after the inherited header. Fields marked Sha1 are the ones
 * that enter the parameter digest, so handles such as KeyHandle travel unhashed. Each constructor
 * fixes Ordinal, which ties a response to the request it answers. Quote and Quote2 derive from the
 * AUTH1 bases and so carry one authorization session; the other requests carry none.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_PCRRead: reads one PCR.</summary>
    public class TPM_PCRReadReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint PcrIndex;

        public TPM_PCRReadReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PcrRead; }
    }

    /// <summary>TPM_Extend: PCR = SHA1(PCR || inDigest).</summary>
    public class TPM_ExtendReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint PcrNum;
        [Sha1]
        public TPM_DIGEST InDigest = new TPM_DIGEST();

        public TPM_ExtendReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Extend; }
    }

    /// <summary>TPM_Quote: signs a TPM_QUOTE_INFO over the selected PCRs.</summary>
    public class TPM_QuoteReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Handle of the signing key; it is not marked Sha1, because TPM 1.2 leaves handles out of
        /// the parameter digest.
        /// </summary>
        public uint KeyHandle;
        [Sha1]
        public TPM_NONCE ExternalData = new TPM_NONCE();
        /// <summary>
        /// Selects which PCR values the TPM composes and signs; the response returns this selection
        /// again in PcrSelect.
        /// </summary>
        [Sha1]
        public TPM_PCR_SELECTION TargetPCR = new TPM_PCR_SELECTION();

        public TPM_QuoteReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Quote; }
    }

    /// <summary>TPM_Quote2: signs a TPM_QUOTE_INFO2 (and optionally the version info).</summary>
    public class TPM_Quote2Req : TPM_ORD_REQ_AUTH1
    {
        public uint KeyHandle;
        [Sha1]
        public TPM_NONCE ExternalData = new TPM_NONCE();
        [Sha1]
        public TPM_PCR_SELECTION TargetPCR = new TPM_PCR_SELECTION();
        /// <summary>
        /// When true, the TPM appends its TPM_CAP_VERSION_INFO; when false, the response's
        /// VersionInfoSize is 0 and VersionInfo stays null.
        /// </summary>
        [Sha1]
        public bool AddVersion;

        public TPM_Quote2Req() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Quote2; }
    }

    /// <summary>TPM_PCR_Reset: resets the selected resettable PCRs.</summary>
    public class TPM_PCR_ResetReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public TPM_PCR_SELECTION PcrSelection = new TPM_PCR_SELECTION();

        public TPM_PCR_ResetReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PCR_Reset; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_PCRReadResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public TPM_DIGEST OutDigest = new TPM_DIGEST();

        public TPM_PCRReadResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PcrRead; }
    }

    /// <summary>
    /// Inherits OutDigest, which for TPM_Extend holds the PCR's value after the extend; only the
    /// ordinal differs from TPM_PCRReadResp.
    /// </summary>
    public class TPM_ExtendResp : TPM_PCRReadResp
    {
        public TPM_ExtendResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Extend; }
    }

    /// <summary>pcrData (TPM_PCR_COMPOSITE) is kept as its three wire parts.</summary>
    public class TPM_QuoteResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_PCR_SELECTION PcrSelect = new TPM_PCR_SELECTION();
        /// <summary>
        /// Byte length of PcrValues: 20 per selected PCR, so selecting three PCRs gives 60.
        /// </summary>
        [Sha1]
        public uint ValueSize;
        [Sha1, Size("ValueSize")]
        public byte[] PcrValues = new byte[0];
        [Sha1]
        public uint SigSize;
        [Sha1]
        public byte[] Sig = new byte[0];

        public TPM_QuoteResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Quote; }
    }

    public class TPM_Quote2Resp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_PCR_INFO_SHORT PcrData = new TPM_PCR_INFO_SHORT();
        [Sha1]
        public uint VersionInfoSize;
        /// <summary>
        /// Null until read, and it stays null when VersionInfoSize is 0, which is the case when
        /// AddVersion was false.
        /// </summary>
        [Sha1, Size("VersionInfoSize")]
        public TPM_CAP_VERSION_INFO VersionInfo;
        [Sha1]
        public uint SigSize;
        [Sha1]
        public byte[] Sig = new byte[0];

        public TPM_Quote2Resp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Quote2; }
    }

    public class TPM_PCR_ResetResp : TPM_ORD_GEN_RESP
    {
        public TPM_PCR_ResetResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_PCR_Reset; }
    }
}
