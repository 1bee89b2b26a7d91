/*
 * Request and response layouts for opening, closing and flushing authorization sessions and other
 * resources. OIAP, OSAP and DSAP replies return the session handle and the TPM's first nonceEven.
 * OSAP and DSAP also return a second even nonce; the caller combines it with the odd nonce sent
 * and the entity's secret to form the session's shared secret. None of these commands carries a
 * session trailer of its own.
 */
using TpmOrdinals.DataStructure;

namespace TpmOrdinals.Ordinals.Request
{
    public class TPM_OIAPReq : TPM_ORD_GEN_REQ
    {
        public TPM_OIAPReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OIAP; }
    }

    /// <summary>No parameter of TPM_OIAP/TPM_OSAP/TPM_DSAP enters the digest, but TPM_DSAP's entityValue.</summary>
    public class TPM_OSAPReq : TPM_ORD_GEN_REQ
    {
        public ushort EntityType;
        public uint EntityValue;
        /// <summary>
        /// Nonce chosen by the caller; together with NonceEvenOSAP from TPM_OSAPResp, it keys the
        /// HMAC that derives the OSAP shared secret.
        /// </summary>
        public TPM_NONCE NonceOddOSAP = new TPM_NONCE();

        public TPM_OSAPReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OSAP; }
    }

    public class TPM_DSAPReq : TPM_ORD_GEN_REQ
    {
        public ushort EntityType;
        public uint KeyHandle;
        public TPM_NONCE NonceOddDSAP = new TPM_NONCE();
        /// <summary>
        /// Byte length of EntityValue; it is not hashed, unlike EntityValue itself.
        /// </summary>
        public uint EntityValueSize;
        [Sha1]
        public byte[] EntityValue = new byte[0];

        public TPM_DSAPReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP; }
    }

    public class TPM_Terminate_HandleReq : TPM_ORD_GEN_REQ
    {
        public uint Sessionhandle;

        public TPM_Terminate_HandleReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Terminate_Handle; }
    }

    public class TPM_FlushSpecificReq : TPM_ORD_GEN_REQ
    {
        public uint Handle;
        /// <summary>
        /// Handle is sent unhashed; ResourceType tells the TPM what kind of resource Handle names.
        /// </summary>
        [Sha1]
        public uint ResourceType;

        public TPM_FlushSpecificReq() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_FlushSpecific; }
    }
}

namespace TpmOrdinals.Ordinals.Response
{
    public class TPM_OIAPResp : TPM_ORD_GEN_RESP
    {
        public uint AuthHandle;
        /// <summary>
        /// First nonceEven of the session; the caller uses it in the HMAC of the next authorized
        /// command.
        /// </summary>
        public TPM_NONCE NonceEven = new TPM_NONCE();

        public TPM_OIAPResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OIAP; }
    }

    public class TPM_OSAPResp : TPM_ORD_GEN_RESP
    {
        public uint AuthHandle;
        public TPM_NONCE NonceEven = new TPM_NONCE();
        public TPM_NONCE NonceEvenOSAP = new TPM_NONCE();

        public TPM_OSAPResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_OSAP; }
    }

    public class TPM_DSAPResp : TPM_ORD_GEN_RESP
    {
        public uint AuthHandle;
        public TPM_NONCE NonceEven = new TPM_NONCE();
        public TPM_NONCE NonceEvenDSAP = new TPM_NONCE();

        public TPM_DSAPResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_DSAP; }
    }

    public class TPM_Terminate_HandleResp : TPM_ORD_GEN_RESP
    {
        public TPM_Terminate_HandleResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_Terminate_Handle; }
    }

    public class TPM_FlushSpecificResp : TPM_ORD_GEN_RESP
    {
        public TPM_FlushSpecificResp() { Ordinal = (uint)TPM_ORD.Ordinals.TPM_ORD_FlushSpecific; }
    }
}
