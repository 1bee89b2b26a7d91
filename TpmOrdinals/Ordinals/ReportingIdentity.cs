/*
 * Messages for creating an attestation identity key and activating its credential. MakeIdentity
 * returns the new key and a binding signature for a privacy CA. ActivateIdentity hands the CA's
 * encrypted blob back, and the TPM returns the session key only if the blob names that identity
 * key.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_MakeIdentity: creates an identity key. Trailer1 = srkAuth, Trailer2 = ownerAuth (AUTH1: ownerAuth only).</summary>
    public class TPM_MakeIdentityReq : TPM_ORD_REQ_AUTH2
    {
        [Sha1]
        public TPM_AUTHDATA IdentityAuth = new TPM_AUTHDATA();
        /// <summary>
        /// SHA-1 of the identity label together with the privacy CA's public key; it is bound into
        /// IdentityBinding.
        /// </summary>
        [Sha1]
        public TPM_DIGEST LabelPrivCADigest = new TPM_DIGEST();
        /// <summary>
        /// Declared as TPM_KEY_GEN but initialized to a TPM_KEY12, so it holds the 1.2 key
        /// structure unless another key object is assigned.
        /// </summary>
        [Sha1]
        public TPM_KEY_GEN IdKeyParams = new TPM_KEY12();

        public TPM_MakeIdentityReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_MakeIdentity; }
    }

    /// <summary>TPM_ActivateIdentity: recovers the session key of a CA blob. Trailer1 = idKeyAuth, Trailer2 = ownerAuth.</summary>
    public class TPM_ActivateIdentityReq : TPM_ORD_REQ_AUTH2
    {
        public uint IdKeyHandle;
        [Sha1]
        public uint BlobSize;
        /// <summary>
        /// Blob the CA encrypted to the endorsement key; BlobSize must equal its length.
        /// </summary>
        [Sha1]
        public byte[] Blob = new byte[0];

        public TPM_ActivateIdentityReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ActivateIdentity; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_MakeIdentityResp : TPM_ORD_RESP_AUTH2
    {
        [Sha1]
        public TPM_KEY_GEN IdKey = new TPM_KEY12();
        [Sha1]
        public uint IdentityBindingSize;
        [Sha1]
        public byte[] IdentityBinding = new byte[0];

        public TPM_MakeIdentityResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_MakeIdentity; }
    }

    public class TPM_ActivateIdentityResp : TPM_ORD_RESP_AUTH2
    {
        [Sha1]
        public TPM_SYMMETRIC_KEY SymmetricKey = new TPM_SYMMETRIC_KEY();

        public TPM_ActivateIdentityResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ActivateIdentity; }
    }
}
