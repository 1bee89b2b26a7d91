/*
 * Request and response bodies for the TPM's SHA-1 session. Start opens the session and reports
 * MaxNumBytes. Update then takes whole 64-byte blocks. Either Complete or CompleteExtend closes
 * the session with the remainder. The TPM rejects Update or Complete without a preceding Start.
 */
using TpmOrdinals.DataStructure;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_SHA1StartReq : TPM_ORD_GEN_REQ
    {
        public TPM_SHA1StartReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Start; }
    }

    /// <summary>TPM_SHA1Update: NumBytes must be a multiple of 64.</summary>
    public class TPM_SHA1UpdateReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// Example: a 200-byte message goes as one Update with NumBytes 192 and those bytes in
        /// HashData, then as Complete with the last 8 bytes.
        /// </summary>
        [Sha1]
        public uint NumBytes;
        [Sha1]
        public byte[] HashData = new byte[0];

        public TPM_SHA1UpdateReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Update; }
    }

    /// <summary>TPM_SHA1Complete: last block (at most 64 bytes).</summary>
    public class TPM_SHA1CompleteReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// From 0 to 64; zero fits a message whose length is a multiple of 64.
        /// </summary>
        [Sha1]
        public uint HashDataSize;
        [Sha1]
        public byte[] HashData = new byte[0];

        public TPM_SHA1CompleteReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Complete; }
    }

    /// <summary>TPM_SHA1CompleteExtend: last block, the result is extended into PcrNum.</summary>
    public class TPM_SHA1CompleteExtendReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public uint PcrNum;
        [Sha1]
        public uint HashDataSize;
        [Sha1]
        public byte[] HashData = new byte[0];

        public TPM_SHA1CompleteExtendReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1CompleteExtend; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_SHA1StartResp : TPM_ORD_GEN_RESP
    {
        /// <summary>
        /// Upper bound on NumBytes for each following Update call.
        /// </summary>
        [Sha1]
        public uint MaxNumBytes;

        public TPM_SHA1StartResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Start; }
    }

    public class TPM_SHA1UpdateResp : TPM_ORD_GEN_RESP
    {
        public TPM_SHA1UpdateResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Update; }
    }

    public class TPM_SHA1CompleteResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public TPM_DIGEST HashValue = new TPM_DIGEST();

        public TPM_SHA1CompleteResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1Complete; }
    }

    /// <summary>
    /// Deriving from TPM_SHA1CompleteResp places HashValue before OutDigest, which is the PCR value
    /// after the extend. The derived constructor runs after the base one, so this ordinal is the
    /// one kept.
    /// </summary>
    public class TPM_SHA1CompleteExtendResp : TPM_SHA1CompleteResp
    {
        [Sha1]
        public TPM_DIGEST OutDigest = new TPM_DIGEST();

        public TPM_SHA1CompleteExtendResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_SHA1CompleteExtend; }
    }
}
