/*
 * Request and response layouts for sealing data to a storage key and PCR state, unsealing it, and
 * unbinding data encrypted under a binding key. Seal and Sealx return a stored-data blob, which
 * later goes back as TPM_UnsealReq.InData. Unseal is checked against both the parent key's session
 * and the blob's own secret, hence its two trailers.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_SealReq : TPM_ORD_REQ_AUTH1
    {
        public uint KeyHandle;
        /// <summary>
        /// Secret for the sealed blob, sent encrypted with the OSAP shared secret.
        /// </summary>
        [Sha1]
        public TPM_AUTHDATA EncAuth = new TPM_AUTHDATA();
        /// <summary>
        /// Byte length of PcrInfo; 0 seals to no PCR state.
        /// </summary>
        [Sha1]
        public uint PcrInfoSize;
        /// <summary>TPM_PCR_INFO or TPM_PCR_INFO_LONG; null when PcrInfoSize is 0.</summary>
        [Sha1, Size("PcrInfoSize")]
        public TPM_PCR_GEN PcrInfo;
        [Sha1]
        public uint InDataSize;
        [Sha1]
        public byte[] InData = new byte[0];

        public TPM_SealReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Seal; }
    }

    public class TPM_SealxReq : TPM_ORD_REQ_AUTH1
    {
        public uint KeyHandle;
        [Sha1]
        public TPM_AUTHDATA EncAuth = new TPM_AUTHDATA();
        [Sha1]
        public uint PcrInfoSize;
        /// <summary>
        /// Sealx accepts only the long PCR structure; the field stays null until set, like PcrInfo
        /// of TPM_SealReq.
        /// </summary>
        [Sha1, Size("PcrInfoSize")]
        public TPM_PCR_INFO_LONG PcrInfo;
        [Sha1]
        public uint InDataSize;
        /// <summary>Encrypted by the caller with the OSAP session (XOR or AES128-CTR).</summary>
        [Sha1]
        public byte[] InData = new byte[0];

        public TPM_SealxReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Sealx; }
    }

    /// <summary>Trailer1: parent key, Trailer2: sealed data (AUTH1 tag when only the data is authorized).</summary>
    public class TPM_UnsealReq : TPM_ORD_REQ_AUTH2
    {
        /// <summary>
        /// Storage key that decrypts InData; not hashed.
        /// </summary>
        public uint ParentHandle;
        /// <summary>TPM_STORED_DATA or TPM_STORED_DATA12.</summary>
        [Sha1]
        public TPM_STORED_GEN InData = new TPM_STORED_DATA12();

        public TPM_UnsealReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Unseal; }
    }

    public class TPM_UnBindReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Handle of the binding key that decrypts InData; sent unhashed.
        /// </summary>
        public uint KeyHandle;
        [Sha1]
        public uint InDataSize;
        [Sha1]
        public byte[] InData = new byte[0];

        public TPM_UnBindReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_UnBind; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_SealResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>TPM_STORED_DATA or TPM_STORED_DATA12, as the pcrInfo sent.</summary>
        [Sha1]
        public TPM_STORED_GEN SealedData = new TPM_STORED_DATA12();

        public TPM_SealResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Seal; }
    }

    public class TPM_SealxResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_STORED_DATA12 SealedData = new TPM_STORED_DATA12();

        public TPM_SealxResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Sealx; }
    }

    public class TPM_UnsealResp : TPM_ORD_RESP_AUTH2
    {
        /// <summary>
        /// Length of the unsealed Secret in bytes; this field and Secret both enter the response
        /// digest that the two trailers share.
        /// </summary>
        [Sha1]
        public uint SecretSize;
        [Sha1]
        public byte[] Secret = new byte[0];

        public TPM_UnsealResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Unseal; }
    }

    public class TPM_UnBindResp : TPM_ORD_RESP_AUTH1
    {
        /// <summary>
        /// Byte count of the decrypted OutData.
        /// </summary>
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_UnBindResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_UnBind; }
    }
}
