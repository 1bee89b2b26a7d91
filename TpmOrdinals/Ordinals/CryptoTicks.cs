/*
 * Messages for reading the TPM tick counter and for time-stamping a digest. GetTicks needs no
 * authorization. TickStampBlob, authorized by one trailer, uses the key at KeyHandle to sign
 * DigestToStamp together with AntiReplay and the current ticks.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_GetTicks: current tick count of the TPM.</summary>
    public class TPM_GetTicksReq : TPM_ORD_GEN_REQ
    {
        public TPM_GetTicksReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetTicks; }
    }

    /// <summary>TPM_TickStampBlob: signs a digest together with the current ticks.</summary>
    public class TPM_TickStampBlobReq : TPM_ORD_REQ_AUTH1
    {
        public uint KeyHandle;
        [Sha1]
        public TPM_NONCE AntiReplay = new TPM_NONCE();
        [Sha1]
        public TPM_DIGEST DigestToStamp = new TPM_DIGEST();

        public TPM_TickStampBlobReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_TickStampBlob; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_GetTicksResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public TPM_CURRENT_TICKS CurrentTime = new TPM_CURRENT_TICKS();

        public TPM_GetTicksResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_GetTicks; }
    }

    public class TPM_TickStampBlobResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// The tick value that went into the signature, so a verifier can rebuild the signed data.
        /// </summary>
        [Sha1]
        public TPM_CURRENT_TICKS CurrentTicks = new TPM_CURRENT_TICKS();
        /// <summary>
        /// Byte count of Sig, which must match its length.
        /// </summary>
        [Sha1]
        public uint SigSize;
        [Sha1]
        public byte[] Sig = new byte[0];

        public TPM_TickStampBlobResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_TickStampBlob; }
    }
}
