/*
 * Request and response bodies for signing with a loaded key and for certifying one key with
 * another. Handles carry no Sha1 mark, because TPM 1.2 leaves handles out of the parameter digest.
 * Both certify ordinals use two authorization trailers, in different orders. Each certify response
 * returns the certify structure followed by its signature in OutData.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_Sign: signs a digest (or data) with a loaded signing key.</summary>
    public class TPM_SignReq : TPM_ORD_REQ_AUTH1
    {
        /// <summary>
        /// Must name a key already loaded in the TPM; it is sent as a handle and not hashed.
        /// </summary>
        public uint KeyHandle;
        /// <summary>
        /// Must equal AreaToSign.Length. With the PKCS#1 v1.5 SHA-1 scheme the area must be a
        /// 20-byte digest, so the size is 20.
        /// </summary>
        [Sha1]
        public uint AreaToSignSize;
        [Sha1]
        public byte[] AreaToSign = new byte[0];

        public TPM_SignReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Sign; }
    }

    /// <summary>TPM_CertifyKey: certHandle signs the TPM_CERTIFY_INFO of keyHandle. Trailer1 = certAuth, Trailer2 = keyAuth.</summary>
    public class TPM_CertifyKeyReq : TPM_ORD_REQ_AUTH2
    {
        public uint CertHandle;
        public uint KeyHandle;
        [Sha1]
        public TPM_NONCE AntiReplay = new TPM_NONCE();

        public TPM_CertifyKeyReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CertifyKey; }
    }

    /// <summary>TPM_CertifyKey2: certifies a (CMK) key. Trailer1 = keyAuth, Trailer2 = certAuth (AUTH1: certAuth only).</summary>
    public class TPM_CertifyKey2Req : TPM_ORD_REQ_AUTH2
    {
        public uint KeyHandle;
        public uint CertHandle;
        [Sha1]
        public TPM_DIGEST MigrationPubDigest = new TPM_DIGEST();
        [Sha1]
        public TPM_NONCE AntiReplay = new TPM_NONCE();

        public TPM_CertifyKey2Req() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CertifyKey2; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_SignResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public uint SigSize;
        [Sha1]
        public byte[] Sig = new byte[0];

        public TPM_SignResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Sign; }
    }

    public class TPM_CertifyKeyResp : TPM_ORD_RESP_AUTH2
    {
        [Sha1]
        public TPM_CERTIFY_INFO CertifyInfo = new TPM_CERTIFY_INFO();
        /// <summary>
        /// Length of the signature over CertifyInfo that follows in OutData.
        /// </summary>
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_CertifyKeyResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CertifyKey; }
    }

    public class TPM_CertifyKey2Resp : TPM_ORD_RESP_AUTH2
    {
        [Sha1]
        public TPM_CERTIFY_INFO2 CertifyInfo = new TPM_CERTIFY_INFO2();
        [Sha1]
        public uint OutDataSize;
        [Sha1]
        public byte[] OutData = new byte[0];

        public TPM_CertifyKey2Resp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CertifyKey2; }
    }
}
