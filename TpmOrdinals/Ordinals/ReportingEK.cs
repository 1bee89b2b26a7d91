/*
 * Request and response bodies for reading, creating, revoking and deleting the endorsement key.
 * ReadPubek and the two create ordinals are unauthorized and return the public key with a checksum
 * over it and the caller's nonce. The owner-authorized variants add one trailer and drop the
 * checksum. CreateRevocableEK extends the plain create request by inheritance, and its response
 * extends ReadPubekResp. The vendor delete request and response share one ordinal constant.
 */
using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmOrdinals.Ordinals.Request
{
    /// <summary>TPM_ReadPubek: public EK while no owner is installed (or readPubek is allowed).</summary>
    public class TPM_ReadPubekReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// Fresh nonce; the response Checksum is SHA-1 of the public key followed by this nonce.
        /// </summary>
        [Sha1]
        public TPM_NONCE AntiReplay = new TPM_NONCE();

        public TPM_ReadPubekReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReadPubek; }
    }

    /// <summary>TPM_OwnerReadPubek: public EK, owner authorized.</summary>
    public class TPM_OwnerReadPubekReq : TPM_ORD_REQ_AUTH1
    {
        public TPM_OwnerReadPubekReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerReadPubek; }
    }

    /// <summary>TPM_DisablePubekRead: clears readPubek, owner authorized.</summary>
    public class TPM_DisablePubekReadReq : TPM_ORD_REQ_AUTH1
    {
        public TPM_DisablePubekReadReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DisablePubekRead; }
    }

    /// <summary>TPM_CreateEndorsementKeyPair: generates a non-revocable EK.</summary>
    public class TPM_CreateEndorsementKeyPairReq : TPM_ORD_GEN_REQ
    {
        [Sha1]
        public TPM_NONCE AntiReplay = new TPM_NONCE();
        /// <summary>
        /// Algorithm, scheme and size parameters for the new EK, for example RSA with 2048 bits.
        /// </summary>
        [Sha1]
        public TPM_KEY_PARMS KeyInfo = new TPM_KEY_PARMS();

        public TPM_CreateEndorsementKeyPairReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateEndorsementKeyPair; }
    }

    /// <summary>TPM_CreateRevocableEK: generates an EK that TPM_RevokeTrust can remove.</summary>
    public class TPM_CreateRevocableEKReq : TPM_CreateEndorsementKeyPairReq
    {
        /// <summary>
        /// When true, the TPM creates the reset value itself, ignores InputEKreset and returns the
        /// value in OutputEKreset.
        /// </summary>
        [Sha1]
        public bool GenerateReset;
        /// <summary>
        /// Caller-chosen reset value, used when GenerateReset is false; TPM_RevokeTrust later needs
        /// this same value.
        /// </summary>
        [Sha1]
        public TPM_NONCE InputEKreset = new TPM_NONCE();

        public TPM_CreateRevocableEKReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateRevocableEK; }
    }

    /// <summary>TPM_RevokeTrust: removes a revocable EK (physical presence required).</summary>
    public class TPM_RevokeTrustReq : TPM_ORD_GEN_REQ
    {
        /// <summary>
        /// Must equal the reset value from TPM_CreateRevocableEK, either InputEKreset or the
        /// returned OutputEKreset.
        /// </summary>
        [Sha1]
        public TPM_NONCE EKReset = new TPM_NONCE();

        public TPM_RevokeTrustReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_RevokeTrust; }
    }

    /// <summary>Vendor command deleting a non-revocable EK (physical presence); other TPMs answer TPM_BAD_ORDINAL.</summary>
    public class VEN_DeleteEKReq : TPM_ORD_GEN_REQ
    {
        /// <summary>Vendor ordinal (TPM_VENDOR_COMMAND bit); no value is given by the code, this one is chosen.</summary>
        public const uint VEN_ORD_DeleteEK = 0x20000004;

        public VEN_DeleteEKReq() { Ordinal = VEN_ORD_DeleteEK; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_ReadPubekResp : TPM_ORD_GEN_RESP
    {
        [Sha1]
        public TPM_PUBKEY PubEndorsementKey = new TPM_PUBKEY();
        /// <summary>
        /// SHA-1 over PubEndorsementKey and the request's AntiReplay. Recompute it to confirm the
        /// key was returned for this request.
        /// </summary>
        [Sha1]
        public TPM_DIGEST Checksum = new TPM_DIGEST();

        public TPM_ReadPubekResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_ReadPubek; }
    }

    public class TPM_OwnerReadPubekResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_PUBKEY PubEndorsementKey = new TPM_PUBKEY();

        public TPM_OwnerReadPubekResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerReadPubek; }
    }

    /// <summary>Response of TPM_OwnerReadInternalPub (its request is in AdminOwnership.cs).</summary>
    public class TPM_OwnerReadInternalPubResp : TPM_ORD_RESP_AUTH1
    {
        [Sha1]
        public TPM_PUBKEY PublicPortion = new TPM_PUBKEY();

        public TPM_OwnerReadInternalPubResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OwnerReadInternalPub; }
    }

    public class TPM_DisablePubekReadResp : TPM_ORD_RESP_AUTH1
    {
        public TPM_DisablePubekReadResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DisablePubekRead; }
    }

    /// <summary>
    /// Same body as TPM_ReadPubekResp, so the new EK comes with the same checksum; this constructor
    /// runs after the base one and replaces its ordinal.
    /// </summary>
    public class TPM_CreateEndorsementKeyPairResp : TPM_ReadPubekResp
    {
        public TPM_CreateEndorsementKeyPairResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateEndorsementKeyPair; }
    }

    public class TPM_CreateRevocableEKResp : TPM_ReadPubekResp
    {
        [Sha1]
        public TPM_NONCE OutputEKreset = new TPM_NONCE();

        public TPM_CreateRevocableEKResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_CreateRevocableEK; }
    }

    public class TPM_RevokeTrustResp : TPM_ORD_GEN_RESP
    {
        public TPM_RevokeTrustResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_RevokeTrust; }
    }

    public class VEN_DeleteEKResp : TPM_ORD_GEN_RESP
    {
        /// <summary>
        /// Reuses the request's constant, so request and response name one ordinal value.
        /// </summary>
        public VEN_DeleteEKResp() { Ordinal = TpmOrdinals.Ordinals.Request.VEN_DeleteEKReq.VEN_ORD_DeleteEK; }
    }
}
