/*
 * Wire layout of TPM_StirRandom, which mixes caller bytes into the TPM's random generator and
 * returns only a status.
 */
namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_StirRandom: adds entropy to the TPM's RNG (DataSize &lt; 256).</summary>
    public class TPM_StirRandomReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// Must equal InData.Length, so 32 bytes of entropy means a DataSize of 32.
        /// </summary>
        [Sha1]
        public uint DataSize;
        [Sha1]
        public byte[] InData = new byte[0];

        public TPM_StirRandomReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_StirRandom; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_StirRandomResp : TPM_ORD_GEN_RESP
    {
        public TPM_StirRandomResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_StirRandom; }
    }
}
